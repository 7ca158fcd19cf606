/*
 * Links a company to a supplier by inserting one row into ges_empresas_proveedores, along with the
 * payment day. It opens a connection, returns early with a message when
 * ExisteAsociacionEmpresaProveedor reports the pair already exists, and otherwise runs the insert.
 * The outcome is always a Transaction: State Ok only after an insert that raised no exception.
 */
using System;
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;

namespace BL.Gestion
{
    public partial class ProveedorBl
    {
        /// <summary>
        /// Because model is dynamic, EmpresaId, Id and DiaPago are resolved at runtime, so a
        /// missing member throws and is reported through the catch block.
        /// </summary>
        public Transaction CrearAsociacionEmpresaProveedor(dynamic model)
        {
            var transaction =  new Transaction();
            MySqlConnection conn=new MySqlConnection();

            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                // The duplicate result sets only Message, not State Ok, and this return still
                // passes through the finally block.
                if (ExisteAsociacionEmpresaProveedor(model.EmpresaId, model.Id))
                {
                    var transactionExiste = new Transaction()
                    {
                        Message = "Ya existe una empresa asociada a este proveedor."
                    };
                    transaction = transactionExiste;
                    return transactionExiste;
                }

               
                // @Id fills GesProveedorId and @EmpresaId fills GesEmpresaId.
                var strQuery = $" INSERT INTO ges_empresas_proveedores " +
                              $" (GesProveedorId, " +
                              $" GesEmpresaId, " +
                              $" DiaPago) " +
                              $" VALUES " +
                              $" (@Id, @EmpresaId, " +
                              $" @DiaPago)";

                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = strQuery;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@EmpresaId", model.EmpresaId);
                    cmd.Parameters.AddWithValue("@Id", model.Id);
                    cmd.Parameters.AddWithValue("@DiaPago", model.DiaPago);
                    cmd.ExecuteReader();


                    var transactionReturn = new Transaction()
                    {
                        State = TransactionState.Ok,
                        Message = "Transacción finalizada correctamente."
                    };
                    transaction = transactionReturn;

                }
            }
            catch (Exception e)
            {
                // State keeps whatever the new Transaction held, and the caller receives the
                // exception text.
                transaction.Message = e.Message;
            }
            finally
            {
                // This runs on every path, including the early duplicate return, so the connection
                // is always handed back to CerrarConexion.
                AccesoBaseDatos.CerrarConexion(conn);
            }

            return transaction;
        }
    }
}
