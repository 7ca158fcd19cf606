/*
 * Records, lists, shows, cancels and reactivates payments of supplier invoices, and fills the
 * cascading company, client, product and work-order pick lists used to filter them. Each public
 * method builds SQL text, runs it through ADB and wraps the rows or an error message in a
 * Transaction. Crear and CancelarPagoProveedor run their writes on one ADB transaction, so the
 * payment row, invoice state, purchase-order state and invoice history change together.
 * CancelarPagoProveedor first reads the current state names through the three static Consultar
 * methods and picks its writes from them. The session object given to the constructor supplies the
 * user id stored on rows and used to filter lists.
 */
using System;
using System.Collections.Generic;
using DAL;
using PPE.Utils;

namespace BL.Produccion
{
    

    /// <summary>
    /// The only instance state is the session, read by the methods that stamp or filter rows by
    /// user; the three state lookups are static and need no instance.
    /// </summary>
    public class FacturaPagoProveedorBl
    {
        /// <summary>
        /// Dynamic session object whose Id is resolved at run time, so Crear,
        /// CancelarPagoProveedor, Listar and ListarOpcionesEmpresasPermitidas need a non-null
        /// session exposing Id, otherwise the dynamic member access throws.
        /// </summary>
        private dynamic _sesion;

        /// <summary>
        /// A null default is enough for methods that never read the session, such as
        /// ConsultarClientes, ConsultarOt or ListarPorIdPagoProveedor.
        /// </summary>
        public FacturaPagoProveedorBl(dynamic sesion = null)
        {
            _sesion = sesion;
        }

