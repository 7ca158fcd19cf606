/*
 * Reads and updates single columns of one row in pro_presupuestos_ordenes_compras, chosen by its
 * Id. The two version lookups open their own MySQL connection, run a parameterized command and map
 * the column from the reader, closing the connection in finally. The state and budget lookups and
 * the state update go through ADB with an anonymous object whose property names match the @
 * placeholders. The update also forwards a caller-supplied transaction object.
 */
using MySql.Data.MySqlClient;
using PPE.Utils;
using System;
using System.Data.SqlClient;
using DAL;

namespace BL.Produccion
{
    public partial class PresupuestoOrdenCompraBl
    {
        /// <summary>
        /// Consulta que version tiene el presupuesto de la orden de compra
        /// order id presupuesto ordenes de compra
        /// </summary>
        public static long ConsultarVersionDelPresupuestoPorOrdenCompra(long ordenCompraId)
        {
            // This starts as a new, unopened instance, so the finally block has a non-null
            // connection to close even if AbrirConexion throws.
            var conexion = new MySqlConnection();
            try
            {
                conexion = AccesoBaseDatos.AbrirConexion();
                const string query = "SELECT ProPresupuestoVersionId " +
                                     "FROM pro_presupuestos_ordenes_compras " +
                                     "WHERE Id = @Id";

                using (var cmd = conexion.CreateCommand())
                {
                    cmd.CommandText = query;
                    // The @Id value is bound after Prepare and before ExecuteReader, so each
                    // execution sends the current ordenCompraId.
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@Id", ordenCompraId);

                    using (var dataReader = cmd.ExecuteReader())
                    {
                        // The value is returned from inside both using blocks, so the reader and
                        // command are disposed first and the finally block still runs afterwards.
                        return Utils.AutoMapperField<long>(dataReader, "ProPresupuestoVersionId");
                    }
                }

            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // This runs on success and on failure alike, so an opened connection is handed
                // back to CerrarConexion whatever the query does.
                AccesoBaseDatos.CerrarConexion(conexion);
            }
        }

        public static long ConsultarVersionPresupuestoPorOrdenCompraId(long ordenCompra)
        {
            var conexion = new MySqlConnection();
            try
            {
                conexion = AccesoBaseDatos.AbrirConexion();

                // LIMIT 1 caps the result at one row if the Id were ever repeated, unlike the
                // query in the method above.
                const string query = "SELECT ProPresupuestoVersionId FROM pro_presupuestos_ordenes_compras " +
                                     "WHERE Id = @Id LIMIT 1";
                using (var cmd = conexion.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@Id", ordenCompra);

                    using (var datos = cmd.ExecuteReader())
                    {
                        return Utils.AutoMapperField<long>(datos, "ProPresupuestoVersionId");
                    }
                }

            }
            catch (Exception)
            {
                // A bare throw rethrows the exception with its original stack trace.
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conexion);
            }
        }

        public static long ConsultarEstadoOrdenCompra(long ordenCompraId)
        {

            try
            {
                const string query = "SELECT GenPresupuestoOrdenCompraEstadoId FROM pro_presupuestos_ordenes_compras WHERE Id = @Id";
                // The property name Id must match the @Id placeholder for the value to be bound.
                var lista = new
                {
                    Id = ordenCompraId
                };

                var estado = ADB.Query<long>(query, lista);

                return estado;
            }
            catch (Exception)
            {

                throw;
            }

        }

        public static long ConsultarPresupuestoId(long ordenCompraId)
        {
            try
            {
                const string query = "SELECT ProPresupuestoId FROM pro_presupuestos_ordenes_compras " +
                                     "WHERE Id = @Id LIMIT 1";
                var lista = new
                {
                    Id = ordenCompraId
                };

                return ADB.Query<long>(query, lista);

            }
            catch (Exception)
            {
                throw;
            }
        }

        public static long? CambiarEstadoOrdenCompra(long ordenId, EstadoPresupuestoOrdenCompra ordenEstado, object sesion, object tr)
        {
            try
            {

                const string query = "UPDATE pro_presupuestos_ordenes_compras SET " +
                                     "GenPresupuestoOrdenCompraEstadoId = @GenPresupuestoOrdenCompraEstadoId " +
                                     "WHERE Id = @OrdenId";

                var parametros = new
                {
                    GenPresupuestoOrdenCompraEstadoId = ordenEstado.GetHashCode(),
                    OrdenId = ordenId
                };


                // Passing tr lets the update join the caller's transaction, so it commits or rolls
                // back together with that caller's other statements.
                return ADB.Update(query, parametros, tr);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
