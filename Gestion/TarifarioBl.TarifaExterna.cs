/*
 * Reads the stored rate for one tariff item and one client from ges_tarifarios_items_valores, with
 * a connection opened before the query and closed in every exit path.
 */
using System;
using MySql.Data.MySqlClient;
using DAL;
using PPE;
using PPE.Utils;

namespace BL.Gestion
{
    public partial class TarifarioBl
    {
        public static double ConsultarTarifaExternaItemPorId(long id, long clienteId)
        {
            // Created before the try so that the finally block still has a non-null connection to
            // close if AbrirConexion throws.
            MySqlConnection con = new MySqlConnection();
            try
            {
                con = AccesoBaseDatos.AbrirConexion();
                // With LIMIT 1 and no ORDER BY, any duplicate item/client rows yield an
                // unspecified one of them.
                String sql = @"SELECT Valor AS Tarifa FROM ges_tarifarios_items_valores WHERE GesTarifarioItemId = @TarifarioItemId AND GesClienteId = @ClienteId  LIMIT 1";

                using (MySqlCommand command = con.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@TarifarioItemId", id);
                    command.Parameters.AddWithValue("@ClienteId", clienteId);

                    using (MySqlDataReader reader = command.ExecuteReader())
                    {
                        // Reads by the "Tarifa" alias from the query, so both names must change
                        // together.
                        return Utils.AutoMapperField<double>(reader, "Tarifa");
                    }
                }

            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Runs after the return or the rethrow alike.
                AccesoBaseDatos.CerrarConexion(con);
            }
        }

    }
}
