/*
 * Reads and writes rows of the ges_clientes_productos table, joined where needed to ges_clientes,
 * and wraps each outcome in a Utils.Transaction. The paged listings run two commands that share
 * the same FROM, WHERE and parameters: a COUNT(*) that becomes RecordsTotal, then a SELECT that
 * only runs when that count is above zero. Crear and Editar call the static name-check
 * ExisteNombreProducto before writing, and it opens its own connection. Every method opens a
 * connection through Services.AbrirConexion and hands it to Services.CerrarConexion in a finally
 * block. Errors come back as the exception text in Message rather than being thrown, except from
 * the two Existe methods, which rethrow.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using Services = DAL.AccesoBaseDatos;
using Utils = PPE.Utils;

namespace BL.Gestion
{
    public class ClienteProductoBl
    {
        /// <summary>
        /// Chooses the query by which ids are given. For example, (5, 9) filters by client 5 and
        /// row 9, (5, null) lists client 5's rows, and (null, 9) lists without a client filter
        /// because productoId is ignored when clienteId is null.
        /// </summary>
        public Utils.Transaction Listar<T>(Utils.RequestDT request, long? clienteId, long? productoId)
        {
            var tr = new Utils.Transaction();

            try
            {
                if (clienteId != null && productoId != null)
                    tr = ListarPorProducto<T>(request, clienteId.Value, productoId.Value);
                else
                    tr = ListarPorClientes<T>(request, clienteId);
            }
            catch (Exception e)
            {
                // The inner methods catch their own exceptions, so this mostly guards the dispatch
                // itself. State keeps whatever value the Transaction constructor gives it, while
                // Message carries the error text.
                tr.Message = e.Message;
            }

            return tr;
        }

        /// <summary>
        /// Paged and searchable listing for one client, or for all clients when clienteId is null.
        /// Paging and ordering come as ready-made SQL fragments from request.SqlLimit and
        /// request.SqlOrder.
        /// </summary>
        private Utils.Transaction ListarPorClientes<T>(Utils.RequestDT request, long? clienteId)
        {
            var tr = new Utils.Transaction();

            // Placeholder so the finally block has an object to pass to CerrarConexion even if
            // AbrirConexion throws.
            var connection = new MySqlConnection();
            try
            {
                connection = Services.AbrirConexion();

                string sql = "SELECT COUNT(*)";
                string sqlFrom = "FROM ges_clientes_productos gcp INNER JOIN ges_clientes gc ON gc.Id = gcp.GesClienteId ";

                // Filters are appended to this string, and the same string is reused verbatim by
                // the data query below. The count and the page therefore describe the same set of
                // rows.
                string sqlWhere = " ";
                // A null search value adds no LIKE clause, so every row for the client filter is
                // counted.
                var search = request.search.value;

                if (search != null)
                    sqlWhere += " AND ( gcp.Nombre LIKE @Search OR gcp.Fee LIKE @Search OR gc.NombreComercial LIKE @Search)";

                sqlWhere += clienteId != null ? " AND gcp.GesClienteId = @ClienteId " : " ";

                // FROM and WHERE are kept in separate variables so the second query can put a
                // different column list in front of them.
                sql += " " + sqlFrom + " " + sqlWhere;

                int count;

                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();

                    if (search != null)
                        cmd.Parameters.AddWithValue("@Search", "%" + search + "%");

                    if (clienteId != null)
                        cmd.Parameters.AddWithValue("@ClienteId", clienteId.GetValueOrDefault());

                    // Convert.ToInt32 handles the COUNT(*) scalar whatever numeric type the
                    // provider returns for it.
                    count = Convert.ToInt32(cmd.ExecuteScalar());
                }

                var resultado = new List<T>();

                // When nothing matches, the SELECT is skipped and Result stays an empty list with
                // RecordsTotal 0.
                if (count > 0)
                {
                    string sqlSelect = "SELECT gcp.Id, gc.NombreComercial AS Cliente, gcp.Nombre AS Producto, gcp.Fee, gcp.Estado ";
                    string limit = request.SqlLimit;
                    string order = request.SqlOrder;

                    // ORDER BY and LIMIT go only on this query. As a result, RecordsTotal is the
                    // full match count, while Result holds at most one page.
                    string sqlQuery = sqlSelect + " " + sqlFrom + " " + sqlWhere + " " + order + " " + limit;

                    using (var queryCmd = connection.CreateCommand())
                    {
                        queryCmd.CommandText = sqlQuery;
                        queryCmd.Prepare();

                        // The parameters must be added again for this second command, under the
                        // same conditions used to build sqlWhere. Otherwise the placeholders in
                        // the shared WHERE would have no value.
                        if (search != null)
                            queryCmd.Parameters.AddWithValue("@Search", "%" + search + "%");

                        if (clienteId != null)
                            queryCmd.Parameters.AddWithValue("@ClienteId", clienteId.GetValueOrDefault());

                        using (var reader = queryCmd.ExecuteReader())
                        {
                            resultado = Utils.Utils.AutoMapperList<T>(reader);
                        }
                    }
                }

                // A new Transaction replaces tr only on success. The catch block below therefore
                // writes Message onto the original empty instance.
                tr = new Utils.Transaction()
                {
                    Result = resultado,
                    RecordsTotal = count,
                    State = Utils.TransactionState.Ok
                };
            }
            catch (Exception e)
            {
                tr.Message = e.Message;
            }
            finally
            {
                Services.CerrarConexion(connection);
            }

            return tr;
        }

        /// <summary>
        /// Same two-step count-then-page flow as ListarPorClientes, but restricted to one row id
        /// that must also belong to the given client. The count is therefore 0 or 1, plus any
        /// narrowing by the search term.
        /// </summary>
        private Utils.Transaction ListarPorProducto<T>(Utils.RequestDT request, long clienteId, long productoId)
        {
            var tr = new Utils.Transaction();

            var connection = new MySqlConnection();
            try
            {
                connection = Services.AbrirConexion();

                string sql = "SELECT COUNT(*)";
                string sqlFrom = "FROM ges_clientes_productos gcp INNER JOIN ges_clientes gc ON gc.Id = gcp.GesClienteId ";

                // Both ids are mandatory here, so the WHERE clause starts fixed and the search
                // clause is appended to it with AND.
                string sqlWhere = " WHERE gcp.GesClienteId = @ClienteId AND gcp.Id = @ProductoId ";
                var search = request.search.value;

                if (search != null)
                    sqlWhere += " AND ( gcp.Nombre LIKE @Search OR gcp.Fee LIKE @Search OR gc.NombreComercial LIKE @Search)";

                sql += " " + sqlFrom + " " + sqlWhere;

                int count;

                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();

                    // These two parameters are always bound because the WHERE always references
                    // them. Only @Search is conditional.
                    cmd.Parameters.AddWithValue("@ClienteId", clienteId);
                    cmd.Parameters.AddWithValue("@ProductoId", productoId);

                    if (search != null)
                        cmd.Parameters.AddWithValue("@Search", "%" + search + "%");

                    count = Convert.ToInt32(cmd.ExecuteScalar());
                }

                var resultado = new List<T>();

                if (count > 0)
                {
                    string sqlSelect = "SELECT gcp.Id, gc.NombreComercial AS Cliente, gcp.Nombre AS Producto, gcp.Fee, gcp.Estado ";
                    string limit = request.SqlLimit;
                    string order = request.SqlOrder;

                    string sqlQuery = sqlSelect + " " + sqlFrom + " " + sqlWhere + " " + order + " " + limit;

                    using (var queryCmd = connection.CreateCommand())
                    {
                        queryCmd.CommandText = sqlQuery;
                        queryCmd.Prepare();

                        // The bindings repeat the count command's parameters because this query
                        // reuses the same sqlWhere.
                        queryCmd.Parameters.AddWithValue("@ClienteId", clienteId);
                        queryCmd.Parameters.AddWithValue("@ProductoId", productoId);

                        if (search != null)
                            queryCmd.Parameters.AddWithValue("@Search", "%" + search + "%");

                        using (var reader = queryCmd.ExecuteReader())
                        {
                            resultado = Utils.Utils.AutoMapperList<T>(reader);
                        }
                    }
                }

                tr = new Utils.Transaction()
                {
                    Result = resultado,
                    RecordsTotal = count,
                    State = Utils.TransactionState.Ok
                };
            }
            catch (Exception e)
            {
                tr.Message = e.Message;
            }
            finally
            {
                Services.CerrarConexion(connection);
            }

            return tr;
        }

        /// <summary>
        /// Sets the Estado column of one row. The dynamic model must expose Id and Estado; a
        /// missing member fails at runtime binding and is reported through Message.
        /// </summary>
        public Utils.Transaction CambiarEstado(dynamic model)
        {
            var tr = new Utils.Transaction();

            var connection = new MySqlConnection();
            try
            {
                connection = Services.AbrirConexion();

                string sql = "UPDATE ges_clientes_productos SET Estado = @Estado WHERE Id = @Id ";

                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@Id", model.Id);
                    cmd.Parameters.AddWithValue("@Estado", model.Estado);
                    cmd.ExecuteReader();
                }

                // The success message is set regardless of how many rows the UPDATE touched, so an
                // unknown Id still returns Ok.
                tr = new Utils.Transaction()
                {
                    State = Utils.TransactionState.Ok,
                    Message = "Transacción finalizada correctamente."
                };
            }
            catch (Exception e)
            {
                tr.Message = e.Message;
            }
            finally
            {
                Services.CerrarConexion(connection);
            }

            return tr;
        }

        /// <summary>
        /// Returns a client's rows as option pairs sorted by name. Id and Nombre are aliased Value
        /// and Text so the mapper fills members with those names; there is no count step or paging.
        /// </summary>
        public Utils.Transaction ListarOpcionesPorCliente<T>(long clienteId)
        {
            Utils.Transaction tr = new Utils.Transaction();

            var connection = new MySqlConnection();
            try
            {
                connection = Services.AbrirConexion();

                string sql = "SELECT Id as Value, Nombre as Text FROM ges_clientes_productos WHERE GesClienteId = @ClienteId ORDER BY Nombre ASC";

                var resultado = new List<T>();

                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@ClienteId", clienteId);

                    using (var reader = cmd.ExecuteReader())
                    {
                        resultado = Utils.Utils.AutoMapperList<T>(reader);
                    }
                }

                // Both fields are set only after the reader is mapped, so an exception leaves
                // Result unset and State at its constructor value.
                tr.Result = resultado;
                tr.State = Utils.TransactionState.Ok;
            }
            catch (Exception e)
            {
                tr.Message = e.Message;
            }
            finally
            {
                Services.CerrarConexion(connection);
            }

            return tr;
        }

        /// <summary>
        /// Inserts a row for the client after checking that the name is not already used by that
        /// client. The dynamic model must carry Nombre, ClienteId and Fee.
        /// </summary>
        public Utils.Transaction Crear(dynamic model)
        {
            var tr = new Utils.Transaction();

            var connection = new MySqlConnection();
            try
            {
                // pregunta si exite con un Nombre
                model.ProductoId = null;
                // ExisteNombreProducto runs on its own connection and rethrows on failure. Any
                // database error there lands in the catch below with this method's connection
                // still the unopened placeholder.
                if (ExisteNombreProducto(model.Nombre, model.ClienteId))
                {
                    tr.Message = "Ya existe un registro con este Nombre.";
                    // Returning from inside try still runs the finally block, so CerrarConexion
                    // receives the placeholder connection.
                    return tr;
                }

                connection = Services.AbrirConexion();

                string sql = "INSERT INTO ges_clientes_productos (Nombre, GesClienteProductoId, GesClienteId, Fee) VALUES (@Nombre, @ProductoId, @ClienteId, @Fee)";

                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@Nombre", model.Nombre);
                    // model.ProductoId was forced to null above, so GesClienteProductoId is always
                    // inserted as null from this method.
                    cmd.Parameters.AddWithValue("@ProductoId", model.ProductoId);
                    cmd.Parameters.AddWithValue("@ClienteId", model.ClienteId);
                    cmd.Parameters.AddWithValue("@Fee", model.Fee);

                    cmd.ExecuteNonQuery();
                }

                tr.State = Utils.TransactionState.Ok;
                tr.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception e)
            {
                tr.Message = e.Message;
            }
            finally
            {
                Services.CerrarConexion(connection);
            }

            return tr;
        }

        /// <summary>
        /// Counts rows with this exact name for the client. When excluirId is given, that row is
        /// left out, which lets an edit keep its own name. Opening and query errors propagate to
        /// the caller.
        /// </summary>
        public static bool ExisteNombreProducto(string nombre, long ClienteId, long? excluirId = null)
        {
            var conn = new MySqlConnection();
            try
            {
                var sql = "SELECT COUNT(*) FROM ges_clientes_productos";
                // The leading space is supplied when the two strings are joined below, and the
                // optional AND is appended after the trailing space already present.
                var sqlWhere = "WHERE Nombre = @Nombre AND GesClienteId = @ClienteId ";

                if (excluirId != null)
                    sqlWhere += "AND Id <> @Id";

                conn = Services.AbrirConexion();

                int count;

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql + " " + sqlWhere;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@Nombre", nombre);
                    cmd.Parameters.AddWithValue("@ClienteId", ClienteId);

                    if (excluirId != null)
                        cmd.Parameters.AddWithValue("@Id", excluirId);

                    // Parsing the scalar's text gives an int whatever numeric type COUNT(*)
                    // arrives as.
                    count = int.Parse(cmd.ExecuteScalar().ToString());
                }

                return count > 0;
            }
            catch (Exception)
            {
                // Rethrowing preserves the original stack trace; the finally block still closes
                // the connection first.
                throw;
            }
            finally
            {
                Services.CerrarConexion(conn);
            }
        }

        /// <summary>
        /// Same duplicate check as ExisteNombreProducto, scoped further to rows whose
        /// GesClienteProductoId equals productoId. A name may therefore repeat under different
        /// parent rows of the same client.
        /// </summary>
        public static bool ExisteNombreSubProducto(string nombre, long clienteId, long productoId, long? excluirId = null)
        {
            var conn = new MySqlConnection();
            try
            {
                conn = Services.AbrirConexion();
                var sql = "SELECT COUNT(*) FROM ges_clientes_productos";
                var sqlWhere = "WHERE Nombre = @Nombre AND GesClienteId = @ClienteId AND GesClienteProductoId = @ProductoId ";

                if (excluirId != null)
                {
                    sqlWhere += "AND Id <> @Id";
                }

                int count;

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql + " " + sqlWhere;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@Nombre", nombre);
                    cmd.Parameters.AddWithValue("@ClienteId", clienteId);
                    cmd.Parameters.AddWithValue("@ProductoId", productoId);

                    if (excluirId != null)
                        cmd.Parameters.AddWithValue("@Id", excluirId);

                    count = int.Parse(cmd.ExecuteScalar().ToString());
                }

                return count > 0;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                Services.CerrarConexion(conn);
            }
        }

        /// <summary>
        /// Loads one row by id, with its client's id and trade name, and with the name of the row
        /// referenced by GesClienteProductoId as Producto.
        /// </summary>
        public Utils.Transaction Consultar<T>(long id)
        {
            var tr = new Utils.Transaction();
            var conn = new MySqlConnection();
            try
            {
                conn = Services.AbrirConexion();
                // The LEFT self-join keeps rows that have no parent. For those, Producto comes
                // back null, while the INNER JOIN drops rows whose client does not exist.
                string sql = "SELECT gcp.Id AS Id, gc.Id as ClienteId, gcp.Nombre AS Nombre, gcp.Fee AS Fee, gcp2.Nombre AS Producto, gc.NombreComercial AS Cliente FROM ges_clientes_productos gcp INNER JOIN ges_clientes gc ON gc.Id = gcp.GesClienteId LEFT JOIN ges_clientes_productos gcp2 ON gcp2.Id = gcp.GesClienteProductoId " + " WHERE gcp.Id = @Id LIMIT 1";

                T resultado;

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@Id", id);

                    using (var reader = cmd.ExecuteReader())
                    {
                        // AutoMapper<T> builds a single T from the reader. What it yields when no
                        // row matches depends on that helper, and State is still set to Ok.
                        resultado = Utils.Utils.AutoMapper<T>(reader);
                    }
                }

                tr = new Utils.Transaction()
                {
                    Result = resultado,
                    State = Utils.TransactionState.Ok
                };
            }
            catch (Exception e)
            {
                tr.Message = e.Message;
            }
            finally
            {
                Services.CerrarConexion(conn);
            }

            return tr;
        }

        /// <summary>
        /// Updates Nombre and Fee of one row. ClienteId is read from the model only for the
        /// duplicate check and is not written.
        /// </summary>
        public Utils.Transaction Editar(dynamic model)
        {
            var tr = new Utils.Transaction();

            var conn = new MySqlConnection();
            try
            {
                // pregunta si exite con un Nombre excluyendo el Id
                if (ExisteNombreProducto(model.Nombre, model.ClienteId, model.Id))
                {
                    tr.Message = "Existe un registro con este Nombre sobre este Cliente.";
                    return tr;
                }

                conn = Services.AbrirConexion();

                using (var cmd = conn.CreateCommand())
                {
                    var sql = "UPDATE ges_clientes_productos SET Nombre = @Nombre, Fee = @Fee WHERE Id = @Id";
                    cmd.CommandText = sql;

                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@Id", model.Id);
                    cmd.Parameters.AddWithValue("@Nombre", model.Nombre);
                    cmd.Parameters.AddWithValue("@Fee", model.Fee);

                    cmd.ExecuteNonQuery();
                }

                tr.State = Utils.TransactionState.Ok;
                tr.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception e)
            {
                tr.Message = e.Message;
            }
            finally
            {
                Services.CerrarConexion(conn);
            }

            return tr;
        }

        /// <summary>
        /// Lists a client's active rows that have no GesProductosId, each with how many active rows
        /// point to it through GesProductosId.
        /// </summary>
        public Utils.Transaction ListarActivosPorCliente<T>(long clienteId)
        {
            var tr = new Utils.Transaction();

            var connection = new MySqlConnection();
            try
            {
                connection = Services.AbrirConexion();

                string sql = "SELECT COUNT(*)";
                // The derived table groups active child rows by parent id. The LEFT JOIN keeps
                // parents with no children, so their Cantidad is null rather than 0. For example,
                // a parent with two active children gets 2.
                string sqlFrom = "FROM ges_clientes_productos gcp LEFT JOIN ( SELECT COUNT(1) AS Cantidad, GesProductosId FROM ges_clientes_productos WHERE GesProductosId IS NOT NULL AND Estado = 1 GROUP BY GesProductosId ) gsp ON gsp.GesProductosId = gcp.Id ";
                string sqlWhere = " WHERE gcp.Estado = 1 AND gcp.GesProductosId IS NULL AND gcp.GesClienteId = @ClienteId ";

                // The count uses the same FROM and WHERE as the data query, so RecordsTotal equals
                // the number of returned rows here.
                sql += " " + sqlFrom + " " + sqlWhere;

                int count;

                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@ClienteId", clienteId);

                    count = Convert.ToInt32(cmd.ExecuteScalar());
                }

                var resultado = new List<T>();

                if (count > 0)
                {
                    string sqlSelect = "SELECT gcp.Id, gcp.Nombre AS Nombre, gsp.Cantidad AS CantidadSubProductos ";
                    // There is no ORDER BY or LIMIT, so all matching rows come back in whatever
                    // order the database returns them.
                    string sqlQuery = sqlSelect + " " + sqlFrom + " " + sqlWhere;

                    using (var queryCmd = connection.CreateCommand())
                    {
                        queryCmd.CommandText = sqlQuery;
                        queryCmd.Prepare();

                        queryCmd.Parameters.AddWithValue("@ClienteId", clienteId);

                        using (var reader = queryCmd.ExecuteReader())
                        {
                            resultado = Utils.Utils.AutoMapperList<T>(reader);
                        }
                    }
                }

                tr = new Utils.Transaction()
                {
                    Result = resultado,
                    RecordsTotal = count,
                    State = Utils.TransactionState.Ok
                };
            }
            catch (Exception e)
            {
                tr.Message = e.Message;
            }
            finally
            {
                Services.CerrarConexion(connection);
            }

            return tr;
        }

        /// <summary>
        /// Lists the active rows whose GesProductosId equals productoId. It follows the same
        /// count-then-select pattern, with no paging or search.
        /// </summary>
        public Utils.Transaction ListarSubProductosActivosPorProducto<T>(long productoId)
        {
            var tr = new Utils.Transaction();

            var connection = new MySqlConnection();
            try
            {
                connection = Services.AbrirConexion();

                string sql = "SELECT COUNT(*)";
                string sqlFrom = "FROM ges_clientes_productos gcp ";
                string sqlWhere = " WHERE gcp.Estado = 1 AND gcp.GesProductosId = @ProductoId ";

                sql += " " + sqlFrom + " " + sqlWhere;

                int count;

                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();

                    // The parameter name matches the placeholder in sqlWhere, which both commands
                    // share.
                    cmd.Parameters.AddWithValue("@ProductoId", productoId);

                    count = Convert.ToInt32(cmd.ExecuteScalar());
                }

                var resultado = new List<T>();

                // A zero count skips the second query, and an empty list is returned with State
                // Ok.
                if (count > 0)
                {
                    string sqlSelect = "SELECT gcp.Id, gcp.Nombre AS Nombre ";
                    string sqlQuery = sqlSelect + " " + sqlFrom + " " + sqlWhere;

                    using (var queryCmd = connection.CreateCommand())
                    {
                        queryCmd.CommandText = sqlQuery;
                        queryCmd.Prepare();

                        queryCmd.Parameters.AddWithValue("@ProductoId", productoId);

                        using (var reader = queryCmd.ExecuteReader())
                        {
                            resultado = Utils.Utils.AutoMapperList<T>(reader);
                        }
                    }
                }

                tr = new Utils.Transaction()
                {
                    Result = resultado,
                    RecordsTotal = count,
                    State = Utils.TransactionState.Ok
                };
            }
            catch (Exception e)
            {
                tr.Message = e.Message;
            }
            finally
            {
                Services.CerrarConexion(connection);
            }

            return tr;
        }
    }
}
