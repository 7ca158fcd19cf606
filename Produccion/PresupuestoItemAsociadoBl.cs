/*
 * Manages associate rows, which are rows in pro_presupuestos_items whose ProPresupuestoItemId
 * points to a parent item row of the same budget version. Crear, EditarListaAsociados and Eliminar
 * share a pattern. First they check the budget state and validate the parent and the associate
 * through PresupuestoItemBl. Then they write inside an ADB transaction, and recompute totals
 * through PresupuestoItemBl and PresupuestoBl. The listing methods count matching rows first and
 * only run the paged query when the count is positive. Every public operation returns a
 * Transaction: State is Ok on success, otherwise Message holds the rejection text or the exception
 * message. Rows are never physically deleted; Estado = 1 marks active and Estado = 0 marks
 * removed.
 */
using System;
using System.Collections.Generic;
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;

namespace BL.Produccion
{
	/// <summary>
	/// Keeps the associates of a parent item in a 1-based sequence through their Orden column, and
	/// keeps the parent's CantidadAsociados counter in step with the active associates.
	/// </summary>
	public class PresupuestoItemAsociadoBl
	{
		/// <summary>
		/// Holds the session object; only its Id is read, as the user id written by Crear and
		/// passed to tax creation in EditarListaAsociados.
		/// </summary>
		private readonly dynamic _sesion;

		/// <summary>
		/// The session may be omitted for the listing and static methods. Crear and
		/// EditarListaAsociados read _sesion.Id, and on a null dynamic that throws; the outer catch
		/// turns it into Message.
		/// </summary>
		public PresupuestoItemAsociadoBl(dynamic sesion = null)
		{
			_sesion = sesion;
		}

		/// <summary>
		/// Returns the active associates of parent itemId, one page at a time. RecordsTotal comes
		/// from a separate COUNT, so paging controls get the full total while Result holds only the
		/// rows within request.SqlLimit. Each mapped row is enriched with Impuestos and Bloquear,
		/// so T must accept those members dynamically.
		/// </summary>
		public Transaction Listar<T>(long itemId, RequestDT request)
		{
			var transaction = new Transaction();
			MySqlConnection conexion = new MySqlConnection();

			try
			{
				conexion = AccesoBaseDatos.AbrirConexion();

				// The count and page queries share sqlWhere, so RecordsTotal counts exactly the
				// rows the page query can return before ORDER BY and LIMIT.
				var sqlCount = "SELECT COUNT(*) ";
				var sqlInner = "FROM pro_presupuestos_items ppi ";
				var sqlWhere = "WHERE ppi.ProPresupuestoItemId = @PresupuestoItemId AND ppi.Estado = 1";

				var sqlCountRows = sqlCount + " " + sqlInner + " " + sqlWhere;

				int? recordsTotal;
				List<T> result = new List<T>();

				using (MySqlCommand mySqlCommand = conexion.CreateCommand())
				{
					mySqlCommand.CommandText = sqlCountRows;
					mySqlCommand.Prepare();

					mySqlCommand.Parameters.AddWithValue("@PresupuestoItemId", itemId);
					recordsTotal = Convert.ToInt32(mySqlCommand.ExecuteScalar());
				}

				// When the count is zero or null, the page query is skipped, and the empty list
				// created above is returned with RecordsTotal 0.
				if (recordsTotal > 0)
				{
					sqlInner = "FROM pro_presupuestos_items ppi ";
					var querySql = "SELECT ppi.Id AS Id,ppi.Orden,ppi.ProPresupuestoOrdenProduccionId AS OrdenProduccionId, ppi.ProPresupuestoOrdenCompraId AS OrdenCompraId, ppi.Nombre,ppi.DescripcionInterna AS Descripcion,ppi.GesProveedorId AS ProveedorId,ppi.Dias,ppi.Cantidad,ppi.ValorUnitarioInterno AS ValorUnitario,ppi.SubTotalInterno AS SubTotal,ppi.PorcentajeAnticipo,ppi.Volumen,ppi.CostoInterno AS Costo ";
					// SqlOrder and SqlLimit are appended as raw SQL text from the request, after
					// the parameterized WHERE clause.
					var sqlOrderBy = request.SqlOrder;
					var sqlLimit = request.SqlLimit;
					var sqlQueryRows = querySql + " " + sqlInner + " " + sqlWhere + " " + sqlOrderBy + " " + sqlLimit;

					using (MySqlCommand mySqlCommand = conexion.CreateCommand())
					{
						mySqlCommand.CommandText = sqlQueryRows;
						mySqlCommand.Prepare();
						mySqlCommand.Parameters.AddWithValue("@PresupuestoItemId", itemId);

						using (MySqlDataReader mySqlDataReader = mySqlCommand.ExecuteReader())
						{
							// Utils.AutoMapperList maps the reader columns onto T by the aliases
							// in querySql, such as Id, OrdenCompraId and Costo, which the loop
							// below then reads back.
							result = Utils.AutoMapperList<T>(mySqlDataReader);
						}
					}

					if (result.Count > 0)
					{
						foreach (var row in result)
						{
							// Rows are treated as dynamic so that Impuestos and Bloquear can be
							// assigned whatever T is, and so that Id, OrdenCompraId and
							// OrdenProduccionId can be read without knowing T.
							dynamic resultRow = row;

							resultRow.Impuestos = PresupuestoItemImpuestoBl.ListarImpuestosInternosIdPorItemId(resultRow.Id);

							// Bloquear is true when the row carries its own purchase or production
							// order id, or when either PresupuestoItemBl check reports one for
							// this Id. The else-if chain stops at the first hit, so later queries
							// are skipped.
							var bloquear = false;
							if (resultRow.OrdenCompraId != null || resultRow.OrdenProduccionId != null)
							{
								bloquear = true;
							}
							else if (PresupuestoItemBl.ValidarItemConOrdenCompra(resultRow.Id))
							{
								bloquear = true;
							}
							else if (PresupuestoItemBl.ValidarItemConOrdenProduccion(resultRow.Id))
							{
								bloquear = true;
							}

							resultRow.Bloquear = bloquear;
						}
					}
				}

				// The Transaction is rebuilt only on success. On an exception the original
				// instance keeps its default State and receives the exception message.
				transaction = new Transaction
				{
					Result = result,
					RecordsTotal = recordsTotal.GetValueOrDefault(),
					State = TransactionState.Ok
				};
			}
			catch (Exception ex)
			{
				transaction.Message = ex.Message;
			}
			finally
			{
				// Runs on both success and failure, so the connection opened by AbrirConexion is
				// closed even when a query throws.
				AccesoBaseDatos.CerrarConexion(conexion);
			}

			return transaction;
		}

