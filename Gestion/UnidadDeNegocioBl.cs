/*
 * Manages business units (rows of ges_unidades_negocio) for a company: paged listing, name checks,
 * creation, lookup by id, editing and option lists. Instance methods return a Transaction that
 * carries the mapped rows, a total count, a state and a message. Exceptions are caught and only
 * their message is copied into it. Methods that hold a MySqlConnection open it through
 * AccesoBaseDatos and pass it to CerrarConexion in a finally block, while Crear, Editar and
 * ConsultarEstadoUnidadNegocio go through ADB instead. Crear calls the static ExisteNombre before
 * writing, and Editar does so when validacion is true, so a duplicate active name stops the write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DAL;
using PPE.Utils;
using MySql.Data.MySqlClient;

namespace BL.Gestion
{
    public class UnidadDeNegocioBl
    {

        /// <summary>
        /// Caller-supplied session; Crear reads its Id to fill UsuarioId on new rows.
        /// </summary>
        private dynamic _sesion;

        public UnidadDeNegocioBl(dynamic sesion = null)
        {
            _sesion = sesion;
        }

        /// <summary>
        /// Two-step paging: it first counts every unit of the company, then, only when that count
        /// is above zero, fetches one page using the order and limit fragments supplied by request.
        /// RecordsTotal is the unpaged count, so with 45 units and a page of 10 the result holds 10
        /// rows while RecordsTotal is 45.
        /// </summary>
        public Transaction Listar<T>(long empresaId, RequestDT request)
        {
            var tran = new Transaction();
            // Initial unopened connection so the finally block has an object to pass to
            // CerrarConexion even when AbrirConexion throws.
            MySqlConnection con = new MySqlConnection();
            try
            {
                con = DAL.AccesoBaseDatos.AbrirConexion();
                const string Select = "SELECT COUNT(*)";
                const string From = " FROM ges_unidades_negocio ";
                const string Where = "WHERE GesEmpresaId = @EmpresaId";
                var sql = Select + " " + From + " " + Where;
                int total;
                var result = new List<T>();
                using (var com = con.CreateCommand())
                {
                    com.CommandText = sql;
                    com.Prepare();
                    com.Parameters.AddWithValue("@EmpresaId", empresaId);
                    total = Convert.ToInt32(com.ExecuteScalar());
                }
                // With a count of zero the page query is skipped and result stays an empty list.
                if (total > 0)
                {
                    // Estado is turned into text here; a value other than 1 or 0 comes out of the
                    // CASE as NULL.
                    const string select = @"SELECT Id, GesEmpresaId AS EmpresaId, Nombre, CASE Estado WHEN 1 THEN 'Activo' WHEN 0 THEN 'Desactivo' END AS Estado ";
                    string order = request.SqlOrder;
                    string limit = request.SqlLimit;
                    // From and Where are reused from the count query so the page and RecordsTotal
                    // apply the same company filter.
                    string sSql = select + " " + From + " " + Where + " " + order + " " + limit;
                    using (var com = con.CreateCommand())
                    {
                        com.CommandText = sSql;
                        com.Prepare();
                        com.Parameters.AddWithValue("@EmpresaId", empresaId);
                        using (var reader = com.ExecuteReader())
                        {
                            result = Utils.AutoMapperList<T>(reader);
                        }
                    }
                }
                tran = new Transaction
                {
                    Result = result,
                    RecordsTotal = total,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                // Only Message is set on failure; Result and RecordsTotal keep whatever a fresh
                // Transaction holds.
                tran.Message = ex.Message;
            }
            finally
            {
                DAL.AccesoBaseDatos.CerrarConexion(con);
            }
            return tran;
        }

        /// <summary>
        /// Returns true when an active unit (Estado = 1) of the same company already has this name;
        /// inactive units never count. When excluirId is given that row is left out, so an edited
        /// unit keeping its own name is not reported. There is no catch here: errors reach the
        /// caller, and only the connection is closed.
        /// </summary>
        public static bool ExisteNombre(string nombre, long empresaId, long? excluirId = null)
        {
            MySqlConnection con = new MySqlConnection();
            try
            {
                con = AccesoBaseDatos.AbrirConexion();
                string sql = "SELECT COUNT(*) FROM ges_unidades_negocio WHERE Estado = 1 AND Nombre = @nombre " +
                             "AND GesEmpresaId =@EmpresaId";
                // The extra condition is added only when excluirId is set, in step with the
                // conditional @Id parameter below.
                sql = excluirId != null ? sql + " AND Id <> @Id" : sql;
                using (var com = con.CreateCommand())
                {
                    com.CommandText = sql;
                    com.Prepare();
                    com.Parameters.AddWithValue("@EmpresaId", empresaId);
                    com.Parameters.AddWithValue("@nombre", nombre);
                    if (excluirId != null) com.Parameters.AddWithValue("@Id", excluirId);
                    // A count above zero means the name is taken.
                    return Convert.ToInt32(com.ExecuteScalar()) > 0;
                }
            }
            finally
            {
               AccesoBaseDatos.CerrarConexion(con);
            }
        }

        /// <summary>
        /// Rejects a name already held by an active unit of the same company, then inserts the row
        /// with the session user's Id in UsuarioId. ADB.Insert's return is treated as the new id:
        /// zero or less yields an Error state with a retry message.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            var tran = new Transaction();
            try
            {

                // No excluirId is passed, since the new row does not exist yet.
                if (ExisteNombre(model.Nombre, model.EmpresaId))
                {
                    // The duplicate-name response sets only Message, leaving State as the
                    // Transaction constructor left it.
                    var t = new Transaction { Message = "Ya existe unidad de negocio con ese nombre. Verifique e intente nuevamente" };
                    tran = t;
                    return t;
                }

                const string sql = @"INSERT INTO ges_unidades_negocio (Nombre,GesEmpresaId, Estado, UsuarioId) VALUES (@Nombre,@EmpresaId, @Estado, @Usuario)";
                // model.Estado is used as a boolean and stored as 1 or 0; Usuario reads
                // _sesion.Id, so an instance built without a session throws here and the exception
                // message becomes the result.
                var param = new
                {
                    Nombre = model.Nombre,
                    EmpresaId = model.EmpresaId,
                    Estado = model.Estado ? 1 : 0,
                    Usuario = _sesion.Id
                };

                var id = ADB.Insert(sql, param);

                if (id <= 0)
                {
                    tran.State = TransactionState.Error;
                    tran.Message = "No fue posible crear la unidad de negocio. Intente nuevamente.";
                    return tran;
                }

                tran.State = TransactionState.Ok;
                tran.Message = "Creación de unidad de negocio exitoso";

            }
            catch (Exception ex)
            {
                tran.Message = ex.Message;
            }
            return tran;
        }

        /// <summary>
        /// Reads one unit by id and maps the reader into T with Utils.AutoMapper; Estado comes back
        /// as the raw column value, unlike the text produced by Listar.
        /// </summary>
        public Transaction Consultar<T>(long id)
        {
            var tran = new Transaction();
            MySqlConnection con = new MySqlConnection();
            try
            {
                con = AccesoBaseDatos.AbrirConexion();
                const string sql = "SELECT Id, Nombre, GesEmpresaId AS EmpresaId, Estado FROM ges_unidades_negocio WHERE Id = @id";
                using (var com = con.CreateCommand())
                {
                    com.CommandText = sql;
                    com.Prepare();
                    com.Parameters.AddWithValue("@id", id);
                    T result;
                    using (var reader = com.ExecuteReader())
                    {
                        result = Utils.AutoMapper<T>(reader);
                    }
                    tran = new Transaction
                    {
                        Result = result,
                        State = TransactionState.Ok
                    };
                }

            }
            catch (Exception ex)
            {
                tran.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }
            return tran;
        }

        /// <summary>
        /// Fetches only the Estado column, aliased as Value for mapping into T, through ADB.Query
        /// with model.Id as the parameter.
        /// </summary>
        public Transaction ConsultarEstadoUnidadNegocio<T>(dynamic model)
        {
            var tran = new Transaction();
            try
            {
                const string sql = "SELECT Estado AS Value FROM ges_unidades_negocio t where t.Id = @Id";
                var param = new
                {
                    Id = model.Id
                };

                T result = ADB.Query<T>(sql, param);

                tran.State = TransactionState.Ok;
                tran.Result = result;
            }
            catch (Exception ex)
            {
                tran.Message = ex.Message;
            }
            return tran;
        }

        /// <summary>
        /// Updates the name and state of one unit; the company id is never changed. The name check
        /// runs only when validacion is true and passes model.Id as excluirId, so keeping the
        /// current name is allowed. With validacion false the name is written without any duplicate
        /// check.
        /// </summary>
        public Transaction Editar(dynamic model, bool validacion)
        {
            var tran = new Transaction();
            try
            {
                if (validacion)
                {
                    if (ExisteNombre(model.Nombre, model.EmpresaId, model.Id))
                    {
                        tran.Message = "Ya existe una unidad de negocio activa con este Nombre. Verifique e intente nuevamente";
                        return tran;
                    }
                }

                const string sql = @"UPDATE ges_unidades_negocio SET Nombre = @Nombre, Estado = @Estado WHERE id = @Id";
                var param = new
                {
                    Id = model.Id,
                    Nombre = model.Nombre,
                    Estado = model.Estado ? 1 : 0
                };

                // A return of zero or less from ADB.Update is reported as a failed update with a
                // retry message.
                var id = ADB.Update(sql, param);

                if (id <= 0)
                {
                    tran.State = TransactionState.Error;
                    tran.Message = "No fue posible actualizar la unidad de negocio. Intente nuevamente.";
                    return tran;
                }

                tran.State = TransactionState.Ok;
                tran.Message = "Edición de unidad de negocio exitoso";

            }
            catch (Exception ex)
            {
                tran.Message = ex.Message;
            }
            return tran;
        }
        /// <summary>
        /// Produces Value/Text pairs of the company's active units, sorted by name, for option
        /// lists; there is no count and no paging.
        /// </summary>
        public Transaction ListarOpcionesPorEmpresa<T>(long empresaId)
        {
            var tran = new Transaction();
            MySqlConnection con = new MySqlConnection();
            try
            {
                con = AccesoBaseDatos.AbrirConexion();

                const string sql = "SELECT Id AS Value, Nombre AS Text FROM ges_unidades_negocio " +
                    "WHERE Estado = 1 AND GesEmpresaId = @EmpresaId ORDER BY Text";

                var result = new List<T>();
                using (var com = con.CreateCommand())
                {
                    com.CommandText = sql;
                    com.Prepare();
                    com.Parameters.AddWithValue("@EmpresaId", empresaId);
                    using (var reader = com.ExecuteReader())
                    {
                        result = Utils.AutoMapperList<T>(reader);
                    }
                }
                tran = new Transaction
                {
                    Result = result,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                tran.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }
            return tran;
        }

        /// <summary>
        /// Pages active units across several companies, joined to ges_empresas so units whose
        /// company is inactive are excluded from both the count and the page. Unlike Listar, the
        /// existing tran is filled in rather than replaced.
        /// </summary>
        public Transaction ListarActivosPorEmpresas<T>(RequestDT request, List<long> listaEmpresas)
        {
            var tran = new Transaction();
            var con = new MySqlConnection();
            try
            {
                con = AccesoBaseDatos.AbrirConexion();
                const string selectCountg = "SELECT COUNT(*)";
                const string fromCountg = "FROM ges_unidades_negocio gun " +
                           "INNER JOIN ges_empresas ge ON ge.Id = gun.GesEmpresaId AND ge.Estado = 1 ";
                // FIND_IN_SET lets one string parameter stand for a list of any length instead of
                // one parameter per company id.
                const string wherecountg = "WHERE gun.Estado = 1 AND FIND_IN_SET(gun.GesEmpresaId, @Empresas) ";
                var sqlCount = selectCountg + " " + fromCountg + " " + wherecountg;
                // The ids become one comma-separated string: [3, 7] gives "3,7" and a unit of
                // company 7 matches. An empty list gives "" and matches nothing, so the count is 0
                // and no page query runs.
                var empresas = string.Join(",", listaEmpresas);
                int totalg;

                using (var com = con.CreateCommand())
                {
                    com.Prepare();
                    com.Parameters.AddWithValue("@Empresas", empresas);
                    com.CommandText = sqlCount;
                    totalg = Convert.ToInt32(com.ExecuteScalar());
                }

                var result = new List<T>();
                if (totalg > 0)
                {
                    const string select = "SELECT gun.Id AS Id, gun.Nombre AS Nombre," +
                                          "ge.NombreComercial AS Empresa ";

                    var limit = request.SqlLimit;
                    var order = request.SqlOrder;
                    // Reuses the count's join and filter so RecordsTotal matches the rows that
                    // paging draws from.
                    var sSql = select + " " + fromCountg + " " + wherecountg + " " + order + " " + limit;
                    using (var com = con.CreateCommand())
                    {
                        com.CommandText = sSql;
                        com.Prepare();
                        com.Parameters.AddWithValue("@Empresas", empresas);
                        using (var reader = com.ExecuteReader())
                        {
                            result = Utils.AutoMapperList<T>(reader);
                        }
                    }
                }
                tran.Result = result;
                tran.RecordsTotal = totalg;
                tran.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                tran.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }
            return tran;
        }

    }
}
