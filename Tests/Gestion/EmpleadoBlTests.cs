/*
 * Tests for EmpleadoBl run each employee operation against the database and read the results back
 * through the same class. The constructor builds the catalogue and company rows every employee
 * model refers to. Modelo assembles the nested model that the create and edit calls take, and
 * Crear creates an employee and returns its id, found by document and company. Each test starts
 * from that id and checks creation and lookups, editing, retiring and reinstating, and the
 * birthday lists.
 */
using BL.Gestion;
using BL.Tests.Parametrizacion;
using PPE.Utils;

namespace BL.Tests.Gestion
{
    public class EmpleadoBlTests
    {
        // A company in a city of a department of country 1, with a unit, an area, a position and the
        // social-security entities an employee needs.
        readonly long empresa, unidad, area, cargo, tipoDocumento, sexo, parentesco, estadoCivil;
        /// <summary>
        /// One id for each of the five social-security tables, in the order Modelo reads them:
        /// index 0 feeds TipoArlId and index 4 feeds TipoCajaCompId.
        /// </summary>
        readonly long[] entidades;

        /// <summary>
        /// xUnit creates a new instance of the class for each test, so every test gets its own
        /// company and catalogue rows and sees no other test's employees in its company.
        /// </summary>
        public EmpleadoBlTests()
        {
            // Each insert passes the previous id on, so the department, city, company, unit and
            // area form one chain down from country 1.
            long depto = Db.Insertar("par_deptos", new { Nombre = "Depto", ParPaisId = 1 });
            long ciudad = Db.Insertar("par_ciudades", new { Nombre = "Ciudad", ParDeptoId = depto });
            empresa = Db.Insertar("ges_empresas", new { NombreComercial = Db.Unico("Empresa"), ParCiudadId = ciudad });
            unidad = Db.Insertar("ges_unidades_negocio", new { Nombre = "Unidad", GesEmpresaId = empresa });
            area = Db.Insertar("ges_areas", new { Nombre = "Área", GesUnidadNegocioId = unidad });
            cargo = Db.Insertar("ges_cargos", new { Nombre = "Diseñador" });
            tipoDocumento = Db.Insertar("par_tipos_documento", new { Nombre = "CC" });
            sexo = Db.Insertar("gen_sexos", new { Nombre = "F" });
            parentesco = Db.Insertar("gen_parentescos", new { Nombre = "Madre" });
            estadoCivil = Db.Insertar("gen_estados_civiles", new { Nombre = "Casada" });
            // The five table names map one to one onto the array, so reordering them changes which
            // entity each SeguridadSocial field gets.
            entidades = new[] { "par_riesgos_profesionales", "par_entidades_salud", "par_entidades_pension", "par_entidades_cesantias", "par_cajas_compensacion" }
                .Select(t => Db.Insertar(t, new { Nombre = "Entidad" })).ToArray();
        }

