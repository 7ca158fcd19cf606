/*
 * Edits one legalization item and keeps the legalization's totals in step with it. First, the new
 * item total plus the total of the items left unchanged is checked against the advance value plus
 * a 20% margin. The item update then runs and commits in its own database transaction. A second
 * transaction recomputes the legalization totals from the stored items and updates its taxes.
 */
using System;
using PPE.Utils;
using MySql.Data.MySqlClient;
using BL.Gestion;
using BL.General;




namespace BL.Produccion
{
    public partial class LegalizacionBl
    {
        public Transaction Editar(dynamic model)
        {
            var transaccion = new Transaction();
            string resultado = "";
            try
            {
                var transaccionDb = DAL.ADB.GetTransaction();

                //-- Consultar Valor anticipo
                decimal valorAnticipo = (decimal)AnticipoBl.ConsultarValorAnticipo(model.AnticipoId);
                //--Consultar el total de los items que no se modificarán en la transacción
                decimal totalItemsNoModificados = (decimal)ConsultarTotalItemsNoModificados(model.LegalizacionId, model.Id);
                //-- ConsultarTotalItem + totalItemNoModificado
                decimal totalItemsNoModificado = (decimal)Convert.ToDecimal(model.Total) + totalItemsNoModificados;
                /*Validar Si el total de los ítems es mayor al valorAnticipo*/
                if (totalItemsNoModificado > (valorAnticipo + ((valorAnticipo * 20) / 100)))
                {
                    // For example, an advance of 1000 allows up to 1200, so an edited item of 700
                    // with 550 in the other items gives 1250 and is rejected.
                    transaccion = new Transaction { Message = "No se puede legalizar un valor superior al total del anticipo.", State = TransactionState.Error };
                    // Nothing has been written yet, so rolling back only closes the transaction
                    // opened above.
                    DAL.ADB.Rollback(transaccionDb);
                    return transaccion;
                }


                Nullable<Int64> itemLegalizacionId;
                try
                {
                    /*Actualiza el ítem de legalización */
                    itemLegalizacionId = (Nullable<Int64>)ActualizarItemLegalizacion(model, _sesion, transaccionDb);
                    // The item values are stored before the totals are recomputed from them below.
                    DAL.ADB.Commit(transaccionDb);
                }
                catch (Exception)
                {
                    DAL.ADB.Rollback(transaccionDb);
                    throw;
                }

                // A new transaction is needed because the previous one was committed, so a
                // rollback below leaves the item update in place.
                transaccionDb = DAL.ADB.GetTransaction();
                try
                {
                    /*Obtener el total de todas las legalizaciones y del item*/
                    decimal totalValorItem = (decimal)ConsultarTotalValorItem(model.LegalizacionId);
                    decimal totalImpuestosItem = (decimal)ConsultarTotalImpuestosItem(model.LegalizacionId);
                    decimal totalItem = (decimal)ConsultarTotalItem(model.LegalizacionId);

                    /*Actualiza EL TOTAL DE LA LEGALIZACION*/

                    ActualizarTotalesLegalizacion(model.LegalizacionId, totalValorItem, totalImpuestosItem, totalItem, _sesion, transaccionDb);

                    // The taxes are tied to the id returned by the item update.
                    ActualizarImpuestosLegalizacion(model, itemLegalizacionId.Value, _sesion, transaccionDb);

                    /* INFORME DE RESULTADOS */
                    string itemLegalizacionIdResultado = String.Format("{0} {1}", "Se ha actualizado el correctamente item # ", itemLegalizacionId);
                    transaccion = new Transaction { Message = itemLegalizacionIdResultado, State = TransactionState.Information, Result = 1 };
                    DAL.ADB.Commit(transaccionDb);
                }
                catch (Exception)
                {
                    DAL.ADB.Rollback(transaccionDb);
                    throw;
                }
            }
            catch (Exception ex) { transaccion.Message= ex.Message ; }

            // Exceptions rethrown by either inner block are caught just above, and only their
            // message is copied onto this result.
            return transaccion;
        }
    }
}
