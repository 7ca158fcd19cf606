/*
 * Inserts one emergency contact row for an employee into ges_empleados_contactos_personales,
 * taking the contact fields from a dynamic model and linking them to the given employee id and the
 * current session user. A full name is built from the name parts before the insert, and the
 * caller's transaction object is handed to ADB.Insert with the parameters. The result comes back
 * as a Transaction: Accepted when the insert returns a positive value, Warning with a message
 * otherwise, and the exception message if anything throws.
 */
using System;
using System.Linq;
using System.Text;
using DAL;
using PPE.Utils;

namespace BL.Gestion
{
    public partial class EmpleadoBl
    {
        public Transaction CrearContactoEmergencia(long empleadoId, dynamic model, dynamic transaccion)
        {
            Transaction response = new Transaction();
            try
            {
                string sql = @"INSERT INTO ges_empleados_contactos_personales
                                    (GesEmpleadoId,
                                     GenParentescoId,
                                     PrimerNombre,
                                     SegundoNombre,
                                     PrimerApellido,
                                     SegundoApellido,
                                     NombreCompleto,
                                     Documento,
                                     Telefono,
                                     GenSexoId,
                                     ParTiposDocumentoId,
                                     Celular,
                                     UsuarioId)
                                VALUES
                                (@Empleado, @Parentesco, @PrimerNombre, @SegundoNombre, @PrimerApellido, @SegundoApellido, @NombreCompleto,
                                @Documento, @Telefono, @Sexo, @TipoDocumento, @Celular, @Usuario)
                    ";

                // The second name gets a space on each side so it sits between the first name and
                // first surname, and an empty one still leaves a single separating space, e.g.
                // "Ana"+" Lucia "+"Rojas" or "Ana"+" "+"Rojas".
                string SegundoNombreContacto = !string.IsNullOrEmpty(model.SegundoNombreContactoEmergencia) ? " " + model.SegundoNombreContactoEmergencia + " " : " ";
                // The second surname adds only a leading space, so the full name never ends in a
                // space: "Ana Lucia Rojas Diaz" or "Ana Rojas".
                string SegundoApellidoContacto = !string.IsNullOrEmpty(model.SegundoApellidoContactoEmergencia) ? " " + model.SegundoApellidoContactoEmergencia : "";

                StringBuilder NombreCompleto = new StringBuilder();
                NombreCompleto.Append(model.PrimerNombreContactoEmergencia);
                NombreCompleto.Append(SegundoNombreContacto);
                NombreCompleto.Append(model.PrimerApellidoContactoEmergencia);
                NombreCompleto.Append(SegundoApellidoContacto);

                // Property names must match the @ placeholders in sql, and transaccion is passed
                // through so the insert runs inside whatever transaction the caller supplied.
                var response_insert = ADB.Insert(sql, new
                {
                    Empleado = empleadoId,
                    Parentesco = model.TipoParentescoContactoEmergenciaId,
                    PrimerNombre = model.PrimerNombreContactoEmergencia,
                    SegundoNombre = model.SegundoNombreContactoEmergencia,
                    PrimerApellido = model.PrimerApellidoContactoEmergencia,
                    SegundoApellido = model.SegundoApellidoContactoEmergencia,
                    NombreCompleto = Convert.ToString(NombreCompleto),
                    Documento = model.DocumentoContactoEmergencia,
                    Telefono = model.TelefonoContactoEmergencia,
                    Sexo = model.SexoContactoEmergenciaId,
                    TipoDocumento = model.TipoDocumentoContactoEmergenciaId,
                    Celular = model.CelularContactoEmergencia,
                    Usuario = _sesion.Id
                }, transaccion);

                // A result of zero or less counts as no row written.
                if (response_insert <= 0)
                {
                    response = new Transaction { Message = "No fue posible registrar el contacto de emergencia en el sistema. Verifique e intente nuevamente", State = TransactionState.Warning};
                }
                else 
                {
                    response.State = TransactionState.Accepted;
                }

            }
            catch (Exception e)
            {
                // Only the message is set here and State is never set to Accepted, so a caller
                // that checks for Accepted sees the failure.
                response.Message = e.Message;
            }
            return response;
        }
    }
}
