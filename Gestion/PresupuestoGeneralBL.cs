/*
 * Lists, checks and creates general budget records in MySQL, and each public entry point reports
 * its outcome through a Transaction object. Listar counts the active rows that match an optional
 * year search. Only when that count is above zero does it fetch one ordered, limited page joined
 * with the company name. ExistePresupuestoPorAnio wraps ValidarExistePresupuestoPorAnio, which
 * counts active budgets for a year and company. Crear inserts a header row and then its detail
 * rows in one database transaction, using the header's generated id as the key of each detail.
 * Every method opens its own connection and closes it in a finally block.
 */
using System;
using System.Collections.Generic;
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;

namespace BL.Gestion
{
    public partial class PresupuestoGeneralBL
    {
        /// <summary>
        /// Runs two queries on one connection, a count and then a page. RecordsTotal holds the
        /// count of all matching rows, not the size of the returned page.
        /// </summary>
        public Transaction Listar<T>(RequestDT request)
        {
            Transaction res = new Transaction();
            // Starts as an unopened connection so the finally block always has an object to pass
            // to CerrarConexion, even when AbrirConexion throws.
            MySqlConnection connection = new MySqlConnection();

            try
            {
                connection = AccesoBaseDatos.AbrirConexion();

                string sqlCount = @"SELECT COUNT(*)";
                string sqlQuery = @"FROM ges_presupuestos_generales";
                string sqlWhere = @"WHERE Estado = 1";

                string searchValue = request.search.value;
                // When a search value is given, the year is matched as text. For example, "202"
                // becomes the pattern "%202%", which matches 2020 through 2029.
                if (searchValue != null) sqlWhere += @" AND (Anio LIKE @Search)";

                string cmdCount = $@"{sqlCount} {sqlQuery} {sqlWhere}";
                int recordsTotal = 0;

                using (MySqlCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = cmdCount;
                    cmd.Prepare();
                    if (searchValue != null) cmd.Parameters.AddWithValue("@Search", "%" + searchValue + "%");
                    // ExecuteScalar returns the COUNT(*) value as an object, so it is converted to
                    // int here.
                    recordsTotal = Convert.ToInt32(cmd.ExecuteScalar());
                }

                List<T> list = new List<T>();
                // When nothing matches, the second query is skipped, and the result is an empty
                // list with RecordsTotal 0.
                if (recordsTotal > 0)
                {
                    string sqlSelect = @"SELECT pptGen.Id as 'Id', pptGen.Anio as 'Anio', emp.NombreComercial as 'Empresa'";
                    string sqlFrom = @"FROM ges_presupuestos_generales pptGen inner join ges_empresas emp on (pptGen.EmpresaId = emp.Id) ";
                    string sqlWhereSelect = @"WHERE pptGen.Estado = 1";
                    // This repeats the count's filter, with columns qualified for the join, so the
                    // page is drawn from the same rows that RecordsTotal counted.
                    if (searchValue != null) sqlWhereSelect += @" AND (pptGen.Anio LIKE @Search)";
                    string sqlLimit = request.SqlLimit;
                    string sqlOrder = request.SqlOrder;

                    // The ORDER clause and then the LIMIT clause from the request are appended.
                    string cmdSelect = $@"{sqlSelect} {sqlFrom} {sqlWhereSelect} {sqlOrder} {sqlLimit}";

                    using (MySqlCommand cmd = connection.CreateCommand())
                    {
                        cmd.CommandText = cmdSelect;
                        cmd.Prepare();
                        if (searchValue != null) cmd.Parameters.AddWithValue("@Search", "%" + searchValue + "%");

                        using (MySqlDataReader reader = cmd.ExecuteReader())
                        {
                            // The rows are mapped into T, and the mapper sees the column aliases
                            // Id, Anio and Empresa.
                            list = Utils.AutoMapperList<T>(reader);
                        }
                    }
                }

                // This replaces res entirely, and it is only reached once both queries have
                // succeeded.
                res = new Transaction
                {
                    Result = list,
                    RecordsTotal = recordsTotal,
                    State = TransactionState.Ok
                };
            }
            catch (Exception e)
            {
                // The error text is returned to the caller rather than thrown, and State is not
                // set to Ok.
                res.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(connection);
            }

            return res;
        }

