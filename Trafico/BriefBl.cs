/*
 * Reads and writes brief data in MySQL: the brief templates and their questions, the briefs filled
 * in for a work order, their answers and their attached files. Every method follows the same
 * pattern. It opens a connection through AccesoBaseDatos, runs parameterized commands, fills a
 * Transaction with the result or with the exception message, and closes the connection in a
 * finally block. Crear and CrearVersion insert a brief header, then its answers, then its file
 * rows, all inside one MySQL transaction keyed by the new header id. The list methods run a COUNT
 * query first and skip the detail query when it returns zero.
 */
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;
using System;
using System.Collections.Generic;

namespace BL.Trafico
{
    /// <summary>
    /// Esta Clase es Responsable de los Datos Maestros para el Modulo Brief
    /// </summary>
    public class BriefBl
    {
        /// <summary>
        /// Función que genera la consulta para obtener la lista del combo de la db
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public Transaction ListarUnidadesNegocio<T>()
        {
            // Starts empty. Only the success path sets State to Ok, so on failure callers see a
            // Transaction that carries just the exception message.
            var transaction = new Transaction();
            // Created up front so that the finally block gets a non-null object even when
            // AbrirConexion throws before conn is reassigned.
            var conn = new MySqlConnection();

            try
            {
                conn = (MySqlConnection)AccesoBaseDatos.AbrirConexion();
                // Returns only active business units (Estado = 1), with the columns aliased to
                // Value and Text, the pair a combo option needs.
                var sqlCommand = $"SELECT Id AS Value, Nombre AS Text FROM ges_unidades_negocio WHERE Estado = 1 ";

                // Starts as an empty list, so the Result is an empty list rather than null when
                // the mapper is the only thing that can change it.
                var lst = new List<T>();

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sqlCommand;
                    using (var dr = cmd.ExecuteReader())
                    {
                        // The reader is mapped to T inside its using block because the rows can
                        // only be read while the reader and connection are still open.
                        lst = Utils.AutoMapperList<T>(dr);
                    }
                }

                // The caller casts Result back to List<T>. State Ok is set only after mapping
                // finishes without an exception.
                transaction.Result = lst;
                transaction.State = TransactionState.Ok;
            }
            catch (Exception e)
            {
                // Any failure (connection, SQL or mapping) ends here, so State keeps its default
                // value and Result stays unset.
                transaction.Message = e.Message;
            }
            finally
            {
                // Runs on success and on failure alike, so the connection is closed whichever path
                // the method took.
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return transaction;
        }

        /// <summary>
        /// Función para listar las Preguntas de la db
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="unidadId"></param>
        /// <returns></returns>
        public Transaction Preguntas<T>(long unidadId)
        {
            var transaction = new Transaction();
            var conn = new MySqlConnection();

            try
            {
                conn = (MySqlConnection)AccesoBaseDatos.AbrirConexion();

                // Lists the questions of one brief template with their type name and options,
                // keeping only active questions and active question types. Each row also carries
                // the template id as IdBrief.
                var sqlCommand = $" SELECT  p.Id, p.Pregunta,tp.Id as TipoPreguntaId,p.Descripcion,b.Id as IdBrief, tp.Nombre as TipoPregunta, p.Opciones  FROM ges_briefs b " +
                                 $" INNER JOIN ges_briefs_preguntas p on b.Id = p.GesBriefId " +
                                 $" INNER JOIN par_tipos_preguntas_briefs tp on tp.Id = p.GenBriefPreguntaTipoId and tp.Estado = 1 " +
                                 $" WHERE b.Id = @briefId AND p.Estado = 1";

                var lst = new List<T>();

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sqlCommand;
                    cmd.Prepare();
                    // The value passed in as unidadId is bound to @briefId, so the filter is on
                    // ges_briefs.Id (the template), not on a business unit column.
                    cmd.Parameters.AddWithValue("@briefId", unidadId);

                    using (var dr = cmd.ExecuteReader())
                    {
                        lst = Utils.AutoMapperList<T>(dr);
                    }
                }

                transaction.Result = lst;
                transaction.State = TransactionState.Ok;
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return transaction;

        }

