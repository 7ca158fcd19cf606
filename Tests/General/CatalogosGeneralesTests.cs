/*
 * Tests the general catalogue BL classes against the configured database. Most tests hand a table
 * and its listing call to Db.ListaOpcionesActivas. That helper inserts one active and one
 * deactivated row and expects only the active one among the options. The remaining tests insert
 * their own rows through Db.Insertar and check a lookup by Sigla, Tipo or id. Each value that must
 * be found is made unique with Db.Unico, so rows left by earlier runs cannot change the outcome.
 */
using BL.General;
using PPE.Utils;

namespace BL.Tests.General
{
    // Each catalogue lists its active rows as options (Value, Text) and leaves the inactive ones out.
    public class BriefPreguntaTipoBlTests { [Fact] public void ListarOpciones() => Db.ListaOpcionesActivas("par_tipos_preguntas_briefs", () => new BriefPreguntaTipoBl().ListarOpciones<dynamic>()); }
    public class CategoriaActividadBlTests { [Fact] public void ListarOpciones() => Db.ListaOpcionesActivas("gen_categorias_actividades", () => new CategoriaActividadBl().ListarOpciones<dynamic>()); }
    public class ClasificacionPresupuestoBlTests { [Fact] public void ListarOpciones() => Db.ListaOpcionesActivas("gen_presupuestos_clasificaciones", () => new ClasificacionPresupuestoBl().ListarOpciones<dynamic>()); }
    /// <summary>
    /// ClienteDiasPagoBl is checked against rows of gen_tipos_regimen, the same table that
    /// TipoRegimenBl is checked against further down.
    /// </summary>
    public class ClienteDiasPagoBlTests { [Fact] public void ListarOpciones() => Db.ListaOpcionesActivas("gen_tipos_regimen", () => new ClienteDiasPagoBl().ListarOpciones<dynamic>()); }
    public class EstadoAnticipoBlTests { [Fact] public void ListarOpciones() => Db.ListaOpcionesActivas("gen_estados_anticipos", () => new EstadoAnticipoBl().ListarOpciones<dynamic>()); }
    public class EstadoCivilBlTests { [Fact] public void ListarOpciones() => Db.ListaOpcionesActivas("gen_estados_civiles", () => new EstadoCivilBl().ListarOpciones<dynamic>()); }
    public class EstadoPresupuestoBlTests { [Fact] public void ListarOpciones() => Db.ListaOpcionesActivas("gen_estados_presupuestos", () => new EstadoPresupuestoBl().ListarOpciones<dynamic>()); }
    public class FacturaTipoDocumentoBlTests { [Fact] public void ListarOpciones() => Db.ListaOpcionesActivas("gen_facturas_tipos_documentos", () => new FacturaTipoDocumentoBl().ListarOpciones<dynamic>()); }
    /// <summary>
    /// FormaPagoOrdenBl and TipoBancoProductoBl are called through their own listing methods rather
    /// than ListarOpciones. The same active and inactive rule still applies to them.
    /// </summary>
    public class FormaPagoOrdenBlTests { [Fact] public void ConsultarListaFormaPagoOrden() => Db.ListaOpcionesActivas("gen_ordenes_formas_pagos", () => new FormaPagoOrdenBl().ConsultarListaFormaPagoOrden<dynamic>()); }
    public class ImpuestoPeriocidadPagoBlTests { [Fact] public void ListarOpciones() => Db.ListaOpcionesActivas("gen_impuestos_periocidad_pago", () => new ImpuestoPeriocidadPagoBl().ListarOpciones<dynamic>()); }
    public class ModalidadPagoBlTests { [Fact] public void ListarOpciones() => Db.ListaOpcionesActivas("gen_modalidades_pago", () => new ModalidadPagoBl().ListarOpciones<dynamic>()); }
    public class ParentescoBlTests { [Fact] public void ListarOpciones() => Db.ListaOpcionesActivas("gen_parentescos", () => new ParentescoBl().ListarOpciones<dynamic>()); }
    public class RHBlTests { [Fact] public void ListarOpciones() => Db.ListaOpcionesActivas("gen_rh", () => new RHBl().ListarOpciones<dynamic>()); }
    public class SexoBlTests { [Fact] public void ListarOpciones() => Db.ListaOpcionesActivas("gen_sexos", () => new SexoBl().ListarOpciones<dynamic>()); }
    public class TareaStatusClienteBlTests { [Fact] public void ListarOpciones() => Db.ListaOpcionesActivas("gen_tareas_status_clientes", () => new TareaStatusClienteBl().ListarOpciones<dynamic>()); }
    public class TipoBancoProductoBlTests { [Fact] public void ConsultarLista() => Db.ListaOpcionesActivas("gen_tipos_bancos_productos", () => new TipoBancoProductoBl().ConsultarLista<dynamic>()); }
    public class TipoImpuestoBlTests { [Fact] public void ListarOpciones() => Db.ListaOpcionesActivas("gen_tipos_impuestos", () => new TipoImpuestoBl().ListarOpciones<dynamic>()); }
    public class TipoNovedadBlTests { [Fact] public void ListarOpciones() => Db.ListaOpcionesActivas("gen_tipos_novedades", () => new TipoNovedadBl().ListarOpciones<dynamic>()); }
    public class TipoPresupuestoBlTests { [Fact] public void ListarOpciones() => Db.ListaOpcionesActivas("gen_presupuestos_tipos", () => new TipoPresupuestoBl().ListarOpciones<dynamic>()); }
    public class TipoRegimenBlTests { [Fact] public void ListarOpciones() => Db.ListaOpcionesActivas("gen_tipos_regimen", () => new TipoRegimenBl().ListarOpciones<dynamic>()); }

