/*
 * Tests budget items and their associates against the database, each test building its own
 * Presupuesto fixture. They cover ordered insertion, deletion with renumbering, duplication,
 * supplier and order listings, and computed totals. The tests lock items to orders by writing
 * order ids straight into pro_presupuestos_items and then check the refusal messages. Items lists
 * the current version's items sorted by Orden so the assertions don't depend on the listing's own
 * order.
 */
using BL.Produccion;
using BL.Tests.Parametrizacion;
using PPE.Utils;
using static BL.Produccion.PresupuestoItemBl;

namespace BL.Tests.Produccion
{
    /// <summary>
    /// xUnit runs tests in one collection one after another, never in parallel.
    /// </summary>
    [Collection("Presupuestos")]
    public class PresupuestoItemBlTests
    {
        /// <summary>
        /// Catalogo.Buscar(null) passes no search text, so every item of the version is listed.
        /// </summary>
        static List<IDictionary<string, object>> Items(Presupuesto p) =>
            Db.Filas(p.Items.Listar<dynamic>(p.Id, p.VersionId, Catalogo.Buscar(null)).Result).OrderBy(i => Convert.ToInt32(i["Orden"])).ToList();

        [Fact]
        public void CrearEnOrdenListarYEliminar()
        {
            var p = new Presupuesto();
            // Only a carries the tax, so only a gets a tax total below.
            long a = p.Item("Impresión", 100m, 150m, impuestos: true);
            long b = p.Item("Montaje", 50m, 100m);
            // A new item goes after the selected one and pushes the rest down.
            long c = Convert.ToInt64(p.Items.Crear(p.Id, a).Result);
            // c sits between a and b.
            Assert.Equal(new[] { a, c, b }, Items(p).Select(i => Convert.ToInt64(i["Id"])));
            dynamic primero = Items(p)[0];
            // For a: internal 2 × 100 = 200 plus external 2 × 150 = 300 makes 500, minus 100 gives
            // 400; its single internal tax is the fixture's tax.
            Assert.Equal((400m, p.ImpuestoId), ((decimal)primero.SubTotalInterno + (decimal)primero.SubTotalExterno - 100m, ((IEnumerable<long>)primero.ImpuestosInterno).Single()));
            // 19 % of a's internal subtotal of 200 is 38.
            Assert.Equal(38m, Db.Valor<decimal>("SELECT TotalImpuestosInternos FROM pro_presupuestos_items WHERE Id = @a", new { a }));
            // All three items count toward the executed listing.
            Assert.Equal(3, p.Items.ListarEjecutado<dynamic>(p.Id, p.VersionId, Catalogo.Buscar(null)).RecordsTotal);
            // The search text "Montaje" matches only b.
            Assert.Equal(1, p.Items.Listar<dynamic>(p.Id, p.VersionId, Catalogo.Buscar("Montaje")).RecordsTotal);

            Assert.Equal(TransactionState.Ok, p.Items.Eliminar(c, p.Id).State);
            // After c is removed, the remaining two items are renumbered 1 and 2.
            Assert.Equal(new[] { 1, 2 }, Items(p).Select(i => Convert.ToInt32(i["Orden"])));
            // A second delete of the same item is refused, because it is no longer active.
            Assert.Equal("El ítem seleccionado no se encuentra activo, por favor recargue el presupuesto.", p.Items.Eliminar(c, p.Id).Message);
            long orden = Db.Insertar("pro_presupuestos_ordenes_compras", new { ProPresupuestoId = p.Id });
            // Linking b to a purchase order makes it locked for both deletion and editing.
            DAL.ADB.Update("UPDATE pro_presupuestos_items SET ProPresupuestoOrdenCompraId = @orden WHERE Id = @b", new { orden, b });
            Assert.Equal("El ítem tiene una orden de compra asociada.", p.Items.Eliminar(b, p.Id).Message);
            // The edit's message names the item by its Orden, 2, not by its id.
            Assert.Equal("El ítem 2 tiene una orden de compra asociada.", p.Items.EditarListaItems(p.Id, new List<dynamic> { p.Modelo(b, "Montaje", 1m, 1m) }).Message);
            // Only b is linked to that purchase order.
            Assert.Equal(b, Convert.ToInt64(Db.Filas(p.Items.ListarItemsInternoPorOrdenCompra<dynamic>(orden, Catalogo.Buscar(null)).Result).Single()["Id"]));
        }

