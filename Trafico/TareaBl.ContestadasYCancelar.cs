/*
 * Lists answered subtasks created by the session user, with paging and search, and cancels tasks.
 * Both operations return a Transaction whose State becomes Ok only after every step succeeds. On
 * an exception, Message holds the exception text. ListarContestadas counts the filtered tasks
 * first and fetches a page only when the count is positive. It then runs two queries per returned
 * row to attach the assigned users and the attachment count. Cancelar checks the task's state and
 * then its creator before it updates the row.
 */
using System;
using System.Collections.Generic;
using PPE.Utils;
using DAL;

namespace BL.Trafico
{
    public partial class TareaBl
    {
        /// <summary>
        /// Lista las tareas asignadas del usuario
        /// </summary>
        /// <typeparam name="T">Tipo de los registros de tareas</typeparam>
        /// <typeparam name="U">Tipo de los usuarios asignados</typeparam>
        /// <param name="request">Parámsetros de lista</param>
        /// <param name="tipoAsignacionId">Id del tipo de asignación (1:Responsables - 2:Enviado a - 3:Copia de tarea)</param>
        /// <returns>Registros de tareas contestadas (<see cref="PPE.Utils.Transaction"/>).</returns>
        public Transaction ListarContestadas<T, U>(RequestDT request, long? tipoAsignacionId = null)
        {
            Transaction tr = new Transaction();
            try
            {
                // DISTINCT is needed because the join with tra_tareas_usuarios yields one row per
                // assigned user; a task with three assignment rows still counts as one.
                string sqlCount = "SELECT COUNT(DISTINCT(tt.Id)) ";
                string sqlFrom = "FROM tra_tareas tt INNER JOIN ges_deptos_trafico gdt ON gdt.Id = tt.GesDeptoTraficoId INNER JOIN par_tipos_tareas ptt ON tt.ParTipoTareaId = ptt.Id INNER JOIN gen_tareas_estados gte ON tt.GenTareaEstadoId = gte.Id INNER JOIN tra_ordenes_trabajo tot ON tt.TraOrdenTrabajoId = tot.Id INNER JOIN tra_tareas_usuarios ttu ON tt.Id = ttu.TraTareaId INNER JOIN ges_usuarios gu ON tt.GesUsuarioId = gu.Id INNER JOIN ges_personas gp ON gu.GesPersonaId = gp.Id ";
                // Keeps only child tasks (TraTareaPadreId set) that the session user created and
                // whose state is named 'Contestada'.
                string sqlWhere = "WHERE tt.TraTareaPadreId IS NOT NULL AND tt.GesUsuarioId = @UsuarioId AND gte.Nombre='Contestada'";

                // When tipoAsignacionId is null, tasks with any assignment type match.
                if (tipoAsignacionId != null) sqlWhere += " AND ttu.GenTareaTipoAsignacionId = @TipoAsignacionId ";

                // The Search parameter is always sent, but it is referenced only when this clause
                // is appended.
                if (request.search.value != null)
                {
                    // Dates are compared as the same formatted text the list shows, so partial
                    // date text such as a day and month prefix also matches.
                    sqlWhere += " AND (tot.Codigo LIKE @Search OR tt.Numero LIKE @Search OR gdt.Nombre LIKE @Search OR ptt.Nombre LIKE @Search OR DATE_FORMAT(tt.FechaHoraCreacion, '%d/%m/%Y %h:%i %p') LIKE @Search OR tt.Descripcion LIKE @Search OR tt.Titulo LIKE @Search OR DATE_FORMAT(tt.FechaEntrega, '%d/%m/%Y') LIKE @Search OR gp.NombreCompleto LIKE @Search OR tot.Referencia LIKE @Search) ";
                }

                // Count and page queries share sqlFrom and sqlWhere, so RecordsTotal describes the
                // same filtered set the page is cut from.
                string sqlCount_Tareas = sqlCount + " " + sqlFrom + " " + sqlWhere;
                var totalTareas = ADB.Query<int>(sqlCount_Tareas, new { UsuarioId = _sesion.Id, Search = "%" + request.search.value + "%", TipoAsignacionId = tipoAsignacionId, TareaEstadoId = TareaEstado.Contestada.GetHashCode() });

                List<T> result = new List<T>();
                // With a zero count the page and per-row queries are skipped, and Result is an
                // empty list.
                if (totalTareas > 0)
                {
                    string sqlSelect = "SELECT DISTINCT(tt.Id) AS Id,tt.Numero AS Numero,tot.Codigo AS OrdenTrabajo,tot.Referencia AS Referencia,tt.Titulo AS Titulo,tt.Descripcion AS Descripcion,gdt.Nombre AS DepartamentoTrafico,ptt.Nombre AS Tipo,DATE_FORMAT(tt.FechaEntrega, '%d/%m/%Y') AS FechaEntrega,TIME_FORMAT(tt.HoraEntrega, '%h:%i %p') AS HoraEntrega,gp.NombreCompleto AS EnviadaPor,DATE_FORMAT(tt.FechaHoraCreacion, '%d/%m/%Y %h:%i %p') AS FechaHoraCreacion,gte.Nombre AS Estado ";
                    string sqlLimit = request.SqlLimit;
                    string sqlOrder = request.SqlOrder;
                    // Ordering and limit come from the request and apply only to this query, not
                    // to the count.
                    string sqlSelect_Tareas = sqlSelect + " " + sqlFrom + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;
                    result = ADB.QueryList<T>(sqlSelect_Tareas, new { UsuarioId = _sesion.Id, Search = "%" + request.search.value + "%", TipoAsignacionId = tipoAsignacionId, TareaEstadoId = TareaEstado.Contestada.GetHashCode() });

                    // Only assignment rows with Estado = 1 are returned for each task.
                    string sqlSelectUsuarios = "SELECT ttu.GesUsuarioId AS UsuarioId,gp.NombreCompleto AS Nombre,gtta.Id AS TipoAsignacionId,gtta.Nombre AS TipoAsignacion,ttu.Lectura AS Lectura,DATE_FORMAT(ttu.FechaHoraLectura, '%d/%m/%Y %h:%i %p') AS FechaHoraLectura FROM tra_tareas_usuarios ttu INNER JOIN ges_usuarios gu ON ttu.GesUsuarioId = gu.Id INNER JOIN ges_personas gp ON gu.GesPersonaId = gp.Id INNER JOIN gen_tareas_tipos_asignacion gtta ON ttu.GenTareaTipoAsignacionId = gtta.Id WHERE ttu.TraTareaId = @TareaId AND  ttu.Estado = 1";
                    string sqlSelectArchivos = "SELECT COUNT(*) AS Total FROM tra_tareas_archivos WHERE TraTareaId = @TareaId AND Estado = 1";


                    // Runs two extra queries per row, so a page of 10 tasks costs 20 more queries.
                    // T must expose Id, Usuarios and TotalArchivos at runtime; otherwise the
                    // binder throws and the catch below reports it.
                    foreach (var item in result)
                    {
                        ((dynamic)item).Usuarios = ADB.QueryList<U>(sqlSelectUsuarios, new { TareaId = ((dynamic)item).Id });
                        ((dynamic)item).TotalArchivos = ADB.Query<int>(sqlSelectArchivos, new { TareaId = ((dynamic)item).Id });
                    }
                }

                tr.Result = result;
                // This is the filtered total across all pages, not the size of this page.
                tr.RecordsTotal = totalTareas;
                tr.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                // Result and RecordsTotal are left unset on failure.
                tr.Message = ex.Message;
            }

            return tr;
        }

