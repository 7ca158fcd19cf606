/*
 * Tests business classes for settings held in one active row (software configuration, working
 * hours) and for rules keyed by date or year (salary monetisation periods, integral salary,
 * minimum wage), plus billing document types with a unique sigla. The two settings classes share
 * the xUnit collection Configuracion, so their tests do not run in parallel with each other. The
 * dated tests derive a year from a unique numeric value, and two of them first deactivate any rows
 * already held for that year, so a rerun does not collide with data left by an earlier run.
 */
using BL.Parametrizacion;
using PPE.Utils;

namespace BL.Tests.Parametrizacion
{
    // Settings kept as one active row: each Editar replaces the row that Consultar reads.
    [Collection("Configuracion")]
    public class ConfigSoftwareBlTests
    {
        [Fact]
        public void EditarYConsultar()
        {
            // The allowances of companies and users are kept at 0: they are the product's licence limits.
            var bl = new ConfigSoftwareBl(Db.Sesion());
            // The first edit succeeds; the second, repeated below, must also succeed and still
            // leave a single active row.
            Assert.Equal(TransactionState.Ok, bl.Editar(Db.Modelo(new { Empresas = "0", Usuarios = "0" })).State);
            Assert.Equal(TransactionState.Ok, bl.Editar(Db.Modelo(new { Empresas = "0", Usuarios = "0" })).State);
            var ts = bl.Consultar<dynamic>();
            Assert.Equal(TransactionState.Ok, ts.State);
            Assert.Equal("0", (string)((dynamic)ts.Result).Usuarios);
            // The single active row is the one with the highest id, which is the row the last
            // Editar wrote.
            Assert.Equal(Db.Valor<long>("SELECT MAX(Id) FROM par_config_software"), Db.Valor<long>("SELECT Id FROM par_config_software WHERE Estado = 1"));
        }
    }

    [Collection("Configuracion")]
    public class HorarioLaboralBlTests
    {
        [Fact]
        public void EditarYConsultar()
        {
            var bl = new HorarioLaboralBl(Db.Sesion());
            // Both the day list and its serialized form are sent: five days of 8.5 hours, with the
            // man-hours lock on.
            var ts = bl.Editar(Db.Modelo(new { ListaDias = new List<int> { 1, 2, 3, 4, 5 }, ListaDiasSerialize = "[1,2,3,4,5]", TotalDias = 5, TotalHoras = 8.5, BloqueoHorasHombre = true }));
            // HorarioLaboralBl reports success as EJECUCION_OK, not as Ok as ConfigSoftwareBl
            // does.
            Assert.Equal(TransactionState.EJECUCION_OK, ts.State);
            ts = bl.Consultar<dynamic>();
            Assert.Equal(TransactionState.EJECUCION_OK, ts.State);
            Assert.Equal(5m, Convert.ToDecimal(((dynamic)ts.Result).TotalDias));
            // The static readers take no arguments and return the values just saved, so they read
            // the stored active row.
            Assert.Equal(8.5, HorarioLaboralBl.HorasPorDia());
            Assert.True(HorarioLaboralBl.EstadoHorasHombre());
        }

        [Fact]
        public void EditarSinDiasNoCambiaNada()
        {
            var ts = new HorarioLaboralBl(Db.Sesion()).Editar(Db.Modelo(new { ListaDias = new List<int>() }));
            // An empty day list comes back as Error and carries a message for the caller.
            Assert.Equal(TransactionState.Error, ts.State);
            Assert.NotNull(ts.Message);
        }
    }

    public class MonetizacionSalarialBlTests
    {
        [Fact]
        public void CrearConsultarEditar()
        {
            // A year of its own, cleared of the periods that an earlier run left active.
            int anio = 3000 + (int)(long.Parse(Db.Unico("")) % 5000);
            // '%/' followed by the year matches FechaInicial values that end in that year, the
            // dd/MM/yyyy form the models below send.
            DAL.ADB.Update("UPDATE par_monetizacion_salarial SET Estado = 0 WHERE FechaInicial LIKE @anio", new { anio = "%/" + anio });
            var resolucion = Db.Unico("Res");
            var bl = new MonetizacionSalarialBl();
            Assert.Equal(TransactionState.Ok, bl.Crear(Db.Modelo(new { FechaInicial = $"01/01/{anio}", FechaFinal = $"30/06/{anio}", Valor = 100m, Resolucion = resolucion })).State);
            // The search uses the resolution minus its first two characters, so it finds the row
            // by part of its value.
            var ts = bl.Listar<dynamic>(Catalogo.Buscar(resolucion.Substring(2)));
            Assert.Equal(1, ts.RecordsTotal);
            long id = Convert.ToInt64(Db.Filas(ts.Result).Single()["Id"]);
            Assert.Equal(resolucion, (string)((dynamic)bl.ConsultarPorId<dynamic>(id).Result).Resolucion);

            // A period that overlaps an active one is refused, on create and on edit.
            Assert.NotEqual(TransactionState.Ok, bl.Crear(Db.Modelo(new { FechaInicial = $"01/06/{anio}", FechaFinal = $"31/12/{anio}", Valor = 1m, Resolucion = "x" })).State);
            Assert.Equal(TransactionState.Ok, bl.Crear(Db.Modelo(new { FechaInicial = $"01/07/{anio}", FechaFinal = $"31/12/{anio}", Valor = 1m, Resolucion = "x" })).State);
            // Stretching the first period to 31 July would overlap the July to December period
            // created just above.
            Assert.NotEqual(TransactionState.Ok, bl.Editar(Db.Modelo(new { Id = id, FechaInicial = $"01/01/{anio}", FechaFinal = $"31/07/{anio}", Valor = 1m, Resolucion = resolucion, Estado = true })).State);

            // Keeping the original dates and sending Estado false is accepted, and the row is
            // stored with Estado 0.
            Assert.Equal(TransactionState.Ok, bl.Editar(Db.Modelo(new { Id = id, FechaInicial = $"01/01/{anio}", FechaFinal = $"30/06/{anio}", Valor = 200m, Resolucion = resolucion, Estado = false })).State);
            Assert.Equal(0, Db.Valor<int>("SELECT Estado FROM par_monetizacion_salarial WHERE Id = @id", new { id }));
        }
    }

