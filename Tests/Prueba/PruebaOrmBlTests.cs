/*
 * Runs PruebaOrmBl's operations and checks their effect by counting par_paises rows by name before
 * and after. The "par_paises" collection keeps these tests from running alongside others in that
 * collection.
 */
using BL.Prueba;

namespace BL.Tests.Prueba
{
    [Collection("par_paises")]
    public class PruebaOrmBlTests
    {
        /// <summary>
        /// Counts exact name matches, so rows from earlier runs only shift the baseline.
        /// </summary>
        static long Contar(string nombre) => Db.Valor<long>("SELECT COUNT(*) FROM par_paises WHERE Nombre = @nombre", new { nombre });

        [Fact]
        public void InsertarYTransaction()
        {
            long antes = Contar("PruebaORM"), antes2 = Contar("PruebaORM2");
            PruebaOrmBl.Insertar();
            Assert.Equal(antes + 1, Contar("PruebaORM"));
            PruebaOrmBl.Transaction();
            // The row inserted in the transaction is renamed by its update before the commit.
            Assert.Equal(antes2 + 1, Contar("PruebaORM2"));
            // No row is left under the intermediate name.
            Assert.Equal(0, Contar("PruebaORM1"));
        }

        [Fact]
        public void ConsultarYConsultarLista()
        {
            // Only checks that both queries run without throwing.
            PruebaOrmBl.Consultar<dynamic>();
            PruebaOrmBl.ConsultarLista<dynamic>();
        }
    }
}
