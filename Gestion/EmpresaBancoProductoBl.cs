/*
 * Manages the bank products of a company within a given bank, stored in
 * ges_empresas_bancos_productos, through one paged query plus create, read-by-id, edit and
 * status-change operations. Every public method opens its own connection through AccesoBaseDatos,
 * closes it in a finally block, and reports back through a Transaction whose State is set to Ok
 * only on success and whose Message carries any exception text. Crear and Editar first call the
 * private duplicate checks, which open and close their own connections, and only then open the
 * connection for the write.
 */
namespace BL.Gestion {
    using System;
    using System.Collections.Generic;
    using DAL;
    using MySql.Data.MySqlClient;
    using PPE.Utils;

    public class EmpresaBancoProductoBl  {

        /// <summary>
        /// Returns one page of products for the company and bank, joined to their product type
        /// name, with Result holding the mapped list and RecordsTotal holding the count after the
        /// search filter. It runs a COUNT query first and the row query only when that count is
        /// positive, so an empty match returns an empty list and RecordsTotal 0.
        /// </summary>
        public Transaction ConsultarProductos<T>(long empresaId, long bancoId, RequestDT request) {
            var response = new Transaction();
            var connection = new MySqlConnection();
            try {
                connection = AccesoBaseDatos.AbrirConexion();
                // The query is assembled from three pieces so the FROM/JOIN and WHERE parts can be
                // shared between the count query and the row query and stay consistent.
                string sql1 = @"SELECT COUNT(*)";
                string sql2 = @"FROM ges_empresas_bancos_productos gebp INNER JOIN gen_tipos_bancos_productos gtbp ON gtbp.Id = gebp.GenTipoProductoBancoId";
                string sql3 = @"WHERE gebp.GesBancoId = @BancoId AND gebp.GesEmpresaId = @EmpresaId ";

                var search = request.search.value;
                // A search value adds one OR group over account number, product name and type
                // name, all bound to the same @Search parameter.
                if (search != null) {
                    sql3 += " AND ( gebp.NumeroCuenta LIKE @Search OR gebp.Nombre LIKE @Search OR gtbp.Nombre LIKE @Search ) ";
                }

                string sqlResult = sql1 + " " + sql2 + " " + sql3;
                AccesoBaseDatos.CerrarConexion(connection);
                connection = AccesoBaseDatos.AbrirConexion();

                List<T> result = new List<T>();
                long recordsFiltered;
                using (MySqlCommand command = connection.CreateCommand()) {
                    command.CommandText = sqlResult;
                    command.Prepare();
                    command.Parameters.AddWithValue("@BancoId", bancoId);
                    command.Parameters.AddWithValue("@EmpresaId", empresaId);
                    // @Search is bound whether or not a search value exists; with a null search
                    // the string becomes "%%" and the WHERE text has no @Search placeholder to use
                    // it.
                    command.Parameters.AddWithValue("@Search", "%" + search + "%");
                    // The scalar COUNT is turned into text and parsed so the value comes out as a
                    // long.
                    recordsFiltered = long.Parse(command.ExecuteScalar().ToString()); // Cantidad de registros filtrados
                }

                if (recordsFiltered > 0) {
                    // Sentencia para obtener los productos de bancos
                    string sqlConsultar = @"SELECT gebp.Id AS Id, gebp.NumeroCuenta AS NumeroCuenta, gebp.Nombre AS Nombre, gtbp.Nombre AS Tipo, gebp.Estado AS Estado ";
                    string sqlLimit = request.SqlLimit;
                    string sqlOrden = request.SqlOrder;
                    // Ordering and paging come from the request object and are appended after the
                    // shared WHERE, so the count above ignores them and reflects every filtered
                    // row, not just the page.
                    string sqlQueryConsulta = sqlConsultar + " " + sql2 + " " + sql3 + " " + sqlOrden + " " + sqlLimit;
                    using (MySqlCommand commandConsulta = connection.CreateCommand()) {
                        commandConsulta.CommandText = sqlQueryConsulta;
                        commandConsulta.Prepare();
                        commandConsulta.Parameters.AddWithValue("@BancoId", bancoId);
                        commandConsulta.Parameters.AddWithValue("@EmpresaId", empresaId);
                        commandConsulta.Parameters.AddWithValue("@Search", "%" + search + "%");
                        using (MySqlDataReader dataReader = commandConsulta.ExecuteReader()) {
                            result = Utils.AutoMapperList<T>(dataReader);
                        }
                    }
                }

                // This replaces the response object only once both queries have succeeded; if any
                // step throws, the catch writes the message onto the earlier empty instance and
                // State is never set to Ok.
                response = new Transaction {
                    Result = result,
                    RecordsTotal = recordsFiltered,
                    State = TransactionState.Ok
                };
            } catch (Exception ex) {
                response.Message = ex.Message;
            } finally {
                AccesoBaseDatos.CerrarConexion(connection);
            }
            return response;
        }

