/*
 * Business operations over user accounts stored in MySQL. The paged listings build one shared
 * FROM/WHERE text, run a COUNT with it and then fetch a single page, so the total and the rows are
 * filtered alike. Crear and Editar check the allowed-user limit and the uniqueness of the user
 * name on their own connections before opening a transaction for the write. Most queries skip rows
 * flagged EsSuperAdmin. Instance methods catch errors into Transaction.Message, while the static
 * helpers let exceptions reach the caller; each method opens its own connection except
 * CambiarEstado, which uses one the caller supplies.
 */
using DAL;
using MySql.Data.MySqlClient;
using PPE.Security;
using PPE.Utils;
using System;
using System.Collections.Generic;

namespace BL.Gestion
{
    /// <summary>
    /// Holds an optional session object that only Crear reads, for its audit columns; the static
    /// members work without an instance.
    /// </summary>
    public class UsuarioBl
    {
        /// <summary>
        /// Read through dynamic binding in Crear for Id, IpAddress and UserAgent, so a null session
        /// only fails there, at run time, and the failure surfaces as that call's Message.
        /// </summary>
        private dynamic _sesion;

        public UsuarioBl(dynamic sesion = null)
        {
            this._sesion = sesion;
        }

        /// <summary>
        /// Serves a paged grid request. The count runs first with the same FROM and WHERE text; the
        /// page query runs only when that count is positive. RecordsTotal is therefore the filtered
        /// total, not the size of the table.
        /// </summary>
        public Transaction Listar<T>(RequestDT request)
        {
            var result = new Transaction();
            // The placeholder gives db a definite value, so the finally block can call
            // CerrarConexion even when AbrirConexion throws before assigning it.
            var db = new MySqlConnection();

            try
            {
                db = AccesoBaseDatos.AbrirConexion();

                var sqlCount = "SELECT COUNT(*) ";
                // Both queries reuse this text. The inner joins drop users whose person or role
                // row is missing and persons flagged EsSuperAdmin, so the count and the page see
                // the same rows.
                var sql = "FROM ges_usuarios gu INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId AND gp.EsSuperAdmin = 0 INNER JOIN ges_roles gr ON gr.Id = gu.GesRolId ";
                var sqlWhere = "WHERE gu.EsSuperAdmin = 0 ";

                // A null search adds no filter, and the @Search value bound later is then not
                // referenced. An empty string is not null, so it still adds the filter with the
                // pattern "%%".
                var search = request.search.value;
                if (search != null)
                    sqlWhere += " AND (gu.UserName LIKE @Search OR gu.EsDirector LIKE @Search OR gp.PrimerNombre LIKE @Search OR gp.SegundoNombre LIKE @Search OR gp.PrimerApellido LIKE @Search OR gp.SegundoApellido LIKE @Search OR gp.Documento LIKE @Search OR gr.Nombre LIKE @Search)";

                // Single spaces join the pieces so adjacent fragments never run together.
                var sqlTotal = sqlCount + " " + sql + " " + sqlWhere;
                var recordsTotal = 0;
                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = sqlTotal;
                    cmd.Prepare();
                    // The term is wrapped for a substring match: "ana" becomes "%ana%", which
                    // matches "Mariana" in any listed column.
                    cmd.Parameters.AddWithValue("@Search", "%" + search + "%");
                    recordsTotal = Convert.ToInt32(cmd.ExecuteScalar());
                }

                var lst = new List<T>();
                // When nothing matches, the page query is skipped, and the result carries an empty
                // list with RecordsTotal 0.
                if (recordsTotal > 0)
                {
                    // The CASE expressions turn flags into display text. An Estado value other
                    // than 1 or 0 has no branch, so it comes back NULL.
                    var sqlSelect = "SELECT gu.Id AS Id, gu.UserName AS UserName, CASE gu.EsDirector WHEN 1 THEN 'Si' ELSE 'No' END AS EsDirector," +
                                    "gp.PrimerNombre AS PrimerNombre, gp.SegundoNombre AS SegundoNombre, gp.PrimerApellido AS PrimerApellido, gp.SegundoApellido AS SegundoApellido, gp.Documento AS Documento, gr.Nombre AS Rol, " +
                                    "CASE gu.Estado WHEN 1 THEN 'Activado' WHEN 0 THEN 'Desactivado' END AS Estado";
                    // SqlLimit and SqlOrder are appended verbatim, so the request must already
                    // hold them as valid SQL fragments.
                    var sqlLimit = request.SqlLimit;
                    // The select exposes no column aliased Nombre, so an order on Nombre is
                    // pointed at PrimerNombre. String.Replace rewrites every occurrence in the
                    // clause.
                    var sqlOrder = request.SqlOrder.Replace("Nombre", "PrimerNombre");
                    // The order of the pieces matters: SELECT, FROM, WHERE, ORDER BY, then LIMIT,
                    // as MySQL requires.
                    var sqlQuery = sqlSelect + " " + sql + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;
                    using (var cmd = db.CreateCommand())
                    {
                        cmd.CommandText = sqlQuery;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@Search", "%" + search + "%");
                        using (var dr = cmd.ExecuteReader())
                        {
                            // The column aliases above are the names the rows carry into
                            // Utils.AutoMapperList.
                            lst = Utils.AutoMapperList<T>(dr);
                        }
                    }
                }

                result.Result = lst;
                result.RecordsTotal = recordsTotal;
                // State is set to Ok only after both queries have succeeded. On an exception,
                // State keeps whatever the new Transaction had, and Message holds the error text.
                result.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
            }
            finally
            {
                // The connection is closed on success and on failure alike. On an early failure
                // this is the unopened placeholder.
                AccesoBaseDatos.CerrarConexion(db);
            }
            return result;
        }

