/*
 * Tests for suppliers and everything attached to them: their links to companies, services,
 * contacts, legal documents and rate groups and items. The `Proveedor` fixture creates a supplier
 * linked to a new company through `ProveedorBl.CrearProveedor` and exposes the ids most tests
 * start from. A supplier–company link, called an association here, has its own id. Several
 * business classes key on that id instead of the company id, and deactivating a link or record
 * removes it from option lists and duplicate checks.
 */
using BL.Gestion;
using DAL;
using BL.Tests.Parametrizacion;
using PPE.Utils;

namespace BL.Tests.Gestion
{
    /// <summary>A supplier in a city, linked to a new company, made through ProveedorBl.CrearProveedor.</summary>
    public class Proveedor
    {
        /// <summary>
        /// Field initialisers run before the constructor body, so the company, city, name and NIT
        /// already exist when `Modelo` is called there. `Id` and `AsociacionId` are assigned only
        /// in the constructor.
        /// </summary>
        public readonly long EmpresaId = Empresas.Nueva(), CiudadId = Cliente.Ciudad(), Id, AsociacionId;
        public readonly string Nombre = Db.Unico("Proveedor"), Nit = Db.Unico("NIT");

        /// <summary>
        /// Each company passed gets a link with payment day 15. With no arguments the model carries
        /// an empty company list.
        /// </summary>
        public dynamic Modelo(params long[] empresas) => Db.Modelo(new
        {
            NombreComercial = Nombre, NombreLegal = Nombre + " SAS", Nit, Direccion = "Calle", Telefono = "1", Correo = "p@localhost", ParCiudadId = CiudadId,
            CorreoGerente = "g@localhost", FechaConstitucion = "25/03/2010", Empresas = empresas.Select(e => (dynamic)Db.Modelo(new { EmpresaId = e, DiaPago = 15 })).ToList()
        });

        public Proveedor()
        {
            Assert.Equal(TransactionState.Ok, new ProveedorBl().CrearProveedor(Modelo(EmpresaId)).State);
            // The NIT is unique, so it identifies the supplier just created.
            Id = Db.Valor<long>("SELECT Id FROM ges_proveedores WHERE Nit = @Nit", new { Nit });
            // At this point the supplier has only one company link, so this query returns that
            // link's id.
            AsociacionId = Db.Valor<long>("SELECT Id FROM ges_empresas_proveedores WHERE GesProveedorId = @Id", new { Id });
        }
    }

    public class ProveedorBlTests
    {
        readonly ProveedorBl bl = new ProveedorBl();

        [Fact]
        public void CrearConsultarYEditar()
        {
            var p = new Proveedor();
            dynamic fila = Db.Filas(bl.ConsultarProveedores<dynamic>(Catalogo.Buscar(p.Nit)).Result).Single();
            Assert.Equal(p.Id, Convert.ToInt64(fila.Id));
            dynamic leido = bl.ConsultarProveedorPorId<dynamic, dynamic>(p.Id).Result;
            // The read model carries the city name, the founding date as the same day/month/year
            // string it was sent as, and one company link with payment day 15.
            Assert.Equal(("Ciudad", "25/03/2010", 15), ((string)leido.Ciudad, (string)leido.FechaConstitucion, Convert.ToInt32(((IEnumerable<dynamic>)leido.Empresas).Single().DiaPago)));

            // Read with the second argument set to true, the model exposes `ParCiudadId` and can
            // be sent straight back to `EditarProveedor`.
            dynamic edicion = bl.ConsultarProveedorPorId<dynamic, dynamic>(p.Id, true).Result;
            Assert.Equal(p.CiudadId, Convert.ToInt64(edicion.ParCiudadId));
            edicion.NombreComercial = p.Nombre + "E";
            Assert.Equal(TransactionState.Ok, bl.EditarProveedor(edicion).State);
            Assert.Equal(p.Nombre + "E", (string)((dynamic)bl.ConsultarProveedorPorId<dynamic, dynamic>(p.Id).Result).NombreComercial);

            Assert.Equal(TransactionState.Ok, bl.CambiarEstadoProvedorPorId<dynamic>(p.Id, false).State);
            // Deactivating by id stores `Estado` as 0.
            Assert.Equal(0, Db.Valor<int>("SELECT Estado FROM ges_proveedores WHERE Id = @Id", new { p.Id }));
        }

