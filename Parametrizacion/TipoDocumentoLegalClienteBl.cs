/*
 * Reads and maintains the rows of par_clientes_documentos_tipos, the legal document types of
 * clients, through paged search, single lookup, an active-options list, insert, a duplicate-name
 * check and update. Listar, Consultar, ListarOpcionesPorPais, Crear and Editar wrap their outcome
 * in a Transaction with State Ok, and their failures set only Message. Crear, Editar and
 * ExisteNombreTipoDocumento rethrow exceptions. Most queries go through the ADB helpers with
 * anonymous-object parameters. ListarOpcionesPorPais instead opens and closes its own
 * MySqlConnection. Crear reads the user id, IP address and user agent from the session given to
 * the constructor.
 */
using System;
using System.Collections.Generic;
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;


namespace BL.Parametrizacion
{
    public class TipoDocumentoLegalClienteBl {
        /// <summary>
        /// Session object read dynamically by Crear, which needs Id, IpAddress and UserAgent on it;
        /// with the default null, Crear fails.
        /// </summary>
        private dynamic _sesion;

        public TipoDocumentoLegalClienteBl(dynamic session = null) {
            this._sesion = session;
        }
        
        /// <summary>
        /// Returns one page of types whose name contains the search text, together with the total
        /// match count for the pager.
        /// </summary>
        public Transaction Listar<T>(RequestDT request)
        {
            var result = new Transaction();
            try {
                const string sqlCount = "SELECT COUNT(*) ";
                const string from = " FROM par_clientes_documentos_tipos doc ";
                // The count query and the page query share this filter, so RecordsTotal always
                // describes the same set as the page.
                const string where = " WHERE doc.Nombre LIKE @Search";
                var search = request.search.value;
                var sqlSpCount = $@"{sqlCount}{from}{where}";                
                int recordsTotal;

                List<T> dataRes = new List<T>();
                {
                    // The search text is wrapped for a contains-match; for example, "pas" becomes
                    // "%pas%". A null search becomes "%%", which matches every non-null name.
                    var parametros = new {
                        Search = "%" + search + "%"
                    };

                    recordsTotal = ADB.Query<int>(sqlSpCount, parametros);

                    // The page query is skipped when nothing matches, so an empty list is returned
                    // with RecordsTotal 0.
                    if (recordsTotal > 0) {

                        // Estado is shown as text; a value other than 1 or 0 yields NULL.
                        const string sql = " SELECT doc.Id, doc.Nombre, CASE Estado WHEN 1 THEN 'Activado' WHEN 0 THEN 'Desactivado' END AS Estado ";
                        const string limit = " ORDER BY doc.Nombre ASC ";
                        // Sorting by name comes before request.SqlLimit, so the page boundaries
                        // are stable between calls.
                        var sqlSp = $@"{sql} {from} {where}{limit}{request.SqlLimit}";

                        dataRes = ADB.QueryList<T>(sqlSp, parametros);

                    }

                }

                result = new Transaction {
                    Result = dataRes,
                    RecordsTotal = recordsTotal,
                    State = TransactionState.Ok
                };
            }
            catch (Exception e) {
                // On failure the Result and RecordsTotal of the fresh Transaction are left unset.
                result.Message = e.Message;
            }

            return result;
        }

        /// <summary>
        /// Fetches the row with the given Id and maps it to T; LIMIT 1 keeps the result to at most
        /// one row.
        /// </summary>
        public Transaction Consultar<T>(long id) {
            var result = new Transaction();
            try {
                const string sql = @"SELECT Id, Nombre, Estado FROM par_clientes_documentos_tipos WHERE Id = @Id LIMIT 1";
                var parametros = new {
                    Id = id
                };

                T dataRes = ADB.Query<T>(sql, parametros);

                result = new Transaction {
                    Result = dataRes,
                    State = TransactionState.Ok
                };
            }
            catch (Exception e) {
                result.Message = e.Message;
            }

            return result;
        }
        
        
        /// <summary>
        /// Returns the active types ordered by name as Value/Text pairs for option lists.
        /// </summary>
        public Transaction ListarOpcionesPorPais<T>(long paisId)
        {
            var result = new Transaction();

            // The connection starts as a new object, so the finally block always has a connection
            // to close, even if opening fails.
            MySqlConnection DBConexion = new MySqlConnection();
            try
            {
                DBConexion = AccesoBaseDatos.AbrirConexion();
                const string sql =
                    @"SELECT Id AS Value, Nombre AS Text FROM par_clientes_documentos_tipos WHERE Estado = 1 ORDER BY Nombre";
                List<T> dataRes = new List<T>();
                using (var command = DBConexion.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@PaisId", paisId);
                    using (var dr = command.ExecuteReader())
                    {
                        dataRes = Utils.AutoMapperList<T>(dr);
                    }
                }
                result = new Transaction
                {
                    Result = dataRes,
                    State = TransactionState.Ok
                };
            }
            catch (Exception e)
            {
                result.Message = e.Message;
            }
            finally
            {
                // Runs on success and on error, so the opened connection is released either way.
                AccesoBaseDatos.CerrarConexion(DBConexion);
            }
            return result;
        }

