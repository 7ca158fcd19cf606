/*
 * Updates or deactivates an employee's spouse record, stored as a personal contact with
 * relationship 7, within a transaction the caller passes in. When the model's spouse flag is off,
 * every such row for the employee is deactivated. Otherwise the spouse row is updated by its own
 * ID with a composed full name, and CrearConyugue is called when no row matched. Errors come back
 * inside the returned Transaction rather than being thrown.
 */
using System;
using System.Linq;
using System.Text;
using PPE.Utils;
using DAL;

namespace BL.Gestion
{
    public partial class EmpleadoBl
    {

       
        public Transaction ActualizarConyugue(long empleadoId, dynamic model, dynamic transaccion)
        {
            var resultado = new Transaction();
            try
            {
                // Estado is stored as "1" or "0"; in the update branch below it is always "1".
                var estado = (model.RegistroConyugue) ? "1" : "0";
                if (estado == "0")
                {
                    // Matches on the employee ID, not a spouse ID, so every relationship-7 contact
                    // row of the employee is switched off; no rows are deleted.
                    var resultadoExec = ADB.Update(@"UPDATE ges_empleados_contactos_personales SET
                    Estado = 0 WHERE GesEmpleadoId =      @Id AND GenParentescoId = 7",
                        new { Id = empleadoId },
                        transaccion);
                    resultado.State = TransactionState.Ok;
                }
                else
                {
                    
                    // Despite its name, this holds the middle name wrapped in spaces, or a single
                    // space when absent, so names never run together.
                    var PrimerNombreConyugue = (!String.IsNullOrEmpty(model.DetalleConyugue.SegundoNombreConyugue)) ? " " + model.DetalleConyugue.SegundoNombreConyugue + " " : " ";
                    


                    var SegundoNombreConyugue = (!String.IsNullOrEmpty(model.DetalleConyugue.SegundoApellidoConyugue)) ? " " + model.DetalleConyugue.SegundoApellidoConyugue : "";
                    // E.g. "Ana", "María", "Ruiz", "Gil" gives "Ana María Ruiz Gil"; with no
                    // middle or second surname it gives "Ana Ruiz".
                    StringBuilder NombreCompleto = new StringBuilder();
                    NombreCompleto.Append(model.DetalleConyugue.PrimerNombreConyugue);
                    NombreCompleto.Append(PrimerNombreConyugue);
                    NombreCompleto.Append(model.DetalleConyugue.PrimerApellidoConyugue);
                    NombreCompleto.Append(SegundoNombreConyugue);
                    // This update matches the spouse row by its own ID plus relationship 7, unlike
                    // the deactivation above.
                    string strSQL = @"UPDATE ges_empleados_contactos_personales SET PrimerNombre = @PrimerNombre, SegundoNombre = @SegundoNombre, PrimerApellido = @PrimerApellido, SegundoApellido = @SegundoApellido, NombreCompleto = @NombreCompleto, Documento = @Documento, Telefono = @Telefono, Celular = @Celular, Estado = @Estado WHERE ID = @Id AND GenParentescoId = 7";

                    var data = new
                    {
                        PrimerNombre = model.DetalleConyugue.PrimerNombreConyugue ,
                        SegundoNombre = model.DetalleConyugue.SegundoNombreConyugue,
                        PrimerApellido = model.DetalleConyugue.PrimerApellidoConyugue,
                        SegundoApellido = model.DetalleConyugue.SegundoApellidoConyugue,
                        NombreCompleto = Convert.ToString(NombreCompleto),
                        Documento = model.DetalleConyugue.DocumentoConyugue,
                        Telefono = model.DetalleConyugue.TelefonoConyugue,
                        Celular = model.DetalleConyugue.CelularConyugue,
                        Estado = estado,
                        Id = model.DetalleConyugue.IdConyugue
                    };

                    var filasAfectadas = ADB.Update(strSQL, data, transaccion);

                    

                    // No row matched the spouse ID, so a new record is created. Result still
                    // reports 0 rows in that case, and a failed insert is returned as it is.
                    if (filasAfectadas <= 0)
                    {
                        Transaction creado = this.CrearConyugue(empleadoId, model.DetalleConyugue, transaccion);
                        if (creado.State == TransactionState.Error)
                            return creado;
                    }
                    resultado.State = TransactionState.Ok;
                    resultado.Result = filasAfectadas;
                }
            }
            catch (Exception e)
            {
                // Exceptions, including missing members on the dynamic model, are not rethrown;
                // only their message is copied into the result.
                resultado.Message = e.Message;
            }
            return resultado;
        }
    }
}
