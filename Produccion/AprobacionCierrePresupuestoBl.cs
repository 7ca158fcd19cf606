/*
 * Handles approval of budget closures. Crear checks that an approval hierarchy exists for the
 * budget's company, client and cost center, and that it has groups and users at the position
 * picked by the budget's gross profitability. It then, in one database transaction, moves the
 * budget to a pending-closure version and copies the matching hierarchy groups and users into the
 * pro_aprobaciones tables. Responder records one user's answer and updates that user's group; on a
 * rejection, or when no later group is pending, it adds a CierreRechazado or Cerrado budget
 * version and sets the approval's own status. The list and lookup methods read those copied
 * tables, filtered to the CierrePresupuesto hierarchy type. Each method returns a Transaction
 * whose State is set to Ok only on success, and caught exceptions put their message into Message.
 */
using System;
using System.Collections.Generic;
using PPE.Utils;
using DAL;
using BL.Gestion;

namespace BL.Produccion
{
    public class AprobacionCierrePresupuestoBl
    {
        /// <summary>
        /// Caller session. Crear, Listar and Responder read its Id as the acting user, so those
        /// methods need a non-null session that has an Id.
        /// </summary>
        private dynamic _sesion;

        /// <summary>
        /// The session defaults to null. Null is enough only for the methods that never read
        /// _sesion: ListarUsuariosSiguientesPendientesPorAprobar, Consultar, ListarJerarquia and
        /// ConsultarStatus.
        /// </summary>
        public AprobacionCierrePresupuestoBl(dynamic sesion = null)
        {
            _sesion = sesion;
        }

