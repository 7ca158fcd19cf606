/*
 * Builds the counts behind a drill-down of work orders: per company, then per order state, per
 * client, per account executive and per client product. Each method fills a `Transaction` from one
 * grouped MySQL `COUNT(*)` query run through `ADB.QueryList<T>`. Every row carries `y` (the count)
 * and `indexLabel` (the display name). The `val1`/`val2` columns hold ids that line up with the
 * parameters of the next, narrower method. Dates arrive as day/month/year strings, and only the
 * first method reads the session.
 */
using DAL;
using PPE.Utils;
using System;
using System.Linq;

namespace BL.Reportes
{
    public class IndicadoresTraficoBl
    {
        /// <summary>
        /// Session given at construction; only `ListarOrdenesTrabajoPorEmpresas` reads it, taking
        /// the user's `Id` from it.
        /// </summary>
        dynamic _sesion;

        public IndicadoresTraficoBl(dynamic sesion = null)
        {
            _sesion = sesion;
        }

        /// <summary>
        /// Counts work orders per company in the period, returning id in `id`. Grouping is by
        /// column position 2, the company trade name.
        /// </summary>
        public Transaction ListarOrdenesTrabajoPorEmpresas<T>(string empresaId, string fechaInicial, string fechaFinal)
        {
            var tr = new Transaction();

            try
            {
                var filtroAdd = "";

                // An `empresaId` of "0" means every company linked to the session user in
                // `ges_usuarios_empresas`. A null `empresaId` throws here and ends in the catch.
                if (empresaId.Equals("0"))
                {
                    filtroAdd = "AND GesEmpresaId IN (SELECT GesEmpresaId FROM ges_usuarios_empresas WHERE GesUsuarioId = @UsuarioId) ";
                }
                else
                {
                    // Keeps only the comma-separated entries that parse as `long` before they are
                    // concatenated into the SQL, so "3, x ,7" becomes "3,7".
                    var ids = string.Join(",", empresaId.Split(',').Select(x => x.Trim()).Where(x => { long n; return long.TryParse(x, out n); }));
                    filtroAdd = "AND GesEmpresaId IN (" + ids + ") ";
                }

                // `DATE()` drops the time of day, so `BETWEEN` includes every order from both the
                // first and last days.
                var sql = "SELECT COUNT(*) AS y, t2.NombreComercial AS indexLabel, t2.Id as id FROM tra_ordenes_trabajo t1 INNER JOIN ges_empresas t2 ON t1.GesEmpresaId = t2.Id WHERE 1 = 1 " +
                          filtroAdd +
                    " AND DATE(FechaHoraCreacion) BETWEEN STR_TO_DATE(@FechaInicial, '%d/%m/%Y') AND STR_TO_DATE(@FechaFinal, '%d/%m/%Y') GROUP BY 2";

                // `_sesion.Id` is evaluated on every call, even when the filter does not use
                // `@UsuarioId`, so the class must be built with a session for this method.
                var parametros = new
                {
                    UsuarioId = _sesion.Id,
                    FechaInicial = fechaInicial,
                    FechaFinal = fechaFinal
                };

                // `T` must have settable members matching the column aliases for the rows to map.
                var data = ADB.QueryList<T>(sql, parametros);

                tr.Result = data;
                tr.State = TransactionState.Ok;
                tr.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                // On failure only the message is set; `Result` and `State` keep whatever `new
                // Transaction()` gave them, so callers should check `State`.
                tr.Message = ex.Message;
            }

            return tr;
        }

        /// <summary>
        /// Counts one company's active orders (`Estado = 1`) per order state. `val1` is the company
        /// and `val2` the state id, which `ListarClientesEstadosOt` takes as `empresaId` and
        /// `estadoOt`.
        /// </summary>
        public Transaction ListarEstadosOtPorEmpresa<T>(string empresaId, string fechaInicial, string fechaFinal)
        {
            var tr = new Transaction();

            try
            {
                // Grouping by positions 2, 3, 4 makes each row one state name of that company.
                var sql = @"SELECT COUNT(*) AS y, t2.Nombre AS indexLabel, t1.GesEmpresaId as val1, t1.GenEstadoOrdenTrabajoId as val2 
                            FROM tra_ordenes_trabajo t1 INNER JOIN gen_estados_ordenes_trabajo t2 ON t1.GenEstadoOrdenTrabajoId = t2.Id 
                            WHERE GesEmpresaId = @empresaId AND DATE(FechaHoraCreacion) BETWEEN STR_TO_DATE(@FechaInicial, '%d/%m/%Y') AND STR_TO_DATE(@FechaFinal, '%d/%m/%Y') 
                            AND t1.Estado = 1 GROUP BY 2, 3, 4";

                var parmetros = new
                {
                    empresaId = empresaId,
                    FechaInicial = fechaInicial,
                    FechaFinal = fechaFinal
                };

                var data = ADB.QueryList<T>(sql, parmetros);

                tr.Result = data;
                tr.State = TransactionState.Ok;
                tr.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }

            return tr;
        }

