/*
 * Tests for a company's client classes: client lookups, contacts, contracts, negotiations, monthly
 * business plans and rates, followed by the company business plan and briefs. Most tests start
 * from a new Cliente, use its EmpresaId, Id, Nit and Nombre, and call one business class for that
 * company and client. Each test checks the state the call reports and reads the result back
 * through the same class or straight from the table. The state names differ between classes:
 * contacts report Commited, client business plans report Consulta, and the others checked here
 * report Ok, with one Warning for a duplicate plan.
 */
using System.Globalization;
using BL.Gestion;
using BL.Tests.Parametrizacion;
using PPE.Utils;

namespace BL.Tests.Gestion
{
    public class EmpresaClientesBlTests
    {
        [Fact]
        public void ClientesDeLaEmpresa()
        {
            var c = new Cliente();
            var bl = new EmpresaClientesBl();
            // With one client in a new company, the company's client list holds a single row with
            // that client's id.
            Assert.Equal(c.Id, Convert.ToInt64(Db.Filas(bl.Listar<dynamic>(c.EmpresaId, Catalogo.Buscar(null)).Result).Single()["Id"]));
            Assert.Equal(c.Nit, (string)((dynamic)bl.Consultar<dynamic>(c.Id).Result).Nit);
            // Options run both ways: by company the Value is the client id, and by client it is
            // the company id.
            Assert.Equal(c.Id, Convert.ToInt64(Db.Filas(bl.ListarOpcionesPorEmpresa<dynamic>(c.EmpresaId).Result).Single()["Value"]));
            Assert.Equal(c.EmpresaId, Convert.ToInt64(Db.Filas(bl.ListarOpcionesPorCliente<dynamic>(c.Id).Result).Single()["Value"]));
        }
    }

    public class EmpresaClienteContactoBlTests
    {
        [Fact]
        public void ContactosDelClienteEnLaEmpresa()
        {
            var c = new Cliente();
            var bl = new EmpresaClienteContactoBl();
            // The contact model includes a birth month and day, 5 and 9, and an empty
            // SegundoNombre.
            dynamic contacto = Db.Modelo(new { EmpresaId = c.EmpresaId, ClienteId = c.Id, PrimerNombre = "Ana", SegundoNombre = "", PrimerApellido = "Ruiz", SegundoApellido = "Gil", Cargo = "Compras", Correo = "a@localhost", Telefono = "1", Celular = "2", Mes = 5, Dia = 9 });
            Assert.Equal(TransactionState.Commited, ((Transaction)bl.Crear(contacto)).State);
            // Listar is filtered by company, search text and client id.
            dynamic fila = Db.Filas(bl.Listar<dynamic>(c.EmpresaId, Catalogo.Buscar("Ana"), c.Id).Result).Single();
            // NombreCompleto is "Ana Ruiz Gil" with single spaces, so the empty second name adds
            // no extra space.
            Assert.Equal("Ana Ruiz Gil", (string)fila.NombreCompleto);
            long id = Convert.ToInt64(fila.Id);
            // The same model is reused for Editar, with the listed id set and the position
            // changed.
            contacto.Id = id;
            contacto.Cargo = "Gerencia";
            Assert.Equal(TransactionState.Commited, ((Transaction)bl.Editar(contacto)).State);
            Assert.Equal("Gerencia", (string)((dynamic)bl.Consultar<dynamic>(id).Result).Cargo);
            // CambiarEstado to 0 takes the contact out of the options, which are empty afterwards.
            Assert.Equal(TransactionState.Commited, ((Transaction)bl.CambiarEstado(Db.Modelo(new { Id = id, Estado = 0 }))).State);
            Assert.Empty(Db.Filas(bl.ListarOpciones<dynamic>(c.EmpresaId, c.Id).Result));
        }
    }

