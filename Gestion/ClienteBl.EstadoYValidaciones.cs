/*
 * Holds the ClienteBl operations that change the Estado of clients and of client–company links,
 * check whether active clients already use a commercial name, legal name or Nit, and list clients
 * or their company links. Each method opens its own connection through AccesoBaseDatos and closes
 * it in a finally block, except ExisteIdentificadorClienteEmpresa, which runs on the connection it
 * is given. The Transaction-returning methods turn any exception into Transaction.Message, while
 * the Existe checks let exceptions reach the caller. The listing methods run a COUNT query first
 * and only run the row query when that count is above zero.
 */
using System;
using System.Collections.Generic;
using DAL;
using PPE.Utils;
using MySql.Data.MySqlClient;

namespace BL.Gestion
{
    public partial class ClienteBl
    {
        /// <summary>
        /// Sets Estado on one ges_clientes row taken from a dynamic model, which must expose Id and
        /// Estado. A missing member throws at run time, is caught, and ends up as the message. The
        /// number of affected rows is ignored, so an Id that matches nothing still returns Ok.
        /// </summary>
        public Transaction CambiarEstado(dynamic model)
        {
            var transaction = new Transaction();
            // Starts as an unopened connection so the finally block always has an object to pass
            // to CerrarConexion, even when AbrirConexion throws.
            MySqlConnection db = new MySqlConnection();

            try
            {
                db = AccesoBaseDatos.AbrirConexion();
                const string sql = "UPDATE ges_clientes SET Estado = @Estado WHERE Id = @Id ";

                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id", model.Id);
                    cmd.Parameters.AddWithValue("@Estado", model.Estado);
                    cmd.ExecuteNonQuery();
                }
                transaction = new Transaction
                {
                    State = TransactionState.Ok,
                    Message = "Transacción finalizada correctamente."
                };
            }
            catch (Exception ex)
            {
                // On failure the result is the default Transaction with only Message set, and
                // State is never set to Ok.
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(db);
            }

            return transaction;
        }


