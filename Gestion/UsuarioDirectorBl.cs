/*
 * Manages links between a user and a director user stored in ges_usuarios_directores: a paged,
 * searchable listing, creation with a check for an existing active pair, status changes, and a
 * list of the session user's active directors as value/text options. The first three methods each
 * open their own connection through AccesoBaseDatos and close it in a finally block. Each method
 * reports through a Transaction whose State becomes Commited only on success, while an exception's
 * text is placed in Message. The session passed to the constructor is read only by
 * ListarOpcionesPorUsuario.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DAL;
using PPE.Utils;

namespace BL.Gestion
{
    public class UsuarioDirectorBl
    {
        /// <summary>
        /// Only its Id is read, late-bound, in ListarOpcionesPorUsuario; with the default null
        /// session that call fails and the exception text lands in Message.
        /// </summary>
        private dynamic _sesion;

        public UsuarioDirectorBl(object sesion = null)
        {
            _sesion = sesion;
        }

        /// <summary>
        /// Runs a COUNT and then a page query built from the same FROM and WHERE text, so
        /// RecordsTotal counts the filtered set; when the count is zero the second query is skipped
        /// and Result is an empty list.
        /// </summary>
        public Transaction Listar<T>(RequestDT request)
        {
            var transaction = new Transaction();
            // Gives the finally block a non-null object to close even if AbrirConexion throws.
            var conexion = new MySql.Data.MySqlClient.MySqlConnection();
            try
            {
                conexion = AccesoBaseDatos.AbrirConexion();

                var query = "SELECT COUNT(*) ";
                // Each link is joined twice to active users with active persons: gp is the linked
                // user and gp2 the director, who must also have EsSuperAdmin = 0. A link drops out
                // if either side fails these filters.
                var from = "FROM ges_usuarios_directores gud " +

                           "INNER JOIN (" +
                           "SELECT gu.Id, gu.UserName, gp.PrimerNombre, gp.SegundoNombre, gp.PrimerApellido, gp.SegundoApellido, gp.Documento FROM ges_usuarios gu " +
                           "INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId AND gp.Estado = 1 WHERE gu.Estado = 1) gp " +
                           "ON gp.Id = gud.GesUsuarioId " +

                           "INNER JOIN (" +
                           "SELECT gu.Id, gu.UserName, gp.PrimerNombre, gp.SegundoNombre, gp.PrimerApellido, gp.SegundoApellido, gp.Documento FROM ges_usuarios gu " +
                           "INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId AND gp.Estado = 1 AND gu.EsSuperAdmin = 0 WHERE gu.Estado = 1) gp2 " +
                           "ON gp2.Id = gud.GesUsuarioDirectorId ";
                // Keeps both activated and deactivated links; rows with any other Estado value are
                // excluded.
                var where = "WHERE (gud.Estado = 1 OR gud.Estado = 0) ";
                var search = request.search.value;
                // With a null search no filter is added, yet @Search is still bound below (as
                // "%%") and goes unused by the SQL.
                if (search != null)
                    where +=
                        " AND (gp.UserName LIKE @Search OR (gp.PrimerNombre LIKE @Search OR gp.SegundoNombre LIKE @Search OR gp.PrimerApellido LIKE @Search OR gp.SegundoApellido LIKE @Search) OR (gp.Documento LIKE @Search) " +
                        "OR (gp2.UserName LIKE @Search) OR (gp2.PrimerNombre LIKE @Search OR gp2.SegundoNombre LIKE @Search OR gp2.PrimerApellido LIKE @Search OR gp2.SegundoApellido LIKE @Search) OR (gp2.Documento LIKE @Search))";

                var sqlCount = query + " " + from + " " + where;
                int recordsTotal;
                using (var cmdCount = conexion.CreateCommand())
                {
                    cmdCount.CommandText = sqlCount;
                    cmdCount.Prepare();
                    // Wraps the term for a substring match, e.g. "ana" becomes "%ana%", applied to
                    // user names, name parts and documents of both people.
                    cmdCount.Parameters.AddWithValue("@Search", "%" + search + "%");
                    recordsTotal = Convert.ToInt32(cmdCount.ExecuteScalar().ToString());
                }

                var result = new List<T>();
                if (recordsTotal > 0)
                {
                    // Turns Estado into a label: 1 reads 'Activado' and anything else, here only 0
                    // given the WHERE, reads 'Desactivado'.
                    var select = "SELECT gud.Id AS Id, gp.UserName AS UserName, gp.PrimerNombre AS PrimerNombre, gp.SegundoNombre AS SegundoNombre, gp.PrimerApellido AS PrimerApellido, gp.SegundoApellido AS SegundoApellido, gp.Documento AS Documento, CASE gud.Estado WHEN 1 THEN 'Activado' ELSE 'Desactivado' END AS Estado"
                        + ", gp2.UserName AS UserNameDirector, gp2.PrimerNombre AS PrimerNombreDirector, gp2.SegundoNombre AS SegundoNombreDirector, gp2.PrimerApellido AS PrimerApellidoDirector, gp2.SegundoApellido AS SegundoApellidoDirector, gp2.Documento AS DocumentoDirector";
                    var limit = request.SqlLimit;
                    // Renames sort columns to real aliases: whole-word Nombre becomes PrimerNombre
                    // and NombreDirector becomes PrimerNombreDirector. The word boundaries stop
                    // the first pattern from matching inside NombreDirector or PrimerNombre, so
                    // the two replacements do not interfere.
                    var order = Regex.Replace(Regex.Replace(request.SqlOrder, @"\bNombre\b", "PrimerNombre"), @"\bNombreDirector\b", "PrimerNombreDirector");

                    // Order and limit are SQL text taken from the request and appended after
                    // WHERE, so both must already be valid clauses.
                    var sqlData = select + " " + from + " " + where + " " + order + " " + limit;
                    using (var cmdSelect = conexion.CreateCommand())
                    {
                        cmdSelect.CommandText = sqlData;
                        cmdSelect.Prepare();
                        cmdSelect.Parameters.AddWithValue("@Search", "%" + search + "%");

                        using (var reader = cmdSelect.ExecuteReader())
                        {
                            result = Utils.AutoMapperList<T>(reader);
                        }
                    }
                }

                // Reached only if both queries succeed; on an exception only Message is set and
                // State keeps its default.
                transaction.Result = result;
                transaction.RecordsTotal = recordsTotal;
                transaction.State = TransactionState.Commited;
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conexion);
            }
            return transaction;
        }

        /// <summary>
        /// Inserts a user/director pair after ExisteDirector checks for it on a separate connection
        /// of its own.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            var transaction = new Transaction();
            var conexion = new MySql.Data.MySqlClient.MySqlConnection();
            try
            {
                // Only a pair with Estado = 1 counts as existing; a pair whose row has Estado 0
                // does not stop a new row from being inserted.
                if (ExisteDirector(model.UsuarioId, model.UsuarioDirectorId))
                {
                    // Returns a new Transaction holding only the message; the finally block still
                    // runs and closes the placeholder connection.
                    return new Transaction() { Message = "Este Usuario ya es Director." };
                }

                conexion = AccesoBaseDatos.AbrirConexion();
                var sql = "INSERT INTO ges_usuarios_directores (GesUsuarioId, GesUsuarioDirectorId) VALUES (@UsuarioId, @UsuarioDirectorId)";
                using (var cmd = conexion.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@UsuarioId", model.UsuarioId);
                    cmd.Parameters.AddWithValue("@UsuarioDirectorId", model.UsuarioDirectorId);

                    // Commited is set only when at least one row was inserted.
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        transaction.Message = "Transacción finalizada correctamente";
                        transaction.State = TransactionState.Commited;
                    }
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conexion);
            }
            return transaction;
        }

        /// <summary>
        /// Rethrows any error, so the caller's catch turns it into the Transaction's Message; the
        /// dynamic model values are converted to long when the call is bound at run time.
        /// </summary>
        private static bool ExisteDirector(long usuarioId, long usuarioDirectorId)
        {
            var conexion = new MySql.Data.MySqlClient.MySqlConnection();
            try
            {
                conexion = AccesoBaseDatos.AbrirConexion();
                var sql = "SELECT COUNT(*) FROM ges_usuarios_directores WHERE GesUsuarioId = @UsuarioId AND GesUsuarioDirectorId = @UsuarioDirectorId AND Estado = 1";
                using (var cmd = conexion.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@UsuarioDirectorId", usuarioDirectorId);
                    cmd.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conexion);
            }
        }

        /// <summary>
        /// Changes only Estado of the link with the given Id, which is how a link is activated or
        /// deactivated; if no row matches, neither State nor Message is set.
        /// </summary>
        public Transaction Editar(dynamic model)
        {
            var transaction = new Transaction();
            var conexion = new MySql.Data.MySqlClient.MySqlConnection();
            try
            {
                conexion = AccesoBaseDatos.AbrirConexion();
                var sql = "UPDATE ges_usuarios_directores SET Estado = @Estado WHERE Id = @Id";
                using (var cmd = conexion.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id", model.Id);
                    cmd.Parameters.AddWithValue("@Estado", model.Estado);
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        transaction.State = TransactionState.Commited;
                        transaction.Message = "Transacción finalizada correctamente.";
                    }
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conexion);
            }
            return transaction;
        }

        /// <summary>
        /// Lists the directors actively linked to the session user, with Value as the director's
        /// user Id and text as the person's full name.
        /// </summary>
        public Transaction ListarOpcionesPorUsuario<T>()
        {
            var transaction = new Transaction();
            try
            {
                // DISTINCT collapses repeated active links to the same director into one option.
                var sql = "SELECT DISTINCT(dir.GesUsuarioDirectorId) AS Value, per.NombreCompleto AS text FROM ges_usuarios_directores dir " +
                           "INNER JOIN ges_usuarios us on dir.GesUsuarioDirectorId = us.Id INNER JOIN ges_personas per on us.GesPersonaId = per.Id " +
                           "WHERE dir.GesUsuarioId = @UsuarioId AND dir.Estado = 1 ";
                var parameters = new { UsuarioId = _sesion.Id };
                var result = ADB.QueryList<T>(sql, parameters);
                transaction.Result = result;
                transaction.State = TransactionState.Commited;

            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            return transaction;
        }

    }
}