        [Fact]
        public void DuplicarItemGrupoYEnOtroPresupuesto()
        {
            var p = new Presupuesto();
            // a and the next item share the group "Medios"; c alone is in "Evento".
            long a = p.Item("Impresión", 100m, 150m, grupo: "Medios");
            p.Item("Pauta", 10m, 20m, grupo: "Medios");
            long c = p.Item("Montaje", 50m, 100m, grupo: "Evento");
            // Duplicar and DuplicarPorGrupo report Commited, not Ok.
            Assert.Equal(TransactionState.Commited, p.Items.Duplicar(p.Id, c).State);
            Assert.Equal(TransactionState.Commited, p.Items.DuplicarPorGrupo(p.Id, a).State);
            // The group copy lands after the "Medios" group, and the copy of Montaje lands right
            // after it.
            Assert.Equal(new[] { "Impresión", "Pauta", "Impresión", "Pauta", "Montaje", "Montaje" }, Items(p).Select(i => (string)i["Nombre"]));
            // Internal subtotals are 2 × 100 = 200, 2 × 10 = 20 and 2 × 50 = 100; each is present
            // twice, so the budget totals 640.
            Assert.Equal(2 * (200m + 20m + 100m), Db.Valor<decimal>("SELECT SubTotalInterno FROM pro_presupuestos WHERE Id = @Id", new { p.Id }));
            Assert.Equal(TransactionState.Commited, p.Items.EditarMandato(p.Id, a, true).State);
            Assert.True(Db.Valor<bool>("SELECT Mandato FROM pro_presupuestos_items WHERE Id = @a", new { a }));

            var otro = new Presupuesto();
            otro.Item("Base", 1m, 1m);
            // Items from another budget are copied after the target's existing item, in the order
            // of the ids given.
            Assert.Equal(TransactionState.Commited, otro.Items.DuplicarOtroPresupuesto(otro.Id, new List<long> { a, c }).State);
            Assert.Equal(new[] { "Base", "Impresión", "Montaje" }, Items(otro).Select(i => (string)i["Nombre"]));
        }

