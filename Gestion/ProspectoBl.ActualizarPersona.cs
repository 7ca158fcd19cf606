/*
 * Updates one row of ges_personas inside a transaction supplied by the caller and reports the
 * outcome as a Transaction object. The SQL is built from the model, with the Foto column included
 * only when a photo is present. If no row is affected, the caller's transaction is rolled back and
 * an advisory message is returned. Otherwise the affected-row count becomes the result.
 */
using System;
using PPE.Utils;
using MySql.Data.MySqlClient;
using DAL;

namespace BL.Gestion
{
    public partial class ProspectoBl
    {
        public Transaction ActualizarPersona(dynamic model, dynamic transaccion)
        {
            Transaction transaction = new Transaction();
            try
            {
                // Leaving Foto out of the SET list keeps the stored photo when the model carries
                // none.
                var otroDB = model.Foto != null ? "Foto = @Foto," : "";
                // CONCAT_WS skips NULL parts, so names "Ana", NULL, "Ruiz", "Paz" give "Ana Ruiz
                // Paz". FechaNacimiento must be day/month/year text, such as "05/03/1990". Rows
                // with EsSuperAdmin set never match.
                var UpdateQueryPersona = "UPDATE ges_personas SET Documento = @Documento," + otroDB + "GenTipoDocumentoId = @TipoDocumentoId,PrimerNombre = @PrimerNombre,SegundoNombre = @SegundoNombre,PrimerApellido = @PrimerApellido,SegundoApellido = @SegundoApellido,NombreCompleto = CONCAT_WS(' ', @PrimerNombre, @SegundoNombre, @PrimerApellido, @SegundoApellido),GenSexoId = @SexoId,Correo = @Correo,FechaNacimiento = STR_TO_DATE(@FechaNacimiento, '%d/%m/%Y'), GenRHId = @RHId, GenEstadoCivilId = @EstadoCivilId, Direcciones = @Direcciones, Telefonos = @Telefonos, Celulares = @Celulares WHERE Id = @Id AND EsSuperAdmin = 0 ";
                var idPersona = model.PersonaId;
                // When there is no photo this empty value is still passed, but the SQL does not
                // reference it.
                var fotoPath = model.Foto != null ? model.Foto.Path : "";
                var preUpdateRegistroPersona = new
                {
                    Id = idPersona,
                    Foto = fotoPath,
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
                };
                var dbPersona = ADB.Update(UpdateQueryPersona, preUpdateRegistroPersona, transaccion);
                // Zero covers an unknown Id as well as a super-admin row.
                if (dbPersona <= 0)
                {
                    ADB.Rollback(transaccion);
                    transaction = new Transaction { Message = "No fui posible actualizar el empleado como persona en el sistema. Verifique e intente nuevamente", State = TransactionState.Adviced };
                    return transaction;
                }
                transaction.State = TransactionState.Ok;
                transaction.Result = dbPersona;
            }
            catch (Exception ex)
            {
                // Only the message is recorded here, and State keeps whatever the constructor set.
                transaction.Message = ex.Message;
            }
            return transaction;
        }
    }
}
