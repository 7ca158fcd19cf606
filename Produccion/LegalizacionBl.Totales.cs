/*
 * Reads and writes the money totals and states of legalizations and their items in MySQL through
 * the ADB helper. Item rows in pro_presupuestos_anticipos_legalizaciones carry Valor, Impuestos
 * and TotalLegalizacion, which ActualizarItemLegalizacion writes and the three item-sum queries
 * add up per legalization. ActualizarTotalesLegalizacion stores such figures as TotalValor,
 * TotalImpuestos and Total on the pro_presupuestos_legalizaciones row. The "Activas" queries then
 * add those same header columns across every legalization of one anticipo whose state id is 1, 2
 * or 3. Write methods run inside the caller's tr object, while read methods run without it and the
 * ones holding a Transaction local swallow errors and return 0.
 */
using System;
using MySql.Data.MySqlClient;
using DAL;
using PPE.Utils;

namespace BL.Produccion
{
    public partial class LegalizacionBl
    {
        /// <summary>
        /// metodo de actualizar impuestos item legalizacion
        /// </summary>
        /// <param name="model">item</param>
        /// <returns>id del item</returns>
        public static long? ActualizarImpuestosLegalizacion(dynamic model, long idItemLegalizacion,dynamic sesion, object tr)
        {
            try
            {
                // The tax row is matched by both the item id and the legalization id taken from
                // the model, and model.TotalImpuestos is written into its Total column.
                string sql =
                    "UPDATE pro_presupuestos_anticipos_legalizaciones_items_impuestos SET ParImpuestoId = @ParImpuestoId," +
                    "Porcentaje = @Porcentaje, Total = @Total WHERE ProPresupuestoAnticipoLegalizacionItemId = @Id AND ProPresupuestoLegalizacionId = @LegalizacionId ";

                int resultado = ADB.Update(sql, new
                {
                    ParImpuestoId = model.ImpuestoId,
                    Porcentaje = model.Porcentaje,
                    Total = model.TotalImpuestos,
                    Id = idItemLegalizacion,
                    LegalizacionId = model.LegalizacionId,
                }, tr);
            }
            catch (Exception)
            {
                // The bare throw rethrows the same exception with its original stack trace, so any
                // database error reaches the caller and nothing below runs.
                throw;
            }
            
            // The value returned is the id passed in; it does not depend on how many rows the
            // update matched.
            return idItemLegalizacion;
        }

        /// <summary>
        /// metodo de actualizar valores impuestos totales legalizacion
        /// </summary>
        /// <param name="idLegalizacion">id de la legalizacion</param>
        /// <returns>id de la legalizacion</returns>
        public static long? ActualizarTotalesLegalizacion(long idLegalizacion, decimal valor, decimal impuestos, decimal total,dynamic sesion, object tr)
        {
            try
            {
                // Only the three money columns of the legalization header are written, so the
                // figures must already be computed by the caller; nothing here adds the items up.
                string sql =
                    "UPDATE pro_presupuestos_legalizaciones SET TotalValor = @TotalValor,TotalImpuestos = @TotalImpuestos, Total = @Total WHERE Id = @Id ";

                int resultado = ADB.Update(sql, new
                {
                    TotalValor = valor,
                    TotalImpuestos = impuestos,
                    Total = total,
                    Id = idLegalizacion,
                }, tr);
            }
            catch (Exception)
            {
                // Errors are rethrown as they are, so the caller sees the failure while the update
                // ran inside tr.
                throw;
            }

            return idLegalizacion;
        }


