/*
 * Builds a per-company report of hours worked and their cost for a set of users, starting from a
 * given date. It first counts active activity rows in the range. Only when that count is positive
 * does it load two lists: hours summed per company and user (type E), and each user's hourly cost
 * (type T). The lists are matched on UsuarioId through dynamic access and merged by company name
 * into new Z objects filled by reflection. Each Z then gets its share of the total hours. The
 * connection is opened first and closed in finally, and an exception leaves a Transaction carrying
 * only its message.
 */
using System;
using System.Linq;
using PPE.Utils;
using System.Collections.Generic;
using System.Reflection;
using MySql.Data.MySqlClient;
using DAL;

namespace BL.HorasHombre
{
    public partial class EmpleadoClienteBl
    {
        /// <summary>
        /// The generic types must carry the members used below. E needs Empresa, EmpresaId,
        /// UsuarioId and Horas; T needs UsuarioId and Valor; Z needs settable Empresa, Valor,
        /// Horas, EmpresaId and Porcentaje. fecha is parsed as day/month/year, and the range runs
        /// from that day to the last day of its month.
        /// </summary>
        public Transaction ReporteTablaUsuario<T, E, Z>(string fecha, List<long> datos, RequestDT request)
        {
            var response = new Transaction();
            MySqlConnection con = new MySqlConnection();
            try
            {
                con = AccesoBaseDatos.AbrirConexion();
                // The ids are joined so a single parameter can be matched with FIND_IN_SET; ids 3
                // and 8 become "3,8". An empty list gives an empty string, which matches no rows.
                string UsuariosId = string.Join(",", datos);
                string queryCount = "select  count( gesUsuarioId) ";
                string query = " FROM hoh_actividad hh left join ges_empresas emp on hh.GesEmpresaId = emp.Id ";
                string condiciones = " WHERE hh.Estado=1 AND FIND_IN_SET(hh.GesUsuarioId, @Usuarios) AND hh.Fecha BETWEEN STR_TO_DATE(@Fecha,'%d/%m/%Y') AND Last_Day(STR_TO_DATE(@Fecha,'%d/%m/%Y')) ";
                string completeCount = queryCount + " " + query + " " + condiciones;
                var dataHorasEmpresa = new List<E>();
                var dataValorUsuario = new List<T>();
                float TotalHoras = 0f;
                int cantidadDts;
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = completeCount;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Fecha", fecha);
                    cmd.Parameters.AddWithValue("@Usuarios", UsuariosId);
                    // This count of activity rows is later returned as RecordsTotal; it is not the
                    // number of report rows.
                    cantidadDts = int.Parse(cmd.ExecuteScalar().ToString());
                }

                // With a count of zero, both lists stay empty and the result is an empty list.
                if (cantidadDts > 0)
                {
                    string query2 =
                        " select emp.NombreComercial as Empresa,hh.GesEmpresaId as EmpresaId,GesUsuarioId as UsuarioId,cast(sum((TIME_TO_SEC((TIMEDIFF(hh.Hora_final, hh.Hora_inicial))) / 3600)) AS DECIMAL(4, 1)) as Horas "
                        + " from hoh_actividad hh " + " left join ges_empresas emp on hh.GesEmpresaId = emp.Id " +
                        " where hh.Estado=1 AND FIND_IN_SET(hh.GesUsuarioId, @Usuarios) "
                        +
                        " AND hh.Fecha BETWEEN STR_TO_DATE(@Fecha, '%d/%m/%Y') AND Last_Day(STR_TO_DATE(@Fecha, '%d/%m/%Y')) group by gesEmpresaId, GesUsuarioId ";
                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText = query2;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@Fecha", fecha);
                        cmd.Parameters.AddWithValue("@Usuarios", UsuariosId);
                        using (var rdr = cmd.ExecuteReader())
                        {
                            dataHorasEmpresa = PPE.Utils.Utils.AutoMapperList<E>(rdr);
                        }
                    }

                    // Hourly cost per user: the newest salary row's bonus, benefits, other and base
                    // pay summed, divided by 240. A monthly total of 4800 gives 20 per hour.
                    query2 =
                        " SELECT ((SELECT (sal.BonoAlimentacion + sal.BeneficiosNoPrestaciones + sal.Otros + sal.SalarioBase) AS Val FROM ges_salarios sal WHERE sal.GesEmpleadoId = emp.Id ORDER BY sal.Id DESC LIMIT 1 )/240) AS Valor, us.Id AS UsuarioId " +
                        " FROM ges_empleados emp " +
                        " INNER JOIN ges_usuarios us ON emp.GesPersonaId = us.GesPersonaId " +
                        " WHERE FIND_IN_SET(us.Id, @Usuarios) GROUP BY us.Id ORDER BY us.Id; ";
                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText = query2;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@Usuarios", UsuariosId);
                        using (var rdr = cmd.ExecuteReader())
                        {
                            dataValorUsuario = PPE.Utils.Utils.AutoMapperList<T>(rdr);
                        }
                    }
                }

