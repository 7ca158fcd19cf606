/*
 * Drives TareaBl through task creation, listing, reading, answering, finishing, cancelling and
 * delivery-date changes, checking which user may do each. xUnit builds a new instance of the class
 * for every test. Each test therefore gets its own Escenario and work order, plus its own
 * department, task type, responsible user and assigned user. Crear acts as the scenario's session
 * user, who becomes the task's creator; other users act through sessions from Db.Sesion. Tests
 * check results through TareaBl's static queries or by reading rows directly.
 */
using BL.Trafico;
using BL.Tests.Parametrizacion;
using PPE.Utils;

namespace BL.Tests.Trafico
{
    public class TareaBlTests
    {
        // A work order with a traffic department and a task type, a responsible and an assignee.
        readonly Escenario e = new Escenario();
        /// <summary>
        /// Field initializers run before the constructor, so e already exists when ot is set from
        /// e.Ot(). Each test starts with one order and no tasks.
        /// </summary>
        readonly long ot, departamento, tipo, responsable, asignado;

        public TareaBlTests()
        {
            ot = e.Ot();
            departamento = Db.Insertar("ges_deptos_trafico", new { Nombre = Db.Unico("Depto") });
            tipo = Db.Insertar("par_tipos_tareas", new { Nombre = "Pieza" });
            responsable = Escenario.Usuario();
            asignado = Escenario.Usuario();
        }

        /// <summary>
        /// Without id this builds a create model; with id it targets an existing task, as Responder
        /// and the date change do. responsables replaces the default single responsible, and the
        /// assignee list always holds asignado.
        /// </summary>
        dynamic Modelo(long? id = null, List<long> responsables = null) => Db.Modelo(new
        {
            Id = id, OrdenTrabajoId = ot, DepartamentoTraficoId = departamento, FechaEntrega = "20/12/2031", HoraEntrega = "3:00 PM", TipoId = tipo,
            Titulo = Db.Unico("Titulo"), Descripcion = "Hacer", PresupuestoId = (long?)null, AprobarPresupuestoCliente = false,
            ListaResponsables = responsables ?? new List<long> { responsable }, ListaAsignados = new List<long> { asignado }, ListaArchivos = (List<object>)null,
            ListaPiezasArte = (List<object>)null, Observaciones = "obs"
        });

        /// <summary>
        /// Creation reports TransactionState.Completed, whereas the other operations here report
        /// Ok. It returns the new task id.
        /// </summary>
        long Crear()
        {
            Transaction ts = new TareaBl(e.Sesion).Crear(Modelo());
            Assert.Equal(TransactionState.Completed, ts.State);
            return (long)ts.Result;
        }

        static long Estado(long id) => TareaBl.ConsultarEstadoId(id);

        [Fact]
        public void CrearListarYConsultar()
        {
            long id = Crear();
            long segunda = Crear();
            // Top-level tasks are numbered in creation order within the work order, so the second
            // one is "2".
            Assert.Equal("2", TareaBl.ConsultarNumero(segunda));
            Assert.Equal(2, TareaBl.ConsultarCantidadTareasPorOrdenTrabajoId(ot));
            Assert.Equal(ot, TareaBl.ConsultarOrdenTrabajoId(id));

            var ts = new TareaBl(e.Sesion).Listar<dynamic, dynamic>(ot, Catalogo.Buscar(null), (long)TareaBl.TareaTipoCreacion.PorMi, (long)TareaBl.TareaEstado.SinResponder);
            Assert.Equal(2, ts.RecordsTotal);
            dynamic tarea = Db.Filas(ts.Result).First(t => Convert.ToInt64(t["Id"]) == id);
            // For its creator the task is editable, and Usuarios holds two entries: the
            // responsible and the assignee.
            Assert.True((bool)tarea.Editar);
            Assert.Equal(2, ((IEnumerable<object>)tarea.Usuarios).Count());
            Assert.Equal(2, new TareaBl(e.Sesion).ListarAsignadas<dynamic, dynamic>(Catalogo.Buscar(null)).RecordsTotal);

            // The responsible sees it pending, may answer it, and reading it marks it read.
            var bl = new TareaBl(Db.Sesion(responsable));
            Assert.Equal(2, bl.ListarPendientes<dynamic, dynamic>(Catalogo.Buscar(null), (long)TareaBl.TareaTipoAsignacion.Responsable).RecordsTotal);
            // For the responsible, Consultar allows answering but not editing.
            dynamic vista = bl.Consultar<dynamic, dynamic, dynamic, dynamic>(id).Result;
            Assert.True((bool)vista.Responder);
            Assert.False((bool)vista.Editar);
            // The hour sent as "3:00 PM" comes back zero-padded.
            Assert.Equal("03:00 PM", (string)vista.HoraEntrega);
            // The read is recorded on the responsible's row in tra_tareas_usuarios, with Lectura
            // set to 1.
            Assert.Equal(1, Db.Valor<int>("SELECT Lectura FROM tra_tareas_usuarios WHERE TraTareaId = @id AND GesUsuarioId = @responsable", new { id, responsable }));
            dynamic datos = bl.ConsutarDatos<dynamic>(id).Result;
            // The order code begins with the company-client identifier, so only a prefix of that
            // length is compared.
            Assert.Equal(e.Identificador, ((string)datos.OrdenTrabajoCodigo)[..e.Identificador.Length]);
            Assert.Equal(DateTime.Today, ((DateTime)datos.FechaHora).Date);
            Assert.Equal(new[] { responsable, asignado }, Db.Filas(bl.ListarUsuariosAsignadosTarea<dynamic>(id, Catalogo.Buscar(null)).Result).Select(f => Convert.ToInt64(f["UsuarioId"])).OrderBy(i => i));
        }

