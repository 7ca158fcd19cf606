/*
 * Builds a monthly report of hours worked and labour cost per client for a set of users, from the
 * hh activity table. One shared MySQL connection runs three queries in order. The first counts the
 * matching activity rows. If that count is positive, the second sums each user's hours per client
 * and the third reads each user's hourly wage. The rows are then merged by the Empresa value into
 * Z report rows, each priced with its user's wage and given its share of total hours. The result
 * is returned inside a Transaction.
 */
namespace BL.HorasHombre
{
    #region
    using PPE.Utils;
    using System;
    using System.Collections.Generic;
    using DAL;
    using MySql.Data.MySqlClient;
    using System.Linq;
    using Dynamic = System.Dynamic;

    #endregion

    /// <summary>
    /// Seccion: Reporte SuperAdministrador
    /// Descripción: contiene la funciónes que me permiten realizar operaciones aplicadas para los reportes del super administrador en la base de datos.
    /// </summary>
    public partial class EmpleadoClienteBl
    {
        #region Metodo obtener

        /// <summary>
        ///  Metodo para realizar la consulta de registros en tablas
        /// </summary>
        /// <param name="fecha"> filtro a nivel de fecha</param>
        /// <param name="datos"> datos de los usarios realizado numero de registros</param>
        /// <returns> datos de la transaccion</returns>
        public Transaction ReporteTablaCliente<T, E, Z>(string fecha, long empresaId, List<long> datos, RequestDT request) where Z : new()
        {
            // Created before the try so the catch block can attach the error message; on failure
            // it is returned without the Ok state set here.
            Transaction transaction = new Transaction();
            MySqlConnection mySqlConnection = new MySqlConnection();
            try
            {
                // This connection serves all three commands and is closed in the finally block
                // whatever the outcome.
                mySqlConnection = AccesoBaseDatos.AbrirConexion();
                // The user ids become one comma-separated parameter, e.g. [3, 7, 9] gives "3,7,9",
                // which FIND_IN_SET checks each row's user against.
                var consultaDatosUsuarios = string.Join(",", datos);

                string consultaConteo = "select  count( gesUsuarioId) ";
                string consultaFrom = " FROM hoh_actividad hh  LEFT JOIN ges_empresas cli on hh.GesEmpresaId = cli.Id ";
                string consultaWhere = " WHERE hh.Estado=1 AND FIND_IN_SET(hh.GesUsuarioId, @Usuarios)";


                // An empresaId of 0 selects activities with no company; any other value keeps only
                // that company. The range runs from the parsed fecha (day/month/year) to the last
                // day of its month, so passing the first day covers the whole month.
                consultaWhere += (empresaId == 0)
                                ? " AND hh.GesEmpresaId is null  AND hh.Fecha BETWEEN STR_TO_DATE(@Fecha,'%d/%m/%Y') AND Last_Day(STR_TO_DATE(@Fecha,'%d/%m/%Y')) "
                                : " AND hh.GesEmpresaId = @EmpresaId AND hh.Fecha BETWEEN STR_TO_DATE(@Fecha,'%d/%m/%Y') AND Last_Day(STR_TO_DATE(@Fecha,'%d/%m/%Y')) ";

                var consulInicial = consultaConteo + " " + consultaFrom + " " + consultaWhere;

                var horasPorCliente = new List<E>();
                var empleadosSalarios = new List<T>();
                var subTotal = 0.00f;

                int records;
                using (var miComando = mySqlConnection.CreateCommand())
                {
                    miComando.CommandText = consulInicial;
                    miComando.Prepare();

                    miComando.Parameters.AddWithValue("@EmpresaId", empresaId);
                    miComando.Parameters.AddWithValue("@Fecha", fecha);
                    miComando.Parameters.AddWithValue("@Usuarios", consultaDatosUsuarios);

                    // records counts matching activity rows, not report rows, and becomes
                    // RecordsTotal. When it is zero, the next two queries are skipped, both lists
                    // stay empty and an empty report is returned.
                    records = int.Parse(miComando.ExecuteScalar().ToString());
                }

                if (records > 0)
                {
                    string consultaSql = " select cli.NombreComercial as Empresa,hh.GesEmpresaId as EmpresaId,GesUsuarioId as UsuarioId,";
                    // Each activity's TIMEDIFF is turned into hours and summed, e.g. 08:00 to
                    // 10:30 is 9000 seconds / 3600 = 2.5 hours, rounded to one decimal.
                    consultaSql += "cast(sum((TIME_TO_SEC((TIMEDIFF(hh.Hora_final, hh.Hora_inicial))) / 3600)) AS DECIMAL(4, 1)) as Horas  ";
                    consultaSql += " FROM hoh_actividad hh   LEFT JOIN ges_clientes cli on hh.GesClienteId = cli.Id  ";
                    consultaSql += " WHERE hh.Estado = 1 AND FIND_IN_SET(hh.GesUsuarioId, @Usuarios)  ";

                    consultaSql += (empresaId == 0)
                                ? " AND hh.GesEmpresaId is null  AND hh.Fecha BETWEEN STR_TO_DATE(@Fecha,'%d/%m/%Y') AND Last_Day(STR_TO_DATE(@Fecha,'%d/%m/%Y')) "
                                : " AND hh.GesEmpresaId = @EmpresaId AND hh.Fecha BETWEEN STR_TO_DATE(@Fecha,'%d/%m/%Y') AND Last_Day(STR_TO_DATE(@Fecha,'%d/%m/%Y')) ";

                    // Grouping by client and user means one user can yield several rows, one per
                    // client.
                    consultaSql += " group by gesClienteId, GesUsuarioId ";
                    using (var miComando = mySqlConnection.CreateCommand())
                    {
                        miComando.CommandText = consultaSql;
                        miComando.Prepare();
                        miComando.Parameters.AddWithValue("@EmpresaId", empresaId);
                        miComando.Parameters.AddWithValue("@Fecha", fecha);
                        miComando.Parameters.AddWithValue("@Usuarios", consultaDatosUsuarios);
                        using (var reader = miComando.ExecuteReader())
                        {
                            // Later code reads the E rows dynamically, so E must expose Empresa,
                            // EmpresaId, UsuarioId and Horas.
                            horasPorCliente = PPE.Utils.Utils.AutoMapperList<E>(reader);
                        }
                    }

                    // The wage per hour is the latest salary row's base pay plus bonuses and other
                    // items divided by 240, e.g. 2,400,000 / 240 = 10,000 per hour. Rows are
                    // grouped by us.Id, which is returned under the alias UsuarioId and
                    // matched against the hours rows below.
                    consultaSql = " SELECT ((SELECT (sal.BonoAlimentacion + sal.BeneficiosNoPrestaciones + sal.Otros + sal.SalarioBase) AS Val FROM ges_salarios sal WHERE sal.GesEmpleadoId = emp.Id ORDER BY sal.Id DESC LIMIT 1 )/240) AS Valor, us.Id AS UsuarioId " +
                       " FROM ges_empleados emp  INNER JOIN ges_usuarios us ON emp.GesPersonaId = us.GesPersonaId  " +
                       " WHERE FIND_IN_SET(us.Id, @Usuarios) " +
                       " GROUP BY us.Id ORDER BY us.Id;";

                    using (var miComando = mySqlConnection.CreateCommand())
                    {
                        miComando.CommandText = consultaSql;
                        miComando.Prepare();
                        miComando.Parameters.AddWithValue("@Usuarios", consultaDatosUsuarios);
                        using (var reader = miComando.ExecuteReader())
                        {
                            // T rows are read dynamically as well and must expose UsuarioId and
                            // Valor, the hourly wage.
                            empleadosSalarios = PPE.Utils.Utils.AutoMapperList<T>(reader);
                        }
                    }


                }

                var filasReporte = new List<Z>();
                // Every hours row is compared with every salary row, so the work grows with the
                // product of the two list sizes.
                foreach (var hab in horasPorCliente)
                {
                    dynamic horas = hab;
                    foreach (var sal in empleadosSalarios)
                    {
                        dynamic salario = sal;
                        // Each hours row is costed with its own user's wage; rows with no
                        // match are dropped from the totals and from subTotal.
                        if (horas.UsuarioId == salario.UsuarioId)
                        {
                            bool existe = false;
                            foreach (var can in filasReporte)
                            {
                                dynamic filaExistente = can;
                                // Rows whose Empresa values are equal collapse into one report
                                // row, adding hours and cost. For example, 4 h at 10,000 plus 6 h
                                // at 12,000 gives Horas 10 and Valor 112,000.
                                if (horas.Empresa == filaExistente.Empresa)
                                {
                                    existe = true;
                                    subTotal += horas.Horas;
                                    filaExistente.Valor += horas.Horas * salario.Valor;
                                    filaExistente.Horas += horas.Horas;
                                    break;
                                }
                            }

                            if (!existe)
                            {
                                // subTotal takes the same hours as the report rows, so the
                                // percentages below add up to about 100.
                                subTotal += horas.Horas;
                                Z filaNueva = new Z();
                                // Z must have public settable Empresa, Valor, Horas and EmpresaId
                                // properties. GetProperty returns null for a missing name, and the
                                // resulting exception lands in the catch block.
                                var propiedad = typeof(Z).GetProperty("Empresa");
                                propiedad.SetValue(filaNueva, horas.Empresa);
                                propiedad = typeof(Z).GetProperty("Valor");
                                propiedad.SetValue(filaNueva, horas.Horas * salario.Valor);
                                propiedad = typeof(Z).GetProperty("Horas");
                                propiedad.SetValue(filaNueva, horas.Horas);
                                propiedad = typeof(Z).GetProperty("EmpresaId");
                                propiedad.SetValue(filaNueva, horas.EmpresaId);
                                filasReporte.Add(filaNueva);
                            }

                        }
                    }
                }


                // Porcentaje
                foreach (var lista in filasReporte)
                {
                    dynamic fila = lista;
                    // Each row's share of total hours, e.g. 30 of 120 hours gives 25. Z also needs
                    // a settable Porcentaje member for the assignment that follows.
                    float porcentaje = ((fila.Horas * 100) / subTotal);
                    fila.Porcentaje = porcentaje;
                }


                // A new Transaction replaces the initial one only when every step above succeeds.
                transaction = new Transaction
                {
                    Result = filasReporte,
                    RecordsTotal = records,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                // Only the exception text is kept; no partial report is returned.
                transaction.Message = ex.Message;
            }
            finally
            {
                // Runs on success and failure alike, so the connection opened at the start is
                // released before returning.
                AccesoBaseDatos.CerrarConexion(mySqlConnection);
            }

            return transaction;
        }

    }
    #endregion
}