        /// <summary>
        /// Cancela una tarea
        /// </summary>
        /// <param name="model">Datos de la cancelación incluyendo: Id, Observaciones</param>
        /// <returns>Resultado de la operación con su mensaje.</returns>
        public Transaction Cancelar(dynamic model)
        {
            Transaction tr = new Transaction();
            try
            {
                // Only tasks still 'Sin responder' can be cancelled; this early return leaves
                // State not Ok.
                if (ConsultarEstadoId(model.Id) != TareaEstado.SinResponder.GetHashCode())
                {
                    tr.Message = "Esta tarea no se encuentra en estado 'Sin responder'";
                    return tr;
                }

                // The creator check runs only after the state check passes, so a task in another
                // state reports the state message first.
                if (!ValidarUsuarioCreador(model.Id, _sesion.Id))
                {
                    tr.Message = "recuerde que sólo puede cancelar el creador de la tarea.";
                    return tr;
                }

                // The cancellation time comes from the database clock via NOW().
                string sqlUpdate = "UPDATE tra_tareas SET GenTareaEstadoId = @EstadoId,ObservacionesCancelacion = @Observaciones,FechaHoraCancelacion = NOW() WHERE Id = @TareaId";
                // model must carry Id and Observaciones, or dynamic member access throws and the
                // catch reports it.
                ADB.Update(sqlUpdate, new { TareaId = model.Id, EstadoId = TareaEstado.Cancelada.GetHashCode(), Observaciones = model.Observaciones });

                tr.Message = "Transacción finalizada correctamente";
                tr.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }

            return tr;
        }

    }
}
