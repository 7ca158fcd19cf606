/*
 * Edits an hours-worked activity entry by retiring the stored row and inserting a replacement with
 * the submitted values. Calendar and overlap checks on the user and date run first, and each
 * rejection returns at once with an explanatory message. The two writes share one database
 * transaction, so the old row is retired only if the new one is also saved. Any exception is
 * turned into the returned message.
 */
using System;
using DAL;
using BL.General;
using PPE.Utils;
using BL.Parametrizacion;
using BL.Gestion;

namespace BL.HorasHombre
{
    public partial class ActividadBl
    {
        public Transaction Editar(dynamic model, long usuarioId)
        {
            Transaction transaction = new Transaction();
            try
            {
                if (ValidarCierreRegistro(usuarioId, model.Fecha))
                {
                    transaction.Message = "Error, esta fecha ya se encuentra cerrada.";
                    return transaction;
                }

                // The record's own Id is passed together with the hour range.
                if (ValidarHoraRegistrada(usuarioId, model.Fecha, model.HoraInicio, model.HoraFin, model.Id))
                {
                    transaction.Message = "Error, ya tienes registros sobre este rango de horas.";
                    return transaction;
                }

                // Working dates skip this check and the next one. A non-working date must pass
                // both the holiday-closure check and the per-user novelty check.
                if (!ValidarFechaHabil(model.Fecha) && !ValidarCierreFestivos(model.Fecha))
                {
                    transaction.Message = "Error, esta fecha ya se encuentra cerrada.";
                    return transaction;
                }

                if (!ValidarFechaHabil(model.Fecha) && !ValidarFechaNovedad(usuarioId, model.Fecha))
                {
                    transaction.Message = "Error, esta fecha no es habil por novedad.";
                    return transaction;
                }

                if (ValidarFechaFutura(model.Fecha))
                {
                    transaction.Message = "Error, no puedes registrar actividades sobre fechas futuras.";
                    return transaction;
                }

                // This handle ties the update, insert, commit and rollback together into one unit
                // of work.
                var by = ADB.GetTransaction();
                try
                {
                    // The old version is marked with Estado = 0 rather than removed. The user
                    // filter limits the change to rows owned by the caller.
                    var sql = "UPDATE hoh_actividad SET Estado = 0 WHERE Id = @Id AND GesUsuarioId = @UsuarioId";
                    var param = new
                    {
                        Id = model.Id,
                        UsuarioId = usuarioId
                    };
                    ADB.Update(sql, param, by);

                    // STR_TO_DATE needs Fecha as day/month/four-digit year, and the hours as an
                    // unpadded 12-hour clock time such as "9:30 AM".
                    sql = "INSERT INTO hoh_actividad (GenCategoriaActividadId,ParTipoActividadId,GesEmpresaId,GesClienteId,TraOtId,ProPresupuestoId,Fecha,HoraInicial,HoraFinal,Observacion,GesUsuarioId)" +
                        "VALUES (@CategoriaActividadId,@TipoActividadId,@EmpresaId,@ClienteId,@OtId,@PresupuestoId,STR_TO_DATE(@Fecha, '%d/%m/%Y'),STR_TO_DATE(@HoraInicial, '%l:%i %p'),STR_TO_DATE(@HoraFinal, '%l:%i %p'),@Observacion,@UsuarioId)";
                    // The category column is filled from TipoRegistroId, and Observacion is filled
                    // from Observaciones.
                    var cat = model.TipoRegistroId;
                    var tipo = model.TipoActividadId;
                    var empresa = model.EmpresaId;
                    var cliente = model.ClienteId;
                    var ot = model.OtId;
                    var pre = model.PresupuestoId;
                    var fecha = model.Fecha;
                    var horaInicio = model.HoraInicio;
                    var horaFin = model.HoraFin;
                    var obser = model.Observaciones;

                    var paramInsert = new
                    {
                        CategoriaActividadId = cat,
                        TipoActividadId = tipo,
                        EmpresaId = empresa,
                        ClienteId = cliente,
                        OtId = ot,
                        PresupuestoId = pre,
                        Fecha = fecha,
                        HoraInicial = horaInicio,
                        HoraFinal = horaFin,
                        Observacion = obser,
                        UsuarioId = usuarioId
                    };

                    ADB.Insert(sql, paramInsert, by);

                    ADB.Commit(by);
                    transaction.Message = "Transacción finalizada correctamente.";
                    transaction.State = TransactionState.Commit;
                }
                catch (Exception)
                {
                    // The rethrow lets the outer catch report the error message. State is then
                    // left without the Commit value.
                    ADB.Rollback(by);
                    throw;
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            return transaction;
        }
    }
}
