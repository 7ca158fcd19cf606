/*
 * Reads and writes rows of pro_presupuestos_items, plus related advance tables, through static
 * ADB.Query and ADB.Update calls. Each method runs one parameterized statement keyed by an item or
 * budget id. Two methods roll up the active child rows of a parent item (rows whose
 * ProPresupuestoItemId points to it) into the parent's SubTotalAsociados and TotalCostoAsociados
 * columns. The Validar methods count active rows linked to purchase orders, production orders or
 * advances, and return true when that count is above zero. The remaining methods read one value
 * and fall back to zero when the query yields none.
 */
using System;
using System.Collections.Generic;
using PPE.Utils;
using DAL;

namespace BL.Produccion
{
    public partial class PresupuestoItemBl
    {
        /// <summary>
        /// Actualiza los totales del ítem principal sumando los ítems asociados
        /// </summary>
        /// <param name="itemId">Id del ítem principal</param>
        public static void ActualizarSubTotalAsociados(long itemId)
        {
            try
            {
                // Sums SubTotalInterno over the parent's active children only, so rows with Estado
                // other than 1 are left out. For example, children of 100 and 250 plus an inactive
                // child of 80 give 350. SUM yields NULL when no child matches.
                String consulta = "SELECT SUM(SubTotalInterno) FROM pro_presupuestos_items WHERE ProPresupuestoItemId = @ItemId AND Estado = 1 LIMIT 1";
                var datosConsulta = new
                {
                    ItemId = itemId
                };

                // The single aggregate comes back as a nullable decimal, so "no children" can be
                // told apart from a real zero sum.
                Decimal? totalSubTotalAsociados = ADB.Query<Decimal?>(consulta, datosConsulta);
                // Turning NULL into 0 means a parent whose children were all removed or
                // deactivated has SubTotalAsociados reset to 0 rather than left stale or written
                // as NULL.
                if(!totalSubTotalAsociados.HasValue)
                {
                    totalSubTotalAsociados = 0;
                }

                // The parent row is matched by Id alone, so it is updated whatever its own Estado
                // is.
                String actualizar = "UPDATE pro_presupuestos_items SET SubTotalAsociados = @SubTotalAsociados WHERE Id = @ItemId";
                var datosActualizar = new
                {
                    ItemId = itemId,
                    SubTotalAsociados = totalSubTotalAsociados
                };

                ADB.Update(actualizar, datosActualizar);

            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Actualiza los totales del ítem principal sumando los ítems asociados
        /// </summary>
        /// <param name="itemId">Id del ítem principal</param>
        public static void ActualizarTotalCostoAsociados(long itemId)
        {
            try
            {
                // Same roll-up as the subtotal method, but over CostoInterno. For example, active
                // children costing 40 and 60 give TotalCostoAsociados = 100.
                String consulta = "SELECT SUM(CostoInterno) FROM pro_presupuestos_items WHERE ProPresupuestoItemId = @ItemId AND Estado = 1 LIMIT 1";
                var datosConsulta = new
                {
                    ItemId = itemId
                };

                // A NULL sum, meaning no active children, is stored as 0 by the next check. The
                // sum is not compared with the current value, so the UPDATE always runs.
                Decimal? totalCostosAsociados = ADB.Query<Decimal?>(consulta, datosConsulta);
                if (!totalCostosAsociados.HasValue)
                {
                    totalCostosAsociados = 0;
                }

                // Only TotalCostoAsociados is written, so SubTotalAsociados must be refreshed
                // separately with ActualizarSubTotalAsociados when subtotals change too.
                String actualizar = "UPDATE pro_presupuestos_items SET TotalCostoAsociados = @TotalCostoAsociados WHERE Id = @ItemId";
                var datosActualizar = new
                {
                    ItemId = itemId,
                    TotalCostoAsociados = totalCostosAsociados
                };

                ADB.Update(actualizar, datosActualizar);

            }
            catch (Exception ex)
            {
                throw;
            }
        }


        /// <summary>
        /// Se comprueba que el item principal no tenga items asociados que forman parte de una orden de compra
        /// </summary>
        /// <param name="itemId">Id del ítem principal</param>
        /// <returns></returns>
        public static Boolean ValidarAsociadosConOrdenCompra(long itemId)
        {
            Boolean tieneOrdenCompra = false;
            try
            {
                // Counts the parent's active children that carry a purchase-order id. The Total
                // alias is not used; ADB.Query<int> reads the single count value.
                String consulta = "SELECT COUNT(*) AS Total FROM pro_presupuestos_items WHERE ProPresupuestoItemId = @ItemId AND PropresupuestoOrdenCompraId IS NOT NULL AND Estado = 1";

                var datos = new
                {
                    ItemId = itemId
                };

                // Any count of one or more returns true. For example, three children with one of
                // them on a purchase order gives 1, which is greater than 0, so the result is
                // true.
                tieneOrdenCompra = ADB.Query<int>(consulta, datos) > 0;

            }
            catch (Exception)
            {
                throw;
            }
            return tieneOrdenCompra;
        }

        /// <summary>
        ///  Se comprueba que el item principal no tenga items asociados que forman parte de una orden de compra
        /// </summary>
        /// <param name="itemId">Id del ítem principal</param>
        /// <param name="tr">Transacción</param>
        /// <returns></returns>
        public static Boolean ValidarAsociadosConOrdenCompra(long itemId, dynamic tr)
        {
            Boolean tieneOrdenCompra = false;
            try
            {
                // Same statement as the overload without a transaction.
                String consulta = "SELECT COUNT(*) AS Total FROM pro_presupuestos_items WHERE ProPresupuestoItemId = @ItemId AND PropresupuestoOrdenCompraId IS NOT NULL AND Estado = 1";

                var datos = new
                {
                    ItemId = itemId
                };

                // The only difference is that tr is passed to ADB.Query, so the count can run
                // within the caller's transaction.
                tieneOrdenCompra = ADB.Query<int>(consulta, datos, tr) > 0;

            }
            catch (Exception)
            {
                throw;
            }
            return tieneOrdenCompra;
        }


        /// <summary>
        /// Se comprueba que el item principal no tenga items asociados que forman parte de una orden de Producción
        /// </summary>
        /// <param name="itemId">Id del ítem principal</param>
        /// <returns></returns>
        public static Boolean ValidarAsociadosConOrdenProduccion(long itemId)
        {
            Boolean tieneOrdenProduccion = false;
            try
            {
                // Counts the parent's active children that carry a production-order id. It mirrors
                // the purchase-order check.
                String consulta = "SELECT COUNT(*) AS Total FROM pro_presupuestos_items WHERE ProPresupuestoItemId = @ItemId AND PropresupuestoOrdenProduccionId IS NOT NULL AND Estado = 1";

                var datos = new
                {
                    ItemId = itemId
                };

                tieneOrdenProduccion = ADB.Query<int>(consulta, datos) > 0;

            }
            catch (Exception)
            {
                throw;
            }
            return tieneOrdenProduccion;
        }

        /// <summary>
        ///  Se comprueba que el item principal no tenga items asociados que forman parte de una orden de Producción
        /// </summary>
        /// <param name="itemId">Id del ítem principal</param>
        /// <param name="tr">Transacción</param>
        /// <returns></returns>
        public static Boolean ValidarAsociadosConOrdenProduccion(long itemId, dynamic tr)
        {
            Boolean tieneOrdenProduccion = false;
            try
            {
                // Same statement as the production-order overload without tr.
                String consulta = "SELECT COUNT(*) AS Total FROM pro_presupuestos_items WHERE ProPresupuestoItemId = @ItemId AND PropresupuestoOrdenProduccionId IS NOT NULL AND Estado = 1";

                var datos = new
                {
                    ItemId = itemId
                };

                // Passing tr lets this check run within the caller's transaction, so it can see
                // changes the caller has not yet committed.
                tieneOrdenProduccion = ADB.Query<int>(consulta, datos, tr) > 0;

            }
            catch (Exception)
            {
                throw;
            }
            return tieneOrdenProduccion;
        }


        /// <summary>
        /// Se comprueba que el item de un anticipo no esté en aprobación, aprobado o abonado
        /// </summary>
        /// <param name="itemId">Id del ítem en anticipo</param>
        /// <returns></returns>
        public static Boolean ValidarItemConAnticipo(long itemId)
        {
            Boolean tieneAnticipo = false;
            try
            {
                // Looks at the item itself, not its children. It counts the item's active
                // advance-item links whose advance header is active and in one of five states:
                // Registrado, EnAprobacion, Aprobado, Desembolsado or Legalizado. Each state's
                // GetHashCode() text is concatenated into the SQL, so the filter depends on those
                // values matching GenAnticipoEstadoId. The header conditions sit in the INNER
                // JOIN's ON clause, where they drop rows the same way a WHERE condition would.
                String consulta = "SELECT COUNT(*) AS Total " +
                                  "FROM pro_presupuestos_anticipos_items ppai " +
                                  "INNER JOIN pro_presupuestos_anticipos ppa ON ppa.Id = ppai.ProPresupuestoAnticipoId AND ppa.Estado = 1 " +
                                  "AND (ppa.GenAnticipoEstadoId = " + PresupuestoItemAnticipoBl.TipoEstadoAnticipo.Registrado.GetHashCode().ToString() +
                                        " OR ppa.GenAnticipoEstadoId = " + PresupuestoItemAnticipoBl.TipoEstadoAnticipo.EnAprobacion.GetHashCode().ToString() +
                                        " OR ppa.GenAnticipoEstadoId = " + PresupuestoItemAnticipoBl.TipoEstadoAnticipo.Aprobado.GetHashCode().ToString() +
                                        " OR ppa.GenAnticipoEstadoId = " + PresupuestoItemAnticipoBl.TipoEstadoAnticipo.Desembolsado.GetHashCode().ToString() +
                                        " OR ppa.GenAnticipoEstadoId = " + PresupuestoItemAnticipoBl.TipoEstadoAnticipo.Legalizado.GetHashCode().ToString() +
                                        ") " +
                                  "WHERE ppai.ProPresupuestoItemId = @ItemId AND ppai.Estado = 1";

                var datos = new
                {
                    ItemId = itemId
                };

                // Returns true if at least one link matches. An item whose only advance is in a
                // state outside the five listed counts as free.
                tieneAnticipo = ADB.Query<int>(consulta, datos) > 0;

            }
            catch (Exception)
            {
                throw;
            }
            return tieneAnticipo;
        }

        /// <summary>
        /// Se comprueba que el item principal no tenga items asociados que forman parte de un anticipo, que no esté 
        /// en aprobación, aprobado o abonado
        /// </summary>
        /// <param name="itemId">Id del ítem principal</param>
        /// <returns></returns>
        public static Boolean ValidarAsociadosConAnticipo(long itemId)
        {
            Boolean tieneAnticipo = false;
            try
            {
                // Child version of the advance check. It joins the parent's children
                // (ppi.ProPresupuestoItemId = @ItemId) to their advance links and headers, using
                // the same five-state filter. Only the link's and the header's Estado are
                // filtered, so children are matched whatever their own Estado is.
                String consulta = "SELECT COUNT(*) AS Total " +
                                  "FROM pro_presupuestos_items ppi " +
                                  "INNER JOIN pro_presupuestos_anticipos_items ppai ON ppai.ProPresupuestoItemId = ppi.Id "+
                                  "INNER JOIN pro_presupuestos_anticipos ppa ON ppa.Id = ppai.ProPresupuestoAnticipoId AND ppa.Estado = 1 " +
                                  "AND (ppa.GenAnticipoEstadoId = " + PresupuestoItemAnticipoBl.TipoEstadoAnticipo.Registrado.GetHashCode().ToString() +
                                        " OR ppa.GenAnticipoEstadoId = " + PresupuestoItemAnticipoBl.TipoEstadoAnticipo.EnAprobacion.GetHashCode().ToString() +
                                        " OR ppa.GenAnticipoEstadoId = " + PresupuestoItemAnticipoBl.TipoEstadoAnticipo.Aprobado.GetHashCode().ToString() +
                                        " OR ppa.GenAnticipoEstadoId = " + PresupuestoItemAnticipoBl.TipoEstadoAnticipo.Desembolsado.GetHashCode().ToString() +
                                        " OR ppa.GenAnticipoEstadoId = " + PresupuestoItemAnticipoBl.TipoEstadoAnticipo.Legalizado.GetHashCode().ToString() +
                                        ") " +
                                  "WHERE ppi.ProPresupuestoItemId = @ItemId AND ppai.Estado = 1";

                var datos = new
                {
                    ItemId = itemId
                };

                // True when any child, through any active link, sits on an advance in one of the
                // listed states.
                tieneAnticipo = ADB.Query<int>(consulta, datos) > 0;

            }
            catch (Exception)
            {
                throw;
            }
            return tieneAnticipo;
        }

        /// <summary>
        /// Se comprueba que el item no tenga una orden de compra activa
        /// </summary>
        /// <param name="itemId">Id del ítem</param>
        /// <returns></returns>
        public static Boolean ValidarItemConOrdenCompra(long itemId)
        {
            Boolean tieneOc = false;
            try
            {
                // Unlike ValidarAsociadosConOrdenCompra, this matches the row whose Id is the
                // given item. The count is therefore 0 or 1 for a single active item with a
                // purchase-order id.
                String consulta = "SELECT COUNT(*) " +
                                  "FROM pro_presupuestos_items ppia " +
                                  "WHERE ppia.Id = @ItemId AND ppia.ProPresupuestoOrdenCompraId IS NOT NULL AND ppia.Estado = 1 ";

                var datos = new
                {
                    ItemId = itemId
                };

                // The result is true only when the item is active and its
                // ProPresupuestoOrdenCompraId is set.
                tieneOc = ADB.Query<int>(consulta, datos) > 0;

            }
            catch (Exception)
            {
                throw;
            }
            return tieneOc;
        }

        /// <summary>
        /// Se comprueba que el item no tenga una orden de Producción activa
        /// </summary>
        /// <param name="itemId">Id del ítem</param>
        /// <returns></returns>
        public static Boolean ValidarItemConOrdenProduccion(long itemId)
        {
            Boolean tieneOp = false;
            try
            {
                // Checks the item's own ProPresupuestoOrdenProduccionId rather than its
                // children's. An inactive item counts as having no production order.
                String consulta = "SELECT COUNT(*) " +
                                  "FROM pro_presupuestos_items ppia " +
                                  "WHERE ppia.Id = @ItemId AND ppia.ProPresupuestoOrdenProduccionId IS NOT NULL AND ppia.Estado = 1 ";

                var datos = new
                {
                    ItemId = itemId
                };

                // A count above zero means the active item is already tied to a production order.
                tieneOp = ADB.Query<int>(consulta, datos) > 0;

            }
            catch (Exception)
            {
                throw;
            }
            return tieneOp;
        }

        /// <summary>
        /// Se consulta el mayor orden de los item del presupuesto
        /// </summary>
        /// <param name="presupuestoId">Id del presupuesto</param>
        /// <param name="presupuestoVersionId">Id de la versión del presupuesto</param>
        /// <returns></returns>
        public static int ConsultarMayorOrdenPorPresupuesto(long presupuestoId, long presupuestoVersionId)
        {
            int mayorOrden = 0;
            try
            {
                // Takes the highest Orden among active items of one budget and version. For
                // example, orders 1, 2 and 5 give 5. MAX yields NULL when the version has no
                // active items.
                String consulta = "SELECT MAX(Orden) FROM pro_presupuestos_items WHERE ProPresupuestoId = @PresupuestoId AND ProPresupuestoVersionId = @PresupuestoVersionId AND Estado = 1 LIMIT 1";
                var datos = new
                {
                    PresupuestoId = presupuestoId,
                    PresupuestoVersionId = presupuestoVersionId
                };
                // GetValueOrDefault turns a NULL maximum into 0, so an empty version reports 0
                // instead of throwing.
                mayorOrden = ADB.Query<int?>(consulta, datos).GetValueOrDefault();

            }
            catch (Exception)
            {
                throw;
            }
            return mayorOrden;
        }

        /// <summary>
        /// Reads TotalVolumen of one active item. It returns 0 when the query yields no value, for
        /// example a NULL column, so a missing volume and a real zero look the same to callers.
        /// </summary>
        public static decimal ConsultaTotalVolumen(long id)
        {
            decimal totalVolumen = 0;

            try
            {
                // The @ItemId placeholder is bound from the anonymous object's ItemId property, so
                // the two names must stay identical.
                String consulta = "SELECT pi.TotalVolumen FROM pro_presupuestos_items pi WHERE pi.Id = @ItemId AND pi.Estado = 1";
                var datos = new
                {
                    ItemId = id
                };
                Decimal? value = ADB.Query<Decimal?>(consulta, datos);
                if (value.HasValue)
                    totalVolumen = value.Value;

            }
            catch (Exception ex)
            {
                throw;
            }
            return totalVolumen;
        }

        /// <summary>
        /// Reads SubTotalInterno for a single active item. This is the same column that
        /// ActualizarSubTotalAsociados sums across children.
        /// </summary>
        public static decimal ConsultarSubTotalInterno(long id)
        {
            decimal subtotalCostoInterno = 0;

            try
            {
                // Here the placeholder is @Id, matched by the Id property below. Renaming either
                // one alone breaks the binding.
                String consulta = "SELECT pi.SubTotalInterno FROM pro_presupuestos_items pi WHERE pi.Id = @Id AND pi.Estado = 1";
                var datos = new
                {
                    Id = id
                };
                // A null result falls through, so the method returns the initial 0.
                Decimal? value = ADB.Query<Decimal?>(consulta, datos);
                if (value.HasValue)
                    subtotalCostoInterno = value.Value;

            }
            catch (Exception ex)
            {
                throw;
            }
            return subtotalCostoInterno;
        }

        /// <summary>
        /// Reads TotalImpuestosInternos for one active item. It uses the same null-to-zero fallback
        /// as the other single-value reads.
        /// </summary>
        public static decimal ConsultarTotalImpuestoInterno(long id)
        {
            decimal totalImpInterno = 0;

            try
            {
                String consulta = "SELECT pi.TotalImpuestosInternos FROM pro_presupuestos_items pi WHERE pi.Id = @Id AND pi.Estado = 1";
                var datos = new
                {
                    Id = id
                };
                // When the query yields no value, totalImpInterno keeps its initial 0 and that is
                // what is returned.
                Decimal? value = ADB.Query<Decimal?>(consulta, datos);
                if (value.HasValue)
                    totalImpInterno = value.Value;

            }
            catch (Exception ex)
            {
                throw;
            }
            return totalImpInterno;
        }
    }
}
