/*
 * Provides the business operations for roles stored in ges_roles and their permission rows in
 * ges_roles_permisos: a paged, searchable listing, lookup by Id, creation, editing and changing a
 * role's Estado. Each method returns a Transaction whose Message carries the exception text when a
 * step fails, so callers read State and Message rather than catching exceptions. The read methods
 * and the two name checks open their own connection through AccesoBaseDatos and close it in
 * finally. Crear and Editar do their writes through one ADB transaction and commit or roll it back
 * together. Both check first that no other active role uses the same Nombre.
 */
using PPE.Utils;
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using DAL;

namespace BL.Parametrizacion
{
    public class RolBl
    {
        /// <summary>
        /// Session object, bound at runtime; only its Id is read, and it is stamped as UsuarioId on
        /// inserted rows. If it is null, reading Id throws a runtime binder exception, which the
        /// write methods turn into a failed Transaction.
        /// </summary>
        dynamic _sesion;
        public RolBl(object sesion = null)
        {
            _sesion = sesion;
        }

        /// <summary>
        /// Runs two queries on the same connection. The first counts the rows that match the
        /// optional search. The second reads the page with the caller-supplied ORDER and LIMIT
        /// text, and it runs only when that count is positive. A zero count returns an empty list
        /// with RecordsTotal 0.
        /// </summary>
        public Transaction Listar<T>(RequestDT request)
        {
            var transaction = new Transaction();
            // Starts as an unopened instance, so the finally block has a connection to pass to
            // CerrarConexion even if AbrirConexion throws.
            var conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                var sqlFrom = "SELECT COUNT(*)";
                var sqlFromObjects = "FROM ges_roles";
                // "1 = 1" lets the search filter be appended with AND without checking whether a
                // WHERE clause already exists.
                var sqlWhere = "WHERE 1 = 1";
                var searchValue = request.search.value;
                if (!string.IsNullOrEmpty(searchValue))
                    sqlWhere += " AND ( Nombre LIKE @Search OR Estado LIKE @Search )";
                // The count shares the FROM and WHERE text with the page query. RecordsTotal is
                // therefore the filtered total, not the size of the whole table.
                string sqlCount = sqlFrom + " " + sqlFromObjects + " " + sqlWhere;
                int totalRows;
                var records = new List<T>();
                using (var cmdCounter = conn.CreateCommand())
                {
                    cmdCounter.CommandText = sqlCount;
                    cmdCounter.Prepare();
                    // The parameter is added even when the SQL has no @Search placeholder. A
                    // search of "adm" becomes "%adm%", so it matches Nombre or Estado containing
                    // "adm" anywhere.
                    cmdCounter.Parameters.AddWithValue("@Search", "%" + searchValue + "%");
                    totalRows = Convert.ToInt32(cmdCounter.ExecuteScalar());
                }

                if (totalRows > 0)
                {
                    var sqlSelect = "SELECT Id, Nombre, Estado ";
                    // SqlOrder and SqlLimit are appended as raw SQL text from the request. Only
                    // the search value travels as a parameter.
                    var sqlLimit = request.SqlLimit;
                    var sqlOrder = request.SqlOrder;
                    string sqlQuery = sqlSelect + " " + sqlFromObjects + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;
                    using (var cmdQuery = conn.CreateCommand())
                    {
                        cmdQuery.CommandText = sqlQuery;
                        cmdQuery.Prepare();
                        cmdQuery.Parameters.AddWithValue("@Search", "%" + searchValue + "%");
                        using (var reader = cmdQuery.ExecuteReader())
                        {
                            // Column names Id, Nombre and Estado must match the members of T for
                            // the mapper to fill them.
                            records = Utils.AutoMapperList<T>(reader);
                        }
                    }
                }

                // A new Transaction replaces the initial one only on success. On failure the
                // initial object is returned with just Message set.
                transaction = new Transaction
                {
                    Result = records,
                    RecordsTotal = totalRows,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return transaction;
        }

        /// <summary>
        /// Inserts the role and then one active permission row per Id in each of the six permission
        /// lists on the model, all in one ADB transaction. Any failure inside it rolls everything
        /// back, and the error text comes back in Message.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            var transaction = new Transaction();
            try
            {
                //Validar que no exista un rol con el mismo nombre y estado activo.
                if (ExisteRol(model.Nombre))
                    return new Transaction { Message = "Ya existe un rol con este Nombre", State = TransactionState.Error };

                //Persistencia
                var tran = ADB.GetTransaction();
                try
                {
                    //Insertar Rol
                    string insertRol = "INSERT INTO ges_roles (Nombre, UsuarioId) VALUES (@Nombre, @SesionId)";
                    // The anonymous object's property names (Nombre, SesionId) are what bind to
                    // @Nombre and @SesionId in the insert.
                    object paramsRol = new { model.Nombre, SesionId = _sesion.Id };
                    // The value returned by the role insert is used as the foreign key GesRolID
                    // for every permission row. When it is null, no permissions are inserted but
                    // the role insert is still committed.
                    var RolId = ADB.Insert(insertRol, paramsRol, tran);
                    //Insertar Permisos
                    if (RolId != null)
                    {
                        // Each list is optional. A null list is skipped and an empty one inserts
                        // nothing. Each entry becomes a row with Estado 1, the current session
                        // user and NOW() as its timestamp. For example, three Ids in this list
                        // give three rows that share the new RolId.
                        if (model.ListaPermisosParametrizacion != null)
                        {
                            foreach (var PermisoId in model.ListaPermisosParametrizacion)
                            {
                                //Insertar
                                string insertPermiso = "INSERT INTO ges_roles_permisos (GesRolID, GesPermisoId, UsuarioId,Estado,FechaHora) VALUES (@RolId, @PermisoId, @SesionId, 1, NOW())";
                                object paramsPermiso = new { RolId = RolId.Value, PermisoId, SesionId = _sesion.Id };
                                ADB.Insert(insertPermiso, paramsPermiso, tran);
                            }
                        }
                        if (model.ListaPermisosGestion != null)
                        {
                            foreach (var PermisoId in model.ListaPermisosGestion)
                            {
                                //Insertar
                                string insertPermiso = "INSERT INTO ges_roles_permisos (GesRolID, GesPermisoId, UsuarioId,Estado,FechaHora) VALUES (@RolId, @PermisoId, @SesionId, 1, NOW())";
                                object paramsPermiso = new { RolId = RolId.Value, PermisoId, SesionId = _sesion.Id };
                                ADB.Insert(insertPermiso, paramsPermiso, tran);
                            }
                        }
                        if (model.ListaPermisosTrafico != null)
                        {
                            foreach (var PermisoId in model.ListaPermisosTrafico)
                            {
                                //Insertar
                                string insertPermiso = "INSERT INTO ges_roles_permisos (GesRolID, GesPermisoId, UsuarioId,Estado,FechaHora) VALUES (@RolId, @PermisoId, @SesionId, 1, NOW())";
                                object paramsPermiso = new { RolId = RolId.Value, PermisoId, SesionId = _sesion.Id };
                                ADB.Insert(insertPermiso, paramsPermiso, tran);
                            }
                        }
                        if (model.ListaPermisosHorasHombre != null)
                        {
                            foreach (var PermisoId in model.ListaPermisosHorasHombre)
                            {
                                //Insertar
                                string insertPermiso = "INSERT INTO ges_roles_permisos (GesRolID, GesPermisoId, UsuarioId,Estado,FechaHora) VALUES (@RolId, @PermisoId, @SesionId, 1, NOW())";
                                object paramsPermiso = new { RolId = RolId.Value, PermisoId, SesionId = _sesion.Id };
                                ADB.Insert(insertPermiso, paramsPermiso, tran);
                            }
                        }
                        if (model.ListaPermisosProduccion != null)
                        {
                            foreach (var PermisoId in model.ListaPermisosProduccion)
                            {
                                //Insertar
                                string insertPermiso = "INSERT INTO ges_roles_permisos (GesRolID, GesPermisoId, UsuarioId,Estado,FechaHora) VALUES (@RolId, @PermisoId, @SesionId, 1, NOW())";
                                object paramsPermiso = new { RolId = RolId.Value, PermisoId, SesionId = _sesion.Id };
                                ADB.Insert(insertPermiso, paramsPermiso, tran);
                            }
                        }
                        if (model.ListaPermisosReportes != null)
                        {
                            foreach (var PermisoId in model.ListaPermisosReportes)
                            {
                                //Insertar
                                string insertPermiso = "INSERT INTO ges_roles_permisos (GesRolID, GesPermisoId, UsuarioId,Estado,FechaHora) VALUES (@RolId, @PermisoId, @SesionId, 1, NOW())";
                                object paramsPermiso = new { RolId = RolId.Value, PermisoId, SesionId = _sesion.Id };
                                ADB.Insert(insertPermiso, paramsPermiso, tran);
                            }
                        }
                    }

                    // Commit runs only after every insert has succeeded. Until then the role and
                    // its permissions are written only inside the ADB transaction.
                    ADB.Commit(tran);
                    transaction.State = TransactionState.Ok;
                    transaction.Message = "Transacción finalizada correctamente.";
                }
                catch (Exception ex)
                {
                    // The rollback undoes the role insert and any permission rows already written.
                    // The rethrow sends the error to the outer catch, which copies its message
                    // into the result.
                    ADB.Rollback(tran);
                    throw;
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            return transaction;
        }

        /// <summary>
        /// Counts the roles that share the name and have Estado 1, so inactive roles never block a
        /// name. When excluirId is given, that row is left out of the count; for example, excluirId
        /// 5 ignores role 5 itself. It returns true when the count is above zero.
        /// </summary>
        public static bool ExisteRol(string nombreRol, long? excluirId = null)
        {
            var conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();

                string sqlExists = "SELECT Count(*) FROM ges_roles WHERE Estado = 1 AND Nombre = @Nombre ";
                sqlExists = excluirId.HasValue ? sqlExists + " AND Id <> @Id" : sqlExists;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sqlExists;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Nombre", nombreRol);
                    if (excluirId.HasValue)
                        cmd.Parameters.AddWithValue("@Id", excluirId);
                    // COUNT(*) comes back as a boxed integer. Going through ToString and
                    // long.Parse gives a long whatever numeric type the provider returns.
                    long count = long.Parse(cmd.ExecuteScalar().ToString());
                    return count > 0;
                }
            }
            catch (Exception ex)
            {
                // The exception is rethrown unchanged. The caller's catch turns it into a
                // Transaction message, and finally still closes the connection.
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
        }

        /// <summary>
        /// Reads a single role by Id, with LIMIT 1 keeping the reader to at most one row. The
        /// mapper turns that row into T, which becomes the Transaction's Result.
        /// </summary>
        public Transaction Consultar<T>(long id)
        {
            var transaction = new Transaction();
            var conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                string sql = "SELECT Id, Nombre, Estado FROM ges_roles WHERE Id = @Id LIMIT 1";
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id", id);
                    T result;
                    using (var reader = cmd.ExecuteReader())
                    {
                        result = Utils.AutoMapper<T>(reader);
                    }
                    transaction = new Transaction { Result = result, State = TransactionState.Ok };
                }

            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return transaction;
        }

