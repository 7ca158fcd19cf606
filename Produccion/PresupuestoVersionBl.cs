/*
 * Creates a new internal or external version of a budget by copying its current row in
 * pro_presupuestos_versiones and raising one of its two version counters by one. The instance
 * methods check the budget's state and choose the state the new version will carry. They then open
 * a transaction and pass it to the static methods of the same name, committing when those return
 * an id and rolling back otherwise. The static methods insert the copied version, snapshot the
 * budget's active items into pro_presupuestos_items_historico and move those items onto the new
 * version. Last, they point the budget row at the new version and state, all inside the
 * transaction they were given.
 */
using System;
using System.Data.Common;

using DAL;
using PPE.Utils;


namespace BL.Produccion
{
    /// <summary>
    /// Business logic for budget versions: the instance side wraps each version change in its own
    /// transaction and reports the outcome through a Transaction result instead of throwing.
    /// </summary>
    public class PresupuestoVersionBl
    {
        /// <summary>
        /// Session of the calling user, passed on to the static methods, which read its Id when
        /// writing the copied rows. The creation methods therefore need a session carrying Id, even
        /// though the constructor lets it default to null.
        /// </summary>
        private readonly dynamic _sesion;

        public PresupuestoVersionBl(dynamic sesion = null)
        {
            _sesion = sesion;
        }


        /// <summary>
        /// Returns a Transaction whose State is set to Ok only on the commit path. A refusal or
        /// error leaves State untouched and puts the reason in Message.
        /// </summary>
        public Transaction CrearInterna(long presupuestoId)
        {
            var tr = new Transaction();

            try
            {
                // The current state decides both whether a new internal version is allowed and
                // which state the new version gets.
                var estadoId = PresupuestoBl.ConsultarEstadoPresupuestoId(presupuestoId);
                // Eleven states allow an internal version, and any other state returns the refusal
                // message before a transaction is opened. This list is wider than the external
                // one, which leaves out PendienteDeAprobacionCliente and Rechazado.
                if (
                    estadoId != PresupuestoBl.EstadoPresupuesto.CotizacionSinAprobar.GetHashCode() &&
                    estadoId != PresupuestoBl.EstadoPresupuesto.CotizacionAprobada.GetHashCode() &&
                    estadoId != PresupuestoBl.EstadoPresupuesto.CotizacionRechazada.GetHashCode() &&
                    estadoId != PresupuestoBl.EstadoPresupuesto.InicialsinAprobar.GetHashCode() &&
                    estadoId != PresupuestoBl.EstadoPresupuesto.PendienteDeAprobacionCliente.GetHashCode() &&
                    estadoId != PresupuestoBl.EstadoPresupuesto.AprobadoPorCliente.GetHashCode() &&
                    estadoId != PresupuestoBl.EstadoPresupuesto.RechazadoPorCliente.GetHashCode() &&
                    estadoId != PresupuestoBl.EstadoPresupuesto.EnOrdenacion.GetHashCode() &&
                    estadoId != PresupuestoBl.EstadoPresupuesto.CancelacionRechazada.GetHashCode() &&
                    estadoId != PresupuestoBl.EstadoPresupuesto.Cancelado.GetHashCode() &&
                    estadoId != PresupuestoBl.EstadoPresupuesto.Rechazado.GetHashCode()
                )
                {
                    tr.Message = "No se puede generar una nueva versión interna en este estado del presupuesto.";
                    return tr;
                }

                // By default the new version keeps the budget's current state; only the rejected
                // or pending states below are reset.
                var estado = (PresupuestoBl.EstadoPresupuesto)estadoId;

                // A rejected quotation goes back to an unapproved quotation. A client rejection, a
                // general rejection or a pending client approval restarts at InicialsinAprobar;
                // for example, a budget in RechazadoPorCliente gets a new version in
                // InicialsinAprobar.
                if (estadoId == PresupuestoBl.EstadoPresupuesto.CotizacionRechazada.GetHashCode())
                    estado = PresupuestoBl.EstadoPresupuesto.CotizacionSinAprobar;
                else if (
                    estadoId == PresupuestoBl.EstadoPresupuesto.RechazadoPorCliente.GetHashCode() ||
                    estadoId == PresupuestoBl.EstadoPresupuesto.Rechazado.GetHashCode() ||
                    estadoId == PresupuestoBl.EstadoPresupuesto.PendienteDeAprobacionCliente.GetHashCode()
                )
                    estado = PresupuestoBl.EstadoPresupuesto.InicialsinAprobar;

                // Id of the version currently linked to the budget, which is the row the static
                // method copies.
                var presupuestoVersionId = PresupuestoBl.ConsultarVersionPresupuestoId(presupuestoId);

                // The transaction is opened only after both read queries, so only the writes made
                // by the static method run inside it.
                var transaction = ADB.GetTransaction();
                long? presupuestoVersionNuevaId;
                try
                {
                    presupuestoVersionNuevaId = CrearInterna(
                                                        presupuestoId,
                                                        presupuestoVersionId,
                                                        estado,
                                                        _sesion,
                                                        transaction
                                                );
                }
                catch
                {
                    // A failure during the writes undoes them here and rethrows, so the outer
                    // catch turns the exception into the result message.
                    ADB.Rollback(transaction);
                    throw;
                }

                // A null id means the insert yielded no new version, so the transaction is rolled
                // back instead of committed.
                if (presupuestoVersionNuevaId.HasValue)
                {
                    tr.Message = "Transacción finalizada correctamente.";
                    tr.State = TransactionState.Ok;

                    ADB.Commit(transaction);
                }
                else
                {
                    tr.Message = "Ocurrió un error, por favor comuníquese con el administrador.";
                    ADB.Rollback(transaction);
                }
            }
            catch (Exception e)
            {
                // Errors from the state queries, from opening the transaction or from the rethrown
                // write failure all end here, and the result's Message carries the exception text.
                tr.Message = e.Message;
            }

            return tr;
        }

