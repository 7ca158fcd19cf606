using System;
using System.Linq;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using DAL;
using PPE.Utils;

namespace BL.Parametrizacion
{
    /// <summary>
    /// Business rules for activity types, each belonging to one activity category. Public methods
    /// return a Transaction instead of throwing. State is set to Ok only on success, and Message
    /// carries either the exception text or the validation text.
    /// </summary>
    public class TipoActividadBl
    {
        #region COMPORTAMIENTO GLOBAL

        /// <summary>
        /// Datos del usuario en sesión.
        /// </summary>
        private dynamic _sesion;

        /// <summary>
        /// Constructor por defecto de la clase.
        /// </summary>
        /// <param name="sesion">Identificador único del usuario en sesión.</param>
        public TipoActividadBl(dynamic sesion = null)
        {
            // The session may be null for read-only use. Crear and Editar read _sesion.Id,
            // IpAddress and UserAgent, so they need a session object that has those members.
            _sesion = sesion;
        }

        #endregion

        #region COMPORTAMIENTO PRIVADO

        /// <summary>
        /// Verifica que no exista el nombre en la categoria ingresados.
        /// </summary>
        /// <param name="Nombre">Nombre a verificar.</param>
        /// <param name="categoriaId">Categoria de Actividad <see cref="CategoriaActividad.Id"/> a verificar</param>
        /// <param name="excluirId">Identificador de la actividad a excluir.</param>
        /// <returns>True si existe, false si no.</returns>
        public static bool ExisteNombre(string Nombre, long categoriaId, long? excluirId = null)
        {
            // The placeholder instance lets the finally block pass a non-null connection to
            // CerrarConexion even when AbrirConexion throws.
            MySqlConnection conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                // Names are unique only within one category, so the same name may exist under
                // different categories. The trailing space lets the optional Id clause be appended
                // directly.
                string queryBusqueda = "SELECT COUNT(*) FROM par_tipos_actividades WHERE Nombre = @Nombre AND GenCategoriaActividadId = @CategoriaId ";
                // When editing, the row's own Id is excluded so that saving an unchanged name is
                // not reported as a duplicate.
                if (excluirId != null)
                    queryBusqueda += "AND Id <> @Id";
                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = queryBusqueda;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Nombre", Nombre);
                    cmd.Parameters.AddWithValue("@CategoriaId", categoriaId);
                    if (excluirId != null) cmd.Parameters.AddWithValue("@Id", excluirId);
                    // COUNT(*) returns a number, so any value above zero means another row already
                    // uses the name in that category.
                    return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                }
            }
            catch (Exception)
            {
                // The exception is rethrown with its stack intact. Crear and Editar catch it and
                // turn it into Transaction.Message.
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
        }
        #endregion

        #region COMPORTAMIENTO PUBLICO

