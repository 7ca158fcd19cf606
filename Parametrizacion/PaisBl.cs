/*
 * Lists, looks up, creates and edits country rows in the par_paises table. Each public method
 * opens its own MySQL connection through AccesoBaseDatos and closes it in a finally block. Results
 * come back wrapped in a Transaction: State Ok on success, State Alert for a duplicate name, or
 * the exception's message when a step throws. Crear and Editar first call the static ExisteNombre
 * check, which uses a separate connection, and then write audit columns taken from the session
 * object given to the constructor. Listar supports server-side paging by returning the filtered
 * row count together with one page of rows.
 */
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;
using System;
using System.Collections.Generic;

namespace BL.Parametrizacion
{
    public class PaisBl
    {
        /// <summary>
        /// Session object supplied by the caller. Only Crear and Editar read it, taking its Id,
        /// IpAddress and UserAgent for the audit columns, so it must be set before either is
        /// called.
        /// </summary>
        dynamic _sesion;

        /// <summary>
        /// The session defaults to null, which is enough for the read-only methods Listar,
        /// ListarOpciones and Consultar.
        /// </summary>
        public PaisBl(dynamic sesion = null)
        {
            _sesion = sesion;
        }

        /// <summary>
        /// Runs two queries on one connection. The first is a count with the search filter; the
        /// second fetches the page of rows with the request's ordering and limit appended, and it
        /// runs only if that count is above zero. RecordsTotal carries the filtered count, so with
        /// search "ar" matching 3 of 20 rows it is 3, not 20.
        /// </summary>
        public Transaction Listar<T>(RequestDT request)
        {
            Transaction ts = new Transaction();
            MySqlConnection conexion = new MySqlConnection();
            try
            {
                conexion = AccesoBaseDatos.AbrirConexion();

                //Capturar total de filas (para que el datatable pueda realizar páginación en el server-side)
                string sqlTotal = "SELECT COUNT(*)";
                string sqlFrom = "FROM par_paises";
                string sqlWhere = "WHERE 1 = 1";

                //le anexamos los filtros del buscador
                string search = request.search.value;
                // The same @Search pattern is tested against three columns. With an empty search
                // the WHERE stays "1 = 1" and every row is counted.
                if (!String.IsNullOrEmpty(search)) sqlWhere += " AND ( Nombre LIKE @Search OR Moneda LIKE @Search OR SimboloMonetario LIKE @Search )";

                string query = sqlTotal + " " + sqlFrom + " " + sqlWhere;
                int resultado;   //Resultado es la cant de filas actual dependiendo del buscador aplicado anteriormente.
                List<T> lista = new List<T>();
                using (MySqlCommand cmd = conexion.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();
                    // Wraps the term in wildcards, so "ar" becomes "%ar%" and matches anywhere in
                    // the text. When there is no filter the parameter is still added, but the
                    // query does not reference it.
                    cmd.Parameters.AddWithValue("@Search", "%" + search + "%");

                    resultado = Convert.ToInt32(cmd.ExecuteScalar());
                }

                //Capturar registros (con filtros y paginación aplicados)
                if (resultado > 0)
                {
                    string sqlSelect = "SELECT Id, Nombre, Moneda, SimboloMonetario, Estado " + "AS Estado ";
                    // SqlOrder and SqlLimit come from the request as ready SQL fragments and are
                    // placed after the WHERE clause in that order, since MySQL requires ORDER BY
                    // before LIMIT.
                    string sqlLimit = request.SqlLimit;
                    string sqlOrder = request.SqlOrder;
                    string query_dt = sqlSelect + " " + sqlFrom + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;

                    using (MySqlCommand cmd = conexion.CreateCommand())
                    {
                        cmd.CommandText = query_dt;
                        cmd.Prepare();
                        // The page query reuses sqlWhere, so it needs the same @Search parameter
                        // as the count query.
                        cmd.Parameters.AddWithValue("@Search", "%" + search + "%");
                        using (MySqlDataReader dr = cmd.ExecuteReader())
                        {
                            // Builds the list of T from the reader's rows with
                            // Utils.AutoMapperList.
                            lista = Utils.AutoMapperList<T>(dr);
                        }
                    }
                }

                // Replaces the empty Transaction only when every step succeeds; if anything
                // throws, the original ts is returned with just Message set. When the count was
                // zero, Result is an empty list.
                ts = new Transaction()
                {
                    Result = lista,
                    RecordsTotal = resultado,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                ts.Message = ex.Message;
            }
            finally
            {
                // CerrarConexion runs on every path, including when AbrirConexion itself failed
                // and conexion is still the unopened object created above.
                AccesoBaseDatos.CerrarConexion(conexion);
            }
            return ts;
        }

        /// <summary>
        /// Returns only active countries (Estado = 1) as Value/Text pairs, with Id as Value and
        /// Nombre as Text, sorted by name. There is no paging or filtering.
        /// </summary>
        public Transaction ListarOpciones<T>()
        {
            Transaction ts = new Transaction();
            MySqlConnection conexion = new MySqlConnection();
            try
            {
                conexion = AccesoBaseDatos.AbrirConexion();
                string query = "SELECT Id AS Value, Nombre AS Text FROM par_paises WHERE Estado = 1 ORDER BY Text";
                List<T> lista = new List<T>();
                using (MySqlCommand cmd = conexion.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();
                    using (MySqlDataReader dr = cmd.ExecuteReader())
                    {
                        lista = Utils.AutoMapperList<T>(dr);
                    }
                }

                ts.Result = lista;
                ts.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                ts.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conexion);
            }
            return ts;
        }

