/*
 * Reports whether an active (Estado = 1) row in ges_proveedores already has the given Nit,
 * optionally ignoring the row whose Id is excluirId, and closes the connection in finally even
 * when the query throws.
 */
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;

namespace BL.Gestion
{
    public partial class ProveedorBl
    {
        public static bool ExisteNit(string nit, long? excluirId = null)
        {
            // Declared outside the try so the finally block can reach it; it is still null there
            // if AbrirConexion throws.
            dynamic conexion = null;
            try
            {
                conexion = AccesoBaseDatos.AbrirConexion();

                string IsSql = "SELECT Count(*) FROM ges_proveedores WHERE Estado = 1 AND Nit = @Nit";

                // The Id filter is added only when excluirId has a value, matching the conditional
                // @Id parameter below; for example, editing provider 5 ignores its own Nit.
                IsSql = (excluirId != null) ? IsSql + " AND Id <> @Id" : IsSql;

                int totalNitEncontrados = 0;

                using (var cmd = conexion.CreateCommand())
                {

                    cmd.CommandText = IsSql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Nit", nit);
                    if(excluirId != null)
                    {
                        cmd.Parameters.AddWithValue("@Id", excluirId);
                    }

                    // The COUNT result is converted through its string form before parsing.
                    totalNitEncontrados = int.Parse(cmd.ExecuteScalar().ToString());

                }

                    

                // Any count above zero means another active provider already uses this Nit.
                return (totalNitEncontrados > 0);
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conexion);
            }

        }
    }
}
