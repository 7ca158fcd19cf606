/*
 * Reads and writes rows of the par_tipos_anticipos table through DAL.ADB using parameterized SQL.
 * Listar counts the rows whose Nombre matches a search term and only then fetches a sorted,
 * limited page of them, while Consultar loads one row by Id. Crear inserts a name tagged with the
 * session's user, IP address and user agent. Editar updates the name and Estado after a
 * duplicate-name check that reuses ExisteNombreTipoAnticipo. Each result comes back wrapped in a
 * Transaction whose State is set to Ok only on success.
 */
using PPE.Utils;
using System;
using System.Collections.Generic;

namespace BL.Parametrizacion
{
    public class TipoAnticipoBl
    {
        /// <summary>
        /// Session object passed to the constructor; only Crear reads it (Id, IpAddress,
        /// UserAgent), so calling Crear on an instance built without a session throws when those
        /// members are read.
        /// </summary>
        readonly dynamic _sesion;

        public TipoAnticipoBl(dynamic session = null)
        {
            _sesion = session;
        }

        /// <summary>
        /// Returns the page in Result and the filtered count in RecordsTotal. The same FROM, WHERE
        /// and parameters feed both queries, so the count always matches the filter the page uses;
        /// a search of "caja" becomes the LIKE pattern "%caja%".
        /// </summary>
        public Transaction Listar<T>(RequestDT request)
        {
            var transaction = new Transaction();
            try
            {
                var sqlCount = "SELECT COUNT(*) ";
                var sqlFrom = " FROM par_tipos_anticipos doc ";
                var sqlWhere = " WHERE doc.Nombre LIKE @Search";
                var parametros = new { Search = "%" + request.search.value + "%" };

                var sql = sqlCount + sqlFrom + sqlWhere;
                int total = DAL.ADB.Query<int>(sql, parametros);

                var records = new List<T>();
                // When the count is zero the page query is skipped and Result stays an empty list.
                if (total > 0)
                {
                    // Estado 1 and 0 are turned into text; any other value yields NULL because the
                    // CASE has no ELSE.
                    var search = " SELECT doc.Id, doc.Nombre, CASE Estado WHEN 1 THEN 'Activado' WHEN 0 THEN 'Desactivado' END AS Estado ";
                    var limit = request.SqlLimit;
                    var order = " ORDER BY doc.Nombre ASC ";
                    // request.SqlLimit goes after ORDER BY, so the limit is applied to the rows
                    // already sorted by Nombre.
                    var sqlSearch = search + " " + sqlFrom + " " + sqlWhere + order + limit;
                    records = DAL.ADB.QueryList<T>(sqlSearch, parametros);
                }
                transaction = new Transaction
                {
                    Result = records,
                    RecordsTotal = total,
                    State = TransactionState.Ok
                };

            }
            catch (Exception ex)
            {
                // The exception is not rethrown: the caller gets a Transaction carrying the
                // message, whose State was never set to Ok.
                transaction.Message = ex.Message;
            }
            return transaction;
        }

        /// <summary>
        /// Loads the single row with the given Id, mapped to T, into Result; failures are reported
        /// through Message as in Listar.
        /// </summary>
        public Transaction Consultar<T>(long id)
        {
            var transaction = new Transaction();
            try
            {
                const string sqlSelect = @"SELECT Id, Nombre, Estado FROM par_tipos_anticipos WHERE Id = @Id LIMIT 1";
                var parameters = new { Id = id };

                var model = DAL.ADB.Query<T>(sqlSelect, parameters);

                transaction = new Transaction
                {
                    Result = model,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            return transaction;
        }

        /// <summary>
        /// Does not check for duplicate names itself, and Estado is not among the inserted columns.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            var transaction = new Transaction();
            try
            {
                const string sqlInsert = @" INSERT INTO par_tipos_anticipos  (Nombre, UsuarioId, IpAddress, UserAgent)  VALUES  (@Nombre,  @Usuario, @IpAddress, @UserAgent )";
                var parameters = new
                {
                    model.Nombre,
                    Usuario = _sesion.Id,
                    IpAddress = _sesion.IpAddress,
                    UserAgent = _sesion.UserAgent
                };
                var resul = DAL.ADB.Insert(sqlInsert, parameters);
                // A negative insert result counts as failure and is reported with NotFound;
                // otherwise the value is returned as Result.
                if (resul < 0)
                {
                    transaction.State = TransactionState.NotFound;
                    transaction.Message = "No fue posible crear el tipo de anticipo. Intente nuevamente.";
                    return transaction;
                }
                transaction = new Transaction
                {
                    Result = resul,
                    State = TransactionState.Ok,
                    Message = "Creación tipo de anticipo exitoso."
                };
            }
            catch (Exception ex)
            {
                // Unlike Listar and Consultar, the exception is rethrown, so this Transaction and
                // its message never reach the caller.
                transaction.Message = ex.Message;
                throw;
            }
            return transaction;
        }


        /// <summary>
        /// Only active rows (Estado = 1) are counted, and the name must match exactly; any
        /// exception propagates to the caller.
        /// </summary>
        public bool ExisteNombreTipoAnticipo(string nombre)
        {
            var existe = false;
            try
            {
                var sql = "SELECT COUNT(1) FROM par_tipos_anticipos WHERE Nombre = @Nombre and Estado = 1 ";
                var parametros = new { Nombre = nombre };
                var total = DAL.ADB.Query<int>(sql, parametros);
                existe = total > 0;
            }
            catch (Exception)
            {
                throw;
            }
            return existe;
        }

        public Transaction Editar(dynamic model)
        {

            var transaction = new Transaction();
            try
            {
                const string sqlInsert = @" UPDATE par_tipos_anticipos SET Nombre = @Nombre,   Estado = @Estado WHERE Id = @Id";
                var parameters = new
                {
                    model.Id,
                    model.Nombre,
                    model.Estado
                };
                var consult = "SELECT t.Estado FROM par_tipos_anticipos t WHERE t.Id = @Id ";
                // Reads the stored Estado of the row being edited; the parameters object also
                // carries Nombre and Estado, which this query ignores.
                var resul1 = DAL.ADB.Query<int>(consult, parameters);
                // The name is checked against the active rows when the stored row is inactive, or
                // when another active row already holds it; the row being edited is not counted.
                if (resul1 == 0 || DAL.ADB.Query<int>("SELECT COUNT(1) FROM par_tipos_anticipos WHERE Nombre = @Nombre AND Estado = 1 AND Id <> @Id", parameters) > 0)
                {
                    // Any active row with this name blocks the edit; the message is returned with
                    // State not set to Ok and nothing is updated.
                    if (ExisteNombreTipoAnticipo(model.Nombre))
                    {
                        transaction.Message = "Ya existe un tipo de anticipo con ese nombre. Verifique e intente nuevamente.";
                        return transaction;
                    }
                }
                var resul = DAL.ADB.Update(sqlInsert, parameters);
                // As in Crear, a negative update result is reported as NotFound instead of Ok.
                if (resul < 0)
                {
                    transaction.State = TransactionState.NotFound;
                    transaction.Message = "No fue posible actualizar el tipo de anticipo. Intente nuevamente.";
                    return transaction;
                }
                transaction = new Transaction
                {
                    Result = resul,
                    State = TransactionState.Ok,
                    Message = "Edición tipo de anticipo exitoso."
                };
            }
            catch (Exception ex)
            {
                // The exception is rethrown after the message is set, so the caller sees the
                // exception itself.
                transaction.Message = ex.Message;
                throw;
            }
            return transaction;
        }
    }
}