        /// <summary>
        /// Función que crea un brief con sus respuestas y archivos
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public Transaction Crear(dynamic model)
        {
            var transaction = new Transaction();
            var conn = new MySqlConnection();

            try
            {
                // Holds the auto-increment id of the new tra_briefs row. Every answer and file
                // insert below uses it as its foreign key.
                var briefId = 0L;
                conn = (MySqlConnection)AccesoBaseDatos.AbrirConexion();
                // The header, answer and file inserts share this MySQL transaction so that they
                // are committed together, and every failure path below rolls it back.
                var mysqlTransaction = conn.BeginTransaction();

                try
                {
                    //*************** Crear Brief ****************
                    string sqlCommand = $" INSERT INTO tra_briefs " +
                                        $" (TraOrdenTrabajoId, " +
                                        $" GesUsuarioId, " +
                                        $" Nombre, " +
                                        $" GesBriefId, FechaHoraCreacion, FechaEntrega) " +
                                        $" VALUES " +
                                        $" (@OtId, " +
                                        $" @GesUsuarioId , " +
                                        $" @Nombre, @BriefId, now(), " +
                                        $" STR_TO_DATE(@Fecha, '%d/%m/%Y') " +
                                        $" )";

                    // Inserts the brief header. FechaHoraCreacion is stamped by the server with
                    // now(), and FechaEntrega is parsed from a day/month/four-digit-year string by
                    // STR_TO_DATE.
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = sqlCommand;
                        cmd.Prepare();
                        // model is dynamic, so OtId, UsuarioId and the other members are resolved
                        // at run time. A missing member throws, the inner catch rolls back, and
                        // the outer catch stores the message.
                        cmd.Parameters.AddWithValue("@OtId", model.OtId);
                        cmd.Parameters.AddWithValue("@GesUsuarioId", model.UsuarioId);
                        cmd.Parameters.AddWithValue("@Nombre", model.DesarrolladoPor);
                        cmd.Parameters.AddWithValue("@BriefId", model.BriefId);
                        cmd.Parameters.AddWithValue("@Fecha", model.FechaEntrega);
                        // If no row was inserted, the method sets the message, rolls back and
                        // returns early. The finally block still closes the connection.
                        if (cmd.ExecuteNonQuery() <= 0)
                        {
                            transaction.Message = "No se pudo realizar la transacción.";
                            mysqlTransaction.Rollback();
                            return transaction;
                        }
                        // LastInsertedId reads the id MySQL generated for this insert on the same
                        // connection, which is why the answers can reference it before anything is
                        // committed.
                        briefId = cmd.LastInsertedId;

                        //*************** Crear las respuestas del brief ****************
                        foreach (var item in model.ListaRtaBrief)
                        {
                            // Entries whose preguntaid is zero or negative are skipped silently.
                            // Only positive question ids produce a tra_respuesta_brief row.
                            if (item.preguntaid > 0)
                            {
                                string sqlPre = $" INSERT INTO tra_respuesta_brief " +
                                $" ( " +
                                $" TraBriefId, " +
                                $" GesBriefPreguntaId, " +
                                $" Respuesta) " +
                                $" VALUES " +
                                $" (@BriefId, " +
                                $" @PreguntaId, " +
                                $" @Respuesta)";

                                using (var cmdPre = conn.CreateCommand())
                                {
                                    // Each answer command is attached to the open transaction so
                                    // its row is undone by a later rollback.
                                    cmdPre.Transaction = mysqlTransaction;
                                    cmdPre.CommandText = sqlPre;
                                    cmdPre.Prepare();

                                    cmdPre.Parameters.AddWithValue("@BriefId", briefId);
                                    cmdPre.Parameters.AddWithValue("@PreguntaId", item.preguntaid);
                                    cmdPre.Parameters.AddWithValue("@Respuesta", item.respuesta);

                                    // A zero row count on any single answer aborts the whole
                                    // brief: the header and any earlier answers are rolled back.
                                    if (cmdPre.ExecuteNonQuery() <= 0)
                                    {
                                        transaction.Message = "No se pudo realizar la transacción.";
                                        mysqlTransaction.Rollback();
                                        return transaction;
                                    }
                                }
                            }
                        }
                    }

                    //*************** Lista de los archivos del brief ****************
                    foreach (var item in model.ListaArchivos)
                    {
                        // Writes one tra_brief_archivos row per item, storing its Path and
                        // OriginalName under the new brief id. An empty ListaArchivos simply adds
                        // no file rows, and the brief is still committed.
                        string sqlPreBae64 = $" INSERT INTO tra_brief_archivos " +
                                             $" (Path, " +
                                             $" TraBriefId, " +
                                             $" Nombre) " +
                                             $" VALUES " +
                                             $" (@TraBriefPath, " +
                                             $" @BriefId, " +
                                             $"@NombreOriginal)";

                        using (var cmdPre = conn.CreateCommand())
                        {
                            cmdPre.Transaction = mysqlTransaction;
                            cmdPre.CommandText = sqlPreBae64;
                            cmdPre.Prepare();

                            cmdPre.Parameters.AddWithValue("@TraBriefPath", item.Path);
                            cmdPre.Parameters.AddWithValue("@BriefId", briefId);
                            cmdPre.Parameters.AddWithValue("@NombreOriginal", item.OriginalName);

                            // A failed file insert rolls back the header, the answers and the
                            // earlier files together.
                            if (cmdPre.ExecuteNonQuery() <= 0)
                            {
                                transaction.Message = "No se pudo realizar la transacción.";
                                mysqlTransaction.Rollback();
                                return transaction;
                            }
                        }
                    }

                    // Commits only after the header, every answer and every file have been
                    // inserted.
                    mysqlTransaction.Commit();
                    // Replaces the Transaction so that the caller receives the success text
                    // together with State Ok. Result is left unset.
                    transaction = new Transaction { Message = "Transacción finalizada correctamente", State = TransactionState.Ok };
                }
                catch (Exception)
                {
                    // Rolls back whatever was inserted so far, then rethrows so that the outer
                    // catch records the message and the finally block closes the connection.
                    mysqlTransaction.Rollback();
                    throw;
                }
            }
            catch (Exception e)
            {
                // Catches both errors from opening the connection or starting the transaction and
                // the errors rethrown above.
                transaction.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return transaction;
        }