        /// <summary>
        /// Inserts a new product after checking that neither its name nor its account number is
        /// already used by an active row for the same company and bank, returning a Warning on the
        /// first conflict found.
        /// </summary>
        public Transaction Crear(dynamic model) {
            var response = new Transaction();
            var connection = new MySqlConnection();
            try {
                // The name is checked before the account number, so when both collide only the
                // name warning is returned.
                if (ExisteNombre(model.EmpresaId, model.BancoId, model.Nombre)) {
                    return new Transaction { Message = "Ya existe un registro con este Nombre.", State = TransactionState.Warning };
                }

                if (ExisteNumeroCuenta(model.EmpresaId, model.BancoId, model.NumeroCuenta)) {
                    return new Transaction { Message = "Ya existe un registro con este Número de Cuenta.", State = TransactionState.Warning };
                }
                // The write connection is opened only after both checks pass, so a rejected
                // request does not hold a connection while the checks run.
                connection = AccesoBaseDatos.AbrirConexion();
                string sql = @"INSERT INTO ges_empresas_bancos_productos (GesEmpresaId, GesBancoId, GenTipoProductoBancoId, NumeroCuenta, Nombre) VALUES (@EmpresaId, @BancoId, @TipoId, @NumeroCuenta, @Nombre)";
                using (MySqlCommand command = connection.CreateCommand()) {
                    command.CommandText = sql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@NumeroCuenta", model.NumeroCuenta);
                    command.Parameters.AddWithValue("@Nombre", model.Nombre);
                    command.Parameters.AddWithValue("@EmpresaId", model.EmpresaId);
                    command.Parameters.AddWithValue("@BancoId", model.BancoId);
                    command.Parameters.AddWithValue("@TipoId", model.TipoId);

                    // Success depends on at least one affected row; otherwise State and Message
                    // stay as they were on the new Transaction.
                    if (command.ExecuteNonQuery() > 0) {
                        response.State = TransactionState.Ok;
                        response.Message = "Transacción finalizada correctamente.";
                    }
                }
            } catch (Exception ex) {
                response.Message = ex.Message;
            }
            finally {
                AccesoBaseDatos.CerrarConexion(connection);
            }

            return response;
        }

        /// <summary>
        /// Loads one product by its key and maps the single row into T, exposing the type column
        /// under the alias TipoId, which is the same name Crear and Editar read from the model.
        /// </summary>
        public Transaction ConsultarPorId<T>(long id) {
            var response = new Transaction();
            var connection = new MySqlConnection();
            try {
                connection = AccesoBaseDatos.AbrirConexion();
                // Sentencia para obtener el producto de banco
                string sql = @"SELECT Id, NumeroCuenta, Nombre, GenTipoProductoBancoId AS TipoId FROM ges_empresas_bancos_productos WHERE Id = @Id LIMIT 1";
                T result;
                using (MySqlCommand command = connection.CreateCommand()) {
                    command.CommandText = sql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@Id", id);
                    using (MySqlDataReader dataReader = command.ExecuteReader()) {
                        // Reading is left entirely to Utils.AutoMapper, so the column aliases in
                        // the SELECT must match the property names of T.
                        result = Utils.AutoMapper<T>(dataReader);
                    }
                }

                response = new Transaction {
                    Result = result,
                    State = TransactionState.Ok
                };
            } catch (Exception ex) {
                response.Message = ex.Message;
            }
            finally {
                AccesoBaseDatos.CerrarConexion(connection);
            }
            return response;
        }

        /// <summary>
        /// Updates account number, name and type of an existing product; company and bank are not
        /// changed, but they still scope the duplicate checks.
        /// </summary>
        public Transaction Editar(dynamic model) {
            var response = new Transaction();
            var connection = new MySqlConnection();
            try {
                // Passing model.Id excludes the row being edited from the check. For example,
                // saving row 7 with its own unchanged name adds "Id <> 7", the count is 0, and no
                // warning is raised.
                if (ExisteNombre(model.EmpresaId, model.BancoId, model.Nombre, model.Id)) {
                    return new Transaction { Message = "Ya existe un registro con este Nombre.", State = TransactionState.Warning };
                }

                if (ExisteNumeroCuenta(model.EmpresaId, model.BancoId, model.NumeroCuenta, model.Id)) {
                    return new Transaction { Message = "Ya existe un registro con este Número de Cuenta.", State = TransactionState.Warning };
                }

                connection = AccesoBaseDatos.AbrirConexion();
                // Only the fields that can change are written; Estado is left to CambiarEstado.
                string sql = @"UPDATE ges_empresas_bancos_productos SET NumeroCuenta = @NumeroCuenta, Nombre = @Nombre, GenTipoProductoBancoId = @TipoId WHERE Id = @Id";
                using (MySqlCommand command = connection.CreateCommand()) {
                    command.CommandText = sql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@Nombre", model.Nombre);
                    command.Parameters.AddWithValue("@NumeroCuenta", model.NumeroCuenta);
                    command.Parameters.AddWithValue("@TipoId", model.TipoId);
                    command.Parameters.AddWithValue("@Id", model.Id);

                    if (command.ExecuteNonQuery() > 0) {
                        response.State = TransactionState.Ok;
                        response.Message = "Transacción finalizada correctamente.";
                    }
                }
            } catch (Exception ex) {
                response.Message = ex.Message;
            }
            finally {
                AccesoBaseDatos.CerrarConexion(connection);
            }

            return response;
        }

