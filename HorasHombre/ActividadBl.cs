/*
 * Business-layer queries for the hours-worked activity screens, each run against MySQL and wrapped
 * in a Transaction whose Result holds the mapped rows or a boolean. Most methods open a connection
 * through AccesoBaseDatos, bind parameters, map the reader with AutoMapperList<T> and close the
 * connection in finally. ConsultarAnioRegistros goes through ADB.QueryList instead. On any
 * exception only Message is filled and State is never set to Ok, which is how callers can tell a
 * failure from an empty result. ListarOtsPorCliente pages its results by running a count query and
 * then a page query that share the same FROM and WHERE text.
 */
namespace BL.HorasHombre
{
    #region Using

    using System;
    using System.Collections.Generic;
    using MySql.Data.MySqlClient;
    using PPE.Utils;
    using DAL;
    using PPE;
    using BL.General;
    using BL.Parametrizacion;
    using BL.Gestion;

    #endregion

    public partial class ActividadBl
    {
        /// <summary>
        /// Returns the years in which the user has activities, always including the current year,
        /// as Text/Value pairs. UNION drops duplicate rows, so a user with activities only this
        /// year gets a single entry, and a user with none still gets the current year. The result
        /// columns take the names Text and Value from the first SELECT.
        /// </summary>
        public Transaction ConsultarAnioRegistros<T>(long usuarioId)
        {
            Transaction transaction = new Transaction();

            try
            {
                string sql = @"SELECT YEAR(Fecha) AS Text, YEAR(Fecha) AS Value
                               FROM hoh_actividad t                                
                               WHERE t.GesUsuarioId = @UsuarioId
                               UNION
                               SELECT YEAR(CURRENT_DATE()) AS Text, YEAR(CURRENT_DATE()) AS Text
                               FROM dual 
                               GROUP BY Text";

                var filters = new
                {
                    UsuarioId = usuarioId
                };

                List<T> results = ADB.QueryList<T>(sql, filters);

                transaction.Result = results;
                transaction.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                // State is left untouched here, so it does not read Ok on failure.
                transaction.Message = ex.Message;
            }

            return transaction;
        }
        
        /// <summary>
        /// Metodo que permite listar las actividades
        /// </summary>
        public Transaction Listar<T>(RequestFC request, long usuarioId)
        {
            // Connection is created up front so finally always has a non-null object to pass to
            // CerrarConexion, even if AbrirConexion throws.
            Transaction transaction = new Transaction();
            var conn = new MySqlConnection();

            try
            {
                // Builds calendar events: start and end join the activity date with its start or
                // end time as yyyy-MM-ddTHH:mm:ss. Dates are compared as zero-padded yyyy-MM-dd
                // strings, so the range is inclusive on both days and ignores time of day. An
                // activity on the last day of the range is returned whatever hour request.end
                // carries. Only rows with Estado = 1 are listed.
                string sql = @"SELECT h.Id AS id, t.Nombre AS title, CONCAT(DATE_FORMAT(h.Fecha, '%Y-%m-%d'), 'T', TIME_FORMAT(h.HoraInicial, '%H:%i:%s')) AS start, CONCAT(DATE_FORMAT(h.Fecha, '%Y-%m-%d'), 'T', TIME_FORMAT(h.HoraFinal, '%H:%i:%s')) AS end
                                   FROM hoh_actividad h
                                   INNER JOIN par_tipos_actividades t ON h.ParTipoActividadId = t.id
                                   WHERE h.GesUsuarioId = @UsuarioId AND
                                         DATE_FORMAT(h.Fecha, '%Y-%m-%d') >= DATE_FORMAT(@FechaInicial, '%Y-%m-%d') AND
                                         DATE_FORMAT(h.Fecha, '%Y-%m-%d') <= DATE_FORMAT(@FechaFinal, '%Y-%m-%d') AND
                                         h.Estado = 1";

                List<T> productList = new List<T>();

                conn = AccesoBaseDatos.AbrirConexion();
                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    cmd.Parameters.AddWithValue("@FechaInicial", request.start);
                    cmd.Parameters.AddWithValue("@FechaFinal", request.end);

                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        productList = reader.AutoMapperList<T>();
                    }
                }

