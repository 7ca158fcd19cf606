/*
 * Data access for tariff groups (rows of ges_tarifarios_grupos tied to a company in ges_empresas):
 * a name-uniqueness check, a value/text list, a searchable paged listing, an insert and a lookup
 * by id. Each instance method opens its own connection through AccesoBaseDatos, closes it in a
 * finally block and reports through a Transaction whose State is set to Ok only on its success
 * path, while any exception is caught and only its message is stored. The listing methods first
 * run a COUNT(*) over the same FROM and WHERE text and query rows only when that count is above
 * zero. CrearGrupoTarifario calls ExisteNombreTarifarioGrupo before inserting, so duplicate names
 * are refused before a connection is opened.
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
        /// Determina si existe el nombre
        /// </summary>
        /// <param name="nombre"></param>
        /// <param name="empresaId"></param>
        /// <param name="excluirId"></param>
        /// <returns></returns>
        public static bool ExisteNombreTarifarioGrupo(string nombre, long empresaId, long? excluirId = null)
        {
            // Starts as an unopened connection so the finally block has an object to pass to
            // CerrarConexion even if opening fails; unlike the other methods there is no catch, so
            // errors reach the caller.
            MySqlConnection con = new MySqlConnection();
            try
            {
                string query = "SELECT COUNT(*)";
                string select = "FROM ges_tarifarios_grupos" + " ";
                string where = "WHERE Nombre = @nombre AND GesEmpresaId = @empresa AND Estado = 1 ";
                // excluirId leaves one row out of the count so an existing group can be checked
                // against the others without matching itself; CrearGrupoTarifario passes none.
                if (excluirId != null)
                {
                    where += "AND Id <> @Id";
                }
                con = AccesoBaseDatos.AbrirConexion();
                using (MySqlCommand cmd = con.CreateCommand())
                {
                    cmd.CommandText = query + " " + select + " " + where;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@nombre", nombre);
                    cmd.Parameters.AddWithValue("@empresa", empresaId);
                    if (excluirId != null) cmd.Parameters.AddWithValue("@Id", excluirId);
                    // Only active rows (Estado = 1) of the same company count, so a name held by
                    // an inactive group or another company gives false.
                    int resPag = int.Parse(cmd.ExecuteScalar().ToString());
                    return resPag > 0;
                }
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }
        }

        /// <summary>
        /// Listado de grupos tarifarios de la empresa
        /// </summary>
        /// <param name="empresaId">Codigo de Identificación de la empresa</param>
        /// <returns>Listado de resultados</returns>
        public Transaction ConsultarListaGrupoTarifario<T>
                                                    (long? empresaId)
        {
            Transaction trans = new Transaction();
            MySqlConnection con = new MySqlConnection();

            try
            {
                string countTotalSql = "SELECT COUNT(*)";
                string countTotalSelect = "FROM  ges_empresas ge INNER JOIN ges_tarifarios_grupos gtg ON ge.Id = gtg.GesEmpresaId";
                // GesTarifarioGrupoId IS NULL keeps only groups that have no parent group; the
                // same WHERE text is reused for the row query so the count and the rows agree.
                string countTotalWhere = "WHERE ge.Id = @empresaId AND gtg.Estado = 1 AND gtg.GesTarifarioGrupoId IS NULL";
                string countTotalQuery = countTotalSql + " " + countTotalSelect + " " + countTotalWhere;

                con = AccesoBaseDatos.AbrirConexion();

                long recordsTotal;
                List<T> data = new List<T>();

                using (MySqlCommand cmd = con.CreateCommand())
                {
                    cmd.CommandText = countTotalQuery;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@empresaId", empresaId);
                    recordsTotal = long.Parse(cmd.ExecuteScalar().ToString());
                }

                // When nothing matches, the second query is skipped and Result stays an empty list
                // with RecordsTotal 0.
                if (recordsTotal > 0)
                {
                    // The Value and Text aliases, and ORDER BY Text, shape rows for mapping into a
                    // T with those property names, sorted by group name.
                    string actualSql = "SELECT gtg.Id AS Value, gtg.Nombre AS Text";
                    string actualOrder = "ORDER BY Text";
                    string actualQuery = actualSql + " " + countTotalSelect + " " + countTotalWhere + " " + actualOrder;

                    using (MySqlCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText = actualQuery;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@empresaId", empresaId);

                        using (MySqlDataReader rdr = cmd.ExecuteReader())
                        {
                            data = Utils.AutoMapperList<T>(rdr);
                        }
                    }
                }
                trans = new Transaction
                {
                    Result = data,
                    RecordsTotal = recordsTotal,
                    State = TransactionState.Ok
                };

            }
            catch (Exception ex)
            {
                // Only Message is set here, so the caller gets the default Transaction with no
                // Result or RecordsTotal.
                trans.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }
            return trans;
        }

        public Transaction ConsultarGrupoTarifario<T>(long empresaId, RequestDT request)
        {
            Transaction trans = new Transaction();
            MySqlConnection con = new MySqlConnection();

            try
            {
                string countTotalSql = "SELECT COUNT(*)";
                string countTotalSelect = "FROM  ges_empresas ge INNER JOIN ges_tarifarios_grupos gtg ON ge.Id = gtg.GesEmpresaId";
                string countTotalWhere = "WHERE ge.Id = @empresaId AND gtg.Estado = 1 AND gtg.GesTarifarioGrupoId IS NULL";
                // A null search value adds no filter; the @search parameter is still bound on both
                // commands but is only referenced when the LIKE clause was appended.
                string search = request.search.value;
                if (search != null)
                {
                    countTotalWhere += " AND ( gtg.Nombre LIKE @search )";
                }

                string countTotalQuery = countTotalSql + " " + countTotalSelect + " " + countTotalWhere;

                con = AccesoBaseDatos.AbrirConexion();

                long recordsTotal;
                List<T> data = new List<T>();

                using (MySqlCommand cmd = con.CreateCommand())
                {
                    cmd.CommandText = countTotalQuery;
                    cmd.Prepare();
                    // The term is wrapped in % so LIKE matches it anywhere in the name, e.g. "ab"
                    // becomes "%ab%" and matches "Tabla".
                    cmd.Parameters.AddWithValue("@search", "%" + search + "%");
                    cmd.Parameters.AddWithValue("@empresaId", empresaId);

                    // This count already includes the search filter, so RecordsTotal is the number
                    // of filtered groups, not of all the company's groups.
                    recordsTotal = long.Parse(cmd.ExecuteScalar().ToString());
                }

                if (recordsTotal > 0)
                {
                    string actualSql = "SELECT  gtg.Id, gtg.Nombre";
                    int length = request.length;
                    int start = request.start;

                    // length and start come from the request as ints and are written into the SQL
                    // text; for length 10 and start 20 the clause is "LIMIT 10 OFFSET 20",
                    // returning at most rows 21 to 30 of the filtered set.
                    string limit = string.Format("LIMIT {0} OFFSET {1}", length, start);

                    // The same FROM and WHERE (with the optional search) as the count are reused,
                    // so only the selected columns and the LIMIT differ.
                    string actualQuery = actualSql + " " + countTotalSelect + " " + countTotalWhere + " " + limit;

                    using (MySqlCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText = actualQuery;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@search", "%" + search + "%");
                        cmd.Parameters.AddWithValue("@empresaId", empresaId);

                        using (MySqlDataReader rdr = cmd.ExecuteReader())
                        {

                            data = Utils.AutoMapperList<T>(rdr);

                        }
                    }

                }
                trans = new Transaction
                {
                    Result = data,
                    RecordsTotal = recordsTotal,
                    State = TransactionState.Ok
                };

            }
            catch (Exception ex)
            {
                trans.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }
            return trans;
        }
    
        public Transaction CrearGrupoTarifario<T>(long empresaId, dynamic model)
        {
            Transaction trans = new Transaction();
            MySqlConnection con = new MySqlConnection();
            try
            {
                // The name check runs inside the try, so an error from it also ends up in
                // trans.Message; on a duplicate the method returns early with State not set to Ok,
                // and the finally still runs on the unopened connection.
                if (ExisteNombreTarifarioGrupo(model.Nombre, empresaId))
                {
                    trans.Message = "El nombre del grupo ya se adiciono.";
                    return trans;
                }

                // Only the company and name are written; any other column takes whatever value the
                // table gives it.
                string query = "INSERT INTO ges_tarifarios_grupos (GesEmpresaId, Nombre) VALUES (@empresa, @nombre)";

                con = AccesoBaseDatos.AbrirConexion();

                using (MySqlCommand cmd = con.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@empresa", empresaId);
                    cmd.Parameters.AddWithValue("@nombre", model.Nombre);

                    // State is set to Ok only when at least one row was inserted; otherwise the
                    // Transaction is returned without that state.
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        trans.State = TransactionState.Ok;
                        trans.Message = "Transacción finalizada correctamente.";
                    }
                }

            }
            catch (Exception ex)
            {
                trans.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }
            return trans;
        }

        /// <summary>
        /// Metodo para consultar los datos del grupo tarifario por Id
        /// </summary>
        /// <param name="id">Codigo de Identificación del grupo tarifario</param>
        /// <returns>
        /// Estructura de tipo T con los datos de la busqueda
        /// </returns>
        public Transaction ConsultarTarifarioGrupoPorId<T>(long id)
        {
            Transaction trans = new Transaction();
            MySqlConnection con = new MySqlConnection();
            try
            {
                // The query selects by group id only, without the company or Estado filters the
                // other methods use, and LIMIT 1 keeps at most one row; GesEmpresaId is aliased to
                // EmpresaId for mapping into T.
                string query = "SELECT " +
                                    " gtg.Id, " +
                                    "gtg.Nombre, " +
                                    "gtg.GesEmpresaId As EmpresaId " +

                                "FROM " +
                                    "ges_empresas ge " +
                                "INNER JOIN ges_tarifarios_grupos gtg ON ge.Id = gtg.GesEmpresaId " +
                                "WHERE gtg.Id = @Id LIMIT 1";

                /* Apertura de conexion */
                con = AccesoBaseDatos.AbrirConexion();

                using (MySqlCommand cmd = con.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@Id", id);

                    T data;
                    using (MySqlDataReader rdr = cmd.ExecuteReader())
                    {
                        // AutoMapper<T> builds a single T from the reader; what it gives when the
                        // id matches no row is decided there, not here.
                        data = Utils.AutoMapper<T>(rdr);
                    }
                    // State is Ok whenever the query ran, whether or not a row was found, so
                    // callers must look at Result themselves.
                    trans = new Transaction
                    {
                        Result = data,
                        State = TransactionState.Ok
                    };
                }

            }
            catch (Exception ex)
            {
                // As in the other methods, only the exception message is kept and the Transaction
                // carries no Result.
                trans.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }
            return trans;
        }
    }
}