        /// <summary>
        /// Inserts a type with the given name and records the creating user, IP address and user
        /// agent; Estado is left to the table default.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            var result = new Transaction();
            try
            {
                const string insert = @" INSERT INTO 
                                 par_clientes_documentos_tipos 
                                 (Nombre, UsuarioId, IpAddress, UserAgent) 
                                 VALUES 
                                 (@Nombre, 
                                 @Usuario, @IpAddress, @UserAgent ) ";

                var parametros = new {
                    model.Nombre,
                    Usuario = _sesion.Id,
                    IpAddress = _sesion.IpAddress,
                    UserAgent = _sesion.UserAgent
                };

                long? create = ADB.Insert(insert, parametros);

                // A null create compares false here, so it reaches the success branch with a null
                // Result.
                if (create < 0) {
                    result.State = TransactionState.Error;
                    result.Message = "No fue posible crear el tipo de documento legal del cliente. Intente nuevamente.";
                    return result;
                }

                result = new Transaction {
                    Result = create,
                    State = TransactionState.Ok,
                    Message = "Creación tipo de documento legal del cliente exitoso."
                };
            }
            catch (Exception e) {
                result.Message = e.Message;
                throw;
            }

            return result;
        }

        /// <summary>
        /// True when at least one active row has exactly this name; inactive rows are ignored.
        /// </summary>
        public bool ExisteNombreTipoDocumento(string nombre) {
            var valida = false;
            try {
                const string sql = @"SELECT COUNT(1) FROM par_clientes_documentos_tipos WHERE Nombre = @Nombre and Estado = 1 ";
                var parametros = new {
                    Nombre = nombre
                };
                var count = ADB.Query<int>(sql, parametros);
                valida = count > 0;
            }
            catch (Exception) {
                throw;
            }

            return valida;
        }

        /// <summary>
        /// Updates Nombre and Estado of the row model.Id, refusing names already used by active
        /// rows in the cases described below.
        /// </summary>
        public Transaction Editar(dynamic model)
        {
            Transaction result = new Transaction();
          
            try
            {
                var parametros = new {model.Id, model.Nombre, model.Estado};

                string consulta = @"SELECT t.Estado FROM par_clientes_documentos_tipos t WHERE t.Id = @Id ";
                var estado = ADB.Query<int>(consulta, parametros);
                // The name is checked against the active rows when the stored row is inactive, or
                // when another active row already holds it; the row being edited is not counted.
                if (estado == 0 || ADB.Query<int>("SELECT COUNT(1) FROM par_clientes_documentos_tipos WHERE Nombre = @Nombre AND Estado = 1 AND Id <> @Id", parametros) > 0)
                {
                    // This check counts every active row. Example: row 5 is inactive and row 7 is
                    // active with the name "NIT"; renaming row 5 to "NIT" is rejected. If row 5 is
                    // active and keeps its own name, the check is never reached.
                    if (ExisteNombreTipoDocumento(model.Nombre))
                    {
                        result.Message = "Ya existe un tipo de documento con ese nombre. Verifique e intente nuevamente.";
                        return result;
                    }
                }
            
                const string updateSql = @" UPDATE par_clientes_documentos_tipos SET 
                                            Nombre = @Nombre,  
                                            Estado = @Estado
                                            WHERE Id = @Id";

                int? update = ADB.Update(updateSql, parametros);

                // Same nullable comparison as in Crear: a null update is reported as success.
                if (update < 0)
                {
                    result.State = TransactionState.Error;
                    result.Message = "No fue posible actualizar el tipo de documento legal del cliente. Intente nuevamente.";
                    return result;
                }

                result = new Transaction
                {
                    Result = update,
                    State = TransactionState.Ok,
                    Message = "Edición tipo de documento legal del cliente exitoso."
                };
            }
            catch (Exception e)
            {
                result.Message = e.Message;
                // The message is set before rethrowing, but the caller receives the exception, not
                // this result.
                throw;
            }

            return result;
        }
    }
}
