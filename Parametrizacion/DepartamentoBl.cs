/*
 * Reads and writes rows of the par_deptos table, each linked to a row of par_paises through
 * ParPaisId, and reports every result in a Transaction rather than throwing. Each method opens its
 * own connection through AccesoBaseDatos and closes it in a finally block, so no connection is
 * shared between calls. Crear and Editar first call ExisteNombre, which uses a separate
 * connection, to reject a name already used within the same country. The session object given to
 * the constructor supplies the audit columns written by the insert and the update.
 */
using System;
using System.Collections.Generic;
using PPE.Utils;
using DAL;
using MySql.Data.MySqlClient;

namespace BL.Parametrizacion
{
    public class DepartamentoBl
    {
        /// <summary>
        /// Session data whose Id, IpAddress and UserAgent members fill the audit columns; when it
        /// is null, Crear and Editar fail on those reads and return the exception text as Message.
        /// </summary>
        private dynamic _sesion;

        public DepartamentoBl(dynamic sesion = null)
        {
            _sesion = sesion;
        }

        /// <summary>
        /// Counts the rows with this name under this country, so uniqueness is per country and the
        /// same name may repeat in another country. excluirId leaves one row out of the count,
        /// which lets an edited row keep its own name. Exceptions are not handled here: the
        /// connection is closed and the error reaches the caller.
        /// </summary>
        public static bool ExisteNombre(string Nombre, long paisId, long? excluirId = null)
        {
            var cn = new MySqlConnection();

            try
            {
                cn = AccesoBaseDatos.AbrirConexion();

                string query = "SELECT COUNT(*) FROM par_deptos WHERE Nombre = @Nombre AND ParPaisId = @PaisId ";
                // The extra condition and its @Id parameter are added together, so they match in
                // both cases.
                if (excluirId.HasValue) query += "AND Id <> @Id";

                using (var cmd = cn.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Nombre", Nombre);
                    cmd.Parameters.AddWithValue("@PaisId", paisId);
                    if (excluirId.HasValue) cmd.Parameters.AddWithValue("@Id", excluirId);

                    return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                }
            }
            catch (Exception) { throw; }
            finally { AccesoBaseDatos.CerrarConexion(cn); }
        }

        /// <summary>
        /// Builds one WHERE clause and uses it for both a count and a page query, so RecordsTotal
        /// is the number of filtered rows while Result holds only the page chosen by
        /// request.SqlOrder and request.SqlLimit.
        /// </summary>
        public Transaction Listar<T>(RequestDT request)
        {
            var transact = new Transaction();
            var cn = new MySqlConnection();

            try
            {
                cn = AccesoBaseDatos.AbrirConexion();

                string columCount = "SELECT COUNT(*)";
                string fromCount =  "FROM par_deptos pd INNER JOIN par_paises pp ON pp.Id = pd.ParPaisId";
                string whereCount = "WHERE 1 = 1";

                var search = request.search.value;
                // A search value of "an" becomes the parameter "%an%" and matches any department
                // or country name containing "an". When search is null the clause is left out, and
                // the @Search value bound below has no placeholder to fill.
                if(search != null) whereCount += " AND ( pp.Nombre LIKE @Search OR pd.Nombre LIKE @Search )";

                    string queryCount = columCount + " " + fromCount + " " + whereCount;

                int total;
                using(var cmdCount = cn.CreateCommand())
                {
                    cmdCount.CommandText = queryCount;
                    cmdCount.Prepare();
                    cmdCount.Parameters.AddWithValue("@Search", "%"+search+"%");
                    total = Convert.ToInt32(cmdCount.ExecuteScalar());
                }

                var data = new List<T>();
                // When the count is zero the page query is skipped and Result is the empty list
                // created above.
                if(total > 0)
                {      
                    string columns =  "SELECT pd.Id AS Id, pd.Nombre AS Nombre, pp.Nombre AS Pais, pd.Estado AS Estado ";
                    string limit =    request.SqlLimit;
                    string order =    request.SqlOrder;
                    // The order and limit text come from the request and are appended as given,
                    // after the shared FROM and WHERE parts.
                    string query =    columns + " "+ fromCount +" "+ whereCount +" "+ order +" "+ limit;
                    
                    using(var cmd = cn.CreateCommand())
                    {
                        cmd.CommandText = query;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@Search", "%"+search+"%");
                        using(var dr = cmd.ExecuteReader())
                        {
                            data = Utils.AutoMapperList<T>(dr);
                        }
                    }
                }

                transact.Result = data;
                transact.RecordsTotal = total;
                transact.State =TransactionState.Ok;
            }
            catch (Exception ex) { transact.Message = ex.Message; }
            finally { AccesoBaseDatos.CerrarConexion(cn); }
            
            return transact;
        }

        /// <summary>
        /// Inserts a department for model.PaisId. A duplicate name returns early with a message,
        /// and that early return still passes through the finally block.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            var transact = new Transaction();
            var cn = new MySqlConnection();

            try
            {       
                // No excluirId is passed, so any existing row with this name and country counts as
                // a duplicate.
                if(ExisteNombre(model.Nombre, model.PaisId))
                {
                    transact.Message = "El nombre ingresado ya existe.";
                    return transact;
                }

                cn = AccesoBaseDatos.AbrirConexion();

                // Estado is not in the column list, so the new row gets whatever value the table
                // assigns to it.
                string query =  "INSERT INTO par_deptos (Nombre, ParPaisId, UsuarioId, IpAddress, UserAgent) " +
                                "VALUES (@Nombre, @PaisId, @SesionId, @IpAddress, @UserAgent)";

                using (var cmd = cn.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Nombre", model.Nombre);
                    cmd.Parameters.AddWithValue("@PaisId", model.PaisId);
                    cmd.Parameters.AddWithValue("@SesionId", _sesion.Id);
                    cmd.Parameters.AddWithValue("@IpAddress", _sesion.IpAddress);
                    cmd.Parameters.AddWithValue("@UserAgent", _sesion.UserAgent);

                    // State becomes Ok only when the insert reports at least one affected row.
                    if(cmd.ExecuteNonQuery() > 0)
                    {
                        transact.State = TransactionState.Ok;
                        transact.Message = "Transacción finalizada correctamente.";
                    }
                }
            }
            catch (Exception ex) { transact.Message = ex.Message; }
            finally { AccesoBaseDatos.CerrarConexion(cn); }

