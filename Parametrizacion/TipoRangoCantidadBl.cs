/*
 * Lists, looks up, creates and edits rows of par_tipos_rangos_cantidades through the ADB helper,
 * and returns each outcome in a Transaction. The session passed to the constructor supplies the
 * user id, IP address and user agent that Crear stores, so Crear needs a session that has those
 * members. Listar, Consultar and ListarOpciones catch exceptions and put the message in the
 * Transaction they return, while Crear and Editar rethrow. Editar calls
 * ExisteNombreTipoRangoCantidades for its duplicate-name check.
 */
using System;
using System.Collections.Generic;
using DAL;
using PPE.Utils;

namespace BL.Parametrizacion
{
    public class TipoRangoCantidadBl
    {
        /// <summary>
        /// Dynamic, so Id, IpAddress and UserAgent are resolved at run time; with a null session,
        /// reading them in Crear throws.
        /// </summary>
        private dynamic _sesion;

        public TipoRangoCantidadBl(object session = null)
        {
            _sesion = session;
        }

        /// <summary>
        /// Counts matching rows first and runs the page query only when the count is positive, so a
        /// search with no matches returns an empty list and RecordsTotal 0.
        /// </summary>
        public Transaction Listar<T>(RequestDT request)
        {
            var t = new Transaction();
            try
            {
                const string sqlCount = "SELECT COUNT(*) ";
                const string sqlFrom = " FROM par_tipos_rangos_cantidades doc ";
                var sqlWhere = " WHERE doc.Nombre LIKE @Search";
                // The text is wrapped in % below, so "caja" becomes "%caja%" and matches any
                // Nombre containing it; an empty search matches every non-null Nombre.
                var search = request.search.value;

                var sql = sqlCount + sqlFrom + sqlWhere;

                var recordsTotal = ADB.Query<int>(sql, new { Search = "%" + search + "%" });
                var rows = new List<T>();

                if (recordsTotal > 0)
                {
                    // Estado 1 and 0 become labels; any other value gives NULL.
                    const string sqlSelectColumn = " SELECT doc.Id, doc.Nombre, CASE Estado WHEN 1 THEN 'Activado' WHEN 0 THEN 'Desactivado' END AS Estado ";
                    // Appended after ORDER BY as is, so it must already be a complete limit
                    // clause.
                    var sqlSelectLimit = request.SqlLimit;
                    var sqlOrder = " ORDER BY doc.Nombre ASC ";
                    var sqlFull = sqlSelectColumn + " " + sqlFrom + " " + sqlWhere + sqlOrder + sqlSelectLimit;

                    rows = ADB.QueryList<T>(sqlFull, new { Search = "%" + search + "%" });
                }

                // RecordsTotal is the filtered count, not the size of the whole table.
                t = new Transaction { Result = rows, RecordsTotal = recordsTotal, State = TransactionState.Ok };
            }
            catch (Exception ex)
            {
                // The returned t keeps its default State; only Message is set.
                t.Message = ex.Message;
            }
            return t;
        }

        public Transaction Consultar<T>(long id)
        {
            var t = new Transaction();
            try
            {
                const string sql = "SELECT Id, Nombre, Estado FROM par_tipos_rangos_cantidades WHERE Id = @Id LIMIT 1";
                var model = ADB.Query<T>(sql, new { Id = id });
                t = new Transaction { Result = model, State = TransactionState.Ok };
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }
            return t;
        }

