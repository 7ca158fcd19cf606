/*
 * Reads and writes traffic-department rows in ges_deptos_trafico for grids, option lists and
 * per-user assignment screens. Every method except ListarOpciones opens its own connection through
 * AccesoBaseDatos and closes it in a finally block, so no connection or state carries over between
 * calls. The grid methods first run a COUNT query. Only when that count is above zero do they run
 * a page query, built from the same FROM and WHERE fragments plus the request's order and limit
 * clauses, and map its rows to T. Crear and Editar call ExisteNombre first and return an error
 * before touching the table when the name clashes, and caught failures come back as the
 * Transaction's Message.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using PPE.Utils;
using DAL;

namespace BL.Gestion
{
    /// <summary>
    /// Has no fields, so an instance carries nothing from one call to the next.
    /// </summary>
    public class DepartamentoTraficoBl
    {

        /// <summary>
        /// LISTAR
        /// FORMATO GRILLA
        /// </summary>
        public Transaction Listar<T>(RequestDT request)
        {
            // On failure this object is what gets returned, carrying only the exception message;
            // on success it is replaced at the end.
            Transaction transaccion = new Transaction();
            // The placeholder keeps cnn non-null for the finally block if AbrirConexion throws.
            MySqlConnection cnn = new MySqlConnection();
            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();
                /// #QUERY
                string sqlCount = "SELECT COUNT(*)";
                string sqlQuery = "FROM ges_deptos_trafico";
                // "WHERE 1 = 1" lets the optional search condition be appended with AND without
                // checking whether a WHERE clause already exists.
                string sqlFilter = "WHERE 1 = 1";
                // A null search object on the request throws here, and the catch turns that into
                // the returned Message.
                string filterValue = request.search.value;
                // A null or empty search leaves the filter as "WHERE 1 = 1", so every row is
                // counted and listed.
                if (!string.IsNullOrEmpty(filterValue))
                    sqlFilter += " AND ( Nombre LIKE @Search )";
                string sql = sqlCount + " " + sqlQuery + " " + sqlFilter;
                /// #Recupera la cantida de registros de la consulta
                int reccount = 0;
                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    // The parameter is bound even when the filter clause is absent; with no search
                    // it becomes "%%" and is never referenced. The surrounding % signs match the
                    // text anywhere in Nombre, e.g. "Nor" matches "Zona Norte".
                    cmd.Parameters.AddWithValue("@Search", "%" + filterValue + "%");
                    // The count shares FROM and WHERE with the page query but has no limit, so
                    // RecordsTotal is the filtered total. With 40 matches and a page of 10,
                    // RecordsTotal is 40 while Result holds 10 rows.
                    reccount = Convert.ToInt32(cmd.ExecuteScalar());
                }
                /// Si hay registros hace la consulta y toma los datos
                List<T> lista = new List<T>();
                // Skipping the page query when nothing matches still returns an empty list rather
                // than null.
                if (reccount > 0)
                {
                    /// #QUERY
                    string sqlSelect = "SELECT Id, Nombre, CASE Estado WHEN 1 THEN 'Activado' WHEN 0 THEN 'Desactivado' END AS Estado ";
                    string sqlLimit = request.SqlLimit;
                    string sqlOrder = request.SqlOrder;
                    // ORDER BY has to precede LIMIT in MySQL, so the request's order string is
                    // appended before its limit string, both after the shared filter.
                    sql = sqlSelect + " " + sqlQuery + " " + sqlFilter + " " + sqlOrder + " " + sqlLimit;
                    using (var cmd = cnn.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@Search", "%" + filterValue + "%");
                        using (MySqlDataReader reader = cmd.ExecuteReader())
                            lista = Utils.AutoMapperList<T>(reader);
                    }
                }
                // A fresh Transaction replaces the first one, so Message stays unset on success.
                transaccion = new Transaction() { Result = lista, RecordsTotal = reccount, State = TransactionState.Ok };
                /// #Fin
            }
            catch (Exception e)
            {
                transaccion.Message = e.Message;
            }
            finally
            {
                // Runs after success, failure and early return alike.
                AccesoBaseDatos.CerrarConexion(cnn);
            }
            return transaccion;
        }

        public Transaction Crear(dynamic model)
        {
            // Returned when the insert affects no row or an exception is caught.
            Transaction transaccion = new Transaction();
            MySqlConnection cnn = new MySqlConnection();
            try
            {

                /// #Validaciones
                if (ExisteNombre(model.Nombre)) { return new Transaction() { Message = "Este Nombre ya se encuentra registrado.", State = TransactionState.Error }; }
                // ExisteNombre runs before this connection is opened and uses its own connection.
                // A clash returns an error Transaction at once, and any exception it rethrows
                // lands in the catch below. Only rows with Estado = 1 count, so the name of a
                // deactivated department can be reused.
                cnn = AccesoBaseDatos.AbrirConexion();
                /// # Guarda el departamento
                string sql = "INSERT INTO ges_deptos_trafico (Nombre) VALUES (@Nombre)";
                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Nombre", model.Nombre);
                    // When no row is affected, State and Message keep the values the Transaction
                    // was constructed with.
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        transaccion.State = TransactionState.Ok;
                        transaccion.Message = "Transacción finalizada correctamente.";
                    }
                }
            }
            catch (Exception e)
            {
                transaccion.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }

            return transaccion;
        }

        /// <summary>
        /// Fetches one department by Id and maps it to T; the id arrives as a string and is bound
        /// as a parameter, not concatenated.
        /// </summary>
        public Transaction Consultar<T>(string id)
        {
            Transaction transaccion = new Transaction();
            MySqlConnection cnn = new MySqlConnection();
            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();
                // LIMIT 1 caps the read at a single row.
                string sql = @"SELECT Id, Nombre, Estado FROM ges_deptos_trafico WHERE Id = @Id LIMIT 1";
                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id", id);
                    T resultado;
                    using (MySqlDataReader mDataReader = cmd.ExecuteReader())
                        resultado = Utils.AutoMapper<T>(mDataReader);
                    transaccion.Result = resultado;
                    transaccion.State = TransactionState.Ok;
                }
            }
            catch (Exception e)
            {
                transaccion.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }
            return transaccion;
        }

        public Transaction Editar(dynamic model)
        {
            Transaction transaccion = new Transaction();
            MySqlConnection cnn = new MySqlConnection();
            try
            {

                /// #Validaciones
                if (ExisteNombre(model.Nombre, model.Id)) { return new Transaction() { Message = "Este Nombre ya se encuentra registrado.", State = TransactionState.Error }; }
                // Passing model.Id excludes the department's own row, so saving Id 5 under its
                // current name is not a clash, while another active row with that name is. model
                // is dynamic, so a missing Nombre or Id member fails at runtime and reaches the
                // catch.
                cnn = AccesoBaseDatos.AbrirConexion();
                /// # Guarda el departamento
                string sql = "UPDATE ges_deptos_trafico SET Nombre = @Nombre, Estado = @Estado WHERE Id = @Id";
                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Nombre", model.Nombre);
                    cmd.Parameters.AddWithValue("@Estado", model.Estado);
                    cmd.Parameters.AddWithValue("@Id", model.Id);
                    // An Id matching no row affects zero rows and leaves State and Message unset.
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        transaccion.State = TransactionState.Ok;
                        transaccion.Message = "Transacción finalizada correctamente.";
                    }
                }
            }
            catch (Exception e)
            {
                transaccion.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }

            return transaccion;
        }

        /// <summary>
        /// Counts active rows with exactly this Nombre, optionally excluding one Id, and returns
        /// true when the count is above zero. Example: with "Norte" active under Id 3,
        /// ExisteNombre("Norte") is true and ExisteNombre("Norte", 3) is false.
        /// </summary>
        public static bool ExisteNombre(string nombre, long? excluirId = null)
        {
            MySqlConnection cnn = new MySqlConnection();
            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();
                string query = "SELECT Count(*) FROM ges_deptos_trafico WHERE Estado = 1 AND Nombre = @Nombre ";
                // The Id exclusion is appended only when a value is given, and the matching
                // parameter is bound under the same condition below.
                query = excluirId.HasValue ? query + " AND Id <> @Id" : query;
                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Nombre", nombre);
                    if (excluirId.HasValue)
                        cmd.Parameters.AddWithValue("@Id", excluirId);
                    return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                }
            }
            catch (Exception)
            {
                // throw; keeps the original stack trace and hands the exception to the caller's
                // catch, while finally still closes the connection.
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }

        }

        /// <summary>
        /// LISTAR ACTIVOS
        /// FORMATO GRILLA
        /// </summary>
        public Transaction ListarActivos<T>(RequestDT request)
        {
            Transaction transaccion = new Transaction();
            MySqlConnection cnn = new MySqlConnection();
            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();
                /// #QUERY
                string sqlCount = "SELECT COUNT(*)";
                string sqlQuery = "FROM ges_deptos_trafico";
                // Only Estado = 1 rows are counted and listed; the request's search value plays no
                // part here.
                string sqlWhere = "WHERE Estado = 1 ";
                string sql = sqlCount + " " + sqlQuery + " " + sqlWhere;
                /// #Recupera la cantida de registros de la consulta
                int reccount;
                using (var cmd = cnn.CreateCommand())
                {
                    // The count query has no parameters, so none are bound.
                    cmd.CommandText = sql;
                    reccount = Convert.ToInt32(cmd.ExecuteScalar());
                }
                /// Si hay registros hace la consulta y toma los datos
                List<T> lista = new List<T>();
                if (reccount > 0)
                {
                    /// #QUERY
                    string sqlSelect = "SELECT Id, Nombre";
                    string sqlLimit = request.SqlLimit;
                    string sqlOrder = request.SqlOrder;
                    sql = sqlSelect + " " + sqlQuery + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;
                    using (var cmd = cnn.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        cmd.Prepare();
                        using (MySqlDataReader reader = cmd.ExecuteReader())
                            lista = Utils.AutoMapperList<T>(reader);
                    }
                }
                // Fields are set on the existing Transaction instead of replacing it.
                transaccion.Result = lista;
                transaccion.RecordsTotal = reccount;
                transaccion.State = TransactionState.Ok;
                /// #Fin
            }
            catch (Exception e)
            {
                transaccion.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }
            return transaccion;
        }

        /// <summary>
        /// Builds a Value/Text list of active departments through ADB.QueryList, which receives the
        /// SQL and handles the connection itself, so this method has no connection or finally
        /// block.
        /// </summary>
        public Transaction ListarOpciones<T>()
        {
            var transaction = new Transaction();
            string sql = " SELECT Id as Value, Nombre as Text from ges_deptos_trafico where estado = 1";
            try
            {
                // Null is passed for the parameters because the query has none.
                var data = ADB.QueryList<T>(sql, null);
                transaction.State = TransactionState.Ok;
                transaction.Result = data;

            }
            catch (Exception x)
            {
                transaction.Message = x.Message;
            }
            return transaction;
        }

        /// <summary>
        /// Lists active departments for which usuarioId has no row in ges_usuarios_responsables,
        /// counted and paged like the other grid methods.
        /// </summary>
        public Transaction ListarActivosFiltradoPorUsuarioNoResponsable<T>(long usuarioId, RequestDT request)
        {
            Transaction transaccion = new Transaction();
            MySqlConnection cnn = new MySqlConnection();
            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();
                /// #QUERY
                string sqlCount = "SELECT COUNT(DISTINCT(Id))";
                string sqlQuery = "FROM ges_deptos_trafico";
                // The subquery has no state condition, so any responsibility row excludes the
                // department. Example: active departments 1, 2 and 3, with the user responsible
                // for 2, give RecordsTotal 2 and rows 1 and 3.
                string sqlWhere = "WHERE Estado = 1 AND Id NOT IN (SELECT GesDeptoTraficoId FROM ges_usuarios_responsables WHERE GesUsuarioId = @UsuarioId)";
                string sql = sqlCount + " " + sqlQuery + " " + sqlWhere;
                /// #Recupera la cantida de registros de la consulta
                int reccount;
                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    reccount = Convert.ToInt32(cmd.ExecuteScalar());
                }
                /// Si hay registros hace la consulta y toma los datos
                List<T> lista = new List<T>();
                if (reccount > 0)
                {
                    /// #QUERY
                    string sqlSelect = "SELECT Id AS Id, Nombre AS Nombre";
                    string sqlLimit = request.SqlLimit;
                    string sqlOrder = request.SqlOrder;
                    sql = sqlSelect + " " + sqlQuery + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;
                    using (var cmd = cnn.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        cmd.Prepare();
                        cmd.Prepare();
                        // The user id is bound again because each command carries its own
                        // parameter collection.
                        cmd.Parameters.AddWithValue("@UsuarioId", usuarioId);
                        using (MySqlDataReader reader = cmd.ExecuteReader())
                            lista = Utils.AutoMapperList<T>(reader);
                    }
                }
                transaccion.Result = lista;
                transaccion.RecordsTotal = reccount;
                transaccion.State = TransactionState.Ok;
                /// #Fin
            }
            catch (Exception e)
            {
                transaccion.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }
            return transaccion;
        }
        /// <summary>
        /// Same flow as the previous method, but it excludes departments the user is linked to in
        /// ges_usuarios_deptos_trafico.
        /// </summary>
        public Transaction ListarActivosFiltradoPorUsuarioNoDepartamento<T>(long usuarioId, RequestDT request)
        {
            Transaction transaccion = new Transaction();
            MySqlConnection cnn = new MySqlConnection();
            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();
                /// #QUERY
                string sqlCount = "SELECT COUNT(DISTINCT(Id))";
                string sqlQuery = "FROM ges_deptos_trafico";
                // The subquery has no Estado condition, so a link row excludes the department
                // whether or not that link is active.
                string sqlWhere = "WHERE Estado = 1 AND Id NOT IN (SELECT GesDeptoTraficoId FROM ges_usuarios_deptos_trafico WHERE GesUsuarioId = @UsuarioId)";
                string sql = sqlCount + " " + sqlQuery + " " + sqlWhere;
                /// #Recupera la cantida de registros de la consulta
                int reccount;
                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    reccount = Convert.ToInt32(cmd.ExecuteScalar());
                }
                /// Si hay registros hace la consulta y toma los datos
                List<T> lista = new List<T>();
                if (reccount > 0)
                {
                    /// #QUERY
                    string sqlSelect = "SELECT Id AS Id, Nombre AS Nombre";
                    string sqlLimit = request.SqlLimit;
                    string sqlOrder = request.SqlOrder;
                    sql = sqlSelect + " " + sqlQuery + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;
                    using (var cmd = cnn.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        cmd.Prepare();
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@UsuarioId", usuarioId);
                        using (MySqlDataReader reader = cmd.ExecuteReader())
                            lista = Utils.AutoMapperList<T>(reader);
                    }
                }
                transaccion.Result = lista;
                transaccion.RecordsTotal = reccount;
                transaccion.State = TransactionState.Ok;
                /// #Fin
            }
            catch (Exception e)
            {
                transaccion.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }
            return transaccion;
        }

        /// <summary>
        /// Lists every active department with an Estado flag that tells whether usuarioId holds an
        /// active link to it.
        /// </summary>
        public Transaction ListarActivosPorUsuarioId<T>(long usuarioId, RequestDT request)
        {
            Transaction transaccion = new Transaction();
            MySqlConnection cnn = new MySqlConnection();
            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();
                /// #QUERY
                string sqlCount = "SELECT COUNT(*)";
                // The user and link-state conditions sit in the ON clause rather than WHERE, so
                // departments with no matching link are kept, with null gutd columns.
                string sqlQuery = "FROM ges_deptos_trafico gdt "
                    + "LEFT JOIN ges_usuarios_deptos_trafico gutd ON gutd.GesDeptoTraficoId = gdt.Id AND gutd.Estado = 1 AND gutd.GesUsuarioId = @UsuarioId ";
                string sqlWhere = "WHERE gdt.Estado = 1 ";
                string sql = sqlCount + " " + sqlQuery + " " + sqlWhere;
                /// #Recupera la cantida de registros de la consulta
                int reccount;
                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    // COUNT(*) counts joined rows: each active department gives one row, or one
                    // per matching active link if the user has several, so the count and the list
                    // agree.
                    reccount = Convert.ToInt32(cmd.ExecuteScalar());
                }
                /// Si hay registros hace la consulta y toma los datos
                List<T> lista = new List<T>();
                if (reccount > 0)
                {
                    /// #QUERY
                    string sqlSelect = "SELECT gdt.Id AS Id, gdt.Nombre AS Nombre, CASE WHEN gutd.Id IS NULL THEN 0 ELSE 1 END AS Estado ";
                    string sqlLimit = request.SqlLimit;
                    string sqlOrder = request.SqlOrder;
                    sql = sqlSelect + " " + sqlQuery + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;
                    using (var cmd = cnn.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        cmd.Prepare();
                        // Bound again for the page command, since the ON clause references
                        // @UsuarioId.
                        cmd.Parameters.AddWithValue("@UsuarioId", usuarioId);
                        using (MySqlDataReader reader = cmd.ExecuteReader())
                            lista = Utils.AutoMapperList<T>(reader);
                    }
                }
                transaccion.Result = lista;
                transaccion.RecordsTotal = reccount;
                transaccion.State = TransactionState.Ok;
                /// #Fin
            }
            catch (Exception e)
            {
                transaccion.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }
            return transaccion;
        }
        /// <summary>
        /// Builds an unpaged Value/Text list of the departments linked to usuarioId, with no count
        /// query.
        /// </summary>
        public Transaction ListarOpcionesPorUsuario<T>(long usuarioId)
        {
            Transaction transaccion = new Transaction();
            MySqlConnection cnn = new MySqlConnection();
            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();

                // The inner join drops departments with no link row, and neither the department's
                // Estado nor the link's is checked, so inactive ones are included.
                string sql = @" SELECT deptos.Id as Value, deptos.Nombre as Text FROM ges_deptos_trafico deptos INNER JOIN ges_usuarios_deptos_trafico tra on tra.GesDeptoTraficoId = deptos.Id WHERE tra.GesUsuarioId = @UsuarioId";
                var data = new List<T>();
                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                        data = Utils.AutoMapperList<T>(reader);
                }
                // A user with no links gets an empty list and State Ok.
                transaccion.Result = data;
                transaccion.State = TransactionState.Ok;
                /// #Fin
            }
            catch (Exception e)
            {
                transaccion.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }
            return transaccion;
        }
    }
}
