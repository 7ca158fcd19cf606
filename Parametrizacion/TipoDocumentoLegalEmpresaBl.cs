/*
 * Handles the company legal document types stored in par_empresas_documentos_tipos: a paged
 * search, a list of active options, a single-row lookup, creation and editing. Most queries go
 * through the ADB helper with anonymous-object parameters. The options list opens its own MySQL
 * connection and maps the reader rows into T. The session passed to the constructor is the only
 * shared state and supplies the user id, IP address and user agent written on insert. Editar calls
 * ExisteNombreTipoDocumento to refuse a name that an active row already holds.
 */
using System.Collections.Generic;
using DAL;
using PPE.Utils;
using Ife = PPE.Utils.Utils;
using MySqlClient = MySql.Data.MySqlClient;

namespace BL.Parametrizacion
{

    public class TipoDocumentoLegalEmpresaBl
    {
        #region Atributos

        /// <summary>
        /// Dynamic session object that Crear reads Id, IpAddress and UserAgent from, so a null
        /// session makes Crear fail at runtime when those members are accessed.
        /// </summary>
        private dynamic _sesion = null;

        #endregion

        /// <summary>
        /// Constructor para inicializar la sesion
        /// </summary>
        /// <param name="session">Sesion del usuario que realiza la petición</param>
        public TipoDocumentoLegalEmpresaBl(dynamic session = null)
        {
            _sesion = session;
        }

