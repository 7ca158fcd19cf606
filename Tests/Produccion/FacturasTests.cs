/*
 * Tests client invoicing and payments, and the supplier-invoice cycle of a purchase order from
 * registration through review and payment. Facturable makes a client-approved budget and invoice
 * models whose tax is 19 % of the value, so every total checked below follows from those amounts.
 * Documento makes a purchase order with a supplier invoice and a reviewer user. Each test drives
 * the business classes through the fixture user's session and checks the resulting states with
 * static Consultar queries, in the order the flow needs: invoice before payment, send before
 * review. A cancelled payment or supplier invoice is restored by calling the same Cancelar again,
 * and the tests check when that is refused.
 */
using BL.Produccion;
using BL.Tests.Parametrizacion;
using PPE.Utils;
using static BL.Produccion.PresupuestoBl;

namespace BL.Tests.Produccion
{
    /// <summary>A budget approved by the client whose external cost is 357 (300 plus its 19 % tax), and invoice models for it.</summary>
    public class Facturable
    {
        public readonly Presupuesto P = new Presupuesto();

        public Facturable()
        {
            // impuestos: true gives the item the budget's tax, which ConsultarDetalleImpuesto
            // later reports as IVA.
            P.Item("Impresión", 100m, 150m, impuestos: true);
            // The state is set straight to AprobadoPorCliente.
            // SoloPresupuestosAprobadosOEnOrdenacion shows that an unapproved budget cannot be
            // invoiced.
            P.Estado(EstadoPresupuesto.AprobadoPorCliente);
            // Links the session's user to the budget's company, as FacturaPagoProveedorBlTests
            // also does before listing permitted companies.
            Db.Insertar("ges_usuarios_empresas", new { GesUsuarioId = P.E.UsuarioId, GesEmpresaId = P.E.EmpresaId });
        }

        /// <summary>
        /// Builds one invoice line for the budget's work order, product, client and company. VAT is
        /// 19 % of valor, so a value of 200 carries 38.
        /// </summary>
        public dynamic Factura(string numero, decimal valor) => Db.Modelo(new
        {
            ListaDatosFactura = new List<dynamic> { Db.Modelo(new
            {
                PresupuestoId = P.Id, OrdenTrabajoId = P.OtId, ProductoId = P.E.ProductoId, ClienteId = P.E.ClienteId, EmpresaId = P.E.EmpresaId, NumeroFactura = numero,
                FechaFactura = "10/01/2031", ValorFacturaSinIva = valor, ValorIvaFactura = valor * 0.19m
            }) }
        });

        /// <summary>
        /// Fails the test unless Crear returns Ok, then finds the new invoice's id by its number
        /// within this budget.
        /// </summary>
        public long Facturar(string numero, decimal valor)
        {
            Assert.Equal(TransactionState.Ok, new FacturaClienteBl(P.E.Sesion).Crear(Factura(numero, valor)).State);
            return Db.Valor<long>("SELECT Id FROM pro_facturas_clientes WHERE NumeroFactura = @numero AND ProPresupuestoId = @Id", new { numero, P.Id });
        }
    }

