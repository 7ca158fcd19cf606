/*
 * Reads a budget's change history and its profit figures from MySQL through the ADB helper, and
 * returns each result inside a Transaction. Listar counts the history rows for a budget, then
 * fetches one sorted and limited page of them. The first profit method reads stored totals from
 * the budget row. The second recomputes profit from the budget's active top-level items and its
 * commission. On any exception, each method returns the exception message without setting State to
 * Ok.
 */
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BL.Produccion
{
    public class PresupuestoHistoricoBl
    {
        /// <summary>
        /// Returns a page of history rows mapped to T, with RecordsTotal holding the full count for
        /// the budget rather than the page size.
        /// </summary>
        public Transaction Listar<T>(Int64 presupuestoId, RequestDT request)
        {
            var result = new Transaction();
            try
            {
                var querySql = @"SELECT COUNT(*) FROM pro_presupuestos_cabeceras_historicos WHERE ProPresupuestoId = @PresupuestoId";

                var queryPresupuestoId = new { PresupuestoId = presupuestoId };

                // The count is taken first, so an empty history skips the joined query and returns
                // an empty list.
                var totalData = ADB.Query<Int32>(querySql, queryPresupuestoId);

                var paginatedResult = new List<T>();

                if (totalData > 0)
                {
                    // Inner joins drop any history row whose version, status, user or person is
                    // missing. The date appears as text, for example 05/03/2024 02:15:00 PM.
                    var querySql_Historico = @"SELECT 
                    ppv.VersionInterna AS VersionInterna,
                    ppv.VersionExterna AS VersionExterna,
                    ppch.Referencia AS Referencia,
                    ppch.FechaVigenciaInicial AS FechaVigenciaInicial,
                    ppch.FechaVigenciaFinal AS FechaVigenciaFinal,
                    ppch.NotaAdicional AS NotaAdicional,
                    ppch.NumeroAprobacion AS NumeroAprobacion,
                    ppch.LugarEjecucion AS LugarEjecucion,
                    ppch.DirigidoA AS DirigidoA,
                    ppch.Observaciones AS Observaciones,
                    gep.Nombre AS EstadoPresupuesto,
                    gp.NombreCompleto AS PersonaModificacion,
                    DATE_FORMAT(ppch.FechaHora, '%d/%m/%Y %r') AS FechaHoraModificacion
                    FROM pro_presupuestos_cabeceras_historicos ppch 
                    INNER JOIN pro_presupuestos_versiones ppv ON ppv.Id = ppch.ProPresupuestoVersionId
                    INNER JOIN gen_estados_presupuestos gep ON gep.Id = ppv.GenEstadoPresupuestoId 
                    INNER JOIN ges_usuarios gu ON gu.Id = ppch.UsuarioId
                    INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId
                    WHERE ppch.ProPresupuestoId = @PresupuestoId ";

                    var SqlOrder = request.SqlOrder;
                    var SqlLimit = request.SqlLimit;

                    // The order and limit clauses are inserted as raw text after the WHERE clause.
                    // Only the budget id goes in as a bound parameter.
                    var query_Historico = string.Format("{0} {1} {2}", querySql_Historico, SqlOrder, SqlLimit);

                    paginatedResult = ADB.QueryList<T>(query_Historico, queryPresupuestoId);
                }

                result.RecordsTotal = totalData;
                result.Result = paginatedResult;
                result.State = TransactionState.Ok;

                return result;
            }
            catch (Exception ex)
            {
                // The partial result goes back with the message and no records.
                result.Message = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Returns the profit columns as stored on the budget row, mapped to T. The row is read
        /// only when the budget has Estado = 1.
        /// </summary>
        public Transaction ConsultarRentabilidadPresupuesto<T>(Int64 IdPresupuesto)
        {
            Transaction transaction = new Transaction();
            try
            {
                T presupuesto;

                var query = "SELECT ppto.SubTotalAsociados, "
                    + "ppto.SubTotalInterno, "
                    + "ppto.TotalCostoInterno, "
                    + "ppto.SubTotalExterno, "
                    + "ppto.TotalCostoExterno, "
                    + "ppto.TotalCostoInternoConAsociado, "                    
                    + "ppto.RentabilidadNeta, "
                    + "ppto.TotalRentabilidadNeta, "
                    + "ppto.RentabilidadBruta, "
                    + "ppto.TotalRentabilidadBruta, "
                    + "ppto.PorcentajeUtilidadComercial "                    
                    + "FROM pro_presupuestos ppto ";
                var where = "WHERE ppto.Id = @Id AND ppto.Estado = 1 ";
                var querySql = query + " " + where + " ";

                var parametros_qSql = new { Id = IdPresupuesto };

                presupuesto = ADB.Query<T>(querySql, parametros_qSql);

                transaction.Result = presupuesto;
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
        /// Computes profit from items instead of reading it from the budget. No row is returned
        /// unless the budget has a negotiation row and at least one item with Estado = 1 and no
        /// parent item.
        /// </summary>
        public Transaction ConsultarRentabilidadPresupuestoFinal<T>(Int64 IdPresupuesto)
        {
            Transaction transaction = new Transaction();
            try
            {
                // Worked example: with item external total 1000, internal cost 600 and
                // ValorComision 10, Externo_Comision is 1100. Gross profit is 400, or 40.00% of
                // the external total. Commission gross is 500, or 45.45%. Net is 1100 minus 1100 ×
                // 0.0766, minus 600, which is 415.74; it rounds to 416 and is 37.79% of 1100.
                var query = @"SELECT 
                              *,
                              SubTotalInternoItems,
                              SubTotalExternoItems,
                              ROUND(RentabilidadBruta,0) AS 'TotalRentabilidadBruta',
                              ROUND(((RentabilidadBruta / SubTotalExternoItems) * 100),2) AS 'RentabilidadBruta',
                              ROUND(Externo_Comision - SubTotalInternoItems, 0) AS 'TotalRentabilidadBrutaComision',
                              ROUND((((Externo_Comision - SubTotalInternoItems) / Externo_Comision) * 100), 2) AS 'RentabilidadBrutaComision',
                              ROUND(((Externo_Comision - (Externo_Comision * 0.0766))- SubTotalInternoItems),0) AS 'TotalRentabilidadNeta',
                              ROUND(((Externo_Comision - (Externo_Comision * 0.0766))- SubTotalInternoItems)/(Externo_Comision) * 100,2) AS 'RentabilidadNeta'
                              FROM(
                              SELECT
                                     ppto.SubTotalAsociados,
                                     ppto.SubTotalInterno,
                                     ppto.TotalCostoInterno,
                                     ppto.SubTotalExterno,
                                     ppto.TotalCostoExterno,
                                     ppto.TotalCostoInternoConAsociado,
                                     ROUND((SubTotalExternoItems-SubTotalInternoItems), 0) AS 'RentabilidadBruta',
                                     (SubTotalExternoItems + (SubTotalExternoItems * (ppto.ValorComision / 100))) AS 'Externo_Comision',
                                     ppto.PorcentajeUtilidadComercial,
                                     gecn.ValorComision,
                                     items.SubTotalInternoItems,
                                     items.SubTotalExternoItems
                              FROM pro_presupuestos ppto
							  INNER JOIN ges_empresas_clientes_negociaciones gecn ON ppto.GesEmpresaClienteNegociacionId = gecn.Id
                              inner JOIN(select sum(CostoInterno) as SubTotalInternoItems,  sum(SubTotalExterno) as SubTotalExternoItems, ProPresupuestoId from pro_presupuestos_items where Estado = 1  and pro_presupuestos_items.ProPresupuestoItemId is null  group by ProPresupuestoId) as items on items.ProPresupuestoId = ppto.Id
                              AND ppto.Id = @Id AND ppto.Estado = 1) AS ppto "; 

                // The query is a literal, so this only converts it to a string.
                string querySql = (query ?? "");

                var parametros_qSql = new { Id = IdPresupuesto };

                // The outer SELECT * also carries the inner RentabilidadBruta, so the row holds
                // that name twice. The value that ends up in T depends on how ADB maps duplicate
                // columns.
                T presupuesto = ADB.Query<T>(querySql, parametros_qSql);

                transaction.Result = presupuesto;
                transaction.State = TransactionState.Ok;
                transaction.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                // State is not set to Ok, so callers have only the message to explain the failure.
                transaction.Message = ex.Message;
            }
            return transaction;
        }
      
    }
}
