/*
 * Runs one xUnit class per parameter catalogue business class, and most tests hand the catalogue's
 * Bl object, its table name and any extra model fields to the shared helpers Catalogo.Ciclo,
 * Catalogo.OpcionesPorPadre, Catalogo.Existe and Db.ListaOpcionesActivas. Ciclo is given a Bl
 * built on Db.Sesion(), while the option and name checks build a fresh Bl with no session. Where a
 * row needs a parent, such as a department for a city or a category for an activity type, the
 * parent row is inserted first under a unique name and its id goes into the extra fields.
 * Countries add a paging and ordering check, and payment types add a check that an edit cannot
 * take another row's name.
 */
using BL.Parametrizacion;

namespace BL.Tests.Parametrizacion
{
    // Each catalogue: created (a second row of the same name refused), found by a search, read back and
    // renamed; its options hold its active rows.
    public class ARLBlTests
    {
        /// <summary>
        /// The anonymous object carries the fields the model needs besides the name; here it points
        /// the new row at country id 1.
        /// </summary>
        [Fact] public void Ciclo() => Catalogo.Ciclo(new ARLBl(Db.Sesion()), "par_riesgos_profesionales", new { PaisId = 1L });
        /// <summary>
        /// OpcionesPorPadre gets the table, the column the rows are filtered on (ParPaisId) and a
        /// call that lists the options for a given parent id.
        /// </summary>
        [Fact] public void ListarOpcionesPorPais() => Catalogo.OpcionesPorPadre("par_riesgos_profesionales", "ParPaisId", id => new ARLBl().ListarOpcionesPorPais<dynamic>(id));
    }

    public class CajaCompensacionBlTests
    {
        [Fact] public void Ciclo() => Catalogo.Ciclo(new CajaCompensacionBl(Db.Sesion()), "par_cajas_compensacion", new { PaisId = 1L });
        [Fact] public void ListarOpcionesPorPais() => Catalogo.OpcionesPorPadre("par_cajas_compensacion", "ParPaisId", id => new CajaCompensacionBl().ListarOpcionesPorPais<dynamic>(id));
    }

    public class CiudadBlTests
    {
        /// <summary>
        /// The department is inserted inside the argument, with a unique name under country 1, so
        /// each run makes its own parent and the city is created under it.
        /// </summary>
        [Fact] public void Ciclo() => Catalogo.Ciclo(new CiudadBl(Db.Sesion()), "par_ciudades", new { DepartamentoId = Db.Insertar("par_deptos", new { Nombre = Db.Unico("Depto"), ParPaisId = 1 }) });
        /// <summary>
        /// Cities are grouped by ParDeptoId, so the parent here is a department rather than a
        /// country.
        /// </summary>
        [Fact] public void ListarOpcionesPorDepartamento() => Catalogo.OpcionesPorPadre("par_ciudades", "ParDeptoId", id => new CiudadBl().ListarOpcionesPorDepartamento<dynamic>(id));
    }

    public class DepartamentoBlTests
    {
        [Fact] public void Ciclo() => Catalogo.Ciclo(new DepartamentoBl(Db.Sesion()), "par_deptos", new { PaisId = 1L });
        [Fact] public void ListarOpcionesPorPais() => Catalogo.OpcionesPorPadre("par_deptos", "ParPaisId", id => new DepartamentoBl().ListarOpcionesPorPais<dynamic>(id));
        /// <summary>
        /// This ListarOpciones takes no parent id, so it is compared with the active rows of the
        /// whole table rather than with one country's rows.
        /// </summary>
        [Fact] public void ListarOpciones() => Db.ListaOpcionesActivas("par_deptos", () => new DepartamentoBl().ListarOpciones<dynamic>());
    }

    public class EntidadCesantiaBlTests
    {
        [Fact] public void Ciclo() => Catalogo.Ciclo(new EntidadCesantiaBl(Db.Sesion()), "par_entidades_cesantias", new { PaisId = 1L });
        [Fact] public void ListarOpcionesPorPais() => Catalogo.OpcionesPorPadre("par_entidades_cesantias", "ParPaisId", id => new EntidadCesantiaBl().ListarOpcionesPorPais<dynamic>(id));
    }

