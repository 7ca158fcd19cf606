/*
 * Stores and reads customer invoices and the lookups that go with them, using MySQL through the
 * ADB helper or through connections opened and closed by AccesoBaseDatos. Listar and
 * ConsultarDetalleFacturaCliente show an invoice only when the session user is linked to its
 * company and to its client-product pair. Crear inserts invoices, writes a history row for each
 * one, and recomputes the budget's pending and invoiced amounts and its state. Cancelar moves an
 * invoice between Registrada and Cancelada and creates a new budget version through
 * PresupuestoVersionBl. Both of these methods run all their writes in one transaction and commit
 * only at the end. The static helpers each open a short-lived connection and return a single
 * value; Cancelar relies on them to read versions and states.
 */
using DAL;
using PPE.Utils;
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using System.Linq;
using BL.General;
using static BL.Produccion.PresupuestoVersionBl;
using MySql.Data.Types;
using BL.Gestion;

namespace BL.Produccion
{
    public class FacturaClienteBl
    {
        //Sesion de usuario
        private dynamic _sesion;
        /// <summary>
        /// The session is optional, but Listar, ConsultarDetalleFacturaCliente, Crear and Cancelar
        /// read _sesion.Id to filter by user or to fill the audit columns. Built with a null
        /// session, those calls fail at runtime when they reach _sesion.Id. The static methods do
        /// not use the session.
        /// </summary>
        public FacturaClienteBl(dynamic sesion = null)
        {
            _sesion = sesion;
        }

        /// <summary>
        /// The numeric values are the ids written to GenFacturaClienteEstadoId. Crear writes
        /// Registrada, and Cancelar switches between Cancelada and Registrada.
        /// ListarOpcionesPorPresupuesto filters on ids 1 and 3, which are Registrada and
        /// PagadaParcial here.
        /// </summary>
        public enum EstadoFacturaCliente
        {
            Registrada = 1,
            Cancelada = 2,
            PagadaParcial = 3,
            PagadaTotal = 4
        }

