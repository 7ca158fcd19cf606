/*
 * Exercises ProspectoBl against a live database. Each test instance inserts its own company,
 * business unit, position and payment mode. Modelo builds the nested dynamic model that Crear
 * takes: the person's basic data, job data, a salary split over one unit and flat social-security
 * values. The first test follows one prospect through create, list, view, edit and replacement of
 * the salary split, counting active split rows after each step. The second test checks three
 * rules: a person is a prospect once per position, a broken split fails the whole creation, and a
 * super-admin's person blocks creation.
 */
using System.Dynamic;
using BL.Gestion;
using DAL;
using BL.Tests.Parametrizacion;
using PPE.Utils;

namespace BL.Tests.Gestion
{
    public class ProspectoBlTests
    {
        /// <summary>
        /// Field initializers run before the constructor body, so empresa already holds the new
        /// company when the constructor inserts the unit that points at it. xUnit builds a fresh
        /// instance for each test, so each test gets its own rows.
        /// </summary>
        readonly long empresa = Empresas.Nueva(), unidad, cargo = Db.Insertar("ges_cargos", new { Nombre = "Cargo" }), modalidad = Db.Insertar("gen_modalidades_pago", new { Nombre = "Mensual" });
        /// <summary>
        /// Every Modelo call in one instance uses this document, so repeated calls describe the
        /// same person; the duplicate checks in LaMismaPersonaSoloUnaVezPorCargo depend on that.
        /// </summary>
        readonly string documento = Db.Unico("CC");

        public ProspectoBlTests() => unidad = Db.Insertar("ges_unidades_negocio", new { Nombre = "Unidad", GesEmpresaId = empresa });

        /// <summary>
        /// Builds a fresh creation model for the given position. Lookup rows such as document type,
        /// sex, area and contract type are inserted anew on each call, while company, unit and
        /// payment mode are the instance's.
        /// </summary>
        dynamic Modelo(long cargoId, string primerNombre = "Sara")
        {
            // An ExpandoObject lets the keys be built as strings: each name in the list yields a
            // Valor key set to 10 and a Porcentaje key set to 1.
            IDictionary<string, object> social = new ExpandoObject();
            foreach (var campo in new[] { "Cesantia", "InteresCesantia", "PrimaServicios", "PrestacionServicios", "Pension", "Salud", "Arl", "SeguridadSocial", "CajaCompensacion", "Icbf", "Sena", "AporteParafiscal" })
            {
                social["Valor" + campo] = 10m;
                social["Porcentaje" + campo] = 1m;
            }
            // The vacation pair is added outside the loop because its two keys do not share a
            // stem: ValorVacaciones against PorcentajeVacacion.
            social["ValorVacaciones"] = 10m;
            social["PorcentajeVacacion"] = 1m;
            return Db.Modelo(new
            {
                EmpresaId = empresa,
                DatosBasicos = Db.Modelo(new
                {
                    Documento = documento, TipoDocumentoId = Db.Insertar("par_tipos_documento", new { Nombre = "CC" }), PrimerNombre = primerNombre, SegundoNombre = "", PrimerApellido = "Rey",
                    SegundoApellido = "", SexoId = Db.Insertar("gen_sexos", new { Nombre = "F" }), Correo = "s@localhost", FechaNacimiento = "05/03/1990", RHId = (long?)null,
                    EstadoCivilId = (long?)null, Direccion = "Calle", Telefono = "1", Celular = "2", Foto = (object)null
                }),
                InformacionLaboral = Db.Modelo(new { UnidadNegocioId = unidad, AreaId = Db.Insertar("ges_areas", new { Nombre = "Area" }), CargoId = cargoId, TipoContratoId = Db.Insertar("ges_tipos_contratos", new { Nombre = "Fijo" }), ModalidadPagoId = modalidad }),
                InformacionSalarial = Db.Modelo(new
                {
                    ValorSalario = 2000m, ValorBeneficioPrestacional = 0m, BonosAlimentacion = 0m, Otros = 0m, AuxilioTransporte = 100m, ObservacionesSalario = "",
                    DistribucionSalarial = new List<dynamic> { Db.Modelo(new { EmpresaId = empresa, UnidadNegocioId = unidad, Porcentaje = 100m }) }
                }),
                SeguridadSocial = social,
                ProspectoDeduccion = Db.Modelo(new { ValorSubtotal = 0m, ValorIndemnizacion = 0m, ValorTotalRecibido = 2100m, ValorTotalCosto = 2500m })
            });
        }

        /// <summary>
        /// Counts only rows with Estado = 1, so split rows that are no longer active are left out.
        /// </summary>
        int Distribuciones(long id) => Db.Valor<int>("SELECT COUNT(*) FROM ges_prospectos_pagos_salariales WHERE GesProspectoId = @id AND Estado = 1", new { id });

