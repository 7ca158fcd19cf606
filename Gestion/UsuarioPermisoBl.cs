/*
 * Manages the links between users and permissions in ges_usuarios_permisos: paging through one
 * user's permissions, listing active permissions as options, checking for a link, inserting one
 * and changing its Estado. Most methods report through a Transaction, copying any exception's
 * message into it instead of throwing. ExisteUsuarioPermiso rethrows instead, and Crear calls it
 * first so that a duplicate pair is refused before the insert. Queries go through ADB, except
 * ListarOpciones, which opens and closes its own MySQL connection through AccesoBaseDatos.
 */
using DAL;
using PPE.Utils;
using System;
using System.Collections.Generic;

namespace BL.Gestion
{
    public class UsuarioPermisoBl
    {
        /// <summary>
        /// Session object passed to the constructor; null when the argument is omitted.
        /// </summary>
        object _sesion;

        public UsuarioPermisoBl(object sesion = null)
        {
            this._sesion = sesion;
        }

        /// <summary>
        /// Runs a count query and then a data query that share sqlSelect, sqlWhere and param, so
        /// RecordsTotal is the full number of matches while Result holds only the page. Only
        /// permissions with gp.Estado = 1 are joined; the link's own Estado is not filtered.
        /// </summary>
        public Transaction Listar<T>(long usuarioId, RequestDT request)
        {
            Transaction ts = new Transaction();
            try
            {
                string sqlCount = " SELECT COUNT(*) ";
                string sqlSelect = " FROM ges_usuarios_permisos gup INNER join ges_permisos gp on gp.Id = gup.GesPermisoId AND gp.Estado = 1";
                string sqlWhere = " WHERE gup.GesUsuarioId = @UsuarioId AND (gp.Nombre like @Search)";

                string search = request.search.value;

                string sql = sqlCount + sqlSelect + sqlWhere;

                int count;

                List<T> data = new List<T>();

                // The search text is wrapped in % for LIKE, so an empty search becomes "%%" and
                // matches every name.
                var param = new
                {
                    Search = "%" + search + "%",
                    UsuarioId = usuarioId,
                };

                count = ADB.Query<int>(sql, param);

                // When nothing matches, the data query is skipped and Result stays an empty list.
                if (count > 0)
                {
                    // The CASE turns link Estado 1 and 0 into labels; any other value yields NULL.
                    string sqlBase = " select gup.Id, gp.Nombre, CASE gup.Estado WHEN 1 THEN 'Activado' WHEN 0 THEN 'Desactivado' END AS Estado ";
                    // The paging clause comes from the request and must follow ORDER BY, so pages
                    // come from a stable name order.
                    string limit = request.SqlLimit;
                    string orderBy = " ORDER BY gp.Nombre ASC ";

                    string sqlExec = sqlBase + " " + sqlSelect + " " + sqlWhere + orderBy + limit;

                    data = ADB.QueryList<T>(sqlExec, param);
                }

                // If an exception occurs, ts stays the initial Transaction with only Message set.
                ts = new Transaction { Result = data, RecordsTotal = count, State = TransactionState.Ok };
            }
            catch (Exception e)
            {
                ts.Message = e.Message;
            }

            return ts;
        }

        /// <summary>
        /// Listado de opciones para los select 2
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public Transaction ListarOpciones<T>()
        {
            Transaction ts = new Transaction();

            MySql.Data.MySqlClient.MySqlConnection cnn = new MySql.Data.MySqlClient.MySqlConnection();

            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();

                // The Value and Text aliases give each row the shape of a select option.
                string sql = @"SELECT Id as Value, Nombre as Text FROM ges_permisos WHERE Estado = 1";

                List<T> data = new List<T>();

                using (MySql.Data.MySqlClient.MySqlCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sql;

                    using (MySql.Data.MySqlClient.MySqlDataReader dr = cmd.ExecuteReader())
                    {
                        data = Utils.AutoMapperList<T>(dr);
                    }

                    ts.Result = data;
                    ts.State = TransactionState.Ok;
                }
            }
            catch (Exception e)
            {
                ts.Message = e.Message;
            }
            finally
            {
                // Runs on success and on failure, so the connection opened above is always handed
                // back to CerrarConexion.
                AccesoBaseDatos.CerrarConexion(cnn);
            }
            return ts;
        }

        public bool ExisteUsuarioPermiso(long usuarioId, long permisoId)
        {
            bool result = false;
            try
            {
                string sql = "";
                sql = "SELECT COUNT(1) FROM ges_usuarios_permisos WHERE GesPermisoId = @GesPermisoId and GesUsuarioId = @GesUsuarioId ";

                var param = new
                {
                    GesPermisoId = permisoId,
                    GesUsuarioId = usuarioId
                };

                int cantidad = ADB.Query<int>(sql, param);

                // True when at least one row holds this user and permission pair.
                result = cantidad > 0 ? true : false;
            }
            catch (Exception)
            {
                throw;
            }

            return result;
        }

        public Transaction Crear(dynamic model)
        {
            Transaction ts = new Transaction();
            try
            {
                // model is dynamic, so UsuarioId and PermisoId are resolved at runtime; if either
                // member is missing, the exception ends up in the catch and its message in ts.
                if (ExisteUsuarioPermiso(model.UsuarioId, model.PermisoId))
                {
                    ts.Message = "Ya existe ese permiso asociado a este usuario.";
                    return ts;
                }

                string sql = @" INSERT INTO ges_usuarios_permisos  (GesPermisoId, GesUsuarioId) "
                    + " VALUES "
                    + " (@GesPermisoId,  @GesUsuarioId )";

                var param = new
                {
                    GesPermisoId = model.PermisoId,
                    GesUsuarioId = model.UsuarioId
                };

                long? permisoUsuarioId = ADB.Insert(sql, param);

                // A negative id from ADB.Insert is reported as failure with State Error.
                if (permisoUsuarioId < 0)
                {
                    ts.State = TransactionState.Error; ts.Message = "No fue posible crear el permiso al usuario.";
                    return ts;
                }

                ts = new Transaction { Result = permisoUsuarioId, State = TransactionState.Ok, Message = "Creación del permiso exitoso." };
                return ts;
            }
            catch (Exception e)
            {
                ts.Message = e.Message;
            }
            return ts;
        }

        public Transaction Editar(dynamic model)
        {
            Transaction ts = new Transaction();
            try
            {
                //Cuando se eliminé, cambiar el estado
                string sql = @" UPDATE ges_usuarios_permisos SET "
                    + @" Estado = @Estado "
                    + @" WHERE Id = @Id";

                var param = new
                {
                    Id = model.Id,
                    Estado = model.Estado
                };

                // Only a negative count is treated as failure; an Id that matches no row gives 0
                // and is still reported as success with Result 0.
                int afectado = ADB.Update(sql, param);

                if (afectado < 0)
                {
                    ts.State = TransactionState.Error; ts.Message = "No fue posible editar el estado.";
                    return ts;
                }

                ts = new Transaction { Result = afectado, State = TransactionState.Ok, Message = "Edición de estado exitosa." };
                return ts;
            }
            catch (Exception e)
            {
                ts.Message = e.Message;
            }
            return ts;
        }
    }
}