        /// <summary>
        /// Método Listar
        /// </summary>
        /// <returns></returns>
        public Transaction Listar<T>(long? empresaId, long? clienteId, long? productoId, long? otId, string fechaInico, string fechaFin, RequestDT request)
        {
            // Builds one FROM/JOIN body and one WHERE clause and uses them twice: first under
            // COUNT(*), then, only when that count is positive, under the column list with order
            // and limit. Both queries get an identical parameter object, so RecordsTotal is the
            // count after the filters and the search, not the size of the table.
            Transaction st = new Transaction();
            try
            {
                string sqlTotalRows = "SELECT COUNT(*) ";
                // The two DISTINCT subqueries keep an invoice only when the session user
                // (@UsuarioId) is linked to its company and to its exact client and product.
                // Because of DISTINCT, repeated link rows for the same pair cannot duplicate an
                // invoice in the count or in the page.
                string sqlBody = " FROM pro_facturas_clientes factura " +
                                 "INNER JOIN pro_presupuestos presu ON presu.id = factura.ProPresupuestoId " +
                                 "INNER JOIN tra_ordenes_trabajo ordentrabajo ON ordentrabajo.id = factura.TraOrdenTrabajoId " +
                                 "INNER JOIN gen_facturas_clientes_estados estado ON estado.id = factura.GenFacturaClienteEstadoId " +
                                 "INNER JOIN ges_clientes_productos clienteproducto ON clienteproducto.id = factura.GesClienteProductoId " +
                                 "INNER JOIN ges_clientes cliente ON cliente.id = factura.GesClienteId " +
                                 "INNER JOIN ges_empresas empresa ON empresa.id = factura.GesEmpresaId " +
                                 "INNER JOIN ges_usuarios usuario ON usuario.id = factura.GesUsuarioId " +
                                 "INNER JOIN ges_personas persona ON persona.id = usuario.GesPersonaId " +
                                 "INNER JOIN (SELECT DISTINCT GesUsuarioId, GesEmpresaId FROM ges_usuarios_empresas) gue ON gue.GesUsuarioId = @UsuarioId AND gue.GesEmpresaId = empresa.Id " +
                                 "INNER JOIN (SELECT DISTINCT GesUsuarioId, GesClienteProductoId, GesClienteId FROM ges_usuarios_clientes) guc ON guc.GesUsuarioId = @UsuarioId AND guc.GesClienteId = cliente.Id " +
                                 " AND guc.GesClienteProductoId = clienteproducto.Id ";
                var sqlWhere = "";

                // The id filters form a cascade: each id is applied only when every id before it
                // (company, client, product) is set. Example: empresaId=5, clienteId=7,
                // productoId=null, otId=9 filters only on company 5 and client 7, and the work
                // order id is ignored. The filters compare the work order's columns, not the
                // invoice's own company and client columns.
                if (empresaId == null)
                {
                    sqlWhere = " ";
                }
                else if (clienteId == null)
                {
                    sqlWhere = "WHERE ordentrabajo.GesEmpresaId = @EmpresaId ";
                }
                else if (productoId == null)
                {
                    sqlWhere = "WHERE ordentrabajo.GesEmpresaId = @EmpresaId AND ordentrabajo.GesClienteId = @ClienteId ";
                }
                else if (otId == null)
                {
                    sqlWhere = "WHERE ordentrabajo.GesEmpresaId = @EmpresaId AND ordentrabajo.GesClienteId = @ClienteId AND ordentrabajo.GesClienteProductoId = @ProductoId ";
                }
                else
                {
                    sqlWhere = "WHERE ordentrabajo.GesEmpresaId = @EmpresaId AND ordentrabajo.GesClienteId = @ClienteId AND ordentrabajo.GesClienteProductoId = @ProductoId AND ordentrabajo.Id = @OtId ";
                }
                // STR_TO_DATE with '%d/%m/%Y' reads each parameter as two-digit day, two-digit
                // month and four-digit year separated by slashes. BETWEEN includes both end days
                // because DATE() removes the time from FechaHora.
                var fechas = "AND DATE(factura.FechaHora) BETWEEN STR_TO_DATE(@FechaInico, '%d/%m/%Y') AND STR_TO_DATE(@FechaFin, '%d/%m/%Y') ";


                // The single & evaluates both comparisons. The date filter is added only when both
                // strings differ from "". Both parameters are read as dd/mm/yyyy dates, and the
                // BETWEEN compares FechaHora's date with them.
                if (fechaInico != "" & fechaFin != "")
                {
                    sqlWhere += fechas;
                }
                // A null or empty search adds no clause. Otherwise the same @Search value, wrapped
                // in % on both sides, is matched with LIKE against every listed column. Example:
                // "12" matches invoice number 312, invoice id 120 or a work order code containing
                // 12.
                var search = request.search.value;
                if (!string.IsNullOrEmpty(search))
                    sqlWhere += " AND (empresa.NombreComercial LIKE @Search OR cliente.NombreComercial LIKE @Search OR clienteproducto.Nombre LIKE @Search OR ordentrabajo.Codigo LIKE @Search " +
                        " OR factura.Id LIKE @Search OR factura.NumeroFactura LIKE @Search OR factura.ProPresupuestoId LIKE @Search" +
                        " OR estado.Nombre LIKE @Search) ";

                string sql = sqlTotalRows + sqlBody + sqlWhere;
                // The query returns a single int. _sesion.Id is read here, so a missing session
                // raises an error that the catch below turns into st.Message.
                var totalRows = ADB.Query<int>(sql, new { UsuarioId = _sesion.Id, Search = "%" + search + "%", empresaId, clienteId, productoId, otId, fechaInico, fechaFin });
                var result = new List<T>();

                // With no matching rows the page query is skipped, and Result stays an empty
                // List<T>.
                if (totalRows > 0)
                {
                    string sqlRows = "SELECT empresa.NombreComercial AS Empresa, cliente.NombreComercial AS Cliente, clienteproducto.Nombre AS Producto, ordentrabajo.Codigo AS OrdenTrabajo, factura.Id as IdFactura, factura.NumeroFactura AS Factura, factura.ProPresupuestoId as NumeroPresupuesto, DATE_FORMAT(factura.FechaFactura, '%d/%m/%Y') AS FechaFactura, "
                        + " factura.ValorFacturaSinIva AS ValorFactura, factura.ValorIvaFactura AS ValorImpuestos, factura.ValorTotalFactura as Total, estado.Nombre AS EstadoFactura, DATE_FORMAT(factura.FechaHora, '%d/%m/%Y') AS FechaRegistro, CONCAT(persona.PrimerNombre, ' ', persona.PrimerApellido) AS UsuarioRegistro ";
                    // Order and limit arrive as ready-made SQL text on the request and are
                    // appended after the WHERE. ORDER BY must come before LIMIT, so the order of
                    // concatenation below matters.
                    string sqlLimit = request.SqlLimit;
                    string sqlOrder = request.SqlOrder;
                    sql = sqlRows + " " + sqlBody + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;
                    result = ADB.QueryList<T>(sql, new { UsuarioId = _sesion.Id, Search = "%" + search + "%", empresaId, clienteId, productoId, otId, fechaInico, fechaFin });
                }

                // st is replaced only after both queries succeed, so a caller sees Result and
                // RecordsTotal only on this path.
                st = new Transaction
                {
                    Result = result,
                    RecordsTotal = totalRows,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                // On failure only the message is filled in. Result and RecordsTotal keep whatever
                // the Transaction created at the top holds.
                st.Message = ex.Message;
            }

            return st;
        }

        /// <summary>
        /// Método ConsultarDetalleFacturaCliente
        /// </summary>
        /// <param name="facturaId"></param>
        /// <returns></returns>
        public Transaction ConsultarDetalleFacturaCliente<T>(long facturaId)
        {
            // Fetches one invoice by id with the same columns as Listar plus
            // ValorTotalPagoCliente. It joins ges_usuarios_empresas and ges_usuarios_clientes
            // directly rather than through DISTINCT subqueries. An invoice that the session user
            // is not linked to is removed by these joins, and ADB.Query<T> returns whatever it
            // yields for no row.
            var st = new Transaction();
            try
            {
                var sqlRows = "SELECT empresa.NombreComercial AS Empresa, cliente.NombreComercial AS Cliente, clienteproducto.Nombre AS Producto, " +
                    "ordentrabajo.Codigo AS OrdenTrabajo, factura.Id as IdFactura, factura.NumeroFactura AS Factura, factura.ProPresupuestoId as NumeroPresupuesto, " +
                    "DATE_FORMAT(factura.FechaFactura, '%d/%m/%Y') AS FechaFactura,  " +
                    "factura.ValorFacturaSinIva AS ValorFactura, factura.ValorIvaFactura AS ValorImpuestos, factura.ValorTotalFactura as Total, factura.ValorTotalPagoCliente, estado.Nombre AS EstadoFactura, DATE_FORMAT(factura.FechaHora, '%d/%m/%Y') AS FechaRegistro, " +
                    "CONCAT(persona.PrimerNombre, ' ', persona.PrimerApellido) AS UsuarioRegistro " +
                    " FROM pro_facturas_clientes factura " +
                    " INNER JOIN pro_presupuestos presu ON presu.id = factura.ProPresupuestoId " +
                    "INNER JOIN tra_ordenes_trabajo ordentrabajo ON ordentrabajo.id = factura.TraOrdenTrabajoId " +
                    "INNER JOIN gen_facturas_clientes_estados estado ON estado.id = factura.GenFacturaClienteEstadoId " +
                    "INNER JOIN ges_clientes_productos clienteproducto ON clienteproducto.id = factura.GesClienteProductoId " +
                    "INNER JOIN ges_clientes cliente ON cliente.id = factura.GesClienteId " +
                    "INNER JOIN ges_empresas empresa ON empresa.id = factura.GesEmpresaId " +
                    "INNER JOIN ges_usuarios usuario ON usuario.id = factura.GesUsuarioId " +
                    "INNER JOIN ges_personas persona ON persona.id = usuario.GesPersonaId " +
                    "INNER JOIN ges_usuarios_empresas gue ON gue.GesUsuarioId = @UsuarioId AND gue.GesEmpresaId = empresa.Id " +
                    "INNER JOIN ges_usuarios_clientes guc ON guc.GesUsuarioId = @UsuarioId AND guc.GesClienteId = cliente.Id " +
                    " AND guc.GesClienteProductoId = clienteproducto.Id ";
                // Estado = 1 limits the lookup to invoice rows whose Estado column is 1, the value
                // Crear writes on insert.
                var sqlWhere = "WHERE factura.Id = @Id AND factura.Estado = 1 ";
                var sql = sqlRows + " " + sqlWhere + " ";
                var result = ADB.Query<T>(sql, new { Id = facturaId, UsuarioId = _sesion.Id });
                st.Result = result;
                st.State = TransactionState.Ok;
                st.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                st.Message = ex.Message;
            }

            return st;
        }

        /// <summary>
        /// Método Crear
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public Transaction Crear(dynamic model)
        {
            // Every insert and update for all items in model.ListaDatosFactura goes through this
            // one transaction, which is committed once after the loop. If any item is refused, or
            // any exception occurs, the whole batch is rolled back, including items that were
            // already inserted earlier in the loop.
            var transaccion = ADB.GetTransaction();
            var result = new Transaction();
            try
            {
                //Recorrer la lista de datos de la factura que viene de dynamic CrearModel
                foreach (var factura in model.ListaDatosFactura)
                {
                    //Obtener el estado del presupuesto el cual es el campo PresupuestoId
                    var presupuestoId = PresupuestoBl.ConsultarEstadoPresupuestoId(Convert.ToInt64(factura.PresupuestoId));
                    //Obtener la clasificación del presupuesto; las clasificaciones 1 y 15 se toman como aprobadas por cliente
                    var clasificacionId = PresupuestoBl.ConsultarClasificacionId(Convert.ToInt64(factura.PresupuestoId));
                    if (clasificacionId == 1 || clasificacionId == 15)
                    {
                        presupuestoId = PresupuestoBl.EstadoPresupuesto.AprobadoPorCliente.GetHashCode();
                    }
                    //Solo se factura si el presupuesto está aprobado por cliente, en ordenación o parcialmente facturado
                    if (presupuestoId == PresupuestoBl.EstadoPresupuesto.AprobadoPorCliente.GetHashCode() || presupuestoId == PresupuestoBl.EstadoPresupuesto.EnOrdenacion.GetHashCode() || presupuestoId == PresupuestoBl.EstadoPresupuesto.ParcialmenteFacturado.GetHashCode())
                    {
                        // FechaFactura is parsed as day/month/year by STR_TO_DATE. GesUsuarioId
                        // and UsuarioId both take the session user, and Estado is fixed at 1 so
                        // that ConsultarDetalleFacturaCliente can find the row.
                        var query = "INSERT INTO pro_facturas_clientes (ProPresupuestoId, ProPresupuestoVersionId, TraOrdenTrabajoId, GesClienteProductoId, " +
                                    "GesClienteId, GesEmpresaId, NumeroFactura, FechaFactura, ValorFacturaSinIva, ValorIvaFactura, ValorTotalFactura, " +
                                    "GesUsuarioId, GenFacturaClienteEstadoId, Estado, UsuarioId) VALUES (@ProPresupuestoId, @ProPresupuestoVersionId, " +
                                    "@TraOrdenTrabajoId, @GesClienteProductoId, @GesClienteId, @GesEmpresaId, @NumeroFactura, STR_TO_DATE(@FechaFactura,'%d/%m/%Y'), " +
                                    "@ValorFacturaSinIva, @ValorIvaFactura, @ValorTotalFactura, @GesUsuarioId, @GenFacturaClienteEstadoId, @Estado, @UsuarioId )";

                        //Convierte el estado de la factura (registrada) a id para guardar el estado de la factura en id
                        int estadoFacturaCliente = (int)EstadoFacturaCliente.Registrada;
                        //Seleccionar el id de la version del presupuesto que se esta utilizando
                        long presupuestoPadreId = Convert.ToInt32(factura.PresupuestoId);
                        // The version current at invoicing time is recorded on both the invoice
                        // and its history row. Cancelar later points the invoice at a newer
                        // version.
                        var presupuestoVersionId = PresupuestoBl.ConsultarVersionPresupuestoId(presupuestoPadreId);

                        // Creación de la factura del cliente
                        var param = new
                        {
                            ProPresupuestoId = factura.PresupuestoId,
                            ProPresupuestoVersionId = presupuestoVersionId,
                            TraOrdenTrabajoId = factura.OrdenTrabajoId,
                            GesClienteProductoId = factura.ProductoId,
                            GesClienteId = factura.ClienteId,
                            GesEmpresaId = factura.EmpresaId,
                            NumeroFactura = factura.NumeroFactura,
                            FechaFactura = factura.FechaFactura,
                            ValorFacturaSinIva = factura.ValorFacturaSinIva,
                            ValorIvaFactura = factura.ValorIvaFactura,
                            ValorTotalFactura = factura.ValorFacturaSinIva + factura.ValorIvaFactura,
                            GesUsuarioId = _sesion.Id,
                            GenFacturaClienteEstadoId = estadoFacturaCliente,
                            Estado = 1,
                            UsuarioId = _sesion.Id
                        };
                        // The returned value is treated as the new invoice id and becomes
                        // ProFacturaClienteId in the history row.
                        var facturaClienteId = ADB.Insert(query, param, transaccion);
                        // The single & evaluates both comparisons. When the insert yields no
                        // positive id, this item gets no history row and no budget update, and the
                        // loop moves on to the next item.
                        if (facturaClienteId != null & facturaClienteId > 0)
                        {
                            //Insertar en la tabla de histórico
                            query = "INSERT INTO pro_facturas_clientes_historicos (ProFacturaClienteId, ProPresupuestoId, ProPresupuestoVersionId, GesUsuarioId, GenFacturaClienteEstadoId, Estado, UsuarioId ) " +
                                        "VALUES (@ProFacturaClienteId, @ProPresupuestoId, @ProPresupuestoVersionId, @GesUsuarioId, @GenFacturaClienteEstadoId, @Estado, @UsuarioId )";
                            // The history row copies the invoice id, the budget, the version, the
                            // user and the Registrada state, so the first entry in the history
                            // matches the invoice as it was created.
                            var paramHistorico = new
                            {
                                ProFacturaClienteId = facturaClienteId,
                                ProPresupuestoId = factura.PresupuestoId,
                                ProPresupuestoVersionId = presupuestoVersionId,
                                GesUsuarioId = _sesion.Id,
                                GenFacturaClienteEstadoId = estadoFacturaCliente,
                                Estado = 1,
                                UsuarioId = _sesion.Id
                            };
                            var historico = ADB.Insert(query, paramHistorico, transaccion);
                            // The budget is recalculated only after the history row has been
                            // written with a positive id.
                            if (historico != null & historico > 0)
                            {
                                //Se actualiza el valor del presupuesto y el estado
                                var totalFacturado = PresupuestoBl.ConsultarValorPresupuestoExterno(presupuestoPadreId);
                                var valorTotalComisionable = PresupuestoBl.CalcularTotalValoresComisionables(presupuestoPadreId, presupuestoVersionId, transaccion);

                                //Obtener el valor de la comisión del presupuesto
                                var valorComisionPresupuesto = PresupuestoBl.ConsultarValorComision(presupuestoPadreId, transaccion);

                                //Obtener el tipo de comisión del presupuesto
                                var tipoComisionPresupuesto = PresupuestoBl.ConsultarTipoComision(presupuestoPadreId, transaccion);

                                // The commission is chosen by the budget's commission type:
                                // Dividida has its own formula, Cero gives 0, and any other type
                                // takes a percentage of the commissionable total. If
                                // tipoComisionPresupuesto is null, reading .Value throws, and the
                                // catch rolls back and rethrows.
                                decimal valorComisionCalculada = new decimal();

                                //Calcular el valor de la comisión de acuerdo con el tipo de comisión
                                if (tipoComisionPresupuesto.Value == PresupuestoBl.TipoComision.Dividida.GetHashCode())
                                {
                                    float valorTasaComision = (valorComisionPresupuesto * 100) / 100;
                                    // When the rate is 0 the result is 0, which avoids a division
                                    // by zero.
                                    valorComisionCalculada = valorTasaComision == 0 ? 0 : valorTotalComisionable / Convert.ToDecimal(valorTasaComision) / 100;
                                }
                                else if (tipoComisionPresupuesto.Value == PresupuestoBl.TipoComision.Cero.GetHashCode())
                                {
                                    valorComisionCalculada = 0;
                                }
                                else
                                {
                                    // The commission value is treated as a percentage. Example: a
                                    // commissionable total of 20000 with a commission of 5 gives
                                    // 20000 × 0.05 = 1000.
                                    valorComisionCalculada = valorTotalComisionable * Convert.ToDecimal(valorComisionPresupuesto / 100);
                                }

                                //Consulta y asignación del valor total de las facturas
                                var valorTotalFacturado = PresupuestoBl.ConsultarValorTotalFacturas(presupuestoPadreId);

                                //Cálculo de los totales del presupuesto
                                var nuevoValorTotalFactura = Convert.ToDecimal(valorTotalFacturado) + factura.ValorFacturaSinIva + factura.ValorIvaFactura;

                                // Pending equals the external budget value plus the commission,
                                // minus everything invoiced. Example: 10000 + 1000 − 5190 = 5810.
                                var valorPendienteporFacturar = (Convert.ToDecimal(totalFacturado) + valorComisionCalculada) - nuevoValorTotalFactura;

                                // When the invoices exceed the budget value plus commission, the
                                // result is clamped to 0, so no negative pending amount is stored.
                                if (valorPendienteporFacturar < 0)
                                    valorPendienteporFacturar = 0;

                                // A positive pending amount gives ParcialmenteFacturado; exactly
                                // 0, including a clamped value, gives Facturado. With 5810 pending
                                // the budget becomes ParcialmenteFacturado.
                                var genEstadoPresupuestoId = 0;
                                if (valorPendienteporFacturar > 0)
                                {
                                    genEstadoPresupuestoId = PresupuestoBl.EstadoPresupuesto.ParcialmenteFacturado.GetHashCode();
                                }
                                else
                                {
                                    genEstadoPresupuestoId = PresupuestoBl.EstadoPresupuesto.Facturado.GetHashCode();
                                }

                                // Writes the pending amount, the new invoiced total and the state
                                // to the parent budget row inside the same transaction, so a later
                                // failure rolls these values back as well.
                                var query2 = "UPDATE pro_presupuestos SET PendientePorFacturar = @valorPendienteporFacturar, TotalFacturado = @nuevoValorTotalFactura, GenEstadoPresupuestoId = @genEstadoPresupuestoId WHERE Id = @ProPresupuestoId";
                                var param2 = new
                                {
                                    valorPendienteporFacturar = valorPendienteporFacturar,
                                    nuevoValorTotalFactura = nuevoValorTotalFactura,
                                    genEstadoPresupuestoId = genEstadoPresupuestoId,
                                    ProPresupuestoId = factura.PresupuestoId
                                };
                                var regPtoVendido = ADB.Update(query2, param2, transaccion);
                            }
                        }
                    }
                    //Si no es facturado o parcialmente facturado se hace un rollback y se envia el mensaje
                    else
                    {
                        // Reached when the budget state, after the classification override above,
                        // is none of the three allowed ones. The message lists them, and State is
                        // set to Error.
                        result = new Transaction
                        {
                            Message = "El presupuesto debe estar en alguno de los siguientes estados (Aprobado por cliente, En ordenación o Parcialmente facturado) ",
                            State = TransactionState.Error
                        };
                        // The rollback also discards any invoices inserted earlier in this loop.
                        // The method returns without committing.
                        ADB.Rollback(transaccion);
                        return result;
                    }
                }
                // Reached only after every item passed the state check; the commit follows this
                // line.
                result = new Transaction
                {
                    Message = "Se ha generado la factura de cliente correctamente",
                    State = TransactionState.Ok,
                };
                ADB.Commit(transaccion);
            }
            catch (Exception ex)
            {
                // The message is set and the transaction is rolled back, but the exception is
                // rethrown. The caller therefore gets the exception, not this result object.
                result.Message = ex.Message;
                ADB.Rollback(transaccion);
                throw;
            }
            return result;
        }

        /// <summary>
        /// Método VerHistorico
        /// </summary>
        /// <param name="id"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        public Transaction VerHistorico<T>(long id, RequestDT request)
        {
            // Lists, with paging, the invoices of the budget that owns the given version, in two
            // steps: a count, then the rows only when the count is positive. It uses its own
            // MySqlConnection rather than ADB, and the finally block closes that connection on
            // every path.
            var st = new Transaction();
            var connection = new MySqlConnection();
            try
            {
                // connection starts as an unopened MySqlConnection, so the finally block always
                // has an object to close, even when AbrirConexion throws.
                connection = DAL.AccesoBaseDatos.AbrirConexion();
                // id is a version of the budget; the invoices are those of the budget it belongs to.
                var presupuestoPadreId = PresupuestoBl.ConsultarPresupuestoIdPorVersionId(id);

                //El histórico está asociado a la factura de cliente
                string sqlTotalRows = "SELECT COUNT(*)";
                var sqlBody = "FROM pro_facturas_clientes pfc " +
                                "INNER JOIN gen_facturas_clientes_estados gfce ON gfce.Id = pfc.GenFacturaClienteEstadoId " +
                                "INNER JOIN ges_usuarios gu ON gu.Id = pfc.GesUsuarioId " +
                                "INNER JOIN ges_personas gpe ON gpe.Id = gu.GesPersonaId " +
                                "LEFT JOIN ges_usuarios gu2 ON gu2.Id = pfc.GesUsuarioRechazaId " +
                                "LEFT JOIN ges_personas gpe2 ON gpe2.Id = gu2.GesPersonaId ";

                // Filters on the parent budget id that ConsultarPresupuestoIdPorVersionId
                // resolves, not on the version id that was passed in.
                var sqlWhere = "WHERE pfc.ProPresupuestoId = @id ";

                //Filtro del buscador
                string search = request.search.value;
                // The search text is matched with LIKE against the invoice id, the registration
                // timestamp, the invoice number, the rejection date and the state's Sigla.
                if (!string.IsNullOrEmpty(search))
                    sqlWhere += " AND ( pfc.Id LIKE @Search OR pfc.FechaHora LIKE @Search OR pfc.NumeroFactura LIKE @Search" +
                        " OR pfc.FechaRechazo LIKE @Search OR gfce.Sigla LIKE @Search)";

                string sql = sqlTotalRows + " " + sqlBody + " " + sqlWhere + " ";
                var totalRows = 0L;
                var result = new List<T>();
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();

                    // The search value is wrapped in % on both sides, the same as in Listar. When
                    // the SQL has no search clause, the extra parameter is never referenced.
                    cmd.Parameters.AddWithValue("@search", "%" + search + "%");
                    cmd.Parameters.AddWithValue("@id", presupuestoPadreId);

                    // COUNT(*) comes back as an object. It is turned into a string and parsed into
                    // a long for RecordsTotal.
                    totalRows = long.Parse(cmd.ExecuteScalar().ToString());
                }

                if (totalRows > 0)
                {
                    // The LEFT JOINs on the rejecting user keep invoices that were never rejected;
                    // for them UsuarioRechazo and the rejection date and time are NULL. %r formats
                    // the time in 12-hour form with AM or PM.
                    var sqlRows = "SELECT pfc.Id AS Id, pfc.NumeroFactura AS NumeroFactura, pfc.ValorFacturaSinIva AS ValorFacturaSinIva, pfc.ValorIvaFactura AS ValorIvaFactura, " +
                    "pfc.ValorTotalFactura AS ValorTotalFactura, DATE_FORMAT(pfc.FechaHora, '%d/%m/%Y %r') AS FechaFactura, gpe.NombreCompleto AS UsuarioRegistro, " +
                    "DATE_FORMAT(pfc.FechaRechazo, '%d/%m/%Y') AS FechaRechazo, TIME_FORMAT(pfc.FechaRechazo, '%r') AS HoraFecha, " +
                    "gpe2.NombreCompleto AS UsuarioRechazo, gfce.Sigla AS EstadoSigla ";
                    // length and start are ints formatted straight into the SQL. Example: length
                    // 10 and start 20 give "LIMIT 10 OFFSET 20", which returns rows 21 to 30.
                    int limit = request.length;
                    int offset = request.start;
                    var sqlLimit = string.Format("LIMIT {0} OFFSET {1}", limit, offset);
                    // The order is fixed by invoice id, oldest first. Any order carried on the
                    // request is not used here.
                    var sqlOrder = "ORDER BY pfc.Id ASC";
                    sql = sqlRows + " " + sqlBody + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit + " ";

                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        cmd.Prepare();

                        cmd.Parameters.AddWithValue("@search", "%" + search + "%");
                        cmd.Parameters.AddWithValue("@id", presupuestoPadreId);

                        using (var dr = cmd.ExecuteReader())
                        {
                            // AutoMapperList maps the reader's columns onto T by the aliases
                            // chosen in sqlRows.
                            result = Utils.AutoMapperList<T>(dr);
                        }

                    }

                }
                st = new Transaction
                {
                    Result = result,
                    RecordsTotal = totalRows,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                st.Message = ex.Message;
            }
            finally
            {
                // Closes the connection whether the method succeeded or failed.
                AccesoBaseDatos.CerrarConexion(connection);
            }

            return st;
        }