        /// <summary>
        /// Builds the full nested model that EmpleadoBl.Crear and Editar take. conyugue only sets
        /// RegistroConyugue, and the spouse details stay filled. A null hijos gives RegistroHijos
        /// false with an empty list; any list sets it true. The birth date takes today's day and
        /// month with year 1990, for example 15/05/1990 on 15 May, which lets the birthday test
        /// find the employee on any day. FechaIngreso 01/02/2030 is read day first, and the one
        /// distribution row gives 100 percent to this company and unit.
        /// </summary>
        dynamic Modelo(string documento, string nombre, bool conyugue = true, List<dynamic> hijos = null) => Db.Modelo(new
        {
            EmpresaId = empresa,
            DatosBasicos = Db.Modelo(new
            {
                Documento = documento, TipoDocumentoId = tipoDocumento, PrimerNombre = nombre, SegundoNombre = (string)null, PrimerApellido = "Ríos", SegundoApellido = (string)null,
                SexoId = sexo, Correo = "e@localhost", FechaNacimiento = DateTime.Now.ToString("dd/MM/") + "1990", RHId = (long?)null, EstadoCivilId = estadoCivil,
                Direccion = "Calle", Telefono = "1", Celular = "2", Foto = (object)null, PersonaId = 0L
            }),
            InformacionLaboral = Db.Modelo(new
            {
                CargoId = cargo, FechaIngreso = "01/02/2030", FechaRetiro = (string)null, UnidadNegocioId = unidad, AreaId = area, Extension = "12", CorreoInstitucional = "e@agencia",
                FechaPeriodoPrueba = (string)null, FechaTerminacionContrato = (string)null, MotivoRetiro = (string)null, NivelEstudio = "Pregrado", Profesion = "Diseño", TipoContratoId = (long?)null
            }),
            SeguridadSocial = Db.Modelo(new { TipoArlId = entidades[0], TipoEpsId = entidades[1], TipoFondoPensionId = entidades[2], TipoCesantiaId = entidades[3], TipoCajaCompId = entidades[4] }),
            InformacionSalarial = Db.Modelo(new
            {
                ValorSalario = 2000000m, ValorBeneficioPrestacional = 0m, BonosAlimentacion = 0m, Otros = 0m, ObservacionesSalario = "", RegistroDistribucion = true,
                DistribucionSalarial = new List<dynamic> { Db.Modelo(new { EmpresaId = empresa, UnidadNegocioId = unidad, Porcentaje = 100 }) }
            }),
            ContactoEmergencia = Db.Modelo(new
            {
                TipoParentescoContactoEmergenciaId = parentesco, PrimerNombreContactoEmergencia = "Rosa", SegundoNombreContactoEmergencia = (string)null, PrimerApellidoContactoEmergencia = "Ríos",
                SegundoApellidoContactoEmergencia = (string)null, DocumentoContactoEmergencia = "9", TelefonoContactoEmergencia = "3", SexoContactoEmergenciaId = sexo,
                TipoDocumentoContactoEmergenciaId = tipoDocumento, CelularContactoEmergencia = "4", IdContactoEmergencia = 0L
            }),
            Conyugue = Db.Modelo(new
            {
                RegistroConyugue = conyugue,
                DetalleConyugue = Db.Modelo(new
                {
                    PrimerNombreConyugue = "Juan", SegundoNombreConyugue = (string)null, PrimerApellidoConyugue = "Paz", SegundoApellidoConyugue = (string)null, DocumentoConyugue = "8",
                    TelefonoConyugue = "5", SexoConyugueId = sexo, TipoDocumentoConyugueId = tipoDocumento, CelularConyugue = "6", IdConyugue = 0L
                })
            }),
            Hijos = Db.Modelo(new { RegistroHijos = hijos != null, ListadoHijos = hijos ?? new List<dynamic>() })
        });

        /// <summary>
        /// Only the first name varies between children; the surname Ríos, the birth date
        /// 03/04/2020, the sex and the document type are fixed.
        /// </summary>
        dynamic Hijo(string nombre) => Db.Modelo(new
        {
            PrimerNombreHijo = nombre, SegundoNombreHijo = (string)null, PrimerApellidoHijo = "Ríos", SegundoApellidoHijo = (string)null, DocumentoHijo = Db.Unico("TI"),
            FechaNacimientoHijo = "03/04/2020", SexoHijoId = sexo, TipoDocumentoHijoId = tipoDocumento
        });

        /// <summary>
        /// Creates the employee through a fresh EmpleadoBl and fails the test, showing the
        /// transaction's message, unless the state is Ok. It then finds the new id by joining
        /// ges_empleados to ges_personas on the person's document, within this test's company.
        /// </summary>
        long Crear(string documento, string nombre, List<dynamic> hijos = null)
        {
            Transaction ts = new EmpleadoBl(Db.Sesion()).Crear(Modelo(documento, nombre, hijos: hijos));
            Assert.True(ts.State == TransactionState.Ok, ts.Message);
            return Db.Valor<long>("SELECT e.Id FROM ges_empleados e JOIN ges_personas p ON p.Id = e.GesPersonaId WHERE p.Documento = @documento AND e.GesEmpresaId = @empresa", new { documento, empresa });
        }

