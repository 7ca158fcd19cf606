#region
// ReSharper disable All
#endregion

using System;
using System.Collections.Generic;
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;

namespace BL.Gestion
{
    //METODOS BASE
    public class EmpleadoMemorandoBl
    {

        //USADO
        private dynamic _sesion;

        /// <summary>
        /// The session object is kept as dynamic and is only read by Crear and Editar, which take
        /// its Id, IpAddress and UserAgent members for the audit columns. If it is left null, those
        /// reads throw a runtime binder exception, which the outer catch in those methods turns
        /// into the returned message.
        /// </summary>
        public EmpleadoMemorandoBl(object sesion = null)
        {
            _sesion = sesion;
        }

        /// <summary>
        /// Returns one page of memorandos for a company together with the total number of matching
        /// rows. It runs a COUNT first, and runs the page query only when that count is above zero.
        /// Both queries reuse the same FROM, WHERE and parameters, so the total always describes
        /// the same filter as the page.
        /// </summary>
        public Transaction Listar<T>(long empresaId, RequestDT request)
        {
            Transaction trx = new Transaction();

            try
            {

                string sqlCount = "SELECT COUNT(*) ";
                string sqlFrom = " FROM ges_empleados_memorandos gem INNER join ges_empleados ge on ge.Id = gem.GesEmpleadoId INNER join ges_personas gp on gp.Id = ge.GesPersonaId ";
                // One @Search value is tested against both the person's full name and the
                // observation text. A row therefore matches when either column contains the search
                // text.
                string sqlWhere = " WHERE ge.GesEmpresaId = @EmpresaId AND (gp.NombreCompleto like @Search OR gem.Observacion like @Search)";

                string search = request.search.value;

                string sqlCount2 = sqlCount + sqlFrom + sqlWhere;
                int recordsTotal = 0;
                List<T> data = new List<T>();

                // The search text is wrapped in percent signs so LIKE matches it anywhere in the
                // column. For example, "ana" becomes "%ana%", which matches "Juana Pérez". The
                // company id is bound as a parameter rather than concatenated.
                var parametros = new
                {
                    Search = "%" + search + "%",
                    EmpresaId = empresaId
                };

                recordsTotal = ADB.Query<int>(sqlCount2, parametros);

                // When the count is zero the page query is skipped. Result is then the empty list
                // created above and RecordsTotal is 0.
                if (recordsTotal > 0)
                {

                    // The numeric Estado is turned into the labels 'Activado' for 1 and
                    // 'Desactivado' for 0. The CASE has no ELSE, so any other value comes back as
                    // NULL.
                    string sqlConsulta = " select gem.Id, gp.NombreCompleto, gem.Observacion, gem.MemorandoId, CASE gem.Estado WHEN 1 THEN 'Activado' WHEN 0 THEN 'Desactivado' END AS Estado ";
                    string sqlLimit = request.SqlLimit;
                    string sqlOrder = " ORDER BY gp.NombreCompleto ASC ";

                    // The pieces are joined in SQL order: SELECT, FROM, WHERE, ORDER BY, then the
                    // limit clause taken from the request. The ordering by name must come before
                    // the limit so pages are cut from a stable sequence.
                    string sql = sqlConsulta + " " + sqlFrom + " " + sqlWhere + sqlOrder + sqlLimit;

                    data = ADB.QueryList<T>(sql, parametros);
                }

                trx = new Transaction
                {
                    Result = data,
                    RecordsTotal = recordsTotal,
                    State = TransactionState.Ok,
                };

            }
            catch (Exception ex)
            {
                // On failure only Message is set on the Transaction created at the start. State is
                // not set to Ok here, and Result and RecordsTotal are not filled.
                trx.Message = ex.Message;
            }

            return trx;
        }

