/*
 * Starts supplier-invoice approvals and records each answer to them, using pro_aprobaciones rows
 * with their copied groups and group users. Crear checks that an approval hierarchy with groups
 * and users is configured, then in one database transaction puts the invoice under review and
 * copies the hierarchy into the approval tables. Responder records one user's answer and, when it
 * rejects or no further group is pending, closes the invoice and its purchase order. The listing
 * and query methods read those same tables for the signed-in user or for one invoice. Every method
 * returns a PPE.Utils.Transaction whose State is set to Ok only on success; failures leave a
 * message instead.
 */
using System;
using System.Collections.Generic;

namespace BL.Produccion
{
    public class AprobacionFacturaProveedorBl
    {
        /// <summary>
        /// Session of the calling user, read dynamically; every method that uses _sesion.Id needs
        /// it set, since member access on a null dynamic throws at runtime and the method's catch
        /// turns that into an error message.
        /// </summary>
        private dynamic _sesion = null;

        /// <summary>
        /// The session is optional here, so Crear, Listar and Responder only work when a session
        /// with an Id was passed in.
        /// </summary>
        public AprobacionFacturaProveedorBl(dynamic sesion = null)
        {
            _sesion = sesion;
        }

        /// <summary>
        /// Validation runs before any write, so a missing hierarchy, group or user set returns only
        /// a message and touches nothing in the database. The inserts run inside one DAL
        /// transaction, and any failure in them rolls back and surfaces as the returned Message.
        /// </summary>
        public PPE.Utils.Transaction Crear(dynamic model)
        {
            var transaccion = new PPE.Utils.Transaction();

            try
            {
                // presupuestoId holds the budget version id and is stored as
                // ProPresupuestoVersionId below; empresa, cliente and centro de costo pick the
                // hierarchy.
                var presupuestoId = PresupuestoBl.ConsultarVersionPresupuestoId(model.PresupuestoId);
                var empresaId = PresupuestoBl.ConsultarEmpresaId(model.PresupuestoId);
                var clienteId = PresupuestoBl.ConsultarClienteId(model.PresupuestoId);
                var centroCostoId = PresupuestoBl.ConsultarCentroCostoId(model.PresupuestoId);

                // The hierarchy is looked up for the FacturaProveedor type only, so hierarchies
                // configured for other approval types never match.
                long? jerarquiaAprobacionId =
                    Gestion.JerarquiaAprobacionBl.ConsultarJerarquiaAprobacionId(
                        empresaId, clienteId, centroCostoId,
                        Gestion.JerarquiaAprobacionBl.JerarquiaAprobacionTipo.FacturaProveedor);

                // Each early return leaves State at its default, so callers can tell a
                // configuration error from success by State rather than by Message.
                if (!jerarquiaAprobacionId.HasValue)
                {
                    transaccion.Message =
                        "No se ha parametrizado la jerarquía de aprobación, comuníquese en el administrador.";
                    return transaccion;
                }

                // Groups are checked before users because the user copy below depends on the group
                // rows it copies first.
                if (false == Gestion.JerarquiaAprobacionBl.ExistenGruposPorJerarquiaAprobacionId(
                    jerarquiaAprobacionId.Value))
                {
                    transaccion.Message =
                        "No se ha parametrizado los grupos de la jerarquía de aprobación para esta rentabilidad, comuníquese en el administrador.";
                    return transaccion;
                }

                if (false == Gestion.JerarquiaAprobacionBl.ExistenGruposUsuariosPorJerarquiaAprobacionId(
                    jerarquiaAprobacionId.Value))
                {
                    transaccion.Message =
                        "No se ha parametrizado los usuarios de la jerarquía de aprobación para esta rentabilidad, comuníquese en el administrador.";
                    return transaccion;
                }

                // From here on every write shares tran, so the invoice state change and all three
                // inserts commit or roll back together.
                var tran = DAL.ADB.GetTransaction();
                try
                {
                    var presupuestoOrdenCompraId =
                        FacturaProveedorBl.ConsultarPresupuestoOrdenCompraId(model.FacturaProveedorId);

                    // The invoice is moved to EnRevision here; Responder refuses to record answers
                    // for an invoice in any other state.
                    FacturaProveedorBl.CambiarEstadoFacturaProveedor(model.FacturaProveedorId,
                        presupuestoOrdenCompraId, FacturaProveedorBl.EstadoFactura.EnRevision, _sesion, tran);

                    // The approval row starts as Pendiente and records the requesting user, which
                    // Listar later shows as the sender.
                    string sql =
                        "INSERT INTO pro_aprobaciones (ProPresupuestoId,ProPresupuestoVersionId,GesJerarquiaAprobacionId,GenJerarquiaAprobacionTipoId,GenAprobacionStatusId,ProFacturaId,GesUsuarioId) VALUES (@PresupuestoId,@PresupuestoVersionId,@JerarquiaAprobacionId,@JerarquiaAprobacionTipoId,@AprobacionStatusId,@ProFacturaId,@UsuarioId )";

                    // The value Insert returns is used as the new approval's id in both child
                    // inserts below, and it is what Crear hands back in Result on success.
                    var aprobacionId = DAL.ADB.Insert(sql, new
                    {
                        model.PresupuestoId,
                        PresupuestoVersionId = presupuestoId,
                        JerarquiaAprobacionId = jerarquiaAprobacionId,
                        JerarquiaAprobacionTipoId = Gestion.JerarquiaAprobacionBl.JerarquiaAprobacionTipo
                            .FacturaProveedor.GetHashCode(),
                        AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode(),
                        ProFacturaId = model.FacturaProveedorId,
                        UsuarioId = _sesion.Id
                    }, tran);

                    // Copies every active group of the hierarchy into this approval, keeping its
                    // name and Orden and linking back through GesJerarquiaAprobacionGrupoId, all
                    // starting as Pendiente.
                    sql =
                        "INSERT INTO pro_aprobaciones_grupos (ProAprobacionId,GesJerarquiaAprobacionGrupoId,Nombre,Orden,GenAprobacionStatusId) SELECT @AprobacionId,Id,Nombre,Orden,@AprobacionStatusId FROM ges_jerarquias_aprobaciones_grupos WHERE GesJerarquiaAprobacionId = @JerarquiaAprobacionId AND Estado = 1";

                    var ap1 = DAL.ADB.Insert(sql, new
                    {
                        AprobacionId = aprobacionId,
                        JerarquiaAprobacionId = jerarquiaAprobacionId,
                        AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode()
                    }, tran);

                    // The join on ppag.ProAprobacionId = @AprobacionId matches hierarchy users
                    // only to the groups just copied for this approval, so this insert must run
                    // after the group copy or it inserts no users.
                    sql =
                        "INSERT INTO pro_aprobaciones_grupos_usuarios (ProAprobacionId,ProAprobacionGrupoId,GesUsuarioId,GenAprobacionStatusId) SELECT @AprobacionId,ppag.Id,gjagu.GesUsuarioId,@AprobacionStatusId FROM ges_jerarquias_aprobaciones_grupos_usuarios gjagu INNER JOIN pro_aprobaciones_grupos ppag ON ppag.GesJerarquiaAprobacionGrupoId = gjagu.GesJerarquiaAprobacionGrupoId AND ppag.ProAprobacionId = @AprobacionId WHERE gjagu.GesJerarquiaAprobacionId = @JerarquiaAprobacionId AND gjagu.Estado = 1";

                    DAL.ADB.Insert(sql, new
                    {
                        AprobacionId = aprobacionId,
                        JerarquiaAprobacionId = jerarquiaAprobacionId,
                        AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode()
                    }, tran);

                    // Only after the commit is the transaction marked Ok with the new approval id.
                    DAL.ADB.Commit(tran);

                    transaccion.Result = aprobacionId;
                    transaccion.Message = "Transacción finalizada correctamente";
                    transaccion.State = PPE.Utils.TransactionState.Ok;
                }
                catch (Exception)
                {
                    // Rolling back then rethrowing lets the outer catch turn the exception into
                    // the returned Message.
                    DAL.ADB.Rollback(tran);

                    throw;
                }
            }
            catch (Exception e)
            {
                // On any failure State stays at its default and only Message carries the exception
                // text.
                transaccion.Message = e.Message;
            }

            return transaccion;
        }

