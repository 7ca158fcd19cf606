/*
 * Edits a tariff item by deactivating its current row and inserting a replacement row plus its tax
 * link, all inside one MySQL transaction. A name check runs first, and a duplicate returns early
 * with a message before any connection is opened. Callers learn the outcome from the returned
 * Transaction object instead of from exceptions. On an error the database work is rolled back and
 * the exception message is copied into Message, and the connection is closed in finally on every
 * path.
 */
namespace BL.Gestion
{
    using System;
    using DAL;
    using MySql.Data.MySqlClient;
    using PPE.Utils;

    /// <summary>
    /// Clase de Logica de negocio para gestionar todo lo relacionado a los 
    /// Tarifarios Comerciales.
    /// </summary>
    public partial class TarifarioBl
    {
        /// <summary>
        /// Guarda en base de datos un registro dentro de la tabla
        /// </summary>
        /// <param name="model"> Modelo de datos a registrar </param>
        public Transaction EditarTarifarioItem(dynamic model)
        {
            var transaction = new Transaction();
            // Gives the finally block a connection object to close even when the method returns
            // before AbrirConexion runs.
            MySqlConnection conn = new MySqlConnection();

            try
            {
                // The name is checked within the subgroup, and the current Id is passed along; a
                // true result ends the call with State left unchanged.
                var buscaItem = ExisteNombreTarifarioItem(model.Item, model.SubGrupoId, model.Id);
                if (buscaItem == true)
                {
                    transaction.Message = "El nombre del item ya se adiciono a este subgrupo.";
                    return transaction;
                }
                
                conn = AccesoBaseDatos.AbrirConexion();
                MySqlTransaction tran = conn.BeginTransaction();

                try
                {
                    using (MySqlCommand command = conn.CreateCommand())
                    {
                        // All three statements reuse this one command bound to tran, so they
                        // commit or roll back together.
                        command.Transaction = tran;
                        // Deactivate the current record before inserting the new one.
                        command.CommandText = "UPDATE ges_tarifarios_items  SET Estado = 0 WHERE Id = @id";
                        command.Prepare();
                        command.Parameters.AddWithValue("@id", model.Id);
                        command.ExecuteNonQuery();

                        command.CommandText = "INSERT INTO ges_tarifarios_items (Nombre, GesTarifariosGruposId, Tarifas, Volumen, DescuentosAdicionales) VALUES (@nombre, @subgrupo, @tarifa, @volumen, @descuentos)";
                        command.Prepare();
                        command.Parameters.AddWithValue("@nombre", model.Item);
                        command.Parameters.AddWithValue("@subgrupo", model.SubGrupoId);
                        command.Parameters.AddWithValue("@tarifa", model.Tarifa);
                        command.Parameters.AddWithValue("@volumen", model.Volumen);
                        command.Parameters.AddWithValue("@descuentos", model.DescuentosAdicionales);
                        command.ExecuteNonQuery();

                        // The new tax row is linked to this new item Id, not to the deactivated
                        // model.Id.
                        long idrelItem = command.LastInsertedId;

                        command.CommandText = "INSERT INTO ges_tarifarios_impuestos (gesTarifariosItemId, ParImpuestoId) VALUE(@relItem, @relImpuesto )";
                        command.Prepare();
                        command.Parameters.AddWithValue("@relItem", idrelItem);
                        command.Parameters.AddWithValue("@relImpuesto", model.Impuesto);

                        // Get rows affected.
                        int rowsAff = command.ExecuteNonQuery();

                        // Commit data.
                        tran.Commit();

                        // The commit has already run, so State becomes Commit only if the tax
                        // insert reports at least one affected row.
                        if (rowsAff > 0)
                        {
                            transaction.State = TransactionState.Commit;
                            transaction.Message = "Transacción finalizada correctamente.";
                        }
                    }
                }
                catch
                {
                    // Rollback!
                    tran.Rollback();

                    // Rethrowing after the rollback lets the outer catch record the error message.
                    throw;
                }
            }
            catch (Exception ex)
            {
                // State is not set here, so a failed edit never reports Commit.
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }

            return transaction;
        }
    }
}
