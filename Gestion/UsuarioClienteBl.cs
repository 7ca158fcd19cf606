/*
 * Business operations over user-to-client-product assignments (ges_usuarios_clientes), each
 * running its own SQL and reporting through a Transaction whose State is set to Ok only on success
 * and whose Message carries the exception text on failure. The paged list methods follow the same
 * pattern: a COUNT query with the same FROM and WHERE, then the page SELECT only when the count is
 * above zero. Listar, Crear, Editar and the existence check open and close their own
 * MySqlConnection through AccesoBaseDatos, while the client, product and option lists go through
 * ADB with anonymous parameter objects. The option lists read the user Id from the session passed
 * to the constructor.
 */
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;
using System;
using System.Collections.Generic;

namespace BL.Gestion
{
    public class UsuarioClienteBl
    {
        /// <summary>
        /// Session object given at construction; only the two option-list methods read it, as
        /// _sesion.Id, so they need a session exposing an Id member.
        /// </summary>
        private dynamic _sesion = null;

        public UsuarioClienteBl(object sesion = null)
        {
            _sesion = sesion;
        }

        /// <summary>
        /// Returns one page of assignments, mapped to T, plus the filtered total in RecordsTotal.
        /// Only users with Estado 1 and EsSuperAdmin 0 whose person row is active are included, and
        /// their client and product rows must also be active.
        /// </summary>
        public Transaction Listar<T>(RequestDT request)
        {
            Transaction result = new Transaction();
            // The connection is created here so the finally block can pass it to CerrarConexion
            // even when AbrirConexion throws.
            MySqlConnection mySqlConnection = new MySqlConnection();

            try
            {
                mySqlConnection = AccesoBaseDatos.AbrirConexion();

                var sqlCount = "SELECT COUNT(*) ";
                // The derived table gp combines each user with its person's names and document, so
                // the search and SELECT can reach both the user name and the person fields through
                // one alias.
                var sqlFrom = "FROM ges_usuarios_clientes guc INNER JOIN (SELECT gu.Id, gu.UserName, gp.PrimerNombre, gp.SegundoNombre, gp.PrimerApellido, gp.SegundoApellido, gp.Documento FROM ges_usuarios gu INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId AND gp.Estado = 1 AND gu.EsSuperAdmin = 0 WHERE gu.Estado = 1) gp ON gp.Id = guc.GesUsuarioId INNER JOIN ges_clientes gc on gc.Id = guc.GesClienteId AND gc.Estado = 1 INNER JOIN ges_clientes_productos gcp on gcp.GesClienteId = gc.Id AND guc.GesClienteProductoId = gcp.Id AND gcp.Estado = 1 ";
                // Assignments with Estado 1 or 0 are both listed, so deactivated assignments stay
                // visible and can be switched back through Editar.
                var sqlWhere = $"WHERE (guc.Estado = 1 OR guc.Estado = 0) ";
                var search = request.search.value;
                // With no search value the LIKE block is left out. The @Search parameter is still
                // added below, as "%%", and the query does not use it.
                if (search != null)
                    sqlWhere += $" AND (gp.UserName LIKE @Search OR (gc.NombreLegal LIKE @Search) OR (gc.Nit LIKE @Search) OR (gcp.Nombre LIKE @Search) OR (gp.PrimerNombre LIKE @Search OR gp.SegundoNombre LIKE @Search OR gp.PrimerApellido LIKE @Search OR gp.SegundoApellido LIKE @Search) OR (gp.Documento LIKE @Search)) ";

                var sqlCountAll = sqlCount + " " + sqlFrom + " " + sqlWhere;

                int cantidadTotal;
                List<T> data = new List<T>();

                using (MySqlCommand command = mySqlConnection.CreateCommand())
                {
                    command.CommandText = sqlCountAll;
                    command.Prepare();
                    // The search text is wrapped in % wildcards, so "abc" becomes "%abc%" and
                    // matches anywhere inside any of the listed columns.
                    command.Parameters.AddWithValue("@Search", "%" + search + "%");
                    // The total counts filtered rows, not the whole table, so paging reflects the
                    // current search.
                    cantidadTotal = Convert.ToInt32(command.ExecuteScalar().ToString());
                }

                // When nothing matches, the page query is skipped and Result holds an empty list
                // with RecordsTotal 0.
                if (cantidadTotal > 0)
                {
                    // Estado is returned as text, 'Activado' for 1 and 'Desactivado' otherwise, so
                    // T must receive it as a string.
                    var sqlSelect = "SELECT guc.Id AS Id, gc.NombreLegal AS Cliente, gc.Nit as Nit, gcp.Nombre as Producto, gp.UserName AS UserName, gp.PrimerNombre AS PrimerNombre, gp.SegundoNombre AS SegundoNombre, gp.PrimerApellido AS PrimerApellido, gp.SegundoApellido AS SegundoApellido, gp.Documento AS Documento,CASE guc.Estado WHEN 1 THEN 'Activado' ELSE 'Desactivado' END AS Estado";
                    var sqlLimit = request.SqlLimit;
                    // The sort column "Nombre" has no direct counterpart in this query, so it is
                    // renamed; for example "ORDER BY Nombre ASC" becomes "ORDER BY PrimerNombre
                    // ASC".
                    var sqlOrderBy = request.SqlOrder.Replace("Nombre", "PrimerNombre");

                    var sqlSelectAll = sqlSelect + " " + sqlFrom + " " + sqlWhere + " " + sqlOrderBy + " " + sqlLimit;
                    using (MySqlCommand command = mySqlConnection.CreateCommand())
                    {
                        command.CommandText = sqlSelectAll;
                        command.Prepare();
                        command.Parameters.AddWithValue("@Search", "%" + search + "%");

                        using (var reader = command.ExecuteReader())
                        {
                            // AutoMapperList maps reader columns onto T, so T's members should
                            // match the aliases in sqlSelect.
                            data = reader.AutoMapperList<T>();
                        }
                    }
                }

                result.Result = data;
                result.RecordsTotal = cantidadTotal;
                result.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(mySqlConnection);
            }
            return result;
        }

