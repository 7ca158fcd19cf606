/*
 * Reads and writes a company's tax registrations (rows of ges_empresas_impuestos joined to
 * par_impuestos and the payment periodicity table) and the notification e-mails attached to each
 * registration. Some methods open a MySqlConnection through AccesoBaseDatos, run commands on it
 * and close it in a finally block; others go through the ADB helpers. For writes, the ADB helpers
 * share one transaction taken from ADB.GetTransaction and ended by Commit or Rollback. Crear and
 * Editar first call the static ExisteNombreEmpresaImpuesto to refuse a second active registration
 * of the same tax for a company, then write the registration and its e-mails inside that one
 * transaction. Methods returning Transaction report the outcome through State, Message and Result,
 * and copy any caught exception's message into Message.
 */
using DAL;
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using PPE.Utils;

namespace BL.Gestion
{
    public class EmpresaImpuestoBl
    {
        #region atributos

        /// <summary>
        /// Session object read only by Crear and Editar, for the user Id, IpAddress and UserAgent
        /// stored with inserted rows; it defaults to null, and with null those member reads fail
        /// and the error text ends up in Message.
        /// </summary>
        dynamic _sesion;

        #endregion atributos
        #region constructor

        public EmpresaImpuestoBl(dynamic sesion = null)
        {
            _sesion = sesion;
        }

        #endregion constructor

        /// <summary>
        /// Server-side paged listing for a table request: it first counts the rows matching the
        /// company and search filter, and only if there are any does it fetch the page of rows
        /// itself.
        /// </summary>
        public Transaction Listar<T>(long empresaId, RequestDT request)
        {
            Transaction transaccion = new Transaction();

            MySqlConnection _conexion = new MySqlConnection();

            try
            {
                _conexion = AccesoBaseDatos.AbrirConexion();
                // The query is kept in three parts (select list, joins, where) so the same joins
                // and filter serve both the COUNT and, with a new select list, the page query.
                string comandoSql1 = "SELECT COUNT(*)";
                string comandoSql2 = @"FROM par_impuestos pi INNER JOIN ges_empresas_impuestos gei ON pi.Id = gei.ParImpuestoId INNER JOIN ges_empresas ge ON ge.Id = gei.GesEmpresaId INNER JOIN gen_impuestos_periocidad_pago gpg ON gpg.Id = gei.GenImpuestoPeriocidadPagoId ";
                string comandoSql3 = "WHERE ge.Id = @empresaId";

                // fitro general
                var searchGeneral = request.search.value;
                // When a search value is present, a row matches if its tax name contains the
                // upper-cased text, or if its Estado equals the code the CASE picks: ACTIVO gives
                // 1, DESACTIVO gives 0, and anything else gives 2. Example: "act" becomes "ACT",
                // so @search is "%ACT%" and, since "ACT" is not ACTIVO, Estado is compared with 2.
                if (searchGeneral != null)
                {
                    searchGeneral = Convert.ToString(searchGeneral).ToUpper();
                    comandoSql3 += " AND ( UPPER(pi.Nombre) LIKE @search OR gei.Estado = (CASE WHEN @searchEstado = 'ACTIVO' THEN 1 WHEN @searchEstado = 'DESACTIVO' THEN 0 ELSE 2 END))";
                }

                var comandoSql = comandoSql1 + " " + comandoSql2 + " " + comandoSql3;

                long registrosTotales;
                var lista = new List<T>();
                using (MySqlCommand cmd = _conexion.CreateCommand())
                {
                    cmd.CommandText = comandoSql;
                    cmd.Prepare();
                    // These parameters are bound even without a search value; then @search is "%%"
                    // and @searchEstado is "", and the SQL does not reference them.
                    cmd.Parameters.AddWithValue("@search", "%" + searchGeneral + "%");
                    cmd.Parameters.AddWithValue("@searchEstado", searchGeneral ?? "");
                    cmd.Parameters.AddWithValue("@empresaId", empresaId);

                    // COUNT(*) comes back as a scalar and is parsed through its string form into a
                    // long.
                    registrosTotales = Int64.Parse(cmd.ExecuteScalar().ToString());
                }

                // With zero matches the page query is skipped and Result is the empty list created
                // above.
                if (registrosTotales > 0)
                {
                    // Only the select list is replaced; Estado 1 or 0 is turned into the text
                    // 'Activo' or 'DesActivo' for display.
                    comandoSql1 = "SELECT  gei.Id, pi.Nombre, gei.Porcentaje as Valor, gpg.Nombre as Periocidad, gei.FechaVencimiento, CASE gei.Estado WHEN 1 THEN 'Activo' WHEN 0 THEN 'DesActivo' END AS Estado ";
                    var limit = request.length;
                    var offset = request.start;
                    // Page size comes from request.length and the skip count from request.start;
                    // for example length 10 and start 20 give "LIMIT 10 OFFSET 20", rows 21 to 30
                    // of the filtered set.
                    var comandoSqlCompleta = String.Format("LIMIT {0} OFFSET {1}", limit, offset);

                    comandoSql = comandoSql1 + " " + comandoSql2 + " " + comandoSql3 + " " + comandoSqlCompleta;
                    using (MySqlCommand cmd = _conexion.CreateCommand())
                    {
                        cmd.CommandText = comandoSql;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@search", "%" + searchGeneral + "%");
                        cmd.Parameters.AddWithValue("@searchEstado", searchGeneral ?? "");
                        cmd.Parameters.AddWithValue("@empresaId", empresaId);

                        using (var dr = cmd.ExecuteReader())
                        {
                            // Each reader row is mapped to a T by Utils.AutoMapperList.
                            lista = Utils.AutoMapperList<T>(dr);
                        }
                    }
                }

                // RecordsTotal carries the filtered count from the first query, not the number of
                // rows in this page.
                transaccion = new Transaction
                {
                    Result = lista,
                    RecordsTotal = registrosTotales,
                    State = TransactionState.Ok,
                };
            }
            catch (Exception e)
            {
                // On error the returned object is the one created at the start, with only Message
                // set.
                transaccion.Message = e.Message;
            }
            finally
            {
                // The connection is closed on success and on error alike.
                AccesoBaseDatos.CerrarConexion(_conexion);
            }

            return transaccion;
        }

