/*
 * Runs the user-management business classes against the database: UsuarioBl for users themselves
 * and the assignment classes that link a user to departments, assigned users, clients and
 * products, directors, companies, business units and permissions. Usuario builds the shared
 * fixture, a person row plus a user row, and its Uno helper turns a search that must match exactly
 * one row into that row's Id. Most assignment facts follow one sequence: create the link, see a
 * repeat create refused, find the link's Id by the user name, then edit it with Estado 0 and see
 * it leave the option lists. Several classes take Db.Sesion(u.Id), and their option lists without
 * a user argument then answer for that session user.
 */
using BL.Gestion;
using BL.Tests.Parametrizacion;
using DAL;
using PPE.Utils;

namespace BL.Tests.Gestion
{
    /// <summary>An active user with a unique user name and person name.</summary>
    public class Usuario
    {
        /// <summary>
        /// Field initializers run before the constructor body, so Nombre is already set when the
        /// constructor writes it into the person row.
        /// </summary>
        public readonly string UserName = Db.Unico("user"), Nombre = Db.Unico("Persona");
        public readonly long PersonaId, Id;

        /// <summary>
        /// The person row goes in first because the user row needs its Id in GesPersonaId. Every
        /// fixture user has role 1 and HorasHombre 1; director only sets EsDirector to 1.
        /// </summary>
        public Usuario(bool director = false)
        {
            PersonaId = Db.Insertar("ges_personas", new { Documento = Db.Unico("D"), PrimerNombre = Nombre, NombreCompleto = Nombre, Correo = "p@localhost" });
            Id = Db.Insertar("ges_usuarios", new { UserName, GesPersonaId = PersonaId, GesRolId = 1, EsDirector = director ? 1 : 0, HorasHombre = 1 });
        }

        /// <summary>
        /// Runs any listing with the given request and returns the Id of its only row; Single
        /// throws when the search matches zero or several rows.
        /// </summary>
        public static long Uno(RequestDT request, Func<RequestDT, Transaction> listar) => Convert.ToInt64(Db.Filas(listar(request).Result).Single()["Id"]);
    }

    public class UsuarioBlTests
    {
        // The number of users the licence allows (par_config_software.Usuarios) is not raised by any test.
        [Fact]
        public void CrearYEditarQuedanTrasElLimiteDeUsuarios()
        {
            var persona = new Usuario();
            var bl = new UsuarioBl(Db.Sesion());
            // With this check false, creating a user fails with Error and the limit message, and
            // no row with the new user name is stored.
            Assert.False(UsuarioBl.ValidarCantidadUsuariosPermitidos());
            var userName = Db.Unico("nuevo");
            Transaction ts = bl.Crear(Db.Modelo(new { UserName = userName, Password = "clave", RolId = 1L, PersonaId = persona.PersonaId, EsDirector = false, HorasHombre = true }));
            Assert.Equal((TransactionState.Error, "Has llegado al limite de usuarios permitidos."), (ts.State, ts.Message));
            Assert.Equal(0, Db.Valor<int>("SELECT COUNT(*) FROM ges_usuarios WHERE UserName = @userName", new { userName }));
            // Giving an existing user a new user name is refused with the same limit message, and
            // the stored user name stays as it was.
            ts = bl.Editar(Db.Modelo(new { Id = persona.Id, UserName = userName, RolId = 1L, EsDirector = false, Estado = 1, HorasHombre = true }));
            Assert.Equal("Has llegado al limite de usuarios permitidos.", ts.Message);
            Assert.Equal(persona.UserName, Db.Valor<string>("SELECT UserName FROM ges_usuarios WHERE Id = @Id", new { persona.Id }));
        }

