/*
 * Looks up the Id of the gen_facturas_clientes_estados row whose Sigla matches the argument and
 * returns it as a long, opening and closing a connection for the call. Unlike the list methods, it
 * lets errors reach the caller.
 */
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;
using System;

namespace BL.General
{
    public class FacturaClienteEstadoBl
    {
        public static long ConsultarFacturaClienteEstadoId(string Sigla)
        {
            Transaction oRetorno = new Transaction();
            MySqlConnection cnn = new MySqlConnection();
            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();

                long facturaClienteEstadoId;

                // LIMIT 1 keeps the lookup to a single row even if several rows share the same
                // Sigla.
                string sql = "SELECT Id FROM gen_facturas_clientes_estados WHERE Sigla = @Sigla LIMIT 1";

                using (MySqlCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Sigla", Sigla);
                    using (MySqlDataReader dr = cmd.ExecuteReader())
                    {
                       facturaClienteEstadoId = Utils.AutoMapperField<long>(dr, "Id");
                    }
                }
                return facturaClienteEstadoId;
            }
            catch (Exception)
            {
                // The exception is rethrown unchanged, while the finally block still closes the
                // connection.
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }
        }

    }
}
