/*
 * Stores and reads client rate records in ges_clientes_tarifario, each linked to a client and to a
 * rate group. Create and edit first run the private duplicate-name check and return its Failed
 * Transaction unchanged when an active row already uses the name. Results travel back in a
 * Transaction whose State becomes Commited on success. Caught exceptions only copy their text into
 * Message, except in ConsultarTarifaItemPorId, which rethrows them. Writes open their own
 * connection through AccesoBaseDatos and close it in finally, while simple reads go through the
 * ADB helpers.
 */
using System;
using MySql.Data.MySqlClient;
using DAL;
using PPE.Utils;

namespace BL.Gestion
{
    public class ClienteTarifarioBl
    {
        #region EXISTE
        /// <summary>
        /// Counts rows with the same name, client and group among rows with Estado = 1, so inactive
        /// rows never block a name. Any match gives Failed with a message, and zero matches gives
        /// Commited. On an exception State keeps its default and Message holds the error text.
        /// </summary>
        private Transaction ExisteNombreClienteTarifario(string nombre, long? clienteId, long grupoTarifarioId, long? excluirId = null)
        {
            var transaction = new Transaction();
            try
            {
                var sql = "SELECT COUNT(*) FROM ges_clientes_tarifario";
                var where= "WHERE Nombre = @Nombre AND GesClienteId = @ClienteId AND GesClientesGruposTarifariosId = @grupoTarifarioId AND Estado = 1 ";
                // Editing passes the record's own Id here so that saving it with an unchanged name
                // does not count the record as its own duplicate.
                if (excluirId.HasValue)
                {
                    where += "AND Id <> @Id";
                }
                var param = new {Id = excluirId , Nombre = nombre , ClienteId = clienteId , GrupoTarifarioId= grupoTarifarioId};
                var resultado = ADB.Query<int>($"{sql} {where}", param);
              
                if (resultado > 0)
                {
                    transaction.Message = "Ya fue registrado una tarifa con el mismo nombre y grupo tarifario" ;
                    transaction.State = TransactionState.Failed;
                }
                else
                {
                    transaction.State = TransactionState.Commited;
                }
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            return transaction;
        }

        #endregion

        /// <summary>
        /// Returns one page of a client's rates, each joined to its group so the group name can be
        /// shown. RecordsTotal holds the count of rows matching the client and search, taken before
        /// ordering and the limit.
        /// </summary>
        public Transaction Listar<T>(long clienteId, RequestDT request)
        {
         
            var transaction = new Transaction();
            var filter = request.search.value;
            var select = "";
            var orderBy = "";
            var sql = "from ges_clientes_tarifario gct " +
                " JOIN ges_clientes_grupo_tarifario gcgt ON gcgt.id = gct.GesClientesGruposTarifariosId" +
                $" WHERE gct.GesClienteId = @ClienteId ";
            // An empty search adds no condition, so every rate of the client is counted and
            // listed.
            if (!string.IsNullOrEmpty(filter))
            {
                // Both the group name and the rate name are matched against the same @Search
                // value, found anywhere in them.
                sql = $"{sql} {" AND ( gcgt.Nombre LIKE @Search || gct.Nombre LIKE @Search) "} ";
              
            }

             // Both tables have a Nombre column, so the sort names are qualified. For example,
             // "ORDER BY Nombre asc" becomes "ORDER BY gct.Nombre asc", and "GrupoTarifario"
             // becomes "gcgt.Nombre".
             orderBy = request.SqlOrder.Replace("Nombre","gct.Nombre").Replace("GrupoTarifario", "gcgt.Nombre");
             select = $" select gct.id, gcgt.Nombre as GrupoTarifario, gct.Nombre, gct.Tarifa, gct.Estado {sql}{orderBy} {request.SqlLimit}";

            try
            {
                // Wrapping the text in % makes LIKE match it anywhere in the name; "ab" becomes
                // "%ab%".
                var parameters = new {Search = "%" + filter + "%", ClienteId= clienteId };
                // The count reuses the same FROM and WHERE text without ORDER BY or LIMIT, so it
                // counts every matching row rather than just the page.
                var sqlTotalRegisters = $"{"Select count(*) "} {sql}";
                var recordsTotal = ADB.Query<int>(sqlTotalRegisters, parameters);
                var result = ADB.QueryList<T>(select, parameters);
                transaction.State = TransactionState.Commited;
                transaction.Result = result;
                transaction.RecordsTotal = recordsTotal;
            }
            catch (Exception e)
            {

                transaction.Message = e.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Inserts a new rate for the client and group held in the model, after the duplicate check
        /// passes. State becomes Commited only when the insert reports at least one affected row.
        /// </summary>
        public Transaction Crear<T>(long clienteId, dynamic model)
        {
            var transaction = new Transaction();
            // An unopened connection is assigned first so that finally always has an object to
            // close, even on the early return or when opening fails.
            MySqlConnection conexion = new MySqlConnection();
            try
            {
                var existenciaTransaction = ExisteNombreClienteTarifario(model.Nombre, model.ClienteId, model.GrupoTarifarioId);
                if (existenciaTransaction.State == TransactionState.Failed)
                {
                    return existenciaTransaction;
                }

                conexion = AccesoBaseDatos.AbrirConexion();
                var sql = "INSERT INTO ges_clientes_tarifario (Nombre, GesClientesGruposTarifariosId, Tarifa, GesClienteId) VALUES (@Nombre, @GesClientesGruposTarifariosId, @Tarifa, @GesClienteId)";
                using (MySqlCommand cmd = conexion.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Nombre", model.Nombre);
                    cmd.Parameters.AddWithValue("@GesClientesGruposTarifariosId", model.GrupoTarifarioId);
                    cmd.Parameters.AddWithValue("@Tarifa", model.Tarifa);
                    cmd.Parameters.AddWithValue("@GesClienteId", model.ClienteId);
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        transaction.State = TransactionState.Commited;
                        transaction.Message = "Transacción finalizada correctamente.";
                    }
                }
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conexion);
            }
            return transaction;
        }
        /// <summary>
        /// Writes 1 for true or 0 for false into Estado for the given Id. Whatever the reader
        /// yields is mapped into T and returned in a new Commited Transaction.
        /// </summary>
        public Transaction CambiarEstadoClienteTarifarioPorId<T>(long id, bool estado)
        {
            var transaction = new Transaction();
            var conexion = new MySqlConnection();
            try
            {
                conexion = AccesoBaseDatos.AbrirConexion();
                var sql = "UPDATE ges_clientes_tarifario SET Estado = @Estado WHERE Id = @id ";
                using (var cmd = conexion.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id", id);
                    cmd.Parameters.AddWithValue("@Estado", estado ? 1 : 0);
                    T result;
                    using (var reader = cmd.ExecuteReader())
                    {
                        result = Utils.AutoMapper<T>(reader);
                    }

                    transaction = new Transaction()
                    {
                        Result = result,
                        State = TransactionState.Commited,
                        Message = "Transacción finalizada correctamente."
                    };
                }
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conexion);
            }
            return transaction;
        }
        /// <summary>
        /// The aliases rename the group and client columns to GrupoTarifarioId and ClienteId so the
        /// row maps onto model properties of those names.
        /// </summary>
        public Transaction ConsultarClienteTarifarioPorId<T>(long id)
        {
            var transaction = new Transaction();
            try
            {
                var sql = "SELECT Id, Nombre, GesClientesGruposTarifariosId as GrupoTarifarioId, Tarifa, GesClienteId as ClienteId, Estado " +
                          " FROM ges_clientes_tarifario " +
                          " WHERE Id = @Id";
                var param = new {Id = id};
                var result = ADB.Query<T>(sql, param);
                // When no row is found, the Transaction comes back with its default State, no
                // Result and no Message.
                if (result == null)
                {
                    return transaction;
                }
                transaction.Result = result;
                transaction.State = TransactionState.Commited;
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            return transaction;
        }
        /// <summary>
        /// Updates name, rate and group of an existing record. The client and Estado are not
        /// changed. model.Id is passed as the excluded Id so the record is not counted against
        /// itself.
        /// </summary>
        public Transaction Editar(dynamic model)
        {
            var transaction = new Transaction();
            var conexion = new MySqlConnection();
            try
            {
                var existenciaTransaction = ExisteNombreClienteTarifario(model.Nombre , model.ClienteId , model.GrupoTarifarioId , model.Id);
                if (existenciaTransaction.State == TransactionState.Failed)
                {
                    return existenciaTransaction;
                }
                conexion = AccesoBaseDatos.AbrirConexion();
                using (var cmd = conexion.CreateCommand())
                {
                    var sql =
                        "UPDATE ges_clientes_tarifario " +
                        " SET Nombre = @Nombre, " +
                        " Tarifa = @Tarifa, " +
                        " GesClientesGruposTarifariosId = @GesClientesGruposTarifariosId " +
                        " WHERE Id = @id";
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Nombre", model.Nombre);
                    cmd.Parameters.AddWithValue("@Tarifa", model.Tarifa);
                    cmd.Parameters.AddWithValue("@GesClientesGruposTarifariosId", model.GrupoTarifarioId);
                    cmd.Parameters.AddWithValue("@id", model.Id);
                    var resultado = cmd.ExecuteNonQuery();
                    // Zero affected rows, such as an Id with no matching row, leaves State at its
                    // default with no message.
                    if (resultado > 0)
                    {
                        transaction.State = TransactionState.Commited;
                        transaction.Message = "Transacción finalizada correctamente.";
                    }
                }
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conexion);
            }
            return transaction;
        }

        /// <summary>
        /// Static read of one rate value by Id. The Tarifas alias is the field name the mapper
        /// looks up. Exceptions reach the caller, and the connection is still closed in finally.
        /// </summary>
        public static double ConsultarTarifaItemPorId(long id)
        {
            MySqlConnection conexion = new MySqlConnection();
            try
            {
                conexion = AccesoBaseDatos.AbrirConexion();
                var sql = "SELECT Tarifa AS Tarifas " +
                          "  FROM ges_clientes_tarifario " +
                          " WHERE Id = @Id LIMIT 1";
                using (var cmd = conexion.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id", id);
                    double tar;
                    using (var reader = cmd.ExecuteReader())
                    {
                        tar= Utils.AutoMapperField<double>(reader, "Tarifas");
                    }
                    return tar;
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
    }
}