    [Collection("Presupuestos")]
    public class FacturaClienteBlTests
    {
        [Fact]
        public void FacturarEnPartesHastaElTotal()
        {
            var f = new Facturable();
            var bl = new FacturaClienteBl(f.P.E.Sesion);
            // 200 plus 38 of VAT invoices 238 of the 357, so 119 stays pending and the budget is
            // only partly invoiced.
            long primera = f.Facturar("FC-1", 200m);
            Assert.Equal(((long)EstadoPresupuesto.ParcialmenteFacturado, 119d), (ConsultarEstadoPresupuestoId(f.P.Id), (double)f.P.Bl.ConsultarValorPendienteFacturar(f.P.Id).Result));
            // 100 plus 19 of VAT adds 119, bringing the invoiced amount to 357, so the budget
            // becomes Facturado.
            long segunda = f.Facturar("FC-2", 100m);
            Assert.Equal((long)EstadoPresupuesto.Facturado, ConsultarEstadoPresupuestoId(f.P.Id));

            // With empty dates, the search for FC-1 returns a single row: the first invoice, with
            // its 238 total.
            dynamic fila = Db.Filas(bl.Listar<dynamic>(f.P.E.EmpresaId, f.P.E.ClienteId, f.P.E.ProductoId, f.P.OtId, "", "", Catalogo.Buscar("FC-1")).Result).Single();
            Assert.Equal((primera, 238m), (Convert.ToInt64(fila.IdFactura), (decimal)fila.Total));
            var hoy = DateTime.Today.ToString("dd/MM/yyyy");
            // The dates use the dd/MM/yyyy format; today as both bounds still finds both invoices.
            Assert.Equal(2, bl.Listar<dynamic>(f.P.E.EmpresaId, f.P.E.ClienteId, f.P.E.ProductoId, f.P.OtId, hoy, hoy, Catalogo.Buscar("FC")).RecordsTotal);
            // A range from the end of last year to the start of next year holds today's invoices too.
            Assert.Equal(2, bl.Listar<dynamic>(f.P.E.EmpresaId, f.P.E.ClienteId, f.P.E.ProductoId, f.P.OtId, "31/12/" + (DateTime.Today.Year - 1), "01/01/" + (DateTime.Today.Year + 1), Catalogo.Buscar("FC")).RecordsTotal);
            // The detail query returns the invoice number under Factura.
            Assert.Equal("FC-2", (string)((dynamic)bl.ConsultarDetalleFacturaCliente<dynamic>(segunda).Result).Factura);
            // The history is read by the budget's version and finds both invoices.
            Assert.Equal(2, bl.VerHistorico<dynamic>(f.P.VersionId, Catalogo.Buscar("FC")).RecordsTotal);
            // A new invoice is Registrada. Its value without VAT comes back as a double (200), and
            // its total with VAT as a decimal (238).
            Assert.Equal(("Registrada", 200d, 238m), (FacturaClienteBl.ConsultarEstadoFacturaCliente(primera), FacturaClienteBl.ConsultarValorFactura(primera), FacturaClienteBl.ConsultarValorTotalFactura(primera)));
            // The options for the client list the invoice numbers in order, FC-1 then FC-2.
            Assert.Equal(new[] { "FC-1", "FC-2" }, Catalogo.Textos(bl.ListarOpcionesPorPresupuesto<dynamic>(f.P.E.ClienteId)));
            Assert.Equal(f.P.Id, FacturaClienteBl.ConsultarIdPresupuesto(primera, f.P.E.ClienteId));
            // The client has a single product listed, and the company a single client.
            Assert.Equal(f.P.E.ProductoId, Convert.ToInt64(Db.Filas(bl.ConsultarProductos<dynamic>(f.P.E.ClienteId).Result).Single()["Value"]));
            Assert.Equal(f.P.E.ClienteId, Convert.ToInt64(Db.Filas(bl.ConsultarClientes<dynamic>(f.P.E.EmpresaId).Result).Single()["Value"]));
            // The year of the invoice date set in the model appears among the listed years.
            Assert.Contains(2031, Db.Filas(bl.ConsultarListaAnios<dynamic>().Result).Select(r => Convert.ToInt32(r["Text"])));
            Assert.Equal("IVA", (string)((dynamic)bl.ConsultarDetalleImpuesto<dynamic>(f.P.ImpuestoId).Result).Nombre);
            // Inserts a tax of type 3 under a name made by Db.Unico, to see which of the two lists
            // below contains it.
            long retencion = Db.Insertar("par_impuestos", new { Nombre = Db.Unico("Rete"), GenTipoImpuestoId = 3 });
            // The new tax must appear among the retention taxes and not among the rentable ones.
            Assert.Equal((true, false), (Db.Filas(bl.ConsultarImpuestosRetencion<dynamic>().Result).Any(r => Convert.ToInt64(r["Value"]) == retencion),
                                         Db.Filas(bl.ConsultarImpuestosRentables<dynamic>().Result).Any(r => Convert.ToInt64(r["Value"]) == retencion)));

            // Cancelling returns the budget to ordering in a new version.
            Assert.Equal(TransactionState.Ok, bl.Cancelar(segunda, f.P.Id).State);
            // Only the second invoice, worth 119, is cancelled; the first keeps its state.
            Assert.Equal(("Cancelada", (long)EstadoPresupuesto.EnOrdenacion), (FacturaClienteBl.ConsultarEstadoFacturaCliente(segunda), ConsultarEstadoPresupuestoId(f.P.Id)));
            // A partly paid invoice is neither cancelled nor activated.
            DAL.ADB.Update("UPDATE pro_facturas_clientes SET GenFacturaClienteEstadoId = 3 WHERE Id = @primera", new { primera });
            // Cancelling returns Error, and the invoice stays Pagada parcial.
            Assert.Equal((TransactionState.Error, "Pagada parcial"), (bl.Cancelar(primera, f.P.Id).State, FacturaClienteBl.ConsultarEstadoFacturaCliente(primera)));
            // The value keeps its cents.
            DAL.ADB.Update("UPDATE pro_facturas_clientes SET ValorFacturaSinIva = 200.25 WHERE Id = @primera", new { primera });
            // Read back as a double, 200.25 comes out exactly.
            Assert.Equal(200.25d, FacturaClienteBl.ConsultarValorFactura(primera));
        }

