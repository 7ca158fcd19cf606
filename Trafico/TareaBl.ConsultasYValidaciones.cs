/*
 * Reads and writes task records for the traffic module through the ADB helper, using SQL strings
 * that mostly take named parameters. Instance methods wrap their work in a Transaction: on success
 * they fill Result (and RecordsTotal for paged lists) and set State to Ok, and on an exception
 * they copy only the message. Paged listings first run a COUNT over FROM and WHERE fragments that
 * they share with the page query, and only when that count is positive do they add the SELECT list
 * plus the request's ORDER and LIMIT text. This way the total and the page always filter the same
 * rows. Static helpers return plain values or booleans for permission and state checks and let
 * exceptions reach the caller. The session field _sesion supplies the current user id for inserts
 * and for the assigned-task filter.
 */
using DAL;
using PPE.Utils;
using System;
using System.Collections.Generic;

namespace BL.Trafico
{
    public partial class TareaBl
    {
        #region "Consultar"
        /// <summary>
        /// Consultar el número de la tarea (O.T)
        /// </summary>
        /// <param name="id">ID de la tarea a consultar.</param>
        public Transaction ConsultarNumero<T>(long id)
        {
            // The Transaction is created before the try so that the catch can still return it with
            // the error message.
            var transaction = new Transaction();
            try
            {
                // The column aliases TareaId and Numero are the names ADB receives when it builds
                // the T value.
                var sqlQuery = "SELECT Id AS TareaId, Numero FROM tra_tareas WHERE Id = @TareaId";

            var param = new { TareaId = id };
            // Query<T> is used rather than QueryList<T>, so Result holds a single T and not a list
            // like the paged methods below return.
            var result = ADB.Query<T>(sqlQuery, param);

                transaction.Result = result;
                transaction.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                // Only Message is set here, and State is never set to Ok, so callers must check
                // State before trusting Result.
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Consultar la lista de cambios de la fecha y hora de entrega de una tarea.
        /// </summary>
        /// <param name="tareaId">ID de la tarea a listar.</param>
        /// <param name="request">Datos de la paginación de la tabla.</param>
        public Transaction ListarCambiosFechaHoraEntrega<T>(long tareaId, RequestDT request)
        {
            var transaction = new Transaction();
            try
            {
                #region Count

                // The count prefix is combined with the same FROM and WHERE fragments as the page
                // query, so RecordsTotal and the rows shown come from the same filter.
                var sqlCount = "SELECT COUNT(*) AS Total ";

                // The inner joins to user and person supply the modifier's full name, and they
                // also mean that a change whose user or person row is missing is neither counted
                // nor listed.
                var sqlQuery = "FROM tra_tareas_cambios_fechas ttcf " +
                    "INNER JOIN ges_usuarios gu ON ttcf.GesUsuarioId = gu.Id " +
                    "INNER JOIN ges_personas gp ON gu.GesPersonaId = gp.Id ";

                var sqlWhere = " WHERE ttcf.TraTareaId = @TareaId ";

                // The fragments are joined with spaces because each one is not guaranteed to start
                // or end with whitespace.
                var sqlCountFinal = sqlCount + " " + sqlQuery + " " + sqlWhere;

                var param1 = new { TareaId = tareaId };
                // For example, a task with 37 date changes and a request limited to 10 rows ends
                // with RecordsTotal 37 and at most 10 items in Result.
                var cantidadRegistros = ADB.Query<int>(sqlCountFinal, param1);
                // Starting from an empty list means a zero count returns an empty Result instead
                // of null, and the second query is skipped.
                var data = new List<T>();

                if (cantidadRegistros > 0)
                {
                    // The dates and times are formatted in SQL as dd/mm/yyyy and HH:mm:ss text, so
                    // T receives strings and not date values.
                    var sqlSelect = "SELECT DATE_FORMAT(ttcf.FechaAntigua, '%d/%m/%Y') AS FechaAntigua," +
                        "TIME_FORMAT(ttcf.HoraAntigua, '%H:%i:%s') AS HoraAntigua," +
                        "DATE_FORMAT(ttcf.FechaNueva, '%d/%m/%Y') AS FechaNueva," +
                        "TIME_FORMAT(ttcf.HoraNueva, '%H:%i:%s') AS HoraNueva," +
                        "ttcf.Observaciones AS Observaciones," +
                        "gp.NombreCompleto AS NombreModificador," +
                        "DATE_FORMAT(ttcf.FechaHora, '%d/%m/%Y %H:%i:%s') AS FechaHoraModificacion";

                    // SqlLimit and SqlOrder are inserted into the SQL text as given, after the
                    // WHERE clause, so they change only the page and not the count.
                    var sqlLimit = request.SqlLimit;
                    var sqlOrder = request.SqlOrder;

                    var sqlQueryFinal = sqlSelect + " " + sqlQuery + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;

                    data = ADB.QueryList<T>(sqlQueryFinal, param1);
                }

                transaction.Result = data;
                // RecordsTotal is the unpaged count, while Result holds only the current page.
                transaction.RecordsTotal = cantidadRegistros;
                transaction.State = TransactionState.Ok;

                #endregion
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        #endregion "Consultar"

        #region "Gestionar status cliente tarea"

        /// <summary>
        /// Guardar status cliente tarea.
        /// </summary>
        /// <param name="model">Status cliente a crear o editar.</param>
        public Transaction CrearStatusCliente(dynamic model)
        {
            var transaction = new Transaction();

            try
            {
                // STR_TO_DATE with '%d/%m/%Y' expects FechaEntrega as day/month/year text, for
                // example 05/03/2024.
                var sqlQuery = "INSERT INTO tra_tareas_status_clientes (TraTareaId,GenTareaStatusClienteId," +
                    "Observaciones,GesUsuarioId,FechaEntrega) VALUES (@TareaId,@StatusClienteId,@Observaciones,@UsuarioId,STR_TO_DATE(@FechaEntrega, '%d/%m/%Y') )";

                // model is dynamic, so a missing member such as StatusClienteId fails at runtime
                // with a binder exception, which the catch turns into Message. The user id always
                // comes from the session, never from the model.
                var param = new { TareaId = model.TareaId, StatusClienteId = model.StatusClienteId, Observaciones = model.Observaciones, FechaEntrega = model.FechaEntrega, UsuarioId = _sesion.Id };

                ADB.Insert(sqlQuery, param);

                transaction.Message = "Transacción finalizada correctamente.";
                transaction.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Listar status de cliente creados en tarea.
        /// </summary>
        /// <param name="tareaId">ID de la tarea de los status de cliente a listar.</param>
        /// <param name="request">Datos de la paginación de la tabla.</param>
        public Transaction ListaStatusCliente<T>(long tareaId, RequestDT request)
        {
            var transaction = new Transaction();
            try
            {
                #region Count

                var sqlCount = "SELECT COUNT(*) AS Total ";

                // The join to gen_tareas_status_clientes supplies the status name, and the joins
                // to user and person supply the creator's full name.
                var sqlQuery = "FROM tra_tareas_status_clientes ttsc " +
                    "INNER JOIN gen_tareas_status_clientes gtsc ON gtsc.Id = ttsc.GenTareaStatusClienteId " +
                    "INNER JOIN ges_usuarios gu ON gu.Id = ttsc.GesUsuarioId " +
                    "INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId ";

                // Only rows with ttsc.Estado = 1 are counted and listed.
                var sqlWhere = " WHERE ttsc.TraTareaId = @TareaId AND ttsc.Estado = 1";

                var sqlCountFinal = sqlCount + " " + sqlQuery + " " + sqlWhere;

                var param1 = new { TareaId = tareaId };
                var cantidadRegistros = ADB.Query<int>(sqlCountFinal, param1);
                var data = new List<T>();

                if (cantidadRegistros > 0)
                {
                    // FechaEntrega and FechaHora are turned into text in SQL, as in
                    // ListarCambiosFechaHoraEntrega.
                    var sqlSelect = "SELECT gtsc.Nombre AS StatusCliente," +
                        "ttsc.Observaciones AS Observaciones," +
                        "DATE_FORMAT(ttsc.FechaEntrega, '%d/%m/%Y') AS FechaEntrega," +
                        "gp.NombreCompleto AS NombreCreador," +
                        "DATE_FORMAT(ttsc.FechaHora, '%d/%m/%Y %H:%i:%s') AS FechaHoraCreacion";

                    var sqlLimit = request.SqlLimit;
                    var sqlOrder = request.SqlOrder;

                    // The page query reuses sqlQuery and sqlWhere unchanged, so the rows in the
                    // page are a subset of the counted rows.
                    var sqlQueryFinal = sqlSelect + " " + sqlQuery + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;

                    data = ADB.QueryList<T>(sqlQueryFinal, param1);
                }

                transaction.Result = data;
                transaction.RecordsTotal = cantidadRegistros;
                transaction.State = TransactionState.Ok;

                #endregion
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        #endregion "Gestionar status cliente tarea"

        #region "Listar"

        /// <summary>
        /// Listar tareas asignadas a el usuario en sessión.
        /// </summary>
        /// <param name="request">Datos de la paginación de la tabla.</param>
        /// <param name="tipoAsignacionId">Opcional. Filtro de tipo de asignación.</param>
        public Transaction ListarAsignadas<T, U>(RequestDT request, long? tipoAsignacionId = null)
        {
            var transaction = new Transaction();
            try
            {
                #region Count

                // The join to tra_tareas_usuarios yields one row per assigned user, so
                // COUNT(DISTINCT tt.Id) counts a task with three assignees once.
                var sqlCount = "SELECT COUNT(DISTINCT(tt.Id)) ";

                var sqlQuery = "FROM tra_tareas tt " +
                    "INNER JOIN ges_deptos_trafico gdt ON gdt.Id = tt.GesDeptoTraficoId " +
                    "INNER JOIN par_tipos_tareas ptt ON tt.ParTipoTareaId = ptt.Id " +
                    "INNER JOIN gen_tareas_estados gte ON tt.GenTareaEstadoId = gte.Id " +
                    "INNER JOIN tra_ordenes_trabajo tot ON tt.TraOrdenTrabajoId = tot.Id " +
                    "INNER JOIN tra_tareas_usuarios ttu ON tt.Id = ttu.TraTareaId " +
                    "INNER JOIN ges_usuarios gu ON tt.GesUsuarioId = gu.Id " +
                    "INNER JOIN ges_personas gp ON gu.GesPersonaId = gp.Id ";

                // Rows are limited to tasks whose tt.GesUsuarioId is the session user and whose
                // state id in gen_tareas_estados is 1.
                var sqlWhere = "WHERE  tt.GesUsuarioId = @UsuarioId  AND gte.Id=1 ";

                // The assignment-type filter applies to the joined ttu rows, so a task is kept if
                // any one of its assignment rows has that type.
                if (tipoAsignacionId != null)
                    sqlWhere += " AND ttu.GenTareaTipoAsignacionId = @TipoAsignacionId ";

                var search = request.search.value;
                // A null search value leaves the WHERE clause without the LIKE block.
                if (search != null)
                {
                    // The dates are matched in the same text format that is displayed, so typing
                    // part of a shown date such as "05/03" can match.
                    sqlWhere += " AND (tot.Codigo LIKE @Search OR tt.Numero LIKE @Search OR gdt.Nombre " +
                        "LIKE @Search OR ptt.Nombre LIKE @Search OR DATE_FORMAT(tt.FechaHoraCreacion, '%d/%m/%Y %h:%i %p') LIKE @Search " +
                        "OR tt.Descripcion LIKE @Search OR tt.Titulo LIKE @Search OR DATE_FORMAT(tt.FechaEntrega, '%d/%m/%Y') LIKE @Search " +
                        "OR gp.NombreCompleto LIKE @Search OR tot.Referencia LIKE @Search)  ";
                }

                var sqlCountFinal = sqlCount + " " + sqlQuery + " " + sqlWhere;

                // '%' + search + '%' wraps the term for LIKE, so "abc" becomes "%abc%". When
                // search is null or no type filter is given, the unused parameters stay in the
                // object but no placeholder in the SQL refers to them.
                var param1 = new { UsuarioId = _sesion.Id, Search = '%' + search + '%', TipoAsignacionId = tipoAsignacionId };
                var cantidadRegistros = ADB.Query<int>(sqlCountFinal, param1);
                var data = new List<T>();

                if (cantidadRegistros > 0)
                {
                    // DISTINCT applies to the whole selected row. Because no ttu columns are
                    // selected, the rows repeated for each assignee are identical and collapse
                    // into one.
                    var sqlSelect = "SELECT DISTINCT(tt.Id) AS Id,tt.Numero AS Numero,tot.Codigo AS OrdenTrabajo,tot.Referencia AS Referencia,tt.Titulo AS Titulo," +
                        "tt.Descripcion AS Descripcion,gdt.Nombre AS DepartamentoTrafico,ptt.Nombre AS Tipo,DATE_FORMAT(tt.FechaEntrega, '%d/%m/%Y') AS FechaEntrega,TIME_FORMAT(tt.HoraEntrega, '%h:%i %p') AS HoraEntrega," +
                        "gp.NombreCompleto AS EnviadaPor,DATE_FORMAT(tt.FechaHoraCreacion, '%d/%m/%Y %h:%i %p') AS FechaHoraCreacion,gte.Nombre AS Estado ";

                    var sqlLimit = request.SqlLimit;
                    var sqlOrder = request.SqlOrder;

                    var sqlQueryFinal = sqlSelect + " " + sqlQuery + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;

                    data = ADB.QueryList<T>(sqlQueryFinal, param1);

                    // For each task on the page, this lists its active assignees with their
                    // assignment type and read status.
                    var sqlSelectUsers = "SELECT ttu.GesUsuarioId AS UsuarioId,gp.NombreCompleto AS Nombre,gtta.Id AS TipoAsignacionId,gtta.Nombre AS TipoAsignacion," +
                    "ttu.Lectura AS Lectura,DATE_FORMAT(ttu.FechaHoraLectura, '%d/%m/%Y %h:%i %p') AS FechaHoraLectura " +
                    "FROM tra_tareas_usuarios ttu " +
                    "INNER JOIN ges_usuarios gu ON ttu.GesUsuarioId = gu.Id " +
                    "INNER JOIN ges_personas gp ON gu.GesPersonaId = gp.Id " +
                    "INNER JOIN gen_tareas_tipos_asignacion gtta ON ttu.GenTareaTipoAsignacionId = gtta.Id " +
                    "WHERE ttu.TraTareaId = @TareaId AND  ttu.Estado = 1";

                    // This counts the task's files that have Estado = 1, the same filter
                    // LIstarArchivos uses.
                    var sqlSelectFiles = "SELECT COUNT(*) AS Total FROM tra_tareas_archivos WHERE TraTareaId = @TareaId AND Estado = 1";

                    // Each item is handled as dynamic, so T must expose Id and settable Usuarios
                    // and TotalArchivos members. A page of 10 tasks runs 20 extra queries.
                    foreach (dynamic item in data)
                    {
                        var tareaId = new { TareaId = item.Id };
                        item.Usuarios = ADB.QueryList<U>(sqlSelectUsers, tareaId);
                        item.TotalArchivos = ADB.Query<int>(sqlSelectFiles, tareaId);
                    }
                }

                transaction.Result = data;
                transaction.RecordsTotal = cantidadRegistros;
                transaction.State = TransactionState.Ok;

                #endregion
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        #endregion "Listar"

        #region "Metodos estaticos"

        /// <summary>
        /// Consultar la cantidad de tareas por la orden de trabajo.
        /// </summary>
        /// <param name="ordenTrabajoId">Id de la orden de trabajo a valdiar.</param>
        public static int ConsultarCantidadTareasPorOrdenTrabajoId(long ordenTrabajoId)
        {
            var total = 0;
            try
            {
                // This counts only top-level tasks of the work order (TraTareaPadreId IS NULL)
                // whose Estado is 1.
                var sqlQuery = "SELECT COUNT(*) AS Total FROM tra_tareas WHERE TraOrdenTrabajoId = @OrdenTrabajoId " +
                    "AND TraTareaPadreId IS NULL AND Estado = 1";

                var param = new { OrdenTrabajoId = ordenTrabajoId };

                total = ADB.Query<int>(sqlQuery, param);
            }
            catch (Exception)
            {
                // throw; rethrows with the original stack, so unlike the Transaction methods these
                // static helpers leave database errors to the caller.
                throw;
            }
            return total;
        }

        /// <summary>
        /// Consultar la cantidad de tareas por (TareaPadreId de una tarea).
        /// </summary>
        /// <param name="tareaId">Id de la tarea a validar.</param>
        public static int ConsultarCantidadTareasPorTareaId(long tareaId)
        {
            var total = 0;
            try
            {
                // This counts only direct children of the task, not children of those children.
                var sqlQuery = "SELECT COUNT(*) AS Total FROM tra_tareas WHERE TraTareaPadreId = @TareaId AND Estado = 1";

                var param = new { TareaId = tareaId };

                total = ADB.Query<int>(sqlQuery, param);
            }
            catch (Exception)
            {
                throw;
            }
            return total;
        }

        /// <summary>
        /// Consultar la orden de trabajo de la tarea.
        /// </summary>
        /// <param name="tareaId">ID de la tarea a consultar.</param>
        public static long ConsultarOrdenTrabajoId(long tareaId)
        {
            var ordenTrabajoId = (long)0;
            try
            {
                // Only a task with Estado = 1 is looked up. The initial 0 is what remains if the
                // query throws before assigning.
                var sqlQuery = "SELECT TraOrdenTrabajoId AS OrdenTrabajoId FROM tra_tareas WHERE Id = @TareaId AND Estado = 1";
                var param = new { TareaId = tareaId };

                ordenTrabajoId = ADB.Query<long>(sqlQuery, param);
            }
            catch (Exception)
            {
                throw;
            }
            return ordenTrabajoId;
        }

        /// <summary>
        /// Consultar el número (O.T) de la tarea.
        /// </summary>
        /// <param name="tareaId">ID de la tarea a consultar.</param>
        public static string ConsultarNumero(long tareaId)
        {
            string numero = "";
            try
            {
                // Unlike the generic ConsultarNumero above, this one also requires Estado = 1 and
                // returns the number as a string.
                var sqlQuery = "SELECT Numero AS Numero FROM tra_tareas WHERE Id = @TareaId AND Estado = 1";
                var param = new { TareaId = tareaId };

                numero = ADB.Query<string>(sqlQuery, param);
            }
            catch (Exception)
            {
                throw;
            }
            return numero;
        }

        /// <summary>
        /// Consultar el id de la tarea padre de la tarea.
        /// </summary>
        /// <param name="tareaId">ID de la tarea a consultar.</param>
        public static long? ConsultarPadreId(long tareaId)
        {
            long? tareaPadreId = null;
            try
            {
                // A top-level task has NULL in TraTareaPadreId, so long? lets that come back as
                // null instead of 0.
                var sqlQuery = "SELECT TraTareaPadreId AS TareaPadreId FROM tra_tareas WHERE Id = @TareaId AND Estado = 1";
                var param = new { TareaId = tareaId };

                tareaPadreId = ADB.Query<long?>(sqlQuery, param);
            }
            catch (Exception)
            {
                throw;
            }
            return tareaPadreId;
        }

        /// <summary>
        /// Consultar el estado de la tarea.
        /// </summary>
        /// <param name="tareaId">ID de la tarea a consultar.</param>
        public static long ConsultarEstadoId(long tareaId)
        {
            var estadoId = (long)0;
            try
            {
                // The returned GenTareaEstadoId is the same id that ListarAsignadas compares with
                // gte.Id.
                var sqlQuery = "SELECT GenTareaEstadoId FROM tra_tareas WHERE Id = @TareaId AND Estado = 1";
                var param = new { TareaId = tareaId };

                estadoId = ADB.Query<long>(sqlQuery, param);
            }
            catch (Exception)
            {
                throw;
            }
            return estadoId;
        }

        /// <summary>
        /// Consultar si todas las tareas de la orden de trabajo finalizaron o fueron canceladas.
        /// </summary>
        /// <param name="ordenTrabajoId">Id de la orden de trabajo a valdiar.</param>
        public static bool ValidarTareasSinFinalizarOCancelarPorOrdenTrabajo(long ordenTrabajoId)
        {
            var resultado = false;
            try
            {
                var sqlQuery = "SELECT COUNT(*) AS Total FROM tra_tareas WHERE TraOrdenTrabajoId = @OrdenTrabajoId AND GenTareaEstadoId <> @EstadoContestadaTareaId " +
                    "AND Estado = 1";
                // The TareaEstado value passed through GetHashCode is what GenTareaEstadoId is
                // compared with.
                var param = new { OrdenTrabajoId = ordenTrabajoId, EstadoContestadaTareaId = TareaEstado.Contestada.GetHashCode() };

                // cantidad1 is true when at least one active task of the order is in a state other
                // than Contestada.
                var cantidad1 = ADB.Query<int>(sqlQuery, param) > 0;

                sqlQuery = "SELECT COUNT(*) AS Total FROM tra_tareas WHERE TraOrdenTrabajoId = @OrdenTrabajoId AND GenTareaEstadoId = @EstadoSinResponderTareaId " +
                    "AND Estado = 1";
                var param1 = new { OrdenTrabajoId = ordenTrabajoId, EstadoSinResponderTareaId = TareaEstado.SinResponder.GetHashCode() };

                // The result is true only when both counts are positive. For example, tasks in
                // states {Contestada, SinResponder} give 1 and 1, so true; tasks that are all
                // Contestada give 0 in the first count, so false.
                if (ADB.Query<int>(sqlQuery, param1) <= 0 || !cantidad1)
                {
                    resultado = false;
                }
                else
                {
                    resultado = true;
                }
            }
            catch (Exception)
            {
                throw;
            }
            return resultado;
        }

        /// <summary>
        /// Validar si un usuario esta asignado en una tarea como responsable o participante.
        /// </summary>
        /// <param name="tareaId">ID de la tarea a consultar.</param>
        /// <param name="usuarioId">ID del usuario.</param>
        public static bool ValidarUsuarioResponsableOAsignado(long tareaId, long usuarioId)
        {
            bool resultado = false;
            try
            {
                // Any active assignment row counts, whatever its assignment type.
                var sqlQuery = "SELECT COUNT(*) AS Total FROM tra_tareas_usuarios WHERE TraTareaId = @TareaId AND GesUsuarioId = @UsuarioId AND Estado = 1";

                var param = new { TareaId = tareaId, UsuarioId = usuarioId };

                resultado = ADB.Query<int>(sqlQuery, param) > 0;
            }
            catch (Exception)
            {
                throw;
            }
            return resultado;
        }

        /// <summary>
        /// Validar si un usuario es el creador de la tarea.
        /// </summary>
        /// <param name="tareaId">ID de la tarea a consultar.</param>
        /// <param name="usuarioId">ID del usuario.</param>
        public static bool ValidarUsuarioCreador(long tareaId, long usuarioId)
        {
            bool resultado = false;
            try
            {
                // The creator is taken to be tt.GesUsuarioId, and the task itself must have Estado
                // = 1.
                var sqlQuery = "SELECT COUNT(*) AS Total FROM tra_tareas WHERE Id = @TareaId AND GesUsuarioId = @UsuarioId AND Estado = 1";

                var param = new { TareaId = tareaId, UsuarioId = usuarioId };

                resultado = ADB.Query<int>(sqlQuery, param) > 0;
            }
            catch (Exception)
            {
                throw;
            }
            return resultado;
        }

        /// <summary>
        /// Validar si un usuario es el creador de la tarea padre.
        /// </summary>
        /// <param name="tareaId">ID de la tarea a consultar.</param>
        /// <param name="usuarioId">ID del usuario.</param>
        public static bool ValidarUsuarioCreadorTareaPadre(long tareaId, long usuarioId)
        {
            bool resultado = false;
            try
            {
                //El usuario que envió la tarea
                var sqlQuery = "SELECT COUNT(*) AS Total FROM tra_tareas tt WHERE tt.Id = @TareaId AND tt.TraTareaPadreId IS NULL " +
                "AND tt.GesUsuarioId = @UsuarioId AND tt.Estado = 1";

                // The same parameter object serves both queries, since each needs only TareaId and
                // UsuarioId.
                var param = new { TareaId = tareaId, UsuarioId = usuarioId };

                resultado = ADB.Query<int>(sqlQuery, param) > 0;

                // For example, user 7 creates task 10, and user 9 creates task 11 with parent 10.
                // For task 11 and user 7, the first query finds nothing, and this join to task 10
                // returns true. Only one parent level is checked.
                if (!resultado)
                {
                    //Si es una tarea derivación, validar que sea el que haya creado la tarea del padre.
                    sqlQuery = "SELECT COUNT(*) AS Total FROM tra_tareas tt INNER JOIN tra_tareas ttp ON ttp.Id = tt.TraTareaPadreId " +
                        " AND ttp.GesUsuarioId = @UsuarioId AND ttp.Estado = 1 WHERE tt.Id = @TareaId AND tt.Estado = 1";

                    resultado = ADB.Query<int>(sqlQuery, param) > 0;
                }
            }
            catch (Exception)
            {
                throw;
            }
            return resultado;
        }

        /// <summary>
        /// Validar si el usuario es responsable de la tarea.
        /// </summary>
        /// <param name="tareaId">ID de la tarea a consultar.</param>
        /// <param name="usuarioId">ID del usuario.</param>
        public static bool ValidarUsuarioResponsableTarea(long tareaId, long usuarioId)
        {
            bool resultado = false;
            try
            {
                //Si es una tarea de derivación, validar que sea el usuario responsable de la tarea del padre.
                var sqlQuery = "SELECT COUNT(*) AS Total FROM tra_tareas tt INNER JOIN tra_tareas ttp ON ttp.Id = tt.TraTareaPadreId AND ttp.Estado = 1" +
                    " INNER JOIN tra_tareas_usuarios ttu ON ttu.TraTareaId = tt.Id AND ttu.GesUsuarioId = ttp.GesUsuarioId AND ttu.GesUsuarioId = @UsuarioId AND ttu.Estado = 1 WHERE tt.Id = @TareaId" +
                    " AND tt.Estado = 1";

                // The first query is true only when three things hold: the task has an active
                // parent, the user is an active assignee of this task, and that user is the
                // parent's creator.
                var param = new { TareaId = tareaId, UsuarioId = usuarioId };

                resultado = ADB.Query<int>(sqlQuery, param) > 0;

                //Validar tipo de asignación
                if (!resultado)
                {
                    // As a fallback, this checks whether the user is assigned to the task itself
                    // with the Responsable assignment type.
                    sqlQuery = "SELECT COUNT(*) AS Total FROM tra_tareas_usuarios ttu WHERE ttu.TraTareaId = @TareaId AND ttu.GesUsuarioId = @UsuarioId " +
                        "AND ttu.GenTareaTipoAsignacionId = @TipoAsignacionId AND ttu.Estado = 1";

                    var param2 = new { TareaId = tareaId, UsuarioId = usuarioId, TipoAsignacionId = TareaTipoAsignacion.Responsable.GetHashCode() };

                    resultado = ADB.Query<int>(sqlQuery, param2) > 0;
                }
            }
            catch (Exception)
            {
                throw;
            }
            return resultado;
        }


        /// <summary>
        /// Consultar la lista de archivos guardados en la tarea.
        /// </summary>
        /// <param name="tareaId">ID de la tarea a listar.</param>
        public Transaction LIstarArchivos<T>(long tareaId)
        {
            var transaction = new Transaction();
            try
            {
                #region "SELECT"

                // tareaId is a long written directly into the SQL text, so ADB receives null as
                // its parameter object.
                var sqlSelect = "SELECT Path, Nombre FROM tra_tareas_archivos WHERE TraTareaId = " + tareaId + " AND Estado = 1";

                #endregion "SELECT"

                var data = new List<T>();

                data = ADB.QueryList<T>(sqlSelect, null);

                transaction.Result = data;
                // RecordsTotal is not set here because this list is not paged, so every active
                // file of the task is in Result.
                transaction.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        #endregion "Metodos estaticos"
    }
}
