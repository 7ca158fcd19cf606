/*
 * Returns a user's unanswered tasks whose creation or delivery day falls inside a requested date
 * window, shaped as calendar events. Listar opens one connection and first counts matching rows.
 * Only when that count is positive does it run a second SELECT that reuses the same FROM and WHERE
 * fragments, mapping the rows to T. Both results return in a Transaction, and the connection is
 * closed on every path.
 */
using System;
using System.Collections.Generic;
using PPE.Utils;
using DAL;
using MySql.Data.MySqlClient;

namespace BL.Trafico
{
    public class TimeTableBl
    {
        /// <summary>
        /// Any exception is caught, and the returned Transaction then carries only the message and
        /// not the Ok state, so callers must check State.
        /// </summary>
        public Transaction Listar<T>(long? usuarioId,RequestFC request)
        {
            //Contamos los registros totales
            Transaction objTrans = new Transaction();
            // Starts as an unopened connection so the finally block has a non-null object to close
            // even if opening fails.
            MySqlConnection conexion = new MySqlConnection();
            try
            {
                string query2 = "SELECT COUNT(*)";

                //Contamos los registros totales que conforman los registros
                string query2_1 = "FROM tra_tareas t " +
                                  "INNER JOIN tra_ordenes_trabajo ot on t.TraOrdenTrabajoId = ot.Id " +
                                  "INNER JOIN par_tipos_tareas tt on tt.Id = t.ParTipoTareaId " +
                                  "INNER JOIN ges_clientes gc on gc.Id = ot.GesClienteId ";

                // Status 1 equals TareaEstado.SinResponder. Dates are compared as 'YYYY-MM-DD'
                // strings, so start and end must use that same format for the range test to hold.
                string query2_2 = " WHERE " +
                                  " t.GesUsuarioId = @usuarioId " +
                                  "AND t.GenTareaEstadoId = 1 " +
                                  " AND ((DATE_FORMAT(t.FechaHoraCreacion, '%Y-%m-%d') >= @fechaInicial AND DATE_FORMAT(t.FechaHoraCreacion, '%Y-%m-%d') <= @fechaFinal) " +
                                  "OR(DATE_FORMAT(t.FechaEntrega, '%Y-%m-%d') >= @fechaInicial AND DATE_FORMAT(t.FechaEntrega, '%Y-%m-%d') <= @fechaFinal)) ";

                string fechaInicial = request.start;
                string fechaFinal = request.end;

                string query2Final = $"{query2} {query2_1} {query2_2}";

                conexion = AccesoBaseDatos.AbrirConexion();
                long registros;

                List<T> lst = new List<T>();

                //Sacamos la cantidad total de registros
                using (var comando2 = conexion.CreateCommand())
                {
                    comando2.CommandText = query2Final;
                    comando2.Prepare();
                    comando2.Parameters.AddWithValue("@usuarioId", usuarioId);
                    // A missing bound becomes an empty string rather than null.
                    comando2.Parameters.AddWithValue("@fechaInicial", fechaInicial ?? "");
                    comando2.Parameters.AddWithValue("@fechafinal", fechaFinal ?? "");
                    var result2 = comando2.ExecuteScalar();
                    // COUNT(*) yields one row, so the scalar is not null here.
                    registros = long.Parse(result2.ToString());
                }
                // With zero matches the second query is skipped, and an empty list is returned
                // with RecordsTotal 0.
                if (registros > 0)
                {
                    // The start and end aliases join a date and a time with 'T'. End pairs
                    // FechaEntrega's date with HoraEntrega's time, and Tipo is the constant 'Ta'.
                    string query = " SELECT t.Id as id,CONCAT(t.Titulo, '- OT:',ot.Codigo) AS title," +
                                   " tt.Nombre AS TipoTarea,gc.NombreLegal AS Cliente, " +
                                   " CONCAT(DATE_FORMAT(t.FechaHoraCreacion, '%Y/%m/%d'),' ', TIME_FORMAT(t.FechaHoraCreacion, '%H:%i:%s')) AS Finicial, CONCAT(DATE_FORMAT(t.FechaEntrega, '%Y/%m/%d'),' ', TIME_FORMAT(t.HoraEntrega, '%H:%i:%s')) AS Ffinal, " +
                                   " CONCAT(DATE_FORMAT(t.FechaHoraCreacion, '%Y-%m-%d'), 'T', TIME_FORMAT(t.FechaHoraCreacion, '%H:%i:%s')) AS start, CONCAT(DATE_FORMAT(t.FechaEntrega, '%Y-%m-%d'), 'T', TIME_FORMAT(t.HoraEntrega, '%H:%i:%s')) AS end, 'Ta' as Tipo ";

                    string query3 = query + " " + query2_1 + " " + query2_2;

                    using (var comando = conexion.CreateCommand())
                    {
                        comando.CommandText = query3;
                        comando.Prepare();
                        comando.Parameters.AddWithValue("@usuarioId", usuarioId);
                        comando.Parameters.AddWithValue("@fechaInicial", fechaInicial ?? "");
                        comando.Parameters.AddWithValue("@fechafinal", fechaFinal ?? "");

                        using (var dr = comando.ExecuteReader())
                        {
                            // The column aliases above are the names the reader exposes to the
                            // mapper for filling T.
                            lst = Utils.AutoMapperList<T>(dr);
                        }
                    }
                }
                objTrans = new Transaction
                {
                    Result = lst,
                    RecordsTotal = registros,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                objTrans.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conexion);
            }
            return objTrans;
        }
    }
}
