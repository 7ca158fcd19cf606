/*
 * Totals each selected user's active hours over part of a month for a pie-style report. It joins
 * activities to users and people, sums the span of each activity in hours, and maps the reader
 * rows into a list of T through AutoMapperList, wrapped in a Transaction.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using PPE.Utils;
using DAL;
using System.Linq;
using BL.General;
using BL.Parametrizacion;
using BL.Gestion;

namespace BL.HorasHombre
{
    public partial class EmpleadoClienteBl
    {
        public Transaction ReporteUsuriosPie<T>(string fecha, List<long> datos)
        {
            Transaction result = new Transaction();
            MySqlConnection con = new MySqlConnection();
            try
            {
                con = AccesoBaseDatos.AbrirConexion();
                List<T> lst = new List<T>();
                // The ids become one comma-separated string so that FIND_IN_SET can match them
                // through a single parameter. An empty list matches no rows.
                string usuario = string.Join(",", datos);
                // Each row's span is converted to hours and summed, then rounded to one decimal.
                // For example, 08:00 to 12:30 gives 4.5. The range runs from the parsed dd/mm/yyyy
                // date to that month's last day.
                string SQL = @" SELECT emp.NombreCompleto AS indexLabel, CAST(SUM((TIME_TO_SEC((TIMEDIFF(hh.Hora_final, hh.Hora_inicial))) / 3600)) AS DECIMAL(4, 1)) AS y " +
                             @" FROM hoh_actividad hh " +
                             @" INNER JOIN ges_usuarios us on hh.GesUsuarioId = us.Id " +
                             @" INNER JOIN ges_personas emp on us.GesPersonaId = emp.Id " +
                             @" WHERE hh.Estado = 1 AND " +
                             @" FIND_IN_SET(hh.GesUsuarioId, @Usuarios) " +
                             @" AND hh.Fecha BETWEEN STR_TO_DATE(@Fecha, '%d/%m/%Y') AND Last_Day(STR_TO_DATE(@Fecha, '%d/%m/%Y')) " +
                             @" GROUP BY us.Id ";

                using (MySqlCommand comm = con.CreateCommand())
                {
                    comm.CommandText = SQL;
                    comm.Prepare();
                    comm.Parameters.AddWithValue("@Fecha", fecha);
                    comm.Parameters.AddWithValue("@Usuarios", usuario);

                    using (MySqlDataReader dr = comm.ExecuteReader())
                        lst = dr.AutoMapperList<T>();
                }
                result = new Transaction { Result = lst, State = TransactionState.Ok };
            }
            catch (Exception ex)
            {
                // State becomes Ok only on success, so a failure returns the initial Transaction
                // carrying just the message.
                result.Message = ex.Message;
            }
            finally
            {
                // This runs on both the success and failure paths.
                AccesoBaseDatos.CerrarConexion(con);
            }

            return result;
        }
    }
}
