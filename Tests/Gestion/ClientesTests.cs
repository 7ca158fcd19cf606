/*
 * Integration tests for the client side of the Gestion business layer: clients, their links to
 * companies, products, contacts, contracts, legal documents, rate groups and rates. The Cliente
 * class creates a ready client through ClienteBl.Crear. Lookup rows such as positions or contract
 * types are inserted directly with Db.Insertar. Each test then drives one Bl class through
 * creating, listing, reading, editing and changing state, and checks the returned Transaction
 * state or reads the tables directly. The Bl classes report success with different states
 * (Created, Ok, Commited, Accepted), so each assertion names the state that its class returns.
 */
using BL.Gestion;
using BL.Tests.Parametrizacion;
using PPE.Utils;

namespace BL.Tests.Gestion
{
    /// <summary>A client in a city of a department of country 1, linked to a company, made through ClienteBl.Crear.</summary>
    public class Cliente
    {
        /// <summary>
        /// Field initializers run before the constructor body, so EmpresaId and the three text
        /// values exist when the constructor calls Modelo. CiudadId and Id stay unset until the
        /// constructor assigns them, which readonly fields allow.
        /// </summary>
        public readonly long EmpresaId = Empresas.Nueva(), CiudadId, Id;
        /// <summary>
        /// Nombre is used twice: as the trade name, and with " SAS" appended as the legal name. One
        /// value therefore feeds two of the uniqueness checks that CrearConSuEmpresaYEditar
        /// exercises.
        /// </summary>
        public readonly string Nombre = Db.Unico("Cliente"), Nit = Db.Unico("NIT"), Identificador = Db.Unico("ID");

        /// <summary>
        /// The inner Insertar runs first, creating a department under country 1, and its id becomes
        /// the city's ParDeptoId. The returned city id is what links a client to PaisId 1 later on.
        /// </summary>
        public static long Ciudad() => Db.Insertar("par_ciudades", new { Nombre = "Ciudad", ParDeptoId = Db.Insertar("par_deptos", new { Nombre = "Depto", ParPaisId = 1 }) });

        /// <summary>
        /// The identifier is a parameter so tests can reuse this client's data with a new
        /// identifier or with another client's identifier. The Empresas list carries one link, from
        /// that identifier to this object's EmpresaId.
        /// </summary>
        public dynamic Modelo(string identificador) => Db.Modelo(new
        {
            NombreComercial = Nombre, NombreLegal = Nombre + " SAS", Nit, Telefonos = "1", CiudadId, Direccion = "Calle", FechaAniversario = "05/03/2020",
            CorreoContacto = "c@localhost", CorreoGerente = "g@localhost", Empresas = new List<dynamic> { Db.Modelo(new { Identificador = identificador, EmpresaId }) }
        });

        public Cliente()
        {
            // CiudadId must be set before Modelo reads it. Otherwise the model would carry a zero
            // city.
            CiudadId = Ciudad();
            Transaction ts = new ClienteBl().Crear(Modelo(Identificador));
            Assert.Equal(TransactionState.Created, ts.State);
            // Only the state of the creating Transaction is used, so the new client's Id is read
            // back from ges_clientes by its trade name.
            Id = Db.Valor<long>("SELECT Id FROM ges_clientes WHERE NombreComercial = @Nombre", new { Nombre });
        }
    }

