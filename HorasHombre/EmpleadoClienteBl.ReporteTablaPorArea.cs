/*
 * Builds a monthly cost report for one work area, grouping recorded work hours by client and
 * pricing them with each employee group's hourly rate. The method first counts matching activity
 * rows, and only when there are any does it run two more queries on the same open connection:
 * hours summed per client, and an hourly rate per employee company. It then joins the two result
 * lists in memory, merges rows by client name, and computes each client's share of the total
 * hours. The connection is opened at the start and always closed in the finally block.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BL.General;
using MySql.Data.MySqlClient;
using DAL;
using PPE.Utils;
using BL.Gestion;
using System.Linq;
using BL.Parametrizacion;

namespace BL.HorasHombre
{
    public partial class EmpleadoClienteBl
    {
        /// <summary>
        /// T receives the rate rows, E the hour rows and Z the output rows. Z must have a
        /// parameterless constructor and settable Empresa, Valor, Horas, EmpresaId and Porcentaje
        /// properties. fecha must be in day/month/year form.
        /// </summary>
        public Transaction ReporteTablaPorArea<T, E, Z>(String fecha, long empresaId, long areaId, RequestDT request)
        {
            Transaction transaction = new Transaction();
            // Starts as an unopened connection so the finally block has something to pass to
            // CerrarConexion even when AbrirConexion throws.
            MySqlConnection connection = new MySqlConnection();

            try
            {
                connection = AccesoBaseDatos.AbrirConexion();



                String select = "select  count( hh.GesUsuarioId) ";
                String from = " FROM hoh_actividad hh " +
                            " LEFT JOIN ges_clientes cli on hh.GesClienteId = cli.Id " +
                            " INNER JOIN ges_usuarios us on hh.GesUsuarioId = us.Id " +
                            " INNER JOIN ges_empleados empl on us.GesPersonaId = empl.GesPersonaId";

                String where = "";
                // An empresaId of 0 selects activities with no company at all rather than every
                // company. The date range runs from the given day to the last day of that month,
                // so a mid-month date skips the month's earlier days.
                if (empresaId == 0)
                {

                    where = where + " WHERE hh.Estado=1 AND empl.GesAreaId= @Areas " +
                                        " AND hh.GesEmpresaId is null " +
                                        " AND hh.Fecha BETWEEN STR_TO_DATE(@Fecha,'%d/%m/%Y') AND Last_Day(STR_TO_DATE(@Fecha,'%d/%m/%Y')) ";

                }
                else
                {
                    where = where + " WHERE hh.Estado=1 AND empl.GesAreaId= @Areas " +
                        " AND hh.GesEmpresaId = @EmpresaId" +
                        " AND hh.Fecha BETWEEN STR_TO_DATE(@Fecha,'%d/%m/%Y') AND Last_Day(STR_TO_DATE(@Fecha,'%d/%m/%Y')) ";


                }
                String sql = select + " " + from + " " + where;

                List<E> reporte = new List<E>();
                List<T> areas = new List<T>();


                float totalRegistrosTiempo = 0;
                int count;
                using (MySqlCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@empresaId", empresaId);
                    command.Parameters.AddWithValue("@Fecha", fecha);
                    command.Parameters.AddWithValue("@Areas", areaId);


                    // This count becomes RecordsTotal and decides whether the detail queries run.
                    // When it is zero, both lists stay empty and the result is an empty list.
                    count = int.Parse(command.ExecuteScalar().ToString());


                }



                if (count > 0)
                {

                    // Each activity's length is its end time minus its start time, in seconds
                    // divided by 3600 and rounded to one decimal place. For example, a span of 2 h
                    // 30 min gives 9000 / 3600 = 2.5 hours. These values are summed per group.
                    sql = " SELECT cli.NombreComercial as Empresa,hh.GesEmpresaId as EmpresaId,empl.GesEmpresaId as UsuarioId," +
                        "cast(sum((TIME_TO_SEC((TIMEDIFF(hh.Hora_final, hh.Hora_inicial))) / 3600)) AS DECIMAL(4, 1)) as Horas " +
                        " FROM hoh_actividad hh " +
                        " LEFT JOIN ges_clientes cli on hh.GesClienteId = cli.Id " +
                        " INNER JOIN ges_usuarios us on hh.GesUsuarioId = us.Id " +
                        " INNER JOIN ges_empleados empl on us.GesPersonaId = empl.GesPersonaId ";

                    if (empresaId == 0)
                    {

                        sql = sql + " where hh.Estado = 1 AND empl.GesAreaId= @Areas " +
                                 " AND hh.GesEmpresaId is null " +
                                 " AND hh.Fecha BETWEEN STR_TO_DATE(@Fecha,'%d/%m/%Y') AND Last_Day(STR_TO_DATE(@Fecha,'%d/%m/%Y')) ";

                    }
                    else
                    {
                        sql = sql + " where hh.Estado = 1 AND empl.GesAreaId =  @Areas " +
                            " AND hh.GesEmpresaId = @EmpresaId AND hh.Fecha BETWEEN STR_TO_DATE(@Fecha,'%d/%m/%Y') " +
                            " AND Last_Day(STR_TO_DATE(@Fecha,'%d/%m/%Y')) ";
                    }

                    // Grouping by client id together with the two company ids can return several
                    // rows with the same Empresa name. The loop below merges those rows.
                    sql = sql + " group by  cli.Id, hh.GesEmpresaId, empl.GesEmpresaId";
                    using (MySqlCommand command = connection.CreateCommand())
                    {
                        command.CommandText = sql;
                        command.Prepare();
                        command.Parameters.AddWithValue("@empresaId", empresaId);
                        command.Parameters.AddWithValue("@Fecha", fecha);
                        command.Parameters.AddWithValue("@Areas", areaId);

                        using (MySqlDataReader dataReader = command.ExecuteReader())
                        {
                            reporte = Utils.AutoMapperList<E>(dataReader);

                        }
                    }



                    // The hourly rate takes the employee's highest-Id salary row, adds its four
                    // pay components and divides by 240. For example, a total of 2,400,000 gives
                    // 10,000 per hour. One rate row comes back per employee company.
                    sql = " SELECT ((SELECT " +
                        "    (sal.BonoAlimentacion + sal.BeneficiosNoPrestaciones + sal.Otros + sal.SalarioBase) AS Val FROM ges_salarios sal " +
                        "      WHERE sal.GesEmpleadoId = emp.Id ORDER BY sal.Id DESC LIMIT 1 )/240) AS Valor, emp.GesEmpresaId AS UsuarioId " +
                        " FROM ges_empleados emp " +
                        " INNER JOIN ges_usuarios us ON emp.GesPersonaId = us.GesPersonaId " +
                        " WHERE emp.GesAreaId = @AreaId GROUP BY emp.GesEmpresaId ORDER BY emp.GesEmpresaId";

                    using (MySqlCommand command = connection.CreateCommand())
                    {
                        command.CommandText = sql;
                        command.Prepare();
                        command.Parameters.AddWithValue("@AreaId", areaId);

                        using (MySqlDataReader dataReader = command.ExecuteReader())
                        {
                            areas = Utils.AutoMapperList<T>(dataReader);
                        }
                    }
                }

                var filasReporte = new List<Z>();
                // Hour rows and rate rows are paired by UsuarioId, which both queries fill from
                // the employee's company id. Each matched pair adds hours × rate to the output row
                // for that client.
                foreach (dynamic itemHH in reporte)
                {
                    foreach (dynamic itemArea in areas)
                    {
                        if (itemHH.UsuarioId == itemArea.UsuarioId)
                        {

                            var seEncuentraEnlista = false;

                            foreach (dynamic itemR in filasReporte)
                            {
                                // Output rows are keyed by client name. A second hour row for an
                                // already-listed client adds to that row instead of creating a new
                                // one.
                                if (itemHH.Empresa == itemR.Empresa)
                                {
                                    seEncuentraEnlista = true;
                                    totalRegistrosTiempo += itemHH.Horas;
                                    itemR.Valor += itemHH.Horas * itemArea.Valor;
                                    itemR.Horas += itemHH.Horas;
                                    break;
                                }
                            }

                            if (!seEncuentraEnlista)
                            {
                                totalRegistrosTiempo += itemHH.Horas;

                                // Properties are set by name through reflection. If Z lacks one of
                                // them, GetProperty returns null, SetValue throws, and the catch
                                // block handles it.
                                var tmpTabla = Activator.CreateInstance<Z>();
                                PropertyInfo propiedad = typeof(Z).GetProperty("Empresa");
                                propiedad.SetValue(tmpTabla, itemHH.Empresa);
                                propiedad = typeof(Z).GetProperty("Valor");
                                propiedad.SetValue(tmpTabla, itemHH.Horas * itemArea.Valor);
                                propiedad = typeof(Z).GetProperty("Horas");
                                propiedad.SetValue(tmpTabla, itemHH.Horas);
                                propiedad = typeof(Z).GetProperty("EmpresaId");
                                propiedad.SetValue(tmpTabla, itemHH.EmpresaId);
                                filasReporte.Add(tmpTabla);
                            }

                        }

                    }
                }


                foreach (dynamic itemR in filasReporte)
                {
                    // Each client's percentage is its hours over all matched hours. For example, 3
                    // h and 1 h give 75 and 25.
                    float porcentaje = (itemR.Horas * 100) / totalRegistrosTiempo;
                    itemR.Porcentaje = porcentaje;
                }



                transaction = new Transaction
                {
                    Result = filasReporte,
                    RecordsTotal = count,
                    State = TransactionState.Ok,
                };


            }
            catch (Exception ex)
            {
                // On failure, the returned transaction carries only the message, and State is not
                // set to Ok.
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(connection);
            }


            return transaction;
        }
    }
}