        /// <summary>
        /// Pages the approvals whose current pending group includes the signed-in user, for
        /// DataTables-style requests. A COUNT query runs first over the same FROM and WHERE text,
        /// and the page query runs only when that count is above zero. estado, when given, limits
        /// rows to one approval status id.
        /// </summary>
        public PPE.Utils.Transaction Listar<T>(PPE.Utils.RequestDT request, long? estado)
        {
            var transaccion = new PPE.Utils.Transaction();

            try
            {
                var sql = @"SELECT COUNT(1)";

                // The join on ppagu keeps only rows where the session user is an active member of
                // the group returned by GrupoPendienteEnTurno and has not answered yet (status
                // Pendiente), so each user sees only approvals waiting on them.
                var sqlUnion = @"FROM pro_aprobaciones ppa INNER JOIN " + AprobacionBl.GrupoPendienteEnTurno + @" ppag ON ppag.ProAprobacionId = ppa.Id INNER JOIN pro_aprobaciones_grupos_usuarios ppagu ON ppagu.ProAprobacionGrupoId = ppag.Id AND ppagu.GesUsuarioId = @UsuarioId AND ppagu.GenAprobacionStatusId = @AprobacionStatusId AND ppagu.Estado = 1 INNER JOIN gen_aprobaciones_status gas ON gas.Id = ppa.GenAprobacionStatusId INNER JOIN pro_presupuestos pp ON ppa.ProPresupuestoId = pp.Id INNER JOIN pro_presupuestos_versiones ppv ON ppa.ProPresupuestoVersionId = ppv.Id INNER JOIN ges_empresas ge ON ge.Id = pp.GesEmpresaId INNER JOIN ges_clientes gc ON gc.Id = pp.GesClienteId INNER JOIN tra_ordenes_trabajo tot ON tot.Id = pp.TraOrdenTrabajoId INNER JOIN ges_clientes_productos gcp ON gcp.Id = tot.GesClienteProductoId INNER JOIN ges_usuarios gu ON gu.Id = ppa.GesUsuarioId INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId INNER JOIN pro_facturas pf ON pf.Id = ppa.ProFacturaId INNER JOIN pro_presupuestos_ordenes_compras ppoc ON ppoc.Id = pf.ProPresupuestoOrdenCompraId INNER JOIN gen_facturas_estados gfe ON gfe.Id = pf.GenFacturaEstadoId ";
                // Every later filter is appended with AND, so this base condition keeps the WHERE
                // valid when no other filter is added.
                var sqlWhere = "WHERE ppa.GenJerarquiaAprobacionTipoId = @JerarquiaAprobacionTipoId ";

                //filter
                var search = request.search.value;
                // A null search adds no clause; otherwise the same @Search pattern is matched
                // against invoice, group, order, budget, company, client, work order, sender and
                // status columns.
                if (search != null)
                    sqlWhere +=
                        "AND ( pf.Id LIKE @Search OR ppag.Id LIKE @Search OR pf.NumeroDocumento LIKE @Search OR ppoc.Id LIKE @Search OR ppa.ProPresupuestoId LIKE @Search OR ppv.VersionExterna LIKE @Search OR ge.NombreComercial LIKE @Search OR gc.NombreComercial LIKE @Search OR tot.Codigo LIKE @Search OR tot.Descripcion LIKE @Search OR tot.Referencia LIKE @Search OR gp.NombreCompleto LIKE @Search OR gas.Nombre LIKE @Search OR gfe.Nombre LIKE @Search ) ";

                // gas.id is the approval's overall status, so estado filters on the approval, not
                // on the user's own answer.
                if (estado != null)
                    sqlWhere += " AND gas.id  = @Estado ";

                // Order and limit come from the request and are appended only to the page query,
                // not to the count.
                var sqlLimit = request.SqlLimit;
                var sqlOrder = request.SqlOrder;

                // The count and the page share sqlUnion and sqlWhere, so RecordsTotal reflects the
                // filtered set before paging.
                var q = sql + " " + sqlUnion + " " + sqlWhere;
                // Search is wrapped in percent signs for LIKE; a search of "F-12" is sent as
                // "%F-12%", matching any column that contains it.
                var recordsFiltered = DAL.ADB.Query<int>(q, new
                {
                    JerarquiaAprobacionTipoId = Gestion.JerarquiaAprobacionBl.JerarquiaAprobacionTipo.FacturaProveedor
                        .GetHashCode(),
                    AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode(),
                    UsuarioId = _sesion.Id,
                    Search = "%" + search + "%",
                    Estado = estado
                });
                List<T> lista = new List<T>();
                // With no matching rows the page query is skipped and Result is an empty list.
                if (recordsFiltered > 0)
                {
                    sql = @"SELECT pf.Id, ppag.Id AS AprobacionPresupuestoGrupoId, ppagu.Id AS AprobacionPresupuestoGrupoUsuarioId, pf.NumeroDocumento, ppoc.Id as OrdenCompra, ppa.ProPresupuestoId AS NumeroPresupuesto, ppv.VersionExterna, ge.NombreComercial AS Empresa, gc.NombreComercial AS Cliente, tot.Codigo AS OrdenTrabajo, tot.Descripcion AS DescripcionOrdenTrabajo, tot.Referencia, DATE_FORMAT(pf.FechaHora, '%d/%m/%Y') AS FechaRadicacion, gp.NombreCompleto AS EnviadoPor, gas.Nombre AS Estado, ppa.GenAprobacionStatusId AS EstadoId, gfe.Nombre as EstadoFactura ";
                    // The page query appends sqlOrder and sqlLimit after the same WHERE used for
                    // the count.
                    q = sql + " " + sqlUnion + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;
                    lista = DAL.ADB.QueryList<T>(q,
                        new
                        {
                            JerarquiaAprobacionTipoId =
                                Gestion.JerarquiaAprobacionBl.JerarquiaAprobacionTipo.FacturaProveedor.GetHashCode(),
                            AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode(),
                            UsuarioId = _sesion.Id,
                            Search = "%" + search + "%",
                            Estado = estado
                        });
                }

                // A fresh Transaction replaces the first one on success, so Message is left empty
                // in the successful result.
                transaccion = new PPE.Utils.Transaction()
                {
                    Result = lista,
                    RecordsTotal = recordsFiltered,
                    State = PPE.Utils.TransactionState.Ok
                };
            }
            catch (Exception e)
            {
                transaccion.Message = e.Message;
            }

            return transaccion;
        }