        [Fact]
        public void CrearListarVerYEditar()
        {
            var bl = new ProspectoBl(Db.Sesion());
            Assert.Equal(TransactionState.Ok, bl.Crear(Modelo(cargo)).State);
            var ts = bl.Listar<dynamic>(empresa, Catalogo.Buscar("Sara"));
            dynamic fila = Db.Filas(ts.Result).Single();
            long id = Convert.ToInt64(fila.Id);
            // The expected name is the four name parts joined by single spaces; the second name
            // and second surname are empty, which gives the double space and the trailing one.
            Assert.Equal((documento, 2000m, "Sara  Rey "), ((string)fila.Documento, (decimal)fila.Salario, (string)fila.Nombre));
            // ValorTotalCosto is the 2500 sent in the ProspectoDeduccion part of the model.
            Assert.Equal(2500m, (decimal)((dynamic)bl.Ver<dynamic>(id).Result).ValorTotalCosto);
            Assert.Equal(1, Distribuciones(id));

            dynamic edicion = bl.ConsultarEdicion<dynamic>(id).Result;
            // The edit view carries the payment mode chosen at creation, and the later Consultar
            // must still show it after the edit.
            Assert.Equal(modalidad, Convert.ToInt64(edicion.ModalidadPagoId));
            edicion.ValorSalario = 3000m;
            edicion.PrimerNombre = "Sarai";
            Assert.Equal(TransactionState.Ok, bl.Editar(edicion).State);
            // Reading the edit view again shows the new salary was stored, not only set on the
            // dynamic object.
            Assert.Equal(3000m, (decimal)((dynamic)bl.ConsultarEdicion<dynamic>(id).Result).ValorSalario);
            dynamic prospecto = bl.Consultar<dynamic>(id).Result;
            Assert.Equal(("Sarai", 3000m, modalidad), ((string)prospecto.PrimerNombre, (decimal)prospecto.Salario, Convert.ToInt64(prospecto.ModalidaPagoId)));
            Assert.Equal("Sarai  Rey ", (string)Db.Filas(bl.Listar<dynamic>(empresa, Catalogo.Buscar("Sarai")).Result).Single()["Nombre"]);

            // A new distribution replaces the active one.
            var reparto = Db.Modelo(new { DistribucionSalarial = new List<dynamic> { Db.Modelo(new { EmpresaId = empresa, UnidadNegocioId = unidad, Porcentaje = 60m }), Db.Modelo(new { EmpresaId = empresa, UnidadNegocioId = unidad, Porcentaje = 40m }) } });
            // This method reports Successful rather than Ok; the 60/40 pair leaves two active rows
            // in place of the single row at 100.
            Assert.Equal(TransactionState.Successful, bl.ActualizarDistribucionSalarial(id, true, reparto, null).State);
            Assert.Equal(2, Distribuciones(id));
            // A split that cannot be stored is not reported as stored.
            reparto.DistribucionSalarial[1].Porcentaje = "cuarenta";
            Assert.NotEqual(TransactionState.Successful, bl.ActualizarDistribucionSalarial(id, true, reparto, null).State);
        }

        [Fact]
        public void LaMismaPersonaSoloUnaVezPorCargo()
        {
            var bl = new ProspectoBl(Db.Sesion());
            Assert.Equal(TransactionState.Ok, bl.Crear(Modelo(cargo)).State);
            // Same document and same position as the first call, so it is refused.
            Assert.Equal(TransactionState.Error, bl.Crear(Modelo(cargo)).State);
            // Another position is a new prospect, and the person's data is updated.
            Assert.Equal(TransactionState.Ok, bl.Crear(Modelo(Db.Insertar("ges_cargos", new { Nombre = "Otro" }), "Lia")).State);
            // Both prospects now list under the updated first name, hence two records for "Lia".
            Assert.Equal(2, bl.Listar<dynamic>(empresa, Catalogo.Buscar("Lia")).RecordsTotal);
            // A salary split that cannot be stored leaves no prospect.
            dynamic roto = Modelo(Db.Insertar("ges_cargos", new { Nombre = "Cuarto" }), "Ada");
            // The text percentage makes the split unstorable, and the whole creation is expected
            // to report Error.
            roto.InformacionSalarial.DistribucionSalarial[0].Porcentaje = "cien";
            Assert.Equal(TransactionState.Error, bl.Crear(roto).State);

            // A super-admin's person is not overwritten, and nothing is created.
            ADB.Update("UPDATE ges_personas SET EsSuperAdmin = 1 WHERE Documento = @documento", new { documento });
            Assert.Equal(TransactionState.Error, bl.Crear(Modelo(Db.Insertar("ges_cargos", new { Nombre = "Tercero" }), "Eva")).State);
            // Only the first prospect and the "Lia" one remain: neither the broken split nor the
            // super-admin attempt left a row.
            Assert.Equal(2, Db.Valor<int>("SELECT COUNT(*) FROM ges_prospectos WHERE GesEmpresaId = @empresa", new { empresa }));
        }
    }
}