        /// <summary>
        /// Crear
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            // A failed validation returns early with only Message set and State not set to Ok.
            // Nothing has been written at that point, because the database transaction opens only
            // after every check has passed.
            var transaccion = new Transaction();
            try
            {
                // All four values come from the same budget id. The company, client and cost
                // center select the hierarchy, and the version id is stored on the approval
                // header.
                var versionId = PresupuestoBl.ConsultarVersionPresupuestoId(model.PresupuestoId);
                var empresaId = PresupuestoBl.ConsultarEmpresaId(model.PresupuestoId);
                var clienteId = PresupuestoBl.ConsultarClienteId(model.PresupuestoId);
                var centroCostoId = PresupuestoBl.ConsultarCentroCostoId(model.PresupuestoId);

                // The hierarchy is resolved by company, client and cost center for the
                // CierrePresupuesto type. With no match nobody could approve, so the request stops
                // here.
                long? jerarquiaAprobacionId = JerarquiaAprobacionBl.ConsultarJerarquiaAprobacionId(empresaId, clienteId, centroCostoId, JerarquiaAprobacionBl.JerarquiaAprobacionTipo.CierrePresupuesto);
                if (!jerarquiaAprobacionId.HasValue)
                {
                    transaccion.Message = "No se ha parametrizado la jerarquía de aprobación, comuníquese en el administrador.";
                    return transaccion;
                }

                // Gross profitability is used only to pick the profitability position inside the
                // hierarchy, further below.
                var rentabilidadBruta = PresupuestoBl.ConsultarRentabilidadBruta(model.PresupuestoId);

                // The checks run from general to specific: any groups in the hierarchy, then any
                // group users, then groups at the exact profitability position.
                if (!JerarquiaAprobacionBl.ExistenGruposPorJerarquiaAprobacionId(jerarquiaAprobacionId.Value))
                {
                    transaccion.Message = "No se ha parametrizado los grupos de la jerarquía de aprobación para esta rentabilidad, comuníquese en el administrador.";
                    return transaccion;
                }

                if (!JerarquiaAprobacionBl.ExistenGruposUsuariosPorJerarquiaAprobacionId(jerarquiaAprobacionId.Value))
                {
                    transaccion.Message = "No se ha parametrizado los usuarios de la jerarquía de aprobación para esta rentabilidad, comuníquese en el administrador.";
                    return transaccion;
                }

                // Maps the profitability value to the position whose groups must approve. The same
                // position is stored on the approval header and filters the groups copied below.
                var posicionRentabilidad = JerarquiaAprobacionBl.ConsultarJerarquiaAprobacionRentabilidadPosicion(jerarquiaAprobacionId.Value, rentabilidadBruta);

                if (!JerarquiaAprobacionBl.ExistenGruposPorPosicionRentabilidad(jerarquiaAprobacionId.Value, posicionRentabilidad))
                {
                    transaccion.Message = "No se ha parametrizado los grupos de la jerarquía de aprobación para esta rentabilidad, comuníquese en el administrador.";
                    return transaccion;
                }

                // Everything from here runs in one database transaction. A failure in any insert
                // also undoes the new budget version.
                var transactionDB = ADB.GetTransaction();
                try
                {
                    // Creates a new internal budget version in PendienteDeCierre state. Responder
                    // later refuses answers unless the budget is in this state.
                    var versionModel = PresupuestoVersionBl.CrearInterna(model.PresupuestoId, versionId, PresupuestoBl.EstadoPresupuesto.PendienteDeCierre, _sesion, transactionDB);

                    // The header row records the hierarchy, the CierrePresupuesto type, Pendiente
                    // status, the sending user from the session and the profitability position.
                    var sql = "INSERT INTO pro_aprobaciones (ProPresupuestoId,ProPresupuestoVersionId,GesJerarquiaAprobacionId,GenJerarquiaAprobacionTipoId,GenAprobacionStatusId,GesUsuarioId,PosicionRentabilidad) VALUES (@PresupuestoId,@PresupuestoVersionId,@JerarquiaAprobacionId,@JerarquiaAprobacionTipoId,@AprobacionStatusId,@UsuarioId,@PosicionRentabilidad)";
                    // The value returned by this insert is used as the new approval id, and both
                    // child inserts below reference it.
                    var insertAprobacionId = ADB.Insert(sql,
                        new
                        {
                            PresupuestoId = model.PresupuestoId,
                            PresupuestoVersionId = versionId,
                            JerarquiaAprobacionId = jerarquiaAprobacionId,
                            JerarquiaAprobacionTipoId = JerarquiaAprobacionBl.JerarquiaAprobacionTipo.CierrePresupuesto.GetHashCode(),
                            AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode(),
                            UsuarioId = _sesion.Id,
                            PosicionRentabilidad = posicionRentabilidad
                        }, transactionDB);

                    // Copies only active groups of the hierarchy whose PosicionRentabilidad
                    // matches the computed position. The position was checked above to have at
                    // least one active group.
                    sql = "INSERT INTO pro_aprobaciones_grupos (ProAprobacionId,GesJerarquiaAprobacionGrupoId,Nombre,Orden,GenAprobacionStatusId) SELECT @AprobacionId,Id,Nombre,Orden,@AprobacionStatusId FROM ges_jerarquias_aprobaciones_grupos WHERE GesJerarquiaAprobacionId = @JerarquiaAprobacionId AND PosicionRentabilidad = @PosicionRentabilidad AND Estado = 1";
                    // Each copied group starts as Pendiente and keeps its name and Orden from the
                    // hierarchy.
                    var insertAprobacionGrupoCount = ADB.Insert(sql,
                        new
                        {
                            AprobacionId = insertAprobacionId,
                            JerarquiaAprobacionId = jerarquiaAprobacionId,
                            PosicionRentabilidad = posicionRentabilidad,
                            AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode()
                        }, transactionDB);

                    // Users are copied through a join with the groups just inserted for this
                    // approval. So only active users of groups at the chosen position get rows,
                    // each linked to its new approval-group id and set to Pendiente. This insert
                    // must therefore run after the group insert.
                    sql = "INSERT INTO pro_aprobaciones_grupos_usuarios (ProAprobacionId,ProAprobacionGrupoId,GesUsuarioId,GenAprobacionStatusId) SELECT @AprobacionId,ppag.Id,gjagu.GesUsuarioId,@AprobacionStatusId FROM ges_jerarquias_aprobaciones_grupos_usuarios gjagu INNER JOIN pro_aprobaciones_grupos ppag ON ppag.GesJerarquiaAprobacionGrupoId = gjagu.GesJerarquiaAprobacionGrupoId AND ppag.ProAprobacionId = @AprobacionId WHERE gjagu.GesJerarquiaAprobacionId = @JerarquiaAprobacionId AND gjagu.Estado = 1";
                    var insertAprobacionGrupoUsuarioCount = ADB.Insert(sql,
                        new
                        {
                            AprobacionId = insertAprobacionId,
                            JerarquiaAprobacionId = jerarquiaAprobacionId,
                            AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode()
                        }, transactionDB);

                    // Commits only after the version and all three inserts have succeeded.
                    ADB.Commit(transactionDB);

                    // Result is the new approval id. Consultar,
                    // ListarUsuariosSiguientesPendientesPorAprobar and ConsultarStatus filter
                    // pro_aprobaciones by this same id.
                    transaccion.Result = insertAprobacionId;
                    transaccion.Message = "Transacción finalizada correctamente";
                    transaccion.State = TransactionState.Ok;
                }
                catch (Exception)
                {
                    // Rolls back and then rethrows, so the outer catch reports the message and
                    // nothing from this call remains in the database.
                    ADB.Rollback(transactionDB);
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Catches both lookup errors and the rethrown transaction error. Only Message is
                // set, so State is not Ok.
                transaccion.Message = ex.Message;
            }
            return transaccion;
        }

