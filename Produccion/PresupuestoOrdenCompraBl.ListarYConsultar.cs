/*
 * Reads the purchase orders of a budget from MySQL and wraps each outcome in a Transaction. State
 * is set to Ok only when the queries finish, and on an exception only Message is filled in.
 * Single-order reads go through ADB.Query and filter by Id and Estado = 1. Listar first counts the
 * matching rows and only then fetches one page, reusing the same FROM and WHERE text so the page
 * comes from the counted set. ListarPorId instead opens its own connection, counts, pages, and
 * then attaches item and associated lines to each order through dynamic properties, closing the
 * connection in finally.
 */
using DAL;
using PPE.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using MySql.Data.MySqlClient;
using System.Dynamic;

namespace BL.Produccion
{
    public partial class PresupuestoOrdenCompraBl
    {
        /// <summary>
        /// Returns the money and volume fields of one active order, with the columns aliased as
        /// OrdenCompra, ValorDocumento, ImpuestoDocumento, ValorTotalDocumento and Volumen for the
        /// caller's type T.
        /// </summary>
        public Transaction ConsultarValorDocumento<T>(long odenCompraId)
        {
            // Created before the try so the catch has an object to write Message into; on success
            // it is replaced by a new Transaction rather than filled in.
            Transaction trans = new Transaction();
            try
            {
                string str =
                    @"SELECT Id AS OrdenCompra, Subtotal AS ValorDocumento, TotalImpuestos AS ImpuestoDocumento, Total AS ValorTotalDocumento, TotalVolumen as Volumen ";
                string from =
                    @"FROM pro_presupuestos_ordenes_compras ";
                string where =
                    @"WHERE Estado = 1 AND Id = @OdenCompraId ";
                // The pieces are joined with spaces, and each already ends in a space, so the
                // clauses never run together.
                string sql = $"{str} {from} {where} ";
                // The anonymous object's property name OdenCompraId is what binds to the
                // @OdenCompraId placeholder, so the two must be renamed together.
                T item = ADB.Query<T>(sql, new { OdenCompraId = odenCompraId });
                trans = new Transaction { Result = item, State = TransactionState.Ok };
            }
            catch (Exception e)
            {
                // On failure Result is left unset and State keeps whatever a freshly created
                // Transaction holds.
                trans.Message = e.Message;
            }

            return trans;
        }


        /// <summary>
        /// Server-side paging for a table request: counts the orders of the budget that match the
        /// search box, then reads one page of them using the order and limit text carried by the
        /// request.
        /// </summary>
        public Transaction Listar<T>(long presupuestoId, RequestDT request)
        {
            Transaction trans = new Transaction();
            try
            {
                string str =
                    @"SELECT COUNT(ppoc.Id) AS Total ";
                // Shared by the count and the page query; because every join is INNER, an order
                // lacking its version, state, supplier, payment form, user or person row is
                // neither counted nor listed.
                string from =
                    @"FROM pro_presupuestos_ordenes_compras ppoc INNER JOIN pro_presupuestos_versiones ppv ON ppv.Id = ppoc.ProPresupuestoVersionId INNER JOIN gen_presupuestos_ordenes_compra_estados gpoce ON gpoce.Id = ppoc.GenPresupuestoOrdenCompraEstadoId INNER JOIN ges_proveedores gp ON gp.Id = ppoc.GesProveedorId INNER JOIN gen_ordenes_formas_pagos gofp ON gofp.Id  = ppoc.GenOrdenFormaPagoId INNER JOIN ges_usuarios gu ON gu.Id = ppoc.GesUsuarioId INNER JOIN ges_personas gpe ON gpe.Id = gu.GesPersonaId ";
                string where =
                    @"WHERE ppoc.ProPresupuestoId = @PresupuestoId AND ppoc.Estado = 1 ";
                // When the search box is empty or null, the LIKE clause is skipped, but the Search
                // parameter is still sent, as "%%".
                string search = request.search.value;
                // Each LIKE wraps the text in wildcards, so typing "ab" becomes "%ab%" and keeps
                // any order where one of these columns contains "ab".
                if (!string.IsNullOrEmpty(search))
                    where += @"AND ( ppoc.Id LIKE @Search OR ppv.VersionInterna LIKE @Search OR ppv.VersionExterna LIKE @Search OR gpoce.Nombre LIKE @Search OR gp.NombreComercial LIKE @Search OR gofp.Nombre LIKE @Search OR ppoc.LugarEntrega LIKE @Search OR ppv.VersionExterna LIKE @Search OR gpe.NombreCompleto LIKE @Search ) ";
                string sql = $"{str} {from} {where} ";
                // This filtered count both decides whether the page query runs and becomes
                // RecordsTotal.
                int recordsFilterTotal = ADB.Query<int>(
                    sql,
                    new
                    {
                        PresupuestoId = presupuestoId,
                        Search = $"%{search}%"
                    });
                List<T> lista = new List<T>();
                // With a count of zero the second query is skipped and an empty list is returned.
                if (recordsFilterTotal > 0)
                {
                    string strSelect =
                    @"SELECT ppoc.Id AS Id,ppv.VersionInterna AS PresupuestoVersionInterna,ppv.VersionExterna AS PresupuestoVersionExterna,gpoce.Nombre AS Estado,gp.NombreComercial AS Proveedor,gofp.Nombre AS FormaPago,DATE_FORMAT(ppoc.FechaEntrega, '%d/%m/%Y') AS FechaEntrega,DATE_FORMAT(ppoc.FechaRadicacion, '%d/%m/%Y') AS FechaRadicacion,DATE_FORMAT(ppoc.FechaVigenciaInicial, '%d/%m/%Y') AS FechaVigenciaInicial,DATE_FORMAT(ppoc.FechaVigenciaFinal, '%d/%m/%Y') AS FechaVigenciaFinal,ppoc.LugarEntrega AS LugarEntrega,gpe.NombreCompleto AS Usuario,DATE_FORMAT(ppoc.FechaHoraCreacion, '%d/%m/%Y %l:%i %p') AS FechaHoraCreacion ";
                    // SqlOrder and SqlLimit are appended as literal SQL text after the WHERE
                    // clause, not as parameters.
                    string orderLimit =
                         request.SqlOrder + " " + request.SqlLimit;
                    // Reusing from and where keeps the page within exactly the rows that were
                    // counted.
                    string sqlSelect = $"{strSelect} {from} {where} {orderLimit}";
                    lista = ADB.QueryList<T>(
                    sqlSelect,
                    new
                    {
                        PresupuestoId = presupuestoId,
                        Search = $"%{search}%"
                    });
                }
                trans.Result = lista;
                // RecordsTotal holds the filtered count, not the number of rows in this page.
                trans.RecordsTotal = recordsFilterTotal;
                trans.State = TransactionState.Ok;
            }
            catch (Exception e)
            {
                trans.Message = e.Message;
            }
            return trans;
        }