    public class EntidadPensionBlTests
    {
        /// <summary>
        /// This model takes the country as ParPaisId, not PaisId as the ARL and compensation fund
        /// tests pass it.
        /// </summary>
        [Fact] public void Ciclo() => Catalogo.Ciclo(new EntidadPensionBl(Db.Sesion()), "par_entidades_pension", new { ParPaisId = 1L });
        [Fact] public void ListarOpcionesPorPais() => Catalogo.OpcionesPorPadre("par_entidades_pension", "ParPaisId", id => new EntidadPensionBl().ListarOpcionesPorPais<dynamic>(id));
    }

    public class EntidadSaludBlTests
    {
        [Fact] public void Ciclo() => Catalogo.Ciclo(new EntidadSaludBl(Db.Sesion()), "par_entidades_salud", new { ParPaisId = 1L });
        /// <summary>
        /// EntidadSaludBl.ListarOpciones takes a country id, so it goes through the per-parent
        /// helper even though its name has no country in it.
        /// </summary>
        [Fact] public void ListarOpciones() => Catalogo.OpcionesPorPadre("par_entidades_salud", "ParPaisId", id => new EntidadSaludBl().ListarOpciones<dynamic>(id));
    }

    public class PaisBlTests
    {
        /// <summary>
        /// Countries have no parent row; their extra fields are the currency name and its symbol.
        /// </summary>
        [Fact] public void Ciclo() => Catalogo.Ciclo(new PaisBl(Db.Sesion()), "par_paises", new { Moneda = "Peso", SimboloMonetario = "$" });
        [Fact] public void ListarOpciones() => Db.ListaOpcionesActivas("par_paises", () => new PaisBl().ListarOpciones<dynamic>());

        // A page holds the rows of the search in the order asked for, and the count is the whole search's.
        [Fact]
        public void ListarUnaPaginaOrdenada()
        {
            // The unique prefix sets these three rows apart from the rest of par_paises, so the
            // search below matches exactly them.
            var prefijo = Db.Unico("Orden");
            // They are inserted out of order (b, c, a), so the page depends on the requested sort
            // and not on insertion order.
            foreach (var n in new[] { "b", "c", "a" }) Db.Insertar("par_paises", new { Nombre = prefijo + n });
            var request = Catalogo.Buscar(prefijo);
            // Columns are declared so that the order entry can point to one by index: column 1 is
            // Nombre.
            request.columns = new[] { new PPE.Utils.RequestDT.ColumnDT { data = "Id" }, new PPE.Utils.RequestDT.ColumnDT { data = "Nombre" } };
            // Sorting Nombre descending gives prefix+c, prefix+b, prefix+a.
            request.order = new[] { new PPE.Utils.RequestDT.OrderDT { column = 1, dir = "desc" } };
            // start 1 with length 1 skips the first sorted row (c) and takes one row, leaving
            // prefix+b.
            request.start = 1;
            request.length = 1;
            var ts = new PaisBl().Listar<dynamic>(request);
            // RecordsTotal counts all three rows the search matched, not just the one row on the
            // page.
            Assert.Equal(3, ts.RecordsTotal);
            Assert.Equal(prefijo + "b", (string)Db.Filas(ts.Result).Single()["Nombre"]);
        }
    }

    public class ProveedorServicioBlTests
    {
        /// <summary>
        /// Provider lookup takes its id as a string, so the cycle gets a lambda that converts the
        /// id; the row needs no extra fields.
        /// </summary>
        [Fact] public void Ciclo() { var bl = new ProveedorServicioBl(Db.Sesion()); Catalogo.Ciclo(bl, "par_proveedores_servicios", consultar: id => bl.Consultar<dynamic>(id.ToString())); }
        [Fact] public void ListarOpciones() => Db.ListaOpcionesActivas("par_proveedores_servicios", () => new ProveedorServicioBl().ListarOpciones<dynamic>());
    }

    public class TipoActividadBlTests
    {
        [Fact] public void Ciclo() => Catalogo.Ciclo(new TipoActividadBl(Db.Sesion()), "par_tipos_actividades", new { CategoriaId = Db.Insertar("gen_categorias_actividades", new { Nombre = Db.Unico("Categoria") }) });
        [Fact] public void ListarOpcionesPorCategoria() => Catalogo.OpcionesPorPadre("par_tipos_actividades", "GenCategoriaActividadId", id => new TipoActividadBl().ListarOpcionesPorCategoria<dynamic>(id));
        [Fact] public void ListarOpciones() => Db.ListaOpcionesActivas("par_tipos_actividades", () => new TipoActividadBl().ListarOpciones<dynamic>());
    }

