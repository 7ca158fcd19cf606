/*
 * Tests the small general BL operations: the current date and year, a direct password change by
 * user id, file storage through PruebaBl, and NotificacionBl's birthday and e-mail lists. Dates
 * are compared as dd/MM/yyyy text against DateTime.Now on the machine running the tests.
 */
using BL.General;
using PPE.Security;
using PPE.Utils;

namespace BL.Tests.General
{
    public class GeneralBlTests
    {
        [Fact]
        public void FechaYAnioDelServidor()
        {
            var ts = new GeneralBl().ConsultarFechaActual();
            Assert.Equal(TransactionState.Ok, ts.State);
            Assert.Equal(DateTime.Now.ToString("dd/MM/yyyy"), ts.Result);
            Assert.Equal(DateTime.Now.ToString("dd/MM/yyyy"), GeneralBl.DevolverFechaActual());
            Assert.Equal(DateTime.Now.Year, GeneralBl.ConsultarAnioActual());
        }

        [Fact]
        public void RestablecerPassword()
        {
            var userName = Db.Unico("user");
            // The user gets only the columns this update needs. The person's Documento reuses the
            // unique user name.
            long id = Db.Insertar("ges_usuarios", new { UserName = userName, Password = "vieja", GesPersonaId = Db.Insertar("ges_personas", new { Documento = userName }) });
            Assert.Equal(TransactionState.Ok, new GeneralBl().RestablecerPassword(id, Cryptography.Encrypt("nueva")).State);
            // The hash passed in must be stored exactly as given, with no further encryption.
            Assert.Equal(Cryptography.Encrypt("nueva"), Db.Valor<string>("SELECT Password FROM ges_usuarios WHERE Id = @id", new { id }));
        }
    }

    public class PruebaBlTests
    {
        [Fact]
        public void GuardaUnArchivoYLoLeeDeNuevo()
        {
            var bl = new PruebaBl();
            var nombre = Db.Unico("archivo") + ".txt";
            var ts = bl.CrearFile(Db.Modelo(new { FileName = nombre, Contenido = "hola" }));
            Assert.Equal(TransactionState.Ok, ts.State);
            // CrearFile returns no id, so one more model is saved to Template and the id just
            // before it is taken. GuardarArchivo numbers each file one past the highest, so if
            // CrearFile wrote 7.json, this extra file becomes 8.json and id is 7. This relies on
            // CrearFile having saved to Template.
            long id = DAL.AccesoArchivos.GuardarArchivo(DAL.AccesoArchivos.Carpeta.Template, new { FileName = "otro" }).Value - 1;
            var leido = bl.ConsultarFile<Dictionary<string, string>>(id);
            Assert.Equal(TransactionState.Ok, leido.State);
            Assert.Equal(nombre, ((Dictionary<string, string>)leido.Result)["FileName"]);
            // No file exists 1000 ids further on, so ConsultarArchivo returns default and the BL
            // must report a failure.
            Assert.NotEqual(TransactionState.Ok, bl.ConsultarFile<Dictionary<string, string>>(id + 1000).State);
        }

        [Fact]
        public void CrearNoQuedaEnOk() => Assert.NotEqual(TransactionState.Ok, new PruebaBl().Crear(null).State);
    }

    public class NotificacionBlTests
    {
        [Fact]
        public void ListarCumpleaniosYCorreos()
        {
            var nombre = Db.Unico("Cumple");
            // This person turns 30 today, has a Correo, and is an employee of company 1, whose
            // name the birthday list must give as "Agencia".
            long personaId = Db.Insertar("ges_personas", new { NombreCompleto = nombre, FechaNacimiento = DateTime.Today.AddYears(-30), Correo = "c@localhost" });
            long cargoId = Db.Insertar("ges_cargos", new { Nombre = "Cargo" });
            Db.Insertar("ges_empleados", new { GesPersonaId = personaId, GesEmpresaId = 1, GesCargoId = cargoId });
            // This person's birthday is tomorrow and Correo is empty, so the person must appear in
            // neither list.
            Db.Insertar("ges_personas", new { NombreCompleto = nombre + "sin", FechaNacimiento = DateTime.Today.AddDays(1), Correo = "" });
            var bl = new NotificacionBl();

            var cumple = Db.Filas(bl.ListarCumpleanios<dynamic>().Result);
            Assert.Equal("Agencia", Assert.Single(cumple, f => (string)f["Nombre"] == nombre)["Empresa"]);
            Assert.DoesNotContain(cumple, f => (string)f["Nombre"] == nombre + "sin");
            var correos = Db.Filas(bl.ListarPersonaEmail<dynamic>().Result);
            Assert.Contains(correos, f => (string)f["Nombre"] == nombre);
            Assert.DoesNotContain(correos, f => (string)f["Nombre"] == nombre + "sin");
        }
    }
}
