/*
 * Tests the approval flows built on a hierarchy of two groups, each with one approver. The
 * Aprobadores fixture stores the hierarchy through JerarquiaAprobacionBl.Crear. Each test then
 * opens a request through one approval class, checks the state it gives the budget, advance,
 * legalization or invoice, and lets Aprobadores.Aprobar answer it as the first approver and then
 * the second. Aprobadores.Recorrer packs that sequence for the budget-state requests; it takes the
 * approval class as a factory from session to instance, plus the name of the field that identifies
 * the answering approver's row. Solicitud opens an internal budget request and reads back its
 * group and approver ids, so the lower-level static queries can be checked on their own. Every
 * test class shares the "Presupuestos" collection, so xUnit runs them one after another instead of
 * in parallel.
 */
using BL.Gestion;
using BL.Produccion;
using BL.Tests.Parametrizacion;
using PPE.Utils;
using static BL.Gestion.JerarquiaAprobacionBl;
using static BL.Produccion.PresupuestoBl;

namespace BL.Tests.Produccion
{
    /// <summary>
    /// The company's approval hierarchy of one type, made through JerarquiaAprobacionBl.Crear, with two groups of one
    /// approver each for profitability above 10 %; Aprobar walks a request through both with the class's own calls.
    /// </summary>
    public class Aprobadores
    {
        /// <summary>
        /// Each approver gets a separate user id from Escenario.Usuario, so the two can be told
        /// apart in every list, session and answer below.
        /// </summary>
        public readonly long Primero = BL.Tests.Trafico.Escenario.Usuario(), Segundo = BL.Tests.Trafico.Escenario.Usuario();

        /// <param name="posicion">The profitability position of both groups.</param>
        /// <param name="segundoAntes">Stores the second group before the first, so their ids do not follow their order.</param>
        public Aprobadores(long empresaId, JerarquiaAprobacionTipo tipo, int posicion = 1, bool segundoAntes = false)
        {
            // Builds one group model with a single approver. Both groups take the one position
            // passed to the constructor, cast to a nullable int;
            // SinGruposParaSuRentabilidadNoSeSolicita moves them to 2 through it.
            dynamic Grupo(string nombre, int orden, long usuario) => Db.Modelo(new { Grupo = nombre, Orden = orden, PosicionRentabilidadId = (int?)posicion, Usuarios = new[] { usuario } });
            var grupos = new List<dynamic> { Grupo("Primero", 1, Primero), Grupo("Segundo", 2, Segundo) };
            // Reversing the list stores the group with Orden 2 first, so it takes the lower id.
            // Tests that pass segundoAntes therefore check that turns follow Orden and not storage
            // order.
            if (segundoAntes)
                grupos.Reverse();
            // The hierarchy is limited to this company, with null client and cost-center lists and
            // a 10 % profitability threshold. A failing Crear stops the fixture at the assertion
            // that follows, before any test uses it.
            Transaction ts = new JerarquiaAprobacionBl(Db.Sesion()).Crear(Db.Modelo(new
            {
                JerarquiaAprobacionTipoId = (long)tipo, Empresas = new[] { empresaId }, Clientes = (long[])null, CentrosCosto = (long[])null, PorcentajeRentabilidad = 10f,
                Grupos = grupos
            }));
            Assert.Equal(TransactionState.Ok, ts.State);
        }

        /// <summary>Asserts that the next approvers listed are the first group's user alone.</summary>
        public void SiguienteEsElPrimero(Transaction siguientes) => Assert.Equal(
            Db.Valor<string>("SELECT gp.NombreCompleto FROM ges_usuarios gu INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId WHERE gu.Id = @Primero", new { Primero }),
            (string)Db.Filas(siguientes.Result).Single()["NombreCompleto"]);

