/*
 * Reads budget purchase-order data from MySQL and returns it wrapped in a Transaction, catching
 * errors and storing their message instead of throwing them. ListarPorProveedor pages one
 * supplier's orders within one budget version. It counts the matches first, then adds to each page
 * row an item count built from two further COUNT queries. ListarPorIdFactura returns one order for
 * invoicing only while it is in the Registrada state and active; otherwise it reports the order's
 * current state name or nothing. ListarImpuestoOrdenCompraFactura turns the text stored in an
 * order's Impuesto column into a typed list.
 */
using System;
using System.Collections.Generic;
using DAL;
using PPE.Utils;
using MySql.Data.MySqlClient;


namespace BL.Produccion
{
    public partial class PresupuestoOrdenCompraBl
    {
        /// <summary>
        /// Returns one page of purchase orders for supplier id in budget version versionId, with
        /// RecordsTotal holding the full match count. T must expose OrdenCompraId and a settable
        /// CantidadItem, because both are reached through dynamic after mapping; if either member
        /// is missing, the call fails at run time and ends in the catch.
        /// </summary>
        public Transaction ListarPorProveedor<T, TP>(long id, long versionId, RequestDT request)
        {
            Transaction _transaction = new Transaction();
            MySqlConnection manager = new MySqlConnection();
            try
            {
                manager = AccesoBaseDatos.AbrirConexion();
                var query = @"SELECT COUNT(*)";
                // FROM and WHERE are kept as separate strings so the count query and the page
                // query share the same joins and filters. The inner joins drop any order whose
                // supplier, user or person row is missing, from both the total and the page.
                string FROM = @"FROM pro_presupuestos_ordenes_compras ppoc
                            INNER JOIN ges_proveedores gp ON gp.Id = ppoc.GesProveedorId
                            INNER JOIN ges_usuarios gu ON gu.Id = ppoc.GesUsuarioId 
                            INNER JOIN ges_personas gpe ON gpe.Id = gu.GesPersonaId ";
                string WHERE = @"WHERE ppoc.ProPresupuestoVersionId = @VersionId AND ppoc.GesProveedorId = @ProveedorId ";

                #region Mas Filtros

                string search = request.search.value;

                // Only a null search skips the filter; any other value, an empty one included,
                // adds the LIKE condition on the supplier's trade name.
                if (search != null)
                {
                    WHERE += " AND ( gp.NombreComercial LIKE @search )";
                }

                string sqlCount = query + " " + FROM + " " + WHERE + " ";

                #endregion

                AccesoBaseDatos.CerrarConexion(manager);
                manager = AccesoBaseDatos.AbrirConexion();

                long cantidadTotalRegistros;

                using (MySqlCommand cmd = manager.CreateCommand())
                {
                    cmd.CommandText = sqlCount;
                    cmd.Prepare();
                    // The search is wrapped in wildcards, so "abc" matches any name containing
                    // abc. It is bound even when the WHERE has no @search, in which case it goes
                    // unused.
                    cmd.Parameters.AddWithValue("@search", "%" + search + "%");
                    cmd.Parameters.AddWithValue("@ProveedorId", id);
                    cmd.Parameters.AddWithValue("@VersionId", versionId);
                    // The scalar is parsed through its string form into a long.
                    cantidadTotalRegistros = long.Parse(cmd.ExecuteScalar().ToString());
                }

                List<T> data = new List<T>();

                // With zero matches the page query and the per-row counts are skipped, leaving an
                // empty list and RecordsTotal 0.
                if (cantidadTotalRegistros > 0)
                {
                    var sqlData = @"SELECT ppoc.Id AS OrdenCompraId, gp.NombreComercial AS Proveedor, 
                            DATE_FORMAT(ppoc.FechaHoraCreacion, '%d/%m/%Y') AS FechaCreacion, DATE_FORMAT(ppoc.FechaHoraCreacion, '%r') AS HoraCreacion,
                            CONCAT(ifnull(gpe.PrimerNombre,''), ' ', ifnull(gpe.SegundoNombre,''), ' ', ifnull(gpe.PrimerApellido,''), ' ', ifnull(gpe.SegundoApellido,'')) AS UsuarioCreador ";
                    var pageSize = request.length;
                    var skip = request.start;
                    // request.length and request.start become LIMIT and OFFSET; for example,
                    // length 10 and start 20 give LIMIT 10 OFFSET 20, which is rows 21 to 30.
                    var subSqlPage = string.Format("LIMIT {0} OFFSET {1}", pageSize, skip);
                    // Ordering by Id keeps pages stable across requests, so rows are neither
                    // repeated nor skipped between offsets.
                    string ORDER = "ORDER BY ppoc.Id ASC";

                    string sqlDatas = sqlData + " " + FROM + " " + WHERE + " " + ORDER + " " + subSqlPage + " ";
                    using (MySqlCommand cmd = manager.CreateCommand())
                    {
                        cmd.CommandText = sqlDatas;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@search", "%" + search + "%");
                        cmd.Parameters.AddWithValue("@ProveedorId", (long)id);
                        cmd.Parameters.AddWithValue("@VersionId", versionId);

                        using (MySqlDataReader rd = cmd.ExecuteReader())
                        {
                            data = Utils.AutoMapperList<T>(rd);
                        }
                    }
                }

                // Each mapped row runs two more queries on the same open connection, so a page of
                // n rows adds 2n statements.
                foreach (T item in data)
                {
                    var dato = (dynamic)item;

                    // Only top-level items are counted here, meaning rows whose
                    // ProPresupuestoItemId is null.
                    var queryOneCount = @"SELECT COUNT(*) AS Items FROM pro_presupuestos_items WHERE ProPresupuestoOrdenCompraId = @OrdenCompraId AND ProPresupuestoItemId IS NULL ";
                    long presupuestoItems;
                    using (MySqlCommand cmd = manager.CreateCommand())
                    {
                        cmd.CommandText = queryOneCount;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@OrdenCompraId", dato.OrdenCompraId);
                        using (MySqlDataReader rd = cmd.ExecuteReader())
                        {
                            presupuestoItems = Utils.AutoMapperField<long>(rd, "Items");
                        }
                    }

                    var queryTwoCount = @"SELECT COUNT(*) AS Asociados FROM pro_presupuestos_asociados WHERE ProPresupuestoOrdenCompraId = @OrdenCompraId ";
                    long presupuestoAsociados;
                    using (MySqlCommand cmd = manager.CreateCommand())
                    {
                        cmd.CommandText = queryTwoCount;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@OrdenCompraId", dato.OrdenCompraId);
                        using (MySqlDataReader rd = cmd.ExecuteReader())
                        {
                            presupuestoAsociados = Utils.AutoMapperField<long>(rd, "Asociados");
                        }
                    }

                    // For an order with 3 top-level items and 2 associated budgets, CantidadItem
                    // becomes 5.
                    dato.CantidadItem = presupuestoItems + presupuestoAsociados;
                }

                _transaction = new Transaction
                {
                    Result = data,
                    RecordsTotal = cantidadTotalRegistros,
                    State = TransactionState.Ok
                };
            }
            catch (Exception e)
            {
                // On failure, the Transaction created at the start only gains the error message;
                // Result and RecordsTotal stay unset.
                _transaction.Message = e.Message;
            }
            finally
            {
                // Runs on both success and failure and closes whichever connection manager
                // currently holds.
                AccesoBaseDatos.CerrarConexion(manager);
            }
            return _transaction;
        }

