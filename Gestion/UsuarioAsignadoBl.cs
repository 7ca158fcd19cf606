/*
 * Manages the rows of ges_usuarios_asignados, each pairing a user with another user inside a
 * traffic department. Listar builds one FROM and WHERE fragment and uses it for both a count query
 * and a paged select, so the count and the page apply the same filter. Crear checks each requested
 * pair with ExisteAsignado before inserting it. Editar changes only a row's Estado, and
 * ListarOpcionesDepartamentosTraficoPorUsuario lists the departments where a user has active
 * assignments. Each public method reports through a Transaction, setting State to Ok on success or
 * putting the exception text in Message.
 */
namespace BL.Gestion
{
    using System;
    using System.Linq;
    using DAL;
    using PPE.Utils;
    using System.Collections.Generic;
    using MySql.Data.MySqlClient;

    public class UsuarioAsignadoBl
    {
        private dynamic _sesion;

        public UsuarioAsignadoBl(dynamic sesion = null)
        {
            this._sesion = sesion;
        }
            
        /// <summary>
        /// T must have properties matching the column aliases in the select below. The page query
        /// runs only when the filtered count is above zero, so an empty match returns an empty list
        /// without a second round trip.
        /// </summary>
        public Transaction Listar<T>(RequestDT request)
        {
            var model = new Transaction();
            try
            {
                string sqlCount = "SELECT COUNT(*) ";
                // The gp and gp2 subqueries are identical: active, non-superadmin users joined to
                // their active person record. gp resolves GesUsuarioId and gp2 resolves
                // GesUsuarioAsignadoId. Because every join is INNER, a row disappears if either
                // user or the department is inactive or missing.
                string sqlFrom = "FROM ges_usuarios_asignados gua " +
                                 "INNER JOIN (SELECT gu.Id, gu.UserName, gp.PrimerNombre, gp.SegundoNombre, gp.PrimerApellido, gp.SegundoApellido, gp.Documento FROM ges_usuarios gu INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId AND gp.Estado = 1 WHERE gu.Estado = 1 AND gu.EsSuperAdmin = 0) gp ON gp.Id = gua.GesUsuarioId " +
                                 "INNER JOIN (SELECT gu.Id, gu.UserName, gp.PrimerNombre, gp.SegundoNombre, gp.PrimerApellido, gp.SegundoApellido, gp.Documento FROM ges_usuarios gu INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId AND gp.Estado = 1 WHERE gu.Estado = 1 AND gu.EsSuperAdmin = 0) gp2 ON gp2.Id = gua.GesUsuarioAsignadoId " +
                                 "INNER JOIN ges_deptos_trafico gdt ON gdt.Id = gua.GesDeptoTraficoId AND gdt.Estado = 1 ";
                
                // The always-true condition lets the search clause be appended starting with AND,
                // whether or not it is present.
                string sqlWhere = "WHERE 1 = 1 ";
                var search = request.search.value;
                // Only a null search skips filtering. An empty string still adds the clause and
                // searches with the pattern "%%".
                if (search != null)
                    sqlWhere += " AND (gp.UserName LIKE @Search OR gp.PrimerNombre LIKE @Search OR gp.SegundoNombre LIKE @Search OR gp.PrimerApellido LIKE @Search OR gp.SegundoApellido LIKE @Search OR gp.Documento LIKE @Search OR gp2.UserName LIKE @Search OR gp2.PrimerNombre LIKE @Search OR gp2.SegundoNombre LIKE @Search OR gp2.PrimerApellido LIKE @Search OR gp2.SegundoApellido LIKE @Search OR gp2.Documento LIKE @Search OR gdt.Nombre LIKE @Search) ";
                
                var sqlQueryCount = $"{sqlCount} {sqlFrom} {sqlWhere}";
                
                // The value is wrapped for a substring match, so "ana" becomes "%ana%". The
                // parameter is passed even when the query does not reference @Search.
                var parameters = new { Search = $"%{search}%" };
                var recordsFiltered = ADB.Query<int>(sqlQueryCount, parameters);

                var result = new List<T>();
                if (recordsFiltered > 0)
                {
                    // Estado comes back as text, 'Activado' for 1 and 'Desactivado' for any other
                    // value, not as the stored number.
                    string sqlSelect = "SELECT gua.Id AS Id, gdt.Nombre AS DepartamentoTrafico, gp.UserName AS UserName, gp.PrimerNombre AS PrimerNombre, gp.SegundoNombre AS SegundoNombre, gp.PrimerApellido AS PrimerApellido, gp.SegundoApellido AS SegundoApellido, gp.Documento AS Documento,gp2.UserName AS UserNameAsignado, gp2.PrimerNombre AS PrimerNombreAsignado, gp2.SegundoNombre AS SegundoNombreAsignado, gp2.PrimerApellido AS PrimerApellidoAsignado, gp2.SegundoApellido AS SegundoApellidoAsignado, gp2.Documento AS DocumentoAsignado, CASE gua.Estado WHEN 1 THEN 'Activado' ELSE 'Desactivado' END AS Estado ";
                    string sqlLimit = request.SqlLimit;
                    var sqlOrder = request.SqlOrder;
                    // Maps the client's sort names onto the real column aliases. For example,
                    // "ORDER BY NombreAsignado ASC" becomes "ORDER BY PrimerNombreAsignado ASC"
                    // and "ORDER BY Nombre DESC" becomes "ORDER BY PrimerNombre DESC". The else
                    // branch replaces every occurrence of "Nombre" in the string.
                    if (sqlOrder.Contains("NombreAsignado")) sqlOrder = sqlOrder.Replace("NombreAsignado", "PrimerNombreAsignado"); else sqlOrder = sqlOrder.Replace("Nombre", "PrimerNombre");
                    
                    var sqlQuery = $"{sqlSelect} {sqlFrom} {sqlWhere} {sqlOrder} {sqlLimit}";
                    result = ADB.QueryList<T>(sqlQuery, parameters);
                }
                
                model.Result = result;
                // RecordsTotal receives the filtered count, the same number the page was drawn
                // from.
                model.RecordsTotal = recordsFiltered;
                model.State = TransactionState.Ok;
            }
            catch (System.Exception ex)
            {
                // On failure, State keeps its default value and Result stays unset.
                model.Message = ex.Message;
            }
            return model;
        }
        
