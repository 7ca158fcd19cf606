/*
 * Reads and updates request rows, their status notes and their contacts in a MySQL database, in
 * the shape a paged table needs. Every public method opens its own connection through
 * AccesoBaseDatos, runs parameterized commands on it, and closes it in finally. Each returns a
 * Transaction: on success Result, RecordsTotal and State are filled, and on failure Message holds
 * the exception text. The list methods first run a COUNT(*) with the same FROM and filter as the
 * page query, skip the page query when that count is zero, and take ORDER BY and LIMIT text from
 * the RequestDT. Crear writes TipoStatus 2 notes that Listar later reads back as StatusDir. The
 * contact methods keep an Estado flag that listing, counting and deleting all work through.
 */
using System;
using System.Collections.Generic;
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;

namespace BL.Trafico
{
    /// <summary>
    /// Has no fields, so calls share nothing but the database, and each method can be called on its
    /// own in any order.
    /// </summary>
    public class SolicitudPendienteBl
    {

        /// <summary>
        /// Returns the rows of the marca table with Estado 1, except Id 1, aliased to Value and
        /// Text so that any T with those two properties can be filled by the mapper.
        /// </summary>
        public Transaction ConsultarMarcas<T>()
        {
            var objTransaction = new Transaction();
            // Starts as an unopened connection so that the finally block always gets a non-null
            // object to close, even when AbrirConexion throws before assigning the opened one.
            MySqlConnection con = new MySqlConnection();

            try
            {
                con = AccesoBaseDatos.AbrirConexion();
                var lista = new List<T>();
                const string query = @"SELECT Id AS Value,Nombre AS Text 
                                                          FROM gen_trafico_solicitudes_pendientes_marca  
                                                          WHERE Estado = 1
                                                          AND Id <> 1
                                                            ";

                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = query;
                    using (var reader = cmd.ExecuteReader())
                    {
                        lista = Utils.AutoMapperList<T>(reader);
                    }
                }
                // On success the Transaction is replaced, so Message stays unset. On failure the
                // first object is kept, only Message is filled, and State keeps whatever default
                // Transaction gives it.
                objTransaction = new Transaction { Result = lista, State = TransactionState.Ok };
            }
            catch (Exception ex)
            {
                objTransaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }

            return objTransaction;
        }
        /// <summary>
        /// Builds one page of request rows for a table view. It applies marca, estado and free-text
        /// filters, counts the filtered total, fetches the page, then runs three extra queries per
        /// row to add the latest notes of each type and the active contact count. T must expose
        /// writable Id, Status, StatusDir and TotalContactos members, because they are set through
        /// dynamic binding.
        /// </summary>
        public Transaction Listar<T>(long estadoId,long marcaId,long usuarioId,RequestDT request)
        {
            var objTransaction = new Transaction();
            MySqlConnection con = new MySqlConnection();

            try
            {
                con = AccesoBaseDatos.AbrirConexion();
                // DATE_FORMAT with %h and %p gives a 12-hour clock, so a time of 14:05:09 comes
                // out as 02:05:09 PM. IFNULL turns a missing file row from the LEFT JOIN into a
                // single space rather than NULL.
                var select = @"SELECT DATE_FORMAT(soli.Fecha_Hora,'%Y-%m-%d %h:%i:%s %p') AS FechaCreacion,
                                    soli.Id AS Id,
                                    CONCAT(per.PrimerNombre, ' ', per.PrimerApellido) AS SolicitadoPor,
 		                            req.Nombre AS TipoRequerimiento, 
                                    soli.Titulo as Titulo,soli.Observacion as Descripcion,marc.Nombre as Marca, 
 		                            emp.NombreComercial as Empresa,est.Id AS EstadoId,est.Nombre AS Estado,soli.GenTraficoAdministrativoMarcaId as MarcaId,
 		                            IFNULL(tasa.Nombre, ' ') as Archivo, IFNULL(tasa.Path, ' ') as Path, 
 		                            tra.Nombre AS Depto, DATE_FORMAT(soli.Fecha,'%Y-%m-%d') AS Fecha";

                const string sqlCount = "SELECT COUNT(*) ";

                // The last join is an INNER JOIN and there is no WHERE keyword. Any " AND ..."
                // text from filter therefore extends that final ON clause and still drops rows
                // that do not match, acting as a row filter. Making that join LEFT would change
                // this.
                const string from = @" FROM tra_tarea_administrativa_solicitud soli 
                                 INNER JOIN gen_trafico_solicitudes_pendientes_marca marc ON soli.GenTraficoAdministrativoMarcaId = marc.Id 
 		                         LEFT JOIN tra_tarea_administrativa_solicitud_archivo tasa ON soli.Id = tasa.TraTareaAdministrativaSolicitudId 
 		                         INNER JOIN ges_usuarios us ON soli.GesUsuarioId = us.Id 
 		                         INNER JOIN ges_personas per ON us.GesPersonaId = per.Id 
 		                         INNER JOIN ges_empresas emp ON us.GesEmpresaId = emp.Id 
 		                         INNER JOIN ges_deptos_trafico tra ON soli.GesDeptoId = tra.Id 
 		                         INNER JOIN ges_deptos_trafico_tipos_requerimientos req ON soli.GenTareaAdministrativaTipoRequerimientoId = req.Id 
 		                         INNER JOIN gen_tareas_administrativas_solicitudes_estados est ON soli.GenTareaAdministrativaSolicitudEstadoId = est.Id";

                // Starts as blanks only. Every condition added below begins with " AND " so it can
                // follow the final ON clause directly.
                var filter = @"   ";

                var search = request.search.value;

                // The incoming marcaId is shifted down by one before filtering. For example,
                // marcaId 3 keeps rows whose GenTraficoAdministrativoMarcaId is 2. Any value other
                // than 2, 3 or 4, such as 1, adds no marca condition and so lists every marca.
                if (marcaId == 2)
                {
                    filter += " AND GenTraficoAdministrativoMarcaId = 1 ";
                }
                if (marcaId == 3)
                {
                    filter += " AND GenTraficoAdministrativoMarcaId = 2 ";
                }
                if (marcaId == 4)
                {
                    filter += " AND GenTraficoAdministrativoMarcaId = 3 ";
                }


                // estadoId values 1 to 3 filter on the same state id. Any other value adds no
                // condition and lists every state.
                if (estadoId == 1)
                {
                    filter += " AND GenTareaAdministrativaSolicitudEstadoId = 1 ";
                }
                if (estadoId == 2)
                {
                    filter += " AND GenTareaAdministrativaSolicitudEstadoId = 2 ";
                }
                if (estadoId == 3)
                {
                    filter += " AND GenTareaAdministrativaSolicitudEstadoId = 3 ";
                }

                // One search term is matched with LIKE against the creation timestamp, the
                // requester's names, the department, the numeric Id, the requirement type, the
                // title and the description. MySQL compares the timestamp and Id as text, so a
                // term such as 2024 can match either one.
                if (!String.IsNullOrEmpty(search)) filter += " AND ( soli.Fecha_Hora LIKE @Search OR per.PrimerNombre LIKE @Search OR per.PrimerApellido LIKE @Search OR tra.Nombre LIKE @Search OR soli.Id LIKE @Search OR req.Nombre LIKE @Search OR soli.Titulo LIKE @Search OR  soli.Observacion LIKE @Search)";

                // Uses the same from and filter as the page query, so RecordsTotal equals the
                // number of rows that paging walks through.
                var total = sqlCount + " " + from + " " + filter;

                int totalRegistros;
                var lista = new List<T>();


                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = total;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    cmd.Parameters.AddWithValue("@MarcaId", marcaId);
                    // Wraps the term for a contains-match. For example, "ana" is bound as "%ana%".
                    // When search is empty the parameter is still bound, but the SQL does not
                    // reference it.
                    cmd.Parameters.AddWithValue("@Search", @"%" + search + "%");
                    totalRegistros = Convert.ToInt32(cmd.ExecuteScalar());
                }

                // With zero matches the page query and the per-row lookups are skipped, and an
                // empty list goes back with RecordsTotal 0.
                if (totalRegistros > 0)
                {
                    var limit = request.SqlLimit;
                    var order = request.SqlOrder;

                    // Order and limit are appended as raw SQL text taken from the request, after
                    // the filter and in that order. The page query therefore depends on whatever
                    // text RequestDT produces.
                    var query = select + " " + from + " " + filter + " " + order + "  " + limit;

                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText = query;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@Search", @"%" + search + "%");
                        cmd.Parameters.AddWithValue("@MarcaId", marcaId);
                        cmd.Parameters.AddWithValue("@UsuarioId", usuarioId);

                        using (var reader = cmd.ExecuteReader())
                        {
                            lista = Utils.AutoMapperList<T>(reader);
                        }
                    }

                    // Each item is handled as dynamic, so a T lacking Id, Status, StatusDir or
                    // TotalContactos throws a runtime binder exception here. That exception is
                    // reported through Message like any other failure.
                    foreach (dynamic item in lista)
                    {
                        var id = item.Id;

                        // Takes the newest TipoStatus 1 note for this request. ORDER BY Id DESC
                        // with LIMIT 1 treats the highest Id as the latest.
                        query = @" SELECT stat.Observacion AS Status
                                FROM tra_tarea_administrativa_status stat
                                WHERE stat.traTareaAdministrativaSolicitudId = @Id
                                AND stat.TipoStatus = 1
                                ORDER BY stat.Id DESC
                                LIMIT 1 ";

                        using (var cmd = con.CreateCommand())
                        {
                            cmd.CommandText = query;
                            cmd.Prepare();
                            cmd.Parameters.AddWithValue("@Id", id);
                            // Each reader is disposed before the next command runs, because MySQL
                            // allows only one open reader per connection and all three lookups
                            // share con.
                            using (var reader = cmd.ExecuteReader())
                            {
                                var status = Utils.AutoMapperField<string>(reader, "Status");
                                item.Status = status;
                            }
                        }

                        // TipoStatus 2 notes are the ones Crear inserts, so the newest note
                        // written there is what appears in StatusDir.
                        query = @" SELECT stat.Observacion AS Status
                                FROM tra_tarea_administrativa_status stat
                                WHERE stat.traTareaAdministrativaSolicitudId = @Id
                                AND stat.TipoStatus = 2
                                ORDER BY stat.Id DESC
                                LIMIT 1 ";
                        using (var cmd = con.CreateCommand())
                        {
                            cmd.CommandText = query;
                            cmd.Prepare();
                            cmd.Parameters.AddWithValue("@Id", id);
                            using (var reader = cmd.ExecuteReader())
                            {
                                var status = Utils.AutoMapperField<string>(reader, "Status");
                                item.StatusDir = status;
                            }
                        }

                        // Counts only contacts with Estado 1, so contacts soft-deleted by
                        // EliminarContacto drop out of TotalContactos.
                        query = @" SELECT COUNT(*) AS Total FROM tra_tareas_administrativas_contactos where traTareaAdministrativaSolicitudId = @Id AND Estado = 1";
                        using (var cmd = con.CreateCommand())
                        {
                            cmd.CommandText = query;
                            cmd.Prepare();
                            cmd.Parameters.AddWithValue("@Id", id);
                            using (var reader = cmd.ExecuteReader())
                            {
                                var val = Utils.AutoMapperField<long>(reader, "Total");
                                item.TotalContactos = val;
                            }
                        }
                    }

                }