        /// <summary>
        /// Método Cancelar
        /// </summary>
        /// <returns></returns>
        public Transaction Cancelar(long facturaId, long presupuestoId)
        {
            // Toggles an invoice between Registrada and Cancelada inside one transaction. Each
            // refusal rolls back and returns early. Only a path that passes every check reaches
            // the commit after the if/else chain, with Result set to facturaId.
            var transaccion = ADB.GetTransaction();
            var st = new Transaction();
            var cancelada = (int)EstadoFacturaCliente.Cancelada;
            var registrada = (int)EstadoFacturaCliente.Registrada;
            var mensaje = "";
            try
            {
                //Verificar el estado de la factura actual
                var facturaActual = ConsultarEstadoFacturaCliente(facturaId);

                //Si el estado de la factura es registrado, se permite cancelar
                if (facturaActual == "Registrada")
                {
                    //Buscar la ultima version del presupuesto para consultar su estado anterior
                    var ultimaVersion = ConsultarVersionActualPresupuesto(presupuestoId);
                    // The previous version is the highest version id of this budget below the
                    // current pointer. The lookups here swallow their own exceptions and return 0.
                    var versionAnteriorId = ConsultarVersionAnteriorPresupuesto(presupuestoId, ultimaVersion);
                    var estadoVersionAnterior = ConsultarEstadoVersionAnteriorPresupuesto(versionAnteriorId);

                    //Consultar si el estado de la versión anterior del presupuesto tiene alguno de los siguientes estados
                    //Para evitar hacer rollback se consulta el estado primero, si no cumple se hace rollback
                    if (estadoVersionAnterior == 0 | estadoVersionAnterior == PresupuestoBl.EstadoPresupuesto.EnOrdenacion.GetHashCode() | estadoVersionAnterior == PresupuestoBl.EstadoPresupuesto.AprobadoPorCliente.GetHashCode()
                    | estadoVersionAnterior == PresupuestoBl.EstadoPresupuesto.PendienteDeAprobacionCliente.GetHashCode())
                    {
                        //Revertir el cambios de la versión del presupuesto
                        //Consultar Id del presupuesto
                        var presupuestoVersionActual = PresupuestoBl.ConsultarVersionPresupuestoId(presupuestoId);
                        // Receives the id of the version that CrearInterna creates, within this
                        // transaction, from the current version. The cancelled invoice is then
                        // pointed at that new version.
                        long? presupuestoVersionAnteriorId = new long();
                        if (estadoVersionAnterior == PresupuestoBl.EstadoPresupuesto.EnOrdenacion.GetHashCode())
                        {

                            presupuestoVersionAnteriorId = PresupuestoVersionBl.CrearInterna(presupuestoId, presupuestoVersionActual, PresupuestoBl.EstadoPresupuesto.EnOrdenacion, _sesion, transaccion);
                        }
                        else
                        {
                            presupuestoVersionAnteriorId = PresupuestoVersionBl.CrearInterna(presupuestoId, presupuestoVersionActual, PresupuestoBl.EstadoPresupuesto.EnOrdenacion, _sesion, transaccion);
                        }

                        //Actualiza el estado de la factura a cancelada y la versión del presupuesto asociada
                        var query = "UPDATE pro_facturas_clientes SET GenFacturaClienteEstadoId = @FacturaClienteEstadoId, ProPresupuestoVersionId = @ProPresupuestoVersionId WHERE Id = @Id";
                        var param = new
                        {
                            FacturaClienteEstadoId = cancelada,
                            ProPresupuestoVersionId = presupuestoVersionAnteriorId,
                            Id = facturaId
                        };

                        var respuesta = ADB.Update(query, param, transaccion);

                        //Si la actualización de la factura es mayor a 0, registrar en el histórico la cancelación de la factura
                        if (respuesta > 0)
                        {
                            //Insertar el cambio en el histórico
                            query = "INSERT INTO pro_facturas_clientes_historicos (ProFacturaClienteId, ProPresupuestoId, ProPresupuestoVersionId, GesUsuarioId, GesUsuarioRechazaId, GenFacturaClienteEstadoId, UsuarioId) " +
                                                 "VALUES (@ProFacturaClienteId, @ProPresupuestoId,  @ProPresupuestoVersionId, @GesUsuarioId,@GesUsuarioRechazaId, @GenFacturaClienteEstadoId, @UsuarioId)";

                            // The session user is recorded both as the acting user and as the
                            // rejecting user for this cancellation.
                            var paramHistorico = new
                            {
                                ProFacturaClienteId = facturaId,
                                ProPresupuestoId = presupuestoId,
                                ProPresupuestoVersionId = presupuestoVersionAnteriorId,
                                GesUsuarioId = _sesion.Id,
                                GesUsuarioRechazaId = _sesion.Id,
                                GenFacturaClienteEstadoId = cancelada,
                                UsuarioId = _sesion.Id
                            };

                            var historico = ADB.Insert(query, paramHistorico, transaccion);
                            // A history insert that returns no positive id undoes the status
                            // change and the new version together.
                            if (historico <= 0)
                            {
                                st = new Transaction
                                {
                                    Message = "Ocurrió un error realizando el registro del histórico de la factura del cliente",
                                    State = TransactionState.Error
                                };
                                ADB.Rollback(transaccion);
                                return st;
                            }
                        }
                        else
                        {
                            st = new Transaction
                            {
                                Message = "Ocurrió un error realizando la actualización del estado de la factura",
                                State = TransactionState.Error
                            };
                            ADB.Rollback(transaccion);
                            return st;
                        }
                    }
                    else
                    {
                        // The message shows the previous version's numeric state id, not its name.
                        mensaje = string.Format("{0} {1}", "No se puede cancelar la factura del proveedor porque el estado de la versión anterior del presupuesto es: ", estadoVersionAnterior);
                        st = new Transaction
                        {
                            Message = mensaje,
                            State = TransactionState.Error
                        };
                        ADB.Rollback(transaccion);
                        return st;
                    }
                }
                //Si la factura está cancelada, se activa nuevamente
                else if (facturaActual == "Cancelada")
                {
                    //Solo se activa la factura si el presupuesto está "En ordenación" o "Aprobado por cliente", dejando el presupuesto como "Facturado"
                    var estadoPresupuesto = PresupuestoBl.ConsultarEstadoPresupuestoId(presupuestoId);
                    if (estadoPresupuesto == PresupuestoBl.EstadoPresupuesto.EnOrdenacion.GetHashCode() || estadoPresupuesto == PresupuestoBl.EstadoPresupuesto.AprobadoPorCliente.GetHashCode())
                    {
                        //Revertir el cambios de la versión del presupuesto
                        //Consultar Id del presupuesto
                        var presupuestoVersionActual = PresupuestoBl.ConsultarVersionPresupuestoId(presupuestoId);
                        // Here the new version is created in the Facturado state, and the
                        // reactivated invoice is pointed at it.
                        var presupuestoVersionAnteriorId = PresupuestoVersionBl.CrearInterna(presupuestoId, presupuestoVersionActual, PresupuestoBl.EstadoPresupuesto.Facturado, _sesion, transaccion);

                        var query = "UPDATE pro_facturas_clientes SET GenFacturaClienteEstadoId = @FacturaClienteEstadoId, ProPresupuestoVersionId = @ProPresupuestoVersionId WHERE Id = @Id";
                        var param = new
                        {
                            FacturaClienteEstadoId = registrada,
                            ProPresupuestoVersionId = presupuestoVersionAnteriorId,
                            Id = facturaId
                        };
                        var respuesta = ADB.Update(query, param, transaccion);

                        //Si la actualización de la factura es mayor a 0, registrar en el histórico la activación de la factura
                        if (respuesta > 0)
                        {
                            //Insertar el cambio en el histórico
                            query = "INSERT INTO pro_facturas_clientes_historicos(ProFacturaClienteId, ProPresupuestoId, ProPresupuestoVersionId, GesUsuarioId, GenFacturaClienteEstadoId, GesUsuarioRechazaId, UsuarioId)  " +
                                    "VALUES ( @ProFacturaClienteId, @ProPresupuestoId, @ProPresupuestoVersionId, @GesUsuarioId, @GenFacturaClienteEstadoId, @GesUsuarioRechazaId, @UsuarioId) ";


                            // This history row records the return to Registrada, and again stores
                            // the session user as the rejecting user.
                            var paramHistorico = new
                            {
                                ProFacturaClienteId = facturaId,
                                ProPresupuestoId = presupuestoId,
                                ProPresupuestoVersionId = presupuestoVersionAnteriorId,
                                GesUsuarioId = _sesion.Id,
                                GenFacturaClienteEstadoId = registrada,
                                GesUsuarioRechazaId = _sesion.Id,
                                UsuarioId = _sesion.Id
                            };

                            var historico = ADB.Insert(query, paramHistorico, transaccion);
                            if (historico <= 0)
                            {
                                st = new Transaction
                                {
                                    Message = "Ocurrió un error realizando el registro del histórico de la factura del cliente",
                                    State = TransactionState.Error
                                };
                                ADB.Rollback(transaccion);
                                return st;
                            }
                        }
                    }
                    else
                    {
                        // The message repeats the invoice's current state name, which in this
                        // branch is Cancelada.
                        mensaje = string.Format("{0} {1} {2} {3}", "No se puede activar debido a que la factura número: ", facturaId, "esta en estado: ", facturaActual);
                        st = new Transaction
                        {
                            Message = mensaje,
                            State = TransactionState.Error
                        };
                        ADB.Rollback(transaccion);
                        return st;
                    }
                }
                else
                {
                    // Any other state name, such as PagadaParcial or PagadaTotal, is refused here.
                    // Only Message is set, not State, and nothing written so far is kept.
                    st.Message = string.Format("{0} {1} {2} {3}", "No se puede cancelar debido a que la factura número: ", facturaId, "esta en estado: ", facturaActual);
                    ADB.Rollback(transaccion);
                    return st;
                }

                //Si no hubo ningún inconveniente, retornar mensaje y realizar el commit
                mensaje = string.Format("{0} {1}", "Se realizado la operación correctamente sobre la factura # ", facturaId);
                // Success carries the invoice id in Result, and the commit that follows makes the
                // version and history changes permanent together.
                st = new Transaction
                {
                    Message = mensaje,
                    State = TransactionState.Ok,
                    Result = facturaId
                };
                ADB.Commit(transaccion);
            }
            catch (Exception ex)
            {
                // Rolls back and rethrows, so the caller receives the exception rather than st.
                st.Message = ex.Message;
                ADB.Rollback(transaccion);
                throw;
            }
            return st;
        }

