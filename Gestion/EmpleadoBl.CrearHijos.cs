/*
 * Inserts each child listed in model.ListadoHijos as a row of ges_empleados_Hijos linked to the
 * given employee, sending every insert through the caller's transaccionAtom. A Transaction reports
 * the outcome: Commit when every insert returns a positive result, or Error with a message naming
 * the failing child's document at the first non-positive result.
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
        public Transaction CrearHijos(long empleadoId, dynamic model, dynamic transaccionAtom)
        {
            Transaction transaction = new Transaction();
            try
            {
                // The Parametros values below follow the order of the @ placeholders, and
                // STR_TO_DATE expects FechaNacimiento as a day/month/year text such as 05/09/2015.
                string sqlQuery =
                    "INSERT INTO ges_empleados_Hijos (GesEmpleadoId, PrimerNombre, SegundoNombre, PrimerApellido," +
                    " SegundoApellido, NombreCompleto, Documento, FechaNacimiento, GenSexoId, ParTiposDocumentoId, UsuarioId)" +
                    "VALUES ( @Empleado, @PrimerNombre, @SegundoNombre, @PrimerApellido, @SegundoApellido, @NombreCompleto," +
                    " @Documento, STR_TO_DATE(@FechaNacimiento, '%d/%m/%Y'), @Sexo, @TipoDocumento, @Usuario)";
                // An empty list skips the loop, so no rows are inserted and the result is still
                // Commit.
                dynamic hijosRegistrados = model.ListadoHijos.Count;
                string nombreCompleto = string.Empty;
                string apellidosHijo = string.Empty;
                StringBuilder apellidoCompleto = new StringBuilder();
                for (int index = 0; index < hijosRegistrados; index++)
                {
                    // A fresh builder each pass keeps one child's name from being appended to the
                    // previous one.
                    apellidoCompleto = new StringBuilder();
                    // Padding the second name with spaces on both sides gives single spaces
                    // between parts: "Ana" + " Sofia " + "Ruiz" + " Gomez" yields "Ana Sofia Ruiz
                    // Gomez", and with no second names the result is "Ana Ruiz".
                    nombreCompleto = (!string.IsNullOrEmpty(model.ListadoHijos[index].SegundoNombreHijo))
                        ? " " + model.ListadoHijos[index].SegundoNombreHijo + " "
                        : " ";
                    apellidosHijo = (!string.IsNullOrEmpty(model.ListadoHijos[index].SegundoApellidoHijo))
                        ? " " + model.ListadoHijos[index].SegundoApellidoHijo
                        : "";
                    apellidoCompleto.Append(model.ListadoHijos[index].PrimerNombreHijo);
                    apellidoCompleto.Append(nombreCompleto);
                    apellidoCompleto.Append(model.ListadoHijos[index].PrimerApellidoHijo);
                    apellidoCompleto.Append(apellidosHijo);

                    // This joined name is what gets stored as NombreCompleto.
                    string response = Convert.ToString(apellidoCompleto);

                    dynamic guardarHijos = ADB.Insert(
                        sqlQuery,
                        new Parametros<long, dynamic, dynamic, dynamic, dynamic, string, dynamic, dynamic, dynamic,
                            dynamic, dynamic>(
                            empleadoId, model.ListadoHijos[index].PrimerNombreHijo,
                            model.ListadoHijos[index].SegundoNombreHijo, model.ListadoHijos[index].PrimerApellidoHijo,
                            model.ListadoHijos[index].SegundoApellidoHijo, response,
                            model.ListadoHijos[index].DocumentoHijo, model.ListadoHijos[index].FechaNacimientoHijo,
                            model.ListadoHijos[index].SexoHijoId, model.ListadoHijos[index].TipoDocumentoHijoId, _sesion.Id),
                        transaccionAtom);

                    // The method stops at the first failure, so later children are not attempted;
                    // rows inserted earlier were sent through transaccionAtom and are left for the
                    // caller to handle.
                    if (guardarHijos <= 0)
                    {
                        Transaction tr = new Transaction();
                        tr.Message = "No fue posible registrar el hijo con el documento " + model.ListadoHijos[index].DocumentoHijo + " en el sistema. Verifique e intente nuevamente";
                        tr.State = TransactionState.Error;
                        transaction = tr;
                        return transaction;
                    }

                }
                transaction.State = TransactionState.Commit;
            }
            catch (Exception ex)
            {
                // Only the message is recorded here; State keeps whatever value the new
                // Transaction had.
                transaction.Message = ex.Message;
            }
            return transaction;
        }
    }
}
