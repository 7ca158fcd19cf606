/*
 * Reads and writes contract-type rows in ges_tipos_contratos, each tied to a country in
 * par_paises, and wraps each outcome in a Transaction whose Message carries the exception text on
 * failure instead of throwing. Listar, Consultar, Editar and Crear each take a connection from
 * AccesoBaseDatos and release it in a finally block, while the two option lists go through
 * ADB.QueryList with an anonymous parameter object. Crear and Editar first call the static
 * ExisteNombrePorPais, on its own connection, to reject a name already used in the same country.
 * They then stamp the row with the user id, IP address and user agent read from the session given
 * to the constructor.
 */
using System;
using MySql.Data.MySqlClient;
using DAL;
using System.Collections.Generic;
using PPE.Utils;

namespace BL.Parametrizacion
{
    public class TipoContratoBl
    {
        /// <summary>
        /// Editar and Crear read this session's Id, IpAddress and UserAgent, so those two need a
        /// non-null session; the listing and lookup methods never touch it.
        /// </summary>
        private dynamic _sesion;

        /// <summary>
        /// The session defaults to null, which is enough for the listing, lookup and option
        /// methods.
        /// </summary>
        public TipoContratoBl(dynamic sesion = null)
        {
            _sesion = sesion;
        }

        /// <summary>
        /// Returns one page of contract types for a grid. A COUNT query fills RecordsTotal; only
        /// when that count is above zero does a second query run, reusing the same join and WHERE
        /// clause plus the request's ORDER BY and LIMIT, and map its rows to T. With a total of
        /// zero, Result is an empty list. On any exception, the initial Transaction comes back with
        /// only Message set.
        /// </summary>
        public Transaction Listar<T>(RequestDT request)
        {
            var transaction = new Transaction();
            // Created up front so the finally block always has a connection to hand to
            // CerrarConexion, even when AbrirConexion throws.
            var conexion = new MySqlConnection();
            try
            {
                conexion = AccesoBaseDatos.AbrirConexion();

                var sqlQt = "SELECT COUNT(c.Id) ";
                var sqlJoin = "FROM ges_tipos_contratos c INNER JOIN par_paises p ON c.ParPaisId = p.Id ";
                // WHERE 1 = 1 lets the optional search filter be appended with a leading AND.
                var sqlWhere = "WHERE 1 = 1";

                var search = request.search.value;
                // One @Search placeholder is matched against both the contract-type name and the
                // country name; a search of "Ind" becomes the pattern %Ind% and matches a row
                // where either column contains it.
                if (search != null) sqlWhere += " AND ( c.Nombre LIKE @Search OR p.Nombre LIKE @Search )";

                var sqlCount = sqlQt + " " + sqlJoin + " " + sqlWhere;
                int recordsTotal;
                using (var cmd = conexion.CreateCommand())
                {
                    cmd.CommandText = sqlCount;
                    cmd.Prepare();
                    // The parameter is bound whether or not the filter was added; with a null
                    // search the pattern is "%%" and the SQL has no placeholder that uses it.
                    cmd.Parameters.AddWithValue("@Search", "%" + search + "%");
                    recordsTotal = Convert.ToInt32(cmd.ExecuteScalar());
                }

                var pattern = new List<T>();
                if (recordsTotal > 0)
                {
                    // Estado is turned into the labels Activo (value 1) or Inactivo (any other
                    // value) in SQL, so T receives text rather than the number.
                    var sqlQ = "Select c.Id AS Id, c.Nombre AS Nombre, p.Nombre AS Pais, " +
                               "CASE c.Estado WHEN 1 THEN 'Activo' ELSE 'Inactivo' END AS Estado";
                    // Both fragments come from the request as ready-made SQL text and are
                    // concatenated as is after the WHERE clause.
                    var sqlLimit = request.SqlLimit;
                    var sqlOrder = request.SqlOrder;

                    var sqlQuery = sqlQ + " " + sqlJoin + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;
                    using (var cmd = conexion.CreateCommand())
                    {
                        cmd.CommandText = sqlQuery;
                        cmd.Prepare();
                        // Bound again because each command has its own parameter collection.
                        cmd.Parameters.AddWithValue("@Search", "%" + search + "%");
                        using (var dr = cmd.ExecuteReader())
                        {
                            pattern = Utils.AutoMapperList<T>(dr);
                        }
                    }
                }

                // A fresh Transaction replaces the initial one only after both queries succeed.
                transaction = new Transaction
                {
                    Result = pattern,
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
                AccesoBaseDatos.CerrarConexion(conexion);
            }
            return transaction;
        }

        /// <summary>
        /// Loads one contract type by Id into T, with ParPaisId aliased to PaisId, the name Editar
        /// and Crear read from their model. State is set to Ok whatever Utils.AutoMapper returns,
        /// including when no row has that Id.
        /// </summary>
        public Transaction Consultar<T>(long id)
        {
            var transaction = new Transaction();
            var conexion = new MySqlConnection();
            try
            {
                conexion = AccesoBaseDatos.AbrirConexion();

                var sqlQuery = "SELECT Id, Nombre, Estado, ParPaisId AS PaisId " +
                               " FROM ges_tipos_contratos WHERE Id = @Id LIMIT 1";

                using (var cmd = conexion.CreateCommand())
                {
                    cmd.CommandText = sqlQuery;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id", id);
                    T model;
                    using (var dr = cmd.ExecuteReader())
                    {
                        model = Utils.AutoMapper<T>(dr);
                    }

                    transaction = new Transaction
                    {
                        Result = model,
                        State = TransactionState.Ok
                    };
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conexion);
            }
            return transaction;
        }

        public Transaction ListarOpciones<T>(long pais)
        {
            var transaction = new Transaction();
            try
            {
                var sqlQuery = "SELECT Id AS Value, Nombre AS Text FROM ges_tipos_contratos " +
                               "WHERE ParPaisId = @Pais and Estado = 1";
                var model = new { Pais = pais };
                var pattern = ADB.QueryList<T>(sqlQuery, model);
                transaction = new Transaction
                {
                    Result = pattern,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            return transaction;
        }

        /// <summary>
        /// Updates the name, state and country of the row with model.Id and records the session's
        /// user, IP and user agent. A name already used by another row of the same country stops
        /// the update with an error message. The row's own Id is excluded from that check, so
        /// saving a row under its current name passes. State becomes Ok only when ExecuteNonQuery
        /// returns a count above zero.
        /// </summary>
        public Transaction Editar(dynamic model)
        {
            var transaction = new Transaction();
            var conexion = new MySqlConnection();
            try
            {
                if (ExisteNombrePorPais(model.Nombre, model.PaisId, model.Id))
                {
                    transaction.Message = "Error, el Nombre ya existe!";
                    // Returning here still runs the finally block, which receives the unopened
                    // connection created above.
                    return transaction;
                }

                conexion = AccesoBaseDatos.AbrirConexion();
                var sqlQuery = "UPDATE ges_tipos_contratos SET Nombre = @Nombre, Estado = @Estado, ParPaisId = @PaisId, " +
                               "UsuarioId = @SesionId, IpAddress = @IpAddress, UserAgent = @UserAgent WHERE Id = @Id";
                using (var cmd = conexion.CreateCommand())
                {
                    cmd.CommandText = sqlQuery;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Nombre", model.Nombre);
                    cmd.Parameters.AddWithValue("@Id", model.Id);
                    cmd.Parameters.AddWithValue("@Estado", model.Estado);
                    cmd.Parameters.AddWithValue("@PaisId", model.PaisId);
                    cmd.Parameters.AddWithValue("@SesionId", _sesion.Id);
                    cmd.Parameters.AddWithValue("@IpAddress", _sesion.IpAddress);
                    cmd.Parameters.AddWithValue("@UserAgent", _sesion.UserAgent);
                    var res = cmd.ExecuteNonQuery();
                    if (res > 0)
                    {
                        transaction.State = TransactionState.Ok;
                        transaction.Message = "Edición tipo de contratos exitoso";
                    }
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conexion);
            }
            return transaction;
        }

        /// <summary>
        /// Counts the rows of the given country whose Nombre matches nombre with LIKE, optionally
        /// leaving out row excluirId, and returns true for any count above zero. For example,
        /// editing Id 7 named "Fijo" in country 3 counts only the other rows of country 3 named
        /// "Fijo". No wildcards are added, so the whole name is compared, though % or _ inside
        /// nombre act as LIKE wildcards. Exceptions propagate to the caller; Crear and Editar catch
        /// them into Message.
        /// </summary>
        public static bool ExisteNombrePorPais(string nombre, long parPaisId, long? excluirId = null)
        {
            var conexion = new MySqlConnection();
            try
            {
                conexion = AccesoBaseDatos.AbrirConexion();

                var sqlQuery = "SELECT COUNT(*) FROM ges_tipos_contratos WHERE Nombre LIKE @Nombre " +
                               "AND ParPaisId = @PaisId ";
                // The Id clause and its parameter are added under the same condition, so the SQL
                // and the parameter list stay in step.
                if (excluirId.HasValue)
                    sqlQuery += "AND Id <> @Id";

                int res;
                using (var cmd = conexion.CreateCommand())
                {
                    cmd.CommandText = sqlQuery;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Nombre", nombre);
                    cmd.Parameters.AddWithValue("@PaisId", parPaisId);
                    if (excluirId.HasValue)
                        cmd.Parameters.AddWithValue("@Id", excluirId);
                    res = Convert.ToInt32(cmd.ExecuteScalar());
                }

                return res > 0;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conexion);
            }
        }

        /// <summary>
        /// Inserts a contract type for model.PaisId after the same duplicate-name check as Editar,
        /// but with no Id to exclude. Estado is not part of the INSERT, so the row takes whatever
        /// the table supplies for it.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            var transaction = new Transaction();
            var conexion = new MySqlConnection();

            try
            {
                if (ExisteNombrePorPais(model.Nombre, model.PaisId))
                {
                    transaction.Message = "Error, el Nombre ya existe!";
                    return transaction;
                }

                conexion = AccesoBaseDatos.AbrirConexion();

                var sqlQuery = "INSERT INTO ges_tipos_contratos (Nombre, ParPaisId, UsuarioId, IpAddress, UserAgent) " +
                               "VALUES (@Nombre, @PaisId, @SesionId, @IpAddress, @UserAgent)";

                using (var cmd = conexion.CreateCommand())
                {
                    cmd.CommandText = sqlQuery;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Nombre", model.Nombre);
                    cmd.Parameters.AddWithValue("@PaisId", model.PaisId);
                    cmd.Parameters.AddWithValue("@SesionId", _sesion.Id);
                    cmd.Parameters.AddWithValue("@IpAddress", _sesion.IpAddress);
                    cmd.Parameters.AddWithValue("@UserAgent", _sesion.UserAgent);

                    var res = cmd.ExecuteNonQuery();
                    if (res > 0)
                    {
                        transaction.State = TransactionState.Ok;
                        transaction.Message = "Creación tipo de contrato exitoso";
                    }
                }
            }
            catch (Exception ex)
            {
                // Unlike the other methods, Message here gets the full exception text, including
                // the stack trace.
                transaction.Message = ex.ToString();
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conexion);
            }
            return transaction;
        }

        public Transaction ListarOpcionesPorPais<T>(long idPais)
        {
            var transaction = new Transaction();
            var sql = "SELECT ID AS Value, NOMBRE as TEXT FROM ges_tipos_contratos " +
                                "WHERE ESTADO = 1 AND ParPaisId = @IdPais";

            try
            {
                transaction.Result = ADB.QueryList<T>(sql, new { IdPais = idPais });
                transaction.State = TransactionState.Ok;
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            return transaction;
        }
    }
}
