/*
 * Runs the approval workflow for cancelling a budget. Crear checks that an approval hierarchy with
 * groups and users exists for the budget's company, client, cost centre and gross profitability.
 * It then marks the budget version as pending cancellation and copies the matching hierarchy
 * groups and users into approval rows for this request. Responder records one user's answer,
 * updates that user's group and, on rejection or when no pending group remains, sets the budget's
 * final state. The listing and query methods read the same pro_aprobaciones tables, and each
 * public method reports failures through Message with State left unset instead of throwing.
 */
using System;
using System.Collections.Generic;
using PPE.Utils;

namespace BL.Produccion
{
    public class AprobacionCancelacionPresupuestoBl
    {
        /// <summary>
        /// Session of the calling user. Its Id is stored as the requester in Crear, filters the
        /// pending requests in Listar and is the identity checked in Responder. It defaults to
        /// null; every read of Id happens inside a try, so a failed read ends up in Message.
        /// </summary>
        private dynamic _sesion;

        public AprobacionCancelacionPresupuestoBl(dynamic sesion = null)
        {
            _sesion = sesion;
        }

        #region CRUD

        /// <summary>
        /// Every check in the Validar region runs before the database transaction is opened. A
        /// failed check returns a Transaction with only Message set and writes nothing.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            Transaction transaction = new Transaction();
            try
            {
                #region Validar

                // The budget's current version, company, client and cost centre are all read by
                // PresupuestoId. The last three select which cancellation hierarchy applies.
                var presupuestoVersionId = PresupuestoBl.ConsultarVersionPresupuestoId(model.PresupuestoId);
                
                var empresaId = PresupuestoBl.ConsultarEmpresaId(model.PresupuestoId);

                var clienteId = PresupuestoBl.ConsultarClienteId(model.PresupuestoId);

                var centroCostoId = PresupuestoBl.ConsultarCentroCostoId(model.PresupuestoId);

                // A null result is treated as no hierarchy configured and ends the request at the
                // next check.
                Int64? jerarquiaAprobacionId = BL.Gestion.JerarquiaAprobacionBl.ConsultarJerarquiaAprobacionId(
                    empresaId, clienteId, centroCostoId,
                    BL.Gestion.JerarquiaAprobacionBl.JerarquiaAprobacionTipo.CancelacionPresupuesto);

                if (!jerarquiaAprobacionId.HasValue)
                {
                    transaction.Message = "No se ha parametrizado la jerarquía de aprobación, comuníquese en el administrador.";
                    return transaction;
                }

                // Gross profitability chooses the hierarchy's profitability band
                // (PosicionRentabilidad) below. Only groups configured for that band are copied
                // into the request.
                var rentabilidadBruta = PresupuestoBl.ConsultarRentabilidadBruta(model.PresupuestoId);

                bool existenGrupos = BL.Gestion.JerarquiaAprobacionBl.ExistenGruposPorJerarquiaAprobacionId(jerarquiaAprobacionId.Value);

                if (!existenGrupos)
                {
                    transaction.Message = "No se ha parametrizado los grupos de la jerarquía de aprobación para esta rentabilidad, comuníquese en el administrador.";
                    return transaction;
                }

                bool existenUsuarios = BL.Gestion.JerarquiaAprobacionBl.ExistenGruposUsuariosPorJerarquiaAprobacionId(jerarquiaAprobacionId.Value);

                if (!existenUsuarios)
                {
                    transaction.Message = "No se ha parametrizado los usuarios de la jerarquía de aprobación para esta rentabilidad, comuníquese en el administrador.";
                    return transaction;
                }

                var obtenerPosicionRentabilidad = BL.Gestion.JerarquiaAprobacionBl.ConsultarJerarquiaAprobacionRentabilidadPosicion(
                    jerarquiaAprobacionId.Value, rentabilidadBruta);

                // The two earlier checks only prove that the hierarchy has some groups and users.
                // This check requires groups for the specific band, because the group copy below
                // filters by PosicionRentabilidad and would otherwise insert no rows.
                if (!BL.Gestion.JerarquiaAprobacionBl.ExistenGruposPorPosicionRentabilidad(jerarquiaAprobacionId.Value, obtenerPosicionRentabilidad))
                {
                    transaction.Message = "No se ha parametrizado los grupos de la jerarquía de aprobación para esta rentabilidad, comuníquese en el administrador.";
                    return transaction;
                }

                #endregion


                // The version state, the approval row, its groups and its users share this
                // transaction, so they are committed or rolled back together.
                var transactionDb = DAL.ADB.GetTransaction();

                try
                {
                    // The new version state PendienteDeCancelacion is written first. Responder
                    // refuses any answer unless the budget is still in this state.
                    var presupuestoVersionEstado = PresupuestoVersionBl.CrearInterna(
                        model.PresupuestoId,
                        presupuestoVersionId, PresupuestoBl.EstadoPresupuesto.PendienteDeCancelacion,
                        _sesion, transactionDb);

                    #region Insert AprobacionCancelacionPresupuesto

                    #region script

                    // Header row of the request. It stores the session user as requester, the
                    // status Pendiente, the version current at request time and the chosen band.
                    string script = @"INSERT INTO pro_aprobaciones (ProPresupuestoId,ProPresupuestoVersionId,GesJerarquiaAprobacionId,GenJerarquiaAprobacionTipoId,GenAprobacionStatusId,GesUsuarioId,PosicionRentabilidad) VALUES (@PresupuestoId,@PresupuestoVersionId,@JerarquiaAprobacionId,@JerarquiaAprobacionTipoId,@AprobacionStatusId,@UsuarioId,@PosicionRentabilidad)";

                    #endregion

                    #region Parameters

                    // Enum members become numeric ids through GetHashCode. Every query in this
                    // class uses the same conversion, so stored ids and compared ids match.
                    var param = new
                    {
                        PresupuestoId = model.PresupuestoId,
                        PresupuestoVersionId = presupuestoVersionId,
                        JerarquiaAprobacionId = jerarquiaAprobacionId,
                        JerarquiaAprobacionTipoId = BL.Gestion.JerarquiaAprobacionBl.JerarquiaAprobacionTipo.CancelacionPresupuesto.GetHashCode(),
                        AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode(),
                        UsuarioId = _sesion.Id,
                        PosicionRentabilidad = obtenerPosicionRentabilidad
                    };

                    #endregion

                    // The id of the new pro_aprobaciones row keys the group and user copies below
                    // and becomes the Result of the call.
                    var aprobacionCancelacionPresupuestoId = DAL.ADB.Insert(script, param, transactionDb);

                    // Copies each active hierarchy group of the chosen band, keeping its Nombre
                    // and Orden, as a pending group linked to this request.
                    string scriptGrupo = @"INSERT INTO pro_aprobaciones_grupos (ProAprobacionId,GesJerarquiaAprobacionGrupoId,Nombre,Orden,GenAprobacionStatusId) SELECT @AprobacionId,Id,Nombre,Orden,@AprobacionStatusId FROM ges_jerarquias_aprobaciones_grupos WHERE GesJerarquiaAprobacionId = @JerarquiaAprobacionId AND PosicionRentabilidad = @PosicionRentabilidad AND Estado = 1";

                    var paramGrupo = new
                    {
                        AprobacionId = aprobacionCancelacionPresupuestoId,
                        JerarquiaAprobacionId = jerarquiaAprobacionId,
                        PosicionRentabilidad = obtenerPosicionRentabilidad,
                        AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode()
                    };

                    var aprobacionCancelacionPresupuestoGrupoId = DAL.ADB.Insert(scriptGrupo, paramGrupo, transactionDb);

                    // This insert must follow the group insert, because it joins the
                    // pro_aprobaciones_grupos rows just created for this request. Only active
                    // users of the copied groups are added, each pending and linked to its own
                    // request group. Users of groups outside the band find no joined row and are
                    // skipped.
                    string scriptUsuario = @"INSERT INTO pro_aprobaciones_grupos_usuarios (ProAprobacionId,ProAprobacionGrupoId,GesUsuarioId,GenAprobacionStatusId) SELECT @AprobacionId,ppag.Id,gjagu.GesUsuarioId,@AprobacionStatusId FROM ges_jerarquias_aprobaciones_grupos_usuarios gjagu INNER JOIN pro_aprobaciones_grupos ppag ON ppag.GesJerarquiaAprobacionGrupoId = gjagu.GesJerarquiaAprobacionGrupoId AND ppag.ProAprobacionId = @AprobacionId WHERE gjagu.GesJerarquiaAprobacionId = @JerarquiaAprobacionId AND gjagu.Estado = 1";

                    var paramUsuario = new
                    {
                        AprobacionId = aprobacionCancelacionPresupuestoId,
                        JerarquiaAprobacionId = jerarquiaAprobacionId,
                        AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode()
                    };

                    DAL.ADB.Insert(scriptUsuario, paramUsuario, transactionDb);

                    DAL.ADB.Commit(transactionDb);

                    #endregion

                    transaction.Result = aprobacionCancelacionPresupuestoId;
                    transaction.Message = "Transacción finalizada correctamente";
                    transaction.State = TransactionState.Commited;
                }
                catch (Exception)
                {
                    // The changes are rolled back before rethrowing. The outer catch then turns
                    // the exception into Message and leaves State uncommitted.
                    DAL.ADB.Rollback(transactionDb);
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Also catches errors from the validation lookups. Those happen before any
                // transaction exists, so they need no rollback.
                transaction.Message = ex.Message;
            }
            return transaction;
        }