        /// <summary>Answers the request as each approver in turn, from their own list, where the second sees it only at their turn, and returns the request's id.</summary>
        public long Aprobar(Func<dynamic, dynamic> bl, string campo, AprobacionBl.AprobacionStatus segunda = AprobacionBl.AprobacionStatus.Aprobado,
            TransactionState exito = TransactionState.Ok)
        {
            // Before anyone answers, the second approver's own list must be empty. This shows the
            // request reaches the second group only after the first has answered.
            Assert.Equal(0, ((Transaction)bl(Db.Sesion(Segundo)).Listar<dynamic>(Catalogo.Buscar(null), (long?)null)).RecordsTotal);
            long id = 0;
            // The first approver always approves and only the second answer varies, so a rejection
            // is always tested at the last group.
            foreach (var (usuario, respuesta) in new[] { (Primero, AprobacionBl.AprobacionStatus.Aprobado), (Segundo, segunda) })
            {
                // Each approver reads their pending list through a session of their own. Single
                // fails unless exactly one request shows, so the second approver must see it once
                // the first has answered.
                Transaction lista = bl(Db.Sesion(usuario)).Listar<dynamic>(Catalogo.Buscar(null), (long?)null);
                IDictionary<string, object> fila = Db.Filas(lista.Result).Single();
                // Both turns list the same request, so the id kept from the last turn is the
                // request's id that the method returns.
                id = Convert.ToInt64(fila["Id"]);
                IDictionary<string, object> modelo = Db.Modelo(new { AprobacionStatusId = (long)respuesta, Observaciones = "Revisado" });
                // The value under campo identifies this approver's entry in the request, and the
                // answer must carry it. The name differs by class, for example
                // AprobacionCierrePresupuestoGrupoUsuarioId for closures, so the caller passes it.
                modelo[campo] = fila[campo];
                Transaction ts = bl(Db.Sesion(usuario)).Responder((dynamic)modelo);
                // The same expected state is required of both answers; classes whose answers end
                // in Commited pass that state as exito. The transaction's message is shown when
                // the check fails.
                Assert.True(ts.State == exito, ts.Message);
            }
            return id;
        }

        /// <summary>
        /// A budget-state request through its class: opened on a new budget (of the quotation type for quotations), it puts
        /// the budget in the pending state, is listed, walked through both approvers and leaves the budget in the final state.
        /// </summary>
        public static void Recorrer(JerarquiaAprobacionTipo tipo, Func<dynamic, dynamic> bl, string campo, EstadoPresupuesto pendiente, EstadoPresupuesto final,
            AprobacionBl.AprobacionStatus segunda, TransactionState exito = TransactionState.Ok)
        {
            // Quotation requests need a budget of the quotation type; every other hierarchy type
            // uses a plain budget.
            var p = new Presupuesto(tipo == JerarquiaAprobacionTipo.Cotizacion ? TipoPresupuesto.Cotizacion : TipoPresupuesto.Presupuesto);
            p.Item("Impresión", 100m, 150m);
            // Passing segundoAntes means every Recorrer run also checks that the group first by
            // Orden is asked first, even though it was stored second.
            var a = new Aprobadores(p.E.EmpresaId, tipo, segundoAntes: true);
            // Crear's result is the request id, and every later call below uses it.
            long id = Convert.ToInt64(((Transaction)bl(p.E.Sesion).Crear(Db.Modelo(new { PresupuestoId = p.Id }))).Result);
            Assert.Equal((long)pendiente, ConsultarEstadoPresupuestoId(p.Id));
            a.SiguienteEsElPrimero(bl(p.E.Sesion).ListarUsuariosSiguientesPendientesPorAprobar<dynamic>(id));
            // Consultar must return the request together with the budget it was opened for.
            Assert.Equal(p.Id, Convert.ToInt64(((dynamic)((Transaction)bl(p.E.Sesion).Consultar<dynamic>(id)).Result).PresupuestoId));
            a.Aprobar(bl, campo, segunda, exito);
            Assert.Equal((long)final, ConsultarEstadoPresupuestoId(p.Id));
            // The request's final status must equal the second approver's answer, since the first
            // one always approves.
            Assert.Equal((long)segunda, Convert.ToInt64(((Transaction)bl(p.E.Sesion).ConsultarStatus(id)).Result));
            // ListarJerarquia is keyed by the budget id for these classes. It must list two
            // entries, as many as the groups the fixture made.
            Assert.Equal(2, ((Transaction)bl(p.E.Sesion).ListarJerarquia<dynamic>(p.Id, Catalogo.Todo())).RecordsTotal);
        }
    }

