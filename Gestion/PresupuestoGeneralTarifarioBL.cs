/*
 * Stores budget tariff groups and their items in one table: a row whose
 * GesPresupuestoGeneralGrupoId is NULL is a group, and a row that points at another row's Id is an
 * item of that group. Estado = 1 marks a live row and Estado = 0 a deleted one, so deleting is an
 * update. Each public method opens its own connection, runs one or two parameterised commands and
 * closes the connection in finally. Errors come back in a Transaction's Message rather than as
 * exceptions. Create and edit first run the matching ExisteNombre* check and stop with a message
 * when the name is already taken.
 */
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;
using System;

namespace BL.Gestion
{
    /// <summary>
    /// Has no fields. Every call is independent and shares nothing but the table.
    /// </summary>
    public class PresupuestoGeneralTarifarioBL
    {
        #region Grupo  
       
        /// <summary>
        /// Returns true when another live group already uses this exact name. Pass excluirId when
        /// editing so that the group's own row does not count against it. Exceptions are not caught
        /// here; they reach the caller's catch.
        /// </summary>
        public static bool ExisteNombreGrupo(string nombre, long? excluirId = null)
        {
            // The variable starts as an unopened connection object, so the finally block still has
            // a non-null reference to close if AbrirConexion throws.
            MySqlConnection _conexion = new MySqlConnection();
            try
            {
                // The trailing space matters: the optional "AND Id <> @Id" is appended directly
                // after it.
                string _query = @"SELECT COUNT(*) FROM ges_presupuestos_generales_tarifario WHERE Nombre = @Nombre AND GesPresupuestoGeneralGrupoId IS NULL AND Estado = 1 ";
                // With excluirId = 7 and the name "A", a group 7 already named "A" gives a count
                // of 0. Renaming a group to its current name is therefore allowed.
                if (excluirId.HasValue) _query += "AND Id <> @Id";

                _conexion = AccesoBaseDatos.AbrirConexion();
                int cantidad;
                using (var sqlCmd = _conexion.CreateCommand())
                {
                    sqlCmd.CommandText = _query;
                    sqlCmd.Prepare();

                    sqlCmd.Parameters.AddWithValue("@Nombre", nombre);
                    if (excluirId.HasValue) sqlCmd.Parameters.AddWithValue("@Id", excluirId);

                    cantidad = Convert.ToInt32(sqlCmd.ExecuteScalar());
                }
                // Any positive count, including several duplicates, means the name is taken.
                return cantidad > 0;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(_conexion);
            }
        }

        /// <summary>
        /// Builds the Value/Text pairs of live groups for a selection list, sorted by name. Returns
        /// an empty list and RecordsTotal 0 when there are no groups.
        /// </summary>
        public Transaction ListarOpcionesGrupos<T>()
        {
            var _result = new Transaction();
            MySqlConnection _conexion = new MySqlConnection();

            try
            {
                // The query is split into parts so that the count and the data query share the
                // same FROM and WHERE text.
                var _query = @"SELECT COUNT(*)";
                var _query2 = @"FROM ges_presupuestos_generales_tarifario";
                var _query3 = @"WHERE GesPresupuestoGeneralGrupoId IS NULL AND Estado = 1";
                var _queryCount = _query + " " + _query2 + " " + _query3;

                _conexion = AccesoBaseDatos.AbrirConexion();

                long _recordsTotal;
                var _lista = new System.Collections.Generic.List<T>();
                using (var sqlCmd = _conexion.CreateCommand())
                {
                    sqlCmd.CommandText = _queryCount;
                    sqlCmd.Prepare();

                    // ExecuteScalar returns MySQL's COUNT(*) value, which is turned into text and
                    // then parsed into a long.
                    _recordsTotal = long.Parse(sqlCmd.ExecuteScalar().ToString());
                }

                // The data query only runs when the count found rows. Otherwise the empty list
                // created above is returned.
                if (_recordsTotal > 0)
                {
                    // The aliases Value and Text are the property names AutoMapperList maps onto
                    // T. ORDER BY Text sorts on that alias.
                    var _queryData = @"SELECT Id AS Value, Nombre AS Text";
                    var _queryOrder = @"ORDER BY Text";

                    var _query_final = _queryData + " " + _query2 + " " + _query3 + " " + _queryOrder;

                    using (var sqlCmd = _conexion.CreateCommand())
                    {
                        sqlCmd.CommandText = _query_final;
                        sqlCmd.Prepare();
                        using (var dataReader = sqlCmd.ExecuteReader())
                        {
                            // The mapped list replaces the empty default list.
                            _lista = Utils.AutoMapperList<T>(dataReader);
                        }
                    }
                }

                // A new Transaction replaces the one created at the start. On success the result
                // carries the list, the count and State Ok.
                _result = new Transaction
                {
                    Result = _lista,
                    RecordsTotal = _recordsTotal,
                    State = TransactionState.Ok
                };
            }
            catch (Exception e)
            {
                // On failure only Message is set on the original Transaction, and its State stays
                // as constructed.
                _result.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(_conexion);
            }

            return _result;
        }

