/*
 * Integration tests that drive ActividadBl against the database and check both the returned
 * transaction state and the rows it touched. Most tests first call Configurar to reset the
 * settings rows, then make a fresh user through Usuario, whose employee pay gives a known hourly
 * cost. Dates are built by Fecha relative to the day GeneralBl reports as today, in dd/MM/yyyy.
 * Activities are sent as dynamic models from Modelo, and UltimaActividad reads back the id Crear
 * produced, since the transaction result does not carry it.
 */
using System.Globalization;
using BL.General;
using BL.HorasHombre;
using BL.Tests.Parametrizacion;
using PPE.Utils;

namespace BL.Tests.HorasHombre
{
    // Shares the settings rows (days allowed back, hours a day, holidays) with the other tests of this collection.
    [Collection("Configuracion")]
    public class ActividadBlTests
    {
        /// <summary>Hours can be logged up to 30 days back, 8 hours a day (240 a month).</summary>
        public static void Configurar()
        {
            // Setting Estado to 0 on every earlier settings row leaves the row inserted next as
            // the one the checks below expect, so a value left by another test does not leak in.
            DAL.ADB.Update("UPDATE par_config_software SET Estado = 0");
            Db.Insertar("par_config_software", new { DiaHabilHorasHombre = 30 });
            DAL.ADB.Update("UPDATE par_horario_laboral SET Estado = 0");
            // These 8 hours a day over the 30 days give the 240 hours a month that CostoPorHora
            // asserts.
            Db.Insertar("par_horario_laboral", new { TotalHorasPorDia = 8, HorasHombre = 1 });
        }

        /// <summary>A user whose employee earns 2,400,000 a month: 10,000 an hour.</summary>
        public static long Usuario()
        {
            long personaId = Db.Insertar("ges_personas", new { Documento = Db.Unico("D"), PrimerNombre = Db.Unico("Nombre") });
            // The four pay fields add up to 2,000,000 + 200,000 + 100,000 + 100,000 = 2,400,000,
            // and 2,400,000 / 240 hours = 10,000 an hour.
            Db.Insertar("ges_empleados", new { GesPersonaId = personaId, FechaIngreso = new DateTime(2020, 1, 1), SalarioBase = 2000000, BeneficiosNoPrestacionales = 200000, BonoAlimentacion = 100000, Otros = 100000 });
            // Db.Unico keeps the user name apart from those of earlier runs and other tests, and
            // HorasHombre = 1 is set on the user.
            return Db.Insertar("ges_usuarios", new { UserName = Db.Unico("u"), GesPersonaId = personaId, GesEmpresaId = 1, HorasHombre = 1 });
        }

        /// <summary>
        /// Parses today from dd/MM/yyyy, shifts it by dias and formats it back, so Fecha(-1) is
        /// yesterday and Fecha(1) is tomorrow.
        /// </summary>
        public static string Fecha(int dias) =>
            DateTime.ParseExact(GeneralBl.DevolverFechaActual(), "dd/MM/yyyy", CultureInfo.InvariantCulture).AddDays(dias).ToString("dd/MM/yyyy");

        /// <summary>
        /// Times are passed as 12-hour text such as "8:00 AM". Id stays null for Crear and is set
        /// only when the model is meant for Editar.
        /// </summary>
        static dynamic Modelo(string fecha, string inicio, string fin, long? otId = null, long? presupuestoId = null, long? id = null) => Db.Modelo(new
        {
            Id = id, TipoRegistroId = 1L, TipoActividadId = 1L, EmpresaId = 1L, ClienteId = (long?)null, OtId = otId, PresupuestoId = presupuestoId,
            Fecha = fecha, HoraInicio = inicio, HoraFin = fin, Observaciones = "obs"
        });

