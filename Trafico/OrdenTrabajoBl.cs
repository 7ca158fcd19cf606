/*
 * Business logic for work orders. Each instance method builds MySQL text with named parameters,
 * runs it through ADB (or, in a few places, a raw MySqlConnection from AccesoBaseDatos) and
 * returns a Transaction. That Transaction gets State Ok only when the work finishes; otherwise
 * Message carries the exception text or a validation message. Crear, Editar, CambiarEstado and
 * Trasladar open an ADB transaction, write the main change plus a history row, and commit; on any
 * error they roll back and rethrow to their own outer catch. The session object given to the
 * constructor supplies the current user's Id for row filtering and audit columns. Static helpers
 * build the order code and read single columns that the state checks depend on.
 */
using BL.General;
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;
using System;
using System.Collections.Generic;

namespace BL.Trafico
{
    /// <summary>
    /// Stateless apart from the session, so one instance can serve several calls for the same user.
    /// </summary>
    public class OrdenTrabajoBl
    {
        #region Builder
        /// <summary>
        /// Session object whose Id is read at call time by Listar, Crear, Editar, CambiarEstado,
        /// Trasladar and ListaOpcionesPorUnidadNegocioYEmpresa. If it was left null, reading Id
        /// fails at runtime, and those methods report the binder error through Message.
        /// </summary>
        dynamic _sesion;
        public OrdenTrabajoBl(dynamic sesion = null)
        {
            _sesion = sesion;
        }
        #endregion

        #region Enums

        /// <summary>
        /// Listar compares these values with its tipoCreacionId argument through GetHashCode, which
        /// for an int-backed enum yields the underlying number (1 or 2).
        /// </summary>
        public enum TipoCreacion
        {
            PorMi = 1,
            PorOtros = 2
        }

        /// <summary>
        /// These numbers are what the code writes to GenEstadoOrdenTrabajoId and compares against
        /// it, so they must match the ids in gen_estados_ordenes_trabajo.
        /// </summary>
        public enum OrdenTrabajoEstado
        {
            Abierta = 1,
            Cerrada = 2,
            Trasladada = 3
        }
        #endregion

        /// <summary>
        /// Server-side paging for a table request. It first counts the matching orders, and only
        /// when the count is positive runs the page query with the same FROM and WHERE. It then
        /// attaches the ids of each row's active budgets. RecordsTotal is the full count, not the
        /// page size.
        /// </summary>
        public Transaction Listar<T>(RequestDT request, long tipoCreacionId, long? estadoId = null, int? anio = null)
        {
            Transaction transaccion = new Transaction();
            try
            {
                // DISTINCT is needed because the joins to ges_usuarios_clientes and
                // ges_usuarios_unidades_negocio can yield several rows for one order, and the
                // plain row count would then exceed the number of orders.
                var sqlCount = "SELECT COUNT(DISTINCT(tra.Id)) AS Total ";
                // The guc join keeps only orders whose client and product are assigned to the
                // session user, either with no sub-product or with the order's own sub-product.
                // The last join is an inner join on the business unit id, so an order with a null
                // GesUnidadNegocioId drops out even though the unit name itself is LEFT JOINed.
                var sqlFrom = "FROM tra_ordenes_trabajo tra " +
                    "INNER JOIN ges_usuarios gud ON tra.GesUsuarioDirectorId = gud.Id " +
                    " INNER JOIN ges_personas gpd ON gud.GesPersonaId = gpd.Id " +
                    "INNER JOIN ges_usuarios gue ON tra.GesUsuarioEjecutivoId = gue.Id " +
                    "INNER JOIN ges_personas gpe ON gue.GesPersonaId = gpe.Id " +
                    "LEFT JOIN ges_unidades_negocio gesunine ON gesunine.Id = tra.GesUnidadNegocioId " +
                    "INNER JOIN ges_empresas ge ON tra.GesEmpresaId = ge.Id " +
                    "INNER JOIN ges_clientes_productos gcp ON tra.GesClienteProductoId = gcp.Id " +
                    "INNER JOIN ges_clientes gc ON tra.GesClienteId = gc.Id " +
                    "INNER JOIN gen_estados_ordenes_trabajo geot ON tra.GenEstadoOrdenTrabajoId = geot.Id " +
                    "INNER JOIN ges_usuarios_clientes guc ON((tra.GesClienteId = guc.GesClienteId AND guc.GesClienteProductoId = tra.GesClienteProductoId AND guc.GesClienteSubProductoId IS NULL) OR(tra.GesClienteId = guc.GesClienteId AND guc.GesClienteProductoId = tra.GesClienteProductoId AND guc.GesClienteSubProductoId = tra.GesSubProductoId))AND guc.GesUsuarioId  = @UsuarioId " +
                    "INNER JOIN ges_usuarios_unidades_negocio gesuunine on ( tra.GesUnidadNegocioId = gesuunine.GesUnidadNegocioId)";

                // Every later filter is appended with AND, so the WHERE must start with a
                // condition. Only rows with Estado = 1 are listed.
                var sqlWhere = "WHERE tra.Estado = 1 ";

                // The search clause is added whenever the value is non-null, even if it is empty.
                // An empty value becomes "%%", which matches any non-null column. A search of
                // "abc" becomes "%abc%" and is tried against the reference, the code, the
                // director's and executive's name parts, the product name and the client's trade
                // name.
                if (request.search.value != null)
                {
                    sqlWhere += "AND (tra.Referencia LIKE @Search OR tra.Codigo LIKE @Search OR gpd.PrimerNombre LIKE @Search OR gpd.SegundoNombre LIKE @Search OR gpd.PrimerApellido LIKE @Search OR gpd.SegundoApellido " +
                        " LIKE @Search OR gpe.PrimerNombre LIKE @Search OR gpe.SegundoNombre LIKE @Search OR gpe.PrimerApellido LIKE @Search OR gpe.SegundoApellido LIKE @Search OR gcp.Nombre LIKE @Search OR gc.NombreComercial LIKE @Search) ";
                }

                // Null estadoId or anio means that filter is simply left out. The model below
                // still carries both values in either case.
                if(estadoId != null)  sqlWhere += " AND tra.GenEstadoOrdenTrabajoId  = @OrdenTrabajoEstadoId ";
                if (anio != null) sqlWhere += " AND YEAR(tra.FechaHoraCreacion) = @Anio ";
                // PorMi (1) restricts to orders whose creator (GesUsuarioId) is the session user.
                // Any other value, for example 2, restricts instead to orders in a business unit
                // the session user is linked to through gesuunine.
                if (TipoCreacion.PorMi.GetHashCode() == tipoCreacionId) sqlWhere += " AND tra.GesUsuarioId = @UsuarioId ";
                else sqlWhere += " AND gesuunine.GesUsuarioId = @UsuarioId ";

                // The count and the page share sqlFrom and sqlWhere, so RecordsTotal and the
                // returned rows always describe the same filter.
                var sqlQuery = sqlCount + " " + sqlFrom + sqlWhere;
                // One model serves both queries. Search is wrapped in % on both sides for the LIKE
                // match, and UsuarioId comes from the session.
                var model = new { UsuarioId = _sesion.Id, Search = "%" + request.search.value + "%", Anio = anio, OrdenTrabajoEstadoId = estadoId };
                int totalRecords = ADB.Query<int>(sqlQuery, model);

                List<T> records = new List<T>();
                // With zero matches the page query and the per-row budget lookups are skipped, and
                // Result stays an empty list.
                if (totalRecords > 0)
                {
                    var sqlSelect = "SELECT DISTINCT(tra.Id) AS Id,tra.Codigo AS Codigo,tra.Referencia AS Referencia,ge.NombreComercial AS Empresa,tra.GesEmpresaId AS EmpresaId, gesunine.Nombre AS UnidadNegocio, gc.NombreComercial AS Cliente,gcp.Nombre AS Producto,gpd.NombreCompleto AS NombreDirector,gpe.NombreCompleto AS NombreEjecutivo,tra.FechaHoraCreacion AS FechaHoraCreacion,tra.GenEstadoOrdenTrabajoId AS EstadoId,geot.Nombre AS Estado,tra.bloqueo";
                    var sqlRequest = request.SqlLimit;
                    // The client's ORDER BY refers to the alias names. These two are rewritten to
                    // the joined person columns, so "ORDER BY NombreDirector ASC" becomes "ORDER
                    // BY gpd.NombreCompleto ASC".
                    var sqlOrder = request.SqlOrder.Replace("NombreDirector", "gpd.NombreCompleto").Replace("NombreEjecutivo", "gpe.NombreCompleto");
                    // ORDER BY must come before the LIMIT text from the request, or MySQL rejects
                    // the statement.
                    var sqlQueryRequest = sqlSelect + " " + sqlFrom + " " + sqlWhere + " " + sqlOrder + " " + sqlRequest;
                    records = ADB.QueryList<T>(sqlQueryRequest, model);


                    if(records.Count > 0)
                    {
                        // Each row is handled as dynamic so PresupuestoID can be set on it, which
                        // means T must accept that member at runtime. This costs one extra
                        // ListarPpto query per row on the page.
                        foreach (var record in records)
                        {
                            dynamic r = record;
                            r.PresupuestoID = ListarPpto(r.Id);
                        }
                    }

                       
                }
                
                // Result holds only the current page, while RecordsTotal holds the count from the
                // first query.
                transaccion.Result = records;
                transaccion.RecordsTotal = totalRecords;
                transaccion.State = TransactionState.Ok;

            }
            catch (Exception ex)
            {
                // State is not set to Ok on this path, so callers tell failure from success by
                // State, with the reason in Message.
                transaccion.Message = ex.Message;
            }

            return transaccion;
        }