        /// <summary>
        /// Returns one page of live groups for a table view, with an optional name search and
        /// column ordering. RecordsTotal is the count after the search filter is applied, not the
        /// count of all groups.
        /// </summary>
        public Transaction ListarGrupos<T>(RequestDT request)
        {
            var _result = new Transaction();
            MySqlConnection _conexion = new MySqlConnection();
            try
            {
                #region Query Count
                var _query = @"SELECT COUNT(*)";
                var _query2 = @"FROM ges_presupuestos_generales_tarifario";
                var _query3 = @"WHERE GesPresupuestoGeneralGrupoId IS NULL AND Estado = 1";
                // A null search leaves out the LIKE clause. An empty string still adds it, and
                // "%%" then matches every non-null name.
                var _search = request.search.value;
                if (_search != null)
                {
                    // The leading space separates the clause from "Estado = 1", which has no
                    // trailing space here.
                    _query3 += " AND ( Nombre LIKE @Search )";
                }

                var _queryCount = _query + " " + _query2 + " " + _query3;
                #endregion

                _conexion = AccesoBaseDatos.AbrirConexion();

                long _recordsTotal;
                var _lista = new System.Collections.Generic.List<T>();
                using (var sqlCmd = _conexion.CreateCommand())
                {
                    sqlCmd.CommandText = _queryCount;
                    sqlCmd.Prepare();

                    // The pattern wraps the text in % on both sides, so "agu" matches any name
                    // that contains "agu".
                    sqlCmd.Parameters.AddWithValue("@Search", "%" + _search + "%");
                    _recordsTotal = long.Parse(sqlCmd.ExecuteScalar().ToString());
                }

                if (_recordsTotal > 0)
                {
                    #region Query Data
                    var _queryData = @"SELECT Id, Nombre";
                    var _limit = request.length;
                    var _offset = request.start;
                    // For length 10 and start 20 this gives "LIMIT 10 OFFSET 20", which is rows 21
                    // to 30.
                    var _queryLimit = string.Format("LIMIT {0} OFFSET {1}", _limit, _offset);

                    //Añadimos Ordenacion
                    var _orderCols = request.order;
                    var _queryOrder = "";
                    // The sort columns come from the request. The query sorts by position in the
                    // SELECT list, not by column name.
                    if (_orderCols != null)
                    {
                        _queryOrder = "ORDER BY";
                        foreach (var row in _orderCols)
                        {
                            var c = row.column;
                            var d = row.dir;
                            // The column index from the request starts at 0, but ORDER BY
                            // positions start at 1. Column 0 becomes 1 (Id) and column 1 becomes 2
                            // (Nombre). Entries {0, asc} and {1, desc} build "ORDER BY 1 asc, 2
                            // desc", with a comma only before the second and later entries.
                            _queryOrder += string.Format("{0} {1} {2}", _queryOrder == "ORDER BY" ? "" : ",", c + 1, d);
                        }
                    }
                    // An order list that is present but empty leaves the text as the bare "ORDER
                    // BY", which is dropped here so the query stays valid.
                    var _queryData_final = _queryData + " " + _query2 + " " + _query3 + " " + (_queryOrder == "ORDER BY" ? "" : _queryOrder) + " " + _queryLimit;
                    #endregion

                    using (var sqlCmd = _conexion.CreateCommand())
                    {
                        sqlCmd.CommandText = _queryData_final;
                        sqlCmd.Prepare();

                        sqlCmd.Parameters.AddWithValue("@Search", "%" + _search + "%");


                        using (var dataReader = sqlCmd.ExecuteReader())
                        {
                            _lista = Utils.AutoMapperList<T>(dataReader);
                        }
                    }
                }

                _result = new Transaction
                {
                    Result = _lista,
                    RecordsTotal = _recordsTotal,
                    State = TransactionState.Ok
                };
            }
            catch (Exception e)
            {
                _result.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(_conexion);
            }

            return _result;
        }

