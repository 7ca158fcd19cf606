/*
 * Lists, looks up, creates and updates rows of table par_tipos_prd_banco, and returns each outcome
 * as a Transaction whose Message holds either a fixed text or the text of a caught exception.
 * Crear and Editar first call ExisteNombreTipoProductoBanco to reject a name that an active row
 * (Estado = 1) already uses. Editar also reads the stored Estado and repeats the name check when
 * that value is 0. Only Crear reads the session passed to the constructor, taking from it the user
 * id, IP address and user agent it stores with the new row.
 */
using System;
using System.Collections.Generic;
using PPE.Utils;
using DAL;

namespace BL.Parametrizacion
{
    public class TipoProductoBancoBl
    {
        /// <summary>
        /// Declared dynamic, so Id, IpAddress and UserAgent are resolved only at run time when
        /// Crear reads them.
        /// </summary>
        private dynamic _sesion;

        public TipoProductoBancoBl(object sesion = null)
        {
            _sesion = sesion;
        }

        public Transaction Listar<T>(RequestDT request)
        {
            Transaction ts = new Transaction();

            try
            {
                // The count runs first and becomes RecordsTotal; the paged select runs only when
                // the count is above zero, so an empty search returns an empty list.
                string sql = "SELECT COUNT(*) ";
                string sqlFrom = " FROM par_tipos_prd_banco ptpb ";
                string sqlWhere = " WHERE ptpb.Nombre LIKE @Search";

                string login = request.search.value;

                string sqlCount = sql + sqlFrom + sqlWhere;

                int count;
                List<T> result = new List<T>();

                // The search text is wrapped in % so LIKE matches it anywhere in Nombre: "ahorro"
                // becomes "%ahorro%". A null search value concatenates to "%%", which matches
                // every non-null name.
                var parameters = new
                {
                    Search = "%" + login + "%"
                };

                count = ADB.Query<int>(sqlCount, parameters);

                if (count > 0)
                {
                    // Estado 1 shows as 'Activado' and 0 as 'Desactivado'; any other value yields
                    // NULL because the CASE has no ELSE.
                    sql = " SELECT ptpb.Id, ptpb.Nombre, CASE Estado WHEN 1 THEN 'Activado' WHEN 0 THEN 'Desactivado' END AS Estado ";

                    string limite = request.SqlLimit;

                    string sqlOrderBy = " ORDER BY ptpb.Nombre ASC ";

                    // The paging clause from request.SqlLimit is appended after ORDER BY exactly
                    // as given, so it must be valid SQL text or empty.
                    var sqlTransaction = sql + " " + sqlFrom + " " + sqlWhere + sqlOrderBy + limite;

                    result = ADB.QueryList<T>(sqlTransaction, parameters);
                }

                ts = new Transaction
                {
                    Result = result,
                    RecordsTotal = count,
                    State = TransactionState.Ok
                };
            }
            catch (Exception e)
            {
                // Here ts is still the fresh Transaction, so only Message is set and State is left
                // at its default rather than Ok.
                ts.Message = e.Message;
            }

            return ts;

        }

        public Transaction Consultar<T>(long id)
        {
            Transaction ts = new Transaction();

            try
            {
                string sql = "SELECT Id, Nombre, Estado ";

                sql += " FROM par_tipos_prd_banco ";
                // LIMIT 1 caps the lookup at a single row for the given id.
                sql += " WHERE Id = @Id LIMIT 1";

                var filter = new
                {
                    Id = id
                };

                T result = ADB.Query<T>(sql, filter);

                ts = new Transaction
                {
                    Result = result,
                    State = TransactionState.Ok
                };
            }
            catch (Exception e)
            {
                ts.Message = e.Message;
            }

            return ts;
        }

