/*
 * Manages employee document records in `ges_empleados_documentos`: a paged, searchable listing,
 * creation with an attached file, reading a stored file, a detail lookup, updates and
 * deactivation. Each method returns a `Transaction` whose `State` becomes Ok when the operation
 * completes; caught exceptions only fill `Message`. `Listar`, `Crear` and `Eliminar` open a
 * `MySqlConnection` through `AbrirConexion` and release it in `finally`. `ConsultarDetalle` and
 * `Editar` go through the `ADB` helpers with anonymous parameter objects. `Crear` and `Editar`
 * save the file through `AccesoArchivos` first, because the returned file id is written into the
 * row.
 */
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;
using System;
using System.Collections.Generic;
using static DAL.AccesoBaseDatos;

namespace BL.Gestion
{
    public class EmpleadoDocumentoBl
    {
        /// <summary>
        /// Metodo para obtener todos los EmpleadoDocumentos
        /// </summary>
        /// <returns>Lista de EmpleadoDocumentos</returns>
        public Transaction Listar<T>(long empleadoId, RequestDT request)
        {
            // Created before the try so the catch block has an object to write the exception
            // message into.
            var transaction = new Transaction();
            // Initialized with a new object so `CerrarConexion` in `finally` still receives a
            // connection even when `AbrirConexion` throws.
            MySqlConnection connection = new MySqlConnection();

            try
            {
                connection = AbrirConexion();

                // The count query shares `FROM` and `WHERE` with the page query, so `RecordsTotal`
                // is the filtered total and not the whole table.
                string sqlConteo = $"SELECT COUNT(*)";

                string sqlFrom = $"FROM ges_empleados_documentos t " +
                $"INNER JOIN par_empleados_documentos_tipos doc ON doc.Id = t.ParEmpleadoDocumentoTipoId ";
                string sqlWhere = "WHERE t.GesEmpleadoId = @EmpleadoId ";

                // When search is null no filter clause is added; `@Search` is still bound below as
                // "%%" but nothing references it.
                string search = request.search.value;
                // Example: a search of "ced" becomes "%ced%" and keeps rows whose document name or
                // document type name contains "ced".
                if (search != null)
                    sqlWhere += " AND ( t.Nombre LIKE @Search OR doc.Nombre LIKE @Search ) ";

                sqlConteo += $" {sqlFrom} {sqlWhere}";

                int recordsTotal;
                using (MySqlCommand command = connection.CreateCommand())
                {
                    command.CommandText = sqlConteo;
                    command.Prepare();
                    command.Parameters.AddWithValue("@Search", "%" + search + "%");
                    command.Parameters.AddWithValue("@EmpleadoId", empleadoId);

                    // `COUNT(*)` comes back as a 64-bit value, so it is converted to `int` for
                    // `RecordsTotal`.
                    recordsTotal = Convert.ToInt32(command.ExecuteScalar());
                }


                List<T> list = new List<T>();
                // With zero matches the page query is skipped and `Result` is an empty list.
                if (recordsTotal > 0)
                {
                    // `Estado` is returned as text; values other than 1 or 0 fall outside the
                    // `CASE` and come back as NULL.
                    string sql = $"SELECT t.Id, t.Nombre, doc.Nombre as TipoDocumento, t.DocumentoId, CASE t.Estado WHEN 1 THEN 'Activo' WHEN 0 THEN 'Desactivo' END AS Estado ";
                    string sqlLimit = request.SqlLimit;
                    string sqlOrden = request.SqlOrder;

                    // `ORDER BY` must come before `LIMIT`, so order text from the request is
                    // appended ahead of the limit text.
                    sql += $" {sqlFrom} {sqlWhere} {sqlOrden} {sqlLimit}";
                    using (MySqlCommand command = connection.CreateCommand())
                    {
                        command.CommandText = sql;
                        command.Prepare();

                        command.Parameters.AddWithValue("@Search", "%" + search + "%");
                        command.Parameters.AddWithValue("@EmpleadoId", empleadoId);

                        using (MySqlDataReader data = command.ExecuteReader())
                        {
                            list = Utils.AutoMapperList<T>(data);
                        }
                    }

                }
                // The whole object is replaced, so `Result`, `RecordsTotal` and `State` are set
                // together only after both queries succeed.
                transaction = new Transaction
                {
                    Result = list,
                    RecordsTotal = recordsTotal,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                CerrarConexion(connection);
            }

            return transaction;
        }

        /// <summary>
        /// Metodo para crear un nuevo EmpleadoDocumento
        /// </summary>
        /// <param name="model">EmpleadoDocumento a crear</param>
        /// <returns>Resultado de la acción</returns>
        public Transaction Crear(dynamic model)
        {
            var transaction = new Transaction();
            MySqlConnection connection = new MySqlConnection();

            try
            {
                // The file is stored before the connection opens. A null id returns early, and the
                // `finally` block still closes the unopened connection.
                long? DocumentoId = AccesoArchivos.GuardarArchivo(AccesoArchivos.Carpeta.EmpleadosDocumentos, model.DocumentoModel);
                if (DocumentoId == null)
                {
                    transaction.Message = "Ocurrio un error adjuntando el documento.";
                    return transaction;
                }
                
                connection = AbrirConexion();

                // Only name, employee, file id and type are written here.
                string sqlInsert = $"INSERT INTO ges_empleados_documentos (Nombre, GesEmpleadoId, DocumentoId, ParEmpleadoDocumentoTipoId) VALUES (@Nombre, @EmpleadoId, @DocumentoId, @TipoDocumento)";

                using (MySqlCommand command = connection.CreateCommand())
                {
                    command.CommandText = sqlInsert;
                    command.Prepare();

                    command.Parameters.AddWithValue("@Nombre", model.Nombre);
                    command.Parameters.AddWithValue("@EmpleadoId", model.EmpleadoId);
                    command.Parameters.AddWithValue("@DocumentoId", DocumentoId.Value);
                    command.Parameters.AddWithValue("@TipoDocumento", model.TipoDocumentoLegalId);

                    // `State` is Ok only when at least one row was inserted. Otherwise the
                    // transaction comes back with neither state nor message set.
                    if (command.ExecuteNonQuery() > 0)
                    {
                        transaction.State = TransactionState.Ok;
                        transaction.Message = "Documentos del empleado guardados con éxito";
                    }
                }

            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                CerrarConexion(connection);
            }

            return transaction;
        }

        public Transaction Consultar<T>(long id)
        {
            var transaction = new Transaction();
            try
            {
                // The id is passed straight to the file store for the employee documents folder. A
                // null result leaves the transaction without Ok and without a message.
                dynamic documento = AccesoArchivos.ConsultarArchivo<T>(AccesoArchivos.Carpeta.EmpleadosDocumentos, id);
                if (documento != null)
                {
                    transaction.Result = documento;
                    transaction.State = TransactionState.Ok;
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        public Transaction ConsultarDetalle<T>(long id)
        {
            var transaction = new Transaction();
            try
            {
                // The column aliases match the property names `Editar` reads from its model
                // (`DocumentoLegalId`, `TipoDocumentoLegalId`), so a detail result can be edited
                // and sent back.
                string sql = "SELECT t.Id as DocumentoLegalId, t.Nombre, t.DocumentoId, t.Estado, t.GesEmpleadoId as EmpleadoId, t.ParEmpleadoDocumentoTipoId as TipoDocumentoLegalId " +
                    "FROM ges_empleados_documentos t WHERE t.Id = @Id LIMIT 1";

                var parameters = new {
                    Id = id
                };

                // `State` becomes Ok once the query returns without throwing; the result is not
                // checked for a missing row.
                T result = ADB.Query<T>(sql, parameters);

                transaction = new Transaction
                {
                    Result = result,
                    State = TransactionState.Ok
                };
            }
            catch(Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Metodo para actualizar un EmpleadoDocumento a partir del modelo proporcionado
        /// </summary>
        /// <param name="model">Datos del EmpleadoDocumento a actualizar</param>
        /// <returns>Resultado de la acción</returns>
        public Transaction Editar(dynamic model)
        {
            var transaction = new Transaction();
            string DocumentoIdSQL = "";
            long? DocumentoId;
            DocumentoId = null;

            try
            { 
                // A new file is stored only when `model.Documento` is set. Otherwise
                // `DocumentoIdSQL` stays empty and the row keeps its current `DocumentoId`.
                if (model.Documento != null)
                {
                    var docId = AccesoArchivos.GuardarArchivo(AccesoArchivos.Carpeta.EmpleadosDocumentos, model.DocumentoModel);
                    if (docId == null)
                    {
                        transaction.Message = "Ocurrio un error adjuntando el documento.";
                        return transaction;
                    }

                    DocumentoId = docId;
                    // The trailing comma keeps the `SET` list valid, because this fragment is
                    // inserted just before `Estado = @Estado`.
                    DocumentoIdSQL = "DocumentoId = @DocumentoId, ";
                }


                string sqlUpdate = " UPDATE ges_empleados_documentos SET " +
                    " Nombre = @Nombre, " +
                    "  ParEmpleadoDocumentoTipoId = @TipoDocumentoId, " + DocumentoIdSQL +
                    " Estado = @Estado " +
                    " WHERE Id = @Id";

                // `DocumentoId` is always passed, even when null; it matters only when the
                // fragment above added `@DocumentoId` to the statement.
                var parameters = new {
                    Id = model.DocumentoLegalId,
                    Nombre = model.Nombre,
                    TipoDocumentoId = model.TipoDocumentoLegalId,
                    DocumentoId = DocumentoId,
                    Estado = model.Estado
                };

                

                // The affected-row count returned by `ADB.Update` is later exposed as `Result`.
                int rows = ADB.Update(sqlUpdate, parameters);

                if (rows < 0)
                {
                    transaction.State = TransactionState.Error;
                    transaction.Message = "No fue posible actualizar el documento legal del empleado. Intente nuevamente.";
                    return transaction;
                }

                // A fresh transaction replaces the old one, so the success message and `rows` are
                // set together.
                transaction = new Transaction
                {
                    Result = rows,
                    State = TransactionState.Ok,
                    Message = "Edición de documentos legales exitoso"
                };
            }
            catch(Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Metodo para desactivar el EmpleadoDocumento proporcionado
        /// </summary>
        /// <param name="id">Id del EmpleadoDocumento a desactivar</param>
        /// <returns>Resultado de la acción</returns>
        public Transaction Eliminar(long id)
        {
            var transaction = new Transaction();
            MySqlConnection connection = new MySqlConnection();

            try
            {
                connection = AbrirConexion();

                // Deactivation keeps the row and only sets `Estado` to 0, which `Listar` shows as
                // 'Desactivo'.
                string sqlDeactivate = "UPDATE ges_empleados_documentos SET Estado = 0 WHERE Id = @Id";

                using (MySqlCommand command = connection.CreateCommand())
                {
                    command.CommandText = sqlDeactivate;
                    command.Prepare();

                    command.Parameters.AddWithValue("@Id", id);

                    // An id with no matching row affects zero rows, leaving the transaction
                    // without Ok and without a message.
                    if (command.ExecuteNonQuery() > 0)
                    {
                        transaction.Message = "Transacción finalizada correctamente";
                        transaction.State = TransactionState.Ok;
                    }
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                CerrarConexion(connection);
            }

            return transaction;
        }
    }
}
