/*
 * Runs the approval workflow for a budget's advance payment (anticipo). Crear looks up the
 * approval hierarchy for the budget, marks the advance as in approval, and copies the hierarchy's
 * active groups and users into approval rows, all in one database transaction. Listar and
 * ListarUsuariosSiguientesPendientesPorAprobar show pending answers from the group whose turn it
 * is. Responder records one user's answer and, on a rejection or when no later group is pending,
 * sets the final status of the advance and the approval. Every instance method reads the user id
 * from the session given to the constructor or takes ids as arguments, and returns a Transaction
 * whose Message holds the exception text instead of throwing.
 */
using BL.Gestion;
using DAL;
using PPE.Utils;
using System;
using System.Collections.Generic;
using static BL.Gestion.JerarquiaAprobacionBl;

namespace BL.Produccion
{
    /// <summary>
    /// Each call builds its own SQL and works on its own database transaction, so one instance can
    /// be reused for several calls as long as it carries the same session.
    /// </summary>
    public class AprobacionAnticipoBl
    {
        /// <summary>
        /// Session of the calling user. Only its Id member is read, in Crear, Listar and Responder.
        /// It is dynamic, so a session without Id, or a null session, fails at runtime inside the
        /// try block and ends up as the returned Message.
        /// </summary>
        private dynamic _sesion;

        public AprobacionAnticipoBl(dynamic sesion = null)
        {
            _sesion = sesion;
        }

        /// <summary>
        /// The dynamic model must expose PresupuestoId and AnticipoId. On success Result holds the
        /// new pro_aprobaciones id and State is Ok. On an early validation exit only Message is
        /// set.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            var transaction = new Transaction();

