/*
 * Adds a batch of expense items to an existing legalization of an advance, all inside one database
 * transaction. It sums the batch's values and taxes, adds the totals already stored for the
 * advance's active legalizations, and accepts the batch only if the combined total stays within
 * the advance value plus 20 percent. When accepted, it rewrites the legalization's totals, inserts
 * each item under the current version id, adds one tax row for each item that has a tax id, and
 * commits. Otherwise it rolls back and returns an error result; exceptions roll back and are
 * rethrown.
 */
using System;
using DAL;
using PPE.Utils;

namespace BL.Produccion
{
    public partial class LegalizacionBl
    {
        /// <summary>
        /// The model is dynamic, so it must provide Legalizaciones, AnticipoId and LegalizacionId,
        /// and each item must provide the fields read below. A missing member fails only at run
        /// time and ends in the catch block, which rolls back.
        /// </summary>
        public Transaction CrearItem<T>(dynamic model)
        {
            // The transaction is opened first, and every exit path either commits it or rolls it
            // back.
            var transaction = ADB.GetTransaction();
            var rta = new Transaction();
            string mensaje = "";

            try
            {
                decimal valorLegalizado = 0;
                decimal impuestos = 0;
                decimal retencion = 0;

                foreach (var item in model.Legalizaciones)
                {
                    valorLegalizado += item.ValorItem;
                    impuestos += item.TotalImpuestos;
                    // Retencion is assigned, not added, so the last item's value wins, and that
                    // single value is written on every inserted row. With an empty batch it stays
                    // 0 and all sums are 0.
                    retencion = item.Retencion;
                }

                // Covers the incoming batch only; stored amounts are added in the lines that
                // follow.
                decimal subtotalLegalizado = valorLegalizado + impuestos;

                decimal valorImpuestosLegalizaciones = ConsultarTotalValorLegalizacionActivas(model.AnticipoId);

                decimal totalImpuestosLegalizaciones = ConsultarTotalImpuestosLegalizacionActivas(model.AnticipoId);

                decimal totalActualizadoLegalizaciones = ConsultarTotalLegalizacionActivas(model.AnticipoId);

                decimal valorAnticipo = AnticipoBl.ConsultarValorAnticipo(model.AnticipoId);

                // New stored totals combine the batch with the existing legalizations. For
                // example, stored value 800, taxes 152 and total 952, plus a batch of value 100
                // and taxes 19, give 900, 171 and 1071.
                decimal sumaValorLegalizacion=valorLegalizado+valorImpuestosLegalizaciones;

                decimal valorImpuestos = impuestos + totalImpuestosLegalizaciones ;

                decimal totalLegalizado = subtotalLegalizado + totalActualizadoLegalizaciones;

                // The cap is the advance plus 20 percent, so an advance of 1000 allows 1200. This
                // is decimal arithmetic, so no integer truncation occurs.
                decimal totalAnticipo = valorAnticipo + (valorAnticipo * 20/100); 
                
                // Equality passes. With the numbers above, 952 + 119 = 1071 is within 1200, so the
                // batch is saved. A batch that reached 1201 would be rejected.
                if (totalActualizadoLegalizaciones + subtotalLegalizado <= totalAnticipo)
                {
                    // The version id is read once, before the inserts, so every item in the batch
                    // is stored under the same version.
                    var versionLegalizacionID = ConsultarVersionActualLegalizacionId(model.LegalizacionId);

                    // The totals update uses the same transaction as the inserts. If any later
                    // insert fails, the rollback also undoes this update.
                    ActualizarTotalesLegalizacion(model.LegalizacionId, sumaValorLegalizacion, valorImpuestos, totalLegalizado, _sesion, transaction);

                    foreach (var item in model.Legalizaciones)
                    {
                        var sqlInsertItem = "INSERT INTO pro_presupuestos_anticipos_legalizaciones (ProLegalizacionId, ProPresupuestoLegalizacionVersionId, ProPresupuestoAnticipoId,  "
                                      + " NumeroFactura, Concepto, Valor, Impuestos, TotalLegalizacion, FechaFactura, Nit, Beneficiario, Direccion, Telefono, Ciudad, "
                                      + " GesUsuarioId, Adjunto, Estado, UsuarioId, Retencion)  VALUES (@ProLegalizacionId, @ProPresupuestoLegalizacionVersionId, @ProPresupuestoAnticipoId, @NumeroFactura, @Concepto, @Valor, @Impuestos, "
                                      + " @TotalLegalizacion, STR_TO_DATE(@FechaFactura, '%d/%m/%Y'), @Nit, @Beneficiario, @Direccion, @Telefono, @Ciudad, @GesUsuarioId, @Adjunto, @Estado, @UsuarioId, @Retencion) ";

                        // The two branches differ only in Adjunto: an empty string when there is
                        // no attachment, otherwise the attachment's Url.
                        if (item.Adjuntos == null)
                        {
                            // The value returned by Insert is used as the item key for the tax row
                            // below.
                            var legalizacionId = ADB.Insert(sqlInsertItem, new
                            {
                                ProLegalizacionId = model.LegalizacionId,
                                ProPresupuestoLegalizacionVersionId = versionLegalizacionID,
                                ProPresupuestoAnticipoId = item.Anticipo,
                                Retencion = retencion,
                                item.NumeroFactura,
                                item.Concepto,
                                Valor = item.ValorItem,
                                Impuestos = item.TotalImpuestos,
                                TotalLegalizacion = item.Total,
                                item.FechaFactura,
                                item.Nit,
                                item.Beneficiario,
                                item.Direccion,
                                item.Telefono,
                                item.Ciudad,
                                GesUsuarioId = _sesion.Id,
                                Adjunto = "",
                                Estado = 1,
                                UsuarioId = _sesion.Id
                            }, transaction);

                            // An ImpuestoId of 0 means the item has no tax row. Otherwise exactly
                            // one tax row is written, and its Total repeats the item's
                            // TotalImpuestos.
                            if (item.ImpuestoId != 0)
                            {
                                var sqlQuery0 = "INSERT INTO pro_presupuestos_anticipos_legalizaciones_items_impuestos (ProPresupuestoLegalizacionId, ProPresupuestoAnticipoLegalizacionItemId, ParImpuestoId, "
                                               + " Porcentaje, Total, Estado, UsuarioId) VALUES (@ProPresupuestoLegalizacionId, @ProPresupuestoAnticipoLegalizacionItemId, @ParImpuestoId"
                                               + ", @Porcentaje, @Total, @Estado, @UsuarioId) ";
                                var legalizacionItemsImpuestosId = ADB.Insert(sqlQuery0, new
                                {
                                    ProPresupuestoLegalizacionId = model.LegalizacionId,
                                    ProPresupuestoAnticipoLegalizacionItemId = legalizacionId,
                                    ParImpuestoId = item.ImpuestoId,
                                    Porcentaje = item.Porcentaje,
                                    Total = item.TotalImpuestos,
                                    Estado = 1,
                                    UsuarioId = _sesion.Id
                                }, transaction);
                            }
                        }
                        else
                        {
                            var legalizacionId = ADB.Insert(sqlInsertItem, new
                            {
                                ProLegalizacionId = model.LegalizacionId,
                                ProPresupuestoLegalizacionVersionId = versionLegalizacionID,
                                ProPresupuestoAnticipoId = item.Anticipo,
                                Retencion = retencion,
                                item.NumeroFactura,
                                item.Concepto,
                                Valor = item.ValorItem,
                                Impuestos = item.TotalImpuestos,
                                TotalLegalizacion = item.Total,
                                item.FechaFactura,
                                item.Nit,
                                item.Beneficiario,
                                item.Direccion,
                                item.Telefono,
                                item.Ciudad,
                                GesUsuarioId = _sesion.Id,
                                Adjunto = item.Adjuntos.Url,
                                Estado = 1,
                                UsuarioId = _sesion.Id
                            }, transaction);

                            if (item.ImpuestoId != 0)
                            {
                                var sqlQuery0 = "INSERT INTO pro_presupuestos_anticipos_legalizaciones_items_impuestos (ProPresupuestoLegalizacionId, ProPresupuestoAnticipoLegalizacionItemId, ParImpuestoId, "
                        + " Porcentaje, Total, Estado, UsuarioId) VALUES (@ProPresupuestoLegalizacionId, @ProPresupuestoAnticipoLegalizacionItemId, @ParImpuestoId"
                        + ", @Porcentaje, @Total, @Estado, @UsuarioId) ";
                                var legalizacionItemsImpuestosId = ADB.Insert(sqlQuery0, new
                                {
                                    ProPresupuestoLegalizacionId = model.LegalizacionId,
                                    ProPresupuestoAnticipoLegalizacionItemId = legalizacionId,
                                    ParImpuestoId = item.ImpuestoId,
                                    Porcentaje = item.Porcentaje,
                                    Total = item.TotalImpuestos,
                                    Estado = 1,
                                    UsuarioId = _sesion.Id
                                }, transaction);
                            }
                        }
                    }

                    // The message reports the legalization id, not the number of items added.
                    mensaje = string.Format("{0} {1}", "Se ha actualizado el correctamente la legalización # ", model.LegalizacionId);
                    rta = new Transaction
                    {
                        State = TransactionState.Ok,
                        Message = mensaje,
                        Result = 1
                    };
                    // The commit happens only after every item and tax row has been inserted.
                    ADB.Commit(transaction);
                }
                else
                {
                    // On rejection, Result is left at the default of a new Transaction, and
                    // nothing written earlier in the transaction is kept.
                    rta.State = TransactionState.Error;
                    rta.Message = "No se puede legalizar un valor superior al total del anticipo";
                    ADB.Rollback(transaction);
                }
            }
            catch (Exception ex)
            {
                // Setting the message does not reach the caller, because the rethrow means rta is
                // never returned on this path.
                rta.Message = ex.Message;
                ADB.Rollback(transaction);
                throw;
            }
            // This is reached only on the Ok or Error paths; exceptions leave the method through
            // the rethrow.
            return rta;
        }
    }
}
