/*
 * Reads and writes client requests and the rows attached to them: contacts, responsible users,
 * status notes and observations. It also supplies Value/Text option lists for groups, departments,
 * states and users. Every method builds parameterized SQL for the static ADB helper and returns a
 * Transaction carrying Result, State, Message and, for paged lists, RecordsTotal. Most methods
 * catch exceptions and return them as Message without setting State to Ok. Crear and
 * Editar(dynamic) instead roll back an explicit database transaction and rethrow. The paged
 * listings first count the filtered rows and fetch a page only when that count is positive.
 */
using DAL;
using System;
using System.Collections.Generic;
using System.Linq;
using PPE.Utils;

namespace BL.Trafico

{
    /// <summary>
    /// Holds no state between calls apart from the optional session. Each method opens its own
    /// queries, so the methods can be called in any order.
    /// </summary>
    public class TraficoClienteBl
    {
        #region Variables Globales
        /// <summary>
        /// Only CrearContacto reads this, taking Id, IpAddress and UserAgent from it for the audit
        /// columns of a new contact row.
        /// </summary>
        private dynamic _sesion;

        /// <summary>
        /// The session may be left null when CrearContacto is not used. If it is null,
        /// CrearContacto's member reads fail inside its try block and come back as the
        /// Transaction's Message.
        /// </summary>
        public TraficoClienteBl(dynamic sesion = null)
        {
            _sesion = sesion;
        }
        #endregion

        #region Crear Solicitud

        //Retorna los grupos de la BD
        public Transaction ConsultarGrupos<T>()
        {
            // Only rows with Estado = 1 are returned, with Id and Nombre aliased to Value and
            // Text; those aliases are the column names that T is filled from.
            Transaction ta = new Transaction();
            try
            {
                string sql = "SELECT Id AS Value, Nombre AS Text " +
                            " FROM gen_grupos_clientes " +
                            " WHERE Estado = 1 ";

                var list = ADB.QueryList<T>(sql);
                ta = new Transaction
                {
                    Result = list,
                    State = TransactionState.Ok
                };
            }
            catch (Exception e)
            {
                // On failure the caller gets the Transaction created before the try, with only
                // Message filled in and State not set to Ok.
                ta.Message = e.Message;
            }
            return ta;
        }
        //Retorna los departamenots de la BD
        public Transaction ConsultarDepartamentos<T>()
        {
            // Same shape as the group list: active departments as Value/Text pairs. Their Ids are
            // what Crear and Editar store in GesDepartamentoId.
            Transaction ta = new Transaction();
            try
            {
                string sql = "SELECT Id AS Value, Nombre AS Text " +
                            " FROM ges_deptos_trafico " +
                            " WHERE Estado = 1 ";

                var list = ADB.QueryList<T>(sql);
                ta = new Transaction
                {
                    Result = list,
                    State = TransactionState.Ok
                };

                ta = new Transaction
                {
                    Result = list,
                    State = TransactionState.Ok
                };
            }
            catch (Exception e)
            {
                ta.Message = e.Message;
            }
            return ta;
        }
        //Retorna los estados
        public Transaction ConsultarEstados<T>()
        {
            // The Ids returned here are the values stored in GenTareaClienteSolicitudEstadoId by
            // Crear, Editar and CambiarEstado. Listar's estadoId filter refers to the same values.
            Transaction ta = new Transaction();
            try
            {
                string sql = "SELECT Id AS Value, Nombre AS Text " +
                            " FROM gen_tareas_administrativas_solicitudes_estados " +
                            " WHERE Estado = 1 ";

                List<T> list = ADB.QueryList<T>(sql);
                ta = new Transaction
                {
                    Result = list,
                    State = TransactionState.Ok
                };

                ta = new Transaction
                {
                    Result = list,
                    State = TransactionState.Ok
                };
            }
            catch (Exception e)
            {
                ta.Message = e.Message;
            }
            return ta;
        }