        [Fact]
        public void NombresYNitUnicosYAlMenosUnaEmpresa()
        {
            var p = new Proveedor();
            var otro = new Proveedor();
            // Creating again with the same trade name, or editing to another's NIT, is refused.
            Assert.Equal("Ya existe un proveedor con este Nombre Comercial.", bl.CrearProveedor(p.Modelo(p.EmpresaId)).Message);
            dynamic edicion = bl.ConsultarProveedorPorId<dynamic, dynamic>(p.Id, true).Result;
            edicion.Nit = otro.Nit;
            Assert.Equal("Ya existe un proveedor con este Nit.", bl.EditarProveedor(edicion).Message);
            // A supplier with no company is not kept.
            var solo = new Proveedor();
            // The raw update deactivates the supplier without going through `ProveedorBl`.
            ADB.Update("UPDATE ges_proveedores SET Estado = 0 WHERE Id = @Id", new { solo.Id });
            Assert.NotEqual(TransactionState.Ok, bl.CrearProveedor(solo.Modelo()).State);
            // The count stays at one, the fixture's own row, so the refused call left no supplier
            // behind.
            Assert.Equal(1, Db.Valor<int>("SELECT COUNT(*) FROM ges_proveedores WHERE Nit = @Nit", new { solo.Nit }));
        }

        [Fact]
        public void EmpresasYServiciosDelProveedor()
        {
            var p = new Proveedor();
            long empresa = Empresas.Nueva();
            Assert.Equal(TransactionState.Ok, bl.CrearAsociacionEmpresaProveedor(Db.Modelo(new { Id = p.Id, EmpresaId = empresa, DiaPago = 5 })).State);
            Assert.NotEqual(TransactionState.Ok, bl.CrearAsociacionEmpresaProveedor(Db.Modelo(new { Id = p.Id, EmpresaId = empresa, DiaPago = 5 })).State);
            Assert.True(ProveedorBl.ExisteId(empresa, p.Id));
            var asociaciones = Db.Filas(bl.ListarAsociacionEmpresasProveedor<dynamic>(p.Id, Catalogo.Todo()).Result);
            // Two links: the one the fixture made and the one added above.
            Assert.Equal(2, asociaciones.Count);
            // The link is edited through its association id. `Dias` sets the payment day, and
            // success reports `Commited`.
            Assert.Equal(TransactionState.Commited, bl.EditarAsociacionEmpresaProveedor(Db.Modelo(new { AsociacionId = p.AsociacionId, Dias = 30 })).State);
            Assert.Equal(TransactionState.Ok, bl.CambiarEstadoAsociacion(Db.Modelo(new { Id = p.AsociacionId, Estado = false })).State);
            // An inactive link is not reported as an existing association, yet it keeps its edited
            // payment day of 30.
            Assert.False(ProveedorBl.ExisteAsociacionEmpresaProveedor(p.EmpresaId, p.Id));
            Assert.Equal(30, Db.Valor<int>("SELECT DiaPago FROM ges_empresas_proveedores WHERE Id = @AsociacionId", new { p.AsociacionId }));

            var servicio = Db.Unico("Servicio");
            long servicioId = Db.Insertar("par_proveedores_servicios", new { Nombre = servicio });
            Assert.Contains(servicio, Catalogo.Textos(bl.ListarServicios<dynamic>()));
            Assert.Contains(servicio, Catalogo.Textos(bl.ConsultarListaTiposProveedores<dynamic>()));
            // Linking a service reports `Success`, and a repeat of the same link is refused.
            Assert.Equal(TransactionState.Success, bl.CrearAsociacionServicio(servicioId, p.Id).State);
            Assert.NotEqual(TransactionState.Success, bl.CrearAsociacionServicio(servicioId, p.Id).State);
            Assert.True(ProveedorBl.ExisteAsociacion(servicioId, p.Id));
            dynamic fila = Db.Filas(bl.ListarServicios<dynamic>(p.Id, Catalogo.Todo()).Result).Single();
            // The supplier list shows the linked service as the supplier type.
            Assert.Equal(servicio, (string)((dynamic)Db.Filas(bl.ConsultarProveedores<dynamic>(Catalogo.Buscar(p.Nit)).Result).Single()).TipoProveedor);
            // The service link is removed by the row id from the service list, which reports
            // `Commited`.
            Assert.Equal(TransactionState.Commited, bl.EliminarAsociacionServicio(Convert.ToInt64(fila.Id)).State);
            Assert.False(ProveedorBl.ExisteAsociacionSericioProveedor(servicioId, p.Id));
        }
    }