        [Fact]
        public void ResponderCreaLaTareaHijaYCierraLaPregunta()
        {
            long id = Crear();
            var bl = new TareaBl(Db.Sesion(responsable));
            // The answer targets the same task id and names the creator as responsible. Result is
            // the new child task's id.
            Transaction ts = bl.Responder(Modelo(id, new List<long> { e.UsuarioId }));
            Assert.Equal(TransactionState.Ok, ts.State);
            long hija = (long)ts.Result;
            // Numbering follows the chain: the task is "1", its answer "1.1", and finishing that
            // answer yields "1.2".
            Assert.Equal("1.1", TareaBl.ConsultarNumero(hija));
            Assert.Equal(id, TareaBl.ConsultarPadreId(hija));
            Assert.Equal((long)TareaBl.TareaEstado.Contestada, Estado(id));
            Assert.Equal(1, TareaBl.ConsultarCantidadTareasPorTareaId(id));
            // An answered task is not answered again.
            Assert.NotEqual(TransactionState.Ok, ((Transaction)bl.Responder(Modelo(id))).State);
            // The creator of the first task may finish the answer.
            Assert.True(TareaBl.ValidarUsuarioCreadorTareaPadre(hija, e.UsuarioId));
            // Finalizar's Result is a task id whose state is Finalizada.
            ts = new TareaBl(e.Sesion).Finalizar(Db.Modelo(new { Id = hija, Observaciones = "listo" }));
            Assert.Equal(TransactionState.Ok, ts.State);
            Assert.Equal((long)TareaBl.TareaEstado.Finalizada, Estado((long)ts.Result));
            Assert.Equal("1.2", TareaBl.ConsultarNumero((long)ts.Result));
            // The answer, now answered itself, is among its author's answered tasks.
            Assert.Equal(1, bl.ListarContestadas<dynamic, dynamic>(Catalogo.Buscar(null)).RecordsTotal);
            // Here this check returns false, whereas in FinalizarSoloElCreadorOElResponsable, with
            // the task untouched, it returns true.
            Assert.False(TareaBl.ValidarTareasSinFinalizarOCancelarPorOrdenTrabajo(ot));
        }

        [Fact]
        public void FinalizarSoloElCreadorOElResponsable()
        {
            long id = Crear();
            // The assignee is neither creator nor responsible, so the finish is refused and the
            // state stays SinResponder.
            Assert.NotEqual(TransactionState.Ok, ((Transaction)new TareaBl(Db.Sesion(asignado)).Finalizar(Db.Modelo(new { Id = id, Observaciones = "" }))).State);
            Assert.Equal((long)TareaBl.TareaEstado.SinResponder, Estado(id));
            Assert.True(TareaBl.ValidarTareasSinFinalizarOCancelarPorOrdenTrabajo(ot));
        }

        [Fact]
        public void CancelarYCambiarFechaSoloElCreador()
        {
            long id = Crear();
            dynamic cambio = Modelo(id);
            cambio.FechaEntregaNueva = "22/12/2031";
            cambio.HoraEntregaNueva = "9:00 AM";
            // The new date and hour ride on the full model as FechaEntregaNueva and
            // HoraEntregaNueva. The responsible is refused here, and the creator is accepted on
            // the next call.
            Assert.NotEqual(TransactionState.Ok, ((Transaction)new TareaBl(Db.Sesion(responsable)).EditarFechaHoraEntrega(cambio)).State);
            var bl = new TareaBl(e.Sesion);
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.EditarFechaHoraEntrega(cambio)).State);
            // The row's FechaEntrega becomes 22 December 2031, and exactly one change is recorded.
            Assert.Equal(new DateTime(2031, 12, 22), Db.Valor<DateTime>("SELECT FechaEntrega FROM tra_tareas WHERE Id = @id", new { id }));
            Assert.Equal(1, bl.ListarCambiosFechaHoraEntrega<dynamic>(id, Catalogo.Buscar(null)).RecordsTotal);