        /// <summary>
        /// Función para listar
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="request"></param>
        /// <returns></returns>
        public Transaction Listar<T>(RequestDT request)
        {
            // Exceptions are caught below and reported only through Message on this instance.
            Transaction t = new Transaction();

            try
            {
                // The count and data queries share the same FROM and WHERE pieces, so RecordsTotal
                // counts the filtered rows rather than the whole table.
                var queryCount = @"SELECT COUNT(*) ";
                // A stored Estado of 1 shows as "Activado" and 0 as "Desactivado"; any other value
                // comes back NULL because the CASE has no ELSE.
                var queryData = @" SELECT doc.Id, doc.Nombre, CASE Estado WHEN 1 THEN 'Activado' WHEN 0 THEN 'Desactivado' END AS Estado ";
                var query = @" FROM par_empresas_documentos_tipos doc ";
                var where = @" WHERE doc.Nombre LIKE @Search";
                var orderBy = @" ORDER BY doc.Nombre ASC ";

                var searchValue = request.search.value;
                var queryCountFinal = queryCount + query + where;
                int records;
                List<T> result = new List<T>();

                // The search text is wrapped for a substring match; for example, "cert" becomes
                // "%cert%" and matches any name containing it.
                var parameters = new { Search = ("%" + searchValue + "%") };

                records = ADB.Query<int>(queryCountFinal, parameters);

                // The data query runs only when the count is positive; otherwise Result stays an
                // empty list and RecordsTotal is 0.
                if (records > 0)
                {
                    var limit = request.SqlLimit;
                    // The request's SqlLimit text is appended last, after ORDER BY, so the page is
                    // cut from the rows in name order.
                    var queryDataFinal = queryData + " " + query + " " + where + orderBy + limit;
                    result = ADB.QueryList<T>(queryDataFinal, parameters);
                }

                t = new Transaction()
                {
                    Result = result,
                    RecordsTotal = records,
                    State = TransactionState.Ok
                };

            }
            catch (System.Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;
        }

        /// <summary>
        /// Obtine la lista de documentos buscados por paisId
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="paisId"></param>
        /// <returns></returns>
        public Transaction ListarOpcionesPorPais<T>(long paisId)
        {
            Transaction t = new Transaction();
            // Gives the finally block a connection object to close even if AbrirConexion throws.
            MySqlClient.MySqlConnection conn = new MySqlClient.MySqlConnection();

            try
            {
                conn = (MySqlClient.MySqlConnection)AccesoBaseDatos.AbrirConexion();
                // Returns only active rows (Estado = 1), ordered by name, as Value/Text pairs.
                var query = @"SELECT Id AS Value, Nombre AS Text FROM par_empresas_documentos_tipos WHERE Estado = 1 ORDER BY Nombre";
                List<T> result = new List<T>();

                using (MySqlClient.MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@PaisId", paisId);

                    using (MySqlClient.MySqlDataReader d = (MySqlClient.MySqlDataReader)cmd.ExecuteReader())
                    {
                        result = Ife.AutoMapperList<T>(d);
                    }
                }

                t = new Transaction()
                {
                    Result = result,
                    State = TransactionState.Ok
                };
            }
            catch (System.Exception ex)
            {
                t.Message = ex.Message;
            }
            finally
            {
                // Runs on success and on error, so the connection opened above is always handed
                // back to CerrarConexion.
                AccesoBaseDatos.CerrarConexion(conn);
            }

            return t;
        }

        /// <summary>
        /// Función para obtener un registro
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="id"></param>
        /// <returns></returns>
        public Transaction Consultar<T>(long id)
        {
            Transaction t = new Transaction();

            try
            {
                // LIMIT 1 means at most one row is read for the id.
                var query = "SELECT Id, Nombre, Estado FROM par_empresas_documentos_tipos WHERE Id = @Id LIMIT 1";
                var parameters = new { Id = id };
                var result = ADB.Query<T>(query, parameters);

                t = new Transaction()
                {
                    Result = result,
                    State = TransactionState.Ok
                };
                // On success this early return hands back the Ok transaction; the final return is
                // reached only after an exception, carrying just its message.
                return t;
            }
            catch (System.Exception ex)
            {
                t.Message = ex.Message;
            }

            return t;

        }

        /// <summary>
        /// Función para crear
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public Transaction Crear(dynamic model)
        {
            Transaction t = new Transaction();

            try
            {
                var query = @" INSERT INTO par_empresas_documentos_tipos
                                  (Nombre, UsuarioId, IpAddress, UserAgent)
                                  VALUES
                                  (@Nombre,  @Usuario, @IpAddress, @UserAgent )";

                // Nombre comes from the caller's model, while the audit columns come from the
                // session given to the constructor.
                var parameters = new
                {
                    model.Nombre,
                    Usuario = _sesion.Id,
                    IpAddress = _sesion.IpAddress,
                    UserAgent = _sesion.UserAgent
                };
                
                long? id = ADB.Insert(query, parameters);

                // A negative id is treated as a failed insert and returned with Error state and a
                // message, rather than as an exception.
                if (id < 0)
                {
                    t.State = TransactionState.Error;
                    t.Message = "No fue posible crear el tipo de documento legal de la Empresa. Intente nuevamente.";
                    return t;
                }

                t = new Transaction()
                {
                    Result = id,
                    State = TransactionState.Ok,
                    Message = "Creación tipo de documento legal de la empresa exitoso."
                };

            }
            catch (System.Exception ex)
            {
                t.Message = ex.Message;
                // After Message is set, the exception is rethrown, so the caller receives the
                // exception and not this transaction.
                throw;
            }

            return t;

        }

        /// <summary>
        /// Función para saber si existe nombre del tipo de documento legal
        /// </summary>
        /// <returns></returns>
        public bool ExisteNombreTipoDocumento(string nombre)
        {
            bool t = false;

            try
            {
                // Only active rows count, so an inactive row with the same name does not block
                // creation or renaming.
                var query = @"SELECT COUNT(1) FROM par_empresas_documentos_tipos 
                                WHERE Nombre = @Nombre and Estado = 1 ";

                var parameters = new { Nombre = nombre };
                var result = ADB.Query<int>(query, parameters);

                t = result > 0;

            }
            catch (System.Exception)
            {

                throw;
            }

            return t;
        }

        /// <summary>
        /// Función para editar
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public Transaction Editar(dynamic model)
        {
            Transaction t = new Transaction();

            try
            {
                // One parameter object serves the state query, the duplicate count and the UPDATE,
                // each using only the names it references.
                var parameters = new
                {
                    model.Id,
                    model.Nombre,
                    model.Estado
                };

                var queryComprobar = @"SELECT t.Estado FROM par_empresas_documentos_tipos t WHERE t.Id = @Id ";
                // Reads the stored Estado of the row being edited; 0 means the row is currently
                // inactive.
                var validarCambioEstado = ADB.Query<int>(queryComprobar, parameters);

                // The name is checked against the active rows when the stored row is inactive, or
                // when another active row already holds it; the row being edited is not counted.
                if (validarCambioEstado == 0 || ADB.Query<int>("SELECT COUNT(1) FROM par_empresas_documentos_tipos WHERE Nombre = @Nombre AND Estado = 1 AND Id <> @Id", parameters) > 0)
                {
                    // A match among active rows stops the edit and returns the message with no
                    // update made.
                    if (ExisteNombreTipoDocumento(model.Nombre))
                    {
                        t.Message = "Ya existe un tipo de documento con ese nombre. Verifique e intente nuevamente.";
                        return t;
                    }
                }

                string query = @" UPDATE par_empresas_documentos_tipos SET
                                Nombre = @Nombre,  
                                Estado = @Estado WHERE Id = @Id";

                var resultadoTx = ADB.Update(query, parameters);

                // A negative update result is reported with Error state and a message instead of
                // throwing.
                if (resultadoTx < 0)
                {
                    t.State = TransactionState.Error;
                    t.Message = "No fue posible actualizar el tipo de documento legal de la Empresa. Intente nuevamente.";
                    return t;
                }

                t = new Transaction()
                {
                    State = TransactionState.Ok,
                    Result = resultadoTx,
                    Message = "Edición tipo de documento legal de la empresa exitoso."
                };


            }
            catch (System.Exception ex)
            {
                t.Message = ex.Message;
                // The exception propagates to the caller after Message is set on the local
                // transaction.
                throw;
            }

            return t;
        }

    }
}