        /// <summary>
        /// Consultar Valor de la factura de cliente.
        /// </summary>
        /// <param name="facturaClienteId"></param>
        /// <returns>double</returns>
        /// <returns>returns>
        public static double ConsultarValorFactura(long facturaClienteId)
        {
            // Returns the invoice's base value without tax as a double, read with AutoMapperField
            // from its own connection. Exceptions propagate to the caller after the finally block
            // closes the connection.
            MySqlConnection connection = new MySqlConnection();
            try
            {
                connection = AccesoBaseDatos.AbrirConexion();

                double valorFacturaCliente = new double();

                string sql = "SELECT ValorFacturaSinIva FROM pro_facturas_clientes WHERE Id = @FacturaClienteId ";

                using (MySqlCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@FacturaClienteId", facturaClienteId);

                    using (MySqlDataReader dr = cmd.ExecuteReader())
                    {
                        valorFacturaCliente = Utils.AutoMapperField<double>(dr, "ValorFacturaSinIva");
                    }
                }
                return valorFacturaCliente;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(connection);
            }
        }

        /// <summary>
        /// Consultar las facturas por la opción presupuesto
        /// </summary>
        /// <returns></returns>
        public Transaction ListarOpcionesPorPresupuesto<T>(long clienteId)
        {
            // Builds a Value/Text list of invoice ids and numbers for one client, sorted by
            // invoice number, for use as selectable options.
            Transaction st = new Transaction();
            MySqlConnection connection = new MySqlConnection();
            try
            {
                connection = AccesoBaseDatos.AbrirConexion();

                // Excludes states whose Sigla is REC or PGT, and the WHERE keeps only state ids 1
                // and 3 and clients with Estado 1. The user-link joins use the invoice's
                // registering user (pfc.GesUsuarioId), not the session user, so results do not
                // depend on who is asking.
                string sql = "SELECT " +
                                 " pfc.Id AS Value, pfc.NumeroFactura AS Text " +
                                 " FROM pro_facturas_clientes pfc " +
                                 " INNER JOIN gen_facturas_clientes_estados gfce ON gfce.Id = pfc.GenFacturaClienteEstadoId AND gfce.Sigla != 'REC' AND gfce.Sigla != 'PGT' " +
                                 " INNER JOIN ges_clientes_productos clienteproducto ON clienteproducto.id = pfc.GesClienteProductoId " +
                                 "INNER JOIN ges_clientes cliente ON cliente.id = pfc.GesClienteId " +
                                 "INNER JOIN ges_empresas empresa ON empresa.id = pfc.GesEmpresaId " +
                                 "INNER JOIN ges_usuarios usuario ON usuario.id = pfc.GesUsuarioId " +
                                 "INNER JOIN ges_personas persona ON persona.id = usuario.GesPersonaId " +
                                 "INNER JOIN (SELECT DISTINCT GesUsuarioId, GesEmpresaId FROM ges_usuarios_empresas) gue ON gue.GesUsuarioId = usuario.Id AND gue.GesEmpresaId = empresa.Id " +
                                 "INNER JOIN (SELECT DISTINCT GesUsuarioId, GesClienteId, GesClienteProductoId FROM ges_usuarios_clientes) guc ON guc.GesUsuarioId = usuario.Id AND guc.GesClienteId = cliente.Id " +
                                 " AND guc.GesClienteProductoId = clienteproducto.Id " +
                                 " WHERE cliente.Id = @ClienteId AND pfc.GenFacturaClienteEstadoId IN (1,3) AND cliente.Estado = 1 " +
                                 " ORDER BY pfc.NumeroFactura ASC";


                List<T> result = new List<T>();

                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@ClienteId", clienteId);

                    using (var dr = cmd.ExecuteReader())
                    {
                        result = Utils.AutoMapperList<T>(dr);
                    }
                }

                st.Result = result;
                st.State = TransactionState.Ok;
            }
            catch (Exception e)
            {
                st.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(connection);
            }

