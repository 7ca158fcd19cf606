/*
 * Builds a new version of an advance legalization in one database transaction, and provides the
 * row queries and status updates that versioning uses. CrearVersionLegalizacion first checks that
 * activating the legalization keeps the total within the advance. It then creates a version record
 * and stamps the existing item rows with the previous version. Next it copies the active rows and
 * their taxes under the new version id, and last it deactivates the rows left on the previous
 * version. Inside CrearVersionLegalizacion every write gets the same tr, so the whole version
 * commits or rolls back together. The other methods deactivate items or their tax rows, or sum
 * value, taxes or totals over the active items except one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using BL.Gestion;
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;

namespace BL.Produccion
{
    public partial class LegalizacionBl
    {
        /// <summary>
        /// T must expose public properties named Id, ProPresupuestoAnticipoId, NumeroFactura,
        /// Concepto, Valor, Impuestos, TotalLegalizacion, FechaFactura, Nit, Beneficiario,
        /// Direccion, Telefono, Ciudad and Adjunto, because each row is read by reflection. On
        /// success it returns State Ok with Result set to legalizacionId. If the limit is exceeded
        /// it returns State Rollback. On an exception it rolls back and rethrows.
        /// </summary>
        public Transaction CrearVersionLegalizacion<T>(long legalizacionId)
        {
            // The transaction is opened before any check so that every later write shares it, and
            // each exit path below ends it with Commit or Rollback.
            var tr = ADB.GetTransaction();
            var transaction = new Transaction();
            var transactionStr=""; 
            
            try
            {
                //Se consulta el valor del anticipo
                long? anticipoId = ConsultarAnticipoId(legalizacionId);
                // If no advance is found, anticipoId.Value throws InvalidOperationException; the
                // catch block rolls tr back and rethrows it.
                var valorAnticipo = AnticipoBl.ConsultarValorAnticipo(anticipoId.Value);

                //Se consulta el valor del total de la legalizacion
                var valorTotalActual = ConsultarTotalLegalizacionActivas(anticipoId.Value);

                //Se consulta el valor del total a activar
                var valorTotalActivar = ConsultarValorActivar(legalizacionId);
                
                var valorTotal = valorTotalActual + valorTotalActivar;
                // The limit allows 100 units above the advance. With an advance of 1000, 600
                // already active and 450 to activate, 1050 <= 1100 passes; with 520 to activate,
                // 1120 fails and nothing is written.
                if (valorTotal <= valorAnticipo + 100)
                {
                    //Se consulta si se tiene alguna version anterior de la legalizacion
                    var anteriorVersion = ConsultarVersionActualLegalizacionId(legalizacionId);
                    //Se crea una nueva version de la legalizacion
                    var legalizacionVersionId = CrearNuevaVersionLegalizacion(legalizacionId, _sesion, tr);

                    //Se cambia el estado de la nueva version de la legalizacion
                    CambiarEstadoVersionLegalizacion(legalizacionVersionId, TipoEstadoLegalizacion.Registrado, _sesion, tr);

                    //Se cambia la version actual a los registros de la legalizacion actual 
                    CambairVersionAntualLegalizacion(legalizacionId, legalizacionVersionId, _sesion, tr);

                    //Se cambia el estado de la legalizacion
                    CambiarEstadoLegalizacion(legalizacionId, TipoEstadoLegalizacion.Registrado, _sesion, tr);

                    //Se asigna la version anterior a los anticipos legalizados
                    CambiarEstadoAnticipoLegalizacionVersion(legalizacionId, anteriorVersion, _sesion, tr);

                    //insertar nuevos items de la legalizacion
                    //Se consultan todas las legalizaciones de la version actual
                    List<T> listadoAnticipoLegalizacionActualActual;
                    // This read runs after the existing rows were stamped with anteriorVersion but
                    // before any insert. It takes only rows with Estado = 1, so the list holds the
                    // pre-existing active items and never the copies made in the loop.
                    listadoAnticipoLegalizacionActualActual = ConsultarAnticipoLegalizacion<T>(legalizacionId);
                    long anticipoLegalizacionId;
                    long presupuestoAnticipoId;
                    string numeroFactura;
                    string concepto;
                    double valor;
                    double impuestos;
                    double totalLegalizacion;
                    string fechaFatura;
                    string nit;
                    string beneficiario;
                    string direccion;
                    string telefono;
                    string ciudad;
                    string adjunto;

                    foreach (T registro in listadoAnticipoLegalizacionActualActual)
                    {
                        // Type.GetProperty returns null when T lacks the named property, and the
                        // GetValue call then throws NullReferenceException. The old Id is kept so
                        // the old item's tax rows can be found later.
                        anticipoLegalizacionId = Convert.ToInt64(registro.GetType().GetProperty("Id").GetValue(registro, null));
                        presupuestoAnticipoId = Convert.ToInt64(registro.GetType().GetProperty("ProPresupuestoAnticipoId").GetValue(registro, null));
                        numeroFactura = Convert.ToString(registro.GetType().GetProperty("NumeroFactura").GetValue(registro, null));
                        concepto = Convert.ToString(registro.GetType().GetProperty("Concepto").GetValue(registro, null));
                        valor = Convert.ToDouble(registro.GetType().GetProperty("Valor").GetValue(registro, null));
                        impuestos = Convert.ToDouble(registro.GetType().GetProperty("Impuestos").GetValue(registro, null));
                        totalLegalizacion = Convert.ToDouble(registro.GetType().GetProperty("TotalLegalizacion").GetValue(registro, null));
                        // FechaFactura arrives as day/month/year text from the DATE_FORMAT in
                        // ConsultarAnticipoLegalizacion. The insert parses it back with
                        // STR_TO_DATE using the same pattern, so both patterns must stay in step.
                        fechaFatura = Convert.ToString(registro.GetType().GetProperty("FechaFactura").GetValue(registro, null));
                        nit = Convert.ToString(registro.GetType().GetProperty("Nit").GetValue(registro, null));
                        beneficiario = Convert.ToString(registro.GetType().GetProperty("Beneficiario").GetValue(registro, null));
                        direccion = Convert.ToString(registro.GetType().GetProperty("Direccion").GetValue(registro, null));
                        telefono = Convert.ToString(registro.GetType().GetProperty("Telefono").GetValue(registro, null));
                        ciudad = Convert.ToString(registro.GetType().GetProperty("Ciudad").GetValue(registro, null));
                        adjunto = Convert.ToString(registro.GetType().GetProperty("Adjunto").GetValue(registro, null));

                        // Each copy carries the new version id and Estado = 1. The final
                        // deactivation targets only anteriorVersion, so these copies stay active
                        // while the originals are switched off.
                        string insert1 = "INSERT INTO pro_presupuestos_anticipos_legalizaciones (ProLegalizacionId, ProPresupuestoLegalizacionVersionId, ProPresupuestoAnticipoId,   NumeroFactura, Concepto, Valor, Impuestos, TotalLegalizacion, FechaFactura, Nit, Beneficiario, Direccion, Telefono, Ciudad,  GesUsuarioId, Adjunto, Estado, UsuarioId)  VALUES (@ProLegalizacionId, @ProPresupuestoLegalizacionVersionId, @ProPresupuestoAnticipoId, @NumeroFactura, @Concepto, @Valor, @Impuestos,  @TotalLegalizacion, STR_TO_DATE(@FechaFactura, '%d/%m/%Y'), @Nit, @Beneficiario, @Direccion, @Telefono, @Ciudad, @GesUsuarioId, @Adjunto, @Estado, @UsuarioId) ";
                        var arg1 = new
                        {
                            ProLegalizacionId = legalizacionId,
                            ProPresupuestoLegalizacionVersionId = legalizacionVersionId,
                            ProPresupuestoAnticipoId = presupuestoAnticipoId,
                            NumeroFactura = numeroFactura,
                            concepto = concepto,
                            Valor = valor,
                            Impuestos = impuestos,
                            TotalLegalizacion = totalLegalizacion,
                            FechaFactura = fechaFatura,
                            Nit = nit,
                            Beneficiario = beneficiario,
                            Direccion = direccion,
                            Telefono = telefono,
                            Ciudad = ciudad,
                            GesUsuarioId = _sesion.Id,
                            Adjunto = adjunto,
                            Estado = 1,
                            UsuarioId = _sesion.Id
                        };
                        // The value returned by the insert is used as the new item id when copying
                        // tax rows. Items whose Impuestos is zero or negative get no tax copy.
                        var legalizaacionVersionDetalleId = ADB.Insert(insert1, arg1, tr);
                        //Se crean los impuestos de cada item
                        if (impuestos > 0)
                            CrearItemImpuestos(legalizacionId, anticipoLegalizacionId, legalizaacionVersionDetalleId, _sesion, tr);
                    }

                    // This must run after the loop. It sets Estado = 0 on the rows still stamped
                    // with anteriorVersion, which are the originals, while the copies hold
                    // legalizacionVersionId.
                    CambiarEstadoAnticipoLegalizacion(legalizacionId, anteriorVersion, _sesion, tr);
                    transactionStr = $"{"Se ha creado correctamente la nueva versión de la legalización # "} {legalizacionId}";
                    transaction = new Transaction
                    {
                        Message = transactionStr,
                        State = TransactionState.Ok,
                        Result = legalizacionId
                    };
                    // Commit happens only after every step has succeeded. If it throws, the catch
                    // block rolls back and rethrows, and the prepared Transaction is not returned.
                    ADB.Commit(tr);
                }
                else
                {
                    transaction = new Transaction
                    {
                        Message =
                            "No se puede realizar la nueva version porque el total legalizado sobrepararía el total del anticipo.",
                        State = TransactionState.Rollback
                    };
                    // No write has been issued on tr before the limit check, so the rollback ends
                    // the transaction without changes.
                    ADB.Rollback(tr);
                }
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
                ADB.Rollback(tr);
                // A bare throw keeps the original stack trace. Callers get the exception, not a
                // Transaction, and no part of the new version remains.
                throw;
            }

            return transaction;
        }

        /// <summary>
        /// Copies every tax row of the old item onto the new item.
        /// </summary>
        public static long? CrearItemImpuestos(long? legalizacionId, long? itemAnterior, long? idLegalizacionDetalle,
            dynamic sesion, object tr)
        {
            long? response;
            try
            {
                // The copy runs entirely in the database as INSERT ... SELECT. Porcentaje, Total,
                // ParImpuestoId and the legalization id are copied unchanged; only the item id and
                // the user id are replaced. Source rows are matched by both the legalization id
                // and the old item id.
                string insert1 =
                    "INSERT INTO pro_presupuestos_anticipos_legalizaciones_items_impuestos (ProPresupuestoLegalizacionId,ProPresupuestoAnticipoLegalizacionItemId,ParImpuestoId,Porcentaje,Total,UsuarioId) SELECT ProPresupuestoLegalizacionId,@ProPresupuestoLegalizacionItemId,ParImpuestoId,Porcentaje,Total,@UsuarioId FROM pro_presupuestos_anticipos_legalizaciones_items_impuestos WHERE ProPresupuestoLegalizacionId = @LegalizacionId AND ProPresupuestoAnticipoLegalizacionItemId = @ProPresupuestoAnticipoLegalizacionItemId ";

                // sesion is dynamic, so sesion.Id is resolved at run time, and a session object
                // without Id fails with a binder exception.
                var arg1 = new
                {
                    LegalizacionId = legalizacionId,
                    ProPresupuestoAnticipoLegalizacionItemId = itemAnterior,
                    ProPresupuestoLegalizacionItemId = idLegalizacionDetalle,
                    UsuarioId = sesion.Id
                };
                response = ADB.Insert(insert1, arg1, tr);
            }
            catch (Exception e)
            {
                throw;
            }

            return response;
        }

        /// <summary>
        /// Sets Estado = 0 on the item rows of one legalization that carry the given version id. In
        /// the versioning flow it runs last, with the previous version, to retire the original
        /// rows.
        /// </summary>
        public static long? CambiarEstadoAnticipoLegalizacion(long legalizacionId, long? legalizacionVersionId,
            object sesion, object tr)
        {
            long? response = null;
            try
            {
                var sql =
                    "UPDATE pro_presupuestos_anticipos_legalizaciones SET Estado = 0 WHERE ProLegalizacionId = @LegalizacionId  AND ProPresupuestoLegalizacionVersionId = @LegalizacionVersionId ";

                var arg1 = new {LegalizacionId = legalizacionId, LegalizacionVersionId = legalizacionVersionId};
                response = ADB.Update(sql, arg1, tr);
            }
            catch (Exception e)
            {
                throw;
            }

            return response;
        }

        /// <summary>
        /// Restamps every row of the legalization, whatever its Estado, with the given version id.
        /// It must run before the copies are inserted; otherwise the copies would share the old
        /// version and be deactivated with it.
        /// </summary>
        public static long? CambiarEstadoAnticipoLegalizacionVersion(long legalizacionId, long? legalizacionVersionId,
            object sesion, object tr)
        {
            long? response = null;
            try
            {
                var sql =
                    "UPDATE pro_presupuestos_anticipos_legalizaciones SET ProPresupuestoLegalizacionVersionId = @LegalizacionVersionId WHERE ProLegalizacionId = @LegalizacionId ";
                var arg1 = new {LegalizacionId = legalizacionId, LegalizacionVersionId = legalizacionVersionId};
                response = ADB.Update(sql, arg1, tr);
            }
            catch (Exception e)
            {
                throw;
            }

            return response;
        }

        /// <summary>
        /// Returns only active rows (Estado = 1). Query errors are passed on to the caller.
        /// </summary>
        public static List<T> ConsultarAnticipoLegalizacion<T>(long? legalizacionId)
        {
            List<T> response = new List<T>();
            var transaction = new Transaction();
            try
            {
                // The join keeps only items whose legalization exists. FechaFactura is returned as
                // day/month/year text, and the column names are the property names
                // CrearVersionLegalizacion reads by reflection.
                var sql =
                    "SELECT ppal.Id, ppal.ProPresupuestoAnticipoId, ppal.NumeroFactura, ppal.Concepto, ppal.Valor, ppal.Impuestos,  ppal.TotalLegalizacion, DATE_FORMAT(ppal.FechaFactura, '%d/%m/%Y') as FechaFactura, Nit, Beneficiario, Direccion, Telefono, Ciudad, Adjunto FROM pro_presupuestos_anticipos_legalizaciones ppal INNER JOIN pro_presupuestos_legalizaciones ppl ON (ppl.Id = ppal.ProLegalizacionId) WHERE ppl.Id = @LegalizacionId AND ppal.Estado = 1 ";
                var parameters = new
                {
                    LegalizacionId = legalizacionId
                };
                response = ADB.QueryList<T>(sql, parameters);
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
                throw;
            }

            return response;
        }

        /// <summary>
        /// Deactivates all tax rows of one item id. The filter has no legalization id, so it uses
        /// the item id alone.
        /// </summary>
        public static long? CambiarEstadoItemLegalizacionImpuesto(long itemLegalizacionId, object sesion, object tr)
        {
            long? response = null;
            try
            {
                var sql =
                    "UPDATE pro_presupuestos_anticipos_legalizaciones_items_impuestos SET Estado = 0 WHERE ProPresupuestoAnticipoLegalizacionItemId = @ProPresupuestoAnticipoLegalizacionItemId";
                var arg1 = new
                {
                    ProPresupuestoAnticipoLegalizacionItemId = itemLegalizacionId
                };
                response = ADB.Update(sql, arg1, tr);
            }
            catch (Exception e)
            {
                throw;
            }

            return response;
        }

        /// <summary>
        /// Deactivates a single item row by its primary Id. Its tax rows are not touched here;
        /// CambiarEstadoItemLegalizacionImpuesto handles them.
        /// </summary>
        public static long? CambiarEstadoItemLegalizacion(long itemLegalizacionId, object sesion, object tr)
        {
            long? response = null;
            try
            {
                var sql =
                    "UPDATE pro_presupuestos_anticipos_legalizaciones SET Estado = 0 WHERE Id = @ItemLegalizacionId";
                var arg1 = new
                {
                    ItemLegalizacionId = itemLegalizacionId
                };
                response = ADB.Update(sql, arg1, tr);
            }
            catch (Exception e)
            {
                throw;
            }

            return response;
        }

        /// <summary>
        /// Sums Valor over the active items of a legalization except itemId. With items 1, 2 and 3
        /// valued 200, 300 and 500 and itemId 2, the result is 700.
        /// </summary>
        public static decimal ConsultarValorItem(long legalizacionId, long itemId)
        {
            var transaction = new Transaction();
            decimal response = 0;
            try
            {
                var strSelect = "SELECT SUM(Valor) as TotalValor ";
                var strFrom = "FROM pro_presupuestos_anticipos_legalizaciones ppa ";
                // NOT IN with one parameter acts as an inequality. Because the filter fixes
                // ProLegalizacionId, the GROUP BY yields at most one row.
                var strWhere =
                    "WHERE ppa.ProLegalizacionId = @LegalizacionId AND ppa.Id NOT IN (@ItemId) AND ppa.Estado = 1 GROUP BY ppa.ProLegalizacionId ";
                var strQuery = $"{strSelect} {strFrom} {strWhere} ";
                var parameters = new
                {
                    LegalizacionId = legalizacionId,
                    ItemId = itemId
                };
                response = ADB.Query<decimal>(strQuery, parameters);
            }
            catch (Exception e)
            {
                // The exception is absorbed here, so on a query error the method returns its
                // initial 0.
                transaction.Message = e.Message;
            }

            return response;
        }

        /// <summary>
        /// Same query shape as ConsultarValorItem but sums Impuestos. For example, with active tax
        /// amounts of 20, 30 and 50 and the second item excluded, the result is 70.
        /// </summary>
        public static decimal ConsultarImpuestosItem(long legalizacionId, long itemId)
        {
            var transaction = new Transaction();
            decimal response = 0;
            try
            {
                var strSelect = "SELECT SUM(Impuestos) as TotalValor ";
                var strFrom = "FROM pro_presupuestos_anticipos_legalizaciones ppa ";
                var strWhere =
                    "WHERE ppa.ProLegalizacionId = @LegalizacionId AND ppa.Id NOT IN (@ItemId) AND ppa.Estado = 1 GROUP BY ppa.ProLegalizacionId ";
                var strQuery = $"{strSelect} {strFrom} {strWhere} ";
                var parameters = new
                {
                    LegalizacionId = legalizacionId,
                    ItemId = itemId
                };
                response = ADB.Query<decimal>(strQuery, parameters);
            }
            catch (Exception e)
            {
                // On a query error the method returns its initial 0.
                transaction.Message = e.Message;
            }

            return response;
        }

        /// <summary>
        /// Same query shape again, summing TotalLegalizacion over the active items other than
        /// itemId.
        /// </summary>
        public static decimal ConsultarTotalItemsNoModificados(long legalizacionId, long itemId)
        {
            var transaction = new Transaction();
            decimal response = 0;
            try
            {
                var strSelect = "SELECT SUM(TotalLegalizacion) as TotalValor ";
                var strFrom = "FROM pro_presupuestos_anticipos_legalizaciones ppa ";
                var strWhere =
                    "WHERE ppa.ProLegalizacionId = @LegalizacionId AND ppa.Id NOT IN (@ItemId) AND ppa.Estado = 1 GROUP BY ppa.ProLegalizacionId ";
                var strQuery = $"{strSelect} {strFrom} {strWhere} ";
                var parameters = new
                {
                    LegalizacionId = legalizacionId,
                    ItemId = itemId
                };
                response = ADB.Query<decimal>(strQuery, parameters);
            }
            catch (Exception e)
            {
                // On a query error the method returns its initial 0.
                transaction.Message = e.Message;
            }

            return response;
        }
    }
}