            Assert.NotEqual(TransactionState.Ok, ((Transaction)new TareaBl(Db.Sesion(responsable)).Cancelar(Db.Modelo(new { Id = id, Observaciones = "no" }))).State);
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Cancelar(Db.Modelo(new { Id = id, Observaciones = "no" }))).State);
            Assert.Equal((long)TareaBl.TareaEstado.Cancelada, Estado(id));
            // A task already Cancelada cannot be cancelled again.
            Assert.NotEqual(TransactionState.Ok, ((Transaction)bl.Cancelar(Db.Modelo(new { Id = id, Observaciones = "no" }))).State);
        }

        [Fact]
        public void NoSeCreanTareasEnUnaOrdenCerrada()
        {
            // Sets the order's state column to 2 directly. Crear then does not report Completed,
            // and no task row is added.
            DAL.ADB.Update("UPDATE tra_ordenes_trabajo SET GenEstadoOrdenTrabajoId = 2 WHERE Id = @ot", new { ot });
            Assert.NotEqual(TransactionState.Completed, ((Transaction)new TareaBl(e.Sesion).Crear(Modelo())).State);
            Assert.Equal(0, TareaBl.ConsultarCantidadTareasPorOrdenTrabajoId(ot));
        }

        [Fact]
        public void StatusDelClienteArchivosYEquipos()
        {
            long id = Crear();
            var bl = new TareaBl(e.Sesion);
            long status = Db.Insertar("gen_tareas_status_clientes", new { Nombre = "En revisión" });
            // A client status is attached through a status row inserted directly; the list then
            // shows its name as StatusCliente.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.CrearStatusCliente(Db.Modelo(new { TareaId = id, StatusClienteId = status, Observaciones = "ok", FechaEntrega = "21/12/2031" }))).State);
            Assert.Equal("En revisión", (string)((dynamic)Db.Filas(bl.ListaStatusCliente<dynamic>(id, Catalogo.Buscar(null)).Result).Single()).StatusCliente);
            Db.Insertar("tra_tareas_archivos", new { TraTareaId = id, Path = "a/b.pdf", Nombre = "b.pdf" });
            Assert.Equal("a/b.pdf", (string)((dynamic)Db.Filas(bl.LIstarArchivos<dynamic>(id).Result).Single()).Path);
            // This ConsultarNumero returns an object with Numero, whereas the static one returns
            // the string.
            Assert.Equal("1", (string)((dynamic)bl.ConsultarNumero<dynamic>(id).Result).Numero);

            // These department links are inserted directly. The director list returns exactly the
            // responsible, and the assigned list returns exactly the assignee.
            Db.Insertar("ges_usuarios_responsables", new { GesUsuarioId = responsable, GesDeptoTraficoId = departamento });
            Db.Insertar("ges_usuarios_asignados", new { GesUsuarioId = e.UsuarioId, GesUsuarioAsignadoId = asignado, GesDeptoTraficoId = departamento });
            Assert.Equal(responsable, Convert.ToInt64(Db.Filas(bl.ListarDirectoresPorDepartamentoTrafico<dynamic>(departamento, Catalogo.Buscar(null)).Result).Single()["UsuarioId"]));
            Assert.Equal(asignado, Convert.ToInt64(Db.Filas(bl.ListarAsignadosPorDepartamentoTrafico<dynamic>(departamento, Catalogo.Buscar(null)).Result).Single()["UsuarioId"]));
            Assert.True(TareaBl.ValidarUsuarioResponsableOAsignado(id, asignado));
            Assert.True(TareaBl.ValidarUsuarioCreador(id, e.UsuarioId));
            Assert.True(TareaBl.ValidarUsuarioResponsableTarea(id, responsable));
            // On a task derived from it, the parent's creator assigned there is responsible; another user is not.
            long derivada = Db.Insertar("tra_tareas", new { TraTareaPadreId = id, Numero = "2" });
            Db.Insertar("tra_tareas_usuarios", new { TraTareaId = derivada, GesUsuarioId = e.UsuarioId });
            Assert.True(TareaBl.ValidarUsuarioResponsableTarea(derivada, e.UsuarioId));
            Assert.False(TareaBl.ValidarUsuarioResponsableTarea(derivada, asignado));
        }
    }
}