        #region C R U D

        /// <summary>
        /// Creates a registration for a company and its notification e-mails in one database
        /// transaction.
        /// </summary>
        public Transaction Crear<T>(long empresaId, dynamic model)
        {
            var transaccion = new Transaction();
            bool transaccionOk = true;
            try
            {
                // The duplicate check uses the empresaId argument; if an active registration of
                // this tax exists, the method returns with only a Message, before any transaction
                // is opened.
                if (ExisteNombreEmpresaImpuesto(model.ImpuestoId, empresaId))
                {
                    transaccion.Message = "Ya se encuentra registrado un impuesto con estado activo. Varifique nuevamente";
                    return transaccion;
                }

                // Every insert below receives this same transaction, so they commit or roll back
                // together.
                var trans = ADB.GetTransaction();

                try
                {
                    // The due date arrives as text in day/month/year form and is converted by
                    // MySQL's STR_TO_DATE.
                    string sql = @"INSERT INTO ges_empresas_impuestos (GesEmpresaId, ParImpuestoId, Porcentaje, GenImpuestoPeriocidadPagoId, FechaVencimiento, UsuarioId) VALUES (@empresa, @impuesto, @valor, @periocidad, STR_TO_DATE(@fechaVencimiento, '%d/%m/%Y'), @usuarioId)";

                    dynamic _empresa = model.EmpresaId;
                    dynamic _impuesto = model.ImpuestoId;
                    dynamic _valor = model.Valor;
                    dynamic _periocidad = model.PeriocidadId;
                    dynamic _fechaVencimiento = model.FechaVencimiento;
                    dynamic _id = _sesion.Id;
                    dynamic _ipAddress = _sesion.IpAddress;
                    dynamic _userAgent = _sesion.UserAgent;

                    var modelo = new
                    {
                        empresa = _empresa,
                        impuesto = _impuesto,
                        valor = _valor,
                        periocidad = _periocidad,
                        fechaVencimiento = _fechaVencimiento,
                        usuarioId = _id,
                        ipAddress = _ipAddress,
                        userAgent = _userAgent
                    };

                    // ADB.Insert returns a nullable id; a comparison such as id <= 0 is false when
                    // id is null, by C# lifted-operator rules.
                    long? id = ADB.Insert(sql, modelo, trans);

                    if (id <= 0)
                    {
                        transaccion.State = TransactionState.Error;
                        transaccion.Message = "No fue posible agregar el impuesto. Intente nuevamente.";
                        transaccionOk = false;
                        ADB.Rollback(trans);
                    }

                    dynamic correosElectronicos = model.CorreosElectronicos;

                    // Each item in model.CorreosElectronicos is read through its Text member and
                    // linked to the id returned by the registration insert.
                    foreach (dynamic correoElectronico in correosElectronicos)
                    {
                        sql = @"INSERT INTO ges_impuestos_empresa_email (Email, GesEmpresaImpuestosId, UsuarioId, IpAddress, UserAgent) VALUES (@email, @impuesto, @usuarioId, @ipAddress, @userAgent)";

                        dynamic _correo = correoElectronico.Text;

                        dynamic __correoModelo = new
                        {
                            email = _correo,
                            impuesto = id,
                            usuarioId = _id,
                            ipAddress = _ipAddress,
                            userAgent = _userAgent
                        };

                        long? idDos = ADB.Insert(sql, __correoModelo, trans);

                        if (idDos <= 0)
                        {
                            transaccion.State = TransactionState.Error;
                            transaccion.Message = "No fue posible agregar los correos de notificación. Intente nuevamente.";
                            transaccionOk = false;
                            ADB.Rollback(trans);
                        }
                    }

                    // Commit happens only if no insert reported a failure.
                    if (transaccionOk)
                    {
                        ADB.Commit(trans);
                        transaccion.State = TransactionState.Ok;
                        transaccion.Message = "Transacción finalizada correctamente.";
                    }

                }
                catch (Exception)
                {
                    // On an exception the transaction is rolled back, and the rethrow lets the
                    // outer catch copy the message into Message.
                    ADB.Rollback(trans);
                    throw;
                }
            }
            catch (Exception e)
            {
                transaccion.Message = e.Message;
            }

            return transaccion;
        }

