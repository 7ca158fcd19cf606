/*
 * Integration tests for the company, bank, bank-link, bank contact, bank product and savings-book
 * business classes, run against the test database. Each test inserts its own rows through the `Db`
 * helpers and uses `Db.Unico` names, so rows left by other tests do not collide. Most tests create
 * through the business class, read back through its list or lookup methods, and then check what
 * the database holds. The `Empresas` helpers are shared with the other test files in this
 * namespace and create bare company and person rows for tests that need them as foreign keys.
 */
using BL.Gestion;
using BL.Tests.Parametrizacion;
using PPE.Utils;

namespace BL.Tests.Gestion
{
    /// <summary>
    /// Test helpers that write straight into `ges_empresas` and `ges_personas` through
    /// `Db.Insertar`, skipping business validation, and return the new row id.
    /// </summary>
    static class Empresas
    {
        /// <summary>
        /// Fills every column the tests later read. With `nombre` null the trade name is made
        /// unique, and the legal name and NIT are always unique, so repeated calls never trip the
        /// uniqueness checks. `ciudad` stays null unless a city id is given.
        /// </summary>
        public static long Nueva(string nombre = null, long? ciudad = null) =>
            Db.Insertar("ges_empresas", new { NombreComercial = nombre ?? Db.Unico("Empresa"), RazonSocial = Db.Unico("Razon"), Nit = Db.Unico("N"), ParCiudadId = ciudad, NotaLegalGeneral = "General", NotaLegalOC = "OC", NotaLegalOP = "OP", Volumen = 1 });

        /// <summary>
        /// The person row only carries a unique full name, which is enough to act as a legal
        /// representative, substitute or director id.
        /// </summary>
        public static long Persona() => Db.Insertar("ges_personas", new { NombreCompleto = Db.Unico("Persona") });
    }

    public class EmpresaBlTests
    {
        // The number of companies the licence allows (par_config_software.Empresas) is not raised by any test.
        [Fact]
        public void CrearQuedaTrasElLimiteDeEmpresas()
        {
            // Precondition of the test: the licence check must already report false, so the
            // refusal below comes from the company limit and not from bad input.
            Assert.False(EmpresaBl.ValidarCantidadEmpresasPermitidas());
            var nombre = Db.Unico("Empresa");
            // A full creation model whose names, NIT and people are all unique, so the limit is
            // the only possible reason for refusal.
            Transaction ts = new EmpresaBl(Db.Sesion()).Crear(Db.Modelo(new
            {
                NombreComercial = nombre, RazonSocial = nombre, Nit = nombre, Direccion = "", Telefono = "", Correo = "", CiudadId = (long?)null, CajaCompensacionId = (long?)null,
                NotaLegalGeneral = "", NotaLegalOC = "", NotaLegalOP = "", LogoPath = "", FechaAniversario = (string)null, Volumen = false,
                RepresentanteLegalId = Empresas.Persona(), SuplenteRepresentanteLegalId = Empresas.Persona(), Directores = new List<long> { Empresas.Persona() }, RedesSociales = (List<dynamic>)null
            }));
            Assert.Equal("Has llegado al limite de empresas permitidas.", ts.Message);
            // Counting rows with the unique name proves the refused call inserted nothing.
            Assert.Equal(0, Db.Valor<int>("SELECT COUNT(*) FROM ges_empresas WHERE NombreComercial = @nombre", new { nombre }));
        }

