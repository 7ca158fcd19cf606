/*
 * Builds a budget fixture for the tests. The constructor makes a work order on a fresh Escenario
 * and inserts a 19 % tax, a negotiation tied to that tax, a cost centre and a classification. It
 * then creates the budget through the business layer and keeps the returned id. Item and Modelo
 * add and shape items for that budget. Bl and Items build a new business object over the
 * scenario's session on each access. Estado writes the state column directly, outside the business
 * layer.
 */
using BL.Produccion;
using BL.Tests.Trafico;
using PPE.Utils;
using static BL.Produccion.PresupuestoBl;

namespace BL.Tests.Produccion
{
    /// <summary>
    /// A budget made through PresupuestoBl.Crear on a work order of a new Escenario, under a negotiation whose
    /// commission is given and which carries a 19 % tax, with a cost centre and a classification. The tests
    /// over budgets share the collection "Presupuestos": their full-table updates would deadlock if run together.
    /// </summary>
    public class Presupuesto
    {
        /// <summary>
        /// The scenario supplies the session used by Bl and Items, and the company and client that
        /// own the negotiation.
        /// </summary>
        public readonly Escenario E = new Escenario();
        public readonly long OtId, NegociacionId, CentroId, ClasificacionId, ImpuestoId, Id;
        /// <summary>
        /// Db.Unico gives each fixture its own reference, which Crear receives as Referencia.
        /// </summary>
        public readonly string Referencia = Db.Unico("Ppto");

        /// <summary>
        /// With no arguments this is a plain budget with a multiplied commission of 10.
        /// </summary>
        public Presupuesto(TipoPresupuesto tipo = TipoPresupuesto.Presupuesto, TipoComision comision = TipoComision.Multiplicada, decimal valorComision = 10)
        {
            OtId = E.Ot();
            // The tax id is kept so Modelo can attach the same tax to items: 19 % of an internal
            // subtotal of 200 gives the 38 the item tests assert.
            ImpuestoId = Db.Insertar("par_impuestos", new { Nombre = "IVA", Porcentaje = 19m });
            NegociacionId = Db.Insertar("ges_empresas_clientes_negociaciones", new { GesEmpresaId = E.EmpresaId, GesClienteId = E.ClienteId, GenTipoComisionId = (long)comision, ValorComision = valorComision });
            Db.Insertar("ges_empresas_clientes_negociaciones_impuestos", new { GesEmpresaClienteNegociacionId = NegociacionId, ParImpuestoId = ImpuestoId });
            CentroId = Db.Insertar("ges_empresas_centros_costo", new { GesEmpresaId = E.EmpresaId, Nombre = "Centro" });
            ClasificacionId = Db.Insertar("gen_presupuestos_clasificaciones", new { Nombre = "Clasificación" });
            // Dates go in as dd/MM/yyyy strings, and the empty notes and approval number are sent
            // as empty strings rather than left out.
            Transaction ts = Bl.Crear<dynamic>(Db.Modelo(new
            {
                EmpresaId = E.EmpresaId, TipoPresupuestoId = (long)tipo, ClasificacionPresupuestoId = ClasificacionId, CentroCostoId = CentroId, ClienteId = E.ClienteId, OrdenTrabajoId = OtId,
                TipoComisionId = NegociacionId, Referencia, VigenciaInicial = "01/01/2031", VigenciaFinal = "31/12/2031", NotaLegal = "Nota legal", NotaAdicional = "",
                NumeroAprobacion = "", LugarEjecucion = "Bogotá", Dirigido = "Gerencia"
            }));
            Assert.Equal(TransactionState.Ok, ts.State);
            // Crear's Result carries the new budget id, which every later call on this fixture
            // uses.
            Id = Convert.ToInt64(ts.Result);
        }

        public PresupuestoBl Bl => new PresupuestoBl(E.Sesion);
        /// <summary>
        /// The state is written with no business rules applied, so tests can put a budget in any
        /// state directly.
        /// </summary>
        public void Estado(EstadoPresupuesto estado) => DAL.ADB.Update("UPDATE pro_presupuestos SET GenEstadoPresupuestoId = @estado WHERE Id = @Id", new { estado = (long)estado, Id });
        public PresupuestoItemBl Items => new PresupuestoItemBl(E.Sesion);
        /// <summary>
        /// Recomputed on every read through the static ConsultarVersionPresupuestoId, so it follows
        /// whichever version the budget currently points to.
        /// </summary>
        public long VersionId => ConsultarVersionPresupuestoId(Id);

        /// <summary>Adds an item at the end through PresupuestoItemBl.Crear and fills it through EditarListaItems.</summary>
        public long Item(string nombre, decimal interno, decimal externo, long? proveedorId = null, string grupo = "Grupo", bool impuestos = false)
        {
            // The item is first created empty, then filled by a list edit; both steps must
            // succeed, and a failed edit shows its Message.
            Transaction ts = Items.Crear(Id, null);
            Assert.Equal(TransactionState.Ok, ts.State);
            long id = Convert.ToInt64(ts.Result);
            Transaction editado = Items.EditarListaItems(Id, new List<dynamic> { Modelo(id, nombre, interno, externo, proveedorId, grupo, impuestos) });
            Assert.True(editado.State == TransactionState.Ok, editado.Message);
            return id;
        }

        /// <summary>
        /// Dias is fixed at 1 and Cantidad at 2, so a subtotal is twice the unit value: interno 100
        /// gives 200. Without impuestos, both tax lists are null.
        /// </summary>
        public dynamic Modelo(long id, string nombre, decimal interno, decimal externo, long? proveedorId = null, string grupo = "Grupo", bool impuestos = false) => Db.Modelo(new
        {
            Id = id, Grupo = grupo, Nombre = nombre, DescripcionInterna = nombre, DescripcionExterna = nombre, ProveedorId = proveedorId, Dias = 1, Cantidad = 2,
            ValorUnitarioInterno = interno, Volumen = 0m, ValorUnitarioExterno = externo,
            ImpuestosInterno = impuestos ? new List<long> { ImpuestoId } : null, ImpuestosExterno = impuestos ? new List<long> { ImpuestoId } : null
        });
    }
}