        /// <summary>
        /// Returns every distinct creation year in tra_ordenes_trabajo as Value/Text pairs, newest
        /// first. It does not filter by Estado or by user.
        /// </summary>
        public Transaction ConsultarListaAnios<T>()
        {
            Transaction transaccion = new Transaction();
            try
            {
                // Value and Text are the same year number, shaped for a select list.
                var sqlQuery = "SELECT DISTINCT YEAR(FechaHoraCreacion) AS Value,YEAR(FechaHoraCreacion) AS Text FROM tra_ordenes_trabajo ORDER BY Value DESC";
                List<T> records = ADB.QueryList<T>(sqlQuery);

                transaccion.Result = records;
                transaccion.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }

            return transaccion;
        }

        /// <summary>
        /// Creates an order in the Abierta state and writes its first state-history row in one ADB
        /// transaction. On success it returns the generated code in Result.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            Transaction transaccion = new Transaction();
            try
            {
                // The code is computed before the transaction opens. Its counting queries
                // therefore run outside the transaction, and any failure here is caught before
                // anything is inserted.
                string codigo = GenerarCodigo(model.EmpresaId, model.ClienteId);

                // This handle must be passed to every write below so that the commit or rollback
                // covers all of them together.
                object transaction = ADB.GetTransaction();

                try
                {
                    //Data
                    var sqlInsertOrdenTrabajo = "INSERT INTO tra_ordenes_trabajo(GesClienteProductoId,GesEmpresaId,GesClienteId,GesUsuarioDirectorId,GesUsuarioEjecutivoId,GesSubProductoId,Referencia,Descripcion,Codigo,GesUsuarioProductorEjecutivoId,GenEstadoOrdenTrabajoId,GesUsuarioId,GesUnidadNegocioId,GesEmpresaClienteContactoId)" +
                        "VALUES (@ProductoId,@EmpresaId,@ClienteId,@DirectorId,@EjecutivoId,@SubProductoId,@Referencia,@Descripcion,@Codigo,@ProductorEjecutivoId,@EstadoOrdenTrabajoId,@UsuarioId,@UnidadNegocioId,@ProfesionalClienteId)";
                    
                    // Fields come from the caller's model. The state is forced to Abierta (1), and
                    // the creator is always the session user rather than a model value.
                    var model2 = new {
                        ProductoId = model.ProductoId,
                        EmpresaId = model.EmpresaId,
                        ClienteId = model.ClienteId,
                        DirectorId = model.DirectorId,
                        EjecutivoId = model.EjecutivoId,
                        SubProductoId = model.SubProductoId,
                        Referencia = model.Referencia,
                        Descripcion = model.Descripcion,
                        Codigo = codigo,
                        ProductorEjecutivoId = model.ProductorEjecutivoId,
                        EstadoOrdenTrabajoId = OrdenTrabajoEstado.Abierta.GetHashCode(),
                        UsuarioId = _sesion.Id,
                        UnidadNegocioId = model.UnidadNegocioId,
                        ProfesionalClienteId = model.ProfesionalClienteId
                    };
                    // The returned id links the history row below to the new order, which is why
                    // this insert comes first.
                    long? ordenTrabajoID = ADB.Insert(sqlInsertOrdenTrabajo, model2, transaction);

                    //Log OT
                    var sqlInsertOrdenTrabajoLog = " INSERT INTO tra_ordenes_trabajo_estados_historicos (TraOrdenTrabajoId, Justificacion, GesUsuarioId, FechaHora, GenEstadoOrdenTrabajoId) " +
                        "VALUES (@OrdenTrabajoId, @Justificacion, @UsuarioId, NOW(),@EstadoOrdenTrabajoId)";


                    // The opening state entry has an empty justification and uses the same state
                    // value as the order itself.
                    var model4 = new { OrdenTrabajoId = ordenTrabajoID, Justificacion = string.Empty, UsuarioId = _sesion.Id, EstadoOrdenTrabajoId = OrdenTrabajoEstado.Abierta.GetHashCode() };
                    ADB.Insert(sqlInsertOrdenTrabajoLog, model4, transaction);


                    // Commit only after both inserts succeed, so an order never exists without its
                    // first history row.
                    ADB.Commit(transaction);

                    transaccion.Message = string.Format("Orden de trabajo creada correctamente - {0}", codigo);
                    transaccion.Result = codigo;
                    transaccion.State = TransactionState.Ok;
                }
                catch (Exception)
                {
                    // The rollback undoes the order insert if the log insert failed. Rethrowing
                    // hands the exception to the outer catch, which puts it in Message.
                    ADB.Rollback(transaction);
                    throw;
                }
            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }
            return transaccion;
        }

