/*
 * Handles item-level changes to budget items stored in pro_presupuestos_items. It toggles the
 * Comisionable and Mandato flags, duplicates one item or a whole group within a budget version,
 * copies chosen items into another budget, and pages lists of items by supplier, purchase order or
 * production order. Most write operations check the budget state against an allowed set, reject
 * blocked budgets, resolve the version and validate the item before changing rows on a connection
 * from ADB.GetTransaction. Except for the Mandato flag, they recompute totals with
 * PresupuestoBl.CalcularTotal only after committing. Duplication keeps Orden contiguous by moving
 * later active rows up before inserting copies into the freed slots. Each method returns a
 * Transaction whose State is set to Commited on the success path, while rejections and errors
 * leave a Message instead.
 */
namespace BL.Produccion
{
    using BL.Gestion;
    using DAL;
    using MySql.Data.MySqlClient;
    using PPE.Utils;
    using System;
    using System.Collections.Generic;

    public partial class PresupuestoItemBl
    {

        /// <summary>
        /// Sets Comisionable for one item. The database transaction is opened before any
        /// validation, so every rejection below rolls back conn before returning, even though
        /// nothing has been written yet.
        /// </summary>
        public Transaction EditarComision(long presupuestoId, long itemId, bool comisionable)
        {
            var transaction = new Transaction();

            try
            {
                var conn = ADB.GetTransaction();

                try
                {
                    #region Validaciones

                    var estadoPresupuestoId =
                        PresupuestoBl.ConsultarEstadoPresupuestoId(presupuestoId);

                    // Ten budget states permit this edit, and any state outside the list rejects
                    // it. The stored state id is compared with the GetHashCode value of each
                    // allowed EstadoPresupuesto member. The duplication methods below accept a
                    // narrower set of six.
                    if (estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.InicialsinAprobar.GetHashCode()
                        && estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.AprobadoPorCliente.GetHashCode()
                        && estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.EnOrdenacion.GetHashCode()
                        && estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.CotizacionSinAprobar.GetHashCode()
                        && estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.CotizacionAprobada.GetHashCode()
                        && estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.Facturado.GetHashCode()
                        && estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.ParcialmenteFacturado.GetHashCode()
                        && estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.Pagado.GetHashCode()
                        && estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.EdicionTotal.GetHashCode()
                        && estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.PagadoParcialmente.GetHashCode())
                    {
                        transaction.Message = "No se puede editar este ítem en este estado del presupuesto";
                        ADB.Rollback(conn);
                        return transaction;
                    }

                    var presupuestoBloqueadoId =
                        PresupuestoBl.ConsultarBloqueoPresupuestoId(
                            presupuestoId);

                    // Only a value of exactly 1 counts as blocked; any other value returned by
                    // ConsultarBloqueoPresupuestoId lets the edit go ahead.
                    if (presupuestoBloqueadoId == 1)
                    {
                        transaction.Message = "No se puede editar el presupuesto ya que esta bloqueado";
                        ADB.Rollback(conn);
                        return transaction;
                    }

                    // The version is looked up from the budget rather than passed in, so the
                    // ownership check and the later total recalculation both use the version
                    // returned here.
                    var versionId =
                        PresupuestoBl.ConsultarVersionPresupuestoId(
                            presupuestoId);

                    // The item's Orden is read only to label the messages below. It is fetched
                    // before the active check, so even an inactive item is named by its position.
                    var orden = ConsultarOrden(itemId);

                    if (!ConsultarEstadoItem(itemId))
                    {
                        transaction.Message = $"El ítem {orden} no se encuentra activo, por favor recargue el presupuesto.";
                        ADB.Rollback(conn);
                        return transaction;
                    }

                    // Rejects an item id that does not belong to this budget and version, and asks
                    // the user to reload instead of changing a row elsewhere.
                    if (!ValidarItemPerteneceAPresupuesto(itemId, presupuestoId, versionId))
                    {
                        transaction.Message = "Ocurrió un error, por favor recargue el presupuesto.";
                        ADB.Rollback(conn);
                        return transaction;
                    }

                    // Items tied to a production order, a purchase order, their own advance
                    // payments or associates with advance payments cannot be changed. The checks
                    // run in that order, and the first one that matches decides the message.
                    if (ValidarItemTieneAsociadaOrdenProduccion(itemId))
                    {
                        transaction.Message = $"El ítem {orden} tiene una orden de producción asociada.";
                        ADB.Rollback(conn);
                        return transaction;
                    }

                    if (ValidarItemTieneAsociadaOrdenCompra(itemId))
                    {
                        transaction.Message = $"El ítem {orden} tiene una orden de compra asociada.";
                        ADB.Rollback(conn);
                        return transaction;
                    }

                    if (ValidarItemConAnticipo(itemId))
                    {
                        transaction.Message = $"El ítem {orden} tiene anticipo(s) asociado(s).";
                        ADB.Rollback(conn);
                        return transaction;
                    }

                    if (ValidarAsociadosConAnticipo(itemId))
                    {
                        transaction.Message = $"El ítem {orden} tiene asociados anticipo(s) asociado(s).";
                        ADB.Rollback(conn);
                        return transaction;
                    }
                    #endregion

                    const string sql = @"UPDATE pro_presupuestos_items SET Comisionable = @Comisionable WHERE Id = @ItemId";
                    var data = new
                    {
                        ItemId = itemId,
                        Comisionable = comisionable
                    };

                    // The update runs on conn, so other connections see it only after the Commit
                    // below.
                    ADB.Update(sql, data, conn);

                    ADB.Commit(conn);

                    // Totals are recomputed after the commit, outside the database transaction. If
                    // this call throws, the inner catch calls Rollback on the already committed
                    // connection and the outer catch records the message. In that case the flag
                    // change stays in place while State is left unset.
                    PresupuestoBl.CalcularTotal(presupuestoId, versionId);

                    transaction.State = TransactionState.Commited;
                }
                catch (Exception)
                {
                    // Any failure after the connection opened rolls it back and rethrows, so the
                    // outer catch turns the exception into transaction.Message instead of letting
                    // it reach the caller.
                    ADB.Rollback(conn);
                    throw;
                }
            }
            catch (Exception e)
            {
                // Errors, including one from ADB.GetTransaction itself, surface only as Message;
                // State keeps the value the new Transaction started with.
                transaction.Message = e.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Sets the Mandato flag after the same ten-state, block and item checks as EditarComision,
        /// but without opening a transaction first. Rejections simply return, and totals are not
        /// recalculated afterwards.
        /// </summary>
        public Transaction EditarMandato(long presupuestoId, long itemId, bool mandato)
        {
            var transaction = new Transaction();

            try
            {
                #region Validaciones

                var estadoPresupuestoId =
                    PresupuestoBl.ConsultarEstadoPresupuestoId(presupuestoId);

                if (estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.InicialsinAprobar.GetHashCode()
                    && estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.AprobadoPorCliente.GetHashCode()
                    && estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.EnOrdenacion.GetHashCode()
                    && estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.CotizacionSinAprobar.GetHashCode()
                    && estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.CotizacionAprobada.GetHashCode()
                    && estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.Facturado.GetHashCode()
                    && estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.ParcialmenteFacturado.GetHashCode()
                    && estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.Pagado.GetHashCode()
                    && estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.EdicionTotal.GetHashCode()
                    && estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.PagadoParcialmente.GetHashCode())
                {
                    transaction.Message = "No se puede editar este ítem en este estado del presupuesto";
                    return transaction;
                }

                var presupuestoBloqueadoId =
                    PresupuestoBl.ConsultarBloqueoPresupuestoId(
                        presupuestoId);

                if (presupuestoBloqueadoId == 1)
                {
                    transaction.Message = "No se puede editar el presupuesto ya que esta bloqueado";
                    return transaction;
                }

                var versionId =
                    PresupuestoBl.ConsultarVersionPresupuestoId(
                        presupuestoId);

                var orden = ConsultarOrden(itemId);

                if (!ConsultarEstadoItem(itemId))
                {
                    transaction.Message = $"El ítem {orden} no se encuentra activo, por favor recargue el presupuesto.";
                    return transaction;
                }

                if (!ValidarItemPerteneceAPresupuesto(itemId, presupuestoId, versionId))
                {
                    transaction.Message = "Ocurrió un error, por favor recargue el presupuesto.";
                    return transaction;
                }

                if (ValidarItemTieneAsociadaOrdenProduccion(itemId))
                {
                    transaction.Message = $"El ítem {orden} tiene una orden de producción asociada.";
                    return transaction;
                }

                if (ValidarItemTieneAsociadaOrdenCompra(itemId))
                {
                    transaction.Message = $"El ítem {orden} tiene una orden de compra asociada.";
                    return transaction;
                }

                if (ValidarItemConAnticipo(itemId))
                {
                    transaction.Message = $"El ítem {orden} tiene anticipo(s) asociado(s).";
                    return transaction;
                }

                if (ValidarAsociadosConAnticipo(itemId))
                {
                    transaction.Message = $"El ítem {orden} tiene asociados con anticipo(s) asociado(s).";
                    return transaction;
                }
                #endregion

                const string sql = @"UPDATE pro_presupuestos_items SET Mandato = @Mandato WHERE Id = @ItemId";

                var data = new
                {
                    ItemId = itemId,
                    Mandato = mandato
                };

                // Called without a connection argument, so this write is not part of any
                // transaction opened in this method. State becomes Commited as soon as it returns
                // without throwing.
                ADB.Update(sql, data);

                transaction.State = TransactionState.Commited;
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Inserts a copy of one item directly after it in the same budget version and returns the
        /// new id in Result. Only six states allow this: invoiced and paid states are excluded. No
        /// purchase order, production order or advance payment checks apply.
        /// </summary>
        public Transaction Duplicar(long presupuestoId, long itemId)
        {
            var transaction = new Transaction();

            try
            {
                #region Validaciones

                var estadoPresupuestoId =
                    PresupuestoBl.ConsultarEstadoPresupuestoId(presupuestoId);

                if (estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.InicialsinAprobar.GetHashCode()
                    && estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.AprobadoPorCliente.GetHashCode()
                    && estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.EnOrdenacion.GetHashCode()
                    && estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.CotizacionSinAprobar.GetHashCode()
                    && estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.EdicionTotal.GetHashCode()
                    && estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.CotizacionAprobada.GetHashCode())
                {
                    transaction.Message = "No se puede editar este ítem en este estado del presupuesto";
                    return transaction;
                }

                var presupuestoBloqueadoId =
                    PresupuestoBl.ConsultarBloqueoPresupuestoId(
                        presupuestoId);

                if (presupuestoBloqueadoId == 1)
                {
                    transaction.Message = "No se puede editar el presupuesto ya que esta bloqueado";
                    return transaction;
                }

                var versionId =
                    PresupuestoBl.ConsultarVersionPresupuestoId(
                        presupuestoId);

                var orden = ConsultarOrden(itemId);

                if (!ConsultarEstadoItem(itemId))
                {
                    transaction.Message = $"El ítem {orden} no se encuentra activo, por favor recargue el presupuesto.";
                    return transaction;
                }

                if (!ValidarItemPerteneceAPresupuesto(itemId, presupuestoId, versionId))
                {
                    transaction.Message = "Ocurrió un error, por favor recargue el presupuesto.";
                    return transaction;
                }
                #endregion

                // The copy takes the slot right after the source. Example: a source at Orden 5
                // gives orden 6; the UPDATE moves active rows at 6, 7 and 8 to 7, 8 and 9, and the
                // copy is inserted at 6, while the source keeps 5.
                orden++;
                // The connection opens only after validation, so the early returns above need no
                // rollback.
                var conn = ADB.GetTransaction();

                try
                {
                    // Only active rows (Estado = 1) of the same budget and version are moved; rows
                    // before the new slot keep their Orden.
                    var sql = @"UPDATE pro_presupuestos_items SET Orden = (Orden + 1) WHERE ProPresupuestoId = @PresupuestoId AND ProPresupuestoVersionId = @PresupuestoVersionId AND Estado = 1 AND Orden >= @Orden ";
                    var data = new
                    {
                        PresupuestoId = presupuestoId,
                        PresupuestoVersionId = versionId,
                        Orden = orden
                    };

                    ADB.Update(sql, data, conn);

                    // INSERT ... SELECT copies the source row's listed columns unchanged, except
                    // that GesUsuarioId becomes the session user and Orden takes the freed slot.
                    // Columns not listed get their table defaults.
                    sql = @"INSERT INTO pro_presupuestos_items (ProPresupuestoId,ProPresupuestoVersionId,Comisionable,Mandato,Grupo,Nombre,DescripcionInterna,GesProveedorId,Cantidad,Dias,ValorUnitarioInterno,SubTotalInterno,Volumen,CostoInterno,DescripcionExterna,ValorUnitarioExterno,SubTotalExterno,RentabilidadParcial,PorcentajeRentabilidadParcial,GesUsuarioId,Orden) SELECT ProPresupuestoId, ProPresupuestoVersionId,Comisionable,Mandato,Grupo,Nombre,DescripcionInterna,GesProveedorId,Cantidad,Dias,ValorUnitarioInterno,SubTotalInterno,Volumen,CostoInterno,DescripcionExterna,ValorUnitarioExterno,SubTotalExterno,RentabilidadParcial,PorcentajeRentabilidadParcial,@UsuarioId,@Orden FROM pro_presupuestos_items WHERE Id = @ItemId LIMIT 1";

                    var dataInsert = new
                    {
                        ItemId = itemId,
                        UsuarioId = _sesion.Id,
                        Orden = orden
                    };

                    // A null id from ADB.Insert counts as failure. Rolling back then also undoes
                    // the shift above, so every order value returns to what it was.
                    var id = ADB.Insert(sql, dataInsert, conn);

                    if (id != null)
                    {
                        ADB.Commit(conn);
                        // Totals are recomputed only on the success path and only after the
                        // commit.
                        PresupuestoBl.CalcularTotal(presupuestoId, versionId);

                        transaction.Result = id;
                        transaction.Message = "Transacción finalizada correctamente.";
                        transaction.State = TransactionState.Commited;
                    }
                    else
                    {
                        ADB.Rollback(conn);
                        transaction.Message = "Ocurrio un erro, por favor comuniquese con el administrador.";
                    }
                }
                catch (Exception)
                {
                    ADB.Rollback(conn);
                    throw;
                }
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Copies every active item in the source item's group into a block placed right after the
        /// group's last item, moving later rows down by the group size. It uses the same six-state
        /// and block rules as Duplicar and does not set Result.
        /// </summary>
        public Transaction DuplicarPorGrupo(long presupuestoId, long itemId)
        {
            var transaction = new Transaction();

            try
            {
                #region Validaciones

                var estadoPresupuestoId =
                    PresupuestoBl.ConsultarEstadoPresupuestoId(presupuestoId);

                if (estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.InicialsinAprobar.GetHashCode()
                    && estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.AprobadoPorCliente.GetHashCode()
                    && estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.EnOrdenacion.GetHashCode()
                    && estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.CotizacionSinAprobar.GetHashCode()
                    && estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.EdicionTotal.GetHashCode()
                    && estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.CotizacionAprobada.GetHashCode())
                {
                    transaction.Message = "No se puede editar este ítem en este estado del presupuesto";
                    return transaction;
                }

                var presupuestoBloqueadoId =
                    PresupuestoBl.ConsultarBloqueoPresupuestoId(
                        presupuestoId);

                if (presupuestoBloqueadoId == 1)
                {
                    transaction.Message = "No se puede editar el presupuesto ya que esta bloqueado";
                    return transaction;
                }

                var versionId =
                    PresupuestoBl.ConsultarVersionPresupuestoId(
                        presupuestoId);

                var orden = ConsultarOrden(itemId);

                if (!ConsultarEstadoItem(itemId))
                {
                    transaction.Message = $"El ítem {orden} no se encuentra activo, por favor recargue el presupuesto.";
                    return transaction;
                }

                if (!ValidarItemPerteneceAPresupuesto(itemId, presupuestoId, versionId))
                {
                    transaction.Message = "Ocurrió un error, por favor recargue el presupuesto.";
                    return transaction;
                }
                #endregion

                // The group name, the highest Orden in that group and the group's item count are
                // all read before the database transaction opens.
                var nombreGrupo = ConsultarGrupo(itemId);
                var ordenItem =
                    ConsultarMayorOrdenPorGrupo(nombreGrupo, presupuestoId, versionId);

                // Example: a group at Orden 3, 4 and 5 is followed by rows at 6 and 7. ordenItem
                // becomes 6 and the count is 3, so the UPDATE moves 6 and 7 to 9 and 10. The three
                // copies then fill 6, 7 and 8.
                ordenItem++;

                var cantidadItemsPorGrupo = ConsultarCantidadItemPorGrupo(
                    presupuestoId, versionId, nombreGrupo);

                var conn = ADB.GetTransaction();

                try
                {
                    // The shift width is the count from ConsultarCantidadItemPorGrupo, and one
                    // copy is inserted per id returned below. The new block fills the gap exactly
                    // when both agree.
                    var sql = @"UPDATE pro_presupuestos_items SET Orden = (Orden + @CantidadItemsGrupo) WHERE ProPresupuestoId = @PresupuestoId AND ProPresupuestoVersionId = @PresupuestoVersionId AND Estado = 1 AND Orden >= @Orden ";
                    var data = new
                    {
                        PresupuestoId = presupuestoId,
                        PresupuestoVersionId = versionId,
                        Orden = ordenItem,
                        CantidadItemsGrupo = cantidadItemsPorGrupo
                    };

                    ADB.Update(sql, data, conn);

                    // Items are matched by the Grupo text, so every active item sharing that name
                    // in this budget version is copied, including the source item itself.
                    sql = @"SELECT Id FROM pro_presupuestos_items WHERE ProPresupuestoId = @PresupuestoId AND ProPresupuestoVersionId = @PresupuestoVersionId AND Grupo = @Grupo AND Estado = 1";
                    var dataGrupo = new
                    {
                        PresupuestoId = presupuestoId,
                        PresupuestoVersionId = versionId,
                        Grupo = nombreGrupo
                    };

                    var itemIds = ADB.QueryList<long>(sql, dataGrupo, conn);

                    // If the id list is null, nothing is inserted, but the shift above is still
                    // committed and totals are recalculated.
                    if (itemIds != null)
                    {
                        foreach (var id in itemIds)
                        {
                            sql = @"INSERT INTO pro_presupuestos_items (ProPresupuestoId,ProPresupuestoVersionId,Comisionable,Mandato,Grupo,Nombre,DescripcionInterna,GesProveedorId,Cantidad,Dias,ValorUnitarioInterno,SubTotalInterno,Volumen,CostoInterno,DescripcionExterna,ValorUnitarioExterno,SubTotalExterno,RentabilidadParcial,PorcentajeRentabilidadParcial,GesUsuarioId,Orden) SELECT ProPresupuestoId, ProPresupuestoVersionId,Comisionable,Mandato,Grupo,Nombre,DescripcionInterna,GesProveedorId,Cantidad,Dias,ValorUnitarioInterno,SubTotalInterno,Volumen,CostoInterno,DescripcionExterna,ValorUnitarioExterno,SubTotalExterno,RentabilidadParcial,PorcentajeRentabilidadParcial,@UsuarioId,@Orden FROM pro_presupuestos_items WHERE Id = @ItemId ORDER BY Orden";
                            var dataInsert = new
                            {
                                ItemId = id,
                                UsuarioId = _sesion.Id,
                                Orden = ordenItem,
                                Grupo = nombreGrupo
                            };

                            // A failed insert rolls back the whole transaction, including the
                            // shift and any earlier copies, and returns without recalculating
                            // totals.
                            if (ADB.Insert(sql, dataInsert, conn) == null)
                            {
                                ADB.Rollback(conn);
                                transaction.Message = "Ocurrio un error, por favor comuniquese con el administrador.";
                                return transaction;
                            }

                            // Copies take consecutive order values in the sequence in which the id
                            // query returned them.
                            ordenItem++;
                        }
                    }

                    ADB.Commit(conn);
                    PresupuestoBl.CalcularTotal(presupuestoId, versionId);

                    transaction.Message = "Transacción finalizada correctamente.";
                    transaction.State = TransactionState.Commited;
                }
                catch (Exception)
                {
                    ADB.Rollback(conn);
                    throw;
                }
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Returns one page of a supplier's items in a budget's version, mapped to T, with
        /// RecordsTotal holding the full unpaged count. Unlike the other list methods, it works on
        /// a MySqlConnection from AccesoBaseDatos, which is closed in finally.
        /// </summary>
        public Transaction ListarItemsInternosPorProveedor<T>(long proveedorId, long presupuestoId, RequestDT request)
        {
            Transaction transaction = new Transaction();
            // Creating an unopened connection up front gives the finally block an object to close
            // even if the version lookup throws before AbrirConexion runs.
            MySqlConnection MySqlConnection = new MySqlConnection();

            try
            {
                long versionId =
                    PresupuestoBl.ConsultarVersionPresupuestoId(
                        presupuestoId);

                MySqlConnection = AccesoBaseDatos.AbrirConexion();

                var sqlCount = @"SELECT COUNT(*) ";
                var fromCount = @"FROM pro_presupuestos_items ppi ";
                // Counted rows are active items of this budget, version and supplier that have no
                // ProPresupuestoItemId and are not yet linked to a production or purchase order.
                var whereCount = @"WHERE ppi.ProPresupuestoId = @PresupuestoId AND ppi.ProPresupuestoVersionId = @PresupuestoVersionId AND ppi.GesProveedorId = @ProveedorId AND ppi.ProPresupuestoItemId IS NULL AND ppi.ProPresupuestoOrdenProduccionId IS NULL AND ppi.ProPresupuestoOrdenCompraId IS NULL AND ppi.Estado = 1 ";

                var sqlCountff = sqlCount + " " + fromCount + " " + whereCount;

                int recordsTotal;

                using (var command = MySqlConnection.CreateCommand())
                {
                    command.CommandText = sqlCountff;
                    command.Prepare();
                    command.Parameters.AddWithValue("@PresupuestoId", presupuestoId);
                    command.Parameters.AddWithValue("@PresupuestoVersionId", versionId);
                    command.Parameters.AddWithValue("@ProveedorId", proveedorId);
                    // ExecuteScalar returns COUNT(*) as an object, which is converted to int for
                    // RecordsTotal and for the check below.
                    recordsTotal = Convert.ToInt32(command.ExecuteScalar());
                }

                List<T> list = new List<T>();

                // A zero count skips the page query and returns an empty list with RecordsTotal 0.
                if (recordsTotal > 0)
                {
                    // Left joins bring in the active Tipo 1 tax rows for each item. Items without
                    // any such row still appear, and GROUP_CONCAT gives them a null Iva.
                    fromCount = @"FROM pro_presupuestos_items ppi LEFT JOIN pro_presupuestos_items_impuestos proiim ON(ppi.Id = proiim.ProPresupuestoItemId AND proiim.Estado = 1 AND proiim.Tipo = 1) LEFT JOIN par_impuestos parim ON parim.Id = proiim.ParImpuestoId ";

                    // GROUP BY ppi.Id collapses the tax join back to one row per item, so the
                    // limit counts items rather than item-tax pairs. It sits inside this string so
                    // that the order and limit clauses appended afterwards follow it.
                    whereCount = @"WHERE ppi.ProPresupuestoId = @PresupuestoId AND ppi.ProPresupuestoVersionId = @PresupuestoVersionId AND ppi.GesProveedorId = @ProveedorId AND ppi.ProPresupuestoItemId IS NULL AND ppi.ProPresupuestoOrdenProduccionId IS NULL AND ppi.ProPresupuestoOrdenCompraId IS NULL AND ppi.Estado = 1 GROUP BY ppi.Id";

                    var sqlSelect = @"SELECT ppi.Id AS Id,ppi.Orden,ppi.CantidadAsociados,ppi.Grupo,ppi.Nombre,ppi.DescripcionInterna AS Descripcion,ppi.Dias,ppi.Cantidad,GROUP_CONCAT(parim.Nombre) AS Iva,ppi.ValorUnitarioInterno AS ValorUnitario,ppi.SubTotalInterno AS SubTotal,ppi.Volumen,ppi.CostoInterno AS Costo ";
                    var orderBy = request.SqlOrder;
                    var sqlLimit = request.SqlLimit;
                    // Order and limit text come from request.SqlOrder and request.SqlLimit, while
                    // the filter values are bound as parameters.
                    var sql = sqlSelect + " " + fromCount + " " + whereCount + " " + orderBy + " " + sqlLimit;

                    using (var command = MySqlConnection.CreateCommand())
                    {
                        command.CommandText = sql;

                        command.Prepare();

                        command.Parameters.AddWithValue("@PresupuestoId", presupuestoId);
                        command.Parameters.AddWithValue("@PresupuestoVersionId", versionId);
                        command.Parameters.AddWithValue("@ProveedorId", proveedorId);

                        using (var reader = command.ExecuteReader())
                        {
                            // The SELECT aliases (Descripcion, Iva, ValorUnitario, SubTotal,
                            // Costo) are the column names handed to AutoMapperList for T.
                            list = reader.AutoMapperList<T>();
                        }
                    }
                }

                // A new Transaction replaces the initial one only on success; on failure, the
                // original object carries the exception message.
                transaction = new Transaction
                {
                    Result = list,
                    RecordsTotal = recordsTotal,
                    State = TransactionState.Commited
                };

            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(MySqlConnection);
            }

            return transaction;
        }

        /// <summary>
        /// Pages the active items linked to a purchase order that have no ProPresupuestoItemId. It
        /// counts first and queries the page only when the count is positive, passing the same
        /// parameter object to both ADB calls.
        /// </summary>
        public Transaction ListarItemsInternoPorOrdenCompra<T>(long ordenCompraId, RequestDT request)
        {
            Transaction transaction = new Transaction();

            try
            {
                var sqlCount = @"SELECT COUNT(*) ";
                var fromCount = @"FROM pro_presupuestos_items ppi ";
                // The same where clause serves both the count and the page query, so RecordsTotal
                // and the page draw from the same set of rows.
                var whereCount = @"WHERE ppi.ProPresupuestoOrdenCompraId = @OrdenCompraId AND ppi.ProPresupuestoItemId IS NULL AND ppi.Estado = 1";

                var sqlCountff = sqlCount + " " + fromCount + " " + whereCount;

                var data = new
                {
                    OrdenCompraId = ordenCompraId
                };

                var recordsTotal = ADB.Query<int>(sqlCountff, data);

                List<T> list = new List<T>();
                if (recordsTotal > 0)
                {
                    fromCount = @"FROM pro_presupuestos_items ppi ";

                    var sqlSelect = @"SELECT ppi.Id AS Id,ppi.Orden,ppi.Grupo,ppi.Nombre,ppi.DescripcionInterna AS Descripcion,ppi.Dias,ppi.Cantidad,ppi.ValorUnitarioInterno AS ValorUnitario,ppi.SubTotalInterno AS SubTotal,ppi.Volumen,ppi.CostoInterno AS Costo ";
                    var orderBy = request.SqlOrder;
                    var sqlLimit = request.SqlLimit;
                    // Example: with 25 matching items, RecordsTotal is 25, while list holds only
                    // the rows that request.SqlLimit selects.
                    var sql = sqlSelect + " " + fromCount + " " + whereCount + " " + orderBy + " " + sqlLimit;

                    list = ADB.QueryList<T>(sql, data);
                }

                transaction.Result = list;
                transaction.RecordsTotal = recordsTotal;
                transaction.State = TransactionState.Commited;
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Follows the same count-then-page flow as the purchase order listing, filtered on
        /// ProPresupuestoOrdenProduccionId instead.
        /// </summary>
        public Transaction ListarItemsInternoPorOrdenProduccion<T>(long ordenProduccionId, RequestDT request)
        {
            Transaction transaction = new Transaction();

            try
            {
                var sqlCount = @"SELECT COUNT(*) ";
                var fromCount = @"FROM pro_presupuestos_items ppi ";
                var whereCount = @"WHERE ppi.ProPresupuestoOrdenProduccionId = @OrdenProduccionId AND ppi.ProPresupuestoItemId IS NULL AND ppi.Estado = 1";

                var sqlCountff = sqlCount + " " + fromCount + " " + whereCount;

                var data = new
                {
                    OrdenProduccionId = ordenProduccionId
                };

                var recordsTotal = ADB.Query<int>(sqlCountff, data);

                List<T> list = new List<T>();
                if (recordsTotal > 0)
                {
                    fromCount = @"FROM pro_presupuestos_items ppi ";

                    var sqlSelect = @"SELECT ppi.Id AS Id,ppi.Orden,ppi.Grupo,ppi.Nombre,ppi.DescripcionInterna AS Descripcion,ppi.Dias,ppi.Cantidad,ppi.ValorUnitarioInterno AS ValorUnitario,ppi.SubTotalInterno AS SubTotal,ppi.Volumen,ppi.CostoInterno AS Costo ";
                    var orderBy = request.SqlOrder;
                    var sqlLimit = request.SqlLimit;
                    var sql = sqlSelect + " " + fromCount + " " + whereCount + " " + orderBy + " " + sqlLimit;

                    list = ADB.QueryList<T>(sql, data);
                }

                transaction.Result = list;
                transaction.RecordsTotal = recordsTotal;
                transaction.State = TransactionState.Commited;
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }

            return transaction;
        }
        /// <summary>
        /// Copies each listed item into this budget's version, appending the copies after its
        /// highest Orden. Source rows are read by id alone and take the target's budget and version
        /// ids, so items from another budget can be brought in.
        /// </summary>
        public Transaction DuplicarOtroPresupuesto(long presupuestoId, List<long> items)
        {
            var transaction = new Transaction();

            try
            {
                #region Validaciones

                var estadoPresupuestoId =
                    PresupuestoBl.ConsultarEstadoPresupuestoId(presupuestoId);

                if (estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.InicialsinAprobar.GetHashCode()
                    && estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.AprobadoPorCliente.GetHashCode()
                    && estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.EnOrdenacion.GetHashCode()
                    && estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.CotizacionSinAprobar.GetHashCode()
                    && estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.EdicionTotal.GetHashCode()
                    && estadoPresupuestoId != PresupuestoBl.EstadoPresupuesto.CotizacionAprobada.GetHashCode())
                {
                    transaction.Message = "No se puede editar este ítem en este estado del presupuesto";
                    return transaction;
                }

                var presupuestoBloqueadoId =
                    PresupuestoBl.ConsultarBloqueoPresupuestoId(
                        presupuestoId);

                if (presupuestoBloqueadoId == 1)
                {
                    transaction.Message = "No se puede editar el presupuesto ya que esta bloqueado";
                    return transaction;
                }

                var versionId =
                    PresupuestoBl.ConsultarVersionPresupuestoId(
                        presupuestoId);

                #endregion

                // Appending at the end needs no shift. Example: a highest Orden of 12 and items
                // [40, 41] give copies at 13 and 14, in list order.
                var orden = ConsultarMayorOrdenPorPresupuesto(presupuestoId, versionId);

                orden++;

                var conn = ADB.GetTransaction();

                try
                {
                    foreach (var itemId in items)
                    {
                        // Unlike Duplicar, GesProveedorId is not in the column lists, so the
                        // supplier is not carried over to the copy.
                        var sql = @"INSERT INTO pro_presupuestos_items (ProPresupuestoId,ProPresupuestoVersionId,Comisionable,Mandato,Grupo,Nombre,DescripcionInterna,Cantidad,Dias,ValorUnitarioInterno,SubTotalInterno,Volumen,CostoInterno,DescripcionExterna,ValorUnitarioExterno,SubTotalExterno,RentabilidadParcial,PorcentajeRentabilidadParcial,GesUsuarioId,Orden) SELECT @PresupuestoId, @PresupuestoVersionId,Comisionable,Mandato,Grupo,Nombre,DescripcionInterna,Cantidad,Dias,ValorUnitarioInterno,SubTotalInterno,Volumen,CostoInterno,DescripcionExterna,ValorUnitarioExterno,SubTotalExterno,RentabilidadParcial,PorcentajeRentabilidadParcial,@UsuarioId,@Orden FROM pro_presupuestos_items WHERE Id = @ItemId LIMIT 1";

                        var data = new
                        {
                            PresupuestoId = presupuestoId,
                            PresupuestoVersionId = versionId,
                            ItemId = itemId,
                            UsuarioId = _sesion.Id,
                            Orden = orden
                        };

                        // The insert result is not checked, and orden advances for every id, so an
                        // id that matches no row leaves that order value unused.
                        ADB.Insert(sql, data, conn);

                        orden++;
                    }

                    // An empty list still commits and recomputes totals with nothing inserted. A
                    // null list throws in the foreach, is rolled back and is reported through
                    // Message.
                    ADB.Commit(conn);
                    PresupuestoBl.CalcularTotal(presupuestoId, versionId);

                    transaction.Message = "Transacción finalizada correctamente.";
                    transaction.State = TransactionState.Commited;
                }
                catch (Exception)
                {
                    ADB.Rollback(conn);
                    throw;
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