        /// <summary>
        /// Inserts a new request inside an explicit database transaction. The model must expose
        /// UsuarioId, DeptoId, EstadoId, GruposId and Titulo; a missing member fails at runtime
        /// binding inside the try.
        /// </summary>
        public Transaction Crear(dynamic model)
        {

            var sql = "	INSERT INTO tra_tarea_cliente_solicitud " +
                      "  (GesUsuarioId, " +
                      "  GesDepartamentoId, " +
                      "  GenTareaClienteSolicitudEstadoId, " +
                      "  GenGruposSolicitudesClientesId, " +
                      "  Titulo) " +
                      "  VALUES " +
                      "  (@GesUsuarioId, " +
                      "  @GesDepartamentoId ,"+
                      "@GenTareaClienteSolicitudEstadoId, " +
                      "@GenGruposSolicitudesClientesId, "+
                      "@Titulo" +
                      "   )";
            // The transaction is obtained before the try so that the catch block can roll it back.
            var myTransaction = ADB.GetTransaction();
            var tc = new Transaction();

            try
            {
                var p = new
                {
                    GesUsuarioId = model.UsuarioId,
                    GesDepartamentoId = model.DeptoId,
                    GenTareaClienteSolicitudEstadoId = model.EstadoId,
                    GenGruposSolicitudesClientesId = model.GruposId,
                    Titulo = model.Titulo
                };

                // The insert runs on myTransaction, and the commit happens only after it succeeds.
                // Insert's return value becomes Result and is passed back to the caller as the new
                // request's id.
                var id = ADB.Insert(sql, p, myTransaction );
                ADB.Commit(myTransaction);
                tc = new Transaction { Result = id, State = TransactionState.Ok, Message = "Transacción finalizada correctamente." };
            }
            catch (Exception e)
            {
                // After the rollback the exception is rethrown. The caller therefore receives the
                // exception itself, not this Transaction with its Message.
                ADB.Rollback(myTransaction);

                tc.Message = e.Message;
                throw;
            }

            return tc;
        }
        #endregion

        #region Editar Solicitud

        /// <summary>
        /// Loads one request for editing. The aliases EstadoId, DeptoId, Titulo and GruposId match
        /// the member names that Editar(dynamic) later reads from its model, so the same shape can
        /// go out and come back.
        /// </summary>
        public Transaction Editar<T>(long id)
        {
            var ts = new Transaction();
            try
            {
                string sql = " SELECT  tra.GenTareaClienteSolicitudEstadoId as EstadoId, tra.GesDepartamentoId as DeptoId, " +
                             " tra.Titulo as Titulo, tra.GenGruposSolicitudesClientesId as GruposId" +
                             " FROM  tra_tarea_cliente_solicitud tra " +
                             " WHERE  tra.Id = @IdSolicitud";
                var p = new { IdSolicitud = id };
                // Query<T> yields a single T for the request Id rather than a list.
                var resultado = ADB.Query<T>(sql, p);
                ts.Result = resultado;
                ts.State = TransactionState.Ok;
            }
            catch (Exception e)
            {
                ts.Message = e.Message;
            }
            return ts;
        }

        /// <summary>
        /// Updates a request's department, state, group and title inside an explicit transaction,
        /// rolling back and rethrowing on error just as Crear does.
        /// </summary>
        public Transaction Editar(dynamic model)
        {

            var sql = " UPDATE tra_tarea_cliente_solicitud SET " +
                      " GesDepartamentoId = @GesDepartamentoId, " +
                      "  GenTareaClienteSolicitudEstadoId = @GenTareaClienteSolicitudEstadoId, " +
                      " GenGruposSolicitudesClientesId = @GenGruposSolicitudesClientesId, " +
                      " Titulo = @Titulo " +
                      " WHERE Id = @Id";
            var myTransaction = ADB.GetTransaction();
            var tc = new Transaction();

            try
            {
                // The row is chosen by model.IdSolicitud. GesUsuarioId is not in the SET list, so
                // the creating user of the request never changes here.
                var p = new
                {
                    GesDepartamentoId = model.DeptoId,
                    GenTareaClienteSolicitudEstadoId = model.EstadoId,
                    GenGruposSolicitudesClientesId = model.GruposId,
                    Titulo = model.Titulo,
                    Id = model.IdSolicitud

                };

                // Result holds whatever Update returns for this statement, not the request id.
                var id = ADB.Update(sql, p, myTransaction);
                ADB.Commit(myTransaction);
                tc = new Transaction { Result = id, State = TransactionState.Ok, Message = "Transacción finalizada correctamente." };
            }
            catch (Exception e)
            {
                ADB.Rollback(myTransaction);

                tc.Message = e.Message;
                throw;
            }

            return tc;
        }
        #endregion

