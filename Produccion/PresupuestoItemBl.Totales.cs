/*
 * Recalculates and stores the derived totals of every item in one budget. The item rows are read
 * with their quantity, days, unit values and Volumen. For each item, the internal and external tax
 * totals come from PresupuestoItemImpuestoBl, and the item's subtotals, costs, margins and margin
 * percentages are worked out from them. Each result is written back to that item's own row by Id,
 * one update per item, so rows never depend on one another.
 */
using System;
using System.Collections.Generic;

using BL.Gestion;
using BL.General;
using DAL;
using PPE.BL;

using MySql.Data;
using MySql.Data.MySqlClient;

namespace BL.Produccion
{
    public partial class PresupuestoItemBl
    {
        public static void CalcularTotalItemsPorPresupuesto(long presupuestoId)
        {
            //METHOD
            try
            {
                string sql = @"SELECT Id,Cantidad,Dias,ValorUnitarioInterno,Volumen,ValorUnitarioExterno FROM pro_presupuestos_items WHERE ProPresupuestoId = @PresupuestoId";

                var param = new
                {
                    PresupuestoId = presupuestoId,
                };

                // Only the columns used in the arithmetic below are selected; the other view-model
                // properties stay at their defaults.
                List<PresupuestoItemBlViewModel> itemsByPresupuesto = ADB.QueryList<PresupuestoItemBlViewModel>(sql, param);

                // If the query yields null, or no rows, nothing is updated and the method returns
                // quietly.
                if (itemsByPresupuesto != null)
                {
                    // Because the loop variable is dynamic, every operator below is bound at
                    // runtime, so result types follow the view-model property types.
                    foreach (dynamic itemByPresupuesto in itemsByPresupuesto)
                    {
                        long itemId = (long)itemByPresupuesto.Id;
                        // For example, Cantidad 2, Dias 3 and ValorUnitarioInterno 100 give 600.
                        dynamic subTotalInterno = itemByPresupuesto.Cantidad * itemByPresupuesto.Dias * itemByPresupuesto.ValorUnitarioInterno;
                        dynamic totalItemOtros = subTotalInterno * Convert.ToDecimal(itemByPresupuesto.Volumen / 100);
                        // The Volumen share is taken off the internal subtotal rather than added
                        // to it.
                        dynamic costoInterno = subTotalInterno - totalItemOtros;
                        dynamic subTotalExterno = itemByPresupuesto.Cantidad * itemByPresupuesto.Dias * itemByPresupuesto.ValorUnitarioExterno;
                        decimal totalItemValorİmpuestosInternos = PresupuestoItemImpuestoBl.CalcularTotalImpuestosInternos(itemId);
                        decimal totalItemValorİmpuestosExternos = PresupuestoItemImpuestoBl.CalcularTotalImpuestosExternos(itemId);
                        // For example, Cantidad 2, Dias 3 and ValorUnitarioExterno 150 give
                        // subTotalExterno 900, and external taxes of 100 make costoExterno 1000.
                        dynamic costoExterno = subTotalExterno + totalItemValorİmpuestosExternos;
                        dynamic rentabilidadNeta = costoExterno - costoInterno;

                        // The zero check prevents a division by zero. With costoExterno 1000 and
                        // costoInterno 540, the net margin is 460, which is 46 percent.
                        dynamic itemPorcentajeRentabilidadNeta = (costoExterno == 0) ? 0 : (rentabilidadNeta / costoExterno) * 100;
                        dynamic rentabilidadParcial = subTotalExterno - costoInterno;
                        // The partial margin leaves out taxes: it compares the external subtotal
                        // with the internal cost.
                        dynamic itemRentabilidadPorcentaje = (subTotalExterno == 0) ? 0 : (rentabilidadParcial / subTotalExterno) * 100;

                        string sqlActualizarTotalesCalculados = @"UPDATE pro_presupuestos_items SET TotalImpuestosInternos = @TotalImpuestosInternos,TotalImpuestosExternos = @TotalImpuestosExternos,SubTotalInterno = @SubTotalInterno,SubTotalExterno = @SubTotalExterno,TotalVolumen = @TotalVolumen,CostoInterno = @CostoInterno,CostoExterno = @CostoExterno,RentabilidadParcial = @RentabilidadParcial,RentabilidadNeta = @RentabilidadNeta,PorcentajeRentabilidadParcial = @PorcentajeRentabilidadParcial,PorcentajeRentabilidadNeta = @porcentajeRentabilidadNeta WHERE Id = @ItemId ";

                        var paramActualizarTotalesCalculados = new
                        {
                            ItemId = itemId,
                            TotalImpuestosInternos = totalItemValorİmpuestosInternos,
                            TotalImpuestosExternos = totalItemValorİmpuestosExternos,
                            SubTotalInterno = subTotalInterno,
                            SubTotalExterno = subTotalExterno,
                            TotalVolumen = totalItemOtros,
                            CostoInterno = costoInterno,
                            CostoExterno = costoExterno,
                            RentabilidadParcial = rentabilidadParcial,
                            RentabilidadNeta = rentabilidadNeta,
                            PorcentajeRentabilidadParcial = itemRentabilidadPorcentaje,
                            porcentajeRentabilidadNeta = itemPorcentajeRentabilidadNeta,
                        };

                        ADB.Update(sqlActualizarTotalesCalculados, paramActualizarTotalesCalculados);
                    }
                }
            }
            catch (Exception ex)
            {
                // A bare throw rethrows the same exception with its stack intact, so callers see
                // the original database or runtime error.
                throw;
            }
        }
    }
}
