/*
 * Manages the user–company link table ges_usuarios_empresas in MySQL. It offers a paged,
 * searchable list of links, assigns a user to several companies inside one database transaction,
 * switches a link's active state and its default flag, and lists unassigned companies or
 * Value/Text option pairs. Some methods open and close a connection by hand through
 * AccesoBaseDatos; the rest run through ADB.Query/QueryList. Each public method catches exceptions
 * and returns a Transaction that carries the error text in Message, and it sets State to Ok only
 * on paths that complete. The session given to the constructor is read only by
 * ListarOpcionesPorUsuario, for its Id.
 */
#region

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;

#endregion

namespace BL.Gestion
{
    public class UsuarioEmpresaBl
    {
        /// <summary>
        /// Bound at runtime; if no session was passed, reading Id from it throws, and
        /// ListarOpcionesPorUsuario reports that through Message.
        /// </summary>
        private dynamic _sesion;

        public UsuarioEmpresaBl(object sesion = null)
        {
            _sesion = sesion;
        }

        /// <summary>
        /// Runs a COUNT over the filtered join first and fetches the page only when that count is
        /// above zero; otherwise Result is an empty List&lt;T&gt;.
        /// </summary>
        public Transaction Listar<T>(RequestDT request)
        {
            var tr = new Transaction();
            // If AbrirConexion throws, cnn still refers to this unopened instance, which is what
            // the finally block hands to CerrarConexion.
            MySqlConnection cnn = new MySqlConnection();
            try
            {
                
                cnn = AccesoBaseDatos.AbrirConexion();
                var sqlCount = @"SELECT COUNT(*) ";
                // The derived table keeps only active, non-superadmin users whose person record is
                // active, and the join keeps only active companies; both count and page queries
                // reuse this text.
                const string sqlFrom = @"FROM ges_usuarios_empresas guc INNER JOIN (SELECT gu.Id, gu.UserName, gp.PrimerNombre, gp.SegundoNombre, gp.PrimerApellido, gp.SegundoApellido, gp.Documento FROM ges_usuarios gu INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId AND gp.Estado = 1 AND gu.EsSuperAdmin = 0 WHERE gu.Estado = 1) gp ON gp.Id = guc.GesUsuarioId INNER JOIN ges_empresas ge on ge.Id = guc.GesEmpresaId AND ge.Estado = 1 ";
                // Both Estado 0 and 1 pass, so deactivated links still appear in the list.
                var sqlWhere = @"WHERE (guc.Estado = 1 OR guc.Estado = 0) ";
                string search = request.search.value;
                // With a null search no filter is added, but @Search is still bound (as "%%") and
                // simply unused; a value such as "ana" becomes "%ana%" and is matched against user
                // name, company name, Nit, the four name parts and Documento.
                if (search != null)
                    sqlWhere += @" AND (gp.UserName LIKE @Search OR (ge.NombreComercial LIKE @Search) OR (ge.Nit LIKE @Search) OR (gp.PrimerNombre LIKE @Search OR gp.SegundoNombre LIKE @Search OR gp.PrimerApellido LIKE @Search OR gp.SegundoApellido LIKE @Search) OR (gp.Documento LIKE @Search)) ";
                sqlCount += " " + sqlFrom + " " + sqlWhere;
                var recordsTotal = 0;
                IEnumerable<T> roles;
                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sqlCount;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Search", @"%" + search + "%");
                    // ExecuteScalar's result is turned into text and then parsed back to an int.
                    recordsTotal = Convert.ToInt32(cmd.ExecuteScalar().ToString());
                }
                roles = new List<T>();
                if (recordsTotal > 0)
                {
                    // PorDefecto 1 shows as 'Si' and any other value as 'No'; Estado 1 shows as
                    // 'Activado' and anything else as 'Desactivado'.
                    string sql = @"SELECT guc.Id AS Id, ge.NombreComercial AS Empresa, ge.Nit as Nit, CASE guc.PorDefecto WHEN 1 THEN 'Si' ELSE 'No' END AS Defecto,  gp.UserName AS UserName, gp.PrimerNombre AS PrimerNombre, gp.SegundoNombre AS SegundoNombre, gp.PrimerApellido AS PrimerApellido, gp.SegundoApellido AS SegundoApellido, gp.Documento AS Documento,CASE guc.Estado WHEN 1 THEN 'Activado' ELSE 'Desactivado' END AS Estado";
                    // The limit and order clauses come from the request as ready SQL text and are
                    // appended, not bound as parameters.
                    var sqlRowNumber = request.SqlLimit;
                    // Maps the grid's Nombre column to PrimerNombre: "ORDER BY Nombre DESC"
                    // becomes "ORDER BY PrimerNombre DESC", while "NombreComercial" is untouched
                    // because \b needs a word boundary right after Nombre.
                    var sqlOrder = Regex.Replace(request.SqlOrder, @"\bNombre\b", "PrimerNombre");
                    sql += @" " + sqlFrom + " " + sqlWhere + " " + sqlOrder + " " + sqlRowNumber;
                    using (var cmd = cnn.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@Search", @"%" + search + "%");
                        using (MySqlDataReader reader = cmd.ExecuteReader())
                        {
                            roles = reader.AutoMapperList<T>();
                        }
                    }
                }
                tr.Result = roles;
                // RecordsTotal is the full number of matches, not the size of the returned page.
                tr.RecordsTotal = recordsTotal;
                tr.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }

            return tr;
        }

        /// <summary>
        /// Validates every requested company before writing anything, then inserts one link per
        /// company in a single transaction so that either all links are added or none.
        /// </summary>
        public Transaction Crear(dynamic model)

        {
            var tr = new Transaction();
            MySqlConnection cnn = new MySqlConnection();
            try
            {
                // If Empresas is not a List<long>, the cast yields null, the loop throws, and the
                // outer catch returns that message.
                List<long> empresas = model.Empresas as List<long>;
                foreach (long item in empresas)
                {
                    // Each check opens its own connection; one existing pair aborts the whole
                    // request before the insert connection is opened.
                    if (ExisteUsuarioEmpresa(model.UsuarioId, item))
                        return new Transaction()
                        {
                            Message = @"Ya existe una asignación con el mismo usuario y empresa."
                        };
                }
                cnn = AccesoBaseDatos.AbrirConexion();
                MySqlTransaction myTrans = cnn.BeginTransaction();
                const string sql = "INSERT INTO ges_usuarios_empresas (GesUsuarioId, GesEmpresaId) VALUES (@GesUsuarioId, @GesEmpresaId)";

                // Any failing insert rolls back the earlier ones, and the rethrow lets the outer
                // catch put the error into Message.
                try
                {
                    foreach (var item in empresas)
                    {
                        using (var cmd = cnn.CreateCommand())
                        {
                            cmd.Transaction = myTrans;
                            cmd.CommandText = sql;
                            cmd.Prepare();
                            cmd.Parameters.AddWithValue("@GesUsuarioId", model.UsuarioId);
                            cmd.Parameters.AddWithValue("@GesEmpresaId", item);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    myTrans.Commit();
                    tr.Message = "Transacción finalizada correctamente";
                    tr.State = TransactionState.Ok;
                }
                catch (Exception)
                {
                    myTrans.Rollback();
                    throw;
                }
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }

            return tr;
        }

        /// <summary>
        /// Counts links for the pair in any Estado, so a deactivated link also blocks a new
        /// assignment; errors propagate to the caller after the connection is closed.
        /// </summary>
        private static bool ExisteUsuarioEmpresa(long usuarioId, long empresaId)
        {
            MySqlConnection cnn = new MySqlConnection();
            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();
                const string sql = "SELECT COUNT(*) FROM ges_usuarios_empresas WHERE GesUsuarioId = @GesUsuarioId AND GesEmpresaId = @GesEmpresaId ";
                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@GesEmpresaId", empresaId);
                    cmd.Parameters.AddWithValue("@GesUsuarioId", usuarioId);
                    return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }
        }

        /// <summary>
        /// Sets only Estado on the link with the given Id; when no row matches, State is not set to
        /// Ok and no message is written.
        /// </summary>
        public Transaction Editar(dynamic model)
        {
            var tr = new Transaction();
            MySqlConnection cnn = new MySqlConnection();
            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();
                const string sql = "UPDATE ges_usuarios_empresas SET Estado = @Estado WHERE Id = @Id";
                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id", model.Id);
                    cmd.Parameters.AddWithValue("@Estado", model.Estado);
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        tr.State = TransactionState.Ok;
                        tr.Message = "Transacción finalizada correctamente.";
                    }
                }
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }
            return tr;
        }

        /// <summary>
        /// Returns true when the same user has another link, other than this one, already flagged
        /// PorDefecto = 1. Example: a user with links 5 (default) and 7 gives true for 7 and false
        /// for 5.
        /// </summary>
        private static bool ExisteEmpresaUsuarioPorDefecto(long id)
        {
            MySqlConnection cnn = new MySqlConnection();
            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();
                const string sql = "SELECT COUNT(*) FROM ges_usuarios_empresas WHERE GesUsuarioId = (SELECT GesUsuarioId FROM ges_usuarios_empresas WHERE ID = @Id ) AND Id <> @Id AND PorDefecto = 1 ";
                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id", id);
                    return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }
        }

        /// <summary>
        /// Refuses the change while another link of the user is default, whether the request sets
        /// or clears the flag; it then runs two updates on one connection without a transaction, so
        /// the first can persist if the second fails.
        /// </summary>
        public Transaction EditarPorDefecto(dynamic model)
        {
            var tr = new Transaction();
            MySqlConnection cnn = new MySqlConnection();
            try
            {
                if (ExisteEmpresaUsuarioPorDefecto(model.Id))
                {
                    return new Transaction()
                    {
                        Message = @"Ya hay una empresa asiganda por defecto, primero inactive esa."
                    };
                }
                cnn = AccesoBaseDatos.AbrirConexion();
                const string sql = "UPDATE ges_usuarios_empresas SET PorDefecto = @Defecto WHERE Id = @Id";
                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id", model.Id);
                    cmd.Parameters.AddWithValue("@Defecto", model.Defecto);
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        tr.State = TransactionState.Ok;
                        tr.Message = "Transacción finalizada correctamente.";
                    }
                }
                // Holds the link Id, not a company Id; sql2 turns it into the company through the
                // subquery on ges_usuarios_empresas.
                var gesEmpresaId = model.Id;
                //Si cambio de defecto a inactivo actualice la empresa del usuario
                if (model.Defecto == false)
                    gesEmpresaId = null;
                // Copies the link's company onto the user row. When Defecto is false, @Data is
                // NULL, the subquery matches no row, and the user's GesEmpresaId becomes NULL; the
                // second success check can set Ok even if the first update touched no row.
                const string sql2 = "UPDATE ges_usuarios SET GesEmpresaId = (SELECT GesEmpresaId FROM ges_usuarios_empresas WHERE Id = @Data) WHERE Id = (SELECT GesUsuarioId FROM ges_usuarios_empresas WHERE Id = @Id)";
                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sql2;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id", model.Id);
                    cmd.Parameters.AddWithValue("@Data", gesEmpresaId);
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        tr.State = TransactionState.Ok;
                        tr.Message = "Transacción finalizada correctamente.";
                    }
                }
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }

            return tr;
        }

        /// <summary>
        /// Counts active companies that have no link at all to the user, in any state, and pages
        /// them by name; only SqlLimit from the request is used, while the order is fixed.
        /// </summary>
        public Transaction ListarEmpresasNoAsignadas<T>(long id, RequestDT request)
        {
            var tr = new Transaction();
            try
            {
                const string sqlCount = "SELECT COUNT(DISTINCT(Id)) ";
                const string sqlFrom = " FROM ges_empresas  ";
                const string sqlWhere = " WHERE Estado = 1 AND Id NOT IN (SELECT GesEmpresaId FROM ges_usuarios_empresas WHERE GesUsuarioId = @UsuarioId)";
                var recordsTotal = ADB.Query<int>(sqlCount + sqlFrom + sqlWhere, new { UsuarioId = id });
                IEnumerable<T> roles = new List<T>();
                if (recordsTotal > 0)
                {
                    const string select = " select distinct Id, NombreComercial as Empresa, Nit ";
                    string sqlLimit = request.SqlLimit;
                    var sqlOrder = @" ORDER BY NombreComercial ASC ";
                    // sqlOrder starts with a space, which is what keeps it apart from the closing
                    // parenthesis of sqlWhere.
                    var sql = select + " " + sqlFrom + " " + sqlWhere + sqlOrder + sqlLimit;
                    roles = ADB.QueryList<T>(sql, new { UsuarioId = id });
                }
                tr = new Transaction()
                {
                    Result = roles,
                    RecordsTotal = recordsTotal,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                // If the count query fails, tr is still the instance created at the top, so only
                // Message is filled.
                tr.Message = ex.Message;
            }

            return tr;
        }

        /// <summary>
        /// Lists, as Value/Text pairs, the active companies linked to the session user through
        /// active links, ordered by name.
        /// </summary>
        public Transaction ListarOpcionesPorUsuario<T>()
        {
            var tr = new Transaction();
            try
            {
                const string sql = "SELECT DISTINCT(ge.Id) AS Value,ge.NombreComercial AS Text FROM ges_usuarios_empresas gue INNER JOIN ges_empresas ge ON gue.GesEmpresaId = ge.Id AND ge.Estado = 1 WHERE gue.GesUsuarioId = @UsuarioId AND gue.Estado = 1 ORDER BY ge.NombreComercial";
                var usuarios = ADB.QueryList<T>(sql, new { UsuarioId = _sesion.Id });
                tr.Result = usuarios;
                tr.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }

            return tr;
        }

        /// <summary>
        /// Lists, as Value/Text pairs, the active users with an active person record that hold an
        /// active link to the given company, ordered by full name.
        /// </summary>
        public Transaction ListarOpcionesUsuariosPorEmpresa<T>(long empresaId)
        {
            var tr = new Transaction();
            try
            {
                const string sql = "SELECT DISTINCT(gu.Id) AS Value,gp.NombreCompleto AS Text FROM ges_usuarios_empresas gue INNER JOIN ges_usuarios gu ON gue.GesUsuarioId = gu.Id AND gu.Estado = 1 INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId AND gp.Estado = 1 WHERE gue.GesEmpresaId = @EmpresaId AND gue.Estado = 1 ORDER BY gp.NombreCompleto";
                var usuarios = ADB.QueryList<T>(sql, new { EmpresaId = empresaId });
                tr.Result = usuarios;
                tr.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }

            return tr;
        }
    }
}
