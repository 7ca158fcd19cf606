/*
 * Tests production and purchase orders raised on a budget. Ordenes builds the shared setup: a
 * budget with a supplier, a taxed item, a second item made into an associate, a payment method
 * row, and the budget moved to client-approved; its Modelo then builds an order for chosen items
 * and associates. Both test classes share the Presupuestos collection, so they do not run in
 * parallel. Each test takes an order from creation through listing and reading to cancellation or
 * transfer, and checks the message returned when an item, budget or order state forbids a step.
 */
using BL.Produccion;
using BL.Tests.Parametrizacion;
using PPE.Utils;
using static BL.Produccion.PresupuestoBl;
using static BL.Produccion.PresupuestoOrdenCompraBl;

namespace BL.Tests.Produccion
{
    /// <summary>An approved budget with a supplier's taxed item and an associate, and an order model for it.</summary>
    public class Ordenes
    {
        public readonly Presupuesto P = new Presupuesto();
        public readonly BL.Tests.Gestion.Proveedor Proveedor = new BL.Tests.Gestion.Proveedor();
        /// <summary>
        /// Every new Ordenes inserts its own payment method row and uses its id in the model.
        /// </summary>
        public readonly long ItemId, AsociadoId, FormaPagoId = Db.Insertar("gen_ordenes_formas_pagos", new { Nombre = "Contado" });

        public Ordenes()
        {
            // Only this item is created with taxes; the order totals below expect 19 % on it.
            ItemId = P.Item("Impresión", 100m, 150m, Proveedor.Id, impuestos: true);
            long otro = P.Item("Montaje", 50m, 100m, Proveedor.Id);
            // The second item is made into an associate of the budget; the associate's id comes
            // back as the Result.
            AsociadoId = Convert.ToInt64(new PresupuestoItemAsociadoBl(P.E.Sesion).Crear(P.Id, otro, null).Result);
            // The budget is set to client-approved, the state in which the tests below expect
            // orders to be accepted.
            P.Estado(EstadoPresupuesto.AprobadoPorCliente);
        }

        /// <summary>
        /// A null item or associate list stays null through ?., so the model then sends no list.
        /// </summary>
        public dynamic Modelo(IEnumerable<long> items, IEnumerable<long> asociados = null) => Db.Modelo(new
        {
            PresupuestoId = P.Id, ProveedorId = Proveedor.Id, FechaEntrega = "15/01/2031", FechaRadicacion = "10/01/2031", FechaVigenciaInicial = "01/01/2031",
            FechaVigenciaFinal = "31/01/2031", FormaPagoId, LugarEntrega = "Bodega", Observacion = "Urgente", NotaLegal = "Nota", ListaItems = items?.ToList(), ListaItemsAsociados = asociados?.ToList()
        });
    }

    [Collection("Presupuestos")]
    public class PresupuestoOrdenProduccionBlTests
    {
        [Fact]
        public void CrearListarYCancelar()
        {
            var o = new Ordenes();
            var bl = new PresupuestoOrdenProduccionBl(o.P.E.Sesion);
            // Creation is checked through the message prefix rather than through the state.
            Assert.StartsWith("Transacción finalizada correctamente", bl.Crear(o.Modelo(new[] { o.ItemId })).Message);
            dynamic fila = Db.Filas(bl.Listar<dynamic>(o.P.Id, Catalogo.Buscar(o.Proveedor.Nombre)).Result).Single();
            long id = Convert.ToInt64(fila.Id);
            // 200 internal plus its 19 % tax.
            Assert.Equal(238m, Db.Valor<decimal>("SELECT Total FROM pro_presupuestos_ordenes_produccion WHERE Id = @id", new { id }));
            // A new order reads as Registrada, and its budget id is found again from the order id
            // alone.
            Assert.Equal(("Registrada", o.P.Id), ((string)((dynamic)bl.Consultar<dynamic>(id).Result).Estado, PresupuestoOrdenProduccionBl.ConsultarPresupuestoId(id)));
            // An item under a production order cannot be deleted from the budget.
            Assert.Equal("El ítem tiene una orden de producción asociada.", o.P.Items.Eliminar(o.ItemId, o.P.Id).Message);
            // With a second order, a page of one holds one and the total holds both.
            long montaje = Db.Valor<long>("SELECT ProPresupuestoItemId FROM pro_presupuestos_items WHERE Id = @AsociadoId", new { o.AsociadoId });
            Assert.StartsWith("Transacción finalizada correctamente", bl.Crear(o.Modelo(new[] { montaje })).Message);
            var pagina = Catalogo.Buscar(o.Proveedor.Nombre);
            (pagina.start, pagina.length) = (1, 1);
            var ts = bl.Listar<dynamic>(o.P.Id, pagina);
            Assert.Equal((2L, 1), (ts.RecordsTotal, Db.Filas(ts.Result).Count));

            Assert.Equal(TransactionState.Ok, bl.Cancelar(Db.Modelo(new { OrdenProduccionId = id, ObservacionesCancelacion = "Error" })).State);
            // A cancelled production order reads as state 2.
            Assert.Equal(2L, PresupuestoOrdenProduccionBl.ConsultarEstadoOrdenProduccion(id));
            // Cancelling frees the item: it no longer counts as having a production order.
            Assert.False(PresupuestoItemBl.ValidarItemTieneAsociadaOrdenProduccion(o.ItemId));
            // Cancelling the same order again is refused with this message.
            Assert.Equal("La Orden de Compra ya se encuentra Cancelada.", bl.Cancelar(Db.Modelo(new { OrdenProduccionId = id, ObservacionesCancelacion = "" })).Message);
        }

