using System;
using System.Collections.Generic;
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;
namespace BL.Trafico
{
    public class ConsolidadoBl
    {
        //Datos de Usuario
        public Transaction DatosUsuario <T> (long? usuarioId)
        {
            // Returns the user's display name and position, mapped onto T. On any exception the
            // error text is stored in Message and State is not set to Ok here, so callers must
            // check State before reading Result.
            Transaction tr = new Transaction();
            // Starting with an unopened connection means the finally block always has a non-null
            // object to close, even when AbrirConexion throws.
            MySqlConnection conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                T entidad;
                // Both joins to the employee and position tables are LEFT JOINs, so a user with no
                // employee row or no position still returns a row, with a null Cargo. The INNER
                // JOIN to the person table means a user without a person row returns no row at
                // all.
                string strSql =
                    " SELECT concat(per.PrimerNombre, ' ', per.PrimerApellido) as Nombre,carg.Nombre as Cargo " +
                    " FROM ges_usuarios us  " +
                    " INNER JOIN ges_personas per ON us.GesPersonaId = per.Id  " +
                    " LEFT JOIN ges_empleados emp ON us.GesPersonaId = emp.GesPersonaId  " +
                    " LEFT JOIN ges_cargos carg ON emp.GesCargoId = carg.Id " +
                    " WHERE us.Id =@UsuarioId";
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = strSql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    using (var reader = command.ExecuteReader())
                    {
                        entidad = reader.AutoMapper<T>();
                    }
                }
                // A fresh Transaction replaces the one created at the top, so Message stays unset
                // on success.
                tr = new Transaction {Result = entidad, State = TransactionState.Ok};
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            finally
            {
                // Runs on success and on failure, so the connection is released even when the
                // query or the mapping throws.
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return tr;
        }
        //Reporte OTS creadas
        public Transaction ReporteOtCreada <T> (string fechaInicial, string fechaFinal, long usuarioId)
        {
            // Pie data for the executive's work orders created in the range, one slice per Estado.
            // Only Estado 1 is labeled Abierta; every other value is labeled Cerrada.
            Transaction tr = new Transaction();
            MySqlConnection conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                var entidad = new List<T> ();
                // The aliases y and indexLabel are the column names handed to AutoMapperList, so
                // renaming them changes what T receives. Both dates are parsed with the
                // day/month/year pattern, as in dd/mm/yyyy. MySQL's STR_TO_DATE yields NULL for a
                // string that does not match that pattern, and BETWEEN against NULL matches no
                // rows, so a bad date gives an empty list rather than an exception.
                string strSql =
                    " SELECT COUNT(*) AS y, CASE WHEN ot.Estado = 1 THEN 'Abierta' ELSE 'Cerrada' END AS indexLabel " +
                    " FROM tra_ordenes_trabajo ot WHERE ot.GesEjecutivoId = @UsuarioId " +
                    " AND ot.FechaHoraCreacion BETWEEN STR_TO_DATE(@FechaInicio, '%d/%m/%Y') AND"
                    +
                    " (STR_TO_DATE(@FechaFin, '%d/%m/%Y')) GROUP BY  ot.Estado " +
                    " ";
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = strSql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@FechaInicio", fechaInicial);
                    command.Parameters.AddWithValue("@FechaFin", fechaFinal);
                    command.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    using (var reader = command.ExecuteReader())
                    {
                        entidad = reader.AutoMapperList<T>();
                    }
                }
                tr = new Transaction {Result = entidad, State =TransactionState.Ok};
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return tr;
        }

