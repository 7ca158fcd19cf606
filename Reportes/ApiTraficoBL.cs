using DAL;
using PPE.Utils;
using System;
using System.Linq;

namespace BL.Reportes
{
    /// <summary>
    /// Every report follows one shape: build SQL, run it, and return the rows in a Transaction. On
    /// an exception only Message is set, and State is never set to Ok, so callers must check State
    /// before using Result.
    /// </summary>
    public class ApiTraficoBL
    {
        private object _sesion;

        public ApiTraficoBL(object sesion = null)
        {
            _sesion = sesion;
        }

        public Transaction ListarEstadosOtPorEmpresa<T>(string empresaId, string fechaInicial, string fechaFinal) 
        {
            var t = new Transaction();

            try 
            {
                // Dates must arrive as dd/mm/yyyy to match STR_TO_DATE's '%d/%m/%Y'. A string in
                // another format yields NULL, and then no rows match.
                var sql = "SELECT COUNT(*) AS y, t2.Nombre AS indexLabel, t1.GesEmpresaId as val1, t1.GenEstadoOrdenTrabajoId as val2 FROM tra_ordenes_trabajo t1 INNER JOIN gen_estados_ordenes_trabajo t2 ON t1.GenEstadoOrdenTrabajoId = t2.Id WHERE GesEmpresaId = @empresaId AND DATE(FechaHoraCreacion) BETWEEN STR_TO_DATE(@FechaInicial, '%d/%m/%Y') AND STR_TO_DATE(@FechaFinal, '%d/%m/%Y') AND t1.Estado = 1 GROUP BY 2, 3, 4";

                var _params = new
                {
                    empresaId = empresaId,
                    FechaInicial = fechaInicial,
                    FechaFinal = fechaFinal
                };

                // Column aliases in the SQL form the names callers receive, so renaming an alias
                // changes the report's output shape.
                var listado = ADB.QueryList<T>(sql, _params);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex) 
            { 
                // The exception text becomes the message, and Result remains unset.
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteArtesFinales<T>(string FechaInicio, string FechaFin)
        {
            var t = new Transaction();

            try
            {
                // The CAST bounds compare against a datetime. FechaFin becomes midnight at its
                // start, so tasks later that day are outside the range.
                var sql = "select  traor.Codigo as 'OT' , gescli.NombreComercial ,gesemp.NombreComercial as Empresa ,gesunine.Nombre as UnidadNegocio,  gesPerA.NombreCompleto , gespia.Nombre , trapie.Cantidad,gespia.Costo , (gespia.Costo * trapie.Cantidad) as Total , trata.Numero as NumeroTarea , trata.Titulo as TituloTarea , DATE_FORMAT(trata.FechaEntrega, '%Y-%m-%d') as FechaEntrega , trata.FechaHora FROM tra_tareas as trata inner join  tra_ordenes_trabajo traor on (traor.Id = trata.TraOrdenTrabajoId)  inner join ges_clientes gescli on (traor.GesClienteId = gescli.Id) inner join ges_empresas gesemp on (traor.GesEmpresaId=gesemp.Id) left join ges_unidades_negocio gesunine on (traor.GesUnidadNegocioId=gesunine.Id) inner join par_tipos_tareas titare on ( trata.ParTipoTareaId= titare.Id) inner join tra_tareas_piezas_arte trapie on(trapie.TraTareaId=trata.Id) inner join ges_piezas_artes gespia on (gespia.Id=trapie.GesPiezaArteId) inner join ges_usuarios gesUsuA on(trata.GesUsuarioId = gesUsuA.Id)  inner join ges_personas gesPerA on(gesUsuA.GesPersonaId = gesPerA.Id) where trata.FechaHora BETWEEN CAST(@FechaInicial AS DATE) AND CAST(@FechaFinal AS DATE)  and titare.Nombre like '%FINALIZACI%'";

                var _params = new
                {
                    FechaInicial = FechaInicio,
                    FechaFinal = FechaFin
                };

                var listado = ADB.QueryList<T>(sql, _params);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteAnticipoLegalizaciones<T>()
        {
            var t = new Transaction();

            try 
            {
                // Rejected settlements (state 4) are left out. Advances with no settlement are kept.
                var sql = "select gesemp.NombreComercial AS 'Nombre_Empresa', gesunine.Nombre AS 'UnidadNegocio',  ant.Id AS 'Numero_de_Anticipo', ant.ProPresupuestoId AS 'Numero_de_Presupuesto', DATE_FORMAT(ant.FechaCreacion, '%Y-%m-%d') AS 'Fecha_Creacion_Anticipo',ant.Observacion AS 'Descripcion_Anticipo', ant.ValorTotalBruto AS 'Valor_Bruto_Anticipo', ant.ValorImpuestos AS 'Valor_Impuestos_Anticipo', ant.ValorTotalNeto AS 'Valor_Total_Neto_Anticipo', ant.ValorDesembolsado AS 'Valor_Desembolsado_Anticipo', eant.Nombre AS 'Estado_Anticipo', le.Id AS 'Numero_de_Legalizacion', leg.NumeroFactura AS 'Numero_Factura_Legalizacion', leg.Concepto AS 'Concepto_Legalizacion', leg.Valor AS 'Valor_Bruto_Legalizacion', leg.Impuestos AS 'Valor_Impuestos_Legalizacion', leg.TotalLegalizacion AS 'Valor_Total_Legalizacion', DATE_FORMAT(leg.FechaFactura, '%Y-%m-%d') AS 'Fecha_de_Factura',leg.Nit AS 'NIT_Beneficiario', leg.Beneficiario AS 'Nombre_Beneficiario', eleg.Nombre AS 'Estado_Legalizacion',usu.UserName AS 'Usuario_Solicita', per.NombreCompleto AS 'Nombre_Usuario' from pro_presupuestos_anticipos ant inner join pro_presupuestos propre on (propre.Id=ant.ProPresupuestoId) inner join tra_ordenes_trabajo traor on (propre.TraOrdenTrabajoId= traor.Id) left join ges_unidades_negocio gesunine on (traor.GesUnidadNegocioId= gesunine.Id) inner join ges_empresas gesemp on (gesemp.Id=propre.GesEmpresaId) inner join ges_usuarios usu on (ant.GesUsuarioId = usu.Id) inner join gen_estados_anticipos eant on (ant.GenAnticipoEstadoId = eant.Id) left join ges_personas per on (usu.GesPersonaId = per.Id) left join pro_presupuestos_anticipos_legalizaciones leg on (ant.Id = leg.ProPresupuestoAnticipoId and leg.Estado=1) left join pro_presupuestos_legalizaciones le on (leg.ProLegalizacionId = le.Id) left join gen_estados_legalizaciones eleg on (le.GenLegalizacionEstadoId = eleg.Id and eleg.Estado=1) where (le.GenLegalizacionEstadoId IS NULL OR le.GenLegalizacionEstadoId <> 4) ";
                
                var listado = ADB.QueryList<T>(sql);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex) 
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteFacturacionUnoAUno<T>(string FechaInicio, string FechaFin)
        {
            var t = new Transaction();

            try
            {
                // The WHERE conditions on faoc.FechaHora and oce.Nombre discard rows whose
                // left-joined purchase order or supplier invoice is NULL. Only budgets with a
                // supplier invoice in the range survive.
                var sql = "select emp.NombreComercial AS 'Empresa', ot.Codigo AS 'Codigo_OT', gesunine.Nombre as UnidadNegocio , cli.NombreComercial AS 'Nombre_del_Cliente', pre.Id AS 'Numero_de_Presupuesto', pre.Bloqueo AS 'Ppto_Bloqueo', pti.Nombre AS 'Tipo_Presupuesto', DATE_FORMAT(pre.FechaVigenciaInicial, '%Y-%m-%d') AS 'Vigencia_Inicial', DATE_FORMAT(pre.FechaVigenciaFinal, '%Y-%m-%d') AS 'Vigencia_Final', pre.Referencia AS 'Referencia_Presupuesto', epre.Nombre AS 'Estado_Presupuesto', fcli.NumeroFactura AS 'Numero_Factura_Cliente', DATE_FORMAT(fcli.FechaFactura, '%Y-%m-%d') AS 'Fecha_Factura_Cliente', fcli.ValorFacturaSinIva AS 'Valor_Factura_Sin_Iva', fcli.ValorTotalFactura AS 'Valor_Factura', oc.Id AS 'Numero_Orden_de_Compra', pro.NombreComercial AS 'Nombre_Proveedor', oce.Nombre AS 'Estado_OC', fti.Nombre AS 'Tipo_de_Documento', faoc.NumeroDocumento AS 'Numero_Factura_Proveedor', DATE_FORMAT(faoc.FechaDocumento, '%Y-%m-%d') AS 'Fecha_de_Factura_Proveedor', DATE_FORMAT(faoc.FechaVencimientoDocumento, '%Y-%m-%d') AS 'Fecha_Vencimiento_Factura_Proveedor', datediff(faoc.FechaVencimientoDocumento,faoc.FechaDocumento) AS 'Días_para_Pago', faoc.ValorDocumento AS 'Valor_Factura_Sin_Iva_Proveedor', faoc.ImpuestoDocumento AS 'Valor_Factura_Iva_Proveedor',faoc.ValorTotalDocumento AS 'Valor_Factura_Proveedor' from pro_presupuestos pre left join pro_presupuestos_ordenes_compras oc on (pre.Id = oc.ProPresupuestoId) inner join tra_ordenes_trabajo ot on (pre.TraOrdenTrabajoId = ot.Id) inner join ges_empresas emp on (ot.GesEmpresaId = emp.Id) inner join ges_clientes cli on (ot.GesClienteId = cli.Id) inner join gen_presupuestos_tipos pti on (pre.GenPresupuestoTipoId = pti.Id) inner join gen_estados_presupuestos epre on (pre.GenEstadoPresupuestoId = epre.Id) left join pro_facturas faoc on (oc.Id = faoc.ProPresupuestoOrdenCompraId) left join gen_facturas_tipos_documentos fti on (faoc.GenFacturaTipoDocumento = fti.Id) left join gen_presupuestos_ordenes_compra_estados oce on (oc.GenPresupuestoOrdenCompraEstadoId = oce.Id) left join ges_proveedores pro on (oc.GesProveedorId = pro.Id) left join pro_facturas_clientes fcli on (pre.Id = fcli.ProPresupuestoId) left join ges_unidades_negocio gesunine on (ot.GesUnidadNegocioId = gesunine.Id) where faoc.FechaHora BETWEEN CAST(@FechaInicial AS DATE) AND CAST(@FechaFinal AS DATE) and oce.Nombre != 'Cancelada' order by 1,3,4,2 desc";
                
                var _params = new
                {
                    FechaInicial = FechaInicio,
                    FechaFinal = FechaFin
                };

                var listado = ADB.QueryList<T>(sql, _params);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteFacturacionProveedor<T>(string FechaInicio, string FechaFin)
        {
            var t = new Transaction();

            try
            {
                // This is the same filter and sort as ReporteFacturacionUnoAUno without the client
                // invoice join. Rows are therefore not multiplied by client invoices. Position 4
                // in ORDER BY is Cliente here.
                var sql = "select emp.NombreComercial AS 'Empresa', ot.Codigo AS 'Codigo_OT', gesunine.Nombre as UnidadNegocio , gescli.NombreComercial AS 'Cliente',pre.Id AS 'Numero_de_Presupuesto', pre.Bloqueo AS 'Ppto_Bloqueo', pti.Nombre AS 'Tipo_Presupuesto', pre.Referencia AS 'Referencia_Presupuesto', epre.Nombre AS 'Estado_Presupuesto', oc.Id AS 'Numero_Orden_de_Compra',pro.NombreComercial AS 'Nombre_Proveedor', oce.Nombre AS 'Estado_OC', fti.Nombre AS 'Tipo_de_Documento', faoc.NumeroDocumento AS 'Numero_Factura_Proveedor', DATE_FORMAT(faoc.FechaDocumento, '%Y-%m-%d') AS 'Fecha_de_Factura_Proveedor',DATE_FORMAT(faoc.FechaVencimientoDocumento, '%Y-%m-%d') AS 'Fecha_Vencimiento_Factura_Proveedor', datediff(faoc.FechaVencimientoDocumento,faoc.FechaDocumento) AS 'Días_para_Pago',faoc.ValorDocumento AS 'Valor_Factura_Sin_Iva_Proveedor', faoc.ImpuestoDocumento AS 'Valor_Factura_Iva_Proveedor', faoc.ValorTotalDocumento AS 'Valor_Factura_Proveedor' from pro_presupuestos pre left join pro_presupuestos_ordenes_compras oc on (pre.Id = oc.ProPresupuestoId)inner join tra_ordenes_trabajo ot on (pre.TraOrdenTrabajoId = ot.Id)  inner join ges_clientes gescli on (ot.GesClienteId=gescli.Id)  inner join ges_empresas emp on (ot.GesEmpresaId = emp.Id) inner join gen_presupuestos_tipos pti on (pre.GenPresupuestoTipoId = pti.Id) inner join gen_estados_presupuestos epre on (pre.GenEstadoPresupuestoId = epre.Id) left join pro_facturas faoc on (oc.Id = faoc.ProPresupuestoOrdenCompraId) left join gen_facturas_tipos_documentos fti on (faoc.GenFacturaTipoDocumento = fti.Id)left join gen_presupuestos_ordenes_compra_estados oce on (oc.GenPresupuestoOrdenCompraEstadoId = oce.Id) left join ges_proveedores pro on (oc.GesProveedorId = pro.Id) left join ges_unidades_negocio gesunine on (ot.GesUnidadNegocioId = gesunine.Id)where faoc.FechaHora BETWEEN CAST(@FechaInicial AS DATE) AND CAST(@FechaFinal AS DATE) and oce.Nombre != 'Cancelada' order by 1,3,4,2 desc";
                var _params = new
                {
                    FechaInicial = FechaInicio,
                    FechaFinal = FechaFin
                };

                var listado = ADB.QueryList<T>(sql, _params);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteFacturacionCliente<T>(string FechaInicio, string FechaFin)
        {
            var t = new Transaction();

            try
            {
                // The due date is the invoice date plus the client's DiasPlazo. For example,
                // 2023-05-10 plus 30 gives 2023-06-09. A client with several negotiation rows
                // multiplies each invoice row.
                var sql = "select emp.NombreComercial AS 'Empresa', gesunine.Nombre as UnidadNegocio,fcli.Id AS'Id_Factura_Cliente', genfaclies.Nombre AS'Estado_Factura_Cliente' , ot.Codigo AS 'Codigo_OT', cli.NombreComercial AS 'Nombre_del_Cliente', pre.Id AS 'Numero_de_Presupuesto', pre.Bloqueo AS 'Ppto_Bloqueo',pti.Nombre AS 'Tipo_Presupuesto', DATE_FORMAT(pre.FechaVigenciaInicial, '%Y-%m-%d') AS 'Vigencia_Inicial',DATE_FORMAT(pre.FechaVigenciaFinal, '%Y-%m-%d') AS 'Vigencia_Final', pre.Referencia AS 'Referencia_Presupuesto', epre.Nombre AS 'Estado_Presupuesto', fcli.NumeroFactura AS 'Numero_Factura_Cliente', DATE_FORMAT(fcli.FechaFactura, '%Y-%m-%d') AS 'Fecha_Factura_Cliente', DATE_ADD(DATE_FORMAT(fcli.FechaFactura, '%Y-%m-%d'), INTERVAL clinego.DiasPlazo DAY ) as 'Fecha_Factura_Cliente_Vencimiento' , ROUND(fcli.ValorFacturaSinIva,0) AS 'Valor_Factura_Sin_Iva', ROUND(fcli.ValorTotalFactura,0 )AS 'Valor_Factura', DATE_FORMAT(profapa.FechaPago, '%Y-%m-%d') as 'Fecha_Pago_Factura' from pro_presupuestos pre inner join tra_ordenes_trabajo ot on (pre.TraOrdenTrabajoId = ot.Id) inner join ges_empresas emp on (ot.GesEmpresaId = emp.Id) inner join ges_clientes cli on (ot.GesClienteId = cli.Id) inner join ges_empresas_clientes_negociaciones clinego on (cli.Id = clinego.GesClienteId) inner join gen_presupuestos_tipos pti on (pre.GenPresupuestoTipoId = pti.Id) inner join gen_estados_presupuestos epre on (pre.GenEstadoPresupuestoId = epre.Id) left join pro_facturas_clientes fcli on (pre.Id = fcli.ProPresupuestoId) left join pro_facturas_pagos_clientes profapa on (fcli.Id=profapa.ProFacturaClienteId) left join gen_facturas_clientes_estados genfaclies on (fcli.GenFacturaClienteEstadoId = genfaclies.Id ) left join ges_unidades_negocio gesunine on (ot.GesUnidadNegocioId = gesunine.Id) where  fcli.Id is not null and fcli.FechaHora BETWEEN CAST(@FechaInicial AS DATE) AND CAST( @FechaFinal AS DATE) and genfaclies.Nombre != 'Cancelada'  order by 1,3,4,2 desc";

                var _params = new
                {
                    FechaInicial = FechaInicio,
                    FechaFinal = FechaFin
                };

                var listado = ADB.QueryList<T>(sql, _params);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteCuentasporCobrar<T>(string FechaInicio, string FechaFin)
        {
            var t = new Transaction();

            try
            {
                // This is identical to ReporteFacturacionCliente except for GROUP BY fcli.Id. It
                // gives one row per invoice, and for invoices with several payments, which payment
                // date appears is chosen by MySQL.
                var sql = "select emp.NombreComercial AS 'Empresa', gesunine.Nombre as UnidadNegocio,fcli.Id AS'Id_Factura_Cliente', genfaclies.Nombre AS'Estado_Factura_Cliente' , ot.Codigo AS 'Codigo_OT', cli.NombreComercial AS 'Nombre_del_Cliente', pre.Id AS 'Numero_de_Presupuesto', pre.Bloqueo AS 'Ppto_Bloqueo',pti.Nombre AS 'Tipo_Presupuesto', DATE_FORMAT(pre.FechaVigenciaInicial, '%Y-%m-%d') AS 'Vigencia_Inicial',DATE_FORMAT(pre.FechaVigenciaFinal, '%Y-%m-%d') AS 'Vigencia_Final', pre.Referencia AS 'Referencia_Presupuesto', epre.Nombre AS 'Estado_Presupuesto', fcli.NumeroFactura AS 'Numero_Factura_Cliente', DATE_FORMAT(fcli.FechaFactura, '%Y-%m-%d') AS 'Fecha_Factura_Cliente', DATE_ADD(DATE_FORMAT(fcli.FechaFactura, '%Y-%m-%d'), INTERVAL clinego.DiasPlazo DAY ) as 'Fecha_Factura_Cliente_Vencimiento' , ROUND(fcli.ValorFacturaSinIva,0) AS 'Valor_Factura_Sin_Iva', ROUND(fcli.ValorTotalFactura,0 )AS 'Valor_Factura', DATE_FORMAT(profapa.FechaPago, '%Y-%m-%d') as 'Fecha_Pago_Factura' from pro_presupuestos pre inner join tra_ordenes_trabajo ot on (pre.TraOrdenTrabajoId = ot.Id) inner join ges_empresas emp on (ot.GesEmpresaId = emp.Id) inner join ges_clientes cli on (ot.GesClienteId = cli.Id) inner join ges_empresas_clientes_negociaciones clinego on (cli.Id = clinego.GesClienteId) inner join gen_presupuestos_tipos pti on (pre.GenPresupuestoTipoId = pti.Id) inner join gen_estados_presupuestos epre on (pre.GenEstadoPresupuestoId = epre.Id) left join pro_facturas_clientes fcli on (pre.Id = fcli.ProPresupuestoId) left join pro_facturas_pagos_clientes profapa on (fcli.Id=profapa.ProFacturaClienteId) left join gen_facturas_clientes_estados genfaclies on (fcli.GenFacturaClienteEstadoId = genfaclies.Id ) left join ges_unidades_negocio gesunine on (ot.GesUnidadNegocioId = gesunine.Id) where  fcli.Id is not null and fcli.FechaHora BETWEEN CAST(@FechaInicial AS DATE) AND CAST( @FechaFinal AS DATE) and genfaclies.Nombre != 'Cancelada'  group by fcli.Id order by 1,3,4,2 desc";

                var _params = new
                {
                    FechaInicial = FechaInicio,
                    FechaFinal = FechaFin
                };

                var listado = ADB.QueryList<T>(sql, _params);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteEstadoPresupuesto<T>(string FechaInicio, string FechaFin)
        {
            var t = new Transaction();

            try
            {
                // Inner joins drop budgets that are missing any related row (type, classification,
                // cost centre, client, OT, product). ORDER BY uses select positions.
                var sql = "SELECT UPPER(emp.NombreComercial) AS 'Empresa', UPPER(cli.NombreComercial) AS 'Cliente', UPPER(cp.Nombre) AS 'Producto', UPPER(ot.Codigo) AS 'OT',  DATE_FORMAT(ot.FechaHoraCreacion, '%Y-%m-%d') AS 'Fecha_Creacion_OT', TIME(ot.FechaHoraCreacion) AS 'Hora_Creacion_OT', UPPER(ot.Referencia) AS 'Referencia_OT', pre.Id AS 'Numero_De_Presupuesto', pret.Nombre AS 'Tipo_De_Presupuesto', pre.TotalActividad AS 'Valor_Total', UPPER(pre.Referencia) AS 'Referencia_PPTO', UPPER(ep.Nombre) AS 'Estado_Presupuesto' FROM pro_presupuestos pre inner join ges_empresas emp on (pre.GesEmpresaId = emp.Id) inner join gen_presupuestos_tipos pret on (pre.GenPresupuestoTipoId = pret.Id) inner join gen_presupuestos_clasificaciones prec on (pre.GenPresupuestoClasificacionId = prec.Id) inner join ges_empresas_centros_costo cc on (pre.GesEmpresaCentroCostoId = cc.Id) inner join ges_clientes cli on (pre.GesClienteId = cli.Id) inner join tra_ordenes_trabajo ot on (pre.TraOrdenTrabajoId = ot.Id) inner join ges_clientes_productos cp on (ot.GesClienteProductoId = cp.Id) inner join gen_estados_presupuestos ep on (pre.GenEstadoPresupuestoId = ep.Id) where pre.FechaHoraCreacion BETWEEN CAST(@FechaInicio AS DATE) AND CAST(@FechaFin AS DATE) order by 1,2,3,4,5,6,8";

                var _params = new
                {
                    FechaInicio = FechaInicio,
                    FechaFin = FechaFin
                };

                var listado = ADB.QueryList<T>(sql, _params);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteEstadoPresupuestoProveedor<T>( string FechaInicio, string FechaFin )
        {
            var t = new Transaction();

            try
            {
                // Unlike ReporteEstadoPresupuesto, left joins keep budgets that have no OT, client
                // or product, with those columns NULL. The creation date comes from the budget,
                // not the OT.
                var sql = "SELECT UPPER(emp.NombreComercial) AS 'Empresa', UPPER(cli.NombreComercial) AS 'Cliente', UPPER(cp.Nombre) AS 'Producto', UPPER(ot.Codigo) AS 'OT',   DATE_FORMAT(pre.FechaHoraCreacion, '%Y-%m-%d') AS 'Fecha_Creacion_Pto',  TIME(pre.FechaHoraCreacion) AS 'Hora_Creacion_pto', UPPER(ot.Referencia) AS 'Referencia_OT', pre.Id AS 'Numero_De_Presupuesto', pret.Nombre AS 'Tipo_De_Presupuesto', pre.TotalActividad AS 'Valor_Total', UPPER(pre.Referencia) AS 'Referencia_PPTO', UPPER(ep.Nombre) AS 'Estado_Presupuesto' FROM pro_presupuestos pre inner join ges_empresas emp on(pre.GesEmpresaId = emp.Id)left join gen_presupuestos_tipos pret on(pre.GenPresupuestoTipoId = pret.Id) left join gen_presupuestos_clasificaciones prec on(pre.GenPresupuestoClasificacionId = prec.Id)left join ges_empresas_centros_costo cc on(pre.GesEmpresaCentroCostoId = cc.Id) left join ges_clientes cli on(pre.GesClienteId = cli.Id)left join tra_ordenes_trabajo ot on(pre.TraOrdenTrabajoId = ot.Id) left join ges_clientes_productos cp on(ot.GesClienteProductoId = cp.Id) inner join gen_estados_presupuestos ep on(pre.GenEstadoPresupuestoId = ep.Id) where pre.FechaHoraCreacion BETWEEN CAST(@FechaInicio AS DATE) AND CAST(@FechaFin AS DATE) order by 1,2,3,4,5,6,8";

                var _params = new
                {
                    FechaInicio = FechaInicio,
                    FechaFin = FechaFin
                };

                var listado = ADB.QueryList<T>(sql, _params);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction Empresas<T>()
        {
            var t = new Transaction();

            try
            {
                var sql = "SELECT * FROM ges_empresas";

                var listado = ADB.QueryList<T>(sql);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction Clientes<T>()
        {
            var t = new Transaction();

            try
            {
                // The result has one row per client, company and active business unit of that
                // company. A client linked to a company with three units appears three times.
                var sql = "SELECT cli.*, emp.NombreComercial as 'Empresa', gesunine.Nombre as 'UnidadNegocio' FROM ges_clientes cli inner join ges_empresas_clientes empCli on (empCli.GesClienteId = cli.Id) inner join ges_empresas emp on (empCli.GesEmpresaId = emp.Id) inner join ges_unidades_negocio gesunine on (emp.Id = gesunine.GesEmpresaId) and gesunine.Estado=1";

                var listado = ADB.QueryList<T>(sql);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction Estadostodos<T>()
        {
            var t = new Transaction();

            try
            {
                // UNION removes duplicate rows. Tipo tags the source table, so ids that repeat
                // across tables stay distinct.
                var sql = "SELECT  'Tipo_OC' as Tipo, genesoc.Id , genesoc.Nombre FROM gen_presupuestos_ordenes_compra_estados as genesoc UNION SELECT 'Tipo_ANT' as Tipo,genesanti.Id , genesanti.Nombre FROM gen_estados_anticipos AS genesanti UNION SELECT 'Tipo_FAC' as Tipo,genfacest.Id , genfacest.Nombre FROM gen_facturas_estados AS genfacest UNION SELECT 'Tipo_PRE' as Tipo,gesestpro.Id , gesestpro.Nombre FROM gen_estados_presupuestos AS gesestpro UNION SELECT 'Tipo_FAC_CLIENTE' as Tipo,gesfaccli.Id , gesfaccli.Nombre FROM gen_facturas_clientes_estados AS gesfaccli ";

                var listado = ADB.QueryList<T>(sql);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction Usuarios<T>()
        {
            var t = new Transaction();

            try
            {
                var sql = "SELECT * FROM ges_usuarios";

                var listado = ADB.QueryList<T>(sql);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction Productos<T>(long idCliente)
        {
            var t = new Transaction();

            try
            {
                var sql = "SELECT * FROM ges_clientes_productos where GesClienteId = " + idCliente;

                var listado = ADB.QueryList<T>(sql);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction EstadoPresupuesto<T>()
        {
            var t = new Transaction();

            try
            {
                var sql = "SELECT * FROM gen_estados_presupuestos";

                var listado = ADB.QueryList<T>(sql);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteFacturasProveedorPendientesxAprobarFinal<T>()
        {
            var t = new Transaction();

            try
            {
                // Only purchase orders in state 3 are listed. The sibling reports differ only in
                // the state id (5, 1, 4).
                var sql = "select emp.NombreComercial AS 'NOMBRE_EMPRESA', cli.NombreComercial AS 'NOMBRE_CLIENTE', ot.Codigo AS 'CODIGO_OT', UPPER(ot.Referencia) AS 'REFERENCIA_OT', cpro.Nombre AS 'NOMBRE_PRODUCTO', pre.Id 'NUMERO_PRESUPUESTO', UPPER(pre.Referencia) AS 'REFERENCIA_PRESUPUESTO', pro.NombreComercial AS 'NOMBRE_PROVEEDOR', oc.Id AS 'NUMERO_OC',  DATE_FORMAT(oc.FechaRadicacion, '%Y-%m-%d') AS 'FECHA_RADICACION', oc.SubTotal AS 'SUBTOTAL_OC', oc.TotalVolumen AS 'TOTAL_VOLUMEN', oc.TotalImpuestos AS 'TOTAL_IMPUESTOS', oc.Total AS 'TOTAL_OC', oce.Nombre AS 'ESTADO_OC' from pro_presupuestos pre inner join pro_presupuestos_ordenes_compras oc on (oc.ProPresupuestoId = pre.Id) inner join ges_empresas emp on (pre.GesEmpresaId = emp.Id) inner join ges_clientes cli on (pre.GesClienteId = cli.Id) inner join tra_ordenes_trabajo ot on (pre.TraOrdenTrabajoId = ot.Id) inner join ges_clientes_productos cpro on (ot.GesClienteProductoId = cpro.Id) inner join ges_proveedores pro on (oc.GesProveedorId = pro.Id) inner join gen_presupuestos_ordenes_compra_estados oce on (oc.GenPresupuestoOrdenCompraEstadoId = oce.Id and oce.Id in (3)) order by 1,2,5,6,7,8,9,15";

                var listado = ADB.QueryList<T>(sql);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteFacturasProveedorPagadasFinal<T>()
        {
            var t = new Transaction();

            try
            {
                var sql = "select emp.NombreComercial AS 'NOMBRE_EMPRESA', cli.NombreComercial AS 'NOMBRE_CLIENTE', ot.Codigo AS 'CODIGO_OT', UPPER(ot.Referencia) AS 'REFERENCIA_OT', cpro.Nombre AS 'NOMBRE_PRODUCTO', pre.Id 'NUMERO_PRESUPUESTO', UPPER(pre.Referencia) AS 'REFERENCIA_PRESUPUESTO', pro.NombreComercial AS 'NOMBRE_PROVEEDOR', oc.Id AS 'NUMERO_OC',  DATE_FORMAT(oc.FechaRadicacion, '%Y-%m-%d') AS 'FECHA_RADICACION', oc.SubTotal AS 'SUBTOTAL_OC', oc.TotalVolumen AS 'TOTAL_VOLUMEN', oc.TotalImpuestos AS 'TOTAL_IMPUESTOS', oc.Total AS 'TOTAL_OC', oce.Nombre AS 'ESTADO_OC' from pro_presupuestos pre inner join pro_presupuestos_ordenes_compras oc on (oc.ProPresupuestoId = pre.Id) inner join ges_empresas emp on (pre.GesEmpresaId = emp.Id) inner join ges_clientes cli on (pre.GesClienteId = cli.Id) inner join tra_ordenes_trabajo ot on (pre.TraOrdenTrabajoId = ot.Id) inner join ges_clientes_productos cpro on (ot.GesClienteProductoId = cpro.Id) inner join ges_proveedores pro on (oc.GesProveedorId = pro.Id) inner join gen_presupuestos_ordenes_compra_estados oce on (oc.GenPresupuestoOrdenCompraEstadoId = oce.Id and oce.Id in (5)) order by 1,2,5,6,7,8,9,15";

                var listado = ADB.QueryList<T>(sql);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteFacturasProveedorPendientesxLlegarFinal<T>()
        {
            var t = new Transaction();

            try
            {
                // There are two NOMBRE_PROVEEDOR aliases (legal and commercial name). Which one a
                // caller's mapping receives depends on column order.
                var sql = "select emp.NombreComercial AS 'NOMBRE_EMPRESA', cli.NombreComercial AS 'NOMBRE_CLIENTE', gpro.NombreLegal AS 'NOMBRE_PROVEEDOR', ot.Codigo AS 'CODIGO_OT', UPPER(ot.Referencia) AS 'REFERENCIA_OT', cpro.Nombre AS 'NOMBRE_PRODUCTO', pre.Id 'NUMERO_PRESUPUESTO', UPPER(pre.Referencia) AS 'REFERENCIA_PRESUPUESTO', pro.NombreComercial AS 'NOMBRE_PROVEEDOR', oc.Id AS 'NUMERO_OC',  DATE_FORMAT(oc.FechaRadicacion, '%Y-%m-%d') AS 'FECHA_RADICACION', oc.SubTotal AS 'SUBTOTAL_OC', oc.TotalVolumen AS 'TOTAL_VOLUMEN', oc.TotalImpuestos AS 'TOTAL_IMPUESTOS', oc.Total AS 'TOTAL_OC' from pro_presupuestos pre inner join pro_presupuestos_ordenes_compras oc on (oc.ProPresupuestoId = pre.Id) inner join ges_empresas emp on (pre.GesEmpresaId = emp.Id) inner join ges_clientes cli on (pre.GesClienteId = cli.Id) inner join tra_ordenes_trabajo ot on (pre.TraOrdenTrabajoId = ot.Id) inner join ges_clientes_productos cpro on (ot.GesClienteProductoId = cpro.Id) inner join ges_proveedores pro on (oc.GesProveedorId = pro.Id) inner join gen_presupuestos_ordenes_compra_estados oce on (oc.GenPresupuestoOrdenCompraEstadoId = oce.Id and oce.Id =1) INNER JOIN ges_proveedores gpro ON (oc.GesProveedorId = gpro.Id) order by 1,2,5,6,7,8,9";

                var listado = ADB.QueryList<T>(sql);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteFacturasProveedorPendientesxPagarFinal<T>()
        {
            var t = new Transaction();

            try
            {
                var sql = "select emp.NombreComercial AS 'NOMBRE_EMPRESA', cli.NombreComercial AS 'NOMBRE_CLIENTE', ot.Codigo AS 'CODIGO_OT', UPPER(ot.Referencia) AS 'REFERENCIA_OT', cpro.Nombre AS 'NOMBRE_PRODUCTO', pre.Id 'NUMERO_PRESUPUESTO', UPPER(pre.Referencia) AS 'REFERENCIA_PRESUPUESTO', pro.NombreComercial AS 'NOMBRE_PROVEEDOR', oc.Id AS 'NUMERO_OC',  DATE_FORMAT(oc.FechaRadicacion, '%Y-%m-%d') AS 'FECHA_RADICACION', oc.SubTotal AS 'SUBTOTAL_OC', oc.TotalVolumen AS 'TOTAL_VOLUMEN', oc.TotalImpuestos AS 'TOTAL_IMPUESTOS', oc.Total AS 'TOTAL_OC', oce.Nombre AS 'ESTADO_OC' from  pro_presupuestos pre  inner join pro_presupuestos_ordenes_compras oc on (oc.ProPresupuestoId = pre.Id) inner join ges_empresas emp on (pre.GesEmpresaId = emp.Id) inner join ges_clientes cli on (pre.GesClienteId = cli.Id) inner join tra_ordenes_trabajo ot on (pre.TraOrdenTrabajoId = ot.Id) inner join ges_clientes_productos cpro on (ot.GesClienteProductoId = cpro.Id) inner join ges_proveedores pro on (oc.GesProveedorId = pro.Id) inner join gen_presupuestos_ordenes_compra_estados oce on (oc.GenPresupuestoOrdenCompraEstadoId = oce.Id and oce.Id in (4)) order by 1,2,5,6,7,8,9,15";

                var listado = ADB.QueryList<T>(sql);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteEmpresasClientesFinal<T>()
        {
            var t = new Transaction();

            try
            {
                var sql = "select ges_clientes.Nit as 'Nit', ges_clientes.NombreLegal as 'Nombre_Legal_Cliente', ges_clientes.Telefonos as 'Telefono_Cliente', par_ciudades.Nombre as 'Ciudad_Cliente', ges_clientes.Direccion as 'Direccion_Cliente',  ges_clientes.CorreoContacto as 'Correo_Contacto', ges_clientes.CorreoGerente as 'Correo_Gererente', ges_clientes.FechaAniversario as 'Fecha_Aniversario_Cliente', ges_clientes.Estado as 'Estado_Cliente', ges_empresas.Id as 'Empresa_Id', ges_empresas.NombreComercial as 'Nombre_Comercial_Empresa', ges_empresas.RazonSocial as 'Razon_Social', ges_empresas.Nit as 'Nit_Empresa', ges_empresas.Direccion as 'Direccion_Empresa', ges_empresas.Telefono as 'Telefono_Empresa', ges_empresas.Correo as 'Correo_Empresa', ciudad_empresa.Nombre as 'Ciudad_Empresa', par_cajas_compensacion.Nombre as 'Caja_Compensacion', DATE_FORMAT(ges_empresas.FechaAniversario, '%Y-%m-%d') as 'Fecha_Aniversario_Empresa' from ges_clientes inner join par_ciudades on par_ciudades.Id  = ges_clientes.ParCiudadId inner join ges_empresas_clientes on ges_empresas_clientes.GesClienteId = ges_clientes.Id inner join ges_empresas on ges_empresas.id = ges_empresas_clientes.GesEmpresaId inner join par_ciudades as ciudad_empresa on ciudad_empresa.Id  = ges_empresas.ParCiudadId inner join par_cajas_compensacion on ges_empresas.ParCajaCompensacionId = par_cajas_compensacion.Id";

                var listado = ADB.QueryList<T>(sql);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteDetalleEmpleadoFinal<T>()
        {
            var t = new Transaction();

            try
            {
                // Children are concatenated into comma lists per person, and names and birth dates
                // are listed in matching order. Only active children are included. Every lookup is
                // an inner join, so a missing reference drops the person.
                var sql = "select ges_personas.Id as 'Id_Persona', ges_personas.Documento as 'Documento_Persona', par_tipos_documento.nombre as 'Tipo_Documento', ges_personas.NombreCompleto as 'Nombre_Completo_Persona', DATE_FORMAT(ges_personas.FechaNacimiento, '%Y-%m-%d') as 'Fecha_Nacimiento_Persona', gen_sexos.Nombre as 'Sexo_Persona', gen_rh.Nombre as 'Rh_Persona', gen_estados_civiles.Nombre as 'Estado_Civil_Persona', ges_personas.Correo as 'Correo_Persona', ges_personas.Direcciones as 'Direccion_Persona', ges_personas.Telefonos as 'Telefono_Persona', ges_personas.Celulares as 'Celulares_Persona', ges_empresas.NombreComercial as 'Empresa_Empleado', ges_unidades_negocio.Nombre as 'Unidad_negocio', ges_areas.Nombre as 'Area_Empleado', ges_cargos.Nombre as 'Cargo_Empleado', par_riesgos_profesionales.Nombre as 'Entidad_Riesgos_Empleado', par_entidades_salud.Nombre as 'Entidad_Salud_Empleado', par_entidades_pension.Nombre as 'Entidad_Pension_Empleado', par_entidades_cesantias.Nombre as 'Entidad_Cesantia_Empleado', DATE_FORMAT(ges_empleados.FechaIngreso, '%Y-%m-%d') as 'Fecha_Ingreso_Empleado', DATE_FORMAT(ges_empleados.FechaRetiro, '%Y-%m-%d') as 'Fecha_Retiro_Empleado', ges_empleados.Extension as 'Extension_Empleado', ges_empleados.CorreoEmpresarial as 'Correo_Empresarial_Empleado', ges_empleados.SalarioBase as 'Salario_Base_Empleado', ges_empleados.BeneficiosNoPrestacionales as'Beneficio_No_Prestacional_Empleado', ges_empleados.BonoAlimentacion as 'Bono_Alimentacion_Empleado', ges_empleados.Otros as 'Otros_Empleado', ges_empleados.UsuarioId as 'Usuario_Id_Empleado', ges_empleados.Estado as 'Estado_Empleado', par_cajas_compensacion.nombre as 'Caja_Compensacion_Empleado', DATE_FORMAT(ges_empleados.FechaPeriodoPrueba, '%Y-%m-%d') as 'Fecha_Periodo_Prueba_Empleado',  DATE_FORMAT(ges_empleados.FechaTerminoContrato, '%Y-%m-%d') as 'Fecha_Termino_Contrato_Empleado', ges_empleados.MotivoRetiro as 'Motivo_Retiro_Empleado', ges_tipos_contratos.Nombre as 'Tipo_Contrato_Empleado', ges_empleados.ObservacionGeneralSalario as 'Observacion_General_Salario_Empleado', GROUP_CONCAT(  ges_empleados_hijos.NombreCompleto )as 'Nombre_Hijos',   GROUP_CONCAT(  DATE_FORMAT(ges_empleados_hijos.FechaNacimiento, '%Y-%m-%d') )as 'Fecha_Nacimiento_Hijos' , ges_personas.Estado as 'Estado_Persona', ges_empleados.NivelEstudio, ges_empleados.Profesion from ges_personas inner join par_tipos_documento on par_tipos_documento.Id= ges_personas.GenTipoDocumentoId inner join gen_sexos on gen_sexos.Id= ges_personas.GenSexoId inner join gen_rh on gen_rh.Id= ges_personas.GenRhId inner join gen_estados_civiles on gen_estados_civiles.Id = ges_personas.GenEstadoCivilId inner join ges_empleados on ges_empleados.GesPersonaId = ges_personas.Id inner join ges_empresas on ges_empresas.Id = ges_empleados.GesEmpresaId inner join ges_unidades_negocio on ges_unidades_negocio.Id= ges_empleados.GesUnidadNegocioId inner join ges_areas on ges_areas.Id= ges_empleados.GesAreaId inner join ges_cargos on ges_cargos.Id= ges_empleados.GesCargoId inner join par_riesgos_profesionales on par_riesgos_profesionales.Id= ges_empleados.ParRiesgoProfesionalId inner join par_entidades_salud on par_entidades_salud.Id =  ges_empleados.ParEntidadSaludId inner join par_entidades_pension on par_entidades_pension.Id = ges_empleados.ParEntidadPensionId inner join par_entidades_cesantias on par_entidades_cesantias.Id = ges_empleados.ParEntidadCesantiaId inner join par_cajas_compensacion on par_cajas_compensacion.Id = ges_empleados.ParCajaCompId inner join ges_tipos_contratos on ges_tipos_contratos.Id = ges_empleados.GesTiposContratoId left join ges_empleados_hijos on ges_empleados.Id = ges_empleados_hijos.GesEmpleadoId and ges_empleados_hijos.Estado=1 group by ges_personas.Id ";

                var listado = ADB.QueryList<T>(sql);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReportePersonalDown<T>()
        {
            var t = new Transaction();

            try
            {
                // Vacation days are DATEDIFF(final, initial). For example, 15 to 25 gives 10. One
                // row appears per leave record, and employees without one get NULL.
                var sql = "select gespers.Documento as 'NDocumento_Empleado' , gespers.NombreCompleto as 'Nombre_Empleado',gesempre.NombreComercial as'Empresa', gesunine.Nombre as 'Unidad_Negocio', DATE_FORMAT(gesemple.FechaIngreso,'%Y-%m-%d') as 'Fecha_Ingreso',IF(gesemple.FechaRetiro IS NOT NULL ,DATEDIFF( DATE_FORMAT(gesemple.FechaRetiro,'%Y-%m-%d'),DATE_FORMAT(gesemple.FechaIngreso,'%Y-%m-%d')),DATEDIFF( DATE_FORMAT(CURDATE(),'%Y-%m-%d'),DATE_FORMAT(gesemple.FechaIngreso,'%Y-%m-%d')) )as 'Dias_Cesantias', gesemple.SalarioBase as 'Salario_Base', gesemple.BeneficiosNoPrestacionales as 'Beneficios_No_Prestacionales',DATEDIFF(DATE_FORMAT(gesemplenove.FechaFinal,'%Y-%m-%d'),DATE_FORMAT(gesemplenove.FechaInicial,'%Y-%m-%d')) as 'Dias_Vacaciones', DATE_FORMAT(gesemplenove.FechaInicial,'%Y-%m-%d') as 'Fecha_Inicial_Vacaciones',DATE_FORMAT(gesemplenove.FechaFinal,'%Y-%m-%d') as 'Fecha_Final_Vacaciones',gesemple.Estado as 'Estado_Empleado' from ges_empleados as gesemple inner join ges_personas gespers on (gespers.Id=gesemple.GesPersonaId) inner join ges_empresas gesempre on (gesempre.Id=gesemple.GesEmpresaId) inner join ges_unidades_negocio gesunine on (gesunine.Id=gesemple.GesUnidadNegocioId) left join ges_empleados_novedades gesemplenove on ( gesemple.Id=gesemplenove.GesEmpleadoId )";

                var listado = ADB.QueryList<T>(sql);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteHorasHombreFinal<T>(string FechaInicio, string FechaFin)
        {
            var t = new Transaction();

            try
            {
                // Hours and costs are summed per group. Two entries of 1.5 h and 2 h with
                // identical grouping keys give TOTAL_HORAS 3.5.
                var sql = "select ca.Nombre AS 'CATEGORIA_ACTIVIDAD', per.NombreCompleto AS 'NOMBRE_EMPLEADO', emp.NombreComercial AS 'NOMBRE_EMPRESA', pta.Nombre AS 'TIPO_DE_ACTIVIDAD', cli.NombreComercial AS 'NOMBRE_CLIENTE', DATE_FORMAT(hh.Fecha, '%Y-%m-%d') AS 'FECHA_REGISTRO', DATE_FORMAT(hh.HoraInicial, '%h:%i %p') AS 'HORA_INICIO', DATE_FORMAT(hh.HoraFinal, '%h:%i %p') AS 'HORA_FIN', ot.Codigo AS 'CODIGO_OT', ot.Referencia AS 'REFERENCIA_OT', pre.Id AS 'NUMERO_PRESUPUESTO', pre.Referencia AS 'REFERENCIA_PRESUPUESTO', SUM(hh.TotalHoras) AS 'TOTAL_HORAS', SUM(hh.CostoHoras) AS 'COSTO_HORAS' from hoh_actividad hh inner join gen_categorias_actividades ca on (hh.GenCategoriaActividadId = ca.Id) inner join ges_usuarios usu on (hh.GesUsuarioId = usu.Id) inner join ges_personas per on (usu.GesPersonaId = per.Id) inner join ges_empresas emp on (hh.GesEmpresaId = emp.Id) inner join par_tipos_actividades pta on (hh.ParTipoActividadId = pta.Id) left join ges_clientes cli on (hh.GesClienteId = cli.Id) left join tra_ordenes_trabajo ot on (hh.TraOtId = ot.Id) left join pro_presupuestos pre on (hh.ProPresupuestoId = pre.Id)" ;
                // The GROUP BY must list every non-aggregated column of the select, in any order,
                // or strict SQL modes reject the query.
                var groupBy = " group by "  +
                           " ca.Nombre," +
                           " per.NombreCompleto," +
                           " emp.NombreComercial," +
                           " pta.Nombre," +
                           " cli.NombreComercial," +
                           " hh.Fecha," +
                           " hh.HoraInicial," +
                           " hh.HoraFinal," +
                           " ot.Codigo," +
                           " ot.Referencia," +
                           " pre.Id," +
                           " pre.Referencia";

                // Both dates are required for the filter. With either one null, all activity rows
                // are grouped.
                if (FechaInicio != null && FechaFin != null)
                {
                    var where = " where hh.Fecha BETWEEN CAST(@FechaInicial AS DATE) AND CAST(@FechaFinal AS DATE)";

                    var _params = new
                    {
                        FechaInicial = FechaInicio,
                        FechaFinal = FechaFin
                    };

                    // The order must be base query, then WHERE, then GROUP BY. Appending the WHERE
                    // after the GROUP BY would be a syntax error.
                    var sql2 = sql + " " + where + " " + groupBy;

                    var listado = ADB.QueryList<T>(sql2, _params);

                    t.State = TransactionState.Ok;
                    t.Message = "Transacción finalizada correctamente.";
                    t.Result = listado;
                }
                else 
                {
                    var sql2 = sql + " " + groupBy;
                    var listado = ADB.QueryList<T>(sql2);

                    t.State = TransactionState.Ok;
                    t.Message = "Transacción finalizada correctamente.";
                    t.Result = listado;
                }
               
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteEstadoPresupuestoFinal<T>(string FechaInicio, string FechaFin)
        {
            var t = new Transaction();

            try
            {
                // Derived columns with a worked case. Take external items of 1,000,000, internal
                // items of 600,000 and ValorComision of 10. Externo_Comision is then 1,100,000.
                // Rentabilidad_Bruta is 400,000 / 1,000,000 = 40.00 %.
                // TotalRentabilidadBrutaComision is 500,000, which is 45.45 % of 1,100,000. Net
                // deducts a flat 7.66 % of Externo_Comision (84,260), giving 415,740 and 37.79 %.
                // MySQL returns NULL for any ratio whose divisor is zero.
                var sql = "SELECT NombreComercial AS 'Empresa', cliente AS 'Cliente',unidadnegocio AS 'UnidadNegocio',productocliente AS 'Producto',codigoot AS 'OT', DATE_FORMAT(fcreacionot, '%Y-%m-%d') AS 'Fecha_Creacion_OT',TIME(hcreacionot) AS 'Hora_Creacion_OT',UPPER(rot) AS 'Referencia_OT', idpre AS 'Numero_De_Presupuesto', tipopre AS 'Tipo_De_Presupuesto', tactividadpre AS 'Valor_Total', UPPER(prerefer) AS 'Referencia_PPTO', estadopre  AS 'Estado_Presupuesto', Grupo AS 'Grupo_Estado_Presupuesto' , SubTotalInternoItems AS 'SubTotal_Interno', SubTotalExternoItems  AS 'SubTotal_Externo', ROUND(RentabilidadBruta, 0) AS 'Total_Rentabilidad_Bruta', ROUND(((RentabilidadBruta / SubTotalExternoItems) * 100), 2) AS 'Rentabilidad_Bruta', ROUND(Externo_Comision - SubTotalInternoItems, 0) AS 'TotalRentabilidadBrutaComision', ROUND((((Externo_Comision - SubTotalInternoItems) / Externo_Comision) * 100),2) AS 'RentabilidadBrutaComision', ROUND(((Externo_Comision - (Externo_Comision * 0.0766)) - SubTotalInternoItems), 0) AS 'TotalRentabilidad_Neta', ROUND(((Externo_Comision - (Externo_Comision * 0.0766)) - SubTotalInternoItems) / (Externo_Comision) * 100, 2) AS 'Rentabilidad_Neta', totalpre AS 'Total_Actividad', DATE_FORMAT(fcreacionpre, '%Y-%m-%d') AS 'Fecha_Creacion_Presupuesto'FROM(SELECT  emp.NombreComercial, cli.NombreComercial AS cliente, gesunine.Nombre as unidadnegocio, cp.Nombre as productocliente, ot.Codigo as codigoot, ot.FechaHoraCreacion as fcreacionot, ot.FechaHoraCreacion as hcreacionot, ot.Referencia as rot, ppto.Id as idpre, pret.Nombre as tipopre, ppto.TotalActividad as tactividadpre, ppto.Referencia as prerefer, ep.Nombre as estadopre, ep.Grupo, ppto.TotalActividad as totalpre, ppto.FechaHoraCreacion as fcreacionpre, ppto.SubTotalAsociados, ppto.SubTotalInterno, ppto.TotalCostoInterno, ppto.SubTotalExterno, ppto.TotalCostoExterno, ppto.TotalCostoInternoConAsociado, ROUND((SubTotalExternoItems - SubTotalInternoItems), 0) AS 'RentabilidadBruta', (SubTotalExternoItems + (SubTotalExternoItems * (ppto.ValorComision / 100))) AS 'Externo_Comision', ppto.PorcentajeUtilidadComercial, gecn.ValorComision, items.SubTotalInternoItems, items.SubTotalExternoItems FROM pro_presupuestos ppto INNER JOIN ges_empresas emp ON(ppto.GesEmpresaId = emp.Id) INNER JOIN gen_presupuestos_tipos pret ON(ppto.GenPresupuestoTipoId = pret.Id) INNER JOIN ges_empresas_centros_costo cc ON(ppto.GesEmpresaCentroCostoId = cc.Id) INNER JOIN ges_clientes cli ON(ppto.GesClienteId = cli.Id) INNER JOIN tra_ordenes_trabajo ot ON(ppto.TraOrdenTrabajoId = ot.Id) INNER JOIN ges_unidades_negocio AS gesunine ON(gesunine.Id = ot.GesUnidadNegocioId) INNER JOIN ges_clientes_productos cp ON(ot.GesClienteProductoId = cp.Id) INNER JOIN gen_estados_presupuestos ep ON(ppto.GenEstadoPresupuestoId = ep.Id) INNER JOIN ges_empresas_clientes_negociaciones gecn ON ppto.GesEmpresaClienteNegociacionId = gecn.Id INNER JOIN(SELECT SUM(CostoInterno) AS SubTotalInternoItems, SUM(SubTotalExterno) AS SubTotalExternoItems, ProPresupuestoId FROM pro_presupuestos_items WHERE Estado = 1 AND pro_presupuestos_items.ProPresupuestoItemId IS NULL GROUP BY ProPresupuestoId) AS items ON items.ProPresupuestoId = ppto.Id AND ppto.FechaHoraCreacion  BETWEEN CAST(@FechaInicio AS DATE) AND CAST(@FechaFin AS DATE) AND ppto.Estado = 1) AS ppto";
                
                var _params = new
                {
                    FechaInicio = FechaInicio,
                    FechaFin = FechaFin
                };

                var listado = ADB.QueryList<T>(sql, _params);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReportePresupuestoGeneralFinal<T>()
        {
            var t = new Transaction();

            try
            {
                // DISTINCT applies to the whole row, not just ppg.Id. Repeated Ids remain whenever
                // any other column differs.
                var sql = "SELECT DISTINCT(ppg.Id) AS Presupuesto_General_Id, ppg.Anio AS Anio, ppgt.Nombre AS Item, ppgd.Valor As Valor, ppgd.Mes As Mes,  ppgtd.PorcentajeAcumulado As Porcentaje_Acumulado, ppgtd.ValorMes As Valor_Mes, emp.NombreComercial AS Empresa FROM ges_presupuestos_generales ppg INNER JOIN ges_presupuestos_generales_detalle ppgd ON ppgd.GesPresupuestoGeneralId = ppg.Id  INNER JOIN ges_presupuestos_generales_porcentajes ppgp ON ppgp.GesPresupuestoGeneralId = ppg.Id  INNER JOIN ges_presupuestos_generales_tarifario ppgt ON ppgt.Id = ppgp.GesPresupuestoGeneralItemId left JOIN ges_presupuestos_generales_tarifario_detalle ppgtd ON ppgtd.GesPresupuestoGeneralId = ppg.Id INNER JOIN ges_empresas emp ON emp.Id = ppg.EmpresaId WHERE ppg.Estado = 1 ";

                var listado = ADB.QueryList<T>(sql);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteTraficoFinal<T>(string FechaInicio, string FechaFin)
        {
            var t = new Transaction();

            try
            {
                // GROUP BY 2, 3, 4 (unit, reference, description) and the OT's id collapse the tasks
                // of the same OT into one row. The task columns then come from an arbitrary task.
                var sql = "SELECT ot.Codigo AS Codigo, gesunine.Nombre AS UnidadNegocio, ot.Referencia AS Referencia, ot.Descripcion AS Descripcion, DATE_FORMAT(ot.FechaHoraCreacion, '%d/%m/%Y') AS Fecha_Hora_Creacion, DATE_FORMAT(ot.FechaHora, '%H:%i') AS Fecha_Hora, ot.CostoHoras AS Costo_Horas, ot.TotalHoras AS Total_Horas, eot.Nombre AS Estado, eot.Sigla AS Sigla, tar.Numero As Numero, persDir.NombreCompleto AS 'Director', persEje.NombreCompleto AS 'Ejecutivo', persCre.NombreCompleto AS 'Usuario_Creador', DATE_FORMAT(tar.FechaEntrega, '%d/%m/%Y') AS Fecha_Entrega, DATE_FORMAT(tar.HoraEntrega, '%H:%i') AS Hora_Entrega, tar.Descripcion, cli.NombreComercial AS Cliente, emp.NombreComercial AS Empresa, dt.Nombre AS Departamento FROM tra_ordenes_trabajo ot INNER JOIN gen_estados_ordenes_trabajo eot ON ot.GenEstadoOrdenTrabajoId = eot.Id LEFT JOIN ges_unidades_negocio  gesunine on (gesunine.Id= ot.GesUnidadNegocioId) INNER JOIN tra_tareas tar ON tar.TraOrdenTrabajoId = ot.Id INNER JOIN ges_clientes cli ON ot.GesClienteId = cli.Id INNER JOIN ges_empresas emp ON ot.GesEmpresaId = emp.Id inner join ges_usuarios_directores usrDir on (ot.GesUsuarioDirectorId = usrDir.GesUsuarioDirectorId) inner join ges_usuarios usr on (usrDir.GesUsuarioId = usr.Id) inner join ges_personas persDir on (usr.GesPersonaId = persDir.Id) inner join ges_usuarios usrEje on (ot.GesUsuarioEjecutivoId = usrEje.Id) inner join ges_personas persEje on (usrEje.GesPersonaId = persEje.Id) inner join ges_usuarios usrCre on (ot.GesUsuarioId = usrCre.Id) inner join ges_personas persCre on (usrCre.GesPersonaId = persCre.Id) INNER JOIN ges_deptos_trafico dt ON tar.GesDeptoTraficoId = dt.Id AND ot.Estado = 1 WHERE ot.FechaHoraCreacion BETWEEN CAST(@FechaInicio AS DATE) AND CAST(@FechaFin AS DATE) GROUP BY 2, 3, 4, ot.Id";


                var _params = new
                {
                    FechaInicio = FechaInicio,
                    FechaFin = FechaFin
                };

                var listado = ADB.QueryList<T>(sql, _params);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReportePPTOExternoProveedorFinal<T>(long? idPpto, long? version)
        {
            var t = new Transaction();

            try
            {
                // Each tax total is the budget commission times the rate over 100. For example,
                // 200,000 at 19 gives 38,000.
                var sql = "SELECT pi.Nombre AS Impuesto, ((pp.TotalComisionPresupuesto * ppi.Valor) / 100) AS Total FROM pro_presupuestos_impuestos ppi INNER JOIN par_impuestos pi ON pi.Id = ppi.ParImpuestoId INNER JOIN pro_presupuestos pp ON pp.Id = ppi.ProPresupuestoId WHERE ppi.Estado = 1 AND ppi.ProPresupuestoId = @PresupuestoId";

                // Both ids go to every query. Statements that do not reference
                // @PresupuestoVersionId ignore it.
                var queryParams = new
                {
                    PresupuestoId = idPpto,
                    PresupuestoVersionId = version
                };

                var docImpuestos = ADB.QueryList<T>(sql, queryParams);

                var sqlDocPlazos = "SELECT pi.Nombre AS Impuesto, ((pp.TotalComisionPresupuesto * ppi.Valor) / 100) AS Total FROM pro_presupuestos_impuestos ppi INNER JOIN par_impuestos pi ON pi.Id = ppi.ParImpuestoId INNER JOIN pro_presupuestos pp ON pp.Id = ppi.ProPresupuestoId WHERE ppi.Estado = 1 AND ppi.ProPresupuestoId = @PresupuestoId";

                var docPlazos = ADB.QueryList<T>(sqlDocPlazos, queryParams);

                // obtiene la informacion del encabezado del presupuesto externo
                var sqlHeader = "SELECT prop.Id AS PresupuestoId, prop.ProPresupuestoVersionId AS PresupuestoVersionId, ppv.VersionInterna, ppv.VersionExterna, ge.NombreComercial AS Empresa, ge.Nit AS EmpresaNit, ge.Logo AS EmpresaLogo, prop.GesEmpresaId AS EmpresaId, gpt.Nombre AS Tipo, gpc.Nombre AS Clasificacion, gecc.Nombre AS CentroCosto, gc.NombreComercial AS Cliente, gcp.Nombre AS Producto, tot.Codigo AS OrdenTrabajo, gpe.NombreCompleto AS Ejecutivo, CONCAT (gtc.Nombre, ' - ', gecn.ValorComision) AS Comision, prop.Referencia AS Referencia, DATE_FORMAT(prop.FechaVigenciaInicial, '%d/%m/%Y') AS VigenciaInicial, DATE_FORMAT(prop.FechaVigenciaFinal, '%d/%m/%Y') AS VigenciaFinal, prop.NumeroAprobacion AS NumeroAprobacion, prop.LugarEjecucion AS LugarEjecucion, prop.DirigidoA AS DirigidoA, gep.Nombre As Estado, prop.GenEstadoPresupuestoId AS EstadoId, DATE_FORMAT(prop.FechaHora, '%d/%m/%Y %r') AS FechaHoraUltimaModificacion, prop.Volumen AS Volumen, prop.SubTotalExterno AS SubTotalExterno, prop.TotalValoresNoComisionables AS TotalValoresNoComisionables, prop.TotalCostosFinancierosMasImpuestos AS TotalCostosFinancierosMasImpuestos, prop.TotalCostoExterno AS TotalCostoExterno, ppi.TotalImpuestosExternos as TotalImpuestosExternos, prop.TotalComisionPresupuesto AS TotalComisionPresupuesto, prop.TotalImpuestosComisionPresupuesto AS TotalImpuestosComisionPresupuesto, prop.NotaLegal AS NotaLegal, prop.CentroCostoCliente AS CentroCostoCliente, prop.IdentificadorCliente AS IdentificadorCliente, (prop.TotalComisionPresupuesto + prop.TotalImpuestosComisionPresupuesto + prop.SubTotalExterno + ppi.TotalImpuestosExternos - prop.TotalValoresNoComisionables) AS Total FROM pro_presupuestos prop  INNER JOIN pro_presupuestos_versiones ppv ON ppv.Id = prop.ProPresupuestoVersionId  INNER JOIN ges_empresas ge ON ge.Id = prop.GesEmpresaId  INNER JOIN gen_presupuestos_tipos gpt ON gpt.Id = prop.GenPresupuestoTipoId INNER JOIN gen_presupuestos_clasificaciones gpc ON gpc.Id = prop.GenPresupuestoClasificacionId  INNER JOIN ges_empresas_centros_costo gecc ON gecc.Id = prop.GesEmpresaCentroCostoId  INNER JOIN ges_clientes gc ON gc.Id = prop.GesClienteId  INNER JOIN tra_ordenes_trabajo tot ON tot.Id = prop.TraOrdenTrabajoId  INNER JOIN ges_clientes_productos gcp ON gcp.Id = tot.GesClienteProductoId  LEFT JOIN ges_usuarios gue ON gue.Id = tot.GesUsuarioEjecutivoId   LEFT JOIN ges_personas gpe ON gpe.Id = gue.GesPersonaId  INNER JOIN ges_empresas_clientes_negociaciones gecn ON gecn.Id = prop.GesEmpresaClienteNegociacionId  INNER JOIN gen_tipos_comisiones gtc ON gtc.Id = gecn.GenTipoComisionId INNER JOIN gen_estados_presupuestos gep ON gep.Id = prop.GenEstadoPresupuestoId INNER JOIN ( SELECT SUM(TotalImpuestosExternos) AS TotalImpuestosExternos, ProPresupuestoId, ProPresupuestoVersionId  FROM pro_presupuestos_items  WHERE Estado = 1 GROUP BY ProPresupuestoId, ProPresupuestoVersionId  ) ppi ON ppi.ProPresupuestoId = prop.Id and ppi.ProPresupuestoVersionId = prop.ProPresupuestoVersionId WHERE prop.Id = @PresupuestoId  LIMIT 1";

                var docHeader = ADB.QueryList<T>(sqlHeader, queryParams);

                // obtiene los items del detalle del presupuesto externo
                var sqlItems = "SELECT p.Orden, p.Grupo, p.Nombre, p.Cantidad AS Cantidad, p.Dias AS Dias, CASE  WHEN p.DescripcionExterna IS NULL THEN p.DescripcionInterna WHEN p.DescripcionExterna = '' THEN p.DescripcionInterna ELSE p.DescripcionExterna END AS DescripcionExterna, p.ValorUnitarioExterno AS ValorUnitarioExterno, p.SubTotalExterno AS SubTotalExterno, p.TotalImpuestosExternos AS TotalImpuestosExternos, p.CostoExterno AS CostoExterno, gp.NombreComercial AS Proveedor  FROM pro_presupuestos_items p  LEFT JOIN ges_proveedores gp ON gp.Id = p.GesProveedorId WHERE p.ProPresupuestoId = @PresupuestoId AND p.ProPresupuestoVersionId = @PresupuestoVersionId AND p.ProPresupuestoItemId IS NULL  AND p.Estado = 1 ORDER BY p.Orden ASC";
                
                var docItems = ADB.QueryList<T>(sqlItems, queryParams);

                // The result is an anonymous object, so callers reach Impuestos, Header, Plazos
                // and Items by property name.
                var _resultado = new 
                {
                    Impuestos = docImpuestos,
                    Header = docHeader,
                    Plazos = docImpuestos,
                    Items = docItems
                };

                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
                t.Result = _resultado;
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReportePPTOInternoFinal<T>(long? idPpto, long? version)
        {
            var t = new Transaction();

            try
            {
                var queryParams = new
                {
                    PresupuestoId = idPpto,
                    PresupuestoVersionId = version
                };

                // Descriptions are cut to the first 500 characters. Child items are included here,
                // unlike the external report.
                var sql = "SELECT p.Orden, p.Grupo, p.Nombre, p.Cantidad, p.Dias, SUBSTRING(p.DescripcionInterna, 1, 500) AS DescripcionInterna, p.ValorUnitarioInterno, p.SubTotalInterno, p.TotalImpuestosInternos, SUBSTRING(p.DescripcionExterna,1,500) AS DescripcionExterna, p.ValorUnitarioExterno, p.SubTotalExterno, p.TotalImpuestosExternos, p.CostoExterno, p.PorcentajeAnticipo, pro.NombreComercial AS Proveedor, p.RentabilidadParcial, p.PorcentajeRentabilidadParcial  FROM pro_presupuestos_items p  LEFT JOIN ges_proveedores pro ON pro.Id = p.GesProveedorId WHERE p.ProPresupuestoId = @PresupuestoId AND p.ProPresupuestoVersionId = @PresupuestoVersionId  AND p.Estado = 1  ORDER BY p.Orden ASC, p.Grupo ASC, p.Nombre ASC ";

                var docItems = ADB.QueryList<T>(sql, queryParams);

                // The header does not depend on the version parameter. It always describes the
                // budget's current version.
                var sqlHeader = "SELECT prop.Id AS PresupuestoId, prop.ProPresupuestoVersionId AS PresupuestoVersionId, ppv.VersionInterna, ppv.VersionExterna, ge.NombreComercial AS Empresa, ge.Nit AS EmpresaNit, ge.Logo AS EmpresaLogo, prop.GesEmpresaId AS EmpresaId, gpt.Nombre AS Tipo, gpc.Nombre AS Clasificacion, gecc.Nombre AS CentroCosto, gc.NombreComercial AS Cliente, gcp.Nombre AS Producto, tot.Codigo AS OrdenTrabajo, gpe.NombreCompleto AS Ejecutivo, CONCAT (gtc.Nombre, ' - ', gecn.ValorComision) AS Comision, prop.Referencia AS Referencia, DATE_FORMAT(prop.FechaVigenciaInicial, '%d/%m/%Y') AS VigenciaInicial, DATE_FORMAT(prop.FechaVigenciaFinal, '%d/%m/%Y') AS VigenciaFinal, prop.NumeroAprobacion AS NumeroAprobacion, prop.LugarEjecucion AS LugarEjecucion, prop.DirigidoA AS DirigidoA, gep.Nombre As Estado, prop.GenEstadoPresupuestoId AS EstadoId, DATE_FORMAT(prop.FechaHora, '%d/%m/%Y %r') AS FechaHoraUltimaModificacion, prop.Volumen AS Volumen, prop.SubTotalExterno AS SubTotalExterno, prop.TotalValoresNoComisionables AS TotalValoresNoComisionables, prop.TotalCostoExterno AS TotalCostoExterno, prop.TotalValoresComisionables, prop.TotalValoresNoComisionables, prop.TotalExcedenteAsociados, prop.TotalCostosEjecucion, prop.TotalComisionPresupuesto, prop.TotalActividad, prop.RentabilidadBruta, prop.UtilidadComercial, prop.TotalVolumen, prop.TotalImpuestos, prop.Factoring, prop.TotalCostosFinancierosMasImpuestos, prop.UtilidadFinal FROM pro_presupuestos prop  INNER JOIN pro_presupuestos_versiones ppv ON ppv.Id = prop.ProPresupuestoVersionId  INNER JOIN ges_empresas ge ON ge.Id = prop.GesEmpresaId  INNER JOIN gen_presupuestos_tipos gpt ON gpt.Id = prop.GenPresupuestoTipoId  INNER JOIN gen_presupuestos_clasificaciones gpc ON gpc.Id = prop.GenPresupuestoClasificacionId  INNER JOIN ges_empresas_centros_costo gecc ON gecc.Id = prop.GesEmpresaCentroCostoId  INNER JOIN ges_clientes gc ON gc.Id = prop.GesClienteId  INNER JOIN tra_ordenes_trabajo tot ON tot.Id = prop.TraOrdenTrabajoId  INNER JOIN ges_clientes_productos gcp ON gcp.Id = tot.GesClienteProductoId  LEFT JOIN ges_usuarios gue ON gue.Id = tot.GesUsuarioEjecutivoId  LEFT JOIN ges_personas gpe ON gpe.Id = gue.GesPersonaId  INNER JOIN ges_empresas_clientes_negociaciones gecn ON gecn.Id = prop.GesEmpresaClienteNegociacionId  INNER JOIN gen_tipos_comisiones gtc ON gtc.Id = gecn.GenTipoComisionId  INNER JOIN gen_estados_presupuestos gep ON gep.Id = prop.GenEstadoPresupuestoId  WHERE prop.Id = @PresupuestoId  LIMIT 1";

                var docHeader = ADB.QueryList<T>(sqlHeader, queryParams);

                var _resultado = new
                {
                    Items = docItems,
                    Header = docHeader
                };

                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
                t.Result = _resultado;
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteEmpresaClienteFinal<T>()
        {
            var t = new Transaction();

            try
            {
                var sql = "SELECT emp.NombreComercial AS 'Nombre_Comercial', emp.RazonSocial AS 'Razon_Social', emp.Nit AS 'Nit', emp.Direccion AS 'Direccion', emp.Telefono AS 'Telefono', emp.Correo AS 'Correo', emp.ParCiudadId AS 'PCiudad', emp.FechaAniversario AS 'Fecha_Aniversario', emp.Logo AS 'Logo', emp.NotaLegalGeneral AS 'Nota_Legal_General', emp.NotaLegalOC AS 'Nota_Lega_lOC', emp.NotaLegalOP AS 'Nota_Lega_lOP', cli.NombreLegal AS 'Nombre_Legal', cli.Nit AS 'Nit_Cliente',  cli.NombreComercial AS 'Nombre_Comercial',  cli.Telefonos AS 'Telefonos', cli.Direccion AS 'Direccion', cli.CorreoContacto AS 'Correo_Contacto', cli.CorreoGerente AS 'Correo_Gerente', cli.FechaAniversario AS 'Fecha_Aniversario',ciu.Nombre AS 'Ciudad'FROM ges_empresas emp inner join ges_empresas_clientes empCli on (empCli.GesEmpresaId = emp.Id)inner join ges_clientes cli on (cli.Id = empCli.GesClienteId)inner join par_ciudades ciu on (ciu.Id = emp.ParCiudadId)where emp.Estado = 1 and  cli.Estado = 1";

                var listado = ADB.QueryList<T>(sql);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteProveedorFinal<T>()
        {
            var t = new Transaction();

            try
            {
                // DISTINCT covers the whole row, so a supplier linked to two companies still
                // appears twice.
                var sql = "SELECT distinct(pro.NombreLegal) as 'NombreLegal', pro.NombreComercial as 'NombreComercial', pro.Nit as 'Nit', pro.Direccion as 'Direccion', pro.Telefono as 'Telefono',pro.Correo as 'Correo', pro.Telefono as 'Telefono', pro.FechaConstitucion as 'FechaConstitucion',  emp.NombreComercial as 'Empresa' FROM ges_proveedores pro inner join ges_empresas_proveedores empPro on (empPro.GesProveedorId = pro.Id) inner join ges_empresas emp on (empPro.GesEmpresaId = emp.Id)";

                var listado = ADB.QueryList<T>(sql);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReportePptoGeneralFinal<T>()
        {
            var t = new Transaction();

            try
            {
                var sql = "SELECT pptoGen.Anio as 'Año', emp.NombreComercial as 'Empresa', pptoGenDet.Valor as 'Valor por Mes' , pptoGenDet.Mes as 'Mes', pptoGenTar.Nombre as 'Nombre' FROM ges_presupuestos_generales pptoGen INNER JOIN ges_empresas emp ON emp.Id = pptoGen.EmpresaId INNER JOIN ges_presupuestos_generales_detalle pptoGenDet ON pptoGenDet.GesPresupuestoGeneralId = pptoGen.Id INNER JOIN ges_presupuestos_generales_tarifario pptoGenTar ON pptoGenTar.Id = pptoGenDet.GesPresupuestoGeneralItemId where pptoGen.Estado = 1";

                var listado = ADB.QueryList<T>(sql);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteFacturasProveedorPendientesxPagarTemporal<T>()
        {
            var t = new Transaction();

            try
            {
                // The supplier comes from the company-supplier link, not from the purchase order.
                // Every supplier of the company is paired with each order in state 5, and DISTINCT
                // removes only exact duplicates.
                var sql = "select DISTINCT (pro.NombreComercial) AS 'NOMBRE_PROVEEDOR', emp.NombreComercial AS 'NOMBRE_EMPRESA', cli.NombreComercial AS 'NOMBRE_CLIENTE', ot.Codigo AS 'CODIGO_OT', UPPER(ot.Referencia) AS 'REFERENCIA_OT', cpro.Nombre AS 'NOMBRE_PRODUCTO', pre.Id 'NUMERO_PRESUPUESTO', UPPER(pre.Referencia) AS 'REFERENCIA_PRESUPUESTO', oc.Id AS 'NUMERO_OC',   DATE_FORMAT(oc.FechaRadicacion, '%Y-%m-%d') AS 'FECHA_RADICACION',  oc.SubTotal AS 'SUBTOTAL_OC',  oc.TotalVolumen AS 'TOTAL_VOLUMEN',  oc.TotalImpuestos AS 'TOTAL_IMPUESTOS',  oc.Total AS 'TOTAL_OC',  oce.Nombre AS 'ESTADO_OC'  from pro_presupuestos pre  inner join pro_presupuestos_ordenes_compras oc on (oc.ProPresupuestoId = pre.Id)  inner join ges_empresas emp on (pre.GesEmpresaId = emp.Id)  inner join ges_empresas_proveedores empPro on (empPro.GesEmpresaId = emp.Id)  inner join ges_proveedores pro on (empPro.GesProveedorId = pro.Id)  inner join ges_clientes cli on (pre.GesClienteId = cli.Id)  inner join tra_ordenes_trabajo ot on (pre.TraOrdenTrabajoId = ot.Id) inner join ges_clientes_productos cpro on (ot.GesClienteProductoId = cpro.Id)  inner join gen_presupuestos_ordenes_compra_estados oce on (oc.GenPresupuestoOrdenCompraEstadoId = oce.Id and oce.Id in (5))";

                var listado = ADB.QueryList<T>(sql);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteEstadoOtPPTO<T>(string Ot)
        {
            var t = new Transaction();
             try
            {
                // Only tasks whose Numero is all digits are listed, and rows are grouped per task
                // number. Responsible users (assignment type 1) and assigned users (type 2) are
                // joined into comma lists. The IF without ELSE yields NULL, which GROUP_CONCAT
                // skips.
                var sql = "SELECT  empresa.NombreComercial as Empresa,OT.Id as IdOT, OT.Codigo as CodigoOT,OT.Referencia as ReferenciaOT, cliente.NombreComercial as Cliente , gesclipro.Nombre AS Producto , estadoOT.Nombre as EstadoOT , OT.FechaHoraCreacion as FechaCreacionOt, pers.NombreCompleto as Director,persEje.NombreCompleto as Ejecutivo, tratarea.Numero as NumeroTarea, tratarea.Titulo as TareaTitulo, deptraf.Nombre as DepartamentoTrafico, if(trafin.GenTareaEstadoId=3, tratareafin.Nombre,tratareaE.Nombre) as TareaEstado ,  DATE_FORMAT (tratarea.FechaHoraCreacion, '%Y-%m-%d') as FechaCreacionTarea , DATE_FORMAT(tratarea.FechaEntrega, '%Y-%m-%d') as 'FechaEntrega', TIME(tratarea.HoraEntrega) as 'HoraEntrega', gesunine.Nombre as UnidadNegocio, group_concat( if ( trausu.GenTareaTipoAsignacionId=1,gesper.Nombrecompleto, null  )) as 'Responsable', group_concat( if ( trausu.GenTareaTipoAsignacionId=2,gesper.Nombrecompleto, null  ) )as 'Asignado' from  tra_ordenes_trabajo as OT inner join gen_estados_ordenes_trabajo estadoOT on (estadoOT.Id = OT.GenEstadoOrdenTrabajoId) inner join ges_usuarios usu on(OT.GesUsuarioDirectorId = usu.Id) inner join ges_personas pers on(usu.GesPersonaId = pers.Id) inner join ges_usuarios usuEje on(OT.GesUsuarioEjecutivoId = usuEje.Id) inner join ges_personas persEje on(usuEje.GesPersonaId = persEje.Id)  left join tra_tareas tratarea on (tratarea.TraOrdenTrabajoId= OT.Id) left join tra_tareas trafin on (tratarea.Id = trafin.TraTareaPadreId and trafin.GenTareaEstadoId=3)left join gen_tareas_estados tratareaE on ( tratareaE.Id = tratarea.GenTareaEstadoId)left join gen_tareas_estados tratareafin on ( tratareafin.Id = trafin.GenTareaEstadoId)left join ges_deptos_trafico deptraf on ( deptraf.Id = tratarea.GesDeptoTraficoId) left join tra_tareas_usuarios trausu on (tratarea.Id = trausu.TraTareaId)left join ges_usuarios gesusuares on (gesusuares.Id = trausu.GesUsuarioId )left join ges_personas gesper on (gesper.Id = gesusuares.GesPersonaId ) inner join ges_empresas empresa on (OT.GesEmpresaId=empresa.id) inner join ges_clientes cliente on (cliente.Id= OT.GesClienteId) LEFT join ges_clientes_productos gesclipro on(OT.GesClienteProductoId = gesclipro.Id) left join ges_unidades_negocio gesunine on (OT.GesUnidadNegocioId = gesunine.Id)  where OT.Id=@ot and tratarea.Numero REGEXP '^[0-9]+$'  group by tratarea.Numero order by tratarea.Numero";
                

                var _params = new
                {
                    ot = Ot
                };

                var listado = ADB.QueryList<T>(sql, _params);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteTareaXOt<T>(string Ot)
        {
            var t = new Transaction();
            try
              
            {
                // The task list is matched by OT code, not by id.
                var sql = "select tto.Codigo, tta.TraOrdenTrabajoId, tta.Numero, tta.Titulo, tta.Descripcion, per.NombreCompleto as 'Enviado_por', gte.Nombre as 'Estado_tarea', DATE_FORMAT(tta.FechaEntrega, '%Y-%m-%d') as 'FechaEntrega', TIME(tta.HoraEntrega) as 'HoraEntrega'from tra_tareas tta inner join tra_ordenes_trabajo tto on (tto.Id = tta. TraOrdenTrabajoId) inner join ges_usuarios usu on (tta.GesUsuarioId = usu.Id) INNER JOIN gen_tareas_estados gte ON gte.Id = tta.GenTareaEstadoId INNER JOIN ges_personas per ON usu.GesPersonaId = per.Id  where tto.Codigo = @ot";

                var _params = new
                {
                    ot = Ot
                };

                var listado = ADB.QueryList<T>(sql, _params);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteFacturacionUnoAUnoObjet<T,P>(string FechaInicio, string FechaFin)
        {
            var t = new Transaction();

            try
            {
                // All four queries share one WHERE on ppto.FechaHoraCreacion. Each base query must
                // therefore end with the pro_presupuestos alias ppto joined in, and must have no
                // WHERE of its own.
                var sql = "SELECT ppto.id as No_Presupuesto, cli.NombreComercial as Nombre_del_Cliente, ot.Codigo as Codigo_OT, emp.NombreComercial as Empresa, pti.Nombre as Tipo_Presupuesto, DATE_FORMAT(ppto.FechaVigenciaInicial, '%Y-%m-%d') AS 'Vigencia_Inicial', DATE_FORMAT(ppto.FechaVigenciaFinal, '%Y-%m-%d') AS 'Vigencia_Final', ppto.Referencia AS 'Referencia_Presupuesto', epre.Nombre AS 'Estado_Presupuesto'  FROM pro_presupuestos  as ppto  inner join ges_clientes cli on(ppto.GesClienteId = cli.Id) inner join ges_empresas emp on(ppto.GesEmpresaId = emp.Id) inner join gen_estados_presupuestos epre on(ppto.GenEstadoPresupuestoId = epre.Id) inner join tra_ordenes_trabajo ot on(ppto.TraOrdenTrabajoId = ot.Id) inner join gen_presupuestos_tipos pti on(ppto.GenPresupuestoTipoId = pti.Id) " ;

                // Total_Legalizado sums settlement values per advance inside the derived table.
                // The date filter applies outside, so every advance is aggregated before
                // filtering.
                var sqlAnticipos = "SELECT anticipos.* FROM (SELECT ppa.ProPresupuestoId, ppa.Id as No_Anticipo, usr.UserName, DATE_FORMAT(ppa.FechaEsperaAnticipo, '%Y-%m-%d') AS 'Fecha_Anticipo', DATE_FORMAT(ppa.FechaLegalizacion, '%Y-%m-%d') AS 'Fecha_Legalizacion', ppa.ValorTotalBruto as Valor_Anticipo , sum(ppl.TotalValor) as Total_Legalizado FROM pro_presupuestos_anticipos ppa LEFT JOIN pro_presupuestos_legalizaciones ppl on ppl.ProPresupuestoAnticipoId = ppa.Id   left join ges_usuarios as usr on (usr.Id = ppa.GesUsuarioId) group by ppa.Id) as anticipos INNER JOIN pro_presupuestos ppto ON anticipos.ProPresupuestoId = ppto.Id " ;

                var sqlFacturacionCliente = "SELECT ProPresupuestoId, pfc.ProPresupuestoId,  pfc.NumeroFactura as Numero_Factura_Cliente, DATE_FORMAT(pfc.FechaFactura, '%Y-%m-%d') as Fecha_Factura_Cliente, pfc.ValorFacturaSinIva as Valor_Factura_Sin_Iva,  " +
                    "pfc.ValorTotalFactura as Valor_Factura, pfc.GesUsuarioId,   DATE_FORMAT(pfc.FechaHora, '%Y-%m-%d') as FechaHora " +
                    "FROM pro_facturas_clientes pfc  INNER JOIN pro_presupuestos ppto ON pfc.ProPresupuestoId = ppto.Id ";

                // Supplier invoices are inner-joined, so purchase orders without a document are
                // absent. Each payment adds a row.
                var sqlFacturacionProveedor = "SELECT poc.id, poc.Total as Total_OC,  DATE_FORMAT(profa.FechaDocumento, '%Y-%m-%d') AS Fecha_Documento, profa.NumeroDocumento, pfpp.TotalFactura, pfpp.TotalDescuentos, pfpp.TotalPago, DATE_FORMAT(pfpp.FechaPago, '%Y-%m-%d') as FechaPago,   " +
                   "poc.ProPresupuestoId,  oce.Nombre as Estado_OC,  prov.NombreComercial as Proveedor,  DATE_FORMAT(poc.FechaRadicacion, '%Y-%m-%d') as FechaRadicacion,  DATE_FORMAT(poc.FechaVigenciaFinal, '%Y-%m-%d') as FechaVigenciaFinal,  " +
                   "poc.SubTotal, poc.Total    FROM  pro_presupuestos_ordenes_compras poc   INNER JOIN ges_proveedores prov on (prov.id = poc.GesProveedorId)  INNER JOIN gen_presupuestos_ordenes_compra_estados  oce on oce.Id = poc.GenPresupuestoOrdenCompraEstadoId  " +
                   "INNER JOIN pro_presupuestos ppto ON poc.ProPresupuestoId = ppto.Id  left JOIN  pro_facturas_pagos_proveedores pfpp on (pfpp.ProOrdenCompraId = poc.Id)   inner join pro_facturas profa ON profa.ProPresupuestoOrdenCompraId = poc.Id ";

                var where = "where ppto.FechaHoraCreacion BETWEEN CAST(@FechaInicial AS DATE) AND CAST(@FechaFinal AS DATE) ";
                //traer datos
                var _sql = sql + " " +  where ;
                var _sqlAnticipos = sqlAnticipos + " " + where ;
                var _sqlFacturacionCliente = sqlFacturacionCliente + " " + where ;
                var _sqlFacturacionProveedor = sqlFacturacionProveedor + " " + where + " ";
                
                var _params = new
                {
                    FechaInicial = FechaInicio,
                    FechaFinal = FechaFin
                };

                var listado = ADB.QueryList<T>(_sql, _params);
                var listadoAnticipos = ADB.QueryList<T>(_sqlAnticipos, _params);
                var listadoFactClientes = ADB.QueryList<T>(_sqlFacturacionCliente, _params);
                var listadoFactProveedores = ADB.QueryList<T>(_sqlFacturacionProveedor, _params);

                // The four lists are independent. Callers relate them through the budget id
                // columns (No_Presupuesto and ProPresupuestoId).
                t.Result = new { Presupuestos = listado, Anticipos = listadoAnticipos, FacturacionClientes = listadoFactClientes, FacturacionProveedores = listadoFactProveedores };
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteAnticipoLegalizacionesDesembolsado<T>()
        {
            var t = new Transaction();

            try
            {
                // Only settlements in state 5 are listed. As in the other advance report, the
                // WHERE on le drops advances without a settlement.
                var sql = "select ant.Id AS 'Numero_de_Anticipo', ant.ProPresupuestoId AS 'Numero_de_Presupuesto', DATE_FORMAT(ant.FechaCreacion, '%Y-%m-%d') AS 'Fecha_Creacion_Anticipo', ant.Observacion AS 'Descripcion_Anticipo', ant.ValorTotalBruto AS 'Valor_Bruto_Anticipo', ant.ValorImpuestos AS 'Valor_Impuestos_Anticipo', ant.ValorTotalNeto AS 'Valor_Total_Neto_Anticipo', ant.ValorDesembolsado AS 'Valor_Desembolsado_Anticipo', eant.Nombre AS 'Estado_Anticipo', le.Id AS 'Numero_de_Legalizacion', leg.NumeroFactura AS 'Numero_Factura_Legalizacion', leg.Concepto AS 'Concepto_Legalizacion', leg.Valor AS 'Valor_Bruto_Legalizacion', leg.Impuestos AS 'Valor_Impuestos_Legalizacion', leg.TotalLegalizacion AS 'Valor_Total_Legalizacion', DATE_FORMAT(leg.FechaFactura, '%Y-%m-%d') AS 'Fecha_de_Factura', leg.Nit AS 'NIT_Beneficiario', leg.Beneficiario AS 'Nombre_Beneficiario', eleg.Nombre AS 'Estado_Legalizacion', usu.UserName AS 'Usuario_Solicita', per.NombreCompleto AS 'Nombre_Usuario' from pro_presupuestos_anticipos ant inner join ges_usuarios usu on (ant.GesUsuarioId = usu.Id) inner join gen_estados_anticipos eant on (ant.GenAnticipoEstadoId = eant.Id) left join ges_personas per on (usu.GesPersonaId = per.Id) left join pro_presupuestos_anticipos_legalizaciones leg on (ant.Id = leg.ProPresupuestoAnticipoId) left join pro_presupuestos_legalizaciones le on (leg.ProLegalizacionId = le.Id) left join gen_estados_legalizaciones eleg on (le.GenLegalizacionEstadoId = eleg.Id) where le.GenLegalizacionEstadoId = 5";
                
                var listado = ADB.QueryList<T>(sql);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteOtBloqueo<T>(string FechaInicio, string FechaFin)
        {
            var t = new Transaction();

            try
            {
                    var sql = "";

                if (FechaInicio != null && FechaFin != null)
                {
                     // Counts are grouped by state name, so two states sharing a name are merged.
                     sql = "select count(tra_ordenes_trabajo.id) as Total, gen_estados_ordenes_trabajo.Nombre as Estado from tra_ordenes_trabajo inner join gen_estados_ordenes_trabajo on gen_estados_ordenes_trabajo.Id = tra_ordenes_trabajo.GenEstadoOrdenTrabajoId where  tra_ordenes_trabajo.FechaHoraCreacion BETWEEN CAST(@FechaInicio AS DATE) AND CAST(@FechaFin AS DATE) group by gen_estados_ordenes_trabajo.Nombre;";
                    var _params = new
                    {
                        FechaFin = FechaFin,
                        FechaInicio = FechaInicio

                    };
                    var listado = ADB.QueryList<T>(sql, _params);

                    t.Result = listado;
                    t.State = TransactionState.Ok;
                    t.Message = "Transacción finalizada correctamente.";

                }
                else
                {

                     sql = "select count(tra_ordenes_trabajo.id) as Total, gen_estados_ordenes_trabajo.Nombre as Estado from tra_ordenes_trabajo inner join gen_estados_ordenes_trabajo on gen_estados_ordenes_trabajo.Id = tra_ordenes_trabajo.GenEstadoOrdenTrabajoId group by gen_estados_ordenes_trabajo.Nombre;";

                    var listado = ADB.QueryList<T>(sql);

                    t.Result = listado;
                    t.State = TransactionState.Ok;
                    t.Message = "Transacción finalizada correctamente.";
                }
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteOtBloqueoR<T>(string FechaInicio, string FechaFin)
        {
            var t = new Transaction();

            try
            {
                var sql = "";

                if (FechaInicio != null && FechaFin != null)
                {
                    // Only OTs in state 1 are counted, one count for each Bloqueo value.
                    sql = "select count(tra_ordenes_trabajo.id) as Total, tra_ordenes_trabajo.Bloqueo from tra_ordenes_trabajo where tra_ordenes_trabajo.GenEstadoOrdenTrabajoId = 1 and tra_ordenes_trabajo.FechaHoraCreacion BETWEEN CAST(@FechaInicio AS DATE) AND CAST(@FechaFin AS DATE) group by Bloqueo;";
                    var _params = new
                    {
                        FechaFin = FechaFin,
                        FechaInicio = FechaInicio

                    };
                    var listado = ADB.QueryList<T>(sql, _params);

                    t.Result = listado;
                    t.State = TransactionState.Ok;
                    t.Message = "Transacción finalizada correctamente.";

                }
                else
                {

                    sql = "select count(tra_ordenes_trabajo.id) as Total, tra_ordenes_trabajo.Bloqueo from tra_ordenes_trabajo where tra_ordenes_trabajo.GenEstadoOrdenTrabajoId = 1 group by Bloqueo";

                    var listado = ADB.QueryList<T>(sql);

                    t.Result = listado;
                    t.State = TransactionState.Ok;
                    t.Message = "Transacción finalizada correctamente.";
                }
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteOtBloqueoRR<T>(string FechaInicio, string FechaFin)
        {
            var t = new Transaction();

            try
            {
                var sql = "";

                if (FechaInicio != null && FechaFin != null)
                {
                    // This counts budgets per state name. The range bound is midnight of FechaFin.
                    sql = "select count(*) as Total  , gen_estados_presupuestos.Nombre from pro_presupuestos inner join gen_estados_presupuestos on  gen_estados_presupuestos.id = pro_presupuestos.GenEstadoPresupuestoId where  pro_presupuestos.FechaHoraCreacion BETWEEN CAST(@FechaInicio AS DATE) AND CAST(@FechaFin AS DATE)  group by  gen_estados_presupuestos.Nombre;";
                    var _params = new
                    {
                        FechaFin = FechaFin,
                        FechaInicio = FechaInicio

                    };
                    var listado = ADB.QueryList<T>(sql, _params);

                    t.Result = listado;
                    t.State = TransactionState.Ok;
                    t.Message = "Transacción finalizada correctamente.";

                }
                else
                {

                    sql = "select count(*) as Total  , gen_estados_presupuestos.Nombre from pro_presupuestos inner join gen_estados_presupuestos on  gen_estados_presupuestos.id = pro_presupuestos.GenEstadoPresupuestoId group by  gen_estados_presupuestos.Nombre;";

                    var listado = ADB.QueryList<T>(sql);

                    t.Result = listado;
                    t.State = TransactionState.Ok;
                    t.Message = "Transacción finalizada correctamente.";
                }
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteAnticipoLegalizacionesObjet<T>(string FechaInicio, string FechaFin)
        {
            var t = new Transaction();

            try
            {
                var sql = "SELECT cli.NombreComercial as Nombre_del_Cliente, ot.Codigo as Codigo_OT, emp.NombreComercial as Epresa, pti.Nombre as Tipo_Presupuesto, DATE_FORMAT(ppto.FechaVigenciaInicial, '%Y-%m-%d') AS 'Vigencia_Inicial', DATE_FORMAT(ppto.FechaVigenciaFinal, '%Y-%m-%d') AS 'Vigencia_Final', ppto.Referencia AS 'Referencia_Presupuesto', epre.Nombre AS 'Estado_Presupuesto'  FROM pro_presupuestos  as ppto  inner join ges_clientes cli on(ppto.GesClienteId = cli.Id) inner join ges_empresas emp on(ppto.GesEmpresaId = emp.Id) inner join gen_estados_presupuestos epre on(ppto.GenEstadoPresupuestoId = epre.Id) inner join tra_ordenes_trabajo ot on(ppto.TraOrdenTrabajoId = ot.Id) inner join gen_presupuestos_tipos pti on(ppto.GenPresupuestoTipoId = pti.Id) ";

                // SELECT * across joined tables returns same-named columns (such as Id) from each
                // table. Which one maps to a member depends on column order.
                var sqlAnticipos = "SELECT * FROM pro_presupuestos_anticipos ppa INNER JOIN pro_presupuestos ppto ON ppa.ProPresupuestoId = ppto.Id ";

                var sqlLegalizacionesPpto = "SELECT * FROM pro_presupuestos_legalizaciones ppl INNER JOIN pro_presupuestos_anticipos ppa ON ppl.ProPresupuestoAnticipoId = ppa.Id INNER JOIN pro_presupuestos ppto ON ppa.ProPresupuestoId = ppto.Id ";

                // As in the other object report, the WHERE filters on the budget's creation date,
                // so each base query must expose the alias ppto.
                var where = "where ppto.FechaHoraCreacion BETWEEN CAST(@FechaInicial AS DATE) AND CAST(@FechaFinal AS DATE) ";
                //traer datos
                var _sql = sql + " " + where;
                var _sqlAnticipos = sqlAnticipos + " " + where ;
                var _sqlLegalizacionesPpto = sqlLegalizacionesPpto + " " + where;
                
                var _params = new
                {
                    FechaInicial = FechaInicio,
                    FechaFinal = FechaFin
                };

                var _presupuestos = ADB.QueryList<T>(_sql, _params);
                var listadoAnticipos = ADB.QueryList<T>(_sqlAnticipos, _params);
                var listadoLegalizacionesPpto = ADB.QueryList<T>(_sqlLegalizacionesPpto, _params);

                t.Result = new { Presupuestos = _presupuestos, Anticipos = listadoAnticipos, LegalizacionesPpto = listadoLegalizacionesPpto };
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteGeneral<T>(int Id, string FechaInicio, string FechaFin)
        {
            var t = new Transaction();
            var sql = "";
            var groupBy = "";
            try
            {
                var check = "SELECT * FROM pro.rep_reportes where Id = @Id";
                var pId = new { Id = Id };
                // Only a positive value leads on to the report query. Otherwise Result stays
                // unset, yet State is still set to Ok below, so callers get Ok with no rows.
                var item = ADB.Query<int>(check, pId);

                if (item > 0)
                {
                    var sql0 = "SELECT * FROM rep_reportes where Id = @Id";
                    var p0 = new { Id = Id };
                    var result = ADB.QueryList<T>(sql0, p0);
                    var wCampo = "";

                    // Each row overwrites sql and wCampo, so if several rows share the Id, the
                    // last one read wins.
                    foreach (T k in result)
                    {
                        dynamic dyn = k;
                        // The stored query has a WHERE clause appended to it when dates are given.
                        // It must therefore end in its FROM/JOIN part, with no WHERE, GROUP BY or
                        // ORDER BY of its own.
                        sql = dyn.Consulta;
                        wCampo = dyn.Campo;
                    }

                    // The text is named groupBy but holds a WHERE clause on the stored column. It is
                    // appended verbatim after the stored query.
                    groupBy = " where " + wCampo + " BETWEEN CAST(@FechaInicial AS DATE) AND CAST(@FechaFinal AS DATE)";

                    // All three values must be non-null for the filtered form. If any one is
                    // missing, the stored query runs unfiltered and with no parameters.
                    if (FechaInicio != null && FechaFin != null && wCampo != null)
                    {
                        var _params = new
                        {
                            FechaInicial = FechaInicio,
                            FechaFinal = FechaFin
                        };

                        var sqlWhere = sql + " " + groupBy;

                        var listado = ADB.QueryList<T>(sqlWhere, _params);

                        t.Result = listado;
                    }
                    else 
                    {
                        var listado = ADB.QueryList<T>(sql);

                        t.Result = listado;
                    }
                }
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteFacturacionMes<T>(string FechaInicio, string FechaFin)
        {
            var t = new Transaction();
            var sql = "";
            var groupBy = "";
            try
            {
                // groupBy is always "" here and never null. The branch therefore depends only on
                // both dates being present.
                if (FechaInicio != null && FechaFin != null && groupBy != null)
                {
                    var _params = new
                    {
                        FechaInicial = FechaInicio,
                        FechaFinal = FechaFin
                    };

                     // MesFactura is the invoice date cut to year-month, for example 2023-07. It
                     // gives callers a key for totalling by month. Invoices whose state name is
                     // 'Cancelada' are left out.
                     var sqlFacturacion = "SELECT  em.NombreComercial as Empresa, gesunine.Nombre as UnidadNegocio ,traor.Codigo ,DATE_FORMAT(f.FechaFactura, '%Y-%m') AS MesFactura, e.Nombre as Estado, DATE_FORMAT(f.FechaFactura, '%Y-%m-%d') AS FechaFactura, c.NombreComercial,f.ValorFacturaSinIva, f.ValorIvaFactura, f.ValorTotalFactura, f.ValorTotalPagoCliente, f.NumeroFactura from pro_facturas_clientes f inner join ges_clientes c on f.GesClienteId = c.Id inner join gen_facturas_clientes_estados e on e.Id = f.GenFacturaClienteEstadoId inner join ges_empresas em on em.Id =  f.GesEmpresaId inner join tra_ordenes_trabajo traor on f.TraOrdenTrabajoId=traor.Id left join ges_unidades_negocio gesunine on (traor.GesUnidadNegocioId = gesunine.Id) where f.FechaFactura   BETWEEN CAST(@FechaInicial AS DATE) AND CAST(@FechaFinal AS DATE) and e.Nombre!='Cancelada'";

                    var listado = ADB.QueryList<T>(sqlFacturacion, _params);

                    t.Result = listado;
                }
                else
                {
                    // With no dates given, this query returns every client invoice, cancelled ones
                    // included, and has no OT or business-unit columns.
                    sql = "SELECT  em.NombreComercial as Empresa,  DATE_FORMAT(f.FechaFactura, '%Y-%m') AS MesFactura, e.Nombre as Estado,   DATE_FORMAT(f.FechaFactura, '%Y-%m-%d') AS FechaFactura, c.NombreComercial, f.ValorFacturaSinIva, f.ValorIvaFactura, f.ValorTotalFactura, f.ValorTotalPagoCliente, f.NumeroFactura from pro_facturas_clientes  f inner join ges_clientes c on f.GesClienteId = c.Id inner join gen_facturas_clientes_estados e on e.Id = f.GenFacturaClienteEstadoId  inner join ges_empresas em on em.Id =  f.GesEmpresaId ";

                    var listado = ADB.QueryList<T>(sql);

                    t.Result = listado;
                }
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }
            return t;
        }

        public Transaction ReporteOT<T>(string FechaInicio, string FechaFin)
        {
            var t = new Transaction();

            try
            {
                var sql = "SELECT  empresa.NombreComercial as Empresa, OT.Codigo as CodigoOT,OT.Id as IdOT,OT.Referencia as ReferenciaOT, cliente.NombreComercial as Cliente ,gesclipro.Nombre AS Producto , estadoOT.Nombre as EstadoOT , DATE_FORMAT(OT.FechaHoraCreacion, '%Y-%m-%d') as FechaCreacionOt, pers.NombreCompleto as Director, persEje.NombreCompleto as Ejecutivo , gesunine.Nombre as UnidadNegocio from  tra_ordenes_trabajo as OT  inner join gen_estados_ordenes_trabajo estadoOT on (estadoOT.Id = OT.GenEstadoOrdenTrabajoId) inner join ges_usuarios usu on(OT.GesUsuarioDirectorId = usu.Id) inner join ges_personas pers on(usu.GesPersonaId = pers.Id) inner join ges_usuarios usuEje on(OT.GesUsuarioEjecutivoId = usuEje.Id) inner join ges_personas persEje on(usuEje.GesPersonaId = persEje.Id) inner join ges_empresas empresa on (OT.GesEmpresaId=empresa.id) inner join ges_clientes cliente on (cliente.Id= OT.GesClienteId) LEFT join ges_clientes_productos gesclipro on(OT.GesClienteProductoId = gesclipro.Id) left join ges_unidades_negocio gesunine on (OT.GesUnidadNegocioId = gesunine.Id) where OT.FechaHoraCreacion BETWEEN CAST(@FechaInicio AS DATE) AND CAST(@FechaFin AS DATE)";
               
                var _params = new
                {
                    FechaInicio = FechaInicio,
                    FechaFin = FechaFin
                };

                var listado = ADB.QueryList<T>(sql, _params);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteHistoricoItems<T>(long? idPresupuesto, long? proPresupuestoVersion)
        {
            var t = new Transaction();

            try
            {
                var sql = "SELECT proitemhis.ProPresupuestoItemInicialId, proitemhis.Orden, proitemhis.ProPresupuestoId,proitemhis.ProPresupuestoVersionId, proitemhis.ProPresupuestoItemId,proitemhis.Comisionable,proitemhis.Mandato,proitemhis.ProPresupuestoOrdenProduccionId, proitemhis.ProPresupuestoOrdenCompraId,proitemhis.Grupo,proitemhis.Nombre,proitemhis.DescripcionInterna,gesprovee.NombreComercial, proitemhis.Cantidad,proitemhis.Dias,proitemhis.ValorUnitarioInterno,proitemhis.SubTotalInterno, proitemhis.TotalImpuestosInternos,proitemhis.PorcentajeAnticipo,proitemhis.TotalImpuestoAnticipo, proitemhis.Volumen,proitemhis.TotalVolumen,proitemhis.CostoInterno,proitemhis.DescripcionExterna, proitemhis.ValorUnitarioExterno,proitemhis.SubTotalExterno,proitemhis.TotalImpuestosExternos, proitemhis.CostoExterno,proitemhis.PorcentajeRentabilidadParcial,proitemhis.RentabilidadParcial, proitemhis.CantidadAsociados,proitemhis.SubTotalAsociados,proitemhis.TotalCostoAsociados FROM pro_presupuestos_items_historico as proitemhis left join ges_proveedores as gesprovee on (gesprovee.Id =proitemhis.GesProveedorId) where proitemhis.ProPresupuestoId=@IdPresupuesto and proitemhis.ProPresupuestoVersionId= @ProPresupuestoVersion";

                var queryParams = new
                {
                    IdPresupuesto = idPresupuesto,
                    ProPresupuestoVersion = proPresupuestoVersion
                };

                var listado = ADB.QueryList<T>(sql, queryParams);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteHistoricoPresupuesto<T>(long? idPresupuesto)
        {
            var t = new Transaction();

            try
            {
                var sql = "SELECT prover.Id, prover.ProPresupuestoId,prover.VersionInterna,prover.VersionExterna,genestpre.Nombre, prover.SubTotalAsociados,prover.SubTotalInterno, prover.TotalCostoInterno, prover.SubTotalExterno, prover.TotalCostoExterno, prover.TotalCostoInternoConAsociado,prover.TotalCostoInterno,prover.TotalCostoExterno, prover.TotalRentabilidadBruta,prover.TotalRentabilidadNeta, prover.TotalValoresComisionables, prover.TotalExcedenteAsociados, prover.TotalActividad, prover.UtilidadComercial,prover.TotalVolumen,prover.TotalImpuestos,prover.Factoring, prover.AnticiposInteresesBancarios, prover.TotalCostosFinancierosMasImpuestos,prover.UtilidadFinal,prover.ObservacionAprobacion,prover.FechaHoraCreacion, prover.FechaHora,prover.TotalImpuestosComisionPresupuesto FROM pro_presupuestos_versiones as prover inner join gen_estados_presupuestos as genestpre on (genestpre.Id=prover.GenEstadoPresupuestoId) where ProPresupuestoId=@IdPresupuesto";

                var queryParams = new
                {
                    IdPresupuesto = idPresupuesto
                };

                var listado = ADB.QueryList<T>(sql, queryParams);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteFacturacion<T>( string FechaInicio, string FechaFin )
        {
            var t = new Transaction();

            try
            {
                // The WHERE on procli.FechaFactura discards rows where the left-joined invoice is
                // NULL. Only budgets with an invoice in states 1, 3 or 4 dated in the range
                // appear.
                var sql = "SELECT gesempre.NombreComercial as 'Empresa', gesunine.Nombre as 'UnidadNegocio', gescli.NombreComercial as 'Cliente',traor.Codigo as 'Codigo_Ot', gesper.NombreCompleto as 'Ejecutivo', propres.Id as 'Numero_Presupuesto',genprecla.Nombre as 'Clasificacion_PPto', propre.TotalActividad as 'Total_Cliente', if ( genespresupuesto.Grupo='Presupuesto_Facturado',SUM( procli.ValorFacturaSinIva),0) as 'Presupuesto_Facturado', if ( propres.GenEstadoPresupuestoId=21,ABS(propres.TotalActividad-procli.ValorFacturaSinIva), if (genespresupuesto.Grupo = 'Presupuesto_Aprobado',SUM(propres.TotalActividad),0)) as 'Presupuesto_Aprobado', if (genespresupuesto.Grupo = 'Presupuesto_Pendiente_Aprobar', SUM(propre.TotalActividad),0) as 'Presupuesto_Pendiente_Aprobar', if (genespresupuesto.Grupo = 'Presupuesto_Propuesta', SUM(propre.TotalActividad),0) as 'Presupuesto_Propuesta', if (genespresupuesto.Grupo = 'Presupuesto_Cancelado', SUM(propre.TotalActividad),0) as 'Presupuesto_Cancelado' FROM pro_presupuestos_versiones propre inner join pro_presupuestos propres on (propre.ProPresupuestoId= propres.Id and propre.Id=propres.ProPresupuestoVersionId) inner join tra_ordenes_trabajo as traor on(propres.TraOrdenTrabajoId = traor.Id) inner join ges_usuarios as gesusu on(traor.GesUsuarioEjecutivoId = gesusu.Id) inner join ges_personas as gesper on(gesusu.GesPersonaId = gesper.Id) inner join ges_clientes gescli on(propres.GesClienteId = gescli.Id)inner join gen_presupuestos_clasificaciones genprecla on(propres.GenPresupuestoClasificacionId = genprecla.Id) inner join gen_estados_presupuestos genespresupuesto on(propres.GenEstadoPresupuestoId = genespresupuesto.Id) inner join ges_empresas as gesempre on(traor.GesEmpresaId = gesempre.Id) inner join ges_unidades_negocio as gesunine on(gesunine.Id = traor.GesUnidadNegocioId) left join pro_facturas_clientes procli on (propres.Id = procli.ProPresupuestoId and procli.GenFacturaClienteEstadoId in (1,3,4) ) WHERE procli.FechaFactura BETWEEN CAST(@FechaInicial AS DATE) AND CAST(@FechaFinal AS DATE) group by propre.Id" ;

                var _params = new
                {
                    FechaInicial = FechaInicio,
                    FechaFinal = FechaFin
                };

                var listado = ADB.QueryList<T>(sql, _params);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteFacturacionListado<T>( string FechaInicio, string FechaFin, string cliente, string grupo)
        {
            var t = new Transaction();

            try
            {
                // Client and group are exact equality matches on NombreComercial and Grupo text. A
                // differing spelling or case-sensitive collation returns nothing.
                var sql = "SELECT gesempre.NombreComercial as 'Empresa', gesunine.Nombre as 'UnidadNegocio', gescli.NombreComercial as 'Cliente', traor.Codigo as 'Codigo_Ot',gesper.NombreCompleto as 'Ejecutivo', propre.Id as 'Numero_Presupuesto', genprecla.Nombre as 'Clasificacion_PPto', propre.TotalCostoExterno as 'Total_Cliente', if ( genespresupuesto.Grupo='Presupuesto_Facturado',SUM( propre.TotalCostoExterno),0) as 'Presupuesto_Facturado', if (genespresupuesto.Grupo = 'Presupuesto_Aprobado',SUM(propre.TotalCostoExterno),0) as 'Presupuesto_Aprobado', if (genespresupuesto.Grupo = 'Presupuesto_Pendiente_Aprobar', SUM(propre.TotalCostoExterno),0) as 'Presupuesto_Pendiente_Aprobar', if (genespresupuesto.Grupo = 'Presupuesto_Propuesta', SUM(propre.TotalCostoExterno),0) as 'Presupuesto_Propuesta', if (genespresupuesto.Grupo = 'Presupuesto_Cancelado', SUM(propre.TotalCostoExterno),0) as 'Presupuesto_Cancelado' FROM pro_presupuestos propre inner join tra_ordenes_trabajo as traor on(propre.TraOrdenTrabajoId = traor.Id) inner join ges_usuarios as gesusu on(traor.GesUsuarioEjecutivoId = gesusu.Id) inner join ges_personas as gesper on(gesusu.GesPersonaId = gesper.Id) inner join ges_clientes gescli on(propre.GesClienteId = gescli.Id) inner join gen_presupuestos_clasificaciones genprecla on(propre.GenPresupuestoClasificacionId = genprecla.Id) inner join gen_estados_presupuestos genespresupuesto on(propre.GenEstadoPresupuestoId = genespresupuesto.Id) inner join ges_empresas as gesempre on(traor.GesEmpresaId = gesempre.Id) inner join ges_unidades_negocio as gesunine on(gesunine.Id = traor.GesUnidadNegocioId) WHERE propre.FechaHoraCreacion BETWEEN CAST(@FechaInicial AS DATE) AND CAST(@FechaFinal AS DATE) and gescli.NombreComercial=@Cliente and genespresupuesto.Grupo=@GrupoPresupuesto group by propre.Id ";

                var _params = new
                {
                    FechaInicial = FechaInicio,
                    FechaFinal = FechaFin,
                    Cliente = cliente,
                    GrupoPresupuesto = grupo
                };

                var listado = ADB.QueryList<T>(sql, _params);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }
        public Transaction ListadoPresupuestosGeneral<T>()
        {
            var t = new Transaction();

            try
            {
                var sql = "SELECT gesprengen.Id as 'Id_PptoGen', gesprengen.Anio, gesemp.NombreComercial from ges_presupuestos_generales as gesprengen inner join  ges_empresas as gesemp on gesemp.Id = gesprengen.EmpresaId where gesprengen.Estado=1 ";

                var listado = ADB.QueryList<T>(sql);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ListadoGruposPGeneral<T>(long? idPresupuestoG)
        {
            var t = new Transaction();

            try
            {
                // This pivots the months. Each detail row fills exactly one month column and
                // leaves the rest at 0. For example, Mes = 3 with Valor 500 gives Marzo 500.
                // Callers sum by item to get the full year.
                var sql = "SELECT pregen.Id, pretariGrup.Nombre AS 'Grupo',pretari.Nombre AS'Item',preta.ValorMes,preta.PorcentajeAcumulado, if ( gendet.Mes=1, gendet.Valor,0) as 'Enero', if ( gendet.Mes=2, gendet.Valor,0) as 'Febrero', if ( gendet.Mes=3, gendet.Valor,0) as 'Marzo', if ( gendet.Mes=4, gendet.Valor,0) as 'Abril', if ( gendet.Mes=5, gendet.Valor,0) as 'Mayo', if ( gendet.Mes=6, gendet.Valor,0) as 'Junio', if ( gendet.Mes=7, gendet.Valor,0) as 'Julio', if ( gendet.Mes=8, gendet.Valor,0) as 'Agosto', if ( gendet.Mes=9, gendet.Valor,0) as 'Septiembre', if ( gendet.Mes=10, gendet.Valor,0) as 'Octubre', if ( gendet.Mes=11, gendet.Valor,0) as 'Noviembre', if ( gendet.Mes=12, gendet.Valor,0) as 'Diciembre' FROM process.ges_presupuestos_generales AS pregen INNER JOIN ges_presupuestos_generales_tarifario_detalle AS preta ON (pregen.Id = preta.GesPresupuestoGeneralId AND preta.Estado=1) INNER JOIN ges_presupuestos_generales_tarifario pretari ON pretari.Id = preta.GesPresupuestoGeneralItemId AND pretari.Estado= 1  INNER JOIN ges_presupuestos_generales_tarifario pretariGrup ON pretari.GesPresupuestoGeneralGrupoId = pretariGrup.Id AND pretariGrup.GesPresupuestoGeneralGrupoId IS NULL LEFT JOIN ges_presupuestos_generales_detalle gendet on gendet.GesPresupuestoGeneralItemId = pretari.Id and gendet.GesPresupuestoGeneralId = pregen.Id and gendet.Estado=1 WHERE pregen.Id=@IdPresupuestoG";

                var _params = new
                {
                    IdPresupuestoG = idPresupuestoG
                };

                var listado = ADB.QueryList<T>(sql, _params);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction EmpleadosPreGen<T>()
        {
            var t = new Transaction();

            try
            {
                // This is the same as ReportePersonalDown plus the job title, and only for
                // employees with Estado = 1.
                var sql = "select gespers.Documento as 'NDocumento_Empleado' , gescargos.Nombre as 'Cargo', gespers.NombreCompleto as 'Nombre_Empleado',gesempre.NombreComercial as'Empresa', gesunine.Nombre as 'Unidad_Negocio', DATE_FORMAT(gesemple.FechaIngreso,'%Y-%m-%d') as 'Fecha_Ingreso',IF(gesemple.FechaRetiro IS NOT NULL ,DATEDIFF( DATE_FORMAT(gesemple.FechaRetiro,'%Y-%m-%d'),DATE_FORMAT(gesemple.FechaIngreso,'%Y-%m-%d')),DATEDIFF( DATE_FORMAT(CURDATE(),'%Y-%m-%d'),DATE_FORMAT(gesemple.FechaIngreso,'%Y-%m-%d')) )as 'Dias_Cesantias', gesemple.SalarioBase as 'Salario_Base', gesemple.BeneficiosNoPrestacionales as 'Beneficios_No_Prestacionales',DATEDIFF(DATE_FORMAT(gesemplenove.FechaFinal,'%Y-%m-%d'),DATE_FORMAT(gesemplenove.FechaInicial,'%Y-%m-%d')) as 'Dias_Vacaciones', DATE_FORMAT(gesemplenove.FechaInicial,'%Y-%m-%d') as 'Fecha_Inicial_Vacaciones',DATE_FORMAT(gesemplenove.FechaFinal,'%Y-%m-%d') as 'Fecha_Final_Vacaciones',gesemple.Estado as 'Estado_Empleado' from ges_empleados as gesemple inner join ges_personas gespers on (gespers.Id=gesemple.GesPersonaId) inner join ges_empresas gesempre on (gesempre.Id=gesemple.GesEmpresaId) inner join ges_unidades_negocio gesunine on (gesunine.Id=gesemple.GesUnidadNegocioId)  inner join ges_cargos gescargos on (gescargos.Id=gesemple.GesCargoId) left join ges_empleados_novedades gesemplenove on ( gesemple.Id=gesemplenove.GesEmpleadoId ) where gesemple.Estado=1 ";

                var listado = ADB.QueryList<T>(sql);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteUsuariosApi<T>()
        {
            var t = new Transaction();

            try
            {
                // Only active company, department and unit links are joined. DISTINCT in
                // GROUP_CONCAT stops those joins from repeating names within each list.
                var sql = "SELECT gesusu.GesPersonaId, gesusu.UserName AS Nombre_Usuario, gp.NombreCompleto AS Nombre_Persona, GROUP_CONCAT(DISTINCT ge.NombreComercial) AS Empresas_Usuario, GROUP_CONCAT(DISTINCT gdt.Nombre) AS DepartamentoT_Usuario, GROUP_CONCAT(DISTINCT gun.Nombre) AS UnidadesN_Usuario, gesusu.Estado FROM ges_usuarios AS gesusu INNER JOIN ges_personas gp ON gesusu.GesPersonaId = gp.Id LEFT JOIN ges_usuarios_empresas gue ON gue.GesUsuarioId = gesusu.Id and gue.Estado = 1 LEFT JOIN ges_empresas ge ON gue.GesEmpresaId = ge.Id LEFT JOIN ges_usuarios_deptos_trafico gudt ON gudt.GesUsuarioId = gesusu.Id and gudt.Estado = 1 LEFT JOIN ges_deptos_trafico gdt ON  gudt.GesDeptoTraficoId = gdt.Id LEFT JOIN ges_usuarios_unidades_negocio guun ON guun.GesUsuarioId = gesusu.Id and guun.Estado = 1 LEFT JOIN ges_unidades_negocio gun ON guun.GesUnidadNegocioId = gun.Id GROUP BY gesusu.Id ";

                var listado = ADB.QueryList<T>(sql);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteClientesApi<T>()
        {
            var t = new Transaction();

            try
            {
                // Product and company lists are de-duplicated with DISTINCT, because the two left
                // joins multiply each other's rows.
                var sql = "SELECT  gc.NombreComercial AS Nombre_Cliente, gc.Nit, gc.Direccion, gc.Telefonos,group_concat( distinct gcp.Nombre ) as Productos, group_concat( distinct ge.NombreComercial ) as Nombre_Empresa, gc.Estado FROM ges_clientes gc LEFT JOIN ges_clientes_productos gcp ON gcp.GesClienteId = gc.Id LEFT JOIN ges_empresas_clientes gec ON gec.GesClienteId = gc.Id LEFT JOIN ges_empresas ge ON ge.Id = gec.GesEmpresaId group by gc.Id";

                var listado = ADB.QueryList<T>(sql);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        public Transaction ReporteProveedoresApi<T>()
        {
            var t = new Transaction();

            try
            {
                // DiaPago and Ciudad come from one of the joined rows of the group. With several
                // company links, the DiaPago shown comes from one of them.
                var sql = " SELECT  gp.NombreComercial AS Nombre_Proveedor, gp.Nit, gp.Direccion, gp.Telefono, gp.Correo, gp.CorreoGerente, DATE_FORMAT (gp.FechaConstitucion , '%Y-%m-%d') AS FechaConstitucion, gep.DiaPago, group_concat( DISTINCT ge.NombreComercial ) AS Nombre_Empresa, pc.Nombre AS Ciudad, gp.Estado FROM ges_proveedores gp LEFT JOIN ges_empresas_proveedores gep ON gep.GesProveedorId = gp.Id LEFT JOIN ges_empresas ge ON ge.Id = gep.GesEmpresaId LEFT JOIN par_ciudades pc ON pc.Id = gp.ParCiudadId GROUP BY gp.Id ";

                var listado = ADB.QueryList<T>(sql);

                t.Result = listado;
                t.State = TransactionState.Ok;
                t.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }
    }
}