        [Fact]
        public void SoloPresupuestosAprobadosOEnOrdenacion()
        {
            var f = new Facturable();
            // InicialsinAprobar is neither an approved state nor the ordering state.
            f.P.Estado(EstadoPresupuesto.InicialsinAprobar);
            Assert.Equal(TransactionState.Error, new FacturaClienteBl(f.P.E.Sesion).Crear(f.Factura("FC-9", 10m)).State);
            // The failed Crear leaves no invoice row for the budget.
            Assert.Equal(0, Db.Valor<int>("SELECT COUNT(*) FROM pro_facturas_clientes WHERE ProPresupuestoId = @Id", new { f.P.Id }));
        }
    }

    [Collection("Presupuestos")]
    public class FacturaPagoClienteBlTests
    {
        [Fact]
        public void PagoParcialYTotal()
        {
            var f = new Facturable();
            // Invoices 300, which is 357 with VAT, so payments are measured against 357.
            long factura = f.Facturar("FC-1", 300m);
            var bl = new FacturaPagoClienteBl(f.P.E.Sesion);
            // Builds a payment on that invoice for the budget's client. Type Parcial is used every
            // time, even for the amount that completes the invoice.
            dynamic Pago(decimal valor, FacturaPagoClienteBl.TipoPagoFacturasClientes tipo) => Db.Modelo(new
            {
                FacturaId = factura, ValorPagado = valor, FechaPago = "20/01/2031", TipoPagoId = (long)tipo, ClienteId = f.P.E.ClienteId, PresupuestoId = f.P.Id
            });
            // A payment naming another client is refused, and nothing is stored.
            dynamic ajeno = Pago(100m, FacturaPagoClienteBl.TipoPagoFacturasClientes.Parcial);
            // The client id is set to 0, which is not the invoice's client.
            ajeno.ClienteId = 0L;
            Assert.Equal((TransactionState.Error, 0), (bl.Crear<dynamic>(ajeno).State, Db.Valor<int>("SELECT COUNT(*) FROM pro_facturas_pagos_clientes WHERE ProFacturaClienteId = @factura", new { factura })));
            // A first payment of 100 out of 357 leaves the invoice Pagada parcial and the budget
            // PagadoParcialmente.
            Transaction ts = bl.Crear<dynamic>(Pago(100m, FacturaPagoClienteBl.TipoPagoFacturasClientes.Parcial));
            long pago = Convert.ToInt64(ts.Result);
            Assert.Equal(("Pagada parcial", (long)EstadoPresupuesto.PagadoParcialmente), (FacturaClienteBl.ConsultarEstadoFacturaCliente(factura), ConsultarEstadoPresupuestoId(f.P.Id)));
            Assert.Equal(100m, FacturaClienteBl.ConsultarValorTotalPagoFactura(factura));
            dynamic fila = Db.Filas(bl.Listar<dynamic>(f.P.E.EmpresaId, f.P.E.ClienteId, null, null, Catalogo.Buscar("FC-1")).Result).Single();
            Assert.Equal((pago, 100m), (Convert.ToInt64(fila.IdPago), (decimal)fila.TotalPago));
            Assert.Equal("FC-1", (string)((dynamic)bl.ListarPorIdPagoFacturaCliente<dynamic>(pago).Result).NumeroFactura);
            // The payment leads back to its invoice, the invoice to its budget, and the payment's
            // value reads 100.
            Assert.Equal((factura, f.P.Id, 100m), (FacturaPagoClienteBl.ConsultarFacturaClienteIdPorPagoId(pago), FacturaPagoClienteBl.ConsultarPresupuestoIdPorFacturaClienteId(factura), FacturaPagoClienteBl.ConsultarValorPagoCliente(pago)));

            // The rest of the invoice pays it in full.
            bl.Crear<dynamic>(Pago(257m, FacturaPagoClienteBl.TipoPagoFacturasClientes.Parcial));
            // 100 plus 257 equals the 357 total, so the invoice is Pagada total and the budget
            // Pagado.
            Assert.Equal(("Pagada total", (long)EstadoPresupuesto.Pagado), (FacturaClienteBl.ConsultarEstadoFacturaCliente(factura), ConsultarEstadoPresupuestoId(f.P.Id)));
            // Any further payment, even 1, is refused once the invoice is paid in full.
            Assert.Equal(TransactionState.Error, bl.Crear<dynamic>(Pago(1m, FacturaPagoClienteBl.TipoPagoFacturasClientes.Parcial)).State);

            // Cancelling a registered payment marks it cancelled, and the invoice partly paid by the payment that remains.
            Assert.Equal(TransactionState.Ok, bl.Cancelar(pago).State);
            Assert.Equal(((long)FacturaPagoClienteBl.EstadoPagosClientes.Cancelado, "Pagada parcial", (long)EstadoPresupuesto.PagadoParcialmente),
                (FacturaPagoClienteBl.ConsultarEstadoPago(pago), FacturaClienteBl.ConsultarEstadoFacturaCliente(factura), ConsultarEstadoPresupuestoId(f.P.Id)));
            // With the 100 payment cancelled, only 257 counts toward the invoice.
            Assert.Equal(257m, FacturaClienteBl.ConsultarValorTotalPagoFactura(factura));
            // Restoring it is refused, and nothing changes, while it would overpay the invoice or the invoice is paid in full.
            long parcial = Convert.ToInt64(bl.Crear<dynamic>(Pago(50m, FacturaPagoClienteBl.TipoPagoFacturasClientes.Parcial)).Result);
            // With another 50 paid, the total is 257 + 50 = 307. Restoring the 100 would make 407,
            // over 357, so Cancelar returns this message and the payment stays cancelled.
            Assert.Equal(("El pago sobre pasa el total de la factura", (long)FacturaPagoClienteBl.EstadoPagosClientes.Cancelado), (bl.Cancelar(pago).Message, FacturaPagoClienteBl.ConsultarEstadoPago(pago)));
            // A second 50 brings the paid total to exactly 357. Restoring the 100 is refused now
            // that the invoice is paid in full, and the total stays 357.
            long total = Convert.ToInt64(bl.Crear<dynamic>(Pago(50m, FacturaPagoClienteBl.TipoPagoFacturasClientes.Parcial)).Result);
            Assert.Equal((TransactionState.Error, 357m), (bl.Cancelar(pago).State, FacturaClienteBl.ConsultarValorTotalPagoFactura(factura)));
            // Cancelling both 50 payments brings the paid total back down to 257, leaving room for
            // the 100.
            bl.Cancelar(total);
            bl.Cancelar(parcial);
            // Restoring it pays the invoice in full again.
            Assert.Equal(TransactionState.Ok, bl.Cancelar(pago).State);
            // 257 + 100 = 357 again, so the invoice is back to Pagada total.
            Assert.Equal(("Pagada total", 357m), (FacturaClienteBl.ConsultarEstadoFacturaCliente(factura), FacturaClienteBl.ConsultarValorTotalPagoFactura(factura)));
        }
    }