            try
            {

                //----------------------------
                // ---jerarquía de aprobación
                //----------------------------
                var versionPresupuestoId = PresupuestoBl.ConsultarVersionPresupuestoId(model.PresupuestoId);

                // These budget lookups run outside the database transaction. They only read data
                // and are needed to pick the hierarchy before anything is written.
                var empresaId = PresupuestoBl.ConsultarEmpresaId(model.PresupuestoId);

                var clienteId = PresupuestoBl.ConsultarClienteId(model.PresupuestoId);

                var centroCostoId = PresupuestoBl.ConsultarCentroCostoId(model.PresupuestoId);

                // The hierarchy is chosen by the budget's company, client and cost center together
                // with the Anticipos type. A budget with no matching hierarchy stops at the next
                // check.
                long? jerarquiaAprobacionId = JerarquiaAprobacionBl.ConsultarJerarquiaAprobacionId(empresaId, clienteId, centroCostoId, JerarquiaAprobacionTipo.Anticipos);

                // The three checks return before the transaction is opened, so a missing
                // hierarchy, missing groups or missing users leave the advance state and the
                // approval tables untouched.
                if (jerarquiaAprobacionId == null)
                {
                    transaction.Message = "No se ha parametrizado la jerarquía de aprobación, comuníquese en el administrador.";
                    return transaction;
                }

                if(!JerarquiaAprobacionBl.ExistenGruposPorJerarquiaAprobacionId(jerarquiaAprobacionId.Value))
                {
                    transaction.Message = "No se ha parametrizado los grupos de la jerarquía de aprobación para esta rentabilidad, comuníquese en el administrador.";
                    return transaction;
                }

                if (!JerarquiaAprobacionBl.ExistenGruposUsuariosPorJerarquiaAprobacionId(jerarquiaAprobacionId.Value))
                {
                    transaction.Message = "No se ha parametrizado los usuarios de la jerarquía de aprobación para esta rentabilidad, comuníquese en el administrador.";
                    return transaction;
                }

                // Everything from here to the commit shares tr: the advance state change and the
                // three inserts. If one step fails, all of them are rolled back together and no
                // half-built approval is left.
                var tr = ADB.GetTransaction();
                try
                {
                    //-------------
                    //---Cambiar estado del anticipo a en aprobacion
                    //-------------
                    var cambiarEstado = AnticipoBl.CambiarEstadoAnticipo(model.AnticipoId, PresupuestoItemAnticipoBl.TipoEstadoAnticipo.EnAprobacion, _sesion, tr);

                    //-----------------------
                    //---Registrar aprobacion
                    //-----------------------

                    string sql = @"INSERT INTO pro_aprobaciones (ProPresupuestoId,ProPresupuestoVersionId,GesJerarquiaAprobacionId,GenJerarquiaAprobacionTipoId,GenAprobacionStatusId,ProAnticipoId,GesUsuarioId) VALUES (@PresupuestoId,@PresupuestoVersionId,@JerarquiaAprobacionId,@JerarquiaAprobacionTipoId,@AprobacionStatusId,@ProAnticipoId,@UsuarioId )";

                    // Creates the approval header as Pendiente, recording the budget version found
                    // above and the session user as sender. The enum GetHashCode values serve as
                    // the numeric ids stored in the columns. The returned id links the group and
                    // user rows below.
                    var aprobacionId = ADB.Insert(sql, new
                    {
                        PresupuestoId = model.PresupuestoId,
                        PresupuestoVersionId = versionPresupuestoId,
                        JerarquiaAprobacionId = jerarquiaAprobacionId,
                        JerarquiaAprobacionTipoId = JerarquiaAprobacionTipo.Anticipos.GetHashCode(),
                        AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode(),
                        ProAnticipoId = model.AnticipoId,
                        UsuarioId = _sesion.Id
                    }, tr);

                    //--------------------------
                    //---Insertar grupos
                    //--------------------------
                    sql = @"INSERT INTO 
                                pro_aprobaciones_grupos (ProAprobacionId,GesJerarquiaAprobacionGrupoId,Nombre,Orden,GenAprobacionStatusId) 
                            SELECT 
                                @AprobacionId,Id,Nombre,Orden,@AprobacionStatusId 
                            FROM
                                ges_jerarquias_aprobaciones_grupos
                            WHERE
                                GesJerarquiaAprobacionId = @JerarquiaAprobacionId AND Estado = 1";

                    // INSERT ... SELECT copies every active group (Estado = 1) of the hierarchy
                    // into this approval, each starting as Pendiente. Nombre and Orden are copied,
                    // so later edits to the hierarchy do not change an approval that is already
                    // running.
                    long? aprobacionGrupoId = ADB.Insert(sql, new
                    {
                        AprobacionId = aprobacionId,
                        JerarquiaAprobacionId = jerarquiaAprobacionId,
                        AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode(),

                    }, tr);

                    //--------------------------
                    //---Insertar usuarios de grupos
                    //--------------------------
                    sql = @"INSERT INTO 
                      pro_aprobaciones_grupos_usuarios (ProAprobacionId,ProAprobacionGrupoId,GesUsuarioId,GenAprobacionStatusId)
                    SELECT
                        @AprobacionId,ppag.Id,gjagu.GesUsuarioId,@AprobacionStatusId
                    FROM
                        ges_jerarquias_aprobaciones_grupos_usuarios gjagu
                        INNER JOIN pro_aprobaciones_grupos ppag ON ppag.GesJerarquiaAprobacionGrupoId = gjagu.GesJerarquiaAprobacionGrupoId AND ppag.ProAprobacionId = @AprobacionId
                    WHERE
                        gjagu.GesJerarquiaAprobacionId = @JerarquiaAprobacionId
                    AND gjagu.Estado = 1";
                    // Must run after the group insert. The join finds the group copies just
                    // created for this approval, by their hierarchy group id, so each active
                    // hierarchy user gets a Pendiente row pointing at this approval's copy of
                    // their group. A user in a group that was inactive or not copied gets no row.
                    ADB.Insert(sql, new
                    {
                        AprobacionId = aprobacionId,
                        JerarquiaAprobacionId = jerarquiaAprobacionId,
                        AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode(),
                    }, tr);

                    // The result is filled in only after the commit succeeds. A failed commit
                    // falls into the catch below and Result stays unset.
                    ADB.Commit(tr);


                    transaction.Result = aprobacionId;
                    transaction.Message = "Transacción finalizada correctamente";
                    transaction.State = TransactionState.Ok;
                }
                catch (Exception){
                    // Rolls back the partial writes and rethrows. The outer catch then turns the
                    // exception into the returned Message, so the caller never sees an exception.
                    ADB.Rollback(tr);
                    throw;
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }


        /// <summary>
        /// One FROM/WHERE body feeds both a COUNT query and a paged SELECT, so RecordsTotal and the
        /// page rows are filtered the same way. Rows show only approvals in which the session user
        /// has an active, still-pending row in the group whose turn it is.
        /// </summary>
        public Transaction Listar<T>(RequestDT request, long? estado)
        {
            var transaction = new Transaction();

            try
            {
                var sqlSelect = @"SELECT COUNT(1)";

                // The derived table keeps one pending active group per approval, so only the users
                // of the group whose turn it is see the request, while their answer is pending.
                var sqlFilterTotal = @"FROM pro_aprobaciones ppa  
                    INNER JOIN " + AprobacionBl.GrupoPendienteEnTurno + @" ppag ON ppag.ProAprobacionId = ppa.Id
                    INNER JOIN pro_aprobaciones_grupos_usuarios ppagu ON ppagu.ProAprobacionGrupoId = ppag.Id AND ppagu.GesUsuarioId = @UsuarioId AND ppagu.GenAprobacionStatusId = @AprobacionStatusId AND ppagu.Estado = 1
                    INNER JOIN gen_aprobaciones_status gas ON gas.Id = ppa.GenAprobacionStatusId
                    INNER JOIN pro_presupuestos pp ON  ppa.ProPresupuestoId = pp.Id
                    INNER JOIN pro_presupuestos_versiones ppv ON ppa.ProPresupuestoVersionId = ppv.Id
                    INNER JOIN ges_empresas ge ON ge.Id = pp.GesEmpresaId
                    INNER JOIN ges_clientes gc ON gc.Id = pp.GesClienteId               
                    INNER JOIN tra_ordenes_trabajo tot ON tot.Id = pp.TraOrdenTrabajoId
                    INNER JOIN ges_clientes_productos gcp ON gcp.Id = tot.GesClienteProductoId
                    INNER JOIN ges_usuarios gu ON gu.Id = ppa.GesUsuarioId
                    INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId
                    INNER JOIN pro_presupuestos_anticipos ppant ON pp.Id = ppant.ProPresupuestoId AND ppant.Id = ppa.ProAnticipoId
                    INNER JOIN gen_anticipos_formas_pagos gafp ON gafp.Id = ppant.GenAnticipoFormaPagoId ";


                // Only approvals of the Anticipos type are listed. The search and status clauses
                // below are appended to this WHERE with AND.
                string sqlFilter = @"WHERE ppa.GenJerarquiaAprobacionTipoId = @JerarquiaAprobacionTipoId   ";

                var param = request.search.value;

                // The search clause is added whenever the search value is not null. An empty
                // string still adds it: the pattern "%%" then matches any non-null value and
                // filters nothing out.
                if (param != null)
                {
                    sqlFilter += @" AND (ppa.ProPresupuestoId LIKE @Search OR ge.NombreComercial LIKE @Search OR gc.NombreComercial LIKE @Search OR tot.Codigo LIKE @Search OR gp.NombreCompleto LIKE @Search OR ppant.Id  LIKE @Search) ";

                }

                // estado filters on the approval's overall status (gas joins
                // ppa.GenAprobacionStatusId), not on the user's own answer, which is always
                // Pendiente here.
                if (estado.HasValue) sqlFilter += " AND gas.Id  = @Estado  ";

                // One parameter object serves both queries. Search and Estado are passed even when
                // their clauses were not added, and such unused parameters are not referenced by
                // the SQL. AprobacionStatusId is the Pendiente id required on the user's group
                // row.
                var sqlParams = new
                {
                    Search = "%" + param + "%",
                    JerarquiaAprobacionTipoId = JerarquiaAprobacionTipo.Anticipos.GetHashCode(),
                    AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode(),
                    UsuarioId = _sesion.Id,                   
                    Estado = estado
                };

                
                // The total counts all matching rows before paging. It is returned as
                // RecordsTotal, so the grid can page through the filtered set.
                var sqlTotal = sqlSelect + " " + sqlFilterTotal + " " + sqlFilter;
                var total = ADB.Query<int>(sqlTotal, sqlParams);

                var resultado = new List<T>();

                // When the count is zero the page query is skipped and Result is an empty list,
                // not null.
                if (total > 0)
                {
                    // DATE_FORMAT turns the advance's creation and expected dates into
                    // day/month/year text. For example a stored 2nd of March comes back as 02/03/
                    // followed by the year, so those properties of T receive strings.
                    var sql = @"SELECT 
                                    ppa.Id AS Id,
                                    ppag.Id AS AprobacionPresupuestoGrupoId,
                                    ppagu.Id AS AprobacionPresupuestoGrupoUsuarioId,
                                    ppa.ProPresupuestoId AS PresupuestoId, 
                                    ge.NombreComercial AS Empresa, 
                                    gc.NombreComercial AS Cliente, 
                                    gcp.Nombre AS Producto, 
                                    tot.Codigo AS OrdenTrabajo, 
                                    gp.NombreCompleto AS EnviadoPor,
                                    ppa.FechaHora AS FechaHora,
                                    gas.Nombre AS Estado,
                                    ppa.GenAprobacionStatusId AS EstadoId,
                                    ppant.Id AS AnticipoId,
                                    ppant.ProPresupuestoVersionId AS VersionPresupuesto,
                                    ppant.Observacion as RazonSolicitud,
                                    DATE_FORMAT(ppant.FechaCreacion, '%d/%m/%Y') AS FechaRegistro,
                                    DATE_FORMAT(ppant.FechaEsperaAnticipo, '%d/%m/%Y') AS FechaAnticipo,
                                    gafp.Nombre AS FormaPago, 
                                    ppant.ValorTotalNeto AS TotalAnticipo
                                    ";

                    // SqlOrder and SqlLimit come ready-made from the request and are appended
                    // verbatim after the filter, order before limit, as SQL requires.
                    var sqlPaginate = request.SqlLimit;
                    var sqlOrder = request.SqlOrder;

                    sql = sql + " " + sqlFilterTotal + " " + sqlFilter + " " + sqlOrder + " " + sqlPaginate;

                    resultado = ADB.QueryList<T>(sql, sqlParams);

                }

                // A new Transaction replaces the one created at the start, so Message stays empty
                // on success.
                transaction = new Transaction()
                {
                    Result = resultado,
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
        /// The dynamic model must expose AprobacionPresupuestoGrupoUsuarioId, AprobacionStatusId
        /// and Observaciones. All checks run as separate reads before the transaction, and only the
        /// final writes are inside tr.
        /// </summary>
        public Transaction Responder(dynamic model)
        {

            var transaction = new Transaction();

            try
            {
                var aprobacionGrupoUsuarioId = model.AprobacionPresupuestoGrupoUsuarioId;

                // The session id is cast to long and passed as the user id. A non-numeric Id
                // throws here and is reported through Message.
                var idPersona = (long)_sesion.Id;

                // ValidarUsuario gets the group-user row id and the session user id. A false
                // result stops with a refresh-the-page message and nothing is written.
                var validar = AprobacionGrupoUsuarioBl.ValidarUsuario(aprobacionGrupoUsuarioId, idPersona);
                if (!validar)
                {
                    transaction.Message = "Ocurrio un error, por favor vuelva actualizar la página.";
                    return transaction;
                }

                //no permite aprobar el en actual estado
                long? aprobacionGrupoId = AprobacionGrupoBl.ConsultarIdPorAprobacionGrupoUsuarioId(aprobacionGrupoUsuarioId);
                if (!aprobacionGrupoId.HasValue) {
                    transaction.Message = "Ocurrio un error, comuníquese con el administrador.";
                    return transaction;
                }
                long? aprobacionId = AprobacionBl.ConsultarIdPorAprobacionGrupoId(aprobacionGrupoId.Value);
               
                if(!aprobacionId.HasValue)
                {
                    transaction.Message = "Ocurrio un error, comuníquese con el administrador.";
                    return transaction;
                }

                long? presupuestoId = AprobacionBl.ConsultarPresupuestoId((long)aprobacionId);
                if (!presupuestoId.HasValue)
                {
                    transaction.Message = "Ocurrio un error, comuníquese con el administrador.";
                    return transaction;
                }

                // The version id is only checked for presence. Its value is not used again in this
                // method.
                long? versionIdPresupuesto = PresupuestoBl.ConsultarVersionPresupuestoId((long)presupuestoId);
                if (!versionIdPresupuesto.HasValue)
                {
                    transaction.Message = "Ocurrio un error, comuníquese con el administrador.";
                    return transaction;
                }

                // The budget's current state is needed for the check below. A budget without a
                // state stops here.
                long? estadoIdPresupuesto = PresupuestoBl.ConsultarEstadoPresupuestoId((long)presupuestoId);
                if (!estadoIdPresupuesto.HasValue)
                {
                    transaction.Message = "Ocurrio un error, comuníquese con el administrador.";
                    return transaction;
                }

                // The advance may only be answered when the budget is in a state outside these
                // fifteen. Any state not listed, including a state added to the enum later, lets
                // the answer through.
                if (
                    estadoIdPresupuesto == PresupuestoBl.EstadoPresupuesto.InicialsinAprobar.GetHashCode() ||
                    estadoIdPresupuesto == PresupuestoBl.EstadoPresupuesto.PendienteDeAprobacion.GetHashCode() ||
                    estadoIdPresupuesto == PresupuestoBl.EstadoPresupuesto.PendienteDeAprobacionCliente.GetHashCode() ||
                    estadoIdPresupuesto == PresupuestoBl.EstadoPresupuesto.Rechazado.GetHashCode() ||
                    estadoIdPresupuesto == PresupuestoBl.EstadoPresupuesto.RechazadoPorCliente.GetHashCode() ||
                    estadoIdPresupuesto == PresupuestoBl.EstadoPresupuesto.PendienteDeCierre.GetHashCode() ||
                    estadoIdPresupuesto == PresupuestoBl.EstadoPresupuesto.Cerrado.GetHashCode() ||
                    estadoIdPresupuesto == PresupuestoBl.EstadoPresupuesto.CierreRechazado.GetHashCode() ||
                    estadoIdPresupuesto == PresupuestoBl.EstadoPresupuesto.PendienteDeCancelacion.GetHashCode() ||
                    estadoIdPresupuesto == PresupuestoBl.EstadoPresupuesto.Cancelado.GetHashCode() ||
                    estadoIdPresupuesto == PresupuestoBl.EstadoPresupuesto.CancelacionRechazada.GetHashCode() ||
                    estadoIdPresupuesto == PresupuestoBl.EstadoPresupuesto.CotizacionSinAprobar.GetHashCode() ||
                    estadoIdPresupuesto == PresupuestoBl.EstadoPresupuesto.CotizacionPendientePorAprobar.GetHashCode() ||
                    estadoIdPresupuesto == PresupuestoBl.EstadoPresupuesto.CotizacionAprobada.GetHashCode() ||
                    estadoIdPresupuesto == PresupuestoBl.EstadoPresupuesto.CotizacionRechazada.GetHashCode()
                  )
                {
                    transaction.Message = "El no se puede aprobar en el actual estado'";
                    return transaction;
                }

                // The advance id comes from the approval row. It is then used to check and change
                // the advance state.
                long? anticipoId = AprobacionBl.ConsultarAnticipoId((long)aprobacionId);

                long? idAnticipoS = AnticipoBl.ConsultarEstadoAnticipoId(anticipoId.Value);

                // Only an advance still in EnAprobacion can be answered. Once a rejection or the
                // final approval has moved it to Rechazado or Aprobado, further answers to the
                // same approval stop here.
                if (idAnticipoS != PresupuestoItemAnticipoBl.TipoEstadoAnticipo.EnAprobacion.GetHashCode()) 
                {
                    transaction.Message = "El anticipo no se encuentra en estado 'En aprobación'";
                    return transaction;
                }

                //obtener siguiente grupo
                long? aProbacionPresupuestogrupoSiguiente = AprobacionGrupoBl.ConsultarAprobacionGrupoIdSiguientePendienteAprobacion(aprobacionGrupoId.Value);

                // The next pending group is looked up before the current group's status changes
                // inside tr. A null result is treated below as meaning no group remains, so an
                // approving answer finalises the advance.
                var tr = ADB.GetTransaction();
                try
                {

                    //responder grupo
                    AprobacionGrupoUsuarioBl.Responder(aprobacionGrupoUsuarioId, model.AprobacionStatusId, model.Observaciones, tr);


                    // -------------------------
                    // ---Libera siguiente grupo
                    // -------------------------
                    AprobacionGrupoBl.CambiarStatus(aprobacionGrupoId.Value, model.AprobacionStatusId, tr);

                    // validar si es rechazado
                    if (model.AprobacionStatusId == AprobacionBl.AprobacionStatus.Rechazado.GetHashCode())
                    {                      
                        //Cambiar estado de anticipo a rechazado
                        AnticipoBl.CambiarEstadoAnticipo(anticipoId.Value, PresupuestoItemAnticipoBl.TipoEstadoAnticipo.Rechazado, _sesion, tr);
                        
                        // A rejection from any group ends the workflow at once. The advance
                        // becomes Rechazado and the approval takes the rejected status, even if
                        // later groups never answered.
                        transaction.Message = "Transacción finalizada Correctamente.";

                        // cambia status aprobacion
                        AprobacionBl.CambiarStatus((long)aprobacionId, model.AprobacionStatusId, tr);
                    }
                    else
                    {
                        //  ---ultima aprobacion se cambia sel status a aprobado
                        if (!aProbacionPresupuestogrupoSiguiente.HasValue)
                        {
                            //Cambiar estado de anticipo a Aprobado
                            AnticipoBl.CambiarEstadoAnticipo(anticipoId.Value, PresupuestoItemAnticipoBl.TipoEstadoAnticipo.Aprobado, _sesion, tr);
                            
                            // The last pending group approved: the advance becomes Aprobado and
                            // the approval takes the submitted status id.
                            transaction.Message = "Transacción finalizada Correctamente.";

                            // cambia status aprobacion
                            AprobacionBl.CambiarStatus((long)aprobacionId, model.AprobacionStatusId, tr);
                        }
                        else
                        {
                            // An intermediate group approved. The advance and approval statuses
                            // are left as they are, so the approval stays Pendiente for the
                            // remaining groups.
                            transaction.Message = "Transacción finalizada Correctamente.";
                        }
                    }


                    // Result is the approval id in every successful branch. Message was already
                    // set by whichever branch ran.
                    ADB.Commit(tr);
                    transaction.Result = aprobacionId;
                    transaction.State = TransactionState.Ok;
                }
                catch (Exception)
                {
                    // Undoes every write of this answer and rethrows. The outer catch copies the
                    // exception text into Message.
                    ADB.Rollback(tr);
                    throw;
                }


            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }            

            return transaction;
        }

        /// <summary>
        /// Lista los usuario que pueden aprobar un anticipo
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="presupuestoAprobacionId"></param>
        /// <returns></returns>
        public Transaction ListarUsuariosSiguientesPendientesPorAprobar<T>(long presupuestoAprobacionId)
        {
            // Returns names, personal email and company email of the users in the group whose turn
            // it is who have not answered yet. Rows come back only while the approval itself is
            // Pendiente and active, so a finished approval yields an empty list. The LEFT JOIN to
            // ges_empleados keeps users without an employee record, with a null CorreoEmpresarial.
            Transaction transaction = new Transaction();

            try
            {

                // grupo pendiente para aprobacion

                string sql = @"SELECT 
                        gp.NombreCompleto AS NombreCompleto, ge.CorreoEmpresarial AS CorreoEmpresarial, gp.Correo AS CorreoPersonal
                        FROM pro_aprobaciones ppa INNER JOIN
                        " + AprobacionBl.GrupoPendienteEnTurno + @" 
                        ppag ON ppag.ProAprobacionId = ppa.Id 

                        INNER JOIN pro_aprobaciones_grupos_usuarios ppagu ON ppagu.ProAprobacionGrupoId = ppag.Id 
                        AND ppagu.GenAprobacionStatusId = @AprobacionStatusId AND ppagu.Estado = 1

                        INNER JOIN ges_usuarios gu ON gu.Id = ppagu.GesUsuarioId 
                        INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId 
                        LEFT JOIN ges_empleados ge ON ge.GesPersonaId = gp.Id

                    WHERE ppa.Id = @PresupuestoAprobacionId AND ppa.GenAprobacionStatusId = @AprobacionStatusId AND ppa.Estado = 1";

                // The same Pendiente id is required both on the approval and on each user's row.
                var param = new
                {
                    PresupuestoAprobacionId = presupuestoAprobacionId,
                    AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode()
                };

                // Result is the list from QueryList. On an exception State is not set to Ok and
                // only Message is filled.
                var resultado = ADB.QueryList<T>(sql, param);

                transaction.State = TransactionState.Ok;
                transaction.Result = resultado;

            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }

            return transaction;
        }

        public Transaction Consultar<T>(long presupuestoAprobacionId)
        {
            var transaction = new Transaction();
            try
            {
                // Detail of one approval by id, with no filter on Estado and no check against the
                // session user. The inner joins to versions and budget types add no columns, but
                // they drop an approval whose budget lacks a matching version or type row. LIMIT 1
                // keeps a single row even if a join repeats it.
                var sql = @"SELECT 
                                ppa.Id AS Id, 
                                ppa.ProPresupuestoId AS PresupuestoId, 
                                ge.NombreComercial AS Empresa, 
                                gc.NombreComercial AS Cliente,
                                gcp.Nombre AS Producto,
                                tot.Codigo AS OrdenTrabajo,
                                gp.NombreCompleto AS EnviadoPor,
                                gp.Correo AS CorreoPersonal,
                                gem.CorreoEmpresarial AS CorreoEmpresarial,
                                ppa.FechaHora AS FechaHora,
                                ppant.Id AS AnticipoId,
                                ppant.Observacion as RazonSolicitud,
                                DATE_FORMAT(ppant.FechaCreacion, '%d/%m/%Y') AS FechaRegistro,
                                DATE_FORMAT(ppant.FechaEsperaAnticipo, '%d/%m/%Y') AS FechaAnticipo,
                                gafp.Nombre AS FormaPago,
                                ppant.ValorTotalNeto AS TotalAnticipo
                            
                            FROM pro_aprobaciones ppa 
                                INNER JOIN pro_presupuestos pp ON  ppa.ProPresupuestoId = pp.Id
                                INNER JOIN pro_presupuestos_versiones ppv ON ppa.ProPresupuestoVersionId = ppv.Id               
                                INNER JOIN gen_presupuestos_tipos gpt ON gpt.Id = pp.GenPresupuestoTipoId 
                                INNER JOIN ges_empresas ge ON ge.Id = pp.GesEmpresaId
                                INNER JOIN ges_clientes gc ON gc.Id = pp.GesClienteId               
                                INNER JOIN tra_ordenes_trabajo tot ON tot.Id = pp.TraOrdenTrabajoId
                                INNER JOIN ges_clientes_productos gcp ON gcp.Id = tot.GesClienteProductoId
                                INNER JOIN ges_usuarios gu ON gu.Id = ppa.GesUsuarioId
                                INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId
                                INNER JOIN pro_presupuestos_anticipos ppant ON pp.Id = ppant.ProPresupuestoId AND ppant.Id = ppa.ProAnticipoId
                                INNER JOIN gen_anticipos_formas_pagos gafp ON gafp.Id = ppant.GenAnticipoFormaPagoId 
                                LEFT JOIN ges_empleados gem ON gem.GesPersonaId = gp.Id
                                 
                            WHERE ppa.Id = @PresupuestoAprobacionId LIMIT 1";

                // The approval id is the only parameter. The sender's company email comes from the
                // LEFT JOIN and is null when the sender has no employee record.
                var param = new
                {
                    PresupuestoAprobacionId = presupuestoAprobacionId
                };

                // Query<T> maps the single row into T and becomes Result.
                var resultado = ADB.Query<T>(sql, param);

                transaction.State = TransactionState.Ok;
                transaction.Result = resultado;
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Lists every group user of every Anticipos approval recorded for the advance. An advance
        /// sent for approval more than once shows the rows of all its approvals together. It pages
        /// the same way as Listar, with a COUNT followed by an ordered, limited SELECT.
        /// </summary>
        public Transaction ListarJerarquia<T>(long anticipoId, RequestDT request)
        {

            Transaction transaction = new Transaction();

            try
            {
                var sqlSelect = @"SELECT COUNT(1)";
                var sqlCount = @"FROM pro_aprobaciones_grupos_usuarios ppagu 
                                 INNER JOIN ges_usuarios gu ON gu.Id = ppagu.GesUsuarioId
                                 INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId
                                 INNER JOIN pro_aprobaciones_grupos ppag ON ppagu.ProAprobacionGrupoId = ppag.Id 
                                 INNER JOIN pro_aprobaciones ppa ON ppag.ProAprobacionId = ppa.Id AND ppa.GenJerarquiaAprobacionTipoId = @JerarquiaAprobacionTipoId AND ppa.ProAnticipoId =@AnticipoId ";
                // The WHERE 1 = 1 placeholder lets the shared body end in a WHERE that filters
                // nothing. The advance and type conditions sit in the approval join instead.
                var sqlFilter = @"WHERE 1 = 1";

                var sqlTotal = sqlSelect + " " + sqlCount + " " + sqlFilter;

                var param = new {
                    JerarquiaAprobacionTipoId = JerarquiaAprobacionTipo.Anticipos.GetHashCode(),
                    AnticipoId = anticipoId
                };

                // The count decides RecordsTotal and whether the page query runs at all.
                var total = ADB.Query<int>(sqlTotal, param);

                var resultado = new List<T>();

                if (total > 0)
                {
                    // The group status and each user's own status come back side by side, so a
                    // caller can show both. FechaHoraRespuesta and Observacion belong to the user
                    // row.
                    var sql = @"SELECT DISTINCT 
                                ppag.Orden AS Orden,
                                ppag.Nombre AS Grupo,
                                gp.NombreCompleto AS Persona,
                                ppag.GenAprobacionStatusId AS GrupoStatusId,
                                ppagu.GenAprobacionStatusId AS GrupoUsuarioStatusId,
                                ppagu.Observacion AS Observacion,
                                ppagu.FechaHoraRespuesta AS FechaHoraRespuesta";

                    var sqlPaginate = request.SqlLimit;
                    var sqlOrder = request.SqlOrder;

                    // The request's order and limit are appended after the shared FROM/WHERE.
                    sql = sql + " " + sqlCount + " " + sqlFilter + " " + sqlOrder + " " + sqlPaginate;

                    resultado = ADB.QueryList<T>(sql, param);

                }

                // Replaces the initial Transaction on success, with an empty list when the count
                // was zero.
                transaction = new Transaction()
                {
                    Result = resultado,
                    RecordsTotal = total,
                    State = TransactionState.Ok
                };

            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Reads the overall status id of one active approval (Estado = 1). The id lands in Result
        /// as a nullable long.
        /// </summary>
        public Transaction ConsultarStatus(long aprobacionPresupuestoId)
        {
            Transaction transaction = new Transaction();
            try
            {
                string sql = @"SELECT GenAprobacionStatusId AS AprobacionStatusId FROM pro_aprobaciones WHERE Id = @AprobacionPresupuestoId AND Estado = 1 LIMIT 1";
                var param = new { AprobacionPresupuestoId = aprobacionPresupuestoId };
                long? resultado = ADB.Query<long?>(sql, param);
                transaction.Result = resultado;
                transaction.State = TransactionState.Ok;

            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Sets the status of every pro_aprobaciones row for the advance, whatever its type or
        /// Estado, inside the caller's transaction tr. Exceptions are rethrown, so the caller must
        /// roll back tr itself.
        /// </summary>
        public static void CambiarStatusAnticipo(long anticipoId, long aprobacionStatusId, object tr)
        {
            try
            {
                var sql = @"UPDATE pro_aprobaciones SET GenAprobacionStatusId = @AprobacionStatusId WHERE ProAnticipoId = @ProAnticipoId";

                ADB.Update(sql, new
                {
                    AprobacionStatusId = aprobacionStatusId,
                    ProAnticipoId = anticipoId

                }, tr);

            }
            catch (Exception)
            {
                throw;
            }
        }

    }
}
