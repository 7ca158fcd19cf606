/*
 * Creates a purchase order for a budget from a dynamic request model and returns the outcome in a
 * Transaction object. It first checks the budget's state, lock flag and current version through
 * PresupuestoBl. It then opens one database transaction and runs every write inside it: insert the
 * order header, claim each selected item and associated item for the order, copy each item row
 * into the order's item table, and store the summed totals on the header. If the budget was
 * approved by the client, it also creates a new internal version in the EnOrdenacion state. Any
 * rejection before the commit calls Rollback on the same transaction, so none of the order's rows
 * are kept.
 */
using BL.General;
using BL.Gestion;
using DAL;
using PPE.Utils;
using System;

namespace BL.Produccion
{
    public partial class PresupuestoOrdenCompraBl
    {
        /// <summary>
        /// Crea una orden de compra del presupuesto con los ítems y asociados seleccionados
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public Transaction Crear(dynamic model)
        {
            // Every exit returns this object, and only the fully successful path sets State to Ok;
            // other exits only fill Message.
            Transaction resultado = new Transaction();
            MySql.Data.MySqlClient.MySqlConnection conexion = new MySql.Data.MySqlClient.MySqlConnection();
            // Model members are bound at run time because the model is dynamic, so a request
            // without a member such as PresupuestoId throws here; the outer catch turns that into
            // Message instead of letting it escape.
            try
            {
                #region VALIDAR

                //Valida que el presupuesto se encuentre en un estado que permita generar ordenes de compra
                var estadoPresupuestoId = PresupuestoBl.ConsultarEstadoPresupuestoId(model.PresupuestoId);
                // Six budget states allow purchase orders: approved by client, in ordering,
                // invoiced, partially invoiced, paid and partially paid. Any other state returns
                // before a database transaction is taken. Each state is compared through
                // GetHashCode of the enum member against the stored state id.
                if (estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.AprobadoPorCliente.GetHashCode() && estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.EnOrdenacion.GetHashCode() &&
                    estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.Facturado.GetHashCode() && estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.ParcialmenteFacturado.GetHashCode() &&
                    estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.Pagado.GetHashCode() && estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.PagadoParcialmente.GetHashCode()
                    )
                {
                    resultado.Message = "No se puede generar Ordenes de Compra en este estado del Presupuesto";
                    return resultado;
                }

                //VALIDA QUE EL PRESUPUESTO NO ESTE Bloqueado
                long bloqueo = PresupuestoBl.ConsultarBloqueoPresupuestoId(model.PresupuestoId);
                // Only the value 1 counts as locked; any other value lets the request continue.
                if (bloqueo == 1)
                {
                    resultado.Message = "No se puede editar el presupuesto ya que esta bloqueado";
                    return resultado;
                }

                // The current version id is captured once and reused for the header row, the
                // ownership checks and the item UPDATE filters, so every write in this call
                // targets the same version.
                var versionId = PresupuestoBl.ConsultarVersionPresupuestoId(model.PresupuestoId);


                #endregion VALIDAR

                // The four dates must arrive as day/month/four-digit-year text, because
                // STR_TO_DATE parses them with that pattern. The creation timestamp comes from the
                // database clock through NOW(), not from the application.
                string insert = ("INSERT INTO pro_presupuestos_ordenes_compras (" +
                    "ProPresupuestoId" +
                    ",ProPresupuestoVersionId" +
                    ",GenPresupuestoOrdenCompraEstadoId" +
                    ",GesProveedorId" +
                    ",FechaEntrega" +
                    ",FechaRadicacion" +
                    ",FechaVigenciaInicial" +
                    ",FechaVigenciaFinal" +
                    ",GenOrdenFormaPagoId" +
                    ",LugarEntrega" +
                    ",Observacion" +
                    ",NotaLegal" +
                    ",GesUsuarioId" +
                    ",FechaHoraCreacion) " +
                    "VALUES (" +
                    "@PresupuestoId" +
                    ",@PresupuestoVersionId" +
                    ",@EstadoOrdenCompra" +
                    ",@ProveedorId" +
                    ",STR_TO_DATE(@FechaEntrega, '%d/%m/%Y')" +
                    ",STR_TO_DATE(@FechaRadicacion, '%d/%m/%Y')" +
                    ",STR_TO_DATE(@FechaVigenciaInicial, '%d/%m/%Y')" +
                    ",STR_TO_DATE(@FechaVigenciaFinal, '%d/%m/%Y')" +
                    ",@FormaPagoId" +
                    ",@LugarEntrega" +
                    ",@Observacion" +
                    ",@NotaLegal" +
                    ",@UsuarioId" +
                    ",NOW())");

                // This single transaction is passed to the inserts, updates, item validators and
                // version creation below, so their writes commit or roll back together.
                var TransaccionBD = DAL.ADB.GetTransaction();


                // This inner handler calls Rollback on the transaction and then rethrows, so the
                // outer catch still reports the exception's message.
                try
                {
                    /* Crea la Orden de Compra */
                    var idOrdenCompra = DAL.ADB.Insert(insert, new { PresupuestoId = model.PresupuestoId, PresupuestoVersionId = versionId, EstadoOrdenCompra = (int)EstadoPresupuestoOrdenCompra.Registrada, ProveedorId = model.ProveedorId, FechaEntrega = model.FechaEntrega, FechaRadicacion = model.FechaRadicacion, FechaVigenciaInicial = model.FechaVigenciaInicial, FechaVigenciaFinal = model.FechaVigenciaFinal, FormaPagoId = model.FormaPagoId, LugarEntrega = model.LugarEntrega, Observacion = model.Observacion, NotaLegal = model.NotaLegal, UsuarioId = _sesion.Id }, TransaccionBD);


                    // A header insert that yields no id stops the process before any item is
                    // touched.
                    if (!idOrdenCompra.HasValue)
                    {
                        resultado.Message = "Ocurrio un error, por favor comuniquese con el administrador.";
                        return resultado;
                    }


                    /* Creas las relaciones de los Items */
                    decimal totalVolumen = 0, subTotal = 0, totalImpuestos = 0, total = 0;
                    // A null list is skipped, so an order may be created with only associated
                    // items, or with no items at all and all totals at zero.
                    if (model.ListaItems != null)
                    {
                        // Each element is an item id; it is bound directly as @ItemId in the
                        // statements below.
                        foreach (var item in model.ListaItems)
                        {
                            // This rejects ids from another budget or version, which can happen if
                            // the page was loaded before the version changed.
                            if (!PresupuestoItemBl.ValidarItemPerteneceAPresupuesto(item, model.PresupuestoId, versionId))
                            {
                                DAL.ADB.Rollback(TransaccionBD);
                                resultado.Message = "Ocurrió un error, por favor recargue la página.";
                                return resultado;
                            }
                            // An item is refused if any of its associated items already belongs to
                            // a purchase order. The production-order check below follows the same
                            // pattern.
                            if (PresupuestoItemBl.ValidarAsociadosConOrdenCompra(item, TransaccionBD))
                            {
                                DAL.ADB.Rollback(TransaccionBD);
                                var mensajeOrden = PresupuestoItemBl.ConsultarOrden(item);
                                resultado.Message = string.Format("El ítem {0} tiene asociado(s) con orden(es) de compra.", mensajeOrden);
                                return resultado;
                            }
                            if (PresupuestoItemBl.ValidarAsociadosConOrdenProduccion(item, TransaccionBD))
                            {
                                DAL.ADB.Rollback(TransaccionBD);
                                var mensajeOrden = PresupuestoItemBl.ConsultarOrden(item);
                                resultado.Message = string.Format("El ítem {0} tiene asociado(s) con orden(es) de producción.", mensajeOrden);
                                return resultado;
                            }
                            #region <INSERTAR SELECCION AL ITEM>
                            string updateOrden = "UPDATE pro_presupuestos_items SET " +
                                "ProPresupuestoOrdenCompraId = @OrdenCompraId " +
                                "WHERE Id = @ItemId " +
                                "AND ProPresupuestoId = @PresupuestoId " +
                                "AND ProPresupuestoVersionId = @PresupuestoVersionId " +
                                "AND ProPresupuestoOrdenCompraId IS NULL " +
                                "AND ProPresupuestoOrdenProduccionId IS NULL " +
                                "AND Estado = 1";
                            // The WHERE clause claims the item only if it is still active (Estado
                            // = 1), belongs to this budget and version, and has neither a purchase
                            // nor a production order. Zero affected rows means another request
                            // claimed it after the checks above, or the row no longer qualifies.
                            // That case calls Rollback and asks the user to reload.
                            if (DAL.ADB.Update(updateOrden, new { OrdenCompraId = idOrdenCompra, ItemId = item, PresupuestoId = model.PresupuestoId, PresupuestoVersionId = versionId }, TransaccionBD) == 0)
                            {
                                DAL.ADB.Rollback(TransaccionBD);
                                resultado.Message = "Ocurrió un error, por favor recargue la página.";
                                return resultado;
                            }
                            #endregion

                            // Totals are summed per item and written to the header only after both
                            // lists are processed.
                            totalVolumen += PresupuestoItemBl.ConsultaTotalVolumen(item);
                            subTotal += PresupuestoItemBl.ConsultarSubTotalInterno(item);
                            totalImpuestos += PresupuestoItemBl.ConsultarTotalImpuestoInterno(item);

                            // This copy must run after the UPDATE above. Because both use the same
                            // transaction, the copied ProPresupuestoOrdenCompraId already holds
                            // the new order id. The source row's Id is stored as
                            // ProPresupuestoItemPrincipalId.
                            string insertItem = "INSERT INTO pro_presupuestos_ordenes_compras_items (" +
                                "ProPresupuestoItemPrincipalId,Orden,ProPresupuestoId,ProPresupuestoVersionId,ProPresupuestoItemId,Comisionable,Mandato,ProPresupuestoOrdenProduccionId,ProPresupuestoOrdenCompraId,Grupo,Nombre,DescripcionInterna,GesProveedorId,Cantidad,Dias,ValorUnitarioInterno,SubTotalInterno,TotalImpuestosInternos,PorcentajeAnticipo,AcumuladoAnticipo,TotalImpuestoAnticipo,Volumen,TotalVolumen,CostoInterno,DescripcionExterna,ValorUnitarioExterno,SubTotalExterno,TotalImpuestosExternos,CostoExterno,RentabilidadParcial,PorcentajeRentabilidadParcial,RentabilidadNeta,PorcentajeRentabilidadNeta,CantidadAsociados,SubTotalAsociados,TotalCostoAsociados,GesUsuarioId,Estado,UsuarioId,FechaHora) " +
                                "SELECT Id,Orden,ProPresupuestoId,ProPresupuestoVersionId,ProPresupuestoItemId,Comisionable,Mandato,ProPresupuestoOrdenProduccionId,ProPresupuestoOrdenCompraId,Grupo,Nombre,DescripcionInterna,GesProveedorId,Cantidad,Dias,ValorUnitarioInterno,SubTotalInterno,TotalImpuestosInternos,PorcentajeAnticipo,AcumuladoAnticipo,TotalImpuestoAnticipo,Volumen,TotalVolumen,CostoInterno,DescripcionExterna,ValorUnitarioExterno,SubTotalExterno,TotalImpuestosExternos,CostoExterno,RentabilidadParcial,PorcentajeRentabilidadParcial,RentabilidadNeta,PorcentajeRentabilidadNeta,CantidadAsociados,SubTotalAsociados,TotalCostoAsociados,GesUsuarioId,Estado,UsuarioId,FechaHora " +
                                "FROM pro_presupuestos_items WHERE Id = @ItemId";
                            DAL.ADB.Insert(insertItem, new { ItemId = item }, TransaccionBD);
                        }
                    }

                    if (model.ListaItemsAsociados != null)
                    {
                        // Associated items follow the same claim, accumulate and copy path as the
                        // main items. They are checked with PresupuestoItemAsociadoBl validators,
                        // which look for purchase or production orders on the item itself.
                        foreach (var item in model.ListaItemsAsociados)
                        {
                            if (!PresupuestoItemBl.ValidarItemPerteneceAPresupuesto(item, model.PresupuestoId, versionId))
                            {
                                DAL.ADB.Rollback(TransaccionBD);
                                resultado.Message = "Ocurrió un error, por favor recargue la página.";
                                return resultado;
                            }
                            if (PresupuestoItemAsociadoBl.ValidarItemConOrdenCompra(item, TransaccionBD))
                            {
                                DAL.ADB.Rollback(TransaccionBD);
                                var mensajeOrden = PresupuestoItemBl.ConsultarOrden(item);
                                resultado.Message = string.Format("El ítem del asociado {0} tiene orden de compra.", mensajeOrden);
                                return resultado;
                            }
                            if (PresupuestoItemAsociadoBl.ValidarItemConOrdenProduccion(item, TransaccionBD))
                            {
                                DAL.ADB.Rollback(TransaccionBD);
                                var mensajeOrden = PresupuestoItemBl.ConsultarOrden(item);
                                resultado.Message = string.Format("El ítem del asociado {0} tiene orden de producción.", mensajeOrden);
                                return resultado;
                            }
                            #region <INSERTAR SELECCION AL ITEM>
                            string updateOrden = "UPDATE pro_presupuestos_items SET " +
                                "ProPresupuestoOrdenCompraId = @OrdenCompraId " +
                                "WHERE Id = @ItemId " +
                                "AND ProPresupuestoId = @PresupuestoId " +
                                "AND ProPresupuestoVersionId = @PresupuestoVersionId " +
                                "AND ProPresupuestoOrdenCompraId IS NULL " +
                                "AND ProPresupuestoOrdenProduccionId IS NULL " +
                                "AND Estado = 1";
                            DAL.ADB.Update(updateOrden, new { OrdenCompraId = idOrdenCompra, ItemId = item, PresupuestoId = model.PresupuestoId, PresupuestoVersionId = versionId }, TransaccionBD);
                            #endregion
                            // Associated items add to the same running totals as main items, so
                            // the header totals cover both lists together.
                            totalVolumen += PresupuestoItemBl.ConsultaTotalVolumen(item);
                            subTotal += PresupuestoItemBl.ConsultarSubTotalInterno(item);
                            totalImpuestos += PresupuestoItemBl.ConsultarTotalImpuestoInterno(item);

                            string insertAsociado = "INSERT INTO pro_presupuestos_ordenes_compras_items ( " +
                                "ProPresupuestoItemPrincipalId,Orden,ProPresupuestoId,ProPresupuestoVersionId,ProPresupuestoItemId,Comisionable,Mandato,ProPresupuestoOrdenProduccionId,ProPresupuestoOrdenCompraId,Grupo,Nombre,DescripcionInterna,GesProveedorId,Cantidad,Dias,ValorUnitarioInterno,SubTotalInterno,TotalImpuestosInternos,PorcentajeAnticipo,AcumuladoAnticipo,TotalImpuestoAnticipo,Volumen,TotalVolumen,CostoInterno,DescripcionExterna,ValorUnitarioExterno,SubTotalExterno,TotalImpuestosExternos,CostoExterno,RentabilidadParcial,PorcentajeRentabilidadParcial,RentabilidadNeta,PorcentajeRentabilidadNeta,CantidadAsociados,SubTotalAsociados,TotalCostoAsociados,GesUsuarioId,Estado,UsuarioId,FechaHora) " +
                                "SELECT Id,Orden,ProPresupuestoId,ProPresupuestoVersionId,ProPresupuestoItemId,Comisionable,Mandato,ProPresupuestoOrdenProduccionId,ProPresupuestoOrdenCompraId,Grupo,Nombre,DescripcionInterna,GesProveedorId,Cantidad,Dias,ValorUnitarioInterno,SubTotalInterno,TotalImpuestosInternos,PorcentajeAnticipo,AcumuladoAnticipo,TotalImpuestoAnticipo,Volumen,TotalVolumen,CostoInterno,DescripcionExterna,ValorUnitarioExterno,SubTotalExterno,TotalImpuestosExternos,CostoExterno,RentabilidadParcial,PorcentajeRentabilidadParcial,RentabilidadNeta,PorcentajeRentabilidadNeta,CantidadAsociados,SubTotalAsociados,TotalCostoAsociados,GesUsuarioId,Estado,UsuarioId,FechaHora " +
                                "FROM pro_presupuestos_items WHERE Id = @AsociadoId";
                            DAL.ADB.Insert(insertAsociado, new { AsociadoId = item }, TransaccionBD);
                        }
                    }
                    // Volume is subtracted, not added. For example, a subtotal of 1000, taxes of
                    // 190 and a volume of 50 give 1000 + 190 - 50 = 1140.
                    total = subTotal + totalImpuestos - totalVolumen;

                    string updateOrden2 = "UPDATE pro_presupuestos_ordenes_compras SET " +
                                "TotalVolumen = @TotalVolumen, " +
                                "SubTotal = @SubTotal, " +
                                "TotalImpuestos = @TotalImpuestos, " +
                                "Total = @Total " +
                                "WHERE Id = @OrdenCompraId";
                    // The header was inserted without totals, so this update fills them once every
                    // item has been accumulated.
                    DAL.ADB.Update(updateOrden2, new { TotalVolumen = totalVolumen, SubTotal = subTotal, TotalImpuestos = totalImpuestos, Total = total, OrdenCompraId = idOrdenCompra, }, TransaccionBD);


                    long? versionCreada = null;
                    // Only a budget still in the AprobadoPorCliente state gets a new version.
                    // Budgets already in ordering, invoiced or paid keep their version, and Result
                    // stays null for them.
                    if (estadoPresupuestoId == PresupuestoBl.EstadoPresupuesto.AprobadoPorCliente.GetHashCode())
                    {
                        // Creating the version inside the same transaction means a failure here
                        // also calls Rollback on the order and all its item rows.
                        versionCreada = PresupuestoVersionBl.CrearInterna(model.PresupuestoId, versionId, PresupuestoBl.EstadoPresupuesto.EnOrdenacion, _sesion, TransaccionBD);
                    }



                    // Nothing written above is final until this commit; Result then carries the
                    // new version id or null.
                    DAL.ADB.Commit(TransaccionBD);
                    resultado.Result = versionCreada;
                    resultado.Message = string.Format("Transacción finalizada correctamente - Orden de Compra # {0}", idOrdenCompra);
                    resultado.State = TransactionState.Ok;
                }
                catch (Exception)
                {
                    DAL.ADB.Rollback(TransaccionBD);
                    throw;
                }

            }
            catch (Exception error)
            {
                // Both validation exceptions and rethrown database errors end here. The raw
                // exception message becomes the user-facing Message, and State is not set to Ok.
                resultado.Message = error.Message;
            }
            finally
            {
                DAL.AccesoBaseDatos.CerrarConexion(conexion);
            }

            return resultado;
        }
    }
}