        public Transaction TablaOtsCreadas <T>(string fechaInicial, string fechaFin, long usuarioId,
            RequestDT request)
        {
            // Paged table of the same per-state counts as ReporteOtCreada. It runs a count query
            // first, then a data query, and reports the count as RecordsTotal.
            Transaction tr = new Transaction();
            MySqlConnection conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                string strSqlCantidad = "SELECT COUNT(DISTINCT ot.Estado)";
                string busqueda = "";
                // The count query and the data query share this FROM/WHERE/GROUP BY text, so both
                // always apply the same filters. Every placeholder used here must be bound on both
                // commands.
                string strSqlFrom = " from tra_ordenes_trabajo ot " +
                                    " WHERE ot.GesEjecutivoId = @UsuarioId " +
                                    " AND ot.FechaHoraCreacion BETWEEN STR_TO_DATE(@FechaInicio, '%d/%m/%Y') AND" +
                                    " (STR_TO_DATE(@FechaFin, '%d/%m/%Y')) GROUP BY  ot.Estado " +
                                    " ";
                busqueda = request.search.value;
                string strSql = "SELECT COUNT(*) FROM (" + strSqlCantidad + " " + strSqlFrom + ") AS grupos";
                int cant;
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = strSql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    command.Parameters.AddWithValue("@FechaInicio", fechaInicial);
                    command.Parameters.AddWithValue("@FechaFin", fechaFin);
                    // ExecuteScalar returns null when the query yields no rows, and
                    // Convert.ToInt32(null) is 0. A DBNull value would throw instead.
                    cant = Convert.ToInt32(command.ExecuteScalar());
                }
                var lista = new List<T>();
                // Skips the data query when nothing matches. In that case Result is an empty list
                // and RecordsTotal is 0.
                if (cant > 0)
                {
                    string strSqlSelect = "SELECT COUNT(*) AS Cant, CASE WHEN ot.Estado = 1 THEN 'Abierta' ELSE 'Cerrada' END AS Estado  ";
                    string strSqlLimit = request.SqlLimit;
                    string strSqlOrder = request.SqlOrder;
                    // The order and limit clauses from the request are appended after GROUP BY, so
                    // sorting and paging apply to the grouped rows.
                    string strSqlData = strSqlSelect + " " + strSqlFrom + " " + strSqlOrder + " " + strSqlLimit;
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = strSqlData;
                        command.Prepare();
                        command.Parameters.AddWithValue("@UsuarioId", usuarioId);
                        command.Parameters.AddWithValue("@FechaInicio", fechaInicial);
                        command.Parameters.AddWithValue("@FechaFin", fechaFin);
                        using (var reader = command.ExecuteReader())
                        {
                            lista = reader.AutoMapperList<T>();
                        }
                    }
                }
                // RecordsTotal comes from the count query, not from lista.Count, so it can be
                // larger than the page returned.
                tr = new Transaction {Result = lista, RecordsTotal = cant, State = TransactionState.Ok};
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return tr;
        }
        //Reporte Clientes PIE
        public Transaction ReporteClientePie <T> (string fechaInicial, string fechaFinal, long usuarioId, long estado)
        {
            // Pie data with one slice per client, counting the executive's orders in the range
            // that have the given Estado. Orders whose client id has no matching row in
            // ges_clientes are dropped by the INNER JOIN.
            Transaction tr = new Transaction();
            MySqlConnection conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                var entidad = new List<T> ();
                string strSql = " SELECT COUNT(*) AS y, cli.NombreComercial AS indexLabel from tra_ordenes_trabajo ot" +
                                "  INNER JOIN " +
                                "  ges_clientes cli ON ot.GesClienteId = cli.Id" +
                                "  WHERE ot.GesEjecutivoId = @UsuarioId " +
                                "  AND ot.FechaHoraCreacion BETWEEN STR_TO_DATE(@FechaInicio, '%d/%m/%Y') AND" +
                                "  (STR_TO_DATE(@FechaFin, '%d/%m/%Y')) AND ot.Estado = @Estado " +
                                "  GROUP BY  ot.GesClienteId ";
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = strSql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@FechaInicio", fechaInicial);
                    command.Parameters.AddWithValue("@FechaFin", fechaFinal);
                    command.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    command.Parameters.AddWithValue("@Estado", estado);
                    using (var reader = command.ExecuteReader())
                    {
                        entidad = reader.AutoMapperList<T>();
                    }
                }
                tr = new Transaction {Result = entidad, State = TransactionState.Ok};
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return tr;
        }
        //Reporte Clientes
        public Transaction TablaClientes <T> (string fechaInicial, string fechaFin, long usuarioId, RequestDT request)
        {
            // Paged table of the executive's orders in the range, one row per client.
            Transaction tr = new Transaction();
            MySqlConnection conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                string strSqlCantidad = " SELECT COUNT(1)  ";
                string busqueda = "";
                string strSqlFrom = " FROM tra_ordenes_trabajo ot  " +
                                    " INNER JOIN  " +
                                    " ges_clientes cli ON ot.GesClienteId = cli.Id " +
                                    " WHERE ot.GesEjecutivoId = @UsuarioId " +
                                    "AND ot.FechaHoraCreacion BETWEEN STR_TO_DATE(@FechaInicio, '%d/%m/%Y') AND" +
                                    " (STR_TO_DATE(@FechaFin, '%d/%m/%Y')) " +
                                    " GROUP BY  ot.GesClienteId " +
                                    " ";
                busqueda = request.search.value;
                string strSql = "SELECT COUNT(*) FROM (" + strSqlCantidad + " " + strSqlFrom + ") AS grupos";
                int cant;
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = strSql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    command.Parameters.AddWithValue("@FechaInicio", fechaInicial);
                    command.Parameters.AddWithValue("@FechaFin", fechaFin);
                    cant = Convert.ToInt32(command.ExecuteScalar());
                }
                var lista = new List<T>();
                if (cant > 0)
                {
                    // Each SUM(CASE ...) counts orders per client by state: Estado 1 goes to
                    // Activas and Estado 0 goes to Cerradas. Any other value is counted in neither
                    // column. For example, Estado values 1, 1, 0 and 2 give Activas 2 and Cerradas
                    // 1.
                    string strSqlSelect =
                        "SELECT ot.GesClienteId as ClienteId,SUM(CASE WHEN ot.Estado = 1 then 1 else 0 END ) AS Activas,  " +
                        " SUM(CASE WHEN ot.Estado = 0 then 1 else 0 END) AS Cerradas, cli.NombreComercial AS Cliente ";
                    string strSqlLimit = request.SqlLimit;
                    string strSqlOrder = request.SqlOrder;
                    string strSqlData = strSqlSelect + " " + strSqlFrom + " " + strSqlOrder + " " + strSqlLimit;
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = strSqlData;
                        command.Prepare();
                        command.Parameters.AddWithValue("@UsuarioId", usuarioId);
                        command.Parameters.AddWithValue("@FechaInicio", fechaInicial);
                        command.Parameters.AddWithValue("@FechaFin", fechaFin);
                        using (var reader = command.ExecuteReader())
                        {
                            lista = reader.AutoMapperList<T>();
                        }
                    }
                }
                tr = new Transaction {Result = lista, RecordsTotal = cant, State =TransactionState.Ok};
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return tr;
        }
        //Productos de cliente
        public Transaction ProductosCliente <T>(string fechaInicial, string fechaFinal, long usuarioId, long clienteId)
        {
            // Pie data for one client's products: one slice per product, whose y is the number of
            // the executive's orders for that product.
            Transaction tr = new Transaction();
            MySqlConnection conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                var entidad = new List<T>();
                string strSql =
                    " SELECT COUNT(*) AS y, cli.Nombre AS indexLabel " +
                    " FROM tra_ordenes_trabajo ot" +
                    "  INNER JOIN " +
                    "  ges_clientes_productos cli ON ot.GesClienteProductoId = cli.Id" +
                    "  WHERE ot.GesEjecutivoId = @UsuarioId " +
                    "  AND ot.FechaHoraCreacion BETWEEN STR_TO_DATE(@FechaInicio, '%d/%m/%Y') AND" +
                    "  (STR_TO_DATE(@FechaFin, '%d/%m/%Y')) AND " +
                    "  ot.GesClienteId = @ClienteId " +
                    "  GROUP BY  cli.Id ";
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = strSql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@FechaInicio", fechaInicial);
                    command.Parameters.AddWithValue("@FechaFin", fechaFinal);
                    command.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    command.Parameters.AddWithValue("@ClienteId", clienteId);
                    using (var reader = command.ExecuteReader())
                    {
                        entidad = reader.AutoMapperList<T>();
                    }
                }
                tr = new Transaction {Result = entidad, State = TransactionState.Ok};
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return tr;
        }
        //Reporte Productos
        public Transaction TablaProductos <T>(string fechaInicial, string fechaFin, long usuarioId, long clienteId,
            RequestDT request)
        {
            // Paged table of the given client's products and the executive's orders for that
            // client.
            Transaction tr = new Transaction();
            MySqlConnection conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                string strSqlCantidad = " SELECT COUNT(1)  ";
                string busqueda = "";
                string strSqlFrom = " FROM tra_ordenes_trabajo ot" +
                                    "  INNER JOIN " +
                                    "  ges_clientes_productos cli ON ot.GesClienteId = cli.GesClienteId " +
                                    "  " +
                                    " WHERE ot.GesEjecutivoId = @UsuarioId " +
                                    "AND ot.FechaHoraCreacion BETWEEN STR_TO_DATE(@FechaInicio, '%d/%m/%Y') AND" +
                                    " (STR_TO_DATE(@FechaFin, '%d/%m/%Y'))" +
                                    "  AND ot.GesClienteId=@ClienteId" +
                                    " GROUP BY  ot.GesClienteId " +
                                    " ";
                busqueda = request.search.value;
                string strSql = "SELECT COUNT(*) FROM (" + strSqlCantidad + " " + strSqlFrom + ") AS grupos";
                int cant;
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = strSql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    command.Parameters.AddWithValue("@FechaInicio", fechaInicial);
                    command.Parameters.AddWithValue("@FechaFin", fechaFin);
                    command.Parameters.AddWithValue("@ClienteId", clienteId);
                    cant = Convert.ToInt32(command.ExecuteScalar());
                }
                var lista = new List<T>();
                if (cant > 0)
                {
                    // Tareas is a correlated subquery evaluated against the ot.Id of the grouped
                    // row. COUNT(DISTINCT ot.Id) undoes the repetition of each order across its
                    // client's product rows. For example, 2 orders joined to 3 products form 6
                    // rows, and Cantidad is 2.
                    string strSqlSelect =
                        "SELECT   (SELECT COUNT(*) from tra_tareas ta WHERE ta.TraOrdenTrabajoId = ot.Id)  AS Tareas," +
                        "COUNT(DISTINCT ot.Id) AS Cantidad, cli.Nombre AS Producto, ot.GesClienteId as ClienteId  ";
                    string strSqlLimit = request.SqlLimit;
                    string strSqlOrder = request.SqlOrder;
                    string strSqlData = strSqlSelect + " " + strSqlFrom + " " + strSqlOrder + " " + strSqlLimit;
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = strSqlData;
                        command.Prepare();
                        command.Parameters.AddWithValue("@UsuarioId", usuarioId);
                        command.Parameters.AddWithValue("@FechaInicio", fechaInicial);
                        command.Parameters.AddWithValue("@FechaFin", fechaFin);
                        command.Parameters.AddWithValue("@ClienteId", clienteId);
                        using (var reader = command.ExecuteReader())
                        {
                            lista = reader.AutoMapperList<T>();
                        }
                    }
                }
                tr = new Transaction {Result = lista, RecordsTotal = cant, State = TransactionState.Ok};
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return tr;
        }
        //Reporte Tareas
        public Transaction TablaTareas <T>(string fechaInicial, string fechaFin, long usuarioId, long clienteId,
            RequestDT request)
        {
            // Paged table of one client's tasks, one row per traffic department. The column is
            // aliased Producto so it maps onto the same T shape that the product tables use.
            Transaction tr = new Transaction();
            MySqlConnection conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                string strSqlCantidad = " SELECT COUNT(1)  ";
                string busqueda = "";
                // The INNER JOIN to the tasks table leaves out orders that have no tasks. The
                // INNER JOIN to the department table leaves out tasks whose department id has no
                // matching row.
                string strSqlFrom = " FROM tra_ordenes_trabajo ot" +
                                    "  INNER JOIN " +
                                    " tra_tareas ta ON ot.Id = ta.TraOrdenTrabajoId" +
                                    " INNER JOIN ges_deptos_trafico dept ON ta.GesDeptoId = dept.Id " +
                                    "  " +
                                    " WHERE ot.GesEjecutivoId = @UsuarioId " +
                                    "AND ot.GesClienteId = @ClienteId " +
                                    "AND ot.FechaHoraCreacion BETWEEN STR_TO_DATE(@FechaInicio, '%d/%m/%Y') AND" +
                                    " (STR_TO_DATE(@FechaFin, '%d/%m/%Y')) " +
                                    " GROUP BY  ta.GesDeptoId " +
                                    " ";
                busqueda = request.search.value;
                string strSql = "SELECT COUNT(*) FROM (" + strSqlCantidad + " " + strSqlFrom + ") AS grupos";
                int cant;
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = strSql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    command.Parameters.AddWithValue("@FechaInicio", fechaInicial);
                    command.Parameters.AddWithValue("@FechaFin", fechaFin);
                    command.Parameters.AddWithValue("@ClienteId", clienteId);
                    cant = Convert.ToInt32(command.ExecuteScalar());
                }
                var lista = new List<T>();
                if (cant > 0)
                {
                    string strSqlSelect =
                        "SELECT   (SELECT COUNT(*) from tra_tareas ta WHERE ta.TraOrdenTrabajoId = ot.Id)  AS Tareas," +
                        "COUNT(DISTINCT ot.Id) AS Cantidad, dept.Nombre AS Producto, ot.GesClienteId as ClienteId  ";
                    string strSqlLimit = request.SqlLimit;
                    string strSqlOrder = request.SqlOrder;
                    string strSqlData = strSqlSelect + " " + strSqlFrom + " " + strSqlOrder + " " + strSqlLimit;
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = strSqlData;
                        command.Prepare();
                        command.Parameters.AddWithValue("@UsuarioId", usuarioId);
                        command.Parameters.AddWithValue("@FechaInicio", fechaInicial);
                        command.Parameters.AddWithValue("@FechaFin", fechaFin);
                        command.Parameters.AddWithValue("@ClienteId", clienteId);
                        using (var reader = command.ExecuteReader())
                        {
                            lista = reader.AutoMapperList<T>();
                        }
                    }
                }
                tr = new Transaction {Result = lista, RecordsTotal = cant, State =TransactionState.Ok};
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return tr;
        }
        //Tareas de cliente
        public Transaction TareasCliente <T> (string fechaInicial, string fechaFinal, long usuarioId, long clienteId)
        {
            // Pie data counting one client's task rows that have a department. Grouping is by
            // client id, so all departments fall into one slice, labeled with a department name
            // taken from the group.
            Transaction tr = new Transaction();
            MySqlConnection conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                var entidad = new List<T> ();
                string strSql = " SELECT count(1) AS y , dept.Nombre as indexLabel" +
                                " FROM tra_ordenes_trabajo ot" +
                                "  INNER JOIN " +
                                "  tra_tareas ta ON ot.Id = ta.TraOrdenTrabajoId" +
                                "  INNER JOIN ges_deptos_trafico dept ON ta.GesDeptoId = dept.Id" +
                                " WHERE ot.GesEjecutivoId = @UsuarioId " +
                                "  AND ot.FechaHoraCreacion BETWEEN STR_TO_DATE(@FechaInicio, '%d/%m/%Y') AND" +
                                "  (STR_TO_DATE(@FechaFin, '%d/%m/%Y')) AND " +
                                "  ot.GesClienteId = @ClienteId " +
                                "  GROUP BY  ot.GesClienteId ";
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = strSql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@FechaInicio", fechaInicial);
                    command.Parameters.AddWithValue("@FechaFin", fechaFinal);
                    command.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    command.Parameters.AddWithValue("@ClienteId", clienteId);
                    using (var reader = command.ExecuteReader())
                    {
                        entidad = reader.AutoMapperList<T>();
                    }
                }
                tr = new Transaction {Result = entidad, State = TransactionState.Ok};
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return tr;
        }
        //Reporte Ots 
        public Transaction TablaOts <T>(string fechaInicial, string fechaFin, long usuarioId, long clienteId,
            RequestDT request)
        {
            // Paged table with one row per work order of the given client that has at least one
            // task. The code and reference come from the order, while the task number and id come
            // from a row within the group.
            Transaction tr = new Transaction();
            MySqlConnection conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                string strSqlCantidad = " SELECT COUNT(1)  ";
                string busqueda = "";
                // The joins to the products and tasks tables multiply the rows for each order.
                // GROUP BY ot.Id folds them back to one row per order.
                string strSqlFrom = "  FROM tra_ordenes_trabajo ot" +
                                    "  INNER JOIN " +
                                    "  ges_clientes_productos cli ON ot.GesClienteId = cli.GesClienteId" +
                                    " INNER JOIN tra_tareas ta ON" +
                                    "  ot.Id=ta.TraOrdenTrabajoId " +
                                    "  WHERE ot.GesEjecutivoId = @UsuarioId " +
                                    "AND ot.FechaHoraCreacion BETWEEN STR_TO_DATE(@FechaInicio, '%d/%m/%Y') AND" +
                                    " (STR_TO_DATE(@FechaFin, '%d/%m/%Y')) " +
                                    " AND ot.GesClienteId=@ClienteId" +
                                    " GROUP BY ot.Id ";
                busqueda = request.search.value;
                string strSql = "SELECT COUNT(*) FROM (" + strSqlCantidad + " " + strSqlFrom + ") AS grupos";
                int cant;
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = strSql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    command.Parameters.AddWithValue("@FechaInicio", fechaInicial);
                    command.Parameters.AddWithValue("@FechaFin", fechaFin);
                    command.Parameters.AddWithValue("@ClienteId", clienteId);
                    cant = Convert.ToInt32(command.ExecuteScalar());
                }
                var lista = new List<T>();
                if (cant > 0)
                {
                    string strSqlSelect =
                        "SELECT ot.Codigo as Codigo,ot.Referencia as Referencia, ta.Numero as Numero,ta.Id as TareaId  ";
                    string strSqlLimit = request.SqlLimit;
                    string strSqlOrder = request.SqlOrder;
                    string strSqlData = strSqlSelect + " " + strSqlFrom + " " + strSqlOrder + " " + strSqlLimit;
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = strSqlData;
                        command.Prepare();
                        command.Parameters.AddWithValue("@UsuarioId", usuarioId);
                        command.Parameters.AddWithValue("@FechaInicio", fechaInicial);
                        command.Parameters.AddWithValue("@FechaFin", fechaFin);
                        command.Parameters.AddWithValue("@ClienteId", clienteId);
                        using (var reader = command.ExecuteReader())
                        {
                            lista = reader.AutoMapperList<T>();
                        }
                    }
                }
                tr = new Transaction {Result = lista, RecordsTotal = cant, State =TransactionState.Ok};
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return tr;
        }
        //Gräfico suma Productos
        public Transaction SumatoriaProductosPie <T> (string fechaInicial, string fechaFinal, long usuarioId)
        {
            // Pie data with one slice per client over the executive's orders in the range.
            // COUNT(DISTINCT ot.Id) keeps an order from being counted once per product of its
            // client. The label is a product name taken from the group.
            Transaction tr = new Transaction();
            MySqlConnection conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                var entidad = new List<T> ();
                string strSql =
                    " SELECT COUNT(Distinct ot.Id) AS y, cli.Nombre AS indexLabel " +
                    " FROM tra_ordenes_trabajo ot" +
                    "  INNER JOIN " +
                    "  ges_clientes_productos cli ON ot.GesClienteId = cli.GesClienteId" +
                    "  WHERE ot.GesEjecutivoId = @UsuarioId " +
                    "  AND ot.FechaHoraCreacion BETWEEN STR_TO_DATE(@FechaInicio, '%d/%m/%Y') AND" +
                    "  (STR_TO_DATE(@FechaFin, '%d/%m/%Y')) " +
                    "  GROUP BY  ot.GesClienteId ";
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = strSql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@FechaInicio", fechaInicial);
                    command.Parameters.AddWithValue("@FechaFin", fechaFinal);
                    command.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    using (var reader = command.ExecuteReader())
                    {
                        entidad = reader.AutoMapperList<T>();
                    }
                }
                tr = new Transaction {Result = entidad, State = TransactionState.Ok};
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return tr;
        }
        //Reporte suma Productos
        public Transaction TablaProductosSumatoria <T>(string fechaInicial, string fechaFin, long usuarioId,
            RequestDT request)
        {
            // Same as TablaProductos but across all clients, so it takes no client id and binds no
            // @ClienteId.
            Transaction tr = new Transaction();
            MySqlConnection conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                string strSqlCantidad = " SELECT COUNT(1)  ";
                string busqueda = "";
                string strSqlFrom = " FROM tra_ordenes_trabajo ot" +
                                    "  INNER JOIN " +
                                    "  ges_clientes_productos cli ON ot.GesClienteId = cli.GesClienteId " +
                                    "  " +
                                    " WHERE ot.GesEjecutivoId = @UsuarioId " +
                                    "AND ot.FechaHoraCreacion BETWEEN STR_TO_DATE(@FechaInicio, '%d/%m/%Y') AND" +
                                    " (STR_TO_DATE(@FechaFin, '%d/%m/%Y'))" +
                                    " GROUP BY  ot.GesClienteId " +
                                    " ";
                busqueda = request.search.value;
                string strSql = "SELECT COUNT(*) FROM (" + strSqlCantidad + " " + strSqlFrom + ") AS grupos";
                int cant;
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = strSql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    command.Parameters.AddWithValue("@FechaInicio", fechaInicial);
                    command.Parameters.AddWithValue("@FechaFin", fechaFin);
                    cant = Convert.ToInt32(command.ExecuteScalar());
                }
                var lista = new List<T>();
                if (cant > 0)
                {
                    // The column aliases match the ones in TablaProductos, so a single T type can
                    // map both results.
                    string strSqlSelect =
                        "SELECT   (SELECT COUNT(*) from tra_tareas ta WHERE ta.TraOrdenTrabajoId = ot.Id)  AS Tareas," +
                        "COUNT(DISTINCT ot.Id) AS Cantidad, cli.Nombre AS Producto, ot.GesClienteId as ClienteId  ";
                    string strSqlLimit = request.SqlLimit;
                    string strSqlOrder = request.SqlOrder;
                    string strSqlData = strSqlSelect + " " + strSqlFrom + " " + strSqlOrder + " " + strSqlLimit;
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = strSqlData;
                        command.Prepare();
                        command.Parameters.AddWithValue("@UsuarioId", usuarioId);
                        command.Parameters.AddWithValue("@FechaInicio", fechaInicial);
                        command.Parameters.AddWithValue("@FechaFin", fechaFin);
                        using (var reader = command.ExecuteReader())
                        {
                            lista = reader.AutoMapperList<T>();
                        }
                    }
                }
                tr = new Transaction {Result = lista, RecordsTotal = cant, State =TransactionState.Ok};
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return tr;
        }
        //Sumatoria Tareas
        public Transaction SumatoriaTareasPie <T> (string fechaInicial, string fechaFinal, long usuarioId)
        {
            // Pie data with one slice per traffic department, counting every task row of the
            // executive's orders in the range.
            Transaction tr = new Transaction();
            MySqlConnection conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                var entidad = new List<T> ();
                string strSql = " SELECT count(1) AS y , dept.Nombre as indexLabel" +
                                " FROM tra_ordenes_trabajo ot" +
                                "  INNER JOIN " +
                                "  tra_tareas ta ON ot.Id = ta.TraOrdenTrabajoId" +
                                "  INNER JOIN ges_deptos_trafico dept ON ta.GesDeptoId = dept.Id" +
                                " WHERE ot.GesEjecutivoId = @UsuarioId " +
                                "  AND ot.FechaHoraCreacion BETWEEN STR_TO_DATE(@FechaInicio, '%d/%m/%Y') AND" +
                                "  (STR_TO_DATE(@FechaFin, '%d/%m/%Y')) " +
                                "  GROUP BY  dept.Id ";
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = strSql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@FechaInicio", fechaInicial);
                    command.Parameters.AddWithValue("@FechaFin", fechaFinal);
                    command.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    using (var reader = command.ExecuteReader())
                    {
                        entidad = reader.AutoMapperList<T>();
                    }
                }
                tr = new Transaction {Result = entidad, State = TransactionState.Ok};
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return tr;
        }
        //Reporte suma Clientes
        public Transaction TablaClienteSumatoria <T>(string fechaInicial, string fechaFin, long usuarioId,
            RequestDT request)
        {
            // Paged table with one row per department across all of the executive's clients. The
            // department name is aliased Producto so it maps onto the product-table shape.
            Transaction tr = new Transaction();
            MySqlConnection conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                string strSqlCantidad = " SELECT COUNT(1)  ";
                string busqueda = "";
                string strSqlFrom = " FROM tra_ordenes_trabajo ot" +
                                    "  INNER JOIN " +
                                    " tra_tareas ta ON ot.Id = ta.TraOrdenTrabajoId" +
                                    " INNER JOIN ges_deptos_trafico dept ON ta.GesDeptoId = dept.Id " +
                                    "  " +
                                    " WHERE ot.GesEjecutivoId = @UsuarioId " +
                                    "AND ot.FechaHoraCreacion BETWEEN STR_TO_DATE(@FechaInicio, '%d/%m/%Y') AND" +
                                    " (STR_TO_DATE(@FechaFin, '%d/%m/%Y')) " +
                                    " GROUP BY  ta.GesDeptoId " +
                                    " ";
                busqueda = request.search.value;
                string strSql = "SELECT COUNT(*) FROM (" + strSqlCantidad + " " + strSqlFrom + ") AS grupos";
                int cant;
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = strSql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    command.Parameters.AddWithValue("@FechaInicio", fechaInicial);
                    command.Parameters.AddWithValue("@FechaFin", fechaFin);
                    cant = Convert.ToInt32(command.ExecuteScalar());
                }
                var lista = new List<T>();
                if (cant > 0)
                {
                    string strSqlSelect =
                        "SELECT   (SELECT COUNT(*) from tra_tareas ta WHERE ta.TraOrdenTrabajoId = ot.Id)  AS Tareas," +
                        "COUNT(DISTINCT ot.Id) AS Cantidad, dept.Nombre AS Producto, ot.GesClienteId as ClienteId  ";
                    string strSqlLimit = request.SqlLimit;
                    string strSqlOrder = request.SqlOrder;
                    string strSqlData = strSqlSelect + " " + strSqlFrom + " " + strSqlOrder + " " + strSqlLimit;
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = strSqlData;
                        command.Prepare();
                        command.Parameters.AddWithValue("@UsuarioId", usuarioId);
                        command.Parameters.AddWithValue("@FechaInicio", fechaInicial);
                        command.Parameters.AddWithValue("@FechaFin", fechaFin);
                        using (var reader = command.ExecuteReader())
                        {
                            lista = reader.AutoMapperList<T>();
                        }
                    }
                }
                tr = new Transaction {Result = lista, RecordsTotal = cant, State = TransactionState.Ok};
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return tr;
        }
        //Gräfico suma Presupuesto
        public Transaction PresupuestoPie <T>(string fechaInicial, string fechaFinal, long clienteId, long usuarioId)
        {
            // Task counts per budget state for one client. Note the parameter order: clienteId
            // comes before usuarioId here, unlike the other per-client methods. Tasks without a
            // budget, or whose budget's current version has no state, are dropped by the INNER
            // JOINs.
            Transaction tr = new Transaction();
            MySqlConnection conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                var entidad = new List<T> ();
                // count(ta.Id) counts tasks, not orders, so an order with 3 budgeted tasks adds 3
                // to its state's slice.
                string strSql = " SELECT count(ta.Id) AS y , est.Nombre as indexLabel" +
                                " from tra_ordenes_trabajo ot" +
                                "  INNER JOIN " +
                                "  tra_tareas ta ON ot.Id = ta.TraOrdenTrabajoId" +
                                "  INNER JOIN pro_presupuestos pp ON pp.Id = ta.ProPresupuestoId INNER JOIN pro_presupuestos_versiones pre ON pre.Id = pp.ProPresupuestoVersionId " +
                                "  INNER JOIN gen_estados_presupuestos est ON pre.GenEstadoPresupuestoId = est.Id" +
                                " WHERE ot.GesEjecutivoId = @UsuarioId " +
                                "  AND ot.FechaHoraCreacion BETWEEN STR_TO_DATE(@FechaInicio, '%d/%m/%Y') AND" +
                                "  (STR_TO_DATE(@FechaFin, '%d/%m/%Y')) " +
                                "  AND ot.GesClienteId = @ClienteId " +
                                "  GROUP BY  est.Id ";
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = strSql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@FechaInicio", fechaInicial);
                    command.Parameters.AddWithValue("@FechaFin", fechaFinal);
                    command.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    command.Parameters.AddWithValue("@ClienteId", clienteId);
                    using (var reader = command.ExecuteReader())
                    {
                        entidad = reader.AutoMapperList<T>();
                    }
                }
                tr = new Transaction {Result = entidad, State = TransactionState.Ok};
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return tr;
        }
        //Reporte Presupuesto
        public Transaction TablaPresupuesto <T>(string fechaInicial, string fechaFin, long usuarioId, long clienteId,
            RequestDT request)
        {
            // Paged table per budget state for one client: task count and the summed
            // TotalCostoExterno of the linked budget versions.
            Transaction tr = new Transaction();
            MySqlConnection conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                string strSqlCantidad = " SELECT COUNT(ta.Id)  ";
                string busqueda = "";
                string strSqlFrom = " FROM tra_ordenes_trabajo ot" +
                                    "  INNER JOIN " +
                                    "  tra_tareas ta ON ot.Id = ta.TraOrdenTrabajoId " +
                                    "  INNER JOIN pro_presupuestos pp ON pp.Id = ta.ProPresupuestoId INNER JOIN pro_presupuestos_versiones pre ON pre.Id = pp.ProPresupuestoVersionId " +
                                    "  INNER JOIN gen_estados_presupuestos est ON pre.GenEstadoPresupuestoId = est.Id " +
                                    " WHERE ot.GesEjecutivoId = @UsuarioId " +
                                    "AND ot.FechaHoraCreacion BETWEEN STR_TO_DATE(@FechaInicio, '%d/%m/%Y') AND" +
                                    " (STR_TO_DATE(@FechaFin, '%d/%m/%Y')) " +
                                    " AND ot.GesClienteId = @ClienteId" +
                                    " GROUP BY  est.Id " +
                                    " ";
                busqueda = request.search.value;
                string strSql = "SELECT COUNT(*) FROM (" + strSqlCantidad + " " + strSqlFrom + ") AS grupos";
                int cant;
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = strSql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@FechaInicio", fechaInicial);
                    command.Parameters.AddWithValue("@FechaFin", fechaFin);
                    command.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    command.Parameters.AddWithValue("@ClienteId", clienteId);
                    cant = Convert.ToInt32(command.ExecuteScalar());
                }
                var lista = new List<T>();
                if (cant > 0)
                {
                    // Valor is a SUM over one row per task, so two tasks that share the same
                    // budget version add its TotalCostoExterno twice. A state whose versions all
                    // have a null cost gets a null Valor.
                    string strSqlSelect =
                        "SELECT  est.Nombre AS Estado,count(ta.Id) AS Cantidad, sum(pre.TotalCostoExterno) as Valor   ";
                    string strSqlLimit = request.SqlLimit;
                    string strSqlOrder = request.SqlOrder;
                    string strSqlData = strSqlSelect + " " + strSqlFrom + " " + strSqlOrder + " " + strSqlLimit;
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = strSqlData;
                        command.Prepare();
                        command.Parameters.AddWithValue("@FechaInicio", fechaInicial);
                        command.Parameters.AddWithValue("@FechaFin", fechaFin);
                        command.Parameters.AddWithValue("@UsuarioId", usuarioId);
                        command.Parameters.AddWithValue("@ClienteId", clienteId);

                        using (var reader = command.ExecuteReader())
                        {
                            lista = reader.AutoMapperList<T>();
                        }
                    }
                }
                tr = new Transaction {Result = lista, RecordsTotal = cant, State =TransactionState.Ok};
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return tr;
        }
        //Sumatoria Presupuestp
        public Transaction SumatoriaPresupuesto <T>(string fechaInicial, string fechaFinal, long usuarioId)
        {
            // Pie data of task counts per budget state across all of the executive's clients in
            // the range.
            Transaction tr = new Transaction();
            MySqlConnection conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                var entidad = new List<T> ();
                string strSql = " SELECT count(ta.Id) AS y , est.Nombre as indexLabel" +
                                " from tra_ordenes_trabajo ot" +
                                "  INNER JOIN " +
                                "  tra_tareas ta ON ot.Id = ta.TraOrdenTrabajoId" +
                                "  INNER JOIN pro_presupuestos pp ON pp.Id = ta.ProPresupuestoId INNER JOIN pro_presupuestos_versiones pre ON pre.Id = pp.ProPresupuestoVersionId" +
                                "  INNER JOIN gen_estados_presupuestos est ON pre.GenEstadoPresupuestoId = est.Id" +
                                " WHERE ot.GesEjecutivoId = @UsuarioId " +
                                "  AND ot.FechaHoraCreacion BETWEEN STR_TO_DATE(@FechaInicio, '%d/%m/%Y') AND" +
                                "  (STR_TO_DATE(@FechaFin, '%d/%m/%Y')) " +
                                "  GROUP BY  est.Id ";
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = strSql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@FechaInicio", fechaInicial);
                    command.Parameters.AddWithValue("@FechaFin", fechaFinal);
                    command.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    using (var reader = command.ExecuteReader())
                    {
                        entidad = reader.AutoMapperList<T>();
                    }
                }
                tr = new Transaction {Result = entidad, State = TransactionState.Ok};
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return tr;
        }
        //Reporte suma Presupuesto
        public Transaction TablaPresupuestoTotal <T>(string fechaInicial, string fechaFin, long usuarioId,
            RequestDT request)
        {
            // Same as TablaPresupuesto without the client filter. It binds no @ClienteId, and both
            // commands must bind the same three parameters.
            Transaction tr = new Transaction();
            MySqlConnection conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                string strSqlCantidad = " SELECT COUNT(ta.Id)  ";
                string busqueda = "";
                string strSqlFrom = " FROM tra_ordenes_trabajo ot" +
                                    "  INNER JOIN " +
                                    "  tra_tareas ta ON ot.Id = ta.TraOrdenTrabajoId " +
                                    "  INNER JOIN pro_presupuestos pp ON pp.Id = ta.ProPresupuestoId INNER JOIN pro_presupuestos_versiones pre ON pre.Id = pp.ProPresupuestoVersionId " +
                                    "  INNER JOIN gen_estados_presupuestos est ON pre.GenEstadoPresupuestoId = est.Id " +
                                    " WHERE ot.GesEjecutivoId = @UsuarioId " +
                                    "AND ot.FechaHoraCreacion BETWEEN STR_TO_DATE(@FechaInicio, '%d/%m/%Y') AND" +
                                    " (STR_TO_DATE(@FechaFin, '%d/%m/%Y')) " +
                                    " GROUP BY  est.Id " +
                                    " ";
                busqueda = request.search.value;
                string strSql = "SELECT COUNT(*) FROM (" + strSqlCantidad + " " + strSqlFrom + ") AS grupos";
                int cant;
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = strSql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@FechaInicio", fechaInicial);
                    command.Parameters.AddWithValue("@FechaFin", fechaFin);
                    command.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    cant = Convert.ToInt32(command.ExecuteScalar());
                }
                var lista = new List<T>();
                if (cant > 0)
                {
                    string strSqlSelect =
                        "SELECT  est.Nombre AS Estado,count(ta.Id) AS Cantidad, sum(pre.TotalCostoExterno) as Valor   ";
                    string strSqlLimit = request.SqlLimit;
                    string strSqlOrder = request.SqlOrder;
                    string strSqlData = strSqlSelect + " " + strSqlFrom + " " + strSqlOrder + " " + strSqlLimit;
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = strSqlData;
                        command.Prepare();
                        command.Parameters.AddWithValue("@FechaInicio", fechaInicial);
                        command.Parameters.AddWithValue("@FechaFin", fechaFin);
                        command.Parameters.AddWithValue("@UsuarioId", usuarioId);
                        using (var reader = command.ExecuteReader())
                        {
                            lista = reader.AutoMapperList<T>();
                        }
                    }
                }
                tr = new Transaction {Result = lista, RecordsTotal = cant, State = TransactionState.Ok};
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return tr;
        }
    }
}
