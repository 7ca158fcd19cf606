/*
 * Lists the active items of one budget version for a paged, searchable grid request and returns
 * them inside a Transaction. A count query with the same filters runs first, and only when it
 * finds rows does a second query select the columns, append the request's ordering and limit, and
 * map the rows to T. Each mapped item is then given, through dynamic binding, its internal and
 * external tax lists and a Bloquear flag built from order and advance checks. The connection
 * opened at the start is closed in the finally block whether the work succeeds or throws.
 */
using System;
using System.Collections.Generic;
using PPE.Utils;
using MySql.Data.MySqlClient;
using DAL;

namespace BL.Produccion
{
    public partial class PresupuestoItemBl
    {
        /// <summary>
        /// T is bound dynamically further down, so it must expose Id, OrdenCompraId,
        /// OrdenProduccionId, ImpuestosInterno, ImpuestosExterno and Bloquear; a missing member
        /// throws at run time and ends up in the catch.
        /// </summary>
        public Transaction Listar<T>(long presupuestoId, long presupuestoVersionId, RequestDT request)
        {
            Transaction trans = new Transaction();
            MySqlConnection conn = new MySqlConnection();

            try
            {
                conn = AccesoBaseDatos.AbrirConexion();

                var sql = "";
                sql += "SELECT COUNT(*) ";
                sql += "FROM pro_presupuestos_items ppi ";
                // Only rows with Estado = 1 and no ProPresupuestoItemId are counted, and the
                // listing query below repeats the same conditions.
                sql += "WHERE ppi.ProPresupuestoId = @PresupuestoId AND ppi.ProPresupuestoVersionId = @PresupuestoVersionId AND ppi.ProPresupuestoItemId IS NULL AND ppi.Estado = 1 ";

                var search = request.search.value;
                // The same @Search pattern is matched against four text columns; with a null
                // search the clause is left out, so the parameter bound later goes unused.
                if (search != null) sql = sql + " AND ( ppi.Grupo LIKE @Search OR ppi.Nombre LIKE @Search OR ppi.DescripcionInterna LIKE @Search OR ppi.DescripcionExterna LIKE @Search )";

                var sqlRecordsTotal = sql;

                int recordsTotal;

                using (var cmdRecordsTotal = conn.CreateCommand())
                {
                    cmdRecordsTotal.CommandText = sqlRecordsTotal;
                    cmdRecordsTotal.Prepare();

                    cmdRecordsTotal.Parameters.AddWithValue("@PresupuestoId", presupuestoId);
                    cmdRecordsTotal.Parameters.AddWithValue("@PresupuestoVersionId", presupuestoVersionId);
                    cmdRecordsTotal.Parameters.AddWithValue("@Search", "%" + search + "%");

                    // Because the search clause is included, RecordsTotal is the filtered count
                    // and not the count of every active item in the version.
                    recordsTotal = Convert.ToInt32(cmdRecordsTotal.ExecuteScalar());
                }

                var listaPresupuestosItems = new List<T>();
                // With a zero count the second query is skipped and an empty list is returned.
                if (recordsTotal > 0)
                {
                    sql = "";
                    sql += "FROM pro_presupuestos_items ppi ";
                    sql += "WHERE ppi.ProPresupuestoId = @PresupuestoId AND ppi.ProPresupuestoVersionId = @PresupuestoVersionId AND ppi.ProPresupuestoItemId IS NULL AND ppi.Estado = 1 ";
                    if (search != null) sql = sql + " AND ( ppi.Grupo LIKE @Search OR ppi.Nombre LIKE @Search OR ppi.DescripcionInterna LIKE @Search OR ppi.DescripcionExterna LIKE @Search )";

                    var sqlExec = "";

                    // RentabilidadParcial is external subtotal minus internal cost, and its
                    // percentage is that margin over the external subtotal, rounded to two places:
                    // 1000 and 750 give 250 and 25.00.
                    sqlExec += "SELECT ppi.Id AS Id,ppi.Orden,ppi.Comisionable,ppi.Mandato,ppi.ProPresupuestoOrdenProduccionId AS OrdenProduccionId, ppi.ProPresupuestoOrdenCompraId AS OrdenCompraId, ppi.Grupo,ppi.Nombre,ppi.DescripcionInterna,ppi.GesProveedorId AS ProveedorId,ppi.Dias,ppi.Cantidad,ppi.ValorUnitarioInterno,ppi.SubTotalInterno,ppi.PorcentajeAnticipo,ppi.Volumen,ppi.CostoInterno,ppi.DescripcionExterna,ppi.ValorUnitarioExterno,ppi.SubTotalExterno,ppi.CostoExterno,(ppi.SubTotalExterno - ppi.CostoInterno) as RentabilidadParcial,ROUND((((ppi.SubTotalExterno - ppi.CostoInterno)/ppi.SubTotalExterno )*100),2) as PorcentajeRentabilidadParcial,ppi.CantidadAsociados,ppi.SubTotalAsociados,ppi.TotalCostoAsociados ";
                    sqlExec += sql;

                    var order = request.SqlOrder;
                    var limit = request.SqlLimit;

                    // SqlOrder and SqlLimit are pasted in as text after the WHERE clause, so they
                    // must already be valid ORDER BY and LIMIT fragments, or empty.
                    sqlExec += " " + order + " " + limit;

                    using (var cmdItems = conn.CreateCommand())
                    {
                        cmdItems.CommandText = sqlExec;
                        cmdItems.Prepare();

                        cmdItems.Parameters.AddWithValue("@PresupuestoId", presupuestoId);
                        cmdItems.Parameters.AddWithValue("@PresupuestoVersionId", presupuestoVersionId);
                        cmdItems.Parameters.AddWithValue("@Search", "%" + search + "%");

                        using (var rdrItems = cmdItems.ExecuteReader())
                        {
                            listaPresupuestosItems = Utils.AutoMapperList<T>(rdrItems);

                        }
                    }

                    if (listaPresupuestosItems.Count > 0)
                    {
                        foreach (var item in listaPresupuestosItems)
                        {
                            dynamic presupuestoItemId = item;

                            presupuestoItemId.ImpuestosInterno = PresupuestoItemImpuestoBl.ListarImpuestosInternosIdPorItemId(presupuestoItemId.Id);
                            presupuestoItemId.ImpuestosExterno = PresupuestoItemImpuestoBl.ListarImpuestosExternosIdPorItemId(presupuestoItemId.Id);

                            var tieneCompras = false;
                            // Bloquear becomes true at the first check that succeeds: the item's
                            // own order ids, then orders on its associates, then advances on the
                            // item or its associates. The later database checks run only when the
                            // earlier ones fail.
                            if (presupuestoItemId.OrdenCompraId != null || presupuestoItemId.OrdenProduccionId != null)
                            {
                                tieneCompras = true;
                            }
                            else
                            {
                                if (ValidarAsociadosConOrdenCompra(presupuestoItemId.Id) || ValidarAsociadosConOrdenProduccion(presupuestoItemId.Id))
                                {
                                    tieneCompras = true;
                                }
                                else
                                {
                                    if (ValidarItemConAnticipo(presupuestoItemId.Id) || ValidarAsociadosConAnticipo(presupuestoItemId.Id))
                                    {
                                        tieneCompras = true;
                                    }
                                }
                            }

                            presupuestoItemId.Bloquear = tieneCompras;
                        }
                    }


                }

                // The Ok state and the total are set only here, so a thrown exception leaves the
                // first Transaction with just its Message filled in.
                trans = new Transaction
                {
                    Result = listaPresupuestosItems,
                    RecordsTotal = recordsTotal,
                    State = TransactionState.Ok
                };

            }
            catch (Exception e)
            {
                trans.Message = e.Message;
            }
            finally
            {
                // This closes the connection on success and on failure alike.
                AccesoBaseDatos.CerrarConexion(conn);
            }

            return trans;
        }
    }
}