        [Fact]
        public void ConsultarListarYCambiarEstado()
        {
            // The user is made a director, which keeps it out of ListarNoDirectores below.
            var u = new Usuario(director: true);
            var bl = new UsuarioBl(Db.Sesion());
            Assert.Equal(u.UserName, (string)((dynamic)bl.Consultar<dynamic>(u.Id).Result).UserName);
            Assert.Equal(u.Id, Usuario.Uno(Catalogo.Buscar(u.UserName), bl.Listar<dynamic>));
            Assert.Equal(u.Id, Usuario.Uno(Catalogo.Buscar(u.UserName), bl.ListarActivos<dynamic>));
            // Searched by its own user name, the director is not among the non-directors, so the
            // count is zero.
            Assert.Equal(0, bl.ListarNoDirectores<dynamic>(Catalogo.Buscar(u.UserName)).RecordsTotal);
            Assert.Contains(u.Id, Db.Filas(bl.ListarOpciones<dynamic>().Result).Select(f => Convert.ToInt64(f["Value"])));
            // The fixture stores HorasHombre as 1, which EstadoHorasHombre reports as true.
            Assert.True(UsuarioBl.EstadoHorasHombre(u.Id));
            Assert.Equal("p@localhost", (string)bl.ConsultarCorreo(u.Id).Result);

            // A director not yet assigned to another user is offered to them, and not once assigned.
            var otro = new Usuario();
            // Before the link row exists, director u is offered to otro; once
            // ges_usuarios_directores links them, the same search returns nothing.
            Assert.Equal(1, bl.ListarNoAsignadosComoDirector<dynamic>(otro.Id, Catalogo.Buscar(u.UserName)).RecordsTotal);
            Db.Insertar("ges_usuarios_directores", new { GesUsuarioId = otro.Id, GesUsuarioDirectorId = u.Id });
            Assert.Equal(0, bl.ListarNoAsignadosComoDirector<dynamic>(otro.Id, Catalogo.Buscar(u.UserName)).RecordsTotal);

            long depto = Db.Insertar("ges_deptos_trafico", new { Nombre = "Depto" });
            Db.Insertar("ges_usuarios_deptos_trafico", new { GesUsuarioId = u.Id, GesDeptoTraficoId = depto });
            // With u in the department and otro passed as the user, the search by u's name counts
            // one row.
            Assert.Equal(1, bl.ListarNoAsignados<dynamic>(depto, otro.Id, Catalogo.Buscar(u.UserName)).RecordsTotal);

            long empresa = Db.Insertar("ges_empresas", new { NombreComercial = Db.Unico("Empresa") });
            Db.Insertar("ges_usuarios_empresas", new { GesUsuarioId = u.Id, GesEmpresaId = empresa });
            // The company linked to u is its only permitted company option, keyed as Value.
            Assert.Equal(empresa, Convert.ToInt64(Db.Filas(bl.ListarOpcionesEmpresasPermitidas<dynamic>(u.Id).Result).Single()["Value"]));

            // A person with no user row appears among the person options; u's person, which has a
            // user, does not.
            long sinUsuario = Db.Insertar("ges_personas", new { NombreCompleto = Db.Unico("Persona") });
            Assert.Contains(sinUsuario, Db.Filas(bl.ListarOpcionesPersonasNoUsuarios<dynamic>().Result).Select(f => Convert.ToInt64(f["Value"])));
            Assert.DoesNotContain(u.PersonaId, Db.Filas(bl.ListarOpcionesPersonasNoUsuarios<dynamic>().Result).Select(f => Convert.ToInt64(f["Value"])));

            // CambiarEstado runs on a connection the caller opens and disposes; after setting u to
            // false, EstadoHorasHombre reports false.
            using (var db = AccesoBaseDatos.AbrirConexion())
                Assert.True(UsuarioBl.CambiarEstado(u.Id, false, db));
            Assert.False(UsuarioBl.EstadoHorasHombre(u.Id));
        }
    }