        /// <summary>
        /// Lists the employees of a company whose Estado is 1, ordered by full name. There is no
        /// paging or count.
        /// </summary>
        public Transaction ListarEmpleados<T>(long empresaId)
        {
            Transaction trx = new Transaction();

            try
            {

                string sqlFrom = " FROM ges_empleados ge INNER join ges_personas gp on gp.Id = ge.GesPersonaId ";
                string sqlWhere = " WHERE ge.GesEmpresaId = @EmpresaId AND ge.Estado = 1";

                List<T> data = new List<T>();

                var parametros = new
                                 {
                                     EmpresaId = empresaId
                                 };

                // The id and full name are aliased as Value and Text, so T must expose properties
                // with those names to receive them.
                string sqlConsulta = " select ge.Id as Value, gp.NombreCompleto as Text";
                string sqlOrder = " ORDER BY gp.NombreCompleto ASC ";

                string sql = sqlConsulta + " " + sqlFrom + " " + sqlWhere + sqlOrder;

                data = ADB.QueryList<T>(sql, parametros);

                trx = new Transaction
                      {
                          Result = data,
                          State = TransactionState.Ok,
                      };

            }
            catch (Exception ex)
            {
                trx.Message = ex.Message;
            }

            return trx;
        }

        /// <summary>
        /// Saves a new memorando in one database transaction. First it inserts the attached file's
        /// row into ges_memorandos_archivos, then it inserts the employee memorando row that points
        /// to that file through MemorandoId.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            Transaction trx = new Transaction();


            // The connection variable starts as a new object rather than null. This way the
            // finally block always passes an instance to CerrarConexion, even when AbrirConexion
            // throws.
            MySqlConnection mySqlConnection = new MySqlConnection();

            try
            {
                //connection
                long archivoId = 0;
                mySqlConnection = AccesoBaseDatos.AbrirConexion();
                MySqlTransaction transaction = mySqlConnection.BeginTransaction();

                try
                {

                    string sqlArchivo = " INSERT INTO ges_memorandos_archivos " +
                                        " (Path, " +
                                        " Nombre, " +
                                        " Type, " +
                                        " UsuarioId, " +
                                        " IpAddress, " +
                                        " UserAgent) " +
                                        " VALUES " +
                                        " (@Path, " +
                                        " @Nombre, " +
                                        "@Type, " +
                                        "@UsuarioId, " +
                                        "@IpAddress, " +
                                        "@UserAgent)";
                    using (MySqlCommand cmd = mySqlConnection.CreateCommand())
                    {
                        // This command is enlisted in the open transaction, so the Rollback calls
                        // below also undo the file row.
                        cmd.Transaction = transaction;
                        cmd.CommandText = sqlArchivo;
                        cmd.Prepare();

                        cmd.Parameters.AddWithValue("@Path", model.Memorando.Path);
                        cmd.Parameters.AddWithValue("@Nombre", model.Memorando.OriginalName);
                        cmd.Parameters.AddWithValue("@Type", model.Memorando.Type);
                        cmd.Parameters.AddWithValue("@UsuarioId", _sesion.Id);
                        cmd.Parameters.AddWithValue("@IpAddress", _sesion.IpAddress);
                        cmd.Parameters.AddWithValue("@UserAgent", _sesion.UserAgent);

                        // If no row is reported as inserted, the method rolls back and returns
                        // early with only the message set. The finally block still closes the
                        // connection on this return path.
                        if (cmd.ExecuteNonQuery() <= 0)
                        {
                            trx.Message = "No se pudo realizar la transacción.";
                            transaction.Rollback();
                            return trx;
                        }

                        archivoId = cmd.LastInsertedId;

                    }

                    string sqlCrear = " INSERT INTO ges_empleados_memorandos " +
                                      " (GesEmpleadoId, " +
                                      " Observacion, " +
                                      " MemorandoId, " +
                                      " UsuarioId, " +
                                      " IpAddress, " +
                                      " UserAgent) " +
                                      " VALUES " +
                                      " (@GesEmpleadoId, " +
                                      " @Observacion," +
                                      " @MemorandoId," +
                                      " @UsuarioId," +
                                      " @IpAddress," +
                                      " @UserAgent)";

                    using (MySqlCommand cmd = mySqlConnection.CreateCommand())
                    {
                        cmd.CommandText = sqlCrear;
                        cmd.Prepare();

                        // EmpleadoId and Observaciones are read from the dynamic model. If a
                        // member is missing, the lookup throws at runtime and the exception
                        // reaches the inner catch.
                        cmd.Parameters.AddWithValue("@GesEmpleadoId", model.EmpleadoId);
                        cmd.Parameters.AddWithValue("@Observacion", model.Observaciones);

                        cmd.Parameters.AddWithValue("@MemorandoId", archivoId);

                        cmd.Parameters.AddWithValue("@UsuarioId", _sesion.Id);
                        cmd.Parameters.AddWithValue("@IpAddress", _sesion.IpAddress);
                        cmd.Parameters.AddWithValue("@UserAgent", _sesion.UserAgent);

                        if (cmd.ExecuteNonQuery() <= 0)
                        {
                            trx.Message = "No se pudo realizar la transacción.";
                            transaction.Rollback();
                            return trx;
                        }

                    }

                    // The commit is reached only after both inserts have reported an affected row.
                    transaction.Commit();

                    // A fresh Transaction replaces the one created at the start, carrying the Ok
                    // state and the success message.
                    trx = new Transaction
                          {
                              Message = "Transacción finalizada correctamente",
                              State = TransactionState.Ok
                          };

                }
                catch (Exception)
                {
                    // Any exception inside the transactional block rolls back and is rethrown, so
                    // the outer catch can record it.
                    transaction.Rollback();
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Unlike the listing and query methods, this stores the full exception text,
                // including type and stack trace, rather than only ex.Message.
                trx.Message = ex.ToString();
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(mySqlConnection);
            }

            return trx;
        }