        #region Listar Solicitudes
        /// <summary>
        /// Returns one page of the given user's requests, plus the total number of rows that match
        /// the filters. Each row is then enriched with its contacts, its latest responsible user,
        /// its latest observation and its latest status.
        /// </summary>
        public Transaction Listar<T, R>(long estadoId, int[] grupoId, long usuarioId, RequestDT request)
        {
            var ts = new Transaction();
            try
            {
                string sqlCount = "SELECT COUNT(*) ";
                string sqlBase = " FROM tra_tarea_cliente_solicitud soli " +
                                 " INNER JOIN ges_usuarios us ON soli.GesUsuarioId = us.Id " +
                                 " INNER JOIN ges_personas per ON us.GesPersonaId = per.Id " +
                                 " INNER JOIN gen_grupos_clientes grupos ON soli.GenGruposSolicitudesClientesId = grupos.Id " +
                                 " INNER JOIN ges_deptos_trafico dep ON soli.GesDepartamentoId = dep.Id " +
                                 " INNER JOIN gen_tareas_administrativas_solicitudes_estados est ON " +
                                 " soli.GenTareaClienteSolicitudEstadoId = est.Id";

                // Every query in this method is limited to the requests created by usuarioId.
                string filter = " WHERE soli.GesUsuarioId = @UsuarioId";
                // Only estadoId values 1, 2 and 3 add a state condition. Any other value, such as
                // 0, leaves requests of every state in the result.
                if (estadoId == 1)
                {
                    filter = filter + " AND GenTareaClienteSolicitudEstadoId = 1 ";
                }
                else if (estadoId == 2)
                {
                    filter = filter + " AND GenTareaClienteSolicitudEstadoId = 2 ";
                }
                else if (estadoId == 3)
                {
                    filter = filter + " AND GenTareaClienteSolicitudEstadoId = 3 ";
                }

                // The group Ids are joined into an IN list. For example, {2, 5} becomes "2,5",
                // giving grupos.id IN (2,5). Only an array that is exactly {0} joins to "0" and
                // skips the group filter.
                var grupo = String.Join(",", grupoId.ToArray());
                if (grupo != "0")
                    filter = filter + " AND grupos.id IN (" + grupo + ") ";
                var search = request.search.value;

                // The same @Search pattern is compared against the creation time, the creator's
                // first name and surname, the title, the id, the department name and the group
                // name.
                if (!string.IsNullOrEmpty(search))
                {
                    filter += " AND ( soli.FechaHora LIKE @Search OR per.PrimerNombre LIKE @Search " +
                              "OR per.PrimerApellido LIKE @Search OR soli.Titulo LIKE @Search OR soli.Id LIKE @Search " +
                              "OR dep.Nombre LIKE @Search OR grupos.Nombre LIKE @Search )";
                }

                // The count uses the same FROM, JOIN and WHERE text as the page query but without
                // ORDER or LIMIT. RecordsTotal is therefore the full filtered count, not the size
                // of the page.
                var sqlFinal = sqlCount + " " + sqlBase + " " + filter;

                int countResult;
                var listResult = new List<T>();
                // Search is always bound, even when the filter has no @Search. With a null or
                // empty search it becomes "%%", which the SQL never references.
                var parameters = new { Search = "%" + search + "%", UsuarioId = usuarioId };
                countResult = ADB.Query<int>(sqlFinal, parameters);

                // When nothing matches, no page query runs. Result is an empty list and
                // RecordsTotal is 0.
                if (countResult > 0)
                {
                    // FechaCreacion is formatted year-first on a 12-hour clock with AM/PM. The
                    // history lists use a day-first format instead.
                    string sql = " SELECT soli.Id AS Id, soli.Titulo as Titulo, " +
                                 " dep.Nombre AS Departamento, grupos.Nombre as Grupo," +
                                 "DATE_FORMAT(soli.FechaHora,'%Y-%m-%d %h:%i:%s %p') AS FechaCreacion, " +
                                 " est.Nombre AS Estado, est.Id as EstadoId ";
                    //Contruir lista
                    string limit = request.SqlLimit;
                    // The order and limit clauses come from the request as text and are appended
                    // after the filter, order first, then limit.
                    string orden = request.SqlOrder;

                    var sqlList = sql + " " + sqlBase + " " + filter + " " + orden + " " + limit;
                    var paramList = new { Search = "%" + search + "%", UsuarioId = usuarioId };
                    List<T> row = ADB.QueryList<T>(sqlList, paramList);
                    // listResult and row are the same list, so the fields added to each item in
                    // the loop below show up in the returned Result.
                    listResult = row;
                    

                    List<R> listaContactosResponsables = new List<R>();
                    string observacion = "";
                    string status = "";
                    // Each row costs four more queries. A page of 10 rows therefore takes 1 count
                    // + 1 page + 40 detail queries, 42 round trips in all.
                    foreach (dynamic item in row)
                    {
                        var id = item.Id;
                        // Only active contacts (Estado = 1) are listed, in insertion order by
                        // contact Id.
                        sqlList = " SELECT contacto.NombreCompleto AS Nombre " +
                                  " FROM tra_tarea_cliente_solicitud_contacto contacto " +
                                  " INNER JOIN tra_tarea_cliente_solicitud soli ON soli.Id = contacto.TraTareaClienteId " +
                                  " WHERE soli.Id = @Id AND contacto.Estado = 1 ORDER BY contacto.Id ";
                        var listaMontaje = new { Id = id };
                        listaContactosResponsables = ADB.QueryList<R>(sqlList, listaMontaje);
                        // Assigning new members to item requires each T to accept Contactos,
                        // Responsables, Observacion and Status through dynamic binding. If it does
                        // not, the binder throws and only Message is returned.
                        item.Contactos = listaContactosResponsables;
                        
                        // ORDER BY resp.Id DESC LIMIT 1 keeps only the most recently inserted
                        // active responsible user, so Responsables holds at most one entry. R must
                        // be fillable from a column named Nombre, as in the contacts query.
                        sqlList = " SELECT CONCAT(per.PrimerNombre, ' ', per.PrimerApellido) AS Nombre " +
                                  " FROM tra_tarea_cliente_solicitud_responsable resp " +
                                  " INNER JOIN tra_tarea_cliente_solicitud soli ON soli.Id = resp.TraTareaClienteSolicitudId " +
                                  " INNER JOIN ges_usuarios usu ON resp.GesUsuarioId = usu.Id " +
                                  " INNER JOIN ges_personas per ON usu.GesPersonaId = per.Id " +
                                  " WHERE soli.Id = @Id AND resp.Estado = 1 ORDER BY resp.Id DESC LIMIT 1 ";
                        var responsable = new { Id = id };
                        listaContactosResponsables = ADB.QueryList<R>(sqlList, responsable);
                        item.Responsables = listaContactosResponsables;


                        // Takes only the newest active observation's text. The full list comes
                        // from HistoricoObservacion.
                        sqlList = " SELECT observ.Observacion AS Observacion " +
                                  " FROM tra_tarea_cliente_solicitud_observacion observ " +
                                  " WHERE observ.TraTareaClienteSolicitudId = @Id " +
                                  " AND observ.Estado = 1 ORDER BY observ.Id DESC LIMIT 1 ";
                        var responsable2 = new { Id = id };
                        observacion = ADB.Query<string>(sqlList, responsable2);
                        // A request with no observation gets "" rather than null, so every row
                        // carries a string.
                        if (observacion == null) observacion = "";
                        item.Observacion = observacion;

                        // Works the same way as the observation: the newest active status text, or
                        // "" when none exists.
                        sqlList = " SELECT stat.Status AS Status " +
                                  " FROM tra_tarea_cliente_solicitud_status stat " +
                                  " WHERE stat.TraTareaClienteSolicitudId = @Id " +
                                  " AND stat.Estado = 1 ORDER BY stat.Id DESC LIMIT 1 ";
                        var responsable3 = new { Id = id };
                        status = ADB.Query<string>(sqlList, responsable3);
                        if (status == null) status = "";
                        item.Status = status;
                    }
                }

                // The new Transaction replaces ts only after all the detail queries succeed. A
                // failure partway through leaves the earlier ts with just Message filled in.
                ts = new Transaction
                {
                    Result = listResult,
                    RecordsTotal = countResult,
                    State = TransactionState.Ok
                };

            }
            catch (Exception e)
            {
                ts.Message = e.Message;
            }
            return ts;
        }

