/*
 * Turns an approved quotation into a budget by creating an internal version of it in a database
 * transaction, and reports the outcome through a returned Transaction rather than an exception.
 * The state check and version lookup run before the transaction opens, so a rejected quotation
 * never opens one.
 */
using System;
using DAL;
using PPE.Utils;

namespace BL.Produccion
{
    public class PresupuestoCotizacionBl
    {
        private readonly dynamic _sesion;

        public PresupuestoCotizacionBl(dynamic sesion)
        {
            _sesion = sesion;
        }

        public Transaction ConvertirEnPresupuesto(dynamic model)
        {
            var transaction = new Transaction();
            try
            {
                long presupuestoCotizacionId = model.PresupuestoId;
                var estado = PresupuestoBl.ConsultarEstadoPresupuestoId(presupuestoCotizacionId);
                // Only a quotation in the approved-quotation state goes on; any other state
                // returns early with this message and State left as constructed.
                if (estado != PresupuestoBl.EstadoPresupuesto.CotizacionAprobada.GetHashCode())
                {
                    transaction.Message = "No se encuentra en estado \"Cotización Aprobada\".";
                    return transaction;
                }

                var presupuestoCupertinoVersionId = PresupuestoBl.ConsultarVersionPresupuestoId(presupuestoCotizacionId);

                object myTrans = ADB.GetTransaction();
                try
                {
                    // The new version starts as initial and unapproved, and is written through
                    // myTrans so the commit or rollback covers it.
                    PresupuestoVersionBl.CrearInterna(presupuestoCotizacionId,
                        presupuestoCupertinoVersionId, PresupuestoBl.EstadoPresupuesto.InicialsinAprobar, _sesion, myTrans);

                    ADB.Commit(myTrans);
                    transaction.Message = "Transacción finalizada correctamente.";
                    transaction.State = TransactionState.Ok;
                }
                catch (Exception)
                {
                    // Rolling back and rethrowing lets the outer catch copy the exception's
                    // message into the result.
                    ADB.Rollback(myTrans);
                    throw;
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            return transaction;
        }
    }
}