        /// <summary>
        /// Realiza una busqueda paginada de los tios de actividades de OperacionPlanta que coinciden con los parametros de busqueda.
        /// <para>Objetos necesarios para invocar el método y campos de ordenamiento:</para> <see cref="RequestDT"/>
        /// </summary>
        /// <param name="request">Filtros de busqueda.</param>
        /// <returns>Lista paginada con los tipos de actividades de OperacionPlanta que coinciden con los parametros de busqueda.</returns>
        public Transaction Listar<T>(RequestDT request)
        {
            Transaction transaction = new Transaction();
            MySqlConnection conn = new MySqlConnection();
            try
            {
                #region Ejemplo consulta

                conn = AccesoBaseDatos.AbrirConexion();
                string queryConteo = "SELECT COUNT(*)";
                string queryDatos = "FROM par_tipos_actividades pta INNER JOIN gen_categorias_actividades gca ON gca.Id = pta.GenCategoriaActividadId";
                // The "1 = 1" base lets optional conditions always start with AND.
                string queryFiltros = "WHERE 1 = 1";
                var search = request.search.value;
                // A null search adds no filter, so every row is counted and listed. The filter
                // matches on either the category name or the type name.
                if (search != null) queryFiltros += " AND ( gca.Nombre LIKE @Search OR pta.Nombre LIKE @Search )";
                string queryCount = queryConteo + " " + queryDatos + " " + queryFiltros;
                int totalQueryCount;
                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = queryCount;
                    cmd.Prepare();
                    // The parameter is bound even when the filter was not added. With a null
                    // search the value becomes "%%".
                    cmd.Parameters.AddWithValue("@Search", "%" + search + "%");
                    totalQueryCount = Convert.ToInt32(cmd.ExecuteScalar());
                }
                List<T> lstTipoActProd = new List<T>();
                // When the count is zero, the data query is skipped and Result is an empty list
                // with RecordsTotal 0.
                if (totalQueryCount > 0)
                {
                    // Estado values other than 1 or 0 yield NULL in the Estado column. The column
                    // aliases must match the property names of T for the mapping to fill them.
                    string querySelect = "SELECT pta.Id AS Id, pta.Nombre AS Nombre, gca.Nombre AS Categoria, CASE pta.Estado WHEN 1 THEN 'Activo' WHEN 0 THEN 'DesActivo' END AS Estado ";
                    string querySqlLimit = request.SqlLimit;
                    string querySqlOrden = request.SqlOrder;
                    // The order clause must come before the limit clause. SqlOrder and SqlLimit
                    // are taken from the request as text and concatenated, not bound as
                    // parameters.
                    string query = querySelect + " " + queryDatos + " " + queryFiltros + " " + querySqlOrden + " " + querySqlLimit;
                    using (MySqlCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = query;
                        cmd.Prepare();
                        // Each command has its own parameter collection, so @Search must be bound
                        // again here.
                        cmd.Parameters.AddWithValue("@Search", "%" + search + "%");
                        using (MySqlDataReader dr = cmd.ExecuteReader())
                        {
                            lstTipoActProd = Utils.AutoMapperList<T>(dr);
                        }
                    }
                }
                #endregion

                transaction.Result = lstTipoActProd;
                // RecordsTotal is the filtered count across all pages, not the number of rows in
                // Result.
                transaction.RecordsTotal = totalQueryCount;
                transaction.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                // Failures are not rethrown. State keeps its initial value and the exception text
                // is returned to the caller.
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return transaction;
        }