        #endregion

        #region Contactos
        /// <summary>
        /// Pages through the active contacts of one request. This query has no text search and no
        /// caller-chosen ordering.
        /// </summary>
        public Transaction ListarContactos<T>(long solicitudId, RequestDT request)
        {
            var ts = new Transaction();
            try
            {
                string sqlCount = "SELECT COUNT(*) ";
                string sqlBase = " FROM " +
                                 " tra_tarea_cliente_solicitud_contacto cont ";

                // Estado = 1 leaves out contacts that EliminarContacto has switched off.
                string filter = "WHERE cont.TraTareaClienteId = @SolicitudId AND cont.Estado = 1 ";
                var search = request.search.value;
                var sqlFinal = sqlCount + " " + sqlBase + " " + filter;

                int countResult;
                var listResult = new List<T>();
                var parameters = new { SolicitudId = solicitudId };
                countResult = ADB.Query<int>(sqlFinal, parameters);

                if (countResult > 0)
                {
                    string sql = " SELECT cont.Id as ContactoId, cont.NombreCompleto as Nombre, cont.Cargo, cont.Correo as Correo, " +
                                 " cont.Telefono as Fijo, cont.Celular as Cel  ";

                    string limit = request.SqlLimit;
                    // The ordering is always by full name ascending, whatever order the request
                    // asks for. Its trailing space separates it from the appended limit.
                    string orden = " ORDER BY cont.NombreCompleto ASC ";

                    var sqlList = sql + " " + sqlBase + " " + filter + orden +limit;

                    var param = new {SolicitudId = solicitudId};
                    listResult = ADB.QueryList<T>(sqlList, param);
                }

                ts = new Transaction
                {
                    Result = listResult,
                    RecordsTotal = countResult,
                    State = TransactionState.Ok
                };

            }
            catch (Exception e)
            {
                ts.Message = e.Message;
            }
            return ts;
        }

