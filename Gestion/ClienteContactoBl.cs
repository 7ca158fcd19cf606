/*
 * Reads and writes client contact records in MySQL and wraps every outcome in a
 * PPE.Utils.Transaction instead of throwing. The listing, edit and single-record methods open
 * their own connection through DAL.AccesoBaseDatos and close it in a finally block. The create,
 * lookup, duplicate-check and options methods go through DAL.ADB helpers with anonymous parameter
 * objects. Listing, edit and Consultar use the ges_empresas_clientes_contactos table, while Crear,
 * ConsultarPorId, VerificarExistenciaValor and ListarOpciones use ges_clientes_contactos. Only
 * Crear reads the session object held by the instance.
 */
using System;
using System.Collections.Generic;

namespace BL.Gestion
{
    public class ClienteContactoBl
    {
        /// <summary>
        /// Dynamic session; Crear reads its Id, IpAddress and UserAgent members, so an instance
        /// built without one cannot create contacts.
        /// </summary>
        private dynamic _sesion;
        #region Constructor

        /// <summary>
        /// The session defaults to null, which is enough for every method except Crear.
        /// </summary>
        public ClienteContactoBl(dynamic sesion = null)
        {
            this._sesion = sesion;
        }

        #endregion

        #region Funciones Públicas
        /*
         * Funcion que devuelve lista de contactos por EL CLIENTE 
         */

        public PPE.Utils.Transaction ListarPorCliente<T>(long clienteId, PPE.Utils.RequestDT request, long? empresaId = null)
        {
            // On any exception only Message is filled in, so callers must check State rather than
            // Result.
            PPE.Utils.Transaction resp = new PPE.Utils.Transaction();
            // Starts as an unopened connection so the finally block always passes CerrarConexion a
            // non-null object, even when AbrirConexion throws.
            MySql.Data.MySqlClient.MySqlConnection conexion = new MySql.Data.MySqlClient.MySqlConnection();
            try
            {
                string sqlSelectCount = @"SELECT COUNT(*)";

                string sqlFrom = @"FROM ges_empresas_clientes_contactos gecc 
                                    INNER JOIN ges_clientes gc ON gc.Id = gecc.GesClienteId 
                                    LEFT JOIN ges_empresas ge ON ge.Id = gecc.GesEmpresaId ";
                // sqlFrom and sqlWhere are shared by the count query and the page query, so both
                // see the same filters.
                string sqlWhere = "WHERE gecc.GesClienteId = @ClienteId ";


                var search = request.search.value;
                if (!string.IsNullOrEmpty(search))
                {
                    // One @Search parameter is matched against five columns; it is bound later
                    // with % wildcards on both sides, so "ana" matches any value containing "ana".
                    sqlWhere = string.Format("{0} {1} ", sqlWhere, " AND ( gecc.NombreCompleto LIKE @Search || gecc.Cargo LIKE @Search || gecc.Correo LIKE @Search || gecc.Telefono LIKE @Search || gecc.Celular LIKE @Search )");
                }

                //VALIDAR QUE SEA UN CONTACTO PARA SU EMPRESA
                if (empresaId > 0)
                    sqlWhere += " AND gecc.GesEmpresaId = @EmpresaId ";

                // The count runs without ORDER or LIMIT, so it gives the total number of filtered
                // rows, not the size of one page.
                var sqlQueryCount = sqlSelectCount + " " + sqlFrom + " " + sqlWhere;

                conexion = DAL.AccesoBaseDatos.AbrirConexion();
                var data = new List<T>();
                long recordsTotal;

                using (var comandoCount = conexion.CreateCommand())
                {
                    comandoCount.CommandText = sqlQueryCount;
                    comandoCount.Prepare();

                    comandoCount.Parameters.AddWithValue("@ClienteId", clienteId);

                    // A lifted comparison on a null empresaId is false, so null, 0 and negative
                    // ids all skip the company filter and its parameter.
                    if (empresaId > 0)//VALIDAR QUE SEA UN CONTACTO PARA SU EMPRESA
                        comandoCount.Parameters.AddWithValue("@EmpresaId", empresaId);

                    // This check differs from the IsNullOrEmpty check above, so an empty search
                    // string binds a parameter the SQL never references.
                    if (search != null)
                        comandoCount.Parameters.AddWithValue("@search", "%" + search + "%");

                    // COUNT(*) comes back as a boxed number, so it is turned into text and parsed
                    // into a long.
                    recordsTotal = long.Parse(comandoCount.ExecuteScalar().ToString());
                }

                // When the count is zero the page query is skipped and Result is an empty list
                // with RecordsTotal 0.
                if (recordsTotal > 0)
                {
                    string sqlSelect = "SELECT gecc.Id,gecc.NombreCompleto,gecc.Cargo,gecc.Correo AS Correo," +
                                        "gecc.Telefono,gecc.Celular,gecc.Dia,gecc.Mes,gecc.Estado,gc.NombreComercial as Cliente,ge.NombreComercial as Empresa ";

                    // Order and limit clauses come from the request text and are appended after
                    // WHERE in that order, since ORDER BY must come before LIMIT.
                    string sqlLimit = request.SqlLimit;
                    string sqlOrder = request.SqlOrder;

                    var sqlQuery = sqlSelect + " " + sqlFrom + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;

                    using (var comando = conexion.CreateCommand())
                    {
                        comando.CommandText = sqlQuery;
                        comando.Prepare();

                        comando.Parameters.AddWithValue("@ClienteId", clienteId);

                        if (empresaId > 0)//VALIDAR QUE SEA UN CONTACTO PARA SU EMPRESA
                            comando.Parameters.AddWithValue("@EmpresaId", empresaId);

                        if (search != null)
                            comando.Parameters.AddWithValue("@search", "%" + search + "%");

                        using (MySql.Data.MySqlClient.MySqlDataReader resultado = comando.ExecuteReader())
                        {
                            // Each row of the reader is mapped onto T, so T needs members matching
                            // the selected column names and aliases such as Cliente and Empresa.
                            data = PPE.Utils.Utils.AutoMapperList<T>(resultado);
                        }
                    }
                }
                // Replaces resp entirely, so a successful response has no Message.
                resp = new PPE.Utils.Transaction
                {
                    Result = data,
                    RecordsTotal = recordsTotal,
                    State = PPE.Utils.TransactionState.Ok,
                };
            }
            catch (Exception ex)
            {
                resp.Message = ex.Message;
            }
            finally
            {
                DAL.AccesoBaseDatos.CerrarConexion(conexion);
            }
            return resp;
        }

