/*
 * Seeds a full production chain for report tests, one company deep, with names made unique by
 * Db.Unico. The constructor inserts rows straight into the tables in dependency order: catalogs
 * and company first, then client, work order, budget and version, orders, invoices, advances,
 * activity, employee and general budget. The ids that tests query by are kept in readonly fields.
 * Hoy and Manana are static and formatted as yyyy-MM-dd.
 */
namespace BL.Tests.Reportes
{
    /// <summary>
    /// One company's whole chain, made today with unique names: a client with a product and a negotiation,
    /// a work order with a finishing task and its art pieces, a billed budget with its version, items and
    /// taxes, purchase orders in states 1, 3, 4 and 5 with a supplier invoice, a client invoice, a disbursed
    /// advance with its legalization, a man-hours activity, an employee and a general budget.
    /// </summary>
    public class Produccion
    {
        public readonly string Empresa = Db.Unico("Empresa"), Cliente = Db.Unico("Cliente"), Codigo = Db.Unico("OT"), Referencia = Db.Unico("Ppto"),
            Proveedor = Db.Unico("Proveedor"), Factura = Db.Unico("F"), Concepto = Db.Unico("Concepto"), Empleado = Db.Unico("Empleado");
        public readonly long EmpresaId, ClienteId, ProductoId, OtId, PresupuestoId, VersionId, UsuarioId, PresupuestoGeneralId;
        /// <summary>
        /// Being static readonly, these are fixed once for the type, not per fixture.
        /// </summary>
        public static readonly string Hoy = DateTime.Now.ToString("yyyy-MM-dd"), Manana = DateTime.Now.AddDays(1).ToString("yyyy-MM-dd");

        /// <summary>
        /// Each person gets a fresh unique document.
        /// </summary>
        static long Persona(string nombre) =>
            Db.Insertar("ges_personas", new { Documento = Db.Unico("D"), PrimerNombre = nombre, PrimerApellido = "Apellido", NombreCompleto = nombre + " Apellido" });

        /// <summary>
        /// Every user comes with its own new person.
        /// </summary>
        static long Usuario(string nombre) => Db.Insertar("ges_usuarios", new { UserName = Db.Unico("u"), GesPersonaId = Persona(nombre) });

