/*
 * Reads and replaces the active work-schedule configuration stored in par_horario_laboral.
 * Consultar maps the row flagged Estado = 1 into a caller-chosen type. Editar runs in one database
 * transaction: it sets Estado = 0 on every row, then inserts the new schedule, stamping both
 * statements with the session's user id, IP address and user agent. The instance methods report
 * failures through the returned Transaction's Message, while the two static helpers read single
 * columns of the active row and let exceptions reach the caller.
 */
using MySql.Data.MySqlClient;
using PPE.Utils;
using System;
using System.Dynamic;
using System.Linq;
using static DAL.AccesoBaseDatos;

namespace BL.Parametrizacion
{
    public class HorarioLaboralBl
    {
        // Variables.
        private dynamic _sesion;

        public HorarioLaboralBl(dynamic sesion = null)
        {
            _sesion = sesion;
        }

        public Transaction Consultar<T>()
        {
            Transaction response = new Transaction();
            MySqlConnection conexion = new MySqlConnection();
            try
            {
                conexion = AbrirConexion();
                // The aliases give the result the names TotalDias, TotalHoras and
                // BloqueoHorasHombre, the same names Editar reads from its model, and LIMIT 1
                // keeps the read to a single row.
                string query = @"SELECT Dias, TotalDiasPorSemana AS TotalDias, TotalHorasPorDia AS TotalHoras, HorasHombre AS BloqueoHorasHombre FROM par_horario_laboral WHERE Estado = 1 LIMIT 1";
                using (MySqlCommand command = conexion.CreateCommand())
                {
                    command.CommandText = query;
                    T horarioLaboral;
                    using (MySqlDataReader reader = command.ExecuteReader())
                    {
                        horarioLaboral = Utils.AutoMapper<T>(reader);
                    }
                    response.Result = horarioLaboral;
                    response.State = TransactionState.EJECUCION_OK;
                }
            }
            catch (Exception ex)
            {
                // On failure only Message is filled; State stays as constructed and Result is not
                // set.
                response.Message = ex.Message;
            }
            finally
            {
                CerrarConexion(conexion);
            }
            return response;
        }

        public Transaction Editar(dynamic model)
        {
            Transaction response = new Transaction();
            MySqlConnection conexion = new MySqlConnection();
            try
            {
                // Validation runs before any connection is opened, so an empty ListaDias (count 0)
                // returns this message with nothing written and State not marked OK.
                if (model.ListaDias == null || model.ListaDias.Count <= 0)
                {
                    response.Message = "Debe seleccionar al menos un día para continuar.";
                    return response;
                }
                conexion = AbrirConexion();
                var transaction = conexion.BeginTransaction();
                try
                {
                    int rows = 0;
                    using (MySqlCommand command = conexion.CreateCommand())
                    {
                        command.Transaction = transaction;
                        // There is no WHERE clause, so every existing row is deactivated and
                        // stamped with the current session, leaving no earlier schedule active.
                        string query = @"UPDATE par_horario_laboral SET Estado = 0, UsuarioId = @SesionId, IpAddress = @IpAddress, UserAgent = @UserAgent ";
                        command.Prepare();
                        command.Parameters.AddWithValue("@SesionId", _sesion.Id);
                        command.Parameters.AddWithValue("@IpAddress", _sesion.IpAddress);
                        command.Parameters.AddWithValue("@UserAgent", _sesion.UserAgent);
                        command.CommandText = query;
                        command.ExecuteNonQuery();
                    }

                    using (MySqlCommand command = conexion.CreateCommand())
                    {
                        command.Transaction = transaction;
                        string query = @"INSERT INTO par_horario_laboral (Dias, TotalDiasPorSemana, TotalHorasPorDia, HorasHombre, UsuarioId, IpAddress, UserAgent) VALUES (@Dias, @TotalDiasPorSemana, @TotalHorasPorDia, @HorasHombre, @SesionId, @IpAddress, @UserAgent)";
                        command.CommandText = query;
                        command.Prepare();
                        // The days are stored as the single serialized value in Dias; ListaDias
                        // itself is only used for the non-empty check above.
                        command.Parameters.AddWithValue("@Dias", model.ListaDiasSerialize);
                        command.Parameters.AddWithValue("@TotalDiasPorSemana", model.TotalDias);
                        command.Parameters.AddWithValue("@TotalHorasPorDia", model.TotalHoras);
                        command.Parameters.AddWithValue("@HorasHombre", model.BloqueoHorasHombre);
                        command.Parameters.AddWithValue("@SesionId", _sesion.Id);
                        command.Parameters.AddWithValue("@IpAddress", _sesion.IpAddress);
                        command.Parameters.AddWithValue("@UserAgent", _sesion.UserAgent);
                        rows = command.ExecuteNonQuery();
                    }
                    // Commit happens before rows is checked, so the insert count only decides the
                    // reported State, not whether the changes persist.
                    transaction.Commit();
                    if ((rows > 0))
                    {
                        response.State = TransactionState.EJECUCION_OK;
                        response.Message = "Transacción finalizada correctamente.";
                    }
                }
                catch (Exception)
                {
                    // Rollback undoes the deactivation if the insert fails, and the rethrow lets
                    // the outer catch copy the error into the response.
                    transaction.Rollback();
                    throw;
                }
            }
            catch (Exception ex)
            {
                response.Message = ex.Message;
            }
            finally
            {
                CerrarConexion(conexion);
            }
            return response;
        }

        /// <summary>
        /// Reads the HorasHombre flag of the active row; the query has no LIMIT, so it depends on
        /// Editar leaving a single active row.
        /// </summary>
        public static bool EstadoHorasHombre()
        {
            bool response = false;
            try
            {
                string query = @"SELECT HorasHombre FROM par_horario_laboral WHERE Estado = 1 ";
                response = DAL.ADB.Query<bool>(query, null);
                return response;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same pattern as EstadoHorasHombre, returning the active row's TotalHorasPorDia as a
        /// double.
        /// </summary>
        public static double HorasPorDia()
        {
            double response = 0;
            try
            {
                string query = @"SELECT TotalHorasPorDia FROM par_horario_laboral WHERE Estado = 1 ";
                response = DAL.ADB.Query<double>(query, null);
                return response;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
