using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using PPE.Utils;
using BL.General;
using BL.Gestion;
using DAL;

namespace BL.Produccion
{
    public partial class LegalizacionBl
    {
        /// <summary>
        /// Cancela el item de una legalizacion
        /// </summary>
        /// <param name="legalizacionId"> Identificador de la legalización </param>
        /// <param name="legaliacionItemId"> Identificador del item de la legalización</param>
        /// <returns>Transacción con el resultado</returns>
        public Transaction CancelarItem(long legalizacionId, long legaliacionItemId)
        {
            // The three reads below do not receive this transaction, so they see the item before
            // its status change and the totals are worked out from the pre-cancel values. Keep
            // them ahead of the writes.
            var transaccion = ADB.GetTransaction();
            Transaction respuestaOperacion = new Transaction();
            string mensaje = "";
            try
            {

                //Se consulta el valor del item a cancelar
                decimal valorItem = ConsultarValorItem(legalizacionId, legaliacionItemId);
                //Se consulta el total impuestos del item a cancelar
                decimal totalImpuestosItem = ConsultarImpuestosItem(legalizacionId, legaliacionItemId);
                //Se consultan el total de items no modificados
                decimal totalItemsNoModificados = ConsultarTotalItemsNoModificados(legalizacionId, legaliacionItemId);
                //Se cambia el estado del item de la legalizacion
                CambiarEstadoItemLegalizacion(legaliacionItemId, this._sesion, transaccion);
                //Se actualizan los totales de la legalizacion
                ActualizarTotalesLegalizacion(legalizacionId,  valorItem, totalImpuestosItem, totalItemsNoModificados, this._sesion, transaccion);
                //Se actualiza el estado de los impuestos de ggregados al item cancelado
                CambiarEstadoItemLegalizacionImpuesto(legaliacionItemId, this._sesion, transaccion);

                mensaje = $"{"Se ha actualizado el correctamente"}";

                // Result is fixed at 1 and does not depend on how many rows the writes changed.
                respuestaOperacion = new Transaction() { Message = mensaje, State = TransactionState.Ok, Result = 1 };
                ADB.Commit(transaccion);
            }
            catch (Exception e)
            {
                // The exception is rethrown after rollback, so this message never reaches a
                // caller. The caller gets the exception, not a Transaction.
                respuestaOperacion.Message = e.Message;
                ADB.Rollback(transaccion);
                throw;
            }
            return respuestaOperacion;
        }

        /// <summary>
        /// Consulta item de legalización
        /// </summary>
        /// <typeparam name="T">Objeto a llenar con los datos obtenidos de la consulta</typeparam>
        /// <param name="legalizacionId">Id de la legalización a consultar</param>
        /// <returns>Transacción con el resultado</returns>
        public Transaction Consultar<T>(long legalizacionId)
        {
            Transaction respuestaOperacion = new Transaction();

            try
            {
                string sql = "SELECT ppal.Id, ppal.ProLegalizacionId AS LegalizacionId, "
                            + "ppal.ProPresupuestoAnticipoId AS AnticipoId, ppal.Concepto, "
                            + "ROUND(ppal.Valor) as ValorItem, ppalii.ParImpuestoId as ImpuestoId, "
                            + "pi.Porcentaje, ROUND(ppal.Impuestos) as TotalImpuestos, "
                            + "ROUND(ppal.TotalLegalizacion) as Total, "
                            + "DATE_FORMAT(ppal.FechaFactura, '%d/%m/%Y') as FechaFactura, ppal.NumeroFactura, "
                            + "ppal.Nit, ppal.Beneficiario, ppal.Telefono, ppal.Direccion, "
                            + "ppal.Adjunto as AdjuntoComprimido, ppal.Estado, ppal.Retencion "
                            + "FROM pro_presupuestos_anticipos_legalizaciones ppal "
                            + "LEFT JOIN pro_presupuestos_anticipos_legalizaciones_items_impuestos ppalii "
                            + "ON ppal.Id = ppalii.ProPresupuestoAnticipoLegalizacionItemId "
                            + "LEFT JOIN par_impuestos pi ON pi.Id = ppalii.ParImpuestoId ";
                // Only rows with Estado = 1 are returned. A cancelled or unknown id gives an empty
                // result, still marked OK.
                string condicion = "WHERE ppal.Id = @Id AND ppal.Estado = 1 ";

                sql = sql + " " + condicion + " ";
                var valores = new { Id = legalizacionId };
                var respuesta = ADB.Query<T>(sql, valores);
                respuestaOperacion.Result = respuesta;
                respuestaOperacion.State = TransactionState.Ok;
                respuestaOperacion.Message = "Transacción finalizada correctamente.";
            }

            catch (Exception e)
            {
                // Errors are not rethrown. State keeps its default value and only Message tells
                // the caller the query failed.
                respuestaOperacion.Message = e.Message;
            }

            return respuestaOperacion;
        }

        /// <summary>
        /// Lista options impuestos de la legalización
        /// </summary>
        /// <typeparam name="T">Objeto a llenar con los datos obtenidos de la consulta</typeparam>
        /// <param name="legalizacionId">Id de la legalización a consultar</param>
        /// <returns>Transacción con el resultado</returns>
        public Transaction ListarOpcionesImpuestos<T>(long legalizacionId)
        {
            Transaction respuestaOperacion = new Transaction();
            // This starts as a placeholder so the finally block always has a connection object to
            // pass, even when opening fails.
            MySqlConnection con = new MySqlConnection();

            try
            {
                con = AccesoBaseDatos.AbrirConexion();
                // Every join is inner, so the list is empty when the claim is inactive, has no
                // advance or budget, or its company has no active taxes.
                string sql = "SELECT pi.Id as Value, pi.Nombre as Text FROM ges_empresas_impuestos gei "
                             + "INNER JOIN pro_presupuestos pp ON pp.GesEmpresaId = gei.GesEmpresaId "
                             + "INNER JOIN pro_presupuestos_anticipos ppa ON ppa.ProPresupuestoId = pp.Id "
                             + "INNER JOIN pro_presupuestos_anticipos_legalizaciones ppal ON ppal.ProPresupuestoAnticipoId = ppa.Id "
                             + "INNER JOIN par_impuestos pi ON pi.Id = gei.ParImpuestoId WHERE gei.Estado = 1 AND ppal.Id= @Id AND ppal.Estado = 1 ";
                List<T> respuesta = new List<T>();

                using (MySqlCommand myCommand = con.CreateCommand())
                {
                    myCommand.CommandText = sql;
                    myCommand.Prepare();
                    myCommand.Parameters.AddWithValue("@Id", legalizacionId);
                    using (MySqlDataReader reader = myCommand.ExecuteReader())
                    {
                        respuesta = Utils.AutoMapperList<T>(reader);
                    }
                    respuestaOperacion.Result = respuesta;
                    respuestaOperacion.State = TransactionState.Ok;
                }

            }

            catch (Exception e)
            {
                // As in Consultar, the failure is reported only through Message, and State stays
                // at its default.
                respuestaOperacion.Message = e.Message;
            }
            finally
            {
                // This runs on both success and failure, so the connection opened above is always
                // handed back for closing.
                AccesoBaseDatos.CerrarConexion(con);
            }

            return respuestaOperacion;
        }
    }
}