        [Fact]
        public void CrearConSuPersonaFamiliaYDistribucion()
        {
            var documento = Db.Unico("CC");
            var nombre = Db.Unico("Eva");
            var bl = new EmpleadoBl(Db.Sesion());
            // The employee is created with one child, Leo, which ConsultarDatosHijos must return
            // later.
            long id = Crear(documento, nombre, new List<dynamic> { Hijo("Leo") });
            // The same person cannot be employed twice by one company.
            Assert.Equal(TransactionState.Error, ((Transaction)bl.Crear(Modelo(documento, nombre))).State);

            // Searching by the document lists the employee with NombreCompleto made of the first
            // name and first surname, here the name plus " Ríos", since both middle names are
            // null.
            var ts = bl.Listar<dynamic>(empresa, Catalogo.Buscar(documento));
            Assert.Equal(nombre + " Ríos", (string)Db.Filas(ts.Result).Single()["NombreCompleto"]);
            // Without the second argument, Consultar is checked for the civil status by name,
            // "Casada", rather than its id. Called with true, it is checked for Documento.
            Assert.Equal("Casada", (string)((dynamic)bl.Consultar<dynamic>(id).Result).EstadoCivil);
            Assert.Equal(documento, (string)((dynamic)bl.Consultar<dynamic>(id, true).Result).Documento);
            Assert.Equal("Rosa", (string)((dynamic)bl.ConsultarDatosContactoEmergencia<dynamic>(id).Result).PrimerNombreContactoEmergencia);
            Assert.Equal("Juan", (string)((dynamic)bl.ConsultarDatosConyugue<dynamic>(id).Result).PrimerNombreConyugue);
            Assert.Equal("Leo", (string)Db.Filas(bl.ConsultarDatosHijos<dynamic>(id).Result).Single()["PrimerNombreHijo"]);
            // The single distribution row carries the 100 percent from the model, and
            // ConsultarDetalleEmpleado reports the 2000000 salary.
            Assert.Equal(100m, Convert.ToDecimal(Db.Filas(bl.ConsultarDistribucionSalarial<dynamic>(id).Result).Single()["Porcentaje"]));
            Assert.Equal(2000000m, Convert.ToDecimal(((dynamic)bl.ConsultarDetalleEmpleado<dynamic>(id).Result).ValorSalario));
            // ListarOpciones for the company and unit returns option rows whose Value is an
            // employee id, and the new employee is among them.
            Assert.Contains(id, Db.Filas(bl.ListarOpciones<dynamic>(empresa, unidad).Result).Select(f => Convert.ToInt64(f["Value"])));
        }

        [Fact]
        public void EditarReemplazaHijosYDistribucion()
        {
            var documento = Db.Unico("CC");
            long id = Crear(documento, Db.Unico("Eva"), new List<dynamic> { Hijo("Leo") });
            var bl = new EmpleadoBl(Db.Sesion());
            // The edit model turns the spouse off and swaps the one child Leo for Ana and Bea. It
            // keeps the same document, so it refers to the same person.
            dynamic model = Modelo(documento, "Eva", conyugue: false, hijos: new List<dynamic> { Hijo("Ana"), Hijo("Bea") });
            // Editar needs the employee id and the person id, and Modelo sets neither;
            // ConsutarPersonaId supplies the person id from the employee id.
            model.EmpleadoId = id;
            model.DatosBasicos.PersonaId = EmpleadoBl.ConsutarPersonaId(id);
            model.InformacionSalarial.ValorSalario = 2500000m;
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Editar(model)).State);
            // Sorting the names makes the check independent of row order. Leo's absence shows that
            // the children were replaced, not added to.
            Assert.Equal(new[] { "Ana", "Bea" }, Db.Filas(bl.ConsultarDatosHijos<dynamic>(id).Result).Select(f => (string)f["PrimerNombreHijo"]).OrderBy(n => n));
            // With RegistroConyugue false, no spouse data is returned after the edit.
            Assert.Null(bl.ConsultarDatosConyugue<dynamic>(id).Result);
            // There is still a single distribution row after a second save, so the old row was
            // replaced.
            Assert.Single(Db.Filas(bl.ConsultarDistribucionSalarial<dynamic>(id).Result));
            // The ValorSalario sent in the model is stored in the SalarioBase column.
            Assert.Equal(2500000m, Db.Valor<decimal>("SELECT SalarioBase FROM ges_empleados WHERE Id = @id", new { id }));
            // The employee was created under a generated name and edited to "Eva", so "Eva Ríos"
            // shows that the listing follows the edit.
            Assert.Equal("Eva Ríos", (string)Db.Filas(bl.Listar<dynamic>(empresa, Catalogo.Buscar(documento)).Result).Single()["NombreCompleto"]);