    public class UsuarioAsignadoBlTests
    {
        [Fact]
        public void AsignarUsuariosEnUnDepartamento()
        {
            Usuario jefe = new Usuario(), asignado = new Usuario();
            long depto = Db.Insertar("ges_deptos_trafico", new { Nombre = Db.Unico("Depto") });
            var bl = new UsuarioAsignadoBl(Db.Sesion());
            // Built as a local function so the same model can be sent twice: the boss jefe, the
            // department and a list holding one assigned user.
            dynamic Modelo() => Db.Modelo(new { UsuarioId = jefe.Id, DepartamentoTraficoId = depto, AsignadosId = new List<long> { asignado.Id } });
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear(Modelo())).State);
            Assert.NotEqual(TransactionState.Ok, ((Transaction)bl.Crear(Modelo())).State);
            // The assignment row is found by searching the assigned user's name, not the boss's.
            long id = Usuario.Uno(Catalogo.Buscar(asignado.UserName), bl.Listar<dynamic>);
            Assert.Equal(depto, Convert.ToInt64(Db.Filas(bl.ListarOpcionesDepartamentosTraficoPorUsuario<dynamic>(jefe.Id).Result).Single()["Value"]));
            // Setting Estado 0 on the assignment removes the department from jefe's department
            // options.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Editar(Db.Modelo(new { Id = id, Estado = 0 }))).State);
            Assert.Empty(Db.Filas(bl.ListarOpcionesDepartamentosTraficoPorUsuario<dynamic>(jefe.Id).Result));
        }
    }

    public class UsuarioClienteBlTests
    {
        [Fact]
        public void AsignarClientesYProductos()
        {
            var u = new Usuario();
            // The client reaches the user only through the company: the client is linked to the
            // company and the company to the user, and the product belongs to the client.
            long empresa = Db.Insertar("ges_empresas", new { NombreComercial = Db.Unico("Empresa") });
            long cliente = Db.Insertar("ges_clientes", new { NombreComercial = Db.Unico("Cliente"), NombreLegal = "Legal" });
            Db.Insertar("ges_empresas_clientes", new { GesEmpresaId = empresa, GesClienteId = cliente });
            Db.Insertar("ges_usuarios_empresas", new { GesUsuarioId = u.Id, GesEmpresaId = empresa });
            long producto = Db.Insertar("ges_clientes_productos", new { GesClienteId = cliente, Nombre = "Producto" });
            var bl = new UsuarioClienteBl(Db.Sesion(u.Id));
            Assert.Equal(cliente, Convert.ToInt64(Db.Filas(bl.ListarClientes<dynamic>(u.Id, Catalogo.Buscar(null)).Result).Single()["Id"]));
            Assert.Equal(producto, Convert.ToInt64(Db.Filas(bl.ListarProductos<dynamic>(cliente, Catalogo.Buscar(null)).Result).Single()["Id"]));

            // One client with one product for u; sending the same model again is refused.
            dynamic Modelo() => Db.Modelo(new { UsuarioId = u.Id, ClienteId = cliente, Productos = new List<long> { producto } });
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear(Modelo())).State);
            Assert.NotEqual(TransactionState.Ok, ((Transaction)bl.Crear(Modelo())).State);
            long id = Usuario.Uno(Catalogo.Buscar(u.UserName), bl.Listar<dynamic>);
            Assert.Equal(cliente, Convert.ToInt64(Db.Filas(bl.ListarOpcionesPorEmpresa<dynamic>(empresa).Result).Single()["Value"]));
            Assert.Equal(producto, Convert.ToInt64(Db.Filas(bl.ListarOpcionesProductoPorEmpresaYCliente<dynamic>(empresa, cliente).Result).Single()["Value"]));
            // Switching the link off empties the company's client options.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Editar(Db.Modelo(new { Id = id, Estado = 0 }))).State);
            Assert.Empty(Db.Filas(bl.ListarOpcionesPorEmpresa<dynamic>(empresa).Result));
        }
    }

    // Departments, responsibles and directors are assigned the same way: once, then switched off.
    public class UsuarioDepartamentoBlTests
    {
        [Fact]
        public void AsignarDepartamentos()
        {
            var u = new Usuario();
            long depto = Db.Insertar("ges_deptos_trafico", new { Nombre = Db.Unico("Depto") });
            var bl = new UsuarioDepartamentoBl();
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { UsuarioId = u.Id, DepartamentosTrafico = new List<long> { depto } }))).State);
            Assert.NotEqual(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { UsuarioId = u.Id, DepartamentosTrafico = new List<long> { depto } }))).State);
            long id = Usuario.Uno(Catalogo.Buscar(u.UserName), bl.Listar<dynamic>);
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Editar(Db.Modelo(new { Id = id, Estado = 0 }))).State);
            // The edited row is read straight from the table with Estado 0, so it is kept and only
            // switched off.
            Assert.Equal(0, Db.Valor<int>("SELECT Estado FROM ges_usuarios_deptos_trafico WHERE Id = @id", new { id }));
        }
    }

    public class UsuarioResponsableBlTests
    {
        [Fact]
        public void AsignarResponsables()
        {
            var u = new Usuario();
            long depto = Db.Insertar("ges_deptos_trafico", new { Nombre = Db.Unico("Depto") });
            var bl = new UsuarioResponsableBl();
            // Same flow as the department links, but the rows live in ges_usuarios_responsables.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { UsuarioId = u.Id, DepartamentosTrafico = new List<long> { depto } }))).State);
            Assert.NotEqual(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { UsuarioId = u.Id, DepartamentosTrafico = new List<long> { depto } }))).State);
            long id = Usuario.Uno(Catalogo.Buscar(u.UserName), bl.Listar<dynamic>);
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Editar(Db.Modelo(new { Id = id, Estado = 0 }))).State);
            Assert.Equal(0, Db.Valor<int>("SELECT Estado FROM ges_usuarios_responsables WHERE Id = @id", new { id }));
        }
    }

    public class UsuarioDirectorBlTests
    {
        [Fact]
        public void AsignarDirectores()
        {
            Usuario u = new Usuario(), director = new Usuario(director: true);
            var bl = new UsuarioDirectorBl(Db.Sesion(u.Id));
            // Director links report Commited rather than Ok, for the create and for the edit.
            Assert.Equal(TransactionState.Commited, ((Transaction)bl.Crear(Db.Modelo(new { UsuarioId = u.Id, UsuarioDirectorId = director.Id }))).State);
            Assert.NotEqual(TransactionState.Commited, ((Transaction)bl.Crear(Db.Modelo(new { UsuarioId = u.Id, UsuarioDirectorId = director.Id }))).State);
            // ListarOpcionesPorUsuario takes no user argument and answers for the session user u.
            Assert.Equal(director.Id, Convert.ToInt64(Db.Filas(bl.ListarOpcionesPorUsuario<dynamic>().Result).Single()["Value"]));
            long id = Usuario.Uno(Catalogo.Buscar(u.UserName), bl.Listar<dynamic>);
            Assert.Equal(TransactionState.Commited, ((Transaction)bl.Editar(Db.Modelo(new { Id = id, Estado = 0 }))).State);
            Assert.Empty(Db.Filas(bl.ListarOpcionesPorUsuario<dynamic>().Result));
        }
    }

    public class UsuarioEmpresaBlTests
    {
        [Fact]
        public void AsignarEmpresasYLaDeDefecto()
        {
            var u = new Usuario();
            long e1 = Db.Insertar("ges_empresas", new { NombreComercial = Db.Unico("Empresa") }), e2 = Db.Insertar("ges_empresas", new { NombreComercial = Db.Unico("Empresa") });
            var bl = new UsuarioEmpresaBl(Db.Sesion(u.Id));
            Assert.Contains(e1, Db.Filas(bl.ListarEmpresasNoAsignadas<dynamic>(u.Id, Catalogo.Todo()).Result).Select(f => Convert.ToInt64(f["Id"])));
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { UsuarioId = u.Id, Empresas = new List<long> { e1, e2 } }))).State);
            // A create that repeats even one existing link, e1, is refused.
            Assert.NotEqual(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { UsuarioId = u.Id, Empresas = new List<long> { e1 } }))).State);
            Assert.DoesNotContain(e1, Db.Filas(bl.ListarEmpresasNoAsignadas<dynamic>(u.Id, Catalogo.Todo()).Result).Select(f => Convert.ToInt64(f["Id"])));
            // The session user's company options are exactly e1 and e2, sorted by Id so the order
            // matches.
            Assert.Equal(new[] { e1, e2 }, Db.Filas(bl.ListarOpcionesPorUsuario<dynamic>().Result).Select(f => Convert.ToInt64(f["Value"])).OrderBy(i => i));
            Assert.Contains(u.Id, Db.Filas(bl.ListarOpcionesUsuariosPorEmpresa<dynamic>(e1).Result).Select(f => Convert.ToInt64(f["Value"])));

            // Listing by the user name gives one row per linked company, two here; the link Ids
            // for the default edits are read straight from the table.
            var filas = Db.Filas(bl.Listar<dynamic>(Catalogo.Buscar(u.UserName)).Result);
            long a1 = Db.Valor<long>("SELECT Id FROM ges_usuarios_empresas WHERE GesUsuarioId = @Id AND GesEmpresaId = @e1", new { u.Id, e1 });
            long a2 = Db.Valor<long>("SELECT Id FROM ges_usuarios_empresas WHERE GesUsuarioId = @Id AND GesEmpresaId = @e2", new { u.Id, e2 });
            Assert.Equal(2, filas.Count);
            // The default company becomes the user's; a second default is refused.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.EditarPorDefecto(Db.Modelo(new { Id = a1, Defecto = true }))).State);
            // The default is written onto the user row as GesEmpresaId.
            Assert.Equal(e1, Db.Valor<long>("SELECT GesEmpresaId FROM ges_usuarios WHERE Id = @Id", new { u.Id }));
            Assert.NotEqual(TransactionState.Ok, ((Transaction)bl.EditarPorDefecto(Db.Modelo(new { Id = a2, Defecto = true }))).State);
            // Switching a2 off leaves only e1 among the session user's options.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Editar(Db.Modelo(new { Id = a2, Estado = 0 }))).State);
            Assert.Equal(new[] { e1 }, Db.Filas(bl.ListarOpcionesPorUsuario<dynamic>().Result).Select(f => Convert.ToInt64(f["Value"])));
        }
    }

    public class UsuarioUnidadBlTests
    {
        [Fact]
        public void AsignarUnidadesYLaDeDefecto()
        {
            var u = new Usuario();
            long empresa = Db.Insertar("ges_empresas", new { NombreComercial = Db.Unico("Empresa") });
            Db.Insertar("ges_usuarios_empresas", new { GesUsuarioId = u.Id, GesEmpresaId = empresa });
            long un1 = Db.Insertar("ges_unidades_negocio", new { Nombre = "U1", GesEmpresaId = empresa }), un2 = Db.Insertar("ges_unidades_negocio", new { Nombre = "U2", GesEmpresaId = empresa });
            var bl = new UsuarioUnidadBl();
            // ListarEmpresas returns the company only because the user is linked to it; both units
            // belong to that company.
            Assert.Equal(empresa, Convert.ToInt64(Db.Filas(bl.ListarEmpresas<dynamic>(u.Id, Catalogo.Buscar(null)).Result).Single()["Id"]));
            // Both units start unassigned; after the create none are left, and a repeat create
            // with one of them is refused.
            Assert.Equal(2, bl.ListarUnidadesNoAsignadas<dynamic>(u.Id, empresa, Catalogo.Buscar(null)).RecordsTotal);
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { UsuarioId = u.Id, Unidades = new List<long> { un1, un2 } }))).State);
            Assert.NotEqual(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { UsuarioId = u.Id, Unidades = new List<long> { un1 } }))).State);
            Assert.Equal(0, bl.ListarUnidadesNoAsignadas<dynamic>(u.Id, empresa, Catalogo.Buscar(null)).RecordsTotal);
            Assert.Equal(2, bl.Listar<dynamic>(Catalogo.Buscar(u.UserName)).RecordsTotal);
            long a1 = Db.Valor<long>("SELECT Id FROM ges_usuarios_unidades_negocio WHERE GesUsuarioId = @Id AND GesUnidadNegocioId = @un1", new { u.Id, un1 });
            long a2 = Db.Valor<long>("SELECT Id FROM ges_usuarios_unidades_negocio WHERE GesUsuarioId = @Id AND GesUnidadNegocioId = @un2", new { u.Id, un2 });
            // Marking a1 as default writes un1 onto the user row as GesUnidadNegocioId; a second
            // default, a2, is then refused.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.EditarPorDefecto(Db.Modelo(new { Id = a1, Defecto = true }))).State);
            Assert.Equal(un1, Db.Valor<long>("SELECT GesUnidadNegocioId FROM ges_usuarios WHERE Id = @Id", new { u.Id }));
            Assert.NotEqual(TransactionState.Ok, ((Transaction)bl.EditarPorDefecto(Db.Modelo(new { Id = a2, Defecto = true }))).State);
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Editar(Db.Modelo(new { Id = a2, Estado = 0 }))).State);
            Assert.Equal(0, Db.Valor<int>("SELECT Estado FROM ges_usuarios_unidades_negocio WHERE Id = @a2", new { a2 }));
        }
    }

    public class UsuarioPermisoBlTests
    {
        [Fact]
        public void AsignarPermisos()
        {
            var u = new Usuario();
            var nombre = Db.Unico("Permiso");
            long permiso = Db.Insertar("ges_permisos", new { Nombre = nombre });
            var bl = new UsuarioPermisoBl();
            // A new permission shows up in the permission options before any user has it.
            Assert.Contains(permiso, Db.Filas(bl.ListarOpciones<dynamic>().Result).Select(f => Convert.ToInt64(f["Value"])));
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { UsuarioId = u.Id, PermisoId = permiso }))).State);
            // ExisteUsuarioPermiso turns true after the create, and a second create of the same
            // pair is refused.
            Assert.True(bl.ExisteUsuarioPermiso(u.Id, permiso));
            Assert.NotEqual(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { UsuarioId = u.Id, PermisoId = permiso }))).State);
            // The permission listing is scoped to a user, so Uno gets a lambda that passes u's Id
            // along with the request.
            long id = Usuario.Uno(Catalogo.Buscar(nombre), r => bl.Listar<dynamic>(u.Id, r));
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Editar(Db.Modelo(new { Id = id, Estado = 0 }))).State);
            // The switched-off link is still listed, with its Estado shown as the text
            // Desactivado.
            Assert.Equal("Desactivado", (string)Db.Filas(bl.Listar<dynamic>(u.Id, Catalogo.Buscar(nombre)).Result).Single()["Estado"]);
        }
    }
}
