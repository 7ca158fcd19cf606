/*
 * Covers four Tráfico BL classes: briefs, campaigns, budget status by company and the task
 * calendar. Each test builds its own Escenario, which supplies an order, a user, a company, a
 * client and a business unit. It then seeds only the rows that feature needs. Listings take a
 * table request from Catalogo.Buscar, where null means no search text, and report RecordsTotal.
 * Writes return a Transaction whose State is asserted as Ok. In the brief and campaign tests, the
 * later calls act on ids read back from earlier listings.
 */
using BL.Trafico;
using BL.Tests.Parametrizacion;
using PPE.Utils;

namespace BL.Tests.Trafico
{
    public class BriefBlTests
    {
        [Fact]
        public void CrearVerYVersionar()
        {
            var e = new Escenario();
            long ot = e.Ot();
            // A brief template is tied to the scenario's business unit, and the lookup by unit
            // below returns its id.
            long gesBrief = Db.Insertar("ges_briefs", new { Nombre = Db.Unico("Brief"), GesUnidadNegocioId = e.UnidadId });
            long tipo = Db.Insertar("par_tipos_preguntas_briefs", new { Nombre = "Abierta" });
            long pregunta = Db.Insertar("ges_briefs_preguntas", new { GesBriefId = gesBrief, Pregunta = "¿Objetivo?", GenBriefPreguntaTipoId = tipo });
            var bl = new BriefBl();
            Assert.Equal(gesBrief, bl.ConsultarBriefIdPorUnidadNegocio(e.UnidadId));
            Assert.Equal(pregunta, Convert.ToInt64(Db.Filas(bl.Preguntas<dynamic>(gesBrief).Result).Single()["Id"]));
            Assert.Equal(gesBrief, Convert.ToInt64(Db.Filas(bl.ListarGesBriefEmpresa<dynamic>(e.EmpresaId).Result).Single()["Value"]));
            Assert.Contains(e.UnidadId, Db.Filas(bl.ListarUnidadesNegocio<dynamic>().Result).Select(f => Convert.ToInt64(f["Value"])));

            // Answers are keyed by lower-case preguntaid and respuesta, pointing at the template's
            // one question.
            var respuestas = new List<dynamic> { Db.Modelo(new { preguntaid = pregunta, respuesta = "Vender" }) };
            var archivos = new List<dynamic> { Db.Modelo(new { Path = "brief.pdf", OriginalName = "brief.pdf" }) };
            // Creation takes the template id as BriefId. The version call below takes it as
            // GesBriefId, with Observacion and FechaActualizacion.
            Transaction ts = bl.Crear(Db.Modelo(new { OtId = ot, UsuarioId = e.UsuarioId, DesarrolladoPor = "Ana", BriefId = gesBrief, FechaEntrega = "20/12/2031", ListaRtaBrief = respuestas, ListaArchivos = archivos }));
            Assert.Equal(TransactionState.Ok, ts.State);
            ts = bl.ListarBrief<dynamic>(Catalogo.Buscar(null), ot);
            Assert.Equal(1, ts.RecordsTotal);
            // The listing's BriefId column is the id that Ver takes.
            long brief = Convert.ToInt64(Db.Filas(ts.Result).Single()["BriefId"]);
            dynamic visto = bl.Ver<dynamic, dynamic>(brief, true).Result;
            // Each row of ListaPreguntasRespuesta exposes the stored answer as Respuesta.
            Assert.Equal("Vender", (string)((dynamic)Db.Filas(visto.ListaPreguntasRespuesta)[0]).Respuesta);

            respuestas = new List<dynamic> { Db.Modelo(new { preguntaid = pregunta, respuesta = "Vender más" }) };
            ts = bl.CrearVersion(Db.Modelo(new { OtId = ot, UsuarioId = e.UsuarioId, DesarrolladoPor = "Ana", GesBriefId = gesBrief, Observacion = "v2", FechaActualizacion = "21/12/2031", ListaRtaBrief = respuestas, ListaArchivos = new List<dynamic>() }));
            Assert.Equal(TransactionState.Ok, ts.State);
            // A version adds a second brief for the order rather than replacing the first.
            Assert.Equal(2, bl.ListarBrief<dynamic>(Catalogo.Buscar(null), ot).RecordsTotal);
        }
    }