        /// <summary>
        /// With editar true, the query returns the ids needed to prefill an edit form. Otherwise it
        /// returns display names, state, creator and creation time. Director and executive are
        /// inner-joined, so an order lacking either yields no row. The executive producer and the
        /// client contact are left-joined and may come back null. Neither form filters on Estado.
        /// </summary>
        public Transaction Consultar<T>(long ordenTrabajoId, bool editar = false)
        {
            Transaction transaccion = new Transaction();
            try
            {
                string sqlQuery = editar ? "SELECT tra.Id AS OrdenTrabajoId,tra.Codigo AS Codigo,tra.Referencia AS Referencia,emp.NombreComercial AS Empresa,tra.GesEmpresaId AS EmpresaId,tra.GesClienteId AS ClienteId,cli.NombreComercial AS Cliente,pro.Nombre AS Producto,tra.GesUsuarioEjecutivoId AS EjecutivoId,tra.GesUsuarioDirectorId AS DirectorId,tra.GesUsuarioProductorEjecutivoId AS ProductorEjecutivoId,tra.Descripcion AS Descripcion,gecc.NombreCompleto AS ProfesionalCliente,tra.GesEmpresaClienteContactoId AS ProfesionalClienteId FROM tra_ordenes_trabajo tra INNER JOIN ges_empresas emp ON tra.GesEmpresaId = emp.Id INNER JOIN ges_clientes cli ON tra.GesClienteId = cli.Id INNER JOIN ges_clientes_productos pro ON tra.GesClienteProductoId = pro.Id INNER JOIN gen_estados_ordenes_trabajo est ON tra.GenEstadoOrdenTrabajoId = est.Id INNER JOIN ges_usuarios usDir ON tra.GesUsuarioDirectorId = usDir.Id INNER JOIN ges_personas perDir ON usDir.GesPersonaId = perDir.Id INNER JOIN ges_usuarios usEjec ON tra.GesUsuarioEjecutivoId = usEjec.Id INNER JOIN ges_personas perEjec ON usEjec.GesPersonaId = perEjec.Id LEFT JOIN ges_usuarios usProEjec ON tra.GesUsuarioProductorEjecutivoId = usProEjec.Id LEFT JOIN ges_personas perProEjec ON usProEjec.GesPersonaId = perProEjec.Id LEFT JOIN ges_empresas_clientes_contactos gecc ON gecc.Id = tra.GesEmpresaClienteContactoId WHERE  tra.Id = @OrdenTrabajoId"
                    : "SELECT tra.Id AS OrdenTrabajoId,tra.Codigo AS Codigo,est.Nombre AS Estado,emp.NombreComercial AS Empresa,tra.GesEmpresaId AS EmpresaId,cli.NombreComercial AS Cliente,  pro.Nombre AS Producto,perDir.NombreCompleto AS NombreDirector,perEjec.NombreCompleto AS NombreEjecutivo,perProEjec.NombreCompleto AS NombreProductorEjecutivo,tra.Referencia AS Referencia,tra.Descripcion AS Descripcion,tra.GenEstadoOrdenTrabajoId AS EstadoId,tra.FechaHoraCreacion AS FechaHoraCreacion,gpc.NombreCompleto AS NombreCreador,gecc.NombreCompleto AS ProfesionalCliente FROM tra_ordenes_trabajo tra INNER JOIN ges_empresas emp ON tra.GesEmpresaId = emp.Id INNER JOIN ges_clientes cli ON tra.GesClienteId = cli.Id INNER JOIN ges_clientes_productos pro ON tra.GesClienteProductoId = pro.Id INNER JOIN gen_estados_ordenes_trabajo est ON tra.GenEstadoOrdenTrabajoId = est.Id INNER JOIN ges_usuarios guc ON tra.GesUsuarioId = guc.Id INNER JOIN ges_personas gpc ON guc.GesPersonaId = gpc.Id INNER JOIN ges_usuarios usDir ON tra.GesUsuarioDirectorId = usDir.Id INNER JOIN ges_personas perDir ON usDir.GesPersonaId = perDir.Id INNER JOIN ges_usuarios usEjec ON tra.GesUsuarioEjecutivoId = usEjec.Id INNER JOIN ges_personas perEjec ON usEjec.GesPersonaId = perEjec.Id LEFT JOIN ges_usuarios usProEjec ON tra.GesUsuarioProductorEjecutivoId = usProEjec.Id LEFT JOIN ges_personas perProEjec ON usProEjec.GesPersonaId = perProEjec.Id LEFT JOIN ges_empresas_clientes_contactos gecc ON gecc.Id = tra.GesEmpresaClienteContactoId WHERE tra.Id = @OrdenTrabajoId";

                var model = new { OrdenTrabajoId = ordenTrabajoId };
                // ADB maps the single row onto T, so the aliases in the chosen query must match
                // what T expects.
                T orderTrabajo = ADB.Query<T>(sqlQuery, model);

                transaccion.Result = orderTrabajo;
                transaccion.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }

            return transaccion;
        }