                // Result holds only the current page, while RecordsTotal holds the full filtered
                // count the table needs to page.
                objTransaction = new Transaction
                {
                    Result = lista,
                    RecordsTotal = totalRegistros,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                objTransaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }

            return objTransaction;
        }

        /// <summary>
        /// Pages through every status note of one request, of any TipoStatus, with the author's
        /// name. It follows the same count-then-page pattern as Listar, and search narrows the
        /// notes by text or author name.
        /// </summary>
        public Transaction HistoricoStatus<T>(long solicitudId,  RequestDT request)
        {
            var objTransaction = new Transaction();
            MySqlConnection con = new MySqlConnection();

            try
            {
                con = AccesoBaseDatos.AbrirConexion();
                var sqlCount = "SELECT COUNT(*) ";

                var from = @" FROM  tra_tarea_administrativa_status stat 
                            INNER JOIN ges_usuarios usu ON stat.GesUsuarioId = usu.Id 
                            INNER JOIN ges_personas per ON usu.GesPersonaId = per.Id ";

                // Unlike Listar, this filter starts with WHERE, so the optional search clause
                // below can be appended with AND.
                var filter = "WHERE traTareaAdministrativaSolicitudId = @SolicitudId";

                var search = request.search.value;

                if (!String.IsNullOrEmpty(search)) filter += " AND ( stat.Observacion LIKE @Search OR per.PrimerNombre LIKE @Search OR per.PrimerApellido LIKE @Search )";

                var total = sqlCount + " " + from + " " + filter;

                int totalRegistros;
                var lista = new List<T>();

                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = total;
                    cmd.Prepare();
                    // @SolicitudId and @Search are bound on both queries. @Search is referenced
                    // only when a search term was given.
                    cmd.Parameters.AddWithValue("@SolicitudId",solicitudId);
                    cmd.Parameters.AddWithValue("@Search", @"%" + search + "%");
                    totalRegistros = Convert.ToInt32(cmd.ExecuteScalar());
                }

                if (totalRegistros > 0)
                {
                    // Returns the note Id, the author as first name plus surname, the 12-hour
                    // creation time and the note text. No TipoStatus condition is applied, so both
                    // note types are listed together.
                    var query = @" SELECT stat.Id, CONCAT(per.PrimerNombre, ' ' ,per.PrimerApellido) as Empleado, DATE_FORMAT(stat.FechaHora,'%Y-%m-%d %h:%i:%s %p') AS FechaCreacion, stat.Observacion AS Status  ";

                    var limit = request.SqlLimit;
                    var order = request.SqlOrder;
                    query = query + " " + from + " " + filter + " " + order + " " + limit;

                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText = query;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@SolicitudId", solicitudId);
                        cmd.Parameters.AddWithValue("@Search", @"%" + search + "%");
                        using (var reader = cmd.ExecuteReader())
                        {
                            lista = Utils.AutoMapperList<T>(reader);
                        }
                    }
                }

                objTransaction = new Transaction
                {
                    Result = lista,
                    RecordsTotal = totalRegistros,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                objTransaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }

            return objTransaction;
        }
        /// <summary>
        /// Adds one status note to a request. The model must carry IdSolicitud, UsuarioId and
        /// Status; a missing member throws at runtime and is reported through Message.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            var objTransaction = new Transaction();
            MySqlConnection con = new MySqlConnection();

            try
            {
                con = AccesoBaseDatos.AbrirConexion();

                // Every note inserted here has TipoStatus 2, which is the type Listar reads into
                // StatusDir rather than Status.
                long val = 2;

                const string query = @" INSERT INTO tra_tarea_administrativa_status
                                  (
                                   traTareaAdministrativaSolicitudId, 
                                   GesUsuarioId, 
                                   TipoStatus,
                                   Observacion)
                                  VALUES
                                  (
                                  @SolicitudId,
                                  @GesUsuarioId,
                                  @TipoStatus,
                                  @Observacion)";

                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@SolicitudId", model.IdSolicitud);
                    cmd.Parameters.AddWithValue("@GesUsuarioId", model.UsuarioId);
                    cmd.Parameters.AddWithValue("@TipoStatus", val);
                    cmd.Parameters.AddWithValue("@Observacion", model.Status);

                    // State is set to Ok only when a row was written. If no row was written, State
                    // keeps its default and Message is left empty.
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        objTransaction.State = TransactionState.Ok;
                        objTransaction.Message = "Transacción finalizada correctamente.";
                    }

                }
            }

            catch (Exception exception)
            {
                objTransaction.Message = exception.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }
            return objTransaction;
        }
        /// <summary>
        /// Inserts one contact for a request from a dynamic model with Nombre, Cargo, Correo,
        /// Direccion, Fijo, Celular and IdSolicitud.
        /// </summary>
        public Transaction CrearContacto(dynamic model)
        {
            var objTransaction = new Transaction();
            MySqlConnection con = new MySqlConnection();

            try
            {
                con = AccesoBaseDatos.AbrirConexion();

                // Estado is not in the column list, so the value that ListarContactos and the
                // count in Listar filter on is whatever the table supplies for new rows.
                const string query = @" INSERT INTO tra_tareas_administrativas_contactos
                                  (Nombre,
                                   Cargo,
                                   Correo,
                                   Direccion,
                                   TelefonoFijo,
                                   Celular,
                                   traTareaAdministrativaSolicitudId)
                                  VALUES
                                  (
                                  @Nombre,
                                  @Cargo,
                                  @Correo,
                                  @Direccion,
                                  @Fijo,
                                  @Cel,
                                  @SolicitudId)";

                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Nombre", model.Nombre);
                    cmd.Parameters.AddWithValue("@Cargo", model.Cargo);
                    cmd.Parameters.AddWithValue("@Correo", model.Correo);
                    cmd.Parameters.AddWithValue("@Direccion", model.Direccion);
                    cmd.Parameters.AddWithValue("@Fijo", model.Fijo);
                    // The mobile number is read from Celular here, while EditarContacto reads it
                    // from Cel, so the two models must use different member names.
                    cmd.Parameters.AddWithValue("@Cel", model.Celular);
                    cmd.Parameters.AddWithValue("@SolicitudId", model.IdSolicitud);

                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        objTransaction.State = TransactionState.Ok;
                        objTransaction.Message = "Transacción finalizada correctamente.";
                    }

                }
            }

            catch (Exception exception)
            {
                objTransaction.Message = exception.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }
            return objTransaction;
        }
        /// <summary>
        /// Pages through the contacts of one request that have Estado 1. The order is always by
        /// name, and only the limit comes from the request.
        /// </summary>
        public Transaction ListarContactos<T>(long solicitudId ,RequestDT request)
        {
            var objTransaction = new Transaction();
            MySqlConnection con = new MySqlConnection();

            try
            {
                con = AccesoBaseDatos.AbrirConexion();
                var sqlCount = "SELECT COUNT(*) ";

                var from = @" FROM  tra_tareas_administrativas_contactos cont ";

                // The trailing space keeps this filter separate from the ORDER BY text that is
                // concatenated right after it.
                var filter = "WHERE cont.traTareaAdministrativaSolicitudId = @SolicitudId AND cont.Estado = 1 ";

                var search = request.search.value;

                var total = sqlCount + " " + from + " " + filter;

                int totalRegistros;
                var lista = new List<T>();

                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = total;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@SolicitudId", solicitudId);
                    totalRegistros = Convert.ToInt32(cmd.ExecuteScalar());
                }

                if (totalRegistros > 0)
                {
                    // The aliases match those of the single-contact query in EditarContacto<T>, so
                    // the same T can hold rows from both.
                    var query = @" SELECT cont.Id as ContactoId, cont.Nombre as Nombre,cont.Cargo as Cargo,cont.Correo as Correo, cont.Direccion as Direccion,cont.TelefonoFijo as Fijo,cont.Celular as Cel  ";

                    var limit = request.SqlLimit;
                    // The order is fixed here rather than taken from request.SqlOrder, so the
                    // table's sort choice has no effect on this list.
                    var order = " ORDER BY cont.Nombre ASC ";
                    query = query + " " + from + " " + filter + order + limit;

                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText = query;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@SolicitudId", solicitudId);

                        using (var reader = cmd.ExecuteReader())
                        {
                            lista = Utils.AutoMapperList<T>(reader);
                        }
                    }
                }

                objTransaction = new Transaction
                {
                    Result = lista,
                    RecordsTotal = totalRegistros,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                objTransaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }

            return objTransaction;
        }
        /// <summary>
        /// Loads one contact by Id, whatever its Estado, and maps it to T for an edit form. Result
        /// holds whatever the mapper returns for the reader.
        /// </summary>
        public Transaction EditarContacto<T>(long contactoId)
        {
            var objTransaction = new Transaction();
            MySqlConnection con = new MySqlConnection();
            try
            {
                con = AccesoBaseDatos.AbrirConexion();

                const string query = "SELECT cont.Id as ContactoId, cont.Nombre as Nombre,cont.Cargo as Cargo,cont.Correo as Correo, cont.Direccion as Direccion,cont.TelefonoFijo as Fijo,cont.Celular as Cel "
                                     + "  FROM tra_tareas_administrativas_contactos cont WHERE cont.Id = @ContactoId";
                T objs;

                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@ContactoId", contactoId);

                    using (var reader = cmd.ExecuteReader())
                    {
                        objs = Utils.AutoMapper<T>(reader);
                    }
                }
                objTransaction = new Transaction { Result = objs, State = TransactionState.Ok };
            }
            catch (Exception ex)
            {
                objTransaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }

            return objTransaction;
        }
        /// <summary>
        /// Overwrites every editable field of one contact using Nombre, Cargo, Correo, Direccion,
        /// Fijo, Cel and ContactoId from the dynamic model. Estado and the owning request are left
        /// unchanged.
        /// </summary>
        public Transaction EditarContacto(dynamic model)
        {
            var objTransaction = new Transaction();
            MySqlConnection con = new MySqlConnection();

            try
            {
                con = AccesoBaseDatos.AbrirConexion();

                const string query = @" UPDATE tra_tareas_administrativas_contactos
                                  SET   Nombre = @Nombre, 
                                        Cargo = @Cargo, 
                                        Correo= @Correo, 
                                        Direccion= @Direccion, 
                                        TelefonoFijo= @Fijo,  
                                        Celular= @Cel
                                  WHERE Id = @ContactoId";

                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@Nombre", model.Nombre);
                    cmd.Parameters.AddWithValue("@Cargo", model.Cargo);
                    cmd.Parameters.AddWithValue("@Correo", model.Correo);
                    cmd.Parameters.AddWithValue("@Direccion", model.Direccion);
                    cmd.Parameters.AddWithValue("@Fijo", model.Fijo);
                    cmd.Parameters.AddWithValue("@Cel", model.Cel);
                    // The contact is found only by its own Id, so the update does not check which
                    // request the contact belongs to.
                    cmd.Parameters.AddWithValue("@ContactoId", model.ContactoId);

                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        objTransaction.State = TransactionState.Ok;
                        objTransaction.Message = "Transacción finalizada correctamente.";
                    }

                }
            }

            catch (Exception exception)
            {
                objTransaction.Message = exception.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }
            return objTransaction;
        }
        /// <summary>
        /// Deletes a contact softly by setting its Estado to 0. The row stays in the table but no
        /// longer matches the Estado 1 filters in ListarContactos or in the contact count in
        /// Listar.
        /// </summary>
        public Transaction EliminarContacto(long id)
        {
            var objTransaction = new Transaction();
            MySqlConnection con = new MySqlConnection();

            try
            {
                con = AccesoBaseDatos.AbrirConexion();
                long val = 0;

                const string query = @" UPDATE tra_tareas_administrativas_contactos
                                  SET   Estado = @Estado 
                                  WHERE Id = @ContactoId";

                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@Estado", val);
                    cmd.Parameters.AddWithValue("@ContactoId", id);

                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        objTransaction.State = TransactionState.Ok;
                        objTransaction.Message = "Transacción finalizada correctamente.";
                    }

                }
            }

            catch (Exception exception)
            {
                objTransaction.Message = exception.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }
            return objTransaction;
        }
        /// <summary>
        /// Moves every listed request to one marca in a single UPDATE.
        /// </summary>
        public Transaction EditarMarca(long marcaId,List<Int64> listaSolicitudId)
        {
            var objTransaction = new Transaction();
            MySqlConnection con = new MySqlConnection();

            try
            {
                con = AccesoBaseDatos.AbrirConexion();

                // The ids are passed as one comma-separated string. For example, a list of 5, 9
                // and 12 becomes "5,9,12". An empty list yields an empty string, which matches no
                // row, and a null list makes string.Join throw, which is reported through Message.
                var nums = string.Join(",", listaSolicitudId);

                // FIND_IN_SET checks each row's Id against the comma list, which lets a single
                // parameter carry any number of ids.
                const string query = @" UPDATE tra_tarea_administrativa_solicitud
                                  SET   GenTraficoAdministrativoMarcaId = @MarcaId 
                                  WHERE FIND_IN_SET(Id, @Id) ";

                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@MarcaId", marcaId);
                    cmd.Parameters.AddWithValue("@Id", nums);

                    // State becomes Ok as soon as at least one row changes, so ids in the list
                    // that match no row go unreported.
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        objTransaction.State = TransactionState.Ok;
                        objTransaction.Message = "Transacción finalizada correctamente.";
                    }

                }
            }

            catch (Exception exception)
            {
                objTransaction.Message = exception.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }
            return objTransaction;
        }

        /// <summary>
        /// Reads the Logo column of one ges_empresas row by Id and maps it to T, so T needs a Logo
        /// member for the value to land.
        /// </summary>
        public Transaction LinkLogo<T>(long empresaId)
        {
            var objTransaction = new Transaction();
            MySqlConnection con = new MySqlConnection();
            try
            {
                con = AccesoBaseDatos.AbrirConexion();

                const string query = "SELECT Logo FROM ges_empresas WHERE Id = @EmpresaId ";
                T objs;

                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@EmpresaId", empresaId);

                    using (var reader = cmd.ExecuteReader())
                    {
                        objs = Utils.AutoMapper<T>(reader);
                    }
                }
                objTransaction = new Transaction { Result = objs, State = TransactionState.Ok };
            }
            catch (Exception ex)
            {
                objTransaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }

            return objTransaction;
        }
    }

}
