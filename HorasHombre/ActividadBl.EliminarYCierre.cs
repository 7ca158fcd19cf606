/*
 * Manages activity records: soft-deleting an activity, closing a user's day, and the date, overlap
 * and cost checks around them. Dates move between methods as dd/mm/yyyy text, which the SQL reads
 * with STR_TO_DATE '%d/%m/%Y' and the C# reads with ParseExact "dd/MM/yyyy". Eliminar reads an
 * activity's date and asks ValidarCierreRegistro, ValidarFechaHabil and ValidarCierreFestivos
 * whether it may still change. It then inactivates the row and subtracts its hours and cost from
 * the linked work order and budget on one transaction. CerrarRegistro writes the closing row that
 * ValidarCierreRegistro later finds. The cost methods pass one connection down their call chain,
 * so only a call that received none opens and closes one.
 */
using System;
using MySql.Data.MySqlClient;
using PPE.Utils;
using DAL;
using BL.Gestion;
using BL.General;
using BL.Parametrizacion;
using static BL.General.GeneralBl;
using static DAL.AccesoBaseDatos;
using static PPE.Utils.Utils;
using System.Globalization;

namespace BL.HorasHombre
{
    public partial class ActividadBl
    {
        /// <summary>
        /// Metodo que inactiva un registro en la base de datos
        /// </summary>
        /// <param name="id">id del registro a eliminar</param>
        /// <param name="usuarioId">Id del usuario</param>
        /// <returns></returns>
        public Transaction Eliminar(long id, long usuarioId)
        {
            // Soft-deletes an activity and takes its hours and cost back out of the linked work
            // order and budget. A refusal or error comes back as a Transaction with only Message
            // set. Only the path that reaches the commit returns State Ok, because any later
            // exception replaces the object in the outer catch.
            Transaction transaction = new Transaction();
            MySqlConnection dbConnectionSave = new MySqlConnection();
            try
            {
                dbConnectionSave = DAL.AccesoBaseDatos.AbrirConexion();
                MySqlTransaction dbTransaction = dbConnectionSave.BeginTransaction();
                try
                {
                    string fecha = string.Empty;
                    using (MySqlCommand dbCommand = dbConnectionSave.CreateCommand())
                    {
                        // DATE_FORMAT with '%d/%m/%Y' yields two-digit day, two-digit month and
                        // four-digit year, the exact layout the validators below parse.
                        string sqlSearch = $@"SELECT DATE_FORMAT(Fecha,'%d/%m/%Y') AS Fecha FROM hoh_actividad WHERE Id = @Id";

                        dbCommand.CommandText = sqlSearch;
                        dbCommand.Prepare();
                        dbCommand.Parameters.AddWithValue("@Id", id);

                        using (MySqlDataReader dataReader = dbCommand.ExecuteReader())
                        {
                            fecha = AutoMapperField<string>(dataReader, "fecha");
                        }
                        
                    }

                    // A day the user has already closed blocks the delete before anything is
                    // written.
                    if (ValidarCierreRegistro(usuarioId, fecha))
                    {
                        transaction.Message = "Error, esta fecha ya se encuentra cerrada.";
                        return transaction;
                    }

                    // The delete is refused only when the date falls outside both windows: the
                    // calendar-day window of ValidarFechaHabil and the weekdays-minus-holidays
                    // window of ValidarCierreFestivos. Passing either one lets it through. For
                    // example, with a limit of 3, a date 5 calendar days back fails the first
                    // check but still passes if the weekdays in between, less registered holidays,
                    // number 3 or fewer.
                    if (!ValidarFechaHabil(fecha) && !ValidarCierreFestivos(fecha))
                    {
                        transaction.Message = "Error, esta fecha ya se encuentra cerrada.";
                        return transaction;
                    }

                    using (MySqlCommand dbCommand = dbConnectionSave.CreateCommand())
                    {
                        dbCommand.Transaction = dbTransaction;

                        // The Estado = 1 condition makes the update touch zero rows when the Id is
                        // missing or already inactive. The check below turns that into an
                        // exception and therefore a rollback.
                        string sqlUpdate = $@"UPDATE hoh_actividad SET Estado = 0 WHERE Id = @Id AND Estado = 1 ";

                        dbCommand.CommandText = sqlUpdate;
                        dbCommand.Prepare();
                        dbCommand.Parameters.AddWithValue("@Id", id);

                        if (dbCommand.ExecuteNonQuery() == 0)
                            throw new Exception("Error, el registro no existe o ya se encuentra eliminado.");
                    }
                    transaction = new Transaction
                    {
                        State = TransactionState.Ok,
                        Message = "Transacción finalizada correctamente",
                    };

                    // These figures are read from the same activity row just inactivated; the
                    // update changed only Estado, so they are the hours and cost stored on it.
                    double totalHoras;
                    double costoTotal;
                    long ordenTrabajoId;
                    long presupuestoId;
                    using (MySqlCommand dbCommand = dbConnectionSave.CreateCommand())
                    {//consultar totalHoras, costoHoras, ordenTrabajoId y presupuestoId
                        string sqlSearch = $@"SELECT TotalHoras AS TotalHoras, CostoHoras AS CostoHoras, TraOtId AS OrdenTrabajoId, ProPresupuestoId AS PresupuestoId FROM hoh_actividad WHERE Id = @Id";

                        dbCommand.CommandText = sqlSearch;
                        dbCommand.Prepare();
                        dbCommand.Parameters.AddWithValue("@Id", id);


                        // The query is run once per field, each time with a fresh reader that maps
                        // a single column.
                        using (MySqlDataReader dataReader = dbCommand.ExecuteReader())
                            totalHoras = AutoMapperField<double>(dataReader, "TotalHoras");

                        using (MySqlDataReader dataReader = dbCommand.ExecuteReader())
                            costoTotal = AutoMapperField<double>(dataReader, "CostoHoras");

                        using (MySqlDataReader dataReader = dbCommand.ExecuteReader())
                            ordenTrabajoId = AutoMapperField<long>(dataReader, "OrdenTrabajoId");

                        using (MySqlDataReader dataReader = dbCommand.ExecuteReader())
                            presupuestoId = AutoMapperField<long>(dataReader, "PresupuestoId");
                    }

                    // A work order id of 0 or less means no order is linked. In that case the
                    // budget is also left untouched, because its update is nested inside this
                    // branch.
                    if (ordenTrabajoId > 0)
                    {
                        using (MySqlCommand dbCommand = dbConnectionSave.CreateCommand())
                        {//actualizar orden de trabajo
                            dbCommand.Transaction = dbTransaction;

                            // The stored totals are reduced by this activity's hours and cost,
                            // once: an activity already deleted is refused above.
                            string sqlUpdate = $@" UPDATE tra_ordenes_trabajo SET TotalHoras = TotalHoras - @TotalHoras, CostoHoras = CostoHoras - @CostoHoras WHERE Id = @OrdenTrabajoId";

                            dbCommand.CommandText = sqlUpdate;
                            dbCommand.Prepare();
                            dbCommand.Parameters.AddWithValue("@OrdenTrabajoId", ordenTrabajoId);
                            dbCommand.Parameters.AddWithValue("@TotalHoras", totalHoras);
                            dbCommand.Parameters.AddWithValue("@CostoHoras", costoTotal);

                            dbCommand.ExecuteNonQuery();
                        }

                        if (presupuestoId > 0)
                        {
                            using (MySqlCommand dbCommand = dbConnectionSave.CreateCommand())
                            {//actualizar presupuesto
                                dbCommand.Transaction = dbTransaction;

                                // The budget loses the same hours and cost as the work order, on
                                // the same transaction, so both totals change together or not at
                                // all.
                                string sqlUpdate = $@" UPDATE pro_presupuestos SET TotalHoras = TotalHoras - @TotalHoras, CostoHoras = CostoHoras - @CostoHoras WHERE Id = @PresupuestoId";

                                dbCommand.CommandText = sqlUpdate;
                                dbCommand.Prepare();
                                dbCommand.Parameters.AddWithValue("@PresupuestoId", presupuestoId);
                                dbCommand.Parameters.AddWithValue("@TotalHoras", totalHoras);
                                dbCommand.Parameters.AddWithValue("@CostoHoras", costoTotal);

                                dbCommand.ExecuteNonQuery();
                            }
                        }
                    }

                    // The commit runs only after every update has succeeded; an exception anywhere
                    // before it goes to the rollback below.
                    dbTransaction.Commit();
                    transaction = new Transaction
                    {
                        State = TransactionState.Ok,
                        Message = "Transacción finalizada correctamente"
                    };
                }
                catch (Exception ex)
                {
                    // The rollback undoes the soft delete and any subtraction already made.
                    // Rethrowing hands the exception to the outer catch, which returns its
                    // message.
                    dbTransaction.Rollback();
                    throw;
                }
            }
            catch (Exception e)
            {
                transaction = new Transaction { Message = e.Message };
            }
            finally
            {
                // Because this sits in finally, it runs after early returns, errors and success
                // alike.
                DAL.AccesoBaseDatos.CerrarConexion(dbConnectionSave);
            }
            return transaction;
        }