        /// <summary>
        /// Loads one active order with its joined names and its dates rendered as dd/mm/yyyy
        /// strings; the creation stamp adds a 12-hour time with AM/PM. If any joined row is
        /// missing, the INNER JOINs yield no row.
        /// </summary>
        public Transaction Consultar<T>(long id)
        {
            Transaction trans = new Transaction();
            try
            {
                string str =
                    @"SELECT ppoc.Id AS OrdenCompraId,ppoc.ProPresupuestoId AS PresupuestoId,ppv.VersionInterna AS PresupuestoVersionInterna,ppv.VersionExterna AS PresupuestoVersionExterna,gpoce.Nombre AS Estado,gpoce.Id AS EstadoId,gp.NombreComercial AS Proveedor,gofp.Nombre AS FormaPago,DATE_FORMAT(ppoc.FechaEntrega, '%d/%m/%Y') AS FechaEntrega,DATE_FORMAT(ppoc.FechaRadicacion, '%d/%m/%Y') AS FechaRadicacion,DATE_FORMAT(ppoc.FechaVigenciaInicial, '%d/%m/%Y') AS FechaVigenciaInicial,DATE_FORMAT(ppoc.FechaVigenciaFinal, '%d/%m/%Y') AS FechaVigenciaFinal,ppoc.LugarEntrega AS LugarEntrega,ppoc.Observacion AS Observacion,gpe.NombreCompleto AS Usuario,DATE_FORMAT(ppoc.FechaHoraCreacion, '%d/%m/%Y %l:%i %p') AS FechaHoraCreacion FROM pro_presupuestos_ordenes_compras ppoc INNER JOIN pro_presupuestos_versiones ppv ON ppv.Id = ppoc.ProPresupuestoVersionId INNER JOIN gen_presupuestos_ordenes_compra_estados gpoce ON gpoce.Id = ppoc.GenPresupuestoOrdenCompraEstadoId INNER JOIN ges_proveedores gp ON gp.Id = ppoc.GesProveedorId INNER JOIN gen_ordenes_formas_pagos gofp ON gofp.Id  = ppoc.GenOrdenFormaPagoId INNER JOIN ges_usuarios gu ON gu.Id = ppoc.GesUsuarioId INNER JOIN ges_personas gpe ON gpe.Id = gu.GesPersonaId WHERE ppoc.Id = @Id AND ppoc.Estado = 1";
                T item = ADB.Query<T>(str, new { Id = id });
                trans.Result = item;
                trans.State = TransactionState.Ok;
            }
            catch (Exception e)
            {
                trans.Message = e.Message;
            }
            return trans;
        }