        public PPE.Utils.Transaction Crear(dynamic model)
        {
            PPE.Utils.Transaction resp = new PPE.Utils.Transaction();
            string sqlQuery = @"  INSERT INTO ges_clientes_contactos (NombreCompleto, GesClienteId, GesCargosId, PrimerNombre, SegundoNombre, PrimerApellido, SegundoApellido, correo, Telefono, Celular, FechaNacimiento, Usuarioid, FechaHora, IpAddress, UserAgent) VALUES(@NombreCompleto, @GesClienteId, @GesCargosId, @PrimerNombre, @SegundoNombre, @PrimerApellido, @SegundoApellido, @Correo, @Telefono, @Celular, @FechaNacimiento, @UsuarioId, NOW(), @IpAddress, @UserAgent)";
            try
            {
                // model is dynamic, so these members are resolved at run time. For example "Ana",
                // "", "Pérez", null gives "Ana Pérez": empty or null parts add nothing and no
                // extra spaces.
                string nombreCompleto = model.PrimerNombre;
                nombreCompleto += string.IsNullOrEmpty(model.SegundoNombre) ? "" : " " + model.SegundoNombre;
                nombreCompleto += string.IsNullOrEmpty(model.PrimerApellido) ? "" : " " + model.PrimerApellido;
                nombreCompleto += string.IsNullOrEmpty(model.SegundoApellido) ? "" : " " + model.SegundoApellido;

                object parms = new
                {
                    NombreCompleto = nombreCompleto,
                    GesClienteId = model.ClientesId,
                    GesCargosId = model.Cargo,
                    model.PrimerNombre,
                    model.SegundoNombre,
                    model.PrimerApellido,
                    model.SegundoApellido,
                    model.Correo,
                    model.Telefono,
                    model.Celular,
                    model.FechaNacimiento,
                    UsuarioId = _sesion.Id,
                    _sesion.IpAddress,
                    _sesion.UserAgent,
                };

                // The user, IP and user agent of the session and NOW() are stored with each new
                // contact.
                DAL.ADB.Insert(sqlQuery, parms);
                resp.State = PPE.Utils.TransactionState.Ok;
                resp.Message = "Contacto agregado correctamente";
            }
            catch (Exception ex)
            {
                resp.Message = ex.Message;
            }
            return resp;
        }

