/*
 * Manages tariff-schedule items in MySQL: it creates an item together with its tax link, reads an
 * item with its group, company and country ids, and reads a provider-specific internal rate. The
 * two instance methods report results through a Transaction object and put any exception text into
 * Message instead of throwing. The static rate lookup lets exceptions reach the caller. Each
 * method opens its own connection through AccesoBaseDatos and passes it to CerrarConexion in a
 * finally block, so calls share no connection state.
 */
using System;
using System.Dynamic;
using MySql.Data.MySqlClient;
using PPE.Utils;
using DAL;

namespace BL.Gestion
{
    public partial class TarifarioBl
    {
        /// <summary>
        /// Inserts an item and its tax relation inside one database transaction, so both rows are
        /// written or neither is. The duplicate-name check runs before any connection is opened; on
        /// a match the method returns with only Message set and State left at its default.
        /// </summary>
        public Transaction CrearItemTarifario(dynamic model)
        {
            var data = new Transaction();
            var conn = new MySqlConnection();
            try
            {
                if (ExisteNombreTarifarioItem(model.Item, model.SubNombre))
                {
                    data.Message = "El nombre del item ya se adiciono a este subgrupo.";
                    return data;
                }

                conn = AccesoBaseDatos.AbrirConexion();
                // Both inserts below run on this transaction, and a failure in either one is
                // rolled back by the inner catch.
                var tx = (conn).BeginTransaction();


                try
                {
                    using (var command = conn.CreateCommand())
                    {
                        //Transacción
                        command.Transaction = tx;

                        const string insertQuery = @"INSERT INTO ges_tarifarios_items (Nombre, GesTarifariosGruposId, Tarifas, Volumen, DescuentosAdicionales) VALUES (@nombre, @subgrupo, @tarifa, @volumen, @descuentos)";
                        command.CommandText = insertQuery;
                        command.Prepare();
                        command.Parameters.AddWithValue("@nombre", model.Item);
                        command.Parameters.AddWithValue("@subgrupo", model.SubNombre);
                        command.Parameters.AddWithValue("@tarifa", model.Tarifas);
                        command.Parameters.AddWithValue("@volumen", model.Volumen);
                        command.Parameters.AddWithValue("@descuentos", model.DescuentosAdicionales);
                        command.ExecuteNonQuery();

                        // Relación impuesto
                        var lastId = command.LastInsertedId;
                        // The item's auto-increment key, read from LastInsertedId on this command,
                        // becomes the foreign key of the tax row.
                        const string relQuery = @"INSERT INTO ges_tarifarios_impuestos (gesTarifariosItemId, ParImpuestoId) VALUE(@relItem, @relImpuesto )";
                        command.CommandText = relQuery;
                        command.Prepare();
                        // The five parameters from the item insert stay on the command; this
                        // statement refers only to @relItem and @relImpuesto.
                        command.Parameters.AddWithValue("@relItem", lastId);
                        command.Parameters.AddWithValue("@relImpuesto", model.Impuesto);
                        command.ExecuteNonQuery();

                        tx.Commit();
                        data = new Transaction { Message = "Transacción finalizada correctamente", State = TransactionState.Ok };
                    }

                }
                catch (Exception)
                {
                    tx.Rollback();
                    // Rethrowing after the rollback lets the outer catch copy the error text into
                    // Message, so the caller gets a failed Transaction rather than an exception.
                    throw;
                }

            }
            catch (Exception mex)
            {
                data.Message = mex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }

            return data;
        }

        /// <summary>
        /// The query goes from the item to its subgroup, from the subgroup to its parent group
        /// through GesTarifarioGrupoId, and then through company, city and department to the
        /// country id. Every join is INNER, so an item missing any link yields no row.
        /// </summary>
        public Transaction ConsultarTarifarioItemPorId<T>(long id)
        {
            var data = new Transaction();
            var conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();

                const string selectQuery =
                    @"SELECT  gti.Id, gti.Nombre AS Item, gtg.Id AS SubGrupoId, gtg2.Id AS GrupoId, gtg.GesEmpresaId, pd.ParPaisId FROM ges_tarifarios_items gti INNER JOIN ges_tarifarios_grupos gtg ON gtg.Id = gti.GesTarifariosGruposId INNER JOIN ges_tarifarios_grupos gtg2 ON gtg2.Id = gtg.GesTarifarioGrupoId INNER JOIN ges_empresas ge ON ge.Id = gtg.GesEmpresaId INNER JOIN par_ciudades pc  ON pc.Id = ge.ParCiudadId INNER JOIN par_deptos pd  ON pd.Id = pc.ParDeptoId INNER JOIN par_paises pp  ON pp.Id = pd.ParPaisId  WHERE gti.Id = @Id LIMIT 1";
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = selectQuery;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id", id);
                    T itemResult;
                    using (var reader = cmd.ExecuteReader())
                    {
                        itemResult = PPE.Utils.Utils.AutoMapper<T>(reader);
                    }


                    // State is Ok whenever the query ran without an exception, whatever the mapper
                    // produced.
                    data = new Transaction { Result = itemResult, State = TransactionState.Ok };

                }
            }
            catch (Exception mex)
            {
                // On failure, Message holds the exception text, while Result and State keep their
                // defaults.
                data.Message = mex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }

            return data;
        }

        //Tarifa Interna por Proveedor
        public static double ConsultarTarifaInternaItemPorId(long id, long proveedorId)
        {
            var conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();

                const string selectQuery =
                    @"SELECT Valor AS Tarifa FROM ges_tarifarios_items_valores WHERE GesTarifarioItemId = @TarifarioItemId AND GesProveedorId = @ProveedorId  LIMIT 1";
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = selectQuery;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@TarifarioItemId", id);
                    cmd.Parameters.AddWithValue("@ProveedorId", proveedorId);
                    double tarifaResult;
                    using (var reader = cmd.ExecuteReader())
                    {
                        // The query aliases Valor as Tarifa, so this field-name lookup matches
                        // that column.
                        tarifaResult = PPE.Utils.Utils.AutoMapperField<double>(reader, "Tarifa");
                    }

                    return tarifaResult;
                }

            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
        }



    }
}
