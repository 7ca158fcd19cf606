/*
 * Records customer payments against client invoices, lists them for a paginated grid, and cancels
 * or reactivates a single payment. It keeps the invoice state, the invoice's running paid total,
 * the invoice history rows and the linked budget's version and state in step. Crear and Cancelar
 * open one database transaction and pass it to each write they make, including the static Cambiar
 * helpers and PresupuestoVersionBl.CrearInterna. They then commit at the end or roll back on each
 * error path. The Consultar lookups read current values before the writes that depend on them, and
 * the session object supplies the user id for the audit columns and the listing's per-user scope.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using DAL;
using PPE.Utils;

namespace BL.Produccion
{
    /// <summary>
    /// The instance methods depend on the session given to the constructor. The static helpers take
    /// the session and the transaction as arguments so they can run inside a caller's transaction.
    /// </summary>
    public class FacturaPagoClienteBl
    {
        /// <summary>
        /// Session of the acting user. Within this class only its Id member is read, for the
        /// GesUsuarioId and UsuarioId columns and to scope Listar. With the constructor's default
        /// null, reading Id on the dynamic throws at runtime.
        /// </summary>
        private dynamic _sesion;

        public FacturaPagoClienteBl(dynamic sesion = null)
        {
            _sesion = sesion;
        }

        /// <summary>
        /// Metodo para ingresar pagos que haga un cliente
        /// </summary>
        public Transaction Crear<T>(dynamic model)
        {
            // The transaction is obtained before the try so the catch can roll it back. Every
            // early return below rolls it back, and only the success path commits it.
            dynamic transaccion = ADB.GetTransaction();
            // Holds the outcome returned to the caller. Each branch below replaces it with a new
            // Transaction carrying its own message and state.
            Transaction transaccionLocal = new Transaction();
            try
            {
                #region Consulta el estado de la factura

                // Numeric state id of the invoice. It is compared below against the numeric codes
                // of EstadoFacturaCliente.
                dynamic estadoFactura = FacturaClienteBl.ConsultarIdEstadoFacturaCliente(model.FacturaId);

                #endregion

                // Both values are assigned once the payment row exists and before they are used,
                // so these defaults never reach the database.
                int estadoFacturaClienteId = 0;
                PresupuestoBl.EstadoPresupuesto estadoPresupuesto = default(PresupuestoBl.EstadoPresupuesto);
                
                #region Evalua para que la factura solo se pague presupuestado o parcial
                
                // Only invoices in Registrada or PagadaParcial accept a payment. Any other state
                // rolls back with an error and nothing is written. GetHashCode on an int-based
                // enum yields its underlying number, which is how enum members become the ids
                // stored in the database throughout this class.
                if (estadoFactura == FacturaClienteBl.EstadoFacturaCliente.Registrada.GetHashCode() || estadoFactura == FacturaClienteBl.EstadoFacturaCliente.PagadaParcial.GetHashCode())
                {
                    #region Inserta el pago
                
                    // The new payment starts in state Registrado. STR_TO_DATE parses FechaPago as
                    // day/month/year, so the model must supply the date as text in that layout.
                    // TipoPagoId is stored in GenFacturaPagoClienteTipoId.
                    string insertPagocliente = @"INSERT INTO pro_facturas_pagos_clientes 
                                                                    (ProFacturaClienteId, GenFacturaPagoClienteEstadoId, ValorPagado, FechaPago, GenFacturaPagoClienteTipoId, GesUsuarioId, UsuarioId) 
                                                                            VALUES 
                                                            (@ProFacturaClienteId, @GenFacturaPagoClienteEstadoId, @ValorPagado, STR_TO_DATE(@FechaPago, '%d/%m/%Y'), @TipoPagoId,  @GesUsuarioId, @UsuarioId)";


                    // Both user columns receive the session user's id.
                    dynamic pagoCliente = new
                    {
                        ProFacturaClienteId = model.FacturaId,
                        GenFacturaPagoClienteEstadoId = EstadoPagosClientes.Registrado.GetHashCode(),
                        ValorPagado = model.ValorPagado,
                        FechaPago = model.FechaPago,
                        TipoPagoId = model.TipoPagoId,
                        GesUsuarioId = _sesion.Id,
                        UsuarioId = _sesion.Id
                    };

                    // The new payment id is what the success result returns. A value not above
                    // zero takes the error branch below, and a null id does too, because comparing
                    // a null long? with > is false.
                    long? pagoClienteId = ADB.Insert(insertPagocliente, pagoCliente, transaccion);

                    #endregion

                    if (pagoClienteId > 0)
                    {
                        // The payment type gives a first choice of states. Parcial maps to
                        // PagadaParcial and PagadoParcialmente, and any other type id, not only
                        // Total, maps to PagadaTotal and Pagado.
                        if (model.TipoPagoId == TipoPagoFacturasClientes.Parcial.GetHashCode())
                        {
                            estadoFacturaClienteId = FacturaClienteBl.EstadoFacturaCliente.PagadaParcial.GetHashCode();
                            estadoPresupuesto = PresupuestoBl.EstadoPresupuesto.PagadoParcialmente;
                        }
                        else
                        {
                            estadoFacturaClienteId = FacturaClienteBl.EstadoFacturaCliente.PagadaTotal.GetHashCode();
                            estadoPresupuesto = PresupuestoBl.EstadoPresupuesto.Pagado;
                        }
                        
                        
                        #region Evalua si el pago anterior mas el valor ingresado es igual al total de la factura para pagarla la marca como pagado total

                        // The type-based choice is overridden only when the new running total
                        // exactly equals the invoice total. Example: total 1000, previously paid
                        // 400, this payment 600 gives 1000, so the invoice becomes PagadaTotal and
                        // the budget Pagado even if the type was Parcial. A sum below the total
                        // keeps the type-based state, and this block does not compare the sum
                        // against the total for excess.
                        decimal valorTotalFactura = FacturaClienteBl.ConsultarValorTotalFactura(model.FacturaId);
                        decimal pagoAnterior = FacturaClienteBl.ConsultarValorTotalPagoFactura(model.FacturaId);
                        // ValorPagado comes from a dynamic model, so the addition is bound at
                        // runtime and the result is converted to decimal. This absolute figure is
                        // written as the invoice's new ValorTotalPagoCliente.
                        decimal nuevoValorTotalPagoCliente = model.ValorPagado + pagoAnterior;
                            
                        if (nuevoValorTotalPagoCliente == valorTotalFactura)
                        {
                            estadoFacturaClienteId = FacturaClienteBl.EstadoFacturaCliente.PagadaTotal.GetHashCode();
                            estadoPresupuesto = PresupuestoBl.EstadoPresupuesto.Pagado;
                        }

                        #endregion
                            
                        #region Actualiza el estado de la factura y el total de lo pagado

                        // Writes the chosen invoice state and the new running total in one
                        // statement inside the shared transaction.
                        string updateFacturaCliente = @"UPDATE pro_facturas_clientes 
                                                                                    SET GenFacturaClienteEstadoId = @GenFacturaClienteEstadoId, 
                                                                                        ValorTotalPagoCliente = @NuevoValorTotalPagoCliente 
                                                                                    WHERE Id = @FacturaId";

                        dynamic facturaCliente = new
                        {
                            GenFacturaClienteEstadoId = estadoFacturaClienteId,
                            NuevoValorTotalPagoCliente = nuevoValorTotalPagoCliente,
                            FacturaId = model.FacturaId
                        };
                        int updatedFacturaClienteId = ADB.Update(updateFacturaCliente, facturaCliente, transaccion);
                        #endregion
                        
                        #region CAMBIA EL ESTADO DEL PRESUPUESTO VIA AL CAMPO GenEstadoPresupuestoId
                        
                        // The budget is looked up by invoice and client. A result not above zero
                        // aborts the whole payment, and the rollback also undoes the payment
                        // insert and the invoice update already run in this transaction.
                        dynamic presupuestoId = FacturaClienteBl.ConsultarIdPresupuesto(model.FacturaId, model.ClienteId);
                        if (presupuestoId > 0)
                        {
                            // The budget's current version id is read first and passed to
                            // CrearInterna together with the new budget state. The id CrearInterna
                            // returns becomes the budget's current version below.
                            dynamic presupuestoVersionId = PresupuestoBl.ConsultarVersionPresupuestoId(presupuestoId);
                            dynamic nuevaVersionId = PresupuestoVersionBl.CrearInterna(presupuestoId, presupuestoVersionId, estadoPresupuesto, _sesion, transaccion);
                            // When no new version id comes back, the budget update and the history
                            // insert are skipped, and the payment still commits further down.
                            if (nuevaVersionId > 0)
                            {
                                // Points the budget at the new version and sets its state to match
                                // the invoice outcome. The row is selected by model.PresupuestoId.
                                string updatePresupuesto = @"UPDATE pro_presupuestos 
                                                                                SET GenEstadoPresupuestoId = @GenEstadoPresupuestoId, 
                                                                                    ProPresupuestoVersionId = @ProPresupuestoVersionId,
                                                                                    UsuarioId = @GesUsuarioId
                                                                                WHERE Id = @Id";

                                dynamic presupuesto = new
                                {
                                    GenEstadoPresupuestoId = estadoPresupuesto.GetHashCode(),
                                    ProPresupuestoVersionId = nuevaVersionId,
                                    GesUsuarioId = _sesion.Id,
                                    Id = model.PresupuestoId
                                };

                                int updatedPresupuestoId = ADB.Update(updatePresupuesto, presupuesto, transaccion);
                                
                                #region inserta histórico de la factura
                                
                                // The history row records the invoice, the budget, the new version
                                // and the invoice state chosen above. Both GesUsuarioId and
                                // GesUsuarioRechazaId receive the session user.
                                string insertFacturasClientesHistoricosSql = @"INSERT INTO pro_facturas_clientes_historicos
                                                                              (ProFacturaClienteId, 
                                                                              ProPresupuestoId, 
                                                                              ProPresupuestoVersionId, 
                                                                              GesUsuarioId, 
                                                                              GenFacturaClienteEstadoId, 
                                                                              GesUsuarioRechazaId, 
                                                                              UsuarioId) 
                                                                      VALUES (@ProFacturaClienteId, 
                                                                              @ProPresupuestoId, 
                                                                              @ProPresupuestoVersionId, 
                                                                              @GesUsuarioId, 
                                                                              @GenFacturaClienteEstadoId, 
                                                                              @GesUsuarioRechazaId, 
                                                                              @UsuarioId)";
                                dynamic insertFacturasClientesHistoricos = new
                                {
                                    ProFacturaClienteId = model.FacturaId,
                                    ProPresupuestoId = model.PresupuestoId,
                                    ProPresupuestoVersionId = nuevaVersionId,
                                    GesUsuarioId = _sesion.Id,
                                    GenFacturaClienteEstadoId = estadoFacturaClienteId,
                                    GesUsuarioRechazaId = _sesion.Id,
                                    UsuarioId = _sesion.Id
                                };

                                long? facturaClienteHistoricoId = ADB.Insert(insertFacturasClientesHistoricosSql, insertFacturasClientesHistoricos, transaccion);
                                // A history id not above zero rolls back everything done so far in
                                // Crear: the payment, the invoice update, the new budget version
                                // and the budget update.
                                if (facturaClienteHistoricoId <= 0)
                                {
                                    transaccionLocal = new Transaction()
                                    {
                                        Message = "Ocurrió un error realizando el registro del histórico de la factura del cliente",
                                        State = TransactionState.Error
                                    };
                                    ADB.Rollback(transaccion);
                                    return transaccionLocal;
                                }

                                #endregion
                                
                            }
                        }
                        else
                        {
                            transaccionLocal = new Transaction()
                            {
                                Message = "Ocurrió un error realizando la actualización de los datos de la factura del cliente",
                                State = TransactionState.Error
                            };
                            ADB.Rollback(transaccion);
                            return transaccionLocal;
                        }
                        #endregion
                        
                    }
                    else
                    {
                        transaccionLocal = new Transaction()
                        {
                            Message = "Ocurrió un error realizando el registro del pago del cliente",
                            State = TransactionState.Error
                        };
                        ADB.Rollback(transaccion);
                        return transaccionLocal;
                    }

                    // Reached after the payment insert succeeded and the budget lookup returned an
                    // id. Result carries the new payment id, while the message text ends at the
                    // '#' sign.
                    transaccionLocal = new Transaction()
                    {
                        Message = "Se ha registrado el pago #",
                        State = TransactionState.Ok,
                        Result = pagoClienteId
                    };
                    ADB.Commit(transaccion);
                }
                else
                {
                    transaccionLocal = new Transaction()
                    {
                        Message = "No se pueden registrar facturas de clientes que no esten en estado Registrada o Pagada parcial",
                        State = TransactionState.Error
                    };
                    ADB.Rollback(transaccion);
                }

                #endregion
                
            }
            catch (Exception ex)
            {
                // The message is set on the local object and the transaction is rolled back. The
                // exception is then rethrown, so the caller receives the exception rather than
                // this Transaction.
                transaccionLocal.Message = ex.Message;
                ADB.Rollback(transaccion);
                throw;
            }
            return transaccionLocal;
        }

        public Transaction Listar<T>(long? empresaId, long? clienteId, long? productoId, long? otId, RequestDT request)
        {
            // Builds a filtered count and a filtered page that share the same FROM and WHERE text,
            // so RecordsTotal always describes the same row set the page is cut from.
            Transaction respuesta = new Transaction();
            try
            {
                string select = "SELECT COUNT(*) ";
                // Every join is inner, so a payment missing any related row (budget, work order,
                // user, person, link rows) is absent from both the count and the page. The
                // DISTINCT subqueries collapse repeated user/company and user/client/product link
                // rows. Once the WHERE restricts them to one user, each payment therefore appears
                // at most once.
                string from = " FROM pro_facturas_pagos_clientes pago " +
                              "INNER JOIN pro_facturas_clientes factura ON pago.ProFacturaClienteId = factura.Id " +
                              "INNER JOIN gen_facturas_clientes_estados estadofactura ON estadofactura.Id = factura.GenFacturaClienteEstadoId " +
                              "INNER JOIN gen_facturas_pagos_clientes_tipos tipopago ON tipopago.Id = pago.GenFacturaPagoClienteTipoId " +
                              "INNER JOIN pro_presupuestos presu ON presu.Id = factura.ProPresupuestoId " +
                              "INNER JOIN ges_empresas empresa ON empresa.id = presu.GesEmpresaId " +
                              "INNER JOIN ges_clientes_productos clienteproducto ON clienteproducto.id = factura.GesClienteProductoId " +
                              "INNER JOIN ges_clientes cliente ON cliente.id = presu.GesClienteId " +
                              "INNER JOIN tra_ordenes_trabajo ordentrabajo ON ordentrabajo.id = presu.TraOrdenTrabajoId " +
                              "INNER JOIN ges_usuarios usuarioPago ON usuarioPago.id = pago.GesUsuarioId " +
                              "INNER JOIN ges_personas persona ON persona.id = usuarioPago.GesPersonaId " +
                              "INNER JOIN (SELECT DISTINCT GesUsuarioId, GesEmpresaId FROM ges_usuarios_empresas) gue ON gue.GesEmpresaId = empresa.Id " +
                              "INNER JOIN (SELECT DISTINCT GesUsuarioId, GesClienteId, GesClienteProductoId FROM ges_usuarios_clientes) guc ON guc.GesClienteId = cliente.Id " +
                              " AND guc.GesClienteProductoId = clienteproducto.Id";

                string where = "";

                // The filters cascade: each level applies only when every earlier parameter has a
                // value. Example: empresaId 5, clienteId null, productoId 7 filters by user and
                // company only, and productoId is ignored. The user restriction applies in every
                // branch. Company, client and product are matched on the work order's columns.
                if (!empresaId.HasValue)
                {
                    where = " WHERE gue.GesUsuarioId = @UsuarioId AND guc.GesUsuarioId = @UsuarioId";
                }
                else if (!clienteId.HasValue)
                {
                    where =
                        " WHERE gue.GesUsuarioId = @UsuarioId AND guc.GesUsuarioId = @UsuarioId AND ordentrabajo.GesEmpresaId = @EmpresaId";
                }
                else if (!productoId.HasValue)
                {
                    where =
                        " WHERE gue.GesUsuarioId = @UsuarioId AND guc.GesUsuarioId = @UsuarioId AND ordentrabajo.GesEmpresaId = @EmpresaId AND ordentrabajo.GesClienteId = @ClienteId";
                }
                else if (!otId.HasValue)
                {
                    where =
                        " WHERE gue.GesUsuarioId = @UsuarioId AND guc.GesUsuarioId = @UsuarioId AND ordentrabajo.GesEmpresaId = @EmpresaId AND ordentrabajo.GesClienteId = @ClienteId AND ordentrabajo.GesClienteProductoId = @ProductoId";
                }
                else
                {
                    where =
                        " WHERE gue.GesUsuarioId = @UsuarioId AND guc.GesUsuarioId = @UsuarioId AND ordentrabajo.GesEmpresaId = @EmpresaId AND ordentrabajo.GesClienteId = @ClienteId AND ordentrabajo.GesClienteProductoId = @ProductoId AND ordentrabajo.Id = @OtId";
                }

                // An empty or null search adds no condition. Otherwise a single LIKE parameter is
                // matched against ids, names, codes, the invoice number and the state name. MySQL
                // compares the numeric ids as text here.
                string search = request.search.value;
                
                if (!string.IsNullOrEmpty(search))
                    where +=
                        " AND ( pago.Id LIKE @Search " +
                        "OR factura.Id LIKE @Search " +
                        "OR empresa.NombreComercial LIKE @Search " +
                        "OR cliente.NombreComercial LIKE @Search " +
                        "OR ordentrabajo.Codigo LIKE @Search  " +
                        "OR clienteproducto.Nombre LIKE @Search " +
                        "OR presu.Id LIKE @Search " +
                        "OR factura.NumeroFactura LIKE @Search " +
                        "OR estadofactura.Nombre LIKE @Search ) ";
                


                string sql = select + " " + from + " " + where;
                int recordsTotal;
                List<T> result = new List<T>();
                {
                    // Values for every possible placeholder are always supplied. Placeholders
                    // missing from the chosen WHERE are ignored, and with an empty search the
                    // Search value is just "%%".
                    var queryObj = new
                    {
                        Search = "%" + search + "%",
                        EmpresaId = empresaId,
                        ClienteId = clienteId,
                        ProductoId = productoId,
                        OtId = otId,
                        UsuarioId = _sesion.Id
                    };
                    // Total matching rows, used both to skip the page query and as RecordsTotal.
                    recordsTotal = ADB.Query<int>(sql, queryObj);

                    // The page query runs only when something matched. Otherwise Result is an
                    // empty list and RecordsTotal is 0.
                    if (recordsTotal > 0)
                    {
                        
                        string selectList = "SELECT pago.Id AS IdPago, " +
                                            "factura.Id AS NumeroInternoFactura, " +
                                            "tipopago.Nombre as TipoPago, " +
                                            "empresa.NombreComercial AS Empresa, " +
                                            "cliente.NombreComercial AS Cliente, " +
                                            "ordentrabajo.Codigo AS OrdenTrabajo,  " +
                                            "clienteproducto.Nombre AS Producto, " +
                                            "presu.Id as NumeroPresupuesto, " +
                                            "factura.NumeroFactura as NumeroFactura, " +
                                            "factura.ValorFacturaSinIva as ValorFactura, " +
                                            "factura.ValorIvaFactura as Impuestos, " +
                                            "factura.ValorTotalFactura Total, " +
                                            "estadofactura.Nombre as EstadoFactura, " +
                                            "pago.ValorPagado as TotalPago, " +
                                            "DATE_FORMAT(pago.FechaPago, '%d/%m/%Y') as FechaPago, " +
                                            "CONCAT(persona.PrimerNombre, ' ', persona.PrimerApellido) AS UsuarioRegistroPago, " +
                                            "pago.GenFacturaPagoClienteEstadoId as EstadoPago ";

                        // SqlOrder and SqlLimit are appended verbatim after the WHERE, so they
                        // must already be complete ORDER BY and LIMIT clauses or empty strings.
                        string limit = request.SqlLimit;
                        string order = request.SqlOrder;
                        string sqlList = selectList + " " + from + " " + where + " " + order + " " + limit;

                        {
                            // Uses the same parameter values as the count query so the page and
                            // the total agree.
                            var queryMapList = new
                            {
                                Search = "%" + search + "%",
                                EmpresaId = empresaId,
                                ClienteId = clienteId,
                                ProductoId = productoId,
                                OtId = otId,
                                UsuarioId = _sesion.Id
                            };
                            result = ADB.QueryList<T>(sqlList, queryMapList);
                        }
                    }
                }

                // State Ok is set only on this success path. After an exception the returned
                // Transaction keeps its default State and carries only the exception message.
                respuesta = new Transaction()
                {
                    Result = result,
                    RecordsTotal = recordsTotal,
                    State = TransactionState.Ok
                };
                return respuesta;
            }
            catch (Exception e)
            {
                respuesta.Message = e.Message;
            }

            return respuesta; 
        }
        
        public Transaction ListarPorIdPagoFacturaCliente<T>(long idPagoCliente)
        {
            // Returns the full detail of one payment together with its invoice, budget, company,
            // client, product and work order.
            Transaction respuesta = new Transaction();
            try
            {
                // The link tables are joined directly with no user restriction, so the payment id
                // is the only filter here. Two user/person join pairs are used, one for whoever
                // registered the payment and one for whoever registered the invoice. EstadoPago is
                // derived from pago.Estado as Activo or Inactivo, not from
                // GenFacturaPagoClienteEstadoId.
                string from = "SELECT " +
                    "factura.Id AS NumeroFacturaInterno, " +
                    "empresa.NombreComercial AS Empresa, " +
                    "cliente.NombreComercial AS Cliente, " +
                    "ordentrabajo.Codigo AS OrdenTrabajo, " +
                    "clienteproducto.Nombre AS Producto, " +
                    "presu.Id as NumeroPresupuesto, " +
                    "factura.NumeroFactura as NumeroFactura, " +
                    "DATE_FORMAT(factura.FechaFactura, '%d/%m/%Y') as FechaFactura, " +
                    "factura.ValorFacturaSinIva as Subtotal, " +
                    "factura.ValorIvaFactura as Impuesto, " +
                    "factura.ValorTotalFactura ValorTotal, " +
                    "CONCAT(personafactura.PrimerNombre, ' ', personafactura.PrimerApellido)  as UsuarioRegistro, " +
                    "DATE_FORMAT(factura.FechaHora, '%d/%m/%Y')  as FechaRegistro, " +
                    "estadofactura.Nombre as EstadoFactura, " +
                    "tipopago.Nombre as TipoPago, " +
                    "DATE_FORMAT(pago.FechaPago, '%d/%m/%Y') as FechaPago, " +
                    "CONCAT(persona.PrimerNombre, ' ', persona.PrimerApellido) AS UsuarioRegistroPago, " +
                    "pago.ValorPagado as TotalPago, " +
                    "IF(pago.Estado > 0,'Activo','Inactivo') AS EstadoPago " + 
                              "FROM pro_facturas_pagos_clientes pago " +
                              "INNER JOIN pro_facturas_clientes factura ON pago.ProFacturaClienteId = factura.Id " +
                              "INNER JOIN gen_facturas_clientes_estados estadofactura ON estadofactura.Id = factura.GenFacturaClienteEstadoId " +
                              "INNER JOIN gen_facturas_pagos_clientes_tipos tipopago ON tipopago.Id = pago.GenFacturaPagoClienteTipoId " +
                              "INNER JOIN pro_presupuestos presu ON presu.Id = factura.ProPresupuestoId " +
                              "INNER JOIN ges_empresas empresa ON empresa.id = presu.GesEmpresaId " +
                              "INNER JOIN ges_clientes_productos clienteproducto ON clienteproducto.id = factura.GesClienteProductoId " +
                              "INNER JOIN ges_clientes cliente ON cliente.id = presu.GesClienteId " +
                              "INNER JOIN tra_ordenes_trabajo ordentrabajo ON ordentrabajo.id = presu.TraOrdenTrabajoId " +
                              "INNER JOIN ges_usuarios usuarioPago ON usuarioPago.id = pago.GesUsuarioId " +
                              "INNER JOIN ges_personas persona ON persona.id = usuarioPago.GesPersonaId " +
                              "INNER JOIN ges_usuarios_empresas gue ON gue.GesEmpresaId = empresa.Id " +
                              "INNER JOIN ges_usuarios_clientes guc ON guc.GesClienteId = cliente.Id " +
                              "AND guc.GesClienteProductoId = clienteproducto.Id " +
                              "INNER JOIN ges_usuarios usuariofactura ON usuariofactura.id = factura.GesUsuarioId " +
                              "INNER JOIN ges_personas personafactura ON personafactura.id = usuariofactura.GesPersonaId";

                string where = "WHERE pago.Id = @Id";

                string sql = from + " " + where + " ";
                {
                    // ADB.Query<T> maps the row to T. On an exception the catch below leaves State
                    // at its default and puts the exception message in Message.
                    var result = ADB.Query<T>(sql, new { Id = idPagoCliente});
                    respuesta.Result = result;
                    respuesta.State = TransactionState.Ok;
                    respuesta.Message = "Transacción finalizada correctamente.";
                }
            }
            catch (Exception e)
            {
                respuesta.Message = e.Message;
            }

            return respuesta;
        }

        public Transaction Cancelar(long id)
        {
            // Uses the same transaction pattern as Crear: all writes share this transaction, each
            // early return rolls it back, and it is committed only at the end. A Registrado
            // payment is cancelled; any other payment state goes to the reactivation branch.
            dynamic transaccion = ADB.GetTransaction();
            Transaction respuesta = new Transaction();
            string mensaje = "";
            try
            {
                #region Consulta el estado del pago del cliente

                // These lookups take no transaction argument and all run before any write. The
                // helpers in this class return 0 when their query throws.
                long idEstadoPago = ConsultarEstadoPago(id);

                #endregion

                #region Consulta la factura del cliente

                long facturaClienteId = ConsultarFacturaClienteIdPorPagoId(id);

                #endregion

                #region Consulta el estado de la factura

                // The numeric invoice state decides whether a reactivation is allowed.
                long estadoFacturaClienteId = FacturaClienteBl.ConsultarIdEstadoFacturaCliente(facturaClienteId);

                #endregion
                
                #region Consulta el estado de la factura

                // The state's name is only used in the error message when reactivation is refused.
                string estadoFacturaCliente = FacturaClienteBl.ConsultarEstadoFacturaCliente(facturaClienteId);

                #endregion
                
                #region Consulta el presupuesto al que pertenece la factura del cliente

                long presupuestoId = ConsultarPresupuestoIdPorFacturaClienteId(facturaClienteId);

                #endregion
                
                #region Consulta la versión del presupuesto

                // The version current before this operation. It is passed to the helpers and to
                // CrearInterna as the starting version.
                long presupuestoVersionId = PresupuestoBl.ConsultarVersionPresupuestoId(presupuestoId);

                #endregion
                
                #region Activa el pago de la factura del cliente

                // Cancelling path. It runs whatever the invoice's current state is.
                if (idEstadoPago == EstadoPagosClientes.Registrado.GetHashCode())
                {
                    #region Descuenta el pago del valor total pagado de la factura

                    // Remaining paid total after removing this payment. Example: recorded total
                    // 1000, payment 400 leaves 600, so the invoice becomes PagadaParcial and the
                    // budget version PagadoParcialmente. A payment of 1000 leaves 0, so the
                    // invoice becomes Registrada and the budget version Facturado.
                    decimal valorRestante = FacturaClienteBl.ConsultarValorTotalPagoFactura(facturaClienteId) - ConsultarValorPagoCliente(id);
                    // Stores the new absolute paid total. The state change, the version and the
                    // payment update below belong to the same transaction, so they commit or roll
                    // back together.
                    CambiarValorPagoFacturaCliente(facturaClienteId, valorRestante, _sesion, transaccion);

                    #endregion

                    #region Regitra el estado de la factura en la tabla historicos

                    // Besides setting the invoice state, this helper inserts the matching history
                    // row.
                    CambiarEstadoFacturaCliente(facturaClienteId, presupuestoId, presupuestoVersionId, valorRestante > 0 ? FacturaClienteBl.EstadoFacturaCliente.PagadaParcial : FacturaClienteBl.EstadoFacturaCliente.Registrada, _sesion, transaccion);

                    #endregion

                    #region Crea la versión del presupuesto en estado Facturado, o Pagado parcialmente si quedan pagos

                    // A new budget version records PagadoParcialmente while payments remain, or
                    // Facturado when none do.
                    PresupuestoVersionBl.CrearInterna(presupuestoId, presupuestoVersionId, valorRestante > 0 ? PresupuestoBl.EstadoPresupuesto.PagadoParcialmente : PresupuestoBl.EstadoPresupuesto.Facturado, _sesion, transaccion);

                    #endregion

                    #region cambia el estado a Cancelado del pago del cliente

                    // Marks the payment Cancelado. Because Cancelar branches on this state,
                    // calling it again on the same payment takes the reactivation path.
                    CambiarEstadoPagoFacturaCliente(id, EstadoPagosClientes.Cancelado, _sesion, transaccion);

                    #endregion
                    
                }
                else
                {
                    // Reactivation is allowed only for invoices in Registrada or PagadaParcial.
                    // For any other state the method returns an error that names the state.
                    if (estadoFacturaClienteId == FacturaClienteBl.EstadoFacturaCliente.Registrada.GetHashCode() || estadoFacturaClienteId == FacturaClienteBl.EstadoFacturaCliente.PagadaParcial.GetHashCode())
                    {
                        #region Consulta el valor de todos los pagos de la factura
                            
                        decimal valorTotalFactura = FacturaClienteBl.ConsultarValorTotalFactura(facturaClienteId);
                        decimal valorTotalPagoFactura = FacturaClienteBl.ConsultarValorTotalPagoFactura(facturaClienteId);
                        decimal valorPagoCliente = ConsultarValorPagoCliente(id);
                        // Running total if this payment counted again. Example: invoice 1000,
                        // already paid 700. A payment of 400 gives 1100 and is rejected; 300 gives
                        // 1000, so the invoice becomes PagadaTotal and the budget Pagado; 200
                        // gives 900, so the invoice becomes PagadaParcial and the budget
                        // PagadoParcialmente.
                        decimal nuevoValorTotalPago = valorPagoCliente + valorTotalPagoFactura;

                        #endregion

                        if (nuevoValorTotalPago > valorTotalFactura)
                        {
                            mensaje = string.Format("{0}", "El pago sobre pasa el total de la factura");
                            respuesta = new Transaction
                            {
                                Message = mensaje,
                                State = TransactionState.Error,
                                Result = id
                            };
                            // Nothing has been written yet on this path, so the rollback only ends
                            // the transaction.
                            ADB.Rollback(transaccion);
                            return respuesta;
                        }
                        else if (nuevoValorTotalPago == valorTotalFactura)
                        {
                            #region Regitra el estado de la factura en la tabla historicos

                            // The invoice state and its history row, the new total and the payment
                            // state are all written before the history id is checked. A failed
                            // check rolls all three writes back together.
                            var facturaClienteHistoricoId = CambiarEstadoFacturaCliente(facturaClienteId, presupuestoId, presupuestoVersionId, FacturaClienteBl.EstadoFacturaCliente.PagadaTotal, _sesion, transaccion);

                            #endregion
                            
                            #region Regitra el valor total del pago del cliente

                            CambiarValorPagoFacturaCliente(facturaClienteId, nuevoValorTotalPago, _sesion, transaccion);

                            #endregion

                            #region cambia el estado a Registrado del pago del cliente

                            CambiarEstadoPagoFacturaCliente(id, EstadoPagosClientes.Registrado, _sesion, transaccion);

                            #endregion

                            if (facturaClienteHistoricoId > 0)
                            {
                                #region Crea la versión del presupuesto en estado Pagado

                                // A new budget version in state Pagado, based on the version read
                                // before any writes.
                                var nuevaVersionId = PresupuestoVersionBl.CrearInterna(presupuestoId, presupuestoVersionId, PresupuestoBl.EstadoPresupuesto.Pagado, _sesion, transaccion);

                                #endregion
                                #region  Actualiza el estado del presupuesto

                                // When no new version id comes back, the budget row is left
                                // unchanged and the operation still commits.
                                if (nuevaVersionId > 0)
                                {
                                    // Re-points the budget at the new version and sets its state
                                    // to Pagado, selecting the row by the budget id looked up from
                                    // the invoice.
                                    string updatePresupuesto = @"UPDATE pro_presupuestos 
                                                                                SET GenEstadoPresupuestoId = @GenEstadoPresupuestoId, 
                                                                                    ProPresupuestoVersionId = @ProPresupuestoVersionId,
                                                                                    UsuarioId = @GesUsuarioId
                                                                                WHERE Id = @Id";

                                    dynamic presupuesto = new
                                    {
                                        GenEstadoPresupuestoId = PresupuestoBl.EstadoPresupuesto.Pagado.GetHashCode(),
                                        ProPresupuestoVersionId = nuevaVersionId,
                                        GesUsuarioId = _sesion.Id,
                                        Id = presupuestoId
                                    };

                                    int updatedPresupuestoId = ADB.Update(updatePresupuesto, presupuesto, transaccion);
                                }

                                #endregion

                            }
                            else
                            {
                                respuesta = new Transaction
                                {
                                    Message = "Ocurrió un error realizando la actualización de los datos de la factura del cliente",
                                    State = TransactionState.Error
                                };
                                ADB.Rollback(transaccion);
                                return respuesta;
                            }
                        }
                        else
                        {
                            #region Regitra el estado de la factura en la tabla historicos

                            // Same sequence as the full-payment branch, but with PagadaParcial for
                            // the invoice and PagadoParcialmente for the budget.
                            var facturaClienteHistoricoId = CambiarEstadoFacturaCliente(facturaClienteId, presupuestoId, presupuestoVersionId, FacturaClienteBl.EstadoFacturaCliente.PagadaParcial, _sesion, transaccion);

                            #endregion

                            #region Regitra el valor total del pago del cliente

                            CambiarValorPagoFacturaCliente(facturaClienteId, nuevoValorTotalPago, _sesion, transaccion);

                            #endregion

                            #region cambia el estado a Registrado del pago del cliente

                            CambiarEstadoPagoFacturaCliente(id, EstadoPagosClientes.Registrado, _sesion, transaccion);

                            #endregion
                            
                            
                            #region CAMBIA EL ESTADO DEL PRESUPUESTO

                            if (facturaClienteHistoricoId > 0)
                            {
                                #region Crea la versión del presupuesto en estado Pagado parcialmente

                                // A new budget version in state PagadoParcialmente, based on the
                                // version read before any writes.
                                var nuevaVersionId = PresupuestoVersionBl.CrearInterna(presupuestoId, presupuestoVersionId, PresupuestoBl.EstadoPresupuesto.PagadoParcialmente, _sesion, transaccion);

                                #endregion
                                #region  Actualiza el estado del presupuesto

                                // When no new version id comes back, the budget row is left
                                // unchanged and the reactivation still commits.
                                if (nuevaVersionId > 0)
                                {
                                    string updatePresupuesto = @"UPDATE pro_presupuestos 
                                                                                SET GenEstadoPresupuestoId = @GenEstadoPresupuestoId, 
                                                                                    ProPresupuestoVersionId = @ProPresupuestoVersionId,
                                                                                    UsuarioId = @GesUsuarioId
                                                                                WHERE Id = @Id";

                                    dynamic presupuesto = new
                                    {
                                        GenEstadoPresupuestoId = PresupuestoBl.EstadoPresupuesto.PagadoParcialmente.GetHashCode(),
                                        ProPresupuestoVersionId = nuevaVersionId,
                                        GesUsuarioId = _sesion.Id,
                                        Id = presupuestoId
                                    };

                                    int updatedPresupuestoId = ADB.Update(updatePresupuesto, presupuesto, transaccion);
                                }

                                #endregion
                            }
                            else
                            {
                                respuesta = new Transaction
                                {
                                    Message = "Ocurrió un error realizando la actualización de los datos de la factura del cliente",
                                    State = TransactionState.Error
                                };
                                ADB.Rollback(transaccion);
                                return respuesta;
                            }
                            #endregion
                         
                        }
                    }
                    else
                    {
                        // The message includes the state name read by
                        // ConsultarEstadoFacturaCliente. Result carries the payment id.
                        mensaje = string.Format("{0} {1} ", "No se puede activar el pago del cliente porque la factura está en estado: ", estadoFacturaCliente);
                        respuesta = new Transaction
                        {
                            Message = mensaje,
                            State = TransactionState.Error,
                            Result = id
                        };
                        ADB.Rollback(transaccion);
                        return respuesta;
                    }
                }

                #endregion

                // One success message covers both the cancel and the reactivate paths. Result
                // carries the payment id.
                mensaje = string.Format("{0} {1}", "Se realizado la operación correctamente sobre el pago cliente # ", id);
                respuesta = new Transaction
                {
                    Message = mensaje,
                    State = TransactionState.Ok,
                    Result = id
                };
                ADB.Commit(transaccion);
            }
            catch (Exception ex)
            {
                // The rollback runs before the rethrow, so the caller receives the exception and
                // not this Transaction.
                respuesta.Message = ex.Message;
                ADB.Rollback(transaccion);
                throw;
            }
            return respuesta;
        }

        public static long ConsultarEstadoPago(long idPagoCliente)
        {
            // The state comes from the joined state table, so a payment whose state id has no row
            // there yields no state. Exceptions are caught and not rethrown, so the caller
            // receives 0, which matches no EstadoPagosClientes member.
            long idEstado = 0;
            Transaction respuesta = new Transaction();
            try
            {
                string columns = @"SELECT gfppe.Id AS Estado ";
                string from = @" FROM pro_facturas_pagos_clientes pagos INNER JOIN gen_facturas_pagos_clientes_estados gfppe ON gfppe.Id = pagos.GenFacturaPagoClienteEstadoId ";
                string where = @"WHERE pagos.Id = @IdPagoCliente ";

                string sql = columns + " " + from + " " + where + " ";
                {
                    dynamic queryObj = new
                    {
                        IdPagoCliente = idPagoCliente
                    };
                    
                    idEstado = ADB.Query<long>(sql, queryObj);
                }
            }
            catch (Exception e)
            {
                respuesta.Message = e.Message;
            }

            return idEstado;
        }

        public static long ConsultarFacturaClienteIdPorPagoId(long idPagoCliente)
        {
            // Returns the invoice id that a payment belongs to. Exceptions are caught and 0 is
            // returned.
            long idEstado = 0;
            Transaction respuesta = new Transaction();
            try
            {
                string columns = @"SELECT pagos.ProFacturaClienteId ";
                string from = @" FROM pro_facturas_pagos_clientes pagos";
                string where = @"WHERE pagos.Id = @IdPagoCliente ";

                string sql = columns + " " + from + " " + where + " ";
                {
                    dynamic queryObj = new
                    {
                        IdPagoCliente = idPagoCliente
                    };
                    
                    idEstado = ADB.Query<long>(sql, queryObj);
                }
            }
            catch (Exception e)
            {
                respuesta.Message = e.Message;
            }

            return idEstado;
        }
        public static long ConsultarPresupuestoIdPorFacturaClienteId(long idFacturaCliente)
        {
            // Returns the budget id stored on the invoice. Exceptions are caught and 0 is
            // returned.
            long idEstado = 0;
            Transaction respuesta = new Transaction();
            try
            {
                string columns = @"SELECT ProPresupuestoId ";
                string from = @" FROM pro_facturas_clientes ";
                string where = @"WHERE Id = @IdFacturaCliente ";

                string sql = columns + " " + from + " " + where + " ";
                {
                    dynamic queryObj = new
                    {
                        IdFacturaCliente = idFacturaCliente
                    };
                    
                    idEstado = ADB.Query<long>(sql, queryObj);
                }
            }
            catch (Exception e)
            {
                respuesta.Message = e.Message;
            }

            return idEstado;
        }

        public static long? CambiarEstadoFacturaCliente(long facturaClienteId, long presupuestoId, long presupuestoVersionId, FacturaClienteBl.EstadoFacturaCliente facturaClienteEstado, dynamic sesion, dynamic tr)
        {
            // Sets the invoice state and inserts a history row with Estado 1, both inside the
            // caller's transaction, and returns the inserted history id, which Cancelar checks
            // against zero. In Cancelar it runs before CrearInterna, so the history row records
            // the version that was current before the new one. Exceptions are rethrown so the
            // caller's catch rolls back.
            long? clienteHistoricoId = null;
            try
            {

                #region Cambia el estado de la factura del cliente
                string updateFacturaCliente = @"UPDATE pro_facturas_clientes 
                                                                                    SET GenFacturaClienteEstadoId = @GenFacturaClienteEstadoId
                                                                            WHERE Id = @FacturaClienteId";

                dynamic updObj = new
                {
                    GenFacturaClienteEstadoId = facturaClienteEstado.GetHashCode(),
                    FacturaClienteId = facturaClienteId,
                };
                int updatedFacturaClienteId =
                    ADB.Update(updateFacturaCliente, updObj, tr);

                #endregion

                #region Inserta el histórico pertinente

                string insertFacturasClientesHistoricosSql = @"INSERT INTO pro_facturas_clientes_historicos
                                                                              (ProFacturaClienteId, 
                                                                              ProPresupuestoId, 
                                                                              ProPresupuestoVersionId, 
                                                                              GenFacturaClienteEstadoId, 
                                                                              GesUsuarioId, 
                                                                              UsuarioId, 
                                                                              Estado) 
                                                                      VALUES (@ProFacturaClienteId, 
                                                                              @ProPresupuestoId, 
                                                                              @ProPresupuestoVersionId, 
                                                                              @GenFacturaClienteEstadoId, 
                                                                              @GesUsuarioId, 
                                                                              @UsuarioId, 
                                                                              @Estado)";
                dynamic insertFacturasClientesHistoricos = new
                {
                    ProFacturaClienteId = facturaClienteId,
                    ProPresupuestoId = presupuestoId,
                    ProPresupuestoVersionId = presupuestoVersionId,
                    GenFacturaClienteEstadoId = facturaClienteEstado.GetHashCode(),
                    GesUsuarioId = sesion.Id,
                    UsuarioId = sesion.Id,
                    Estado = 1
                };
                clienteHistoricoId =
                    ADB.Insert(insertFacturasClientesHistoricosSql, insertFacturasClientesHistoricos, tr);

                #endregion
                        
            }
            catch (Exception e)
            {
                throw;
            }
            return clienteHistoricoId;
        }
        public static long? CambiarEstadoPagoFacturaCliente(long facturaPagoClienteId, EstadoPagosClientes facturaPagoClienteEstado, dynamic sesion, dynamic tr)
        {
            // Updates only the payment's state column, inside the caller's transaction. Exceptions
            // are rethrown so the caller's catch rolls back.
            long? clienteHistoricoId = null;
            try
            {
                #region Cambia el estado del pago de la factura del cliente

                string updatePagoFacturaCliente = @"UPDATE pro_facturas_pagos_clientes 
                                                                                    SET GenFacturaPagoClienteEstadoId = @GenFacturaPagoClienteEstadoId
                                                                            WHERE Id = @FacturaPagoClienteId";

                dynamic updObj = new
                {
                    GenFacturaPagoClienteEstadoId = facturaPagoClienteEstado.GetHashCode(),
                    FacturaPagoClienteId = facturaPagoClienteId,
                };
                var updatedFacturaClienteId =
                    ADB.Update(updatePagoFacturaCliente, updObj, tr);

                #endregion
                        
            }
            catch (Exception e)
            {
                throw;
            }
            return clienteHistoricoId;
        }

        public static long? CambiarValorPagoFacturaCliente(long facturaClienteId, decimal pago, dynamic sesion, dynamic tr)
        {
            // Overwrites ValorTotalPagoCliente with the absolute amount given. It does not add a
            // difference, so callers compute the new total first, as Cancelar does.
            long? clienteHistoricoId = null;
            try
            {
                #region Cambia el valor total pagado de la factura del cliente

                string updateValorPagoFacturaCliente = @"UPDATE pro_facturas_clientes 
                                                                                    SET ValorTotalPagoCliente = @Pago
                                                                            WHERE Id = @FacturaClienteId";

                dynamic updObj = new
                {
                    Pago = pago,
                    FacturaClienteId = facturaClienteId,
                };
                
                var updatedFacturaClienteId = ADB.Update(updateValorPagoFacturaCliente, updObj, tr);

                #endregion
                        
            }
            catch (Exception e)
            {
                throw;
            }
            return clienteHistoricoId;
        }
        
        public static decimal ConsultarValorPagoCliente(long id)
        {
            // Reads one payment's amount on its own connection, separate from any transaction a
            // caller holds open.
            MySqlConnection connection = new MySqlConnection();
            try
            {
                connection = AccesoBaseDatos.AbrirConexion();
                string sql = "SELECT ValorPagado " +
                             "FROM pro_facturas_pagos_clientes " +
                             "WHERE Id = @Id ";
                using (MySqlCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@Id", id);
                    using (MySqlDataReader data = command.ExecuteReader())
                    {
                        // AutoMapperField from PPE.Utils reads the ValorPagado column from the
                        // reader.
                        var valorPagado = data.AutoMapperField<decimal>("ValorPagado");
                        return valorPagado;
                    }
                }
            }
            catch (Exception e)
            {
                throw;
            }
            finally
            {
                // Runs on both the return and the rethrow, so the connection opened above is
                // always handed back to AccesoBaseDatos.
                AccesoBaseDatos.CerrarConexion(connection);
            }
        }

        /// <summary>
        /// Numeric codes stored in GenFacturaPagoClienteEstadoId. Crear inserts Registrado,
        /// Cancelar sets Cancelado, and reactivation sets Registrado again.
        /// </summary>
        public enum EstadoPagosClientes
        {
            Registrado = 1,
            Cancelado = 2
        }
        
        /// <summary>
        /// Compared with model.TipoPagoId in Crear, where only Parcial is tested explicitly and any
        /// other value is treated like Total.
        /// </summary>
        public enum TipoPagoFacturasClientes
        {
            Parcial = 1,
            Total = 2
        }
    }
}