        /// <summary>
        /// Returns active companies (Estado = 1) linked to the current user through
        /// ges_usuarios_empresas, as Value/Text pairs mapped onto T. On failure the error text goes
        /// into Message and Result stays unset.
        /// </summary>
        public Transaction ListarOpcionesEmpresasPermitidas<T>()
        {
            Transaction transaction = new Transaction();
            try
            {
                // DISTINCT collapses repeated company rows when the user link table matches the
                // same company more than once.
                string sqlCount = @"SELECT DISTINCT emp.Id AS Value, emp.NombreComercial AS Text
                                        FROM ges_empresas emp
	                                        INNER JOIN ges_usuarios_empresas us ON emp.Id = us.GesEmpresaId                                        
                                        WHERE emp.Estado = 1 AND GesUsuarioId = @UsuarioId ";
                List<T> datos = new List<T>();

                // Reading _sesion.Id inside the try means a missing session shows up as the
                // Message of the returned Transaction rather than as an exception.
                dynamic parametros = new { UsuarioId = _sesion.Id };
                datos = ADB.QueryList<T>(sqlCount, parametros);
                transaction = new Transaction
                {
                    Result = datos,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            return transaction;
        }

        /// <summary>
        /// Lists the clients linked to company id through ges_empresas_clientes, ordered by name,
        /// as Value/Text pairs. A count runs first and the list query runs only when it is above
        /// zero; with no matches Result is an empty list and State is still Ok.
        /// </summary>
        public Transaction ConsultarClientes<T>(long id)
        {
            Transaction transaction = new Transaction();
            try
            {
                string sqlCount = @"SELECT Count(*)";
                // The count and the list query share these FROM and WHERE pieces so both filter
                // identically; the leading space keeps the concatenated SQL tokens apart.
                string from = @" from ges_clientes cli INNER JOIN ges_empresas_clientes gemc ON cli.Id = gemc.GesClienteId  ";
                string where2 = "WHERE gemc.GesEmpresaId = @EmpresaId";

                // With id 7 this becomes a count over the same join with @EmpresaId bound to 7.
                string sqlCountNum = $"{sqlCount} {from} {where2}";
                int filtrados = ADB.Query<int>(sqlCountNum, new { EmpresaId = id });
                List<T> datos = new List<T>();

                // Skips the second round trip when the count is zero, e.g. a company with no
                // linked clients returns an empty list at once.
                if (filtrados > 0)
                {
                    string sql = @"SELECT cli.Id AS Value, cli.NombreComercial AS Text";
                    string orden = $@"ORDER BY cli.NombreComercial";
                    string sqlNum = $"{sql} {from} {where2} {orden}";
                    datos = ADB.QueryList<T>(sqlNum, new { EmpresaId = id });
                }
                transaction = new Transaction
                {
                    Result = datos,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            return transaction;
        }
        /// <summary>
        /// Lists the products of client id from ges_clientes_productos, ordered by product name,
        /// using the same count-then-list pattern as ConsultarClientes.
        /// </summary>
        public Transaction ConsultarProductos<T>(long id)
        {
            Transaction transaction = new Transaction();
            try
            {
                string sqlCount = @"SELECT Count(*)";
                string from = @" from ges_clientes cli  INNER JOIN ges_clientes_productos gcp ON cli.Id = gcp.GesClienteId  ";
                string where2 = "WHERE gcp.GesClienteId = @ClienteId";

                string sqlCountNum = $"{sqlCount} {from} {where2}";
                int filtrados = ADB.Query<int>(sqlCountNum, new { ClienteId = id });
                List<T> datos = new List<T>();

                if(filtrados > 0)
                {
                    // Value is the ges_clientes_productos row id, the id that ConsultarOt and
                    // Listar compare against GesClienteProductoId.
                    string sql = @"SELECT gcp.Id AS Value, gcp.Nombre AS Text";
                    string orden = $@"ORDER BY gcp.Nombre";
                    string sqlNum = $"{sql} {from} {where2} {orden}";
                    datos = ADB.QueryList<T>(sqlNum, new { ClienteId = id });
                }
                

                transaction = new Transaction
                {
                    Result = datos,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            return transaction;
        }

        /// <summary>
        /// Lists work orders that match all three ids at once, with Id as Value and Codigo as Text
        /// ordered by code; if any id does not match, Result is an empty list.
        /// </summary>
        public Transaction ConsultarOt<T>(long empresaId, long clienteId, long productoId)
        {
            Transaction transaction = new Transaction();
            try
            {
                string sqlCount = @"SELECT Count(*)";
                string from = @" from tra_ordenes_trabajo ";
                string where = "WHERE GesEmpresaId = @EmpresaId AND GesClienteId = @ClienteId AND GesClienteProductoId = @ProductoId ";

                string sqlCountNum = $"{sqlCount} {from} {where}";
                // All three named parameters travel in one anonymous object, rebuilt with the same
                // values for the list query so both statements bind alike.
                int filtrados = ADB.Query<int>(sqlCountNum, new { ClienteId = clienteId, EmpresaId = empresaId, ProductoId = productoId });
                List<T> datos = new List<T>();

                if(filtrados > 0)
                {
                    string sql = @"SELECT Id AS Value, Codigo AS Text ";
                    string orden = $@"ORDER BY Codigo";
                    string sqlNum = $"{sql} {from} {where} {orden}";
                    datos = ADB.QueryList<T>(sqlNum, new { ClienteId = clienteId, EmpresaId = empresaId, ProductoId = productoId });
                }                

                transaction = new Transaction
                {
                    Result = datos,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            return transaction;
        }

        /// <summary>
        /// Registers a payment for one invoice and purchase order, then marks both as paid and
        /// writes an invoice history entry, all on one ADB transaction. model must expose
        /// NumeroOrdenCompra, NumeroFacturaProveedorId, TotalFactura, ValorIvaFactura, TotalPago,
        /// FechaPago, ListaAdjuntos and AdjuntoComprimido. Errors roll the transaction back and are
        /// rethrown.
        /// </summary>
        public Transaction Crear<T>(dynamic model)
        {
            // Every insert and update below passes this transaction, so none of the writes is
            // committed until the Commit inside the success branch.
            var transactionConn = ADB.GetTransaction();
            Transaction transaction = new Transaction();
            try
            {
                // The attachment list is serialized to JSON up front; only the statement variant
                // that stores attachments binds it.
                dynamic adjuntosNuevos = PPE.Utils.Utils.SerializeJsonFromList<T>(model.ListaAdjuntos);
                // New payments start in the Registrado state, stored as its enum number 1.
                int estadoId = (int)EstadoPagosProveedores.Registrado;

                string sql = "";
                dynamic parametros = null;
                // Two INSERT variants: without a compressed attachment the Adjunto and
                // AdjuntoComprimido columns are left out of the statement, otherwise both are
                // written.
                if(model.AdjuntoComprimido == null)
                {
                    // FechaPago arrives as day/month/year text and STR_TO_DATE with %d/%m/%Y turns
                    // it into a date, so the text must follow that order and separator.
                    sql = @"INSERT INTO pro_facturas_pagos_proveedores 
                                (
                                ProOrdenCompraId, ProFacturaProveedorId, GenFacturasPagosProveedorEstadosId, TotalFactura, TotalDescuentos, 
                                TotalPago, FechaPago, Estado, UsuarioId
                                ) 
                                VALUES
                                (
                                @OrdenCompra, @FacturaId, @EstadoPagosProveedor, @TotalFactura, @TotalDescuentos, @TotalPago, STR_TO_DATE(@FechaPago, '%d/%m/%Y'), 
                                @Estado, @SesionId
                                )
                                ";
                    // Estado = 1 marks the row active, and UsuarioId records the registering user
                    // from the session.
                    parametros = new
                    {
                        OrdenCompra = model.NumeroOrdenCompra, FacturaId = model.NumeroFacturaProveedorId, EstadoPagosProveedor = estadoId,
                        TotalFactura = model.TotalFactura, TotalDescuentos = model.ValorIvaFactura, TotalPago = model.TotalPago, FechaPago = model.FechaPago,
                        Estado = 1, SesionId = _sesion.Id
                    };

                }else
                {
                    sql = @"INSERT INTO pro_facturas_pagos_proveedores 
                                (
                                ProOrdenCompraId, ProFacturaProveedorId, GenFacturasPagosProveedorEstadosId, TotalFactura, TotalDescuentos, 
                                TotalPago, FechaPago, Adjunto, AdjuntoComprimido, Estado, UsuarioId
                                ) 
                                VALUES
                                (
                                @OrdenCompra, @FacturaId, @EstadoPagosProveedor, @TotalFactura, @TotalDescuentos, @TotalPago, STR_TO_DATE(@FechaPago, '%d/%m/%Y'), 
                                @Adjuntos, @AdjuntoComprimido, @Estado, @SesionId
                                )
                                ";
                    parametros = new
                    {
                        OrdenCompra = model.NumeroOrdenCompra, FacturaId = model.NumeroFacturaProveedorId, EstadoPagosProveedor = estadoId,
                        TotalFactura = model.TotalFactura, TotalDescuentos = model.ValorIvaFactura, TotalPago = model.TotalPago, FechaPago = model.FechaPago,
                        Adjuntos = adjuntosNuevos, AdjuntoComprimido = model.AdjuntoComprimido, Estado = 1, SesionId = _sesion.Id
                    };
                   
                }
                

                // A positive value from the insert is taken as success and unlocks the state
                // updates; those updates use the model ids, not this value.
                var datos = ADB.Insert(sql, parametros, transactionConn);

                if (datos > 0)
                {
                    // Paso 2: Actualizar estado orden compra y factura

                    int estadoOrdenCompra = (int)PresupuestoOrdenCompraBl.EstadoPresupuestoOrdenCompra.Pagada;
                    int estadoFacturaProveedor = (int) FacturaProveedorBl.EstadoFactura.Pagada;

                    // The purchase order's state moves to PresupuestoOrdenCompraBl's Pagada value.
                    string sql1 = @"UPDATE pro_presupuestos_ordenes_compras
                                    SET  GenPresupuestoOrdenCompraEstadoId = @EstadoOrdenCompra
                                    WHERE Id = @Id";
                    dynamic parametros1 = new { EstadoOrdenCompra = estadoOrdenCompra, Id = model.NumeroOrdenCompra };
                    int ordenRegistrada = ADB.Update(sql1, parametros1, transactionConn);

                    // The invoice's state moves to FacturaProveedorBl's Pagada value, the same
                    // value recorded in the history row below.
                    string sql2 = @"UPDATE pro_facturas
                                    SET GenFacturaEstadoId = @EstadoFactura
                                    WHERE Id = @Id";

                    dynamic parametros2 = new {  EstadoFactura= estadoFacturaProveedor, Id = model.NumeroFacturaProveedorId };
                    int facturaRegistrada = ADB.Update(sql2, parametros2, transactionConn);

                    // Paso 3: Registrar el historico de estado

                    string sqlEventoHistorico = "" +
                        @"INSERT INTO pro_facturas_historicos
                            (
                            ProFacturaId, ProPresupuestoOrdenCompraId, 
                            GesUsuarioId, GenFacturaEstadoId, Observacion) 
                            VALUES (@ProFacturaId, @ProPresupuestoOrdenCompraId, 
                            @SesionId, @GenFacturaEstadoId, @Observacion )";

                    
                    // The history row ties invoice, purchase order, acting user and new invoice
                    // state together under a fixed observation text.
                    dynamic parametrosHistorico = new
                    {
                        ProFacturaId = model.NumeroFacturaProveedorId,
                        ProPresupuestoOrdenCompraId = model.NumeroOrdenCompra,
                        SesionId = _sesion.Id,
                        GenFacturaEstadoId = estadoFacturaProveedor,
                        Observacion = "Cambio de estado"
                    };

                    var registrarHistorico = ADB.Insert(sqlEventoHistorico, parametrosHistorico, transactionConn);                

                    // Result carries the value returned by the payment insert.
                    transaction = new Transaction
                    {
                        Message = "Se ha registrado el pago #",
                        State = TransactionState.Ok,
                        Result = datos
                    };

                    // Commit comes after the result object is built; if it throws, the catch rolls
                    // back and rethrows.
                    DAL.ADB.Commit(transactionConn);
                }

            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
                // Rollback undoes every write made on transactionConn; because the exception then
                // propagates, the returned Transaction is not used on this path.
                DAL.ADB.Rollback(transactionConn);
                throw;
            }
            return transaction;
        }

        /// <summary>
        /// Pages supplier payments for a grid driven by RequestDT, joining each payment to its
        /// invoice, purchase order, budget and version, company, client, work order, supplier and
        /// users. The filter narrows as more ids are given, a free-text search can be added, and
        /// RecordsTotal reports the filtered count for paging.
        /// </summary>
        public Transaction Listar<T>(long? empresaId, long? clienteId, long? productoId, long? otId, RequestDT request)
        {
            Transaction transaction = new Transaction();
            try
            {
                string sqlCount = @"SELECT COUNT(*) ";
                // The payment reaches the purchase order both through the invoice and directly, so
                // a row appears only when both links name the same order; every join is INNER, so
                // a missing related row drops the payment from the list.
                string from = @" FROM pro_facturas_pagos_proveedores pagos 
                                 INNER JOIN pro_facturas factura ON pagos.ProFacturaProveedorId = factura.Id 
                                 INNER JOIN gen_facturas_tipos_documentos gftd ON gftd.id = factura.GenFacturaTipoDocumento 
                                 INNER JOIN pro_presupuestos_ordenes_compras ordenes ON ordenes.id = factura.ProPresupuestoOrdenCompraId AND pagos.ProOrdenCompraId = ordenes.Id 
                                 INNER JOIN gen_presupuestos_ordenes_compra_estados estorden ON estorden.id = ordenes.GenPresupuestoOrdenCompraEstadoId 
                                 INNER JOIN ges_proveedores gp ON gp.Id = ordenes.GesProveedorId 
                                 INNER JOIN pro_presupuestos presu ON presu.id = ordenes.ProPresupuestoId
                                INNER JOIN ges_empresas empresa ON empresa.id = presu.GesEmpresaId 
                                INNER JOIN ges_clientes cliente ON cliente.id = presu.GesClienteId 
                                INNER JOIN tra_ordenes_trabajo ordentrabajo ON ordentrabajo.id = presu.TraOrdenTrabajoId 
                                INNER JOIN pro_presupuestos_versiones versiones ON versiones.ProPresupuestoId = presu.Id 
                                 AND presu.ProPresupuestoVersionId = versiones.Id 
                                 INNER JOIN Gen_facturas_Estados fe ON fe.id = factura.GenFacturaEstadoId 
                                 INNER JOIN ges_usuarios usuario ON usuario.id = factura.GesUsuarioId 
                                 INNER JOIN ges_personas persona ON persona.id = usuario.GesPersonaId 
                                 INNER JOIN gen_facturas_pagos_proveedores_estados estadopagos ON estadopagos.Id = pagos.GenFacturasPagosProveedorEstadosId ";
                string where = "";

                // The ids are checked in order and the first null one ends the filter. Example:
                // empresaId 5, clienteId null, productoId 9 gives only the company condition and
                // productoId is ignored. With no company, the list falls back to invoices
                // registered by the current user.
                if (empresaId == null)
                {
                    where = "WHERE factura.GesUsuarioId = @UsuarioId";
                }else if(clienteId == null)
                {
                    where = "WHERE ordentrabajo.GesEmpresaId = @EmpresaId";
                } else if(productoId == null)
                {
                    where = "WHERE ordentrabajo.GesEmpresaId = @EmpresaId AND ordentrabajo.GesClienteId = @ClienteId";
                } else if (otId == null)
                {
                    where = "WHERE ordentrabajo.GesEmpresaId = @EmpresaId AND ordentrabajo.GesClienteId = @ClienteId AND ordentrabajo.GesClienteProductoId = @ProductoId";
                }
                else
                {
                    where = "WHERE ordentrabajo.GesEmpresaId = @EmpresaId AND ordentrabajo.GesClienteId = @ClienteId AND ordentrabajo.GesClienteProductoId = @ProductoId AND ordentrabajo.Id = @OtId";
                }                                

                // The search is appended with AND, which works because every branch above already
                // starts a WHERE.
                string busqueda = request.search.value;

                // One pattern is compared against ids, names, codes, supplier tax id, document
                // type, invoice number and state names; e.g. search 12 becomes %12% and matches
                // any of these containing that text.
                if (!string.IsNullOrEmpty(busqueda))
                    where += " AND ( ordenes.Id LIKE @Search OR empresa.NombreComercial LIKE @Search OR cliente.NombreComercial LIKE @Search " +
                        "OR ordentrabajo.Codigo LIKE @Search  OR ordentrabajo.Referencia LIKE @Search OR ordenes.ProPresupuestoId LIKE @Search " +
                        "OR gp.NombreComercial LIKE @Search OR gp.Nit LIKE @Search OR gftd.Nombre LIKE @Search " +
                        "OR factura.NumeroDocumento LIKE @Search  OR fe.Nombre LIKE @Search OR pagos.Id LIKE @Search OR estadopagos.Nombre LIKE @Search )";

                string sqlCountNum = $"{sqlCount} {from} {where}";

                // All six parameters are passed whichever WHERE was chosen, and the same object
                // shape is rebuilt for the page query.
                int filtrados = ADB.Query<int>(sqlCountNum, new { UsuarioId = _sesion.Id, Search = $"%{busqueda}%", EmpresaId = empresaId, ClienteId = clienteId, ProductoId = productoId, OtId = otId } );

                List<T> datos = new List<T>();

                // The count uses the same FROM and WHERE with no ordering or limit, so it is the
                // full number of filtered rows, and the page query is skipped when it is zero.
                if (filtrados > 0)
                {
                    string sql = @"SELECT ordenes.Id AS OrdenCompra, empresa.NombreComercial AS Empresa, cliente.NombreComercial AS Cliente, 
                                  ordentrabajo.Codigo AS OrdenTrabajo, ordentrabajo.Referencia as ReferenciaOrdenTrabajo, ordenes.ProPresupuestoId AS NumeroPresupuesto, 
                                  versiones.VersionInterna AS VersionPresupuestoInterno, versiones.VersionExterna as VersionPresupuestoExterno,  
                                  gp.NombreComercial AS Proveedor, gp.Nit AS NitProveedor, gftd.Nombre AS TipoDocumento, factura.Id AS IdFactura, 
                                  factura.NumeroDocumento AS NumeroFactura,  DATE_FORMAT(factura.FechaDocumento, '%d/%m/%Y') AS FechaFactura, 
                                  DATE_FORMAT(factura.FechaVencimientoDocumento, '%d/%m/%Y') AS FechaVencimiento, 
                                  DATE_FORMAT(factura.FechaHora, '%d/%m/%Y') AS FechaRegistro,  fe.Nombre as EstadoFactura, 
                                  pagos.Id as NumeroPago, ordenes.Subtotal AS Subtotal, ordenes.TotalImpuestos as TotalImpuestos, ordenes.Total AS Total, ordenes.TotalVolumen AS Volumen,   
                                 estadopagos.Nombre AS EstadoPago, pagos.ObservacionCancelacion AS Observacion, DATE_FORMAT(pagos.FechaPago, '%d/%m/%Y') AS FechaPago, 
                                 CONCAT(persona.PrimerNombre, ' ', persona.PrimerApellido) AS UsuarioRegistro";

                    // Ordering and paging come from the request already as SQL text and are
                    // appended after the WHERE, ORDER BY before LIMIT.
                    string limit = request.SqlLimit;
                    string orden = request.SqlOrder;

                    string sqlNum = $"{sql} {from} {where} {orden} {limit}";

                    datos = ADB.QueryList<T>(sqlNum, new { UsuarioId = _sesion.Id, Search = $"%{busqueda}%", EmpresaId = empresaId, ClienteId = clienteId, ProductoId = productoId, OtId = otId});
                }

                // RecordsTotal holds the filtered count, not the number of rows in this page.
                transaction = new Transaction
                {
                    Result = datos,
                    RecordsTotal = filtrados,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            return transaction;
        }

        /// <summary>
        /// Loads the full detail of one payment: purchase order, budget version, company, client,
        /// work order, supplier, invoice and the people who created the order, registered the
        /// invoice and registered the payment. Result is a single T, and only purchase orders with
        /// Estado = 1 qualify.
        /// </summary>
        public Transaction ListarPorIdPagoProveedor<T>(long idPagoProveedor)
        {
            Transaction transaction = new Transaction();
            try
            {
                // ges_usuarios and ges_personas are joined three times under different aliases,
                // one per role: invoice registrar, purchase-order creator and payment registrar.
                // ifnull turns a missing payment attachment into a single space.
                string sql = @"SELECT ppoc.Id as OrdenCompra, ge.NombreComercial AS Empresa, gc.NombreComercial AS Cliente, 
                            tot.Codigo AS OrdenTrabajo, tot.Referencia as ReferenciaOrdenTrabajo, ppoc.ProPresupuestoId AS NumeroPresupuesto, 
                            ppv.VersionInterna AS VersionPresupuestoInterno, ppv.VersionExterna as VersionPresupuestoExterno,
                            DATE_FORMAT(ppoc.FechaHoraCreacion, '%d/%m/%Y') AS FechaRegistroOc, 
                            CONCAT(personaoc.PrimerNombre, ' ', personaoc.PrimerApellido) AS UsuarioGeneroOc, 
                            gp.NombreComercial AS Proveedor, gp.NombreLegal AS RazonSocialProveedor, gp.Nit AS NitProveedor, gp.Telefono AS TelefonoProveedor,
                            gftd.Nombre AS TipoDocumento, factura.NumeroDocumento AS NumeroFactura, 
                            DATE_FORMAT(factura.FechaDocumento, '%d/%m/%Y') AS FechaFactura, 
                            DATE_FORMAT(factura.FechaVencimientoDocumento, '%d/%m/%Y') AS FechaVencimiento, fe.Nombre as EstadoFactura, 
                            CONCAT(persona.PrimerNombre, ' ', persona.PrimerApellido) AS UsuarioRegistro, 
                            DATE_FORMAT(factura.FechaHora, '%d/%m/%Y') AS FechaRegistro, factura.AdjuntoComprimido AS AdjuntoComprimidoFactura, 
                            pagos.Id as NumeroPago, ppoc.Subtotal AS Subtotal, ppoc.TotalImpuestos AS Impuesto,
                            ppoc.Total AS ValorTotal, ppoc.TotalVolumen AS Volumen, estadopagos.Nombre AS EstadoPago, 
                            DATE_FORMAT(pagos.FechaPago, '%d/%m/%Y') AS FechaPago, 
                            CONCAT(personapago.PrimerNombre, ' ', personapago.PrimerApellido) AS UsuarioRegistroPago, 
                            ifnull(pagos.AdjuntoComprimido, ' ') AS AdjuntoComprimidoPago 
                            FROM pro_presupuestos_ordenes_compras ppoc 
                            INNER JOIN pro_presupuestos pp ON pp.Id = ppoc.ProPresupuestoId 
                            INNER JOIN ges_empresas ge ON ge.Id = pp.GesEmpresaId 
                            INNER JOIN ges_clientes gc ON gc.Id = pp.GesClienteId 
                            INNER JOIN tra_ordenes_trabajo tot ON tot.Id = pp.TraOrdenTrabajoId 
                            INNER JOIN pro_presupuestos_versiones ppv ON ppv.Id = ppoc.ProPresupuestoVersionId 
                            INNER JOIN ges_proveedores gp ON gp.Id = ppoc.GesProveedorId 
                            INNER JOIN gen_presupuestos_ordenes_compra_estados estorden ON estorden.id = ppoc.GenPresupuestoOrdenCompraEstadoId 
                            INNER JOIN pro_facturas factura ON factura.ProPresupuestoOrdenCompraId = ppoc.id 
                            INNER JOIN gen_facturas_tipos_documentos gftd ON gftd.id = factura.GenFacturaTipoDocumento 
                            INNER JOIN Gen_facturas_Estados fe ON fe.id = factura.GenFacturaEstadoId 
                            INNER JOIN ges_usuarios usuario ON usuario.id = factura.GesUsuarioId 
                            INNER JOIN ges_personas persona ON persona.id = usuario.GesPersonaId 
                            INNER JOIN ges_usuarios usuariooc ON usuariooc.id = ppoc.GesUsuarioId 
                            INNER JOIN ges_personas personaoc ON personaoc.id = usuariooc.GesPersonaId 
                            INNER JOIN pro_facturas_pagos_proveedores pagos ON pagos.ProFacturaProveedorId = factura.Id 
                            AND pagos.ProOrdenCompraId = ppoc.Id 
                            INNER JOIN ges_usuarios usuariopago ON usuariopago.id = pagos.UsuarioId 
                            INNER JOIN ges_personas personapago ON personapago.id = usuariopago.GesPersonaId 
                            INNER JOIN gen_facturas_pagos_proveedores_estados estadopagos ON estadopagos.Id = pagos.GenFacturasPagosProveedorEstadosId 
                            ";
                string where = "WHERE pagos.Id = @Id AND ppoc.Estado = 1 ";

                string sqlNum = $"{sql} {where} ";

                // ADB.Query<T> maps one row, and the filter on pagos.Id targets a single payment.
                T datos = ADB.Query<T>(sqlNum, new { Id = idPagoProveedor });

                transaction.Result = datos;
                transaction.State = TransactionState.Ok;
                transaction.Message = "Transacción finalizada correctamente.";

            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            return transaction;
        }

        /// <summary>
        /// Cancels a registered payment or reactivates a cancelled one, moving the invoice and
        /// purchase-order states with it on one ADB transaction. model must expose idPagoProveedor,
        /// idFactura, idOrdenCompra and Observacion. The branch is chosen from the current state
        /// names, compared as exact text.
        /// </summary>
        public Transaction CancelarPagoProveedor(dynamic model)
        {
            var transactionConn = ADB.GetTransaction();
            Transaction transaction = new Transaction();

            try
            {
                // The three state lookups are static and take no transactionConn; they read the
                // states before any write below.
                string consultarEstadoPago = ConsultarEstadoPago(model.idPagoProveedor);
                string consultarEstadoFactura = ConsultarEstadoFactura(model.idFactura);
                string consultarEstadoOrdenCompra = ConsultarEstadoOrdenCompra(model.idOrdenCompra);


                // Cancel path: a Registrado payment becomes Cancelado with the observation,
                // today's date and the cancelling user, and the invoice and order are set back to
                // Registrada and Facturada unless they already are. Example: payment Registrado,
                // invoice Pagada, order Pagada runs every update plus the history insert.
                if (consultarEstadoPago == "Registrado")
                {
                    int estadoPagoCancelado = (int)EstadoPagosProveedores.Cancelado;

                    string sql2 = @"UPDATE pro_facturas_pagos_proveedores SET GenFacturasPagosProveedorEstadosId = @EstadoPagoCancelado, 
                                   ObservacionCancelacion = @Observacion,  FechaCancelacion = CURDATE(), GesUsuarioCancelacionId = @Usuario
                                   WHERE Id = @IdPagoProveedor";

                    var values = new
                    {
                        EstadoPagoCancelado = estadoPagoCancelado, Observacion = model.Observacion, 
                        Usuario = _sesion.Id, IdPagoProveedor = model.idPagoProveedor
                    };

                    var datosP = ADB.Update(sql2, values, transactionConn);


                    // The invoice name compared here is the feminine Registrada, unlike the
                    // payment's Registrado; each must match the stored catalog name exactly.
                    if(consultarEstadoFactura != "Registrada")
                    {
                        // A history row is written only when the invoice state actually changes.
                        int facturaEstado = (int)FacturaProveedorBl.EstadoFactura.Registrada;

                        string sql3 = @"UPDATE pro_facturas SET GenFacturaEstadoId = @FacturaEstadoId WHERE Id = @FacturaId ";

                        var parametrosFactura = new { FacturaEstadoId = facturaEstado, FacturaId = model.idFactura };

                        var updateFactura = ADB.Update(sql3, parametrosFactura, transactionConn);

                        string sqlEventoHistorico = "" +
                            @"INSERT INTO pro_facturas_historicos
                            (
                            ProFacturaId, ProPresupuestoOrdenCompraId, 
                            GesUsuarioId, GenFacturaEstadoId, Observacion) 
                            VALUES (@ProFacturaId, @ProPresupuestoOrdenCompraId, 
                            @SesionId, @GenFacturaEstadoId, @Observacion )";

                        dynamic parametrosHistorico = new
                        {
                            ProFacturaId = model.idFactura,
                            ProPresupuestoOrdenCompraId = model.idOrdenCompra,
                            SesionId = _sesion.Id,
                            GenFacturaEstadoId = facturaEstado,
                            Observacion = "Cambio de estado"
                        };

                        var registrarHistorico = ADB.Insert(sqlEventoHistorico, parametrosHistorico, transactionConn);
                    }

                    if (consultarEstadoOrdenCompra != "Facturada")
                    {
                        int ordenCompraEstado = (int)PresupuestoOrdenCompraBl.EstadoPresupuestoOrdenCompra.Facturada;

                        string sql4 = @"UPDATE pro_presupuestos_ordenes_compras SET GenPresupuestoOrdenCompraEstadoId = @ordenEstadoId WHERE Id = @ordenCompraId ";

                        var parametrosOcta = new { ordenEstadoId = ordenCompraEstado, ordenCompraId = model.idOrdenCompra };

                        var updateOrdenCompra = ADB.Update(sql4, parametrosOcta, transactionConn);

                        // Commit happens only when the order update reports an affected row.
                        if (updateOrdenCompra > 0)
                        {
                            transaction = new Transaction();
                            transaction.Message = "Se ha actualizado el pago de la factura del proeveedor correctamente";
                            transaction.State = TransactionState.Ok;
                            transaction.Result = model.idFactura;
                            DAL.ADB.Commit(transactionConn);
                        }
                    }
                    else
                    {
                        // When the order is already Facturada, nothing more is written and the
                        // payment and invoice changes are committed.
                        transaction = new Transaction();
                        transaction.Message = "Se ha actualizado el pago de la factura del proeveedor correctamente";
                        transaction.State = TransactionState.Ok;
                        transaction.Result = model.idFactura;
                        DAL.ADB.Commit(transactionConn);
                    }

                    



                }
                else if (consultarEstadoFactura == "Registrada" && consultarEstadoOrdenCompra == "Facturada")
                {
                    // Reactivation path, reached when the payment is not Registrado but the
                    // invoice is Registrada and the order Facturada: the payment returns to
                    // Registrado, the invoice to Pagada with a history row, and the order to
                    // Pagada. Example: payment Cancelado, invoice Registrada, order Facturada.
                    int estadoPagoCancelado = (int)EstadoPagosProveedores.Registrado;

                    // Same statement as the cancel path, so the cancellation observation, date and
                    // user columns are overwritten with the new observation, today's date and the
                    // current user.
                    string sql2 = @"UPDATE pro_facturas_pagos_proveedores SET GenFacturasPagosProveedorEstadosId = @EstadoPagoCancelado, 
                                   ObservacionCancelacion = @Observacion,  FechaCancelacion = CURDATE(), GesUsuarioCancelacionId = @Usuario
                                   WHERE Id = @IdPagoProveedor";

                    var values = new
                    {
                        EstadoPagoCancelado = estadoPagoCancelado, Observacion = model.Observacion,
                        Usuario = _sesion.Id, IdPagoProveedor = model.idPagoProveedor
                    };

                    var datosP = ADB.Update(sql2, values, transactionConn);



                    int facturaEstado = (int)FacturaProveedorBl.EstadoFactura.Pagada;

                    string sql3 = @"UPDATE pro_facturas SET GenFacturaEstadoId = @FacturaEstadoId WHERE Id = @FacturaId ";

                    var parametrosFactura = new { FacturaEstadoId = facturaEstado, FacturaId = model.idFactura };

                    var updateFactura = ADB.Update(sql3, parametrosFactura, transactionConn);

                    string sqlEventoHistorico = "" +
                            @"INSERT INTO pro_facturas_historicos
                            (
                            ProFacturaId, ProPresupuestoOrdenCompraId, 
                            GesUsuarioId, GenFacturaEstadoId, Observacion) 
                            VALUES (@ProFacturaId, @ProPresupuestoOrdenCompraId, 
                            @SesionId, @GenFacturaEstadoId, @Observacion )";

                    dynamic parametrosHistorico = new
                    {
                        ProFacturaId = model.idFactura,
                        ProPresupuestoOrdenCompraId = model.idOrdenCompra,
                        SesionId = _sesion.Id,
                        GenFacturaEstadoId = facturaEstado,
                        Observacion = "Cambio de estado"
                    };

                    var registrarHistorico = ADB.Insert(sqlEventoHistorico, parametrosHistorico, transactionConn);

                    // The order moves to Pagada, matching what Crear sets when a payment is first
                    // registered.
                    int ordenCompraEstado = (int)PresupuestoOrdenCompraBl.EstadoPresupuestoOrdenCompra.Pagada;

                    string sql4 = @"UPDATE pro_presupuestos_ordenes_compras SET GenPresupuestoOrdenCompraEstadoId = @ordenEstadoId WHERE Id = @ordenCompraId ";

                    var parametrosOcta = new { ordenEstadoId = ordenCompraEstado, ordenCompraId = model.idOrdenCompra };

                    var updateOrdenCompra = ADB.Update(sql4, parametrosOcta, transactionConn);

                    if (updateOrdenCompra > 0)
                    {
                        transaction = new Transaction();
                        transaction.Message = "Se ha actualizado el pago de la factura del proeveedor correctamente";
                        transaction.State = TransactionState.Ok;
                        transaction.Result = model.idFactura;
                        DAL.ADB.Commit(transactionConn);
                    }


                }else
                {
                    // Any other combination, such as a cancelled payment whose invoice is already
                    // Pagada, returns NoValida with both state names in the message; the rollback
                    // runs before any write has been made.
                    transaction = new Transaction()
                    {
                        Message = $"No se puede activar el pago del proveedor porque el estado de la OC es:  {consultarEstadoOrdenCompra}  y el estado de la Factura del proveedor es:  {consultarEstadoFactura}",
                        State = TransactionState.NoValida,
                        Result = model.idFactura
                    };
                    DAL.ADB.Rollback(transactionConn);
                }

            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
                DAL.ADB.Rollback(transactionConn);
                throw;
            }
            return transaction;
        }

        /// <summary>
        /// Returns the name of a payment's state from its catalog table. On an exception the error
        /// text lands in a local Transaction that is not returned, and the method returns the empty
        /// string, which matches no name CancelarPagoProveedor tests for.
        /// </summary>
        public static string ConsultarEstadoPago(long idPagoProveedor)
        {
            string resultado = "";
            Transaction transaction = new Transaction();
            try
            {
                string sqlCount = @"SELECT gfppe.Nombre AS Estado ";
                string from = @" FROM pro_facturas_pagos_proveedores pagos INNER JOIN gen_facturas_pagos_proveedores_estados gfppe ON gfppe.Id = pagos.GenFacturasPagosProveedorEstadosId ";
                string where = "WHERE pagos.Id = @IdPagoProveedor ";

                string sqlCountNum = $"{sqlCount} {from} {where} ";

                resultado = ADB.Query<string>(sqlCountNum, new { IdPagoProveedor = idPagoProveedor });

                
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            return resultado;
        }

        /// <summary>
        /// Returns a purchase order's state name; the inner join to pro_facturas means an order
        /// without any invoice produces no row. Errors give the empty string, as in
        /// ConsultarEstadoPago.
        /// </summary>
        public static string ConsultarEstadoOrdenCompra(long ordenCompraId)
        {
            string resultado = "";
            Transaction transaction = new Transaction();
            try
            {
                string sqlCount = @"SELECT estadosordenes.Nombre AS Estado ";
                // An order with several invoices repeats the row, but every repeat carries the
                // same state name since the name depends only on the order.
                string from = @" FROM pro_presupuestos_ordenes_compras orden 
                                    INNER JOIN pro_facturas factura ON factura.ProPresupuestoOrdenCompraId = orden.Id 
                                    INNER JOIN gen_presupuestos_ordenes_compra_estados estadosordenes ON estadosordenes.Id = orden.GenPresupuestoOrdenCompraEstadoId ";
                string where = "WHERE orden.Id = @OrdenCompraId ";

                string sqlCountNum = $"{sqlCount} {from} {where} ";

                resultado = ADB.Query<string>(sqlCountNum, new { OrdenCompraId = ordenCompraId });

            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            return resultado;
        }

        /// <summary>
        /// Returns an invoice's state name; the joins to document type, user and person must all
        /// match for a row to come back. Errors give the empty string.
        /// </summary>
        public static string ConsultarEstadoFactura(long facturaId)
        {
            Transaction transaction = new Transaction();
            string resultado = "";
            try
            {
                string sqlCount = @"SELECT pfe.Nombre AS EstadoFactura ";
                string from = @"FROM pro_facturas pf 
                                    INNER JOIN gen_facturas_tipos_documentos gftd ON gftd.Id = pf.GenFacturaTipoDocumento 
                                    INNER JOIN ges_usuarios gu ON gu.Id = pf.GesUsuarioId 
                                    INNER JOIN ges_personas gpe ON gpe.Id = gu.GesPersonaId 
                                    INNER JOIN gen_facturas_estados pfe ON pfe.Id = pf.GenFacturaEstadoId ";
                string where = "WHERE pf.Id = @FacturaId ";

                string sqlCountNum = $"{sqlCount} {from} {where} ";

                resultado = ADB.Query<string>(sqlCountNum, new { FacturaId = facturaId });
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            return resultado;
        }

        /// <summary>
        /// Payment state ids stored in GenFacturasPagosProveedorEstadosId; Crear writes Registrado
        /// and CancelarPagoProveedor writes either value, while the state checks read catalog names
        /// as text, so ids and names in gen_facturas_pagos_proveedores_estados must stay in step.
        /// </summary>
        public enum EstadoPagosProveedores
        {
            Registrado = 1,
            Cancelado = 2
        }
    }
}
