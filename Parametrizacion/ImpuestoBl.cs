/*
 * Reads and maintains tax records in the par_impuestos table, joined where needed with countries
 * and tax types, and wraps each result in a Transaction. A Transaction's State is set to Ok only
 * on success, and its Message carries either a validation text or the exception text. Most methods
 * open a connection through AccesoBaseDatos, run one parameterized command, map rows with the
 * Utils.AutoMapper helpers and close the connection in finally; three list methods instead hand
 * their query to ADB.QueryList. Crear and Editar call ExisteNombrePorPais first, which opens its
 * own connection, so the name check and the write run on separate connections. The two static
 * helpers rethrow errors instead of folding them into a Transaction.
 */
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;
using System;
using System.Collections.Generic;

namespace BL.Parametrizacion
{
    public class ImpuestoBl
    {
        /// <summary>
        /// Builds a paged, searchable listing in two steps: a COUNT over the shared FROM and WHERE,
        /// then, only if rows exist, the column query with the request's order and limit appended.
        /// RecordsTotal is therefore the count after the search filter is applied, not the table
        /// size.
        /// </summary>
        public Transaction Listar<T>(RequestDT request)
        {
            Transaction transaction = new Transaction();

            MySqlConnection connection = new MySqlConnection();
            try
            {
                connection = AccesoBaseDatos.AbrirConexion();

                string query = "SELECT COUNT(*) ";
                string from = "FROM par_impuestos pir " +
                "INNER JOIN par_paises pp ON pp.Id = pir.ParPaisId " +
                "INNER JOIN gen_tipos_impuestos gti ON gti.Id = pir.GenTipoImpuestoId";
                // "WHERE 1 = 1" lets the optional search clause be appended with a leading AND
                // without checking whether a condition already exists.
                string where = "WHERE 1 = 1";

                string search = request.search.value;
                // The clause is added only when search is non-null, and the pattern is tested
                // against both the country name and the tax name, so searching "al" finds a tax
                // whose own name or whose country contains "al".
                if (search != null)
                    where += " AND ( pp.Nombre LIKE @Search OR pir.Nombre LIKE @Search )";

                string sql = query + " " + from + " " + where;
                
                int total = 0;

                using (MySqlCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Prepare();

                    // The parameter is bound whether or not the clause was added; search "19"
                    // gives "%19%", while a null search gives "%%", which nothing in the SQL then
                    // refers to.
                    command.Parameters.AddWithValue("@Search", "%" + search + "%");                    

                    total = Convert.ToInt32(command.ExecuteScalar());
                }

                List<T> lista = new List<T>();
                // With a zero count the second query is skipped, and Result is an empty list with
                // RecordsTotal 0.
                if (total > 0)
                {
                    // Estado becomes display text here: 1 gives 'Activo', 0 gives 'DesActivo', and
                    // any other value yields NULL.
                    string columns = "SELECT pir.Id AS Id, pir.Nombre AS Nombre, pp.Nombre AS Pais, gti.Nombre AS TipoImpuesto,gti.Sigla AS SiglaTipoImpuesto,pir.Porcentaje AS Porcentaje, CASE pir.Estado WHEN 1 THEN 'Activo' WHEN 0 then 'DesActivo' END AS Estado";

                    string limit = request.SqlLimit;
                    string order = request.SqlOrder;                    

                    // The same from and where as the count are reused so the page and the total
                    // agree; order and limit are appended after the where, in that order.
                    string query1 = columns + " " + from + " " + where + " " + order + " " + limit;

                    using (MySqlCommand command = connection.CreateCommand())
                    {
                        command.CommandText = query1;
                        command.Prepare();

                        command.Parameters.AddWithValue("@Search", "%" + search + "%");
                        using (MySqlDataReader reader = command.ExecuteReader())
                        {
                            lista = Utils.AutoMapperList<T>(reader);
                        }
                    }
                }

                // The Transaction is replaced only after both queries succeed; an exception leaves
                // the initial object with only Message set.
                transaction = new Transaction { Result = lista, RecordsTotal = total, State = TransactionState.Ok };

            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                // If AbrirConexion itself threw, the variable still holds the unopened connection
                // constructed at the start, and that is what gets passed here.
                AccesoBaseDatos.CerrarConexion(connection);
            }

            return transaction;
        }

        /// <summary>
        /// Inserts a tax after rejecting a name already used in the same country; Estado is not
        /// part of the insert. Success requires at least one affected row, otherwise nothing is set
        /// on the returned Transaction.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            Transaction transaction = new Transaction();

