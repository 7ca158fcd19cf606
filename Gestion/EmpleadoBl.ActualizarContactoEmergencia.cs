/*
 * Updates an employee's emergency contact on a transaction the caller passes in, and creates the
 * contact instead when the update matches no row. A display full name is built from the name parts
 * and stored with them. The outcome goes back in a Transaction object rather than as a thrown
 * exception.
 */
using System;
using System.Text;
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;

namespace BL.Gestion
{
    public partial class EmpleadoBl
    {
        public Transaction ActualizarContactoEmergencia(long empleadoId, dynamic model, dynamic transaccion)
        {
            var transaction = new Transaction();

            try
            {
                // The middle name is padded on both sides so it sits between first name and first
                // surname; without one, a single space still separates them. Example: Ana, Gomez,
                // Ruiz gives "Ana Gomez Ruiz", and adding Maria gives "Ana Maria Gomez Ruiz".
                string segundoNombre = (!string.IsNullOrEmpty(model.SegundoNombreContactoEmergencia)) ? " " + model.SegundoNombreContactoEmergencia + " " : " ";
                string segundoApellido = (!string.IsNullOrEmpty(model.SegundoApellidoContactoEmergencia)) ? " " + model.SegundoApellidoContactoEmergencia : "";
                StringBuilder nombreCompleto = new StringBuilder();

                nombreCompleto.Append(model.PrimerNombreContactoEmergencia);
                nombreCompleto.Append(segundoNombre);
                nombreCompleto.Append(model.PrimerApellidoContactoEmergencia);
                nombreCompleto.Append(segundoApellido);

                // Matching on both employee id and contact id keeps the update from changing a
                // contact that belongs to a different employee.
                var query = $@"UPDATE ges_empleados_contactos_personales SET 
                               GenParentescoId =              @Parentesco,
                               PrimerNombre =                 @PrimerNombre, 
                               SegundoNombre =                @SegundoNombre, 
                               PrimerApellido =               @PrimerApellido, 
                               SegundoApellido =              @SegundoApellido, 
                               NombreCompleto =               @NombreCompleto, 
                               Documento =                    @Documento, 
                               Telefono =                     @Telefono, 
                               Celular =                      @Celular WHERE GesEmpleadoId =        @Id AND Id = @IdContacto";

                var obj = new
                {
                    Parentesco = model.TipoParentescoContactoEmergenciaId,
                    PrimerNombre = model.PrimerNombreContactoEmergencia,
                    SegundoNombre = model.SegundoNombreContactoEmergencia,
                    PrimerApellido = model.PrimerApellidoContactoEmergencia,
                    SegundoApellido = model.SegundoApellidoContactoEmergencia,
                    NombreCompleto = nombreCompleto.ToString(),
                    Documento = model.DocumentoContactoEmergencia,
                    Telefono = model.TelefonoContactoEmergencia,
                    Celular = model.CelularContactoEmergencia,
                    Id = empleadoId,
                    IdContacto = model.IdContactoEmergencia
                };

                var actualizarContacto = ADB.Update(query, obj, transaccion);

                // A count of zero or less means no contact matched, so a new one is inserted on
                // the same caller transaction.
                if (actualizarContacto <= 0)
                {
                    CrearContactoEmergencia(empleadoId, model, transaccion);
                }

                // This only records success on the result object; no commit is issued here.
                transaction.State = TransactionState.Commited;
            }
            catch (Exception ex)
            {
                // On failure the caller sees only the exception message, and State keeps its
                // default value.
                transaction.Message = ex.Message;
            }

            return transaction;
        }

    }
}
