/*
 * Company management logic that reads and writes company records, their legal representatives,
 * directors and social networks in a MySQL database, returning results wrapped in a Transaction.
 * Most reads go through ADB query helpers, while several others open a raw connection with
 * AccesoBaseDatos and map the reader through PPE.Utils. Crear and Editar first run the static
 * duplicate checks on their own connections, then do every write inside one ADB transaction, which
 * is committed at the end or rolled back on the first exception. Representatives and social
 * networks are kept by an Estado flag: reads filter on Estado = 1, and Editar deactivates the old
 * rows before inserting the new set. Listar, Crear and Editar read Id and IpAddress from the
 * session object given to the constructor.
 */
using System;
using System.Collections.Generic;
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;

namespace BL.Gestion
{
    /// <summary>
    /// Public methods catch exceptions and copy the text into Transaction.Message; State is set to
    /// Ok only on the paths that finish. The static helpers in the Querys region let exceptions
    /// reach the caller.
    /// </summary>
    public class EmpresaBl
    {
        /// <summary>
        /// Session object bound at run time; its Id and IpAddress members are read only when a
        /// method uses them, so a missing member fails at that call and not at construction.
        /// </summary>
        private readonly dynamic _sesion;

        /// <summary>
        /// The session may be left null for callers that only use methods which never touch
        /// _sesion, such as the Consultar and Listar...PorId methods; Listar, Crear and Editar need
        /// it.
        /// </summary>
        public EmpresaBl(dynamic sesion = null)
        {
            _sesion = sesion;
        }

        #region Crud

        /// <summary>
        /// Values stored in GenTipoRepresentanteId of ges_personas_representantes; calling
        /// GetHashCode on these int-backed members gives their numeric value, so RepresentanteLegal
        /// yields 1, the substitute 2 and Director 3.
        /// </summary>
        public enum RepresentanteTipo
        {
            RepresentanteLegal = 1,
            SuplenteRepresentanteLegal = 2,
            Director = 3
        }