            MySqlConnection connection = new MySqlConnection();
            try
            {
                // The duplicate check runs before this method opens its connection, so returning
                // here still runs finally with the connection constructed above. An exception
                // thrown by the check lands in the catch below as Message.
                if (ExisteNombrePorPais(model.Nombre, model.PaisId))
                {
                    transaction.Message = "El nombre ingresado ya existe.";
                    return transaction;
                }

                connection = AccesoBaseDatos.AbrirConexion();

                string query = "INSERT INTO par_impuestos (Nombre, ParPaisId, GenTipoImpuestoId, Porcentaje) " +
                    "VALUES (@Nombre, @PaisId, @TipoImpuestoId, @Porcentaje)";

                using (MySqlCommand command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    command.Prepare();

                    command.Parameters.AddWithValue("@Nombre", model.Nombre);
                    command.Parameters.AddWithValue("@PaisId", model.PaisId);
                    command.Parameters.AddWithValue("@TipoImpuestoId", model.TipoImpuestoId);
                    command.Parameters.AddWithValue("@Porcentaje", model.Porcentaje);

                    if (command.ExecuteNonQuery() > 0)
                    {
                        transaction.State = TransactionState.Ok;
                        transaction.Message = "Transacción finalizada correctamente.";
                    }
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(connection);
            }

            return transaction;
        }

        /// <summary>
        /// Loads one tax by Id, aliasing the columns to PaisId and TipoImpuestoId, the same names
        /// Crear and Editar read from their models. RecordsTotal is not set here.
        /// </summary>
        public Transaction Consultar<T>(long id)
        {
            Transaction transaction = new Transaction();

            MySqlConnection connection = new MySqlConnection();
            try
            {
                connection = AccesoBaseDatos.AbrirConexion();

                string query = "SELECT Id, Nombre, ParPaisId AS PaisId, Estado, GenTipoImpuestoId AS TipoImpuestoId, Porcentaje " +
                    "FROM par_impuestos WHERE Id = @Id LIMIT 1";

                using (MySqlCommand command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    command.Prepare();

                    command.Parameters.AddWithValue("@Id", id);

                    T modelo;
                    using (MySqlDataReader reader = command.ExecuteReader())
                    {
                        modelo = Utils.AutoMapper<T>(reader);
                    }

                    transaction = new Transaction { Result = modelo, State = TransactionState.Ok };
                }

            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(connection);
            }

            return transaction;
        }

