/*
 * Reads and writes payroll records (ges_nominas) and their per-document detail rows
 * (ges_nominas_datos) in MySQL for one company. Each public operation opens its own connection
 * through AccesoBaseDatos and releases it in a finally block. It reports its outcome in a
 * Transaction: State is set to Ok on success, and Message carries the exception text on failure.
 * Deletion only sets Estado to 0, so every read and the duplicate check filter on Estado = 1.
 * Crear calls ExisteNomina before writing anything, and it writes the header and all detail rows
 * inside a single database transaction.
 */
using System;
using System.Collections.Generic;
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;

namespace BL.Gestion
{
    
    /// <summary>
    /// Stateless class: no fields are shared, so instances can be created per call.
    /// </summary>
    public class NominaBl
    {
        /// <summary>
        /// Retorna la lista de nominas de una empresa.
        /// </summary>
        /// <param name="empresaId"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        public Transaction Listar<T>(long empresaId, RequestDT request)
        {
            // Starts without State Ok, so an exception leaves the caller with only Message set.
            var result = new Transaction();
            // Placeholder connection so the finally block always has a non-null object to close,
            // even if AbrirConexion throws.
            var accesoBaseDatos = new MySqlConnection();

            try
            {
                accesoBaseDatos = AccesoBaseDatos.AbrirConexion();
                var rol = "SELECT COUNT(*)";
                var from = "FROM ges_nominas";
                // Only active records (Estado = 1) are listed; soft-deleted ones from Eliminar are
                // hidden.
                var where = "WHERE GesEmpresaId = @EmpresaId AND Estado = 1 ";

                var search = request.search.value;

                // The search text matches either Ano or Mes as a substring; for example "20"
                // matches year "2023" and month "20" alike.
                if (!string.IsNullOrEmpty(search))
                    where += " AND ( Ano LIKE @Search OR Mes LIKE @Search  )";

                // The count query and the page query share from and where, so RecordsTotal
                // reflects the filtered total rather than the page size.
                var query = rol + " " + from + " " + where;

                int recordsTotal;

                var user = new List<T>();

                using (var selectCommand = accesoBaseDatos.CreateCommand())
                {
                    selectCommand.CommandText = query;
                    selectCommand.Prepare();

                    selectCommand.Parameters.AddWithValue("@EmpresaId", empresaId);
                    // The @Search parameter is added even when search is empty; the query then
                    // simply doesn't reference it.
                    selectCommand.Parameters.AddWithValue("@Search", "%" + search + "%");

                    recordsTotal = Convert.ToInt32(selectCommand.ExecuteScalar().ToString());
                }

                // The page query is skipped when nothing matches, and Result is then the empty
                // list created above.
                if (recordsTotal > 0)
                {
                    var select = "SELECT Id, Ano, Mes";
                    var limit = request.SqlLimit;
                    var order = request.SqlOrder;

                    // Order and limit come preformatted from the request and are appended after
                    // the filter, giving the requested page of the filtered set.
                    var search_user_list = select + " " + from + " " + where + " " + order + " " + limit;

                    using (var selectCommand = accesoBaseDatos.CreateCommand())
                    {
                        selectCommand.CommandText = search_user_list;
                        selectCommand.Prepare();

                        selectCommand.Parameters.AddWithValue("@EmpresaId", empresaId);
                        selectCommand.Parameters.AddWithValue("@Search", "%" + search + "%");

                        using (var reader = selectCommand.ExecuteReader())
                        {
                            // Columns Id, Ano and Mes are mapped onto T by Utils.AutoMapperList.
                            user = Utils.AutoMapperList<T>(reader);
                        }
                    }
                }
                result = new Transaction
                {
                    Result= user,
                    RecordsTotal = recordsTotal,
                    State = TransactionState.Ok
                };
                
            }
            catch (Exception e)
            {
                result.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(accesoBaseDatos);
            }

            return result;
        }

