/*
 * Reads and replaces the active software configuration (the Empresas and Usuarios values) stored
 * in par_config_software. Consultar maps the active row into a caller-chosen model type. Editar
 * sets every existing row to Estado 0 and inserts a new row inside one MySQL transaction, stamping
 * the session's user id, IP address and user agent. Both methods open their own connection, close
 * it in finally, and report through a Transaction object. Errors are caught and only their message
 * is returned.
 */
using System;

using MySql.Data.MySqlClient;
using PPE.Utils;

using static DAL.AccesoBaseDatos;
using DAL;

namespace BL.Parametrizacion
{
    public class ConfigSoftwareBl
    {
        /// <summary>
        /// Consultar never reads this; Editar reads Id, IpAddress and UserAgent from it, so it
        /// needs a session exposing those members.
        /// </summary>
        private dynamic _sesion;

        public ConfigSoftwareBl(dynamic sesion = null) { _sesion = sesion; }

        /// <summary>
        /// T is the model the AutoMapper helper fills from the reader. Estado = 1 with LIMIT 1
        /// selects at most one active row.
        /// </summary>
        public PPE.Utils.Transaction Consultar<T>()
        {
            PPE.Utils.Transaction transaccion = new PPE.Utils.Transaction();

            MySqlConnection con = new MySqlConnection();

            try
            {
                //Abrir Conexion
                con = AbrirConexion();

                string swSql = "SELECT Empresas, Usuarios FROM par_config_software WHERE Estado = 1 LIMIT 1";

                // Ejecuto la Query.
                using (MySqlCommand command = con.CreateCommand())
                {
                    command.CommandText = swSql;
                    //Si las opciones de las empresas y los usuarios solo se dejan para la interfaz 
                    //entonces el modelo se debe actualizar.
                    //Leer los resultados y cargar el modelo-
                    using (MySqlDataReader reader = command.ExecuteReader())
                    {
                        transaccion.Result = PPE.Utils.Utils.AutoMapper<T>(reader);
                    }

                    // State is set to Ok only after the read and mapping finish without throwing.
                    transaccion.State = TransactionState.Ok;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are not rethrown, so callers must check State and Message rather than
                // expect an exception.
                transaccion.Message = ex.Message;
            }
            finally
            {
                // Cerrar w conexión.
                CerrarConexion(con);
            }
            return transaccion;
        }

        /// <summary>
        /// model must expose Empresas and Usuarios; both commands share one transaction, so either
        /// both take effect or neither does.
        /// </summary>
        public PPE.Utils.Transaction Editar(dynamic model)
        {
            PPE.Utils.Transaction transaccion = new PPE.Utils.Transaction();

            MySqlConnection con = new MySqlConnection();

            try
            {
                //Abrir Conexion
                con = AbrirConexion();

                // Setea la transacción.
                MySqlTransaction mysqlTransaccion = con.BeginTransaction();

                try
                {
                    int resultado;
                    // Creo el primer Comando
                    using (MySqlCommand objCommand = con.CreateCommand())
                    {
                        // Setio las opciones de la transacción.
                        objCommand.Transaction = mysqlTransaccion;

                        //Desactivar los registros existentes
                        string Sql = "UPDATE par_config_software SET Estado = 0, UsuarioId = @SesionId, IpAddress = @IpAddress, UserAgent = @UserAgent ";

                        // The UPDATE has no WHERE clause, so every row, already inactive or not,
                        // gets Estado 0 and the current session's audit values.
                        objCommand.CommandText = Sql;

                        objCommand.Prepare();

                        objCommand.Parameters.AddWithValue("@SesionId", _sesion.Id);
                        objCommand.Parameters.AddWithValue("@IpAddress", _sesion.IpAddress);
                        objCommand.Parameters.AddWithValue("@UserAgent", _sesion.UserAgent);

                        objCommand.ExecuteNonQuery();
                    }

                    // resultado ends up holding the INSERT's affected-row count; the UPDATE's
                    // count is discarded.
                    resultado = 0;
                    //Guardar el nuevo registro
                    using (MySqlCommand objCommand = con.CreateCommand())
                    {
                        // Setio las opciones de la transacción.
                        objCommand.Transaction = mysqlTransaccion;

                        //Agregar nuevo registro
                        string Sql = "INSERT INTO par_config_software (Empresas, Usuarios, UsuarioId, IpAddress, UserAgent) " +
                            "VALUES (@Empresas, @Usuarios, @SesionId, @IpAddress, @UserAgent)";

                        objCommand.CommandText = Sql;

                        objCommand.Prepare();

                        objCommand.Parameters.AddWithValue("@Empresas", model.Empresas);
                        objCommand.Parameters.AddWithValue("@Usuarios", model.Usuarios);

                        objCommand.Parameters.AddWithValue("@SesionId", _sesion.Id);
                        objCommand.Parameters.AddWithValue("@IpAddress", _sesion.IpAddress);
                        objCommand.Parameters.AddWithValue("@UserAgent", _sesion.UserAgent);

                        // The commit follows both commands. For example, a count of 1 from this
                        // INSERT marks the result Ok, while 0 commits but leaves State unset and
                        // Message empty.
                        resultado = objCommand.ExecuteNonQuery();
                    }
                        //RowsAffected
                        mysqlTransaccion.Commit();
                    //Transacción Succesfull
                    if (resultado > 0)
                    {
                        transaccion.State = TransactionState.Ok;
                        transaccion.Message = "Transacción finalizada correctamente.";
                    }
                }
                catch (Exception)
                {
                    // Rolling back undoes the deactivating UPDATE when the insert fails, so the
                    // table is not left with no active row. The rethrow lets the outer catch
                    // record the message and close the connection.
                    mysqlTransaccion.Rollback();
                    throw;
                }

                //////End Transaccion
            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }
            finally { CerrarConexion(con); }

            return transaccion;
        }
    }
}
