/*
 * Runs the rate-table and budget business classes against the database: TarifarioBl for groups,
 * subgroups, items and provider and client rates, PresupuestoGeneralTarifarioBL for budget groups
 * and items, and PresupuestoGeneralBL for yearly budgets. Each fact builds rows through these
 * classes or with direct Db.Insertar calls, then reads them back through the classes' own queries
 * and checks states, messages and values. In TarifarioBlTests the helpers Grupo, SubGrupo and Item
 * each create one level and return its Id, so they must run in that order. Edits store copies of
 * groups, subgroups and items, so any Id read before an edit has to be searched again afterwards.
 */
using BL.Gestion;
using BL.Tests.Parametrizacion;
using PPE.Utils;

namespace BL.Tests.Gestion
{
    public class TarifarioBlTests
    {
        readonly TarifarioBl bl = new TarifarioBl();
        /// <summary>
        /// Field initializers run once per instance, and xUnit makes a new instance for each fact,
        /// so every fact gets its own company and its own 19 percent tax row. The company-scoped
        /// searches below therefore see only that fact's rows, which is why fixed names such as
        /// Impresos can repeat across facts without breaking Single.
        /// </summary>
        readonly long empresa = Empresas.Nueva(ciudad: Cliente.Ciudad()), impuesto = Db.Insertar("par_impuestos", new { Nombre = "IVA 19", Porcentaje = 19m });

        /// <summary>
        /// Asserts the create returned Ok before searching, so a failed create stops here rather
        /// than at the lookup; Single throws if the name search finds zero or several groups in the
        /// company.
        /// </summary>
        long Grupo(string nombre)
        {
            Assert.Equal(TransactionState.Ok, bl.CrearGrupoTarifario<dynamic>(empresa, Db.Modelo(new { Nombre = nombre })).State);
            return Convert.ToInt64(Db.Filas(bl.ConsultarGrupoTarifario<dynamic>(empresa, Catalogo.Buscar(nombre)).Result).Single()["Id"]);
        }

        /// <summary>
        /// The parent group's Id travels in NombreGrupo; the new subgroup's Id is read back through
        /// a company-scoped search by name.
        /// </summary>
        long SubGrupo(long grupo, string nombre)
        {
            Assert.Equal(TransactionState.Ok, bl.CrearSubGrupoTarifario<dynamic>(empresa, Db.Modelo(new { NombreGrupo = grupo, SubNombre = nombre })).State);
            return Convert.ToInt64(Db.Filas(bl.ConsultarSubGrupoTarifario<dynamic>(empresa, Catalogo.Buscar(nombre)).Result).Single()["Id"]);
        }

        /// <summary>
        /// CrearItemTarifario takes no company argument, so the item reaches the company only
        /// through its subgroup. Every item gets a rate of 100, volume 2, no extra discount and the
        /// fixture tax; the copy checks later expect that rate of 100.
        /// </summary>
        long Item(long subGrupo, string nombre)
        {
            Assert.Equal(TransactionState.Ok, bl.CrearItemTarifario(Db.Modelo(new { Item = nombre, SubNombre = subGrupo, Tarifas = 100m, Volumen = 2m, DescuentosAdicionales = 0m, Impuesto = impuesto })).State);
            return Convert.ToInt64(Db.Filas(bl.ConsultarItemTarifario<dynamic>(empresa, Catalogo.Buscar(nombre)).Result).Single()["Id"]);
        }