        /// <summary>
        /// Listar
        /// </summary>
        public Transaction Listar<T>(RequestDT request, long? estado)
        {
            var transaccion = new Transaction();
            try
            {
                // A count query and a page query share the same FROM/JOIN body and WHERE text, so
                // RecordsTotal and the returned page use identical filters.
                var sqlCount = "SELECT COUNT(1)";
                // The approval is joined to AprobacionBl.GrupoPendienteEnTurno as ppag, then to an
                // active Pendiente user row of the session user in that group. So only approvals
                // where the current user still owes an answer in that group are listed.
                var sqlBody = "FROM pro_aprobaciones ppa " +
                    "INNER JOIN " + AprobacionBl.GrupoPendienteEnTurno + " ppag ON ppag.ProAprobacionId = ppa.Id " +
                    "INNER JOIN pro_aprobaciones_grupos_usuarios ppagu ON ppagu.ProAprobacionGrupoId = ppag.Id AND ppagu.GesUsuarioId = @UsuarioId AND ppagu.GenAprobacionStatusId = @AprobacionStatusId AND ppagu.Estado = 1 " +
                    "INNER JOIN gen_aprobaciones_status gas ON gas.Id = ppa.GenAprobacionStatusId " +
                    "INNER JOIN pro_presupuestos pp ON ppa.ProPresupuestoId = pp.Id " +
                    "INNER JOIN pro_presupuestos_versiones ppv ON ppa.ProPresupuestoVersionId = ppv.Id " +
                    "INNER JOIN gen_presupuestos_tipos gpt ON gpt.Id = pp.GenPresupuestoTipoId " +
                    "INNER JOIN ges_empresas ge ON ge.Id = pp.GesEmpresaId " +
                    "INNER JOIN ges_clientes gc ON gc.Id = pp.GesClienteId " +
                    "INNER JOIN tra_ordenes_trabajo tot ON tot.Id = pp.TraOrdenTrabajoId " +
                    "INNER JOIN ges_clientes_productos gcp ON gcp.Id = tot.GesClienteProductoId " +
                    "INNER JOIN ges_usuarios gu ON gu.Id = ppa.GesUsuarioId " +
                    "INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId ";
                // pro_aprobaciones stores a hierarchy type on each row, so the list is limited to
                // closure approvals.
                var sqlWhere = " WHERE ppa.GenJerarquiaAprobacionTipoId = @JerarquiaAprobacionTipoId ";
                var search = request.search.value;
                // A null search adds no condition. For search "ABC" the parameter becomes "%ABC%",
                // which is matched with LIKE against the budget id, company, client, work order
                // code, product and sender name.
                if (search != null)
                {
                    sqlWhere += " AND (ppa.ProPresupuestoId LIKE @Search OR ge.NombreComercial LIKE @Search OR gc.NombreComercial LIKE @Search OR tot.Codigo LIKE @Search OR gcp.Nombre LIKE @Search OR gp.NombreCompleto LIKE @Search) ";

                }
                // estado filters on the approval's overall status, since gas is joined on
                // ppa.GenAprobacionStatusId. This is separate from the user-row Pendiente
                // condition in the join.
                if (estado != null)
                    sqlWhere += " AND gas.id  = @Estado ";

                var sqlFilter = sqlCount + " " + sqlBody + " " + sqlWhere;
                // The anonymous parameter object is built the same way for both queries, so the
                // count and the page bind identical values.
                var responseCount = ADB.Query<int>(sqlFilter, new
                {
                    Search = '%' + search + '%',
                    JerarquiaAprobacionTipoId = JerarquiaAprobacionBl.JerarquiaAprobacionTipo.CierrePresupuesto.GetHashCode(),
                    AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode(),
                    UsuarioId = _sesion.Id,
                    Estado = estado
                });

                List<T> data = new List<T>();
                // The page query runs only when the count is positive. Otherwise an empty list is
                // returned with RecordsTotal 0.
                if (responseCount > 0)
                {
                    // Also returns the group id and the group-user id. Responder expects the
                    // group-user id as AprobacionCierrePresupuestoGrupoUsuarioId and checks it
                    // against the session user.
                    var sql = "SELECT ppa.Id AS Id, ppag.Id AS AprobacionCierrePresupuestoGrupoId,ppagu.Id AS AprobacionCierrePresupuestoGrupoUsuarioId,ppa.ProPresupuestoId AS PresupuestoId, ppv.VersionInterna,ppv.VersionExterna,gpt.Nombre AS PresupuestoTipo,ge.NombreComercial AS Empresa,gc.NombreComercial AS Cliente,gcp.Nombre AS Producto,tot.Codigo AS OrdenTrabajo,gp.NombreCompleto AS EnviadoPor,ppa.FechaHora AS FechaHora,gas.Nombre AS Estado,ppa.GenAprobacionStatusId AS EstadoId";
                    // SqlOrder and SqlLimit come from the paging request and are appended after
                    // WHERE as SQL text.
                    var sqlLimit = request.SqlLimit;
                    var sqlOrder = request.SqlOrder;

                    var sqlQuery = sql + " " + sqlBody + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;
                    data = ADB.QueryList<T>(sqlQuery, new
                    {
                        Search = '%' + search + '%',
                        JerarquiaAprobacionTipoId = JerarquiaAprobacionBl.JerarquiaAprobacionTipo.CierrePresupuesto.GetHashCode(),
                        AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode(),
                        UsuarioId = _sesion.Id,
                        Estado = estado
                    });
                }

                // A new Transaction replaces the one created at the start. Message stays unset on
                // success.
                transaccion = new Transaction
                {
                    Result = data,
                    RecordsTotal = responseCount,
                    State = TransactionState.Ok,
                };
            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }
            return transaccion;
        }