        /// <summary>
        /// metodo de consultar el total de items legalizacion
        /// </summary>
        /// <param name="legalizacionId">id de la legalizacion</param>
        /// <returns>total de items</returns>
        public static decimal ConsultarTotalValorItem(long legalizacionId)
        {

            Transaction bench = new Transaction();

            // Stays 0 unless the query completes and its result is assigned, so any error below
            // yields 0.
            decimal totalValor = 0;

            try
            {
                // Sums Valor over the legalization's items; only rows with Estado = 1 count, e.g.
                // items of 100 and 50 with one of 30 at Estado 0 give 150.
                string subQuery1 =
                    "SELECT SUM(Valor) as TotalValor ";

                string subQuery2 =
                    "FROM pro_presupuestos_anticipos_legalizaciones ppa ";

                // With GROUP BY, a legalization with no active items produces no result row at all
                // rather than a row with a NULL sum.
                string subQuery3 =
                    "WHERE ppa.ProLegalizacionId = @LegalizacionId AND ppa.Estado = 1 GROUP BY ppa.ProLegalizacionId ";

                string sql = subQuery1 +" "+ subQuery2 +" "+ subQuery3+" ";
                totalValor = ADB.Query<decimal>(sql, new { LegalizacionId = legalizacionId });
            }
            catch (Exception ex)
            {
                // The exception text is kept only on the local bench object, so the caller
                // receives 0 with no sign that the query failed.
                bench.Message = ex.Message;
            }

            return totalValor;
        }

        /// <summary>
        /// metodo de consultar el total de items legalizacion
        /// </summary>
        /// <param name="legalizacionId">id de la legalizacion</param>
        /// <returns>total de items</returns>
        public static decimal ConsultarTotalImpuestosItem(long legalizacionId)
        {

            Transaction bench = new Transaction();

            decimal totalValor = 0;

            try
            {
                // Same query shape as ConsultarTotalValorItem but over the Impuestos column, which
                // ActualizarItemLegalizacion fills from model.TotalImpuestos.
                string subQuery1 =
                    "SELECT SUM(Impuestos) as TotalValor ";

                string subQuery2 =
                    "FROM pro_presupuestos_anticipos_legalizaciones ppa ";

                string subQuery3 =
                    "WHERE ppa.ProLegalizacionId = @LegalizacionId AND ppa.Estado = 1 GROUP BY ppa.ProLegalizacionId ";

                string sql = subQuery1 + " " + subQuery2 + " " + subQuery3 + " ";
                totalValor = ADB.Query<decimal>(sql, new { LegalizacionId = legalizacionId });
            }
            catch (Exception ex)
            {
                // A failure is swallowed here the same way, leaving the returned total at 0.
                bench.Message = ex.Message;
            }

            return totalValor;
        }

        /// <summary>
        /// metodo de consultar el total de items legalizacion
        /// </summary>
        /// <param name="legalizacionId">id de la legalizacion</param>
        /// <returns>total de items</returns>
        public static decimal ConsultarTotalItem(long legalizacionId)
        {

            Transaction bench = new Transaction();

            decimal totalValor = 0;

            try
            {
                // Adds up TotalLegalizacion of active items, the column ActualizarItemLegalizacion
                // fills from model.Total, so this is the item-level grand total.
                string subQuery1 =
                    "SELECT SUM(TotalLegalizacion) as TotalValor ";

                string subQuery2 =
                    "FROM pro_presupuestos_anticipos_legalizaciones ppa ";

                string subQuery3 =
                    "WHERE ppa.ProLegalizacionId = @LegalizacionId AND ppa.Estado = 1 GROUP BY ppa.ProLegalizacionId ";

                string sql = subQuery1 + " " + subQuery2 + " " + subQuery3 + " ";
                totalValor = ADB.Query<decimal>(sql, new { LegalizacionId = legalizacionId });
            }
            catch (Exception ex)
            {
                // As in the other item sums, an error ends with 0 returned.
                bench.Message = ex.Message;
            }

            return totalValor;
        }