        [Fact]
        public void GruposSubgruposEItems()
        {
            var nombre = Db.Unico("Grupo");
            long grupo = Grupo(nombre);
            // Creating the same name again in the same company is refused with this message
            // instead of adding a second row.
            Assert.Equal("El nombre del grupo ya se adiciono.", bl.CrearGrupoTarifario<dynamic>(empresa, Db.Modelo(new { Nombre = nombre })).Message);
            Assert.Equal(nombre, Catalogo.Textos(bl.ConsultarListaGrupoTarifario<dynamic>(empresa)).Single());
            // This list returns its key as lowercase id, unlike the Id of the search results.
            Assert.Equal(grupo, Convert.ToInt64(Db.Filas(bl.ConsultarListaGrupoTarifarioPorEmpresa<dynamic>(empresa, nombre).Result).Single()["id"]));
            Assert.Equal(empresa, Convert.ToInt64(((dynamic)bl.ConsultarTarifarioGrupoPorId<dynamic>(grupo).Result).EmpresaId));

            long sub = SubGrupo(grupo, "Impresos");
            // A second subgroup with the same name under the same group is refused; only the state
            // is checked here.
            Assert.NotEqual(TransactionState.Ok, bl.CrearSubGrupoTarifario<dynamic>(empresa, Db.Modelo(new { NombreGrupo = grupo, SubNombre = "Impresos" })).State);
            Assert.Equal("Impresos", Catalogo.Textos(bl.ConsultarSubgruposPorGrupos<dynamic>(grupo)).Single());
            // Read by Id, the subgroup carries its parent group's Id in NombreGrupo, the same
            // field that took the group Id at creation.
            Assert.Equal(grupo, Convert.ToInt64(((dynamic)bl.ConsultarTarifarioSubGrupoPorId<dynamic>(sub).Result).NombreGrupo));

            long item = Item(sub, "Volante");
            // The duplicate check is on the name within the subgroup, so different rate and volume
            // values do not get past it.
            Assert.Equal("El nombre del item ya se adiciono a este subgrupo.", bl.CrearItemTarifario(Db.Modelo(new { Item = "Volante", SubNombre = sub, Tarifas = 1m, Volumen = 0m, DescuentosAdicionales = 0m, Impuesto = impuesto })).Message);
            // The item search also matches the tax name: searching IVA 19 finds Volante, and Valor
            // holds the tax percentage, 19.
            dynamic fila = Db.Filas(bl.ConsultarItemTarifario<dynamic>(empresa, Catalogo.Buscar("IVA 19")).Result).Single();
            Assert.Equal(("Volante", 19m), ((string)fila.Item, (decimal)fila.Valor));
            Assert.Equal((sub, grupo, 1L), (Convert.ToInt64(((dynamic)bl.ConsultarTarifarioItemPorId<dynamic>(item).Result).SubGrupoId), grupo, Convert.ToInt64(((dynamic)bl.ConsultarTarifarioItemPorId<dynamic>(item).Result).ParPaisId)));
            // Items of the group are filtered by the text Vol, which matches Volante, with null as
            // the third argument.
            Assert.Equal(item, Convert.ToInt64(Db.Filas(bl.ConsultarListaItemsTarifarioPorGrupo<dynamic>(grupo, "Vol", null).Result).Single()["id"]));

            // Editing an item retires it and stores a new one; a name used by another item of the subgroup is refused.
            Item(sub, "Afiche");
            // The edit keeps Volante's Id but asks for the name Afiche, which the line above just
            // created in the same subgroup. The edit model uses SubGrupoId and Tarifa where
            // creation used SubNombre and Tarifas.
            dynamic cambio = Db.Modelo(new { Id = item, Item = "Afiche", SubGrupoId = sub, Tarifa = 120m, Volumen = 2m, DescuentosAdicionales = 0m, Impuesto = impuesto });
            Assert.Equal("El nombre del item ya se adiciono a este subgrupo.", bl.EditarTarifarioItem(cambio).Message);
            cambio.Item = "Volante grande";
            // A successful item edit reports Commit, not the Ok that the create calls return.
            Assert.Equal(TransactionState.Commit, bl.EditarTarifarioItem(cambio).State);
            // Searching Volante now finds one row, the edited copy Volante grande with the new
            // rate of 120; the retired original is not among the results.
            Assert.Equal(120m, (decimal)((dynamic)Db.Filas(bl.ConsultarItemTarifario<dynamic>(empresa, Catalogo.Buscar("Volante")).Result).Single()).Tarifas);

            // Afiche is found by name and deleted by Id, leaving only Volante grande, so the
            // company's item count drops to one.
            Assert.Equal(TransactionState.Ok, bl.EliminarTarifarioItemPorId<dynamic>(Convert.ToInt64(Db.Filas(bl.ConsultarItemTarifario<dynamic>(empresa, Catalogo.Buscar("Afiche")).Result).Single()["Id"])).State);
            Assert.Equal(1, bl.ConsultarItemTarifario<dynamic>(empresa, Catalogo.Buscar(null)).RecordsTotal);
            // Deleting the subgroup also takes its remaining item out of the company's item
            // search, so the count goes from one to zero.
            Assert.Equal(TransactionState.Ok, bl.EliminarTarifarioSubGrupoPorId<dynamic>(sub).State);
            Assert.Equal(0, bl.ConsultarItemTarifario<dynamic>(empresa, Catalogo.Buscar(null)).RecordsTotal);
            Assert.Equal(TransactionState.Ok, bl.EliminarTarifarioGrupoPorId<dynamic>(grupo).State);
            Assert.Empty(Catalogo.Textos(bl.ConsultarListaGrupoTarifario<dynamic>(empresa)));
        }

