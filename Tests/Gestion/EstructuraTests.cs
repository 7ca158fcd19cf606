/*
 * Integration tests for the company-structure side of the Gestion layer: business units, cost
 * centres, traffic departments, the employee directory, company legal documents and taxes, budget
 * links, art pieces and per-department traffic catalogues. Each test makes its own company with
 * Empresas.Nueva and inserts lookup rows with Db.Insertar. It then calls the Bl class under test
 * and checks the Transaction state, the returned rows or table values. Most classes here report
 * success as Ok, while EmpresaDirectorioBl reports Success. Duplicate-creation checks assert only
 * that the state is not the success state, so any failure state satisfies them.
 */
using BL.Gestion;
using BL.Tests.Parametrizacion;
using PPE.Utils;

namespace BL.Tests.Gestion
{
    public class UnidadDeNegocioBlTests
    {
        [Fact]
        public void CrearEditarPorEmpresa()
        {
            // The second company shows that names are unique per company: ExisteNombre finds
            // nothing for otra.
            long empresa = Empresas.Nueva(), otra = Empresas.Nueva();
            var nombre = Db.Unico("Unidad");
            var bl = new UnidadDeNegocioBl(Db.Sesion());
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { Nombre = nombre, EmpresaId = empresa, Estado = true }))).State);
            Assert.NotEqual(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { Nombre = nombre, EmpresaId = empresa, Estado = true }))).State);
            Assert.False(UnidadDeNegocioBl.ExisteNombre(nombre, otra));
            // Listing the company's units with an empty search returns just the one unit created.
            long id = Convert.ToInt64(Db.Filas(bl.Listar<dynamic>(empresa, Catalogo.Buscar(null)).Result).Single()["Id"]);
            Assert.Equal(nombre, (string)((dynamic)bl.Consultar<dynamic>(id).Result).Nombre);
            // Both edits pass true as the second argument. With Estado false, the state reads back
            // as Value 0 and the unit leaves the company's options.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Editar(Db.Modelo(new { Id = id, Nombre = nombre + "E", EmpresaId = empresa, Estado = false }), true)).State);
            Assert.Equal(0, Convert.ToInt32(((dynamic)bl.ConsultarEstadoUnidadNegocio<dynamic>(Db.Modelo(new { Id = id })).Result).Value));
            Assert.Empty(Db.Filas(bl.ListarOpcionesPorEmpresa<dynamic>(empresa).Result));
            // The result is not checked. The edit reactivates the unit, so the listing across both
            // companies finds exactly this one.
            bl.Editar(Db.Modelo(new { Id = id, Nombre = nombre + "E", EmpresaId = empresa, Estado = true }), true);
            Assert.Equal(nombre + "E", (string)Db.Filas(bl.ListarActivosPorEmpresas<dynamic>(Catalogo.Todo(), new List<long> { empresa, otra }).Result).Single()["Nombre"]);
        }
    }

    public class EmpresaCentroCostoBlTests
    {
        [Fact]
        public void CrearEditarPorEmpresa()
        {
            long empresa = Empresas.Nueva();
            var nombre = Db.Unico("Centro");
            var bl = new EmpresaCentroCostoBl(Db.Sesion());
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { Nombre = nombre, EmpresaId = empresa, Estado = true }))).State);
            Assert.NotEqual(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { Nombre = nombre, EmpresaId = empresa, Estado = true }))).State);
            // A search by the unique name within the company returns a single row.
            long id = Convert.ToInt64(Db.Filas(bl.Listar<dynamic>(empresa, Catalogo.Buscar(nombre)).Result).Single()["Id"]);
            Assert.Equal(empresa, Convert.ToInt64(((dynamic)bl.Consultar<dynamic>(id).Result).EmpresaId));
            Assert.Equal(id, Convert.ToInt64(Db.Filas(bl.ListarOpcionesPorEmpresa<dynamic>(empresa).Result).Single()["Value"]));
            // The unfiltered options also include this centre, beside the per-company options
            // above.
            Assert.Contains(id, Db.Filas(bl.ListarOpciones<dynamic>().Result).Select(f => Convert.ToInt64(f["Value"])));
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Editar(Db.Modelo(new { Id = id, Nombre = nombre, EmpresaId = empresa, Estado = false }), true)).State);
            // ConsultarCentroCosto takes both the centre Id and its EmpresaId, and reports Value 0
            // after deactivation.
            Assert.Equal(0, Convert.ToInt32(((dynamic)bl.ConsultarCentroCosto<dynamic>(Db.Modelo(new { Id = id, EmpresaId = empresa })).Result).Value));
            // Arguments go company first, then name. The name is no longer found once the centre
            // is inactive, so this check counts only active centres.
            Assert.False(EmpresaCentroCostoBl.ExisteNombre(empresa, nombre));
        }
    }

    public class DepartamentoTraficoBlTests
    {
        [Fact]
        public void CrearEditarYListarPorUsuario()
        {
            var nombre = Db.Unico("Depto");
            var bl = new DepartamentoTraficoBl();
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { Nombre = nombre }))).State);
            Assert.NotEqual(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { Nombre = nombre }))).State);
            long id = Convert.ToInt64(Db.Filas(bl.Listar<dynamic>(Catalogo.Buscar(nombre)).Result).Single()["Id"]);
            // Consultar takes the id as a string here, unlike the long ids used elsewhere.
            Assert.Equal(nombre, (string)((dynamic)bl.Consultar<dynamic>(id.ToString()).Result).Nombre);
            // Estado is an integer for this class. Value 1 keeps the department active, so it
            // appears in the options and the active list.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Editar(Db.Modelo(new { Id = id, Nombre = nombre + "E", Estado = 1 }))).State);
            Assert.True(DepartamentoTraficoBl.ExisteNombre(nombre + "E"));
            Assert.Contains(nombre + "E", Catalogo.Textos(bl.ListarOpciones<dynamic>()));
            Assert.Contains(id, Db.Filas(bl.ListarActivos<dynamic>(Catalogo.Todo()).Result).Select(f => Convert.ToInt64(f["Id"])));

            var usuario = new Usuario();
            // Linking the user to the department is a direct row insert, not a Bl call.
            Db.Insertar("ges_usuarios_deptos_trafico", new { GesUsuarioId = usuario.Id, GesDeptoTraficoId = id });
            Assert.Equal(id, Convert.ToInt64(Db.Filas(bl.ListarOpcionesPorUsuario<dynamic>(usuario.Id).Result).Single()["Value"]));
            // A department linked to the user is left out of the list filtered by NoDepartamento.
            Assert.DoesNotContain(id, Db.Filas(bl.ListarActivosFiltradoPorUsuarioNoDepartamento<dynamic>(usuario.Id, Catalogo.Todo()).Result).Select(f => Convert.ToInt64(f["Id"])));
            // No responsible row is inserted in this test, so the same department stays in the
            // NoResponsable list.
            Assert.Contains(id, Db.Filas(bl.ListarActivosFiltradoPorUsuarioNoResponsable<dynamic>(usuario.Id, Catalogo.Todo()).Result).Select(f => Convert.ToInt64(f["Id"])));
            var fila = Db.Filas(bl.ListarActivosPorUsuarioId<dynamic>(usuario.Id, Catalogo.Todo()).Result).Single(f => Convert.ToInt64(f["Id"]) == id);
            // Estado on the user's list row is 1, the value set by the edit.
            Assert.Equal(1, Convert.ToInt32(fila["Estado"]));
        }
    }

    public class EmpresaDirectorioBlTests
    {
        [Fact]
        public void EmpleadosDeLaEmpresa()
        {
            long empresa = Empresas.Nueva();
            long unidad = Db.Insertar("ges_unidades_negocio", new { Nombre = "Unidad", GesEmpresaId = empresa });
            var nombre = Db.Unico("Empleado");
            long persona = Db.Insertar("ges_personas", new { NombreCompleto = nombre });
            // The employee row needs a person, company, business unit, position and area, each
            // inserted first.
            Db.Insertar("ges_empleados", new { GesPersonaId = persona, GesEmpresaId = empresa, GesUnidadNegocioId = unidad, GesCargoId = Db.Insertar("ges_cargos", new { Nombre = "Cargo" }), GesAreaId = Db.Insertar("ges_areas", new { Nombre = "Área" }) });
            var request = Catalogo.Todo();
            // Dropping the first two characters shows that the search matches part of the name.
            request.search = new RequestDT.SearchDT { value = nombre.Substring(2) };
            // Extra filters go in adicional as text, so the company id is converted with ToString.
            request.adicional["filtroEmpresaId"] = empresa.ToString();
            var ts = new EmpresaDirectorioBl().Listar<dynamic>(request);
            Assert.Equal(TransactionState.Success, ts.State);
            Assert.Equal(nombre, (string)Db.Filas(ts.Result).Single()["Nombre"]);
            request.columns = new[] { new RequestDT.ColumnDT { data = "CorreoEmpresarial" } };
            request.order = new[] { new RequestDT.OrderDT { column = 0 } };
            // The directory is sorted by CorreoEmpresarial with no direction given and still
            // returns Success.
            Assert.Equal(TransactionState.Success, new EmpresaDirectorioBl().Listar<dynamic>(request).State);
            request.adicional["filtroEstadoId"] = "0";
            // With filtroEstadoId "0" as well, the employee is no longer listed.
            Assert.Empty(Db.Filas(new EmpresaDirectorioBl().Listar<dynamic>(request).Result));
        }
    }

    public class EmpresaDocumentoLegalBlTests
    {
        [Fact]
        public void GuardarConsultarYEditarConSuArchivo()
        {
            long empresa = Empresas.Nueva();
            long tipo = Db.Insertar("par_empresas_documentos_tipos", new { Nombre = "RUT" });
            var bl = new EmpresaDocumentoLegalBl();
            // This file model names the file under Nombre, where the client contract and document
            // models use FileName.
            var archivo = Db.Modelo(new { Nombre = "rut.pdf", Base64 = "cnV0" });
            // The first argument is 0 for creation, and the edit below passes the record id in
            // that place.
            Transaction ts = bl.CrearEmpresaDocumentoLegal(0, Db.Modelo(new { DocumentoModel = archivo, FechaVencimiento = "31/12/2031", NotificarCorreos = true, EmpresaId = empresa, DocLegalEmpresaId = tipo, Nombre = "RUT 2031" }));
            Assert.Equal(TransactionState.Ok, ts.State);
            var request = Catalogo.Buscar("2031");
            // filtroDocumentoLegal narrows the search to the document type inserted above.
            request.adicional["filtroDocumentoLegal"] = tipo.ToString();
            dynamic fila = Db.Filas(bl.ConsultarEmpresaDocumentoLegal<dynamic>(empresa, request).Result).Single();
            // The expiry date sent as 31/12/2031 is listed as 31-12-2031, still day-month-year but
            // with dashes.
            Assert.Equal("31-12-2031", (string)fila.FechaVencimiento);
            long id = Convert.ToInt64(fila.id), documentoId = Convert.ToInt64(fila.DocumentoId);
            Assert.Equal("cnV0", (string)((dynamic)bl.ConsultarDocumento<dynamic>(documentoId).Result).Base64);
            // ListarArchivos takes a list of document ids and returns a List<dynamic>, one entry
            // carrying Base64 per id.
            Assert.Equal("cnV0", (string)((List<dynamic>)bl.ListarArchivos<dynamic>(new List<long> { documentoId }).Result).Single().Base64);
            // The company's document options carry the document id, not the record id, as Value.
            Assert.Equal(documentoId, Convert.ToInt64(Db.Filas(bl.ListarOpciones<dynamic>(empresa).Result).Single().Single(c => c.Key.Equals("Value", StringComparison.OrdinalIgnoreCase)).Value));

            // Editing without a new file keeps the document; the date and name change.
            ts = bl.EditarEmpresaDocumentoLegal(id, Db.Modelo(new { Id = id, Documento = (string)null, DocumentoId = documentoId, FechaVencimiento = "30/06/2032", NotificarCorreos = true, EmpresaId = empresa, DocLegalEmpresaId = tipo, Nombre = "RUT 2032", Estado = 1 }));
            Assert.Equal(TransactionState.Ok, ts.State);
            dynamic detalle = bl.ConsultarDetalle<dynamic>(id).Result;
            // The name and date change, and DocumentoId stays the same, since Documento was null
            // and the old DocumentoId was sent.
            Assert.Equal(("RUT 2032", "30-06-2032", documentoId), ((string)detalle.Nombre, (string)detalle.FechaVencimiento, Convert.ToInt64(detalle.DocumentoId)));
        }
    }

    public class EmpresaImpuestoBlTests
    {
        [Fact]
        public void ImpuestosDeLaEmpresaConSusCorreos()
        {
            long empresa = Empresas.Nueva();
            var nombre = Db.Unico("ICA");
            // The tax is inserted with GenTipoImpuestoId 2.
            long impuesto = Db.Insertar("par_impuestos", new { Nombre = nombre, Porcentaje = 1, GenTipoImpuestoId = 2 });
            long periocidad = Db.Insertar("gen_impuestos_periocidad_pago", new { Nombre = "Mensual" });
            // Notification addresses are sent as option models with the address under Text.
            var correos = new List<dynamic> { Db.Modelo(new { Text = "c1@localhost" }), Db.Modelo(new { Text = "c2@localhost" }) };
            dynamic Modelo() => Db.Modelo(new { EmpresaId = empresa, ImpuestoId = impuesto, Valor = 0.7m, PeriocidadId = periocidad, FechaVencimiento = "31/12/2031", CorreosElectronicos = correos });
            var bl = new EmpresaImpuestoBl(Db.Sesion());
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear<dynamic>(empresa, Modelo())).State);
            // The same tax cannot be added twice to the same company.
            Assert.NotEqual(TransactionState.Ok, ((Transaction)bl.Crear<dynamic>(empresa, Modelo())).State);
            long id = Convert.ToInt64(Db.Filas(bl.Listar<dynamic>(empresa, Catalogo.Buscar(null)).Result).Single()["Id"]);
            Assert.Equal(0.7m, Convert.ToDecimal(((dynamic)bl.Consultar<dynamic>(id).Result).Valor));
            // Both addresses from creation are stored for the company-tax row.
            Assert.Equal(2, Db.Filas(bl.ListarOpcionesCorreosNotificacionPorEmpresaImpuestoId<dynamic>(id).Result).Count);
            // The options list the tax id from par_impuestos as Value, not the company-tax id.
            Assert.Equal(impuesto, Convert.ToInt64(Db.Filas(bl.ListarOpcionesPorEmpresa<dynamic>(empresa).Result).Single()["Value"]));
            dynamic impuestoEmpresa = Db.Filas(bl.ConsultarImpuestoPorEmpresa<dynamic>(empresa).Result).Single();
            Assert.Equal((nombre, 0.7m), ((string)impuestoEmpresa.Nombre, Convert.ToDecimal(impuestoEmpresa.Valor)));
            // ConsultarImpuestosPorEmpresa is enumerated directly, not read through a
            // Transaction's Result.
            Assert.Equal(0.7m, Convert.ToDecimal(((dynamic)bl.ConsultarImpuestosPorEmpresa<dynamic>(empresa).Single()).Valor));

            // Editing replaces the notification addresses.
            dynamic cambio = Modelo();
            cambio.Id = id;
            cambio.Estado = true;
            cambio.CorreosElectronicos = new List<dynamic> { Db.Modelo(new { Text = "c3@localhost" }) };
            // The second argument to Editar is null here. The single new address replaces both
            // earlier ones.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Editar<dynamic>(cambio, null)).State);
            Assert.Equal("c3@localhost", Catalogo.Textos(bl.ListarOpcionesCorreosNotificacionPorEmpresaImpuestoId<dynamic>(id)).Single());
            Assert.Equal(TransactionState.Ok, bl.Eliminar<dynamic>(id).State);
            Assert.Equal(0, Convert.ToInt32(((dynamic)bl.ConsultarEstadoEmpresaImpuesto<dynamic>(Db.Modelo(new { Id = id })).Result).Value));
            // After Eliminar the row remains with state 0, and the tax no longer counts as present
            // for the company.
            Assert.False(EmpresaImpuestoBl.ExisteNombreEmpresaImpuesto(impuesto, empresa));

            // A registration made without notification addresses can be edited.
            long otro = Db.Insertar("par_impuestos", new { Nombre = Db.Unico("ICA"), Porcentaje = 1, GenTipoImpuestoId = 2 });
            dynamic sinCorreos = Modelo();
            sinCorreos.ImpuestoId = otro;
            // An empty list, not null, stands for no addresses, and both Crear and Editar must
            // accept it.
            sinCorreos.CorreosElectronicos = new List<dynamic>();
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear<dynamic>(empresa, sinCorreos)).State);
            sinCorreos.Id = Db.Valor<long>("SELECT Id FROM ges_empresas_impuestos WHERE ParImpuestoId = @otro", new { otro });
            sinCorreos.Estado = true;
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Editar<dynamic>(sinCorreos, null)).State);
        }
    }

    // Budget types and classifications are linked to a company once, and unlinked.
    public class EmpresaPresupuestoTipoBlTests
    {
        [Fact]
        public void AsociarYQuitar()
        {
            long empresa = Empresas.Nueva();
            var bl = new EmpresaPresupuestoTipoBl();
            // Type id 2 is passed as it is, and a second link of the same type to the company is
            // refused.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { EmpresaId = empresa, PresupuestoTipoId = 2L }))).State);
            Assert.NotEqual(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { EmpresaId = empresa, PresupuestoTipoId = 2L }))).State);
            Assert.Equal(2L, Convert.ToInt64(Db.Filas(bl.ListarOpcionesPorEmpresa<dynamic>(empresa).Result).Single()["Value"]));
            long id = Convert.ToInt64(Db.Filas(bl.Listar<dynamic>(empresa, Catalogo.Todo()).Result).Single()["Id"]);
            // Eliminar takes the link's Id from Listar, not the type id, and afterwards the type
            // is not linked to the company.
            Assert.Equal(TransactionState.Ok, bl.Eliminar(id).State);
            Assert.False(EmpresaPresupuestoTipoBl.ExisteTipoPorEmpresa(empresa, 2));
        }
    }

    public class EmpresaPresupuestoClasificacionBlTests
    {
        [Fact]
        public void AsociarYQuitar()
        {
            long empresa = Empresas.Nueva();
            long clasificacion = Db.Insertar("gen_presupuestos_clasificaciones", new { Nombre = "Clasificación" });
            var bl = new EmpresaPresupuestoClasificacionBl();
            // The classification row is inserted first so its id can be linked, and a second link
            // of it is refused.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { EmpresaId = empresa, PresupuestoClasificacionId = clasificacion }))).State);
            Assert.NotEqual(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { EmpresaId = empresa, PresupuestoClasificacionId = clasificacion }))).State);
            Assert.Equal(clasificacion, Convert.ToInt64(Db.Filas(bl.ListarOpcionesPorEmpresa<dynamic>(empresa).Result).Single()["Value"]));
            long id = Convert.ToInt64(Db.Filas(bl.Listar<dynamic>(empresa, Catalogo.Todo()).Result).Single()["Id"]);
            // Once the link is removed, the classification counts as not linked to the company.
            Assert.Equal(TransactionState.Ok, bl.Eliminar(id).State);
            Assert.False(EmpresaPresupuestoClasificacionBl.ExisteClasificacionPorEmpresa(empresa, clasificacion));
        }
    }

    public class PiezaArteBlTests
    {
        [Fact]
        public void OpcionesYCosto()
        {
            var nombre = Db.Unico("Pieza");
            // The piece is inserted directly, and ConsultarCosto returns the stored cost as the
            // decimal 12.5.
            long id = Db.Insertar("ges_piezas_artes", new { Nombre = nombre, Costo = 12.5m });
            Assert.Contains(nombre, Catalogo.Textos(new PiezaArteBl().ListarOpciones<dynamic>()));
            Assert.Equal(12.5m, PiezaArteBl.ConsultarCosto(id));
        }
    }

    // The traffic catalogues kept per department: one name (or activity type) per department.
    public class TipoTareaTraficoBlTests
    {
        [Fact]
        public void CrearEditarPorDepartamento()
        {
            long depto = Db.Insertar("ges_deptos_trafico", new { Nombre = Db.Unico("Depto") });
            var nombre = Db.Unico("Tarea");
            var bl = new TipoTareaTraficoBl(Db.Sesion());
            // Id defaults to 0 for creation, and the same name and department are reused for the
            // edit.
            dynamic Modelo(long id = 0) => Db.Modelo(new { Id = id, DepartamentoTraficoId = depto, Nombre = nombre, Estado = true });
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear(Modelo())).State);
            Assert.NotEqual(TransactionState.Ok, ((Transaction)bl.Crear(Modelo())).State);
            // A search with the first two characters dropped still finds the one task type.
            long id = Convert.ToInt64(Db.Filas(bl.Listar<dynamic>(Catalogo.Buscar(nombre.Substring(2))).Result).Single()["Id"]);
            // Checking the name with the record's own id returns Ok, so a row does not clash with
            // itself.
            Assert.Equal(TransactionState.Ok, bl.VerificarExistenciaAtributo(depto, nombre, id).State);
            Assert.Equal(depto, Convert.ToInt64(((dynamic)bl.ConsultarPorId<dynamic>(id).Result).DepartamentoTraficoId));
            // An edit that keeps the same name and department passes, consistent with the check
            // above.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Editar(Modelo(id))).State);
            Assert.Equal(id, Convert.ToInt64(Db.Filas(bl.ListarOpcionesPorDepartamentoTrafico<dynamic>(depto).Result).Single()["Value"]));
        }
    }

    public class TipoSolicitudAdministratrivaBlTests
    {
        [Fact]
        public void CrearEditarPorDepartamento()
        {
            long depto = Db.Insertar("ges_deptos_trafico", new { Nombre = Db.Unico("Depto") });
            var nombre = Db.Unico("Solicitud");
            var bl = new TipoSolicitudAdministratrivaBl(Db.Sesion());
            dynamic Modelo(long id = 0) => Db.Modelo(new { Id = id, DepartamentoTraficoId = depto, Nombre = nombre, Estado = true });
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear(Modelo())).State);
            Assert.NotEqual(TransactionState.Ok, ((Transaction)bl.Crear(Modelo())).State);
            // A partial name search finds the single request type, as for task types.
            long id = Convert.ToInt64(Db.Filas(bl.Listar<dynamic>(Catalogo.Buscar(nombre.Substring(2))).Result).Single()["Id"]);
            Assert.Equal(nombre, (string)((dynamic)bl.ConsultarPorId<dynamic>(id).Result).Nombre);
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Editar(Modelo(id))).State);
        }
    }

    public class TiposActividadHoraHombreBlTests
    {
        [Fact]
        public void AsociarTiposDeActividadAlDepartamento()
        {
            long depto = Db.Insertar("ges_deptos_trafico", new { Nombre = Db.Unico("Depto") });
            long tipo = Db.Insertar("par_tipos_actividades", new { Nombre = Db.Unico("Actividad") });
            var bl = new TiposActividadHoraHombreBl(Db.Sesion());
            dynamic Modelo(long id = 0) => Db.Modelo(new { Id = id, DepartamentoTraficoId = depto, TipoActividad = tipo, Estado = true });
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear(Modelo())).State);
            // ValidaExistenciaTipo returns Error once the activity type is linked to the
            // department, and the duplicate Crear then fails.
            Assert.Equal(TransactionState.Error, bl.ValidaExistenciaTipo(tipo, depto).State);
            Assert.NotEqual(TransactionState.Ok, ((Transaction)bl.Crear(Modelo())).State);
            // The list search goes by the activity type's name, read back from
            // par_tipos_actividades.
            var nombre = Db.Valor<string>("SELECT Nombre FROM par_tipos_actividades WHERE Id = @tipo", new { tipo });
            long id = Convert.ToInt64(Db.Filas(bl.Listar<dynamic>(Catalogo.Buscar(nombre.Substring(2))).Result).Single()["Id"]);
            Assert.Equal(tipo, Convert.ToInt64(((dynamic)bl.ConsultarPorId<dynamic>(id).Result).TipoActividad));
            // Editing the link with its own id and the same type and department passes.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Editar(Modelo(id))).State);
        }
    }
}
