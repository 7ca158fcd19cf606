/*
 * Reads and writes rows of par_riesgos_profesionales, each tied to a country in par_paises, and
 * reports every outcome through a Transaction whose State becomes Ok only on success and whose
 * Message otherwise carries a text or exception. Each public method opens its own connection
 * through AccesoBaseDatos and closes it in a finally block, so no connection is shared between
 * calls. Crear and Editar first call ExisteNombrePorPais and stop with a message when the name is
 * already taken in that country. Listar and ListarOpcionesPorPais map reader rows into lists of T,
 * and Consultar maps a single row.
 */
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BL.Parametrizacion
{
    public class ARLBl
    {
        /// <summary>
        /// Session object supplying Id, IpAddress and UserAgent for the audit columns written by
        /// Crear and Editar; Listar, Consultar and ListarOpcionesPorPais never read it.
        /// </summary>
        private dynamic _sesion;

        public ARLBl(dynamic sesion = null)
        {
            _sesion = sesion;
        }

        /// <summary>
        /// Runs two queries on one connection: a COUNT with the same FROM and WHERE to fill
        /// RecordsTotal, then, only when that count is above zero, the page itself. With no matches
        /// the second query is skipped and Result is an empty list.
        /// </summary>
        public Transaction Listar<T>(RequestDT request)
        {
            var transaction = new Transaction();
            var cn = new MySqlConnection();
            try
            {
                cn = AccesoBaseDatos.AbrirConexion() as MySqlConnection;
                var sqlCount = "SELECT COUNT(*) ";
                var from = "FROM par_riesgos_profesionales arl INNER JOIN par_paises p ON arl.ParPaisId = p.Id ";
                // WHERE 1 = 1 lets the optional search condition be appended with a leading AND
                // without checking whether a WHERE clause already exists.
                var where = "WHERE 1 = 1";
                var search = request.search.value;

                // The search matches either the ARL name or the country name; for a search of
                // "abc" the parameter becomes "%abc%", a substring match.
                if (search != null)
                {
                    where += " AND ( arl.Nombre LIKE @Search OR p.Nombre LIKE @Search )";
                }

                var CommandTextCount = $"{sqlCount} {from} {where}";
                long recordsTotal;

                using (var comand = cn.CreateCommand())
                {
                    comand.CommandText = CommandTextCount;
                    comand.Prepare();
                    comand.Parameters.AddWithValue("@Search", "%" + search + "%");
                    // The scalar goes through ToString and long.Parse, so the count ends up as a
                    // long whatever numeric type the driver returns.
                    recordsTotal = long.Parse(comand.ExecuteScalar().ToString());
                }

                var response = new List<T>();

                if (recordsTotal > 0)
                {
                    // Estado becomes the label 'Activo' for 1 and 'DesActivo' for any other value;
                    // the aliases Id, Nombre, Pais and Estado are the column names the reader
                    // hands to AutoMapperList.
                    var sql = "SELECT arl.Id AS Id, arl.Nombre AS Nombre, p.Nombre AS Pais, CASE arl.Estado WHEN 1 THEN 'Activo' ELSE 'DesActivo' END AS Estado";
                    var limit = request.SqlLimit;
                    var order = request.SqlOrder;

                    // Order comes before limit, as MySQL requires; both are taken from the request
                    // as ready-made SQL text and inserted unchanged.
                    var CommandText = $"{sql} {from} {where} {order} {limit}";

                    using (var comand = cn.CreateCommand())
                    {
                        comand.CommandText = CommandText;
                        comand.Prepare();
                        comand.Parameters.AddWithValue("@Search", "%" + search + "%");
                        using (var dr = comand.ExecuteReader())
                        {

                            response = Utils.AutoMapperList<T>(dr);
                        }
                    }
                }

                transaction.Result = response;
                transaction.RecordsTotal = recordsTotal;
                // Ok is set only after both queries succeed; on an exception State keeps its
                // default and Message holds ex.Message.
                transaction.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cn);
            }

            return transaction;
        }

        /// <summary>
        /// Counts rows in the given country whose Nombre matches nombre through LIKE, optionally
        /// ignoring the row with excluirId, and returns true when at least one exists. Being
        /// static, it opens its own connection. Exceptions are rethrown after the finally closes
        /// the connection, and Crear and Editar catch them into their Transaction.
        /// </summary>
        public static bool ExisteNombrePorPais(string nombre, long paisId, long? excluirId = null)
        {
            var cn = new MySqlConnection();
            try
            {
                cn = AccesoBaseDatos.AbrirConexion() as MySqlConnection;

                var sqlCount = "SELECT COUNT(*) FROM par_riesgos_profesionales ";
                var wherePais = "WHERE Nombre LIKE @Nombre AND ParPaisId = @PaisId ";

                // Editar passes its own Id here, so saving a record under its current name is not
                // counted as a duplicate.
                if (excluirId.HasValue)
                {
                    wherePais += "AND Id <> @Id";
                }

                using (var comand = cn.CreateCommand())
                {
                    comand.CommandText = sqlCount + " " + wherePais;
                    comand.Prepare();
                    comand.Parameters.AddWithValue("@Nombre", nombre);
                    comand.Parameters.AddWithValue("@PaisId", paisId);
                    if (excluirId.HasValue) comand.Parameters.AddWithValue("@Id", excluirId);

                    // Returning from inside the using still runs the finally, so the connection is
                    // closed on the true path as well.
                    if (Convert.ToInt32(comand.ExecuteScalar()) > 0) return true;
                }
            }
            catch (Exception)
            {

                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cn);
            }
            return false;
        }

        /// <summary>
        /// Inserts a new ARL for model.PaisId after the duplicate check; Estado is not among the
        /// inserted columns. State becomes Ok only when the insert reports at least one affected
        /// row.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            var transaction = new Transaction();
            var cn = new MySqlConnection();
            try
            {
                // This early return happens before any connection is opened; the finally still
                // passes the unopened MySqlConnection created above to CerrarConexion.
                if (ExisteNombrePorPais(model.Nombre, model.PaisId))
                {
                    transaction.Message = "Este Nombre ya existe.";
                    return transaction;
                }

                cn = AccesoBaseDatos.AbrirConexion() as MySqlConnection;
                var sql = "INSERT INTO par_riesgos_profesionales (Nombre, ParPaisId, UsuarioId, IpAddress, UserAgent) VALUES (@Nombre, @PaisId, @SesionId, @IpAddress, @UserAgent)";
                using (var comand = cn.CreateCommand())
                {
                    comand.CommandText = sql;
                    comand.Prepare();
                    comand.Parameters.AddWithValue("@Nombre", model.Nombre);
                    comand.Parameters.AddWithValue("@PaisId", model.PaisId);
                    // The audit columns come from the session, not the model, recording which user
                    // saved the row and from which address and client.
                    comand.Parameters.AddWithValue("@SesionId", _sesion.Id);
                    comand.Parameters.AddWithValue("@IpAddress", _sesion.IpAddress);
                    comand.Parameters.AddWithValue("@UserAgent", _sesion.UserAgent);

                    if (comand.ExecuteNonQuery() > 0)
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
                AccesoBaseDatos.CerrarConexion(cn);
            }

            return transaction;
        }

        /// <summary>
        /// Loads one row by Id into T, exposing ParPaisId under the name PaisId, the same name
        /// Crear and Editar read from their model. On failure Message holds ex.ToString(), the full
        /// exception text with its stack trace, not just ex.Message as in Listar.
        /// </summary>
        public Transaction Consultar<T>(long id)
        {
            var transaction = new Transaction();
            var cn = new MySqlConnection();
            try
            {
                cn = AccesoBaseDatos.AbrirConexion() as MySqlConnection;

                var sql = "SELECT Id, Nombre, ParPaisId  AS PaisId, Estado FROM par_riesgos_profesionales " +
                    " WHERE Id = @Id LIMIT 1";

                using (var comand = cn.CreateCommand())
                {
                    comand.CommandText = sql;
                    comand.Prepare();
                    comand.Parameters.AddWithValue("@Id", id);

                    T response;
                    using (var dr = comand.ExecuteReader())
                    {

                        response = Utils.AutoMapper<T>(dr);
                    }

                    transaction.Result = response;
                    transaction.State = TransactionState.Ok;
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.ToString();
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cn);
            }

            return transaction;
        }

        /// <summary>
        /// Updates the name, country, Estado and audit columns of row model.Id. If no row has that
        /// Id, ExecuteNonQuery returns 0, and State stays at its default with no message set.
        /// </summary>
        public Transaction Editar(dynamic model)
        {
            var transaction = new Transaction();
            var cn = new MySqlConnection();
            try
            {
                // Passing model.Id as the third argument removes this record from the duplicate
                // count, so only other rows in the target country can block the update.
                if (ExisteNombrePorPais(model.Nombre, model.PaisId, model.Id))
                {
                    transaction.Message = "Este Nombre ya existe.";
                    return transaction;
                }

                cn = AccesoBaseDatos.AbrirConexion() as MySqlConnection;

                var sql = "UPDATE par_riesgos_profesionales SET Nombre = @Nombre, ParPaisId = @PaisId, Estado = @Estado, " +
                    "UsuarioId = @SesionId, IpAddress = @IpAddress, UserAgent = @UserAgent WHERE Id = @Id";

                using (var comand = cn.CreateCommand())
                {
                    comand.CommandText = sql;
                    comand.Prepare();
                    comand.Parameters.AddWithValue("@Id", model.Id);
                    comand.Parameters.AddWithValue("@Nombre", model.Nombre);
                    comand.Parameters.AddWithValue("@PaisId", model.PaisId);
                    comand.Parameters.AddWithValue("@Estado", model.Estado);
                    comand.Parameters.AddWithValue("@SesionId", _sesion.Id);
                    comand.Parameters.AddWithValue("@IpAddress", _sesion.IpAddress);
                    comand.Parameters.AddWithValue("@UserAgent", _sesion.UserAgent);

                    if (comand.ExecuteNonQuery() > 0)
                    {
                        transaction.State = TransactionState.Ok;
                        transaction.Message = "Transacción finalizada correctamente.";
                    }
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.ToString();
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cn);
            }

            return transaction;
        }

        /// <summary>
        /// Returns the active ARLs (Estado = 1) of one country as Value/Text pairs sorted by name,
        /// with Id as Value and Nombre as Text.
        /// </summary>
        public Transaction ListarOpcionesPorPais<T>(long paisId)
        {
            var transaction = new Transaction();
            var cn = new MySqlConnection();
            try
            {
                cn = AccesoBaseDatos.AbrirConexion() as MySqlConnection;

                var sql = "SELECT Id as Value, Nombre as Text FROM par_riesgos_profesionales WHERE Estado = 1 AND ParPaisId = @Id ORDER BY Nombre ASC";

                using (var comand = cn.CreateCommand())
                {
                    comand.CommandText = sql;
                    comand.Prepare();
                    comand.Parameters.AddWithValue("@Id", paisId);

                    var response = new List<T>();
                    using (var dr = comand.ExecuteReader())
                    {
                        response = Utils.AutoMapperList<T>(dr);
                    }

                    transaction.Result = response;
                    transaction.State = TransactionState.Ok;
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cn);
            }

            return transaction;
        }
    }
}
