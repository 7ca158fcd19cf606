/*
 * Reads and updates budget advances (pro_presupuestos_anticipos) through the ADB data layer and
 * wraps most results in a Transaction for the caller. Listar runs a filtered count first and only
 * fetches the ordered, limited page when that count is positive. Crear moves an approved advance
 * to disbursed inside one database transaction: it inserts the disbursement, updates the advance,
 * adds a history row, and commits only after all three succeed. The static helpers read an
 * advance's state or net value, or change its state plus history under a transaction the caller
 * owns. The instance methods read the session's Id, so they need a session object that exposes Id.
 */
using System;
using System.Collections.Generic;
using DAL;
using PPE.Utils;

namespace BL.Produccion
{
    public class AnticipoBl
    {
        /// <summary>
        /// Dynamic session passed to the constructor; its Id is bound at runtime, so a null session
        /// or one without Id fails only when a method reads it.
        /// </summary>
        private dynamic _sesion;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sesion"></param>
        public AnticipoBl(object sesion = null)
        {
            _sesion = sesion;
        }

        /// <summary>
        /// Listado de Anticipos
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="request"></param>
        /// <returns></returns>
        public Transaction Listar<T>(long? estadoAnticipoId, RequestDT request)
        {
            // Errors never escape this method: the catch only fills Message, so a failed call
            // returns a Transaction whose State was never set to Ok.
            Transaction tran = new Transaction();
            try
            {
                // Criterios de Búsqueda
                string sqlCount = "SELECT DISTINCT COUNT(1) AS Total ";
                // Shared by the count and page queries so both see the same rows; the joins to
                // ges_usuarios_empresas and ges_usuarios_clientes keep only advances whose
                // registering user is linked to the budget's company and to its client.
                string sqlFrom =
                    "FROM pro_presupuestos_anticipos ppa " +
                        "INNER JOIN pro_presupuestos pp " +
                            "ON pp.Id = ppa.ProPresupuestoId " +
                        "INNER JOIN gen_anticipos_formas_pagos gafp " +
                            "ON gafp.Id = ppa.GenAnticipoFormaPagoId " +
                        "INNER JOIN gen_estados_anticipos gea " +
                            "ON gea.Id = ppa.GenAnticipoEstadoId " +
                        "INNER JOIN ges_usuarios gu " +
                            "ON gu.Id = ppa.GesUsuarioId " +
                        "INNER JOIN ges_personas gpe " +
                            "ON gpe.Id = gu.GesPersonaId " +
                        "INNER JOIN ges_usuarios_empresas gue " +
                            "ON gue.GesUsuarioId = gu.Id " +
                            "AND gue.GesEmpresaId = pp.GesEmpresaId " +
                        "INNER JOIN ges_usuarios_clientes guc " +
                            "ON guc.GesUsuarioId = gu.Id " +
                            "AND guc.GesClienteId = pp.GesClienteId ";

                // Criterios
                string sqlWhere = " ";
                // Only rows with Estado = 1 are listed; a null estadoAnticipoId means every
                // advance state, otherwise only that GenAnticipoEstadoId.
                if (estadoAnticipoId == null)
                {
                    sqlWhere = "WHERE ppa.Estado = 1 ";
                }
                else
                {
                    sqlWhere = "WHERE ppa.Estado = 1 AND ppa.GenAnticipoEstadoId = @EstadoAnticipoId ";
                }

                // An empty or null search adds no text filter; otherwise the same @Search pattern
                // is tested against id, budget, version, user name, observation, payment form and
                // state name.
                var textSearch = request.search.value;
                if (!string.IsNullOrEmpty(textSearch))
                    sqlWhere +=
                        "AND ( " +
                            "ppa.Id LIKE @Search " +
                            "OR ppa.ProPresupuestoId LIKE @Search " +
                            "OR ppa.ProPresupuestoVersionId LIKE @Search " +
                            "OR gpe.NombreCompleto LIKE @Search " +
                            "OR ppa.Observacion LIKE @Search " +
                            "OR gafp.Nombre LIKE @Search " +
                            "OR gea.Nombre LIKE @Search " +
                        ") ";

                // Sql para contar los registros filtrados
                string sqlWhereCount = sqlCount + " " + sqlFrom + " " + sqlWhere;

                // Search is wrapped for a contains match, e.g. "12" becomes "%12%", which also
                // matches ids such as 120 or 312; one object feeds both queries.
                var objWhere = new { _sesion.Id, Search = "%" + textSearch + "%", EstadoAnticipoId = estadoAnticipoId };

                // The count runs first; when it is 0 the page query is skipped and an empty list
                // is returned with RecordsTotal 0.
                var totalFilter = ADB.Query<int>(sqlWhereCount, objWhere);
                var list = new List<T>();
                // The page query reuses sqlFrom and sqlWhere unchanged, so the page and the count
                // apply the same filters.
                if (totalFilter > 0)
                {
                    // Sql para consultar los registros filtrados
                    var sql = "SELECT DISTINCT " +
                            "ppa.Id AS Id, ppa.ProPresupuestoId AS PresupuestoId, " +
                            "ppa.ProPresupuestoVersionId AS VersionPresupuesto, " +
                            "gpe.NombreCompleto AS UsuarioRegistro, " +
                            "ppa.Observacion as RazonSolicitud, " +
                            "DATE_FORMAT(ppa.FechaCreacion, '%d/%m/%Y') AS FechaRegistro, " +
                            "DATE_FORMAT(ppa.FechaEsperaAnticipo, '%d/%m/%Y') AS FechaAnticipo, " +
                            "DATE_FORMAT(ppa.FechaLegalizacion, '%d/%m/%Y') AS FechaLegalizacionAnticipo, " +
                            "gafp.Nombre AS FormaPago, " +
                            "gea.Nombre AS Estado, " +
                            "ppa.ValorTotalNeto AS TotalAnticipo, " +
                            "ppa.ValorDesembolsado AS TotalDesembolsado, " +
                            "ppa.ValorLegalizado AS TotalLegalizado ";

                    // SqlLimit and SqlOrder come from the request as ready SQL text and are
                    // appended after the WHERE clause in that order, ORDER BY before LIMIT.
                    var limit = request.SqlLimit;
                    var order = request.SqlOrder;
                    var sqlWhereList = sql + " " + sqlFrom + " " + sqlWhere + " " + order + " " + limit;

                    // Column aliases such as PresupuestoId, FechaRegistro and TotalAnticipo must
                    // match T's property names for the mapping to fill them; dates arrive as
                    // day/month/year text.
                    list = ADB.QueryList<T>(sqlWhereList, objWhere);
                }

                tran.Result = list;
                // RecordsTotal holds the filtered count, not the count of all advances.
                tran.RecordsTotal = totalFilter;
                tran.State = TransactionState.Ok;
            }
            catch (Exception exc)
            {
                tran.Message = exc.Message;
            }

            return tran;
        }

