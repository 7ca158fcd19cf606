/*
 * Checks ConsolidadoBl's executive dashboard against seeded data. A budget fixture supplies the
 * first order, a second order is added, and two tasks are created in one department. A budget
 * version is then updated so that its status and cost appear in the budget reports. Each pie and
 * each table is read over a range from yesterday to tomorrow, and its slices or single row are
 * compared. The later steps add a product and change an order's Estado, so they come after the
 * counts they would otherwise change. A second test reads a user's display name and position.
 */
using BL.Trafico;
using BL.Tests.Parametrizacion;
using PPE.Utils;

namespace BL.Tests.Trafico
{
    /// <summary>
    /// The class joins the xUnit collection "Presupuestos", so its tests do not run in parallel
    /// with other tests in that collection.
    /// </summary>
    [Collection("Presupuestos")]
    public class ConsolidadoBlTests
    {
        /// <summary>The (indexLabel, y) pairs of a chart.</summary>
        static Dictionary<string, long> Torta(Transaction ts) =>
            Db.Filas(ts.Result).ToDictionary(f => (string)f["indexLabel"], f => Convert.ToInt64(f["y"]));

        /// <summary>
        /// Single throws unless the table returns exactly one row, so each use also asserts a row
        /// count of one.
        /// </summary>
        static IDictionary<string, object> Fila(Transaction ts) => Db.Filas(ts.Result).Single();