        /// <summary>
        /// Takes the largest active id of the user, which is the activity just created only if
        /// later rows get larger ids.
        /// </summary>
        static long UltimaActividad(long usuarioId) => Db.Valor<long>("SELECT MAX(Id) FROM hoh_actividad WHERE GesUsuarioId = @usuarioId AND Estado = 1", new { usuarioId });

        [Fact]
        public void CrearSumaHorasYCostoALaOrdenYAlPresupuesto()
        {
            Configurar();
            long usuarioId = Usuario();
            // The order starts with 1 hour and a cost of 100, so the test can tell that Crear adds
            // to it rather than overwriting: 1 + 2.5 = 3.5 hours and 100 + 25,000 = 25,100.
            long otId = Db.Insertar("tra_ordenes_trabajo", new { Codigo = Db.Unico("OT"), TotalHoras = 1, CostoHoras = 100 });
            long presupuestoId = Db.Insertar("pro_presupuestos", new { Referencia = "P" });
            var bl = new ActividadBl();
            // 8:00 AM to 10:30 AM is 2.5 hours, which at 10,000 an hour costs 25,000.
            var ts = bl.Crear(Modelo(Fecha(0), "8:00 AM", "10:30 AM", otId, presupuestoId), usuarioId);
            Assert.Equal(TransactionState.Ok, ts.State);
            long id = UltimaActividad(usuarioId);
            Assert.Equal(2.5, ActividadBl.ConsultarTotalHorasPorActividad(id));
            Assert.Equal(25000, ActividadBl.ConsultarCostoHorasPorActividad(id));
            Assert.Equal(3.5m, Db.Valor<decimal>("SELECT TotalHoras FROM tra_ordenes_trabajo WHERE Id = @otId", new { otId }));
            Assert.Equal(25100m, Db.Valor<decimal>("SELECT CostoHoras FROM tra_ordenes_trabajo WHERE Id = @otId", new { otId }));
            // The budget was inserted with no hours, so it holds only this activity's 2.5.
            Assert.Equal(2.5m, Db.Valor<decimal>("SELECT TotalHoras FROM pro_presupuestos WHERE Id = @presupuestoId", new { presupuestoId }));
            Assert.Equal(2.5, ActividadBl.CalcularTotalHorasHombreRegistradas(usuarioId, Fecha(0)));

            // Deleting takes the hours and cost back off the order and the budget.
            Assert.Equal(TransactionState.Ok, bl.Eliminar(id, usuarioId).State);
            // The order goes back to its starting 1 hour and the budget's cost to 0. The activity
            // row is kept but with Estado 0.
            Assert.Equal(1m, Db.Valor<decimal>("SELECT TotalHoras FROM tra_ordenes_trabajo WHERE Id = @otId", new { otId }));
            Assert.Equal(0m, Db.Valor<decimal>("SELECT CostoHoras FROM pro_presupuestos WHERE Id = @presupuestoId", new { presupuestoId }));
            Assert.Equal(0, Db.Valor<int>("SELECT Estado FROM hoh_actividad WHERE Id = @id", new { id }));
            // Deleting it again is refused and takes nothing more off.
            Assert.NotEqual(TransactionState.Ok, bl.Eliminar(id, usuarioId).State);
            // Hours stay at 1 after the refused second delete, so the same activity is never taken
            // off twice.
            Assert.Equal(1m, Db.Valor<decimal>("SELECT TotalHoras FROM tra_ordenes_trabajo WHERE Id = @otId", new { otId }));
        }

