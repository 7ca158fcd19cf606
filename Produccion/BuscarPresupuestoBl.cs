/*
 * Lists active budgets for one user as a paged grid, narrowed by an optional category filter and a
 * free-text search. The constructor stores a session object whose Id is used as the user in the
 * query. The method first builds a count query, then runs a row query only when that count is
 * positive. The rows, the count and the status come back in a Transaction instead of being thrown.
 */
using PPE.Utils;
using System;
using System.Collections.Generic;
using BL.Gestion;
using BL.General;
namespace BL.Produccion
{
    public class BuscarPresupuestoBl
    {
        /// <summary>
        /// Read through dynamic for its Id property. A null session or one without Id throws inside
        /// the try, so the failure ends up in the returned Message.
        /// </summary>
        private object _sesion = null;


        public BuscarPresupuestoBl(object sesion = null)
        {
            _sesion = sesion;
        }

        /// <summary>
        /// Rows are mapped onto T, so T should have properties that match the column aliases in the
        /// row query's SELECT.
        /// </summary>
        public Transaction ListarOpcionesPorFiltro<T>(long opcion, long filtro, RequestDT request)
        {
            ///<summary>
            /// opcion: variable usada para filtrar el sql por ordenTrabajo, id del presupuesto, estado del presupuesto o tipo de presupuesto.
            /// filtro: variable que utilizara para buscar en el sql opciones relacionadas a ciertos id.
            ///</summary>
            var trans = new Transaction();
            try
            {
                var recordsFiltered = "SELECT COUNT(DISTINCT(pp.Id))";
                // Only active rows are joined. The budget's work order must reach the user through
                // one of three grants: client-wide (product null), for the product (subproduct
                // null), or for the exact subproduct. The budget's company must also be linked to
                // the user. Several grants can match one budget, so both queries use DISTINCT on
                // pp.Id.
                var from = "FROM pro_presupuestos pp INNER JOIN pro_presupuestos_versiones ppv ON ppv.Id = pp.ProPresupuestoVersionId AND ppv.ProPresupuestoId = pp.Id AND ppv.Estado = 1 INNER JOIN tra_ordenes_trabajo tot ON tot.Id = pp.TraOrdenTrabajoId INNER JOIN ges_clientes_productos gcp ON gcp.Id = tot.GesClienteProductoId AND gcp.Estado = 1 INNER JOIN ges_empresas empresa ON empresa.Id = pp.GesEmpresaId AND empresa.Estado = 1 INNER JOIN ges_clientes cliente  ON cliente.Id = pp.GesClienteId AND cliente.Estado = 1 INNER JOIN gen_estados_presupuestos est ON pp.GenEstadoPresupuestoId = est.Id AND est.Estado = 1 INNER JOIN gen_presupuestos_tipos tipos ON tipos.Id = pp.GenPresupuestoTipoId INNER JOIN ges_usuarios_clientes ucli ON ((tot.GesClienteId = ucli.GesClienteId AND ucli.GesClienteProductoId IS NULL) OR (tot.GesClienteId = ucli.GesClienteId AND ucli.GesClienteProductoId = tot.GesClienteProductoId AND ucli.GesClienteSubProductoId IS NULL) OR (tot.GesClienteId = ucli.GesClienteId AND ucli.GesClienteProductoId = tot.GesClienteProductoId AND ucli.GesClienteSubProductoId = tot.GesSubProductoId)) AND ucli.GesUsuarioId = @Usuario AND tot.Estado = 1 INNER JOIN ges_usuarios_empresas uemp ON uemp.GesEmpresaId = pp.GesEmpresaId AND uemp.GesUsuarioId = @Usuario ";
                var where = "WHERE pp.Estado = 1 ";
                //1: Ordenes de trabajo.
                //2: Id del presupuesto
                //3: Estado del presupuesto
                //4: TipoPresupuesto
                switch (opcion)
                {
                    case 1: where += "AND pp.TraOrdenTrabajoId = @Filtro";break;
                    case 2: where += "AND pp.Id = @Filtro"; break;
                    case 3: where += "AND pp.GenEstadoPresupuestoId = @Filtro"; break;
                    case 4: where += "AND pp.GenPresupuestoTipoId = @Filtro"; break;
                    // Any other opcion value adds no filter, so filtro is bound but unused. For
                    // example, opcion 0 lists every budget the user can see.
                    default:break;
                }
                string search = request.search.value;
                // An empty search string still adds the clause and becomes "%%" for the LIKE,
                // while the exact-match comparisons take the search text as it is.
                if (search != null)
                    where += " AND (cliente.NombreComercial LIKE @Search OR pp.Id = @Valor OR ppv.VersionInterna = @Valor OR ppv.VersionExterna = @Valor OR tipos.Nombre = @Valor OR pp.Referencia LIKE @Search OR empresa.NombreComercial = @Valor OR cliente.NombreComercial = @Valor OR gcp.Nombre = @Valor OR tot.Codigo = @Valor OR est.Nombre = @Valor) ";
                var recordsFilteredSql = recordsFiltered + " " + from + " " + where + " ";
                var rows = new List<T>();
                // Both queries share one parameter object, so the count and the page are filtered
                // the same way.
                var param = new
                {
                    Search = "%" + search + "%",
                    Valor = search,
                    Filtro = filtro,
                    Usuario = ((dynamic)_sesion).Id
                };
                // The count is read as int and widened to long.
                long recordsFilteredCount = DAL.ADB.Query<int>(recordsFilteredSql, param);
                // With zero matches the row query is skipped and Result is an empty list.
                if (recordsFilteredCount > 0)
                {
                    var selec = "SELECT DISTINCT(pp.Id) AS Id,ppv.VersionInterna AS ConsecutivoInterno,ppv.VersionExterna AS ConsecutivoExterno,tipos.Nombre AS TipoPresupuesto,pp.Referencia AS Referencia,empresa.NombreComercial AS Empresa,cliente.NombreComercial AS Cliente,gcp.Nombre AS Producto,tot.Codigo AS OrdenTrabajo,est.Nombre as EstadoPresupuesto, ppv.RentabilidadBruta AS ValorPresupuesto,DATE_FORMAT(pp.FechaHoraCreacion, '%d/%m/%Y') AS FechaHoraCreacion";
                    var limit = request.SqlLimit;
                    var order = request.SqlOrder;
                    // Order and limit text come prebuilt from the request and are appended as they
                    // are. ORDER BY must come before LIMIT, as it does here.
                    var sql = selec + " " + from + " " + where + " " + order + " " + limit + " ";
                    rows = DAL.ADB.QueryList<T>(sql, param);
                }
                trans.Result = rows;
                // RecordsTotal holds the count after the filter and search, not the count of all
                // visible budgets.
                trans.RecordsTotal = recordsFilteredCount;
                trans.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                // State is not set to Ok here and Result stays unassigned. Only the exception text
                // is passed back.
                trans.Message = ex.Message;
            }
            return trans;
        }
    }
}
