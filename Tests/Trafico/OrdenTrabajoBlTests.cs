/*
 * Exercises OrdenTrabajoBl against the database. Each test builds a new Escenario of freshly
 * inserted rows and then takes work orders through creation, listing, reading, editing, state
 * changes, transfer and lookups. Escenario.Ot() is the shared entry point: it creates an order
 * through Crear and turns the returned code back into a row id with a SELECT. Tests assert the
 * State, Result and RecordsTotal of each Transaction. Db.Valor queries and direct inserts or
 * updates check or arrange rows that the BL does not expose.
 */
using BL.Trafico;
using BL.Tests.Parametrizacion;
using PPE.Utils;

namespace BL.Tests.Trafico
{
    /// <summary>
    /// A company and a client whose link has its identifier, a product, a business unit, and a user (the
    /// session) who works on both; a director and an executive. Ot() opens a work order through the BL.
    /// </summary>
    public class Escenario
    {
        /// <summary>
        /// These are the ids of the rows the constructor inserts. ModeloOt sends EmpresaId,
        /// ClienteId and ProductoId with each order. UnidadId is the unit that a second user joins
        /// in the visibility check.
        /// </summary>
        public readonly long EmpresaId, ClienteId, ProductoId, UnidadId, UsuarioId, DirectorId, EjecutivoId;
        /// <summary>
        /// This is the identifier stored on the company-client link. Order codes begin with it: the
        /// first order for the pair is {Identificador}1-{year}.
        /// </summary>
        public readonly string Identificador;
        public readonly dynamic Sesion;

        /// <summary>
        /// Inserts a person, then a user that points at it under company id 1, and returns the user
        /// id. nombre fills both name columns, so a caller that passes a name can find the user by
        /// it later, as SolicitudDeGrupo does with BuscarContacto.
        /// </summary>
        public static long Usuario(string nombre = null)
        {
            nombre ??= Db.Unico("Persona");
            long personaId = Db.Insertar("ges_personas", new { Documento = Db.Unico("D"), PrimerNombre = nombre, NombreCompleto = nombre });
            return Db.Insertar("ges_usuarios", new { UserName = Db.Unico("u"), GesPersonaId = personaId, GesEmpresaId = 1 });
        }

        public Escenario()
        {
            EmpresaId = Db.Insertar("ges_empresas", new { NombreComercial = Db.Unico("Empresa") });
            ClienteId = Db.Insertar("ges_clientes", new { NombreComercial = Db.Unico("Cliente") });
            Identificador = Db.Unico("ID");
            // This link must exist before any order is created, because every asserted code begins
            // with its identifier.
            Db.Insertar("ges_empresas_clientes", new { GesEmpresaId = EmpresaId, GesClienteId = ClienteId, identificador = Identificador });
            ProductoId = Db.Insertar("ges_clientes_productos", new { GesClienteId = ClienteId, Nombre = "Producto" });
            UnidadId = Db.Insertar("ges_unidades_negocio", new { Nombre = Db.Unico("Unidad"), GesEmpresaId = EmpresaId });
            UsuarioId = Usuario();
            DirectorId = Usuario();
            EjecutivoId = Usuario();
            // This unit link and the client-product link on the next line let the session user
            // list the orders. A user who has only the unit link sees none.
            Db.Insertar("ges_usuarios_unidades_negocio", new { GesUsuarioId = UsuarioId, GesUnidadNegocioId = UnidadId });
            Db.Insertar("ges_usuarios_clientes", new { GesUsuarioId = UsuarioId, GesClienteId = ClienteId, GesClienteProductoId = ProductoId });
            Sesion = Db.Sesion(UsuarioId);
        }

        /// <summary>
        /// Builds the create model shared by every order. Only referencia varies between calls.
        /// Tests add OrdenTrabajoId and Observaciones to the result before calling Editar.
        /// </summary>
        public dynamic ModeloOt(string referencia = "Campaña") => Db.Modelo(new
        {
            ProductoId, EmpresaId, ClienteId, DirectorId, EjecutivoId, SubProductoId = (long?)null, Referencia = referencia, Descripcion = "Descripción",
            ProductorEjecutivoId = (long?)null, UnidadNegocioId = UnidadId, ProfesionalClienteId = (long?)null
        });

        /// <summary>Opens a work order through OrdenTrabajoBl.Crear and returns its id.</summary>
        public long Ot()
        {
            // Crear puts the new order's code in Result, not its id, so the id is then looked up
            // by that code.
            Transaction ts = new OrdenTrabajoBl(Sesion).Crear(ModeloOt());
            Assert.Equal(TransactionState.Ok, ts.State);
            return Db.Valor<long>("SELECT Id FROM tra_ordenes_trabajo WHERE Codigo = @codigo", new { codigo = (string)ts.Result });
        }
    }