        /// <summary>
        /// Loads one purchase order for invoicing. State is Ok on all three outcomes, so callers
        /// tell them apart by Result: a T when the order is registered and active, its state name
        /// as a string when it exists but fails that filter, or null when no order has that id.
        /// </summary>
        public Transaction ListarPorIdFactura<T>(long OrdenCompraId)
        {
            Transaction _transaction = new Transaction();
            try
            {
                // GetHashCode turns the Registrada enum value into the number compared with
                // GenPresupuestoOrdenCompraEstadoId.
                int EstadoOrdenCompra = EstadoPresupuestoOrdenCompra.Registrada.GetHashCode();

                var query = @"SELECT ge.NombreComercial AS Empresa,
                            gc.NombreComercial AS Cliente, tot.Codigo AS OrdenTrabajo, tot.Descripcion AS DescripcionOrdenTrabajo, 
                            tot.Referencia, pp.Id AS NumeroPresupuesto, ppv.VersionExterna AS NumeroPresupuestoCliente, DATE_FORMAT(ppoc.FechaRadicacion, '%d/%m/%Y') AS FechaRadicacion, 
                            ppoc.id AS NumeroOrdenCompra, gp.NombreComercial AS Proveedor, gp.Nit AS NitProveedor, 
                            gp.Telefono AS TelefonoProveedor, ppoc.Subtotal AS Subtotal, ppoc.TotalImpuestos AS Impuesto, 
                            ppoc.Total, ppoc.TotalVolumen AS Volumen
                            FROM pro_presupuestos_ordenes_compras ppoc
                            INNER JOIN pro_presupuestos pp ON pp.Id = ppoc.ProPresupuestoId
                            INNER JOIN ges_empresas ge ON ge.Id = pp.GesEmpresaId
                            INNER JOIN ges_clientes gc ON gc.Id = pp.GesClienteId
                            INNER JOIN tra_ordenes_trabajo tot ON tot.Id = pp.TraOrdenTrabajoId
                            INNER JOIN pro_presupuestos_versiones ppv ON ppv.Id = ppoc.ProPresupuestoVersionId
                            INNER JOIN ges_proveedores gp ON gp.Id = ppoc.GesProveedorId
                            INNER JOIN gen_presupuestos_ordenes_compra_estados estorden ON estorden.id = ppoc.GenPresupuestoOrdenCompraEstadoId";
                // Both the state and Estado = 1 must hold; an order that fails either gives a null
                // T and falls through to the checks below.
                string where = " WHERE ppoc.Id = @Id AND ppoc.GenPresupuestoOrdenCompraEstadoId = @EstadoOrdenCompra AND ppoc.Estado = 1  ";

                var sql = query + " " + where + " ";
                var data = new
                {
                    Id = OrdenCompraId,
                    EstadoOrdenCompra
                };
                T OrdenCompra = ADB.Query<T>(sql, data);

                if (OrdenCompra == null)
                {
                    var queryOne = "SELECT COUNT(*) FROM pro_presupuestos_ordenes_compras ppoc  WHERE ppoc.Id = @Id";
                    var dataOne = new
                    {
                        Id = OrdenCompraId
                    };
                    var exists = ADB.Query<int>(queryOne, dataOne);
                    // Reaching this branch means the order exists but was filtered out. An order
                    // already in Registrada with Estado other than 1 also lands here, so the
                    // returned name can be Registrada itself.
                    if (exists > 0)
                    {
                        var queryEstado = "SELECT estados.Nombre FROM pro_presupuestos_ordenes_compras ppoc INNER JOIN gen_presupuestos_ordenes_compra_estados estados ON estados.id = ppoc.GenPresupuestoOrdenCompraEstadoId  WHERE ppoc.Id = @Id";
                        var dataEstado = new
                        {
                            Id = OrdenCompraId
                        };
                        var EstadoProveedor = ADB.Query<string>(queryEstado, dataEstado);
                        _transaction.Result = EstadoProveedor;
                    }
                    else
                    {
                        // A null Result with State Ok is how a nonexistent order id is reported.
                        _transaction.Result = null;
                    }
                }
                else
                {
                    _transaction.Result = OrdenCompra;
                }
                _transaction.State = TransactionState.Ok;
                _transaction.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception e)
            {
                _transaction.Message = e.Message;
            }

            return _transaction;
        }