    public class ClienteBlTests
    {
        [Fact]
        public void CrearConSuEmpresaYEditar()
        {
            var c = new Cliente();
            var bl = new ClienteBl();
            // Trade name, legal name and NIT are each unique among active clients.
            Assert.Equal("Ya existe un Cliente con este Nombre Comercial.", ((Transaction)bl.Crear(c.Modelo(Db.Unico("ID")))).Message);
            // Both are static lookups. The legal name is Nombre plus " SAS", matching how Modelo
            // builds NombreLegal.
            Assert.True(ClienteBl.ExisteNit(c.Nit) && ClienteBl.ExisteRazonSocial(c.Nombre + " SAS"));
            // These association checks need an open connection from DAL.AccesoBaseDatos, which the
            // using statement disposes after both calls.
            using (var db = DAL.AccesoBaseDatos.AbrirConexion())
                Assert.True(ClienteBl.ExisteAsociacionClienteEmpresa(c.Id, c.EmpresaId, db) && ClienteBl.ExisteIdentificadorClienteEmpresa(c.Identificador, db));

            // Single makes the assertion fail unless a search by this NIT returns exactly one row,
            // and that row must be this client.
            Assert.Equal(c.Id, Convert.ToInt64(Db.Filas(bl.Listar<dynamic>(Catalogo.Buscar(c.Nit)).Result).Single()["Id"]));
            dynamic cliente = bl.Consultar<dynamic>(c.Id, true).Result;
            // The anniversary date comes back in the same day/month/year text it was sent in.
            // PaisId 1 is reached through the city and department made by Cliente.Ciudad.
            Assert.Equal(("05/03/2020", 1L), ((string)cliente.FechaAniversario, (long)cliente.PaisId));
            Assert.Equal(1L, Convert.ToInt64(((dynamic)bl.ConsultarPais<dynamic>(c.Id).Result).Id));
            // ListarOpciones rows carry the id under Value, while ListarActivos rows carry it
            // under Id.
            Assert.Contains(c.Id, Db.Filas(bl.ListarOpciones<dynamic>().Result).Select(f => Convert.ToInt64(f["Value"])));
            Assert.Contains(c.Id, Db.Filas(bl.ListarActivos<dynamic>().Result).Select(f => Convert.ToInt64(f["Id"])));
            // The Value key is matched case-insensitively, so the check holds whatever casing the
            // row's column name has.
            Assert.Equal(c.Id, Convert.ToInt64(Db.Filas(bl.ListarOpcionesClientesPorEmpresa<dynamic>(c.EmpresaId).Result).Single().Single(k => k.Key.Equals("Value", StringComparison.OrdinalIgnoreCase)).Value));

            // The edit starts from a full creation model and then gets the client's Id. Empresas
            // is set to null, so no company link travels with the edit.
            dynamic cambio = c.Modelo(Db.Unico("ID"));
            cambio.Id = c.Id;
            cambio.Telefonos = "99";
            cambio.Empresas = null;
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Editar(cambio)).State);
            Assert.Equal("99", Db.Valor<string>("SELECT Telefonos FROM ges_clientes WHERE Id = @Id", new { c.Id }));
            // Estado 0 deactivates the client. Afterwards ExisteNit no longer finds the NIT, so
            // the NIT check counts only active clients.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.CambiarEstado(Db.Modelo(new { c.Id, Estado = 0 }))).State);
            Assert.False(ClienteBl.ExisteNit(c.Nit));
        }

        [Fact]
        public void UnIdentificadorRepetidoDeshaceElCliente()
        {
            var c = new Cliente();
            var otro = new Cliente();
            // The model uses otro's company but c's identifier. The new trade name, legal name and
            // NIT below rule out every other uniqueness failure.
            dynamic modelo = otro.Modelo(c.Identificador);
            modelo.NombreComercial = Db.Unico("Cliente");
            modelo.NombreLegal = Db.Unico("Legal");
            modelo.Nit = Db.Unico("NIT");
            Transaction ts = new ClienteBl().Crear(modelo);
            Assert.Equal(TransactionState.Faulted, ts.State);
            // No row with the new NIT remains, so the client insert is undone when its company
            // link fails.
            Assert.Equal(0, Db.Valor<int>("SELECT COUNT(*) FROM ges_clientes WHERE Nit = @Nit", new { Nit = (string)modelo.Nit }));
        }

        [Fact]
        public void AsociarConOtraEmpresa()
        {
            var c = new Cliente();
            long empresa = Empresas.Nueva();
            var bl = new ClienteBl();
            // Linking the client to a second company with a fresh identifier commits.
            Assert.Equal(TransactionState.Commited, ((Transaction)bl.AsociarClienteEmpresa(Db.Modelo(new { ClienteId = c.Id, EmpresaId = empresa, Identificador = Db.Unico("ID") }))).State);
            // The same client and company a second time is refused even with another fresh
            // identifier, so each client-company pair is linked at most once.
            Assert.NotEqual(TransactionState.Commited, ((Transaction)bl.AsociarClienteEmpresa(Db.Modelo(new { ClienteId = c.Id, EmpresaId = empresa, Identificador = Db.Unico("ID") }))).State);
            var filas = Db.Filas(bl.ListarAsociacionClienteEmpresas<dynamic>(c.Id, Catalogo.Todo()).Result);
            // Two links: the one made by the Cliente constructor and the one added above.
            Assert.Equal(2, filas.Count);
            // Rows carry the company under IdEmpresa and the link under Id. The link to the new
            // company is the one deactivated next.
            long asociacion = Convert.ToInt64(filas.Single(f => Convert.ToInt64(f["IdEmpresa"]) == empresa)["Id"]);
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.CambiarEstadoAsociacionClienteEmpresa(Db.Modelo(new { Id = asociacion, Estado = 0 }))).State);
            Assert.Equal(0, Db.Valor<int>("SELECT Estado FROM ges_empresas_clientes WHERE Id = @asociacion", new { asociacion }));
        }
    }

    public class ClienteProductoBlTests
    {
        [Fact]
        public void ProductosDelCliente()
        {
            var c = new Cliente();
            var bl = new ClienteProductoBl();
            // The product has no parent (ProductoId null). Creating the same name for the same
            // client again is not Ok.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { Nombre = "Bebidas", ClienteId = c.Id, Fee = 10m, ProductoId = (long?)null }))).State);
            Assert.NotEqual(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { Nombre = "Bebidas", ClienteId = c.Id, Fee = 10m, ProductoId = (long?)null }))).State);
            // With null as the third argument, a search for the name finds the one product.
            long id = Convert.ToInt64(Db.Filas(bl.Listar<dynamic>(Catalogo.Buscar("Bebidas"), c.Id, null).Result).Single()["Id"]);
            // With the product id as the third argument and an empty search, RecordsTotal is 1.
            Assert.Equal(1, bl.Listar<dynamic>(Catalogo.Buscar(null), c.Id, id).RecordsTotal);
            // A search that matches nothing still returns Ok rather than a failure state.
            Assert.Equal(TransactionState.Ok, bl.Listar<dynamic>(Catalogo.Buscar("Nada"), c.Id, id).State);
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Editar(Db.Modelo(new { Id = id, Nombre = "Jugos", ClienteId = c.Id, Fee = 12m }))).State);
            // Fee goes through Convert.ToDecimal, so the comparison works whatever numeric type
            // the dynamic result holds.
            Assert.Equal(("Jugos", 12m), ((string)((dynamic)bl.Consultar<dynamic>(id).Result).Nombre, Convert.ToDecimal(((dynamic)bl.Consultar<dynamic>(id).Result).Fee)));
            Assert.True(ClienteProductoBl.ExisteNombreProducto("Jugos", c.Id));
            Assert.Equal(id, Convert.ToInt64(Db.Filas(bl.ListarOpcionesPorCliente<dynamic>(c.Id).Result).Single()["Value"]));

            // A sub-product hangs from its product.
            long sub = Db.Insertar("ges_clientes_productos", new { Nombre = "Naranja", GesClienteId = c.Id, GesClienteProductoId = id });
            // Sub-product names are checked within both the client and the parent product id.
            Assert.True(ClienteProductoBl.ExisteNombreSubProducto("Naranja", c.Id, id));
            Assert.Equal(sub, Convert.ToInt64(Db.Filas(bl.ListarSubProductosActivosPorProducto<dynamic>(id).Result).Single()["Id"]));
            // CantidadSubProductos on the product row counts the one sub-product just inserted.
            Assert.Equal(1L, Convert.ToInt64(Db.Filas(bl.ListarActivosPorCliente<dynamic>(c.Id).Result).Single()["CantidadSubProductos"]));
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.CambiarEstado(Db.Modelo(new { Id = sub, Estado = 0 }))).State);
            // After Estado 0 on the sub-product id, the active sub-product list of its parent is
            // empty.
            Assert.Empty(Db.Filas(bl.ListarSubProductosActivosPorProducto<dynamic>(id).Result));
        }
    }

    public class ClienteContactoBlTests
    {
        [Fact]
        public void ContactosDelCliente()
        {
            var c = new Cliente();
            // This Bl is built with the session from Db.Sesion.
            var bl = new ClienteContactoBl(Db.Sesion());
            long cargo = Db.Insertar("ges_cargos", new { Nombre = "Gerente" });
            // The name comes in four parts, with SegundoNombre empty, and Cargo is the id of the
            // row inserted above.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { ClientesId = c.Id, Cargo = cargo, PrimerNombre = "Ana", SegundoNombre = "", PrimerApellido = "Ruiz", SegundoApellido = "Gil", Correo = "a@localhost", Telefono = "1", Celular = "2", FechaNacimiento = new DateTime(1980, 1, 1) }))).State);
            var opcion = Db.Filas(bl.ListarOpciones<dynamic>(c.Id).Result).Single();
            // The option text joins the non-empty name parts with single spaces. Ana, empty, Ruiz
            // and Gil give "Ana Ruiz Gil".
            Assert.Equal("Ana Ruiz Gil", (string)opcion["Text"]);
            long id = Convert.ToInt64(opcion["Value"]);
            Assert.Equal(cargo, Convert.ToInt64(((dynamic)bl.ConsultarPorId<dynamic>(id).Result).Cargo));
            // It is the client's contact that the client's list, Consultar and Editar reach, with no company given.
            Assert.Equal(id, Convert.ToInt64(Db.Filas(bl.ListarPorCliente<dynamic>(c.Id, Catalogo.Buscar("Ana")).Result).Single()["Id"]));
            // Ok means the value is free in that column: an unused address passes, the stored one
            // does not, and a column name that is not a plain column name is refused.
            Assert.Equal(TransactionState.Ok, bl.VerificarExistenciaValor("Correo", "b@localhost").State);
            Assert.NotEqual(TransactionState.Ok, bl.VerificarExistenciaValor("Correo", "a@localhost").State);
            Assert.NotEqual(TransactionState.Ok, bl.VerificarExistenciaValor("Correo; DROP", "a@localhost").State);

            // The company-client contacts: listed by client and company, read and edited.
            long contacto = Db.Insertar("ges_empresas_clientes_contactos", new { GesClienteId = c.Id, GesEmpresaId = c.EmpresaId, NombreCompleto = "Luis Mora", PrimerNombre = "Luis", PrimerApellido = "Mora" });
            // Passing the company id as well reaches the company-client contact inserted above,
            // found by its first name.
            Assert.Equal(contacto, Convert.ToInt64(Db.Filas(bl.ListarPorCliente<dynamic>(c.Id, Catalogo.Buscar("Luis"), c.EmpresaId).Result).Single()["Id"]));
            var orden = Catalogo.Buscar(null);
            orden.columns = new[] { new RequestDT.ColumnDT { data = "NombreCompleto" } };
            orden.order = new[] { new RequestDT.OrderDT { column = 0, dir = "desc" } };
            // Without a company, ordering by NombreCompleto descending returns both kinds of
            // contact, "Luis Mora" before "Ana Ruiz Gil".
            Assert.Equal(new[] { "Luis Mora", "Ana Ruiz Gil" }, Db.Filas(bl.ListarPorCliente<dynamic>(c.Id, orden).Result).Select(f => (string)f["NombreCompleto"]));
            // The edit sends Cargo as text and the birthday as Mes and Dia instead of the
            // FechaNacimiento date used on creation.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Editar(Db.Modelo(new { Id = id, PrimerNombre = "Ana", SegundoNombre = "", PrimerApellido = "Mora", SegundoApellido = "", Cargo = "Jefe", Correo = "l@localhost", Telefono = "1", Celular = "2", Mes = 3, Dia = 4 }))).State);
            Assert.Equal("Jefe", (string)((dynamic)bl.Consultar<dynamic>(id).Result).Cargo);
            // The option text is rebuilt from the edited parts: Ana, empty, Mora and empty give
            // "Ana Mora".
            Assert.Equal("Ana Mora", (string)Db.Filas(bl.ListarOpciones<dynamic>(c.Id).Result).Single(r => Convert.ToInt64(r["Value"]) == id)["Text"]);
            Assert.Equal("l@localhost", (string)((dynamic)bl.ConsultarPorId<dynamic>(id).Result).Correo);
        }
    }

    public class ClienteContratoBlTests
    {
        [Fact]
        public void ContratosConSuArchivo()
        {
            var c = new Cliente();
            long tipo = Db.Insertar("ges_tipos_contratos", new { Nombre = "Marco" });
            var bl = new ClienteContratoBl(Db.Sesion());
            var archivo = Db.Modelo(new { FileName = "marco.pdf", Base64 = "bWFyY28=" });
            // The local function returns a fresh model on each call, so changes to the edit model
            // do not leak into a later Crear. All of its models share the same file model.
            dynamic Modelo() => Db.Modelo(new { ClienteId = c.Id, Nombre = "Marco 2031", Valor = 1000m, FechaFirma = "01/01/2031", FechaInicio = "01/02/2031", FechaFin = "31/12/2031", TipoContratoId = tipo, DocumentoModel = archivo });
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear(Modelo())).State);
            dynamic fila = Db.Filas(bl.Listar<dynamic>(c.Id, Catalogo.Buscar("Marco")).Result).Single();
            long id = Convert.ToInt64(fila.Id);
            // The document id is read from the contract row, because the list row is used only for
            // the contract Id.
            long documento = Db.Valor<long>("SELECT DocumentoId FROM ges_clientes_contratos WHERE Id = @id", new { id });
            Assert.Equal("bWFyY28=", (string)((dynamic)bl.ConsultarDocumento<dynamic>(documento).Result).Base64);

            dynamic cambio = Modelo();
            cambio.Id = id;
            cambio.Estado = 1;
            // With ReemplazarArchivo true the contract points to a new document, so the id is read
            // again below before the content is checked.
            cambio.ReemplazarArchivo = true;
            cambio.DocumentoModel = Db.Modelo(new { FileName = "marco2.pdf", Base64 = "ZG9z" });
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Editar(cambio)).State);
            documento = Db.Valor<long>("SELECT DocumentoId FROM ges_clientes_contratos WHERE Id = @id", new { id });
            Assert.Equal("ZG9z", (string)((dynamic)bl.ConsultarDocumento<dynamic>(documento).Result).Base64);
            // FechaFin comes back in the same day/month/year text it was sent in.
            Assert.Equal("31/12/2031", (string)((dynamic)bl.ConsultarPorId<dynamic>(id).Result).FechaFin);
            // An edit can set the contract inactive.
            cambio.Estado = 0;
            // With ReemplazarArchivo false the current file is kept while Estado 0 is applied.
            cambio.ReemplazarArchivo = false;
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Editar(cambio)).State);
            Assert.Equal(0, Db.Valor<int>("SELECT Estado FROM ges_clientes_contratos WHERE Id = @id", new { id }));
        }
    }

    public class ClienteDocumentoLegalBlTests
    {
        [Fact]
        public void DocumentosConSuArchivo()
        {
            var c = new Cliente();
            long tipo = Db.Insertar("par_clientes_documentos_tipos", new { Nombre = "Cámara" });
            var bl = new ClienteDocumentoLegalBl(Db.Sesion());
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { ClienteId = c.Id, TipoDocumentoId = tipo, DocumentoModel = Db.Modelo(new { FileName = "camara.pdf", Base64 = "Y2FtYXJh" }) }))).State);
            // These rows use lower-case keys, documentoId and id, unlike the Id and Value keys
            // elsewhere.
            dynamic fila = Db.Filas(bl.ListarPorCliente<dynamic>(c.Id, Catalogo.Buscar(null)).Result).Single();
            Assert.Equal("Y2FtYXJh", (string)((dynamic)bl.ConsultarDocumento<dynamic>(Convert.ToInt64(fila.documentoId)).Result).Base64);
            // RemoverRegistro takes the row's id, and the client's list is empty afterwards.
            Assert.Equal(TransactionState.Ok, bl.RemoverRegistro(Convert.ToInt64(fila.id)).State);
            Assert.Empty(Db.Filas(bl.ListarPorCliente<dynamic>(c.Id, Catalogo.Buscar(null)).Result));
        }
    }

    public class ClienteGrupoTarifarioBlTests
    {
        [Fact]
        public void GruposConNombreUnico()
        {
            var nombre = Db.Unico("Grupo");
            var bl = new ClienteGrupoTarifarioBl(Db.Sesion());
            // This Bl reports success as Accepted. A second group with the same name is refused.
            Assert.Equal(TransactionState.Accepted, ((Transaction)bl.Crear(Db.Modelo(new { Nombre = nombre }))).State);
            Assert.NotEqual(TransactionState.Accepted, ((Transaction)bl.Crear(Db.Modelo(new { Nombre = nombre }))).State);
            long id = Convert.ToInt64(Db.Filas(bl.Listar<dynamic>(Catalogo.Buscar(nombre)).Result).Single()["Id"]);
            // Estado is sent as a boolean here, and the new name shows in both ConsultarPorId and
            // the options.
            Assert.Equal(TransactionState.Accepted, ((Transaction)bl.Editar(Db.Modelo(new { Id = id, Nombre = nombre + "E", Estado = true }))).State);
            Assert.Equal(nombre + "E", (string)((dynamic)bl.ConsultarPorId<dynamic>(id).Result).Nombre);
            Assert.Contains(nombre + "E", Catalogo.Textos(bl.ListarOpciones<dynamic>()));
        }
    }

    public class ClienteTarifarioBlTests
    {
        [Fact]
        public void TarifasPorGrupoSinRepetirNombre()
        {
            var c = new Cliente();
            long grupo = Db.Insertar("ges_clientes_grupo_tarifario", new { Nombre = Db.Unico("Grupo") });
            var bl = new ClienteTarifarioBl();
            dynamic Modelo() => Db.Modelo(new { ClienteId = c.Id, GrupoTarifarioId = grupo, Nombre = "Hora diseño", Tarifa = 50m });
            // Crear takes the client id apart from the model. Repeating the same name in the same
            // group returns Failed.
            Assert.Equal(TransactionState.Commited, ((Transaction)bl.Crear<dynamic>(c.Id, Modelo())).State);
            Assert.Equal(TransactionState.Failed, ((Transaction)bl.Crear<dynamic>(c.Id, Modelo())).State);
            // The list row carries the key in lower case as id.
            long id = Convert.ToInt64(Db.Filas(bl.Listar<dynamic>(c.Id, Catalogo.Buscar("diseño")).Result).Single()["id"]);
            dynamic cambio = Modelo();
            cambio.Id = id;
            cambio.Tarifa = 60m;
            Assert.Equal(TransactionState.Commited, ((Transaction)bl.Editar(cambio)).State);
            // ConsultarTarifaItemPorId is static and is compared with the double 60.0, the rate
            // set by the edit.
            Assert.Equal(60.0, ClienteTarifarioBl.ConsultarTarifaItemPorId(id));
            Assert.Equal(grupo, Convert.ToInt64(((dynamic)bl.ConsultarClienteTarifarioPorId<dynamic>(id).Result).GrupoTarifarioId));
            Assert.Equal(TransactionState.Commited, bl.CambiarEstadoClienteTarifarioPorId<dynamic>(id, false).State);
            // Once inactive, the name is free again.
            Assert.Equal(TransactionState.Commited, ((Transaction)bl.Crear<dynamic>(c.Id, Modelo())).State);
        }
    }
}
