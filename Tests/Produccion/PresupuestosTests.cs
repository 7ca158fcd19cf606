/*
 * Exercises the budget business classes against a live database through a test helper that builds
 * a budget with its company, client and work order, then adds items, changes states and reads the
 * results back. Most tests take one budget from creation through a state change and check the
 * totals, messages and listings that depend on that state. Several tests check worked amounts that
 * follow from the items' internal and external values, the 19 % tax and the 10 % commission. Every
 * class shares the "Presupuestos" collection, so xUnit runs these tests one after another.
 */
using BL.Produccion;
using BL.Tests.Parametrizacion;
using DAL;
using PPE.Utils;
using static BL.Produccion.PresupuestoBl;

namespace BL.Tests.Produccion
{
    /// <summary>
    /// Tests in the same xUnit collection never run in parallel, so they do not race each other on
    /// the shared budget tables.
    /// </summary>
    [Collection("Presupuestos")]
    public class PresupuestoBlTests
    {
        [Fact]
        public void CrearConsultarYTotalizar()
        {
            // The constructor already creates the budget in the initial unapproved state with
            // internal version 1, as the first assertion below confirms.
            var p = new Presupuesto();
            var proveedor = new BL.Tests.Gestion.Proveedor();
            // Only this item carries a supplier and taxes, so it is the one whose commission is
            // switched on and whose supplier appears in the supplier options.
            long a = p.Item("Impresión", 100m, 150m, proveedor.Id, impuestos: true);
            p.Item("Montaje", 50m, 100m);
            // Switching the commission on reports Commited rather than Ok, so the state value is
            // checked exactly.
            Assert.Equal(TransactionState.Commited, p.Items.EditarComision(p.Id, a, true).State);

            dynamic leido = p.Bl.Consultar<dynamic>(p.Id).Result;
            Assert.Equal((p.Referencia, "Inicial sin aprobar", 1), ((string)leido.Referencia, (string)leido.Estado, Convert.ToInt32(leido.VersionInterna)));
            // With the second argument set, Consultar also returns the commission type, which must
            // equal the negotiation the helper attached.
            Assert.Equal(p.NegociacionId, Convert.ToInt64(((dynamic)p.Bl.Consultar<dynamic>(p.Id, true).Result).TipoComisionId));
            // Items: internal 200 + 100, external 300 (commissionable, 19 % tax) + 200; a 10 % multiplied commission on 300.
            dynamic t = Db.Filas(p.Bl.ListarResumenImpuestos<dynamic>(p.Id, Catalogo.Todo()).Result).Single();
            // 530 is 300 + 200 + 30 commission. 100.7 is 19 % of 530. 129.3 is 530 − 300 internal
            // − 100.7 tax.
            Assert.Equal((530m, 100.7m, 129.3m), ((decimal)t.TotalValorSinImpuestos, (decimal)t.TotalImpuestos, (decimal)t.UtilidadFinal));
            dynamic actividad = Db.Filas(p.Bl.ListarResumenActividad<dynamic>(p.Id, Catalogo.Todo()).Result).Single();
            // Only the taxed, commissioned item counts as commissionable (300). The other external
            // value (200) is non-commissionable, and execution costs equal the internal 300.
            Assert.Equal((300m, 200m, 300m), ((decimal)actividad.TotalValoresComisionables, (decimal)actividad.TotalValoresNoComisionables, (decimal)actividad.TotalCostosEjecucion));
            Assert.Equal(100.7m, Convert.ToDecimal(p.Bl.ConsultarValorImpuestos(p.Id).Result));
            Assert.Equal(proveedor.Nombre, Catalogo.Textos(p.Bl.ListarOpcionesProveedoresPorPresupuesto<dynamic>(p.Id)).Single());
            Assert.Equal(p.Id, Convert.ToInt64(Db.Filas(p.Bl.ListarPorEmpresaClienteOrdenTrabajo<dynamic>(p.E.EmpresaId, p.E.ClienteId, p.OtId, Catalogo.Todo()).Result).Single()["Id"]));
            Assert.Equal(p.E.EmpresaId, (long)p.Bl.ConsultarEmpresaIdPorPresupuesto(p.Id).Result);
            Assert.Equal("Presupuesto", (string)((dynamic)p.Bl.ConsultarDatosAprobacionCliente<dynamic>(p.Id).Result).PresupuestoTipo);
            // 40 fits (500 − 300) / 500 on the external and internal values without the
            // commission. The method is imported statically and returns a float.
            Assert.Equal(40f, ConsultarRentabilidadBruta(p.Id));
        }

