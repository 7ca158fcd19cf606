/*
 * Checks whether any active supplier row (Estado = 1) already has the given legal name, optionally
 * ignoring one Id, by running a COUNT query on a connection that is closed in the finally block
 * even when the query throws.
 */
using System.Data.Common;
using MySql.Data.MySqlClient;
using DAL;
using PPE.Utils;

namespace BL.Gestion
{
    public partial class ProveedorBl
    {
        #region Public Methods


        public static bool ExisteNombreLegal(string nombreLegal, long? excluirId = null)
        {
            dynamic conexion = null;
            try
            {
                conexion = AccesoBaseDatos.AbrirConexion();

                string consulta = "SELECT Count(*) FROM ges_proveedores WHERE Estado = 1 AND NombreLegal = @NombreLegal";
                // When excluirId is 7, the row with Id 7 is left out of the count.
                consulta = excluirId != null ? consulta += " AND Id <> @Id" : consulta;

                int i = 0;
                using (dynamic cmd = conexion.CreateCommand())
                {
                    cmd.CommandText = consulta;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@NombreLegal", nombreLegal);

                    if (excluirId != null)
                        cmd.Parameters.AddWithValue("@Id", excluirId);

                    i = int.Parse(cmd.ExecuteScalar().ToString());
                }

                // A count of one or more gives true; zero gives false.
                return i > 0;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conexion);
            }
        }
        #endregion
    }
}