        [Fact]
        public void EditarConsultarYListar()
        {
            // The department is tied to country 1, so the company's city resolves to country 1 in
            // the country lookup below.
            long depto = Db.Insertar("par_deptos", new { Nombre = "Depto", ParPaisId = 1 });
            long ciudad = Db.Insertar("par_ciudades", new { Nombre = "Ciudad", ParDeptoId = depto });
            // Only `id` gets a city. `otra` keeps a null city, which is why the per-city option
            // list below holds exactly one row.
            long id = Empresas.Nueva(ciudad: ciudad);
            long otra = Empresas.Nueva();
            var otraRazon = Db.Valor<string>("SELECT RazonSocial FROM ges_empresas WHERE Id = @otra", new { otra });
            long representante = Empresas.Persona(), suplente = Empresas.Persona(), director = Empresas.Persona();
            var nombre = Db.Unico("Empresa");
            // Builds an edit model for `id`. Each call draws a fresh NIT, so across the two edits
            // only the legal name can clash with another company.
            dynamic Modelo(string razon) => Db.Modelo(new
            {
                Id = id, NombreComercial = nombre, RazonSocial = razon, Nit = Db.Unico("N"), Direccion = "Calle", Telefono = "1", Correo = "e@localhost", CiudadId = ciudad,
                CajaCompensacionId = (long?)null, NotaLegalGeneral = "Nota", NotaLegalOC = "Nota OC", NotaLegalOP = "Nota OP", LogoPath = "logo.png", FechaAniversario = new DateTime(2000, 5, 1),
                Volumen = true, Estado = 1, RepresentanteLegalId = representante, SuplenteRepresentanteLegalId = suplente, Directores = new List<long> { director },
                RedesSociales = new List<dynamic> { Db.Modelo(new { NombreRedSocial = "Red", UrlRedSocial = "http://localhost/red", LogoRedSocialPath = "red.png" }) }
            });
            var bl = new EmpresaBl(Db.Sesion());
            // Another company's legal name is refused.
            Assert.NotEqual(TransactionState.Ok, ((Transaction)bl.Editar(Modelo(otraRazon))).State);
            // The same model with a unique legal name is accepted, so the earlier refusal was
            // caused by the legal name alone.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Editar(Modelo(Db.Unico("Razon")))).State);

            dynamic empresa = bl.Consultar<dynamic, dynamic>(id, true).Result;
            Assert.Equal((nombre, representante, suplente), ((string)empresa.NombreComercial, (long)empresa.RepresentanteLegalId, (long)empresa.SuplenteRepresentanteLegalId));
            // The director list comes back as option rows, and the person id is in `Value`.
            Assert.Equal(director, Convert.ToInt64(Db.Filas(bl.ListarDirectoresPorEmpresa<dynamic>(id).Result).Single()["Value"]));
            Assert.Equal("Red", (string)((dynamic)EmpresaBl.ListarRedesSocialesPorEmpresaId<dynamic>(id).Single()).NombreRedSocial);
            Assert.Single(Db.Filas(bl.ListarRedesSocialesPorEmpresa<dynamic>(id).Result));
            Assert.Equal(("Nota", "Nota OC", "Nota OP"), ((string)bl.ConsultarNotaLegalPorId(id).Result, (string)bl.ConsultarNotaLegalOcPorId(id).Result, (string)bl.ConsultarNotaLegalOpPorId(id).Result));
            Assert.Equal("logo.png", (string)bl.ConsultarLogoEmpresa(id).Result);
            Assert.Equal("logo.png", (string)((dynamic)bl.ConsultarNombreLogo<dynamic>(id).Result).LogoPath);
            // Traced through city, then department, then country: the country id is the 1 set on
            // the inserted department.
            Assert.Equal(1L, Convert.ToInt64(bl.ConsultarPaisPorId(id).Result));
            Assert.True(EmpresaBl.ConsultarVolumenPorEmpresa(id));
            // The NIT is read back from the table because the edit replaced the one `Nueva` gave.
            Assert.True(EmpresaBl.ExisteNit(Db.Valor<string>("SELECT Nit FROM ges_empresas WHERE Id = @id", new { id })));
            Assert.True(EmpresaBl.ExisteNombreComercial(nombre));
            // With the owning company's own id as the second argument, its own legal name is not
            // reported as existing, unlike the refused edit above, which came from another
            // company.
            Assert.False(EmpresaBl.ExisteRazonSocial(otraRazon, otra));
            Assert.Equal(id, Convert.ToInt64(Db.Filas(bl.ListarOpcionesPorCiudadId<dynamic>(ciudad).Result).Single()["Value"]));
            // `Contains` rather than `Single`, because active companies from other tests also
            // appear in this list.
            Assert.Contains(id, Db.Filas(bl.ListarOpcionesPorEstadoActivo<dynamic>().Result).Select(f => Convert.ToInt64(f["Value"])));

            // The session user's companies, and all active ones marked as assigned or not.
            long usuario = BL.Tests.Trafico.Escenario.Usuario();
            Db.Insertar("ges_usuarios_empresas", new { GesUsuarioId = usuario, GesEmpresaId = id });
            // A session opened for that user lists only the companies linked to it in
            // `ges_usuarios_empresas`, which here is just `id`.
            Assert.Equal(id, Convert.ToInt64(Db.Filas(new EmpresaBl(Db.Sesion(usuario)).Listar<dynamic>().Result).Single()["Id"]));
            // `Asignado` is 1 for a company linked to the user and 0 for an active company that is
            // not.
            var activos = Db.Filas(bl.ListarActivos<dynamic>(Catalogo.Todo(), usuario).Result);
            Assert.Equal(1, Convert.ToInt32(activos.Single(f => Convert.ToInt64(f["Id"]) == id)["Asignado"]));
            Assert.Equal(0, Convert.ToInt32(activos.Single(f => Convert.ToInt64(f["Id"]) == otra)["Asignado"]));
        }
    }