		/// <summary>
		/// Adds an empty associate under itemId and returns the new row id in Result. If
		/// itemAsociadoSeleccionadoId is given, the new row is placed right after that associate;
		/// otherwise it goes after the last one. The checks below run in order and return at the
		/// first failure, each with its own message, before any write is made.
		/// </summary>
		public Transaction Crear(long presupuestoId, long itemId, long? itemAsociadoSeleccionadoId)
		{
			var transaction = new Transaction();

			try
			{
				// The budget must be in one of the nine listed states. The enum values are
				// compared through GetHashCode, which for an enum yields its underlying integer.
				var estado = PresupuestoBl.ConsultarEstadoPresupuestoId(presupuestoId);

				// Verificar estado de presupuesto
				if (estado != PresupuestoBl.EstadoPresupuesto.InicialsinAprobar.GetHashCode() &&
					estado != PresupuestoBl.EstadoPresupuesto.AprobadoPorCliente.GetHashCode() &&
					estado != PresupuestoBl.EstadoPresupuesto.EnOrdenacion.GetHashCode() &&
					estado != PresupuestoBl.EstadoPresupuesto.CotizacionSinAprobar.GetHashCode() &&
					estado != PresupuestoBl.EstadoPresupuesto.CotizacionAprobada.GetHashCode() &&
					estado != PresupuestoBl.EstadoPresupuesto.Pagado.GetHashCode() &&
					estado != PresupuestoBl.EstadoPresupuesto.PagadoParcialmente.GetHashCode() &&
					estado != PresupuestoBl.EstadoPresupuesto.Facturado.GetHashCode() &&
					estado != PresupuestoBl.EstadoPresupuesto.ParcialmenteFacturado.GetHashCode())
				{
					transaction.Message = "No se puede adicionar ítems en este estado del presupuesto";
					return transaction;
				}

				// The version id scopes every later check and write, so only rows of the budget's
				// current version are touched.
				var versionId = PresupuestoBl.ConsultarVersionPresupuestoId(presupuestoId);

				if (!PresupuestoItemBl.ValidarItemPerteneceAPresupuesto(itemId, presupuestoId, versionId))
				{
					transaction.Message = "Ocurrió un error, por favor recargue el presupuesto.";
					return transaction;
				}

				if (!PresupuestoItemBl.ConsultarEstadoItem(itemId))
				{
					transaction.Message = "El ítem seleccionado no se encuentra activo, por favor recargue el presupuesto.";
					return transaction;
				}

				if (PresupuestoItemBl.ValidarItemTieneAsociadaOrdenProduccion(itemId))
				{
					transaction.Message = "El ítem tiene una orden de producción asociada.";
					return transaction;
				}

				if (PresupuestoItemBl.ValidarItemTieneAsociadaOrdenCompra(itemId))
				{
					transaction.Message = "El ítem tiene una orden de compra asociada.";
					return transaction;
				}

				if (PresupuestoItemBl.ValidarItemConAnticipo(itemId))
				{
					transaction.Message = "El ítem tiene anticipo(s) asociado(s).";
					return transaction;
				}

				if (PresupuestoItemBl.ValidarAsociadosConAnticipo(itemId))
				{
					transaction.Message = "El ítem tiene asociados con anticipo(s) asociado(s).";
					return transaction;
				}

				// orden is the position the new associate will take. Example: with siblings at 1,
				// 2 and 3 and the selected associate at 2, orden becomes 3. With no selection it
				// becomes MAX + 1 = 4, and with no siblings it becomes 0 + 1 = 1.
				int orden;
				if (itemAsociadoSeleccionadoId != null)
				{
					// The selected associate must be active and belong to the same budget version;
					// otherwise its Orden would be taken from an unrelated row.
					if (!ValidarItemAsociadoPerteneceAPresupuesto(itemAsociadoSeleccionadoId.Value, presupuestoId, versionId))
					{
						transaction.Message = "Ocurrió un error, por favor recargue el presupuesto.";
						return transaction;
					}

					if (!ConsultarEstadoItemAsociado(itemAsociadoSeleccionadoId.Value))
					{
						transaction.Message = "El asociado seleccionado no se encuentra activo, por favor recargue el presupuesto.";
						return transaction;
					};

                    orden = ConsultarOrdenDeItemAsociado(itemAsociadoSeleccionadoId.Value);
				}
				else
				{
                    orden = ConsultarMaximoOrdenDeItemAsociadoPorItem(itemId, presupuestoId, versionId);
				}

				// The increment runs after either branch, so the new row always follows its
				// reference point rather than replacing it.
				orden += 1;

				// The shift, the insert and the counter update share this transaction, so a
				// failure in any of them rolls back all three and the sequence and counter stay in
				// step.
				var tran = ADB.GetTransaction();

				try
				{
					//Por si es un ordenamiento tengo que aumentar el orden de los ordenados después de
					if (itemAsociadoSeleccionadoId != null)
					{
						// Opens a gap at orden. In the example with siblings 1, 2, 3 and the
						// selected associate at 2, the old 3 moves to 4 and the new row is
						// inserted at 3. Only active siblings of the same parent and version are
						// shifted.
						var sqlOrden = "UPDATE pro_presupuestos_items SET Orden = (Orden + 1) WHERE ProPresupuestoItemId = @PresupuestoItemId AND ProPresupuestoId = @PresupuestoId AND ProPresupuestoVersionId = @PresupuestoVersionId AND Estado = 1 AND Orden >= @Orden";

                        var paramsOrden = new
                        {
                            PresupuestoId = presupuestoId,
                            PresupuestoVersionId = versionId,
                            PresupuestoItemId = itemId,
                            Orden = orden,
                            UsuarioId = _sesion.Id
                        };

                        ADB.Update(sqlOrden, paramsOrden, tran);
					}


					// The associate starts with empty Grupo, Nombre and DescripcionInterna and no
					// amounts. EditarListaAsociados fills these in later.
					var sqlInsert = "INSERT INTO pro_presupuestos_items (ProPresupuestoId,ProPresupuestoVersionId,ProPresupuestoItemId,Grupo,Nombre,DescripcionInterna,Orden,GesUsuarioId) VALUES (@PresupuestoId,@PresupuestoVersionId,@PresupuestoItemId,@Grupo,@Nombre,@DescripcionInterna,@Orden,@UsuarioId)";
					var paramsInsert = new
					{
						PresupuestoId = presupuestoId,
						PresupuestoVersionId = versionId,
						PresupuestoItemId = itemId,
						Orden = orden,
						Grupo = "",
						Nombre = "",
						DescripcionInterna = "",
						UsuarioId = _sesion.Id
					};
					// ADB.Insert's return value is kept as ultimoId and handed back in Result
					// after commit.
					var ultimoId = ADB.Insert(sqlInsert, paramsInsert, tran);

					//Actualizar cantidad de items asociados
					var sqlUpdate = "UPDATE pro_presupuestos_items SET CantidadAsociados = (CantidadAsociados + 1) WHERE Id = @PresupuestoItemId AND ProPresupuestoId = @PresupuestoId AND ProPresupuestoVersionId = @PresupuestoVersionId AND Estado = 1";

					// The counter update targets the parent row by its own Id. It matches only
					// while the parent is still active in this budget version.
					var paramsUpdate = new
					{
						PresupuestoId = presupuestoId,
						PresupuestoVersionId = versionId,
						PresupuestoItemId = itemId
					};

					ADB.Update(sqlUpdate, paramsUpdate, tran);

					ADB.Commit(tran);

					//Devolver el último id insertado y el mensaje de respuesta
					transaction.Result = ultimoId;
					transaction.Message = "Trasacción finalizada correctamente.";
					transaction.State = TransactionState.Ok;

				}
				catch (Exception)
				{
					// The rollback undoes the uncommitted writes. Rethrowing sends the error to
					// the outer catch, which sets Message and leaves State unset.
					ADB.Rollback(tran);
					throw;
				}
			}
			catch (Exception ex)
			{
				transaction.Message = ex.Message;
			}

			return transaction;
		}