        /// <summary>
        /// Reads a single file row by id, limited to one row, mapped into T. The id parameter is
        /// nullable.
        /// </summary>
        public Transaction ConsultarArchivo<T>(long? id)
        {
            
            Transaction trx = new Transaction();

            try
            {

                string sql = "SELECT Id, Path, Nombre, Type FROM ges_memorandos_archivos WHERE Id = @Id LIMIT 1";

                var parametros = new
                                 {
                                     Id = id,
                                 };

                T result = ADB.Query<T>(sql, parametros);
                trx = new Transaction
                      {
                          Result = result,
                          State = TransactionState.Ok,
                      };

            }
            catch (Exception ex)
            {
                trx.Message = ex.Message;
            }

            return trx;

        }

        /// <summary>
        /// Reads one memorando by id. GesEmpleadoId, Observacion and MemorandoId are aliased to
        /// EmpleadoId, Observaciones and IdMemorando. These are the same member names Editar reads
        /// from its model, so a record loaded here can be edited and passed back.
        /// </summary>
        public Transaction ConsultarMemorando<T>(long id)
        {

            Transaction trx = new Transaction();

            try
            {

                string sql = "SELECT Id, GesEmpleadoId as EmpleadoId , Observacion as Observaciones, MemorandoId as IdMemorando, Estado FROM ges_empleados_memorandos WHERE Id = @Id LIMIT 1";

                var parametros = new
                                 {
                                     Id = id,
                                 };

                T result = ADB.Query<T>(sql, parametros);
                trx = new Transaction
                      {
                          Result = result,
                          State = TransactionState.Ok,
                      };

            }
            catch (Exception ex)
            {
                trx.Message = ex.Message;
            }

            return trx;

        }