        /// <summary>
        /// Creates one assignment row per product for the same user and client, all inside one
        /// database transaction. The model must expose UsuarioId, ClienteId and Productos.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            Transaction result = new Transaction();
            MySqlConnection mySqlConnection = new MySqlConnection();

            try
            {
                // The `as` cast yields null when Productos is not a List<long>. The foreach then
                // throws, and the outer catch reports that exception's message.
                List<long> productos = model.Productos as List<long>;

                // Every product is checked before anything is inserted. The first existing
                // combination returns a Transaction with that message and no State set, and no
                // rows are written.
                foreach (var producto in productos)
                {
                    if (ExisteUsuarioClienteProducto(model.UsuarioId, model.ClienteId, producto))
                    {
                        return new Transaction()
                        {
                            Message = "Ya existe una asignación con el mismo usuario, cliente y producto."
                        };
                    }
                }

                mySqlConnection = AccesoBaseDatos.AbrirConexion();
                // The transaction begins only after the duplicate checks, which run on their own
                // separate connections.
                MySqlTransaction dbtran = mySqlConnection.BeginTransaction();

                // Estado is not supplied here, so new rows take the column's default.
                string sqlInsert = "INSERT INTO ges_usuarios_clientes (GesUsuarioId, GesClienteId, GesClienteProductoId) VALUES (@GesUsuarioId, @GesClienteId, @GesClienteProductoId)";

                try
                {
                    foreach (var producto in productos)
                    {
                        using (MySqlCommand command = mySqlConnection.CreateCommand())
                        {
                            command.Transaction = dbtran;
                            command.CommandText = sqlInsert;
                            command.Prepare();
                            command.Parameters.AddWithValue("@GesUsuarioId", model.UsuarioId);
                            command.Parameters.AddWithValue("@GesClienteId", model.ClienteId);
                            command.Parameters.AddWithValue("@GesClienteProductoId", producto);
                            command.ExecuteNonQuery();
                        }
                    }

                    // All inserts become visible together at commit. For example, with three
                    // products, a failure on the third rolls back the first two as well.
                    dbtran.Commit();

                    result.Message = "Transacción finalizada correctamente";
                    result.State = TransactionState.Ok;
                }
                catch (Exception)
                {
                    dbtran.Rollback();
                    // After the rollback the exception is rethrown so the outer catch puts its
                    // message into the result.
                    throw;
                }
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(mySqlConnection);
            }
            return result;
        }

