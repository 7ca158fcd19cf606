/*
 * Lists, looks up and creates client contracts for a company in MySQL, and reads their stored
 * documents. Each query method opens a connection through AccesoBaseDatos, builds SQL from string
 * pieces with bound parameters, and maps reader rows to T with Utils. It closes the connection in
 * finally. The two listing methods run a COUNT query first and run the data query only when that
 * count is above zero, so an empty result costs a single round trip. Failures are caught into
 * Transaction.Message without State being set to Ok, except in NitPorCliente, which rethrows.
 */
using DAL;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using PPE.Utils;

namespace BL.Gestion
{
    public class EmpresaClienteContratosBl
    {
        /// <summary>
        /// Returns one page of a company's contracts with their client's Nit and trade name.
        /// RecordsTotal is the count after the search filter is applied, not the number of rows in
        /// the page.
        /// </summary>
        public Transaction Listar<T>(long id, RequestDT request)
        {
            var tx = new Transaction();
            // An unopened connection is created here so that finally always has an object to pass
            // to CerrarConexion, even when AbrirConexion throws.
            MySqlConnection conn = new MySqlConnection();

            try
            {
                // Total de registros en la tabla
                long total;

                // Valor de retorno
                var result = new List<T>();

                // Construir sentencia SQL para total registros
                var cmdCount = "SELECT COUNT(*)";
                // The count query and the data query share this FROM/JOIN and cmdWhere, so the
                // total and the paged rows come from the same filtered set.
                var cmdCommon = "FROM ges_empresas_cliente_contratos con inner join ges_clientes cli on con.ClienteId = cli.id ";
                var cmdWhere = " WHERE con.GesEmpresaId = @Id ";

                // Filtro de busqueda
                string search = request.search.value;
                // A null search adds no filter. An empty string still adds the LIKE clause and
                // becomes "%%", which matches every non-null Nombre.
                if (search != null)
                {
                    cmdWhere += " AND ( con.Nombre LIKE @search )";
                }

                var cmdCountText = $"{cmdCount} {cmdCommon} {cmdWhere}";

                conn = AccesoBaseDatos.AbrirConexion();

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = cmdCountText;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@Id", id);

                    if (search != null)
                    {
                        // The search text is wrapped in wildcards for a contains match, so "obra"
                        // is bound as "%obra%".
                        cmd.Parameters.AddWithValue("@search", "%" + search + "%");
                    }
                    // ExecuteScalar returns COUNT(*) as an object, which is converted to text and
                    // parsed into a long.
                    total = long.Parse(cmd.ExecuteScalar().ToString());
                }

                // Consulta de datos
                if (total > 0)
                {
                    // Construir sentencia SQL para datos
                    var cmdSql = "SELECT con.Id as Id,cli.Nit as Nit,cli.NombreComercial as Cliente,con.Nombre as NombreContrato,date_format(con.Fecha,'%d/%m/%Y') as FechaContrato,date_format(con.FechaFirma,'%d/%m/%Y') as FechaFirma,date_format(con.FechaTerminacion,'%d/%m/%Y')  as FechaTerminacion ," +
                                  "con.documentoId as DocumentoId";

                    // Filtro de registros para paginar
                    var length = request.length;
                    var start = request.start;
                    // Paging values are formatted straight into the SQL text. For example, length
                    // 10 and start 20 give "LIMIT 10 OFFSET 20", which returns rows 21 to 30.
                    var limit = string.Format("LIMIT {0} OFFSET {1}", length, start);

                    // Filtro de ordenar
                    var order = request.order;
                    var dir = "";
                    if (order != null)
                    {
                        foreach (var ord in order)
                        {
                            var column = ord.column;
                            var direction = ord.dir;

                            // The request's zero-based column index is shifted by one to match
                            // SQL's one-based select-list position. Column 1 with "desc" gives
                            // "ORDER BY 2 DESC", which sorts by Nit, and a second entry appends ",
                            // 4 ASC". Any direction other than "desc" in any case sorts ascending.
                            dir += (dir.Length == 0 ? "ORDER BY" : ",") + string.Format(" {0} {1}", column + 1,
                                "desc".Equals(Convert.ToString(direction), StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC");
                        }
                    }

                    // Sentencia final
                    var cmdText = $"{cmdSql} {cmdCommon} {cmdWhere} {dir} {limit}";

                    // The parameters are bound again because each command is new, and the count
                    // command's parameters do not carry over.
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = cmdText;
                        cmd.Prepare();

                        cmd.Parameters.AddWithValue("@Id", id);

                        if (search != null)
                        {
                            cmd.Parameters.AddWithValue("@search", "%" + search + "%");
                        }

                        using (var rd = cmd.ExecuteReader())
                        {
                            // The column aliases in cmdSql are the names AutoMapperList uses to
                            // fill each T.
                            result = Utils.AutoMapperList<T>(rd);
                        }
                    }
                }

                // Guardar transaccion
                tx = new Transaction
                {
                    Result = result,
                    RecordsTotal = total,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                // On failure the initial tx is returned with only Message set, and any count or
                // rows already read are dropped.
                tx.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }

            return tx;
        }

        /// <summary>
        /// Returns the active clients (Estado = 1) linked to company id through
        /// ges_empresas_clientes, shaped as Value/Text pairs for selection lists.
        /// </summary>
        public Transaction ConsultarClientePorEmpresa<T>(long id)
        {
            var tx = new Transaction();

            MySqlConnection conn = new MySqlConnection();

            try
            {
                conn = AccesoBaseDatos.AbrirConexion();

                var cmdCount = "SELECT COUNT(*)";
                var cmdCommon = "FROM ges_clientes cli inner join  ges_empresas_clientes emp on cli.Id = emp.GesClienteId";
                // This WHERE clause has no leading space, so the interpolated text relies on the
                // space placed between the {} parts.
                var cmdWhere = "WHERE cli.Estado = 1 AND emp.GesEmpresaId = @id";

                var cmdCountText = $"{cmdCount} {cmdCommon} {cmdWhere}";

                long total;
                var result = new List<T>();

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = cmdCountText;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@id", id);

                    total = long.Parse(cmd.ExecuteScalar().ToString());
                }

                // When the count is zero, the data query is skipped and Result stays an empty list
                // with RecordsTotal 0.
                if (total > 0)
                {
                    var cmdSql = "SELECT cli.Id as Value, cli.NombreComercial as Text  ";

                    var cmdText = $"{cmdSql} {cmdCommon} {cmdWhere}";

                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = cmdText;
                        cmd.Prepare();

                        cmd.Parameters.AddWithValue("@id", id);

                        using (var rd = cmd.ExecuteReader())
                        {
                            result = Utils.AutoMapperList<T>(rd);
                        }
                    }
                }

                tx = new Transaction
                {
                    Result = result,
                    RecordsTotal = total,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                tx.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }

            return tx;
        }