        /// <summary>
        /// Looks up only the order's Codigo. LIMIT 1 guards the scalar read, although Id identifies
        /// one row.
        /// </summary>
        public Transaction ConsultarCodigo(long ordenTrabajoId)
        {
            Transaction transaccion = new Transaction();
            try
            {
                string sqlQuery = "SELECT tra.Codigo AS Codigo FROM tra_ordenes_trabajo tra WHERE tra.Id = @OrdenTrabajoId LIMIT 1";
                var model = new { OrdenTrabajoId = ordenTrabajoId };

                string codigo = ADB.Query<string>(sqlQuery, model);

                transaccion.Result = codigo;
                transaccion.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }

            return transaccion;
        }

        /// <summary>
        /// Updates the editable fields of an order and appends a full snapshot of them, with the
        /// session user and the caller's Observaciones, to tra_ordenes_trabajo_historicos, all in
        /// one transaction.
        /// </summary>
        public Transaction Editar(dynamic model)
        {
            Transaction transaccion = new Transaction();
            try
            {
                //Transaccion
                object transaction = ADB.GetTransaction();

                try
                {
                    //Editar Orden de trabajo
                    var sqlUpdate = "UPDATE tra_ordenes_trabajo SET Referencia = @Referencia,Descripcion = @Descripcion, GesUsuarioDirectorId = @DirectorId, GesUsuarioEjecutivoId = @EjecutivoId, GesUsuarioProductorEjecutivoId = @ProductorEjecutivoId,GesEmpresaClienteContactoId = @ProfesionalClienteId WHERE Id = @OrdenTrabajoId";

                    var model1 = new
                    {
                        OrdenTrabajoId = model.OrdenTrabajoId,
                        Referencia = model.Referencia,
                        Descripcion = model.Descripcion,
                        DirectorId = model.DirectorId,
                        EjecutivoId = model.EjecutivoId,
                        ProductorEjecutivoId = model.ProductorEjecutivoId,
                        ProfesionalClienteId = model.ProfesionalClienteId
                    };
                    ADB.Update(sqlUpdate, model1, transaction);

                    //Log OT
                    var sqlInsert = "INSERT INTO tra_ordenes_trabajo_historicos (TraOrdenTrabajoId,Referencia,Descripcion,GesUsuarioDirectorId,GesUsuarioEjecutivoId,GesUsuarioProductorEjecutivoId,GesUsuarioId,Observaciones,GesEmpresaClienteContactoId) " +
                        "VALUES (@OrdenTrabajoId,@Referencia,@Descripcion,@DirectorId,@EjecutivoId,@ProductorEjecutivoId,@UsuarioId,@Observaciones,@ProfesionalClienteId)";

                    var model2 = new
                    {
                        OrdenTrabajoId = model.OrdenTrabajoId,
                        Referencia = model.Referencia,
                        Descripcion = model.Descripcion,
                        DirectorId = model.DirectorId,
                        EjecutivoId = model.EjecutivoId,
                        ProductorEjecutivoId = model.ProductorEjecutivoId,
                        UsuarioId = _sesion.Id,
                        Observaciones = model.Observaciones,
                        ProfesionalClienteId = model.ProfesionalClienteId
                    };
                    ADB.Insert(sqlInsert, model2, transaction);

                    //Commit
                    ADB.Commit(transaction);
                    // The message is set only after the commit returns, so it never reports a
                    // change that was rolled back.
                    transaccion.Message = "Transacción finalizada correctamente.";
                    transaccion.State = TransactionState.Ok;
                }
                catch (Exception)
                {
                    // Rollback undoes the UPDATE if the history insert failed. The rethrow sends
                    // the error to the outer catch.
                    ADB.Rollback(transaction);
                    throw;
                }

            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }
            return transaccion;
        }