        /// <summary>
        /// Inserts a new group with the model's Nombre and Tipo, after the duplicate-name check.
        /// The model is dynamic, so a missing property fails at run time and reaches the catch
        /// below.
        /// </summary>
        public Transaction CrearGrupo<T>(dynamic model)
        {
            var _result = new Transaction();
            MySqlConnection _conexion = new MySqlConnection();
            try
            {
                // On a duplicate name the method returns before any connection is opened. The
                // finally block then only closes the unopened placeholder.
                if (ExisteNombreGrupo(model.Nombre))
                {
                    _result.Message = "Ya existe un registro con este Nombre.";
                    return _result;
                }

                // GesPresupuestoGeneralGrupoId is not supplied, which is what makes the new row a
                // group rather than an item.
                var _queryCrear = @"INSERT INTO ges_presupuestos_generales_tarifario (Nombre,Tipo) VALUES (@Nombre,@Tipo)";

                _conexion = AccesoBaseDatos.AbrirConexion();
                using (var sqlCmd = _conexion.CreateCommand())
                {
                    sqlCmd.CommandText = _queryCrear;
                    sqlCmd.Prepare();

                    sqlCmd.Parameters.AddWithValue("@Nombre", model.Nombre);
                    sqlCmd.Parameters.AddWithValue("@Tipo", model.Tipo);

                    // Ejecuta la sentencia SQL
                    sqlCmd.ExecuteNonQuery();
                }
                _result.State = TransactionState.Ok;
                _result.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception e)
            {
                _result.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(_conexion);
            }
            return _result;
        }

        /// <summary>
        /// Loads one group by Id and maps Id and Nombre onto T.
        /// </summary>
        public Transaction ConsultarGrupo<T>(long id)
        {
            var _result = new Transaction();
            MySqlConnection _conexion = new MySqlConnection();
            try
            {
                // The query does not filter on Estado, so a group marked 0 by EliminarGrupo is
                // still returned. An item's Id matches no row because of the IS NULL test.
                var _queryCount = @"SELECT Id, Nombre FROM ges_presupuestos_generales_tarifario WHERE GesPresupuestoGeneralGrupoId IS NULL AND Id = @Id LIMIT 1";

                _conexion = AccesoBaseDatos.AbrirConexion();

                T _objModel;
                using (var sqlCmd = _conexion.CreateCommand())
                {
                    sqlCmd.CommandText = _queryCount;
                    sqlCmd.Prepare();
                    sqlCmd.Parameters.AddWithValue("@Id", id);
                    using (var dataReader = sqlCmd.ExecuteReader())
                    {
                        // AutoMapper maps a single row from the reader. What it yields when no row
                        // matched is decided inside Utils.
                        _objModel = Utils.AutoMapper<T>(dataReader);
                    }
                }
                _result.Result = _objModel;
                _result.State = TransactionState.Ok;
            }
            catch (Exception e)
            {
                _result.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(_conexion);
            }

            return _result;
        }

