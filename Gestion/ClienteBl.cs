/*
 * Creates a client record together with its linked companies as one MySQL transaction and reports
 * the outcome through a returned Transaction object. Duplicate trade name, legal name and Nit are
 * checked first, and the first match returns a message without inserting anything. The new row's
 * generated id and the open transaction are passed to RegistrarEmpresasCliente. An error there
 * rolls back the client row as well; otherwise both are committed.
 */
using MySql.Data.MySqlClient;
using PPE.Utils;
using System;
using DAL;

namespace BL.Gestion
{
    public partial class ClienteBl
    {
        /// <summary>
        /// The caller learns the outcome from the returned object's State and Message rather than
        /// from an exception.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            var transaction = new Transaction();

            #region MyRegion

            MySqlConnection con = new MySqlConnection();

            try
            {
                con = AccesoBaseDatos.AbrirConexion();

                // The client insert and the company registration share this transaction, so they
                // are either kept together or undone together.
                var mysqlTransaction = con.BeginTransaction();

                try
                {
                    // The checks run in a fixed order (trade name, legal name, Nit), and only the
                    // first duplicate found is reported.
                    if (ExisteNombreComercial(model.NombreComercial))
                    {
                        var errorTransaction = new Transaction()
                        {
                            Message = "Ya existe un Cliente con este Nombre Comercial."
                        };
                        transaction = errorTransaction;
                        return errorTransaction;
                    }

                    if (ExisteRazonSocial(model.NombreLegal))
                    {
                        var errorTransaction = new Transaction()
                        {
                            Message = "Ya existe un Cliente con este Nombre Legal."
                        };
                        transaction = errorTransaction;
                        return errorTransaction;
                    }

                    if (ExisteNit(model.Nit))
                    {
                        var errorTransaction = new Transaction()
                        {
                            Message = "Ya existe un Cliente con este Nit."
                        };
                        transaction = errorTransaction;
                        return errorTransaction;
                    }

                    // FechaAniversario is parsed as day/month/year text, so "05/03/2019" is stored
                    // as 5 March 2019.
                    var sql = @"INSERT INTO ges_clientes (NombreComercial, NombreLegal, Nit, Telefonos, ParCiudadId, Direccion, FechaAniversario, CorreoContacto, CorreoGerente) VALUES (@NombreComercial, @NombreLegal, @Nit, @Telefonos, @CiudadId, @Direccion, STR_TO_DATE(@FechaAniversario, '%d/%m/%Y'), @CorreoContacto, @CorreoGerente)";

                    long id;

                    using (MySqlCommand cmd = con.CreateCommand())
                    {
                        cmd.Transaction = mysqlTransaction;
                        cmd.CommandText = sql;
                        cmd.Prepare();

                        cmd.Parameters.AddWithValue("@NombreComercial", model.NombreComercial);
                        cmd.Parameters.AddWithValue("@NombreLegal", model.NombreLegal);
                        cmd.Parameters.AddWithValue("@Nit", model.Nit);
                        cmd.Parameters.AddWithValue("@Direccion", model.Direccion);
                        cmd.Parameters.AddWithValue("@Telefonos", model.Telefonos);
                        cmd.Parameters.AddWithValue("@CiudadId", model.CiudadId);
                        cmd.Parameters.AddWithValue("@FechaAniversario", model.FechaAniversario);
                        cmd.Parameters.AddWithValue("@CorreoContacto", model.CorreoContacto);
                        cmd.Parameters.AddWithValue("@CorreoGerente", model.CorreoGerente);


                        cmd.ExecuteNonQuery();

                        id = cmd.LastInsertedId;
                    }

                    transaction.Message = "Transacción finalizada correctamente.";

                    transaction.State = TransactionState.Created;

                    // The same connection and transaction are passed along, so the rollback below
                    // also undoes any rows written by this call.
                    var result = this.RegistrarEmpresasCliente(model, Convert.ToInt64(id), con, mysqlTransaction);

                    // If the company registration reports Error, the message it returns becomes
                    // the result's Message and the State becomes Faulted.
                    if (result.State == TransactionState.Error)
                    {
                        Transaction staff = transaction;

                        staff.Message = result.Message;

                        transaction.State = TransactionState.Faulted;

                        mysqlTransaction.Rollback();
                    }
                    else
                    {
                        mysqlTransaction.Commit();
                    }
                }
                catch (Exception)
                {
                    // The transaction is rolled back before rethrowing, and the outer catch then
                    // turns the exception into a Faulted result.
                    mysqlTransaction.Rollback();
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are not propagated to the caller; only the message is returned, and
                // State is set to Faulted.
                transaction.Message = ex.Message;
                transaction.State = TransactionState.Faulted;
            }
            finally
            {
                // This runs on every path, including the early duplicate returns, because a
                // finally block runs after a return.
                AccesoBaseDatos.CerrarConexion(con);
            }

            // On success, Message holds the completion text and State is Created.
            return transaction;
            #endregion
        }
    }
}
