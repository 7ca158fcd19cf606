/*
 * Runs two queries on provider records, opening a connection through AccesoBaseDatos and closing
 * it in a finally block, so the connection is released whether the query returns or throws.
 * ExisteId checks for active links between a company and a provider. CambiarEstadoProvedorPorId
 * writes a provider's Estado flag and wraps the result in a Transaction.
 */
using System;
using PPE.Utils;
using DAL;
using MySql.Data.MySqlClient;

namespace BL.Gestion
{
    public partial class ProveedorBl
    {
        /// <summary>
        /// Returns true when at least one row with Estado = 1 links this company to this provider.
        /// Exceptions reach the caller after the connection has been closed.
        /// </summary>
        public static bool ExisteId(long? empresaId, long proveedorId)
        {
            dynamic conn = null;
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                string sql = "SELECT Count(*) FROM ges_empresas_proveedores WHERE Estado = 1 AND GesEmpresaId = @EmpresaId AND GesProveedorId = @ProveedorId";

                int count = 0;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
					cmd.Prepare();
                    cmd.Parameters.AddWithValue("@EmpresaId", empresaId);
                    cmd.Parameters.AddWithValue("@ProveedorId", proveedorId);

                    // The COUNT comes back as an object and is converted through its text, so a
                    // count of 3 becomes "3" and then 3.
                    count = int.Parse(cmd.ExecuteScalar().ToString());
                }
                return count> 0;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
        }

        public Transaction CambiarEstadoProvedorPorId<T>(long id, bool estado)
        {
            var respuesta = new Transaction();
            MySqlConnection conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                string sql = "UPDATE ges_proveedores SET Estado = @Estado WHERE Id = @id ";

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
					cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id", id);
                    cmd.Parameters.AddWithValue("@Estado", estado ? 1 : 0);

                    T resultado;
                    using (var dr = cmd.ExecuteReader())
                    {
                        // The Result value of type T is whatever Utils.AutoMapper builds from this
                        // reader.
                        resultado = Utils.AutoMapper<T>(dr);
                    }

                    respuesta = new Transaction
                    {
                        Result = resultado,
                        State = TransactionState.Ok,
                        Message = "Transacción finalizada correctamente."
                    };
                }
            }
            catch (Exception e)
            {
                respuesta.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return respuesta;
        }
    }
}
