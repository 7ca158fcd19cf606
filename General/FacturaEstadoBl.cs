/*
 * Returns the Id of the gen_facturas_estados row identified by a Sigla, read with a parameterized
 * query on its own connection; any exception is rethrown to the caller after the connection is
 * closed.
 */
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;
using System;

namespace BL.General
{
    public class FacturaEstadoBl
    {
        public static long ConsultarFacturaEstadoId(string Sigla)
        {
            Transaction oRetorno = new Transaction();
            MySqlConnection cnn = new MySqlConnection();
            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();

                long facturaEstadoId;

                string sql = "SELECT Id FROM gen_facturas_estados WHERE Sigla = @Sigla LIMIT 1";

                using (MySqlCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    // The Sigla is passed as a bound parameter rather than concatenated into the
                    // SQL text.
                    cmd.Parameters.AddWithValue("@Sigla", Sigla);
                    using (MySqlDataReader dr = cmd.ExecuteReader())
                    {
                       facturaEstadoId = Utils.AutoMapperField<long>(dr, "Id");
                    }
                }
                return facturaEstadoId;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Runs after the value is returned or the exception is rethrown, so the connection
                // is closed in both cases.
                AccesoBaseDatos.CerrarConexion(cnn);
            }
        }

    }
}
