/*
 * Tests advances on budget items, their disbursement and their legalization. Each test starts from
 * an Anticipo fixture: an approved budget, a taxed item, a 19 % company tax and one advance of 100
 * plus 19 made through PresupuestoItemAnticipoBl.Crear. The item tests follow the advance's
 * amounts into the item (accumulated value, tax, percentage and what is still available), cancel
 * and restore it, and check the rules for blocked or unapproved budgets. The AnticipoBl test moves
 * an advance to approved inside a transaction it opens itself, then disburses it. The
 * LegalizacionBl tests add, edit and cancel invoice lines, and check totals, withholdings, the cap
 * over the advance, versioning and which mail is used for the requester. The classes marked with
 * the Presupuestos collection are not run in parallel with one another.
 */
using BL.Produccion;
using BL.Tests.Parametrizacion;
using PPE.Utils;
using static BL.Produccion.PresupuestoBl;
using static BL.Produccion.PresupuestoItemAnticipoBl;

namespace BL.Tests.Produccion
{
    /// <summary>An approved budget with one taxed item (internal 200), or the given one, and an advance of 100 plus 19 on it, made through PresupuestoItemAnticipoBl.Crear.</summary>
    public class Anticipo
    {
        public readonly Presupuesto P;
        /// <summary>
        /// Field initializers run before either constructor body, so the payment form and the
        /// unique reason text exist when the advance is created; Id is set only in the constructor.
        /// </summary>
        public readonly long ItemId, FormaPagoId = Db.Insertar("gen_anticipos_formas_pagos", new { Nombre = "Transferencia" }), Id;
        public readonly string Razon = Db.Unico("Compra de papel ");

        /// <summary>
        /// Makes a new budget and leaves it to the second constructor to add the default item.
        /// </summary>
        public Anticipo() : this(new Presupuesto(), null) { }

        /// <summary>
        /// The steps run in this order: the item, approval by the client, a 19 % rate for the
        /// budget's tax in the budget's company, and then the advance. Crear is asserted Ok here,
        /// so each test starts from an advance that exists, and its result is read as the new
        /// advance's id.
        /// </summary>
        public Anticipo(Presupuesto p, long? itemId)
        {
            P = p;
            // A given item id is used as it is, so a caller can put the advance on an item it
            // already made.
            ItemId = itemId ?? P.Item("Impresión", 100m, 150m, impuestos: true);
            P.Estado(EstadoPresupuesto.AprobadoPorCliente);
            Db.Insertar("ges_empresas_impuestos", new { GesEmpresaId = P.E.EmpresaId, ParImpuestoId = P.ImpuestoId, Porcentaje = 19m });
            Transaction ts = new PresupuestoItemAnticipoBl(P.E.Sesion).Crear<dynamic>(Modelo(100m));
            Assert.Equal(TransactionState.Ok, ts.State);
            Id = Convert.ToInt64(ts.Result);
        }

