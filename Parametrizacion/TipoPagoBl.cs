/*
 * Manages payment types stored in the par_tipos_pagos table: it lists them with search and paging,
 * fetches one by id, creates one, and edits one, all through the ADB helper with named SQL
 * parameters. The list and lookup methods catch errors into the returned Transaction. Create and
 * edit set the message and then rethrow, so the exception reaches the caller. Creating needs the
 * session given to the constructor, because its audit columns come from it. Editing checks for a
 * duplicate name through ExisteNombreTipoPago before it writes anything.
 */
using System.Collections.Generic;
using System;
using DAL;
using PPE.Utils;


namespace BL.Parametrizacion
{
    public class TipoPagoBl
    {
        /// <summary>
        /// Session of the current user; Crear reads its Id, IpAddress and UserAgent for the audit
        /// columns.
        /// </summary>
        private dynamic _sesion;

        /// <summary>
        /// The session is optional here, but Crear reads members of it, and a null dynamic fails at
        /// runtime binding.
        /// </summary>
        public TipoPagoBl(dynamic session = null)
        {
            _sesion = session;
        }

        #region Transaccion

        /// <summary>
        /// metodo para listar los tipos de pago
        /// </summary>
        /// <param name="request"> busqueda y paginacion</param>
        /// <returns>lista de tipos de pago</returns>
        public Transaction Listar<T>(RequestDT request)
        {
            var transaction = new Transaction();
            // If anything throws, the catch keeps only the message on the first Transaction, whose
            // State was never set to Satisfactorio.
            try
            {
                const string sqlCount = "SELECT COUNT(*) ";
                const string sqlFrom = " FROM par_tipos_pagos doc ";
                const string sqlWhere = " WHERE doc.Nombre LIKE @Search";

                // The search value is placed inside a parameter, not concatenated into the SQL, so
                // it is matched literally as a contains pattern.
                string search = request.search.value;

                string sqlPaginado = sqlCount + sqlFrom + sqlWhere;
                int totalRecords;
                var registros = new List<T>();
                var param = new
                {
                    Search = "%" + search + "%"
                };
                // The count uses the same filter as the page query, so RecordsTotal is the number
                // of matching rows, not the size of the table.
                totalRecords = ADB.Query<int>(sqlPaginado, param);

                // With no matches the page query is skipped and Result stays an empty list.
                if (totalRecords > 0)
                {
                    // Estado is turned into text: 1 gives Activado and 0 gives Desactivado. With
                    // no ELSE branch, any other value yields NULL.
                    const string sqlSelect = " SELECT doc.Id, doc.Nombre, CASE Estado WHEN 1 THEN 'Activado' WHEN 0 THEN 'Desactivado' END AS Estado ";
                    string sqlPaginar = request.SqlLimit;
                    const string selectOrder = " ORDER BY doc.Nombre ASC ";
                    // The LIMIT clause from the request goes after ORDER BY, so paging runs over
                    // rows sorted by name.
                    string sqlQuery = sqlSelect + " " + sqlFrom + " " + sqlWhere + selectOrder + sqlPaginar;

                    registros = ADB.QueryList<T>(sqlQuery, param);
                }

                transaction = new Transaction
                {
                    Result = registros,
                    RecordsTotal = totalRecords,
                    State = TransactionState.Satisfactorio
                };
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            return transaction;
        }
        /// <summary>
        /// Retornar tipo de pago  por id
        /// </summary>
        /// <param name="id">identifcador</param>
        /// <returns></returns>
        public Transaction Consultar<T>(long id)
        {
            var transaction = new Transaction();
            try
            {
                // LIMIT 1 returns at most one row even if the id were repeated.
                const string sqlQuery = "SELECT Id, Nombre, Estado FROM par_tipos_pagos WHERE Id = @Id LIMIT 1";
                var param = new { Id = id };
                var tercero = ADB.Query<T>(sqlQuery, param);
                transaction = new Transaction
                {
                    Result = tercero,
                    State = TransactionState.Satisfactorio,
                };
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            return transaction;
        }

        /// <summary>
        /// crear tipo de pago
        /// </summary>
        /// <param name="model">model tipo de pago</param>
        /// <returns>transaccion satisfactoria</returns>
        public Transaction Crear(dynamic model)
        {
            var transaction = new Transaction();

            try
            {
                const string sqlQuery = @" INSERT INTO par_tipos_pagos 
                                           (Nombre, UsuarioId, IpAddress, UserAgent) 
                                           VALUES 
                                           (@Nombre,  @Usuario, @IpAddress, @UserAgent )";

                var param = new
                {
                    model.Nombre,
                    Usuario = _sesion.Id,
                    _sesion.IpAddress,
                    _sesion.UserAgent
                };

                // A negative value from Insert is treated as failure. Otherwise the value is
                // returned as Result.
                var id = ADB.Insert(sqlQuery, param);
                if (id < 0)
                {
                    transaction.State = TransactionState.Error;
                    transaction.Message = "No fue posible crear el tipo de pago. Intente nuevamente.";
                    return transaction;
                }

                transaction = new Transaction
                {
                    Result = id,
                    State = TransactionState.Satisfactorio,
                    Message = "Creación tipo de pago exitoso."
                };

            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
                // The exception propagates, so the message set above never reaches a caller
                // through the returned object.
                throw;
            }
            return transaction;
        }
        /// <summary>
        /// existe nombre tipo pago en BD
        /// </summary>
        /// <param name="nombre">tipo de pago</param>
        /// <returns>afirmacion (true) o negacion (false)</returns>
        public bool ExisteNombreTipoPago(string nombre)
        {
            var existe = false;
            try
            {
                // The name must match exactly, and only active rows (Estado = 1) count, so a
                // deactivated entry does not block reuse of its name.
                const string query = "SELECT COUNT(1) FROM par_tipos_pagos WHERE Nombre = @Nombre and Estado = 1 ";
                var parm = new { Nombre = nombre };
                var id = ADB.Query<int>(query, parm);
                existe = id > 0;
            }
            catch (Exception)
            {
                throw;
            }
            return existe;
        }
        /// <summary>
        /// Editar tipo de pago
        /// </summary>
        /// <param name="model">model tipo de pago</param>
        /// <returns>transaccion satisfactoria</returns>
        public Transaction Editar(dynamic model)
        {

            var transaction = new Transaction();
            try
            {
                var param = new
                {
                    Id = model.Id,
                    Nombre = model.Nombre,
                    Estado = model.Estado
                };

                // Reads the current Estado of the row being edited, not the one in the model.
                const string queryVerificar = "SELECT t.Estado FROM par_tipos_pagos t WHERE t.Id = @Id ";
                var id = ADB.Query<int>(queryVerificar, param);

                // Estado 0 means the entry is currently inactive. Only active rows are counted
                // as duplicates; an active entry is checked against the other active rows.
                const string queryDuplicado = "SELECT COUNT(1) FROM par_tipos_pagos WHERE Nombre = @Nombre AND Estado = 1 AND Id <> @Id ";
                // The name check runs when the stored row is inactive or another active row
                // already has the name. Example: row 5 is active and the name is new, so both
                // parts are false and the update proceeds.
                if (id == 0 || ADB.Query<int>(queryDuplicado, param) > 0)
                {
                    // This also counts the edited row itself if it is active with the same name.
                    if (ExisteNombreTipoPago(model.Nombre))
                    {
                        // Returns without setting State or Result; only the message signals the
                        // rejection.
                        transaction.Message = "Ya existe un tipo de pago con ese nombre. Verifique e intente nuevamente.";
                        return transaction;
                    }
                }

                // Nombre and Estado are both overwritten from the model, so the caller must send
                // the Estado it wants kept.
                const string sqlQuery = " UPDATE par_tipos_pagos SET "
                    + " Nombre = @Nombre, "
                    + "  Estado = @Estado "
                    + " WHERE Id = @Id";

                var result = ADB.Update(sqlQuery, param);
                // A negative result from Update counts as failure. The affected count otherwise
                // becomes Result.
                if (result < 0)
                {
                    transaction.State = TransactionState.Error;
                    transaction.Message = "No fue posible actualizar el tipo de pago. Intente nuevamente.";
                    return transaction;
                }

                transaction = new Transaction
                {
                    Result = result,
                    State = TransactionState.Satisfactorio,
                    Message = "Edición de tipo de pagoo exitoso."
                };

            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
                // Rethrown after setting the message, as in Crear.
                throw;
            }
            return transaction;
        }
        #endregion
    }
}
