/*
 * Retires an employee: it finds the person id, then, inside one database transaction, sets the
 * employee's retirement date, turns its state off and records a movement, committing only when all
 * three succeed. Any failed step rolls back and returns a Transaction carrying a failure message.
 * Exceptions also roll back and their message becomes the result's message. The connection is
 * closed on every path.
 */
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;
using System;

namespace BL.Gestion
{
    public partial class EmpleadoBl
    {
        public Transaction Retirar(dynamic model)
        {
            Transaction tr = new Transaction();
            MySqlConnection con = new MySqlConnection();

            try
            {
                // If no person id is found, the method returns before a connection is opened or a
                // transaction is begun.
                long? id = ConsutarPersonaId(model.Id);
                if (id == null)
                {
                    tr.Message = "No se pudo realizar la transacción.";
                    return tr;
                }

                var idRol = PersonaBl.ConsultarUsuarioId(id.Value);

                con = AccesoBaseDatos.AbrirConexion();
                var transaccion = con.BeginTransaction();

                try
                {
                    // MySQL parses FechaRetiro as a day-first string in day/month/year order, so
                    // the model must send that format.
                    string sql = "UPDATE ges_empleados SET FechaRetiro = STR_TO_DATE(@FechaRetiro, '%d/%m/%Y') WHERE Id = @Id";
                    using (var cmd = con.CreateCommand())
                    {
                        cmd.Transaction = transaccion;
                        cmd.CommandText = sql;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@Id", model.Id);
                        cmd.Parameters.AddWithValue("@FechaRetiro", model.FechaRetiro);
                        // Zero affected rows means no employee row matched Id, so the transaction
                        // is rolled back and failure is reported.
                        if (cmd.ExecuteNonQuery() > 0)
                        {
                            // The shared connection and transaction let these writes commit or
                            // roll back together with the update.
                            if (!CambiarEstado(model.Id, false, con, transaccion))
                            {
                                tr.Message = "No se pudo realizar la transacción.";
                                transaccion.Rollback();
                                return tr;
                            }

                            long? movimientoId = CrearMovimiento(model.Id, 2, model.FechaRetiro, model.Observaciones, con, transaccion);
                            if (!movimientoId.HasValue)
                            {
                                tr.Message = "No se pudo realizar la transacción.";
                                transaccion.Rollback();
                                return tr;
                            }

                            transaccion.Commit();

                            // A fresh Transaction replaces tr, so State is set to Saved only on
                            // this success path.
                            tr = new Transaction
                            {
                                Message = "Retiro del empleado exitoso",
                                State = TransactionState.Saved
                            };
                        }
                        else
                        {
                            tr.Message = "No se pudo realizar la transacción.";
                            transaccion.Rollback();
                        }
                    }
                }
                catch (Exception) { transaccion.Rollback(); throw; }
            }
            catch (Exception ex)
            {
                // The exception is not rethrown; its message is returned to the caller instead.
                tr.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }

            return tr;
        }
    }
}