        [Fact]
        public void EditarGrupoOSubgrupoCopiaSusItems()
        {
            long grupo = Grupo(Db.Unico("Grupo"));
            long sub = SubGrupo(grupo, "Impresos");
            Item(sub, "Volante");
            var nombre = Db.Unico("Grupo");
            // Renaming the group stores a new group and carries its subgroup and item along: the
            // one active item afterwards shows the new group name with the old subgroup and item
            // names.
            Assert.Equal(TransactionState.Commit, bl.EditarTarifarioGrupo<dynamic, dynamic>(Db.Modelo(new { Id = grupo, EmpresaId = empresa, Nombre = nombre })).State);
            dynamic fila = Db.Filas(bl.ConsultarItemTarifario<dynamic>(empresa, Catalogo.Buscar(null)).Result).Single();
            Assert.Equal((nombre, "Impresos", "Volante"), ((string)fila.NombreGrupo, (string)fila.SubNombre, (string)fila.Item));

            // Group and subgroup Ids change with the copy, so both are searched again by name; the
            // old Ids would point at retired rows.
            long nuevoGrupo = Convert.ToInt64(Db.Filas(bl.ConsultarGrupoTarifario<dynamic>(empresa, Catalogo.Buscar(nombre)).Result).Single()["Id"]);
            long nuevoSub = Convert.ToInt64(Db.Filas(bl.ConsultarSubGrupoTarifario<dynamic>(empresa, Catalogo.Buscar("Impresos")).Result).Single()["Id"]);
            // Subgroup edits report Commited, unlike the group edit's Commit; the item survives
            // this second copy with its rate of 100 from Item.
            Assert.Equal(TransactionState.Commited, bl.EditarTarifarioSubGrupo<dynamic>(Db.Modelo(new { Id = nuevoSub, EmpresaId = empresa, NombreGrupo = nuevoGrupo, SubNombre = "Impresos color" })).State);
            fila = Db.Filas(bl.ConsultarItemTarifario<dynamic>(empresa, Catalogo.Buscar(null)).Result).Single();
            Assert.Equal(("Impresos color", "Volante", 100m), ((string)fila.SubNombre, (string)fila.Item, (decimal)fila.Tarifas));
        }

        [Fact]
        public void EditarCopiaCadaItemUnaVezConTodosSusImpuestos()
        {
            long grupo = Grupo(Db.Unico("Grupo"));
            long sub = SubGrupo(grupo, "Impresos");
            long volante = Item(sub, "Volante");
            // Volante gets a second tax link, an ICA row at 1 percent, next to the link for the
            // fixture tax that CrearItemTarifario was given.
            Db.Insertar("ges_tarifarios_impuestos", new { gesTarifariosItemId = volante, ParImpuestoId = Db.Insertar("par_impuestos", new { Nombre = "ICA", Porcentaje = 1m }) });
            // Sello is inserted straight into the items table with no tax link, so the copies must
            // also carry an item that never went through CrearItemTarifario.
            Db.Insertar("ges_tarifarios_items", new { Nombre = "Sello", GesTarifariosGruposId = sub, Tarifas = 5m });
            // The joins go from an item to its subgroup g and from g to its parent group p;
            // requiring Estado = 1 on all three keeps only the current copy, so rows retired by an
            // edit are not counted.
            const string activos = "FROM ges_tarifarios_items gti INNER JOIN ges_tarifarios_grupos g ON g.Id = gti.GesTarifariosGruposId " +
                "INNER JOIN ges_tarifarios_grupos p ON p.Id = g.GesTarifarioGrupoId WHERE g.GesEmpresaId = @empresa AND g.Estado = 1 AND p.Estado = 1 AND gti.Estado = 1";
            (string, int) Copias() => (Db.Valor<string>("SELECT GROUP_CONCAT(gti.Nombre ORDER BY gti.Nombre) " + activos, new { empresa }),
                Db.Valor<int>("SELECT COUNT(*) FROM ges_tarifarios_impuestos t WHERE t.gesTarifariosItemId IN (SELECT gti.Id " + activos + ")", new { empresa }));

            var nombre = Db.Unico("Grupo");
            Assert.Equal(TransactionState.Commit, bl.EditarTarifarioGrupo<dynamic, dynamic>(Db.Modelo(new { Id = grupo, EmpresaId = empresa, Nombre = nombre })).State);
            // The same pair is expected after the group edit and again after the subgroup edit:
            // each item once, and two tax links in total.
            Assert.Equal(("Sello,Volante", 2), Copias());
            long nuevoGrupo = Convert.ToInt64(Db.Filas(bl.ConsultarGrupoTarifario<dynamic>(empresa, Catalogo.Buscar(nombre)).Result).Single()["Id"]);
            long nuevoSub = Convert.ToInt64(Db.Filas(bl.ConsultarSubGrupoTarifario<dynamic>(empresa, Catalogo.Buscar("Impresos")).Result).Single()["Id"]);
            Assert.Equal(TransactionState.Commited, bl.EditarTarifarioSubGrupo<dynamic>(Db.Modelo(new { Id = nuevoSub, EmpresaId = empresa, NombreGrupo = nuevoGrupo, SubNombre = "Impresos color" })).State);
            Assert.Equal(("Sello,Volante", 2), Copias());
        }