    public class TipoContratoBlTests
    {
        [Fact] public void Ciclo() => Catalogo.Ciclo(new TipoContratoBl(Db.Sesion()), "ges_tipos_contratos", new { PaisId = 1L });
        [Fact] public void ListarOpcionesPorPais() => Catalogo.OpcionesPorPadre("ges_tipos_contratos", "ParPaisId", id => new TipoContratoBl().ListarOpcionesPorPais<dynamic>(id));
        /// <summary>
        /// TipoContratoBl.ListarOpciones also takes a country id, so it is checked per parent in
        /// the same way as ListarOpcionesPorPais.
        /// </summary>
        [Fact] public void ListarOpciones() => Catalogo.OpcionesPorPadre("ges_tipos_contratos", "ParPaisId", id => new TipoContratoBl().ListarOpciones<dynamic>(id));
    }

    public class TipoDocumentoLegalBlTests
    {
        [Fact] public void Ciclo() => Catalogo.Ciclo(new TipoDocumentoLegalBl(Db.Sesion()), "par_tipos_doc_legales", new { ParPaisId = 1L });
        /// <summary>
        /// Ciclo writes to par_tipos_doc_legales, but the options for country 1 are compared with
        /// the active rows of par_tipos_doc_legales_prvd.
        /// </summary>
        [Fact] public void ListarOpcionesPorPais() => Db.ListaOpcionesActivas("par_tipos_doc_legales_prvd", () => new TipoDocumentoLegalBl().ListarOpcionesPorPais<dynamic>(1));
    }

    public class TipoDocumentoLegalClienteBlTests
    {
        /// <summary>
        /// Each catalogue that is given duplicado: false in this file also has a name-existence
        /// test of its own.
        /// </summary>
        [Fact] public void Ciclo() => Catalogo.Ciclo(new TipoDocumentoLegalClienteBl(Db.Sesion()), "par_clientes_documentos_tipos", duplicado: false);
        [Fact] public void ListarOpcionesPorPais() => Db.ListaOpcionesActivas("par_clientes_documentos_tipos", () => new TipoDocumentoLegalClienteBl().ListarOpcionesPorPais<dynamic>(1));
        /// <summary>
        /// Catalogo.Existe gets the table and a call that answers whether a name is already taken.
        /// </summary>
        [Fact] public void ExisteNombreTipoDocumento() => Catalogo.Existe("par_clientes_documentos_tipos", n => new TipoDocumentoLegalClienteBl().ExisteNombreTipoDocumento(n));
    }

    public class TipoDocumentoLegalEmpleadoBlTests
    {
        [Fact] public void Ciclo() => Catalogo.Ciclo(new TipoDocumentoLegalEmpleadoBl(Db.Sesion()), "par_empleados_documentos_tipos", duplicado: false);
        [Fact] public void ListarOpciones() => Db.ListaOpcionesActivas("par_empleados_documentos_tipos", () => new TipoDocumentoLegalEmpleadoBl().ListarOpciones<dynamic>());
        [Fact] public void ExisteNombreTipoDocumento() => Catalogo.Existe("par_empleados_documentos_tipos", n => new TipoDocumentoLegalEmpleadoBl().ExisteNombreTipoDocumento(n));
    }

    public class TipoDocumentoLegalEmpresaBlTests
    {
        [Fact] public void Ciclo() => Catalogo.Ciclo(new TipoDocumentoLegalEmpresaBl(Db.Sesion()), "par_empresas_documentos_tipos", duplicado: false);
        [Fact] public void ListarOpcionesPorPais() => Db.ListaOpcionesActivas("par_empresas_documentos_tipos", () => new TipoDocumentoLegalEmpresaBl().ListarOpcionesPorPais<dynamic>(1));
        [Fact] public void ExisteNombreTipoDocumento() => Catalogo.Existe("par_empresas_documentos_tipos", n => new TipoDocumentoLegalEmpresaBl().ExisteNombreTipoDocumento(n));
    }

    /// <summary>
    /// No extra fields and no duplicado argument are given, so the helper's defaults apply.
    /// </summary>
    public class TipoDocumentoLegalProveedorBlTests { [Fact] public void Ciclo() => Catalogo.Ciclo(new TipoDocumentoLegalProveedorBl(Db.Sesion()), "par_tipos_doc_legales_prvd"); }
    public class TipoDocumentosBlTests
    {
        [Fact] public void Ciclo() => Catalogo.Ciclo(new TipoDocumentosBl(Db.Sesion()), "par_tipos_documento", duplicado: false);
        [Fact] public void ExisteNombreTipoDocumento() => Catalogo.Existe("par_tipos_documento", n => new TipoDocumentosBl().ExisteNombreTipoDocumento(n));
    }

