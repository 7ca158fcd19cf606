/*
 * Registers a prospect in one database transaction. It first finds the person by document number
 * and creates or updates that person, then inserts the prospect row, its labour and salary row,
 * and an optional salary distribution. Every call that writes data receives the same transaction
 * handle, so a failure at any step rolls back all earlier writes. A Transaction result tells the
 * caller the outcome and carries a message for the user.
 */
using DAL;
using PPE.Utils;
using System;
using System.Linq.Expressions;

namespace BL.Gestion
{
    public partial class ProspectoBl
    {
        /// <summary>
        /// Metodo para guardar el prospecto en sistema
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public Transaction Crear(dynamic model)
        {
            // A single transaction handle is opened before any query and passed to every helper
            // and insert, so they all work inside one unit of work. Each exit path must either
            // roll it back or commit it.
            object _transaccionBd = ADB.GetTransaction();
            // This default result is returned unchanged only by the exception path, which sets
            // just its message.
            Transaction trn = new Transaction();
            try
            {
                //Consulta por si ya existe el prospecto
                long? PersonaId = PersonaBl.ConsultarIdPorDocumento(model.DatosBasicos.Documento);
                // The duplicate check runs only for a person who already exists, because a newly
                // created person cannot yet have a prospect.
                if (PersonaId != null)
                {
                    // A duplicate is a prospect with the same company, person and job position
                    // (CargoId). Nothing has been written yet, but the transaction still has to be
                    // released.
                    if (ExisteProspecto(model.EmpresaId, PersonaId.Value, model.InformacionLaboral.CargoId))
                    {
                        ADB.Rollback(_transaccionBd);
                        return new Transaction { Message = "Ya existe un registro con este Nombre y Modalidad de Pago.", State = TransactionState.Error };
                    }
                }

                // A missing person is created inside the same transaction, so a later rollback
                // also removes the new person record.
                if (PersonaId == null)
                {
                    //procedimiento para crear la persona
                    Transaction _transaccion3 = CrearPersona(model.DatosBasicos, _transaccionBd) as Transaction;
                    // If person creation fails, its message is passed on and everything is rolled
                    // back before any prospect row is written.
                    if (_transaccion3.State == TransactionState.Error)
                    {
                        trn.Message = _transaccion3.Message;
                        trn.State = TransactionState.Error;

                        ADB.Rollback(_transaccionBd);
                        return trn;
                    }
                    // The person helper returns the new person id in Result. The prospect insert
                    // uses this id.
                    PersonaId = (long?)(_transaccion3.Result);
                }
                else
                {
                    //procedimiento para actualizar la persona
                    model.DatosBasicos.PersonaId = PersonaId.Value;
                    // The existing person's id is copied into the basic data before the update, so
                    // the update targets that record.
                    Transaction _transaccion4 = ActualizarPersona(model.DatosBasicos, _transaccionBd) as Transaction;
                    // Only an Adviced state from the update stops the process, and it is reported
                    // to the caller as Error. Any other state lets creation continue.
                    if (_transaccion4.State == TransactionState.Adviced)
                    {
                        trn.Message = _transaccion4.Message;
                        trn.State = TransactionState.Error;

                        ADB.Rollback(_transaccionBd);
                        return trn;
                    }
                }

                //Crear el prospecto
                string sql1 = "INSERT INTO ges_prospectos ( GesEmpresaId, GesPersonaId, UsuarioId) " +
                                "VALUES (@EmpresaId, @PersonaId, @Usuario) ";
                // The insert returns the new prospect id. This id links the labour row and the
                // salary distribution to the prospect.
                long? _prospectoId = ADB.Insert(sql1, new
                {
                    EmpresaId = model.EmpresaId,
                    PersonaId = PersonaId,
                    Usuario = _sesion.Id
                }, _transaccionBd);

                // With a null id the lifted comparison is false, so only a value of zero or less
                // triggers the rollback here.
                if (_prospectoId <= 0)
                {
                    ADB.Rollback(_transaccionBd);
                    // The same user message is used whether the prospect insert or the
                    // labour-information insert fails.
                    trn = new Transaction { Message = "No fui posible registrar el prospecto en el sistema. Verifique e intente nuevamente", State = TransactionState.Error };
                    return trn;
                }


                //crear la informacion laboral
                string sql2 =
                    "INSERT INTO ges_prospectos_info_laboral (GesProspectoId, GesUnidadNegocioId, GesAreaId, GesCargoId,  " +
                    "GesTiposContratoId, GenModalidadPagoId, SalarioBase, BeneficioNoPrestacional, BonoAlimentacion, Otros, AuxilioTransporte, Cesantia, PorcentajeCesantia, InteresCesantia, PorcentajeInteresCesantia, " +
                    "PrimaServicio, PorcentajePrimaServicio, Vacaciones, ProrcentajeVacaciones, SubtotalPrestacionSocial, PorcentajeSubtotalPrestacionSocial, Pension, PorcentajePension, Salud, PorcentajeSalud, Arl, PorcentajeArl, " +
                    "SeguridadSocial, PorcentajeSeguridadSocial, CajaCompensacion, PorcentajeCajaCompensacion, Icbf, PorcentajeIcbf, Sena, PorcentajeSena, " +
                    "AportesParafiscales, ProcentajeAportesParafiscales, Indemnizacion, Subtotal, TotalRecibido, TotalCostoCompania, UsuarioId,ObservacionesSalario) " +
                    "VALUES (@GesProspectoId, @GesUnidadNegocioId, @GesAreaId, @GesCargoId, @GesTiposContratoId, @GenModalidadPagoId," +
                    "@SalarioBase,@BeneficioNoPrestacional,@BonoAlimentacion, @Otros,@AuxilioTransporte, @Cesantia, @PorcentajeCesantia, @InteresCesantia, " +
                    "@PorcentajeInteresCesantia, @PrimaServicio, @PorcentajePrimaServicio, @Vacaciones, @ProrcentajeVacaciones, @SubtotalPrestacionSocial, " +
                    "@PorcentajeSubtotalPrestacionSocial, @Pension, @PorcentajePension, @Salud, @PorcentajeSalud, @Arl, @PorcentajeArl, @SeguridadSocial, @PorcentajeSeguridadSocial, " +
                    "@CajaCompensacion, @PorcentajeCajaCompensacion, @Icbf, @PorcentajeIcbf, @Sena, @PorcentajeSena, @AportesParafiscales, @ProcentajeAportesParafiscales, " +
                    "@Indemnizacion, @Subtotal, @TotalRecibido, @TotalCostoCompania, @Usuario,@ObservacionesSalario )";

                // Each property name here becomes an @parameter in sql2 and must match that name
                // exactly, including spellings such as ProrcentajeVacaciones and
                // ProcentajeAportesParafiscales. Values come from four model sections: labour
                // data, salary data, social security (SeguridadSocial) and deductions
                // (ProspectoDeduccion). For example, SubtotalPrestacionSocial is filled from
                // ValorPrestacionServicios.
                var _campos2 = new
                {
                    GesProspectoId = _prospectoId,
                    GesUnidadNegocioId = model.InformacionLaboral.UnidadNegocioId,
                    GesAreaId = model.InformacionLaboral.AreaId,
                    GesCargoId = model.InformacionLaboral.CargoId,
                    GesTiposContratoId = model.InformacionLaboral.TipoContratoId,
                    GenModalidadPagoId = model.InformacionLaboral.ModalidadPagoId,
                    SalarioBase = model.InformacionSalarial.ValorSalario,
                    BeneficioNoPrestacional = model.InformacionSalarial.ValorBeneficioPrestacional,
                    BonoAlimentacion = model.InformacionSalarial.BonosAlimentacion,
                    Otros = model.InformacionSalarial.Otros,
                    AuxilioTransporte = model.InformacionSalarial.AuxilioTransporte,
                    Cesantia = model.SeguridadSocial.ValorCesantia,
                    PorcentajeCesantia = model.SeguridadSocial.PorcentajeCesantia,
                    InteresCesantia = model.SeguridadSocial.ValorInteresCesantia,
                    PorcentajeInteresCesantia = model.SeguridadSocial.PorcentajeInteresCesantia,
                    PrimaServicio = model.SeguridadSocial.ValorPrimaServicios,
                    PorcentajePrimaServicio = model.SeguridadSocial.PorcentajePrimaServicios,
                    Vacaciones = model.SeguridadSocial.ValorVacaciones,
                    ProrcentajeVacaciones = model.SeguridadSocial.PorcentajeVacacion,
                    SubtotalPrestacionSocial = model.SeguridadSocial.ValorPrestacionServicios,
                    PorcentajeSubtotalPrestacionSocial = model.SeguridadSocial.PorcentajePrestacionServicios,
                    Pension = model.SeguridadSocial.ValorPension,
                    PorcentajePension = model.SeguridadSocial.PorcentajePension,
                    Salud = model.SeguridadSocial.ValorSalud,
                    PorcentajeSalud = model.SeguridadSocial.PorcentajeSalud,
                    Arl = model.SeguridadSocial.ValorArl,
                    PorcentajeArl = model.SeguridadSocial.PorcentajeArl,
                    SeguridadSocial = model.SeguridadSocial.ValorSeguridadSocial,
                    PorcentajeSeguridadSocial = model.SeguridadSocial.PorcentajeSeguridadSocial,
                    CajaCompensacion = model.SeguridadSocial.ValorCajaCompensacion,
                    PorcentajeCajaCompensacion = model.SeguridadSocial.PorcentajeCajaCompensacion,
                    Icbf = model.SeguridadSocial.ValorIcbf,
                    PorcentajeIcbf = model.SeguridadSocial.PorcentajeIcbf,
                    Sena = model.SeguridadSocial.ValorSena,
                    PorcentajeSena = model.SeguridadSocial.PorcentajeSena,
                    AportesParafiscales = model.SeguridadSocial.ValorAporteParafiscal,
                    ProcentajeAportesParafiscales = model.SeguridadSocial.PorcentajeAporteParafiscal,
                    Subtotal = model.ProspectoDeduccion.ValorSubtotal,
                    Indemnizacion = model.ProspectoDeduccion.ValorIndemnizacion,
                    TotalRecibido = model.ProspectoDeduccion.ValorTotalRecibido,
                    TotalCostoCompania = model.ProspectoDeduccion.ValorTotalCosto,
                    ObservacionesSalario = model.InformacionSalarial.ObservacionesSalario,
                    Usuario = _sesion.Id
                };
                // The labour and salary row is tied to the prospect through GesProspectoId. It
                // also records the session user, like the prospect row.
                long? _informacionLaboralId = ADB.Insert(sql2, _campos2, _transaccionBd);
                // A failure here also undoes the prospect insert and any person insert or update,
                // because they share the transaction.
                if (_informacionLaboralId <= 0)
                {
                    ADB.Rollback(_transaccionBd);
                    trn = new Transaction { Message = "No fui posible registrar el prospecto en el sistema. Verifique e intente nuevamente", State = TransactionState.Error };
                    return trn;
                }

                //Crear las otras modalidades de salario
                if (model.InformacionSalarial.DistribucionSalarial != null && model.InformacionSalarial.DistribucionSalarial.Count > 0)
                {
                    // The distribution is written only when the list exists and has at least one
                    // item. The prospect id is converted to a plain long, because it passed the
                    // earlier check here.
                    Transaction _transaccion6 = CrearDistribucion(Convert.ToInt64(_prospectoId), model.InformacionSalarial.DistribucionSalarial, _transaccionBd) as Transaction;
                    // This step is stricter than the earlier ones: any state other than Successful
                    // aborts and rolls back the whole creation.
                    if (_transaccion6.State != TransactionState.Successful)
                    {
                        trn.Message = _transaccion6.Message;
                        trn.State = TransactionState.Error;

                        ADB.Rollback(_transaccionBd);
                        return trn;
                    }
                }

                // The commit happens only after every insert has succeeded, so a prospect is never
                // saved without its labour information.
                ADB.Commit(_transaccionBd);
                // A new result object replaces the default one, and the success state is set to
                // Ok.
                trn = new Transaction { Message = "Creación de prospecto exitoso", State = TransactionState.Ok };

            }
            catch (Exception ex)
            {
                // Any exception from a query or a helper ends up here. The exception text becomes
                // the result message and all writes are rolled back.
                trn.Message = ex.Message;
                ADB.Rollback(_transaccionBd);

            }
            // The success path and the exception path both return through this single point.
            return trn;
        }
    }
}