        /// <summary>
        /// Builds a request for an advance of valor on the one item, with tax at 19 % and the taxed
        /// total: 100 gives 19 and 119, and 20 gives 3.8 and 23.8. Total stays 238 whatever valor
        /// is.
        /// </summary>
        public dynamic Modelo(decimal valor) => Db.Modelo(new
        {
            PresupuestoId = P.Id, VersionPresupuestoId = P.VersionId, FechaAnticipo = "10/01/2031", FechaLegalizacionAnticipo = "20/01/2031", TipoAnticipoId = 1L, FormaPagoId,
            Razones = Razon, AdjuntoComprimido = "", EmpresaId = P.E.EmpresaId,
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
            // The list row's TotalAnticipo is the advance with its tax: 100 + 19 = 119.
            Assert.Equal(119m, (decimal)((dynamic)Db.Filas(bl.Listar<dynamic>(a.P.Id, a.P.VersionId, Catalogo.Buscar("papel")).Result).Single()).TotalAnticipo);
            dynamic item = Db.Filas(bl.ListarItemAnticipos<dynamic>(a.P.Id, a.P.VersionId, a.ItemId, 0, Catalogo.Buscar(null)).Result).Single();
            // The item total of 200 less the 119 requested leaves 81 available.
            Assert.Equal((119m, 81m), ((decimal)item.TotalSolicitado, (decimal)item.Disponible));
            // 100 advanced on an item of 200 is recorded as 50 %.
            Assert.Equal(50m, Db.Valor<decimal>("SELECT PorcentajeAnticipo FROM pro_presupuestos_items WHERE Id = @ItemId", new { a.ItemId }));
            Assert.Equal(19m, Db.Valor<decimal>("SELECT Total FROM pro_presupuestos_anticipos_items_impuestos WHERE ProPresupuestoItemId = @ItemId", new { a.ItemId }));
            Assert.Equal(1, bl.ListarItemAnticiposDetalle<dynamic>(a.P.Id, a.P.VersionId, a.Id, Catalogo.Buscar("Impres")).RecordsTotal);
            Assert.Equal(a.Razon, (string)((dynamic)bl.ConsultarDetalleAnticipo<dynamic>(a.P.Id, a.P.VersionId, a.Id).Result).RazonSolicitud);
            // An associate of an item with advances can take none of its own, and the other way round.
            long asociado = Db.Insertar("pro_presupuestos_items", new { ProPresupuestoId = a.P.Id, ProPresupuestoVersionId = a.P.VersionId, ProPresupuestoItemId = a.ItemId });
            // Inserting a row whose ProPresupuestoItemId points at the advanced item makes it an
            // associate. Checking the associate returns 1, and checking the advanced item returns
            // 0.
            Assert.Equal((1, 0), ((int)bl.ValidarAnticiposItem<dynamic>(asociado, a.P.Id, a.P.VersionId).Result, (int)bl.ValidarAnticiposItem<dynamic>(a.ItemId, a.P.Id, a.P.VersionId).Result));
            // The 19 comes from the company tax row the fixture inserted.
            Assert.Equal(19m, ConsultarPorcentajeImpuesto(a.P.ImpuestoId, a.P.E.EmpresaId));
            Assert.Equal(a.P.Id, ConsultarPresupuestoId(a.Id));
            Assert.Contains("Transferencia", Catalogo.Textos(bl.ListarOpcionesFormasPago<dynamic>()));
            // An item with an advance cannot be deleted, and the refusal is checked by its message
            // text.
            Assert.Equal("El ítem tiene anticipo(s) asociado(s).", a.P.Items.Eliminar(a.ItemId, a.P.Id).Message);

            // Cancelling with false moves the advance to Cancelado and takes its value and tax off
            // the item, leaving 0 and 0.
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
            // Blocking is switched on with 1 and off with 0; while the budget is blocked, Crear
            // refuses with this message.
            a.P.Bl.Bloquear(a.P.Id, 1);
            Assert.Equal("No se puede editar el presupuesto ya que esta bloqueado", bl.Crear<dynamic>(a.Modelo(10m)).Message);
            a.P.Bl.Bloquear(a.P.Id, 0);
            // Once the budget is back in the initial, unapproved state, an advance cannot be
            // created there even though the budget is unblocked.
            a.P.Estado(EstadoPresupuesto.InicialsinAprobar);
            Assert.Equal(TransactionState.Error, bl.Crear<dynamic>(a.Modelo(10m)).State);
            // Nor is an advance cancelled there, and the caller is told so.
            Assert.Equal(TransactionState.Error, bl.Cancelar<BrutoItem>(a.P.Id, a.P.VersionId, a.Id, false).State);
            // The refused cancel leaves the advance Registrado.
            Assert.Equal((long)TipoEstadoAnticipo.Registrado, AnticipoBl.ConsultarEstadoAnticipoId(a.Id));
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
            // An advance that has been registered but not approved cannot be disbursed.
            Assert.Equal(TransactionState.Error, bl.Crear<dynamic>(Db.Modelo(new { Id = a.Id, FormaPagoId = a.FormaPagoId, Observaciones = "", FechaDesembolso = "12/01/2031" })).State);
            // The state change runs in a transaction the test opens and commits itself, before the
            // next Crear.
            object tr = DAL.ADB.GetTransaction();
            AnticipoBl.CambiarEstadoAnticipo(a.Id, TipoEstadoAnticipo.Aprobado, a.P.E.Sesion, tr);
            DAL.ADB.Commit(tr);
            // Disbursing the approved advance sets it to Desembolsado, and the disbursed value is
            // the advance's full 119.
            Assert.Equal(TransactionState.Ok, bl.Crear<dynamic>(Db.Modelo(new { Id = a.Id, FormaPagoId = a.FormaPagoId, Observaciones = "Pagado", FechaDesembolso = "12/01/2031" })).State);
            Assert.Equal((long)TipoEstadoAnticipo.Desembolsado, AnticipoBl.ConsultarEstadoAnticipo(a.Id));
            Assert.Equal(119m, AnticipoBl.ConsultarValorAnticipo(a.Id));
            Assert.Equal(119m, (decimal)((dynamic)new PresupuestoItemAnticipoBl(a.P.E.Sesion).ConsultarDetalleAnticipo<dynamic>(a.P.Id, a.P.VersionId, a.Id).Result).TotalDesembolsado);

            // The user is linked to the budget's company before disbursed advances are listed. The
            // search text is the fixture's unique reason, so exactly one row matches.
            Db.Insertar("ges_usuarios_empresas", new { GesUsuarioId = a.P.E.UsuarioId, GesEmpresaId = a.P.E.EmpresaId });
            dynamic fila = Db.Filas(bl.Listar<dynamic>((long)TipoEstadoAnticipo.Desembolsado, Catalogo.Buscar(a.Razon)).Result).Single();
            Assert.Equal((a.Id, 119m), (Convert.ToInt64(fila.Id), (decimal)fila.TotalDesembolsado));
            Assert.Contains("Desembolsado", Catalogo.Textos(bl.ListarEstadosAnticipos<dynamic>()));
            // A personal mail is set on the person behind the fixture's user, and ConsultarCorreo
            // must return it for the advance.
            DAL.ADB.Update("UPDATE ges_personas SET Correo = 'a@localhost' WHERE Id = (SELECT GesPersonaId FROM ges_usuarios WHERE Id = @UsuarioId)", new { a.P.E.UsuarioId });
            Assert.Equal("a@localhost", (string)bl.ConsultarCorreo(a.Id).Result);

            // Cancelling the disbursement takes its advance off the item, and another advance on the item stays.
            Assert.Equal(TransactionState.Ok, new PresupuestoItemAnticipoBl(a.P.E.Sesion).Crear<dynamic>(a.Modelo(20m)).State);
            Assert.Equal(TransactionState.Ok, new PresupuestoItemAnticipoBl(a.P.E.Sesion).CancelarDesembolsar<BrutoItem>(a.Id).State);
            // Cancelling the first disbursement removes its 100 and 19, which leaves only the
            // second advance's 20 and 3.8.
            Assert.Equal(((long)TipoEstadoAnticipo.Cancelado, 20m, 3.8m), (AnticipoBl.ConsultarEstadoAnticipo(a.Id), ConsultarAcumuladoAnticipoItem(a.ItemId), ConsultarTotalImpuestoAnticipoItem(a.ItemId)));
        }
    }
}

namespace BL.Tests.Produccion
{
    /// <summary>An item of a legalization as CrearVersionLegalizacion reads it by reflection.</summary>
    public class ItemLegalizado
    {
        public long Id { get; set; }
        public long ProPresupuestoAnticipoId { get; set; }
        public string NumeroFactura { get; set; }
        public string Concepto { get; set; }
        public decimal Valor { get; set; }
        public decimal Impuestos { get; set; }
        public decimal TotalLegalizacion { get; set; }
        public string FechaFactura { get; set; }
        public string Nit { get; set; }
        public string Beneficiario { get; set; }
        public string Direccion { get; set; }
        public string Telefono { get; set; }
        public string Ciudad { get; set; }
        public string Adjunto { get; set; }
    }