        /// <summary>
        /// Runs the same query as Consultar and returns the same fields.
        /// </summary>
        public Transaction Editar<T>(long id)
        {
            Transaction trans = new Transaction();
            try
            {
                string str =
                    @"SELECT ppoc.Id AS OrdenCompraId,ppoc.ProPresupuestoId AS PresupuestoId,ppv.VersionInterna AS PresupuestoVersionInterna,ppv.VersionExterna AS PresupuestoVersionExterna,gpoce.Nombre AS Estado,gpoce.Id AS EstadoId,gp.NombreComercial AS Proveedor,gofp.Nombre AS FormaPago,DATE_FORMAT(ppoc.FechaEntrega, '%d/%m/%Y') AS FechaEntrega,DATE_FORMAT(ppoc.FechaRadicacion, '%d/%m/%Y') AS FechaRadicacion,DATE_FORMAT(ppoc.FechaVigenciaInicial, '%d/%m/%Y') AS FechaVigenciaInicial,DATE_FORMAT(ppoc.FechaVigenciaFinal, '%d/%m/%Y') AS FechaVigenciaFinal,ppoc.LugarEntrega AS LugarEntrega,ppoc.Observacion AS Observacion,gpe.NombreCompleto AS Usuario,DATE_FORMAT(ppoc.FechaHoraCreacion, '%d/%m/%Y %l:%i %p') AS FechaHoraCreacion FROM pro_presupuestos_ordenes_compras ppoc INNER JOIN pro_presupuestos_versiones ppv ON ppv.Id = ppoc.ProPresupuestoVersionId INNER JOIN gen_presupuestos_ordenes_compra_estados gpoce ON gpoce.Id = ppoc.GenPresupuestoOrdenCompraEstadoId INNER JOIN ges_proveedores gp ON gp.Id = ppoc.GesProveedorId INNER JOIN gen_ordenes_formas_pagos gofp ON gofp.Id  = ppoc.GenOrdenFormaPagoId INNER JOIN ges_usuarios gu ON gu.Id = ppoc.GesUsuarioId INNER JOIN ges_personas gpe ON gpe.Id = gu.GesPersonaId WHERE ppoc.Id = @Id AND ppoc.Estado = 1";
                T item = ADB.Query<T>(str, new { Id = id });
                trans.Result = item;
                trans.State = TransactionState.Ok;
            }
            catch (Exception e)
            {
                trans.Message = e.Message;
            }
            return trans;
        }



