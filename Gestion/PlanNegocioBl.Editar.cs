/*
 * Edits a business plan inside one database transaction opened through ADB. It first rejects the
 * edit if another active plan already exists for the same company, business unit and year. It then
 * updates the plan header and hands the monthly plan and resource edits to EditarPlanMensual and
 * EditarPlanRecursos on the same connection. Each failing step rolls back and returns an error
 * Transaction. The transaction is committed only when every step passes.
 */
using DAL;
using PPE.Utils;
using System;
using System.Data.SqlClient;

namespace BL.Gestion
{
    public partial class PlanNegocioBl
    {
        /// <summary>
        /// The model is dynamic, so the DetallePlan members are resolved at runtime; a missing
        /// member throws and is handled by the catch block.
        /// </summary>
        public Transaction Editar(dynamic model)
        {
            var conn = ADB.GetTransaction();
            var transaction = new Transaction();
            try
            {

                //Validar que no exista ese plan de negocio
                var queryVerficiar = @"
                                        SELECT Count(1) 
                                        FROM ges_empresas_plan_negocio gplan
                                        WHERE gplan.GesEmpresaId = @EmpresaId AND gplan.GesUnidadNegocioId = @UnidadId AND gplan.Anio = @Anio AND gplan.Id <> @Id AND gplan.Estado = 1
                                    ";

                // The count leaves out the plan's own Id and any row whose Estado is not 1, so
                // saving a plan unchanged for its own year passes. If active plan 9 shares
                // company, unit and year with plan 7, editing plan 7 counts 1 and stops here.
                int existe = ADB.Query<int>(queryVerficiar, new { Id = model.DetallePlan.Id, EmpresaId = model.DetallePlan.EmpresaId, UnidadId = model.DetallePlan.UnidadNegocioId, Anio = model.DetallePlan.Anio });

                if (existe > 0)
                {
                    transaction.Message = "Ya se encuentra registrado un plan de negocio para el año seleccionado. Verifique e intente nuevamente";
                    transaction.State = TransactionState.Error;

                    // The transaction was already opened above, so it is rolled back even though
                    // nothing has been written yet.
                    ADB.Rollback(conn);
                    return transaction;
                }

                //Query para actualizar el plan de negocio
                var queryEmpresa = @"
                                        UPDATE ges_empresas_plan_negocio
                                        SET GesUnidadNegocioId = @UnidadId,
                                        Nombre = @Nombre,
                                        Anio = @Anio,
                                        MetaAnual = @MetaAnual,
                                        PromedioMensual = @PromedioMensual,
                                        UsuarioId = @UsuarioId
                                        Where Id = @Id
                                    ";

                // EmpresaId is not in the SET list, so the plan keeps its company; UsuarioId comes
                // from the current session.
                int result = ADB.Update(queryEmpresa, new { Id = model.DetallePlan.Id, UnidadId = model.DetallePlan.UnidadNegocioId, Nombre = model.DetallePlan.Nombre, 
                                                            Anio = model.DetallePlan.Anio, MetaAnual = model.DetallePlan.MetaAnual, PromedioMensual = model.DetallePlan.PromedioMensual, UsuarioId = _sesion.Id }, conn);

                // Zero affected rows means no plan matched this Id.
                if (result <= 0)
                {
                    transaction = new Transaction
                    {
                        Message = "No fue posible actualizar el plan de negocio. Verifique e intente nuevamente",
                        State = TransactionState.Error
                    };

                    ADB.Rollback(conn);
                    return transaction;

                }

                transaction.State = TransactionState.Ok;
                transaction.Result = model.DetallePlan.Id;

                //Ahora vamos a editar mensualmente el plan de negocio
                var queryPlanMensualEditar = this.EditarPlanMensual(model.DetallePlan.Id, model, conn) as Transaction;

                // The monthly step counts as failed only when it reports Warning; its message is
                // kept, but the state becomes Error.
                if (queryPlanMensualEditar.State == TransactionState.Warning)
                {
                    transaction.Message = queryPlanMensualEditar.Message;
                    transaction.State = TransactionState.Error;

                    ADB.Rollback(conn);
                    return transaction;
                }

                var queryRecursoMensualEditar = this.EditarPlanRecursos(model.DetallePlan.Id, model, conn) as Transaction;

                if (queryRecursoMensualEditar.State == TransactionState.Error)
                {
                    transaction.Message = queryRecursoMensualEditar.Message;
                    transaction.State = TransactionState.Error;

                    ADB.Rollback(conn);
                    return transaction;
                }

                // The commit runs only after both child edits have succeeded on the same
                // connection.
                ADB.Commit(conn);

                // This new object replaces the earlier one, so Result is not set on a successful
                // return.
                transaction = new Transaction { Message = "Edición del plan de negocio exitoso", State = TransactionState.Ok };
            }
            catch (Exception e)
            {
                ADB.Rollback(conn);
                transaction.Message = e.Message;
                transaction.State = TransactionState.Error;
            }

            return transaction;


        }




    }
}
