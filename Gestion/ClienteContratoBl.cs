/*
 * Business logic for a client's contracts: listing them with search, status filter, ordering and
 * paging, reading one by id, creating and editing them with an attached document, and fetching
 * that stored document. Each method builds SQL, runs it through ADB with an anonymous parameter
 * object and wraps the outcome in a Transaction, copying any caught exception's message into
 * Message so callers inspect State instead of catching. Crear and Editar store the file through
 * AccesoArchivos first and touch the table only once an id comes back. The constructor's session
 * supplies the user id, IP and user agent written to the audit columns.
 */
namespace BL.Gestion
{
    using DAL;
    using PPE.Utils;
    using System;
    using System.Dynamic;

    public class ClienteContratoBl
    {
        /// <summary>
        /// Crear and Editar read Id, IpAddress and UserAgent from this dynamic value, so with the
        /// default null session those reads throw and the exception message is returned instead.
        /// </summary>
        private dynamic _sesion; // Inicio de sesión para auditoría

        /// <summary>
        /// Inicia una nueva instancia de la clase <see cref="ClienteContratoBl" />.
        /// </summary>
        /// <param name="sesion">The sesion.</param>
        public ClienteContratoBl(dynamic sesion = null)
        {
            _sesion = sesion;
        }

        /// <summary>
        /// Lista los contratos de un cliente
        /// </summary>
        /// <param name="request">request</param>
        /// <param name="id">Id del cliente</param>
        public Transaction Listar<T>(long id, RequestDT request)
        {
            Transaction r = new Transaction();
            string search = request.search.value;
            string sSql = "";
            // The FROM, JOIN and WHERE text is shared by the page query and the count query, so
            // every filter appended here also narrows RecordsTotal.
            string sSqlInner = "FROM ges_clientes_contratos gcc " +
                "   JOIN ges_clientes gc ON gcc.GesClientesId = gc.Id " +
                "   JOIN ges_tipos_contratos ptc ON gcc.GesTiposContratosId = ptc.Id " +
                "WHERE gcc.GesClientesId = @ClienteId ";
            if (!string.IsNullOrEmpty(search))
            {
                // One @Search parameter is compared against the contract type name, client legal
                // name, NIT and contract name; || acts as OR under MySQL's default SQL mode.
                sSqlInner = $"{sSqlInner} {" AND (PTC.Nombre LIKE @Search || GC.NombreLegal LIKE @Search || GC.Nit LIKE @Search || gc.NombreLegal LIKE @Search || gcc.Nombre LIKE @Search || gc.Nit LIKE @Search) "} ";
            }
            // This filter runs before the try block, so a non-numeric filtroEstado makes
            // Convert.ToInt32 throw to the caller rather than into Message; "1" becomes the
            // literal 1 in the SQL.
            if (request.adicional.ContainsKey("filtroEstado") && !string.IsNullOrEmpty(request.adicional["filtroEstado"]))
            {
                sSqlInner = $"{sSqlInner} AND gcc.Estado = {Convert.ToInt32(request.adicional["filtroEstado"])} ";
            }
            // The order clause from the request is appended after the WHERE text, with any
            // occurrence of "Cargo" rewritten to gc.Nombre.
            sSql = request.SqlOrder.Replace("Cargo", "gc.Nombre"); // Evita sql ambigüedad
            // Dates come back as dd/mm/yyyy text, the same format Crear and Editar parse with
            // STR_TO_DATE, so a listed value can be sent back unchanged; Estado values other than
            // 1 or 0 yield NULL.
            string sql = "  SELECT GCC.Id, GC.Nit, " +
    "   GC.NombreLegal as Cliente, " +
    "   PTC.Nombre AS TipoContrato, " +
    "   gcc.Nombre AS Nombre, " +
    "   DATE_FORMAT(gcc.FechaFirma, '%d/%m/%Y') AS FechaFirma, " +
    "   DATE_FORMAT(gcc.FechaInicio, '%d/%m/%Y') AS FechaInicio, " +
    "   DATE_FORMAT(gcc.FechaFin, '%d/%m/%Y') AS FechaFinalizacion, " +
    "   gcc.Valor as ValorContrato, " +
    "   gcc.DocumentoId, " +
    "   CASE gcc.Estado WHEN 1 THEN 'Activo' WHEN 0 THEN 'Inactivo' END AS Estado " +
    sSqlInner + sSql + " " + request.SqlLimit;

            try
            {
                // The search term is wrapped for a contains match, e.g. "ab" becomes "%ab%"; when
                // the term is empty the clause at 38 is not added and Search goes unused.
                var parametros = new { Search = $"%{search}%", ClienteId = id };

                // Cálculo del total de registros antes del proceso de paginación
                var sqlTotalRecords = $"{"Select count(*) "} {sSqlInner}";
                // Counting over the shared text without order or limit gives the number of
                // matching rows before paging.
                var total = ADB.Query<int>(sqlTotalRecords, parametros);

                var result = ADB.QueryList<T>(sql, parametros);

                // State is set only after both queries succeed, so a failure in either leaves the
                // result without Ok.
                r.State = TransactionState.Ok;
                r.Result = result;
                r.RecordsTotal = total;
            }
            catch (Exception ex)
            {
                r.Message = ex.Message;
            }
            return r;
        }