        // An executive's two open orders for one client; the first has two tasks of one department,
        // one of them, made through TareaBl.Crear, on the order's budget, whose version is pending the client's approval.
        [Fact]
        public void ConsolidadoDelEjecutivo()
        {
            // The budget fixture supplies the scenario (E), the first order (OtId), the budget
            // (Id) and its version (VersionId), which the rest of the test builds on.
            var p = new BL.Tests.Produccion.Presupuesto();
            var e = p.E;
            long ot = p.OtId;
            // Creates the executive's second order for the same client, so the order counts below
            // are 2.
            e.Ot();
            var depto = Db.Unico("Depto");
            long deptoId = Db.Insertar("ges_deptos_trafico", new { Nombre = depto });
            // The status and the external cost of 500 set here are what the budget pies report as
            // "Pendiente de aprobación cliente" and what the budget tables report as Valor 500.
            DAL.ADB.Update("UPDATE pro_presupuestos_versiones SET GenEstadoPresupuestoId = 3, TotalCostoExterno = 500 WHERE Id = @VersionId", new { p.VersionId });
            Assert.Equal(TransactionState.Completed, new TareaBl(e.Sesion).Crear(Db.Modelo(new
            {
                OrdenTrabajoId = ot, DepartamentoTraficoId = deptoId, FechaEntrega = "20/12/2031", HoraEntrega = "3:00 PM", TipoId = Db.Insertar("par_tipos_tareas", new { Nombre = "Pieza" }),
                Titulo = "Pieza", Descripcion = "Hacer", PresupuestoId = p.Id, AprobarPresupuestoCliente = false, ListaResponsables = new List<long> { e.UsuarioId },
                ListaAsignados = new List<long>(), ListaArchivos = (List<object>)null, ListaPiezasArte = (List<object>)null, Observaciones = "obs"
            })).State);
            // The second task is inserted directly on the second order, in the same department as
            // the first task.
            Db.Insertar("tra_tareas", new { TraOrdenTrabajoId = ot, GesDeptoTraficoId = deptoId, Numero = "2" });
            // Both bounds use dd/MM/yyyy and cover a day on each side, so every row created during
            // the test falls inside the range.
            string desde = DateTime.Now.AddDays(-1).ToString("dd/MM/yyyy"), hasta = DateTime.Now.AddDays(1).ToString("dd/MM/yyyy");
            long x = e.EjecutivoId, c = e.ClienteId;
            // This is a table request with no search text; the same object is reused and later
            // given a column and an ordering.
            var req = Catalogo.Buscar(null);
            var cliente = Db.Valor<string>("SELECT NombreComercial FROM ges_clientes WHERE Id = @c", new { c });
            var bl = new ConsolidadoBl();

            Assert.Equal(new Dictionary<string, long> { ["Abierta"] = 2 }, Torta(bl.ReporteOtCreada<dynamic>(desde, hasta, x)));
            Assert.Equal(2L, Convert.ToInt64(Fila(bl.TablaOtsCreadas<dynamic>(desde, hasta, x, req))["Cant"]));
            // There is one slice, keyed by the client's trade name read above, and it counts both
            // orders.
            Assert.Equal(new Dictionary<string, long> { [cliente] = 2 }, Torta(bl.ReporteClientePie<dynamic>(desde, hasta, x, 1)));
            Assert.Equal(2L, Convert.ToInt64(Fila(bl.TablaClientes<dynamic>(desde, hasta, x, req))["Activas"]));
            // The table's total counts its rows: one client, not that client's two orders.
            Assert.Equal(1, bl.TablaClientes<dynamic>(desde, hasta, x, req).RecordsTotal);
            // Both orders fall under the one product slice.
            Assert.Equal(new Dictionary<string, long> { ["Producto"] = 2 }, Torta(bl.ProductosCliente<dynamic>(desde, hasta, x, c)));
            Assert.Equal(2L, Convert.ToInt64(Fila(bl.TablaProductos<dynamic>(desde, hasta, x, c, req))["Cantidad"]));
            Assert.Equal(new Dictionary<string, long> { ["Producto"] = 2 }, Torta(bl.SumatoriaProductosPie<dynamic>(desde, hasta, x)));
            Assert.Equal(2L, Convert.ToInt64(Fila(bl.TablaProductosSumatoria<dynamic>(desde, hasta, x, req))["Cantidad"]));
            // A product with no orders adds no slice and counts no order again.
            Db.Insertar("ges_clientes_productos", new { GesClienteId = c, Nombre = "Otro" });
            Assert.Equal(new Dictionary<string, long> { ["Producto"] = 2 }, Torta(bl.ProductosCliente<dynamic>(desde, hasta, x, c)));

            // Both tasks belong to the one department, so the task pies give it a single slice of
            // 2.
            Assert.Equal(new Dictionary<string, long> { [depto] = 2 }, Torta(bl.TareasCliente<dynamic>(desde, hasta, x, c)));
            Assert.Equal(new Dictionary<string, long> { [depto] = 2 }, Torta(bl.SumatoriaTareasPie<dynamic>(desde, hasta, x)));
            // In the task tables, the Producto column holds the department name.
            Assert.Equal(depto, (string)Fila(bl.TablaTareas<dynamic>(desde, hasta, x, c, req))["Producto"]);
            Assert.Equal(depto, (string)Fila(bl.TablaClienteSumatoria<dynamic>(desde, hasta, x, req))["Producto"]);
            // The TareaId in the orders table resolves to a task whose order is the fixture's
            // first order.
            Assert.Equal(ot, Db.Valor<long>("SELECT TraOrdenTrabajoId FROM tra_tareas WHERE Id = @id", new { id = Convert.ToInt64(Fila(bl.TablaOts<dynamic>(desde, hasta, x, c, req))["TareaId"]) }));

            var estado = "Pendiente de aprobación cliente";
            // Only the single budget version is counted, under the status set earlier.
            Assert.Equal(new Dictionary<string, long> { [estado] = 1 }, Torta(bl.PresupuestoPie<dynamic>(desde, hasta, c, x)));
            Assert.Equal(new Dictionary<string, long> { [estado] = 1 }, Torta(bl.SumatoriaPresupuesto<dynamic>(desde, hasta, x)));
            // The per-client table and the overall table both report the same status and a value
            // of 500.
            foreach (var fila in new[] { Fila(bl.TablaPresupuesto<dynamic>(desde, hasta, x, c, req)), Fila(bl.TablaPresupuestoTotal<dynamic>(desde, hasta, x, req)) })
                Assert.Equal((estado, 500m), ((string)fila["Estado"], Convert.ToDecimal(fila["Valor"])));

            // Nothing falls outside the dates.
            Assert.Empty(Torta(bl.ReporteOtCreada<dynamic>("01/01/2000", "31/12/2000", x)));
            // The table's rows come in the order asked for.
            DAL.ADB.Update("UPDATE tra_ordenes_trabajo SET Estado = 0 WHERE Id = @ot", new { ot });
            // The order's column 0 refers to this one-entry column list, so the sort is by Estado.
            req.columns = new[] { new RequestDT.ColumnDT { data = "Estado" } };
            req.order = new[] { new RequestDT.OrderDT { column = 0, dir = "asc" } };
            // After the update above, the two rows read Abierta and Cerrada, and an ascending sort
            // lists Abierta first.
            Assert.Equal(new[] { "Abierta", "Cerrada" }, Db.Filas(bl.TablaOtsCreadas<dynamic>(desde, hasta, x, req).Result).Select(f => (string)f["Estado"]));
        }

        [Fact]
        public void DatosUsuario()
        {
            // The person carries the first name and last name, and the employee record links that
            // person to a position.
            long personaId = Db.Insertar("ges_personas", new { PrimerNombre = "Ana", PrimerApellido = "Ríos" });
            long cargo = Db.Insertar("ges_cargos", new { Nombre = "Ejecutiva" });
            Db.Insertar("ges_empleados", new { GesPersonaId = personaId, GesCargoId = cargo });
            long usuarioId = Db.Insertar("ges_usuarios", new { UserName = Db.Unico("u"), GesPersonaId = personaId });
            dynamic datos = new ConsolidadoBl().DatosUsuario<dynamic>(usuarioId).Result;
            // Nombre is the first name and the last name joined by a space, and Cargo is the
            // position's name.
            Assert.Equal(("Ana Ríos", "Ejecutiva"), ((string)datos.Nombre, (string)datos.Cargo));
        }
    }
}
