/*
 * Returns the active gen_ordenes_trabajo_razones rows of one Tipo as Value/text pairs in a
 * Transaction, filtered through a bound parameter; errors leave only the exception message.
 */
using System;
using System.Collections.Generic;
using PPE.Utils;
using DAL;

namespace BL.General
{
    public class OrdenTrabajoRazonesBl
    {
        public Transaction ListarOpcionesPorTipo<T>(long tipoId)
        {
            Transaction oRetorno = new Transaction();

            try
            {
                string sql = @"SELECT rca.Id AS Value, rca.Nombre AS text FROM gen_ordenes_trabajo_razones rca WHERE rca.Tipo = @TipoId AND rca.Estado = 1 ";

                // The anonymous object's TipoId property supplies the @TipoId placeholder, so the
                // two names must stay identical.
                var parametros = new { TipoId = tipoId };

                List<T> oLista = ADB.QueryList<T>(sql, parametros);
                oRetorno.Result = oLista;
                oRetorno.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                oRetorno.Message = ex.Message;
            }

            return oRetorno;
        }
    }
}