		/// <summary>
		/// Saves the edited fields, amounts and taxes of every associate in listaAsociados under
		/// itemId, then recomputes the stored totals. Each element is read dynamically and must
		/// expose Id, Nombre, Descripcion, ProveedorId, Dias, Cantidad, ValorUnitario, Volumen and
		/// Impuestos. The parent's checks run before the transaction; each associate's checks run
		/// inside it.
		/// </summary>
		public Transaction EditarListaAsociados<T>(long presupuestoId, long itemId, List<T> listaAsociados)
		{
			var transaction = new Transaction();

			try
			{
				// Same nine allowed states as Crear, listed in a different order.
				var estado = PresupuestoBl.ConsultarEstadoPresupuestoId(presupuestoId);

				// Verificar estado de presupuesto
				if (estado != PresupuestoBl.EstadoPresupuesto.InicialsinAprobar.GetHashCode() &&
					estado != PresupuestoBl.EstadoPresupuesto.AprobadoPorCliente.GetHashCode() &&
					estado != PresupuestoBl.EstadoPresupuesto.EnOrdenacion.GetHashCode() &&
					estado != PresupuestoBl.EstadoPresupuesto.CotizacionSinAprobar.GetHashCode() &&
					estado != PresupuestoBl.EstadoPresupuesto.CotizacionAprobada.GetHashCode() &&
					estado != PresupuestoBl.EstadoPresupuesto.Facturado.GetHashCode() &&
					estado != PresupuestoBl.EstadoPresupuesto.ParcialmenteFacturado.GetHashCode() &&
					estado != PresupuestoBl.EstadoPresupuesto.Pagado.GetHashCode() &&
					estado != PresupuestoBl.EstadoPresupuesto.PagadoParcialmente.GetHashCode())
				{
					transaction.Message = "No se puede editar ítems en este estado del presupuesto";
					return transaction;
				}

				var versionId = PresupuestoBl.ConsultarVersionPresupuestoId(presupuestoId);

				if (!PresupuestoItemBl.ConsultarEstadoItem(itemId))
				{
					transaction.Message = "El ítem no se encuentra activo, por favor recargue el presupuesto.";
					return transaction;
				}

				if (!PresupuestoItemBl.ValidarItemPerteneceAPresupuesto(itemId, presupuestoId, versionId))
				{
					transaction.Message = "Ocurrió un error, por favor recargue el presupuesto.";
					return transaction;
				}

				if (PresupuestoItemBl.ValidarItemTieneAsociadaOrdenProduccion(itemId))
				{
					transaction.Message = "El ítem tiene una orden de producción asociada.";
					return transaction;
				}

				if (PresupuestoItemBl.ValidarItemTieneAsociadaOrdenCompra(itemId))
				{
					transaction.Message = "El ítem tiene una orden de compra asociada.";
					return transaction;
				}

				if (PresupuestoItemBl.ValidarItemConAnticipo(itemId))
				{
					transaction.Message = "El ítem tiene anticipo(s) asociado(s).";
					return transaction;
				}

				if (PresupuestoItemBl.ValidarAsociadosConAnticipo(itemId))
				{
					transaction.Message = "El ítem tiene asociado(s) con anticipo(s) asociado(s).";
					return transaction;
				}

				// Every associate's update, tax deletion and tax reinsertion share one
				// transaction. A check that fails part way through rolls back the associates
				// already written in earlier passes.
				var tran = ADB.GetTransaction();

				try
				{
					foreach (dynamic asociado in listaAsociados)
					{
						var itemAsociadoId1 = (long) asociado.Id;

						// The associate's Orden is read only to name the associate by its position
						// in the rejection messages.
						var orden = PresupuestoItemBl.ConsultarOrden(itemAsociadoId1);

						if (!PresupuestoItemBl.ConsultarEstadoItem(itemAsociadoId1))
						{
							transaction.Message = string.Format("El asociado {0} no se encuentra activo, por favor recargue el presupuesto.", orden);
							ADB.Rollback(tran);
							return transaction;
						}

						if (!PresupuestoItemBl.ValidarItemPerteneceAPresupuesto(itemAsociadoId1, presupuestoId, versionId))
						{
							transaction.Message = "Ocurrió un error, por favor recargue el presupuesto.";
							ADB.Rollback(tran);
							return transaction;
						}

						if (PresupuestoItemBl.ValidarItemTieneAsociadaOrdenProduccion(itemAsociadoId1))
						{
							transaction.Message = string.Format("El asociado {0} tiene una orden de producción asociada.", orden);
							ADB.Rollback(tran);
							return transaction;
						}

						if (PresupuestoItemBl.ValidarItemTieneAsociadaOrdenCompra(itemAsociadoId1))
						{
							transaction.Message = string.Format("El asociado {0} tiene una orden de compra asociada.", orden);
							ADB.Rollback(tran);
							return transaction;
						}

						// Unlike the parent's checks, each associate is checked only with
						// ValidarAsociadosConAnticipo, not with ValidarItemConAnticipo.
						if (PresupuestoItemBl.ValidarAsociadosConAnticipo(itemAsociadoId1))
						{
							transaction.Message = string.Format("El asociado {0} tiene anticipo(s) asociado(s).", orden);
							ADB.Rollback(tran);
							return transaction;
						}

						// subTotal = Cantidad × Dias × ValorUnitario. Example: Cantidad 2, Dias 3
						// and ValorUnitario 1000 give 6000.
						var subTotal = asociado.Cantidad * asociado.Dias * asociado.ValorUnitario;
						// Volumen is a percentage turned into a fraction. For a decimal Volumen of
						// 10 this gives 0.10, so total = 6000 × 0.10 = 600.
						var volumen = Convert.ToDecimal(asociado.Volumen / 100);
						var total = subTotal * volumen;
						// The internal cost is the subtotal minus the volume share, 6000 − 600 =
						// 5400 in the example. It is stored as CostoInterno, with total stored as
						// TotalVolumen.
						var costoInterno = subTotal - total;

						var sqlUpdateItem = "UPDATE pro_presupuestos_items SET Nombre = @Nombre,DescripcionInterna = @Descripcion,GesProveedorId = @ProveedorId,Dias = @Dias,Cantidad = @Cantidad,ValorUnitarioInterno = @ValorUnitario,Volumen = @Volumen,TotalVolumen = @TotalVolumen,SubTotalInterno = @SubTotal,CostoInterno = @Costo WHERE Id = @ItemAsociadoId ";

						// Null name and description are stored as empty strings; ProveedorId is
						// passed through as received.
						var nombre = asociado.Nombre ?? "";
						var descripcion = asociado.Descripcion ?? "";
						var proveedorId = asociado.ProveedorId;

                        var paramsUpdateItem = new
						{
							ItemAsociadoId = itemAsociadoId1,
							Nombre = nombre,
							Descripcion = descripcion,
							ProveedorId = proveedorId,
							Dias = asociado.Dias,
							Cantidad = asociado.Cantidad,
                            ValorUnitario = asociado.ValorUnitario,
                            Volumen = asociado.Volumen,
                            TotalVolumen = total,
                            SubTotal = subTotal,
                            Costo = costoInterno
						};

						// The update matches by Id alone. The membership, state and order checks
						// above are what limit it to associates of this budget version.
						ADB.Update(sqlUpdateItem, paramsUpdateItem, tran);

						//Eliminar todos los impuestos que tiene
						PresupuestoItemImpuestoBl.EliminarInternos(itemAsociadoId1, tran);

						// Insertar de nuevo los impuestos
						var impuestos = asociado.Impuestos;

						// Taxes are replaced wholesale: the old internal taxes were removed above,
						// and each entry in Impuestos is recreated with subTotal as its base. A
						// null or empty list leaves the associate with no internal taxes.
						if (impuestos != null && impuestos.Count > 0)
						{
							foreach (dynamic impuesto in impuestos)
							{
								// Inserta el impuesto
								PresupuestoItemImpuestoBl.CrearInterno(itemAsociadoId1, impuesto, subTotal, tran, _sesion.Id);
							}
						}

					}

					// Commits before the totals are recomputed, so the calculations below read the
					// committed tax rows.
					ADB.Commit(tran);

					// Runs after commit and without the transaction. Each associate's
					// TotalImpuestosInternos is recalculated from its stored taxes.
					foreach (dynamic asociado in listaAsociados)
					{
						var itemAsociadoId = (long) asociado.Id;

						//Calcular y actualizar el total de impuestos y dejarlo guardado.
                        var totalImpuestos = PresupuestoItemImpuestoBl.CalcularTotalImpuestosInternos(itemAsociadoId);

						var sqlUpdateTotalImpuestos = "UPDATE pro_presupuestos_items SET TotalImpuestosInternos = @TotalImpuestosInternos WHERE Id = @ItemId ";
						var paramsUpdateTotalImpuestos = new
						{
							ItemId = itemAsociadoId,
							TotalImpuestosInternos = totalImpuestos
						};
						// This update carries no transaction argument, so it applies on its own
						// rather than as part of the committed edit.
						ADB.Update(sqlUpdateTotalImpuestos, paramsUpdateTotalImpuestos);
					}

					//Actualizar el subTotal de la cabecera
					PresupuestoItemBl.ActualizarSubTotalAsociados(itemId);

					//Actualizar el totalCosto de la cabecera
					PresupuestoItemBl.ActualizarTotalCostoAsociados(itemId);

					//Calcular los totales del presupuesto
					PresupuestoBl.CalcularTotal(presupuestoId, versionId);

					transaction.Message = "Transacción finalizada correctamente";
					transaction.State = TransactionState.Ok;

				}
				catch (Exception)
				{
					ADB.Rollback(tran);
					throw;
				}
			}
			catch (Exception ex)
			{
				transaction.Message = ex.Message;
			}

			return transaction;
		}

