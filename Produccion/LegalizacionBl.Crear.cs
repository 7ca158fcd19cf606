/*
 * Records a new legalization against an advance in one database transaction: it totals the
 * submitted items, writes a header row and a first version row, links the header to that version,
 * then writes each item with its tax and withholding rows and finally a history entry. Every
 * insert shares the same transaction object, so the whole set is committed together or rolled back
 * together. The header id and version id are created first because each later row refers to them.
 * The outcome is returned to the caller in a Transaction object holding a state, a message and, on
 * success, the header id.
 */
using System;
using BL.General;
using BL.Gestion;
using DAL;
using System.Dynamic;
using MySql.Data.MySqlClient;
using PPE.Utils;

namespace BL.Produccion
{
    public partial class LegalizacionBl
    {
        /// <summary>
        /// The model is dynamic, so its members (Legalizaciones, AnticipoId, Retenciones and each
        /// item's fields) are resolved only at run time. A missing member throws a binder
        /// exception, which reaches the catch block below.
        /// </summary>
        public Transaction Crear<T>(dynamic model)
        {            
            // One transaction is opened here and passed to every ADB call. Each branch below ends
            // it with exactly one Commit or Rollback.
            var transaction = ADB.GetTransaction();
            var rta = new Transaction();
            try
            {
                // These are decimal accumulators that start at zero. With an empty item list, the
                // header is still written with all totals at zero.
                decimal totalValor, totalImpuestos, total, impuestos;
                totalValor = 0; totalImpuestos = 0; total = 0; impuestos = 0;

                // With two items where ValorItem is 100 and 50 and TotalImpuestos is 19 and 9.5,
                // totalValor becomes 150 and totalImpuestos becomes 28.5.
                foreach (var legalizacion in model.Legalizaciones)
                {
                    totalValor += legalizacion.ValorItem; 
                    totalImpuestos += legalizacion.TotalImpuestos;                    
                    // This sums the Retencion of every item in the list. It is zero when the
                    // list is empty.
                    impuestos += legalizacion.Retencion;
                }

                // The total is the value plus taxes only. The summed withholding is not subtracted
                // here; it is stored separately. Continuing the example, 150 + 28.5 = 178.5.
                total = totalValor + totalImpuestos;

                string consulta = "INSERT INTO pro_presupuestos_legalizaciones (ProPresupuestoAnticipoId," +
                " GenLegalizacionEstadoId,  TotalValor, TotalImpuestos, Total, GesUsuarioId, Estado, UsuarioId, Retencion) " +
                " VALUES (@ProPresupuestoAnticipoId, @GenLegalizacionEstadoId, @TotalValor, @TotalImpuestos, @Total,  @GesUsuarioId, @Estado, @UsuarioId, @Retencion)";
                // Insert's return value is used as the new header id. Both the version row and
                // every item row point back to it.
                var lastinsertId = ADB.Insert(consulta, new
                {
                    ProPresupuestoAnticipoId =  model.AnticipoId, 
                    GenLegalizacionEstadoId = TipoEstadoLegalizacion.Registrado.GetHashCode(), 
                    TotalValor = totalValor, 
                    TotalImpuestos = totalImpuestos, 
                    Total = total, 
                    GesUsuarioId = _sesion.Id, 
                    Estado = 1, 
                    UsuarioId = _sesion.Id,
                    Retencion = impuestos
                }, transaction);

                // A non-positive id is treated as a failed header insert. The transaction is then
                // rolled back and none of the dependent rows are written.
                if (lastinsertId > 0)
                {
                    string strLegalizacionesVersiones = "INSERT INTO pro_presupuestos_legalizaciones_versiones (ProPresupuestoLegalizacionId,"+
                    " ProPresupuestoAnticipoId, Version, GenLegalizacionEstadoId, TotalValor, TotalImpuestos, Total, GesUsuarioId, Estado, UsuarioId, Retencion) "+ 
                    " VALUES (@ProPresupuestoLegalizacionId, @ProPresupuestoAnticipoId, @Version, @GenLegalizacionEstadoId, @TotalValor, @TotalImpuestos, @Total, "+ 
                    " @GesUsuarioId, @Estado, @UsuarioId, @Retencion)";                    
                    // The first version always gets Version = 1 and copies the same totals and
                    // state as the header. Its returned id becomes the version id stamped on each
                    // item.
                    var lastLegalizaionVersionId = ADB.Insert(strLegalizacionesVersiones, new
                    {
                        ProPresupuestoLegalizacionId = lastinsertId,                        
                        ProPresupuestoAnticipoId =  model.AnticipoId,                        
                        Version = 1,
                        GenLegalizacionEstadoId = TipoEstadoLegalizacion.Registrado.GetHashCode(), 
                        TotalValor = totalValor, 
                        TotalImpuestos = totalImpuestos, 
                        Total = total, 
                        GesUsuarioId = _sesion.Id, 
                        Estado = 1, 
                        UsuarioId = _sesion.Id,
                        Retencion = impuestos
                    }, transaction);

                    // The header can only point to its version after both rows exist, so this
                    // update has to come after the version insert. The header and version rows
                    // then reference each other.
                    string strUpdateVersion = "UPDATE pro_presupuestos_legalizaciones SET ProPresupuestoLegalizacionVersionId = @ProPresupuestoLegalizacionVersionId "+
                    "WHERE Id = @LegalizacionId";
                    var aff = ADB.Update(strUpdateVersion, new {ProPresupuestoLegalizacionVersionId = lastLegalizaionVersionId, LegalizacionId = lastinsertId}, transaction);

                    // Each item is written against the header id and version id created above. The
                    // branch that follows differs only in the Adjunto value.
                    foreach (var model1 in model.Legalizaciones)                    
                    {
                        // STR_TO_DATE with '%d/%m/%Y' means FechaFactura must arrive as a
                        // day/month/year string. A string in another order or with other
                        // separators does not parse into the intended date.
                        string consulta2 = "INSERT INTO pro_presupuestos_anticipos_legalizaciones (ProLegalizacionId, ProPresupuestoLegalizacionVersionId, ProPresupuestoAnticipoId, " +
                        "  NumeroFactura, Concepto, Valor, Impuestos, TotalLegalizacion, FechaFactura, Nit, Beneficiario, Direccion, Telefono, Ciudad,  GesUsuarioId, Adjunto, Estado, " +
                        "UsuarioId, Retencion) " +
                        " VALUES (@ProLegalizacionId, @ProPresupuestoLegalizacionVersionId, @ProPresupuestoAnticipoId, @NumeroFactura, @Concepto, @Valor, @Impuestos, " +
                        " @TotalLegalizacion, STR_TO_DATE(@FechaFactura, '%d/%m/%Y'), @Nit, @Beneficiario, @Direccion, @Telefono, @Ciudad, @GesUsuarioId, @Adjunto, @Estado, @UsuarioId, @Retencion) ";
                        long? lastinsertId2;
                        // If an item has no attachment, its Adjunto is stored as an empty string.
                        // Otherwise the attachment's Url is stored.
                        if (model1.Adjuntos == null)
                        {
                            lastinsertId2 = ADB.Insert(consulta2, new
                            {
                                ProLegalizacionId = lastinsertId,
                                ProPresupuestoLegalizacionVersionId = lastLegalizaionVersionId,
                                ProPresupuestoAnticipoId = model1.Anticipo,
                                NumeroFactura = model1.NumeroFactura,
                                Concepto = model1.Concepto,
                                Valor = model1.ValorItem,
                                Impuestos = model1.TotalImpuestos,
                                TotalLegalizacion = model1.Total,
                                FechaFactura = model1.FechaFactura,
                                Nit = model1.Nit,
                                Beneficiario = model1.Beneficiario,
                                Direccion = model1.Direccion,
                                Telefono = model1.Telefono,
                                Ciudad = model1.Ciudad,
                                GesUsuarioId = _sesion.Id,
                                Adjunto = "",
                                Estado = 1,
                                UsuarioId = _sesion.Id,
                                Retencion = model1.Retencion
                            }, transaction);

                            // A tax row is added only when the item carries a non-zero ImpuestoId.
                            // Its Total is the item's TotalImpuestos, not a value computed from
                            // Porcentaje.
                            if (model1.ImpuestoId != 0)
                            {                                    
                                // The tax row links the header id with the item id that the insert
                                // just returned.
                                string consulta3 = "INSERT INTO pro_presupuestos_anticipos_legalizaciones_items_impuestos (ProPresupuestoLegalizacionId, " +
                                "ProPresupuestoAnticipoLegalizacionItemId, ParImpuestoId,  Porcentaje, Total, Estado, UsuarioId) VALUES (@ProPresupuestoLegalizacionId, @ProPresupuestoAnticipoLegalizacionItemId, " +
                                "@ParImpuestoId, @Porcentaje, @Total, @Estado, @UsuarioId) ";
                                var insId = ADB.Insert(consulta3, new
                                {
                                    ProPresupuestoLegalizacionId = lastinsertId,    
                                    ProPresupuestoAnticipoLegalizacionItemId = lastinsertId2,
                                    ParImpuestoId = model1.ImpuestoId,
                                    Porcentaje = model1.Porcentaje,
                                    Total = model1.TotalImpuestos,
                                    Estado = 1,
                                    UsuarioId = _sesion.Id,
                                    Retencion = impuestos
                                }, transaction);
                            }
                        }
                        else
                        {
                            // This insert matches the one above except that Adjunto reads
                            // model1.Adjuntos.Url. It therefore depends on the attachment object
                            // exposing that member.
                            lastinsertId2 = ADB.Insert(consulta2, new
                            {
                                ProLegalizacionId = lastinsertId,
                                ProPresupuestoLegalizacionVersionId = lastLegalizaionVersionId,
                                ProPresupuestoAnticipoId = model1.Anticipo,
                                NumeroFactura = model1.NumeroFactura,
                                Concepto = model1.Concepto,
                                Valor = model1.ValorItem,
                                Impuestos = model1.TotalImpuestos,
                                TotalLegalizacion = model1.Total,
                                FechaFactura = model1.FechaFactura,
                                Nit = model1.Nit,
                                Beneficiario = model1.Beneficiario,
                                Direccion = model1.Direccion,
                                Telefono = model1.Telefono,
                                Ciudad = model1.Ciudad,
                                GesUsuarioId = _sesion.Id,
                                Adjunto = model1.Adjuntos.Url,
                                Estado = 1,
                                UsuarioId = _sesion.Id,
                                Retencion = model1.Retencion
                            }, transaction);

                            // The same tax-row rule applies as in the branch without an
                            // attachment: the row is written only for a non-zero ImpuestoId, and
                            // its Total is taken from TotalImpuestos.
                            if (model1.ImpuestoId != 0)
                            {
                                string strInsert = "INSERT INTO pro_presupuestos_anticipos_legalizaciones_items_impuestos (ProPresupuestoLegalizacionId, " +
                                "ProPresupuestoAnticipoLegalizacionItemId, ParImpuestoId,  Porcentaje, Total, Estado, UsuarioId) VALUES (@ProPresupuestoLegalizacionId, @ProPresupuestoAnticipoLegalizacionItemId, " +
                                "@ParImpuestoId, @Porcentaje, @Total, @Estado, @UsuarioId) ";

                                var insId = ADB.Insert(strInsert, new
                                {
                                    ProPresupuestoLegalizacionId = lastinsertId,    
                                    ProPresupuestoAnticipoLegalizacionItemId = lastinsertId2,
                                    ParImpuestoId = model1.ImpuestoId,
                                    Porcentaje = model1.Porcentaje,
                                    Total = model1.TotalImpuestos,
                                    Estado = 1,
                                    UsuarioId = _sesion.Id
                                }, transaction);
                            }
                        }

                        // Each item, with or without an attachment, gets one withholding row per
                        // entry of the Retenciones list, computed on the item's own value.
                        if (model.Retenciones != null)
                        {
                            // Each entry of Retenciones is used directly as a ParImpuestoId. The
                            // same list is applied to every item, so n items and m entries give n
                            // × m withholding rows.
                            foreach (var retencion in model.Retenciones)  
                            {          
                                // The percentage is looked up in par_impuestos, restricted to
                                // ParPaisId 1, active rows and GenTipoImpuestoId 3. The total is
                                // that percentage times the item value divided by 100. For
                                // example, a rate of 4 on a value of 200 gives 8. If no row
                                // matches, both subqueries yield NULL and so does the computed
                                // total.
                                var sqlImpuestos2 = "INSERT INTO pro_presupuestos_anticipos_legalizaciones_items_impuestos (ProPresupuestoLegalizacionId, ProPresupuestoAnticipoLegalizacionItemId, " +
                                "ParImpuestoId, Porcentaje,  Total, Estado, UsuarioId) VALUES (@ProPresupuestoLegalizacionId,  @ProPresupuestoAnticipoLegalizacionItemId,  @ParImpuestoId, ( SELECT " +
                                " Porcentaje  " +
                                " FROM par_impuestos WHERE ParPaisId = 1 AND Estado = 1 AND GenTipoImpuestoId = 3 AND Id = @ParImpuestoId ), (SELECT  Porcentaje  " +
                                " FROM par_impuestos WHERE ParPaisId = 1 AND Estado = 1 AND GenTipoImpuestoId = 3" +
                                "  AND Id = @ParImpuestoId) * @valorItem / 100, @Estado, @UsuarioId) ";

                                // valorItem feeds the subquery arithmetic and is the item's own
                                // value, not the header total.
                                var insId3 = ADB.Insert(sqlImpuestos2, new
                                {
                                    ProPresupuestoLegalizacionId = lastinsertId,    
                                    ProPresupuestoAnticipoLegalizacionItemId = lastinsertId2,
                                    ParImpuestoId = retencion,
                                    Estado = 1,
                                    valorItem = model1.ValorItem,
                                    UsuarioId = _sesion.Id,
                                    Retencion = impuestos
                                }, transaction);
                            }
                        }
                        
                    }

                    // The history row records the legalization entering the Registrado state. Its
                    // success decides whether the whole transaction is committed.
                    string sqlLegalizacionesHistoricos = "INSERT INTO pro_presupuestos_anticipos_legalizaciones_historicos (ProLegalizacionId, GesUsuarioId, GenEstadoLegalizacionId, " +
                    "UsuarioId, Estado)  VALUES (@ProLegalizacionId, @GesUsuarioId, @GenEstadoLegalizacionId, @UsuarioId, @Estado)";
                    var lastLegalizacionesRegId = ADB.Insert(sqlLegalizacionesHistoricos, new
                    {
                        ProLegalizacionId = lastinsertId,
                        GesUsuarioId = _sesion.Id,
                        GenEstadoLegalizacionId = TipoEstadoLegalizacion.Registrado.GetHashCode(),
                        UsuarioId = _sesion.Id,
                        Estado = 1
                    }, transaction);

                    // Only a positive history id leads to a commit. Any earlier row written in
                    // this transaction is discarded on the rollback path.
                    if (lastLegalizacionesRegId > 0) 
                    {                        
                        rta.State = TransactionState.Ok;
                        rta.Message = "Se ha generado la legalización # ";
                        // Result carries the header id, which the caller can show alongside the
                        // message.
                        rta.Result = lastinsertId;
                        // The commit happens only here. Every other exit path rolls back.
                        ADB.Commit(transaction);
                    }
                    else
                    {
                        // Because of the rollback, the header, version, items and tax rows written
                        // above are all undone, and Result stays unset.
                        rta.State = TransactionState.Error;
                        rta.Message = "ERROR AL REGISTRAR EL HISTORICO DE LEGALIZACIONES";
                        ADB.Rollback(transaction);
                    }
                }
                else
                {
                    // This branch is reached when the header insert returns a non-positive id.
                    // Nothing has been written after it yet.
                    rta.State = TransactionState.Error;
                    rta.Message = "ERROR AL REGISTRAR LA LEGALIZACION";
                    ADB.Rollback(transaction);
                }
            }
            catch (Exception ex)
            {
                // The message is set on rta, but the rethrow means the caller receives the
                // exception, not rta. The rollback still runs before the exception propagates.
                rta.Message = ex.Message;
                ADB.Rollback(transaction);
                throw;
            }
            // This is reached only on the non-exception paths, with State set to Ok or Error by
            // the branches above.
            return rta;
        }

    }
}
