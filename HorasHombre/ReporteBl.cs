using System;
using MySql.Data.MySqlClient;
using DAL;
using PPE.Utils;

namespace BL.HorasHombre
{
    /// <summary>
    /// Reads the logo of the company a user belongs to and wraps it in a Transaction.
    /// </summary>
    public class ReporteBl
    {
        /**
    obtiene el logo de la empresa a la que pertenece el usuario
    @param usuarioId      ID del usuario asociado a la base de datos del cliente.
    @return              Transacción con el logo de la empresa en Result.
    **/
        public Transaction Logo<T>(long usuarioId) {

            var tx = new Transaction();
            MySqlConnection cn = new MySqlConnection();

            try
            {
                String queryString = "SELECT logo as Logo ";
                queryString += " FROM process_developer.ges_empresas emp INNER JOIN ges_usuarios us ON emp.Id = us.GesEmpresaId ";
                // LIMIT 1 with ORDER BY emp.Id DESC keeps only the highest company Id if the join
                // yields several rows.
                queryString += " WHERE us.Id = @usuarioId  ORDER BY emp.Id DESC LIMIT 1 ";

                cn = AccesoBaseDatos.AbrirConexion();

                using (var cn1 = cn.CreateCommand())
                {
                    cn1.CommandText = queryString;
                    cn1.Prepare();

                    cn1.Parameters.AddWithValue("@usuarioId", usuarioId);


                    using (var reader = cn1.ExecuteReader())
                    {
                        // The reader is passed unread to Utils.AutoMapper, so T must match the
                        // single "Logo" column of at most one row.
                        T entidad = Utils.AutoMapper<T>(reader);


                        tx = new Transaction
                        {
                            Result = entidad,
                            State = TransactionState.Ok
                        };
                    }

                }

            }
            catch (Exception e)
            {
                // On failure only Message is set; State keeps the value of a fresh Transaction.
                tx.Message = e.Message;
            }
            finally
            {
                // Runs on success and on error, closing the connection opened above.
                AccesoBaseDatos.CerrarConexion(cn);
            }
            return tx;

        }

    }
}
