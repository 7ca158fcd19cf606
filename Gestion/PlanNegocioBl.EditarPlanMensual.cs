/*
 * Writes the edited monthly figures of one business plan back to
 * ges_empresas_plan_negocio_mensual, running one UPDATE per entry of model.PlanMensual and passing
 * the optional transaccionAtom to each call. The outcome is reported through the returned
 * PPE.Utils.Transaction rather than by throwing.
 */
using DAL;
using MySql.Data.MySqlClient;
using System;

namespace BL.Gestion
{
    public partial class PlanNegocioBl
    {
        public PPE.Utils.Transaction EditarPlanMensual(long planNegocioId, dynamic model, dynamic transaccionAtom = null)
        {
            var transaction = new PPE.Utils.Transaction();
            try
            {
                var sql =
                         @"UPDATE ges_empresas_plan_negocio_mensual SET MetaPromedio = @MetaPromedio,MetaPromedioRecurso = @MetaPromedioRecurso,MetaEstimada = @MetaEstimada,MetaEstimadaRecurso = @MetaEstimadaRecurso,Utilidad = @Utilidad,UtilidadRecurso = @UtilidadRecurso WHERE GesEmpresaPlanNegocioId = @PlanNegocioId AND Id = @Id";
                var count = model.PlanMensual.Count;
                int i = 0;
                while (i < count)
                {
                    // The WHERE clause needs both the row Id and planNegocioId to match, so an
                    // entry whose Id belongs to another plan updates nothing.
                    var result = ADB.Update(sql, new
                    {
                        Id = model.PlanMensual[i].Id,
                        PlanNegocioId = planNegocioId,
                        MetaPromedio = model.PlanMensual[i].MetaPromedio,
                        MetaPromedioRecurso = model.PlanMensual[i].MetaPromedioRecurso,
                        MetaEstimada = model.PlanMensual[i].MetaEstimada,
                        MetaEstimadaRecurso = model.PlanMensual[i].MetaEstimadaRecurso,
                        Utilidad = model.PlanMensual[i].Utilidad,
                        UtilidadRecurso = model.PlanMensual[i].UtilidadRecurso,
                    }, transaccionAtom);
                    // The loop stops at the first entry with a result of zero or less; updates
                    // already issued for earlier entries are not undone here.
                    if(result <= 0)
                    {
                        transaction.Message = "No fue posible actualizar el plan mensual. Verifique e intente nuevamente";
                        transaction.State = PPE.Utils.TransactionState.Warning;
                        return transaction;
                    }
                    i++;
                }
                // An empty PlanMensual (count 0) reaches this line without running any update.
                transaction.State = PPE.Utils.TransactionState.Completed;
            }
            catch (Exception e)
            {
                // State is not set on this path, only the exception message.
                transaction.Message = e.Message;
            }
            return transaction;
        }
    }
}
