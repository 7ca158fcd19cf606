/*
 * Supplies the data for a per-company hours indicator: a list of active companies, a paged list of
 * users linked to a company, and a user's hours over a date range set against a budget.
 * ListaEmpresas and Usuario follow a count-then-select pattern, running the select only when the
 * count is above zero and returning the rows with RecordsTotal. Horas_Usuario and ReporteCliente
 * each count weekdays between two dates in C#, sum the user's recorded activity hours in SQL, and
 * overwrite the HorasPresupuestadas column with eight hours per weekday. Each public method opens
 * one connection, closes it in finally, and reports failure by putting only the exception message
 * into the Transaction.
 */
using BL.Parametrizacion;
using System;
using System.Collections.Generic;
using System.Linq;
using PPE.Utils;
using MySql.Data.MySqlClient;
namespace BL.HorasHombre
{
    public class IndicadorCorporativoBl
    {
        /// <summary>
        /// Empresas
        /// </summary>
        public Transaction ListaEmpresas<T>()
        {
            var transaccion = new Transaction();
            MySqlConnection conn = new MySqlConnection();
            try
            {
                conn = DAL.AccesoBaseDatos.AbrirConexion();
                string sql1 = "SELECT Count(*)";
                string sqlQuery = "FROM ges_empresas";
                string sqlFilter = "WHERE Estado = 1";
                // These fragments carry no leading or trailing spaces, so the " " joins are what
                // keep, for example, Count(*) and FROM apart.
                string sql = sql1 + " " + sqlQuery + " " + sqlFilter;
                int recordsTotal;
                List<T> empresas = new List<T>();
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = sql;
                    recordsTotal = int.Parse(command.ExecuteScalar().ToString());
                }

                // An empty table skips the select and returns an empty list with RecordsTotal 0.
                if (recordsTotal > 0)
                {
                    //Se preparan los datos de salida
                    string sqlFields = "SELECT Id AS Value, NombreComercial AS Text";
                    string sqlOrder = "ORDER BY NombreComercial";

                    string sqlFinal = sqlFields + " " + sqlQuery + " " + sqlFilter + " " +  sqlOrder;
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = sqlFinal;
                        using (MySqlDataReader dr = command.ExecuteReader())
                        {
                            empresas = dr.AutoMapperList<T>();
                        }
                    }

                }