        /// <summary>
        /// Returns one page of cancellation requests that are waiting on the session user. The join
        /// through AprobacionBl.GrupoPendienteEnTurno, plus the pending, active grupo-usuario row
        /// for this user, keeps only groups in turn where the user has not yet answered. When
        /// estado has a value, it further filters the request's overall status.
        /// </summary>
        public Transaction Listar<T>(RequestDT request, long? estado)
        {
            Transaction transaction = new Transaction();
            try
            {   
                #region script
                const string scriptCount = @"SELECT COUNT(1)";

                // The count query and the page query share these joins, so RecordsTotal counts
                // exactly the rows the page is drawn from. Because the joins are INNER, a request
                // is excluded if its budget lacks a matching type, company, client, work order,
                // product or sender row.
                const string script = @"FROM pro_aprobaciones ppa INNER JOIN " + AprobacionBl.GrupoPendienteEnTurno + @" ppag ON ppag.ProAprobacionId = ppa.Id INNER JOIN pro_aprobaciones_grupos_usuarios ppagu ON ppagu.ProAprobacionGrupoId = ppag.Id AND ppagu.GesUsuarioId = @UsuarioId AND ppagu.GenAprobacionStatusId = @AprobacionStatusId AND ppagu.Estado = 1 INNER JOIN gen_aprobaciones_status gas ON gas.Id = ppa.GenAprobacionStatusId INNER JOIN pro_presupuestos pp ON ppa.ProPresupuestoId = pp.Id INNER JOIN pro_presupuestos_versiones ppv ON ppa.ProPresupuestoVersionId = ppv.Id INNER JOIN gen_presupuestos_tipos gpt ON gpt.Id = pp.GenPresupuestoTipoId INNER JOIN ges_empresas ge ON ge.Id = pp.GesEmpresaId INNER JOIN ges_clientes gc ON gc.Id = pp.GesClienteId INNER JOIN tra_ordenes_trabajo tot ON tot.Id = pp.TraOrdenTrabajoId INNER JOIN ges_clientes_productos gcp ON gcp.Id = tot.GesClienteProductoId INNER JOIN ges_usuarios gu ON gu.Id = ppa.GesUsuarioId INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId ";

                string where = " WHERE ppa.GenJerarquiaAprobacionTipoId = @JerarquiaAprobacionTipoId ";

                // The search clause is added only for a non-null value. For example, "ab" becomes
                // the pattern "%ab%" and is matched against the budget id, company, client, work
                // order, product and sender. When the value is null, Search is still passed as
                // "%%" but no clause references it.
                var busqueda = request.search.value;
                if (busqueda != null)
                {
                    where += " AND (ppa.ProPresupuestoId LIKE @Search OR ge.NombreComercial LIKE @Search OR gc.NombreComercial LIKE @Search OR tot.Codigo LIKE @Search OR gcp.Nombre LIKE @Search OR gp.NombreCompleto LIKE @Search) ";
                }

                if (estado.HasValue)
                    where += " AND gas.id  = @Estado ";

                string scripWhere = scriptCount + " " + script + " " + where;

                var param = new
                {
                    Search = "%" + busqueda + "%",
                    JerarquiaAprobacionTipoId = BL.Gestion.JerarquiaAprobacionBl.JerarquiaAprobacionTipo.CancelacionPresupuesto.GetHashCode(),
                    AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode(),
                    UsuarioId = _sesion.Id,
                    Estado = estado
                };

                #endregion

                // The page query is skipped when the count is zero, leaving an empty list.
                Int32 recordsTotal = DAL.ADB.Query<Int32>(scripWhere, param);

                List<T> lista = new List<T>();

                if (recordsTotal > 0)
                {
                    #region script

                    const string scriptList = @"SELECT ppa.Id AS Id, ppag.Id AS AprobacionCancelacionPresupuestoGrupoId,ppagu.Id AS AprobacionCancelacionPresupuestoGrupoUsuarioId,ppa.ProPresupuestoId AS PresupuestoId, ppv.VersionInterna,ppv.VersionExterna,gpt.Nombre AS PresupuestoTipo,ge.NombreComercial AS Empresa,gc.NombreComercial AS Cliente,gcp.Nombre AS Producto,tot.Codigo AS OrdenTrabajo,gp.NombreCompleto AS EnviadoPor,ppa.FechaHora AS FechaHora,gas.Nombre AS Estado,ppa.GenAprobacionStatusId AS EstadoId";

                    // Sorts by the status name alias Estado. Paging comes from the request's
                    // SqlLimit.
                    string order = "ORDER BY Estado ASC";

                    string limit = request.SqlLimit;

                    string scripList = scriptList + " " + script + " " + where + " " + order + " " + limit;

                    #endregion

                    lista = DAL.ADB.QueryList<T>(scripList, param);
                }

                // Replacing the object on success means a successful result carries no Message.
                transaction = new Transaction
                {
                    Result = lista,
                    RecordsTotal = recordsTotal,
                    State = TransactionState.Commited
                };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            return transaction;
        }

        /// <summary>
        /// Responder takes the answer of one user in one group and decides whether the cancellation
        /// is rejected, completed or still waiting on later groups.
        /// </summary>
        public Transaction Responder(dynamic model)
        {
            Transaction transaction = new Transaction();
            try
            {
                #region Validar

                // This is the id of the user's grupo-usuario row sent by the caller. It is checked
                // against the session user first, and a failed check asks the user to reload the
                // page.
                var aprobacionGrupoUsuarioId = model.AprobacionCancelacionPresupuestoGrupoUsuarioId;

                long usuarioId = (long)_sesion.Id;

                var aprobacionStatusId = model.AprobacionStatusId;

                var usuarioValido = AprobacionGrupoUsuarioBl.ValidarUsuario(aprobacionGrupoUsuarioId, usuarioId);

                if (!usuarioValido)
                {
                    transaction.Message = "Ocurrio un error, por favor vuelva actualizar la página.";
                    return transaction;
                }

                // From here each lookup climbs from the user's row to the group, the approval, the
                // budget, its version and its state. Any null stops the request before anything is
                // written.
                Int64? aprobacionGrupoId = AprobacionGrupoBl.ConsultarIdPorAprobacionGrupoUsuarioId(aprobacionGrupoUsuarioId);

                if (!aprobacionGrupoId.HasValue)
                {
                    transaction.Message = "Ocurrio un error, comuníquese con el administrador.";
                    return transaction;
                }

                Int64? aprobacionId = AprobacionBl.ConsultarIdPorAprobacionGrupoId(aprobacionGrupoId.Value);

                if (!aprobacionId.HasValue)
                {
                    transaction.Message = "Ocurrio un error, comuníquese con el administrador.";
                    return transaction;
                }

                Int64? presupuestoId = AprobacionBl.ConsultarPresupuestoId(aprobacionId.Value);

                if (!presupuestoId.HasValue)
                {
                    transaction.Message = "Ocurrio un error, comuníquese con el administrador.";
                    return transaction;
                }
                
                Int64? presupuestoVersionId = PresupuestoBl.ConsultarVersionPresupuestoId(presupuestoId.Value);

                if (!presupuestoVersionId.HasValue)
                {
                    transaction.Message = "Ocurrio un error, comuníquese con el administrador.";
                    return transaction;
                }

                Int64? presupuestoEstadoId = PresupuestoBl.ConsultarEstadoPresupuestoId(presupuestoId.Value);

                if (!presupuestoEstadoId.HasValue)
                {
                    transaction.Message = "Ocurrio un error, comuníquese con el administrador.";
                    return transaction;
                }

                // Only budgets still in PendienteDeCancelacion, the state Crear sets, can be
                // answered. A budget already moved to Cancelado or CancelacionRechazada is
                // refused.
                if (presupuestoEstadoId.Value != PresupuestoBl.EstadoPresupuesto.PendienteDeCancelacion.GetHashCode())
                {
                    transaction.Message = "El presupuesto no se encuentra en estado 'Pendiente de Aprobación'";
                    return transaction;
                }

                // This lookup runs before the transaction and before this answer changes the
                // group's status, so it reflects the request as it stood. Below, null is treated
                // as no further group to wait for.
                var aprobacionGrupoIdSiguientePendiente = AprobacionGrupoBl.ConsultarAprobacionGrupoIdSiguientePendienteAprobacion(aprobacionGrupoId.Value);

                #endregion


                 var transactionDb = DAL.ADB.GetTransaction();

                try
                {
                    // The user's answer and Observaciones are stored first. Then the group's
                    // status is set to the same status value.
                    AprobacionGrupoUsuarioBl.Responder(aprobacionGrupoUsuarioId, aprobacionStatusId, model.Observaciones, transactionDb);

                    AprobacionGrupoBl.CambiarStatus(aprobacionGrupoId.Value, aprobacionStatusId, transactionDb);

                    // A rejection in any group ends the request, whatever groups remain. The
                    // budget gets CancelacionRechazada and the approval takes the rejected status.
                    if (aprobacionStatusId == AprobacionBl.AprobacionStatus.Rechazado.GetHashCode())
                    {
                        Int64? presupuestoVersionEstadoId = PresupuestoVersionBl.CrearInterna(
                            presupuestoId.Value,
                            presupuestoVersionId.Value, PresupuestoBl.EstadoPresupuesto.CancelacionRechazada,
                            _sesion, transactionDb);

                        transaction.Message = "Transacción finalizada Correctamente.";

                        AprobacionBl.CambiarStatus(aprobacionId.Value, aprobacionStatusId, transactionDb);
                    }
                    else if (!aprobacionGrupoIdSiguientePendiente.HasValue)
                    {
                        Int64? presupuestoVersionEstadoId = PresupuestoVersionBl.CrearInterna(
                            presupuestoId.Value,
                            presupuestoVersionId.Value, PresupuestoBl.EstadoPresupuesto.Cancelado,
                            _sesion, transactionDb);

                        AprobacionBl.CambiarStatus(aprobacionId.Value, aprobacionStatusId, transactionDb);
                        
                        transaction.Message = "Transacción finalizada Correctamente.";
                    }
                    else
                    {
                        transaction.Message = "Transacción finalizada Correctamente.";
                    }

                    DAL.ADB.Commit(transactionDb);

                    // The Result is the approval id, the same kind of id that
                    // ListarUsuariosSiguientesPendientesPorAprobar and Consultar take as
                    // presupuestoAprobacionId.
                    transaction.Result = aprobacionId;
                    transaction.State = TransactionState.Commited;
                }
                catch (Exception)
                {
                    DAL.ADB.Rollback(transactionDb);
                    throw;
                }
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;

            }
            return transaction;
        }

        #endregion

        #region Metodos Publicos

        /// <summary>
        /// Returns the names and emails of users still pending in the group now in turn for one
        /// approval. The approval itself must be pending and active, so a request whose status has
        /// left Pendiente yields an empty list.
        /// </summary>
        public Transaction ListarUsuariosSiguientesPendientesPorAprobar<T>(long presupuestoAprobacionId)
        {
            Transaction transaction = new Transaction();

            try
            {
                #region script

                // The next group is the pending group whose turn it is. The LEFT JOIN
                // on ges_empleados means CorreoEmpresarial is null for people who are not
                // employees.
                const string script = "SELECT gp.NombreCompleto AS NombreCompleto, ge.CorreoEmpresarial AS CorreoEmpresarial, gp.Correo AS CorreoPersonal FROM pro_aprobaciones ppa INNER JOIN " + AprobacionBl.GrupoPendienteEnTurno + " ppag ON ppag.ProAprobacionId = ppa.Id INNER JOIN pro_aprobaciones_grupos_usuarios ppagu ON ppagu.ProAprobacionGrupoId = ppag.Id AND ppagu.GenAprobacionStatusId = @AprobacionStatusId AND ppagu.Estado = 1 INNER JOIN ges_usuarios gu ON gu.Id = ppagu.GesUsuarioId INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId LEFT JOIN ges_empleados ge ON ge.GesPersonaId = gp.Id WHERE ppa.Id = @PresupuestoAprobacionId AND ppa.GenAprobacionStatusId = @AprobacionStatusId AND ppa.Estado = 1";

                var param = new
                {
                    PresupuestoAprobacionId = presupuestoAprobacionId,
                    AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode()
                };

                #endregion

                var lista = DAL.ADB.QueryList<T>(script, param);

                transaction.State = TransactionState.Commited;
                transaction.Result = lista;
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Reads the header of one approval: budget, version, type, company, client, product, work
        /// order and the requester's name and emails. It filters neither by hierarchy type nor by
        /// Estado, and its INNER JOINs return nothing if any related row is missing.
        /// </summary>
        public Transaction Consultar<T>(long presupuestoAprobacionId)
        {
            Transaction transaction = new Transaction();

            try
            {
                #region script

                // The gp columns belong to the requester (ppa.GesUsuarioId), not to an approver.
                // The LEFT JOIN on ges_empleados leaves CorreoEmpresarial null for non-employees.
                const string script = "SELECT ppa.Id AS Id, ppa.ProPresupuestoId AS PresupuestoId, ppv.VersionInterna,ppv.VersionExterna,gpt.Nombre AS PresupuestoTipo,ge.NombreComercial AS Empresa,gc.NombreComercial AS Cliente,gcp.Nombre AS Producto,tot.Codigo AS OrdenTrabajo,gp.NombreCompleto AS EnviadoPor,gp.Correo AS CorreoPersonal,gem.CorreoEmpresarial AS CorreoEmpresarial,ppa.FechaHora AS FechaHora FROM pro_aprobaciones ppa INNER JOIN pro_presupuestos pp ON ppa.ProPresupuestoId = pp.Id INNER JOIN pro_presupuestos_versiones ppv ON ppa.ProPresupuestoVersionId = ppv.Id INNER JOIN gen_presupuestos_tipos gpt ON gpt.Id = pp.GenPresupuestoTipoId INNER JOIN ges_empresas ge ON ge.Id = pp.GesEmpresaId INNER JOIN ges_clientes gc ON gc.Id = pp.GesClienteId INNER JOIN tra_ordenes_trabajo tot ON tot.Id = pp.TraOrdenTrabajoId INNER JOIN ges_clientes_productos gcp ON gcp.Id = tot.GesClienteProductoId INNER JOIN ges_usuarios gu ON gu.Id = ppa.GesUsuarioId INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId LEFT JOIN ges_empleados gem ON gem.GesPersonaId = gp.Id WHERE ppa.Id = @PresupuestoAprobacionId LIMIT 1";

                var param = new
                {
                    PresupuestoAprobacionId = presupuestoAprobacionId
                };

                #endregion

                T aprobacionPresupuesto = DAL.ADB.Query<T>(script, param);

                transaction.State = TransactionState.Commited;
                transaction.Result = aprobacionPresupuesto;
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Lists every approver slot from every cancellation request made for the budget, not only
        /// the latest one. Each row carries the group order and name, the person, the group and
        /// user statuses, the observation and the answer time.
        /// </summary>
        public Transaction ListarJerarquia<T>(long presupuestoId, RequestDT request)
        {
            Transaction transaction = new Transaction();
            try
            {   

                #region script

                const string scriptCount = "SELECT COUNT(1)";

                const string script = "FROM pro_aprobaciones_grupos_usuarios ppagu  INNER JOIN ges_usuarios gu ON gu.Id = ppagu.GesUsuarioId INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId INNER JOIN pro_aprobaciones_grupos ppag ON ppagu.ProAprobacionGrupoId = ppag.Id INNER JOIN pro_aprobaciones ppa ON ppag.ProAprobacionId = ppa.Id AND ppa.ProPresupuestoId = @PresupuestoId AND ppa.GenJerarquiaAprobacionTipoId = @JerarquiaAprobacionTipoId ";

                const string where = "WHERE 1 = 1";

                string scripWhere = scriptCount + " " + script + " " + where;

                var param = new
                {
                    PresupuestoId = presupuestoId,
                    JerarquiaAprobacionTipoId = BL.Gestion.JerarquiaAprobacionBl.JerarquiaAprobacionTipo.CancelacionPresupuesto.GetHashCode(),
                };

                #endregion

                // The count uses the same FROM and WHERE as the page, so RecordsTotal matches the
                // unpaged list. When it is zero, the page query is skipped.
                Int32 recordsTotal = DAL.ADB.Query<Int32>(scripWhere, param);

                List<T> lista = new List<T>();

                if (recordsTotal > 0)
                {
                    #region script

                    const string scriptList = @"SELECT ppag.Orden AS Orden,ppag.Nombre AS Grupo,gp.NombreCompleto AS Persona,ppag.GenAprobacionStatusId AS GrupoStatusId,ppagu.GenAprobacionStatusId AS GrupoUsuarioStatusId,ppagu.Observacion AS Observacion,ppagu.FechaHoraRespuesta AS FechaHoraRespuesta";

                    string limit = request.SqlLimit;

                    // Unlike Listar, both the ordering and the paging come from the request.
                    string order = request.SqlOrder;

                    string scripList = scriptList + " " + script + " " + where + " " + order + " " + limit;

                    #endregion

                    lista = DAL.ADB.QueryList<T>(scripList, param);
                }

                transaction = new Transaction
                {
                    Result = lista,
                    RecordsTotal = recordsTotal,
                    State = TransactionState.Commited
                };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            return transaction;
        }

        /// <summary>
        /// Returns the status id of one active approval row as a nullable Int64. The query does not
        /// filter by hierarchy type, so any approval id is accepted.
        /// </summary>
        public Transaction ConsultarStatus(long AprobacionCancelacionPresupuestoId)
        {
            Transaction transaction = new Transaction();
            try
            {
                const string script = @"SELECT GenAprobacionStatusId AS AprobacionStatusId FROM pro_aprobaciones WHERE Id = @AprobacionCancelacionPresupuestoId AND Estado = 1 LIMIT 1";

                var param = new
                {
                    AprobacionCancelacionPresupuestoId = AprobacionCancelacionPresupuestoId
                };

                Int64? aprobacionStatusId = DAL.ADB.Query<Int64?>(script, param);

                transaction.Result = aprobacionStatusId;
                transaction.State = TransactionState.Commited;
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            return transaction;
        }

        #endregion
    }
}
