/*
 * Builds a per-client breakdown of worked hours for one area and company, read from MySQL and
 * mapped into a list of T as pie slices. A successful query is returned in a Transaction marked
 * Ok, while an exception leaves only its message, and the connection is closed either way.
 */
using DAL;
using MySql.Data.MySqlClient;

using PPE.Utils;
using System;
using System.Collections.Generic;

namespace BL.HorasHombre
{
    public partial class EmpleadoClienteBl
    {
      
      
        #region ReporteUsuariosPie_Area_Cliente

        public Transaction ReporteUsuriosPie_Area_Cliente<T>(string fecha, long areas, long empresaId)
        {
            var transaction = new Transaction();
            // Assigned up front so the finally block still has a connection object to close if
            // opening fails.
            MySqlConnection conn = new MySqlConnection();
            try
            {
                conn = (MySqlConnection)AccesoBaseDatos.AbrirConexion();
                var resumen = new List<T>();
                // Each active activity adds its end-minus-start time in hours, so 08:00 to 10:30
                // adds 2.5. The range runs from the given day to the end of its month, so a date
                // on the 15th leaves out days 1 to 14.
                var cmd1 =
                    $" SELECT CASE WHEN cli.NombreComercial = '' THEN 'AGENCIA' ELSE cli.NombreComercial END  AS indexLabel, CAST(SUM((TIME_TO_SEC((TIMEDIFF(hh.Hora_final, hh.Hora_inicial))) / 3600)) AS DECIMAL(4, 1)) AS y " +
                    " FROM ges_empleados emp " +

                     " inner join ges_usuarios us on emp.GesPersonaId = us.GesPersonaId " +

                      " inner join hoh_actividad hh on us.Id = hh.GesUsuarioId " +
                    " left join ges_clientes cli on cli.Id = hh.GesClienteId " +
                    " WHERE hh.Estado = 1 AND(emp.GesAreaId = @Areas) AND hh.GesEmpresaId = @empresaId " +
                     " AND hh.Fecha BETWEEN STR_TO_DATE(@Fecha, '%d/%m/%Y') AND Last_Day(STR_TO_DATE(@Fecha, '%d/%m/%Y')) " +
                    " group by hh.GesClienteId ";

                using (var cmd = new MySqlCommand {Connection = conn, CommandText = cmd1})
                {
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Fecha", fecha);
                    cmd.Parameters.AddWithValue("@Areas", areas);
                    cmd.Parameters.AddWithValue("@empresaId", empresaId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        resumen = Utils.AutoMapperList<T>(reader);
                    }
                }

                transaction = new Transaction
                {
                    Result = resumen,
                    State = TransactionState.Ok
                };
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }

            return transaction;
        }

        #endregion
    }
}
