/*
 * Updates an existing employee and its related records inside one database transaction. The
 * personal data step runs first, then the ges_empleados row, then emergency contact, spouse,
 * children and salary distribution, all sharing the same transaction handle. Each step is checked
 * right after it runs, and the first failure rolls everything back and returns a Failed result
 * with that step's message. The transaction is committed only when every step has passed. An Ok
 * result is returned after the commit.
 */
using System;
using DAL;
using PPE.Utils;
using MySql.Data.MySqlClient;

namespace BL.Gestion
{
    public partial class EmpleadoBl
    {
        /// <summary>
        /// The model is dynamic, so a missing member such as InformacionLaboral only fails at
        /// runtime. That binder exception lands in the catch below, which rolls back.
        /// </summary>
        public Transaction Editar(dynamic model)
        {
            // This single transaction is passed to every helper and to the update, so a rollback
            // at any point also undoes the steps that already succeeded.
            var transaction = DAL.ADB.GetTransaction();
            // This is the default result that the failure branches fill in; the success path
            // replaces it with a new instance.
            Transaction tran = new Transaction();

            try
            {
                // The result is cast with as, so a value that is not a Transaction becomes null.
                // The State check on the next line would then throw into the catch block.
                var datosBasicosResult = ActualizarPersona(model.DatosBasicos, transaction) as Transaction;

                // Only State Error counts as a failure here, and it is reported to the caller as
                // Failed. Any other state lets the edit go on to the next step.
                if (datosBasicosResult.State == TransactionState.Error)
                {
                    tran.Message = datosBasicosResult.Message;
                    tran.State = TransactionState.Failed;
                    DAL.ADB.Rollback(transaction);
                    return tran;
                }

                // Date columns are parsed with STR_TO_DATE and the '%d/%m/%Y' pattern. Callers
                // must therefore send these dates as day/month/four-digit-year strings, not ISO
                // strings.
                string sqlActualizarEmpleado = "UPDATE ges_empleados SET " +
                                    "GesUnidadNegocioId =                           @UnidadNegocioId, " +
                                    "GesAreaId =                                    @AreaId, " +
                                    "GesCargoId =                                   @CargoId, " +
                                    "ParRiesgoProfesionalId =                       @RiesgoProfesionalId, " +
                                    "ParEntidadSaludId =                            @EntidadSaludId, " +
                                    "ParEntidadPensionId =                          @EntidadPensionId, " +
                                    "ParEntidadCesantiaId =                         @EntidadCesantiasId, " +
                                    "FechaIngreso =                                 STR_TO_DATE(@FechaIngreso, '%d/%m/%Y'), " +
                                    "FechaRetiro =                                  STR_TO_DATE(@FechaRetiro, '%d/%m/%Y'), " +
                                    "Extension =                                    @Extension, " +
                                    "CorreoEmpresarial =                            @CorreoEmpresarial, " +
                                    "SalarioBase =                                  @SalarioBase, " +
                                    "BeneficiosNoPrestacionales =                   @BeneficiosNoPrestacionales, " +
                                    "BonoAlimentacion =                             @BonoAlimentacion, " +
                                    "Otros =                                        @Otros, " +
                                    "ParCajaCompId =                                @EntidadCajaId, " +
                                    "FechaPeriodoPrueba =                           STR_TO_DATE(@FechaPeriodoPrueba, '%d/%m/%Y'), " +
                                    "FechaTerminoContrato =                         STR_TO_DATE(@FechaTerminoContrato, '%d/%m/%Y'), " +
                                    "MotivoRetiro =                                 @MotivoRetiro," +
                                    "GesTiposContratoId =                           @GesTiposContrato," +
                                    "ObservacionGeneralSalario =                    @ObservacionesSalario, " +
                                    "NivelEstudio =                                 @NivelEstudio, " +
                                    "Profesion =                                    @Profesion " +
                                    "WHERE Id = @Id";

                // The property names here must match the @ placeholders in the SQL above. Several
                // of them are renamed from the model, for example CorreoInstitucional becomes
                // CorreoEmpresarial and TipoContratoId becomes GesTiposContrato. Renaming one side
                // without the other breaks the binding.
                var Parametros = new
                {
                    CargoId = model.InformacionLaboral.CargoId,
                    RiesgoProfesionalId = model.SeguridadSocial.TipoArlId,
                    EntidadSaludId = model.SeguridadSocial.TipoEpsId,
                    EntidadPensionId = model.SeguridadSocial.TipoFondoPensionId,
                    EntidadCesantiasId = model.SeguridadSocial.TipoCesantiaId,
                    EntidadCajaId = model.SeguridadSocial.TipoCajaCompId,
                    FechaIngreso = model.InformacionLaboral.FechaIngreso,
                    FechaRetiro = model.InformacionLaboral.FechaRetiro,
                    UnidadNegocioId = model.InformacionLaboral.UnidadNegocioId,
                    AreaId = model.InformacionLaboral.AreaId,
                    Extension = model.InformacionLaboral.Extension,
                    CorreoEmpresarial = model.InformacionLaboral.CorreoInstitucional,
                    FechaPeriodoPrueba = model.InformacionLaboral.FechaPeriodoPrueba,
                    FechaTerminoContrato = model.InformacionLaboral.FechaTerminacionContrato,
                    MotivoRetiro = model.InformacionLaboral.MotivoRetiro,
                    NivelEstudio = model.InformacionLaboral.NivelEstudio,
                    Profesion = model.InformacionLaboral.Profesion,
                    GesTiposContrato = model.InformacionLaboral.TipoContratoId,
                    SalarioBase = model.InformacionSalarial.ValorSalario,
                    BeneficiosNoPrestacionales = model.InformacionSalarial.ValorBeneficioPrestacional,
                    BonoAlimentacion = model.InformacionSalarial.BonosAlimentacion,
                    Otros = model.InformacionSalarial.Otros,
                    ObservacionesSalario = model.InformacionSalarial.ObservacionesSalario,
                    Id = model.EmpleadoId
                };

                // The WHERE clause targets a single Id, so a successful update is expected to
                // report at least one affected row.
                int rowsAffected = ADB.Update(sqlActualizarEmpleado, Parametros, transaction);

                // Zero rows is treated as a failure, for example when EmpleadoId matches no
                // employee. The personal data update from the first step is rolled back along with
                // it.
                if (rowsAffected <= 0)
                {
                    ADB.Rollback(transaction);
                    tran = new Transaction
                    {
                        Message = "No fue posible actualizar la información básico del empleado. Verifique e intente nuevamente",
                        State = TransactionState.Failed
                    };
                    return tran;
                }

                // The dynamic EmpleadoId is converted to long here, and the same value keys all of
                // the child-record helpers that follow.
                long empleadoId = model.EmpleadoId;
                // The child records are updated in a fixed order: contact, spouse, children,
                // salary distribution. Each one uses the same Error-to-Failed translation and
                // rollback as the first step.
                var contactoEmergenciaResult = ActualizarContactoEmergencia(empleadoId, model.ContactoEmergencia, transaction) as Transaction;

                if (contactoEmergenciaResult.State == TransactionState.Error)
                {
                    tran.Message = contactoEmergenciaResult.Message;
                    tran.State = TransactionState.Failed;
                    DAL.ADB.Rollback(transaction);
                    return tran;
                }

                var conyugueResult = ActualizarConyugue(empleadoId, model.Conyugue, transaction) as Transaction;

                if (conyugueResult.State == TransactionState.Error)
                {
                    tran.Message = conyugueResult.Message;
                    tran.State = TransactionState.Failed;
                    DAL.ADB.Rollback(transaction);
                    return tran;
                }

                // The helper receives both the children list and the parent Hijos object.
                var hijosResult = ActualizarHijos(empleadoId, model.Hijos.RegistroHijos, model.Hijos, transaction) as Transaction;

                if (hijosResult.State == TransactionState.Error)
                {
                    tran.Message = hijosResult.Message;
                    tran.State = TransactionState.Failed;
                    DAL.ADB.Rollback(transaction);
                    return tran;
                }

                // The helper likewise receives both the distribution list and the
                // InformacionSalarial object that holds it.
                var distribucionResult = ActualizarDistribucionSalarial(empleadoId, model.InformacionSalarial.RegistroDistribucion, model.InformacionSalarial, transaction) as Transaction;

                if (distribucionResult.State == TransactionState.Error)
                {
                    tran.Message = distribucionResult.Message;
                    tran.State = TransactionState.Failed;
                    DAL.ADB.Rollback(transaction);
                    return tran;
                }

                // The commit is reached only after all five checks have passed.
                DAL.ADB.Commit(transaction);

                tran = new Transaction()
                {
                    Message = "Actualización de empleado exitoso",
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                // An exception here marks tran as Failed and copies the exception's message.
                DAL.ADB.Rollback(transaction);
                tran.Message = ex.Message;
                tran.State = TransactionState.Failed;
            }

            // This single exit returns either the Ok result from the success path or the Failed
            // result built in the catch block.
            return tran;
        }

    }
}
