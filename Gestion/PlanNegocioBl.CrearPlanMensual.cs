/*
 * Stores each item of a business plan's monthly breakdown as a row in the monthly plan table,
 * inside a database transaction the caller supplies, and reports the outcome as a Transaction
 * result. Rows are inserted in list order, and the first insert that returns no positive id stops
 * the loop with an error result, leaving commit or rollback to the caller.
 */
using DAL;
using PPE.Utils;
using System;

namespace BL.Gestion
{
    public partial class PlanNegocioBl
    {
        public Transaction CrearPlanMensual(long planNegocioId, dynamic model, dynamic transaccionAtom)
        {
            Transaction transaccion = new Transaction();
            try
            {
                string sql = "INSERT INTO ges_empresas_plan_negocio_mensual (GesEmpresaPlanNegocioId,MesId,Mes,MetaPromedio,MetaPromedioRecurso,MetaEstimada,MetaEstimadaRecurso,Utilidad,UtilidadRecurso) " +
                        "VALUES(@PlanNegocioId,@Mes,@NombreMes,@MetaPromedio,@MetaPromedioRecurso,@MetaEstimada,@MetaEstimadaRecurso,@Utilidad,@UtilidadRecurso)";

                // The count is read once from the dynamic list; an empty list inserts nothing and
                // still yields Ok.
                var can = model.PlanMensual.Count;
                for (int i = 0; i < can; i++)
                {
                    // Each row gets the same plan id; IdMes fills MesId and NombreMes fills Mes.
                    var planMensualId = ADB.Insert(sql, new
                    {
                        PlanNegocioId = planNegocioId,
                        Mes = model.PlanMensual[i].IdMes,
                        NombreMes = model.PlanMensual[i].NombreMes,
                        MetaPromedio = model.PlanMensual[i].MetaPromedio,
                        MetaPromedioRecurso = model.PlanMensual[i].MetaPromedioRecurso,
                        MetaEstimada = model.PlanMensual[i].MetaEstimada,
                        MetaEstimadaRecurso = model.PlanMensual[i].MetaEstimadaRecurso,
                        Utilidad = model.PlanMensual[i].Utilidad,
                        UtilidadRecurso = model.PlanMensual[i].UtilidadRecurso,
                    }, transaccionAtom);

                    if (planMensualId <= 0)
                    {
                        transaccion = new Transaction
                        {
                            Message = "No fue posible registrar el plan mensual. Verifique e intente nuevamente",
                            State = TransactionState.Error
                        };
                        return transaccion;
                    }
                }

                transaccion.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                // Only the exception text is copied here; State keeps whatever the new Transaction
                // started with.
                transaccion.Message = ex.Message;
            }

            return transaccion;
        }
    }
}
