/*
 * Reads and writes meeting records in MySQL: each record is a header row in
 * tra_informes_entrevista tied to a work order, with child rows for agency attendees, client
 * attendees, agency and client commitments, and topics. Lookup methods fill pick lists (meeting
 * types, report types, users, default recipients) and email lists. Crear and CrearVersion insert a
 * header and its children inside one database transaction, committing at the end and rolling back
 * on any error. Ver reads a header back and attaches the child lists to it. The counted listings
 * run a COUNT over the same FROM and WHERE first and fetch rows only when it is above zero. Every
 * method catches exceptions and reports them as text, and all but NombreUsuario return a
 * Transaction.
 */
using System;
using System.Collections.Generic;
using DAL;
using PPE.Utils;

namespace BL.Trafico
{
    /// <summary>
    /// Instances hold no state besides the session, and the methods do not call each other, so they
    /// can be called in any order on one object.
    /// </summary>
    public class InformeEntrevistaBl
    {
        /// <summary>
        /// Declared dynamic so that Id is bound at run time. Only Crear reads it, and if the
        /// session was left null that read throws inside Crear's transaction block, which then
        /// rolls back.
        /// </summary>
        private dynamic _sesion = null;
        /// <summary>
        /// The session is optional, and every method except Crear works without one.
        /// </summary>
        public InformeEntrevistaBl(object sesion = null)
        {
            _sesion = sesion;
        }


        /// <summary>
        /// Función que permite Listar los tipos de reuniones
        /// </summary>
        /// <typeparam name="T">Tipo de lista</typeparam>
        /// <returns>Transaccion con la lista de tipos de reuniones</returns>
        public Transaction ListarTiposReunion<T>()
        {
            // On success State is Ok and Result holds the list. On failure only Message is set and
            // State keeps whatever value a new Transaction starts with.
            var transaccion = new Transaction();
            try
            {
                // Columns are aliased Value and Text, so T is expected to expose members with
                // those names. Only rows with Estado = 1 are offered.
                string sql = @"SELECT Id AS Value, Nombre AS Text FROM gen_tipos_reunion_informes_entrevista WHERE Estado = 1";

                // No parameters are bound because the statement is fixed text.
                var result = ADB.QueryList<T>(sql);
                transaccion.Result = result;
                transaccion.State = TransactionState.Ok;
            }
            catch (Exception e)
            {
                // The exception text is the only signal of failure, because Result stays unset.
                transaccion.Message = e.Message;
            }
            return transaccion;
        }


        /// <summary>
        /// Función que permite Listar los tipos de entrevistas
        /// </summary>
        /// <typeparam name="T">Tipo de lista</typeparam>
        /// <returns>Transaccion con la lista de tipos de entrevistas</returns>
        public Transaction ListarEntrevista<T>()
        {
            // Same shape as ListarTiposReunion, but it reads the report-type table that Crear
            // stores in GenTipoInforme.
            var transaccion = new Transaction();
            try
            {
                // Only active report types are listed, with Value as the Id and Text as the name.
                string sql = @"SELECT Id AS Value, Nombre AS Text FROM gen_tipos_informes_entrevista WHERE Estado = 1";

                var result = ADB.QueryList<T>(sql);
                transaccion.Result = result;
                transaccion.State = TransactionState.Ok;
            }
            catch (Exception e)
            {
                // On failure Result is left unset and the message carries the error.
                transaccion.Message = e.Message;
            }
            return transaccion;
        }

