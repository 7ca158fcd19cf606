/*
 * Drives the approval workflow for quotes, using the approval hierarchy of type Cotizacion. Crear
 * validates that a hierarchy, its groups and its users are configured for the budget's company,
 * client, cost centre and gross profitability. In one database transaction it then moves the
 * budget to pending approval and copies the matching groups and users into pro_aprobaciones
 * tables. Responder records one user's answer, updates the group, and finalises the budget as
 * rejected or approved. The remaining methods read approvals, inboxes, pending users and history
 * back, and each reports failures through the returned Transaction's Message rather than by
 * throwing.
 */
using BL.General;
using BL.Gestion;
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BL.Produccion
{
    /// <summary>
    /// Every public method wraps its work in a Transaction object: Message is set on failure, and
    /// State is set to Ok only on success.
    /// </summary>
    public class AprobacionCotizacionBl
    {
        /// <summary>
        /// Session object whose Id is read as the acting user in Crear, Listar and Responder, and
        /// which is also passed to PresupuestoVersionBl.CrearInterna. If it is null, those reads
        /// throw, and the catch blocks turn the exception into a Message.
        /// </summary>
        private dynamic _sesion;

        public AprobacionCotizacionBl(dynamic sesion = null)
        {
            _sesion = sesion;
        }

        /// <summary>
        /// Opens an approval for model.PresupuestoId and returns the new pro_aprobaciones Id in
        /// Result. Each configuration check runs before any write, so a missing hierarchy, group or
        /// user returns a message and leaves the database untouched.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            var tran = new Transaction();
            try
            {
                // This variable holds the result of ConsultarVersionPresupuestoId and is later
                // stored as ProPresupuestoVersionId.
                var presupuestoId = PresupuestoBl.ConsultarVersionPresupuestoId(model.PresupuestoId);
                var empresaId = PresupuestoBl.ConsultarEmpresaId(model.PresupuestoId);
                var clienteId = PresupuestoBl.ConsultarClienteId(model.PresupuestoId);
                var centroCostoId = PresupuestoBl.ConsultarCentroCostoId(model.PresupuestoId);

                // The hierarchy is chosen by the triple of company, client and cost centre,
                // restricted to the Cotizacion type.
                long? jerarquiaAprobacionVentasId = JerarquiaAprobacionBl.ConsultarJerarquiaAprobacionId(empresaId, clienteId, centroCostoId, JerarquiaAprobacionBl.JerarquiaAprobacionTipo.Cotizacion);
                if (!jerarquiaAprobacionVentasId.HasValue)
                {
                    tran.Message = "No se ha parametrizado la jerarquía de aprobación, comuníquese en el administrador.";
                    return tran;
                }

                var rentabilidadBruta = PresupuestoBl.ConsultarRentabilidadBruta(model.PresupuestoId);

                if (!JerarquiaAprobacionBl.ExistenGruposPorJerarquiaAprobacionId(jerarquiaAprobacionVentasId.Value))
                {
                    tran.Message = "No se ha parametrizado los grupos de la jerarquía de aprobación para esta rentabilidad, comuníquese en el administrador.";
                    return tran;
                }

                if (!JerarquiaAprobacionBl.ExistenGruposUsuariosPorJerarquiaAprobacionId(jerarquiaAprobacionVentasId.Value))
                {
                    tran.Message = "No se ha parametrizado los usuarios de la jerarquía de aprobación para esta rentabilidad, comuníquese en el administrador.";
                    return tran;
                }

                // Maps the gross profitability to a position within the hierarchy. Only groups at
                // that position are copied below, so this check has to pass first, or the approval
                // would get no groups.
                var posicionRentabilidad = JerarquiaAprobacionBl.ConsultarJerarquiaAprobacionRentabilidadPosicion(jerarquiaAprobacionVentasId.Value, rentabilidadBruta);
                if (!JerarquiaAprobacionBl.ExistenGruposPorPosicionRentabilidad(jerarquiaAprobacionVentasId.Value, posicionRentabilidad))
                {
                    tran.Message = "No se ha parametrizado los grupos de la jerarquía de aprobación para esta rentabilidad, comuníquese en el administrador.";
                    return tran;
                }
                // All four writes share this transaction, so a failure in any of them undoes the
                // state change and the inserted rows together.
                var tranactiondb = ADB.GetTransaction();

                try
                {
                    // Creates the internal version that marks the budget as
                    // CotizacionPendientePorAprobar. Responder later refuses to act unless the
                    // budget is still in this state.
                    PresupuestoVersionBl.CrearInterna(model.PresupuestoId, presupuestoId, PresupuestoBl.EstadoPresupuesto.CotizacionPendientePorAprobar, _sesion, tranactiondb);

                    string sql = "INSERT INTO pro_aprobaciones (ProPresupuestoId,ProPresupuestoVersionId,GesJerarquiaAprobacionId,GenJerarquiaAprobacionTipoId,GenAprobacionStatusId,GesUsuarioId,PosicionRentabilidad) " +
                        "VALUES (@PresupuestoId,@PresupuestoVersionId,@JerarquiaAprobacionId,@JerarquiaAprobacionTipoId,@AprobacionStatusId,@UsuarioId,@PosicionRentabilidad)";
                    // The enum members' GetHashCode supply the numeric ids stored in the type and
                    // status columns. Pendiente is written to the approval, its groups and its
                    // users alike.
                    var data = new
                    {
                        PresupuestoId = model.PresupuestoId,
                        PresupuestoVersionId = presupuestoId,
                        JerarquiaAprobacionId = jerarquiaAprobacionVentasId,
                        JerarquiaAprobacionTipoId = JerarquiaAprobacionBl.JerarquiaAprobacionTipo.Cotizacion.GetHashCode(),
                        AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode(),
                        UsuarioId = _sesion.Id,
                        PosicionRentabilidad = posicionRentabilidad
                    };
                    // The new approval Id returned here links the group and user rows inserted
                    // next.
                    long? resp = ADB.Insert(sql, data, tranactiondb);

                    // INSERT ... SELECT copies every active hierarchy group at the computed
                    // position, keeping its Name and Order. Order is what later decides which
                    // group's turn it is.
                    string sqlAprobacionGrupo = "INSERT INTO pro_aprobaciones_grupos (ProAprobacionId,GesJerarquiaAprobacionGrupoId,Nombre,Orden,GenAprobacionStatusId) " +
                        "SELECT @AprobacionId,Id,Nombre,Orden,@AprobacionStatusId FROM ges_jerarquias_aprobaciones_grupos WHERE GesJerarquiaAprobacionId = @JerarquiaAprobacionId AND PosicionRentabilidad = @PosicionRentabilidad AND Estado = 1";
                    var dataAprobacionGrupo = new
                    {
                        AprobacionId = resp,
                        JerarquiaAprobacionId = jerarquiaAprobacionVentasId,
                        PosicionRentabilidad = posicionRentabilidad,
                        AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode()
                    };
                    long? respAprobacionGrupo = ADB.Insert(sqlAprobacionGrupo, dataAprobacionGrupo, tranactiondb);

                    // Copies each active hierarchy user into the group rows just created. The join
                    // on ProAprobacionId = @AprobacionId limits it to this approval's groups, so
                    // it depends on the group insert having run first. The join also restricts
                    // users to the chosen profitability position.
                    string sqlAprobacionGrupoUsuario = "INSERT INTO pro_aprobaciones_grupos_usuarios (ProAprobacionId,ProAprobacionGrupoId,GesUsuarioId,GenAprobacionStatusId) " +
                        "SELECT @AprobacionId,ppag.Id,gjagu.GesUsuarioId,@AprobacionStatusId FROM ges_jerarquias_aprobaciones_grupos_usuarios gjagu INNER JOIN pro_aprobaciones_grupos ppag " +
                        "ON ppag.GesJerarquiaAprobacionGrupoId = gjagu.GesJerarquiaAprobacionGrupoId AND ppag.ProAprobacionId = @AprobacionId WHERE gjagu.GesJerarquiaAprobacionId = @JerarquiaAprobacionId AND gjagu.Estado = 1";
                    var dataAprobacionGrupoUsuario = new
                    {
                        AprobacionId = resp,
                        JerarquiaAprobacionId = jerarquiaAprobacionVentasId,
                        AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode()
                    };
                    ADB.Insert(sqlAprobacionGrupoUsuario, dataAprobacionGrupoUsuario, tranactiondb);

                    // Success state and Result are set only after the commit.
                    ADB.Commit(tranactiondb);

                    tran.Result = resp;
                    tran.Message = "Transacción finalizada correctamente";
                    tran.State = TransactionState.Ok;
                }
                catch (Exception)
                {
                    // Rolls back and rethrows so the outer catch reports the message. In that case
                    // State is never set to Ok.
                    ADB.Rollback(tranactiondb);
                    throw;
                }
            }
            catch (Exception ex)
            {
                tran.Message = ex.Message;
            }
            return tran;
        }

        /// <summary>
        /// Paged inbox of the current user. It first counts the matching rows and fetches the page
        /// only when the count is positive. RecordsTotal is the filtered count.
        /// </summary>
        public Transaction Listar<T>(RequestDT request, long? estado)
        {
            var tran = new Transaction();

            try
            {
                string sql = "SELECT COUNT(1)";
                // AprobacionBl.GrupoPendienteEnTurno is concatenated as a table expression. The
                // joins keep only approvals whose in-turn group contains the session user with a
                // pending, active row, so answered items drop out of the inbox.
                string from = "FROM pro_aprobaciones ppa " +
                    "INNER JOIN " + AprobacionBl.GrupoPendienteEnTurno + " " +
                    "ppag ON ppag.ProAprobacionId = ppa.Id INNER JOIN pro_aprobaciones_grupos_usuarios ppagu ON ppagu.ProAprobacionGrupoId = ppag.Id AND ppagu.GesUsuarioId = @UsuarioId " +
                    "AND ppagu.GenAprobacionStatusId = @AprobacionStatusId AND ppagu.Estado = 1 INNER JOIN gen_aprobaciones_status gas ON gas.Id = ppa.GenAprobacionStatusId " +
                    "INNER JOIN pro_presupuestos pp ON ppa.ProPresupuestoId = pp.Id " +
                    "INNER JOIN pro_presupuestos_versiones ppv ON ppa.ProPresupuestoVersionId = ppv.Id " +
                    "INNER JOIN gen_presupuestos_tipos gpt ON gpt.Id = pp.GenPresupuestoTipoId " +
                    "INNER JOIN ges_empresas ge ON ge.Id = pp.GesEmpresaId " +
                    "INNER JOIN ges_clientes gc ON gc.Id = pp.GesClienteId " +
                    "INNER JOIN tra_ordenes_trabajo tot ON tot.Id = pp.TraOrdenTrabajoId " +
                    "INNER JOIN ges_clientes_productos gcp ON gcp.Id = tot.GesClienteProductoId " +
                    "INNER JOIN ges_usuarios gu ON gu.Id = ppa.GesUsuarioId INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId ";
                string where = " WHERE ppa.GenJerarquiaAprobacionTipoId = @JerarquiaAprobacionTipoId ";
                string Search = request.search.value;
                // The search is applied only when search.value is non-null. It is wrapped as
                // %value% and matched against the budget id, company, work order code, product and
                // sender name.
                if (Search != null)
                {
                    where += " AND (ppa.ProPresupuestoId LIKE @Search OR ge.NombreComercial LIKE @Search OR tot.Codigo LIKE @Search OR gcp.Nombre LIKE @Search OR gp.NombreCompleto LIKE @Search) ";
                }
                // An optional filter on the approval's overall status, taken from
                // gen_aprobaciones_status.
                if (estado.HasValue) where += " AND gas.id  = @Estado ";

                string sqlTotalRecords = sql + " " + from + " " + where;
                // One parameter object serves both the count and the page query. Search and Estado
                // are still supplied when their clauses are absent.
                var dataTotalRecords = new
                {
                    Search = "%" + Search + "%",
                    JerarquiaAprobacionTipoId = JerarquiaAprobacionBl.JerarquiaAprobacionTipo.Cotizacion.GetHashCode(),
                    AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode(),
                    UsuarioId = _sesion.Id,
                    Estado = estado
                };
                var totalRecords = ADB.Query<int>(sqlTotalRecords, dataTotalRecords);

                List<T> result = new List<T>();
                if (totalRecords > 0)
                {
                    var select = "SELECT ppa.Id AS Id, ppag.Id AS AprobacionPresupuestoGrupoId,ppagu.Id AS AprobacionPresupuestoGrupoUsuarioId,ppa.ProPresupuestoId AS PresupuestoId, ppv.VersionInterna,ppv.VersionExterna,gpt.Nombre AS PresupuestoTipo," +
                        "ge.NombreComercial AS Empresa,gc.NombreComercial AS Cliente,gcp.Nombre AS Producto,tot.Codigo AS OrdenTrabajo,gp.NombreCompleto AS EnviadoPor,ppa.FechaHora AS FechaHora,gas.Nombre AS Estado,ppa.GenAprobacionStatusId AS EstadoId";

                    string limit = request.SqlLimit;
                    string order = request.SqlOrder;
                    // Ordering and the limit clause come prebuilt from the request and are
                    // appended after the WHERE clause.
                    string sqlResult = select + " " + from + " " + where + " " + order + " " + limit;
                    result = ADB.QueryList<T>(sqlResult, dataTotalRecords);
                }

                // On success tran is replaced by a new instance, so no Message is set.
                tran = new Transaction
                {
                    Result = result,
                    RecordsTotal = totalRecords,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                tran.Message = ex.Message;
            }

            return tran;
        }

        /// <summary>
        /// Applies the session user's answer (model.AprobacionStatusId with model.Observaciones) to
        /// the group-user row model.AprobacionPresupuestoGrupoUsuarioId. It returns the approval Id
        /// in Result. Each chained lookup that comes back empty stops with a message before
        /// anything is written.
        /// </summary>
        public Transaction Responder(dynamic model)
        {
            var tran = new Transaction();

            try
            {
                var aprobacionGrupoUsuarioId = model.AprobacionPresupuestoGrupoUsuarioId;
                long usuarioId = (long)_sesion.Id;
                var aprobacionStatus = model.AprobacionStatusId;

                // Rejects answers for a group-user row that the session user is not tied to,
                // according to AprobacionGrupoUsuarioBl.ValidarUsuario.
                if (!AprobacionGrupoUsuarioBl.ValidarUsuario(aprobacionGrupoUsuarioId, usuarioId))
                {
                    tran.Message = "Ocurrio un error, por favor vuelva actualizar la página.";
                    return tran;
                }

                long? aprobacionGrupoId = AprobacionGrupoBl.ConsultarIdPorAprobacionGrupoUsuarioId(aprobacionGrupoUsuarioId);
                if (!aprobacionGrupoId.HasValue)
                {
                    tran.Message = "Ocurrio un error, comuníquese con el administrador.";
                    return tran;
                }

                long? aprobacionId = AprobacionBl.ConsultarIdPorAprobacionGrupoId(aprobacionGrupoId.Value);
                if (!aprobacionId.HasValue)
                {
                    tran.Message = "Ocurrio un error, comuníquese con el administrador.";
                    return tran;
                }

                long? presupuestoId = AprobacionBl.ConsultarPresupuestoId(aprobacionId.Value);
                if (!presupuestoId.HasValue)
                {
                    tran.Message = "Ocurrio un error, comuníquese con el administrador.";
                    return tran;
                }

                long? presupuestoVersionId = PresupuestoBl.ConsultarVersionPresupuestoId(presupuestoId.Value);
                if (!presupuestoVersionId.HasValue)
                {
                    tran.Message = "Ocurrio un error, comuníquese con el administrador.";
                    return tran;
                }

                long? estado = PresupuestoBl.ConsultarEstadoPresupuestoId(presupuestoId.Value);
                if (!estado.HasValue)
                {
                    tran.Message = "Ocurrio un error, comuníquese con el administrador.";
                    return tran;
                }

                // Once the budget has left the pending state, after a final rejection or approval,
                // further answers are refused.
                if (estado.Value != PresupuestoBl.EstadoPresupuesto.CotizacionPendientePorAprobar.GetHashCode())
                {
                    tran.Message = "La Cotización no se encuentra en estado 'Pendiente de Aprobación'";
                    return tran;
                }

                // Looked up before the writes and outside the transaction. Only its presence is
                // used later, to decide whether this answer finishes the approval.
                long? aprobacionGrupoIdSiguiente = AprobacionGrupoBl.ConsultarAprobacionGrupoIdSiguientePendienteAprobacion(aprobacionGrupoId.Value);

                var tranactiondb = ADB.GetTransaction();
                try
                {
                    // The user row gets the answer and observations, and the whole group then
                    // takes the same status. A single member's answer therefore decides the group.
                    AprobacionGrupoUsuarioBl.Responder(aprobacionGrupoUsuarioId, aprobacionStatus, model.Observaciones, tranactiondb);

                    AprobacionGrupoBl.CambiarStatus(aprobacionGrupoId.Value, aprobacionStatus, tranactiondb);

                    // A rejection ends the process at once, whatever groups remain: the budget
                    // gets a CotizacionRechazada version and the approval is marked rejected.
                    if (aprobacionStatus == AprobacionBl.AprobacionStatus.Rechazado.GetHashCode())
                    {
                        estado = PresupuestoVersionBl.CrearInterna(presupuestoId.Value, presupuestoVersionId.Value, PresupuestoBl.EstadoPresupuesto.CotizacionRechazada, _sesion, tranactiondb);
                        tran.Message = "Transacción finalizada Correctamente.";

                        AprobacionBl.CambiarStatus(aprobacionId.Value, aprobacionStatus, tranactiondb);
                    }
                    else
                    {
                        // Any other status finalises only when the lookup found no next group. In
                        // that case the budget gets a CotizacionAprobada version and the approval
                        // takes the answered status. Otherwise the approval stays pending, and the
                        // inbox join moves the turn on. For example, with groups ordered 1 and 2,
                        // an approval from group 1 finds group 2, so nothing is finalised, and the
                        // later answer from group 2 completes it.
                        if (!aprobacionGrupoIdSiguiente.HasValue)
                        {
                            estado = PresupuestoVersionBl.CrearInterna(presupuestoId.Value, presupuestoVersionId.Value, PresupuestoBl.EstadoPresupuesto.CotizacionAprobada, _sesion, tranactiondb);
                            AprobacionBl.CambiarStatus(aprobacionId.Value, aprobacionStatus, tranactiondb);
                        }
                        tran.Message = "Transacción finalizada Correctamente.";
                    }

                    ADB.Commit(tranactiondb);
                    // Result is the approval Id, whether or not this answer finalised it.
                    tran.Result = aprobacionId;
                    tran.State = TransactionState.Ok;
                }
                catch (Exception)
                {
                    ADB.Rollback(tranactiondb);
                    throw;
                }
            }
            catch (Exception ex)
            {
                tran.Message = ex.Message;
            }
            return tran;
        }

        /// <summary>
        /// Returns the name, work email and personal email of users still due to answer in the
        /// in-turn group.
        /// </summary>
        public Transaction ListarUsuariosSiguientesPendientesPorAprobar<T>(long aprobacionId)
        {
            var tran = new Transaction();

            try
            {
                // The pending group whose turn it is counts as next. The LEFT
                // JOIN keeps users who have no employee record, and their CorreoEmpresarial comes
                // back null.
                string sqlTotalRecords = "SELECT gp.NombreCompleto AS NombreCompleto, ge.CorreoEmpresarial AS CorreoEmpresarial, gp.Correo AS CorreoPersonal FROM pro_aprobaciones ppa " +
                    "INNER JOIN " + AprobacionBl.GrupoPendienteEnTurno + " ppag ON ppag.ProAprobacionId = ppa.Id " +
                    "INNER JOIN pro_aprobaciones_grupos_usuarios ppagu ON ppagu.ProAprobacionGrupoId = ppag.Id AND ppagu.GenAprobacionStatusId = @AprobacionStatusId AND ppagu.Estado = 1 " +
                    "INNER JOIN ges_usuarios gu ON gu.Id = ppagu.GesUsuarioId INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId " +
                    "LEFT JOIN ges_empleados ge ON ge.GesPersonaId = gp.Id WHERE ppa.Id = @AprobacionId AND ppa.GenAprobacionStatusId = @AprobacionStatusId AND ppa.Estado = 1";
                // Pendiente filters both the approval and the user rows. An approval that was
                // already rejected or approved, or whose users in turn have all answered, yields
                // an empty list rather than an error.
                var dataTotalRecords = new
                {
                    AprobacionId = aprobacionId,
                    AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode()
                };

                List<T> result = ADB.QueryList<T>(sqlTotalRecords, dataTotalRecords);

                tran.State = TransactionState.Ok;

                tran.Result = result;
            }
            catch (Exception ex)
            {
                tran.Message = ex.Message;
            }

            return tran;
        }

        /// <summary>
        /// Reads the header of one approval: budget, version, type, company, client, product, work
        /// order, sender and both of the sender's emails.
        /// </summary>
        public Transaction Consultar<T>(long aprobacionId)
        {
            var tran = new Transaction();

            try
            {
                // The sender comes from ppa.GesUsuarioId, the user who created the approval.
                // Because of the LEFT JOIN on employees, CorreoEmpresarial is null when the sender
                // has no employee record, and LIMIT 1 caps the result at one row.
                string sqlTotalRecords = "SELECT ppa.Id AS Id, ppa.ProPresupuestoId AS PresupuestoId, ppv.VersionInterna,ppv.VersionExterna,gpt.Nombre AS PresupuestoTipo," +
                    "ge.NombreComercial AS Empresa,gc.NombreComercial AS Cliente,gcp.Nombre AS Producto,tot.Codigo AS OrdenTrabajo,gp.NombreCompleto AS EnviadoPor,gp.Correo AS CorreoPersonal," +
                    "gem.CorreoEmpresarial AS CorreoEmpresarial,ppa.FechaHora AS FechaHora FROM pro_aprobaciones ppa INNER JOIN pro_presupuestos pp ON ppa.ProPresupuestoId = pp.Id INNER JOIN pro_presupuestos_versiones ppv ON ppa.ProPresupuestoVersionId = ppv.Id " +
                    "INNER JOIN gen_presupuestos_tipos gpt ON gpt.Id = pp.GenPresupuestoTipoId INNER JOIN ges_empresas ge ON ge.Id = pp.GesEmpresaId INNER JOIN ges_clientes gc ON gc.Id = pp.GesClienteId " +
                    "INNER JOIN tra_ordenes_trabajo tot ON tot.Id = pp.TraOrdenTrabajoId INNER JOIN ges_clientes_productos gcp ON gcp.Id = tot.GesClienteProductoId INNER JOIN ges_usuarios gu ON gu.Id = ppa.GesUsuarioId " +
                    "INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId LEFT JOIN ges_empleados gem ON gem.GesPersonaId = gp.Id WHERE ppa.Id = @AprobacionId LIMIT 1";
                var dataTotalRecords = new
                {
                    AprobacionId = aprobacionId,
                };

                T result = ADB.Query<T>(sqlTotalRecords, dataTotalRecords);

                tran.State = TransactionState.Ok;

                tran.Result = result;
            }
            catch (Exception ex)
            {
                tran.Message = ex.Message;
            }

            return tran;
        }

        /// <summary>
        /// Paged history of every group member's status, observation and answer time for a budget's
        /// quote approvals, counted first like Listar.
        /// </summary>
        public Transaction ListarJerarquia<T>(long presupuestoId, RequestDT request)
        {
            var tran = new Transaction();

            try
            {
                string sql = "SELECT COUNT(1)";
                // The filter sits on the pro_aprobaciones join and not on a single approval Id.
                // Rows from every quote approval opened for this budget are therefore listed
                // together.
                string from = "FROM pro_aprobaciones_grupos_usuarios ppagu  INNER JOIN ges_usuarios gu ON gu.Id = ppagu.GesUsuarioId INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId " +
                    "INNER JOIN pro_aprobaciones_grupos ppag ON ppagu.ProAprobacionGrupoId = ppag.Id INNER JOIN pro_aprobaciones ppa ON ppag.ProAprobacionId = ppa.Id AND ppa.ProPresupuestoId = @PresupuestoId " +
                    "AND ppa.GenJerarquiaAprobacionTipoId = @JerarquiaAprobacionTipoId ";
                // A constant true condition, so the WHERE clause is always present when order and
                // limit are appended.
                string where = "WHERE 1 = 1";

                string sqlTotalRecords = sql + " " + from + " " + where;
                var dataTotalRecords = new
                {
                    PresupuestoId = presupuestoId,
                    JerarquiaAprobacionTipoId = JerarquiaAprobacionBl.JerarquiaAprobacionTipo.Cotizacion.GetHashCode()
                };
                var totalRecords = ADB.Query<int>(sqlTotalRecords, dataTotalRecords);

                List<T> result = new List<T>();
                if (totalRecords > 0)
                {
                    var select = "SELECT ppag.Orden AS Orden,ppag.Nombre AS Grupo,gp.NombreCompleto AS Persona,ppag.GenAprobacionStatusId AS GrupoStatusId,ppagu.GenAprobacionStatusId AS GrupoUsuarioStatusId,ppagu.Observacion AS Observacion,ppagu.FechaHoraRespuesta AS FechaHoraRespuesta";
                    string limit = request.SqlLimit;
                    string order = request.SqlOrder;
                    string sqlResult = select + " " + from + " " + where + " " + order + " " + limit;
                    result = ADB.QueryList<T>(sqlResult, dataTotalRecords);
                }

                tran = new Transaction
                {
                    Result = result,
                    RecordsTotal = totalRecords,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                tran.Message = ex.Message;
            }

            return tran;
        }

        /// <summary>
        /// Returns the status id of an active approval as a nullable long in Result.
        /// </summary>
        public Transaction ConsultarStatus(long aprobacionId)
        {
            var tran = new Transaction();
            try
            {
                string sql = "SELECT GenAprobacionStatusId AS AprobacionStatusId FROM pro_aprobaciones WHERE Id = @AprobacionId AND Estado = 1 LIMIT 1";
                var data = new { AprobacionId = aprobacionId };
                // The row is filtered by Estado = 1 and capped with LIMIT 1.
                var resp = ADB.Query<long?>(sql, data);

                tran.Result = resp;
                tran.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                tran.Message = ex.Message;
            }
            return tran;
        }
    }
}