        [Theory]
        [InlineData(TipoComision.Dividida, 22.2222)]
        [InlineData(TipoComision.Cero, 0)]
        public void ComisionSegunSuTipo(TipoComision tipo, double comision)
        {
            // Each case builds a budget whose commission type comes from the theory data, so
            // Dividida and Cero are tested on the same single item.
            var p = new Presupuesto(comision: tipo);
            long a = p.Item("Impresión", 100m, 100m);
            p.Items.EditarComision(p.Id, a, true);
            // xUnit attributes cannot hold decimal constants, so the expected value comes in as a
            // double and is cast. The stored total is read straight from the budget row, not
            // through the business class.
            Assert.Equal((decimal)comision, Db.Valor<decimal>("SELECT TotalComisionPresupuesto FROM pro_presupuestos WHERE Id = @Id", new { p.Id }));
        }

        [Fact]
        public void EditarBloquearFactoringYEstadosQueLoImpiden()
        {
            var p = new Presupuesto();
            p.Item("Impresión", 100m, 150m);
            // The object read with the second argument set is edited in place and sent back, so it
            // carries every field Editar needs.
            dynamic cambio = p.Bl.Consultar<dynamic>(p.Id, true).Result;
            cambio.Referencia = "Nueva referencia";
            cambio.Observaciones = "Cambio";
            Assert.Equal(TransactionState.Ok, p.Bl.Editar(cambio).State);
            Assert.Equal("Nueva referencia", (string)((dynamic)p.Bl.Consultar<dynamic>(p.Id).Result).Referencia);
            // One edit writes one history row, and that row keeps the observation sent with the
            // change.
            Assert.Equal("Cambio", (string)((dynamic)Db.Filas(new PresupuestoHistoricoBl().Listar<dynamic>(p.Id, Catalogo.Todo()).Result).Single()).Observaciones);

            Assert.Equal(TransactionState.Ok, p.Bl.EditarFactoring(p.Id, 50m).State);
            // Factoring is stored on the current version row, so it is read by VersionId rather
            // than by budget id.
            Assert.Equal(50m, Db.Valor<decimal>("SELECT Factoring FROM pro_presupuestos_versiones WHERE Id = @VersionId", new { p.VersionId }));

            // Bloquear with 1 locks the budget and 0 unlocks it. While it is locked, the edit, the
            // factoring change and item creation all return the same message.
            Assert.Equal(TransactionState.Ok, p.Bl.Bloquear(p.Id, 1).State);
            Assert.Equal("No se puede editar el presupuesto ya que esta bloqueado", p.Bl.Editar(cambio).Message);
            Assert.Equal("No se puede editar el presupuesto ya que esta bloqueado", p.Bl.EditarFactoring(p.Id, 10m).Message);
            Assert.Equal("No se puede editar el presupuesto ya que esta bloqueado", p.Items.Crear(p.Id, null).Message);
            p.Bl.Bloquear(p.Id, 0);
            // Once the budget is unlocked, the billed state still refuses both edits, but the
            // factoring message names the state instead of the lock. The state check is therefore
            // separate from the lock check.
            p.Estado(EstadoPresupuesto.Facturado);
            Assert.Equal(TransactionState.Error, p.Bl.Editar(cambio).State);
            Assert.Equal("No se puede editar el factoring del presupuesto en este estado del presupuesto", p.Bl.EditarFactoring(p.Id, 10m).Message);
        }