        [Fact]
        public void ItemsDelProveedorYSusOrdenes()
        {
            var p = new Presupuesto();
            var proveedor = new BL.Tests.Gestion.Proveedor();
            // Only a has the supplier and the tax.
            long a = p.Item("Impresión", 100m, 150m, proveedor.Id, impuestos: true);
            p.Item("Montaje", 50m, 100m);
            // Montaje has no supplier, so only a is listed.
            Assert.Equal(a, Convert.ToInt64(Db.Filas(p.Items.ListarItemsInternosPorProveedor<dynamic>(proveedor.Id, p.Id, Catalogo.Buscar(null)).Result).Single()["Id"]));
            // These two fill CantidadAsociadoProveedor by reflection, so the caller hands in a class.
            var asociados = new PresupuestoItemAsociadoBl(p.E.Sesion);
            // A null position adds the associate at the end of a's associates.
            long asociado = Convert.ToInt64(asociados.Crear(p.Id, a, null).Result);
            Assert.Equal(TransactionState.Ok, asociados.EditarListaAsociados(p.Id, a, new List<dynamic> { Db.Modelo(new { Id = asociado, Nombre = "Papel", Descripcion = "Papel", ProveedorId = (long?)proveedor.Id, Dias = 1, Cantidad = 1, ValorUnitario = 10m, Volumen = 0m, Impuestos = (List<long>)null }) }).State);
            var fila = ((List<ItemOrden>)p.Items.ConsultarItemOrdenCompra<ItemOrden>(proveedor.Id, p.VersionId, Catalogo.Buscar("Impre")).Result).Single();
            // a has one associate of the same supplier.
            Assert.Equal(("Grupo", "Impresión", 1L), (fila.GrupoItem, fila.NombreItem, fila.CantidadAsociadoProveedor));
            // The item and its associate, both of the supplier.
            Assert.Equal(2, p.Items.ConsultarItemOrdenProduccion<ItemOrden>(proveedor.Id, p.VersionId, Catalogo.Buscar(null)).RecordsTotal);

            long orden = Db.Insertar("pro_presupuestos_ordenes_produccion", new { ProPresupuestoId = p.Id });
            long compra = Db.Insertar("pro_presupuestos_ordenes_compras", new { ProPresupuestoId = p.Id });
            // Linking a to both order kinds makes all three static validators true.
            DAL.ADB.Update("UPDATE pro_presupuestos_items SET ProPresupuestoOrdenProduccionId = @orden, ProPresupuestoOrdenCompraId = @compra WHERE Id = @a", new { orden, compra, a });
            Assert.True(ValidarItemConOrdenProduccion(a) && ValidarItemTieneAsociadaOrdenProduccion(a) && ValidarItemConOrdenCompra(a));
            Assert.Equal(a, Convert.ToInt64(Db.Filas(p.Items.ListarItemsInternoPorOrdenProduccion<dynamic>(orden, Catalogo.Buscar(null)).Result).Single()["Id"]));
            dynamic facturado = Db.Filas(p.Items.ConsultarItemOrdenCompraFactura<dynamic>(compra, 0, Catalogo.Buscar("Impre")).Result).Single();
            // Subtotal 2 × 100 = 200 and tax 19 % of 200 = 38 on the purchase-order invoice view.
            Assert.Equal((200m, 38m), ((decimal)facturado.SubTotalInterno, (decimal)facturado.ValorImpuestoInterno));
            // Once a is on a purchase order, it no longer appears among the supplier's items.
            Assert.Empty(Db.Filas(p.Items.ListarItemsInternosPorProveedor<dynamic>(proveedor.Id, p.Id, Catalogo.Buscar(null)).Result));
            Assert.Equal((200m, 38m), (ConsultarSubTotalInterno(a), ConsultarTotalImpuestoInterno(a)));
        }
    }

