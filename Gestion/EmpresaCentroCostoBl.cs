/*
 * Lists, pages, reads, creates and edits cost-centre rows of the ges_empresas_centros_costo table,
 * each scoped to a company id. Every public method returns a Transaction: State Ok with a Result
 * or Message on success, and on a caught exception only the exception's Message. The read methods
 * open a connection through AccesoBaseDatos, run one or two commands and close it in finally.
 * ConsultarCentroCosto, Crear and Editar go through the ADB helper instead. Crear and Editar first
 * call the static ExisteNombre, which runs its own connection.
 */
using DAL;
using System;
using System.Collections.Generic;
using PPE.Utils;

namespace BL.Gestion
{
    public class EmpresaCentroCostoBl
    {
        /// <summary>
        /// Session object from the constructor; Crear reads its Id as the row's UsuarioId, so Crear
        /// needs a session exposing Id.
        /// </summary>
        private dynamic _sesion;

        /// <summary>
        /// The session is optional, but with the default null, the dynamic _sesion.Id in Crear
        /// throws and Crear returns that exception's message.
        /// </summary>
        public EmpresaCentroCostoBl(object sesion = null)
        {
            _sesion = sesion;
        }

        /// <summary>
        /// Returns every active (Estado = 1) cost centre across all companies, ordered by name, as
        /// a list of T.
        /// </summary>
        public Transaction ListarOpciones<T>()
        {
            Transaction transaction = new Transaction();
            // Placeholder so finally has a connection object to close even if AbrirConexion throws
            // before assigning.
            MySql.Data.MySqlClient.MySqlConnection sqlConnection = new MySql.Data.MySqlClient.MySqlConnection();
            try
            {
                sqlConnection = AccesoBaseDatos.AbrirConexion();

                // Columns are aliased Value and Text so rows come back as value/text pairs.
                string sqlQuery = @"SELECT Id AS Value, Nombre AS Text 
                                    FROM ges_empresas_centros_costo
                                    WHERE Estado = 1
                                    ORDER BY Nombre";

                List<T> result = new List<T>();

                using (MySql.Data.MySqlClient.MySqlCommand cmd = sqlConnection.CreateCommand())
                {
                    cmd.CommandText = sqlQuery;
                    using (MySql.Data.MySqlClient.MySqlDataReader dataReader = cmd.ExecuteReader())
                    {
                        result = Utils.AutoMapperList<T>(dataReader);
                    }
                }
                transaction.Result = result;
                transaction.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                // State is not set to Ok here, so callers tell failure apart by State.
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(sqlConnection);
            }
            return transaction;
        }

        /// <summary>
        /// Same as ListarOpciones but limited to active rows of one company.
        /// </summary>
        public Transaction ListarOpcionesPorEmpresa<T>(long empresaId)
        {
            Transaction transaction = new Transaction();
            MySql.Data.MySqlClient.MySqlConnection sqlConnection = new MySql.Data.MySqlClient.MySqlConnection();
            try
            {
                sqlConnection = AccesoBaseDatos.AbrirConexion();

                string sqlQuery = @"SELECT Id AS Value, Nombre AS Text 
                                    FROM ges_empresas_centros_costo
                                    WHERE Estado = 1 AND GesEmpresaId = @EmpresaId
                                    ORDER BY Nombre";

                List<T> result = new List<T>();

                using (MySql.Data.MySqlClient.MySqlCommand cmd = sqlConnection.CreateCommand())
                {
                    cmd.CommandText = sqlQuery;
                    cmd.Parameters.AddWithValue("@EmpresaId", empresaId);
                    using (MySql.Data.MySqlClient.MySqlDataReader dataReader = cmd.ExecuteReader())
                    {
                        result = Utils.AutoMapperList<T>(dataReader);
                    }
                }
                transaction.Result = result;
                transaction.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(sqlConnection);
            }
            return transaction;
        }