        /// <summary>
        /// Renames a group. Only Nombre is updated; Tipo is left unchanged.
        /// </summary>
        public Transaction EditarGrupo(dynamic model)
        {
            var _result = new Transaction();
            MySqlConnection _conexion = new MySqlConnection();

            try
            {
                // Passing model.Id excludes the group's own row from the duplicate check.
                if (ExisteNombreGrupo(model.Nombre, model.Id))
                {
                    _result.Message = "Ya existe un registro con este Nombre.";
                    return _result;
                }
                _conexion = AccesoBaseDatos.AbrirConexion();
                using (var sqlCmd = _conexion.CreateCommand())
                {
                    // The WHERE clause tests only Id, so the update also reaches a deleted group
                    // or an item row that has the same Id.
                    var _query = @"UPDATE ges_presupuestos_generales_tarifario SET Nombre = @Nombre WHERE Id = @Id";

                    sqlCmd.CommandText = _query;
                    sqlCmd.Prepare();

                    sqlCmd.Parameters.AddWithValue("@Id", model.Id);
                    sqlCmd.Parameters.AddWithValue("@Nombre", model.Nombre);

                    sqlCmd.ExecuteNonQuery();
                }
                _result.State = TransactionState.Ok;
                _result.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception e)
            {
                _result.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(_conexion);
            }
            return _result;
        }

        /// <summary>
        /// Marks a row deleted by setting Estado to 0. Its items keep Estado 1, but ListarItems
        /// joins only live groups, so those items no longer appear there.
        /// </summary>
        public Transaction EliminarGrupo(long id)
        {
            var _result = new Transaction();
            MySqlConnection _conexion = new MySqlConnection();
            try
            {
                _conexion = AccesoBaseDatos.AbrirConexion();
                using (var sqlCmd = _conexion.CreateCommand())
                {
                    // The query does not test GesPresupuestoGeneralGrupoId, so an item Id passed
                    // here is deactivated as well. State is Ok even when no row matched.
                    var _query = @"UPDATE ges_presupuestos_generales_tarifario SET Estado = 0 WHERE Id = @Id LIMIT 1";

                    sqlCmd.CommandText = _query;
                    sqlCmd.Prepare();

                    sqlCmd.Parameters.AddWithValue("@Id", id);

                    sqlCmd.ExecuteNonQuery();

                }
                _result.State = TransactionState.Ok;
                _result.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception e)
            {
                _result.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(_conexion);
            }
            return _result;
        }
        #endregion Grupo  

        #region Items
        /// <summary>
        /// Returns true when a live item with this exact name already exists in the given group.
        /// The same name may be used in different groups.
        /// </summary>
        public static bool ExisteNombreItem(string nombre, long grupoId, long? excluirId = null)
        {
            MySqlConnection _conexion = new MySqlConnection();
            try
            {
                // The trailing space lets "AND Id <> @Id" be appended when an item is being
                // edited.
                var _queryCount = @"SELECT COUNT(*) FROM ges_presupuestos_generales_tarifario WHERE Nombre = @Nombre AND GesPresupuestoGeneralGrupoId = @GrupoId AND Estado = 1 ";
                if (excluirId.HasValue) _queryCount += "AND Id <> @Id";

                _conexion = AccesoBaseDatos.AbrirConexion();
                int cantidad;
                using (var sqlCmd = _conexion.CreateCommand())
                {
                    sqlCmd.CommandText = _queryCount;
                    sqlCmd.Prepare();

                    sqlCmd.Parameters.AddWithValue("@Nombre", nombre);
                    sqlCmd.Parameters.AddWithValue("@GrupoId", grupoId);
                    if (excluirId.HasValue) sqlCmd.Parameters.AddWithValue("@Id", excluirId);

                    cantidad = Convert.ToInt32(sqlCmd.ExecuteScalar());
                }
                return cantidad > 0;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(_conexion);
            }
        }

