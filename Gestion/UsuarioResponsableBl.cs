/*
 * Reads and writes rows of ges_usuarios_responsables, each linking a user to a traffic department,
 * over MySQL connections opened and closed through DAL.AccesoBaseDatos. Listar counts the matching
 * rows and then fetches one sorted page mapped to T. Crear first checks each pair with
 * ExisteResponsable, then inserts all links in one database transaction. Editar changes only
 * Estado. Each public method opens its own connection, closes it in finally, and reports errors
 * through the returned Transaction's Message instead of throwing.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using PPE.Utils;

namespace BL.Gestion
{
    public class UsuarioResponsableBl
    {
        /// <summary>
        /// Puts the page in Result and the count of all matching rows in RecordsTotal, so a paging
        /// client can show a total beyond the rows it received.
        /// </summary>
        public Transaction Listar<T>(RequestDT request)
        {
            var transaction = new Transaction();
            var conexion = new MySqlConnection();
            try
            {
                conexion = DAL.AccesoBaseDatos.AbrirConexion();

                var comando = "SELECT COUNT(*) ";
                // The count and the page query share these FROM and WHERE parts, so both see the
                // same rows; links whose user or person is a super admin are excluded.
                var desde = "FROM ges_usuarios_responsables gur INNER JOIN ges_usuarios gu ON gu.Id = gur.GesUsuarioId INNER JOIN ges_deptos_trafico dt ON dt.Id = gur.GesDeptoTraficoId INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId  ";
                var where = "WHERE gu.EsSuperAdmin = 0 AND gp.EsSuperAdmin = 0 ";
                var search = request.search.value;
                // With a null search value no text filter is added; otherwise one @Search pattern
                // is tested against the user name, each name part, the document and the department
                // name.
                if (search != null)
                    where += " AND ( gu.UserName LIKE @Search  OR gp.PrimerNombre LIKE @Search OR gp.SegundoNombre LIKE @Search OR gp.PrimerApellido LIKE @Search OR gp.SegundoApellido LIKE @Search OR gp.Documento LIKE @Search OR dt.Nombre LIKE @Search )";

                var totalRegistroSql = comando + " " + desde + " " + where;

                int totalRows;
                using (var command = conexion.CreateCommand())
                {
                    command.CommandText = totalRegistroSql;
                    command.Prepare();
                    // Percent signs on both sides let LIKE match anywhere in a column, so
                    // searching "ana" matches "Mariana".
                    command.Parameters.AddWithValue("@Search", "%" + search + "%");
                    totalRows = Convert.ToInt32(command.ExecuteScalar().ToString());
                }

                var lista = new List<T>();

                // A zero count skips the select, leaving an empty Result with RecordsTotal 0.
                if (totalRows > 0)
                {
                    var selectSql = "SELECT gur.Id AS Id, dt.Nombre AS DepartamentoTrafico, gu.UserName AS UserName, gp.PrimerNombre AS PrimerNombre, gp.SegundoNombre AS SegundoNombre, gp.PrimerApellido AS PrimerApellido, gp.SegundoApellido AS SegundoApellido, gp.Documento AS Documento, CASE gur.Estado WHEN 1 THEN 'Activado' ELSE 'Desactivado' END AS Estado";
                    var limitSql = request.SqlLimit;
                    // Every "Nombre" in the order clause becomes "PrimerNombre", so "ORDER BY
                    // Nombre DESC" sorts by the first name column.
                    var orderSql = request.SqlOrder.Replace("Nombre", "PrimerNombre");
                    var query = selectSql + " " + desde + " " + where + " " + orderSql + " " + limitSql;
                    using (var command = conexion.CreateCommand())
                    {
                        command.CommandText = query;
                        command.Prepare();
                        command.Parameters.AddWithValue("@Search", "%" + search + "%");
                        using (var dataReader = command.ExecuteReader())
                        {
                            // The select aliases its columns so the mapper can match them to T's
                            // members by name.
                            lista = Utils.AutoMapperList<T>(dataReader);
                        }
                    }
                }

                transaction.Result = lista;
                transaction.RecordsTotal = totalRows;
                transaction.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                // Only the exception text is kept and State is not set to Ok, so callers tell
                // failure by State.
                transaction.Message = ex.Message;
            }
            finally
            {
                DAL.AccesoBaseDatos.CerrarConexion(conexion);
            }
            return transaction;
        }

        /// <summary>
        /// Expects model to carry UsuarioId and DepartamentosTrafico, and links the user to every
        /// listed department or to none.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            var transaction = new Transaction();
            var conexion = new MySqlConnection();
            try
            {
                // If DepartamentosTrafico is not a List<long>, the as-cast gives null, the loop
                // throws, and the outer catch returns the exception text.
                var departamentos = (model.DepartamentosTrafico) as List<long>;
                foreach (long item in departamentos)
                {
                    // Every pair is checked before any insert, so one existing link rejects the
                    // whole request and nothing is written.
                    if (ExisteResponsable(item, model.UsuarioId))
                        return new Transaction { Message = "Este Usuario ya es Responsable de este Departamento." };
                }
                conexion = DAL.AccesoBaseDatos.AbrirConexion();

                var trans = conexion.BeginTransaction();

                var insertSql = "INSERT INTO ges_usuarios_responsables (GesUsuarioId, GesDeptoTraficoId) VALUES (@UsuarioId, @DeptoTraficoId)";

                // The inner catch rolls back the inserts made so far and rethrows so the outer
                // catch records the message; a failure on the third of five departments leaves
                // none of the five stored.
                try
                {
                    foreach (long item in departamentos)
                    {
                        using (var command = conexion.CreateCommand())
                        {
                            command.Transaction = trans;
                            command.CommandText = insertSql;
                            command.Prepare();
                            command.Parameters.AddWithValue("@UsuarioId", model.UsuarioId);
                            command.Parameters.AddWithValue("@DeptoTraficoId", item);
                            command.ExecuteNonQuery();
                        }
                    }

                    trans.Commit();
                    transaction.Message = "Transacción finalizada correctamente";
                    transaction.State = TransactionState.Ok;
                }
                catch (Exception)
                {
                    trans.Rollback();
                    throw;
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                DAL.AccesoBaseDatos.CerrarConexion(conexion);
            }
            return transaction;
        }

        /// <summary>
        /// Uses a connection of its own for each check; with excluirId, the row with that Id is
        /// left out of the count, so a row is not reported as a duplicate of itself.
        /// </summary>
        private static bool ExisteResponsable(long departamentoTraficoId, long usuarioId, long? excluirId = null)
        {
            var conexion = new MySqlConnection();
            try
            {
                conexion = DAL.AccesoBaseDatos.AbrirConexion();

                string selectPais = "SELECT COUNT(*) FROM ges_usuarios_responsables WHERE GesUsuarioId = @UsuarioId AND GesDeptoTraficoId = @DeptoTraficoId ";
                if (excluirId != null)
                    selectPais += "AND Id <> @Id";

                using (var command = conexion.CreateCommand())
                {
                    command.CommandText = selectPais;
                    command.Prepare();
                    command.Parameters.AddWithValue("@DeptoTraficoId", departamentoTraficoId);
                    command.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    if (excluirId != null)
                        command.Parameters.AddWithValue("@Id", excluirId.Value);
                    return Convert.ToInt32(command.ExecuteScalar()) > 0;
                }
            }
            catch (Exception)
            {
                // Errors propagate to the caller, while finally still closes the connection.
                throw;
            }
            finally
            {
                DAL.AccesoBaseDatos.CerrarConexion(conexion);
            }
        }

        public Transaction Editar(dynamic model)
        {
            var transaction = new Transaction();
            var conexion = new MySqlConnection();
            try
            {
                conexion = DAL.AccesoBaseDatos.AbrirConexion();

                var sql = "UPDATE ges_usuarios_responsables SET Estado = @Estado WHERE Id = @Id";

                using (var command = conexion.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@Id", model.Id);
                    command.Parameters.AddWithValue("@Estado", model.Estado);
                    // Ok is set only when a row changed; an Id that matches no row leaves State
                    // and Message as the new Transaction had them.
                    if (command.ExecuteNonQuery() > 0)
                    {
                        transaction.State = TransactionState.Ok;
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
                DAL.AccesoBaseDatos.CerrarConexion(conexion);
            }
            return transaction;
        }
    }
}