    public class EmpresaProveedorBlTests
    {
        [Fact]
        public void ProveedoresDeLaEmpresaConSusServicios()
        {
            var p = new Proveedor();
            var servicio = Db.Unico("Servicio");
            new ProveedorBl().CrearAsociacionServicio(Db.Insertar("par_proveedores_servicios", new { Nombre = servicio }), p.Id);
            var bl = new EmpresaProveedorBl();
            dynamic fila = Db.Filas(bl.ConsultarEmpresaProveedores<dynamic, dynamic>(p.EmpresaId, Catalogo.Buscar(p.Nombre)).Result).Single();
            // The supplier row of the company carries the supplier id and the services linked to
            // it.
            Assert.Equal((p.Id, servicio), (Convert.ToInt64(fila.ProveedorId), (string)((IEnumerable<dynamic>)fila.Servicios).Single().Nombre));
            // The association id and the supplier id together select the link, whose payment day
            // is the fixture's 15.
            Assert.Equal(15, Convert.ToInt32(((dynamic)bl.ConsultarEmpresaProveedorPorId<dynamic>(p.AsociacionId, p.Id, true).Result).DiaPago));
            // With a second company, each link reads its own.
            long empresa = Empresas.Nueva();
            new ProveedorBl().CrearAsociacionEmpresaProveedor(Db.Modelo(new { Id = p.Id, EmpresaId = empresa, DiaPago = 5 }));
            long asociacion = Db.Valor<long>("SELECT Id FROM ges_empresas_proveedores WHERE GesEmpresaId = @empresa", new { empresa });
            // The second link, read by its own id, returns its own company and payment day 5, not
            // the fixture's.
            Assert.Equal(empresa, Convert.ToInt64(((dynamic)bl.ConsultarEmpresaProveedorPorId<dynamic>(asociacion, p.Id).Result).GesEmpresaId));
            Assert.Equal(5, Convert.ToInt32(((dynamic)bl.ConsultarEmpresaProveedorPorId<dynamic>(asociacion, p.Id, true).Result).DiaPago));
            Assert.Equal(p.Nombre, Catalogo.Textos(bl.ListarOpciones<dynamic>(p.EmpresaId)).Single());
            Assert.Equal(TransactionState.Ok, bl.CambiarEstadoEmpresaProveedorPorId(p.AsociacionId, false).State);
            // Once the fixture's link is inactive, the company offers no suppliers.
            Assert.Empty(Catalogo.Textos(bl.ListarOpciones<dynamic>(p.EmpresaId)));
        }
    }