        /// <summary>
        /// Updates every editable column of model.Id, including Estado, which Crear leaves out.
        /// </summary>
        public Transaction Editar(dynamic model)
        {
            Transaction transaction = new Transaction();

            MySqlConnection connection = new MySqlConnection();
            try
            {
                // Passing model.Id as excluirId keeps the record being edited from clashing with
                // its own unchanged name.
                if (ExisteNombrePorPais(model.Nombre, model.PaisId, model.Id))
                {
                    transaction.Message = "El nombre ingresado ya existe.";
                    return transaction;
                }

                connection = AccesoBaseDatos.AbrirConexion();

                string query = "UPDATE par_impuestos " +
                    "SET Nombre = @Nombre, ParPaisId = @PaisId, Estado = @Estado, GenTipoImpuestoId = @TipoImpuestoId, " +
                    "Porcentaje = @Porcentaje WHERE Id = @Id";

                using (MySqlCommand command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    command.Prepare();

                    command.Parameters.AddWithValue("@Nombre", model.Nombre);
                    command.Parameters.AddWithValue("@PaisId", model.PaisId);
                    command.Parameters.AddWithValue("@Estado", model.Estado);
                    command.Parameters.AddWithValue("@TipoImpuestoId", model.TipoImpuestoId);
                    command.Parameters.AddWithValue("@Porcentaje", model.Porcentaje);
                    command.Parameters.AddWithValue("@Id", model.Id);

                    // As in Crear, only an affected row count above zero marks success.
                    if (command.ExecuteNonQuery() > 0)
                    {
                        transaction.State = TransactionState.Ok;
                        transaction.Message = "Transacción finalizada correctamente.";
                    }
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(connection);
            }

            return transaction;
        }       

        /// <summary>
        /// Returns the active taxes of one country as Value/Text pairs sorted by name. No
        /// connection is held in this method, so there is no finally block.
        /// </summary>
        public Transaction ListarOpcionesPorPais<T>(long paisId)
        {
            Transaction transaction = new Transaction();
            try
            {
                string query = "SELECT Id AS Value, Nombre AS Text FROM par_impuestos WHERE ParPaisId = @PaisId AND Estado = 1 ORDER BY Text";
                var param = new { paisId };
                // paisId travels as a property of an anonymous object; ADB.QueryList runs the
                // query and maps the rows to T.
                List <T> list = ADB.QueryList<T>(query, param);
                transaction.Result = list;
                transaction.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            return transaction;
        }

        /// <summary>
        /// Same as ListarOpcionesPorPais but limited to GenTipoImpuestoId 3, with Porcentaje added
        /// to each row.
        /// </summary>
        public Transaction ListarRetencionesPorPais<T>(long paisId)
        {
            Transaction transaction = new Transaction();
            try
            {
                string query = "SELECT Id AS Value , Nombre AS Text, Porcentaje AS Porcentaje FROM par_impuestos WHERE ParPaisId = @PaisId AND Estado = 1 AND GenTipoImpuestoId = 3 ORDER BY Text";
                var param = new { paisId };
                List<T> list = ADB.QueryList<T>(query, param);
                transaction.Result = list;
                transaction.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            return transaction;
        }

        /// <summary>
        /// The row shape differs from the other lists: Id stays Id, Text is the name, and Value
        /// carries Porcentaje instead of the Id. Rows are selected by equality between Id and the
        /// retenciones argument, with the country and tax type fixed in the WHERE instead of taken
        /// from parameters.
        /// </summary>
        public Transaction ListarRetencionesEmpresa<T>(string retenciones)
        {
            Transaction transaction = new Transaction();
            try
            {
                string query = "SELECT Id , Nombre AS Text, Porcentaje AS Value FROM par_impuestos ";
                string where = "WHERE ParPaisId = 1 AND Estado = 1 AND GenTipoImpuestoId = 3  AND Id = @Retenciones ORDER BY Text";
                var param = new { retenciones };
                string sql = query + " " + where + " ";
                List<T> list = ADB.QueryList<T>(sql, param);
                transaction.Result = list;
                transaction.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            return transaction;
        }

        /// <summary>
        /// Lists the active taxes of a country whose tax type is active and has Sigla 'ORD', mapped
        /// through Utils.AutoMapperList on this method's own connection.
        /// </summary>
        public Transaction ListarOpcionesOrdenablesPorPais<T>(long paisId)
        {
            Transaction transaction = new Transaction();

            MySqlConnection connection = new MySqlConnection();
            try
            {
                connection = AccesoBaseDatos.AbrirConexion();

                // Text joins the name and the percentage, so a tax "A" at 10 gives "A 10%". With
                // MySQL's CONCAT, a NULL Porcentaje makes the whole Text NULL.
                string query = "SELECT pi.Id AS Value, CONCAT(pi.Nombre,' ',pi.Porcentaje,'','%') AS Text, pi.Porcentaje AS Porcentaje " +
                    "FROM par_impuestos pi " +
                        "INNER JOIN gen_tipos_impuestos gti ON gti.Id = pi.GenTipoImpuestoId AND gti.Sigla = 'ORD' AND gti.Estado = 1 " +
                    "WHERE pi.ParPaisId = @PaisId AND pi.Estado = 1 ORDER BY Text";

                List<T> list = new List<T>();
                using (MySqlCommand command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    command.Prepare();

                    command.Parameters.AddWithValue("@PaisId", paisId);

                    using (MySqlDataReader reader = command.ExecuteReader())
                    {
                        list = Utils.AutoMapperList<T>(reader);
                    }
                }

                transaction = new Transaction { Result = list, State = TransactionState.Ok };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(connection);
            }

            return transaction;
        }

        /// <summary>
        /// Same shape as ListarOpcionesOrdenablesPorPais, but for active tax types with Sigla
        /// 'REN'.
        /// </summary>
        public Transaction ListarOpcionesRentablesPorPais<T>(long paisId)
        {
            Transaction transaction = new Transaction();

            MySqlConnection connection = new MySqlConnection();
            try
            {
                connection = AccesoBaseDatos.AbrirConexion();

                // IFNULL keeps Text present when Porcentaje is NULL: "A" at 10 gives "A 10%",
                // while "A" with no percentage gives "A " with a trailing space instead of NULL.
                string query = "SELECT pi.Id AS Value, CONCAT(pi.Nombre,' ',IFNULL(CONCAT(pi.Porcentaje,'%'),'')) AS Text, pi.Porcentaje AS Porcentaje " +
                    "FROM par_impuestos pi " +
                        "INNER JOIN gen_tipos_impuestos gti ON gti.Id = pi.GenTipoImpuestoId AND gti.Sigla = 'REN' AND gti.Estado = 1 " +
                    "WHERE pi.ParPaisId = @PaisId AND pi.Estado = 1 ORDER BY Text";

                List<T> list = new List<T>();
                using (MySqlCommand command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    command.Prepare();

                    command.Parameters.AddWithValue("@PaisId", paisId);

                    using (MySqlDataReader reader = command.ExecuteReader())
                    {
                        list = Utils.AutoMapperList<T>(reader);
                    }
                }

                transaction = new Transaction { Result = list, State = TransactionState.Ok };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(connection);
            }

            return transaction;
        }

        /// <summary>
        /// Returns the stored Porcentaje of one Id as an int in Result, read through
        /// Utils.AutoMapperField. Unlike ConsultarPorcentajePorId, it does not scale the value.
        /// </summary>
        public Transaction ConsultarPorcentaje(long id)
        {
            Transaction transaction = new Transaction();

            MySqlConnection connection = new MySqlConnection();
            try
            {
                connection = AccesoBaseDatos.AbrirConexion();

                string query = "SELECT Porcentaje FROM par_impuestos WHERE Id = @Id LIMIT 1";

                using (MySqlCommand command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    command.Prepare();

                    command.Parameters.AddWithValue("@Id", id);

                    int porcentaje;
                    using (MySqlDataReader reader = command.ExecuteReader())
                    {
                        porcentaje = Utils.AutoMapperField<int>(reader, "Porcentaje");
                    }

                    transaction = new Transaction { Result = porcentaje, State = TransactionState.Ok };
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(connection);
            }

            return transaction;
        }

        /// <summary>
        /// Returns the percentage of one tax as a fraction. Errors propagate to the caller once
        /// finally has closed the connection.
        /// </summary>
        public static float ConsultarPorcentajePorId(long id)
        {
            MySqlConnection connection = new MySqlConnection();
            try
            {
                connection = AccesoBaseDatos.AbrirConexion();
                float porcentaje;
                string query = "SELECT Porcentaje FROM par_impuestos WHERE Id = @Id LIMIT 1";

                using (MySqlCommand command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    command.Prepare();

                    command.Parameters.AddWithValue("@Id", id);

                    using (MySqlDataReader reader = command.ExecuteReader())
                    {
                        porcentaje = Utils.AutoMapperField<float>(reader, "Porcentaje");
                    }

                    // Turns the stored percentage into a rate: 19 becomes 0.19, so callers can
                    // multiply by it directly.
                    porcentaje = porcentaje / 100;
                }

                return porcentaje;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(connection);
            }
        }

        /// <summary>
        /// Tells whether a tax with this name already exists in the given country, optionally
        /// ignoring one Id so that an edited record does not collide with itself.
        /// </summary>
        public static bool ExisteNombrePorPais(string nombre, long paisId, long? excluirId = null)
        {
            MySqlConnection connection = new MySqlConnection();
            try
            {
                connection = AccesoBaseDatos.AbrirConexion();

                // Nombre is compared with LIKE and no wildcards are added, so the name matches as
                // a whole value, except that any % or _ inside the name act as wildcards.
                string query = "SELECT COUNT(*) FROM par_impuestos WHERE Nombre LIKE @Nombre AND ParPaisId = @PaisId ";

                // The trailing space in the base query lets this clause attach without a
                // separator. @Id is bound only under the same condition, which keeps the SQL and
                // its parameters in step.
                if (excluirId != null)
                    query += "AND Id <> @Id";

                int total;
                using (MySqlCommand command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    command.Prepare();

                    command.Parameters.AddWithValue("@Nombre", nombre);
                    command.Parameters.AddWithValue("@PaisId", paisId);

                    if (excluirId != null) command.Parameters.AddWithValue("@Id", excluirId);

                    total = Convert.ToInt32(command.ExecuteScalar());
                }

                // Any count above zero, including duplicates already stored in the table, means
                // the name is taken.
                return total > 0;
            }
            catch (Exception) 
            { 
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(connection);
            }
        }       

    }
}
