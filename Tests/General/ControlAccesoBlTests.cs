/*
 * Tests ControlAccesoBl's login, user data lookups, company and permission lookups, and its
 * password-reset flow. NuevoUsuario builds the rows each test needs directly through Db.Insertar:
 * a person with a unique document, a new role, and a user. The stored password is
 * Cryptography.Encrypt("clave"), so a login passes the same hash the BL compares against. Each
 * test creates its own user, so the tests do not depend on one another or on their order.
 */
using BL.General;
using DAL;
using PPE.Security;
using PPE.Utils;

namespace BL.Tests.General
{
    public class ControlAccesoBlTests
    {
        // A person with an active user of a new role; returns the user's id and name.
        static (long usuarioId, string userName, string documento, long rolId) NuevoUsuario(string correo = "u@localhost", int estado = 1)
        {
            var documento = Db.Unico("D");
            long personaId = Db.Insertar("ges_personas", new { Documento = documento, NombreCompleto = "Persona " + documento, Correo = correo });
            long rolId = Db.Insertar("ges_roles", new { Nombre = Db.Unico("Rol") });
            var userName = Db.Unico("user");
            // Estado 1 marks the user as active, while estado 0 is used to test refusal.
            // GesEmpresaId 1 is the company whose name ConsultarDatosUsuario is expected to return
            // as "Agencia".
            long usuarioId = Db.Insertar("ges_usuarios", new { UserName = userName, Password = Cryptography.Encrypt("clave"), GesPersonaId = personaId, GesRolId = rolId, GesEmpresaId = 1, Estado = estado });
            return (usuarioId, userName, documento, rolId);
        }

        [Fact]
        public void ValidarUsuarioPassword()
        {
            var u = NuevoUsuario();
            var bl = new ControlAccesoBl();
            Assert.Equal(TransactionState.Ok, bl.ValidarUsuarioPassword(u.userName, Cryptography.Encrypt("clave")).State);
            // Only "not Ok" is asserted, so any failure state passes.
            Assert.NotEqual(TransactionState.Ok, bl.ValidarUsuarioPassword(u.userName, Cryptography.Encrypt("otra")).State);
        }

        [Fact]
        public void ValidarUsuarioPasswordRechazaUsuarioInactivo()
        {
            // The password is correct, so the refusal can only come from the inactive state.
            var u = NuevoUsuario(estado: 0);
            Assert.NotEqual(TransactionState.Ok, new ControlAccesoBl().ValidarUsuarioPassword(u.userName, Cryptography.Encrypt("clave")).State);
        }

        [Fact]
        public void ConsultarDatosUsuario()
        {
            var u = NuevoUsuario();
            var ts = new ControlAccesoBl().ConsultarDatosUsuario<dynamic>(u.userName);
            Assert.Equal(TransactionState.Ok, ts.State);
            dynamic datos = ts.Result;
            Assert.Equal(u.usuarioId, (long)datos.Id);
            Assert.Equal(u.rolId, (long)datos.RolId);
            Assert.Equal("Agencia", (string)datos.Empresa);
        }

        [Fact]
        public void ConsultarEmpresasYPermisos()
        {
            var u = NuevoUsuario();
            long empresaId = Db.Insertar("ges_empresas", new { NombreComercial = Db.Unico("Empresa") });
            // The new user and role have no other links, so each lookup below must return exactly
            // one row. Assert.Single depends on that.
            Db.Insertar("ges_usuarios_empresas", new { GesUsuarioId = u.usuarioId, GesEmpresaId = empresaId });
            var permiso = Db.Unico("Permiso");
            long permisoId = Db.Insertar("ges_permisos", new { Nombre = permiso });
            Db.Insertar("ges_usuarios_permisos", new { GesUsuarioId = u.usuarioId, GesPermisoId = permisoId });
            // The permission is linked to both the user and the user's role, so it is found by
            // user and by role alike.
            Db.Insertar("ges_roles_permisos", new { GesRolId = u.rolId, GesPermisoId = permisoId });
            var bl = new ControlAccesoBl();

            var empresas = Db.Filas(bl.ConsultarEmpresasPorUsuario<dynamic>(u.usuarioId).Result);
            Assert.Equal(empresaId, Convert.ToInt64(Assert.Single(empresas)["EmpresaId"]));
            Assert.Equal(permiso, Assert.Single(Db.Filas(bl.ConsultarPermisosPorUsuario<dynamic>(u.usuarioId).Result))["Nombre"]);
            Assert.Equal(permiso, Assert.Single(Db.Filas(bl.ConsultarPermisosPorRol<dynamic>(u.rolId).Result))["Nombre"]);
        }

        [Fact]
        public void RestablecerPasswordDeCodigoANuevaPassword()
        {
            var u = NuevoUsuario();
            var bl = new ControlAccesoBl();
            Assert.Equal(u.usuarioId, ControlAccesoBl.ConsultarUsuarioIdPorDocumento(u.documento));

            // The reset code comes back in Result.Codigo. That one code is then validated, mapped
            // back to the user, and used to set a plain password. The BL must store that password
            // hashed, because the next login passes Encrypt("nueva").
            var ts = bl.RestablecerPassword<dynamic>(u.documento);
            Assert.Equal(TransactionState.Ok, ts.State);
            string codigo = ((dynamic)ts.Result).Codigo;
            Assert.Equal(TransactionState.Ok, bl.ValidarCodigoRestablecerPassword(codigo).State);
            Assert.Equal(u.usuarioId, ControlAccesoBl.ConsultarUsuarioIdPorCodigoRestablecerPassword(codigo));

            Assert.Equal(TransactionState.Ok, bl.EstablecerNuevaPassword(Db.Modelo(new { Codigo = codigo, Password = "nueva" })).State);
            Assert.Equal(TransactionState.Ok, bl.ValidarUsuarioPassword(u.userName, Cryptography.Encrypt("nueva")).State);
            // The code is spent once the new password is set.
            Assert.NotEqual(TransactionState.Ok, bl.ValidarCodigoRestablecerPassword(codigo).State);
            // The spent code cannot set another password either.
            Assert.NotEqual(TransactionState.Ok, bl.EstablecerNuevaPassword(Db.Modelo(new { Codigo = codigo, Password = "otra" })).State);
        }

        [Fact]
        public void RestablecerPasswordRechazaDocumentoSinUsuarioYUsuarioSinCorreo()
        {
            var bl = new ControlAccesoBl();
            Assert.Null(ControlAccesoBl.ConsultarUsuarioIdPorDocumento(Db.Unico("X")));
            // A document with no user gives a null id, and the reset is refused before any code
            // exists.
            Assert.NotEqual(TransactionState.Ok, bl.RestablecerPassword<dynamic>(Db.Unico("X")).State);
            var sinCorreo = NuevoUsuario(correo: null);
            var ts = bl.RestablecerPassword<dynamic>(sinCorreo.documento);
            Assert.NotEqual(TransactionState.Ok, ts.State);
            // A user whose person has no Correo is refused, with a message that mentions Correo.
            Assert.Contains("Correo", ts.Message);
        }

        [Fact]
        public void ElSuperAdministradorNoRestablecePassword()
        {
            // The lookup by document "1" must give null, so no reset can start from that document.
            Assert.Null(ControlAccesoBl.ConsultarUsuarioIdPorDocumento("1"));
        }
    }
}
