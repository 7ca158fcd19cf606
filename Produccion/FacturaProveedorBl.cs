/*
 * Registers, lists, cancels and looks up supplier invoices that hang off purchase orders, keeping
 * the order's state and a history table in step with each invoice state change. Writes share one
 * ADB transaction from ADB.GetTransaction and commit only on their success paths. Reads either go
 * through ADB.Query helpers or open a MySqlConnection through AccesoBaseDatos that is closed in a
 * finally block. The session passed to the constructor supplies the user Id written to
 * GesUsuarioId and used to filter Listar. Cancelar decides what to do from two static lookups in
 * this class: the invoice state code from ConsultarEstado and the order state name from
 * ConsultarEstadoOrdenCompra.
 */
#region

using System;
using System.Collections.Generic;
using BL.General;
using DAL;
using PPE.Utils;
using MySql.Data.MySqlClient;

#endregion

namespace BL.Produccion
{
    /// <summary>
    /// Instance methods that write or filter by user need the session given here. The static
    /// lookups at the end of the class can be called without an instance.
    /// </summary>
    public class FacturaProveedorBl
    {
        /// <summary>
        /// Crea una nueva instancia de la clase FacturaProveedorBl
        /// </summary>
        /// <param name="sesion">Variable para la sesión del usuario </param>
        public FacturaProveedorBl(dynamic sesion = null)
        {
            // The session defaults to null. Crear, Cancelar and Listar read _sesion.Id, and
            // reading a member through a null dynamic reference throws at runtime, so those
            // methods need a real session.
            _sesion = sesion;
        }

        #region Atributos

        /// <summary>
        /// Atributo que almacena la sesión del usuario
        /// </summary>
        private dynamic  _sesion;
        #endregion

        #region Metodos

        /// <summary>
        /// Método Crear encargado de realizar la inserción, en base de datos, de la factura de proveedor
        /// </summary>
        /// <param name="model">modelo o view model con los atributos de la factura proveedor</param>
        /// <returns>Transacción con el id de la factura registrada</returns>
        public Transaction Crear<T>(dynamic model)
        {
            // Every write in this method goes through this one transaction, so the invoice row,
            // its history row and the order update are committed together or not at all.
            var tr = ADB.GetTransaction();
            // This default object is returned unchanged when a write reports no id, so the caller
            // then gets neither State nor Message.
            var transaction = new Transaction();

            try
            {
                // This check calls PresupuestoOrdenCompraBl.ConsultarEstadoOrdenCompra, not the
                // string-returning method of the same name in this class. For an int-backed enum,
                // GetHashCode yields the underlying number, so the comparison is against the
                // numeric Registrada state. Because a successful Crear moves the order to
                // FacturadaPendientePorAprobar, a second Crear for the same order fails here until
                // Cancelar returns the order to Registrada.
                if (PresupuestoOrdenCompraBl.ConsultarEstadoOrdenCompra(model.OrdenCompra) == PresupuestoOrdenCompraBl.EstadoPresupuestoOrdenCompra.Registrada.GetHashCode())
                {
                    // STR_TO_DATE with '%d/%m/%Y' means FechaDocumento and
                    // FechaVencimientoDocumento must arrive as day/month/four-digit-year text.
                    // Each @name placeholder is filled from the property of the same name on the
                    // anonymous parameters object built below.
                    var strQuery = "INSERT INTO pro_facturas " +
                    " (ProPresupuestoOrdenCompraId, GenFacturaTipoDocumento, NumeroDocumento, " +
                    " FechaDocumento, FechaVencimientoDocumento, ValorDocumento, ImpuestoDocumento, ValorTotalDocumento, " +
                    " Observacion, Adjunto, GenFacturaEstadoId, GesUsuarioId, AdjuntoComprimido) " +
                    " VALUES (@OrdenCompra, @TipoDocumento, @NumeroDocumento, STR_TO_DATE(@FechaDocumento, '%d/%m/%Y'), " +
                    " STR_TO_DATE(@FechaVencimientoDocumento, '%d/%m/%Y'), @ValorDocumento, @ImpuestoDocumento, @ValorTotalDocumento, " +
                    " @Observacion, @Adjuntos, @GenFacturaEstadoId, @SesionId, @AdjuntoComprimido)";

                    // The attachment list is serialized to JSON with T as its element type, and
                    // the resulting text is stored in the single Adjunto column through @Adjuntos.
                    var listaArchivos = Utils.SerializeJsonFromList<T>(model.ListaAdjuntos);

                    // Every new invoice starts in EstadoFactura.Registrada, numeric id 1. The same
                    // value is written to the history row.
                    var id = (int)EstadoFactura.Registrada;

                    // The property names must match the @ placeholders in strQuery exactly.
                    // Adjuntos carries the serialized JSON rather than the raw list, and SesionId
                    // comes from the session, not from the model.
                    var parameters = new
                    {
                            OrdenCompra = model.OrdenCompra,
                            TipoDocumento = model.TipoDocumento,
                            NumeroDocumento = model.NumeroDocumento,
                            FechaDocumento = model.FechaDocumento,
                            FechaVencimientoDocumento = model.FechaVencimientoDocumento,
                            ValorDocumento = model.ValorDocumento,
                            ImpuestoDocumento = model.ImpuestoDocumento,
                            ValorTotalDocumento = model.ValorTotalDocumento,
                            Observacion = model.Observacion,
                            Adjuntos = listaArchivos,
                            GenFacturaEstadoId = id,
                            SesionId = _sesion.Id,
                            AdjuntoComprimido = model.AdjuntoComprimido
                    };

                    // ADB.Insert returns the new row id, and the later steps run only when it is
                    // positive.
                    var Id = ADB.Insert(strQuery, parameters, tr);

                    if (Id > 0)
                    {
                        // The history row records the registration with the same state, order and
                        // observation as the invoice. This gives each invoice a first entry in
                        // pro_facturas_historicos.
                        var strQueryHistorico = "INSERT INTO pro_facturas_historicos (ProFacturaId, ProPresupuestoOrdenCompraId, GesUsuarioId, GenFacturaEstadoId, Observacion) VALUES (@ProFacturaId, @ProPresupuestoOrdenCompraId,  @SesionId, @GenFacturaEstadoId, @Observacion )";

                        var paramHistorico = new
                        {
                            ProFacturaId = Id,
                            ProPresupuestoOrdenCompraId = model.OrdenCompra, 
                            GenFacturaEstadoId = id,
                            Observacion = model.Observacion,
                            SesionId = _sesion.Id
                        };

                        // The history id gates the order update: with no history row, nothing more
                        // is written and nothing is committed.
                        var idHistorico = ADB.Insert(strQueryHistorico, paramHistorico, tr);

                        if (idHistorico > 0)
                        {
                            //actualizar estado a FacturadaPendientePorAprobar de la orden de compra
                            var idEstado = PresupuestoOrdenCompraBl.EstadoPresupuestoOrdenCompra.FacturadaPendientePorAprobar.GetHashCode();

                            // The order state column receives the numeric
                            // FacturadaPendientePorAprobar value. This is what blocks a second
                            // invoice for the same order through the guard above.
                            var strQueryOrden = "UPDATE pro_presupuestos_ordenes_compras SET GenPresupuestoOrdenCompraEstadoId = @EstadoPresupuestoOrdenCompra WHERE Id = @Id";
                            var pOrden = new
                            {
                                EstadoPresupuestoOrdenCompra = idEstado,
                                Id = model.OrdenCompra
                            };
                            // The affected row count in rOrden is not checked. The commit below
                            // happens even if no order row matched model.OrdenCompra.
                            var rOrden = ADB.Update(strQueryOrden, pOrden, tr);
                            // Result carries the new invoice id from the first insert, not the
                            // history id.
                            transaction = new Transaction
                            {
                                Message = "Se ha generado el documento #",
                                State = TransactionState.Ok,
                                Result = Id
                            };
                            // The commit is reached only on the full success path, so the invoice,
                            // its history and the order state become visible together.
                            ADB.Commit(tr);
                        }
                    }
                }
                else
                {
                    // The refusal path writes nothing. The caller gets State Error and this
                    // message, and the order keeps its current state.
                    transaction.State = TransactionState.Error;
                    transaction.Message = "ERROR AL REGISTRAR LA FACTURA, LA ORDEN DE COMPRA DEBE ESTAR EN ESTADO REGISTRADA";
                }

            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
                // The rollback discards whatever inserts ran before the failure. The exception is
                // then rethrown, so the Message set above never reaches a caller.
                ADB.Rollback(tr);
                throw;
            }

            return transaction;

        }