    [Collection("Presupuestos")]
    public class LegalizacionBlTests
    {
        /// <summary>
        /// Builds one invoice line for advance a, with tax at 19 % and a total of valor × 1.19; 40
        /// gives 47.6. It has no withholding and no attachment unless the caller sets them.
        /// </summary>
        static dynamic Item(Anticipo a, decimal valor, string factura) => Db.Modelo(new
        {
            Anticipo = a.Id, NumeroFactura = factura, Concepto = "Papel", ValorItem = valor, TotalImpuestos = valor * 0.19m, Total = valor * 1.19m, Retencion = 0m,
            FechaFactura = "05/01/2031", Nit = "900", Beneficiario = "Papelería", Direccion = "Calle", Telefono = "1", Ciudad = "Bogotá", Adjuntos = (object)null,
            ImpuestoId = a.P.ImpuestoId, Porcentaje = 19m
        });

        /// <summary>
        /// Creates a legalization for the advance with one line of valor on invoice F1 and no
        /// withholdings. It then reads the new id by advance id, which expects the advance to have
        /// only this legalization.
        /// </summary>
        static long Legalizar(Anticipo a, LegalizacionBl bl, decimal valor)
        {
            Transaction ts = bl.Crear<dynamic>(Db.Modelo(new { AnticipoId = a.Id, Legalizaciones = new List<dynamic> { Item(a, valor, "F1") }, Retenciones = (List<long>)null }));
            Assert.Equal(TransactionState.Ok, ts.State);
            return Db.Valor<long>("SELECT Id FROM pro_presupuestos_legalizaciones WHERE ProPresupuestoAnticipoId = @Id", new { a.Id });
        }

