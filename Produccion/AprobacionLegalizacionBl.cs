/*
 * Runs the approval workflow for a budget legalization. Crear checks that an approval hierarchy
 * with groups and users exists for the budget's company, client and cost center. In one database
 * transaction it then puts the legalization in approval, gives it a new version, and copies the
 * hierarchy's active groups and users into pro_aprobaciones tables as pending. Listar and
 * Responder let the session user see and answer the approvals waiting on them; a rejection, or an
 * answer when no next pending group is found, closes the legalization. The remaining methods read
 * details, history and status, and every method reports through a Transaction whose Message
 * carries any caught exception.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using MySql.Data.MySqlClient;
using BL.Gestion;
using DAL;
using PPE.Utils;
using static BL.Produccion.PresupuestoBl;

namespace BL.Produccion
{
    public class AprobacionLegalizacionBl
    {
        /// <summary>
        /// Session object shared by all methods; Crear, Listar and Responder read its Id as the
        /// acting user, and it is passed through to every LegalizacionBl call, so those methods
        /// need a session even though the constructor allows null.
        /// </summary>
        dynamic _sesion;

        public AprobacionLegalizacionBl(dynamic sesion = null)
        {
            _sesion = sesion;
        }

        /// <summary>
        /// Starts the approval of model.LegalizacionId for budget model.PresupuestoId; on success
        /// Result holds the new pro_aprobaciones id and State is Commited.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            var transaction = new Transaction();
            try
            {
                // These four lookups run before any database transaction is opened, so they read
                // committed data only and change nothing if a later check fails.
                var versionPresupuestoId = PresupuestoBl.ConsultarVersionPresupuestoId(model.PresupuestoId);
                var empresaId = PresupuestoBl.ConsultarEmpresaId(model.PresupuestoId);
                var clienteId = PresupuestoBl.ConsultarClienteId(model.PresupuestoId);
                var centroCostoId = PresupuestoBl.ConsultarCentroCostoId(model.PresupuestoId);

                // The hierarchy is chosen by the budget's company, client and cost center together
                // with the Legalizacion hierarchy type, so the same budget could use a different
                // hierarchy for other approval types.
                long? jerarquiaAprobacionId = JerarquiaAprobacionBl.ConsultarJerarquiaAprobacionId(empresaId, clienteId, centroCostoId, JerarquiaAprobacionBl.JerarquiaAprobacionTipo.Legalizacion);
                // Each of the three configuration checks returns with only a Message and without
                // setting State to Commited, which is how a caller can tell nothing was written.
                if (!jerarquiaAprobacionId.HasValue)
                {
                    transaction.Message = "No se ha parametrizado la jerarquía de aprobación, comuníquese en el administrador.";
                    return transaction;
                }

                // Without groups the group copy below would insert nothing, leaving an approval
                // that no user could ever answer.
                if (!JerarquiaAprobacionBl.ExistenGruposPorJerarquiaAprobacionId(jerarquiaAprobacionId.Value))
                {
                    transaction.Message = "No se ha parametrizado los grupos de la jerarquía de aprobación para esta rentabilidad, comuníquese en el administrador.";
                    return transaction;
                }

                // Users are checked separately because a hierarchy can have groups whose member
                // lists are still empty.
                if (!JerarquiaAprobacionBl.ExistenGruposUsuariosPorJerarquiaAprobacionId(jerarquiaAprobacionId.Value))
                {
                    transaction.Message = "No se ha parametrizado los usuarios de la jerarquía de aprobación para esta rentabilidad, comuníquese en el administrador.";
                    return transaction;
                }

                // Every write from here to the commit shares this dbTransaction, so the state
                // change, the new version and the three inserts persist together or not at all.
                var dbTransaction = ADB.GetTransaction();
                try
                {
                    // The legalization goes to EnAprobacion first; Responder later refuses to act
                    // on a legalization in any other state.
                    LegalizacionBl.CambiarEstadoLegalizacion(model.LegalizacionId, LegalizacionBl.TipoEstadoLegalizacion.EnAprobacion, _sesion, dbTransaction);

                    // A new version is created, set to the same EnAprobacion state, and then
                    // passed with the legalization to CambairVersionAntualLegalizacion; the same
                    // three-step pattern recurs for rejection and approval in Responder.
                    var nuevaVersionLegalizacion = LegalizacionBl.CrearNuevaVersionLegalizacion(model.LegalizacionId, _sesion, dbTransaction);
                    LegalizacionBl.CambiarEstadoVersionLegalizacion(nuevaVersionLegalizacion, LegalizacionBl.TipoEstadoLegalizacion.EnAprobacion, _sesion, dbTransaction);

                    LegalizacionBl.CambairVersionAntualLegalizacion(model.LegalizacionId, 
                        nuevaVersionLegalizacion, 
                        _sesion, 
                        dbTransaction);

                    // Header row of the approval: it records the budget, its current version, the
                    // hierarchy and its type, a Pendiente status, the legalization and the sending
                    // user; the enum members' GetHashCode values are used as the numeric ids
                    // stored in these columns.
                    string insertQuery = @"INSERT INTO pro_aprobaciones (ProPresupuestoId,ProPresupuestoVersionId,GesJerarquiaAprobacionId,GenJerarquiaAprobacionTipoId,GenAprobacionStatusId,ProLegalizacionId,GesUsuarioId)
                        VALUES (@PresupuestoId,@PresupuestoVersionId,@JerarquiaAprobacionId,@JerarquiaAprobacionTipoId,@AprobacionStatusId,@ProLegalizacionId,@UsuarioId )";
                    var insert = new { PresupuestoId = model.PresupuestoId, PresupuestoVersionId = versionPresupuestoId, JerarquiaAprobacionId = jerarquiaAprobacionId, JerarquiaAprobacionTipoId = JerarquiaAprobacionBl.JerarquiaAprobacionTipo.Legalizacion.GetHashCode(), AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode(), ProLegalizacionId = model.LegalizacionId, UsuarioId = _sesion.Id };
                    // The generated approval id returned here keys both copy inserts below and is
                    // the method's Result.
                    long? insertAprobacion = ADB.Insert(insertQuery, insert, dbTransaction);

                    // Copies each active (Estado = 1) group of the hierarchy into this approval
                    // with its name and order, all starting as Pendiente; later changes to the
                    // hierarchy do not affect approvals already created.
                    string insertGruposQuery = @"INSERT INTO pro_aprobaciones_grupos (ProAprobacionId,GesJerarquiaAprobacionGrupoId,Nombre,Orden,GenAprobacionStatusId)
                        SELECT @AprobacionId,Id,Nombre,Orden,@AprobacionStatusId
                        FROM ges_jerarquias_aprobaciones_grupos
                        WHERE GesJerarquiaAprobacionId = @JerarquiaAprobacionId AND Estado = 1";
                    var insertGrupos = new { AprobacionId = insertAprobacion, JerarquiaAprobacionId = jerarquiaAprobacionId, AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode() };
                    long? insertGruposAprobacion = ADB.Insert(insertGruposQuery, insertGrupos, dbTransaction);

                    // The join on ppag.ProAprobacionId = @AprobacionId ties each hierarchy user to
                    // the group copy just made for this approval, so this insert must run after
                    // the group insert; users of inactive groups find no copy and are left out.
                    string insertGruposUsuariosQuery = @"INSERT INTO pro_aprobaciones_grupos_usuarios (ProAprobacionId,ProAprobacionGrupoId,GesUsuarioId,GenAprobacionStatusId)
                        SELECT @AprobacionId,ppag.Id,gjagu.GesUsuarioId,@AprobacionStatusId
                        FROM ges_jerarquias_aprobaciones_grupos_usuarios gjagu INNER JOIN pro_aprobaciones_grupos ppag ON ppag.GesJerarquiaAprobacionGrupoId = gjagu.GesJerarquiaAprobacionGrupoId AND ppag.ProAprobacionId = @AprobacionId
                        WHERE gjagu.GesJerarquiaAprobacionId = @JerarquiaAprobacionId AND gjagu.Estado = 1";
                    var insertGruposUsuarios = new { AprobacionId = insertAprobacion, JerarquiaAprobacionId = jerarquiaAprobacionId, AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode() };
                    ADB.Insert(insertGruposUsuariosQuery, insertGruposUsuarios, dbTransaction);

                    // Commit happens only after all three inserts succeed; the success fields are
                    // set afterwards so they never describe an uncommitted write.
                    ADB.Commit(dbTransaction);
                    transaction.Result = insertAprobacion;
                    transaction.Message = "Transacción finalizada correctamente";
                    transaction.State = TransactionState.Commited;
                }
                catch (Exception)
                {
                    // Rolling back before rethrowing undoes the state and version changes too, and
                    // the outer catch turns the exception into the returned Message.
                    ADB.Rollback(dbTransaction);
                    throw;
                }
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            return transaction;
        }

        /// <summary>
        /// Pages the legalization approvals waiting on the session user; Result is a List&lt;T&gt;
        /// and RecordsTotal is the unpaged count used by the grid.
        /// </summary>
        public Transaction Listar<T>(RequestDT request, long? estado)
        {
            var transaction = new Transaction();
            try
            {
                // Consulta contando los registros sin limites (Paginación de datos).
                var sqlSelectCount = "SELECT COUNT(1)";
                // The same join and filter text feeds both the count and the page query, so
                // RecordsTotal and the rows always share one filter. GrupoPendienteEnTurno from
                // AprobacionBl is inserted as the group source, and the user join keeps only the
                // session user's active, still pending row in that group.
                var sqlJoins = @"FROM pro_aprobaciones ppa INNER JOIN " + AprobacionBl.GrupoPendienteEnTurno + @" ppag ON ppag.ProAprobacionId = ppa.Id 
                INNER JOIN pro_aprobaciones_grupos_usuarios ppagu ON ppagu.ProAprobacionGrupoId = ppag.Id AND ppagu.GesUsuarioId = @UsuarioId AND ppagu.GenAprobacionStatusId = @AprobacionStatusId AND ppagu.Estado = 1 
                INNER JOIN gen_aprobaciones_status gas ON gas.Id = ppa.GenAprobacionStatusId 
                INNER JOIN pro_presupuestos pp ON ppa.ProPresupuestoId = pp.Id 
                INNER JOIN pro_presupuestos_versiones ppv ON ppa.ProPresupuestoVersionId = ppv.Id 
                INNER JOIN ges_empresas ge ON ge.Id = pp.GesEmpresaId 
                INNER JOIN ges_clientes gc ON gc.Id = pp.GesClienteId 
                INNER JOIN tra_ordenes_trabajo tot ON tot.Id = pp.TraOrdenTrabajoId 
                INNER JOIN ges_clientes_productos gcp ON gcp.Id = tot.GesClienteProductoId 
                INNER JOIN ges_usuarios gu ON gu.Id = ppa.GesUsuarioId 
                INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId 
                INNER JOIN pro_presupuestos_legalizaciones ppl ON ppl.Id = ppa.ProLegalizacionId 
                INNER JOIN pro_presupuestos_legalizaciones_versiones pplv ON ppl.Id=pplv.ProPresupuestoLegalizacionId AND ppl.ProPresupuestoLegalizacionVersionId=pplv.Id
                INNER JOIN gen_estados_legalizaciones gel ON gel.Id = ppl.GenLegalizacionEstadoId ";
                // Only approvals of the Legalizacion hierarchy type are listed, even though
                // pro_aprobaciones also holds other approval types.
                var sqlWheres = "WHERE ppa.GenJerarquiaAprobacionTipoId = @JerarquiaAprobacionTipoId";
                var search = request.search.value;
                // The search clause is added only when a search value is present, matching budget
                // id, company, product, work order code, sender name, advance id or legalization
                // id.
                if (search != null) sqlWheres += " AND (ppa.ProPresupuestoId LIKE @Search OR ge.NombreComercial LIKE @Search OR gcp.Nombre LIKE @Search OR tot.Codigo LIKE @Search OR gp.NombreCompleto LIKE @Search OR ppl.ProPresupuestoAnticipoId  LIKE @Search OR ppl.Id LIKE @Search)  ";
                // Estado filters by approval status id; when it is null every status is listed.
                if (estado != null) sqlWheres += " AND gas.id  = @Estado ";

                var sql = sqlSelectCount + " " + sqlJoins + " " + sqlWheres;
                // The search is wrapped for a substring match: "45" becomes "%45%", so budget 1452
                // or order OT-045 both match. With no search the parameter is still sent as "%%"
                // but no clause uses it.
                var search2 = "%" + search + "%";
                var jaTipo = JerarquiaAprobacionBl.JerarquiaAprobacionTipo.Legalizacion.GetHashCode();
                var eStatusPendiente = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode();
                var data = new { Search = search2, JerarquiaAprobacionTipoId = jaTipo, AprobacionStatusId = eStatusPendiente, UsuarioId = _sesion.Id, Estado = estado };
                // Counts without ordering or limit so the grid can show the full total next to one
                // page.
                var recordsTotal = ADB.Query<int>(sql, data);

                var result = new List<T>();
                // When the count is zero the row query is skipped and Result stays an empty list.
                if (recordsTotal > 0)
                {
                    // Consultar registros
                    var selectQuery = @"SELECT ppa.Id AS Id, ppag.Id AS AprobacionPresupuestoGrupoId, ppagu.Id AS AprobacionPresupuestoGrupoUsuarioId, ppa.ProPresupuestoId AS PresupuestoId, ge.NombreComercial AS Empresa, gc.NombreComercial AS Cliente, gcp.Nombre AS Producto, tot.Codigo AS OrdenTrabajo, gp.NombreCompleto AS EnviadoPor, ppa.FechaHora AS FechaHora, gas.Nombre AS Estado, ppa.GenAprobacionStatusId AS EstadoId, ppl.ProPresupuestoAnticipoId AS AnticipoId, ppl.Id AS LegalizacionId, pplv.Version, ppl.TotalValor, ppl.TotalImpuestos, ppl.Total, gel.Nombre as EstadoLegalizacion ";
                    // Ordering and limit text come already built from the request and are appended
                    // after the filters, in that order, as SQL requires.
                    var sqlLimit = request.SqlLimit;
                    var sqlOrder = request.SqlOrder;
                    var _sql = selectQuery + " " + sqlJoins + " " + sqlWheres + " " + sqlOrder + " " + sqlLimit;
                    result = ADB.QueryList<T>(_sql, data);
                }
                // The transaction is replaced rather than filled in, so a successful listing
                // carries no Message.
                transaction = new Transaction()
                {
                    Result = result,
                    RecordsTotal = recordsTotal,
                    State = TransactionState.Commited
                };
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            return transaction;
        }

        /// <summary>
        /// Records the session user's answer (model.AprobacionStatusId with model.Observaciones) on
        /// the group-user row model.AprobacionPresupuestoGrupoUsuarioId; Result is the approval id.
        /// </summary>
        public Transaction Responder(dynamic model)
        {
            // EJECUTA TRANSACCION - INICIO
            var transaction = new Transaction();
            try
            {
                var aprobacionUsuarioId = model.AprobacionPresupuestoGrupoUsuarioId;
                long usuarioId = _sesion.Id;
                var estado = model.AprobacionStatusId;

                // The group-user row must belong to the session user; otherwise nothing is written
                // and the user is asked to refresh, since the page may show an answer slot that is
                // no longer theirs.
                var usuarioValido = AprobacionGrupoUsuarioBl.ValidarUsuario(aprobacionUsuarioId, usuarioId);
                if (!usuarioValido)
                {
                    transaction.Message = "Ocurrio un error, por favor vuelva actualizar la página.";
                    return transaction;
                }

                // These checks walk the chain from group-user row to group, approval, budget,
                // budget version and budget state; a missing link at any step stops the method
                // with the same generic message.
                long? aprobacionGrupoId = AprobacionGrupoBl.ConsultarIdPorAprobacionGrupoUsuarioId(aprobacionUsuarioId);
                if (aprobacionGrupoId == null)
                {
                    transaction.Message = "Ocurrio un error, comuníquese con el administrador.";
                    return transaction;
                }

                var presupuestoAprobacionId = AprobacionBl.ConsultarIdPorAprobacionGrupoId(aprobacionGrupoId.Value);
                if (presupuestoAprobacionId == null)
                {
                    transaction.Message = "Ocurrio un error, comuníquese con el administrador.";
                    return transaction;
                }

                var presupuestoId = AprobacionBl.ConsultarPresupuestoId(presupuestoAprobacionId.Value);
                if (presupuestoId == null)
                {
                    transaction.Message = "Ocurrio un error, comuníquese con el administrador.";
                    return transaction;
                }
                
                // The version id is fetched only to confirm it exists; it is not used later.
                long? versionPresupuestoId = PresupuestoBl.ConsultarVersionPresupuestoId(presupuestoId.Value);
                if (versionPresupuestoId == null)
                {
                    transaction.Message = "Ocurrio un error, comuníquese con el administrador.";
                    return transaction;
                }

                long? presupuestoEstadoId = PresupuestoBl.ConsultarEstadoPresupuestoId(presupuestoId.Value);
                if (presupuestoEstadoId == null)
                {
                    transaction.Message = "Ocurrio un error, comuníquese con el administrador.";
                    return transaction;
                }

                // Answers are refused while the budget is in any of these twelve states: initial,
                // pending approval of any kind, rejected, closed, pending or completed
                // cancellation, or unapproved quotation.
                if (presupuestoEstadoId.Value == EstadoPresupuesto.InicialsinAprobar.GetHashCode() ||
                   presupuestoEstadoId.Value == EstadoPresupuesto.PendienteDeAprobacion.GetHashCode() ||
                   presupuestoEstadoId.Value == EstadoPresupuesto.PendienteDeAprobacionCliente.GetHashCode() ||
                   presupuestoEstadoId.Value == EstadoPresupuesto.Rechazado.GetHashCode() ||
                   presupuestoEstadoId.Value == EstadoPresupuesto.RechazadoPorCliente.GetHashCode() ||
                   presupuestoEstadoId.Value == EstadoPresupuesto.Cerrado.GetHashCode() ||
                   presupuestoEstadoId.Value == EstadoPresupuesto.CierreRechazado.GetHashCode() ||
                   presupuestoEstadoId.Value == EstadoPresupuesto.PendienteDeCancelacion.GetHashCode() ||
                   presupuestoEstadoId.Value == EstadoPresupuesto.Cancelado.GetHashCode() ||
                   presupuestoEstadoId.Value == EstadoPresupuesto.CancelacionRechazada.GetHashCode() ||
                   presupuestoEstadoId.Value == EstadoPresupuesto.CotizacionSinAprobar.GetHashCode() ||
                   presupuestoEstadoId.Value == EstadoPresupuesto.CotizacionPendientePorAprobar.GetHashCode()
                   )
                {
                    transaction.Message = "No es posible realizar la legalizacion en el actual estado del presupuesto";
                    return transaction;
                }

                // The three legalization lookups use .Value directly, so a missing legalization,
                // state or advance raises an exception that the outer catch turns into the
                // Message.
                var legalizacionId = LegalizacionBl.ConsultarLegalizacionId(presupuestoAprobacionId.Value);
                long? estadoLegalizacion = LegalizacionBl.ConsultarEstadoLegalizacion(legalizacionId.Value);
                var anticipoId=LegalizacionBl.ConsultarAnticipoId(legalizacionId.Value);


                // Only a legalization still EnAprobacion can be answered, so a second answer after
                // it was approved or rejected is refused here.
                if (estadoLegalizacion.Value != LegalizacionBl.TipoEstadoLegalizacion.EnAprobacion.GetHashCode())
                {
                    transaction.Message = "La legalización no se encuentra en estado 'En aprobación'";
                    return transaction;
                }

                // The next pending group is looked up from the current group before anything is
                // written, so the result reflects the state before this answer is recorded.
                var nuevaAprobacionGrupoId = AprobacionGrupoBl.ConsultarAprobacionGrupoIdSiguientePendienteAprobacion(aprobacionGrupoId.Value);

                var dbTransaction = ADB.GetTransaction();
                try
                {
                    // The user's answer is stored and then copied to the whole group, so within a
                    // group a single member's answer decides the group's status.
                    AprobacionGrupoUsuarioBl.Responder(aprobacionUsuarioId, estado, model.Observaciones, dbTransaction);
                    AprobacionGrupoBl.CambiarStatus(aprobacionGrupoId.Value, estado, dbTransaction);

                    // Rejection path: the legalization and a fresh version go to Rechazado, and
                    // the approval header takes the rejected status, which ends the approval.
                    if (estado == AprobacionBl.AprobacionStatus.Rechazado.GetHashCode())
                    {
                        LegalizacionBl.CambiarEstadoLegalizacion(legalizacionId.Value, LegalizacionBl.TipoEstadoLegalizacion.Rechazado, _sesion, dbTransaction);

                        var nuevaVersionLegalizacion = LegalizacionBl.CrearNuevaVersionLegalizacion(legalizacionId.Value, _sesion, dbTransaction);
                        LegalizacionBl.CambiarEstadoVersionLegalizacion(nuevaVersionLegalizacion, 
                            LegalizacionBl.TipoEstadoLegalizacion.Rechazado, 
                            _sesion, 
                            dbTransaction);

                        LegalizacionBl.CambairVersionAntualLegalizacion(legalizacionId.Value, nuevaVersionLegalizacion, _sesion, dbTransaction);
                        transaction.Message = "Transacción finalizada Correctamente.";
                        AprobacionBl.CambiarStatus(presupuestoAprobacionId.Value, estado, dbTransaction);
                    }
                    else if (nuevaAprobacionGrupoId == null)
                    {
                        LegalizacionBl.CambiarEstadoLegalizacion(legalizacionId.Value, LegalizacionBl.TipoEstadoLegalizacion.Aprobado, _sesion, dbTransaction);
                        var nuevaVersionLegalizacion = LegalizacionBl.CrearNuevaVersionLegalizacion(legalizacionId.Value, _sesion, dbTransaction);
                        LegalizacionBl.CambiarEstadoVersionLegalizacion(nuevaVersionLegalizacion,
                            LegalizacionBl.TipoEstadoLegalizacion.Aprobado,
                            _sesion,
                            dbTransaction);

                        LegalizacionBl.CambairVersionAntualLegalizacion(legalizacionId.Value, nuevaVersionLegalizacion, _sesion, dbTransaction);
                        LegalizacionBl.ActualizarValoresLegalizadoAnticipo(anticipoId.Value, legalizacionId.Value, _sesion, dbTransaction);
                        AnticipoBl.CambiarEstadoAnticipo(anticipoId.Value, PresupuestoItemAnticipoBl.TipoEstadoAnticipo.Legalizado, _sesion, dbTransaction);
                        transaction.Message = "Transacción finalizada Correctamente.";
                        AprobacionBl.CambiarStatus(presupuestoAprobacionId.Value, estado, dbTransaction);
                    }
                    // When neither branch runs, only the user and group rows change and the
                    // approval stays pending for the next group; the success message is set in all
                    // three cases.
                    transaction.Message = "Transacción finalizada Correctamente.";

                    // Commit covers the answer, the group status and whichever closing branch ran;
                    // any failure above rolls all of them back.
                    ADB.Commit(dbTransaction);
                    transaction.Result = presupuestoAprobacionId;
                    transaction.State = TransactionState.Commited;
                }
                catch (Exception)
                {
                    ADB.Rollback(dbTransaction);
                    throw;
                }
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            return transaction;
        }

        /// <summary>
        /// Returns name, business email and personal email of the users still pending in the group
        /// selected by GrupoPendienteEnTurno for one approval. It finds nobody once the approval
        /// itself is no longer Pendiente or is inactive. The LEFT JOIN to employees keeps users
        /// without an employee record, whose business email comes back empty.
        /// </summary>
        public Transaction ListarUsuariosSiguientesPendientesPorAprobar<T>(long presupuestoAprobacionId)
        {
            var transaction = new Transaction();
            try
            {
                var sqlSelect = @"SELECT gp.NombreCompleto AS NombreCompleto, ge.CorreoEmpresarial AS CorreoEmpresarial, gp.Correo AS CorreoPersonal FROM pro_aprobaciones ppa 
                INNER JOIN " + AprobacionBl.GrupoPendienteEnTurno + @" ppag ON ppag.ProAprobacionId = ppa.Id 
                INNER JOIN pro_aprobaciones_grupos_usuarios ppagu ON ppagu.ProAprobacionGrupoId = ppag.Id AND ppagu.GenAprobacionStatusId = @AprobacionStatusId AND ppagu.Estado = 1 
                INNER JOIN ges_usuarios gu ON gu.Id = ppagu.GesUsuarioId 
                INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId 
                LEFT JOIN ges_empleados ge ON ge.GesPersonaId = gp.Id 
                WHERE ppa.Id = @PresupuestoAprobacionId AND ppa.GenAprobacionStatusId = @AprobacionStatusId AND ppa.Estado = 1";
                var data = new { PresupuestoAprobacionId = presupuestoAprobacionId, AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode() };
                var result = ADB.QueryList<T>(sqlSelect, data);
                transaction.State = TransactionState.Commited;
                transaction.Result = result;
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            return transaction;
        }

        /// <summary>
        /// Reads one approval with its budget, company, client, product, work order, sender and
        /// current legalization version; the employee LEFT JOIN makes the business email optional
        /// while every other join is required, so a missing related row yields no result.
        /// </summary>
        public Transaction Consultar<T>(long presupuestoAprobacionId)
        {
            var transaction = new Transaction();
            try
            {
                // The budget type join selects no column, but as an inner join it still drops
                // budgets without a matching type row.
                var sqlSelect = @"SELECT ppa.Id AS Id, ppa.ProPresupuestoId AS PresupuestoId, ge.NombreComercial AS Empresa, gc.NombreComercial AS Cliente, gcp.Nombre AS Producto, tot.Codigo AS OrdenTrabajo, gp.NombreCompleto AS EnviadoPor, gp.Correo AS CorreoPersonal, gem.CorreoEmpresarial AS CorreoEmpresarial, ppa.FechaHora AS FechaHora, ppl.ProPresupuestoAnticipoId as AnticipoId, ppl.Id as LegalizacionId, pplv.Version, ppl.TotalValor, ppl.TotalImpuestos, ppl.Total, gel.Nombre as EstadoLegalizacion
                FROM pro_aprobaciones ppa 
                INNER JOIN pro_presupuestos pp ON ppa.ProPresupuestoId = pp.Id 
                INNER JOIN pro_presupuestos_versiones ppv ON ppa.ProPresupuestoVersionId = ppv.Id 
                INNER JOIN gen_presupuestos_tipos gpt ON gpt.Id = pp.GenPresupuestoTipoId 
                INNER JOIN ges_empresas ge ON ge.Id = pp.GesEmpresaId 
                INNER JOIN ges_clientes gc ON gc.Id = pp.GesClienteId                 
                INNER JOIN tra_ordenes_trabajo tot ON tot.Id = pp.TraOrdenTrabajoId 
                INNER JOIN ges_clientes_productos gcp ON gcp.Id = tot.GesClienteProductoId 
                INNER JOIN ges_usuarios gu ON gu.Id = ppa.GesUsuarioId 
                INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId 
                INNER JOIN pro_presupuestos_legalizaciones ppl ON ppl.Id = ppa.ProLegalizacionId
                INNER JOIN pro_presupuestos_legalizaciones_versiones pplv ON ppl.Id=pplv.ProPresupuestoLegalizacionId AND ppl.ProPresupuestoLegalizacionVersionId=pplv.Id
                INNER JOIN gen_estados_legalizaciones gel ON gel.Id = ppl.GenLegalizacionEstadoId
                LEFT JOIN ges_empleados gem ON gem.GesPersonaId = gp.Id 
                WHERE ppa.Id = @PresupuestoAprobacionId LIMIT 1";
                var data = new { PresupuestoAprobacionId = presupuestoAprobacionId };
                var result = ADB.Query<T>(sqlSelect, data);
                transaction.State = TransactionState.Commited;
                transaction.Result = result;
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            return transaction;
        }

        /// <summary>
        /// Pages the answer history of all group-user rows for one legalization. It covers every
        /// Legalizacion-type approval created for it, so a legalization sent to approval again
        /// after a rejection shows the rows of each round.
        /// </summary>
        public Transaction ListarJerarquia<T>(long legalizacionId, RequestDT request)
        {
            var transaction = new Transaction();
            try
            {
                var sqlSelect = @"SELECT COUNT(1)";
                var sqlJoins = @"FROM pro_aprobaciones_grupos_usuarios ppagu 
                INNER JOIN ges_usuarios gu ON gu.Id = ppagu.GesUsuarioId 
                INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId
                INNER JOIN pro_aprobaciones_grupos ppag ON ppagu.ProAprobacionGrupoId = ppag.Id 
                INNER JOIN pro_aprobaciones ppa ON ppag.ProAprobacionId = ppa.Id AND ppa.GenJerarquiaAprobacionTipoId = @JerarquiaAprobacionTipoId 
                AND ppa.ProLegalizacionId = @LegalizacionId ";
                // WHERE 1 = 1 only gives the shared SQL a WHERE keyword, since every filter sits
                // in the join conditions.
                var sqlWheres = "WHERE 1 = 1";
                var sql = sqlSelect + " " + sqlJoins + " " + sqlWheres;
                var data = new { LegalizacionId = legalizacionId, JerarquiaAprobacionTipoId = JerarquiaAprobacionBl.JerarquiaAprobacionTipo.Legalizacion.GetHashCode() };
                // Rows are fetched only when the count is above zero, as in Listar.
                var recordsTotal = ADB.Query<int>(sql, data);

                var result = new List<T>();
                if (recordsTotal > 0)
                {
                    // Both the group status and each user's own status are returned, because a
                    // group's status follows whichever member answered, while the other members'
                    // rows keep their own.
                    var selectQuery = "SELECT DISTINCT ppag.Orden AS Orden,ppag.Nombre AS Grupo,gp.NombreCompleto AS Persona,ppag.GenAprobacionStatusId AS GrupoStatusId,ppagu.GenAprobacionStatusId AS GrupoUsuarioStatusId,ppagu.Observacion AS Observacion,ppagu.FechaHoraRespuesta AS FechaHoraRespuesta";
                    var sqlLimit = request.SqlLimit;
                    var sqlOrder = request.SqlOrder;
                    var _sql = selectQuery + " " + sqlJoins + " " + sqlWheres + " " + sqlOrder + " " + sqlLimit;
                    result = ADB.QueryList<T>(_sql, data);
                }
                transaction = new Transaction()
                {
                    Result = result,
                    RecordsTotal = recordsTotal,
                    State = TransactionState.Commited
                };
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            return transaction;
        }

        /// <summary>
        /// Reads the status id of one active approval as a nullable long; Result carries that
        /// value, and the method sets no Message on success.
        /// </summary>
        public Transaction ConsultarStatus(long aprobacionPresupuestoId)
        {
            var transaction = new Transaction();
            try
            {
                var sqlSelect = "SELECT GenAprobacionStatusId AS AprobacionStatusId FROM pro_aprobaciones WHERE Id = @AprobacionPresupuestoId AND Estado = 1 LIMIT 1";
                var data = new { AprobacionPresupuestoId = aprobacionPresupuestoId };
                var result = ADB.Query<long?>(sqlSelect, data);
                transaction.Result = result;
                transaction.State = TransactionState.Commited;
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            return transaction;
        }
    }
}