        /// <summary>
        /// Runs on its own MySqlConnection rather than ADB. T is the order row type and TP is the
        /// line type used for both item and associated lines. T must accept ListaItem and
        /// ListaAsociado assignments at run time, because they are set through dynamic.
        /// </summary>
        public Transaction ListarPorId<T, TP>(long id, RequestDT request)
        {
            Transaction trans = new Transaction();
            // Declared outside the try so finally can always pass it to CerrarConexion; if
            // AbrirConexion throws, this unopened instance is what gets passed.
            MySqlConnection conexion = new MySqlConnection();

            try
            {
                // Open connection
                conexion = AccesoBaseDatos.AbrirConexion();

                string queryCount =

                                 @"SELECT COUNT(*)";


                string fromCount =

                                 @"FROM pro_presupuestos_ordenes_compras ppoc " +
                                     "INNER JOIN ges_proveedores gp ON gp.Id = ppoc.GesProveedorId " +
                                     "INNER JOIN ges_usuarios gu ON gu.Id = ppoc.GesUsuarioId " +
                                     "INNER JOIN ges_personas gpe ON gpe.Id = gu.GesPersonaId ";


                string whereCount =

                                 @"WHERE ppoc.Id = @OrdenCompraId ";



                string search = request.search.value;
                // Only null skips the supplier filter; an empty string still adds the clause, and
                // "%%" then matches any non-null NombreComercial.
                if (search != null)
                {
                    whereCount += @" AND ( gp.NombreComercial LIKE @search )";
                }

                string sqlCount =
                 $"{queryCount} {fromCount} {whereCount} ";

                long recordsFilterTotal;
                using (MySqlCommand myCommand = conexion.CreateCommand())
                {
                    myCommand.CommandText = sqlCount;
                    myCommand.Prepare();
                    // @search is added even when the clause is absent, and the count shares both
                    // parameters with the page query.
                    myCommand.Parameters.AddWithValue("@search", "%" + search + "%");
                    myCommand.Parameters.AddWithValue("@OrdenCompraId", id);
                    // The scalar COUNT result is turned into text and parsed back as a long.
                    recordsFilterTotal = long.Parse(myCommand.ExecuteScalar().ToString());
                }

                List<T> ordenes = new List<T>();
                if (recordsFilterTotal > 0)
                {

                    string querySelect =

                                 @"SELECT ppoc.Id AS OrdenCompraId, gp.NombreComercial AS Proveedor,  DATE_FORMAT(ppoc.FechaHoraCreacion, '%d/%m/%Y') AS FechaCreacion, DATE_FORMAT(ppoc.FechaHoraCreacion, '%r') AS HoraCreacion, CONCAT(ifnull(gpe.PrimerNombre,''), ' ', ifnull(gpe.SegundoNombre,''), ' ', ifnull(gpe.PrimerApellido,''), ' ', ifnull(gpe.SegundoApellido,'')) AS UsuarioCreador ";

                    int length = request.length;
                    int start = request.start;
                    // For example, length 10 and start 20 give "LIMIT 10 OFFSET 20", which returns
                    // rows 21 to 30; both values are ints, so only digits reach the SQL.
                    string orderLimit = string.Format("LIMIT {0} OFFSET {1}", length, start);

                    // The order is fixed by id and does not depend on any ordering in the request.
                    string orderBy = "ORDER BY ppoc.Id ASC";

                    string sqlSelect =
                     $"{querySelect} {fromCount} {whereCount} {orderBy} {orderLimit} ";

                    using (MySqlCommand myCommand = conexion.CreateCommand())
                    {
                        myCommand.CommandText = sqlSelect;
                        myCommand.Prepare();
                        myCommand.Parameters.AddWithValue("@search", "%" + search + "%");
                        myCommand.Parameters.AddWithValue("@OrdenCompraId", id);

                        using (MySqlDataReader Reader = myCommand.ExecuteReader())
                        {
                            // AutoMapperList turns the reader's rows into T objects; the using
                            // block disposes the reader before the next command runs on this
                            // connection.
                            ordenes = PPE.Utils.Utils.AutoMapperList<T>(Reader);
                        }
                    }
                }

                // One query runs per order. ProPresupuestoItemId IS NULL keeps only top-level
                // items, and @OrdenCompraId is bound to the method's id argument.
                foreach (dynamic orden in ordenes)
                {
                    List<TP> ListaItem = new List<TP>();
                    string sqlSelectItem =
                                 @"SELECT NombreItem, Dias, Cantidad, ValorUnitarioInterno AS ValorUnitario FROM pro_presupuestos_items WHERE ProPresupuestoOrdenCompraId = @OrdenCompraId AND ProPresupuestoItemId IS NULL ";

                    using (MySqlCommand myCommand = conexion.CreateCommand())
                    {
                        myCommand.CommandText = sqlSelectItem;
                        myCommand.Prepare();
                        myCommand.Parameters.AddWithValue("@OrdenCompraId", id);

                        using (MySqlDataReader Reader = myCommand.ExecuteReader())
                        {
                            ListaItem = PPE.Utils.Utils.AutoMapperList<TP>(Reader);
                        }
                    }
                    // A dynamic assignment: if T has no settable ListaItem, it throws at run time,
                    // and the catch turns that into Message.
                    orden.ListaItem = ListaItem;
                }

                foreach (dynamic orden in ordenes)
                {
                    List<TP> ListaAsociado = new List<TP>();
                    // NombreAsociado is aliased as NombreItem so that associated lines fit the
                    // same TP type as the item lines.
                    string sqlSelectAsociado =
                                 @"SELECT NombreAsociado AS NombreItem, Dias, Cantidad, ValorUnitario FROM pro_presupuestos_asociados WHERE ProPresupuestoOrdenCompraId = @OrdenCompraId ";

                    using (MySqlCommand myCommand = conexion.CreateCommand())
                    {
                        myCommand.CommandText = sqlSelectAsociado;
                        myCommand.Prepare();
                        myCommand.Parameters.AddWithValue("@OrdenCompraId", id);

                        using (MySqlDataReader Reader = myCommand.ExecuteReader())
                        {
                            ListaAsociado = PPE.Utils.Utils.AutoMapperList<TP>(Reader);
                        }
                    }
                    orden.ListaAsociado = ListaAsociado;
                }

                // RecordsTotal is the count from the first query; the orders now carry both
                // attached lists.
                trans = new Transaction { Result = ordenes, RecordsTotal = recordsFilterTotal, State = TransactionState.Ok };
            }
            catch (Exception e)
            {
                trans.Message = e.Message;
            }
            finally
            {
                // close conexion
                AccesoBaseDatos.CerrarConexion(conexion);
            }
            return trans;
        }
    }
}