        /// <summary>
        /// Soft-deletes associate itemAsociadoId from parent itemId, closes the gap in the sibling
        /// order, decrements the parent's counter, and recomputes totals. The parent and the
        /// associate are validated separately, with messages that name which of the two failed.
        /// </summary>
        public Transaction Eliminar(long itemAsociadoId, long itemId, long presupuestoId)
		{
			var transaction = new Transaction();

			try
			{
                var estado = PresupuestoBl.ConsultarEstadoPresupuestoId(presupuestoId);

                // Verificar estado de presupuesto
                if (estado != PresupuestoBl.EstadoPresupuesto.InicialsinAprobar.GetHashCode() &&
                    estado != PresupuestoBl.EstadoPresupuesto.AprobadoPorCliente.GetHashCode() &&
                    estado != PresupuestoBl.EstadoPresupuesto.EnOrdenacion.GetHashCode() &&
                    estado != PresupuestoBl.EstadoPresupuesto.CotizacionSinAprobar.GetHashCode() &&
                    estado != PresupuestoBl.EstadoPresupuesto.CotizacionAprobada.GetHashCode() &&
                    estado != PresupuestoBl.EstadoPresupuesto.Facturado.GetHashCode() &&
                    estado != PresupuestoBl.EstadoPresupuesto.ParcialmenteFacturado.GetHashCode() &&
                    estado != PresupuestoBl.EstadoPresupuesto.Pagado.GetHashCode() &&
                    estado != PresupuestoBl.EstadoPresupuesto.PagadoParcialmente.GetHashCode())
                {
                    transaction.Message = "No se puede eliminar ítems en este estado del presupuesto";
                    return transaction;
                }

                var versionId = PresupuestoBl.ConsultarVersionPresupuestoId(presupuestoId);

                if (!PresupuestoItemBl.ConsultarEstadoItem(itemId))
                {
                    transaction.Message = "El ítem seleccionado no se encuentra activo, por favor recargue el presupuesto.";
                    return transaction;
                }

                if (!PresupuestoItemBl.ValidarItemPerteneceAPresupuesto(itemId, presupuestoId, versionId))
                {
                    transaction.Message = "Ocurrió un error, por favor recargue el presupuesto.";
                    return transaction;
                }


                if (PresupuestoItemBl.ValidarItemTieneAsociadaOrdenProduccion(itemId))
                {
                    transaction.Message = "El ítem tiene una orden de producción asociada.";
                    return transaction;
                }

                if (PresupuestoItemBl.ValidarItemTieneAsociadaOrdenCompra(itemId))
                {
                    transaction.Message = "El ítem tiene una orden de compra asociada.";
                    return transaction;
                }

                if (PresupuestoItemBl.ValidarItemConAnticipo(itemId))
                {
                    transaction.Message = "El ítem tiene anticipo(s) asociado(s).";
                    return transaction;
                }


                // The associate checks use ValidarItemConAnticipo on the associate itself, where
                // Crear and EditarListaAsociados use ValidarAsociadosConAnticipo.
                if (!PresupuestoItemBl.ConsultarEstadoItem(itemAsociadoId))
				{
					transaction.Message = "El asociado seleccionado no se encuentra activo, por favor recargue el presupuesto.";
					return transaction;
				}

				if (!PresupuestoItemBl.ValidarItemPerteneceAPresupuesto(itemAsociadoId, presupuestoId, versionId))
				{
					transaction.Message = "Ocurrió un error, por favor recargue el presupuesto.";
					return transaction;
				}

				if (PresupuestoItemBl.ValidarItemTieneAsociadaOrdenProduccion(itemAsociadoId))
				{
					transaction.Message = "El asociado tiene una orden de producción asociada.";
					return transaction;
				}

				if (PresupuestoItemBl.ValidarItemTieneAsociadaOrdenCompra(itemAsociadoId))
				{
					transaction.Message = "El asociado tiene una orden de compra asociada.";
					return transaction;
				}

				if (PresupuestoItemBl.ValidarItemConAnticipo(itemAsociadoId))
				{
					transaction.Message = "El asociado tiene anticipo(s) asociado(s).";
					return transaction;
				}

                // The associate's position is read before the transaction; it is the threshold the
                // sibling shift uses below.
                var ordenItem = PresupuestoItemBl.ConsultarOrden(itemAsociadoId);

                var tran = ADB.GetTransaction();

				try
				{
                    //Actualizar cantidad de items asociados
                    var sqlUpdate = "UPDATE pro_presupuestos_items SET CantidadAsociados = (CantidadAsociados - 1) WHERE Id = @PresupuestoItemId AND ProPresupuestoId = @PresupuestoId AND ProPresupuestoVersionId = @PresupuestoVersionId AND Estado = 1";

					var paramsUpdate = new
					{
						PresupuestoId = presupuestoId,
						PresupuestoVersionId = versionId,
						PresupuestoItemId = itemId
					};

					// The counter is lowered before the row is deactivated. Both writes are in the
					// same transaction, so the counter stays consistent with the active rows only
					// if the commit succeeds.
					ADB.Update(sqlUpdate, paramsUpdate, tran);

					//Actualizar orden
					var sqlUpdateOrden = "UPDATE pro_presupuestos_items SET Orden = (Orden - 1) WHERE ProPresupuestoId = @PresupuestoId AND ProPresupuestoVersionId = @PresupuestoVersionId AND ProPresupuestoItemId = @ItemId AND Estado = 1 AND Orden > @Orden ";

					var paramsUpdateOrden = new
					{
						PresupuestoId = presupuestoId,
						PresupuestoVersionId = versionId,
                        ItemId = itemId,
                        Orden = ordenItem
					};

					// Closes the gap with Orden > @Orden, which excludes the deleted row itself.
					// Example: with siblings 1, 2, 3, 4, deleting 2 moves 3 and 4 to 2 and 3,
					// while the deleted row keeps Orden 2 and goes to Estado 0.
					ADB.Update(sqlUpdateOrden, paramsUpdateOrden, tran);


					//Si todo va bien en estado eliminado
					var sqlUpdateItem = "UPDATE pro_presupuestos_items SET Estado = 0 WHERE Id = @itemAsociadoId";
					var paramsUpdateItem = new
					{
                        itemAsociadoId = itemAsociadoId
					};
					// Setting Estado = 0 hides the row from every query here that filters on
					// Estado = 1, while keeping its data.
					ADB.Update(sqlUpdateItem, paramsUpdateItem, tran);

					// As in EditarListaAsociados, the subtotal, cost and budget totals are
					// recomputed after commit and outside the transaction.
					ADB.Commit(tran);

                    //Actualizar el subTotal de la cabecera
                    PresupuestoItemBl.ActualizarSubTotalAsociados(itemId);

                    //Actualizar el totalCosto de la cabecera
                    PresupuestoItemBl.ActualizarTotalCostoAsociados(itemId);

                    //Calcular los totales del presupuesto
                    PresupuestoBl.CalcularTotal(presupuestoId, versionId);

					transaction.Message = "Transacción finalizada correctamente";
					transaction.State = TransactionState.Ok;
				}
				catch (Exception)
				{
					ADB.Rollback(tran);
					throw;
				}
			}
			catch (Exception ex)
			{
				transaction.Message = ex.Message;
			}

			return transaction;
		}

