/*
 * Reads company, area and user data from MySQL and wraps each outcome in a Transaction. Every
 * method opens a connection through AccesoBaseDatos, runs parameterised SQL, turns the reader rows
 * into a List<T> with Utils.AutoMapperList, and closes the connection in a finally block. On
 * success the Transaction carries the list and State Ok. Any exception is caught, and only its
 * message is copied onto the Transaction created at the start. The two listings that report
 * RecordsTotal first run a COUNT query and run the row query only when that count is positive.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using PPE.Utils;
using DAL;

namespace BL.HorasHombre
{
    public partial class EmpleadoClienteBl
    {
        /// <summary>
        /// Lists the active companies (Estado = 1) linked to user id through ges_usuarios_empresas,
        /// ordered by trade name, as Value/Text rows. The distinct company count goes into
        /// RecordsTotal.
        /// </summary>
        public Transaction ListaEmpresas<T>(long id)
        {
            var ope = new Transaction();
            // Starts as an unopened connection so the finally block has an object to pass to
            // CerrarConexion even when AbrirConexion throws.
            MySqlConnection openConnection = new MySqlConnection();
            try
            {
                openConnection = AccesoBaseDatos.AbrirConexion();
                string queryCount = "SELECT COUNT(DISTINCT emp.Id)";
                string queryGeneral = " FROM ges_empresas emp " +
                                      " INNER JOIN ges_usuarios_empresas us ON emp.Id = us.GesEmpresaId ";
                // Shared by the count query and the list query so both filter exactly the same
                // rows.
                string queryParameters = "  WHERE us.GesUsuarioId = @UsuarioId AND emp.Estado = 1 ";

                string querySql = queryCount + " " + queryGeneral + " " + queryParameters;
                int records;
                List<T> result = new List<T>();
                using (var comand = openConnection.CreateCommand())
                {
                    comand.Prepare();
                    comand.Parameters.AddWithValue("@UsuarioId", id);
                    comand.CommandText = querySql;
                    // The scalar is converted through its string form. int.Parse throws if the
                    // text does not fit an int, and that ends up in the catch block.
                    records = int.Parse(comand.ExecuteScalar().ToString());
                }
                // When no company matches, the second query is skipped and Result stays an empty
                // list rather than null.
                if (records > 0)
                {
                    string querySelect = "SELECT DISTINCT emp.Id AS Value, emp.NombreComercial AS Text";
                    string queryOrder = " ORDER BY emp.NombreComercial";
                    string querySqlList = querySelect + " " + queryGeneral + " " + queryParameters + " " + queryOrder ;
                    using (var sqlCommand = openConnection.CreateCommand())
                    {
                        sqlCommand.Prepare();
                        sqlCommand.Parameters.AddWithValue("@UsuarioId", id);
                        sqlCommand.CommandText = querySqlList;
                        using (var sqlDataReader = sqlCommand.ExecuteReader())
                        {
                            result = Utils.AutoMapperList<T>(sqlDataReader);
                        }
                    }
                }
                ope = new Transaction
                {
                    Result = result,
                    RecordsTotal = records,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                // Only Message is assigned here, so Result, RecordsTotal and State keep whatever a
                // new Transaction holds.
                ope.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(openConnection);
            }
            return ope;
        }

        /// <summary>
        /// Returns the active areas whose business unit belongs to empresaId, as Value/Text pairs.
        /// Unlike the other listings, it runs no count and sets no RecordsTotal.
        /// </summary>
        public Transaction ListarAreaPorEmpresa<T>(long empresaId)
        {
            var ope = new Transaction();
            MySqlConnection myConnection = new MySqlConnection();
            try
            {
                string queryGeneral = "SELECT DISTINCT area.Id as Value,area.Nombre as Text  " +
                                     " FROM ges_areas area " +
                                     " INNER JOIN ges_unidades_negocio un ON area.GesUnidadNegocioId = un.Id ";
                // The company is matched through ges_unidades_negocio because the areas are joined
                // to it only by their business unit id.
                string queryParameters = " WHERE area.Estado = 1 AND un.GesEmpresaId = @empresaId ";
                string querySqlList = queryGeneral + " " + queryParameters;
                myConnection = AccesoBaseDatos.AbrirConexion();
                List<T> list = new List<T>();
                using (var sqlCommand = myConnection.CreateCommand())
                {
                    sqlCommand.CommandText = querySqlList;
                    sqlCommand.Prepare();
                    sqlCommand.Parameters.AddWithValue("@empresaId", empresaId);
                    using (var reader = sqlCommand.ExecuteReader())
                    {
                        list = Utils.AutoMapperList<T>(reader);
                    }
                }
                ope = new Transaction
                {
                    Result = list,
                    State = TransactionState.Ok
                };
            }
            catch (Exception e)
            {
                ope.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(myConnection);
            }
            return ope;
        }

        /// <summary>
        /// Searches for active users whose full name contains term, optionally limited to one
        /// company. It returns id/label/value rows plus the distinct user count.
        /// </summary>
        public Transaction FiltrarUsuarios<T>(string term, long empresaId) {
            var ope = new Transaction();
            MySqlConnection myConnection = new MySqlConnection();
            try {
                string queryCount = "SELECT COUNT(distinct emp.GesUsuarioId ) ";
                string querygeneral = " FROM ges_usuarios_empresas emp " +
                                      " INNER JOIN ges_usuarios us ON emp.GesUsuarioId = us.Id " +
                                      " INNER JOIN ges_personas per ON us.GesPersonaId = per.Id ";
                string queryParameters = "WHERE us.Estado = 1 and per.NombreCompleto like @term ";
                // An empresaId of 0 means no company filter. In that case the @empresaId parameter
                // is also left off both commands, so the SQL placeholders and the parameter list
                // stay in step.
                if (empresaId != 0) {
                    queryParameters += " AND emp.GesEmpresaId = @empresaId";
                }

                string querySqlCount = queryCount + " " + querygeneral + " " + queryParameters;
                myConnection = AccesoBaseDatos.AbrirConexion();

                long records;
                List<T> list = new List<T>();
                using (var sqlCommand = myConnection.CreateCommand()) {
                    sqlCommand.CommandText = querySqlCount;
                    sqlCommand.Prepare();
                    if (empresaId != 0) {
                        sqlCommand.Parameters.AddWithValue("@empresaId", empresaId);
                    }
                    // Wrapping term in % turns LIKE into a contains match: "ana" becomes "%ana%".
                    // A null or empty term yields "%%", which matches every non-null name.
                    sqlCommand.Parameters.AddWithValue("@term", "%" + term + "%");
                    records = long.Parse(sqlCommand.ExecuteScalar().ToString());
                }

                if (records > 0) {
                    // label and value both carry the person's full name, while id carries the user
                    // id from the link table.
                    string querySelect = "SELECT DISTINCT  emp.GesUsuarioId AS id, per.NombreCompleto AS label, per.NombreCompleto AS value ";
                    string queryOrder = "ORDER BY per.NombreCompleto ";
                    string querySql = querySelect + " " + querygeneral + " " + queryParameters + " " + queryOrder;

                    using (var sqlCommand = myConnection.CreateCommand()) {
                        sqlCommand.CommandText = querySql;
                        sqlCommand.Prepare();
                        // Uses the same empresaId test that decided whether the company clause was
                        // appended to queryParameters.
                        if (empresaId != 0) {
                            sqlCommand.Parameters.AddWithValue("@empresaId", empresaId);
                        }
                        sqlCommand.Parameters.AddWithValue("@term", "%" + term + "%");
                        using (var reader = sqlCommand.ExecuteReader())
                        {
                            list = Utils.AutoMapperList<T>(reader);
                        }
                    }
                }

                ope = new Transaction
                {
                    Result = list,
                    RecordsTotal = records,
                    State = TransactionState.Ok
                };
            }

            catch (Exception e) {
                ope.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(myConnection);
            }
            return ope;
        }

        /// <summary>
        /// Sums the hours each user logged for areaId in the month that contains fecha. It returns
        /// one row per user, with the person's name as indexLabel and the hours as y.
        /// </summary>
        public Transaction ReporteUsuariosPorArea<T>(string fecha, long areaId) {
            var ope = new Transaction();
            MySqlConnection myConnection = new MySqlConnection();
            try {
                myConnection = AccesoBaseDatos.AbrirConexion();
                List<T> list = new List<T>();
                // Each activity lasts TIMEDIFF converted to seconds and divided by 3600, so 8:00
                // to 9:30 gives 5400 / 3600 = 1.5. The per-user sum is cast to DECIMAL(4,1), which
                // keeps one decimal place and holds at most 999.9.
                string querySql = "SELECT emp.NombreCompleto AS indexLabel, CAST(SUM((TIME_TO_SEC((TIMEDIFF(hh.Hora_final, hh.Hora_inicial))) / 3600)) AS DECIMAL(4, 1)) AS y " +
                                "  FROM hoh_actividad hh" +
                                 "  INNER JOIN ges_usuarios us on hh.GesUsuarioId = us.Id " +
                                 "  INNER JOIN ges_personas emp on emp.Id = us.GesPersonaId " +
                                 "  INNER JOIN ges_empleados empe ON emp.Id = empe.GesPersonaId " +
                                 "  WHERE hh.Estado = 1 AND empe.GesAreaId = @AreaId " +
                                 "    AND hh.Fecha BETWEEN  STR_TO_DATE(@Fecha, '%d/%m/%Y') AND Last_Day(STR_TO_DATE(@Fecha, '%d/%m/%Y')) " +
                                 "  GROUP BY us.Id ";
                using (var comand = myConnection.CreateCommand())
                {
                    comand.CommandText = querySql;
                    comand.Prepare();
                    // Both parameters are added after Prepare but before ExecuteReader, which is
                    // the point where their values are sent.
                    comand.Parameters.AddWithValue("@Fecha", fecha);
                    comand.Parameters.AddWithValue("@AreaId", areaId);
                    using (var reader = comand.ExecuteReader())
                    {
                        list = Utils.AutoMapperList<T>(reader);
                    }
                }
                ope = new Transaction
                {
                    Result = list,
                    State = TransactionState.Ok
                };
            }
            catch (Exception e)
            {
                // Only Message is set, so a failed report returns no list and does not have State
                // Ok.
                ope.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(myConnection);
            }
            return ope;
        }
    }
}
