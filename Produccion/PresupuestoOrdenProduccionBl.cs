/*
 * Creates, cancels, lists and reads production orders for a budget (presupuesto), stored in MySQL
 * through DAL.ADB. Crear checks the budget state, inserts the order, links the chosen items and
 * associated items to it, then stores totals summed from those items, all in one database
 * transaction. Cancelar marks an order cancelled and unlinks its items, also in one transaction.
 * The write methods take the user id from the session given to the constructor. The instance
 * methods report exceptions as the returned Transaction's message, and set its State to Ok only on
 * success.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using PPE.Utils;

namespace BL.Produccion
{
    /// <summary>
    /// Clase para el manejo Orden de Producción para Presupuestos
    /// </summary>
    public class PresupuestoOrdenProduccionBl
    {
        /// <summary>
        /// Session object bound at runtime; Crear and Cancelar read its Id as the acting user. If
        /// it is null, reading Id throws inside the inner try, so the work is rolled back and the
        /// error text becomes the Transaction message.
        /// </summary>
        private dynamic _sesion;

        public PresupuestoOrdenProduccionBl(object sesion = null)
        {
            _sesion = sesion;
        }

        #region Escritura

        /// <summary>
        /// Returns a Transaction whose State is Ok only after the commit. Every rejection and every
        /// exception instead leaves only a Message, so callers must check State rather than catch.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            Transaction tr = new Transaction();
            MySqlConnection cnn = new MySqlConnection();
            try
            {
                #region Validaciones

                // The budget state is read before any database transaction opens, so a rejected
                // budget costs no rollback.
                var presupuestoEstadoId = PresupuestoBl.ConsultarEstadoPresupuestoId(model.PresupuestoId);

                // Production orders are allowed only in the six listed budget states: approved by
                // client, in ordering, invoiced, partly invoiced, paid and partly paid. Any other
                // state ends the call here with a message. The states are compared by their
                // numeric value, taken through GetHashCode.
                if (presupuestoEstadoId != PresupuestoBl.EstadoPresupuesto.AprobadoPorCliente.GetHashCode() && presupuestoEstadoId != PresupuestoBl.EstadoPresupuesto.EnOrdenacion.GetHashCode() &&
                    presupuestoEstadoId != PresupuestoBl.EstadoPresupuesto.Facturado.GetHashCode() && presupuestoEstadoId != PresupuestoBl.EstadoPresupuesto.ParcialmenteFacturado.GetHashCode() &&
                    presupuestoEstadoId != PresupuestoBl.EstadoPresupuesto.Pagado.GetHashCode() && presupuestoEstadoId != PresupuestoBl.EstadoPresupuesto.PagadoParcialmente.GetHashCode())
                {
                    tr.Message = "No se puede generar Ordenes de Produccion en este estado del Presupuesto";
                    return tr;
                }

                #endregion

                #region Datos Versión

                // The order is tied to the budget's current version. The same version id later
                // restricts which item rows the link updates can touch.
                var presupuestoVersionId = PresupuestoBl.ConsultarVersionPresupuestoId(model.PresupuestoId);

                #endregion

                // From here every write shares transaction ts. A failed check on any item rolls
                // back the order insert and all item links made so far, so the order is saved with
                // all its items or not at all.
                var ts = DAL.ADB.GetTransaction();
                try
                {
                    #region Guardar Orden Producción

                    // Dates arrive as day/month/year text and are parsed by STR_TO_DATE with
                    // '%d/%m/%Y'. For example '05/03/2024' is stored as 5 March. FechaHoraCreacion
                    // is set by the server's NOW().
                    string sql = @"
                        INSERT INTO pro_presupuestos_ordenes_produccion 
                        (ProPresupuestoId,ProPresupuestoVersionId,GenPresupuestoOrdenProduccionEstadoId,GesProveedorId,FechaEntrega,FechaRadicacion,FechaVigenciaInicial,FechaVigenciaFinal,GenOrdenFormaPagoId,LugarEntrega
                        ,Observacion,NotaLegal,GesUsuarioId,FechaHoraCreacion) 
                        VALUES 
                        (@PresupuestoId,@PresupuestoVersionId,@EstadoOrdenProduccion,@ProveedorId,STR_TO_DATE(@FechaEntrega, '%d/%m/%Y'),STR_TO_DATE(@FechaRadicacion, '%d/%m/%Y'),STR_TO_DATE(@FechaVigenciaInicial, '%d/%m/%Y'),STR_TO_DATE(@FechaVigenciaFinal, '%d/%m/%Y'),@FormaPagoId,@LugarEntrega
                        ,@Observacion,@NotaLegal,@UsuarioId,NOW())";

                    // A new order always starts in state Registrada (1). Cancelar can move it only
                    // from that state.
                    var parametros = new
                    {
                        PresupuestoId = model.PresupuestoId,
                        PresupuestoVersionId = presupuestoVersionId,
                        EstadoOrdenProduccion = EstadoPresupuestoOrdenProduccion.Registrada.GetHashCode(),
                        ProveedorId = model.ProveedorId,
                        FechaEntrega = model.FechaEntrega,
                        FechaRadicacion = model.FechaRadicacion,
                        FechaVigenciaInicial = model.FechaVigenciaInicial,
                        FechaVigenciaFinal = model.FechaVigenciaFinal,
                        FormaPagoId = model.FormaPagoId,
                        LugarEntrega = model.LugarEntrega,
                        Observacion = model.Observacion,
                        NotaLegal = model.NotaLegal,
                        UsuarioId = _sesion.Id
                    };

                    // The id returned by the insert is used below to link items and to update the
                    // order's totals. A null result is treated as a failed insert.
                    var ordenProduccionId = DAL.ADB.Insert(sql, parametros, ts);
                    if (ordenProduccionId == null)
                    {
                        tr.Message = "Ocurrio un error, por favor comuniquese con el administrador.";
                        return tr;
                    }

                    #endregion

                    // These running sums collect volume, internal subtotal and internal taxes from
                    // every linked item and associated item. They are written to the order once
                    // both loops finish.
                    decimal totalVolumen = 0, subTotal = 0, totalImpuestosInternos = 0, total = 0;
                    #region Relación Items en Orden Producción

                    // Either list may be null, and then that group is skipped. An order can
                    // therefore be created with no items, and its totals all stay 0.
                    if (model.ListaItems != null)
                    {
                        // The link only sets an order id on a row of this budget and version that
                        // is active (Estado = 1) and not yet tied to an order, so an item that is
                        // already linked keeps its current order.
                        sql = @"
                                UPDATE pro_presupuestos_items SET 
                                ProPresupuestoOrdenProduccionId = @OrdenProduccionId 
                                WHERE Id = @ItemId AND ProPresupuestoId = @PresupuestoId AND ProPresupuestoVersionId = @PresupuestoVersionId AND ProPresupuestoOrdenProduccionId IS NULL AND ProPresupuestoOrdenProduccionId IS NULL AND Estado = 1";

                        // Each item is checked before it is linked, and the first failure rolls
                        // back everything. For example, with items [10, 11], if 11 fails a check
                        // then item 10's link and the order insert are both undone.
                        foreach (var item in model.ListaItems)
                        {
                            // Rejects ids that do not belong to this budget version. The reply
                            // asks the user to reload the page.
                            if (!PresupuestoItemBl.ValidarItemPerteneceAPresupuesto(item, model.PresupuestoId, presupuestoVersionId))
                            {
                                DAL.ADB.Rollback(ts);
                                tr.Message = "Ocurrió un error, por favor recargue la página.";
                                return tr;
                            }

                            // An item already tied to a purchase order or a production order is
                            // refused. The message shows the value that ConsultarOrden returns for
                            // that item.
                            if (PresupuestoItemBl.ValidarAsociadosConOrdenCompra(item, ts))
                            {
                                DAL.ADB.Rollback(ts);
                                var pitemId = PresupuestoItemBl.ConsultarOrden(item);
                                tr.Message = $"El ítem {pitemId} tiene asociado(s) con orden(es) de compra.";
                                return tr;
                            }

                            if (PresupuestoItemBl.ValidarAsociadosConOrdenProduccion(item, ts))
                            {
                                DAL.ADB.Rollback(ts);
                                var pitemId = PresupuestoItemBl.ConsultarOrden(item);
                                tr.Message = $"El ítem {pitemId} tiene asociado(s) con orden(es) de producción.";
                                return tr;
                            }

                            // Each row uses the same UPDATE text. Only the item id changes between
                            // rows.
                            var parametrosItem = new
                            {
                                ItemId = item,
                                OrdenProduccionId = ordenProduccionId,
                                PresupuestoId = model.PresupuestoId,
                                PresupuestoVersionId = presupuestoVersionId
                            };

                            DAL.ADB.Update(sql, parametrosItem, ts);

                            // The totals are read per item after its link update and inside the
                            // loop, so only items that passed every check add to the sums.
                            totalVolumen += PresupuestoItemBl.ConsultaTotalVolumen(item);
                            subTotal += PresupuestoItemBl.ConsultarSubTotalInterno(item);
                            totalImpuestosInternos += PresupuestoItemBl.ConsultarTotalImpuestoInterno(item);
                        }
                    }
                    #endregion

                    #region Relación Asociados en Orden Producción

                    // Associated items follow the same flow as the main items, but they are
                    // checked through PresupuestoItemAsociadoBl for existing purchase or
                    // production orders.
                    if (model.ListaItemsAsociados != null)
                    {
                        sql = @"
                                UPDATE pro_presupuestos_items SET 
                                ProPresupuestoOrdenProduccionId = @OrdenProduccionId 
                                WHERE Id = @ItemId AND ProPresupuestoId = @PresupuestoId AND ProPresupuestoVersionId = @PresupuestoVersionId AND ProPresupuestoOrdenProduccionId IS NULL AND ProPresupuestoOrdenProduccionId IS NULL AND Estado = 1";

                        // The item ids and associated item ids go into the same sums and get the
                        // same link update on pro_presupuestos_items.
                        foreach (var itemAsociado in model.ListaItemsAsociados)
                        {
                            if (!PresupuestoItemBl.ValidarItemPerteneceAPresupuesto(itemAsociado, model.PresupuestoId, presupuestoVersionId))
                            {
                                DAL.ADB.Rollback(ts);
                                tr.Message = "Ocurrió un error, por favor recargue la página.";
                                return tr;
                            }

                            if (PresupuestoItemAsociadoBl.ValidarItemConOrdenCompra(itemAsociado, ts))
                            {
                                DAL.ADB.Rollback(ts);
                                var pitemId = PresupuestoItemBl.ConsultarOrden(itemAsociado);
                                tr.Message = $"El ítem del asociado {pitemId} tiene orden de compra.";
                                return tr;
                            }

                            if (PresupuestoItemAsociadoBl.ValidarItemConOrdenProduccion(itemAsociado, ts))
                            {
                                DAL.ADB.Rollback(ts);
                                var pitemId = PresupuestoItemBl.ConsultarOrden(itemAsociado);
                                tr.Message = $"El ítem del asociado {pitemId} tiene orden de produccion.";
                                return tr;
                            }

                            var parametrosAsociado = new
                            {
                                ItemId = itemAsociado,
                                OrdenProduccionId = ordenProduccionId,
                                PresupuestoId = model.PresupuestoId,
                                PresupuestoVersionId = presupuestoVersionId
                            };

                            DAL.ADB.Update(sql, parametrosAsociado, ts);

                            totalVolumen += PresupuestoItemBl.ConsultaTotalVolumen(itemAsociado);
                            subTotal += PresupuestoItemBl.ConsultarSubTotalInterno(itemAsociado);
                            totalImpuestosInternos += PresupuestoItemBl.ConsultarTotalImpuestoInterno(itemAsociado);
                        }
                    }
                    #endregion

                    // Volume is subtracted from the order total. For example, a subtotal of 1000,
                    // taxes of 190 and a volume of 50 give a total of 1000 + 190 − 50 = 1140.
                    total = subTotal + totalImpuestosInternos - totalVolumen;

                    #region Actualizar Totales

                    // The totals are written in a second update because the order id, and the sums
                    // over its linked items, exist only after the insert and both loops.
                    sql = @"
                        UPDATE pro_presupuestos_ordenes_produccion SET TotalVolumen = @TotalVolumen,SubTotal = @SubTotal,TotalImpuestos = @TotalImpuestos,Total = @Total WHERE Id = @OrdenProduccionId";

                    var parametrosTotales = new
                    {
                        OrdenProduccionId = ordenProduccionId,
                        TotalVolumen = totalVolumen,
                        SubTotal = subTotal,
                        TotalImpuestos = totalImpuestosInternos,
                        Total = total
                    };

                    DAL.ADB.Update(sql, parametrosTotales, ts);

                    #endregion

                    // The commit happens only once the insert, every link and the totals update
                    // have run without exception.
                    DAL.ADB.Commit(ts);

                    tr.Message = $"Transacción finalizada correctamente - Orden de Producción # {ordenProduccionId}";
                    tr.State = TransactionState.Ok;
                }
                catch (Exception e)
                {
                    // Rolls back the shared transaction, then rethrows so the outer catch puts the
                    // error text into the result.
                    DAL.ADB.Rollback(ts);
                    throw;
                }

            }
            catch (Exception e)
            {
                // The outer catch also handles errors from the state and version lookups, which
                // run before any transaction exists.
                tr.Message = e.Message;
            }
            finally { DAL.AccesoBaseDatos.CerrarConexion(cnn); }

            return tr;
        }

        /// <summary>
        /// Cancels an order that is still Registrada and whose budget is not Cerrado. The order
        /// keeps its row, and its items are freed so another order can take them.
        /// </summary>
        public Transaction Cancelar(dynamic model)
        {
            Transaction tr = new Transaction();
            try
            {
                // The variable holds the order's budget id, read from the order row, and the
                // budget state check uses that id.
                var ordenProduccionId = ConsultarPresupuestoId(model.OrdenProduccionId);

                #region Validaciones
                // A budget in the Cerrado state blocks cancelling any of its orders.
                if (PresupuestoBl.ConsultarEstadoPresupuestoId(ordenProduccionId) == PresupuestoBl.EstadoPresupuesto.Cerrado.GetHashCode())
                {
                    tr.Message = "El presupuesto asociado a la Orden de Produccion ya se encuentra Cerrado.";
                    return tr;
                }

                var estadoOrdenProduccionId = ConsultarEstadoOrdenProduccion(model.OrdenProduccionId);

                // Cancelada (2) gets its own message. Any other state except Registrada (1), such
                // as Trasladada (3), falls through to the general refusal.
                if (estadoOrdenProduccionId == EstadoPresupuestoOrdenProduccion.Cancelada.GetHashCode())
                {
                    tr.Message = "La Orden de Compra ya se encuentra Cancelada.";
                    return tr;
                }
                if (estadoOrdenProduccionId != EstadoPresupuestoOrdenProduccion.Registrada.GetHashCode())
                {
                    tr.Message = "La Orden de Compra no se puede cancelar en este estado.";
                    return tr;
                }

                #endregion

                // The state change and the item unlinking share one transaction, so the order is
                // never cancelled while its items stay linked, and never the other way round.
                var ts = DAL.ADB.GetTransaction();
                try
                {
                    #region Actualizar Estado

                    // Records the new state, the cancelling user, the time and the reason on the
                    // order row.
                    string sql = @"UPDATE pro_presupuestos_ordenes_produccion SET GenPresupuestoOrdenProduccionEstadoId = @OrdenProduccionEstadoId,ObservacionesCancelacion = @ObservacionesCancelacion,FechaHoraCancelacion = NOW(),GesUsuarioCancelacionId = @UsuarioId WHERE Id = @OrdenProduccionId";
                    var parametros = new
                    {
                        OrdenProduccionEstadoId = EstadoPresupuestoOrdenProduccion.Cancelada.GetHashCode(),
                        ObservacionesCancelacion = model.ObservacionesCancelacion,
                        OrdenProduccionId = model.OrdenProduccionId,
                        UsuarioId = _sesion.Id
                    };

                    DAL.ADB.Update(sql, parametros, ts);
                    #endregion

                    #region Eliminar Relación Items a Oreden Producción

                    // Clears the order id on every active item row that points to this order. This
                    // covers items and associated items alike, because both were linked through
                    // the same column.
                    sql = @"UPDATE pro_presupuestos_items SET ProPresupuestoOrdenProduccionId = NULL WHERE ProPresupuestoOrdenProduccionId = @OrdenProduccionId AND Estado = 1";
                    var parameters = new { OrdenProduccionId = model.OrdenProduccionId };

                    DAL.ADB.Update(sql, parameters, ts);
                    #endregion

                    DAL.ADB.Commit(ts);
                    tr.Message = "Transacción finalizada correctamente.";
                    tr.State = TransactionState.Ok;
                }
                catch (Exception e)
                {
                    DAL.ADB.Rollback(ts);
                    throw;
                }
            }
            catch (Exception e)
            {
                tr.Message = e.Message;
            }

            return tr;
        }

        #endregion

        #region Lectura

        /// <summary>
        /// Serves one page of a budget's active orders for a data table. It returns the rows and
        /// the filtered count; the count query skips the page query when nothing matches.
        /// </summary>
        public Transaction Listar<T>(long presupuestoId, RequestDT request)
        {
            Transaction tr = new Transaction();
            try
            {
                // The count query decides whether the page query runs and is returned as the total.
                string sql = $@"SELECT COUNT(1) AS Total ";
                string sqlTables = @"
                                    FROM pro_presupuestos_ordenes_produccion ppop
                                    INNER JOIN pro_presupuestos_versiones ppv ON ppv.Id = ppop.ProPresupuestoVersionId
                                    INNER JOIN gen_presupuestos_ordenes_produccion_estados gpope ON gpope.Id = ppop.GenPresupuestoOrdenProduccionEstadoId
                                    INNER JOIN ges_proveedores gp ON gp.Id = ppop.GesProveedorId
                                    INNER JOIN gen_ordenes_formas_pagos gofp ON gofp.Id  = ppop.GenOrdenFormaPagoId
                                    INNER JOIN ges_usuarios gu ON gu.Id = ppop.GesUsuarioId
                                    INNER JOIN ges_personas gpe ON gpe.Id = gu.GesPersonaId ";
                // Only active orders (Estado = 1) of the given budget are listed, in both the
                // count query and the page query.
                string sqlSearch = @"WHERE ppop.ProPresupuestoId = @PresupuestoId AND ppop.Estado = 1 ";

                string search = request.search.value;
                // A non-empty search term adds an OR of LIKE tests over order id, versions, state,
                // supplier, payment form, delivery place and user name.
                if (!string.IsNullOrEmpty(search))
                    sqlSearch += @"AND ( ppop.Id LIKE @Search OR ppv.VersionInterna LIKE @Search OR ppv.VersionExterna LIKE @Search OR gpope.Nombre LIKE @Search OR gp.NombreComercial LIKE @Search OR gofp.Nombre LIKE @Search OR ppop.LugarEntrega LIKE @Search OR ppv.VersionExterna LIKE @Search OR gpe.NombreCompleto LIKE @Search ) ";

                var sqlLimit = request.SqlLimit;
                var sqlOrder = request.SqlOrder;

                // The count query takes no page limit, so it counts every matching order.
                string sqlQuery = $"{sql} {sqlTables} {sqlSearch}";
                // The term is wrapped in wildcards, so '12' becomes '%12%' and matches any listed
                // column that contains 12. When there is no search term, the parameter is still
                // sent but not used.
                var parametros = new { PresupuestoId = presupuestoId, Search = "%" + search + "%" };

                // Joins are inner joins, so an order whose supplier, payment form, state, version
                // or user row is missing is neither counted nor listed.
                int count = DAL.ADB.Query<int>(sqlQuery, parametros);

                List<T> listResult = new List<T>();
                // With a count of 0 the page query is skipped, and Result is an empty list rather
                // than null.
                if (count > 0)
                {
                    sql = $@"
                            SELECT ppop.Id AS Id,ppv.VersionInterna AS PresupuestoVersionInterna,ppv.VersionExterna AS PresupuestoVersionExterna
                            ,gpope.Nombre AS Estado,gp.NombreComercial AS Proveedor,gofp.Nombre AS FormaPago,DATE_FORMAT(ppop.FechaEntrega, '%d/%m/%Y') AS FechaEntrega,DATE_FORMAT(ppop.FechaRadicacion, '%d/%m/%Y') AS FechaRadicacion
                            ,DATE_FORMAT(ppop.FechaVigenciaInicial, '%d/%m/%Y') AS FechaVigenciaInicial,DATE_FORMAT(ppop.FechaVigenciaFinal, '%d/%m/%Y') AS FechaVigenciaFinal,ppop.LugarEntrega AS LugarEntrega,gpe.NombreCompleto AS Usuario
                            ,DATE_FORMAT(ppop.FechaHoraCreacion, '%d/%m/%Y %l:%i %p') AS FechaHoraCreacion ";
                    // The order and limit clauses come from the request as text and are appended
                    // after the filter. The same parameters serve both queries.
                    string sqlFinal = $"{sql} {sqlTables} {sqlSearch} {sqlOrder} {sqlLimit}";
                    listResult = DAL.ADB.QueryList<T>(sqlFinal, parametros);
                }

                tr.Result = listResult;
                // RecordsTotal is the count after the search filter, not the number of rows on
                // this page.
                tr.RecordsTotal = count;
                tr.State = TransactionState.Ok;
            }
            catch (Exception e)
            {
                tr.Message = e.Message;
            }

            return tr;
        }

        /// <summary>
        /// Reads one active order by id, with the names of its related rows and its dates formatted
        /// as day/month/year text. The creation time also carries a 12-hour clock with AM/PM.
        /// </summary>
        public Transaction Consultar<T>(long id)
        {
            Transaction tr = new Transaction();
            try
            {
                // Unlike Listar, this query also returns the budget id, the state id and the
                // observation text.
                string sql = @"
                            SELECT ppop.Id AS OrdenProduccionId,ppop.ProPresupuestoId AS PresupuestoId,ppv.VersionInterna AS PresupuestoVersionInterna,ppv.VersionExterna AS PresupuestoVersionExterna
                            ,gpope.Nombre AS Estado,gpope.Id AS EstadoId,gp.NombreComercial AS Proveedor,gofp.Nombre AS FormaPago,DATE_FORMAT(ppop.FechaEntrega, '%d/%m/%Y') AS FechaEntrega
                            ,DATE_FORMAT(ppop.FechaRadicacion, '%d/%m/%Y') AS FechaRadicacion,DATE_FORMAT(ppop.FechaVigenciaInicial, '%d/%m/%Y') AS FechaVigenciaInicial,DATE_FORMAT(ppop.FechaVigenciaFinal, '%d/%m/%Y') AS FechaVigenciaFinal
                            ,ppop.LugarEntrega AS LugarEntrega,ppop.Observacion AS Observacion,gpe.NombreCompleto AS Usuario,DATE_FORMAT(ppop.FechaHoraCreacion, '%d/%m/%Y %l:%i %p') AS FechaHoraCreacion
                            FROM pro_presupuestos_ordenes_produccion ppop
                            INNER JOIN pro_presupuestos_versiones ppv ON ppv.Id = ppop.ProPresupuestoVersionId
                            INNER JOIN gen_presupuestos_ordenes_produccion_estados gpope ON gpope.Id = ppop.GenPresupuestoOrdenProduccionEstadoId
                            INNER JOIN ges_proveedores gp ON gp.Id = ppop.GesProveedorId
                            INNER JOIN gen_ordenes_formas_pagos gofp ON gofp.Id  = ppop.GenOrdenFormaPagoId
                            INNER JOIN ges_usuarios gu ON gu.Id = ppop.GesUsuarioId
                            INNER JOIN ges_personas gpe ON gpe.Id = gu.GesPersonaId
                            WHERE ppop.Id = @Id AND ppop.Estado = 1";

                var parametros = new { Id = id };
                // Whatever DAL.ADB.Query returns for a missing or inactive order is passed on
                // unchanged as Result.
                var ordenProduccion = DAL.ADB.Query<T>(sql, parametros);

                tr.Result = ordenProduccion;
                tr.State = TransactionState.Ok;
            }
            catch (Exception e)
            {
                tr.Message = e.Message;
            }

            return tr;
        }

        /// <summary>
        /// Returns the budget id of an order. Exceptions reach the caller, which in Cancelar
        /// becomes the returned message.
        /// </summary>
        public static long ConsultarPresupuestoId(long ordenProduccionId)
        {
            long result = 0;
            try
            {
                // LIMIT 1 guarantees a single value even though Id is filtered by equality.
                string sql = "SELECT ProPresupuestoId FROM pro_presupuestos_ordenes_produccion WHERE Id = @Id LIMIT 1";
                var parametros = new { Id = ordenProduccionId };

                result = DAL.ADB.Query<long>(sql, parametros);
            }
            catch (Exception ex)
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Reads the order's state number from the same column as ConsultarEstadoOrdenProduccion,
        /// without the Estado = 1 filter.
        /// </summary>
        public static long ConsultarEstadoId(long ordenProduccionId)
        {
            long result = 0;
            try
            {
                string sql = "SELECT GenPresupuestoOrdenProduccionEstadoId FROM pro_presupuestos_ordenes_produccion WHERE Id = @Id";
                var parametros = new { Id = ordenProduccionId };

                result = DAL.ADB.Query<long>(sql, parametros);
            }
            catch (Exception ex)
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Cancelar uses this lookup to decide whether an order may be cancelled. It reads
        /// cancelled orders too, so the cancelled case can get its own message.
        /// </summary>
        public static long ConsultarEstadoOrdenProduccion(long ordenProduccionId)
        {
            try
            {
                string sql = "SELECT GenPresupuestoOrdenProduccionEstadoId FROM pro_presupuestos_ordenes_produccion WHERE Id = @Id";
                var parametros = new { Id = ordenProduccionId };

                long result = DAL.ADB.Query<long>(sql, parametros);
                return result;
            }
            catch (Exception ex)
            {
                throw;
            }
        }
        #endregion

        /// <summary>
        /// Order state numbers stored in GenPresupuestoOrdenProduccionEstadoId. Crear writes
        /// Registrada, Cancelar writes Cancelada, and no method here sets Trasladada.
        /// </summary>
        public enum EstadoPresupuestoOrdenProduccion
        {
            Registrada = 1,
            Cancelada = 2,
            Trasladada = 3
        }
    }
}