        public Transaction ConsultarPorId<T>(long id)
        {
            Transaction result = new Transaction();
            // GesTiposContratosId is aliased TipoContratoId, the name Crear and Editar read from
            // the model, so a fetched record can feed an edit form directly.
            string sql = "SELECT id, Nombre, Valor, DATE_FORMAT(FechaInicio, '%d/%m/%Y') as FechaInicio, DATE_FORMAT(FechaFin, '%d/%m/%Y') as FechaFin, " +
                "DATE_FORMAT(FechaFirma, '%d/%m/%Y') as FechaFirma, GesTiposContratosId as TipoContratoId, Estado " +
                "FROM ges_clientes_contratos WHERE ID = @Id";
            try
            {
                var parametros = new { Id = id };
                result.Result = ADB.Query<T>(sql, parametros);
                result.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
            }
            return result;
        }

        public Transaction Crear(dynamic model)
        {
            Transaction result = new Transaction();
            try
            {
                // Subir el archivo y obtener el ID del nuevo registro
                long? idArchivo = AccesoArchivos.GuardarArchivo(AccesoArchivos.Carpeta.Contratos, model.DocumentoModel);
                // A null id means the file could not be stored; the method returns before
                // inserting, so no contract row refers to a missing document.
                if (idArchivo == null)
                {
                    result.Message = "Ocurrio un error adjuntando el documento del contrato.";
                    return result;
                }
                // Datos para el insert
                string sqlInsert = "INSERT INTO ges_clientes_contratos (Nombre, GesClientesId, DocumentoId, Valor, FechaFirma, FechaInicio, " +
                "    FechaFin, GesTiposContratosId, NombreDocumento, FechaHora, IpAddress, UserAgent, UsuarioId) " +
                " VALUES(@Nombre, @GesClientesId, @DocumentoId, @Valor, STR_TO_DATE(@FechaFirma, '%d/%m/%Y'), STR_TO_DATE(@FechaInicio, '%d/%m/%Y'), " +
                " STR_TO_DATE(@FechaFin, '%d/%m/%Y'), @ParContratosId, @NombreDocumento, NOW(), @IpAddress, @UserAgent, @SesionId)";
                // ParContratosId fills GesTiposContratosId, the date strings must be dd/mm/yyyy
                // for STR_TO_DATE, and FechaHora comes from NOW() on the server.
                var parametrosInsert = new
                {
                    Nombre = model.Nombre,
                    Valor = model.Valor,
                    FechaFirma = model.FechaFirma,
                    FechaInicio = model.FechaInicio,
                    FechaFin = model.FechaFin,
                    ParContratosId = model.TipoContratoId,
                    NombreDocumento = model.DocumentoModel.FileName,
                    DocumentoId = idArchivo,
                    GesClientesId = model.ClienteId,
                    SesionId = _sesion.Id,
                    IpAddress = _sesion.IpAddress,
                    UserAgent = _sesion.UserAgent
                };
                // The return value of Insert is not checked; success is reported whenever no
                // exception is thrown.
                ADB.Insert(sqlInsert, parametrosInsert);
                result.State = TransactionState.Ok;
                result.Message = "Contrato agregado correctamente";
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
            }
            return result;
        }