        /// <summary>
        /// Crear anticipo
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="model"></param>
        /// <returns></returns>
        public Transaction Crear<T>(dynamic model)
        {
            // Every later write passes this tr, and each exit path either commits it or rolls it
            // back.
            object tr = ADB.GetTransaction();
            Transaction tran = new Transaction();
            try
            {
                // The disbursed amount is always the advance's full ValorTotalNeto, so a single
                // disbursement covers the whole advance. If the lookup fails,
                // ConsultarValorAnticipo rethrows and the catch below rolls back.
                decimal id = ConsultarValorAnticipo(model.Id);

                // The state is read outside tr; if that read fails it returns 0 instead of
                // throwing, and 0 is then compared with Aprobado.
                var anticipoEstadoId = ConsultarEstadoAnticipo(model.Id);
                // The enum's GetHashCode is what is stored and compared as the numeric state id,
                // here and in the writes below.
                if (anticipoEstadoId == PresupuestoItemAnticipoBl.TipoEstadoAnticipo.Aprobado.GetHashCode())
                {
                    // Insert Desembolsado
                    var sql = "INSERT INTO pro_presupuestos_anticipos_desembolsos " +
                        "(ProPresupuestoAnticipoId, GenAnticipoFormaPagoId, Observaciones, " +
                        " ValorDesembolsado, UsuarioId, Estado, FechaDesembolso) " +
                        " VALUES (@ProPresupuestoAnticipoId, @GenAnticipoFormaPagoId, @Observaciones, " +
                        "@ValorDesembolsado, @UsuarioId, @Estado, STR_TO_DATE(@FechaDesembolso, '%d/%m/%Y'))";

                    // FechaDesembolso is expected as a day/month/year string, since STR_TO_DATE
                    // parses it with '%d/%m/%Y'; the disbursed value is the net amount held in id.
                    var obj = new
                    {
                        ProPresupuestoAnticipoId = model.Id,
                        GenAnticipoFormaPagoId = model.FormaPagoId,
                        Observaciones = model.Observaciones,
                        FechaDesembolso = model.FechaDesembolso,
                        ValorDesembolsado = id,
                        UsuarioId = _sesion.Id,
                        Estado = 1
                    };

                    // A non-positive result from Insert is treated as a failed insert, which rolls
                    // back and returns at once.
                    var idEstado = ADB.Insert(sql, obj, tr);
                    if (idEstado > 0)
                    {
                        // The advance gets the same amount as its ValorDesembolsado and its state
                        // moves to Desembolsado in the same transaction as the disbursement row.
                        var sqlProPresupuestoAnticipo = "UPDATE pro_presupuestos_anticipos SET ValorDesembolsado = @ValorDesembolsado, " +
                        "GenAnticipoEstadoId = @GenAnticipoEstadoId WHERE Id = @IdAnticipo";
                        var objProPresupuestoAnticipo = new
                        {
                            ValorDesembolsado = id,
                            GenAnticipoEstadoId = PresupuestoItemAnticipoBl.TipoEstadoAnticipo.Desembolsado.GetHashCode(),
                            IdAnticipo = model.Id,
                        };

                        var idProPresupuestoAnticipo = ADB.Update(sqlProPresupuestoAnticipo, objProPresupuestoAnticipo, tr);
                    }
                    else
                    {
                        tran.State = TransactionState.Error;
                        tran.Message = "ERROR AL REGISTRAR EL DESEMBOLSO DEL ANTICIPO";
                        ADB.Rollback(tr);
                        return tran;
                    }

                    // This history insert runs only after the disbursement insert succeeded,
                    // and reuses the same tr.
                    var sqlHistorico = "INSERT INTO pro_presupuestos_anticipos_historicos (ProAnticipoId, " +
                         "GesUsuarioId, GenEstadoAnticipoId, UsuarioId, Estado) " +
                         " VALUES (@ProAnticipoId, @GesUsuarioId, @GenEstadoAnticipoId, @UsuarioId, @Estado)";

                    var objHistorico = new
                    {
                        ProAnticipoId = model.Id,
                        GesUsuarioId = _sesion.Id,
                        GenEstadoAnticipoId = PresupuestoItemAnticipoBl.TipoEstadoAnticipo.Desembolsado.GetHashCode(),
                        UsuarioId = _sesion.Id,
                        Estado = 1
                    };

                    var idInsertHistorico = ADB.Insert(sqlHistorico, objHistorico, tr);
                    if (idInsertHistorico > 0)
                    {
                        // A new Transaction replaces tran, and its Result is the disbursed amount,
                        // not the new row's id.
                        tran = new Transaction
                        {
                            Message = "Se ha generado el anticipo # ",
                            State = TransactionState.Ok,
                            Result = id
                        };
                        // Commit happens only here, after the disbursement, the update and the
                        // history row are all written.
                        ADB.Commit(tr);
                    }
                    else
                    {
                        tran.State = TransactionState.Error;
                        tran.Message = "ERROR AL REGISTRAR EL HISTORICO DEL ANTICIPO";
                        ADB.Rollback(tr);
                    }
                }
                else
                {
                    // Any state other than Aprobado, including the 0 returned when the state read
                    // fails, ends here with no writes and a rollback.
                    tran.State = TransactionState.Error;
                    tran.Message = "ERROR AL REGISTRAR EL ANTICIPO, EL ESTADO DEL PRESUPUESTO NO ESTÁ EN ESTADO: APROBADO POR CLIENTE O EN ORDENACIÓN";
                    ADB.Rollback(tr);
                }
            }
            catch (Exception exc)
            {
                // The message is set and tr rolled back before rethrowing, so the caller gets the
                // exception and no Transaction.
                tran.Message = exc.Message;
                ADB.Rollback(tr);
                throw;
            }

            return tran;
        }