        public Transaction CerrarRegistro(string fecha, long usuarioId)
        {
            // Records that a user has closed a given day by inserting a row into
            // hoh_cierre_registro_diario; fecha is expected as dd/mm/yyyy text. Once that row
            // exists, ValidarCierreRegistro reports the day as closed, which makes Eliminar refuse
            // activities on that date.
            Transaction transaction = new Transaction();
            MySqlConnection dbConnectionSave = new MySqlConnection();
            try
            {
                // The duplicate check opens and closes its own connection. A second close of the
                // same day is therefore refused before any write happens.
                if (ValidarCierreRegistro(usuarioId, fecha))
                {
                    transaction.Message = $"Error, La fecha ya fue Cerrada!";
                    return transaction;
                }

                // The connection for the insert is opened only after the closed-day check passes.
                dbConnectionSave = DAL.AccesoBaseDatos.AbrirConexion();
                MySqlTransaction dbTransaction = dbConnectionSave.BeginTransaction();
                try
                {
                    using (MySqlCommand dbCommand = dbConnectionSave.CreateCommand())
                    {
                        dbCommand.Transaction = dbTransaction;

                        // STR_TO_DATE with '%d/%m/%Y' turns the text into a DATE using the same
                        // format ValidarCierreRegistro uses to look the row up.
                        string sqlCreate = $@"INSERT INTO hoh_cierre_registro_diario(GesUsuarioId,FechaCierre) VALUES (@GesUsuarioId,STR_TO_DATE(@Fecha, '%d/%m/%Y'))";

                        dbCommand.CommandText = sqlCreate;
                        dbCommand.Prepare();

                        dbCommand.Parameters.AddWithValue($"@GesUsuarioId", usuarioId);
                        dbCommand.Parameters.AddWithValue("@Fecha", fecha);

                        dbCommand.ExecuteNonQuery();

                        // The commit happens inside the using block, right after the insert
                        // returns without error.
                        dbTransaction.Commit();
                        transaction = new Transaction { Message = "Transacción finalizada correctamente", State = TransactionState.Ok};
                    }
                    
                }
                catch (Exception ex)
                {
                    dbTransaction.Rollback();
                    throw;
                }
            }
            catch (Exception e)
            {
                // Unlike Eliminar, this returns the full exception text from ToString, not just
                // Message.
                transaction.Message = e.ToString();
            }
            finally
            {
                DAL.AccesoBaseDatos.CerrarConexion(dbConnectionSave);
            }
            return transaction;
        }