    public class SalarioIntegralBlTests
    {
        [Fact]
        public void CrearConsultarEditar()
        {
            // The year is built as a string between 1000 and 1999 and is used both in Periodo and
            // as Anio.
            var anio = (1000 + long.Parse(Db.Unico("")) % 1000).ToString();
            DAL.ADB.Update("UPDATE par_salarios_integrales SET Estado = 0 WHERE Anio = @anio", new { anio });
            var bl = new SalarioIntegralBl();
            Assert.Equal(TransactionState.Ok, bl.Crear(Db.Modelo(new { Periodo = $"01/01/{anio}", Anio = anio, Valor = 300m })).State);
            // A year whose period has begun is taken.
            Assert.Equal(TransactionState.Error, bl.Crear(Db.Modelo(new { Periodo = $"01/01/{anio}", Anio = anio, Valor = 1m })).State);
            // The search uses the year without its first digit, for example 789 for 1789.
            var ts = bl.Listar<dynamic>(Catalogo.Buscar(anio.Substring(1)));
            Assert.Equal(1, ts.RecordsTotal);
            long id = Convert.ToInt64(Db.Filas(ts.Result).Single()["Id"]);
            Assert.Equal(300m, Convert.ToDecimal(((dynamic)bl.ConsultarSalario<dynamic>(id).Result).Valor));
            Assert.Equal(TransactionState.Ok, bl.Editar(Db.Modelo(new { Id = id, Anio = anio, Periodo = $"01/01/{anio}", Valor = 350m, Estado = true })).State);
            Assert.Equal(350m, Db.Valor<decimal>("SELECT Valor FROM par_salarios_integrales WHERE Id = @id", new { id }));
        }
    }

    public class TipoSalarioMinimoBlTests
    {
        [Fact]
        public void CrearConsultarEditar()
        {
            // The year runs from 10000 to 109999, outside any real year that other data may hold.
            int ano = 10000 + (int)(long.Parse(Db.Unico("")) % 100000);
            var bl = new TipoSalarioMinimoBl(Db.Sesion());
            Assert.Equal(TransactionState.Ok, bl.Crear(Db.Modelo(new { Ano = ano, Valor = 1000m })).State);
            // A second row for the same year is refused, whatever its value.
            Assert.NotEqual(TransactionState.Ok, bl.Crear(Db.Modelo(new { Ano = ano, Valor = 1m })).State);
            var ts = bl.Listar<dynamic>(Catalogo.Buscar(ano.ToString()));
            Assert.Equal(1, ts.RecordsTotal);
            long id = Convert.ToInt64(Db.Filas(ts.Result).Single()["Id"]);
            Assert.Equal(ano, Convert.ToInt32(((dynamic)bl.Consultar<dynamic>(id).Result).Ano));
            // The check is false when the only row with that year is the one whose id is passed,
            // so an edit can keep its own year.
            Assert.False(bl.ExisteNombreTipoSalarioMinimo(ano, id));
            Assert.Equal(TransactionState.Ok, bl.Editar(Db.Modelo(new { Id = id, Ano = ano, Valor = 1200m, Estado = 1 })).State);
            Assert.Equal(1200m, Db.Valor<decimal>("SELECT Valor FROM par_salario_minimo WHERE Id = @id", new { id }));
        }
    }

    public class TipoDocumentoFacturacionBlTests
    {
        /// <summary>
        /// The sigla is made unique for each run and passed as an extra field; the read-back goes
        /// through ConsultarPorId on a fresh Bl.
        /// </summary>
        [Fact]
        public void Ciclo() => Catalogo.Ciclo(new TipoDocumentoFacturacionBl(Db.Sesion()), "gen_facturas_tipos_documentos", new { Sigla = Db.Unico("S") },
            consultar: id => new TipoDocumentoFacturacionBl().ConsultarPorId<dynamic>(id));

        [Fact]
        public void RechazaSiglaRepetida()
        {
            var sigla = Db.Unico("S");
            // The first row is inserted directly, so only Crear's own check on the sigla is
            // exercised.
            Db.Insertar("gen_facturas_tipos_documentos", new { Nombre = Db.Unico("Doc"), Sigla = sigla });
            // Another name but the same sigla: the refusal below comes from the sigla alone.
            var ts = new TipoDocumentoFacturacionBl(Db.Sesion()).Crear(Db.Modelo(new { Nombre = Db.Unico("Doc"), Sigla = sigla }));
            Assert.Equal(TransactionState.Error, ts.State);
        }
    }
}
