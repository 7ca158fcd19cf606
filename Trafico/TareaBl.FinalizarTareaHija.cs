/*
 * Finalizes a task by inserting a new, already finished task row, then marking the original task
 * as answered and linking it to that row. The new row copies most fields from the parent task, or
 * from the task itself when it has no parent. Three guards run first: the task must be unanswered,
 * the session user must pass the creator or responsible check, and the work order must not be
 * closed. Both writes share one database transaction, and any exception is returned as the
 * result's Message.
 */
using System;
using DAL;
using PPE.Utils;

namespace BL.Trafico
{
    public partial class TareaBl
    {
        public Transaction Finalizar(dynamic model)
        {
            // Only the success path sets State to Ok; guard failures and caught exceptions return
            // just a Message.
            var result = new Transaction();

            try
            {
                if (ConsultarEstadoId(model.Id) != TareaEstado.SinResponder.GetHashCode())
                {
                    result.Message = "Esta tarea no se encuentra en estado 'Sin responder'";
                    return result;
                }

                if (!ValidarUsuarioCreadorTareaPadre(model.Id, _sesion.Id) && !ValidarUsuarioResponsableTarea(model.Id, _sesion.Id))
                {
                    result.Message = "Recuerde que sólo puede finalizar el creador " +
                        "o el responsable de la tarea principal.";
                    return result;
                }

                var estadoOt = OrdenTrabajoBl.ConsultarEstadoId(ConsultarOrdenTrabajoId(model.Id));
                if (estadoOt == OrdenTrabajoBl.OrdenTrabajoEstado.Cerrada.GetHashCode())
                {
                    result.Message = "La Orden de Trabajo se encuentra cerrada.";
                    return result;
                }

                var tran = ADB.GetTransaction();

                try
                {
                    long? padre = ConsultarPadreId(model.Id);

                    var numeroTarea = ConsultarNumero(padre ?? model.Id);
                    // The number is the base task's number plus the count incremented by one: base
                    // "7" with 2 counted tasks gives "7.3". The count is read inside the
                    // transaction, before the insert.
                    var cant = ConsultarCantidadTareasPorTareaId(padre ?? model.Id);
                    cant++;
                    string numero = string.Format("{0}.{1}", numeroTarea, cant);


                    // INSERT…SELECT copies the work order, title, description, type, department
                    // and delivery date and time from the base row. Creator, state, parent link,
                    // observations and both timestamps come from parameters or NOW().
                    string sql = "INSERT INTO tra_tareas " +
                        "(TraOrdenTrabajoId,Numero,Titulo,Descripcion,ParTipoTareaId," +
                        "GesDeptoTraficoId,FechaEntrega,HoraEntrega,GesUsuarioId, " +
                        "FechaHoraCreacion,GenTareaEstadoId,TraTareaPadreId," +
                        "ObservacionesFinalizacion,FechaHoraFinalizacion) " +
                        "SELECT TraOrdenTrabajoId,@Numero,Titulo,Descripcion,ParTipoTareaId," +
                        "GesDeptoTraficoId,FechaEntrega,HoraEntrega,@UsuarioId,NOW() AS FechaHoraCreacion," +
                        "@TareaEstadoId,@TareaPadreId,@Observaciones,NOW() AS FechaHoraFinalizacion " +
                        "FROM tra_tareas WHERE Id = @TareaPadreId";

                    var parameters = new
                    {
                        Numero = numero,
                        UsuarioId = _sesion.Id,
                        TareaEstadoId = TareaEstado.Finalizada.GetHashCode(),
                        Observaciones = model.Observaciones,
                        TareaPadreId = padre ?? model.Id
                    };
                    // The new row's id becomes the original task's answer link and the returned
                    // Result.
                    var id = ADB.Insert(sql, parameters, tran);

                    string sqlNueva = "UPDATE tra_tareas SET " +
                        "GenTareaEstadoId = @TareaEstadoId, TraTareaRespuestaId = @TareaRespuestaId " +
                        "WHERE Id = @TareaId";

                    var parametersNueva = new
                    {
                        TareaId = model.Id,
                        TareaEstadoId = TareaEstado.Contestada.GetHashCode(),
                        TareaRespuestaId = id,
                        UsuarioId = _sesion.Id
                    };

                    ADB.Update(sqlNueva, parametersNueva, tran);

                    ADB.Commit(tran);

                    result.Message = "Transacción finalizada correctamente";
                    result.State = TransactionState.Ok;
                    result.Result = id;

                }
                catch (Exception)
                {
                    // Rolls back both writes, then rethrows so the outer catch reports the error
                    // message.
                    ADB.Rollback(tran);
                    throw;
                }
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
            }

            return result;
        }
    }
}
