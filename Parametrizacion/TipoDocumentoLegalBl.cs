/*
 * Stores and reads legal document types per country in MySQL. Listing supports search and paging,
 * and there is also an option list, a lookup by id, and create and edit operations. The instance
 * methods catch their exceptions, close their connection through DAL.AccesoBaseDatos in finally,
 * and return a Transaction that carries State, Message and Result. Crear and Editar first call the
 * static ExisteNombrePorPais, which uses its own separate connection. They then write the audit
 * columns UsuarioId, IpAddress and UserAgent from the session object given to the constructor.
 */
using MySql.Data.MySqlClient;
using PPE.Utils;
using System;
using System.Collections.Generic;

namespace BL.Parametrizacion
{
    public class TipoDocumentoLegalBl
    {
        /// <summary>
        /// Dynamic, so the Id, IpAddress and UserAgent members read by Crear and Editar are
        /// resolved only at run time. If it is left null, those reads throw, and the error text
        /// comes back in the Transaction message.
        /// </summary>
        dynamic _sesion;
        public TipoDocumentoLegalBl(object sesion = null)
        {
            this._sesion = sesion;
        }

        /// <summary>
        /// Counts rows with the same Nombre in the same ParPaisId and reports whether any exist.
        /// The match is exact equality, so it follows the column's collation.
        /// </summary>
        public static bool ExisteNombrePorPais(string nombre, long paisId, long? excluirId = null)
        {
            // Starts as an unopened connection so that finally always has an object to pass to
            // CerrarConexion, even when AbrirConexion throws.
            MySqlConnection cnn = new MySqlConnection();
            try
            {
                cnn = DAL.AccesoBaseDatos.AbrirConexion();

                var sql = "SELECT COUNT(*) " +
                          "FROM par_tipos_doc_legales WHERE Nombre = @Nombre AND ParPaisId = @Pais ";

                // Used by Editar so the row being edited does not count as a duplicate of itself.
                if (excluirId.HasValue)
                    sql += " AND Id <> @Id";

                int count = 0;

                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@Nombre", nombre);
                    cmd.Parameters.AddWithValue("@Pais", paisId);

                    if (excluirId.HasValue)
                        cmd.Parameters.AddWithValue("@Id", excluirId);

                    count = Convert.ToInt32(cmd.ExecuteScalar());
                }

                return count > 0;

            }
            catch (Exception)
            {
                // Rethrows the original exception unchanged to the caller (Crear or Editar catch
                // it). The finally block still runs and closes the connection.
                throw;
            }
            finally
            {
                DAL.AccesoBaseDatos.CerrarConexion(cnn);
            }
        }

        /// <summary>
        /// Runs two queries over the same FROM and WHERE. The first counts the matching rows. The
        /// second, run only when that count is positive, fetches one page and maps each row into T
        /// with Utils.AutoMapperList. RecordsTotal is the filtered count, not the page size.
        /// </summary>
        public Transaction Listar<T>(RequestDT request)
        {
            Transaction transaction = new Transaction();
            MySqlConnection cnn = new MySqlConnection();

            try
            {
                cnn = DAL.AccesoBaseDatos.AbrirConexion();

                string sqlCount = "SELECT COUNT(*)";
                string sqlFrom = "FROM par_tipos_doc_legales ptd INNER JOIN par_paises pp ON pp.Id = ptd.ParPaisId";

                string sqlWhere = "WHERE 1 = 1";
                var search = request.search.value;
                // The same filter text is matched against both the country name and the type name.
                // With no search value, the WHERE stays "1 = 1" and every row joined to a country
                // is counted.
                if (search != null)
                    sqlWhere += " AND ( pp.Nombre LIKE @Search OR ptd.Nombre LIKE @Search )";

                string sqlCommand = sqlCount + " " + sqlFrom + " " + sqlWhere;

                int totalRows;
                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sqlCommand;
                    cmd.Prepare();

                    // Wraps the text in wildcards for a contains match. For example, "ce" becomes
                    // "%ce%", which matches any name containing "ce".
                    cmd.Parameters.AddWithValue("@Search", "%" + search + "%");

                    totalRows = Convert.ToInt32(cmd.ExecuteScalar());
                }

                List<T> lstResult = new List<T>();

                if (totalRows > 0)
                {
                    // Estado 1 is shown as 'Activo' and 0 as 'DesActivo'. Any other value yields
                    // NULL for Estado in the mapped row.
                    var sqlSelect = "SELECT ptd.Id AS Id, ptd.Nombre AS Nombre, pp.Nombre AS Pais, CASE ptd.Estado WHEN 1 THEN 'Activo' WHEN 0 THEN 'DesActivo' END AS Estado ";

                    // The ORDER BY and LIMIT fragments come from the request and are appended as
                    // given after the WHERE. Only this second query uses them, which is why the
                    // count query gives the total across all pages.
                    string sqlLimit = request.SqlLimit;
                    string sqlOrder = request.SqlOrder;

                    string sqlCommand2 = sqlSelect + " " + sqlFrom + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;
                    using (var cmd = cnn.CreateCommand())
                    {
                        cmd.CommandText = sqlCommand2;
                        cmd.Prepare();

                        cmd.Parameters.AddWithValue("@Search", "%" + search + "%");

                        using (MySqlDataReader reader = cmd.ExecuteReader())
                        {
                            lstResult = Utils.AutoMapperList<T>(reader);
                        }
                    }
                }

                transaction = new Transaction
                {
                    Result = lstResult,
                    RecordsTotal = totalRows,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                // On failure, State keeps whatever a new Transaction holds, and only Message is
                // set to the exception text.
                transaction.Message = ex.Message;
            }
            finally
            {
                DAL.AccesoBaseDatos.CerrarConexion(cnn);
            }

            return transaction;
        }