        /// <summary>
        /// Función que obtiene el último brief de una unidad de negocio
        /// </summary>
        /// <param name="unidadNegocioId"></param>
        /// <returns></returns>
        public long ConsultarBriefIdPorUnidadNegocio(long unidadNegocioId)
        {
            // Stays 0 when the query throws, so callers cannot tell a database error from a unit
            // that has no template.
            long briefId = 0;
            var transaction = new Transaction();
            var conn = new MySqlConnection();

            try
            {
                conn = (MySqlConnection)AccesoBaseDatos.AbrirConexion();

                // Takes the template with the highest Id for the unit and treats it as the latest
                // one. No Estado filter is applied here, so inactive templates are included.
                string queryFechaCreacionOt = $" SELECT Id FROM ges_briefs WHERE GesUnidadNegocioId = @UnidadNegocioId ORDER BY Id DESC LIMIT 1 ";

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = queryFechaCreacionOt;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@UnidadNegocioId", unidadNegocioId);
                    using (var dr = cmd.ExecuteReader())
                    {
                        // Reads the Id column of the single row that LIMIT 1 allows.
                        briefId = Utils.AutoMapperField<long>(dr, "Id");
                    }
                }
            }
            catch (Exception e)
            {
                // The method returns only briefId, so a failure reaches the caller as 0 and this
                // message does not leave the method.
                transaction.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return briefId;
        }

