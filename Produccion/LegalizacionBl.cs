/*
 * Builds and runs MySQL queries that list a budget's legalizations, the taxes enabled for an
 * advance's company, and the advances visible to the session user, and returns each result in a
 * Transaction. The two paged listings, Listar and ListarAnticipos, follow one pattern. A shared
 * FROM/JOIN text and a WHERE text are built once. They are first run under SELECT COUNT(*), and
 * then, only when the count is above zero, under the column list with the request's order and
 * limit appended. Each method catches any exception and stores its message in the Transaction,
 * setting State to Ok only on success.
 */
using PPE.Utils;
using System;
using System.Collections.Generic;
using DAL;

namespace BL.Produccion
{
    public partial class LegalizacionBl
    {
        /// <summary>
        /// Session given at construction, null by default; only ListarAnticipos reads it, taking
        /// its Id as the user to filter on, so calling that method without a session throws inside
        /// its try and returns the error message instead of rows.
        /// </summary>
        private dynamic _sesion;

        /// <summary>
        /// Constructor de la clase.
        /// </summary>
        /// <param name="sesion">Representa la sesion iniciada en el sistema.</param>
        public LegalizacionBl(dynamic sesion = null)
        {
            _sesion = sesion;
        }

        /// <summary>
        /// Permite listar las lagalizaciones con sus respectivos filtros
        /// </summary>
        /// <typeparam name="T">Clase en la cual se van a almacenar los datos</typeparam>
        /// <param name="request">Request con los filtros establecidos por el usuario</param>
        /// <returns>Transaction con los datos de las legalizaciones</returns>
        public Transaction Listar<T>(long? Id, RequestDT request)
        {
            Transaction trans = new Transaction();
            try
            {
                string sqlCount = "SELECT COUNT(*) ";
                // The joins keep only the version row whose Id the legalization stores in
                // ProPresupuestoLegalizacionVersionId, and only rows whose registering user is
                // linked to both the budget's company and its client; DISTINCT stops duplicate
                // links from multiplying rows.
                string sqlCommon = @"FROM pro_presupuestos_legalizaciones ppl 
                INNER JOIN pro_presupuestos_legalizaciones_versiones pplv ON ppl.Id = pplv.ProPresupuestoLegalizacionId AND ppl.ProPresupuestoLegalizacionVersionId = pplv.Id  
                INNER JOIN pro_presupuestos_anticipos ppa ON ppa.Id = ppl.ProPresupuestoAnticipoId
                INNER JOIN pro_presupuestos pp 
                ON pp.Id = ppa.ProPresupuestoId 
                INNER JOIN gen_estados_legalizaciones gel ON gel.Id = ppl.GenLegalizacionEstadoId 
                INNER JOIN ges_usuarios gu ON gu.Id = ppl.GesUsuarioId
                INNER JOIN ges_personas gpe ON gpe.Id = gu.GesPersonaId
                INNER JOIN (SELECT DISTINCT GesUsuarioId, GesEmpresaId FROM ges_usuarios_empresas) gue
                ON gue.GesUsuarioId = gu.Id AND gue.GesEmpresaId = pp.GesEmpresaId
                INNER JOIN (SELECT DISTINCT GesUsuarioId, GesClienteId FROM ges_usuarios_clientes) guc
                ON guc.GesUsuarioId = gu.Id AND guc.GesClienteId = pp.GesClienteId ";

                // A null Id makes pp.Id = NULL unknown for every row, so the count is 0 and an
                // empty list is returned with State Ok.
                string sqlWhere = @"WHERE ppa.Estado = 1 AND pp.Id = @PresupuestoId ";

                // The search text is matched as a substring, and numeric ids are compared in their
                // text form, so a search of 12 builds @Search = %12% and matches legalization Id
                // 312 as well as 12.
                if (!string.IsNullOrEmpty(request.search.value))
                    sqlWhere += @"AND ( ppl.Id LIKE @Search 
                                        OR ppl.ProPresupuestoLegalizacionVersionId LIKE @Search
                                        OR gel.Nombre LIKE @Search
                                        OR gpe.NombreCompleto LIKE @Search ) ";

                string sql = sqlCount + " " + sqlCommon + " " + sqlWhere;
                // Search is always built, but the SQL only references it when a search value was
                // given; the same parameter object serves the count and the page query, so both
                // see identical filters.
                var parameters = new { Search = "%" + request.search.value + "%", PresupuestoId = Id };
                var count = ADB.Query<int>(sql, parameters);

                List<T> result = new List<T>();
                // When nothing matches, the second query is skipped and Result is an empty list
                // rather than null.
                if (count > 0)
                {
                    // ROUND with no digits argument rounds the legalized total to a whole number,
                    // so 1500.6 becomes 1501, while TotalAnticipo is returned unrounded; dates
                    // come back as dd/mm/yyyy text.
                    string selectQuery = @"SELECT ppl.Id, pplv.Version, ppl.ProPresupuestoLegalizacionVersionId as VersionPresupuesto, ppa.ProPresupuestoId as PresupuestoId, ppa.Id AS Anticipo,
                    ROUND(ppl.Total) AS TotalLegalizado, ppa.ValorTotalNeto AS TotalAnticipo, gel.Nombre AS Estado, DATE_FORMAT(ppl.FechaHora, '%d/%m/%Y') AS FechaRegistro, gpe.NombreCompleto AS UsuarioRegistro ";

                    string sqlLimit = request.SqlLimit;
                    string sqlOrder = request.SqlOrder;

                    // Order and limit text from the request is appended after the WHERE text, so
                    // it must refer to the aliases or output names of this query (ppl, pplv, ppa,
                    // pp, gel, gpe).
                    sql = selectQuery + " " + sqlCommon + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;

                    result = ADB.QueryList<T>(sql, parameters);
                }

                trans.Result = result;
                trans.RecordsTotal = count;
                trans.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                trans.Message = ex.Message;
            }

