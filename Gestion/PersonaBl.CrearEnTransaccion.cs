/*
 * Inserts one person row inside a transaction the caller supplies, and returns the nullable long
 * that ADB.Insert gives back. The SQL text and a parameter object are built from a dynamic model,
 * then both are passed with the transaction to ADB.Insert.
 */
using System;
using DAL;
using MySql.Data.MySqlClient;
namespace BL.Gestion
{
    public partial class PersonaBl
    {
        public static long? Crear(dynamic model, dynamic tr)
        {
            try
            {
                // NombreCompleto is built in SQL by CONCAT_WS, which joins the four name parts
                // with single spaces and skips NULL ones. FechaNacimiento is parsed as
                // day/month/year text, for example "05/03/1990".
                var sql = "INSERT INTO ges_personas " +
                          "(" +
                                "Documento,GenTipoDocumentoId,PrimerNombre,SegundoNombre,PrimerApellido,SegundoApellido,NombreCompleto,GenSexoId," +
                                "Correo,FechaNacimiento,GenRHId,GenEstadoCivilId,Direcciones,Telefonos,Celulares,ContactoEmergencia, Foto" +
                         ") VALUES (" +
                                "@Documento,@TipoDocumentoId,@PrimerNombre,@SegundoNombre," +
                                "@PrimerApellido,@SegundoApellido,CONCAT_WS(' ', @PrimerNombre, @SegundoNombre, @PrimerApellido, @SegundoApellido),@SexoId,@Correo,STR_TO_DATE(@FechaNacimiento, '%d/%m/%Y')," +
                                "@RHId,@EstadoCivilId,@Direcciones,@Telefonos,@Celulares,@ContactoEmergencia, @Foto" +
                         ")";

                // The first twelve members are read directly, so a model missing any of them fails
                // at runtime. The last four are looked up by reflection first and get a fallback
                // value when absent.
                var args = new
                {
                    Documento = (object)model.Documento,
                    TipoDocumentoId = (object)model.TipoDocumentoId,
                    PrimerNombre = (object)model.PrimerNombre,
                    SegundoNombre = (object)model.SegundoNombre,
                    SegundoApellido = (object)model.SegundoApellido,
                    PrimerApellido = (object)model.PrimerApellido,
                    SexoId = (object)model.SexoId,
                    Correo = (object)model.Correo,
                    Direcciones = (object)model.Direcciones,
                    Telefonos = (object)model.Telefonos,
                    Celulares = (object)model.Celulares,
                    Foto = (object) model.Foto,
                    FechaNacimiento = (object)(model.GetType().GetProperty("FechaNacimiento") != null ? model.FechaNacimiento : ""),
                    RHId = (object)(model.GetType().GetProperty("RHId") != null ? model.RHId : ""),
                    EstadoCivilId = (object)(model.GetType().GetProperty("EstadoCivilId") != null ? model.EstadoCivilId : ""),
                    ContactoEmergencia = (object)(model.GetType().GetProperty("ContactoEmergencia") != null ? model.ContactoEmergencia : "")
                };

                // Passing tr makes the insert join the caller's transaction, so commit or rollback
                // stays with the caller.
                return ADB.Insert(sql, args, tr);
            }
            catch (Exception)
            {
                // The bare throw rethrows the original exception with its stack trace intact.
                throw;
            }
        }

    }
}