        /// <summary>
        /// Verificar estado del Anticipo
        /// </summary>
        /// <param name="anticipoId"></param>
        /// <returns></returns>
        public static long ConsultarEstadoAnticipo(long anticipoId)
        {
            // tran only collects the error text and is never returned, so a failed query gives 0
            // to the caller.
            Transaction tran = new Transaction();
            long resultado = 0;
            try
            {
                var sqlProyectos = "SELECT ppa.GenAnticipoEstadoId ";
                var sqlFromProyectos = "FROM pro_presupuestos_anticipos ppa ";
                var sqlWhereProyectos = "WHERE ppa.Id = @AnticipoId ";

                var sqlGetProyectos = sqlProyectos + " " + sqlFromProyectos + " " + sqlWhereProyectos + " ";
                var resultProyectos = new { AnticipoId = anticipoId };

                // The query runs without a transaction, so it does not see uncommitted changes
                // made under another open tr.
                resultado = ADB.Query<long>(sqlGetProyectos, resultProyectos);
            }
            catch (Exception exc)
            {
                tran.Message = exc.Message;
            }

            return resultado;
        }

        /// <summary>
        /// Verificar valor del Anticipo
        /// </summary>
        /// <param name="anticipoId"></param>
        /// <returns></returns>
        public static decimal ConsultarValorAnticipo(long anticipoId)
        {
            // Crear relies on this method for the amount it disburses.
            Transaction tran = new Transaction();
            decimal resultado = 0;
            try
            {
                var sqlProyectos = "SELECT ppa.ValorTotalNeto ";
                var sqlFromProyectos = "FROM pro_presupuestos_anticipos ppa ";
                var sqlWhereProyectos = "WHERE ppa.Id = @AnticipoId ";

                var sqlGetProyectos = sqlProyectos + " " + sqlFromProyectos + " " + sqlWhereProyectos + " ";
                var resultProyectos = new { AnticipoId = anticipoId };

                // Unlike ConsultarEstadoAnticipo, errors propagate to the caller.
                resultado = ADB.Query<decimal>(sqlGetProyectos, resultProyectos);
            }
            catch (Exception exc)
            {
                tran.Message = exc.Message;
                throw;
            }

            return resultado;
        }

