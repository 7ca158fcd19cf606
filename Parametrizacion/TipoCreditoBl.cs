namespace BL.Parametrizacion
{
    using PPE.Utils;
    using System;
    using DAL;
    using System.Collections.Generic;
    using MySql.Data.MySqlClient;

    public class TipoCreditoBl
    {
        private dynamic _sesion;
         
        /// <summary>
        /// Constructor de la clase
        /// </summary>
        /// <param name="sesion">Este parametro es la sesion del usuario</param>
        public TipoCreditoBl(object sesion = null)
        {
            _sesion = sesion;
        }

        /// <summary>
        ///  Metodo para traer la lista del tipo de credito
        /// </summary>
        /// <typeparam name="T">Este es el objeto y las propiedades de la lista del tipo de credito</typeparam>
        /// <param name="request">Este parametro controla la paginación de la lista</param>
        /// <returns>Esta lista los tipos de credito con la paginación</returns> 
        public Transaction Listar<T>(RequestDT request)
        { 
            var transaction = new Transaction();
            try
            {
                string sqlCount = "SELECT COUNT(*) ";
                string from = " FROM par_tipos_credito prc ";
                string where = " WHERE prc.Nombre LIKE @Search";

                var search = request.search.value;
                var sql = sqlCount + from + where;

                int count; 
                List<T> list = new List<T>();
                var parameters = new
                {
                    Search = "%" + search + "%"
                };
                // RecordsTotal is the count after the search filter is applied, not the size of
                // the whole table. For example, with 40 rows of which 12 match, it is 12.
                count = ADB.Query<int>(sql, parameters);
                // The page query runs only when the filtered count is above zero. For an empty
                // match, Result is an empty list and RecordsTotal is 0.
                if (count > 0)
                {
                    string select = " SELECT prc.Id, prc.Nombre, CASE Estado WHEN 1 THEN 'Activado' WHEN 0 THEN 'Desactivado' END AS Estado ";
                    string limit = request.SqlLimit;
                    string order = " ORDER BY prc.Nombre ASC ";
                    // The LIMIT clause from the request goes after ORDER BY, so paging follows the
                    // name order. It is joined as raw text, not passed as a parameter.
                    string sqlQuery = select + " " + from + " " + where + order + limit;
                    
                    list = ADB.QueryList<T>(sqlQuery, parameters);
                }

                transaction = new Transaction
                {
                    Result = list,
                    RecordsTotal = count,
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
        /// Metodo para traer la informacion del tipo de credito
        /// </summary>
        /// <typeparam name="T"> Objeto con la infoemacion del tipo de credito</typeparam>
        /// <param name="id">Id del tipo de credito</param>
        /// <returns>La infoemacion del tipo de credito</returns>
        public Transaction Consultar<T>(long id)
        {
            var transaction = new Transaction();
            try
            {
                var sqlQuery = "SELECT Id, Nombre, Estado FROM par_tipos_credito WHERE Id = @Id LIMIT 1";
                var parameters = new
                {
                    Id = id
                };

                var result = ADB.Query<T>(sqlQuery, parameters);
                transaction = new Transaction
                {
                    Result = result,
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
        ///  Metodo para crear el tipo de credito
        /// </summary>
        /// <param name="model">Objeto con la informacion del tipo de credito</param>
        /// <returns>El mensaje que indica si se pudo crear o no el tipo de credito</returns>
        public Transaction Crear(dynamic model)
        {
            var transaction = new Transaction();
            try
            {
                // Only active types block the name, so a name used just by inactive types can be
                // created again.
                if (ExisteNombreTipoCredito(model.Nombre))
                {
                    // The early return leaves State unset, as the exception path does. The caller
                    // tells the outcome apart by Message.
                    transaction.Message = "Ya existe un tipo de credito con ese nombre. Verifique e intente nuevamente.";
                    return transaction;
                }

                string sqlCreate = " INSERT INTO par_tipos_credito " +
                                    " (Nombre, " +
                                    "UsuarioId, " +
                                    "IpAddress, " +
                                    "UserAgent) " +
                                    " VALUES " +
                                    " (@Nombre, " + 
                                    " @Usuario, " +
                                    "@IpAddress, " +
                                    "@UserAgent " +
                                    ")";

                var parameters = new
                {
                    model.Nombre,
                    Usuario = _sesion.Id,
                    _sesion.IpAddress,
                    _sesion.UserAgent 
                }; 

                long? id = ADB.Insert(sqlCreate, parameters);
                // A null id makes this comparison false, so the method goes on and reports success
                // with a null Result. Only a negative value is treated as a failed insert.
                if (id < 0)
                {
                    transaction.State = TransactionState.Failed;
                    transaction.Message = "No fue posible crear el tipo de credito. Intente nuevamente.";
                    return transaction;
                }

                transaction = new Transaction
                {
                    Result = id,
                    State = TransactionState.Ok,
                    Message = "Creación tipo de credito exitoso."
                };

            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }
         
        /// <summary>
        /// Metodo para verificar si ya existe un tipo de credito activo con el nombre
        /// </summary> 
        /// <param name="nombre">Nombre del tipo de credito</param>
        /// <param name="id">Id del tipo de credito que se excluye de la verificacion</param>
        /// <returns>Verdadero si ya existe un tipo de credito activo con ese nombre</returns>
        public bool ExisteNombreTipoCredito(string nombre, long? id = null)
        {
            bool result = false;

            try
            {
                var sqlQuery = "";
                if (id == null)
                {
                    // Counts only rows with Estado = 1. A duplicate name on a row that is switched
                    // off does not count.
                    sqlQuery = "SELECT COUNT(1) FROM par_tipos_credito WHERE Nombre = @Nombre and Estado = 1 ";
                }
                else
                {
                    sqlQuery = "SELECT COUNT(1) FROM par_tipos_credito WHERE Nombre = @Nombre and Estado = 1 and Id <> @Id";
                }

                var parameters = new
                {
                    Nombre = nombre,
                    Id = id
                };

                int count = ADB.Query<int>(sqlQuery, parameters);
                result = count > 0;
            }
            catch (Exception)
            {
                // Errors are rethrown rather than returned as a message. Crear and Editar catch
                // them and put them in the Transaction.
                throw;
            }

            return result;
        }

        /// <summary>
        /// Metodo para editar el tipo de credito
        /// </summary>
        /// <param name="model">Objeto con la informacion del tipo de credito a actualizar</param>
        /// <returns>El mensaje que indica si se pudo editar o no el tipo de credito</returns>
        public Transaction Editar(dynamic model)
        {
            var transaction = new Transaction();
            try
            {
                // Passes model.Id so that the row being edited does not count against its own
                // name. Without it, saving an active type with an unchanged name would always be
                // rejected.
                if (ExisteNombreTipoCredito(model.Nombre, model.Id))
                {
                    transaction.Message = "Ya existe un tipo de credito con ese nombre. Verifique e intente nuevamente.";
                    return transaction;
                }

                var parameters = new
                {
                    model.Id,
                    model.Nombre,
                    model.Estado
                };

                // Reads the stored state before the update runs. A type stored with Estado 0 is
                // about to be edited, and the edit may switch it back on. In that case the earlier
                // check, which skips its own Id, is repeated without the exclusion.
                string sqlActualizar = "SELECT t.Estado FROM par_tipos_credito t WHERE t.Id = @Id ";
                int Estado = ADB.Query<int>(sqlActualizar, parameters);
                if(Estado == 0)
                {
                    // The check runs whenever the stored Estado is 0, even when model.Estado keeps
                    // it switched off. Such an edit is then rejected if another active type
                    // already holds the name.
                    if (ExisteNombreTipoCredito(model.Nombre))
                    {
                        transaction.Message = "Ya existe un tipo de credito con ese nombre. Verifique e intente nuevamente.";
                        return transaction;
                    }
                }

                string sqlCreate = " UPDATE par_tipos_credito SET Nombre = @Nombre,   " +
                                   "Estado = @Estado " +
                                   "WHERE Id = @Id";

                int result = ADB.Update(sqlCreate, parameters);
                // Only a negative count is treated as failure. Zero affected rows, for example an
                // Id that does not exist, still reaches the Ok result.
                if (result < 0)
                {
                    transaction.State = TransactionState.Failed;
                    transaction.Message = "No fue posible actualizar el tipo de credito. Intente nuevamente.";
                    return transaction;
                }

                transaction = new Transaction
                {
                    Result = result,
                    State = TransactionState.Ok,
                    Message = "Edición tipo de credito exitoso."
                };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }
    }
}