        /// <summary>
        /// Obtiene una lista de los Tipos de Actividad activos. 
        /// <para>Objetos relacionados:</para> <see cref="TipoActividad"/> <see cref="CategoriaActividad"/> 
        /// </summary>
        /// <returns>Retorna una respueta generica, donde result tendra el listado de Tipos de Actividad activos</returns>
        public Transaction ListarOpciones<T> ()
        {
            Transaction transaction = new Transaction();

            // Only active rows are included, across all categories, and no ORDER BY is applied.
            // The aliases Value and Text must match the members of T.
            string query = " SELECT Id as Value, Nombre as Text from par_tipos_actividades where estado = 1";
            try
            {
                List<T> query_result = ADB.QueryList<T>(query);
                transaction.State = TransactionState.Ok;
                transaction.Result = query_result;
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            return transaction;
        }

        /// <summary>
        /// Crea un Tipo de Actividad 
        /// <para>Objetos relacionados:</para> <see cref="TipoActividad"/>
        /// </summary>
        /// <param name="model">instancia de <see cref="TipoActividad"/></param>
        /// <returns>Retorna una repuesta de tipo transaccion, la cual indicará si el proceso fue exitoso, el mensaje asociado a dicho proceso y el objeto asociado si este fuera necesario</returns>
        public Transaction Crear(dynamic model)
        {
            Transaction transaction = new Transaction();
            MySqlConnection conn = new MySqlConnection();
            try
            {
                #region Validaciones

                // The duplicate check runs on its own connection before this method opens one. If
                // a duplicate is found, the method returns with State not set to Ok, and finally
                // closes only the placeholder connection.
                if (ExisteNombre(model.Nombre, model.CategoriaId))
                {
                    transaction.Message = "El nombre ingresado ya existe.";
                    return transaction;
                }

                #endregion

                conn = AccesoBaseDatos.AbrirConexion();

                // Estado is not supplied here, so a new row takes whatever default the table
                // defines.
                string query = "INSERT INTO par_tipos_actividades (Nombre, GenCategoriaActividadId, UsuarioId, IpAddress, UserAgent) " +
                               "VALUES (@Nombre, @CategoriaId, @SesionId, @IpAddress, @UserAgent)";

                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Nombre", model.Nombre);
                    cmd.Parameters.AddWithValue("@CategoriaId", model.CategoriaId);
                    // The acting user, IP address and browser are stored on the row with each
                    // insert or update.
                    cmd.Parameters.AddWithValue("@SesionId", _sesion.Id); //Id del usuario en sesion
                    cmd.Parameters.AddWithValue("@IpAddress", _sesion.IpAddress);    //Ip del usuario en sesion
                    cmd.Parameters.AddWithValue("@UserAgent", _sesion.UserAgent);    //Informacion del navegador del cliente

                    // If no row is affected, State stays unset and Message stays empty.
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

        /// <summary>
        /// Realiza consulta a un Tipo de Actividad
        /// <para>Objetos relacionados:</para> <see cref="TipoActividad"/>
        /// </summary>
        /// <param name="id">Id del Tipo de Actividad que se desea consultar</param>
        /// <returns>Retorna una repuesta de tipo transaccion, la cual indicará si el proceso fue exitoso, el mensaje asociado a dicho proceso y el objeto asociado si este fuera necesario</returns>
        public Transaction Consultar<T>(long id)
        {

            Transaction transaction = new Transaction();
            MySqlConnection conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                string query = "SELECT Id, Nombre, GenCategoriaActividadId AS CategoriaId, Estado " +
                               "FROM par_tipos_actividades " +
                               "WHERE Id = @Id LIMIT 1";
                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id", id);
                    T model;
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        model = Utils.AutoMapper<T>(reader);
                    }
                    // The transaction is replaced as a whole, so State is Ok even when no row
                    // matched the Id. In that case Result holds whatever Utils.AutoMapper produces
                    // for an empty reader.
                    transaction = new Transaction { Result = model, State = TransactionState.Ok };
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

        /// <summary>
        /// Edita un Tipo de Actividad
        /// <para>Objetos relacionados:</para> <see cref="TipoActividad"/>
        /// </summary>
        /// <param name="model">instancia de <see cref="TipoActividad"/></param>
        /// <returns>Retorna una repuesta de tipo transaccion, la cual indicará si el proceso fue exitoso, el mensaje asociado a dicho proceso y el objeto asociado si este fuera necesario</returns>
        public Transaction Editar(dynamic model)
        {
            Transaction transaction = new Transaction();
            MySqlConnection conn = new MySqlConnection();
            try
            {
                #region Validaciones

                // Passing model.Id as the exclusion keeps the row being edited from counting as
                // its own duplicate.
                if (ExisteNombre(model.Nombre, model.CategoriaId, model.Id))
                {
                    transaction.Message = "El nombre ingresado ya existe.";
                    return transaction;
                }

                #endregion

                conn = AccesoBaseDatos.AbrirConexion();

                // Estado is written from the model, so editing is also how an entry is activated
                // or deactivated. The session columns are overwritten with the current user's
                // data.
                string query = "UPDATE par_tipos_actividades " +
                               "SET Nombre = @Nombre, GenCategoriaActividadId = @CategoriaId, Estado = @Estado, UsuarioId = @SesionId, IpAddress = @IpAddress, UserAgent = @UserAgent " +
                               "WHERE Id = @id";

                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Nombre", model.Nombre);
                    cmd.Parameters.AddWithValue("@CategoriaId", model.CategoriaId);
                    cmd.Parameters.AddWithValue("@Estado", model.Estado);
                    cmd.Parameters.AddWithValue("@id", model.Id);
                    cmd.Parameters.AddWithValue("@SesionId", _sesion.Id); //Id del usuario en sesion
                    cmd.Parameters.AddWithValue("@IpAddress", _sesion.IpAddress);    //Ip del usuario en sesion
                    cmd.Parameters.AddWithValue("@UserAgent", _sesion.UserAgent);    //Informacion del navegador del cliente

                    // An Id that matches no row affects zero rows and leaves State not Ok.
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

        /// <summary>
        /// Obtiene una lista de los Tipos de Actividad activos pertenecientes a una categoria determinada.
        /// <para>Objetos necesarios para invocar el método y campos de ordenamiento:</para> <see cref="TipoActividad"/>
        /// </summary>
        /// <param name="categoriaId">Id de la categoria a listar.</param>
        /// <returns>Listado de Tipos de Actividad acorde con la categoria especificada.</returns>
        public Transaction ListarOpcionesPorCategoria<T>(long categoriaId)
        {
            Transaction transaction = new Transaction();
            MySqlConnection conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                // The results are filtered by category and by Estado = 1, and sorted by name for
                // display as options. An unknown category returns an empty list with State Ok.
                string query = "SELECT Id as Value, Nombre as Text " +
                               "FROM par_tipos_actividades " +
                               "WHERE Estado = 1 AND GenCategoriaActividadId = @CategoriaId " +
                               "ORDER BY Nombre ASC";
                List<T> lista = new List<T>();
                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@CategoriaId", categoriaId);
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        lista = Utils.AutoMapperList<T>(reader);
                    }
                }
                transaction.Result = lista;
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
