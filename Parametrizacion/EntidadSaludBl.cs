/*
 * Manages health entity records in par_entidades_salud over MySQL, each tied to a country through
 * ParPaisId. Every instance method opens a connection from AccesoBaseDatos and closes it in a
 * finally block. It wraps its outcome in a Transaction, and an exception becomes that
 * Transaction's Message instead of being rethrown. Crear and Editar first call the static
 * ExisteNombre, which rethrows its errors, so a duplicate name within the same country stops the
 * write before a connection is opened. Listar runs a count query before the page query, and both
 * use the same WHERE clause.
 */
#region

using System;
using System.Collections.Generic;
using DAL;
using PPE.Utils;
using MySql.Data.MySqlClient;

#endregion

namespace BL.Parametrizacion
{
    public class EntidadSaludBl
    {
        #region Privadas

        /// <summary>
        /// Session read through dynamic binding. Crear and Editar read its Id, IpAddress and
        /// UserAgent for the audit columns, so a null session or a missing member fails at runtime
        /// and ends up in the returned Transaction's Message.
        /// </summary>
        private dynamic _sesion;

        #endregion

        #region SETs y GETs

        /// <summary>
        /// The session may be left out when the instance is used only with Listar, Consultar or
        /// ListarOpciones, since none of them touch it.
        /// </summary>
        public EntidadSaludBl(object sesion = null)
        {
            this._sesion = sesion;
        }

        #endregion

         #region Consultas

        /// <summary>
        /// Counts the rows in the given country whose Nombre matches nombre through LIKE, so % or _
        /// in the name act as wildcards; a null name is sent as an empty string. When excluirId is
        /// given, that row is left out. Example: if only row 12 holds the name and excluirId is 12,
        /// the count is 0 and the method returns false.
        /// </summary>
        public static bool ExisteNombre(string nombre, long paisId, long? excluirId = null)
        {
            var con = new MySqlConnection();
            try
            {
                var sqlSelect = "SELECT COUNT(*) FROM par_entidades_salud";
              
                var sqlWhere = "WHERE Nombre LIKE @Nombre AND ParPaisId = @Pais ";
                if (excluirId.HasValue)
                {
                    sqlWhere += "AND Id <> @Id";
                }
                con = AccesoBaseDatos.AbrirConexion();
                int res;
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = sqlSelect + " " + sqlWhere;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@nombre", nombre??"");
                    cmd.Parameters.AddWithValue("@pais", string.Format("{0}",paisId));
                    if (excluirId.HasValue) cmd.Parameters.AddWithValue("@Id", excluirId);
                    res = Convert.ToInt32(cmd.ExecuteScalar());
                }
                // COUNT(*) yields one scalar, and any positive count means the name is already
                // taken in that country.
                return res > 0;
            }
            catch (Exception)
            {
                // Rethrows unchanged; Crear and Editar call this inside their own try, so the
                // error reaches the caller as their Message.
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }
        }