        /// <summary>
        /// Registrar nomina
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public Transaction Crear(dynamic model)
        {
            var result = new Transaction();
            var accesoBaseDatos = new MySqlConnection();

            try
            {
                // The duplicate check runs on its own connection before any write. An existing
                // active payroll for the same year, month and company returns here without State
                // Ok. Records soft-deleted by Eliminar don't block a new one.
                if (ExisteNomina(model.Ano, model.Mes, model.EmpresaId))
                {
                    result.Message = "La nomina de este año y mes ya se encuentra registrada.";
                    return result;
                }

                accesoBaseDatos = AccesoBaseDatos.AbrirConexion();

                // Header and detail inserts share this transaction, so a failure on any detail row
                // undoes the header too.
                var transaction = accesoBaseDatos.BeginTransaction();

                try
                {

                    long newId;
                    var nomina =
                        "INSERT INTO ges_nominas (GesEmpresaId, Ano, Mes, RutaArchivo, NombreArchivo) VALUES (@EmpresaId, @Ano, @Mes, @RutaArchivo, @NombreArchivo)";

                    using (var insert = accesoBaseDatos.CreateCommand())
                    {
                        insert.Transaction = transaction;
                        insert.CommandText = nomina;

                        insert.Prepare();

                        insert.Parameters.AddWithValue("@EmpresaId", model.EmpresaId);
                        insert.Parameters.AddWithValue("@Ano", model.Ano);
                        insert.Parameters.AddWithValue("@Mes", model.Mes);
                        insert.Parameters.AddWithValue("@RutaArchivo", model.RutaArchivo);
                        insert.Parameters.AddWithValue("@NombreArchivo", model.NombreArchivo);
                        insert.ExecuteNonQuery();

                        // The generated header id links each detail row below to this payroll.
                        newId = insert.LastInsertedId;
                    }

                    // A non-positive id means no usable header row exists; rolling back and
                    // returning still passes through the outer finally, which closes the
                    // connection.
                    if(newId <= 0)
                    {
                        transaction.Rollback();
                        result.Message = "Ocurrio un error al intentar guardar la nomina.";
                        return result;
                    }

                    // One detail row is inserted per item in model.Datos. With three items, the
                    // transaction holds one header and three detail rows. If the third insert
                    // fails, all four rows are undone.
                    foreach (var item in model.Datos)
                    {
                        var nominaDatos =
                            "INSERT INTO ges_nominas_datos (GesNominaId, Documento, SalarioBase, BeneficioNoPrestacional, BonoAlimentacion, Otros, Liquidacion, Indemnizacion, DiasVacaciones) VALUES (@NominaId, @Documento, @SalarioBase, @BeneficioNoPrestacional, @BonoAlimentacion, @Otros, @Liquidacion, @Indemnizacion, @DiasVacaciones)";

                        using (var insertUserDelete = accesoBaseDatos.CreateCommand())
                        {
                            insertUserDelete.Transaction = transaction;
                            insertUserDelete.CommandText = nominaDatos;

                            insertUserDelete.Prepare();

                            insertUserDelete.Parameters.AddWithValue("@NominaId", newId);
                            insertUserDelete.Parameters.AddWithValue("@Documento", item.Documento);
                            insertUserDelete.Parameters.AddWithValue("@SalarioBase", item.SalarioBase);
                            insertUserDelete.Parameters.AddWithValue("@BeneficioNoPrestacional", item.BeneficioNoPrestacional);
                            insertUserDelete.Parameters.AddWithValue("@BonoAlimentacion", item.BonoAlimentacion);
                            insertUserDelete.Parameters.AddWithValue("@Otros", item.Otros);
                            insertUserDelete.Parameters.AddWithValue("@Liquidacion", item.Liquidacion);
                            insertUserDelete.Parameters.AddWithValue("@Indemnizacion", item.Indemnizacion);
                            insertUserDelete.Parameters.AddWithValue("@DiasVacaciones", item.DiasVacaciones);
                            insertUserDelete.ExecuteNonQuery();
                        }
                    }

                    // Committing only after every detail insert has succeeded keeps payrolls from
                    // being stored with partial data.
                    transaction.Commit();

                    result.Message = "Transacción realizada correctamente.";
                    result.State = TransactionState.Ok;
                }
                catch (Exception)
                {
                    // Rolls back here, then rethrows so the outer catch records the message and
                    // the finally closes the connection.
                    transaction.Rollback();
                    throw;
                }
            }
            catch (Exception e)
            {
                // Also catches exceptions thrown by ExisteNomina, which has no catch of its own.
                result.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(accesoBaseDatos);
            }

            return result;
        }

