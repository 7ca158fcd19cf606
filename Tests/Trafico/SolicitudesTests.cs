/*
 * Covers TraficoAdministrativoBl and SolicitudPendienteBl, both built without a session, so user
 * ids travel inside the models. Each test starts from a new Solicitud. It inserts a director, a
 * traffic department linked to that director and a requirement type, then creates one request with
 * one attached file and keeps its id. Tests list that request and add status entries as the
 * director. They also change its mark, state or contacts and read the results back through
 * listings and history queries.
 */
using BL.Trafico;
using BL.Tests.Parametrizacion;
using PPE.Utils;

namespace BL.Tests.Trafico
{
    /// <summary>An administrative request to a traffic department that has a director, made through TraficoAdministrativoBl.Crear.</summary>
    public class Solicitud
    {
        /// <summary>
        /// Field initializers run before the constructor body, so UsuarioId and Titulo are already
        /// set when the request is created. Later searches use Titulo to find just this request.
        /// </summary>
        public readonly long UsuarioId = Escenario.Usuario(), DirectorId, DeptoId, RequerimientoId, Id;
        public readonly string Titulo = Db.Unico("Solicitud");

        public Solicitud()
        {
            // Only a first name and a first surname are set, so lists that name the director show
            // "Dora Díaz". The email is what ListaCorreosDirectoresDepto returns.
            long persona = Db.Insertar("ges_personas", new { PrimerNombre = "Dora", PrimerApellido = "Díaz", Correo = "dora@localhost" });
            DirectorId = Db.Insertar("ges_usuarios", new { UserName = Db.Unico("u"), GesPersonaId = persona, GesEmpresaId = 1 });
            DeptoId = Db.Insertar("ges_deptos_trafico", new { Nombre = Db.Unico("Depto") });
            // Through this link the director appears as the request's responsible in the listing
            // and as the department's director.
            Db.Insertar("ges_deptos_trafico_directores", new { GesDeptoTraficoId = DeptoId, GesUsuarioId = DirectorId });
            RequerimientoId = Db.Insertar("ges_deptos_trafico_tipos_requerimientos", new { GesDeptoTraficoId = DeptoId, Nombre = "Compra" });
            // Result is the new request's id. SolicitudPendienteBl later lists the file's Path.
            Transaction ts = new TraficoAdministrativoBl().Crear<dynamic>(Db.Modelo(new
            {
                UsuarioId, FechaTrabajo = "15/12/2031", DeptoId, TipoRequerimiento = RequerimientoId, Observacion = "Sillas", Titulo,
                ListaArchivos = new List<dynamic> { Db.Modelo(new { OriginalName = "lista.pdf", Path = "s/lista.pdf" }) }
            }));
            Assert.Equal(TransactionState.Ok, ts.State);
            Id = (long)ts.Result;
        }
    }

