/*
 * Tests InformeEntrevistaBl, which creates interview reports, versions them, lists and shows them,
 * and feeds their pick lists. xUnit builds a new instance for every test, so the constructor gives
 * each test its own order, meeting type, report type and attendee user. Crear stores one full
 * report through the BL and returns its id. The tests then read that report back through the
 * listing, detail, commitment, email and name queries. The version test passes a model whose field
 * names differ from Crear's, and it shows that each version is kept as a separate report.
 */
using BL.Trafico;
using BL.Tests.Parametrizacion;
using PPE.Utils;

namespace BL.Tests.Trafico
{
    public class InformeEntrevistaBlTests
    {
        readonly Escenario e = new Escenario();
        readonly long ot, tipoReunion, tipoInforme, asistente;
        /// <summary>
        /// The same value is stored as both first name and full name, so the name filter, the
        /// attendee list and NombreUsuario all return it.
        /// </summary>
        readonly string nombreAsistente = Db.Unico("Asistente");

        public InformeEntrevistaBlTests()
        {
            ot = e.Ot();
            tipoReunion = Db.Insertar("gen_tipos_reunion_informes_entrevista", new { Nombre = "Presencial" });
            tipoInforme = Db.Insertar("gen_tipos_informes_entrevista", new { Nombre = "Brief" });
            long persona = Db.Insertar("ges_personas", new { PrimerNombre = nombreAsistente, NombreCompleto = nombreAsistente, Correo = "a@localhost" });
            asistente = Db.Insertar("ges_usuarios", new { UserName = Db.Unico("u"), GesPersonaId = persona });
        }

        /// <summary>
        /// Builds a report with one attendee, one client, one commitment on each side and one
        /// topic, and asserts Ok. The new report's id comes back as Result.
        /// </summary>
        long Crear()
        {
            // Times are passed as "9 : 00 AM", and the listing returns them as "09:00:00", so the
            // BL converts that spaced 12-hour text to a time of day.
            Transaction ts = new InformeEntrevistaBl(e.Sesion).Crear(Db.Modelo(new
            {
                OtId = ot, Titulo = "Reunión", TipoReunionId = tipoReunion, InformeId = tipoInforme, Fecha = "15/12/2031", Lugar = "Sala", HoraInicio = "9 : 00 AM",
                HoraFin = "10 : 30 AM", Descripcion = "General", Nota = "nota", DepartamentoId = (long?)null, CiudadId = (long?)null,
                ListaAsistentesAgencia = new List<dynamic> { Db.Modelo(new { Id = asistente }) }, ListaAsistentesAgenciaCopia = (List<dynamic>)null,
                ListaClientes = new List<dynamic> { Db.Modelo(new { Copia = false, Nombre = "Cliente", Email = "c@localhost" }) },
                ListaCompromisosAgencia = new List<dynamic> { Db.Modelo(new { UsuarioId = asistente, Fecha = "20/12/2031", Descripcion = "Enviar piezas" }) },
                ListaCompromisosCliente = new List<dynamic> { Db.Modelo(new { Nombre = "Cliente", Fecha = "21/12/2031", Descripcion = "Aprobar" }) },
                ListaTemas = new List<string> { "Campaña" }
            }));
            Assert.Equal(TransactionState.Ok, ts.State);
            return (long)ts.Result;
        }

        [Fact]
        public void CrearListarYVer()
        {
            long id = Crear();
            var bl = new InformeEntrevistaBl(e.Sesion);
            // The search text "Sala" matches the report's meeting place, and exactly one report is
            // listed for the order.
            var ts = bl.ListarInformesEntrevista<dynamic>(Catalogo.Buscar("Sala"), ot);
            Assert.Equal(1, ts.RecordsTotal);
            Assert.Equal("09:00:00", (string)Db.Filas(ts.Result).Single()["HoraInicio"]);

            dynamic informe = bl.Ver<dynamic, dynamic, dynamic, dynamic, dynamic>(id).Result;
            Assert.Equal("10:30:00", (string)informe.HoraFin);
            Assert.Equal("Campaña", (string)Db.Filas((object)informe.ListaTemas)[0]["Tema"]);
            Assert.Equal(nombreAsistente, (string)Db.Filas((object)informe.ListaAsistentes)[0]["Nombre"]);
            Assert.Equal("Enviar piezas", (string)Db.Filas((object)informe.ListaCompromisosAgencia).Single()["Descripcion"]);
            Assert.Equal("Enviar piezas", (string)Db.Filas(bl.ListarCompromisosAgencia<dynamic>(id).Result).Single()["Descripcion"]);
            Assert.Equal("Aprobar", (string)Db.Filas(bl.ListarCompromisosCliente<dynamic>(id).Result).Single()["Descripcion"]);
            // The email list returns the attendee's Correo from ges_personas.
            Assert.Equal("a@localhost", (string)Db.Filas(bl.ListaCorreos<dynamic>(id).Result).Single()["Correo"]);
            // NombreCliente returns the trade name of the client that owns the order.
            Assert.Equal(Db.Valor<string>("SELECT NombreComercial FROM ges_clientes WHERE Id = @ClienteId", new { e.ClienteId }), (string)bl.NombreCliente(ot).Result);
            Assert.Equal(nombreAsistente, bl.NombreUsuario(asistente));
        }