        public PPE.Utils.Transaction ConsultarPorId<T>(long id)
        {
            PPE.Utils.Transaction resp = new PPE.Utils.Transaction();
            // GesCargosId is aliased to Cargo so the result lines up with the Cargo member that
            // Crear reads.
            string sqlQuery = "SELECT id, primerNombre, segundoNombre, primerApellido, SegundoApellido, correo, telefono, celular, fechaNacimiento, GesCargosId as Cargo, Estado FROM ges_clientes_contactos WHERE ID = @Id";
            try
            {
                object parms = new { Id = id };
                resp.Result = DAL.ADB.Query<T>(sqlQuery, parms);
                resp.State = PPE.Utils.TransactionState.Ok;
            }
            catch (Exception ex)
            {
                resp.Message = ex.Message;
            }
            return resp;
        }

        public PPE.Utils.Transaction Editar(dynamic model)
        {
            PPE.Utils.Transaction resp = new PPE.Utils.Transaction();
            MySql.Data.MySqlClient.MySqlConnection conexion = new MySql.Data.MySqlClient.MySqlConnection();
            try
            {
                conexion = DAL.AccesoBaseDatos.AbrirConexion();
                // The full name is rebuilt in SQL: NULLIF turns empty parts into NULL and
                // CONCAT_WS skips NULLs, so ("Ana", "", "Pérez", NULL) becomes "Ana Pérez".
                string sqlQuery = "UPDATE ges_empresas_clientes_contactos " +
                    "SET PrimerNombre = @PrimerNombre, SegundoNombre = @SegundoNombre, PrimerApellido = @PrimerApellido, " +
                        "SegundoApellido = @SegundoApellido, NombreCompleto = CONCAT_WS(' ', NULLIF(@PrimerNombre, ''), NULLIF(@SegundoNombre, ''), NULLIF(@PrimerApellido, ''), NULLIF(@SegundoApellido, '')), Cargo = @Cargo, Correo = @Correo, Telefono = @Telefono, " +
                        "Celular = @Celular, Mes = @Mes, Dia = @Dia " +
                    "WHERE Id = @Id";

                using (var comando = conexion.CreateCommand())
                {
                    comando.CommandText = sqlQuery;
                    comando.Parameters.AddWithValue("@Id", model.Id);
                    comando.Parameters.AddWithValue("@PrimerNombre", model.PrimerNombre);
                    comando.Parameters.AddWithValue("@SegundoNombre", model.SegundoNombre);
                    comando.Parameters.AddWithValue("@PrimerApellido", model.PrimerApellido);
                    comando.Parameters.AddWithValue("@SegundoApellido", model.SegundoApellido);
                    comando.Parameters.AddWithValue("@Cargo", model.Cargo);
                    comando.Parameters.AddWithValue("@Correo", model.Correo);
                    comando.Parameters.AddWithValue("@Telefono", model.Telefono);
                    comando.Parameters.AddWithValue("@Celular", model.Celular);
                    comando.Parameters.AddWithValue("@Mes", model.Mes);
                    comando.Parameters.AddWithValue("@Dia", model.Dia);


                    // State becomes Ok only when the update reports affected rows; otherwise the
                    // response has neither Ok nor a message.
                    if (comando.ExecuteNonQuery() > 0)
                    {
                        resp.State = PPE.Utils.TransactionState.Ok;
                        resp.Message = "Transacción finalizada correctamente.";
                    }
                }
            }
            catch (Exception ex)
            {
                resp.Message = ex.Message;
            }
            finally
            {
                DAL.AccesoBaseDatos.CerrarConexion(conexion);
            }

            return resp;
        }