    public class BancoBlTests
    {
        /// <summary>
        /// RazonSocial and Nit are built from the name, for example `nombre` + "SA" and `nombre` +
        /// "N", so a second call with the same name repeats all three. The logo and welcome image
        /// each travel as a file name plus a Base64 payload.
        /// </summary>
        static dynamic Modelo(string nombre, long? id = null) => Db.Modelo(new
        {
            Id = id, NombreComercial = nombre, RazonSocial = nombre + "SA", Nit = nombre + "N", FechaAniversario = new DateTime(1990, 1, 1), Direccion = "Calle", Telefono = "1",
            Celular = "2", Correo = "b@localhost", CorreoGerente = "g@localhost", ParCiudadId = (long?)null,
            LogoModel = Db.Modelo(new { Nombre = "logo.png", Base64 = "bG9nbw==" }), ImagenModel = Db.Modelo(new { Nombre = "hola.png", Base64 = "aG9sYQ==" })
        });

        [Fact]
        public void CrearConSuLogoYSuImagen()
        {
            var nombre = Db.Unico("Banco");
            var bl = new BancoBl();
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.CrearBanco(Modelo(nombre))).State);
            // Repeating the same name, legal name and NIT is refused.
            Assert.NotEqual(TransactionState.Ok, ((Transaction)bl.CrearBanco(Modelo(nombre))).State);
            Assert.True(BancoBl.ExisteRazonSocial(nombre + "SA") && BancoBl.ExisteNit(nombre + "N"));
            long id = Db.Valor<long>("SELECT Id FROM ges_bancos WHERE NombreComercial = @nombre", new { nombre });
            // The logo is read back by bank id with the same Base64 payload it was stored with.
            Assert.Equal("bG9nbw==", (string)((dynamic)bl.ConsultarLogoBanco<dynamic>(id).Result).Base64);
            dynamic banco = bl.ConsultarBancoPorId<dynamic, dynamic>(id).Result;
            // The anniversary date comes back formatted as a string, and the welcome image comes
            // back as a model with its Base64.
            Assert.Equal(("aG9sYQ==", "01/01/1990"), ((string)banco.ImagenBienvenidaModel.Base64, (string)banco.FechaAniversario));
            // Each row of the bank list carries its logo model.
            dynamic listado = Db.Filas(bl.ConsultarBancos<dynamic, dynamic>().Result).Single(f => Convert.ToInt64(f["Id"]) == id);
            Assert.Equal("bG9nbw==", (string)listado.LogoModel.Base64);