        /// <summary>
        /// Returns active rows (Estado = 1), sorted by Nombre, as Value/Text pairs mapped into T,
        /// for use as selectable options.
        /// </summary>
        public Transaction ListarOpcionesPorPais<T>(long paisId)
        {
            Transaction transaction = new Transaction();
            MySqlConnection cnn = new MySqlConnection();

            try
            {
                cnn = DAL.AccesoBaseDatos.AbrirConexion();

                var sqlSelect = "SELECT Id AS Value, Nombre AS Text " +
                                "FROM par_tipos_doc_legales_prvd " +
                                "WHERE Estado = 1 ORDER BY Nombre";

                var lstOptions = new List<T>();

                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sqlSelect;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@PaisId", paisId);

                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        lstOptions = Utils.AutoMapperList<T>(reader);
                    }
                }

                transaction = new Transaction
                {
                    Result = lstOptions,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                DAL.AccesoBaseDatos.CerrarConexion(cnn);
            }

            return transaction;
        }

        /// <summary>
        /// Inserts a new type for model.ParPaisId with the session's audit data. Estado is not
        /// sent, so the table's column default applies.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            Transaction transaction = new Transaction();
            MySqlConnection cnn = new MySqlConnection();

            try
            {
                // Checked before any connection is opened here. A duplicate returns early with
                // only Message set, and finally still calls CerrarConexion on the unopened
                // connection.
                if (ExisteNombrePorPais(model.Nombre, model.ParPaisId))
                {
                    transaction.Message = "El nombre ingresado ya existe.";
                    return transaction;
                }

                cnn = DAL.AccesoBaseDatos.AbrirConexion();

                var sql = "INSERT INTO par_tipos_doc_legales (Nombre, ParPaisId, UsuarioId, IpAddress, UserAgent) VALUES (@Nombre, @PaisId, @SesionId, @IpAddress, @UserAgent)";

                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@Nombre", model.Nombre);
                    cmd.Parameters.AddWithValue("@PaisId", model.ParPaisId);
                    cmd.Parameters.AddWithValue("@SesionId", _sesion.Id);
                    cmd.Parameters.AddWithValue("@IpAddress", _sesion.IpAddress);
                    cmd.Parameters.AddWithValue("@UserAgent", _sesion.UserAgent);

                    // If no row is inserted, State is left unchanged and Message stays empty.
                    // Callers should check State, not Message.
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        transaction.State = TransactionState.Ok;
                        transaction.Message = "Transacción finalizada correctamente.";
                    }
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                DAL.AccesoBaseDatos.CerrarConexion(cnn);
            }

            return transaction;
        }

        /// <summary>
        /// Reads at most one row by primary key and maps it into T with Utils.AutoMapper. Whatever
        /// that mapper returns, including for a missing id, is reported with State Ok.
        /// </summary>
        public Transaction Consultar<T>(long id)
        {
            Transaction transaction = new Transaction();
            MySqlConnection cnn = new MySqlConnection();

            try
            {
                cnn = DAL.AccesoBaseDatos.AbrirConexion();

                var sqlSelect = "SELECT Id, Nombre, ParPaisId, Estado FROM par_tipos_doc_legales WHERE Id = @Id LIMIT 1";

                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sqlSelect;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@Id", id);

                    T result;
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        result = Utils.AutoMapper<T>(reader);
                    }

                    transaction = new Transaction
                    {
                        Result = result,
                        State = TransactionState.Ok
                    };
                }
            }
            catch (Exception ex)
            {
                // Unlike the other methods, this stores the full exception text, including its
                // stack trace, instead of just the message.
                transaction.Message = ex.ToString();
            }
            finally
            {
                DAL.AccesoBaseDatos.CerrarConexion(cnn);
            }

            return transaction;
        }

        /// <summary>
        /// Updates name, country, state and audit columns for model.Id with the session's data.
        /// </summary>
        public Transaction Editar(dynamic model)
        {
            Transaction transaction = new Transaction();
            MySqlConnection cnn = new MySqlConnection();

            try
            {
                // The duplicate check excludes the row itself. For example, if row 5 is saved with
                // its current name in country 1, the count skips Id 5 and the update proceeds.
                // Moving it to a country where that name already exists is rejected.
                if (ExisteNombrePorPais(model.Nombre, model.ParPaisId, model.Id))
                {
                    transaction.Message = "El nombre ingresado ya existe.";
                    return transaction;
                }

                cnn = DAL.AccesoBaseDatos.AbrirConexion();

                var sql = "UPDATE par_tipos_doc_legales SET Nombre = @Nombre, ParPaisId = @PaisId, Estado = @Estado, UsuarioId = @SesionId, IpAddress = @IpAddress, UserAgent = @UserAgent WHERE Id = @Id";

                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@Nombre", model.Nombre);
                    cmd.Parameters.AddWithValue("@PaisId", model.ParPaisId);
                    cmd.Parameters.AddWithValue("@Estado", model.Estado);

                    cmd.Parameters.AddWithValue("@Id", model.Id);
                    cmd.Parameters.AddWithValue("@SesionId", _sesion.Id);
                    cmd.Parameters.AddWithValue("@IpAddress", _sesion.IpAddress);
                    cmd.Parameters.AddWithValue("@UserAgent", _sesion.UserAgent);

                    // An Id that matches no row affects zero rows, so State stays unchanged and no
                    // message is set.
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        transaction.State = TransactionState.Ok;
                        transaction.Message = "Transacción finalizada correctamente.";
                    }
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                DAL.AccesoBaseDatos.CerrarConexion(cnn);
            }

            return transaction;
        }
    }
}
