/*
 * Reads and writes rows of par_entidades_cesantias in MySQL. Each public method opens its own
 * connection through AccesoBaseDatos and closes it in a finally block. The instance methods return
 * a Transaction whose State is set to Ok only on success; a caught exception's message goes into
 * Message instead of propagating. Crear and Editar first call the static ExisteNombrePorPais,
 * which uses a separate connection, to reject a name already used in the same country. They then
 * stamp the row with the user id, IP address and user agent from the session given to the
 * constructor. Listar serves paged, searchable tables, and ListarOpcionesPorPais returns
 * value/text option lists.
 */
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;
using System;
using System.Collections.Generic;

namespace BL.Parametrizacion
{
    public class EntidadCesantiaBl
    {
        /// <summary>
        /// Session object read dynamically. Crear and Editar take Id, IpAddress and UserAgent from
        /// it, while Listar, Consultar and ListarOpcionesPorPais never touch it, so those can run
        /// with the null default.
        /// </summary>
        private dynamic _sesion;

        /// <summary>
        /// Constructor de la clase EntidadCesantiaBl
        /// </summary>
        /// <param name="sesion">Variable de sesión</param>
        public EntidadCesantiaBl(dynamic sesion = null)
        {
            _sesion = sesion;
        }

        /// <summary>
        /// Verificar si ya existe un nombre de entidad de cesantías para un país
        /// </summary>
        /// <param name="nombre">Nombre de la entidad a verificar</param>
        /// <param name="paisId">Identificador del país</param>
        /// <param name="excluirId">Identificador de la entidad a excluir de la verificación (Editar)</param>
        /// <returns>True si el nombre ya existe, False en caso contrario</returns>
        public static bool ExisteNombrePorPais(string nombre, long paisId, long? excluirId = null)
        {
            // Unlike the instance methods, this one rethrows errors instead of wrapping them in a
            // response, so the caller's own catch receives them; Crear and Editar then report the
            // failure through Message.
            MySqlConnection cnn = new MySqlConnection();

            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();

                // The name is bound as a LIKE pattern with no wildcards added, so it is compared
                // against the whole column value; whether case is ignored depends on the column's
                // collation.
                string sql = "SELECT COUNT(*) FROM par_entidades_cesantias WHERE Nombre LIKE @Nombre AND ParPaisId = @PaisId ";
                // When editing, the row's own id is excluded so that saving an entity under its
                // unchanged name is not a duplicate; e.g. excluirId 7 with the name held only by
                // row 7 gives a count of 0 and false.
                if (excluirId.HasValue)
                    sql += "AND Id <> @Id";

                using (MySqlCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@Nombre", nombre);
                    cmd.Parameters.AddWithValue("@PaisId", paisId);
                    if (excluirId.HasValue)
                        cmd.Parameters.AddWithValue("@Id", excluirId);

                    int count = Convert.ToInt32(cmd.ExecuteScalar());
                    // One or more matching rows both yield true.
                    return count > 0;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }
        }

