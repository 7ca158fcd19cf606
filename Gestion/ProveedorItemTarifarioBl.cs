/*
 * Lists, reads, creates, edits and toggles the billing tariff items of a supplier, each stored as
 * a row of ges_proveedores_item_tarifario linked to a tariff group and optionally to a quantity
 * range. Every public method builds parameterized SQL, runs it through ADB and wraps the outcome
 * in a Transaction whose State becomes Ok only on success, with any exception's message copied
 * into Message. Crear and Editar first call VerificarItemPorNombre and return its Transaction
 * unchanged when it reports Error. Crear and Editar also read the caller's identity from the
 * session given to the constructor; the other methods do not use it.
 */
using System;
using System.Collections.Generic;
using DAL;
using PPE.Utils;

namespace BL.Gestion
{
    /// <summary>
    /// Keeps no state between calls except the session captured at construction, so one instance
    /// can serve several operations for the same user.
    /// </summary>
    public class ProveedorItemTarifarioBl
    {
        /// <summary>
        /// Crear and Editar read Id, IpAddress and UserAgent from this object for the audit
        /// columns, so an instance built without a session can only list, query, validate and
        /// change state.
        /// </summary>
        private dynamic _sesion;
        public ProveedorItemTarifarioBl(dynamic sesion = null)
        {
            _sesion = sesion;
        }
        /// <summary>
        /// Lista los item tarifario para el proveedor ingresado
        /// </summary>
        /// <param name="id">Id del proveedor relacionado con los item tarifario de facturación</param>
        /// <param name="request">Parametros de conteo </param>
        /// <typeparam name="T">Tipo a retornar</typeparam>
        /// <returns> Lista de item tarifario</returns>
        public Transaction Listar<T>(long id, RequestDT request)
        {
            var transaction = new Transaction();
            // The search text from the grid request; an empty or null value leaves the name filter
            // out entirely.
            var busqueda = request.search.value;
            var columnas = String.Empty;
            // The FROM/WHERE part is kept separate so the same joins and filters feed both the
            // page query and the count query below. The left join on quantity ranges keeps items
            // with no range.
            var filtros =
                "from ges_proveedores_item_tarifario gpi join ges_proveedores_grupo_tarifario gpgt on gpgt.id = gpi.GesProveedorGrupoTarifarioId left join par_tipos_rangos_cantidades ptrc on ptrc.id = gpi.ParTiposRangosCantidadesId " +
                "WHERE gpi.GesProveedorId = @ProveedorId ";

            // The filter matches either the item name or its group name against the same @Search
            // pattern.
            if (!string.IsNullOrEmpty(busqueda))
            {
                filtros = $"{filtros} {" AND (gpi.Nombre LIKE @Search || gpgt.Nombre LIKE @Search) "} ";
            }

            // Maps the grid's column names to their SQL sources, e.g. an order on GrupoTarifario
            // becomes an order on gpgt.Nombre, since those columns are aliases.
            columnas = request.SqlOrder
                .Replace("GrupoTarifario", "gpgt.Nombre")
                .Replace("RangoCantidad", "ptrc.Nombre");

            // Items without a quantity range come back with RangoCantidad set to 'No aplica'
            // through IFNULL rather than null.
            string strSql = "SELECT gpi.Id, gpi.Nombre, " +
                "   gpi.ValorUnitario, " +
                "   gpgt.Nombre as GrupoTarifario, " +
                "   IFNULL(ptrc.Nombre, 'No aplica') as RangoCantidad, " +
                "   gpi.Estado as Estado " + filtros + columnas + " " + request.SqlLimit;
            
            try
            {
                // Search is wrapped in wildcards, so "agua" becomes "%agua%" and matches any name
                // containing it. When the search box is empty the pattern is unused because the
                // filter was not appended.
                var cmdParams = new 
                {
                    Search = "%" + busqueda + "%",
                    ProveedorId = id
                };

                // Counts with the same filters but without ordering or limit, giving the number of
                // matching rows across all pages.
                var queryFiltered = $"{"Select count(*) "} {filtros}";
                int recordsFiltered = DAL.ADB.Query<int>(queryFiltered, cmdParams);
                IEnumerable<T> proveedores = DAL.ADB.QueryList<T>(strSql, cmdParams);
                
                transaction.State = TransactionState.Ok;
                transaction.Result = proveedores;
                // The filtered count is what the grid receives as its total.
                transaction.RecordsTotal = recordsFiltered;
            }
            catch (Exception e)
            {
                // On failure State is not set to Ok, so the caller sees the error only through
                // Message.
                transaction.Message = e.Message;
            }

            return transaction;
        }
        /// <summary>
        /// Consulta un item tarifario por id
        /// </summary>
        /// <param name="id">Id del item tarifario para consultar</param>
        /// <typeparam name="T">Tipo a retornar</typeparam>
        /// <returns> Detalle de item tarifario</returns>
        public Transaction ConsultarPorId<T>(long id)
        {
            // ConsultarPorId aliases the foreign-key columns to ProveedorId, RangoCantidadId and
            // GrupoTarifarioId, the names Crear and Editar read from their model.
            var transaction = new Transaction();
            try
            {
                string sqlQuery = "SELECT id, " +
                        "   GesProveedorId as ProveedorId, " +
                        "   Nombre, " +
			            "   valorUnitario, " +
			            "   ParTiposRangosCantidadesId as RangoCantidadId, " +
                        "  GesProveedorGrupoTarifarioId as GrupoTarifarioId, " +
                        "  Estado "+
                        "FROM ges_proveedores_item_tarifario " +
                        "WHERE id = @Id";

                var cmdParams = new
                {
                    Id=id
                };
                T result = ADB.Query<T>(sqlQuery, cmdParams);
                // For a reference type T with no matching row, the Transaction is returned with no
                // Result, no Message and State left at its default.
                if (result == null)
                {
                    return transaction;
                }
            
                transaction.Result = result;
                transaction.State = TransactionState.Ok;
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }

            return transaction;
        }
        /// <summary>
        /// Crea un item tarifario del proveedor ingresado
        /// </summary>
        /// <param name="model">Parametros de creación del proveedor </param>
        /// <returns> Transaccion que indica si fue guardado exitosamente </returns>
        public Transaction Crear(dynamic model)
            {
                // The duplicate-name check runs before the insert, and its Transaction is returned
                // as-is, so its message reaches the caller.
                var transaction = new Transaction();
                // Validar si existe un item con el mismo nombre
                var vTransaction = VerificarItemPorNombre(model.Nombre, model.GrupoTarifarioId, model.ProveedorId);
                // Only an explicit Error state stops the save; the check sets Error only when a
                // matching active item exists.
                if (vTransaction.State == TransactionState.Error)
                {
                    return vTransaction;
                }
                try
                {
                    // FechaHora is filled by the database's CURDATE(), so it holds the date
                    // without a time of day.
                    string sqlCreate = "INSERT INTO ges_proveedores_item_tarifario " +
                    "(GesProveedorGrupoTarifarioId, "+
                    "Nombre, " +
                    "ValorUnitario, " +
                    "ParTiposRangosCantidadesId, " +
                    "IpAddress,"+
                    "UserAgent, "+
                    "FechaHora, "+
                    "Usuarioid, " +
                    "GesProveedorId" +
                    ") " +
                    "VALUES " +
                    "(@GesProveedorGrupoTarifarioId, " +
                    "@Nombre, " +
                    "@ValorUnitario, " +
                    "@ParTiposRangosCantidadesId, " +
                    "@IpAddress, " +
                    "@UserAgent, " +
                    "CURDATE(), "+
                    "@SesionId, " +
                    "@ProveedorId )";
                    // A range id of 0 means the item has no quantity range and is stored as NULL;
                    // e.g. 0 becomes null while 5 stays 5.
                    var rangoCantidadId = model.RangoCantidadId == 0 ? (long?) null : model.RangoCantidadId;
                    var cmdParamsCreate = new
                    {
                        GesProveedorGrupoTarifarioId = model.GrupoTarifarioId,
                        Nombre = model.Nombre,
                        ValorUnitario = model.ValorUnitario,
                        ParTiposRangosCantidadesId = rangoCantidadId,
                        ProveedorId = model.ProveedorId,
                        SesionId = _sesion.Id,
                        IpAddress = _sesion.IpAddress,
                        UserAgent = _sesion.UserAgent,
                    };
                    // Any exception from the insert skips the Ok state below and lands in the
                    // catch.
                    ADB.Insert(sqlCreate, cmdParamsCreate);
                    
                    transaction.State = TransactionState.Ok;
                    transaction.Message = "Item tarifario creado exitosamente";

                }
                catch (Exception e)
                {
                    transaction.Message = e.Message;
                }

                return transaction;

            }
        /// <summary>
        /// Edita un item tarifario del proveedor ingresado
        /// </summary>
        /// <param name="model">Id del item tarifario para editar</param>
        /// <returns> Transaccion que indica si fue actualizado exitosamente </returns>
        public Transaction Editar(dynamic model)
        {
            var transaction = new Transaction();
            // Passing model.Id makes the check ignore this same row, so saving an item under its
            // unchanged name does not count as a duplicate.
            var vTransaction = VerificarItemPorNombre(model.Nombre, model.GrupoTarifarioId,
                model.ProveedorId,
                model.Id);
            if (vTransaction.State == TransactionState.Error)
            {
                return vTransaction;
            }
            try
            {
                // The update leaves GesProveedorId, Estado and FechaHora as stored, so an item
                // cannot move to another supplier through this method.
                string sqlUpdate = "UPDATE ges_proveedores_item_tarifario " +
                                   "SET " +
                                   "GesProveedorGrupoTarifarioId = @GesProveedorGrupoTarifarioId, " +
                                   "Nombre = @Nombre, " +
                                   "ValorUnitario = @ValorUnitario, " +
                                   "ParTiposRangosCantidadesId = @ParTiposRangosCantidadesId, " +
                                   "IpAddress = @IpAddress, " +
                                   "UserAgent = @UserAgent, "+
                                   "Usuarioid = @SesionId " +
                                   " WHERE Id = @Id ";
                // Same rule as in Crear: range id 0 is written as NULL.
                var rangoCantidadId = model.RangoCantidadId == 0 ? (long?) null : model.RangoCantidadId;

                var cmdParamsUpdate = new
                {
                    Id = model.Id,
                    GesProveedorGrupoTarifarioId = model.GrupoTarifarioId,
                    Nombre = model.Nombre,
                    ValorUnitario = model.ValorUnitario,
                    ParTiposRangosCantidadesId = rangoCantidadId,
                    SesionId = _sesion.Id,
                    IpAddress = _sesion.IpAddress,
                    UserAgent = _sesion.UserAgent,
                };
                int res = ADB.Update(sqlUpdate, cmdParamsUpdate);
                // Zero affected rows, e.g. an Id that does not exist, leaves State not Ok and
                // reports a failure message.
                if (res > 0)
                {
                    transaction.Message = "Edición de item tarifario exitoso";
                    transaction.State = TransactionState.Ok;
                }
                else
                {
                    transaction.Message = "No fue posible actualizar el item seleccionada";
                }
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }

            return transaction;

        }
        /// <summary>
        /// Valida si existe un item tarifario con el nombre ingresado por actualizar o crear
        /// </summary>
        /// <param name="nombre">Nombre del item tarifario a validar</param>
        /// <param name="grupoId">Grupo del item tarifario a validar</param>
        /// <param name="proveedorId">Proveedor del item tarifario a validar</param>
        /// <param name="id">Id del item tarifario al editar</param>
        /// <returns> Transaccion que indica si existe el nombre </returns>
        public Transaction VerificarItemPorNombre(string nombre,long grupoId,long proveedorId, long id =0)
        {
            var transaction = new Transaction();
            // Only active rows (Estado = 1) are counted, so a name used by a deactivated item in
            // the same group and supplier can be reused.
            string strSql = "select count(*) from ges_proveedores_item_tarifario gp where gp.Nombre = @Nombre and gp.GesProveedorGrupoTarifarioId = @GrupoId And gp.GesProveedorId = @ProveedorId  And Estado = 1";
            // With id 7 the query gains "AND ID <> 7", excluding the item being edited; the
            // default 0 means a new item and adds no exclusion.
            if (id != 0)
            {
                strSql = $"{strSql} {" AND ID <> @Id"}";
            }
            try
            {
                // Id is always bound; when the exclusion clause was not added it is simply unused
                // by the query.
                var cmdParams = new
                {
                    Nombre = nombre,
                    GrupoId = grupoId,
                    ProveedorId = proveedorId,
                    Id = id,
                };

                int existe = ADB.Query<int>(strSql, cmdParams);
                // Any count above zero blocks the save, e.g. one active item named "Flete" in
                // group 3 for supplier 12 blocks another "Flete" there.
                if (existe > 0)
                {
                    transaction.Message =
                        "Ya fue registrado un item tarifario con el nombre diligenciado para el grupo seleccionado";
                    transaction.State = TransactionState.Error;
                    return transaction;
                }
                // Ok here means the name is free; callers treat anything other than Error as
                // permission to continue.
                transaction.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                // When the query throws, State is not set to Error, so Crear and Editar continue
                // to their own save.
                transaction.Message = ex.Message;
            }
            return transaction;
        }
        /// <summary>
        /// Edita el estado de un item tarifario del proveedor ingresado
        /// </summary>
        /// <param name="id">Id del item tarifario para editar</param>
        /// <param name="estado">Estado del item tarifario</param>
        /// <returns> Transaccion que indica si fue actualizado exitosamente </returns>
        public Transaction ModificarEstado(long id, bool estado)
        {
            var transaction = new Transaction();
            // ModificarEstado changes only the Estado column and does not run the duplicate-name
            // check or touch the audit columns.
            string strSql = $"UPDATE ges_proveedores_item_tarifario SET Estado = @Estado WHERE Id = @Id";

            var cmdParams = new
            {
                Id = id,
                Estado = estado ? 1 : 0
            };

            try
            {
                // The flag is written as 1 or 0, matching the Estado = 1 test used for active
                // items in VerificarItemPorNombre.
                int res = ADB.Update(strSql, cmdParams);
                // No affected rows, such as an unknown id, yields a Transaction that is not Ok
                // with a failure message.
                if (res > 0)
                {
                    transaction.Message = "Edición de item tarifario exitoso";
                    transaction.State = TransactionState.Ok;
                }
                else
                {
                    transaction.Message = "No fue posible actualizar el item seleccionada";
                }
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }

            return transaction;
        }
    }
}