        /// <summary>
        /// Removes a contact by setting its Estado to 0, not by deleting the row. Every listing
        /// that filters on Estado = 1 then skips it.
        /// </summary>
        public Transaction EliminarContacto(long id)
        {
            var tc = new Transaction();

            try
            {
                long estado = 0;
                var sql = " UPDATE tra_tarea_cliente_solicitud_contacto SET Estado = @Estado WHERE Id = @ContactoId";

                var p = new { Estado = estado , ContactoId = id};

                var result = ADB.Update(sql, p);
                // When no row has that Id, Update's result is not positive. The returned
                // Transaction then has neither State set to Ok nor any Message.
                if (result > 0)
                {
                    tc.State = TransactionState.Ok;
                    tc.Message = "Transacción finalizada correctamente.";
                }
            }
            catch (Exception e)
            {
                tc.Message = e.Message;
            }
            return tc;
        }

        /// <summary>
        /// Searches active people by full name, matching anywhere in the name. For example, the
        /// term "an" becomes the pattern "%an%". A null term also yields "%%", which matches every
        /// non-null name.
        /// </summary>
        public Transaction BuscarContacto<T>(string term)
        {
            var ts = new Transaction();
            try
            {
                string sql = "SELECT Id, NombreCompleto FROM ges_personas WHERE Estado = 1 AND NombreCompleto LIKE @Busqueda " +
                             " ";
                var p = new { Busqueda = "%"+term+"%"};
                var result = ADB.QueryList<T>(sql, p);
                ts = new Transaction { Result = result, State = TransactionState.Ok };
            }
            catch (Exception e)
            {
                ts.Message = e.Message;
            }
            return ts;
        }

        #endregion

        #region Status

        /// <summary>
        /// Adds a status note to a request, recorded as written by model.UsuarioId.
        /// </summary>
        public Transaction CrearStatus(dynamic model)
        {
            var tc = new Transaction();

            try
            {
                // New rows are stored with Estado = 1, which is what Listar's latest-status query
                // and HistoricoStatus require to show them.
                long estado = 1;
               

                string sql = " INSERT INTO tra_tarea_cliente_solicitud_status " +
                             " ( TraTareaClienteSolicitudId, " +
                             " GesUsuarioId, " +
                             " Status, " +
                             " Estado) " +
                             " VALUES " +
                             " ( " +
                             " @SolicitudId, " +
                             " @GesUsuarioId, " +
                             " @Status, @Estado)";
                var p = new
                {
                    SolicitudId = model.IdSolicitud,
                    GesUsuarioId = model.UsuarioId,
                    Status = model.Status,
                    Estado = estado
                };
                var result = ADB.Insert(sql, p);
                // State becomes Ok only when Insert returns a positive value. Otherwise the
                // Transaction is returned unchanged, with no Message.
                if (result > 0)
                {
                    tc.State = TransactionState.Ok;
                    tc.Message = "Transacción finalizada correctamente.";
                }
                
            }
            catch (Exception e)
            {
                tc.Message = e.Message;
            }
            return tc;
        }