        /// <summary>
        /// Serves a paged, searchable grid: counts matching rows, then fetches one ordered page
        /// only if the count is non-zero. RecordsTotal is the filtered count for the company, not
        /// the page size.
        /// </summary>
        public Transaction Listar<T>(long empresaId, RequestDT request)
        {
            Transaction transaction = new Transaction();
            MySql.Data.MySqlClient.MySqlConnection sqlConnection = new MySql.Data.MySqlClient.MySqlConnection();
            try
            {
                sqlConnection = AccesoBaseDatos.AbrirConexion();
                string sqlCount = "SELECT COUNT(*)";
                string sqlFrom = "FROM ges_empresas_centros_costo";
                // The company filter is always present; the search clause is appended to it, so
                // count and page query share the exact same WHERE.
                string sqlWhere = "WHERE GesEmpresaId = @EmpresaId";

                string search = request.search.value;
                // Empty or null search adds no name filter; the @Search parameter is still bound
                // below but no placeholder uses it.
                if (!string.IsNullOrEmpty(search))
                    sqlWhere += " AND ( Nombre LIKE @Search )";

                string sqlQueryCount = sqlCount + " " + sqlFrom + " " + sqlWhere;

                int recordsTotal;

                List<T> result = new List<T>();

                using (MySql.Data.MySqlClient.MySqlCommand cmd = sqlConnection.CreateCommand())
                {
                    cmd.CommandText = sqlQueryCount;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@EmpresaId", empresaId);
                    // Search is wrapped for a contains match: search "nor" binds "%nor%", matching
                    // any name containing "nor".
                    cmd.Parameters.AddWithValue("@Search", ("%" + search + "%"));
                    recordsTotal = Convert.ToInt32(cmd.ExecuteScalar());
                }

                // With zero matches the page query is skipped and Result is the empty list created
                // above.
                if (recordsTotal > 0)
                {
                    string sqlSelect = @"SELECT Id, Nombre, 
                                        CASE Estado WHEN 1 THEN 'Activado' WHEN 0 THEN 'Desactivado' END AS Estado ";
                    // Order and limit clauses come pre-built from the request and are concatenated
                    // into the SQL text, not bound as parameters.
                    string sqlLimit = request.SqlLimit;
                    string sqlOrder = request.SqlOrder;
                    string sqlQuery = sqlSelect + " " + sqlFrom + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;

                    using (MySql.Data.MySqlClient.MySqlCommand cmd = sqlConnection.CreateCommand())
                    {
                        cmd.CommandText = sqlQuery;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@EmpresaId", empresaId);
                        cmd.Parameters.AddWithValue("@Search", ("%" + search + "%"));
                        using (MySql.Data.MySqlClient.MySqlDataReader dataReader = cmd.ExecuteReader())
                        {
                            result = Utils.AutoMapperList<T>(dataReader);
                        }
                    }
                }

                // A new Transaction replaces the initial one, carrying result, total and Ok state
                // together.
                transaction = new Transaction
                {
                    Result = result,
                    RecordsTotal = recordsTotal,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(sqlConnection);
            }
            return transaction;
        }

        /// <summary>
        /// Inserts a cost centre for model.EmpresaId after checking that no active row of that
        /// company already has the same name.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            Transaction transaction = new Transaction();

            try
            {
                // Exceptions thrown inside ExisteNombre are rethrown there and land in this
                // method's catch, returning their message.
                if (ExisteNombre(model.EmpresaId, model.Nombre))
                {
                    return new Transaction()
                    {
                        Message = "Este Nombre ya se encuentra registrado.",
                        State = TransactionState.Error
                    };
                }

                const string sqlQuery = @"
                            INSERT INTO ges_empresas_centros_costo (Nombre, GesEmpresaId, Estado, UsuarioId)
                            VALUES (@Nombre, @EmpresaId, @Estado, @Usuario)";

                // ADB.Insert's return is treated as success only when greater than zero.
                var create = ADB.Insert(sqlQuery, new
                {
                    model.Nombre,
                    model.EmpresaId,
                    Estado = model.Estado ? 1 : 0,
                    Usuario = _sesion.Id
                });

                if (create <= 0)
                {
                    transaction.State = TransactionState.Error;
                    transaction.Message = "No fue posible crear el centro de costo. Intente nuevamente.";
                    return transaction;
                }

                transaction.State = TransactionState.Ok;
                transaction.Message = "Creación de centro de costo exitoso.";
            }
            catch (Exception ex)
            {
                // Returns with only Message set; State stays at its default.
                transaction.Message = ex.Message;
                return transaction;
            }

            return transaction;
        }

