/*
 * Links a service to a provider by inserting a row into ges_proveedores_servicios, refusing a
 * second active link for the same pair. CrearAsociacionServicio first calls
 * ExisteAsociacionSericioProveedor, which opens and closes its own connection to count matching
 * rows. Only when that count is zero does it open a second connection and insert. Errors inside
 * CrearAsociacionServicio come back in the returned Transaction's Message instead of being thrown.
 */
using System;
using MySql.Data.MySqlClient;
using DAL;
using PPE.Utils;

namespace BL.Gestion
{
    public partial class ProveedorBl
    {
        public Transaction CrearAsociacionServicio(long servicioId, long proveedorId)
        {
            Transaction t = new Transaction();

            // Starting with an empty connection means the finally block always has an object to
            // pass to CerrarConexion, even when the duplicate check returns early or throws.
            MySqlConnection conn = new MySqlConnection();

            try
            {
                // Only rows with Estado = 1 count, so a pair whose existing rows are all inactive
                // gets another row inserted.
                if (ExisteAsociacionSericioProveedor(servicioId, proveedorId))
                {
                    Transaction t1 = new Transaction() { Message = "Ya existe un servicio asociado a este proveedor." };

                    t = t1;

                    return t1;
                }

                
                conn = AccesoBaseDatos.AbrirConexion();

                string sql = @" INSERT INTO ges_proveedores_servicios (GesProveedorId, ParProveedorServicioId) VALUES ( @ProveedorId, @ServicioId) ";


                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();

                    // The parameters are matched by name, so adding @ServicioId before
                    // @ProveedorId does not swap the two columns.
                    cmd.Parameters.AddWithValue("@ServicioId", servicioId);
                    cmd.Parameters.AddWithValue("@ProveedorId", proveedorId);


                    cmd.ExecuteReader();

                    t = new Transaction() { State = TransactionState.Success, Message = "Transacción finalizada correctamente." };
                }



            }
            catch (Exception ex)
            {

                // Only Message changes here, so the returned Transaction never carries the Success
                // state set after the insert.
                t.Message = ex.Message;
            }
            finally
            {

                AccesoBaseDatos.CerrarConexion(conn);
            }

            return t;
        }

        /// <summary>
        /// Returns true when at least one row with Estado = 1 links the pair. Exceptions are not
        /// caught here and reach the caller after the connection is closed.
        /// </summary>
        public static bool ExisteAsociacionSericioProveedor(long servicioId, long proveedorId)
        {
            dynamic conn = null;
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                int count = 0;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText =
                        "SELECT Count(*) FROM ges_proveedores_servicios" +
                        " WHERE Estado = 1 AND GesProveedorId=@ProveedorId AND ParProveedorServicioId=@ServicioId ";

                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@ServicioId", servicioId);
                    cmd.Parameters.AddWithValue("@ProveedorId", proveedorId);

                    count = int.Parse(cmd.ExecuteScalar().ToString());
                }

                return count > 0;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
        }

    }
}