        public Transaction Crear(dynamic model)
        {
            Transaction ts = new Transaction();

            try
            {
                // Only active rows count as duplicates, so reusing the name of a deactivated row
                // is allowed.
                if (ExisteNombreTipoProductoBanco(model.Nombre))
                {
                    ts.Message = "Ya existe un tipo de producto de banco con ese nombre. Verifique e intente nuevamente.";
                    return ts;
                }

                string sql = " INSERT INTO par_tipos_prd_banco " +
                    " (Nombre, UsuarioId, IpAddress, UserAgent) " +
                    " VALUES " +
                    " (@Nombre, " +
                    " @Usuario, @IpAddress, @UserAgent" +
                    " )";

                // New rows get no explicit Estado, so their state comes from the table default.
                var parameters = new
                {
                    Nombre = model.Nombre,
                    Usuario = _sesion.Id,
                    IpAddress = _sesion.IpAddress,
                    UserAgent = _sesion.UserAgent,
                };

                long? id = ADB.Insert(sql, parameters);

                if (id < 0)
                {
                    ts.State = TransactionState.Error;
                    ts.Message = "No fue posible crear el tipo de producto de banco. Intente nuevamente.";
                    return ts;
                }

                ts = new Transaction
                {
                    Result = id,
                    State = TransactionState.Ok,
                    Message = "Creación tipo de producto de banco exitoso."

                };
            }
            catch (Exception e)
            {
                ts.Message = e.Message;
            }

            return ts;
        }

        public bool ExisteNombreTipoProductoBanco(string nombre, long? id=null)
        {
            bool result = false;
            try
            {
                string sql = "";
                // Without an id, every active row is checked. With one, that row is excluded, so
                // saving a record under its own name does not count as a duplicate.
                if (id == null)
                {
                    sql = "SELECT COUNT(1) FROM par_tipos_prd_banco WHERE Nombre = @Nombre and Estado = 1 ";
                }
                else
                {
                    sql = "SELECT COUNT(1) FROM par_tipos_prd_banco WHERE Nombre = @Nombre and Estado = 1 and Id <> @Id";
                }

                var filter = new
                {
                    Nombre = nombre,
                    Id = id
                };

                int count = ADB.Query<int>(sql, filter);
                result = count > 0;              

            }
            catch (Exception)
            {
                // The exception is rethrown, so the caller's catch block turns it into the
                // Transaction message.
                throw;
            }

            return result;
        }

        public Transaction Editar(dynamic model)
        {
            Transaction ts = new Transaction();

            try
            {
                // Passing model.Id excludes the row being edited from the duplicate check.
                if (ExisteNombreTipoProductoBanco(model.Nombre, model.Id))
                {
                    ts.Message = "Ya existe un tipo de producto de banco con ese nombre. Verifique e intente nuevamente.";
                    return ts;
                }

                var modelBD = new
                {
                    Id = model.Id,
                    Nombre = model.Nombre,
                    Estado = model.Estado
                };

                // The stored Estado is read before the update. If it is 0, the name is checked
                // again against all active rows without excluding this id.
                string sql = "SELECT t.Estado FROM par_tipos_prd_banco t WHERE t.Id = @Id ";
                int estado = ADB.Query<int>(sql, modelBD);
                if (estado == 0 && ExisteNombreTipoProductoBanco(model.Nombre))               
                {
                        ts.Message = "Ya existe un tipo de producto de banco con ese nombre. Verifique e intente nuevamente.";
                        return ts;
                }

                string sqlUpdate = " UPDATE par_tipos_prd_banco SET " +
                    "Nombre = @Nombre,   " +
                    "Estado = @Estado " +
                    "WHERE " +
                    "Id = @Id";

                // The value returned by ADB.Update is passed back as Result on success; a negative
                // value is reported as an error.
                int result = ADB.Update(sqlUpdate, modelBD);

                if (result < 0)
                {
                    ts.State = TransactionState.Error;
                    ts.Message = "No fue posible actualizar el tipo de producto de banco. Intente nuevamente.";
                    return ts;
                }

                ts = new Transaction
                {
                    Result = result,
                    State = TransactionState.Ok,
                    Message = "Edición tipo de producto de banco exitoso."

                };
            }
            catch (Exception e)
            {
                ts.Message = e.Message;
            }

            return ts;
        }

    }
}
