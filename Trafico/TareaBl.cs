/*
 * Returns one page of a work order's tasks for a table view, with optional filters for who created
 * a task, its state and a free-text search. It first counts the distinct matching tasks. Only when
 * that count is above zero does it fetch the page and add to each row its permission flags, its
 * assigned users and its count of active files, using extra queries per task. The page and the
 * count come back in a Transaction, and the session given to the constructor supplies the current
 * user id.
 */
using DAL;
using PPE.Utils;
using System;
using System.Collections.Generic;
namespace BL.Trafico
{
    public partial class TareaBl
    {
        private dynamic _sesion;
        public TareaBl(dynamic sesion = null)
        {
            this._sesion = sesion;
        }
        /// <summary>
        /// Rows are changed through dynamic, so at run time T must expose Editar, Responder,
        /// Finalizar, Usuarios and TotalArchivos; U is the row type for a task's assigned users.
        /// </summary>
        public Transaction Listar<T, U>(long ordenTrabajoId, RequestDT request, long? tareaTipoCreacionId = null, long? tareaEstadoId = null)
        {
            Transaction transaccion = new Transaction();
            try
            {
                // Shares the FROM and WHERE text with the page query, so the count matches the
                // filtered set rather than the page size.
                string sqlCount = "SELECT COUNT(DISTINCT(tt.Id)) AS Total ";
                string sqlFrom = "FROM tra_tareas tt INNER JOIN ges_deptos_trafico gdt " + " ON tt.GesDeptoTraficoId = gdt.Id INNER JOIN gen_tareas_estados gte ON tt.GenTareaEstadoId = gte.Id " + "INNER JOIN par_tipos_tareas ptt ON tt.ParTipoTareaId = ptt.Id INNER JOIN ges_usuarios gu ON tt.GesUsuarioId = gu.Id " + "INNER JOIN ges_personas gp ON gu.GesPersonaId = gp.Id ";
                string sqlWhere = " WHERE tt.TraOrdenTrabajoId = @OrdenTrabajoId ";
                if (tareaTipoCreacionId.HasValue)
                {
                    // For an enum, GetHashCode gives its underlying value, so the id is compared
                    // with the enum's numeric value; any other id adds no creator filter.
                    if (tareaTipoCreacionId.Value == TareaTipoCreacion.PorMi.GetHashCode())
                        sqlWhere += " AND tt.GesUsuarioId = @UsuarioId ";
                    if (tareaTipoCreacionId.Value == TareaTipoCreacion.PorOtros.GetHashCode())
                        sqlWhere += " AND tt.GesUsuarioId <> @UsuarioId ";
                }
                if (tareaEstadoId.HasValue)
                    sqlWhere += " AND tt.GenTareaEstadoId = @EstadoTareaId ";
                // A null search adds no clause. Otherwise "abc" becomes "%abc%" and matches
                // substrings in any listed column, including dates rendered as dd/mm/yyyy text.
                string search = request.search.value;
                if (search != null)
                {
                    sqlWhere += " AND (tt.Numero LIKE @Search OR gdt.Nombre LIKE @Search OR ptt.Nombre LIKE @Search " + "OR DATE_FORMAT(tt.FechaHoraCreacion, '%d/%m/%Y %h:%i %p') LIKE @Search OR tt.Descripcion LIKE @Search OR tt.Titulo LIKE @Search " + "OR DATE_FORMAT(tt.FechaEntrega, '%d/%m/%Y') LIKE @Search OR gp.NombreCompleto LIKE @Search) ";
                }
                string sqlQueryCount = sqlCount + " " + sqlFrom + " " + sqlWhere;
                // One parameter object serves both queries; EstadoTareaId may be null but is only
                // referenced when a state filter was added.
                var parametros = new
                {
                    OrdenTrabajoId = ordenTrabajoId,
                    EstadoTareaId = tareaEstadoId,
                    UsuarioId = _sesion.Id,
                    Search = "%" + search + "%"
                };
                int filtered = ADB.Query<int>(sqlQueryCount, parametros);
                var lst = new List<T>();
                // With no matches the page queries are skipped and an empty list is returned.
                if (filtered > 0)
                {
                    string sqlSelect = "SELECT DISTINCT(tt.Id) AS Id,tt.TraOrdenTrabajoId AS OrdenTrabajoId, tt.Numero AS Numero," + "tt.Titulo AS Titulo," + "gdt.Nombre AS DepartamentoTrafico,ptt.Nombre AS Tipo,DATE_FORMAT(tt.FechaEntrega, '%d/%m/%Y') AS FechaEntrega,TIME_FORMAT(tt.HoraEntrega, '%h:%i %p') AS HoraEntrega,gte.Id AS EstadoId," + "gte.Nombre AS Estado,tt.FechaHoraCreacion AS FechaHoraCreacion,gp.NombreCompleto AS EnviadaPor,tt.GesUsuarioId AS EnviadaPorId ";
                    string sqlLimit = request.SqlLimit;
                    string sqlOrder = request.SqlOrder;
                    // Order and limit come as ready SQL fragments from the request and are
                    // appended after the WHERE.
                    string sqlQuery = sqlSelect + " " + sqlFrom + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;
                    lst = ADB.QueryList<T>(sqlQuery, parametros);
                    var sqlSelectUsers = "SELECT ttu.GesUsuarioId AS UsuarioId,gp.NombreCompleto AS Nombre,gtta.Id AS TipoAsignacionId,gtta.Nombre AS TipoAsignacion," + "ttu.Lectura AS Lectura,DATE_FORMAT(ttu.FechaHoraLectura, '%d/%m/%Y %h:%i %p') AS FechaHoraLectura " + "FROM tra_tareas_usuarios ttu INNER JOIN ges_usuarios gu ON ttu.GesUsuarioId = gu.Id " + "INNER JOIN ges_personas gp ON gu.GesPersonaId = gp.Id " + "INNER JOIN gen_tareas_tipos_asignacion gtta ON ttu.GenTareaTipoAsignacionId = gtta.Id " + "WHERE ttu.TraTareaId = @TareaId AND  ttu.Estado = 1";
                    var sqlSelectCountFiles = "SELECT COUNT(*) AS Total FROM tra_tareas_archivos WHERE TraTareaId = @TareaId AND Estado = 1";
                    foreach (dynamic tarea in lst)
                    {
                        // Only the task's creator may edit it.
                        tarea.Editar = (tarea.EnviadaPorId == _sesion.Id);
                        tarea.Responder = true;
                        if (tarea.Responder)
                        {
                            // Finishing is allowed to the creator of the parent task and, failing
                            // that, to the task's responsible user.
                            tarea.Finalizar = ValidarUsuarioCreadorTareaPadre(tarea.Id, _sesion.Id);
                            if (!tarea.Finalizar)
                                tarea.Finalizar = ValidarUsuarioResponsableTarea(tarea.Id, _sesion.Id);
                        }
                        var parAux = new
                        {
                            TareaId = tarea.Id,
                        };
                        // Each row costs two more queries, so a page of 10 tasks runs 20 extra
                        // queries.
                        tarea.Usuarios = ADB.QueryList<U>(sqlSelectUsers, parAux);
                        tarea.TotalArchivos = ADB.Query<int>(sqlSelectCountFiles, parAux);
                    }
                }
                transaccion.Result = lst;
                transaccion.RecordsTotal = filtered;
                transaccion.State = TransactionState.Ok;
            }
            catch (Exception e)
            {
                // On any exception only Message is set and Result keeps no rows.
                transaccion.Message = e.Message;
            }

            return transaccion;
        }
    }
}