        /// <summary>
        /// Función para listar los briefs de una orden de trabajo
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="request"></param>
        /// <param name="otId"></param>
        /// <returns></returns>
        public Transaction ListarBrief<T>(RequestDT request, long otId)
        {
            var transaction = new Transaction();
            var conn = new MySqlConnection();

            try
            {
                conn = (MySqlConnection)AccesoBaseDatos.AbrirConexion();

                /***Count Sql**/
                const string sqlCount = "SELECT COUNT(*) ";
                // The LEFT JOIN to files yields one row per attached file, and a single row with a
                // null rutaArchivo for a brief without files. A brief with 3 files therefore
                // counts as 3 rows and one with none counts as 1.
                const string sqlSubCount = " FROM tra_briefs b " +
                                           " INNER JOIN tra_ordenes_trabajo ot ON b.TraOrdenTrabajoId = ot.Id " +
                                           " INNER JOIN ges_clientes_productos cli ON ot.GesClienteProductoId = cli.Id " +
                                           " LEFT JOIN tra_brief_archivos ba ON ba.TraBriefId=b.Id ";

                const string sqlWhere = " WHERE b.TraOrdenTrabajoId = @OtId ";
                // The search text entered by the user. It only affects the detail query, not the
                // count.
                var campoSearch = request.search.value;
                // The count uses the work-order filter without the search condition, so
                // RecordsTotal is the number of rows for the work order before searching.
                var queryCount = sqlCount + " " + sqlSubCount + " " + sqlWhere;

                var totalCount = 0L;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = queryCount;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@OtId", otId);
                    // ExecuteScalar returns the COUNT as an object, which is turned into text and
                    // parsed to long.
                    totalCount = Int64.Parse(cmd.ExecuteScalar().ToString());
                }

                /*****Consulta SQL******/

                var lst = new List<T>();
                // When the work order has no rows, the detail query is skipped and Result stays an
                // empty list.
                if (totalCount > 0)
                {
                    const string sqlSuperior = " SELECT b.Id as BriefId,cli.Nombre as Producto,b.Nombre as DesarrolladoPor,DATE_FORMAT(b.FechaHoraCreacion, '%Y-%m-%d') as FechaCreacion,DATE_FORMAT(b.FechaEntrega, '%Y-%m-%d') as FechaEntrega , ot.Id as OtId, ot.GesEmpresaId as EmpresaId, ba.Path as rutaArchivo ";
                    // request.SqlLimit is appended verbatim as the last clause of the detail
                    // query.
                    var sqlLimit = request.SqlLimit;
                    // The LIKE condition is added only when search text exists. It matches the
                    // brief's Nombre (shown as DesarrolladoPor) or the product name.
                    var querySql = sqlSuperior + " " + sqlSubCount + " " + sqlWhere + (string.IsNullOrEmpty(campoSearch) ? "" : " AND (b.Nombre LIKE @Search OR cli.Nombre LIKE @Search) ") + "  " + sqlLimit;
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = querySql;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@otId", otId);
                        // The text is wrapped in % on both sides for a contains match, so "abc"
                        // becomes "%abc%". The parameter is added whether or not the condition was
                        // appended.
                        cmd.Parameters.AddWithValue("@Search", "%" + campoSearch + "%");
                        using (var dr = cmd.ExecuteReader())
                        {
                            lst = Utils.AutoMapperList<T>(dr);
                        }
                    }
                }
                transaction.Result = lst;
                // Carries the unfiltered count computed above, alongside the possibly filtered and
                // limited list.
                transaction.RecordsTotal = totalCount;
                transaction.State = TransactionState.Ok;
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }

            return transaction;
        }

        /// <summary>
        /// Función que genera la consulta para obtener la lista del combo de la db
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public Transaction ListarGesBriefEmpresa<T>(long idEmpresa)
        {
            var transaction = new Transaction();
            var conn = new MySqlConnection();

            try
            {
                conn = (MySqlConnection)AccesoBaseDatos.AbrirConexion();
                // Counts the templates available to the company before fetching them.
                string query = "SELECT Count(*)";
                const string query2 = " FROM ges_briefs b " +
                                      " INNER JOIN ges_unidades_negocio u on u.Id = b.GesUnidadNegocioId " +
                                      " INNER JOIN ges_empresas e on e.Id = u.GesEmpresaId ";
                // A template is listed only when the template, its business unit and the company
                // are all active, and the company matches @EmpresaId.
                const string wherSql = " WHERE b.Estado=1 and u.Estado=1 and e.Estado=1 and e.Id=@EmpresaId ";


                var querycount = query + " " + query2 + " " + wherSql;
                int totalCount;
                var lst = new List<T>();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = querycount;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@EmpresaId", idEmpresa);
                    // The count is parsed as int here, whereas ListarBrief uses long.
                    totalCount = Int32.Parse(cmd.ExecuteScalar().ToString());
                }

                if (totalCount > 0)
                {
                    // Aliases the template id and name as Value and text for combo options. The
                    // same FROM and WHERE text as the count keeps both queries consistent.
                    const string sqlCommand = "SELECT b.Id as Value, b.Nombre as text ";
                    var querySql = sqlCommand + " " + query2 + " " + wherSql;

                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = querySql;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@EmpresaId", idEmpresa);
                        using (var dr = cmd.ExecuteReader())
                        {
                            lst = Utils.AutoMapperList<T>(dr);
                        }
                    }
                }
                // A new Transaction replaces the original on success. When the count is 0, it
                // returns an empty list with RecordsTotal 0.
                transaction = new Transaction { Result = lst, RecordsTotal = totalCount, State = TransactionState.Ok };
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return transaction;
        }

        /// <summary>
        /// Función que obtiene un brief con sus preguntas y respuestas
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="P"></typeparam>
        /// <param name="idBrief"></param>
        /// <param name="estado"></param>
        /// <returns></returns>
        public Transaction Ver<T, P>(long idBrief, bool estado)
        {
            var transaction = new Transaction();
            // Header query for one filled brief: it joins the work order (for Codigo), the
            // template, and the client product used as Producto. Both dates are formatted as
            // year-month-day text.
            const string queryG = " SELECT b.Id as BriefId," +
                                  "ot.Codigo," +
                                  "        gb.Id as GesBriefId," +
                                  "        gb.Nombre," +
                                  "        cli.Nombre as Producto," +
                                  "        b.Nombre as DesarrolladoPor," +
                                  "        DATE_FORMAT(b.FechaHoraCreacion, '%Y-%m-%d') as FechaCreacion," +
                                  "        DATE_FORMAT(b.FechaEntrega, '%Y-%m-%d') as FechaEntrega " +
                                  "  FROM tra_briefs b " +
                                  "  INNER JOIN tra_ordenes_trabajo ot ON b.TraOrdenTrabajoId = ot.Id " +
                                  " INNER JOIN ges_briefs gb on gb.Id= b.GesBriefId " +
                                  " INNER JOIN ges_clientes_productos cli ON ot.GesClienteProductoId = cli.Id " +
                                  " WHERE b.Id=@BriefId";
            string query;
            // estado picks the detail query. When it is true, the rows include the saved answers.
            // When it is false, only the answered questions are returned, without their answers.
            if (estado)
            {
                // DISTINCT applies to all selected columns, so two identical answer rows for the
                // same question collapse into one, while different answers stay as separate rows.
                query = " SELECT DISTINCT tb.Id as BriefId, " +
                        "         p.Id as IdPregunta,  " +
                        "         p.Pregunta, " +
                        "         rb.Respuesta, " +
                        "         p.GenBriefPreguntaTipoId  as TipoPreguntaId, tp.Nombre as TipoPregunta, p.Opciones " +
                        " FROM tra_briefs tb " +
                        "   INNER JOIN tra_respuesta_brief rb on rb.TraBriefId=tb.Id " +
                        " INNER JOIN ges_briefs_preguntas p on p.Id = rb.GesBriefPreguntaId " +
                        " INNER JOIN par_tipos_preguntas_briefs tp on tp.Id = p.GenBriefPreguntaTipoId and tp.Estado = 1 " +
                        " WHERE p.Estado = 1 and tb.Id= @BriefId";

            }
            else
            {
                // Starts from tra_respuesta_brief even though no answer is selected, so a question
                // appears only if this brief has at least one answer row for it.
                query = " SELECT distinct (p.Id) as IdPregunta, " +
                        "         tb.Id as BriefId, " +
                        "         p.Pregunta, " +
                        "         p.GenBriefPreguntaTipoId  as TipoPreguntaId, tp.Nombre as TipoPregunta, p.Opciones " +
                        " FROM tra_briefs tb " +
                        "   INNER JOIN tra_respuesta_brief rb on rb.TraBriefId=tb.Id " +
                        " INNER JOIN ges_briefs_preguntas p on p.Id = rb.GesBriefPreguntaId " +
                        " INNER JOIN par_tipos_preguntas_briefs tp on tp.Id = p.GenBriefPreguntaTipoId and tp.Estado = 1 " +
                        " WHERE p.Estado = 1 and tb.Id= @BriefId";


            }


            try
            {
                // One anonymous object supplies BriefId for the @BriefId placeholder, which both
                // queries use.
                var parametrosDinamicos = new
                {
                    BriefId = idBrief
                };
                // brief is dynamic so that ListaPreguntasRespuesta can be assigned below without
                // knowing T. If T has no such settable member, the binder throws and the catch
                // records the message.
                dynamic brief = ADB.Query<T>(queryG, parametrosDinamicos);
                var preguntas = ADB.QueryList<P>(query, parametrosDinamicos);

                // Attaches the question list to the header object, so Result carries a single
                // object holding both the header and its questions.
                brief.ListaPreguntasRespuesta = preguntas;
                transaction = new Transaction { Result = brief, State = TransactionState.Ok };
            }
            catch (Exception e)
            {
                // The queries here go through ADB rather than a local connection, so this method
                // has no finally block and no CerrarConexion call.
                transaction.Message = e.Message;
            }

            return transaction;

        }

        /// <summary>
        /// Función que crea una nueva versión de un brief con sus respuestas y archivos
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public Transaction CrearVersion(dynamic model)
        {
            var transaction = new Transaction();
            var conn = new MySqlConnection();

            try
            {
                // Id of the new version row. It is filled from LastInsertedId and keys the answers
                // and files below.
                var briefId = 0L;
                conn = (MySqlConnection)AccesoBaseDatos.AbrirConexion();
                // As in Crear, the new version, its answers and its files commit or roll back as
                // one unit.
                var mysqlTransaction = conn.BeginTransaction();

                try
                {
                    //*************** Crear Brief ****************
                    string sqlCommand = $" INSERT INTO tra_briefs " +
                                        $" (TraOrdenTrabajoId, " +
                                        $" GesUsuarioId, " +
                                        $" Nombre, " +
                                        $" GesBriefId, Observacion, FechaHoraCreacion, FechaEntrega) " +
                                        $" VALUES " +
                                        $" (@OtId, " +
                                        $" @GesUsuarioId , " +
                                        $" @Nombre, @BriefId, @Observacion, now(), STR_TO_DATE(@Fecha, '%d/%m/%Y') " +
                                        $" )";

                    // A version is a new tra_briefs row, not an update of an existing one. It also
                    // stores Observacion and takes the template id from model.GesBriefId.
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = sqlCommand;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@OtId", model.OtId);
                        cmd.Parameters.AddWithValue("@GesUsuarioId", model.UsuarioId);
                        cmd.Parameters.AddWithValue("@Nombre", model.DesarrolladoPor);
                        cmd.Parameters.AddWithValue("@BriefId", model.GesBriefId);
                        cmd.Parameters.AddWithValue("@Observacion", model.Observacion);
                        // The delivery date comes from model.FechaActualizacion and must follow
                        // the same day/month/year text format that STR_TO_DATE expects.
                        cmd.Parameters.AddWithValue("@Fecha", model.FechaActualizacion);
                        // A zero row count returns early after rolling back. The finally block
                        // still closes the connection.
                        if (cmd.ExecuteNonQuery() <= 0)
                        {
                            transaction.Message = "No se pudo realizar la transacción.";
                            mysqlTransaction.Rollback();
                            return transaction;
                        }
                        // The answers and files of this version are linked to the new row only, so
                        // earlier versions keep their own answers.
                        briefId = cmd.LastInsertedId;

                        //*************** Crear las respuestas del brief ****************
                        foreach (var item in model.ListaRtaBrief)
                        {
                            // As in Crear, answers whose preguntaid is not positive are skipped
                            // and never inserted.
                            if (item.preguntaid > 0)
                            {
                                string sqlPre = $" INSERT INTO tra_respuesta_brief " +
                                $" ( " +
                                $" TraBriefId, " +
                                $" GesBriefPreguntaId, " +
                                $" Respuesta) " +
                                $" VALUES " +
                                $" (@BriefId, " +
                                $" @PreguntaId, " +
                                $" @Respuesta)";

                                using (var cmdPre = conn.CreateCommand())
                                {
                                    cmdPre.Transaction = mysqlTransaction;
                                    cmdPre.CommandText = sqlPre;
                                    cmdPre.Prepare();

                                    cmdPre.Parameters.AddWithValue("@BriefId", briefId);
                                    cmdPre.Parameters.AddWithValue("@PreguntaId", item.preguntaid);
                                    cmdPre.Parameters.AddWithValue("@Respuesta", item.respuesta);

                                    // The failure of any single answer rolls back the new version
                                    // and every row inserted before it.
                                    if (cmdPre.ExecuteNonQuery() <= 0)
                                    {
                                        transaction.Message = "No se pudo realizar la transacción.";
                                        mysqlTransaction.Rollback();
                                        return transaction;
                                    }
                                }
                            }
                        }
                    }

                    //*************** Lista de los archivos del brief ****************
                    foreach (var item in model.ListaArchivos)
                    {
                        // Inserts one file row per item of model.ListaArchivos under the new
                        // version id.
                        string sqlPreBae64 = $" INSERT INTO tra_brief_archivos " +
                                             $" (Path, " +
                                             $" TraBriefId, " +
                                             $" Nombre) " +
                                             $" VALUES " +
                                             $" (@TraBriefPath, " +
                                             $" @BriefId, " +
                                             $"@NombreOriginal)";

                        using (var cmdPre = conn.CreateCommand())
                        {
                            cmdPre.Transaction = mysqlTransaction;
                            cmdPre.CommandText = sqlPreBae64;
                            cmdPre.Prepare();

                            cmdPre.Parameters.AddWithValue("@TraBriefPath", item.Path);
                            cmdPre.Parameters.AddWithValue("@BriefId", briefId);
                            cmdPre.Parameters.AddWithValue("@NombreOriginal", item.OriginalName);

                            // A failed file insert undoes the entire version.
                            if (cmdPre.ExecuteNonQuery() <= 0)
                            {
                                transaction.Message = "No se pudo realizar la transacción.";
                                mysqlTransaction.Rollback();
                                return transaction;
                            }
                        }
                    }

                    // Commits only after the header, the answers and the files all succeed.
                    mysqlTransaction.Commit();
                    transaction = new Transaction { Message = "Transacción finalizada correctamente", State = TransactionState.Ok };
                }
                catch (Exception)
                {
                    // Rolls back and rethrows so that the outer catch can turn the exception into
                    // the returned message.
                    mysqlTransaction.Rollback();
                    throw;
                }
            }
            catch (Exception e)
            {
                // Also covers failures when opening the connection or starting the transaction.
                transaction.Message = e.Message;
            }
            finally
            {
                // Closes the connection on every path, including the early returns after a
                // rollback.
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return transaction;
        }
    }
}