        /// <summary>
        /// metodo de actualizar un item legalizacion
        /// </summary>
        /// <param name="model">item</param>
        /// <returns>id del item</returns>
        public static long? ActualizarItemLegalizacion(dynamic model, dynamic sesion, object tr)
        {
            try
            {
                // FechaFactura arrives as text and MySQL STR_TO_DATE parses it as
                // day/month/four-digit year, so the model must hold it in that layout rather than
                // as a date value.
                string sql =
                    "UPDATE pro_presupuestos_anticipos_legalizaciones SET NumeroFactura = @NumeroFactura," +
                    "Concepto = @Concepto, Valor = @Valor, Impuestos = @Impuestos, Retencion = @Retencion, TotalLegalizacion = @TotalLegalizacion, " +
                    "FechaFactura = STR_TO_DATE(@FechaFactura, '%d/%m/%Y'), Nit = @Nit, Beneficiario = @Beneficiario, " +
                    "Telefono = @Telefono, Direccion = @Direccion WHERE Id = @Id ";

                // The model's names differ from the columns: ValorItem goes to Valor,
                // TotalImpuestos to Impuestos and Total to TotalLegalizacion, the three columns
                // the item-sum queries read back.
                int resultado = ADB.Update(sql, new
                {
                    NumeroFactura = model.NumeroFactura,
                    Concepto = model.Concepto,
                    Valor = model.ValorItem,
                    Impuestos = model.TotalImpuestos,
                    Retencion = model.Retencion,
                    TotalLegalizacion = model.Total,
                    FechaFactura = model.FechaFactura,
                    Nit = model.Nit,
                    Beneficiario = model.Beneficiario,
                    Telefono = model.Telefono,
                    Direccion = model.Direccion,
                    Id = model.Id,
                }, tr);
            }
            catch (Exception)
            {
                // Rethrows unchanged so a failed item update reaches the caller.
                throw;
            }
            // The id comes from the dynamic model and is cast to long? at runtime, so the model
            // must carry an Id convertible to that type.
            return ((long?)(model.Id));
        }
        /// <summary>
        /// metodo de consultar el id del aprobaciones
        /// </summary>
        /// <returns>id de la legalizacion</returns>
        public static long? ConsultarLegalizacionId(long aprobacionId)
        {
            // Starts as null and is replaced only by the query result.
            long? legalizacionId = null;
            try
            {
                // Only approvals with Estado = 1 are looked up, and the ProLegalizacionId stored
                // on that approval is returned.
                string sql =
                    "SELECT ProLegalizacionId FROM pro_aprobaciones WHERE Id = @AprobacionId AND Estado = 1";

                legalizacionId = ADB.Query<long?>(sql, new
                {
                    AprobacionId = aprobacionId
                });
            }
            catch (Exception)
            {
                // Unlike the summing queries, errors here are rethrown rather than turned into a
                // default value.
                throw;
            }

            return legalizacionId;
        }

        /// <summary>
        /// metodo de consultar el id de la version actual de la legalizacion
        /// </summary>
        /// <returns>id de la version actual de la legalizacion</returns>
        public static long? ConsultarVersionActualLegalizacionId(long legalizacionId)
        {
            long? idVersion = null;
            try
            {
                // Reads the current version id stored on the legalization header, again limited to
                // headers with Estado = 1.
                string sql =
                    "SELECT ProPresupuestoLegalizacionVersionId FROM pro_presupuestos_legalizaciones WHERE Id = @LegalizacionId AND Estado = 1";

                idVersion = ADB.Query<long?>(sql, new
                {
                    LegalizacionId = legalizacionId
                });
            }
            catch (Exception)
            {
                throw;
            }

            return idVersion;
        }