        /// <summary>
        /// Assigns a responsible user by inserting a new active row. Earlier assignments are not
        /// deactivated; Listar shows only the newest one because it orders by descending Id.
        /// </summary>
        public Transaction CrearResponsable(dynamic model)
        {
            var tc = new Transaction();

            try
            {
                long estado = 1;
               
                string sql = " INSERT INTO tra_tarea_cliente_solicitud_responsable " +
                             " ( TraTareaClienteSolicitudId, " +
                             " GesUsuarioId, Estado )" +
                             " VALUES " +
                             " ( " +
                             " @SolicitudId, " +
                             " @GesUsuarioId, @Estado)";
                var p = new
                {
                    SolicitudId = model.IdSolicitud,
                    GesUsuarioId = model.UsuarioId,
                    Estado = estado
                };
                var result = ADB.Insert(sql, p);
                if (result > 0)
                {
                    tc.State = TransactionState.Ok;
                    tc.Message = "Transacción finalizada correctamente.";
                }
                
            }
            catch (Exception e)
            {
                tc.Message = e.Message;
            }
            return tc;
        }

        /// <summary>
        /// Pages through every status note of one request, with the author's name and a formatted
        /// time.
        /// </summary>
        public Transaction HistoricoStatus<T>(long solicitudId, RequestDT request)
        {
            var ts = new Transaction();
            try
            {
                string sqlCount = "SELECT COUNT(*) ";
                string sqlBase = " FROM " +
                                 " tra_tarea_cliente_solicitud_status stat " +
                                 " INNER JOIN ges_usuarios usu ON stat.GesUsuarioId = usu.Id " +
                                 " INNER JOIN ges_personas per ON usu.GesPersonaId = per.Id ";

                // The filter has no Estado condition, so notes of any Estado are counted and
                // listed here.
                string filter = "WHERE TraTareaClienteSolicitudId = @SolicitudId";
                var search = request.search.value;

                if (!string.IsNullOrEmpty(search))
                {
                    // The search is matched against the person's stored NombreCompleto and the raw
                    // FechaHora, not against the Empleado and FechaCreacion text that is
                    // displayed.
                    filter += " AND ( per.NombreCompleto LIKE @Search OR stat.FechaHora LIKE @Search )";
                }

                var sqlFinal = sqlCount + " " + sqlBase + " " + filter;

                int countResult;
                var listResult = new List<T>();
                var parameters = new { SolicitudId = solicitudId, Search = "%" + search + "%" };
                countResult = ADB.Query<int>(sqlFinal, parameters);

                if (countResult > 0)
                {
                    // CONCAT_WS skips NULL name parts, so Empleado stays filled for people
                    // missing a middle name or second surname.
                    string sql = " SELECT  stat.Id, CONCAT_WS(' ', per.PrimerNombre, per.SegundoNombre, per.PrimerApellido, per.SegundoApellido) as Empleado, " +
                                 " DATE_FORMAT(stat.FechaHora,'%d-%m-%Y %h:%i:%s %p') AS FechaCreacion, stat.Status AS Status  ";

                    // The order and limit come from the request, as in Listar. The count query
                    // leaves them out, so RecordsTotal covers all matching notes.
                    string limit = request.SqlLimit;
                    string orden = request.SqlOrder;
                    var sqlList = sql + " " + sqlBase + " " + filter + " " + orden + " " + limit;
                    var param = new { SolicitudId = solicitudId, Search = "%" + search + "%" };
                    listResult = ADB.QueryList<T>(sqlList, param);
                }

                ts = new Transaction
                {
                    Result = listResult,
                    RecordsTotal = countResult,
                    State = TransactionState.Ok
                };

            }
            catch (Exception e)
            {
                ts.Message = e.Message;
            }
            return ts;
        }

        #endregion

        #region Observaciones

