/*
 * Provides database access for a provider's associations: it checks whether an active
 * provider-service link exists, switches the state of a company-provider association, and lists a
 * provider's company associations one page at a time. Each method opens its own connection through
 * AccesoBaseDatos and closes it in finally, so no connection is shared between calls. The two
 * instance methods report the outcome in a Transaction instead of throwing, while ExisteAsociacion
 * lets exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using PPE.Utils;
using static PPE.Utils.Utils;
using DAL;


namespace BL.Gestion
{
    public partial class ProveedorBl
    {
        /// <summary>
        /// Counts rows with Estado = 1 that match both ids, so duplicate active links still give
        /// true. Errors propagate after finally closes the connection.
        /// </summary>
        public static bool ExisteAsociacion(long servicioId, long proveedorId)
        {
            //Declaración de variables:
            dynamic cnn = null;
            try
            {
                //Conexion a la base de datos:
                cnn = AccesoBaseDatos.AbrirConexion();
                //Declaración de variable
                string sql = @"SELECT Count(*) FROM ges_proveedores_servicios WHERE Estado = 1 AND ParProveedorServicioId = @ServicioId AND GesProveedorId = @ProveedorId";
                int result = 0;
                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@ServicioId", servicioId);
                    cmd.Parameters.AddWithValue("@ProveedorId", proveedorId);


                    result = int.Parse(cmd.ExecuteScalar().ToString());
                }
                return result > 0;
            }
            finally
            {
                //Cirrar conexión:
                AccesoBaseDatos.CerrarConexion(cnn);
            }
        }

        /// <summary>
        /// Model members are resolved at runtime: it needs Id and a boolean Estado, and a missing
        /// or mistyped member throws inside the try, so the catch below handles it.
        /// </summary>
        public Transaction CambiarEstadoAsociacion(dynamic model)
        {
            Transaction result = new Transaction();
            //Declaración de variables:
            MySqlConnection cnn = new MySqlConnection();
            try
            {
                //Conexion a la base de datos:
                cnn = AccesoBaseDatos.AbrirConexion();

                //Declaración de variable
                string sql = "UPDATE ges_empresas_proveedores SET Estado = @Estado WHERE Id = @id ";

                //Asignación e inicialización de Command
                using (var cmd = cnn.CreateCommand())
                {
                    //Asignación de consulta en Command
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    //Parameters:
                    cmd.Parameters.AddWithValue("@Id", model.Id);
                    // Estado is stored as 1 or 0, so only true and false can reach the column.
                    cmd.Parameters.AddWithValue("@Estado", model.Estado ? 1 : 0);

                    // Success is reported even when no row has that Id, because the number of
                    // affected rows is never checked.
                    cmd.ExecuteReader();

                    result = new Transaction
                    {
                        State = TransactionState.Ok,
                        Message = "Transacción finalizada correctamente."
                    };
                }
            }
            catch (Exception e)
            {
                // Only Message is filled in here, on the Transaction created at the start, so
                // State is not set to Ok.
                result.Message = e.Message;

            }
            finally
            {
                //Cirrar conexión:
                AccesoBaseDatos.CerrarConexion(cnn);
            }
            return result;
        }

        /// <summary>
        /// Rows are mapped into T by column name (Estado, NombreEmpresa, DiaPago, EmpresaId,
        /// AsociacionId). The request supplies ORDER BY and LIMIT text that is appended to the
        /// query.
        /// </summary>
        public Transaction ListarAsociacionEmpresasProveedor<T>(long proveedorId, RequestDT request)
        {
            Transaction result = new Transaction();
            //Declaración de variables:
            MySqlConnection cnn = new MySqlConnection();
            try
            {
                //Conexion a la base de datos:
                cnn = AccesoBaseDatos.AbrirConexion();

                string sql = "SELECT COUNT(*) ";
                string sqlFrom = " FROM ges_empresas_proveedores pro INNER JOIN ges_empresas emp ON pro.GesEmpresaId = emp.Id";
                string sqlWhere = " WHERE pro.GesProveedorId = @ProveedorId";
                string sqlSearch = request.search.value;

                // The count ignores Estado, so it covers every association of the provider, before
                // any paging.
                sql = sql + " " + sqlFrom + " " + sqlWhere;

                int totalRecords;
                List<T> lst = new List<T>();


                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();

                    //Parameters:
                    cmd.Parameters.AddWithValue("@ProveedorId", proveedorId);


                    totalRecords = Convert.ToInt32(cmd.ExecuteScalar());
                }

                // With zero matches, the page query is skipped and an empty list is returned with
                // RecordsTotal 0.
                if (totalRecords > 0)
                {
                    string sqlSelect = "SELECT pro.Estado,emp.NombreComercial AS NombreEmpresa,pro.DiaPago,emp.Id AS EmpresaId,pro.Id AS AsociacionId ";

                    string sqlLimitos = request.SqlLimit;
                    string sqlOrder = request.SqlOrder;

                    // The FROM and WHERE parts are reused from the count so that the total and the
                    // page describe the same rows. SqlOrder and SqlLimit must be valid clauses or
                    // empty.
                    sql = sqlSelect + " " + sqlFrom + " " + sqlWhere + " " + sqlOrder + " " + sqlLimitos;
                    using (var cmd = cnn.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        cmd.Prepare();

                        cmd.Parameters.AddWithValue("@ProveedorId", proveedorId);

                        using (var rdr = cmd.ExecuteReader())
                        {
                            lst = Utils.AutoMapperList<T>(rdr);
                        }
                    }
                }

                // For example, 25 associations with a limit of 10 give RecordsTotal 25 and at most
                // 10 items in Result.
                result = new Transaction
                {
                    Result = lst,
                    RecordsTotal = totalRecords,
                    State = TransactionState.Ok
                };
            }
            catch (Exception e)
            {
                result.Message = e.Message;

            }
            finally
            {
                //Cirrar conexión:
                DAL.AccesoBaseDatos.CerrarConexion(cnn);
            }
            return result;
        }

    }
}
