/*
 * Inserts one spouse contact row for an employee into ges_empleados_contactos_personales and
 * reports the outcome as a Transaction. Name parts, document, phones, sex and document type are
 * read from a dynamic model, a full name is assembled from the name parts, and the insert runs
 * through DAL.ADB.Insert using the caller's transaccion.
 */
using System;
using PPE.Utils;

namespace BL.Gestion
{
    public partial class EmpleadoBl
    {
        public Transaction CrearConyugue(long empleadoId, dynamic model, dynamic transaccion)
        {
            // Success and MESSAGE are set only in the branches below; an exception leaves State at
            // whatever the constructor gives it.
            var transaction = new Transaction();
            try
            {
                // GenParentescoId is the literal 7 in the SQL, not a parameter; the other values
                // bind by name to the anonymous object's properties.
                var command = "INSERT INTO ges_empleados_contactos_personales " +
                              "(GesEmpleadoId, PrimerNombre, SegundoNombre, PrimerApellido, SegundoApellido, NombreCompleto, " +
                              "Documento, Telefono, GenSexoId, ParTiposDocumentoId, Celular, UsuarioId, GenParentescoId) " +
                              "VALUES " +
                              "( @Empleado, @PrimerNombre, @SegundoNombre, @PrimerApellido, @SegundoApellido, @NombreCompleto, " +
                              "@Documento, @Telefono, @Sexo, @TipoDocumento, @Celular, @Usuario, 7)";
                // Example: first "A", second "B", surname "C", second surname "D" gives "A B C D".
                // With no second name or second surname it gives "A C".
                var conyugueNombreCompleto = !string.IsNullOrEmpty(model.SegundoNombreConyugue) ? " " +
                                 model.SegundoNombreConyugue + " " : " ";
                var conyugueApellidoCompleto = !string.IsNullOrEmpty(model.SegundoApellidoConyugue) ? " " +
                                    model.SegundoApellidoConyugue : "";
                var nombreCompletconyuge = new System.Text.StringBuilder();
                nombreCompletconyuge.Append(model.PrimerNombreConyugue);
                nombreCompletconyuge.Append(conyugueNombreCompleto);
                nombreCompletconyuge.Append(model.PrimerApellidoConyugue);
                nombreCompletconyuge.Append(conyugueApellidoCompleto);
                var id = empleadoId;
                var PrimerNombreConyugue = model.PrimerNombreConyugue;
                var SegundoNombreConyugue = model.SegundoNombreConyugue;
                var PrimerApellidoConyugue = model.PrimerApellidoConyugue;
                var SegundoApellidoConyugue = model.SegundoApellidoConyugue;
                // Despite its name, this holds the assembled full name and binds to
                // @NombreCompleto; the document number itself comes from DocumentoConyugue.
                var Documento = Convert.ToString(nombreCompletconyuge);
                var DocumentoConyugue = model.DocumentoConyugue;
                var TelefonoConyugue = model.TelefonoConyugue;
                var SexoConyugueId = model.SexoConyugueId;
                var TipoDocumentoConyugueId = model.TipoDocumentoConyugueId;
                var CelularConyugue = model.CelularConyugue;
                // The session user's id is stored as UsuarioId.
                var usr_crea = _sesion.Id;

                var parameters = new
                {
                    Empleado = id,
                    PrimerNombre = PrimerNombreConyugue,
                    SegundoNombre = SegundoNombreConyugue,
                    PrimerApellido = PrimerApellidoConyugue,
                    SegundoApellido = SegundoApellidoConyugue,
                    NombreCompleto = Documento,
                    Documento = DocumentoConyugue,
                    Telefono = TelefonoConyugue,
                    Sexo = SexoConyugueId,
                    TipoDocumento = TipoDocumentoConyugueId,
                    Celular = CelularConyugue,
                    Usuario = usr_crea
                };

                var result = DAL.ADB.Insert(command, parameters, transaccion);
                // A result of zero or less counts as a failed insert.
                if (result <= 0)
                {
                    transaction.Message =
                        "No fue posible registrar el conyugue en el sistema. Verifique e intente nuevamente";
                    transaction.State = TransactionState.MESSAGE;
                }
                else
                {
                    transaction.State = TransactionState.Success;
                }
            }
            catch (Exception e)
            {
                // Only the exception text is copied; State is not set here.
                transaction.Message = e.Message;
            }

            return transaction;
        }
    }
}
