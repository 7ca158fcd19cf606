/*
 * Creates a task under a work order. It first checks that the order is not closed and, when the
 * task approves a client budget, that the budget is pending client approval and belongs to that
 * order. It then runs one database transaction that inserts the task, its responsible and assigned
 * users and any attached files, approves the budget, and commits. Failures come back in the
 * returned Transaction's Message instead of being thrown. Only a run that commits sets State to
 * Completed and Result to the new task id.
 */
using System;
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;
using BL.Gestion;

namespace BL.Trafico
{
    public partial class TareaBl
    {
        /// <summary>
        /// The model is dynamic, so its members are resolved at runtime. A missing member throws,
        /// and the outer catch turns that into a message.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            var objTransaction = new Transaction();

            try
            {
                /////////// Validaciones negocio                

                # region Validar Estado OrdenTrabajo

                var ordenTrabajo = OrdenTrabajoBl.ConsultarEstadoId(model.OrdenTrabajoId);

                // For an int-backed enum, GetHashCode gives its numeric value, so this compares
                // the stored state id with the Cerrada value.
                if (ordenTrabajo == OrdenTrabajoBl.OrdenTrabajoEstado.Cerrada.GetHashCode()) //The Orden de Trabajo is closed.
                {
                    objTransaction.Message = "La Orden de Trabajo se encuentra cerrada.";
                    // No database transaction is open yet, so returning needs no rollback; State
                    // and Result keep their defaults.
                    return objTransaction;
                }

                #endregion

                #region Validar Estado Presupuesto                

                // This stays null unless budget approval applies. It is read during validation so
                // the approval step later gets the version that was checked.
                long? presupuestoVersionId = null;

                // The approval path needs both the flag and an id. If the flag is set but the id
                // is null, the task is created without approving anything.
                if (model.AprobarPresupuestoCliente && model.PresupuestoId != null)
                {
                    var presupuestoEstado = BL.Produccion.PresupuestoBl.ConsultarEstadoPresupuestoId(model.PresupuestoId);

                    if (presupuestoEstado != BL.Produccion.PresupuestoBl.EstadoPresupuesto.PendienteDeAprobacionCliente.GetHashCode())
                    {
                        objTransaction.Message = "El Presupuesto no se encuentra en estado 'Pendiente de Aprobación Cliente'.";
                        return objTransaction;
                    }

                    if (!BL.Produccion.PresupuestoBl.ValidarOrdenTrabajoId(model.OrdenTrabajoId, model.PresupuestoId))
                    {
                        objTransaction.Message = "El Presupuesto no pertenece a la Orden de Trabajo seleccionada.";
                        return objTransaction;
                    }

                    presupuestoVersionId = BL.Produccion.PresupuestoBl.ConsultarVersionPresupuestoId(model.PresupuestoId);
                }

                #endregion

                #region Crear tarea

                // Every insert and the budget approval below share this transaction object, so
                // they commit or roll back together.
                object transaction = ADB.GetTransaction();

                try
                {
                    // Crear Tarea
                    int cantidadTareas = ConsultarCantidadTareasPorOrdenTrabajoId(model.OrdenTrabajoId);

                    // The new task is numbered after the existing count: for example, 3 existing
                    // tasks on the order give Numero 4.
                    cantidadTareas = cantidadTareas + 1;
                    
                    // The date text is parsed as day/month/four-digit year. The time text is
                    // parsed as a 12-hour hour, minutes and AM/PM.
                    const string sql1 = @"INSERT INTO tra_tareas (TraOrdenTrabajoId,Numero,Titulo,Descripcion, ParTipoTareaId,GesDeptoTraficoId,FechaEntrega,HoraEntrega,GesUsuarioId, FechaHoraCreacion,ProPresupuestoId,GenTareaEstadoId) VALUES (@OrdenTrabajoId,@Numero,@Titulo,@Descripcion,@TipoTareaId,@DepartamentoTraficoId,STR_TO_DATE(@FechaEntrega, '%d/%m/%Y'),STR_TO_DATE(@HoraEntrega, '%l:%i %p'),@UsuarioId,NOW(),@PresupuestoId,@TareaEstadoId)";

                    var parameters1 = new
                    {
                        OrdenTrabajoId = model.OrdenTrabajoId,                        
                        DepartamentoTraficoId = model.DepartamentoTraficoId,                        
                        FechaEntrega = model.FechaEntrega,
                        HoraEntrega = model.HoraEntrega,                        
                        TipoTareaId = model.TipoId,
                        Titulo = model.Titulo,
                        Descripcion = model.Descripcion,
                        Numero = cantidadTareas,                        
                        UsuarioId = _sesion.Id,
                        PresupuestoId = model.PresupuestoId,
                        TareaEstadoId = TareaEstado.SinResponder.GetHashCode()                        
                    };

                    // The id returned for the new task row is the foreign key for the user and
                    // file rows inserted next.
                    long? tareaId = ADB.Insert(sql1, parameters1, transaction);

                    // Crear Responsables
                    foreach (var responsable in model.ListaResponsables)
                    {
                        // Responsible and assigned users go to the same table and differ only by
                        // assignment type. A user in both lists gets two rows.
                        const string sql2 = @"INSERT INTO tra_tareas_usuarios (GesUsuarioId, TraTareaId, GenTareaTipoAsignacionId) VALUES (@UsuarioId,@TareaId,@TipoAsignacionId)";

                        var parameters2 = new
                        {
                            UsuarioId = responsable,
                            TareaId = tareaId,
                            TipoAsignacionId = TareaTipoAsignacion.Responsable.GetHashCode()
                        };

                        ADB.Insert(sql2, parameters2, transaction);
                    }

                    // Crear Asignados
                    foreach (var asignado in model.ListaAsignados)
                    {
                        const string sql2 = @"INSERT INTO tra_tareas_usuarios (GesUsuarioId, TraTareaId, GenTareaTipoAsignacionId) VALUES (@UsuarioId,@TareaId,@TipoAsignacionId)";

                        var parameters2 = new
                        {
                            UsuarioId = asignado,
                            TareaId = tareaId,
                            TipoAsignacionId = TareaTipoAsignacion.Asignado.GetHashCode()
                        };

                        ADB.Insert(sql2, parameters2, transaction);
                    }

                    // Archivos Adjuntos
                    if (model.ListaArchivos != null)
                    {
                        // Unlike the two user lists, the attachment list is checked for null. Each
                        // entry must expose Path and OriginalName.
                        const string sql2 = @"INSERT INTO tra_tareas_archivos (Path,TraTareaId,Nombre) VALUES (@Path,@TareaId,@Nombre)";

                        foreach (var archivo in model.ListaArchivos)
                        {
                            var parameters2 = new
                            {
                                Path = archivo.Path,
                                TareaId = tareaId,
                                Nombre = archivo.OriginalName
                            };

                            ADB.Insert(sql2, parameters2, transaction);
                        }
                    }

                    // Si es la tarea de aprobación/rechazo de presupuesto
                    if (model.AprobarPresupuestoCliente && model.PresupuestoId != null)
                    {
                        // The shared transaction is passed in, so the budget approval is committed
                        // or rolled back together with the task. Value is not null here because
                        // the same condition set it above.
                        BL.Produccion.PresupuestoBl.AprobarCliente(model.PresupuestoId, presupuestoVersionId.Value, transaction, _sesion);
                    }

                    // The commit happens only after every insert and the approval have succeeded.
                    ADB.Commit(transaction);

                    #endregion

                    // Return
                    objTransaction.Message = @"Transacción finalizada correctamente";
                    objTransaction.State = TransactionState.Completed;
                    objTransaction.Result = tareaId;
                }
                catch (Exception)
                {
                    // All inserts are undone; rethrowing lets the outer catch report the error as
                    // the message.
                    ADB.Rollback(transaction);
                    throw;
                }
            }
            catch (Exception exception)
            {
                // The exception text becomes the only result, and State stays unset.
                objTransaction.Message = exception.Message;
            }

            return objTransaction;
        }
    }
}