        /// <summary>
        /// Consultar el archivo de una nomina
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public Transaction ConsultarArchivo<T>(long id)
        {
            var result = new Transaction();
            var accesoBaseDatos = new MySqlConnection();

            try
            {
                accesoBaseDatos = AccesoBaseDatos.AbrirConexion();

                // Returns nothing for a soft-deleted payroll because of the Estado = 1 filter;
                // LIMIT 1 keeps the reader to at most one row for the mapper.
                var query = "SELECT RutaArchivo, NombreArchivo FROM ges_nominas WHERE Id = @Id AND Estado = 1 LIMIT 1";

                T archivo;

                using (var selectCommand = accesoBaseDatos.CreateCommand())
                {
                    selectCommand.CommandText = query;
                    selectCommand.Prepare();
                    selectCommand.Parameters.AddWithValue("@Id", id);

                    using (var reader = selectCommand.ExecuteReader())
                    {
                        // Maps RutaArchivo and NombreArchivo onto T; the file itself is not read
                        // here, only its stored path and name.
                        archivo = Utils.AutoMapper<T>(reader);
                    }
                }

                // State becomes Ok once the query runs without an exception, whatever the mapper
                // produced.
                result.Result = archivo;
                result.State = TransactionState.Ok;
            }
            catch (Exception e)
            {
                result.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(accesoBaseDatos);
            }

            return result;
        }

        /// <summary>
        /// Eliminar nomina de una empresa.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public Transaction Eliminar(long id)
        {
            var result = new Transaction();
            var accesoBaseDatos = new MySqlConnection();

            try
            {
                accesoBaseDatos = AccesoBaseDatos.AbrirConexion();

                // Soft delete: the row and its detail rows stay in the database, and only Estado
                // changes. Reads and the duplicate check then ignore it.
                var query = "UPDATE ges_nominas SET Estado = 0 WHERE Id = @Id";
                using (var cmd = accesoBaseDatos.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@Id", id);

                    // The affected-row count is not inspected, so an id matching no row still
                    // yields State Ok.
                    cmd.ExecuteNonQuery();
                }

                result.State = TransactionState.Ok;
                result.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception e)
            {
                result.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(accesoBaseDatos);
            }

            return result;
        }

        /// <summary>
        /// Validar si ya existe la nomina de un año, mes y empresa
        /// </summary>
        /// <param name="ano"></param>
        /// <param name="mes"></param>
        /// <param name="empresaId"></param>
        /// <returns></returns>
        public static bool ExisteNomina(string ano, string mes, long empresaId)
        {
            var accesoBaseDatos = new MySqlConnection();

            try
            {
                accesoBaseDatos = AccesoBaseDatos.AbrirConexion();

                // Year and month are compared as given strings, so the caller must pass them in
                // the same format they were stored in. Only active rows count as duplicates.
                var query = "SELECT COUNT(*) FROM ges_nominas WHERE GesEmpresaId = @EmpresaId AND Mes = @Mes AND Ano = @Ano AND Estado = 1 ";

                using (var selectCommand = accesoBaseDatos.CreateCommand())
                {
                    selectCommand.CommandText = query;
                    selectCommand.Prepare();
                    selectCommand.Parameters.AddWithValue("@EmpresaId", empresaId);
                    selectCommand.Parameters.AddWithValue("@Mes", mes);
                    selectCommand.Parameters.AddWithValue("@Ano", ano);

                    // Any count above zero means an active payroll already exists for that
                    // company, year and month.
                    return Convert.ToInt32(selectCommand.ExecuteScalar()) > 0;
                }
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(accesoBaseDatos);
            }
        }
    }
}