        /// <summary>
        /// Serves a paged, searchable grid. The count query and the data query share sqlFrom and
        /// sqlWhere, so RecordsTotal is the number of rows matching the search, not the size of the
        /// whole table.
        /// </summary>
        public Transaction Listar<T>(RequestDT request)
        {
            var transaction = new Transaction();
            var con = new MySqlConnection();
            try
            {
                con = AccesoBaseDatos.AbrirConexion();

                var sqlSelect = "SELECT COUNT(*)";
                var sqlFrom = "FROM par_entidades_salud pes INNER JOIN par_paises pp ON pp.Id = pes.ParPaisId";
                var sqlWhere = "WHERE 1 = 1";
                var search = request.search.value;
                // An empty search keeps only WHERE 1 = 1, so every entity joined to a country is
                // counted. Otherwise a term such as ana becomes %ana% and matches either the
                // country name or the entity name.
                if (!string.IsNullOrEmpty(search))
                    sqlWhere += " AND ( pp.Nombre LIKE @search OR pes.Nombre LIKE @search )";
                var sqlCount = sqlSelect + " " + sqlFrom + " " + sqlWhere;
                int fc;
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = sqlCount;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@search", "%" + search + "%");
                    fc = Convert.ToInt32(cmd.ExecuteScalar());
                }
                var lst = new List<T>();
                // When nothing matches, the page query is skipped and Result is the empty list
                // with RecordsTotal 0.
                if (fc > 0)
                {
                    // Estado 1 and 0 are turned into text, and any other value yields NULL from
                    // the CASE.
                    string sql = "SELECT pes.Id, pes.Nombre, pp.Nombre AS Pais, CASE pes.Estado WHEN 1 THEN 'Activo' WHEN 0 THEN 'DesActivo' END AS Estado ";
                    var sqlLimit = request.SqlLimit;
                    var sqlOrder = request.SqlOrder;
                    // Ordering and paging arrive from the request as ready-made SQL fragments and
                    // are appended after the filter, in that order.
                    string sqlFormat = sql + " " + sqlFrom + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;
                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText = sqlFormat;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@search", "%" + search + "%");

                        using (var dr = cmd.ExecuteReader())
                        {
                            lst = Utils.AutoMapperList<T>(dr);
                        }
                    }
                }
                transaction = new Transaction
                {
                    Result = lst,
                    RecordsTotal = fc,
                    State = TransactionState.Ok
                };

            }
            catch (Exception e)
            {
                // On failure, the Transaction created at the start is returned with only the
                // exception text set.
                transaction.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }
            return transaction;
        }
        #endregion
        #region Operaciones

        /// <summary>
        /// Inserts a new entity for the model's country and records the session user, IP address
        /// and user agent. Estado is not written by this statement.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            var transaction = new Transaction();
            var con = new MySqlConnection();
            try
            {
                // Names are checked per country, so the same name may still exist under another
                // ParPaisId.
                if (ExisteNombre(model.Nombre, model.ParPaisId))
                {
                    transaction.Message = "El nombre ingresado ya existe.";
                    return transaction;
                }
                con = AccesoBaseDatos.AbrirConexion();
                var sqlFormat = "INSERT INTO par_entidades_salud (Nombre, ParPaisId, UsuarioId, IpAddress, UserAgent) VALUES (@Nombre, @PaisId, @SesionId, @IpAddress, @UserAgent)";
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = sqlFormat;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Nombre", model.Nombre);
                    cmd.Parameters.AddWithValue("@PaisId", model.ParPaisId);
                    cmd.Parameters.AddWithValue("@SesionId", _sesion.Id);
                    cmd.Parameters.AddWithValue("@IpAddress", _sesion.IpAddress);
                    cmd.Parameters.AddWithValue("@UserAgent", _sesion.UserAgent);

                    // The result is marked Ok only when a row is affected; otherwise the default
                    // Transaction is returned without a success message.
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        transaction.State = TransactionState.Ok;
                        transaction.Message = "Transacción finalizada correctamente.";
                    }
                }

            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }
            return transaction;
        }

        /// <summary>
        /// Reads one entity by Id with the raw ParPaisId and numeric Estado, unlike Listar, which
        /// returns the country name and Estado as text.
        /// </summary>
        public Transaction Consultar<T>(long id)
        {
            var transaction = new Transaction();
            var con = new MySqlConnection();
            try
            {
                con = AccesoBaseDatos.AbrirConexion();
                var sqlFormat = "SELECT Id, Nombre, ParPaisId, Estado FROM par_entidades_salud WHERE Id = @Id LIMIT 1";
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = sqlFormat;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id", id);
                    T model;
                    using (var dr = cmd.ExecuteReader())
                    {
                        // Utils.AutoMapper builds T from the reader, so T's members are expected
                        // to line up with the selected column names.
                        model = Utils.AutoMapper<T>(dr);
                    }
                    transaction = new Transaction { Result = model, State = TransactionState.Ok };
                }

            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }
            return transaction;
        }

        /// <summary>
        /// Updates the name, country and Estado of the row identified by model.Id, together with
        /// the audit columns taken from the session.
        /// </summary>
        public Transaction Editar(dynamic model)
        {
            var transaction = new Transaction();
            var con = new MySqlConnection();
            try
            {
                // Passing model.Id as excluirId keeps the row from conflicting with its own
                // unchanged name, while a clash with any other row in the same country blocks the
                // update.
                if (ExisteNombre(model.Nombre, model.ParPaisId, model.Id))
                {
                    transaction.Message = "Ya existe un registro con este Nombre.";
                    return transaction;
                }
                con = AccesoBaseDatos.AbrirConexion();

                var sqlFormat = "UPDATE par_entidades_salud SET Nombre = @Nombre, ParPaisId = @PaisId, Estado = @Estado,UsuarioId = @SesionId, IpAddress = @IpAddress, UserAgent = @UserAgent  WHERE Id = @Id";
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = sqlFormat;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Nombre", model.Nombre);
                    cmd.Parameters.AddWithValue("@PaisId", model.ParPaisId);
                    cmd.Parameters.AddWithValue("@Estado", model.Estado);
                    cmd.Parameters.AddWithValue("@Id", model.Id);
                    cmd.Parameters.AddWithValue("@SesionId", _sesion.Id);
                    cmd.Parameters.AddWithValue("@IpAddress", _sesion.IpAddress);
                    cmd.Parameters.AddWithValue("@UserAgent", _sesion.UserAgent);

                    // An Id that matches no row affects nothing, so State is not set to Ok and no
                    // success message is added.
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        transaction.State = TransactionState.Ok;
                        transaction.Message = "Transacción finalizada correctamente.";
                    }
                }

            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }
            return transaction;
        }

        #endregion

         /// <summary>
         /// Feeds a selection list with only the active entities (Estado = 1) of one country,
         /// sorted by name. The columns are aliased value and Text so that Utils.AutoMapperList can
         /// fill T.
         /// </summary>
         public Transaction ListarOpciones<T>(long paisId)
        {
            var transaction = new Transaction();
            var con = new MySqlConnection();
            try
            {
                con = AccesoBaseDatos.AbrirConexion();
                var sqlFormat = "SELECT Id as value, Nombre as Text FROM par_entidades_salud WHERE Estado = 1  AND ParPaisId = @PaisId ORDER BY Nombre ASC";
                var lst = new List<T>();
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = sqlFormat;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@PaisId", paisId);
                    using (var dr = cmd.ExecuteReader())
                    {
                        lst = Utils.AutoMapperList<T>(dr);
                    }
                    // Built inside the using block after the reader is mapped, so a query or
                    // mapping failure leaves the initial Transaction holding only the exception
                    // text.
                    transaction = new Transaction
                    {
                        Result = lst,
                        State = TransactionState.Ok
                    };
                }

            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }
            return transaction;
        }
    }
}
