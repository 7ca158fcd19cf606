/*
 * Builds chart data of hours worked per user and client over one month. It runs one aggregate
 * MySQL query, filtered by company, active state and a list of user ids, and maps the rows to T.
 * The result or the error message goes back in a Transaction.
 */
#pragma warning disable
using System;
using System.Collections.Generic;
using System.Linq;
using PPE.Utils;
using DAL;

namespace BL.HorasHombre
{
    public partial class EmpleadoClienteBl
    {
        public Transaction ReporteUsuriosPieClientes<T>(string fecha, List<long> datos, long empresaId)
        {
            var transaccion = new Transaction();
            var cnnMySQL = new MySql.Data.MySqlClient.MySqlConnection();
            try
            {
                cnnMySQL = DAL.AccesoBaseDatos.AbrirConexion();
                var listaMetas = new List<T>();
                // FIND_IN_SET searches this comma-separated text, so ids [3,7] become "3,7"; an
                // empty list matches no user.
                var datosJoin = string.Join(",", datos);
                // Each row sums one user–client pair's activity spans in hours, for example 09:00
                // to 10:30 gives 5400 / 3600 = 1.5. The range runs from the given dd/mm/yyyy date
                // to the last day of its month.
                var query = " SELECT CASE WHEN cli.NombreComercial = '' THEN 'AGENCIA' ELSE cli.NombreComercial END  AS indexLabel, CAST(SUM((TIME_TO_SEC((TIMEDIFF(hh.Hora_final, hh.Hora_inicial))) / 3600)) AS DECIMAL(4, 1)) AS y  FROM hoh_actividad hh  INNER JOIN ges_usuarios us on hh.GesUsuarioId = us.Id  LEFT JOIN ges_clientes cli on cli.Id = hh.GesClienteId  WHERE hh.Estado=1 AND  FIND_IN_SET(hh.GesUsuarioId, @Usuarios) AND hh.GesEmpresaId = @empresaId AND hh.Fecha BETWEEN STR_TO_DATE(@Fecha,'%d/%m/%Y') AND Last_Day(STR_TO_DATE(@Fecha,'%d/%m/%Y'))  GROUP BY us.Id,gesClienteId ";
                using (var cmd = cnnMySQL.CreateCommand())
                {
                    
                    cmd.CommandText = query;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Fecha", fecha);
                    cmd.Parameters.AddWithValue("@Usuarios", datosJoin);
                    cmd.Parameters.AddWithValue("@empresaId", empresaId);
                    using (var rdr = cmd.ExecuteReader())
                    {
                        listaMetas =  rdr.AutoMapperList<T>();
                    }
                }
                transaccion.Result = listaMetas;
                transaccion.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                // On failure State is not set to Ok and Result stays unassigned.
                transaccion.Message = ex.Message;
            }
            finally
            {
                DAL.AccesoBaseDatos.CerrarConexion(cnnMySQL);
            }
            return transaccion;
        }
    }
}