        /// <summary>
        /// Método ListarPorId, encargado de listar en una jqgrid con alcance a laravel, los datos de la factura proveedor
        /// </summary>
        /// <param name="id">Comando con el id de la factura proveedor</param>
        /// <param name="request">Comando con los datos del framework laravel Datatable</param>
        /// <returns>Transacción con los datos de la factura proveedor</returns>
        public Transaction ListarPorId<T>(long id, RequestDT request)
        {
            // If an exception occurs, this default object is what gets returned, carrying only the
            // exception message.
            var transaction = new Transaction();
            // A placeholder connection is assigned first so the finally block always has an object
            // to pass to CerrarConexion, even if AbrirConexion throws.
            MySqlConnection sqlConnection = new MySqlConnection();
            try
            {
                sqlConnection = AccesoBaseDatos.AbrirConexion();
                {
                    

                    // The count and the page query share sqlJoins and sqlWhere, so RecordsTotal
                    // counts exactly the rows the page query can return.
                    var sqlCount = "SELECT COUNT(*)";
                    // The joins are inner joins, so an invoice whose document type, user, person
                    // or state row is missing is neither counted nor listed.
                    var sqlJoins = "FROM pro_facturas pf" +
                                   " INNER JOIN gen_facturas_tipos_documentos gftd ON gftd.Id = pf.GenFacturaTipoDocumento" +
                                   " INNER JOIN ges_usuarios gu ON gu.Id = pf.GesUsuarioId" +
                                   " INNER JOIN ges_personas gpe ON gpe.Id = gu.GesPersonaId" +
                                   " INNER JOIN gen_facturas_estados pfe ON pfe.Id = pf.GenFacturaEstadoId ";
                    // The invoice id restricts the result to that invoice, and invoices whose
                    // state code is CAN are excluded, so a cancelled invoice yields a count of 0
                    // and an empty list.
                    var sqlWhere = @"WHERE pf.Id = @FacturaId AND pfe.Sigla != 'CAN' ";

                    // request.search must not be null; if it is, the resulting exception is caught
                    // below and only its message is returned.
                    var search = request.search.value;

                    // Only a null search skips the filter. An empty string adds LIKE '%%', which
                    // matches any non-null NumeroDocumento. A search of "F-10" is bound as
                    // "%F-10%" and matches any document number containing it.
                    if (search != null)
                    {
                        sqlWhere += " AND ( pf.NumeroDocumento LIKE @search )";
                    }

                    var sqlTotal = sqlCount + " " + sqlJoins + " " + sqlWhere + " ";
                    long count;
                    var listado = new List<T>();

                    
                    // Each query uses its own command on the same open connection. The parameters
                    // are therefore bound again for the page query below.
                    using (var comand = sqlConnection.CreateCommand())
                    
                    {
                        comand.CommandText = sqlTotal;
                        comand.Prepare();

                        comand.Parameters.AddWithValue("@search", "%" + search + "%");
                        comand.Parameters.AddWithValue("@FacturaId" , id);

                        // The count query binds @search even when the WHERE clause has no search
                        // filter; the parameter is ignored in that case.
                        count = long.Parse(comand.ExecuteScalar().ToString());
                    }
                    
                    // When nothing matches, the page query is skipped and an empty list is
                    // returned with RecordsTotal 0.
                    if (count > 0)
                    {
                        var sqlSelect = "SELECT pf.Id, gpe.NombreCompleto AS Usuario, pf.FechaDocumento AS FechaHora, gftd.Nombre AS TipoDocumento, pf.NumeroDocumento, pf.ValorDocumento, pf.ImpuestoDocumento, pf.ValorTotalDocumento";
                        // length and start come from the DataTables request. For example, length
                        // 10 and start 20 give "LIMIT 10 OFFSET 20", which returns rows 21 to 30
                        // of the ordered result.
                        var limit = request.length;
                        var offset = request.start;
                        // The limit and offset are formatted directly into the SQL text instead of
                        // being bound as parameters.
                        var sqlLimit = string.Format("LIMIT {0} OFFSET {1}", limit, offset);
                        // A fixed ascending order by invoice id makes paging stable between
                        // requests. Any sort column the grid sends is not applied.
                        var sqlOrder = "ORDER BY pf.Id ASC";

                        // The pieces must be joined in this order, SELECT, FROM and joins, WHERE,
                        // ORDER BY, then LIMIT, because that is the order SQL requires.
                        var sqlForList = sqlSelect + " " + sqlJoins + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit + " ";

                        
                        using (var comand = sqlConnection.CreateCommand())
                        
                        {
                            comand.CommandText = sqlForList;
                            comand.Prepare();

                            comand.Parameters.AddWithValue("@search", "%" + search + "%");
                            comand.Parameters.AddWithValue("@FacturaId", id);

                            using (var reader = comand.ExecuteReader())
                            {
                                // The column aliases in sqlSelect, such as Usuario, FechaHora and
                                // TipoDocumento, are the names the reader exposes to
                                // Utils.AutoMapperList when it builds the list of T.
                                listado = Utils.AutoMapperList<T>(reader);
                            }
                        }
                    }

                    // RecordsTotal is the filtered count, including the search, and not the size
                    // of the returned page.
                    transaction = new Transaction
                    {
                        Result = listado,
                        RecordsTotal = count,
                        State = TransactionState.Ok,
                    };
                }

            }
            catch (Exception ex)
            {
                // On error, State keeps its default and Result is unset; only the message is
                // reported.
                transaction.Message = ex.Message;
            }
            finally
            {
                // The connection is closed whether the queries succeeded or failed.
                AccesoBaseDatos.CerrarConexion(sqlConnection);
            }

            return transaction;
            
        }