        /// <summary>
        /// Returns the Nit of one client by Id. result starts as null and holds whatever
        /// AutoMapperField reads from the "Nit" column.
        /// </summary>
        public static string NitPorCliente(long clienteId)
        {
            MySqlConnection conn = new MySqlConnection();
            string result = null;

            try
            {
                conn = AccesoBaseDatos.AbrirConexion();

                // Sentencia 
                var cmdSql = "SELECT Nit FROM ges_clientes ";
                var cmdWhere = "WHERE Id = @clienteId ";

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = $"{cmdSql} {cmdWhere}";
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@clienteId", clienteId);

                    using (var rd = cmd.ExecuteReader())
                    {
                        result = Utils.AutoMapperField<string>(rd, "Nit");
                    }
                }
            }
            catch (Exception)
            {
                // The exception reaches the caller with its original stack trace, and finally
                // still closes the connection first.
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }

            return result;
        }

        /// <summary>
        /// Inserts one contract from a dynamic model after storing its attached document. Member
        /// names on model are resolved at run time, so a missing member throws inside the try and
        /// ends up in Message.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            var tx = new Transaction();
            MySqlConnection conn = new MySqlConnection();

            try
            {
                // The file is saved before the connection opens, so its generated id is ready to
                // bind as DocumentoId in the insert.
                long? documentoId = AccesoArchivos.GuardarArchivo(AccesoArchivos.Carpeta.ContratosLaborales, model.DocumentoModel);
                conn = AccesoBaseDatos.AbrirConexion();
                // Dates arrive as text in day/month/year order and are parsed by STR_TO_DATE with
                // the same pattern that Listar uses in date_format to return them.
                var cmdSql = "INSERT INTO ges_empresas_cliente_contratos (GesEmpresaId,ClienteId,Nombre, Fecha, FechaFirma, FechaTerminacion, Valor,TipoContratoId,documentoId )VALUES (@EmpresaId, @ClienteId, @NombreContrato, STR_TO_DATE(@FechaContrato, '%d/%m/%Y'), STR_TO_DATE(@FechaFirma, '%d/%m/%Y'), STR_TO_DATE(@FechaTerminacion, '%d/%m/%Y'), @Valor, @TipoContratoId, @DocumentoId)";

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = cmdSql;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@EmpresaId", model.EmpresaId);
                    cmd.Parameters.AddWithValue("@ClienteId", model.ClienteId);
                    cmd.Parameters.AddWithValue("@NombreContrato", model.NombreContrato);
                    cmd.Parameters.AddWithValue("@FechaContrato", model.FechaContrato);
                    cmd.Parameters.AddWithValue("@FechaFirma", model.FechaFirma);
                    cmd.Parameters.AddWithValue("@FechaTerminacion", model.FechaTerminacion);
                    cmd.Parameters.AddWithValue("@Valor", model.Valor);
                    cmd.Parameters.AddWithValue("@TipoContratoId", model.TipoContratoId);
                    // Reading .Value of the nullable id throws InvalidOperationException when
                    // GuardarArchivo returned null, which lands in the catch.
                    cmd.Parameters.AddWithValue("@DocumentoId", documentoId.Value);
                    
                    // State becomes Ok only when the insert reports at least one affected row.
                    // Otherwise tx comes back without Ok and without a message.
                    if (cmd.ExecuteNonQuery() > 0)
                    {                        
                        tx.State = TransactionState.Ok;
                        tx.Message = "Transacción finalizada correctamente.";
                    }
                }
            }
            catch (Exception ex)
            {
                tx.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }

            return tx;
        }

        /// <summary>
        /// Reads a stored document from the same folder that Crear writes to. The id matches the
        /// documentoId saved on the contract row.
        /// </summary>
        public Transaction ConsultarDocumento<T>(long id)
        {
            var tx = new Transaction();
            try
            {
                var result = AccesoArchivos.ConsultarArchivo<T>(AccesoArchivos.Carpeta.ContratosLaborales, id);
                // A null lookup result leaves tx without Ok and with no message, which callers can
                // tell apart from an exception by the empty Message.
                if (result != null)
                {
                    tx.Result = result;
                    tx.State = TransactionState.Ok;
                }
            }
            catch (Exception ex)
            {
                tx.Message = ex.Message;
            }

            return tx;
        }

    }
}
