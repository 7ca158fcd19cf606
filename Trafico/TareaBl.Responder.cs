/*
 * Records a reply to a task: it checks that the work order is not closed and that the task is
 * still unanswered. When client approval is requested, it also checks that the budget is pending
 * client approval and belongs to the same work order. It then writes, in one database transaction,
 * a new child task, marks the original task as answered and points it at that child, and adds user
 * assignments, file rows, an optional budget approval and art-piece lines. Both validation
 * failures and exceptions come back as a Transaction carrying only a message. Only full success
 * sets State to Ok and Result to the new task id.
 */
using System;
using System.IO;
using BL.General;
using BL.Gestion;
using BL.Produccion;
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;

namespace BL.Trafico
{
    public partial class TareaBl
    {
        /// <summary>
        /// Because model is dynamic, its members are bound at runtime, so a missing or mistyped
        /// property throws here and surfaces through the outer catch as the returned message.
        /// </summary>
        public Transaction Responder(dynamic model)
        {
            // Only the success path sets State and Result, so each early return below carries just
            // a message.
            var transaction = new Transaction();
            try
            {
                var ordenTrabajoId = ConsultarOrdenTrabajoId(model.Id);
                var estadoOrden = OrdenTrabajoBl.ConsultarEstadoId(ordenTrabajoId);
                // Enum members are compared through GetHashCode, which stands in for their numeric
                // id against the stored state.
                if (estadoOrden == OrdenTrabajoBl.OrdenTrabajoEstado.Cerrada.GetHashCode())
                {
                    transaction.Message = "La Orden de Trabajo se encuentra cerrada.";
                    return transaction;
                }

                var estadoTareaId = ConsultarEstadoId(model.Id);
                if (estadoTareaId != TareaEstado.SinResponder.GetHashCode())
                {
                    transaction.Message = "La Tarea no se encuentra con estado 'Sin responder'.";
                    return transaction;
                }

                // The version is read before the transaction opens, and only under the same
                // condition checked again further down, so the later .Value call has a value
                // whenever it runs.
                long? presupuestoVersionId = null;
                if (model.AprobarPresupuestoCliente && model.PresupuestoId != null)
                {
                    var estadoPresupuesto =
                        PresupuestoBl.ConsultarEstadoPresupuestoId(model.PresupuestoId);
                    if (estadoPresupuesto !=
                        PresupuestoBl.EstadoPresupuesto.PendienteDeAprobacionCliente.GetHashCode())
                    {
                        transaction.Message =
                            "El Presupuesto no se encuentra en estado 'Pendiente de Aprobación Cliente'.";
                        return transaction;
                    }

                    if (!PresupuestoBl.ValidarOrdenTrabajoId(ordenTrabajoId, model.PresupuestoId))
                    {
                        transaction.Message = "El Presupuesto no pertenece a la Orden de Trabajo seleccionada.";
                        return transaction;
                    }

                    presupuestoVersionId =
                        PresupuestoBl.ConsultarVersionPresupuestoId(model.PresupuestoId);
                }

                // All writes from here share trans; any failure rolls every one of them back and
                // never commits a partial reply.
                var trans = ADB.GetTransaction();
                try
                {
                    // If the answered task already has a parent, the reply hangs off that parent;
                    // otherwise it hangs off the answered task itself, keeping replies one level
                    // deep.
                    long? tareaId = ConsultarPadreId(model.Id);
                    var nombre = ConsultarNumero(tareaId ?? model.Id);
                    var cantidad = ConsultarCantidadTareasPorTareaId(tareaId ?? model.Id);
                    // For example, a root numbered 12 for which the count query returns 2 gives
                    // the reply number 12.3.
                    var numero = $"{nombre}.{cantidad + 1}";
                    // MySQL parses FechaEntrega as day/month/four-digit-year text and HoraEntrega
                    // as 12-hour time with an AM/PM marker, so the client must send those formats.
                    const string sql = "INSERT INTO tra_tareas (TraOrdenTrabajoId,Numero,Titulo,Descripcion, " +
                                       "ParTipoTareaId,GesDeptoTraficoId,FechaEntrega,HoraEntrega,GesUsuarioId, " +
                                       "FechaHoraCreacion,ProPresupuestoId,GenTareaEstadoId,TraTareaPadreId) " +
                                       "VALUES (@OrdenTrabajoId,@Numero,@Titulo,@Descripcion,@TipoTareaId," +
                                       "@DepartamentoTraficoId,STR_TO_DATE(@FechaEntrega, '%d/%m/%Y'),STR_TO_DATE(" +
                                       "@HoraEntrega, " + "'%l:%i %p'),@UsuarioId,NOW(),@PresupuestoId,@TareaEstadoId," +
                                       "@TareaPadreId)";
                    // The reply starts as SinResponder, so it can itself be answered later by this
                    // same method.
                    var obj = new
                    {
                        OrdenTrabajoId = ordenTrabajoId,
                        DepartamentoTraficoId = model.DepartamentoTraficoId as object,
                        FechaEntrega = model.FechaEntrega as object,
                        HoraEntrega = model.HoraEntrega as object,
                        TipoTareaId = model.TipoId as object,
                        Titulo = model.Titulo as object,
                        Descripcion = model.Descripcion as object,
                        Numero = numero,
                        UsuarioId = _sesion.Id,
                        PresupuestoId = model.PresupuestoId,
                        TareaEstadoId = TareaEstado.SinResponder.GetHashCode(),
                        TareaPadreId = tareaId ?? model.Id
                    };
                    // The id returned by this insert keys every later row: the back-link on the
                    // original task, the assignments, the files and the art pieces.
                    var newId = ADB.Insert(sql, obj, trans);

                    // The original task becomes Contestada and records which task answered it.
                    const string sql2 = "UPDATE tra_tareas SET GenTareaEstadoId = @TareaEstadoId, " +
                                        "TraTareaRespuestaId = @TareaRespuestaId WHERE Id = @TareaId";
                    var obj2 = new
                    {
                        TareaId = model.Id,
                        TareaEstadoId = TareaEstado.Contestada.GetHashCode(),
                        TareaRespuestaId = newId,
                        UsuarioId = _sesion.Id
                    };
                    ADB.Update(sql2, obj2, trans);

                    // One statement serves both user lists; only the assignment type differs
                    // between the two loops.
                    const string sql3 = "INSERT INTO tra_tareas_usuarios (GesUsuarioId, TraTareaId, " +
                                        "GenTareaTipoAsignacionId) VALUES (@UsuarioId,@TareaId,@TipoAsignacionId)";
                    foreach (var usuarioId in model.ListaResponsables)
                    {
                        var obj3 = new
                        {
                            UsuarioId = usuarioId,
                            TareaId = newId,
                            TipoAsignacionId = TareaTipoAsignacion.Responsable.GetHashCode()
                        };
                        ADB.Insert(sql3, obj3, trans);
                    }

                    foreach (var usuarioId in model.ListaAsignados)
                    {
                        var obj3 = new
                        {
                            UsuarioId = usuarioId,
                            TareaId = newId,
                            TipoAsignacionId = TareaTipoAsignacion.Asignado.GetHashCode()
                        };
                        ADB.Insert(sql3, obj3, trans);
                    }

                    // Only the stored path and the original file name are recorded; no file
                    // content is touched here.
                    if (model.ListaArchivos != null)
                    {
                        const string sqlarc = "INSERT INTO tra_tareas_archivos (Path,TraTareaId,Nombre) VALUES " +
                                              "(@Path,@TareaId,@Nombre)";
                        foreach (var archivo in model.ListaArchivos)
                        {
                            var pathTemp = archivo.Path;
                            var objarc = new
                            {
                                Path = pathTemp,
                                TareaId = newId,
                                Nombre = archivo.OriginalName
                            };
                            ADB.Insert(sqlarc, objarc, trans);
                        }
                    }

                    // The approval receives trans, so a later failure also undoes the budget
                    // approval.
                    if (model.AprobarPresupuestoCliente && model.PresupuestoId != null)
                    {
                        PresupuestoBl.AprobarCliente(model.PresupuestoId, presupuestoVersionId.Value,
                            trans, _sesion);
                    }

                    if (model.ListaPiezasArte != null)
                    {
                        const string sqlgpa = "INSERT INTO tra_tareas_piezas_arte (TraTareaId,GesPiezaArteId," +
                                              "Cantidad,Total,UsuarioId) VALUES (@TareaId,@PiezaArteId,@Cantidad," +
                                              "@Total,@UsuarioId)";
                        foreach (var pieza in model.ListaPiezasArte)
                        {
                            var pauto = PiezaArteBl.ConsultarCosto(pieza.PiezaArteId);
                            // The line total is quantity times the art piece's unit cost; for
                            // example, 3 pieces at 150.5 give 451.5, converted to decimal for
                            // storage.
                            var total = Convert.ToDecimal(pieza.Cantidad * pauto);
                            var objgpa = new
                            {
                                TareaId = newId,
                                PiezaArteId = pieza.PiezaArteId,
                                Cantidad = pieza.Cantidad,
                                Total = total,
                                UsuarioId = _sesion.Id
                            };
                            ADB.Insert(sqlgpa, objgpa, trans);
                        }
                    }

                    // Commit happens only after every insert succeeds, and only then is the new id
                    // exposed as Result.
                    ADB.Commit(trans);
                    transaction.Message = "Transacción finalizada correctamente";
                    transaction.State = TransactionState.Ok;
                    transaction.Result = newId;
                }
                catch (Exception)
                {
                    // The rollback runs before rethrowing, so the outer catch receives the error
                    // with the database left unchanged.
                    ADB.Rollback(trans);
                    throw;
                }
            }
            catch (Exception e)
            {
                // This also catches errors from the validation queries above, which run outside
                // the transaction; State is not set here, so callers see failure by State rather
                // than by the message.
                transaction.Message = e.Message;
            }
            return transaction;
        }
    }
}
