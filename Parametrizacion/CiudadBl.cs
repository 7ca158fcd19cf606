/*
 * Manages city records in a MySQL database, joined to their departments and countries. It covers a
 * paged, searchable listing with a total count, lookup by id, insert, update, and a list of active
 * cities per department as value/text options. Each public method opens its own connection through
 * AccesoBaseDatos, runs parameterized commands, maps reader rows to the caller's type T with
 * Utils, and closes the connection in finally. Outcomes come back in a Transaction: State is set
 * to Ok only on success, and caught exceptions become Message text. Crear and Editar first call
 * the static name check to reject a duplicate within the department, then stamp the row with user
 * id, IP and user agent taken from the session object.
 */
using System;
using System.Collections.Generic;
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;

namespace BL.Parametrizacion
{
    public class CiudadBl
    {
        /// <summary>
        /// Held as dynamic, so Id, IpAddress and UserAgent are bound at run time when Crear and
        /// Editar read them; with the default null those reads throw, and the catch blocks report
        /// that through Message.
        /// </summary>
        private dynamic _sesion;

        public CiudadBl(object sesion = null)
        {
            _sesion = sesion;
        }

        /// <summary>
        /// Puts one page of cities in Result and the number of rows matching the filter in
        /// RecordsTotal. The count query and the page query share sqlFrom and sqlWhere, so the
        /// total covers exactly the rows that paging walks through.
        /// </summary>
        public Transaction Listar<T>(RequestDT request)
        {
            var t = new Transaction();
            // The instance created here is replaced by the opened one; if AbrirConexion throws,
            // this unopened instance is still what finally hands to CerrarConexion.
            var cn = new MySqlConnection(); //Connection recreaded by each method!
            try
            {
                cn = AccesoBaseDatos.AbrirConexion();
                var sqlSelect = "SELECT COUNT(*)";
                var sqlFrom =
                    "FROM par_ciudades c INNER JOIN par_deptos D ON c.ParDeptoId = D.Id INNER JOIN par_paises P ON D.ParPaisId = P.Id ";
                // The always-true condition lets the optional search clause be appended starting
                // with AND.
                var sqlWhere = "WHERE 1 = 1 ";

                var filtro = request.search.value;
                // A null or empty filter adds no condition, so every city is counted. Example:
                // filter "san" becomes the pattern "%san%", which matches when the city, country
                // or department name contains "san".
                if (!String.IsNullOrEmpty(filtro))
                    sqlWhere += " AND (c.Nombre LIKE @Search OR P.Nombre LIKE @Search OR D.Nombre LIKE @Search)";

                var sqlCount = $"{sqlSelect} {sqlFrom} {sqlWhere}";

                int recordsTotal;

                using (var cmd = cn.CreateCommand())
                {
                    cmd.CommandText = sqlCount;
                    cmd.Prepare();
                    // Bound even when the SQL has no @Search; a null filter concatenates as empty,
                    // giving "%%".
                    cmd.Parameters.AddWithValue("@Search", "%" + filtro + "%");
                    recordsTotal = Convert.ToInt32(cmd.ExecuteScalar());
                }

                var entidad = new List<T>();
                // With no matches the page query is skipped and Result stays an empty list.
                if (recordsTotal > 0)
                {
                    // Estado is turned into a label for 1 and 0; any other value yields NULL
                    // because the CASE has no ELSE.
                    var sqlSelectColumnas =
                        "SELECT c.Id AS Id, c.Nombre AS Nombre, P.Nombre as Pais, D.Nombre as Departamento, " +
                        "CASE c.Estado WHEN 1 THEN 'Activo' WHEN 0 THEN 'DesActivo' END AS Estado ";
                    // Order and limit arrive from the request as finished SQL text and are placed
                    // after the WHERE, in that order, as MySQL requires.
                    var sqlLimit = request.SqlLimit;
                    var sqlOrder = request.SqlOrder;
                    //concatenar todas las cadenas del query
                    var sql = $"{sqlSelectColumnas} {sqlFrom} {sqlWhere} {sqlOrder} {sqlLimit}";
                    using (var cmd = cn.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@Search", "%" + filtro + "%");
                        using (var dr = cmd.ExecuteReader())
                        {
                            entidad = Utils.AutoMapperList<T>(dr);
                        }
                    }
                }

                t.Result = entidad;
                t.RecordsTotal = recordsTotal;
                t.State = TransactionState.Ok;
            }
            catch (Exception e)
            {
                // On failure only Message is filled; State is not set to Ok and Result stays
                // unset.
                t.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cn);
            }

            return t;
        }

        /// <summary>
        /// Returns true when a city in the given department already has exactly this name.
        /// Exceptions are rethrown to the caller, which in Crear and Editar is caught and turned
        /// into Message. The finally block closes the connection even though the return happens
        /// inside the using block.
        /// </summary>
        public static bool ExisteNombrePorDepartamento(string nombre, long departamentoId, long? excluirId = null)
        {
            //the concrete mysql connection
            var cn = new MySqlConnection();
            try
            {
                cn = AccesoBaseDatos.AbrirConexion();
                string sql = "SELECT COUNT(*) FROM par_ciudades WHERE Nombre = @Nombre AND ParDeptoId = @DepartamentoId ";
                // Example: editing city 7 passes excluirId 7, so the row's own current name is not
                // counted as a duplicate.
                if (excluirId.HasValue)
                    sql += "AND Id <> @Id";

                using (var cmd = cn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Nombre", nombre);
                    cmd.Parameters.AddWithValue("@DepartamentoId", departamentoId);
                    if (excluirId.HasValue)
                        cmd.Parameters.AddWithValue("@Id", excluirId);
                    return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cn);
            }
        }