            return transact;
        }

        /// <summary>
        /// Looks up one row by id and maps it to T, with ParPaisId renamed to PaisId so it lines up
        /// with the model's field name.
        /// </summary>
        public Transaction Consultar<T>(long id)
        {
            var transact = new Transaction();
            var cn = new MySqlConnection();

            try
            {
                cn = AccesoBaseDatos.AbrirConexion();

                string query = "SELECT Id, Nombre, ParPaisId AS PaisId, Estado FROM par_deptos WHERE Id = @Id LIMIT 1";

                using(var cmd = cn.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id", id);

                    using(var dr = cmd.ExecuteReader())
                    {
                        var result = Utils.AutoMapper<T>(dr);
                        // The Transaction is replaced here, so State is set to Ok whenever the
                        // reader and the mapping finish without an exception.
                        transact = new Transaction { Result = result, State = TransactionState.Ok };
                    }
                }
            }
            catch (Exception ex) { transact.Message = ex.Message; }
            finally { AccesoBaseDatos.CerrarConexion(cn); }
            
            return transact;
        }

        /// <summary>
        /// Updates name, country, state and the audit columns of the row with model.Id, rejecting a
        /// name that another row in the target country already uses.
        /// </summary>
        public Transaction Editar(dynamic model)
        {
            var transact = new Transaction();
            var cn = new MySqlConnection();

            try
            {                
                // Passing model.Id as excluirId keeps the row from matching itself, so it can be
                // saved with its own unchanged name.
                if(ExisteNombre(model.Nombre, model.PaisId, model.Id))
                {
                    transact.Message = "El nombre ingresado ya existe.";
                    return transact;
                }

                cn = AccesoBaseDatos.AbrirConexion();

                string query =  "UPDATE par_deptos SET Nombre = @Nombre, ParPaisId = @PaisId, Estado = @Estado, " +
                                "UsuarioId = @SesionId, IpAddress = @IpAddress, UserAgent = @UserAgent WHERE Id = @id";

                using (var cmd = cn.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Nombre", model.Nombre);
                    cmd.Parameters.AddWithValue("@PaisId", model.PaisId);
                    cmd.Parameters.AddWithValue("@Estado", model.Estado);
                    cmd.Parameters.AddWithValue("@id", model.Id);
                    cmd.Parameters.AddWithValue("@SesionId", _sesion.Id);
                    cmd.Parameters.AddWithValue("@IpAddress", _sesion.IpAddress);
                    cmd.Parameters.AddWithValue("@UserAgent", _sesion.UserAgent);

                    // If no row has that Id, the update affects zero rows, and State and Message
                    // keep their initial values.
                    if(cmd.ExecuteNonQuery() > 0)
                    {
                        transact.State = TransactionState.Ok;
                        transact.Message = "Transacción finalizada correctamente.";
                    }
                }
            }
            catch (Exception ex) { transact.Message = ex.Message; }
            finally { AccesoBaseDatos.CerrarConexion(cn); }

            return transact;
        }

        /// <summary>
        /// Returns only rows with Estado = 1 for one country, aliased to Value and Text for option
        /// lists and sorted by name.
        /// </summary>
        public Transaction ListarOpcionesPorPais<T>(long paisId)
        {
            var transact = new Transaction();
            var cn = new MySqlConnection();

            try
            {        
                cn = AccesoBaseDatos.AbrirConexion();

                string query =  "SELECT Id as Value, Nombre as Text FROM par_deptos WHERE Estado = 1 AND ParPaisId = @PaisId ORDER BY Nombre ASC";

                var result = new List<T>();
                using (var cmd = cn.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@PaisId", paisId);

                    using (var dr = cmd.ExecuteReader())
                    {
                        result = Utils.AutoMapperList<T>(dr);
                    }
                }

                transact.Result = result;
                transact.State = TransactionState.Ok;
            }
            catch (Exception ex) { transact.Message = ex.Message; }
            finally { AccesoBaseDatos.CerrarConexion(cn); }

            return transact;
        }

        /// <summary>
        /// Same Value and Text option list as ListarOpcionesPorPais but across every country, so
        /// names repeated in different countries appear more than once.
        /// </summary>
        public Transaction ListarOpciones<T>()
        {
            var transact = new Transaction();
            var cn = new MySqlConnection();

            try
            {        
                cn = AccesoBaseDatos.AbrirConexion();

                // ORDER BY uses the Text alias, which sorts by Nombre in the same way as the
                // per-country query.
                string query =  "SELECT Id as Value, Nombre as Text FROM par_deptos WHERE Estado = 1 ORDER BY Text";

                var result = new List<T>();
                using (var cmd = cn.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();

                    using (var dr = cmd.ExecuteReader())
                    {
                        result = Utils.AutoMapperList<T>(dr);
                    }
                }

                transact.Result = result;
                transact.State = TransactionState.Ok;
            }
            catch (Exception ex) { transact.Message = ex.Message; }
            finally { AccesoBaseDatos.CerrarConexion(cn); }

            return transact;
        }
    }
}
