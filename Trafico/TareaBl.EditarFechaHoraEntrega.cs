/*
 * Changes a task's delivery date and time, and optionally its user assignments, returning the
 * outcome in a Transaction object instead of throwing. Three guards run first: the parent work
 * order must not be closed, the task must be unanswered, and the session user must be its creator.
 * After that, one database transaction records the old and new values in a change log, updates the
 * task, and optionally rebuilds the assignment rows. Everything commits together or is rolled
 * back.
 */
using System;
using DAL;
using PPE.Utils;

using Microsoft.SqlServer.Server;

namespace BL.Trafico
{
    public partial class TareaBl
    {
      

        /// <summary>
        /// The dynamic model must supply Id, FechaEntrega, HoraEntrega, FechaEntregaNueva,
        /// HoraEntregaNueva and Observaciones as strings in the formats the SQL parses, plus an
        /// optional ListaResponsables. A failed guard or error leaves State as the new Transaction
        /// set it and puts the reason in Message.
        /// </summary>
        public Transaction EditarFechaHoraEntrega(dynamic model)
        {
            Transaction ts = new Transaction();
            try
            {
                // Enum values are compared through GetHashCode, which for an enum gives its
                // underlying numeric value, matching the stored state id.
                if (OrdenTrabajoBl.ConsultarEstadoId(ConsultarOrdenTrabajoId(model.Id)) == OrdenTrabajoBl.OrdenTrabajoEstado.Cerrada.GetHashCode())
                {
                    ts.Message = "La Orden de Trabajo se encuentra cerrada.";
                    return ts;
                }

                if (ConsultarEstadoId(model.Id) != TareaBl.TareaEstado.SinResponder.GetHashCode())
                {
                    ts.Message = "La Tarea no se encuentra con estado 'Sin responder'.";
                    return ts;
                }


                // Only the user in the current session who created the task may edit it.
                if (!ValidarUsuarioCreador(model.Id, _sesion.Id))
                {
                    ts.Message = "La Fecha y Hora de la Tarea solo puede ser editada por el usuario que la creo'.";
                    return ts;
                }

                // Every write below passes this same transaction, so no partial change is kept if
                // a later step fails.
                var transaction = DAL.ADB.GetTransaction();

                try
                {
                    // The dates are parsed as day/month/year and the times as a 12-hour clock with
                    // AM/PM, for example "3:45 PM". The old values come from the model as sent,
                    // not from a read of the database.
                    var queryCambioFechaHora = "INSERT INTO tra_tareas_cambios_fechas " +
                    "(TraTareaId,FechaNueva,HoraNueva,FechaAntigua, HoraAntigua,GesUsuarioId,Observaciones)" +
                    " VALUES (@TareaId,STR_TO_DATE(@FechaNueva, '%d/%m/%Y'),STR_TO_DATE(@HoraNueva, '%l:%i %p'),STR_TO_DATE(@FechaAntigua, '%d/%m/%Y'),STR_TO_DATE(@HoraAntigua, '%l:%i %p'),@UsuarioId,@Observaciones)";

                    // The id of this log row is later returned as ts.Result.
                    var lastId = DAL.ADB.Insert(queryCambioFechaHora,
                        new
                        {
                            TareaId = model.Id,
                            FechaNueva = model.FechaEntregaNueva,
                            HoraNueva = model.HoraEntregaNueva,
                            FechaAntigua = model.FechaEntrega,
                            HoraAntigua = model.HoraEntrega,
                            UsuarioId = _sesion.Id,
                            Observaciones = model.Observaciones
                        }, transaction);

                    string query = "UPDATE tra_tareas SET FechaEntrega = STR_TO_DATE(@FechaNueva, '%d/%m/%Y'), HoraEntrega = STR_TO_DATE(@HoraNueva, '%l:%i %p') WHERE Id = @TareaId";

                    ADB.Update(query,
                       new
                       {
                           TareaId = model.Id,
                           FechaNueva = model.FechaEntregaNueva,
                           HoraNueva = model.HoraEntregaNueva,

                       }, transaction);



                    // When ListaResponsables is given, all assignments are replaced, not merged.
                    // This includes the Asignado rows, which are rebuilt from ListaAsignados.
                    if ((model.ListaResponsables != null))
                    {
                        // Deletes every user link for the task, whatever its assignment type,
                        // before the lists are inserted again.
                        string queryDeleteRes = "DELETE FROM tra_tareas_usuarios WHERE TraTareaId = @TareaId";

                        ADB.Update(queryDeleteRes,
                           new
                           {
                               TareaId = model.Id,
                           }, transaction);




                        foreach (dynamic usuario in model.ListaResponsables)
                        {
                            var queryInsert = "INSERT INTO tra_tareas_usuarios (GesUsuarioId, TraTareaId, GenTareaTipoAsignacionId) VALUES (@UsuarioId,@TareaId,@TipoAsignacionId)";

                            var lastIdInsert = DAL.ADB.Insert(queryInsert,
                                new
                                {
                                    UsuarioId = usuario,
                                    TareaId = model.Id,
                                    TipoAsignacionId = TareaBl.TareaTipoAsignacion.Responsable.GetHashCode()
                                }, transaction);

                        }


                        // Each id in ListaAsignados gets a row with the Asignado assignment type.
                        foreach (dynamic usuario in model.ListaAsignados)
                        {
                            var queryInsert = "INSERT INTO tra_tareas_usuarios (GesUsuarioId, TraTareaId, GenTareaTipoAsignacionId) VALUES (@UsuarioId,@TareaId,@TipoAsignacionId)";

                            var lastIdInsert = DAL.ADB.Insert(queryInsert,
                                new
                                {
                                    UsuarioId = usuario,
                                    TareaId = model.Id,
                                    TipoAsignacionId = TareaBl.TareaTipoAsignacion.Asignado.GetHashCode()
                                }, transaction);

                        }



                    }



                    // Commit happens only after the log, the update and any assignment rebuild
                    // have all succeeded.
                    DAL.ADB.Commit(transaction);
                    ts.Message = "Transacción finalizada correctamente";
                    ts.State = TransactionState.Ok;
                    ts.Result = lastId;
                }
                catch (Exception)
                {
                    // Rolls back and rethrows, so the outer catch turns the error into the
                    // returned Message.
                    DAL.ADB.Rollback(transaction);
                    throw;
                }
            }
            catch (Exception e)
            {
                ts.Message = e.Message;
            }

            return ts;
        }


    }
}