        [Fact]
        public void TarifasDeProveedoresYClientes()
        {
            // One item with three rate rows attached by direct insert: a fixed rate for one
            // provider, a rate by ranges for another provider, and a rate for a client.
            long item = Item(SubGrupo(Grupo(Db.Unico("Grupo")), "Impresos"), "Volante");
            var fijo = new Proveedor();
            var porRango = new Proveedor();
            var cliente = new Cliente();
            // Tipo 1 is a fixed rate with value 80 and volume 3; the fixture tax is linked to this
            // rate row through ges_tarifarios_items_impuestos.
            long valor = Db.Insertar("ges_tarifarios_items_valores", new { GesTarifarioItemId = item, GesProveedorId = fijo.Id, Tipo = 1, Valor = 80m, Volumen = 3m });
            Db.Insertar("ges_tarifarios_items_impuestos", new { GesTarifaItemValorId = valor, ParImpuestoId = impuesto });
            // Tipo 2 keeps its ranges as JSON text: quantities 1 to 10 cost 90 with volume 1, and
            // 11 to 100 cost 70 with volume 2. No tax is linked to this rate.
            Db.Insertar("ges_tarifarios_items_valores", new
            {
                GesTarifarioItemId = item, GesProveedorId = porRango.Id, Tipo = 2,
                Rango = "[{\"Minimo\":1,\"Maximo\":10,\"Valor\":90,\"Volumen\":1},{\"Minimo\":11,\"Maximo\":100,\"Valor\":70,\"Volumen\":2}]"
            });
            // The client row has no provider and no Tipo, only the client Id and a value of 150.
            Db.Insertar("ges_tarifarios_items_valores", new { GesTarifarioItemId = item, GesClienteId = cliente.Id, Valor = 150m });

            // Only the two provider rows are listed, sorted by name; the client row is not among
            // them.
            Assert.Equal(new[] { fijo.Nombre, porRango.Nombre }.OrderBy(n => n), Catalogo.Textos(bl.ConsultarListaProveedoresPorTarifario<dynamic>(item)));
            Assert.Equal(80d, TarifarioBl.ConsultarTarifaInternaItemPorId(item, fijo.Id));
            Assert.Equal(150d, TarifarioBl.ConsultarTarifaExternaItemPorId(item, cliente.Id));
            // Given both a provider and a client, the external rate comes from the client row,
            // 150, not from the provider's 80.
            Assert.Equal(150d, (double)bl.CargarTarifaExternaPorId<dynamic>(fijo.Id, item, 5, cliente.Id).Result);
            // For the fixed rate the quantity 5 plays no part: the result is value 80, volume 3 as
            // a float, and the linked tax Id.
            Assert.Equal(Tuple.Create(80d, 3f, impuesto), bl.CargarTarifaPorId<dynamic>(fijo.Id, item, 5).Result);
            // A rate by ranges takes the range that holds the quantity.
            Assert.Equal(Tuple.Create(70d, 2f, 0L), bl.CargarTarifaPorId<dynamic>(porRango.Id, item, 50).Result);
        }
    }

