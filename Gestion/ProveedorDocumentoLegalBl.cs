/*
 * Lists, attaches and soft-deletes legal documents of providers, using a MySQL table for the
 * records and a file store for the files. Each listing method runs a COUNT over its FROM/WHERE
 * text and, only when that finds rows, runs a paged SELECT over the same text, mapping the rows to
 * T. Creating a record saves the file first and puts the returned file id in the new row, along
 * with the user, IP and user agent taken from the constructor's session. Removal sets Estado to 0,
 * which hides the row from both listings because they filter on Estado = 1. Every method catches
 * exceptions and returns their message in the Transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;

namespace BL.Gestion
{
	public class ProveedorDocumentoLegalBl
	{
		/// <summary>
		/// Read dynamically in CrearProveedorDocumentoLegal for Id, IpAddress and UserAgent; if it
		/// is null, that call throws inside its try, so the method returns the exception message
		/// instead of inserting.
		/// </summary>
		private dynamic _sesion;

		public ProveedorDocumentoLegalBl(object sesion = null)
		{
			_sesion = sesion;
		}

		/// <summary>
		/// Pages the active documents of one provider; RecordsTotal holds the filtered count, not
		/// the size of the returned page.
		/// </summary>
		public Transaction ConsultarProveedorDocumentoLegal<T>(long proveedorId, RequestDT request)
		{
			var tx = new Transaction();

			var conn = new MySqlConnection();

			try
			{
				conn = AccesoBaseDatos.AbrirConexion();

				string selectCount = "SELECT COUNT(*)";

				string from = $"FROM ges_proveedor_documentos_legales gpdl " +
				              $"INNER JOIN ges_proveedores gp ON gp.Id = gpdl.GesProveedorId " +
				              $"INNER JOIN par_tipos_doc_legales_prvd ptdl ON ptdl.Id = gpdl.ParTipoDocLegalId ";

				string where = $"WHERE gpdl.GesProveedorId = @proveedorId AND gpdl.Estado = 1";

				var search = request.search.value;

				// Only a null search skips the filter; an empty string adds it, and LIKE '%%' then
				// matches every non-null name.
				if (search != null)
				{
					where += $" AND ( ptdl.Nombre LIKE @search OR gp.NombreLegal LIKE @search ) ";
				}

				var queryCount = $"{selectCount} {from} {where}";

				long filtered;
				var list = new List<T>();

				using (var cmd = conn.CreateCommand())
				{
					cmd.CommandText = queryCount;

					cmd.Prepare();

					// Both parameters are bound even when the WHERE text has no @search, so the
					// same binding code serves both cases.
					cmd.Parameters.AddWithValue("@search", $"%{search}%");
					cmd.Parameters.AddWithValue("@proveedorId", proveedorId);

					filtered = long.Parse(cmd.ExecuteScalar().ToString());
				}

				// With a count of zero the page query is skipped and Result stays an empty list.
				if (filtered > 0)
				{
					string select = $"SELECT gpdl.Id, gp.Nit, gp.NombreComercial AS NombreProveedor, ptdl.Nombre AS NombreDocumentoLegal, gpdl.DocumentoId ";

					var take = request.length;

					var skip = request.start;

					// For example, length 10 and start 20 give "LIMIT 10 OFFSET 20", which returns
					// rows 21 to 30 of the filtered set.
					var limit = $"LIMIT {take} OFFSET {skip}";

					var query = $"{select} {from} {where} {limit}";

					using (var cmd = conn.CreateCommand())
					{
						cmd.CommandText = query;

						cmd.Prepare();

						cmd.Parameters.AddWithValue("@search", $"%{search}%");
						cmd.Parameters.AddWithValue("@proveedorId", proveedorId);

						using (var reader = cmd.ExecuteReader())
						{
							list = reader.AutoMapperList<T>();
						}
					}
				}

				// tx is replaced only after both queries succeed; on an exception the first
				// instance is returned with just Message set.
				tx = new Transaction()
				{
					Result = list,
					RecordsTotal = filtered,
					State = TransactionState.Ok
				};
			}
			catch (Exception e)
			{
				tx.Message = e.Message;
			}
			finally
			{
				// Runs on success and on failure, so the connection opened above is closed either
				// way.
				AccesoBaseDatos.CerrarConexion(conn);
			}

			return tx;
		}

		/// <summary>
		/// Result and State are set only when the file store returns a document; a null lookup
		/// returns the Transaction with no Message.
		/// </summary>
		public Transaction ConsultarDocumento<T>(long id)
		{
			var tx = new Transaction();
			try
			{
				var doc = AccesoArchivos.ConsultarArchivo<T>(AccesoArchivos.Carpeta.GestionProveedorDocumentosLegales, id);

				if (doc != null)
				{
					tx.Result = doc;
					tx.State = TransactionState.Ok;
				}
			}
			catch (Exception e)
			{
				tx.Message = e.Message;
			}

			return tx;
		}

		public Transaction CrearProveedorDocumentoLegal(long id, dynamic model)
		{
			var result = new Transaction();
			try
			{
				// The file is stored before the row exists; a null id stops the method before any
				// insert.
				long? docId = AccesoArchivos.GuardarArchivo(AccesoArchivos.Carpeta.GestionProveedorDocumentosLegales, model.DocumentoModel);

				if (docId == null)
				{
					result.Message = "Ocurrio un error adjuntando el documento.";
					return result;
				}

				// FechaHora is filled with CURDATE(), so only the date is kept, with no time.
				var insertQuery = "INSERT INTO ges_proveedor_documentos_legales (NombreDocumento, DocumentoId, GesProveedorId, ParTipoDocLegalId, FechaHora, UsuarioId, IpAddress, UserAgent) VALUES (@NombreDocumento, @DocumentoId, @GesProveedorId, @ParTipoDocLegalId, CURDATE(), @SesionId, @IpAddress, @UserAgent)";

				// The property names match the @ parameters of the insert; SesionId feeds the
				// UsuarioId column.
				var item = new
				{
					NombreDocumento = model.DocumentoModel.FileName,
					DocumentoId = docId,
					GesProveedorId = id,
					ParTipoDocLegalId = model.NombreDocumentoLegal.Id,
					SesionId = _sesion.Id,
					IpAddress = _sesion.IpAddress,
					UserAgent = _sesion.UserAgent
				};

				ADB.Insert(insertQuery, item);

				result.State = TransactionState.Ok;
				result.Message = "Documento agregado correctamente";

			}
			catch (Exception e)
			{
				result.Message = e.Message;
			}

			return result;
		}

		/// <summary>
		/// Lists active documents of every provider linked to an advance, optionally narrowed to
		/// one provider.
		/// </summary>
		public Transaction ConsultarProveedorDocumentoLegalPorAnticipo<T>(long anticipoId, RequestDT request, long? proveedorId = null)
		{
			var tx = new Transaction();

			var conn = new MySqlConnection();

			try
			{
				conn = AccesoBaseDatos.AbrirConexion();

				string selectCount = "SELECT COUNT(*)";

				// The UNION gathers providers linked through budget items and through associated
				// budgets; it drops duplicate rows, so a provider reached both ways joins each of
				// its documents once.
				string from = $"FROM ges_proveedor_documentos_legales gpdl " +
					$"INNER JOIN (" +
				        $"SELECT gp.Id AS Id, gp.NombreComercial AS NombreComercial, gp.Nit AS Nit " +
				        $"FROM pro_presupuestos_anticipos ppa " +
				        $"INNER JOIN pro_anticipos_items pai ON pai.ProPresupuestoAnticipoId = ppa.Id " +
				        $"INNER JOIN pro_presupuestos_items ppi ON ppi.Id = pai.ProPresupuestoItemId " +
				        $"INNER JOIN ges_proveedores gp ON gp.Id = ppi.GesProveedorId " +
				        $"WHERE ppa.Id = @anticipoId " +
				        $"UNION " +
				        $"SELECT gp.Id AS Id, gp.NombreComercial AS NombreComercial, gp.Nit AS Nit " +
                        $"FROM pro_presupuestos_anticipos ppa " +
				        $"INNER JOIN pro_anticipos_items pai ON pai.ProPresupuestoAnticipoId = ppa.Id " +
				        $"INNER JOIN pro_presupuestos_asociados ppi ON ppi.Id = pai.ProPresupuestoAsociadoId " +
				        $"INNER JOIN ges_proveedores gp ON gp.Id = ppi.GesProveedorId " +
				        $"WHERE ppa.Id = @anticipoId" +
				        $") pap ON pap.Id = gpdl.GesProveedorId " +
				        $"INNER JOIN par_tipos_doc_legales_prvd ptdl ON ptdl.Id = gpdl.ParTipoDocLegalId ";

				string where = $"WHERE gpdl.Estado = 1";

				var search = request.search.value;

				if (search != null)
				{
					where += $" AND ( pap.Nit LIKE @search OR pap.NombreComercial LIKE @search OR ptdl.Nombre LIKE @search ) ";
				}

				// A proveedorId of null or 0 both mean "all providers of the advance", and the
				// parameter is then not bound.
				if (proveedorId != null && proveedorId.Value != 0)
				{
					where += $" AND gpdl.GesProveedorId = @proveedorId ";
				}

				var queryCount = $"{selectCount} {from} {where}";

				long filtered;
				var list = new List<T>();

				using (var cmd = conn.CreateCommand())
				{
					cmd.CommandText = queryCount;

					cmd.Prepare();

					cmd.Parameters.AddWithValue("@search", $"%{search}%");
					cmd.Parameters.AddWithValue("@anticipoId", anticipoId);
					if (proveedorId != null && proveedorId.Value != 0)
						cmd.Parameters.AddWithValue("@proveedorId", proveedorId.Value);

					filtered = long.Parse(cmd.ExecuteScalar().ToString());
				}

				if (filtered > 0)
				{
					// Here Id is the provider id from the subquery, while the per-provider listing
					// returns the document row id.
					string select = $"SELECT pap.Id, pap.Nit, pap.NombreComercial AS NombreProveedor, ptdl.Nombre AS NombreDocumentoLegal, gpdl.DocumentoId ";

					var take = request.length;

					var skip = request.start;

					var limit = $"LIMIT {take} OFFSET {skip}";

					var query = $"{select} {from} {where} {limit}";

					using (var cmd = conn.CreateCommand())
					{
						cmd.CommandText = query;

						cmd.Prepare();

						cmd.Parameters.AddWithValue("@search", $"%{search}%");
						cmd.Parameters.AddWithValue("@anticipoId", anticipoId);
						if (proveedorId != null && proveedorId.Value != 0)
							cmd.Parameters.AddWithValue("@proveedorId", proveedorId.Value);

						using (var reader = cmd.ExecuteReader())
						{
							list = reader.AutoMapperList<T>();
						}
					}
				}

				tx = new Transaction()
				{
					Result = list,
					RecordsTotal = filtered,
					State = TransactionState.Ok
				};
			}
			catch (Exception e)
			{
				tx.Message = e.Message;
			}
			finally
			{
				AccesoBaseDatos.CerrarConexion(conn);
			}

			return tx;
		}
		/// <summary>
		/// Soft delete: the row stays in the table, and the listings skip it through their Estado =
		/// 1 filter.
		/// </summary>
		public Transaction RemoverRegistro(long id)
		{
			var tx = new Transaction();

			try
			{
				var query = "UPDATE ges_proveedor_documentos_legales SET Estado = 0 WHERE id = @Id";

				var model = new { Id = id };

				var registro = ADB.Update(query, model);

				// Zero affected rows means no row had this id, so State is not set to Ok.
				if (registro > 0)
				{
					tx.Message = "Eliminación de documento realizado con éxito";
					tx.State = TransactionState.Ok;
				}
				else
				{
					tx.Message = "No fue posible remover el documento seleccionado";
				}
			}
			catch (Exception e)
			{
				tx.Message = e.Message;
			}

			return tx;
		}
	}
}
