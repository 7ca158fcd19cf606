/*
 * Builds a filtered, paged list of one company's employees for a data-table style request and
 * returns it wrapped in a Transaction. Listar builds one FROM clause and one WHERE clause from
 * optional business-unit, document-type and free-text filters. It runs a COUNT with them, and only
 * when rows exist does it run the column SELECT with the request's ordering and limit appended.
 * Both queries bind the same anonymous parameter object, so the total and the page rows use the
 * same filters. Exceptions are caught and reported through the transaction's Message rather than
 * rethrown.
 */
using System;
using System.Collections.Generic;

namespace BL.Gestion
{
    public class IndemnizacionBl
    {
        private dynamic _sesion;

        /// <summary>
        /// The session is optional and is stored exactly as passed, null included.
        /// </summary>
        public IndemnizacionBl(dynamic session = null)
        {
            _sesion = session;    
        }

        /// <summary>
        /// T receives the rows of the aliased columns below; RecordsTotal carries the filtered
        /// count across all pages, not the size of the returned page.
        /// </summary>
        public PPE.Utils.Transaction Listar<T>(long empresaId, PPE.Utils.RequestDT request)
        {
            PPE.Utils.Transaction transaction = new PPE.Utils.Transaction();
            try
            {
                // Zero means no filter; an id narrows the query only after it parses to a value
                // above zero.
                long UnidadNegocioId = 0;
                long TipoDocumentoId = 0;

                string sqlCount = "SELECT COUNT(*)";

                // The count and the row query share these joins, so a join added here changes both
                // the total and the page contents.
                string sql = @"FROM ges_empleados e INNER JOIN ges_personas p ON p.Id = e.GesPersonaId INNER JOIN par_tipos_documento gtd ON gtd.Id = p.GenTipoDocumentoId INNER JOIN ges_cargos c ON e.GesCargoId = c.Id INNER JOIN ges_unidades_negocio un ON e.GesUnidadNegocioId = un.Id INNER JOIN ges_tipos_contratos a ON e.GesTiposContratoId = a.Id ";

                string Where = "WHERE e.GesEmpresaId = @EmpresaId ";

                // A missing key, an empty string or "0" leaves the id at 0; "12" becomes 12 and
                // adds the clause below, while non-numeric text makes Convert.ToInt64 throw and
                // lands in the catch block.
                if (request.adicional.ContainsKey("filtroUnidadNegocioId") && !String.IsNullOrEmpty(request.adicional["filtroUnidadNegocioId"]) && request.adicional["filtroUnidadNegocioId"] != "0")
                    UnidadNegocioId = Convert.ToInt64(request.adicional["filtroUnidadNegocioId"]);

                if (request.adicional.ContainsKey("filtroTipoDocumentoId") && !String.IsNullOrEmpty(request.adicional["filtroTipoDocumentoId"]) && request.adicional["filtroTipoDocumentoId"] != "0")
                    TipoDocumentoId = Convert.ToInt64(request.adicional["filtroTipoDocumentoId"]);

                if (UnidadNegocioId > 0)
                    Where += " AND un.Id = @UnidadNegocioId ";

                if (TipoDocumentoId > 0)
                    Where += " AND gtd.Id = @TipoDocumentoId ";

                string search = request.search.value;
                // A non-null search value also restricts rows to e.Estado = 1 and matches the text
                // against ten columns; with a null search neither restriction applies.
                if (search != null)
                {
                    Where += " AND e.Estado = 1 AND (p.Documento LIKE @Search OR p.PrimerNombre LIKE @Search OR p.SegundoNombre LIKE @Search OR p.PrimerApellido LIKE @Search OR p.SegundoApellido LIKE @Search OR c.Nombre LIKE @Search OR e.FechaIngreso LIKE @Search OR e.FechaRetiro LIKE @Search OR un.Nombre LIKE @Search OR a.Nombre LIKE @Search )";
                }
                sqlCount = $"{sqlCount} {sql} {Where}";
                int total;

                var resp = new List<T>();
                // Every parameter is bound even when its clause is absent; search "ana" becomes
                // "%ana%", and a null search yields "%%", which no query then references.
                var Param = new
                {
                    Search = "%" + search + "%",
                    EmpresaId = empresaId,
                    UnidadNegocioId = UnidadNegocioId,
                    TipoDocumentoId = TipoDocumentoId,
                };

                total = DAL.ADB.Query<int>(sqlCount, Param);
                // A zero count skips the second query, so Result is an empty list rather than
                // null.
                if (total > 0)
                {
                    // ValorIndemnizacion is the constant text '0' on every row, and both dates
                    // come back as dd/mm/yyyy strings.
                    string sqlSelect = @"SELECT e.id
                                      ,a.Nombre                                 AS TipoContrato
                                      ,gtd.Nombre                               AS TipoDocumento
                                      ,p.Documento                              AS Documento
                                      ,p.NombreCompleto                         AS NombreCompleto
                                      ,c.Nombre                                 AS Cargo
                                      ,un.Nombre                                AS UnidadNegocio
                                      ,DATE_FORMAT(e.FechaIngreso,'%d/%m/%Y')   AS FechaIngreso
                                      ,DATE_FORMAT(e.FechaRetiro,'%d/%m/%Y')    AS FechaRetiro
                                      ,e.SalarioBase                            AS SalarioBase
                                      ,e.BeneficiosNoPrestacionales             AS BeneficiosNoPrestacionales
                                      ,e.Otros                                  AS Otros
                                      ,'0'                                      AS ValorIndemnizacion";
                    string limit = request.SqlLimit;
                    string sqlOrder = request.SqlOrder;
                    // Order comes before limit, as SQL requires ORDER BY ahead of LIMIT; both
                    // strings are appended verbatim from the request.
                    string Query = $"{sqlSelect} {sql} {Where} {sqlOrder} {limit}";

                    resp = DAL.ADB.QueryList<T>(Query, Param);
                }

                transaction = new PPE.Utils.Transaction { Result = resp, RecordsTotal = total, State = PPE.Utils.TransactionState.Success };
            }
            catch (Exception ex)
            {
                // The transaction created before the try is returned with only Message filled, so
                // its State is never set to Success on failure.
                transaction.Message = ex.Message;
            }

            return transaction;
        }

    }
}