        [Fact]
        public void CrearVersionGuardaOtroInforme()
        {
            Crear();
            // The version model uses its own field names (TipoInformeId, FechaReunion,
            // LugarReunion, DeptoId, lower-case id, fecha and descripcion). Agency commitments go
            // in ListaCompromisosAgenciaVersion, while ListaCompromisosAgencia is left empty.
            Transaction Version(List<string> temas) => new InformeEntrevistaBl(e.Sesion).CrearVersion(Db.Modelo(new
            {
                OtId = ot, Titulo = "Reunión v2", TipoReunionId = tipoReunion, TipoInformeId = tipoInforme, FechaReunion = "16/12/2031", LugarReunion = "Sala", HoraInicio = "9 : 00 AM",
                HoraFin = "10 : 00 AM", InformacionGeneral = "General", Nota = "", DeptoId = (long?)null, CiudadId = (long?)null, Motivo = "Cambio", UsuariosId = e.UsuarioId,
                ListaAsistentesAgencia = new List<dynamic> { Db.Modelo(new { id = asistente }) }, ListaAsistentesAgenciaCopia = (List<dynamic>)null,
                ListaClientes = (List<dynamic>)null,
                ListaCompromisosAgencia = new List<dynamic>(), ListaCompromisosAgenciaVersion = new List<dynamic> { Db.Modelo(new { UsuarioId = asistente, fecha = "20/12/2031", descripcion = "Piezas v2" }) },
                ListaCompromisosCliente = (List<dynamic>)null, ListaTemas = temas
            }));
            var ts = Version(new List<string> { "Campaña", "Medios" });
            Assert.Equal(TransactionState.Ok, ts.State);
            var bl = new InformeEntrevistaBl(e.Sesion);
            // The version is stored as a second report on the same order, not as a replacement for
            // the first.
            Assert.Equal(2, bl.ListarInformesEntrevista<dynamic>(Catalogo.Buscar(null), ot).RecordsTotal);
            // The version's id is its Result, and its only agency commitment is the one from
            // ListaCompromisosAgenciaVersion.
            Assert.Equal("Piezas v2", (string)Db.Filas(bl.ListarCompromisosAgencia<dynamic>((long)ts.Result).Result).Single()["Descripcion"]);
            // The topics are optional.
            Assert.Equal(TransactionState.Ok, Version(null).State);
        }

        [Fact]
        public void ListasDeApoyo()
        {
            var bl = new InformeEntrevistaBl(e.Sesion);
            // The meeting type and report type lists expose ids in a Value column.
            Assert.Contains(tipoReunion, Db.Filas(bl.ListarTiposReunion<dynamic>().Result).Select(f => Convert.ToInt64(f["Value"])));
            Assert.Contains(tipoInforme, Db.Filas(bl.ListarEntrevista<dynamic>().Result).Select(f => Convert.ToInt64(f["Value"])));
            Assert.Equal(asistente, Convert.ToInt64(Db.Filas(bl.FiltrarUsuarios<dynamic>(nombreAsistente).Result).Single()["Id"]));
            // The user list's id column is the lower-case "value".
            Assert.Contains(asistente, Db.Filas(bl.ListaUsuarios<dynamic>().Result).Select(f => Convert.ToInt64(f["value"])));
            // Registering the attendee for the business unit makes it the unit's default user, and
            // its email the unit's default address.
            Db.Insertar("ges_usuarios_informes_entrevista", new { GesUsuarioId = asistente, GesUnidadNegocioId = e.UnidadId });
            Assert.Equal(asistente, Convert.ToInt64(Db.Filas(bl.ListarUsuarioPorDefecto<dynamic>(e.UnidadId).Result).Single()["Id"]));
            Assert.Equal("a@localhost", (string)Db.Filas(bl.ListarCorreosPorDefecto<dynamic>(e.UnidadId).Result).Single()["Correo"]);
            long persona = Db.Insertar("ges_personas", new { PrimerNombre = "x" });
            Db.Insertar("ges_empleados", new { GesPersonaId = persona, CorreoEmpresarial = "e@localhost" });
            // ListaCorreosAgencia takes a person id and returns that person's employee
            // CorreoEmpresarial.
            Assert.Equal("e@localhost", (string)Db.Filas(bl.ListaCorreosAgencia<dynamic>(persona).Result).Single()["Correo"]);
            var nota = Db.Unico("Nota");
            Db.Insertar("ges_informes_entrevista_notas", new { Nota = nota });
            // The note returned equals the note just stored.
            Assert.Equal(nota, (string)bl.ConsultarNota().Result);
        }
    }
}
