/*
 * Creates a purchase order from a production order. It first checks the state of the production
 * order's budget and then the state of the production order itself. If both pass, one database
 * transaction copies the production order row into a new purchase order, points the production
 * order's active items at it, and marks the production order as transferred. Failed checks and
 * exceptions come back as a message in the returned transaction object instead of being thrown;
 * only the success path sets State and Result.
 */
using System;

using DAL;
using BL.General;
using MySql.Data.MySqlClient;
using System.Transactions;

namespace BL.Produccion
{
    public partial class PresupuestoOrdenCompraBl
    {
        #region Generar Orden Compra

        /// <summary>
        /// The dynamic model must expose OrdenProduccionId. The method resolves the owning budget
        /// from that id before any database writes.
        /// </summary>
        public PPE.Utils.Transaction CrearApartirOrdenProduccion(dynamic model) 
        {
            var tr = new PPE.Utils.Transaction();

            try
            {
                var presupuestoId = PresupuestoOrdenProduccionBl.ConsultarPresupuestoId(model.OrdenProduccionId);
                var estadoPresupuesto = PresupuestoBl.ConsultarEstadoPresupuestoId(presupuestoId) as dynamic;

                // Purchase orders are allowed only while the budget is approved by the client, in
                // ordering, invoiced, partially invoiced, paid or partially paid. Enum GetHashCode
                // yields the underlying integer, which is what the stored state id is compared
                // with.
                if (estadoPresupuesto != PresupuestoBl.EstadoPresupuesto.AprobadoPorCliente.GetHashCode() &&
                    estadoPresupuesto != PresupuestoBl.EstadoPresupuesto.EnOrdenacion.GetHashCode() &&
                    estadoPresupuesto != PresupuestoBl.EstadoPresupuesto.Facturado.GetHashCode() &&
                    estadoPresupuesto != PresupuestoBl.EstadoPresupuesto.ParcialmenteFacturado.GetHashCode() &&
                    estadoPresupuesto != PresupuestoBl.EstadoPresupuesto.Pagado.GetHashCode() && 
                    estadoPresupuesto != PresupuestoBl.EstadoPresupuesto.PagadoParcialmente.GetHashCode()
                    )
                {

                    tr.Message = "No se puede generar Ordenes de Compra en este estado del Presupuesto";

                    return tr;
                }

                var estadoId = PresupuestoOrdenProduccionBl.ConsultarEstadoId(model.OrdenProduccionId);

                if (estadoId == PresupuestoOrdenProduccionBl.EstadoPresupuestoOrdenProduccion.Cancelada.GetHashCode())
                {
                    tr.Message = "La Orden de Producción se encuentra cancelada.";

                    return tr;
                }

                // Step 94 sets this same state, so this check keeps a second purchase order from
                // being generated for a production order already converted.
                if (estadoId == PresupuestoOrdenProduccionBl.EstadoPresupuestoOrdenProduccion.Trasladada.GetHashCode())
                {
                    tr.Message = "La Orden de Producción se encuentra trasladada.";

                    return tr;
                }

                // The insert and both updates run on this one transaction, so they commit or roll
                // back together.
                var _tr = ADB.GetTransaction();

                try
                {
                    // INSERT ... SELECT copies supplier, dates, payment terms, place, notes and
                    // totals from the production order row. It sets the new order to Registrada,
                    // the session user, the current time and a link back to the production order.
                    var query = @"INSERT INTO pro_presupuestos_ordenes_compras (ProPresupuestoId,ProPresupuestoVersionId,GenPresupuestoOrdenCompraEstadoId,GesProveedorId,FechaEntrega,FechaRadicacion,FechaVigenciaInicial,FechaVigenciaFinal,GenOrdenFormaPagoId,LugarEntrega,Observacion,NotaLegal,TotalVolumen,SubTotal,TotalImpuestos,Total,GesUsuarioId,FechaHoraCreacion,ProPresupuestoOrdenProduccionId) SELECT ProPresupuestoId,ProPresupuestoVersionId,@OrdenCompraEstadoId,GesProveedorId,FechaEntrega,FechaRadicacion,FechaVigenciaInicial,FechaVigenciaFinal,GenOrdenFormaPagoId,LugarEntrega,Observacion,NotaLegal,TotalVolumen,SubTotal,TotalImpuestos,Total,@UsuarioId,NOW(),@OrdenProduccionId FROM pro_presupuestos_ordenes_produccion WHERE Id = @OrdenProduccionId LIMIT 1";

                    var objeto = new
                    {
                        OrdenProduccionId = (model.OrdenProduccionId as dynamic),
                        UsuarioId = ((this._sesion.Id) as dynamic),
                        OrdenCompraEstadoId = PresupuestoOrdenCompraBl.EstadoPresupuestoOrdenCompra.Registrada.GetHashCode(),
                    };

                    var id = ADB.Insert(query, objeto, _tr);

                    // A null id from the insert is treated as failure: the transaction is rolled
                    // back before returning, so no partial purchase order remains.
                    if (id == null)
                    {
                        ADB.Rollback(_tr);
                        tr.Message = "Ocurrio un error, por favor comuniquese con el administrador.";
                        return tr;
                    }

                    // Only this production order's items with Estado = 1 are reassigned to the new
                    // purchase order.
                    var query2 = @"UPDATE pro_presupuestos_items SET ProPresupuestoOrdenCompraId = @OrdenCompraId WHERE ProPresupuestoOrdenProduccionId = @OrdenProduccionId AND Estado = 1";

                    var objeto2 = new 
                    {
                        OrdenCompraId = id,
                        OrdenProduccionId = (model.OrdenProduccionId as dynamic),
                    };

                    ADB.Update(query2, objeto2, _tr);

                    var query3 = @"UPDATE pro_presupuestos_ordenes_produccion SET GenPresupuestoOrdenProduccionEstadoId = @EstadoId WHERE Id = @OrdenProduccionId AND Estado = 1";

                    var objeto3 = new
                    {
                        OrdenProduccionId = (model.OrdenProduccionId as dynamic),
                        EstadoId = PresupuestoOrdenProduccionBl.EstadoPresupuestoOrdenProduccion.Trasladada.GetHashCode(),
                    };

                    ADB.Update(query3, objeto3, _tr);

                    ADB.Commit(_tr);

                    tr.Message = string.Format("Transacción finalizada correctamente - Orden de Compra # {0}", id);
                    tr.State = PPE.Utils.TransactionState.CommittedSuccess;
                    tr.Result = id;
                }
                catch (Exception)
                {
                    // The transaction is rolled back before rethrowing. The outer catch then turns
                    // the exception into the returned Message.
                    ADB.Rollback(_tr);
                    throw;
                }
            }
            catch (Exception ex)
            {
                // This also catches failures in the state lookups made before the database
                // transaction was opened.
                tr.Message = ex.Message;
            }

            return tr;
        }

        #endregion
    }
}
