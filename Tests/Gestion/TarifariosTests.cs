using BL.Gestion;
using BL.Tests.Parametrizacion;
using PPE.Utils;

namespace BL.Tests.Gestion
{
    public class TarifarioBlTests
    {
        readonly TarifarioBl bl = new TarifarioBl();
        readonly long empresa = Empresas.Nueva(ciudad: Cliente.Ciudad()), impuesto = Db.Insertar("par_impuestos", new { Nombre = "IVA", Descripcion = "IVA 19", Porcentaje = 19m });

        long Grupo(string nombre)
        {
            Assert.Equal(TransactionState.Ok, bl.CrearGrupoTarifario<dynamic>(empresa, Db.Modelo(new { Nombre = nombre })).State);
            return Convert.ToInt64(Db.Filas(bl.ConsultarGrupoTarifario<dynamic>(empresa, Catalogo.Buscar(nombre)).Result).Single()["Id"]);
        }

        long SubGrupo(long grupo, string nombre)
        {
            Assert.Equal(TransactionState.Ok, bl.CrearSubGrupoTarifario<dynamic>(empresa, Db.Modelo(new { NombreGrupo = grupo, SubNombre = nombre })).State);
            return Convert.ToInt64(Db.Filas(bl.ConsultarSubGrupoTarifario<dynamic>(empresa, Catalogo.Buscar(nombre)).Result).Single()["Id"]);
        }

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
            Assert.Equal("El nombre del grupo ya se adiciono.", bl.CrearGrupoTarifario<dynamic>(empresa, Db.Modelo(new { Nombre = nombre })).Message);
            Assert.Equal(nombre, Catalogo.Textos(bl.ConsultarListaGrupoTarifario<dynamic>(empresa)).Single());
            Assert.Equal(grupo, Convert.ToInt64(Db.Filas(bl.ConsultarListaGrupoTarifarioPorEmpresa<dynamic>(empresa, nombre).Result).Single()["id"]));
            Assert.Equal(empresa, Convert.ToInt64(((dynamic)bl.ConsultarTarifarioGrupoPorId<dynamic>(grupo).Result).EmpresaId));

            long sub = SubGrupo(grupo, "Impresos");
            Assert.NotEqual(TransactionState.Ok, bl.CrearSubGrupoTarifario<dynamic>(empresa, Db.Modelo(new { NombreGrupo = grupo, SubNombre = "Impresos" })).State);
            Assert.Equal("Impresos", Catalogo.Textos(bl.ConsultarSubgruposPorGrupos<dynamic>(grupo)).Single());
            Assert.Equal(grupo, Convert.ToInt64(((dynamic)bl.ConsultarTarifarioSubGrupoPorId<dynamic>(sub).Result).NombreGrupo));

            long item = Item(sub, "Volante");
            Assert.Equal("El nombre del item ya se adiciono a este subgrupo.", bl.CrearItemTarifario(Db.Modelo(new { Item = "Volante", SubNombre = sub, Tarifas = 1m, Volumen = 0m, DescuentosAdicionales = 0m, Impuesto = impuesto })).Message);
            dynamic fila = Db.Filas(bl.ConsultarItemTarifario<dynamic>(empresa, Catalogo.Buscar("IVA 19")).Result).Single();
            Assert.Equal(("Volante", 19m), ((string)fila.Item, (decimal)fila.Valor));
            Assert.Equal((sub, grupo, 1L), (Convert.ToInt64(((dynamic)bl.ConsultarTarifarioItemPorId<dynamic>(item).Result).SubGrupoId), grupo, Convert.ToInt64(((dynamic)bl.ConsultarTarifarioItemPorId<dynamic>(item).Result).ParPaisId)));
            Assert.Equal(item, Convert.ToInt64(Db.Filas(bl.ConsultarListaItemsTarifarioPorGrupo<dynamic>(grupo, "Vol", null).Result).Single()["id"]));

            // Editing an item retires it and stores a new one; a name used by another item of the subgroup is refused.
            Item(sub, "Afiche");
            dynamic cambio = Db.Modelo(new { Id = item, Item = "Afiche", SubGrupoId = sub, Tarifa = 120m, Volumen = 2m, DescuentosAdicionales = 0m, Impuesto = impuesto });
            Assert.Equal("El nombre del item ya se adiciono a este subgrupo.", bl.EditarTarifarioItem(cambio).Message);
            cambio.Item = "Volante grande";
            Assert.Equal(TransactionState.Commit, bl.EditarTarifarioItem(cambio).State);
            Assert.Equal(120m, (decimal)((dynamic)Db.Filas(bl.ConsultarItemTarifario<dynamic>(empresa, Catalogo.Buscar("Volante")).Result).Single()).Tarifas);

