/*
 * Data access for the par_proveedores_servicios table through MySQL: a paged and searchable list,
 * create, fetch by Id, edit, and an active-only Value/Text option list. Each public method opens
 * its own connection from AccesoBaseDatos, runs parameterised SQL and closes the connection in
 * finally. Errors come back as a Transaction whose Message is the exception text rather than being
 * thrown. Crear and Editar first call ExisteNombre on a separate connection to reject duplicate
 * names. They then record the session's user Id, IP address and user agent with the row.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using DAL;
using PPE.Utils;

namespace BL.Parametrizacion
{
    public class ProveedorServicioBl
    {
        /// <summary>
        /// Read only by Crear and Editar, for Id, IpAddress and UserAgent. With the default null,
        /// those dynamic accesses throw, and the catch turns that into a Transaction carrying only
        /// the message.
        /// </summary>
        private dynamic _sesion;

        public ProveedorServicioBl(dynamic sesion = null)
        {
            _sesion = sesion;
        }
        #region Listar

        public Transaction Listar<T>(RequestDT request)
        {
            var transaction = new Transaction();
            // Starts as an unopened connection so the finally block always has a non-null object
            // to close, even if AbrirConexion throws.
            var conn = new MySqlConnection();

            try
            {
                conn = AccesoBaseDatos.AbrirConexion();

                var sqlCount = "SELECT COUNT(*)";
                var sqlSelect = "SELECT Id, Nombre, CASE Estado WHEN 1 THEN 'Activo' WHEN 0 THEN 'DesActivo' END AS Estado ";
                var sqlFrom = "FROM par_proveedores_servicios";
                // An always-true base condition lets optional filters be appended uniformly with "
                // AND ...".
                var sqlWhere = "WHERE 1 = 1";
                var sqlOrder = request.SqlOrder;
                // Ordering and paging clauses come from the request already formatted and are
                // appended verbatim to the page query only, not to the count.
                var sqlLimit = request.SqlLimit;

                //Aquí contruiriamos los Filtros
                if (!String.IsNullOrEmpty(request.search.value))
                    sqlWhere += " AND ( Nombre LIKE @Search )";

                // The count uses the same FROM and WHERE as the page query. With a search it
                // counts matching rows only, e.g. "ab" becomes "%ab%" and counts names containing
                // "ab".
                var sqlFormat = sqlCount + " " + sqlFrom + " " + sqlWhere;

                int recordsTotal = 0;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sqlFormat;
                    cmd.Prepare();

                    //Search
                    cmd.Parameters.AddWithValue("@Search", "%" + request.search.value + "%");

                    recordsTotal = int.Parse(cmd.ExecuteScalar().ToString());
                }

                //Solo si existe información consultamos
                var result = new List<T>();
                // Skips the second query when the count is zero, so Result is then an empty list.
                if (recordsTotal > 0)
                {
                    sqlFormat = sqlSelect + " " + sqlFrom + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;

                    using (MySqlCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = sqlFormat;
                        cmd.Prepare();

                        //Search
                        cmd.Parameters.AddWithValue("@Search", "%" + request.search.value + "%");

                        using (var dr = cmd.ExecuteReader())
                        {
                            result = PPE.Utils.Utils.AutoMapperList<T>(dr);
                        } 
                    }
                }

                // Replaces the initial transaction only on full success. If anything above throws,
                // the original object is returned with just Message set.
                transaction = new Transaction
                {
                    Result = result,
                    /*
                     * Este dato es para la paginación 
                     * Representa el total de Registros en la base de datos
                     */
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
                AccesoBaseDatos.CerrarConexion(conn);
            }

            return transaction;
        }

        

        #endregion

        #region Crear

        /// <summary>
        /// The model must expose Nombre. A duplicate among active rows returns NoChange without
        /// touching the database for the insert.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            var transaction = new Transaction();
            var conn = new MySqlConnection();

            try
            {
                // Runs before this method's connection is opened. An exception from ExisteNombre
                // is rethrown there and lands in this method's catch.
                if (ExisteNombre(model.Nombre))
                {
                    // Returning inside try still runs finally, which closes the still-unopened
                    // connection object.
                    return new Transaction
                    {
                        Message = "Ya existe un registro con este Nombre",
                        State = TransactionState.NoChange
                    };
                }

                conn = AccesoBaseDatos.AbrirConexion();

                // Estado is not set here, so the new row gets the column's database default.
                var sql = "INSERT INTO par_proveedores_servicios (Nombre, UsuarioId, IpAddress, UserAgent) VALUES (@Nombre, @SesionId, @IpAddress, @UserAgent)";
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@Nombre", model.Nombre);
                    cmd.Parameters.AddWithValue("@SesionId", _sesion.Id);
                    cmd.Parameters.AddWithValue("@IpAddress", _sesion.IpAddress);
                    cmd.Parameters.AddWithValue("@UserAgent", _sesion.UserAgent);

                    // If no row is affected, State keeps whatever value a new Transaction starts
                    // with, and Message stays empty.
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
                AccesoBaseDatos.CerrarConexion(conn);
            }

            return transaction;
        }

        #endregion

        #region Consultar

        /// <summary>
        /// Looks up a single row by Id, passed as a string parameter. The reader's first row is
        /// mapped onto T by the shared AutoMapper.
        /// </summary>
        public Transaction Consultar<T>(string id)
        {
            var transaction = new Transaction();
            var conn = new MySqlConnection();

            try
            {
                conn = AccesoBaseDatos.AbrirConexion();

                // Unlike Listar, Estado is returned as the raw stored value, not as a label.
                var sql = "SELECT Id, Nombre, Estado FROM par_proveedores_servicios WHERE Id = @Id LIMIT 1";
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@Id", id);

                    T result;
                    using (var dr = cmd.ExecuteReader())
                    {
                        result = PPE.Utils.Utils.AutoMapper<T>(dr);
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
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }

            return transaction;
        }

        #endregion

        #region Editar

        /// <summary>
        /// The model must expose Id, Nombre and Estado. The duplicate check excludes the row being
        /// edited so that keeping its own name is allowed.
        /// </summary>
        public Transaction Editar(dynamic model)
        {
            var transaction = new Transaction();
            var conn = new MySqlConnection();

            try
            {
                // Example: editing Id 5 with Nombre "X" counts active rows named "X" whose Id is
                // not 5. A count above zero rejects the edit.
                if (ExisteNombre(model.Nombre, model.Id))
                {
                    return new Transaction
                    {
                        Message = "Ya existe un registro con este Nombre",
                        State = TransactionState.NoChange
                    };
                }

                conn = AccesoBaseDatos.AbrirConexion();

                // Overwrites the audit columns with the current session on each edit, the same as
                // Crear does on insert.
                var sql = "UPDATE par_proveedores_servicios SET Nombre = @Nombre," +
                    "Estado = @Estado, UsuarioId = @SesionId, IpAddress = @IpAddress, UserAgent = @UserAgent WHERE Id = @Id";

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@Nombre", model.Nombre);
                    cmd.Parameters.AddWithValue("@Estado", model.Estado);
                    cmd.Parameters.AddWithValue("@Id", model.Id);
                    cmd.Parameters.AddWithValue("@SesionId", _sesion.Id);
                    cmd.Parameters.AddWithValue("@IpAddress", _sesion.IpAddress);
                    cmd.Parameters.AddWithValue("@UserAgent", _sesion.UserAgent);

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
                AccesoBaseDatos.CerrarConexion(conn);
            }

            return transaction;
        }

        #endregion

        #region AuxiliarPrivadas

        #region ExisteNombre


        /// <summary>
        /// Returns true when at least one row with Estado = 1 already has exactly this Nombre.
        /// Inactive rows never block a name. When excluirId is given, that row is left out of the
        /// count.
        /// </summary>
        public static bool ExisteNombre(string nombre, long? excluirId = null)
        {
            var conn = new MySqlConnection();

            try
            {
                conn = AccesoBaseDatos.AbrirConexion();

                var sqlCount = "SELECT COUNT(*) FROM par_proveedores_servicios WHERE Estado = 1 AND Nombre = @Nombre ";
                // The Id condition and its parameter are added together, so the SQL and the
                // parameters always match.
                sqlCount = excluirId != null ? sqlCount + " AND Id <> @Id" : sqlCount;

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sqlCount;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@Nombre", nombre);

                    if (excluirId != null)
                        cmd.Parameters.AddWithValue("@Id", excluirId);

                    // COUNT(*) is parsed from its string form into a long before comparing.
                    var total = long.Parse(cmd.ExecuteScalar().ToString());
                    return total > 0;
                }
            }
            catch (Exception)
            {
                // Rethrows with the original stack. Callers Crear and Editar convert it into a
                // Transaction message, and finally still closes the connection.
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
        }


        #endregion
        #endregion
        
        
        #region ListarOpciones
        
          /// <summary>
          /// Feeds selection lists. Only active rows are returned, sorted by name.
          /// </summary>
          public Transaction ListarOpciones<T>()
        {
            var transaction = new Transaction();
            var conn = new MySqlConnection();

            try
            {
                conn = AccesoBaseDatos.AbrirConexion();

                // The aliases rename the columns to Value and Text, the names AutoMapperList sees
                // when filling T, and ORDER BY uses the alias.
                var sql = "SELECT Id AS Value, Nombre AS Text FROM par_proveedores_servicios WHERE Estado = 1 ORDER BY Text";

                var result = new List<T>();
                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();

                    using (var dr = cmd.ExecuteReader())
                    {
                        result = PPE.Utils.Utils.AutoMapperList<T>(dr);
                    } 
                }

                // Unlike Listar, the existing transaction object is filled in place, so no record
                // count is set.
                transaction.Result = result;
                transaction.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }

            return transaction;
        }
        #endregion
    }
}
