/*
 * Business operations for the ges_cargos table: a name-uniqueness check, creation, a paged and
 * searchable listing, lookup by id, editing, and a list of active options. Every instance method
 * opens its own connection through AccesoBaseDatos, closes it in a finally block, and reports its
 * outcome in a Transaction object rather than throwing. Crear and Editar call the static
 * ExisteNombre first, which opens and closes a separate connection before the write opens its own.
 * Listar runs a count query and then a page query that share the same FROM and WHERE fragments.
 */
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;
using System;
using System.Collections.Generic;

namespace BL.Gestion
{
    public class CargoBl
    {
        /// <summary>
        /// Returns true when another row already uses the name. When excluirId is given, that row
        /// is left out of the count, so a record being edited does not collide with its own current
        /// name. Unlike the other methods, this one rethrows errors, and its callers turn them into
        /// a Transaction message.
        /// </summary>
        public static bool ExisteNombre(string nombre, long? excluirId = null)
        {
            // The connection is created before the try so the finally block always has an object
            // to close, even if AbrirConexion throws.
            var cn = new MySqlConnection();
            try
            {
                cn = AccesoBaseDatos.AbrirConexion();
                string sp1 = "SELECT COUNT(*) FROM ges_cargos ";
                string sp2 = "WHERE Nombre = @Nombre ";
                // The Id condition and its parameter are only added together, so the command never
                // refers to an @Id value that was not supplied.
                if (excluirId.HasValue) sp2 += "AND Id <> @Id";

                var existe = 0;
                using (var cm = cn.CreateCommand())
                {
                    cm.CommandText = sp1 + " " + sp2;
                    cm.Prepare();
                    cm.Parameters.AddWithValue("@Nombre", nombre);
                    if (excluirId.HasValue) cm.Parameters.AddWithValue("@Id", excluirId);
                    existe = Convert.ToInt32(cm.ExecuteScalar());
                }

                return existe > 0;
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
        /// Rejects a duplicate Nombre before inserting. State is set to Ok only when the insert
        /// reports at least one affected row, so a zero-row result leaves tr as it was constructed,
        /// with no message.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            var tr = new Transaction();
            var cn = new MySqlConnection();

            try
            {
                // This early return still runs the finally block, which closes the connection even
                // though it was never opened.
                if (ExisteNombre(model.Nombre))
                {
                    tr.Message = "Ya existe un registro con este Nombre.";
                    return tr;
                }

                cn = AccesoBaseDatos.AbrirConexion();

                string sp = "INSERT INTO ges_cargos (Nombre, Descripcion, GesRolId) VALUES (@Nombre, @Descripcion, @RolId)";
                using (var cm = cn.CreateCommand())
                {
                    cm.CommandText = sp;
                    cm.Prepare();

                    cm.Parameters.AddWithValue("@Nombre", model.Nombre);
                    cm.Parameters.AddWithValue("@Descripcion", model.Descripcion);
                    cm.Parameters.AddWithValue("@RolId", model.RolId);

                    if (cm.ExecuteNonQuery() > 0)
                    {
                        tr.Message = "Transacción finalizada correctamente";
                        tr.State = TransactionState.Ok;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one rethrown by ExisteNombre, is returned as the
                // exception's message instead of propagating to the caller.
                tr.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cn);
            }

            return tr;
        }

        /// <summary>
        /// Builds a page for a table request. RecordsTotal is the count after the search filter is
        /// applied, and Result holds only the rows of the current page.
        /// </summary>
        public Transaction Listar<T>(RequestDT request)
        {
            var tr = new Transaction();
            var cn = new MySqlConnection();

            try
            {
                cn = AccesoBaseDatos.AbrirConexion();

                string sp1 = @"SELECT COUNT(*)";
                string sp2 = @"FROM ges_cargos c INNER JOIN ges_roles r on c.GesRolId = r.Id  ";
                // The join to ges_roles with EsSuperAdmin = 0 keeps positions tied to super-admin
                // roles out of both the count and the page.
                string sp3 = @" WHERE 1 = 1 and r.EsSuperAdmin = 0";

                var search = request.search.value;

                // Only a null search skips the filter. An empty string still adds the condition,
                // with the pattern "%%".
                if (search != null)
                    sp3 += " AND (c.Nombre LIKE @Search OR c.Descripcion LIKE @Search OR r.Nombre LIKE @Search)";

                var sqlCount = sp1 + " " + sp2 + " " + sp3;

                var rows = 0;
                using (var cm = cn.CreateCommand())
                {
                    cm.CommandText = sqlCount;

                    if (search != null)
                        cm.Parameters.AddWithValue("@Search", "%" + search + "%");

                    rows = Convert.ToInt32(cm.ExecuteScalar());
                }

                var list = new List<T>();
                // When the count is zero, the page query is skipped and Result is an empty list.
                if (rows > 0)
                {
                    string sp4 = @"SELECT c.Id AS Id, c.Nombre AS Nombre, c.Descripcion AS Descripcion, r.Nombre AS Rol,CASE WHEN c.Estado = 1 THEN 'ACTIVO' ELSE 'DESACTIVO' END AS Estado ";
                    var sqlLimit = request.SqlLimit;
                    var sqlOrder = request.SqlOrder;
                    // The order clause is appended before the limit clause, so each page follows
                    // the requested ordering.
                    var sql = sp4 + " " + sp2 + " " + sp3 + " " + sqlOrder + " " + sqlLimit;

                    using (var cm = cn.CreateCommand())
                    {
                        cm.CommandText = sql;
                        if (search != null)
                            cm.Parameters.AddWithValue("@Search", "%" + search + "%");

                        using (var dr = cm.ExecuteReader())
                        {
                            list = Utils.AutoMapperList<T>(dr);
                        }
                    }
                }

                // On success tr is replaced, so any message set earlier is dropped.
                tr = new Transaction()
                {
                    Result = list,
                    RecordsTotal = rows,
                    State = TransactionState.Ok
                };

            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cn);
            }

            return tr;
        }

        /// <summary>
        /// LIMIT 1 returns at most one row. The GesRolId column is aliased to RolId so it maps onto
        /// the same property name that Crear and Editar read.
        /// </summary>
        public Transaction Consultar<T>(long id)
        {
            var tr = new Transaction();
            var cn = new MySqlConnection();

            try
            {
                cn = AccesoBaseDatos.AbrirConexion();

                string sp = "SELECT Id AS Id, Nombre, Descripcion, GesRolId AS RolId, Estado FROM ges_cargos WHERE Id = @Id LIMIT 1";
                using (var cm = cn.CreateCommand())
                {
                    cm.CommandText = sp;
                    cm.Prepare();

                    cm.Parameters.AddWithValue("@Id", id);

                    T model;
                    using (var dr = cm.ExecuteReader())
                    {
                        model = Utils.AutoMapper<T>(dr);
                    }

                    tr = new Transaction()
                    {
                        Result = model,
                        State = TransactionState.Ok
                    };
                }
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cn);
            }

            return tr;
        }