        public Transaction Consultar<T>(long empresaImpuestoId)
        {
            Transaction transaccion = new Transaction();

            MySqlConnection _conexion = new MySqlConnection();

            try
            {
                _conexion = AccesoBaseDatos.AbrirConexion();
                string comandoSql = @"SELECT  pi.Id as ImpuestoId, pi.Nombre,  gei.Id, gei.Porcentaje as Valor, gei.GesEmpresaId as EmpresaId,  gei.ParImpuestoId, gpg.Id as PeriocidadId,  gei.FechaVencimiento, gei.Estado FROM par_impuestos pi  INNER JOIN ges_empresas_impuestos gei ON pi.Id = gei.ParImpuestoId  INNER JOIN gen_impuestos_periocidad_pago gpg ON gpg.Id = gei.GenImpuestoPeriocidadPagoId  WHERE gei.Id = @Id LIMIT 1";
                var model = new
                {
                    Id = empresaImpuestoId
                };
                var result = ADB.Query<T>(comandoSql, model);
                transaccion = new Transaction { Result = result, State = TransactionState.Ok };
            }
            catch (Exception e)
            {
                transaccion.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(_conexion);
            }

            return transaccion;
        }

        /// <summary>
        /// Updates a registration's percentage, periodicity, due date and state, then replaces its
        /// e-mail list, all in one transaction.
        /// </summary>
        public Transaction Editar<T>(dynamic model, string accion)
        {
            var transaccion = new Transaction();
            bool transaccionOk = true;
            try
            {

                // The duplicate check runs only when accion is "validar"; any other value skips it
                // and goes straight to the update.
                if (!String.IsNullOrEmpty(accion) && accion == "validar")
                {
                    if (ExisteNombreEmpresaImpuesto(model.ImpuestoId, model.EmpresaId))
                    {
                        transaccion.Message = "Ya se encuentra registrado un impuesto con estado activo. Varifique nuevamente";
                        return transaccion;
                    }
                }

                var trans = ADB.GetTransaction();

                try
                {
                    string sql = @"UPDATE ges_empresas_impuestos " +
                        " SET Porcentaje = @valor, GenImpuestoPeriocidadPagoId = @periocidad, FechaVencimiento = STR_TO_DATE(@fechaVencimiento, '%d/%m/%Y'), Estado = @estado WHERE Id = @id";

                    dynamic _id = model.Id;
                    dynamic _valor = model.Valor;
                    dynamic _periocidad = model.PeriocidadId;
                    dynamic _fechaVencimiento = model.FechaVencimiento;
                    // model.Estado is used as a boolean and stored as 1 or 0.
                    dynamic _estado = model.Estado ? 1 : 0;

                    var modelo = new
                    {
                        id = _id,
                        valor = _valor,
                        periocidad = _periocidad,
                        fechaVencimiento = _fechaVencimiento,
                        estado = _estado
                    };

                    // ADB.Update returns a row count; when it reports no rows, the edit is treated
                    // as failed and rolled back below.
                    int registros = ADB.Update(sql, modelo, trans);

                    if (registros > 0)
                    {
                        // Existing e-mails of the registration are switched to Estado 0 rather
                        // than deleted, and the current list is then inserted as new rows.
                        // ListarOpcionesCorreosNotificacionPorEmpresaImpuestoId reads only rows
                        // with estado 1, so it returns just the latest list.
                        sql = @"UPDATE ges_impuestos_empresa_email " +
                        " SET Estado = 0 WHERE GesEmpresaImpuestosId = @id";

                        string sqlUpdate = sql;

                        var m = new
                        {
                            id = model.Id
                        };

                        int _registrosUpdate = ADB.Update(sqlUpdate, m, trans);

                        // If the registration had no e-mail rows, this update affects 0 rows, and
                        // the new e-mails are still inserted.
                        if (_registrosUpdate >= 0)
                        {
                            dynamic correosElectronicos = model.CorreosElectronicos;
                            sql = "";

                            // Each new e-mail row is tied to model.Id and stamped with the
                            // session's user, IP address and user agent.
                            foreach (dynamic correoElectronico in correosElectronicos)
                            {

                                sql = @" INSERT INTO ges_impuestos_empresa_email (Email, GesEmpresaImpuestosId, UsuarioId, IpAddress, UserAgent) " +
                                " VALUES (@email, @impuesto, @usuarioId, @ipAddress, @userAgent)";

                                dynamic _correo = correoElectronico.Text;
                                dynamic _impuestoId = model.Id;
                                dynamic _usuarioId = _sesion.Id;
                                dynamic _ipAddress = _sesion.IpAddress;
                                dynamic _userAgent = _sesion.UserAgent;

                                var insertModel = new
                                {
                                    email = _correo,
                                    impuesto = _impuestoId,
                                    usuarioId = _usuarioId,
                                    ipAddress = _ipAddress,
                                    userAgent = _userAgent
                                };

                                long? id = ADB.Insert(sql, insertModel, trans);

                                if (id <= 0)
                                {
                                    transaccion.State = TransactionState.Error;
                                    transaccion.Message = "No fue posible agregar los correos de notificación. Intente nuevamente.";
                                    transaccionOk = false;
                                    ADB.Rollback(trans);
                                }
                            }

                            // The update, the deactivation and every e-mail insert are committed
                            // together only if all the inserts succeeded.
                            if (transaccionOk)
                            {
                                ADB.Commit(trans);
                                transaccion.State = TransactionState.Ok;
                                transaccion.Message = "Actualización de impuesto exitoso.";

                            }
                        }
                        else
                        {
                            transaccion.State = TransactionState.Error;
                            transaccion.Message = "No fue posible actualizar el impuesto. Intente nuevamente.";
                            ADB.Rollback(trans);
                        }

                    }
                    else
                    {
                        transaccion.State = TransactionState.Error;
                        transaccion.Message = "No fue posible actualizar el impuesto. Intente nuevamente.";
                        ADB.Rollback(trans);
                    }

                }
                catch (Exception)
                {
                    // Rolls back and rethrows so the outer catch turns the exception into Message.
                    ADB.Rollback(trans);
                    throw;
                }
            }
            catch (Exception e)
            {
                transaccion.Message = e.Message;
            }

            return transaccion;
        }

