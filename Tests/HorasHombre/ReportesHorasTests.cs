/*
 * Tests the man-hour report classes against rows seeded by Registro: one company, unit, area and
 * employee with a monthly salary, a user linked to the company, and two clients, with three hours
 * of activity logged on one day. EmpleadoClienteBl is checked for its pick lists, for its pie
 * reports, which return indexLabel/y rows, and for its cost tables, which fill the three row types
 * below. IndicadorCorporativoBl is checked for worked against budgeted hours, ComparativoUsuarioBl
 * for one day's activities, and ReporteBl for the company logo. Each test builds its own Registro,
 * with names drawn from Db.Unico.
 */
using System.Globalization;
using BL.HorasHombre;
using BL.Tests.Parametrizacion;
using PPE.Utils;

namespace BL.Tests.HorasHombre
{
    /// <summary>
    /// A company, an area and a user of both whose employee earns 2,400,000 (10,000 an hour), with 3 hours
    /// logged on 10/03/2031: 2 for one client and 1 for another.
    /// </summary>
    public class Registro
    {
        /// <summary>
        /// The first day of the month the reports take; the logged day, 10/03/2031, falls in it.
        /// </summary>
        public const string Mes = "01/03/2031";
        public readonly long EmpresaId, AreaId, UsuarioId, ClienteId, OtroClienteId;
        public readonly string Empresa, Nombre, Cliente;

        /// <summary>
        /// Rows are inserted parent first: the unit under the company, the area under the unit,
        /// then the person, and the employee and user that point at that person. Last come the
        /// clients, one activity type and one work order shared by both activities.
        /// </summary>
        public Registro()
        {
            Empresa = Db.Unico("Empresa");
            EmpresaId = Db.Insertar("ges_empresas", new { NombreComercial = Empresa });
            long unidad = Db.Insertar("ges_unidades_negocio", new { Nombre = "Unidad", GesEmpresaId = EmpresaId });
            AreaId = Db.Insertar("ges_areas", new { Nombre = Db.Unico("Area"), GesUnidadNegocioId = unidad });
            Nombre = Db.Unico("Nombre");
            long personaId = Db.Insertar("ges_personas", new { Documento = Db.Unico("D"), PrimerNombre = Nombre, NombreCompleto = Nombre + " Apellido" });
            // The pay where EmpleadoBl stores it.
            Db.Insertar("ges_empleados", new { GesPersonaId = personaId, GesAreaId = AreaId, GesEmpresaId = EmpresaId, SalarioBase = 2400000, BeneficiosNoPrestacionales = 0, BonoAlimentacion = 0, Otros = 0 });
            UsuarioId = Db.Insertar("ges_usuarios", new { UserName = Db.Unico("u"), GesPersonaId = personaId, GesEmpresaId = EmpresaId });
            // ListasDeEmpresasAreasYUsuarios expects this company, and only it, in the user's
            // company list.
            Db.Insertar("ges_usuarios_empresas", new { GesUsuarioId = UsuarioId, GesEmpresaId = EmpresaId });
            Cliente = Db.Unico("Cliente");
            ClienteId = Db.Insertar("ges_clientes", new { NombreComercial = Cliente });
            OtroClienteId = Db.Insertar("ges_clientes", new { NombreComercial = Db.Unico("Cliente") });
            long tipo = Db.Insertar("par_tipos_actividades", new { Nombre = "Diseño" });
            long ot = Db.Insertar("tra_ordenes_trabajo", new { Codigo = Db.Unico("OT") });
            // Each pair is a client and an end time. The start is chosen from the end: the first
            // client gets 08:00–10:00 (2 hours) and the other 10:00–11:00 (1 hour).
            foreach (var (cliente, fin) in new[] { (ClienteId, "10:00"), (OtroClienteId, "11:00") })
                Db.Insertar("hoh_actividad", new { GesUsuarioId = UsuarioId, GesEmpresaId = EmpresaId, GesClienteId = cliente, ParTipoActividadId = tipo, TraOtId = ot,
                    Fecha = new DateTime(2031, 3, 10), HoraInicial = fin == "10:00" ? "08:00" : "10:00", HoraFinal = fin });
        }
    }

    // The row types the front end hands to the table reports.
    public class HorasEmpresa { public string Empresa { get; set; } public long? EmpresaId { get; set; } public long? UsuarioId { get; set; } public float Horas { get; set; } }
    public class ValorHora { public float Valor { get; set; } public long? UsuarioId { get; set; } }
    public class FilaReporte { public string Empresa { get; set; } public long? EmpresaId { get; set; } public float Horas { get; set; } public float Valor { get; set; } public float Porcentaje { get; set; } }

    public class EmpleadoClienteBlTests
    {
        /// <summary>
        /// Turns a pie report's rows into label → value pairs so that a whole report can be
        /// compared with one dictionary; duplicate labels would make ToDictionary throw.
        /// </summary>
        static Dictionary<string, decimal> Torta(Transaction ts) =>
            Db.Filas(ts.Result).ToDictionary(f => (string)f["indexLabel"], f => Convert.ToDecimal(f["y"]));

