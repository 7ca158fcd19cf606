/*
 * Edits a tarifario group by copying it instead of updating it in place. It inserts a new group
 * row with the new name, then copies each active subgroup of the old group under the new row,
 * along with each subgroup's active items and each item's tax links. Finally it sets Estado = 0 on
 * the old group. All writes share one MySQL transaction on one connection, so a failure at any
 * step undoes them all. Errors are caught and returned in the Transaction's Message rather than
 * thrown.
 */
using MySql.Data.MySqlClient;
using PPE.Utils;
using System;
using System.Collections.Generic;

namespace BL.Gestion
{
    public partial class TarifarioBl
    {
        public Transaction EditarTarifarioGrupo<S, I>(dynamic model)
        {
            // Only the success path sets State to Commit, so callers tell success from failure by
            // State, while Message holds either the success text or the exception text.
            var trans = new Transaction();

            // Given a placeholder so that finally can always pass conn to CerrarConexion, even
            // after the early return or an error before the real connection exists.
            MySqlConnection conn = new MySqlConnection();

            try
            {
                // model.Id is passed so the check can leave out the group being edited. On a clash
                // the method returns before opening a connection, with State left at its default.
                if (ExisteNombreTarifarioGrupo(model.Nombre, model.EmpresaId, model.Id))
                {
                    trans.Message = "El nombre del grupo ya se adiciono.";
                    return trans;
                }

                conn = DAL.AccesoBaseDatos.AbrirConexion();

                // Every command below sets its Transaction to dbTrans, so the inner catch can undo
                // all inserts and the update together.
                MySqlTransaction dbTrans = conn.BeginTransaction();

                try
                {
                    long lastGrupoId;
                    List<S> items = new List<S>();

                    using (MySqlCommand command = conn.CreateCommand())
                    {
                        command.Transaction = dbTrans;
                        command.CommandText =
                              "INSERT INTO ges_tarifarios_grupos (GesEmpresaId, Nombre) VALUES (@empresa, @nombre)";
                        command.Prepare();
                        command.Parameters.AddWithValue("@empresa", model.EmpresaId);
                        command.Parameters.AddWithValue("@nombre", model.Nombre);

                        command.ExecuteNonQuery();
                        // lastGrupoId is the key of the new group row, and each copied subgroup
                        // points its GesTarifarioGrupoId at it.
                        lastGrupoId = command.LastInsertedId;
                    }

                    using (MySqlCommand command = conn.CreateCommand())
                    {
                        command.Transaction = dbTrans;
                        // Selects the active children of the old group, meaning rows whose
                        // GesTarifarioGrupoId equals model.Id. The column aliased NombreGrupo
                        // holds the parent id, not a name.
                        command.CommandText =
                              "SELECT gtg.Id, gtg.GesTarifarioGrupoId AS NombreGrupo, gtg.Nombre AS SubNombre " +
                              " FROM   ges_tarifarios_grupos gtg " +
                              " INNER JOIN ges_tarifarios_grupos gtg2 ON gtg2.Id = gtg.GesTarifarioGrupoId" +
                              " INNER JOIN ges_empresas ge ON ge.Id = gtg.GesEmpresaId " +
                              " WHERE gtg2.Id = @Id AND gtg.Estado = 1";
                        command.Prepare();
                        command.Parameters.AddWithValue("@Id", model.Id);

                        using (MySqlDataReader reader = command.ExecuteReader())
                        {
                            // The whole result is mapped into a list and the reader is disposed
                            // before the loop, so the connection is free for the following
                            // commands.
                            items = Utils.AutoMapperList<S>(reader);
                        }
                    }

                    foreach (var item in items)
                    {
                        dynamic subGrupo = item;

                        List<I> itemsInterno = new List<I>();

                        long lastInsertedItemId;

                        // For example, an old group with two active subgroups of three items each
                        // yields one new group, two new subgroups and six new items, each new item
                        // with its tax rows copied.
                        using (MySqlCommand command = conn.CreateCommand())
                        {
                            command.Transaction = dbTrans;

                            #region  SELECT

                            //Consultar Items de SubGrupo
                            command.CommandText =
                                 "SELECT  gti.Id, " +
                                         "gti.Nombre AS Item, " +
                                         "gtg.Id AS SubGrupoId, " +
                                         "gtg2.Id AS GrupoId, " +
                                         "gti.Tarifas, " +
                                         "gti.Volumen, " +
                                         "gti.DescuentosAdicionales, " +
                                         "gtg.GesEmpresaId, " +
                                         "pd.ParPaisId " +
                                 "FROM ges_tarifarios_items gti " +
                                 "INNER JOIN ges_tarifarios_grupos gtg ON gtg.Id = gti.GesTarifariosGruposId " +
                                 "INNER JOIN ges_tarifarios_grupos gtg2 ON gtg2.Id = gtg.GesTarifarioGrupoId INNER JOIN ges_empresas ge ON ge.Id = gtg.GesEmpresaId " +
                                 "INNER JOIN par_ciudades pc  ON pc.Id = ge.ParCiudadId INNER JOIN par_deptos pd  ON pd.Id = pc.ParDeptoId INNER JOIN par_paises pp  ON pp.Id = pd.ParPaisId " +
                                 "WHERE gti.GesTarifariosGruposId = @SubgrupoId AND gti.Estado = 1";

                            command.Prepare();
                            // Only items with Estado = 1 in this subgroup are read, so inactive
                            // items are not carried into the copy.
                            command.Parameters.AddWithValue("@SubgrupoId", subGrupo.Id);

                            using (MySqlDataReader reader = command.ExecuteReader())
                            {
                                itemsInterno = Utils.AutoMapperList<I>(reader);
                            }

                            #endregion

                        }

                        using (MySqlCommand command = conn.CreateCommand())
                        {
                            command.Transaction = dbTrans;
                            // The copied subgroup keeps its old name (SubNombre) but hangs under
                            // the new group and the model's company.
                            command.CommandText =
                                  "INSERT INTO ges_tarifarios_grupos (Nombre, GesTarifarioGrupoId, GesEmpresaId) VALUES (@NombreSubgrupo, @GrupoId, @EmpresaId)";
                            command.Prepare();
                            command.Parameters.AddWithValue("@NombreSubgrupo", subGrupo.SubNombre);
                            command.Parameters.AddWithValue("@GrupoId", lastGrupoId);
                            command.Parameters.AddWithValue("@EmpresaId", model.EmpresaId);

                            command.ExecuteNonQuery();

                            // Despite its name, lastInsertedItemId is the new subgroup's key, and
                            // the copied items below are attached to it.
                            lastInsertedItemId = command.LastInsertedId;
                        }

                        foreach (var item1 in itemsInterno)
                        {
                            dynamic itemsExportacion = item1;

                            using (MySqlCommand command = conn.CreateCommand())
                            {
                                command.Transaction = dbTrans;
                                #region INSERT ITEMS DE EXPORTACIÓN

                                //INSERT ITEMS DE EXPORTACIÓN
                                command.CommandText =
                               "INSERT INTO ges_tarifarios_items (Nombre, GesTarifariosGruposId, Tarifas, Volumen, DescuentosAdicionales) VALUES (@NombreItems, @SubGrupoI, @Tarifa, @Volumen, @Descuentos)";
                                command.Prepare();
                                command.Parameters.AddWithValue("@NombreItems", itemsExportacion.Item);
                                command.Parameters.AddWithValue("@SubGrupoI", lastInsertedItemId);
                                command.Parameters.AddWithValue("@Tarifa", itemsExportacion.Tarifas);
                                command.Parameters.AddWithValue("@Volumen", itemsExportacion.Volumen);
                                command.Parameters.AddWithValue("@Descuentos", itemsExportacion.DescuentosAdicionales);

                                command.ExecuteNonQuery();

                                var lastInsertedId = command.LastInsertedId;

                                // Copies the old item's tax links by INSERT ... SELECT, pointing
                                // them at the new item's key. An item with no tax rows gets none.
                                command.CommandText =
                                    "INSERT INTO ges_tarifarios_impuestos (gesTarifariosItemId, ParImpuestoId) SELECT @relItem, ParImpuestoId FROM ges_tarifarios_impuestos WHERE gesTarifariosItemId = @oldItem";
                                command.Prepare();
                                command.Parameters.AddWithValue("@relItem", lastInsertedId);
                                command.Parameters.AddWithValue("@oldItem", itemsExportacion.Id);

                                command.ExecuteNonQuery();
                                #endregion
                            }
                        }
                    }

                    // Runs only after every copy succeeded and updates just the row with model.Id.
                    // The old subgroups and items keep their own Estado.
                    using (MySqlCommand command = conn.CreateCommand())
                    {
                        command.Transaction = dbTrans;
                        command.CommandText =
                              "UPDATE ges_tarifarios_grupos " +
                              " SET Estado = 0 " +
                              "WHERE Id = @id";

                        command.Prepare();
                        command.Parameters.AddWithValue("@id", model.Id);

                        command.ExecuteNonQuery();
                    }

                    dbTrans.Commit();

                    trans.State = TransactionState.Commit;
                    trans.Message = "Transacción finalizada correctamente.";
                }
                catch (Exception)
                {
                    // Rolls back every statement in dbTrans, then rethrows so the outer catch
                    // records the message instead of passing the exception to the caller.
                    dbTrans.Rollback();
                    throw;
                }
            }
            catch (Exception e)
            {
                trans.Message = e.Message;
            }
            finally
            {
                // Runs on every path, including the early return for a duplicate name.
                DAL.AccesoBaseDatos.CerrarConexion(conn);
            }

            return trans;
        }
    }
}