    [Collection("Presupuestos")]
    public class AprobacionPresupuestoBlTests
    {
        [Fact]
        public void AprobacionInternaEnDosGrupos()
        {
            var p = new Presupuesto();
            p.Item("Impresión", 100m, 150m);
            var bl = new AprobacionPresupuestoBl(p.E.Sesion);
            // Before the company has any hierarchy of this type, Crear refuses the request and
            // returns this message.
            Assert.Equal("No se ha parametrizado la jerarquía de aprobación, comuníquese en el administrador.", bl.Crear(Db.Modelo(new { PresupuestoId = p.Id })).Message);
            var a = new Aprobadores(p.E.EmpresaId, JerarquiaAprobacionTipo.PresupuestoInterno);
            Transaction ts = bl.Crear(Db.Modelo(new { PresupuestoId = p.Id }));
            long id = Convert.ToInt64(ts.Result);
            Assert.Equal((long)EstadoPresupuesto.PendienteDeAprobacion, ConsultarEstadoPresupuestoId(p.Id));
            // Exactly one user is listed as the next to approve when the request opens.
            Assert.Single(Db.Filas(bl.ListarUsuariosSiguientesPendientesPorAprobar<dynamic>(id).Result));
            // Consultar reports the company by its NombreComercial, read here straight from
            // ges_empresas.
            Assert.Equal(Db.Valor<string>("SELECT NombreComercial FROM ges_empresas WHERE Id = @EmpresaId", new { p.E.EmpresaId }), (string)((dynamic)bl.Consultar<dynamic>(id).Result).Empresa);
            // An answer from someone who is not the pending approver is refused.
            var ajeno = new AprobacionPresupuestoBl(Db.Sesion(a.Segundo)).Responder(Db.Modelo(new { AprobacionPresupuestoGrupoUsuarioId = Db.Valor<long>("SELECT MIN(Id) FROM pro_aprobaciones_grupos_usuarios WHERE ProAprobacionId = @id", new { id }), AprobacionStatusId = 2L, Observaciones = "" }));
            // The answer names the request's lowest-id approver row, but the session is the second
            // approver's. The refusal comes back as this generic message rather than a specific
            // one.
            Assert.Equal("Ocurrio un error, por favor vuelva actualizar la página.", ajeno.Message);

            // Aprobar receives a factory, so each approver's calls run on an instance built with
            // that approver's session.
            a.Aprobar(s => new AprobacionPresupuestoBl(s), "AprobacionPresupuestoGrupoUsuarioId");
            // Once both internal groups approve, the budget moves on to wait for the client's
            // approval.
            Assert.Equal((long)EstadoPresupuesto.PendienteDeAprobacionCliente, ConsultarEstadoPresupuestoId(p.Id));
            Assert.Equal((long)AprobacionBl.AprobacionStatus.Aprobado, (long?)bl.ConsultarStatus(id).Result);
            // Two entries are listed, one for each group in the fixture.
            Assert.Equal(2, bl.ListarJerarquia<dynamic>(p.Id, Catalogo.Todo()).RecordsTotal);
        }

        [Fact]
        public void UnRechazoDevuelveElPresupuesto()
        {
            var p = new Presupuesto();
            p.Item("Impresión", 100m, 150m);
            var a = new Aprobadores(p.E.EmpresaId, JerarquiaAprobacionTipo.PresupuestoInterno);
            new AprobacionPresupuestoBl(p.E.Sesion).Crear(Db.Modelo(new { PresupuestoId = p.Id }));
            // The first approver approves and the second rejects. A rejection at the last group is
            // enough to set the budget to Rechazado.
            a.Aprobar(s => new AprobacionPresupuestoBl(s), "AprobacionPresupuestoGrupoUsuarioId", AprobacionBl.AprobacionStatus.Rechazado);
            Assert.Equal((long)EstadoPresupuesto.Rechazado, ConsultarEstadoPresupuestoId(p.Id));
        }

        [Fact]
        public void ElTurnoSigueElOrdenDeLosGrupos()
        {
            var p = new Presupuesto();
            p.Item("Impresión", 100m, 150m);
            // The second group is stored first here, to show that the order of turns comes from
            // Orden.
            var a = new Aprobadores(p.E.EmpresaId, JerarquiaAprobacionTipo.PresupuestoInterno, segundoAntes: true);
            var bl = new AprobacionPresupuestoBl(p.E.Sesion);
            Transaction ts = bl.Crear(Db.Modelo(new { PresupuestoId = p.Id }));
            Assert.Equal(TransactionState.Ok, ts.State);
            // Even with the storage order reversed, the first approver by Orden must be the only
            // one listed next. Aprobar then checks that this approver is the first able to answer.
            a.SiguienteEsElPrimero(bl.ListarUsuariosSiguientesPendientesPorAprobar<dynamic>(Convert.ToInt64(ts.Result)));
            a.Aprobar(s => new AprobacionPresupuestoBl(s), "AprobacionPresupuestoGrupoUsuarioId");
        }