        /// <summary>
        /// Records the session user's answer for one group-user row, then decides whether the whole
        /// approval ends. All lookups and checks run before the DAL transaction opens, and each
        /// failed check returns a message without writing anything.
        /// </summary>
        public PPE.Utils.Transaction Responder(dynamic model)
        {
            var transaccion = new PPE.Utils.Transaction();

            try
            {
                var aprobacionGrupoUsuarioId = model.AprobacionPresupuestoGrupoUsuarioId;
                // The session id is cast to long for the ownership check below.
                var usuarioId = (long) _sesion.Id;
                var aprobacionStatusId = model.AprobacionStatusId;

                // Refuses answers for a group-user row that ValidarUsuario does not tie to the
                // signed-in user.
                if (!AprobacionGrupoUsuarioBl.ValidarUsuario(aprobacionGrupoUsuarioId, usuarioId))
                {
                    transaccion.Message = "Ocurrio un error, por favor vuelva actualizar la página.";
                    return transaccion;
                }

                // Walks up from the group-user row to its group, its approval, the budget and the
                // budget's version and state; any missing link stops with a generic error.
                long? aprobacionGrupoId =
                    AprobacionGrupoBl.ConsultarIdPorAprobacionGrupoUsuarioId(aprobacionGrupoUsuarioId);
                if (!aprobacionGrupoId.HasValue)
                {
                    transaccion.Message = "Ocurrio un error, comuníquese con el administrador.";
                    return transaccion;
                }

                long? presupuestoAprobacionId = AprobacionBl.ConsultarIdPorAprobacionGrupoId(aprobacionGrupoId.Value);
                if (!presupuestoAprobacionId.HasValue)
                {
                    transaccion.Message = "Ocurrio un error, comuníquese con el administrador.";
                    return transaccion;
                }

                long? presupuestoId = AprobacionBl.ConsultarPresupuestoId(presupuestoAprobacionId.Value);
                if (!presupuestoId.HasValue)
                {
                    transaccion.Message = "Ocurrio un error, comuníquese con el administrador.";
                    return transaccion;
                }

                long? versionPresupuestoId = PresupuestoBl.ConsultarVersionPresupuestoId(presupuestoId.Value);
                if (!versionPresupuestoId.HasValue)
                {
                    transaccion.Message = "Ocurrio un error, comuníquese con el administrador.";
                    return transaccion;
                }

                long? estadoPresupuestoId = PresupuestoBl.ConsultarEstadoPresupuestoId(presupuestoId.Value);
                if (!estadoPresupuestoId.HasValue)
                {
                    transaccion.Message = "Ocurrio un error, comuníquese con el administrador.";
                    return transaccion;
                }

                // The invoice id is taken from the approval found above, and its state and
                // purchase order are read from it.
                long? facturaId = FacturaProveedorBl.ConsultarFacturaId(presupuestoAprobacionId.Value);

                long? facturaEstado = FacturaProveedorBl.ConsultarEstadoFactura(facturaId.Value);
                long? presupuestoOrdenCompraId = FacturaProveedorBl.ConsultarPresupuestoOrdenCompraId(facturaId.Value);

                // Answers are accepted only while the invoice is still EnRevision, the state Crear
                // puts it in; an invoice already approved or rejected is refused.
                if (facturaEstado != FacturaProveedorBl.EstadoFactura.EnRevision.GetHashCode())
                {
                    transaccion.Message = "La Factura de proveedor no se encuentra en estado 'En aprobación'";
                    return transaccion;
                }

                // The next pending group is looked up before this answer is written, and its
                // presence decides below whether the approval closes.
                long? aprobacionGrupoIdSiguiente =
                    AprobacionGrupoBl.ConsultarAprobacionGrupoIdSiguientePendienteAprobacion(aprobacionGrupoId.Value);

                // The answer, the group status and any invoice, order or approval changes share
                // tran and commit together.
                var tran = DAL.ADB.GetTransaction();
                try
                {
                    // The user's answer and observations are stored first, then the group takes
                    // the same status as that answer.
                    AprobacionGrupoUsuarioBl.Responder(aprobacionGrupoUsuarioId, aprobacionStatusId,
                        model.Observaciones, tran);
                    AprobacionGrupoBl.CambiarStatus(aprobacionGrupoId.Value, aprobacionStatusId, tran);

                    //Rechazado
                    if (aprobacionStatusId == AprobacionBl.AprobacionStatus.Rechazado.GetHashCode())
                    {
                        // A rejection closes everything at once whatever groups remain: the
                        // invoice becomes Rechazada, the purchase order returns to Registrada and
                        // the approval takes the rejected status.
                        FacturaProveedorBl.CambiarEstadoFacturaProveedor(
                            facturaId.Value, presupuestoOrdenCompraId.Value,
                            FacturaProveedorBl.EstadoFactura.Rechazada, _sesion, tran);

                        PresupuestoOrdenCompraBl.CambiarEstadoOrdenCompra(
                            presupuestoOrdenCompraId.Value, PresupuestoOrdenCompraBl.EstadoPresupuestoOrdenCompra
                                .Registrada, _sesion, tran);

                        transaccion.Message = "Transacción finalizada Correctamente.";
                        // The approval's own status is changed only in the two closing branches;
                        // while other groups remain it stays as it was.
                        AprobacionBl.CambiarStatus((long) presupuestoAprobacionId, aprobacionStatusId, tran);
                    }
                    //No hay mas pendientes de aprobar
                    else if (!aprobacionGrupoIdSiguiente.HasValue)
                    {
                        // When the lookup found no further pending group, a non-rejecting answer
                        // finishes the approval: the invoice becomes Aprobada and the purchase
                        // order Facturada.
                        FacturaProveedorBl.CambiarEstadoFacturaProveedor(facturaId.Value, presupuestoOrdenCompraId.Value
                            , FacturaProveedorBl.EstadoFactura.Aprobada, _sesion, tran);

                        PresupuestoOrdenCompraBl.CambiarEstadoOrdenCompra(presupuestoOrdenCompraId.Value
                            , PresupuestoOrdenCompraBl.EstadoPresupuestoOrdenCompra.Facturada, _sesion, tran);

                        transaccion.Message = "Transacción finalizada Correctamente.";
                        AprobacionBl.CambiarStatus((long) presupuestoAprobacionId, aprobacionStatusId, tran);
                    }
                    else
                        transaccion.Message = "Transacción finalizada Correctamente.";

                    // In the remaining case only the user row and group status were written, and
                    // the approval waits for the next group.
                    DAL.ADB.Commit(tran);

                    // Result carries the approval id, which callers can pass to
                    // ListarUsuariosSiguientesPendientesPorAprobar or ConsultarStatus.
                    transaccion.Result = presupuestoAprobacionId;
                    transaccion.State = PPE.Utils.TransactionState.Ok;
                }
                catch (Exception)
                {
                    DAL.ADB.Rollback(tran);

                    throw;
                }
            }
            catch (Exception e)
            {
                transaccion.Message = e.Message;
            }

            return transaccion;
        }

