/*
 * Registers a new person. Crear first rejects a document number that ExisteDocumento already
 * finds, then builds a full name from the name parts and inserts the row through ADB.Insert with a
 * parameterized statement. The outcome goes back in a Transaction, whose State is set to Ok only
 * after the insert returns.
 */
namespace BL.Gestion
{
    using System;
    using System.Linq.Expressions;
    using DAL;
    using MySql.Data.MySqlClient;
    using PPE.Utils;

    public partial class PersonaBl
    {
        public Transaction Crear(dynamic model)
        {
            var transaction = new Transaction();
            try
            {
                // A duplicate returns early with only the message set, and nothing is inserted.
                if (ExisteDocumento(model.Documento))
                {
                    transaction.Message = "Este Número de Documento ya se encuentra registrado.";
                    return transaction;
                }
                // Null optional parts are skipped, so "Ana", null, "Ruiz", "Gil" gives "Ana Ruiz
                // Gil".
                var nombreCompleto = model.PrimerNombre;
                if (model.SegundoNombre != null) nombreCompleto += " " + model.SegundoNombre;
                nombreCompleto += " " + model.PrimerApellido;
                if (model.SegundoApellido != null) nombreCompleto += " " + model.SegundoApellido;
                // STR_TO_DATE expects FechaNacimiento as day/month/year text, such as
                // "05/03/1990".
                const string sql =
                    "INSERT INTO ges_personas (Foto, Documento, GenTipoDocumentoId, PrimerNombre, SegundoNombre, PrimerApellido, SegundoApellido, NombreCompleto, GenSexoId, Correo, FechaNacimiento, GenRHId, GenEstadoCivilId, Direcciones, Telefonos, Celulares) VALUES (@Foto, @Documento, @TipoDocumentoId, @PrimerNombre, @SegundoNombre, @PrimerApellido, @SegundoApellido, @nombreCompleto, @SexoId, @Correo, STR_TO_DATE(@FechaNacimiento, '%d/%m/%Y'), @RHId, @EstadoCivilId, @Direcciones, @Telefonos, @Celulares)";
                // Property names bind to the @ parameters. A null Foto makes model.Foto.Path
                // throw, and the catch below handles it.
                ADB.Insert(sql, new
                {
                    Foto = model.Foto.Path,
                    model.Documento,
                    model.TipoDocumentoId,
                    model.PrimerNombre,
                    model.SegundoNombre,
                    model.SegundoApellido,
                    model.PrimerApellido,
                    nombreCompleto,
                    model.SexoId,
                    model.Correo,
                    model.FechaNacimiento,
                    model.RHId,
                    model.EstadoCivilId,
                    model.Direcciones,
                    model.Telefonos,
                    model.Celulares
                });

                transaction.Message = "Transacción finalizada correctamente";
                transaction.State = TransactionState.Ok;
            }
            catch (Exception e)
            {
                // Any exception, including one from the duplicate check, is returned as the
                // message text.
                transaction.Message = e.Message;
            }

            return transaction;
        }
    }
}