        public Transaction Editar(dynamic model)
        {
            Transaction result = new Transaction();
            // These stay "" and 0 when no new file is attached; they are still passed as
            // parameters but only referenced once the document columns are added to the SQL.
            string documentName = "";
            long idArchivo = 0;

            // Unlike Crear, the update also writes Estado and refreshes the audit columns on every
            // edit.
            string sqlUpdate = "UPDATE ges_clientes_contratos SET Nombre = @Nombre, Valor = @Valor, FechaFirma = STR_TO_DATE(@FechaFirma, '%d/%m/%Y'), " +
                "FechaInicio = STR_TO_DATE(@FechaInicio, '%d/%m/%Y'), FechaFin = STR_TO_DATE(@FechaFin, '%d/%m/%Y'), GesTiposContratosId = @ParContratosId," +
                "FechaHora = NOW(), IpAddress = @IpAddress, UserAgent = @UserAgent, UsuarioId = @SesionId, Estado = @Estado";

            try
            {
                // Actualiza el documento si se adjuntó uno diferente
                if (model.ReemplazarArchivo)
                {
                    // Subir el archivo y obtener su ID para insertarlo o actualizarlo al contrato
                    long? idArchivoUpload = AccesoArchivos.GuardarArchivo(AccesoArchivos.Carpeta.Contratos, model.DocumentoModel);
                    if (idArchivoUpload == null)
                    {
                        result.Message = "Ocurrio un error adjuntando el documento del contrato.";
                        return result;
                    }
                    documentName = model.DocumentoModel.FileName;
                    idArchivo = idArchivoUpload.Value;
                    // The document columns must be appended before the WHERE clause added next,
                    // otherwise the statement would be invalid.
                    sqlUpdate += ", NombreDocumento = @NombreDocumento, DocumentoId = @DocumentoId";
                }
                sqlUpdate += " WHERE ID = @Id";
                var parametrosUpdate = new
                {
                    Id = model.Id,
                    Nombre = model.Nombre,
                    Valor = model.Valor,
                    FechaFirma = model.FechaFirma,
                    FechaInicio = model.FechaInicio,
                    FechaFin = model.FechaFin,
                    ParContratosId = model.TipoContratoId,
                    NombreDocumento = documentName,
                    DocumentoId = idArchivo,
                    SesionId = _sesion.Id,
                    IpAddress = _sesion.IpAddress,
                    UserAgent = _sesion.UserAgent,
                    Estado = model.Estado
                };
                int tra = ADB.Update(sqlUpdate, parametrosUpdate);
                // An affected-row count of zero or less is treated as a failed edit, for example
                // when no row has the given Id.
                if (tra <= 0)
                {
                    result.Message = "No fue posible actualizar el contrato solicitado";
                    return result;
                }
                result.State = TransactionState.Ok;
                result.Message = "Edición de contrato realizada con exito";
            }
            catch (Exception e)
            {
                result.Message = e.Message;
            }
            return result;
        }

        public Transaction ConsultarDocumento<T>(long id)
        {
            Transaction result = new Transaction();
            try
            {
                // A null archivo leaves the Transaction as constructed, with no Ok state and no
                // message set.
                dynamic archivo = AccesoArchivos.ConsultarArchivo<T>(AccesoArchivos.Carpeta.Contratos, id);
                if (archivo != null)
                {
                    result.Result = archivo;
                    result.State = TransactionState.Ok;
                }
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
            }
            return result;
        }
    }
}
