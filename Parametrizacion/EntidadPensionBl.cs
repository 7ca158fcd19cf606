/*
 * Reads and writes pension entities, each tied to a country, in the par_entidades_pension table,
 * and wraps every outcome in a Transaction instead of throwing. Each public instance method opens
 * its own connection, runs parameterized MySQL commands, maps reader rows to the caller's type T
 * through Utils, and closes the connection in a finally block. Crear and Editar first call the
 * static ExisteNombre to reject a name already used in the same country. The session object given
 * to the constructor supplies the user id, IP address and user agent stored with each insert or
 * update.
 */
using PPE.Utils;
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using DAL;

namespace BL.Parametrizacion
{
    public class EntidadPensionBl
    {
        /// <summary>
        /// Dynamic session whose Id, IpAddress and UserAgent members are read only by Crear and
        /// Editar. If it is null, those member accesses throw, and the catch returns the exception
        /// text as the message.
        /// </summary>
        private dynamic _sesion;

        public EntidadPensionBl(dynamic sesion = null)
        {
            _sesion = sesion;
        }

        /// <summary>
        /// Serves a paged, searchable listing. A COUNT query runs first with the same join and
        /// filter, and the row query runs only when that count is above zero, so an empty match
        /// skips the second round trip. RecordsTotal holds the filtered count, not the table size.
        /// </summary>
        public Transaction Listar<T>(RequestDT request)
        {
            Transaction transaction = new Transaction();
            MySqlConnection connection = new MySqlConnection();
            try
            {
                connection = AccesoBaseDatos.AbrirConexion();
                string sqlBase = @"SELECT COUNT(*) ";
                string sqlJoin = @"FROM par_entidades_pension arl INNER JOIN par_paises p ON arl.ParPaisId = p.Id ";
                string sqlWhere = @"WHERE 1 = 1";
                // The search term is wrapped as %term% and matched against both the entity name
                // and the country name. With an empty term no LIKE clause is added, and the bound
                // "%%" parameter goes unused.
                var search = request.search.value;
                if (!string.IsNullOrEmpty(search))
                    sqlWhere += @" AND ( arl.Nombre LIKE @Search OR p.Nombre LIKE @Search )";

                string sqlCount = sqlBase + " " + sqlJoin + " " + sqlWhere;
                int total;
                using (MySqlCommand command = connection.CreateCommand())
                {
                    command.CommandText = sqlCount;
                    command.Prepare();
                    command.Parameters.AddWithValue("@Search", "%" + search + "%");
                    total = Convert.ToInt32(command.ExecuteScalar());
                }
                List<T> list = new List<T>();
                if (total > 0)
                {
                    // Estado is returned as display text: 1 becomes 'Activo' and every other value
                    // 'DesActivo'.
                    string sqlSelect = @"select arl.Id AS Id, arl.Nombre AS Nombre, p.Nombre AS Pais, CASE arl.Estado WHEN 1 THEN 'Activo' ELSE 'DesActivo' END AS Estado";
                    string sqlLimit = request.SqlLimit;
                    string sqlOrder = request.SqlOrder;
                    // Order and limit clauses come from the request as ready-made SQL text and are
                    // appended after the WHERE clause. Only @Search is bound as a parameter.
                    string sql = sqlSelect + " " + sqlJoin + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;
                    using (MySqlCommand command = connection.CreateCommand())
                    {
                        command.CommandText = sql;
                        command.Prepare();
                        command.Parameters.AddWithValue("@Search", "%" + search + "%");
                        using (MySqlDataReader dr = command.ExecuteReader())
                        {
                            list = Utils.AutoMapperList<T>(dr);
                        }
                    }
                }
                // The Transaction is replaced only after both queries succeed. On an exception,
                // the caller gets the original object with just Message set, so State is not Ok.
                transaction = new Transaction
                {
                    Result = list,
                    RecordsTotal = total,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(connection);
            }
            return transaction;
        }

        /// <summary>
        /// Tells whether another row in the given country already has this name, using COUNT(*)
        /// &gt; 0. The name is bound without added wildcards, so LIKE compares the whole name. When
        /// excluirId is given, that row is ignored, so editing row 7 without renaming it does not
        /// match itself. Unlike the other methods, it rethrows errors to the caller.
        /// </summary>
        public static bool ExisteNombre(string nombre, long paisId, long? excluirId = null)
        {
            MySqlConnection conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                string sql = "SELECT COUNT(*) FROM par_entidades_pension";
                string where = "WHERE Nombre LIKE @Nombre AND ParPaisId = @Pais ";
                if (excluirId.HasValue) where += "AND Id <> @Id";
                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql + " " + where;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@nombre", nombre ?? "");
                    // The country id is bound as its decimal string, so 15 is sent as "15".
                    cmd.Parameters.AddWithValue("@pais", $"{paisId}");
                    if (excluirId.HasValue) cmd.Parameters.AddWithValue("@Id", excluirId);
                    int result = Convert.ToInt32(cmd.ExecuteScalar());
                    return result > 0;
                }
            }
            catch (Exception) { throw; }
            finally { AccesoBaseDatos.CerrarConexion(conn); }
        }