    [Collection("Presupuestos")]
    public class PresupuestoItemAsociadoBlTests
    {
        [Fact]
        public void AsociadosDeUnItemYSuExcedente()
        {
            var p = new Presupuesto();
            var proveedor = new BL.Tests.Gestion.Proveedor();
            long a = p.Item("Impresión", 100m, 150m);
            var bl = new PresupuestoItemAsociadoBl(p.E.Sesion);
            // Each null-position create adds at the end, giving orders 1 and 2.
            long primero = Convert.ToInt64(bl.Crear(p.Id, a, null).Result);
            long segundo = Convert.ToInt64(bl.Crear(p.Id, a, null).Result);
            // A new associate after the first one pushes the second down.
            long entre = Convert.ToInt64(bl.Crear(p.Id, a, primero).Result);
            Assert.Equal(new[] { primero, entre, segundo }, Db.Filas(bl.Listar<dynamic>(a, Catalogo.Buscar(null)).Result).OrderBy(f => Convert.ToInt32(f["Orden"])).Select(f => Convert.ToInt64(f["Id"])));
            // Deleting the last one leaves the others' orders as they were.
            Assert.Equal(TransactionState.Ok, bl.Eliminar(segundo, a, p.Id).State);
            Assert.Equal(new[] { 1, 2 }, Db.Filas(bl.Listar<dynamic>(a, Catalogo.Buscar(null)).Result).Select(f => Convert.ToInt32(f["Orden"])).OrderBy(o => o));
            // The item's associate count follows the deletion.
            Assert.Equal(2m, Db.Valor<decimal>("SELECT CantidadAsociados FROM pro_presupuestos_items WHERE Id = @a", new { a }));

            // Each associate has Cantidad 3 and Dias 1, carries the tax and belongs to the
            // supplier.
            dynamic Asociado(long id, decimal valor) => Db.Modelo(new { Id = id, Nombre = "Papel", Descripcion = "Papel", ProveedorId = (long?)proveedor.Id, Dias = 1, Cantidad = 3, ValorUnitario = valor, Volumen = 0m, Impuestos = new List<long> { p.ImpuestoId } });
            // 3 × 100 = 300 and 3 × 10 = 30 make the 330 checked next.
            Assert.Equal(TransactionState.Ok, bl.EditarListaAsociados(p.Id, a, new List<dynamic> { Asociado(primero, 100m), Asociado(entre, 10m) }).State);
            // The associates cost 330 against the item's 200: 130 over.
            Assert.Equal((330m, 130m), (Db.Valor<decimal>("SELECT SubTotalAsociados FROM pro_presupuestos_items WHERE Id = @a", new { a }), Db.Valor<decimal>("SELECT TotalExcedenteAsociados FROM pro_presupuestos WHERE Id = @Id", new { p.Id })));
            // 19 % of primero's subtotal of 300 is 57.
            Assert.Equal(57m, Db.Valor<decimal>("SELECT TotalImpuestosInternos FROM pro_presupuestos_items WHERE Id = @primero", new { primero }));
            // Both edited associates belong to the supplier.
            Assert.Equal(2, bl.ListarItemsAsociadosPorProveedor<dynamic>(proveedor.Id, p.Id, Catalogo.Buscar(null)).RecordsTotal);

            long compra = Db.Insertar("pro_presupuestos_ordenes_compras", new { ProPresupuestoId = p.Id });
            long produccion = Db.Insertar("pro_presupuestos_ordenes_produccion", new { ProPresupuestoId = p.Id });
            // primero is put on a purchase order and entre on a production order; each becomes
            // locked.
            DAL.ADB.Update("UPDATE pro_presupuestos_items SET ProPresupuestoOrdenCompraId = @compra WHERE Id = @primero", new { compra, primero });
            DAL.ADB.Update("UPDATE pro_presupuestos_items SET ProPresupuestoOrdenProduccionId = @produccion WHERE Id = @entre", new { produccion, entre });
            Assert.Equal("El asociado tiene una orden de compra asociada.", bl.Eliminar(primero, a, p.Id).Message);
            // The message names the associate by its Orden, 2, not by its id.
            Assert.Equal("El asociado 2 tiene una orden de producción asociada.", bl.EditarListaAsociados(p.Id, a, new List<dynamic> { Asociado(entre, 1m) }).Message);
            // The row reports the parent item's Orden, 1.
            Assert.Equal(1, Convert.ToInt32(Db.Filas(bl.ListarPorOrdenCompra<dynamic>(compra, Catalogo.Buscar(null)).Result).Single()["ItemOrden"]));
            Assert.Equal(1, bl.ListarPorOrdenProduccion<dynamic>(produccion, Catalogo.Buscar(null)).RecordsTotal);
            // The "Papel" search returns only primero, whose subtotal is 3 × 100 = 300.
            Assert.Equal(300m, (decimal)((dynamic)Db.Filas(p.Items.ConsultarAsociacionOrdenCompraFactura<dynamic>(compra, 0, Catalogo.Buscar("Papel")).Result).Single()).SubTotal);
        }
    }

    /// <summary>
    /// Typed row for ConsultarItemOrdenCompra and ConsultarItemOrdenProduccion, from which the
    /// tests read the group, the item name and the supplier's associate count.
    /// </summary>
    public class ItemOrden
    {
        public long Id { get; set; }
        public string GrupoItem { get; set; }
        public string NombreItem { get; set; }
        public long CantidadAsociadoProveedor { get; set; }
    }
}