        /// <summary>
        /// Checks whether a row exists for the exact user, client and product trio, whatever its
        /// Estado, so even a deactivated assignment blocks a new insert. Opens and closes its own
        /// connection, and lets any exception reach the caller.
        /// </summary>
        private static bool ExisteUsuarioClienteProducto(long usuarioId, long clienteId, long productoId)
        {
            var mySqlConnection = new MySqlConnection();

            try
            {
                mySqlConnection = AccesoBaseDatos.AbrirConexion();

                var sql = "SELECT COUNT(*) FROM ges_usuarios_clientes WHERE GesUsuarioId = @UsuarioId AND GesClienteId = @ClienteId AND GesClienteProductoId = @ProductoId";

                using (MySqlCommand command = mySqlConnection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@ClienteId", clienteId);
                    command.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    command.Parameters.AddWithValue("@ProductoId", productoId);
                    // ExecuteScalar returns the COUNT, and any value above zero means the
                    // combination is already present.
                    return Convert.ToInt32(command.ExecuteScalar()) > 0;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(mySqlConnection);
            }
        }

        /// <summary>
        /// Sets Estado on one assignment selected by model.Id, which is how assignments are
        /// activated or deactivated.
        /// </summary>
        public Transaction Editar(dynamic model)
        {
            Transaction result = new Transaction();
            MySqlConnection mySqlConnection = new MySqlConnection();

            try
            {
                mySqlConnection = AccesoBaseDatos.AbrirConexion();

                var sql = "UPDATE ges_usuarios_clientes SET Estado = @Estado WHERE Id = @Id";
                using (MySqlCommand command = mySqlConnection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@Id", model.Id);
                    command.Parameters.AddWithValue("@Estado", model.Estado);
                    // State becomes Ok only when a row was affected. An Id that matches nothing
                    // leaves State unset and Message empty.
                    if (command.ExecuteNonQuery() > 0)
                    {
                        result.State = TransactionState.Ok;
                        result.Message = "Transacción finalizada correctamente.";
                    }
                }
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(mySqlConnection);
            }
            return result;
        }
        /// <summary>
        /// Lists, one page at a time, the active clients reachable from the user id through that
        /// user's active companies and the companies' active client links.
        /// </summary>
        public Transaction ListarClientes<T>(long id, RequestDT request)
        {
            Transaction result = new Transaction();

            try
            {
                var sqlCount = "SELECT COUNT(*) ";

                var from = $" FROM ges_usuarios_empresas gue " +
                    $"INNER JOIN ges_empresas ge ON ge.Id = gue.GesEmpresaId AND ge.Estado = 1 " +
                    $"INNER JOIN ges_empresas_clientes gec ON gec.GesEmpresaId = ge.Id AND gec.Estado = 1 " +
                    $"INNER JOIN ges_clientes gc ON gc.Id = gec.GesClienteId AND gc.Estado = 1 ";

                var sqlWhere = $" WHERE gue.Estado = 1 AND gue.GesUsuarioId = @UsuarioId";

                var sqlCountAll = sqlCount + from + sqlWhere;

                int cantidadTotal;
                List<T> data = new List<T>();

                var param = new
                {
                    UsuarioId = id,
                };

                // The count uses the same FROM and WHERE as the page query, bound to the same
                // anonymous parameter object.
                cantidadTotal = ADB.Query<int>(sqlCountAll, param);

                if (cantidadTotal > 0)
                {
                    var select = " select distinct gc.Id, gc.NombreLegal AS Cliente, gc.Nit ";
                    var sqlLimit = request.SqlLimit;
                    // Sort order is fixed by client legal name, so only the limit is taken from
                    // the request.
                    var sqlOrden = $" ORDER BY gc.NombreLegal ASC ";

                    var sqlSelectAll = select + " " + from + " " + sqlWhere + sqlOrden + sqlLimit;
                    data = ADB.QueryList<T>(sqlSelectAll, param);
                }

                // The result is rebuilt here, so on success it holds no Message. On failure, the
                // object created at the start keeps the exception text.
                result = new Transaction()
                {
                    Result = data,
                    RecordsTotal = cantidadTotal,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
            }

            return result;
        }
        public Transaction ListarProductos<T>(long id, RequestDT request)
        {
            Transaction result = new Transaction();

            try
            {
                var sqlCount = "SELECT COUNT(*) ";

                var from = $" FROM ges_clientes_productos gcp  ";

                var sqlWhere = $" WHERE gcp.GesClienteId = @UsuarioId AND gcp.Estado = 1";

                var sqlCountAll = sqlCount + from + sqlWhere;

                int cantidadTotal;
                List<T> data = new List<T>();

                var param = new
                {
                    UsuarioId = id,
                };

                cantidadTotal = ADB.Query<int>(sqlCountAll, param);

                if (cantidadTotal > 0)
                {
                    var select = " select gcp.Id, gcp.Nombre as Producto ";
                    var sqlLimit = request.SqlLimit;
                    // Products are always sorted by name ascending, and the request supplies only
                    // the limit.
                    var sqlOrden = $" ORDER BY gcp.Nombre ASC ";

                    var sqlSelectAll = select + " " + from + " " + sqlWhere + sqlOrden + sqlLimit;
                    data = ADB.QueryList<T>(sqlSelectAll, param);
                }

                result = new Transaction()
                {
                    Result = data,
                    RecordsTotal = cantidadTotal,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
            }

            return result;
        }
        /// <summary>
        /// Builds Value/Text options of active clients that the session user is assigned to through
        /// active assignments, restricted to clients linked to the given company.
        /// </summary>
        public Transaction ListarOpcionesPorEmpresa<T>(long empresaId)
        {
            Transaction result = new Transaction();

            try
            {
                var sql = "SELECT DISTINCT(gc.Id) AS Value,gc.NombreComercial AS Text " +
                    "FROM ges_usuarios_clientes guc " +
                    "INNER JOIN ges_clientes gc ON guc.GesClienteId = gc.Id AND gc.Estado = 1 " +
                    "INNER JOIN ges_empresas_clientes gec ON gec.GesClienteId = gc.Id AND gec.GesEmpresaId = @EmpresaId AND gec.Estado = 1 " +
                    "WHERE guc.GesUsuarioId = @UsuarioId AND guc.Estado = 1 ORDER BY gc.NombreComercial";

                // Reading _sesion.Id throws when no session was given, and that exception ends up
                // in Message.
                var param = new 
                { 
                    EmpresaId = empresaId,
                    UsuarioId = _sesion.Id                
                };

                var list = ADB.QueryList<T>(sql, param);

                result.Result = list;
                result.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Builds Value/Text options of the products assigned to the session user for one client,
        /// limited to clients linked to the given company.
        /// </summary>
        public Transaction ListarOpcionesProductoPorEmpresaYCliente<T>(long empresaId, long clienteId)
        {
            Transaction result = new Transaction();

            try
            {
                var sql = "SELECT DISTINCT(gcp.Id) AS Value,gcp.Nombre AS Text " +
                    "FROM ges_usuarios_clientes guc " +
                    "INNER JOIN ges_clientes gc ON guc.GesClienteId = gc.Id AND gc.Estado = 1 " +
                    "INNER JOIN ges_empresas_clientes gec ON gec.GesClienteId = gc.Id AND gec.GesEmpresaId = @EmpresaId AND gec.Estado = 1 " +
                    "INNER JOIN ges_clientes_productos gcp ON gcp.Id = guc.GesClienteProductoId AND gcp.Estado = 1 AND gcp.GesClienteProductoId IS NULL " +
                    "WHERE guc.GesClienteId = @ClienteId AND guc.GesUsuarioId = @UsuarioId AND guc.Estado = 1 ORDER BY gcp.Nombre";

                var param = new
                {
                    EmpresaId = empresaId,
                    ClienteId = clienteId,
                    UsuarioId = _sesion.Id
                };

                var list = ADB.QueryList<T>(sql, param);

                result.Result = list;
                result.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
            }

            return result;
        }
    }
}