        /// <summary>
        /// Método que elimina
        /// </summary>
        public Transaction Eliminar<T>(long empresaImpuestoId)
        {
            // Marks a registration inactive by setting Estado to 0 instead of removing the row, so
            // Listar shows it as 'DesActivo' and the queries that filter on Estado = 1 leave it
            // out.
            Transaction transaccion = new Transaction();
            MySqlConnection _conexion = new MySqlConnection();

            try
            {
                _conexion = AccesoBaseDatos.AbrirConexion();
                // LIMIT 1 restricts the update to at most one row.
                string comandoSql = "UPDATE ges_empresas_impuestos " +
                    " SET Estado = 0 WHERE Id = @id LIMIT 1";

                using (MySqlCommand cmd = _conexion.CreateCommand())
                {
                    cmd.CommandText = comandoSql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id", empresaImpuestoId);

                    T result;

                    // The statement runs through ExecuteReader, and whatever Utils.AutoMapper maps
                    // from that reader becomes Result.
                    using (var dr = cmd.ExecuteReader())
                    {
                        result = Utils.AutoMapper<T>(dr);
                    }

                    transaccion = new Transaction
                    {
                        Result = result,
                        State = TransactionState.Ok,
                        Message = "Transacción finalizada correctamente."
                    };
                }

            }
            catch (Exception e)
            {
                transaccion.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(_conexion);
            }

            return transaccion;
        }

