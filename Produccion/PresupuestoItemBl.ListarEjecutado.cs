/*
 * Loads one page of an estimate version's top-level active items, for a paged table, together with
 * the total number of matching items. A cheap count query runs first, and the joined detail query
 * runs only when that count is above zero. Both queries share the same WHERE text and bind the
 * same three parameters. Each mapped row then gets its internal and external tax lists and a
 * Bloquear flag from a chain of checks on orders and advances.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using PPE.Utils;
using DAL;

namespace BL.Produccion
{
    public partial class PresupuestoItemBl
    {
        /// <summary>
        /// T is filled by column-name mapping and later used through dynamic, so it must expose Id,
        /// OrdenCompraId, OrdenProduccionId, ImpuestosInterno, ImpuestosExterno and Bloquear; a
        /// missing member throws at run time and ends up in the catch.
        /// </summary>
        public Transaction ListarEjecutado<T>(long presupuestoId, long presupuestoVersionId, RequestDT request)
        {
            Transaction result = new Transaction();
            // Starting with an unopened connection means the finally block still has an object to
            // pass to CerrarConexion if AbrirConexion throws.
            var connection = new MySqlConnection();

            try
            {
                connection = AccesoBaseDatos.AbrirConexion();
                string sqlCount, sql, filtro, orden, limite;
                
                // ProPresupuestoItemId IS NULL keeps only top-level items, not the ones hanging
                // under another item.
                filtro = $"WHERE ppi.ProPresupuestoId = @PresupuestoId AND ppi.ProPresupuestoVersionId = @PresupuestoVersionId " +
                         $"AND ppi.ProPresupuestoItemId IS NULL AND ppi.Estado = 1 ";
                // With no search text the LIKE clause is left out, though @Search is still bound
                // below. Text "cam" becomes "%cam%" and matches anywhere in the four columns.
                if (request.search.value != null) filtro += $" AND ( ppi.Grupo LIKE @Search OR ppi.Nombre LIKE @Search OR ppi.DescripcionInterna LIKE @Search OR ppi.DescripcionExterna LIKE @Search )";

                sqlCount = "SELECT COUNT(*) ";
                sql = "FROM pro_presupuestos_items ppi ";
                // The count reads only the base table, so it counts items rather than the rows the
                // joins would multiply.
                sqlCount = $"{sqlCount} {sql} {filtro}";

                int recordsTotal;
                var data = new List<T>();

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sqlCount;
                    command.Prepare();
                    command.Parameters.AddWithValue("@PresupuestoId", presupuestoId);
                    command.Parameters.AddWithValue("@PresupuestoVersionId", presupuestoVersionId);
                    command.Parameters.AddWithValue("@Search", "%" + request.search.value + "%");

                    recordsTotal = Convert.ToInt32(command.ExecuteScalar());
                }

                // With a zero count the detail query is skipped, and data stays an empty list.
                if (recordsTotal > 0)
                {
                    sql = "FROM pro_presupuestos_items ppi " +
                          "LEFT JOIN pro_presupuestos_anticipos_items ppai ON ppi.Id = ppai.ProPresupuestoItemId " +
                          "LEFT JOIN pro_presupuestos_anticipos ppa ON ppai.ProPresupuestoAnticipoId = ppa.Id " +
                          "LEFT JOIN pro_presupuestos_ordenes_compras ppoc ON ppoc.Id = ppi.ProPresupuestoOrdenCompraId " +
                          "LEFT JOIN pro_presupuestos_anticipos_legalizaciones ppal ON ppa.Id = ppal.ProPresupuestoAnticipoId ";
                    sql = "FROM pro_presupuestos_items ppi " +
                          "LEFT JOIN pro_presupuestos_anticipos_items ppai ON ppi.Id = ppai.ProPresupuestoItemId " +
                          "LEFT JOIN pro_presupuestos_anticipos ppa ON ppai.ProPresupuestoAnticipoId = ppa.Id " +
                          "LEFT JOIN pro_presupuestos_ordenes_compras ppoc ON ppoc.Id = ppi.ProPresupuestoOrdenCompraId " +
                          "LEFT JOIN pro_presupuestos_anticipos_legalizaciones ppal ON ppa.Id = ppal.ProPresupuestoAnticipoId ";


                    // The joins to advances, legalizations and purchase orders can give several
                    // rows per item, so GROUP BY ppi.Id folds them back to one. An item with one
                    // advance legalized twice, for 100 and 50, gets CostoInterno 150. Ordering and
                    // paging come from the request and go after the grouping.
                    sql = string.Format("SELECT ppi.Id AS Id,ppi.Orden,ppi.Comisionable,ppi.Mandato,ppi.ProPresupuestoOrdenProduccionId AS OrdenProduccionId, ppi.ProPresupuestoOrdenCompraId AS OrdenCompraId, ppi.Grupo,ppi.Nombre,ppi.DescripcionInterna,ppi.GesProveedorId AS ProveedorId,ppi.Dias,ppi.Cantidad,ppi.ValorUnitarioInterno,ppi.SubTotalInterno, " +
                                        "ppi.PorcentajeAnticipo,ppi.Volumen,COALESCE(MAX(ppoc.Total)) AS CostoOC,COALESCE(ppi.AcumuladoAnticipo) AS TotalAnticipos, COALESCE(SUM(ppal.TotalLegalizacion)) AS CostoInterno,ppi.DescripcionExterna,ppi.ValorUnitarioExterno,ppi.SubTotalExterno,ppi.CostoExterno,ppi.RentabilidadParcial,ppi.PorcentajeRentabilidadParcial,ppi.CantidadAsociados,ppi.SubTotalAsociados,ppi.TotalCostoAsociados " +
                                        "{0} " +
                                        "{1} " +
                                        "GROUP BY ppi.Id " +
                                        "{2} " +
                                        "{3} ", sql, filtro, request.SqlOrder, request.SqlLimit);

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = sql;
                        command.Prepare();
                        command.Parameters.AddWithValue("@PresupuestoId", presupuestoId);
                        command.Parameters.AddWithValue("@PresupuestoVersionId", presupuestoVersionId);
                        command.Parameters.AddWithValue("@Search", "%" + request.search.value + "%");

                        using (var reader = command.ExecuteReader())
                        {
                            data = Utils.AutoMapperList<T>(reader);
                        }
                    }

                    if (data.Count > 0)
                    {
                        foreach (var item in data)
                        {
                            // dynamic lets the code set members on the generic T without a type
                            // constraint.
                            dynamic lineaTmp = item;
                            //Impuesto Interno
                            lineaTmp.ImpuestosInterno = PresupuestoItemImpuestoBl.ListarImpuestosInternosIdPorItemId(lineaTmp.Id);

                            //Impuesto Externo
                            lineaTmp.ImpuestosExterno = PresupuestoItemImpuestoBl.ListarImpuestosExternosIdPorItemId(lineaTmp.Id);
                            
                            bool validar = false;

                            // The checks stop at the first true one, so the lookups that hit the
                            // database run only for items with no purchase order or production
                            // order of their own.
                            if (lineaTmp.OrdenCompraId != null || lineaTmp.OrdenProduccionId != null)
                                validar = true;
                            else if (ValidarAsociadosConOrdenCompra(lineaTmp.Id))
                                validar = true;
                            else if (ValidarAsociadosConOrdenProduccion(lineaTmp.Id))
                                validar = true;
                            else if (ValidarItemConAnticipo(lineaTmp.Id))
                                validar = true;
                            else if (ValidarAsociadosConAnticipo(lineaTmp.Id))
                                validar = true;

                            lineaTmp.Bloquear = validar;
                        }
                    }
                            
                }

                // On failure, result is still the Transaction made at the top, with only Message
                // set, so no rows or count come back.
                result = new Transaction
                {
                    Result = data,
                    RecordsTotal = recordsTotal,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
            }
            finally
            {
                // The connection is closed on every path, whether or not an exception was thrown.
                AccesoBaseDatos.CerrarConexion(connection);
            }

            return result;
        }
    }
}