        /// <summary>
        /// Compares the allowed user count from the active configuration row with the count of
        /// active non-superadmin users. It returns true only while the active count is strictly
        /// lower: with a limit of 10, 9 active gives true and 10 gives false. There is no catch, so
        /// errors reach Crear or Editar, which record them as Message.
        /// </summary>
        public static bool ValidarCantidadUsuariosPermitidos()
        {
            var db = new MySqlConnection();

            try
            {
                db = AccesoBaseDatos.AbrirConexion();
                var sql = "SELECT Usuarios FROM par_config_software WHERE Estado = 1 LIMIT 1";
                int contract = 0;
                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = sql;
                    using (var dr = cmd.ExecuteReader())
                    {
                        contract = Utils.AutoMapperField<int>(dr, "Usuarios");
                    }
                }

                // COUNT yields a single row, so LIMIT 1 leaves the result unchanged.
                sql = "SELECT Count(*) FROM ges_usuarios WHERE Estado = 1 AND EsSuperAdmin = 0 LIMIT 1";
                int actives = 0;
                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = sql;
                    // The scalar is turned into a string and parsed back into an int.
                    actives = int.Parse(cmd.ExecuteScalar().ToString());
                }
                return contract > actives;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(db);
            }
        }

        /// <summary>
        /// The order of steps is: limit check, user-name check, open the connection, begin a
        /// transaction, encrypt the password, insert and commit. The early returns give a fresh
        /// Transaction that carries only Message. The finally block still runs for them and closes
        /// the placeholder connection.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            var result = new Transaction();
            var db = new MySqlConnection();

            try
            {

                // Both checks run on their own connections before this method opens one, so they
                // sit outside the insert transaction.
                var cantidadUsuariosPermitidos = ValidarCantidadUsuariosPermitidos();
                if (!cantidadUsuariosPermitidos)
                {
                    return new Transaction { Message = "Has llegado al limite de usuarios permitidos." };
                }

                // With no exclusion Id, any non-superadmin user that already has this name blocks
                // the creation.
                if (ExisteUserName(model.UserName)) { return new Transaction { Message = "Este Nombre de Usuario ya existe." }; }

                db = AccesoBaseDatos.AbrirConexion();
                var tr = db.BeginTransaction();

                try
                {

                    // The stored value is what Cryptography.Encrypt returns, not the plain
                    // password.
                    var passwordEncrypted = Cryptography.Encrypt(model.Password);

                    // Estado is not in the column list, so a new row takes the column's default
                    // value.
                    var sql = "INSERT INTO ges_usuarios (UserName, Password, GesRolId, GesPersonaId, EsDirector, HorasHombre, UsuarioId, IpAddress, UserAgent) VALUES (@UserName, @Password, @RolId, @PersonaId, @EsDirector, @HorasHombre, @UsuarioId, @IpAddress, @UserAgent)";
                    using (var cmd = db.CreateCommand())
                    {
                        cmd.Transaction = tr;
                        cmd.CommandText = sql;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@UserName", model.UserName);
                        cmd.Parameters.AddWithValue("@Password", passwordEncrypted);
                        cmd.Parameters.AddWithValue("@RolId", model.RolId);
                        cmd.Parameters.AddWithValue("@PersonaId", model.PersonaId);
                        cmd.Parameters.AddWithValue("@EsDirector", model.EsDirector);
                        cmd.Parameters.AddWithValue("@HorasHombre", model.HorasHombre);
                        // The audit columns come from the session object, not from the model.
                        cmd.Parameters.AddWithValue("@UsuarioId", _sesion.Id);
                        cmd.Parameters.AddWithValue("@IpAddress", _sesion.IpAddress);
                        cmd.Parameters.AddWithValue("@UserAgent", _sesion.UserAgent);
                        cmd.ExecuteNonQuery();
                    }

                    tr.Commit();
                    result.Message = "Transacción finalizada correctamente";
                    result.State = TransactionState.Ok;
                }
                catch (Exception)
                {
                    // The rollback undoes the insert, and the rethrow passes the exception to the
                    // outer catch, which copies its text into Message.
                    tr.Rollback();
                    throw;
                }

                // This return leaves from inside the try block; the finally block still closes the
                // connection first.
                return result;
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(db);
            }
            return result;
        }

        /// <summary>
        /// Returns true when at least one non-superadmin user row points at the given person. It
        /// uses its own connection, and errors reach the caller.
        /// </summary>
        private static bool ExistePersona(long personaId)
        {
            var db = new MySqlConnection();

            try
            {
                db = AccesoBaseDatos.AbrirConexion();

                var sql = "SELECT COUNT(*) FROM ges_usuarios WHERE GesPersonaId = @PersonaId AND EsSuperAdmin = 0";
                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@PersonaId", personaId);
                    var count = Convert.ToInt32(cmd.ExecuteScalar());
                    return count > 0;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(db);
            }
        }

        /// <summary>
        /// Loads one non-superadmin user by Id, joined to the person's full name. The Password
        /// column is returned as stored. HorasHombre has no alias, so it keeps its column name.
        /// </summary>
        public Transaction Consultar<T>(long id)
        {
            var result = new Transaction();
            var db = new MySqlConnection();

            try
            {
                db = AccesoBaseDatos.AbrirConexion();

                var sql = "SELECT gu.Id AS Id, gu.UserName AS UserName, gu.GesRolId AS RolId, gu.EsDirector AS EsDirector, gp.NombreCompleto AS Persona, " +
                          "gu.Password AS Password, gu.Estado AS Estado, gu.HorasHombre " +
                          "FROM ges_usuarios gu INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId " +
                          "WHERE gu.EsSuperAdmin = 0 AND gu.Id = @Id LIMIT 1 ";
                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id", id);
                    T data;
                    using (var dr = cmd.ExecuteReader())
                    {
                        // Utils.AutoMapper reads the single row, which LIMIT 1 guarantees at most,
                        // into T.
                        data = Utils.AutoMapper<T>(dr);
                    }

                    result.Result = data;
                    result.State = TransactionState.Ok;
                }
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(db);
            }
            return result;
        }

        /// <summary>
        /// Runs the same pre-checks as Crear before the transaction. It updates role, director
        /// flag, state, hours and user name; the password and the audit columns are left untouched.
        /// </summary>
        public Transaction Editar(dynamic model)
        {
            var result = new Transaction();
            var db = new MySqlConnection();

            try
            {

                var cantidadUsuariosPermitidos = ValidarCantidadUsuariosPermitidos();
                if (!cantidadUsuariosPermitidos)
                {
                    return new Transaction { Message = "Has llegado al limite de usuarios permitidos." };
                }

                // Passing model.Id excludes the edited row itself. User 5 keeping the name
                // "jlopez" counts rows with Id <> 5, so an unchanged name is not reported as a
                // duplicate.
                if (ExisteUserName(model.UserName, model.Id))
                {
                    return new Transaction { Message = "Este Nombre de Usuario ya existe." };
                }

                db = AccesoBaseDatos.AbrirConexion();
                var tr = db.BeginTransaction();

                try
                {

                    // The affected-row count is not read, so an Id that matches no non-superadmin
                    // row still commits and reports Ok.
                    var sql = "UPDATE ges_usuarios SET GesRolId = @RolId,EsDirector = @EsDirector,Estado = @Estado,HorasHombre = @HorasHombre,UserName = @UserName WHERE Id = @Id AND EsSuperAdmin = 0";
                    using (var cmd = db.CreateCommand())
                    {
                        cmd.Transaction = tr;
                        cmd.CommandText = sql;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@Id", model.Id);
                        cmd.Parameters.AddWithValue("@RolId", model.RolId);
                        cmd.Parameters.AddWithValue("@EsDirector", model.EsDirector);
                        cmd.Parameters.AddWithValue("@Estado", model.Estado);
                        cmd.Parameters.AddWithValue("@HorasHombre", model.HorasHombre);
                        cmd.Parameters.AddWithValue("@UserName", model.UserName);
                        cmd.ExecuteNonQuery();
                    }

                    tr.Commit();
                    result.State = TransactionState.Ok;
                    result.Message = "Transacción finalizada correctamente.";
                }
                catch (Exception)
                {
                    // Rolls back the update and rethrows so the outer catch records the message.
                    tr.Rollback();
                    throw;
                }

                return result;
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(db);
            }
            return result;
        }

        /// <summary>
        /// Counts non-superadmin users with exactly this name. When excluirId is given, that row is
        /// left out, which lets an edit keep its own name.
        /// </summary>
        private static bool ExisteUserName(string userName, long? excluirId = null)
        {
            var db = new MySqlConnection();

            try
            {
                db = AccesoBaseDatos.AbrirConexion();

                // The trailing space lets the optional AND clause be appended directly.
                var sql = "SELECT COUNT(*) FROM ges_usuarios WHERE UserName = @UserName AND EsSuperAdmin = 0 ";
                if (excluirId != null) sql += "AND Id <> @Id";

                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@UserName", userName);
                    // The parameter is bound only when the clause that uses it was appended.
                    if (excluirId != null) cmd.Parameters.AddWithValue("@Id", (long)excluirId);
                    var count = Convert.ToInt32(cmd.ExecuteScalar());
                    return count > 0;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(db);
            }

        }

        /// <summary>
        /// Works on a connection the caller owns: it neither opens nor closes it. It returns true
        /// when the UPDATE reports at least one row, and false when the Id is missing or belongs to
        /// a superadmin.
        /// </summary>
        public static bool CambiarEstado(long usuarioId, bool estado, MySqlConnection db, MySqlTransaction tr = null)
        {
            try
            {
                var sql = "UPDATE ges_usuarios SET Estado = @Estado WHERE Id = @UsuarioId AND EsSuperAdmin = 0";
                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    cmd.Parameters.AddWithValue("@Estado", estado);
                    var rowCount = cmd.ExecuteNonQuery();
                    return rowCount > 0;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Lists active companies linked to the user through the join table, as Value/Text pairs.
        /// DISTINCT collapses duplicate link rows into one entry per company.
        /// </summary>
        public Transaction ListarOpcionesEmpresasPermitidas<T>(long usuarioId)
        {
            var result = new Transaction();
            var db = new MySqlConnection();

            try
            {
                db = AccesoBaseDatos.AbrirConexion();
                var sql = "SELECT DISTINCT emp.Id AS Value, emp.NombreComercial AS Text " +
                          "FROM ges_empresas emp INNER JOIN ges_usuarios_empresas us ON emp.Id = us.GesEmpresaId " +
                          "WHERE emp.Estado = 1 AND us.GesUsuarioId = @UsuarioId ";

                var lst = new List<T>();
                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    using (var dr = cmd.ExecuteReader())
                    {
                        lst = Utils.AutoMapperList<T>(dr);
                    }
                }
                // On success, result is replaced with a new Transaction. On failure, the original
                // object keeps only Message.
                result = new Transaction { Result = lst, State = TransactionState.Ok };
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(db);
            }
            return result;
        }

        /// <summary>
        /// Same count-then-page flow as Listar, limited to active users whose person is active.
        /// There is no role join, and the search does not cover role or director flag.
        /// </summary>
        public Transaction ListarActivos<T>(RequestDT request)
        {
            var result = new Transaction();
            var db = new MySqlConnection();

            try
            {
                db = AccesoBaseDatos.AbrirConexion();

                var sqlCount = "SELECT COUNT(*) ";
                var sql = "FROM ges_usuarios gu INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId AND gp.EsSuperAdmin = 0 AND gp.Estado = 1 ";
                var sqlWhere = "WHERE gu.EsSuperAdmin = 0 AND gu.Estado = 1 ";

                var search = request.search.value;
                if (search != null)
                    sqlWhere += " AND (gu.UserName LIKE @Search  OR gp.PrimerNombre LIKE @Search OR gp.SegundoNombre LIKE @Search OR gp.PrimerApellido LIKE @Search OR gp.SegundoApellido LIKE @Search OR gp.Documento LIKE @Search)";

                var sqlTotal = sqlCount + " " + sql + " " + sqlWhere;
                var recordsTotal = 0;
                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = sqlTotal;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Search", "%" + search + "%");
                    // The scalar goes through ToString before conversion; the number is the same
                    // either way.
                    recordsTotal = Convert.ToInt32(cmd.ExecuteScalar().ToString());
                }

                var lst = new List<T>();
                if (recordsTotal > 0)
                {
                    var sqlSelect = "SELECT gu.Id AS Id, gu.UserName AS UserName, gp.PrimerNombre AS PrimerNombre, gp.SegundoNombre AS SegundoNombre, gp.PrimerApellido AS PrimerApellido, gp.SegundoApellido AS SegundoApellido, gp.Documento AS Documento, " +
                                   "CASE gu.Estado WHEN 1 THEN 'Activo' ELSE 'Desactivado' END AS Estado";
                    var sqlLimit = request.SqlLimit;
                    var sqlOrder = request.SqlOrder.Replace("Nombre", "PrimerNombre");
                    var sqlQuery = sqlSelect + " " + sql + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;
                    using (var cmd = db.CreateCommand())
                    {
                        cmd.CommandText = sqlQuery;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@Search", "%" + search + "%");
                        using (var dr = cmd.ExecuteReader())
                        {
                            lst = Utils.AutoMapperList<T>(dr);
                        }
                    }
                }

                result.Result = lst;
                result.RecordsTotal = recordsTotal;
                result.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(db);
            }
            return result;
        }

        /// <summary>
        /// Same flow as ListarActivos, with EsDirector = 0 added, so only active users who are not
        /// directors are listed.
        /// </summary>
        public Transaction ListarNoDirectores<T>(RequestDT request)
        {
            var result = new Transaction();
            var db = new MySqlConnection();

            try
            {
                db = AccesoBaseDatos.AbrirConexion();

                var sqlCount = "SELECT COUNT(*) ";
                var sql = "FROM ges_usuarios gu INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId AND gp.EsSuperAdmin = 0 AND gp.Estado = 1 ";
                var sqlWhere = "WHERE gu.EsDirector = 0 AND gu.EsSuperAdmin = 0 AND gu.Estado = 1 ";

                var search = request.search.value;
                if (search != null)
                    sqlWhere += " AND (gu.UserName LIKE @Search  OR gp.PrimerNombre LIKE @Search OR gp.SegundoNombre LIKE @Search OR gp.PrimerApellido LIKE @Search OR gp.SegundoApellido LIKE @Search OR gp.Documento LIKE @Search)";

                var sqlTotal = sqlCount + " " + sql + " " + sqlWhere;
                var recordsTotal = 0;
                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = sqlTotal;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Search", "%" + search + "%");
                    recordsTotal = Convert.ToInt32(cmd.ExecuteScalar().ToString());
                }

                var lst = new List<T>();
                if (recordsTotal > 0)
                {
                    var sqlSelect = "SELECT gu.Id AS Id, gu.UserName AS UserName, gp.PrimerNombre AS PrimerNombre, gp.SegundoNombre AS SegundoNombre, gp.PrimerApellido AS PrimerApellido, gp.SegundoApellido AS SegundoApellido, gp.Documento AS Documento, " +
                                   "CASE gu.Estado WHEN 1 THEN 'Activo' ELSE 'Desactivado' END AS Estado";
                    var sqlLimit = request.SqlLimit;
                    var sqlOrder = request.SqlOrder.Replace("Nombre", "PrimerNombre");
                    var sqlQuery = sqlSelect + " " + sql + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;
                    using (var cmd = db.CreateCommand())
                    {
                        cmd.CommandText = sqlQuery;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@Search", "%" + search + "%");
                        using (var dr = cmd.ExecuteReader())
                        {
                            lst = Utils.AutoMapperList<T>(dr);
                        }
                    }
                }

                result.Result = lst;
                result.RecordsTotal = recordsTotal;
                result.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(db);
            }
            return result;
        }

        /// <summary>
        /// Lists active directors not yet linked as director of usuarioId. The NOT IN subquery
        /// reads ges_usuarios_directores rows for that user.
        /// </summary>
        public Transaction ListarNoAsignadosComoDirector<T>(long usuarioId, RequestDT request)
        {
            var result = new Transaction();
            var db = new MySqlConnection();

            try
            {
                db = AccesoBaseDatos.AbrirConexion();

                var sqlCount = "SELECT COUNT(*) ";
                var sql = "FROM ges_usuarios gu INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId AND gp.EsSuperAdmin = 0 AND gp.Estado = 1 ";
                // There is no trailing space here, but the optional search clause starts with a
                // space, so the text still joins correctly.
                var sqlWhere = "WHERE gu.EsDirector = 1 AND gu.EsSuperAdmin = 0 AND gu.Estado = 1 AND (gu.Id NOT IN (SELECT GesUsuarioDirectorId FROM ges_usuarios_directores WHERE GesUsuarioId = @UsuarioId))";

                var search = request.search.value;
                if (search != null)
                    sqlWhere += " AND (gu.UserName LIKE @Search  OR gp.PrimerNombre LIKE @Search OR gp.SegundoNombre LIKE @Search OR gp.PrimerApellido LIKE @Search OR gp.SegundoApellido LIKE @Search OR gp.Documento LIKE @Search)";

                var sqlTotal = sqlCount + " " + sql + " " + sqlWhere;
                var recordsTotal = 0;
                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = sqlTotal;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Search", "%" + search + "%");
                    // Both the count and the page text reference @UsuarioId, so each command binds
                    // it.
                    cmd.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    recordsTotal = Convert.ToInt32(cmd.ExecuteScalar().ToString());
                }

                var lst = new List<T>();
                if (recordsTotal > 0)
                {
                    var sqlSelect = "SELECT gu.Id AS Id, gu.UserName AS UserName, gp.PrimerNombre AS PrimerNombre, gp.SegundoNombre AS SegundoNombre, gp.PrimerApellido AS PrimerApellido, gp.SegundoApellido AS SegundoApellido, gp.Documento AS Documento";
                    var sqlLimit = request.SqlLimit;
                    var sqlOrder = request.SqlOrder.Replace("Nombre", "PrimerNombre");
                    var sqlQuery = sqlSelect + " " + sql + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;
                    using (var cmd = db.CreateCommand())
                    {
                        cmd.CommandText = sqlQuery;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@Search", "%" + search + "%");
                        cmd.Parameters.AddWithValue("@UsuarioId", usuarioId);
                        using (var dr = cmd.ExecuteReader())
                        {
                            lst = Utils.AutoMapperList<T>(dr);
                        }
                    }
                }

                result.Result = lst;
                result.RecordsTotal = recordsTotal;
                result.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(db);
            }
            return result;
        }

        /// <summary>
        /// Lists active users with an active link to the given traffic department who are not
        /// already assigned to usuarioId in that department. The user passed in is excluded too.
        /// </summary>
        public Transaction ListarNoAsignados<T>(long departamentoTraficoId, long usuarioId, RequestDT request)
        {
            var result = new Transaction();
            var db = new MySqlConnection();

            try
            {
                db = AccesoBaseDatos.AbrirConexion();

                var sqlCount = "SELECT DISTINCT COUNT(*) ";
                // The department filter sits in the join condition, and @DeptoTraficoId is bound
                // on both commands.
                var sql = "FROM ges_usuarios gu INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId AND gp.EsSuperAdmin = 0 AND gp.Estado = 1 INNER JOIN ges_usuarios_deptos_trafico gudt ON gudt.GesDeptoTraficoId = @DeptoTraficoId AND gudt.GesUsuarioId = gu.Id AND gudt.Estado = 1 ";
                // NOT IN (@UsuarioId) removes the requesting user from the candidates.
                var sqlWhere = "WHERE gu.EsSuperAdmin = 0 AND gu.Estado = 1 AND (gu.Id NOT IN (SELECT GesUsuarioAsignadoId FROM ges_usuarios_asignados WHERE GesDeptoTraficoId = @DeptoTraficoId AND GesUsuarioId = @UsuarioId) AND gu.Id NOT IN (@UsuarioId))";

                var search = request.search.value;
                if (search != null)
                    sqlWhere += " AND (gu.UserName LIKE @Search  OR gp.PrimerNombre LIKE @Search OR gp.SegundoNombre LIKE @Search OR gp.PrimerApellido LIKE @Search OR gp.SegundoApellido LIKE @Search OR gp.Documento LIKE @Search)";

                var sqlTotal = sqlCount + " " + sql + " " + sqlWhere;
                var recordsTotal = 0;
                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = sqlTotal;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Search", "%" + search + "%");
                    cmd.Parameters.AddWithValue("@DeptoTraficoId", departamentoTraficoId);
                    cmd.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    recordsTotal = Convert.ToInt32(cmd.ExecuteScalar().ToString());
                }

                var lst = new List<T>();
                if (recordsTotal > 0)
                {
                    // DISTINCT gives one row per user even when several department link rows join
                    // to them.
                    var sqlSelect = "SELECT DISTINCT gu.Id AS Id, gu.UserName AS UserName, gp.PrimerNombre AS PrimerNombre, gp.SegundoNombre AS SegundoNombre, gp.PrimerApellido AS PrimerApellido, gp.SegundoApellido AS SegundoApellido, gp.Documento AS Documento";
                    var sqlLimit = request.SqlLimit;
                    var sqlOrder = request.SqlOrder.Replace("Nombre", "PrimerNombre");
                    var sqlQuery = sqlSelect + " " + sql + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;
                    using (var cmd = db.CreateCommand())
                    {
                        cmd.CommandText = sqlQuery;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@Search", "%" + search + "%");
                        cmd.Parameters.AddWithValue("@DeptoTraficoId", departamentoTraficoId);
                        cmd.Parameters.AddWithValue("@UsuarioId", usuarioId);
                        using (var dr = cmd.ExecuteReader())
                        {
                            lst = Utils.AutoMapperList<T>(dr);
                        }
                    }
                }

                result.Result = lst;
                result.RecordsTotal = recordsTotal;
                result.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(db);
            }
            return result;
        }

        /// <summary>
        /// Active non-superadmin users as Value/Text pairs, taken from the person's full name. It
        /// goes through ADB instead of managing a connection here.
        /// </summary>
        public Transaction ListarOpciones<T>()
        {
            var result = new Transaction();
            try
            {
                var sql = "SELECT gu.id AS Value,gp.NombreCompleto AS Text " +
                          "FROM ges_usuarios gu JOIN ges_personas gp ON gu.GesPersonaId = gp.Id " +
                          "WHERE gu.Estado = 1 AND gu.EsSuperAdmin = 0";

                var lst = ADB.QueryList<T>(sql);
                result.State = TransactionState.Ok;
                result.Result = lst;
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Active persons with no active user account. A person whose only account is inactive is
        /// still offered.
        /// </summary>
        public Transaction ListarOpcionesPersonasNoUsuarios<T>()
        {
            var result = new Transaction();
            try
            {
                var sql = "SELECT gp.Id AS Value, gp.NombreCompleto AS Text FROM ges_personas gp WHERE gp.Estado = 1 " +
                        "AND gp.Id NOT IN(SELECT GesPersonaId FROM ges_usuarios WHERE Estado = 1)";

                var lst = ADB.QueryList<T>(sql);
                result.State = TransactionState.Ok;
                result.Result = lst;
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Prefers the corporate email from the employee record. The LEFT JOIN lets a user without
        /// one still produce a row.
        /// </summary>
        public Transaction ConsultarCorreo(long usuarioId)
        {
            var result = new Transaction();
            try
            {
                var sql = "SELECT ge.CorreoEmpresarial AS CorreoEmpresarial FROM ges_usuarios u LEFT JOIN ges_empleados ge ON ge.GesPersonaId = u.GesPersonaId WHERE u.Id = @Id LIMIT 1";
                var param = new { Id = usuarioId };
                var correoEmpresarial = ADB.Query<string>(sql, param);
                // When the first query gives null, because there is no employee, no user or an
                // empty column, the personal email of the person is read instead. The result can
                // still be null.
                if (correoEmpresarial == null)
                {
                    sql = "SELECT p.Correo AS CorreoPersonal FROM ges_usuarios u INNER JOIN ges_personas p ON p.Id = u.GesPersonaId WHERE u.Id = @Id LIMIT 1";
                    correoEmpresarial = ADB.Query<string>(sql, param);
                }
                result.Result = correoEmpresarial;
                result.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Returns the HorasHombre flag of an active user, read as a bool. Exceptions reach the
        /// caller, and the initial false is replaced by the query's value.
        /// </summary>
        public static bool EstadoHorasHombre(long usuarioId)
        {
            bool usuario = false;
            try
            {

                var sql = "SELECT HorasHombre FROM ges_usuarios WHERE Estado = 1 AND Id = @Id";

                var param = new
                {
                    Id = usuarioId
                };

                usuario = ADB.Query<bool>(sql, param);
                return usuario;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
