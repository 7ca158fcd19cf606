/*
 * Manages compensation fund records in table par_cajas_compensacion, each tied to a country
 * through ParPaisId: a paged, searchable listing, a single-record lookup, insert, update and a
 * list of active options for one country. Every instance method opens its own connection through
 * AccesoBaseDatos, runs parameterized MySQL commands and closes the connection in finally. Each
 * reports its outcome through a Transaction whose State becomes Ok only on success and whose
 * Message carries any error text. Crear and Editar first call the static ExisteNombrePorPais to
 * reject a name already used in the same country. They then stamp the row with user id, IP address
 * and user agent taken from the session given to the constructor.
 */
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;
using System;
using System.Collections.Generic;

namespace BL.Parametrizacion
{
    public class CajaCompensacionBl
    {
        /// <summary>
        /// Read dynamically by Crear and Editar, so it must expose Id, IpAddress and UserAgent
        /// before either is called; the members are resolved only at runtime.
        /// </summary>
        private dynamic _sesion;

        /// <summary>
        /// The session is optional because Listar, Consultar and ListarOpcionesPorPais never read
        /// it.
        /// </summary>
        public CajaCompensacionBl(object sesion = null)
        {
            _sesion = sesion;
        }

        /// <summary>
        /// Valicación para validar la existencia del nombre en el pais seleccionada
        /// </summary>
        /// <param name="nombre"></param>
        /// <returns></returns>
        public static bool ExisteNombrePorPais(string nombre, long paisId, long? excluirId = null)
        {
            // Starts as an unopened connection so finally always has a non-null object to pass to
            // CerrarConexion, even if opening fails.
            var cnn = new MySqlConnection();

            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();

                // The name is bound exactly as given, with no wildcards added, so LIKE compares
                // against the whole stored name within the given country.
                var cmd_sql =
                    "SELECT COUNT(*) FROM par_cajas_compensacion WHERE Nombre LIKE @Nombre AND ParPaisId = @PaisId ";


                // When editing, the record's own row is left out of the count. For example, with
                // record 5 named X in country 1, Editar passes excluirId 5, the count is 0 and the
                // update can proceed.
                if (excluirId != null)
                    cmd_sql += "AND Id <> @Id";

                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = cmd_sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Nombre", $"{nombre}");
                    cmd.Parameters.AddWithValue("@PaisId", $"{paisId}");

                    if (excluirId != null)
                        cmd.Parameters.AddWithValue("@Id", excluirId);

                    // COUNT(*) comes back as a 64-bit value; after conversion, any count above
                    // zero means the name is already taken.
                    return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                }
            }
            catch (Exception e)
            {
                // Errors are passed on unchanged; Crear and Editar catch them and turn them into
                // the transaction Message.
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }
        }

        /// <summary>
        /// Consultar entidades
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public Transaction Listar<T>(RequestDT request)
        {
            Transaction transaction = new Transaction();
            var cnn = new MySqlConnection();

            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();

                // The query is built from shared fragments so the count and the data query apply
                // the same FROM, JOIN and WHERE, and recordsTotal agrees with the rows that can be
                // paged.
                var cmdCount =
                    "SELECT COUNT(*)";

                var cmdData =
                    "SELECT pcc.Id AS Id, pcc.Nombre AS Nombre, pp.Nombre AS Pais, " +
                    "CASE pcc.Estado WHEN 1 THEN 'Activo' WHEN 0 THEN 'DesActivo' END AS Estado";

                var cmdBase =
                    "FROM par_cajas_compensacion pcc " +
                    "INNER JOIN  par_paises pp ON pp.Id = pcc.ParPaisId";

                // The always-true condition lets optional filters be appended with AND without
                // checking whether a WHERE already exists.
                string cmdWhere = "WHERE 1 = 1";

                var search = request.search.value;



                // Matches the search text anywhere in either the country name or the fund name.
                if (search != null)
                    cmdWhere += " AND ( pp.Nombre LIKE @Search OR pcc.Nombre LIKE @Search )";


                // For search "ant", this becomes SELECT COUNT(*) FROM par_cajas_compensacion pcc
                // INNER JOIN par_paises pp ... WHERE 1 = 1 AND (...), with @Search bound as
                // "%ant%".
                string cmdSqlCount = $"{cmdCount} {cmdBase} {cmdWhere}";

                int recordsTotal;

                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = cmdSqlCount;
                    cmd.Prepare();
                    // @Search is bound even when the filter is absent; a null search then gives
                    // "%%", which no part of the query uses.
                    cmd.Parameters.AddWithValue("@Search", "%" + search + "%");

                    recordsTotal = Convert.ToInt32(cmd.ExecuteScalar());
                }


                var data = new List<T>();

                // When nothing matches, the data query is skipped and an empty list is returned
                // with total 0.
                if (recordsTotal > 0)
                {
                    // Ejecutar comando SQL                    

                    var limit = request.SqlLimit;
                    var order = request.SqlOrder;

                    // Order and limit arrive from the request as ready SQL text and are appended
                    // after WHERE in that order, because ORDER BY must precede LIMIT.
                    var cmdSql = $"{cmdData} {cmdBase} {cmdWhere} {order} {limit}";

                    using (var cmd = cnn.CreateCommand())
                    {
                        cmd.CommandText = cmdSql;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@Search", "%" + search + "%");

                        using (var resultado = cmd.ExecuteReader())
                        {
                            // Rows reach the mapping into T with column aliases Id, Nombre, Pais
                            // and Estado.
                            data = Utils.AutoMapperList<T>(resultado);
                        }
                    }

                }

                transaction.Result = data;
                transaction.RecordsTotal = recordsTotal;
                transaction.State = TransactionState.Ok;
            }
            catch (Exception e)
            {
                // On failure only Message is set; Result and RecordsTotal keep their defaults.
                transaction.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }

            return transaction;
        }

        public Transaction Crear(dynamic model)
        {
            Transaction transaction = new Transaction();
            MySqlConnection cnn = new MySqlConnection();
            try
            {
                // The duplicate check uses its own connection before this method opens one. On a
                // duplicate, it returns early without State Ok, and finally still closes the
                // unopened connection.
                if (ExisteNombrePorPais(model.Nombre, model.PaisId))
                {
                    transaction.Message = "El Nombre ingresado ya existe.";
                    return transaction;
                }

                cnn = AccesoBaseDatos.AbrirConexion();

                // Estado is not in the column list, so a new row takes the column's default state.
                string cmd_sql = "INSERT INTO par_cajas_compensacion (Nombre, ParPaisId, UsuarioId, IpAddress, UserAgent) " +
                    "VALUES (@Nombre, @PaisId, @SesionId, @IpAddress, @UserAgent)";

                using (MySqlCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = cmd_sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Nombre", model.Nombre);
                    cmd.Parameters.AddWithValue("@PaisId", model.PaisId);
                    // Audit columns record who created the row and from where, using the session
                    // values.
                    cmd.Parameters.AddWithValue("@SesionId", _sesion.Id);
                    cmd.Parameters.AddWithValue("@IpAddress", _sesion.IpAddress);
                    cmd.Parameters.AddWithValue("@UserAgent", _sesion.UserAgent);

                    // Ejecuto Instruccion SQL                   
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        transaction.State = TransactionState.Ok;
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
                AccesoBaseDatos.CerrarConexion(cnn);
            }

            return transaction;
        }

        public Transaction Consultar<T>(long id)
        {
            Transaction transaction = new Transaction();
            var cnn = new MySqlConnection();

            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();

                // ParPaisId is aliased to PaisId, the same name Crear and Editar read from their
                // model.
                string cmd_sql = "SELECT Id, Nombre, ParPaisId AS PaisId, Estado FROM par_cajas_compensacion WHERE Id = @Id LIMIT 1";

                using (MySqlCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = cmd_sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id", id);

                    using (MySqlDataReader resultado = cmd.ExecuteReader())
                    {
                        // State becomes Ok even when no row has this id; Result then holds
                        // whatever the mapping produces from an empty reader.
                        transaction.Result = Utils.AutoMapper<T>(resultado);
                        transaction.State = TransactionState.Ok;
                    }
                }
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }

            return transaction;
        }

        public Transaction Editar(dynamic model)
        {
            Transaction transaction = new Transaction();
            MySqlConnection cnn = new MySqlConnection();
            try
            {
                // Passing model.Id excludes this record itself, so keeping the current name does
                // not count as a duplicate.
                if (ExisteNombrePorPais(model.Nombre, model.PaisId, model.Id))
                {
                    transaction.Message = "El nombre ingresado ya existe.";
                    return transaction;
                }

                cnn = AccesoBaseDatos.AbrirConexion();

                // Unlike Crear, this also sets Estado. The audit columns are overwritten, so the
                // row keeps only the latest editor.
                string cmd_sql = "UPDATE par_cajas_compensacion SET Nombre = @Nombre, ParPaisId = @PaisId, Estado = @Estado," +
                    "UsuarioId = @SesionId, IpAddress = @IpAddress, UserAgent = @UserAgent " +
                    " WHERE Id = @Id";

                using (MySqlCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = cmd_sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Nombre", model.Nombre);
                    cmd.Parameters.AddWithValue("@PaisId", model.PaisId);
                    cmd.Parameters.AddWithValue("@Estado", model.Estado);
                    cmd.Parameters.AddWithValue("@Id", model.Id);
                    cmd.Parameters.AddWithValue("@SesionId", _sesion.Id);
                    cmd.Parameters.AddWithValue("@IpAddress", _sesion.IpAddress);
                    cmd.Parameters.AddWithValue("@UserAgent", _sesion.UserAgent);

                    // Ejecuto Instruccion SQL
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        transaction.State = TransactionState.Ok;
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
                AccesoBaseDatos.CerrarConexion(cnn);
            }

            return transaction;
        }

        /// <summary>
        /// Metodo para listar las opciones activas del pais
        /// retorna id y nombre
        /// </summary>
        /// <returns></returns>
        public Transaction ListarOpcionesPorPais<T>(long paisId)
        {
            Transaction transaction = new Transaction();
            var cnn = new MySqlConnection();
            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();

                // Only active funds (Estado = 1) are returned, aliased as Value and Text for use
                // as selection options.
                var cmdSql =
                    "SELECT Id AS Value, Nombre AS Text FROM par_cajas_compensacion WHERE Estado = 1 AND ParPaisId = @Id";

                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = cmdSql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id", paisId);
                    using (var resultado = cmd.ExecuteReader())
                    {
                        // A country without active funds yields an empty list, still with State
                        // Ok.
                        transaction.Result = Utils.AutoMapperList<T>(resultado);
                        transaction.State = TransactionState.Ok;
                    }
                }
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }
            return transaction;
        }
    }
}