        public PPE.Utils.Transaction VerificarExistenciaValor(string atributo, string valor, long id = 0)
        {
            PPE.Utils.Transaction resp = new PPE.Utils.Transaction();
            // The column name cannot be sent as a parameter, so it is restricted to letters,
            // digits and underscores before it is put between backticks in the SQL.
            if (string.IsNullOrEmpty(atributo) || !System.Text.RegularExpressions.Regex.IsMatch(atributo, "^[A-Za-z0-9_]+$"))
            {
                resp.Message = "Atributo no válido";
                return resp;
            }
            string sqlQuery = "SELECT COUNT(*) FROM ges_clientes_contactos WHERE `" + atributo + "` = @Valor ";
            // A non-zero id leaves that record out, so an edit can keep its own value. For example
            // atributo "Correo" with id 5 counts only other rows holding that email.
            if (id != 0)
                sqlQuery += " AND ID <> @Id";

            try
            {
                object parms = new { Id = id, Valor = valor };
                int resultado = DAL.ADB.Query<int>(sqlQuery, parms);

                // Any match is treated as a duplicate, and the message names the column that was
                // checked.
                if (resultado > 0)
                {
                    resp.Message = "Ya fue registrado un contacto con el " + atributo;
                }
                else
                {
                    resp.State = PPE.Utils.TransactionState.Ok;
                }
            }
            catch (Exception ex)
            {
                resp.Message = ex.Message;
            }
            return resp;
        }

        /*
        * Funcion para las opciones del select (combo box) de contacto de cliente
        * @param clienteId: (long) id del cliente.
        */
        public PPE.Utils.Transaction ListarOpciones<T>(long clienteId)
        {
            PPE.Utils.Transaction resp = new PPE.Utils.Transaction();
            try
            {
                // Only contacts with Estado = 1 are offered. Id and NombreCompleto are aliased to
                // Value and Text for the combo box item type T.
                string sqlQuery = @"SELECT Id as Value, NombreCompleto as Text " +
                                    " FROM ges_clientes_contactos WHERE Estado = 1 AND GesClienteId = @ClienteId";

                object parms = new { ClienteId = clienteId };

                List<T> opciones = DAL.ADB.QueryList<T>(sqlQuery, parms);
                resp.Result = opciones;
                resp.State = PPE.Utils.TransactionState.Ok;
            }
            catch (Exception ex)
            {
                resp.Message = ex.Message;
            }
            return resp;
        }



        public PPE.Utils.Transaction Consultar<T>(long id)
        {
            PPE.Utils.Transaction resp = new PPE.Utils.Transaction();
            MySql.Data.MySqlClient.MySqlConnection conexion = new MySql.Data.MySqlClient.MySqlConnection();
            try
            {
                conexion = DAL.AccesoBaseDatos.AbrirConexion();
                // LIMIT 1 with the mapping below returns one T. Columns are aliased to EmpresaId
                // and ClienteId for the target type.
                string sqlQuery = "SELECT Id,GesEmpresaId AS EmpresaId,GesClienteId AS ClienteId,Mes,Dia,PrimerNombre,SegundoNombre,PrimerApellido,SegundoApellido,Correo,Cargo,Telefono,Celular FROM ges_empresas_clientes_contactos WHERE Id = @Id LIMIT 1";

                using (var comando = conexion.CreateCommand())
                {
                    comando.CommandText = sqlQuery;
                    comando.Prepare();
                    comando.Parameters.AddWithValue("@Id", id);

                    T data;
                    using (MySql.Data.MySqlClient.MySqlDataReader resultado = comando.ExecuteReader())
                    {
                        // The single-row mapper is used, so T is filled from the first row the
                        // reader returns.
                        data = PPE.Utils.Utils.AutoMapper<T>(resultado);
                    }
                    resp = new PPE.Utils.Transaction
                    {
                        Result = data,
                        State = PPE.Utils.TransactionState.Ok,
                    };
                }
            }
            catch (Exception ex)
            {
                resp.Message = ex.Message;
            }
            finally
            {
                DAL.AccesoBaseDatos.CerrarConexion(conexion);
            }
            return resp;
        }
        #endregion
    }
}