        /// <summary>
        /// Método ListarAnticipo, encargado de listar en una jqgrid con alcance a laravel, los anticipos asociados a la orden de compra
        /// </summary>
        /// <param name="id">Comando con el id de la orden de compra</param>
        /// <param name="request">Comando con los datos del framework laravel Datatable</param>
        /// <returns>Transacción con los datos de los anticipos</returns>
        public Transaction ListarAnticipo<T>(long id, RequestDT request)
        {
            var transaction = new Transaction();
            MySqlConnection sqlConnection = new MySqlConnection();
            try
            {
                // A single connection serves both the count and the page query, and the finally
                // block closes it.
                sqlConnection = AccesoBaseDatos.AbrirConexion();
                {


                    var sqlCount = "SELECT COUNT(*)";
                    // Derived table b collects advance ids for the order along two paths: through
                    // the order's budget items and through its associated budgets. DISTINCT
                    // removes repeats within each half, but UNION ALL keeps an id that appears in
                    // both halves twice. A null NumeroAnticipo from the LEFT JOIN half is dropped
                    // by the inner join to pro_presupuestos_anticipos. The RIGHT JOIN half keeps
                    // only rows whose ppoc.Id matches, because of its WHERE clause.
                    var sqlJoins = "FROM( SELECT DISTINCT pai.ProPresupuestoAnticipoId AS NumeroAnticipo FROM pro_presupuestos_ordenes_compras ppoc " +
                                                         "INNER JOIN pro_presupuestos_items ppi ON ppi.ProPresupuestoOrdenCompraId = ppoc.Id " +
                                                         "LEFT JOIN pro_anticipos_items pai ON pai.ProPresupuestoItemId = ppi.Id " +
                                                         "WHERE ppoc.Id = @OrdenCompraId " +
                                                          "UNION ALL SELECT DISTINCT pai.ProPresupuestoAnticipoId AS NumeroAnticipo FROM pro_presupuestos_ordenes_compras ppoc " +
                                                          "INNER JOIN pro_presupuestos_asociados ppa ON ppa.ProPresupuestoOrdenCompraId = ppoc.Id " +
                                                          "Right JOIN pro_anticipos_items pai ON pai.ProPresupuestoAsociadoId = ppa.Id " +
                                                          "WHERE ppoc.Id = @OrdenCompraId ) b " +
                                                          "INNER JOIN  pro_presupuestos_anticipos ppan ON ppan.Id = b.NumeroAnticipo " +
                                                          "INNER JOIN ges_usuarios gu ON gu.Id = ppan.GesUsuarioId " +
                                                          "INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId";
                    // WHERE 1 = 1 lets the optional search clause always be appended with a
                    // leading AND.
                    var sqlWhere = @"WHERE 1 = 1 ";

                    // As in ListarPorId, only a null search value skips the filter; an empty
                    // string matches every non-null name.
                    var search = request.search.value;

                    if (search != null)
                    {
                        // The search is applied to the full name of the user who created the
                        // advance, joined through ges_usuarios and ges_personas.
                        sqlWhere += " AND ( gp.NombreCompleto LIKE @search )";
                    }

                    var sqlTotal = sqlCount + " " + sqlJoins + " " + sqlWhere + " ";
                    long count;
                    var listado = new List<T>();


                    using (var comand = sqlConnection.CreateCommand())

                    {
                        comand.CommandText = sqlTotal;
                        comand.Prepare();

                        comand.Parameters.AddWithValue("@search", "%" + search + "%");
                        // @OrdenCompraId appears in both halves of the union, and one binding
                        // serves both occurrences.
                        comand.Parameters.AddWithValue("@OrdenCompraId", id);

                        // The count is taken over the outer query, so it counts rows of b after
                        // the joins. That includes any duplicate rows coming from the two halves.
                        count = long.Parse(comand.ExecuteScalar().ToString());
                    }

                    // With no advances, the page query is skipped and an empty list with
                    // RecordsTotal 0 is returned.
                    if (count > 0)
                    {
                        // NumeroAnticipo is the advance id itself, and FechaSolicitud is the
                        // creation time of the advance row.
                        var sqlSelect = "SELECT b.NumeroAnticipo AS NumeroAnticipo, ppan.FechaCreacion AS FechaSolicitud, gp.NombreCompleto AS Usuario";
                        var limit = request.length;
                        var offset = request.start;
                        // length and start are formatted into the text in the same way as in
                        // ListarPorId; length 25 and start 0 give the first 25 advances.
                        var sqlLimit = string.Format("LIMIT {0} OFFSET {1}", limit, offset);
                        // Ordering by the advance id keeps the pages consistent across requests.
                        var sqlOrder = "ORDER BY b.NumeroAnticipo ASC";

                        var sqlForList = sqlSelect + " " + sqlJoins + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit + " ";


                        using (var comand = sqlConnection.CreateCommand())

                        {
                            comand.CommandText = sqlForList;
                            comand.Prepare();

                            comand.Parameters.AddWithValue("@search", "%" + search + "%");
                            comand.Parameters.AddWithValue("@OrdenCompraId", id);

                            using (var reader = comand.ExecuteReader())
                            {
                                // The aliases NumeroAnticipo, FechaSolicitud and Usuario are the
                                // column names handed to the mapper for T.
                                listado = Utils.AutoMapperList<T>(reader);
                            }
                        }
                    }

                    // State Ok is set even when the list is empty; an empty list is not treated as
                    // an error.
                    transaction = new Transaction
                    {
                        Result = listado,
                        RecordsTotal = count,
                        State = TransactionState.Ok,
                    };
                }

            }
            catch (Exception ex)
            {
                // Errors are reported only through Message, and State is left at its default.
                transaction.Message = ex.Message;
            }
            finally
            {
                // The connection is closed on every path.
                AccesoBaseDatos.CerrarConexion(sqlConnection);
            }

            return transaction;

        }

