/*
 * Reads and adds client rate entries tied to a company, each method opening its own MySQL
 * connection through AccesoBaseDatos and closing it in finally. Listar runs a count and then, only
 * when rows exist, a paged select with the same joins and filter, mapping the reader into a list
 * of T. Crear inserts a single row built from a dynamic model. Both report through a Transaction
 * whose Message holds the exception text on failure.
 */
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;
using System;
using System.Collections.Generic;

namespace BL.Gestion
{
    public class EmpresaClienteTarifarioBl
    {
        public Transaction Listar<T>(long empresaId, RequestDT request)
        {
            Transaction result = new Transaction();
            // A placeholder connection gives finally something to close even if AbrirConexion
            // throws.
            MySqlConnection cnn = new MySqlConnection();
            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();
                string sqlCount = "SELECT COUNT(*)";
                string sql = "FROM ges_clientes_tarifario gct " +
                             "INNER JOIN ges_clientes gc ON gc.Id = gct.GesClienteId " +
                             "INNER JOIN ges_empresas_clientes gec ON gec.GesClienteId = gc.Id ";
                string where = "WHERE gec.GesEmpresaId = @EmpresaId AND gct.Estado = 1";
                string search = request.search.value;
                // The clause is added for any non-null value, including empty, where %% matches
                // every non-null Nombre or Tarifa.
                if (search != null)
                {
                    where += " AND ( gct.Nombre LIKE @search OR gct.Tarifa LIKE @search )";
                }
                string finalQueryCount = $"{sqlCount} {sql} {where}";
                long recordsTotal;
                List<T> list = new List<T>();
                using (MySqlCommand myCommandCount = cnn.CreateCommand())
                {
                    myCommandCount.CommandText = finalQueryCount;
                    myCommandCount.Prepare();
                    myCommandCount.Parameters.AddWithValue("@search", $"%{search}%");
                    myCommandCount.Parameters.AddWithValue("@EmpresaId", empresaId);
                    // ExecuteScalar returns the count as an object, so it is turned into text and
                    // parsed as long.
                    recordsTotal = long.Parse(myCommandCount.ExecuteScalar().ToString());
                }
                if (recordsTotal > 0)
                {
                    string sqlSelect = "SELECT gct.Id, gct.Nombre, gct.Tarifa, gct.GesClienteId, gc.NombreComercial ";
                    int length = request.length;
                    int start = request.start;
                    // For example, length 10 and start 20 give LIMIT 10 OFFSET 20, rows 21 to 30
                    // of the filtered set.
                    string limit = $"LIMIT {length} OFFSET {start}";
                    string finalQuery = $"{sqlSelect} {sql} {where} {limit}";
                    using (MySqlCommand myCommand = cnn.CreateCommand())
                    {
                        myCommand.CommandText = finalQuery;
                        myCommand.Prepare();
                        myCommand.Parameters.AddWithValue("@search", $"%{search}%");
                        myCommand.Parameters.AddWithValue("@EmpresaId", empresaId);
                        using (MySqlDataReader reader = myCommand.ExecuteReader())
                        {
                            // Mapping happens inside the reader's using block, so the list is
                            // complete before the reader is disposed.
                            list = Utils.AutoMapperList<T>(reader);
                        }
                    }
                }
                // A fresh Transaction replaces result here; an exception before this point writes
                // its message onto the first one instead.
                result = new Transaction
                {
                    Result = list,
                    RecordsTotal = recordsTotal,
                    State = TransactionState.Ok
                };
            }
            catch (System.Exception e)
            {
                result.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }
            return result;
        }

        /// <summary>
        /// Model members are resolved at run time, so a model lacking Nombre, Tarifa or ClienteId
        /// throws and ends up in Message.
        /// </summary>
        public Transaction Crear<T>(long empresaId, dynamic model)
        {
            Transaction result = new Transaction();
            MySqlConnection cnn = new MySqlConnection();
            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();
                string finalQuery = "INSERT INTO ges_clientes_tarifario (Nombre, Tarifa, GesClienteId) VALUES (@Nombre, @Tarifa, @GesClienteId)";
                using (MySqlCommand myCommand = cnn.CreateCommand())
                {
                    myCommand.CommandText = finalQuery;
                    myCommand.Prepare();
                    myCommand.Parameters.AddWithValue("@Nombre", model.Nombre);
                    myCommand.Parameters.AddWithValue("@Tarifa", model.Tarifa);
                    // ClienteId on the model fills the GesClienteId column.
                    myCommand.Parameters.AddWithValue("@GesClienteId", model.ClienteId);

                    // Only a positive affected-row count sets Ok and the success message; zero
                    // rows leaves the result as created.
                    if (myCommand.ExecuteNonQuery() > 0)
                    {
                        result.State = TransactionState.Ok;
                        result.Message = "Transacción finalizada correctamente.";
                    }
                }
            }
            catch (System.Exception e)
            {
                result.Message = e.Message;
            }
            finally
            {
                // The connection is closed whether the insert succeeded, affected nothing or
                // threw.
                AccesoBaseDatos.CerrarConexion(cnn);
            }
            return result;
        }
    }
}