    [Collection("Presupuestos")]
    public class FacturaProveedorBlTests
    {
        [Fact]
        public void FacturaDeLaOrdenDeCompra()
        {
            var o = new Ordenes();
            // Creates the purchase order for the fixture's one item; it is then found through its
            // budget.
            new PresupuestoOrdenCompraBl(o.P.E.Sesion).Crear(o.Modelo(new[] { o.ItemId }));
            long orden = Db.Valor<long>("SELECT Id FROM pro_presupuestos_ordenes_compras WHERE ProPresupuestoId = @Id", new { o.P.Id });
            var bl = new FacturaProveedorBl(o.P.E.Sesion);
            // The advances made on the order's item are listed under the order.
            var a = new Anticipo(o.P, o.ItemId);
            long segundo = Convert.ToInt64(new PresupuestoItemAnticipoBl(o.P.E.Sesion).Crear<dynamic>(a.Modelo(10m)).Result);
            Assert.Equal(new[] { a.Id, segundo }, Db.Filas(bl.ListarAnticipo<dynamic>(orden, Catalogo.Buscar(null)).Result).Select(r => Convert.ToInt64(r["NumeroAnticipo"])));
            var numero = Db.Unico("FP-");
            // The local function captures the variable numero rather than its value, so giving
            // numero a new value later changes the next model. The amounts are fixed: 200 plus 38
            // of tax gives 238.
            dynamic Factura() => Db.Modelo(new
            {
                OrdenCompra = orden, TipoDocumento = 1L, NumeroDocumento = numero, FechaDocumento = "05/02/2031", FechaVencimientoDocumento = "05/03/2031", ValorDocumento = 200m,
                ImpuestoDocumento = 38m, ValorTotalDocumento = 238m, Observacion = "", ListaAdjuntos = new List<dynamic> { Db.Modelo(new { Nombre = "factura.pdf" }) }, AdjuntoComprimido = ""
            });
            Transaction ts = bl.Crear<dynamic>(Factura());
            long factura = Convert.ToInt64(ts.Result);
            // Registering the invoice leaves the order FacturadaPendientePorAprobar.
            Assert.Equal((long)PresupuestoOrdenCompraBl.EstadoPresupuestoOrdenCompra.FacturadaPendientePorAprobar, PresupuestoOrdenCompraBl.ConsultarEstadoOrdenCompra(orden));
            // A second invoice with the same number on the same order is refused.
            Assert.Equal(TransactionState.Error, bl.Crear<dynamic>(Factura()).State);

            Assert.Equal(238m, (decimal)((dynamic)Db.Filas(bl.ListarPorId<dynamic>(factura, Catalogo.Buscar(numero)).Result).Single()).ValorTotalDocumento);
            Assert.Equal(factura, Convert.ToInt64(((dynamic)bl.ConsultarFactura<dynamic>(orden).Result).FacturaId));
            Assert.Equal(numero, (string)((dynamic)bl.ListarPorOrdenCompra<dynamic>(orden).Result).NumeroFactura);
            Assert.Equal(factura, Convert.ToInt64(((dynamic)bl.ConsultarFacturaOrden<dynamic>(orden, "").Result).Id));
            Assert.Equal(1, bl.Listar<dynamic>(Catalogo.Buscar(numero)).RecordsTotal);
            // A newly registered supplier invoice reports the state code REG, along with the id of
            // its order.
            Assert.Equal(("REG", orden), (FacturaProveedorBl.ConsultarEstado(factura), FacturaProveedorBl.ConsultarPresupuestoOrdenCompraId(factura)));

            // Cancelling the invoice sets it to CAN and returns the order to Registrada.
            Assert.Equal(TransactionState.Ok, bl.Cancelar(orden, factura).State);
            Assert.Equal(("CAN", (long)PresupuestoOrdenCompraBl.EstadoPresupuestoOrdenCompra.Registrada), (FacturaProveedorBl.ConsultarEstado(factura), PresupuestoOrdenCompraBl.ConsultarEstadoOrdenCompra(orden)));
            // Once the order has another invoice, the cancelled one is not restored, and the caller is told so.
            numero = Db.Unico("FP-");
            // The new number lets another invoice register on the same order.
            var nueva = bl.Crear<dynamic>(Factura());
            Assert.Equal(TransactionState.Ok, nueva.State);
            // Calling Cancelar again on the cancelled invoice now fails, and it stays CAN.
            Assert.Equal((TransactionState.Error, "CAN"), (bl.Cancelar(orden, factura).State, FacturaProveedorBl.ConsultarEstado(factura)));
            // The order's invoice is the new one, not the cancelled one.
            Assert.Equal(Convert.ToInt64(nueva.Result), Convert.ToInt64(((dynamic)bl.ConsultarFactura<dynamic>(orden).Result).FacturaId));
        }
    }
}

