/*
 * Lists and settles billing documents sent to the session user for review, using MySQL queries
 * over one shared join of sent records, invoices, document types, purchase orders, budgets, work
 * orders, companies, clients, suppliers and states. Each listing method first runs a COUNT over
 * the joins and WHERE clause, fetches rows only when that count is above zero, maps them onto the
 * caller's type T, and returns them with the count in a Transaction. Approval and rejection walk
 * items that carry FacturaId and OrdenCompraId. Inside one database transaction, they move each
 * invoice still in state 'ENR' to 'APR' or 'REC' and append a history row for each change, and the
 * history listing later reads the newest of those rows. Every query is limited to the session's Id
 * as the receiving user.
 */
using BL.General;
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;
using System;
using System.Collections.Generic;

namespace BL.Produccion
{
    /// <summary>
    /// Each public method opens its own connection through AccesoBaseDatos and closes it in a
    /// finally block. Errors are caught and returned in the Transaction's Message instead of being
    /// rethrown, so callers must inspect the result rather than wrap calls in try/catch.
    /// </summary>
    public class RevisarDocumentoBl
    {
        /// <summary>
        /// Read through dynamic binding as ((dynamic)_sesion).Id and bound as the receiving or
        /// acting user in every query. It must expose an Id member; if it is null, each method
        /// fails at that point with a runtime binding exception, which the method's catch turns
        /// into the result Message.
        /// </summary>
        private object _sesion;
        /// <summary>
        /// The default of null lets the object be built without a session, but no method can then
        /// get past its first query.
        /// </summary>
        public RevisarDocumentoBl(object sesion = null)
        {
            _sesion = sesion;
        }

