/*
 * Records, lists, sums and retires the tax amounts attached to a budget item. Internal taxes are
 * kept under Tipo 1 and external ones under Tipo 2, both in pro_presupuestos_items_impuestos. The
 * two create methods read the tax rate from par_impuestos and store the subtotal times the rate
 * over 100. The list and total methods read back only rows with Estado = 1, and the delete methods
 * set Estado = 0 instead of removing rows. Writes run inside the caller's transaction object tr,
 * while reads run without one.
 */
using System;
using System.Collections.Generic;
using DAL;
using PPE.Utils;

namespace BL.Produccion
{
    public class PresupuestoItemImpuestoBl
    {
        /// <summary>
        /// Looks up the rate for impuestoId, then inserts a Tipo 1 row whose Total is the item's
        /// subtotal times rate/100, and returns what ADB.Insert gives back for the new row. Both
        /// the lookup and the insert use tr, so they join the caller's transaction. For a subtotal
        /// of 200 and a rate of 19, the rate becomes 0.19 and Total is 38.
        /// </summary>
        public static long? CrearInterno(long itemId, long impuestoId, decimal subTotalItem, dynamic tr,object usuarioId)
        {
            try
            {
                var sqlPorcentaje =
                    "SELECT pi.Porcentaje AS Porcentaje FROM  par_impuestos pi WHERE pi.Id = @ImpuestoId ";
                var parametersPorcentaje = new {ImpuestoId = impuestoId};
                var porcentaje = ADB.Query<float>(sqlPorcentaje, parametersPorcentaje, tr);
                
                // The division runs in float before the conversion to decimal, and
                // Convert.ToDecimal on a float keeps at most seven significant digits.
                var total = subTotalItem * Convert.ToDecimal(porcentaje / 100);
                
                var sql = "INSERT INTO pro_presupuestos_items_impuestos (ProPresupuestoItemId,ParImpuestoId,Total,Tipo,GesUsuarioId) VALUES (@ItemId,@ImpuestoId,@Total,1,@UsuarioId)";
                var parameters = new
                {
                    ItemId = itemId,
                    ImpuestoId = impuestoId,
                    Total = total,
                    UsuarioId = usuarioId
                };
                return ADB.Insert(sql, parameters, tr);
            }
            catch (Exception e)
            {
                // Rethrows the same exception, keeping its original stack trace.
                throw;
            }
        }

        /// <summary>
        /// Same steps as CrearInterno, but the row is stored with Tipo 2, so only the external
        /// list, total and delete methods see it.
        /// </summary>
        public static long? CrearExterno(long itemId, long impuestoId,decimal subTotalItem,dynamic tr, object usuarioId)
        {
            try
            {
                var sqlPorcentaje =
                    "SELECT pi.Porcentaje AS Porcentaje FROM  par_impuestos pi WHERE pi.Id = @ImpuestoId ";
                var parametersPorcentaje = new {ImpuestoId = impuestoId};
                var porcentaje = ADB.Query<float>(sqlPorcentaje, parametersPorcentaje, tr);

                var total = subTotalItem * Convert.ToDecimal(porcentaje / 100);
                
                var sql = "INSERT INTO pro_presupuestos_items_impuestos (ProPresupuestoItemId,ParImpuestoId,Total,Tipo,GesUsuarioId) VALUES (@ItemId,@ImpuestoId,@Total,2,@UsuarioId)";
                var parameters = new
                {
                    ItemId = itemId,
                    ImpuestoId = impuestoId,
                    Total = total,
                    UsuarioId = usuarioId
                };
                return ADB.Insert(sql, parameters, tr);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the tax ids of the item's active Tipo 1 rows; with no DISTINCT, a tax inserted
        /// twice for the item appears twice.
        /// </summary>
        public static List<long> ListarImpuestosInternosIdPorItemId(long itemId)
        {
            try
            {
                var sql =
                    "SELECT ParImpuestoId FROM pro_presupuestos_items_impuestos WHERE Estado = 1 AND Tipo = 1 AND ProPresupuestoItemId = @ItemId";
                var parameters = new
                {
                    ItemId = itemId
                };
                return ADB.QueryList<long>(sql, parameters);
            }
            catch (Exception e)
            {
                throw;
            }
        }
        
        
        /// <summary>
        /// Mirror of the internal list, filtered on Tipo 2.
        /// </summary>
        public static List<long> ListarImpuestosExternosIdPorItemId(long itemId)
        {
            try
            {
                var sql =
                    "SELECT ParImpuestoId FROM pro_presupuestos_items_impuestos WHERE Estado = 1 AND Tipo = 2 AND ProPresupuestoItemId = @ItemId";
                var parameters = new
                {
                    ItemId = itemId
                };
                return ADB.QueryList<long>(sql, parameters);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        
        /// <summary>
        /// SUM over no matching rows yields NULL, which arrives as a null decimal? and leaves total
        /// at 0. With active rows of 38 and 12, the result is 50.
        /// </summary>
        public static decimal CalcularTotalImpuestosInternos(long itemId)
        {
            var total = (decimal) 0;
            try
            {
                var sql =
                    "SELECT SUM(Total) FROM pro_presupuestos_items_impuestos WHERE ProPresupuestoItemId = @ItemId AND Tipo = 1 AND Estado = 1";
                var parameters = new
                {
                    ItemId = itemId
                };
                var sum = ADB.Query<decimal?>(sql, parameters);
                if (sum != null) total = (decimal) sum;
            }
            catch (Exception e)
            {
                throw;
            }

            return total;
        }
        
        /// <summary>
        /// Same as the internal total but over Tipo 2 rows, so the two totals never overlap.
        /// </summary>
        public static decimal CalcularTotalImpuestosExternos(long itemId)
        {
            var total = (decimal) 0;
            try
            {
                var sql =
                    "SELECT SUM(Total) FROM pro_presupuestos_items_impuestos WHERE ProPresupuestoItemId = @ItemId AND Tipo = 2 AND Estado = 1";
                var parameters = new
                {
                    ItemId = itemId
                };
                var sum = ADB.Query<decimal?>(sql, parameters);
                if (sum != null) total = (decimal) sum;
            }
            catch (Exception e)
            {
                throw;
            }

            return total;
        }
        
        /// <summary>
        /// Soft-deletes the item's active Tipo 1 rows by setting Estado = 0 inside tr. Afterwards
        /// those rows no longer count toward the internal list or total, and Tipo 2 rows are left
        /// as they are.
        /// </summary>
        public static void EliminarInternos(long itemId, object tr)
        {
            try
            {
                var sql =
                    "UPDATE pro_presupuestos_items_impuestos SET Estado = 0 WHERE ProPresupuestoItemId = @ItemId AND Tipo = 1 AND Estado = 1";
                var parameters = new
                {
                    ItemId = itemId
                };
                ADB.Update(sql, parameters, tr);
            }
            catch (Exception e)
            {
                throw;
            }
        }
        
        /// <summary>
        /// Tipo 2 counterpart of EliminarInternos; the internal rows are untouched.
        /// </summary>
        public static void EliminarExternos(long itemId, object tr)
        {
            try
            {
                var sql =
                    "UPDATE pro_presupuestos_items_impuestos SET Estado = 0 WHERE ProPresupuestoItemId = @ItemId AND Tipo = 2 AND Estado = 1";
                var parameters = new
                {
                    ItemId = itemId
                };
                ADB.Update(sql, parameters, tr);
            }
            catch (Exception e)
            {
                throw;
            }
        }
    }
}