        /// <summary>
        /// Returns an Alert, before opening its own connection, if the name is already used by an
        /// active country; otherwise it inserts the row with the session's audit fields. Estado is
        /// not in the column list, so the inserted row takes the column's default.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            Transaction ts = new Transaction();
            MySqlConnection conexion = new MySqlConnection();
            try
            {

                if (ExisteNombre(model.Nombre))
                {
                    return new Transaction { Message = "Ya existe un país con este Nombre", State = TransactionState.Alert };
                }

                conexion = AccesoBaseDatos.AbrirConexion();
                string query = "INSERT INTO par_paises (Nombre, Moneda, SimboloMonetario, UsuarioId, IpAddress, UserAgent) " +
                    "VALUES (@Nombre, @Moneda, @SimboloMonetario, @SesionId, @IpAddress, @UserAgent)";

                using (MySqlCommand cmd = conexion.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Nombre", model.Nombre);
                    cmd.Parameters.AddWithValue("@Moneda", model.Moneda);
                    cmd.Parameters.AddWithValue("@SimboloMonetario", model.SimboloMonetario);
                    cmd.Parameters.AddWithValue("@SesionId", _sesion.Id);
                    cmd.Parameters.AddWithValue("@IpAddress", _sesion.IpAddress);
                    cmd.Parameters.AddWithValue("@UserAgent", _sesion.UserAgent);

                    // State becomes Ok only when a row was inserted. If none is affected, the
                    // Transaction comes back with its default State and no message.
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        ts.State = TransactionState.Ok;
                        ts.Message = "Transacción finalizada correctamente.";
                    }
                }
            }
            catch (Exception ex)
            {
                ts.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conexion);
            }
            return ts;
        }

        /// <summary>
        /// Reads at most one row matching the given Id and maps it to a single T with
        /// Utils.AutoMapper.
        /// </summary>
        public Transaction Consultar<T>(long id)
        {
            Transaction ts = new Transaction();
            MySqlConnection conexion = new MySqlConnection();
            try
            {
                conexion = AccesoBaseDatos.AbrirConexion();
                string query = "SELECT Id, Nombre, Moneda, SimboloMonetario, Estado FROM par_paises WHERE Id = @Id LIMIT 1";
                using (MySqlCommand cmd = conexion.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id", id);

                    T obj;
                    using (MySqlDataReader dr = cmd.ExecuteReader())
                    {
                        obj = Utils.AutoMapper<T>(dr);
                    }

                    ts = new Transaction()
                    {
                        Result = obj,
                        State = TransactionState.Ok
                    };
                }
            }
            catch (Exception ex)
            {
                ts.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conexion);
            }
            return ts;
        }

        public Transaction Editar(dynamic model)
        {
            Transaction ts = new Transaction();
            MySqlConnection conexion = new MySqlConnection();
            try
            {
                // Passing model.Id as excluirId keeps a country that retains its own name from
                // being reported as a duplicate of itself.
                if (ExisteNombre(model.Nombre, model.Id))
                {
                    return new Transaction { Message = "Ya existe un país con este Nombre", State = TransactionState.Alert };
                }

                conexion = AccesoBaseDatos.AbrirConexion();
                string query = "UPDATE par_paises SET " +
                    "Nombre = @Nombre," +
                    "Moneda = @Moneda," +
                    "SimboloMonetario = @SimboloMonetario," +
                    "Estado = @Estado, " +
                    "UsuarioId = @SesionId, " +
                    "IpAddress = @IpAddress, " +
                    "UserAgent = @UserAgent " +
                    "WHERE Id = @Id";

                using (MySqlCommand cmd = conexion.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Nombre", model.Nombre);
                    cmd.Parameters.AddWithValue("@Moneda", model.Moneda);
                    cmd.Parameters.AddWithValue("@SimboloMonetario", model.SimboloMonetario);
                    cmd.Parameters.AddWithValue("@Estado", model.Estado);
                    cmd.Parameters.AddWithValue("@Id", model.Id);
                    cmd.Parameters.AddWithValue("@SesionId", _sesion.Id);
                    cmd.Parameters.AddWithValue("@IpAddress", _sesion.IpAddress);
                    cmd.Parameters.AddWithValue("@UserAgent", _sesion.UserAgent);

                    // An Id that matches no row affects zero rows, so State is left at its default
                    // rather than Ok.
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        ts.State = TransactionState.Ok;
                        ts.Message = "Transacción finalizada correctamente.";
                    }
                }
            }
            catch (Exception ex)
            {
                ts.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conexion);
            }
            return ts;
        }




        /****FUNCIONES DE VALIDACION ANTES DE GUARDADO - EN BASE DE DATOS*****/

        public static bool ExisteNombre(string nombrePais, long? excluirId = null)
        {
            // Opens and closes its own connection, independent of any connection the caller holds.
            MySqlConnection conexion = new MySqlConnection();
            try
            {
                conexion = AccesoBaseDatos.AbrirConexion();
                // Counts only active rows whose Nombre equals the given name, so inactive
                // countries with the same name never block a save.
                string query = "SELECT Count(*) FROM par_paises WHERE Estado = 1 AND Nombre = @Nombre ";

                // With excluirId set, for example 7, the query adds "Id <> @Id", so row 7 is left
                // out of the count.
                query = excluirId != null ? query + " AND Id <> @Id" : query;

                using (MySqlCommand cmd = conexion.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Nombre", nombrePais);
                    if (excluirId != null) cmd.Parameters.AddWithValue("@Id", excluirId);

                    // The COUNT result from ExecuteScalar is converted through its string form to
                    // a long, and any count above zero means the name is taken.
                    long resultado = Int64.Parse(cmd.ExecuteScalar().ToString());
                    return resultado > 0;
                }
            }
            catch (Exception)
            {
                // Exceptions are rethrown unchanged. In Crear and Editar the caller's catch
                // handles them, and they end up in the Transaction's Message.
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conexion);
            }
        }
    }
}