                // A new Transaction replaces the first one only on success; on failure the
                // original instance carries the exception message.
                transaction = new Transaction
                {
                    Result = productList,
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

        /// <summary>
        /// Checks whether the user may register activities on fecha and stops at the first rule
        /// that fails. The rules run in order: future date, date closed for the user, holiday
        /// closure, then business day. A rejection returns Result = false with State Ok and a
        /// message, which keeps business refusals apart from exceptions.
        /// </summary>
        public Transaction ValidarFecha(string fecha, long usuarioId)
        {
            Transaction transaction = new Transaction();

            try
            {
                if (ValidarFechaFutura(fecha))
                {
                    transaction.Message = "Error, no puedes registrar actividades sobre fechas futuras.";
                    transaction.State = TransactionState.Ok;
                    transaction.Result = false;
                    return transaction;
                }

                // ValidarCierreRegistro returns true when the date is closed, while
                // ValidarCierreFestivos below must return true for the date to pass; the negation
                // differs on purpose between the two.
                if (ValidarCierreRegistro(usuarioId, fecha))
                {
                    transaction.Message = "Error, esta fecha ya se encuentra cerrada.";
                    transaction.State = TransactionState.Ok;
                    transaction.Result = false;
                    return transaction;
                }

                if (!ValidarCierreFestivos(fecha))
                {
                    transaction.Message = "Error, esta fecha ya se encuentra cerrada.";
                    transaction.State = TransactionState.Ok;
                    transaction.Result = false;
                    return transaction;
                }

                // The business-day check runs only when ValidarFechaNovedad returns false. When it
                // returns true the date is accepted here even if ValidarFechaHabil would reject
                // it.
                if (!ValidarFechaNovedad(usuarioId, fecha))
                {
                    if (!ValidarFechaHabil(fecha))
                    {
                        transaction.Message = "Error, esta fecha ya se encuentra cerrada.";
                        transaction.State = TransactionState.Ok;
                        transaction.Result = false;
                        return transaction;
                    }
                }

                // All checks passed, so the caller receives true.
                transaction.Result = true;
                transaction.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Lists every distinct creation year of work orders as Value/Text pairs, with no user or
        /// company filter. The command takes no parameters, so it is neither prepared nor bound.
        /// </summary>
        public Transaction ListaAnioOt<T>()
        {
            Transaction transaction = new Transaction();
            var conn = new MySqlConnection();

            try
            {
                string sql = @"SELECT DISTINCT(YEAR(FechaHoraCreacion)) AS Value, (YEAR(FechaHoraCreacion)) AS Text
                               FROM tra_ordenes_trabajo";

                List<T> productList = new List<T>();

                conn = AccesoBaseDatos.AbrirConexion();
                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        productList = reader.AutoMapperList<T>();
                    }
                }

                transaction = new Transaction
                {
                    Result = productList,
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

        /// <summary>
        /// Lists active activity types of the given category that are linked to any traffic
        /// department the user belongs to. DISTINCT collapses a type reachable through several of
        /// the user's departments into one entry. The result is sorted by name for a dropdown.
        /// </summary>
        public Transaction ListarTiposActividades<T>(long tipoRegistro, long usuarioId)
        {
            Transaction transaction = new Transaction();
            MySqlConnection conn = new MySqlConnection();

            try
            {
                conn = AccesoBaseDatos.AbrirConexion();

                List<T> results = new List<T>();

                string sql = @"SELECT DISTINCT act.Id AS Value, act.Nombre AS Text
                               FROM par_tipos_actividades act
                               INNER JOIN ges_deptos_trafico_tipos_actividades tra ON act.Id = tra.ParTipoActividadId 
                               INNER JOIN ges_usuarios_deptos_trafico usu ON tra.GesDeptoTraficoId = usu.GesDeptoTraficoId AND usu.GesUsuarioId = @UsuarioId 
                               WHERE act.Estado = 1 AND act.GenCategoriaActividadId = @TipoRegistro
                               ORDER BY act.Nombre ";

                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@TipoRegistro", tipoRegistro);
                    cmd.Parameters.AddWithValue("@UsuarioId", usuarioId);

                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        results = reader.AutoMapperList<T>();
                    }
                }

                transaction = new Transaction
                {
                    Result = results,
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

        /// <summary>
        /// model is dynamic, so EmpresaId and Filtro are resolved at run time. A model lacking
        /// either member throws a binder exception, which ends up in Message.
        /// </summary>
        public Transaction ListarClientesPorEmpresa<T>(dynamic model)
        {
            Transaction transaction = new Transaction();
            var conn = new MySqlConnection();

            try
            {
                // A client appears once per company even with many work orders, thanks to
                // DISTINCT. label and value both carry the trade name, with id carrying the key,
                // in the shape an autocomplete expects.
                string sql = @"SELECT distinct c.NombreComercial as label, c.Id as id,c.NombreComercial as value
                                FROM ges_clientes c
                                INNER JOIN tra_ordenes_trabajo ot ON ot.GesClienteId = c.Id
                                WHERE ot.GesEmpresaId = @EmpresaId AND (c.NombreComercial LIKE @Filtro)
                                ORDER BY c.NombreComercial ASC";

                List<T> productList = new List<T>();

                conn = AccesoBaseDatos.AbrirConexion();
                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@EmpresaId", model.EmpresaId);
                    // Wraps the filter in % for a contains match. If Filtro is null, String.Format
                    // renders it as empty and the pattern %% matches every client of the company.
                    cmd.Parameters.AddWithValue("@Filtro", String.Format("%{0}%", model.Filtro));

                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        productList = reader.AutoMapperList<T>();
                    }
                }

                transaction = new Transaction
                {
                    Result = productList,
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

        /// <summary>
        /// Returns one page of the user's work orders for a client, company and state, plus the
        /// total count for paging. anioOt = 0 disables the year filter. A null search value
        /// disables the text search.
        /// </summary>
        public Transaction ListarOtsPorCliente<T>(RequestDT request, long usuarioId, long empresaId, long clienteId, int anioOt, int estadoOt)
        {
            Transaction transaction = new Transaction();
            var conn = new MySqlConnection();

            try
            {
                #region Count Sql
                string sqlCount = "SELECT COUNT(*) ";

                // The join lets the user see an order when assigned to the whole client (no
                // product), to the order's product (no subproduct), or to the exact product and
                // subproduct of the order.
                string sqlBody = @"FROM tra_ordenes_trabajo tra
                                    INNER JOIN gen_estados_ordenes_trabajo geot ON geot.Id = tra.GenEstadoOrdenTrabajoId
                                    INNER JOIN ges_clientes cli ON tra.GesClienteId = cli.Id
                                    INNER JOIN ges_usuarios_clientes uscli ON ( (tra.GesClienteId = uscli.GesClienteId and uscli.GesClienteProductoId is null) 
                                                                    OR (tra.GesClienteId = uscli.GesClienteId and uscli.GesClienteProductoId = tra.GesClienteProductoId and uscli.GesClienteSubProductoId is null) 
                                                                    OR (tra.GesClienteId = uscli.GesClienteId and uscli.GesClienteProductoId = tra.GesClienteProductoId and uscli.GesClienteSubProductoId = tra.GesSubProductoId)) ";

                string sqlWhere = @"WHERE uscli.GesUsuarioId = @UsuarioId AND tra.GesEmpresaId = @EmpresaId AND tra.GesClienteId = @ClienteId AND (tra.GenEstadoOrdenTrabajoId = @EstadoOt) ";

                if (anioOt != 0)
                    sqlWhere += "AND YEAR(tra.FechaHoraCreacion) = @AnioOt ";

                if (request.search.value != null)  
                    sqlWhere += "AND (tra.Referencia LIKE @Search OR tra.Codigo LIKE @Search) ";

                // sqlBody and sqlWhere are reused by the page query below, so both queries filter
                // the same rows and the count matches the pages.
                string query = sqlCount + ' ' + sqlBody + ' ' + sqlWhere;

                int recordTotal = 0;

                conn = AccesoBaseDatos.AbrirConexion();
                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    cmd.Parameters.AddWithValue("@EmpresaId", empresaId);
                    cmd.Parameters.AddWithValue("@ClienteId", clienteId);
                    cmd.Parameters.AddWithValue("@EstadoOt", estadoOt);


                    if (anioOt != 0)
                        cmd.Parameters.AddWithValue("@AnioOt", anioOt);

                    if (request.search.value != null)
                        cmd.Parameters.AddWithValue("@Search", "%" + request.search.value + "%");

                    // ExecuteScalar returns the COUNT as an object; it is turned to text and
                    // parsed to fit into an int.
                    recordTotal = int.Parse(cmd.ExecuteScalar().ToString());
                }

                #endregion
                List<T> mapList = new List<T>();
                // With zero matches the page query is skipped and an empty list is returned with
                // RecordsTotal = 0.
                if (recordTotal > 0)
                {
                    #region Sql
                    string sql = @"SELECT tra.Id AS Id, tra.Codigo AS Codigo, tra.Referencia AS Referencia, geot.Nombre AS Estado ";
                    string sqlLimit = request.SqlLimit;
                    string sqlOrder = request.SqlOrder;

                    // Order and limit text come from the request and are placed after the WHERE,
                    // so paging applies to the filtered set.
                    query = sql + ' ' + sqlBody + ' ' + sqlWhere + ' ' + sqlOrder + ' ' + sqlLimit;
                    #endregion

                    using (MySqlCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = query;
                        cmd.Prepare();

                        // Each command has its own parameter collection, so every value, including
                        // the optional year and search, must be bound again exactly as for the
                        // count query.
                        cmd.Parameters.AddWithValue("@UsuarioId", usuarioId);
                        cmd.Parameters.AddWithValue("@EmpresaId", empresaId);
                        cmd.Parameters.AddWithValue("@ClienteId", clienteId);
                        cmd.Parameters.AddWithValue("@EstadoOt", estadoOt);


                        if (anioOt != 0)
                            cmd.Parameters.AddWithValue("@AnioOt", anioOt);

                        if (request.search.value != null)
                            cmd.Parameters.AddWithValue("@Search", "%" + request.search.value + "%");

                        using (MySqlDataReader reader = cmd.ExecuteReader())
                        {
                            mapList = reader.AutoMapperList<T>();
                        }
                    }
                }


                // RecordsTotal is the count after all filters, search included, not the client's
                // unfiltered total.
                transaction = new Transaction
                {
                    Result = mapList,
                    RecordsTotal = recordTotal,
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
    }
}
