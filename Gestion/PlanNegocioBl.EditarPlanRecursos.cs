/*
 * Replaces the set of employees assigned to a business plan, each with its percentage. All
 * existing assignment rows for the plan are first marked inactive, then each entry in
 * model.PlanRecurso is either reactivated or inserted. Every write goes through the caller's
 * transaction, which is neither committed nor rolled back here, and the outcome is reported in a
 * Transaction object.
 */
using DAL;
using PPE.Utils;
using System;

namespace BL.Gestion
{
    public partial class PlanNegocioBl
    {


        public Transaction EditarPlanRecursos(long planNegocioId, dynamic model, dynamic transaccionAtom)
        {
            // Result returned to the caller; its State becomes Ok only after every entry has been
            // processed.
            var transaccionStock = new PPE.Utils.Transaction();
            try
            {
                var cadenaInsertPlanRecursos = @"INSERT INTO ges_empresas_plan_negocio_recursos (GesEmpresaPlanNegocioId,GesEmpleadoId, Porcentaje) VALUES(@PlanNegocioId, @EmpleadoId, @Porcentaje)";
                var cadenaUpdatePlanRecursos = @"UPDATE ges_empresas_plan_negocio_recursos SET Estado = 1, Porcentaje = @Porcentaje WHERE GesEmpleadoId = @EmpleadoId AND GesEmpresaPlanNegocioId = @PlanNegocioId";
                var cadenaUpdatePlanRecursosPadre = @"UPDATE ges_empresas_plan_negocio_recursos SET Estado = 0 WHERE GesEmpresaPlanNegocioId = @PlanNegocioId";


                // Runs before the loop, so any employee missing from the model stays at Estado 0
                // afterwards.
                ADB.Update(cadenaUpdatePlanRecursosPadre, new { PlanNegocioId = planNegocioId }, transaccionAtom);


                var cantRecursos = model.PlanRecurso.Count;


                for (int i = 0; i < cantRecursos; i++)
                {
                    var PlanRecursoModel = new
                    {
                        PlanNegocioId = planNegocioId,
                        EmpleadoId = model.PlanRecurso[i].Value,
                        Porcentaje = model.PlanRecurso[i].Porcentaje,
                    };

                    var cadenaCountRecurso = @" SELECT Count(1) FROM ges_empresas_plan_negocio_recursos gplan WHERE gplan.GesEmpleadoId = @EmpleadoId AND gplan.GesEmpresaPlanNegocioId = @PlanNegocioId ";

                    var count = ADB.Query<int>(cadenaCountRecurso, PlanRecursoModel);


                    // Only an exact count of one reactivates the row; a count of zero, or of two
                    // or more, falls through to an insert. For example, an employee with one
                    // earlier row is set back to Estado 1 with the new percentage.
                    if (count == 1)
                    {
                        // Reactivation also stores the model's Porcentaje for an existing member.
                        ADB.Update(cadenaUpdatePlanRecursos, PlanRecursoModel, transaccionAtom);
                    }
                    else
                    {
                        var resultInsertRecursos = ADB.Insert(cadenaInsertPlanRecursos, PlanRecursoModel, transaccionAtom);
                        // The first failed insert returns an Error at once, and the loop stops
                        // there.
                        if (resultInsertRecursos <= 0)
                        {
                            transaccionStock = new Transaction
                            {
                                Message = "No fue posible registrar el plan mensual. Verifique e intente nuevamente",
                                State = TransactionState.Error,
                            };
                            return transaccionStock;
                        }
                    }

                }
                transaccionStock.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                // Only the message is recorded; State is not set to Ok on this path.
                transaccionStock.Message = ex.Message;
            }
            return transaccionStock;
        }
    }

}