            Assert.Equal(TransactionState.Ok, bl.EliminarTarifarioItemPorId<dynamic>(Convert.ToInt64(Db.Filas(bl.ConsultarItemTarifario<dynamic>(empresa, Catalogo.Buscar("Afiche")).Result).Single()["Id"])).State);
            Assert.Equal(1, bl.ConsultarItemTarifario<dynamic>(empresa, Catalogo.Buscar(null)).RecordsTotal);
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
            Assert.Equal(TransactionState.Commit, bl.EditarTarifarioGrupo<dynamic, dynamic>(Db.Modelo(new { Id = grupo, EmpresaId = empresa, Nombre = nombre })).State);
            dynamic fila = Db.Filas(bl.ConsultarItemTarifario<dynamic>(empresa, Catalogo.Buscar(null)).Result).Single();
            Assert.Equal((nombre, "Impresos", "Volante"), ((string)fila.NombreGrupo, (string)fila.SubNombre, (string)fila.Item));

            long nuevoGrupo = Convert.ToInt64(Db.Filas(bl.ConsultarGrupoTarifario<dynamic>(empresa, Catalogo.Buscar(nombre)).Result).Single()["Id"]);
            long nuevoSub = Convert.ToInt64(Db.Filas(bl.ConsultarSubGrupoTarifario<dynamic>(empresa, Catalogo.Buscar("Impresos")).Result).Single()["Id"]);
            Assert.Equal(TransactionState.Commited, bl.EditarTarifarioSubGrupo<dynamic>(Db.Modelo(new { Id = nuevoSub, EmpresaId = empresa, NombreGrupo = nuevoGrupo, SubNombre = "Impresos color" })).State);
            fila = Db.Filas(bl.ConsultarItemTarifario<dynamic>(empresa, Catalogo.Buscar(null)).Result).Single();
            Assert.Equal(("Impresos color", "Volante", 100m), ((string)fila.SubNombre, (string)fila.Item, (decimal)fila.Tarifas));
        }

        [Fact]
        public void TarifasDeProveedoresYClientes()
        {
            long item = Item(SubGrupo(Grupo(Db.Unico("Grupo")), "Impresos"), "Volante");
            var fijo = new Proveedor();
            var porRango = new Proveedor();
            var cliente = new Cliente();
            long valor = Db.Insertar("ges_tarifarios_items_valores", new { GesTarifarioItemId = item, GesProveedorId = fijo.Id, Tipo = 1, Valor = 80m, Volumen = 3m });
            Db.Insertar("ges_tarifarios_items_impuestos", new { GesTarifaItemValorId = valor, ParImpuestoId = impuesto });
            Db.Insertar("ges_tarifarios_items_valores", new
            {
                GesTarifarioItemId = item, GesProveedorId = porRango.Id, Tipo = 2,
                Rango = "[{\"Minimo\":1,\"Maximo\":10,\"Valor\":90,\"Volumen\":1},{\"Minimo\":11,\"Maximo\":100,\"Valor\":70,\"Volumen\":2}]"
            });
            Db.Insertar("ges_tarifarios_items_valores", new { GesTarifarioItemId = item, GesClienteId = cliente.Id, Valor = 150m });

            Assert.Equal(new[] { fijo.Nombre, porRango.Nombre }.OrderBy(n => n), Catalogo.Textos(bl.ConsultarListaProveedoresPorTarifario<dynamic>(item)));
            Assert.Equal(80d, TarifarioBl.ConsultarTarifaInternaItemPorId(item, fijo.Id));
            Assert.Equal(150d, TarifarioBl.ConsultarTarifaExternaItemPorId(item, cliente.Id));
            Assert.Equal(150d, (double)bl.CargarTarifaExternaPorId<dynamic>(fijo.Id, item, 5, cliente.Id).Result);
            Assert.Equal(Tuple.Create(80d, 3f, impuesto), bl.CargarTarifaPorId<dynamic>(fijo.Id, item, 5).Result);
            // A rate by ranges takes the range that holds the quantity.
            Assert.Equal(Tuple.Create(70d, 2f, 0L), bl.CargarTarifaPorId<dynamic>(porRango.Id, item, 50).Result);
        }
    }
}
