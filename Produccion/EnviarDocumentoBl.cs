/*
 * Finds supplier documents in pro_facturas, sends them to chosen users and lists the documents
 * that were sent, all through MySQL queries on connections from AccesoBaseDatos. ListarDocumento
 * pages through documents in state REG for a grid-style request. EnviarDocumento takes either
 * those picked by the caller or every document not in state CAN or ENR. For each one it records a
 * send row per recipient, moves the document to ENR, writes a history row and gathers recipient
 * email addresses, then commits. ListarHistoricoDocumento pages through the sent documents with
 * their latest state. ConsultarNumeroCorte gives the next cut number, which EnviarDocumento stamps
 * on every send row it writes.
 */
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;
using System;
using System.Collections.Generic;
using BL.General;

namespace BL.Produccion
{
    /// <summary>
    /// The constructor's session is kept for EnviarDocumento, which reads its Id as the sending
    /// user; the two listing methods and ConsultarNumeroCorte do not use it.
    /// </summary>
    public class EnviarDocumentoBl
    {
        /// <summary>
        /// Held as dynamic, so Id is resolved at run time. A null or Id-less session only fails
        /// when EnviarDocumento reaches its first insert, and the catch there turns that into
        /// Message.
        /// </summary>
        private dynamic _sesion;
        public EnviarDocumentoBl(object sesion = null)
        {
            _sesion = sesion; 
        }

