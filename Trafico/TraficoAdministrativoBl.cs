/*
 * Stores and reads administrative requests made to traffic departments in MySQL. It covers
 * department, director and requirement-type lookups, creating a request with its director and
 * attachment rows, paged listings, status notes, closing and state changes. Each public method
 * opens its own connection with AccesoBaseDatos.AbrirConexion, runs parameterised commands, maps
 * readers to T with Utils.AutoMapperList and closes the connection in a finally block. Most
 * methods wrap their output in a Transaction: success sets Result and State Ok, and an exception
 * leaves only Message set to ex.Message. The director rows that Crear<T> writes are what Listar
 * and ListaCorreosDirectoresDepto later read back for a request.
 */
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;
using System;
using System.Collections.Generic;

namespace BL.Trafico
{
    /// <summary>
    /// The class has no fields, so each method works only from its arguments and the database, and
    /// calls do not depend on one another's order.
    /// </summary>
    public class TraficoAdministrativoBl
    {
        #region --> Consultar

        /// <summary>
        /// Reads the departments with Estado = 1, with Id and Nombre aliased as Value and Text, and
        /// returns them as a List&lt;T&gt; in Result.
        /// </summary>
        public Transaction ConsultarEmpresas<T>()
        {
            Transaction transaction = new Transaction();
            // Starting with an unopened connection means the finally block still has a non-null
            // object to hand to CerrarConexion when AbrirConexion throws.
            var conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                var result = new List<T>();
                dynamic sql = "SELECT Id AS Value,Nombre AS Text  FROM ges_deptos_trafico WHERE Estado = 1 ";
                using (var query = conn.CreateCommand())
                {
                    query.CommandText = sql;
                    using (MySqlDataReader reader = query.ExecuteReader())
                    {
                        result = Utils.AutoMapperList<T>(reader);
                    }
                }

                // The new Transaction replaces the one created above, so the success object
                // carries only Result and State.
                transaction = new Transaction()
                {
                    Result = result,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                // On failure the caller gets the first Transaction with only Message filled:
                // Result stays unset and State is never set to Ok.
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return transaction;
        }

        /// <summary>
        /// Returns the directors of department id as rows that hold only Text, built as first name,
        /// a space and first surname by joining the director, user and person tables. A department
        /// with no directors gives an empty list with State Ok.
        /// </summary>
        public Transaction ListarDirectores<T>(long id)
        {
            Transaction transaction = new Transaction();
            var conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                var result = new List<T>();
                dynamic sql = " SELECT concat(per.PrimerNombre, ' ' ,per.PrimerApellido) as Text " +
                    " FROM ges_deptos_trafico depto " +
                    " INNER JOIN ges_deptos_trafico_directores dir ON depto.Id = dir.GesDeptoTraficoId " +
                    " INNER JOIN ges_usuarios us ON dir.GesUsuarioId = us.Id " +
                    " INNER JOIN ges_personas per ON us.GesPersonaId = per.Id " +
                    " WHERE depto.Id =@DeptoId ";


                using (var query = conn.CreateCommand())
                {
                    query.CommandText = sql;
                    query.Prepare();
                    query.Parameters.AddWithValue("@DeptoId", id);


                    using (MySqlDataReader reader = query.ExecuteReader())
                    {
                        result = Utils.AutoMapperList<T>(reader);
                    }
                }

                transaction = new Transaction()
                {
                    Result = result,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return transaction;
        }

        /// <summary>
        /// Returns the requirement types that belong to department id as Value/Text rows. Unlike
        /// its neighbours, it fills the Transaction it already made instead of replacing it, so
        /// Message keeps whatever that object started with.
        /// </summary>
        public Transaction ListaRequerimientos<T>(long id)
        {
            var transaction = new Transaction();
            var conn = new MySqlConnection();

            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                var result = new List<T>();

                dynamic sql = " SELECT Id AS  Value," +
                    " Nombre AS Text " +
                    " FROM ges_deptos_trafico_tipos_requerimientos" +
                    " WHERE GesDeptoTraficoId =@DeptoId ";

                using (var query = conn.CreateCommand())
                {
                    query.CommandText = sql;
                    query.Prepare();
                    query.Parameters.AddWithValue("@DeptoId", id);


                    using (var reader = query.ExecuteReader())
                    {
                        result = Utils.AutoMapperList<T>(reader);
                    }
                }

                transaction.Result = result;
                transaction.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return transaction;

        }

        #endregion

        #region --> Crud

        /// <summary>
        /// Saves a new request in three steps under one MySqlTransaction: the header row, one row
        /// for each director of model.DeptoId, and one row for each file in model.ListaArchivos. It
        /// commits only after every insert reports an affected row. On success Result holds the new
        /// request Id. T is the row type used for the director lookup.
        /// </summary>
        public Transaction Crear<T>(dynamic model)
        {
            var transaction = new Transaction();
            var conn = new MySqlConnection();

            try
            {


                // Stays 0 until the header insert succeeds; after that it is the parent key for
                // every director and file row.
                long solicitudId = 0;

                conn = AccesoBaseDatos.AbrirConexion();

                // Rolled back when any insert affects no rows or any step throws, so partial
                // requests are discarded.
                MySqlTransaction tran = conn.BeginTransaction();

                try
                {
                    #region --> Nueva solicitud
                    // Fecha is parsed on the server with STR_TO_DATE and the format '%d/%m/%Y'.
                    // model.FechaTrabajo must therefore be text in day/month/four-digit-year
                    // order; text in any other form is not read as the intended date.
                    dynamic sql = " INSERT INTO tra_tarea_administrativa_solicitud " +
                                  " (GesUsuarioId, " +
                                  " Fecha, " +
                                  " GesDeptoId, " +
                                  " GenTareaAdministrativaTipoRequerimientoId, " +
                                  " Observacion, " +
                                  " Titulo) " +
                                  " VALUES " +
                                  " (@GesUsuarioId, " +
                                  " STR_TO_DATE(@Fecha, '%d/%m/%Y') , " +
                                  " @GesDeptoId, " +
                                  "@TipoRequerimientoId, " +
                                  " @Observacion, " +
                                  "@Titulo " +
                                  "   )";


                    using (var query = conn.CreateCommand())
                    {
                        query.CommandText = sql;
                        query.Prepare();

                        query.Parameters.AddWithValue("@GesUsuarioId", model.UsuarioId);
                        query.Parameters.AddWithValue("@Fecha", model.FechaTrabajo);
                        query.Parameters.AddWithValue("@GesDeptoId", model.DeptoId);
                        query.Parameters.AddWithValue("@TipoRequerimientoId", model.TipoRequerimiento);
                        query.Parameters.AddWithValue("@Observacion", model.Observacion);
                        query.Parameters.AddWithValue("@Titulo", model.Titulo);

                        // Zero affected rows means nothing was stored. The message is set, the
                        // transaction is rolled back and the method returns early, and the finally
                        // block still closes the connection.
                        if (query.ExecuteNonQuery() <= 0)
                        {
                            transaction.Message = "No se pudo realizar la transacción.";
                            tran.Rollback();
                            return transaction;
                        }
                        else
                        {
                            // LastInsertedId is the auto-increment Id just given to the header
                            // row. The director and file inserts below need it as their parent
                            // key.
                            solicitudId = query.LastInsertedId;
                        }
                    }

                    #endregion

                    #region --> Crear directores


                    var resultaDirectores = new List<T>();
                    // ListaDirectoresDepto opens a connection of its own, so this read runs
                    // outside tran. It returns its list even after an error, so a failed lookup
                    // behaves like a department with no directors and the loop adds nothing.
                    resultaDirectores = ListaDirectoresDepto<T>(model.DeptoId);
                    foreach (var item in resultaDirectores)
                    {
                        // dynamic defers the GesUsuarioId lookup to run time. A T without that
                        // member throws when the value is read, and the inner catch rolls
                        // everything back.
                        dynamic directorId = item;
                        var queryBuilder = " INSERT INTO tra_tarea_administrativa_solicitud_director " +
                                        "  ( TraTareaAdministrativaId, " +
                                        " GesUsuarioId)" +
                                        " VALUES " +
                                        "  (@TraTareaAdmin, " +
                                        "  @GesUsuarioId)";

                        using (var query = conn.CreateCommand())
                        {
                            query.Transaction = tran;
                            query.CommandText = queryBuilder;
                            query.Prepare();
                            query.Parameters.AddWithValue("@TraTareaAdmin", solicitudId);
                            query.Parameters.AddWithValue("@GesUsuarioId", directorId.GesUsuarioId);


                            if (query.ExecuteNonQuery() <= 0)
                            {
                                transaction.Message = "No se pudo realizar la transacción.";
                                tran.Rollback();
                                return transaction;
                            }
                        }
                    }

                    #endregion

                    #region --> Crear archivos

                    // A null ListaArchivos saves the request without attachments. Each item that
                    // is present must expose OriginalName and Path.
                    if (model.ListaArchivos != null)
                    {
                        foreach (var item in model.ListaArchivos)
                        {
                            var sqlBuilder = " INSERT INTO tra_tarea_administrativa_solicitud_archivo " +
                                " (traTareaAdministrativaSolicitudId, " +
                                " Nombre," +
                                " Path) " +
                                " VALUES " +
                                " (@TraTareaAdmin, " +
                                " @Nombre," +
                                "@Path)";
                            using (var query = conn.CreateCommand())
                            {
                                query.Transaction = tran;
                                query.CommandText = sqlBuilder;
                                query.Prepare();
                                query.Parameters.AddWithValue("@Nombre", item.OriginalName);
                                query.Parameters.AddWithValue("@TraTareaAdmin", solicitudId);
                                query.Parameters.AddWithValue("@Path", item.Path);

                                if (query.ExecuteNonQuery() <= 0)
                                {
                                    transaction.Message = "No se pudo realizar la transacción.";
                                    tran.Rollback();
                                    return transaction;
                                }
                            }
                        }
                    }

                    #endregion

                    // Reached only after the header, every director row and every file row have
                    // each affected a row.
                    tran.Commit();
                    // Result is the header's auto-increment Id. If the insert produced Id 57, the
                    // caller receives 57 and can use it to attach notes or query the request.
                    transaction = new Transaction()
                    {
                        Result = solicitudId,
                        Message = "Transacción finalizada correctamente",
                        State = TransactionState.Ok

                    };
                }
                catch (Exception)
                {
                    // Rolls back and then rethrows, so the outer catch turns the exception into
                    // Message and the finally block closes the connection.
                    tran.Rollback();
                    throw;
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }



            return transaction;
        }

        /// <summary>
        /// Returns the GesUsuarioId of each director of deptoId as a bare List&lt;T&gt;. An error
        /// message goes into a local Transaction that is not returned, so callers see only the
        /// list.
        /// </summary>
        public List<T> ListaDirectoresDepto<T>(long deptoId)
        {
            var transaction = new Transaction();
            var conn = new MySqlConnection();
            var result = new List<T>();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                var sql = "SELECT GesUsuarioId FROM ges_deptos_trafico_directores WHERE GesDeptoTraficoId =@DeptoId ";
                dynamic queryBuilder = sql + " ";

                AccesoBaseDatos.CerrarConexion(conn);
                conn = AccesoBaseDatos.AbrirConexion();

                using (var query = conn.CreateCommand())
                {
                    query.CommandText = queryBuilder;
                    query.Prepare();
                    query.Parameters.AddWithValue("@DeptoId", deptoId);

                    using (MySqlDataReader reader = query.ExecuteReader())
                    {
                        result = Utils.AutoMapperList<T>(reader);
                    }
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            // Empty when the department has no directors or the query failed before mapping.
            return result;
        }

        #endregion

        #region --> Listar

        //Lista segun el estado de la solicitud
        public Transaction Listar<T, R>(long estadoId, long usuarioId, RequestDT request)
        {
            // Lists the requests created by usuarioId, optionally filtered by state and search
            // text, with ordering and paging taken from request. It first counts the matches, then
            // reads one page, then fills each row with Responsables, the newest responsible note
            // and the newest director note. T is the page row type and R is the element type of
            // Responsables.
            Transaction transaction = new Transaction();
            var conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();

                var select = "SELECT COUNT(*) ";
                // The FROM and JOIN text is shared by the count and the page query, so
                // RecordsTotal and the rows follow the same filter. Because every join is INNER, a
                // request missing a matching user, person, department, requirement type or state
                // row is neither counted nor listed.
                var sql = " FROM tra_tarea_administrativa_solicitud soli " +
                    " INNER JOIN ges_usuarios us ON soli.GesUsuarioId = us.Id " +
                    " INNER JOIN ges_personas per ON us.GesPersonaId = per.Id " +
                    " INNER JOIN ges_deptos_trafico tra ON soli.GesDeptoId = tra.Id " +
                    " INNER JOIN ges_deptos_trafico_tipos_requerimientos req ON soli.GenTareaAdministrativaTipoRequerimientoId = req.Id " +
                    " INNER JOIN  gen_tareas_administrativas_solicitudes_estados est ON " +
                    " soli.GenTareaAdministrativaSolicitudEstadoId = est.Id";
                var where = "WHERE soli.GesUsuarioId = @UsuarioId";


                // Only estadoId 1, 2 or 3 adds a state condition. Any other value, for example 0,
                // lists the user's requests in every state.
                if (estadoId == 1)
                {
                    where += " AND GenTareaAdministrativaSolicitudEstadoId = 1 ";
                }

                if (estadoId == 2)
                {
                    where += " AND GenTareaAdministrativaSolicitudEstadoId = 2 ";
                }
                if (estadoId == 3)
                {
                    where += " AND GenTareaAdministrativaSolicitudEstadoId = 3 ";
                }

                // The same search value decides whether the LIKE clause is added and is also bound
                // into it. For example, "ana" binds "%ana%" and matches a request if any of the
                // eight columns contains that text.
                var search = request.search.value;
                if (!string.IsNullOrEmpty(search)) where += " AND ( soli.Fecha_Hora LIKE @Search OR per.PrimerNombre LIKE @Search OR per.PrimerApellido LIKE @Search OR tra.Nombre LIKE @Search OR soli.Id LIKE @Search OR req.Nombre LIKE @Search OR soli.Titulo LIKE @Search OR  soli.Observacion LIKE @Search)";
                dynamic queryBuilderCount = select + " " + sql + " " + where;

                //Se obtiene la cantidad de registros de la consulta
                var recordsTotal = 0;

                using (var query = conn.CreateCommand())
                {
                    query.CommandText = queryBuilderCount;
                    query.Prepare();
                    query.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    // @Search is bound even when search is empty and the clause is absent; the
                    // command then simply leaves it unused.
                    query.Parameters.AddWithValue("@Search", "%" + search + "%");
                    recordsTotal = Convert.ToInt32(query.ExecuteScalar());
                }

                var result = new List<T>();
                // With a count of 0, the page query and all per-row lookups are skipped, and
                // Result is an empty list with RecordsTotal 0.
                if (recordsTotal > 0)
                {

                    // The aliases name the T members to be filled. FechaCreacion is formatted on a
                    // 12-hour clock with AM/PM, and Fecha holds the date only.
                    var sqlSelectBuilder = " SELECT req.Nombre AS TipoRequerimiento, soli.Id AS Id, soli.Titulo as Titulo, soli.Observacion as Descripcion, CONCAT(per.PrimerNombre, ' ', per.PrimerApellido) AS SolicitadoPor, " +
                                           " tra.Nombre AS Depto, DATE_FORMAT(soli.Fecha_Hora,'%Y-%m-%d %h:%i:%s %p') AS FechaCreacion, " +
                                           " est.Nombre AS Estado, est.Id as EstadoId, soli.GenTraficoAdministrativoMarcaId as Marca, " +
                                           " DATE_FORMAT(soli.Fecha,'%Y-%m-%d') AS Fecha ";

                    var orderPag = request.SqlLimit;
                    var order = request.SqlOrder;
                    // SqlOrder and SqlLimit are joined in as raw SQL after the WHERE text, so each
                    // must be a complete ORDER BY or LIMIT clause or empty.
                    dynamic querySelect = sqlSelectBuilder + " " + sql + " " + where + " " + order + " " + orderPag;
                    string status;


                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = querySelect;
                        command.Prepare();
                        command.Parameters.AddWithValue("@Search", "%" + search + "%");
                        command.Parameters.AddWithValue("@UsuarioId", usuarioId);

                        using (MySqlDataReader reader = command.ExecuteReader())
                        {
                            result = Utils.AutoMapperList<T>(reader);
                        }
                    }

                    // Each row on the page costs three more database round trips, so a page of 10
                    // rows runs 30 extra queries on top of the count and the page.
                    if (result != null)
                    {
                        foreach (var element in result)
                        {
                            // Viewing the row as dynamic lets Id, Responsables, Status and
                            // StatusDir resolve at run time, so T must have all four members.
                            dynamic item = element;
                            dynamic id = item.Id;

                            #region --> Lista de los directores asociados a la solicitud
                            querySelect = " SELECT CONCAT(per.PrimerNombre, ' ', per.PrimerApellido) AS Nombre " +
                                          " FROM tra_tarea_administrativa_solicitud_director dir " +
                                          " INNER JOIN tra_tarea_administrativa_solicitud soli ON soli.Id = dir.TraTareaAdministrativaId " +
                                          " INNER JOIN ges_usuarios usu ON dir.GesUsuarioId = usu.Id " +
                                          " INNER JOIN ges_personas per ON usu.GesPersonaId = per.Id " +
                                          " WHERE soli.Id = @Id";

                            // The director names attached to this request by Crear<T> come back
                            // from ADB.QueryList<R>, with the anonymous object's Id filling @Id.
                            item.Responsables = ADB.QueryList<R>(querySelect, new { Id = id });


                            #endregion

                            #region --> Obtener Notas del responsable

                            // TipoStatus 1 notes are the kind Crear(dynamic) inserts. Sorting by
                            // Id descending with LIMIT 1 takes the note with the highest Id as the
                            // newest.
                            querySelect = " SELECT stat.Observacion AS Status " +
                                          " FROM tra_tarea_administrativa_status stat " +
                                          " WHERE stat.traTareaAdministrativaSolicitudId = @Id " +
                                          " AND stat.TipoStatus =1 " +
                                          " ORDER BY stat.Id DESC LIMIT 1 ";


                            using (var query = conn.CreateCommand())
                            {
                                query.CommandText = querySelect;
                                query.Prepare();
                                query.Parameters.AddWithValue("@Id", id);

                                using (MySqlDataReader reader = query.ExecuteReader())
                                {
                                    // status is reused by both note lookups and is assigned from
                                    // each reader before it is copied onto the row.
                                    status = Utils.AutoMapperField<string>(reader, "Status");
                                }
                                item.Status = status;


                            }
                            #endregion

                            #region --> Obtener Notas del director

                            // Same newest-by-highest-Id rule as above, applied to TipoStatus 2
                            // notes, which end up in StatusDir.
                            querySelect = " SELECT stat.Observacion AS Status " +
                                           " FROM tra_tarea_administrativa_status stat " +
                                           " WHERE stat.traTareaAdministrativaSolicitudId = @Id " +
                                           " AND stat.TipoStatus = 2 ";

                            querySelect += " ORDER BY stat.Id DESC LIMIT 1 ";

                            using (var query = conn.CreateCommand())
                            {
                                query.CommandText = querySelect;
                                query.Prepare();
                                query.Parameters.AddWithValue("@Id", id);

                                using (MySqlDataReader reader = query.ExecuteReader())
                                {
                                    status = Utils.AutoMapperField<string>(reader, "Status");
                                }
                                item.StatusDir = status;

                            }
                            #endregion
                        }
                    }
                }


                // RecordsTotal is the full filtered count, not the page size. With 45 matches and
                // a limit of 10, RecordsTotal is 45 and Result holds 10 rows.
                transaction = new Transaction()
                {
                    Result = result,
                    RecordsTotal = recordsTotal,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return transaction;
        }

        #endregion

        #region --> Gestión de soporte

        /// <summary>
        /// Adds a TipoStatus 1 note with text model.Status to request model.IdSolicitud on behalf
        /// of model.UsuarioId. This overload sits beside Crear&lt;T&gt;, and a call picks between
        /// them by whether a type argument is given.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            var transaction = new Transaction();
            var conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();

                // Marks the note as the responsible-side kind that Listar reads into Status.
                long tipoStatus = 1;

                dynamic sql = " INSERT INTO tra_tarea_administrativa_status " +
                              "  ( traTareaAdministrativaSolicitudId, " +
                              "  GesUsuarioId, " +
                              "  TipoStatus, " +
                              "  Observacion) " +
                              "  VALUES " +
                              "  (  @SolicitudId, " +
                              "  @GesUsuarioId,  " +
                              "  @TipoStatus, " +
                              "  @Observacion)";



                using (var query = conn.CreateCommand())
                {
                    query.CommandText = sql;
                    query.Prepare();

                    query.Parameters.AddWithValue("@SolicitudId", model.IdSolicitud);
                    query.Parameters.AddWithValue("@GesUsuarioId", model.UsuarioId);
                    query.Parameters.AddWithValue("@TipoStatus", tipoStatus);
                    query.Parameters.AddWithValue("@Observacion", model.Status);


                    // State Ok and the success message are set only when a row was inserted;
                    // otherwise the returned Transaction carries neither.
                    if (query.ExecuteNonQuery() > 0)
                    {
                        transaction.State = TransactionState.Ok;
                        transaction.Message = "Transacción finalizada correctamente.";
                    }
                }


            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }

            return transaction;
        }

        /// <summary>
        /// Returns the notes of one request, of both TipoStatus values, using the same
        /// count-then-page scheme as Listar, with ordering and paging taken from request.
        /// </summary>
        public Transaction HistoricoStatus<T>(long solicitudId, RequestDT request)
        {
            var transaction = new Transaction();
            var conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();

                var select = "SELECT COUNT(*) ";
                var sql = " FROM  tra_tarea_administrativa_status stat " +
                    " INNER JOIN ges_usuarios usu ON stat.GesUsuarioId = usu.Id " +
                    " INNER JOIN ges_personas per ON usu.GesPersonaId = per.Id ";
                var where = "WHERE traTareaAdministrativaSolicitudId = @SolicitudId";

                var search = request.search.value;
                // The search covers first name, first surname, note text and the timestamp. For
                // example, "rev" binds "%rev%" and matches a note whose Observacion contains
                // "rev".
                if (!string.IsNullOrEmpty(search)) where += " AND ( per.PrimerNombre LIKE @Search OR per.PrimerApellido LIKE @Search OR stat.Observacion LIKE @Search OR stat.FechaHora LIKE @Search )";
                dynamic queryBuilderCount = select + " " + sql + " " + where;

                //Se obtiene la cantidad de registros de la consulta
                var recordsTotal = 0;

                using (var query = conn.CreateCommand())
                {
                    query.CommandText = queryBuilderCount;
                    query.Prepare();
                    query.Parameters.AddWithValue("@SolicitudId", solicitudId);
                    query.Parameters.AddWithValue("@Search", "%" + search + "%");
                    // The count honours the search clause, so RecordsTotal reflects the filtered
                    // notes rather than every note of the request.
                    recordsTotal = Convert.ToInt32(query.ExecuteScalar());
                }

                var result = new List<T>();
                // No matching notes means the page query is skipped and Result is an empty list.
                if (recordsTotal > 0)
                {

                    // The name joins the four name parts; CONCAT_WS skips a missing one.
                    var sqlSelectBuilder = " SELECT  stat.Id, " +
                        " CONCAT_WS(' ', per.PrimerNombre, per.SegundoNombre, per.PrimerApellido, per.SegundoApellido) as Empleado, " +
                        " DATE_FORMAT(stat.FechaHora,'%Y-%m-%d %h:%i:%s %p') AS FechaCreacion, " +
                        " stat.Observacion AS Status  ";

                    var orderPag = request.SqlLimit;
                    var order = request.SqlOrder;

                    // As in Listar, SqlOrder and SqlLimit are raw SQL text appended after the
                    // WHERE clause.
                    dynamic querySelect = sqlSelectBuilder + " " + sql + " " + where + " " + order + " " + orderPag;


                    using (var query = conn.CreateCommand())
                    {
                        query.CommandText = querySelect;
                        query.Prepare();
                        query.Parameters.AddWithValue("@SolicitudId", solicitudId);
                        query.Parameters.AddWithValue("@Search", "%" + search + "%");

                        using (MySqlDataReader reader = query.ExecuteReader())
                        {
                            result = Utils.AutoMapperList<T>(reader);
                        }
                    }
                }


                // RecordsTotal is the filtered total, and Result holds only the current page.
                transaction = new Transaction()
                {
                    Result = result,
                    RecordsTotal = recordsTotal,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return transaction;
        }

        #endregion

        //Lista de calificaciones
        public Transaction ListaCalificacion<T>()
        {
            // Returns every rating option, with no filter, as Value/Text rows.
            Transaction transaction = new Transaction();
            var conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();

                var result = new List<T>();

                dynamic sql = " SELECT Id AS  Value," +
                    " Nombre AS Text " +
                    " FROM gen_tareas_administrativas_solicitud_calificacion ";

                using (var query = conn.CreateCommand())
                {
                    query.CommandText = sql;
                    query.Prepare();


                    using (MySqlDataReader reader = query.ExecuteReader())
                    {
                        result = Utils.AutoMapperList<T>(reader);
                    }
                }

                transaction = new Transaction()
                {
                    Result = result,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return transaction;
        }

        /// <summary>
        /// Closes a request by setting its state to 2, stamping FechaCierre with the server's
        /// now(), and storing model.Observacion and the closing user. After this, the request
        /// appears under Listar with estadoId 2.
        /// </summary>
        public Transaction CierreSolicitud(dynamic model)
        {
            Transaction transaction = new Transaction();
            var conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();

                // Despite the variable name, this value goes into
                // GenTareaAdministrativaSolicitudEstadoId and not into any TipoStatus column.
                long tipoStatus = 2;


                var sql = " UPDATE tra_tarea_administrativa_solicitud SET " +
                    " GenTareaAdministrativaSolicitudEstadoId =@Estado, " +
                    " FechaCierre = now(),  " +
                    " ObservacionCierre = @Observacion, GesUsuarioCierreId = @UsuarioId " +
                    " WHERE Id = @SolicitudId";


                using (var query = conn.CreateCommand())
                {
                    query.CommandText = sql;
                    query.Prepare();

                    query.Parameters.AddWithValue("@Estado", tipoStatus);
                    query.Parameters.AddWithValue("@Observacion", model.Observacion);
                    query.Parameters.AddWithValue("@UsuarioId", model.UsuarioId);
                    query.Parameters.AddWithValue("@SolicitudId", model.SolicitudId);


                    // State Ok is set only when a row with model.SolicitudId was updated; an
                    // unknown Id returns without Ok and without a message.
                    if (query.ExecuteNonQuery() > 0)
                    {
                        transaction.State = TransactionState.Ok;
                        transaction.Message = "Transacción finalizada correctamente.";
                    }
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return transaction;
        }

        /// <summary>
        /// Returns the Correo of each director attached to request solicitudId, reading the rows
        /// Crear&lt;T&gt; wrote, as a bare List&lt;T&gt;. Errors go only into a local Transaction,
        /// so a failure and a request with no directors both give an empty list.
        /// </summary>
        public List<T> ListaCorreosDirectoresDepto<T>(long solicitudId)
        {
            var transaction = new Transaction();
            var conn = new MySqlConnection();
            var result = new List<T>();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                var sql = " SELECT per.Correo as Correo FROM tra_tarea_administrativa_solicitud_director dir " +
                          " INNER JOIN ges_usuarios usu ON dir.GesUsuarioId = usu.Id " +
                          " INNER JOIN ges_personas per ON usu.GesPersonaId = per.Id " +
                          " WHERE dir.TraTareaAdministrativaId =@SolicitudId ";
                dynamic queryBuilder = sql + " ";

                AccesoBaseDatos.CerrarConexion(conn);
                conn = AccesoBaseDatos.AbrirConexion();

                using (var query = conn.CreateCommand())
                {
                    query.CommandText = queryBuilder;
                    query.Prepare();
                    query.Parameters.AddWithValue("@SolicitudId", solicitudId);

                    using (MySqlDataReader reader = query.ExecuteReader())
                    {
                        result = Utils.AutoMapperList<T>(reader);
                    }
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            // The list is returned whether or not the query succeeded.
            return result;
        }

        //Cambiar Estado de la solicitud
        public Transaction CambiarEstado(dynamic model)
        {
            // Sets the request's state to model.Estado. Because the affected-row count is ignored,
            // Ok is returned whether or not any row matched model.Id; only an exception changes
            // the outcome.
            Transaction transaction = new Transaction();
            var conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();


                var sql = "UPDATE tra_tarea_administrativa_solicitud SET GenTareaAdministrativaSolicitudEstadoId = @Estado " +
                          "WHERE Id = @Id ";


                using (var query = conn.CreateCommand())
                {
                    query.CommandText = sql;
                    query.Prepare();

                    query.Parameters.AddWithValue("@Id", model.Id);
                    query.Parameters.AddWithValue("@Estado", model.Estado);

                    query.ExecuteNonQuery();
                }

                // Built only after the update ran without throwing, so this success message does
                // not depend on how many rows changed.
                transaction = new Transaction()
                {
                    State = TransactionState.Ok,
                    Message = "Transacción finalizada correctamente."
                };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return transaction;
        }

    }
}
