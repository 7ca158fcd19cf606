using System.Dynamic;
using PPE.Utils;

namespace BL.Tests.Parametrizacion
{
    /// <summary>A catalogue row taken through its BL's calls, as the front end does.</summary>
    static class Catalogo
    {
        public static RequestDT Buscar(string texto) => new RequestDT { search = new RequestDT.SearchDT { value = texto }, length = 10 };

        /// <summary>Every row, in one page.</summary>
        public static RequestDT Todo() => new RequestDT();

        /// <summary>The anonymous object's values with those of another laid over them, as a dynamic model.</summary>
        public static dynamic Modelo(object valores, object mas = null)
        {
            IDictionary<string, object> m = Db.Modelo(valores);
            if (mas != null)
                foreach (var p in mas.GetType().GetProperties()) m[p.Name] = p.GetValue(mas);
            return m;
        }

        /// <summary>
        /// Crear makes a row (a second one of the same name is refused when duplicado), Listar finds it
        /// by part of its name, Consultar reads it back and Editar renames it. Returns the row's id.
        /// </summary>
        public static long Ciclo(dynamic bl, string tabla, object extra = null, bool duplicado = true, Func<long, Transaction> consultar = null,
            TransactionState exito = TransactionState.Ok)
        {
            var nombre = Db.Unico("Cat");
            dynamic model = Modelo(new { Nombre = nombre }, extra);
            Transaction ts = bl.Crear(model);
            Assert.Equal(exito, ts.State);
            long id = Db.Valor<long>($"SELECT Id FROM {tabla} WHERE Nombre = @nombre", new { nombre });
            if (duplicado)
                Assert.NotEqual(TransactionState.Ok, ((Transaction)bl.Crear(model)).State);

            ts = bl.Listar<dynamic>(Buscar(nombre.Substring(2)));
            Assert.Equal(exito, ts.State);
            Assert.Equal(1, ts.RecordsTotal);
            Assert.Equal(id, Convert.ToInt64(Db.Filas(ts.Result).Single()["Id"]));

            ts = consultar != null ? consultar(id) : bl.Consultar<dynamic>(id);
            Assert.Equal(exito, ts.State);
            Assert.Equal(nombre, (string)((dynamic)ts.Result).Nombre);

            ts = bl.Editar(Modelo(new { Id = id, Nombre = nombre + "E", Estado = 1 }, extra));
            Assert.Equal(exito, ts.State);
            Assert.Equal(nombre + "E", Db.Valor<string>($"SELECT Nombre FROM {tabla} WHERE Id = @id", new { id }));
            return id;
        }

        /// <summary>
        /// Options of one parent (a country, a department, a category): the parent's active row is
        /// among them, its inactive row and another parent's row are not.
        /// </summary>
        public static void OpcionesPorPadre(string tabla, string columna, Func<long, Transaction> listar)
        {
            long padre = Db.Insertar("par_paises", new { Nombre = Db.Unico("Padre") });
            string activo = Db.Unico("Activo"), inactivo = Db.Unico("Inactivo"), otro = Db.Unico("Otro");
            var sql = $"INSERT INTO {tabla} (Nombre, {columna}, Estado) VALUES (@nombre, @padre, @estado)";
            DAL.ADB.Insert(sql, new { nombre = activo, padre, estado = 1 });
            DAL.ADB.Insert(sql, new { nombre = inactivo, padre, estado = 0 });
            DAL.ADB.Insert(sql, new { nombre = otro, padre = padre + 1000000, estado = 1 });
            Opciones(listar(padre), activo, inactivo);
            Assert.DoesNotContain(otro, Textos(listar(padre)));
        }

        /// <summary>The Text of each option, whatever the case of its column's name.</summary>
        public static List<string> Textos(Transaction ts) =>
            Db.Filas(ts.Result).Select(f => (string)f.Single(c => c.Key.Equals("Text", StringComparison.OrdinalIgnoreCase)).Value).ToList();

        /// <summary>
        /// The name check used where Crear does not refuse a duplicate itself: an active row's name is
        /// taken, an inactive row's name is free.
        /// </summary>
        public static void Existe(string tabla, Func<string, bool> existe)
        {
            string activo = Db.Unico("Activo"), inactivo = Db.Unico("Inactivo");
            Db.Insertar(tabla, new { Nombre = activo, Estado = 1 });
            Db.Insertar(tabla, new { Nombre = inactivo, Estado = 0 });
            Assert.True(existe(activo));
            Assert.False(existe(inactivo));
        }

        /// <summary>The options' texts, which must hold the active row's name and not the inactive one's.</summary>
        public static void Opciones(Transaction ts, string activo, string inactivo)
        {
            Assert.Equal(TransactionState.Ok, ts.State);
            var textos = Textos(ts);
            Assert.Contains(activo, textos);
            Assert.DoesNotContain(inactivo, textos);
        }
    }
}