		/// <summary>
		/// Lists the active associates of one supplier within the current version of a budget. Only
		/// associates with no production or purchase order and an active parent are included. The
		/// result is the candidate set of associates not yet tied to an order.
		/// </summary>
		public Transaction ListarItemsAsociadosPorProveedor<T>(long proveedorId, long presupuestoId, RequestDT request)
		{
			var transaction = new Transaction();
			MySqlConnection conexion = new MySqlConnection();

			try
			{
				var versionId = PresupuestoBl.ConsultarVersionPresupuestoId(presupuestoId);
				conexion = AccesoBaseDatos.AbrirConexion();

				var sqlCount = "SELECT COUNT(*) ";
				// The count joins only the parent row, not taxes, so it yields one row per
				// associate. That matches the grouped page query below.
				var sqlInner = "FROM pro_presupuestos_items ppi INNER JOIN pro_presupuestos_items ppi2 ON ppi2.Id = ppi.ProPresupuestoItemId AND ppi2.Estado = 1 ";
				var sqlWhere = "WHERE ppi.ProPresupuestoId = @PresupuestoId AND ppi.ProPresupuestoVersionId = @PresupuestoVersionId AND ppi.GesProveedorId = @ProveedorId AND ppi.ProPresupuestoOrdenProduccionId IS NULL AND ppi.ProPresupuestoOrdenCompraId IS NULL AND ppi.Estado = 1  ";

				var sqlCountRows = sqlCount + " " + sqlInner + " " + sqlWhere;

				int? recordsTotal;
				List<T> result = new List<T>();

				using (MySqlCommand mySqlCommand = conexion.CreateCommand())
				{
					mySqlCommand.CommandText = sqlCountRows;
					mySqlCommand.Prepare();

					mySqlCommand.Parameters.AddWithValue("@PresupuestoId", presupuestoId);
					mySqlCommand.Parameters.AddWithValue("@ProveedorId", proveedorId);
					mySqlCommand.Parameters.AddWithValue("@PresupuestoVersionId", versionId);
					recordsTotal = Convert.ToInt32(mySqlCommand.ExecuteScalar());
				}

				if (recordsTotal > 0)
				{
					// Taxes are LEFT JOINed, restricted to active rows with Tipo = 1, so
					// associates without taxes still appear, with a null Iva.
					sqlInner = "FROM pro_presupuestos_items ppi LEFT JOIN pro_presupuestos_items_impuestos proiim ON (ppi.Id = proiim.ProPresupuestoItemId AND proiim.Estado = 1 AND proiim.Tipo = 1) LEFT JOIN par_impuestos parim ON parim.Id = proiim.ParImpuestoId INNER JOIN pro_presupuestos_items ppi2 ON ppi2.Id = ppi.ProPresupuestoItemId AND ppi2.Estado = 1 ";
					// GROUP BY ppi.Id collapses the rows multiplied by several taxes back into one
					// row per associate. ORDER BY and LIMIT from the request follow after it.
					sqlWhere = "WHERE ppi.ProPresupuestoId = @PresupuestoId AND ppi.ProPresupuestoVersionId = @PresupuestoVersionId AND ppi.GesProveedorId = @ProveedorId AND ppi.ProPresupuestoOrdenProduccionId IS NULL AND ppi.ProPresupuestoOrdenCompraId IS NULL AND ppi.Estado = 1 GROUP BY ppi.Id";
					// GROUP_CONCAT joins the names of all matching taxes into the single Iva
					// column. ItemOrden is the parent's position, shown next to the associate's
					// own Orden.
					var querySql = "SELECT ppi.Id AS Id,ppi.ProPresupuestoItemId AS ItemId,ppi2.Orden AS ItemOrden,ppi.Orden,ppi.Nombre,ppi.DescripcionInterna AS Descripcion,ppi.Dias,ppi.Cantidad,GROUP_CONCAT(parim.Nombre) AS Iva,ppi.ValorUnitarioInterno AS ValorUnitario,ppi.SubTotalInterno AS SubTotal,ppi.Volumen,ppi.CostoInterno AS Costo";
					var sqlOrderBy = request.SqlOrder;
					var sqlLimit = request.SqlLimit;
					var sqlQueryRows = querySql + " " + sqlInner + " " + sqlWhere + " " + sqlOrderBy + " " + sqlLimit;

					using (MySqlCommand mySqlCommand = conexion.CreateCommand())
					{
						mySqlCommand.CommandText = sqlQueryRows;
						mySqlCommand.Prepare();

						mySqlCommand.Parameters.AddWithValue("@PresupuestoId", presupuestoId);
						mySqlCommand.Parameters.AddWithValue("@ProveedorId", proveedorId);
						mySqlCommand.Parameters.AddWithValue("@PresupuestoVersionId", versionId);

						using (MySqlDataReader mySqlDataReader = mySqlCommand.ExecuteReader())
						{
							result = Utils.AutoMapperList<T>(mySqlDataReader);
						}
					}
				}

				transaction = new Transaction
				{
					Result = result,
					RecordsTotal = recordsTotal.GetValueOrDefault(),
					State = TransactionState.Ok
				};
			}
			catch (Exception ex)
			{
				transaction.Message = ex.Message;
			}
			finally
			{
				AccesoBaseDatos.CerrarConexion(conexion);
			}

			return transaction;
		}