        /// <summary>
        /// Inserts a new entity for model.Nombre and model.ParPaisId. Estado is not set here and is
        /// left to the table.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            Transaction transaction = new Transaction();
            MySqlConnection connection = new MySqlConnection();
            try
            {
                // The duplicate check runs before any connection is opened. An exception from
                // ExisteNombre lands in this method's catch, and the early return still runs the
                // finally block on the unopened connection object.
                if (ExisteNombre(model.Nombre, model.ParPaisId))
                {
                    transaction.Message = @"El nombre ingresado ya existe.";
                    return transaction;
                }
                connection = AccesoBaseDatos.AbrirConexion();
                string sql = @"INSERT INTO par_entidades_pension (Nombre, ParPaisId, UsuarioId, IpAddress, UserAgent) VALUES (@Nombre, @PaisId, @SesionId, @IpAddress, @UserAgent)";
                using (MySqlCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@Nombre", model.Nombre);
                    command.Parameters.AddWithValue("@PaisId", model.ParPaisId);
                    command.Parameters.AddWithValue("@SesionId", _sesion.Id);
                    command.Parameters.AddWithValue("@IpAddress", _sesion.IpAddress);
                    command.Parameters.AddWithValue("@UserAgent", _sesion.UserAgent);
                    // State becomes Ok only when the insert reports at least one affected row.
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
                AccesoBaseDatos.CerrarConexion(connection);
            }
            return transaction;
        }

        /// <summary>
        /// Loads a single entity by id, with LIMIT 1 capping the result at one row. State is set to
        /// Ok whenever the query runs, so a missing id still yields Ok, with Result being whatever
        /// Utils.AutoMapper returns for an empty reader.
        /// </summary>
        public Transaction Consultar<T>(long id)
        {
            Transaction transaction = new Transaction();
            MySqlConnection connection = new MySqlConnection();
            try
            {
                connection = AccesoBaseDatos.AbrirConexion();
                string sql = @"SELECT Id, Nombre, ParPaisId, Estado FROM par_entidades_pension WHERE Id = @Id LIMIT 1";
                using (MySqlCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@Id", id);
                    T dt;
                    using (MySqlDataReader dr = command.ExecuteReader())
                    {
                        dt = Utils.AutoMapper<T>(dr);
                    }
                    transaction = new Transaction
                    {
                        Result = dt,
                        State = TransactionState.Ok
                    };
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(connection);
            }
            return transaction;
        }

        /// <summary>
        /// Updates name, country and Estado for model.Id and records the session's user, IP and
        /// user agent. The duplicate check passes model.Id so the row does not conflict with
        /// itself.
        /// </summary>
        public Transaction Editar(dynamic model)
        {
            Transaction transaction = new Transaction();
            MySqlConnection connection = new MySqlConnection();
            try
            {
                if (ExisteNombre(model.Nombre, model.ParPaisId, model.Id))
                {
                    transaction.Message = "El nombre ingresado ya existe.";
                    return transaction;
                }

                connection = AccesoBaseDatos.AbrirConexion();
                string sql = "UPDATE par_entidades_pension " +
                             " SET Nombre = @Nombre, ParPaisId = @PaisId, Estado = @Estado," +
                             "UsuarioId = @SesionId, IpAddress = @IpAddress, UserAgent = @UserAgent " +
                             " WHERE Id = @Id";
                using (MySqlCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@Nombre", model.Nombre);
                    command.Parameters.AddWithValue("@PaisId", model.ParPaisId);
                    command.Parameters.AddWithValue("@Estado", model.Estado);
                    command.Parameters.AddWithValue("@Id", model.Id);
                    command.Parameters.AddWithValue("@SesionId", _sesion.Id);
                    command.Parameters.AddWithValue("@IpAddress", _sesion.IpAddress);
                    command.Parameters.AddWithValue("@UserAgent", _sesion.UserAgent);
                    // If no row is affected, for example because the id does not exist, State and
                    // Message keep the values the new Transaction had.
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
                AccesoBaseDatos.CerrarConexion(connection);
            }
            return transaction;
        }

        /// <summary>
        /// Returns only active (estado = 1) entities of one country, ordered by name. The columns
        /// are aliased as value and Text for T to map, and no count or paging is applied.
        /// </summary>
        public Transaction ListarOpcionesPorPais<T>(long paisId)
        {
            Transaction transaction = new Transaction();
            MySqlConnection connection = new MySqlConnection();
            try
            {
                connection = AccesoBaseDatos.AbrirConexion();
                string sql = @"SELECT Id AS value, Nombre AS Text FROM par_entidades_pension WHERE estado = 1 AND ParPaisId = @PaisId ORDER BY Nombre ASC";
                List<T> list = new List<T>();
                using (MySqlCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@PaisId", paisId);
                    using (MySqlDataReader dr = command.ExecuteReader())
                    {
                        list = Utils.AutoMapperList<T>(dr);
                    }
                }
                transaction = new Transaction
                {
                    Result = list,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(connection);
            }
            return transaction;
        }
    }
}
