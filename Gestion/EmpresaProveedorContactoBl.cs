/*
 * Reads and writes the contacts of a company's suppliers in MySQL, using tables that link
 * companies, suppliers and contacts. Every public method opens its own connection through
 * AccesoBaseDatos, runs SQL with bound parameters and closes the connection in a finally block, so
 * no connection is shared between calls. Results go back in a Transaction whose State is set to Ok
 * on success and whose Message holds the exception text on failure. The list methods count
 * matching rows first and fetch data only when the count is positive, mapping rows to the caller's
 * type T. The write methods take a dynamic model whose member names match the column aliases
 * Consultar returns.
 */
using System;
using System.Collections.Generic;
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;

namespace BL.Gestion
{
    /// <summary>
    /// Every method here follows the same pattern: open a connection, run commands, wrap the
    /// outcome in a Transaction, and close the connection whatever happens.
    /// </summary>
    public class EmpresaProveedorContactoBl
    {
        /// <summary>
        /// Lists the suppliers linked to a company as Value/Text pairs, with RecordsTotal giving
        /// how many links were found.
        /// </summary>
        public Transaction ListarOpciones<T>(long empresaId)
        {
            // Created before the try so the catch can write its message into it. The unopened
            // connection gives the finally block an object to close even if opening fails.
            Transaction rsT = new Transaction();
            MySqlConnection cn = new MySqlConnection();
            try
            {
                cn = AccesoBaseDatos.AbrirConexion();
                string consultaInicial = "SELECT COUNT(*)";
                string queryFrom = "From ges_empresas_proveedores gep INNER JOIN ges_proveedores gp ON gp.Id = gep.GesProveedorId ";
                string queryWhere = "Where gep.GesEmpresaId = @id";
                // The count reuses the same FROM and WHERE text as the data query, so RecordsTotal
                // always describes the rows the select would return.
                string queryCount = $"{consultaInicial} {queryFrom} {queryWhere}";
                long recordsTotal;

                List<T> result = new List<T>();
                using (MySqlCommand cmd = cn.CreateCommand())
                {
                    cmd.CommandText = queryCount;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@id", empresaId);
                    // COUNT(*) comes back as a number object, so it is turned into text and parsed
                    // into a long.
                    recordsTotal = long.Parse(cmd.ExecuteScalar().ToString());
                }

                // With no links the data query is skipped and Result stays an empty list, not
                // null.
                if (recordsTotal > 0)
                {
                    // The aliases Value and Text are the column names the reader passes to
                    // Utils.AutoMapperList.
                    string querySelect = "SELECT gp.Id as Value, gp.NombreComercial as Text  ";
                    string query = $"{querySelect} {queryFrom} {queryWhere}";
                    

                    using (MySqlCommand cmd = cn.CreateCommand())
                    {
                        cmd.CommandText = query;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@id", empresaId);

                        using (MySqlDataReader reader = cmd.ExecuteReader())
                        {
                            result = Utils.AutoMapperList<T>(reader);
                        }
                    }
                }

                // Replaces the earlier instance, so on success the caller gets the result, the
                // total and State Ok together.
                rsT = new Transaction() { Result = result, RecordsTotal = recordsTotal, State = TransactionState.Ok };

            }
            catch (Exception ex)
            {
                // Only the message is set here; State keeps whatever value a new Transaction
                // starts with, so callers should check State before reading Result.
                rsT.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cn);
            }
            return rsT;
        }
        /// <summary>
        /// Returns one page of a company's supplier contacts, optionally narrowed to a single
        /// supplier and a search term, plus the filtered total for paging.
        /// </summary>
        public Transaction Listar<T>(long empresaId, RequestDT request)
        {
            Transaction rsT = new Transaction();
            MySqlConnection cn = new MySqlConnection();
            try
            {
                string consultaInicial = "SELECT COUNT(*)";
                string queryFrom = "From ges_proveedores_contactos gpc INNER JOIN ges_proveedores gep ON gep.Id = gpc.GesProveedoresId ";
                string queryWhere = " WHERE gpc.GesEmpresaId = @EmpresaId ";

                // Zero means no supplier filter; the filter clause and its parameter are added
                // only when a supplier was chosen.
                long? proveedorId = 0;
                // A missing key, an empty value or "0" all leave the filter off. Any other text
                // must be numeric, or Convert.ToInt64 throws and the catch returns the error
                // message.
                if (request.adicional.ContainsKey("proveedorId") && 
                    !string.IsNullOrEmpty(request.adicional["proveedorId"]) && 
                    request.adicional["proveedorId"] != "0")
                    proveedorId = Convert.ToInt64(request.adicional["proveedorId"]);
                string search = request.search.value;

                if (proveedorId != 0)
                    queryWhere += " AND gep.Id = @ProveedorId ";

                // One term is matched against the contact's full name, the email and the
                // supplier's trade name.
                if (!string.IsNullOrEmpty(search))
                    queryWhere += " AND (gpc.NombreCompleto LIKE @search OR gpc.Correo LIKE @search OR gep.NombreComercial LIKE @search) ";

                // Built after every filter is added, so the count covers the same rows that will
                // be paged.
                string queryCount = $"{consultaInicial} {queryFrom} {queryWhere}";
                

                // The connection is opened only after all query text is ready; if the earlier
                // steps throw, the finally still receives the unopened connection.
                cn = AccesoBaseDatos.AbrirConexion();
                List<T> result = new List<T>();
                long recordsTotal;

                //Total de registros.
                using (MySqlCommand cmd = cn.CreateCommand())
                {
                    cmd.CommandText = queryCount;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@EmpresaId", empresaId);

                    if (proveedorId != 0)
                        cmd.Parameters.AddWithValue("@ProveedorId", proveedorId);

                    // The term is wrapped in % signs so LIKE matches it anywhere in the column,
                    // e.g. "ana" matches "Mariana".
                    if (search != null)
                        cmd.Parameters.AddWithValue("@search", $"%{search}%");

                    recordsTotal = long.Parse(cmd.ExecuteScalar().ToString());
                }

                //Consultar datos.
                if (recordsTotal > 0)
                {

                    // The aliases Cargos, Telefonos, Celulares and Proveedor are the names the
                    // reader offers for mapping into T.
                    string querySelect = $"SELECT gpc.Id,gpc.PrimerNombre,gpc.SegundoNombre,gpc.PrimerApellido,gpc.SegundoApellido,gpc.Cargo as Cargos,gpc.Correo AS Correo,gpc.Telefono as Telefonos, gpc.Celular as Celulares,gep.NombreComercial AS Proveedor ";

                    // The paging values come from the request as ints and go straight into the
                    // SQL, e.g. length 10 and start 20 give "LIMIT 10 OFFSET 20", rows 21 to 30.
                    int length = request.length;
                    int start = request.start;
                    string queryLimit = $"LIMIT {length} OFFSET {start}";

                    string query = $"{querySelect} {queryFrom} {queryWhere} {queryLimit}";

                    using (MySqlCommand cmd = cn.CreateCommand())
                    {
                        cmd.CommandText = query;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@EmpresaId", empresaId);

                        if (proveedorId != 0)
                            cmd.Parameters.AddWithValue("@ProveedorId", proveedorId);

                        if (search != null)
                            cmd.Parameters.AddWithValue("@search", $"%{search}%");

                        using (MySqlDataReader reader = cmd.ExecuteReader())
                        {
                            result = Utils.AutoMapperList<T>(reader);
                        }
                    }
                }

                // RecordsTotal is the filtered count, not the number of rows in this page.
                rsT = new Transaction() { Result = result, RecordsTotal = recordsTotal, State = TransactionState.Ok };

            }
            catch (Exception ex)
            {
                rsT.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cn);
            }
            return rsT;
        }
        /// <summary>
        /// Adds a contact under an existing link between a company and a supplier; nothing is
        /// inserted when no such link exists.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            Transaction rsT = new Transaction();
            MySqlConnection cn = new MySqlConnection();
            try
            {
                cn = AccesoBaseDatos.AbrirConexion();
                string sqlSelectEmpProv = "SELECT Id ";
                string sqlFromEmpProv = "From ges_empresas_proveedores ";
                string sqlWhereEmpProv = "Where GesEmpresaId = @EmpresaId AND GesProveedorId = @ProveedorId LIMIT 1";
                // Finds the Id of the link row for this company and supplier; LIMIT 1 takes a
                // single row if several match.
                string sqlEmpProv = $"{sqlSelectEmpProv} {sqlFromEmpProv} {sqlWhereEmpProv}";
                long empProveedorId;

                using (MySqlCommand cmd = cn.CreateCommand())
                {
                    cmd.CommandText = sqlEmpProv;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@EmpresaId", model.EmpresaId);
                    cmd.Parameters.AddWithValue("@ProveedorId", model.ProveedorId);
                    // When no link row exists the scalar is null, ToString throws, and the caller
                    // gets the exception message instead of an insert.
                    empProveedorId = long.Parse(cmd.ExecuteScalar().ToString());
                }

                // Joins the name parts with single spaces, skipping null or empty ones, e.g. first
                // name "X", empty second name, first surname "Y" and null second surname give "X
                // Y". This stored value is what Listar searches on.
                string nombreCompleto = model.PrimerNombre;
                nombreCompleto += (!string.IsNullOrEmpty(model.SegundoNombre)) ? $" {model.SegundoNombre}" : "";
                nombreCompleto += (!string.IsNullOrEmpty(model.PrimerApellido)) ? $" {model.PrimerApellido}" : "";
                nombreCompleto += (!string.IsNullOrEmpty(model.SegundoApellido)) ? $" {model.SegundoApellido}" : "";

                string sql = "INSERT INTO ges_proveedores_contactos (NombreCompleto,GesEmpresaId,GesProveedoresId,PrimerNombre,SegundoNombre,PrimerApellido,SegundoApellido,Cargo,Areas,Correo,Telefono,Celular,MesNacimiento,DiaNacimiento,GesEmpresaProveedorId) VALUES (@NombreCompleto,@GesEmpresaId,@GesProveedoresId,@PrimerNombre,@SegundoNombre,@PrimerApellido,@SegundoApellido,@Cargo,@Areas,@Correo,@Telefono,@Celular,@MesNacimiento,@DiaNacimiento,@GesEmpresaProveedorId)";

                // The insert runs only for a positive link Id; otherwise rsT comes back with no
                // message and State not set to Ok.
                if (empProveedorId > 0)
                {
                    using (MySqlCommand cmd = cn.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@NombreCompleto", nombreCompleto);
                        cmd.Parameters.AddWithValue("@GesEmpresaId", model.EmpresaId);
                        cmd.Parameters.AddWithValue("@GesProveedoresId", model.ProveedorId);
                        // The contact stores both the link Id and the separate company and
                        // supplier ids; Consultar joins on the link Id, while Listar filters on
                        // the company and supplier columns.
                        cmd.Parameters.AddWithValue("@GesEmpresaProveedorId", empProveedorId);
                        cmd.Parameters.AddWithValue("@PrimerNombre", model.PrimerNombre);
                        cmd.Parameters.AddWithValue("@SegundoNombre", model.SegundoNombre);
                        cmd.Parameters.AddWithValue("@PrimerApellido", model.PrimerApellido);
                        cmd.Parameters.AddWithValue("@SegundoApellido", model.SegundoApellido);
                        cmd.Parameters.AddWithValue("@Cargo", model.Cargo);
                        cmd.Parameters.AddWithValue("@Areas", model.Areas);
                        // Model members and columns differ in name (Email to Correo, Telefonos to
                        // Telefono, MesId to MesNacimiento, Dia to DiaNacimiento). Because the
                        // model is dynamic, a missing member throws at run time and ends in the
                        // catch.
                        cmd.Parameters.AddWithValue("@Correo", model.Email);
                        cmd.Parameters.AddWithValue("@Telefono", model.Telefonos);
                        cmd.Parameters.AddWithValue("@Celular", model.Celulares);
                        cmd.Parameters.AddWithValue("@MesNacimiento", model.MesId);
                        cmd.Parameters.AddWithValue("@DiaNacimiento", model.Dia);

                        // State becomes Ok only if the insert reports at least one affected row.
                        if (cmd.ExecuteNonQuery() > 0)
                        {
                            rsT.State = TransactionState.Ok;
                            rsT.Message = "Transacción finalizada correctamente.";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                rsT.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cn);
            }
            return rsT;
        }

        /// <summary>
        /// Loads one contact by Id together with the company and supplier it is linked to.
        /// </summary>
        public Transaction Consultar<T>(long id)
        {
            Transaction rsT = new Transaction();
            MySqlConnection cn = new MySqlConnection();
            try
            {
                cn = AccesoBaseDatos.AbrirConexion();
                // The aliases turn column names back into the model's member names (Email,
                // Telefonos, Celulares, MesId, Dia, EmpresaId), so the mapped T can be passed back
                // to Editar. The inner join means a contact whose link row is missing returns no
                // row.
                string sql = "SELECT gpc.Id, gpc.PrimerNombre, gpc.SegundoNombre, gpc.PrimerApellido, gpc.SegundoApellido, gpc.Correo as Email, gpc.Cargo, gpc.Areas, gpc.Telefono as Telefonos, gpc.Celular as Celulares,  gep.GesEmpresaId AS EmpresaId, gep.GesProveedorId, gpc.MesNacimiento as MesId, gpc.DiaNacimiento as Dia FROM ges_proveedores_contactos gpc INNER JOIN ges_empresas_proveedores gep ON gep.Id = gpc.GesEmpresaProveedorId WHERE gpc.Id = @Id LIMIT 1";
                T item;
                using (MySqlCommand cmd = cn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id",  id);

                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        item = Utils.AutoMapper<T>(reader);
                    }

                    // State is set to Ok once the query has run, whatever Utils.AutoMapper
                    // produced from the reader.
                    rsT = new Transaction() { Result = item, State = TransactionState.Ok };
                }
            }
            catch (Exception ex)
            {
                rsT.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cn);
            }
            return rsT;
        }
        /// <summary>
        /// Overwrites the name, role, area, contact and birthday columns of one contact; its
        /// company and supplier links are left unchanged.
        /// </summary>
        public Transaction Editar(dynamic model)
        {
            Transaction rsT = new Transaction();
            MySqlConnection cn = new MySqlConnection();
            try
            {
                cn = AccesoBaseDatos.AbrirConexion();
                string sql = "UPDATE ges_proveedores_contactos SET PrimerNombre = @PrimerNombre, SegundoNombre = @SegundoNombre, PrimerApellido = @PrimerApellido, SegundoApellido = @SegundoApellido, Cargo = @Cargo, Areas = @Areas, Correo = @Correo, Telefono = @Telefono, Celular = @Celular, MesNacimiento = @MesNacimiento, DiaNacimiento = @DiaNacimiento WHERE Id = @Id";
                using (MySqlCommand cmd = cn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    // The model's Id selects the row to change; it uses the same dynamic member
                    // names as Crear.
                    cmd.Parameters.AddWithValue("@Id", model.Id);
                    cmd.Parameters.AddWithValue("@PrimerNombre", model.PrimerNombre);
                    cmd.Parameters.AddWithValue("@SegundoNombre", model.SegundoNombre);
                    cmd.Parameters.AddWithValue("@PrimerApellido", model.PrimerApellido);
                    cmd.Parameters.AddWithValue("@SegundoApellido", model.SegundoApellido);
                    cmd.Parameters.AddWithValue("@Cargo", model.Cargo);
                    cmd.Parameters.AddWithValue("@Areas", model.Areas);
                    cmd.Parameters.AddWithValue("@Correo", model.Email);
                    cmd.Parameters.AddWithValue("@Telefono", model.Telefonos);
                    cmd.Parameters.AddWithValue("@Celular", model.Celulares);
                    cmd.Parameters.AddWithValue("@MesNacimiento", model.MesId);
                    cmd.Parameters.AddWithValue("@DiaNacimiento", model.Dia);

                    // If no row has this Id, nothing is affected, State is not set to Ok and no
                    // message is returned.
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        rsT.State = TransactionState.Ok;
                        rsT.Message = "Transacción finalizada correctamente.";
                    }
                }
            }
            catch (Exception ex)
            {
                rsT.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cn);
            }
            return rsT;
        }
    }
}
