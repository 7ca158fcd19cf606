/*
 * Business logic for the employee legal document type catalogue in table
 * par_empleados_documentos_tipos, which runs SQL through the ADB helper and wraps results in
 * Transaction objects. Listar serves name-filtered, paged grids with a total count, ListarOpciones
 * feeds value/text option lists of active types, and Consultar loads one row by Id. Crear inserts
 * a row stamped with the caller's session data. Before updating, Editar checks the new name
 * against active rows, partly through ExisteNombreTipoDocumento. Listar, ListarOpciones and
 * Consultar turn exceptions into a message on the returned Transaction, while Crear, Editar and
 * ExisteNombreTipoDocumento rethrow them.
 */
using System;
using System.Collections.Generic;
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;

namespace BL.Parametrizacion
{
    public class TipoDocumentoLegalEmpleadoBl
    {
        /// <summary>
        /// Session object read through dynamic binding and used only by Crear, which takes its Id,
        /// IpAddress and UserAgent members, so a non-null session must be passed here before Crear
        /// is called.
        /// </summary>
        dynamic _sesion;

        public TipoDocumentoLegalEmpleadoBl(object session = null)
        {
            _sesion = session;
        }

        /// <summary>
        /// Listar tipo de documentos legales del empleado.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="request"></param>
        /// <returns></returns>
        public Transaction Listar<T>(RequestDT request)
        {
            var response = new Transaction();
            try
            {
                #region Consultar Cantidad
                var sqlCount = $"SELECT COUNT(*) ";
                var sqlFrom = $" FROM par_empleados_documentos_tipos doc ";
                // The count query and the data query share this filter, so RecordsTotal counts the
                // same rows the page is cut from.
                var sqlWhere = " WHERE doc.Nombre LIKE @Search";

                string search = request.search.value;

                string sql = sqlCount + sqlFrom + sqlWhere;
                // The search text is wrapped in wildcards for a substring match: a search of "ced"
                // is sent as "%ced%" and matches any name containing it, so count is the filtered
                // total, not the table size.
                int count = ADB.Query<int>(sql, new { Search = $"%{search}%" });
                #endregion

                #region Consultar Datos

                var data = new List<T>();
                // When nothing matches, the data query is skipped and Result stays an empty list
                // with RecordsTotal 0.
                if (count > 0)
                {
                    // The stored Estado values 1 and 0 come back as text labels instead of
                    // numbers.
                    var sqlSelect = " SELECT doc.Id, doc.Nombre, CASE Estado WHEN 1 THEN 'Activado' WHEN 0 THEN 'Desactivado' END AS Estado ";
                    var sqlLImit = request.SqlLimit;
                    var sqlOrder = " ORDER BY doc.Nombre ASC ";

                    // The request's limit clause is appended after ORDER BY, so it cuts the result
                    // already sorted by name.
                    sql = sqlSelect + " " + sqlFrom + " " + sqlWhere + sqlOrder + sqlLImit;
                    data = ADB.QueryList<T>(sql, new { Search = $"%{search}%" });
                }
                #endregion

                response = new Transaction
                {
                    Result = data,
                    RecordsTotal = count,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                // On failure only the message is filled in; State is never set to Ok on this path.
                response.Message = ex.Message;
            }
            return response;
        }

        /// <summary>
        /// Listar tipo de documento activo.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public Transaction ListarOpciones<T>()
        {
            var response = new Transaction();
            try
            {
                #region Consultar Datos

                // Columns are aliased VALUE and TEXT to shape option entries; only active rows are
                // returned, with no ordering or paging.
                var sql = $"SELECT Id AS VALUE, Nombre AS TEXT FROM par_empleados_documentos_tipos WHERE Estado = 1";

                var data = ADB.QueryList<T>(sql, null);
                #endregion

                response = new Transaction
                {
                    Result = data,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                response.Message = ex.Message;
            }
            return response;
        }

        /// <summary>
        /// Consultar tipo de documento legal del empleado.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="id"></param>
        /// <returns></returns>
        public Transaction Consultar<T>(long id)
        {
            var response = new Transaction();
            try
            {
                // With LIMIT 1, the Id lookup yields at most one row, mapped to T.
                var sql = $"SELECT Id, Nombre, Estado FROM par_empleados_documentos_tipos WHERE Id = @Id LIMIT 1";
                var data = ADB.Query<T>(sql, new { Id = id });
                response = new Transaction
                {
                    Result = data,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                response.Message = ex.Message;
            }
            return response;
        }

        /// <summary>
        /// Crear tipo de documentos legales del empleado.
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public Transaction Crear(dynamic model)
        {
            var response = new Transaction();

            try
            {
                var query = $" INSERT INTO par_empleados_documentos_tipos " +
                            " (Nombre, UsuarioId, IpAddress, UserAgent) " +
                            " VALUES " +
                            " (@Nombre,  @Usuario, @IpAddress, @UserAgent )";

                // UsuarioId, IpAddress and UserAgent come from the session, so the row records who
                // created it and from where; Estado is not set here and takes the column's
                // default.
                var id = ADB.Insert(query, new
                {
                    Nombre = model.Nombre,
                    Usuario = _sesion.Id,
                    IpAddress = _sesion.IpAddress,
                    UserAgent = _sesion.UserAgent
                });

                // A negative value from Insert is reported as an error without throwing.
                if (id < 0)
                {
                    response.State = TransactionState.Error;
                    response.Message = "No fue posible crear el tipo de documento legal del empleado. Intente nuevamente.";
                    return response;
                }

                response = new Transaction
                {
                    Result = id,
                    State = TransactionState.Ok,
                    Message = "Creación tipo de documentos legales del empleado exitoso."
                };
            }
            catch (Exception ex)
            {
                // The exception is rethrown after the message is set, so the caller gets the
                // exception rather than this response.
                response.Message = ex.Message;
                throw;
            }
            return response;
        }

        /// <summary>
        /// Validar si existe el nombre del tipo de documento legal del empleado en la base de datos.
        /// </summary>
        /// <param name="nombre"></param>
        /// <returns></returns>
        public bool ExisteNombreTipoDocumento(string nombre)
        {
            var existe = false;
            try
            {
                // Only active rows count, so an inactive row with the same name does not make this
                // return true.
                var sql = "SELECT COUNT(1) FROM par_empleados_documentos_tipos WHERE Nombre = @Nombre and Estado = 1 ";
                var count = ADB.Query<int>(sql, new { Nombre = nombre });
                existe = count > 0;
            }
            catch (Exception)
            {
                throw;
            }
            return existe;
        }

        /// <summary>
        /// Modificar tipo de documentos legales del empleado.
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public Transaction Editar(dynamic model)
        {
            var response = new Transaction();

            try
            {
                // This one parameter object feeds the state lookup, the duplicate-name count and
                // the final update.
                var query1 = new
                {
                    Id = model.Id,
                    Nombre = model.Nombre,
                    Estado = model.Estado
                };

                var sql = "SELECT t.Estado FROM par_empleados_documentos_tipos t WHERE t.Id = @Id ";
                // Reads the state stored before the edit, not the Estado requested in the model.
                var estado = ADB.Query<int>(sql, query1);
                // The name is checked against the active rows when the stored row is inactive, or
                // when another active row already holds it; the row being edited is not counted.
                if (estado == 0 || ADB.Query<int>("SELECT COUNT(1) FROM par_empleados_documentos_tipos WHERE Nombre = @Nombre AND Estado = 1 AND Id <> @Id", query1) > 0)
                {
                    // Example: editing an inactive row while an active row already has the
                    // requested name is rejected here; renaming an active row to a name no other
                    // active row holds skips this check. A rejection returns before the update,
                    // without setting State to Ok.
                    if (ExisteNombreTipoDocumento(model.Nombre))
                    {
                        response.Message = "Ya existe un tipo de documento con ese nombre. Verifique e intente nuevamente.";
                        return response;
                    }
                }

                var query = $" UPDATE par_empleados_documentos_tipos SET " +
                            $"Nombre = @Nombre,  " +
                            $" Estado = @Estado " +
                            $"WHERE " +
                            $"Id = @Id";

                // Only Nombre and Estado change; the user, IP and user agent columns written by
                // Crear stay as they were.
                var oka = ADB.Update(query, query1);

                // Validación en caso de error al actualizar
                if (oka < 0)
                {
                    // A negative result from Update is reported as an error without throwing.
                    response.State = TransactionState.Error;
                    response.Message = "No fue posible actualizar el tipo de documento legal del empleado. Intente nuevamente.";
                    return response;
                }

                // Result carries the value returned by ADB.Update.
                response = new Transaction
                {
                    Result = oka,
                    State = TransactionState.Ok,
                    Message = "Edición tipo de documentos legales del empleado exitoso."
                };
            }
            catch (Exception ex)
            {
                response.Message = ex.Message;
                // As in Crear, the exception propagates to the caller after the message is set.
                throw;
            }
            return response;
        }
    }
}