        /// <summary>
        /// Returns one page of documents still in state 'ENR' that were sent to the session user,
        /// narrowed by date range, document type and supplier name. The page comes back as Result
        /// and the filtered total as RecordsTotal. If that total is 0, the second query is skipped
        /// and Result is an empty list.
        /// </summary>
        public Transaction ListarDocumento<T>(long tipo, string fechaDesde, string fechaHasta, RequestDT request)
        {
            Transaction resultado = new Transaction();
            // This placeholder is replaced by the opened connection, so the finally block always
            // has a connection object to close even when AbrirConexion throws.
            MySqlConnection connection = new MySqlConnection();
            try
            {
                connection = AccesoBaseDatos.AbrirConexion();
                // The COUNT prefix and the row SELECT further down share the same body and where
                // strings, so the total and the page always describe the same filtered set.
                var sql = "SELECT COUNT(*)";
                // These inner joins drop any invoice that lacks a type, a purchase order, a
                // budget, a work order, a company, a client, a supplier or a state. Only documents
                // complete on every link are listed or counted.
                var body = "FROM pro_facturas_enviadas pfen " +
                                     "INNER JOIN pro_facturas pf ON pf.Id = pfen.ProFacturaId " +
                                     "  INNER JOIN gen_facturas_tipos_documentos gftd " +
                                                "ON gftd.Id = pf.GenFacturaTipoDocumento " +
                                     "INNER JOIN pro_presupuestos_ordenes_compras ppoc " +
                                                "ON ppoc.Id = pf.ProPresupuestoOrdenCompraId " +
                                     "INNER JOIN pro_presupuestos pp ON pp.Id = ppoc.ProPresupuestoId " +
                                     "INNER JOIN tra_ordenes_trabajo tot ON tot.Id = pp.TraOrdenTrabajoId " +
                                     "INNER JOIN ges_empresas ge ON ge.Id = pp.GesEmpresaId " +
                                     "INNER JOIN ges_clientes gc ON gc.Id = pp.GesClienteId " +
                                     "INNER JOIN ges_proveedores gp ON gp.Id = ppoc.GesProveedorId " +
                                     "INNER JOIN gen_facturas_estados pfe " +
                                                "ON pfe.Id = pf.GenFacturaEstadoId ";
                // The gen_facturas_estados join is aliased pfe here, and its Sigla 'ENR' marks
                // documents still awaiting review. Each further filter is appended to this string
                // with a leading " AND ".
                var where = "WHERE pfe.Sigla = 'ENR' " +
                                   "AND pfen.GesUsuarioRecibeId = @GesUsuarioId";
                // Dates are day/month/year strings converted by STR_TO_DATE. The end date is
                // compared against the start of the following day, so any FechaHora on the end
                // day is included. For example, 05/03/2024 14:00 matches a range ending at 05/03/2024.
                if((fechaDesde != "" && fechaDesde != null) && (fechaHasta != "" && fechaHasta != null))
                {
                    where += " AND pf.FechaHora >= STR_TO_DATE(@FechaDesde, '%d/%m/%Y') AND pf.FechaHora < DATE_ADD(STR_TO_DATE(@FechaHasta,'%d/%m/%Y'), INTERVAL 1 DAY)";
                }
                else if((fechaDesde != "" && fechaDesde != null) || (fechaHasta != "" && fechaHasta != null))
                {
                    if(fechaDesde != "" && fechaDesde != null)
                    {
                        where += " AND pf.FechaHora >= STR_TO_DATE(@FechaDesde, '%d/%m/%Y')";
                    }
                    else
                    {
                        where += " AND pf.FechaHora < DATE_ADD(STR_TO_DATE(@FechaHasta,'%d/%m/%Y'), INTERVAL 1 DAY)";
                    }   
                }
                // TODAS skips the switch, so every type is listed. A tipo value that matches none
                // of the cases also adds no filter and behaves like TODAS.
                if (tipo != (long)TipoDocumentoFactura.TODAS)
                {
                    switch (tipo)
                    {
                        case (long)TipoDocumentoFactura.FACTURAS:
                            where += " AND gftd.Sigla = 'FAC' ";
                            break;
                        case (long)TipoDocumentoFactura.CUENTAS_COBRO:
                            where += " AND gftd.Sigla = 'CBR' ";
                            break;
                        case (long)TipoDocumentoFactura.POLIZA_CUMPLIMIENTO:
                            where += " AND gftd.Sigla = 'POL' ";
                            break;
                        case (long)TipoDocumentoFactura.OBLIGACIONES_LEGALES:
                            where += " AND  gftd.Sigla = 'LEG' ";
                            break;
                        case (long)TipoDocumentoFactura.RELACION_BCA_LIV:
                            where += " AND gftd.Sigla = 'RBL' ";
                            break;
                        case (long)TipoDocumentoFactura.ANTICIPOS:
                            where += " AND gftd.Sigla = 'ANT' ";
                            break;
                    }
                }
                // A null search value adds no supplier filter. An empty string still adds the LIKE
                // clause, which becomes '%%' and matches every non-null NombreComercial. For
                // example, a value of "acme" matches any supplier whose commercial name contains
                // it.
                var search = request.search.value;
                if (search != null)
                {
                    where += " AND ( gp.NombreComercial LIKE @search )";
                }
                // The parts are joined with spaces because the fragments do not all end in
                // whitespace. The where string, for example, ends right after @GesUsuarioId.
                var query = sql + " " + body + " " + where + " ";
                long registros = 0;
                List<T> lst = new List<T>();
                using (MySqlCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();
                    // The wildcards wrap the raw value, so the match is a substring test. The
                    // parameter is bound even when no filter was added.
                    cmd.Parameters.AddWithValue("@search", "%" + search + "%");
                    // The same session Id binding is repeated on each command, because a command
                    // only sees its own parameter collection.
                    cmd.Parameters.AddWithValue("@GesUsuarioId", ((dynamic)_sesion).Id);
                    if((fechaDesde != "" && fechaDesde != null) && (fechaDesde != "" && fechaDesde != null))
                    {
                        cmd.Parameters.AddWithValue("@FechaDesde", fechaDesde);
                        cmd.Parameters.AddWithValue("@FechaHasta", fechaHasta);
                    }
                    else if ((fechaDesde != "" && fechaDesde != null) || (fechaHasta != "" && fechaHasta != null))
                    {
                        if(fechaDesde != "" && fechaDesde != null)
                        {
                            cmd.Parameters.AddWithValue("@FechaDesde", fechaDesde);
                        }
                        else
                        {
                            cmd.Parameters.AddWithValue("@FechaHasta", fechaHasta);
                        }                        
                    }
                    // MySQL returns COUNT(*) as a 64-bit integer. Going through its string form
                    // turns it into a long whatever boxed type the driver returns.
                    var dato = cmd.ExecuteScalar();
                    registros = long.Parse(dato.ToString());
                }

                // When the count is 0, no row query runs, so an empty filter result costs a single
                // round trip.
                if (registros > 0)
                {
                    // The aliases are the names that AutoMapperList matches against T's members.
                    // pf.Id is returned twice, as DocumentoId and as Radicado, and the date and
                    // time come back preformatted as text: day/month/year and a 12-hour clock with
                    // AM/PM.
                    var select = "SELECT pf.Id AS DocumentoId, pf.NumeroDocumento AS  Numero, " +
                                        "pf.ProPresupuestoOrdenCompraId AS OrdenCompraId, " +
                                        "tot.Codigo AS OrdenTrabajo, ge.NombreComercial AS Empresa, "+
                                        "gc.NombreComercial AS Cliente, pf.Id AS Radicado, " +
                                        "DATE_FORMAT(pf.FechaHora, '%d/%m/%Y') AS Fecha, " +
                                        "TIME_FORMAT(pf.FechaHora, '%h:%i:%s %p') AS Hora, " +
                                        "gftd.Nombre AS Tipo ";
                    // request.start and request.length are read as the row offset and page size.
                    // For example, start 20 and length 10 give LIMIT 10 OFFSET 20, which returns
                    // the 21st to 30th rows in pf.Id order.
                    var limit = request.length;
                    var offset = request.start;
                    var paginator = string.Format("LIMIT {0} OFFSET {1}", limit, offset);
                    // A fixed order by invoice Id keeps the pages stable, so consecutive offsets
                    // neither repeat nor skip rows between calls.
                    var orderBy = "ORDER BY pf.Id ASC";
                    string querypaginator = select + " " + body + " " + where + " " + orderBy + " " + paginator + " ";

                    using (MySqlCommand cmd = connection.CreateCommand())
                    {
                        cmd.CommandText = querypaginator;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@search", "%" + search + "%");
                        cmd.Parameters.AddWithValue("@GesUsuarioId", ((dynamic)_sesion).Id);
                        if((fechaDesde != "" && fechaDesde != null) && (fechaDesde != "" && fechaDesde != null))
                        {
                            cmd.Parameters.AddWithValue("@FechaDesde", fechaDesde);
                            cmd.Parameters.AddWithValue("@FechaHasta", fechaHasta);
                        }
                        else if ((fechaDesde != "" && fechaDesde != null) || (fechaHasta != "" && fechaHasta != null))
                        {
                            if (fechaDesde != "" && fechaDesde != null)
                            {
                                cmd.Parameters.AddWithValue("@FechaDesde", fechaDesde);
                            }
                            else
                            {
                                cmd.Parameters.AddWithValue("@FechaHasta", fechaHasta);
                            }
                        }
                        using (MySqlDataReader dr = cmd.ExecuteReader())
                        {
                            // The reader is consumed and mapped into T instances before the using
                            // block disposes it.
                            lst = Utils.AutoMapperList<T>(dr);
                        }
                    }
                }

                // The success result is built only after both queries finish. Any exception skips
                // it and leaves the initial empty Transaction with just Message set.
                resultado = new Transaction()
                {
                    Result = lst,
                    RecordsTotal = registros,
                    State = TransactionState.Created
                };
            }
            catch (Exception ex)
            {
                resultado.Message = ex.Message;
            }
            finally
            {
                // This runs on success and on failure alike. It receives either the opened
                // connection or the unopened placeholder if opening failed.
                AccesoBaseDatos.CerrarConexion(connection);
            }
            return resultado;
        }