        /// <summary>
        /// Renames the role, deactivates all of its current permission rows, and inserts fresh
        /// active rows for the lists on the model, all in one ADB transaction. Old permission rows
        /// are kept with Estado 0 rather than deleted.
        /// </summary>
        public Transaction Editar(dynamic model)
        {
            var transaction = new Transaction();
            try
            {
                //Validar que no exista otro rol con el mismo Nombre y estado activo.
                if (ExisteNombre(model.Nombre, model.Id))
                    return new Transaction { Message = "Ya existe un rol con este Nombre", State = TransactionState.Error };

                //Persistencia
                var tran = ADB.GetTransaction();
                try
                {
                    //Update Rol
                    object paramsRol = new { model.Id, model.Nombre, SesionId = _sesion.Id };
                    string updateRol = "UPDATE ges_roles SET Nombre = @Nombre WHERE Id = @Id";
                    // The update reads only Id and Nombre from this object.
                    ADB.Update(updateRol, paramsRol, tran);
                    //Eliminar Permisos
                    string updateRolPermiso = "UPDATE ges_roles_permisos SET Estado = 0 WHERE GesRolId = @Id";
                    // This reuses the same parameter object and reads only its Id. It must run
                    // before the inserts below; otherwise the newly inserted permission rows would
                    // be set to Estado 0 as well.
                    ADB.Update(updateRolPermiso, paramsRol, tran);
                    //Insertar Permisos
                    if (model.ListaPermisosParametrizacion != null)
                    {
                        foreach (var PermisoId in model.ListaPermisosParametrizacion)
                        {
                            //Insertar
                            string insertPermiso = "INSERT INTO ges_roles_permisos (GesRolID, GesPermisoId, UsuarioId, Estado, FechaHora) VALUES (@RolId, @PermisoId, @SesionId, 1, NOW())";
                            object paramsPermiso = new { RolId = model.Id, PermisoId, SesionId = _sesion.Id };
                            ADB.Insert(insertPermiso, paramsPermiso, tran);
                        }
                    }
                    if (model.ListaPermisosGestion != null)
                    {
                        foreach (var PermisoId in model.ListaPermisosGestion)
                        {
                            //Insertar
                            string insertPermiso = "INSERT INTO ges_roles_permisos (GesRolID, GesPermisoId, UsuarioId, Estado, FechaHora) VALUES (@RolId, @PermisoId, @SesionId, 1, NOW())";
                            object paramsPermiso = new { RolId = model.Id, PermisoId, SesionId = _sesion.Id };
                            ADB.Insert(insertPermiso, paramsPermiso, tran);
                        }
                    }
                    if (model.ListaPermisosTrafico != null)
                    {
                        foreach (var PermisoId in model.ListaPermisosTrafico)
                        {
                            //Insertar
                            string insertPermiso = "INSERT INTO ges_roles_permisos (GesRolID, GesPermisoId, UsuarioId,Estado,FechaHora) VALUES (@RolId, @PermisoId, @SesionId, 1, NOW())";
                            object paramsPermiso = new { RolId = model.Id, PermisoId, SesionId = _sesion.Id };
                            ADB.Insert(insertPermiso, paramsPermiso, tran);
                        }
                    }
                    if (model.ListaPermisosHorasHombre != null)
                    {
                        foreach (var PermisoId in model.ListaPermisosHorasHombre)
                        {
                            //Insertar
                            string insertPermiso = "INSERT INTO ges_roles_permisos (GesRolID, GesPermisoId, UsuarioId,Estado,FechaHora) VALUES (@RolId, @PermisoId, @SesionId, 1, NOW())";
                            object paramsPermiso = new { RolId = model.Id, PermisoId, SesionId = _sesion.Id };
                            ADB.Insert(insertPermiso, paramsPermiso, tran);
                        }
                    }
                    if (model.ListaPermisosProduccion != null)
                    {
                        foreach (var PermisoId in model.ListaPermisosProduccion)
                        {
                            //Insertar
                            string insertPermiso = "INSERT INTO ges_roles_permisos (GesRolID, GesPermisoId, UsuarioId,Estado,FechaHora) VALUES (@RolId, @PermisoId, @SesionId, 1, NOW())";
                            object paramsPermiso = new { RolId = model.Id, PermisoId, SesionId = _sesion.Id };
                            ADB.Insert(insertPermiso, paramsPermiso, tran);
                        }
                    }
                    if (model.ListaPermisosReportes != null)
                    {
                        foreach (var PermisoId in model.ListaPermisosReportes)
                        {
                            //Insertar
                            string insertPermiso = "INSERT INTO ges_roles_permisos (GesRolID, GesPermisoId, UsuarioId,Estado,FechaHora) VALUES (@RolId, @PermisoId, @SesionId, 1, NOW())";
                            object paramsPermiso = new { RolId = model.Id, PermisoId, SesionId = _sesion.Id };
                            ADB.Insert(insertPermiso, paramsPermiso, tran);
                        }
                    }

                    // State and Message are set before Commit. A commit failure still goes through
                    // the inner catch to rollback, and then to the outer catch, which replaces
                    // Message.
                    transaction.State = TransactionState.Ok;
                    transaction.Message = "Transacción finalizada correctamente.";
                    ADB.Commit(tran);
                }
                catch (Exception ex)
                {
                    ADB.Rollback(tran);
                    throw;
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            return transaction;
        }

        /// <summary>
        /// Uses the same query and parameter handling as ExisteRol. Only active roles count, and
        /// the optional excluirId leaves the role being edited out of the comparison.
        /// </summary>
        public static bool ExisteNombre(string nombreRol, long? excluirId = null)
        {
            var conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();

                string sqlExists = "SELECT Count(*) FROM ges_roles WHERE Estado = 1 AND Nombre = @Nombre ";
                sqlExists = excluirId.HasValue ? sqlExists + " AND Id <> @Id" : sqlExists;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sqlExists;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Nombre", nombreRol);
                    if (excluirId.HasValue)
                        cmd.Parameters.AddWithValue("@Id", excluirId);
                    // The scalar is parsed to long. Any positive count means some other active
                    // role already has this Nombre.
                    long count = long.Parse(cmd.ExecuteScalar().ToString());
                    return count > 0;
                }

            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
        }

        /// <summary>
        /// Writes model.Estado directly to the role in a single update outside any ADB transaction.
        /// No name check is made, and the role's permission rows are not changed. An Id that
        /// matches no row still produces a Transaction with State Ok.
        /// </summary>
        public Transaction CambiarEstado(dynamic model)
        {
            var transaction = new Transaction();
            try
            {
                //Update Rol
                string update = "UPDATE ges_roles SET Estado = @Estado WHERE Id = @Id ";
                object param = new { model.Id, model.Estado };
                ADB.Update(update, param);

                transaction = new Transaction { State = TransactionState.Ok, Message = "Transacción finalizada correctamente." };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            return transaction;
        }
    }
}