    public class EmpresaClienteContratosBlTests
    {
        [Fact]
        public void ContratosConSuArchivo()
        {
            var c = new Cliente();
            var bl = new EmpresaClienteContratosBl();
            // The contracts class offers the company's clients with the client id in Value, and
            // NitPorCliente returns the client's Nit from its id.
            Assert.Equal(c.Id, Convert.ToInt64(Db.Filas(bl.ConsultarClientePorEmpresa<dynamic>(c.EmpresaId).Result).Single()["Value"]));
            Assert.Equal(c.Nit, EmpresaClienteContratosBl.NitPorCliente(c.Id));
            var archivo = Db.Modelo(new { Nombre = "obra.pdf", Base64 = "b2JyYQ==" });
            // A contract with a null contract type, whose file is given as a name and base64 text.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { EmpresaId = c.EmpresaId, ClienteId = c.Id, NombreContrato = "Obra 2031", FechaContrato = "01/01/2031", FechaFirma = "02/01/2031", FechaTerminacion = "31/12/2031", Valor = 5000m, TipoContratoId = (long?)null, DocumentoModel = archivo }))).State);
            dynamic fila = Db.Filas(bl.Listar<dynamic>(c.EmpresaId, Catalogo.Buscar("Obra")).Result).Single();
            // The list returns FechaFirma as dd/MM/yyyy text, the same as it was sent.
            Assert.Equal("02/01/2031", (string)fila.FechaFirma);
            // The listed row is used only for its Id. The file id comes from the documentoId
            // column, and ConsultarDocumento with it returns the base64 text that was sent.
            long documento = Db.Valor<long>("SELECT documentoId FROM ges_empresas_cliente_contratos WHERE Id = @Id", new { Id = Convert.ToInt64(fila.Id) });
            Assert.Equal("b2JyYQ==", (string)((dynamic)bl.ConsultarDocumento<dynamic>(documento).Result).Base64);
        }
    }

    public class EmpresaClienteNegociacionBlTests
    {
        [Fact]
        public void NegociacionConSusImpuestos()
        {
            var c = new Cliente();
            // A regime and a 19 percent tax for the negotiation to reference; the regime row is
            // written with the column name NOMBRE.
            long regimen = Db.Insertar("gen_tipos_regimen", new { NOMBRE = "Común" });
            long impuesto = Db.Insertar("par_impuestos", new { Nombre = "IVA", Porcentaje = 19 });
            var bl = new EmpresaClienteNegociacionBl(Db.Sesion());
            // The negotiation has commission type 2 with value 10.5, a billing cut-off on day 25,
            // a 30-day term and one tax in Impuestos.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { EmpresaId = c.EmpresaId, ClienteId = c.Id, TipoRegimenId = regimen, TipoComisionId = 2L, ValorComision = 10.5m, AutoRetenedor = true, DiaCierreFacturacion = 25, DiasPlazo = 30, Impuestos = new List<long> { impuesto } }))).State);
            // The list is searched by the client's name and returns one negotiation.
            long id = Convert.ToInt64(Db.Filas(bl.Listar<dynamic>(c.EmpresaId, Catalogo.Buscar(c.Nombre)).Result).Single()["Id"]);
            dynamic negociacion = bl.Consultar<dynamic>(id).Result;
            Assert.Equal(30, Convert.ToInt32(negociacion.DiasPlazo));
            // ConsultarValorComision returns a float. 10.5 has an exact binary form, so the
            // equality with 10.5f holds.
            Assert.Equal(10.5f, EmpresaClienteNegociacionBl.ConsultarValorComision(id));
            Assert.Equal(2L, EmpresaClienteNegociacionBl.ConsultarTipoComision(id));
            // The single option's text ends with the term from DiasPlazo, "30 días".
            Assert.EndsWith("30 días", Catalogo.Textos(bl.ListarOpcionesTipoComisionPorClienteYEmpresa<dynamic>(c.Id, c.EmpresaId)).Single());
            // After CambiarEstado with false, the options list for that client and company is
            // empty.
            Assert.Equal(TransactionState.Ok, bl.CambiarEstado(id, false).State);
            Assert.Empty(Db.Filas(bl.ListarOpcionesTipoComisionPorClienteYEmpresa<dynamic>(c.Id, c.EmpresaId).Result));
        }
    }

    public class EmpresaClientePlanNegocioBlTests
    {
        [Fact]
        public void PlanMensualDelClientePorCentroDeCosto()
        {
            var c = new Cliente();
            // A cost centre of the company, which the plan references and the options list
            // returns.
            long centro = Db.Insertar("ges_empresas_centros_costo", new { GesEmpresaId = c.EmpresaId, Nombre = "Centro" });
            var bl = new EmpresaClientePlanNegocioBl();
            Assert.Equal(c.Id, Convert.ToInt64(Db.Filas(bl.ConsultarClientePorEmpresa<dynamic>(c.EmpresaId).Result).Single()["Value"]));
            Assert.Equal(centro, Convert.ToInt64(Db.Filas(bl.ConsultarCentroCostoPorEmpresa<dynamic>(c.EmpresaId).Result).Single()["Value"]));
            // Builds the 2031 plan for the client and cost centre, with February to December set
            // to 2 through 12 and January taken from the argument.
            dynamic Plan(decimal enero) => Db.Modelo(new
            {
                EmpresaId = c.EmpresaId, ClienteId = c.Id, CentroCostoId = centro, Anio = 2031, Enero = enero, Febrero = 2m, Marzo = 3m, Abril = 4m, Mayo = 5m, Junio = 6m,
                Julio = 7m, Agosto = 8m, Septiembre = 9m, Octubre = 10m, Noviembre = 11m, Diciembre = 12m
            });
            // Both Crear and Editar report Consulta, and Editar takes the company id separately
            // from the model.
            Assert.Equal(TransactionState.Consulta, ((Transaction)bl.Crear(Plan(1m))).State);
            Assert.Equal(TransactionState.Consulta, ((Transaction)bl.Editar(c.EmpresaId, Plan(100m))).State);
            // Listar by company, year, centre and client returns January at 100, so the edit
            // replaced the 1 stored by Crear.
            Assert.Equal(100m, Convert.ToDecimal(((dynamic)bl.Listar<dynamic>(c.EmpresaId, 2031, centro, c.Id).Result).Enero));
        }
    }