        [Fact]
        public void OpcionesYValidacionesSegunElEstado()
        {
            var p = new Presupuesto();
            // A new budget is still open for its work order but is not yet in a state that allows
            // it to be moved.
            Assert.True(ValidarPresupuestoSinCerrarPorOrdenTrabajo(p.OtId));
            Assert.False(ValidarPresupuestoATrasladar(p.OtId));
            p.Estado(EstadoPresupuesto.Rechazado);
            // A rejected budget drops out of the work order's options.
            Assert.Empty(Db.Filas(p.Bl.ListarOpcionesPorOrdenTrabajo<dynamic>(p.OtId).Result));

            p.Estado(EstadoPresupuesto.PendienteDeAprobacionCliente);
            // Option lists expose the budget id under "Value".
            Assert.Equal(p.Id, Convert.ToInt64(Db.Filas(p.Bl.ListaOpcionesPendientesAprobacionClientePorOrdenTrabajo<dynamic>(p.OtId).Result).Single()["Value"]));
            p.Estado(EstadoPresupuesto.EnOrdenacion);
            Assert.True(ValidarPresupuestoATrasladar(p.OtId));
            Assert.Equal(p.Id, Convert.ToInt64(Db.Filas(p.Bl.ListarOpcionesPorOrdenTrabajo<dynamic>(p.OtId).Result).Single()["Value"]));
            p.Estado(EstadoPresupuesto.Facturado);
            // The client's option text is the id and the reference joined by " - ", and it is
            // still listed once the budget is billed.
            Assert.Equal($"{p.Id} - {p.Referencia}", Catalogo.Textos(p.Bl.ListarOpcionesPorCliente<dynamic>(p.E.ClienteId)).Single());
        }

        [Fact]
        public void AprobacionDelClienteYCostosExternos()
        {
            var p = new Presupuesto();
            // With no items there is no external value, and the query reports Error instead of
            // zero.
            Assert.Equal(TransactionState.Error, p.Bl.ConsultarPresupuestoExterno(p.Id).State);
            p.Item("Impresión", 100m, 150m, impuestos: true);
            // 357 is the external 300 plus its 19 % tax. The instance query and the static one
            // give the same figure.
            Assert.Equal(357d, (double)p.Bl.ConsultarPresupuestoExterno(p.Id).Result);
            Assert.Equal(357d, ConsultarValorPresupuestoExterno(p.Id));
            // AprobarCliente works inside a caller-owned transaction, so the test opens it and
            // must commit it before reading the result back.
            object tr = ADB.GetTransaction();
            AprobarCliente(p.Id, p.VersionId, tr, p.E.Sesion);
            ADB.Commit(tr);
            dynamic leido = p.Bl.Consultar<dynamic>(p.Id).Result;
            // Client approval moves the state and raises the external version from 1 to 2.
            Assert.Equal(((long)EstadoPresupuesto.AprobadoPorCliente, 2), (Convert.ToInt64(leido.EstadoId), Convert.ToInt32(leido.VersionExterna)));
            Assert.True(ValidarOrdenTrabajoId(p.OtId, p.Id));
        }

        [Fact]
        public void CancelarSoloSinOrdenesNiAnticipos()
        {
            var p = new Presupuesto();
            // Cancelling with a null transaction still succeeds and commits on its own, and it
            // raises the internal version to 2.
            Assert.Equal(TransactionState.Ok, p.Bl.cancelarPPTO(p.Id, p.VersionId, null).State);
            Assert.Equal((long)EstadoPresupuesto.Cancelado, ConsultarEstadoPresupuestoId(p.Id));
            Assert.Equal(2, Convert.ToInt32(((dynamic)p.Bl.Consultar<dynamic>(p.Id).Result).VersionInterna));

            var conOrden = new Presupuesto();
            // A single purchase-order row linked to the budget is enough to make cancellation
            // fail.
            Db.Insertar("pro_presupuestos_ordenes_compras", new { ProPresupuestoId = conOrden.Id });
            Assert.Equal(TransactionState.Error, conOrden.Bl.cancelarPPTO(conOrden.Id, conOrden.VersionId, null).State);
        }
    }
}

