using System;
using Utils = PPE.Utils;

using PPE.Utils;
using DAL;

namespace BL.Gestion
{
    public partial class PlanNegocioBl
    {
        /// <summary>
        /// Método que registra los recursos del plan de negocio
        /// </summary>
        /// <param name="planNegocioId">Identificador del plan de negocio</param>
        /// <param name="model">Modelo con los recursos del plan de negocio asignados</param>
        /// <param name="transaccionAtom">Transacción de base de datos en curso</param>
        /// <returns>Retorna una transacción</returns>
        public Utils.Transaction CrearPlanRecursos(Int64 planNegocioId, dynamic model, dynamic transaccionAtom)
        {
            Transaction atn = new Transaction();
            try
            {
                var sql = "INSERT INTO ges_empresas_plan_negocio_recursos (GesEmpresaPlanNegocioId,GesEmpleadoId, Porcentaje) VALUES(@PlanNegocioId, @EmpleadoId, @Porcentaje)";
                var cantidad = (dynamic)model.PlanRecurso.Count;
                for (int i = 0; i < cantidad; i++)
                {
                    // Each list item's Value becomes the GesEmpleadoId column, paired with its own
                    // Porcentaje.
                    var id = new
                    {
                        PlanNegocioId = planNegocioId,
                        EmpleadoId = model.PlanRecurso[i].Value,
                        Porcentaje = model.PlanRecurso[i].Porcentaje
                    };
                    var result = ADB.Insert(sql, id, transaccionAtom);
                    // A result of zero or less counts as a refused row. Rows already inserted stay
                    // in the caller's transaction, and this method never commits or rolls back.
                    if ((dynamic)result <= 0)
                    {
                        atn = new Utils.Transaction
                        {
                            Message = "No fue posible registrar el plan mensual. Verifique e intente nuevamente",
                            State = Utils.TransactionState.Denied
                        };
                        return atn;
                    }
                }
                // Also reached when PlanRecurso is empty, so no rows still means Accepted.
                atn.State = Utils.TransactionState.Accepted;
            }
            catch (Exception e)
            {
                // Only the message is set here, so State keeps whatever value the new Transaction
                // was built with.
                atn.Message = e.Message;
            }
            return atn;
        }
    }
}