    public class EmpresaClienteTarifarioBlTests
    {
        [Fact]
        public void TarifasDeLosClientesDeLaEmpresa()
        {
            var c = new Cliente();
            var nombre = Db.Unico("Tarifa");
            var bl = new EmpresaClienteTarifarioBl();
            // Crear takes the company id separately; the client, the name and the rate of 75 go in
            // the model.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear<dynamic>(c.EmpresaId, Db.Modelo(new { ClienteId = c.Id, Nombre = nombre, Tarifa = 75m }))).State);
            var request = Catalogo.Buscar(nombre);
            Assert.Equal(75m, Convert.ToDecimal(Db.Filas(bl.Listar<dynamic>(c.EmpresaId, request).Result).Single()["Tarifa"]));
        }
    }

    public class PlanNegocioBlTests
    {
        [Fact]
        public void PlanAnualConMesesYRecursos()
        {
            long empresa = Empresas.Nueva();
            long unidad = Db.Insertar("ges_unidades_negocio", new { Nombre = "Unidad", GesEmpresaId = empresa });
            long persona = Db.Insertar("ges_personas", new { Documento = Db.Unico("D"), NombreCompleto = "Eva" });
            long empleado = Db.Insertar("ges_empleados", new { GesPersonaId = persona, GesEmpresaId = empresa });
            // Builds the plan model: a header whose monthly average is the annual goal divided by
            // 12, one January row, and one resource giving the employee 100 percent. A goal of 120
            // gives 10 and a goal of 240 gives 20. Crear is given header id 0, and Editar is given
            // the plan id from ConsultarDetalle.
            dynamic Modelo(decimal meta, long id = 0) => Db.Modelo(new
            {
                DetallePlan = Db.Modelo(new { Id = id, EmpresaId = empresa, UnidadNegocioId = unidad, Nombre = "Plan 2031", Anio = "2031", MetaAnual = meta, PromedioMensual = meta / 12 }),
                PlanMensual = new List<dynamic> { Db.Modelo(new { Id = 0L, IdMes = 1, NombreMes = "Enero", MetaPromedio = 10m, MetaPromedioRecurso = 5m, MetaEstimada = 12m, MetaEstimadaRecurso = 6m, Utilidad = 2m, UtilidadRecurso = 1m }) },
                PlanRecurso = new List<dynamic> { Db.Modelo(new { Value = empleado, Porcentaje = 100m }) }
            });
            var bl = new PlanNegocioBl(Db.Sesion());
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear(Modelo(120m))).State);
            // One plan per company, unit and year.
            Assert.Equal(TransactionState.Warning, ((Transaction)bl.Crear(Modelo(120m))).State);
            // ConsultarDetalle finds the plan by company, unit and year.
            dynamic detalle = bl.ConsultarDetalle<dynamic>(empresa, unidad, "2031").Result;
            long id = Convert.ToInt64(detalle.Id);
            Assert.Equal(120m, Convert.ToDecimal(((dynamic)bl.Consultar<dynamic>(id).Result).MetaAnual));
            // The only year offered for the company and unit is 2031, as text.
            Assert.Equal("2031", Convert.ToString(Db.Filas(bl.ListarOpcionesAnios<dynamic>(empresa, unidad).Result).Single()["Value"]));
            var mes = Db.Filas(bl.ListarDetalleMensual<dynamic>(id).Result).Single();
            Assert.Equal(empleado, Convert.ToInt64(Db.Filas(bl.ListarRecursos<dynamic>(id).Result).Single()["Value"]));
            // The list needs a search object and takes the year filter through adicional.
            var request = Catalogo.Todo();
            request.search = new RequestDT.SearchDT();
            request.adicional["filtroAnio"] = "2031";
            Assert.Equal(1, bl.Listar<dynamic>(empresa, request).RecordsTotal);