        [Fact]
        public void CrearRechazaHorasCruzadasFechasFuturasViejasOCerradas()
        {
            Configurar();
            long usuarioId = Usuario();
            var bl = new ActividadBl();
            Assert.Equal(TransactionState.Ok, bl.Crear(Modelo(Fecha(0), "8:00 AM", "10:00 AM"), usuarioId).State);
            // Starting at 10:00 AM, exactly where the previous activity ends, is accepted, so
            // ranges that only touch do not count as crossing.
            Assert.Equal(TransactionState.Ok, bl.Crear(Modelo(Fecha(0), "10:00 AM", "11:00 AM"), usuarioId).State);
            // 9:00 to 9:30 falls inside the 8:00 to 10:00 activity and is refused.
            Assert.NotEqual(TransactionState.Ok, bl.Crear(Modelo(Fecha(0), "9:00 AM", "9:30 AM"), usuarioId).State);
            Assert.NotEqual(TransactionState.Ok, bl.Crear(Modelo(Fecha(1), "8:00 AM", "9:00 AM"), usuarioId).State);
            // Sixty days back is outside the 30-day window set in Configurar.
            Assert.NotEqual(TransactionState.Ok, bl.Crear(Modelo(Fecha(-60), "8:00 AM", "9:00 AM"), usuarioId).State);
            Assert.Equal(TransactionState.Ok, bl.CerrarRegistro(Fecha(-1), usuarioId).State);
            // A day can be closed only once, and after that no activity can be created on it.
            Assert.NotEqual(TransactionState.Ok, bl.CerrarRegistro(Fecha(-1), usuarioId).State);
            Assert.NotEqual(TransactionState.Ok, bl.Crear(Modelo(Fecha(-1), "8:00 AM", "9:00 AM"), usuarioId).State);
            // The test expects Cantidad to be 1 after the single close made above.
            Assert.Equal(1L, Convert.ToInt64(((dynamic)bl.ValidarRegistroPorUsuario<dynamic>(usuarioId).Result).Cantidad));
        }

        [Fact]
        public void ValidarFecha()
        {
            Configurar();
            long usuarioId = Usuario();
            var bl = new ActividadBl();
            Assert.True((bool)bl.ValidarFecha(Fecha(0), usuarioId).Result);
            Assert.False((bool)bl.ValidarFecha(Fecha(1), usuarioId).Result);
            Assert.False((bool)bl.ValidarFecha(Fecha(-60), usuarioId).Result);
            Assert.Equal(30, ActividadBl.ConsultarCantidadDiasHabiles());
            // Thirty days back is still accepted and thirty-one is not, so the limit is inclusive.
            Assert.True(ActividadBl.ValidarFechaHabil(Fecha(-30)));
            Assert.False(ActividadBl.ValidarFechaHabil(Fecha(-31)));
        }

        [Fact]
        public void FestivosYNovedades()
        {
            Configurar();
            long usuarioId = Usuario();
            var fecha = Fecha(-3);
            // The holiday is stored as a DateTime, while ValidarFestivos is given the dd/MM/yyyy
            // text.
            Db.Insertar("par_dias_festivos", new { FechaFestivo = DateTime.ParseExact(fecha, "dd/MM/yyyy", CultureInfo.InvariantCulture) });
            Assert.True(ActividadBl.ValidarFestivos(fecha));
            Assert.False(ActividadBl.ValidarFestivos(Fecha(1)));
            long empleadoId = Db.Valor<long>("SELECT e.Id FROM ges_empleados e JOIN ges_usuarios u ON u.GesPersonaId = e.GesPersonaId WHERE u.Id = @usuarioId", new { usuarioId });
            // The employee is found through the person the user and the employee share.
            Db.Insertar("ges_empleados_novedades", new { GesEmpleadoId = empleadoId, FechaAnteriorHabil = DateTime.ParseExact(fecha, "dd/MM/yyyy", CultureInfo.InvariantCulture) });
            Assert.True(ActividadBl.ValidarFechaNovedad(usuarioId, fecha));
            // A day earlier than the novelty's date is not matched, so only that one date counts.
            Assert.False(ActividadBl.ValidarFechaNovedad(usuarioId, Fecha(-4)));
        }

        [Fact]
        public void CostoPorHora()
        {
            Configurar();
            Assert.Equal(240, ActividadBl.CalcularTotalHorasLaboralesAlMes());
            // 2,400,000 / 240 = 10,000.
            Assert.Equal(10000, ActividadBl.CalcularCostoPorHoraLaboralDeUsuario(Usuario()));
        }

