/*
 * Tests ImpuestoBl over par_impuestos. The Impuesto helper inserts a tax row for a country, a tax
 * type and a percentage, and Valores reads the Value column of an options result as ids, so lists
 * can be compared with the ids that Impuesto returned. The options test creates its own country,
 * so only rows inserted here can appear in its lists.
 */
using BL.Parametrizacion;
using PPE.Utils;

namespace BL.Tests.Parametrizacion
{
    public class ImpuestoBlTests
    {
        // gen_tipos_impuestos: 1 rentable (REN), 2 ordenable (ORD), 3 retención.
        static long Impuesto(long paisId, long tipo, decimal porcentaje, int estado = 1) =>
            Db.Insertar("par_impuestos", new { Nombre = Db.Unico("Imp"), ParPaisId = paisId, GenTipoImpuestoId = tipo, Porcentaje = porcentaje, Estado = estado });

        static List<long> Valores(Transaction ts) => Db.Filas(ts.Result).Select(f => Convert.ToInt64(f["Value"])).ToList();

        [Fact] public void Ciclo() => Catalogo.Ciclo(new ImpuestoBl(), "par_impuestos", new { PaisId = 1L, TipoImpuestoId = 2L, Porcentaje = 19m });

        [Fact]
        public void OpcionesPorTipo()
        {
            long pais = Db.Insertar("par_paises", new { Nombre = Db.Unico("Pais") });
            // The inactive row (Estado 0) is of type 2 like the ordenable one, so the type lists
            // must also leave out inactive rows.
            long ordenable = Impuesto(pais, 2, 19), rentable = Impuesto(pais, 1, 4), retencion = Impuesto(pais, 3, 2.5m), inactivo = Impuesto(pais, 2, 5, 0);
            var bl = new ImpuestoBl();
            // The full list is sorted before the comparison, so the order in which the Bl returns
            // the rows does not matter.
            Assert.Equal(new[] { ordenable, rentable, retencion }, Valores(bl.ListarOpcionesPorPais<dynamic>(pais)).OrderBy(v => v));
            Assert.Equal(new[] { ordenable }, Valores(bl.ListarOpcionesOrdenablesPorPais<dynamic>(pais)));
            // The option text ends with the percentage at four decimals: 19 is shown as "
            // 19.0000%".
            Assert.EndsWith(" 19.0000%", (string)Db.Filas(bl.ListarOpcionesOrdenablesPorPais<dynamic>(pais).Result).Single()["Text"]);
            Assert.Equal(new[] { rentable }, Valores(bl.ListarOpcionesRentablesPorPais<dynamic>(pais)));
            Assert.Equal(new[] { retencion }, Valores(bl.ListarRetencionesPorPais<dynamic>(pais)));
        }

        [Fact]
        public void ListarRetencionesEmpresaDaElPorcentajeDeLaRetencion()
        {
            long retencion = Impuesto(1, 3, 2.5m);
            var fila = Db.Filas(new ImpuestoBl().ListarRetencionesEmpresa<dynamic>(retencion.ToString()).Result).Single();
            Assert.Equal(retencion, Convert.ToInt64(fila["Id"]));
            Assert.Equal(2.5m, Convert.ToDecimal(fila["Value"]));
        }

        [Fact]
        public void Porcentajes()
        {
            long id = Impuesto(1, 2, 19);
            // ConsultarPorcentaje returns the stored percentage as it is, 19 here.
            Assert.Equal(19, (int)new ImpuestoBl().ConsultarPorcentaje(id).Result);
            // The static lookup returns a fraction instead: 2.5 % comes back as 0.025, compared to
            // five decimal places.
            Assert.Equal(0.025f, ImpuestoBl.ConsultarPorcentajePorId(Impuesto(1, 3, 2.5m)), 5);
        }
    }
}
