/*
 * Gives read and write access to campaigns in tra_campanas and to their links with work orders in
 * tra_ordenes_trabajo, plus the active company and client lookups that scope them. Every method
 * opens its own connection through AccesoBaseDatos, runs MySQL commands with values bound as
 * parameters, and closes the connection in a finally block, so calls share no connection or state.
 * Results come back in a Transaction: lists are mapped into List<T> by Utils.AutoMapperList, paged
 * listings also carry RecordsTotal, and a caught exception becomes Message instead of propagating.
 * The flow picks a company, then its clients, then campaigns, and then attaches unassigned work
 * orders to a campaign or detaches them.
 */
using DAL;
using PPE.Utils;
using System;
using System.Collections.Generic;


namespace BL.Trafico
{
    /// <summary>
    /// Has no fields, so each call keeps its state in locals and does not depend on earlier calls.
    /// </summary>
    public class CampanaBl
    {       
        /// <summary>
        /// Returns active companies as Value/Text pairs ordered by commercial name, suitable for a
        /// selection list; T is filled from those two column aliases.
        /// </summary>
        public Transaction ConsultarEmpresas<T>() {
            Transaction transaccion = new Transaction();
            // Creating an unopened connection before the try means the finally block always has an
            // object to pass to CerrarConexion, even when AbrirConexion throws.
            var conection = new MySql.Data.MySqlClient.MySqlConnection();
            try
            {
                conection = AccesoBaseDatos.AbrirConexion();
                List<T> tList = new List<T>();
                var sql = "SELECT Id as Value, NombreComercial as Text FROM Ges_empresas Where Estado = 1 ORDER BY NombreComercial";
                using (var command = conection.CreateCommand())
                {
                    command.CommandText = sql;
                    using (var dataReader = command.ExecuteReader())
                    {
                        // The reader is consumed inside its using block, so mapping must finish
                        // before the reader and command are disposed.
                        tList = Utils.AutoMapperList<T>(dataReader);
                    }
                }

                // A new Transaction replaces the initial one only on success; on an exception the
                // initial one is returned with just Message set and no Result.
                transaccion = new Transaction
                {
                    Result = tList,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex) { transaccion.Message = ex.Message; }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conection);
            }
            return transaccion;
        }

