/*
 * Tests for the employee-record classes: legal documents, memoranda, absences, payroll, and the
 * settlement and severance lists. Empleado writes a company, a unit, a document type, a person and
 * an employee straight into the tables, and each test starts from a new one. Each test searches by
 * that employee's name or document and expects a single row. The absence tests set the culture to
 * es-CO so dates such as 11/03/2031 read day first, and one test replaces the working schedule;
 * the Configuracion collection keeps these tests from running in parallel with others in that
 * collection.
 */
using System.Globalization;
using BL.Gestion;
using BL.Tests.Parametrizacion;
using PPE.Utils;

namespace BL.Tests.Gestion
{
    /// <summary>An active employee of a new company, with the position, unit, contract and document type the lists join.</summary>
    public class Empleado
    {
        /// <summary>
        /// Ids of the rows the constructor creates, which tests pass to the business classes and to
        /// the list filters.
        /// </summary>
        public readonly long EmpresaId, UnidadId, TipoDocumentoId, Id;
        /// <summary>
        /// Name and document of the employee's person: the settlement and severance tests search by
        /// Nombre, and the payroll data row is matched on Documento.
        /// </summary>
        public readonly string Nombre = Db.Unico("Empleado"), Documento = Db.Unico("CC");

        /// <summary>
        /// Inserts the rows in dependency order, each taking the id of the one before. The order is
        /// company, unit under it, document type, and person with that type. Last comes the
        /// employee, joined to the person, company and unit, a new position and a new contract
        /// type, with a base salary of 1000.
        /// </summary>
        public Empleado()
        {
            EmpresaId = Db.Insertar("ges_empresas", new { NombreComercial = Db.Unico("Empresa") });
            UnidadId = Db.Insertar("ges_unidades_negocio", new { Nombre = "Unidad", GesEmpresaId = EmpresaId });
            TipoDocumentoId = Db.Insertar("par_tipos_documento", new { Nombre = "CC" });
            long persona = Db.Insertar("ges_personas", new { Documento, PrimerNombre = Nombre, NombreCompleto = Nombre, GenTipoDocumentoId = TipoDocumentoId });
            Id = Db.Insertar("ges_empleados", new
            {
                GesPersonaId = persona, GesEmpresaId = EmpresaId, GesUnidadNegocioId = UnidadId, GesCargoId = Db.Insertar("ges_cargos", new { Nombre = "Cargo" }),
                GesTiposContratoId = Db.Insertar("ges_tipos_contratos", new { Nombre = "Fijo" }), SalarioBase = 1000
            });
        }
    }

    public class EmpleadoDocumentoBlTests
    {
        [Fact]
        public void GuardarConsultarYReemplazarElArchivo()
        {
            var e = new Empleado();
            // A legal-document type for the new record to reference.
            long tipo = Db.Insertar("par_empleados_documentos_tipos", new { Nombre = "Contrato" });
            var bl = new EmpleadoDocumentoBl();
            var archivo = Db.Modelo(new { Nombre = "contrato.pdf", Base64 = "JVBERi0=" });
            // The model carries the record's name, employee and type, plus the file in
            // DocumentoModel as a name and base64 text.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { Nombre = "Contrato 2031", EmpleadoId = e.Id, TipoDocumentoLegalId = tipo, DocumentoModel = archivo }))).State);
            // The search on "2031" matches the record name "Contrato 2031".
            var ts = bl.Listar<dynamic>(e.Id, Catalogo.Buscar("2031"));
            dynamic fila = Db.Filas(ts.Result).Single();
            // A listed row carries two ids. DocumentoId is the stored file, which Consultar takes;
            // Id is the record, which ConsultarDetalle, Editar and Eliminar take.
            long documentoId = Convert.ToInt64(fila.DocumentoId), id = Convert.ToInt64(fila.Id);
            Assert.Equal("JVBERi0=", (string)((dynamic)bl.Consultar<dynamic>(documentoId).Result).Base64);
            Assert.Equal(tipo, Convert.ToInt64(((dynamic)bl.ConsultarDetalle<dynamic>(id).Result).TipoDocumentoLegalId));

            // Editing with a new file stores it and points the document at it.
            var nuevo = Db.Modelo(new { Nombre = "contrato2.pdf", Base64 = "bnVldm8=" });
            // Editar receives the record id as DocumentoLegalId, together with the new file.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Editar(Db.Modelo(new { DocumentoLegalId = id, Nombre = "Contrato 2031", TipoDocumentoLegalId = tipo, Documento = "contrato2.pdf", DocumentoModel = nuevo, Estado = 1 }))).State);
            long nuevoId = Convert.ToInt64(((dynamic)bl.ConsultarDetalle<dynamic>(id).Result).DocumentoId);
            // A different DocumentoId shows that a new file row was stored rather than the old one
            // overwritten, and reading it back gives the new content.
            Assert.NotEqual(documentoId, nuevoId);
            Assert.Equal("bnVldm8=", (string)((dynamic)bl.Consultar<dynamic>(nuevoId).Result).Base64);
            // Eliminar keeps the record: the unfiltered list still has the single row, with Estado
            // shown as "Desactivo".
            Assert.Equal(TransactionState.Ok, bl.Eliminar(id).State);
            Assert.Equal("Desactivo", (string)Db.Filas(bl.Listar<dynamic>(e.Id, Catalogo.Buscar(null)).Result).Single()["Estado"]);
        }
    }

