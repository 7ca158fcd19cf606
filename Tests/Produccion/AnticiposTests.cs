using BL.Produccion;
using BL.Tests.Parametrizacion;
using PPE.Utils;
using static BL.Produccion.PresupuestoBl;
using static BL.Produccion.PresupuestoItemAnticipoBl;

namespace BL.Tests.Produccion
{
    /// <summary>An approved budget with one taxed item (internal 200) and an advance of 100 plus 19 on it, made through PresupuestoItemAnticipoBl.Crear.</summary>
    public class Anticipo
    {
        public readonly Presupuesto P = new Presupuesto();
        public readonly long ItemId, FormaPagoId = Db.Insertar("gen_anticipos_formas_pagos", new { Nombre = "Transferencia" }), Id;

        public Anticipo()
        {
            ItemId = P.Item("Impresión", 100m, 150m, impuestos: true);
            P.Estado(EstadoPresupuesto.AprobadoPorCliente);
            Db.Insertar("ges_empresas_impuestos", new { GesEmpresaId = P.E.EmpresaId, ParImpuestoId = P.ImpuestoId, Porcentaje = 19m });
            Transaction ts = new PresupuestoItemAnticipoBl(P.E.Sesion).Crear<dynamic>(Modelo(100m));
            Assert.Equal(TransactionState.Ok, ts.State);
            Id = Convert.ToInt64(ts.Result);
        }

        public dynamic Modelo(decimal valor) => Db.Modelo(new
        {
            PresupuestoId = P.Id, VersionPresupuestoId = P.VersionId, FechaAnticipo = "10/01/2031", FechaLegalizacionAnticipo = "20/01/2031", TipoAnticipoId = 1L, FormaPagoId,
            Razones = "Compra de papel", AdjuntoComprimido = "", EmpresaId = P.E.EmpresaId,
            Anticipos = new List<dynamic> { Db.Modelo(new { Id = ItemId, ValorAnticipo = valor, Impuestos = valor * 0.19m, Total = 238m, TotalImpuestoAnticipo = valor * 1.19m, IdImpuetos = new List<long> { P.ImpuestoId } }) }
        });
    }

    /// <summary>The row ConsultarBrutoItemAnticipo hands to Cancelar, which reads it by reflection.</summary>
    public class BrutoItem
    {
        public long PresupuestoItemId { get; set; }
        public decimal TotalItem { get; set; }
        public decimal AcumuladoAnticipo { get; set; }
        public decimal TotalImpuestoAnticipo { get; set; }
        public decimal ValorTotalBruto { get; set; }
        public decimal ValorImpuestos { get; set; }
    }

    [Collection("Presupuestos")]
    public class PresupuestoItemAnticipoBlTests
    {
        [Fact]
        public void SolicitarListarYCancelar()
        {
            var a = new Anticipo();
            var bl = new PresupuestoItemAnticipoBl(a.P.E.Sesion);
            Assert.Equal(119m, (decimal)((dynamic)Db.Filas(bl.Listar<dynamic>(a.P.Id, a.P.VersionId, Catalogo.Buscar("papel")).Result).Single()).TotalAnticipo);
            dynamic item = Db.Filas(bl.ListarItemAnticipos<dynamic>(a.P.Id, a.P.VersionId, a.ItemId, 0, Catalogo.Buscar(null)).Result).Single();
            Assert.Equal((119m, 81m), ((decimal)item.TotalSolicitado, (decimal)item.Disponible));
            Assert.Equal(50m, Db.Valor<decimal>("SELECT PorcentajeAnticipo FROM pro_presupuestos_items WHERE Id = @ItemId", new { a.ItemId }));
            Assert.Equal(19m, Db.Valor<decimal>("SELECT Total FROM pro_presupuestos_anticipos_items_impuestos WHERE ProPresupuestoItemId = @ItemId", new { a.ItemId }));
            Assert.Equal(1, bl.ListarItemAnticiposDetalle<dynamic>(a.P.Id, a.P.VersionId, a.Id, Catalogo.Buscar("Impres")).RecordsTotal);
            Assert.Equal("Compra de papel", (string)((dynamic)bl.ConsultarDetalleAnticipo<dynamic>(a.P.Id, a.P.VersionId, a.Id).Result).RazonSolicitud);
            // An associate of an item with advances can take none of its own, and the other way round.
            long asociado = Db.Insertar("pro_presupuestos_items", new { ProPresupuestoId = a.P.Id, ProPresupuestoVersionId = a.P.VersionId, ProPresupuestoItemId = a.ItemId });
            Assert.Equal((1, 0), ((int)bl.ValidarAnticiposItem<dynamic>(asociado, a.P.Id, a.P.VersionId).Result, (int)bl.ValidarAnticiposItem<dynamic>(a.ItemId, a.P.Id, a.P.VersionId).Result));
            Assert.Equal(19m, ConsultarPorcentajeImpuesto(a.P.ImpuestoId, a.P.E.EmpresaId));
            Assert.Equal(a.P.Id, ConsultarPresupuestoId(a.Id));
            Assert.Contains("Transferencia", Catalogo.Textos(bl.ListarOpcionesFormasPago<dynamic>()));
            Assert.Equal("El ítem tiene anticipo(s) asociado(s).", a.P.Items.Eliminar(a.ItemId, a.P.Id).Message);

            Assert.Equal(TransactionState.Ok, bl.Cancelar<BrutoItem>(a.P.Id, a.P.VersionId, a.Id, false).State);
            Assert.Equal((long)TipoEstadoAnticipo.Cancelado, AnticipoBl.ConsultarEstadoAnticipo(a.Id));
            Assert.Equal((0m, 0m), (ConsultarAcumuladoAnticipoItem(a.ItemId), ConsultarTotalImpuestoAnticipoItem(a.ItemId)));
            // Restoring it takes its values back.
            Assert.Equal(TransactionState.Ok, bl.Cancelar<BrutoItem>(a.P.Id, a.P.VersionId, a.Id, true).State);
            Assert.Equal((100m, (long)TipoEstadoAnticipo.Registrado), (ConsultarAcumuladoAnticipoItem(a.ItemId), AnticipoBl.ConsultarEstadoAnticipoId(a.Id)));
        }