        /// <summary>
        /// Expects model.UsuarioId, model.DepartamentoTraficoId and an enumerable
        /// model.AsignadosId, with one row inserted per id. If AsignadosId is empty, the returned
        /// Transaction is never marked Ok.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            var modelResult = new Transaction();
            MySqlConnection cn = new MySqlConnection();

            try
            {
                foreach (var usuarioAsignado in model.AsignadosId)
                {
                    // The first duplicate stops the loop and returns a fresh Transaction with only
                    // a message. Each insert runs on its own with no enclosing transaction, so
                    // rows already inserted for earlier ids stay in the table.
                    if (ExisteAsignado(model.UsuarioId, usuarioAsignado, model.DepartamentoTraficoId))
                    {
                        return new Transaction()
                        {
                            Message = "Este Usuario ya es Asignado en el Deptarmento de Tráfico seleccionado."
                        };
                    }

                    // The connection from the previous iteration is closed before a new one is
                    // opened. The finally block closes the one left open by the last iteration or
                    // by an exception.
                    AccesoBaseDatos.CerrarConexion(cn);
                    cn = AccesoBaseDatos.AbrirConexion();
                    string query = "INSERT INTO ges_usuarios_asignados (GesUsuarioId, GesUsuarioAsignadoId, GesDeptoTraficoId) VALUES (@UsuarioId, @UsuarioAsignadoId, @DeptoTraficoId)";

                    using (MySqlCommand cmd = cn.CreateCommand())
                    {
                        cmd.CommandText = query;
                        cmd.Prepare();

                        cmd.Parameters.AddWithValue("@UsuarioId", model.UsuarioId);
                        cmd.Parameters.AddWithValue("@UsuarioAsignadoId", usuarioAsignado);
                        cmd.Parameters.AddWithValue("@DeptoTraficoId", model.DepartamentoTraficoId);

                        // Any single successful insert marks the whole call Ok.
                        if (cmd.ExecuteNonQuery() > 0)
                        {
                            modelResult.Message = "Transacción finalizada correctamente";
                            modelResult.State = TransactionState.Ok;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                modelResult.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cn);
            }
            return modelResult;
        }

        /// <summary>
        /// Opens its own connection and counts the rows with exactly this user, assigned user and
        /// department. Parameters bind by name, so their order differs from the SQL without effect.
        /// </summary>
        private static bool ExisteAsignado(long usuarioId, long usuarioAsignadoId, long departamentoTraficoId)
        {
            MySqlConnection cn = new MySqlConnection();

            try
            {
                cn = AccesoBaseDatos.AbrirConexion();
                string comando = "SELECT COUNT(*) FROM ges_usuarios_asignados WHERE GesUsuarioId = @UsuarioId AND GesUsuarioAsignadoId = @UsuarioAsignadoId AND GesDeptoTraficoId = @DeptoTraficoId ";

                using (MySqlCommand cmd = cn.CreateCommand())
                {
                    cmd.CommandText = comando;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@DeptoTraficoId", departamentoTraficoId);
                    cmd.Parameters.AddWithValue("@UsuarioAsignadoId", usuarioAsignadoId);
                    cmd.Parameters.AddWithValue("@UsuarioId", usuarioId);

                    return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                }
            }
            catch (Exception)
            {
                // Rethrows so the exception reaches Crear's catch and its message is returned to
                // the caller.
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cn);
            }
        }

