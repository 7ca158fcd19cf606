/*
 * Inserts one person row into ges_personas from a dynamic model and reports the outcome in a
 * PPE.Utils.Transaction instead of throwing. The caller's transaccion is handed to the insert, and
 * the insert's result decides between the Ok and Error states.
 */
using System;

namespace BL.Gestion
{
    public partial class EmpleadoBl
    {
        public PPE.Utils.Transaction CrearPersona(dynamic model, dynamic transaccion)
        {
            var transaction = new PPE.Utils.Transaction();

            try
            {

                // When there is no photo, the Foto column gets an empty string; otherwise it gets
                // the photo's Path.
                var identificador = (model.Foto != null) ? model.Foto.Path : "";

                // CONCAT_WS builds NombreCompleto in SQL and skips NULL parts, so "Ana", NULL,
                // "Ruiz", "Gil" gives "Ana Ruiz Gil". FechaNacimiento is parsed as day/month/year,
                // such as "05/03/1990".
                var sql =
                    "INSERT INTO ges_personas (Foto, Documento, GenTipoDocumentoId, PrimerNombre, SegundoNombre, PrimerApellido, SegundoApellido, NombreCompleto, GenSexoId, Correo,  "+
                    "FechaNacimiento, GenRHId, GenEstadoCivilId, Direcciones, Telefonos, Celulares) VALUES " +
                    "(@Foto, @Documento, @TipoDocumentoId, @PrimerNombre, @SegundoNombre, @PrimerApellido, @SegundoApellido, CONCAT_WS(' ', @PrimerNombre, @SegundoNombre, @PrimerApellido, @SegundoApellido), @SexoId, @Correo, " +
                    "STR_TO_DATE(@FechaNacimiento, '%d/%m/%Y'), @RHId, @EstadoCivilId, @Direcciones, @Telefonos, @Celulares)";

                // Property names must match the @ placeholders. The model's singular Direccion,
                // Telefono and Celular feed the plural columns.
                var data = new
                {
                    Foto = identificador,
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

                dynamic resultado = DAL.ADB.Insert(sql, data, transaccion);

                // A zero or negative insert result counts as a failed registration.
                if (resultado <= 0)
                {
                    transaction = new PPE.Utils.Transaction()
                    {
                        Message = "No fue posible registrar el empleado como persona en el sistema. Verifique e intente nuevamente",
                        State = PPE.Utils.TransactionState.Error,
                    };
                }
                else
                {
                    transaction.State = PPE.Utils.TransactionState.Ok;
                    // Result carries the positive value returned by the insert.
                    transaction.Result = resultado;
                }


            }
            catch(Exception ex)
            {
                // Any exception is reported through the returned Message and is not rethrown,
                // including binding errors when the dynamic model lacks a member.
                transaction.State = PPE.Utils.TransactionState.Error;
                transaction.Message = ex.Message;
            }

            return transaction;

        }


    }
}