        /// <summary>
        /// Returns one page of live items together with their group's name and Tipo, searching
        /// either name. RecordsTotal is the filtered count.
        /// </summary>
        public Transaction ListarItems<T>(RequestDT request)
        {
            var _result = new Transaction();
            MySqlConnection _conexion = new MySqlConnection();
            try
            {
                _conexion = AccesoBaseDatos.AbrirConexion();

                #region Query Count
                var _query = @"SELECT COUNT(*)";
                // The table is joined to itself: i is the item and g its group. The join condition
                // g.Estado = 1 hides items whose group was deleted.
                var _query2 = @"FROM ges_presupuestos_generales_tarifario i
                                INNER JOIN ges_presupuestos_generales_tarifario g ON g.Id = i.GesPresupuestoGeneralGrupoId AND g.Estado = 1";
                var _query3 = @"WHERE i.GesPresupuestoGeneralGrupoId IS NOT NULL AND i.Estado = 1 ";
                var _search = request.search.value;
                // A single @Search parameter is used twice, so one value filters on the item name
                // or the group name.
                if (_search != null) _query3 += "AND (i.Nombre LIKE @Search OR g.Nombre LIKE @Search)";

                var _queryCount = _query + " " + _query2 + " " + _query3;
                #endregion

                int _cantidad;
                var _lista = new System.Collections.Generic.List<T>();
                using (var sqlCmd = _conexion.CreateCommand())
                {
                    sqlCmd.CommandText = _queryCount;
                    sqlCmd.Prepare();

                    sqlCmd.Parameters.AddWithValue("@Search", "%" + _search + "%");

                    _cantidad = Convert.ToInt32(sqlCmd.ExecuteScalar());
                }

                if (_cantidad > 0)
                {
                    #region Query Data
                    var _queryData = @"SELECT i.Id,i.Nombre AS Nombre,g.Nombre AS Grupo,g.Tipo AS Tipo";
                    // SqlLimit and SqlOrder are taken from the request as ready-made SQL text and
                    // appended exactly as given.
                    var _queryLimit = request.SqlLimit;

                    //Añadimos Ordenacion
                    var _queryOrder = request.SqlOrder;
                    // The data query reuses the count's FROM, JOIN and WHERE, so the page always
                    // comes from the same set of rows that was counted.
                    var _queryData_final = _queryData + " " + _query2 + " " + _query3 + " " + _queryOrder + " " + _queryLimit;
                    #endregion

                    using (var sqlCmd = _conexion.CreateCommand())
                    {
                        sqlCmd.CommandText = _queryData_final;
                        sqlCmd.Prepare();

                        sqlCmd.Parameters.AddWithValue("@Search", "%" + _search + "%");

                        using (var dataReader = sqlCmd.ExecuteReader())
                        {
                            _lista = Utils.AutoMapperList<T>(dataReader);
                        }
                    }
                }

                _result = new Transaction
                {
                    Result = _lista,
                    RecordsTotal = _cantidad,
                    State = TransactionState.Ok
                };
            }
            catch (Exception e)
            {
                _result.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(_conexion);
            }
            return _result;
        }

        /// <summary>
        /// Inserts an item under model.GrupoId, after checking that the name is unique within that
        /// group.
        /// </summary>
        public Transaction CrearItem(dynamic model)
        {
            var _result = new Transaction();
            MySqlConnection _conexion = new MySqlConnection();
            try
            {
                // The call has no excluirId, so any live item in the group with this name blocks
                // the insert.
                if (ExisteNombreItem(model.Nombre, model.GrupoId))
                {
                    _result.Message = "Ya existe un registro con este Nombre.";
                    return _result;
                }

                _conexion = AccesoBaseDatos.AbrirConexion();
                using (var sqlCmd = _conexion.CreateCommand())
                {
                    // Tipo is not stored on the item. ListarItems reads it from the group row.
                    var _query = @"INSERT INTO ges_presupuestos_generales_tarifario (Nombre, GesPresupuestoGeneralGrupoId) VALUES (@Nombre, @GrupoId)";

                    sqlCmd.CommandText = _query;
                    sqlCmd.Prepare();

                    sqlCmd.Parameters.AddWithValue("@Nombre", model.Nombre);
                    sqlCmd.Parameters.AddWithValue("@GrupoId", model.GrupoId);

                    sqlCmd.ExecuteNonQuery();
                }
                _result.Message = "Transacción finalizada correctamente";
                _result.State = TransactionState.Ok;
            }
            catch (Exception e)
            {
                _result.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(_conexion);
            }
            return _result;
        }

