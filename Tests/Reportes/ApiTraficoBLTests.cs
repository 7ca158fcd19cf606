/*
 * Runs each traffic and billing report of ApiTraficoBL against one fixture chain of company,
 * client, work order, budget, invoices and advances. The tests check that the chain's codes, names
 * or references show up in the report rows. A fresh fixture and report object are built for every
 * test, because xUnit makes a new class instance per test. Helpers turn each report result into
 * rows of column name and value, and a few tests insert extra rows to show how dates, groups or
 * states filter the rows.
 */
using System.Collections;
using BL.Reportes;
using PPE.Utils;

namespace BL.Tests.Reportes
{
    public class ApiTraficoBLTests
    {
        /// <summary>
        /// This field is created again for each test, so every test reads its own fixture rows.
        /// </summary>
        readonly Produccion p = new Produccion();
        readonly ApiTraficoBL bl = new ApiTraficoBL();
        /// <summary>
        /// The date range from today to tomorrow covers the rows the fixture creates now.
        /// </summary>
        static readonly string Hoy = Produccion.Hoy, Manana = Produccion.Manana;

        /// <summary>The rows of a list, or of one list of a report made of several.</summary>
        static List<IDictionary<string, object>> Filas(object result) => ((IEnumerable)result).Cast<IDictionary<string, object>>().ToList();

        /// <summary>
        /// Some reports return an object with one list per property. The property is looked up by
        /// name through reflection, so a wrong name fails with a null reference.
        /// </summary>
        static List<IDictionary<string, object>> Parte(Transaction ts, string nombre)
        {
            Assert.Equal(TransactionState.Ok, ts.State);
            return Filas(ts.Result.GetType().GetProperty(nombre).GetValue(ts.Result));
        }

