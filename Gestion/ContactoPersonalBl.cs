/*
 * Data access for a signed-in user's personal contacts in the ges_contactos_personales table:
 * paged search, create, read one and update. Each operation builds SQL text, binds values from an
 * anonymous object through ADB, and wraps the outcome in a Transaction. The user id taken from the
 * session is bound into every query, so each read and write only touches rows whose UsuarioId
 * matches that user. Listing issues a count query first and fetches the page only when the count
 * is positive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PPE.Utils;
using DAL;

namespace BL.Gestion
{
    /// <summary>
    /// Every public method returns a Transaction whose Result holds the data and whose State is set
    /// to Ok on success.
    /// </summary>
    public class ContactoPersonalBl
    {
        /// <summary>
        /// Dynamic session object; the methods read its Id, and Crear also reads IpAddress and
        /// UserAgent.
        /// </summary>
        private dynamic _sesion;

        /// <summary>
        /// The session defaults to null, but all four methods read _sesion.Id, so one must be
        /// supplied for them to succeed.
        /// </summary>
        public ContactoPersonalBl(dynamic session = null)
        {
            _sesion = session;
        }

        /// <summary>
        /// Takes the search text, ordering and paging from the request, then maps the selected
        /// columns onto T.
        /// </summary>
        public Transaction Listar<T>(RequestDT request)
        {
            var transaccion = new Transaction();

            try
            {
                var sqlRowsCount = "SELECT COUNT(*) ";
                var sqlCommon = " FROM ges_contactos_personales gp ";
                // The same filter serves the count and the page query, so RecordsTotal counts the
                // rows matching the search rather than all of the user's contacts.
                var sqlWhere = " WHERE gp.UsuarioId = @Usuario and (gp.NombreCompleto LIKE @Search OR gp.Telefono LIKE @Search OR gp.Celular LIKE @Search )";
                var search = request.search.value;

                var sqlFinalRowsCount = String.Concat(sqlRowsCount, sqlCommon, sqlWhere);
                // The search term is wrapped in wildcards, so a value of "12" becomes "%12%" and
                // matches anywhere in the name, phone or mobile number.
                var recordsTotal = ADB.Query<int>(sqlFinalRowsCount, new { Search = "%" + search + "%", Usuario = _sesion.Id });

                var result = new List<T>();
                // When the count is zero the page query is skipped, and Result stays an empty
                // list.
                if (recordsTotal > 0)
                {
                    // Returns the birthday as day/month text, such as "25/12", and turns the
                    // numeric Estado into a label: 1 becomes 'Activado' and 0 becomes
                    // 'Desactivado'.
                    var sqlColumns = "SELECT gp.Id AS Id,gp.NombreCompleto as Nombre, gp.Correo as CorreoElectronico, gp.Telefono AS Telefono, gp.Celular AS Celular, DATE_FORMAT(gp.FechaCumpleanos, '%d/%m') as FechaCumpleanos, CASE gp.Estado WHEN 1 THEN 'Activado' WHEN 0 THEN 'Desactivado' END AS Estado ";
                    var sqlLimit = request.SqlLimit;
                    // The grid sorts by its alias Nombre, and the table column is NombreCompleto,
                    // so every occurrence is rewritten; "Nombre asc" becomes "NombreCompleto asc".
                    var sqlOrder = request.SqlOrder.Replace("Nombre", "NombreCompleto");

                    // The ORDER BY and LIMIT text from the request is concatenated into the SQL
                    // rather than bound as parameters.
                    var sqlFinal = String.Concat(sqlColumns, " ", sqlCommon, " ", sqlWhere, " ", sqlOrder, " ", sqlLimit);
                    result = ADB.QueryList<T>(sqlFinal, new { Search = "%" + search + "%", Usuario = _sesion.Id });
                }

                transaccion = new Transaction
                {
                    Result = result,
                    RecordsTotal = recordsTotal,
                    State = TransactionState.Ok,
                };
            }
            catch (Exception ex)
            {
                // On an exception only the message is recorded, and the Transaction is returned
                // instead of rethrowing.
                transaccion.Message = ex.Message;
            }

            return transaccion;
        }

        /// <summary>
        /// Derives the full name from the name parts and stamps the row with the session's user id,
        /// IP address and user agent.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            var transaccion = new Transaction();

            try
            {
                // FechaCumpleanos arrives as day/month text and is parsed with the same '%d/%m'
                // pattern that the read queries use to format it.
                var sqlCommand = @"INSERT INTO ges_contactos_personales 
                                    (PrimerNombre, 
                                        SegundoNombre, 
                                        PrimerApellido, 
                                        SegundoApellido, 
                                        NombreCompleto, 
                                        Cargo,
                                        Correo, 
                                        FechaCumpleanos, 
                                        Telefono, 
                                        Celular, 
                                        UsuarioId, 
                                        IpAddress, 
                                        UserAgent ) 
                                    VALUES ( @PrimerNombre,
                                        @SegundoNombre,
                                        @PrimerApellido,
                                        @SegundoApellido,
                                        @NombreCompleto,
                                        @Cargo,
                                        @Correo,
                                        STR_TO_DATE(@FechaCumpleanos, '%d/%m'),
                                        @Telefono,
                                        @Celular,
                                        @Usuario,
                                        @IpAddress,
                                        @UserAgent)";

                // Empty or null middle parts are left out together with their spaces; for example,
                // "Ana", "", "Ruiz" and "Gómez" give "Ana Ruiz Gómez".
                var nombreCompleto = model.PrimerNombre + (!string.IsNullOrEmpty(model.SegundoNombre) ? " " + model.SegundoNombre : "") + " " + model.PrimerApellido + (!string.IsNullOrEmpty(model.SegundoApellido) ? " " + model.SegundoApellido : "");
                
                // The model's CorreoElectronico is bound as Correo to match the column name.
                var obj = new
                {
                    model.PrimerNombre,
                    model.SegundoNombre,
                    model.PrimerApellido,
                    model.SegundoApellido,
                    NombreCompleto = nombreCompleto,
                    Correo = model.CorreoElectronico,
                    model.Cargo,
                    model.FechaCumpleanos,
                    model.Telefono,
                    model.Celular,
                    Usuario = _sesion.Id,
                    IpAddress = _sesion.IpAddress,
                    UserAgent = _sesion.UserAgent
                };

                long? id = ADB.Insert(sqlCommand, obj);

                // A negative id returned by ADB.Insert is treated as a failure, and the method
                // returns before the success Transaction is built.
                if (id < 0)
                {
                    transaccion.State = TransactionState.Error;
                    transaccion.Message = @"No fue posible crear el tipo de impuesto. Intente nuevamente.";
                    return transaccion;
                }

                transaccion = new Transaction
                {
                    Result = id,
                    State = TransactionState.Ok,
                    Message = "Creación de contacto exitoso"
                };
            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }

            return transaccion;
        }

        /// <summary>
        /// The UsuarioId condition means an id that belongs to another user finds no row.
        /// </summary>
        public Transaction Consultar<T>(long id)
        {
            var transaccion = new Transaction();

            try
            {
                var sqlCommand = @"SELECT gp.Id AS Id,gp.PrimerNombre, gp.SegundoNombre, gp.PrimerApellido, gp.SegundoApellido, gp.Cargo, gp.Correo as CorreoElectronico, gp.Telefono AS Telefono, gp.Celular AS Celular, DATE_FORMAT(gp.FechaCumpleanos, '%d/%m') as FechaCumpleanos, gp.Estado FROM ges_contactos_personales gp WHERE gp.id = @Id and gp.UsuarioId = @Usuario";

                // The columns are aliased to the model's names (CorreoElectronico and the name
                // parts), so the result maps back onto the edit form.
                var result = ADB.Query<T>(sqlCommand, new { Id = id, Usuario = _sesion.Id });

                transaccion = new Transaction
                {
                    Result = result,
                    State = TransactionState.Ok,
                };
            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }

            return transaccion;
        }

        /// <summary>
        /// Rebuilds the full name just as Crear does, and updates only when both the Id and the
        /// session's user id match.
        /// </summary>
        public Transaction Editar(dynamic model)
        {
            var transaccion = new Transaction();

            try
            {
                var sqlCommand = @"UPDATE ges_contactos_personales SET
                                PrimerNombre = @PrimerNombre,
                                    SegundoNombre =  @SegundoNombre,
                                    PrimerApellido = @PrimerApellido,
                                    SegundoApellido = @SegundoApellido,
                                    NombreCompleto = @NombreCompleto,
                                    Correo = @Correo,
                                    Cargo = @Cargo,
                                    FechaCumpleanos = STR_TO_DATE(@FechaCumpleanos, '%d/%m'),
                                    Telefono = @Telefono,
                                    Celular = @Celular,
                                    Estado = @Estado
                                WHERE Id = @Id and UsuarioId = @Usuario";

                var nombreCompleto = model.PrimerNombre + (!string.IsNullOrEmpty(model.SegundoNombre) ? " " + model.SegundoNombre : "") + " " + model.PrimerApellido + (!string.IsNullOrEmpty(model.SegundoApellido) ? " " + model.SegundoApellido : "");

                // The model's boolean Estado is stored as 1 or 0, the same values the listing's
                // CASE translates into labels.
                var obj = new
                {
                    model.Id,
                    model.PrimerNombre,
                    model.SegundoNombre,
                    model.PrimerApellido,
                    model.SegundoApellido,
                    NombreCompleto = nombreCompleto,
                    Correo = model.CorreoElectronico,
                    model.Cargo,
                    model.FechaCumpleanos,
                    model.Telefono,
                    model.Celular,
                    Estado = (model.Estado) ? 1 : 0,
                    Usuario = _sesion.Id
                };

                // A negative result from ADB.Update causes an Error Transaction to be returned.
                var result = ADB.Update(sqlCommand, obj);

                if (result < 0)
                {
                    transaccion.State = TransactionState.Error;
                    transaccion.Message = @"No fue posible actualizar el contacto. Intente nuevamente.";
                    return transaccion;
                }

                transaccion = new Transaction
                {
                    Result = result,
                    State = TransactionState.Ok,
                    Message = "Edición de contacto exitoso"
                };
            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
                // Unlike the other methods, this one rethrows, so callers get the exception and
                // not the Transaction whose Message was just set.
                throw;
            }

            return transaccion;
        }
    }
}