        [Fact]
        public void EditarReemplazaLaActividad()
        {
            Configurar();
            long usuarioId = Usuario();
            var bl = new ActividadBl();
            bl.Crear(Modelo(Fecha(0), "8:00 AM", "9:00 AM"), usuarioId);
            long id = UltimaActividad(usuarioId);
            var ts = bl.Editar(Modelo(Fecha(0), "8:30 AM", "9:30 AM", id: id), usuarioId);
            // Editar reports Commit where Crear and Eliminar report Ok.
            Assert.Equal(TransactionState.Commit, ts.State);
            long nuevo = UltimaActividad(usuarioId);
            // A new id shows that Editar deactivates the old row and inserts a replacement rather
            // than updating it in place.
            Assert.NotEqual(id, nuevo);
            Assert.Equal(0, Db.Valor<int>("SELECT Estado FROM hoh_actividad WHERE Id = @id", new { id }));
            // With the flag set, Consultar returns HoraInicio in 24-hour form, here "08:30".
            Assert.Equal("08:30", (string)((dynamic)bl.Consultar<dynamic>(nuevo, true).Result).HoraInicio);
        }

        [Fact]
        public void ConsultarYListar()
        {
            Configurar();
            long usuarioId = Usuario();
            long tipo = Db.Insertar("par_tipos_actividades", new { Nombre = Db.Unico("Tipo"), GenCategoriaActividadId = 1 });
            long categoria = Db.Insertar("gen_categorias_actividades", new { Nombre = "Categoria" });
            var bl = new ActividadBl();
            var model = Modelo(Fecha(0), "2:00 PM", "3:00 PM");
            // The dynamic model's fields are overwritten so the activity points at the type and
            // category made above.
            model.TipoActividadId = tipo;
            model.TipoRegistroId = categoria;
            Assert.Equal(TransactionState.Ok, bl.Crear(model, usuarioId).State);
            long id = UltimaActividad(usuarioId);

            var ts = bl.Consultar<dynamic>(id);
            Assert.Equal(TransactionState.Completed, ts.State);
            // Without the flag the field is HoraInicial in 12-hour form, "02:00 PM", and the
            // company with id 1 is expected to read "Agencia".
            Assert.Equal("02:00 PM", (string)((dynamic)ts.Result).HoraInicial);
            Assert.Equal("Agencia", (string)((dynamic)ts.Result).Empresa);

            // Listar takes its range in yyyy-MM-dd, so today is converted from dd/MM/yyyy.
            var hoy = DateTime.ParseExact(Fecha(0), "dd/MM/yyyy", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd");
            var eventos = Db.Filas(bl.Listar<dynamic>(new RequestFC { start = hoy, end = hoy }, usuarioId).Result);
            // The event's start joins the date and the 24-hour time, and 2:00 PM becomes
            // T14:00:00.
            Assert.Equal(hoy + "T14:00:00", (string)eventos.Single()["start"]);

            var anios = Db.Filas(bl.ConsultarAnioRegistros<dynamic>(usuarioId).Result).Select(f => Convert.ToInt32(f["Value"]));
            Assert.Contains(int.Parse(hoy[..4]), anios);
        }
    
        [Fact]
        public void ValidarHorasHombrePideLasHorasDelDiaAnterior()
        {
            Configurar();
            var permisos = new List<string> { "HOH-ACTIVIDAD_CREAR" };
            var hoy = DateTime.ParseExact(Fecha(0), "dd/MM/yyyy", CultureInfo.InvariantCulture);
            long cumplido = Usuario(), pendiente = Usuario();
            Db.Insertar("hoh_actividad", new { GesUsuarioId = cumplido, Fecha = hoy.AddDays(-1), HoraInicial = "08:00", HoraFinal = "16:00" });
            Db.Insertar("hoh_actividad", new { GesUsuarioId = pendiente, Fecha = hoy.AddDays(-1), HoraInicial = "08:00", HoraFinal = "12:00" });
            Assert.True(ActividadBl.ValidarHorasHombre(cumplido, permisos, hoy));
            Assert.False(ActividadBl.ValidarHorasHombre(pendiente, permisos, hoy));
            // Without the permission that asks for hours, nothing is asked.
            Assert.True(ActividadBl.ValidarHorasHombre(pendiente, new List<string>(), hoy));
        }

        [Fact]
        public void ListasParaRegistrar()
        {
            // Configurar is not called here, because none of these lists is checked against the
            // settings rows.
            long usuarioId = Usuario();
            long empresaId = Db.Insertar("ges_empresas", new { NombreComercial = Db.Unico("Empresa") });
            var cliente = Db.Unico("Cliente");
            long clienteId = Db.Insertar("ges_clientes", new { NombreComercial = cliente });
            long otId = Db.Insertar("tra_ordenes_trabajo", new { Codigo = Db.Unico("OT"), Referencia = "Ref", GesEmpresaId = empresaId, GesClienteId = clienteId, GenEstadoOrdenTrabajoId = 1, FechaHoraCreacion = new DateTime(2031, 5, 1) });
            // Same company, client and year as the order above, but with state 2, and it is not
            // among the listed orders.
            Db.Insertar("tra_ordenes_trabajo", new { Codigo = Db.Unico("OT"), GesEmpresaId = empresaId, GesClienteId = clienteId, GenEstadoOrdenTrabajoId = 2, FechaHoraCreacion = new DateTime(2031, 5, 1) });
            Db.Insertar("ges_usuarios_clientes", new { GesUsuarioId = usuarioId, GesClienteId = clienteId });
            var bl = new ActividadBl();

            // The first eight characters of the unique client name are enough to find it through
            // Filtro.
            Transaction ts = bl.ListarClientesPorEmpresa<dynamic>(Db.Modelo(new { EmpresaId = empresaId, Filtro = cliente[..8] }));
            var clientes = Db.Filas(ts.Result);
            Assert.Equal(clienteId, Convert.ToInt64(clientes.Single()["id"]));
            // Catalogo.Buscar(null) sends no search text and a page of 10; 2031 matches the
            // creation year of both orders.
            ts = bl.ListarOtsPorCliente<dynamic>(Catalogo.Buscar(null), usuarioId, empresaId, clienteId, 2031, 1);
            Assert.Equal(1, ts.RecordsTotal);
            Assert.Equal(otId, Convert.ToInt64(Db.Filas(ts.Result).Single()["Id"]));
            Assert.Contains(2031, Db.Filas(bl.ListaAnioOt<dynamic>().Result).Select(f => Convert.ToInt32(f["Value"])));

            long departamento = Db.Insertar("ges_deptos_trafico", new { Nombre = Db.Unico("Depto") });
            long tipo = Db.Insertar("par_tipos_actividades", new { Nombre = Db.Unico("Tipo"), GenCategoriaActividadId = 2 });
            // A second type of the same category is not linked to any department, and it is left
            // out of the list.
            Db.Insertar("par_tipos_actividades", new { Nombre = Db.Unico("Tipo"), GenCategoriaActividadId = 2 });
            Db.Insertar("ges_deptos_trafico_tipos_actividades", new { GesDeptoTraficoId = departamento, ParTipoActividadId = tipo });
            Db.Insertar("ges_usuarios_deptos_trafico", new { GesDeptoTraficoId = departamento, GesUsuarioId = usuarioId });
            // Only types linked to a department the user belongs to come back, so exactly one is
            // expected.
            var tipos = Db.Filas(bl.ListarTiposActividades<dynamic>(2, usuarioId).Result);
            Assert.Equal(tipo, Convert.ToInt64(tipos.Single()["Value"]));
        }
    }
}