        /// <summary>
        /// Updates an existing memorando in one database transaction. When the model carries no
        /// file id, it first inserts a new file row and links the memorando to it.
        /// </summary>
        public Transaction Editar(dynamic model)
        {
            Transaction trx = new Transaction();


            MySqlConnection mySqlConnection = new MySqlConnection();

            try
            {

                //connection
                long archivoId = (long)model.IdMemorando;

                mySqlConnection = AccesoBaseDatos.AbrirConexion();
                MySqlTransaction transaction = mySqlConnection.BeginTransaction();

                try
                {

                    // A value of 0 is the only case that creates a new file row. Any other value
                    // is written back as the existing link.
                    if (model.IdMemorando == 0)
                    {
                        string sqlArchivo = " INSERT INTO ges_memorandos_archivos " +
                                            " (Path, " +
                                            " Nombre, " +
                                            " Type, " +
                                            " UsuarioId, " +
                                            " IpAddress, " +
                                            " UserAgent) " +
                                            " VALUES " +
                                            " (@Path, " +
                                            " @Nombre, " +
                                            "@Type, " +
                                            "@UsuarioId, " +
                                            "@IpAddress, " +
                                            "@UserAgent)";
                        using (MySqlCommand cmd = mySqlConnection.CreateCommand())
                        {
                            // As in Crear, the file insert is enlisted in the transaction so a
                            // later rollback removes it.
                            cmd.Transaction = transaction;
                            cmd.CommandText = sqlArchivo;
                            cmd.Prepare();

                            cmd.Parameters.AddWithValue("@Path", model.Memorando.Path);
                            cmd.Parameters.AddWithValue("@Nombre", model.Memorando.OriginalName);
                            cmd.Parameters.AddWithValue("@Type", model.Memorando.Type);
                            cmd.Parameters.AddWithValue("@UsuarioId", _sesion.Id);
                            cmd.Parameters.AddWithValue("@IpAddress", _sesion.IpAddress);
                            cmd.Parameters.AddWithValue("@UserAgent", _sesion.UserAgent);

                            if (cmd.ExecuteNonQuery() <= 0)
                            {
                                trx.Message = "No se pudo realizar la transacción.";
                                transaction.Rollback();
                                return trx;
                            }

                            archivoId = cmd.LastInsertedId;

                        }
                    }

                    // The update overwrites the employee, observation, Estado and file link of the
                    // row chosen by model.Id. The audit columns written by Crear are not changed
                    // here.
                    string sqlEditar = " UPDATE ges_empleados_memorandos " +
                                       "SET GesEmpleadoId = @GesEmpleadoId, " +
                                       "Observacion = @Observacion, " +
                                       "Estado = @Estado, " +
                                       "MemorandoId = @MemorandoId " +
                                       "WHERE Id = @Id ";
                    using (MySqlCommand cmd = mySqlConnection.CreateCommand())
                    {
                        cmd.CommandText = sqlEditar;
                        cmd.Prepare();

                        cmd.Parameters.AddWithValue("@GesEmpleadoId", model.EmpleadoId);
                        cmd.Parameters.AddWithValue("@Observacion", model.Observaciones);
                        cmd.Parameters.AddWithValue("@Estado", model.Estado);

                        cmd.Parameters.AddWithValue("@MemorandoId", archivoId);

                        cmd.Parameters.AddWithValue("@Id", model.Id);

                        // If the update reports no affected row, everything is rolled back,
                        // including a file row inserted above in this same call. The method then
                        // returns early with the failure message.
                        if (cmd.ExecuteNonQuery() <= 0)
                        {
                            trx.Message = "No se pudo realizar la transacción.";
                            transaction.Rollback();
                            return trx;
                        }

                    }

                    // The commit happens only after the optional file insert and the update have
                    // both succeeded.
                    transaction.Commit();

                    trx = new Transaction
                          {
                              Message = "Transacción finalizada correctamente",
                              State = TransactionState.Ok
                          };

                }
                catch (Exception)
                {
                    // Rolls back and rethrows any exception, so the outer catch records it.
                    transaction.Rollback();
                    throw;
                }
            }
            catch (Exception ex)
            {
                // As in Crear, the full exception text is stored, and the finally block closes the
                // connection on every path.
                trx.Message = ex.ToString();
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(mySqlConnection);
            }

            return trx;
        }



    }

}