    public class EmpresaProveedorContactoBlTests
    {
        [Fact]
        public void ContactosDelProveedorEnLaEmpresa()
        {
            var p = new Proveedor();
            var bl = new EmpresaProveedorContactoBl();
            Assert.Equal(p.Nombre, Catalogo.Textos(bl.ListarOpciones<dynamic>(p.EmpresaId)).Single());
            // The birthday is given as month 3 and day 16.
            dynamic Contacto(string nombre) => Db.Modelo(new
            {
                EmpresaId = p.EmpresaId, ProveedorId = p.Id, PrimerNombre = nombre, SegundoNombre = "", PrimerApellido = "Gil", SegundoApellido = "", Cargo = "Ventas",
                Areas = "Comercial", Email = "c@localhost", Telefonos = "1", Celulares = "2", MesId = 3, Dia = 16
            });
            Assert.Equal(TransactionState.Ok, bl.Crear(Contacto("Ana")).State);
            var request = Catalogo.Buscar(null);
            // The supplier filter travels in the request's `adicional` dictionary as a string.
            request.adicional["proveedorId"] = p.Id.ToString();
            long id = Convert.ToInt64(Db.Filas(bl.Listar<dynamic>(p.EmpresaId, request).Result).Single()["Id"]);
            dynamic contacto = bl.Consultar<dynamic>(id).Result;
            Assert.Equal((p.EmpresaId, 16), (Convert.ToInt64(contacto.EmpresaId), Convert.ToInt32(contacto.Dia)));
            contacto.Email = "d@localhost";
            Assert.Equal(TransactionState.Ok, bl.Editar(contacto).State);
            Assert.Equal("d@localhost", (string)((dynamic)bl.Consultar<dynamic>(id).Result).Email);
            // A company the supplier is not linked to gets no contact.
            dynamic ajeno = Contacto("Eva");
            ajeno.EmpresaId = Empresas.Nueva();
            // Creation checks that the supplier is linked to the contact's company.
            Assert.NotEqual(TransactionState.Ok, bl.Crear(ajeno).State);
        }
    }

    public class EmpresaProveedorDocumentoLegalBlTests
    {
        [Fact]
        public void DocumentosDelProveedorEnLaEmpresa()
        {
            var p = new Proveedor();
            var bl = new EmpresaProveedorDocumentoLegalBl();
            // Given an association id, the lookup returns the company of that link.
            Assert.Equal(p.EmpresaId, Convert.ToInt64(((dynamic)bl.ConsultarEmpresayProveedorDocumentoLegal<dynamic>(p.AsociacionId).Result).EmpresaId));
            var archivo = Db.Modelo(new { Nombre = "rut.pdf", Base64 = "JVBERi0=" });
            // `EmpresaId` in this model carries the association id, not the company id.
            Assert.Equal(TransactionState.Ok, bl.CrearEmpresaProveedorDocumentoLegal(p.Id, Db.Modelo(new { NombreDocumentoLegal = "RUT", EmpresaId = p.AsociacionId, DocumentoModel = archivo })).State);
            // The listing is keyed by supplier and association, and each row carries the
            // supplier's NIT and the stored document's id.
            dynamic fila = Db.Filas(bl.ConsultarEmpresaProveedorDocumentoLegal<dynamic>(p.Id, p.AsociacionId, Catalogo.Buscar("RUT")).Result).Single();
            Assert.Equal(p.Nit, (string)fila.Nit);
            Assert.Equal("rut.pdf", (string)((dynamic)bl.ConsultarDocumento<dynamic>(Convert.ToInt64(fila.DocumentoId)).Result).Nombre);
            // A new RUT retires the link's previous one.
            Assert.Equal(TransactionState.Ok, bl.CrearEmpresaProveedorDocumentoLegal(p.Id, Db.Modelo(new { NombreDocumentoLegal = "RUT", EmpresaId = p.AsociacionId, DocumentoModel = archivo })).State);
            Assert.Equal(1, Db.Valor<int>("SELECT COUNT(*) FROM ges_proveedor_documentos_legales WHERE GesEmpresaProveedorId = @AsociacionId AND Estado = 1", new { p.AsociacionId }));
        }
    }

