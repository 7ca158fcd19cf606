/*
 * Provides create, read, update and paged search over the par_tipos_documento table, returning
 * results wrapped in a Transaction. Crear stamps each new row with the user id, IP address and
 * user agent read from the session object given to the constructor, so a session exposing those
 * members must be supplied before calling it. Editar reads the stored Estado and may call
 * ExisteNombreTipoDocumento to reject a name already held by an active row. Listar and Consultar
 * catch exceptions into Message, while Crear, Editar and ExisteNombreTipoDocumento rethrow them.
 */
using System;
using System.Collections.Generic;
using PPE.Utils;
using DAL;

namespace BL.Parametrizacion
{
    public class TipoDocumentosBl
    {
        /// <summary>
        /// Held as dynamic, so Id, IpAddress and UserAgent are resolved only when Crear runs, and a
        /// missing member or a null session fails there rather than at construction.
        /// </summary>
        private dynamic _sesion;
        public TipoDocumentosBl(object session = null) { _sesion = session; }

        public Transaction Listar<T>(RequestDT request)
        {
            var result = new Transaction();
            try
            {
                // The count and page queries share sFrom and sWherePart, so RecordsTotal and the
                // returned rows always use the same filter.
                var sWhere = "SELECT COUNT(*) ";
                var sFrom = " FROM par_tipos_documento doc ";
                var sWherePart = " WHERE doc.Nombre LIKE @Search";

                var sSearch = request.search.value;

                var sqlCount = sWhere + sFrom + sWherePart;

                int count;
                var objListResult = new List<T>();

                // The search text is wrapped in wildcards: "cc" becomes "%cc%", and an empty
                // search becomes "%%", which matches every non-null Nombre.
                var args = new { Search = "%" + sSearch + "%" };

                count = ADB.Query<int>(sqlCount, args);

                // When nothing matches, the page query is skipped and Result stays an empty list.
                if (count > 0)
                {
                    // Estado is turned into display text here; values other than 1 or 0 come back
                    // as null.
                    var sSelect = " SELECT doc.Id, doc.Nombre, CASE Estado WHEN 1 THEN 'Activado' WHEN 0 THEN 'Desactivado' END AS Estado ";
                    var sLimit = request.SqlLimit;
                    var orderBy = " ORDER BY doc.Nombre ASC ";
                    // request.SqlLimit is appended verbatim after ORDER BY, so the page is cut
                    // from rows sorted by Nombre.
                    var sqlInstructionContent = sSelect + " " + sFrom + " " + sWherePart + orderBy + sLimit;
                    objListResult = ADB.QueryList<T>(sqlInstructionContent, args);
                }

                // RecordsTotal is the filtered count, not the size of the whole table.
                result = new Transaction { Result = objListResult, RecordsTotal = count, State = TransactionState.Ok };
            }
            catch (Exception ex)
            {
                // On failure only Message is set; State keeps its default and Result is not
                // filled.
                result.Message = ex.Message;
            }
            return result;
        }

        public Transaction Consultar<T>(long id)
        {
            var oTransaction = new Transaction();
            try
            {
                var args = new { Id = id };
                const string sqlInstruction = "SELECT Id, Nombre, Estado FROM par_tipos_documento WHERE Id = @Id LIMIT 1";
                var objResult = ADB.Query<T>(sqlInstruction, args);

                oTransaction = new Transaction
                {
                    Result = objResult,
                    State = TransactionState.Ok,
                };
            }
            catch (Exception ex)
            {
                oTransaction.Message = ex.Message;
            }
            return oTransaction;
        }


        public Transaction Crear(dynamic model)
        {
            var oTransaction = new Transaction();
            try
            {
                var sqlInsert =
                    " INSERT INTO par_tipos_documento " +
                    " (Nombre, UsuarioId, IpAddress, UserAgent) " +
                    " VALUES " +
                    " (@Nombre,  @Usuario, @IpAddress, @UserAgent )";
                var args = new
                {
                    model.Nombre,
                    Usuario = _sesion.Id,
                    IpAddress = _sesion.IpAddress,
                    UserAgent = _sesion.UserAgent
                };
                long? id = ADB.Insert(sqlInsert, args);
                // Only a negative id is treated as failure here; a null id compares false and
                // reaches the success result.
                if (id < 0)
                {
                    oTransaction.State = TransactionState.Error;
                    oTransaction.Message = "No fue posible crear el tipo de documento. Intente nuevamente.";
                    return oTransaction;
                }
                oTransaction = new Transaction
                {
                    Result = id,
                    State = TransactionState.Ok,
                    Message = "Creación tipo de documentos exitoso.",
                };

            }
            catch (Exception e)
            {
                oTransaction.Message = e.Message;
                throw;
            }
            return oTransaction;
        }

        public bool ExisteNombreTipoDocumento(string nombre) {
            var result = false;
            try {
                // Only active rows count, and no Id is excluded, so a row being edited is counted
                // against its own name if it is active.
                const string sqlWhere = "SELECT COUNT(1) FROM par_tipos_documento WHERE Nombre = @Nombre and Estado = 1 ";
                var args = new { Nombre = nombre };
                var count = ADB.Query<int>(sqlWhere, args);
                result = count > 0;

            } catch (Exception) {
               throw;
            }
            return result;
        }
        public Transaction Editar(dynamic model)
        {
            var oTransaction = new Transaction();

            try
            {
                var args = new
                {
                    model.Id,
                    model.Nombre,
                    model.Estado
                };

                // This query uses only @Id from args; Nombre and Estado are carried for the later
                // queries.
                const string sqlWhere = "SELECT t.Estado FROM par_tipos_documento t WHERE t.Id = @Id ";
                int estado = ADB.Query<int>(sqlWhere, args);

                // The duplicate check always runs when the stored row is inactive, which blocks
                // reactivating or renaming it to a name already active. Edits to active rows are
                // checked against other active rows with the same name.
                const string sqlDuplicado = "SELECT COUNT(1) FROM par_tipos_documento WHERE Nombre = @Nombre and Estado = 1 and Id <> @Id ";
                if (estado == 0 || ADB.Query<int>(sqlDuplicado, args) > 0) {
                    if (ExisteNombreTipoDocumento(model.Nombre)) {
                        oTransaction.Message = "Ya existe un tipo de documento con ese nombre. Verifique e intente nuevamente.";
                        // The rejection returns without setting State, so the caller must read
                        // Message to see why nothing was updated.
                        return oTransaction;
                    }
                }

                const string upd = @" UPDATE par_tipos_documento SET Nombre = @Nombre,   Estado = @Estado WHERE Id = @Id";
                // The value returned by ADB.Update is passed back as Result, and a negative value
                // is treated as failure.
                int id = ADB.Update(upd, args);
                if (id < 0)
                {
                    oTransaction.State = TransactionState.Error;
                    oTransaction.Message = "No fue posible actualizar el tipo de documento. Intente nuevamente.";
                    return oTransaction;
                }

                oTransaction = new Transaction
                {
                    Result = id,
                    State = TransactionState.Ok,
                    Message = "Edición tipo de documentos exitoso.",
                };
            }
            catch (Exception e)
            {
                // Message is set and the exception is then rethrown, so callers receive the
                // exception instead of this transaction.
                oTransaction.Message = e.Message;
                throw;
            }
            return oTransaction;
        }
    }
}
