// Opens the configured database (BL_CONNECTION_STRING) and runs a few jobs end to end.
using BL.General;
using PPE.Security;

var acceso = new ControlAccesoBl();
var login = acceso.ValidarUsuarioPassword("admin", Cryptography.Encrypt("admin"));
Console.WriteLine($"ValidarUsuarioPassword(admin): {login.State} - {login.Message}");

var datos = acceso.ConsultarDatosUsuario<dynamic>("admin");
dynamic usuario = datos.Result;
Console.WriteLine($"ConsultarDatosUsuario(admin): {usuario.NombreCompleto}, rol {usuario.Rol}, empresa {usuario.Empresa}");

var fecha = new GeneralBl().ConsultarFechaActual();
Console.WriteLine($"ConsultarFechaActual: {fecha.Result}, año {GeneralBl.ConsultarAnioActual()}");
