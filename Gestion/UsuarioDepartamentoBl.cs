/*
 * Handles the business side of linking users to traffic departments: a paged, searchable listing,
 * bulk creation of links and switching a link's Estado. Each public method opens its own
 * connection through AccesoBaseDatos, closes it in a finally block, and reports its outcome in a
 * Transaction instead of throwing. Crear first calls ExisteResponsable for every requested
 * department, and that helper opens a separate connection per check. Users or people flagged
 * EsSuperAdmin are always left out of the listing.
 */
using System;
using System.Collections.Generic;
using DAL;
using PPE.Utils;
using MySql.Data.MySqlClient;

namespace BL.Gestion
{
    public class UsuarioDepartamentoBl
    {
        /// <summary>
        /// Returns one page of links mapped to T, with RecordsTotal holding the count of all rows
        /// matching the filter. The request supplies the search text plus ready-made ORDER BY and
        /// LIMIT fragments. On any exception only Message is set, so State stays at its default
        /// rather than Ok.
        /// </summary>
        public Transaction Listar<T>(RequestDT request) 
        {
            Transaction transaction = new Transaction();
            MySqlConnection connection = new MySqlConnection();

            try
            {
                connection = AccesoBaseDatos.AbrirConexion();

                string SqlSelect = "SELECT COUNT(*) ";
                string SqlFrom   = "FROM ges_usuarios_deptos_trafico gur INNER JOIN ges_usuarios gu ON gu.Id = gur.GesUsuarioId INNER JOIN ges_deptos_trafico dt ON dt.Id = gur.GesDeptoTraficoId INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId  ";
                // When a search value is present, the text is wrapped in % wildcards, so "ana"
                // matches any username, name part, document or department name containing "ana".
                string SqlWhere  = "WHERE gu.EsSuperAdmin = 0 AND gp.EsSuperAdmin = 0 ";
                string search    = request.search.value;
                if (search != null)
                    SqlWhere  += " AND ( gu.UserName LIKE @Search  OR gp.PrimerNombre LIKE @Search OR gp.SegundoNombre LIKE @Search OR gp.PrimerApellido LIKE @Search OR gp.SegundoApellido LIKE @Search OR gp.Documento LIKE @Search OR dt.Nombre LIKE @Search )";

                // The count uses the same FROM and WHERE as the data query, so the total always
                // agrees with the filter applied to the page.
                string SqlCount = SqlSelect + " " + SqlFrom + " " + SqlWhere;

                int totalRecords;

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = SqlCount;
                    command.Prepare();
                    command.Parameters.AddWithValue("@Search", '%' + search + '%');

                    totalRecords = Convert.ToInt32(command.ExecuteScalar().ToString());
                }
                var data = new List<T>();
                // With no matching rows the second query is skipped and Result is an empty list.
                if (totalRecords > 0)
                {
                    // Estado is returned as text: 1 becomes 'Activado' and any other value
                    // 'Desactivado'.
                    string Sql = @"SELECT gur.Id AS Id, dt.Nombre AS DepartamentoTrafico, gu.UserName AS UserName, gp.PrimerNombre AS PrimerNombre, gp.SegundoNombre AS SegundoNombre, gp.PrimerApellido AS PrimerApellido, gp.SegundoApellido AS SegundoApellido, gp.Documento AS Documento, CASE gur.Estado WHEN 1 THEN 'Activado' ELSE 'Desactivado' END AS Estado";

                    string SqlLimit = request.SqlLimit;
                    // Maps the grid column name onto the real column, so "ORDER BY Nombre ASC"
                    // becomes "ORDER BY PrimerNombre ASC".
                    string SqlOrder = request.SqlOrder.Replace("Nombre", "PrimerNombre");

                    Sql = Sql + " " + SqlFrom + " " + SqlWhere + " " + SqlOrder + " " + SqlLimit;

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = Sql;
                        command.Prepare();
                        command.Parameters.AddWithValue("@Search", '%' + search + '%');

                        using (var dataReader = command.ExecuteReader())
                        {
                            // Utils.AutoMapperList builds the T instances from the reader,
                            // matching them against the column aliases chosen above.
                            data = Utils.AutoMapperList<T>(dataReader);
                        }
                    }
                }
                transaction.Result = data;
                transaction.RecordsTotal = totalRecords;
                transaction.State = TransactionState.Ok;
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            } finally {
                AccesoBaseDatos.CerrarConexion(connection);
            }
            return transaction;
        }

        /// <summary>
        /// Links one user (model.UsuarioId) to every department id in model.DepartamentosTrafico,
        /// which must be a List&lt;long&gt;. Either all rows are inserted or none are.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            Transaction transaction = new Transaction();
            MySqlConnection connection = new MySqlConnection();

            try
            {
                List<long> list = model.DepartamentosTrafico as List<long>;
                // Runs before any insert, so if one department is already linked, nothing is
                // written. The early return carries only the message, with State left at its
                // default.
                foreach (var item in list)
                {
                    if (ExisteResponsable(item, model.UsuarioId))
                    {
                        return new Transaction { Message = "Este Usuario ya es Responsable de este Departamento." };
                    }
                }

                connection = AccesoBaseDatos.AbrirConexion();

                // All inserts share this database transaction, so a failure on any department
                // undoes the ones already inserted.
                MySqlTransaction mySqlTransaction = connection.BeginTransaction();
                
                string Insert = "INSERT INTO ges_usuarios_deptos_trafico (GesUsuarioId, GesDeptoTraficoId) VALUES (@UsuarioId, @DeptoTraficoId)";

                try
                {
                    foreach (var item in list)
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = mySqlTransaction;
                            command.CommandText = Insert;
                            command.Prepare();
                            command.Parameters.AddWithValue("@UsuarioId", model.UsuarioId);
                            command.Parameters.AddWithValue("@DeptoTraficoId", item);
                        
                            command.ExecuteNonQuery();
                        }
                    }

                    mySqlTransaction.Commit();
                    
                    transaction.Message = "Transacción finalizada correctamente";
                    transaction.State = TransactionState.Ok;
                }
                catch(Exception)
                {
                    // After the rollback the exception is rethrown, and the outer catch puts its
                    // message on the returned Transaction.
                    mySqlTransaction.Rollback();
                    throw;
                }
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            finally {
                AccesoBaseDatos.CerrarConexion(connection);
            }

            return transaction;
        }

        /// <summary>
        /// Reports whether a link for this user and department already exists. When excluirId is
        /// given, the row with that Id is not counted, so a row is not matched against itself.
        /// Errors are not caught here and reach the caller.
        /// </summary>
        private static bool ExisteResponsable(long departamentoTraficoId, long usuarioId, long? excluirId = null)
        {
            MySqlConnection connection = new MySqlConnection();
            try
            {
                connection = AccesoBaseDatos.AbrirConexion();

                string Sql = "SELECT COUNT(*) FROM ges_usuarios_deptos_trafico WHERE GesUsuarioId = @UsuarioId AND GesDeptoTraficoId = @DeptoTraficoId ";

                if (excluirId != null)
                    Sql += "AND Id <> @Id";
                
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = Sql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@DeptoTraficoId", departamentoTraficoId);
                    command.Parameters.AddWithValue("@UsuarioId", usuarioId);

                    if (excluirId != null)
                        command.Parameters.AddWithValue("@Id", excluirId.Value);

                    // Any count above zero means a duplicate. For example, one existing row gives
                    // 1 and returns true.
                    return Convert.ToInt32(command.ExecuteScalar()) > 0;
                }
            }
            catch (Exception)
            {
                throw;
            } finally {
                AccesoBaseDatos.CerrarConexion(connection);
            }
        }

        /// <summary>
        /// Sets Estado on the link with model.Id. State becomes Ok only if the UPDATE touched a
        /// row, so an unknown Id returns a Transaction with no message and the default state.
        /// </summary>
        public Transaction Editar(dynamic model)
        {
            Transaction transaction = new Transaction();
            MySqlConnection connection = new MySqlConnection();

            try
            {
                connection = AccesoBaseDatos.AbrirConexion();

                string Sql = @"UPDATE ges_usuarios_deptos_trafico SET Estado = @Estado WHERE Id = @Id";
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = Sql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@Id", model.Id);
                    command.Parameters.AddWithValue("@Estado", model.Estado);

                    if (command.ExecuteNonQuery() > 0)
                    {
                        transaction.State = TransactionState.Ok;
                        transaction.Message = "Transacción finalizada correctamente.";
                    }
                }
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            } finally {
                AccesoBaseDatos.CerrarConexion(connection);
            }

            return transaction;
        }

    }
}
