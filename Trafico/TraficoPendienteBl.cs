/*
 * Business logic for pending traffic requests: it supplies lookups for groups, departments and
 * states, creates, reads and updates a request, and manages the request's contacts, responsables,
 * status notes and observations. Each public method builds a MySQL statement, runs it through the
 * static ADB helper, and wraps the outcome in a Transaction, setting State to Ok only on success.
 * The paged listings first run a COUNT over the same FROM and WHERE text and then fetch rows only
 * when that count is positive, appending order and limit text taken from RequestDT. Status,
 * responsable and observation rows are inserted with Estado = 1, contacts are removed by setting
 * Estado to 0, and the readers keep only Estado = 1 rows. The session given to the constructor is
 * read only when adding a contact.
 */
using BL.Gestion;
using BL.Produccion;
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BL.Trafico
{
    /// <summary>
    /// Keeps no data between calls other than the session, so calls can come in any order.
    /// Child-record methods need the Id of an existing request, as returned by Crear.
    /// </summary>
    public class TraficoPendienteBl
    {
        /// <summary>
        /// Only CrearContacto reads this, using its Id, IpAddress and UserAgent members for the
        /// audit columns of the contact row.
        /// </summary>
        private dynamic _sesion;
        /// <summary>
        /// The session defaults to null, which is enough for every method except CrearContacto.
        /// With a null session, the member access there fails at run time and that method returns
        /// the error message.
        /// </summary>
        public TraficoPendienteBl(dynamic sesion = null)
        {
            _sesion = sesion;
        }
        /// <summary>
        /// Método usado para consultar
        /// los grupos que están
        /// registrados en la base de datos
        /// </summary>
        /// <returns></returns>
        public Transaction ConsultarGrupos<T>()
        {
            // Starts as an empty Transaction so that the catch block has an object on which to
            // record the error message. On success it is replaced by a new one carrying the list.
            Transaction transaction = new Transaction();
            try
            {
                // Aliasing to Value and Text lets T be any type with those two properties, such as
                // a select-option model. Only rows with Estado = 1 are returned.
                string sqlQuery =
                 "SELECT Id AS Value, Nombre AS Text" +
                 " FROM gen_grupos_pendientes WHERE Estado = 1 ";

                // The query takes no parameters, so the result depends only on the table contents.
                // An empty table gives an empty list with State Ok.
                List<T> list = ADB.QueryList<T>(sqlQuery);

                transaction = new Transaction
                {
                    Result = list,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                // On failure the caller gets a Transaction with only the exception message set,
                // and State is not marked Ok.
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Método usado para consultar
        /// los departamentos que están registrados en la base de datos
        /// </summary>
        /// <returns>Transaction</returns>
        public Transaction ConsultarDepartamentos<T>()
        {
            // Follows the same pattern as ConsultarGrupos. The Ids returned here are the values
            // that Crear and Editar store in GesDepartamentoId.
            Transaction transaction = new Transaction();
            try
            {
                // Reads active departments as Value/Text pairs. Listar joins on the same table, so
                // a request that points at a department missing from it does not appear in
                // listings.
                string sqlQuery =
                 "SELECT Id AS Value, Nombre AS Text" +
                 " FROM ges_deptos_trafico WHERE Estado = 1 ";

                List<T> list = ADB.QueryList<T>(sqlQuery);

                transaction = new Transaction
                {
                    Result = list,
                    State = TransactionState.Ok
                };

                transaction = new Transaction
                {
                    Result = list,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Método usado para consultar
        /// los estados que están
        /// registrados en la base de datos
        /// </summary>
        /// <returns></returns>
        public Transaction ConsultarEstados<T>()
        {
            Transaction transaction = new Transaction();
            try
            {
                // Returns the request states that Listar filters by Id (1, 2 or 3) and that
                // CambiarEstado writes into a request.
                string sqlQuery =
                 "SELECT Id AS Value, Nombre AS Text" +
                 " FROM gen_tareas_administrativas_solicitudes_estados WHERE Estado = 1 ";

                List<T> list = ADB.QueryList<T>(sqlQuery);

                transaction = new Transaction
                {
                    Result = list,
                    State = TransactionState.Ok
                };

                transaction = new Transaction
                {
                    Result = list,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Método usado para crear la solicitud
        /// pendiente del trafico
        /// </summary>
        /// <param name="object model">
        ///     Objeto modelo que contiene
        ///     todos los datos necesarios
        ///     para el inserccion
        /// </param>
        public Transaction Crear(dynamic model)
        {
            //Variable para manejo de transacciones
            object transactionSql = ADB.GetTransaction();

            Transaction transaction = new Transaction();

            // The database transaction obtained above groups the insert and the commit. If
            // anything in the try block fails, it is rolled back in the catch.
            try
            {
                // FechaEntrega arrives as text and is parsed with the pattern day/month/four-digit
                // year. For example, "05/03/YYYY" is read as the 5th of March, so a month-first
                // string would swap day and month.
                string Sql = " INSERT INTO tra_tarea_pendiente_solicitud " +
                             " (GesUsuarioId, " +
                             " GesDepartamentoId, " +
                             " GenTareaPendienteSolicitudEstadoId, " +
                             " GenGruposSolicitudesPendientesId, " +
                             " FechaEntrega," +
                             " Titulo) " +
                             " VALUES " +
                             " (@GesUsuarioId, " +
                             " @GesDepartamentoId ," +
                             " @GenTareaPendienteSolicitudEstadoId," +
                             " @GenGruposSolicitudesPendientesId," +
                             " STR_TO_DATE(@FechaEntrega, '%d/%m/%Y')," +
                             " @Titulo   " +
                             " )";

                // Maps the model's short names (UsuarioId, DeptoId, EstadoId, GruposId) onto the
                // column-named parameters. A model lacking any of these members fails at run time
                // before the insert.
                dynamic param = new
                {
                    GesUsuarioId = model.UsuarioId,
                    GesDepartamentoId = model.DeptoId,
                    GenTareaPendienteSolicitudEstadoId = model.EstadoId,
                    GenGruposSolicitudesPendientesId = model.GruposId,
                    Titulo = model.Titulo,
                    FechaEntrega = model.FechaEntrega
                };

                // Runs inside transactionSql and returns the new request's Id. That Id is later
                // passed as IdSolicitud to the child-record methods.
                long? id = ADB.Insert(Sql, param, transactionSql);

                // The Id is placed in the result only after the commit succeeds.
                ADB.Commit(transactionSql);

                transaction = new Transaction
                {
                    Result = id,
                    State = TransactionState.Ok,
                    Message = "Transacción finalizada correctamente."
                };

            }
            catch (Exception ex)
            {
                // Rolls back the pending insert and then rethrows. The caller therefore receives
                // the exception, not a Transaction, and the Message assigned here is never
                // returned.
                ADB.Rollback(transactionSql);
                transaction.Message = ex.Message;
                throw;
            }

            return transaction;
        }

        /// <summary>
        /// Método usado para consultar
        /// los datos de una solicitud
        /// registrada en la base de datos
        /// </summary>
        /// <returns></returns>
        public Transaction Editar<T>(long id)
        {
            // This overload only reads a request. Editar(dynamic) is the one that writes.
            Transaction transaction = new Transaction();
            try
            {
                // The aliases EstadoId, DeptoId, Titulo and GruposId match the member names
                // Editar(dynamic) reads from its model. The loaded values can therefore be sent
                // back for update once IdSolicitud is added.
                string sqlQuery =
                 " SELECT " +
                 " tra.GenTareaPendienteSolicitudEstadoId as EstadoId, " +
                 " tra.GesDepartamentoId as DeptoId, " +
                 " tra.Titulo as Titulo, " +
                 " tra.GenGruposSolicitudesPendientesId as GruposId " +
                 " FROM " +
                 " tra_tarea_pendiente_solicitud tra" +
                 " WHERE " +
                 " tra.Id = @IdSolicitud";


                dynamic param = new
                {
                    IdSolicitud = id
                };

                // Reads a single row by the request Id, mapped into T.
                T model = ADB.Query<T>(sqlQuery, param);

                // The result is set on the same Transaction that the catch block would use, so a
                // failure leaves only the message set.
                transaction.Result = model;

                transaction.State = TransactionState.Ok;

            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Método usado para editar la solicitud
        /// del trafico
        /// </summary>
        /// <param name="object model">Objeto modelo que contiene todos los datos necesarios para la actualización </param>
        public Transaction Editar(dynamic model)
        {
            // Same transaction handling as Crear: update, then commit, with a rollback and rethrow
            // on failure.
            object transactionSql = ADB.GetTransaction();

            Transaction transaction = new Transaction();

            try
            {
                // Only department, state, group and title are changed. The owning user and
                // FechaEntrega keep the values stored by Crear.
                string Sql = " UPDATE tra_tarea_pendiente_solicitud " +
                             " SET GesDepartamentoId = @GesDepartamentoId, " +
                             "  GenTareaPendienteSolicitudEstadoId = @GenTareaPendienteSolicitudEstadoId," +
                             " GenGruposSolicitudesPendientesId = @GenGruposSolicitudesPendientesId," +
                                " Titulo = @Titulo" +
                             " WHERE Id = @Id";

                 // The WHERE key comes from model.IdSolicitud, not from model.Id, which is the
                 // name CambiarEstado uses.
                 dynamic param = new
                {
                    GesDepartamentoId = model.DeptoId,
                    GenTareaPendienteSolicitudEstadoId = model.EstadoId,
                   GenGruposSolicitudesPendientesId = model.GruposId,
                    Titulo = model.Titulo,
                    Id = model.IdSolicitud
                };

                // Despite the variable name, this is the affected-row count. It is 0 when no
                // request has that Id, and the Transaction is still marked Ok.
                int id = ADB.Update(Sql, param, transactionSql);

                ADB.Commit(transactionSql);

                transaction = new Transaction
                {
                    Result = id,
                    State = TransactionState.Ok,
                    Message = "Transacción finalizada correctamente."
                };

            }
            catch (Exception ex)
            {
                // Rolls back and rethrows, so callers must handle the exception themselves.
                ADB.Rollback(transactionSql);
                transaction.Message = ex.Message;
                throw;
            }

            return transaction;
        }
      

        /// <summary>
        /// Método usado para listar las solicitudes del usuario
        /// </summary>
        /// <returns>Transaction</returns>
        public Transaction Listar<T, R>(long estadoId , int[] grupoId, long usuarioId, RequestDT request)
        {
            // Builds one user's paged request list for a table request. It counts the filtered
            // rows, fetches the requested page, and then attaches contacts, the latest
            // responsable, the latest observation and the latest status to each row.
            Transaction transaction = new Transaction();
            try
            {
                string sqlCount = "SELECT COUNT(*) ";

                // Every join is INNER, so a request whose user, person, group, department or state
                // row is missing is left out of both the count and the page. The count and the
                // page share this text, so their totals stay consistent.
                string sqlFrom =
                        " FROM tra_tarea_pendiente_solicitud soli " +
                        " INNER JOIN ges_usuarios us ON soli.GesUsuarioId = us.Id " +
                        " INNER JOIN ges_personas per ON us.GesPersonaId = per.Id " +
                        " INNER JOIN gen_grupos_pendientes grupos ON soli.GenGruposSolicitudesPendientesId = grupos.Id " +
                        " INNER JOIN ges_deptos_trafico dep ON soli.GesDepartamentoId = dep.Id " +
                        " INNER JOIN gen_tareas_administrativas_solicitudes_estados est ON " +
                        "  soli.GenTareaPendienteSolicitudEstadoId = est.Id";

                // Listings are always limited to requests created by usuarioId.
                string sqlWhere = "WHERE soli.GesUsuarioId = @UsuarioId";

                // Only estadoId values 1, 2 and 3 add a state filter. Any other value, such as 0,
                // lists requests in every state.
                if (estadoId == 1)
                {
                    sqlWhere += " AND GenTareaPendienteSolicitudEstadoId = 1 ";

                }
                else if (estadoId == 2)
                {
                    sqlWhere += " AND GenTareaPendienteSolicitudEstadoId = 2 ";

                    }else if (estadoId == 3)
                {
                    sqlWhere += " AND GenTareaPendienteSolicitudEstadoId = 3 ";

                    }
               
                // The group Ids are joined with commas. For example, {2, 5} becomes "2,5", giving
                // IN (2,5). An array holding only 0 becomes "0", which skips the group filter.
                string grupos = string.Join(",", grupoId.ToArray());
               
                // Only the exact text "0" disables the filter. An empty array joins to "", which
                // still appends the IN clause.
                if(grupos != "0")
                     sqlWhere += " AND grupos.id IN (" + grupos + ") ";

                // The value is taken from the table request's search box. A null or empty value
                // adds no search condition.
                string search = request.search.value;

                // The single search term is matched as a substring against the creation date,
                // creator's first name and surname, title, Id, department and group. For example,
                // "12" would match Id 120 as well as dates containing 12.
                if (!string.IsNullOrEmpty(search))
                    sqlWhere +=
                        " AND " +
                        " ( " +
                        " soli.FechaHora LIKE @Search OR " +
                        " per.PrimerNombre LIKE @Search OR " +
                        " per.PrimerApellido LIKE @Search OR " +
                        " soli.Titulo LIKE @Search OR " +
                        " soli.Id LIKE @Search OR " +
                        " dep.Nombre LIKE @Search OR " +
                        " grupos.Nombre LIKE @Search " +
                        " )";

                string sqlQueryCount = sqlCount + " " + sqlFrom + " " + sqlWhere;

                int total;

                List<T> list = new List<T>();

                // Search is always bound, even when the clause was not added. With an empty search
                // it is "%%" and goes unused.
                dynamic paramsCount = new
                {
                    Search = "%" + search + "%",
                    UsuarioId = usuarioId
                };

                // The total is the filtered count, not the user's overall count. It is returned as
                // RecordsTotal for paging.
                total = ADB.Query<int>(sqlQueryCount, paramsCount);

                // When nothing matches, the page query and the per-row lookups are skipped, and an
                // empty list with total 0 is returned.
                if (total > 0)
                {
                    // FechaCreacion is formatted as year-month-day with a 12-hour clock and AM/PM.
                    // FechaEntrega is formatted as the date only.
                    string Sql =
                        " SELECT soli.Id AS Id, soli.Titulo as Titulo, " +
                        " dep.Nombre AS Departamento, grupos.Nombre as Grupo, " +
                        " DATE_FORMAT(soli.FechaHora,'%Y-%m-%d %h:%i:%s %p') AS FechaCreacion, " +
                        " est.Nombre AS Estado, est.Id as EstadoId, " +
                        " DATE_FORMAT(soli.FechaEntrega,'%Y-%m-%d') as FechaEntrega ";


                    // Despite the variable names, SqlOrder is appended first and SqlLimit last.
                    // Both are inserted as raw SQL text from RequestDT.
                    string orderby = request.SqlLimit;

                    string sqlOrder = request.SqlOrder;

                    string sqlQuery = Sql + " " + sqlFrom + " " + sqlWhere + " " + sqlOrder + " " + orderby;

                    dynamic param = new
                    {
                        Search = "%" + search + "%",
                        UsuarioId = usuarioId
                    };

                    // The rows are mapped into T. T must accept the Contactos, Responsables,
                    // Observacion and Status members assigned in the loop below.
                    list = ADB.QueryList<T>(sqlQuery, param);

                    List<R> contactoList = new List<R>();
                    string observacion = "";
                    string status = "";

                    // Runs four extra queries for every row on the page. For example, a page of 10
                    // requests issues 40 additional queries after the page query.
                    foreach (dynamic item in list)
                    {
                        /////////////////////////////////////////////////////////
                        /// Contactos
                        sqlQuery =
                            " SELECT contacto.NombreCompleto AS Nombre " +
                            " FROM tra_tarea_pendiente_solicitud_contacto contacto " +
                            " INNER JOIN tra_tarea_pendiente_solicitud soli ON " +
                            "  soli.Id = contacto.TraTareaPendienteId " +
                            " WHERE soli.Id = @Id AND contacto.Estado = 1 ORDER BY contacto.Id ";

                        dynamic paramContactos = new
                        {
                            Id = item.Id
                        };

                        // Lists the active contacts of the request in the order they were
                        // inserted, using only NombreCompleto aliased as Nombre into R.
                        contactoList = ADB.QueryList<R>(sqlQuery, paramContactos);
                        item.Contactos = contactoList;


                        /////////////////////////////////////////////////////////
                        /// Responsables
                        sqlQuery =
                           " SELECT CONCAT(per.PrimerNombre, ' ', per.PrimerApellido) AS Nombre " +
                           " FROM tra_tarea_pendiente_solicitud_responsable resp " +
                           " INNER JOIN tra_tarea_pendiente_solicitud soli ON soli.Id = resp.TraTareaPendienteSolicitudId " +
                           " INNER JOIN ges_usuarios usu ON resp.GesUsuarioId = usu.Id " +
                           " INNER JOIN ges_personas per ON usu.GesPersonaId = per.Id " +
                           " WHERE soli.Id = @Id AND resp.Estado = 1 ORDER BY resp.Id DESC LIMIT 1 ";

                        dynamic paramResponsable = new
                        {
                            Id = item.Id
                        };

                        // Reuses contactoList and R for the responsable. ORDER BY Id DESC LIMIT 1
                        // keeps only the most recently added active responsable, so the list holds
                        // at most one entry.
                        contactoList = ADB.QueryList<R>(sqlQuery, paramResponsable);
                        item.Responsables = contactoList;

                        ////////////////////////////////////////
                        /// observacion
                        sqlQuery =
                           " SELECT observ.Observacion AS Observacion " +
                           " FROM tra_tarea_pendiente_solicitud_observacion observ " +
                           " WHERE observ.TraTareaPendienteSolicitudId = @Id " +
                           " AND observ.Estado = 1 ORDER BY observ.Id DESC LIMIT 1 ";

                        dynamic paramObserv = new
                        {
                            Id = item.Id
                        };

                        // Returns the newest active observation text, or null when there is none.
                        observacion = ADB.Query<string>(sqlQuery, paramObserv);

                        // Null is turned into an empty string so that every row carries a string
                        // Observacion.
                        if (observacion == null) observacion = "";
                        item.Observacion = observacion;

                        /////////////////////////////////////////////////
                        /// Status
                        ///
                        sqlQuery =
                           " SELECT stat.Status AS Status " +
                           " FROM tra_tarea_pendiente_solicitud_status stat " +
                           " WHERE stat.TraTareaPendienteSolicitudId = @Id " +
                           " AND stat.Estado = 1 ORDER BY stat.Id DESC LIMIT 1 ";

                        dynamic paramStatus = new
                        {
                            Id = item.Id
                        };

                        // Returns the newest active status text, which CrearStatus inserts. Null
                        // is turned into an empty string below.
                        status = ADB.Query<string>(sqlQuery, paramStatus);

                        if (status == null) status = "";
                        item.Status = status;

                    }

                }

                // RecordsTotal is the filtered count, so it can exceed the number of rows in
                // Result when the page limit is smaller.
                transaction = new Transaction
                {
                    Result = list,
                    RecordsTotal = total,
                    State = TransactionState.Ok
                };

            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Método usado para consultar
        /// los Contactos de la solicitud
        /// que están registrados en la base de datos
        /// </summary>
        /// <param name="solicitudId"></param>
        /// <param name="request"></param>
        /// <returns>Transaction</returns>
        public Transaction ListarContactos<T>(long solicitudId, RequestDT request)
        {
            // Pages the active contacts of one request. The count and the page share the same FROM
            // and WHERE, and the order is fixed by full name.
            Transaction transaction = new Transaction();
            try
            {
                string sqlCount = "SELECT COUNT(*) ";

                string sqlFrom =
                        " FROM " +
                        "  tra_tarea_pendiente_solicitud_contacto cont ";

                // Only contacts with Estado = 1 are counted or listed. Contacts removed by
                // EliminarContacto therefore disappear from this list and from Listar.
                string sqlWhere = "WHERE cont.TraTareaPendienteId = @SolicitudId AND cont.Estado = 1 ";

                string search = request.search.value;

                string sqlQueryCount = sqlCount + " " + sqlFrom + " " + sqlWhere;

                int total;

                List<T> list = new List<T>();

                dynamic paramsCount = new
                {
                    SolicitudId= solicitudId
                };

                // A zero count skips the page query and returns an empty list.
                total = ADB.Query<int>(sqlQueryCount, paramsCount);

                if (total > 0)
                {
                    string Sql =
                        " SELECT cont.Id as ContactoId, cont.NombreCompleto as Nombre, cont.Cargo, " +
                        " cont.Correo as Correo, " +
                        " cont.Telefono as Fijo, cont.Celular as Cel ";

                    string orderby = request.SqlLimit;

                    // The order is fixed by name and ignores request.SqlOrder. The trailing space
                    // keeps it separate from the limit text appended directly after it.
                    string sqlOrder = " ORDER BY cont.NombreCompleto ASC "; 

                    string sqlQuery = Sql + " " + sqlFrom + " " + sqlWhere + sqlOrder +  orderby;

                    dynamic param = new
                    {
                        SolicitudId = solicitudId
                    };

                    list = ADB.QueryList<T>(sqlQuery, param);
                }

                transaction = new Transaction
                {
                    Result = list,
                    RecordsTotal = total,
                    State = TransactionState.Ok
                };

            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Removes a contact by setting its Estado to 0 instead of deleting the row, so it drops
        /// out of every Estado = 1 read.
        /// </summary>
        public Transaction EliminarContacto(long id)
        {
            Transaction transaction = new Transaction();

            try
            {
                // 0 is the inactive value that the readers exclude.
                long EstadoId = 0;
                string Sql = " UPDATE tra_tarea_pendiente_solicitud_contacto " +
                            " SET Estado = @Estado " +
                            " WHERE Id = @ContactoId";

                dynamic param = new
                {
                    Estado = EstadoId,
                    ContactoId = id
                };

                // Runs without an explicit database transaction object.
                int rowsAffected = ADB.Update(Sql, param);

                // An unknown contact Id updates no rows. State is then left not Ok and no message
                // is set.
                if (rowsAffected > 0)
                {
                    transaction.State = TransactionState.Ok;
                    transaction.Message = "Transacción finalizada correctamente.";
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Searches active persons whose NombreCompleto contains term. An empty or null term
        /// becomes "%%" and matches every active person.
        /// </summary>
        public Transaction BuscarContacto<T>(string term)
        {
            Transaction transaction = new Transaction();
            try
            {
                string sqlQuery =
                 "SELECT Id, NombreCompleto FROM ges_personas" +
                 " WHERE Estado = 1 " +
                 " AND NombreCompleto LIKE @Busqueda  ";

                // The wildcards are added around the term, so the caller passes plain text.
                dynamic param = new
                {
                    Busqueda = "%" + term + "%"
                };

                List<T> list = ADB.QueryList<T>(sqlQuery, param);

                transaction = new Transaction
                {
                    Result = list,
                    State = TransactionState.Ok
                };

            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Método usado para la creación del Status de la solicitud
        /// </summary>
        /// <param name="object model">
        ///     Objeto modelo que contiene todos los datos necesarios
        ///     para la inserccion
        /// </param>
        public Transaction CrearStatus(dynamic model)
        {
            // Adds a status note for a request. The note with the highest Id becomes the Status
            // that Listar shows, and every note appears in HistoricoStatus.
            Transaction transaction = new Transaction();
            try
            {
                // New notes are active (1), so they are included in the Estado = 1 reads.
                long Estado = 1;
                string Sql = " INSERT INTO tra_tarea_pendiente_solicitud_status " +
                             " ( TraTareaPendienteSolicitudId, " +
                             " GesUsuarioId, " +
                             " Status, " +
                             " Estado)" +
                             " VALUES " +
                             " (" +
                             " @SolicitudId, " +
                             " @GesUsuarioId, " +
                             " @Status, @Estado)";

                dynamic param = new
                {
                    SolicitudId= model.IdSolicitud,
                    GesUsuarioId = model.UsuarioId,
                    Status = model.Status,
                    Estado = Estado
                };

                // The id > 0 comparison is false when Insert returns null. In that case the method
                // returns without Ok and without a message.
                long? id = ADB.Insert(Sql, param);
                if(id > (long) 0)
                {
                    transaction.State = TransactionState.Ok;
                    transaction.Message = "Transacción finalizada correctamente.";
                }

            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Método usado para la creación del Responsable de la solicitud
        /// </summary>
        /// <param name="object model">
        ///     Objeto modelo que contiene todos los datos necesarios
        ///     para la inserccion
        /// </param>
        public Transaction CrearResponsable(dynamic model)
        {
            // Assigns a user as responsable by inserting a new active row. Earlier rows stay
            // active, but Listar shows only the one with the highest Id.
            Transaction transaction = new Transaction();
            try
            {
                long Estado = 1;
                string Sql = " INSERT INTO tra_tarea_pendiente_solicitud_responsable " +
                             " ( TraTareaPendienteSolicitudId, " +
                             " GesUsuarioId, Estado )" +
                             " VALUES " +
                             " (" +
                             " @SolicitudId, " +
                             " @GesUsuarioId, @Estado)";

                dynamic param = new
                {
                    SolicitudId = model.IdSolicitud,
                    GesUsuarioId = model.UsuarioId,
                    Estado = Estado
                };

                // As in CrearStatus, only a positive returned Id marks the Transaction Ok.
                long? id = ADB.Insert(Sql, param);
                if (id > (long)0)
                {
                    transaction.State = TransactionState.Ok;
                    transaction.Message = "Transacción finalizada correctamente.";
                }

            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Método usado para consultar
        /// los Status de la solicitud
        /// que están registrados en la base de datos
        /// </summary>
        /// <param name="solicitudId"></param>
        /// <param name="request"></param>
        /// <returns>Transaction</returns>
        public Transaction HistoricoStatus<T>(long solicitudId, RequestDT request)
        {
            // Pages every status note of a request together with the author's full name. The
            // search term matches the author's NombreCompleto or the note's timestamp.
            Transaction transaction = new Transaction();
            try
            {
                string sqlCount = "SELECT COUNT(*) ";

                string sqlFrom =
                        " FROM " +
                        "  tra_tarea_pendiente_solicitud_status stat " +
                        "  INNER JOIN ges_usuarios usu ON stat.GesUsuarioId = usu.Id " +
                        "  INNER JOIN ges_personas per ON usu.GesPersonaId = per.Id ";

                // This filter has no Estado condition, so the history includes status rows of any
                // Estado value.
                string sqlWhere = "WHERE TraTareaPendienteSolicitudId = @SolicitudId";

                string search = request.search.value;

                // The search condition is added only when the term is non-empty. Search is bound
                // to both queries either way.
                if (!string.IsNullOrEmpty(search))
                    sqlWhere +=
                        " AND (" +
                        " per.NombreCompleto LIKE @Search OR " +
                        " stat.FechaHora LIKE @Search" +
                        " )";

                string sqlQueryCount = sqlCount + " " + sqlFrom + " " + sqlWhere;

                int total;

                List<T> list = new List<T>();

                dynamic paramsCount = new
                {
                    Search = "%" + search + "%",
                    SolicitudId = solicitudId
                };

                // The count uses the same joins. A note whose user or person row is missing is
                // excluded from both the count and the page.
                total = ADB.Query<int>(sqlQueryCount, paramsCount);

                if (total > 0)
                {
                    // CONCAT_WS skips null name parts. For example, a missing second name gives
                    // "First Surname SecondSurname" with no double space. Dates are formatted
                    // day-month-year with a 12-hour clock.
                    string Sql =
                            " SELECT " +
                            "  stat.Id, CONCAT_WS(' ', per.PrimerNombre, per.SegundoNombre, " +
                            "per.PrimerApellido, per.SegundoApellido) as Empleado, " +
                            "  DATE_FORMAT(stat.FechaHora,'%d-%m-%Y %h:%i:%s %p') AS FechaCreacion, " +
                            "  stat.Status AS Status ";

                    string orderby = request.SqlLimit;

                    // The order and limit text come from RequestDT, appended in that order.
                    string sqlOrder = request.SqlOrder;

                    string sqlQuery = Sql + " " + sqlFrom + " " + sqlWhere + " " + sqlOrder + " " + orderby;

                    dynamic param = new
                    {
                        Search = "%" + search + "%",
                        SolicitudId = solicitudId
                    };

                    list = ADB.QueryList<T>(sqlQuery, param);
                }

                transaction = new Transaction
                {
                    Result = list,
                    RecordsTotal = total,
                    State = TransactionState.Ok
                };

            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Método usado para la creación de las Observaciones de la solicitud
        /// </summary>
        /// <param name="object model">
        ///     Objeto modelo que contiene todos los datos necesarios
        ///     para la inserccion
        /// </param>
        public Transaction CrearObservacion(dynamic model)
        {
            // Adds an active observation. The one with the highest Id becomes the Observacion that
            // Listar shows.
            Transaction transaction = new Transaction();
            try
            {
                long Estado = 1;
                string Sql = " INSERT INTO tra_tarea_pendiente_solicitud_observacion " +
                             " ( TraTareaPendienteSolicitudId, " +
                             " GesUsuarioId, " +
                             " Observacion, " +
                             " Estado)" +
                             " VALUES " +
                             " (" +
                             " @SolicitudId, " +
                             " @GesUsuarioId, " +
                             " @Observacion, @Estado)";

                dynamic param = new
                {
                    SolicitudId= model.IdSolicitud,
                    GesUsuarioId = model.UsuarioId,
                    Observacion = model.Observacion,
                    Estado = Estado
            };

                // A null or non-positive Id leaves State not Ok and no message.
                long? id = ADB.Insert(Sql, param);
                if(id > (long) 0)
                {
                    transaction.State = TransactionState.Ok;
                    transaction.Message = "Transacción finalizada correctamente.";
                }

            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Método usado para consultar
        /// Historico de observaciones
        /// de la solicitud
        /// que están registrados en la base de datos
        /// </summary>
        /// <param name="solicitudId"></param>
        /// <param name="request"></param>
        /// <returns>Transaction</returns>
        public Transaction HistoricoObservacion<T>(long solicitudId, RequestDT request)
        {
            // Follows the same flow as HistoricoStatus but reads the observation table and returns
            // the Observacion text. Here too the filter has no Estado condition.
            Transaction transaction = new Transaction();
            try
            {
                string sqlCount = "SELECT COUNT(*) ";

                // The alias stat names the observation table here. Search matches the author's
                // name or the observation timestamp.
                string sqlFrom =
                        " FROM " +
                        "  tra_tarea_pendiente_solicitud_observacion stat " +
                        "  INNER JOIN ges_usuarios usu ON stat.GesUsuarioId = usu.Id " +
                        "  INNER JOIN ges_personas per ON usu.GesPersonaId = per.Id ";

                string sqlWhere = "WHERE TraTareaPendienteSolicitudId = @SolicitudId";

                string search = request.search.value;

                if (!string.IsNullOrEmpty(search))
                    sqlWhere +=
                        " AND (" +
                        " per.NombreCompleto LIKE @Search OR " +
                        " stat.FechaHora LIKE @Search" +
                        " )";

                string sqlQueryCount = sqlCount + " " + sqlFrom + " " + sqlWhere;

                int total;

                List<T> list = new List<T>();

                dynamic paramsCount = new
                {
                    Search = "%" + search + "%",
                    SolicitudId = solicitudId
                };

                total = ADB.Query<int>(sqlQueryCount, paramsCount);

                if (total > 0)
                {
                    // Produces the same Empleado and FechaCreacion formatting as the status
                    // history.
                    string Sql =
                            " SELECT " +
                            "  stat.Id, CONCAT_WS(' ', per.PrimerNombre, per.SegundoNombre, " +
                            "per.PrimerApellido, per.SegundoApellido) as Empleado, " +
                            "  DATE_FORMAT(stat.FechaHora,'%d-%m-%Y %h:%i:%s %p') AS FechaCreacion, " +
                            "  stat.Observacion AS Observacion ";

                    string orderby = request.SqlLimit;

                    string sqlOrder = request.SqlOrder;

                    string sqlQuery = Sql + " " + sqlFrom + " " + sqlWhere + " " + sqlOrder + " " + orderby;

                    dynamic param = new
                    {
                        Search = "%" + search + "%",
                        SolicitudId = solicitudId
                    };

                    list = ADB.QueryList<T>(sqlQuery, param);
                }

                transaction = new Transaction
                {
                    Result = list,
                    RecordsTotal = total,
                    State = TransactionState.Ok
                };

            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Método usado para Cambiar el estado de la solicitud
        /// </summary>
        /// <param name="model">
        /// "Objeto modelo que contiene todos los datos necesarios para la actualización </param>
        public Transaction CambiarEstado(dynamic model)
        {
            // Sets only the state of a request. The new value determines which Listar state filter
            // (1, 2 or 3) the request falls under.
            Transaction transaction = new Transaction();

            try
            {
                string Sql = "UPDATE tra_tarea_pendiente_solicitud " +
                            "SET GenTareaPendienteSolicitudEstadoId = @Estado " +
                            "WHERE Id = @Id ";

                // The keys are model.Id and model.Estado, unlike Editar(dynamic), which uses
                // IdSolicitud and EstadoId.
                dynamic param = new
                {
                    Id = model.Id,
                    Estado = model.Estado
                };

                // Runs without an explicit database transaction object.
                int rowsAfected = ADB.Update(Sql, param);

                // A missing request Id affects 0 rows, leaving State not Ok and no message.
                if (rowsAfected > 0)
                {
                    transaction.State = TransactionState.Ok;
                    transaction.Message = "Transacción finalizada correctamente.";
                }

            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Método usado para crear un contacto
        /// de la solicitud
        /// </summary>
        /// <returns></returns>
        public Transaction CrearContacto(dynamic model)
        {
            // Inserts a contact for a request, storing the name parts, a combined full name,
            // contact details, and the session user, IP and user agent. FechaHora is set by the
            // database clock.
            Transaction transaction = new Transaction();
            string ConsultaSQL = "  INSERT INTO tra_tarea_pendiente_solicitud_contacto " +
                                "( TraTareaPendienteId, " +
                                " NombreCompleto, " +
                                " Cargo, " +
                                "PrimerNombre, " +
                                "SegundoNombre, " +
                                "PrimerApellido, " +
                                "SegundoApellido, " +
                                "correo, " +
                                "Telefono, " +
                                "Celular, " +
                                "FechaNacimiento, " +
                                "Usuarioid, " +
                                "FechaHora, " +
                                "IpAddress, " +
                                "UserAgent) " +
                                "VALUES( " +
                                "@TraTareaPendienteId, " +
                                "@NombreCompleto, " +
                                "@Cargo, " +
                                "@PrimerNombre, " +
                                "@SegundoNombre, " +
                                "@PrimerApellido, " +
                                "@SegundoApellido, " +
                                "@Correo, " +
                                "@Telefono, " +
                                "@Celular, " +
                                "@FechaNacimiento, " +
                                "@UsuarioId, " +
                                "NOW(), " +
                                "@IpAddress, " +
                                "@UserAgent)";

            try
            {

                // Concatenating with "" turns a null name part into an empty string. Empty parts
                // are skipped, so first name X, no second name and surname Y give "X Y". A missing
                // first name leaves a leading space.
                string Nombre = model.PrimerNombre+"";

                if (!string.IsNullOrEmpty(model.SegundoNombre + ""))
                    Nombre += " " + model.SegundoNombre;

                if (!string.IsNullOrEmpty(model.PrimerApellido + ""))
                    Nombre += " " + model.PrimerApellido;
                
                if (!string.IsNullOrEmpty(model.SegundoApellido +""))
                   Nombre += " " + model.SegundoApellido;

                // The unnamed members take the model's names, which must match the @ placeholders.
                // Correo and FechaNacimiento are renamed from CorreoElectronico and
                // FechaCumpleanos. The session fields are read here, so a null session fails at
                // this point.
                dynamic param = new
                {
                    TraTareaPendienteId = model.IdSolicitud,
                    NombreCompleto = Nombre,
                    model.Cargo,
                    model.PrimerNombre,
                    model.SegundoNombre,
                    model.PrimerApellido,
                    model.SegundoApellido,
                    Correo = model.CorreoElectronico,
                    model.Telefono,
                    model.Celular,
                    FechaNacimiento = model.FechaCumpleanos,
                    UsuarioId = _sesion.Id,
                    IpAddress = _sesion.IpAddress,
                    UserAgent = _sesion.UserAgent
                };

                // The returned Id is not checked, so any insert that does not throw counts as
                // success.
                ADB.Insert(ConsultaSQL, param);

                transaction.State = TransactionState.Ok;
                transaction.Message = "Contacto agregado correctamente";

            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Método usado obtener las opciones
        /// </summary>
        /// <returns>Transaction</returns>
        public Transaction ListarOpcionesPersonasNoUsuarios<T>()
        {
            Transaction transaction = new Transaction();
            try
            {
                // Despite the method name, this reads active users that are not super
                // administrators. It returns the user Id as Value and the person's full name as
                // Text, in the same shape as the other lookups.
                string sqlQueryOpciones = "SELECT gu.id AS Value,gp.NombreCompleto AS Text FROM ges_usuarios gu JOIN ges_personas gp ON gu.GesPersonaId = gp.Id WHERE gu.Estado = 1 AND gu.EsSuperAdmin = 0";

                List<T> list = ADB.QueryList<T>(sqlQueryOpciones);

                // State is set before Result, but both are assigned only after the query succeeds,
                // so a failure leaves only the message.
                transaction.State = TransactionState.Ok;

                transaction.Result = list;
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            return transaction;
        }


    }


}