        /// <summary>
        /// ExisteNombre is given model.Id, so keeping the current name passes the check. For
        /// example, saving record 5 with its own name excludes Id 5 and counts no other rows.
        /// </summary>
        public Transaction Editar(dynamic model)
        {
            var tr = new Transaction();
            var cn = new MySqlConnection();

            try
            {

                if (
                    ExisteNombre(model.Nombre, model.Id)
                   )
                {
                    tr.Message = "Ya existe un registro con este Nombre.";
                    return tr;
                }

                cn = AccesoBaseDatos.AbrirConexion();

                // The UPDATE writes Estado here, while Crear never sets it, so a new row gets
                // whatever the column's default is.
                string sp = "UPDATE ges_cargos SET Nombre = @Nombre,Descripcion = @Descripcion, GesRolId = @RolId, Estado = @Estado WHERE Id = @Id ";
                using (var cm = cn.CreateCommand())
                {
                    cm.CommandText = sp;
                    cm.Prepare();

                    cm.Parameters.AddWithValue("@Estado", model.Estado);
                    cm.Parameters.AddWithValue("@Nombre", model.Nombre);
                    cm.Parameters.AddWithValue("@Descripcion", model.Descripcion);
                    cm.Parameters.AddWithValue("@RolId", model.RolId);
                    cm.Parameters.AddWithValue("@Id", model.Id);

                    if (cm.ExecuteNonQuery() > 0)
                    {
                        tr.Message = "Transacción finalizada correctamente.";
                        tr.State = TransactionState.Ok;
                    }
                }
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cn);
            }

            return tr;
        }

        /// <summary>
        /// The Value and Text aliases shape each active position as an option pair, sorted by name.
        /// Inactive rows (Estado other than 1) are left out.
        /// </summary>
        public Transaction ListarOpciones<T>()
        {
            var tr = new Transaction();
            var cn = new MySqlConnection();

            try
            {
                cn = AccesoBaseDatos.AbrirConexion();

                string sp = "SELECT Id AS Value, Nombre AS Text FROM ges_cargos WHERE Estado = 1 ORDER BY Text ASC";

                List<T> list;
                using (var cm = cn.CreateCommand())
                {
                    cm.CommandText = sp;

                    using (var dr = cm.ExecuteReader())
                    {
                        list = Utils.AutoMapperList<T>(dr);
                    }
                }

                tr.Result = list;
                tr.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cn);
            }

            return tr;
        }

    }
}