            // Editing changes the header, the month given by its id, and the resources.
            dynamic cambio = Modelo(240m, id);
            // The month row gets the id it was stored with, so the edit changes January's
            // MetaEstimada to 20; the checks after the edit still find one month and one resource.
            cambio.PlanMensual[0].Id = Convert.ToInt64(mes["Id"]);
            cambio.PlanMensual[0].MetaEstimada = 20m;
            cambio.PlanRecurso[0].Porcentaje = 70m;
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Editar(cambio)).State);
            Assert.Equal(70m, Convert.ToDecimal(Db.Filas(bl.ListarRecursos<dynamic>(id).Result).Single()["Porcentaje"]));
            Assert.Equal(240m, Convert.ToDecimal(((dynamic)bl.Consultar<dynamic>(id).Result).MetaAnual));
            Assert.Equal(20m, Convert.ToDecimal(Db.Filas(bl.ListarDetalleMensual<dynamic>(id).Result).Single()["MetaEstimada"]));
        }
    }

    public class BriefBlTests
    {
        [Fact]
        public void BriefConSusPreguntas()
        {
            // A unit with no company for the brief, and a question type that every question here
            // uses.
            long unidad = Db.Insertar("ges_unidades_negocio", new { Nombre = "Unidad" });
            long tipo = Db.Insertar("par_tipos_preguntas_briefs", new { Nombre = "Abierta" });
            var bl = new BriefBl();
            // Builds a question with its text, type and mandatory flag, for CrearPregunta.
            dynamic Pregunta(string texto) => Db.Modelo(new { Pregunta = texto, Descripcion = "", TipoPregunta = tipo, Obligatorio = true, Opciones = "" });
            var nombre = Db.Unico("Brief");
            // The brief is created with one question in ListaPreguntas.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { Nombre = nombre, UnidadNegocioId = unidad, ListaPreguntas = new List<dynamic> { Db.Modelo(new { Nombre = "¿Objetivo?", Descripcion = "", TipoPregunta = tipo, Obligatorio = true, Opciones = "" }) } }))).State);
            long id = Convert.ToInt64(Db.Filas(bl.Listar<dynamic>(unidad, Catalogo.Buscar(nombre)).Result).Single()["Id"]);
            Assert.Equal(unidad, Convert.ToInt64(((dynamic)bl.Consultar<dynamic>(id).Result).UnidadNegocioId));

            dynamic nueva = Pregunta("¿Público?");
            nueva.BriefId = id;
            // A question added to an existing brief is linked through BriefId, which brings the
            // count to two.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.CrearPregunta(nueva)).State);
            var preguntas = Db.Filas(bl.ListarPreguntas<dynamic>(id, Catalogo.Todo()).Result);
            Assert.Equal(2, preguntas.Count);
            long preguntaId = Convert.ToInt64(preguntas.Single(p => (string)p["Pregunta"] == "¿Público?")["Id"]);
            // The stored question is read back, changed and sent to EditarPregunta, and the total
            // stays at two.
            dynamic cambio = bl.ConsultarPregunta<dynamic>(preguntaId).Result;
            cambio.Pregunta = "¿Público objetivo?";
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.EditarPregunta(cambio)).State);
            Assert.Contains("¿Público objetivo?", Db.Filas(bl.ListarPreguntas<dynamic>(id, Catalogo.Todo()).Result).Select(p => (string)p["Pregunta"]));
            Assert.Equal(2, bl.ListarPreguntas<dynamic>(id, Catalogo.Todo()).RecordsTotal);
            // Searching "Público" matches only the edited question, and deleting it leaves one
            // question.
            var buscadas = bl.ListarPreguntas<dynamic>(id, Catalogo.Buscar("Público"));
            Assert.Equal(1, buscadas.RecordsTotal);
            Assert.Equal(TransactionState.Ok, bl.EliminarPregunta(Convert.ToInt64(Db.Filas(buscadas.Result).Single()["Id"])).State);
            Assert.Equal(1, bl.ListarPreguntas<dynamic>(id, Catalogo.Todo()).RecordsTotal);

            // Editar needs only the id and a new name. CambiarEstado with Estado 0 sets the Estado
            // column of ges_briefs to 0.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Editar(Db.Modelo(new { Id = id, Nombre = nombre + "E" }))).State);
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.CambiarEstado(Db.Modelo(new { Id = id, Estado = 0 }))).State);
            Assert.Equal(0, Db.Valor<int>("SELECT Estado FROM ges_briefs WHERE Id = @id", new { id }));
        }
    }
}