namespace BL.Tests.Produccion
{
    /// <summary>A purchase order of an approved budget with a supplier's invoice on it, made through FacturaProveedorBl.Crear, and a reviewer.</summary>
    public class Documento
    {
        public readonly Ordenes O = new Ordenes();
        /// <summary>
        /// Revisor is a separate user id: the person the document is sent to, who then approves or
        /// rejects it.
        /// </summary>
        public readonly long OrdenId, FacturaId, Revisor = BL.Tests.Trafico.Escenario.Usuario();
        /// <summary>
        /// Number of the supplier invoice, used again when searching for it.
        /// </summary>
        public readonly string Numero = Db.Unico("FP-");

        public Documento()
        {
            new PresupuestoOrdenCompraBl(O.P.E.Sesion).Crear(O.Modelo(new[] { O.ItemId }));
            OrdenId = Db.Valor<long>("SELECT Id FROM pro_presupuestos_ordenes_compras WHERE ProPresupuestoId = @Id", new { O.P.Id });
            // Registers the invoice on the order with no attachments and keeps its id from the
            // result.
            FacturaId = Convert.ToInt64(new FacturaProveedorBl(O.P.E.Sesion).Crear<dynamic>(Db.Modelo(new
            {
                OrdenCompra = OrdenId, TipoDocumento = 1L, NumeroDocumento = Numero, FechaDocumento = "05/02/2031", FechaVencimientoDocumento = "05/03/2031", ValorDocumento = 200m,
                ImpuestoDocumento = 38m, ValorTotalDocumento = 238m, Observacion = "", ListaAdjuntos = new List<dynamic>(), AdjuntoComprimido = ""
            })).Result);
            // Gives the reviewer's person a mail address, which the send returns as its recipient.
            DAL.ADB.Update("UPDATE ges_personas SET Correo = 'r@localhost' WHERE Id = (SELECT GesPersonaId FROM ges_usuarios WHERE Id = @Revisor)", new { Revisor });
        }