        /// <summary>
        /// Only active rows (Estado = 1) count as taken. When excluirId is given, that row is left
        /// out, so editing a client doesn't clash with its own name. For example, client 7 saving
        /// "Acme" with excluirId 7 returns false unless another active client is also named "Acme".
        /// </summary>
        public static bool ExisteNombreComercial(string nombreComercial, long? excluirId = null)
        {
            var db = new MySqlConnection();
            try
            {
                db = AccesoBaseDatos.AbrirConexion();
                var sql = "SELECT Count(*) FROM ges_clientes WHERE Estado = 1 AND NombreComercial = @NombreComercial";
                // The extra condition and the @Id parameter below are both tied to
                // excluirId.HasValue, so the SQL and its parameters always match.
                sql = excluirId.HasValue ? sql + " AND Id <> @Id" : sql;
                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@NombreComercial", nombreComercial);
                    if (excluirId.HasValue)
                        cmd.Parameters.AddWithValue("@Id", excluirId);
                    // COUNT(*) always returns one row, so ExecuteScalar has a value to parse here.
                    // The result is then reduced to "more than zero".
                    var cantidad = long.Parse(cmd.ExecuteScalar().ToString());
                    return cantidad > 0;
                }
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(db);
            }
        }

        /// <summary>
        /// Same check as ExisteNombreComercial, applied to NombreLegal, with the same Estado = 1
        /// filter and optional self-exclusion. There is no catch, so database errors reach the
        /// caller after the connection is closed.
        /// </summary>
        public static bool ExisteRazonSocial(string NombreLegal, long? excluirId = null)
        {
            var db = new MySqlConnection();
            try
            {
                db = AccesoBaseDatos.AbrirConexion();
                var sql = "SELECT Count(*) FROM ges_clientes WHERE Estado = 1 AND NombreLegal = @NombreLegal";
                sql = excluirId.HasValue ? sql + " AND Id <> @Id" : sql;
                int cantidad = 0;
                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@NombreLegal", NombreLegal);
                    if (excluirId.HasValue)
                        cmd.Parameters.AddWithValue("@Id", excluirId);
                    cantidad = int.Parse(cmd.ExecuteScalar().ToString());
                }
                return cantidad > 0;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(db);
            }
        }

        /// <summary>
        /// Same pattern for Nit: only active clients are counted, and the excluirId row is skipped
        /// when it is given.
        /// </summary>
        public static bool ExisteNit(string Nit, long? excluirId = null)
        {
            var db = new MySqlConnection();
            try
            {
                db = AccesoBaseDatos.AbrirConexion();
                var sql = "SELECT Count(*) FROM ges_clientes WHERE Estado = 1 AND Nit = @Nit";
                sql = excluirId.HasValue ? sql + " AND Id <> @Id" : sql;
                int cantidad = 0;
                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Nit", Nit);
                    if (excluirId.HasValue)
                        cmd.Parameters.AddWithValue("@Id", excluirId);
                    cantidad = int.Parse(cmd.ExecuteScalar().ToString());
                }
                return cantidad > 0;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(db);
            }
        }

        /// <summary>
        /// Counts ges_empresas_clientes rows with this Identificador, regardless of their Estado.
        /// The query runs on the caller's connection, which is not opened or closed here, so the
        /// caller keeps ownership of it.
        /// </summary>
        public static bool ExisteIdentificadorClienteEmpresa(string identificador, MySqlConnection db = null)
        {
            try
            {
                const string sql = "SELECT COUNT(*) FROM ges_empresas_clientes WHERE Identificador = @Identificador ";

                int totalRegistros;

                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Identificador", identificador);

                    totalRegistros = Convert.ToInt32(cmd.ExecuteScalar());
                }

                return totalRegistros > 0;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Returns every active client, ordered by commercial name. The aliases name the columns
        /// Value and Text, and these are the columns handed to Utils.AutoMapperList for T. There is
        /// no paging, and RecordsTotal is not filled in.
        /// </summary>
        public Transaction ListarOpciones<T>()
        {
            var transaction = new Transaction();
            var db = new MySqlConnection();
            try
            {
                db = AccesoBaseDatos.AbrirConexion();
                const string sql = "SELECT Id AS Value, NombreComercial AS Text FROM ges_clientes WHERE Estado = 1 ORDER BY NombreComercial";
                var lst = new List<T>();

                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = sql;
                    using (var data = cmd.ExecuteReader())
                    {
                        lst = Utils.AutoMapperList<T>(data);
                    }
                }
                transaction = new Transaction
                {
                    Result = lst,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(db);
            }

            return transaction;
        }

        /// <summary>
        /// Lists active clients with how many product rows each has. The count query runs first,
        /// and the joined row query is skipped when there are no active clients, so an empty list
        /// comes back with RecordsTotal 0.
        /// </summary>
        public Transaction ListarActivos<T>()
        {
            var transaction = new Transaction();
            var db = new MySqlConnection();
            try
            {
                db = AccesoBaseDatos.AbrirConexion();
                const string selectCount = "SELECT COUNT(*)";
                // Not a constant, because the join is appended to it later. The count query built
                // next uses only the plain FROM.
                string fromSql = "FROM ges_clientes c ";
                const string whereSql = " WHERE Estado = 1 ";
                var sqlCount = selectCount + " " + fromSql + " " + whereSql;

                int totalRegistros;

                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = sqlCount;
                    cmd.Prepare();
                    totalRegistros = Convert.ToInt32(cmd.ExecuteScalar());
                }

                var lst = new List<T>();

                if (totalRegistros > 0)
                {
                    //** JOIN `ges_clientes_productos` (`Cantidad of `Producto`)
                    const string joinCantidadProductos =
                        "LEFT JOIN (SELECT COUNT(1) AS Cantidad, GesClienteId " +
                        "FROM ges_clientes_productos WHERE Estado = 1 AND GesProductosId IS NULL " +
                        "GROUP BY GesClienteId ) p ON p.GesClienteId = c.Id " ;
                    // The subquery counts, for each client, its active ges_clientes_productos rows
                    // whose GesProductosId is NULL. It is a LEFT JOIN, so a client with no such
                    // rows still appears, with CantidadProductos NULL rather than 0. The subquery
                    // exposes only Cantidad and GesClienteId, so the unqualified Estado in
                    // whereSql still refers to c.
                    fromSql += joinCantidadProductos;

                    //** Select
                    const string selectSql = "SELECT c.Id AS Id, c.NombreComercial AS Nombre, p.Cantidad AS CantidadProductos";

                    //***** Order
                    const string orderBySql = "ORDER BY Nombre";

                    // ORDER BY uses the select alias Nombre, which is c.NombreComercial.
                    var sql = selectSql + " " + fromSql + " " + whereSql + " " + orderBySql;

                    using (var cmd = db.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        cmd.Prepare();

                        using (var data = cmd.ExecuteReader())
                        {
                            lst = Utils.AutoMapperList<T>(data);
                        }
                    }
                }
                transaction = new Transaction()
                {
                    Result = lst,
                    RecordsTotal = totalRegistros,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(db);
            }

            return transaction;
        }

        /// <summary>
        /// Pages the companies linked to one client. The first query counts the rows that match the
        /// client and the optional search, and RecordsTotal is set to that filtered count. The
        /// second query fetches one page, using the same WHERE clause and the order and limit text
        /// supplied by request.
        /// </summary>
        public Transaction ListarAsociacionClienteEmpresas<T>(long clienteId, RequestDT request)
        {
            var transaction = new Transaction();
            var db = new MySqlConnection();
            try
            {
                db = AccesoBaseDatos.AbrirConexion();
                const string selectCount = "SELECT COUNT(*)";
                const string fromSql = "FROM ges_empresas_clientes ec INNER JOIN ges_empresas e ON e.Id = ec.GesEmpresaId ";
                string whereSql = " WHERE ec.GesClienteId = @ClienteId ";


                var searchValue = request.search.value;
                // Only null turns the search off. An empty string still adds the filter, and its
                // pattern "%%" matches every row, so the outcome is the same as no search except
                // for the extra condition.
                if (searchValue != null)
                    //** Buscador de campo
                    whereSql += " AND (e.NombreComercial LIKE @Search OR ec.Identificador LIKE @Search)";

                var sqlCount = selectCount + " " + fromSql + " " + whereSql;

                
                int totalRegistros;

                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = sqlCount;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@ClienteId", clienteId);

                    if (searchValue != null)
                        cmd.Parameters.AddWithValue("@Search", "%" + searchValue + "%");

                    totalRegistros = Convert.ToInt32(cmd.ExecuteScalar());
                }

                var lst = new List<T>();

                // With no matching rows, the page query is skipped and Result is an empty list.
                if (totalRegistros > 0)
                {
                    const string selectSql = "SELECT ec.Id AS Id, e.Id as IdEmpresa,e.NombreComercial AS Nombre, ec.Identificador AS Identificador, ec.Estado AS Estado ";
                    var limitSql = request.SqlLimit;
                    var orderSql = request.SqlOrder;

                    // request.SqlOrder and request.SqlLimit are joined into the SQL as text, not
                    // as parameters, so the request must provide them already formed.
                    var sql = selectSql + " " + fromSql + " " + whereSql + " " + orderSql + " " + limitSql;

                    using (var cmd = db.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        cmd.Prepare();

                        // Each command has its own parameter collection, so @ClienteId and @Search
                        // must be added again here for the page query.
                        cmd.Parameters.AddWithValue("@ClienteId", clienteId);

                        if (searchValue != null)
                            cmd.Parameters.AddWithValue("@Search", "%" + searchValue + "%");

                        using (var data = cmd.ExecuteReader())
                        {
                            lst = Utils.AutoMapperList<T>(data);
                        }
                    }
                }
                transaction = new Transaction()
                {
                    Result = lst,
                    RecordsTotal = totalRegistros,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(db);
            }

            return transaction;
        }
        /// <summary>
        /// Same flow as CambiarEstado, applied to a row of ges_empresas_clientes: the Id and Estado
        /// come from the dynamic model, and Ok is returned even when no row matches.
        /// </summary>
        public Transaction CambiarEstadoAsociacionClienteEmpresa(dynamic model)
        {
            var transaction = new Transaction();
            MySqlConnection db = new MySqlConnection();

            try
            {
                db = AccesoBaseDatos.AbrirConexion();
                const string sql = "UPDATE ges_empresas_clientes SET Estado = @Estado WHERE Id = @Id ";

                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id", model.Id);
                    cmd.Parameters.AddWithValue("@Estado", model.Estado);
                    cmd.ExecuteNonQuery();
                }
                transaction = new Transaction
                {
                    State = TransactionState.Ok,
                    Message = "Transacción finalizada correctamente."
                };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(db);
            }

            return transaction;
        }
    }
}