        /// <summary>
        /// Adds an active observation to a request. Listar shows the newest one and
        /// HistoricoObservacion shows them all.
        /// </summary>
        public Transaction CrearObservacion(dynamic model)
        {
            var tc = new Transaction();

            try
            {
                long estado = 1;

                string sql = " INSERT INTO tra_tarea_cliente_solicitud_observacion " +
                             " ( TraTareaClienteSolicitudId, " +
                             " GesUsuarioId, " +
                             " Observacion, " +
                             " Estado) " +
                             " VALUES " +
                             " ( " +
                             " @SolicitudId, " +
                             " @GesUsuarioId, " +
                             " @Observacion, @Estado)";
                var p = new
                {
                    SolicitudId = model.IdSolicitud,
                    GesUsuarioId = model.UsuarioId,
                    Observacion = model.Observacion,
                    Estado = estado
                };
                var result = ADB.Insert(sql, p);
                // Like CrearStatus, success depends on Insert returning a positive value. A zero
                // result leaves State unset and Message empty.
                if (result > 0)
                {
                    tc.State = TransactionState.Ok;
                    tc.Message = "Transacción finalizada correctamente.";
                }
          
            }
            catch (Exception e)
            {
                tc.Message = e.Message;
            }
            return tc;
        }

        /// <summary>
        /// Mirrors HistoricoStatus over the observation table. The table keeps the alias stat, so
        /// the shared filter and search text apply unchanged.
        /// </summary>
        public Transaction HistoricoObservacion<T>(long solicitudId, RequestDT request)
        {
            var ts = new Transaction();
            try
            {
                string sqlCount = "SELECT COUNT(*) ";
                string sqlBase = " FROM " +
                                 " tra_tarea_cliente_solicitud_observacion stat " +
                                 " INNER JOIN ges_usuarios usu ON stat.GesUsuarioId = usu.Id " +
                                 " INNER JOIN ges_personas per ON usu.GesPersonaId = per.Id ";

                // No Estado condition applies here either, so every stored observation of the
                // request can appear.
                string filter = "WHERE TraTareaClienteSolicitudId = @SolicitudId";
                var search = request.search.value;

                if (!string.IsNullOrEmpty(search))
                {
                    filter += " AND ( per.NombreCompleto LIKE @Search OR stat.FechaHora LIKE @Search )";
                }

                var sqlFinal = sqlCount + " " + sqlBase + " " + filter;

                int countResult;
                var listResult = new List<T>();
                var parameters = new { SolicitudId = solicitudId, Search = "%" + search + "%" };
                countResult = ADB.Query<int>(sqlFinal, parameters);

                if (countResult > 0)
                {
                    // The same rule applies here: CONCAT_WS skips a missing name part instead of
                    // making Empleado NULL.
                    string sql = " SELECT  stat.Id, CONCAT_WS(' ', per.PrimerNombre, per.SegundoNombre, per.PrimerApellido, per.SegundoApellido) as Empleado, " +
                                 " DATE_FORMAT(stat.FechaHora,'%d-%m-%Y %h:%i:%s %p') AS FechaCreacion, stat.Observacion AS Observacion  ";

                    string limit = request.SqlLimit;
                    string orden = request.SqlOrder;
                    var sqlList = sql + " " + sqlBase + " " + filter + " " + orden + " " + limit;
                    var param = new { SolicitudId = solicitudId, Search = "%" + search + "%" };
                    listResult = ADB.QueryList<T>(sqlList, param);
                }

                ts = new Transaction
                {
                    Result = listResult,
                    RecordsTotal = countResult,
                    State = TransactionState.Ok
                };

            }
            catch (Exception e)
            {
                ts.Message = e.Message;
            }
            return ts;
        }
        #endregion

        #region Cambiar Estado

        /// <summary>
        /// Moves a request to another state by writing model.Estado into
        /// GenTareaClienteSolicitudEstadoId. That new value decides which estadoId filter in Listar
        /// will include the request.
        /// </summary>
        public Transaction CambiarEstado(dynamic model)
        {
            var tc = new Transaction();

            try
            {
                string sql = "UPDATE tra_tarea_cliente_solicitud SET GenTareaClienteSolicitudEstadoId = @Estado " +
                             "WHERE Id = @Id ";
                var p = new
                {
                    Id = model.Id,
                    Estado = model.Estado
                };
                
                var result = ADB.Update(sql, p);
                // An Id that matches no row gives a non-positive result and leaves the Transaction
                // without State Ok.
                if (result > 0)
                {
                    tc.State = TransactionState.Ok;
                    tc.Message = "Transacción finalizada correctamente.";
                }
               
            }
            catch (Exception e)
            {
                tc.Message = e.Message;
            }
            return tc;
        }
        #endregion

