/*
 * Updates an approval hierarchy and its groups inside one database transaction. It reads the
 * record's stored type by Id and, only for four hierarchy types, writes the profitability
 * percentage. It then deactivates the existing groups and their users, recreates each group from
 * the model, and links that group's users to the new group's id. Any failure is reported through
 * the returned Transaction's message rather than thrown to the caller.
 */
#region Using Directives

using System;
using PPE.Utils;
using DAL;

#endregion

namespace BL.Gestion
{
    /// <summary>
    /// Entity to operate the database level object(s) for JerarquiaAprobacion
    /// </summary>
    public partial class JerarquiaAprobacionBl
    {
        #region Instance Methods

        /// <summary>
        /// This public method updates an existing record and its groups in the database
        /// </summary>
        /// <param name="model">Model is an object that represents the JerarquiaAprobacion model in the application</param>
        /// <returns>Transaction is an object that has transaction state like success/failure and exception details</returns>
        public Transaction Editar(dynamic model)
        {
            Transaction transaction = new Transaction();
            try
            {
                // These lookups run before the database transaction opens, so an error here
                // reaches the outer catch with nothing to roll back.
                var empleado = ConsultarEmpresaId(model.Id);
                var cliente = ConsultarClienteId(model.Id);
                var centroCosto = ConsultarCentroCostoId(model.Id);
                var jerarquiaAprobacionTipoId = ConsultarJerarquiaAprobacionTipoId(model.Id);

                var dbTransaction = ADB.GetTransaction();
                try
                {
                    // For an int-backed enum, GetHashCode returns the member's numeric value, so
                    // this matches the stored type id against four types. Records of any other
                    // type keep their Rentabilidad unchanged.
                    if (jerarquiaAprobacionTipoId == JerarquiaAprobacionTipo.PresupuestoInterno.GetHashCode() ||
                        jerarquiaAprobacionTipoId == JerarquiaAprobacionTipo.Cotizacion.GetHashCode() ||
                        jerarquiaAprobacionTipoId == JerarquiaAprobacionTipo.CancelacionPresupuesto.GetHashCode() ||
                        jerarquiaAprobacionTipoId == JerarquiaAprobacionTipo.CierrePresupuesto.GetHashCode())
                    {
                        var jerarquiaAprobacion = "UPDATE ges_jerarquias_aprobaciones SET Rentabilidad = @Rentabilidad WHERE Id = @JerarquiaAprobacionId";
                        var parameters = new { Rentabilidad = model.PorcentajeRentabilidad, JerarquiaAprobacionId = model.Id };
                        ADB.Update(jerarquiaAprobacion, parameters, dbTransaction);
                    }

                    // Users are deactivated before groups, and both happen before any insert, so
                    // the model's Grupos replace the old set rather than adding to it.
                    DesactivarGruposUsuarios(model.Id, dbTransaction);

                    DesactivarGrupos(model.Id, dbTransaction);

                    foreach (var grupo in model.Grupos)
                    {
                        // The returned id links this group's users. If it is null, .Value throws
                        // and the whole edit rolls back.
                        long? rentabilidadId = CrearJerarquiaAprobacionGrupo(
                            model.Id,
                            grupo.Grupo,
                            grupo.Orden,
                            _sesion,
                            dbTransaction,
                            grupo.PosicionRentabilidadId
                        );

                        foreach (var usuario in grupo.Usuarios)
                            CrearJerarquiaAprobacionGrupoUsuario(
                                model.Id,
                                rentabilidadId.Value,
                                usuario,
                                _sesion,
                                dbTransaction
                            );

                    }

                    ADB.Commit(dbTransaction);

                    transaction.Message = "Transacción finalizada correctamente";
                    transaction.State = TransactionState.Commited;
                }
                catch (Exception)
                {
                    ADB.Rollback(dbTransaction);
                    // Rethrowing lets the outer catch store the message. State is never set to
                    // Commited on this path.
                    throw;
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }
        #endregion
    }
}