        [Fact]
        public void SoloEnPresupuestosAprobadosYDesbloqueados()
        {
            var a = new Anticipo();
            var bl = new PresupuestoItemAnticipoBl(a.P.E.Sesion);
            a.P.Bl.Bloquear(a.P.Id, 1);
            Assert.Equal("No se puede editar el presupuesto ya que esta bloqueado", bl.Crear<dynamic>(a.Modelo(10m)).Message);
            a.P.Bl.Bloquear(a.P.Id, 0);
            a.P.Estado(EstadoPresupuesto.InicialsinAprobar);
            Assert.Equal(TransactionState.Error, bl.Crear<dynamic>(a.Modelo(10m)).State);
        }
    }

    [Collection("Presupuestos")]
    public class AnticipoBlTests
    {
        [Fact]
        public void DesembolsarUnAnticipoAprobado()
        {
            var a = new Anticipo();
            var bl = new AnticipoBl(a.P.E.Sesion);
            Assert.Equal(TransactionState.Error, bl.Crear<dynamic>(Db.Modelo(new { Id = a.Id, FormaPagoId = a.FormaPagoId, Observaciones = "", FechaDesembolso = "12/01/2031" })).State);
            object tr = DAL.ADB.GetTransaction();
            AnticipoBl.CambiarEstadoAnticipo(a.Id, TipoEstadoAnticipo.Aprobado, a.P.E.Sesion, tr);
            DAL.ADB.Commit(tr);
            Assert.Equal(TransactionState.Ok, bl.Crear<dynamic>(Db.Modelo(new { Id = a.Id, FormaPagoId = a.FormaPagoId, Observaciones = "Pagado", FechaDesembolso = "12/01/2031" })).State);
            Assert.Equal((long)TipoEstadoAnticipo.Desembolsado, AnticipoBl.ConsultarEstadoAnticipo(a.Id));
            Assert.Equal(119m, AnticipoBl.ConsultarValorAnticipo(a.Id));
            Assert.Equal(119m, (decimal)((dynamic)new PresupuestoItemAnticipoBl(a.P.E.Sesion).ConsultarDetalleAnticipo<dynamic>(a.P.Id, a.P.VersionId, a.Id).Result).TotalDesembolsado);

            Db.Insertar("ges_usuarios_empresas", new { GesUsuarioId = a.P.E.UsuarioId, GesEmpresaId = a.P.E.EmpresaId });
            dynamic fila = Db.Filas(bl.Listar<dynamic>((long)TipoEstadoAnticipo.Desembolsado, Catalogo.Buscar("papel")).Result).Single();
            Assert.Equal((a.Id, 119m), (Convert.ToInt64(fila.Id), (decimal)fila.TotalDesembolsado));
            Assert.Contains("Desembolsado", Catalogo.Textos(bl.ListarEstadosAnticipos<dynamic>()));
            DAL.ADB.Update("UPDATE ges_personas SET Correo = 'a@localhost' WHERE Id = (SELECT GesPersonaId FROM ges_usuarios WHERE Id = @UsuarioId)", new { a.P.E.UsuarioId });
            Assert.Equal("a@localhost", (string)bl.ConsultarCorreo(a.Id).Result);

            // Cancelling the disbursement clears the item's advances.
            Assert.Equal(TransactionState.Ok, new PresupuestoItemAnticipoBl(a.P.E.Sesion).CancelarDesembolsar<BrutoItem>(a.Id).State);
            Assert.Equal(((long)TipoEstadoAnticipo.Cancelado, 0m), (AnticipoBl.ConsultarEstadoAnticipo(a.Id), ConsultarAcumuladoAnticipoItem(a.ItemId)));
        }
    }
}
