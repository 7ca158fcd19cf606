/*
 * Runs internal budget approval. Crear opens an approval for a budget by copying the approval
 * hierarchy that matches the budget's company, client, cost center and gross profitability into
 * group and user rows owned by that approval. Responder records one approver's answer and then
 * either closes the approval or leaves it pending for the next group. The other methods list or
 * read those rows for screens and notifications. Every public method returns a Transaction whose
 * State becomes Ok only on success, and any exception becomes its Message instead of propagating.
 */
using BL.Gestion;
using PPE.Utils;
using System;
using System.Collections.Generic;
using BL.General;
using DAL;

namespace BL.Produccion
{
    /// <summary>
    /// Keeps no state except the session, whose Id is the acting user in Crear, Listar and
    /// Responder.
    /// </summary>
    public class AprobacionPresupuestoBl
    {
        /// <summary>
        /// Accessed dynamically. When no session was given, reading _sesion.Id throws at runtime,
        /// and the catch blocks turn that error into the returned Message.
        /// </summary>
        dynamic _sesion;

        public AprobacionPresupuestoBl(object sesion = null)
        {
            _sesion = sesion;
        }

        /// <summary>
        /// On success, Result holds the new pro_aprobaciones id. Each configuration gap found
        /// before the database transaction opens returns early with only Message set and nothing
        /// written.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            Transaction objTransaction = new Transaction();
            try
            {
                // Despite its name, this holds the budget's current version id from
                // ConsultarVersionPresupuestoId. It is stored as ProPresupuestoVersionId and
                // passed to CrearInterna.
                var presupuestoId = PresupuestoBl.ConsultarVersionPresupuestoId(model.PresupuestoId);
                var empresaId = PresupuestoBl.ConsultarEmpresaId(model.PresupuestoId);
                var clienteId = PresupuestoBl.ConsultarClienteId(model.PresupuestoId);
                var centroCostoId = PresupuestoBl.ConsultarCentroCostoId(model.PresupuestoId);

                // The hierarchy is looked up by company, client and cost center for the
                // internal-budget type. A null id means no hierarchy matches that combination.
                long? jerarquiaAprobacionId = JerarquiaAprobacionBl.ConsultarJerarquiaAprobacionId(empresaId, clienteId, centroCostoId,
                    JerarquiaAprobacionBl.JerarquiaAprobacionTipo.PresupuestoInterno);

                if (jerarquiaAprobacionId == null)
                {
                    objTransaction.Message = "No se ha parametrizado la jerarquía de aprobación, comuníquese en el administrador.";
                    return objTransaction;
                }

                // The gross profitability is read here because the position lookup further down
                // needs it.
                var rentabilidadBruta = PresupuestoBl.ConsultarRentabilidadBruta(model.PresupuestoId);

                // Both existence checks take only the hierarchy id, not the profitability
                // position. Groups can therefore exist for the hierarchy while none match the
                // position, so that case is checked once the position is known.
                if (!JerarquiaAprobacionBl.ExistenGruposPorJerarquiaAprobacionId((long)jerarquiaAprobacionId))
                {
                    objTransaction.Message = "No se ha parametrizado los grupos de la jerarquía de aprobación para esta rentabilidad, comuníquese en el administrador.";
                    return objTransaction;
                }

                if (!JerarquiaAprobacionBl.ExistenGruposUsuariosPorJerarquiaAprobacionId((long)jerarquiaAprobacionId))
                {
                    objTransaction.Message = "No se ha parametrizado los usuarios de la jerarquía de aprobación para esta rentabilidad, comuníquese en el administrador.";
                    return objTransaction;
                }

                // Maps the gross profitability to a position in the hierarchy. The position is
                // stored on the approval and decides which template groups get copied.
                var posicionRentabilidad = JerarquiaAprobacionBl.ConsultarJerarquiaAprobacionRentabilidadPosicion((long)jerarquiaAprobacionId, rentabilidadBruta);
                if (!JerarquiaAprobacionBl.ExistenGruposPorPosicionRentabilidad((long)jerarquiaAprobacionId, posicionRentabilidad))
                {
                    objTransaction.Message = "No se ha parametrizado los grupos de la jerarquía de aprobación para esta rentabilidad, comuníquese en el administrador.";
                    return objTransaction;
                }
                // The new version and all three inserts share this transaction, so a failure in
                // any of them is rolled back together.
                object transaction = DAL.ADB.GetTransaction();
                try
                {
                    // Creates an internal version in state PendienteDeAprobacion before the
                    // approval rows are written, inside the same transaction.
                    PresupuestoVersionBl.CrearInterna(model.PresupuestoId, presupuestoId, PresupuestoBl.EstadoPresupuesto.PendienteDeAprobacion, _sesion, transaction);

                    const string queryAprobacion = "INSERT INTO pro_aprobaciones (ProPresupuestoId,ProPresupuestoVersionId,GesJerarquiaAprobacionId,GenJerarquiaAprobacionTipoId,GenAprobacionStatusId,GesUsuarioId,PosicionRentabilidad) " +
                    "VALUES (@PresupuestoId,@PresupuestoVersionId,@JerarquiaAprobacionId,@JerarquiaAprobacionTipoId,@AprobacionStatusId,@UsuarioId,@PosicionRentabilidad)";

                    // Records the submitting session user, Pendiente status and the profitability
                    // position. The generated id links the group and user rows inserted next.
                    // GetHashCode on these enums gives the integer value that the type and status
                    // columns store.
                    var aprobacionId = DAL.ADB.Insert(queryAprobacion, new
                    {
                        PresupuestoId = model.PresupuestoId,
                        PresupuestoVersionId = presupuestoId,
                        JerarquiaAprobacionId = jerarquiaAprobacionId,
                        JerarquiaAprobacionTipoId = JerarquiaAprobacionBl.JerarquiaAprobacionTipo.PresupuestoInterno.GetHashCode(),
                        AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode(),
                        UsuarioId = _sesion.Id,
                        PosicionRentabilidad = posicionRentabilidad
                    }, transaction);

                    // Copies only active template groups at this position, each starting as
                    // Pendiente. Nombre and Orden are copied, so this approval keeps its own group
                    // order after the template is edited. The returned value is not used further.
                    const string queryAprobacionGrupo = "INSERT INTO pro_aprobaciones_grupos (ProAprobacionId,GesJerarquiaAprobacionGrupoId,Nombre,Orden,GenAprobacionStatusId) " +
                    "SELECT @AprobacionId,Id,Nombre,Orden,@AprobacionStatusId FROM ges_jerarquias_aprobaciones_grupos WHERE GesJerarquiaAprobacionId = @JerarquiaAprobacionId AND PosicionRentabilidad = @PosicionRentabilidad AND Estado = 1";

                    var aprobacionPresupuestoGrupoId = DAL.ADB.Insert(queryAprobacionGrupo, new
                    {
                        AprobacionId = aprobacionId,
                        JerarquiaAprobacionId = jerarquiaAprobacionId,
                        PosicionRentabilidad = posicionRentabilidad,
                        AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode()
                    }, transaction);

                    // Users are copied by joining template group users to the groups just copied
                    // for this approval. This drops users whose group is at another position and
                    // points each row at the approval's own group id. The query therefore has to
                    // run after the group insert.
                    const string queryAprobacionGrupoUsuario = "INSERT INTO pro_aprobaciones_grupos_usuarios (ProAprobacionId,ProAprobacionGrupoId,GesUsuarioId,GenAprobacionStatusId) " +
                    "SELECT @AprobacionId,ppag.Id,gjagu.GesUsuarioId,@AprobacionStatusId FROM ges_jerarquias_aprobaciones_grupos_usuarios gjagu " +
                    "INNER JOIN pro_aprobaciones_grupos ppag ON ppag.GesJerarquiaAprobacionGrupoId = gjagu.GesJerarquiaAprobacionGrupoId AND ppag.ProAprobacionId = @AprobacionId WHERE gjagu.GesJerarquiaAprobacionId = @JerarquiaAprobacionId AND gjagu.Estado = 1";

                    DAL.ADB.Insert(queryAprobacionGrupoUsuario, new
                    {
                        AprobacionId = aprobacionId,
                        JerarquiaAprobacionId = jerarquiaAprobacionId,
                        AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode()
                    }, transaction);

                    // Result and State are set only after the commit succeeds, so Ok is never
                    // reported for uncommitted rows.
                    DAL.ADB.Commit(transaction);

                    objTransaction.Result = aprobacionId;
                    objTransaction.Message = "Transacción finalizada correctamente";
                    objTransaction.State = TransactionState.Ok;
                }
                catch (Exception ex)
                {
                    // Rolls back before rethrowing, so the outer catch reports the error with
                    // nothing half-written.
                    DAL.ADB.Rollback(transaction);
                    throw;
                }
            }
            catch (Exception ex)
            {
                // State is left unset here, so callers should test State rather than Message,
                // which Crear also fills on success.
                objTransaction.Message = ex.Message;
            }