        #endregion C R U D

        #region operaciones

        /// <summary>
        /// Returns the active notification e-mails of one registration as Value/Text pairs, the row
        /// id and the address. This is the same Text member that Crear and Editar read from
        /// incoming e-mail items.
        /// </summary>
        public Transaction ListarOpcionesCorreosNotificacionPorEmpresaImpuestoId<T>(long empresaImpuestoId)
        {
            Transaction transaccion = new Transaction();

            try
            {
                string comandoSql = @"SELECT G.ID AS VALUE, G.EMAIL AS TEXT FROM ges_impuestos_empresa_email G WHERE G.GesEmpresaImpuestosId = @Id AND G.estado = 1";

                var model = new
                {
                    Id = empresaImpuestoId
                };

                var result = ADB.QueryList<T>(comandoSql, model);

                transaccion = new Transaction { Result = result, State = TransactionState.Ok };
            }
            catch (Exception e)
            {
                transaccion.Message = e.Message;
            }

            return transaccion;
        }

        /// <summary>
        /// Reads the Estado of the registration whose Id comes from model.Id, aliased as Value for
        /// mapping into T.
        /// </summary>
        public Transaction ConsultarEstadoEmpresaImpuesto<T>( dynamic model)
        {
            Transaction transaccion = new Transaction();

            try
            {
                string sql = @"SELECT Estado as Value FROM ges_empresas_impuestos WHERE Id = @Id";

                dynamic _id = model.Id;

                var _model = new
                {
                    Id = _id
                };

                var result = ADB.Query<T>(sql, _model);

                // On success, State and Result are set on the same Transaction object created at
                // the start.
                transaccion.State = TransactionState.Ok;
                transaccion.Result = result;

            }
            catch (Exception e)
            {
                transaccion.Message = e.Message;
            }

            return transaccion;
        }

        /// <summary>
        /// Lists a company's active registrations, each with the tax description as Nombre and the
        /// registration's Valor column, mapped to T.
        /// </summary>
        public Transaction ConsultarImpuestoPorEmpresa<T>(long id)
        {
            Transaction transaccion = new Transaction();
            MySqlConnection cnn = new MySqlConnection();

            try
            {
                // This connection is closed in the finally block.
                cnn = AccesoBaseDatos.AbrirConexion();

                string comandoSql = @"SELECT pi.Descripcion AS Nombre, gei.Valor " +
                    "FROM ges_empresas_impuestos gei INNER JOIN par_impuestos pi ON pi.Id = gei.ParImpuestoId " +
                    "WHERE gei.GesEmpresaId = @Id AND gei.Estado = 1 ";

                dynamic lista;

                // Despite its name, sqlConnection holds a command created on cnn, not a new
                // connection.
                using (var sqlConnection = cnn.CreateCommand())
                {
                    sqlConnection.CommandText = comandoSql;
                    sqlConnection.Prepare();
                    sqlConnection.Parameters.AddWithValue("@Id", id);

                    using (var dr = sqlConnection.ExecuteReader())
                    {
                        lista = PPE.Utils.Utils.AutoMapperList<T>(dr);
                    }
                }

                transaccion = new Transaction { Result = lista, State = TransactionState.Ok };
            }
            catch (Exception e)
            {
                transaccion.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }

            return transaccion;
        }