        /// <summary>
        /// The payload used to send, approve and reject: one reviewer and one document, with its
        /// order and an observation, and CheckTodo off.
        /// </summary>
        public dynamic Lista(string observacion = "") => Db.Modelo(new
        {
            CheckTodo = false, ListaUsuario = new List<long> { Revisor },
            ListaDocumento = new List<dynamic> { Db.Modelo(new { FacturaId, OrdenCompraId = OrdenId, Observacion = observacion }) }
        });

        /// <summary>
        /// Fails the test unless the budget user's send returns Ok.
        /// </summary>
        public void Enviar() => Assert.Equal(TransactionState.Ok, new EnviarDocumentoBl(O.P.E.Sesion).EnviarDocumento<dynamic>(Lista()).State);
    }

    [Collection("Presupuestos")]
    public class EnviarDocumentoBlTests
    {
        [Fact]
        public void EnviarAUnRevisorConNumeroDeCorte()
        {
            var d = new Documento();
            var bl = new EnviarDocumentoBl(d.O.P.E.Sesion);
            // Before sending, the document is listed for the order under the invoice's number. The
            // same filter arguments are used again after the send.
            Assert.Equal(d.Numero, (string)((dynamic)Db.Filas(bl.ListarDocumento<dynamic>(1, d.OrdenId.ToString(), Catalogo.Buscar(null)).Result).Single()).Numero);
            // The cut number is read before sending, because the send stores the current value on
            // the sent row and then advances it by one.
            long corte = EnviarDocumentoBl.ConsultarNumeroCorte();
            Transaction ts = bl.EnviarDocumento<dynamic>(d.Lista());
            // The result holds the single recipient address set in the constructor, and the
            // invoice moves to ENR.
            Assert.Equal(("r@localhost", "ENR"), (((IEnumerable<string>)ts.Result).Single(), FacturaProveedorBl.ConsultarEstado(d.FacturaId)));
            Assert.Equal(corte, Db.Valor<long>("SELECT NumeroCorte FROM pro_facturas_enviadas WHERE ProFacturaId = @FacturaId", new { d.FacturaId }));
            Assert.Equal(corte + 1, EnviarDocumentoBl.ConsultarNumeroCorte());
            // A document that has been sent drops out of the list of documents to send.
            Assert.Empty(Db.Filas(bl.ListarDocumento<dynamic>(1, d.OrdenId.ToString(), Catalogo.Buscar(null)).Result));
            // The history is searched by the supplier's name followed by " SAS".
            Assert.Equal(1, bl.ListarHistoricoDocumento<dynamic>(0, null, Catalogo.Buscar(d.O.Proveedor.Nombre + " SAS")).RecordsTotal);
        }
    }

