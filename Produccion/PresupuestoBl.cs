/*
 * Creates budgets (presupuestos) and quotations in MySQL, edits their headers, recomputes their
 * money totals from their items, and answers lookups and option lists about them. The instance
 * methods return a Transaction whose State, Message and Result the caller reads, and they catch
 * exceptions into Message; the static helpers let exceptions reach their caller. A
 * pro_presupuestos header points at its current row in pro_presupuestos_versiones through
 * ProPresupuestoVersionId, and most version-scoped reads start from that id. CalcularTotal reads
 * item sums, the header's commission settings, the active tax rows and the factoring, then writes
 * one identical set of figures to the header and to the given version row.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using PPE.Utils;
using DAL;
using BL.Gestion;
using MySql.Data.MySqlClient;

#endregion

namespace BL.Produccion
{
    /// <summary>
    /// Instances hold only the caller's session. The static helpers need no instance, and the
    /// instance methods call them to read state, lock, version and totals before they write.
    /// </summary>
    public class PresupuestoBl
    {
        /// <summary>
        /// Declared dynamic, so its Id member is looked up at run time. Crear and Editar read
        /// _sesion.Id for the GesUsuarioId and UsuarioId audit columns, and cancelarPPTO passes the
        /// whole object on to PresupuestoVersionBl.CrearInterna.
        /// </summary>
        private readonly dynamic _sesion;

		/// <summary>
		/// The session defaults to null, which is enough for the read-only methods. In Crear and
		/// Editar, _sesion.Id is read inside the inner try, so a null session there throws a
		/// runtime binder exception. That exception rolls the transaction back and its message ends
		/// up in the returned Transaction.
		/// </summary>
		public PresupuestoBl(object sesion = null)
        {
         	this._sesion = sesion;
        }

        #region resources Enumerados

        /// <summary>
        /// The numbers are the ids stored in GenEstadoPresupuestoId, because the queries compare
        /// that column with these values. GetHashCode on an int-backed enum member gives its
        /// numeric value. Renumbering a member changes which rows match. cancelarPPTO writes 15,
        /// and ListarOpcionesPorOrdenTrabajo uses the literal list 1, 2, 3, 5, 7, 21. These are the
        /// numbers of Cancelado and of InicialsinAprobar, PendienteDeAprobacion,
        /// PendienteDeAprobacionCliente, AprobadoPorCliente, EnOrdenacion and
        /// ParcialmenteFacturado.
        /// </summary>
        public enum EstadoPresupuesto
        {
            InicialsinAprobar = 1,
            PendienteDeAprobacion = 2,
            PendienteDeAprobacionCliente = 3,
            Rechazado = 4,
            AprobadoPorCliente = 5,
            RechazadoPorCliente = 6,
            EnOrdenacion = 7,
            Facturado = 8,
            Pagado = 9,
            PagadoParcialmente = 10,
            PendienteDeCierre = 11,
            Cerrado = 12,
            CierreRechazado = 13,
            PendienteDeCancelacion = 14,
            Cancelado = 15,
            CancelacionRechazada = 16,
            CotizacionSinAprobar = 17,
            CotizacionPendientePorAprobar = 18,
            CotizacionAprobada = 19,
            CotizacionRechazada = 20,
            ParcialmenteFacturado = 21,
            EdicionTotal = 22
        }

        /// <summary>
        /// Crear compares model.TipoPresupuestoId with Cotizacion (1) to choose the first state. A
        /// value of 1 starts in CotizacionSinAprobar (17), and any other value, 2 or 3 included,
        /// starts in InicialsinAprobar (1).
        /// </summary>
        public enum TipoPresupuesto
        {
            Cotizacion = 1,
            Presupuesto = 2,
            CargoAgrencia = 3,
        }

        /// <summary>
        /// CalcularTotal compares the header's GenTipoComisionId with these values. Dividida
        /// grosses the commissionable amount up and Cero gives no commission. Any other id,
        /// Multiplicada included, takes a plain percentage of the commissionable amount.
        /// </summary>
        public enum TipoComision
        {
            Dividida = 1,
            Multiplicada = 2,
            Cero = 3,
        }

        #endregion

        #region Inserts

        /// <summary>
        /// Inserts a header, its first version and a copy of the negotiation's taxes, then links
        /// the header to the version, all on one database transaction. On success Result holds the
        /// new header id. The volume and commission lookups run before the transaction opens, so a
        /// failure there writes nothing. VigenciaInicial and VigenciaFinal must be day/month/year
        /// strings, because STR_TO_DATE parses them with '%d/%m/%Y'.
        /// </summary>
        public Transaction Crear<P>(dynamic model)
        {
            var tr = new Transaction();
            // Both lookup failures and exceptions rethrown from the inner block land in the outer
            // catch, which sets only Message on tr.
            try
            {
                #region Consultar datos para insert
                
                //Consultar volumen por empresa
                var volumen = BL.Gestion.EmpresaBl.ConsultarVolumenPorEmpresa(model.EmpresaId);
                //Consultar id de tipo de comisión
                var negociacionId = BL.Gestion.EmpresaClienteNegociacionBl.ConsultarTipoComision(model.TipoComisionId);
                // model.TipoComisionId is used as a negotiation id. It is written to
                // GesEmpresaClienteNegociacionId, and the values the two lookups return for it go
                // to GenTipoComisionId and ValorComision. CalcularTotal later reads those two
                // header columns, so together they decide how the commission is computed.
                var comisionValorId = BL.Gestion.EmpresaClienteNegociacionBl.ConsultarValorComision(model.TipoComisionId);

                #endregion

                // Every statement from here to Commit is sent with tran, so the header, the
                // version, the link update and the taxes become visible together.
                var tran = ADB.GetTransaction();
                try
                {
                    #region Insert

                    // Only these columns are written. Bloqueo, Totalizado, Factoring and all money
                    // totals keep the table's defaults until Bloquear, ActualizarTotalizado,
                    // EditarFactoring or CalcularTotal write them.
                    var query = "INSERT INTO pro_presupuestos (GesEmpresaId,GenPresupuestoTipoId,GenPresupuestoClasificacionId,GesEmpresaCentroCostoId,GesClienteId,TraOrdenTrabajoId,GesEmpresaClienteNegociacionId,Referencia,FechaVigenciaInicial,FechaVigenciaFinal,NotaLegal,NotaAdicional,NumeroAprobacion, LugarEjecucion,DirigidoA,Volumen,GenTipoComisionId,ValorComision,GesUsuarioId) " +
                                "VALUES (@EmpresaId,@TipoPresupuestoId,@ClasificacionPresupuestoId,@CentroCostoId,@ClienteId,@OrdenTrabajoId,@NegociacionId,@Referencia,STR_TO_DATE(@VigenciaInicial, '%d/%m/%Y'),STR_TO_DATE(@VigenciaFinal, '%d/%m/%Y'),@NotaLegal,@NotaAdicional,@NumeroAprobacion,@LugarEjecucion,@DirigidoA,@Volumen,@TipoComisionId,@ValorComision,@UsuarioId)";

                    // Volumen comes from the company lookup rather than from the model, and
                    // UsuarioId comes from the session.
                    var presupuestoId = ADB.Insert(
                        query,
                        new
                        {
                            EmpresaId = model.EmpresaId,
                            TipoPresupuestoId = model.TipoPresupuestoId,
                            ClasificacionPresupuestoId = model.ClasificacionPresupuestoId,
                            CentroCostoId = model.CentroCostoId,
                            ClienteId = model.ClienteId,
                            OrdenTrabajoId = model.OrdenTrabajoId,
                            NegociacionId = model.TipoComisionId,
                            Referencia = model.Referencia,
                            VigenciaInicial = model.VigenciaInicial,
                            VigenciaFinal = model.VigenciaFinal,
                            NotaLegal = model.NotaLegal,
                            NotaAdicional = model.NotaAdicional,
                            NumeroAprobacion = model.NumeroAprobacion,
                            LugarEjecucion = model.LugarEjecucion,
                            DirigidoA = model.Dirigido,
                            Volumen = volumen,
                            TipoComisionId = negociacionId,
                            ValorComision = comisionValorId,
                            UsuarioId = _sesion.Id
                        },
                        tran
                    );

                    // The value ADB.Insert returns is used as the new header id. A null value ends
                    // the method here with this message and never reaches Commit.
                    if (presupuestoId == null)
                    {
                        tr.Message = "Ocurrio un error, por favor comuniquese con el administrador";
                        return tr;
                    }

                    //Acciones po tipo de pto cotizacion/pto
                    var estadoId = model.TipoPresupuestoId == TipoPresupuesto.Cotizacion.GetHashCode()
                        ? EstadoPresupuesto.CotizacionSinAprobar.GetHashCode()
                        : EstadoPresupuesto.InicialsinAprobar.GetHashCode();

                    //Crear version interna presupuesto
                    string queryVersionIntera =
                        "INSERT INTO pro_presupuestos_versiones (ProPresupuestoId,VersionInterna,VersionExterna,GenEstadoPresupuestoId,GesUsuarioId) " +
                        "VALUES (@PresupuestoId,@VersionInterna,@VersionExterna,@EstadoPresupuestoId,@UsuarioId)";

                    // The first version row starts with internal and external version both 1 and
                    // carries the state chosen above. Later version rows are requested from
                    // PresupuestoVersionBl, as cancelarPPTO and AprobarCliente do.
                    var presupuestoversionId = ADB.Insert(
                        queryVersionIntera,
                        new
                        {
                            PresupuestoId = presupuestoId,
                            VersionInterna = 1,
                            VersionExterna = 1,
                            EstadoPresupuestoId = estadoId,
                            UsuarioId = _sesion.Id
                        },
                        tran
                    );

                    // The check works as above: a null version id returns the generic message
                    // before any commit.
                    if (presupuestoversionId == null)
                    {
                        tr.Message = "Ocurrio un error, por favor comuniquese con el administrador";
                        return tr;
                    }

                    //Actualizar id de version presupuesto en pto
                    string queryUpdate =
                        "UPDATE pro_presupuestos SET " +
                        "ProPresupuestoVersionId = @VersionPresupuestoId," +
                        "GenEstadoPresupuestoId = @EstadoPresupuestoId " +
                        "WHERE Id = @PresupuestoId";
                    
                    // The header can point at its version only after the version row exists, so
                    // this second statement sets the link and the state. Consultar's detailed
                    // query inner-joins the version through ProPresupuestoVersionId, so a header
                    // without it would not appear there.
                    ADB.Update(
                        queryUpdate,
                        new
                        {
                            PresupuestoId = presupuestoId,
                            VersionPresupuestoId = presupuestoversionId,
                            EstadoPresupuestoId = estadoId,
                        },
                        tran
                    );

                    //Crear impuestos de opción principal
                    string queryVersionExterna =
                        "INSERT INTO pro_presupuestos_impuestos (ProPresupuestoId,ProPresupuestoVersionId,ParImpuestoId,Nombre,Valor,GesUsuarioId)" +
                        "SELECT @PresupuestoId,@PresupuestoVersionId,pi.Id AS ImpuestoId,pi.Nombre AS Nombre,pi.Porcentaje AS Valor,@UsuarioId FROM ges_empresas_clientes_negociaciones_impuestos gecni " +
                        "INNER JOIN par_impuestos pi ON pi.Id = gecni.ParImpuestoId AND pi.Estado = 1 " +
                        "WHERE gecni.GesEmpresaClienteNegociacionId = @NegociacionId AND gecni.Estado = 1";

                    // INSERT ... SELECT adds one row for each active tax linked to the
                    // negotiation, and the tax itself must also be active. The name and percentage
                    // are copied as values, so later edits to par_impuestos do not change this
                    // budget. A negotiation with no such taxes inserts nothing, and CalcularTotal
                    // then computes zero tax.
                    ADB.Insert(
                        queryVersionExterna,
                        new
                        {
                            PresupuestoId = presupuestoId,
                            PresupuestoVersionId = presupuestoversionId,
                            NegociacionId = model.TipoComisionId,
                            UsuarioId = _sesion.Id
                        },
                        tran
                    );

                    // Commit is reached only after all four statements have run without throwing.
                    ADB.Commit(tran);

                    #endregion

                    #region Respuesta

                    // Result carries the header id exactly as ADB.Insert returned it.
                    tr.Result = presupuestoId;
                    tr.State = TransactionState.Ok;
                    tr.Message = "Transacción finalizada correctamente.";

                    #endregion
                }
                catch (Exception)
                {

                    // The rollback undoes every statement sent on tran. The rethrow then passes
                    // the exception to the outer catch, which copies its message into tr.
                    ADB.Rollback(tran);

                    #region Respuesta

                    throw;

                    #endregion
                }

            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            return tr;
        }

        #endregion

        #region Update

        /// <summary>
        /// Refuses to edit a budget that is in a billed, paid, partly paid or closed state, or
        /// whose Bloqueo is 1. Otherwise it records a history row, updates the header and replaces
        /// the tax rows in one transaction, then recomputes the totals. The model members it reads
        /// (VigenciaInicialEditar, VigenciaFinalEditar, Dirigido, TipoComisionId) match the aliases
        /// of Consultar's forEditar query, so a model filled from that query can be sent back here.
        /// </summary>
        public Transaction Editar(dynamic model)
        {           
            var tr = new Transaction();
            try
            {
                #region Validar datos de presupuesto
                
                // Casting model.Id to long keeps the call statically bound, so estadoId is a long
                // rather than a dynamic value.
                var estadoId = ConsultarEstadoPresupuestoId((long) model.Id);

                // Four states block editing: Facturado 8, Pagado 9, PagadoParcialmente 10 and
                // Cerrado 12. ParcialmenteFacturado 21 is not in the list, so a budget in state 21
                // passes this check.
                if (new List<int>
                    {
                        EstadoPresupuesto.Facturado.GetHashCode(),
                        EstadoPresupuesto.Pagado.GetHashCode(),
                        EstadoPresupuesto.PagadoParcialmente.GetHashCode(),
                        EstadoPresupuesto.Cerrado.GetHashCode()
                    }.Contains((int) estadoId))
                {
                    tr.State = TransactionState.Error;
                    tr.Message = "No se puede modificar el presupuesto debido a que este ya fue Facturado";
                    return tr;
                }

                // Only the stored value 1 blocks the edit. Bloquear writes this column, and 0 or
                // any other value lets the edit continue.
                var estadobloqueoId = ConsultarBloqueoPresupuestoId((long) model.Id);
                
                if (estadobloqueoId == 1)
                {
                    tr.Message = "No se puede editar el presupuesto ya que esta bloqueado"; 
                    return tr;
                }
                
                // The current version id is read before the transaction. It tags the history row
                // and the new tax rows, and it restricts the header update below.
                var presupuestoVersionId = ConsultarVersionPresupuestoId((long) model.Id);
                
                #endregion

                #region Consultar datos para insert
                
                //Consultar id de tipo de comisión
                var negociacionId = BL.Gestion.EmpresaClienteNegociacionBl.ConsultarTipoComision(model.TipoComisionId);
                // These are the same lookups as in Crear. The negotiation may change on edit, so
                // the commission type and value are read again from the submitted one.
                var comisionValorId = BL.Gestion.EmpresaClienteNegociacionBl.ConsultarValorComision(model.TipoComisionId);

                #endregion

                // The history insert, the header update, the tax deactivation and the tax copy
                // below all share this transaction.
                var tran = ADB.GetTransaction();
                try
                {
                    #region Insert

                    string queryInterno;

                    // Each successful edit adds one history row holding the submitted values and
                    // the current version id. It also stores Observaciones, which the header
                    // update below does not write.
                    queryInterno = "INSERT INTO pro_presupuestos_cabeceras_historicos (ProPresupuestoId,ProPresupuestoVersionId,GenPresupuestoClasificacionId,Referencia,FechaVigenciaInicial,FechaVigenciaFinal,NotaAdicional,NumeroAprobacion,LugarEjecucion,DirigidoA,Observaciones,IdentificadorCliente,CentroCostoCliente,GesEmpresaClienteNegociacionId,GenTipoComisionId,ValorComision,UsuarioId) " +
                        "VALUES (@PresupuestoId,@VersionPresupuestoId,@ClasificacionPresupuestoId,@Referencia,STR_TO_DATE(@FechaVigenciaInicial, '%d/%m/%Y'),STR_TO_DATE(@FechaVigenciaFinal, '%d/%m/%Y'),@NotaAdicional,@NumeroAprobacion,@LugarEjecucion,@DirigidoA,@Observaciones,@IdentificadorCliente,@CentroCostoCliente,@EmpresaClienteNegociacionId,@TipoComisionId,@ValorComision,@UsuarioId)";

                    ADB.Insert(
                        queryInterno,
                        new
                        {
                            PresupuestoId = model.Id,
                            VersionPresupuestoId = presupuestoVersionId,
                            ClasificacionPresupuestoId = model.ClasificacionPresupuestoId,
                            Referencia = model.Referencia,
                            FechaVigenciaInicial = model.VigenciaInicialEditar,
                            FechaVigenciaFinal = model.VigenciaFinalEditar,
                            NotaAdicional = model.NotaAdicional, 
                            NumeroAprobacion = model.NumeroAprobacion, 
                            LugarEjecucion = model.LugarEjecucion, 
                            DirigidoA = model.Dirigido, 
                            Observaciones = model.Observaciones, 
                            IdentificadorCliente = model.IdentificadorCliente, 
                            CentroCostoCliente = model.CentroCostoCliente,
                            EmpresaClienteNegociacionId = model.TipoComisionId, 
                            TipoComisionId = negociacionId, 
                            ValorComision = comisionValorId, 
                            UsuarioId = _sesion.Id 
                        },
                        tran
                    );

                    // The version condition makes the update match no row if
                    // ProPresupuestoVersionId no longer equals the value read above. That case
                    // raises no error. Company, client, work order, type and NotaLegal are not
                    // editable here.
                    var queryUpdate =
                        @"UPDATE pro_presupuestos SET 
                            GenPresupuestoClasificacionId = @ClasificacionPresupuestoId,
                            Referencia = @Referencia,
                            FechaVigenciaInicial = STR_TO_DATE(@FechaVigenciaInicial, '%d/%m/%Y'),
                            FechaVigenciaFinal = STR_TO_DATE(@FechaVigenciaFinal, '%d/%m/%Y'),
                            NotaAdicional = @NotaAdicional,
                            NumeroAprobacion = @NumeroAprobacion,
                            LugarEjecucion = @LugarEjecucion,
                            DirigidoA = @DirigidoA, 
                            IdentificadorCliente = @IdentificadorCliente,
                            CentroCostoCliente = @CentroCostoCliente,
                            GesEmpresaClienteNegociacionId = @EmpresaClienteNegociacionId, 
                            GenTipoComisionId = @TipoComisionId,
                            ValorComision = @ValorComision
                        WHERE Id = @PresupuestoId AND ProPresupuestoVersionId = @VersionPresupuestoId";

                    ADB.Update(
                        queryUpdate,
                        new
                        {
                            PresupuestoId = model.Id,
                            VersionPresupuestoId = presupuestoVersionId,
                            ClasificacionPresupuestoId = model.ClasificacionPresupuestoId,
                            Referencia = model.Referencia,
                            FechaVigenciaInicial = model.VigenciaInicialEditar,
                            FechaVigenciaFinal = model.VigenciaFinalEditar,
                            NotaAdicional = model.NotaAdicional, 
                            NumeroAprobacion = model.NumeroAprobacion, 
                            LugarEjecucion = model.LugarEjecucion, 
                            DirigidoA = model.Dirigido, 
                            IdentificadorCliente = model.IdentificadorCliente,
                            CentroCostoCliente = model.CentroCostoCliente,
                            EmpresaClienteNegociacionId = model.TipoComisionId, 
                            TipoComisionId = negociacionId, 
                            ValorComision = comisionValorId,
                            UsuarioId = _sesion.Id
                        },
                        tran
                    );

                    // Actualizar Impuestos
                    string queryImpuestosAnt =
                        "UPDATE pro_presupuestos_impuestos SET Estado = 0 WHERE ProPresupuestoId = @PresupuestoId AND Estado = 1";
                    
                    // Old tax rows are kept but set to Estado = 0. The tax sums in CalcularTotal
                    // read only Estado = 1 rows, so this step stops the taxes of an earlier
                    // negotiation from adding to the new ones.
                    ADB.Update(
                        queryImpuestosAnt,
                        new
                        {
                            PresupuestoId = model.Id
                        },
                        tran
                    );
                   

                    // This is the same copy as in Crear, now tagged with the current version. A
                    // negotiation without active taxes leaves the budget with no active tax rows
                    // at all.
                    string queryVersionExterna =
                            "INSERT INTO pro_presupuestos_impuestos (ProPresupuestoId,ProPresupuestoVersionId,ParImpuestoId,Nombre,Valor,GesUsuarioId)" +
                            "SELECT @PresupuestoId,@PresupuestoVersionId,pi.Id AS ImpuestoId,pi.Nombre AS Nombre,pi.Porcentaje AS Valor,@UsuarioId FROM ges_empresas_clientes_negociaciones_impuestos gecni " +
                            "INNER JOIN par_impuestos pi ON pi.Id = gecni.ParImpuestoId AND pi.Estado = 1 " +
                            "WHERE gecni.GesEmpresaClienteNegociacionId = @NegociacionId AND gecni.Estado = 1";

                        ADB.Insert(
                            queryVersionExterna,
                            new
                            {
                                PresupuestoId = model.Id,
                                PresupuestoVersionId = presupuestoVersionId,
                                NegociacionId = model.TipoComisionId,
                                UsuarioId = _sesion.Id
                            },
                            tran
                        );
                        // The commit makes the new tax rows and commission settings visible before
                        // CalcularTotal reads them on its own transaction.
                        ADB.Commit(tran);

                    // Totals are recomputed in a separate transaction after the edit is committed.
                    // For example, switching to a negotiation whose only tax is 19 makes
                    // TotalImpuestos 19% of TotalActividad, where before it was the sum of the old
                    // percentages.
                    CalcularTotal(model.Id, presupuestoVersionId);

                    #endregion

                    #region Respuesta

                    tr.State = TransactionState.Ok;
                    tr.Message = "Transacción finalizada correctamente.";

                    #endregion
                }
                catch (Exception)
                {

                    ADB.Rollback(tran);

                    #region Respuesta

                    throw;

                    #endregion
                }

            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            return tr;
        }

        #endregion

        #region Consultar

        /// <summary>
        /// Returns one budget row mapped to T. forEditar selects either the raw ids under Editar's
        /// member names or a display row with names taken from the joined tables. Before reading, a
        /// budget not yet totalized gets its item totals and budget totals computed and is marked
        /// Totalizado, so later calls skip that work.
        /// </summary>
        public Transaction Consultar<T>(long presupuestoId,bool forEditar = false)
        {
            var tr = new Transaction();
            try
            {
                #region Calcular total

                //Validar si el pto ya fue totalizado previamente
                if (!ValidarTotalizado(presupuestoId))
                {
                    // This runs before CalcularTotal, which sums columns of pro_presupuestos_items
                    // for the current version.
                    PresupuestoItemBl.CalcularTotalItemsPorPresupuesto(presupuestoId);

                    var versionId = ConsultarVersionPresupuestoId(presupuestoId);

                    CalcularTotal(presupuestoId, versionId);

                    // The flag is set only after both calculations have finished. An exception
                    // jumps to the catch before this line, so the next Consultar tries the
                    // totalization again.
                    ActualizarTotalizado(presupuestoId);
                }

                #endregion

                // Both branches format the validity dates as dd/mm/yyyy, the same pattern Crear
                // and Editar parse with STR_TO_DATE. The forEditar branch renames
                // GesEmpresaClienteNegociacionId to TipoComisionId, which is the member Editar
                // treats as the negotiation id.
                var query = forEditar
                    ? "SELECT " +
                        "prop.Id AS Id, " +
                        "prop.GesEmpresaId AS EmpresaId, " +
                        "prop.GenPresupuestoTipoId AS TipoPresupuestoId, " +
                        "prop.GenPresupuestoClasificacionId AS ClasificacionPresupuestoId, " +
                        "prop.GesEmpresaCentroCostoId AS CentroCostoId, " +
                        "prop.GesClienteId AS ClienteId, " +
                        "prop.TraOrdenTrabajoId AS OrdenTrabajoId, " +
                        "prop.GesEmpresaClienteNegociacionId AS TipoComisionId, " +
                        "prop.Referencia, " +
                        "DATE_FORMAT(prop.FechaVigenciaInicial, '%d/%m/%Y') AS VigenciaInicialEditar," +
                        "DATE_FORMAT(prop.FechaVigenciaFinal, '%d/%m/%Y') AS VigenciaFinalEditar," +
                        "prop.NotaLegal AS NotaLegal, " +
                        "prop.NotaAdicional AS NotaAdicional," +
                        "prop.NumeroAprobacion AS NumeroAprobacion," +
                        "prop.LugarEjecucion AS LugarEjecucion," +
                        "prop.DirigidoA AS Dirigido," +
                        "prop.IdentificadorCliente AS IdentificadorCliente," +
                        "prop.CentroCostoCliente AS CentroCostoCliente " +
                    "FROM pro_presupuestos prop " +
                    "WHERE prop.Id = @PresupuestoId " +
                    "LIMIT 1"
                    :
                        "SELECT " +
                        "prop.Id AS PresupuestoId, " +
                        "prop.ProPresupuestoVersionId AS PresupuestoVersionId, " +
                        "ppv.VersionInterna, " +
                        "ppv.VersionExterna, " +
                        "ge.NombreComercial AS Empresa, " +
                        "prop.GesEmpresaId AS EmpresaId, " +
                        "gpt.Nombre AS Tipo, " +
                        "gpc.Nombre AS Clasificacion, " +
                        "gecc.Nombre AS CentroCosto, " +
                        "gc.NombreComercial AS Cliente, " +
                        "gcp.Nombre AS Producto, " +
                        "tot.Codigo AS OrdenTrabajo, " +
                        "CONCAT (gtc.Nombre, ' - ', gecn.ValorComision) AS Comision, " +
                        "prop.Referencia AS Referencia, " +
                        "DATE_FORMAT(prop.FechaVigenciaInicial, '%d/%m/%Y') AS VigenciaInicial," +
                        "DATE_FORMAT(prop.FechaVigenciaFinal, '%d/%m/%Y') AS VigenciaFinal," +
                        "prop.NumeroAprobacion AS NumeroAprobacion," +
                        "prop.LugarEjecucion AS LugarEjecucion," +
                        "prop.DirigidoA AS DirigidoA," +
                        "prop.IdentificadorCliente AS IdentificadorCliente," +
                        "prop.CentroCostoCliente AS CentroCostoCliente," +
                        "gep.Nombre As Estado," +
                        "prop.GenEstadoPresupuestoId AS EstadoId," +
                        "prop.Bloqueo AS Bloqueo, " +
                        "DATE_FORMAT(prop.FechaHora, '%d/%m/%Y %r') AS FechaHoraUltimaModificacion," +
                        "prop.Volumen AS Volumen " +
                    "FROM pro_presupuestos prop " +
                    "INNER JOIN pro_presupuestos_versiones ppv ON ppv.Id = prop.ProPresupuestoVersionId " +
                    "INNER JOIN ges_empresas ge ON ge.Id = prop.GesEmpresaId " +
                    "INNER JOIN gen_presupuestos_tipos gpt ON gpt.Id = prop.GenPresupuestoTipoId " +
                    "INNER JOIN gen_presupuestos_clasificaciones gpc ON gpc.Id = prop.GenPresupuestoClasificacionId " +
                    "INNER JOIN ges_empresas_centros_costo gecc ON gecc.Id = prop.GesEmpresaCentroCostoId " +
                    "INNER JOIN ges_clientes gc ON gc.Id = prop.GesClienteId " +
                    "INNER JOIN tra_ordenes_trabajo tot ON tot.Id = prop.TraOrdenTrabajoId " +
                    "INNER JOIN ges_clientes_productos gcp ON gcp.Id = tot.GesClienteProductoId " +
                    "INNER JOIN ges_empresas_clientes_negociaciones gecn ON gecn.Id = prop.GesEmpresaClienteNegociacionId " +
                    "INNER JOIN gen_tipos_comisiones gtc ON gtc.Id = gecn.GenTipoComisionId " +
                    "INNER JOIN gen_estados_presupuestos gep ON gep.Id = prop.GenEstadoPresupuestoId " +
                    "WHERE prop.Id = @PresupuestoId " +
                    "LIMIT 1";

                // The display branch uses only INNER JOINs, so a budget that lacks any joined row
                // (version, company, type, classification, cost center, client, work order,
                // product, negotiation, commission type or state) returns nothing. Comision shows
                // the commission type name, a hyphen and the negotiation's value. %r prints
                // 12-hour time with AM or PM.
                var presupuesto = ADB.Query<T>(
                    query,
                    new
                    {
                        PresupuestoId = presupuestoId
                    }
                );

                tr.Result   = presupuesto;
                tr.State    = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }

            return tr;
        }

        /// <summary>
        /// Lists each provider once, thanks to DISTINCT on its id, that has an active item in the
        /// budget's current version. Each entry is a Value/Text pair of provider id and trade name.
        /// </summary>
        public Transaction ListarOpcionesProveedoresPorPresupuesto<T>(long presupuestoId)
        {
            var tr = new Transaction();
            try
            {
                var versionId = ConsultarVersionPresupuestoId(presupuestoId);

                var query = "SELECT DISTINCT(gp.Id) AS Value, gp.NombreComercial AS Text " +
                            "FROM pro_presupuestos_items ppi " +
                            "INNER JOIN ges_proveedores gp ON gp.Id = ppi.GesProveedorId " +
                            "WHERE ppi.ProPresupuestoVersionId = @PresupuestoVersionId AND ppi.Estado = 1";

                var opciones = ADB.QueryList<T>(
                    query,
                    new
                    {
                        PresupuestoVersionId = versionId
                    }
                );
                tr.Result = opciones;
                tr.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            return tr;
        }

        /// <summary>
        /// Does the same lookup as the static ConsultarEmpresaId, but wraps it in a Transaction so
        /// that a failure becomes Message instead of an exception.
        /// </summary>
        public Transaction ConsultarEmpresaIdPorPresupuesto(long presupuestoId)
        {
            var tr = new Transaction();
            try
            {
                var query = "SELECT GesEmpresaId FROM pro_presupuestos WHERE Id = @PresupuestoId LIMIT 1";
                var item = ADB.Query<long>(query, new {PresupuestoId = presupuestoId});
                tr.Result = item;
                tr.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            return tr;
        }

		/// <summary>
		/// ListarOpcionesPorOrdenTrabajo
		/// </summary>
        public Transaction ListarOpcionesPorOrdenTrabajo<T>(long ordenTrabajoId)
        {
            // Builds Value/Text options for the budgets of a work order. It uses its own
            // MySqlConnection through AccesoBaseDatos instead of ADB, so it shares no ADB
            // transaction.
            var tr = new Transaction();
            // This placeholder gives the finally block an object to pass to CerrarConexion when
            // AbrirConexion throws before the assignment below.
            MySqlConnection mySqlConnection = new MySqlConnection();
            try
            {
                mySqlConnection = AccesoBaseDatos.AbrirConexion();

                // These three are the int values 5, 7 and 21 of the enum members.
                int estadoAprobadoPorCliente = EstadoPresupuesto.AprobadoPorCliente.GetHashCode();
                int estadoEnOrdenacion = EstadoPresupuesto.EnOrdenacion.GetHashCode();
                int estadoParcialmenteFacturado = EstadoPresupuesto.ParcialmenteFacturado.GetHashCode();

                // The first branch takes budgets of the order in state 7, 21 or 5. The second
                // takes budgets in states 1, 2, 3, 5, 7 or 21 whose classification id is 1 or 15.
                // The outer DISTINCT merges a budget that both branches return. For example, a
                // budget in state 7 with classification 1 appears once. Value and Text both hold
                // the budget id.
                var query = @"" +

                            // Consulta presupuestos activos, en orden de creación
                            "SELECT DISTINCT datos.Value, datos.Text " + 
                            "FROM " +
                            " (SELECT pp.Id AS Value, pp.Id AS Text " +
                            " FROM pro_presupuestos pp " + 
                            " INNER JOIN gen_estados_presupuestos gep ON gep.Id = pp.GenEstadoPresupuestoId " + 
                            " WHERE pp.TraOrdenTrabajoId = @OrdenTrabajoId " +
                            "  AND (pp.GenEstadoPresupuestoId = @EnOrdenacion OR pp.GenEstadoPresupuestoId = @ParcialmenteFacturado OR pp.GenEstadoPresupuestoId = @AprobadoPorCliente)" +
                            " UNION ALL " + 

                            // Consulta presupuestos inactivos, pero con la clasificacion correcta para editar los anticipos
                            " SELECT pp2.Id AS Value, pp2.Id AS Text " +  
                            " FROM pro_presupuestos pp2 " + 
                            " INNER JOIN gen_estados_presupuestos gep ON gep.Id = pp2.GenEstadoPresupuestoId " + 
                            " WHERE pp2.TraOrdenTrabajoId = @OrdenTrabajoId AND pp2.GenEstadoPresupuestoId IN (1,2,3,5,7,21) AND  pp2.GenPresupuestoClasificacionId IN (1,15)) datos " ;

                List<T> opciones = new List<T>();
                using (var command = mySqlConnection.CreateCommand())
                {
                    command.CommandText = query;
                    command.Prepare();

                    command.Parameters.AddWithValue("@OrdenTrabajoId", ordenTrabajoId);
                    command.Parameters.AddWithValue("@EnOrdenacion", estadoEnOrdenacion);
                    command.Parameters.AddWithValue("@ParcialmenteFacturado", estadoParcialmenteFacturado);
                    command.Parameters.AddWithValue("@AprobadoPorCliente", estadoAprobadoPorCliente);

                    using (var dr = command.ExecuteReader())
                    {
                        opciones = Utils.AutoMapperList<T>(dr);
                    }
                }

                tr.Result = opciones;
                tr.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            finally
            {
                // The connection is handed back to CerrarConexion after success and failure alike.
                AccesoBaseDatos.CerrarConexion(mySqlConnection);
            }
            return tr;
        }

        /// <summary>
        /// Reads the header's current version id and then that version's TotalCostoExterno, both on
        /// one connection. A positive total gives Ok with the value in Result. Zero or less gives
        /// Error with a message, so a budget with no external costs is reported as a failure rather
        /// than as 0.
        /// </summary>
        public Transaction ConsultarPresupuestoExterno(long presupuestoId)
        {
            var tr = new Transaction();
            var mySqlConnection = new MySqlConnection();
            try
            {
                mySqlConnection = AccesoBaseDatos.AbrirConexion();

                long presupuestoVersionId;
                double totalCostoExterno;

                var queryPresupuestoExternoId = @"SELECT pp.ProPresupuestoVersionId FROM pro_presupuestos pp " +
                    "INNER JOIN gen_presupuestos_tipos gpt ON pp.GenPresupuestoTipoId " +
                    "WHERE pp.Id = @ProPresupuestoId ";

                using (var commandPresupuestoExtenoId = mySqlConnection.CreateCommand())
                {
                    commandPresupuestoExtenoId.CommandText = queryPresupuestoExternoId;
                    commandPresupuestoExtenoId.Prepare();

                    commandPresupuestoExtenoId.Parameters.AddWithValue("@ProPresupuestoId", presupuestoId);

                    using (var commandPresupuestoExtenoIdResult = commandPresupuestoExtenoId.ExecuteReader())
                    {
                        presupuestoVersionId = Utils.AutoMapperField<long>(commandPresupuestoExtenoIdResult, "ProPresupuestoVersionId");
                    }
                }

                var queryValorCostosExternos = "SELECT TotalCostoExterno FROM pro_presupuestos_versiones WHERE Id = @ProPresupuestoVersionId ";

                using (var commandValorCostosExternos = mySqlConnection.CreateCommand())
                {
                    commandValorCostosExternos.CommandText = queryValorCostosExternos;
                    commandValorCostosExternos.Prepare();

                    commandValorCostosExternos.Parameters.AddWithValue("@ProPresupuestoVersionId", presupuestoVersionId);

                    using (var commandValorCostosExternosResult = commandValorCostosExternos.ExecuteReader())
                    {
                        totalCostoExterno = Utils.AutoMapperField<double>(commandValorCostosExternosResult, "TotalCostoExterno");
                    }
                }

                if (totalCostoExterno > 0)
                {
                    tr.Result = totalCostoExterno;
                    tr.State = tr.State = TransactionState.Ok;
                    tr.Message = "Transacción finalizada correctamente.";
                }
                else
                {
                    tr.State = TransactionState.Error;
                    tr.Message = "El presupuesto no presenta costos externos, por favor verificar";
                }
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(mySqlConnection);
            }

            return tr;
        }

        /// <summary>
        /// Reads PendientePorFacturar from the header. Zero is accepted here because of the &gt;= 0
        /// test, and only a negative value becomes Error. The local named presupuestoExternoId
        /// holds this amount.
        /// </summary>
        public Transaction ConsultarValorPendienteFacturar(long presupuestoId)
        {
            var tr = new Transaction();
            var conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                var query = @"SELECT PendientePorFacturar FROM pro_presupuestos WHERE Id = @ProPresupuestoId LIMIT 1 ";

                double presupuestoExternoId;
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = query;
                    command.Prepare();

                    command.Parameters.AddWithValue("@ProPresupuestoId", presupuestoId);

                    using (var dataReader = command.ExecuteReader())
                    {
                        presupuestoExternoId = Utils.AutoMapperField<double>(dataReader, "PendientePorFacturar");
                    }
                }

                if (presupuestoExternoId >= 0)
                {
                    tr.Result = presupuestoExternoId;
                    tr.State = tr.State = TransactionState.Ok;
                    tr.Message = "Transacción finalizada correctamente.";
                }
                else
                {
                    tr.State = TransactionState.Error;
                    tr.Message = "Consulte al administrador.";
                }
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }

            return tr;
        }

        /// <summary>
        /// Offers only budgets of the client whose state row has Sigla FAC or PAR, in ascending id
        /// order. Text joins id and reference, so id 42 with reference ABC gives "42 - ABC".
        /// </summary>
        public Transaction ListarOpcionesPorCliente<T>(long clienteId)
        {
            var tr = new Transaction();
            var conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                var query = @"SELECT pp.Id AS Value, CONCAT(pp.Id, ' - ', pp.Referencia) AS Text " +
                    "FROM pro_presupuestos pp " +
                    "INNER JOIN gen_estados_presupuestos gep ON gep.Id = pp.GenEstadoPresupuestoId AND (gep.Sigla = 'FAC' OR gep.Sigla = 'PAR') " +
                    "WHERE pp.GesClienteId = @ClienteId " +
                    "ORDER BY pp.Id ASC";

                var opciones = new List<T>();
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = query;
                    command.Prepare();

                    command.Parameters.AddWithValue("@ClienteId", clienteId);

                    using (var dr = command.ExecuteReader())
                    {
                        opciones = Utils.AutoMapperList<T>(dr);
                    }

                }

                tr.Result = opciones;
                tr.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return tr;
        }

        /// <summary>
        /// Returns the header's TotalImpuestos as CalcularTotal last wrote it. It follows the same
        /// &gt;= 0 rule as ConsultarValorPendienteFacturar.
        /// </summary>
        public Transaction ConsultarValorImpuestos(long presupuestoId)
        {
            var tr = new Transaction();
            var conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                var query = @"SELECT TotalImpuestos FROM pro_presupuestos WHERE Id = @ProPresupuestoId LIMIT 1 ";

                double totalImpuestos;
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = query;
                    command.Prepare();

                    command.Parameters.AddWithValue("@ProPresupuestoId", presupuestoId);

                    using (var dataReader = command.ExecuteReader())
                    {
                        totalImpuestos = Utils.AutoMapperField<double>(dataReader,"TotalImpuestos");
                    }
                }

                if (totalImpuestos >= 0)
                {
                    tr.Result = totalImpuestos;
                    tr.State = tr.State = TransactionState.Ok;
                    tr.Message = "Transacción finalizada correctamente.";
                }
                else
                {
                    tr.State = TransactionState.Error;
                    tr.Message = "Consulte al administrador.";
                }
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }

            return tr;
        }

        /// <summary>
        /// Returns the activity summary of one active budget. It first counts the active header,
        /// which gives 0 or 1, and runs the summary only when that count is positive. request
        /// supplies ORDER BY and LIMIT text that is appended to the SQL as given.
        /// </summary>
        public Transaction ListarResumenActividad<T>(long presupuestoId, RequestDT request)
        {
            var tr = new Transaction();
            try
            {
                string queryTotal = "SELECT COUNT(1) AS Total ";
                string queryFrom = "FROM pro_presupuestos ppto ";
                // The LEFT JOINs reach legalizations through the budget's advances. The count
                // query uses queryFrom without them, so it counts header rows, not legalizations.
                string queryFromAA = "FROM pro_presupuestos ppto " +
                    " LEFT JOIN pro_presupuestos_anticipos ppa ON ppto.Id = ppa.ProPresupuestoId " +
                    " LEFT JOIN pro_presupuestos_anticipos_legalizaciones ppal ON ppa.Id = ppal.ProPresupuestoAnticipoId ";
                string queryWhere = "WHERE ppto.Id = @PresupuestoId AND ppto.Estado = 1 ";
                // The search text is bound as Search in the form %value%. An empty search gives
                // "%%".
                string search = request.search.value;
                string queryLimit = request.SqlLimit;
                string queryOrder = request.SqlOrder;

                var queryCount = queryTotal + " " + queryFrom + " " + queryWhere + " " + queryLimit;

                var total = ADB.Query<int>(
                    queryCount,
                    new
                    {
                        PresupuestoId = presupuestoId,
                        Search = "%" + search + "%"
                    }
                );

                var items = new List<T>();
                // With no active header the summary query is skipped and Result is an empty list.
                if (total > 0)
                {
                    // SUM makes this an aggregate over all legalizations of all advances of the
                    // budget. COALESCE gives 0 when there are none; the LEFT JOINs keep the budget's
                    // totals for a budget without legalized advances.
                    var query = "SELECT " + 
                    "COALESCE(SUM(ppal.TotalLegalizacion),0) AS TotalLegalizado, "+
                    "ppto.TotalValoresComisionables, "+
                    "ppto.TotalValoresNoComisionables, "+
                    "ppto.TotalExcedenteAsociados, "+
                    "ppto.TotalCostosEjecucion, "+
                    "ppto.TotalComisionPresupuesto, "+
                    "ppto.TotalActividad, " +
                    "ppto.TotalRentabilidadBruta as RentabilidadBrutaPresupuesto, "+
                    "ppto.UtilidadComercial, "+
                    "ppto.PorcentajeUtilidadComercial as Volumen" ;
                    // In the result, Volumen holds PorcentajeUtilidadComercial and
                    // RentabilidadBrutaPresupuesto holds TotalRentabilidadBruta. T's members are
                    // matched to these aliases, not to the column names.
                    var queryCompleta = query + " " + queryFromAA + " " + queryWhere + " " + queryOrder + " " + queryLimit;
                    items = ADB.QueryList<T>(
                        queryCompleta,
                        new
                        {
                            PresupuestoId = presupuestoId,
                            Search = "%" + search + "%"
                        }
                    );
                }
                tr.Result = items;
                tr.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            return tr;
        }

        /// <summary>
        /// Has the same count-then-read shape as ListarResumenActividad, but with no joins.
        /// TotalValorSinImpuestos is the header's TotalActividad. TotalImpuestos, Factoring,
        /// TotalCostosFinancierosMasImpuestos and UtilidadFinal are written by CalcularTotal, and
        /// AnticiposInteresesBancarios is not.
        /// </summary>
        public Transaction ListarResumenImpuestos<T>(long presupuestoId, RequestDT request)
        {
            var tr = new Transaction();
            try
            {
                string queryTotal = "SELECT COUNT(1) AS Total ";
                string queryFrom = "FROM pro_presupuestos ppto ";
                string queryWhere = "WHERE ppto.Id = @PresupuestoId AND ppto.Estado = 1 ";
                string search = request.search.value;
                
                string queryOrder = request.SqlOrder;
                string queryLimit = request.SqlLimit;

                var queryCount = queryTotal + " " + queryFrom + " " + queryWhere + " " + queryLimit;

                var total = ADB.Query<int>(
                    queryCount,
                    new
                    {
                        PresupuestoId = presupuestoId,
                        Search = "%" + search + "%"
                    }
                );

                var items = new List<T>();
                if (total > 0)
                {
                    var query = "SELECT ppto.TotalActividad as TotalValorSinImpuestos, ppto.TotalImpuestos, ppto.Factoring, ppto.AnticiposInteresesBancarios, ppto.TotalCostosFinancierosMasImpuestos, ppto.UtilidadFinal ";
                    var queryCompleta = query + " " + queryFrom + " " + queryWhere + " " + queryOrder + " " + queryLimit;
                    items = ADB.QueryList<T>(
                        queryCompleta,
                        new
                        {
                            PresupuestoId = presupuestoId,
                            Search = "%" + search + "%"
                        }
                    );
                }
                tr.Result = items;
                tr.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            return tr;
        }

        /// <summary>
        /// Writes the given value, null included, directly to Bloqueo with no state check. Editar
        /// and EditarFactoring refuse to proceed when it reads back as 1. State is Ok whenever the
        /// update does not throw, whatever number of rows it matched.
        /// </summary>
        public Transaction Bloquear(long presupuestoId, long? estado)
        {
            var tr = new Transaction();
            try
            {
                string query = "UPDATE pro_presupuestos SET Bloqueo = @Bloqueo WHERE Id = @PresupuestoId";

                var empresas = ADB.Update(query,
                 new
                 {
                     PresupuestoId = presupuestoId,
                     Bloqueo = estado
                 }
                );
                tr.State = TransactionState.Ok;
                tr.Message = "Transacción realizada correctamente";
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }

            return tr;
        }

        /// <summary>
        /// Changes Factoring on the header and, only if that update reports a positive result, on
        /// the current version. These are two statements with no shared transaction. Stored totals
        /// are not recomputed here. CalcularTotal picks the new value up through
        /// ConsultarTotalFactoring the next time it runs.
        /// </summary>
        public Transaction EditarFactoring(long presupuestoId, decimal Valor)
        {
            var tr = new Transaction();
            try
            {
                
                // The state and the lock are both read before either is checked. The state check
                // comes first, so a billed budget that is also locked gets the state message.
                var estado = ConsultarEstadoPresupuestoId(presupuestoId);
                var estadobloqueoId = ConsultarBloqueoPresupuestoId(presupuestoId);
                
                // This is the same list of blocking states as in Editar: 8, 9, 10 and 12.
                if (new List<int>
                    {
                        EstadoPresupuesto.Facturado.GetHashCode(),
                        EstadoPresupuesto.Pagado.GetHashCode(),
                        EstadoPresupuesto.PagadoParcialmente.GetHashCode(),
                        EstadoPresupuesto.Cerrado.GetHashCode()
                    }.Contains((int) estado))
                {
                    tr.Message = "No se puede editar el factoring del presupuesto en este estado del presupuesto"; 
                    return tr;
                }
                
                if (estadobloqueoId == 1)
                {
                    tr.Message = "No se puede editar el presupuesto ya que esta bloqueado"; 
                    return tr;
                }

                var versionId = ConsultarVersionPresupuestoId(presupuestoId);
                
                string queryInterno = "UPDATE pro_presupuestos SET Factoring = @Factoring WHERE Id = @PresupuestoId";
                
                var Update = ADB.Update(queryInterno,
                                    new
                                    {
                                        PresupuestoId = presupuestoId,
                                        Factoring = Valor,
                                    }
                                ); 
                // A result of zero, as for an id with no header row, ends in Error and leaves the
                // version row untouched.
                if(Update > 0){
                    string queryInterno2 = "UPDATE pro_presupuestos_versiones SET Factoring = @Factoring WHERE Id = @VersionPresupuesto AND  ProPresupuestoId = @PresupuestoId ";
                    var Update2 = ADB.Update(queryInterno2,
                                    new
                                    {
                                        PresupuestoId = presupuestoId,
                                        VersionPresupuesto = versionId,
                                        Factoring = Valor,
                                    }
                                );
                    tr.State = TransactionState.Ok;
                    tr.Message = "Transacción realizada correctamente";
                }else{
                    tr.State = TransactionState.Error;
                    tr.Message = "Ocurrio un error actualizando el factoring";
                }
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }

            return tr;
        }

        /// <summary>
        /// Offers the active budgets of a work order that are in PendienteDeAprobacionCliente (3).
        /// Each option pairs the id with "id - reference" text.
        /// </summary>
        public Transaction ListaOpcionesPendientesAprobacionClientePorOrdenTrabajo<T>(long ordenTrabajoId)
        {
            var tr = new Transaction();
            try
            {
                string query = "SELECT Id AS Value,CONCAT(Id, ' - ', Referencia) AS Text " +
                "FROM pro_presupuestos WHERE TraOrdenTrabajoId = @OrdenTrabajoId AND GenEstadoPresupuestoId = @PresupuestoEstadoId AND Estado = 1";
                var Lista = ADB.QueryList<T>(query, new
                        {
                            OrdenTrabajoId = ordenTrabajoId,
                            PresupuestoEstadoId = EstadoPresupuesto.PendienteDeAprobacionCliente
                        });
                tr.Result = Lista;
                tr.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }

            return tr;
        }


        /// <summary>
        /// Returns one row about the budget's current version: its numbers, the budget's type,
        /// company, client, product and work order, and the user who created the version, resolved
        /// to a person. CorreoEmpresarial comes through a LEFT JOIN and is null when that person
        /// has no employee row. The INNER JOINs drop the budget if any other link is missing.
        /// </summary>
        public Transaction ConsultarDatosAprobacionCliente<T>(long presupuestoId)
        {
            var tr = new Transaction();
            try
            {
                string query = "SELECT pp.Id AS PresupuestoId,ppv.VersionInterna,ppv.VersionExterna,gpt.Nombre AS PresupuestoTipo,ge.NombreComercial AS Empresa,gc.NombreComercial AS Cliente,gcp.Nombre AS Producto,tot.Codigo AS OrdenTrabajo,gp.NombreCompleto AS AprobadoPor,gp.Correo AS CorreoPersonal,gem.CorreoEmpresarial AS CorreoEmpresarial,ppv.FechaHoraCreacion AS FechaHora "+
                               "FROM pro_presupuestos pp "+
                               "INNER JOIN pro_presupuestos_versiones ppv ON pp.ProPresupuestoVersionId = ppv.Id "+
                               "INNER JOIN gen_presupuestos_tipos gpt ON gpt.Id = pp.GenPresupuestoTipoId "+
                               "INNER JOIN ges_empresas ge ON ge.Id = pp.GesEmpresaId "+
                               "INNER JOIN ges_clientes gc ON gc.Id = pp.GesClienteId "+
                               "INNER JOIN tra_ordenes_trabajo tot ON tot.Id = pp.TraOrdenTrabajoId "+
                               "INNER JOIN ges_clientes_productos gcp ON gcp.Id = tot.GesClienteProductoId "+
                               "INNER JOIN ges_usuarios gu ON gu.Id = ppv.GesUsuarioId "+
                               "INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId "+
                               "LEFT JOIN ges_empleados gem ON gem.GesPersonaId = gp.Id "+
                               "WHERE pp.Id = @PresupuestoId LIMIT 1";

                var Lista = ADB.Query<T>(query, new
                {
                    PresupuestoId = presupuestoId
                });
                tr.Result = Lista;
                tr.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }

            return tr;
        }


        /// <summary>
        /// Returns a paged list of budgets that match company, client and work order together, one
        /// row per header with its current version numbers. The count uses the same FROM and WHERE
        /// without ORDER or LIMIT, so RecordsTotal is the unpaged total while Result holds one
        /// page.
        /// </summary>
        public Transaction ListarPorEmpresaClienteOrdenTrabajo<T>(long empresaId, long clienteId, long ordenTrabajoId, RequestDT request)
        {
            var tr = new Transaction();
            try
            {
                string queryTotal = "SELECT COUNT(*) ";
                string queryFrom = "FROM pro_presupuestos pp " +
                "INNER JOIN pro_presupuestos_versiones ppv ON ppv.Id = pp.ProPresupuestoVersionId " +
                "INNER JOIN ges_clientes gc ON gc.Id = pp.GesClienteId " +
                "INNER JOIN tra_ordenes_trabajo tot ON tot.Id = pp.TraOrdenTrabajoId " +
                "INNER JOIN ges_clientes_productos gcp ON gcp.Id = tot.GesClienteProductoId ";
                string queryWhere = "WHERE pp.GesEmpresaId = @EmpresaId AND pp.GesClienteId = @ClienteId AND pp.TraOrdenTrabajoId = @OrdenTrabajoId ";

                var queryCount = queryTotal + " " + queryFrom + " " + queryWhere;

                var total = ADB.Query<int>(
                    queryCount,
                    new
                    {
                        EmpresaId = empresaId,
                        ClienteId = clienteId,
                        OrdenTrabajoId = ordenTrabajoId

                    }
                );

                var items = new List<T>();
                // When the count is zero the page query is skipped. Result is then an empty list
                // and RecordsTotal is 0.
                if (total > 0)
                {
                    var query = "SELECT pp.Id AS Id,ppv.Id AS VersionId,ppv.VersionInterna AS VersionInterna,ppv.VersionExterna AS VersionExterna,pp.Referencia AS Referencia,gc.NombreComercial AS Cliente,gcp.Nombre AS Producto ";
                    string queryOrder = request.SqlOrder;
                    string queryLimit = request.SqlLimit;

                    var queryCompleta = query + " " + queryFrom + " " + queryWhere + " " + queryOrder + " " + queryLimit;
                    items = ADB.QueryList<T>(
                        queryCompleta,
                        new
                        {
                            EmpresaId = empresaId,
                            ClienteId = clienteId,
                            OrdenTrabajoId = ordenTrabajoId
                        }
                    );
                }

                tr.Result = items;
                tr.RecordsTotal = total;
                tr.State = TransactionState. Ok;
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            return tr;
        }

        #endregion

        #region Metodo Auxiliar

        /// <summary>
        /// Returns the header's current state id. Editar and EditarFactoring compare it with the
        /// EstadoPresupuesto values. The catch only rethrows, so errors reach the caller as they
        /// are.
        /// </summary>
        public static long ConsultarEstadoPresupuestoId(long presupuestoId)
        {
            try
            {
                string query = "SELECT GenEstadoPresupuestoId AS PresupuestoEstadoId FROM pro_presupuestos WHERE Id = @PresupuestoId LIMIT 1";
                return ADB.Query<long>(query, new
                {
                    PresupuestoId = presupuestoId
                });
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the id of the version the header points at now. Editar, EditarFactoring,
        /// Consultar and ListarOpcionesProveedoresPorPresupuesto use it to scope version rows, item
        /// sums and tax rows.
        /// </summary>
        public static long ConsultarVersionPresupuestoId(long presupuestoId)
        {
            try
            {
                string query = "SELECT ProPresupuestoVersionId AS VersionPresupuestoId FROM pro_presupuestos WHERE Id = @PresupuestoId LIMIT 1";
                return ADB.Query<long>(query, new
                {
                    PresupuestoId = presupuestoId
                });
            }
            catch
            {
                throw;
            }
        }

        public static long ConsultarPresupuestoIdPorVersionId(long versionId)
        {
            var conn = new MySqlConnection();
            try
            {
                long resultado;
                conn = AccesoBaseDatos.AbrirConexion();
                var query = "SELECT ProPresupuestoId FROM pro_presupuestos_Versiones WHERE Id = @ProPresupuestoId LIMIT 1";

                using (var command = conn.CreateCommand())
                {
                    command.CommandText = query;
                    command.Prepare();

                    command.Parameters.AddWithValue("@ProPresupuestoId", versionId);

                    using (var dataReader = command.ExecuteReader())
                    {

                        resultado = Utils.AutoMapperField<long>(dataReader, "ProPresupuestoId");
                    }
                }

                return resultado;
            }
            catch (Exception)
            {

                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
        }

        /// <summary>
        /// Performs the same two reads as ConsultarPresupuestoExterno. It returns the raw
        /// TotalCostoExterno, zero included, and lets exceptions propagate instead of wrapping
        /// them.
        /// </summary>
        public static double ConsultarValorPresupuestoExterno(long presupuestoId)
        {
            var mySqlConnection = new MySqlConnection();
            try
            {
                mySqlConnection = AccesoBaseDatos.AbrirConexion();

                long presupuestoVersionId;
                double totalCostoExterno;

                var queryPresupuestoExternoId = "SELECT ProPresupuestoVersionId FROM pro_presupuestos WHERE Id = @ProPresupuestoId ";

                using (var commandPresupuestoExtenoId = mySqlConnection.CreateCommand())
                {
                    commandPresupuestoExtenoId.CommandText = queryPresupuestoExternoId;
                    commandPresupuestoExtenoId.Prepare();

                    commandPresupuestoExtenoId.Parameters.AddWithValue("@ProPresupuestoId", presupuestoId);

                    using (var commandPresupuestoExtenoIdResult = commandPresupuestoExtenoId.ExecuteReader())
                    {
                        presupuestoVersionId = Utils.AutoMapperField<long>(commandPresupuestoExtenoIdResult, "ProPresupuestoVersionId");
                    }
                }

                var queryValorCostosExternos = "SELECT TotalCostoExterno FROM pro_presupuestos_versiones WHERE Id = @ProPresupuestoVersionId ";

                using (var commandValorCostosExternos = mySqlConnection.CreateCommand())
                {
                    commandValorCostosExternos.CommandText = queryValorCostosExternos;
                    commandValorCostosExternos.Prepare();

                    commandValorCostosExternos.Parameters.AddWithValue("@ProPresupuestoVersionId", presupuestoVersionId);

                    using (var commandValorCostosExternosResult = commandValorCostosExternos.ExecuteReader())
                    {
                        totalCostoExterno = Utils.AutoMapperField<double>(commandValorCostosExternosResult, "TotalCostoExterno");
                    }
                }

                return totalCostoExterno;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(mySqlConnection);
            }
        }

        /// <summary>
        /// Returns the header's TotalFacturado, which no method in this class writes. The
        /// connection is closed in finally whether the read succeeds or not.
        /// </summary>
        public static double ConsultarValorTotalFacturas(long presupuestoId)
        {
            var mySqlConnection = new MySqlConnection();
            try
            {
                mySqlConnection = AccesoBaseDatos.AbrirConexion();

                double totalFacturado;

                var queryTotalFacturado = "SELECT TotalFacturado FROM pro_presupuestos WHERE Id = @ProPresupuestoId ";

                using (var commandTotalFacturado = mySqlConnection.CreateCommand())
                {
                    commandTotalFacturado.CommandText = queryTotalFacturado;
                    commandTotalFacturado.Prepare();

                    commandTotalFacturado.Parameters.AddWithValue("@ProPresupuestoId", presupuestoId);

                    using (var commandTotalFacturadoResult = commandTotalFacturado.ExecuteReader())
                    {
                        totalFacturado = Utils.AutoMapperField<double>(commandTotalFacturadoResult, "TotalFacturado");
                    }
                }

                return totalFacturado;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(mySqlConnection);
            }
        }

        /// <summary>
        /// Returns the header's company id, with any exception passed to the caller.
        /// </summary>
        public static long ConsultarEmpresaId(long presupuestoId)
        {
            long resultado = 0;
            try
            {
                string query = "SELECT GesEmpresaId FROM pro_presupuestos WHERE Id = @PresupuestoId";
                resultado = ADB.Query<long>(query, new
                {
                    PresupuestoId = presupuestoId
                });
            }
            catch (Exception)
            {
                throw;
            }
            return resultado;
        }

        /// <summary>
        /// Returns the header's client id. It has the same shape as ConsultarEmpresaId.
        /// </summary>
        public static long ConsultarClienteId(long presupuestoId)
        {
            long resultado = 0;
            try
            {
                string query = "SELECT GesClienteId FROM pro_presupuestos WHERE Id = @PresupuestoId";
                resultado = ADB.Query<long>(query, new
                {
                    PresupuestoId = presupuestoId
                });
            }
            catch (Exception)
            {
                throw;
            }
            return resultado;
        }

        /// <summary>
        /// Returns the header's company cost center id, GesEmpresaCentroCostoId.
        /// </summary>
        public static long ConsultarCentroCostoId(long presupuestoId)
        {
            long resultado = 0;
            try
            {
                string query = "SELECT GesEmpresaCentroCostoId FROM pro_presupuestos WHERE Id = @PresupuestoId";
                resultado = ADB.Query<long>(query, new
                {
                    PresupuestoId = presupuestoId
                });
            }
            catch (Exception)
            {
                throw;
            }
            return resultado;

        }

        /// <summary>
        /// Returns RentabilidadBruta as a float. CalcularTotal stores it as a percentage:
        /// TotalRentabilidadNeta over SubTotalExterno, times 100.
        /// </summary>
        public static float ConsultarRentabilidadBruta(long presupuestoId)
        {
            float resultado = 0;
            try
            {
                string query = "SELECT RentabilidadBruta FROM pro_presupuestos WHERE Id = @PresupuestoId";
                resultado = ADB.Query<float>(query, new
                {
                    PresupuestoId = presupuestoId
                });
            }
            catch (Exception)
            {
                throw;
            }
            return resultado;

        }

        /// <summary>
        /// Returns true only when the budget exists and belongs to the given work order. The COUNT
        /// is 0 or 1 for one id.
        /// </summary>
        public static bool ValidarOrdenTrabajoId(long ordenTrabajoId, long presupuestoId)
        {
            bool resultado = false;
            try
            {
                string query = "SELECT COUNT(*) FROM pro_presupuestos WHERE Id = @PresupuestoId AND TraOrdenTrabajoId = @OrdenTrabajoId";
                resultado = ADB.Query<int>(
                    query,
                    new
                    {
                        PresupuestoId = presupuestoId,
                        OrdenTrabajoId = ordenTrabajoId
                    }
                ) > 0;
            }
            catch (Exception)
            {
                throw;
            }
            return resultado;
        }

        /// <summary>
        /// Asks PresupuestoVersionBl.CrearExterna for an external version in state
        /// AprobadoPorCliente on the caller's transaction tr. Committing or rolling back is left to
        /// whoever owns tr.
        /// </summary>
        public static bool AprobarCliente(long presupuestoId, long presupuestoVersionId, object tr, dynamic sesion)
        {
            bool resultado = false;
            try
            {
                long? presupuestoVersionExternaId = PresupuestoVersionBl.CrearExterna(
                    presupuestoId,
                    presupuestoVersionId,
                    EstadoPresupuesto.AprobadoPorCliente,
                    sesion,
                    tr
                );
            }
            catch (Exception)
            {
                throw;
            }
            return resultado;

        }

        /// <summary>
        /// Returns false when the work order has no budgets. Otherwise it checks whether at least
        /// one budget is Cancelado and at least one is Cerrado, and returns true unless both are
        /// found. For example, an order with budgets in states 12 and 15 gives false, and one with
        /// budgets only in state 12 gives true.
        /// </summary>
        public static bool ValidarPresupuestoSinCerrarPorOrdenTrabajo(long ordenTrabajoId)
        {
            bool resultado = false;
            try
            {
                string queryNumeroPresupuestos = "SELECT COUNT(*) FROM pro_presupuestos WHERE TraOrdenTrabajoId = @OrdenTrabajoId";
                var numeroPresupuestos = ADB.Query<int>(
                    queryNumeroPresupuestos,
                    new
                    {
                        OrdenTrabajoId = ordenTrabajoId
                    }
                );
                if (numeroPresupuestos > 0)
                {
                    string queryCanceladoPresupuestos = "SELECT COUNT(*) FROM pro_presupuestos WHERE TraOrdenTrabajoId = @OrdenTrabajoId and GenEstadoPresupuestoId = @EstadoPresupuestoIdCancelado";
                    var canceladoPresupuestos = ADB.Query<int>(
                    queryCanceladoPresupuestos,
                    new
                    {
                        OrdenTrabajoId = ordenTrabajoId,
                        EstadoPresupuestoIdCancelado = EstadoPresupuesto.Cancelado.GetHashCode()
                    }
                    ) > 0;
                    string queryCerradoPresupuestos = "SELECT COUNT(*) FROM pro_presupuestos WHERE TraOrdenTrabajoId = @OrdenTrabajoId and GenEstadoPresupuestoId = @EstadoPresupuestoId";
                    var cerradoPresupuestos = ADB.Query<int>(
                    queryCerradoPresupuestos,
                    new
                    {
                        OrdenTrabajoId = ordenTrabajoId,
                        EstadoPresupuestoId = EstadoPresupuesto.Cerrado.GetHashCode()
                    }
                    ) > 0;
                    if (!canceladoPresupuestos || !cerradoPresupuestos)
                    {
                        resultado = true;
                    }else{
                        resultado = false;
                    }
                }else{
                    resultado = false;
                }

                
            }
            catch (Exception)
            {
                throw;
            }
            return resultado;
        }

        /// <summary>
        /// Recomputes every money figure of a budget version from its items, then writes the same
        /// set to the header and to the version row in one transaction. Editar and Consultar call
        /// it with the header's current version. The item sums cover only rows with Estado = 1, and
        /// most cover only top-level items.
        /// </summary>
        public static void CalcularTotal(long presupuestoId, long presupuestoVersionId)
        {

            var tran = ADB.GetTransaction();
            // Execution costs are the internal subtotal plus the excess of associated values. For
            // example, SubTotalInterno 600 and excedentes 50 give TotalCostosEjecucion 650.
            try {
            
                //Resumen Ingresos
                var SubTotalAsociadosAux = CalcularSubTotalAsociados(presupuestoId, presupuestoVersionId, tran);
                //Valores comisionables
                var TotalValoresComisionablesAux = CalcularTotalValoresComisionables(presupuestoId, presupuestoVersionId, tran);
                //Valores no comisionables
                var TotalValoresNoComisionablesAux = CalcularTotalValoresNoComisionables(presupuestoId, presupuestoVersionId, tran);
                //Excedentes asociados
                var TotalExcedenteAsociadosAux = CalcularTotalExcedentesAsociados(presupuestoId, presupuestoVersionId, tran);
                //Subtotal interno
                var SubTotalInternoAux = CalcularSubTotalInterno(presupuestoId, presupuestoVersionId, tran);

                //Costos de ejecución
                var TotalCostosEjecucionAux = SubTotalInternoAux + TotalExcedenteAsociadosAux;

                //Comisión presupuesto
                var TotalComision = ConsultarValorComision(presupuestoId, tran);
                // The percentage comes from the header's ValorComision, which is 0 when null, and
                // the method comes from GenTipoComisionId. .Value below throws when that id is
                // null, and the catch then rolls back and rethrows.
                var tipocomision = ConsultarTipoComision(presupuestoId, tran);
                decimal TotalComisionPresupuestoAux;

                // Dividida grosses up. With ValorComision 10 and 900 commissionable, division is
                // 0.9 and the commission is 900 / 0.9 - 900 = 100, which is 10% of 1000. A
                // ValorComision of 100 makes division 0, and the commission becomes 0 instead of a
                // division by zero. Any other type multiplies: 900 * 10 / 100 = 90.
                if(tipocomision.Value == (long)TipoComision.Dividida) {
                    //dividido
                    float division = ((100-TotalComision)/100);
                    TotalComisionPresupuestoAux = division == 0 ? 0 : TotalValoresComisionablesAux / Convert.ToDecimal(division) - TotalValoresComisionablesAux;
                } else if(tipocomision.Value == (long)TipoComision.Cero) {
                    //cero
                    TotalComisionPresupuestoAux = 0;
                } else {
                    //multiplica
                    TotalComisionPresupuestoAux = TotalValoresComisionablesAux * Convert.ToDecimal(TotalComision / 100f);
                }

                //Impuestos sobre la comisión
                var TotalImpuestosComisionPresupuestoAux = CalcularTotalImpuestosComisionPresupuesto(presupuestoId, TotalComisionPresupuestoAux, tran);

                // These three sums cover active top-level items of the version. The internal and
                // external costs are separate item columns from the internal and external
                // subtotals.
                var SubTotalExternoAux = CalcularSubTotalExterno(presupuestoId, presupuestoVersionId, tran);
                var TotalCostoInternoAux = CalcularCostoTotalInterno(presupuestoId, presupuestoVersionId, tran);
                var TotalCostoExternoAux = CalcularCostoTotalExterno(presupuestoId, presupuestoVersionId, tran);

                // With SubTotalExterno 1000, CostoInterno 600 and excedentes 50, this is 1000 -
                // 650 = 350.
                var TotalRentabilidadNetaAux = SubTotalExternoAux - (TotalCostoInternoAux + TotalExcedenteAsociadosAux);

                // This expresses the net result as a percentage of SubTotalExterno: 350 / 1000 *
                // 100 = 35. A zero SubTotalExterno gives 0 instead of dividing.
                var RentabilidadBrutaAux = SubTotalExternoAux == 0 ? 0 : TotalRentabilidadNetaAux / SubTotalExternoAux * 100;

                // Subtotal actividad
                var TotalActividadAux = SubTotalExternoAux + TotalComisionPresupuestoAux;

                //Utilidad comercial
                var UtilidadComercialAux = TotalActividadAux - (TotalCostoInternoAux + TotalExcedenteAsociadosAux);
                // With the commission of 100, TotalActividad is 1100 and UtilidadComercial is 1100
                // - 650 = 450. The percentage is then 450 / 1100 * 100, about 40.9. Zero activity
                // gives 0.
                var PorcentajeUtilidadComercialAux = TotalActividadAux == 0 ? 0 : UtilidadComercialAux / TotalActividadAux * 100;

                //Costos asociados a impuestos
                var TotalImpuestosAux = CalcularTotalConImpuetos(presupuestoId, presupuestoVersionId, TotalActividadAux, tran); 
                //Factoring
                var TotalFactoringAux = ConsultarTotalFactoring(presupuestoId, tran);
                
                // Each active tax percentage applies to TotalActividad. For example, 19 and 4 on
                // 1100 give 209 + 44 = 253, and a header factoring of 20 brings this total to 273.
                var TotalCostosFinancierosMasImpuestosAux = TotalImpuestosAux + TotalFactoringAux;

                //Utilidad Final
                var UtilidadFinalAux = UtilidadComercialAux - TotalCostosFinancierosMasImpuestosAux;

                // This subtracts internal cost and financial costs but not excedentes: 1000 + 100
                // - 600 - 273 = 227. UtilidadFinal above is 450 - 273 = 177.
                var TotalRentabilidadBrutaAux = SubTotalExternoAux + TotalComisionPresupuestoAux - TotalCostoInternoAux - TotalCostosFinancierosMasImpuestosAux;
                // This is UtilidadFinal as a percentage of TotalActividad: 177 / 1100 * 100, about
                // 16.1. Zero activity gives 0.
                var RentabilidadNetaAux = TotalActividadAux == 0 ? 0 : UtilidadFinalAux / TotalActividadAux * 100;

                // One parameter object feeds both UPDATEs. The header statement uses PresupuestoId
                // and the version statement uses PresupuestoVersionId, and each ignores the other.
                var parametros = new
                {
                    PresupuestoId = presupuestoId,
                    PresupuestoVersionId = presupuestoVersionId,
                    SubTotalInterno                 = SubTotalInternoAux,
                    TotalCostoInterno               = TotalCostoInternoAux,
                    SubTotalExterno                 = SubTotalExternoAux,
                    TotalCostoExterno               = TotalCostoExternoAux,
                    SubTotalAsociados               = SubTotalAsociadosAux,
                    RentabilidadNeta                = RentabilidadNetaAux,
                    TotalRentabilidadBruta          = TotalRentabilidadBrutaAux,
                    RentabilidadBruta               = RentabilidadBrutaAux,
                    TotalRentabilidadNeta           = TotalRentabilidadNetaAux,
                    TotalValoresComisionables       = TotalValoresComisionablesAux,
                    TotalValoresNoComisionables     = TotalValoresNoComisionablesAux,
                    TotalExcedenteAsociados         = TotalExcedenteAsociadosAux,
                    TotalCostosEjecucion            = TotalCostosEjecucionAux,
                    TotalComisionPresupuesto        = TotalComisionPresupuestoAux,
                    TotalImpuestosComisionPresupuesto = TotalImpuestosComisionPresupuestoAux,
                    TotalActividad                  = TotalActividadAux,
                    UtilidadComercial               = UtilidadComercialAux,
                    PorcentajeUtilidadComercial     = PorcentajeUtilidadComercialAux,
                    TotalImpuestos                  = TotalImpuestosAux,
                    Factoring                       = TotalFactoringAux,
                    TotalCostosFinancierosMasImpuestos = TotalCostosFinancierosMasImpuestosAux,
                    UtilidadFinal                   = UtilidadFinalAux
                };

                // Estado = 1 in the WHERE means an inactive header keeps its old totals. The
                // statement then matches no row and raises no error.
                string queryExterno = "UPDATE pro_presupuestos SET " +
                    " SubTotalInterno = @SubTotalInterno," +
                    " TotalCostoInterno = @TotalCostoInterno," +
                    " SubTotalExterno = @SubTotalExterno," +
                    " TotalCostoExterno = @TotalCostoExterno," +
                    " SubTotalAsociados = @SubTotalAsociados," +
                    " RentabilidadNeta = @RentabilidadNeta," +
                    " TotalRentabilidadBruta = @TotalRentabilidadBruta," +
                    " RentabilidadBruta = @RentabilidadBruta," +
                    " TotalRentabilidadNeta = @TotalRentabilidadNeta," +
                    " TotalValoresComisionables = @TotalValoresComisionables," +
                    " TotalValoresNoComisionables = @TotalValoresNoComisionables," +
                    " TotalExcedenteAsociados = @TotalExcedenteAsociados," +
                    " TotalCostosEjecucion = @TotalCostosEjecucion," +
                    " TotalComisionPresupuesto = @TotalComisionPresupuesto," +
                    " TotalImpuestosComisionPresupuesto = @TotalImpuestosComisionPresupuesto," +
                    " TotalActividad = @TotalActividad," +
                    " UtilidadComercial = @UtilidadComercial," +
                    " PorcentajeUtilidadComercial = @PorcentajeUtilidadComercial, " +
                    " TotalImpuestos = @TotalImpuestos," +
                    " Factoring = @Factoring," +
                    " TotalCostosFinancierosMasImpuestos = @TotalCostosFinancierosMasImpuestos," +
                    " UtilidadFinal = @UtilidadFinal " +
                    "WHERE Id = @PresupuestoId AND Estado = 1 ";
                    
                ADB.Update(queryExterno, parametros, tran);

                // The version row receives the identical columns, so after each run the header and
                // the calculated version carry equal figures.
                string queryInterno = "UPDATE pro_presupuestos_versiones SET " +
                    " SubTotalInterno = @SubTotalInterno," +
                    " TotalCostoInterno = @TotalCostoInterno," +
                    " SubTotalExterno = @SubTotalExterno," +
                    " TotalCostoExterno = @TotalCostoExterno," +
                    " SubTotalAsociados = @SubTotalAsociados," +
                    " RentabilidadNeta = @RentabilidadNeta," +
                    " TotalRentabilidadBruta = @TotalRentabilidadBruta," +
                    " RentabilidadBruta = @RentabilidadBruta," +
                    " TotalRentabilidadNeta = @TotalRentabilidadNeta," +
                    " TotalValoresComisionables = @TotalValoresComisionables," +
                    " TotalValoresNoComisionables = @TotalValoresNoComisionables," +
                    " TotalExcedenteAsociados = @TotalExcedenteAsociados," +
                    " TotalCostosEjecucion = @TotalCostosEjecucion," +
                    " TotalComisionPresupuesto = @TotalComisionPresupuesto," +
                    " TotalImpuestosComisionPresupuesto = @TotalImpuestosComisionPresupuesto," +
                    " TotalActividad = @TotalActividad," +
                    " UtilidadComercial = @UtilidadComercial," +
                    " PorcentajeUtilidadComercial = @PorcentajeUtilidadComercial, " +
                    " TotalImpuestos = @TotalImpuestos," +
                    " Factoring = @Factoring," +
                    " TotalCostosFinancierosMasImpuestos = @TotalCostosFinancierosMasImpuestos," +
                    " UtilidadFinal = @UtilidadFinal " +
                    "WHERE Id = @PresupuestoVersionId AND Estado = 1 ";
                    
                ADB.Update(queryInterno, parametros, tran);

                // Both updates become visible together at this point.
                ADB.Commit(tran);

            }
            catch(Exception)
            {

                // The rollback undoes whichever update already ran. The exception is then rethrown
                // to the caller, whose catch turns it into Message.
                ADB.Rollback(tran);
                throw;
            }
        }

        /// <summary>
        /// Sums SubTotalAsociados over active top-level items of the version, leaving out child
        /// items with ProPresupuestoItemId set. A null sum, as when no item matches, becomes 0.
        /// CalcularTotal stores it without using it in another formula.
        /// </summary>
        public static decimal CalcularSubTotalAsociados(long presupuestoId, long presupuestoVersionId, object tr)
        {
            decimal resultado = 0;
            try
            {
                string query = "SELECT SUM(SubTotalAsociados) AS Total FROM pro_presupuestos_items WHERE ProPresupuestoId = @PresupuestoId AND ProPresupuestoVersionId = @PresupuestoVersionId AND ProPresupuestoItemId IS NULL AND Estado = 1 LIMIT 1";
                resultado = ADB.Query<decimal?>(
                    query,
                    new
                    {
                        PresupuestoId = presupuestoId,
                        PresupuestoVersionId = presupuestoVersionId
                    }
                ).GetValueOrDefault();
            }
            catch (Exception)
            {
                throw;
            }
            return resultado;
        }

        /// <summary>
        /// Covers active top-level items with Comisionable = 1. This sum is the base on which
        /// CalcularTotal computes the commission.
        /// </summary>
        public static decimal CalcularTotalValoresComisionables(long presupuestoId, long presupuestoVersionId, object tr)
        {
            
            decimal resultado = 0;
            try
            {
                
                string query = "SELECT SUM(SubTotalExterno) AS Total FROM pro_presupuestos_items WHERE ProPresupuestoId = @PresupuestoId AND ProPresupuestoVersionId = @PresupuestoVersionId AND Estado = 1 AND Comisionable = 1 AND ProPresupuestoItemId IS NULL LIMIT 1";
               
               resultado = ADB.Query<decimal?>(
                    query,
                    new
                    {
                        PresupuestoId = presupuestoId,
                        PresupuestoVersionId = presupuestoVersionId
                    }
                ).GetValueOrDefault();
            }
            catch (Exception)
            {
                throw;
            }
            return resultado;
        }

        /// <summary>
        /// This is the Comisionable = 0 counterpart. CalcularTotal stores it as
        /// TotalValoresNoComisionables and uses it in no other formula.
        /// </summary>
        public static decimal CalcularTotalValoresNoComisionables(long presupuestoId, long presupuestoVersionId, object tr)
        {
            decimal resultado = 0;
            try
            {
                string query = "SELECT SUM(SubTotalExterno) AS Total FROM pro_presupuestos_items WHERE ProPresupuestoId = @PresupuestoId AND ProPresupuestoVersionId = @PresupuestoVersionId AND Estado = 1 AND Comisionable = 0 AND ProPresupuestoItemId IS NULL LIMIT 1";
                resultado = ADB.Query<decimal?>(
                    query,
                    new
                    {
                        PresupuestoId = presupuestoId,
                        PresupuestoVersionId = presupuestoVersionId
                    },tr
                ).GetValueOrDefault();
            }
            catch (Exception)
            {
                throw;
            }
            return resultado;
        }

        /// <summary>
        /// Unlike the other sums, this one includes child items, and only items where
        /// SubTotalAsociados exceeds SubTotalInterno contribute. For example, items (300, 250) and
        /// (100, 200) give 50: the second item is skipped rather than subtracting 100.
        /// </summary>
        public static decimal CalcularTotalExcedentesAsociados(long presupuestoId, long presupuestoVersionId, object tr)
        {
            decimal resultado = 0;
            try
            {
                string query = "SELECT SUM(SubTotalAsociados - SubTotalInterno) AS Total FROM pro_presupuestos_items WHERE ProPresupuestoId = @PresupuestoId AND ProPresupuestoVersionId = @PresupuestoVersionId AND Estado = 1 AND SubTotalAsociados > SubTotalInterno LIMIT 1";
                resultado = ADB.Query<decimal?>(
                    query,
                    new
                    {
                        PresupuestoId = presupuestoId,
                        PresupuestoVersionId = presupuestoVersionId
                    },tr
                ).GetValueOrDefault();
            }
            catch (Exception)
            {
                throw;
            }
            return resultado;
        }

        /// <summary>
        /// Returns the top-level external subtotal of the version. It is the base for
        /// TotalActividad and for RentabilidadBruta.
        /// </summary>
        public static decimal CalcularSubTotalExterno(long presupuestoId, long presupuestoVersionId, object tr)
        {
            decimal resultado = 0;
            try
            {
                string query = "SELECT SUM(SubTotalExterno) AS Total FROM pro_presupuestos_items WHERE ProPresupuestoId = @PresupuestoId AND ProPresupuestoVersionId = @PresupuestoVersionId AND Estado = 1 AND ProPresupuestoItemId IS NULL LIMIT 1";
                resultado = ADB.Query<decimal?>(
                    query,
                    new
                    {
                        PresupuestoId = presupuestoId,
                        PresupuestoVersionId = presupuestoVersionId
                    }
                ).GetValueOrDefault();
            }
            catch (Exception)
            {
                throw;
            }
            return resultado;
        }

        /// <summary>
        /// Returns the sum of SubTotalInterno. CalcularTotal adds it to excedentes for
        /// TotalCostosEjecucion, while the profit formulas use CostoInterno instead.
        /// </summary>
        public static decimal CalcularSubTotalInterno(long presupuestoId, long presupuestoVersionId, object tr)
        {
            decimal resultado = 0;
            try
            {
                string query = "SELECT SUM(SubTotalInterno) AS Total FROM pro_presupuestos_items WHERE ProPresupuestoId = @PresupuestoId AND ProPresupuestoVersionId = @PresupuestoVersionId AND Estado = 1 AND ProPresupuestoItemId IS NULL LIMIT 1";
                resultado = ADB.Query<decimal?>(
                    query,
                    new
                    {
                        PresupuestoId = presupuestoId,
                        PresupuestoVersionId = presupuestoVersionId
                    }
                ).GetValueOrDefault();
            }
            catch (Exception)
            {
                throw;
            }
            return resultado;
        }

        /// <summary>
        /// Returns the sum of CostoInterno, the internal cost subtracted in TotalRentabilidadNeta,
        /// UtilidadComercial and TotalRentabilidadBruta.
        /// </summary>
        public static decimal CalcularCostoTotalInterno(long presupuestoId, long presupuestoVersionId, object tr)
        {
            decimal resultado = 0;
            try
            {
                string query = "SELECT SUM(CostoInterno) AS Total FROM pro_presupuestos_items WHERE ProPresupuestoId = @PresupuestoId AND ProPresupuestoVersionId = @PresupuestoVersionId AND Estado = 1 AND ProPresupuestoItemId IS NULL LIMIT 1";
                resultado = ADB.Query<decimal?>(
                    query,
                    new
                    {
                        PresupuestoId = presupuestoId,
                        PresupuestoVersionId = presupuestoVersionId
                    }
                ).GetValueOrDefault();
            }
            catch (Exception)
            {
                throw;
            }
            return resultado;
        }

        /// <summary>
        /// Returns the sum stored as TotalCostoExterno. ConsultarPresupuestoExterno and
        /// ConsultarValorPresupuestoExterno later read that value from the version row.
        /// </summary>
        public static decimal CalcularCostoTotalExterno(long presupuestoId, long presupuestoVersionId, object tr)
        {
            decimal resultado = 0;
            try
            {
                string query = "SELECT SUM(CostoExterno) AS Total FROM pro_presupuestos_items WHERE ProPresupuestoId = @PresupuestoId AND ProPresupuestoVersionId = @PresupuestoVersionId AND Estado = 1 AND ProPresupuestoItemId IS NULL LIMIT 1";
                resultado = ADB.Query<decimal?>(
                    query,
                    new
                    {
                        PresupuestoId = presupuestoId,
                        PresupuestoVersionId = presupuestoVersionId
                    }
                ).GetValueOrDefault();
            }
            catch (Exception)
            {
                throw;
            }
            return resultado;
        }

        /// <summary>
        /// Returns the commission percentage from an active header as a float. A null value or an
        /// inactive header gives 0, which makes Multiplicada yield 0 and Dividida divide by 1, also
        /// yielding 0.
        /// </summary>
        public static float ConsultarValorComision(long presupuestoId, object tr)
        {
            float resultado = 0;
            try
            {
                string query = "SELECT ValorComision AS ValorComision FROM pro_presupuestos WHERE Id = @PresupuestoId AND Estado = 1 LIMIT 1";
                resultado = ADB.Query<float?>(
                    query,
                    new
                    {
                        PresupuestoId = presupuestoId
                    }, tr
                ).GetValueOrDefault();
            }
            catch (Exception)
            {
                throw;
            }
            return resultado;
        }

        /// <summary>
        /// Returns GenTipoComisionId as a nullable value. Unlike ConsultarValorComision, it does
        /// not filter on Estado.
        /// </summary>
        public static long? ConsultarTipoComision(long presupuestoId, object tr)
        {
            long? resultado = null;
            try
            {
                string query = "SELECT GenTipoComisionId AS TipoComisionId FROM pro_presupuestos WHERE Id = @PresupuestoId";
                resultado = ADB.Query<long?>(
                    query,
                    new
                    {
                        PresupuestoId = presupuestoId
                    }, tr
                );
            }
            catch (Exception)
            {
                throw;
            }
            return resultado;
        }

        /// <summary>
        /// Works like CalcularTotalValoresComisionables but without a version filter, so it sums
        /// active top-level commissionable items across all versions of the budget.
        /// </summary>
        public static decimal CalcularTotalValoresComisionablesExternos(long presupuestoId, object tr)
        {
            decimal resultado = 0;
            try
            {
                string query = "SELECT SUM(SubTotalExterno) AS Total FROM pro_presupuestos_items WHERE ProPresupuestoId = @PresupuestoId AND Estado = 1 AND Comisionable = 1 AND ProPresupuestoItemId IS NULL LIMIT 1";
                resultado = ADB.Query<decimal?>(query, new {PresupuestoId = presupuestoId}, tr).GetValueOrDefault();
            }
            catch(Exception)
            {
                throw;
            }
            return resultado;
        }

        /// <summary>
        /// Adds totalActividad times each active tax percentage of the budget. The query filters
        /// only by budget, so it depends on Editar having set earlier tax rows to Estado = 0. No
        /// active rows gives 0. Example: 1100 with taxes 19 and 4 gives 253.
        /// </summary>
        public static decimal CalcularTotalConImpuetos(long presupuestoId, long presupuestoVersionId, decimal totalActividad, object tr){
            
            decimal resultado = 0;
            try
            {
                string query = "SELECT Valor FROM pro_presupuestos_impuestos WHERE ProPresupuestoId = @PresupuestoId AND Estado = 1";
                var impuestos = ADB.QueryList<float>(
                    query,
                    new{
                        PresupuestoId = presupuestoId
                    }
                    , tr
                );

                if (impuestos != null && impuestos.Count > 0){
                    foreach (float impuesto in impuestos)
                    {
                        resultado += totalActividad * ( Convert.ToDecimal(impuesto) / 100);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return resultado;
        }
        
        /// <summary>
        /// Overwrites only the header's TotalCostosFinancierosMasImpuestos on the given
        /// transaction. The version row is left as it is until CalcularTotal writes both again.
        /// </summary>
        public static void ActualizarTotalCostosFinancierosEImpuestos(long presupuestoId, long presupuestoVersionId, decimal totalCostosFinancierosEImpuestos, object tr){
            try
            {
                string query = "UPDATE pro_presupuestos SET TotalCostosFinancierosMasImpuestos = @TotalCostosFinancierosEImpuestos WHERE Id = @PresupuestoId AND Estado = 1 " ;
                    
                ADB.Update(
                    query,
                    new
                    {
                        PresupuestoId = presupuestoId,
                        PresupuestoVersionId = presupuestoVersionId,
                        TotalCostosFinancierosEImpuestos = totalCostosFinancierosEImpuestos
                    }
                    , tr
                );
            }
            catch (Exception)
            {
                throw;
            }
        }
        
        /// <summary>
        /// Returns the header Factoring that EditarFactoring sets. A null value or an inactive
        /// header gives 0.
        /// </summary>
        public static decimal ConsultarTotalFactoring(long presupuestoId, object tr)
        {
            decimal resultado = 0;
            try
            {
                string query = "SELECT Factoring FROM pro_presupuestos WHERE Id = @PresupuestoId AND Estado = 1 LIMIT 1";
                resultado = ADB.Query<decimal?>(query, new {PresupuestoId = presupuestoId}, tr).GetValueOrDefault();
            }
            catch(Exception)
            {
                throw;
            }
            return resultado;
        }

        //Total impuestos sobre la Comisión
        public static decimal CalcularTotalImpuestosComisionPresupuesto(long presupuestoId,decimal totalComisionPresupuesto, object tr){
            // Applies each active tax percentage of the budget to the commission amount. For
            // example, a commission of 100 with taxes 19 and 4 gives 23. CalcularTotal stores the
            // result as TotalImpuestosComisionPresupuesto and subtracts it nowhere.
            decimal resultado = 0;
            try
            {
                 string query = "SELECT Valor FROM pro_presupuestos_impuestos WHERE ProPresupuestoId = @PresupuestoId AND Estado = 1";
                var impuestos = ADB.QueryList<float>(query, new{PresupuestoId = presupuestoId}, tr);
                foreach (float impuesto in impuestos)
                {
                    resultado += totalComisionPresupuesto * Convert.ToDecimal(impuesto / 100f);
                }
            }
            catch (Exception)
            {
                throw;
            }
            return resultado;
        }

        
        /// <summary>
        /// Returns true when the work order has at least one active budget whose state is none of
        /// InicialsinAprobar, RechazadoPorCliente, PendienteDeCancelacion, CancelacionRechazada and
        /// Cancelado. For example, one active budget in state 7 gives true, and one in state 15
        /// gives false.
        /// </summary>
        public static bool ValidarPresupuestoATrasladar(long ordenTrabajoId)
        {
            bool resultado = false;
            try
            {
                string query = "SELECT COUNT(*) FROM pro_presupuestos "+
                "WHERE TraOrdenTrabajoId = @OrdenTrabajoId AND "+
                "( GenEstadoPresupuestoId <> @EstadoInicialSinAprobarId "+
                " AND GenEstadoPresupuestoId <> @EstadoRechazadoPorClienteId "+
                " AND GenEstadoPresupuestoId <> @EstadoPendienteDeCancelacionId "+
                " AND GenEstadoPresupuestoId <> @EstadoCancelacionRechazadaId "+
                " AND GenEstadoPresupuestoId <> @EstadoCanceladaId "+
                " )"+
                "AND Estado = 1";

                resultado = ADB.Query<int>(
                    query,
                    new
                    {
                        OrdenTrabajoId = ordenTrabajoId,
                        EstadoInicialSinAprobarId = EstadoPresupuesto.InicialsinAprobar.GetHashCode(),
                        EstadoRechazadoPorClienteId = EstadoPresupuesto.RechazadoPorCliente.GetHashCode(),
                        EstadoPendienteDeCancelacionId = EstadoPresupuesto.PendienteDeCancelacion.GetHashCode(),
                        EstadoCancelacionRechazadaId = EstadoPresupuesto.CancelacionRechazada.GetHashCode(),
                        EstadoCanceladaId = EstadoPresupuesto.Cancelado.GetHashCode()
                    }
                ) > 0;
            }
            catch (Exception)
            {
                throw;
            }
            return resultado;
        }
        
        /// <summary>
        /// Reads the Totalizado flag. Consultar checks it to decide whether totals must be computed
        /// before the budget is read.
        /// </summary>
        public static bool ValidarTotalizado(long presupuestoId)
        {
            var resultado = false;

            try
            {
                string query = "SELECT Totalizado FROM pro_presupuestos WHERE Id = @PresupuestoId LIMIT 1";
                resultado = ADB.Query<bool>(query, new { PresupuestoId = presupuestoId });
            }
            catch (Exception)
            {
                throw;
            }
            return resultado;
        }
        
        /// <summary>
        /// Sets the flag to 1. No method in this class sets it back to 0, so after the first
        /// Consultar the totals change only through explicit CalcularTotal calls such as the one in
        /// Editar.
        /// </summary>
        public static void ActualizarTotalizado(long presupuestoId)
        {
            try
            {
                string query = "UPDATE pro_presupuestos SET Totalizado = 1 WHERE Id = @PresupuestoId";
                ADB.Update(query,
                            new
                            {
                                PresupuestoId = presupuestoId
                            });
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the header's classification id, GenPresupuestoClasificacionId.
        /// </summary>
        public static long ConsultarClasificacionId(long presupuestoId)
        {
            long resultado = 0;
            try
            {
                string query = "SELECT GenPresupuestoClasificacionId FROM pro_presupuestos WHERE Id = @PresupuestoId";
                
                resultado = ADB.Query<long>(
                    query,
                    new
                    {
                        PresupuestoId = presupuestoId
                    }
                );
            }
            catch (Exception)
            {
                throw;
            }
            return resultado;
        }

        /// <summary>
        /// Returns Bloqueo as Bloquear stored it. Editar and EditarFactoring treat 1 as locked.
        /// </summary>
        public static long ConsultarBloqueoPresupuestoId(long presupuestoId)
        {
            try
            {
                var query = "SELECT Bloqueo AS Bloqueo FROM pro_presupuestos WHERE Id = @PresupuestoId LIMIT 1";
                return ADB.Query<long>(
                    query,
                    new
                    {
                        PresupuestoId = presupuestoId
                    }
                );
            }
            catch
            {
                throw;
            }
        }
        
        /// <summary>
        /// Sums TotalLegalizacion over all legalizations of all advances of the budget. COALESCE
        /// gives 0 when there are none. The sum is read as a long and returned as a decimal.
        /// </summary>
        public static decimal CalcularSubTotalLegalizacion(long presupuestoId)
        {
            long resultado = 0;
            try
            {
                string query = "SELECT COALESCE(SUM(TotalLegalizacion),0) AS Total FROM pro_presupuestos_anticipos_legalizaciones ppal INNER JOIN pro_presupuestos_anticipos ppa ON ppa.Id = ppal.ProPresupuestoAnticipoId WHERE ppa.ProPresupuestoId = @PresupuestoId";
                resultado = ADB.Query<long>(
                    query,
                    new
                    {
                        PresupuestoId = presupuestoId
                    }
                );
            }
            catch (Exception)
            {
                throw;
            }
            return resultado;
        }
        /// <summary>
        /// Cancels a budget only when it has no purchase orders, advances or production orders. In
        /// that case it creates an internal version in state Cancelado through
        /// PresupuestoVersionBl.CrearInterna on tran, commits, and then sets the header state to
        /// 15, the value of Cancelado, in a separate statement.
        /// </summary>
        public Transaction cancelarPPTO(long presupuestoId, long presupuestoVersionId, long? estado){
            bool canceladoAux = false;
            // Records that tran has already been committed or rolled back, so the catch does not
            // roll it back again.
            bool tranFinalizada = false;
            Transaction tr = new Transaction();
            // The transaction is opened before the checks, and both branches below end it.
            object tran = ADB.GetTransaction();
            long? presupuestoVersionInternaId;
            presupuestoVersionInternaId = null;
            try{

                if (canceladoAux == false){
                    //valida que el presupuesto se pueda cancelar dependiendo de si hay alguna OrdenCompra, Anticipo u OrdenProduccion creada, para si es asi, cancelar es invalido
           
                   
                    var queryContarAO = "SELECT "
                    +" COUNT(*) "
                    +"FROM pro_presupuestos propre "
                    +"INNER JOIN pro_presupuestos_ordenes_compras propreoc "
                    +"ON propre.Id = propreoc.ProPresupuestoId "
                    +"WHERE propre.Id=@PresupuestoId";
                   
                    // Each count joins the header to one dependent table. Any row for the budget
                    // in pro_presupuestos_ordenes_compras, pro_presupuestos_anticipos or
                    // pro_presupuestos_ordenes_produccion blocks the cancellation, whatever its
                    // own status.
                    var OrdenesCompraCreadas = ADB.Query<int>(
                        queryContarAO,
                        new
                        {
                            PresupuestoId              = presupuestoId
                        });

                    var queryContarAA = "SELECT "
                    +" COUNT(*) "
                    +"FROM pro_presupuestos propre "
                    +"INNER JOIN pro_presupuestos_anticipos propreant "
                    +"ON propre.Id = propreant.ProPresupuestoId "
                    
                    +"WHERE propre.Id=@PresupuestoId";
                    

                    var AnticiposCreadas = ADB.Query<int>(
                        queryContarAA,
                        new
                        {
                            PresupuestoId              = presupuestoId
                        });

                    var queryContarOP = "SELECT "
                    +" COUNT(*) "
                    +"FROM pro_presupuestos propre "
                    +"INNER JOIN pro_presupuestos_ordenes_produccion propreop "
                    +"ON propre.Id = propreop.ProPresupuestoId "
                    +"WHERE propre.Id=@PresupuestoId ";
                    
                    var OrdenesProduccionCreadas = ADB.Query<int>(
                        queryContarOP,
                        new
                        {
                            PresupuestoId              = presupuestoId
                        });

                    // All three counts must be 0. For example, one advance and no orders lead to
                    // the rollback branch and its error message.
                    if((OrdenesCompraCreadas == 0 && AnticiposCreadas == 0) && OrdenesProduccionCreadas == 0){
                        //realiza el cancelar el presupuesto como un cambio de version
                        presupuestoVersionInternaId = PresupuestoVersionBl.CrearInterna(
                        presupuestoId,
                        presupuestoVersionId,
                        EstadoPresupuesto.Cancelado,
                        _sesion,
                        tran);

                        canceladoAux = true;

                        //actualiza el estado del presupuesto a cancelado
                        
                        string queryUpdatePresupuestoEstado =
                           @"UPDATE pro_presupuestos SET 
                            GenEstadoPresupuestoId = 15
                           WHERE Id = @PresupuestoId";

                        // The commit comes before the header update, which ADB.Update runs without
                        // tran. If that update throws, tranFinalizada keeps the catch from rolling
                        // back, and the Cancelado version row stays saved.
                        ADB.Commit(tran);
                        tranFinalizada = true;

                        long updatePresupuestoEstado = ADB.Update(
                               queryUpdatePresupuestoEstado,
                               new
                               {
                                   PresupuestoId = presupuestoId
                               }
                           );

                        

                        tr.State = TransactionState.Ok;
                        tr.Message = "Transacción realizada correctamente";   
                    
                    }else{
                        canceladoAux = false;
                        tranFinalizada = true;
                        // Nothing was written on tran in this branch, so the rollback only ends it
                        // before the error is reported.
                        ADB.Rollback(tran);
                        tr.State = TransactionState.Error;
                        tr.Message = "El presupuesto tiene Anticipos o Ordenes de Compra / Producción creados";    
                    }
    
                }
                
            }
            catch(Exception ex){
                // The rollback runs only if neither branch has already ended the transaction.
                if (!tranFinalizada) ADB.Rollback(tran);
                tr.Message = ex.Message;
            }
            return tr;
        }


        #endregion
    }
}