        /// <summary>
        /// Listar todas las entidades de cesantías
        /// </summary>
        /// <typeparam name="T">Tipo de clase del modelo a listar</typeparam>
        /// <param name="request">Paginado de la tabla</param>
        /// <returns>Objeto response</returns>
        public Transaction Listar<T>(RequestDT request)
        {
            Transaction response = new Transaction();
            MySqlConnection cnn = new MySqlConnection();

            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();
                
                string sqlRecordsTotal = "SELECT COUNT(*)";
                string sqlFrom = "FROM par_entidades_cesantias pec INNER JOIN par_paises pp ON pp.Id = pec.ParPaisId";
                // The always-true condition lets the optional search filter be appended with AND
                // without checking whether a WHERE clause already exists.
                string sqlWhere = "WHERE 1 = 1";

                string search = request.search.value;
                // A null search leaves the filter out; the @Search parameter is still added below
                // as "%%", but the SQL then does not reference it.
                if (search != null)
                    sqlWhere += " AND ( pp.Nombre LIKE @Search OR pec.Nombre LIKE @Search )";
                
                // The count shares FROM and WHERE with the data query, so RecordsTotal is the
                // number of rows matching the search, not the size of the whole table.
                string sqlTotalDatos = sqlRecordsTotal + " " + sqlFrom + " " + sqlWhere;

                int totalRows = 0;

                using (MySqlCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sqlTotalDatos;
                    cmd.Prepare();

                    // Wrapping the term in % makes it a substring match on either the country or
                    // the entity name, e.g. "bog" becomes "%bog%".
                    cmd.Parameters.AddWithValue("@Search", "%" + search + "%");

                    totalRows = Convert.ToInt32(cmd.ExecuteScalar());
                }

                List<T> eLista = new List<T>();

                // With zero matches the data query is skipped and Result stays an empty list.
                if (totalRows > 0)
                {
                    // Estado 1 and 0 become display text, and any other value gives NULL because
                    // the CASE has no ELSE. The aliases Id, Nombre, Pais and Estado are the column
                    // names handed to AutoMapperList for T.
                    string sqlDatos = "SELECT pec.Id AS Id, pec.Nombre AS Nombre, pp.Nombre AS Pais, CASE pec.Estado WHEN 1 THEN 'Activo' WHEN 0 then 'DesActivo' END AS Estado ";
                    // SqlOrder and SqlLimit come from the request as ready SQL text and are
                    // appended after WHERE, with ORDER BY placed before LIMIT as MySQL requires.
                    string sqlLimit = request.SqlLimit;
                    string sqlOrder = request.SqlOrder;

                    string sql = sqlDatos + " " + sqlFrom + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;

                    using (MySqlCommand cmd = cnn.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        cmd.Prepare();

                        // This is a new command, so it needs its own copy of the search parameter.
                        cmd.Parameters.AddWithValue("@Search", "%" + search + "%");

                        using (MySqlDataReader dr = cmd.ExecuteReader())
                        {
                            eLista = Utils.AutoMapperList<T>(dr);
                        }
                    }
                }

                // A fresh Transaction replaces the initial one only after both queries succeed; on
                // an exception the initial object is returned with only Message set.
                response = new Transaction() { Result = eLista, RecordsTotal = totalRows, State = TransactionState.Ok };
            }
            catch (Exception ex)
            {
                response.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }

            return response;
        }

        /// <summary>
        /// Crear una entidad de cesantías
        /// </summary>
        /// <param name="model">Objeto con la data a guardar</param>
        /// <returns>Objeto response</returns>
        public Transaction Crear(dynamic model)
        {
            Transaction response = new Transaction();
            MySqlConnection cnn = new MySqlConnection();

            try
            {
                // Validar si el nombre ya existe para el país seleccionado
                if (ExisteNombrePorPais(model.Nombre, model.PaisId))
                {
                    // The early return still passes through finally, which is handed the
                    // connection object created above rather than one from AbrirConexion.
                    response.Message = "El nombre ingresado ya existe.";
                    return response;
                }

                // The connection is opened only after the duplicate check passes, because that
                // check uses its own connection.
                cnn = AccesoBaseDatos.AbrirConexion();

                // Estado is not in the column list, so new rows get the table's default for it.
                string sql = "INSERT INTO par_entidades_cesantias (Nombre, ParPaisId, UsuarioId, IpAddress, UserAgent) VALUES (@Nombre, @PaisId, @SesionId, @IpAddress, @UserAgent)";

                using (MySqlCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@Nombre", model.Nombre);
                    cmd.Parameters.AddWithValue("@PaisId", model.PaisId);
                    cmd.Parameters.AddWithValue("@SesionId", _sesion.Id);
                    cmd.Parameters.AddWithValue("@IpAddress", _sesion.IpAddress);
                    cmd.Parameters.AddWithValue("@UserAgent", _sesion.UserAgent);

                    // State becomes Ok only when a row was inserted; otherwise the response keeps
                    // its initial state and has no message.
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        response.State = TransactionState.Ok;
                        response.Message = "Transacción finalizada correctamente.";
                    }
                }
            }
            catch (Exception ex)
            {
                response.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }

            return response;
        }

        /// <summary>
        /// Consultar una entidad de cesantías
        /// </summary>
        /// <typeparam name="T">Tipo de clase del modelo a consultar</typeparam>
        /// <param name="id">Identificador de la entidad</param>
        /// <returns>Objeto response</returns>
        public Transaction Consultar<T>(long id)
        {
            Transaction response = new Transaction();
            MySqlConnection cnn = new MySqlConnection();

            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();

                // ParPaisId is renamed to PaisId, which is the name Crear and Editar read from
                // their model, and LIMIT 1 keeps the reader to a single row.
                string sql = "SELECT Id, Nombre, ParPaisId AS PaisId, Estado FROM par_entidades_cesantias WHERE Id = @Id LIMIT 1";

                using (MySqlCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id", id);

                    T response_model;
                    using (MySqlDataReader dr = cmd.ExecuteReader())
                    {
                        // AutoMapper builds a single T from the reader, and State is set to Ok
                        // whenever the query and the mapping complete without an exception.
                        response_model = Utils.AutoMapper<T>(dr);
                    }

                    response = new Transaction() { Result = response_model, State = TransactionState.Ok };
                }
            }
            catch (Exception ex)
            {
                response.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }

            return response;
        }

        /// <summary>
        /// Editar una entidad de cesantías
        /// </summary>
        /// <param name="model">Objeto con la data a actualizar</param>
        /// <returns>Objeto response</returns>
        public Transaction Editar(dynamic model)
        {
            Transaction response = new Transaction();
            MySqlConnection cnn = new MySqlConnection();

            try
            {
                // Validar si el nombre ya existe para el país seleccionado
                if (ExisteNombrePorPais(model.Nombre, model.PaisId, model.Id))
                {
                    response.Message = "El nombre ingresado ya existe.";
                    return response;
                }

                cnn = AccesoBaseDatos.AbrirConexion();

                // Unlike Crear, this statement also writes Estado, and it overwrites the user, IP
                // and agent columns with the current session's values.
                string sql = "UPDATE par_entidades_cesantias SET Nombre = @Nombre, ParPaisId = @PaisId, Estado = @Estado, UsuarioId = @SesionId, IpAddress = @IpAddress, UserAgent = @UserAgent WHERE Id = @Id";

                using (MySqlCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@Nombre", model.Nombre);
                    cmd.Parameters.AddWithValue("@PaisId", model.PaisId);
                    cmd.Parameters.AddWithValue("@Estado", model.Estado);
                    cmd.Parameters.AddWithValue("@Id", model.Id);
                    cmd.Parameters.AddWithValue("@SesionId", _sesion.Id);
                    cmd.Parameters.AddWithValue("@IpAddress", _sesion.IpAddress);
                    cmd.Parameters.AddWithValue("@UserAgent", _sesion.UserAgent);

                    // If no row is affected, for example when model.Id has no row, State is not
                    // set to Ok and Message stays unset.
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        response.State = TransactionState.Ok;
                        response.Message = "Transacción finalizada correctamente.";
                    }
                }
            }
            catch (Exception ex)
            {
                response.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }

            return response;
        }

        /// <summary>
        /// Listar options de entidades de cesantías por país
        /// </summary>
        /// <typeparam name="T">Tipo de clase del modelo a listar</typeparam>
        /// <param name="paisId">Identificador del país</param>
        /// <returns>Objeto response</returns>
        public Transaction ListarOpcionesPorPais<T>(long paisId)
        {
            Transaction response = new Transaction();
            MySqlConnection cnn = new MySqlConnection();

            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();

                // Only active entities (Estado = 1) of the country are returned, aliased as Value
                // and Text for option lists and sorted by name.
                string sql = "SELECT Id AS Value, Nombre AS Text FROM par_entidades_cesantias WHERE Estado = 1 AND ParPaisId = @PaisId ORDER BY Nombre ASC";

                List<T> options = new List<T>();

                using (MySqlCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@PaisId", paisId);

                    using (MySqlDataReader dr = cmd.ExecuteReader())
                    {
                        options = Utils.AutoMapperList<T>(dr);
                    }
                }

                // Result holds the mapped list, and State is Ok whenever the query ran without an
                // exception.
                response = new Transaction() { Result = options, State = TransactionState.Ok };
            }
            catch (Exception ex)
            {
                response.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }

            return response;
        }
    }
}