        /// <summary>
        /// Counts active orders per client for one company and state. `val2` is the client id,
        /// which `ListaAsesoresPorCliente` takes as `IdCliente`.
        /// </summary>
        public Transaction ListarClientesEstadosOt<T>(string empresaId, string estadoOt, string FechaInicial, string FechaFinal)
        {
            var tr = new Transaction();

            try
            {
                var sql = @"SELECT COUNT(*) AS y, t2.NombreComercial AS indexLabel, t1.GesEmpresaId AS val1, t2.Id AS val2 FROM tra_ordenes_trabajo t1 INNER JOIN ges_clientes t2 
                            ON t1.GesClienteId = t2.Id WHERE t1.GesEmpresaId = @empresaId AND t1.GenEstadoOrdenTrabajoId = @estadoOt AND t1.Estado = 1 AND DATE(FechaHoraCreacion) 
							BETWEEN STR_TO_DATE(@FechaInicial, '%d/%m/%Y') AND STR_TO_DATE(@FechaFinal, '%d/%m/%Y') GROUP BY 2, 3, 4";

                var parametros = new
                {
                    empresaId = empresaId,
                    estadoOt = estadoOt,
                    FechaInicial = FechaInicial,
                    FechaFinal = FechaFinal
                };

                var data = ADB.QueryList<T>(sql, parametros);

                tr.Result = data;
                tr.State = TransactionState.Ok;
                tr.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }

            return tr;
        }

        /// <summary>
        /// Counts active orders per account executive for one company, client and state. `val2` is
        /// the executive's user id, which `ListarOtPorAsesores` takes as `IdAsesor`.
        /// </summary>
        public Transaction ListaAsesoresPorCliente<T>(string empresaId, string IdCliente, string FechaInicial, string FechaFinal, string estadoOt)
        {
            var tr = new Transaction();

            try
            {
                // In MySQL, `CONCAT` yields NULL when any part is NULL. So a person with no
                // `SegundoNombre` is labelled with the trimmed first name alone, not a partial
                // full name.
                var sql =
                    @"SELECT COUNT(*) AS y, CASE WHEN CONCAT(TRIM(t3.PrimerNombre),' ',TRIM(t3.SegundoNombre),' ',TRIM(t3.PrimerApellido),' ',TRIM(t3.SegundoApellido)) IS NULL THEN TRIM(t3.PrimerNombre) 
                      ELSE CONCAT(TRIM(t3.PrimerNombre),' ',TRIM(t3.SegundoNombre),' ',TRIM(t3.PrimerApellido),' ',TRIM(t3.SegundoApellido)) END AS indexLabel, t1.GesEmpresaId as val1, 
                      t1.GesUsuarioEjecutivoId as val2 FROM tra_ordenes_trabajo t1 INNER JOIN ges_usuarios t2 ON t1.GesUsuarioEjecutivoId = t2.Id INNER JOIN ges_personas t3 ON t2.GesPersonaId = t3.Id 
                      WHERE t1.GesEmpresaId = @empresaId AND t1.GesClienteId = @IdCliente AND t1.GenEstadoOrdenTrabajoId = @estadoOt AND t1.Estado = 1 AND DATE(FechaHoraCreacion) 
		              BETWEEN STR_TO_DATE(@FechaInicial, '%d/%m/%Y') AND STR_TO_DATE(@FechaFinal, '%d/%m/%Y') GROUP BY 2, 3, 4";

                // The anonymous object's property names must match the `@` placeholders in the
                // SQL; their order does not matter.
                var parametros = new
                {
                    empresaId = empresaId,
                    IdCliente = IdCliente,
                    FechaInicial = FechaInicial,
                    FechaFinal = FechaFinal,
                    estadoOt = estadoOt
                };

                var data = ADB.QueryList<T>(sql, parametros);

                tr.Result = data;
                tr.State = TransactionState.Ok;
                tr.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }

            return tr;
        }

        /// <summary>
        /// Counts active orders per client product, narrowed to one company, state, client and
        /// executive. This is the last level; `val2` is the product id.
        /// </summary>
        public Transaction ListarOtPorAsesores<T>(string empresaId, string IdAsesor, string FechaInicial, string FechaFinal, string estadoOt, string IdCliente)
        {
            var tr = new Transaction();

            try
            {
                var sql =
                    @"SELECT COUNT(*) AS y, t2.Nombre AS indexLabel, t1.GesEmpresaId AS val1,  t2.Id as val2 FROM tra_ordenes_trabajo t1 
                      INNER JOIN ges_clientes_productos t2 ON t1.GesClienteProductoId = t2.Id 
                      WHERE t1.GesEmpresaId = @empresaId AND t1.GenEstadoOrdenTrabajoId = @estadoOt AND t1.Estado = 1 AND t1.GesClienteId = @IdCliente AND t1.GesUsuarioEjecutivoId = @IdAsesor 
                      AND DATE(FechaHoraCreacion) BETWEEN STR_TO_DATE(@FechaInicial, '%d/%m/%Y') AND STR_TO_DATE(@FechaFinal, '%d/%m/%Y') GROUP BY 2, 3, 4";

                var parametros = new
                {
                    empresaId = empresaId,
                    IdAsesor = IdAsesor,
                    IdCliente = IdCliente,
                    estadoOt = estadoOt,
                    FechaInicial = FechaInicial,
                    FechaFinal = FechaFinal
                };

                // A combination with no orders gives an empty list with state `Ok`, not an error.
                var data = ADB.QueryList<T>(sql, parametros);

                tr.Result = data;
                tr.State = TransactionState.Ok;
                tr.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }

            return tr;
        }
    }
}