        /// <summary>
        /// Only Estado is written, found by model.Id. When no row is affected, State is not set to
        /// Ok and Message stays empty, so the caller cannot tell this apart from a silent failure.
        /// </summary>
        public Transaction Editar(dynamic model)
        {
            var modelResult = new Transaction();
            MySqlConnection cn = new MySqlConnection();

            try
            {
                cn = AccesoBaseDatos.AbrirConexion();
                string query = "UPDATE ges_usuarios_asignados SET Estado = @Estado WHERE Id = @Id";

                using (MySqlCommand cmd = cn.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@Id", model.Id);
                    cmd.Parameters.AddWithValue("@Estado", model.Estado);

                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        modelResult.State = TransactionState.Ok;
                        modelResult.Message = "Transacción finalizada correctamente.";
                    }
                }
            }
            catch (Exception ex)
            {
                modelResult.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cn);
            }
            return modelResult;
        }
        
        /// <summary>
        /// Returns Value and Text pairs for option lists. DISTINCT collapses departments where the
        /// user has several active assignments, so each department appears once.
        /// </summary>
        public Transaction ListarOpcionesDepartamentosTraficoPorUsuario<T>(long usuarioId)
        {
            var model = new Transaction();
            try
            {
                var sql = " SELECT DISTINCT(gdt.Id) as Value, gdt.Nombre as Text " +
                          "FROM ges_deptos_trafico gdt " +
                          "INNER JOIN ges_usuarios_asignados gua on gua.GesDeptoTraficoId = gdt.Id " +
                          "AND gua.GesUsuarioId = @UsuarioId AND gua.Estado = 1 " +
                          "WHERE gdt.Estado = 1";
                var parameters = new { UsuarioId = usuarioId };
                var result = ADB.QueryList<T>(sql, parameters);
                model.Result = result;
                model.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                model.Message = ex.Message;
            }
            return model;
        }
    }
}