        /// <summary>
        /// Result carries the bool from the check, and Message is filled only when a budget for
        /// that year already exists. Exceptions raised by the check end up in Message.
        /// </summary>
        public Transaction ExistePresupuestoPorAnio(int anio, int? EmpresaId)
        {
            Transaction res = new Transaction();
            try
            {
                bool existe = ValidarExistePresupuestoPorAnio(anio, EmpresaId);

                res = new Transaction
                {
                    Result = existe,
                    Message = existe ? "Ya existe un presupuesto para el Año seleccionado." : null,
                    State = TransactionState.Ok,
                };
            }
            catch (Exception e)
            {
                res.Message = e.Message;
            }

            return res;
        }

        /// <summary>
        /// Returns true when at least one active (Estado = 1) budget has this year and company.
        /// Exceptions are rethrown to the caller after the connection is closed.
        /// </summary>
        public bool ValidarExistePresupuestoPorAnio(int anio, int? EmpresaId)
        {
            MySqlConnection connection = new MySqlConnection();

            try
            {
                connection = AccesoBaseDatos.AbrirConexion();

                string query = @"SELECT COUNT(*) FROM ges_presupuestos_generales WHERE Anio = @Anio AND Estado = 1 AND EmpresaId = @EmpresaId";

                int existeRegistro;
                using (MySqlCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Anio", anio);
                    cmd.Parameters.AddWithValue("@EmpresaId", EmpresaId);
                    existeRegistro = Convert.ToInt32(cmd.ExecuteScalar());

                }

                return existeRegistro > 0;

            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(connection);
            }

        }

        /// <summary>
        /// The dynamic model must expose Anio, EmpresaId and Items, and each item must have Id and
        /// ValorMes. These members are resolved at run time, so a missing one throws inside the
        /// transaction and causes a rollback.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            Transaction res = new Transaction();
            MySqlConnection connection = new MySqlConnection();

            try
            {
                connection = AccesoBaseDatos.AbrirConexion();
                // The transaction begins before any insert so the header and all its details are
                // committed or rolled back together.
                MySqlTransaction transaction = connection.BeginTransaction();
                try
                {
                    // INSERTA DATOS DE CABECERA
                    string sqlInsert = @"INSERT INTO ges_presupuestos_generales (Anio, EmpresaId) VALUES (@Anio, @EmpresaId)";
                    Int64 id;


                    using (MySqlCommand cmd1 = connection.CreateCommand())
                    {
                        cmd1.CommandText = sqlInsert;
                        cmd1.Prepare();

                        cmd1.Parameters.AddWithValue("@Anio", model.Anio);
                        cmd1.Parameters.AddWithValue("@EmpresaId", model.EmpresaId);
                        cmd1.ExecuteNonQuery();
                        id = cmd1.LastInsertedId;
                    }


                    // INSERTA DATOS DEL DETALLE

                    string sqlInsertDetalle = @"INSERT INTO ges_presupuestos_generales_tarifario_detalle (GesPresupuestoGeneralId, GesPresupuestoGeneralItemId, ValorMes) VALUES (@PresupuestoGeneralId, @PresupuestoGeneralItemId, @ValorMes)";

                    // Each item gets its own insert. If Items is empty, the header is committed
                    // with no details.
                    foreach (dynamic item in model.Items)
                    {
                        using (MySqlCommand cmd = connection.CreateCommand())
                        {
                            cmd.CommandText = sqlInsertDetalle;
                            cmd.Prepare();

                            cmd.Parameters.AddWithValue("@PresupuestoGeneralId", id);
                            cmd.Parameters.AddWithValue("@PresupuestoGeneralItemId", item.Id);
                            cmd.Parameters.AddWithValue("@ValorMes", item.ValorMes);
                            cmd.ExecuteNonQuery();
                        }
                    }

                    transaction.Commit();

                    res.Message = "Transacción finalizada correctamente.";
                    res.State = TransactionState.Ok;
                }
                catch (Exception)
                {
                    // The rollback undoes the header and any details already inserted. The rethrow
                    // sends the error to the outer catch, which stores its message in res.
                    transaction.Rollback();
                    throw;
                }
            }
            catch (Exception e)
            {
                res.Message = e.Message;
            }
            finally
            {
                // The connection is closed whether the work committed, rolled back or failed to
                // open.
                AccesoBaseDatos.CerrarConexion(connection);
            }

            return res;
        }
    }
}
