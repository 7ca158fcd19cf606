/*
 * Tests for business areas, job titles, a user's personal contacts and people. Each follows the
 * same cycle: create, refuse a duplicate, list or find, read by id, edit, and then check the
 * stored or listed result. Name checks accept an optional id that excludes the record's own row,
 * and several tests confirm that a record keeps its own name or document when edited.
 */
using BL.Gestion;
using BL.Tests.Parametrizacion;
using PPE.Utils;

namespace BL.Tests.Gestion
{
    public class AreaBlTests
    {
        [Fact]
        public void CrearListarEditarPorUnidad()
        {
            // Areas belong to a business unit. Uniqueness of the name is checked within that unit.
            long unidad = Db.Insertar("ges_unidades_negocio", new { Nombre = Db.Unico("Unidad") });
            var nombre = Db.Unico("Area");
            var bl = new AreaBl();
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { Nombre = nombre, UnidadNegocioId = unidad }))).State);
            Assert.NotEqual(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { Nombre = nombre, UnidadNegocioId = unidad }))).State);
            // The same name is free in another unit.
            Assert.False(AreaBl.ExisteNombre(nombre, unidad + 1000000));
            var ts = bl.Listar<dynamic>(unidad, Catalogo.Buscar(nombre));
            Assert.Equal(1, ts.RecordsTotal);
            long id = Convert.ToInt64(Db.Filas(ts.Result).Single()["Id"]);
            Assert.Equal(nombre, (string)((dynamic)bl.Consultar<dynamic>(id).Result).Nombre);
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Editar(Db.Modelo(new { Id = id, Nombre = nombre + "E", UnidadNegocioId = unidad, Estado = 1 }))).State);
            // The unit's option list holds only this area, shown under its new name.
            Assert.Equal(nombre + "E", (string)Db.Filas(bl.ListarOpciones<dynamic>(unidad).Result).Single()["Text"]);
        }
    }

    public class CargoBlTests
    {
        [Fact]
        public void CrearListarEditar()
        {
            long rol = Db.Insertar("ges_roles", new { Nombre = Db.Unico("Rol") });
            var nombre = Db.Unico("Cargo");
            var bl = new CargoBl();
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { Nombre = nombre, Descripcion = "Diseña", RolId = rol }))).State);
            // A repeated job-title name is refused even when the description differs.
            Assert.NotEqual(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { Nombre = nombre, Descripcion = "x", RolId = rol }))).State);
            var ts = bl.Listar<dynamic>(Catalogo.Buscar(nombre));
            Assert.Equal(1, ts.RecordsTotal);
            long id = Convert.ToInt64(Db.Filas(ts.Result).Single()["Id"]);
            Assert.Equal(nombre, (string)((dynamic)bl.Consultar<dynamic>(id).Result).Nombre);
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Editar(Db.Modelo(new { Id = id, Nombre = nombre + "E", Descripcion = "Diseña", RolId = rol, Estado = 1 }))).State);
            Assert.True(CargoBl.ExisteNombre(nombre + "E"));
            // With its own id passed, the job title's current name does not count as taken.
            Assert.False(CargoBl.ExisteNombre(nombre + "E", id));
            Assert.Contains(nombre + "E", Catalogo.Textos(bl.ListarOpciones<dynamic>()));
        }
    }

    public class ContactoPersonalBlTests
    {
        [Fact]
        public void CrearListarEditarLosDelUsuario()
        {
            long usuario = BL.Tests.Trafico.Escenario.Usuario();
            var bl = new ContactoPersonalBl(Db.Sesion(usuario));
            // `Crear` returns the new contact's id in `Result`. The birthday is stored as a
            // day/month string with no year.
            Transaction ts = bl.Crear(Db.Modelo(new { PrimerNombre = "Ana", SegundoNombre = "", PrimerApellido = "Gil", SegundoApellido = "Paz", CorreoElectronico = "a@localhost", Cargo = "Gerente", FechaCumpleanos = "15/03", Telefono = "1", Celular = "2" }));
            Assert.Equal(TransactionState.Ok, ts.State);
            long id = (long)ts.Result;
            // The search text joins the first name and both surnames.
            ts = bl.Listar<dynamic>(Catalogo.Buscar("Ana Gil Paz"));
            Assert.Equal(id, Convert.ToInt64(Db.Filas(ts.Result).Single()["Id"]));
            // Another user's contacts are not listed.
            Assert.Equal(0, new ContactoPersonalBl(Db.Sesion(BL.Tests.Trafico.Escenario.Usuario())).Listar<dynamic>(Catalogo.Buscar("Ana Gil Paz")).RecordsTotal);
            // The edit clears the second surname and changes the email and birthday, which are
            // then read back.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Editar(Db.Modelo(new { Id = id, PrimerNombre = "Ana", SegundoNombre = "", PrimerApellido = "Gil", SegundoApellido = "", CorreoElectronico = "b@localhost", Cargo = "Gerente", FechaCumpleanos = "16/03", Telefono = "1", Celular = "2", Estado = true }))).State);
            dynamic contacto = bl.Consultar<dynamic>(id).Result;
            Assert.Equal(("b@localhost", "16/03"), ((string)contacto.CorreoElectronico, (string)contacto.FechaCumpleanos));
        }
    }

    public class PersonaBlTests
    {
        /// <summary>
        /// Each call inserts a new document type and sex row, so the only field repeated between
        /// calls is the one that matters, the document. The photo model and `FotoPath` name the
        /// same file.
        /// </summary>
        public static dynamic Modelo(string documento, long? id = null) => Db.Modelo(new
        {
            Id = id, Documento = documento, TipoDocumentoId = Db.Insertar("par_tipos_documento", new { Nombre = "CC" }), PrimerNombre = "Luis", SegundoNombre = (string)null,
            PrimerApellido = "Mora", SegundoApellido = "Ruiz", SexoId = Db.Insertar("gen_sexos", new { Nombre = "M" }), Correo = "l@localhost", FechaNacimiento = "02/01/1990",
            RHId = (long?)null, EstadoCivilId = (long?)null, Direcciones = "Calle", Telefonos = "1", Celulares = "2", Foto = Db.Modelo(new { Path = "foto.png" }), FotoPath = "foto.png"
        });

        [Fact]
        public void CrearConsultarEditarPorDocumento()
        {
            var documento = Db.Unico("CC");
            var bl = new PersonaBl();
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear(Modelo(documento))).State);
            // The same document is refused on a second creation.
            Assert.NotEqual(TransactionState.Ok, ((Transaction)bl.Crear(Modelo(documento))).State);
            Assert.True(PersonaBl.ExisteDocumento(documento));
            var ts = bl.Listar<dynamic>(Catalogo.Buscar(documento));
            Assert.Equal(1, ts.RecordsTotal);
            long id = Convert.ToInt64(Db.Filas(ts.Result).Single()["Id"]);
            dynamic persona = bl.Consultar<dynamic>(id).Result;
            // The full name is composed from the first name and both surnames. The null second
            // name is left out, giving "Luis Mora Ruiz".
            Assert.Equal("Luis Mora Ruiz", Db.Valor<string>("SELECT NombreCompleto FROM ges_personas WHERE Id = @id", new { id }));
            // The "02/01/1990" string is stored as 2 January 1990, so it is read as
            // day/month/year.
            Assert.Equal(new DateTime(1990, 1, 2), Db.Valor<DateTime>("SELECT FechaNacimiento FROM ges_personas WHERE Id = @id", new { id }));

            // Another person's document is refused; its own is kept.
            var otro = Db.Unico("CC");
            // Only creates a second document for the edit to clash with. Its result is not
            // checked.
            bl.Crear(Modelo(otro));
            Assert.NotEqual(TransactionState.Ok, ((Transaction)bl.Editar(Modelo(otro, id))).State);
            dynamic cambio = Modelo(documento, id);
            // A null photo does not block the edit. The email and the composed full name are
            // updated.
            cambio.Foto = null;
            cambio.Correo = "nuevo@localhost";
            cambio.PrimerNombre = "Raúl";
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Editar(cambio)).State);
            Assert.Equal("nuevo@localhost", Db.Valor<string>("SELECT Correo FROM ges_personas WHERE Id = @id", new { id }));
            Assert.Equal("Raúl Mora Ruiz", Db.Valor<string>("SELECT NombreCompleto FROM ges_personas WHERE Id = @id", new { id }));
        }
    }
}