        /// <summary>
        /// metodo de consultar el id del anticipo
        /// </summary>
        /// <returns>id del anticipo</returns>
        public static long? ConsultarAnticipoId(long legalizacionId)
        {
            long? anticipoId = null;
            try
            {
                // Returns the anticipo that the legalization belongs to; its result is the key the
                // "Activas" sums below filter on.
                string sql =
                    "SELECT ProPresupuestoAnticipoId FROM pro_presupuestos_legalizaciones WHERE Id = @LegalizacionId AND Estado = 1";

                anticipoId = ADB.Query<long?>(sql, new
                {
                    LegalizacionId = legalizacionId
                });
            }
            catch (Exception)
            {
                // Errors propagate to the caller instead of producing a default.
                throw;
            }

            return anticipoId;
        }
        /// <summary>
        /// metodo de consultar el estado de la legalizacion
        /// </summary>
        /// <returns>estado de la legalizacion</returns>
        public static long ConsultarEstadoLegalizacion(long legalizacionId)
        {
            Transaction bench = new Transaction();

            // 0 is returned when the query fails, so callers cannot tell a failed lookup from a
            // stored state of 0.
            long estado = 0;

            try
            {
                string subQuery1 =
                    "SELECT ppa.GenLegalizacionEstadoId ";

                string subQuery2 =
                    "FROM pro_presupuestos_legalizaciones ppa ";

                // No Estado filter is applied here, unlike the id lookups above, so the state is
                // read for any header with this id.
                string subQuery3 =
                    "WHERE ppa.Id = @LegalizacionId ";

                string sql = subQuery1 + " " + subQuery2 + " " + subQuery3+" ";

                estado = ADB.Query<long>(sql, new { LegalizacionId = legalizacionId });
            }
            catch (Exception ex)
            {
                // The error message stays on the local bench object and is not returned.
                bench.Message = ex.Message;
            }

            return estado;
        }

        /// <summary>
        /// metodo de consultar el TotalValores de legalizacion
        /// </summary>
        /// <returns>TotalValores de legalizacion</returns>
        public static decimal ConsultarTotalValorLegalizacionActivas(long anticipoId)
        {
            Transaction bench = new Transaction();

            decimal totalLegalizado = 0;

            try
            {
                // Adds TotalValor of every legalization of one anticipo, counting only those whose
                // GenLegalizacionEstadoId is 1, 2 or 3; e.g. legalizations in states 1 and 3 with
                // 200 and 300 give 500, while one in state 4 is left out.
                string subQuery1 =
                    "SELECT SUM(TotalValor) as TotalValor ";

                string subQuery2 =
                    "FROM pro_presupuestos_legalizaciones ppa ";

                string subQuery3 =
                    "WHERE GenLegalizacionEstadoId IN (1,2,3) AND ppa.ProPresupuestoAnticipoId = @AnticipoId GROUP BY ProPresupuestoAnticipoId";

                string sql = subQuery1 +" "+ subQuery2 +" "+ subQuery3+" ";
                totalLegalizado = ADB.Query<decimal>(sql, new { AnticipoId = anticipoId });
            }
            catch (Exception ex)
            {
                // Any failure leaves totalLegalizado at 0.
                bench.Message = ex.Message;
            }

            return totalLegalizado;
        }
        /// <summary>
        /// Same filter as ConsultarTotalValorLegalizacionActivas but sums TotalImpuestos; the alias
        /// TotalValor is only the column label of the result.
        /// </summary>
        public static decimal ConsultarTotalImpuestosLegalizacionActivas(long anticipoId)
        {
            Transaction bench = new Transaction();

            decimal totalLegalizado = 0;

            try
            {
                // Counts only legalizations in states 1, 2 or 3 of the given anticipo, grouped so
                // that none matching yields no row.
                string subQuery1 =
                    "SELECT SUM(TotalImpuestos) as TotalValor ";

                string subQuery2 =
                    "FROM pro_presupuestos_legalizaciones ppa ";

                string subQuery3 =
                    "WHERE GenLegalizacionEstadoId IN (1,2,3) AND ppa.ProPresupuestoAnticipoId = @AnticipoId GROUP BY ProPresupuestoAnticipoId";

                string sql = subQuery1 + " " + subQuery2 + " " + subQuery3 + " ";
                totalLegalizado = ADB.Query<decimal>(sql, new { AnticipoId = anticipoId });
            }
            catch (Exception ex)
            {
                // Errors are swallowed and 0 is returned.
                bench.Message = ex.Message;
            }

            return totalLegalizado;
        }