        /// <summary>
        /// Actualizar estado anticipo.
        /// </summary>
        /// <param name="anticipoId"></param>
        /// <param name="anticipoEstado"></param>
        /// <param name="sesion"></param>
        /// <param name="tr"></param>
        /// <returns></returns>
        public static long? CambiarEstadoAnticipo(long anticipoId, PresupuestoItemAnticipoBl.TipoEstadoAnticipo anticipoEstado, dynamic sesion, object tr)
        {
            // Writes inside the caller's tr and never commits or rolls back, so the caller owns
            // both; exceptions are rethrown unchanged.
            long? idEstadoAnticipo = null;
            try
            {
                #region Actualizar Estado Anticipo.

                // The state update runs first, then the history row records the same state id and
                // the session user as both GesUsuarioId and UsuarioId.
                var sqlUpdate = "UPDATE pro_presupuestos_anticipos SET GenAnticipoEstadoId = @GenAnticipoEstadoId WHERE Id = @IdAnticipo";

                var objUpdate = new
                {
                    GenAnticipoEstadoId = anticipoEstado.GetHashCode(),
                    IdAnticipo = anticipoId,
                };

                var idUpdate = ADB.Update(sqlUpdate, objUpdate, tr);

                #endregion

                #region Insert Estado Historico
                var sql = "INSERT INTO pro_presupuestos_anticipos_historicos (ProAnticipoId, " +
                     "GesUsuarioId, GenEstadoAnticipoId, UsuarioId, Estado) " +
                     " VALUES (@ProAnticipoId, @GesUsuarioId, @GenEstadoAnticipoId, @UsuarioId, @Estado)";

                var obj = new
                {
                    ProAnticipoId = anticipoId,
                    GesUsuarioId = sesion.Id,
                    GenEstadoAnticipoId = anticipoEstado.GetHashCode(),
                    UsuarioId = sesion.Id,
                    Estado = 1
                };

                // The return value is the history insert's id, so null is returned only when an
                // exception is thrown before this assignment; the update's result is not returned.
                idEstadoAnticipo = ADB.Insert(sql, obj, tr);
                #endregion
            }
            catch (Exception)
            {

                throw;
            }

            return idEstadoAnticipo;
        }

