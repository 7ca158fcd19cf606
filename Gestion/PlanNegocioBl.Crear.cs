/*
 * Creates a business plan for one company, business unit and year inside a single database
 * transaction. It first counts active plans (Estado = 1) with the same company, unit and year, and
 * stops with a warning if one exists. Otherwise it inserts the header row, stamped with the
 * session user's id. The value returned by that insert becomes the id passed to the optional
 * monthly and resource detail steps, which run in the same transaction. A rejected step rolls
 * everything back with a Warning; only when every step passes is the transaction committed.
 */
using DAL;
using PPE.Utils;
using System;
using MySql.Data.MySqlClient;

namespace BL.Gestion
{
    public partial class PlanNegocioBl
    {
        public Transaction Crear(dynamic model)
        {
            // The transaction is opened before the duplicate check so that every early return
            // below can roll it back.
            var tr = ADB.GetTransaction();
            var transaction = new Transaction();
            try
            {
                var queryExiste = " SELECT Count(1) FROM ges_empresas_plan_negocio gplan WHERE gplan.GesEmpresaId = @EmpresaId AND gplan.GesUnidadNegocioId = @UnidadId AND gplan.Anio = @Anio AND gplan.Estado = 1";
                var count = ADB.Query<int>(queryExiste, new { EmpresaId = model.DetallePlan.EmpresaId, UnidadId = model.DetallePlan.UnidadNegocioId, Anio = model.DetallePlan.Anio });

                // A second active plan for the same company, unit and year is refused, while plans
                // whose Estado is not 1 do not block a new one.
                if (count > 0)
                {
                    transaction.Message = "Ya se encuentra registrado un plan de negocio para el año seleccionado. Verifique e intente nuevamente";
                    transaction.State = TransactionState.Warning;
                    ADB.Rollback(tr);
                    return transaction;
                }

                var query = "INSERT INTO ges_empresas_plan_negocio " +
                    "(GesEmpresaId," +
                    "GesUnidadNegocioId," +
                    "Nombre," +
                    "Anio," +
                    "MetaAnual," +
                    "PromedioMensual, " +
                    "UsuarioId) " +
                    "VALUES " +
                    "(@EmpresaId, " +
                    "@UnidadId, " +
                    "@Nombre, " +
                    "@Anio, " +
                    "@MetaAnual," +
                    "@PromedioMensual, " +
                    "@UsuarioId)";
                // The insert runs inside tr, so any later rollback also removes this header row;
                // its return value is treated as the new plan's id.
                var result = ADB.Insert(query, new
                {
                    EmpresaId = model.DetallePlan.EmpresaId,
                    UnidadId = model.DetallePlan.UnidadNegocioId,
                    Nombre = model.DetallePlan.Nombre,
                    Anio = model.DetallePlan.Anio,
                    MetaAnual = model.DetallePlan.MetaAnual,
                    PromedioMensual = model.DetallePlan.PromedioMensual,
                    UsuarioId = _sesion.Id
                }, tr);

                // A zero or negative result means no id came back, so nothing further is
                // attempted.
                if (result <= 0)
                {
                    transaction = new Transaction { Message = "No fue posible registrar el plan de negocio. Verifique e intente nuevamente", State = TransactionState.Warning };
                    ADB.Rollback(tr);
                    return transaction;
                }

                // On success these values are replaced by the new Transaction at the end, so the
                // caller does not receive the id in Result.
                transaction.State = TransactionState.Ok;
                transaction.Result = result;

                var id = Convert.ToInt64(result);
                // Detail lists are optional: a null or empty list skips that step entirely.
                if (model.PlanMensual != null && model.PlanMensual.Count > 0) {
                    var mensual = CrearPlanMensual(id,model,tr) as Transaction;
                    // A failure of either detail step rolls back the whole plan, including the
                    // header row already inserted.
                    if (mensual.State == TransactionState.Error) {
                        transaction.Message = mensual.Message;
                        transaction.State = TransactionState.Warning;
                        ADB.Rollback(tr);
                        return transaction;
                    }
                }

                if (model.PlanRecurso != null && model.PlanRecurso.Count > 0)
                {
                    var recurso = CrearPlanRecursos(id, model, tr) as Transaction;
                    // Only a Denied state from the resource step aborts here; any other state
                    // carries on to the commit.
                    if (recurso.State == TransactionState.Denied)
                    {
                        transaction.Message = recurso.Message;
                        transaction.State = TransactionState.Warning;
                        ADB.Rollback(tr);
                        return transaction;
                    }
                }

                ADB.Commit(tr);
                transaction = new Transaction { Message = "Creación del plan de negocio exitoso", State = TransactionState.Ok };
            }
            catch (Exception e)
            {
                // Any exception, including one thrown inside a detail step, rolls back and reaches
                // the caller as a Warning carrying the exception message.
                ADB.Rollback(tr);
                transaction.Message = e.Message;
                transaction.State = TransactionState.Warning;
            }
            return transaction;
        }
    }
}