        /// <summary>
        /// Pages the edit history of one order, following the same count-then-page pattern as
        /// Listar. The count sets RecordsTotal, and the page query runs only when that count is
        /// above zero.
        /// </summary>
        public Transaction ListarHistorialCambios<T>(long ordenTrabajoId, RequestDT request)
        {
            Transaction transaccion = new Transaction();
            try
            {
                var sqlCount = "SELECT COUNT(*) ";
                // Director, executive and modifier are inner-joined, so history rows referring to
                // missing users are left out of both the count and the page. The executive
                // producer and the client contact are left-joined and may be null.
                var sqlFrom = "FROM tra_ordenes_trabajo_historicos toth INNER JOIN ges_usuarios gud ON toth.GesUsuarioDirectorId = gud.Id  INNER JOIN ges_personas gpd ON gud.GesPersonaId = gpd.Id INNER JOIN ges_usuarios gue ON toth.GesUsuarioEjecutivoId = gue.Id INNER JOIN ges_personas gpe ON gue.GesPersonaId = gpe.Id LEFT JOIN ges_usuarios gupe ON toth.GesUsuarioProductorEjecutivoId = gupe.Id LEFT JOIN ges_personas gppe ON gupe.GesPersonaId = gppe.Id INNER JOIN ges_usuarios gum ON toth.GesUsuarioId = gum.Id INNER JOIN ges_personas gpm ON gum.GesPersonaId = gpm.Id LEFT JOIN ges_empresas_clientes_contactos gecc ON gecc.Id = toth.GesEmpresaClienteContactoId ";
                var sqlWhere = "WHERE toth.TraOrdenTrabajoId = @OrdenTrabajoId ";

                var sqlQuery = sqlCount + " " + sqlFrom + " " + sqlWhere;
                var model = new { OrdenTrabajoId = ordenTrabajoId };

                int totalRecords = ADB.Query<int>(sqlQuery, model);
                List<T> records = new List<T>();

                if (totalRecords > 0)
                {
                    var sqlSelect = "SELECT toth.Id AS Id,toth.Referencia AS Referencia,toth.Descripcion AS Descripcion,gpd.NombreCompleto AS NombreDirector,gpe.NombreCompleto AS NombreEjecutivo,gppe.NombreCompleto AS NombreProductorEjecutivo,toth.Observaciones AS Observaciones,gpm.NombreCompleto AS NombreModificador,toth.FechaHora AS FechaHoraModificacion,gecc.NombreCompleto AS ProfesionalCliente ";
                    var sqlRequest = request.SqlLimit;
                    // Maps each name-column alias in the client's ORDER BY to its joined column.
                    // For example, "ORDER BY ProfesionalCliente DESC" becomes "ORDER BY
                    // gecc.NombreCompleto DESC". None of the four alias names contains another, so
                    // the order of the Replace calls does not matter.
                    var sqlOrder = request.SqlOrder.Replace("NombreDirector", "gpd.NombreCompleto").Replace("NombreEjecutivo", "gpe.NombreCompleto").Replace("NombreProductorEjecutivo", "gppe.NombreCompleto").Replace("ProfesionalCliente", "gecc.NombreCompleto");
                    var sqlQueryRequest = sqlSelect + " " + sqlFrom + " " + sqlWhere + " " + sqlOrder + " " + sqlRequest;
                    records = ADB.QueryList<T>(sqlQueryRequest, model);
                }

                transaccion.Result = records;
                transaccion.RecordsTotal = totalRecords;
                transaccion.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }
            return transaccion;
        }

        /// <summary>
        /// Moves an order to the state in model.EstadoId, after validating the request, and logs
        /// the change with its reason and justification in one transaction.
        /// </summary>
        public Transaction CambiarEstado(dynamic model)
        {
            Transaction transaccion = new Transaction();
            try
            {
                // Holds the order's current state id, which the checks below compare with the
                // requested one.
                long ordenTrabajoId = ConsultarEstadoId(model.OrdenTrabajoId);

                // Closing (2) is checked in this order: already closed, then unfinished tasks,
                // then budgets not closed. The first check that fails returns its message without
                // State Ok and without opening a transaction.
                if (model.EstadoId == OrdenTrabajoEstado.Cerrada.GetHashCode())
                {
                    if (ordenTrabajoId == model.EstadoId)
                    {
                        transaccion.Message = "Esta Orden de trabajo ya se encuentra cerrada.";
                        return transaccion;
                    }

                    // TareaBl reports true when any task of the order is still unanswered or
                    // answered, and that blocks the close.
                    if (TareaBl.ValidarTareasSinFinalizarOCancelarPorOrdenTrabajo(model.OrdenTrabajoId))
                    {
                        transaccion.Message = "Esta Orden de trabajo tiene Tareas con estado 'Sin Responder' o 'Contestadas', recuerde que todas las tareas deben estar 'Finalizadas' o 'Canceladas' para poder continuar.";
                        return transaccion;
                    }

                    // PresupuestoBl reports true when the order has a budget that is not closed,
                    // which also blocks the close.
                    if (BL.Produccion.PresupuestoBl.ValidarPresupuestoSinCerrarPorOrdenTrabajo(model.OrdenTrabajoId))
                    {
                        transaccion.Message = "Esta Orden de trabajo tiene Presupuestos sin cerrar, recuerde que todas los presupuesto deben estar 'Cerrado' para poder continuar.";
                        return transaccion;
                    }


                }
                else if (ordenTrabajoId == model.EstadoId)
                {
                    transaccion.Message = "Esta Orden de trabajo ya se encuentra abierta.";
                    return transaccion;
                }

                //Transaccion
                object transaction = ADB.GetTransaction();

                try
                {
                    //Data
                    var sqlUpdate = "UPDATE tra_ordenes_trabajo SET GenEstadoOrdenTrabajoId = @EstadoId WHERE Id = @OrdenTrabajoId  AND Estado = 1";

                    var model1 = new
                    {
                        OrdenTrabajoId = model.OrdenTrabajoId,
                        EstadoId = model.EstadoId,
                    };
                    ADB.Update(sqlUpdate, model1, transaction);

                    //Log OT
                    var sqlInsert = " INSERT INTO tra_ordenes_trabajo_estados_historicos (TraOrdenTrabajoId, GenEstadoOrdenTrabajoId, GenOrdenTrabajoRazonId, Justificacion, GesUsuarioId) " +
                        "VALUES (@OrdenTrabajoId,@EstadoId,@RazonId,@Justificacion,@UsuarioId)";

                    // RazonId and Justificacion are taken from the caller's model as they are, and
                    // the user comes from the session.
                    var model2 = new { OrdenTrabajoId = model.OrdenTrabajoId, EstadoId = model.EstadoId, RazonId = model.RazonId, Justificacion = model.Justificacion, UsuarioId = _sesion.Id };
                    ADB.Insert(sqlInsert, model2, transaction);

                    // The commit follows both writes, so the state and its history row are saved
                    // together or not at all.
                    ADB.Commit(transaction);
                    transaccion.Message = "Transacción finalizada correctamente,";
                    transaccion.State = TransactionState.Ok;
                }
                catch (Exception)
                {
                    ADB.Rollback(transaction);
                    throw;
                }
            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }
            return transaccion;
        }