        [Fact]
        public void LegalizarConItemsYSusTotales()
        {
            var a = new Anticipo();
            Db.Insertar("ges_usuarios_empresas", new { GesUsuarioId = a.P.E.UsuarioId, GesEmpresaId = a.P.E.EmpresaId });
            var bl = new LegalizacionBl(a.P.E.Sesion);
            long id = Legalizar(a, bl, 40m);
            dynamic detalle = bl.ConsultarDetalle<dynamic>(id).Result;
            // A new legalization starts at version 1 in state Registrado, with the line's 40 ×
            // 1.19 = 47.6 as its total.
            Assert.Equal((47.6m, 1, "Registrado"), ((decimal)detalle.Total, Convert.ToInt32(detalle.Version), (string)detalle.Estado));
            Assert.Equal(id, Convert.ToInt64(Db.Filas(bl.Listar<dynamic>(a.P.Id, Catalogo.Buscar(null)).Result).Single()["Id"]));
            long item = Convert.ToInt64(Db.Filas(bl.ListarItemDetalle<dynamic>(id, Catalogo.Buscar("Papel")).Result).Single()["Id"]);
            // The line keeps the tax and the 19 % it was created with.
            Assert.Equal((19m, a.P.ImpuestoId), ((decimal)((dynamic)bl.Consultar<dynamic>(item).Result).Porcentaje, Convert.ToInt64(((dynamic)bl.Consultar<dynamic>(item).Result).ImpuestoId)));
            Assert.Equal("IVA", Catalogo.Textos(bl.ListarOpcionesImpuestos<dynamic>(item)).Single());
            Assert.Equal("IVA", Catalogo.Textos(bl.ListarOpcionesPorEmpresa<dynamic>(a.Id)).Single());
            Assert.Equal(19m, (decimal)((dynamic)Db.Filas(bl.ConsultarImpuestosEmpresa<dynamic>(a.Id, a.P.ImpuestoId).Result).Single()).Porcentaje);

            // A second item adds to the totals, up to the advance plus 20 %.
            Assert.Equal(TransactionState.Ok, bl.CrearItem<dynamic>(Db.Modelo(new { LegalizacionId = id, AnticipoId = a.Id, Legalizaciones = new List<dynamic> { Item(a, 50m, "F2") } })).State);
            // 47.6 + 50 × 1.19 = 47.6 + 59.5 = 107.1.
            Assert.Equal(107.1m, Db.Valor<decimal>("SELECT Total FROM pro_presupuestos_legalizaciones WHERE Id = @id", new { id }));
            // 119 × 1.2 = 142.8, and a third line of 59.5 would bring the total to 166.6, so it is
            // refused with this message.
            Assert.Equal("No se puede legalizar un valor superior al total del anticipo", bl.CrearItem<dynamic>(Db.Modelo(new { LegalizacionId = id, AnticipoId = a.Id, Legalizaciones = new List<dynamic> { Item(a, 50m, "F3") } })).Message);

            // The edit model is a fresh line on F1 that carries the existing line's id and its
            // legalization and advance ids.
            dynamic cambio = Item(a, 30m, "F1");
            cambio.Id = item;
            cambio.LegalizacionId = id;
            cambio.AnticipoId = a.Id;
            // A successful edit reports Information rather than Ok.
            Assert.Equal(TransactionState.Information, bl.Editar(cambio).State);
            // The first line drops from 47.6 to 30 × 1.19 = 35.7, and 35.7 + 59.5 = 95.2.
            Assert.Equal(95.2m, Db.Valor<decimal>("SELECT Total FROM pro_presupuestos_legalizaciones WHERE Id = @id", new { id }));
            // After the edited line is cancelled, one line is left in the detail list.
            Assert.Equal(TransactionState.Ok, bl.CancelarItem(id, item).State);
            Assert.Equal(1, bl.ListarItemDetalle<dynamic>(id, Catalogo.Buscar(null)).RecordsTotal);

            // An item with an attachment keeps its tax line.
            dynamic adjunto = Item(a, 10m, "F4");
            // Adjuntos takes an object with a Url.
            adjunto.Adjuntos = Db.Modelo(new { Url = "f4.pdf" });
            Assert.Equal(TransactionState.Ok, bl.CrearItem<dynamic>(Db.Modelo(new { LegalizacionId = id, AnticipoId = a.Id, Legalizaciones = new List<dynamic> { adjunto } })).State);
            // The F4 line gets exactly one tax row, found by its invoice number within this
            // legalization.
            Assert.Equal(1, Db.Valor<int>("SELECT COUNT(*) FROM pro_presupuestos_anticipos_legalizaciones_items_impuestos i INNER JOIN pro_presupuestos_anticipos_legalizaciones l ON l.Id = i.ProPresupuestoAnticipoLegalizacionItemId WHERE l.NumeroFactura = 'F4' AND l.ProLegalizacionId = @id", new { id }));
        }