        [Fact]
        public void SoloEnPresupuestosAprobadosYSinOrdenesEnSusAsociados()
        {
            var o = new Ordenes();
            var bl = new PresupuestoOrdenProduccionBl(o.P.E.Sesion);
            // A purchase order is inserted directly and tied to the associate row by an update,
            // without going through the Bl.
            long compra = Db.Insertar("pro_presupuestos_ordenes_compras", new { ProPresupuestoId = o.P.Id });
            DAL.ADB.Update("UPDATE pro_presupuestos_items SET ProPresupuestoOrdenCompraId = @compra WHERE Id = @AsociadoId", new { compra, o.AsociadoId });
            long itemDelAsociado = Db.Valor<long>("SELECT ProPresupuestoItemId FROM pro_presupuestos_items WHERE Id = @AsociadoId", new { o.AsociadoId });
            // Ordering the item the associate was made from is refused, because the associate
            // already sits on a purchase order.
            Assert.Equal("El ítem 2 tiene asociado(s) con orden(es) de compra.", bl.Crear(o.Modelo(new[] { itemDelAsociado })).Message);
            // Once the budget is back in the initial unapproved state, no production order can be
            // created.
            o.P.Estado(EstadoPresupuesto.InicialsinAprobar);
            Assert.Equal("No se puede generar Ordenes de Produccion en este estado del Presupuesto", bl.Crear(o.Modelo(new[] { o.ItemId })).Message);
        }
    }

    [Collection("Presupuestos")]
    public class PresupuestoOrdenCompraBlTests
    {
        [Fact]
        public void CrearConsultarEditarYCancelar()
        {
            var o = new Ordenes();
            var bl = new PresupuestoOrdenCompraBl(o.P.E.Sesion);
            // The version is read before the first order; the order keeps this version while the
            // budget moves on to a new one.
            long version = o.P.VersionId;
            Assert.Equal(TransactionState.Ok, bl.Crear(o.Modelo(new[] { o.ItemId })).State);
            // The first order moves the approved budget to ordering, in a new version.
            Assert.Equal((long)EstadoPresupuesto.EnOrdenacion, ConsultarEstadoPresupuestoId(o.P.Id));
            long id = Convert.ToInt64(Db.Filas(bl.Listar<dynamic>(o.P.Id, Catalogo.Buscar(o.Proveedor.Nombre)).Result).Single()["Id"]);
            dynamic leida = bl.Consultar<dynamic>(id).Result;
            Assert.Equal(("Registrada", "15/01/2031"), ((string)leida.Estado, (string)leida.FechaEntrega));
            dynamic valor = bl.ConsultarValorDocumento<dynamic>(id).Result;
            // 200 before tax, 38 of tax (19 % of 200), 238 in total.
            Assert.Equal((200m, 38m, 238m), ((decimal)valor.ValorDocumento, (decimal)valor.ImpuestoDocumento, (decimal)valor.ValorTotalDocumento));
            // ListarPorId returns one row for the order, with its items nested in ListaItem.
            dynamic conItems = Db.Filas(bl.ListarPorId<dynamic, dynamic>(id, Catalogo.Buscar(null)).Result).Single();
            Assert.Equal("Impresión", (string)((IEnumerable<dynamic>)conItems.ListaItem).Single().NombreItem);
            Assert.Equal(1, bl.ListarPorProveedor<dynamic, dynamic>(o.Proveedor.Id, version, Catalogo.Buscar(null)).RecordsTotal);
            Assert.Equal(o.P.Id, Convert.ToInt64(((dynamic)bl.ListarPorIdFactura<dynamic>(id).Result).NumeroPresupuesto));
            Assert.Equal((o.P.Id, version), (ConsultarPresupuestoId(id), ConsultarVersionPresupuestoPorOrdenCompraId(id)));

            // Editar(id) returns the order as an editable model; changing one field and passing it
            // back saves the change.
            dynamic cambio = bl.Editar<dynamic>(id).Result;
            cambio.FechaEntrega = "20/01/2031";
            Assert.Equal(TransactionState.Ok, bl.Editar(cambio).State);
            Assert.Equal("20/01/2031", (string)((dynamic)bl.Consultar<dynamic>(id).Result).FechaEntrega);

            Assert.Equal(TransactionState.Ok, bl.Cancelar(Db.Modelo(new { OrdenCompraId = id, ObservacionesCancelacion = "Error" })).State);
            Assert.Equal((long)EstadoPresupuestoOrdenCompra.Cancelada, ConsultarEstadoOrdenCompra(id));
            // A cancelled order can no longer be edited.
            Assert.Equal("La Orden de Compra ya se encuentra Cancelada.", bl.Editar(cambio).Message);
            // Cancelling the purchase order frees the item as well.
            Assert.False(PresupuestoItemBl.ValidarItemTieneAsociadaOrdenCompra(o.ItemId));
        }

