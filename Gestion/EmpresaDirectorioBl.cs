/*
 * Builds a paged employee directory listing from a grid request. Optional filters are read from
 * request.adicional, and each set filter adds a condition to a shared FROM/JOIN clause. Display
 * column names in the requested order are mapped to table columns. A count query and a page query
 * then run over that same clause with one parameter object, and both results are returned in a
 * Transaction.
 */
using DAL;
using PPE.Utils;
using System;
using System.Collections.Generic;

namespace BL.Gestion
{
    /// <summary>
    /// Holds no state, so each Listar call depends only on its request.
    /// </summary>
    public class EmpresaDirectorioBl
    {

        public EmpresaDirectorioBl()
        {

        }


        /// <summary>
        /// Método para listar los Directorio Empresariales 
        /// </summary>
        /// <param name="request">Variable que contiene los datos para enviar al server para hacer la busqueda</param>
        public Transaction Listar<T>(RequestDT request)
        {
            Transaction transaction = new Transaction();
          
            // request.search must not be null; an empty value means no text filter is applied.
            string search = request.search.value;
            string sqlOrder = "";
            long empresaId = 0;
            long unidadNegocioId = 0;
            long areaId = 0; 
            long cargoId = 0;
            string estado = "";
            string query = "FROM ges_empleados gem JOIN ges_personas gp on gp.id = gem.GesPersonaId JOIN ges_empresas gps on gps.id = gem.GesEmpresaId JOIN ges_cargos gc on gc.id = gem.GesCargoId JOIN ges_unidades_negocio gun on gun.id = gem.GesUnidadNegocioId JOIN ges_areas ga on ga.id = gem.GesAreaId WHERE 1 = 1 ";

            // A filter is skipped when its key is missing, empty or "0". Convert.ToInt64 runs
            // before the try block, so a non-numeric value throws out of Listar instead of being
            // reported in the Transaction.
            if (request.adicional.ContainsKey("filtroEmpresaId") && !String.IsNullOrEmpty(request.adicional["filtroEmpresaId"]) && request.adicional["filtroEmpresaId"] != "0")
                empresaId = Convert.ToInt64(request.adicional["filtroEmpresaId"]);

            if (request.adicional.ContainsKey("filtroUnidadNegocioId") && !String.IsNullOrEmpty(request.adicional["filtroUnidadNegocioId"]) && request.adicional["filtroUnidadNegocioId"] != "0")
                unidadNegocioId = Convert.ToInt64(request.adicional["filtroUnidadNegocioId"]);

            if (request.adicional.ContainsKey("filtroAreaId") && !String.IsNullOrEmpty(request.adicional["filtroAreaId"]) && request.adicional["filtroAreaId"] != "0")
                areaId = Convert.ToInt64(request.adicional["filtroAreaId"]);
            
            if (request.adicional.ContainsKey("filtroCargoId") && !String.IsNullOrEmpty(request.adicional["filtroCargoId"]) && request.adicional["filtroCargoId"] != "0")
                cargoId = Convert.ToInt64(request.adicional["filtroCargoId"]);

            // Unlike the id filters, the state filter only rejects an empty string, so "0" is kept
            // and matches rows whose Estado is 0.
            if (request.adicional.ContainsKey("filtroEstadoId") && !String.IsNullOrEmpty(request.adicional["filtroEstadoId"]) && request.adicional["filtroEstadoId"] != "")
                estado = Convert.ToString(request.adicional["filtroEstadoId"]);

            // Every parameter is always passed, but a condition is added only when its filter is
            // set, so unset filters never restrict the rows.
            if (empresaId > 0)
                query += " AND gps.Id = @EmpresaId ";

            if (unidadNegocioId > 0)
                query += " AND gun.Id = @UnidadNegocioId ";

            if (areaId > 0)
                query += " AND ga.Id = @AreaId ";

            if (cargoId > 0)
                query += " AND gc.Id = @CargoId ";

            if (estado != "")
                query += " AND gem.Estado = @Estado ";

            if (!string.IsNullOrEmpty(search))
            {
                // The same @Search value is matched against every column; it is wrapped at the
                // parameter object, so "ana" becomes "%ana%".
                query = $"{query} {" AND ( gps.NombreComercial LIKE @Search || ga.Nombre LIKE @Search || gc.Nombre LIKE @Search || gun.Nombre LIKE @Search || gem.Estado LIKE @Search || gp.NombreCompleto LIKE @Search) "}";
            }

            // The order of the replacements matters. Nombre is replaced first, so the gc.Nombre,
            // gun.Nombre and ga.Nombre inserted later are not rewritten again. For example, "ORDER
            // BY Cargo DESC" becomes "ORDER BY gc.Nombre DESC".
            sqlOrder = request.SqlOrder.Replace("Nombre", "gp.NombreCompleto").Replace(" Empresa", " gps.NombreComercial").Replace("Cargo", "gc.Nombre").Replace("UnidadNegocio", "gun.Nombre").Replace("Area", "ga.Nombre").Replace("Estado", "gem.Estado");
            //Creamos el query para la consulta paginada
            string sqlFormat = $@" SELECT gp.NombreCompleto as Nombre,
                       gps.NombreComercial as Empresa,
                       gc.Nombre as Cargo,
                       gem.CorreoEmpresarial,
                       gp.Celulares as Celular,
                       gem.Extension,
                       gun.Nombre as UnidadNegocio,
                       ga.Nombre as Area,
                       CASE gem.Estado WHEN 1 THEN 'Activo' WHEN 0 THEN 'DesActivo' END AS Estado {query} {sqlOrder} { request.SqlLimit}";

            try
            {
                var Param = new
                {
                    Search = "%" + search + "%",
                    EmpresaId = empresaId,
                    UnidadNegocioId = unidadNegocioId,
                    AreaId = areaId,
                    CargoId = cargoId,
                    Estado = estado
                };

                // The count query reuses the filtered clause without order or limit, so
                // RecordsTotal is the full filtered count, not the page size.
                string sqlCount = $@"{"Select count(*) "} {query}";
                //Obtenemos el total de los registros
                int total = ADB.Query<int>(sqlCount, Param);
                //Consultamos los registros paginados
                List<T> listado = ADB.QueryList<T>(sqlFormat, Param);
                // State is set only here; if a query throws, only Message is filled and State
                // keeps its default.
                transaction.State = TransactionState.Success;
                transaction.Result = listado;
                transaction.RecordsTotal = total;
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            return transaction;
        }
    }
}