        /// <summary>
        /// Follows the same flow as the internal version, but raises the external counter and
        /// accepts and resets fewer states.
        /// </summary>
        public Transaction CrearExterna(long presupuestoId)
        {
            var tr = new Transaction();

            try
            {
                var estadoId = PresupuestoBl.ConsultarEstadoPresupuestoId(presupuestoId);
                // Nine states allow an external version; unlike the internal case,
                // PendienteDeAprobacionCliente and Rechazado are refused here.
                if (
                    estadoId != PresupuestoBl.EstadoPresupuesto.CotizacionSinAprobar.GetHashCode() &&
                    estadoId != PresupuestoBl.EstadoPresupuesto.CotizacionAprobada.GetHashCode() &&
                    estadoId != PresupuestoBl.EstadoPresupuesto.CotizacionRechazada.GetHashCode() &&
                    estadoId != PresupuestoBl.EstadoPresupuesto.InicialsinAprobar.GetHashCode() &&
                    estadoId != PresupuestoBl.EstadoPresupuesto.AprobadoPorCliente.GetHashCode() &&
                    estadoId != PresupuestoBl.EstadoPresupuesto.RechazadoPorCliente.GetHashCode() &&
                    estadoId != PresupuestoBl.EstadoPresupuesto.EnOrdenacion.GetHashCode() &&
                    estadoId != PresupuestoBl.EstadoPresupuesto.CancelacionRechazada.GetHashCode() &&
                    estadoId != PresupuestoBl.EstadoPresupuesto.Cancelado.GetHashCode()
                )
                {
                    tr.Message = "No se puede generar una nueva versión externa en este estado del presupuesto.";
                    return tr;
                }

                var estado = (PresupuestoBl.EstadoPresupuesto)estadoId;

                // A rejected quotation restarts as an unapproved quotation, and the next check
                // handles only a client rejection. Every other accepted state carries over to the
                // new version unchanged.
                if (estadoId == PresupuestoBl.EstadoPresupuesto.CotizacionRechazada.GetHashCode())
                    estado = PresupuestoBl.EstadoPresupuesto.CotizacionSinAprobar;

                if (estadoId == PresupuestoBl.EstadoPresupuesto.RechazadoPorCliente.GetHashCode())
                    estado = PresupuestoBl.EstadoPresupuesto.InicialsinAprobar;

                var presupuestoVersionId = PresupuestoBl.ConsultarVersionPresupuestoId(presupuestoId);

                var transaction = ADB.GetTransaction();
                long? presupuestoVersionNuevaId;
                try
                {
                    presupuestoVersionNuevaId = CrearExterna(
                                                        presupuestoId,
                                                        presupuestoVersionId,
                                                        estado,
                                                        _sesion,
                                                        transaction
                                                );
                }
                catch
                {
                    ADB.Rollback(transaction);
                    throw;
                }

                if (presupuestoVersionNuevaId.HasValue)
                {
                    tr.Message = "Transacción finalizada correctamente.";
                    tr.State = TransactionState.Ok;

                    ADB.Commit(transaction);
                }
                else
                {
                    tr.Message = "Ocurrió un error, por favor comuníquese con el administrador.";
                    ADB.Rollback(transaction);
                }
            }
            catch (Exception e)
            {
                tr.Message = e.Message;
            }

            return tr;
        }


