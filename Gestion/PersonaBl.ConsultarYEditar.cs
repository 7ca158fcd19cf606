/*
 * Reads and updates a single row of ges_personas, always excluding super-admin rows, and reports
 * the outcome through a Transaction instead of throwing. Consultar maps the row into whatever type
 * T the caller supplies, using one of two column sets. Editar first checks that the document is
 * not already taken, then runs a parameterized UPDATE. In both methods a caught exception only
 * sets Message, so State is never set to Ok on failure.
 */
using MySql.Data.MySqlClient;
using System;
using System.Dynamic;
using PPE.Utils;
using static DAL.AccesoBaseDatos;
using static PPE.Utils.Utils;
using static DAL.ADB;

namespace BL.Gestion
{
    public partial class PersonaBl
    {

        public Transaction Consultar<T>(long id, bool autcompletar = false)
        {
            var trans = new Transaction();
            // Created up front so the finally block always has a connection to pass to
            // CerrarConexion, even when AbrirConexion throws.
            var con = new MySqlConnection();
            try
            {
                con = AbrirConexion();
                // The autocomplete query returns Foto under its own name and omits Documento. The
                // full query returns Foto as FotoPath, which Editar falls back to when no new
                // photo is given. Both format FechaNacimiento as dd/mm/yyyy.
                var sql = autcompletar
                    ? "SELECT Id, Foto, GenTipoDocumentoId AS TipoDocumentoId, PrimerNombre,SegundoNombre,PrimerApellido, SegundoApellido,NombreCompleto,GenSexoId AS SexoId,DATE_FORMAT(FechaNacimiento, '%d/%m/%Y') AS FechaNacimiento, Correo, Direcciones, Telefonos, Celulares, GenRhId AS RHId, GenEstadoCivilId AS EstadoCivilId FROM ges_personas WHERE Id = @Id AND EsSuperAdmin = 0 LIMIT 1"
                    : "SELECT Id, Foto AS FotoPath, Documento, GenTipoDocumentoId AS TipoDocumentoId, PrimerNombre,SegundoNombre,PrimerApellido, SegundoApellido,NombreCompleto,GenSexoId AS SexoId,DATE_FORMAT(FechaNacimiento, '%d/%m/%Y') AS FechaNacimiento, Correo, Direcciones, Telefonos, Celulares, GenRhId AS RHId, GenEstadoCivilId AS EstadoCivilId FROM ges_personas WHERE Id = @Id AND EsSuperAdmin = 0 LIMIT 1";
                using (var command = con.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Prepare();
                    //Parámetros
                    command.Parameters.AddWithValue("@Id", id);
                    //Resultado
                    T model;
                    using (var reader = command.ExecuteReader())
                    {
                        model = Utils.AutoMapper<T>(reader);
                    }
                    // Replaces the initial Transaction, so on success Message is left unset.
                    trans = new Transaction { Result = model, State = TransactionState.Ok };
                }
            }
            catch (Exception e)
            {
                trans.Message = e.Message;
            }
            finally
            {
                CerrarConexion(con);
            }
            return trans;
        }

        public Transaction Editar(dynamic model)
        {
            var trans = new Transaction();
            try
            {
                // When the document is already in use, the method returns before any UPDATE with
                // State not Ok, so callers see a failure carrying this message.
                if (ExisteDocumento(model.Documento, model.Id))
                {
                    trans.Message = "Ya existe un registro con este Documento.";
                    return trans;
                }
                // NombreCompleto is rebuilt from the four name parts. CONCAT_WS skips NULL parts,
                // so "Ana", NULL, "Ruiz", "Gil" gives "Ana Ruiz Gil". FechaNacimiento must arrive
                // as dd/mm/yyyy, e.g. "05/03/1990", which matches what Consultar returns.
                var sql = "UPDATE " +
                    "ges_personas " +
                    "SET " +
                    "Documento = @Documento," +
                    "Foto = @Foto," +
                    "GenTipoDocumentoId = @TipoDocumentoId," +
                    "PrimerNombre = @PrimerNombre," +
                    "SegundoNombre = @SegundoNombre," +
                    "PrimerApellido = @PrimerApellido," +
                    "SegundoApellido = @SegundoApellido," +
                    "NombreCompleto = CONCAT_WS(' ', @PrimerNombre, @SegundoNombre, @PrimerApellido, @SegundoApellido)," +
                    "GenSexoId = @SexoId," +
                    "Correo = @Correo," +
                    "FechaNacimiento = STR_TO_DATE(@FechaNacimiento, '%d/%m/%Y'), " +
                    "GenRHId = @RHId, " +
                    "GenEstadoCivilId = @EstadoCivilId, " +
                    "Direcciones = @Direcciones, " +
                    "Telefonos = @Telefonos, " +
                    "Celulares = @Celulares " +
                    "WHERE " +
                    "Id = @Id " +
                    "AND EsSuperAdmin = 0 ";
                // Property names must match the @ parameters in the SQL. Foto keeps the stored
                // FotoPath when no new photo object is sent; otherwise it takes the new photo's
                // Path.
                var param = new
                {
                    model.Id,
                    model.Documento,
                    model.TipoDocumentoId,
                    model.PrimerNombre,
                    model.SegundoNombre,
                    model.SegundoApellido,
                    model.PrimerApellido,
                    model.SexoId,
                    model.Correo,
                    model.FechaNacimiento,
                    model.RHId,
                    model.EstadoCivilId,
                    model.Direcciones,
                    model.Telefonos,
                    model.Celulares,
                    Foto = model.Foto == null ? model.FotoPath : model.Foto.Path
                };

                Update(sql, param);
                // Reached only if Update did not throw.
                trans.Message = "Transacción finalizada correctamente";
                trans.State = TransactionState.Ok;
            }
            catch (Exception e)
            {
                trans.Message = e.Message;
            }
            return trans;
        }
    }
}
