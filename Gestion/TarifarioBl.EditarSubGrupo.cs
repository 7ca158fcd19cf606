/*
 * Edits a tariff subgroup by copying it rather than updating it in place. A new subgroup row is
 * inserted, each active item of the old subgroup is copied under it together with its tax links,
 * and then the old subgroup is set inactive. A duplicate-name check runs first, before any
 * connection is opened. All writes share one database transaction, so they either commit together
 * or are rolled back together. Failures come back as a message on the returned Transaction object
 * rather than as an exception.
 */
using System;
using MySql.Data.MySqlClient;
using static DAL.AccesoBaseDatos;
using static PPE.Utils.Utils;
using PPE.Utils;
using System.Collections.Generic;
using static System.Convert;

namespace BL.Gestion
{
    public partial class TarifarioBl
    {
        public Transaction EditarTarifarioSubGrupo<I>(dynamic model)
        {
            // This object is returned on every path, but its State is set to Commited only after a
            // successful commit, so callers must check State as well as Message.
            var transaction = new Transaction();
            // Starts as an unopened connection so that the finally block has something to close
            // even when the duplicate check returns early.
            var conexion = new MySqlConnection();
            try
            {
                // Runs before any connection or transaction is opened, so a rejected name causes
                // no writes at all.
                if (ExisteNombreTarifarioSubGrupo(model.SubNombre, model.EmpresaId, model.NombreGrupo, model.Id))
                {
                    transaction.Message = "El nombre del subgrupo ya se adiciono a este grupo.";
                    return transaction;
                }

                conexion = AbrirConexion();
                // Every command below joins this transaction, which keeps the new subgroup, the
                // copied items and the retired old subgroup consistent with one another.
                var tran = conexion.BeginTransaction();
                try
                {
                    long subGrupo;
                    List<I> items;

                    using (var cmdr = conexion.CreateCommand())
                    {
                        cmdr.Transaction = tran;
                        var insertSubGRupo =
                            "INSERT INTO ges_tarifarios_grupos (GesEmpresaId, Nombre, GesTarifarioGrupoId) VALUES (@empresa, @nombre, @grupo)";
                        cmdr.CommandText = insertSubGRupo;
                        cmdr.Prepare();
                        cmdr.Parameters.AddWithValue("@empresa", model.EmpresaId);
                        cmdr.Parameters.AddWithValue("@nombre", model.SubNombre);
                        // NombreGrupo is bound to the parent-id column GesTarifarioGrupoId, so the
                        // new subgroup is placed under that group.
                        cmdr.Parameters.AddWithValue("@grupo", model.NombreGrupo);
                        cmdr.ExecuteNonQuery();
                        // The new subgroup's id must exist before the item copies can be inserted,
                        // because each copy points to it.
                        subGrupo = cmdr.LastInsertedId;
                    }

                    using (var cmdr = conexion.CreateCommand())
                    {
                        cmdr.Transaction = tran;
                        // One row per active item; its taxes are copied from the item itself below.
                        var getItemSubGrupo =
                            "SELECT  gti.Id, gti.Nombre AS Item, gtg.Id AS SubGrupoId, gtg2.Id AS GrupoId, gti.Tarifas, " +
                            "gti.Volumen, gti.DescuentosAdicionales, gtg.GesEmpresaId, pd.ParPaisId FROM ges_tarifarios_items gti " +
                            "INNER JOIN ges_tarifarios_grupos gtg ON gtg.Id = gti.GesTarifariosGruposId INNER JOIN ges_tarifarios_grupos gtg2 ON gtg2.Id = gtg.GesTarifarioGrupoId " +
                            "INNER JOIN ges_empresas ge ON ge.Id = gtg.GesEmpresaId INNER JOIN par_ciudades pc  ON pc.Id = ge.ParCiudadId INNER JOIN par_deptos pd  ON pd.Id = pc.ParDeptoId " +
                            "INNER JOIN par_paises pp  ON pp.Id = pd.ParPaisId " +
                            "WHERE gti.GesTarifariosGruposId = @SubgrupoId " +
                            "AND gti.Estado = 1";
                        cmdr.CommandText = getItemSubGrupo;
                        cmdr.Prepare();
                        // Reads items from the old subgroup model.Id, not from the new one just
                        // inserted.
                        cmdr.Parameters.AddWithValue("@SubgrupoId", model.Id);
                        using (var lector = cmdr.ExecuteReader())
                        {
                            items = AutoMapperList<I>(lector);
                        }
                    }

                    // Each item is copied once with all of its taxes. With no active items, only
                    // the new subgroup is created.
                    foreach (dynamic item in items)
                    {
                        using (var cmdr = conexion.CreateCommand())
                        {
                            cmdr.Transaction = tran;
                            var insert =
                            "INSERT INTO ges_tarifarios_items (Nombre, GesTarifariosGruposId, Tarifas, Volumen, DescuentosAdicionales) VALUES (@NombreItems, @SubGrupoI, @Tarifa, @Volumen, @Descuentos)";
                                cmdr.CommandText = insert;
                                cmdr.Prepare();
                                cmdr.Parameters.AddWithValue("@NombreItems", item.Item);
                                cmdr.Parameters.AddWithValue("@SubGrupoI", subGrupo);
                                cmdr.Parameters.AddWithValue("@Tarifa", item.Tarifas);
                                cmdr.Parameters.AddWithValue("@Volumen", item.Volumen);
                                cmdr.Parameters.AddWithValue("@Descuentos", item.DescuentosAdicionales);
                                cmdr.ExecuteNonQuery();
                                // Captured before CommandText is replaced, because the tax copy
                                // below needs the new item's id.
                                var relItem = cmdr.LastInsertedId;
                                var relInsert =
                                    "INSERT INTO ges_tarifarios_impuestos (gesTarifariosItemId, ParImpuestoId) SELECT @relItem, ParImpuestoId FROM ges_tarifarios_impuestos WHERE gesTarifariosItemId = @oldItem";
                                cmdr.CommandText = relInsert;
                                cmdr.Prepare();
                                cmdr.Parameters.AddWithValue("@relItem", relItem);
                                cmdr.Parameters.AddWithValue("@oldItem", item.Id);
                                cmdr.ExecuteNonQuery();
                        }
                    }

                    using (var cmdr = conexion.CreateCommand())
                    {
                        cmdr.Transaction = tran;
                        var getItemSubGrupo =
                            "UPDATE ges_tarifarios_grupos  SET Estado = 0 WHERE Id = @id";
                        cmdr.CommandText = getItemSubGrupo;
                        cmdr.Prepare();
                        cmdr.Parameters.AddWithValue("@id", model.Id);
                        cmdr.ExecuteNonQuery();
                    }

                    tran.Commit();
                    transaction.State = TransactionState.Commited;
                    transaction.Message = "Transacción finalizada correctamente.";
                }
                catch (Exception)
                {
                    // Undoes the new subgroup, the item and tax copies and the deactivation. The
                    // rethrow passes the error to the outer catch, which turns it into a message.
                    tran.Rollback();
                    throw;
                }
            }
            catch (Exception e)
            {
                // Errors are reported through the returned object instead of being thrown to the
                // caller.
                transaction.Message = e.Message;
            }
            finally
            {
                // Also runs after the early return for a duplicate name, when the connection was
                // never opened.
                CerrarConexion(conexion);
            }
            return transaction;
        }
    }
}