        public Transaction ValidarRegistroPorUsuario<T>(long usuarioId)
        {
            // Counts the active closing rows (Estado = 1) the user has for the previous day and
            // maps that one-row result onto T with AutoMapper; the count is aliased Cantidad for
            // that mapping. The mapped object is placed in Result with State Ok. An error leaves
            // only Message set.
            Transaction transaction = new Transaction();
            MySqlConnection dbConnectionSave = new MySqlConnection();
            try
            {
                dbConnectionSave = DAL.AccesoBaseDatos.AbrirConexion();
                // DATE_SUB(CURDATE(), INTERVAL 1 day) is yesterday by the database server's clock,
                // not the application's.
                string query = $@"SELECT COUNT(*) AS Cantidad FROM hoh_cierre_registro_diario hh WHERE hh.Estado = 1 AND hh.GesUsuarioId = @UsuarioId AND hh.FechaCierre = DATE_SUB(CURDATE(), INTERVAL 1 day)";
                T validacionDto;
                using (MySqlCommand dbCommand = dbConnectionSave.CreateCommand())
                {
                    dbCommand.CommandText = query;
                    dbCommand.Prepare();

                    dbCommand.Parameters.AddWithValue("@UsuarioId", usuarioId);

                    using (MySqlDataReader dataReader = dbCommand.ExecuteReader())
                        validacionDto = AutoMapper<T>(dataReader);
                }
                transaction = new Transaction { Result = validacionDto, State = TransactionState.Ok };
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            finally
            {
                DAL.AccesoBaseDatos.CerrarConexion(dbConnectionSave);
            }
            return transaction;
        }

        /// <summary>
        /// Metodo que valida que el registro este cerrado
        /// </summary>
        /// <param name="usuarioId">Id del usuario</param>
        /// <param name="fecha">fecha del registro</param>
        /// <returns>Bool</returns>
        public static bool ValidarCierreRegistro(long usuarioId, string fecha)
        {
            // Returns true when at least one closing row exists for this user on the given
            // dd/mm/yyyy date, whatever its Estado. There is no catch, so database errors reach
            // the caller after finally closes the connection.
            MySqlConnection db = new MySqlConnection();
            try
            {
                db = DAL.AccesoBaseDatos.AbrirConexion();
                string query = $@"SELECT COUNT(*) FROM hoh_cierre_registro_diario WHERE GesUsuarioId = @UsuarioId AND FechaCierre = STR_TO_DATE(@Fecha,'%d/%m/%Y')";
                int dbValue;
                using (MySqlCommand dbCommand = db.CreateCommand())
                {
                    dbCommand.CommandText = query;
                    dbCommand.Prepare();
                    dbCommand.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    dbCommand.Parameters.AddWithValue("@Fecha", fecha);

                    dbValue = Convert.ToInt32(dbCommand.ExecuteScalar());
                }
                return dbValue > 0;
            }
            finally
            {
                DAL.AccesoBaseDatos.CerrarConexion(db);
            }
        }

        /// <summary>
        /// Metodo para validar si las horas ya fueron registradas en una fecha determinada
        /// </summary>
        /// <param name="usuarioId">Id del usuario</param>
        /// <param name="fecha">Fecha que se desea realizar el registro</param>
        /// <param name="horaInicio">Hora desde la cual se desea agregar</param>
        /// <param name="horaFin">Hora hasta la cual se desean agregar</param>
        /// <param name="excluirId"></param>
        /// <returns></returns>
        public static bool ValidarHoraRegistrada(long usuarioId, string fecha, string horaInicio, string horaFin, long? excluirId = null)
        {
            // Returns true when the requested time range overlaps an active activity of the same
            // user on the same date. The subquery collects the activities lying wholly after the
            // range or wholly before it, and every other active activity that day counts as an
            // overlap. Times are read with '%I:%i %p', so they must be 12-hour text such as "09:30
            // AM".
            MySqlConnection db = new MySqlConnection();
            try
            {
                db = DAL.AccesoBaseDatos.AbrirConexion();
                // Example with an existing 9:00–10:00 activity and a request for 10:00 AM–11:00
                // AM: HoraInicial 9:00 < 10:00 and HoraFinal 10:00 <= 10:00, and both are below
                // 11:00. The row falls in the "wholly before" branch, is excluded, and the count
                // is 0. A request for 9:30 AM–10:30 AM matches neither branch, so the count is 1
                // and the result is true.
                string query = $@"SELECT COUNT(*) FROM hoh_actividad WHERE Estado = 1 AND GesUsuarioId = @UsuarioId AND Fecha = STR_TO_DATE(@Fecha,'%d/%m/%Y') AND Id NOT IN (
                                  SELECT DISTINCT(Id) AS Id FROM hoh_actividad WHERE Estado = 1 AND GesUsuarioId = @UsuarioId AND Fecha = STR_TO_DATE(@Fecha,'%d/%m/%Y') AND (
                                        (
                                            (HoraInicial > STR_TO_DATE(@HoraInicio, '%I:%i %p') AND HoraFinal > STR_TO_DATE(@HoraInicio, '%I:%i %p')) AND
                                            (HoraInicial >= STR_TO_DATE(@HoraFin, '%I:%i %p') AND HoraFinal > STR_TO_DATE(@HoraFin, '%I:%i %p'))
                                        ) OR
                                        (
                                            (HoraInicial < STR_TO_DATE(@HoraInicio, '%I:%i %p') AND HoraFinal <=  STR_TO_DATE(@HoraInicio, '%I:%i %p')) AND
                                            (HoraInicial < STR_TO_DATE(@HoraFin, '%I:%i %p') AND HoraFinal < STR_TO_DATE(@HoraFin, '%I:%i %p'))
                                        )
                                   )
                                ) ";
                // The clause is appended after the subquery's closing parenthesis, so it filters
                // the outer count and the activity with that Id is never counted against itself.
                if (excluirId.HasValue)
                    query += "AND Id <> @Id";

                int dbValue;
                using (MySqlCommand dbCommand = db.CreateCommand())
                {
                    dbCommand.CommandText = query;
                    dbCommand.Prepare();
                    dbCommand.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    dbCommand.Parameters.AddWithValue("@Fecha", fecha);
                    dbCommand.Parameters.AddWithValue("@HoraInicio", horaInicio);
                    dbCommand.Parameters.AddWithValue("@HoraFin", horaFin);
                    // The parameter is bound only when its placeholder was added to the SQL above.
                    if (excluirId.HasValue)
                        dbCommand.Parameters.AddWithValue("@Id", excluirId);

                    dbValue = Convert.ToInt32(dbCommand.ExecuteScalar());
                }
                return dbValue > 0;
            }
            finally
            {
                DAL.AccesoBaseDatos.CerrarConexion(db);
            }
        }

