/*
 * Checks the pie-chart indicators of work orders for one scenario company. Each query comes back
 * as rows of indexLabel and y, which Torta checks for Ok and turns into a label-to-count map. One
 * order is left in state 1 and one is moved to state 2, so the counts can be split by state. All
 * queries run over today's date, and the expected labels are read from the database, not assumed.
 */
using BL.Reportes;
using BL.Tests.Trafico;
using PPE.Utils;

namespace BL.Tests.Reportes
{
    public class IndicadoresTraficoBlTests
    {
        static Dictionary<string, long> Torta(Transaction ts)
        {
            Assert.Equal(TransactionState.Ok, ts.State);
            // A duplicate label would make ToDictionary throw.
            return Db.Filas(ts.Result).ToDictionary(f => (string)f["indexLabel"], f => Convert.ToInt64(f["y"]));
        }

        // Drilling down a company's work orders: by company, by state, by client, by executive, by product.
        [Fact]
        public void OrdenesPorEmpresaEstadoClienteYAsesor()
        {
            var e = new Escenario();
            e.Ot();
            long cerrada = e.Ot();
            // This order is asserted below under "Cerrada"; the other stays "Abierta".
            DAL.ADB.Update("UPDATE tra_ordenes_trabajo SET GenEstadoOrdenTrabajoId = 2 WHERE Id = @cerrada", new { cerrada });
            // Linking the session user to the company lets "0" resolve to it.
            Db.Insertar("ges_usuarios_empresas", new { GesUsuarioId = e.UsuarioId, GesEmpresaId = e.EmpresaId });
            // Today in dd/MM/yyyy serves as both the start and the end of the range.
            string hoy = DateTime.Now.ToString("dd/MM/yyyy"), empresa = e.EmpresaId.ToString(), cliente = e.ClienteId.ToString();
            string nombreEmpresa = Db.Valor<string>("SELECT NombreComercial FROM ges_empresas WHERE Id = @EmpresaId", new { e.EmpresaId });
            string nombreCliente = Db.Valor<string>("SELECT NombreComercial FROM ges_clientes WHERE Id = @ClienteId", new { e.ClienteId });
            string ejecutivo = Db.Valor<string>("SELECT p.PrimerNombre FROM ges_usuarios u JOIN ges_personas p ON p.Id = u.GesPersonaId WHERE u.Id = @EjecutivoId", new { e.EjecutivoId });
            var bl = new IndicadoresTraficoBl(e.Sesion);

            Assert.Equal(new Dictionary<string, long> { [nombreEmpresa] = 2 }, Torta(bl.ListarOrdenesTrabajoPorEmpresas<dynamic>(empresa, hoy, hoy)));
            // "0" takes the companies of the user in session.
            Assert.Equal(new Dictionary<string, long> { [nombreEmpresa] = 2 }, Torta(bl.ListarOrdenesTrabajoPorEmpresas<dynamic>("0", hoy, hoy)));
            // A range without the orders gives an empty result.
            Assert.Empty(Torta(bl.ListarOrdenesTrabajoPorEmpresas<dynamic>(empresa, "01/01/2000", "31/12/2000")));
            Assert.Equal(new Dictionary<string, long> { ["Abierta"] = 1, ["Cerrada"] = 1 }, Torta(bl.ListarEstadosOtPorEmpresa<dynamic>(empresa, hoy, hoy)));
            // With "2" as argument, one of the two orders is counted for the client.
            Assert.Equal(new Dictionary<string, long> { [nombreCliente] = 1 }, Torta(bl.ListarClientesEstadosOt<dynamic>(empresa, "2", hoy, hoy)));
            Assert.Equal(new Dictionary<string, long> { [ejecutivo] = 1 }, Torta(bl.ListaAsesoresPorCliente<dynamic>(empresa, cliente, hoy, hoy, "1")));
            // The drill-down counts one order by product, under the product name "Producto".
            Assert.Equal(new Dictionary<string, long> { ["Producto"] = 1 }, Torta(bl.ListarOtPorAsesores<dynamic>(empresa, e.EjecutivoId.ToString(), hoy, hoy, "1", cliente)));
        }
    }
}