        /// <summary>
        /// Responder
        /// </summary>
        public Transaction Responder(dynamic model)
        {
            // Resolves ids upward from the answered group-user row: group, approval, budget, then
            // the budget's current version and state. Any missing link returns a message before
            // anything is written.
            var res = new Transaction();
            try
            {
                // model must provide AprobacionCierrePresupuestoGrupoUsuarioId, AprobacionStatusId
                // and Observaciones.
                var id = model.AprobacionCierrePresupuestoGrupoUsuarioId;
                // The session id is cast to long here because ValidarUsuario receives it as the
                // acting user.
                var usuarioId = (long)_sesion.Id;
                var statusId = model.AprobacionStatusId;

                // Checks the group-user row against the session user, so a user cannot answer a
                // row that belongs to someone else.
                if (!AprobacionGrupoUsuarioBl.ValidarUsuario(id, usuarioId))
                {
                    res.Message = "Ocurrio un error, por favor vuelva actualizar la página.";
                    return res;
                }

                long? aprobacionGrupoId = AprobacionGrupoBl.ConsultarIdPorAprobacionGrupoUsuarioId(id);
                if (!aprobacionGrupoId.HasValue)
                {
                    res.Message = "Ocurrio un error, comuníquese con el administrador.";
                    return res;
                }

                var aprobacionId = AprobacionBl.ConsultarIdPorAprobacionGrupoId(aprobacionGrupoId.Value);
                if (!aprobacionId.HasValue)
                {
                    res.Message = "Ocurrio un error, comuníquese con el administrador.";
                    return res;
                }

                var presupuestoId = AprobacionBl.ConsultarPresupuestoId(aprobacionId.Value);
                if (!presupuestoId.HasValue)
                {
                    res.Message = "Ocurrio un error, comuníquese con el administrador.";
                    return res;
                }

                var presupuestoVersionId = (long?)PresupuestoBl.ConsultarVersionPresupuestoId(presupuestoId.Value);

                if (!presupuestoVersionId.HasValue)
                {
                    res.Message = "Ocurrio un error, comuníquese con el administrador.";
                    return res;
                }

                var estadoId = (long?)PresupuestoBl.ConsultarEstadoPresupuestoId(presupuestoId.Value);
                if (!estadoId.HasValue)
                {
                    res.Message = "Ocurrio un error, comuníquese con el administrador.";
                    return res;
                }

                // Answers are accepted only while the budget is PendienteDeCierre. A rejection or
                // a completed closure gives the budget a new state, so later answers are refused
                // here.
                if (estadoId.Value != (long)PresupuestoBl.EstadoPresupuesto.PendienteDeCierre)
                {
                    res.Message = "El presupuesto no se encuentra en estado 'Pendiente de Aprobación'";
                    return res;
                }

                // Looked up before the transaction and before this answer is saved, so it reflects
                // the groups pending at that moment. A null result makes this group the last one,
                // which triggers the closing branch below.
                var aprobacionGrupoIdSiguiente = AprobacionGrupoBl.ConsultarAprobacionGrupoIdSiguientePendienteAprobacion(aprobacionGrupoId.Value);

                var transactionDB = ADB.GetTransaction();
                try
                {
                    // The user's answer and the group's status both receive statusId, so a single
                    // user's response sets the whole group's status.
                    AprobacionGrupoUsuarioBl.Responder(id, statusId, model.Observaciones, transactionDB);
                    AprobacionGrupoBl.CambiarStatus(aprobacionGrupoId.Value, statusId, transactionDB);
                    res.Message = "Transacción finalizada Correctamente.";

                    // A rejection from any group ends the process. A CierreRechazado version is
                    // created and the approval takes the rejected status, however many groups
                    // remain.
                    if (statusId == AprobacionBl.AprobacionStatus.Rechazado.GetHashCode())
                    {
                        long? version = PresupuestoVersionBl.CrearInterna(presupuestoId.Value, presupuestoVersionId.Value, PresupuestoBl.EstadoPresupuesto.CierreRechazado, _sesion, transactionDB);
                        AprobacionBl.CambiarStatus(aprobacionId.Value, statusId, transactionDB);
                    }
                    else if (!aprobacionGrupoIdSiguiente.HasValue)
                    {
                        // Any status other than Rechazado with no later pending group closes the
                        // budget through a Cerrado version, and the approval takes that same
                        // statusId.
                        long? version = PresupuestoVersionBl.CrearInterna(presupuestoId.Value, presupuestoVersionId.Value, PresupuestoBl.EstadoPresupuesto.Cerrado, _sesion, transactionDB);
                        AprobacionBl.CambiarStatus(aprobacionId.Value, statusId, transactionDB);
                    }
                    else
                    {
                        // Groups remain, so only this user row and this group change. The approval
                        // stays Pendiente for the next group.
                        res.Message = "Transacción finalizada Correctamente.";
                    }

                    ADB.Commit(transactionDB);

                    // Result is the approval id, which
                    // ListarUsuariosSiguientesPendientesPorAprobar and Consultar accept.
                    res.Result = aprobacionId;
                    res.State = TransactionState.Ok;
                }
                catch (Exception)
                {
                    ADB.Rollback(transactionDB);
                    throw;
                }
            }
            catch (Exception ex)
            {
                res.Message = ex.Message;
            }
            return res;
        }

