/*
 * Reads and updates provider data in MySQL: the link between a provider and a company, and the
 * services a provider has. Each method opens its own connection through AccesoBaseDatos, runs one
 * or two commands, and closes the connection in a finally block. The methods that return a
 * Transaction mark success with the Commited state and report failure through the exception
 * message. ExisteAsociacionEmpresaProveedor lets exceptions reach the caller. Rows are removed by
 * setting Estado to 0, and every query here only reads rows where Estado is 1.
 */
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;
using System;
using System.Collections.Generic;

namespace BL.Gestion
{
    public partial class ProveedorBl
    {
        /// <summary>
        /// Counts the active rows that link provider id with company empresaId, and returns true
        /// when at least one exists. Database errors are not caught here, so they reach the caller
        /// after the connection is closed.
        /// </summary>
        public static bool ExisteAsociacionEmpresaProveedor(long empresaId, long id)
        {
            // Declared before the try block so the finally block can still reach it; being
            // dynamic, its member calls are resolved at runtime.
            dynamic cnn = null;

            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();

                string query = "SELECT Count(*) FROM ges_empresas_proveedores WHERE " +
                                " Estado = 1 AND GesProveedorId=@Id AND GesEmpresaId=@EmpresaId ";

                int numero = 0;
                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = query;

                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@EmpresaId", empresaId);
                    cmd.Parameters.AddWithValue("@Id", id);
                    // ExecuteScalar returns the COUNT value, which is turned into text and then
                    // parsed into an int.
                    numero = int.Parse(cmd.ExecuteScalar().ToString());
                }
                return numero > 0;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }
        }

        /// <summary>
        /// Sets the payment day of one company–provider link, chosen by its row Id.
        /// </summary>
        public PPE.Utils.Transaction EditarAsociacionEmpresaProveedor(dynamic model)
        {
            PPE.Utils.Transaction tran = new PPE.Utils.Transaction();

            MySqlConnection cnn = new MySqlConnection();

            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();

                string query = "UPDATE ges_empresas_proveedores SET" +
                                                        " DiaPago = @DiaPago " +
                                                       " WHERE Id = @id ";
                using (MySqlCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();
                    //Pasamos los diferentes valores al comando
                    cmd.Parameters.AddWithValue("@Id", model.AsociacionId);
                    // Because model is dynamic, AsociacionId and Dias are looked up at runtime; if
                    // either is missing, an exception is thrown and the catch block below handles
                    // it.
                    cmd.Parameters.AddWithValue("@DiaPago", model.Dias);
                    cmd.ExecuteReader();
                    // Built only after the command has run without throwing. The number of
                    // affected rows is not checked, so an Id that matches no row still returns
                    // Commited.
                    tran = new PPE.Utils.Transaction()
                    {
                        State = TransactionState.Commited,
                        Message = "Transacción finalizada correctamente."
                    };
                }
            }
            catch (Exception ex)
            {
                // On failure the caller gets the default transaction, carrying only the exception
                // message.
                tran.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }
            //Devolvemos la ransacción
            return tran;
        }

        /// <summary>
        /// Returns one page of a provider's active services, together with the total number of such
        /// services.
        /// </summary>
        public PPE.Utils.Transaction ListarServicios<T>(long proveedorId, RequestDT request)
        {
            PPE.Utils.Transaction tran = new PPE.Utils.Transaction();

            MySqlConnection cnn = new MySqlConnection();


            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();

                string queryCount = "SELECT COUNT(*) ";
                string query1 = " FROM ges_proveedores_servicios ges " +
                                " INNER JOIN par_proveedores_servicios par " +
                                " ON ges.ParProveedorServicioId = par.Id";
                // Both the count query and the page query use this same FROM and WHERE, so the
                // total and the page cover the same rows.
                string where = " WHERE ges.GesProveedorId =  @ProveedorId AND ges.Estado = 1";

                string sqlSearch = request.search.value;

                string queryCountTotal = queryCount + " " + query1 + " " + where;

                int numeroResgistros;
                var result = new List<T>();

                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = queryCountTotal;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@ProveedorId", proveedorId);

                    // This is the total number of matching rows, before any ordering or limit is
                    // applied.
                    numeroResgistros = Convert.ToInt32(cmd.ExecuteScalar());
                }

                // When there are no rows, the page query is skipped and result stays an empty
                // list.
                if (numeroResgistros > 0)
                {

                    string queryResult = "select ges.Id, par.Nombre as Nombre ";
                    string sqlLimit = request.SqlLimit;
                    string sqlOrder = request.SqlOrder;

                    // The order and limit clauses from the request go after the WHERE. For
                    // example, with 25 matching services and a limit of 10, this query returns at
                    // most 10 rows.
                    var sql = queryResult + " " + query1 + " " + where + " " + sqlOrder + " " + sqlLimit;


                    using (var cmd = cnn.CreateCommand())
                    {
                        cmd.CommandText = sql;

                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@ProveedorId", proveedorId);
                        using (var dt = cmd.ExecuteReader())
                        {
                            // Maps the Id and Nombre columns of each row onto a T.
                            result = PPE.Utils.Utils.AutoMapperList<T>((MySqlDataReader)dt);
                        }
                    }
                }

                // RecordsTotal holds the full count, not the page size: 25 in the example above,
                // even though Result holds at most 10 items.
                tran = new PPE.Utils.Transaction()
                {
                    //El método para leer los datos devuelve un object asignamoslo a la propiedad 
                    //resultado de nuestra transacción
                    Result = result,
                    RecordsTotal = numeroResgistros,
                    State = TransactionState.Commited,

                };
            }
            catch (Exception ex)
            {
                tran.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }
            return tran;
        }

        /// <summary>
        /// Marks one provider-service row as inactive instead of deleting it; the paged
        /// ListarServicios then no longer returns it.
        /// </summary>
        public Transaction EliminarAsociacionServicio(long id)
        {
            PPE.Utils.Transaction tran = new PPE.Utils.Transaction();

            MySqlConnection cnn = new MySqlConnection();
            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();

                string query = "UPDATE ges_proveedores_servicios SET" +
                                                        " Estado = 0 " +
                                                        " WHERE Id = @id ";
                using (MySqlCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();
                    //Pasamos los diferentes valores al comando
                    cmd.Parameters.AddWithValue("@Id", id);
                    cmd.ExecuteReader();
                    tran = new PPE.Utils.Transaction()
                    {
                        State = TransactionState.Commited,
                        Message = "Transacción finalizada correctamente."
                    };
                }
            }
            catch (Exception ex)
            {
                tran.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }
            //Devolvemos la ransacción
            return tran;
        }

        /// <summary>
        /// Lists the whole catalogue of active services, not limited to one provider, with no
        /// paging.
        /// </summary>
        public PPE.Utils.Transaction ListarServicios<T>()
        {
            PPE.Utils.Transaction tran = new PPE.Utils.Transaction();

            MySqlConnection cnn = new MySqlConnection();

            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();

                // The columns are renamed Value and Text, so T receives them through members with
                // those names.
                string queryServicio = "SELECT Id AS Value,Nombre AS Text " +
                                        " FROM par_proveedores_servicios" +
                                        " WHERE Estado = 1";

                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = queryServicio;
                    cmd.Prepare();

                    var listaResult = new List<T>();

                    using (var dt = cmd.ExecuteReader())
                    {
                        listaResult = PPE.Utils.Utils.AutoMapperList<T>((MySqlDataReader)dt);
                    }
                    tran = new PPE.Utils.Transaction()
                    {
                        Result = listaResult,
                        State = TransactionState.Commited,

                    };
                }
            }
            catch (Exception ex)
            {
                tran.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }
            return tran;
        }
    }
}