    public class ProveedorContactoBlTests
    {
        [Fact]
        public void ContactosDelProveedor()
        {
            var p = new Proveedor();
            var bl = new ProveedorContactoBl(Db.Sesion());
            // The email is unique so the duplicate check below involves only this contact.
            var correo = Db.Unico("ana") + "@localhost";
            dynamic Contacto(string nombre) => Db.Modelo(new
            {
                ProveedoresId = p.Id, PrimerNombre = nombre, SegundoNombre = "", PrimerApellido = "Ruiz", SegundoApellido = "Paz", Cargo = "Ventas",
                Correo = correo, Telefono = "1", Celular = "2", FechaNacimiento = "05/03/1990"
            });
            Assert.Equal(TransactionState.Ok, bl.Crear(Contacto("Ana")).State);
            dynamic fila = Db.Filas(bl.ListarPorProveedor<dynamic>(p.Id, Catalogo.Buscar("Ana Ruiz Paz")).Result).Single();
            // The "05/03/1990" string comes back as 5 March 1990.
            Assert.Equal(new DateTime(1990, 3, 5), (DateTime)fila.FechaNacimiento);
            long id = Convert.ToInt64(fila.id);
            // An email already in use is reported as not `Ok`. Passing the contact's own id
            // excludes it and gives `Ok`.
            Assert.NotEqual(TransactionState.Ok, bl.VerificarExistenciaValor("correo", correo).State);
            Assert.Equal(TransactionState.Ok, bl.VerificarExistenciaValor("correo", correo, id).State);
            // An attribute argument that is not a recognised field name is refused with "Atributo
            // no válido".
            Assert.Equal("Atributo no válido", bl.VerificarExistenciaValor("correo = correo OR 1", "x").Message);

            dynamic cambio = Contacto("Ana");
            cambio.Id = id;
            cambio.Cargo = "Gerente";
            cambio.Estado = false;
            Assert.Equal(TransactionState.Ok, bl.Editar(cambio).State);
            Assert.Equal("Gerente", (string)((dynamic)bl.ConsultarPorId<dynamic>(id).Result).Cargo);
            // The edit set `Estado` to false, and the supplier's list then counts no contacts.
            Assert.Equal(0, bl.ListarPorProveedor<dynamic>(p.Id, Catalogo.Todo()).RecordsTotal);
        }
    }

    public class ProveedorDocumentoLegalBlTests
    {
        [Fact]
        public void DocumentosLegalesDelProveedor()
        {
            var p = new Proveedor();
            var tipo = Db.Unico("Camara");
            long tipoId = Db.Insertar("par_tipos_doc_legales_prvd", new { Nombre = tipo });
            var bl = new ProveedorDocumentoLegalBl(Db.Sesion());
            // This class reads the file name from `FileName`, unlike the `Nombre` key used by the
            // supplier–company document class.
            var archivo = Db.Modelo(new { FileName = "camara.pdf", Base64 = "JVBERi0=" });
            // The document type is given as a nested model holding the type id, and the listing
            // then finds the document by that type's name.
            Assert.Equal(TransactionState.Ok, bl.CrearProveedorDocumentoLegal(p.Id, Db.Modelo(new { DocumentoModel = archivo, NombreDocumentoLegal = Db.Modelo(new { Id = tipoId }) })).State);
            dynamic fila = Db.Filas(bl.ConsultarProveedorDocumentoLegal<dynamic>(p.Id, Catalogo.Buscar(tipo)).Result).Single();
            Assert.Equal("camara.pdf", (string)((dynamic)bl.ConsultarDocumento<dynamic>(Convert.ToInt64(fila.DocumentoId)).Result).FileName);

            // An advance lists the legal documents of the suppliers of its items, under their type.
            long anticipo = Db.Insertar("pro_presupuestos_anticipos", new { Estado = 1 });
            // The chain is advance, then advance item, then budget item with the supplier id,
            // which ties the supplier to the advance.
            Db.Insertar("pro_presupuestos_anticipos_items", new { ProPresupuestoAnticipoId = anticipo, ProPresupuestoItemId = Db.Insertar("pro_presupuestos_items", new { GesProveedorId = p.Id }) });
            Assert.Equal(tipo, (string)((dynamic)Db.Filas(bl.ConsultarProveedorDocumentoLegalPorAnticipo<dynamic>(anticipo, Catalogo.Buscar(p.Nit), p.Id).Result).Single()).NombreDocumentoLegal);

            Assert.Equal(TransactionState.Ok, bl.RemoverRegistro(Convert.ToInt64(fila.Id)).State);
            // A removed document no longer counts in the supplier's list.
            Assert.Equal(0, bl.ConsultarProveedorDocumentoLegal<dynamic>(p.Id, Catalogo.Todo()).RecordsTotal);
        }
    }