        /// <summary>
        /// Approves the documents in model.ListaDocumento, or every pending document sent to the
        /// session user when model.CheckTodo is true. All updates and history inserts share one
        /// transaction. That transaction is committed only when at least one history row was
        /// written, in which case the result carries the success message. Items whose invoice is no
        /// longer 'ENR' set an error state on the result, but a later commit replaces that result.
        /// </summary>
        public Transaction AprobarDocumento<T>(dynamic model)
        {
            Transaction resultado = new Transaction();
            MySqlConnection conexion = new MySqlConnection();
            long filasInsertar = 0;
            long filasInsertar2 = 0;
            try
            {
                conexion = AccesoBaseDatos.AbrirConexion();
                // Only the UPDATE and INSERT commands set cmd.Transaction to this transaction. The
                // preliminary reads run as plain commands on the same connection.
                var tran = conexion.BeginTransaction();

                var registros = 0;
                List<T> lst = new List<T>();
                List<T> lstDocBlData;
                // The comparisons with true and with false are done through dynamic binding.
                // CheckTodo must therefore be a bool; a null value matches neither branch.
                if (model.CheckTodo == true)
                {
                    var sql = "SELECT COUNT(*)";
                    var body = "FROM pro_facturas_enviadas pfen " +
                                     "INNER JOIN pro_facturas pf ON pf.Id = pfen.ProFacturaId " +
                                     "  INNER JOIN gen_facturas_tipos_documentos gftd " +
                                                "ON gftd.Id = pf.GenFacturaTipoDocumento " +
                                     "INNER JOIN pro_presupuestos_ordenes_compras ppoc " +
                                                "ON ppoc.Id = pf.ProPresupuestoOrdenCompraId " +
                                     "INNER JOIN pro_presupuestos pp ON pp.Id = ppoc.ProPresupuestoId " +
                                     "INNER JOIN tra_ordenes_trabajo tot ON tot.Id = pp.TraOrdenTrabajoId " +
                                     "INNER JOIN ges_empresas ge ON ge.Id = pp.GesEmpresaId " +
                                     "INNER JOIN ges_clientes gc ON gc.Id = pp.GesClienteId " +
                                     "INNER JOIN ges_proveedores gp ON gp.Id = ppoc.GesProveedorId " +
                                     "INNER JOIN gen_facturas_estados pfe " +
                                                "ON pfe.Id = pf.GenFacturaEstadoId ";
                    var where = "WHERE pfe.Sigla = 'ENR' " +
                                   "AND pfen.GesUsuarioRecibeId = @GesUsuarioId";

                    string queryRd = sql + " " + body + " " + where + " ";
                    long pendientes;

                    using (MySqlCommand cmd = conexion.CreateCommand())
                    {
                        cmd.CommandText = queryRd;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@GesUsuarioId", ((dynamic)_sesion).Id);

                        var dato = cmd.ExecuteScalar();
                        pendientes = long.Parse(dato.ToString());

                    }

                    // The rows are read only when the pending count is positive. Otherwise lst
                    // stays empty and the loop below does nothing.
                    if (pendientes > 0)
                    {
                        // The aliases FacturaId and OrdenCompraId are the two members the approval
                        // loop reads from each item, so T must expose them under those names.
                        var selectBd = "SELECT pf.Id AS FacturaId, pf.ProPresupuestoOrdenCompraId AS OrdenCompraId";
                        var queryBd = selectBd + " " + body + " " + where;

                        using (MySqlCommand cmd = conexion.CreateCommand())
                        {
                            cmd.CommandText = queryBd;
                            cmd.Prepare();
                            cmd.Parameters.AddWithValue("@GesUsuarioId", ((dynamic)_sesion).Id);

                            using (MySqlDataReader dr = cmd.ExecuteReader())
                            {
                                lst = Utils.AutoMapperList<T>(dr);
                            }
                        }
                    }
                }

                // On the manual path, ListaDocumento is assigned to a List<T>, so the caller must
                // supply a list of that exact type. Each entry must also carry FacturaId and
                // OrdenCompraId.
                if (model.CheckTodo == false)
                {
                    lstDocBlData = model.ListaDocumento;
                    registros = model.ListaDocumento.Count;
                }
                else
                {
                    lstDocBlData = lst;
                    registros = lst.Count;
                }

                // A null list skips the loop, leaving filasInsertar2 at 0. Nothing is committed,
                // and the method returns the empty initial Transaction.
                if (lstDocBlData != null)
                {
                    foreach (dynamic item in lstDocBlData)
                    {
                        var ProFacturaId = item.FacturaId;
                        var ProPresupuestoOrdenCompraId = item.OrdenCompraId;

                        // The current state is rechecked for each item, so a document already
                        // approved or rejected since it was listed is not changed twice. In that
                        // case the else branch records the error instead.
                        var facturaEstado = FacturaProveedorBl.ConsultarEstado(ProFacturaId);
                        if (facturaEstado == "ENR")
                        {
                            var estadoAprobar = "APR";
                            // The state Id for 'APR' is looked up once per approved item, and the
                            // same Id is written to the invoice and to its history row.
                            var estadoId = BL.General.FacturaEstadoBl.ConsultarFacturaEstadoId(estadoAprobar);
                            // The EXISTS clause restricts the change to invoices sent to the
                            // session user. An Id belonging to another user's document updates 0
                            // rows, so no history row is written for it.
                            var queryUpdateFactura = "UPDATE pro_facturas SET GenFacturaEstadoId = @facturaEstadoId " +
                                                                                   "WHERE Id = @facturaId " +
                                                                                   "AND EXISTS (SELECT 1 FROM pro_facturas_enviadas pfen " +
                                                                                   "WHERE pfen.ProFacturaId = pro_facturas.Id " +
                                                                                   "AND pfen.GesUsuarioRecibeId = @GesUsuarioId) ";

                            using (MySqlCommand cmd = conexion.CreateCommand())
                            {
                                cmd.Transaction = tran;
                                cmd.CommandText = queryUpdateFactura;
                                cmd.Prepare();

                                cmd.Parameters.AddWithValue("@facturaId", ProFacturaId);
                                cmd.Parameters.AddWithValue("@facturaEstadoId", estadoId);
                                cmd.Parameters.AddWithValue("@GesUsuarioId", ((dynamic)_sesion).Id);
                                // ExecuteNonQuery returns the number of affected rows: 1 when the
                                // invoice was updated, 0 when the EXISTS guard or the Id excluded
                                // it.
                                filasInsertar = cmd.ExecuteNonQuery();
                            }

                            // History is written only for invoices that actually changed, so the
                            // log never records an approval that did not happen.
                            if (filasInsertar > 0)
                            {
                                // FechaHora is not supplied in this insert, so the history
                                // timestamp comes from the table itself. The history listing shows
                                // that timestamp as the review date and time.
                                var queryInsertFacturaHistorico = "INSERT INTO pro_facturas_historicos " +
                                     "(ProFacturaId, ProPresupuestoOrdenCompraId, GesUsuarioId, GenFacturaEstadoId) " +
                                     "VALUES (@ProFacturaId, @ProPresupuestoOrdenCompraId, " +
                                     " @SesionId, @GenFacturaEstadoId)";

                                using (MySqlCommand cmd = conexion.CreateCommand())
                                {
                                    cmd.Transaction = tran;
                                    cmd.CommandText = queryInsertFacturaHistorico;
                                    cmd.Prepare();

                                    cmd.Parameters.AddWithValue("@ProFacturaId", ProFacturaId);
                                    cmd.Parameters.AddWithValue("@ProPresupuestoOrdenCompraId", ProPresupuestoOrdenCompraId);
                                    cmd.Parameters.AddWithValue("@GenFacturaEstadoId", estadoId);
                                    cmd.Parameters.AddWithValue("@SesionId", ((dynamic)_sesion).Id);
                                    filasInsertar2 = cmd.ExecuteNonQuery();
                                }
                            }
                        }
                        else
                        {
                            // This does not stop the loop. The remaining items are still
                            // processed, and a later successful insert can still lead to the
                            // commit below.
                            resultado.State = TransactionState.Error;
                            resultado.Message = "ERROR AL APROBAR EL DOCUMENTO ";
                        }
                    }
                }

                // filasInsertar2 is only overwritten when an update succeeds, so it stays positive
                // once any history row is inserted. For example, with three items where only the
                // second is still 'ENR', it is 1 after the loop and the transaction commits.
                if (filasInsertar2 > 0)
                {
                    tran.Commit();
                    // The new object replaces any error state or message set earlier in the loop,
                    // so a partial batch reports plain success.
                    resultado = new Transaction()
                    {
                        Message = "SE HA APROBADO EL DOCUMENTO ",
                        State = TransactionState.Created
                    };
                }
            }
            catch (Exception ex)
            {
                // The exception text is the only signal to the caller. The transaction is neither
                // committed nor explicitly rolled back here.
                resultado.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conexion);
            }
            return resultado;
        }
    