        [Fact]
        public void DesdeUnaOrdenDeProduccion()
        {
            var o = new Ordenes();
            // The production order holds both the item and its associate.
            new PresupuestoOrdenProduccionBl(o.P.E.Sesion).Crear(o.Modelo(new[] { o.ItemId }, new[] { o.AsociadoId }));
            long produccion = Db.Valor<long>("SELECT Id FROM pro_presupuestos_ordenes_produccion WHERE ProPresupuestoId = @Id", new { o.P.Id });
            var bl = new PresupuestoOrdenCompraBl(o.P.E.Sesion);
            Transaction ts = bl.CrearApartirOrdenProduccion(Db.Modelo(new { OrdenProduccionId = produccion }));
            // The transfer reports CommittedSuccess, and its Result holds the new purchase order
            // id.
            Assert.Equal(TransactionState.CommittedSuccess, ts.State);
            long id = Convert.ToInt64(ts.Result);
            // Both the item row and the associate row are linked to the new purchase order.
            Assert.Equal(2, Db.Valor<int>("SELECT COUNT(*) FROM pro_presupuestos_items WHERE ProPresupuestoOrdenCompraId = @id", new { id }));
            // The order lists its item and its associate once each.
            dynamic orden = Db.Filas(bl.ListarPorId<dynamic, dynamic>(id, Catalogo.Buscar(null)).Result).Single();
            Assert.Equal(("Impresión", 1), ((string)((IEnumerable<dynamic>)orden.ListaItem).Single().NombreItem, ((IEnumerable<dynamic>)orden.ListaAsociado).Count()));
            // The supplier's orders count the item and its associate once each.
            Assert.Equal(2L, Convert.ToInt64(((dynamic)Db.Filas(bl.ListarPorProveedor<dynamic, dynamic>(o.Proveedor.Id, ConsultarVersionPresupuestoPorOrdenCompraId(id), Catalogo.Buscar(null)).Result).Single()).CantidadItem));
            // After the transfer the production order reads as state 3.
            Assert.Equal(3L, PresupuestoOrdenProduccionBl.ConsultarEstadoId(produccion));
            // The same production order cannot be transferred twice.
            Assert.Equal("La Orden de Producción se encuentra trasladada.", bl.CrearApartirOrdenProduccion(Db.Modelo(new { OrdenProduccionId = produccion })).Message);
            // The state is set to Facturada directly, and in that state cancellation is refused.
            CambiarEstadoOrdenCompra(id, EstadoPresupuestoOrdenCompra.Facturada, o.P.E.Sesion, null);
            Assert.Equal("La Orden de Compra no se puede cancelar en este estado.", bl.Cancelar(Db.Modelo(new { OrdenCompraId = id, ObservacionesCancelacion = "" })).Message);
        }
    }
}