        [Fact]
        public void SinGruposParaSuRentabilidadNoSeSolicita()
        {
            var p = new Presupuesto();
            p.Item("Impresión", 100m, 150m);
            // Both groups sit at position 2 instead of the default 1, so the budget's
            // profitability matches no group.
            new Aprobadores(p.E.EmpresaId, JerarquiaAprobacionTipo.PresupuestoInterno, posicion: 2);
            // Crear must fail, and the budget must not move into the pending state.
            Assert.NotEqual(TransactionState.Ok, new AprobacionPresupuestoBl(p.E.Sesion).Crear(Db.Modelo(new { PresupuestoId = p.Id })).State);
            Assert.NotEqual((long)EstadoPresupuesto.PendienteDeAprobacion, ConsultarEstadoPresupuestoId(p.Id));
        }
    }

    [Collection("Presupuestos")]
    public class AprobacionCotizacionBlTests
    {
        /// <summary>
        /// For quotations the pending state is CotizacionPendientePorAprobar, and approval by both
        /// groups leaves the quotation CotizacionAprobada.
        /// </summary>
        [Fact]
        public void CotizacionAprobada() => Aprobadores.Recorrer(JerarquiaAprobacionTipo.Cotizacion, s => new AprobacionCotizacionBl(s), "AprobacionPresupuestoGrupoUsuarioId",
            EstadoPresupuesto.CotizacionPendientePorAprobar, EstadoPresupuesto.CotizacionAprobada, AprobacionBl.AprobacionStatus.Aprobado);
    }

    [Collection("Presupuestos")]
    public class AprobacionCierrePresupuestoBlTests
    {
        /// <summary>
        /// For closures the second approver rejects, which moves the budget from PendienteDeCierre
        /// to CierreRechazado. The answer field is the closure-specific one.
        /// </summary>
        [Fact]
        public void CierreRechazado() => Aprobadores.Recorrer(JerarquiaAprobacionTipo.CierrePresupuesto, s => new AprobacionCierrePresupuestoBl(s), "AprobacionCierrePresupuestoGrupoUsuarioId",
            EstadoPresupuesto.PendienteDeCierre, EstadoPresupuesto.CierreRechazado, AprobacionBl.AprobacionStatus.Rechazado);
    }

    [Collection("Presupuestos")]
    public class AprobacionCancelacionPresupuestoBlTests
    {
        /// <summary>
        /// Cancellation answers are expected to end in Commited rather than Ok. Approval by both
        /// groups leaves the budget Cancelado.
        /// </summary>
        [Fact]
        public void CancelacionAprobada() => Aprobadores.Recorrer(JerarquiaAprobacionTipo.CancelacionPresupuesto, s => new AprobacionCancelacionPresupuestoBl(s), "AprobacionCancelacionPresupuestoGrupoUsuarioId",
            EstadoPresupuesto.PendienteDeCancelacion, EstadoPresupuesto.Cancelado, AprobacionBl.AprobacionStatus.Aprobado, TransactionState.Commited);
    }

    [Collection("Presupuestos")]
    public class AprobacionAnticipoBlTests
    {
        [Fact]
        public void AnticipoAprobado()
        {
            var an = new Anticipo();
            var a = new Aprobadores(an.P.E.EmpresaId, JerarquiaAprobacionTipo.Anticipos, segundoAntes: true);
            var bl = new AprobacionAnticipoBl(an.P.E.Sesion);
            // The request carries both the budget id and the advance id, and opening it puts the
            // advance EnAprobacion.
            long id = Convert.ToInt64(bl.Crear(Db.Modelo(new { PresupuestoId = an.P.Id, AnticipoId = an.Id })).Result);
            Assert.Equal((long)PresupuestoItemAnticipoBl.TipoEstadoAnticipo.EnAprobacion, AnticipoBl.ConsultarEstadoAnticipo(an.Id));
            a.SiguienteEsElPrimero(bl.ListarUsuariosSiguientesPendientesPorAprobar<dynamic>(id));
            Assert.Equal(an.P.Id, Convert.ToInt64(((dynamic)bl.Consultar<dynamic>(id).Result).PresupuestoId));
            a.Aprobar(s => new AprobacionAnticipoBl(s), "AprobacionPresupuestoGrupoUsuarioId");
            Assert.Equal((long)PresupuestoItemAnticipoBl.TipoEstadoAnticipo.Aprobado, AnticipoBl.ConsultarEstadoAnticipo(an.Id));
            Assert.Equal(2L, Convert.ToInt64(bl.ConsultarStatus(id).Result));
            // For advances, ListarJerarquia is keyed by the advance id rather than the budget id.
            Assert.Equal(2, bl.ListarJerarquia<dynamic>(an.Id, Catalogo.Todo()).RecordsTotal);
        }
    }

