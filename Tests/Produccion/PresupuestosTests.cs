using BL.Produccion;
using BL.Tests.Parametrizacion;
using DAL;
using PPE.Utils;
using static BL.Produccion.PresupuestoBl;

namespace BL.Tests.Produccion
{
    public class PresupuestoBlTests
    {
        static void Estado(Presupuesto p, EstadoPresupuesto estado) =>
            ADB.Update("UPDATE pro_presupuestos SET GenEstadoPresupuestoId = @estado WHERE Id = @Id", new { estado = (long)estado, p.Id });

        [Fact]
        public void CrearConsultarYTotalizar()
        {
            var p = new Presupuesto();
            var proveedor = new BL.Tests.Gestion.Proveedor();
            long a = p.Item("Impresión", 100m, 150m, proveedor.Id, impuestos: true);
            p.Item("Montaje", 50m, 100m);
            Assert.Equal(TransactionState.Commited, p.Items.EditarComision(p.Id, a, true).State);

            dynamic leido = p.Bl.Consultar<dynamic>(p.Id).Result;
            Assert.Equal((p.Referencia, "Inicial sin aprobar", 1), ((string)leido.Referencia, (string)leido.Estado, Convert.ToInt32(leido.VersionInterna)));
            Assert.Equal(p.NegociacionId, Convert.ToInt64(((dynamic)p.Bl.Consultar<dynamic>(p.Id, true).Result).TipoComisionId));
            // Items: internal 200 + 100, external 300 (commissionable, 19 % tax) + 200; a 10 % multiplied commission on 300.
            dynamic t = Db.Filas(p.Bl.ListarResumenImpuestos<dynamic>(p.Id, Catalogo.Todo()).Result).Single();
            Assert.Equal((530m, 100.7m, 129.3m), ((decimal)t.TotalValorSinImpuestos, (decimal)t.TotalImpuestos, (decimal)t.UtilidadFinal));
            dynamic actividad = Db.Filas(p.Bl.ListarResumenActividad<dynamic>(p.Id, Catalogo.Todo()).Result).Single();
            Assert.Equal((300m, 200m, 300m), ((decimal)actividad.TotalValoresComisionables, (decimal)actividad.TotalValoresNoComisionables, (decimal)actividad.TotalCostosEjecucion));
            Assert.Equal(100.7m, Convert.ToDecimal(p.Bl.ConsultarValorImpuestos(p.Id).Result));
            Assert.Equal(proveedor.Nombre, Catalogo.Textos(p.Bl.ListarOpcionesProveedoresPorPresupuesto<dynamic>(p.Id)).Single());
            Assert.Equal(p.Id, Convert.ToInt64(Db.Filas(p.Bl.ListarPorEmpresaClienteOrdenTrabajo<dynamic>(p.E.EmpresaId, p.E.ClienteId, p.OtId, Catalogo.Todo()).Result).Single()["Id"]));
            Assert.Equal(p.E.EmpresaId, (long)p.Bl.ConsultarEmpresaIdPorPresupuesto(p.Id).Result);
            Assert.Equal("Presupuesto", (string)((dynamic)p.Bl.ConsultarDatosAprobacionCliente<dynamic>(p.Id).Result).PresupuestoTipo);
            Assert.Equal(40f, ConsultarRentabilidadBruta(p.Id));
        }

        [Theory]
        [InlineData(TipoComision.Dividida, 22.2222)]
        [InlineData(TipoComision.Cero, 0)]
        public void ComisionSegunSuTipo(TipoComision tipo, double comision)
        {
            var p = new Presupuesto(comision: tipo);
            long a = p.Item("Impresión", 100m, 100m);
            p.Items.EditarComision(p.Id, a, true);
            Assert.Equal((decimal)comision, Db.Valor<decimal>("SELECT TotalComisionPresupuesto FROM pro_presupuestos WHERE Id = @Id", new { p.Id }));
        }