        /// <summary>
        /// Reports whether an active product with this account number already exists for the
        /// company and bank, optionally ignoring one row. It has no catch, so a database error
        /// propagates to the caller's catch and ends up as that Transaction's Message.
        /// </summary>
        private bool ExisteNumeroCuenta(long empresaId, long bancoId, string numeroCuenta, long? excluirId = null) {
            MySqlConnection connection = new MySqlConnection();
            try {
                connection = AccesoBaseDatos.AbrirConexion();
                // Only rows with Estado = 1 count, so a deactivated product does not block reusing
                // its account number.
                string sql = @"SELECT Count(*) FROM ges_empresas_bancos_productos WHERE Estado = 1 AND NumeroCuenta = @NumeroCuenta AND GesEmpresaId = @EmpresaId AND GesBancoId = @BancoId ";
                // The exclusion clause and its @Id parameter are added together under the same
                // HasValue test, so the placeholder and the parameter are always present together.
                sql = excluirId.HasValue ? sql + " AND Id <> @Id" : sql;
                using (MySqlCommand command = connection.CreateCommand()) {
                    command.CommandText = sql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@NumeroCuenta", numeroCuenta);
                    command.Parameters.AddWithValue("@EmpresaId", empresaId);
                    command.Parameters.AddWithValue("@BancoId", bancoId);
                    if (excluirId.HasValue)
                        command.Parameters.AddWithValue("@Id", excluirId);
                    // Any positive count means a conflict. One existing match returns true.
                    long result = long.Parse(command.ExecuteScalar().ToString());
                    return result > 0;
                }
            }
            finally {
                AccesoBaseDatos.CerrarConexion(connection);
            }
        }

        /// <summary>
        /// Same check as ExisteNumeroCuenta but on Nombre, with the same active-only filter,
        /// optional exclusion and propagation of exceptions.
        /// </summary>
        private bool ExisteNombre(long empresaId, long bancoId, string nombre, long? excluirId = null) {
            MySqlConnection connection = new MySqlConnection();
            try {
                connection = AccesoBaseDatos.AbrirConexion();
                string sql = @"SELECT Count(*) FROM ges_empresas_bancos_productos WHERE Estado = 1 AND Nombre = @Nombre AND GesEmpresaId = @EmpresaId AND GesBancoId = @BancoId ";
                sql = excluirId.HasValue ? sql + " AND Id <> @Id" : sql;
                using (MySqlCommand command = connection.CreateCommand()) {
                    command.CommandText = sql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@Nombre", nombre);
                    command.Parameters.AddWithValue("@EmpresaId", empresaId);
                    command.Parameters.AddWithValue("@BancoId", bancoId);
                    if (excluirId.HasValue)
                        command.Parameters.AddWithValue("@Id", excluirId);
                    long result = long.Parse(command.ExecuteScalar().ToString());
                    return result > 0;
                }
            }
            finally {
                AccesoBaseDatos.CerrarConexion(connection);
            }
        }

        /// <summary>
        /// Activates or deactivates a product by key. Because the duplicate checks only consider
        /// Estado = 1, deactivating a product frees its name and account number for other products
        /// of the same company and bank.
        /// </summary>
        public Transaction CambiarEstado(long id, bool estado) {
            var response = new Transaction();
            var connection = new MySqlConnection();
            try {
                connection = AccesoBaseDatos.AbrirConexion();
                string sql = @"UPDATE ges_empresas_bancos_productos SET Estado = @Estado WHERE Id = @Id";
                using (MySqlCommand command = connection.CreateCommand()) {
                    command.CommandText = sql;
                    command.Prepare();
                    // The boolean is stored as 1 or 0, the same values that the duplicate checks
                    // compare Estado against.
                    command.Parameters.AddWithValue("@Estado", estado ? 1 : 0);
                    command.Parameters.AddWithValue("@Id", id);

                    // An id that matches no row affects zero rows, so the response keeps its
                    // default State and gets no message.
                    if (command.ExecuteNonQuery() > 0) {
                        response.State = TransactionState.Ok;
                        response.Message = "Transacción finalizada correctamente.";
                    }
                }
            } catch (Exception ex) {
                response.Message = ex.Message;
            }
            finally {
                AccesoBaseDatos.CerrarConexion(connection);
            }

            return response;
        }

    }
}