        /// <summary>
        /// Loads one item by Id and maps Id, Nombre and GrupoId onto T. Like ConsultarGrupo, it
        /// does not filter on Estado.
        /// </summary>
        public Transaction ConsultarItem<T>(long id)
        {
            var _result = new Transaction();
            MySqlConnection _conexion = new MySqlConnection();
            try
            {
                // The IS NOT NULL test keeps a group's Id from matching here.
                var _queryCount = @"SELECT Id, Nombre AS Nombre, GesPresupuestoGeneralGrupoId AS GrupoId FROM ges_presupuestos_generales_tarifario WHERE Id = @Id AND GesPresupuestoGeneralGrupoId IS NOT NULL LIMIT 1";

                _conexion = AccesoBaseDatos.AbrirConexion();
                using (var sqlCmd = _conexion.CreateCommand())
                {
                    sqlCmd.CommandText = _queryCount;
                    sqlCmd.Prepare();
                    sqlCmd.Parameters.AddWithValue("@Id", id);

                    T _objModel;
                    using (var dataReader = sqlCmd.ExecuteReader())
                    {
                        _objModel = Utils.AutoMapper<T>(dataReader);
                    }

                    _result.Result = _objModel;
                    _result.State = TransactionState.Ok;
                }
            }
            catch (Exception e)
            {
                _result.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(_conexion);
            }

            return _result;
        }

        /// <summary>
        /// Renames an item and can move it to another group in the same update.
        /// </summary>
        public Transaction EditarItem(dynamic model)
        {
            var _result = new Transaction();
            MySqlConnection _conexion = new MySqlConnection();

            try
            {
                // The check runs against the target group model.GrupoId, so moving an item into a
                // group that already has that name is refused.
                if (ExisteNombreItem(model.Nombre, model.GrupoId, model.Id))
                {
                    _result.Message = "Ya existe un registro con este Nombre.";
                    return _result;
                }

                _conexion = AccesoBaseDatos.AbrirConexion();
                using (var sqlCmd = _conexion.CreateCommand())
                {
                    // Estado = 1 in the WHERE clause means a deleted item is not changed, and
                    // State is still Ok.
                    var _query = @"UPDATE ges_presupuestos_generales_tarifario SET Nombre = @Nombre, GesPresupuestoGeneralGrupoId = @GrupoId WHERE Id = @Id AND Estado = 1";

                    sqlCmd.CommandText = _query;
                    sqlCmd.Prepare();

                    sqlCmd.Parameters.AddWithValue("@Id", model.Id);
                    sqlCmd.Parameters.AddWithValue("@Nombre", model.Nombre);
                    sqlCmd.Parameters.AddWithValue("@GrupoId", model.GrupoId);

                    sqlCmd.ExecuteNonQuery();
                }
                _result.State = TransactionState.Ok;
                _result.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception e)
            {
                _result.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(_conexion);
            }
            return _result;
        }

        /// <summary>
        /// Soft-deletes an item by setting Estado to 0. State is Ok even when no row matched.
        /// </summary>
        public Transaction EliminarItem(long id)
        {
            var _result = new Transaction();
            MySqlConnection _conexion = new MySqlConnection();
            try
            {
                _conexion = AccesoBaseDatos.AbrirConexion();
                using (var sqlCmd = _conexion.CreateCommand())
                {

                    // The IS NOT NULL test stops this method from deactivating a group.
                    var _query = @"UPDATE ges_presupuestos_generales_tarifario SET Estado = 0 WHERE Id = @Id AND GesPresupuestoGeneralGrupoId IS NOT NULL";

                    sqlCmd.CommandText = _query;
                    sqlCmd.Prepare();

                    sqlCmd.Parameters.AddWithValue("@Id", id);

                    sqlCmd.ExecuteNonQuery();
                }

                _result.State = TransactionState.Ok;
                _result.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception e)
            {
                _result.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(_conexion);
            }
            return _result;
        }
        #endregion Items
    }
}
