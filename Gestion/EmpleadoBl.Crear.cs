/*
 * Registers an employee for a company in one database transaction. It looks the person up by
 * document number, refuses a person already registered for that company, and otherwise creates a
 * new person or updates the existing one. It then inserts the employee row and adds salary
 * distribution, emergency contact, spouse and children records. The same transaction object goes
 * to every helper, so their writes commit or roll back together. Any failing step rolls back and
 * returns a Transaction with State Error and that step's message, and the method commits only
 * after every step succeeds.
 */
using DAL;
using PPE.Utils;
using System;

namespace BL.Gestion
{
    public partial class EmpleadoBl
    {
        /// <summary>
        /// Because model is dynamic, a missing or misnamed member fails only at run time with a
        /// binder exception, which the catch block below turns into a rollback.
        /// </summary>
        public Transaction Crear(dynamic model)
        {

            // This is taken before the try so that the catch block and every early return can roll
            // back the same transaction.
            Object transaction = ADB.GetTransaction();

            Transaction trx = new Transaction();

            try
            {
                // A null result means no person with this document exists yet, which sends control
                // to the create branch below.
                long? PersonaId = PersonaBl.ConsultarIdPorDocumento(model.DatosBasicos.Documento);

                // The inner if has no braces of its own, so the duplicate check runs only when a
                // person was found.
                if (PersonaId != null)
                    if (ExistePersona(PersonaId.Value, model.EmpresaId))
                    {
                        trx.Message = "Esta persona ya se encuentra registrada praa esta Empresa. Verifique e intente nuevamente.";
                        trx.State = TransactionState.Error;
                        ADB.Rollback(transaction);
                        return trx;
                    }

                if (PersonaId == null)
                {
                    // On success, Result carries the new person's id, which is read back into
                    // PersonaId after the error check.
                    Transaction crearPersona = CrearPersona(model.DatosBasicos, transaction) as Transaction;

                    if (crearPersona.State == TransactionState.Error)
                    {
                        trx.Message = crearPersona.Message;
                        trx.State = TransactionState.Error;
                        ADB.Rollback(transaction);
                        return trx;
                    }

                    PersonaId = (long?)crearPersona.Result;
                }
                else
                {
                    // The found id is written into DatosBasicos so that the update step receives
                    // the person's id along with the submitted data.
                    model.DatosBasicos.PersonaId = PersonaId.Value;

                    Transaction actualizarPersona = ActualizarPersona(model.DatosBasicos, transaction) as Transaction;

                    if (actualizarPersona.State == TransactionState.Error)
                    {
                        trx.Message = actualizarPersona.Message;
                        trx.State = TransactionState.Error;
                        ADB.Rollback(transaction);
                        return trx;
                    }
                }

                // The dates arrive as text in day/month/four-digit-year form and are converted by
                // STR_TO_DATE inside the statement. Every @name must match a property of the
                // anonymous object below; for example, @GesTiposContrato is filled from
                // InformacionLaboral.TipoContratoId.
                var sql = "INSERT INTO ges_empleados (GesPersonaId, GesEmpresaId, GesCargoId,ParRiesgoProfesionalId, ParEntidadSaludId, ParEntidadPensionId,ParEntidadCesantiaId, ParCajaCompId, FechaIngreso, FechaRetiro, GesUnidadNegocioId, GesAreaId,Extension, CorreoEmpresarial, FechaPeriodoPrueba, SalarioBase, FechaTerminoContrato, MotivoRetiro,GesTiposContratoId, BeneficiosNoPrestacionales, BonoAlimentacion, Otros, ObservacionGeneralSalario, NivelEstudio,Profesion) VALUES (@PersonaId, @EmpresaId, @CargoId,@RiesgoProfesionalId, @EntidadSaludId, @EntidadPensionId,@EntidadCesantiasId, @EntidadCajaId,STR_TO_DATE(@FechaIngreso, '%d/%m/%Y'), STR_TO_DATE(@FechaRetiro, '%d/%m/%Y'), @UnidadNegocioId, @AreaId, @Extension, @CorreoEmpresarial, STR_TO_DATE(@FechaPeriodoPrueba, '%d/%m/%Y'), @SalarioBase,STR_TO_DATE(@FechaTerminoContrato, '%d/%m/%Y'), @MotivoRetiro,@GesTiposContrato, @BeneficiosNoPrestacionales, @BonoAlimentacion, @Otros, @ObservacionGeneralSalario, @NivelEstudio,@Profesion)";
                                    
                // PersonaId and EmpresaId take inferred property names. The rest are renamed to
                // match the SQL parameters, so renaming one here also requires renaming it in the
                // SQL.
                var data = new
                {
                    PersonaId,
                    model.EmpresaId,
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
                    CorreoEmpresarial= model.InformacionLaboral.CorreoInstitucional,
                    FechaPeriodoPrueba = model.InformacionLaboral.FechaPeriodoPrueba,
                    FechaTerminoContrato= model.InformacionLaboral.FechaTerminacionContrato,
                    MotivoRetiro = model.InformacionLaboral.MotivoRetiro,
                    NivelEstudio = model.InformacionLaboral.NivelEstudio,
                    Profesion = model.InformacionLaboral.Profesion,
                    GesTiposContrato = model.InformacionLaboral.TipoContratoId,
                    SalarioBase = model.InformacionSalarial.ValorSalario,
                    BeneficiosNoPrestacionales = model.InformacionSalarial.ValorBeneficioPrestacional,
                    BonoAlimentacion = model.InformacionSalarial.BonosAlimentacion,
                    Otros = model.InformacionSalarial.Otros,
                    ObservacionGeneralSalario = model.InformacionSalarial.ObservacionesSalario,
                };

                long? idInsertado = ADB.Insert(sql, data, transaction);

                // This is a lifted comparison, so a null result is not less than or equal to 0 and
                // passes this check. Convert.ToInt64 then turns that null into 0.
                if (idInsertado <= 0)
                {
                    ADB.Rollback(transaction);

                    trx = new Transaction() { Message = "No fue posible registrar el empleado en el sistema. Verifique e intente nuevamente", State = TransactionState.Error };

                    return trx;
                }

                long EmpleadoId = Convert.ToInt64(idInsertado);

                // A null list counts as 0, so no distribution call is made when the model omits
                // the list.
                var DistribucionSalarial = model.InformacionSalarial.DistribucionSalarial == null ? 0 : model.InformacionSalarial.DistribucionSalarial.Count;

                if (DistribucionSalarial > 0)
                {
                    Transaction trxDistribucion = CrearDistribucion(EmpleadoId, model.InformacionSalarial.DistribucionSalarial, transaction) as Transaction;

                    if (trxDistribucion.State == TransactionState.Error)
                    {
                        trx.Message = trxDistribucion.Message;
                        trx.State = TransactionState.Error;
                        ADB.Rollback(transaction);
                        return trx;
                    }
                }

                // Unlike the other child records, the emergency contact is created
                // unconditionally.
                Transaction trxContactoEmergencia = CrearContactoEmergencia(EmpleadoId, model.ContactoEmergencia, transaction) as Transaction;

                if (trxContactoEmergencia.State == TransactionState.Error)
                {
                    trx.Message = trxContactoEmergencia.Message;
                    trx.State = TransactionState.Error;
                    ADB.Rollback(transaction);
                    return trx;
                }

                // The spouse record is written only when the RegistroConyugue flag is true, and
                // only DetalleConyugue is passed to the helper.
                if (model.Conyugue.RegistroConyugue)
                {
                    Transaction trxConyugue = CrearConyugue(EmpleadoId, model.Conyugue.DetalleConyugue, transaction) as Transaction;

                    if (trxConyugue.State == TransactionState.Error)
                    {
                        trx.Message = trxConyugue.Message;
                        trx.State = TransactionState.Error;
                        ADB.Rollback(transaction);
                        return trx;
                    }
                }

                // The whole Hijos object goes to CrearHijos, but the count taken from ListadoHijos
                // decides whether the call happens at all.
                var Hijos = model.Hijos.ListadoHijos == null ? 0 : model.Hijos.ListadoHijos.Count;

                if (Hijos > 0)
                {
                    Transaction trxHijos = CrearHijos(EmpleadoId, model.Hijos, transaction) as Transaction;

                    if (trxHijos.State == TransactionState.Error)
                    {
                        trx.Message = trxHijos.Message;
                        trx.State = TransactionState.Error;
                        ADB.Rollback(transaction);
                        return trx;
                    }
                }

                // This is the only commit, reached only when every earlier step has returned
                // without an error.
                ADB.Commit(transaction);

                // A new Transaction replaces trx here, so the success message and Ok state are
                // what the caller receives.
                trx = new Transaction() { Message = "Creación de empleado exitoso", State = TransactionState.Ok };
            }
            catch (Exception ex)
            {
                // Any exception, from the database or from dynamic member access, rolls back and
                // returns the exception text in trx.
                ADB.Rollback(transaction);
                trx.Message = ex.Message;
            }

            return trx;
        }
    }
}