    [Collection("Presupuestos")]
    public class AprobacionLegalizacionBlTests
    {
        [Fact]
        public void LegalizacionAprobadaLegalizaElAnticipo()
        {
            var an = new Anticipo();
            var legalizaciones = new LegalizacionBl(an.P.E.Sesion);
            // Records one legalization line on the advance: 40 plus 7.6 of tax gives the 47.6
            // total, with no retention.
            legalizaciones.Crear<dynamic>(Db.Modelo(new
            {
                AnticipoId = an.Id, Retenciones = (List<long>)null, Legalizaciones = new List<dynamic> { Db.Modelo(new
                {
                    Anticipo = an.Id, NumeroFactura = "F1", Concepto = "Papel", ValorItem = 40m, TotalImpuestos = 7.6m, Total = 47.6m, Retencion = 0m, FechaFactura = "05/01/2031",
                    Nit = "900", Beneficiario = "Papelería", Direccion = "Calle", Telefono = "1", Ciudad = "Bogotá", Adjuntos = (object)null, ImpuestoId = 0L, Porcentaje = 0m
                }) }
            }));
            // The legalization's id is read back through its advance, because the result of Crear
            // is not used here.
            long legalizacion = Db.Valor<long>("SELECT Id FROM pro_presupuestos_legalizaciones WHERE ProPresupuestoAnticipoId = @Id", new { an.Id });
            var a = new Aprobadores(an.P.E.EmpresaId, JerarquiaAprobacionTipo.Legalizacion, segundoAntes: true);
            var bl = new AprobacionLegalizacionBl(an.P.E.Sesion);
            long id = Convert.ToInt64(bl.Crear(Db.Modelo(new { PresupuestoId = an.P.Id, LegalizacionId = legalizacion })).Result);
            Assert.Equal((long)LegalizacionBl.TipoEstadoLegalizacion.EnAprobacion, LegalizacionBl.ConsultarEstadoLegalizacion(legalizacion));
            a.SiguienteEsElPrimero(bl.ListarUsuariosSiguientesPendientesPorAprobar<dynamic>(id));
            Assert.Equal(an.P.Id, Convert.ToInt64(((dynamic)bl.Consultar<dynamic>(id).Result).PresupuestoId));
            // Legalization answers are expected to end in Commited. Approving the legalization
            // also moves the advance to Legalizado.
            a.Aprobar(s => new AprobacionLegalizacionBl(s), "AprobacionPresupuestoGrupoUsuarioId", exito: TransactionState.Commited);
            Assert.Equal((long)LegalizacionBl.TipoEstadoLegalizacion.Aprobado, LegalizacionBl.ConsultarEstadoLegalizacion(legalizacion));
            Assert.Equal((long)PresupuestoItemAnticipoBl.TipoEstadoAnticipo.Legalizado, AnticipoBl.ConsultarEstadoAnticipo(an.Id));
            Assert.Equal(2L, Convert.ToInt64(bl.ConsultarStatus(id).Result));
            // Here the hierarchy is listed by the legalization's id.
            Assert.Equal(2, bl.ListarJerarquia<dynamic>(legalizacion, Catalogo.Todo()).RecordsTotal);
        }
    }