        /// <summary>
        /// Lists active clients linked to one company through ges_empresas_clientes, returned as
        /// Value/Text pairs; a company with no linked active clients yields an empty list with
        /// State Ok.
        /// </summary>
        public Transaction ListarClientes<T> (long empresaId)
        {
            Transaction transaccion = new Transaction();
            var conection = new MySql.Data.MySqlClient.MySqlConnection();
            try
            {
                conection = AccesoBaseDatos.AbrirConexion();
                List<T> tList = new List<T>();
                var sql = " SELECT cli.Id as Value, cli.NombreComercial as Text FROM ges_clientes cli "+
                         " INNER JOIN ges_empresas_clientes emp ON cli.Id = emp.GesClienteId"+
                         " WHERE emp.GesEmpresaId =@EmpresaId AND cli.Estado = 1" ;
                using (var command = conection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@EmpresaId", empresaId);
                    using (var dataReader = command.ExecuteReader())
                    {
                        tList = Utils.AutoMapperList<T>(dataReader);
                    }
                }

                transaccion = new Transaction
                {
                    Result = tList,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex) { transaccion.Message = ex.Message; }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conection);
            }
            return transaccion;
        }

        /// <summary>
        /// Inserts one campaign from a dynamic model, which must expose CrearEmpresaId,
        /// CrearClienteId and Nombre; a missing member throws at run time, and the catch turns that
        /// into Message.
        /// </summary>
        public Transaction CrearCampana(dynamic model)
        {
            Transaction transaccion = new Transaction();
            var conection = new MySql.Data.MySqlClient.MySqlConnection();
            try
            {
                conection = AccesoBaseDatos.AbrirConexion();
                var query = " INSERT INTO tra_campanas " +
                              " (GesEmpresaId,  GesClienteId,  Descripcion)" +
                              " VALUES" +
                              " (@EmpresaId, @ClienteId,  @Descripcion)";
                using (var command = conection.CreateCommand())
                {
                    command.CommandText = query;
                    command.Prepare();
                    command.Parameters.AddWithValue("@EmpresaId", model.CrearEmpresaId);
                    command.Parameters.AddWithValue("@ClienteId", model.CrearClienteId);
                    // The model's Nombre is stored in the Descripcion column, which the list
                    // methods read back as Nombre or Text.
                    command.Parameters.AddWithValue("@Descripcion", model.Nombre);
                    // State and the success Message are set only when a row was written; otherwise
                    // both keep the values a new Transaction starts with.
                    if (command.ExecuteNonQuery() > 0)
                    {
                        transaccion.State = TransactionState.Ok;
                        transaccion.Message = "Transacción finalizada correctamente.";
                    }
                }                               
            }
            catch (Exception ex) { transaccion.Message = ex.Message; }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conection);
            }
            return transaccion;
        }

        /// <summary>
        /// Serves one page of campaigns for a company and client pair, with an optional text
        /// search, in the two-query pattern used by the paged methods here: a COUNT over the
        /// filtered rows first, then the page query only when that count is positive.
        /// </summary>
        public Transaction ListarCampana<T>(long empresaId, long clienteId, RequestDT request)
        {
            Transaction transaccion = new Transaction();
            var conection = new MySql.Data.MySqlClient.MySqlConnection();
            try
            {
                conection = AccesoBaseDatos.AbrirConexion();
                
                // The count and page queries share sentencia and filterSql, so RecordsTotal always
                // counts exactly the rows the page is cut from.
                string reporsitoryCount = "SELECT COUNT(*)";               
                var sentencia = "FROM tra_campanas camp " +
                          " INNER JOIN ges_empresas emp ON camp.GesEmpresaId = emp.Id" +
                          " INNER JOIN ges_clientes cli ON camp.GesClienteId = cli.Id";
                // The filter uses named parameters, and every command built from it must add
                // @EmpresaId, @ClienteId and @Search.
                var filterSql = "WHERE  camp.GesEmpresaId =@EmpresaId AND camp.GesClienteId =@ClienteId ";
                var search = request.search.value;
                // The search clause is appended only for a non-empty search, so an empty box lists
                // every campaign of the pair.
                if (!string.IsNullOrEmpty(search))
                    filterSql += "AND ( camp.Id LIKE @Search OR camp.Descripcion LIKE @Search ) ";
                var countQuery = reporsitoryCount + " " + sentencia + " " + filterSql;
                var totalcount = 0;

                using (var command = conection.CreateCommand())
                {
                    command.CommandText = countQuery;
                    command.Prepare();
                    command.Parameters.AddWithValue("@EmpresaId", empresaId);
                    command.Parameters.AddWithValue("@ClienteId", clienteId);                    
                    // The value is wrapped in wildcards for a contains match; for example a search
                    // of 12 becomes %12% and matches campaign Id 112 or a description containing
                    // 12. When the clause is absent the parameter is bound but not referenced.
                    command.Parameters.AddWithValue("@Search", "%" + search + "%");
                    totalcount = Convert.ToInt32(command.ExecuteScalar());
                }

                List<T> tList = new List<T>();
                // Skipping the page query when nothing matches saves a round trip and leaves
                // Result as an empty list with RecordsTotal 0.
                if (totalcount > 0)
                {

                    var repositorySql = "SELECT camp.Id as Id,emp.NombreComercial as Empresa,cli.NombreComercial as Cliente,camp.Descripcion as Nombre, camp.Estado as Estado ";

                    var limitSql = request.SqlLimit;
                    var orderSql = request.SqlOrder;

                    // The pieces are joined in SELECT, FROM, WHERE, ORDER, LIMIT order, which
                    // MySQL requires; SqlOrder and SqlLimit come from the request as ready SQL
                    // text.
                    var sql = repositorySql + " " + sentencia + " " + filterSql + " " + orderSql + " " + limitSql;
                    // The page query needs a fresh command and its own copy of all three
                    // parameters because parameters belong to a command, not to the connection.
                    using (var command = conection.CreateCommand())
                    {
                        command.CommandText = sql;
                        command.Prepare();
                        command.Parameters.AddWithValue("@EmpresaId", empresaId);
                        command.Parameters.AddWithValue("@ClienteId", clienteId);
                        command.Parameters.AddWithValue("@Search", "%" + search + "%");
                        using (var dataReader = command.ExecuteReader())
                        {
                            tList = Utils.AutoMapperList<T>(dataReader);
                        }
                    }
                }
                transaccion = new Transaction
                {
                    Result = tList,
                    RecordsTotal = totalcount,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex) { transaccion.Message = ex.Message; }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conection);
            }
            return transaccion;
        }

        /// <summary>
        /// Sets the Estado flag of one campaign; the list methods treat Estado 1 as active and 0 as
        /// inactive, and the bool is sent as that 1 or 0.
        /// </summary>
        public Transaction CambiarEstado(long Id, bool Estado)
        {
            Transaction transaccion = new Transaction();
            var conection = new MySql.Data.MySqlClient.MySqlConnection();
            try
            {
                conection = AccesoBaseDatos.AbrirConexion();
                var query = "UPDATE tra_campanas SET Estado = @Estado WHERE Id = @Id ";
                using (var command = conection.CreateCommand())
                {
                    command.CommandText = query;
                    command.Prepare();
                    command.Parameters.AddWithValue("@Id", Id);
                    command.Parameters.AddWithValue("@Estado", Estado);
                    // An Id that matches no row leaves State and Message as a new Transaction
                    // holds them, so callers can tell a missed Id from a success.
                    if (command.ExecuteNonQuery() > 0)
                    {
                        transaccion.State = TransactionState.Ok;
                        transaccion.Message = "Transacción finalizada correctamente.";
                    }
                }
            }
            catch (Exception ex) { transaccion.Message = ex.Message; }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conection);
            }
            return transaccion;
        }

        /// <summary>
        /// Renames a campaign; the dynamic model must expose Id and Descripcion, and only the
        /// Descripcion column changes.
        /// </summary>
        public Transaction CambiarCampana(dynamic model)
        {
            Transaction transaccion = new Transaction();
            var conection = new MySql.Data.MySqlClient.MySqlConnection();
            try
            {
                conection = AccesoBaseDatos.AbrirConexion();
                var query = "UPDATE tra_campanas SET Descripcion = @Descripcion WHERE Id = @Id ";
                using (var command = conection.CreateCommand())
                {
                    command.CommandText = query;
                    command.Prepare();
                    command.Parameters.AddWithValue("@Id", model.Id);
                    command.Parameters.AddWithValue("@Descripcion", model.Descripcion);                    
                    if (command.ExecuteNonQuery() > 0)
                    {
                        transaccion.State = TransactionState.Ok;
                        transaccion.Message = "Transacción finalizada correctamente.";
                    }
                }
            }
            catch (Exception ex) { transaccion.Message = ex.Message; }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conection);
            }
            return transaccion;
        }

        /// <summary>
        /// Returns only active campaigns of a company and client pair as Text/Value pairs. The
        /// parameter order here is clienteId then empresaId, unlike ListarCampana, so callers must
        /// pass them in this order.
        /// </summary>
        public Transaction ListarCampanas<T>(long clienteId, long empresaId)
        {
            Transaction transaccion = new Transaction();
            var conection = new MySql.Data.MySqlClient.MySqlConnection();
            try
            {
                conection = AccesoBaseDatos.AbrirConexion();
                List<T> tList = new List<T>();
                var sql = " SELECT camp.Descripcion as Text, camp.Id as Value FROM tra_campanas camp"+
                          " WHERE camp.GesEmpresaId = @EmpresaId AND camp.GesClienteId =@ClienteId AND camp.Estado = 1";
                using (var command = conection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Prepare();
                    command.Prepare();
                    command.Parameters.AddWithValue("@EmpresaId", empresaId);
                    command.Parameters.AddWithValue("@ClienteId", clienteId);
                    using (var dataReader = command.ExecuteReader())
                    {
                        tList = Utils.AutoMapperList<T>(dataReader);
                    }
                }

                transaccion = new Transaction
                {
                    Result = tList,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex) { transaccion.Message = ex.Message; }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conection);
            }
            return transaccion;
        }
        /// <summary>
        /// Pages the work orders of a company and client pair that have no campaign yet
        /// (TraCampanaId is null); these are the candidates that AsociarCampana can attach.
        /// </summary>
        public Transaction ListarOt<T>(long empresaId, long clienteId, RequestDT request)
        {
            Transaction transaccion = new Transaction();
            var conection = new MySql.Data.MySqlClient.MySqlConnection();
            try
            {
                conection = AccesoBaseDatos.AbrirConexion();

                string reporsitoryCount = "SELECT COUNT(*)";
                // The inner joins keep only orders whose executive has both a user row and a
                // person row, and the count query uses the same joins, so RecordsTotal matches the
                // listed rows.
                var sentencia = " FROM tra_ordenes_trabajo ot "+
                                " INNER JOIN ges_usuarios us on ot.GesEjecutivoId = us.Id "+
                                " INNER JOIN  ges_personas per on us.GesPersonaId = per.Id ";
                var filterSql = "  WHERE ot.GesClienteId = @ClienteId AND ot.GesEmpresaId =@EmpresaId AND ot.TraCampanaId is null "; 
                var search = request.search.value;
                // The search clause is always added here. With an empty search the pattern is %%,
                // which matches any order whose Codigo or Referencia is not null.
                filterSql += " AND (ot.Codigo LIKE @Search  OR ot.Referencia LIKE @Search )";
                
                var countQuery = reporsitoryCount + " " + sentencia + " " + filterSql;
                var totalcount = 0;

                using (var command = conection.CreateCommand())
                {
                    command.CommandText = countQuery;
                    command.Prepare();
                    command.Parameters.AddWithValue("@EmpresaId", empresaId);
                    command.Parameters.AddWithValue("@ClienteId", clienteId);
                    command.Parameters.AddWithValue("@Search", $"%{search}%");
                    totalcount = Convert.ToInt32(command.ExecuteScalar());
                }

                List<T> tList = new List<T>();
                if (totalcount > 0)
                {

                    var repositorySql = "Select ot.Id,ot.Codigo as Codigo,ot.GesEjecutivoId as Ejecutivo,ot.Referencia as Referencia ";
                    var limitSql = request.SqlLimit;

                    // No ORDER BY is added, so rows come in whatever order MySQL returns them
                    // before SqlLimit cuts the page.
                    var sql = repositorySql + " " + sentencia + " " + filterSql + " " + limitSql;
                    using (var command = conection.CreateCommand())
                    {
                        command.CommandText = sql;
                        command.Prepare();
                        command.Parameters.AddWithValue("@EmpresaId", empresaId);
                        command.Parameters.AddWithValue("@ClienteId", clienteId);
                        command.Parameters.AddWithValue("@Search", $"%{search}%");
                        using (var dataReader = command.ExecuteReader())
                        {
                            tList = Utils.AutoMapperList<T>(dataReader);
                        }
                    }
                }
                transaccion = new Transaction
                {
                    Result = tList,
                    RecordsTotal = totalcount,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex) { transaccion.Message = ex.Message; }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conection);
            }
            return transaccion;
        }

        /// <summary>
        /// Attaches every work order Id in the model's ListaOt to the campaign AsociarCampanaId,
        /// one UPDATE per Id, all on the same open connection.
        /// </summary>
        public Transaction AsociarCampana(dynamic model)
        {
            Transaction transaccion = new Transaction();
            var conection = new MySql.Data.MySqlClient.MySqlConnection();
            try
            {
                conection = AccesoBaseDatos.AbrirConexion();
               
                // The loop runs without a database transaction, so if an update throws partway,
                // the orders already updated keep their new campaign and Message reports the
                // error.
                foreach (var id in model.ListaOt)
                {                

                    var query = " UPDATE tra_ordenes_trabajo SET TraCampanaId = @CampanaId WHERE Id = @OtId ";
                    using (var command = conection.CreateCommand())
                    {
                        command.CommandText = query;
                        command.Prepare();
                        command.Parameters.AddWithValue("@CampanaId", model.AsociarCampanaId);                       
                        command.Parameters.AddWithValue("@OtId", id);
                        // State becomes Ok as soon as any single update hits a row. For example,
                        // with three Ids of which only one exists, the result is still Ok; an
                        // empty ListaOt leaves State unset.
                        if (command.ExecuteNonQuery() > 0)
                        {
                            transaccion.State = TransactionState.Ok;
                            transaccion.Message = "Transacción finalizada correctamente.";
                        }
                    }
                }
                
            }
            catch (Exception ex) { transaccion.Message = ex.Message; }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conection);
            }
            return transaccion;
        }

        /// <summary>
        /// Lists campaigns of a company and client pair filtered by state code: 2 adds Estado=1, 3
        /// adds Estado=0, and any other value, such as 1, applies no state filter and returns all.
        /// Parameters come in clienteId, empresaId order.
        /// </summary>
        public Transaction ListarCampanasEstado<T>(long clienteId, long empresaId, long estado)
        {
            Transaction transaccion = new Transaction();
            var conection = new MySql.Data.MySqlClient.MySqlConnection();
            try
            {
                conection = AccesoBaseDatos.AbrirConexion();
                List<T> tList = new List<T>();
                var sql = " SELECT camp.Descripcion as Text, camp.Id as Value FROM tra_campanas camp" +
                          " WHERE camp.GesEmpresaId = @EmpresaId AND camp.GesClienteId =@ClienteId";

                // The state condition is appended as fixed text chosen by the code, so estado
                // itself never reaches the SQL string.
                if (estado == 2) { sql += " And Estado=1"; }
                if (estado == 3) { sql += " And Estado=0"; }

                using (var command = conection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Prepare();
                    command.Prepare();
                    command.Parameters.AddWithValue("@EmpresaId", empresaId);
                    command.Parameters.AddWithValue("@ClienteId", clienteId);                                    
                    using (var dataReader = command.ExecuteReader())
                    {
                        tList = Utils.AutoMapperList<T>(dataReader);
                    }
                }

                transaccion = new Transaction
                {
                    Result = tList,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex) { transaccion.Message = ex.Message; }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conection);
            }
            return transaccion;
        }

        /// <summary>
        /// Pages the work orders already attached to one campaign, scoped by company and client as
        /// well, so a campaign Id from another pair returns nothing.
        /// </summary>
        public Transaction ListarAsociacion<T>(long empresaId, long clienteId, long campanaId, RequestDT request)
        {
            Transaction transaccion = new Transaction();
            var conection = new MySql.Data.MySqlClient.MySqlConnection();
            try
            {
                conection = AccesoBaseDatos.AbrirConexion();

                string reporsitoryCount = "SELECT COUNT(*)";
                var sentencia = " FROM tra_ordenes_trabajo ot  ";                
                var filterSql = " WHERE ot.TraCampanaId = @CampanaId AND ot.GesClienteId = @ClienteId AND ot.GesEmpresaId = @EmpresaId ";
                var search = request.search.value;               
                var countQuery = reporsitoryCount + " " + sentencia + " " + filterSql;
                var totalcount = 0;
                // Only the three parameters the filter names are bound; there is no @Search
                // placeholder in these queries.
                using (var command = conection.CreateCommand())
                {
                    command.CommandText = countQuery;
                    command.Prepare();                    
                    command.Parameters.AddWithValue("@EmpresaId", empresaId);
                    command.Parameters.AddWithValue("@ClienteId", clienteId);
                    command.Parameters.AddWithValue("@CampanaId", campanaId);
                    totalcount = Convert.ToInt32(command.ExecuteScalar());
                }

                List<T> tList = new List<T>();
                if (totalcount > 0)
                {

                    // The creation timestamp is split into two text columns; for example a
                    // creation time of 14:05:09 gives Hora 14:05:09, and Fecha holds the date part
                    // as year-month-day.
                    var repositorySql = "SELECT ot.Id as Id, ot.Referencia as Referencia,ot.Codigo as Ot,ot.GesEjecutivoId as Ejecutivo,TIME_FORMAT(ot.FechaHoraCreacion, '%H:%i:%s') as Hora,DATE_FORMAT(ot.FechaHoraCreacion, '%Y-%m-%d') as Fecha   ";
                    var limitSql = request.SqlLimit;
                    var orderSql = request.SqlOrder;

                    var sql = repositorySql + " " + sentencia + " " + filterSql +" "+ orderSql +" "+ limitSql;
                    using (var command = conection.CreateCommand())
                    {
                        command.CommandText = sql;
                        command.Prepare();
                        command.Parameters.AddWithValue("@EmpresaId", empresaId);
                        command.Parameters.AddWithValue("@ClienteId", clienteId);
                        command.Parameters.AddWithValue("@CampanaId", campanaId);
                        using (var dataReader = command.ExecuteReader())
                        {
                            tList = Utils.AutoMapperList<T>(dataReader);
                        }
                    }
                }
                transaccion = new Transaction
                {
                    Result = tList,
                    RecordsTotal = totalcount,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex) { transaccion.Message = ex.Message; }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conection);
            }
            return transaccion;
        }

        /// <summary>
        /// Detaches one work order from its campaign by setting TraCampanaId to null, which makes
        /// it appear again in ListarOt as available for AsociarCampana.
        /// </summary>
        public Transaction EliminarAsociacion(long id)
        {
            Transaction transaccion = new Transaction();
            var conection = new MySql.Data.MySqlClient.MySqlConnection();
            try
            {
                conection = AccesoBaseDatos.AbrirConexion();
                var query = " UPDATE tra_ordenes_trabajo SET TraCampanaId = null WHERE Id = @OtId ";
                using (var command = conection.CreateCommand())
                {
                    command.CommandText = query;
                    command.Prepare();
                    command.Parameters.AddWithValue("@OtId", id);
                    // As in the other updates, an Id with no matching row leaves State and Message
                    // unset rather than reporting an error.
                    if (command.ExecuteNonQuery() > 0)
                    {
                        transaccion.State = TransactionState.Ok;
                        transaccion.Message = "Transacción finalizada correctamente.";
                    }
                }
            }
            catch (Exception ex) { transaccion.Message = ex.Message; }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conection);
            }
            return transaccion;
        }
    }
}