    public class CampanaBlTests
    {
        [Fact]
        public void CrearCambiarYAsociarOrdenes()
        {
            var e = new Escenario();
            long ot = e.Ot();
            var bl = new CampanaBl();
            // The company lists expose ids as Value, and the scenario's client is the only client
            // of its company.
            Assert.Contains(e.EmpresaId, Db.Filas(bl.ConsultarEmpresas<dynamic>().Result).Select(f => Convert.ToInt64(f["Value"])));
            Assert.Equal(e.ClienteId, Convert.ToInt64(Db.Filas(bl.ListarClientes<dynamic>(e.EmpresaId).Result).Single()["Value"]));

            // The new campaign takes its company and client from CrearEmpresaId and
            // CrearClienteId.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.CrearCampana(Db.Modelo(new { CrearEmpresaId = e.EmpresaId, CrearClienteId = e.ClienteId, Nombre = "Navidad" }))).State);
            var ts = bl.ListarCampana<dynamic>(e.EmpresaId, e.ClienteId, Catalogo.Buscar(null));
            Assert.Equal(1, ts.RecordsTotal);
            long campana = Convert.ToInt64(Db.Filas(ts.Result).Single()["Id"]);
            // CambiarCampana writes Descripcion, which ListarCampanas shows as Text.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.CambiarCampana(Db.Modelo(new { Id = campana, Descripcion = "Navidad 2031" }))).State);
            Assert.Equal("Navidad 2031", (string)Db.Filas(bl.ListarCampanas<dynamic>(e.ClienteId, e.EmpresaId).Result).Single()["Text"]);
            // The list's search finds the campaign by its name.
            Assert.Equal((1L, 0L), (bl.ListarCampana<dynamic>(e.EmpresaId, e.ClienteId, Catalogo.Buscar("2031")).RecordsTotal, bl.ListarCampana<dynamic>(e.EmpresaId, e.ClienteId, Catalogo.Buscar("Pascua")).RecordsTotal));

            // An order with no campaign is offered, joined, listed with it, and let go.
            ts = bl.ListarOt<dynamic>(e.EmpresaId, e.ClienteId, Catalogo.Buscar(null));
            // The scenario's order is the only one with no campaign, so it is the single row
            // offered.
            Assert.Equal(ot, Convert.ToInt64(Db.Filas(ts.Result).Single()["Id"]));
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.AsociarCampana(Db.Modelo(new { ListaOt = new List<long> { ot }, AsociarCampanaId = campana }))).State);
            // Once associated, the order is no longer offered, and it appears under the campaign.
            Assert.Equal(0, bl.ListarOt<dynamic>(e.EmpresaId, e.ClienteId, Catalogo.Buscar(null)).RecordsTotal);
            Assert.Equal(1, bl.ListarAsociacion<dynamic>(e.EmpresaId, e.ClienteId, campana, Catalogo.Buscar(null)).RecordsTotal);
            // EliminarAsociacion takes the order id and removes the order from the campaign's
            // list.
            Assert.Equal(TransactionState.Ok, bl.EliminarAsociacion(ot).State);
            Assert.Equal(0, bl.ListarAsociacion<dynamic>(e.EmpresaId, e.ClienteId, campana, Catalogo.Buscar(null)).RecordsTotal);

            // State 2 lists the active campaigns, 3 the inactive ones.
            Assert.Equal(TransactionState.Ok, bl.CambiarEstado(campana, false).State);
            Assert.Empty(Db.Filas(bl.ListarCampanasEstado<dynamic>(e.ClienteId, e.EmpresaId, 2).Result));
            Assert.Single(Db.Filas(bl.ListarCampanasEstado<dynamic>(e.ClienteId, e.EmpresaId, 3).Result));
        }
    }

    public class EstadoPresupuestoBlTests
    {
        [Fact]
        public void OrdenesYPresupuestosPorEmpresa()
        {
            var e = new Escenario();
            e.Ot();
            // Two orders for the company make the report's y equal to 2.
            e.Ot();
            // The budget is created now, so it falls inside the range from yesterday to tomorrow.
            long presupuesto = Db.Insertar("pro_presupuestos", new { GesEmpresaId = e.EmpresaId, FechaHoraCreacion = DateTime.Now });
            Db.Insertar("pro_presupuestos_versiones", new { ProPresupuestoId = presupuesto, TotalCostoExterno = 100 });
            // Two versions of one budget (100 + 50) give a single budget with a Total of 150 in
            // the table.
            Db.Insertar("pro_presupuestos_versiones", new { ProPresupuestoId = presupuesto, TotalCostoExterno = 50 });
            var hoy = DateTime.Now;
            string desde = hoy.AddDays(-1).ToString("dd/MM/yyyy"), hasta = hoy.AddDays(1).ToString("dd/MM/yyyy");
            var bl = new EstadoPresupuestoBl();
            Assert.Equal(2L, Convert.ToInt64(Db.Filas(bl.ReporteEmpresas<dynamic>(desde, hasta, new List<long> { e.EmpresaId }).Result).Single()["y"]));
            var fila = Db.Filas(bl.ReporteEmpresasTablas<dynamic>(desde, hasta, new List<long> { e.EmpresaId }, Catalogo.Buscar(null)).Result).Single();
            // Cantidad counts budgets, not versions, while Total adds up the versions' external
            // costs.
            Assert.Equal((1L, 150m), (Convert.ToInt64(fila["Cantidad"]), Convert.ToDecimal(fila["Total"])));
        }
    }

    public class TimeTableBlTests
    {
        [Fact]
        public void TareasAbiertasDelRango()
        {
            var e = new Escenario();
            long ot = e.Ot();
            long tipo = Db.Insertar("par_tipos_tareas", new { Nombre = "Pieza" });
            // The two tasks share a date and a type. They differ in GenTareaEstadoId, and only
            // this one has a delivery hour.
            long abierta = Db.Insertar("tra_tareas", new { TraOrdenTrabajoId = ot, ParTipoTareaId = tipo, GesUsuarioId = e.UsuarioId, GenTareaEstadoId = 1, Titulo = "T", FechaEntrega = new DateTime(2031, 1, 10), HoraEntrega = "15:00" });
            Db.Insertar("tra_tareas", new { TraOrdenTrabajoId = ot, ParTipoTareaId = tipo, GesUsuarioId = e.UsuarioId, GenTareaEstadoId = 3, Titulo = "T", FechaEntrega = new DateTime(2031, 1, 10) });
            // The calendar range is given as yyyy-MM-dd start and end strings.
            var ts = new TimeTableBl().Listar<dynamic>(e.UsuarioId, new RequestFC { start = "2031-01-01", end = "2031-01-31" });
            // Only the task named abierta is returned.
            var fila = Db.Filas(ts.Result).Single();
            Assert.Equal(abierta, Convert.ToInt64(fila["id"]));
            // The event's end combines the delivery date and the delivery hour into one date-time
            // text.
            Assert.Equal("2031-01-10T15:00:00", (string)fila["end"]);
        }
    }
}