        [Fact]
        public void ListasDeEmpresasAreasYUsuarios()
        {
            var r = new Registro();
            var bl = new EmpleadoClienteBl();
            // Single makes each list hold exactly one entry: it throws on none and on more than
            // one.
            Assert.Equal(r.EmpresaId, Convert.ToInt64(Db.Filas(bl.ListaEmpresas<dynamic>(r.UsuarioId).Result).Single()["Value"]));
            Assert.Equal(r.AreaId, Convert.ToInt64(Db.Filas(bl.ListarAreaPorEmpresa<dynamic>(r.EmpresaId).Result).Single()["Value"]));
            Assert.Equal(r.UsuarioId, Convert.ToInt64(Db.Filas(bl.FiltrarUsuarios<dynamic>(r.Nombre, r.EmpresaId).Result).Single()["id"]));
        }

        [Fact]
        public void TortasDeHoras()
        {
            var r = new Registro();
            var bl = new EmpleadoClienteBl();
            // The area and user pies give one slice for this user, labelled with the full name and
            // worth all 3 hours.
            var usuario = new Dictionary<string, decimal> { [r.Nombre + " Apellido"] = 3.0m };
            Assert.Equal(usuario, Torta(bl.ReporteUsuariosPorArea<dynamic>(Registro.Mes, r.AreaId)));
            Assert.Equal(usuario, Torta(bl.ReporteUsuriosPie<dynamic>(Registro.Mes, new List<long> { r.UsuarioId })));
            // The client pies are read at the first client's slice: 2 of the 3 hours.
            Assert.Equal(2.0m, Torta(bl.ReporteUsuriosPie_Area_Cliente<dynamic>(Registro.Mes, r.AreaId, r.EmpresaId))[r.Cliente]);
            Assert.Equal(2.0m, Torta(bl.ReporteUsuriosPieClientes<dynamic>(Registro.Mes, new List<long> { r.UsuarioId }, r.EmpresaId))[r.Cliente]);
            // April has no logged activity, so the pie has no slices at all rather than
            // zero-valued ones.
            Assert.Empty(Torta(bl.ReporteUsuriosPie<dynamic>("01/04/2031", new List<long> { r.UsuarioId })));
        }

        [Fact]
        public void TablasDeCostoPorEmpresaYCliente()
        {
            var r = new Registro();
            var bl = new EmpleadoClienteBl();
            // A search request with no filter text.
            var req = Catalogo.Buscar(null);
            // By company: the 3 hours at 10,000.
            foreach (var ts in new[] { bl.ReporteRablasEmpresaPorArea<ValorHora, HorasEmpresa, FilaReporte>(Registro.Mes, r.AreaId, req),
                                       bl.ReporteTablaUsuario<ValorHora, HorasEmpresa, FilaReporte>(Registro.Mes, new List<long> { r.UsuarioId }, req) })
            {
                // With one company, the company tables have a single row: 3 hours × 10,000 =
                // 30,000, which is 100 % of the company's cost.
                var fila = ((List<FilaReporte>)ts.Result).Single();
                Assert.Equal((r.Empresa, 3f, 30000f, 100f), (fila.Empresa, fila.Horas, fila.Valor, fila.Porcentaje));
            }
            // By client: 2 of the 3 hours are the first client's.
            foreach (var ts in new[] { bl.ReporteTablaPorArea<ValorHora, HorasEmpresa, FilaReporte>(Registro.Mes, r.EmpresaId, r.AreaId, req),
                                       bl.ReporteTablaCliente<ValorHora, HorasEmpresa, FilaReporte>(Registro.Mes, r.EmpresaId, new List<long> { r.UsuarioId }, req) })
            {
                // In the by-client tables the Empresa column holds the client's name. 2 hours ×
                // 10,000 = 20,000, and 2 of 3 hours is 66.67 %, checked to two decimals.
                var fila = ((List<FilaReporte>)ts.Result).Single(f => f.Empresa == r.Cliente);
                Assert.Equal((2f, 20000f), (fila.Horas, fila.Valor));
                Assert.Equal(66.67f, fila.Porcentaje, 2);
            }
            // Each user's hours are costed at that user's own pay: one more hour at 20,000.
            long persona = Db.Insertar("ges_personas", new { Documento = Db.Unico("D"), PrimerNombre = Db.Unico("Nombre") });
            Db.Insertar("ges_empleados", new { GesPersonaId = persona, GesAreaId = r.AreaId, GesEmpresaId = r.EmpresaId, SalarioBase = 4800000, BeneficiosNoPrestacionales = 0, BonoAlimentacion = 0, Otros = 0 });
            long otro = Db.Insertar("ges_usuarios", new { UserName = Db.Unico("u"), GesPersonaId = persona, GesEmpresaId = r.EmpresaId });
            Db.Insertar("hoh_actividad", new { GesUsuarioId = otro, GesEmpresaId = r.EmpresaId, GesClienteId = r.ClienteId, Fecha = new DateTime(2031, 3, 11), HoraInicial = "08:00", HoraFinal = "09:00" });
            // The first client now has 2 hours at 10,000 plus 1 hour at 20,000, which makes 3
            // hours and 40,000.
            var porCliente = ((List<FilaReporte>)bl.ReporteTablaCliente<ValorHora, HorasEmpresa, FilaReporte>(Registro.Mes, r.EmpresaId, new List<long> { r.UsuarioId, otro }, req).Result).Single(f => f.Empresa == r.Cliente);
            Assert.Equal((3f, 40000f), (porCliente.Horas, porCliente.Valor));
            foreach (var ts in new[] { bl.ReporteRablasEmpresaPorArea<ValorHora, HorasEmpresa, FilaReporte>(Registro.Mes, r.AreaId, req),
                                       bl.ReporteTablaUsuario<ValorHora, HorasEmpresa, FilaReporte>(Registro.Mes, new List<long> { r.UsuarioId, otro }, req) })
            {
                // Company totals across both users: 3 + 1 = 4 hours and 30,000 + 20,000 = 50,000.
                var fila = ((List<FilaReporte>)ts.Result).Single();
                Assert.Equal((4f, 50000f), (fila.Horas, fila.Valor));
            }
        }
    }

