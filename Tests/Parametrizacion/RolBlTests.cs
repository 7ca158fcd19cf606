/*
 * Tests roles and their permission tree. Permiso inserts a bare permission row, Modelo wraps the
 * role's fields together with six per-module permission lists, and PermisosActivos reads the
 * role's active links from ges_roles_permisos in id order, so they compare directly with expected
 * lists. The role tests cover creation with permissions, replacement of permissions on edit, name
 * checks against other roles and deactivation; PermisoBl's test builds a small tree under a module
 * and reads it both whole and for one role.
 */
using BL.Parametrizacion;
using PPE.Utils;

namespace BL.Tests.Parametrizacion
{
    public class RolBlTests
    {
        static long Permiso() => Db.Insertar("ges_permisos", new { Nombre = Db.Unico("Permiso") });

        // The role model as the front end sends it: a list of permission ids for each module, null where none is chosen.
        static dynamic Modelo(object valores, List<long> parametrizacion = null, List<long> gestion = null, List<long> trafico = null) =>
            Catalogo.Modelo(valores, new
            {
                ListaPermisosParametrizacion = parametrizacion, ListaPermisosGestion = gestion, ListaPermisosTrafico = trafico,
                ListaPermisosHorasHombre = (List<long>)null, ListaPermisosProduccion = (List<long>)null, ListaPermisosReportes = (List<long>)null
            });

        static List<long> PermisosActivos(long rolId) =>
            DAL.ADB.QueryList<long>("SELECT GesPermisoId FROM ges_roles_permisos WHERE GesRolId = @rolId AND Estado = 1 ORDER BY GesPermisoId", new { rolId });

        [Fact]
        public void CrearEditarConPermisos()
        {
            long p1 = Permiso(), p2 = Permiso(), p3 = Permiso();
            var nombre = Db.Unico("Rol");
            var bl = new RolBl(Db.Sesion());
            // p1 goes in the parametrization list and p2 in the management list; both must end up
            // linked to the role.
            Assert.Equal(TransactionState.Ok, bl.Crear(Modelo(new { Nombre = nombre }, new List<long> { p1 }, new List<long> { p2 })).State);
            // The same name a second time is refused, even with no permissions.
            Assert.NotEqual(TransactionState.Ok, bl.Crear(Modelo(new { Nombre = nombre })).State);
            long id = Db.Valor<long>("SELECT Id FROM ges_roles WHERE Nombre = @nombre", new { nombre });
            Assert.Equal(new List<long> { p1, p2 }, PermisosActivos(id));

            var ts = bl.Listar<dynamic>(Catalogo.Buscar(nombre));
            Assert.Equal(1, ts.RecordsTotal);
            Assert.Equal(nombre, (string)((dynamic)bl.Consultar<dynamic>(id).Result).Nombre);

            // Editing replaces the role's permissions with the lists given.
            Assert.Equal(TransactionState.Ok, bl.Editar(Modelo(new { Id = id, Nombre = nombre + "E" }, trafico: new List<long> { p3 })).State);
            // p1 and p2 are no longer active links; only p3, sent in the traffic list, remains.
            Assert.Equal(new List<long> { p3 }, PermisosActivos(id));
            Assert.Equal(nombre + "E", Db.Valor<string>("SELECT Nombre FROM ges_roles WHERE Id = @id", new { id }));
        }

        [Fact]
        public void EditarRechazaNombreDeOtroRolActivo()
        {
            var bl = new RolBl(Db.Sesion());
            var otro = Db.Unico("Rol");
            Db.Insertar("ges_roles", new { Nombre = otro });
            long id = Db.Insertar("ges_roles", new { Nombre = Db.Unico("Rol") });
            Assert.NotEqual(TransactionState.Ok, bl.Editar(Modelo(new { Id = id, Nombre = otro })).State);
            // ExisteNombre(name, id) finds the other role that holds the name and ignores the role
            // given by id.
            Assert.True(RolBl.ExisteNombre(otro, id));
            Assert.False(RolBl.ExisteNombre(otro + "x", id));
        }

        [Fact]
        public void CambiarEstadoLiberaElNombre()
        {
            var nombre = Db.Unico("Rol");
            long id = Db.Insertar("ges_roles", new { Nombre = nombre });
            Assert.True(RolBl.ExisteRol(nombre));
            // CambiarEstado needs only Id and Estado in its model.
            Assert.Equal(TransactionState.Ok, new RolBl().CambiarEstado(Catalogo.Modelo(new { Id = id, Estado = 0 })).State);
            Assert.Equal(0, Db.Valor<int>("SELECT Estado FROM ges_roles WHERE Id = @id", new { id }));
            // After deactivation ExisteRol no longer finds the name, so a new role may use it.
            Assert.False(RolBl.ExisteRol(nombre));
        }
    }

    public class PermisoBlTests
    {
        [Fact]
        public void ArbolDelModuloYDelRol()
        {
            // The module id is derived from a fresh permission id, so each run uses its own module
            // number.
            long modulo = Db.Insertar("ges_permisos", new { Nombre = Db.Unico("Modulo") }) + 1000000;
            // Only the root carries the module id; the other permissions hang beneath it through
            // GesPermisoPadreId.
            long raiz = Db.Insertar("ges_permisos", new { Nombre = "Raiz", GesModuloId = modulo });
            long hijo = Db.Insertar("ges_permisos", new { Nombre = "Hijo", GesPermisoPadreId = raiz });
            long inactivo = Db.Insertar("ges_permisos", new { Nombre = "Inactivo", GesPermisoPadreId = raiz, Estado = 0 });
            long nieto = Db.Insertar("ges_permisos", new { Nombre = "Nieto", GesPermisoPadreId = hijo });
            long rol = Db.Insertar("ges_roles", new { Nombre = Db.Unico("Rol") });
            // Only Hijo is linked to the role.
            Db.Insertar("ges_roles_permisos", new { GesRolId = rol, GesPermisoId = hijo });

            var ts = new PermisoBl().Listar<dynamic>(modulo);
            Assert.Equal(TransactionState.Ok, ts.State);
            dynamic r = Db.Filas(ts.Result).Single();
            // The module's tree has a single top node, the root.
            Assert.Equal(raiz, (long)r.id);
            // The full tree also lists the inactive child.
            Assert.Equal(new[] { hijo, inactivo }, ((IEnumerable<dynamic>)r.children).Select(c => (long)c.id).OrderBy(i => i));

            // For a role only active permissions are shown, each marked when the role holds it.
            r = Db.Filas(new PermisoBl().ListarPoRol<dynamic>(modulo, rol).Result).Single();
            // For the role the inactive child is left out, so Hijo is the root's only child.
            dynamic h = ((IEnumerable<dynamic>)r.children).Single();
            Assert.Equal(hijo, (long)h.id);
            // Hijo is linked to the role, so it is checked (1); Nieto is not linked, so it reads 0
            // even though its parent is linked.
            Assert.Equal(1, Convert.ToInt32(h.@checked));
            dynamic n = ((IEnumerable<dynamic>)h.children).Single();
            Assert.Equal(nieto, (long)n.id);
            Assert.Equal(0, Convert.ToInt32(n.@checked));
        }
    }
}