        /// <summary>
        /// Lists every order for one client product and company as Value/Text pairs, sorted by Id
        /// descending. It uses a raw MySqlConnection and AutoMapperList instead of ADB, and does
        /// not filter by Estado or state.
        /// </summary>
        public Transaction ListarOpcionesPorProducto<T>(long productoId, long empresaId)
        {
            Transaction transaccion = new Transaction();
            // Starting from an unopened instance gives the finally block a non-null connection to
            // close, even if AbrirConexion throws.
            MySqlConnection connection = new MySqlConnection();
            try
            {
                connection = AccesoBaseDatos.AbrirConexion();


                var sqlQuery = "SELECT Id AS Value, Codigo AS Text FROM tra_ordenes_trabajo WHERE GesClienteProductoId = @ProductoId AND GesEmpresaId = @EmpresaId ORDER BY Id DESC, Codigo DESC ";
                List<T> ordenTrabajo = new List<T>();
                

                using (MySqlCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sqlQuery;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@ProductoId", productoId);
                    cmd.Parameters.AddWithValue("@EmpresaId", empresaId);


                    // AutoMapperList maps the reader's columns onto T while the reader is still
                    // open inside this using block.
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        ordenTrabajo = reader.AutoMapperList<T>();
                    }
                    
                           
                }
                

                transaccion.Result = ordenTrabajo;
                transaccion.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }
            finally
            {
                // Runs on success and on failure, so the connection opened above is released
                // either way.
                AccesoBaseDatos.CerrarConexion(connection);
            }