            // Editing with a new logo stores it; the welcome image is kept.
            dynamic cambio = Modelo(nombre, id);
            // For the edit, the logo name and payload are replaced, and the ids of the stored logo
            // and image are copied from the earlier read so the edit targets the existing files.
            cambio.Logo = "nuevo.png";
            cambio.LogoModel = Db.Modelo(new { Nombre = "nuevo.png", Base64 = "bnVldm8=" });
            cambio.ImagenBienvenida = null;
            cambio.LogoId = (long)banco.LogoId;
            cambio.ImagenBienvenidaId = (long)banco.ImagenBienvenidaId;
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.EditarBanco(cambio)).State);
            banco = bl.ConsultarBancoPorId<dynamic, dynamic>(id, true).Result;
            // Read with the second argument set to true, the logo holds the new payload and the
            // image still holds the old one.
            Assert.Equal(("bnVldm8=", "aG9sYQ=="), ((string)banco.LogoModel.Base64, (string)banco.ImagenBienvenidaModel.Base64));
        }
    }

    public class BancoEmpresasBlTests
    {
        [Fact]
        public void AsignarEmpresasAlBanco()
        {
            // The bank is inserted directly, with only the columns the list filters use.
            long banco = Db.Insertar("ges_bancos", new { NombreComercial = Db.Unico("Banco"), Nit = Db.Unico("N") });
            long empresa = Empresas.Nueva();
            var bl = new BancoEmpresasBl();
            // Before any link exists, the new company is offered as not assigned to this bank.
            Assert.Contains(empresa, Db.Filas(bl.ListarEmpresasNoAsignadas<dynamic>(banco, Catalogo.Todo()).Result).Select(f => Convert.ToInt64(f["Id"])));
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { BancoId = banco, Empresas = new List<long> { empresa } }))).State);
            // Assigning the same company to the same bank again is refused.
            Assert.NotEqual(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { BancoId = banco, Empresas = new List<long> { empresa } }))).State);
            Assert.DoesNotContain(empresa, Db.Filas(bl.ListarEmpresasNoAsignadas<dynamic>(banco, Catalogo.Todo()).Result).Select(f => Convert.ToInt64(f["Id"])));
            var banc = Db.Valor<string>("SELECT NombreComercial FROM ges_bancos WHERE Id = @banco", new { banco });
            // Searching by the bank's trade name, this bank has exactly one company link.
            long id = Convert.ToInt64(Db.Filas(bl.Listar<dynamic>(Catalogo.Buscar(banc), banco).Result).Single()["Id"]);
            Assert.Equal(1, bl.ListarEmpresa<dynamic>(Catalogo.Buscar(banc), banco).RecordsTotal);
            // Setting the link's `Estado` to 0 deactivates it. After that `ListarEmpresa` counts 0
            // while `Listar` still counts 1, so only `ListarEmpresa` leaves out inactive links.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Editar(Db.Modelo(new { Id = id, Estado = 0 }))).State);
            Assert.Equal(0, bl.ListarEmpresa<dynamic>(Catalogo.Buscar(banc), banco).RecordsTotal);
            Assert.Equal(1, bl.Listar<dynamic>(Catalogo.Buscar(banc), banco).RecordsTotal);
        }
    }

    public class EmpresaBancoContactoBlTests
    {
        [Fact]
        public void CrearYEditarContactos()
        {
            long banco = Db.Insertar("ges_bancos", new { NombreComercial = Db.Unico("Banco") }), empresa = Empresas.Nueva();
            var bl = new EmpresaBancoContactoBl();
            // The contact is keyed by company and bank. Empty second names are accepted.
            dynamic contacto = Db.Modelo(new { EmpresaId = empresa, BancoId = banco, PrimerNombre = "Sara", SegundoNombre = "", PrimerApellido = "Luna", SegundoApellido = "", Area = "Cuentas", Cargo = "Asesora", Correo = "s@localhost", Telefonos = "1", Celulares = "2", FechaNacimiento = new DateTime(1985, 2, 3) });
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear(contacto)).State);
            // The search finds the contact by its first name within this company and bank, and
            // returns the id needed for the edit.
            long id = Convert.ToInt64(Db.Filas(bl.ConsultarContactos<dynamic>(empresa, banco, Catalogo.Buscar("Sara")).Result).Single()["Id"]);
            contacto.Id = id;
            contacto.Cargo = "Gerente";
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.EditarContacto(contacto)).State);
            Assert.Equal("Gerente", (string)((dynamic)bl.ConsultarContactoPorId<dynamic>(id).Result).Cargo);
        }
    }

    public class EmpresaBancoProductoBlTests
    {
        [Fact]
        public void CrearProductosSinRepetirCuenta()
        {
            long banco = Db.Insertar("ges_bancos", new { NombreComercial = Db.Unico("Banco") }), empresa = Empresas.Nueva();
            long tipo = Db.Insertar("gen_tipos_bancos_productos", new { Nombre = "Ahorros" });
            var bl = new EmpresaBancoProductoBl();
            // Products are scoped to one company, bank and type. Only the account number and the
            // name vary between calls.
            dynamic Modelo(string cuenta, string nombre) => Db.Modelo(new { EmpresaId = empresa, BancoId = banco, TipoId = tipo, NumeroCuenta = cuenta, Nombre = nombre });
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear(Modelo("001", "Principal"))).State);
            // A repeated account number is refused even with a different name.
            Assert.NotEqual(TransactionState.Ok, ((Transaction)bl.Crear(Modelo("001", "Otra"))).State);
            // A repeated name is refused even with a different account number.
            Assert.NotEqual(TransactionState.Ok, ((Transaction)bl.Crear(Modelo("002", "Principal"))).State);
            // No search text, so the only product of this company and bank is listed.
            long id = Convert.ToInt64(Db.Filas(bl.ConsultarProductos<dynamic>(empresa, banco, Catalogo.Buscar(null)).Result).Single()["Id"]);
            dynamic cambio = Modelo("003", "Principal");
            cambio.Id = id;
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Editar(cambio)).State);
            Assert.Equal("003", (string)((dynamic)bl.ConsultarPorId<dynamic>(id).Result).NumeroCuenta);
            // Once deactivated, the product no longer blocks its account number and name, so the
            // next creation with the same values succeeds.
            Assert.Equal(TransactionState.Ok, bl.CambiarEstado(id, false).State);
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear(Modelo("003", "Principal"))).State);
        }
    }

    public class EmpresaBancoLibroBlTests
    {
        [Fact]
        public void CuentasDeAhorroDelBanco()
        {
            long banco = Db.Insertar("ges_bancos", new { NombreComercial = Db.Unico("Banco") });
            long tipo = Db.Insertar("gen_tipos_bancos_productos", new { Nombre = "Ahorros" });
            // The product row is inserted without a company, and the listing is found by type and
            // bank alone.
            long producto = Db.Insertar("ges_empresas_bancos_productos", new { GesBancoId = banco, GenTipoProductoBancoId = tipo, NumeroCuenta = "009", Nombre = "Ahorro" });
            long marca = Db.Insertar("gen_marcas_cuentas_ahorros", new { Nombre = "Marca" });
            long libro = Db.Insertar("ges_empresas_bancos_libros", new { GesEmpresaBancoProductoId = producto, GenMarcaCuentaAhorroId = marca });
            var ts = new EmpresaBancoLibroBl().ListarCuentasAhorros<dynamic>(tipo, banco, Catalogo.Buscar(null));
            // The message is passed along so a failure shows the business error.
            Assert.True(ts.State == TransactionState.Ok, ts.Message);
            Assert.Equal(libro, Convert.ToInt64(Db.Filas(ts.Result).Single()["Id"]));
            // Three entries, two a page: the second page holds one, and the total stays three.
            Db.Insertar("ges_empresas_bancos_libros", new { GesEmpresaBancoProductoId = producto, GenMarcaCuentaAhorroId = marca });
            Db.Insertar("ges_empresas_bancos_libros", new { GesEmpresaBancoProductoId = producto, GenMarcaCuentaAhorroId = marca });
            var pagina = Catalogo.Buscar(null);
            (pagina.start, pagina.length) = (2, 2);
            ts = new EmpresaBancoLibroBl().ListarCuentasAhorros<dynamic>(tipo, banco, pagina);
            // `RecordsTotal` counts every match for the type and bank, while `Result` holds only
            // the requested page.
            Assert.Equal((3L, 1), (ts.RecordsTotal, Db.Filas(ts.Result).Count));
        }
    }
}