    public class PresupuestoGeneralTarifarioBLTests
    {
        [Fact]
        public void GruposEItemsDelPresupuestoGeneral()
        {
            // Covers the budget catalogue: a group with a Tipo and an item under it, each created,
            // refused as a duplicate, renamed, read back and deleted.
            var bl = new PresupuestoGeneralTarifarioBL();
            var nombre = Db.Unico("Gastos");
            Assert.Equal(TransactionState.Ok, bl.CrearGrupo<dynamic>(Db.Modelo(new { Nombre = nombre, Tipo = "Metas" })).State);
            Assert.Equal("Ya existe un registro con este Nombre.", bl.CrearGrupo<dynamic>(Db.Modelo(new { Nombre = nombre, Tipo = "Metas" })).Message);
            long grupo = Convert.ToInt64(Db.Filas(bl.ListarGrupos<dynamic>(Catalogo.Buscar(nombre)).Result).Single()["Id"]);
            Assert.Contains(nombre, Catalogo.Textos(bl.ListarOpcionesGrupos<dynamic>()));
            // Edits in this class return Ok, unlike the Commit states of TarifarioBl.
            Assert.Equal(TransactionState.Ok, bl.EditarGrupo(Db.Modelo(new { Id = grupo, Nombre = nombre + "E" })).State);
            Assert.Equal(nombre + "E", (string)((dynamic)bl.ConsultarGrupo<dynamic>(grupo).Result).Nombre);

            var item = Db.Unico("Arriendo");
            Assert.Equal(TransactionState.Ok, bl.CrearItem(Db.Modelo(new { Nombre = item, GrupoId = grupo })).State);
            Assert.NotEqual(TransactionState.Ok, bl.CrearItem(Db.Modelo(new { Nombre = item, GrupoId = grupo })).State);
            dynamic fila = Db.Filas(bl.ListarItems<dynamic>(Catalogo.Buscar(item)).Result).Single();
            // The item list shows the group's current name, with the E from the edit, and the
            // group's Tipo.
            Assert.Equal((nombre + "E", "Metas"), ((string)fila.Grupo, (string)fila.Tipo));
            long itemId = Convert.ToInt64(fila.Id);
            Assert.Equal(TransactionState.Ok, bl.EditarItem(Db.Modelo(new { Id = itemId, Nombre = item + "E", GrupoId = grupo })).State);
            Assert.Equal(item + "E", (string)((dynamic)bl.ConsultarItem<dynamic>(itemId).Result).Nombre);
            Assert.Equal(TransactionState.Ok, bl.EliminarItem(itemId).State);
            Assert.Equal(0, bl.ListarItems<dynamic>(Catalogo.Buscar(item)).RecordsTotal);
            // Deleting the group removes its renamed entry from the group options.
            Assert.Equal(TransactionState.Ok, bl.EliminarGrupo(grupo).State);
            Assert.DoesNotContain(nombre + "E", Catalogo.Textos(bl.ListarOpcionesGrupos<dynamic>()));
        }
    }