        /// <summary>
        /// Reads one row by id, exposing GesEmpresaId as EmpresaId, with no company check.
        /// </summary>
        public Transaction Consultar<T>(long id)
        {
            Transaction transaction = new Transaction();
            MySql.Data.MySqlClient.MySqlConnection sqlConnection = new MySql.Data.MySqlClient.MySqlConnection();
            try
            {
                sqlConnection = AccesoBaseDatos.AbrirConexion();
                string sqlQuery = @"SELECT Id, Nombre, Estado, GesEmpresaId AS EmpresaId
                                FROM ges_empresas_centros_costo
                                WHERE Id = @Id
                                LIMIT 1";

                using (MySql.Data.MySqlClient.MySqlCommand cmd = sqlConnection.CreateCommand())
                {
                    cmd.CommandText = sqlQuery;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id", id);
                    using (MySql.Data.MySqlClient.MySqlDataReader dataReader = cmd.ExecuteReader())
                    {
                        // The reader is handed to the mapper without a prior Read call; State is
                        // set to Ok whatever the mapper returns.
                        T result = Utils.AutoMapper<T>(dataReader);
                        transaction.Result = result;
                        transaction.State = TransactionState.Ok;
                    }
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(sqlConnection);
            }
            return transaction;
        }

        /// <summary>
        /// Returns the Estado of a cost centre, only when the id belongs to the given company; a
        /// mismatch gives an empty query result, not an error.
        /// </summary>
        public Transaction ConsultarCentroCosto<T>(dynamic model)
        {
            Transaction transaction = new Transaction();
            try
            {
                const string sqlQuery = @"SELECT t.Estado AS Value FROM ges_empresas_centros_costo t where t.Id = @Id and t.GesEmpresaId = @EmpresaId";

                var consult = ADB.Query<T>(sqlQuery, new
                {
                    model.Id,
                    model.EmpresaId
                });

                transaction.State = TransactionState.Ok;
                transaction.Result = consult;
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Updates name and state of one cost centre; validacion lets the caller skip the
        /// duplicate-name check.
        /// </summary>
        public Transaction Editar(dynamic model, bool validacion)
        {
            Transaction transaction = new Transaction();
            try
            {
                if (validacion)
                {
                    // Passing model.Id as excluirId stops the row's own current name from counting
                    // as a duplicate.
                    if (ExisteNombre(model.EmpresaId, model.Nombre, model.Id))
                    {
                        return new Transaction()
                        {
                            Message = "Este Nombre ya se encuentra registrado.",
                            State = TransactionState.Error
                        };
                    }
                }

                // Matching on both Id and GesEmpresaId means an id from another company updates
                // nothing.
                const string sqlQuery = @"
                                UPDATE ges_empresas_centros_costo
                                SET Nombre = @Nombre,
                                    Estado = @Estado   
                                WHERE Id = @Id AND GesEmpresaId = @EmpresaId";

                var edit = ADB.Update(sqlQuery, new
                {
                    model.Id,
                    model.Nombre,
                    model.EmpresaId,
                    Estado = model.Estado ? 1 : 0,
                });

                // Zero rows reported by ADB.Update, for example an unknown id or a company
                // mismatch, is reported as a failure message.
                if (edit <= 0)
                {
                    transaction.State = TransactionState.Error;
                    transaction.Message = "No fue posible actualizar el centro de costo. Intente nuevamente.";
                    return transaction;
                }

                transaction.State = TransactionState.Ok;
                transaction.Message = "Edición del centro de costo exitoso";
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Counts active rows of a company with exactly this name, optionally ignoring one id, and
        /// returns true when at least one exists. Inactive rows never block a name.
        /// </summary>
        public static bool ExisteNombre(long empresaId, string nombre, long? excluirId = null)
        {
            MySql.Data.MySqlClient.MySqlConnection sqlConnection = new MySql.Data.MySqlClient.MySqlConnection();
            try
            {
                sqlConnection = AccesoBaseDatos.AbrirConexion();
                string sqlQuery = @"SELECT Count(*) FROM ges_empresas_centros_costo 
                                    WHERE Estado = 1 
                                    AND GesEmpresaId = @EmpresaId
                                    AND Nombre = @Nombre ";

                // The id exclusion clause and its parameter are added together only when excluirId
                // has a value, so the placeholder and binding always match.
                sqlQuery += excluirId.HasValue ? " AND Id <> @Id" : "";

                using (MySql.Data.MySqlClient.MySqlCommand cmd = sqlConnection.CreateCommand())
                {
                    cmd.CommandText = sqlQuery;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@EmpresaId", empresaId);
                    cmd.Parameters.AddWithValue("@Nombre", nombre);
                    if (excluirId.HasValue)
                        cmd.Parameters.AddWithValue("@Id", excluirId);

                    int result = Convert.ToInt32(cmd.ExecuteScalar());
                    // Any count of one or more, including several duplicates already stored,
                    // yields true.
                    return result > 0;
                }
            }
            catch (Exception)
            {
                // Rethrows unchanged; the finally block still closes the connection before the
                // exception reaches the caller.
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(sqlConnection);
            }
        }
    }
}