        public Produccion()
        {
            long ciudad = Db.Insertar("par_ciudades", new { Nombre = "Ciudad" });
            EmpresaId = Db.Insertar("ges_empresas", new { NombreComercial = Empresa, ParCiudadId = ciudad, ParCajaCompensacionId = Db.Insertar("par_cajas_compensacion", new { Nombre = "Caja" }) });
            long unidad = Db.Insertar("ges_unidades_negocio", new { Nombre = "Unidad", GesEmpresaId = EmpresaId });
            ClienteId = Db.Insertar("ges_clientes", new { NombreComercial = Cliente, NombreLegal = Cliente, ParCiudadId = ciudad });
            Db.Insertar("ges_empresas_clientes", new { GesEmpresaId = EmpresaId, GesClienteId = ClienteId });
            ProductoId = Db.Insertar("ges_clientes_productos", new { GesClienteId = ClienteId, Nombre = "Producto" });
            long negociacion = Db.Insertar("ges_empresas_clientes_negociaciones", new { GesEmpresaId = EmpresaId, GesClienteId = ClienteId, GenTipoComisionId = 1 });
            long centro = Db.Insertar("ges_empresas_centros_costo", new { GesEmpresaId = EmpresaId, Nombre = "Centro" });
            long clasificacion = Db.Insertar("gen_presupuestos_clasificaciones", new { Nombre = "Clasificación" });

            long director = Usuario("Director"), ejecutivo = Usuario("Ejecutivo");
            UsuarioId = Usuario("Creador");
            // The director is registered as a director of itself.
            Db.Insertar("ges_usuarios_directores", new { GesUsuarioDirectorId = director, GesUsuarioId = director });
            // The order is in state 1 and names distinct director, executive and creator users.
            OtId = Db.Insertar("tra_ordenes_trabajo", new
            {
                Codigo, Referencia = Codigo, GesEmpresaId = EmpresaId, GesClienteId = ClienteId, GesClienteProductoId = ProductoId, GesUnidadNegocioId = unidad,
                GenEstadoOrdenTrabajoId = 1, GesUsuarioDirectorId = director, GesUsuarioEjecutivoId = ejecutivo, GesUsuarioId = UsuarioId
            });
            long depto = Db.Insertar("ges_deptos_trafico", new { Nombre = "Creativo" });
            long tipoTarea = Db.Insertar("par_tipos_tareas", new { Nombre = "FINALIZACIÓN" });
            long tarea = Db.Insertar("tra_tareas", new { TraOrdenTrabajoId = OtId, Numero = "1", Titulo = "Arte", GesDeptoTraficoId = depto, GesUsuarioId = UsuarioId, GenTareaEstadoId = 1, ParTipoTareaId = tipoTarea, FechaHora = DateTime.Now, FechaEntrega = DateTime.Now });
            Db.Insertar("tra_tareas_usuarios", new { TraTareaId = tarea, GesUsuarioId = UsuarioId, GenTareaTipoAsignacionId = 1 });
            long pieza = Db.Insertar("ges_piezas_artes", new { Nombre = "Afiche", Costo = 10 });
            // Three pieces at a cost of 10 are attached to the task.
            Db.Insertar("tra_tareas_piezas_arte", new { TraTareaId = tarea, GesPiezaArteId = pieza, Cantidad = 3 });

            long proveedor = Db.Insertar("ges_proveedores", new { NombreComercial = Proveedor, ParCiudadId = ciudad });
            Db.Insertar("ges_empresas_proveedores", new { GesEmpresaId = EmpresaId, GesProveedorId = proveedor });
            // The budget and its version both carry state 8. The version is inserted after the
            // budget because it needs the budget's id. The budget is then pointed back at the
            // version.
            PresupuestoId = Db.Insertar("pro_presupuestos", new
            {
                Referencia, GesEmpresaId = EmpresaId, GesClienteId = ClienteId, TraOrdenTrabajoId = OtId, GenPresupuestoTipoId = 2, GenPresupuestoClasificacionId = clasificacion,
                GesEmpresaCentroCostoId = centro, GenEstadoPresupuestoId = 8, GesEmpresaClienteNegociacionId = negociacion, FechaHoraCreacion = DateTime.Now, GesUsuarioId = UsuarioId
            });
            VersionId = Db.Insertar("pro_presupuestos_versiones", new { ProPresupuestoId = PresupuestoId, GenEstadoPresupuestoId = 8, TotalCostoExterno = 1000 });
            DAL.ADB.Update("UPDATE pro_presupuestos SET ProPresupuestoVersionId = @VersionId WHERE Id = @PresupuestoId", new { VersionId, PresupuestoId });
            // One item for the supplier: 2 × 1 × 100 external.
            Db.Insertar("pro_presupuestos_items", new { ProPresupuestoId = PresupuestoId, ProPresupuestoVersionId = VersionId, GesProveedorId = proveedor, Nombre = "Impresión", Cantidad = 2, Dias = 1, ValorUnitarioExterno = 100, Orden = 1 });
            Db.Insertar("pro_presupuestos_items_historico", new { ProPresupuestoId = PresupuestoId, ProPresupuestoVersionId = VersionId, GesProveedorId = proveedor, Nombre = "Impresión" });
            long impuesto = Db.Insertar("par_impuestos", new { Nombre = "IVA", Porcentaje = 19, ParPaisId = 1, GenTipoImpuestoId = 2 });
            Db.Insertar("pro_presupuestos_impuestos", new { ProPresupuestoId = PresupuestoId, ParImpuestoId = impuesto });

            // Four purchase orders of 500 each; only the one in state 4 gets a supplier invoice.
            foreach (var estado in new[] { 1, 3, 4, 5 })
            {
                long orden = Db.Insertar("pro_presupuestos_ordenes_compras", new { ProPresupuestoId = PresupuestoId, GesProveedorId = proveedor, GenPresupuestoOrdenCompraEstadoId = estado, Total = 500 });
                if (estado == 4)
                    Db.Insertar("pro_facturas", new { ProPresupuestoOrdenCompraId = orden, GenFacturaTipoDocumento = 1, NumeroDocumento = Factura, FechaHora = DateTime.Now, FechaDocumento = DateTime.Now, ValorTotalDocumento = 500 });
            }
            // The client invoice reuses the Factura number; 1190 is the version's 1000 plus 19 %.
            Db.Insertar("pro_facturas_clientes", new
            {
                ProPresupuestoId = PresupuestoId, ProPresupuestoVersionId = VersionId, GesClienteId = ClienteId, GesEmpresaId = EmpresaId, TraOrdenTrabajoId = OtId,
                GenFacturaClienteEstadoId = 1, NumeroFactura = Factura, FechaFactura = DateTime.Now, FechaHora = DateTime.Now, ValorTotalFactura = 1190
            });
            // The advance and its legalization are both in state 5, joined by a line of 100 under
            // the unique Concepto.
            long anticipo = Db.Insertar("pro_presupuestos_anticipos", new { ProPresupuestoId = PresupuestoId, GesUsuarioId = UsuarioId, GenAnticipoEstadoId = 5, FechaCreacion = DateTime.Now, Observacion = Concepto });
            long legalizacion = Db.Insertar("pro_presupuestos_legalizaciones", new { ProPresupuestoAnticipoId = anticipo, GenLegalizacionEstadoId = 5, FechaHora = DateTime.Now });
            Db.Insertar("pro_presupuestos_anticipos_legalizaciones", new { ProPresupuestoAnticipoId = anticipo, ProLegalizacionId = legalizacion, Concepto, Valor = 100 });

            long categoria = Db.Insertar("gen_categorias_actividades", new { Nombre = "Categoría" });
            long tipoActividad = Db.Insertar("par_tipos_actividades", new { Nombre = "Diseño" });
            // A one-hour activity, 08:00 to 09:00 today, on this company, client and work order.
            Db.Insertar("hoh_actividad", new { GenCategoriaActividadId = categoria, ParTipoActividadId = tipoActividad, GesUsuarioId = UsuarioId, GesEmpresaId = EmpresaId, GesClienteId = ClienteId, TraOtId = OtId, Fecha = DateTime.Today, HoraInicial = "08:00", HoraFinal = "09:00" });

            long personaEmpleado = Persona(Empleado);
            // The person's catalog references are set after insertion, with each catalog row
            // created inline.
            DAL.ADB.Update("UPDATE ges_personas SET GenTipoDocumentoId = @doc, GenSexoId = @sexo, GenRhId = @rh, GenEstadoCivilId = @civil WHERE Id = @personaEmpleado", new
            {
                doc = Db.Insertar("par_tipos_documento", new { Nombre = "CC" }), sexo = Db.Insertar("gen_sexos", new { Nombre = "F" }), rh = Db.Insertar("gen_rh", new { Nombre = "O+" }),
                civil = Db.Insertar("gen_estados_civiles", new { Nombre = "Soltera" }), personaEmpleado
            });
            Db.Insertar("ges_empleados", new
            {
                GesPersonaId = personaEmpleado, GesEmpresaId = EmpresaId, GesUnidadNegocioId = unidad, GesAreaId = Db.Insertar("ges_areas", new { Nombre = "Área" }),
                GesCargoId = Db.Insertar("ges_cargos", new { Nombre = "Cargo" }), ParRiesgoProfesionalId = Db.Insertar("par_riesgos_profesionales", new { Nombre = "ARL" }),
                ParEntidadSaludId = Db.Insertar("par_entidades_salud", new { Nombre = "EPS" }), ParEntidadPensionId = Db.Insertar("par_entidades_pension", new { Nombre = "AFP" }),
                ParEntidadCesantiaId = Db.Insertar("par_entidades_cesantias", new { Nombre = "Cesantías" }), ParCajaCompId = Db.Insertar("par_cajas_compensacion", new { Nombre = "Caja" }),
                GesTiposContratoId = Db.Insertar("ges_tipos_contratos", new { Nombre = "Fijo" })
            });

            // The general budget is for year 2031, with one item "Ventas" under the group
            // "Ingresos".
            PresupuestoGeneralId = Db.Insertar("ges_presupuestos_generales", new { EmpresaId, Anio = 2031 });
            long grupo = Db.Insertar("ges_presupuestos_generales_tarifario", new { Nombre = "Ingresos" });
            long item = Db.Insertar("ges_presupuestos_generales_tarifario", new { Nombre = "Ventas", GesPresupuestoGeneralGrupoId = grupo });
            // Month 1 holds 100, the item's percentage is 10, and its tariff detail is 100.
            Db.Insertar("ges_presupuestos_generales_detalle", new { GesPresupuestoGeneralId = PresupuestoGeneralId, GesPresupuestoGeneralItemId = item, Mes = 1, Valor = 100 });
            Db.Insertar("ges_presupuestos_generales_porcentajes", new { GesPresupuestoGeneralId = PresupuestoGeneralId, GesPresupuestoGeneralItemId = item, Porcentaje = 10 });
            Db.Insertar("ges_presupuestos_generales_tarifario_detalle", new { GesPresupuestoGeneralId = PresupuestoGeneralId, GesPresupuestoGeneralItemId = item, ValorMes = 100 });
        }
    }
}
