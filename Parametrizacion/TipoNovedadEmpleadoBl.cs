/*
 * Stores, lists and checks employee novelty types in the par_tipos_nvd_empleado table, running SQL
 * through ADB and returning each outcome wrapped in a Transaction. Listing pages through a name
 * search, and lookup fetches one row by Id. Creation and editing first call
 * ExisteNombreTipoNovedadEmpleado, which looks only at rows with Estado 1. The dynamic session
 * given to the constructor provides the user Id, IP address and user agent written by Crear.
 */
using System;
using System.Collections.Generic;
using PPE.Utils;
using DAL;
namespace BL.Parametrizacion
{
public class TipoNovedadEmpleadoBl
    {
        /// <summary>
        /// Dynamic, so Id, IpAddress and UserAgent are resolved only at run time; with a null
        /// session Crear throws on reading them, and its catch puts that error in Message.
        /// </summary>
        private  dynamic _sesion;
        public TipoNovedadEmpleadoBl(object sesion=null)
        {
            _sesion = sesion;
        }
        /// <summary>
        /// Runs a COUNT first and skips the page query when nothing matches, so RecordsTotal is the
        /// filtered count, not the size of the returned page.
        /// </summary>
        public Transaction Listar<T>(RequestDT request)
        {
            var response = new Transaction();

            try
            {
                var querExiste = "SELECT COUNT(*) ";
                var queries = " FROM par_tipos_nvd_empleado ptne ";
                var whereLike = " WHERE ptne.Nombre LIKE @Search";
                var sqlSearch = request.search.value;
                var query = querExiste + queries + whereLike;
                int total = 0;
                var list = new List<T>();
                // The search text is wrapped for a contains match, for example "vac" becomes
                // "%vac%"; a null search value concatenates to "%%".
                var param = new { Search = "%" +  sqlSearch + "%" };

                total = ADB.Query<int>(query, param);
                if (total > 0)
                {
                    // Values of Estado other than 1 or 0 fall through the CASE, which has no ELSE,
                    // and come back as NULL.
                    var querySelect = " SELECT ptne.Id, ptne.Nombre, " +
                    "CASE Estado WHEN 1 THEN 'Activado' WHEN 0 THEN 'Desactivado' END AS Estado ";
                    var limit =  request.SqlLimit;
                    var orderBy = " ORDER BY ptne.Nombre ASC ";
                    // SqlLimit is appended after ORDER BY, so the page is cut from rows already
                    // sorted by name.
                    var queryComplete = querySelect + " " + queries + " " + whereLike + orderBy + limit;
                    list = ADB.QueryList<T>(queryComplete, param);
                }

                response = new Transaction
                {
                    Result =  list,
                    RecordsTotal = total,
                    State = TransactionState.Ok
                };
            }
            catch (Exception e)
            {
                // In the catch blocks State is not assigned, so it keeps whatever value a new
                // Transaction starts with.
                response.Message = e.Message;
            }
            return response;
        }
        /// <summary>
        /// Maps the first row with the given Id to T through ADB.Query.
        /// </summary>
        public Transaction Consultar<T>(long id)
        {
            var response = new Transaction();

            try
            {
                var querySelect = "SELECT Id, Nombre, Estado FROM par_tipos_nvd_empleado WHERE Id = @Id LIMIT 1";
                var param = new { Id = id };
                T data = ADB.Query<T>(querySelect, param);

                response = new Transaction
                {
                    Result =  data,
                    State = TransactionState.Ok
                };
            }
            catch (Exception e)
            {
                response.Message = e.Message;
            }
            return response;
        }