        /// <summary>
        /// Verificar estado 
        /// </summary>
        /// <param name="anticipoId"></param>
        /// <returns></returns>
        public static long ConsultarEstadoAnticipoId(long anticipoId)
        {
            // Same lookup as ConsultarEstadoAnticipo, but errors reach the caller instead of
            // becoming 0, and LIMIT 1 keeps the query to a single row.
            try
            {
                string sql = "SELECT GenAnticipoEstadoId AS AnticipoEstadoId FROM pro_presupuestos_anticipos WHERE Id = @AnticipoId LIMIT 1";

                var obj = new { AnticipoId = anticipoId };

                return ADB.Query<long>(sql, obj);
            }
            catch
            {

                throw;
            }
        }

        /// <summary>
        /// Consultar Correo Anticipo
        /// </summary>
        /// <param name="anticipoId"></param>
        /// <returns></returns>
        public Transaction ConsultarCorreo(long anticipoId)
        {
            // Looks up the email of the user who registered the advance: the employee's corporate
            // email first, then the personal email.
            Transaction tran = new Transaction();
            try
            {
                // ges_empleados is LEFT JOINed, so a user with no employee row still matches and
                // CorreoEmpresarial comes back null.
                var sqlProveedores =
                "SELECT gem.CorreoEmpresarial AS CorreoEmpresarial " +
                "FROM ges_usuarios u " +
                    "INNER JOIN ges_personas p " +
                        "ON p.Id = u.GesPersonaId " +
                    "INNER JOIN pro_presupuestos_anticipos ppa " +
                        "ON ppa.GesUsuarioId = u.Id " +
                    "LEFT JOIN ges_empleados gem " +
                        "ON gem.GesPersonaId = p.Id " +
                "WHERE ppa.Id = @Id " +
                "LIMIT 1";
                var resultProveedores = new { Id = anticipoId };
                string result = ADB.Query<string>(sqlProveedores, resultProveedores);
                // Null here covers a missing employee row, a null corporate email or, as the ADB
                // call reports it, no matching advance; a second query then reads
                // ges_personas.Correo.
                if (result == null)
                {
                    var sqlProveedores2 =
                    "SELECT p.Correo AS CorreoPersonal " +
                    "FROM ges_usuarios u " +
                        "INNER JOIN ges_personas p " +
                            "ON p.Id = u.GesPersonaId " +
                        "INNER JOIN pro_presupuestos_anticipos ppa " +
                            "ON ppa.GesUsuarioId = u.Id " +
                        "LEFT JOIN ges_empleados gem " +
                            "ON gem.GesPersonaId = p.Id " +
                    "WHERE ppa.Id = @Id " +
                    "LIMIT 1";
                    var resultProveedores2 = new { Id = anticipoId };
                    result = ADB.Query<string>(sqlProveedores2, resultProveedores2);
                }

                // Result can still be null when neither email exists, and State is Ok in that
                // case.
                tran.Result = result;
                tran.State = TransactionState.Ok;
            }
            catch (Exception exc)
            {
                tran.Message = exc.Message;
            }

            return tran;
        }

        /// <summary>
        /// Del Listado de Estado de Anticipos
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public Transaction ListarEstadosAnticipos<T>()
        {
            var tran = new Transaction();
            try
            {
                // Only active states (Estado = 1) are returned, as Value/Text pairs taken from Id
                // and Nombre, so T needs Value and Text properties.
                string sql =
                    "SELECT DISTINCT " +
                        "gea.Id AS Value, " +
                        "gea.Nombre AS Text " +
                    "FROM gen_estados_anticipos gea " +
                    "WHERE gea.Estado = 1 ";
                // Reading _sesion.Id here means a missing session fails this call and the catch
                // turns it into Message.
                var obj = new { _sesion.Id };

                var list = new List<T>();
                list = ADB.QueryList<T>(sql, obj);
                // On success tran is replaced by a new Transaction; on failure the original one is
                // returned with only Message set.
                tran = new Transaction
                {
                    Result = list,
                    State = TransactionState.Ok
                };
            }
            catch (Exception exc)
            {
                tran.Message = exc.Message;
            }

            return tran;
        }
    }
}
