/*
 * Inserts a model's company links for one client into ges_empresas_clientes, using the caller's
 * connection and transaction. Each identifier is checked for an existing record first. A duplicate
 * returns early with a message and no state set; otherwise the response is marked committed.
 */
using DAL;
using PPE.Utils;
using MySql.Data.MySqlClient;
namespace BL.Gestion
{
    public partial class ClienteBl
    {
        private Transaction RegistrarEmpresasCliente(dynamic model, long idCliente, dynamic db, dynamic tr)
        {
            var response = new Transaction();

            // A null Empresas list inserts nothing and still reports success.
            if (model.Empresas != null)
            {
                var query = "INSERT INTO ges_empresas_clientes (Identificador, GesEmpresaId, GesClienteId) VALUES(@Identificador, @EmpresaId, @ClienteId)";

                foreach (var empresa in model.Empresas)
                {
                    // Returning here leaves rows already inserted by earlier iterations pending in
                    // tr.
                    if (ExisteIdentificadorClienteEmpresa(empresa.Identificador, db))
                    {
                        response.Message = string.Format("Ya existe un registro con el Identificador {0}.", empresa.Identificador);
                        return response;
                    }

                    using (var cmdInsertarTel = db.CreateCommand())
                    {
                        // Binding tr makes each insert part of the caller's transaction.
                        cmdInsertarTel.Transaction = tr;
                        cmdInsertarTel.CommandText = query;
                        cmdInsertarTel.Prepare();
                        cmdInsertarTel.Parameters.AddWithValue("@Identificador", empresa.Identificador);
                        cmdInsertarTel.Parameters.AddWithValue("@EmpresaId", empresa.EmpresaId);
                        cmdInsertarTel.Parameters.AddWithValue("@ClienteId", idCliente);
                        cmdInsertarTel.ExecuteNonQuery();
                    }
                }
            }

            // Reached only when every identifier passed the existence check.
            response.State = TransactionState.Commited;
            response.Message = "Transacción finalizada correctamente.";

            return response;
        }
    }
}