            return trans;
        }

        /// <summary>
        /// Permite obtener los impuestos habilitados dependiendo de la empresa del presupuesto
        /// </summary>
        /// <typeparam name="T">Clase en la cual se van a almacenar los datos</typeparam>
        /// <param name="idAnticipo">Id del anticipo</param>
        /// <returns>Transaction con los datos de los impuestos que tiene disponible la empresa</returns>
        public Transaction ListarOpcionesPorEmpresa<T>(long idAnticipo)
        {
            Transaction trans = new Transaction();
            try
            {
                // The tax list follows the advance to its budget and from there to the budget's
                // company, keeping only company tax links with Estado = 1; there is no paging or
                // count, and an unknown advance id gives an empty list with State Ok.
                string sql = @"SELECT pi.Nombre AS Text, pi.Id AS Value, pi.Porcentaje AS Porcentaje 
                               FROM ges_empresas_impuestos gei 
                               INNER JOIN par_impuestos pi ON gei.ParImpuestoId = pi.Id 
                               INNER JOIN pro_presupuestos pp ON pp.GesEmpresaId = gei.GesEmpresaId 
                               INNER JOIN pro_presupuestos_anticipos ppa ON ppa.ProPresupuestoId = pp.Id
                               WHERE ppa.Id = @AnticipoId AND gei.Estado = 1 ";

                var parameters = new { AnticipoId = idAnticipo };
                List<T> result = ADB.QueryList<T>(sql, parameters);

                trans.Result = result;
                trans.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                trans.Message = ex.Message;
            }

            return trans;
        }