        [Fact]
        public void RetencionDeCadaItemYDelTotal()
        {
            var a = new Anticipo();
            var bl = new LegalizacionBl(a.P.E.Sesion);
            // Two lines of 20 each, with withholdings of 1 and 2; only the second has an
            // attachment.
            dynamic uno = Item(a, 20m, "F1"), dos = Item(a, 20m, "F2");
            uno.Retencion = 1m;
            dos.Retencion = 2m;
            dos.Adjuntos = Db.Modelo(new { Url = "f2.pdf" });
            // A new tax at 10 %, passed as the legalization's withholding.
            long retencion = Db.Insertar("par_impuestos", new { Nombre = Db.Unico("Rete"), ParPaisId = 1, GenTipoImpuestoId = 3, Porcentaje = 10m });
            Assert.Equal(TransactionState.Ok, bl.Crear<dynamic>(Db.Modelo(new { AnticipoId = a.Id, Legalizaciones = new List<dynamic> { uno, dos }, Retenciones = new List<long> { retencion } })).State);
            long id = Db.Valor<long>("SELECT Id FROM pro_presupuestos_legalizaciones WHERE ProPresupuestoAnticipoId = @Id", new { a.Id });
            // The legalization's withholding is the sum of its lines', 1 + 2 = 3, and line F2
            // keeps its own 2.
            Assert.Equal(3m, Db.Valor<decimal>("SELECT Retencion FROM pro_presupuestos_legalizaciones WHERE Id = @id", new { id }));
            Assert.Equal(2m, Db.Valor<decimal>("SELECT Retencion FROM pro_presupuestos_anticipos_legalizaciones WHERE ProLegalizacionId = @id AND NumeroFactura = 'F2'", new { id }));
            // Each item, the one with an attachment too, gets its row for the listed withholding, on its own value.
            Assert.Equal(4m, Db.Valor<decimal>("SELECT SUM(Total) FROM pro_presupuestos_anticipos_legalizaciones_items_impuestos WHERE ProPresupuestoLegalizacionId = @id AND ParImpuestoId = @retencion", new { id, retencion }));
        }

