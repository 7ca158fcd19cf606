/*
 * Reads employee data for the business layer: paged and filtered employee lists, option lists,
 * birthdays in a date range, single-employee records for viewing, editing, retiring or
 * reinstating, and related children, contact and salary-split rows. Each instance method builds
 * SQL text and runs it in one of two ways. Some pass an anonymous parameter object to the ADB
 * helper. Others open a MySqlConnection through AccesoBaseDatos and map the reader with Utils.
 * Each wraps the outcome in a Transaction whose Result, RecordsTotal, State and Message the caller
 * reads. Instance methods catch exceptions and report them through Message, while the static
 * ConsutarPersonaId returns its value directly and lets errors propagate.
 */
using System;
using System.Collections.Generic;
using PPE.Utils;
using DAL;
using MySql.Data.MySqlClient;

namespace BL.Gestion
{
    public partial class EmpleadoBl
    {

        /// <summary>
        /// Session value given to the constructor; it is typed dynamic, so member access on it is
        /// not checked at compile time.
        /// </summary>
        private dynamic _sesion;

        /// <summary>
        /// The session argument is optional and defaults to null.
        /// </summary>
        public EmpleadoBl(dynamic session = null)
        {
            _sesion = session;
        }

        #region Consultas

        /// <summary>
        /// Returns one page of a company's employees plus the count of rows matching the filters,
        /// for a paged table request. It counts first with the same FROM and WHERE, and only runs
        /// the page query when that count is above zero, so an empty match costs one query and
        /// yields an empty list with RecordsTotal 0.
        /// </summary>
        public Transaction Listar<T>(long empresaId, RequestDT request) 
        {
            var transaction = new Transaction();

            try
            {
                // Zero means no filter; each id stays zero unless its key in request.adicional
                // holds a non-empty value other than "0".
                long unidadId = 0, areaId = 0, cargoId = 0;
                const string sqlCount = @"SELECT COUNT(*)";

                // FROM and WHERE are kept apart so the count and the page query share exactly the
                // same joins and filters; the INNER JOINs leave out employees lacking a person,
                // cargo, unit or area row.
                var sqlFrom = "FROM ges_empleados e " +
                              "INNER JOIN ges_personas p ON p.Id = e.GesPersonaId " +
                              "INNER JOIN ges_cargos c ON e.GesCargoId = c.Id " +
                              "INNER JOIN ges_unidades_negocio un ON e.GesUnidadNegocioId = un.Id " +
                              "INNER JOIN ges_areas a ON e.GesAreaId = a.Id " ;

                // Always scoped to one company; the optional filters below are appended to it with
                // AND.
                var sqlWhere = "WHERE e.GesEmpresaId = @EmpresaId ";

                // A key present with a non-numeric value makes Convert.ToInt64 throw, which the
                // catch turns into the transaction's Message.
                if (request.adicional.ContainsKey("filtroUnidadNegocioId") && !String.IsNullOrEmpty(request.adicional["filtroUnidadNegocioId"]) && request.adicional["filtroUnidadNegocioId"] != "0")
                    unidadId = Convert.ToInt64(request.adicional["filtroUnidadNegocioId"]);

                if (request.adicional.ContainsKey("filtroAreaId") && !String.IsNullOrEmpty(request.adicional["filtroAreaId"]) && request.adicional["filtroAreaId"] != "0")
                    areaId = Convert.ToInt64(request.adicional["filtroAreaId"]);

                if (request.adicional.ContainsKey("filtroCargoId") && !String.IsNullOrEmpty(request.adicional["filtroCargoId"]) && request.adicional["filtroCargoId"] != "0")
                    cargoId = Convert.ToInt64(request.adicional["filtroCargoId"]);


                // Filters are added only for ids above zero, so a negative id parsed from the
                // request is ignored just like zero.
                if (unidadId > 0)
                    sqlWhere += " AND un.Id = @UnidadNegocioId ";

                if (areaId > 0)
                    sqlWhere += " AND a.Id = @AreaId ";

                if (cargoId > 0)
                    sqlWhere += " AND c.Id = @CargoId ";

                string search = request.search.value;

                // A null search adds no condition; any non-null one, even an empty string, adds
                // the OR across document, names, job, dates, unit and area, and an empty string
                // gives the pattern "%%", which matches any non-null value.
                if (search != null)
                {
                    sqlWhere += @" AND (p.Documento LIKE @Search OR p.PrimerNombre LIKE @Search OR p.SegundoNombre LIKE @Search OR p.PrimerApellido LIKE @Search OR p.SegundoApellido LIKE @Search OR c.Nombre LIKE @Search OR e.FechaIngreso LIKE @Search OR e.FechaRetiro LIKE @Search OR un.Nombre LIKE @Search OR a.Nombre LIKE @Search )";
                }

                var sqlCountLocal = sqlCount + " " + sqlFrom + " " + sqlWhere;

                // Search wraps the term in % so LIKE finds it anywhere in a column, e.g. "123"
                // becomes "%123%".
                var parametros = new
                {
                    Search = "%" + search + "%",
                    EmpresaId = empresaId,
                    UnidadNegocioId = unidadId,
                    AreaId = areaId,
                    CargoId = cargoId
                };

                // RecordsTotal will report this filtered count, not the company's unfiltered
                // total.
                var records = ADB.Query<int>(sqlCountLocal, parametros);

                var result = new List<T>();

                if (records > 0)
                {

                    // Dates come back as text in day/month/year form rather than as date values.
                    const string sqlSelect = "SELECT e.id,p.Documento AS Documento,p.NombreCompleto AS NombreCompleto, c.Nombre AS Cargo, un.Nombre AS UnidadNegocio, a.Nombre AS Area, " +
                                             "DATE_FORMAT(e.FechaIngreso,'%d/%m/%Y') AS FechaIngreso, DATE_FORMAT(e.FechaRetiro,'%d/%m/%Y') AS FechaRetiro, e.Estado AS Estado ";

                    // Ordering and paging clauses come ready-made from the request and are
                    // appended after the WHERE, ORDER before LIMIT as SQL requires.
                    var sqlLimit = request.SqlLimit;
                    var sqlSort = request.SqlOrder;

                    var sql = sqlSelect + " " + sqlFrom + " " + sqlWhere + " " + sqlSort + " " + sqlLimit;

                    result = ADB.QueryList<T>(sql, parametros);
                }

                // Replaces the transaction created at the top; it is only reached when every query
                // above succeeded.
                transaction = new Transaction
                {
                    Result = result,
                    RecordsTotal = records,
                    State = TransactionState.Ok
                };

            }
            catch (Exception ex)
            {
                // Only Message is filled on failure; State keeps whatever the Transaction created
                // at the start holds.
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Returns active employees (Estado = 1) of a company as Value/Text pairs, Text being the
        /// document and full name joined by " - ", e.g. "123 - " followed by the name. A unidadId
        /// above zero narrows the list to that business unit; zero or less returns every unit.
        /// </summary>
        public Transaction ListarOpciones<T>(long empresaId, long unidadId)
        {
            var transaction = new Transaction();

            try
            {
                // The INNER JOINs to cargo, unit and area leave out any employee lacking one of
                // those rows, even if active.
                string sql = "SELECT e.id AS Value,CONCAT(p.Documento ,' - ',p.NombreCompleto) AS Text "+
                            "FROM ges_empleados e "+
                            "INNER JOIN ges_personas p ON p.Id = e.GesPersonaId "+
                            "INNER JOIN ges_cargos c ON e.GesCargoId = c.Id "+
                            "INNER JOIN ges_unidades_negocio un ON e.GesUnidadNegocioId = un.Id "+
                            "INNER JOIN ges_areas a ON e.GesAreaId = a.Id " +
                            " WHERE e.GesEmpresaId = @EmpresaId AND e.Estado = 1 ";

                sql += unidadId > 0 ? " AND un.Id = " + unidadId : "" ;

                var parameters = new
                {
                    EmpresaId = empresaId,
                    UnidadNegocioId = unidadId
                };

                var result = ADB.QueryList<T>(sql, parameters);

                transaction = new Transaction
                {
                    Result = result,
                    State = TransactionState.Ok
                };

            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Returns active people whose birthday month and day fall in the request's start-to-end
        /// range, shaped as calendar events with title, start, end and Tipo "CUM". It opens its own
        /// connection, counts the matches, and reads the rows only when the count is above zero;
        /// RecordsTotal carries that count.
        /// </summary>
        public Transaction ListarCumpleanios<T>(RequestFC request)
        {
            var transaction = new Transaction();

            // Created up front so the finally block always has a connection object to close, even
            // if opening fails.
            var dbConnection = new MySqlConnection();

            try
            {
                 
                const string sqlCount = @"SELECT COUNT(*)";
                

                var sqlFrom = "FROM ges_personas per ";

                // Only month and day are compared, as "%m-%d" text. When start's month-day is not
                // after end's, a birthday must lie between them; when it is after, the range
                // crosses the year end and a birthday matches if it is on or after start or on or
                // before end. E.g. start "12-20", end "01-10": "12-25" and "01-05" match, "06-15"
                // does not.
                var sqlWhere = " WHERE  per.Estado = 1 AND ((DATE_FORMAT(@fechaInicial,'%m-%d') <= DATE_FORMAT(@fechaFinal, '%m-%d') AND DATE_FORMAT(per.FechaNacimiento, '%m-%d') >= DATE_FORMAT(@fechaInicial,'%m-%d') AND DATE_FORMAT(per.FechaNacimiento, '%m-%d') <= DATE_FORMAT(@fechaFinal, '%m-%d')) OR (DATE_FORMAT(@fechaInicial,'%m-%d') > DATE_FORMAT(@fechaFinal, '%m-%d') AND (DATE_FORMAT(per.FechaNacimiento, '%m-%d') >= DATE_FORMAT(@fechaInicial,'%m-%d') OR DATE_FORMAT(per.FechaNacimiento, '%m-%d') <= DATE_FORMAT(@fechaFinal, '%m-%d')))) ";

                var fechaInicial = request.start;
                var fechaFin = request.end;

                var sqlCountLocal = sqlCount + " " + sqlFrom + " " + sqlWhere;

                dbConnection = AccesoBaseDatos.AbrirConexion();

                Int64 records;

                using (var cmd = dbConnection.CreateCommand())
                {
                    cmd.CommandText = sqlCountLocal;
                    cmd.Prepare();

                    // A null start or end is sent as an empty string for the count.
                    cmd.Parameters.AddWithValue("@fechaInicial", fechaInicial ?? "");
                    cmd.Parameters.AddWithValue("@fechafinal", fechaFin ?? "");

                    // ExecuteScalar returns the COUNT as an object; going through its string form
                    // yields the Int64.
                    records = Int64.Parse(cmd.ExecuteScalar().ToString());
                }

                var result = new List<T>();

                // In a range crossing the year end, a "12-25" birthday is at or after start's
                // "12-20" and takes the start year, while "01-05" is before it and takes the end
                // year.
                if (records > 0)
                {

                    // Each event is placed in the year of the requested range that holds its month
                    // and day, with start and end spanning that whole day. For example, a birth
                    // date of 1990-07-15 yields "<range year>-07-15T00:00:01" to "<range
                    // year>-07-15T23:59:59".
                    const string sqlSelect = " SELECT CONCAT(per.PrimerNombre ,' ',per.PrimerApellido) as title, " +
                                             " CONCAT(IF(DATE_FORMAT(per.FechaNacimiento, '%m-%d') >= DATE_FORMAT(@fechaInicial,'%m-%d'), YEAR(@fechaInicial), YEAR(@fechaFinal)), DATE_FORMAT(per.FechaNacimiento, '-%m-%d'), 'T', TIME_FORMAT('00:00:01', '%H:%i:%s')) AS start, " +
                                             " CONCAT(IF(DATE_FORMAT(per.FechaNacimiento, '%m-%d') >= DATE_FORMAT(@fechaInicial,'%m-%d'), YEAR(@fechaInicial), YEAR(@fechaFinal)), DATE_FORMAT(per.FechaNacimiento, '-%m-%d'), 'T', TIME_FORMAT('23:59:59', '%H:%i:%s')) AS end, " +
                                             " 'CUM' as Tipo ";

                    // The row query reuses the count's FROM and WHERE, so the rows read are the
                    // ones that were counted.
                    var sql = sqlSelect + " " + sqlFrom + " " + sqlWhere ;

                    using (var cmd = dbConnection.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@fechaInicial", fechaInicial);
                        cmd.Parameters.AddWithValue("@fechafinal", fechaFin);

                        using (var rdr = cmd.ExecuteReader())
                        {
                            // The rows are mapped into the list while the reader is still open,
                            // before the using disposes it.
                            result = Utils.AutoMapperList<T>(rdr);
                        }

                    }

                }

                transaction = new Transaction
                {
                    Result = result,
                    RecordsTotal = records,
                    State = TransactionState.Ok

                };

            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                // Runs on success and on failure alike, so the connection opened above is released
                // either way.
                AccesoBaseDatos.CerrarConexion(dbConnection);
            }

            return transaction;
        }

        
        /// <summary>
        /// Loads one employee by id. With forEditar true the query returns stored ids of cargo,
        /// unit, area, health, pension, severance and risk entities, RH, civil status, sex and
        /// document type; otherwise it returns their names through joins. Dates come back as
        /// dd/mm/yyyy text in both cases.
        /// </summary>
        public Transaction Consultar<T>(long id, bool forEditar = false)
        {
            var transaction = new Transaction();

            var dbConnection = new MySqlConnection();

            try
            {
                dbConnection = AccesoBaseDatos.AbrirConexion();

                // In the name query every lookup except RH is an INNER JOIN, so an employee
                // missing any of those references yields no row, while RH uses a LEFT JOIN and may
                // come back empty. Neither query filters on Estado, so inactive employees load
                // too.
                string sql = forEditar
                    ? "SELECT e.Id AS Id,e.GesPersonaId AS PersonaId,e.GesEmpresaId AS EmpresaId,p.Direcciones AS Direcciones, p.Telefonos AS Telefonos,p.Celulares AS Celulares,e.GesCargoId AS CargoId,e.ParRiesgoProfesionalId AS RiesgoProfesionalId,e.ParEntidadSaludId AS EntidadSaludId,e.ParEntidadPensionId AS EntidadPensionId,e.ParEntidadCesantiaId AS EntidadCesantiasId,e.GesUnidadNegocioId AS UnidadNegocioId,e.GesAreaId AS AreaId,DATE_FORMAT(e.FechaIngreso,'%d/%m/%Y') AS FechaIngreso,DATE_FORMAT(e.FechaRetiro,'%d/%m/%Y') AS FechaRetiro,e.Extension AS Extension,p.GenRHId AS RHId,e.CorreoEmpresarial AS CorreoEmpresarial,e.SalarioBase AS SalarioBase,e.BonoAlimentacion AS Bonos,e.BeneficiosNoPrestacionales AS Beneficio,e.Otros AS Otros,p.GenEstadoCivilId AS EstadoCivilId,p.Foto AS FotoPath,DATE_FORMAT(p.FechaNacimiento,'%d/%m/%Y') AS FechaNacimiento,p.Documento AS Documento,p.GenTipoDocumentoId AS TipoDocumentoId,p.PrimerNombre AS PrimerNombre,p.SegundoNombre AS SegundoNombre,p.PrimerApellido AS PrimerApellido,p.SegundoApellido AS SegundoApellido, p.GenSexoId AS SexoId, p.Correo AS Correo,e.ObservacionGeneralSalario as ObservacionesSalario  FROM ges_empleados e  INNER JOIN ges_personas p ON e.GesPersonaId = p.Id WHERE e.Id = @Id LIMIT 1"
                    : "SELECT e.Id AS Id,e.GesEmpresaId AS EmpresaId, p.Documento AS Documento,gtd.Nombre AS TipoDocumento,p.PrimerNombre AS PrimerNombre,p.SegundoNombre AS SegundoNombre,p.PrimerApellido AS PrimerApellido,p.SegundoApellido AS SegundoApellido,gs.Nombre AS Sexo, DATE_FORMAT(p.FechaNacimiento, '%d/%m/%Y') AS FechaNacimiento,p.Correo AS Correo,p.Direcciones AS Direcciones, p.Telefonos AS Telefonos,p.Celulares AS Celulares,arl.Nombre AS RiesgoProfesional,p.Foto AS FotoPath,e.CorreoEmpresarial AS CorreoEmpresarial,DATE_FORMAT(e.FechaIngreso, '%d/%m/%Y') AS FechaIngreso,DATE_FORMAT(e.FechaRetiro, '%d/%m/%Y') AS FechaRetiro,un.Nombre AS UnidadNegocio,ar.Nombre AS Area,car.Nombre AS Cargo,e.Extension AS Extension,grh.Nombre AS RH,eps.Nombre AS EntidadSalud,cesa.Nombre AS EntidadCesantias,arl.Nombre AS RiesgoProfesional,pen.Nombre AS EntidadPension,e.SalarioBase AS SalarioBase,e.BonoAlimentacion AS Bonos,gec.Nombre AS EstadoCivil,e.BeneficiosNoPrestacionales AS Beneficio,e.Otros AS Otros, e.ObservacionGeneralSalario as ObservacionesSalario FROM ges_empleados e INNER JOIN ges_personas p ON e.GesPersonaId = p.Id INNER JOIN ges_unidades_negocio un ON e.GesUnidadNegocioId = un.Id INNER JOIN ges_areas ar ON e.GesAreaId = ar.Id INNER JOIN ges_cargos car ON e.GesCargoId = car.Id INNER JOIN par_entidades_salud eps ON e.ParEntidadSaludId = eps.Id INNER JOIN par_entidades_cesantias cesa ON e.ParEntidadCesantiaId = cesa.Id INNER JOIN par_riesgos_profesionales arl ON e.ParRiesgoProfesionalId = arl.Id INNER JOIN par_entidades_pension pen ON e.ParEntidadPensionId = pen.Id INNER JOIN gen_sexos gs ON gs.Id = p.GenSexoId INNER JOIN par_tipos_documento gtd ON gtd.Id = p.GenTipoDocumentoId INNER JOIN gen_estados_civiles gec ON gec.Id = p.GenEstadoCivilId LEFT JOIN gen_rh grh ON grh.Id = p.GenRHId WHERE e.Id = @Id LIMIT 1";

                T result;

                using (var cmd = dbConnection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id", id);
                    using (var rdr = cmd.ExecuteReader())
                    {
                        // The single row allowed by LIMIT 1 is mapped to T while the reader is
                        // open.
                        result = Utils.AutoMapper<T>(rdr);
                    }
                }

                transaction = new Transaction
                {
                    Result = result,
                    State = TransactionState.Ok
                };

            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(dbConnection);
            }

            return transaction;
        }

        /// <summary>
        /// Returns the employee's active personal contacts other than the spouse: rows whose
        /// GenParentescoId differs from the id of the kinship named 'Conyugue'. If that subquery
        /// finds no such kinship, comparing with NULL is never true and no contact is returned. It
        /// calls ADB.Query, not QueryList as ConsultarDatosHijos does.
        /// </summary>
        public Transaction ConsultarDatosContactoEmergencia<T>(long id)
        {
            var transaction = new Transaction();

            try
            {
                string sql =
                    "SELECT Id            AS IdContactoEmergencia, " +
                    "GenParentescoId      AS TipoParentescoContactoEmergenciaId, " +
                    "PrimerNombre         AS PrimerNombreContactoEmergencia, " +
                    "SegundoNombre        AS SegundoNombreContactoEmergencia, " +
                    "PrimerApellido       AS PrimerApellidoContactoEmergencia, " +
                    "SegundoApellido      AS SegundoApellidoContactoEmergencia, " +
                    "Documento            AS DocumentoContactoEmergencia, " +
                    "Telefono             AS TelefonoContactoEmergencia, " +
                    "Celular              AS CelularContactoEmergencia, " +
                    "GenSexoId            AS SexoContactoEmergenciaId, " +
                    "ParTiposDocumentoId  AS TipoDocumentoContactoEmergenciaId " +
                    "FROM ges_empleados_contactos_personales WHERE GesEmpleadoId = @Id and Estado = 1 and GenParentescoId <> (SELECT ID FROM GEN_PARENTESCOS WHERE NOMBRE = 'Conyugue')";
                var parameters = new
                {
                    Id = id
                };

                var result = ADB.Query<T>(sql, parameters);

                transaction.State = TransactionState.Ok;
                transaction.Result = result;
            }
            catch (Exception)
            {
                // Any error is reported with State Error and a fixed message; the exception text
                // is not passed on.
                transaction.State = TransactionState.Error;
                transaction.Message = "No fue posible obtener el detalle del contacto de emergencia.";
            }
            return transaction;
        }

        /// <summary>
        /// Returns the employee's active contact whose kinship is the one named 'Conyugue', at most
        /// one because of LIMIT 1. It reads the same table as ConsultarDatosContactoEmergencia with
        /// the opposite kinship test, so the two split each employee's active contacts between
        /// them.
        /// </summary>
        public Transaction ConsultarDatosConyugue<T>(long id)
        {
            var transaction = new Transaction();

            try
            {

                var sql="SELECT Id                AS IdConyugue, " +
                                     "GenParentescoId          AS TipoParentescoConyugueId, " +
                                     "PrimerNombre             AS PrimerNombreConyugue, " +
                                     "SegundoNombre            AS SegundoNombreConyugue, " +
                                     "PrimerApellido           AS PrimerApellidoConyugue, " +
                                     "SegundoApellido          AS SegundoApellidoConyugue, " +
                                     "Documento                AS DocumentoConyugue, " +
                                     "Telefono                 AS TelefonoConyugue, " +
                                     "Celular                  AS CelularConyugue, " +
                                     "GenSexoId                AS SexoConyugueId, " +
                                     "ParTiposDocumentoId      AS TipoDocumentoConyugueId " +
                                     "FROM ges_empleados_contactos_personales WHERE GesEmpleadoId = @Id and Estado = 1 and GenParentescoId = (SELECT ID FROM GEN_PARENTESCOS WHERE NOMBRE = 'Conyugue')LIMIT 1";
                var parameters = new
                {
                    Id = id
                };

                var result = ADB.Query<T>(sql, parameters);

                transaction.State = TransactionState.Ok;
                transaction.Result = result;
            }
            catch (Exception)
            {
                // Failure gives State Error and a fixed message; the exception itself is not kept.
                transaction.State = TransactionState.Error;
                transaction.Message = "No fue posible obtener el detalle del contacto de emergencia.";
            }
            return transaction;
        }

        /// <summary>
        /// Returns a list of the employee's active children, each carrying both the name and the id
        /// of its sex and document type. The INNER JOINs drop a child whose sex or document type
        /// has no matching row.
        /// </summary>
        public Transaction ConsultarDatosHijos<T>(long id)
        {
            var transaction = new Transaction();

            try
            {
                string sql =
                    "SELECT gsh.Id, " +
                    "gsh.PrimerNombre                                     as PrimerNombreHijo, " +
                    "gsh.SegundoNombre                                    as SegundoNombreHijo, " +
                    "gsh.PrimerApellido                                   as PrimerApellidoHijo, " +
                    "gsh.SegundoApellido                                  as SegundoApellidoHijo, " +
                    "gsh.Documento                                        as DocumentoHijo, " +
                    "DATE_FORMAT(gsh.FechaNacimiento , '%d/%m/%Y')        as FechaNacimientoHijo, " +
                    "gs.Nombre                                            as SexoHijo, " +
                    "gs.Id                                                as SexoHijoId, " +
                    "ptd.Nombre                                           as TipoDocumentoHijo, " +
                    "ptd.Id                                               as TipoDocumentoHijoId "+
                    "FROM ges_empleados_hijos gsh "+
                    "INNER JOIN gen_sexos gs ON gs.Id= gsh.GenSexoId "+
                    "INNER JOIN par_tipos_documento ptd ON PTD.Id = gsh.partiposdocumentoId "+
                    "WHERE gsh.GesEmpleadoId = @Id and gsh.Estado = 1";
                var parameters = new
                {
                    Id = id
                };

                var result = ADB.QueryList<T>(sql, parameters);

                transaction.State = TransactionState.Ok;
                transaction.Result = result;
            }
            catch (Exception ex)
            {
                // Here the exception text itself becomes the Message, along with State Error.
                transaction.State = TransactionState.Error;
                transaction.Message = ex.Message;
            }
            return transaction;
        }

        /// <summary>
        /// Reads the employee row alone by id, with no joins and no Estado filter, returning raw
        /// foreign-key ids such as TipoArlId, TipoEpsId and TipoContratoId, amounts such as
        /// ValorSalario, and dd/mm/yyyy date text.
        /// </summary>
        public Transaction ConsultarDetalleEmpleado<T>(long id)
        {
            var transaction = new Transaction();

            try
            {
                string sql =
                    "SELECT Id, GesPersonaId                                            as PersonaId, " +
                    "GesEmpresaId                                            as EmpresaId, " +
                    "GesUnidadNegocioId                                      as UnidadNegocioId, " +
                    "GesAreaId                                               as AreaId, " +
                    "GesCargoId                                              as CargoId, " +
                    "ParRiesgoProfesionalId                                  as TipoArlId, " +
                    "ParEntidadSaludId                                       as TipoEpsId, " +
                    "ParEntidadPensionId                                     as TipoFondoPensionId, " +
                    "ParEntidadCesantiaId                                    as TipoCesantiaId, " +
                    "DATE_FORMAT(FechaIngreso, '%d/%m/%Y')                   as FechaIngreso, " +
                    "DATE_FORMAT(FechaRetiro, '%d/%m/%Y')                    as FechaRetiro, " +
                    "Extension                                               as Extension, " +
                    "CorreoEmpresarial                                       as CorreoInstitucional, " +
                    "SalarioBase                                             as ValorSalario, " +
                    "BeneficiosNoPrestacionales                              as ValorBeneficioPrestacional, " +
                    "BonoAlimentacion                                        as BonosAlimentacion, " +
                    "Otros                                                   as Otros, " +
                    "ParCajaCompId                                           as TipoCajaCompId, " +
                    "DATE_FORMAT(FechaPeriodoPrueba, '%d/%m/%Y')             as FechaPeriodoPrueba, " +
                    "DATE_FORMAT(FechaTerminoContrato, '%d/%m/%Y')           as FechaTerminacionContrato, " +
                    "MotivoRetiro                                            as MotivoRetiro, " +
                    "ObservacionGeneralSalario                               as ObservacionesSalario, " +
                    "GesTiposContratoId                                      as TipoContratoId "+
                    "FROM ges_empleados WHERE Id = @Id ";
                var parameters = new
                {
                    Id = id
                };

                var result = ADB.Query<T>(sql, parameters);

                transaction.State = TransactionState.Ok;
                transaction.Result = result;
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
                // Callers end up with State Error and the fixed text below as the final Message.
                transaction.State = TransactionState.Error;
                transaction.Message = "No fue posible obtener el detalle del empleado.";
            }
            return transaction;
        }

        /// <summary>
        /// Returns the active rows that split the employee's salary across companies and business
        /// units, each with PorcentajePago as Porcentaje and the paying company's city, department
        /// and country names. The location is reached by the chain city to department to country,
        /// so a company missing any link drops out of the INNER JOINs.
        /// </summary>
        public Transaction ConsultarDistribucionSalarial<T>(long id)
        {
            var transaction = new Transaction();

            try
            {
                string sql =
                                    "SELECT t.Id, t.GesEmpresaId                               as EmpresaId, " +
                                    "t.GesUnidadNegocioId                         as UnidadNegocioId, " +
                                    "t.PorcentajePago                             as Porcentaje, " +
                                    "emp.NombreComercial                          as Empresa, " +
                                    "un.Nombre                                    as UnidadNegocio," +
                                    "pai.Nombre                                   as Pais,"+
                                    "dep.Nombre                                   as Departamento, "+
                                    "ciu.Nombre                                   as Ciudad "+
                                    "FROM ges_empleados_pagos_salariales t "+
                                    "INNER JOIN ges_empresas emp ON emp.id = t.GesEmpresaId "+
                                    "INNER JOIN ges_unidades_negocio un ON un.id = t.GesUnidadNegocioId "+
                                    "INNER JOIN par_ciudades ciu on emp.ParCiudadId = ciu.Id "+
                                    "INNER JOIN par_deptos dep on ciu.ParDeptoId = dep.Id "+
                                    "INNER JOIN par_paises pai on dep.ParPaisId = pai.Id "+
                                    "WHERE t.GesEmpleadoId = @Empleado and t.Estado = 1 ";
                var parameters = new
                {
                    Empleado = id
                };

                var result = ADB.QueryList<T>(sql, parameters);

                transaction.State = TransactionState.Ok;
                transaction.Result = result;
            }
            catch (Exception ex)
            {
                // The exception text becomes the Message, with State Error.
                transaction.Message = ex.Message;
                transaction.State = TransactionState.Error;
            }

            return transaction;
        }

        /// <summary>
        /// Loads id, document, full name and dd/mm/yyyy dates of an employee only while Estado = 1,
        /// so an inactive employee yields no row. ConsultarDatosReintegrar is its counterpart for
        /// Estado = 0.
        /// </summary>
        public Transaction ConsultarDatosRetirar<T>(long id)
        {
            var transaction = new Transaction();

            var dbConnection = new MySqlConnection();

            try
            {
                dbConnection = AccesoBaseDatos.AbrirConexion();

                string sql = "SELECT e.Id AS Id,p.Documento AS Documento, p.NombreCompleto AS NombreCompleto, DATE_FORMAT(e.FechaIngreso, '%d/%m/%Y') AS FechaIngreso, DATE_FORMAT(e.FechaRetiro, '%d/%m/%Y') AS FechaRetiro FROM ges_empleados e INNER JOIN ges_personas p ON e.GesPersonaId = p.Id WHERE e.Id = @Id AND e.Estado = 1 LIMIT 1";

                T result;

                using (var cmd = dbConnection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id", id);

                    using (var rdr = cmd.ExecuteReader())
                    {
                        result = Utils.AutoMapper<T>(rdr);
                    }
                }

                transaction = new Transaction
                {
                    Result = result,
                    State = TransactionState.Ok
                };

            }
            catch (Exception ex)
            {
                // Only Message is filled on failure; State keeps the value of the Transaction
                // created at the start.
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(dbConnection);
            }

            return transaction;
        }

        /// <summary>
        /// Same shape as ConsultarDatosRetirar but matches only an inactive employee (Estado = 0)
        /// and returns no dates, so an active id yields no row.
        /// </summary>
        public Transaction ConsultarDatosReintegrar<T>(long id)
        {
            var transaction = new Transaction();

            var dbConnection = new MySqlConnection();

            try
            {
                dbConnection = AccesoBaseDatos.AbrirConexion();

                string sql = "SELECT e.Id AS Id,p.Documento AS Documento, p.NombreCompleto AS NombreCompleto FROM ges_empleados e INNER JOIN ges_personas p ON e.GesPersonaId = p.Id WHERE e.Id = @Id AND e.Estado = 0 LIMIT 1";

                T result;

                using (var cmd = dbConnection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id", id);

                    using (var rdr = cmd.ExecuteReader())
                    {
                        result = Utils.AutoMapper<T>(rdr);
                    }
                }

                transaction = new Transaction
                {
                    Result = result,
                    State = TransactionState.Ok
                };

            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(dbConnection);
            }

            return transaction;
        }

        /// <summary>
        /// Static lookup of the person id linked to an employee. It has no catch: a database error
        /// reaches the caller, while the finally still closes the connection. The value comes from
        /// the PersonaId column through Utils.AutoMapperField&lt;long&gt; and is held as long?.
        /// </summary>
        public static long? ConsutarPersonaId(long empleadoId)
        {

            // Starts as null; the assignment below replaces it with whatever AutoMapperField
            // returns.
            long? result = default(long?);

            var dbConnection = new MySqlConnection();

            try
            {
                dbConnection = AccesoBaseDatos.AbrirConexion();

                string sql = "SELECT GesPersonaId AS PersonaId FROM ges_empleados WHERE Id = @EmpleadoId LIMIT 1";

                using (var cmd = dbConnection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@EmpleadoId", empleadoId);
                    using (var rdr = cmd.ExecuteReader())
                    {
                        result = Utils.AutoMapperField<long>(rdr,"PersonaId");
                    }
                }

                // Returning inside try still runs the finally, so the connection is closed before
                // the value reaches the caller.
                return result;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(dbConnection);
            }
        }

        #endregion

    }
}