        /// <summary>
        /// Lists advances in states named Desembolsado or Legalizado for budgets whose company and
        /// client are both linked to the session user, with the same count-then-page flow as
        /// Listar; TotalLegalizado is the summed legalization total per advance, while
        /// TotalLegalizadoAprobado is the advance's own ValorLegalizado column.
        /// </summary>
        public Transaction ListarAnticipos<T>(RequestDT request, long? presupuestoId)
        {
            Transaction trans = new Transaction();
            try
            {
                string sqlCount = @"SELECT COUNT(*) AS Total ";
                // The user-company and user-client filters apply to the session user, with
                // DISTINCT so duplicate links do not repeat rows. The LEFT JOIN keeps
                // advances with no settlements, so TotalLegalizado is NULL for them. The sum only
                // counts settlements in states 1, 2 and 3.
                string sqlCommon = @"FROM pro_presupuestos_anticipos ppa 
                            INNER JOIN pro_presupuestos pp ON pp.Id = ppa.ProPresupuestoId
                            INNER JOIN gen_anticipos_formas_pagos gafp ON gafp.Id = ppa.GenAnticipoFormaPagoId
                            INNER JOIN gen_estados_anticipos gea ON gea.Id = ppa.GenAnticipoEstadoId
                            INNER JOIN ges_usuarios gu ON gu.Id = ppa.GesUsuarioId
                            INNER JOIN ges_personas gpe ON gpe.Id = gu.GesPersonaId
                            INNER JOIN (SELECT DISTINCT GesUsuarioId, GesEmpresaId FROM ges_usuarios_empresas) gue
                            ON gue.GesUsuarioId = @UsuarioId AND gue.GesEmpresaId = pp.GesEmpresaId
                            INNER JOIN (SELECT DISTINCT GesUsuarioId, GesClienteId FROM ges_usuarios_clientes) guc
                            ON guc.GesUsuarioId = @UsuarioId AND guc.GesClienteId = pp.GesClienteId 
                            LEFT JOIN (SELECT ProPresupuestoAnticipoId, SUM(Total) as TotalLegalizado FROM pro_presupuestos_legalizaciones WHERE GenLegalizacionEstadoId IN (1,2,3) GROUP BY ProPresupuestoAnticipoId) ppl
                            ON ppl.ProPresupuestoAnticipoId = ppa.Id ";

                string sqlWhere = " ";
                // Without a budget id, advances from every budget that passes the session user's
                // filters are listed.
                if (!presupuestoId.HasValue)
                {
                    // States are matched by their Nombre text, so renaming a row in
                    // gen_estados_anticipos changes which advances appear.
                    sqlWhere = @" WHERE ppa.Estado = 1 AND (gea.Nombre = 'Desembolsado' OR gea.Nombre = 'Legalizado')";
                }
                else
                {
                    sqlWhere = @" WHERE ppa.Estado = 1 AND (gea.Nombre ='Desembolsado' OR gea.Nombre ='Legalizado') AND pp.Id = @PresupuestoId";
                }
                // The search is appended after either budget branch, so it narrows both the
                // all-budgets list and the single-budget list.
                if (!string.IsNullOrEmpty(request.search.value))
                    sqlWhere += @" AND ( ppa.Id LIKE @Search
                                        OR ppa.ProPresupuestoId LIKE @Search
                                        OR ppa.ProPresupuestoVersionId LIKE @Search
                                        OR gpe.NombreCompleto LIKE @Search
                                        OR ppa.Observacion LIKE @Search
                                        OR gafp.Nombre LIKE @Search
                                        OR gea.Nombre LIKE @Search ) ";

                string sql = sqlCount + " " + sqlCommon + " " + sqlWhere;
                // PresupuestoId is passed even when null because both branches share one parameter
                // object; the null branch's WHERE never references it.
                var parameters = new { PresupuestoId = presupuestoId, Search = "%" + request.search.value + "%", UsuarioId = _sesion.Id };
                var count = ADB.Query<int>(sql, parameters);

                List<T> result = new List<T>();
                if (count > 0)
                {
                    string selectQuery = @"SELECT ppa.Id AS Id, ppa.ProPresupuestoId AS PresupuestoId, ppa.ProPresupuestoVersionId AS VersionPresupuesto, gpe.NombreCompleto AS UsuarioRegistro, ppa.Observacion as RazonSolicitud,
                                            DATE_FORMAT(ppa.FechaCreacion, '%d/%m/%Y') AS FechaRegistro, DATE_FORMAT(ppa.FechaEsperaAnticipo, '%d/%m/%Y') AS FechaAnticipo,
                                            DATE_FORMAT(ppa.FechaLegalizacion, '%d/%m/%Y') AS FechaLegalizacionAnticipo, gafp.Nombre AS FormaPago, gea.Nombre AS Estado,
                                            ppa.ValorTotalNeto AS TotalAnticipo, ppa.ValorDesembolsado AS TotalDesembolsado,
                                            ppa.ValorLegalizado AS TotalLegalizadoAprobado, ppl.TotalLegalizado AS TotalLegalizado ";

                    string sqlLimit = request.SqlLimit;
                    string sqlOrder = request.SqlOrder;

                    // Both queries reuse the same sqlCommon and sqlWhere, so the count always
                    // describes the same row set that the page is cut from.
                    sql = selectQuery + " " + sqlCommon + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;

                    result = ADB.QueryList<T>(sql, parameters);
                }
                // RecordsTotal is the count of all matching advances, not the page size; for
                // example, 45 matches under a request limit yielding 10 rows give 10 rows in
                // Result and RecordsTotal 45.
                trans.Result = result;
                trans.RecordsTotal = count;
                trans.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                // Only the message is kept and the exception is not rethrown, so callers learn of
                // the failure by finding State not set to Ok.
                trans.Message = ex.Message;
            }
            return trans;
        }
    }
}