    public class PresupuestoGeneralBLTests
    {
        [Fact]
        public void PresupuestoAnualConItemsPorcentajesYMeses()
        {
            // A company with one business unit, plus a budget group of Tipo Metas holding two
            // items, Meta and Bono; groups and items share one table, and an item is a row whose
            // GesPresupuestoGeneralGrupoId is set.
            long empresa = Empresas.Nueva();
            long unidad = Db.Insertar("ges_unidades_negocio", new { Nombre = "Unidad", GesEmpresaId = empresa });
            long grupo = Db.Insertar("ges_presupuestos_generales_tarifario", new { Nombre = Db.Unico("Ventas"), Tipo = "Metas" });
            long item = Db.Insertar("ges_presupuestos_generales_tarifario", new { Nombre = "Meta", GesPresupuestoGeneralGrupoId = grupo });
            long otro = Db.Insertar("ges_presupuestos_generales_tarifario", new { Nombre = "Bono", GesPresupuestoGeneralGrupoId = grupo });
            var bl = new PresupuestoGeneralBL();
            // Companies come back with their business units nested under UnidadesNegocio; the
            // fixture company is picked out by Id because other facts add companies as well.
            var unidades = (IEnumerable<dynamic>)((dynamic)Db.Filas(bl.ListarEmpresas<dynamic, dynamic>().Result).Single(e => Convert.ToInt64(e["Id"]) == empresa)).UnidadesNegocio;
            Assert.Equal(unidad, Convert.ToInt64(unidades.Single().Id));

            // Budget for year 2031, starting with Meta at 1000 per month.
            Assert.Equal(TransactionState.Ok, bl.Crear(Db.Modelo(new { Anio = 2031, EmpresaId = empresa, Items = new List<dynamic> { Db.Modelo(new { Id = item, ValorMes = 1000m }) } })).State);
            // ExistePresupuestoPorAnio returns its answer inside a Transaction, while
            // ValidarExistePresupuestoPorAnio returns a bool; a year with no budget for the
            // company gives false.
            Assert.True((bool)bl.ExistePresupuestoPorAnio(2031, (int)empresa).Result);
            Assert.False(bl.ValidarExistePresupuestoPorAnio(2032, (int)empresa));
            // The company is new, so its one budget row can be read by EmpresaId alone.
            long id = Db.Valor<long>("SELECT Id FROM ges_presupuestos_generales WHERE EmpresaId = @empresa", new { empresa });
            Assert.Equal(2031, Convert.ToInt32(((dynamic)bl.Consultar<dynamic>(id).Result).Anio));
            var anio = Catalogo.Buscar("2031");
            anio.length = 0; // every page: the report fixtures also make budgets of 2031
            Assert.Contains(id, Db.Filas(bl.Listar<dynamic>(anio).Result).Select(f => Convert.ToInt64(f["Id"])));

            // Adding Bono reports Commited, adding it again to the same budget is refused, and
            // after removal ExisteItemPresupuesto reports it gone.
            Assert.Equal(TransactionState.Commited, bl.AdicionarItem(Db.Modelo(new { PresupuestoGeneralId = id, ItemId = otro, ValorMes = 50m })).State);
            Assert.NotEqual(TransactionState.Commited, bl.AdicionarItem(Db.Modelo(new { PresupuestoGeneralId = id, ItemId = otro, ValorMes = 50m })).State);
            Assert.Equal(TransactionState.Commited, bl.EliminarItem(id, otro).State);
            Assert.False(bl.ExisteItemPresupuesto(id, otro));

            // Percentages by company add up on the item; those by unit do not.
            dynamic Parte(long parte, decimal porcentaje) => Db.Modelo(new { Id = parte, ItemId = item, Porcentaje = porcentaje });
            // Meta gets 60 percent for the fixture company, 40 for a second new company and 25 for
            // the business unit.
            Assert.Equal(TransactionState.Ok, bl.Parametrizar(Db.Modelo(new { PresupuestoGeneralId = id, Empresas = new List<dynamic> { Parte(empresa, 60m), Parte(Empresas.Nueva(), 40m) }, UnidadesNegocio = new List<dynamic> { Parte(unidad, 25m) } })).State);
            // Only the monthly value changes here: Meta goes from 1000 to 1200.
            Assert.Equal(TransactionState.Ok, bl.ActualizarValorItems(Db.Modelo(new { PresupuestoGeneralId = id, ItemsParametizar = new List<dynamic> { Db.Modelo(new { ItemId = item, ValorMes = 1200m }) } })).State);
            dynamic itemLeido = ((IEnumerable<dynamic>)((dynamic)Db.Filas(bl.ListarItems<dynamic, dynamic, dynamic>(id).Result).Single()).Items).Single();
            // Worked through: the company shares add up to 60 + 40 = 100, the unit's 25 stays out
            // of PorcentajeAcumulado, and all three shares are listed under Porcentajes.
            Assert.Equal((1200m, 100m, 3), ((decimal)itemLeido.ValorMes, (decimal)itemLeido.PorcentajeAcumulado, ((IEnumerable<dynamic>)itemLeido.Porcentajes).Count()));

            // Feeding a month again replaces its value.
            dynamic Mes(decimal valor) => Db.Modelo(new { PresupuestoGeneralId = id, ItemsAlimentacion = new List<dynamic> { Db.Modelo(new { ItemId = item, Mes = 1, Valor = valor }) } });
            Assert.Equal(TransactionState.Ok, bl.Alimentar(Mes(100m)).State);
            Assert.Equal(TransactionState.Ok, bl.Alimentar(Mes(110m)).State);
            // Both the plain feed tree and the Metas feed tree must show one month 1 entry holding
            // 110, so the second feed replaced the first instead of adding a row.
            foreach (var arbol in new[] { bl.ListarAlimentacionItems<dynamic, dynamic, dynamic>(id), bl.ListarAlimentacionItemsMetas<dynamic, dynamic, dynamic>(id) })
            {
                dynamic meses = ((IEnumerable<dynamic>)((dynamic)Db.Filas(arbol.Result).Single()).Items).Single().Meses;
                Assert.Equal(110m, (decimal)((IEnumerable<dynamic>)meses).Single().Valor);
            }
        }
    }
}