        /// <summary>
        /// Lists the active associates attached to a purchase order, using the ADB helpers instead
        /// of a raw connection. A row counts as an associate because of ProPresupuestoItemId IS NOT
        /// NULL. The parent join carries no Estado filter here, so associates of inactive parents
        /// are included.
        /// </summary>
        public Transaction ListarPorOrdenCompra<T>(long ordenCompraId, RequestDT request)
		{
			var transaction = new Transaction();

			try
			{
				var sqlCount = "SELECT COUNT(*) ";
				var sqlInner = "FROM pro_presupuestos_items ppi INNER JOIN pro_presupuestos_items ppi2 ON ppi2.Id = ppi.ProPresupuestoItemId ";
				var sqlWhere = "WHERE ppi.ProPresupuestoOrdenCompraId = @OrdenCompraId AND ppi.ProPresupuestoItemId IS NOT NULL AND ppi.Estado = 1";

				var sqlCountRows = sqlCount + " " + sqlInner + " " + sqlWhere;

				// The same parameter object serves both the count and the page query, since both
				// use only @OrdenCompraId.
				var param1 = new { OrdenCompraId = ordenCompraId };
				int? recordsTotal = ADB.Query<int>(sqlCountRows, param1);

				List<T> result = new List<T>();

                if (recordsTotal > 0)
				{
					var sqlCampos = "SELECT ppi2.Orden AS ItemOrden,ppi.Orden,ppi.Nombre,ppi.DescripcionInterna AS Descripcion,ppi.Dias,ppi.Cantidad,ppi.ValorUnitarioInterno AS ValorUnitario,ppi.SubTotalInterno AS SubTotal,ppi.Volumen,ppi.CostoInterno AS Costo ";
					var sqlOrderBy = request.SqlOrder;
					var sqlLimit = request.SqlLimit;

					var sqlQueryRows = sqlCampos + " " + sqlInner + " " + sqlWhere + " " + sqlOrderBy + " " + sqlLimit;

					// The select has no Id column, so rows mapped onto T carry only the display
					// fields and the parent's Orden.
					result = ADB.QueryList<T>(sqlQueryRows, param1);
				}

				transaction = new Transaction
				{
					Result = result,
					RecordsTotal = recordsTotal.GetValueOrDefault(),
					State = TransactionState.Ok
				};
			}
			catch (Exception ex)
			{
				transaction.Message = ex.Message;
			}

			return transaction;
		}