    public class TipoNovedadEmpleadoBlTests { [Fact] public void Ciclo() => Catalogo.Ciclo(new TipoNovedadEmpleadoBl(Db.Sesion()), "par_tipos_nvd_empleado"); }

    public class TipoPagoBlTests
    {
        /// <summary>
        /// This Bl reports a successful step as Satisfactorio, so that state is passed as exito for
        /// the cycle to expect.
        /// </summary>
        [Fact] public void Ciclo() => Catalogo.Ciclo(new TipoPagoBl(Db.Sesion()), "par_tipos_pagos", duplicado: false, exito: PPE.Utils.TransactionState.Satisfactorio);
        [Fact] public void ExisteNombreTipoPago() => Catalogo.Existe("par_tipos_pagos", n => new TipoPagoBl().ExisteNombreTipoPago(n));

        [Fact]
        public void EditarNoTomaElNombreDeOtroActivo()
        {
            // Two unique names in the same table, both inserted as active rows.
            string uno = Db.Unico("Cat"), dos = Db.Unico("Cat");
            long id = Db.Insertar("par_tipos_pagos", new { Nombre = uno });
            Db.Insertar("par_tipos_pagos", new { Nombre = dos });
            // Tries to rename the first row to the name the second active row already holds.
            new TipoPagoBl(Db.Sesion()).Editar(Db.Modelo(new { Id = id, Nombre = dos, Estado = 1 }));
            // Only the stored name is checked, not the returned state: the first row must still be
            // called uno.
            Assert.Equal(uno, Db.Valor<string>("SELECT Nombre FROM par_tipos_pagos WHERE Id = @id", new { id }));
        }
    }

    public class TipoPreguntaBriefBlTests
    {
        [Fact] public void Ciclo() => Catalogo.Ciclo(new TipoPreguntaBriefBl(Db.Sesion()), "par_tipos_preguntas_briefs", duplicado: false);
        [Fact] public void ExisteNombreTipoPreguntaBrief() => Catalogo.Existe("par_tipos_preguntas_briefs", n => new TipoPreguntaBriefBl().ExisteNombreTipoPreguntaBrief(n));
    }

    public class TipoProductoBancoBlTests { [Fact] public void Ciclo() => Catalogo.Ciclo(new TipoProductoBancoBl(Db.Sesion()), "par_tipos_prd_banco"); }
    public class TipoReservaBlTests { [Fact] public void Ciclo() => Catalogo.Ciclo(new TipoReservaBl(Db.Sesion()), "par_tipos_reserva"); }
    public class TipoCreditoBlTests { [Fact] public void Ciclo() => Catalogo.Ciclo(new TipoCreditoBl(Db.Sesion()), "par_tipos_credito"); }
    public class TipoAnticipoBlTests
    {
        [Fact] public void Ciclo() => Catalogo.Ciclo(new TipoAnticipoBl(Db.Sesion()), "par_tipos_anticipos", duplicado: false);
        [Fact] public void ExisteNombreTipoAnticipo() => Catalogo.Existe("par_tipos_anticipos", n => new TipoAnticipoBl().ExisteNombreTipoAnticipo(n));
    }


    public class TipoRangoCantidadBlTests
    {
        [Fact] public void Ciclo() => Catalogo.Ciclo(new TipoRangoCantidadBl(Db.Sesion()), "par_tipos_rangos_cantidades", duplicado: false);
        [Fact] public void ExisteNombreTipoRangoCantidades() => Catalogo.Existe("par_tipos_rangos_cantidades", n => new TipoRangoCantidadBl().ExisteNombreTipoRangoCantidades(n));
        [Fact] public void ListarOpciones() => Db.ListaOpcionesActivas("par_tipos_rangos_cantidades", () => new TipoRangoCantidadBl().ListarOpciones<dynamic>());
    }

    public class TipoRegimenBlTests
    {
        [Fact] public void Ciclo() => Catalogo.Ciclo(new TipoRegimenBl(Db.Sesion()), "par_tipos_regimen");
        /// <summary>
        /// Ciclo writes to par_tipos_regimen, but the options are compared with the active rows of
        /// gen_tipos_regimen.
        /// </summary>
        [Fact] public void ListarOpciones() => Db.ListaOpcionesActivas("gen_tipos_regimen", () => new TipoRegimenBl().ListarOpciones<dynamic>());
    }
}
