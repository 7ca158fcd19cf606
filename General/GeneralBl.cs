/*
 * Reads the database server's current date and year and resets a user's password.
 * ConsultarFechaActual wraps DevolverFechaActual and turns its rethrown exceptions into a
 * Transaction message, while ConsultarAnioActual lets exceptions reach its caller. Both date
 * methods take the time from the server through NOW(), not from the application host.
 */
using System;
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;

namespace BL.General
{
    public class GeneralBl
    {
        public Transaction ConsultarFechaActual()
        {
            Transaction tr = new Transaction();
            try
            {
                var result = DevolverFechaActual();
                tr = new Transaction { State = TransactionState.Ok, Result = result };
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }

            return tr;
        }

        public static string DevolverFechaActual()
        {
            MySqlConnection cn = new MySqlConnection();
            try
            {
                cn = AccesoBaseDatos.AbrirConexion();
                // DATE_FORMAT with %d/%m/%Y yields a ten-character day/month/year string, with day
                // and month padded to two digits.
                string sql = "SELECT DATE_FORMAT(NOW(), '%d/%m/%Y') AS Fecha FROM DUAL";
                string Fecha = string.Empty;

                using (MySqlCommand cmd = cn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();

                    using (MySqlDataReader dr = cmd.ExecuteReader())
                    {
                        Fecha = dr.AutoMapperField<string>("fecha");
                    }
                }
                return Fecha;
            }
            catch (Exception)
            {
                // Rethrowing keeps the original stack trace, and the finally block still closes
                // the connection.
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cn);
            }
        }

        public static int ConsultarAnioActual()
        {
            int anioActual = 0;

            try
            {
                string sql = "SELECT DATE_FORMAT(NOW(), '%Y') AS Anio FROM DUAL";

                // The formatted year comes back through ADB.Query<int>; this method opens and
                // closes no connection itself.
                anioActual = ADB.Query<int>(sql, null);
            }
            catch (Exception)
            {
                throw;
            }
            return anioActual;
        }

        public Transaction RestablecerPassword(long? UsuarioId, string Pass)
        {
            Transaction tr = new Transaction();
            try
            {
                string sql = "UPDATE ges_usuarios SET Password = @Password WHERE Id = @UsuarioId";

                var Param = new { UsuarioId, Password = Pass };

                // State becomes Ok whenever ADB.Update returns without throwing; the affected-row
                // count in update is not checked, so an Id matching no user still reports success.
                int update = ADB.Update(sql, Param);

                tr.State = TransactionState.Ok;
                tr.Message = "Transacción realizada correctamente";
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }

            return tr;
        }


    }
}