        /// <summary>
        /// Rejects each document in model.ListaDocumento using the same per-item flow as approval,
        /// with state 'REC'. It also stores each item's Observacion on the invoice and on its
        /// history row. Rejection has no select-all path, so the caller must always provide the
        /// list.
        /// </summary>
        public Transaction RechazarDocumento<T>(dynamic model)
        {
            Transaction resultado = new Transaction();
            MySqlConnection conexion = new MySqlConnection();
            long filasInsertar = 0;
            long filasInsertar2 = 0;
            try
            {
                conexion = AccesoBaseDatos.AbrirConexion();
                var tran = conexion.BeginTransaction();

                var registros = 0;
                List<T> lst = new List<T>();
                // ListaDocumento is read through dynamic binding. Its Count and its assignment to
                // List<T> both require it to be a list of exactly T.
                registros = model.ListaDocumento.Count;
                List<T> lstDocBlData = model.ListaDocumento;

                if (lstDocBlData != null)
                {
                    foreach (dynamic item in lstDocBlData)
                    {
                        var ProFacturaId = item.FacturaId;
                        var ProPresupuestoOrdenCompraId = item.OrdenCompraId;
                        // Observacion is per item, so each rejected document can carry its own
                        // reason. The same value goes to ObservacionCancelacion on both the
                        // invoice row and the history row.
                        var ObservacionCancelacion = item.Observacion;

                        var facturaEstado = FacturaProveedorBl.ConsultarEstado(ProFacturaId);
                        if (facturaEstado == "ENR")
                        {
                            var estadoRechazar = "REC";
                            var estadoId = BL.General.FacturaEstadoBl.ConsultarFacturaEstadoId(estadoRechazar);
                            // As with approval, the EXISTS guard leaves the update at 0 rows for
                            // invoices not sent to the session user. The cancellation note is only
                            // written when the state change is.
                            var queryUpdateFactura = "UPDATE pro_facturas SET GenFacturaEstadoId = @facturaEstadoId, ObservacionCancelacion = @ObservacionCancelacion WHERE Id = @facturaId " +
                                                     "AND EXISTS (SELECT 1 FROM pro_facturas_enviadas pfen " +
                                                     "WHERE pfen.ProFacturaId = pro_facturas.Id " +
                                                     "AND pfen.GesUsuarioRecibeId = @GesUsuarioId) ";

                            using (MySqlCommand cmd = conexion.CreateCommand())
                            {
                                cmd.Transaction = tran;
                                cmd.CommandText = queryUpdateFactura;
                                cmd.Prepare();

                                cmd.Parameters.AddWithValue("@facturaId", ProFacturaId);
                                cmd.Parameters.AddWithValue("@facturaEstadoId", estadoId);
                                cmd.Parameters.AddWithValue("@ObservacionCancelacion", ObservacionCancelacion);
                                cmd.Parameters.AddWithValue("@GesUsuarioId", ((dynamic)_sesion).Id);
                                filasInsertar = cmd.ExecuteNonQuery();
                            }

                            if (filasInsertar > 0)
                            {
                                // Copying the note into the history row keeps the reason for each
                                // rejection event. The invoice row itself holds only the latest
                                // note.
                                var queryInsertFacturaHistorico = "INSERT INTO pro_facturas_historicos " +
                                                                  "(ProFacturaId, ProPresupuestoOrdenCompraId, GesUsuarioId, GenFacturaEstadoId, ObservacionCancelacion) " +
                                                                  "VALUES (@ProFacturaId, @ProPresupuestoOrdenCompraId, " +
                                                                 " @SesionId, @GenFacturaEstadoId, @ObservacionCancelacion)";
                              
                                using (MySqlCommand cmd = conexion.CreateCommand())
                                {
                                    cmd.Transaction = tran;
                                    cmd.CommandText = queryInsertFacturaHistorico;
                                    cmd.Prepare();

                                    cmd.Parameters.AddWithValue("@ProFacturaId", ProFacturaId);
                                    cmd.Parameters.AddWithValue("@ProPresupuestoOrdenCompraId", ProPresupuestoOrdenCompraId);
                                    cmd.Parameters.AddWithValue("@GenFacturaEstadoId", estadoId);
                                    cmd.Parameters.AddWithValue("@ObservacionCancelacion", ObservacionCancelacion);
                                    cmd.Parameters.AddWithValue("@SesionId", ((dynamic)_sesion).Id);
                                    filasInsertar2 = cmd.ExecuteNonQuery();
                                }
                            }
                        }
                        else
                        {
                            // The item is skipped with an error state. If any other item is
                            // rejected successfully, the commit below replaces this result.
                            resultado.State = TransactionState.Error;
                            resultado.Message = "ERROR AL RECHAZAR EL DOCUMENTO ";
                        }
                    }
                }

                // The commit depends on at least one history insert in the batch, in the same way
                // as AprobarDocumento.
                if (filasInsertar2 > 0)
                {
                    tran.Commit();
                    resultado = new Transaction()
                    {
                        Message = "SE HA RECHAZADO EL DOCUMENTO ",
                        State = TransactionState.Created
                    };
                }
            }
            catch (Exception ex)
            {
                resultado.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conexion);
            }
            return resultado;
        }

        /// <summary>
        /// Returns one page of documents sent to the session user that are no longer in state
        /// 'ENR'. Each row includes the invoice's current state name, its cancellation note, and
        /// the date and time of its newest history entry. Type, state, date and supplier filters
        /// are applied as in ListarDocumento, and estado is only used when tipo is ESTADO.
        /// </summary>
        public Transaction ListarHistoricoDocumento<T>(long tipo, long? estado, string fechaDesde, string fechaHasta, RequestDT request)
        {
            Transaction resultado = new Transaction();
            MySqlConnection connection = new MySqlConnection();
            try
            {
                connection = AccesoBaseDatos.AbrirConexion();
                var sql = "SELECT COUNT(*)";
                // The derived table keeps, for each invoice, only its newest history row. Each pfh
                // row is left-joined to any later row of the same invoice (pfh.Id < pfh2.Id), and
                // pfh2.Id IS NULL keeps the rows with no later one. For example, history Ids 4, 9
                // and 12 for one invoice leave only 12. The outer LEFT JOIN keeps invoices that
                // have no history, with null review fields.
                var body = "FROM pro_facturas_enviadas pfen " +
                                     "INNER JOIN pro_facturas pf ON pf.Id = pfen.ProFacturaId " +
                                     "LEFT JOIN(" +
                                     " SELECT " +
                                     "pfh.ProFacturaId AS ProFacturaId, " +
                                     "DATE_FORMAT(pfh.FechaHora, '%d/%m/%Y') AS FechaRevision, " +
                                     "TIME_FORMAT(pfh.FechaHora, '%h:%i:%s %p') AS HoraRevision, "+
                                     "pfe.Sigla AS Sigla "+
                                     "FROM " +
                                     "pro_facturas_historicos pfh " +
                                     "LEFT JOIN pro_facturas_historicos pfh2 ON pfh.Id < pfh2.Id " +
                                     "AND pfh.ProFacturaId = pfh2.ProFacturaId " +
                                     "INNER JOIN gen_facturas_estados pfe ON pfe.Id = pfh.GenFacturaEstadoId " +
                                     "WHERE " +
                                     "pfh2.Id is NULL " +
                                     "ORDER BY pfh.Id DESC " +
                                     ") pfh ON pfh.ProFacturaId = pf.Id " +
                                     "INNER JOIN gen_facturas_tipos_documentos gftd ON gftd.Id = pf.GenFacturaTipoDocumento " +
                                     "INNER JOIN gen_facturas_estados gfe ON gfe.Id = pf.GenFacturaEstadoId AND gfe.Sigla != 'ENR' " +
                                     "INNER JOIN pro_presupuestos_ordenes_compras ppoc ON ppoc.Id = pf.ProPresupuestoOrdenCompraId " +
                                     "INNER JOIN pro_presupuestos pp ON pp.Id = ppoc.ProPresupuestoId " +
                                     "INNER JOIN tra_ordenes_trabajo tot ON tot.Id = pp.TraOrdenTrabajoId " +
                                     "INNER JOIN ges_empresas ge ON ge.Id = pp.GesEmpresaId " +
                                     "INNER JOIN ges_clientes gc ON gc.Id = pp.GesClienteId " +
                                     "INNER JOIN ges_proveedores gp ON gp.Id = ppoc.GesProveedorId ";

                // The non-'ENR' condition sits in the gfe join rather than here, so it applies to
                // the invoice's current state, while the history subquery exposes its own Sigla as
                // pfh.Sigla.
                var where = "WHERE pfen.GesUsuarioRecibeId = @GesUsuarioId ";

                if (tipo != (long)TipoDocumentoFactura.TODAS)
                {
                    switch(tipo)
                    {
                        case (long)TipoDocumentoFactura.FACTURAS:
                            where += " AND gftd.Sigla = 'FAC' ";
                            break;
                        case (long)TipoDocumentoFactura.CUENTAS_COBRO:
                            where += " AND gftd.Sigla = 'CBR' ";
                            break;
                        case (long)TipoDocumentoFactura.POLIZA_CUMPLIMIENTO:
                            where += " AND gftd.Sigla = 'POL' ";
                            break;
                        case (long)TipoDocumentoFactura.OBLIGACIONES_LEGALES:
                            where += " AND  gftd.Sigla = 'LEG' ";
                            break;
                        case (long)TipoDocumentoFactura.RELACION_BCA_LIV:
                            where += " AND gftd.Sigla = 'RBL' ";
                            break;
                        case (long)TipoDocumentoFactura.ANTICIPOS:
                            where += " AND gftd.Sigla = 'ANT' ";
                            break;
                        // ESTADO filters on the state recorded in the newest history row rather
                        // than on the invoice's current state. Values of the same
                        // TipoDocumentoFactura enum are used to select approved or rejected.
                        case (long)TipoDocumentoFactura.ESTADO:
                            if (estado != null)
                            {
                                // A null estado, or a value other than APROBADA or RECHAZADA, adds
                                // no state filter, so ESTADO then lists every reviewed type.
                                switch (estado)
                                {
                                    case (long)TipoDocumentoFactura.APROBADA:
                                        where += " AND pfh.Sigla =  'APR' ";
                                        break;
                                    case (long)TipoDocumentoFactura.RECHAZADA:
                                        where += " AND pfh.Sigla =  'REC' ";
                                        break;
                                }
                            }
                            break;
                    }
                }
                // Here the dates are compared directly with the STR_TO_DATE values, which fall at
                // the start of each given day, with no one-day extension on the end date.
                if ((fechaDesde != "" && fechaDesde != null) && (fechaHasta != "" && fechaHasta != null))
                {
                    where += " AND pf.FechaHora BETWEEN STR_TO_DATE(@FechaDesde, '%d/%m/%Y') AND STR_TO_DATE(@FechaHasta,'%d/%m/%Y')";
                }
                else if ((fechaDesde != "" && fechaDesde != null) || (fechaHasta != "" && fechaHasta != null))
                {
                    if (fechaDesde != "" && fechaDesde != null)
                    {
                        where += " AND pf.FechaHora >= STR_TO_DATE(@FechaDesde, '%d/%m/%Y')";
                    }
                    else
                    {
                        where += " AND pf.FechaHora <= STR_TO_DATE(@FechaHasta,'%d/%m/%Y')";
                    }
                }
              
                // This is the same supplier-name substring filter as in the pending list. Null
                // adds nothing, and an empty string matches every non-null name.
                var search = request.search.value;
                if (search != null)
                {
                    where += " AND ( gp.NombreComercial LIKE @search )";
                }

                var query = sql + " " + body + " " + where + " ";
                long registros = 0;
                List<T> lst = new List<T>();
                using (MySqlCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@search", "%" + search + "%");
                    cmd.Parameters.AddWithValue("@GesUsuarioId", ((dynamic)_sesion).Id);

                    if ((fechaDesde != "" && fechaDesde != null) && (fechaDesde != "" && fechaDesde != null))
                    {
                        cmd.Parameters.AddWithValue("@FechaDesde", fechaDesde);
                        cmd.Parameters.AddWithValue("@FechaHasta", fechaHasta);
                    }
                    else if ((fechaDesde != "" && fechaDesde != null) || (fechaHasta != "" && fechaHasta != null))
                    {
                        if (fechaDesde != "" && fechaDesde != null)
                        {
                            cmd.Parameters.AddWithValue("@FechaDesde", fechaDesde);
                        }
                        else
                        {
                            cmd.Parameters.AddWithValue("@FechaHasta", fechaHasta);
                        }
                    }
                    var dato = cmd.ExecuteScalar();
                    registros = long.Parse(dato.ToString());
                }

                // As in ListarDocumento, a zero total skips the row query, and Result is returned
                // as an empty list.
                if (registros > 0)
                {
                    // Estado comes from the invoice's current state. FechaRevision and
                    // HoraRevision are already formatted text from the history subquery and are
                    // null for invoices without history.
                    var select = "SELECT pf.Id AS DocumentoId, pf.NumeroDocumento AS  Numero, "+
                                        "pf.ProPresupuestoOrdenCompraId AS OrdenCompraId, "+
                                        "tot.Codigo AS OrdenTrabajo, ge.NombreComercial AS Empresa, " +
                                        "gc.NombreComercial AS Cliente, pf.Id AS Radicado, " +
                                        "DATE_FORMAT(pf.FechaHora, '%d/%m/%Y') AS Fecha, " +
                                        "TIME_FORMAT(pf.FechaHora, '%h:%i:%s %p') AS Hora, " +
                                        "gftd.Nombre AS Tipo, " +
                                        "gfe.Nombre AS Estado, "+
                                        "pf.ObservacionCancelacion AS Observacion, "+
                                        "pfh.FechaRevision AS FechaRevision, "+
                                        "pfh.HoraRevision AS HoraRevision ";
                    // The paging is the same as in ListarDocumento: OFFSET request.start rows,
                    // then up to request.length rows in pf.Id order.
                    var limit = request.length;
                    var offset = request.start;
                    var paginator = string.Format("LIMIT {0} OFFSET {1}", limit, offset);
                    var orderBy = "ORDER BY pf.Id ASC";
                    string querypaginator = select + " " + body + " " + where + " " + orderBy + " " + paginator + " ";

                    using (MySqlCommand cmd = connection.CreateCommand())
                    {
                        cmd.CommandText = querypaginator;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@search", "%" + search + "%");
                        cmd.Parameters.AddWithValue("@GesUsuarioId", ((dynamic)_sesion).Id);

                        if ((fechaDesde != "" && fechaDesde != null) && (fechaDesde != "" && fechaDesde != null))
                        {
                            cmd.Parameters.AddWithValue("@FechaDesde", fechaDesde);
                            cmd.Parameters.AddWithValue("@FechaHasta", fechaHasta);
                        }
                        else if ((fechaDesde != "" && fechaDesde != null) || (fechaHasta != "" && fechaHasta != null))
                        {
                            if (fechaDesde != "" && fechaDesde != null)
                            {
                                cmd.Parameters.AddWithValue("@FechaDesde", fechaDesde);
                            }
                            else
                            {
                                cmd.Parameters.AddWithValue("@FechaHasta", fechaHasta);
                            }
                        }
                        using (MySqlDataReader dr = cmd.ExecuteReader())
                        {
                            lst = Utils.AutoMapperList<T>(dr);
                        }
                    }
                }

                // RecordsTotal is the filtered count, not the number of rows on this page. For
                // example, 35 matches with length 10 give 10 rows and RecordsTotal 35.
                resultado = new Transaction()
                {
                    Result = lst,
                    RecordsTotal = registros,
                    State = TransactionState.Created
                };
            }
            catch (Exception ex)
            {
                resultado.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(connection);
            }
            return resultado;
        }

        /// <summary>
        /// Returns every pending ('ENR') document sent to the session user, with no filters and no
        /// paging, exposing only FacturaId, Numero and OrdenCompraId. These aliases match what the
        /// approval and rejection loops read from each item, so its Result can be passed back as
        /// ListaDocumento.
        /// </summary>
        public Transaction ListarTodosDocumentos<T>()
        {
            Transaction resultado = new Transaction();
            MySqlConnection connection = new MySqlConnection();
            try
            {
                connection = AccesoBaseDatos.AbrirConexion();
                var sql = "SELECT COUNT(*)";
                var body = "FROM pro_facturas_enviadas pfen " +
                                     "INNER JOIN pro_facturas pf ON pf.Id = pfen.ProFacturaId " +
                                     "  INNER JOIN gen_facturas_tipos_documentos gftd " +
                                                "ON gftd.Id = pf.GenFacturaTipoDocumento " +
                                     "INNER JOIN pro_presupuestos_ordenes_compras ppoc " +
                                                "ON ppoc.Id = pf.ProPresupuestoOrdenCompraId " +
                                     "INNER JOIN pro_presupuestos pp ON pp.Id = ppoc.ProPresupuestoId " +
                                     "INNER JOIN tra_ordenes_trabajo tot ON tot.Id = pp.TraOrdenTrabajoId " +
                                     "INNER JOIN ges_empresas ge ON ge.Id = pp.GesEmpresaId " +
                                     "INNER JOIN ges_clientes gc ON gc.Id = pp.GesClienteId " +
                                     "INNER JOIN ges_proveedores gp ON gp.Id = ppoc.GesProveedorId " +
                                     "INNER JOIN gen_facturas_estados pfe " +
                                                "ON pfe.Id = pf.GenFacturaEstadoId ";
                // These are the same pending-for-this-user conditions as ListarDocumento without
                // its optional filters, so the count here is the upper bound of that method's
                // totals.
                var where = "WHERE pfe.Sigla = 'ENR' " +
                                   "AND pfen.GesUsuarioRecibeId = @GesUsuarioId";
                var query = sql + " " + body + " " + where + " ";
                long registros = 0;
                List<T> lst = new List<T>();
                using (MySqlCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@GesUsuarioId", ((dynamic)_sesion).Id);

                    var dato = cmd.ExecuteScalar();
                    registros = long.Parse(dato.ToString());

                }

                // The full list is fetched in one query when the count is positive. Its size grows
                // with the number of pending documents, because there is no LIMIT.
                if (registros > 0)
                {
                    // FacturaId is used here instead of DocumentoId, so T must expose the name
                    // expected by the approval and rejection loops.
                    var select = "SELECT pf.Id AS FacturaId, pf.NumeroDocumento AS  Numero, " +
                                        "pf.ProPresupuestoOrdenCompraId AS OrdenCompraId ";
                    var orderBy = "ORDER BY pf.Id ASC";
                    string querypaginator = select + " " + body + " " + where + " " + orderBy + " ";

                    using (MySqlCommand cmd = connection.CreateCommand())
                    {
                        cmd.CommandText = querypaginator;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@GesUsuarioId", ((dynamic)_sesion).Id);

                        using (MySqlDataReader dr = cmd.ExecuteReader())
                        {
                            lst = Utils.AutoMapperList<T>(dr);
                        }
                    }
                }

                // On success the result carries the full list and its count; on an error it
                // carries only the exception's message.
                resultado = new Transaction()
                {
                    Result = lst,
                    RecordsTotal = registros,
                    State = TransactionState.Created
                };
            }
            catch (Exception ex)
            {
                resultado.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(connection);
            }
            return resultado;
        }
    }
}