        /// <summary>
        /// Metodo para validar la fecha habil en la que se desea agregar la actividad
        /// </summary>
        /// <param name="fecha">Fecha que se desea validar</param>
        /// <returns></returns>
        public static bool ValidarFechaHabil(string fecha)
        {
            try
            {
                // Compares plain calendar days, weekends included. Both dates are parsed strictly
                // as dd/MM/yyyy, so text in any other layout throws a FormatException to the
                // caller.
                string currentDateString = BL.General.GeneralBl.DevolverFechaActual();
                DateTime currentDate = DateTime.ParseExact(currentDateString, "dd/MM/yyyy", CultureInfo.InvariantCulture);
                // Example: if the current date is 5 days after fecha and DiaHabilHorasHombre is 3,
                // the difference is 5 and the result is false. A future fecha gives a negative
                // difference, which always passes.
                DateTime targetDate = DateTime.ParseExact(fecha, "dd/MM/yyyy", CultureInfo.InvariantCulture);

                // Calculamos la diferencia en días
                int difference = (int)(currentDate - targetDate).TotalDays;

                // Consultamos la cantidad de días de la base de datos
                int maxDifference = ConsultarCantidadDiasHabiles();

                // Comparamos y devolvemos el resultado booleano
                return difference <= maxDifference;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Metodo para consultar la cantidad de dias habiles
        /// </summary>
        /// <returns></returns>
        public static int ConsultarCantidadDiasHabiles()
        {
            // Reads the allowed number of days, DiaHabilHorasHombre, from the active software
            // configuration row. ValidarFechaHabil and ValidarCierreFestivos both compare against
            // it, and each call opens its own connection.
            int dato;
            MySqlConnection dbConnectionSave = new MySqlConnection();
            try
            {
                dbConnectionSave = DAL.AccesoBaseDatos.AbrirConexion();
                string sqlSearch = $@"SELECT DiaHabilHorasHombre FROM par_config_software WHERE Estado = 1 ";

                using (MySqlCommand dbCommand = dbConnectionSave.CreateCommand())
                {
                    dbCommand.CommandText = sqlSearch;
                    using (MySqlDataReader dataReader = dbCommand.ExecuteReader())
                        dato = AutoMapperField<int>(dataReader, "DiaHabilHorasHombre");
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                DAL.AccesoBaseDatos.CerrarConexion(dbConnectionSave);
            }

            return dato;
        }

        /// <summary>
        /// Metodo para validar los dias festivos  registrados
        /// </summary>
        /// <param name="fecha">fecha del registro </param>
        /// <returns></returns>
        public static bool ValidarCierreFestivos(string fecha)
        {
            // Measures how far back fecha is in working days. It counts the weekdays from fecha up
            // to, but not including, the current date, then subtracts the holidays registered
            // between fecha and CURDATE(). It returns true when that count is within the
            // configured limit.
            MySqlConnection db = new MySqlConnection();
            try
            {
                db = DAL.AccesoBaseDatos.AbrirConexion();
                // BETWEEN includes both ends, so a holiday on fecha itself or on today is counted.
                // A fecha after today makes the range empty and the count 0.
                string query = $@"SELECT COUNT(*) FROM par_dias_festivos WHERE FechaFestivo BETWEEN STR_TO_DATE(@Fecha,'%d/%m/%Y') AND CURDATE()";
                int dbValue;
                using (MySqlCommand dbCommand = db.CreateCommand())
                {
                    dbCommand.CommandText = query;
                    dbCommand.Prepare();
                    dbCommand.Parameters.AddWithValue("@Fecha", fecha);

                    dbValue = Convert.ToInt32(dbCommand.ExecuteScalar());
                }

                string currentDateString = BL.General.GeneralBl.DevolverFechaActual();
                DateTime currentDate = DateTime.ParseExact(currentDateString, "dd/MM/yyyy", CultureInfo.InvariantCulture);
                DateTime targetDate = DateTime.ParseExact(fecha, "dd/MM/yyyy", CultureInfo.InvariantCulture);

                // Calculamos la diferencia en días excluido fines de semana
                int difference = 0;
                // Example: fecha is a Thursday and today is the following Monday. Thursday and
                // Friday count, while Saturday and Sunday are skipped, so difference is 2. With
                // one registered holiday in the range the result is 1, which passes a limit of 1.
                // A fecha of today or later runs the loop zero times.
                for (var date = targetDate; date.Date < currentDate; date = date.AddDays(1))
                {
                    if (date.DayOfWeek != DayOfWeek.Saturday /*fines de semana*/ && date.DayOfWeek != DayOfWeek.Sunday)
                        difference++;
                }

                // This can drop below zero when holidays outnumber the counted weekdays, and a
                // negative value always passes the comparison.
                int diferenciaDiaFestivo = difference - dbValue;

                // Consultamos la cantidad de días de la base de datos
                int maxDifference = ConsultarCantidadDiasHabiles();

                return diferenciaDiaFestivo <= maxDifference;
            }
            catch
            {
                throw;
            }
            finally
            {
                DAL.AccesoBaseDatos.CerrarConexion(db);
            }
        }

        /// <summary>
        /// Metodo para validar las fechas de las novedades
        /// </summary>
        /// <param name="usuarioId">Id del usuario</param>
        /// <param name="fecha">fecha del registro</param>
        /// <returns></returns>
        public static bool ValidarFechaNovedad(long usuarioId, string fecha)
        {
            // Returns true when any ges_empleados_novedades row reachable from this user has
            // FechaAnteriorHabil or FechaFinalHabil equal to fecha. The row is found through its
            // employee, that employee's person and the person's user.
            MySqlConnection db = new MySqlConnection();
            try
            {
                db = DAL.AccesoBaseDatos.AbrirConexion();
                // The joins are LEFT JOINs, but the WHERE on usu.Id drops rows with no matching
                // user, so only novedades linked to this user are counted.
                string query = $@"SELECT COUNT(*) FROM ges_empleados_novedades nov LEFT JOIN ges_empleados emp ON nov.GesEmpleadoId = emp.Id LEFT JOIN
                                 ges_personas per ON emp.GesPersonaId = per.Id LEFT JOIN ges_usuarios usu ON per.Id = usu.GesPersonaId 
                                    WHERE usu.Id = @UsuarioId AND (
                                     nov.FechaAnteriorHabil = STR_TO_DATE(@Fecha,'%d/%m/%Y') OR 
                                     nov.FechaFinalHabil = STR_TO_DATE(@Fecha,'%d/%m/%Y')
                                  )";
                int dbValue;
                using (MySqlCommand dbCommand = db.CreateCommand())
                {
                    dbCommand.CommandText = query;
                    dbCommand.Prepare();
                    dbCommand.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    dbCommand.Parameters.AddWithValue("@Fecha", fecha);

                    dbValue = Convert.ToInt32(dbCommand.ExecuteScalar());
                }
                return dbValue > 0;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                DAL.AccesoBaseDatos.CerrarConexion(db);
            }
        }

        /// <summary>
        /// Metodo para validar la fecha futura
        /// </summary>
        /// <param name="fecha">Fecha del registro</param>
        /// <returns></returns>
        public static bool ValidarFechaFutura(string fecha)
        {
            // TIMESTAMPDIFF(DAY, CURDATE(), fecha) is positive only when fecha is after the
            // server's current date. Tomorrow gives 1 and true, today gives 0 and false, and
            // yesterday gives -1 and false. DUAL is MySQL's placeholder table for a SELECT with no
            // source table.
            MySqlConnection db = new MySqlConnection();
            try
            {
                db = DAL.AccesoBaseDatos.AbrirConexion();
                string query = $@"SELECT TIMESTAMPDIFF(DAY, CURDATE(), STR_TO_DATE(@Fecha,'%d/%m/%Y')) AS Total FROM DUAL";
                int total;
                using (MySqlCommand dbCommand = db.CreateCommand())
                {
                    dbCommand.CommandText = query;
                    dbCommand.Prepare();
                    dbCommand.Parameters.AddWithValue("@Fecha", fecha);
                    using (MySqlDataReader dataReader = dbCommand.ExecuteReader())
                        total = AutoMapperField<int>(dataReader, "Total");
                }
                return total > 0;
            }
            finally
            {
                DAL.AccesoBaseDatos.CerrarConexion(db);
            }
        }

        public static double CalcularTotalHorasPorActividad(long id, MySqlConnection db = null)
        {
            // Returns the duration of a single activity in hours, rounded by the database to one
            // decimal place.
            bool conexionPropia = db == null;
            try
            {
                // When no connection is passed in, this opens one and closes it on exit.
                if (conexionPropia)
                    db = DAL.AccesoBaseDatos.AbrirConexion();

                double totalHoras;

                using (MySqlCommand dbCommand = db.CreateCommand())
                {
                    // The gap between HoraInicial and HoraFinal is converted to seconds and
                    // divided by 3600. For example, 08:00 to 10:30 gives 9000 seconds, which is
                    // 2.5 hours. The cast to DECIMAL(4,1) rounds to one decimal, so 2 h 15 min
                    // becomes 2.3, and holds at most 999.9. SUM over one Id simply returns that
                    // row's value.
                    string sqlSearch = $@"SELECT CAST(SUM(TIME_TO_SEC(TIMEDIFF(HoraFinal, HoraInicial)) / 3600) AS DECIMAL(4, 1)) AS TotalHoras FROM hoh_actividad WHERE Id = @Id";

                    dbCommand.CommandText = sqlSearch;
                    dbCommand.Prepare();
                    dbCommand.Parameters.AddWithValue("@Id", id);


                    using (MySqlDataReader dataReader = dbCommand.ExecuteReader())
                        totalHoras = AutoMapperField<double>(dataReader, "TotalHoras");
                }
                return totalHoras;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (conexionPropia && db != null) DAL.AccesoBaseDatos.CerrarConexion(db);
            }
        }

        public static double CalcularCostoHorasPorActividad(long id, MySqlConnection db = null)
        {
            // conexionPropia records whether the caller supplied a connection. Only a connection
            // opened here is closed in finally, so a caller can pass its own and keep using it
            // afterwards.
            bool conexionPropia = db == null;
            try
            {
                if (conexionPropia)
                    db = DAL.AccesoBaseDatos.AbrirConexion();

                double costo;

                // Costo hora del empleado:
                //  Salario
                //  Beneficios no prestacionales
                //  Bono de alimentacion
                //  Otros
                double totalHorasMes = CalcularTotalHorasLaboralesAlMes(db);

                // The activity's creator, GesUsuarioId, decides whose pay sets the price of the
                // hours.
                long usuarioId;
                //  Buscamos el usuario del creador de la actividad
                using (MySqlCommand dbCommand = db.CreateCommand())
                {
                    string sqlSearch = $@"SELECT GesUsuarioId AS UsuarioId FROM hoh_actividad WHERE Id = @Id";

                    dbCommand.CommandText = sqlSearch;
                    dbCommand.Prepare();
                    dbCommand.Parameters.AddWithValue("@Id", id);

                    using (MySqlDataReader dataReader = dbCommand.ExecuteReader())
                        usuarioId = AutoMapperField<long>(dataReader, "UsuarioId");
                }

                // calculamos el costo de la hora del empleado
                double costoHoraEmpleado = CalcularCostoPorHoraLaboralDeUsuario(usuarioId, db);

                //  Calculamos el total de horas de la actividad
                double totalHoras = CalcularTotalHorasPorActividad(id, db);

                //  Calculamos el costo
                costo = totalHoras * costoHoraEmpleado;

                // Example: 2.5 hours at 10,000 per hour gives a cost of 25,000. Each nested call
                // receives db, so the whole computation runs on one connection.
                return costo;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (conexionPropia && db != null) DAL.AccesoBaseDatos.CerrarConexion(db);
            }
        }

        public static double CalcularCostoPorHoraLaboralDeUsuario(long usuarioId, MySqlConnection db = null)
        {
            // The hourly rate is the user's monthly pay (salary, non-wage benefits, food bonus and
            // other) divided by the monthly working hours. When the month has no hours, the rate
            // stays at its starting value of 0 instead of dividing by zero.
            double costoHoraEmpleado = 0;
            bool conexionPropia = db == null;
            try
            {
                if (conexionPropia)
                    db = DAL.AccesoBaseDatos.AbrirConexion();

                //  Costo hora del empleado: 
                //  Salario
                //  Beneficios no prestacionales
                //  Bono de alimentacion
                //  Otros
                double totalHorasMes = CalcularTotalHorasLaboralesAlMes(db);

                double salarioEmpleado;
                using (MySqlCommand dbCommand = db.CreateCommand())
                {
                    // SUM adds the four components across every active employee row of the user's
                    // person. Without GROUP BY the aggregate already yields a single row, so LIMIT
                    // 1 has only that row to return.
                    string sqlSearch = $@"SELECT 
                                            SUM(emp.SalarioBase + emp.BeneficiosNoPrestacionales + emp.BonoAlimentacion + emp.Otros) AS SalarioEmpleado
                                        FROM ges_usuarios usu 
                                        LEFT JOIN ges_empleados emp ON usu.GesPersonaId = emp.GesPersonaId AND emp.Estado = 1
                                        WHERE usu.Id = @UsuarioId
                                        LIMIT 1";

                    dbCommand.CommandText = sqlSearch;
                    dbCommand.Prepare();
                    dbCommand.Parameters.AddWithValue("@UsuarioId", usuarioId);

                    using (MySqlDataReader dataReader = dbCommand.ExecuteReader())
                        salarioEmpleado = AutoMapperField<double>(dataReader, "SalarioEmpleado");
                }

                // Dividimos el salario del empleado entre las horas laborales del mes
                if (totalHorasMes > 0)
                    costoHoraEmpleado = salarioEmpleado / totalHorasMes;

                // Example: a monthly pay of 2,400,000 over 240 monthly hours gives 10,000 per
                // hour.
                return costoHoraEmpleado;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (conexionPropia && db != null) DAL.AccesoBaseDatos.CerrarConexion(db);
            }
        }


        /// <summary>
        ///  Calcula la cantidad de horas laborales en el mes basado del horario laboral
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public static double CalcularTotalHorasLaboralesAlMes(MySqlConnection db = null)
        {
            // Monthly hours are the daily hours from an active par_horario_laboral row multiplied
            // by TotalDiasAlMes. For example, 8 daily hours and a TotalDiasAlMes of 30 give 240
            // hours, the divisor CalcularCostoPorHoraLaboralDeUsuario uses.
            bool conexionPropia = db == null;
            try
            {
                if (conexionPropia)
                    db = DAL.AccesoBaseDatos.AbrirConexion();

                double horasDia;
                // Buscamos horas laborales por dia

                using (MySqlCommand dbCommand = db.CreateCommand())
                {
                    // LIMIT 1 without ORDER BY takes whichever active row MySQL returns first when
                    // more than one is active.
                    string sqlSearch = $@"SELECT TotalHorasPorDia FROM par_horario_laboral WHERE Estado = 1 LIMIT 1";

                    dbCommand.CommandText = sqlSearch;
                    using (MySqlDataReader dataReader = dbCommand.ExecuteReader())
                        horasDia = AutoMapperField<double>(dataReader, "TotalHorasPorDia");
                }

                double horasMes;
                 horasMes = TotalDiasAlMes * horasDia;

                return horasMes;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (conexionPropia && db != null) DAL.AccesoBaseDatos.CerrarConexion(db);
            }
        }
    }
}