        /// <summary>
        /// metodo de consultar el total de la legalizacion
        /// </summary>
        /// <returns>total de la legalizacion</returns>
        public static decimal ConsultarTotalLegalizacionActivas(long anticipoId)
        {
            Transaction bench = new Transaction();

            decimal totalLegalizado = 0;

            try
            {
                // Sums the header Total column that ActualizarTotalesLegalizacion writes, over the
                // same 1, 2, 3 states of one anticipo.
                string subQuery1 =
                    "SELECT SUM(Total) as TotalLegalizado ";

                string subQuery2 =
                    "FROM pro_presupuestos_legalizaciones ppa ";

                string subQuery3 =
                    "WHERE GenLegalizacionEstadoId IN (1,2,3) AND ppa.ProPresupuestoAnticipoId = @AnticipoId GROUP BY ProPresupuestoAnticipoId";

                string sql = subQuery1 +" "+ subQuery2 +" "+ subQuery3+" ";
                totalLegalizado = ADB.Query<decimal>(sql, new { AnticipoId = anticipoId });
            }
            catch (Exception ex)
            {
                // A failed query ends with 0 returned.
                bench.Message = ex.Message;
            }

            return totalLegalizado;
        }

        /// <summary>
        /// metodo de consultar el total de la legalizacion del row
        /// </summary>
        /// <returns>total de la legalizacion</returns>
        public static decimal ConsultarValorActivar(long legalizacionId)
        {
            Transaction bench = new Transaction();

            decimal totalLegalizado = 0;

            try
            {
                // Reads the single header's Total rather than a sum, with no state or Estado
                // filter.
                string subQuery1 =
                    "SELECT Total as TotalLegalizado ";

                string subQuery2 =
                    "FROM pro_presupuestos_legalizaciones ppa ";

                string subQuery3 =
                    "WHERE ppa.Id = @LegalizacionId ";

                string sql = subQuery1 +" "+ subQuery2 +" "+ subQuery3+" ";
                totalLegalizado = ADB.Query<decimal>(sql, new { LegalizacionId = legalizacionId });
            }
            catch (Exception ex)
            {
                // The error is only kept on bench, and 0 is returned.
                bench.Message = ex.Message;
            }

            return totalLegalizado;
        }

        /// <summary>
        /// Metodo que cambia el estado de la legalizacion
        /// </summary>
        public static long? CambiarEstadoLegalizacion(long legalizacionId, TipoEstadoLegalizacion legalizacionEstado, dynamic sesion, object tr)
        {
            long? respuesta = null;
            try
            {
                // First step: the header's state column is overwritten with the new state number.
                string sql =
                   "UPDATE pro_presupuestos_legalizaciones SET GenLegalizacionEstadoId = @GenLegalizacionEstadoId WHERE Id = @LegalizacionId";

                // GetHashCode on the enum supplies the number stored; for an int-based enum that
                // equals the member's numeric value.
                int resultado = ADB.Update(sql, new
                {
                    GenLegalizacionEstadoId = legalizacionEstado.GetHashCode(),
                    LegalizacionId = legalizacionId,

                }, tr);

                // Second step: a history row records the same legalization and state with the
                // session user, so every state change leaves a trail; both statements use the same
                // tr.
                string sql2 =
                   "INSERT INTO pro_presupuestos_anticipos_legalizaciones_historicos(ProLegalizacionId, GesUsuarioId, GenEstadoLegalizacionId, UsuarioId, Estado)" +
                   "  VALUES (@ProLegalizacionId, @GesUsuarioId, @GenEstadoLegalizacionId, @UsuarioId, @Estado)";

                // The session id fills both GesUsuarioId and UsuarioId, and the method returns
                // whatever ADB.Insert yields rather than the update's row count.
                respuesta = ADB.Insert(sql2, new
                {
                    ProLegalizacionId = legalizacionId,
                    GesUsuarioId = sesion.Id,
                    GenEstadoLegalizacionId = legalizacionEstado.GetHashCode(),
                    UsuarioId = sesion.Id,
                    Estado = 1,
                }, tr);
            }
            catch (Exception)
            {
                // Either statement failing is rethrown, and respuesta is not returned.
                throw;
            }
            return respuesta;
        }
    }
}