        /// <summary>
        /// Returns name, business email and personal email of the users who still have to answer in
        /// the group currently in turn. It returns nothing once the approval itself is no longer
        /// Pendiente or no longer active, because the WHERE requires both.
        /// </summary>
        public PPE.Utils.Transaction ListarUsuariosSiguientesPendientesPorAprobar<T>(
            long presupuestoAprobacionId)
        {
            var transaccion = new PPE.Utils.Transaction();

            try
            {
                // Here the next group is the pending group with the lowest Orden. The employee
                // join is a LEFT JOIN so that people without an employee record still appear,
                // with a null CorreoEmpresarial.
                var sql =
                    @"SELECT gp.NombreCompleto AS NombreCompleto, ge.CorreoEmpresarial AS CorreoEmpresarial, gp.Correo AS CorreoPersonal FROM pro_aprobaciones ppa INNER JOIN " + AprobacionBl.GrupoPendienteEnTurno + @" ppag ON ppag.ProAprobacionId = ppa.Id INNER JOIN pro_aprobaciones_grupos_usuarios ppagu ON ppagu.ProAprobacionGrupoId = ppag.Id AND ppagu.GenAprobacionStatusId = @AprobacionStatusId AND ppagu.Estado = 1 INNER JOIN ges_usuarios gu ON gu.Id = ppagu.GesUsuarioId INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId LEFT JOIN ges_empleados ge ON ge.GesPersonaId = gp.Id WHERE ppa.Id = @PresupuestoAprobacionId AND ppa.GenAprobacionStatusId = @AprobacionStatusId AND ppa.Estado = 1";

                // The same Pendiente id filters both the approval and each group user, so users
                // who already answered drop out.
                var result = DAL.ADB.QueryList<T>(sql, new
                {
                    PresupuestoAprobacionId = presupuestoAprobacionId,
                    AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode()
                });

                transaccion.State = PPE.Utils.TransactionState.Ok;
                transaccion.Result = result;
            }
            catch (Exception e)
            {
                transaccion.Message = e.Message;
            }

            return transaccion;
        }

