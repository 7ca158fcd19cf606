/*
 * Builds a paged list of active users, each carrying the activities they recorded on one given
 * day. Listar runs a count query and, only when that finds rows, a paged select over the same
 * joins and filter. It maps those rows into T and then calls HorasRegistradasPorUsuario once per
 * user to fill that user's actividades with E items. Each call to HorasRegistradasPorUsuario opens
 * and closes its own connection while Listar's connection stays open. Listar turns any exception,
 * including one thrown from the per-user lookup, into a Transaction that carries only the message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PPE.Utils;
using MySql.Data.MySqlClient;
namespace BL.HorasHombre
{
    public class ComparativoUsuarioBl
    {
        /// <summary>
        /// Lista los comparativas de horas de los usuario.
        /// </summary>
        public Transaction Listar<T,E>(String fecha,RequestDT request)
        {
            var transaccion = new Transaction();
            // Starts as an unopened connection so the finally block always has an object to hand
            // to CerrarConexion, even when AbrirConexion throws before the assignment.
            MySqlConnection conn = new MySqlConnection();

            try
            {
                string sql1 = "SELECT count(*) ";
                string sqlQuery = " FROM ges_usuarios us inner join  ges_personas per on us.GesPersonaId = per.Id ";
                string sqlFilter = " WHERE us.Estado = 1 ";
                string search = request.search.value;
                // A null search value adds no name filter. An empty string still adds it, and the
                // pattern "%%" then matches any non-null name part.
                if (search != null)
                {
                    sqlFilter += " AND ( per.PrimerNombre LIKE @search OR per.SegundoNombre LIKE @search OR per.PrimerApellido LIKE @search OR per.SegundoApellido LIKE @search )";
                }
                // The count and the page query share sqlQuery and sqlFilter, so RecordsTotal
                // counts the same set of rows the page is cut from.
                string sql = sql1 + " " + sqlQuery + " " + sqlFilter;

                conn = DAL.AccesoBaseDatos.AbrirConexion();
                long recordsTotal;
                List<T> lst = new List<T>();
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = sql;
                    if (search != null)
                    {
                        command.Parameters.AddWithValue("@search", "%" + search + "%");
                    }
                    recordsTotal = long.Parse(command.ExecuteScalar().ToString());
                }

                // With no matching users the second query is skipped, and Result is an empty list
                // with RecordsTotal 0.
                if (recordsTotal > 0)
                {
                    //Se preparan los datos de salida
                    string sqlFields = "SELECT distinct us.Id as UsuarioId,per.PrimerNombre as  PrimerNombre, per.SegundoNombre as SegundoNombre,per.PrimerApellido as PrimerApellido,per.SegundoApellido as SegundoApellido  ";
                    int rows = request.length;
                    int skip = request.start;
                    // Only integers from the request enter the SQL text here. For example, length
                    // 10 and start 20 give LIMIT 10 OFFSET 20, the third page of ten.
                    string limit = string.Format("LIMIT {0} OFFSET {1}", rows, skip);
                    string sqlFinal = sqlFields + " " + sqlQuery + " " + sqlFilter + " " + limit;
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = sqlFinal;
                        if (search != null)
                        {
                            // Each command has its own parameter collection, so @search must be
                            // bound again for the page query.
                            command.Parameters.AddWithValue("@search", "%" + search + "%");
                        }

                        using (MySqlDataReader dr = command.ExecuteReader())
                        {
                            lst = dr.AutoMapperList<T>();
                        }
                    }
                    // T must expose a writable actividades member and a UsuarioId, because
                    // these are resolved at run time through dynamic.
                    foreach (dynamic user in lst)
                    {
                        // This is one query pair per listed user: a page of 10 users costs 10
                        // extra connections and up to 20 extra queries.
                        user.actividades = HorasRegistradasPorUsuario<E>(user.UsuarioId, fecha);
                    }

                }

                transaccion = new Transaction
                {
                    Result = lst,
                    RecordsTotal = recordsTotal,
                    State = TransactionState.Correct
                };
            }
            catch (Exception ex)
            {
                // Only Message is set on this path, and State is not set to Correct.
                transaccion.Message = ex.Message;
            }
            finally
            {
                DAL.AccesoBaseDatos.CerrarConexion(conn);
            }
            return transaccion;
        }


        /// <summary>
        /// Horas registradas por usuario comparativas.
        /// </summary>
        public static List<E> HorasRegistradasPorUsuario<E>(long usuarioId,String fecha)
        {
            // There is no catch here, so errors propagate to the caller after the finally block
            // closes this connection.
            MySqlConnection conn = new MySqlConnection();

            try
            {
                string sql1 = "SELECT count(*) ";
                // The inner joins drop any activity that lacks a matching activity type, client or
                // work order, in both the count and the select.
                string sqlQuery = " from hoh_actividad hh " +
                                  " inner join hoh_tipo_actividad act on hh.ParTipoActividadId = act.id " +
                                  " inner join ges_clientes cli on hh.GesClienteId = cli.Id " +
                                  " inner join tra_ordenes_trabajo ot on hh.TraOtId = ot.Id ";
                // fecha must be text in day/month/four-digit-year form for STR_TO_DATE. The filter
                // matches one single day and only this user's rows with Estado 1.
                string sqlFilter = " WHERE hh.Estado = 1 AND hh.GesUsuarioId=@usuarioId AND hh.Fecha = STR_TO_DATE(@Fecha,'%d/%m/%Y') ";
                string sql = sql1 + " " + sqlQuery + " " + sqlFilter;

                conn = DAL.AccesoBaseDatos.AbrirConexion();
                long recordsTotal;
                List<E> lst = new List<E>();
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@usuarioId", usuarioId);
                    command.Parameters.AddWithValue("@Fecha", fecha);
                    recordsTotal = long.Parse(command.ExecuteScalar().ToString());

                }

                // With no activities the select is skipped and an empty list comes back, so the
                // user's actividades is empty rather than null.
                if (recordsTotal > 0)
                {
                    //Se preparan los datos de salida
                    string sqlFields = "SELECT distinct hh.Id,TIME_FORMAT(hh.Hora_final, '%H:%i:%s')  as horaFinal, TIME_FORMAT(hh.Hora_inicial, '%H:%i:%s') as horaInicial ,act.descripcion as tipoActividad,hh.Observacion as Observacion, cli.NombreComercial as Cliente,ot.Codigo as Ot ";

                    // There is no LIMIT, so every matching activity of the user on that day is
                    // returned.
                    string sqlFinal = sqlFields + " " + sqlQuery + " " + sqlFilter+" ";
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = sqlFinal;
                        command.Prepare();
                        command.Parameters.AddWithValue("@usuarioId", usuarioId);
                        command.Parameters.AddWithValue("@Fecha", fecha);

                        using (MySqlDataReader dr = command.ExecuteReader())
                        {
                            lst = dr.AutoMapperList<E>();
                        }
                    }

                }


                return lst;
            }
            finally
            {
                 DAL.AccesoBaseDatos.CerrarConexion(conn);
            }
        }
    }
}
