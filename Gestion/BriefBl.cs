/*
 * Business operations for briefs and their questions stored in MySQL. These cover paged listing
 * with an optional name search, reading one record, creating a brief with its questions, renaming
 * it, changing its state, and adding, replacing or soft-deleting questions. Each public method
 * opens its own connection through AccesoBaseDatos, runs parameterized commands, and closes the
 * connection in a finally block, so calls share no connection or state. Results come back in a
 * Transaction object whose State becomes Ok only on success; exceptions are caught and their
 * message copied into Message instead of propagating. Crear and EditarPregunta additionally begin
 * a MySQL transaction and roll it back on failure.
 */
namespace BL.Gestion 
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using DAL;
    using PPE.Utils;
    using MySql.Data.MySqlClient;

    /// <summary>
    /// Holds no fields, so one instance can serve any number of calls; every method acquires and
    /// releases its own connection and builds a fresh Transaction result.
    /// </summary>
    public class BriefBl
    {
        #region Metodos Públicos

        /// <summary>
        /// Metodo para listar los briefs
        /// </summary>
        /// <typeparam name="T">
        /// Object for map results
        /// </typeparam>
        /// <param name="request">
        /// Filters for search in database
        /// </param>
        /// <returns>
        /// The result process
        /// </returns>        
        public Transaction Listar<T>(long unidadNegocioId, RequestDT request)
        {
            // Starts as a default Transaction; if an exception happens before the success object
            // below is built, this same instance is returned carrying only the exception text,
            // with State left at its default.
            Transaction response = new Transaction();
            // Placeholder so the finally block always has a non-null connection to hand to
            // CerrarConexion, even when AbrirConexion throws.
            MySqlConnection sqlConnection = new MySqlConnection();
            try
            {
                sqlConnection = AccesoBaseDatos.AbrirConexion();

                // The query is kept in separate pieces so the same FROM and WHERE text feeds both
                // the COUNT and the page SELECT, keeping the total and the returned rows filtered
                // identically.
                var query = "SELECT COUNT(*)";
                var from = "FROM ges_briefs ";
                var where = " WHERE GesUnidadNegocioId = @UnidadNegocioId";

                var searchValue = request.search.value;
                // Null means no search; an empty string still adds the filter, and since it
                // becomes "%%" it matches every non-null Nombre. A value "ab" becomes the pattern
                // "%ab%".
                if (searchValue != null)
                    where = where + " AND ( Nombre LIKE @search)";

                // With a search this yields "SELECT COUNT(*) FROM ges_briefs  WHERE
                // GesUnidadNegocioId = @UnidadNegocioId AND ( Nombre LIKE @search)".
                var queryCount = query + " " + from + " " + where;

                int records;
                using (MySqlCommand command = sqlConnection.CreateCommand())
                {
                    command.CommandText = queryCount;
                    command.Prepare();

                    command.Parameters.AddWithValue("@UnidadNegocioId", unidadNegocioId);

                    // The @search parameter is added under exactly the same condition that put it
                    // into the WHERE text; the two checks must stay in step or the command
                    // references an undefined parameter or carries an unused one.
                    if (searchValue != null)
                        command.Parameters.AddWithValue("@search", "%" + searchValue + "%");

                    // The total ignores paging; it becomes RecordsTotal so the caller can compute
                    // pages while Result holds only the current window.
                    records = Convert.ToInt32(command.ExecuteScalar());
                }

                List<T> results = new List<T>();
                // When nothing matches, the second query is skipped and Result is an empty list
                // rather than null.
                if (records > 0)
                {
                    var select = "SELECT Id, Nombre, Estado ";

                    // Paging and sorting arrive as ready-made SQL fragments from the request and
                    // are appended verbatim, ORDER BY text before LIMIT text, which is the order
                    // MySQL requires.
                    var limit = request.SqlLimit;
                    var order = request.SqlOrder;

                    var queryResult = select + " " + from + " " + where + " " + order + " " + limit;

                    using (MySqlCommand command = sqlConnection.CreateCommand())
                    {
                        command.CommandText = queryResult;
                        command.Prepare();

                        // A new command starts with no parameters, so the unit and search values
                        // must be bound again exactly as for the count.
                        command.Parameters.AddWithValue("@UnidadNegocioId", unidadNegocioId);

                        if (searchValue != null)
                            command.Parameters.AddWithValue("@search", "%" + searchValue + "%");

                        using (MySqlDataReader reader = command.ExecuteReader())
                        {
                            // Converts every row of the reader into a List<T>; T must fit the Id,
                            // Nombre and Estado columns selected above.
                            results = Utils.AutoMapperList<T>(reader);
                        }
                    }
                }

                // Success replaces the response entirely, so Message is empty on a successful
                // listing.
                response = new Transaction()
                {
                    Result = results,
                    RecordsTotal = records,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                // Errors do not propagate; callers must check State rather than catch exceptions.
                response.Message = ex.Message;
            }
            finally
            {
                // Runs on every exit path, including exceptions, so the connection opened above is
                // always handed back.
                AccesoBaseDatos.CerrarConexion(sqlConnection);
            }
            return response;
        }

        /// <summary>
        /// Método para crear un brief
        /// </summary>
        /// <param name="model">
        /// Modelo con las propiedades del brief
        /// </param>
        /// <returns>
        /// Resultado del proceso
        /// </returns>
        public Transaction Crear(dynamic model)
        {
            Transaction response = new Transaction();
            MySqlConnection sqlConnection = new MySqlConnection();
            try
            {
                sqlConnection = AccesoBaseDatos.AbrirConexion();
                // Commit is reached only after the brief row and every question row report an
                // insert; each failure path below calls Rollback before returning or rethrowing.
                MySqlTransaction myTrans = sqlConnection.BeginTransaction();
                try
                {
                    // Stays 0 only when the brief insert reports no rows, and that branch returns
                    // at once, so questions are never written with BriefId 0.
                    long id = 0;
                    var query = @"INSERT INTO ges_briefs (Nombre, GesUnidadNegocioId) VALUES (@Nombre, @UnidadNegocioId)";
                    using (MySqlCommand command = sqlConnection.CreateCommand())
                    {
                        command.CommandText = query;
                        command.Prepare();
                        command.Parameters.AddWithValue("@UnidadNegocioId", model.UnidadNegocioId);
                        command.Parameters.AddWithValue("@Nombre", model.Nombre);
                        if (command.ExecuteNonQuery() > 0)
                        {                            
                            // The auto-increment key of the new brief; it becomes GesBriefId of
                            // every question inserted below.
                            id = command.LastInsertedId;
                        }
                        else
                        {
                            // Returned with State still at its default, so the caller sees a
                            // failure carrying this Spanish message.
                            response.Message = "Ocurrio un error, por favor vuelva a intentarlo.";
                            myTrans.Rollback();
                            return response;
                        }
                    }

                    // A null list creates the brief without questions; an empty list behaves the
                    // same because the loop body never runs.
                    if (model.ListaPreguntas != null)
                    {
                        var query2 = @"INSERT INTO ges_briefs_preguntas (Pregunta, Descripcion, GenBriefPreguntaTipoId, Obligatoriedad, Opciones, GesBriefId) VALUES(@Pregunta, @Descripcion, @TipoPregunta, @Obligatorio, @Opciones, @BriefId)";
                        // Each dynamic item must expose Nombre, Descripcion, TipoPregunta,
                        // Obligatorio and Opciones; a missing member throws at run time, which the
                        // inner catch turns into a rollback and the outer catch into Message.
                        foreach (var item in model.ListaPreguntas)
                        {
                            using (MySqlCommand command = sqlConnection.CreateCommand())
                            {
                                command.Transaction = myTrans;
                                command.CommandText = query2;
                                command.Prepare();
                                // The item's Nombre fills the Pregunta column, while the other
                                // members map to columns of similar names.
                                command.Parameters.AddWithValue("@Pregunta", item.Nombre);
                                command.Parameters.AddWithValue("@Descripcion", item.Descripcion);
                                command.Parameters.AddWithValue("@TipoPregunta", item.TipoPregunta);
                                command.Parameters.AddWithValue("@Obligatorio", item.Obligatorio);
                                command.Parameters.AddWithValue("@Opciones", item.Opciones);
                                command.Parameters.AddWithValue("@BriefId", id);
                                // A single question that reports no inserted row aborts the whole
                                // creation, brief included, through the rollback.
                                if (command.ExecuteNonQuery() <= 0)
                                {
                                    response.Message = "Ocurrio un error, por favor vuelva a intentarlo.";
                                    myTrans.Rollback();
                                    return response;
                                }
                            }
                        }
                    }
                    myTrans.Commit();
                    response = new Transaction()
                    {
                        Message = "Creación de Brief por unidad de negocio exitoso",
                        State = TransactionState.Ok
                    };
                }
                catch (Exception)
                {
                    // Rolls back, then rethrows so the outer catch records the message and the
                    // finally block still closes the connection.
                    myTrans.Rollback();
                    throw;
                }
            }
            catch (Exception ex)
            {
                response.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(sqlConnection);
            }
            return response;
        }

        /// <summary>
        /// Metodo para consultar la información de un brief
        /// </summary>
        /// <typeparam name="T">
        /// Object for map results
        /// </typeparam>
        /// <param name="id">
        /// Identificador del brief
        /// </param>
        /// <returns>
        /// The result process
        /// </returns>   
        public Transaction Consultar<T>(long id)
        {
            Transaction response = new Transaction();
            MySqlConnection sqlConnection = new MySqlConnection();
            try
            {
                sqlConnection = AccesoBaseDatos.AbrirConexion();
                // Reads regardless of Estado, so inactive briefs are returned too; the alias
                // exposes the unit column as UnidadNegocioId for mapping into T.
                var query = "SELECT Id, Nombre, GesUnidadNegocioId AS UnidadNegocioId FROM ges_briefs WHERE Id = @Id LIMIT 1";
                T results;
                using (MySqlCommand command = sqlConnection.CreateCommand())
                {
                    command.CommandText = query;
                    command.Prepare();

                    command.Parameters.AddWithValue("@Id", id);

                    using (MySqlDataReader reader = command.ExecuteReader())
                    {
                        // Maps the single selected row into one T instead of a list.
                        results = Utils.AutoMapper<T>(reader);
                    }
                }
                response = new Transaction()
                {
                    Result = results,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                response.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(sqlConnection);
            }
            return response;
        }

        /// <summary>
        /// Metodo para listar las preguntas del brief
        /// </summary>
        /// <typeparam name="T">
        /// Object for map results
        /// </typeparam>
        /// <param name="request">
        /// Filters for search in database
        /// </param>
        /// <returns>
        /// The result process
        /// </returns>        
        public Transaction ListarPreguntas<T>(long briefId, RequestDT request)
        {
            Transaction response = new Transaction();
            MySqlConnection sqlConnection = new MySqlConnection();
            try
            {
                sqlConnection = AccesoBaseDatos.AbrirConexion();

                var query = "SELECT Count(*) ";
                var from = "FROM ges_briefs_preguntas gbp INNER JOIN par_tipos_preguntas_briefs gbpt ON gbpt.Id = gbp.GenBriefPreguntaTipoId ";
                // Only active questions (Estado = 1) are listed; rows soft-deleted by
                // EliminarPregunta or replaced by EditarPregunta carry 0 and disappear from
                // results.
                var where = "WHERE gbp.Estado = 1 AND gbp.GesBriefId = @Id ";

                var searchValue = request.search.value;
                // The search condition is appended to the FROM text, so it becomes part of the
                // INNER JOIN's ON clause; with an inner join, rows failing it are dropped just as
                // a WHERE condition would drop them.
                if (searchValue != null)
                    from = from + " AND (gbp.Pregunta LIKE @search)";

                // With a search this yields "SELECT Count(*)  FROM ... ON gbpt.Id =
                // gbp.GenBriefPreguntaTipoId  AND (gbp.Pregunta LIKE @search) WHERE gbp.Estado = 1
                // AND gbp.GesBriefId = @Id ".
                var queryCount = query + " " + from + " " + where;

                int records;
                using (MySqlCommand command = sqlConnection.CreateCommand())
                {
                    command.CommandText = queryCount;
                    command.Prepare();

                    command.Parameters.AddWithValue("@Id", briefId);

                    if (searchValue != null)
                        command.Parameters.AddWithValue("@search", "%" + searchValue + "%");

                    records = Convert.ToInt32(command.ExecuteScalar());
                }

                List<T> results = new List<T>();
                if (records > 0)
                {
                    // Tipo is the name taken from the question-type table, not the numeric type id
                    // stored on the question.
                    var select = "SELECT gbp.Id AS Id,gbp.Pregunta AS Pregunta, gbpt.Nombre AS Tipo, gbp.Obligatoriedad AS Obligatorio";

                    var limit = request.SqlLimit;
                    var order = request.SqlOrder;

                    var queryResult = select + " " + from + " " + where + " " + order + " " + limit;

                    using (MySqlCommand command = sqlConnection.CreateCommand())
                    {
                        command.CommandText = queryResult;
                        command.Prepare();

                        // Parameters are bound again for the new command, mirroring the count so
                        // totals and rows agree.
                        command.Parameters.AddWithValue("@Id", briefId);

                        if (searchValue != null)
                            command.Parameters.AddWithValue("@search", "%" + searchValue + "%");

                        using (MySqlDataReader reader = command.ExecuteReader())
                        {
                            results = Utils.AutoMapperList<T>(reader);
                        }
                    }
                }

                response = new Transaction()
                {
                    Result = results,
                    RecordsTotal = records,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                response.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(sqlConnection);
            }
            return response;
        }

        /// <summary>
        /// Método para eliminar la pregunta
        /// </summary>
        /// <param name="id">
        /// Identificador de la pregunta
        /// </param>
        /// <returns>
        /// Resultado de la transacción
        /// </returns>
        public Transaction EliminarPregunta(long id)
        {
            Transaction response = new Transaction();
            MySqlConnection sqlConnection = new MySqlConnection();
            try
            {
                sqlConnection = AccesoBaseDatos.AbrirConexion();

                // Soft delete: the row stays in the table with Estado 0, which hides it from
                // ListarPreguntas and ConsultarPregunta.
                var query = "UPDATE ges_briefs_preguntas SET Estado = 0 WHERE Id = @Id ";
                using (MySqlCommand command = sqlConnection.CreateCommand())
                {
                    command.CommandText = query;
                    command.Prepare();
                    command.Parameters.AddWithValue("@Id", id);
                    // The affected-row count is not checked, so an unknown id still yields State
                    // Ok.
                    command.ExecuteNonQuery();
                }

                response = new Transaction()
                {
                    State = TransactionState.Ok,
                    Message = "Transacción finalizada correctamente."
                };
            }
            catch (Exception ex)
            {
                response.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(sqlConnection);
            }
            return response;
        }

        /// <summary>
        /// Método para editar un brief
        /// </summary>
        /// <param name="model">
        /// Modelo con las propiedades del brief
        /// </param>
        /// <returns>
        /// Resultado del proceso
        /// </returns>
        public Transaction Editar(dynamic model)
        {
            Transaction response = new Transaction();
            MySqlConnection sqlConnection = new MySqlConnection();
            try
            {
                sqlConnection = AccesoBaseDatos.AbrirConexion();
                // Only the name changes; the business unit and state keep their values, and an
                // unknown Id still yields State Ok because affected rows are not checked.
                var query = "UPDATE ges_briefs SET Nombre = @Nombre WHERE Id = @Id";
                using (MySqlCommand command = sqlConnection.CreateCommand())
                {
                    command.CommandText = query;
                    command.Prepare();
                    command.Parameters.AddWithValue("@Id", model.Id);
                    command.Parameters.AddWithValue("@Nombre", model.Nombre);
                    command.ExecuteNonQuery();
                }

                response = new Transaction()
                {
                    State = TransactionState.Ok,
                    Message = "Transacción finalizada correctamente."
                };
            }
            catch (Exception ex)
            {
                response.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(sqlConnection);
            }
            return response;
        }

        /// <summary>
        /// Reads one active question by id; its aliases PreguntaId, BriefId, TipoPregunta,
        /// Obligatorio, Pregunta, Descripcion and Opciones match the members EditarPregunta reads
        /// from its model.
        /// </summary>
        public Transaction ConsultarPregunta<T>(long id)
        {
            Transaction response = new Transaction();
            MySqlConnection sqlConnection = new MySqlConnection();
            try
            {
                sqlConnection = AccesoBaseDatos.AbrirConexion();
                // The Estado = 1 filter means a deleted or replaced question is not found by its
                // old id.
                var query = "SELECT Id AS PreguntaId, Descripcion AS Descripcion, GesBriefId AS BriefId, Pregunta, GenBriefPreguntaTipoId AS TipoPregunta, Obligatoriedad AS Obligatorio, Opciones AS Opciones FROM ges_briefs_preguntas WHERE Estado = 1 AND Id = @Id";
                T results;
                using (MySqlCommand command = sqlConnection.CreateCommand())
                {
                    command.CommandText = query;
                    command.Prepare();

                    command.Parameters.AddWithValue("@Id", id);

                    using (MySqlDataReader reader = command.ExecuteReader())
                    {
                        results = Utils.AutoMapper<T>(reader);
                    }
                }
                response = new Transaction()
                {
                    Result = results,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                response.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(sqlConnection);
            }
            return response;
        }

        /// <summary>
        /// Edits by replacement: the current row is deactivated and a new row inserted with the new
        /// values, both in one MySQL transaction, so the question gets a new Id after every edit
        /// and the old Id stops resolving.
        /// </summary>
        public Transaction EditarPregunta(dynamic model)
        {
            MySqlConnection sqlConnection = new MySqlConnection();
            Transaction response = new Transaction();
            try
            {
                sqlConnection = AccesoBaseDatos.AbrirConexion();
                MySqlTransaction myTrans = sqlConnection.BeginTransaction();
                try
                {
                    // Deactivating first and inserting second inside the transaction means a
                    // failed insert is rolled back together with the deactivation, leaving the old
                    // question active.
                    var query = "UPDATE ges_briefs_preguntas SET Estado = 0 WHERE Id = @Id";
                    using (MySqlCommand command = sqlConnection.CreateCommand())
                    {
                        command.Transaction = myTrans;
                        command.CommandText = query;
                        command.Prepare();
                        command.Parameters.AddWithValue("@Id", model.PreguntaId);
                        // The affected-row count is not checked; an unknown PreguntaId deactivates
                        // nothing but the insert below still runs.
                        command.ExecuteNonQuery();
                    }

                    var query2 = @"INSERT INTO ges_briefs_preguntas (Pregunta, Descripcion, GenBriefPreguntaTipoId, Obligatoriedad, Opciones, GesBriefId) VALUES (@Pregunta, @Descripcion, @TipoPregunta, @Obligatorio, @Opciones, @BriefId)";
                    using (MySqlCommand command = sqlConnection.CreateCommand())
                    {
                        command.Transaction = myTrans;
                        command.CommandText = query2;
                        command.Prepare();
                        command.Parameters.AddWithValue("@Pregunta", model.Pregunta);
                        command.Parameters.AddWithValue("@Descripcion", model.Descripcion);
                        command.Parameters.AddWithValue("@TipoPregunta", model.TipoPregunta);
                        command.Parameters.AddWithValue("@Obligatorio", model.Obligatorio);
                        command.Parameters.AddWithValue("@Opciones", model.Opciones);
                        // BriefId from the model ties the replacement row to the same brief as the
                        // old one.
                        command.Parameters.AddWithValue("@BriefId", model.BriefId);
                        command.ExecuteNonQuery();
                    }


                    // Committing makes both the deactivation and the new row visible together;
                    // State and Message are set on the existing response only after this succeeds.
                    myTrans.Commit();
                    response.State = TransactionState.Ok;
                    response.Message = "Transacción finalizada correctamente.";
                }
                catch (Exception)
                {
                    // Undoes both statements, then rethrows so the outer catch records the
                    // message.
                    myTrans.Rollback();
                    throw;
                }
            }
            catch (Exception ex)
            {
                response.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(sqlConnection);
            }
            return response;
        }

        /// <summary>
        /// Método para crear una pregunta del brief
        /// </summary>
        /// <param name="model">
        /// Modelo con las propiedades de la pregunta
        /// </param>
        /// <returns>
        /// Resultado del proceso
        /// </returns>
        public Transaction CrearPregunta(dynamic model)
        {
            Transaction response = new Transaction();
            MySqlConnection sqlConnection = new MySqlConnection();
            try
            {
                sqlConnection = AccesoBaseDatos.AbrirConexion();

                // A single insert with no explicit transaction; the new row's Estado is whatever
                // the table assigns, since no value is supplied here.
                var query = @"INSERT INTO ges_briefs_preguntas (Pregunta, Descripcion, GenBriefPreguntaTipoId, Obligatoriedad, Opciones, GesBriefId) VALUES(@Pregunta, @Descripcion, @TipoPregunta, @Obligatorio, @Opciones, @BriefId)";
                using (MySqlCommand command = sqlConnection.CreateCommand())
                {
                    command.CommandText = query;
                    command.Prepare();
                    command.Parameters.AddWithValue("@Pregunta", model.Pregunta);
                    command.Parameters.AddWithValue("@Descripcion", model.Descripcion);
                    command.Parameters.AddWithValue("@TipoPregunta", model.TipoPregunta);
                    command.Parameters.AddWithValue("@Obligatorio", model.Obligatorio);
                    command.Parameters.AddWithValue("@Opciones", model.Opciones);
                    command.Parameters.AddWithValue("@BriefId", model.BriefId);
                    // Zero inserted rows returns this message with State at its default; the
                    // finally block still closes the connection.
                    if (command.ExecuteNonQuery() <= 0)
                    {
                        response.Message = "No se pudo realizar la transacción.";
                        return response;
                    }
                }

                response = new Transaction()
                {
                    Message = "Transacción finalizada correctamente",
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                response.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(sqlConnection);
            }
            return response;
        }

        /// <summary>
        /// Método para cambiar el estado de un brief
        /// </summary>
        /// <param name="model">Modelo con el identificador del brief y el estado a cambiar</param>
        /// <returns>
        /// Resultado del proceso
        /// </returns>
        public Transaction CambiarEstado(dynamic model)
        {
            Transaction response = new Transaction();
            MySqlConnection sqlConnection = new MySqlConnection();
            try
            {
                sqlConnection = AccesoBaseDatos.AbrirConexion();
                // The Estado value from the model is written as given, so the caller decides which
                // state is stored.
                var query = "UPDATE ges_briefs SET Estado = @Estado WHERE Id = @Id";
                using (MySqlCommand command = sqlConnection.CreateCommand())
                {
                    command.CommandText = query;
                    command.Prepare();
                    command.Parameters.AddWithValue("@Id", model.Id);
                    command.Parameters.AddWithValue("@Estado", model.Estado);
                    // When no row is reported as affected, such as an unknown Id, State stays at
                    // its default and Message stays empty, so the caller sees a failure with no
                    // text.
                    if (command.ExecuteNonQuery() > 0)
                    {
                        response.State = TransactionState.Ok;
                        response.Message = "Transacción finalizada correctamente.";
                    }
                }
            }
            catch (Exception ex)
            {
                response.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(sqlConnection);
            }
            return response;
        }

        #endregion Metodos Públicos
    }
}