namespace BL.Tests.Produccion
{
    [Collection("Presupuestos")]
    public class PresupuestoVersionBlTests
    {
        [Fact]
        public void VersionesInternaYExternaGuardanLosItems()
        {
            var p = new Presupuesto();
            p.Item("Impresión", 100m, 150m);
            long inicial = p.VersionId;
            // Versions are created through a separate business class that uses the budget's
            // session.
            var bl = new PresupuestoVersionBl(p.E.Sesion);
            Assert.Equal(TransactionState.Ok, bl.CrearInterna(p.Id).State);
            Assert.Equal(TransactionState.Ok, bl.CrearExterna(p.Id).State);
            dynamic leido = p.Bl.Consultar<dynamic>(p.Id).Result;
            Assert.Equal((2, 2), (Convert.ToInt32(leido.VersionInterna), Convert.ToInt32(leido.VersionExterna)));
            // The items move to the newest version; each version's items stay in the history.
            Assert.Equal(1, p.Items.Listar<dynamic>(p.Id, p.VersionId, Catalogo.Buscar(null)).RecordsTotal);
            Assert.Equal(0, p.Items.Listar<dynamic>(p.Id, inicial, Catalogo.Buscar(null)).RecordsTotal);
            Assert.Equal(2, Db.Valor<int>("SELECT COUNT(*) FROM pro_presupuestos_items_historico WHERE ProPresupuestoId = @Id", new { p.Id }));
            // Profitability keeps one row per version: internal 1 for the start, then two rows at
            // internal 2 after the internal and the external version. The values are sorted
            // because the row order is not asserted.
            Assert.Equal(new[] { 1, 2, 2 }, Db.Filas(new PresupuestoRentabilidadBl().Listar<dynamic>(p.Id, Catalogo.Todo()).Result).Select(f => Convert.ToInt32(f["PresupuestoVersionInterna"])).OrderBy(v => v));
            var pagina = Catalogo.Buscar(null);
            (pagina.start, pagina.length) = (2, 2);
            var versiones = new PresupuestoRentabilidadBl().Listar<dynamic>(p.Id, pagina);
            // RecordsTotal still counts all three rows, not only the page.
            Assert.Equal((3L, 1), (versiones.RecordsTotal, Db.Filas(versiones.Result).Count));
            // The budget's 19 % tax still applies when the new version is totalled: 19 % of 300 + 200.
            p.Item("Montaje", 50m, 100m);
            Assert.Equal(95m, (decimal)((dynamic)Db.Filas(p.Bl.ListarResumenImpuestos<dynamic>(p.Id, Catalogo.Todo()).Result).Single()).TotalImpuestos);

            p.Estado(EstadoPresupuesto.Facturado);
            // A billed budget cannot take a new internal version.
            Assert.Equal("No se puede generar una nueva versión interna en este estado del presupuesto.", bl.CrearInterna(p.Id).Message);
        }
    }

    [Collection("Presupuestos")]
    public class PresupuestoCotizacionBlTests
    {
        [Fact]
        public void CotizacionAprobadaPasaAPresupuesto()
        {
            // A quotation starts in its own unapproved state, not in the budget one.
            var p = new Presupuesto(TipoPresupuesto.Cotizacion);
            Assert.Equal((long)EstadoPresupuesto.CotizacionSinAprobar, ConsultarEstadoPresupuestoId(p.Id));
            var bl = new PresupuestoCotizacionBl(p.E.Sesion);
            // Conversion takes a model holding PresupuestoId and refuses while the quotation is
            // unapproved.
            Assert.Equal("No se encuentra en estado \"Cotización Aprobada\".", bl.ConvertirEnPresupuesto(Db.Modelo(new { PresupuestoId = p.Id })).Message);
            p.Estado(EstadoPresupuesto.CotizacionAprobada);
            Transaction convertido = bl.ConvertirEnPresupuesto(Db.Modelo(new { PresupuestoId = p.Id }));
            // The message is passed to the assertion so that a failure shows why the conversion
            // was refused.
            Assert.True(convertido.State == TransactionState.Ok, convertido.Message);
            Assert.Equal((long)EstadoPresupuesto.InicialsinAprobar, ConsultarEstadoPresupuestoId(p.Id));
        }
    }

    [Collection("Presupuestos")]
    public class PresupuestoHistoricoBlTests
    {
        [Fact]
        public void RentabilidadDelPresupuesto()
        {
            var p = new Presupuesto();
            p.Item("Impresión", 100m, 150m);
            var bl = new PresupuestoHistoricoBl();
            // Plain net profitability is external 300 minus internal 200.
            Assert.Equal(100m, (decimal)((dynamic)bl.ConsultarRentabilidadPresupuesto<dynamic>(p.Id).Result).TotalRentabilidadNeta);
            dynamic final = bl.ConsultarRentabilidadPresupuestoFinal<dynamic>(p.Id).Result;
            // External 300 plus its 10 % commission, less 7.66 %, against an internal 200.
            Assert.Equal((100m, 105m), ((decimal)final.TotalRentabilidadBruta, (decimal)final.TotalRentabilidadNeta));
        }
    }