        /// <summary>
        /// Lista las empresas permitidas para el usuario
        /// </summary>
        public Transaction Listar<T>()
        {
            // Filters on _sesion.Id, so this method needs a session. Only companies that are
            // active and that have an active assignment row for that user are returned.
            var transaction = new Transaction();
            try
            {
                // DISTINCT on the company Id collapses repeats when the join to
                // ges_usuarios_empresas matches more than one active row for the same user and
                // company.
                var sql =
                    "SELECT DISTINCT(ge.Id) AS Id, ge.NombreComercial AS NombreComercial, ge.Logo AS Logo " +
                    "FROM ges_empresas ge " +
                    "INNER JOIN ges_usuarios_empresas gue " +
                    "ON gue.GesEmpresaId = ge.Id " +
                    "AND gue.Estado = 1 " +
                    "AND gue.GesUsuarioId = @UsuarioId " +
                    "WHERE ge.Estado = 1 " +
                    "ORDER BY ge.NombreComercial";


                var parameters = new
                {
                    UsuarioId = _sesion.Id
                };

                // The result object is replaced only after the query succeeds, so on failure the
                // caller gets the initial Transaction with just Message filled.
                var listEntity = ADB.QueryList<T>(sql, parameters);
                transaction = new Transaction
                {
                    Result = listEntity,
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
        /// Order of checks matters: the company-count limit first, then uniqueness of
        /// NombreComercial, RazonSocial and Nit among active companies, then the presence of the
        /// required representatives, and only then the inserts. On success Result holds the new
        /// company id.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            var transaction = new Transaction();
            try
            {
                // Every insert below is passed this transaction handle, so the company row, its
                // representatives, directors and social networks are committed together or not at
                // all.
                var transactionAbd = ADB.GetTransaction();
                try
                {
                    // Runs on its own connection outside transactionAbd; returns false when the
                    // configured number of companies is already reached. For example, a limit of 5
                    // with 5 active companies stops creation here.
                    if (!ValidarCantidadEmpresasPermitidas())
                    {
                        return transaction = new Transaction
                        {
                            Message = "Has llegado al limite de empresas permitidas."
                        };
                    }
                    // No excluirId is passed, so any active company with the same value counts as
                    // a duplicate.
                    if (ExisteNombreComercial(model.NombreComercial))
                    {
                        ADB.Rollback(transactionAbd);
                        return transaction = new Transaction
                        {
                            Message = "Ya existe una empresa con este Nombre Comercial."
                        };
                    }
                    if (ExisteRazonSocial(model.RazonSocial))
                    {
                        ADB.Rollback(transactionAbd);
                        return transaction = new Transaction
                        {
                            Message = "Ya existe una empresa con esta Razón Social."
                        };
                    }
                    if (ExisteNit(model.Nit))
                    {
                        ADB.Rollback(transactionAbd);
                        return transaction = new Transaction
                        {
                            Message = "Ya existe una empresa con este Nit."
                        };
                    }
                    // Only null is rejected here; the id is inserted as given, with no check that
                    // the person exists.
                    if (model.RepresentanteLegalId == null)
                    {
                        transaction.Message = "Debe seleccionar un Representante Legal.";
                        ADB.Rollback(transactionAbd);
                        return transaction;
                    }
                    if (model.SuplenteRepresentanteLegalId == null)
                    {
                        transaction.Message = "Debe seleccionar un Suplente Representante Legal.";
                        ADB.Rollback(transactionAbd);
                        return transaction;
                    }
                    // Only a null list is rejected; an empty list passes this check and the loop
                    // below inserts no director rows.
                    if (model.Directores == null)
                    {
                        transaction.Message = "Debe registrar al menos un director.";
                        ADB.Rollback(transactionAbd);
                        return transaction;
                    }
                    // Logo is filled from model.LogoPath, so the caller stores the image file path
                    // and this code writes only the path string.
                    var empresaSql =
                        "INSERT INTO ges_empresas (NombreComercial, RazonSocial, Nit, Direccion, " +
                        "Telefono, Correo, ParCiudadId, ParCajaCompensacionId, NotaLegalGeneral, " +
                        "NotaLegalOC, NotaLegalOP, Logo, FechaAniversario, Volumen) " +
                        "VALUES (@NombreComercial, @RazonSocial, @Nit, " +
                        "@Direccion, @Telefono, @Correo, @CiudadId, @CajaCompensacionId, @NotaLegalGeneral, " +
                        "@NotaLegalOC, @NotaLegalOP, @Logo, @FechaAniversario, @Volumen)";

                    var parameters = new
                    {
                        model.NombreComercial,
                        model.RazonSocial,
                        model.Nit,
                        model.Direccion,
                        model.Telefono,
                        model.Correo,
                        model.CiudadId,
                        model.CajaCompensacionId,
                        Logo = model.LogoPath,
                        model.FechaAniversario,
                        model.NotaLegalGeneral,
                        model.NotaLegalOC,
                        model.NotaLegalOP,
                        model.Volumen
                    };

                    // ADB.Insert returns a nullable id; null is taken as a failed insert, and
                    // id.Value is used below once this check has passed.
                    var id = ADB.Insert(empresaSql, parameters, transactionAbd);

                    if (id == null)
                    {
                        ADB.Rollback(transactionAbd);
                        transaction.Message = "No fue posible registrar la empresa en el sistema. Verifique e intente nuevamente";
                        return transaction;
                    }

                    // One statement is reused for the legal representative, the substitute and
                    // every director; only the person id and the type value change between the
                    // calls.
                    var representanteSql =
                        "INSERT INTO ges_personas_representantes (GesPersonaId, GesEmpresaId, GenTipoRepresentanteId, " +
                        "UsuarioId, IpAddress) VALUES ( @PersonaId, @EmpresaId, @RepresentanteTipoId, @UsuarioId, @IpAddress)";
                    var parametersRepresentante = new
                    {
                        PersonaId = model.RepresentanteLegalId,
                        EmpresaId = id.Value,
                        RepresentanteTipoId = RepresentanteTipo.RepresentanteLegal.GetHashCode(),
                        UsuarioId = _sesion.Id,
                        IpAddress = _sesion.IpAddress
                    };
                    // The returned ids of the representative, substitute and director inserts are
                    // not checked; a failure in these steps shows up only as an exception, which
                    // rolls back the whole creation.
                    var idRepresentante = ADB.Insert(representanteSql, parametersRepresentante, transactionAbd);

                    var parametersSuplenteRepresentante = new
                    {
                        PersonaId = model.SuplenteRepresentanteLegalId,
                        EmpresaId = id.Value,
                        RepresentanteTipoId = RepresentanteTipo.SuplenteRepresentanteLegal.GetHashCode(),
                        UsuarioId = _sesion.Id,
                        IpAddress = _sesion.IpAddress
                    };

                    var idSuplenteRepresentante = ADB.Insert(representanteSql, parametersSuplenteRepresentante, transactionAbd);

                    // Each element of Directores is taken as a person id and gets its own row with
                    // type Director (3). Three ids give three inserts.
                    foreach (var personDirectorId in model.Directores)
                    {
                        var parametersDirector = new
                        {
                            PersonaId = personDirectorId,
                            EmpresaId = id.Value,
                            RepresentanteTipoId = RepresentanteTipo.Director.GetHashCode(),
                            UsuarioId = _sesion.Id,
                            IpAddress = _sesion.IpAddress
                        };

                        var idDirector = ADB.Insert(representanteSql, parametersDirector, transactionAbd);
                    }

                    // Social networks are optional; each element must expose NombreRedSocial,
                    // UrlRedSocial and LogoRedSocialPath, the same names
                    // ListarRedesSocialesPorEmpresaId returns as aliases.
                    if (model.RedesSociales != null)
                    {
                        foreach (var redSocial in model.RedesSociales)
                        {
                            var redesSocialesSql = "INSERT INTO ges_empresas_redes_sociales(GesEmpresaId , Nombre, " +
                                                   "Url, Logo, UsuarioId) VALUES ( @EmpresaId, @Nombre," +
                                                   "@Url, @Logo, @UsuarioId)";

                            var parametersRedSocial = new
                            {
                                EmpresaId = id,
                                Nombre = redSocial.NombreRedSocial,
                                Logo = redSocial.LogoRedSocialPath,
                                Url = redSocial.UrlRedSocial,
                                UsuarioId = _sesion.Id
                            };

                            var idRedSocial = ADB.Insert(redesSocialesSql, parametersRedSocial, transactionAbd);
                        }
                    }
                    // Commit happens only after all inserts succeed; any exception before this
                    // point goes to the inner catch.
                    ADB.Commit(transactionAbd);
                    transaction.State = TransactionState.Ok;
                    transaction.Message = "Transacción finalizada correctamente";
                    transaction.Result = id.Value;
                }
                catch (Exception)
                {

                    // Rolls back the open database transaction and rethrows, so the outer catch
                    // turns the error into Message and the caller gets no exception.
                    ADB.Rollback(transactionAbd);
                    throw;
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            return transaction;
        }

        /// <summary>
        /// Consultar empresa por id
        /// </summary>
        public Transaction Consultar<T, RS>(long id, bool forEditar = false)
        {
            var transaction = new Transaction();
            try
            {
                // forEditar picks the query: the edit form gets ids (PaisId, DepartamentoId,
                // CiudadId and the representative person ids) to preselect values, while the
                // display form gets names, the caja name and an EstadoTexto of 'Activa' or
                // 'Desactiva'. All joins are LEFT JOINs, so a company without a city or
                // representatives still returns one row with nulls in those columns.
                var sql = forEditar
                    ? "SELECT ge.Id as Id, ge.NombreComercial AS NombreComercial, ge.RazonSocial AS RazonSocial,"
                      + " ge.Nit AS Nit, ge.Direccion AS Direccion, ge.Telefono AS Telefono,"
                      + " ge.Correo AS Correo, pd.ParPaisId AS PaisId, pc.ParDeptoId AS DepartamentoId, ge.ParCiudadId AS CiudadId,"
                      + " ge.NotaLegalGeneral AS NotaLegalGeneral, ge.NotaLegalOP AS NotaLegalOP, ge.NotaLegalOC AS NotaLegalOC,"
                      + " ge.Volumen AS Volumen,ge.ParCajaCompensacionId AS CajaCompensacionId, ge.Logo as LogoPath,"
                      + "ge.FechaAniversario, rl.Id AS RepresentanteLegalId,srl.Id AS SuplenteRepresentanteLegalId,ge.Estado AS Estado"
                      + " FROM ges_empresas ge"
                      + " LEFT JOIN par_ciudades pc ON pc.Id = ge.ParCiudadId"
                      + " LEFT JOIN par_deptos pd ON pd.Id = pc.ParDeptoId"
                      + " LEFT JOIN ges_personas_representantes gprl ON gprl.GesEmpresaId = ge.Id AND gprl.Estado = 1 AND gprl.GenTipoRepresentanteId = @TipoRepesentanteLegal"
                      + " LEFT JOIN ges_personas rl ON rl.Id = gprl.GesPersonaId AND rl.Estado = 1"
                      + " LEFT JOIN ges_personas_representantes gpsrl ON gpsrl.GesEmpresaId = ge.Id AND gpsrl.Estado = 1 AND gpsrl.GenTipoRepresentanteId = @TipoSuplenteRepesentanteLegal"
                      + " LEFT JOIN ges_personas srl ON srl.Id = gpsrl.GesPersonaId AND srl.Estado = 1"
                      + " WHERE ge.Id = @Id LIMIT 1"

                    : "SELECT ge.Id as Id, ge.NombreComercial AS NombreComercial, ge.RazonSocial AS RazonSocial,"
                      + " ge.Nit AS Nit, ge.Direccion AS Direccion, ge.Telefono AS Telefono,"
                      + " ge.Correo AS Correo, pp.Nombre AS Pais, pd.Nombre AS Departamento, pc.Nombre AS Ciudad,"
                      + " ge.NotaLegalGeneral AS NotaLegalGeneral, ge.NotaLegalOP AS NotaLegalOP, ge.NotaLegalOC AS NotaLegalOC,"
                      + " ge.Volumen AS Volumen,pcc.Nombre AS CajaCompensacion, ge.Logo as LogoPath, ge.FechaAniversario, ge.Estado, "
                      + "CASE ge.Estado WHEN 1 THEN 'Activa' WHEN 0 THEN 'Desactiva' END AS EstadoTexto,rl.NombreCompleto AS RepresentanteLegal,srl.NombreCompleto AS SuplenteRepresentanteLegal"
                      + " FROM ges_empresas ge"
                      + " LEFT JOIN par_ciudades pc ON pc.Id = ge.ParCiudadId"
                      + " LEFT JOIN par_deptos pd ON pd.Id = pc.ParDeptoId"
                      + " LEFT JOIN par_paises pp ON pp.Id = pd.ParPaisId"
                      + " LEFT JOIN par_cajas_compensacion pcc ON pcc.Id = ge.ParCajaCompensacionId"
                      + " LEFT JOIN ges_personas_representantes gprl ON gprl.GesEmpresaId = ge.Id AND gprl.Estado = 1 AND gprl.GenTipoRepresentanteId = @TipoRepesentanteLegal"
                      + " LEFT JOIN ges_personas rl ON rl.Id = gprl.GesPersonaId AND rl.Estado = 1"
                      + " LEFT JOIN ges_personas_representantes gpsrl ON gpsrl.GesEmpresaId = ge.Id AND gpsrl.Estado = 1 AND gpsrl.GenTipoRepresentanteId = @TipoSuplenteRepesentanteLegal"
                      + " LEFT JOIN ges_personas srl ON srl.Id = gpsrl.GesPersonaId AND srl.Estado = 1"
                      + " WHERE ge.Id = @Id LIMIT 1";

                // The type parameters select only active representative links of the matching
                // kind; LIMIT 1 keeps a single row if more than one active link of the same type
                // matches.
                var parameters = new
                {
                    Id = id,
                    TipoRepesentanteLegal = RepresentanteTipo.RepresentanteLegal.GetHashCode(),
                    TipoSuplenteRepesentanteLegal = RepresentanteTipo.SuplenteRepresentanteLegal.GetHashCode()
                };

                // Returns a single mapped entity; the directors and social networks are not part
                // of this query and are added below.
                var entity = ADB.Query<T>(sql, parameters);

                // Only the display view gets the director names and social networks; the edit view
                // returns the company row alone.
                if (!forEditar)
                {
                    var sqlDirectors =
                        "SELECT gp.NombreCompleto FROM ges_personas_representantes"
                        + " gpr INNER JOIN ges_personas gp ON gpr.GesPersonaId = gp.Id AND gp.Estado = 1"
                        + " WHERE gpr.GesEmpresaId = @Id AND gpr.GenTipoRepresentanteId = @TipoDirector AND gpr.Estado = 1";

                    var parametersDirectors = new
                    {
                        Id = id,
                        TipoDirector = RepresentanteTipo.Director.GetHashCode()
                    };

                    // T is handled as dynamic, so T must have settable Directores and
                    // RedesSociales members; if not, binding fails at run time and the error ends
                    // up in Message.
                    dynamic dynamic = entity;

                    // Directores receives a list of director full names only, from active links to
                    // active persons.
                    dynamic.Directores = ADB.QueryList<string>(sqlDirectors, parametersDirectors);

                    // Called directly rather than through ListarRedesSocialesPorEmpresa, so RS is
                    // the element type and any exception is caught by this method's catch.
                    dynamic.RedesSociales = ListarRedesSocialesPorEmpresaId<RS>(id);
                }

                transaction.Result = entity;

                transaction.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            return transaction;
        }

        /// <summary>
        /// Consulta el nombre y el logo de la empresa por id
        /// </summary>
        public Transaction ConsultarNombreLogo<T>(long id)
        {
            var transaction = new Transaction();
            try
            {
                // Lightweight read used where only the trade name and logo path are needed; the
                // company is not filtered by Estado.
                var sql = "SELECT ge.NombreComercial AS NombreComercial, ge.Logo as LogoPath FROM ges_empresas ge WHERE ge.Id = @Id LIMIT 1";

                var parameters = new
                {
                    Id = id
                };

                var entity = ADB.Query<T>(sql, parameters);
                transaction = new Transaction
                {
                    Result = entity,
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
        /// Updates the company and replaces its representatives, directors and social networks
        /// inside one database transaction. Unlike Crear it does not check the company limit or the
        /// representative fields, and Directores is iterated directly, so a null list raises an
        /// exception that rolls back the whole edit and comes back as Message.
        /// </summary>
        public Transaction Editar(dynamic model)
        {
            var transaction = new Transaction();
            try
            {
                var transactionAbd = ADB.GetTransaction();
                try
                {
                    // Passing model.Id as excluirId leaves the edited company out of the count, so
                    // saving it with its own unchanged name is not reported as a duplicate.
                    if (ExisteNombreComercial(model.NombreComercial, model.Id))
                    {
                        ADB.Rollback(transactionAbd);
                        return transaction = new Transaction
                        {
                            Message = "Ya existe una Empresa con este Nombre Comercial."
                        };
                    }
                    if (ExisteRazonSocial(model.RazonSocial, model.Id))
                    {
                        ADB.Rollback(transactionAbd);
                        return transaction = new Transaction
                        {
                            Message = "Ya existe una Empresa con esta Razón Social."
                        };
                    }
                    if (ExisteNit(model.Nit, model.Id))
                    {
                        ADB.Rollback(transactionAbd);
                        return transaction = new Transaction
                        {
                            Message = "Ya existe una Empresa con este Nit."
                        };
                    }

                    // Estado is also written here, so the same call can deactivate or reactivate a
                    // company.
                    var empresaSql = "UPDATE ges_empresas " +
                                     "SET NombreComercial = @NombreComercial, RazonSocial = @RazonSocial, Nit = @Nit, Logo = @Logo," +
                                     "Direccion = @Direccion, Telefono = @Telefono, Correo = @Correo, ParCiudadId = @CiudadId, " +
                                     "ParCajaCompensacionId = @CajaCompensacionId, NotaLegalGeneral = @NotaLegalGeneral, " +
                                     "NotaLegalOC = @NotaLegalOC, NotaLegalOP = @NotaLegalOP, " +
                                     "FechaAniversario = @FechaAniversario, Estado = @Estado, Volumen = @Volumen "+
                                     "WHERE Id = @Id";

                    var parameters = new
                    {
                        model.Id,
                        model.NombreComercial,
                        model.RazonSocial,
                        model.Nit,
                        model.Direccion,
                        model.Telefono,
                        model.Correo,
                        model.CiudadId,
                        model.CajaCompensacionId,
                        Logo = model.LogoPath,
                        model.FechaAniversario,
                        model.NotaLegalGeneral,
                        model.NotaLegalOC,
                        model.NotaLegalOP,
                        model.Volumen,
                        model.Estado
                    };
                    ADB.Update(empresaSql, parameters, transactionAbd);

                    //Se desactivan los representantes para volver a agregarlos
                    var deleteRepresentantesSql =
                        "UPDATE ges_personas_representantes SET Estado = 0 WHERE GesEmpresaId = @EmpresaId";

                    var parametersDeleteRepersentantes = new
                    {
                        EmpresaId = model.Id
                    };

                    // Deactivates every representative link of the company, of all three types,
                    // before the new ones are inserted; old rows stay with Estado 0, and reads
                    // that filter on Estado = 1 see only the new set.
                    ADB.Update(deleteRepresentantesSql, parametersDeleteRepersentantes, transactionAbd);


                    // Same insert as in Crear; each save adds new rows instead of updating the
                    // previous ones.
                    var representanteSql =
                        "INSERT INTO ges_personas_representantes ( GesPersonaId, GesEmpresaId, GenTipoRepresentanteId, UsuarioId, IpAddress) " +
                        "VALUES( @PersonaId, @EmpresaId, @RepresentanteTipoId, @UsuarioId, @IpAddress) ";

                    var parametersRepresentanteLegal = new
                    {
                        PersonaId = model.RepresentanteLegalId,
                        EmpresaId = model.Id,
                        RepresentanteTipoId = RepresentanteTipo.RepresentanteLegal.GetHashCode(),
                        UsuarioId = _sesion.Id,
                        IpAddress = _sesion.IpAddress
                    };

                    ADB.Insert(representanteSql, parametersRepresentanteLegal, transactionAbd);

                    var parametersSuplenteRepresentanteLegal = new
                    {
                        PersonaId = model.SuplenteRepresentanteLegalId,
                        EmpresaId = model.Id,
                        RepresentanteTipoId = RepresentanteTipo.SuplenteRepresentanteLegal.GetHashCode(),
                        UsuarioId = _sesion.Id,
                        IpAddress = _sesion.IpAddress
                    };

                    ADB.Insert(representanteSql, parametersSuplenteRepresentanteLegal, transactionAbd);

                    // Each id in Directores becomes a new active Director row; an empty list
                    // leaves the company with no active directors after the deactivation above.
                    foreach (var personaId in model.Directores)
                    {
                        var parametersMiembrosComite = new
                        {
                            PersonaId = personaId,
                            EmpresaId = model.Id,
                            RepresentanteTipoId = RepresentanteTipo.Director.GetHashCode(),
                            UsuarioId = _sesion.Id,
                            IpAddress = _sesion.IpAddress
                        };
                        ADB.Insert(representanteSql, parametersMiembrosComite, transactionAbd);
                    }

                    //Se desactivan las redes sociales para volver a agregarlos
                    var deleteRedesSocialesSql =
                        "UPDATE ges_empresas_redes_sociales SET Estado = 0 WHERE GesEmpresaId = @EmpresaId";

                    var parametersDeleteRs = new
                    {
                        EmpresaId = model.Id
                    };

                    // Deactivation runs even when RedesSociales is null, so an edit without social
                    // networks leaves the company with none active.
                    ADB.Update(deleteRedesSocialesSql, parametersDeleteRs, transactionAbd);

                    if (model.RedesSociales != null)
                    {
                        foreach (var redSocial in model.RedesSociales)
                        {
                            var redesSocialesSql = "INSERT INTO ges_empresas_redes_sociales(GesEmpresaId , Nombre, " +
                                                   "Url, Logo, UsuarioId) VALUES ( @EmpresaId, @Nombre," +
                                                   "@Url, @Logo, @UsuarioId)";

                            var parametersRedSocial = new
                            {
                                EmpresaId = model.Id,
                                Nombre = redSocial.NombreRedSocial,
                                Logo = redSocial.LogoRedSocialPath,
                                Url = redSocial.UrlRedSocial,
                                UsuarioId = _sesion.Id
                            };

                            var idRedSocial = ADB.Insert(redesSocialesSql, parametersRedSocial, transactionAbd);
                        }
                    }
                    // Commit only after all updates and inserts succeed; Result is not set on
                    // success, only State and Message.
                    ADB.Commit(transactionAbd);
                    transaction.State = TransactionState.Ok;
                    transaction.Message = "Transacción finalizada correctamente.";
                }
                catch (Exception)
                {
                    ADB.Rollback(transactionAbd);
                    throw;
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            return transaction;
        }

        /// <summary>
        /// Listar los directores de una empresa
        /// </summary>
        public Transaction ListarDirectoresPorEmpresa<T>(long empresaId)
        {
            var transaction = new Transaction();
            try
            {
                // Text and Value aliases let T be an option type for a select list, with the
                // person's name shown and the person id as value.
                var sql =
                    "SELECT gp.NombreCompleto AS Text, gp.Id AS Value FROM ges_personas_representantes " +
                    "gpr INNER JOIN ges_personas gp ON gpr.GesPersonaId = gp.Id AND gp.Estado = 1 " +
                    "WHERE gpr.GesEmpresaId = @Id AND gpr.GenTipoRepresentanteId = @TipoDirector AND gpr.Estado = 1";
                var parameters = new
                {
                    Id = empresaId,
                    TipoDirector = RepresentanteTipo.Director.GetHashCode()
                };

                var listEntity = ADB.QueryList<T>(sql, parameters);

                transaction.Result = listEntity;
                transaction.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            return transaction;
        }

        public Transaction ListarRedesSocialesPorEmpresa<T>(long empresaId)
        {
            var transaction = new Transaction();
            try {
                // Wraps the static helper so its exceptions become Message here instead of
                // reaching the caller.
                transaction.Result = ListarRedesSocialesPorEmpresaId<T>(empresaId);

                transaction.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            return transaction;
        }

        /// <summary>
        /// Consultar el logo de empresa por Id
        /// </summary>
        public Transaction ConsultarLogoEmpresa(long id)
        {
            var transaction = new Transaction();
            var conn = new MySqlConnection();
            try
            {
                // Each raw-connection method opens its own connection here and closes it in
                // finally, including when the query throws.
                conn = AccesoBaseDatos.AbrirConexion();
                var sql = "SELECT Logo FROM ges_empresas WHERE Id = @Id";

                using (var command = conn.CreateCommand())
                {
                    command.CommandText = sql;

                    command.Prepare();
                    command.Parameters.AddWithValue("@Id", id);

                    string dataLogo;
                    using (var reader = command.ExecuteReader())
                    {
                        // The reader is mapped to a single string from the Logo column, which
                        // holds the stored path.
                        dataLogo = PPE.Utils.Utils.AutoMapperField<string>(reader, "Logo");
                    }

                    transaction.Result = dataLogo;
                    transaction.State = TransactionState.Ok;
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return transaction;
        }

        /// <summary>
        /// Consultar el id del país de una empresa por Id
        /// </summary>
        public Transaction ConsultarPaisPorId(long id)
        {
            var conn = new MySqlConnection();
            var transaction = new Transaction();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                // INNER JOINs mean that a company whose city, department or country row is missing
                // returns no row.
                var sql = "SELECT pd.ParPaisId AS PaisId FROM ges_empresas ge " +
                          "INNER JOIN par_ciudades pc ON pc.Id = ge.ParCiudadId " +
                          "INNER JOIN par_deptos pd ON pd.Id = pc.ParDeptoId " +
                          "INNER JOIN par_paises pp ON pp.Id = pd.ParPaisId ";


                var where = "WHERE ge.Id = @Id  AND ge.Estado = 1 ";

                // Only the country id is selected, mapped directly to long; inactive companies are
                // filtered out by Estado = 1.
                var paisId = ADB.Query<long>(sql + where, new { Id = id });


                transaction = new Transaction
                {
                    Result = paisId,
                    State = TransactionState.Ok
                };


            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return transaction;
        }
        #endregion

        #region List

        /// <summary>
        /// Paged list of active companies for a data table, with RecordsTotal for paging. When
        /// usuarioId is given, each company also gets Asignado = 1 if that user has an active
        /// assignment to it and 0 otherwise.
        /// </summary>
        public Transaction ListarActivos<T>(RequestDT request, long? usuarioId)
        {
            var transaction = new Transaction();
            var conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();

                // The count and the page query share the same FROM and WHERE text, so RecordsTotal
                // matches the rows the page is taken from.
                var sqlSelectTotalRecords = "SELECT COUNT(*)";
                var sql = $"FROM ges_empresas ge ";
                // A LEFT JOIN keeps every active company in the result whether or not the user is
                // assigned; the user filter sits in the ON clause and not in WHERE.
                if (usuarioId != null)
                    sql +=
                        "LEFT JOIN ges_usuarios_empresas gue ON gue.GesEmpresaId = ge.Id AND gue.GesUsuarioId = @UsuarioId AND gue.Estado = 1";
                var where = "WHERE ge.Estado = 1 ";
                

                var sqlCount = sqlSelectTotalRecords + " " + sql + " " + where;
                int totalRecords;
                using (var commandCount = conn.CreateCommand())
                {
                    commandCount.CommandText = sqlCount;
                    if (usuarioId != null)
                    {
                        commandCount.Prepare();
                        commandCount.Parameters.AddWithValue("@UsuarioId", usuarioId.Value);
                    }
                    // The COUNT(*) scalar is converted to int; with 12 active companies
                    // RecordsTotal becomes 12 even when the page holds only part of them.
                    totalRecords = Convert.ToInt32(commandCount.ExecuteScalar());
                }

                //obtener datos
                var listEntity = new List<T>();

                // When the count is zero the page query is skipped and Result is the empty list.
                if (totalRecords > 0)
                {
                    var sqlSelect = "SELECT ge.Id, ge.NombreComercial AS Nombre ";
                    if (usuarioId != null)
                        sqlSelect += ",CASE WHEN gue.Id IS NULL THEN 0 ELSE 1 END AS Asignado";

                    // Order and limit come from the request object as SQL text and are appended
                    // after WHERE, in that order, as the SQL syntax requires.
                    var sqlLimit = request.SqlLimit;
                    var sqlOrder = request.SqlOrder;
                    var sqlString = sqlSelect + " " + sql + " " + where + " " + sqlOrder + " " + sqlLimit;

                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = sqlString;
                        if (usuarioId != null)
                        {
                            command.Prepare();
                            command.Parameters.AddWithValue("@UsuarioId", usuarioId.Value);
                        }
                        using (var reader = command.ExecuteReader())
                        {
                            listEntity = PPE.Utils.Utils.AutoMapperList<T>(reader);
                        }
                    }
                }
                // Result holds only the current page, while RecordsTotal holds the full count of
                // active companies.
                transaction.Result = listEntity;
                transaction.RecordsTotal = totalRecords;

                transaction.State = TransactionState.Ok;

            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return transaction;
        }

        /// <summary>
        /// Lista las opciones Id y Nombre de las empresas activas
        /// </summary>
        public Transaction ListarOpcionesPorEstadoActivo<T>()
        {
            var transaction = new Transaction();
            var conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();

                var listEntity = new List<T>();
                // Value and Text aliases map each active company to a select-list option, sorted
                // by trade name.
                var sqlString = "SELECT Id AS Value, NombreComercial AS Text FROM ges_empresas WHERE Estado = 1 ORDER BY NombreComercial";
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = sqlString;

                    using (var reader = command.ExecuteReader())
                    {
                        listEntity = PPE.Utils.Utils.AutoMapperList<T>(reader);
                    }
                }
                transaction = new Transaction
                {
                    Result = listEntity,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return transaction;
        }

        /// <summary>
        /// Lista las opciones id y nombre de las empresas activas de una ciudad
        /// </summary>
        public Transaction ListarOpcionesPorCiudadId<T>(long ciudad)
        {
            var transaction = new Transaction();
            try
            {
                // Only active companies of the given city are returned, with no ORDER BY, so the
                // order is not fixed by this query.
                var sqlString = "SELECT Id AS Value, NombreComercial AS Text FROM ges_empresas WHERE ParCiudadId = @Ciudad and Estado = 1";

                var parameters = new
                {
                    Ciudad = ciudad
                };

                var listEntity = ADB.QueryList<T>(sqlString, parameters);
                transaction = new Transaction
                {
                    Result = listEntity,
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
        /// Returns the general legal note of an active company as a string in Result.
        /// </summary>
        public Transaction ConsultarNotaLegalPorId(long id)
        {
            var conn = new MySqlConnection();
            var transaction = new Transaction();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                var sql = "SELECT NotaLegalGeneral FROM ges_empresas ";


                var where = "WHERE Id = @Id AND Estado = 1 ";
                

                var sqlString = sql + " " + where;

                using (var command = conn.CreateCommand())
                {
                    command.CommandText = sqlString;

                    command.Prepare();
                    command.Parameters.AddWithValue("@Id", id);

                    var notaLegal = "";
                    using (var reader = command.ExecuteReader())
                    {
                        // The single column is read by name from the reader; the column name must
                        // match the SELECT text above.
                        notaLegal = PPE.Utils.Utils.AutoMapperField<string>(reader, "NotaLegalGeneral");
                    }

                    transaction = new Transaction
                    {
                        Result = notaLegal,
                        State = TransactionState.Ok
                    };
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return transaction;
        }

        /// <summary>
        /// Same pattern as ConsultarNotaLegalPorId, reading the OC legal note of an active company.
        /// </summary>
        public Transaction ConsultarNotaLegalOcPorId(long empresaId)
        {
            var conn = new MySqlConnection();
            var transaction = new Transaction();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                const string sql = "SELECT NotaLegalOc FROM ges_empresas ";
                const string where = "WHERE Id = @Id AND Estado = 1 ";

                var sqlString = sql + " " + where;
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = sqlString;
                    command.Prepare();
                    command.Parameters.AddWithValue("@Id", empresaId);

                    var notaLegalOc = "";
                    using (var reader = command.ExecuteReader())
                    {
                        notaLegalOc = PPE.Utils.Utils.AutoMapperField<string>(reader, "NotaLegalOc");
                    }

                    transaction = new Transaction
                    {
                        Result = notaLegalOc,
                        State = TransactionState.Ok
                    };
                }
            }
            catch (Exception ex)
            {
                // Stores ex.ToString(), so the message carries the exception type and stack trace,
                // not just the message text that most methods here keep.
                transaction.Message = ex.ToString();
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return transaction;
        }

        /// <summary>
        /// Same pattern as ConsultarNotaLegalOcPorId, reading the OP legal note column.
        /// </summary>
        public Transaction ConsultarNotaLegalOpPorId(long empresaId)
        {
            var conn = new MySqlConnection();
            var transaction = new Transaction();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                const string sql = "SELECT NotaLegalOP FROM ges_empresas ";
                const string where = "WHERE Id = @Id AND Estado = 1 ";

                var sqlString = sql + " " + where;
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = sqlString;
                    command.Prepare();
                    command.Parameters.AddWithValue("@Id", empresaId);

                    var notaLegalOp = "";
                    using (var reader = command.ExecuteReader())
                    {
                        notaLegalOp = PPE.Utils.Utils.AutoMapperField<string>(reader, "NotaLegalOP");
                    }

                    transaction = new Transaction
                    {
                        Result = notaLegalOp,
                        State = TransactionState.Ok
                    };
                }
            }
            catch (Exception ex)
            {
                // As in the OC method, the full exception text is put into Message.
                transaction.Message = ex.ToString();
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return transaction;
        }
        #endregion

        #region Querys

        /// <summary>
        /// Validar si se cumple la cantidad permitida de empresas en el sistema
        /// </summary>
        public static bool ValidarCantidadEmpresasPermitidas()
        {
            var conn = new MySqlConnection();
            try
            {
                // Static and returns a plain bool, so errors reach the caller; the finally block
                // still closes the connection.
                conn = AccesoBaseDatos.AbrirConexion();

                // Reads the allowed number of companies from the first active software
                // configuration row.
                const string sqlEmpresa = "SELECT Empresas FROM par_config_software WHERE Estado = 1 LIMIT 1";
                var totalEmpresa = 0;

                using (var command = conn.CreateCommand())
                {
                    command.CommandText = sqlEmpresa;

                    using (var reader = command.ExecuteReader())
                    {
                        // The Empresas column is mapped to int and compared against the active
                        // company count below.
                        totalEmpresa = PPE.Utils.Utils.AutoMapperField<int>(reader, "Empresas");
                    }
                }

                //TOTAL DE EMPRESAS
                const string sql = "SELECT Count(*) FROM ges_empresas WHERE Estado = 1 LIMIT 1  ";
                long totalEmpresasRegistradas;
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = sql;
                    // The count of active companies is read as a scalar and parsed through its
                    // string form.
                    totalEmpresasRegistradas = int.Parse(command.ExecuteScalar().ToString());
                }

                // Strict comparison: creation is allowed only while the active count is below the
                // limit, so a limit of 3 allows a fourth company only if one of the three becomes
                // inactive.
                return totalEmpresa > totalEmpresasRegistradas;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
        }

        /// <summary>
        /// Counts active companies with exactly this trade name; inactive companies never conflict,
        /// so a name freed by deactivation can be reused.
        /// </summary>
        public static bool ExisteNombreComercial(string nombreComercial, long? excluirId = null)
        {
            var conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                var sql = "SELECT Count(*) FROM ges_empresas WHERE Estado = 1 AND NombreComercial = @NombreComercial";
                // With excluirId set, the company being edited is left out; for example editing
                // company 7, whose name no other active company has, gives a count of 0 and
                // returns false.
                sql = excluirId != null ? $"{sql} AND Id <> @Id" : sql;

                using (var command = conn.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@NombreComercial", nombreComercial);
                    if (excluirId != null)
                        command.Parameters.AddWithValue("@Id", excluirId);

                    // Any count above zero is a duplicate; the value is parsed through its string
                    // form as long.
                    var total = long.Parse(command.ExecuteScalar().ToString());
                    return total > 0;
                }
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
        }

        /// <summary>
        /// Same rule as ExisteNombreComercial, applied to RazonSocial among active companies.
        /// </summary>
        public static bool ExisteRazonSocial(string razonSocial, long? excluirId = null)
        {
            var conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                var sql = "SELECT Count(*) FROM ges_empresas WHERE Estado = 1 AND RazonSocial = @RazonSocial";
                // Adds the Id exclusion only when editing, and binds @Id only in that case.
                sql = excluirId != null ? $"{sql} AND Id <> @Id" : sql;
                int total = 0;
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@RazonSocial", razonSocial);
                    if (excluirId != null)
                        command.Parameters.AddWithValue("@Id", excluirId);

                    total = int.Parse(command.ExecuteScalar().ToString());
                }
                return total > 0;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
        }

        /// <summary>
        /// Same rule again for Nit, so all three identifiers must be unique among active companies.
        /// </summary>
        public static bool ExisteNit(string nit, long? excluirId = null)
        {
            var conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                var sql = "SELECT Count(*) FROM ges_empresas WHERE Estado = 1 AND Nit = @Nit";
                // Without excluirId any active company with this Nit counts as a duplicate.
                sql = excluirId != null ? $"{sql} AND Id <> @Id" : sql;
                int total = 0;
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@Nit", nit);
                    if (excluirId != null)
                        command.Parameters.AddWithValue("@Id", excluirId);

                    total = int.Parse(command.ExecuteScalar().ToString());
                }
                return total > 0;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
        }

        /// <summary>
        /// Obtener el estado booleano del volumen de la empresa
        /// </summary>
        public static bool ConsultarVolumenPorEmpresa(long empresaId)
        {
            // Returns the Volumen flag of an active company as a bool, for callers that branch on
            // it.
            var conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                var sql = "SELECT Volumen FROM ges_empresas WHERE Id = @EmpresaId AND Estado = 1 ";
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@EmpresaId", empresaId);
                    bool volumen;
                    using (var reader = command.ExecuteReader())
                    {
                        // The Volumen column is mapped to bool by the shared field mapper.
                        volumen = PPE.Utils.Utils.AutoMapperField<bool>(reader, "Volumen");
                    }
                    return volumen;
                }
            }
            catch (Exception)
            {
                // Rethrows unchanged, so the caller handles the error while finally still closes
                // the connection.
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
        }

        /// <summary>
        /// Lista de redes sociales que tiene una empresa en particular
        /// </summary>
        public static List<T> ListarRedesSocialesPorEmpresaId<T>(long id)
        {
            // Returns the raw list instead of a Transaction, and exceptions reach the caller;
            // Consultar and ListarRedesSocialesPorEmpresa call it this way.
            try
            {
                // The aliases NombreRedSocial, UrlRedSocial and LogoRedSocialPath match the member
                // names Crear and Editar read from each social network. Only Estado = 1 rows are
                // returned, so after an edit only the newly inserted set appears.
                const string sql = "SELECT t.Id, t.Nombre AS NombreRedSocial, t.Url AS " +
                                   "UrlRedSocial, t.Logo AS LogoRedSocialPath FROM ges_empresas_redes_sociales " +
                                   "t WHERE t.GesEmpresaId = @EmpresaId AND t.Estado = 1";
                var parameters = new
                {
                    EmpresaId = id
                };
                var listEntity = ADB.QueryList<T>(sql, parameters);
                return listEntity;
            }
            catch(Exception)
            {
                throw;
            }
        }
        #endregion
    }
}