        /// <summary>
        /// Función que permite filtrar las personas por búsqueda
        /// </summary>
        /// <param name="term"> texto de búsqueda</param>
        /// <typeparam name="T">Tipo lista de personas</typeparam>
        /// <returns></returns>
        public Transaction FiltrarUsuarios<T>(string term)
        {
            // Two queries share the FROM and WHERE strings. The COUNT runs first, and the row
            // query runs only when the count is positive, so an empty match needs one round-trip.
            var transaccion = new Transaction();
            try
            {
                string select = @"SELECT COUNT(per.Id) ";

                // The inner join keeps only people who have an active user account. A person with
                // several active accounts is counted and listed once per account.
                string from = @" FROM ges_personas per
                               INNER JOIN ges_usuarios usu ON usu.GesPersonaId = per.Id AND usu.Estado = 1 ";

                // The single @Search parameter is compared with all four name parts, so a match in
                // any one of them includes the person.
                string where = @" WHERE per.Estado = 1 AND (per.PrimerNombre LIKE @Search OR per.SegundoNombre LIKE @Search OR per.PrimerApellido LIKE @Search OR per.SegundoApellido like @Search) ";

                string sql = select + " " + from + " " + where;

                // term is wrapped in % on both sides, so "ana" becomes "%ana%" and matches that
                // text anywhere in a name part. A % or _ in the term acts as a LIKE wildcard, and
                // a null or empty term gives "%%", which matches every active person with a
                // non-null name part.
                var obj = new
                {
                    Search = "%" + term + "%"
                };

                var count = ADB.Query<int>(sql, obj);

                // Starts as an empty list, so callers get an empty list rather than null when
                // nothing matches.
                List<T> result = new List<T>();

                if (count > 0)
                {
                    // Id is the user Id, not the person Id. label and value both carry the full
                    // name, which is also the sort key used below.
                    string select2 = @"SELECT usu.Id AS Id, per.NombreCompleto AS label, per.NombreCompleto AS value ";

                    string orderBy = @" ORDER BY label ";

                    string sql2 = select2 + " " + from + " " + where + " " + orderBy;

                    result = ADB.QueryList<T>(sql2, obj);
                }

                // A fresh Transaction replaces the first one. RecordsTotal carries the COUNT,
                // which equals the list length here because there is no paging.
                transaccion = new Transaction()
                {
                    Result = result,
                    RecordsTotal = count,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                // If either query fails, the first Transaction is returned with only Message set.
                transaccion.Message = ex.Message;
            }
            return transaccion;
        }

        /// <summary>
        /// Función que permite listar los correos por defecto segun la unidad de negocio
        /// </summary>
        /// <typeparam name="T">Tipo de la lista </typeparam>
        /// <param name="unidadNegocioId"></param>
        /// <returns>Transaccion con la lista de nombres de correos</returns>
        public Transaction ListarUsuarioPorDefecto<T>(long unidadNegocioId)
        {
            // Lists names for the same per-business-unit recipient table whose emails
            // ListarCorreosPorDefecto reads.
            var transaccion = new Transaction();
            try
            {
                string select = @"SELECT ent.GesUsuarioId AS Id,per.NombreCompleto AS Nombre ";

                // A link row is dropped when its user or its person is inactive, because both
                // joins require Estado = 1.
                string from = @"FROM ges_usuarios_informes_entrevista ent INNER JOIN ges_usuarios us ON ent.GesUsuarioId = us.Id AND us.Estado = 1 INNER JOIN ges_personas per ON us.GesPersonaId = per.Id AND per.Estado = 1 ";

                // Only active link rows of the requested business unit are kept.
                string where = @"WHERE ent.Estado = 1 AND ent.GesUnidadNegocioId = @UnidadNegocioId ";

                string orderBy = @"ORDER BY Nombre ";

                string sql = select + " " + from + " " + where + " " + orderBy;

                var obj = new
                {
                    UnidadNegocioId = unidadNegocioId

                };


                // There is no count query here. A unit without active entries yields an empty list
                // from the single query.
                var result = ADB.QueryList<T>(sql, obj);
                transaccion.Result = result;
                transaccion.State = TransactionState.Ok;

            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }
            return transaccion;
        }

        /// <summary>
        /// Función que permite listar los usuarios activos
        /// </summary>
        /// <typeparam name="T">Tipo lista de usuarios</typeparam>
        /// <returns></returns>
        public Transaction ListaUsuarios<T>()
        {
            // Same count-then-fetch pattern as FiltrarUsuarios, but without a search term.
            var transaccion = new Transaction();
            try
            {
                string select = @"SELECT COUNT(us.Id) AS Total ";

                // Unlike FiltrarUsuarios, no Estado condition is placed on ges_usuarios here, so
                // users whose own Estado is not 1 still appear if their person is active.
                string from = @"FROM ges_personas per INNER JOIN ges_usuarios us ON per.Id = us.GesPersonaId ";

                string where = @"WHERE per.Estado = 1 ";

                string sql = select + " " + from + " " + where;

                // No parameters are bound. The typed null is passed to both queries.
                object obj = null;

                var count = ADB.Query<int>(sql, obj);

                List<T> result = new List<T>();

                if (count > 0)
                {
                    // value is the user Id and Text is the full name, which is also the sort key.
                    string select2 = @"SELECT us.Id AS value,per.NombreCompleto AS Text ";

                    string orderBy = @" ORDER BY Text ";

                    string sql2 = select2 + " " + from + " " + where + " " + orderBy;
                    result = ADB.QueryList<T>(sql2, obj);



                }

                // RecordsTotal repeats the COUNT, which matches the number of rows fetched because
                // nothing is paged.
                transaccion = new Transaction()
                {
                    Result = result,
                    RecordsTotal = count,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }
            return transaccion;
        }

        /// <summary>
        /// Función que permite consultar la nota 
        /// </summary>
        /// <returns></returns>
        public Transaction ConsultarNota()
        {
            // Returns a single note string rather than a list.
            var transaccion = new Transaction();
            try
            {
                // Reads one row: the active note with the highest Id. ORDER BY Id DESC with LIMIT
                // 1 is what makes it the most recently inserted active note.
                string sql = @" SELECT Nota FROM ges_informes_entrevista_notas WHERE Estado = 1 ORDER BY Id DESC LIMIT 1";

                var result = ADB.Query<string>(sql);
                transaccion.Result = result;
                transaccion.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }

            return transaccion;
        }

        /// <summary>
        /// Función que permite crear un informe de entrevista
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public Transaction Crear(dynamic model)
        {
            // The model is dynamic, so its member names are resolved at run time. A member the
            // binder cannot resolve throws inside the inner try and rolls back everything written
            // so far.
            var transaccion = new Transaction();

            try
            {
                // Every insert below passes this transaction, so the header and all child rows
                // become permanent together at Commit or are undone together.
                var transact = ADB.GetTransaction();

                try
                {

                    // Dates are parsed with '%d/%m/%Y' (day/month/four-digit year). Times use '%l
                    // : %i %p', so "9 : 05 AM" becomes 09:05:00 and "2 : 30 PM" becomes 14:30:00.
                    // Text in another layout does not match the format. This insert leaves Temas
                    // and Motivo out, so topics are stored only in the topics table.
                    string insert1 = @"INSERT INTO tra_informes_entrevista
                    (TraOrdenTrabajoId,Titulo,GenTipoReunionId,GenTipoInforme,FechaReunion,LugarReunion,HoraInicio,HoraFin,InformacionGeneral,Nota,ParDeptoId,ParCiudadId,GesUsuarioId)
                    VALUES (@OrdenTrabajoId,@Titulo,@TipoReunionId,@TipoInformeId,STR_TO_DATE(@Fecha, '%d/%m/%Y'),
                    @Lugar,STR_TO_DATE(@HoraInicio, '%l : %i %p'),STR_TO_DATE(@HoraFin, '%l : %i %p'),@InformacionGeneral,@Notas,@DepartamentoId,@CiudadId,@UsuarioId)";

                    // Header values come from the members OtId, InformeId, Fecha, Lugar and
                    // Descripcion; CrearVersion reads differently named members for the same
                    // columns. The author Id comes from the session, not from the model.
                    var obj1 = new
                    {
                        OrdenTrabajoId = model.OtId,
                        Titulo = model.Titulo,
                        TipoReunionId = model.TipoReunionId,
                        TipoInformeId = model.InformeId,
                        Fecha = model.Fecha,
                        Lugar = model.Lugar,
                        HoraInicio = model.HoraInicio,
                        HoraFin = model.HoraFin,
                        InformacionGeneral = model.Descripcion,
                        Notas = model.Nota,
                        DepartamentoId = model.DepartamentoId,
                        CiudadId = model.CiudadId,
                        UsuarioId = _sesion.Id

                    };

                    // The value returned by this insert is used as TraInformeEntrevistaId for
                    // every child row, so the header has to be written before any child.
                    var id = ADB.Insert(insert1, obj1, transact);

                    // Each child list is optional: a null list is skipped and an empty one inserts
                    // nothing.
                    if (model.ListaAsistentesAgencia != null)
                    {
                        foreach (var asistentesAgencia in model.ListaAsistentesAgencia)
                        {
                            string insertAsistAg = @"INSERT INTO tra_informes_entrevista_asistentes_agencia (TraInformeEntrevistaId, Tipo,GesUsuarioId) VALUES (@InformeReunionId, @Tipo, @UsuarioId)";

                            // Tipo false marks a primary attendee and the copy list below uses
                            // true. ListaCorreos reads this column back as Copia.
                            var objAsistAg = new
                            {
                                InformeReunionId = id,
                                Tipo = false,
                                UsuarioId = asistentesAgencia.Id
                            };

                            ADB.Insert(insertAsistAg, objAsistAg, transact);
                        }
                    }

                    if (model.ListaAsistentesAgenciaCopia != null)
                    {
                        // The statement text is built once outside the loop, and only the
                        // parameter object changes per attendee.
                        string insert5 = " INSERT INTO tra_informes_entrevista_asistentes_agencia (TraInformeEntrevistaId, Tipo, GesUsuarioId) VALUES (@InformeReunionId, @Tipo, @UsuarioId)";
                        foreach (var asistentesAgenciaCopia in model.ListaAsistentesAgenciaCopia)
                        {
                            var obj5 = new
                            {
                                InformeReunionId = id,
                                Tipo = true,
                                UsuarioId = asistentesAgenciaCopia.Id
                            };

                            ADB.Insert(insert5, obj5, transact);
                        }
                    }


                    if (model.ListaClientes != null)
                    {
                        // Client attendees are stored by name and email rather than by user Id.
                        string insert6 = "INSERT INTO tra_informes_entrevista_asistentes_cliente (TraInformeEntrevistaId,Tipo, Nombre, Correo) VALUES (@InformeReunionId, @Tipo, @Nombre,@Correo)";
                        foreach (var clientes in model.ListaClientes)
                        {
                            // Here Tipo comes from each row's Copia flag instead of a fixed value,
                            // so one list holds both primary and copy client attendees.
                            var obj6 = new
                            {
                                InformeReunionId = id,
                                Tipo = clientes.Copia,
                                Nombre = clientes.Nombre,
                                Correo = clientes.Email
                            };

                            ADB.Insert(insert6, obj6, transact);
                        }
                    }

                    if (model.ListaCompromisosAgencia != null)
                    {
                        // Each agency commitment carries its own responsible user Id and a due
                        // date in day/month/year form, parsed the same way as the header date.
                        string insert7 = "INSERT INTO tra_informes_entrevista_compromisos_agencia (GesUsuarioId,TraInformeEntrevistaId,Fecha,Compromiso) VALUES (@UsuarioId,@InformeReunionId,STR_TO_DATE(@Fecha, '%d/%m/%Y'),@Compromiso)";
                        foreach (var compromisosAgencia in model.ListaCompromisosAgencia)
                        {
                            var obj7 = new
                            {
                                UsuarioId = compromisosAgencia.UsuarioId,
                                InformeReunionId = id,
                                Fecha = compromisosAgencia.Fecha,
                                Compromiso = compromisosAgencia.Descripcion,
                            };

                            ADB.Insert(insert7, obj7, transact);
                        }
                    }

                    if (model.ListaCompromisosCliente != null)
                    {
                        // Client commitments store a free-text name rather than a user reference,
                        // and their date follows the same day/month/year layout.
                        string insert8 = "INSERT INTO tra_informes_entrevista_compromisos_cliente (Nombre, TraInformeEntrevistaId, Fecha, Compromiso) VALUES (@Nombre, @InformeReunionId, STR_TO_DATE(@Fecha, '%d/%m/%Y'),@Compromiso)";
                        foreach (var compromisoCliente in model.ListaCompromisosCliente)
                        {
                            var obj8 = new
                            {
                                Nombre = compromisoCliente.Nombre,
                                InformeReunionId = id,
                                Fecha = compromisoCliente.Fecha,
                                Compromiso = compromisoCliente.Descripcion
                            };

                            ADB.Insert(insert8, obj8, transact);
                        }
                    }

                    if (model.ListaTemas != null)
                    {
                        // Each topic gets its own row linked to the new header.
                        string insert9 = "INSERT INTO tra_informes_entrevista_temas (TraInformeEntrevistaId, Tema) VALUES (@InformeReunionId, @Tema)";
                        foreach (var tema in model.ListaTemas)
                        {
                            // Each item of ListaTemas is bound directly as Tema, so the items must
                            // be values the data layer can bind, such as strings.
                            var obj9 = new
                            {
                                InformeReunionId = id,
                                Tema = tema
                            };

                            ADB.Insert(insert9, obj9, transact);
                        }
                    }

                    // Commit runs only after every list has been written. The success Transaction
                    // is built after it, so Result holds the new header Id only when the commit
                    // succeeded.
                    ADB.Commit(transact);
                    transaccion = new Transaction()
                    {
                        Result = id,
                        Message = "Transacción finalizada correctamente",
                        State = TransactionState.Ok
                    };

                }
                catch (Exception)
                {
                    // Rollback undoes the inserts made in this transaction. The rethrow passes the
                    // exception to the outer catch, which turns it into Message.
                    ADB.Rollback(transact);
                    throw;
                }

            }
            catch (Exception ex)
            {
                // This catch also receives a failure from GetTransaction itself, which happens
                // before there is anything to roll back.
                transaccion.Message = ex.Message;
            }
            return transaccion;
        }
        /// <summary>
        /// Función que Listar Informes De Entrevistas
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="request"></param>
        /// <param name="ordenTrabajoId"></param>
        /// <returns></returns>

        public Transaction ListarInformesEntrevista<T>(RequestDT request, long ordenTrabajoId)
        {
            // Counted listing of the reports of one work order. The count is unpaged, while the
            // row query takes its trailing clause from the request.
            var transaccion = new Transaction();
            try
            {
                string select = @"SELECT COUNT(*) ";

                // Every join is inner, so a report whose author, person, work order, report type
                // or meeting type row is missing is neither counted nor listed.
                string from = @"FROM tra_informes_entrevista ent
                              INNER JOIN ges_usuarios us ON ent.GesUsuarioId = us.Id
                              INNER JOIN tra_ordenes_trabajo ot ON ot.Id = ent.TraOrdenTrabajoId
                              INNER JOIN ges_personas per ON us.GesPersonaId = per.Id
                              INNER JOIN gen_tipos_informes_entrevista ti ON ti.Id = ent.GenTipoInforme
                              INNER JOIN gen_tipos_reunion_informes_entrevista tr ON tr.Id = ent.GenTipoReunionId ";

                // Only active reports of the given work order qualify.
                string where = @" WHERE ent.Estado = 1 AND ent.TraOrdenTrabajoId= @OrdenTrabajoId ";

                // request and request.search are dereferenced without a check, so both must be
                // non-null. Only the value itself may be null.
                string search = request.search.value;
                // With null search text the LIKE block is left out. The Search parameter is still
                // bound, as "%%", but nothing refers to it. An empty string does add the block,
                // and "%%" then matches any non-null column.
                if (search != null)
                {
                    where += @"AND (ent.Titulo LIKE @Search OR ent.LugarReunion LIKE @Search OR ent.Motivo LIKE @Search OR ti.Nombre LIKE @Search OR tr.Nombre LIKE @Search OR per.NombreCompleto LIKE @Search) ";
                }

                string sql = select + " " + from + " " + where;



                var obj = new
                {
                    OrdenTrabajoId = ordenTrabajoId,
                    Search = "%" + search + "%"
                };

                // The COUNT uses the same FROM and WHERE as the row query, so RecordsTotal covers
                // every match before paging.
                var count = ADB.Query<int>(sql, obj);

                List<T> result = new List<T>();

                if (count > 0)
                {

                    // Dates are returned as day/month/year text and times through '%T' as 24-hour
                    // hh:mm:ss, so callers receive display strings, not date values.
                    string select2 = @" SELECT ent.Titulo AS Nombre,DATE_FORMAT(ent.FechaReunion, '%d/%m/%Y') AS FechaReunion,DATE_FORMAT(ent.FechaHoraCreacion, '%d/%m/%Y') AS FechaCreacion,ent.LugarReunion AS LugarReunion,ot.Codigo AS CodigoOt,ot.Id AS OtId,DATE_FORMAT(ent.HoraInicio, '%T') AS HoraInicio,DATE_FORMAT(ent.HoraFin, '%T') AS HoraFin,ent.Motivo AS Motivo,ti.Nombre AS TipoInforme,tr.Nombre AS TipoReunion,per.NombreCompleto AS ElaboradoPor,ent.Id AS Id ";


                    // SqlLimit is appended as-is after the WHERE text, so it must be valid SQL for
                    // that position. Its clauses decide the order of the rows and which of them
                    // are returned.
                    string orderBy = request.SqlLimit;

                    string sql2 = select2 + " " + from + " " + where + "  " + orderBy;

                    result = ADB.QueryList<T>(sql2, obj);
                }

                // This reuses the first Transaction, so after an error Result and RecordsTotal
                // stay unset.
                transaccion.Result = result;
                transaccion.RecordsTotal = count;
                transaccion.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }
            return transaccion;
        }

        /// <summary>
        /// Función que permite listar correos seleccionados
        /// </summary>
        /// <typeparam name="T">Tipo de lista</typeparam>
        /// <param name="informeReunionId">Id del informe de entrevista</param>
        /// <returns>Transaccion con la lista de correos</returns>
        public Transaction ListaCorreos<T>(long informeReunionId)
        {
            // Lists the email addresses of one report's agency attendees together with their copy
            // flag.
            var transaccion = new Transaction();
            try
            {
                // The CASE prefers the employee's business email and falls back to the person's
                // own email. The LEFT JOIN keeps attendees who are not employees, and the last
                // condition drops attendees with neither address. A person with several
                // ges_empleados rows yields one row per employee record. Copia is the Tipo value
                // written by Crear, true for copy recipients.
                string sql = @"SELECT CASE WHEN emp.CorreoEmpresarial IS NOT NULL THEN emp.CorreoEmpresarial WHEN per.Correo IS NOT NULL THEN per.Correo END AS Correo,age.tipo AS Copia FROM tra_informes_entrevista_asistentes_agencia age INNER JOIN ges_usuarios us ON age.GesUsuarioId = us.Id INNER JOIN ges_personas per ON us.GesPersonaId = per.Id LEFT JOIN ges_empleados emp ON per.Id = emp.GesPersonaId WHERE age.Estado = 1 AND age.TraInformeEntrevistaId = @InformeReunionId AND (emp.CorreoEmpresarial IS NOT NULL OR per.Correo IS NOT NULL)";

                var obj = new
                {

                    InformeReunionId = informeReunionId
                };

                var result = ADB.QueryList<T>(sql, obj);
                // A fresh Transaction is returned on success. RecordsTotal is not set.
                transaccion = new Transaction()
                {
                    Result = result,

                    State = TransactionState.Ok

                };
            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }
            return transaccion;
        }

        /// <summary>
        /// Función que permite listar los correos de una agencia
        /// </summary>
        /// <typeparam name="T">Tipo de lista</typeparam>
        /// <param name="personaId">Id de la persona</param>
        /// <returns>Transaccion con la lista de lista de correos</returns>
        public Transaction ListaCorreosAgencia<T>(long personaId)
        {
            var transaccion = new Transaction();
            try
            {
                // Reads ges_empleados by person Id with no Estado or null condition, so every
                // employee row of that person comes back, including rows whose business email is
                // null.
                string sql = @"SELECT CorreoEmpresarial AS Correo FROM ges_empleados WHERE GesPersonaId = @PersonaId";

                var obj = new
                {

                    PersonaId = personaId
                };

                var result = ADB.QueryList<T>(sql, obj);
                transaccion = new Transaction()
                {
                    Result = result,

                    State = TransactionState.Ok

                };
            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }
            return transaccion;
        }

        /// <summary>
        /// Función que permite consultar el nombre del cliente
        /// </summary>
        /// <param name="ordenTrabajoId">Id de la orden de trabajo</param>
        /// <returns>Transaccion con el nombre del cliente</returns>
        public Transaction NombreCliente(long ordenTrabajoId)
        {
            var transaccion = new Transaction();
            try
            {
                // Takes the trade name of the client linked to the work order. LIMIT 1 ensures the
                // scalar read sees at most one row.
                string sql = @"SELECT cli.NombreComercial AS Nombre FROM tra_ordenes_trabajo ot INNER JOIN ges_clientes cli ON ot.GesClienteId = cli.Id WHERE ot.Id = @OrdenTrabajoId LIMIT 1";

                var obj = new
                {
                    OrdenTrabajoId = ordenTrabajoId
                };

                // Result is the name as a string, not a list.
                transaccion.Result = ADB.Query<string>(sql, obj);
                transaccion.State = TransactionState.Ok;
                // Unlike most methods here, a success message is also set on the Ok path.
                transaccion.Message = "Transacción finalizada correctamente.";

            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }

            return transaccion;
        }

        /// <summary>
        /// Función que consulta el nombre del usuario
        /// </summary>
        /// <param name="usuarioId">Id del usuario</param>
        /// <returns>string del nombre</returns>
        public string NombreUsuario(long usuarioId)
        {
            // Returns a plain string rather than a Transaction. This local Transaction only
            // receives the error text and is never returned, so on failure the caller gets the
            // initial value of result.
            var transaccion = new Transaction();

            string result = "";

            try
            {
                // Only active users match, so an inactive user Id finds no row.
                string sql = @"SELECT per.NombreCompleto AS Nombre FROM ges_usuarios us INNER JOIN ges_personas per ON us.GesPersonaId = per.Id WHERE us.Id = @UsuarioId AND us.Estado = 1";

                var obj = new
                {
                    UsuarioId = usuarioId
                };
                result = ADB.Query<string>(sql, obj);

            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Función que  listar los compromisos de agencia
        /// </summary>
        /// <typeparam name="T">Tipo de lista</typeparam>
        /// <param name="informeReunionId">Id del informe de entrevista</param>
        /// <returns>Transaccion con la lista de compromisos</returns>
        public Transaction ListarCompromisosAgencia<T>(long informeReunionId)
        {
            var transaccion = new Transaction();
            try
            {
                // No Estado condition is applied to the commitments. The inner joins drop any
                // commitment whose user or person row is missing. Fecha comes back in
                // day/month/year form, the same layout Crear parses on insert, and Nombre is the
                // responsible user's full name.
                string sql = @"SELECT com.Compromiso AS Descripcion,DATE_FORMAT(com.Fecha, '%d/%m/%Y') AS Fecha,per.NombreCompleto AS Nombre FROM tra_informes_entrevista_compromisos_agencia com INNER JOIN ges_usuarios us ON com.GesUsuarioId = us.Id INNER JOIN ges_personas per ON us.GesPersonaId = per.Id WHERE com.TraInformeEntrevistaId = @InformeReunionId";

                var obj = new
                {
                    InformeReunionId = informeReunionId
                };

                // Rows come back in whatever order the database returns, because no ORDER BY is
                // given.
                var result = ADB.QueryList<T>(sql, obj);
                transaccion = new Transaction()
                {
                    Result = result,

                    State = TransactionState.Ok

                };

            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }

            return transaccion;
        }

        /// <summary>
        /// Función que permite listar los compromisos de clientes
        /// </summary>
        /// <typeparam name="T">Tipo de lista</typeparam>
        /// <param name="informeReunionId">Id del informe de entrevista</param>
        /// <returns>Transaccion con la lista de compromisos</returns>
        public Transaction ListarCompromisosCliente<T>(long informeReunionId)
        {
            var transaccion = new Transaction();
            try
            {
                // Reads the stored client commitments of one report. Fecha is formatted in the
                // day/month/year layout that Crear accepts, so the values can be sent back to
                // CrearVersion unchanged.
                string sql = @"SELECT cl.Nombre AS Nombre, DATE_FORMAT(cl.Fecha, '%d/%m/%Y') AS Fecha, cl.Compromiso AS Descripcion FROM tra_informes_entrevista_compromisos_cliente cl WHERE cl.TraInformeEntrevistaId = @InformeReunionId ";

                var obj = new
                {
                    InformeReunionId = informeReunionId

                };

                var result = ADB.QueryList<T>(sql, obj);
                transaccion = new Transaction()
                {
                    Result = result,

                    State = TransactionState.Ok

                };
            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }

            return transaccion;
        }

        /// <summary>
        /// Función que permite consultar el informe 
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="P"></typeparam>
        /// <typeparam name="Q"></typeparam>
        /// <typeparam name="R"></typeparam>
        /// <typeparam name="S"></typeparam>
        /// <param name="informeReunionId"></param>
        /// <returns></returns>
        public Transaction Ver<T, P, Q, R, S>(long informeReunionId)
        {
            // Builds one object: the header is read as T, and then five child lists are assigned
            // onto it through dynamic binding. T must therefore expose settable ListaTemas,
            // ListaAsistentes, ListaClientes, ListaCompromisosAgencia and ListaCompromisosCliente
            // members whose types accept the lists of P, Q, R and S.
            var transaccion = new Transaction();
            try
            {
                // The meeting-type and report-type joins are inner and require Estado = 1, so a
                // report whose type was deactivated is not found. Department and city are left
                // joins and may come back null. FechaReunion is formatted year-month-day here, not
                // day/month/year as in ListarInformesEntrevista.
                string sql = @"SELECT ie.Id AS InformeId,ie.Titulo AS Titulo,tr.Id AS TipoReunionId,tr.Nombre AS TipoReunionNombre,ti.Id AS TipoInformeId,ti.Nombre AS TipoInformeNombre,DATE_FORMAT(ie.FechaReunion, '%Y-%m-%d') as FechaReunion,DATE_FORMAT(ie.HoraInicio, '%T') AS HoraInicio,DATE_FORMAT(ie.HoraFin, '%T') AS HoraFin,d.Id AS DeptoId,d.Nombre AS DeptoNombre, c.Id AS CiudadId, c.Nombre AS CiudadNombre, ie.LugarReunion AS LugarReunion, ie.InformacionGeneral AS InformacionGeneral, ie.FechaHoraCreacion AS FechaHoraCreacion, ie.Motivo AS Motivo FROM tra_informes_entrevista ie INNER JOIN gen_tipos_reunion_informes_entrevista tr ON tr.Id = ie.GenTipoReunionId AND tr.Estado = 1 INNER JOIN gen_tipos_informes_entrevista ti ON ti.Id = ie.GenTipoInforme AND ti.Estado = 1 LEFT JOIN par_deptos d ON d.Id = ie.ParDeptoId LEFT JOIN par_ciudades c ON c.Id = ie.ParCiudadId WHERE ie.Id = @InformeReunionId ";

                var obj = new
                {
                    InformeReunionId = informeReunionId
                };

                // Declared dynamic so the property assignments below compile without knowing T. If
                // the query yields null, the first assignment throws and the catch reports it.
                dynamic result = ADB.Query<T>(sql, obj);

                string sqlTemas = @"SELECT iet.Tema FROM tra_informes_entrevista_temas iet   WHERE iet.TraInformeEntrevistaId = @InformeReunionId";
                // All five child queries reuse the same parameter object, since each filters only
                // on the report Id.
                result.ListaTemas = ADB.QueryList<P>(sqlTemas, obj);

                // Primary and copy attendees come back in one list. Tipo is not selected, so this
                // list does not show which group a row belongs to.
                string asistentesAgencViewsql = @"SELECT u.Id, p.NombreCompleto AS Nombre FROM tra_informes_entrevista_asistentes_agencia a INNER JOIN ges_usuarios u on u.Id = a.GesUsuarioId INNER JOIN ges_personas p on p.Id = u.GesPersonaId WHERE a.TraInformeEntrevistaId = @InformeReunionId";
                result.ListaAsistentes = ADB.QueryList<Q>(asistentesAgencViewsql, obj);

                string asistentesCliViewsql = @"SELECT a.Correo, a.Nombre FROM tra_informes_entrevista_asistentes_cliente a WHERE a.TraInformeEntrevistaId = @InformeReunionId";
                // Client attendees are returned with their email and name only.
                result.ListaClientes = ADB.QueryList<R>(asistentesCliViewsql, obj);

                string compromisosAgViewsql = @"SELECT u.Id, p.NombreCompleto as Nombre, ca.Fecha, ca.Compromiso as Descripcion FROM tra_informes_entrevista_compromisos_agencia ca INNER JOIN ges_usuarios u on u.Id= ca.GesUsuarioId INNER JOIN ges_personas p on p.Id=u.GesPersonaId WHERE ca.traInformeEntrevistaId = @InformeReunionId ";
                // Both commitment lists are read as S. Fecha is selected as the raw column here,
                // not as formatted text.
                result.ListaCompromisosAgencia = ADB.QueryList<S>(compromisosAgViewsql, obj);

                string compromisosCliViewsql = @"SELECT cc.Nombre, cc.Fecha, cc.Compromiso as Descripcion FROM tra_informes_entrevista_compromisos_cliente cc WHERE cc.TraInformeEntrevistaId = @InformeReunionId";
                result.ListaCompromisosCliente = ADB.QueryList<S>(compromisosCliViewsql, obj);


                transaccion = new Transaction()
                {
                    Result = result,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }

            return transaccion;
        }

        /// <summary>
        /// Función permite crear una versión de un informe de entrevista
        /// </summary>
        /// <param name="model">Modelo con los paramaetros para crear un informe</param>
        /// <returns>Trasacción con el Id de la nueva versión de informe</returns>
        public Transaction CrearVersion(dynamic model)
        {
            // Writes a complete new header row and its children rather than updating an existing
            // one, so each version gets its own Id. No column in this insert refers to an earlier
            // report.
            var transaccion = new Transaction();

            try
            {
                // As in Crear, all inserts share this transaction and are committed together at
                // the end.
                var transact = ADB.GetTransaction();

                try
                {

                    // Unlike Crear, this insert also fills Temas and Motivo. The model members
                    // read for the header are FechaReunion, LugarReunion, InformacionGeneral and
                    // TipoInformeId.
                    string insert1 = @"INSERT INTO tra_informes_entrevista 
                    (TraOrdenTrabajoId, 
                    Titulo, 
                    GenTipoReunionId, 
                    GenTipoInforme, 
                    FechaReunion, 
                    LugarReunion, 
                    HoraInicio, 
                    HoraFin, 
                    InformacionGeneral, 
                    Temas, 
                    Nota, 
                    ParDeptoId, 
                    ParCiudadId, 
                    Motivo, 
                    GesUsuarioId) VALUES (@OrdenTrabajoId, @Titulo, @TipoReunionId,@TipoInformeId,STR_TO_DATE(@FechaReunion, '%d/%m/%Y'), @LugarReunion,STR_TO_DATE(@HoraInicio, '%l : %i %p'),STR_TO_DATE(@HoraFin, '%l : %i %p'),@InformacionGeneral,@Temas,@Nota, @DeptoId, @CiudadId, @Motivo, @UsuarioId)";

                    // The topics are stored twice: joined by commas in the Temas column, and as
                    // one row each in tra_informes_entrevista_temas further down. For example,
                    // ["Budget","Media"] gives "Budget,Media". A topic containing a comma cannot
                    // be told apart in the joined form. With no list, the column stays empty.
                    var parTemas = model.ListaTemas == null ? null : string.Join(",", model.ListaTemas);

                    // The author Id comes from model.UsuariosId, not from the session, so the
                    // caller decides who is recorded as the author of the version.
                    var obj1 = new
                    {
                        OrdenTrabajoId = model.OtId,
                        Titulo = model.Titulo,
                        TipoReunionId = model.TipoReunionId,
                        TipoInformeId = model.TipoInformeId,
                        FechaReunion = model.FechaReunion,
                        LugarReunion = model.LugarReunion,
                        HoraInicio = model.HoraInicio,
                        HoraFin = model.HoraFin,
                        InformacionGeneral = model.InformacionGeneral,
                        Temas = parTemas,
                        Nota = model.Nota,
                        DeptoId = model.DeptoId,
                        CiudadId = model.CiudadId,
                        Motivo = model.Motivo,
                        UsuarioId = model.UsuariosId
                    };

                    // The returned Id links every child row below to this version.
                    var id = ADB.Insert(insert1, obj1, transact);


                    // Most child members are read in lower case here (id, copia, nombre, email,
                    // fecha, descripcion), unlike the capitalised names in Crear, so the model
                    // must spell them that way.
                    if (model.ListaAsistentesAgencia != null)
                    {
                        foreach (var asistentesAgencia in model.ListaAsistentesAgencia)
                        {
                            string insertAsistAg = @"INSERT INTO tra_informes_entrevista_asistentes_agencia (TraInformeEntrevistaId, tipo, GesUsuarioId) VALUES (@InformeEntrevistaId, @Tipo, @GesUsuario)";

                            var objAsistAg = new
                            {
                                InformeEntrevistaId = id,
                                Tipo = false,
                                GesUsuario = asistentesAgencia.id
                            };

                            ADB.Insert(insertAsistAg, objAsistAg, transact);
                        }
                    }
                    if (model.ListaAsistentesAgenciaCopia != null)
                    {
                        foreach (var asistentesAgenciaCc in model.ListaAsistentesAgenciaCopia)
                        {
                            string insert5 = "INSERT INTO tra_informes_entrevista_asistentes_agencia (TraInformeEntrevistaId, Tipo, GesUsuarioId) VALUES (@InformeEntrevistaId, @Tipo, @UsuarioId)";

                            var obj5 = new
                            {
                                InformeEntrevistaId = id,
                                Tipo = true,
                                UsuarioId = asistentesAgenciaCc.id
                            };

                            ADB.Insert(insert5, obj5, transact);
                        }
                    }


                    if (model.ListaClientes != null)
                    {
                        foreach (var clientes in model.ListaClientes)
                        {
                            string insert6 = "INSERT INTO tra_informes_entrevista_asistentes_cliente (TraInformeEntrevistaId,Tipo, Nombre, Correo) VALUES (@InformeEntrevistaId, @Tipo, @Nombre,@Correo)";

                            // The per-row copia flag decides whether the client attendee is stored
                            // as a copy recipient.
                            var obj6 = new
                            {
                                InformeEntrevistaId = id,
                                Tipo = clientes.copia,
                                Nombre = clientes.nombre,
                                Correo = clientes.email
                            };

                            ADB.Insert(insert6, obj6, transact);
                        }
                    }
                    // The guard tests ListaCompromisosAgencia, but the rows come from
                    // ListaCompromisosAgenciaVersion. If the guard list is non-null and the
                    // Version list is null, foreach throws and the whole version is rolled back.
                    if (model.ListaCompromisosAgencia != null)
                    {
                        foreach (var compromisoAgencia in model.ListaCompromisosAgenciaVersion)
                        {
                            string insert7 = "INSERT INTO tra_informes_entrevista_compromisos_agencia (GesUsuarioId, TraInformeEntrevistaId, Fecha, Compromiso) VALUES (@UsuarioId, @InformeEntrevistaId, STR_TO_DATE(@Fecha, '%d/%m/%Y'),@Compromiso)";

                            var obj7 = new
                            {
                                UsuarioId = compromisoAgencia.UsuarioId,
                                InformeEntrevistaId = id,
                                Fecha = compromisoAgencia.fecha,
                                Compromiso = compromisoAgencia.descripcion
                            };

                            ADB.Insert(insert7, obj7, transact);
                        }
                    }

                    // The same pairing applies here: the guard tests ListaCompromisosCliente and
                    // the rows come from ListaCompromisosClienteVersion.
                    if (model.ListaCompromisosCliente != null)
                    {
                        foreach (var compromisoCliente in model.ListaCompromisosClienteVersion)
                        {
                            string insert8 = "INSERT INTO tra_informes_entrevista_compromisos_cliente (Nombre, TraInformeEntrevistaId, Fecha, Compromiso) VALUES (@Nombre, @InformeEntrevistaId, STR_TO_DATE(@Fecha, '%d/%m/%Y'),@Compromiso)";

                            var obj8 = new
                            {
                                Nombre = compromisoCliente.nombre,
                                InformeEntrevistaId = id,
                                Fecha = compromisoCliente.fecha,
                                Compromiso = compromisoCliente.descripcion
                            };

                            ADB.Insert(insert8, obj8, transact);
                        }
                    }

                    // Topic rows are written in addition to the joined Temas column set above.
                    if (model.ListaTemas != null)
                    {
                        string insert9 = "INSERT INTO tra_informes_entrevista_temas (TraInformeEntrevistaId, Tema) VALUES (@InformeEntrevistaId, @Tema)";
                        foreach (var tema in model.ListaTemas)
                        {
                            var obj9 = new
                            {
                                InformeEntrevistaId = id,
                                Tema = tema
                            };
                            ADB.Insert(insert9, obj9, transact);
                        }
                    }
                    // Commit runs only after all inserts. On failure the catch below rolls back
                    // and rethrows to the outer catch.
                    ADB.Commit(transact);
                    transaccion = new Transaction()
                    {
                        Result = id,
                        Message = "Transacción finalizada correctamente",

                        State = TransactionState.Ok
                    };

                }
                catch (Exception)
                {
                    ADB.Rollback(transact);
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Also receives a failure from GetTransaction, before any rollback is possible.
                transaccion.Message = ex.Message;
            }
            return transaccion;
        }

        /// <summary>
        /// Función que permite listar los correos que fueron seleccionados por defecto segun la unidad de negocio
        /// </summary>
        /// <typeparam name="T">Tipo de lista</typeparam>
        /// <param name="unidadNegocioId">Id de la unidad de negocio</param>
        /// <returns>Transaccion con la lista de correos por defecto</returns>
        public Transaction ListarCorreosPorDefecto<T>(long unidadNegocioId)
        {
            var transaccion = new Transaction();
            try
            {
                // Uses the same business-email fallback as ListaCorreos, but for the recipients
                // configured for a business unit. The user and person must both be active, and an
                // inactive employee row is ignored through the LEFT JOIN, so that person falls
                // back to their own email.
                string sql = @"SELECT CASE WHEN ge.CorreoEmpresarial IS NOT NULL THEN ge.CorreoEmpresarial WHEN gp.Correo IS NOT NULL THEN gp.Correo END AS Correo FROM ges_usuarios_informes_entrevista guie INNER JOIN ges_usuarios gu ON gu.Id = guie.GesUsuarioId AND gu.Estado = 1 INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId AND gp.Estado = 1 LEFT JOIN ges_empleados ge ON ge.GesPersonaId = gp.Id AND ge.Estado = 1 WHERE guie.GesUnidadNegocioId = @UnidadNegocioId AND guie.Estado = 1 AND (ge.CorreoEmpresarial IS NOT NULL OR gp.Correo IS NOT NULL)";
                var obj = new
                {
                    UnidadNegocioId = unidadNegocioId
                };


                // No count and no ORDER BY: Result is the list in the order the database returns,
                // and RecordsTotal is not set.
                transaccion.Result = ADB.QueryList<T>(sql, obj);
                transaccion.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }

            return transaccion;
        }
    }
}