        /// <summary>
        /// Static so it can join a transaction the caller owns: it neither commits nor rolls back,
        /// leaving both to the caller. It returns the value from the insert, which callers treat as
        /// the new version id, or null.
        /// </summary>
        public static long? CrearInterna(
            long presupuestoId,
            long presupuestoVersionId,
            PresupuestoBl.EstadoPresupuesto presupuestoEstado,
            dynamic sesion,
            object tr
        )
        {
            long? presupuestoVersionNuevaId;

            try
            {
                // Copies the given version's row with VersionInterna raised by one and
                // VersionExterna kept, so internal 3 and external 2 become 4 and 2. State and user
                // come from the parameters and the listed totals are copied unchanged. Filtering
                // on both Id and ProPresupuestoId means a version id from another budget finds no
                // row to copy, and LIMIT 1 keeps the copy to one row.
                var strSelect =
                        "INSERT INTO pro_presupuestos_versiones " +
                        "(ProPresupuestoId,VersionInterna,VersionExterna,GenEstadoPresupuestoId,SubTotalAsociados,SubTotalInterno,TotalCostoInterno,SubTotalExterno,TotalCostoExterno,TotalCostoInternoConAsociado,RentabilidadNeta,TotalRentabilidadBruta,RentabilidadBruta,TotalRentabilidadNeta,TotalValoresComisionables,TotalValoresNoComisionables,TotalExcedenteAsociados,TotalCostosEjecucion,TotalComisionPresupuesto,TotalActividad,UtilidadComercial,TotalVolumen,TotalImpuestos,Factoring,AnticiposInteresesBancarios,TotalCostosFinancierosMasImpuestos,UtilidadFinal,GesUsuarioId) " +
                        "SELECT " +
                        "ProPresupuestoId,(VersionInterna + 1),VersionExterna,@EstadoPresupuestoId,SubTotalAsociados,SubTotalInterno,TotalCostoInterno,SubTotalExterno,TotalCostoExterno,TotalCostoInternoConAsociado,RentabilidadNeta,TotalRentabilidadBruta,RentabilidadBruta,TotalRentabilidadNeta,TotalValoresComisionables,TotalValoresNoComisionables,TotalExcedenteAsociados,TotalCostosEjecucion,TotalComisionPresupuesto,TotalActividad,UtilidadComercial,TotalVolumen,TotalImpuestos,Factoring,AnticiposInteresesBancarios,TotalCostosFinancierosMasImpuestos,UtilidadFinal,@UsuarioId " +
                        "FROM pro_presupuestos_versiones " +
                        "WHERE Id = @PresupuestoVersionId " +
                        "AND ProPresupuestoId = @PresupuestoId " +
                        "LIMIT 1";
                // sesion is dynamic, so sesion.Id is resolved at run time; a null session throws
                // here, before any write.
                object parameters = new { PresupuestoId = presupuestoId, PresupuestoVersionId = presupuestoVersionId, EstadoPresupuestoId = presupuestoEstado.GetHashCode(), UsuarioId = sesion.Id };

                presupuestoVersionNuevaId = ADB.Insert(strSelect, parameters, tr);
                // Only a non-null result continues to the item history and the budget update;
                // otherwise nothing more is written.
                if (presupuestoVersionNuevaId != null)
                {
                    // Items are found by the old version id and labelled with the new one, and
                    // this happens before the budget row is repointed.
                    PresupuestoVersionBl.GuardarHistoricoItems(
                        presupuestoId,
                        presupuestoVersionId,
                        (long)presupuestoVersionNuevaId,
                        sesion,
                        tr
                    );

                    // Points the budget at the new version and sets its state to the same value
                    // stored on the new version row, so both tables agree.
                    var strUpdate =
                        "UPDATE pro_presupuestos " +
                        "SET ProPresupuestoVersionId = @PresupuestoVersionNuevaId,GenEstadoPresupuestoId = @EstadoPresupuestoId " +
                        "WHERE Id = @PresupuestoId";
                    parameters = new { PresupuestoId = presupuestoId, PresupuestoVersionNuevaId = presupuestoVersionNuevaId, EstadoPresupuestoId = presupuestoEstado.GetHashCode() };
                    ADB.Update(strUpdate, parameters, tr);
                }
            }
            catch (Exception)
            {
                throw;
            }

            return presupuestoVersionNuevaId;
        }