    [Collection("Presupuestos")]
    public class RevisarDocumentoBlTests
    {
        [Fact]
        public void AprobarORechazarLoRecibido()
        {
            var d = new Documento();
            d.Enviar();
            // The reviewer works through a session of their own.
            var bl = new RevisarDocumentoBl(Db.Sesion(d.Revisor));
            // With empty dates, the sent invoice is listed under DocumentoId.
            Assert.Equal(d.FacturaId, Convert.ToInt64(Db.Filas(bl.ListarDocumento<dynamic>(0, "", "", Catalogo.Buscar(null)).Result).Single()["DocumentoId"]));
            // A range from today to tomorrow also finds it.
            Assert.Single(Db.Filas(bl.ListarDocumento<dynamic>(0, DateTime.Today.ToString("dd/MM/yyyy"), DateTime.Today.AddDays(1).ToString("dd/MM/yyyy"), Catalogo.Buscar(null)).Result));
            Assert.Single(Db.Filas(bl.ListarTodosDocumentos<dynamic>().Result));
            // Someone the document was not sent to cannot approve it.
            Assert.NotEqual(TransactionState.Created, new RevisarDocumentoBl(d.O.P.E.Sesion).AprobarDocumento<dynamic>(d.Lista()).State);
            // Created is the state returned when approval succeeds. The invoice becomes APR and
            // shows once in the reviewer's history.
            Assert.Equal(TransactionState.Created, bl.AprobarDocumento<dynamic>(d.Lista()).State);
            Assert.Equal("APR", FacturaProveedorBl.ConsultarEstado(d.FacturaId));
            Assert.Equal(1, bl.ListarHistoricoDocumento<dynamic>(0, null, "", "", Catalogo.Buscar(null)).RecordsTotal);

            // A second document with its own reviewer is rejected with an observation and moves to
            // REC.
            var otro = new Documento();
            otro.Enviar();
            Assert.Equal(TransactionState.Created, new RevisarDocumentoBl(Db.Sesion(otro.Revisor)).RechazarDocumento<dynamic>(otro.Lista("Falta el RUT")).State);
            Assert.Equal("REC", FacturaProveedorBl.ConsultarEstado(otro.FacturaId));
        }
    }

