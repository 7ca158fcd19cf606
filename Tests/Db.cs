using System.Dynamic;
using DAL;

namespace BL.Tests
{
    /// <summary>Rows and models for the tests: unique values, made through ADB where the BL has no operation for them.</summary>
    public static class Db
    {
        static long contador = DateTime.Now.Ticks % 1000000000;

        public static string Unico(string prefijo) => prefijo + Interlocked.Increment(ref contador);

        public static long Insertar(string tabla, object valores)
        {
            var columnas = valores.GetType().GetProperties().Select(p => p.Name).ToList();
            return ADB.Insert($"INSERT INTO {tabla} ({string.Join(", ", columnas)}) VALUES ({string.Join(", ", columnas.Select(c => "@" + c))})", valores).Value;
        }

        public static T Valor<T>(string sql, object param = null) => ADB.Query<T>(sql, param);

        /// <summary>An ExpandoObject with the anonymous object's properties, as the BL's dynamic models and session.</summary>
        public static dynamic Modelo(object valores)
        {
            IDictionary<string, object> m = new ExpandoObject();
            foreach (var p in valores.GetType().GetProperties()) m[p.Name] = p.GetValue(valores);
            return m;
        }

        public static dynamic Sesion(long usuarioId = 1) => Modelo(new { Id = usuarioId, IpAddress = "127.0.0.1", UserAgent = "tests" });

        /// <summary>The rows of a Transaction's Result as dictionaries.</summary>
        public static List<IDictionary<string, object>> Filas(object result) =>
            ((System.Collections.IEnumerable)result).Cast<IDictionary<string, object>>().ToList();

        /// <summary>Lists a catalogue through the call and checks that a new active row is among the options and an inactive one is not.</summary>
        public static void ListaOpcionesActivas(string tabla, Func<PPE.Utils.Transaction> listar, object extra = null)
        {
            var activo = Unico("Activo");
            var inactivo = Unico("Inactivo");
            Insertar(tabla, new { Nombre = activo });
            long id = Insertar(tabla, new { Nombre = inactivo });
            ADB.Update($"UPDATE {tabla} SET Estado = 0 WHERE Id = @id", new { id });
            var ts = listar();
            Assert.Equal(PPE.Utils.TransactionState.Ok, ts.State);
            var textos = Filas(ts.Result).Select(f => (string)f.Single(c => c.Key.Equals("Text", StringComparison.OrdinalIgnoreCase)).Value).ToList();
            Assert.Contains(activo, textos);
            Assert.DoesNotContain(inactivo, textos);
        }
    }
}