    public class TipoDocumentoBlTests
    {
        /// <summary>
        /// The TipoDocumentoBl class is named after documents, but it has two tests on different
        /// tables: the options come from par_tipos_documento, and Estado reads
        /// gen_estados_ordenes_trabajo.
        /// </summary>
        [Fact] public void ListarOpciones() => Db.ListaOpcionesActivas("par_tipos_documento", () => new TipoDocumentoBl().ListarOpciones<dynamic>());

        [Fact]
        public void EstadoMarcaSoloLaSigla()
        {
            // Estado takes a Sigla and returns the work-order states as options with a Selected
            // column. Two states with different unique Siglas are inserted, so only the one
            // matching the argument may read 1.
            var sigla = Db.Unico("S");
            long marcado = Db.Insertar("gen_estados_ordenes_trabajo", new { Nombre = "Marcado", Sigla = sigla });
            long otro = Db.Insertar("gen_estados_ordenes_trabajo", new { Nombre = "Otro", Sigla = Db.Unico("S") });
            var filas = Db.Filas(new TipoDocumentoBl().Estado<dynamic>(sigla).Result);
            // Convert is used so the check holds whatever numeric type the driver returns for
            // Value and Selected.
            Assert.Equal(1, Convert.ToInt32(filas.Single(f => Convert.ToInt64(f["Value"]) == marcado)["Selected"]));
            Assert.Equal(0, Convert.ToInt32(filas.Single(f => Convert.ToInt64(f["Value"]) == otro)["Selected"]));
        }
    }

    public class OrdenTrabajoRazonesBlTests
    {
        [Fact]
        public void ListarOpcionesPorTipoSoloDelTipo()
        {
            var nombre = Db.Unico("Razon");
            // Both reasons share the unique base name and differ only in Tipo (7 and 8). A row of
            // the wrong Tipo in the result would therefore show up as nombre + "otro".
            Db.Insertar("gen_ordenes_trabajo_razones", new { Nombre = nombre, Tipo = 7 });
            Db.Insertar("gen_ordenes_trabajo_razones", new { Nombre = nombre + "otro", Tipo = 8 });
            var ts = new OrdenTrabajoRazonesBl().ListarOpcionesPorTipo<dynamic>(7);
            Assert.Equal(TransactionState.Ok, ts.State);
            // f["text"] looks the key up exactly as written, while ListaOpcionesActivas matches
            // "Text" in any case.
            var textos = Db.Filas(ts.Result).Select(f => (string)f["text"]).ToList();
            Assert.Contains(nombre, textos);
            Assert.DoesNotContain(nombre + "otro", textos);
        }
    }

    public class FacturaPagoClienteTipoBlTests
    {
        [Fact] public void ListarOpciones() => Db.ListaOpcionesActivas("gen_facturas_pagos_clientes_tipos", () => new FacturaPagoClienteTipoBl().ListarOpciones<dynamic>());

        [Fact]
        public void ConsultarSigla()
        {
            // Sigla "AB" is not made unique. The lookup goes by the new row's id, so other rows
            // with the same Sigla do not affect it.
            long id = Db.Insertar("gen_facturas_pagos_clientes_tipos", new { Nombre = "Abono", Sigla = "AB" });
            Assert.Equal("AB", FacturaPagoClienteTipoBl.ConsultarSigla(id));
        }
    }

    public class FacturaEstadoBlTests
    {
        [Fact]
        public void ConsultarFacturaEstadoIdPorSigla()
        {
            var sigla = Db.Unico("FE");
            long id = Db.Insertar("gen_facturas_estados", new { Sigla = sigla });
            Assert.Equal(id, FacturaEstadoBl.ConsultarFacturaEstadoId(sigla));
            // A Sigla that no row has must give 0, not null and not an exception.
            Assert.Equal(0, FacturaEstadoBl.ConsultarFacturaEstadoId(Db.Unico("NO")));
        }
    }

    public class FacturaClienteEstadoBlTests
    {
        [Fact]
        public void ConsultarFacturaClienteEstadoIdPorSigla()
        {
            var sigla = Db.Unico("FC");
            long id = Db.Insertar("gen_facturas_clientes_estados", new { Sigla = sigla });
            // Only a found Sigla is checked here; the unknown case is covered for
            // gen_facturas_estados above.
            Assert.Equal(id, FacturaClienteEstadoBl.ConsultarFacturaClienteEstadoId(sigla));
        }
    }
}
