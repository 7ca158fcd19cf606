/*
 * Serves one page of the active versions of a budget for a paged table request, with their state
 * name, internal and external cost totals, and gross and net profitability. Listar first counts
 * the matching rows. Only if that count is above zero does it run the same FROM and WHERE again,
 * with the request's ordering and limit, and it wraps both results in a Transaction.
 */
using System;
using System.Collections.Generic;
using PPE.Utils;
using DAL;

namespace BL.Produccion
{
    public class PresupuestoRentabilidadBl
    {
        private object _sesion;
        public PresupuestoRentabilidadBl(object sesion = null)
        {
            _sesion = sesion;
        }
        /// <summary>
        /// On success, Result holds the page and RecordsTotal the filtered count. On an exception
        /// only Message is set, so State keeps whatever value a new Transaction starts with.
        /// </summary>
        public Transaction Listar<T>(long presupuestoId, RequestDT request)
        {
            var tr = new Transaction();
            try
            {
                var sqlCount = "SELECT COUNT(1) AS Total ";
                var sqlFrom = "FROM pro_presupuestos_versiones ppv INNER JOIN gen_estados_presupuestos gep ON gep.Id = ppv.GenEstadoPresupuestoId ";
                // Every version of the budget is listed.
                var sqlWhere = "WHERE ppv.ProPresupuestoId = @PresupuestoId AND ppv.Estado = 1 ";

                //Campos opcionales
                var search = request.search.value;
                // Added only for non-empty text; through the %...% wrap below, it matches the term
                // anywhere in the version id, either version label or the state name.
                if (!String.IsNullOrEmpty(search))
                    sqlWhere +=
                        "AND ( ppv.Id LIKE @Search OR ppv.VersionInterna LIKE @Search OR ppv.VersionExterna LIKE @Search OR gep.Nombre LIKE @Search ) ";

                var sqlLimit = request.SqlLimit;
                var sqlOrder = request.SqlOrder;

                // The count takes no limit, so it holds every matching version.
                var sql = sqlCount + " " + sqlFrom + " " + sqlWhere;
                var parameters = new
                {
                    PresupuestoId = presupuestoId,
                    Search = "%" + search + "%"
                };
                var result = ADB.Query<int>(sql, parameters);
                var list = new List<T>();

                // When nothing matches, the page query is skipped and Result stays an empty list.
                if (result > 0)
                {
                    //Hacer consulta

                    var sqlCampos = "SELECT ppv.Id AS Id, gep.Nombre as EstadoPresupuesto, ppv.VersionInterna AS PresupuestoVersionInterna, ppv.VersionExterna AS PresupuestoVersionExterna, ppv.TotalCostoInterno, ppv.TotalCostoExterno, ppv.RentabilidadBruta, ppv.RentabilidadNeta ";

                    // Ordering and limit come from the request as ready-made SQL fragments
                    // appended after the WHERE clause.
                    var sqlAll = sqlCampos + " " + sqlFrom + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;

                    list = ADB.QueryList<T>(sqlAll, parameters);
                }

                tr.Result = list;
                tr.RecordsTotal = result;
                tr.State = TransactionState.Ok;
            }
            catch (Exception e)
            {
                tr.Message = e.Message;
            }

            return tr;
        }
    }
}