        /// <summary>
        /// Loads the detail of one invoice approval by approval id: invoice data, order, budget,
        /// company, client, work order, sender with both emails, and the invoice amounts.
        /// </summary>
        public PPE.Utils.Transaction Consultar<T>(long facturaAprobacionId)
        {
            var transaccion = new PPE.Utils.Transaction();

            try
            {
                // pp is joined through both the purchase order and the approval, so a row appears
                // only when they point to the same budget. Dates come back as dd/mm/yyyy text from
                // DATE_FORMAT, and LIMIT 1 keeps a single row.
                var sql =
                    "SELECT pf.Id, pf.NumeroDocumento, ppoc.Id as OrdenCompra, pp.Id AS NumeroPresupuesto, ppv.VersionExterna, ge.NombreComercial AS Empresa, gc.NombreComercial AS Cliente, tot.Codigo AS OrdenTrabajo, tot.Descripcion AS DescripcionOrdenTrabajo, tot.Referencia, DATE_FORMAT(pf.FechaHora, '%d/%m/%Y') AS FechaRadicacion, gp.NombreCompleto AS EnviadoPor, gp.Correo AS CorreoPersonal, gem.CorreoEmpresarial AS CorreoEmpresarial, gfe.Nombre as EstadoFactura, DATE_FORMAT(pf.FechaDocumento, '%d/%m/%Y') as FechaFactura, DATE_FORMAT(pf.FechaVencimientoDocumento, '%d/%m/%Y') as FechaVencimiento, pf.ValorDocumento as Valor, pf.ImpuestoDocumento as Impuestos, pf.ValorTotalDocumento as Total FROM pro_facturas pf INNER JOIN  pro_aprobaciones ppa ON ppa.ProFacturaId = pf.Id INNER JOIN  pro_presupuestos_ordenes_compras ppoc ON ppoc.Id = pf.ProPresupuestoOrdenCompraId INNER JOIN pro_presupuestos pp ON pp.Id = ppoc.ProPresupuestoId AND ppa.ProPresupuestoId = pp.Id INNER JOIN pro_presupuestos_versiones ppv ON ppv.Id = ppoc.ProPresupuestoVersionId INNER JOIN ges_empresas ge ON ge.Id = pp.GesEmpresaId INNER JOIN ges_clientes gc ON gc.Id = pp.GesClienteId INNER JOIN tra_ordenes_trabajo tot ON tot.Id = pp.TraOrdenTrabajoId INNER JOIN ges_usuarios gu ON gu.Id = ppa.GesUsuarioId INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId INNER JOIN gen_facturas_estados gfe ON gfe.Id = pf.GenFacturaEstadoId LEFT JOIN ges_empleados gem ON gem.GesPersonaId = gp.Id WHERE ppa.Id = @FacturaAprobacionId LIMIT 1 ";

                // Result holds whatever Query returns for that one row, typed as T.
                var result = DAL.ADB.Query<T>(sql, new
                {
                    FacturaAprobacionId = facturaAprobacionId
                });

                transaccion.State = PPE.Utils.TransactionState.Ok;
                transaccion.Result = result;
            }
            catch (Exception e)
            {
                transaccion.Message = e.Message;
            }

            return transaccion;
        }