            return objTransaction;
        }

        /// <summary>
        /// Server-side paged list of approvals that still wait on the session user. It counts the
        /// matches first and fetches a page only when the count is above zero, otherwise returning
        /// an empty list.
        /// </summary>
        public Transaction Listar<T>(RequestDT request, long? estado)
        {
            Transaction objTransaction = new Transaction();
            try
            {
                var joinQuery = "SELECT COUNT(1)";
                // The derived table keeps, for each approval, the pending group with the lowest
                // Orden. The user join then keeps only approvals where the current
                // user still has a pending row in that group.
                var fromQuery = "FROM pro_aprobaciones ppa INNER JOIN " +
                    AprobacionBl.GrupoPendienteEnTurno + " ppag ON ppag.ProAprobacionId = ppa.Id " +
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
                // Restricts the list to internal-budget approvals, which is the only type Crear
                // writes.
                var whereQuery = " WHERE ppa.GenJerarquiaAprobacionTipoId = @JerarquiaAprobacionTipoId ";

                // The search clause is added only when a search value is given. One parameter is
                // matched against budget id, company, client, work order code, product and
                // submitter name. For example, "12" becomes "%12%" and matches any of those fields
                // containing 12.
                if (request.search.value != null)
                {
                    whereQuery += " AND (ppa.ProPresupuestoId LIKE @Search OR ge.NombreComercial LIKE @Search OR gc.NombreComercial LIKE @Search OR tot.Codigo LIKE @Search OR gcp.Nombre LIKE @Search OR gp.NombreCompleto  LIKE @Search) ";
                }
                // estado filters on the approval's own status (gas.id). It is independent of the
                // user-row status, which the join fixes to Pendiente.
                if (estado != null)
                    whereQuery += " AND gas.id  = @Estado ";

                // The count and page queries reuse the same FROM and WHERE text and the same
                // parameters, so RecordsTotal describes the same rows the pages walk through.
                var countQuery = joinQuery + " " + fromQuery + " " + whereQuery;

                // With a null search this becomes "%%", but the parameter is then never referenced
                // because the clause was not added.
                var like = "%" + request.search.value + "%";
                var obj = new
                {
                    Search = like,
                    JerarquiaAprobacionTipoId = JerarquiaAprobacionBl.JerarquiaAprobacionTipo.PresupuestoInterno.GetHashCode(),
                    AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode(),
                    UsuarioId = _sesion.Id,
                    Estado = estado
                };

                var recordsTotal = ADB.Query<int>(countQuery, obj);

                var result = new List<T>();

                if(recordsTotal > 0)
                {
                    var query = "SELECT ppa.Id AS Id, ppag.Id AS AprobacionPresupuestoGrupoId,ppagu.Id AS AprobacionPresupuestoGrupoUsuarioId,ppa.ProPresupuestoId AS PresupuestoId, ppv.VersionInterna,ppv.VersionExterna,gpt.Nombre AS PresupuestoTipo,ge.NombreComercial AS Empresa,gc.NombreComercial AS Cliente,gcp.Nombre AS Producto,tot.Codigo AS OrdenTrabajo,gp.NombreCompleto AS EnviadoPor,ppa.FechaHora AS FechaHora,gas.Nombre AS Estado,ppa.GenAprobacionStatusId AS EstadoId";
                    // The fixed sort ignores any order the request carries. request.SqlLimit is
                    // appended last to cut out the requested page.
                    var order = "ORDER BY Estado ASC";
                    query = query + " " + fromQuery + " " + whereQuery + " " + order + " " + request.SqlLimit;

                    result = ADB.QueryList<T>(query, obj);
                }
                // RecordsTotal holds the unpaged count, while Result holds at most one page.
                objTransaction = new Transaction()
                {
                    Result = result,
                    RecordsTotal = recordsTotal,
                    State = TransactionState.Ok,
                };
            }
            catch (Exception ex)
            {
                objTransaction.Message = ex.Message;
            }

            return objTransaction;
        }

