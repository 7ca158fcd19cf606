// <summary>Define la clase de negocios TareaBl que representa la capa de negocios
// de Tareas.</summary>
namespace BL.Trafico
{
    using DAL;
    using PPE.Utils;
    using System;

    public partial class TareaBl
    {
        /// <summary>
        /// Lista las tareas.
        /// </summary>
        /// <typeparam name="T">
        /// Tipo de objeto de la lista de tareas
        /// </typeparam>
        /// <typeparam name="U">
        /// Tipo de objeto de la lista de usuarios de las tareas
        /// </typeparam>
        /// <typeparam name="A">
        /// Tipo de objeto de la lista de archivos de las tareas
        /// </typeparam>
        /// <typeparam name="P">
        /// Tipo de objeto de la lista de piezas de arte de la tarea
        /// </typeparam>
        /// <param name="id">
        /// Identificador de la tarea
        /// </param>
        /// <param name="editar">
        /// Indica si se consulta para editar o no
        /// </param>
        /// <returns>
        /// Retorna una transacción de tipo T satisfactoria de encontrar 
        /// las tareas, en caso contrario no satisfactoria con
        /// su respectivo mensaje de error
        /// </returns>
        public Transaction Consultar<T, U, A, P>(long id, bool editar = false)
        {
            /*
             * Creación de una transacción de tipo T
             */
            var result = new Transaction();

            // With editar true, only the editable columns are read and no permission flags or
            // child lists are filled. The read mark below runs in both modes.
            try
            {
                /* Comprobar si el registro es para editar o no */
                var sql = editar ? "SELECT tt.Id AS Id," +
                        "tt.Numero AS Numero," +
                        "tt.TraOrdenTrabajoId AS OrdenTrabajoId," +
                        "tt.Titulo AS Titulo," +
                        "tt.Descripcion AS Descripcion," +
                        "tt.ParTipoTareaId AS TipoTareaId," +
                        "tt.GesUsuarioId AS UsuarioId " +
                    "FROM tra_tareas tt " +
                    "WHERE tt.Id = @TareaId " :
                    "SELECT tt.Id AS Id," +
                        "tt.Numero AS Numero,tot.Codigo AS OrdenTrabajo," +
                        "tot.Referencia AS Referencia," +
                        "tt.Titulo AS Titulo," +
                        "tt.Descripcion AS Descripcion," +
                        "gdt.Nombre AS DepartamentoTrafico," +
                        "pta.Nombre AS TipoTarea," +
                        "tt.ProPresupuestoId AS PresupuestoId," +
                        "DATE_FORMAT(tt.FechaEntrega, '%d/%m/%Y') AS FechaEntrega," +
                        "DATE_FORMAT(tt.FechaEntrega, '%d/%m/%Y') AS FechaEntregaNueva," +
                        "TIME_FORMAT(tt.HoraEntrega, '%h:%i %p') AS HoraEntrega," +
                        "TIME_FORMAT(tt.HoraEntrega, '%h:%i %p') AS HoraEntregaNueva," +
                        "gp.NombreCompleto AS EnviadaPor," +
                        "DATE_FORMAT(tt.FechaHoraCreacion, '%d/%m/%Y %h:%i %p') AS FechaHoraCreacion," +
                        "tt.GenTareaEstadoId AS EstadoId," +
                        "gte.Nombre AS Estado, " +
                        "tt.GesUsuarioId AS EnviadaPorId," +
                        "DATE_FORMAT(tt.FechaHoraCancelacion, '%d/%m/%Y %h:%i %p') AS FechaHoraCancelacion," +
                        "tt.ObservacionesCancelacion AS ObservacionesCancelacion," +
                        "DATE_FORMAT(tt.FechaHoraFinalizacion, '%d/%m/%Y %h:%i %p') AS FechaHoraFinalizacion," +
                        "tt.ObservacionesFinalizacion AS ObservacionesFinalizacion " +
                    "FROM tra_tareas tt " +
                    "INNER JOIN ges_deptos_trafico gdt ON gdt.Id = tt.GesDeptoTraficoId " +
                    "INNER JOIN par_tipos_tareas pta ON tt.ParTipoTareaId = pta.Id " +
                    "INNER JOIN gen_tareas_estados gte ON tt.GenTareaEstadoId = gte.Id " +
                    "INNER JOIN tra_ordenes_trabajo tot ON tt.TraOrdenTrabajoId = tot.Id " +
                    "INNER JOIN ges_usuarios gu ON tt.GesUsuarioId = gu.Id " +
                    "INNER JOIN ges_personas gp ON gu.GesPersonaId = gp.Id " +
                    "WHERE tt.Id = @TareaId ";

                /*
                 * Pasar parámetros de la consulta
                 */
                var parameters = new
                {
                    TareaId = id
                };

                /*
                 * Ejecutar consulta y almacenar el resultado 
                 * en el objeto dynamic
                 */
                dynamic resultTarea = ADB.Query<T>(sql, parameters);

                // The permission flags and child lists are set only in the full view, because
                // EnviadaPorId and the joined names exist only in that query's result type.
                if (!editar)
                {
                    /* Indicar si el usuario en sesión es quien envió la tarea para poder editarla */
                    resultTarea.Editar = resultTarea.EnviadaPorId == _sesion.Id;

                    /* Llamar método para ejecutar validaciones de usuarios responsables y asignados */
                    resultTarea.Responder = ValidarUsuarioResponsableOAsignado(resultTarea.Id, _sesion.Id);

                    // Finalizar is assigned only when Responder is true. Otherwise it keeps
                    // whatever value T gives it by default.
                    if (resultTarea.Responder)
                    {
                        /* Llamar método para ejecutar validaciones de tareas padres */
                        resultTarea.Finalizar = ValidarUsuarioCreadorTareaPadre(resultTarea.Id, _sesion.Id);

                        /* 
                         * Comprobar si el usuario en sesión es responsable de la tarea 
                         * para Finalizar la tarea
                         * */
                        if (!resultTarea.Finalizar)
                        {
                            // The parent-task creator check runs first, and the responsible-user
                            // check is only a fallback. Either one being true lets the session
                            // user close the task.
                            resultTarea.Finalizar = ValidarUsuarioResponsableTarea(resultTarea.Id, _sesion.Id);
                        }
                    }

                    // Estado = 1 keeps only active assignments. Removed assignees stay in the
                    // table but are not listed.
                    sql = "SELECT ttu.GesUsuarioId AS UsuarioId," +
                            "gp.NombreCompleto AS Nombre," +
                            "gtta.Id AS TipoAsignacionId," +
                            "gtta.Nombre TipoAsignacion " +
                        "FROM tra_tareas_usuarios ttu " +
                        "INNER JOIN ges_usuarios gu ON ttu.GesUsuarioId = gu.Id " +
                        "INNER JOIN ges_personas gp ON gu.GesPersonaId = gp.Id " +
                        "INNER JOIN gen_tareas_tipos_asignacion gtta ON ttu.GenTareaTipoAsignacionId = gtta.Id " +
                        "WHERE ttu.TraTareaId = @TareaId AND  ttu.Estado = 1";

                    /*
                     * Ejecutar consulta para obtener los responsables de la tarea
                     */
                    resultTarea.Usuarios = ADB.QueryList<U>(sql, parameters);

                    // This uses the same active-row filter as the count below, so the list and
                    // ArchivosCount agree.
                    sql = "SELECT Path, Nombre FROM tra_tareas_archivos WHERE TraTareaId = @TareaId AND Estado = 1";

                    /*
                     * Ejecutar consulta para obtener los archivos de la tarea
                     */
                    resultTarea.Archivos = ADB.QueryList<A>(sql, parameters);

                    /* Consultar cantidad de archivos de la tarea */
                    sql = "SELECT COUNT(*) AS Total FROM tra_tareas_archivos WHERE TraTareaId = @TareaId AND Estado = 1";

                    // The count comes from a separate query rather than from the list's length.
                    // Keep both WHERE clauses identical if either changes.
                    resultTarea.ArchivosCount = ADB.Query<int>(sql, parameters);

                    // Only active art-piece rows are listed, each with its quantity as stored.
                    sql = "SELECT gpa.Nombre AS PiezaArte, ttpa.Cantidad AS Cantidad " +
                        "FROM tra_tareas_piezas_arte ttpa " +
                        "INNER JOIN ges_piezas_artes gpa ON gpa.Id = ttpa.GesPiezaArteId " +
                        "WHERE ttpa.TraTareaId = @TareaId AND ttpa.Estado = 1";

                    /*
                     * Ejecutar consulta para obtener la piezas de arte de la tarea
                     */
                    resultTarea.PiezasArte = ADB.QueryList<P>(sql, parameters);
                }

                /* Consulta para marcar como leída la tarea si no lo está */
                sql = "UPDATE tra_tareas_usuarios SET " +
                        "Lectura = 1," +
                        "FechaHoraLectura = NOW() " +
                    "WHERE TraTareaId = @TareaId " +
                    "AND GesUsuarioId = @UsuarioId " +
                    "AND Estado = 1" +
                    " AND Lectura = 0 ";

                // This touches only the session user's active row for this task, and only while
                // Lectura = 0. That keeps the first FechaHoraLectura, and repeat views change
                // nothing. A user with no assignment row matches nothing, so the update does
                // nothing for them.
                var parametersLectura = new
                {
                    TareaId = id,
                    UsuarioId = _sesion.Id,
                };

                /*
                 * Ejecutar consulta
                 */
                ADB.Update(sql, parametersLectura);

                /*
                 * Declaración de una transacción de tipo T
                 */
                result.Result = resultTarea;
                // State becomes OK only after every query and the read update have finished. If
                // any step throws, State keeps its default and Message holds the exception text.
                // Because the update runs last, a task is marked read only when all reads before
                // it succeeded.
                result.State = TransactionState.Ok;
            }
            catch (Exception e)
            {
                /*
                 * Almacenar mensaje de error en la transacción
                 */
                result.Message = e.Message;
            }

            // Errors come back inside the Transaction; this method does not rethrow them.
            return result;
        }
    }
}
