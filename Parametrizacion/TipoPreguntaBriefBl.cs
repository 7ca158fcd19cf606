/*
 * Reads and writes rows of the par_tipos_preguntas_briefs table through the static ADB helper and
 * wraps the results in Transaction objects. Listar runs a filtered count first and runs a sorted,
 * paged query only when that count is above zero. Consultar fetches one row by Id. Crear takes the
 * user, IP and user agent from the session given to the constructor. Editar calls
 * ExisteNombreTipoPreguntaBrief to reject a name already held by an active row. The read methods
 * report failures in Message, while the write methods rethrow.
 */
using DAL;
using PPE.Utils;
using System;
using System.Collections.Generic;

namespace BL.Parametrizacion
{
    public class TipoPreguntaBriefBl
    {
        /// <summary>
        /// Session object read through dynamic binding for Id, IpAddress and UserAgent. Only Crear
        /// uses it, so it may stay null when the instance only reads.
        /// </summary>
        private readonly dynamic _sesion;

        public TipoPreguntaBriefBl(dynamic session = null)
        {
            _sesion = session;
        }
        /// <summary>
        /// Returns one page of rows whose Nombre contains request.search.value, with RecordsTotal
        /// set to the filtered count rather than the table size. On an exception only Message is
        /// set, and State keeps the default of a new Transaction.
        /// </summary>
        public Transaction Listar<T>(RequestDT request)
        {
            var data = new Transaction();

            try
            {
                var sqlCount = @"SELECT COUNT(*) ";
                var sqlCountComum = @" FROM par_tipos_preguntas_briefs doc ";
                var sqlCountWhere = @" WHERE doc.Nombre LIKE @Search";
                var search = request.search.value;

                var sqlCountFinal = sqlCount + sqlCountComum + sqlCountWhere;

                int recordsTotal;
                var listItems = new List<T>();

                // The term is wrapped in wildcards, so "ven" becomes "%ven%" and matches any name
                // containing it. The same parameter object serves both the count and the page
                // query.
                var parametros = new
                {
                    Search = "%" + search + "%"
                };

                recordsTotal = ADB.Query<int>(sqlCountFinal, parametros);

                // A zero count skips the page query and returns an empty list with RecordsTotal 0.
                if (recordsTotal > 0)
                {
                    // Estado 1 and 0 become text labels. Any other value yields NULL, because the
                    // CASE has no ELSE.
                    var sql = @" SELECT doc.Id, doc.Nombre, CASE Estado WHEN 1 THEN 'Activado' WHEN 0 THEN 'Desactivado' END AS Estado ";
                    var sqlPagination = request.SqlLimit;
                    var orderBy = @" ORDER BY doc.Nombre ASC ";

                    // The page clause from request.SqlLimit comes after ORDER BY, so paging runs
                    // over the rows sorted by name.
                    var sqlFinal = sql + " " + sqlCountComum + " " + sqlCountWhere + orderBy + sqlPagination;

                    listItems = ADB.QueryList<T>(sqlFinal, parametros);
                }

                data = new Transaction
                {
                    Result = listItems,
                    RecordsTotal = recordsTotal,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                data.Message = ex.Message;
            }

            return data;
        }

        public Transaction Consultar<T>(long id)
        {
            var data = new Transaction();

            try
            {
                // LIMIT 1 makes the query return at most one row, which is mapped to T.
                const string sql = @"SELECT Id, Nombre, Estado FROM par_tipos_preguntas_briefs WHERE Id = @Id LIMIT 1";

                var parametros = new { Id = id };

                var result = ADB.Query<T>(sql, parametros);

                data = new Transaction
                {
                    Result = result,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                data.Message = ex.Message;
            }

            return data;
        }

        public Transaction Crear(dynamic model)
        {
            var data = new Transaction();

            try
            {
                // Estado is not given here, so its value for a new row comes from the table
                // itself.
                const string sql = @" INSERT INTO par_tipos_preguntas_briefs 
                  (Nombre, UsuarioId, IpAddress, UserAgent) 
                 VALUES 
                  (@Nombre,  
                   @Usuario,  
                   @IpAddress,  
                   @UserAgent 
                   )";

                var parametros = new
                {
                    Nombre = model.Nombre,
                    Usuario = _sesion.Id,
                    IpAddress = _sesion.IpAddress,
                    UserAgent = _sesion.UserAgent,
                };

                var id = ADB.Insert(sql, parametros);

                // ADB.Insert returning a negative id counts as a failure and produces an error
                // Transaction.
                if (id < 0)
                {
                    data.State = TransactionState.Error;
                    data.Message = "No fue posible crear el tipo de pregunta Brief. Intente nuevamente.";

                    return data;
                }

                data = new Transaction
                {
                    Result = id,
                    State = TransactionState.Ok,
                    Message = $"Creación tipo de pregunta Brief exitoso."
                };
            }
            catch (Exception ex)
            {
                data.Message = ex.Message;
                // The exception is rethrown, so callers receive it instead of this Transaction.
                throw;
            }

            return data;
        }
        public bool ExisteNombreTipoPreguntaBrief(string nombre)
        {
            var data = false;

            try
            {
                // Only active rows (Estado = 1) with exactly this name are counted, so inactive
                // rows may share a name.
                const string sql = @"SELECT COUNT(1) FROM par_tipos_preguntas_briefs WHERE Nombre = @Nombre and Estado = 1 ";

                var parametros = new
                {
                    Nombre = nombre
                };

                var result = ADB.Query<int>(sql, parametros);

                data = result > 0;
            }
            catch (Exception)
            {
                throw;
            }

            return data;
        }

        public Transaction Editar(dynamic model)
        {
            var data = new Transaction();

            try
            {
                const string sqlEditar = @" UPDATE par_tipos_preguntas_briefs
                 SET 
                  Nombre = @Nombre,  
                  Estado = @Estado
                 WHERE Id = @Id";

                var parametrosEditar = new
                {
                    Id = model.Id,
                    Nombre = model.Nombre,
                    Estado = model.Estado,
                };

                var sqlConsultar = "SELECT t.Estado FROM par_tipos_preguntas_briefs t WHERE t.Id = @Id ";
                // The edit parameter object is reused here, and the query reads only its Id.
                var estadoActualConsulta = ADB.Query<int>(sqlConsultar, parametrosEditar);

                // The name is checked against the active rows when the stored row is inactive, or
                // when another active row already holds it; the row being edited is not counted.
                if (estadoActualConsulta == 0 || ADB.Query<int>("SELECT COUNT(1) FROM par_tipos_preguntas_briefs WHERE Nombre = @Nombre AND Estado = 1 AND Id <> @Id", parametrosEditar) > 0)
                {
                    // This check counts every active row with the name, including the row being
                    // edited.
                    if (ExisteNombreTipoPreguntaBrief(model.Nombre))
                    {
                        // Returns without setting State, so it stays at the default of a new
                        // Transaction.
                        data.Message = "Ya existe un tipo de pregunta Brief con ese nombre. Verifique e intente nuevamente.";

                        return data;
                    }
                }

                var result = ADB.Update(sqlEditar, parametrosEditar);

                // ADB.Update returning a negative result counts as a failure and produces an error
                // Transaction.
                if (result < 0)
                {
                    data.State = TransactionState.Error;
                    data.Message = "No fue posible actualizar el tipo de pregunta Brief. Intente nuevamente.";

                    return data;
                }

                data = new Transaction
                {
                    Result = result,
                    State = TransactionState.Ok,
                    Message = $"Edición de tipo de pregunta Briefo exitoso."
                };
            }
            catch (Exception ex)
            {
                data.Message = ex.Message;
                // The exception is rethrown, so the Message set above never reaches the caller.
                throw;
            }

            return data;
        }
    }
}
