/*
 * Reads and writes yearly per-month plan rows in ges_Empresas_clientes_plan_negocio, plus the
 * company's active clients and active cost centres. Every method opens its own connection through
 * AccesoBaseDatos, closes it in finally, and returns a Transaction. On success the Transaction's
 * State is set to Consulta; on any exception only its Message is set. The two lookup methods first
 * count matching rows and run the select only when the count is positive. Editar replaces a plan
 * by flagging the active row with Estado = 0 and then inserting a fresh row, inside one database
 * transaction.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using DAL;
using PPE.Utils;

namespace BL.Gestion
{
    /// <summary>
    /// Holds no fields, so each call stands alone and shares nothing but the database with other
    /// calls.
    /// </summary>
    public class EmpresaClientePlanNegocioBl
    {
        /// <summary>
        /// Returns the active clients linked to company id, mapped into a List&lt;T&gt;, with
        /// RecordsTotal set to the row count.
        /// </summary>
        public Transaction ConsultarClientePorEmpresa<T>(long id)
        {
            var transaccion = new Transaction();
            // Assigned before try so that cnn is definitely assigned when finally passes it to
            // CerrarConexion, even if AbrirConexion throws.
            var cnn = new MySqlConnection();
            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();
                // The three fragments carry no edge spaces, so the interpolation below puts a
                // space between each one.
                string sqlCount = "SELECT COUNT(*)";
                string sql = "FROM ges_clientes cli inner join  ges_empresas_clientes emp on cli.Id = emp.GesClienteId";
                string sqlWhere = "WHERE cli.Estado = 1 AND emp.GesEmpresaId = @id";
                // Yields "SELECT COUNT(*) FROM ges_clientes cli inner join ... WHERE cli.Estado =
                // 1 AND emp.GesEmpresaId = @id", and the select below reuses the same FROM and
                // WHERE.
                string sqlC = $"{sqlCount} {sql} {sqlWhere}";
                Int64 records;
                List<T> tipos = new List<T>();

                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sqlC;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@id", id);
                    // COUNT(*) comes back as a boxed number that is turned into text and parsed,
                    // so a result of 3 becomes 3L.
                    records = Int64.Parse(cmd.ExecuteScalar().ToString());
                }

                // With zero matches the second query is skipped and Result stays an empty list
                // instead of null.
                if (records > 0)
                {
                    // Aliases the id and trade name as Value and Text, the column names the mapper
                    // receives from the reader.
                    string sel = "SELECT cli.Id as Value, cli.NombreComercial as Text  ";
                    string sQuery = $"{sel} {sql} {sqlWhere}";

                    using (var cmd = cnn.CreateCommand())
                    {
                        cmd.CommandText = sQuery;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@id", id);

                        using (var reader = cmd.ExecuteReader())
                        {
                            tipos = Utils.AutoMapperList<T>(reader);
                        }
                    }
                }

                // Replaces the empty Transaction only after both queries succeed, so a failure
                // leaves State at its default with just Message filled.
                transaccion = new Transaction
                {
                    Result = tipos,
                    RecordsTotal = records,
                    State = TransactionState.Consulta
                };

            }
            catch (Exception ex)
            {
                // The exception is swallowed; callers must check Message and State, not catch
                // errors.
                transaccion.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }

            return transaccion;
        }

        /// <summary>
        /// Same count-then-select flow as the client lookup, applied to the company's active cost
        /// centres.
        /// </summary>
        public Transaction ConsultarCentroCostoPorEmpresa<T>(long id)
        {
            var transaccion = new Transaction();
            var cnn = new MySqlConnection();
            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();
                string sqlCount = "SELECT COUNT(*)";
                string sql = "FROM ges_empresas_centros_costo ";
                // The unqualified Estado and GesEmpresaId refer to ges_empresas_centros_costo, the
                // only table in this FROM.
                string sqlWhere = "WHERE Estado = 1 AND GesEmpresaId = @id";
                string sqlC = $"{sqlCount} {sql} {sqlWhere}";
                Int64 records;
                List<T> tipos = new List<T>();

                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sqlC;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@id", id);
                    records = Int64.Parse(cmd.ExecuteScalar().ToString());
                }

                if (records > 0)
                {
                    // Maps the cost centre's Id and Nombre to Value and Text, the same shape as
                    // the client lookup.
                    string sel = "SELECT Id as Value, Nombre as Text  ";
                    string sQuery = $"{sel} {sql} {sqlWhere}";

                    using (var cmd = cnn.CreateCommand())
                    {
                        cmd.CommandText = sQuery;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@id", id);

                        using (var reader = cmd.ExecuteReader())
                        {
                            tipos = Utils.AutoMapperList<T>(reader);
                        }
                    }
                }

                transaccion = new Transaction
                {
                    Result = tipos,
                    RecordsTotal = records,
                    State = TransactionState.Consulta
                };

            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }

            return transaccion;
        }


        /// <summary>
        /// Fetches the active plan row for one company, client, cost centre and year and maps it
        /// into a single T. RecordsTotal is not set here.
        /// </summary>
        public Transaction Listar<T>(long empresaId, Int64 anio, long centroCostoId, long clienteId)
        {
            var transaccion = new Transaction();
            var cnn = new MySqlConnection();
            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();
                T plan;
                // All four keys plus Estado=1 must match, so after Editar only the newly inserted
                // row is returned, never the row it set to Estado = 0.
                string sqlQuery = $"SELECT EmpresaId,UsuarioId,ClienteId,CentroCostoId,Enero,Febrero,Marzo,Abril,Mayo,Junio,Julio,Agosto,Septiembre,Octubre,Noviembre,Diciembre,Anio FROM ges_Empresas_clientes_plan_negocio " +
                                            $" WHERE Estado=1 AND EmpresaId = @id AND ClienteId=@clienteId AND CentroCostoId=@centroCosto AND  Anio=@anio ";
                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sqlQuery;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@id", empresaId);
                    cmd.Parameters.AddWithValue("@clienteId", clienteId);
                    cmd.Parameters.AddWithValue("@centroCosto", centroCostoId);
                    cmd.Parameters.AddWithValue("@anio", anio);

                    using (var reader = cmd.ExecuteReader())
                    {
                        // Uses the single-object mapper rather than the list mapper, so Result
                        // holds one T and not a collection.
                        plan= Utils.AutoMapper<T>(reader);
                    }
                }

                transaccion = new Transaction
                {
                    Result = plan,
                    State = TransactionState.Consulta
                };

            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }

            return transaccion;
        }

        /// <summary>
        /// Inserts a plan row from a dynamic model whose members are resolved at run time. A
        /// missing member throws when it is read and ends up as the Message.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            var transaccion = new Transaction();
            var cnn = new MySqlConnection();
            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();
                // Estado is not in the column list, so its value comes from the table definition.
                string sqlQuery = $"INSERT INTO ges_Empresas_clientes_plan_negocio  (EmpresaId,ClienteId,CentroCostoId,Enero,Febrero,Marzo,Abril,Mayo,Junio,Julio, Agosto,Septiembre,Octubre,Noviembre,Diciembre,Anio) VALUES (@EmpresaId,@ClienteId,@CentroCostoId,@Enero,@Febrero,@Marzo,@Abril,@Mayo,@Junio,@Julio,@Agosto, @Septiembre,@Octubre,@Noviembre,@Diciembre,@Anio)";

                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sqlQuery;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@EmpresaId", model.EmpresaId);
                    cmd.Parameters.AddWithValue("@ClienteId", model.ClienteId);
                    cmd.Parameters.AddWithValue("@CentroCostoId", model.CentroCostoId);
                    cmd.Parameters.AddWithValue("@Enero", model.Enero);
                    cmd.Parameters.AddWithValue("@Febrero", model.Febrero);
                    cmd.Parameters.AddWithValue("@Marzo", model.Marzo);
                    cmd.Parameters.AddWithValue("@Abril", model.Abril);
                    cmd.Parameters.AddWithValue("@Mayo", model.Mayo);
                    cmd.Parameters.AddWithValue("@Junio", model.Junio);
                    cmd.Parameters.AddWithValue("@Julio", model.Julio);
                    cmd.Parameters.AddWithValue("@Agosto", model.Agosto);
                    cmd.Parameters.AddWithValue("@Septiembre", model.Septiembre);
                    cmd.Parameters.AddWithValue("@Octubre", model.Octubre);
                    cmd.Parameters.AddWithValue("@Noviembre", model.Noviembre);
                    cmd.Parameters.AddWithValue("@Diciembre", model.Diciembre);                    
                    cmd.Parameters.AddWithValue("@Anio", model.Anio);


                    // State and the success message are set only when at least one row was
                    // inserted; with zero rows the Transaction keeps its defaults.
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        transaccion.State = TransactionState.Consulta;
                        transaccion.Message = "Transacción finalizada correctamente.";
                    }
                }

            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }

            return transaccion;
        }

        /// <summary>
        /// Replaces a plan by deactivating the current active row for the model's keys and
        /// inserting the model's values as a new row. Both steps commit together or roll back
        /// together.
        /// </summary>
        public Transaction Editar(long id, dynamic model)
        {
            var transaccion = new Transaction();
            var cnn = new MySqlConnection();
            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();
                // The same connection runs both statements so they belong to the one transaction
                // opened here.
                using (var transaction = cnn.BeginTransaction())
                {
                    try
                    {
                        using (var cmd = cnn.CreateCommand())
                        {
                            cmd.Transaction = transaction;
                            // A soft delete: rows are flagged Estado = 0 rather than removed,
                            // which keeps earlier plans in the table while queries filtering on
                            // Estado = 1 ignore them.
                            string sqlDelete = $"UPDATE ges_Empresas_clientes_plan_negocio SET Estado = 0 " +
                                                $" WHERE Estado = 1 AND EmpresaId = @id AND ClienteId = @clienteId " +
                                                $"  AND CentroCostoId = @centroCosto AND  Anio=@anio ";
                            cmd.CommandText = sqlDelete;
                            cmd.Prepare();
                            cmd.Parameters.AddWithValue("@id", model.EmpresaId);
                            cmd.Parameters.AddWithValue("@clienteId", model.ClienteId);
                            cmd.Parameters.AddWithValue("@centroCosto", model.CentroCostoId);
                            cmd.Parameters.AddWithValue("@anio", model.Anio);


                            // The affected-row count is not checked, so editing a plan that has no
                            // active row still inserts a new one.
                            cmd.ExecuteNonQuery();
                        }

                        // Same insert as Crear, reusing the model's keys so the new row takes the
                        // place of the one just deactivated.
                        string sqlQuery = $"INSERT INTO ges_Empresas_clientes_plan_negocio  (EmpresaId,ClienteId,CentroCostoId,Enero,Febrero,Marzo,Abril,Mayo,Junio,Julio, Agosto,Septiembre,Octubre,Noviembre,Diciembre,Anio) VALUES (@EmpresaId,@ClienteId,@CentroCostoId,@Enero,@Febrero,@Marzo,@Abril,@Mayo,@Junio,@Julio,@Agosto, @Septiembre,@Octubre,@Noviembre,@Diciembre,@Anio)";

                        using (var cmd = cnn.CreateCommand())
                        {
                            cmd.CommandText = sqlQuery;
                            cmd.Prepare();
                            cmd.Parameters.AddWithValue("@EmpresaId", model.EmpresaId);
                            cmd.Parameters.AddWithValue("@ClienteId", model.ClienteId);
                            cmd.Parameters.AddWithValue("@CentroCostoId", model.CentroCostoId);
                            cmd.Parameters.AddWithValue("@Enero", model.Enero);
                            cmd.Parameters.AddWithValue("@Febrero", model.Febrero);
                            cmd.Parameters.AddWithValue("@Marzo", model.Marzo);
                            cmd.Parameters.AddWithValue("@Abril", model.Abril);
                            cmd.Parameters.AddWithValue("@Mayo", model.Mayo);
                            cmd.Parameters.AddWithValue("@Junio", model.Junio);
                            cmd.Parameters.AddWithValue("@Julio", model.Julio);
                            cmd.Parameters.AddWithValue("@Agosto", model.Agosto);
                            cmd.Parameters.AddWithValue("@Septiembre", model.Septiembre);
                            cmd.Parameters.AddWithValue("@Octubre", model.Octubre);
                            cmd.Parameters.AddWithValue("@Noviembre", model.Noviembre);
                            cmd.Parameters.AddWithValue("@Diciembre", model.Diciembre);
                            cmd.Parameters.AddWithValue("@Anio", model.Anio);

                            cmd.ExecuteNonQuery();
                        }


                        // Commit happens only after both statements ran, so the success state and
                        // message are set only for a completed replace.
                        transaction.Commit();
                        transaccion.State = TransactionState.Consulta;
                        transaccion.Message = "Transacción finalizada correctamente.";

                    }
                    catch (Exception)
                    {
                        // Undoes the deactivation if the insert fails, then rethrows so the outer
                        // catch copies the message into the Transaction.
                        transaction.Rollback();
                        throw;
                    }
                }



            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }

            return transaccion;
        }

    }
}