    public class TraficoAdministrativoBlTests
    {
        [Fact]
        public void CrearListarResponderYCerrar()
        {
            var s = new Solicitud();
            var bl = new TraficoAdministrativoBl();
            var ts = bl.Listar<dynamic, dynamic>(1, s.UsuarioId, Catalogo.Buscar(s.Titulo));
            Assert.Equal(1, ts.RecordsTotal);
            dynamic fila = Db.Filas(ts.Result).Single();
            Assert.Equal("Dora Díaz", (string)Db.Filas((object)fila.Responsables).Single()["Nombre"]);
            Assert.Equal("Abierta", (string)fila.Estado);

            // Crear with a request id and a status adds a status entry by the director. The
            // listing then shows it as Status, and the history counts one.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { IdSolicitud = s.Id, UsuarioId = s.DirectorId, Status = "En compra" }))).State);
            Assert.Equal("En compra", (string)((dynamic)Db.Filas(bl.Listar<dynamic, dynamic>(0, s.UsuarioId, Catalogo.Buscar(s.Titulo)).Result).Single()).Status);
            Assert.Equal(1, bl.HistoricoStatus<dynamic>(s.Id, Catalogo.Buscar(null)).RecordsTotal);
            // Searched by its author, who has no middle name or second surname, the history names them.
            Assert.Equal("Dora Díaz", (string)Db.Filas(bl.HistoricoStatus<dynamic>(s.Id, Catalogo.Buscar("Dora")).Result).Single()["Empleado"]);

            // Closing moves the request from the state 1 list to the state 2 list. CambiarEstado
            // with 3 then moves it to the state 3 list.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.CierreSolicitud(Db.Modelo(new { Observacion = "Listo", UsuarioId = s.DirectorId, SolicitudId = s.Id }))).State);
            Assert.Equal(0, bl.Listar<dynamic, dynamic>(1, s.UsuarioId, Catalogo.Buscar(null)).RecordsTotal);
            Assert.Equal(1, bl.Listar<dynamic, dynamic>(2, s.UsuarioId, Catalogo.Buscar(null)).RecordsTotal);
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.CambiarEstado(Db.Modelo(new { s.Id, Estado = 3 }))).State);
            Assert.Equal(1, bl.Listar<dynamic, dynamic>(3, s.UsuarioId, Catalogo.Buscar(null)).RecordsTotal);
        }

        [Fact]
        public void DepartamentosDirectoresYRequerimientos()
        {
            var s = new Solicitud();
            var bl = new TraficoAdministrativoBl();
            // ConsultarEmpresas returns options whose Values include the department id inserted
            // above.
            Assert.Contains(s.DeptoId, Db.Filas(bl.ConsultarEmpresas<dynamic>().Result).Select(f => Convert.ToInt64(f["Value"])));
            Assert.Equal("Dora Díaz", (string)Db.Filas(bl.ListarDirectores<dynamic>(s.DeptoId).Result).Single()["Text"]);
            // ListaDirectoresDepto returns rows directly, not a Transaction, so Single() applies
            // to the call itself.
            Assert.Equal(s.DirectorId, Convert.ToInt64(((dynamic)bl.ListaDirectoresDepto<dynamic>(s.DeptoId).Single()).GesUsuarioId));
            Assert.Equal(s.RequerimientoId, Convert.ToInt64(Db.Filas(bl.ListaRequerimientos<dynamic>(s.DeptoId).Result).Single()["Value"]));
            // This query takes the request id, not the department id, and yields the department
            // director's email.
            Assert.Equal("dora@localhost", (string)((dynamic)bl.ListaCorreosDirectoresDepto<dynamic>(s.Id).Single()).Correo);
            long calificacion = Db.Insertar("gen_tareas_administrativas_solicitud_calificacion", new { Nombre = "Buena" });
            Assert.Contains(calificacion, Db.Filas(bl.ListaCalificacion<dynamic>().Result).Select(f => Convert.ToInt64(f["Value"])));
        }
    }

    public class SolicitudPendienteBlTests
    {
        [Fact]
        public void MarcarResponderYContactos()
        {
            var s = new Solicitud();
            var bl = new SolicitudPendienteBl();
            // A new request has no mark (id 1), which the mark filter 2 lists.
            var ts = bl.Listar<dynamic>(1, 2, s.UsuarioId, Catalogo.Buscar(s.Titulo));
            Assert.Equal(1, ts.RecordsTotal);
            Assert.Equal("s/lista.pdf", (string)Db.Filas(ts.Result).Single()["Path"]);

            long marca = Db.Insertar("gen_trafico_solicitudes_pendientes_marca", new { Nombre = Db.Unico("Marca") });
            Assert.Contains(marca, Db.Filas(bl.ConsultarMarcas<dynamic>().Result).Select(f => Convert.ToInt64(f["Value"])));
            // Id 1 is never offered among the selectable marks.
            Assert.DoesNotContain(1L, Db.Filas(bl.ConsultarMarcas<dynamic>().Result).Select(f => Convert.ToInt64(f["Value"])));
            // EditarMarca takes a list of request ids; here it holds one.
            Assert.Equal(TransactionState.Ok, bl.EditarMarca(marca, new List<long> { s.Id }).State);
            Assert.Equal(0, bl.Listar<dynamic>(1, 2, s.UsuarioId, Catalogo.Buscar(s.Titulo)).RecordsTotal);
            // Once marked, the request leaves filter 2 and shows under filters 0, 0 with the new
            // MarcaId.
            Assert.Equal(marca, Convert.ToInt64(Db.Filas(bl.Listar<dynamic>(0, 0, s.UsuarioId, Catalogo.Buscar(s.Titulo)).Result).Single()["MarcaId"]));

            Assert.Equal(TransactionState.Ok, ((Transaction)bl.Crear(Db.Modelo(new { IdSolicitud = s.Id, UsuarioId = s.DirectorId, Status = "Revisada" }))).State);
            Assert.Equal("Revisada", (string)Db.Filas(bl.HistoricoStatus<dynamic>(s.Id, Catalogo.Buscar(null)).Result).Single()["Status"]);
            Assert.Equal(1, bl.HistoricoStatus<dynamic>(s.Id, Catalogo.Buscar("Revis")).RecordsTotal);
            // The status added through Crear appears in the pending listing as StatusDir.
            Assert.Equal("Revisada", (string)((dynamic)Db.Filas(bl.Listar<dynamic>(0, 0, s.UsuarioId, Catalogo.Buscar(s.Titulo)).Result).Single()).StatusDir);

            Assert.Equal(TransactionState.Ok, ((Transaction)bl.CrearContacto(Db.Modelo(new { Nombre = "Pedro", Cargo = "Jefe", Correo = "p@localhost", Direccion = "Calle", Fijo = "1", Celular = "2", IdSolicitud = s.Id }))).State);
            long contacto = Convert.ToInt64(Db.Filas(bl.ListarContactos<dynamic>(s.Id, Catalogo.Buscar(null)).Result).Single()["ContactoId"]);
            // The edit model is keyed by ContactoId, not IdSolicitud. The generic overload then
            // reads the edited contact back.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.EditarContacto(Db.Modelo(new { Nombre = "Pedro P", Cargo = "Jefe", Correo = "p@localhost", Direccion = "Calle", Fijo = "1", Cel = "2", ContactoId = contacto }))).State);
            Assert.Equal("Pedro P", (string)((dynamic)bl.EditarContacto<dynamic>(contacto).Result).Nombre);
            // The listing row counts the request's contacts.
            Assert.Equal(1L, Convert.ToInt64(((dynamic)Db.Filas(bl.Listar<dynamic>(0, 0, s.UsuarioId, Catalogo.Buscar(s.Titulo)).Result).Single()).TotalContactos));
            Assert.Equal(TransactionState.Ok, bl.EliminarContacto(contacto).State);
            Assert.Equal(0, bl.ListarContactos<dynamic>(s.Id, Catalogo.Buscar(null)).RecordsTotal);
        }

        [Fact]
        public void LinkLogo()
        {
            // Needs no request: a company row with a logo is read back by company id.
            long empresa = Db.Insertar("ges_empresas", new { NombreComercial = Db.Unico("Empresa"), Logo = "logo.png" });
            Assert.Equal("logo.png", (string)((dynamic)new SolicitudPendienteBl().LinkLogo<dynamic>(empresa).Result).Logo);
        }
    }
}