    [Collection("Presupuestos")]
    public class BuscarPresupuestoBlTests
    {
        [Fact]
        public void BuscarPorOrdenDeTrabajoYCliente()
        {
            var p = new Presupuesto();
            // The search only returns budgets of companies linked to the session user, so the link
            // is inserted first.
            Db.Insertar("ges_usuarios_empresas", new { GesUsuarioId = p.E.UsuarioId, GesEmpresaId = p.E.EmpresaId });
            var bl = new BuscarPresupuestoBl(p.E.Sesion);
            // The first argument picks the filter: 1 filters by work order id and 2 by budget id,
            // as the ids passed with each show.
            Assert.Equal(p.Id, Convert.ToInt64(Db.Filas(bl.ListarOpcionesPorFiltro<dynamic>(1, p.OtId, Catalogo.Buscar(null)).Result).Single()["Id"]));
            var cliente = Db.Valor<string>("SELECT NombreComercial FROM ges_clientes WHERE Id = @ClienteId", new { p.E.ClienteId });
            // The search text matches partially, such as the first five letters of the client's
            // trade name or the reference from its third character on.
            Assert.Equal(p.Referencia, (string)((dynamic)Db.Filas(bl.ListarOpcionesPorFiltro<dynamic>(2, p.Id, Catalogo.Buscar(cliente.Substring(0, 5))).Result).Single()).Referencia);
            Assert.Equal(p.Id, Convert.ToInt64(Db.Filas(bl.ListarOpcionesPorFiltro<dynamic>(1, p.OtId, Catalogo.Buscar(p.Referencia.Substring(2))).Result).Single()["Id"]));
            // The exact fields match the search text as it is, such as the state's name.
            var estado = Db.Valor<string>("SELECT e.Nombre FROM gen_estados_presupuestos e INNER JOIN pro_presupuestos p ON p.GenEstadoPresupuestoId = e.Id WHERE p.Id = @Id", new { p.Id });
            Assert.Equal(1, bl.ListarOpcionesPorFiltro<dynamic>(1, p.OtId, Catalogo.Buscar(estado)).RecordsTotal);
            // Another user, linked to the company but not to the client, sees none of it.
            long otro = BL.Tests.Trafico.Escenario.Usuario();
            Db.Insertar("ges_usuarios_empresas", new { GesUsuarioId = otro, GesEmpresaId = p.E.EmpresaId });
            Assert.Equal(0, new BuscarPresupuestoBl(Db.Sesion(otro)).ListarOpcionesPorFiltro<dynamic>(1, p.OtId, Catalogo.Buscar(null)).RecordsTotal);
        }
    }

    [Collection("Presupuestos")]
    public class PresupuestoItemImpuestoBlTests
    {
        [Fact]
        public void ImpuestosInternosYExternosDelItem()
        {
            var p = new Presupuesto();
            long item = p.Item("Impresión", 100m, 150m, impuestos: true);
            // 38 is 19 % of the internal 200 and 57 is 19 % of the external 300 of the single
            // item.
            Assert.Equal((38m, 57m), (PresupuestoItemImpuestoBl.CalcularTotalImpuestosInternos(item), PresupuestoItemImpuestoBl.CalcularTotalImpuestosExternos(item)));
            Assert.Equal(p.ImpuestoId, PresupuestoItemImpuestoBl.ListarImpuestosExternosIdPorItemId(item).Single());
            // Removing the external taxes leaves the internal tax link in place.
            PresupuestoItemImpuestoBl.EliminarExternos(item, null);
            Assert.Empty(PresupuestoItemImpuestoBl.ListarImpuestosExternosIdPorItemId(item));
            Assert.Equal(p.ImpuestoId, PresupuestoItemImpuestoBl.ListarImpuestosInternosIdPorItemId(item).Single());
        }
    }
}