        /// <summary>
        /// ListarUsuariosSiguientesPendientesPorAprobar
        /// </summary>
        public Transaction ListarUsuariosSiguientesPendientesPorAprobar<T>(long presupuestoAprobacionId)
        {
            var res = new Transaction();
            try
            {
                // Returns the name and both e-mails of active users still Pendiente in the group
                // given by GrupoPendienteEnTurno, but only while the approval itself is active and
                // Pendiente, so a closed or rejected approval yields an empty list. The LEFT JOIN
                // keeps persons without an employee row, with a null company e-mail.
                var sql = @"SELECT gp.NombreCompleto AS NombreCompleto, ge.CorreoEmpresarial AS CorreoEmpresarial, gp.Correo AS CorreoPersonal FROM pro_aprobaciones ppa INNER JOIN " + AprobacionBl.GrupoPendienteEnTurno + @" ppag ON ppag.ProAprobacionId = ppa.Id INNER JOIN pro_aprobaciones_grupos_usuarios ppagu ON ppagu.ProAprobacionGrupoId = ppag.Id AND ppagu.GenAprobacionStatusId = @AprobacionStatusId AND ppagu.Estado = 1 INNER JOIN ges_usuarios gu ON gu.Id = ppagu.GesUsuarioId INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId LEFT JOIN ges_empleados ge ON ge.GesPersonaId = gp.Id WHERE ppa.Id = @PresupuestoAprobacionId AND ppa.GenAprobacionStatusId = @AprobacionStatusId AND ppa.Estado = 1";
                var usuarios = ADB.QueryList<T>(sql, new { PresupuestoAprobacionId = presupuestoAprobacionId, AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode() });

                res.State = TransactionState.Ok;
                res.Result = usuarios;
            }
            catch (Exception ex) { res.Message = ex.Message; }
            return res;
        }