        /// <summary>The report ran and one of its rows carries the value (some reports write it in capitals).</summary>
        static void Contiene(Transaction ts, object valor)
        {
            Assert.True(ts.State == TransactionState.Ok, ts.Message);
            // Every column is compared by its string form, ignoring case. A null column never
            // matches because its string is null.
            Assert.Contains(Filas(ts.Result), f => f.Values.Any(v => string.Equals(v?.ToString(), valor.ToString(), StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Null columns are skipped, and the comparison is case-sensitive.
        /// </summary>
        static void NoContiene(Transaction ts, object valor)
        {
            Assert.Equal(TransactionState.Ok, ts.State);
            // Unlike Contiene, a value that differs only in case does not count as present here.
            Assert.DoesNotContain(Filas(ts.Result), f => f.Values.Any(v => v != null && v.ToString() == valor.ToString()));
        }

        [Fact]
        public void ListasParaLosFiltros()
        {
            Contiene(bl.Empresas<dynamic>(), p.Empresa);
            Contiene(bl.Clientes<dynamic>(), p.Cliente);
            Contiene(bl.Usuarios<dynamic>(), p.UsuarioId);
            Contiene(bl.Productos<dynamic>(p.ClienteId), p.ProductoId);
            Contiene(bl.EstadoPresupuesto<dynamic>(), "Facturado");
            // "Tipo_ANT" is expected as a value in the list of all states.
            Contiene(bl.Estadostodos<dynamic>(), "Tipo_ANT");
            // This list takes its dates as day/month/year text, unlike the Hoy and Manana values
            // the other reports use.
            var hoy = DateTime.Now.ToString("dd/MM/yyyy");
            var estados = Filas(bl.ListarEstadosOtPorEmpresa<dynamic>(p.EmpresaId.ToString(), hoy, hoy).Result);
            // The result is chart data: "indexLabel" holds the state name and "y" the count, with
            // one open order for the company today.
            Assert.Equal(("Abierta", 1L), ((string)estados.Single()["indexLabel"], Convert.ToInt64(estados.Single()["y"])));
        }

        [Fact]
        public void OrdenesTareasYHoras()
        {
            Contiene(bl.ReporteArtesFinales<dynamic>(Hoy, Manana), p.Codigo);
            Contiene(bl.ReporteTraficoFinal<dynamic>(Hoy, Manana), p.Codigo);
            Contiene(bl.ReporteOT<dynamic>(Hoy, Manana), p.Codigo);
            Contiene(bl.ReporteEstadoOtPPTO<dynamic>(p.OtId.ToString()), p.Codigo);
            Contiene(bl.ReporteTareaXOt<dynamic>(p.Codigo), "Arte");
            Contiene(bl.ReporteHorasHombreFinal<dynamic>(Hoy, Manana), p.Empresa);
            Contiene(bl.ReporteOtBloqueo<dynamic>(Hoy, Manana), "Abierta");
            // Null dates still yield rows, so this report does not need a date range.
            Assert.NotEmpty(Filas(bl.ReporteOtBloqueoR<dynamic>(null, null).Result));
            Contiene(bl.ReporteOtBloqueoRR<dynamic>(Hoy, Manana), "Facturado");
            // The dates filter: nothing of the chain was made in 2000.
            NoContiene(bl.ReporteOT<dynamic>("2000-01-01", "2000-12-31"), p.Codigo);
            NoContiene(bl.ReporteTraficoFinal<dynamic>("2000-01-01", "2000-12-31"), p.Codigo);
            // Another order in the same unit, with the same reference and description, has a row of its own.
            var codigo = Db.Unico("OT");
            // The new order copies every column of the fixture's order except the code, which is
            // made unique. Value returns the new id.
            long otra = DAL.ADB.Insert("INSERT INTO tra_ordenes_trabajo (Codigo, Referencia, Descripcion, GesEmpresaId, GesClienteId, GesUnidadNegocioId, GenEstadoOrdenTrabajoId, GesUsuarioDirectorId, GesUsuarioEjecutivoId, GesUsuarioId) " +
                "SELECT @codigo, Referencia, Descripcion, GesEmpresaId, GesClienteId, GesUnidadNegocioId, GenEstadoOrdenTrabajoId, GesUsuarioDirectorId, GesUsuarioEjecutivoId, GesUsuarioId FROM tra_ordenes_trabajo WHERE Id = @OtId", new { codigo, p.OtId }).Value;
            // The tasks are copied as well, so the new order has the same departments and numbers
            // as the fixture's order.
            DAL.ADB.Insert("INSERT INTO tra_tareas (TraOrdenTrabajoId, GesDeptoTraficoId, Numero) SELECT @otra, GesDeptoTraficoId, Numero FROM tra_tareas WHERE TraOrdenTrabajoId = @OtId", new { otra, p.OtId });
            Contiene(bl.ReporteTraficoFinal<dynamic>(Hoy, Manana), p.Codigo);
            Contiene(bl.ReporteTraficoFinal<dynamic>(Hoy, Manana), codigo);
        }

        [Fact]
        public void Presupuestos()
        {
            Contiene(bl.ReporteEstadoPresupuesto<dynamic>(Hoy, Manana), p.Referencia);
            Contiene(bl.ReporteEstadoPresupuestoProveedor<dynamic>(Hoy, Manana), p.Referencia);
            Contiene(bl.ReporteEstadoPresupuestoFinal<dynamic>(Hoy, Manana), p.Referencia);
            // A billed budget (state 8) adds its billed value, before taxes, to the billed group.
            Db.Insertar("pro_facturas_clientes", new { ProPresupuestoId = p.PresupuestoId, GenFacturaClienteEstadoId = 1, ValorFacturaSinIva = 1000, FechaFactura = DateTime.Now });
            // Single fails unless the chain's order has exactly one billing row.
            var facturacion = Filas(bl.ReporteFacturacion<dynamic>(Hoy, Manana).Result).Single(f => (string)f["Codigo_Ot"] == p.Codigo);
            Assert.Equal(1000m, Convert.ToDecimal(facturacion["Presupuesto_Facturado"]));
            // The history report lists the version id, and the items history for that version
            // lists the supplier.
            Contiene(bl.ReporteHistoricoPresupuesto<dynamic>(p.PresupuestoId), p.VersionId);
            Contiene(bl.ReporteHistoricoItems<dynamic>(p.PresupuestoId, p.VersionId), p.Proveedor);
            Assert.Equal(p.Proveedor, Parte(bl.ReportePPTOInternoFinal<dynamic>(p.PresupuestoId, p.VersionId), "Items").Single()["Proveedor"]);
            Assert.Equal(p.Referencia, Parte(bl.ReportePPTOInternoFinal<dynamic>(p.PresupuestoId, p.VersionId), "Header").Single()["Referencia"]);
            // The supplier-facing report has the same "Header" part as the internal one.
            var externo = bl.ReportePPTOExternoProveedorFinal<dynamic>(p.PresupuestoId, p.VersionId);
            Assert.Equal(p.Referencia, Parte(externo, "Header").Single()["Referencia"]);

            var grupo = Db.Unico("Grupo");
            // A new state with a unique group is made so that the group filter can only match this
            // budget.
            long estado = Db.Insertar("gen_estados_presupuestos", new { Nombre = "En grupo", Grupo = grupo });
            DAL.ADB.Update("UPDATE pro_presupuestos SET GenEstadoPresupuestoId = @estado WHERE Id = @PresupuestoId", new { estado, p.PresupuestoId });
            Contiene(bl.ReporteFacturacionListado<dynamic>(Hoy, Manana, p.Cliente, grupo), p.Codigo);
            // The group must match exactly, so a group with one extra character finds nothing.
            NoContiene(bl.ReporteFacturacionListado<dynamic>(Hoy, Manana, p.Cliente, grupo + "x"), p.Codigo);
        }

        [Fact]
        public void FacturasDeClientesYProveedores()
        {
            Contiene(bl.ReporteFacturacionUnoAUno<dynamic>(Hoy, Manana), p.Factura);
            Contiene(bl.ReporteFacturacionProveedor<dynamic>(Hoy, Manana), p.Factura);
            Contiene(bl.ReporteFacturacionCliente<dynamic>(Hoy, Manana), p.Factura);
            Contiene(bl.ReporteCuentasporCobrar<dynamic>(Hoy, Manana), p.Factura);
            Contiene(bl.ReporteFacturacionMes<dynamic>(Hoy, Manana), p.Factura);
            // This variant takes two type arguments and returns a result whose "Presupuestos" part
            // holds the budgets.
            var objet = bl.ReporteFacturacionUnoAUnoObjet<dynamic, dynamic>(Hoy, Manana);
            Assert.Contains(Parte(objet, "Presupuestos"), f => f["Referencia_Presupuesto"]?.ToString() == p.Referencia);
            // Each supplier-invoice report takes the purchase orders in its own state.
            foreach (var ts in new[] { bl.ReporteFacturasProveedorPendientesxLlegarFinal<dynamic>(), bl.ReporteFacturasProveedorPendientesxAprobarFinal<dynamic>(),
                                       bl.ReporteFacturasProveedorPendientesxPagarFinal<dynamic>(), bl.ReporteFacturasProveedorPagadasFinal<dynamic>(),
                                       bl.ReporteFacturasProveedorPendientesxPagarTemporal<dynamic>() })
                Assert.Single(Filas(ts.Result), f => f.Values.Any(v => v?.ToString() == p.Proveedor));
        }

        [Fact]
        public void AnticiposYLegalizaciones()
        {
            Contiene(bl.ReporteAnticipoLegalizaciones<dynamic>(), p.Concepto);
            // An advance with no settlement yet is listed too.
            long anticipo = Db.Insertar("pro_presupuestos_anticipos", new { ProPresupuestoId = p.PresupuestoId, GesUsuarioId = p.UsuarioId, GenAnticipoEstadoId = 1, FechaCreacion = DateTime.Now });
            // The new advance is found by its inserted id under "Numero_de_Anticipo".
            Assert.Contains(Filas(bl.ReporteAnticipoLegalizaciones<dynamic>().Result), f => Convert.ToInt64(f["Numero_de_Anticipo"]) == anticipo);
            Contiene(bl.ReporteAnticipoLegalizacionesDesembolsado<dynamic>(), p.Concepto);
            var objet = bl.ReporteAnticipoLegalizacionesObjet<dynamic>(Hoy, Manana);
            Assert.Contains(Parte(objet, "Anticipos"), f => f["Observacion"]?.ToString() == p.Concepto);
        }

        [Fact]
        public void MaestrosDeEmpresasPersonasYProveedores()
        {
            Contiene(bl.ReporteEmpresasClientesFinal<dynamic>(), p.Cliente);
            Contiene(bl.ReporteEmpresaClienteFinal<dynamic>(), p.Cliente);
            Contiene(bl.ReporteProveedorFinal<dynamic>(), p.Proveedor);
            Contiene(bl.ReporteProveedoresApi<dynamic>(), p.Proveedor);
            Contiene(bl.ReporteClientesApi<dynamic>(), p.Cliente);
            // The user list joins first and last names, as with the fixture's creator.
            Contiene(bl.ReporteUsuariosApi<dynamic>(), "Creador Apellido");
            // The employee detail shows the first name followed by the last name.
            Contiene(bl.ReporteDetalleEmpleadoFinal<dynamic>(), p.Empleado + " Apellido");
            Contiene(bl.ReportePersonalDown<dynamic>(), p.Empresa);
            Contiene(bl.EmpleadosPreGen<dynamic>(), p.Empresa);
            // A retired employee's severance days run to the retirement date.
            DAL.ADB.Update("UPDATE ges_empleados SET FechaIngreso = '2030-01-01', FechaRetiro = '2030-01-31' WHERE GesEmpresaId = (SELECT Id FROM ges_empresas WHERE NombreComercial = @Empresa)", new { p.Empresa });
            foreach (var ts in new[] { bl.ReportePersonalDown<dynamic>(), bl.EmpleadosPreGen<dynamic>() })
                Assert.Equal(30L, Convert.ToInt64(Filas(ts.Result).Single(f => (string)f["Empresa"] == p.Empresa)["Dias_Cesantias"]));
        }

        [Fact]
        public void PresupuestosGenerales()
        {
            Contiene(bl.ListadoPresupuestosGeneral<dynamic>(), p.Empresa);
            Contiene(bl.ReportePresupuestoGeneralFinal<dynamic>(), p.Empresa);
            Contiene(bl.ReportePptoGeneralFinal<dynamic>(), p.Empresa);
            var grupos = Filas(bl.ListadoGruposPGeneral<dynamic>(p.PresupuestoGeneralId).Result).Single();
            // The general budget has one group row, with 100 for January.
            Assert.Equal(("Ingresos", "Ventas", 100m), ((string)grupos["Grupo"], (string)grupos["Item"], Convert.ToDecimal(grupos["Enero"])));
        }

        [Fact]
        public void ReporteGuardado()
        {
            // The stored report holds a query and the column that its date filter uses.
            long id = Db.Insertar("rep_reportes", new { Consulta = "SELECT Codigo FROM tra_ordenes_trabajo ot", Campo = "ot.FechaHoraCreacion" });
            // With null dates the stored query runs without a filter. The id is stored as long,
            // but the report takes an int.
            Contiene(bl.ReporteGeneral<dynamic>((int)id, null, null), p.Codigo);
            // With dates, the stored column filters the stored query.
            Contiene(bl.ReporteGeneral<dynamic>((int)id, Hoy, Manana), p.Codigo);
            NoContiene(bl.ReporteGeneral<dynamic>((int)id, "2000-01-01", "2000-12-31"), p.Codigo);
        }
    }
}