    public class EmpleadoMemorandoBlTests
    {
        [Fact]
        public void CrearYEditarConSuArchivo()
        {
            var e = new Empleado();
            var bl = new EmpleadoMemorandoBl(Db.Sesion());
            // The employee list for the company returns this single employee as an option, with
            // its id in Value.
            Assert.Equal(e.Id, Convert.ToInt64(Db.Filas(bl.ListarEmpleados<dynamic>(e.EmpresaId).Result).Single()["Value"]));
            // The memorandum file is given by path, original name and MIME type rather than by
            // base64 content.
            var archivo = Db.Modelo(new { Path = "m/llamado.pdf", OriginalName = "llamado.pdf", Type = "application/pdf" });
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { EmpleadoId = e.Id, Observaciones = "Llegadas tarde", Memorando = archivo }))).State);
            // Searching "tarde" finds the memorandum by its Observaciones text.
            var ts = bl.Listar<dynamic>(e.EmpresaId, Catalogo.Buscar("tarde"));
            dynamic fila = Db.Filas(ts.Result).Single();
            long id = Convert.ToInt64(fila.Id);
            // Listed rows carry the memorandum's id in Id and its file id in MemorandoId;
            // ConsultarArchivo takes the file id.
            Assert.Equal("m/llamado.pdf", (string)((dynamic)bl.ConsultarArchivo<dynamic>(Convert.ToInt64(fila.MemorandoId)).Result).Path);

            dynamic memorando = bl.ConsultarMemorando<dynamic>(id).Result;
            // This edit keeps the existing file id and sends no new file, changing only the
            // observations and the state; the next check reads the observations back.
            var cambio = Db.Modelo(new { Id = id, EmpleadoId = e.Id, Observaciones = "Resuelto", Estado = 0, IdMemorando = Convert.ToInt64(memorando.IdMemorando), Memorando = (object)null });
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Editar(cambio)).State);
            Assert.Equal("Resuelto", (string)((dynamic)bl.ConsultarMemorando<dynamic>(id).Result).Observaciones);
            // Without a file yet (id 0), editing stores the one given.
            var otro = Db.Modelo(new { Path = "m/otro.pdf", OriginalName = "otro.pdf", Type = "application/pdf" });
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Editar(Db.Modelo(new { Id = id, EmpleadoId = e.Id, Observaciones = "Nuevo", Estado = 1, IdMemorando = 0L, Memorando = otro }))).State);
            // The file id read after this edit points to the file given in it.
            long archivoId = Convert.ToInt64(((dynamic)bl.ConsultarMemorando<dynamic>(id).Result).IdMemorando);
            Assert.Equal("m/otro.pdf", (string)((dynamic)bl.ConsultarArchivo<dynamic>(archivoId).Result).Path);
        }
    }

    [Collection("Configuracion")]
    public class EmpleadoNovedadBlTests
    {
        /// <summary>
        /// es-CO makes date strings read day first, so 11/03/2031 is 11 March. The constructor runs
        /// before every test, so the culture is set for each one.
        /// </summary>
        public EmpleadoNovedadBlTests() => CultureInfo.CurrentCulture = new CultureInfo("es-CO");

        [Fact]
        public void CrearConSusDiasHabilesAlrededor()
        {
            var e = new Empleado();
            long tipo = Db.Insertar("gen_tipos_novedades", new { Nombre = "Vacaciones" });
            // 10/03/2031 is a holiday, so the working day before the 11th is the 9th.
            Db.Insertar("par_dias_festivos", new { FechaFestivo = new DateTime(2031, 3, 10) });
            // ValidarFestivos returns false for the date just inserted as a holiday.
            Assert.False(EmpleadoNovedadBl.ValidarFestivos("10/03/2031"));
            Assert.Equal("09/3/2031", EmpleadoNovedadBl.ValidaFechaAnterior("11/03/2031"));
            // The next working day after the 11th is the 12th. Both results use a one-digit month,
            // as in 12/3/2031.
            Assert.Equal("12/3/2031", EmpleadoNovedadBl.ValidaFechaSiguiente("11/03/2031"));

            var bl = new EmpleadoNovedadBl();
            // The absence runs from 11 to 14 March 2031. Creating it stores 9 March, the working
            // day before the start, as FechaAnteriorHabil.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { EmpleadoId = e.Id, NovedadId = tipo, Observaciones = "Descanso", FechaInicial = "11/03/2031", FechaFinal = "14/03/2031" }))).State);
            Assert.Equal(new DateTime(2031, 3, 9), Db.Valor<DateTime>("SELECT FechaAnteriorHabil FROM ges_empleados_novedades WHERE GesEmpleadoId = @Id", new { e.Id }));
            // The list is filtered by absence type and start date, both given through adicional,
            // with an empty search.
            var ts = bl.Listar<dynamic>(e.Id, new RequestDT { search = new RequestDT.SearchDT(), adicional = new Dictionary<string, string> { ["filtroTipoNovedadId"] = tipo.ToString(), ["filtroFechaInicial"] = "11/03/2031" } });
            long id = Convert.ToInt64(Db.Filas(ts.Result).Single()["Id"]);
            // Consultar takes the id and the employee and returns FechaFinal as dd/MM/yyyy text.
            Assert.Equal("14/03/2031", (string)((dynamic)bl.Consultar<dynamic>(Db.Modelo(new { Id = id, EmpleadoId = e.Id })).Result).FechaFinal);

            // Moving the end to Thursday 20 March moves FechaFinalHabil to the next day, Friday 21
            // March.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Editar(Db.Modelo(new { Id = id, EmpleadoId = e.Id, NovedadId = tipo, Observaciones = "Descanso", FechaInicial = "11/03/2031", FechaFinal = "20/03/2031", Estado = 1 }))).State);
            Assert.Equal(new DateTime(2031, 3, 21), Db.Valor<DateTime>("SELECT FechaFinalHabil FROM ges_empleados_novedades WHERE Id = @id", new { id }));
            // As with the documents, Eliminar leaves the row listed, here with Estado
            // "Desactivado".
            Assert.Equal(TransactionState.Ok, bl.Eliminar(id).State);
            Assert.Equal("Desactivado", (string)Db.Filas(bl.Listar<dynamic>(e.Id, Catalogo.Buscar(null)).Result).Single()["Estado"]);
        }

        [Fact]
        public void ExisteNovedadCruzada()
        {
            var e = new Empleado();
            // A stored absence on 5 May 2031 from 08:00 to 12:00, written straight to the table.
            Db.Insertar("ges_empleados_novedades", new { GesEmpleadoId = e.Id, FechaInicial = new DateTime(2031, 5, 5), FechaFinal = new DateTime(2031, 5, 5), HoraInicial = "08:00", HoraFinal = "12:00" });
            // 09:00 AM to 10:00 AM on the same day lies within the stored 08:00 to 12:00, so an
            // absence is found.
            Assert.True(EmpleadoNovedadBl.ExisteNovedad(e.Id, "05/05/2031", "05/05/2031", "09:00 AM", "10:00 AM"));
            // The same kind of period on 6 May finds nothing, because the stored absence is on the
            // 5th.
            Assert.False(EmpleadoNovedadBl.ExisteNovedad(e.Id, "06/05/2031", "06/05/2031", "10:00 AM", "02:00 PM"));
            // A period that starts inside the stored one and ends after it crosses it too.
            Assert.True(EmpleadoNovedadBl.ExisteNovedad(e.Id, "05/05/2031", "05/05/2031", "10:00 AM", "02:00 PM"));
        }

        [Fact]
        public void DiaHabilSegunElHorario()
        {
            // Installs a Monday-to-Friday schedule first, so the result rests on that schedule
            // rather than on earlier rows.
            ActividadBlTestsConfig();
            // 2031-03-14 is a Friday (5), 2031-03-15 a Saturday (6).
            Assert.True(EmpleadoNovedadBl.DiaHabil("14/03/2031"));
            Assert.False(EmpleadoNovedadBl.DiaHabil("15/03/2031"));
        }

        static void ActividadBlTestsConfig()
        {
            // Sets Estado to 0 on every existing schedule row before the new one is inserted. This
            // changes shared data for the whole database, which is one reason the class sits in a
            // collection.
            DAL.ADB.Update("UPDATE par_horario_laboral SET Estado = 0");
            // Dias lists digits 1 to 5, numbered as in the comment in DiaHabilSegunElHorario where
            // Friday is 5, with 5 working days a week of 8 hours each.
            Db.Insertar("par_horario_laboral", new { Dias = "[{\"Digito\":1},{\"Digito\":2},{\"Digito\":3},{\"Digito\":4},{\"Digito\":5}]", TotalDiasPorSemana = 5, TotalHorasPorDia = 8, HorasHombre = 1 });
        }
    }

    public class NominaBlTests
    {
        [Fact]
        public void CrearUnaPorMesYEliminar()
        {
            var e = new Empleado();
            var bl = new NominaBl();
            var datos = new List<dynamic> { Db.Modelo(new { Documento = e.Documento, SalarioBase = 1000, BeneficioNoPrestacional = 0, BonoAlimentacion = 0, Otros = 0, Liquidacion = 0, Indemnizacion = 0, DiasVacaciones = 15 }) };
            // A local function, so that each Crear call gets the same March 2031 payroll for the
            // company. It has one data row, matched by the employee's document, with 15 vacation
            // days.
            dynamic Modelo() => Db.Modelo(new { Ano = "2031", Mes = "3", EmpresaId = e.EmpresaId, RutaArchivo = "n/marzo.xlsx", NombreArchivo = "marzo.xlsx", Datos = datos });
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear(Modelo())).State);
            Assert.True(NominaBl.ExisteNomina("2031", "3", e.EmpresaId));
            // A second payroll for the same year, month and company is refused.
            Assert.NotEqual(TransactionState.Ok, ((Transaction)bl.Crear(Modelo())).State);
            var ts = bl.Listar<dynamic>(e.EmpresaId, Catalogo.Buscar(null));
            long id = Convert.ToInt64(Db.Filas(ts.Result).Single()["Id"]);
            // The data row keeps DiasVacaciones 15 under the payroll id taken from the list.
            Assert.Equal(15, Db.Valor<int>("SELECT DiasVacaciones FROM ges_nominas_datos WHERE GesNominaId = @id", new { id }));
            Assert.Equal("marzo.xlsx", (string)((dynamic)bl.ConsultarArchivo<dynamic>(id).Result).NombreArchivo);
            // After Eliminar, ExisteNomina is false again, so the delete removes the payroll for
            // that month rather than leaving it counted.
            Assert.Equal(TransactionState.Ok, bl.Eliminar(id).State);
            Assert.False(NominaBl.ExisteNomina("2031", "3", e.EmpresaId));
        }
    }

    // Settlement and severance list the company's employees with their pay, filtered by unit and document type.
    public class LiquidacionBlTests
    {
        [Fact]
        public void ListarEmpleadosFiltrados()
        {
            var e = new Empleado();
            var request = Catalogo.Buscar(e.Nombre);
            // The unit filter goes in adicional under filtroUnidadNegocioId, as text.
            request.adicional["filtroUnidadNegocioId"] = e.UnidadId.ToString();
            var fila = Db.Filas(new LiquidacionBl().Listar<dynamic>(e.EmpresaId, request).Result).Single();
            // The one row carries the employee's document and the base salary of 1000 set by
            // Empleado.
            Assert.Equal((e.Documento, 1000m), ((string)fila["Documento"], Convert.ToDecimal(fila["SalarioBase"])));
            // A document type id one million above the real one matches nothing, so the list is
            // empty.
            request.adicional["filtroTipoDocumentoId"] = (e.TipoDocumentoId + 1000000).ToString();
            Assert.Equal(0, new LiquidacionBl().Listar<dynamic>(e.EmpresaId, request).RecordsTotal);
        }
    }

    public class IndemnizacionBlTests
    {
        [Fact]
        public void ListarEmpleadosFiltrados()
        {
            var e = new Empleado();
            var request = Catalogo.Buscar(e.Nombre);
            // These are the settlement test's filters the other way round: the document type must
            // match, and a unit one million off empties the list.
            request.adicional["filtroTipoDocumentoId"] = e.TipoDocumentoId.ToString();
            var ts = new IndemnizacionBl().Listar<dynamic>(e.EmpresaId, request);
            Assert.Equal(TransactionState.Success, ts.State);
            Assert.Equal(e.Documento, (string)Db.Filas(ts.Result).Single()["Documento"]);
            request.adicional["filtroUnidadNegocioId"] = (e.UnidadId + 1000000).ToString();
            Assert.Equal(0, new IndemnizacionBl().Listar<dynamic>(e.EmpresaId, request).RecordsTotal);
        }
    }
}