            return transaccion;
        }

        /// <summary>
        /// Options for one client and company, leaving out transferred orders (Trasladada, 3) and
        /// rows whose Estado is not 1. Text has the form "Codigo - Referencia", sorted by
        /// reference.
        /// </summary>
        public Transaction ListaOpcionesPorClienteYEmpresa<T>(long clienteId, long empresaId)
        {
            Transaction transaccion = new Transaction();
            try
            {
                var sqlQuery = "SELECT Id AS Value, CONCAT(Codigo, ' - ', Referencia) AS Text FROM tra_ordenes_trabajo WHERE GesClienteId = @ClienteId AND GesEmpresaId = @EmpresaId AND GenEstadoOrdenTrabajoId != @EstadoOrdenTrabajoId AND Estado = 1 ORDER BY Referencia ASC";
                var model = new { ClienteId = clienteId, EmpresaId = empresaId, EstadoOrdenTrabajoId = OrdenTrabajoEstado.Trasladada.GetHashCode() };
                List<T> ordenTrabajo = ADB.QueryList<T>(sqlQuery, model);

                transaccion.Result = ordenTrabajo;
                transaccion.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }
            return transaccion;
        }

        /// <summary>
        /// Options for one company, client and exact state id, sorted by code. This query has no
        /// Estado filter.
        /// </summary>
        public Transaction ListarOpcionesPorEmpresaClienteEstado<T>(long empresaId, long clienteId, long estadoId)
        {
            Transaction transaccion = new Transaction();
            try
            {
                var sqlQuery = "SELECT Id AS Value,CONCAT(Codigo, ' - ', Referencia) AS Text FROM tra_ordenes_trabajo WHERE GesEmpresaId = @EmpresaId AND GesClienteId = @ClienteId AND GenEstadoOrdenTrabajoId = @EstadoId ORDER BY Codigo";
                var model = new { EmpresaId = empresaId, ClienteId = clienteId, EstadoId = estadoId };
                List<T> ordenesTrabajo = ADB.QueryList<T>(sqlQuery, model);

                transaccion.Result = ordenesTrabajo;
                transaccion.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }
            return transaccion;
        }

        /// <summary>
        /// Transfers an open order to another client and product. It copies the order into a new
        /// open order with a freshly generated code, records the link between old and new, moves
        /// the old order's active tasks and budgets to the new one, and marks the old order
        /// Trasladada, all in one transaction.
        /// </summary>
        public Transaction Trasladar(dynamic model)
        {
            Transaction transaccion = new Transaction();
            try
            {
                // Holds the order's current state id, which decides whether the transfer may
                // start.
                long ordenTrabajoId = ConsultarEstadoId(model.OrdenTrabajoId);

                // Only an order in Abierta (1) can be transferred. Any other state returns before
                // any write.
                if (OrdenTrabajoEstado.Abierta.GetHashCode() != ordenTrabajoId)
                {
                    transaccion.Message = "La Orden de trabajo no se encuentra abierta.";
                    return transaccion;
                }

                // PresupuestoBl returns true when a budget on this order is or was approved by the
                // client, and that blocks the transfer.
                if (BL.Produccion.PresupuestoBl.ValidarPresupuestoATrasladar(model.OrdenTrabajoId))
                {
                    transaccion.Message = "Recuerda que los Presupuestos asociados a esta Orden de trabajo no pueden estar o haber sido aprobados por el cliente.";
                    return transaccion;
                }

                // The company is read from the stored order, so the new code combines the original
                // company with the target client.
                long empresaId = ConsultarEmpresaId(model.OrdenTrabajoId);
                string codigo = GenerarCodigo(empresaId, model.ClienteId);

                object transaction = ADB.GetTransaction();

                try
                {
                    //Data
                    var sqlInsertOrdenTrabajo = "INSERT INTO tra_ordenes_trabajo (GesClienteProductoId,GesEmpresaId,GesClienteId,GesUsuarioDirectorId,GesUsuarioEjecutivoId,GesSubProductoId,Referencia,Descripcion,Codigo,GesUsuarioProductorEjecutivoId,GenEstadoOrdenTrabajoId,GesUsuarioId,GesUnidadNegocioId) " +
                        "SELECT @ProductoId,GesEmpresaId,@ClienteId,GesUsuarioDirectorId,GesUsuarioEjecutivoId,GesSubProductoId,Referencia,Descripcion,@Codigo,GesUsuarioProductorEjecutivoId,@EstadoOrdenTrabajoId,@UsuarioId,GesUnidadNegocioId " +
                        "FROM tra_ordenes_trabajo WHERE Id = @OrdenTrabajoId";

                    var model1 = new
                    {
                        OrdenTrabajoId = model.OrdenTrabajoId,
                        ClienteId = model.ClienteId,
                        ProductoId = model.ProductoId,
                        EstadoOrdenTrabajoId = OrdenTrabajoEstado.Abierta.GetHashCode(),
                        UsuarioId = _sesion.Id,
                        Codigo = codigo
                    };
                    // The new id is needed by the traslados row and by both repointing updates
                    // below, so this insert must run first.
                    long? ordenTrabajoNuevaId = ADB.Insert(sqlInsertOrdenTrabajo, model1, transaction);

                    //Log Traslados
                    var sqlInsertOrdenTrabajoTraslados = "INSERT INTO tra_ordenes_trabajo_traslados (TraOrdenTrabajoTrasladadaId,TraOrdenTrabajoNuevaId,GesUsuarioId,Observaciones) " +
                            "VALUES (@OrdenTrabajoTrasladadaId,@OrdenTrabajoNuevaId,@UsuarioId,@Observaciones)";

                    var model2 = new {
                        OrdenTrabajoTrasladadaId = model.OrdenTrabajoId,
                        OrdenTrabajoNuevaId = ordenTrabajoNuevaId,
                        UsuarioId = _sesion.Id,
                        Observaciones = model.Observaciones
                    };
                    ADB.Insert(sqlInsertOrdenTrabajoTraslados, model2, transaction);

                    //Actualizar Tareas
                    var sqlUpdateTareas = "UPDATE tra_tareas SET TraOrdenTrabajoId = @OrdenTrabajoId WHERE TraOrdenTrabajoId = @OrdenTrabajoTrasladaId AND Estado = 1";
                    var model3 = new { OrdenTrabajoTrasladaId = model.OrdenTrabajoId, OrdenTrabajoId = ordenTrabajoNuevaId };
                    ADB.Update(sqlUpdateTareas, model3, transaction);

                    //Actualizar Presupuestos
                    var sqlUpdatePresupuesto = "UPDATE pro_presupuestos SET TraOrdenTrabajoId = @OrdenTrabajoId WHERE TraOrdenTrabajoId = @OrdenTrabajoTrasladaId AND Estado = 1";
                    var model4 = new { OrdenTrabajoTrasladaId = model.OrdenTrabajoId, OrdenTrabajoId = ordenTrabajoNuevaId };
                    ADB.Update(sqlUpdatePresupuesto, model4, transaction);

                    //Cambiar Estado
                    var sqlEstado = "UPDATE tra_ordenes_trabajo SET GenEstadoOrdenTrabajoId = @EstadoOrdenTrabajoId WHERE Id = @OrdenTrabajoId AND Estado = 1";
                    var model5 = new { OrdenTrabajoId = model.OrdenTrabajoId, EstadoOrdenTrabajoId = OrdenTrabajoEstado.Trasladada.GetHashCode() };
                    ADB.Update(sqlEstado, model5, transaction);

                    ADB.Commit(transaction);

                    // The new code is reported only in Message. Result is not set on this path.
                    transaccion.Message = string.Format("Orden de trabajo trasladada - Nueva Orden de Trabajo: {0}.", codigo);
                    transaccion.State = TransactionState.Ok;
                }
                catch (Exception)
                {
                    // Rollback undoes every insert and update above if any step failed, and the
                    // rethrow sends the error to the outer catch.
                    ADB.Rollback(transaction);
                    throw;
                }
            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }

            return transaccion;
        }

        /// <summary>
        /// Returns the order's GesEmpresaId in Result, read through ADB. The connection opened here
        /// is closed in finally whether or not the query succeeds.
        /// </summary>
        public Transaction ConsultarAsistenteEmpresaId(long id)
        {
            Transaction transaccion = new Transaction();
            MySqlConnection connection = new MySqlConnection();
            try
            {
                connection = AccesoBaseDatos.AbrirConexion();

                string sqlQuery = "SELECT GesEmpresaId FROM tra_ordenes_trabajo WHERE Id = @OtID";
                var model = new { OtID = id };
                long empresaId = ADB.Query<long>(sqlQuery, model);

                transaccion.Result = empresaId;
                transaccion.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(connection);
            }

            return transaccion;
        }

        #region Métodos Estáticos

        /// <summary>
        /// Builds a code in the form identifier + sequence + "-" + year. The sequence starts one
        /// past the number of orders created this year for the company and client. For example,
        /// with identifier "AB" and 4 such orders, the first candidate is "AB5-" followed by the
        /// year; if that is taken, "AB6-" is tried next, and so on.
        /// </summary>
        public static string GenerarCodigo(long empresaId, long clienteId)
        {
            string codigo = "";
            try
            {
                // The count includes orders of any Estado, so it can differ from what ExisteCodigo
                // checks. The loop below covers that gap.
                int? cantidad = TotalOrdenesTrabajoPorEmpresaYCliente(empresaId, clienteId);
                string codigoEmpresa = ConsultarIdentificadorEmpresaCliente(empresaId, clienteId);
                // The year in the code comes from GeneralBl, while the count uses the database's
                // own YEAR(NOW()).
                int anioActual = GeneralBl.ConsultarAnioActual();

                // The loop stops at the first candidate that no row with Estado = 1 already uses.
                do
                {
                    cantidad = cantidad + 1;
                    codigo = string.Format("{0}{1}-{2}", codigoEmpresa, cantidad, anioActual);
                } while (ExisteCodigo(codigo));
            }
            catch (Exception)
            {
                // Like the other static helpers, this catch rethrows unchanged, so errors reach
                // the calling method's catch and end up in its Transaction.Message.
                throw;
            }

            return codigo;
        }

        /// <summary>
        /// A code counts as taken only if a row with Estado = 1 has it. Inactive rows do not block
        /// reuse.
        /// </summary>
        public static bool ExisteCodigo(string codigo)
        {
            bool existe = false;
            try
            {
                var sqlQuery = "SELECT COUNT(*) FROM tra_ordenes_trabajo WHERE Codigo = @Codigo AND Estado = 1";
                var model = new { Codigo = codigo };
                existe = ADB.Query<int>(sqlQuery, model) > 0;
            }
            catch (Exception)
            {
                throw;
            }
            return existe;
        }

        /// <summary>
        /// Returns the order's GenEstadoOrdenTrabajoId for the checks in CambiarEstado and
        /// Trasladar.
        /// </summary>
        public static long ConsultarEstadoId(long ordenTrabajoId)
        {
            long estadoId = 0;
            try
            {
                string sqlQuery = "SELECT GenEstadoOrdenTrabajoId FROM tra_ordenes_trabajo WHERE Id = @OrdenTrabajoId";
                var model = new { OrdenTrabajoId = ordenTrabajoId };
                estadoId = ADB.Query<long>(sqlQuery, model);
            }
            catch (Exception)
            {
                throw;
            }
            return estadoId;
        }

        /// <summary>
        /// Returns the order's GesEmpresaId, which Trasladar uses to generate the new code.
        /// </summary>
        public static long ConsultarEmpresaId(long ordenTrabajoId)
        {
            long empresaId = 0;
            try
            {
                string sqlQuery = "SELECT GesEmpresaId FROM tra_ordenes_trabajo WHERE Id = @OrdenTrabajoId";
                var model = new { OrdenTrabajoId = ordenTrabajoId };
                empresaId = ADB.Query<long>(sqlQuery, model);
            }
            catch (Exception)
            {
                throw;
            }
            return empresaId;
        }

        /// <summary>
        /// Counts the orders created in the current calendar year for the company and client pair,
        /// whatever their Estado. MySQL compares the '%Y' string with YEAR(NOW()) numerically.
        /// </summary>
        public static int? TotalOrdenesTrabajoPorEmpresaYCliente(long empresaId, long clienteId)
        {
            int? ordenTrabajoId = null;
            try
            {
                var sqlQuery = "SELECT COUNT(*) FROM tra_ordenes_trabajo WHERE DATE_FORMAT(FechaHoraCreacion, '%Y') = YEAR(NOW()) AND GesClienteId = @ClienteId AND GesEmpresaId = @EmpresaId ";
                var model = new { ClienteId = clienteId, EmpresaId = empresaId };
                ordenTrabajoId = ADB.Query<int?>(sqlQuery, model);
            }
            catch (Exception)
            {
                throw;
            }
            return ordenTrabajoId;

        }

        /// <summary>
        /// Reads the identificador that prefixes the codes for this company and client pair.
        /// </summary>
        public static string ConsultarIdentificadorEmpresaCliente(long EmpresaId, long ClienteId)
        {

            MySqlConnection connection = new MySqlConnection();
            try
            {
                connection = AccesoBaseDatos.AbrirConexion();

                string sqlQuery = "select identificador from ges_empresas_clientes where  GesClienteId =@ClienteId AND GesEmpresaId =@EmpresaId ";

                using (MySqlCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sqlQuery;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@ClienteId", ClienteId);
                    cmd.Parameters.AddWithValue("@EmpresaId", EmpresaId);

                    // ExecuteScalar returns null when no ges_empresas_clientes row matches, and
                    // calling ToString on it throws. GenerarCodigo therefore fails for a pair with
                    // no identifier.
                    string Id = cmd.ExecuteScalar().ToString();

                    return Id;
                }


            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Runs even after the return inside the using block, so the connection is closed
                // on every path.
                AccesoBaseDatos.CerrarConexion(connection);
            }

        }

        #endregion

        /// <summary>
        /// Writes estado into the order's Bloqueo column outside any ADB transaction. A null estado
        /// stores NULL.
        /// </summary>
        public Transaction Bloquear(long ordentrabajoId, long? estado)
        {
            Transaction transaccion = new Transaction();
            try
            {
                string sql = "UPDATE tra_ordenes_trabajo SET Bloqueo = @Bloqueo WHERE Id = @OrdenTrabajoId";
                var model = new { OrdenTrabajoId = ordentrabajoId, Bloqueo = estado };

                int resultado = ADB.Update(sql, model);

                transaccion.State = TransactionState.Ok;
                transaccion.Message = "Transacción realizada correctamente";
            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }
            return transaccion;
        }

        /// <summary>
        /// Returns the ParImpuestoId values for one budget item, taking only rows with Estado = 1
        /// and Tipo = 1.
        /// </summary>
        public static List<long> Listar(long itemId)
        {
            List<long> impuestoId;
            try
            {
                var sqlQuery = "SELECT ParImpuestoId FROM pro_presupuestos_items_impuestos WHERE Estado = 1 AND Tipo = 1 AND ProPresupuestoItemId = @ItemId";
                var model = new { ItemId = itemId };
                impuestoId = ADB.QueryList<long>(sqlQuery, model);

            }
            catch (Exception)
            {
                throw;
            }
            return impuestoId;

        }

        /// <summary>
        /// Returns the ids of the active budgets (Estado = 1) linked to one work order. Listar
        /// calls this once per row to fill PresupuestoID, and an order with no budgets gets an
        /// empty list.
        /// </summary>
        public static List<long> ListarPpto(long itemId)
        {
            List<long> impuestoId;
            try
            {
                var sqlQuery = "SELECT Id FROM pro_presupuestos WHERE Estado = 1 AND TraOrdenTrabajoId = @ItemId";
                var model = new { ItemId = itemId };
                impuestoId = ADB.QueryList<long>(sqlQuery, model);

            }
            catch (Exception)
            {
                throw;
            }
            return impuestoId;

        }

        /// <summary>
        /// Lists the business units of one company that the session user is linked to. The unit,
        /// the company and the user link must each have Estado = 1. DISTINCT removes duplicate
        /// units, and the results are sorted by name.
        /// </summary>
        public Transaction ListaOpcionesPorUnidadNegocioYEmpresa<T>(long empresaId)
        {
            Transaction transaccion = new Transaction();
            try
            {
                var sqlQuery = "SELECT DISTINCT(gun.Id) AS Value, gun.Nombre AS Text " +
                                "FROM ges_usuarios_unidades_negocio guun " +
                                "INNER JOIN ges_unidades_negocio gun ON guun.GesUnidadNegocioId = gun.Id " +
                                " AND gun.Estado = 1 " +
                                " INNER JOIN ges_empresas gem ON gem.Id = gun.GesEmpresaId " +
                                " AND gem.Id = @EmpresaId " +
                                " AND gem.Estado = 1 " +
                                " WHERE guun.GesUsuarioId = @UsuarioId " +
                                " AND guun.Estado = 1 " +
                                " ORDER BY gun.Nombre";

                var model = new
                {
                    EmpresaId = empresaId,
                    UsuarioId = _sesion.Id
                };

                List<T> result = ADB.QueryList<T>(sqlQuery, model);
                transaccion.Result = result;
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