                List<Z> response2 = new List<Z>();

                // Every hours row is compared against every cost row, so work grows with the
                // product of the two list sizes.
                foreach (var usuario in dataHorasEmpresa)
                {
                    dynamic usuarioHoras = usuario;
                    foreach (var usuarioPago in dataValorUsuario)
                    {
                        dynamic usuarioValor = usuarioPago;
                        // Each hours row is costed with its own user's cost row. Rows with no
                        // matching cost row add nothing to TotalHoras or the result.
                        if (usuarioHoras.UsuarioId == usuarioValor.UsuarioId)
                        {
                            bool banderaEmpresa = false;
                            // Companies are merged by their name, not by EmpresaId. Two ids with
                            // the same name fold into the first entry, which keeps that entry's
                            // EmpresaId.
                            foreach (var horas in response2)
                            {
                                dynamic horasValores = horas;
                                if (usuarioHoras.Empresa == horasValores.Empresa)
                                {
                                    banderaEmpresa = true;
                                    // TotalHoras grows in both branches, so it covers exactly the
                                    // hours that were costed. This makes the percentages over
                                    // response2 add up to 100.
                                    TotalHoras += usuarioHoras.Horas;
                                    horasValores.Valor += usuarioHoras.Horas * usuarioValor.Valor;
                                    horasValores.Horas += usuarioHoras.Horas;
                                    break;
                                }
                            }

                            if (!banderaEmpresa)
                            {
                                TotalHoras += usuarioHoras.Horas;
                                // Z must have a public parameterless constructor. If a property
                                // name below is missing, GetProperty returns null and SetValue
                                // throws; that exception ends up in the catch.
                                Z agregarNuevo = Activator.CreateInstance<Z>();
                                PropertyInfo propiedad = typeof(Z).GetProperty("Empresa");
                                propiedad.SetValue(agregarNuevo, usuarioHoras.Empresa);
                                propiedad = typeof(Z).GetProperty("Valor");
                                // Valor is this user's hours times the user's hourly cost. For
                                // example, 12.5 hours at 20 per hour gives 250.
                                propiedad.SetValue(agregarNuevo, usuarioHoras.Horas * usuarioValor.Valor);
                                propiedad = typeof(Z).GetProperty("Horas");
                                propiedad.SetValue(agregarNuevo, usuarioHoras.Horas);
                                propiedad = typeof(Z).GetProperty("EmpresaId");
                                propiedad.SetValue(agregarNuevo, usuarioHoras.EmpresaId);
                                response2.Add(agregarNuevo);
                            }
                        }
                    }
                }

                foreach (var a in response2)
                {
                    dynamic a1 = a;
                    // Each company's share of all costed hours; for example, 12.5 of 50 total
                    // hours gives 25.
                    float porcentaje = (a1.Horas * 100) / TotalHoras;
                    a1.Porcentaje = porcentaje;
                }

                // This replaces the initial Transaction, and State is set to Ok only here. A
                // failed run returns the first instance with only Message set.
                response = new Transaction()
                {
                    Result = response2, RecordsTotal = cantidadDts, State = TransactionState.Ok
                };
            }
            catch (Exception e)
            {
                response.Message = e.Message;
            }
            finally
            {
                // Runs on both success and failure, so the connection opened at the start is
                // always handed back.
                AccesoBaseDatos.CerrarConexion(con);
            }

            return response;
        }
    }
}
