/*
 * Runs one request lifecycle against two BL classes, which differ here only in the group table
 * passed in. Ciclo receives a factory that builds the BL from a session, so the same steps run for
 * each class. Because bl is dynamic, calls bind at run time and results are cast back to
 * Transaction or string. Each run inserts its own users, group and department. It then creates and
 * edits a request, attaches a contact, a responsible, a note and a status, checks the listing,
 * removes the contact and closes the request.
 */
using BL.Trafico;
using BL.Tests.Parametrizacion;
using PPE.Utils;

namespace BL.Tests.Trafico
{
    /// <summary>
    /// A client or pending request (the two classes share their calls) taken through its life: created in
    /// a group and department, edited, listed with its contact, responsible, last note and status, and closed.
    /// </summary>
    static class SolicitudDeGrupo
    {
        public static void Ciclo(Func<dynamic, dynamic> nuevo, string tablaGrupos)
        {
            var nombreResponsable = Db.Unico("Responsable");
            // The responsible gets a known name so that BuscarContacto can later find them by it
            // in NombreCompleto.
            long usuarioId = Escenario.Usuario(), responsable = Escenario.Usuario(nombreResponsable);
            long grupo = Db.Insertar(tablaGrupos, new { Nombre = Db.Unico("Grupo") });
            long depto = Db.Insertar("ges_deptos_trafico", new { Nombre = Db.Unico("Depto") });
            dynamic bl = nuevo(Db.Sesion(usuarioId));
            Assert.Contains(grupo, Db.Filas(((Transaction)bl.ConsultarGrupos<dynamic>()).Result).Select(f => Convert.ToInt64(f["Value"])));
            Assert.Contains(depto, Db.Filas(((Transaction)bl.ConsultarDepartamentos<dynamic>()).Result).Select(f => Convert.ToInt64(f["Value"])));
            // The state list has exactly three rows.
            Assert.Equal(3, Db.Filas(((Transaction)bl.ConsultarEstados<dynamic>()).Result).Count);
            Assert.Contains(responsable, Db.Filas(((Transaction)bl.ListarOpcionesPersonasNoUsuarios<dynamic>()).Result).Select(f => Convert.ToInt64(f["Value"])));

            var titulo = Db.Unico("Pedido");
            // Dates are passed as day/month/year strings. Result is the new request's id.
            Transaction ts = bl.Crear(Db.Modelo(new { UsuarioId = usuarioId, DeptoId = depto, EstadoId = 1L, GruposId = grupo, Titulo = titulo, FechaEntrega = "20/12/2031" }));
            Assert.Equal(TransactionState.Ok, ts.State);
            long id = (long)ts.Result;
            ts = bl.Editar(Db.Modelo(new { IdSolicitud = id, DeptoId = depto, EstadoId = 1L, GruposId = grupo, Titulo = titulo + "E", FechaEntrega = "21/12/2031" }));
            Assert.Equal(TransactionState.Ok, ts.State);
            // The generic Editar overload reads the request back by id and shows the edited title.
            Assert.Equal(titulo + "E", (string)((dynamic)((Transaction)bl.Editar<dynamic>(id)).Result).Titulo);

            Assert.Equal(TransactionState.Ok, ((Transaction)bl.CrearContacto(Db.Modelo(new
            {
                IdSolicitud = id, Cargo = "Gerente", PrimerNombre = "Luz", SegundoNombre = "", PrimerApellido = "Mar", SegundoApellido = (string)null,
                CorreoElectronico = "l@localhost", Telefono = "1", Celular = "2", FechaCumpleanos = new DateTime(1990, 1, 2)
            }))).State);
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.CrearResponsable(Db.Modelo(new { IdSolicitud = id, UsuarioId = responsable }))).State);
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.CrearObservacion(Db.Modelo(new { IdSolicitud = id, UsuarioId = usuarioId, Observacion = "Llamar" }))).State);
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.CrearStatus(Db.Modelo(new { IdSolicitud = id, UsuarioId = usuarioId, Status = "En curso" }))).State);

            // Listing takes a state, the group ids as ints, the user and a search. The one request
            // in this new group is the only row.
            ts = bl.Listar<dynamic, dynamic>(1L, new[] { (int)grupo }, usuarioId, Catalogo.Buscar(null));
            Assert.Equal(1, ts.RecordsTotal);
            dynamic fila = Db.Filas(ts.Result).Single();
            // The contact's name joins first name and first surname. An empty second name and a
            // null second surname leave exactly "Luz Mar".
            Assert.Equal("Luz Mar", (string)Db.Filas((object)fila.Contactos).Single()["Nombre"]);
            Assert.Single(Db.Filas((object)fila.Responsables));
            // The row carries the note and the status just added.
            Assert.Equal(("Llamar", "En curso"), ((string)fila.Observacion, (string)fila.Status));
            Assert.Equal(1, ((Transaction)bl.HistoricoStatus<dynamic>(id, Catalogo.Buscar(null))).RecordsTotal);
            Assert.Equal("Llamar", (string)Db.Filas(((Transaction)bl.HistoricoObservacion<dynamic>(id, Catalogo.Buscar(null))).Result).Single()["Observacion"]);

            ts = bl.ListarContactos<dynamic>(id, Catalogo.Buscar(null));
            long contacto = Convert.ToInt64(Db.Filas(ts.Result).Single()["ContactoId"]);
            Assert.Equal(nombreResponsable, (string)Db.Filas(((Transaction)bl.BuscarContacto<dynamic>(nombreResponsable)).Result).Single()["NombreCompleto"]);
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.EliminarContacto(contacto)).State);
            Assert.Equal(0, ((Transaction)bl.ListarContactos<dynamic>(id, Catalogo.Buscar(null))).RecordsTotal);

            // Closed, it leaves the open list for the closed one.
            Assert.Equal(TransactionState.Ok, ((Transaction)bl.CambiarEstado(Db.Modelo(new { Id = id, Estado = 2L }))).State);
            // Here the group filter is 0 instead of the group id, and the closed request is found
            // only under state 2.
            Assert.Equal(0, ((Transaction)bl.Listar<dynamic, dynamic>(1L, new[] { 0 }, usuarioId, Catalogo.Buscar(null))).RecordsTotal);
            Assert.Equal(1, ((Transaction)bl.Listar<dynamic, dynamic>(2L, new[] { 0 }, usuarioId, Catalogo.Buscar(null))).RecordsTotal);
        }
    }

    public class TraficoClienteBlTests
    {
        /// <summary>
        /// Each test class runs the same cycle with its own BL constructor and group table.
        /// </summary>
        [Fact] public void Ciclo() => SolicitudDeGrupo.Ciclo(s => new TraficoClienteBl(s), "gen_grupos_clientes");
    }

    public class TraficoPendienteBlTests
    {
        [Fact] public void Ciclo() => SolicitudDeGrupo.Ciclo(s => new TraficoPendienteBl(s), "gen_grupos_pendientes");
    }
}
