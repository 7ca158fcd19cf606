/*
 * Counts active rows in ges_proveedores with the given commercial name, optionally skipping one
 * Id, and reports whether any exist.
 */
using DAL;

namespace BL.Gestion
{
    public partial class ProveedorBl
    {
        public static bool ExisteNombreComercial(string nombreComercial, long? excluirId = null)
        {
            // Starts as null so the finally block can still run if opening the connection throws.
            dynamic db = null;
            try
            {
                db = AccesoBaseDatos.AbrirConexion();
                string sql = "SELECT Count(*) FROM ges_proveedores WHERE Estado = 1 AND NombreComercial = @NombreComercial";
                // Adding the Id filter leaves that row out, so a record's own name does not count
                // as a match.
                sql = excluirId.HasValue ? sql + " AND Id <> @Id" : sql;
                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@NombreComercial", nombreComercial);
                    if (excluirId.HasValue) cmd.Parameters.AddWithValue("@Id", excluirId);
                    // Any count above zero gives true.
                    var total = long.Parse(cmd.ExecuteScalar().ToString());
                    return total > 0;
                }
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(db);
            }
        }
    }
}
