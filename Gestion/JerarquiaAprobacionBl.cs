/*
 * Builds one page of approval hierarchy rows for a single hierarchy type, with optional text
 * search, and returns it in a Transaction. Listar shares one FROM/WHERE clause between a count
 * query and a data query. The data query runs only when the count is positive, with the request's
 * ordering and limit appended, and each row is mapped to T.
 */
namespace BL.Gestion
{
    using DAL;
    using PPE.Utils;
    using System;
    using System.Collections.Generic;

    public partial class JerarquiaAprobacionBl
    {
        /// <summary>
        /// Set by the constructor; Listar does not read it.
        /// </summary>
        private object _sesion;

        public JerarquiaAprobacionBl(object sesion = null)
        {
            _sesion = sesion;
        }

        public Transaction Listar<T>(RequestDT request, long jerarquiaAprobacionTipoId)
        {
            Transaction trans = new Transaction();
            try
            {
                string sqlFrom = "FROM ges_jerarquias_aprobaciones gja " +
                    "JOIN gen_jerarquias_aprobaciones_tipos gjt ON gjt.Id = gja.GenJerarquiaAprobacionTipoId " +
                    "LEFT JOIN ges_empresas ge ON gja.GesEmpresaId = ge.Id " +
                    "LEFT JOIN ges_clientes gc ON gja.GesClienteId = gc.Id " +
                    "LEFT JOIN ges_empresas_centros_costo gun ON gun.Id = gja.GesEmpresaCentroCostoId " +
                    "WHERE gja.GenJerarquiaAprobacionTipoId = @JerarquiaAprobacionTipoId";

                string search = request.search.value;
                // The search filter is added only for non-empty text, so an empty search filters
                // by type alone.
                if (!string.IsNullOrEmpty(search))
                    sqlFrom += " AND (gc.NombreLegal LIKE @Search || gun.Nombre LIKE @Search)";

                // Surrounding the text with percent signs lets LIKE match it anywhere; "abc"
                // becomes "%abc%".
                var param = new { Search = "%" + search + "%", JerarquiaAprobacionTipoId = jerarquiaAprobacionTipoId };

                string sqlCount = $"SELECT COUNT(*) " + sqlFrom;
                // The count reuses the same FROM and filters, so RecordsTotal is the filtered
                // total, not the page size.
                int recordsTotal = ADB.Query<int>(sqlCount, param);

                List<T> data = new List<T>();
                // With no matches the data query is skipped and Result stays an empty list.
                if (recordsTotal > 0)
                {
                    // Client column names are rewritten to table columns; "Cliente ASC" becomes
                    // "gc.NombreLegal ASC".
                    string sqlOrder = request.SqlOrder.Replace("TipoJerarquia", "gjt.Nombre").Replace("Cliente", "gc.NombreLegal").Replace("Empresa", "ge.NombreComercial");
                    string sqlData = "SELECT gja.Id AS Id," +
                        "gc.NombreComercial AS Cliente," +
                        "ge.NombreComercial AS Empresa," +
                        "gun.Nombre AS CentroCostos," +
                        "gja.Rentabilidad AS Rentabilidad," +
                        "gja.Estado AS Estado " +
                        " " + sqlFrom + " " + sqlOrder + " " + request.SqlLimit;

                    data = ADB.QueryList<T>(sqlData, param);
                }

                trans.Result = data;
                trans.RecordsTotal = recordsTotal;
                trans.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                // On failure only the message is kept, and State is not set to Ok.
                trans.Message = ex.Message;
            }

            return trans;
        }
    }
}
