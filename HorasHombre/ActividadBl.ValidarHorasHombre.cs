/*
 * Reads hour totals and costs for a single activity from hoh_actividad, and decides whether a
 * user's registered work hours meet the required daily amount. ValidarHorasHombre makes that
 * decision. It checks the global and per-user flags and the user's permissions, then confirms the
 * user is an employee. Next it steps back from the given date past days that ValidarFechaHabil
 * flags, checks the hire date, and compares the summed hours for the resulting date with
 * HorasPorDia. A holiday between that date and today overrides the result. The private query
 * helpers each open and close their own connection, while the two Consultar methods can reuse one
 * the caller supplies.
 */
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;
using System;
using BL.Parametrizacion;
using BL.Gestion;

namespace BL.HorasHombre
{
    public partial class ActividadBl
    {
      

        public static double ConsultarTotalHorasPorActividad(Int64 id, MySqlConnection db = null)
        {
            bool cerrarConexion = false;
            try
            {
                // A connection opened here is closed by this method before it returns. When a
                // connection is passed in, the caller keeps ownership of it.
                if (db == null)
                {
                    db = AccesoBaseDatos.AbrirConexion();
                    cerrarConexion = true;
                }
                string strComando = "SELECT TotalHoras FROM hoh_actividad WHERE Id = @Id LIMIT 1";
                using (MySqlCommand dbCommand = db.CreateCommand())
                {
                    dbCommand.CommandText = strComando;
                    dbCommand.Prepare();
                    dbCommand.Parameters.AddWithValue("@Id", id);
                    using (MySqlDataReader dr = dbCommand.ExecuteReader())
                    {
                        return Utils.AutoMapperField<double>(dr, "TotalHoras");
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (cerrarConexion)
                {
                    AccesoBaseDatos.CerrarConexion(db);
                }
            }
        }

        /// <summary>
        /// Same connection handling as ConsultarTotalHorasPorActividad, but reads the CostoHoras
        /// column of the matching activity.
        /// </summary>
        public static double ConsultarCostoHorasPorActividad(Int64 id, MySqlConnection db = null)
        {
            bool cerrarConexion = false;
            try
            {
                if (db == null)
                {
                    db = AccesoBaseDatos.AbrirConexion();
                    cerrarConexion = true;
                }
                string strComando = "SELECT CostoHoras FROM hoh_actividad WHERE Id = @Id LIMIT 1";
                using (MySqlCommand dbCommand = db.CreateCommand())
                {
                    dbCommand.CommandText = strComando;
                    dbCommand.Prepare();
                    dbCommand.Parameters.AddWithValue("@Id", id);
                    using (MySqlDataReader dr = dbCommand.ExecuteReader())
                    {
                        return Utils.AutoMapperField<double>(dr, "CostoHoras");
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (cerrarConexion)
                {
                    AccesoBaseDatos.CerrarConexion(db);
                }
            }
        }

        /// <summary>
        /// Returns true when the hours check does not hold the user back: either a flag is off, the
        /// permission is absent, the user is not an employee, hours are complete, or a holiday
        /// intervenes. Fecha must support AddDays and ToString(format), and Permisos must be
        /// enumerable.
        /// </summary>
        public static bool ValidarHorasHombre(dynamic UsuarioId, dynamic Permisos, dynamic Fecha)
        {
            bool Usuario = true;           
            bool CalculoHoras = HorarioLaboralBl.EstadoHorasHombre();

            if (UsuarioBl.EstadoHorasHombre(UsuarioId))
            {
                if (CalculoHoras)
                {
                    // A match sets false and stops the loop; with no match, or an empty Permisos,
                    // Usuario stays true and the remaining checks are skipped.
                    foreach (var p in Permisos)
                    {
                        if (p == "HOH-ACTIVIDAD_CREAR")
                        {
                           Usuario = false;
                           break;
                        }
                        Usuario = true;
                    }
                    if (!Usuario)
                    {
                        // Users not linked to an employee record get true here and skip the date
                        // and hour checks.
                        Usuario = ExisteEmpleado(UsuarioId) ? false : true;

                        if (!Usuario)
                        {
                            // Dates travel as strings because every helper parses them with
                            // STR_TO_DATE and '%d/%m/%Y', so this format must stay in step with
                            // those queries.
                            string _fecha = Fecha.AddDays(-1).ToString("dd/MM/yyyy");
                            Usuario = ValidarFechaHabil(_fecha, UsuarioId);

                            // Each pass tests the current string and then moves it back one day.
                            // Example: if D-1 is flagged and D-2 is not, the loop checks D-1
                            // (true), moves to D-2, checks D-2 (false), moves to D-3, and exits
                            // with _fecha at D-3. If D-1 is not flagged, the loop never runs and
                            // _fecha stays D-1.
                            while (Usuario)
                            {
                                Usuario = ValidarFechaHabil(_fecha, UsuarioId);
                                _fecha = Convert.ToDateTime(_fecha).AddDays(-1).ToString("dd/MM/yyyy");
                            }

                            // The loop only ends with Usuario false, so this branch is always
                            // entered.
                            if (!Usuario)
                            {
                                // An employee hired on or after _fecha gets true, and the hour sum
                                // is not consulted.
                                Usuario = ValidarFechaIngreso(UsuarioId, _fecha) ? false : true;

                                if (!Usuario)
                                {
                                    double HorasPorDia = HorarioLaboralBl.HorasPorDia();
                                    // Example: HorasPorDia 8 and 7.5 registered hours give false;
                                    // 8.0 or more gives true.
                                    Usuario = CalcularTotalHorasHombreRegistradas(UsuarioId, _fecha) >= HorasPorDia ? true : false;
                                }
                            }

                            // Runs after the hour check, so any holiday from _fecha through today
                            // forces true whatever the hours gave.
                            if (ValidarFestivos(_fecha))
                            {
                                Usuario = true;
                            }

                        }
                    }
                }
            }
           return Usuario;
        }


        /// <summary>
        /// True when at least one ges_empleados row shares GesPersonaId with the given user.
        /// </summary>
        private static bool ExisteEmpleado(long? usuarioId)
        {
            MySqlConnection dbLocalConexion = new MySqlConnection();
            try
            {
                dbLocalConexion = AccesoBaseDatos.AbrirConexion();
                string strDatos = @"SELECT COUNT(*) FROM ges_empleados ge "
                                + "INNER JOIN ges_usuarios gu ON ge.GesPersonaId = gu.GesPersonaId "
                                + "WHERE gu.Id = @UsuarioId ";
                using(MySqlCommand dbComando = dbLocalConexion.CreateCommand())
                {
                    dbComando.CommandText = strDatos;
                    dbComando.Prepare();
                    dbComando.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    return Convert.ToInt32(dbComando.ExecuteScalar()) > 0 ? true : false;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(dbLocalConexion);
            }
        }

        private static int TotalDiasAlMes = 30;

        /// <summary>
        /// Habil is true if either branch holds: ValidarCierreFestivos returns false, or both
        /// ValidarFechaNovedad and the single-argument ValidarFechaHabil overload return false.
        /// </summary>
        public static bool ValidarFechaHabil(string fecha, long usuarioId)
        {
            bool Habil = false;
            if (!ValidarCierreFestivos(fecha))
            {
                Habil = true;
            }

            if (!ValidarFechaNovedad(usuarioId, fecha) && !ValidarFechaHabil(fecha))
            {
                Habil = true;
            }
            return Habil;
        }

        /// <summary>
        /// True when par_dias_festivos has any date in the inclusive range from fecha to the
        /// database's current date. A fecha after today gives an empty range and therefore false.
        /// </summary>
        public static bool ValidarFestivos(string fecha)
        {
            MySqlConnection dbLocalConexion = new MySqlConnection();
            try
            {
                dbLocalConexion = AccesoBaseDatos.AbrirConexion();
                string strDatos = @"SELECT COUNT(*) FROM par_dias_festivos WHERE FechaFestivo BETWEEN STR_TO_DATE(@Fecha,'%d/%m/%Y') AND CURDATE()";
                using (MySqlCommand dbComando = dbLocalConexion.CreateCommand())
                {
                    dbComando.CommandText = strDatos;
                    dbComando.Prepare();
                    dbComando.Parameters.AddWithValue("@Fecha", fecha);
                    return Convert.ToInt32(dbComando.ExecuteScalar()) > 0 ? true : false;
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(dbLocalConexion);
            }
        }

        /// <summary>
        /// The comparison is strict, so an employee whose FechaIngreso equals fecha yields false.
        /// </summary>
        private static bool ValidarFechaIngreso(long? usuarioId, string fecha)
        {
            MySqlConnection dbLocalConexion = new MySqlConnection();
            try
            {
                dbLocalConexion = AccesoBaseDatos.AbrirConexion();
                string strDatos = @"SELECT COUNT(*) FROM ges_empleados ge "
                                + "INNER JOIN ges_usuarios gu ON ge.GesPersonaId = gu.GesPersonaId "
                                + "WHERE gu.Id = @UsuarioId AND ge.FechaIngreso < STR_TO_DATE(@Fecha,'%d/%m/%Y') ";
                using (MySqlCommand dbComando = dbLocalConexion.CreateCommand())
                {
                    dbComando.CommandText = strDatos;
                    dbComando.Prepare();
                    dbComando.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    dbComando.Parameters.AddWithValue("@Fecha", fecha);
                    return Convert.ToInt32(dbComando.ExecuteScalar()) > 0 ? true : false;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(dbLocalConexion);
            }
        }

        public static double CalcularTotalHorasHombreRegistradas(long? usuarioId, string fecha)
        {
            double Horas = 0;
            try
            {
                // Each active activity's duration is rounded to one decimal before summing.
                // Example: 08:00 to 09:20 is 4800 s / 3600 = 1.333, stored as 1.3. DECIMAL(4,1)
                // caps each value at 999.9.
                string strDatos = "SELECT SUM(CAST((TIME_TO_SEC((TIMEDIFF(a.HoraFinal, a.HoraInicial))) / 3600) AS DECIMAL(4, 1))) AS Horas FROM hoh_actividad a " +
                                  "WHERE a.Estado = 1 AND a.Fecha = STR_TO_DATE(@Fecha,'%d/%m/%Y') AND a.GesUsuarioId = @GesUsuarioId " +
                                  "GROUP BY DATE(a.Fecha), a.GesUsuarioId ";

                var parameters = new { @Fecha = fecha, @GesUsuarioId = usuarioId };
                // Date and user are both fixed by the WHERE clause, so the GROUP BY yields at most
                // one row.
                Horas = ADB.Query<double>(strDatos, parameters);
                return Horas;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