    [Collection("Presupuestos")]
    public class AprobacionFacturaProveedorBlTests
    {
        [Fact]
        public void FacturaAprobadaFacturaLaOrden()
        {
            var p = new Presupuesto();
            p.Item("Impresión", 100m, 150m);
            // The order and the invoice are inserted straight into their tables, so the test goes
            // through no other business class. The order is linked to the budget and to its
            // version.
            long orden = Db.Insertar("pro_presupuestos_ordenes_compras", new { ProPresupuestoId = p.Id, ProPresupuestoVersionId = p.VersionId, GenPresupuestoOrdenCompraEstadoId = 3 });
            long factura = Db.Insertar("pro_facturas", new { ProPresupuestoOrdenCompraId = orden, GenFacturaEstadoId = 1, NumeroDocumento = Db.Unico("F") });
            var a = new Aprobadores(p.E.EmpresaId, JerarquiaAprobacionTipo.FacturaProveedor, segundoAntes: true);
            var bl = new AprobacionFacturaProveedorBl(p.E.Sesion);
            long id = Convert.ToInt64(bl.Crear(Db.Modelo(new { PresupuestoId = p.Id, FacturaProveedorId = factura })).Result);
            Assert.Equal((long)FacturaProveedorBl.EstadoFactura.EnRevision, FacturaProveedorBl.ConsultarEstadoFactura(factura));
            a.SiguienteEsElPrimero(bl.ListarUsuariosSiguientesPendientesPorAprobar<dynamic>(id));
            // For supplier invoices Consultar returns the invoice itself, so its Id is compared
            // with the inserted one.
            Assert.Equal(factura, Convert.ToInt64(((dynamic)bl.Consultar<dynamic>(id).Result).Id));
            a.Aprobar(s => new AprobacionFacturaProveedorBl(s), "AprobacionPresupuestoGrupoUsuarioId");
            Assert.Equal((long)FacturaProveedorBl.EstadoFactura.Aprobada, FacturaProveedorBl.ConsultarEstadoFactura(factura));
            // Approving the invoice moves it to Aprobada and its purchase order to Facturada.
            Assert.Equal((long)PresupuestoOrdenCompraBl.EstadoPresupuestoOrdenCompra.Facturada, PresupuestoOrdenCompraBl.ConsultarEstadoOrdenCompra(orden));
            Assert.Equal(2L, Convert.ToInt64(bl.ConsultarStatus(id).Result));
            // Here the hierarchy is listed by the invoice's id.
            Assert.Equal(2, bl.ListarJerarquia<dynamic>(factura, Catalogo.Todo()).RecordsTotal);
        }
    }

    /// <summary>A budget's internal approval request, opened through AprobacionPresupuestoBl.Crear, with its two groups.</summary>
    public class Solicitud
    {
        /// <summary>
        /// Every Solicitud builds its own budget, and through Aprobadores its own hierarchy.
        /// </summary>
        public readonly Presupuesto P = new Presupuesto();
        public readonly Aprobadores A;
        public readonly long Id, PrimerGrupo, SegundoGrupo, PrimerUsuario;

        public Solicitud()
        {
            P.Item("Impresión", 100m, 150m);
            // The default storage order is used, so the group with Orden 1 is stored first.
            A = new Aprobadores(P.E.EmpresaId, JerarquiaAprobacionTipo.PresupuestoInterno);
            Id = Convert.ToInt64(new AprobacionPresupuestoBl(P.E.Sesion).Crear(Db.Modelo(new { PresupuestoId = P.Id })).Result);
            // Both groups are found by their Orden within this request, not by their id.
            PrimerGrupo = Db.Valor<long>("SELECT Id FROM pro_aprobaciones_grupos WHERE ProAprobacionId = @Id AND Orden = 1", new { Id });
            SegundoGrupo = Db.Valor<long>("SELECT Id FROM pro_aprobaciones_grupos WHERE ProAprobacionId = @Id AND Orden = 2", new { Id });
            // The first group has a single approver, so this reads that approver's one row.
            PrimerUsuario = Db.Valor<long>("SELECT Id FROM pro_aprobaciones_grupos_usuarios WHERE ProAprobacionGrupoId = @PrimerGrupo", new { PrimerGrupo });
        }
    }

