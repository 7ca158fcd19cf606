/*
 * Adds and removes budget items while keeping the Orden sequence of the active items in the
 * budget's latest version free of gaps. Crear and Eliminar follow the same path. Each checks that
 * the budget is in one of six editable states, refuses if it is blocked, looks up the latest
 * version, runs item-level checks, and then does its writes inside one ADB transaction. Every
 * refusal or error comes back as a Transaction with only Message set, and State becomes Ok only
 * after a commit. Crear places a new item right after a selected one or at the end. Eliminar
 * deactivates an item, closes its place in the order and recomputes the budget total.
 */
using System;
using DAL;
using PPE.Utils;

namespace BL.Produccion
{
    public partial class PresupuestoItemBl
    {

        /// <summary>
        /// Inserts a new item into the latest version of the budget and returns the ADB.Insert
        /// result in tran.Result. Passing null for itemSeleccionadoId appends the item at the end.
        /// </summary>
        public Transaction Crear(long presupuestoId,
                                 long? itemSeleccionadoId)
        {
            var tran = new Transaction();

            try
            {
                var estadoPresupuestoId = PresupuestoBl.ConsultarEstadoPresupuestoId( presupuestoId);

                // Editing is allowed only when the budget state matches one of these six enum
                // values, each compared through GetHashCode against the stored state id. Any other
                // state stops here before anything is written.
                if (estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.InicialsinAprobar.GetHashCode() &&
                    estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.AprobadoPorCliente.GetHashCode() &&
                    estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.EnOrdenacion.GetHashCode() &&
                    estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.CotizacionSinAprobar.GetHashCode() &&
                    estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.EdicionTotal.GetHashCode() &&
                    estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.CotizacionAprobada.GetHashCode())
                {
                    tran.Message = "No se puede adicionar ítems en este estado del presupuesto";
                    return tran;
                }

                //VALIDAR SI EL PTO. ESTÁ  BLOQUEADO
                var bloqueado = PresupuestoBl.ConsultarBloqueoPresupuestoId(presupuestoId);
                // A value of 1 means the budget is blocked. Any other value lets the method
                // continue.
                if (bloqueado == 1)
                {
                    tran.Message = "No se puede editar el presupuesto ya que esta bloqueado";
                    return tran;
                }

                //trae la última versión
                var versionPresupuestoId = PresupuestoBl.ConsultarVersionPresupuestoId(presupuestoId);

                int orden;

                // The selected item must belong to this budget and version and must be active.
                // Otherwise its Orden would not belong to the sequence that is shifted below.
                if (itemSeleccionadoId.HasValue)
                {
                    if (!ValidarItemPerteneceAPresupuesto(itemSeleccionadoId.Value,
                                                          presupuestoId,
                                                          versionPresupuestoId))
                    {
                        tran.Message = "Ocurrió un error, por favor recargue el presupuesto.";
                        return tran;
                    }

                    if (!ConsultarEstadoItem(itemSeleccionadoId.Value))
                    {
                        tran.Message = "El ítem seleccionado no se encuentra activo, por favor recargue el presupuesto.";
                        return tran;
                    }

                    // The new item goes right after the selected one, so its Orden is the selected
                    // Orden plus one, added below.
                    orden = ConsultarOrden(itemSeleccionadoId.Value);
                }
                else
                {
                    // With no selection the item is appended. The current highest Orden plus one
                    // makes it last.
                    orden = ConsultarMaximoOrdenDeItemPorPresupuesto(presupuestoId,
                                                                     versionPresupuestoId);
                }

                //Incrementando el orden en 1
                orden = orden + 1;



                // Both the shift of the following items and the insert run in one transaction, so
                // a failed insert cannot leave a gap or a duplicated Orden.
                var transaccion = ADB.GetTransaction();

                try
                {
                    // Opening a slot is needed only when inserting between items. For example, if
                    // the selected item has Orden 3, the new Orden is 4. Active items with Orden 4
                    // and 5 move to 5 and 6, and the new row takes 4.
                    if (itemSeleccionadoId != null)
                    {
                        var sqlUpdate =
                            "UPDATE pro_presupuestos_items " +
                            "SET Orden = (Orden + 1) " +
                            "WHERE ProPresupuestoId = @PresupuestoId " +
                            "AND ProPresupuestoVersionId = @PresupuestoVersionId " +
                            "AND Estado = 1 " +
                            "AND Orden >= @Orden";

                        var parametrosUpdate = new
                        {
                            PresupuestoId = presupuestoId,
                            PresupuestoVersionId = versionPresupuestoId,
                            Orden = orden,
                            UsuarioId = _sesion.Id
                        };

                        ADB.Update(sqlUpdate, parametrosUpdate, transaccion);
                    }

                    var sql = "INSERT INTO pro_presupuestos_items " +
                              "(ProPresupuestoId,ProPresupuestoVersionId,Grupo," +
                              "Nombre,DescripcionInterna,DescripcionExterna,Orden,GesUsuarioId) " +
                              "VALUES " +
                              "(@PresupuestoId,@PresupuestoVersionId,@Grupo," +
                              "@Nombre,@DescripcionInterna,@DescripcionExterna,@Orden,@UsuarioId)";

                    var parametros = new
                    {
                        PresupuestoId = presupuestoId,
                        PresupuestoVersionId = versionPresupuestoId,
                        Grupo = "",
                        Nombre = "",
                        DescripcionInterna = "",
                        DescripcionExterna = "",
                        Orden = orden,
                        UsuarioId = _sesion.Id
                    };

                    // The insert uses the same version id and Orden as the shift, so the new row
                    // fills exactly the slot that was just opened.
                    var resultado = ADB.Insert(sql,
                                               parametros,
                                               transaccion);
                    ADB.Commit(transaccion);

                    tran.Result = resultado;
                    tran.Message = "Trasacción finalizada correctamente.";
                    tran.State = TransactionState.Ok;


                }
                catch (Exception)
                {
                    // Rolling back undoes the Orden shift. Rethrowing hands the error to the outer
                    // catch, which turns it into the returned message.
                    ADB.Rollback(transaccion);
                    throw;
                }

            }
            catch (Exception ex)
            {
                // Errors from the lookups and validations, or rethrown after a rollback, end here.
                // Only their message is kept, and State is not set to Ok.
                tran.Message = ex.Message;
            }

            return tran;
        }

