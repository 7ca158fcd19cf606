/*
 * Cancels a purchase order linked to a budget, reporting the outcome through the returned
 * Transaction. The request is refused, with the reason in Message, when the linked budget is
 * closed, when the order is already cancelled, or when it is in any state other than registered.
 * Otherwise, a single database transaction marks the order cancelled and unlinks its budget items.
 * State is set to Ok only after that transaction commits.
 */
using System;
using DAL;
using PPE.Utils;
using BL.Gestion;

namespace BL.Produccion
{
    public partial class PresupuestoOrdenCompraBl
    {
        public Transaction Cancelar(dynamic model)
        {
            var info = new Transaction();
            try
            {
                var presupuesto = ConsultarPresupuestoId(model.OrdenCompraId);
                var estadoPresupuesto = PresupuestoBl.ConsultarEstadoPresupuestoId(presupuesto);
                if (estadoPresupuesto == PresupuestoBl.EstadoPresupuesto.Cerrado.GetHashCode())
                {
                    info.Message = "El presupuesto asociado a la Orden de Compra ya se encuentra Cerrado.";
                    return info;
                }

                var estadoOrdenCompra = ConsultarEstadoOrdenCompra(model.OrdenCompraId);
                if (estadoOrdenCompra == EstadoPresupuestoOrdenCompra.Cancelada.GetHashCode())
                {
                    info.Message = "La Orden de Compra ya se encuentra Cancelada.";
                    return info;
                }

                // Only a registered order gets past this check. Any other state stops here.
                if (estadoOrdenCompra != EstadoPresupuestoOrdenCompra.Registrada.GetHashCode())
                {
                    info.Message = "La Orden de Compra no se puede cancelar en este estado.";
                    return info;
                }

                var trans = ADB.GetTransaction();
                try
                {
                    // Records the cancellation observations, the database's current time and the
                    // session user alongside the new state.
                    const string sql1 = "UPDATE pro_presupuestos_ordenes_compras SET GenPresupuestoOrdenCompraEstadoId = @OrdenCompraEstadoId,ObservacionesCancelacion = @ObservacionesCancelacion,FechaHoraCancelacion = NOW(),GesUsuarioCancelacionId = @UsuarioId WHERE Id = @OrdenCompraId";
                    ADB.Update(sql1, new
                    {
                        OrdenCompraEstadoId = EstadoPresupuestoOrdenCompra.Cancelada.GetHashCode(),
                        model.ObservacionesCancelacion,
                        model.OrdenCompraId,
                        UsuarioId = _sesion.Id
                    }, trans);

                    // Clears the order reference only on item rows whose Estado is 1. Other item
                    // rows keep pointing to the cancelled order.
                    const string sql2 = "UPDATE pro_presupuestos_items SET ProPresupuestoOrdenCompraId = NULL WHERE ProPresupuestoOrdenCompraId = @OrdenCompraId AND Estado = 1";
                    ADB.Update(sql2, new
                    {
                        model.OrdenCompraId
                    }, trans);

                    ADB.Commit(trans);

                    info.Message = "Transacción finalizada correctamente.";
                    info.State = TransactionState.Ok;
                }
                catch (Exception)
                {
                    // Rolling back undoes the order update if the item update fails, so the order
                    // is never left cancelled while its items stay linked. Rethrowing passes the
                    // error to the outer handler.
                    ADB.Rollback(trans);
                    throw;
                }
            }
            catch (Exception e)
            {
                // Failures from the lookup queries also end up here, as the exception message,
                // without State being set to Ok.
                info.Message = e.Message;
            }

            return info;
        }
    }
}