            // A person that is not there fails the edit, and nothing of it is kept.
            model.DatosBasicos.PersonaId = -1L;
            model.InformacionSalarial.ValorSalario = 1m;
            Assert.NotEqual(TransactionState.Ok, ((Transaction)bl.Editar(model)).State);
            // The salary is still 2500000, not the 1 sent with the failing edit, so the failed
            // edit kept no salary change either.
            Assert.Equal(2500000m, Db.Valor<decimal>("SELECT SalarioBase FROM ges_empleados WHERE Id = @id", new { id }));
        }

        [Fact]
        public void RetirarYReintegrar()
        {
            long id = Crear(Db.Unico("CC"), Db.Unico("Eva"));
            var bl = new EmpleadoBl(Db.Sesion());
            // An active employee has retirement data to show.
            Assert.NotNull(bl.ConsultarDatosRetirar<dynamic>(id).Result);
            // Retirar reports Saved, not Ok. Its date is read day first, as 30 June 2030.
            Assert.Equal(TransactionState.Saved, ((Transaction)bl.Retirar(Db.Modelo(new { Id = id, FechaRetiro = "30/06/2030", Observaciones = "Renuncia" }))).State);
            // Retiring sets Estado to 0 and writes a movement row for the employee with
            // TipoMovimiento 2.
            Assert.Equal(0, Db.Valor<int>("SELECT Estado FROM ges_empleados WHERE Id = @id", new { id }));
            Assert.Equal(2, Db.Valor<int>("SELECT TipoMovimiento FROM ges_empleados_movimientos WHERE GesEmpleadoId = @id", new { id }));
            // Once the employee is retired, the two queries swap: retirement data is no longer
            // returned, and reinstatement data is.
            Assert.Null(bl.ConsultarDatosRetirar<dynamic>(id).Result);
            Assert.NotNull(bl.ConsultarDatosReintegrar<dynamic>(id).Result);

            // Reintegrar reports Ok and sets Estado back to 1.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Reintegrar(Db.Modelo(new { Id = id, FechaReintegro = "01/08/2030", Observaciones = "Vuelve" }))).State);
            Assert.Equal(1, Db.Valor<int>("SELECT Estado FROM ges_empleados WHERE Id = @id", new { id }));
            // The reinstatement row keeps the previous start date, 01/02/2030 from Modelo read as
            // 1 February. The employee's FechaIngreso becomes the reinstatement date, 1 August
            // 2030.
            Assert.Equal(new DateTime(2030, 2, 1), Db.Valor<DateTime>("SELECT FechaIngresoAnterior FROM ges_empleados_reintegros WHERE GesEmpleadoId = @id", new { id }));
            Assert.Equal(new DateTime(2030, 8, 1), Db.Valor<DateTime>("SELECT FechaIngreso FROM ges_empleados WHERE Id = @id", new { id }));
        }

        [Fact]
        public void Cumpleanios()
        {
            var nombre = Db.Unico("Eva");
            Crear(Db.Unico("CC"), nombre);
            var bl = new EmpleadoBl(Db.Sesion());
            // Today's date in yyyy-MM-dd is both the start and the end of the range, and Modelo
            // gave the employee today's day and month, so this one-day range contains the
            // birthday.
            var hoy = DateTime.Now.ToString("yyyy-MM-dd");
            // ListarCumpleanios titles are the first name and the surname joined by a space.
            Assert.Contains(nombre + " Ríos", Db.Filas(bl.ListarCumpleanios<dynamic>(new RequestFC { start = hoy, end = hoy }).Result).Select(f => (string)f["title"]));
            Assert.Contains(nombre + "Ríos", Db.Filas(bl.FelizCumpleanios<dynamic>().Result).Select(f => (string)f["title"]));
            // Empleados lists the e@localhost address that Modelo gives each employee it builds.
            Assert.Contains("e@localhost", Db.Filas(bl.Empleados<dynamic>().Result).Select(f => (string)f["Correo"]));
        }
    }
}