                transaccion = new Transaction
                {
                     Result = empresas,
                     RecordsTotal = recordsTotal,
                     State = TransactionState.Correct
            };
            }
            catch (Exception ex)
            {
                // On this path State is left as a new Transaction has it, and Message holds the
                // exception text.
                transaccion.Message = ex.Message;
            }
            finally
            {
                DAL.AccesoBaseDatos.CerrarConexion(conn);
            }
            return transaccion;
        }


        /// <summary>
        /// Lista los usuarios
        /// </summary>
        public Transaction Usuario<T>(long empresaId,RequestDT request)
        {
            var transaccion = new Transaction();
            MySqlConnection conn = new MySqlConnection();

            try
            {
                // Counts distinct users because one user can have several active company links.
                // With empresaId 0, a user linked to three companies still counts once.
                string sql1 = "SELECT   count(distinct empusu.GesUsuarioId) ";
                string sqlQuery = " from ges_usuarios_empresas empusu " +
                                  " INNER JOIN ges_usuarios us ON empusu.GesUsuarioId=us.Id " +
                                  " INNER JOIN ges_personas per ON us.GesPersonaId = per.Id ";
                string sqlFilter = " WHERE empusu.Estado = 1 ";

                // An empresaId of 0 means no company filter, so users of every company are listed.
                if (empresaId != 0)
                {
                    sqlFilter += "  AND empusu.GesEmpresaId = @empresaId";
                }

                string search = request.search.value;
                if (search != null)
                {
                    sqlFilter += " AND ( per.PrimerNombre LIKE @search OR per.SegundoNombre LIKE @search OR per.PrimerApellido LIKE @search OR per.SegundoApellido LIKE @search )";
                }
                string sql = sql1 + " " + sqlQuery + " " + sqlFilter;

                conn = DAL.AccesoBaseDatos.AbrirConexion();
                long recordsTotal;
                List<T> lst = new List<T>();
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Prepare();
                    // @empresaId and @search are bound only when their clause was added, which
                    // keeps the parameters in step with sqlFilter.
                    if (empresaId != 0)
                    {
                        command.Parameters.AddWithValue("@empresaId", empresaId);
                    }

                    if (search != null)
                    {
                        command.Parameters.AddWithValue("@search", "%" + search + "%");
                    }
                    recordsTotal = long.Parse(command.ExecuteScalar().ToString());
                }

                if (recordsTotal > 0)
                {
                    //Se preparan los datos de salida
                    string sqlFields = "SELECT distinct empusu.GesUsuarioId as UsuarioId,per.PrimerNombre as  PrimerNombre, per.SegundoNombre as SegundoNombre,per.PrimerApellido as PrimerApellido,per.SegundoApellido as SegundoApellido  ";
                    int rows = request.length;
                    int skip = request.start;
                    // With length 25 and start 50 this gives LIMIT 25 OFFSET 50. Only request
                    // integers reach the SQL text.
                    string limit = string.Format("LIMIT {0} OFFSET {1}", rows, skip);
                    string sqlFinal = sqlFields + " " + sqlQuery + " " + sqlFilter + " " + limit;
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = sqlFinal;
                        command.Prepare();
                        if (empresaId != 0)
                        {
                            command.Parameters.AddWithValue("@empresaId", empresaId);
                        }

                        if (search != null)
                        {
                            command.Parameters.AddWithValue("@search", "%" + search + "%");
                        }

                        using (MySqlDataReader dr = command.ExecuteReader())
                        {
                            lst = dr.AutoMapperList<T>();
                        }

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
                transaccion.Message = ex.Message;
            }

            finally
            {
                DAL.AccesoBaseDatos.CerrarConexion(conn);
            }
            return transaccion;
        }


        /// <summary>
        /// Horas registradas por usuario
        /// </summary>
        public Transaction Horas_Usuario<T>(long empresaId,long usuarioId,String fechaInicial,String fechaFinal)
        {
            var transaccion = new Transaction();
            MySqlConnection conn = new MySqlConnection();

            try
            {
                // Parsing throws on unreadable text, and the catch below turns that into Message
                // with no query run.
                DateTime fechaInicio = DateTime.Parse(fechaInicial);
                DateTime fechaFin    = DateTime.Parse(fechaFinal);

                int dias = 0;
                // Counts weekdays with both ends included. Monday to the following Sunday gives 5,
                // a single Wednesday gives 1, and an end before the start gives 0.
                for (var dt = fechaInicio; dt <= fechaFin; dt = dt.AddDays(1))
                {
                    DayOfWeek semana = dt.DayOfWeek;
                    // DayOfWeek.ToString yields the English enum names whatever the culture, so
                    // comparing with "Saturday" and "Sunday" works on any locale.
                    if (!Object.Equals(semana.ToString(), "Saturday") && !Object.Equals(semana.ToString(), "Sunday")) {
                        dias++;
                    }
                    
                }

                

                conn = DAL.AccesoBaseDatos.AbrirConexion();
                // Each activity gives its length in hours, for example 08:00 to 10:30 gives 9000 s
                // / 3600 = 2.5. The sum is rounded to one decimal place.
                // HorasPresupuestadas is only a placeholder, filled in later.
                string sql1 = "SELECT distinct round(sum((TIME_TO_SEC((TIMEDIFF(hh.Hora_final, hh.Hora_inicial))) / 3600)), 1) as HorasTrabajadas,0 as HorasPresupuestadas ";
                string sqlQuery = " FROM hoh_actividad hh ";
                string sqlFilter= " where hh.Estado=1 AND hh.GesEmpresaId = @empresaId AND hh.GesUsuarioId=@UsuarioId "+
                " AND hh.Fecha BETWEEN STR_TO_DATE(@FechaInicio,'%d/%m/%Y') AND STR_TO_DATE(@FechaFin,'%d/%m/%Y') ";
                // Filtering on one user and grouping by user leaves at most one row, which
                // AutoMapper maps into a single T.
                string sqlGroupBy = " group by hh.GesUsuarioId";
                string sql = sql1 + " " + sqlQuery + " " + sqlFilter +" "+ sqlGroupBy;

                dynamic model;
               
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@empresaId", empresaId);
                    command.Parameters.AddWithValue("@usuarioId", usuarioId);
                    command.Parameters.AddWithValue("@FechaInicio", fechaInicial);
                    command.Parameters.AddWithValue("@FechaFin", fechaFinal);
                    using (MySqlDataReader dr = command.ExecuteReader())
                    {
                        model = dr.AutoMapper<T>();
                    }
                    
                    // This replaces the 0 placeholder from SQL: 5 weekdays give 5 * 8 = 40
                    // budgeted hours. The assignment is resolved at run time, so T needs a
                    // writable HorasPresupuestadas member.
                    model.HorasPresupuestadas = dias * 8;

                }

                // Unlike the list methods, no RecordsTotal is set, and Result is the single mapped
                // object.
                transaccion = new Transaction
                {
                    Result = model,
                    State = TransactionState.Correct
                };
            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }
            finally
            {
                DAL.AccesoBaseDatos.CerrarConexion(conn);
            }
            return transaccion;
        }

        /// <summary>
        /// Comparativo de horas por clente.
        /// </summary>
        public Transaction ReporteCliente<T>(long empresaId, long usuarioId, String fechaInicial, String fechaFinal)
        {
            var transaccion = new Transaction();
            MySqlConnection conn = new MySqlConnection();

            try
            {
               

                DateTime fechaInicio = DateTime.Parse(fechaInicial);
                DateTime fechaFin = DateTime.Parse(fechaFinal);

                // Same weekday count as Horas_Usuario: a range of two full Monday-to-Sunday weeks
                // gives 10 weekdays and so 80 budgeted hours.
                int dias = 0;
                for (var dt = fechaInicio; dt <= fechaFin; dt = dt.AddDays(1))
                {
                    DayOfWeek semana = dt.DayOfWeek;
                    if (!Object.Equals(semana.ToString(), "Saturday") && !Object.Equals(semana.ToString(), "Sunday"))
                    {
                        dias++;
                    }

                }



                conn = DAL.AccesoBaseDatos.AbrirConexion();
                // The same hour arithmetic applies as in Horas_Usuario, here with a DECIMAL(4,1) limit.
                string sql1 = "SELECT distinct cast(sum((TIME_TO_SEC((TIMEDIFF(hh.Hora_final, hh.Hora_inicial))) / 3600)) AS DECIMAL(4, 1)) as HorasRegistradas,0 as HorasPresupuestadas ";
                string sqlQuery = " FROM hoh_actividad hh ";
                string sqlFilter = " where hh.Estado=1 AND hh.GesEmpresaId = @empresaId AND hh.GesUsuarioId=@UsuarioId " +
                " AND hh.Fecha BETWEEN STR_TO_DATE(@FechaInicio,'%d/%m/%Y') AND STR_TO_DATE(@FechaFin,'%d/%m/%Y') ";
                // Grouping is by user, not by client, so the result is one total for the chosen
                // user over the whole range.
                string sqlGroupBy = " group by hh.GesUsuarioId";
                string sql = sql1 + " " + sqlQuery + " " + sqlFilter + " " + sqlGroupBy;

                dynamic model;

                using (var command = conn.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@empresaId", empresaId);
                    command.Parameters.AddWithValue("@usuarioId", usuarioId);
                    command.Parameters.AddWithValue("@FechaInicio", fechaInicial);
                    command.Parameters.AddWithValue("@FechaFin", fechaFinal);
                    using (MySqlDataReader dr = command.ExecuteReader())
                    {
                        model = dr.AutoMapper<T>();
                    }
                    // The budget again replaces the SQL placeholder at 8 hours per counted
                    // weekday, and it is set through dynamic on the mapped T.
                    model.HorasPresupuestadas = dias * 8;

                }

                transaccion = new Transaction
                {
                    Result = model,
                    State = TransactionState.Correct
                };
            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }
            finally
            {
                DAL.AccesoBaseDatos.CerrarConexion(conn);
            }
            return transaccion;
        }
    }
}