        public Transaction Crear(dynamic model)
        {
            var t = new Transaction();
            try
            {
                const string sql = " INSERT INTO par_tipos_rangos_cantidades " +
                                   " (Nombre, UsuarioId, IpAddress, UserAgent) " +
                                   " VALUES " +
                                   " (@Nombre,  @Usuario, @IpAddress, @UserAgent )";

                var id = ADB.Insert(sql, new {model.Nombre, Usuario = _sesion.Id, _sesion.IpAddress, _sesion.UserAgent});

                // A negative id from Insert ends with a Warning and a message instead of an
                // exception.
                if (id < 0)
                {
                    t.State = TransactionState.Warning;
                    t.Message = "No fue posible crear el tipo de rangos de cantidades. Intente nuevamente.";
                    return t;
                }

                t = new Transaction { Result = id, State = TransactionState.Ok, Message = "Creación tipo de rangos de cantidades exitoso." };
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
                // Rethrowing means the caller gets the exception, not t.
                throw;
            }
            return t;
        }

        /// <summary>
        /// True only when an active row (Estado = 1) has exactly this name; inactive rows are
        /// ignored.
        /// </summary>
        public bool ExisteNombreTipoRangoCantidades(string nombre)
        {
            bool existe = false;
            try
            {
                const string sql = "SELECT COUNT(1) FROM par_tipos_rangos_cantidades " +
                                   "WHERE Nombre = @Nombre and Estado = 1 ";
                var id = ADB.Query<int>(sql, new { Nombre = nombre });
                existe = id > 0;
            }
            catch (Exception)
            {
                throw;
            }
            return existe;
        }

        public Transaction Editar(dynamic model)
        {
            var t = new Transaction();
            try
            {
                var obj = new { Id = model.Id, Nombre = model.Nombre, Estado = model.Estado };
                const string sqlConsultaRangoCantidad = "SELECT t.Estado FROM par_tipos_rangos_cantidades t " +
                                                         "WHERE t.Id = @Id ";

                // Reads the stored Estado of the row being edited, before any change.
                var estadoBd = ADB.Query<int>(sqlConsultaRangoCantidad, obj);

                // The name is checked against the active rows when the stored row is inactive, or
                // when another active row already holds it; the row being edited is not counted.
                if (estadoBd == 0 || ADB.Query<int>("SELECT COUNT(1) FROM par_tipos_rangos_cantidades WHERE Nombre = @Nombre AND Estado = 1 AND Id <> @Id", obj) > 0)
                {

                    // Example: row 5 is stored inactive and another active row is named "A";
                    // renaming row 5 to "A" is rejected here. If row 5 is active and keeps its own
                    // name, both conditions are false and this check is skipped.
                    var existeNombreTipoRangoCantidades = ExisteNombreTipoRangoCantidades(model.Nombre);

                    if (existeNombreTipoRangoCantidades)
                    {
                        t.Message = "Ya existe un tipo de rangos de cantidades con ese nombre. Verifique e intente nuevamente.";
                        // Returns without updating, and State keeps its default.
                        return t;
                    }
                }

                const string sql = " UPDATE par_tipos_rangos_cantidades " +
                                    " SET Nombre = @Nombre,   Estado = @Estado " +
                                    " WHERE Id = @Id";

                // Writes Estado from the model as well, so this is also how a row is activated or
                // deactivated.
                var id = ADB.Update(sql, obj);

                if (id < 0)
                {
                    t.State = TransactionState.Warning;
                    t.Message = "No fue posible actualizar el tipo de rangos de cantidades. Intente nuevamente.";
                    return t;
                }

                t = new Transaction { Result = id, State = TransactionState.Ok, Message = "Edición de tipo de rangos de cantidades exitoso." };
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
                throw;
            }
            return t;
        }

        /// <summary>
        /// Value/Text pairs of active rows only, ordered by name; no parameters are needed, hence
        /// null.
        /// </summary>
        public Transaction ListarOpciones<T>()
        {
            var t = new Transaction();
            try
            {
                const string sql =
                    " SELECT Id AS Value, Nombre AS Text FROM par_tipos_rangos_cantidades " +
                    " WHERE Estado = 1 ORDER BY Nombre ASC";

                var rows = ADB.QueryList<T>(sql, null);

                t.Result = rows;
                t.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }
            return t;
        }
    }


}