            return st;
        }

        /// <summary>
        /// Consulta los valores total de la factura y el valor total pagado
        /// </summary>
        /// <param name="facturaClienteId"></param>
        /// <returns></returns>
        public Transaction ConsultarValoresTotales<T>(long facturaClienteId)
        {
            // Maps ValorTotalFactura and ValorTotalPagoCliente of one invoice into a single T, so
            // a caller can compare the billed total with the total paid so far.
            Transaction st = new Transaction();
            MySqlConnection connection = new MySqlConnection();
            try
            {
                connection = AccesoBaseDatos.AbrirConexion();

                string sql = "SELECT ValorTotalFactura, ValorTotalPagoCliente FROM pro_facturas_clientes WHERE Id = @FacturaClienteId ";
                var result = default(T);

                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@FacturaClienteId", facturaClienteId);

                    using (var dr = cmd.ExecuteReader())
                    {
                        result = Utils.AutoMapper<T>(dr);
                    }
                }

                st.Result = result;
                st.State = TransactionState.Ok;
            }
            catch (Exception e)
            {
                st.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(connection);
            }

            return st;
        }

        /// <summary>
        /// Lists the clients linked to a company through ges_empresas_clientes as Value/Text pairs
        /// ordered by name. It counts first and runs the list query only when the count is
        /// positive; on error only Message is set.
        /// </summary>
        public Transaction ConsultarClientes<T>(long id)
        {
            var st = new Transaction();
            try
            {
                string sql = "SELECT Count(*)";
                string sqlBody = " from ges_clientes cli INNER JOIN ges_empresas_clientes gemc ON cli.Id = gemc.GesClienteId  ";
                string sqlWhere = "WHERE gemc.GesEmpresaId = @EmpresaId";
                sql = sql + " " + sqlBody + " " + sqlWhere;


                int totalRows = ADB.Query<int>(sql, new { EmpresaId = id });
                var result = new List<T>();

                if (totalRows > 0)
                {
                    string sqlRows = "SELECT cli.Id AS Value, cli.NombreComercial AS Text";
                    var sqlOrder = "ORDER BY cli.NombreComercial";
                    sql = sqlRows + " " + sqlBody + " " + sqlWhere + " " + sqlOrder;
                    result = ADB.QueryList<T>(sql, new { EmpresaId = id });
                }

                st = new Transaction
                {
                    Result = result,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                st.Message = ex.Message;
            }

            return st;
        }

        /// <summary>
        /// Lists one client's products as Value/Text pairs ordered by name, using the same
        /// count-then-list steps as ConsultarClientes.
        /// </summary>
        public Transaction ConsultarProductos<T>(long id)
        {
            var st = new Transaction();
            try
            {
                string sql = "SELECT Count(*)";
                string sqlBody = " from ges_clientes cli " +
                                 " INNER JOIN ges_clientes_productos gcp ON cli.Id = gcp.GesClienteId  ";
                string sqlWhere = "WHERE gcp.GesClienteId = @ClienteId";
                sql = sql + " " + sqlBody + " " + sqlWhere;


                int totalRows = ADB.Query<int>(sql, new { ClienteId = id });
                var result = new List<T>();

                if (totalRows > 0)
                {
                    string sqlRows = "SELECT gcp.Id AS Value, gcp.Nombre AS Text";
                    var sqlOrder = "ORDER BY gcp.Nombre";
                    sql = sqlRows + " " + sqlBody + " " + sqlWhere + " " + sqlOrder;
                    result = ADB.QueryList<T>(sql, new { ClienteId = id });
                }

                st = new Transaction
                {
                    Result = result,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                st.Message = ex.Message;
            }

            return st;
        }

        /// <summary>
        /// Lists the work orders that match all three ids at once (company, client and product), as
        /// id and code pairs ordered by code. A single mismatch among the three gives an empty
        /// list.
        /// </summary>
        public Transaction ConsultarOt<T>(long empresaId, long clienteId, long productoId)
        {
            var st = new Transaction();
            try
            {
                string sql = "SELECT Count(*)";
                string sqlBody = " from tra_ordenes_trabajo ";
                string sqlWhere = "WHERE GesEmpresaId = @EmpresaId AND GesClienteId = @ClienteId AND GesClienteProductoId = @ProductoId ";
                sql = sql + " " + sqlBody + " " + sqlWhere;


                int totalRows = ADB.Query<int>(sql, new { ClienteId = clienteId, EmpresaId = empresaId, ProductoId = productoId });
                var result = new List<T>();

                if (totalRows > 0)
                {
                    string sqlRows = "SELECT Id AS Value, Codigo AS Text ";
                    var sqlOrder = "ORDER BY Codigo";
                    sql = sqlRows + " " + sqlBody + " " + sqlWhere + " " + sqlOrder;
                    result = ADB.QueryList<T>(sql, new { ClienteId = clienteId, EmpresaId = empresaId, ProductoId = productoId });
                }

                st = new Transaction
                {
                    Result = result,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                st.Message = ex.Message;
            }

            return st;
        }

        /// <summary>
        /// Consultar Valor total de la factura de cliente.
        /// </summary>
        /// <param name="facturaClienteId"></param>
        /// <returns>decimal</returns>
        /// <returns>returns>
        public static decimal ConsultarValorTotalFactura(long facturaClienteId)
        {
            // Same pattern as ConsultarValorFactura, but it reads ValorTotalFactura, which Crear
            // stores as base plus tax, and returns it as a decimal.
            MySqlConnection connection = new MySqlConnection();
            try
            {
                connection = AccesoBaseDatos.AbrirConexion();

                decimal valorFacturaCliente = new decimal();

                string sql = "SELECT ValorTotalFactura FROM pro_facturas_clientes WHERE Id = @FacturaClienteId ";

                using (MySqlCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@FacturaClienteId", facturaClienteId);

                    using (MySqlDataReader dr = cmd.ExecuteReader())
                    {
                        valorFacturaCliente = Utils.AutoMapperField<decimal>(dr, "ValorTotalFactura");
                    }
                }
                return valorFacturaCliente;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(connection);
            }
        }

        /// <summary>
        /// Consultar Valor total del pago total del cliente.
        /// </summary>
        /// <param name="facturaClienteId"></param>
        /// <returns>decimal</returns>
        /// <returns>returns>
        public static decimal ConsultarValorTotalPagoFactura(long facturaClienteId)
        {
            // Reads ValorTotalPagoCliente, the amount the client has paid against this invoice, as
            // a decimal, with the same open-read-close steps as the other single-value lookups.
            MySqlConnection connection = new MySqlConnection();
            try
            {
                connection = AccesoBaseDatos.AbrirConexion();

                decimal valorFacturaCliente = new decimal();

                string sql = "SELECT ValorTotalPagoCliente FROM pro_facturas_clientes WHERE Id = @FacturaClienteId ";

                using (MySqlCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@FacturaClienteId", facturaClienteId);

                    using (MySqlDataReader dr = cmd.ExecuteReader())
                    {
                        valorFacturaCliente = Utils.AutoMapperField<decimal>(dr, "ValorTotalPagoCliente");
                    }
                }
                return valorFacturaCliente;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(connection);
            }
        }

        /// <summary>
        /// Consultar estado de la factura del cliente.
        /// </summary>
        /// <param name="facturaClienteId"></param>
        /// <returns>returns>
        public static string ConsultarEstadoFacturaCliente(long facturaClienteId)
        {
            MySqlConnection connection = new MySqlConnection();
            try
            {
                connection = AccesoBaseDatos.AbrirConexion();
                string estadoFacturaCliente = "";

                // The Nombre column is aliased as Sigla, and AutoMapperField reads it by that
                // alias. Cancelar compares the returned text with state names.
                string sql = "SELECT gfce.Nombre AS Sigla " +
                            " FROM pro_facturas_clientes pfc " +
                            " INNER JOIN gen_facturas_clientes_estados gfce ON gfce.Id = pfc.GenFacturaClienteEstadoId " +
                            " WHERE pfc.Id = @FacturaClienteId ";

                using (MySqlCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@FacturaClienteId", facturaClienteId);

                    using (MySqlDataReader dr = cmd.ExecuteReader())
                    {
                        estadoFacturaCliente = Utils.AutoMapperField<string>(dr, "Sigla");
                    }
                }
                return estadoFacturaCliente;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(connection);
            }
        }

        /// <summary>
        /// Consultar la versión actual del presupuesto
        /// </summary>
        /// <param name="presupuestoId"></param>
        /// <returns>returns>
        public static long ConsultarVersionActualPresupuesto(long presupuestoId)
        {
            // Reads the version pointer stored on the budget row. A query failure is caught and 0
            // is returned; st is local and never returned, so the message is lost. Cancelar passes
            // the result to ConsultarVersionAnteriorPresupuesto.
            Transaction st = new Transaction();
            long versionPresupuesto = 0L;
            try
            {
                string sqlRows = "SELECT ppto.ProPresupuestoVersionId AS Version ";
                string sqlBody = "FROM pro_presupuestos ppto ";
                string sqlWhere = "WHERE ppto.Id = @PresupuestoId ";
                string sql = sqlRows + " " + sqlBody + " " + sqlWhere + " ";
                versionPresupuesto = ADB.Query<long>(sql, new { PresupuestoId = presupuestoId });
            }
            catch (Exception e)
            {
                st.Message = e.Message;
            }

            return versionPresupuesto;
        }

        /// <summary>
        /// Consulta la versión anterior del presupuesto
        /// </summary>
        /// <param name="presupuestoId"></param>
        /// <param name="versionActual"></param>
        /// <returns></returns>
        public static long ConsultarVersionAnteriorPresupuesto(long presupuestoId, long versionActual)
        {
            Transaction st = new Transaction();
            long versionPresupuesto = 0L;
            try
            {
                string sqlRows = "SELECT ppto.Id AS Version ";
                string sqlBody = "FROM pro_presupuestos_versiones ppto ";
                // Takes the highest version id below the current one. Example: versions 12, 15 and
                // 20 with current 20 give 15. With no lower version, the result depends on what
                // ADB.Query returns for no row. An exception gives 0.
                string sqlWhere = "WHERE ppto.ProPresupuestoId = @PresupuestoId AND ppto.Id < @VersionActual ORDER BY ppto.Id DESC LIMIT  1";
                string sql = sqlRows + " " + sqlBody + " " + sqlWhere + " ";
                versionPresupuesto = ADB.Query<long>(sql, new { PresupuestoId = presupuestoId, VersionActual = versionActual });
            }
            catch (Exception e)
            {
                st.Message = e.Message;
            }

            return versionPresupuesto;
        }

        /// <summary>
        /// Consultar el estado de la versión anterior del presupuesto
        /// </summary>
        /// <param name="versionAnteriorId"></param>
        /// <returns></returns>
        public static long ConsultarEstadoVersionAnteriorPresupuesto(long versionAnteriorId)
        {
            Transaction st = new Transaction();
            long estadoVersionPresupuesto = 0L;
            try
            {
                // Returns the state id of the given version by joining it to
                // gen_estados_presupuestos. Exceptions are swallowed and 0 is returned, which
                // Cancelar accepts as an allowed value.
                string sqlRows = "SELECT gep.Id AS EstadoVersion ";
                string sqlBody = "FROM pro_presupuestos_versiones ppto " +
                                "INNER JOIN  gen_estados_presupuestos gep ON ppto.GenEstadoPresupuestoId = gep.Id ";
                string sqlWhere = "WHERE ppto.Id = @VersionAnteriorId ";
                string sql = sqlRows + " " + sqlBody + " " + sqlWhere + " ";
                estadoVersionPresupuesto = ADB.Query<long>(sql, new { VersionAnteriorId = versionAnteriorId });
            }
            catch (Exception e)
            {
                st.Message = e.Message;
            }

            return estadoVersionPresupuesto;
        }

        /// <summary>
        /// Consultar Id el estado de la factura del cliente.
        /// </summary>
        /// <param name="facturaClienteId"></param>
        /// <returns>returns>
        public static long ConsultarIdEstadoFacturaCliente(long facturaClienteId)
        {
            // Returns the numeric state id of an invoice, which lines up with
            // EstadoFacturaCliente. ConsultarEstadoFacturaCliente returns the name instead.
            MySqlConnection connection = new MySqlConnection();
            try
            {
                connection = AccesoBaseDatos.AbrirConexion();

                long estadoFacturaCliente = new long();

                string sql = "SELECT gfce.Id AS Estado " +
                            " FROM pro_facturas_clientes pfc " +
                            " INNER JOIN gen_facturas_clientes_estados gfce ON gfce.Id = pfc.GenFacturaClienteEstadoId " +
                            " WHERE pfc.Id = @FacturaClienteId ";

                using (MySqlCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@FacturaClienteId", facturaClienteId);

                    using (MySqlDataReader dr = cmd.ExecuteReader())
                    {
                        estadoFacturaCliente = Utils.AutoMapperField<long>(dr, "Estado");
                    }
                }
                return estadoFacturaCliente;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(connection);
            }
        }

        /// <summary>
        /// Consultar Impuestos rentables
        /// </summary>
        /// <returns></returns>
        public Transaction ConsultarImpuestosRentables<T>()
        {
            // Lists active taxes whose type name is exactly 'Rentable' as Value/Text pairs. st is
            // replaced only after the reader is mapped, and the connection is closed in finally.
            Transaction st = new Transaction();
            MySqlConnection connection = new MySqlConnection();
            try
            {
                connection = AccesoBaseDatos.AbrirConexion();
                var sql = "SELECT pi.Id as Value, pi.Nombre as Text FROM par_impuestos pi INNER JOIN gen_tipos_impuestos gti ON  gti.Id = pi.GenTipoImpuestoId WHERE pi.Estado = 1 AND gti.Nombre = 'Rentable' ";

                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();

                    using (var dr = cmd.ExecuteReader())
                    {
                        var result = Utils.AutoMapperList<T>(dr);
                        st = new Transaction
                        {
                            Result = result,
                            State = TransactionState.Ok
                        };
                    }

                }
            }
            catch (Exception ex)
            {
                st.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(connection);
            }

            return st;
        }

        /// <summary>
        /// Consultar Impuestos de retención 
        /// </summary>
        /// <returns></returns>
        public Transaction ConsultarImpuestosRetencion<T>()
        {
            // Same query as ConsultarImpuestosRentables, filtered on the type name 'Retencion'.
            Transaction st = new Transaction();
            MySqlConnection connection = new MySqlConnection();
            try
            {
                connection = AccesoBaseDatos.AbrirConexion();
                var sql = "SELECT pi.Id as Value, pi.Nombre as Text FROM par_impuestos pi INNER JOIN gen_tipos_impuestos gti ON  gti.Id = pi.GenTipoImpuestoId WHERE pi.Estado = 1 AND gti.Nombre = 'Retencion' ";

                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();

                    using (var dr = cmd.ExecuteReader())
                    {
                        var result = Utils.AutoMapperList<T>(dr);
                        st = new Transaction
                        {
                            Result = result,
                            State = TransactionState.Ok
                        };
                    }

                }
            }
            catch (Exception ex)
            {
                st.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(connection);
            }

            return st;
        }

        /// <summary>
        /// Consulta el detalle de un impuesto 
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public Transaction ConsultarDetalleImpuesto<T>(long id)
        {
            // Maps one tax row into T. PaisId and TipoImpuestoId are aliases for the foreign-key
            // columns, and LIMIT 1 guards against more than one row.
            Transaction st = new Transaction();
            MySqlConnection connection = new MySqlConnection();
            try
            {
                connection = AccesoBaseDatos.AbrirConexion();
                string sql = "SELECT Id, Nombre, ParPaisId AS PaisId, Estado, GenTipoImpuestoId AS TipoImpuestoId, Porcentaje FROM par_impuestos WHERE Id = @Id LIMIT 1";

                using (MySqlCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@Id", id);

                    using (MySqlDataReader dr = cmd.ExecuteReader())
                    {
                        var result = Utils.AutoMapper<T>(dr);
                        st = new Transaction
                        {
                            Result = result,
                            State = TransactionState.Ok
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                st.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(connection);
            }

            return st;
        }

        /// <summary>
        /// Returns each distinct year of FechaFactura, newest first, with the same year in both
        /// Value and Text, for a year selector.
        /// </summary>
        public Transaction ConsultarListaAnios<T>()
        {
            Transaction st = new Transaction();

            try
            {
                string sql = "SELECT DISTINCT YEAR(FechaFactura) AS Value,YEAR(FechaFactura) AS Text FROM pro_facturas_clientes ORDER BY Value DESC";
                var result = ADB.QueryList<T>(sql, null);
                st.Result = result;
                st.State = TransactionState.Ok;
            }
            catch (Exception e)
            {
                st.Message = e.Message;
            }

            return st;
        }

        /// <summary>
        /// Consultar Id el presupuesto de la factura del cliente, valida el cliente.
        /// </summary>
        /// <param name="facturaClienteId"></param>
        /// <returns>returns>
        public static long ConsultarIdPresupuesto(long facturaClienteId, long clienteId)
        {
            // The local named estadoFacturaCliente holds the invoice's budget id here. The invoice
            // id and the client id must both match, so an invoice of another client yields
            // whatever AutoMapperField returns for no row.
            MySqlConnection connection = new MySqlConnection();
            try
            {
                connection = AccesoBaseDatos.AbrirConexion();

                long estadoFacturaCliente = new long();

                string sql = "SELECT pfc.ProPresupuestoId AS ProPresupuestoId " +
                            " FROM pro_facturas_clientes pfc " +
                            " WHERE pfc.Id = @FacturaClienteId AND pfc.GesClienteId = @ClienteId ";

                using (MySqlCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@FacturaClienteId", facturaClienteId);
                    cmd.Parameters.AddWithValue("@ClienteId", clienteId);

                    using (MySqlDataReader dr = cmd.ExecuteReader())
                    {
                        estadoFacturaCliente = Utils.AutoMapperField<long>(dr, "ProPresupuestoId");
                    }
                }
                return estadoFacturaCliente;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(connection);
            }
        }

    }
}