        /// <summary>
        /// Same kind of listing as ConsultarImpuestoPorEmpresa, narrowed to taxes whose
        /// GenTipoImpuestoId is 2 and adding TipoCalculo. It returns a plain list, and errors reach
        /// the caller after finally has closed the connection.
        /// </summary>
        public List<T> ConsultarImpuestosPorEmpresa<T>( long id)
        {
            MySqlConnection cnn = new MySqlConnection();
            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();

                string comandoSql = @"SELECT pi.Nombre, gei.Valor, pi.TipoCalculo FROM ges_empresas_impuestos gei " +
                    "INNER JOIN par_impuestos pi ON pi.Id = gei.ParImpuestoId WHERE gei.GesEmpresaId = @Id " +
                    "AND gei.Estado = 1 AND pi.GenTipoImpuestoId = 2";

                List<T> lista;

                using (var sqlConnection = cnn.CreateCommand())
                {
                    sqlConnection.CommandText = comandoSql;
                    sqlConnection.Prepare();
                    sqlConnection.Parameters.AddWithValue("@Id", id);

                    using (var dr = sqlConnection.ExecuteReader())
                    {
                        lista = PPE.Utils.Utils.AutoMapperList<T>(dr);
                    }
                }

                return lista;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }
        }

        /// <summary>
        /// Option list of a company's active taxes. Value is the par_impuestos id rather than the
        /// registration id, and Porcentaje is read from par_impuestos.
        /// </summary>
        public Transaction ListarOpcionesPorEmpresa<T>(long empresaId)
        {
            Transaction transaccion = new Transaction();


            try
            {
                string comandoSql = @"SELECT pi.Nombre AS Text, pi.Id AS Value, pi.Porcentaje AS Porcentaje FROM ges_empresas_impuestos gei " +
                    "INNER JOIN par_impuestos pi ON gei.ParImpuestoId = pi.Id WHERE gei.GesEmpresaId = @EmpresaId " +
                    "AND gei.Estado = 1";

                var model = new
                {
                    EmpresaId = empresaId
                };

                var result = ADB.QueryList<T>(comandoSql, model);

                transaccion.Result = result;
                transaccion.State = TransactionState.Ok;
            }
            catch (Exception e)
            {

                transaccion.Message = e.Message;
            }

            return transaccion;
        }

        #endregion operaciones

        #region validacion

        /// <summary>
        /// Verifica si el impuesto ya se encuentra registrado y activo para la empresa
        /// </summary>
        public static bool ExisteNombreEmpresaImpuesto(long impuestoId, long? empresaId, long? excluirId = null)
        {
            // Counts active rows for the tax and company pair, returning true if any exist. When
            // excluirId is given, "Id <> @Id" leaves that row out, and its parameter is bound only
            // in that case. Example: tax 7, company 3 and one active row give a count of 1, so the
            // result is true.
            MySqlConnection _conexion = new MySqlConnection();
            try
            {
                _conexion = AccesoBaseDatos.AbrirConexion();
                string comandoSql = "SELECT COUNT(*) FROM ges_empresas_impuestos";
                string comandoSql2 = "WHERE ParImpuestoId = @impuesto AND GesEmpresaId = @empresa AND Estado = 1 ";

                if (excluirId != null)
                {
                    comandoSql2 += "AND Id <> @Id";
                }

                using (MySqlCommand cmd = _conexion.CreateCommand())
                {
                    cmd.CommandText = comandoSql + " " + comandoSql2;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@impuesto", impuestoId);
                    cmd.Parameters.AddWithValue("@empresa", empresaId);
                    if (excluirId != null) cmd.Parameters.AddWithValue("@Id", excluirId);

                    // There is no catch here, so a failed query propagates; in Crear and Editar
                    // their outer catch turns it into Message.
                    int registros = Int32.Parse(cmd.ExecuteScalar().ToString());
                    return registros > 0;
                }
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(_conexion);
            }
        }

        #endregion validacion

    }
}
