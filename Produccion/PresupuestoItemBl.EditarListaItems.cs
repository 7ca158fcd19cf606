/*
 * Edits a list of budget items in one pass. It first checks that the budget's state allows editing
 * and that the budget is not locked. Inside one database transaction, each item must be active and
 * belong to the budget's current version. Unless the budget is in full-edit state, the item must
 * also have no production order, purchase order or advances, and neither may its associates.
 * Passing items get their row and partial figures rewritten and their internal and external taxes
 * replaced. After the commit, a second pass stores each item's tax totals and net profitability,
 * then the budget total is recalculated.
 */
using System;
using System.Collections.Generic;
using PPE.Utils;
using DAL;
using BL.Gestion;
using MySql.Data.MySqlClient;

namespace BL.Produccion
{
    public partial class PresupuestoItemBl
    {
        /// <summary>
        /// Items are read through dynamic, so T must expose Id, Cantidad, Dias, the unit values,
        /// Volumen, the text fields, ProveedorId and both tax lists. A missing member throws at
        /// runtime, and the outer catch turns that into the returned Message.
        /// </summary>
        public Transaction EditarListaItems<T>(long presupuestoId, List<T> listaItems)
        {
            // State is only set to Ok at the very end, so every early return carries just a
            // Message.
            var transaction = new Transaction();
            try
            {
                var estado = PresupuestoBl.ConsultarEstadoPresupuestoId(presupuestoId);
                // Any state outside this list stops the call before any database write.
                if (estado != PresupuestoBl.EstadoPresupuesto.InicialsinAprobar.GetHashCode() &&
                    estado != PresupuestoBl.EstadoPresupuesto.AprobadoPorCliente.GetHashCode() &&
                    estado != PresupuestoBl.EstadoPresupuesto.EnOrdenacion.GetHashCode() &&
                    estado != PresupuestoBl.EstadoPresupuesto.CotizacionSinAprobar.GetHashCode() &&
                    estado != PresupuestoBl.EstadoPresupuesto.CotizacionAprobada.GetHashCode() &&
                    estado != PresupuestoBl.EstadoPresupuesto.Facturado.GetHashCode() &&
                    estado != PresupuestoBl.EstadoPresupuesto.ParcialmenteFacturado.GetHashCode() &&
                    estado != PresupuestoBl.EstadoPresupuesto.Pagado.GetHashCode() &&
                    estado != PresupuestoBl.EstadoPresupuesto.EdicionTotal.GetHashCode() &&
                    estado != PresupuestoBl.EstadoPresupuesto.PagadoParcialmente.GetHashCode()
                    )
                {
                    transaction.Message = "No se puede eliminar ítems en este estado del presupuesto";
                    return transaction;
                }

                // A lock flag of 1 blocks editing even when the state allows it.
                var bloqueado = PresupuestoBl.ConsultarBloqueoPresupuestoId(presupuestoId);
                if (bloqueado == 1)
                {
                    transaction.Message = "No se puede editar el presupuesto ya que esta bloqueado";
                    return transaction;
                }

                // The version id is needed both to confirm that each item belongs to this budget
                // and for the final total recalculation.
                var presupuestoVersionId = PresupuestoBl.ConsultarVersionPresupuestoId(presupuestoId);

                // The item updates and tax replacements of the first loop share this transaction.
                // A failure on any item therefore also undoes the items already processed in this
                // call.
                var tr = ADB.GetTransaction();
                try
                {
                    foreach (dynamic item in listaItems)
                    {
                        var itemGeneralId = (long)item.Id;
                        // The item's order number is fetched first so that every rejection message
                        // can name the item as the user sees it.
                        var orden = ConsultarOrden(itemGeneralId);

                        // Every rejection below rolls back and returns at once, so the edit is
                        // all-or-nothing.
                        if (!ConsultarEstadoItem(itemGeneralId))
                        {
                            transaction.Message = string.Format("El ítem {0} no se encuentra activo, por favor recargue el presupuesto.", orden);
                            ADB.Rollback(tr);
                            return transaction;
                        }

                        if (!ValidarItemPerteneceAPresupuesto(itemGeneralId, presupuestoId, presupuestoVersionId))
                        {
                            transaction.Message = "Ocurrió un error, por favor recargue el presupuesto.";
                            ADB.Rollback(tr);
                            return transaction;
                        }

                        // In full-edit state the four downstream-document checks are skipped, and
                        // items tied to orders or advances can still be changed.
                        if (estado != PresupuestoBl.EstadoPresupuesto.EdicionTotal.GetHashCode())
                        {
                            if (ValidarItemTieneAsociadaOrdenProduccion(itemGeneralId))
                            {
                                transaction.Message = string.Format("El ítem {0} tiene una orden de producción asociada.", orden);
                                ADB.Rollback(tr);
                                return transaction;
                            }

                            if (ValidarItemTieneAsociadaOrdenCompra(itemGeneralId))
                            {
                                transaction.Message = string.Format("El ítem {0} tiene una orden de compra asociada.", orden);
                                ADB.Rollback(tr);
                                return transaction;
                            }

                            if (ValidarItemConAnticipo(itemGeneralId))
                            {
                                transaction.Message = string.Format("El ítem {0} tiene anticipo(s) asociado(s).", orden);
                                ADB.Rollback(tr);
                                return transaction;
                            }

                            if (ValidarAsociadosConAnticipo(itemGeneralId))
                            {
                                transaction.Message = string.Format("Los asociados del ítem {0} tiene anticipo(s) asociado(s).", orden);
                                ADB.Rollback(tr);
                                return transaction;
                            }
                        }

                        // Example: Cantidad 2, Dias 3, ValorUnitarioInterno 100 gives
                        // subTotalInterno 600. If the volume factor comes out as 0.1, totalVolumen
                        // is 60 and costoInterno is 540. With ValorUnitarioExterno 150,
                        // subTotalExterno is 900 and rentabilidadParcial is 360.
                        var subTotalInterno = item.Cantidad*item.Dias*item.ValorUnitarioInterno;
                        var volumen = Convert.ToDecimal(item.Volumen/100);
                        var totalVolumen = subTotalInterno*volumen;
                        var costoInterno = subTotalInterno - totalVolumen;
                        var subTotalExterno = item.Cantidad*item.Dias*item.ValorUnitarioExterno;
                        var rentabilidadParcial = subTotalExterno - costoInterno;

                        // The zero check avoids dividing by zero for items with no external value.
                        // In the example, 360/900*100 gives 40.
                        var porcentajeRentabilidadParcial = subTotalExterno == 0 ? 0 : rentabilidadParcial/subTotalExterno*100;

                        // The update overwrites every editable field along with the stored partial
                        // figures. Null text fields are written as empty strings.
                        const string queryUpdate = "UPDATE pro_presupuestos_items SET Grupo = @Grupo,Nombre = @Nombre,DescripcionInterna = @DescripcionInterna,GesProveedorId = @ProveedorId,Dias = @Dias,Cantidad = @Cantidad,ValorUnitarioInterno = @ValorUnitarioInterno,Volumen = @Volumen,TotalVolumen = @TotalVolumen,DescripcionExterna = @DescripcionExterna,ValorUnitarioExterno = @ValorUnitarioExterno,SubTotalInterno = @SubTotalInterno,CostoInterno = @CostoInterno,SubTotalExterno = @SubTotalExterno,RentabilidadParcial = @RentabilidadParcial,PorcentajeRentabilidadParcial = @PorcentajeRentabilidadParcial WHERE Id = @ItemId ";

                        ADB.Update(queryUpdate, new
                        {
                            ItemId = itemGeneralId,
                            Grupo = item.Grupo ?? "",
                            Nombre = item.Nombre ?? "",
                            DescripcionInterna = item.DescripcionInterna ?? "",
                            ProveedorId = item.ProveedorId,
                            Dias = item.Dias,
                            Cantidad = item.Cantidad,
                            ValorUnitarioInterno = item.ValorUnitarioInterno,
                            Volumen = item.Volumen,
                            TotalVolumen = totalVolumen,
                            DescripcionExterna = item.DescripcionExterna ?? "",
                            ValorUnitarioExterno = item.ValorUnitarioExterno,
                            SubTotalInterno = subTotalInterno,
                            CostoInterno = costoInterno,
                            SubTotalExterno = subTotalExterno,
                            RentabilidadParcial = rentabilidadParcial,
                            PorcentajeRentabilidadParcial = porcentajeRentabilidadParcial
                        }, tr);

                        // Impuestos internos

                        //Eliminar impuestos internos anteriores
                        PresupuestoItemImpuestoBl.EliminarInternos(itemGeneralId, tr);

                        // Insertar impuestos internos
                        if (item.ImpuestosInterno != null && item.ImpuestosInterno.Count > 0)
                        {
                            // The previous internal taxes were deleted just above, so the stored
                            // set ends up matching the incoming list exactly. Each tax is created
                            // with subTotalInterno as its base and the session user's id.
                            foreach (var impuesto in item.ImpuestosInterno)
                            {
                                PresupuestoItemImpuestoBl.CrearInterno(itemGeneralId, impuesto, subTotalInterno, tr, _sesion.Id);
                            }
                        }

                        // Impuestos externos

                        //Eliminar impuestos externos anteriores
                        PresupuestoItemImpuestoBl.EliminarExternos(itemGeneralId, tr);

                        // This repeats the internal pattern for external taxes, using
                        // subTotalExterno as their base.
                        if (item.ImpuestosExterno != null && item.ImpuestosExterno.Count > 0)
                        {
                            foreach (var impuesto in item.ImpuestosExterno)
                            {
                                PresupuestoItemImpuestoBl.CrearExterno(itemGeneralId, impuesto, subTotalExterno, tr, _sesion.Id);
                            }
                        }
                    }

                    // The commit happens before the totals pass so that the tax sums below read
                    // the taxes just written.
                    ADB.Commit(tr);

                    //Calcular totales impuestos externos items e internos items
                    foreach (dynamic item in listaItems)
                    {
                        // The first loop's figures are out of scope here, so they are recomputed.
                        // This must stay in step with the formulas of the first loop.
                        var itemGeneralId = (long) item.Id;

                        var subTotalInterno = item.Cantidad*item.Dias*item.ValorUnitarioInterno;
                        var volumen = Convert.ToDecimal(item.Volumen/100);
                        var totalVolumen = subTotalInterno*volumen;
                        var costoInterno = subTotalInterno - totalVolumen;
                        var subTotalExterno = item.Cantidad*item.Dias*item.ValorUnitarioExterno;

                        // Actualiza los totales de los impuestos internos y externos
                        var totalImpuestosInternos = PresupuestoItemImpuestoBl.CalcularTotalImpuestosInternos(itemGeneralId);
                        // Example: with subTotalExterno 900, external taxes of 100 and
                        // costoInterno 540, costoExterno is 1000. That gives rentabilidadNeta 460
                        // and a net percentage of 46.
                        var totalImpuestosExternos = PresupuestoItemImpuestoBl.CalcularTotalImpuestosExternos(itemGeneralId);
                        
                        // Only external taxes feed the net figures. The internal tax total is
                        // stored but does not enter this calculation.
                        var costoExterno = subTotalExterno + totalImpuestosExternos;
                        var rentabilidadNeta = costoExterno - costoInterno;
                        var porcentajeRentabilidadNeta = costoExterno == 0 ? 0 : rentabilidadNeta/costoExterno*100;

                        const string queryUpdateImpuestos = "UPDATE pro_presupuestos_items SET TotalImpuestosInternos = @TotalImpuestosInternos,TotalImpuestosExternos = @TotalImpuestosExternos,CostoExterno = @CostoExterno,RentabilidadNeta = @RentabilidadNeta,PorcentajeRentabilidadNeta = @porcentajeRentabilidadNeta WHERE Id = @ItemId ";

                        // This update receives no transaction handle and runs after the commit, so
                        // each item's totals are written on their own.
                        ADB.Update(queryUpdateImpuestos, new
                        {
                            ItemId = itemGeneralId,
                            TotalImpuestosInternos = totalImpuestosInternos,
                            TotalImpuestosExternos = totalImpuestosExternos,
                            CostoExterno = costoExterno,
                            RentabilidadNeta = rentabilidadNeta,
                            porcentajeRentabilidadNeta = porcentajeRentabilidadNeta
                        });
                    }

                    //Calcular total del presupuesto
                    PresupuestoBl.CalcularTotal(presupuestoId, presupuestoVersionId);

                    // This point is reached only after every item is saved and the budget total
                    // has been recalculated.
                    transaction.Message = "Transacción finalizada correctamente";
                    transaction.State = TransactionState.Ok;
                }
                catch (Exception)
                {
                    // Rolling back before rethrowing releases the transaction. The outer catch
                    // then turns the exception into the returned Message.
                    ADB.Rollback(tr);
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Errors are reported through the returned object instead of being thrown, and
                // State is left unset to Ok.
                transaction.Message = ex.Message;
            }
            return transaction;
        }
    }
}
