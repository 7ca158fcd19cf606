/*
 * Manages employee novedad records in ges_empleados_novedades through MySQL: creating, editing,
 * deactivating, fetching one, paging a filtered list and checking for overlapping active periods.
 * Create and edit first compute the nearest day before the start and after the end that is not in
 * par_dias_festivos, probing that table once per candidate day. Writes and single reads go through
 * ADB with anonymous objects whose property names bind to the @ parameters. The other methods open
 * their own connection from AccesoBaseDatos and close it in finally. Dates travel as
 * day/month/year strings converted by STR_TO_DATE, and each public instance method reports its
 * outcome in a Transaction instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;

namespace BL.Gestion
{
    /// <summary>
    /// Transacciones de la tabla ges_empleados_novedades
    /// </summary>
    public class EmpleadoNovedadBl
    {
        /// <summary>
        /// Permite registrar una novedad del empleado
        /// </summary>
        /// <param name="model">Datos de la novedad del empleado</param>
        /// <returns>Una transacción</returns>
        public Transaction Crear(dynamic model)
        {
            // This default Transaction is returned only when an exception occurs, and then only
            // its Message is filled with the exception text.
            var transaction = new Transaction();
            try
            {
                // The stored working-day boundaries are the nearest non-holiday day strictly
                // before FechaInicial and strictly after FechaFinal. For example, if the start is
                // day 15 and day 14 is a holiday, the search moves on to day 13. An unparseable
                // date throws here and ends in the catch before any insert.
                var fechaInicial = ValidaFechaAnterior(model.FechaInicial);
                var fechaFinal = ValidaFechaSiguiente(model.FechaFinal);
                
                // The two computed values fill FechaAnteriorHabil and FechaFinalHabil, and all
                // four dates are passed as strings that STR_TO_DATE parses as day/month/year.
                var sql = "INSERT INTO ges_empleados_novedades " +
                          " (GesEmpleadoId, " +
                          "  GenNovedadId, " +
                          "  Observaciones, " +
                          "  FechaInicial, " +
                          "  FechaFinal, " +
                          "  FechaAnteriorHabil," +
                          "FechaFinalHabil) " +
                          " VALUES " +
                          " (@EmpleadoId, " +
                          "  @NovedadId, " +
                          "  @Observaciones, " +
                          "  STR_TO_DATE(@FechaInicial, '%d/%m/%Y'), " +
                          "  STR_TO_DATE(@FechaFinal, '%d/%m/%Y')," +
                          " STR_TO_DATE(@FechaInicialHabil, '%d/%m/%Y')," +
                          " STR_TO_DATE(@FechaFinalHabil, '%d/%m/%Y'))";

                // Se usa parámetro con nombre en la consulta
                var parametros = new
                {
                    model.EmpleadoId,
                    model.NovedadId,
                    model.Observaciones,
                    model.FechaInicial,
                    model.FechaFinal,
                    FechaInicialHabil = fechaInicial,
                    FechaFinalHabil = fechaFinal
               
                };

                // The value from ADB.Insert is treated as the new row id, and zero or less is
                // reported as a failed insert.
                var ultimoId = ADB.Insert(sql, parametros);
                if (ultimoId <= 0)
                {
                    transaction = new Transaction
                    {
                        Message = "No fue posible registrar las novedades del empleado en el sistema. Verifique e intente nuevamente",
                        State = TransactionState.Error
                    };
                    return transaction;
                }

                transaction = new Transaction
                {
                    Message = "Creación de novedad exitosa",
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            return transaction;
        }

        /// <summary>
        /// Permite modificar una novedad del empleado
        /// </summary>
        /// <param name="model">Datos de la novedad del empleado</param>
        /// <returns>Una transacción</returns>
        public Transaction Editar(dynamic model)
        {
            var transaction = new Transaction();
            try
            {
                // This is the same boundary computation as in Crear, so editing the dates also
                // recomputes FechaAnteriorHabil and FechaFinalHabil.
                var fechaInicial = ValidaFechaAnterior(model.FechaInicial);
                var fechaFinal = ValidaFechaSiguiente(model.FechaFinal);
                // Filtering by both Id and GesEmpleadoId means a novedad that belongs to another
                // employee is left untouched and zero rows are reported. Estado is written as
                // well, so the model must carry it together with Id.
                const string sql = "UPDATE ges_empleados_novedades " +
                    "SET GenNovedadId = @NovedadId, " +
                    "FechaInicial = STR_TO_DATE(@FechaInicial, '%d/%m/%Y'), " +
                    "FechaFinal = STR_TO_DATE(@FechaFinal, '%d/%m/%Y'), " +
                    "Observaciones = @Observaciones, " +
                    "Estado = @Estado, " +
                    "FechaAnteriorHabil = STR_TO_DATE(@FechaInicialHabil, '%d/%m/%Y'), " +
                    "FechaFinalHabil =  STR_TO_DATE(@FechaFinalHabil, '%d/%m/%Y') " +
                    "WHERE Id =@Id and GesEmpleadoId = @EmpleadoId";

                // Se usa parámetro con nombre en la consulta
                var parametros = new
                {
                    model.Id,
                    model.EmpleadoId,
                    model.NovedadId,
                    model.Observaciones,
                    model.FechaInicial,
                    model.FechaFinal,
                    FechaInicialHabil = fechaInicial,
                    FechaFinalHabil = fechaFinal,
                    model.Estado
                };

                // An update count of zero or less, such as an id that does not match, is reported
                // as Error.
                int result = ADB.Update(sql, parametros);
                if (result <= 0)
                {
                    transaction = new Transaction
                    {
                        Message = "No fue posible actualizar las novedades del empleado en el sistema. Verifique e intente nuevamente",
                        State = TransactionState.Error
                    };
                    return transaction;
                }

                transaction = new Transaction
                {
                    Message = "Edición de novedad exitosa",
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            return transaction;
        }

        /// <summary>
        /// Obtiene el día siguiente que no sea festivo
        /// </summary>
        /// <param name="fechaInsert">Fecha de referencia</param>
        /// <returns>La fecha siguiente no festiva</returns>
        public static string ValidaFechaSiguiente(string fechaInsert)
        {
            // Convert.ToDateTime parses using the current culture, so the input must follow its
            // date order. One day is added before the first check, so the reference day itself is
            // never returned.
            DateTime fecha2 = Convert.ToDateTime(fechaInsert).AddDays(1); //Se queda en la nueva fecha 
            // The date is formatted as day/month/year for the comparison in ValidarFestivos, and
            // the same string becomes the input of the next recursion.
            fechaInsert = fecha2.ToString("dd/M/yyyy", CultureInfo.InvariantCulture);
            // ValidarFestivos returns true when the day is not a listed holiday. Otherwise the
            // method recurses one day further, costing one query per step. For example, with an
            // end on day 20 and day 21 listed, it returns day 22.
            if (ValidarFestivos(fechaInsert))
            {return fechaInsert; }
            else
            {
                return ValidaFechaSiguiente(fechaInsert);
            }
        }

        public static string ValidaFechaAnterior(string fechaInsert)
        {
            // This mirrors ValidaFechaSiguiente but steps backward: one day is subtracted before
            // checking, and each listed holiday costs another query and another recursion level.
            DateTime fecha2 = Convert.ToDateTime(fechaInsert).AddDays(-1); //Se queda en la nueva fecha 
            string fecha3ParaRetornar = fecha2.ToString("dd/M/yyyy", CultureInfo.InvariantCulture);
            if (ValidarFestivos(fecha3ParaRetornar))
            {return fecha3ParaRetornar; }
            else
            {
                return ValidaFechaAnterior(fecha3ParaRetornar);
            }
        }
        
        public static bool ValidarFestivos(string fechaInsert)
        {
            // The result is true when the date is absent from par_dias_festivos, meaning the day
            // is free. A count of one or more gives false.
            bool resultado = false;
            var conexion = new MySqlConnection();
            try
            {
                // The connection is closed in finally whether the query succeeds or fails.
                // Exceptions propagate to the caller, which for Crear and Editar ends in their
                // catch.
                conexion = AccesoBaseDatos.AbrirConexion();

                const string sql = "SELECT count(*) FROM par_dias_festivos  ";
                // The date string is parsed with the same day/month/year pattern that the two
                // stepping methods produce.
                const string sqlWhere = "where FechaFestivo = STR_TO_DATE(@Fecha,'%d/%m/%Y') ";

                using (MySqlCommand comando = conexion.CreateCommand())
                {
                    comando.CommandText = sql + " " + sqlWhere;
                    comando.Prepare();
                    comando.Parameters.AddWithValue("@Fecha", fechaInsert);

                    var count = Convert.ToInt32(comando.ExecuteScalar());
                    if (count == 0)
                    {
                        resultado = true;
                    }
                    else
                    {
                        resultado = false;
                    }
                }

                return resultado;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conexion);
            }
        }
        
        /// <summary>
        /// Decides whether a date falls on a configured working weekday, using the Dias JSON read
        /// through AutoMapperField from the active par_horario_laboral query.
        /// </summary>
        public static bool DiaHabil(string fechaInsert)
        {
            bool resultado = false;
            var fechaInserta = Convert.ToDateTime(fechaInsert);
            int diaSemana = (int)fechaInserta.DayOfWeek;
            // DayOfWeek numbers Sunday as 0. Remapping it to 7 gives Monday 1 through Sunday 7,
            // the numbering compared against Digito.
            if (diaSemana == 0)
            {
                diaSemana = 7;
            }

            var conexion = new MySqlConnection();
            string dias = null;
            try
            {
                conexion = AccesoBaseDatos.AbrirConexion();
                
                const string sql = "SELECT Dias as Dias FROM par_horario_laboral WHERE  Estado = 1 ";
                using (var comando = conexion.CreateCommand())
                {
                    comando.CommandText = sql;
                    using (var reader = comando.ExecuteReader())
                    {
                        dias = reader.AutoMapperField<string>("Dias");
                    }
                }

                // Each JSON entry must expose a Digito convertible to int, and the loop stops at
                // the first match. A Sunday input (7) is a working day only if some entry has
                // Digito 7; with no match the result stays false.
                var json = new List<dynamic>();
                json = Utils.DeserializeJsonToList<dynamic>(dias);
                foreach (var i in json)
                {
                    if (Convert.ToInt32(i.Digito) == diaSemana)
                    {
                        resultado = true;
                        break;
                    }
                }

                return resultado;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conexion);
            }
        }

        /// <summary>
        /// Listar las novedades asignadas al empleado
        /// </summary>
        /// <param name="empleadoId">Id del empleado</param>
        /// <param name="request">Atributos</param>
        /// <returns>Una transacción con el listado</returns>
        public Transaction Listar<T>(long empleadoId, RequestDT request)
        {
            var transaction = new Transaction();
            var conexion = new MySqlConnection();
            try
            {
                conexion = AccesoBaseDatos.AbrirConexion();

                long filtroTipoNovedadId = 0;
                string filtroFechaInicial = "";
                string filtroFechaFinal = "";

                // A COUNT with the same FROM and WHERE runs first. The page query runs only when
                // it is positive, so a count of zero returns an empty list with RecordsTotal 0.
                const string sqlSelect = "SELECT COUNT(*)";
                const string sqlFrom = "FROM ges_empleados_novedades gen " +
                    "INNER JOIN gen_tipos_novedades gtn ON gtn.Id = gen.GenNovedadId";
                var sqlWhere = "WHERE gen.GesEmpleadoId = @EmpleadoId ";

                // Filter values come from request.adicional. A missing key or an empty value
                // leaves a filter off, and for the type a value of "0" does too. The type value
                // must parse as a long, or Convert throws into the catch.
                if (request.adicional.ContainsKey("filtroTipoNovedadId") && !string.IsNullOrEmpty(request.adicional["filtroTipoNovedadId"]) && request.adicional["filtroTipoNovedadId"] != "0") filtroTipoNovedadId = Convert.ToInt64(request.adicional["filtroTipoNovedadId"]);
                if (request.adicional.ContainsKey("filtroFechaInicial") && !string.IsNullOrEmpty(request.adicional["filtroFechaInicial"])) filtroFechaInicial = Convert.ToString(request.adicional["filtroFechaInicial"]);
                if (request.adicional.ContainsKey("filtroFechaFinal") && !string.IsNullOrEmpty(request.adicional["filtroFechaFinal"])) filtroFechaFinal = Convert.ToString(request.adicional["filtroFechaFinal"]);

                // Each active filter appends one condition, and the date filters match exact
                // dates, not a range.
                if (filtroTipoNovedadId > 0)
                {
                    sqlWhere += " AND gen.GenNovedadId = @TipoUnidadId ";
                }

                if (!string.IsNullOrEmpty(filtroFechaInicial))
                {
                    sqlWhere += " AND gen.FechaInicial = STR_TO_DATE(@fechaInicial, '%d/%m/%Y')";
                }
                if (!string.IsNullOrEmpty(filtroFechaFinal))
                {
                    sqlWhere += " AND gen.FechaFinal = STR_TO_DATE(@fechaFinal, '%d/%m/%Y')";
                }
                var sql = sqlSelect + " " + sqlFrom + " " + sqlWhere;

                int count;
                using (MySqlCommand comando = conexion.CreateCommand())
                {
                    comando.CommandText = sql;
                    comando.Prepare();
                    // All four parameters are bound on both commands even when their condition was
                    // not appended, so the same binding code serves every filter combination.
                    comando.Parameters.AddWithValue("@EmpleadoId", empleadoId);
                    comando.Parameters.AddWithValue("@TipoUnidadId", filtroTipoNovedadId);
                    comando.Parameters.AddWithValue("@fechaInicial", filtroFechaInicial);
                    comando.Parameters.AddWithValue("@fechaFinal", filtroFechaFinal);
                    
                    count = Convert.ToInt32(comando.ExecuteScalar());
                }

                List<T> listado = new List<T>();
                if (count > 0)
                {
                    // Estado is mapped to text, and any value other than 1 or 0 yields NULL. Dates
                    // come back as day/month/year and times as 12-hour hh:mm AM/PM.
                    var sqlSelectList = "SELECT gen.Id AS Id, " +
                          "gtn.Nombre AS Novedad, " +
                          "gen.Observaciones AS Observaciones, " +
                          "gen.GesEmpleadoId as EmpleadoId, " +
                          "CASE gen.Estado WHEN 1 THEN 'Activado' WHEN 0 THEN 'Desactivado' END AS Estado, " +
                          "DATE_FORMAT(gen.FechaInicial, '%d/%m/%Y') AS FechaInicial, " +
                          "DATE_FORMAT(gen.FechaFinal, '%d/%m/%Y') AS FechaFinal, " +
                          "TIME_FORMAT(gen.HoraInicial, '%I:%i %p') AS HoraInicial, " +
                          "TIME_FORMAT(gen.HoraFinal, '%I:%i %p') AS HoraFinal ";

                    // Order and limit come from the request as SQL fragments placed after WHERE.
                    // They apply only to the page query, so RecordsTotal counts all matches, not
                    // just the page.
                    var sqlLimit = request.SqlLimit;
                    var sqlOrder = request.SqlOrder;

                    var sqlList = sqlSelectList + " " + sqlFrom + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;
                    using (var comando = conexion.CreateCommand())
                    {
                        comando.CommandText = sqlList;
                        comando.Prepare();
                        comando.Parameters.AddWithValue("@EmpleadoId", empleadoId);
                        comando.Parameters.AddWithValue("@TipoUnidadId", filtroTipoNovedadId);
                        comando.Parameters.AddWithValue("@fechaInicial", filtroFechaInicial);
                        comando.Parameters.AddWithValue("@fechaFinal", filtroFechaFinal);

                        using (var reader = comando.ExecuteReader())
                        {
                            listado = reader.AutoMapperList<T>();
                        }
                    }
                }

                // RecordsTotal carries the full count for paging, while Result holds only the
                // current page.
                transaction = new Transaction
                {
                    Result = listado,
                    RecordsTotal = count,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conexion);
            }
            return transaction;
        }

        /// <summary>
        ///     Permite consultar una novedad asignada al empleado por su id
        /// </summary>
        /// <param name="model">Parámetros</param>
        /// <returns>Una transacción con la novedad</returns>
        public Transaction Consultar<T>(dynamic model) 
        {
            var transaction = new Transaction();
            try
            {
                // Filtering by GesEmpleadoId as well as Id returns nothing when the novedad
                // belongs to another employee. Dates are formatted day/month/year, the same form
                // that Crear and Editar accept.
                var sql =
                    "SELECT Id, Observaciones                                           as Observaciones, " +
                    "       GenNovedadId                                            as NovedadId, " +
                    "       DATE_FORMAT(FechaInicial, '%d/%m/%Y')                   as FechaInicial, " +
                    "       DATE_FORMAT(FechaFinal, '%d/%m/%Y')                     as FechaFinal," +
                    "Estado " +
                    "FROM ges_empleados_novedades WHERE Id = @Id and GesEmpleadoId = @Empleado ";

                var parameters = new
                {
                    Id = model.Id,
                    Empleado = model.EmpleadoId
                };
                
                // Whatever ADB.Query returns is placed in Result unchanged. Unlike the other
                // methods, an exception here also sets State to Error.
                var obj = ADB.Query<T>(sql, parameters);

                transaction.State = TransactionState.Ok;
                transaction.Result = obj;
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
                transaction.State = TransactionState.Error;
            }
            return transaction;
        }

        /// <summary>
        /// Permite desactivar una novedad del empleado
        /// </summary>
        /// <param name="id">Id de la novedad</param>
        /// <returns>Una transacción</returns>
        public Transaction Eliminar(long id)
        {
            var transaction = new Transaction();
            var conexion = new MySqlConnection();
            try
            {
                conexion = AccesoBaseDatos.AbrirConexion();
                // Deactivation only sets Estado to 0, so the row stays in the table and
                // ExisteNovedad, which counts only Estado 1, no longer considers it.
                const string sql = "UPDATE ges_empleados_novedades SET Estado = 0 WHERE Id = @Id";

                using (var comando = conexion.CreateCommand())
                {
                    comando.CommandText = sql;
                    comando.Prepare();
                    comando.Parameters.AddWithValue("@Id", id);

                    // When no row matches the id, no exception occurs and the default Transaction
                    // is returned with no message.
                    if (comando.ExecuteNonQuery() > 0)
                    {
                        transaction.Message = "Transacción finalizada correctamente";
                        transaction.State = TransactionState.Ok;
                    }
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conexion);
            }

            return transaction;
        }

        /// <summary>
        /// Verifica si ya existe una novedad activa para el mismo empleado que se cruce con las fechas
        /// </summary>
        /// <returns>Un booleano</returns>
        public static bool ExisteNovedad(long empleadoId, string fechaInicial, string fechaFinal, string horaInicial, string horaFinal)
        {
            var conexion = new MySqlConnection();
            try
            {
                conexion = AccesoBaseDatos.AbrirConexion();

                // Counts the employee's active novedades, excluding those lying entirely after the
                // requested end or entirely before the requested start, which leaves only
                // overlaps. Stored dates and times are concatenated, formatted and reparsed so
                // both sides compare as datetimes. Example: an existing 08:00–10:00 and a request
                // for 09:00–11:00 on the same day overlap, because 08:00 is not after 11:00 and
                // 10:00 is not before 09:00, so the method returns true.
                const string sqlList = "SELECT COUNT(*) FROM ges_empleados_novedades WHERE Estado = 1 AND GesEmpleadoId = @EmpleadoId " +
                    "AND Id NOT IN ( SELECT Id FROM ges_empleados_novedades WHERE Estado = 1 AND GesEmpleadoId = @EmpleadoId AND ((" +
                    " STR_TO_DATE(DATE_FORMAT(CONCAT(FechaInicial, ' ', HoraInicial), '%d/%m/%Y %I:%i %p'), '%d/%m/%Y %I:%i %p') > STR_TO_DATE(CONCAT(@FechaFinal, ' ', @HoraFinal), '%d/%m/%Y %I:%i %p') " +
                    "AND  STR_TO_DATE(DATE_FORMAT(CONCAT(FechaFinal, ' ', HoraFinal), '%d/%m/%Y %I:%i %p'), '%d/%m/%Y %I:%i %p') > STR_TO_DATE(CONCAT(@FechaFinal, ' ', @HoraFinal), '%d/%m/%Y %I:%i %p') ) " +
                    "OR (" +
                    " STR_TO_DATE(DATE_FORMAT(CONCAT(FechaInicial, ' ', HoraInicial), '%d/%m/%Y %I:%i %p'), '%d/%m/%Y %I:%i %p') < STR_TO_DATE(CONCAT(@FechaInicial, ' ', @HoraInicial), '%d/%m/%Y %I:%i %p') " +
                    "AND  STR_TO_DATE(DATE_FORMAT(CONCAT(FechaFinal, ' ', HoraFinal), '%d/%m/%Y %I:%i %p'), '%d/%m/%Y %I:%i %p') < STR_TO_DATE(CONCAT(@FechaInicial, ' ', @HoraInicial), '%d/%m/%Y %I:%i %p') )) )";

                using (var comando = conexion.CreateCommand())
                {
                    comando.CommandText = sqlList;
                    comando.Prepare();
                    // The inputs must be day/month/year dates and hh:mm AM/PM times. The
                    // comparisons are strict, so an existing period ending exactly at the
                    // requested start still counts as overlapping.
                    comando.Parameters.AddWithValue("@EmpleadoId", empleadoId);
                    comando.Parameters.AddWithValue("@FechaInicial", fechaInicial);
                    comando.Parameters.AddWithValue("@FechaFinal", fechaFinal);
                    comando.Parameters.AddWithValue("@HoraInicial", horaInicial);
                    comando.Parameters.AddWithValue("@HoraFinal", horaFinal);

                    return Convert.ToInt32(comando.ExecuteScalar()) > 0;
                }
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conexion);
            }
        }
    }
}