    public class IndicadorCorporativoBlTests
    {
        [Fact]
        public void HorasDelUsuarioFrenteALasDelMes()
        {
            var r = new Registro();
            var bl = new IndicadorCorporativoBl();
            // The company list is not asked for per user, so the test only requires this company
            // to be among the rows.
            Assert.Contains(r.EmpresaId, Db.Filas(bl.ListaEmpresas<dynamic>().Result).Select(f => Convert.ToInt64(f["Value"])));
            // Searching by the seeded first name must find this user within the company.
            var ts = bl.Usuario<dynamic>(r.EmpresaId, Catalogo.Buscar(r.Nombre));
            Assert.Equal(TransactionState.Correct, ts.State);
            Assert.Equal(r.UsuarioId, Convert.ToInt64(Db.Filas(ts.Result).Single()["UsuarioId"]));

            // The dates come as the front end's culture writes them; March 2031 has 21 working days.
            CultureInfo.CurrentCulture = new CultureInfo("es-CO");
            // Worked hours over the whole month are the 3 logged on the 10th.
            dynamic horas = bl.Horas_Usuario<dynamic>(r.EmpresaId, r.UsuarioId, "01/03/2031", "31/03/2031").Result;
            Assert.Equal(3.0m, (decimal)horas.HorasTrabajadas);
            // 21 × 8 = 168 budgeted hours.
            Assert.Equal(168, (int)horas.HorasPresupuestadas);
            dynamic cliente = bl.ReporteCliente<dynamic>(r.EmpresaId, r.UsuarioId, "01/03/2031", "15/03/2031").Result;
            Assert.Equal(3.0m, (decimal)cliente.HorasRegistradas);
            // March 2031 starts on a Saturday, so 1 to 15 March holds 10 weekdays (3–7 and 10–14),
            // and 10 × 8 = 80; all 3 logged hours fall inside, on the 10th.
            Assert.Equal(80, (int)cliente.HorasPresupuestadas);
        }
    }

    public class ComparativoUsuarioBlTests
    {
        [Fact]
        public void ActividadesDelDiaPorUsuario()
        {
            var r = new Registro();
            // The date given is the logged day, and the search text narrows the users to the
            // seeded one.
            var ts = new ComparativoUsuarioBl().Listar<dynamic, dynamic>("10/03/2031", Catalogo.Buscar(r.Nombre));
            Assert.Equal(TransactionState.Correct, ts.State);
            dynamic usuario = Db.Filas(ts.Result).Single();
            // Each user row carries its own list of activities.
            List<IDictionary<string, object>> actividades = Db.Filas(usuario.actividades);
            // Start times come back with seconds and in no promised order, so they are sorted
            // before comparing.
            Assert.Equal(new[] { "08:00:00", "10:00:00" }, actividades.Select(a => (string)a["horaInicial"]).OrderBy(h => h));
            // Both activities were logged with the one activity type created in Registro.
            Assert.All(actividades, a => Assert.Equal("Diseño", a["tipoActividad"]));
        }
    }

    public class ReporteBlTests
    {
        [Fact]
        public void LogoDeLaEmpresaDelUsuario()
        {
            var r = new Registro();
            // The logo is set directly on the company row, and Logo is then asked for by user id,
            // so it must reach the company through the user.
            DAL.ADB.Update("UPDATE ges_empresas SET Logo = 'logo.png' WHERE Id = @EmpresaId", new { r.EmpresaId });
            var ts = new ReporteBl().Logo<dynamic>(r.UsuarioId);
            Assert.Equal(TransactionState.Ok, ts.State);
            Assert.Equal("logo.png", (string)((dynamic)ts.Result).Logo);
        }
    }
}