        /// <summary>
        /// Método Cancelar, encargado de cambiar el estado de la factura proveedor a CANCELADA
        /// </summary>
        /// <param name="facturaId">Comando con el id de la factura proveedor a cancelar</param>
        /// <returns>Transacción con el id de la factura cancelada</returns>
        public Transaction Cancelar(long ordenCompraId, long facturaId)
        {
            // All three writes in either branch share this transaction. The final rollback below
            // discards them on every path that did not commit.
            var tr = ADB.GetTransaction();
            var transaction = new Transaction();

            try
            {
                // This is the invoice state code (sigla) read by ConsultarEstado. It is "" when
                // the invoice or one of its joined rows is missing, or when the lookup failed.
                var strStatus = ConsultarEstado(facturaId);

                // This is the order state name (text, not id) from this class's
                // ConsultarEstadoOrdenCompra. It is "" when the order has no invoice row, because
                // that query inner-joins pro_facturas.
                var strEstadoOrden = ConsultarEstadoOrdenCompra(ordenCompraId);

                // A CAN invoice is not cancelled again; this branch reactivates it instead. The
                // reactivation is allowed only while its order is still in the state named
                // "Registrada".
                if (strStatus == "CAN")
                {
                    // The comparison is an exact, case-sensitive match against the Nombre text
                    // stored for the order state.
                    if (strEstadoOrden == "Registrada")
                    {
                        // Reactivation puts the invoice back in EstadoFactura.Registrada, numeric
                        // id 1, the same state Crear gives a new invoice.
                        var estado = (int)EstadoFactura.Registrada;
                        var strQueryUpdate = "UPDATE pro_facturas SET GenFacturaEstadoId = @facturaEstadoId WHERE Id = @facturaId ";

                        var param = new { facturaEstadoId = estado, facturaId = facturaId };

                        var resUp = ADB.Update(strQueryUpdate, param, tr);

                        // If no invoice row was updated, nothing is committed and the method
                        // returns the default Transaction with no state set; the open transaction
                        // is rolled back before the return.
                        if (resUp > 0)
                        {
                            // The history row records the reactivation with the fixed observation
                            // "Cambio de estado" and the session user.
                            var strHistorico = "INSERT INTO pro_facturas_historicos (ProFacturaId, ProPresupuestoOrdenCompraId, GesUsuarioId, GenFacturaEstadoId, Observacion) VALUES (@ProFacturaId, @ProPresupuestoOrdenCompraId,  @SesionId, @GenFacturaEstadoId, @Observacion )";

                            var parametros = new
                            {
                                ProFacturaId = facturaId,
                                ProPresupuestoOrdenCompraId = ordenCompraId,
                                GenFacturaEstadoId = estado,
                                Observacion = "Cambio de estado",
                                SesionId = _sesion.Id
                            };

                            // The history insert result is not checked before the order update.
                            var idHistorico = ADB.Insert(strHistorico, parametros, tr);

                            // Reactivation moves the order to FacturadaPendientePorAprobar, the
                            // same state Crear sets. This blocks a further Crear for that order.
                            var estadoOrden = (int)PresupuestoOrdenCompraBl.EstadoPresupuestoOrdenCompra.FacturadaPendientePorAprobar;
                            var strOrdingUpdate = "UPDATE pro_presupuestos_ordenes_compras SET GenPresupuestoOrdenCompraEstadoId = @ordenEstadoId WHERE Id = @ordenCompraId ";

                            var parOrd = new
                            {
                                ordenEstadoId = estadoOrden,
                                ordenCompraId = ordenCompraId
                            };

                            // The order update count is not checked; the commit below follows
                            // either way.
                            var resUpOrd = ADB.Update(strOrdingUpdate, parOrd, tr);

                            transaction = new Transaction
                            {
                                Message = "Se ha actualizado la factura correctamente",
                                State = TransactionState.Ok,
                                Result = facturaId
                            };

                            // The commit is reached only when the invoice update touched a row, so
                            // all three writes persist together.
                            ADB.Commit(tr);
                        }
                    }
                    else
                    {
                        // Nothing changed, so the refusal is reported as an error.
                        transaction = new Transaction
                        {
                            Message = "La órden de Compra asociada a la factura ya fue facturada o pagada",
                            State = TransactionState.Error,
                            Result = facturaId
                        };
                    }

                    
                }
                else if (strStatus == "REG" || strStatus == "REC" || strStatus == "APR")
                {
                    // Invoices in state REG, REC or APR are cancelled with
                    // EstadoFactura.Cancelada, numeric id 2. Any other code, including "", matches
                    // no branch, and the method returns the default Transaction after the final
                    // rollback.
                    var estado = (int)EstadoFactura.Cancelada;
                    var strQueryUpdate = "UPDATE pro_facturas SET GenFacturaEstadoId = @facturaEstadoId WHERE Id = @facturaId ";
                    var param = new { facturaEstadoId = estado, facturaId = facturaId };

                    // Unlike the reactivation branch, this update count is not checked before the
                    // history insert and the order update run.
                    var resUp = ADB.Update(strQueryUpdate, param, tr);

                    var strHistorico = "INSERT INTO pro_facturas_historicos (ProFacturaId, ProPresupuestoOrdenCompraId, GesUsuarioId, GenFacturaEstadoId, Observacion) VALUES (@ProFacturaId, @ProPresupuestoOrdenCompraId,  @SesionId, @GenFacturaEstadoId, @Observacion )";

                    var parametros = new
                    {
                        ProFacturaId = facturaId,
                        ProPresupuestoOrdenCompraId = ordenCompraId,
                        GenFacturaEstadoId = estado,
                        Observacion = "Cambio de estado",
                        SesionId = _sesion.Id
                    };

                    // The history row stores the Cancelada state with the same fixed observation
                    // used by the reactivation branch.
                    var idHistorico = ADB.Insert(strHistorico, parametros, tr);

                    // Returning the order to Registrada is what lets Crear's guard accept a new
                    // invoice for the same order after this cancellation.
                    var estadoOrden = (int)PresupuestoOrdenCompraBl.EstadoPresupuestoOrdenCompra.Registrada;
                    // The order update is skipped when the order's state name is already
                    // "Registrada". An order with no invoice row reads as "" here, so it still
                    // gets the update.
                    if(strEstadoOrden != "Registrada")
                    {
                        var strOrdingUpdate = "UPDATE pro_presupuestos_ordenes_compras SET GenPresupuestoOrdenCompraEstadoId = @ordenEstadoId WHERE Id = @ordenCompraId ";
                        var parOrd = new
                        {
                            ordenEstadoId = estadoOrden,
                            ordenCompraId = ordenCompraId
                        };
                        var resUpOrd = ADB.Update(strOrdingUpdate, parOrd, tr);
                        // When the order update touches no row, the cancellation and history
                        // insert are rolled back before the return, and the default Transaction
                        // is returned.
                        if (resUpOrd > 0)
                        {
                            // Success is reported only after the order update touched a row.
                            transaction = new Transaction
                            {
                                Message = "Se ha actualizado la factura correctamente",
                                State = TransactionState.Ok,
                                Result = facturaId
                            };

                            ADB.Commit(tr);
                        }
                    }
                    else
                    {
                        // The order is already Registrada, so only the invoice cancellation and
                        // its history are committed.
                        transaction = new Transaction
                        {
                            Message = "Se ha actualizado la factura correctamente",
                            State = TransactionState.Ok,
                            Result = facturaId
                        };

                        ADB.Commit(tr);
                    }

                    
                }


            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
                // The rollback discards partial writes, and the exception is rethrown to the
                // caller. The Message assigned just before is therefore lost along with the local
                // object.
                ADB.Rollback(tr);
                throw;
            }

            // Rolls back what no branch committed; a committed transaction is left as it is.
            ADB.Rollback(tr);
            return transaction;
        }