        /// <summary>
        /// Consultar
        /// </summary>
        public Transaction Consultar<T>(long presupuestoAprobacionId)
        {
            var res = new Transaction();
            try
            {
                // One approval summary with the sender's contact data. LIMIT 1 keeps a single row
                // even when a person matches several employee rows through the LEFT JOIN.
                var sql = @"SELECT ppa.Id AS Id, ppa.ProPresupuestoId AS PresupuestoId, ppv.VersionInterna,ppv.VersionExterna,gpt.Nombre AS PresupuestoTipo,ge.NombreComercial AS Empresa,gc.NombreComercial AS Cliente,gcp.Nombre AS Producto,tot.Codigo AS OrdenTrabajo,gp.NombreCompleto AS EnviadoPor,gp.Correo AS CorreoPersonal,gem.CorreoEmpresarial AS CorreoEmpresarial,ppa.FechaHora AS FechaHora FROM pro_aprobaciones ppa INNER JOIN pro_presupuestos pp ON ppa.ProPresupuestoId = pp.Id INNER JOIN pro_presupuestos_versiones ppv ON ppa.ProPresupuestoVersionId = ppv.Id INNER JOIN gen_presupuestos_tipos gpt ON gpt.Id = pp.GenPresupuestoTipoId INNER JOIN ges_empresas ge ON ge.Id = pp.GesEmpresaId INNER JOIN ges_clientes gc ON gc.Id = pp.GesClienteId INNER JOIN tra_ordenes_trabajo tot ON tot.Id = pp.TraOrdenTrabajoId INNER JOIN ges_clientes_productos gcp ON gcp.Id = tot.GesClienteProductoId INNER JOIN ges_usuarios gu ON gu.Id = ppa.GesUsuarioId INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId LEFT JOIN ges_empleados gem ON gem.GesPersonaId = gp.Id WHERE ppa.Id = @PresupuestoAprobacionId LIMIT 1";
                var model = ADB.Query<T>(sql, new { PresupuestoAprobacionId = presupuestoAprobacionId });

                res.State = TransactionState.Ok;
                res.Result = model;
            }
            catch (Exception ex) { res.Message = ex.Message; }
            return res;
        }