        public Transaction Crear(dynamic model)
        {
            var response = new Transaction();

            try
            {
                #region Validaciones

                if (ExisteNombreTipoNovedadEmpleado(model.Nombre))
                {
                    response.Message = "Ya existe un tipo de novedad de empleado con ese nombre." +
                                       " Verifique e intente nuevamente.";
                    // Returns early with only Message set, without inserting.
                    return response;
                }

                #endregion
                // Estado is not in the column list, so a new row gets whatever the table's
                // definition gives it.
                var queryInsert = " INSERT INTO par_tipos_nvd_empleado " +
                    " (Nombre, UsuarioId, IpAddress, UserAgent) " + 
                    " VALUES " +
                    " (@Nombre,  @Usuario, @IpAddress, @UserAgent )";
                var param = new
                {
                    Nombre = model.Nombre,
                     Usuario = _sesion.Id,
                    IpAddress = _sesion.IpAddress,
                    UserAgent = _sesion.UserAgent
                   
                   
                };
                var id = ADB.Insert(queryInsert, param);
                // Any negative value from ADB.Insert is treated as failure; otherwise the value is
                // returned as Result.
                if (id < 0)
                {
                    response.State = TransactionState.Error;
                    response.Message = "No fue posible crear el tipo de novedad de empleado." +
                                       " Intente nuevamente.";
                    return response;
                }

                response = new Transaction
                {
                    Result = id,
                    State = TransactionState.Ok,
                    Message = "Creación tipo de novedad de empleado exitoso."
                };
            }
            catch (Exception e)
            {
                response.Message = e.Message;
            }
            return response;
        }

        /// <summary>
        /// Counts active rows (Estado 1) with exactly this name; when an id is passed, that row is
        /// excluded so a record can keep its own name.
        /// </summary>
        public bool ExisteNombreTipoNovedadEmpleado(string nombre, long? id = null)
        {
            var existe = false;

            try
            {
                var queryExist = "";
                if (!id.HasValue)
                {
                    queryExist = "SELECT COUNT(1) FROM par_tipos_nvd_empleado WHERE Nombre = @Nombre and Estado = 1 ";
                }
                else
                {
                    queryExist = "SELECT COUNT(1) FROM par_tipos_nvd_empleado WHERE Nombre = @Nombre and Estado = 1 and Id <> @Id";
                }
                // Id is always bound, even when the chosen query has no @Id.
                var param = new { Nombre = nombre, Id = id };
                var existeNombreMarca = ADB.Query<int>(queryExist,param);

                existe = existeNombreMarca > 0;
            }
            catch (Exception)
            {
                // Rethrows instead of returning false, so errors reach the calling method's catch
                // and end up in its Message.
                throw;
            }
            return existe;
        }

        public Transaction Editar(dynamic model)
        {
            var response = new Transaction();

            try
            {
                #region Validaciones

                if (ExisteNombreTipoNovedadEmpleado(model.Nombre, model.Id))
                {
                    response.Message = "Ya existe un tipo de novedad de empleado con ese nombre." +
                                       " Verifique e intente nuevamente.";
                    return response;
                }

                // One parameter object serves both the Estado lookup and the UPDATE; the Estado
                // read ignores the extra members.
                var param = new { Id = model.Id, Nombre = model.Nombre, Estado = model.Estado };
                var queryEstado = "SELECT t.Estado FROM par_tipos_nvd_empleado t WHERE t.Id = @Id ";
                var estadoActual = ADB.Query<int>(queryEstado, param);
                // When the stored Estado is 0, the name is checked again against every active row,
                // with no row excluded.
                if (estadoActual == 0)
                {
                    if (ExisteNombreTipoNovedadEmpleado(model.Nombre))
                    {
                        response.Message = "Ya existe un tipo de novedad de empleado con ese nombre." +
                                           " Verifique e intente nuevamente.";
                        return response;
                    }
                }

                #endregion

                // Both Nombre and Estado are overwritten from the model, so the caller must send
                // the current Estado even when only the name changes.
                var queryUpdate = " UPDATE par_tipos_nvd_empleado SET Nombre = @Nombre,   Estado = @Estado" +
                     " WHERE Id = @Id";
                var registrosAfectados = ADB.Update(queryUpdate, param);
                // Only a negative count counts as failure; zero affected rows, as when no row has
                // that Id, still returns Ok with Result 0.
                if (registrosAfectados < 0)
                {
                    response.State = TransactionState.Error;
                    response.Message = "No fue posible actualizar el tipo de novedad de empleado." +
                                       " Intente nuevamente.";
                    return response;
                }

                response = new Transaction
                {
                    Result = registrosAfectados,
                    State = TransactionState.Ok,
                    Message = "Edición tipo de novedad de empleado exitoso."
                };
            }
            catch (Exception e)
            {
                response.Message = e.Message;
            }
            return response;
        }
    }
}
