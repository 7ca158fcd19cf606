/*
 * Reads and writes tariff groups and subgroups, which share the table ges_tarifarios_grupos: a row
 * with a null GesTarifarioGrupoId is a top-level group, and a row whose GesTarifarioGrupoId holds
 * another row's Id is a subgroup of that row. Each method opens its own connection through
 * AccesoBaseDatos, runs parameterized SQL, and closes the connection in a finally block. Every
 * method except ExisteNombreTarifarioSubGrupo returns a Transaction whose State becomes Ok only on
 * success and whose Message gets the exception text on failure. The list queries first run a COUNT
 * over shared FROM and WHERE text and run the row query only when that count is above zero.
 */
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;
using System;
using System.Collections.Generic;

namespace BL.Gestion
{
    public partial class TarifarioBl
    {
        /// <summary>
        /// Soft delete that sets Estado to 0 instead of removing the row, so every query below that
        /// filters on Estado = 1 stops returning it. State becomes Ok whenever the statement runs
        /// without throwing, whether or not a row matched the id.
        /// </summary>
        public Transaction EliminarTarifarioGrupoPorId<T>(long id)
        {
            // This initial Transaction is the one returned on failure: its State keeps its default
            // and only Message is filled in the catch.
            var transaction = new Transaction();
            // The connection starts as an unopened object so the finally block has a non-null
            // value to pass to CerrarConexion even when AbrirConexion throws.
            MySqlConnection con = new MySqlConnection();
            try
            {
                //Conexion a la base de datos
                con = AccesoBaseDatos.AbrirConexion();
                //campos a guardar
                var selectQuery =
                    "UPDATE ges_tarifarios_grupos  SET Estado = 0 WHERE Id = @id LIMIT 1";

                //preparo la consulta y le asigno los valores
                using (var command = con.CreateCommand())
                {
                    //asigna la sentencia sql
                    command.CommandText = selectQuery;

                    //preparo la consulta y le asigno los valores
                    command.Prepare();
                    command.Parameters.AddWithValue("@Id", id);
                    T result;
                    using (var reader = command.ExecuteReader())
                    {
                        result = reader.AutoMapper<T>();

                    }

                    transaction = new Transaction
                    {
                        Result = result,
                        State = TransactionState.Ok,
                        Message = "Transacción finalizada correctamente."
                    };
                }
            }
            catch (Exception ex)
            {
                // Only the exception text is kept and State stays at its default, so callers must
                // check State rather than Message to detect failure.
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }

            return transaction;
        }
        /// <summary>
        /// Returns only top-level groups (GesTarifarioGrupoId IS NULL) that are active and belong
        /// to the given company, shaped as id, label and value and sorted by label. A null term
        /// returns every such group; otherwise the term is matched anywhere in the name, so "lab"
        /// becomes the pattern "%lab%".
        /// </summary>
        public Transaction ConsultarListaGrupoTarifarioPorEmpresa<T>(long? empresaId, string term)
        {
            var transaction = new Transaction();
            MySqlConnection con = new MySqlConnection();
            try
            {
                //Conexion a la base de datos

                con = AccesoBaseDatos.AbrirConexion();
                //campos a guardar
                string count = "SELECT COUNT(*)";
                string from = "FROM  ges_empresas ge INNER JOIN ges_tarifarios_grupos gtg ON ge.Id = gtg.GesEmpresaId ";
                string where = "WHERE ge.Id = @empresaId AND gtg.Estado = 1 AND gtg.GesTarifarioGrupoId IS NULL";
                // Only null skips the filter; an empty string still adds it, and its pattern "%%"
                // matches any non-null name.
                if (term != null)
                {
                    where += " AND ( gtg.Nombre LIKE @term )";
                }

                // The count and row queries reuse the same from and where strings, so RecordsTotal
                // matches the filter applied to the rows.
                string queryCount = count + " " + from + " " + where;

                long recordsTotal;
                List<T> list = new List<T>();
                //preparo la consulta y le asigno los valores
                //conteo de registros totales
                using (var commandCount = con.CreateCommand())
                {
                    commandCount.CommandText = queryCount;

                    //preparo la consulta y le asigno los valores
                    commandCount.Prepare();
                    commandCount.Parameters.AddWithValue("@empresaId", empresaId);
                    // @term is bound even when the where text has no @term placeholder; with a
                    // null term the concatenation yields "%%".
                    commandCount.Parameters.AddWithValue("@term", "%" + term + "%");
                    recordsTotal = long.Parse(commandCount.ExecuteScalar().ToString());
                }
                // When the count is zero the row query is skipped and Result is the empty list
                // created above, not null.
                if (recordsTotal > 0) //Solo realizar segunda consulta si la primera genero resultados
                {

                    string select = "SELECT gtg.Id AS id, gtg.Nombre AS label, gtg.Nombre AS value ";
                    string order = "ORDER BY label";

                    // There is no LIMIT here, so every matching group is returned.
                    var selectQuery = select + " " + from + " " + where + " " + order;

                    //preparo la consulta y le asigno los valores
                    using (var command = con.CreateCommand())
                    {
                        //asigna la sentencia sql
                        command.CommandText = selectQuery;

                        //preparo la consulta y le asigno los valores
                        command.Prepare();
                        command.Parameters.AddWithValue("@empresaId", empresaId);
                        command.Parameters.AddWithValue("@term", "%" + term + "%");
                        using (var reader = command.ExecuteReader())
                        {
                            //Mapeo los datos
                            list = reader.AutoMapperList<T>();
                        }
                    }
                }

                // Message stays null on success here, unlike the delete and create methods.
                transaction = new Transaction
                {
                    Result = list,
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
                AccesoBaseDatos.CerrarConexion(con);
            }

            return transaction;
        }

        /// <summary>
        /// Returns true when an active row with exactly this name already exists under the parent
        /// row whose Id is nombreGrupo for the company. When excluirId is given, the row with that
        /// Id is left out of the count, so a row does not collide with itself. There is no catch:
        /// exceptions reach the caller after the finally block closes the connection.
        /// </summary>
        public static bool ExisteNombreTarifarioSubGrupo(string subNombre, long empresaId, long nombreGrupo, long? excluirId = null)
        {
            var con = new MySqlConnection();
            try
            {
                //Conexion a la base de datos
                con = AccesoBaseDatos.AbrirConexion();

                var query = "SELECT COUNT(*) FROM ges_tarifarios_grupos";
                // The trailing space lets the optional "AND Id <> @Id" be appended without merging
                // into the previous condition.
                var where = "WHERE Nombre = @nombre AND GesTarifarioGrupoId = @grupo AND GesEmpresaId = @empresa AND Estado = 1 ";
                if (excluirId != null)
                {
                    where += "AND Id <> @Id";
                }

                int count;
                using (var command = con.CreateCommand())
                {
                    command.CommandText = query + " " + where;
                    //preparo la consulta y le asigno los valores
                    command.Prepare();
                    command.Parameters.AddWithValue("@nombre", subNombre);
                    command.Parameters.AddWithValue("@empresa", empresaId);
                    command.Parameters.AddWithValue("@grupo", nombreGrupo);
                    // @Id is bound only when the matching placeholder was added to the where text.
                    if (excluirId != null) command.Parameters.AddWithValue("@Id", excluirId);
                    count = int.Parse(command.ExecuteScalar().ToString());
                }
                return count > 0;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }
        }

        /// <summary>
        /// Lists active subgroups of the parent group with this id as Value and Text pairs. The
        /// inner joins drop subgroups whose parent row or company row does not exist. Unlike
        /// ConsultarSubGrupoTarifario, the parent's Estado is not checked, and with no ORDER BY the
        /// row order is whatever the database returns.
        /// </summary>
        public Transaction ConsultarSubgruposPorGrupos<T>(long id)
        {
            var transaction = new Transaction();
            var con = new MySqlConnection();
            try
            {
                //Conexion a la base de datos
                con = AccesoBaseDatos.AbrirConexion();
                //campos a guardar
                var selectQuery =
                    "SELECT gtg.Id as Value, gtg.Nombre as Text FROM ges_tarifarios_grupos gtg "
                    + "INNER JOIN ges_tarifarios_grupos gtg2 ON gtg2.Id = gtg.GesTarifarioGrupoId "
                    + "INNER JOIN ges_empresas ge ON ge.Id = gtg.GesEmpresaId "
                    + "WHERE gtg.Estado = 1 AND gtg.GesTarifarioGrupoId IS NOT NULL AND gtg.GesTarifarioGrupoId = @Id";

                //preparo la consulta y le asigno los valores
                using (var command = con.CreateCommand())
                {
                    //asigna la sentencia sql
                    command.CommandText = selectQuery;

                    //preparo la consulta y le asigno los valores
                    command.Prepare();
                    command.Parameters.AddWithValue("@Id", id);
                    List<T> result;
                    using (var reader = command.ExecuteReader())
                    {
                        result = reader.AutoMapperList<T>();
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
                AccesoBaseDatos.CerrarConexion(con);
            }

            return transaction;
        }

        /// <summary>
        /// Serves a paged table: request supplies the search text, start, length and sort columns.
        /// The filtered count goes into RecordsTotal, and the page of rows is fetched only when
        /// that count is above zero.
        /// </summary>
        public Transaction ConsultarSubGrupoTarifario<T>(long empresaId, RequestDT request)
        {
            var transaction = new Transaction();
            var con = new MySqlConnection();
            try
            {
                //Conexion a la base de datos
                con = AccesoBaseDatos.AbrirConexion();

                string count = "SELECT COUNT(*)"; var from = "FROM ges_tarifarios_grupos gtg INNER JOIN ges_tarifarios_grupos gtg2 "
                + "ON gtg2.Id = gtg.GesTarifarioGrupoId INNER JOIN ges_empresas "
                + "ge ON ge.Id = gtg.GesEmpresaId ";

                // Both the subgroup and its parent must be active, so subgroups of a soft-deleted
                // group are hidden.
                string where = "WHERE ge.Id = @empresaId AND gtg.Estado = 1 AND gtg2.Estado = 1 AND gtg.GesTarifarioGrupoId IS NOT NULL";

                var search = request.search.value;
                // The search matches either the subgroup name or the parent group name.
                if (search != null)
                {
                    where += " AND ( gtg.Nombre LIKE @search OR gtg2.Nombre LIKE @search )";
                }

                string queryCount = count + " " + from + " " + where;

                long recordsTotal;
                using (var commandCount = con.CreateCommand())
                {
                    commandCount.CommandText = queryCount;

                    //preparo la consulta y le asigno los valores
                    commandCount.Prepare();
                    // @search is bound even when no placeholder uses it; a null search gives "%%".
                    commandCount.Parameters.AddWithValue("@search", "%" + search + "%");
                    commandCount.Parameters.AddWithValue("@empresaId", empresaId);
                    recordsTotal = long.Parse(commandCount.ExecuteScalar().ToString());
                }

                List<T> list = new List<T>();

                if (recordsTotal > 0) //Solo realizar segunda consulta si la primera genero resultados
                {
                    // The column order Id, NombreGrupo, SubNombre matters because the ORDER BY
                    // built below refers to columns by position.
                    string select = "SELECT  gtg.Id, gtg2.Nombre AS NombreGrupo, gtg.Nombre AS SubNombre";

                    var length = request.length;
                    var start = request.start;

                    // For example, length 10 and start 20 give "LIMIT 10 OFFSET 20", which returns
                    // rows 21 to 30 of the sorted result.
                    string limitoffset = $"LIMIT {length} OFFSET {start}";

                    var orders = request.order;
                    string queryOrder = "ORDER BY";
                    if (orders != null)
                    {
                        foreach (var o in orders)
                        {
                            var column = o.column;
                            var dir = o.dir;
                            // The request's column index is zero-based and SQL positions are
                            // one-based, so column 1 with dir "desc" becomes "2 desc" and sorts by
                            // NombreGrupo. Each entry ends with a comma that the next entry or the
                            // closing column follows.
                            queryOrder += $" {column + 1} {dir},";
                        }
                    }
                    // gtg.Id always ends the list, which consumes the trailing comma and gives
                    // pages a stable tie-break; with no sort entries the clause is just "ORDER BY
                    // gtg.Id".
                    queryOrder += " gtg.Id";

                    string selectQuery = select + " " + from + " " + where + " " + queryOrder + " " + limitoffset;

                    //preparo la consulta y le asigno los valores

                    using (var command = con.CreateCommand())
                    {
                        //asigna la sentencia sql
                        command.CommandText = selectQuery;

                        //preparo la consulta y le asigno los valores
                        command.Prepare();
                        command.Parameters.AddWithValue("@search", "%" + search + "%");
                        command.Parameters.AddWithValue("@empresaId", empresaId);
                        using (var reader = command.ExecuteReader())
                        {
                            //Mapeo los datos
                            list = reader.AutoMapperList<T>();
                        }
                    }
                }

                transaction = new Transaction
                {
                    Result = list,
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
                AccesoBaseDatos.CerrarConexion(con);
            }

            return transaction;
        }

        /// <summary>
        /// Inserts a subgroup for the company under the parent group given by model.NombreGrupo,
        /// after a duplicate-name check. Because model is dynamic, SubNombre and NombreGrupo are
        /// resolved at run time, and a missing member throws an exception whose text ends up in
        /// Message.
        /// </summary>
        public Transaction CrearSubGrupoTarifario<T>(long empresaId, dynamic model)
        {
            Transaction transaction = new Transaction();
            MySqlConnection con = new MySqlConnection();
            try
            {
                // The duplicate check opens and closes its own connection before this method opens
                // one. On a duplicate, the early return still runs the finally block, which
                // receives the unopened connection object.
                if (ExisteNombreTarifarioSubGrupo(model.SubNombre, empresaId, model.NombreGrupo))
                {
                    transaction.Message = "El nombre del subgrupo ya se adiciono a este grupo.";
                    return transaction;
                }
                //Conexion a la base de datos
                con = AccesoBaseDatos.AbrirConexion();

                var insertQuery =
                    "INSERT INTO ges_tarifarios_grupos (GesEmpresaId, Nombre, GesTarifarioGrupoId) VALUES (@empresa, @nombre, @grupo)";

                using (var command = con.CreateCommand())
                {
                    command.CommandText = insertQuery;

                    //preparo la consulta y le asigno los valores
                    command.Prepare();

                    command.Parameters.AddWithValue("@empresa", empresaId);
                    command.Parameters.AddWithValue("@nombre", model.SubNombre);
                    command.Parameters.AddWithValue("@grupo", model.NombreGrupo);

                    // State becomes Ok only when at least one row was inserted; otherwise the
                    // default State is returned with a null Message.
                    if (command.ExecuteNonQuery() > 0)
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
                AccesoBaseDatos.CerrarConexion(con);
            }
            return transaction;
        }

    }
}