        #region Agregar contacto
        /// <summary>
        /// Adds a contact to a request. It stores the separate name parts together with a combined
        /// full name, and takes the audit fields from the session.
        /// </summary>
        public Transaction CrearContacto(dynamic model)
        {
            var tc = new Transaction();
            string sql = "  INSERT INTO tra_tarea_cliente_solicitud_contacto (" +
                         " TraTareaClienteId," +
                         " NombreCompleto," +
                         " Cargo," +
                         " PrimerNombre," +
                         " SegundoNombre," +
                         " PrimerApellido," +
                         " SegundoApellido," +
                         " correo," +
                         " Telefono," +
                         " Celular," +
                         " FechaNacimiento," +
                         " Usuarioid," +
                         " FechaHora," +
                         " IpAddress," +
                         " UserAgent)" +
                         " VALUES(" +
                         " @TraTareaClienteId," +
                         " @NombreCompleto," +
                         " @Cargo," +
                         " @PrimerNombre," +
                         " @SegundoNombre," +
                         " @PrimerApellido," +
                         " @SegundoApellido," +
                         " @Correo," +
                         " @Telefono," +
                         " @Celular," +
                         " @FechaNacimiento," +
                         " @UsuarioId," +
                         " NOW()," +
                         " @IpAddress," +
                         " @UserAgent)";

            try
            {
                // The full name is the first name, then each non-empty later part prefixed with a
                // space. For example, "Ana", "", "Ruiz" and null give "Ana Ruiz". This combined
                // value is what the contact lists display and sort by.
                string nombreCompleto = model.PrimerNombre;
                nombreCompleto += string.IsNullOrEmpty(model.SegundoNombre) ? "" : " " + model.SegundoNombre;
                nombreCompleto += string.IsNullOrEmpty(model.PrimerApellido) ? "" : " " + model.PrimerApellido;
                nombreCompleto += string.IsNullOrEmpty(model.SegundoApellido) ? "" : " " + model.SegundoApellido;

                // Some model names differ from the column names: CorreoElectronico goes into
                // correo, FechaCumpleanos into FechaNacimiento. The creation time is taken from
                // NOW() in the SQL, not from a parameter.
                var p = new
                {
                    TraTareaClienteId = model.IdSolicitud,
                    NombreCompleto = nombreCompleto,
                    Cargo = model.Cargo,
                    PrimerNombre = model.PrimerNombre,
                    SegundoNombre = model.SegundoNombre,
                    PrimerApellido = model.PrimerApellido,
                    SegundoApellido = model.SegundoApellido,
                    Correo = model.CorreoElectronico,
                    Telefono = model.Telefono,
                    Celular = model.Celular,
                    FechaNacimiento = model.FechaCumpleanos,
                    UsuarioId = _sesion.Id,
                    IpAddress = _sesion.IpAddress,
                    UserAgent = _sesion.UserAgent
                };

                // Insert's return value is ignored here, so State is Ok whenever no exception is
                // thrown.
                ADB.Insert(sql, p);
                tc.State = TransactionState.Ok;
                tc.Message = "Contacto agregado correctamente";
            }
            catch (Exception e)
            {
                tc.Message = e.Message;
            }

            return tc;
        }

        #endregion

        #region Funciones Varias

        /// <summary>
        /// Returns active users that are not super admins as Value/Text pairs. Value is the user Id
        /// and Text is the linked person's full name, the same user Ids that CrearResponsable and
        /// CrearStatus store in GesUsuarioId.
        /// </summary>
        public Transaction ListarOpcionesPersonasNoUsuarios<T>()
        {
            var tc = new Transaction();
            try
            {
                string sql = "SELECT gu.id AS Value,gp.NombreCompleto AS Text FROM ges_usuarios gu "+
                "JOIN ges_personas gp ON gu.GesPersonaId = gp.Id WHERE gu.Estado = 1 AND gu.EsSuperAdmin = 0";
                var result = ADB.QueryList<T>(sql);
                tc.State = TransactionState.Ok;
                tc.Result = result;
            }
            catch (Exception e)
            {
                tc.Message = e.Message;
            }

            return tc;
        }
        #endregion
    }
}
