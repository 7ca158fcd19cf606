/*
 * Updates one person row inside a transaction the caller supplies and reports the outcome as a
 * Transaction object. ActualizarPersona builds the UPDATE text, binds the model's fields to it,
 * and rolls back the caller's transaction itself when no row is affected. On success it does not
 * commit, so the caller commits.
 */
using DAL;
using PPE.Utils;
using System;

namespace BL.Gestion
{
    public partial class EmpleadoBl
    {
        public Transaction ActualizarPersona(dynamic model, dynamic transaccion)
        {
            Transaction transaction = new Transaction();

            try
            {
                // The photo column is added to the SET list only when the model carries a photo,
                // so an update without one keeps the stored photo.
                string defineFoto = (model.Foto != null) ? "Foto = @Foto," : "";

                // NombreCompleto is rebuilt from the four name parts with CONCAT_WS, which skips
                // NULL parts. The date must arrive as day/month/year, e.g. "05/03/1990". Rows with
                // EsSuperAdmin set never match the WHERE clause.
                string updateCmd = "UPDATE ges_personas SET Documento = @Documento," + defineFoto
                    + "GenTipoDocumentoId = @TipoDocumentoId,PrimerNombre = @PrimerNombre,"
                    + "SegundoNombre = @SegundoNombre,PrimerApellido = @PrimerApellido,SegundoApellido = @SegundoApellido,NombreCompleto = CONCAT_WS(' ', @PrimerNombre, @SegundoNombre, @PrimerApellido, @SegundoApellido),"
                    + "GenSexoId = @SexoId,Correo = @Correo,FechaNacimiento = STR_TO_DATE(@FechaNacimiento, '%d/%m/%Y'), "
                    + "GenRHId = @RHId, GenEstadoCivilId = @EstadoCivilId, Direcciones = @Direcciones, Telefonos = @Telefonos, "
                    + "Celulares = @Celulares WHERE Id = @Id AND EsSuperAdmin = 0 ";

                dynamic resultado = ADB.Update(updateCmd, new
                {
                    Id = model.PersonaId,
                    Foto = ((model.Foto) != null) ? model.Foto.Path : "",
                    Documento = model.Documento,
                    TipoDocumentoId = model.TipoDocumentoId,
                    PrimerNombre = model.PrimerNombre,
                    SegundoNombre = model.SegundoNombre,
                    PrimerApellido = model.PrimerApellido,
                    SegundoApellido = model.SegundoApellido,
                    SexoId = model.SexoId,
                    Correo = model.Correo,
                    FechaNacimiento = model.FechaNacimiento,
                    RHId = model.RHId,
                    EstadoCivilId = model.EstadoCivilId,
                    Direcciones = model.Direccion,
                    Telefonos = model.Telefono,
                    Celulares = model.Celular
                },
                transaccion);

                // A missing Id and a super-admin target both give zero here, and both roll back
                // the shared transaction and return Error with a message.
                if (resultado <= 0)
                {
                    ADB.Rollback(transaccion);

                    transaction = new Transaction
                    {
                        Message = "No fue posible actualizar el empleado como persona en el sistema. Verifique e intente nuevamente",
                        State = TransactionState.Error
                    };
                }
                else
                {
                    transaction.State = TransactionState.Ok;
                    // Result holds the positive value returned by ADB.Update.
                    transaction.Result = resultado;
                }
            }
            catch (Exception ex)
            {
                // Only the message is set here, so State keeps its default and Result stays unset.
                transaction.Message = ex.Message;
            }

            return transaction;
        }
    }
}