        [Fact]
        public void CancelarActivarYVersionar()
        {
            var a = new Anticipo();
            var bl = new LegalizacionBl(a.P.E.Sesion);
            long id = Legalizar(a, bl, 40m);
            // Activating (true) is refused while the legalization is not cancelled.
            Assert.Equal("Para poder activar la legalización debe estar en estado cancelado.", bl.Cancelar(id, true).Message);
            Assert.Equal(TransactionState.Ok, bl.Cancelar(id, false).State);
            // Cancelling sets Cancelado and raises the version from 1 to 2.
            Assert.Equal(((long)LegalizacionBl.TipoEstadoLegalizacion.Cancelado, 2), (LegalizacionBl.ConsultarEstadoLegalizacion(id), Db.Valor<int>("SELECT MAX(Version) FROM pro_presupuestos_legalizaciones_versiones WHERE ProPresupuestoLegalizacionId = @id", new { id })));
            Assert.Equal(TransactionState.Ok, bl.Cancelar(id, true).State);

            // A new version carries the current line over: the current version has one active
            // line, and the detail still lists one.
            Assert.Equal(TransactionState.Ok, bl.CrearVersionLegalizacion<ItemLegalizado>(id).State);
            long version = LegalizacionBl.ConsultarVersionActualLegalizacionId(id).Value;
            Assert.Equal(1, Db.Valor<int>("SELECT COUNT(*) FROM pro_presupuestos_anticipos_legalizaciones WHERE ProPresupuestoLegalizacionVersionId = @version AND Estado = 1", new { version }));
            Assert.Equal(1, bl.ListarItemDetalle<dynamic>(id, Catalogo.Buscar(null)).RecordsTotal);

            // Both steps share one transaction that is committed at the end. The advance is set to
            // Desembolsado first, and then the legalized value is written onto it.
            object tr = DAL.ADB.GetTransaction();
            AnticipoBl.CambiarEstadoAnticipo(a.Id, TipoEstadoAnticipo.Desembolsado, a.P.E.Sesion, tr);
            LegalizacionBl.ActualizarValoresLegalizadoAnticipo(a.Id, id, a.P.E.Sesion, tr);
            DAL.ADB.Commit(tr);
            // The legalized value equals the single line's 47.6.
            Assert.Equal(47.6m, Db.Valor<decimal>("SELECT ValorLegalizado FROM pro_presupuestos_anticipos WHERE Id = @Id", new { a.Id }));
            Db.Insertar("ges_usuarios_empresas", new { GesUsuarioId = a.P.E.UsuarioId, GesEmpresaId = a.P.E.EmpresaId });
            // Once linked to the company, the user sees the advance with 47.6 legalized.
            Assert.Equal(47.6m, (decimal)((dynamic)Db.Filas(bl.ListarAnticipos<dynamic>(Catalogo.Buscar(null), a.P.Id).Result).Single()).TotalLegalizado);
            // A user not linked to the budget's company and client sees none of its advances.
            Assert.Equal(0, new LegalizacionBl(Db.Sesion(new BL.Tests.Gestion.Usuario().Id)).ListarAnticipos<dynamic>(Catalogo.Buscar(null), a.P.Id).RecordsTotal);
            // Without a personal mail, the requester's business mail; with one, the personal mail.
            Db.Insertar("ges_empleados", new { GesPersonaId = Db.Valor<long>("SELECT GesPersonaId FROM ges_usuarios WHERE Id = @UsuarioId", new { a.P.E.UsuarioId }), CorreoEmpresarial = "e@agencia" });
            Assert.Equal("e@agencia", (string)bl.ConsultarCorreo(a.Id).Result);
            DAL.ADB.Update("UPDATE ges_personas SET Correo = 'l@localhost' WHERE Id = (SELECT GesPersonaId FROM ges_usuarios WHERE Id = @UsuarioId)", new { a.P.E.UsuarioId });
            Assert.Equal("l@localhost", (string)bl.ConsultarCorreo(a.Id).Result);
        }
    }
}