    public class OrdenTrabajoBlTests
    {
        /// <summary>
        /// Reads the order's current state id; tests use it after CambiarEstado and Trasladar.
        /// </summary>
        static long Estado(long id) => OrdenTrabajoBl.ConsultarEstadoId(id);

        [Fact]
        public void CrearListarConsultarEditar()
        {
            var e = new Escenario();
            var bl = new OrdenTrabajoBl(e.Sesion);
            // Expected codes end with the year GeneralBl reports. Two creations for the same
            // company and client give {Identificador}1-{anio} and then {Identificador}2-{anio}.
            int anio = BL.General.GeneralBl.ConsultarAnioActual();
            Transaction ts = bl.Crear(e.ModeloOt("Primera"));
            Assert.Equal($"{e.Identificador}1-{anio}", ts.Result);
            Assert.Equal($"{e.Identificador}2-{anio}", ((Transaction)bl.Crear(e.ModeloOt("Segunda"))).Result);
            long id = Db.Valor<long>("SELECT Id FROM tra_ordenes_trabajo WHERE Codigo = @codigo", new { codigo = (string)ts.Result });
            // Creating an order also writes exactly one state-history row for it.
            Assert.Equal(1, Db.Valor<int>("SELECT COUNT(*) FROM tra_ordenes_trabajo_estados_historicos WHERE TraOrdenTrabajoId = @id", new { id }));

            // Only the first order matches the search text, so PorMi returns the single row whose
            // id was looked up above.
            ts = bl.Listar<dynamic>(Catalogo.Buscar("Primera"), (long)OrdenTrabajoBl.TipoCreacion.PorMi);
            Assert.Equal(1, ts.RecordsTotal);
            Assert.Equal(id, (long)((dynamic)Db.Filas(ts.Result).Single()).Id);
            // With no search text, PorOtros, filtered to open orders of the current year, counts
            // both orders, even though this same session created them.
            Assert.Equal(2, bl.Listar<dynamic>(Catalogo.Buscar(null), (long)OrdenTrabajoBl.TipoCreacion.PorOtros, (long)OrdenTrabajoBl.OrdenTrabajoEstado.Abierta, anio).RecordsTotal);
            // A user of the unit whom the client is not assigned to does not see its orders.
            long otro = Escenario.Usuario();
            Db.Insertar("ges_usuarios_unidades_negocio", new { GesUsuarioId = otro, GesUnidadNegocioId = e.UnidadId });
            Assert.Equal(0, new OrdenTrabajoBl(Db.Sesion(otro)).Listar<dynamic>(Catalogo.Buscar(null), (long)OrdenTrabajoBl.TipoCreacion.PorOtros, (long)OrdenTrabajoBl.OrdenTrabajoEstado.Abierta, anio).RecordsTotal);

            Assert.Equal("Primera", (string)((dynamic)bl.Consultar<dynamic>(id).Result).Referencia);
            // Passing true gives a read that exposes ClienteId; the default read is the one
            // checked for Referencia.
            Assert.Equal(e.ClienteId, (long)((dynamic)bl.Consultar<dynamic>(id, true).Result).ClienteId);

            // The edit reuses the create model plus the order id and an observation.
            // ListarHistorialCambios then returns that observation as its only row.
            dynamic cambio = e.ModeloOt("Cambiada");
            cambio.OrdenTrabajoId = id;
            cambio.Observaciones = "cambio";
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Editar(cambio)).State);
            Assert.Equal("Cambiada", Db.Valor<string>("SELECT Referencia FROM tra_ordenes_trabajo WHERE Id = @id", new { id }));
            ts = bl.ListarHistorialCambios<dynamic>(id, Catalogo.Buscar(null));
            Assert.Equal("cambio", (string)((dynamic)Db.Filas(ts.Result).Single()).Observaciones);
        }

        [Fact]
        public void CambiarEstadoCerrarSoloSinTareasAbiertas()
        {
            var e = new Escenario();
            long id = e.Ot();
            var bl = new OrdenTrabajoBl(e.Sesion);
            // A local function builds a fresh close model on each call, with RazonId null and a
            // justification filled in.
            dynamic Cierre() => Db.Modelo(new { OrdenTrabajoId = id, EstadoId = (long)OrdenTrabajoBl.OrdenTrabajoEstado.Cerrada, RazonId = (long?)null, Justificacion = "fin" });
            // While a task on the order is still SinResponder, the close is refused.
            long tarea = Db.Insertar("tra_tareas", new { TraOrdenTrabajoId = id, GenTareaEstadoId = (long)TareaBl.TareaEstado.SinResponder });
            Assert.NotEqual(TransactionState.Ok, ((Transaction)bl.CambiarEstado(Cierre())).State);
            // Changing only the task's state column, directly through DAL, is enough for the same
            // close to succeed.
            DAL.ADB.Update("UPDATE tra_tareas SET GenTareaEstadoId = 3 WHERE Id = @tarea", new { tarea });
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.CambiarEstado(Cierre())).State);
            Assert.Equal((long)OrdenTrabajoBl.OrdenTrabajoEstado.Cerrada, Estado(id));
            // Closing what is closed changes nothing.
            Assert.NotEqual(TransactionState.Ok, ((Transaction)bl.CambiarEstado(Cierre())).State);
        }

        [Fact]
        public void TrasladarLlevaTareasYPresupuestosAOtraOrden()
        {
            var e = new Escenario();
            long id = e.Ot();
            long tarea = Db.Insertar("tra_tareas", new { TraOrdenTrabajoId = id });
            var bl = new OrdenTrabajoBl(e.Sesion);
            // The transfer keeps the same client and product, yet it still yields a new order. The
            // old order becomes Trasladada, the task now points at a different order id, and
            // tra_ordenes_trabajo_traslados links the new id back to the old one.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Trasladar(Db.Modelo(new { OrdenTrabajoId = id, e.ClienteId, e.ProductoId, Observaciones = "traslado" }))).State);
            Assert.Equal((long)OrdenTrabajoBl.OrdenTrabajoEstado.Trasladada, Estado(id));
            long nueva = Db.Valor<long>("SELECT TraOrdenTrabajoId FROM tra_tareas WHERE Id = @tarea", new { tarea });
            Assert.NotEqual(id, nueva);
            Assert.Equal(id, Db.Valor<long>("SELECT TraOrdenTrabajoTrasladadaId FROM tra_ordenes_trabajo_traslados WHERE TraOrdenTrabajoNuevaId = @nueva", new { nueva }));
            // Only an open order moves.
            Assert.NotEqual(TransactionState.Ok, ((Transaction)bl.Trasladar(Db.Modelo(new { OrdenTrabajoId = id, e.ClienteId, e.ProductoId, Observaciones = "" }))).State);
        }

        [Fact]
        public void OpcionesYConsultas()
        {
            var e = new Escenario();
            long id = e.Ot();
            var bl = new OrdenTrabajoBl(e.Sesion);
            // Option lists come back as rows with a Value column; this converts each Value to a
            // long id.
            List<long> Valores(Transaction ts) => Db.Filas(ts.Result).Select(f => Convert.ToInt64(f["Value"])).ToList();
            // Each option query is scoped to this scenario's own company, client or product, so it
            // sees only the order Ot() created.
            Assert.Equal(new[] { id }, Valores(bl.ListarOpcionesPorProducto<dynamic>(e.ProductoId, e.EmpresaId)));
            Assert.Equal(new[] { id }, Valores(bl.ListaOpcionesPorClienteYEmpresa<dynamic>(e.ClienteId, e.EmpresaId)));
            Assert.Equal(new[] { id }, Valores(bl.ListarOpcionesPorEmpresaClienteEstado<dynamic>(e.EmpresaId, e.ClienteId, 1)));
            Assert.Equal(new[] { e.UnidadId }, Valores(bl.ListaOpcionesPorUnidadNegocioYEmpresa<dynamic>(e.EmpresaId)));
            Assert.Contains((long)BL.General.GeneralBl.ConsultarAnioActual(), Valores(bl.ConsultarListaAnios<dynamic>()));
            Assert.Equal(e.EmpresaId, (long)bl.ConsultarAsistenteEmpresaId(id).Result);
            Assert.Equal(e.EmpresaId, OrdenTrabajoBl.ConsultarEmpresaId(id));
            // The stored code, read back through ConsultarCodigo, is reported as existing.
            Assert.True(OrdenTrabajoBl.ExisteCodigo((string)bl.ConsultarCodigo(id).Result));
            Assert.Equal(1, OrdenTrabajoBl.TotalOrdenesTrabajoPorEmpresaYCliente(e.EmpresaId, e.ClienteId));
            Assert.Equal(e.Identificador, OrdenTrabajoBl.ConsultarIdentificadorEmpresaCliente(e.EmpresaId, e.ClienteId));
            // With one order already on the pair, the generated code is the next in sequence:
            // {Identificador}2-{year}.
            Assert.Equal($"{e.Identificador}2-{BL.General.GeneralBl.ConsultarAnioActual()}", OrdenTrabajoBl.GenerarCodigo(e.EmpresaId, e.ClienteId));
            // Bloquear with value 1 writes 1 to the order's Bloqueo column, which is then read
            // back directly.
            Assert.Equal(TransactionState.Ok, bl.Bloquear(id, 1).State);
            Assert.Equal(1, Db.Valor<int>("SELECT Bloqueo FROM tra_ordenes_trabajo WHERE Id = @id", new { id }));
        }
    }
}
