/*
 * Adds, soft-deletes and checks for item rows that link a general budget to an item in a tariff
 * detail table. AdicionarItem first calls ExisteItemPresupuesto, which opens and closes its own
 * connection, and inserts only when no active row exists. Each method opens a connection per call
 * and closes it in finally. AdicionarItem and EliminarItem turn any exception into a returned
 * message, while ExisteItemPresupuesto rethrows to its caller.
 */
using System;
using DAL;
using PPE.Utils;
using MySql.Data.MySqlClient;

namespace BL.Gestion
{
    public partial class PresupuestoGeneralBL
    {
        /// <summary>
        /// The dynamic model is bound at runtime, so a missing member or a value not convertible to
        /// long raises an exception here that the catch below turns into the message.
        /// </summary>
        public Transaction AdicionarItem(dynamic model)
        {
            Transaction tan = new Transaction();
            MySqlConnection oConn = new MySqlConnection();

            try
            {
                // Only rows with Estado = 1 count, so a pair whose rows were all soft-deleted
                // passes this check and gets a new inserted row.
                if (ExisteItemPresupuesto(model.PresupuestoGeneralId, model.ItemId))
                {
                    tan.Message = "Ya existe este item dentro de este Presupuesto.";
                    // This early return still runs finally, which receives the connection object
                    // created above, never opened.
                    return tan;
                }

                oConn = AccesoBaseDatos.AbrirConexion();

                String query = @"
                INSERT INTO ges_presupuestos_generales_tarifario_detalle (GesPresupuestoGeneralId, GesPresupuestoGeneralItemId, ValorMes) 
                VALUES (@PresupuestoGeneralId, @ItemId, @ValorMes)";

                using (MySqlCommand cmd = oConn.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@PresupuestoGeneralId", model.PresupuestoGeneralId);
                    cmd.Parameters.AddWithValue("@ItemId", model.ItemId);
                    cmd.Parameters.AddWithValue("@ValorMes", model.ValorMes);

                    cmd.ExecuteNonQuery();
                }

                tan.Message = "Transacción finalizada correctamente.";
                // State is set only on this path; a failure leaves the Transaction's initial state
                // and carries the exception text.
                tan.State = TransactionState.Commited;

            }
            catch (Exception e)
            {

                tan.Message = e.Message;

            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(oConn);
            }

            return tan;
        }
        /// <summary>
        /// Soft-deletes by setting Estado to 0 on the active rows for the pair. The affected row
        /// count is ignored, so a pair with no active rows still reports success.
        /// </summary>
        public Transaction EliminarItem(long presupuestoGeneralId, long itemId)
        {
            Transaction tan = new Transaction();
            MySqlConnection oConn = new MySqlConnection();

            try
            {
                oConn = AccesoBaseDatos.AbrirConexion();

                string query = @"
                UPDATE ges_presupuestos_generales_tarifario_detalle 
                SET Estado = 0 
                WHERE GesPresupuestoGeneralId = @PresupuestoGeneralId 
                AND GesPresupuestoGeneralItemId = @ItemId
                AND Estado = 1";

                using (MySqlCommand cmd = oConn.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@PresupuestoGeneralId", presupuestoGeneralId);
                    cmd.Parameters.AddWithValue("@ItemId", itemId);

                    cmd.ExecuteNonQuery();
                }

                tan.Message = "Transacción finalizada correctamente.";
                tan.State = TransactionState.Commited;

            }
            catch (Exception e)
            {

                tan.Message = e.Message;

            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(oConn);
            }

            return tan;
        }
        public Boolean ExisteItemPresupuesto(long presupuestoGeneralId, long itemId)
        {
            MySqlConnection oConn = new MySqlConnection();

            try
            {
                oConn = AccesoBaseDatos.AbrirConexion();

                string query = @"
                SELECT COUNT(*) FROM ges_presupuestos_generales_tarifario_detalle 
                WHERE GesPresupuestoGeneralId = @PresupuestoGeneralId 
                AND GesPresupuestoGeneralItemId = @ItemId
                AND Estado = 1";

                int totalRegistros;

                using (MySqlCommand cmd = oConn.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@PresupuestoGeneralId", presupuestoGeneralId);
                    cmd.Parameters.AddWithValue("@ItemId", itemId);

                    // ExecuteScalar returns the COUNT(*) result, which becomes true here when one
                    // or more active rows match.
                    totalRegistros = Convert.ToInt32(cmd.ExecuteScalar());
                }

                return totalRegistros > 0;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(oConn);
            }
        }
    }
}
