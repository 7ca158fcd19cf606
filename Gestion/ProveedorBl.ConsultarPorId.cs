/*
 * Loads one supplier by id into a caller-chosen type T, attaches its linked companies as a list of
 * E, and wraps the outcome in a Transaction. One connection is opened and shared by three queries
 * run in order: the supplier row, a count of linked companies, and the company details, which run
 * only when that count is positive. Errors are not thrown to the caller; they are returned as the
 * transaction message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PPE.Utils;
using MySql.Data.MySqlClient;
using DAL;

namespace BL.Gestion
{
    public partial class ProveedorBl
    {
        /// <summary>
        /// Metodo que consulta un proveedor
        /// </summary>
        public Transaction ConsultarProveedorPorId<T, E>(long id, bool forEditar = false)
        {
            var transaction = new Transaction();
            dynamic conexion = null;
            try
            {
                dynamic proveedor = null;
                conexion = AccesoBaseDatos.AbrirConexion();
                // When forEditar is true the query returns country, department and city ids for
                // form editing; otherwise it returns their names for display. The LEFT JOINs still
                // return a supplier that has no city. The founding date comes back as a dd/mm/yyyy
                // string.
                string query = forEditar ? " SELECT gp.Id as Id, gp.NombreComercial AS NombreComercial, gp.NombreLegal AS NombreLegal, gp.Nit AS Nit, gp.Direccion AS Direccion, gp.Telefono AS Telefono, gp.Correo AS Correo," +
                                           "  pd.ParPaisId AS ParPaisId, pc.ParDeptoId AS ParDepartamentoId, gp.ParCiudadId AS ParCiudadId, gp.CorreoGerente, DATE_FORMAT(gp.FechaConstitucion, '%d/%m/%Y') as FechaConstitucion " +
                                           "FROM ges_proveedores gp " +
                                           "LEFT JOIN par_ciudades pc ON pc.Id = gp.ParCiudadId " +
                                           "LEFT JOIN par_deptos pd ON pd.Id = pc.ParDeptoId " +
                                           "LEFT JOIN par_paises pp ON pp.Id = pd.ParPaisId " +
                                           "WHERE gp.Id = @Id LIMIT 1; "
                                           :
                                           "SELECT gp.Id as Id, gp.NombreComercial AS NombreComercial, gp.NombreLegal AS NombreLegal, gp.Nit AS Nit, gp.Direccion AS Direccion, gp.Telefono AS Telefono, gp.Correo AS Correo, pp.Nombre AS Pais, pd.Nombre AS Departamento, pc.Nombre AS Ciudad, gp.CorreoGerente, DATE_FORMAT(gp.FechaConstitucion, '%d/%m/%Y') as FechaConstitucion " +
                                           "FROM ges_proveedores gp " +
                                           "LEFT JOIN par_ciudades pc ON pc.Id = gp.ParCiudadId " +
                                           "LEFT JOIN par_deptos pd ON pd.Id = pc.ParDeptoId " +
                                           "LEFT JOIN par_paises pp ON pp.Id = pd.ParPaisId " +
                                           "WHERE gp.Id = @Id LIMIT 1";

                // The connection is dynamic, so CreateCommand and the parameter calls are resolved
                // at run time.
                using (var cmd = conexion.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id", id);
                    using (var reader = cmd.ExecuteReader())
                        proveedor = Utils.AutoMapper<T>(reader);
                }

                //Se obtiene el total de empresas que tiene este proveedor
                string from = "SELECT COUNT(*)";
                // The join and filter are shared by the count query and the list query, so both
                // match the same rows. Links whose company row is missing are excluded by the
                // INNER JOIN.
                string join = "FROM ges_empresas_proveedores gep INNER JOIN ges_empresas ge ON ge.Id = gep.GesEmpresaId";
                string where = "WHERE gep.GesProveedorId = @ProveedorId ";
                string queryEmpresas = from + " " + join + " " + where;

                int cantidadEmpresasProveedor;
                using (var cmd = conexion.CreateCommand())
                {
                    cmd.CommandText = queryEmpresas;
                    cmd.Parameters.AddWithValue("@ProveedorId", id);
                    // The scalar is converted to int through its string form.
                    cantidadEmpresasProveedor = int.Parse(cmd.ExecuteScalar().ToString());
                }

                //Si el proveedor tiene mas de 0 empresas, realiza la consulta
                if (cantidadEmpresasProveedor > 0)
                {
                    // The status is 'ACTIVO' only when Estado is 1. Any other value, including
                    // NULL, gives 'INACTIVO'.
                    var listaEmpresasDelProveedor = new List<E>();
                    string selectEmpresas = "SELECT ge.NombreComercial AS NombreEmpresa, gep.DiaPago,CASE WHEN gep.Estado= 1 THEN 'ACTIVO' ELSE 'INACTIVO' END AS DescripcionEstado ";
                    string queryEmpresas_Proveedores = selectEmpresas + " " + join + " " + where;

                    using (var cmd = conexion.CreateCommand())
                    {
                        cmd.CommandText = queryEmpresas_Proveedores;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@ProveedorId", id);
                        using (var reader = cmd.ExecuteReader())
                            listaEmpresasDelProveedor = Utils.AutoMapperList<E>(reader);
                    }

                    // The member is resolved at run time on T, so T needs an Empresas member that
                    // accepts a List<E>. When the count is 0 this step is skipped and Empresas is
                    // not set here.
                    proveedor.Empresas = listaEmpresasDelProveedor;
                }

                // The transaction is replaced with one holding the result and the Ok state only
                // after every query has finished.
                transaction = new Transaction
                {
                    Result = proveedor,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                // On any exception, the transaction created at the start is returned with only its
                // message set.
                transaction.Message = ex.Message;
            }
            finally
            {
                // The null check covers failures in AbrirConexion, where no connection exists to
                // close.
                if (conexion != null)
                    conexion.Close();
            }

            return transaction;
        }
    }
}