        /// <summary>
        /// Inserts a city with the audit fields from the session; Estado is not supplied. The
        /// duplicate check runs first, on its own connection, before this method opens one.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            var t = new Transaction();
            var cn = new MySqlConnection(); //Connection recreaded by each method!
            try
            {
                // A duplicate returns a fresh Transaction with State Error, skipping the insert.
                if (ExisteNombrePorDepartamento(model.Nombre, model.DepartamentoId))
                {
                    return new Transaction { Message = "Ya existe un país con este Nombre", State = TransactionState.Error };
                }

                cn = AccesoBaseDatos.AbrirConexion();
                var sql = "INSERT INTO par_ciudades (Nombre,  ParDeptoId, UsuarioId, IpAddress, UserAgent) VALUES (@Nombre,  @DepartamentoId, @SesionId, @IpAddress, @UserAgent)";
                using (var cmd = cn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Nombre", model.Nombre);
                    cmd.Parameters.AddWithValue("@DepartamentoId", model.DepartamentoId);
                    cmd.Parameters.AddWithValue("@SesionId", _sesion.Id);
                    cmd.Parameters.AddWithValue("@IpAddress", _sesion.IpAddress);
                    cmd.Parameters.AddWithValue("@UserAgent", _sesion.UserAgent);
                    // If no row is reported as inserted, t keeps neither Ok nor a message.
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        t.State = TransactionState.Ok;
                        t.Message = "Transacción finalizada correctamente.";
                    }
                }
            }
            catch (Exception ex)
            {
                t.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cn);
            }

            return t;
        }

        /// <summary>
        /// Reads one city by id together with its department id and that department's country id,
        /// which the query takes from par_deptos, so callers get the full chain for editing.
        /// </summary>
        public Transaction Consultar<T>(long id)
        {
            var t = new Transaction();
            var cn = new MySqlConnection(); //Connection recreaded by each method!
            try
            {
                cn = AccesoBaseDatos.AbrirConexion();
                var sql = "SELECT pc.Id AS Id, pc.Nombre AS Nombre, pc.Estado AS Estado, pd.Id AS DepartamentoId, pd.ParPaisId AS PaisId " +
                          "FROM par_ciudades pc INNER JOIN par_deptos pd ON pd.Id = pc.ParDeptoId WHERE pc.Id = @Id LIMIT 1";
                using (var cmd = cn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id", id);
                    // The mapped row comes from Utils.AutoMapper, which reads the reader
                    // positioned at the single result.
                    T row;
                    using (var dr = cmd.ExecuteReader())
                    {
                        row = Utils.AutoMapper<T>(dr);
                    }
                    t.Result = row;
                    t.State = TransactionState.Ok;
                }
            }
            catch (Exception e)
            {
                t.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cn);
            }

            return t;
        }

        /// <summary>
        /// Updates name, state, department and audit fields of the city whose Id is in the model.
        /// </summary>
        public Transaction Editar(dynamic model)
        {
            var t = new Transaction();
            var cn = new MySqlConnection(); //Connection recreaded by each method!
            try
            {
                // Passing model.Id excludes the edited city itself; on a duplicate only Message is
                // set, so State stays not Ok.
                if (ExisteNombrePorDepartamento(model.Nombre, model.DepartamentoId, model.Id))
                {
                    t.Message = "Error, el Nombre ya existe!";
                    return t;
                }
                    

                cn = AccesoBaseDatos.AbrirConexion();
                var sql = "UPDATE par_ciudades SET Nombre = @Nombre, Estado = @Estado, ParDeptoId  = @DepartamentoId, UsuarioId = @SesionId, IpAddress = @IpAddress, UserAgent = @UserAgent WHERE Id = @Id";
                using (var cmd = cn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id", model.Id);
                    cmd.Parameters.AddWithValue("@Nombre", model.Nombre);
                    cmd.Parameters.AddWithValue("@DepartamentoId", model.DepartamentoId);
                    cmd.Parameters.AddWithValue("@Estado", model.Estado);
                    cmd.Parameters.AddWithValue("@SesionId", _sesion.Id);
                    cmd.Parameters.AddWithValue("@IpAddress", _sesion.IpAddress);
                    cmd.Parameters.AddWithValue("@UserAgent", _sesion.UserAgent);
                    // An Id that matches no row leaves t without Ok and without a message.
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        t.State = TransactionState.Ok;
                        t.Message = "Transacción finalizada correctamente.";
                    }
                }
            }
            catch (Exception e)
            {
                t.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cn);
            }

            return t;
        }

        /// <summary>
        /// Returns Value/Text pairs for the active cities (Estado = 1) of one department. There is
        /// no ORDER BY, so rows come back in whatever order the database returns.
        /// </summary>
        public Transaction ListarOpcionesPorDepartamento<T>(long depatamentoId)
        {
            var t = new Transaction();
            var cn = new MySqlConnection(); //Connection recreaded by each method!
            try
            {
                cn = AccesoBaseDatos.AbrirConexion();
                var sql = "SELECT Id as Value, Nombre as Text FROM par_ciudades WHERE Estado = 1 AND ParDeptoId = @Id";
                var row = new List<T>();
                using (var cmd = cn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id", depatamentoId);
                    using (var dr = cmd.ExecuteReader())
                    {
                        row = Utils.AutoMapperList<T>(dr);
                    }
                    t.Result = row;
                    t.State = TransactionState.Ok;
                }
            }
            catch (Exception e)
            {
                t.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cn);
            }

            return t;
        }
    }
}