        /// <summary>
        /// ListarJerarquia
        /// </summary>
        public Transaction ListarJerarquia<T>(long presupuestoId, RequestDT request)
        {
            var res = new Transaction();
            try
            {
                var sqlCount = "SELECT COUNT(1)";
                // The budget and type filters sit in the join, so every group-user row of every
                // closure approval of this budget is counted, not only the latest round.
                var sqlBody = "FROM pro_aprobaciones_grupos_usuarios ppagu " +
                          "INNER JOIN ges_usuarios gu ON gu.Id = ppagu.GesUsuarioId " +
                          "INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId " +
                          "INNER JOIN pro_aprobaciones_grupos ppag ON ppagu.ProAprobacionGrupoId = ppag.Id " +
                          "INNER JOIN pro_aprobaciones ppa ON ppag.ProAprobacionId = ppa.Id AND ppa.ProPresupuestoId = @PresupuestoId AND ppa.GenJerarquiaAprobacionTipoId = @JerarquiaAprobacionTipoId ";
                // WHERE 1 = 1 is a neutral clause, so the shared WHERE text stays valid when
                // placed between the body and the order and limit clauses.
                var sqlWhere = "WHERE 1 = 1" ;

                var sqlFilter = sqlCount + " " + sqlBody + " " + sqlWhere;
                var responseCount = ADB.Query<int>(sqlFilter, new { PresupuestoId = presupuestoId, JerarquiaAprobacionTipoId = JerarquiaAprobacionBl.JerarquiaAprobacionTipo.CierrePresupuesto.GetHashCode() });

                IList<T> data = new List<T>();
                if (responseCount > 0)
                {
                    // Shows the group status next to each user's own status, with the observation
                    // and answer time, so the approval chain can be displayed step by step.
                    var sql = "SELECT ppag.Orden AS Orden,ppag.Nombre AS Grupo,gp.NombreCompleto AS Persona,ppag.GenAprobacionStatusId AS GrupoStatusId,ppagu.GenAprobacionStatusId AS GrupoUsuarioStatusId,ppagu.Observacion AS Observacion,ppagu.FechaHoraRespuesta AS FechaHoraRespuesta";
                    var sqlLimit = request.SqlLimit;
                    var sqlOrder = request.SqlOrder;
                    
                    var sqlQuery = sql + " " + sqlBody + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;
                    data = ADB.QueryList<T>(sqlQuery, new { PresupuestoId = presupuestoId, JerarquiaAprobacionTipoId = JerarquiaAprobacionBl.JerarquiaAprobacionTipo.CierrePresupuesto.GetHashCode() });
                }

                res = new Transaction
                {
                    Result = data,
                    RecordsTotal = responseCount,
                    State = TransactionState.Ok,
                };
            }
            catch (Exception ex) { res.Message = ex.Message; }
            return res;
        }

        /// <summary>
        /// ConsultarStatus
        /// </summary>
        public Transaction ConsultarStatus(long AprobacionCierrePresupuestoId)
        {
            var res = new Transaction();
            try
            {
                // Reads the overall status of an approval only if its row is active.
                var sql = "SELECT GenAprobacionStatusId AS AprobacionStatusId FROM pro_aprobaciones WHERE Id = @AprobacionCierrePresupuestoId AND Estado = 1 LIMIT 1";
                var statusId = ADB.Query<long?>(sql, new { AprobacionCierrePresupuestoId = AprobacionCierrePresupuestoId  });

                res.Result = statusId;
                res.State = TransactionState.Ok;
            }
            catch (Exception ex) { res.Message = ex.Message; }
            return res;
        }

    }
}