        /// <summary>
        /// Método ConsultarEstadoOrdenCompra encargado de realizar una consulta a base de datos y devolver el estado de una orden de compra
        /// </summary>
        /// <param name="ordenCompraId">Id de orden de compra</param>
        /// <returns>Cadena de texto con el estado si se encuentra algún registro de lo contrario vacio</returns>
        public static string ConsultarEstadoOrdenCompra(long ordenCompraId)
        {
            // "" is the result both when no row matches and when the query throws.
            var estado = "";
            // This object only receives an error message and is never returned, so callers cannot
            // tell a failure from an order with no invoice.
            var transaction = new Transaction();
            try
            {
                var sqlSelect = "SELECT estadosordenes.Nombre AS Estado ";
                // Joining pro_facturas means an order with no invoice rows returns nothing. An
                // order with several invoice rows produces one identical state row for each
                // invoice.
                var sqlJoins = " FROM pro_presupuestos_ordenes_compras orden " +
                             " INNER JOIN pro_facturas factura ON factura.ProPresupuestoOrdenCompraId = orden.Id " +
                             " INNER JOIN gen_presupuestos_ordenes_compra_estados estadosordenes ON estadosordenes.Id = orden.GenPresupuestoOrdenCompraEstadoId ";
                var sqlWhere = "WHERE orden.Id = @OrdenCompraId ";

                var sqlQuery = sqlSelect + " " + sqlJoins + " " + sqlWhere + " ";

                var param = new
                {
                    OrdenCompraId = ordenCompraId
                };

                // ADB.Query<string> reads a single value, the state Nombre, which Cancelar
                // compares against the literal "Registrada".
                estado = ADB.Query<string>(sqlQuery, param);
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return estado;
        }

        /// <summary>
        /// Método ConsultarEstado encargado de realizar una consulta a base de datos y devolver el estado de una factura
        /// </summary>
        /// <param name="facturaId">Id de factura a buscar</param>
        /// <returns>Cadena de texto con el estado si se encuentra algún registro de lo contrario vacio</returns>
        public static string ConsultarEstado(long facturaId)
        {
            var transaction = new Transaction();
            MySqlConnection sqlConnection = new MySqlConnection();
            // sigla stays "" when no row is read or when the query fails. Cancelar treats that as
            // matching none of its branches.
            var sigla = "";
            try
            {
                sqlConnection = AccesoBaseDatos.AbrirConexion();
                {
                    var sqlSelect = "SELECT pfe.Sigla AS Sigla ";
                    // These are the same joins as in ListarPorId but without the CAN filter, so a
                    // cancelled invoice returns "CAN". An invoice missing any joined row returns
                    // no sigla at all.
                    var sqlJoins = "FROM pro_facturas pf" +
                                   " INNER JOIN gen_facturas_tipos_documentos gftd ON gftd.Id = pf.GenFacturaTipoDocumento" +
                                   " INNER JOIN ges_usuarios gu ON gu.Id = pf.GesUsuarioId" +
                                   " INNER JOIN ges_personas gpe ON gpe.Id = gu.GesPersonaId" +
                                   " INNER JOIN gen_facturas_estados pfe ON pfe.Id = pf.GenFacturaEstadoId ";
                    var sqlWhere = "WHERE pf.Id = @FacturaId ";

                    var sqlQuery = sqlSelect + " " + sqlJoins + " " + sqlWhere + " ";

                    using (var comand = sqlConnection.CreateCommand())

                    {
                        comand.CommandText = sqlQuery;
                        comand.Prepare();

                        comand.Parameters.AddWithValue("@FacturaId", facturaId);

                        using (var reader = comand.ExecuteReader())
                        {
                            // Utils.AutoMapperField reads the value of the aliased Sigla column
                            // from the reader.
                            sigla = Utils.AutoMapperField<string>(reader, "Sigla");
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // The exception is swallowed and its message kept only locally; the caller
                // receives "" instead.
                transaction.Message = ex.Message;
            }
            finally
            {
                // The connection opened above is closed on every path.
                AccesoBaseDatos.CerrarConexion(sqlConnection);
            }

            return sigla;
        }

        /// <summary>
        /// Método ConsultarFactura, encargado de buscar los datos de la factura asociada a la orden de compra proveedor
        /// </summary>
        /// <param name="ordenCompraId">Comando con el id de la orden de compra proveedor</param>
        /// <returns>Transacción con los datos de la factura de proveedor</returns>
        public Transaction ConsultarFactura<T>(long ordenCompraId)
        {
            var transaction = new Transaction();
            MySqlConnection sqlConnection = new MySqlConnection();
            try
            {
                sqlConnection = AccesoBaseDatos.AbrirConexion();
                {

                    T facturaDatos;
                    var facturaEstado = "APR";
                    var FacturaEstadoId = BL.General.FacturaEstadoBl.ConsultarFacturaEstadoId(facturaEstado);


                    // The query starts from the order, and the invoice join is a LEFT JOIN that
                    // skips cancelled invoices. An order with no active invoice therefore still
                    // returns one row, with null invoice fields and a null Estado. The provider
                    // join is inner, so an order with no matching provider returns no row.
                    var strSelect = "SELECT ppoc.Id AS OrdenCompraId, pf.Id AS FacturaId, pf.NumeroDocumento AS NumeroDocumento, gp.Nit AS NitProveedor, gp.NombreLegal AS NombreLegal, pf.ValorDocumento AS ValorDocumento, pf.ImpuestoDocumento AS ImpuestoDocumento, pf.ValorTotalDocumento AS ValorTotalDocumento, gfe.Sigla AS Estado " +
                    "FROM pro_presupuestos_ordenes_compras ppoc " +
                    "LEFT JOIN pro_facturas pf ON pf.ProPresupuestoOrdenCompraId = ppoc.Id AND pf.GenFacturaEstadoId <> @Cancelada " +
                    "LEFT JOIN gen_facturas_estados gfe ON gfe.Id = pf.GenFacturaEstadoId " +
                    "INNER JOIN ges_proveedores gp ON gp.Id = ppoc.GesProveedorId ";
                    // LIMIT 1 keeps one row when several non-cancelled invoices exist. With no
                    // ORDER BY, the query does not fix which invoice that is.
                    var strWhere = "WHERE ppoc.Id = @OrdenCompraId LIMIT 1";

                    var strQuery = strSelect + " " + strWhere;

                    using (var comand = sqlConnection.CreateCommand())

                    {
                        comand.CommandText = strQuery;
                        comand.Prepare();

                        comand.Parameters.AddWithValue("@OrdenCompraId", ordenCompraId);
                        // @Cancelada is bound to the numeric enum value 2 and compared with the
                        // stored GenFacturaEstadoId.
                        comand.Parameters.AddWithValue("@Cancelada", (int)EstadoFactura.Cancelada);

                        using (var reader = comand.ExecuteReader())
                        {
                            // Utils.AutoMapper<T> maps the single row read from the reader into
                            // facturaDatos.
                            facturaDatos = Utils.AutoMapper<T>(reader);
                        }
                    }

                    // Result holds the mapped object, and State is Ok even if the order matched no
                    // row.
                    transaction = new Transaction
                    {
                        Result = facturaDatos,
                        State = TransactionState.Ok
                    };
                }

            }
            catch (Exception ex)
            {
                // Errors leave State at its default and report only the message.
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(sqlConnection);
            }

            return transaction;
        }

        /// <summary>
        /// Método Listar, encargado de listar las facturas asociadas a el usuario logueado 
        /// </summary>
        /// <param name="request">Comando de parámetros de datatable laravel</param>
        /// <returns>Transacción con los datos de la factura proveedor </returns>
        public Transaction Listar<T>(RequestDT request)
        {
            var transaction = new Transaction();
            try
            {
                var sqlCount = "SELECT COUNT(*) ";
                // The joins restrict the budget version to the current one through
                // presu.ProPresupuestoVersionId = versiones.Id. Because every join is inner, an
                // invoice missing any linked company, client, work order, version, state, user or
                // person row does not appear.
                var sqlJoins = " FROM pro_facturas factura" +
                               " INNER JOIN pro_presupuestos_ordenes_compras ordenes ON ordenes.id = factura.ProPresupuestoOrdenCompraId " +
                             " INNER JOIN ges_proveedores gp ON gp.Id = ordenes.GesProveedorId " +
                             " INNER JOIN pro_presupuestos presu ON presu.id = ordenes.ProPresupuestoId " +
                             " INNER JOIN ges_empresas empresa ON empresa.id = presu.GesEmpresaId " +
                             " INNER JOIN ges_clientes cliente ON cliente.id = presu.GesClienteId " +
                             " INNER JOIN tra_ordenes_trabajo ordentrabajo ON ordentrabajo.id = presu.TraOrdenTrabajoId " +
                             " INNER JOIN pro_presupuestos_versiones versiones ON versiones.ProPresupuestoId = presu.Id " +
                             " AND presu.ProPresupuestoVersionId = versiones.Id " +
                             " INNER JOIN Gen_facturas_Estados fe ON fe.id = factura.GenFacturaEstadoId " +
                             " INNER JOIN ges_usuarios usuario ON usuario.id = factura.GesUsuarioId " +
                             " INNER JOIN ges_personas persona ON persona.id = usuario.GesPersonaId ";
                // Only invoices registered by the session user are counted and listed.
                var sqlWhere = "WHERE factura.GesUsuarioId = @UsuarioId";


                var search = request.search.value;

                // Unlike ListarPorId and ListarAnticipo, an empty search string adds no filter
                // here. A search of "45" matches, for example, order ids 145 and 450, document
                // numbers containing 45, or a provider Nit containing 45, because LIKE is applied
                // to numeric columns as well as text.
                if (!string.IsNullOrEmpty(search))
                    sqlWhere += " AND ( ordenes.Id LIKE @Search OR factura.NumeroDocumento LIKE @Search " +
                                    "OR empresa.RazonSocial LIKE @Search " +
                                    "OR cliente.NombreLegal LIKE @Search " +
                                    "OR presu.TraOrdenTrabajoId LIKE @Search " +
                                    " OR ordentrabajo.Referencia LIKE @Search " +
                                    "OR ordenes.ProPresupuestoId LIKE @Search " +
                                    "OR versiones.VersionInterna LIKE @Search " +
                                    "OR versiones.VersionExterna LIKE @Search " +
                                    "OR gp.NombreLegal LIKE @Search " +
                                    "OR gp.Nit LIKE @Search " +
                                    "OR fe.Nombre LIKE @Search " +
                                    ")";

                // The count uses the same joins and WHERE clause as the page query, so
                // RecordsTotal reflects the search filter.
                var sqlTotal = sqlCount + " " + sqlJoins + " " + sqlWhere;
                // @Search is bound even when the WHERE clause has no search filter. With a null
                // search it becomes "%%".
                var parameters = new
                {
                    Search = "%" + search + "%",
                    UsuarioId = _sesion.Id
                };

                // The count is read as an int and stored in RecordsTotal below.
                var count = ADB.Query<int>(sqlTotal, parameters);
                
                // The empty list is returned as Result when the count is 0, so the page query is
                // never run in that case.
                IEnumerable<T> listado = new List<T>();
                if (count > 0)
                {
                   
                    // Subtotal, TotalImpuestos and Total come from the invoice's own amounts.
                    // UsuarioRegistro joins the person's first name and first surname with a
                    // space.
                    var sqlSelect = " SELECT factura.Id, ordenes.Id AS OrdenCompra, factura.NumeroDocumento as Factura, empresa.RazonSocial  AS Empresa, cliente.NombreLegal AS Cliente, presu.TraOrdenTrabajoId as OrdenTrabajo, " +
                                 " ordentrabajo.Referencia AS ReferenciaOrdenTrabajo, ordenes.ProPresupuestoId AS NumeroPresupuesto, versiones.VersionInterna AS VersionPresupuestoInterno, versiones.VersionExterna as VersionPresupuestoExterno, gp.NombreLegal AS Proveedor, " +
                                 " gp.Nit as NitProveedor, factura.ValorDocumento as Subtotal, factura.ImpuestoDocumento as TotalImpuestos, factura.ValorTotalDocumento as Total, " +
                                 " fe.Nombre as Estado, CONCAT(persona.PrimerNombre, ' ', persona.PrimerApellido) AS UsuarioRegistro";
                    // The ORDER BY and LIMIT text supplied by RequestDT is inserted verbatim into
                    // the query, after the WHERE clause.
                    var sqlOrder = request.SqlOrder;
                    var sqlLimit = request.SqlLimit;

                    var sqlQuery = sqlSelect + " " + sqlJoins + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;
                    // param1 carries the same values as parameters, because the page query uses
                    // the same placeholders.
                    var param1 = new
                    {
                        Search = "%" + search + "%",
                        UsuarioId = _sesion.Id
                    };

                    // ADB.QueryList<T> maps every returned row, using the aliases in sqlSelect as
                    // names.
                    listado = ADB.QueryList<T>(sqlQuery, param1);
                }

                transaction = new Transaction
                {
                    Result = listado,
                    RecordsTotal = count,
                    State = TransactionState.Ok,
                };

            }
            catch (Exception ex)
            {
                // On error, only the message is set, and State and Result keep their defaults.
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Método ListarPorOrdenCompra, encargado de consultar la factura asociada a una orden de compra
        /// </summary>
        /// <param name="OrdenCompraId">Id de la orden de compra</param>
        /// <returns>Transacción con los datos de la factura de la orden de compra </returns>

        public Transaction ListarPorOrdenCompra<T>(long OrdenCompraId)
        {
            var transaction = new Transaction();
            try
            {
                T listado;

                // Total is computed from the order's own Subtotal plus TotalImpuestos, not from
                // the invoice amounts. Dates are formatted as day/month/year text. There is no
                // filter on invoice state, so cancelled invoices of the order are included.
                // NumeroPago is null when the LEFT JOIN finds no supplier payment for the invoice
                // and order.
                var strSelect = "SELECT ppoc.Id as OrdenCompra, ge.NombreComercial AS Empresa, gc.NombreComercial AS Cliente, tot.Codigo AS OrdenTrabajo, " +
                "pp.Referencia as ReferenciaOrdenTrabajo, ppoc.ProPresupuestoId AS NumeroPresupuesto, ppv.VersionInterna AS VersionPresupuestoInterno, " +
                "ppv.VersionExterna as VersionPresupuestoExterno, DATE_FORMAT(ppoc.FechaRadicacion, '%d/%m/%Y') AS FechaRadicacion, " +
                " gp.NombreComercial AS Proveedor, gp.Nit AS NitProveedor, gp.Telefono AS TelefonoProveedor, " +
                "ppoc.Subtotal, ppoc.TotalImpuestos AS Impuesto, (ppoc.Subtotal + ppoc.TotalImpuestos) as Total, ppoc.TotalVolumen AS Volumen, " +
                " gftd.Nombre AS TipoDocumento, factura.NumeroDocumento AS NumeroFactura, DATE_FORMAT(factura.FechaDocumento, '%d/%m/%Y') AS FechaFactura, DATE_FORMAT(factura.FechaVencimientoDocumento, '%d/%m/%Y') AS FechaVencimiento, " +
                " factura.Observacion, factura.AdjuntoComprimido, DATE_FORMAT(factura.FechaHora, '%d/%m/%Y') AS FechaRegistro, CONCAT(persona.PrimerNombre, ' ', persona.PrimerApellido) AS UsuarioRegistro, fe.Nombre as EstadoFactura, pagos.Id as NumeroPago " +
                "FROM pro_presupuestos_ordenes_compras ppoc " +
                " INNER JOIN pro_presupuestos pp ON pp.Id = ppoc.ProPresupuestoId " +
                " INNER JOIN ges_empresas ge ON ge.Id = pp.GesEmpresaId " +
                " INNER JOIN ges_clientes gc ON gc.Id = pp.GesClienteId " +
                " INNER JOIN tra_ordenes_trabajo tot ON tot.Id = pp.TraOrdenTrabajoId " +
                " INNER JOIN pro_presupuestos_versiones ppv ON ppv.Id = ppoc.ProPresupuestoVersionId " +
                " INNER JOIN ges_proveedores gp ON gp.Id = ppoc.GesProveedorId " +
                " INNER JOIN gen_presupuestos_ordenes_compra_estados estorden ON estorden.id = ppoc.GenPresupuestoOrdenCompraEstadoId " +
                " INNER JOIN pro_facturas factura ON factura.ProPresupuestoOrdenCompraId = ppoc.id " +
                " INNER JOIN gen_facturas_tipos_documentos gftd ON gftd.id = factura.GenFacturaTipoDocumento " +
                " INNER JOIN Gen_facturas_Estados fe ON fe.id = factura.GenFacturaEstadoId " +
                " INNER JOIN ges_usuarios usuario ON usuario.id = factura.GesUsuarioId " +
                " INNER JOIN ges_personas persona ON persona.id = usuario.GesPersonaId " +
                " LEFT JOIN pro_facturas_pagos_proveedores pagos ON pagos.ProFacturaProveedorId = factura.Id AND pagos.ProOrdenCompraId = ppoc.Id";
                // Only orders whose Estado column is 1 are returned, and there is no LIMIT on the
                // number of invoice rows.
                var strWhere = "WHERE ppoc.Id = @Id AND ppoc.Estado = 1 ";

                var strQuery = strSelect + " " + strWhere + " ";

                var param = new
                {
                    Id = OrdenCompraId
                };

                // ADB.Query<T> maps the result into a single T.
                listado = ADB.Query<T>(strQuery,param);

                transaction.Result = listado;
                transaction.State = TransactionState.Ok;
                // State Ok and this message are set whenever the query does not throw, even when
                // nothing matched.
                transaction.Message = "Transacción finalizada correctamente.";

            }
            catch (Exception ex)
            {
                // A failure reports only the message and leaves State at its default.
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Método ConsultarFacturaOrden, encargado de listar las facturas asociadas a un idOrden o numero de factura
        /// </summary>
        /// <param name="ordenCompraId">Opcional numero de la orden de compra</param>
        /// <param name="numeroFactura">OPcional numero de la factura</param>
        /// <returns>Transacción con las facturas por orden o factura</returns>

        public Transaction ConsultarFacturaOrden<T>(long? ordenCompraId, string numeroFactura)
        {
            var transaction = new Transaction();
            try
            {
                T listado;
                var sqlWhere = "";

                // Both values are bound on every call; the WHERE clause chosen below decides which
                // placeholders are used.
                var param = new
                {
                    OrdenCompraId = ordenCompraId,
                    Factura = numeroFactura

                };


                // Unlike ListarPorOrdenCompra, the amounts here come from the invoice, and the
                // order's state name is included as EstadoOrden.
                var strSelect = "SELECT ppoc.Id as OrdenCompra, factura.Id AS Id, ge.NombreComercial AS Empresa, gc.NombreComercial AS Cliente, tot.Codigo AS OrdenTrabajo, " +
                " tot.Referencia as ReferenciaOrdenTrabajo, ppoc.ProPresupuestoId AS NumeroPresupuesto, ppv.VersionInterna AS VersionPresupuestoInterno, ppv.VersionExterna as VersionPresupuestoExterno, " +
                " DATE_FORMAT(ppoc.FechaRadicacion, '%d/%m/%Y') AS FechaRadicacion, gp.NombreComercial AS Proveedor, gp.NombreLegal AS RazonSocialProveedor, gp.Nit AS NitProveedor, gp.Telefono AS TelefonoProveedor, " +
                " factura.ValorDocumento AS Subtotal, factura.ImpuestoDocumento AS Impuesto, factura.ValorTotalDocumento AS Total, ppoc.TotalVolumen AS Volumen, gftd.Nombre AS TipoDocumento, " +
                " factura.NumeroDocumento AS NumeroFactura, DATE_FORMAT(factura.FechaDocumento, '%d/%m/%Y') AS FechaFactura, DATE_FORMAT(factura.FechaVencimientoDocumento, '%d/%m/%Y') AS FechaVencimiento, " +
                " factura.Observacion, factura.AdjuntoComprimido, DATE_FORMAT(factura.FechaHora, '%d/%m/%Y') AS FechaRegistro, CONCAT(persona.PrimerNombre, ' ', persona.PrimerApellido) AS UsuarioRegistro, " +
                " fe.Nombre as EstadoFactura, pagos.Id as NumeroPago, estorden.Nombre AS EstadoOrden" +
                " FROM pro_presupuestos_ordenes_compras ppoc " +
                " INNER JOIN pro_presupuestos pp ON pp.Id = ppoc.ProPresupuestoId " +
                " INNER JOIN ges_empresas ge ON ge.Id = pp.GesEmpresaId " +
                " INNER JOIN ges_clientes gc ON gc.Id = pp.GesClienteId " +
                " INNER JOIN tra_ordenes_trabajo tot ON tot.Id = pp.TraOrdenTrabajoId " +
                " INNER JOIN pro_presupuestos_versiones ppv ON ppv.Id = ppoc.ProPresupuestoVersionId " +
                " INNER JOIN ges_proveedores gp ON gp.Id = ppoc.GesProveedorId " +
                " INNER JOIN gen_presupuestos_ordenes_compra_estados estorden ON estorden.id = ppoc.GenPresupuestoOrdenCompraEstadoId " +
                " INNER JOIN pro_facturas factura ON factura.ProPresupuestoOrdenCompraId = ppoc.id " +
                " INNER JOIN gen_facturas_tipos_documentos gftd ON gftd.id = factura.GenFacturaTipoDocumento " +
                " INNER JOIN Gen_facturas_Estados fe ON fe.id = factura.GenFacturaEstadoId " +
                " INNER JOIN ges_usuarios usuario ON usuario.id = factura.GesUsuarioId " +
                " INNER JOIN ges_personas persona ON persona.id = usuario.GesPersonaId " +
                " LEFT JOIN pro_facturas_pagos_proveedores pagos ON pagos.ProFacturaProveedorId = factura.Id AND pagos.ProOrdenCompraId = ppoc.Id ";
                // The exact comparison with "" matters. With an order id and a null numeroFactura,
                // the code falls to the else branch, which compares NumeroDocumento with NULL and
                // so returns nothing. With both arguments null or empty, the else branch also
                // matches nothing, because ppoc.Id = NULL is never true.
                if (ordenCompraId != null && numeroFactura == "")
                {
                    // Cancelled invoices are excluded by the state name 'Cancelada', and LIMIT 1
                    // returns at most one invoice for the order.
                    sqlWhere = "WHERE ppoc.Id = @OrdenCompraId AND fe.Nombre != 'Cancelada' AND " +
                        " ppoc.Estado = 1 LIMIT 1";
                }
                else if (ordenCompraId == null && numeroFactura != "")
                {
                    // This branch looks up the invoice by document number alone. If several active
                    // invoices share that number, LIMIT 1 keeps one of them.
                    sqlWhere = "WHERE factura.NumeroDocumento = @Factura AND fe.Nombre != 'Cancelada' AND " +
                        "ppoc.Estado = 1 LIMIT 1";
                }
                else
                {
                    // When both values are supplied, the order and the document number must belong
                    // to the same active, non-cancelled invoice.
                    sqlWhere = "WHERE ppoc.Id = @OrdenCompraId AND fe.Nombre != 'Cancelada' AND " +
                                                    "factura.NumeroDocumento = @Factura AND ppoc.Estado = 1 LIMIT 1";

                }


                var strQuery = strSelect + " " + sqlWhere;

                listado = ADB.Query<T>(strQuery, param);

                // The message claims data was found even when the query matched no row.
                transaction = new Transaction
                {
                    Result = listado,
                    Message = "Datos de la factura encontrados",
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                // On error, the message is set and State stays at its default.
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Método CambiarEstadoFacturaProveedor, encargado de cambiar el estado de la factura
        /// </summary>
        /// <param name="facturaId">Id de la factura proveedor a actualizar</param>
        /// <param name="presupuestoOrdenCompraId">Id de el presupuestoOrdenCoompra asociado a la factura</param>
        /// <param name="facturaProveedorEstado">Estado de la factura</param>
        /// <param name="sesion">Sesión actual</param>
        /// <param name="tr">Transacción a sql actual</param>
        /// <returns>Id del histórico registrado </returns>
        public static long? CambiarEstadoFacturaProveedor(long facturaId, long presupuestoOrdenCompraId, EstadoFactura facturaProveedorEstado, dynamic sesion, object tr)
        {
            // res stays null only if the insert never runs.
            long? res = default(long?);
            try
            {
                var strUpdate = "UPDATE pro_facturas SET GenFacturaEstadoId = @GenFacturaEstadoId WHERE Id = @FacturaId";
                // GetHashCode on the enum yields its numeric value, so EstadoFactura.Aprobada is
                // written as 5.
                var param = new { GenFacturaEstadoId = facturaProveedorEstado.GetHashCode(), FacturaId = facturaId};
                // The update runs on the caller's transaction, and this method neither commits nor
                // rolls back. The caller owns the outcome. The update count is not checked.
                var resUp = ADB.Update(strUpdate, param, tr);

                // This history insert fills the UsuarioId and Estado columns as well, which the
                // inserts in Crear and Cancelar leave out. Both user columns receive sesion.Id.
                var strQuery = "INSERT INTO pro_facturas_historicos(ProFacturaId, ProPresupuestoOrdenCompraId, GesUsuarioId, GenFacturaEstadoId, Observacion, UsuarioId, Estado) " +
                    " VALUES (@ProFacturaId, @ProPresupuestoOrdenCompraId, @GesUsuarioId, @GenFacturaEstadoId, @Observacion, @UsuarioId, @Estado)";
                var par = new
                {
                    ProFacturaId = facturaId,
                    ProPresupuestoOrdenCompraId = presupuestoOrdenCompraId,
                    GenFacturaEstadoId = facturaProveedorEstado.GetHashCode(),
                    Observacion = "Actualizacion de estado",
                    GesUsuarioId = sesion.Id,
                    UsuarioId = sesion.Id,
                    Estado = 1
                };

                // The returned value is the new history row id from ADB.Insert.
                res = ADB.Insert(strQuery, par, tr);
            }
            catch (Exception)
            {
                // Any exception propagates unchanged, leaving the caller to roll back its
                // transaction.
                throw;
            }

            return res;
        }

        /// <summary>
        /// Método ConsultarPresupuestoOrdenCompraId, encargado de consultar el id del presupuesto orden de compra
        /// </summary>
        /// <param name="facturaId">Id factura proveedor</param>
        /// <returns>Id del presupuesto orden de compra</returns>
        public static long ConsultarPresupuestoOrdenCompraId(long facturaId)
        {
            try
            {
                // LIMIT 1 keeps at most one row; invoice Id is the lookup key.
                var strQuery = "SELECT ProPresupuestoOrdenCompraId FROM pro_facturas WHERE Id = @FacturaId LIMIT 1";
                var param = new
                {
                    FacturaId = facturaId
                };
                // The order id linked to the invoice is returned as read by ADB.Query<long>, and
                // any error propagates.
                return ADB.Query<long>(strQuery, param);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Método ConsultarFacturaId, encargado de consultar el id de la factura proveedor asociada
        /// </summary>
        /// <param name="aprobacionId">Id de aprobación de pago</param>
        /// <returns>Id factura proveedor si el valor existe de lo contrario null</returns>
        public static long? ConsultarFacturaId(long aprobacionId)
        {
            long? facturaId = default(long?);
            try
            {
                // Only approvals with Estado = 1 are considered.
                var strQuery = "SELECT ProFacturaId FROM pro_aprobaciones WHERE Id = @AprobacionId AND Estado = 1";
                var param = new
                {
                    AprobacionId = aprobacionId
                };

                // The nullable type leaves room for a missing row or a null ProFacturaId.
                facturaId = ADB.Query<long?>(strQuery, param);
            }
            catch (Exception)
            {
                throw;
            }

            return facturaId;
        }

        /// <summary>
        /// Método ConsultarEstadoFactura, encargado de consultar el Estado de la factura proveedor asociada
        /// </summary>
        /// <param name="facturaId">Id factura proveedor</param>
        /// <returns>Estado de la factura </returns>
        public static long ConsultarEstadoFactura(long facturaId)
        {
            var transaction = new Transaction();

            // 0L is returned when the query throws. No EstadoFactura member has the value 0,
            // because the enum starts at 1.
            var estado = 0L;
            try
            {
                var sqlSelect = "SELECT pf.GenFacturaEstadoId ";
                var sqlJoins = "FROM pro_facturas pf ";
                var sqlWhere = "WHERE pf.Id = @FacturaId ";

                var sqlQuery = sqlSelect + " " + sqlJoins + " " + sqlWhere + " ";
                var param = new
                {
                    FacturaId = facturaId
                };

                // The numeric state id returned here can be compared directly with the
                // EstadoFactura values, for example 2 for Cancelada.
                estado = ADB.Query<long>(sqlQuery, param);
            }
            catch (Exception ex)
            {
                // The error is swallowed and the message kept only in a local object, so callers
                // see 0 instead of an exception.
                transaction.Message = ex.Message;
            }

            return estado;
        }

        #endregion

        #region Enums

        /// <summary>
        /// Estados de la factura proveedor
        /// </summary>
        public enum EstadoFactura
        {
            /// <summary>Registrada</summary>
            Registrada = 1,
            /// <summary>Cancelada</summary>
            Cancelada = 2,
            /// <summary>EnRevision</summary>
            EnRevision = 3,
            /// <summary>Rechazada</summary>
            Rechazada = 4,
            /// <summary>Aprobada</summary>
            Aprobada = 5,
            /// <summary>Pagada</summary>
            Pagada = 6
        }
        #endregion
    }
}