        /// <summary>
        /// Mirrors the static internal method and differs only in which counter the copied row
        /// raises.
        /// </summary>
        public static long? CrearExterna(
            long presupuestoId,
            long presupuestoVersionId,
            PresupuestoBl.EstadoPresupuesto presupuestoEstado,
            dynamic sesion,
            object tr
        )
        {
            long? presupuestoVersionNuevaId;

            try
            {
                // Here VersionExterna is raised and VersionInterna kept, so internal 3 and
                // external 2 become 3 and 3.
                var strSelect =
                        "INSERT INTO pro_presupuestos_versiones " +
                        "(ProPresupuestoId,VersionInterna,VersionExterna,GenEstadoPresupuestoId,SubTotalAsociados,SubTotalInterno,TotalCostoInterno,SubTotalExterno,TotalCostoExterno,TotalCostoInternoConAsociado,RentabilidadNeta,TotalRentabilidadBruta,RentabilidadBruta,TotalRentabilidadNeta,TotalValoresComisionables,TotalValoresNoComisionables,TotalExcedenteAsociados,TotalCostosEjecucion,TotalComisionPresupuesto,TotalActividad,UtilidadComercial,TotalVolumen,TotalImpuestos,Factoring,AnticiposInteresesBancarios,TotalCostosFinancierosMasImpuestos,UtilidadFinal,GesUsuarioId) " +
                        "SELECT " +
                        "ProPresupuestoId,VersionInterna,(VersionExterna + 1),@EstadoPresupuestoId,SubTotalAsociados,SubTotalInterno,TotalCostoInterno,SubTotalExterno,TotalCostoExterno,TotalCostoInternoConAsociado,RentabilidadNeta,TotalRentabilidadBruta,RentabilidadBruta,TotalRentabilidadNeta,TotalValoresComisionables,TotalValoresNoComisionables,TotalExcedenteAsociados,TotalCostosEjecucion,TotalComisionPresupuesto,TotalActividad,UtilidadComercial,TotalVolumen,TotalImpuestos,Factoring,AnticiposInteresesBancarios,TotalCostosFinancierosMasImpuestos,UtilidadFinal,@UsuarioId " +
                        "FROM pro_presupuestos_versiones " +
                        "WHERE Id = @PresupuestoVersionId " +
                        "AND ProPresupuestoId = @PresupuestoId " +
                        "LIMIT 1";
                object parameters = new { PresupuestoId = presupuestoId, PresupuestoVersionId = presupuestoVersionId, EstadoPresupuestoId = presupuestoEstado.GetHashCode(), UsuarioId = sesion.Id };

                presupuestoVersionNuevaId = ADB.Insert(strSelect, parameters, tr);
                // Same order as the internal case: item history and item move first, then the
                // budget header.
                if (presupuestoVersionNuevaId != null)
                {
                    PresupuestoVersionBl.GuardarHistoricoItems(
                        presupuestoId,
                        presupuestoVersionId,
                        (long)presupuestoVersionNuevaId,
                        sesion,
                        tr
                    );

                    var strUpdate =
                        "UPDATE pro_presupuestos " +
                        "SET ProPresupuestoVersionId = @PresupuestoVersionNuevaId,GenEstadoPresupuestoId = @EstadoPresupuestoId " +
                        "WHERE Id = @PresupuestoId";
                    parameters = new { PresupuestoId = presupuestoId, PresupuestoVersionNuevaId = presupuestoVersionNuevaId, EstadoPresupuestoId = presupuestoEstado.GetHashCode() };
                    ADB.Update(strUpdate, parameters, tr);
                }
            }
            catch (Exception)
            {
                throw;
            }

            return presupuestoVersionNuevaId;
        }