        /// <summary>
        /// Records the session user's answer on one group-user row and moves the approval on. A
        /// rejection ends it. An answer in the final group sends the budget to client approval.
        /// Otherwise the approval stays pending for the next group.
        /// </summary>
        public Transaction Responder(dynamic model)
        {
            Transaction transaction = new Transaction();
            try
            {
                // The answer status comes from the model. Any value other than Rechazado takes the
                // non-rejection branch below.
                var aprobacionGrupoUsuarioId = model.AprobacionPresupuestoGrupoUsuarioId;
                var usuarioId = (long)_sesion.Id;
                var aprobacionStatusId = model.AprobacionStatusId;

                // Stops unless the group-user row belongs to the session user, so one user cannot
                // answer on another's row. The message asks for a page reload.
                if (!AprobacionGrupoUsuarioBl.ValidarUsuario(aprobacionGrupoUsuarioId, usuarioId))
                {
                    transaction.Message = "Ocurrio un error, por favor vuelva actualizar la página.";
                    return transaction;
                }

                // The ids are walked upward from the user row to its group, approval, budget,
                // current version and budget state. Any null along the way returns a generic error
                // before anything is written.
                long? aprobacionGrupoId = AprobacionGrupoBl.ConsultarIdPorAprobacionGrupoUsuarioId(aprobacionGrupoUsuarioId);

                if (aprobacionGrupoId == null)
                {
                    transaction.Message = "Ocurrio un error, comuníquese con el administrador.";
                    return transaction;
                }

                var aprobacionId = AprobacionBl.ConsultarIdPorAprobacionGrupoId((long)aprobacionGrupoId);

                if (aprobacionId == null)
                {
                    transaction.Message = "Ocurrio un error, comuníquese con el administrador.";
                    return transaction;
                }

                var presupuestoId = AprobacionBl.ConsultarPresupuestoId((long)aprobacionId);

                if (presupuestoId == null)
                {
                    transaction.Message = "Ocurrio un error, comuníquese con el administrador.";
                    return transaction;
                }

                long? versionId = PresupuestoBl.ConsultarVersionPresupuestoId((long)presupuestoId);

                if (versionId == null)
                {
                    transaction.Message = "Ocurrio un error, comuníquese con el administrador.";
                    return transaction;
                }

                long? estadoId = PresupuestoBl.ConsultarEstadoPresupuestoId((long)presupuestoId);

                if (estadoId == null)
                {
                    transaction.Message = "Ocurrio un error, comuníquese con el administrador.";
                    return transaction;
                }

                // Only a budget still PendienteDeAprobacion can be answered, so an answer arriving
                // after a rejection or hand-off changes nothing.
                if (estadoId != PresupuestoBl.EstadoPresupuesto.PendienteDeAprobacion.GetHashCode())
                {
                    transaction.Message = "El presupuesto no se encuentra en estado 'Pendiente de Aprobación'";
                    return transaction;
                }

                // Read outside the transaction and before this group's status changes. A null
                // result is treated below as meaning this group is the final one the approval
                // needs.
                var aprobacionGrupoIdSiguiente = AprobacionGrupoBl.ConsultarAprobacionGrupoIdSiguientePendienteAprobacion((long)aprobacionGrupoId);

                object trans = ADB.GetTransaction();
                try
                {
					// The user's row gets the answer and remark, then the whole group takes the
					// same status. A single member's answer therefore decides the group.
					AprobacionGrupoUsuarioBl.Responder(aprobacionGrupoUsuarioId, aprobacionStatusId, model.Observaciones, trans);
					AprobacionGrupoBl.CambiarStatus((long)aprobacionGrupoId, model.AprobacionStatusId, trans);

                    // A rejection creates a Rechazado internal version and closes the approval as
                    // rejected, whether or not later groups remain.
                    if (model.AprobacionStatusId == AprobacionBl.AprobacionStatus.Rechazado.GetHashCode())
                    {
                        versionId = PresupuestoVersionBl.CrearInterna((long)presupuestoId, (long)versionId, PresupuestoBl.EstadoPresupuesto.Rechazado, _sesion, trans);
                        transaction.Message = "Transacción finalizada Correctamente.";

                        AprobacionBl.CambiarStatus((long)aprobacionId, model.AprobacionStatusId, trans);
                    }
                    else
                    {
						// With no following group, a new version moves the budget to
						// PendienteDeAprobacionCliente and the approval takes the answered status.
						// With a following group, only the user and group rows change and the
						// approval stays Pendiente, so the listing queries pick up that group
						// next.
						if (aprobacionGrupoIdSiguiente == null)
						{
							versionId = PresupuestoVersionBl.CrearInterna((long)presupuestoId, (long)versionId, PresupuestoBl.EstadoPresupuesto.PendienteDeAprobacionCliente, _sesion, trans);
							AprobacionBl.CambiarStatus((long)aprobacionId, model.AprobacionStatusId, trans);
						}
						
                        transaction.Message = "Transacción finalizada Correctamente.";
                    }

                    // Both branches commit here, so Ok and Result are reported only for committed
                    // changes.
                    DAL.ADB.Commit(trans);
                    // Result is the approval id, which
                    // ListarUsuariosSiguientesPendientesPorAprobar and ConsultarStatus accept.
                    transaction.Result = aprobacionId;
                    transaction.State = TransactionState.Ok;
                }
                catch (Exception ex)
                {
                    // Rolls back before rethrowing, so none of the user, group, version or
                    // approval changes survive a failure.
                    DAL.ADB.Rollback(trans);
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
        /// Returns the name, business email and personal email of users still pending in the group
        /// whose turn it is. The approval itself must be Pendiente and active, so a rejected or
        /// finished approval gives an empty list.
        /// </summary>
        public Transaction ListarUsuariosSiguientesPendientesPorAprobar<T>(long presupuestoAprobacionId)
        {
            Transaction transaction = new Transaction();
            try
            {
                // This picks the pending group with the lowest Orden. The LEFT JOIN on employees
                // keeps users who have no employee record, and for them CorreoEmpresarial comes
                // back null.
                var query = "SELECT gp.NombreCompleto AS NombreCompleto, ge.CorreoEmpresarial AS CorreoEmpresarial, gp.Correo AS CorreoPersonal FROM pro_aprobaciones ppa " +
                "INNER JOIN " + AprobacionBl.GrupoPendienteEnTurno + " ppag ON ppag.ProAprobacionId = ppa.Id " +
                "INNER JOIN pro_aprobaciones_grupos_usuarios ppagu ON ppagu.ProAprobacionGrupoId = ppag.Id AND ppagu.GenAprobacionStatusId = @AprobacionStatusId AND ppagu.Estado = 1 " +
                "INNER JOIN ges_usuarios gu ON gu.Id = ppagu.GesUsuarioId " +
                "INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId " +
                "LEFT JOIN ges_empleados ge ON ge.GesPersonaId = gp.Id " +
                "WHERE ppa.Id = @PresupuestoAprobacionId AND ppa.GenAprobacionStatusId = @AprobacionStatusId AND ppa.Estado = 1";

                var obj = new
                {
                    AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode(),
                    PresupuestoAprobacionId = presupuestoAprobacionId
                };

                // Result is a list because a group can hold several pending users.
                var result = ADB.QueryList<T>(query, obj);
                transaction.State = TransactionState.Ok;
                transaction.Result = result;
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Reads one approval's header: budget, version, type, company, client, product, work
        /// order, and the submitter with personal and business email.
        /// </summary>
        public Transaction Consultar<T>(long presupuestoAprobacionId)
        {
            Transaction transaction = new Transaction();
            try
            {
                // Unlike ConsultarStatus, this does not filter on Estado, so an inactive approval
                // is returned too. LIMIT 1 yields a single row.
                var query = "SELECT ppa.Id AS Id, ppa.ProPresupuestoId AS PresupuestoId, ppv.VersionInterna,ppv.VersionExterna,gpt.Nombre AS PresupuestoTipo,ge.NombreComercial AS Empresa,gc.NombreComercial AS Cliente,gcp.Nombre AS Producto,tot.Codigo AS OrdenTrabajo," +
                "gp.NombreCompleto AS EnviadoPor,gp.Correo AS CorreoPersonal,gem.CorreoEmpresarial AS CorreoEmpresarial,ppa.FechaHora AS FechaHora FROM pro_aprobaciones ppa " +
                "INNER JOIN pro_presupuestos pp ON ppa.ProPresupuestoId = pp.Id " +
                "INNER JOIN pro_presupuestos_versiones ppv ON ppa.ProPresupuestoVersionId = ppv.Id " +
                "INNER JOIN gen_presupuestos_tipos gpt ON gpt.Id = pp.GenPresupuestoTipoId " +
                "INNER JOIN ges_empresas ge ON ge.Id = pp.GesEmpresaId " +
                "INNER JOIN ges_clientes gc ON gc.Id = pp.GesClienteId " +
                "INNER JOIN tra_ordenes_trabajo tot ON tot.Id = pp.TraOrdenTrabajoId " +
                "INNER JOIN ges_clientes_productos gcp ON gcp.Id = tot.GesClienteProductoId " +
                "INNER JOIN ges_usuarios gu ON gu.Id = ppa.GesUsuarioId " +
                "INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId " +
                "LEFT JOIN ges_empleados gem ON gem.GesPersonaId = gp.Id " +
                "WHERE ppa.Id = @PresupuestoAprobacionId LIMIT 1";

                var obj = new
                {
                    PresupuestoAprobacionId = presupuestoAprobacionId
                };

                // Query<T> maps the one row onto T instead of a list.
                var result = ADB.Query<T>(query, obj);
                transaction.State = TransactionState.Ok;
                transaction.Result = result;

            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Lists every group-user row of every internal-budget approval for the budget, not only
        /// the latest approval. Each row carries group order and name, the person, both statuses,
        /// the remark and the answer time.
        /// </summary>
        public Transaction ListarJerarquia<T>(long presupuestoId, RequestDT request)
        {
            Transaction objTransaction = new Transaction();
            try
            {
                var joinQuery = "SELECT COUNT(1)";
                // None of these joins filters on Estado or status, so inactive and
                // already-answered rows are included.
                var fromQuery = "FROM pro_aprobaciones_grupos_usuarios ppagu " +
                    " INNER JOIN ges_usuarios gu ON gu.Id = ppagu.GesUsuarioId " +
                    "INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId " +
                    "INNER JOIN pro_aprobaciones_grupos ppag ON ppagu.ProAprobacionGrupoId = ppag.Id " +
                    "INNER JOIN pro_aprobaciones ppa ON ppag.ProAprobacionId = ppa.Id AND ppa.ProPresupuestoId = @PresupuestoId AND ppa.GenJerarquiaAprobacionTipoId = @JerarquiaAprobacionTipoId ";

                // 1 = 1 gives a valid WHERE with no filter, so any later condition can be appended
                // as AND without special handling.
                var whereQuery = "WHERE 1 = 1";

                var countQuery = joinQuery + " " + fromQuery + " " + whereQuery;

                var obj = new
                {
                    PresupuestoId = presupuestoId,
                    JerarquiaAprobacionTipoId = JerarquiaAprobacionBl.JerarquiaAprobacionTipo.PresupuestoInterno.GetHashCode()
                };

                // Returns an empty list when the count is zero, without running the page query.
                var recordsTotal = ADB.Query<int>(countQuery, obj);

                var result = new List<T>();


                if (recordsTotal > 0)
                {
                    var query = "SELECT ppag.Orden AS Orden,ppag.Nombre AS Grupo,gp.NombreCompleto AS Persona,ppag.GenAprobacionStatusId AS GrupoStatusId,ppagu.GenAprobacionStatusId AS GrupoUsuarioStatusId," +
                        "ppagu.Observacion AS Observacion,ppagu.FechaHoraRespuesta AS FechaHoraRespuesta";

                    // The sort comes from request.SqlOrder, unlike Listar's fixed order, so the
                    // caller chooses the columns.
                    var order = request.SqlOrder;

                    query = query + " " + fromQuery + " " + whereQuery + " " +order +" "+ request.SqlLimit;

                    result = ADB.QueryList<T>(query, obj);
                }
                objTransaction = new Transaction()
                {
                    Result = result,
                    RecordsTotal = recordsTotal,
                    State = TransactionState.Ok,
                };
            }
            catch (Exception ex)
            {
                objTransaction.Message = ex.Message;
            }

            return objTransaction;
        }

        /// <summary>
        /// Returns the status id of an active approval as a nullable long. The caller can compare
        /// it with the AprobacionStatus values to see whether Responder has closed the approval.
        /// </summary>
        public Transaction ConsultarStatus(long aprobacionPresupuestoId)
        {
            Transaction transaction = new Transaction();
            try
            {
                // Filters on Estado = 1, so an inactive approval is not reported even if the row
                // exists.
                var query = "SELECT GenAprobacionStatusId AS AprobacionStatusId FROM pro_aprobaciones WHERE Id = @AprobacionPresupuestoId AND Estado = 1 LIMIT 1";

                var obj = new
                {
                    AprobacionPresupuestoId = aprobacionPresupuestoId
                };

                var result = ADB.Query<long?>(query, obj);
                transaction.Result = result;
                transaction.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }
    }
}