        /// <summary>
        /// Mirrors ListarPorOrdenCompra, filtering on ProPresupuestoOrdenProduccionId instead, with
        /// the same count-then-page flow and the same unfiltered parent join.
        /// </summary>
        public Transaction ListarPorOrdenProduccion<T>(long ordenProduccionId, RequestDT request)
        {
            var transaction = new Transaction();

            try
            {
                var sqlCount = "SELECT COUNT(*) ";
                var sqlInner = "FROM pro_presupuestos_items ppi INNER JOIN pro_presupuestos_items ppi2 ON ppi2.Id = ppi.ProPresupuestoItemId ";
                var sqlWhere = "WHERE ppi.ProPresupuestoOrdenProduccionId = @OrdenProduccionId AND ppi.ProPresupuestoItemId IS NOT NULL AND ppi.Estado = 1";

                var sqlCountRows = sqlCount + " " + sqlInner + " " + sqlWhere;

                var param1 = new { OrdenProduccionId = ordenProduccionId };
                int? recordsTotal = ADB.Query<int>(sqlCountRows, param1);

                List<T> result = new List<T>();

                if (recordsTotal > 0)
                {
                    var sqlCampos = "SELECT ppi2.Orden AS ItemOrden,ppi.Orden,ppi.Nombre,ppi.DescripcionInterna AS Descripcion,ppi.Dias,ppi.Cantidad,ppi.ValorUnitarioInterno AS ValorUnitario,ppi.SubTotalInterno AS SubTotal,ppi.Volumen,ppi.CostoInterno AS Costo ";
                    var sqlOrderBy = request.SqlOrder;
                    var sqlLimit = request.SqlLimit;

                    var sqlQueryRows = sqlCampos + " " + sqlInner + " " + sqlWhere + " " + sqlOrderBy + " " + sqlLimit;

                    result = ADB.QueryList<T>(sqlQueryRows, param1);
                }

                transaction = new Transaction
                {
                    Result = result,
                    RecordsTotal = recordsTotal.GetValueOrDefault(),
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

		/// <summary>
		/// Returns true only if the row exists, is active, and belongs to the given budget and
		/// version. Crear uses it so that a stale selection from another version cannot set the
		/// insert position.
		/// </summary>
		public static bool ValidarItemAsociadoPerteneceAPresupuesto(long itemAsociadoId, long presupuestoId, long presupuestoVersionId)
		{
			try
			{
				var query = "SELECT COUNT(*) AS Total FROM pro_presupuestos_items WHERE Id = @ItemAsociadoId AND ProPresupuestoId = @PresupuestoId AND ProPresupuestoVersionId = @PresupuestoVersionId AND Estado = 1 LIMIT 1";
				var paramsBusqueda = new { ItemAsociadoId = itemAsociadoId, PresupuestoId = presupuestoId, PresupuestoVersionId = presupuestoVersionId };
				var result = ADB.Query<int>(query, paramsBusqueda);

				return result > 0;
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// Reads the row's Estado as a bool, so 1 means active and 0 means removed. It does not
		/// check the budget, which is done separately.
		/// </summary>
		public static bool ConsultarEstadoItemAsociado(long itemAsociadoId)
		{
			try
			{
				var query = "SELECT Estado FROM pro_presupuestos_items WHERE Id = @ItemAsociadoId LIMIT 1";
				var paramsBusqueda = new { ItemAsociadoId = itemAsociadoId };
				var result = ADB.Query<bool>(query, paramsBusqueda);

				return result;
			}
			catch (Exception)
			{
				throw;
			}
		}

        /// <summary>
        /// Returns the Orden of an active associate; Crear adds 1 to it to place the new row right
        /// after the selected one.
        /// </summary>
        public static int ConsultarOrdenDeItemAsociado(long itemAsociadoId)
		{
			try
			{
				var query = "SELECT Orden FROM pro_presupuestos_items WHERE Id = @ItemAsociadoId AND Estado = 1 LIMIT 1";
				var paramsBusqueda = new { ItemAsociadoId = itemAsociadoId };
				var result = ADB.Query<int>(query, paramsBusqueda);

				return result;
			}
			catch (Exception)
			{
				throw;
			}
		}

        /// <summary>
        /// MAX over no rows is NULL. Reading it as int? and using GetValueOrDefault turns that into
        /// 0, so the first associate of a parent gets Orden 1 in Crear.
        /// </summary>
        public static int ConsultarMaximoOrdenDeItemAsociadoPorItem(long itemId, long presupuestoId, long presupuestoVersionId)
		{
			try
			{
				var query = "SELECT MAX(Orden) FROM pro_presupuestos_items WHERE ProPresupuestoItemId = @ItemId AND ProPresupuestoId = @PresupuestoId AND ProPresupuestoVersionId = @PresupuestoVersionId AND Estado = 1 LIMIT 1";
				var paramsBusqueda = new { ItemId = itemId, PresupuestoId = presupuestoId, PresupuestoVersionId = presupuestoVersionId };
				var result = ADB.Query<int?>(query, paramsBusqueda);

				return result.GetValueOrDefault();
			}
			catch (Exception)
			{
				throw;
			}
		}

		//Verificar si un item tiene una orden de compra
		public static bool ValidarItemConOrdenCompra(long asociadoId, dynamic tr)
		{
			try
			{
				// Reports whether the active associate's parent row is active and has a purchase
				// order. The query runs on the caller's transaction tr, so it can see uncommitted
				// writes made in that transaction.
				var query = "SELECT COUNT(*) FROM pro_presupuestos_items ppia INNER JOIN pro_presupuestos_items ppii ON ppii.Id = ppia.ProPresupuestoItemId AND ppii.ProPresupuestoOrdenCompraId IS NOT NULL AND ppii.Estado = 1 WHERE ppia.Id = @AsociadoId AND ppia.Estado = 1 ";
				var param = new { AsociadoId = asociadoId };
				var resultado = ADB.Query<int>(query, param, tr) > 0;

				return resultado;
			}
			catch (Exception)
			{
				throw;
			}
		}

		//Verificar si un item tiene una orden de producción
		public static bool ValidarItemConOrdenProduccion(long asociadoId, dynamic tr)
		{
			try
			{
				// Same as ValidarItemConOrdenCompra, but tests the parent's production order
				// column.
				var query = "SELECT COUNT(*) FROM pro_presupuestos_items ppia INNER JOIN pro_presupuestos_items ppii ON ppii.Id = ppia.ProPresupuestoItemId AND ppii.ProPresupuestoOrdenProduccionId IS NOT NULL AND ppii.Estado = 1 WHERE ppia.Id = @AsociadoId AND ppia.Estado = 1 ";
				var param = new { AsociadoId = asociadoId };
				var resultado = ADB.Query<int>(query, param, tr) > 0;

				return resultado;
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// Returns true when the item has at least one active advance line whose active advance is
		/// in one of the states listed in the query.
		/// </summary>
		public static bool ValidarAsociadoConAnticipo(long asociadoId)
		{
			try
			{
				// The state ids are concatenated into the SQL as the integer values of the
				// TipoEstadoAnticipo enum; only @AsociadoId is passed as a parameter.
				var query = "SELECT COUNT(*) AS Total FROM pro_presupuestos_anticipos_items ppai INNER JOIN pro_presupuestos_anticipos ppa ON ppa.Id = ppai.ProPresupuestoAnticipoId AND ppa.Estado = 1 AND (ppa.GenAnticipoEstadoId = " + PresupuestoItemAnticipoBl.TipoEstadoAnticipo.Aprobado.GetHashCode() + " OR ppa.GenAnticipoEstadoId = " + PresupuestoItemAnticipoBl.TipoEstadoAnticipo.EnAprobacion.GetHashCode() + " OR ppa.GenAnticipoEstadoId = " + PresupuestoItemAnticipoBl.TipoEstadoAnticipo.Aprobado.GetHashCode() + " OR ppa.GenAnticipoEstadoId = " + PresupuestoItemAnticipoBl.TipoEstadoAnticipo.Legalizado.GetHashCode() + ") WHERE ppai.ProPresupuestoItemId = @AsociadoId AND ppai.Estado = 1";
				var paramsBusqueda = new { AsociadoId = asociadoId };
				var result = ADB.Query<int>(query, paramsBusqueda);

				return result > 0;
			}
			catch (Exception)
			{
				throw;
			}
		}
    }
}
