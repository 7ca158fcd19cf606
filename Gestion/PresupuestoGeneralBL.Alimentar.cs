/*
 * Records monthly budget values and updates tariff item values, each batch inside one database
 * transaction obtained from ADB. Both methods loop over the dynamic model's items, run
 * parameterized SQL through that shared transaction, commit once at the end and return a
 * Transaction result. Any failure rolls back the whole batch and reaches the caller only as the
 * result's Message, with State not set to Ok. A null item list still commits and reports success.
 */
using DAL;
using PPE.Utils;
using System;

namespace BL.Gestion
{
    public partial class PresupuestoGeneralBL
    {
        #region Metodos Publicos

        public Transaction Alimentar(dynamic model)
        {
            var T = new Transaction();

            try
            {
                // The same tran is passed to every statement, so the whole batch commits or rolls
                // back together.
                dynamic tran = ADB.GetTransaction();

                try
                {
                    if (model.ItemsAlimentacion != null)
                    {
                        foreach (dynamic rea in model.ItemsAlimentacion)
                        {
                            // Detail rows are versioned: the active row (Estado = 1) for this
                            // budget, item and month is deactivated and a fresh row is inserted,
                            // so earlier values stay in the table. Example: feeding item 7 for
                            // month 3 a second time sets the old row to Estado 0 and adds a new
                            // row.
                            string sql = "UPDATE ges_presupuestos_generales_detalle SET Estado = 0 WHERE GesPresupuestoGeneralId = @PresupuestoGeneralId AND GesPresupuestoGeneralItemId = @ItemId AND Mes = @Mes AND Estado = 1";

                            var par = new
                            {
                                PresupuestoGeneralId = model.PresupuestoGeneralId,
                                ItemId = rea.ItemId,
                                Valor = rea.Valor,
                                Mes = rea.Mes
                            };

                            // The deactivation runs before the insert, so it only matches rows
                            // that existed before this item was processed.
                            ADB.Update(sql, par, tran);

                            sql = "INSERT INTO ges_presupuestos_generales_detalle (GesPresupuestoGeneralId,GesPresupuestoGeneralItemId,Mes,Valor) VALUES (@PresupuestoGeneralId,@ItemId,@Mes,@Valor)";

                            par = new
                            {
                                PresupuestoGeneralId = model.PresupuestoGeneralId,
                                ItemId = rea.ItemId,
                                Valor = rea.Valor,
                                Mes = rea.Mes
                            };

                            ADB.Insert(sql, par, tran);
                        }
                    }

                    ADB.Commit(tran);
                    T.State = TransactionState.Ok;
                    T.Message = "Transacción finalizada correctamente.";
                }

                catch (Exception)
                {
                    ADB.Rollback(tran);
                    // Rethrowing after the rollback lets the outer catch turn the error into the
                    // returned message.
                    throw;
                }
            }

            catch (Exception e)
            {
                T.Message = e.Message;
            }

            return T;
        }

        public Transaction ActualizarValorItems(dynamic model)
        {
            var T = new Transaction();

            try
            {
                dynamic tran = ADB.GetTransaction();

                try
                {
                    if (model.ItemsParametizar != null)
                    {
                        foreach (dynamic rea in model.ItemsParametizar)
                        {
                            // Unlike Alimentar, this overwrites ValorMes in place on every active
                            // row of the item and keeps no earlier value.
                            string sql = "UPDATE ges_presupuestos_generales_tarifario_detalle SET ValorMes = @ValorMes WHERE GesPresupuestoGeneralId = @PresupuestoGeneralId AND GesPresupuestoGeneralItemId = @ItemId AND Estado = 1";

                            var par = new
                            {
                                PresupuestoGeneralId = model.PresupuestoGeneralId,
                                ItemId = rea.ItemId,
                                ValorMes = rea.ValorMes
                            };

                            ADB.Update(sql, par, tran);
                        }
                    }

                    ADB.Commit(tran);
                    T.State = TransactionState.Ok;
                    T.Message = "Transacción finalizada correctamente.";
                }

                catch (Exception)
                {
                    ADB.Rollback(tran);
                    throw;
                }
            }

            catch (Exception e)
            {
                T.Message = e.Message;
            }

            return T;
        }

        #endregion Metodos Publicos
    }
}