        [Fact]
        public void EditarBloquearFactoringYEstadosQueLoImpiden()
        {
            var p = new Presupuesto();
            p.Item("Impresión", 100m, 150m);
            dynamic cambio = p.Bl.Consultar<dynamic>(p.Id, true).Result;
            cambio.Referencia = "Nueva referencia";
            cambio.Observaciones = "Cambio";
            Assert.Equal(TransactionState.Ok, p.Bl.Editar(cambio).State);
            Assert.Equal("Nueva referencia", (string)((dynamic)p.Bl.Consultar<dynamic>(p.Id).Result).Referencia);
            Assert.Equal("Cambio", (string)((dynamic)Db.Filas(new PresupuestoHistoricoBl().Listar<dynamic>(p.Id, Catalogo.Todo()).Result).Single()).Observaciones);

            Assert.Equal(TransactionState.Ok, p.Bl.EditarFactoring(p.Id, 50m).State);
            Assert.Equal(50m, Db.Valor<decimal>("SELECT Factoring FROM pro_presupuestos_versiones WHERE Id = @VersionId", new { p.VersionId }));

            Assert.Equal(TransactionState.Ok, p.Bl.Bloquear(p.Id, 1).State);
            Assert.Equal("No se puede editar el presupuesto ya que esta bloqueado", p.Bl.Editar(cambio).Message);
            Assert.Equal("No se puede editar el presupuesto ya que esta bloqueado", p.Bl.EditarFactoring(p.Id, 10m).Message);
            Assert.Equal("No se puede editar el presupuesto ya que esta bloqueado", p.Items.Crear(p.Id, null).Message);
            p.Bl.Bloquear(p.Id, 0);
            Estado(p, EstadoPresupuesto.Facturado);
            Assert.Equal(TransactionState.Error, p.Bl.Editar(cambio).State);
            Assert.Equal("No se puede editar el factoring del presupuesto en este estado del presupuesto", p.Bl.EditarFactoring(p.Id, 10m).Message);
        }

        [Fact]
        public void OpcionesYValidacionesSegunElEstado()
        {
            var p = new Presupuesto();
            Assert.True(ValidarPresupuestoSinCerrarPorOrdenTrabajo(p.OtId));
            Assert.False(ValidarPresupuestoATrasladar(p.OtId));
            Assert.Empty(Db.Filas(p.Bl.ListarOpcionesPorOrdenTrabajo<dynamic>(p.OtId).Result));

            Estado(p, EstadoPresupuesto.PendienteDeAprobacionCliente);
            Assert.Equal(p.Id, Convert.ToInt64(Db.Filas(p.Bl.ListaOpcionesPendientesAprobacionClientePorOrdenTrabajo<dynamic>(p.OtId).Result).Single()["Value"]));
            Estado(p, EstadoPresupuesto.EnOrdenacion);
            Assert.True(ValidarPresupuestoATrasladar(p.OtId));
            Assert.Equal(p.Id, Convert.ToInt64(Db.Filas(p.Bl.ListarOpcionesPorOrdenTrabajo<dynamic>(p.OtId).Result).Single()["Value"]));
            Estado(p, EstadoPresupuesto.Facturado);
            Assert.Equal($"{p.Id} - {p.Referencia}", Catalogo.Textos(p.Bl.ListarOpcionesPorCliente<dynamic>(p.E.ClienteId)).Single());
        }

        [Fact]
        public void CancelarSoloSinOrdenesNiAnticipos()
        {
            var p = new Presupuesto();
            Assert.Equal(TransactionState.Ok, p.Bl.cancelarPPTO(p.Id, p.VersionId, null).State);
            Assert.Equal((long)EstadoPresupuesto.Cancelado, ConsultarEstadoPresupuestoId(p.Id));
            Assert.Equal(2, Convert.ToInt32(((dynamic)p.Bl.Consultar<dynamic>(p.Id).Result).VersionInterna));

            var conOrden = new Presupuesto();
            Db.Insertar("pro_presupuestos_ordenes_compras", new { ProPresupuestoId = conOrden.Id });
            Assert.Equal(TransactionState.Error, conOrden.Bl.cancelarPPTO(conOrden.Id, conOrden.VersionId, null).State);
        }
    }
}