        /// <summary>
        /// Removes an item from the budget's latest version by marking it inactive and renumbering
        /// the items after it. The budget total is then recalculated.
        /// </summary>
        public Transaction Eliminar(long itemId,
                                    long presupuestoId)
        {
            var tran = new Transaction();

            try
            {
                var estadoPresupuestoId = PresupuestoBl.ConsultarEstadoPresupuestoId(presupuestoId);

                if (estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.InicialsinAprobar.GetHashCode() &&
                    estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.AprobadoPorCliente.GetHashCode() &&
                    estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.EnOrdenacion.GetHashCode() &&
                    estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.CotizacionSinAprobar.GetHashCode() &&
                    estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.EdicionTotal.GetHashCode() &&
                    estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.CotizacionAprobada.GetHashCode())
                {
                    tran.Message = "No se puede eliminar ítems en este estado del presupuesto";
                    return tran;
                }

                //VALIDAR SI EL PTO. ESTÁ  BLOQUEADO
                var bloqueado = PresupuestoBl.ConsultarBloqueoPresupuestoId(presupuestoId);
                if (bloqueado == 1)
                {
                    tran.Message = "No se puede editar el presupuesto ya que esta bloqueado";
                    return tran;
                }

                //trae la última versión
                var versionPresupuestoId = PresupuestoBl.ConsultarVersionPresupuestoId(presupuestoId);

                // The item must still be active and must belong to this budget and version before
                // its dependencies are checked.
                if (!ConsultarEstadoItem(itemId))
                {
                    tran.Message = "El ítem seleccionado no se encuentra activo, por favor recargue el presupuesto.";
                    return tran;
                }

                if (!ValidarItemPerteneceAPresupuesto(itemId,
                                                      presupuestoId,
                                                      versionPresupuestoId))
                {
                    tran.Message = "Ocurrió un error, por favor recargue el presupuesto.";
                    return tran;
                }

                // An item is kept if it is linked to a production order or a purchase order, has
                // advances, or has associated records with advances. Each case returns its own
                // message, and the checks run in this order.
                if (ValidarItemTieneAsociadaOrdenProduccion(itemId))
                {
                    tran.Message = "El ítem tiene una orden de producción asociada.";
                    return tran;
                }

                if (ValidarItemTieneAsociadaOrdenCompra(itemId))
                {
                    tran.Message = "El ítem tiene una orden de compra asociada.";
                    return tran;
                }

                if (ValidarItemConAnticipo(itemId))
                {
                    tran.Message = "El ítem tiene anticipo(s) asociado(s).";
                    return tran;
                }

                if (ValidarAsociadosConAnticipo(itemId))
                {
                    tran.Message = "El ítem tiene asociados con anticipo(s) asociado(s).";
                    return tran;
                }

                // The Orden is read before the transaction starts. The shift below closes the slot
                // this value marks.
                var orden = ConsultarOrden(itemId);

                var transaccion = ADB.GetTransaction();

                try
                {
                    // Only active items after the removed one move up by one. For example,
                    // removing Orden 3 from items 1 to 5 turns 4 and 5 into 3 and 4. The removed
                    // row keeps its old Orden.
                    var sqlUpdate =
                        "UPDATE pro_presupuestos_items " +
                        "SET Orden = (Orden - 1) " +
                        "WHERE ProPresupuestoId = @PresupuestoId " +
                        "AND ProPresupuestoVersionId = @PresupuestoVersionId " +
                        "AND Estado = 1 " +
                        "AND Orden > @Orden ";

                    var parametrosUpdate = new
                    {
                        PresupuestoId = presupuestoId,
                        PresupuestoVersionId = versionPresupuestoId,
                        Orden = orden,
                    };

                    ADB.Update(sqlUpdate, parametrosUpdate, transaccion);

                    // The row is not physically deleted. Setting Estado to 0 removes it from every
                    // query above that filters on Estado = 1.
                    var sqlDelete =
                        "UPDATE pro_presupuestos_items SET Estado = 0 WHERE Id = @ItemId";

                    var parametrosDelete = new
                    {
                        ItemId = itemId
                    };

                    ADB.Update(sqlDelete,
                               parametrosDelete,
                               transaccion);

                    ADB.Commit(transaccion);

                    // The total for this version is recalculated only after the renumbering and
                    // deactivation have been committed.
                    PresupuestoBl.CalcularTotal(presupuestoId, versionPresupuestoId);

                    tran.Message = "Transacción finalizada correctamente";
                    tran.State = TransactionState.Ok;
                }
                catch (Exception)
                {
                    // The rollback undoes both the renumbering and the deactivation together. The
                    // rethrown error reaches the outer catch.
                    ADB.Rollback(transaccion);
                    throw;
                }

            }
            catch (Exception ex)
            {
                tran.Message = ex.Message;
            }

            return tran; 
        }
    }
}
