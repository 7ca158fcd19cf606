/*
 * Updates a purchase order's delivery, filing and validity dates and its observation, but only if
 * its budget is not closed and the order is still in the registered state. It finds the order's
 * budget with ConsultarPresupuestoId, reads states through PresupuestoBl and
 * ConsultarEstadoOrdenCompra, then runs one UPDATE inside a database transaction. The transaction
 * is committed on success, or rolled back and the error rethrown. Any exception ends in the outer
 * catch, which copies its message into the returned Transaction.
 */
using System;
using DAL;
using PPE.Utils;
using BL.General;
using BL.Gestion;

namespace BL.Produccion
{
    public partial class PresupuestoOrdenCompraBl
    {

        /// <summary>
        /// Editar Orden de compra
        /// </summary>
        /// <param name="model"> datos</param>
        public Transaction Editar(dynamic model)
        {
            // State is set to Ok only after the commit; early returns and failures fill in just
            // the Message, so callers should check State.
            var transaccion = new Transaction();
            try
            {
                //Validar si el presupuesto no esta cerrado y la orden de compra no esta cancelada.
                var presupuesto = ConsultarPresupuestoId(model.OrdenCompraId);
                var estadoPresupuesto = PresupuestoBl.ConsultarEstadoPresupuestoId(presupuesto);
                // Stored states are integers, compared with each enum member's hash code, which
                // for an int-based enum equals its numeric value.
                if (estadoPresupuesto == PresupuestoBl.EstadoPresupuesto.Cerrado.GetHashCode())
                {
                    transaccion.Message = "El presupuesto asociado a la Orden de Compra ya se encuentra Cerrado.";
                    return transaccion;
                }
                var estadoOrdenCompra = ConsultarEstadoOrdenCompra(model.OrdenCompraId);
                if (estadoOrdenCompra == EstadoPresupuestoOrdenCompra.Cancelada.GetHashCode())
                {
                    transaccion.Message = "La Orden de Compra ya se encuentra Cancelada.";
                    return transaccion;
                }
                // Only Registrada gets past this check; any state other than Cancelada is rejected
                // here.
                if (estadoOrdenCompra != EstadoPresupuestoOrdenCompra.Registrada.GetHashCode())
                {
                    transaccion.Message = "La Orden de Compra no se puede cancelar en este estado.";
                    return transaccion;
                }


                // The transaction is opened only after every check passes, so the early returns
                // leave nothing open.
                Object transaction = ADB.GetTransaction();
                try
                {
                    // The four date fields must arrive as day/month/year strings, because
                    // STR_TO_DATE parses them with the '%d/%m/%Y' pattern.
                    const string query = "UPDATE " +
                                         "pro_presupuestos_ordenes_compras " +
                                         "SET " +
                                         "FechaEntrega = STR_TO_DATE(@FechaEntrega, '%d/%m/%Y')," +
                                         "FechaRadicacion = STR_TO_DATE(@FechaRadicacion, '%d/%m/%Y')," +
                                         "FechaVigenciaInicial = STR_TO_DATE(@FechaVigenciaInicial, '%d/%m/%Y'),"+
                                         "FechaVigenciaFinal = STR_TO_DATE(@FechaVigenciaFinal, '%d/%m/%Y'),"+
                                         "Observacion = @Observacion " +
                                         "WHERE Id = @OrdenCompraId ";

                    var parametros = new
                    {
                        @OrdenCompraId = model.OrdenCompraId,
                        @FechaEntrega = model.FechaEntrega,
                        @FechaRadicacion = model.FechaRadicacion,
                        @FechaVigenciaInicial = model.FechaVigenciaInicial,
                        @FechaVigenciaFinal = model.FechaVigenciaFinal,
                        @Observacion = model.Observacion,
                        @UsuarioId = _sesion.Id
                    };
                    ADB.Update(query, parametros, transaction);

                    ADB.Commit(transaction);
                    transaccion.Message = "Transacción finalizada correctamente.";
                    transaccion.State = TransactionState.Ok;
                }
                catch (Exception)
                {
                    // Rolling back and then rethrowing lets the outer catch report the same error
                    // text.
                    ADB.Rollback(transaction);

                    throw;
                }
            
            }
            catch (Exception ex)
            {
                // This also catches failures from the state lookups, which run outside the
                // database transaction.
                transaccion.Message = ex.Message;
            }
            return transaccion;
        }
    }
}