        /// <summary>
        /// Keeps a history of the items when the version changes. The insert must run before the
        /// update: once the update has moved the items off the old version, the insert's filter
        /// would match none of them.
        /// </summary>
        public static void GuardarHistoricoItems(
            long presupuestoId,
            long presupuestoVersionId,
            long presupuestoVersionNuevaId,
            dynamic sesion,
            object tr
        )
        {
            try
            {
                // Copies only active items (Estado = 1) of the old version. Each history row keeps
                // the item's own Id in ProPresupuestoItemInicialId, takes the new version id, and
                // records the session user as modifier.
                var strInsert =
                        "INSERT INTO pro_presupuestos_items_historico " +
                        "(ProPresupuestoItemInicialId,Orden,ProPresupuestoId,ProPresupuestoVersionId,ProPresupuestoItemId,Comisionable,Mandato,ProPresupuestoOrdenProduccionId,ProPresupuestoOrdenCompraId,Grupo,Nombre,DescripcionInterna,GesProveedorId,Cantidad,Dias,ValorUnitarioInterno,SubTotalInterno,PorcentajeAnticipo,AcumuladoAnticipo,Volumen,CostoInterno,DescripcionExterna,ValorUnitarioExterno,SubTotalExterno,RentabilidadParcial,PorcentajeRentabilidadParcial,RentabilidadNeta,PorcentajeRentabilidadNeta,CantidadAsociados,SubTotalAsociados,TotalCostoAsociados,GesUsuarioModificaId) " +
                        "SELECT Id,Orden,ProPresupuestoId,@PresupuestoVersionNuevaId,ProPresupuestoItemId,Comisionable,Mandato,ProPresupuestoOrdenProduccionId,ProPresupuestoOrdenCompraId,Grupo,Nombre,DescripcionInterna,GesProveedorId,Cantidad,Dias,ValorUnitarioInterno,SubTotalInterno,PorcentajeAnticipo,AcumuladoAnticipo,Volumen,CostoInterno,DescripcionExterna,ValorUnitarioExterno,SubTotalExterno,RentabilidadParcial,PorcentajeRentabilidadParcial,RentabilidadNeta,PorcentajeRentabilidadNeta,CantidadAsociados,SubTotalAsociados,TotalCostoAsociados,@UsuarioId " +
                        "FROM pro_presupuestos_items " +
                        "WHERE ProPresupuestoVersionId = @PresupuestoVersionId AND ProPresupuestoId = @PresupuestoId AND Estado = 1 ";
                // The same old and new version ids are used by both statements, which keeps the
                // history copy and the move aligned on the same set of items.
                object parameters = new { PresupuestoId = presupuestoId, PresupuestoVersionId = presupuestoVersionId, PresupuestoVersionNuevaId = presupuestoVersionNuevaId, UsuarioId = sesion.Id };
                ADB.Insert(strInsert, parameters, tr);

                // Moves the same active items onto the new version, while items with any other
                // Estado stay linked to the old one. If the old version has no active items, both
                // statements touch no rows.
                var strUpdate = "UPDATE pro_presupuestos_items SET ProPresupuestoVersionId = @PresupuestoVersionNuevaId WHERE ProPresupuestoVersionId = @PresupuestoVersionId AND ProPresupuestoId = @PresupuestoId AND Estado = 1";
                parameters = new { PresupuestoId = presupuestoId, PresupuestoVersionId = presupuestoVersionId, PresupuestoVersionNuevaId = presupuestoVersionNuevaId };
                ADB.Update(strUpdate, parameters, tr);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