        /// <summary>
        /// Lists, for one invoice, every group member with the group's order and name, both
        /// statuses, the observation and the answer time, across every approval row of the
        /// FacturaProveedor type recorded for that invoice. It counts first and runs the page query
        /// only when the count is above zero.
        /// </summary>
        public PPE.Utils.Transaction ListarJerarquia<T>(long facturaId, PPE.Utils.RequestDT request)
        {
            var transaccion = new PPE.Utils.Transaction();

            try
            {
                var sql = @"SELECT COUNT(1)";

                // No Estado filter is applied here, so inactive group users and approval rows
                // still appear in the listing.
                var sqlUnion =
                    @"FROM pro_aprobaciones_grupos_usuarios ppagu  INNER JOIN ges_usuarios gu ON gu.Id = ppagu.GesUsuarioId INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId INNER JOIN pro_aprobaciones_grupos ppag ON ppagu.ProAprobacionGrupoId = ppag.Id INNER JOIN pro_aprobaciones ppa ON ppag.ProAprobacionId = ppa.Id AND ppa.GenJerarquiaAprobacionTipoId = @JerarquiaAprobacionTipoId AND ppa.ProFacturaId = @FacturaId ";
                // The constant condition gives a WHERE to append to, with no search filter in this
                // listing.
                var sqlWhere = "WHERE 1 = 1";

                var q = sql + " " + sqlUnion + " " + sqlWhere;
                var recordsFiltered = DAL.ADB.Query<int>(q, new
                {
                    FacturaId = facturaId,
                    JerarquiaAprobacionTipoId =
                        Gestion.JerarquiaAprobacionBl.JerarquiaAprobacionTipo.FacturaProveedor.GetHashCode()
                });

                List<T> result = new List<T>();

                // Order and limit are read only when there are rows to page.
                if (recordsFiltered > 0)
                {
                    var sqlOrder = request.SqlOrder;
                    var sqlLimit = request.SqlLimit;

                    // DISTINCT removes repeated rows with identical values in all selected
                    // columns.
                    sql =
                        @"SELECT DISTINCT ppag.Orden AS Orden,ppag.Nombre AS Grupo,gp.NombreCompleto AS Persona,ppag.GenAprobacionStatusId AS GrupoStatusId,ppagu.GenAprobacionStatusId AS GrupoUsuarioStatusId,ppagu.Observacion AS Observacion,ppagu.FechaHoraRespuesta AS FechaHoraRespuesta";

                    q = sql + " " + sqlUnion + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;
                    result = DAL.ADB.QueryList<T>(q, new
                        {
                            FacturaId = facturaId,
                            JerarquiaAprobacionTipoId =
                                Gestion.JerarquiaAprobacionBl.JerarquiaAprobacionTipo.FacturaProveedor.GetHashCode()
                        }
                    );
                }

                // As in Listar, a new Transaction replaces the first, so a successful result
                // carries no Message.
                transaccion = new PPE.Utils.Transaction()
                {
                    Result = result,
                    RecordsTotal = recordsFiltered,
                    State = PPE.Utils.TransactionState.Ok
                };
            }
            catch (Exception e)
            {
                transaccion.Message = e.Message;
            }

            return transaccion;
        }

        /// <summary>
        /// Returns in Result the GenAprobacionStatusId of one approval row, reading only rows with
        /// Estado = 1.
        /// </summary>
        public PPE.Utils.Transaction ConsultarStatus(long aprobacionPresupuestoId)
        {
            var transaccion = new PPE.Utils.Transaction();

            try
            {
                // The id matched here is the pro_aprobaciones id, the same value Crear and
                // Responder return in Result.
                var sql =
                    "SELECT GenAprobacionStatusId AS AprobacionStatusId FROM pro_aprobaciones WHERE Id = @AprobacionPresupuestoId AND Estado = 1 LIMIT 1";

                var result = DAL.ADB.Query<long?>(sql, new
                {
                    AprobacionPresupuestoId = aprobacionPresupuestoId
                });

                // Result is a nullable long, so callers must allow for a null status.
                transaccion.Result = result;
                transaccion.State = PPE.Utils.TransactionState.Ok;
            }
            catch (Exception e)
            {
                transaccion.Message = e.Message;
            }

            return transaccion;
        }
    }
}