    [Collection("Presupuestos")]
    public class AprobacionBlTests
    {
        [Fact]
        public void SolicitudSuPresupuestoYSuTurno()
        {
            var s = new Solicitud();
            // A group id leads back to its request, and the request leads to its budget. Both
            // queries return nullable values, read here through Value.
            Assert.Equal((s.Id, s.P.Id), (AprobacionBl.ConsultarIdPorAprobacionGrupoId(s.SegundoGrupo).Value, AprobacionBl.ConsultarPresupuestoId(s.Id).Value));
            // A request opened for a budget has no advance.
            Assert.Null(AprobacionBl.ConsultarAnticipoId(s.Id));
            // Gives the Orden of the group whose turn it is: 1 at the start, and 2 once the first
            // group is marked approved by hand below.
            Assert.Equal(1, AprobacionBl.ConsultarOrdenAprobacionGrupo(s.Id));
            AprobacionGrupoBl.CambiarStatus(s.PrimerGrupo, (long)AprobacionBl.AprobacionStatus.Aprobado, null);
            Assert.Equal(2, AprobacionBl.ConsultarOrdenAprobacionGrupo(s.Id));
            // The whole request's status is set directly, then read back through ConsultarStatus
            // on a budget approval instance.
            AprobacionBl.CambiarStatus(s.Id, (long)AprobacionBl.AprobacionStatus.Rechazado, null);
            Assert.Equal(3L, Convert.ToInt64(new AprobacionPresupuestoBl(s.P.E.Sesion).ConsultarStatus(s.Id).Result));
        }
    }

    [Collection("Presupuestos")]
    public class AprobacionGrupoBlTests
    {
        [Fact]
        public void GrupoDelAprobadorYElSiguiente()
        {
            var s = new Solicitud();
            // An approver row leads to its group. The next pending group after the first is the
            // second, and after the last there is none.
            Assert.Equal(s.PrimerGrupo, AprobacionGrupoBl.ConsultarIdPorAprobacionGrupoUsuarioId(s.PrimerUsuario));
            Assert.Equal(s.SegundoGrupo, AprobacionGrupoBl.ConsultarAprobacionGrupoIdSiguientePendienteAprobacion(s.PrimerGrupo));
            Assert.Null(AprobacionGrupoBl.ConsultarAprobacionGrupoIdSiguientePendienteAprobacion(s.SegundoGrupo));
            // A group stored last but ordered before the second comes next after the first.
            long tercero = Db.Insertar("pro_aprobaciones_grupos", new { ProAprobacionId = s.Id, Nombre = "Tercero", Orden = 2, GenAprobacionStatusId = (long)AprobacionBl.AprobacionStatus.Pendiente });
            // Moving the second group to Orden 3 leaves Orden 2 to the inserted group alone. The
            // next group after the first must then be the one stored last.
            DAL.ADB.Update("UPDATE pro_aprobaciones_grupos SET Orden = 3 WHERE Id = @SegundoGrupo", new { s.SegundoGrupo });
            Assert.Equal(tercero, AprobacionGrupoBl.ConsultarAprobacionGrupoIdSiguientePendienteAprobacion(s.PrimerGrupo));
        }
    }

    [Collection("Presupuestos")]
    public class AprobacionGrupoUsuarioBlTests
    {
        [Fact]
        public void SoloElAprobadorPendienteResponde()
        {
            var s = new Solicitud();
            // ValidarUsuario pairs an approver row with a user id, and only that row's own user
            // passes. After Responder even that user is refused, so an answered row cannot be
            // answered again. Responder returns 1 here.
            Assert.False(AprobacionGrupoUsuarioBl.ValidarUsuario(s.PrimerUsuario, s.A.Segundo));
            Assert.True(AprobacionGrupoUsuarioBl.ValidarUsuario(s.PrimerUsuario, s.A.Primero));
            Assert.Equal(1, AprobacionGrupoUsuarioBl.Responder(s.PrimerUsuario, (long)AprobacionBl.AprobacionStatus.Aprobado, "Bien", null));
            Assert.False(AprobacionGrupoUsuarioBl.ValidarUsuario(s.PrimerUsuario, s.A.Primero));
        }
    }

    [Collection("Presupuestos")]
    public class AprobacionRespuestaBlTests
    {
        [Fact]
        public void GuardaLaRespuesta()
        {
            var s = new Solicitud();
            // Stores an answer under the request, with the first group, its approver row, the
            // status and the observation. The read checks the Id and the request together.
            long? id = AprobacionRespuestaBl.Crear(s.Id, s.PrimerGrupo, s.PrimerUsuario, (long)AprobacionBl.AprobacionStatus.Aprobado, "Bien", Db.Sesion(s.A.Primero), null);
            Assert.Equal("Bien", Db.Valor<string>("SELECT Observacion FROM pro_aprobaciones_respuestas WHERE Id = @id AND ProAprobacionId = @aprobacion", new { id, aprobacion = s.Id }));
        }
    }
}
