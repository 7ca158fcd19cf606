/*
 * Reinstates an employee and runs a few read-only lookups on the employee and person tables.
 * Reintegrar uses one transaction from DAL.ADB to check the person, read the current hire date,
 * record a reinstatement row with the old and new dates, update the employee and log a movement.
 * It rolls back and returns at the first failed step and commits only at the end. FelizCumpleanios
 * and Empleados open their own connections and wrap their query results in a Transaction. Date
 * strings sent to SQL must be day/month/year, since every insert and update parses them with
 * STR_TO_DATE '%d/%m/%Y'.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using PPE.Utils;

namespace BL.Gestion
{
    public partial class EmpleadoBl
    {
        #region Reintegrar

        /// <summary>
        /// The dynamic model must expose Id, FechaReintegro (a dd/MM/yyyy string) and
        /// Observaciones. State is set to Ok only on the commit path; early exits after the person
        /// check, the update or an exception return only a Message.
        /// </summary>
        public Transaction Reintegrar(dynamic model)
        {
            var tr = DAL.ADB.GetTransaction();
            var transaction = new Transaction();
            try
            {
                // The result of ConsutarPersonaId is cast to long? and must have a value,
                // otherwise the transaction is rolled back before anything is written.
                if (!((long?)ConsutarPersonaId(model.Id)).HasValue)
                {
                    transaction.Message = "No se pudo realizar la transacción.";
                    DAL.ADB.Rollback(tr);
                    return transaction;
                }

                var empleadoId = model.Id;
                var fechaReintegro = model.FechaReintegro;
                string consulta = @" SELECT FechaIngreso FROM ges_empleados  WHERE Id = @Id";
                // The previous hire date must be read before the UPDATE below overwrites
                // FechaIngreso, so the reinstatement row can store both the old and the new date.
                DateTime fechaAnterior = DAL.ADB.Query<DateTime>(consulta, new { Id = empleadoId });

                string query = "INSERT INTO ges_empleados_reintegros (GesEmpleadoId,FechaIngresoAnterior,FechaIngresoNueva,UsuarioId) VALUES (@EmpleadoId, @FechaAnterior, STR_TO_DATE(@FechaNueva, '%d/%m/%Y'), @UsuarioId)";
                var parameters = new { EmpleadoId = model.Id, FechaAnterior = fechaAnterior, FechaNueva = model.FechaReintegro, UsuarioId = _sesion.Id };
                long? newId = DAL.ADB.Insert(query, parameters, tr);
                if (newId <= 0)
                {
                    transaction = new Transaction
                    {
                        Message = "No fue posible registrar el reintegro. Verifique e intente nuevamente",
                        State = TransactionState.Error
                    };
                    DAL.ADB.Rollback(tr);
                    return transaction;
                }

                // Sets the new hire date and Estado = 1 in one statement. Estado = 1 is the same
                // value the person queries in this class filter on.
                string query5 = @"UPDATE ges_empleados SET FechaIngreso = STR_TO_DATE(@FechaIngreso, '%d/%m/%Y'),Estado = 1 WHERE Id = @Id";
                int afectados = DAL.ADB.Update(query5, new { FechaIngreso = fechaReintegro, Id = empleadoId }, tr);
                // Only a negative count rolls back; an update that touches zero rows still goes on
                // to log the movement.
                if (afectados < 0)
                {
                    transaction.Message = "No se pudo realizar el integro.";
                    DAL.ADB.Rollback(tr);
                    return transaction;
                }

                string query2 = "INSERT INTO ges_empleados_movimientos (GesEmpleadoId, TipoMovimiento, Observaciones, Fecha, UsuarioId) VALUES (@EmpleadoId, @TipoMovimiento, @Observaciones, STR_TO_DATE(@Fecha, '%d/%m/%Y'), @Usuario)";
                // The movement uses the reinstatement date as its date and stores the enum
                // TipoMovimiento.Integro as an int.
                var parameters2 = new { EmpleadoId = model.Id, TipoMovimiento = (int)TipoMovimiento.Integro, Observaciones = model.Observaciones, Usuario = _sesion.Id, Fecha = model.FechaReintegro };
                long? newId2 = DAL.ADB.Insert(query2, parameters2, tr);
                if (newId2 <= 0)
                {
                    transaction = new Transaction
                    {
                        Message = "No fue posible registrar el reintegro. Verifique e intente nuevamente",
                        State = TransactionState.Error
                    };
                    DAL.ADB.Rollback(tr);
                    return transaction;
                }
                // Commit runs only after the reinstatement insert, the employee update and the
                // movement insert have all passed their checks.
                DAL.ADB.Commit(tr);
                transaction = new Transaction
                {
                    Message = "Transacción finalizada correctamente",
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                // The exception message is returned and State is left unset, matching the other
                // early exits that assign only a Message.
                transaction.Message = ex.Message;
                DAL.ADB.Rollback(tr);
            }

            return transaction;
        }

        /// <summary>
        /// Inserts a movement on a connection the caller supplies, optionally inside the caller's
        /// transaction; the connection is neither opened nor closed here. Returns the new row id
        /// when a row was inserted, otherwise null. Exceptions propagate unchanged.
        /// </summary>
        public long? CrearMovimiento(long empleadoId, int tipoMovimiento, string fecha, string observaciones, MySqlConnection db, MySqlTransaction tr = null)
        {
            try
            {
                string query2 = "INSERT INTO ges_empleados_movimientos (GesEmpleadoId, TipoMovimiento, Observaciones, Fecha, UsuarioId) VALUES (@EmpleadoId, @TipoMovimiento, @Observaciones, STR_TO_DATE(@Fecha, '%d/%m/%Y'), @Usuario)";

                var usuario = _sesion.Id;
                using (var cmd = db.CreateCommand())
                {
                    cmd.Transaction = tr;
                    cmd.CommandText = query2;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@EmpleadoId", empleadoId);
                    cmd.Parameters.AddWithValue("@TipoMovimiento", tipoMovimiento);
                    cmd.Parameters.AddWithValue("@Observaciones", observaciones);
                    cmd.Parameters.AddWithValue("@Fecha", fecha);
                    cmd.Parameters.AddWithValue("@Usuario", usuario);

                    if (cmd.ExecuteNonQuery() > 0)
                        return cmd.LastInsertedId;

                    return null;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion Reintegrar
        #region Métodos auxiliares

        /// <summary>
        /// Verifica en la BD si ya existe el empleado
        /// </summary>
        /// <param name="personaId">Id de la persona</param>
        /// <param name="empresaId">Id de la empresa</param>
        /// <returns>true si la persona ya es empleado de la empresa</returns>
        private static bool ExistePersona(long personaId, long empresaId)
        {
            // conn starts as a new object so the finally block has something to pass to
            // CerrarConexion even if AbrirConexion throws.
            var conn = new MySqlConnection();
            try
            {
                conn = DAL.AccesoBaseDatos.AbrirConexion();
                const string query = @"SELECT COUNT(*) FROM ges_empleados WHERE GesPersonaId = @PersonaId AND GesEmpresaId = @EmpresaId";

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@PersonaId", personaId);
                    cmd.Parameters.AddWithValue("@EmpresaId", empresaId);
                    // COUNT(*) comes back as a scalar, so it is converted before comparing; any
                    // count of one or more means the person already works for that company.
                    return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                DAL.AccesoBaseDatos.CerrarConexion(conn);
            }
        }
        #endregion Métodos auxiliares

        /// <summary>
        /// T is filled by Utils.AutoMapperList from the columns title, Tipo and Correo. The method
        /// runs a count query first and a list query second on the same open connection.
        /// </summary>
        public Transaction FelizCumpleanios<T>()
        {
            Transaction transaction = new Transaction();
            var conn = new MySqlConnection();


            DateTime fecha = DateTime.Now;
            // "MM-dd" drops the year so it matches DATE_FORMAT '%m-%d'; for example 7 March on the
            // server clock gives "03-07", which matches every active person born on 7 March in any
            // year.
            var localDate = fecha.ToString("MM-dd");

            try
            {
                string queryPersona = "SELECT COUNT(*) ";
                string queryPersona2 = " FROM ges_personas per ";
                string queryPersona3 = " WHERE  per.Estado = 1 AND DATE_FORMAT(per.FechaNacimiento, '%m-%d') = @localDate ";
                string queryPersona1 = queryPersona + " " + queryPersona2 + " " + queryPersona3; ;
                conn = DAL.AccesoBaseDatos.AbrirConexion();
                long recordsTotal;
                List<T> records= new List<T>();

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = queryPersona1;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@localDate", localDate ?? "");
                    // When the count is zero the list query is skipped, so Result is an empty list
                    // and RecordsTotal is 0.
                    recordsTotal = long.Parse(cmd.ExecuteScalar().ToString());
                }

                if (recordsTotal > 0)
                {
                    // CONCAT joins first name and first surname with no separator, and every row
                    // gets the constant Tipo 'CUM'.
                    string queryPersona4 = "SELECT CONCAT(per.PrimerNombre, per.PrimerApellido) AS title, 'CUM' AS Tipo, per.Correo AS Correo FROM ges_personas per WHERE  per.Estado = 1 AND DATE_FORMAT(per.FechaNacimiento, '%m-%d') = @localDate ";
                    string queryPersona5 = queryPersona4 ?? "";
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = queryPersona5;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@localDate", localDate ?? "");
                        using (var dr = cmd.ExecuteReader())
                        {
                            records = Utils.AutoMapperList<T>(dr);
                        }
                    }
                }


                // Reached only if both queries succeed; it replaces the initial Transaction.
                transaction = new Transaction
                {
                    Result = records,
                    RecordsTotal = recordsTotal,
                    State = TransactionState.Ok,
                };


            }
            catch (Exception e)
            {
                // The failure path keeps the initial Transaction, so Result and RecordsTotal stay
                // unset and only Message is filled.
                transaction.Message = e.Message;
            }
            finally
            {
                // The connection is closed on both the success and the failure path.
                DAL.AccesoBaseDatos.CerrarConexion(conn);
            }
            return transaction;
        }

        /// <summary>
        /// Returns the Correo of every active row in ges_personas, not ges_employees, mapped into
        /// T. State is Ok on success; on an exception only Message is set and Result stays unset.
        /// </summary>
        public Transaction Empleados<T>()
        {
            var transaction = new Transaction();
            var lista = new List<T>();
            try
            {

                string query1 = "SELECT per.Correo AS Correo FROM ges_personas per where per.Estado = 1 ";
                string query = query1 + " ";

                lista = DAL.ADB.QueryList<T>(query);
                transaction.Result = lista;
                transaction.State = TransactionState.Ok;

            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            return transaction;

        }

    }

}