    public class ProveedorGrupoTarifarioBlTests
    {
        [Fact]
        public void GruposTarifariosDeProveedores()
        {
            var bl = new ProveedorGrupoTarifarioBl(Db.Sesion());
            var nombre = Db.Unico("Grupo");
            Assert.Equal(TransactionState.Ok, bl.Crear(Db.Modelo(new { Nombre = nombre })).State);
            // A repeated group name returns the `Error` state.
            Assert.Equal(TransactionState.Error, bl.Crear(Db.Modelo(new { Nombre = nombre })).State);
            long id = Convert.ToInt64(Db.Filas(bl.Listar<dynamic>(Catalogo.Buscar(nombre)).Result).Single()["Id"]);
            Assert.Contains(nombre, Catalogo.Textos(bl.ListarOpciones<dynamic>()));
            Assert.Equal(TransactionState.Ok, bl.Editar(Db.Modelo(new { Id = id, Nombre = nombre, Estado = false })).State);
            Assert.Equal(0, Convert.ToInt32(((dynamic)bl.ConsultarPorId<dynamic>(id).Result).Estado));
            // An inactive group is read back with `Estado` 0 and leaves the option list.
            Assert.DoesNotContain(nombre, Catalogo.Textos(bl.ListarOpciones<dynamic>()));
        }
    }

    public class ProveedorItemTarifarioBlTests
    {
        [Fact]
        public void ItemsTarifariosDelProveedor()
        {
            var p = new Proveedor();
            long grupo = Db.Insertar("ges_proveedores_grupo_tarifario", new { Nombre = Db.Unico("Grupo") });
            long rango = Db.Insertar("par_tipos_rangos_cantidades", new { Nombre = "1-10" });
            var bl = new ProveedorItemTarifarioBl(Db.Sesion());
            dynamic Item(string nombre, long rangoId) => Db.Modelo(new { Nombre = nombre, GrupoTarifarioId = grupo, ProveedorId = p.Id, RangoCantidadId = rangoId, ValorUnitario = 50m });
            // A range id of 0 means no range. It is read back as null and listed as "No aplica".
            Assert.Equal(TransactionState.Ok, bl.Crear(Item("Impresion", 0L)).State);
            // The same item name for the same group and supplier returns `Error`.
            Assert.Equal(TransactionState.Error, bl.Crear(Item("Impresion", 0L)).State);
            dynamic fila = Db.Filas(bl.Listar<dynamic>(p.Id, Catalogo.Buscar("Impresion")).Result).Single();
            Assert.Equal("No aplica", (string)fila.RangoCantidad);
            long id = Convert.ToInt64(fila.Id);
            dynamic item = bl.ConsultarPorId<dynamic>(id).Result;
            Assert.Null(item.RangoCantidadId);
            dynamic cambio = Item("Impresion", rango);
            cambio.Id = id;
            Assert.Equal(TransactionState.Ok, bl.Editar(cambio).State);
            // After the edit, the listing shows the name of the range that was set.
            Assert.Equal("1-10", (string)((dynamic)Db.Filas(bl.Listar<dynamic>(p.Id, Catalogo.Todo()).Result).Single()).RangoCantidad);
            Assert.Equal(TransactionState.Ok, bl.ModificarEstado(id, false).State);
            // An inactive item's name can be used again.
            Assert.Equal(TransactionState.Ok, bl.VerificarItemPorNombre("Impresion", grupo, p.Id).State);
        }
    }
}