        /// <summary>
        /// Reads the Impuesto text of order id and returns it, deserialized into a List&lt;T&gt;,
        /// as Result.
        /// </summary>
        public Transaction ListarImpuestoOrdenCompraFactura<T>(long id)
        {
            Transaction _transaction = new Transaction();
            MySqlConnection manager = new MySqlConnection();
            try
            {
                manager = AccesoBaseDatos.AbrirConexion();

                // Only the Impuesto column is read; the order's state and Estado flag are not
                // checked here.
                string sqlData = @"SELECT Impuesto FROM pro_presupuestos_ordenes_compras WHERE Id = @OrdenCompraId ";
                string OrdenCompra;
                using (MySqlCommand cmd = manager.CreateCommand())
                {
                    cmd.CommandText = sqlData;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@OrdenCompraId", id);
                    using (MySqlDataReader rd = cmd.ExecuteReader())
                    {
                        OrdenCompra = Utils.AutoMapperField<string>(rd, "Impuesto");
                    }
                }

                // Any exception from reading or deserializing ends in the catch, where only the
                // message is set and the connection is still closed in finally.
                List<T> listOrdenCompra = Utils.DeserializeJsonToList<T>(OrdenCompra);

                _transaction = new Transaction
                {
                    Result = listOrdenCompra,
                    State = TransactionState.Ok
                };
            }
            catch (Exception e)
            {
                _transaction.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(manager);
            }
            return _transaction;
        }
    }
}
