/*
 * Manages the areas of a business unit, stored in the MySQL table ges_areas: a name-uniqueness
 * check, insert, paged and searchable listing, lookup by Id, update, and a list of active options.
 * The public instance methods report their outcome in a Transaction. They set State to Ok only on
 * success, and Message carries either a success or duplicate text or the text of a caught
 * exception. Crear and Editar first call ExisteNombre, which opens and closes its own connection,
 * before opening a second connection for the write. All methods except ListarOpciones close their
 * connection in a finally block, while ListarOpciones delegates data access to ADB.QueryList.
 */
using System;
using System.Collections.Generic;
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;

namespace BL.Gestion
{
    public class AreaBl
    {
        #region MÉTODOS PÚBLICOS

        /// <summary>
        /// Counts the areas in the given business unit whose Nombre matches by LIKE and reports
        /// whether any exist. When excluirId is supplied, the row with that Id is left out, so an
        /// edit that keeps its own name does not count as a duplicate. Exceptions are not caught
        /// here and reach the caller.
        /// </summary>
        public static bool ExisteNombre(string nombre, long unidadNegocioId, long? excluirId = null)
        {
            // Starting with an unopened connection object means the finally block always has
            // something to pass to CerrarConexion, even if AbrirConexion throws.
            var connector = new MySqlConnection();
            try
            {
                connector = AccesoBaseDatos.AbrirConexion();
                var consulta = "SELECT count(*) FROM ges_areas ";
                var whereClase = "WHERE Nombre LIKE @Nombre AND GesUnidadNegocioId = @UnidadNegocioId ";
                // The exclusion clause and its @Id parameter are both guarded by the same null
                // test, so the SQL text and its parameters stay in step.
                if (excluirId != null) whereClase += "AND Id <> @Id";
                using (var command = connector.CreateCommand())
                {
                    command.CommandText = consulta + " " + whereClase;
                    command.Prepare();
                    command.Parameters.AddWithValue("@Nombre", nombre);
                    command.Parameters.AddWithValue("@UnidadNegocioId", unidadNegocioId);
                    if (excluirId != null) command.Parameters.AddWithValue("@Id", excluirId);
                    var dt = Convert.ToInt32(command.ExecuteScalar());
                    return dt > 0;
                }
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(connector);
            }
        }
        /// <summary>
        /// When the name is already taken, this returns with only the duplicate message, leaving
        /// State as a new Transaction has it. A second connection is opened only for the insert.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            var trans = new Transaction();
            var connector = new MySqlConnection();
            try
            {
                // No Id is excluded here, so any area with the same name in the same business unit
                // blocks creation.
                if (ExisteNombre(model.Nombre, model.UnidadNegocioId))
                {
                    trans.Message = "Ya existe un registro con este Nombre.";
                    return trans;
                }
                connector = AccesoBaseDatos.AbrirConexion();
                using (var command = connector.CreateCommand())
                {
                    string query = "INSERT INTO ges_areas (Nombre, GesUnidadNegocioId) VALUES (@Nombre, @UnidadNegocioId)";
                    command.CommandText = query;
                    command.Prepare();
                    command.Parameters.AddWithValue("@Nombre", model.Nombre);
                    command.Parameters.AddWithValue("@UnidadNegocioId", model.UnidadNegocioId);
                    command.ExecuteNonQuery();
                    // The failure Transaction is replaced with a new one, so the success result
                    // carries only this message and Ok.
                    trans = new Transaction
                    {
                        Message = "Creación de área por unidad de negocio exitoso",
                        State = TransactionState.Ok
                    };
                }
            }
            catch (Exception ex)
            {
                trans.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(connector);
            }
            return trans;
        }
        /// <summary>
        /// Serves a server-side paged table from a RequestDT. It first counts the rows matching the
        /// unit and the optional search, then fetches the page only if that count is non-zero.
        /// RecordsTotal therefore holds the filtered count, not the unit's full total.
        /// </summary>
        public Transaction Listar<T>(long unidadNegocioId, RequestDT request)
        {
            var trans = new Transaction();
            var connector = new MySqlConnection();
            try
            {
                connector = AccesoBaseDatos.AbrirConexion();
                #region QUERY CONTAR FILAS

                var sqlCount = "SELECT COUNT(*)";
                var sqlFrom = "FROM ges_areas";
                var sqlWhere = "WHERE  GesUnidadNegocioId = @UnidadNegocioId";

                var sqlSearch = request.search.value;

                // The search term is wrapped as %term%, so for example "ven" becomes "%ven%" and
                // matches any Nombre containing "ven".
                if (sqlSearch != null) sqlWhere = sqlWhere + " AND (Nombre LIKE @Search)";

                var sqlCountFinal = sqlCount + " " + sqlFrom + " " + sqlWhere;
                int count;
                using (var command = connector.CreateCommand())
                {
                    command.CommandText = sqlCountFinal;
                    command.Prepare();
                    command.Parameters.AddWithValue("@UnidadNegocioId", unidadNegocioId);
                    if (sqlSearch != null) command.Parameters.AddWithValue("@Search", "%" + sqlSearch + "%");
                    count = Convert.ToInt32(command.ExecuteScalar());
                }
                #endregion

                var lista = new List<T>();
                // With a count of zero, the second query is skipped, and the result is an empty
                // list with RecordsTotal 0.
                if (count > 0)
                {
                    #region QUERY OBTENER LISTA
                    // Estado is turned into text: 1 gives 'ACTIVO', and any other value, including
                    // NULL, gives 'DESACTIVO'.
                    var sqlSelect = "SELECT Id, Nombre, GesUnidadNegocioId AS UnidadNegocioId, CASE WHEN Estado = 1 THEN 'ACTIVO' ELSE 'DESACTIVO' END AS Estado ";
                    var sqlLimit = request.SqlLimit;
                    var sqlOrder = request.SqlOrder;
                    // The count query and the page query reuse the same sqlFrom and sqlWhere, so
                    // the total and the rows use the same filter. Ordering and the limit clause
                    // come ready-built from the request.
                    var sqlFinal = sqlSelect + " " + sqlFrom + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;
                    #endregion
                    using (var command = connector.CreateCommand())
                    {
                        command.CommandText = sqlFinal;
                        command.Prepare();
                        command.Parameters.AddWithValue("@UnidadNegocioId", unidadNegocioId);
                        // The parameters must be added again because this is a new command,
                        // separate from the one used for the count.
                        if (sqlSearch != null)
                            command.Parameters.AddWithValue("@Search", "%" + sqlSearch + "%");
                        using (var reader = command.ExecuteReader())
                        {
                            lista = reader.AutoMapperList<T>();
                        }
                    }
                }
                trans = new Transaction
                {
                    Result = lista,
                    RecordsTotal = (long)count,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                trans.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(connector);
            }
            return trans;
        }
        /// <summary>
        /// Reads one area by Id. Unlike Listar, it returns the raw Estado value rather than text.
        /// State becomes Ok whenever the query runs without an exception, whatever AutoMapper
        /// yields.
        /// </summary>
        public Transaction Consultar<T>(long id)
        {
            var trans = new Transaction();
            var connector = new MySqlConnection();
            try
            {
                connector = AccesoBaseDatos.AbrirConexion();
                string consulta = "SELECT Id, Nombre, GesUnidadNegocioId AS UnidadNegocioId, Estado FROM ges_areas WHERE Id = @Id LIMIT 1";
                using (var command = connector.CreateCommand())
                {
                    command.CommandText = consulta;
                    command.Prepare();
                    command.Parameters.AddWithValue("@Id", id);
                    T result;
                    using (var reader = command.ExecuteReader())
                    {
                        result = reader.AutoMapper<T>();
                    }
                    trans.Result = result;
                    trans.State = TransactionState.Ok;
                }
            }
            catch (Exception ex)
            {
                trans.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(connector);
            }
            return trans;
        }
        /// <summary>
        /// Updates only Nombre and Estado. UnidadNegocioId from the model is used only for the
        /// duplicate check, which excludes the model's own Id.
        /// </summary>
        public Transaction Editar(dynamic model)
        {
            var trans = new Transaction();
            var connector = new MySqlConnection();
            try
            {
                if (ExisteNombre(model.Nombre, model.UnidadNegocioId, model.Id))
                {
                    trans.Message = "Ya existe un registro con este Nombre.";
                    return trans;
                }
                connector = AccesoBaseDatos.AbrirConexion();
                string query = "UPDATE ges_areas SET Nombre = @Nombre, Estado = @Estado WHERE Id = @Id";
                using (var command = connector.CreateCommand())
                {
                    command.CommandText = query;
                    command.Prepare();
                    command.Parameters.AddWithValue("@Estado", model.Estado);
                    command.Parameters.AddWithValue("@Nombre", model.Nombre);
                    command.Parameters.AddWithValue("@Id", model.Id);
                    // Success is reported only if at least one row was affected. An Id with no
                    // matching row leaves Message empty and State as initialised.
                    if (command.ExecuteNonQuery() > 0)
                    {
                        trans.Message = "Edición de área por unidad de negocio exitoso";
                        trans.State = TransactionState.Ok;
                    }
                }
            }
            catch (Exception ex)
            {
                trans.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(connector);
            }
            return trans;
        }

        public Transaction ListarOpciones<T>(long unidadNegocioId)
        {
            var trans = new Transaction();
            try
            {
                string query =
                   "SELECT Id AS Value, Nombre AS Text FROM ges_areas WHERE GesUnidadNegocioId = @Unidad and Estado = 1";
                var parameter = new
                {
                    Unidad = unidadNegocioId
                };
                var lista = ADB.QueryList<T>(query, parameter);
                trans = new Transaction
                {
                    Result = lista,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                trans.Message = ex.Message;
            }
            return trans;
        }
        #endregion

    }
}
