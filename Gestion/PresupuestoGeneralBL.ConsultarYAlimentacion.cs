/*
 * Reads general budget records from MySQL and returns them wrapped in a Transaction, with Result
 * set and State marked Ok on success or the exception text in Message on failure. Consultar maps
 * one budget header, while the two listing methods build a three-level tree of groups, their items
 * and each item's monthly values. Each method opens its own connection, runs its queries one after
 * another on it, and closes it in a finally block. Each level is filled in through dynamic
 * properties on caller-supplied types.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using PPE.Utils;

namespace BL.Gestion
{
    public partial class PresupuestoGeneralBL
    {
        /// <summary>
        /// Returns the active budget with the given id as a single T, using the column names
        /// PresupuestoGeneralId, Anio and EmpresaId; rows with Estado other than 1 are excluded by
        /// the query.
        /// </summary>
        public Transaction Consultar<T>(long id)
        {
            var response = new Transaction();
            // Starting with a fresh object means the finally block has something to pass to
            // CerrarConexion even if AbrirConexion throws.
            var connection = new MySqlConnection();
            try
            {
                connection = DAL.AccesoBaseDatos.AbrirConexion();
                var query = @"SELECT Id AS PresupuestoGeneralId, Anio, EmpresaId FROM ges_presupuestos_generales WHERE Id = @Id AND Estado = 1";
                T data;
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    command.Prepare();
                    command.Parameters.AddWithValue("@Id", id);
                    using (var reader = command.ExecuteReader())
                    {
                        data = Utils.AutoMapper<T>(reader);
                    }
                }

                // State becomes Ok only after the query and mapping finish; on any exception only
                // Message is filled.
                response.Result = data;
                response.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                response.Message = ex.Message;
            }
            finally
            {
                DAL.AccesoBaseDatos.CerrarConexion(connection);
            }

            return response;
        }

        public Transaction ListarAlimentacionItems<G, I, M>(long presupuestoGeneralId)
        {
            var response = new Transaction();
            var connection = new MySqlConnection();
            try
            {
                connection = DAL.AccesoBaseDatos.AbrirConexion();
                // Finds the top-level groups whose items have an active detail row in this budget.
                // For example, if detail rows point at items 10 and 11 under group 3 and item 12
                // under group 5, the result is groups 3 and 5 once each, ordered by Id.
                var query = @"SELECT preta.Id AS Id, preta.Nombre AS Nombre FROM ges_presupuestos_generales_tarifario_detalle as d INNER JOIN ges_presupuestos_generales pregen ON pregen.Id = d.GesPresupuestoGeneralId INNER JOIN  ges_presupuestos_generales_tarifario t ON t.Id = d.GesPresupuestoGeneralItemId INNER JOIN ges_presupuestos_generales_tarifario preta ON t.GesPresupuestoGeneralGrupoId = preta.Id and preta.GesPresupuestoGeneralGrupoId is null WHERE d.GesPresupuestoGeneralId = @PresupuestoGeneralId AND d.Estado = 1  group by preta.Id order by preta.Id  ";
                var data = new List<G>();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    command.Prepare();
                    command.Parameters.AddWithValue("@PresupuestoGeneralId", presupuestoGeneralId);
                    using (var reader = command.ExecuteReader())
                    {
                        data = Utils.AutoMapperList<G>(reader);
                    }
                }

                // Per-group query: the group's items that have an active detail row in this
                // budget, with ValorMes and PorcentajeAcumulado taken from that detail row.
                query = @"SELECT t.Id AS Id, t.Nombre AS Nombre, d.ValorMes AS ValorMes, d.PorcentajeAcumulado FROM ges_presupuestos_generales_tarifario_detalle d INNER JOIN ges_presupuestos_generales_tarifario t ON t.Id = d.GesPresupuestoGeneralItemId AND t.GesPresupuestoGeneralGrupoId = @GrupolId WHERE d.GesPresupuestoGeneralId = @PresupuestoGeneralId AND d.Estado = 1";
                // One item query per group and one month query per item run in sequence; two
                // groups with three items each cost 1 + 2 + 6 = 9 round trips.
                foreach (dynamic item in data)
                {
                    var items = new List<I>();
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = query;
                        command.Prepare();
                        command.Parameters.AddWithValue("@PresupuestoGeneralId", presupuestoGeneralId);
                        // item is dynamic, so item.Id is resolved at runtime from whatever G
                        // provides.
                        command.Parameters.AddWithValue("@GrupolId", item.Id);
                        // Each reader is disposed by its using block before the next command runs,
                        // since a MySQL connection allows only one open reader at a time.
                        using (var reader = command.ExecuteReader())
                        {
                            items = Utils.AutoMapperList<I>(reader);
                        }
                    }

                    // Monthly values for one item in this budget, read from the budget detail
                    // table rather than the tariff detail table used above.
                    var queryMes = @"SELECT Valor, Mes FROM ges_presupuestos_generales_detalle WHERE GesPresupuestoGeneralId = @PresupuestoGeneralId AND GesPresupuestoGeneralItemId = @ItemId AND Estado = 1";
                    foreach (dynamic subItem in items)
                    {
                        var meses = new List<M>();
                        using (var command = connection.CreateCommand())
                        {
                            command.CommandText = queryMes;
                            command.Prepare();
                            command.Parameters.AddWithValue("@PresupuestoGeneralId", presupuestoGeneralId);
                            command.Parameters.AddWithValue("@ItemId", subItem.Id);
                            using (var reader = command.ExecuteReader())
                            {
                                meses = Utils.AutoMapperList<M>(reader);
                            }
                        }

                        // Attaches the months to the item; an item with no active month rows gets
                        // whatever empty result AutoMapperList returns.
                        subItem.Meses = meses;
                    }

                    // Items are attached only after all their months are loaded, so the group is
                    // complete when assigned.
                    item.Items = items;
                }

                // Result holds the filled List of G; groups keep the order returned by the first
                // query.
                response.Result = data;
                response.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                response.Message = ex.Message;
            }
            finally
            {
                DAL.AccesoBaseDatos.CerrarConexion(connection);
            }

            return response;
        }

        /// <summary>
        /// Same tree as ListarAlimentacionItems, but the groups are restricted to active top-level
        /// groups whose Tipo is 'Metas'.
        /// </summary>
        public Transaction ListarAlimentacionItemsMetas<G, I, M>(long presupuestoGeneralId)
        {
            var response = new Transaction();
            var connection = new MySqlConnection();
            try
            {
                connection = DAL.AccesoBaseDatos.AbrirConexion();
                // The join to pgtp keeps only groups that have at least one child row; DISTINCT
                // lists such a group once however many children it has.
                var query = @"SELECT DISTINCT pgt.Id AS Id, pgt.Nombre AS Nombre FROM ges_presupuestos_generales_tarifario pgt INNER JOIN (SELECT DISTINCT(t.GesPresupuestoGeneralGrupoId) AS GrupoId FROM ges_presupuestos_generales_tarifario_detalle d INNER JOIN ges_presupuestos_generales_tarifario t ON t.Id = d.GesPresupuestoGeneralItemId WHERE d.GesPresupuestoGeneralId = @PresupuestoGeneralId AND d.Estado = 1 ) pftd ON pftd.GrupoId = pgt.Id INNER JOIN ges_presupuestos_generales_tarifario pgtp on(pgtp.GesPresupuestoGeneralGrupoId = pgt.Id and pgt.Tipo= 'Metas')WHERE pgt.Estado = 1 AND pgt.GesPresupuestoGeneralGrupoId IS NULL";
                // Unlike the other listing method, this group query has no ORDER BY, so the order
                // of groups is left to the database.
                var data = new List<G>();
              
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    command.Prepare();
                    command.Parameters.AddWithValue("@PresupuestoGeneralId", presupuestoGeneralId);
                    using (var reader = command.ExecuteReader())
                    {
                        data = Utils.AutoMapperList<G>(reader);
                    }
                }
                // Item and month lookups are the same as in ListarAlimentacionItems; only the
                // group selection differs.
                query = @"SELECT t.Id AS Id, t.Nombre AS Nombre, d.ValorMes AS ValorMes, d.PorcentajeAcumulado FROM ges_presupuestos_generales_tarifario_detalle d INNER JOIN ges_presupuestos_generales_tarifario t ON t.Id = d.GesPresupuestoGeneralItemId AND t.GesPresupuestoGeneralGrupoId = @GrupolId WHERE d.GesPresupuestoGeneralId = @PresupuestoGeneralId AND d.Estado = 1";
                // Each group gets its items and each item its months, one query at a time on the
                // same connection.
                foreach (dynamic item in data)
                {
                    var items = new List<I>();
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = query;
                        command.Prepare();
                        command.Parameters.AddWithValue("@PresupuestoGeneralId", presupuestoGeneralId);
                        command.Parameters.AddWithValue("@GrupolId", item.Id);
                        using (var reader = command.ExecuteReader())
                        {
                            items = Utils.AutoMapperList<I>(reader);
                        }
                    }

                    var queryMes = @"SELECT Valor, Mes FROM ges_presupuestos_generales_detalle WHERE GesPresupuestoGeneralId = @PresupuestoGeneralId AND GesPresupuestoGeneralItemId = @ItemId AND Estado = 1";
                    foreach (dynamic subItem in items)
                    {
                        var meses = new List<M>();
                        using (var command = connection.CreateCommand())
                        {
                            command.CommandText = queryMes;
                            command.Prepare();
                            command.Parameters.AddWithValue("@PresupuestoGeneralId", presupuestoGeneralId);
                            command.Parameters.AddWithValue("@ItemId", subItem.Id);
                            using (var reader = command.ExecuteReader())
                            {
                                meses = Utils.AutoMapperList<M>(reader);
                            }
                        }

                        subItem.Meses = meses;
                    }

                    item.Items = items;
                }

                // If no 'Metas' group qualifies, Result is the mapped list from the first query
                // with no nested queries run.
                response.Result = data;
                response.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                // The connection is still closed by the finally block after this catch runs.
                response.Message = ex.Message;
            }
            finally
            {
                DAL.AccesoBaseDatos.CerrarConexion(connection);
            }

            return response;
        }
    }
}