        /// <summary>
        /// Obtiene la lista de un documento
        /// </summary>
        /// <param name="tipo"></param>
        /// <param name="parametro"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        public Transaction ListarDocumento<T>(long tipo, string parametro, RequestDT request)
        {
            // Created before the try so the catch can set Message on it; State keeps its default
            // unless the whole query path succeeds.
            var trx = new Transaction();
            // Starts as an unopened connection so the finally block has an object to close even
            // when AbrirConexion throws.
            var conexion = new MySqlConnection();
            try
            {
                conexion = AccesoBaseDatos.AbrirConexion();

                // The count query and the data query reuse the same FROM and WHERE text, so
                // RecordsTotal counts exactly the rows being paged.
                var SelectCount = "SELECT COUNT(*)";
                // All joins are inner, so a document missing its budget, work order, company,
                // client, supplier or state row drops out of both the count and the page.
                var sqlSelect = "FROM pro_facturas pf "
                    + "INNER JOIN gen_facturas_tipos_documentos gftd ON gftd.Id = pf.GenFacturaTipoDocumento "
                    + "INNER JOIN pro_presupuestos_ordenes_compras ppoc ON ppoc.Id = pf.ProPresupuestoOrdenCompraId "
                    + "INNER JOIN pro_presupuestos pp ON pp.Id = ppoc.ProPresupuestoId "
                    + "INNER JOIN tra_ordenes_trabajo tot ON tot.Id = pp.TraOrdenTrabajoId "
                    + "INNER JOIN ges_empresas ge ON ge.Id = pp.GesEmpresaId "
                    + "INNER JOIN ges_clientes gc ON gc.Id = pp.GesClienteId "
                    + "INNER JOIN ges_proveedores gp ON gp.Id = ppoc.GesProveedorId "
                    + "INNER JOIN gen_facturas_estados pfe ON pfe.Id = pf.GenFacturaEstadoId ";
                // Only documents whose state Sigla is REG are listed, and every filter below is
                // appended with AND.
                var sqlWhere = "WHERE pfe.Sigla = 'REG' ";

                //Tipo Búsqueda
                if (tipo != 7 && parametro != "0")
                {
                    // Cases 1 to 5 compare one column with @Parametro, which is bound to the raw
                    // parametro string. For example, tipo 3 with parametro "OT-15" keeps rows
                    // whose work order Codigo equals "OT-15".
                    switch (tipo)
                    {
                        case 1:
                            //OrdenCompra
                            sqlWhere += " AND pf.ProPresupuestoOrdenCompraId = @Parametro ";
                            break;
                        case 2:
                            //N. Presupuesto
                            sqlWhere += " AND pp.Id = @Parametro ";
                            break;
                        case 3:
                            //Ord. Trabajo
                            sqlWhere += " AND tot.Codigo = @Parametro ";
                            break;
                        case 4:
                            //Nit Proveedor
                            sqlWhere += " AND  gp.Nit = @Parametro ";
                            break;
                        case 5:
                            //Razon Social
                            sqlWhere += " AND gp.NombreLegal = @Parametro ";
                            break;
                        case 6:
                            //Tipo Documento
                            switch (parametro)
                            {
                                case "1":
                                    sqlWhere += " AND gftd.Sigla = 'FAC' ";
                                    break;
                                case "2":
                                    sqlWhere += " AND gftd.Sigla = 'CBR' ";
                                    break;
                                case "3":
                                    sqlWhere += " AND gftd.Sigla = 'POL' ";
                                    break;
                                case "4":
                                    sqlWhere += " AND  gftd.Sigla = 'LEG' ";
                                    break;
                                case "5":
                                    sqlWhere += " AND gftd.Sigla = 'RBL' ";
                                    break;
                                case "6":
                                    sqlWhere += " AND gftd.Sigla = 'ANT' ";
                                    break;
                            }
                            break;
                    }
                }

                //Request
                var search = request.search.value;
                // A null search adds no LIKE clause. @search is still bound below (as "%%", since
                // a null string concatenates as empty) but the SQL does not reference it.
                if (search != null)
                {
                    sqlWhere += " AND ( gp.NombreComercial LIKE @search )";
                }

                var sqlFrom = SelectCount + " " + sqlSelect + " " + sqlWhere + " ";

                var lista = new List<T>();

                using (var comando = conexion.CreateCommand())
                {
                    comando.CommandText = sqlFrom;
                    comando.Prepare();
                    // Both parameters are bound on every run, whether or not the built SQL
                    // mentions them.
                    comando.Parameters.AddWithValue("@search", "%" + search + "%");
                    comando.Parameters.AddWithValue("@Parametro", parametro);
                    // ExecuteScalar returns the COUNT(*) value, which is turned into a string and
                    // parsed into RecordsTotal.
                    trx.RecordsTotal = long.Parse(comando.ExecuteScalar().ToString());
                }

                // With zero matches the data query is skipped and Result is the empty list created
                // above.
                if (trx.RecordsTotal > 0)
                {

                    // The aliases name the columns that Utils.AutoMapperList<T> receives. pf.Id
                    // appears twice, as DocumentoId and Radicado. Fecha is formatted
                    // day/month/year, and Hora is a 12-hour time with AM or PM.
                    var sqlSelectData = "SELECT pf.Id AS DocumentoId, gftd.Nombre AS Tipo, pf.NumeroDocumento AS  Numero, " +
                        "DATE_FORMAT(pf.FechaHora, '%d/%m/%Y') AS Fecha, TIME_FORMAT(pf.FechaHora, '%h:%i:%s %p') AS Hora, pf.Id AS Radicado, " +
                        "pf.ProPresupuestoOrdenCompraId AS OrdenCompraId, tot.Codigo AS OrdenTrabajo, ge.NombreComercial AS Empresa, gc.NombreComercial AS Cliente";

                    var length = request.length;
                    var start = request.start;
                    // Builds the page window from the request. For example, length 10 and start 20
                    // give LIMIT 10 OFFSET 20, which returns rows 21 to 30 of the ordering below.
                    var sqlLimit = string.Format("LIMIT {0} OFFSET {1}", length, start);
                    // Ordering by pf.Id keeps consecutive pages from overlapping or skipping rows
                    // while the data is unchanged.
                    var sqlOrder = "ORDER BY pf.Id ASC";

                    var sqlFromData = sqlSelectData + " " + sqlSelect + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit + " ";
                    using (var comando = conexion.CreateCommand())
                    {
                        comando.CommandText = sqlFromData;
                        comando.Prepare();
                        comando.Parameters.AddWithValue("@search", "%" + search + "%");
                        comando.Parameters.AddWithValue("@Parametro", parametro);
                        using (var data = comando.ExecuteReader())
                        {
                            lista = Utils.AutoMapperList<T>(data);
                        }
                    }
                }

                // Replaces trx with the success result, carrying over RecordsTotal from the count
                // query.
                trx = new Transaction
                {
                    Result = lista,
                    RecordsTotal = trx.RecordsTotal,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                // On failure the caller gets the exception text. State is not set to Ok, and
                // RecordsTotal may already hold the count if only the data query failed.
                trx.Message = ex.Message;
            }
            finally
            {
                // Runs on success and failure alike, so the connection from AbrirConexion is
                // handed back on both paths.
                AccesoBaseDatos.CerrarConexion(conexion);
            }

            return trx;
        }

        /// <summary>
        /// Enviar documentos
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public Transaction EnviarDocumento<T>(dynamic model)
        {
            // trx is replaced only at commit, so the Memory state and message set inside the loop
            // reach the caller only when no commit happens.
            var trx = new Transaction();
            var conexion = new MySqlConnection();

            // These counters live across the whole loop. Each one keeps the result of the most
            // recent statement of its kind, and the commit check reads FilasAfectadas2.
            long FilasAfectadas = 0;
            long FilasAfectadas2 = 0;
            long FilasAfectadas3 = 0;
            long NumeroCorte = 0;

            try
            {
                conexion = AccesoBaseDatos.AbrirConexion();
                // Inserts and the update join this transaction through comando.Transaction, so
                // none of their rows are committed unless the commit below runs.
                var miTransaccion = conexion.BeginTransaction();
                int CountCancel = 0;
                var correos = new List<string>();

                var list = new List<T>();
                var lista = new List<T>();
                // Read once before the loop, so every send row written by this call shares one cut
                // number. ConsultarNumeroCorte uses its own connection, outside miTransaccion.
                NumeroCorte = ConsultarNumeroCorte();

                // When CheckTodo is true, the documents are loaded from the database. These are
                // any documents not in state CAN or ENR, which is a wider set than
                // ListarDocumento's REG filter.
                if (model.CheckTodo == true)
                {
                    ///TRAER LOS REGISTROS SIN CANCELAR
                    var selectCount2 = "SELECT COUNT(*)";
                    var sqlFrom2 = "FROM pro_facturas pf "
                    + "INNER JOIN gen_facturas_tipos_documentos gftd ON gftd.Id = pf.GenFacturaTipoDocumento "
                    + "INNER JOIN pro_presupuestos_ordenes_compras ppoc ON ppoc.Id = pf.ProPresupuestoOrdenCompraId "
                    + "INNER JOIN pro_presupuestos pp ON pp.Id = ppoc.ProPresupuestoId "
                    + "INNER JOIN tra_ordenes_trabajo tot ON tot.Id = pp.TraOrdenTrabajoId "
                    + "INNER JOIN ges_empresas ge ON ge.Id = pp.GesEmpresaId "
                    + "INNER JOIN ges_clientes gc ON gc.Id = pp.GesClienteId "
                    + "INNER JOIN ges_proveedores gp ON gp.Id = ppoc.GesProveedorId "
                    + "INNER JOIN gen_facturas_estados pfe ON pfe.Id = pf.GenFacturaEstadoId ";
                    var sqlWhere2 = "WHERE pfe.Sigla != 'CAN' AND pfe.Sigla != 'ENR' ";

                    var sqlFrom3 = selectCount2 + " " + sqlFrom2 + " " + sqlWhere2 + " ";

                    long CountPendientes = 0;

                    using (var comando = conexion.CreateCommand())
                    {
                        comando.CommandText = sqlFrom3;
                        comando.Prepare();
                        // Counting first lets the load query be skipped when nothing is pending,
                        // which leaves list empty.
                        CountPendientes = long.Parse(comando.ExecuteScalar().ToString());
                    }

                    if (CountPendientes > 0)
                    {

                        // Only the two fields the send loop reads are selected, and their aliases
                        // match the dy.FacturaId and dy.OrdenCompraId lookups below.
                        var sqlSelect3 = "SELECT pf.Id AS FacturaId, pf.ProPresupuestoOrdenCompraId AS OrdenCompraId";

                        var sqlFrom4 = sqlSelect3 + " " + sqlFrom2 + " " + sqlWhere2;
                        using (var comando = conexion.CreateCommand())
                        {
                            comando.CommandText = sqlFrom4;
                            comando.Prepare();

                            using (var data = comando.ExecuteReader())
                            {
                                list = Utils.AutoMapperList<T>(data);
                            }
                        }
                    }
                }

                // When CheckTodo is false, the caller's ListaDocumento is sent; its items must
                // expose FacturaId and OrdenCompraId. If CheckTodo is null, neither branch loads
                // data and the else takes the empty list. CountCancel is returned as RecordsTotal
                // on commit.
                if (model.CheckTodo == false)
                {
                    CountCancel = model.ListaDocumento.Count;
                    lista = model.ListaDocumento;
                }
                else
                {
                    lista = list;
                    CountCancel = list.Count;
                }

                //Enviar Documentos
                foreach (var item in lista)
                {
                    // The item is treated as dynamic so the property reads work both for T rows
                    // and for the caller's own list items.
                    dynamic dy = item;

                    var FacturaId = dy.FacturaId;
                    var OrdenCompraId = dy.OrdenCompraId;

                    //Estado
                    var state = FacturaProveedorBl.ConsultarEstado(FacturaId);

                    //No traer los que estan cancelados
                    if (state != "CAN")
                    {
                        //Listar Usuarios del documento
                        foreach (var dataUsuario in model.ListaUsuario)
                        {
                            /// Enviar documentos a usuario.

                            var sqlEnviarDocumento = "INSERT INTO pro_facturas_enviadas (ProFacturaId, ProPresupuestoOrdenCompraId, GesUsuarioId, GesUsuarioRecibeId, NumeroCorte) "
                                                     + "VALUES (@ProFacturaId, @ProPresupuestoOrdenCompraId,  @GesUsuarioId, @GesUsuarioRecibeId, @NumeroCorte)";

                            using (var comando = conexion.CreateCommand())
                            {
                                comando.Transaction = miTransaccion;
                                comando.CommandText = sqlEnviarDocumento;
                                comando.Prepare();
                                comando.Parameters.AddWithValue("@ProFacturaId", FacturaId);
                                comando.Parameters.AddWithValue("@ProPresupuestoOrdenCompraId", OrdenCompraId);
                                comando.Parameters.AddWithValue("@GesUsuarioId", _sesion.Id);
                                comando.Parameters.AddWithValue("@GesUsuarioRecibeId", dataUsuario);
                                comando.Parameters.AddWithValue("@NumeroCorte", NumeroCorte);
                                // Only the last insert's count survives. With an empty
                                // ListaUsuario nothing runs, and FilasAfectadas3 keeps its earlier
                                // value, which is 0 for the first document.
                                FilasAfectadas3 = comando.ExecuteNonQuery();
                            }

                        }

                        if (FilasAfectadas3 > 0)
                        {
                            //CAMBIO DE ESTADO COMO ENVIADO
                            var sigla = "ENR";
                            // Looks up the id of state ENR for each document sent. Moving the
                            // document to ENR removes it from the next CheckTodo selection and
                            // from ListarDocumento's REG listing.
                            var Estado = FacturaEstadoBl.ConsultarFacturaEstadoId(sigla);

                            var sqlUpdate = "UPDATE pro_facturas SET GenFacturaEstadoId = @facturaEstadoId WHERE Id = @facturaId ";

                            using (var comando = conexion.CreateCommand())
                            {
                                comando.Transaction = miTransaccion;
                                comando.CommandText = sqlUpdate;
                                comando.Prepare();
                                comando.Parameters.AddWithValue("@facturaId", FacturaId);
                                comando.Parameters.AddWithValue("@facturaEstadoId", Estado);
                                FilasAfectadas = comando.ExecuteNonQuery();
                            }

                            // The history row is written only when the update actually changed a
                            // document row.
                            if (FilasAfectadas > 0)
                            {
                                //GUARDAR INFORMACION DE HISTORICO DE LA FACTURA ENVIADA
                                var sqlHistorico = "INSERT INTO pro_facturas_historicos (ProFacturaId, ProPresupuestoOrdenCompraId, GesUsuarioId, GenFacturaEstadoId) "
                                                    + "VALUES (@ProFacturaId, @ProPresupuestoOrdenCompraId,  @SesionId, @GenFacturaEstadoId)";

                                using (var comando = conexion.CreateCommand())
                                {
                                    comando.Transaction = miTransaccion;
                                    comando.CommandText = sqlHistorico;
                                    comando.Prepare();
                                    comando.Parameters.AddWithValue("@ProFacturaId", FacturaId);
                                    comando.Parameters.AddWithValue("@ProPresupuestoOrdenCompraId", OrdenCompraId);
                                    comando.Parameters.AddWithValue("@SesionId", _sesion.Id);
                                    comando.Parameters.AddWithValue("@GenFacturaEstadoId", Estado);
                                    FilasAfectadas2 = comando.ExecuteNonQuery();
                                }
                            }

                            // Emails are gathered after every document whose history insert
                            // succeeded. Sending several documents to one user therefore adds that
                            // user's address once per document, and the list is not deduplicated.
                            if (FilasAfectadas2 > 0)
                            {
                                //----------------------------Enviar Correos -------------------------
                                foreach (var idUsuario in model.ListaUsuario)
                                {
                                    var CorreoPersonal = "";
                                    var CorreoEmpresarial = "";

                                    // The employee table is LEFT JOINed so that users without an
                                    // employee row still return their personal email.
                                    var sqlCorreos = "SELECT gp.Correo AS CorreoPersonal, ge.CorreoEmpresarial AS CorreoEmpresarial "
                                                     + "FROM ges_usuarios gu INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId LEFT "
                                                     + "JOIN ges_empleados ge ON ge.GesPersonaId = gp.Id ";
                                    var sqlUsuario = "WHERE gu.Id = @UsuarioId ";

                                    var sqlFromCorreo = sqlCorreos + " " + sqlUsuario + " ";

                                    using (var comando = conexion.CreateCommand())
                                    {
                                        comando.CommandText = sqlFromCorreo;
                                        comando.Prepare();
                                        comando.Parameters.AddWithValue("@UsuarioId", idUsuario);
                                        // The same query is executed twice, once to read each
                                        // column.
                                        using (var data = comando.ExecuteReader())
                                        {
                                            CorreoPersonal = Utils.AutoMapperField<string>(data, "CorreoPersonal");
                                        }
                                        using (var data = comando.ExecuteReader())
                                        {
                                            CorreoEmpresarial = Utils.AutoMapperField<string>(data, "CorreoEmpresarial");
                                        }
                                    }

                                    // The corporate address is preferred and the personal one is
                                    // the fallback. A user with neither contributes no address.
                                    if (CorreoEmpresarial != null && CorreoEmpresarial != "")
                                    {
                                        correos.Add(CorreoEmpresarial);
                                    }
                                    else if (CorreoPersonal != null && CorreoPersonal != "")
                                    {
                                        correos.Add(CorreoPersonal);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        trx.State = TransactionState.Memory;
                        trx.Message = "ERROR AL ENVIAR LA FACTURA ";
                    }

                }

                //Confirmamos la transaccion.

                if (FilasAfectadas2 > 0)
                {
                    miTransaccion.Commit();
                    trx = new Transaction
                    {
                        Message = "SE HA GENERADO EL NUMERO DE CORTE # " + NumeroCorte.ToString(),
                        State = TransactionState.Ok,
                        Result = correos,
                        RecordsTotal = CountCancel

                    };
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failed session Id lookup, reaches the caller only as
                // this message; no commit is issued on this path.
                trx.Message = ex.Message;
            }
            finally
            {
                // The connection is closed whether or not the commit ran.
                AccesoBaseDatos.CerrarConexion(conexion);
            }

            return trx;
        }

        /// <summary>
        /// Consultar el numero de corte
        /// </summary>
        /// <returns></returns>
        public static long ConsultarNumeroCorte()
        {
            var trx = new Transaction();
            var conexion = new MySqlConnection();
            long NumCorte = 0;
            try
            {
                conexion = AccesoBaseDatos.AbrirConexion();
                
                // DISTINCT with ORDER BY DESC LIMIT 1 returns the highest NumeroCorte recorded in
                // pro_facturas_enviadas.
                var sqlSelectData = "SELECT DISTINCT NumeroCorte AS NumeroCorte ";
                var sqlFrom = "FROM pro_facturas_enviadas ";
                var sqlOrder = "ORDER BY NumeroCorte DESC LIMIT 1  ";

                var sqlFromData = sqlSelectData + " " + sqlFrom + " " +  sqlOrder + " ";
                using (var comando = conexion.CreateCommand())
                {
                    comando.CommandText = sqlFromData;
                    comando.Prepare();
                    using (var data = comando.ExecuteReader())
                    {
                      // The value read here is the current highest cut number. When it comes back
                      // as 0, the branch below turns it into 1.
                      NumCorte = Utils.AutoMapperField<long>(data, "NumeroCorte");
                    }
                }

                // Both branches give NumCorte + 1. For example, a highest stored value of 41 gives
                // 42, and 0 gives 1.
                if (NumCorte == 0)
                {
                    NumCorte = 1;
                }
                else
                {
                    NumCorte = NumCorte + 1;
                }

            }
            catch (Exception ex)
            {
                // The message goes into a local Transaction that is never returned. An exception
                // before the read therefore makes the method return 0, and EnviarDocumento would
                // stamp that value on its rows.
                trx.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conexion);
            }
            

            return NumCorte;
        }

        /// <summary>
        /// Obtiene el historico de la lista
        /// </summary>
        /// <param name="tipo"></param>
        /// <param name="estado"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        public Transaction ListarHistoricoDocumento<T>(long tipo, long? estado, RequestDT request)
        {
            var trx = new Transaction();
            var conexion = new MySqlConnection();
            try
            {
                conexion = AccesoBaseDatos.AbrirConexion();

                var SelectCount = "SELECT COUNT(*) ";
                // F is a UNION ALL of two parts, and both join pro_facturas_enviadas, giving one
                // row per send. The first part covers documents no longer in ENR. It takes Estado
                // and Observacion from the latest history row that was written by the recipient,
                // and these are null when no such row exists. The second part covers documents
                // still in ENR, with Estado and Observacion taken from the document itself.
                var sqlSelect = "FROM ( SELECT pf.Id AS DocumentoId, gftd.Nombre AS Tipo, pf.NumeroDocumento AS  Numero, DATE_FORMAT(pf.FechaHora, '%d/%m/%Y') AS Fecha, " +
                                "TIME_FORMAT(pf.FechaHora, '%h:%i:%s %p') AS Hora, pf.Id AS Radicado, pfh.Nombre AS Estado,  pfh.ObservacionCancelacion AS Observacion, " +
                                "gpe.NombreCompleto AS UsuarioRecibe, DATE_FORMAT(pfen.FechaHora, '%d/%m/%Y') AS FechaEnviada, TIME_FORMAT(pfen.FechaHora, '%h:%i:%s %p') AS HoraEnviada, " +
                                "pf.ProPresupuestoOrdenCompraId AS OrdenCompraId, tot.Codigo AS OrdenTrabajo, ge.NombreComercial AS Empresa, gc.NombreComercial AS Cliente, gp.NombreLegal AS Proveedor, gfe.Sigla AS SiglaEstado, gftd.Sigla AS SiglaDocumento " +

                                "FROM pro_facturas pf INNER JOIN gen_facturas_tipos_documentos gftd ON gftd.Id = pf.GenFacturaTipoDocumento INNER JOIN pro_facturas_enviadas pfen ON pfen.ProFacturaId = pf.Id " +
                                "INNER JOIN gen_facturas_estados gfe ON gfe.Id = pf.GenFacturaEstadoId " + 
                                "AND gfe.Sigla <> 'ENR' " +
                                /*---------SUBQUERY --------*/
                                "LEFT JOIN " +
                                    "( " +
                                    "SELECT " +
                                        "pfh.ProFacturaId AS ProFacturaId, " +
                                        "pfh.GesUsuarioId AS GesUsuarioId, " +
                                        "pfe.Nombre AS Nombre, " +
                                        "pfh.ObservacionCancelacion AS ObservacionCancelacion, " +
                                        "pfe.Sigla AS Sigla " +
                                    "FROM " +
                                        "pro_facturas_historicos pfh " +
                                        "LEFT JOIN pro_facturas_historicos pfh2 ON pfh.Id < pfh2.Id " +
                                        "AND pfh.ProFacturaId = pfh2.ProFacturaId " +
                                        "INNER JOIN gen_facturas_estados pfe ON pfe.Id = pfh.GenFacturaEstadoId " +
                                    "WHERE pfh2.Id is NULL ORDER BY pfh.Id DESC " +
                                ") pfh ON pfh.ProFacturaId = pfen.ProFacturaId " +
                                "AND pfen.GesUsuarioRecibeId =pfh.GesUsuarioId " +
                                "INNER JOIN pro_presupuestos_ordenes_compras ppoc ON ppoc.Id = pf.ProPresupuestoOrdenCompraId " +
                                "INNER JOIN pro_presupuestos pp ON pp.Id = ppoc.ProPresupuestoId " +
                                "INNER JOIN tra_ordenes_trabajo tot ON tot.Id = pp.TraOrdenTrabajoId " +
                                "INNER JOIN ges_empresas ge ON ge.Id = pp.GesEmpresaId " +
                                "INNER JOIN ges_clientes gc ON gc.Id = pp.GesClienteId " +
                                "INNER JOIN ges_proveedores gp ON gp.Id = ppoc.GesProveedorId " +
                                "INNER JOIN ges_usuarios gu ON gu.Id = pfen.GesUsuarioRecibeId " +
                                "INNER JOIN ges_personas gpe ON gpe.Id = gu.GesPersonaId " +
                                "UNION ALL SELECT pf.Id AS DocumentoId, gftd.Nombre AS Tipo, pf.NumeroDocumento AS  Numero, DATE_FORMAT(pf.FechaHora, '%d/%m/%Y') AS Fecha, TIME_FORMAT(pf.FechaHora, '%h:%i:%s %p') AS Hora, pf.Id AS Radicado, gfe.Nombre AS Estado,  pf.ObservacionCancelacion AS Observacion, gpe.NombreCompleto AS UsuarioRecibe, DATE_FORMAT(pfen.FechaHora, '%d/%m/%Y') AS FechaEnviada, TIME_FORMAT(pfen.FechaHora, '%h:%i:%s %p') AS HoraEnviada, pf.ProPresupuestoOrdenCompraId AS OrdenCompraId, tot.Codigo AS OrdenTrabajo, ge.NombreComercial AS Empresa, gc.NombreComercial AS Cliente, gp.NombreLegal AS Proveedor, gfe.Sigla AS SiglaEstado, gftd.Sigla AS SiglaDocumento  " +
                                "FROM pro_facturas pf INNER JOIN gen_facturas_tipos_documentos gftd ON gftd.Id = pf.GenFacturaTipoDocumento INNER JOIN pro_facturas_enviadas pfen ON pfen.ProFacturaId = pf.Id " +
                                "INNER JOIN gen_facturas_estados gfe ON gfe.Id = pf.GenFacturaEstadoId  " +
                                "INNER JOIN pro_presupuestos_ordenes_compras ppoc ON ppoc.Id = pf.ProPresupuestoOrdenCompraId " +
                                "INNER JOIN pro_presupuestos pp ON pp.Id = ppoc.ProPresupuestoId " +
                                "INNER JOIN tra_ordenes_trabajo tot ON tot.Id = pp.TraOrdenTrabajoId " +
                                "INNER JOIN ges_empresas ge ON ge.Id = pp.GesEmpresaId " +
                                "INNER JOIN ges_clientes gc ON gc.Id = pp.GesClienteId " +
                                "INNER JOIN ges_proveedores gp ON gp.Id = ppoc.GesProveedorId " +
                                "INNER JOIN ges_usuarios gu ON gu.Id = pfen.GesUsuarioRecibeId " +
                                "INNER JOIN ges_personas gpe ON gpe.Id = gu.GesPersonaId " +
                                "WHERE gfe.Sigla = 'ENR' " +
                                ") AS F ";
                // WHERE 1 = 1 lets every optional filter below start with AND.
                var sqlWhere = "WHERE 1 = 1 ";

                //Tipo Búsqueda
                if (tipo != 7)
                {
                    switch (tipo)
                    {
                        case 1:
                            sqlWhere += " AND SiglaDocumento = 'FAC' ";
                            break;
                        case 2:
                            sqlWhere += " AND SiglaDocumento = 'CBR' ";
                            break;
                        case 3:
                            sqlWhere += " AND SiglaDocumento = 'POL' ";
                            break;
                        case 4:
                            sqlWhere += " AND SiglaDocumento = 'LEG' ";
                            break;
                        case 5:
                            sqlWhere += " AND SiglaDocumento = 'RBL' ";
                            break;
                        case 6:
                            sqlWhere += " AND SiglaDocumento = 'ANT' ";
                            break;
                        case 8:
                            //Estado
                            switch (estado)
                            {
                                case 1:
                                    sqlWhere += " AND SiglaEstado =  'APR' ";
                                    break;
                                case 2:
                                    sqlWhere += " AND SiglaEstado =  'ENR' ";
                                    break;
                                case 3:
                                    sqlWhere += " AND SiglaEstado =  'REC' ";
                                    break;
                            }
                            break;
                    }
                }

                //Request
                var search = request.search.value;
                if (search != null)
                {
                    // The search matches the supplier's legal name, which is exposed as
                    // F.Proveedor.
                    sqlWhere += " AND ( Proveedor LIKE @search )";
                }

                var sqlFrom = SelectCount + " " + sqlSelect + " " + sqlWhere + " ";

                var lista = new List<T>();

                using (var comando = conexion.CreateCommand())
                {
                    comando.CommandText = sqlFrom;
                    comando.Prepare();
                    comando.Parameters.AddWithValue("@search", "%" + search + "%");
                    // Only @search is bound, because every other filter here is a literal Sigla;
                    // the count uses the same derived table and WHERE as the page.
                    trx.RecordsTotal = long.Parse(comando.ExecuteScalar().ToString());
                }

                if (trx.RecordsTotal > 0)
                {

                    // Proveedor, SiglaEstado and SiglaDocumento exist in F only for filtering and
                    // searching, so they are left out of the returned columns.
                    var sqlSelectData = "SELECT DocumentoId,Tipo, Numero, Fecha, Hora, Radicado, Estado, Observacion, UsuarioRecibe, FechaEnviada, HoraEnviada, OrdenCompraId, OrdenTrabajo, Empresa, Cliente";

                    var length = request.length;
                    var start = request.start;
                    // Paging works as in ListarDocumento. For example, length 25 and start 0
                    // return the first 25 rows ordered by DocumentoId.
                    var sqlLimit = string.Format("LIMIT {0} OFFSET {1}", length, start);
                    var sqlOrder = "ORDER BY DocumentoId ASC";

                    var sqlFromData = sqlSelectData + " " + sqlSelect + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit + " ";
                    using (var comando = conexion.CreateCommand())
                    {
                        comando.CommandText = sqlFromData;
                        comando.Prepare();
                        comando.Parameters.AddWithValue("@search", "%" + search + "%");
                        using (var data = comando.ExecuteReader())
                        {
                            lista = Utils.AutoMapperList<T>(data);
                        }
                    }
                }

                trx = new Transaction
                {
                    Result = lista,
                    RecordsTotal = trx.RecordsTotal,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                // On failure only Message is set, and State stays at its default.
                trx.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conexion);
            }

            return trx;
        }
    }
}