    [Collection("Presupuestos")]
    public class FacturaPagoProveedorBlTests
    {
        [Fact]
        public void PagarYCancelarElPago()
        {
            var d = new Documento();
            var e = d.O.P.E;
            // Links the user to the company, after which the company appears among the permitted
            // ones.
            Db.Insertar("ges_usuarios_empresas", new { GesUsuarioId = e.UsuarioId, GesEmpresaId = e.EmpresaId });
            var bl = new FacturaPagoProveedorBl(e.Sesion);
            Assert.Contains(e.EmpresaId, Db.Filas(bl.ListarOpcionesEmpresasPermitidas<dynamic>().Result).Select(r => Convert.ToInt64(r["Value"])));
            // The company has one client, the client one product, and that chain one work order.
            Assert.Equal(e.ClienteId, Convert.ToInt64(Db.Filas(bl.ConsultarClientes<dynamic>(e.EmpresaId).Result).Single()["Value"]));
            Assert.Equal(e.ProductoId, Convert.ToInt64(Db.Filas(bl.ConsultarProductos<dynamic>(e.ClienteId).Result).Single()["Value"]));
            Assert.Equal(d.O.P.OtId, Convert.ToInt64(Db.Filas(bl.ConsultarOt<dynamic>(e.EmpresaId, e.ClienteId, e.ProductoId).Result).Single()["Value"]));

            // Pays the full 238 of the invoice; the result is the payment's id.
            Transaction ts = bl.Crear<dynamic>(Db.Modelo(new
            {
                NumeroOrdenCompra = d.OrdenId, NumeroFacturaProveedorId = d.FacturaId, TotalFactura = 238m, ValorIvaFactura = 0m, TotalPago = 238m, FechaPago = "10/03/2031",
                ListaAdjuntos = new List<dynamic>(), AdjuntoComprimido = (string)null
            }));
            long pago = Convert.ToInt64(ts.Result);
            // The payment leaves the order Pagada and the payment Registrado.
            Assert.Equal(("Pagada", "Registrado"), (FacturaPagoProveedorBl.ConsultarEstadoOrdenCompra(d.OrdenId), FacturaPagoProveedorBl.ConsultarEstadoPago(pago)));
            // The listing found by the invoice number shows this payment under NumeroPago.
            Assert.Equal(pago, Convert.ToInt64(((dynamic)Db.Filas(bl.Listar<dynamic>(e.EmpresaId, e.ClienteId, null, null, Catalogo.Buscar(d.Numero)).Result).Single()).NumeroPago));
            Assert.NotNull(bl.ListarPorIdPagoProveedor<dynamic>(pago).Result);

            // Cancelling with an observation sets the payment to Cancelado, the invoice back to
            // Registrada and the order back to Facturada.
            Assert.Equal(TransactionState.Ok, bl.CancelarPagoProveedor(Db.Modelo(new { idPagoProveedor = pago, idFactura = d.FacturaId, idOrdenCompra = d.OrdenId, Observacion = "Error" })).State);
            Assert.Equal(("Cancelado", "Registrada", "Facturada"), (FacturaPagoProveedorBl.ConsultarEstadoPago(pago), FacturaPagoProveedorBl.ConsultarEstadoFactura(d.FacturaId), FacturaPagoProveedorBl.ConsultarEstadoOrdenCompra(d.OrdenId)));

            // A payment whose order is already invoiced again is cancelled as well.
            pago = Convert.ToInt64(bl.Crear<dynamic>(Db.Modelo(new
            {
                NumeroOrdenCompra = d.OrdenId, NumeroFacturaProveedorId = d.FacturaId, TotalFactura = 238m, ValorIvaFactura = 0m, TotalPago = 238m, FechaPago = "11/03/2031",
                ListaAdjuntos = new List<dynamic>(), AdjuntoComprimido = (string)null
            })).Result);
            DAL.ADB.Update("UPDATE pro_presupuestos_ordenes_compras SET GenPresupuestoOrdenCompraEstadoId = @Facturada WHERE Id = @OrdenId",
                new { Facturada = (int)PresupuestoOrdenCompraBl.EstadoPresupuestoOrdenCompra.Facturada, d.OrdenId });
            // Cancelling still returns Ok with the order forced to Facturada, and the payment ends
            // Cancelado.
            Assert.Equal(TransactionState.Ok, bl.CancelarPagoProveedor(Db.Modelo(new { idPagoProveedor = pago, idFactura = d.FacturaId, idOrdenCompra = d.OrdenId, Observacion = "Error" })).State);
            Assert.Equal("Cancelado", FacturaPagoProveedorBl.ConsultarEstadoPago(pago));
        }
    }
}
