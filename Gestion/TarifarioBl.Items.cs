/*
 * Reads and soft-deletes tariff records in MySQL for a partial business-logic class. Each method
 * opens its own connection through AccesoBaseDatos and closes it in a finally block, so no
 * connection is shared between calls. The two Transaction-returning methods catch exceptions and
 * put the message in the Transaction instead of throwing. The name check lets exceptions propagate
 * to its caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PPE.Utils;
using MySql.Data.MySqlClient;
using DAL;
using static PPE.Utils.Utils;

namespace BL.Gestion
{
	public partial class TarifarioBl
	{
		/// <summary>
		/// Soft-deletes one tariff group row by setting Estado to 0 rather than removing it. The
		/// reader's output is mapped to T and returned as Result.
		/// </summary>
		public Transaction EliminarTarifarioSubGrupoPorId<T>(long? id)
		{
			Transaction objTrans = new Transaction();
			MySqlConnection conexion = new MySqlConnection();
			try
			{
				conexion = AccesoBaseDatos.AbrirConexion();
				string script = "UPDATE ges_tarifarios_grupos " +
								" SET Estado = 0" +
								" WHERE Id = @id LIMIT 1";
				using (MySqlCommand cmd = conexion.CreateCommand()) //variable cmd --ADO.NET
				{
					cmd.CommandText = script;
					cmd.Prepare();
					cmd.Parameters.AddWithValue("@Id", id);
					T result;
					using (MySqlDataReader rdr = cmd.ExecuteReader())
					{
						result = AutoMapper<T>(rdr);
					}
					objTrans = new Transaction
					{
						Result = result,
						State = TransactionState.Ok,
						Message = "Transacción finalizada correctamente."
					};
				}
			}
			catch (Exception ex)
			{
				// On failure only Message is filled, so State is not set to Ok.
				objTrans.Message = ex.Message;
			}
			finally
			{
				AccesoBaseDatos.CerrarConexion(conexion);
			}
			return objTrans;
		}

		/// <summary>
		/// Returns true when another active item with the same name already exists in the given
		/// group.
		/// </summary>
		public static bool ExisteNombreTarifarioItem(string item, long subNombre, long? excluirId = null)
		{
			MySqlConnection conexion = new MySqlConnection();
			try
			{
				conexion = AccesoBaseDatos.AbrirConexion();
				string script = "SELECT COUNT(*) FROM ges_tarifarios_items";
				string cond = "WHERE Nombre = @nombre AND GesTarifariosGruposId = @Subgrupo AND Estado = 1 ";
				if (excluirId != null)
				{
					// Passing excluirId leaves that row out of the count, so an item being edited
					// does not clash with its own name.
					cond += "AND Id <> @Id";
				}
				using (MySqlCommand cmd = conexion.CreateCommand()) //variable cmd --ADO.NET
				{
					cmd.CommandText = script + " " + cond;
					cmd.Prepare();
					cmd.Parameters.AddWithValue("@nombre", item);
					cmd.Parameters.AddWithValue("@subgrupo", subNombre);
					if (excluirId != null) cmd.Parameters.AddWithValue("@Id", excluirId);
					// Exceptions here are not caught and reach the caller, but the finally block
					// still closes the connection.
					int count = int.Parse(cmd.ExecuteScalar().ToString());
					return (count > 0); // en el caso de que si exista un registro con ese nombre entonces devuelve TRUE
				}
			}
			finally
			{
				AccesoBaseDatos.CerrarConexion(conexion);
			}
		}
		/// <summary>
		/// Serves paged table requests. A count query runs first with the same FROM and WHERE, and
		/// the row query runs only when that count is above zero, so an empty result skips the
		/// second round trip.
		/// </summary>
		public Transaction ConsultarItemTarifario<T>(long empresaId, RequestDT request)
		{
			Transaction objTrans = new Transaction();
			MySqlConnection conexion = new MySqlConnection();
			try
			{
				conexion = AccesoBaseDatos.AbrirConexion();
				string query = "SELECT COUNT(*)";
				string from = "FROM ges_tarifarios_items gti " +
							  "INNER JOIN ges_tarifarios_impuestos gtimp ON gti.Id = gtimp.gesTarifariosItemId " + 
							  " INNER JOIN par_impuestos pi ON pi.Id = gtimp.ParImpuestoId" +
							  " INNER JOIN ges_tarifarios_grupos gtg ON gtg.Id = gti.GesTarifariosGruposId" +
							  " INNER JOIN ges_tarifarios_grupos gtg2 ON gtg2.Id = gtg.GesTarifarioGrupoId" +
							  " INNER JOIN ges_empresas ge ON ge.Id = gtg.GesEmpresaId ";
				string where = "WHERE gti.Estado = 1 AND gtg.Estado = 1  AND gtg2.Estado = 1 AND ge.Id = @empresaId";
				string search = request.search.value;
				// The search clause is added only when a term is given. The @search parameter is
				// still bound below, but it is unused without this clause.
				if (search != null)
				{
					where += " AND ( gtg.Nombre LIKE @search OR gtg2.Nombre LIKE @search OR gti.Nombre LIKE @search OR gti.Tarifas LIKE @search OR pi.Descripcion LIKE @search OR pi.Porcentaje LIKE @search OR gti.Volumen LIKE @search OR gti.DescuentosAdicionales LIKE @search)";
				}
				string cond = query + " " + from + " " + where;
				long count;
				List<T> items = new List<T>();
				using (MySqlCommand cmd = conexion.CreateCommand()) //variable cmd --ADO.NET
				{
					cmd.CommandText = cond;
					cmd.Prepare();
					
					cmd.Parameters.AddWithValue("@search", "%" + search + "%");
					cmd.Parameters.AddWithValue("@empresaId", empresaId);

					count = long.Parse(cmd.ExecuteScalar().ToString());
				}
				if (count > 0)
				{
					string select = "SELECT  gti.Id, gti.Nombre AS Item, gtg.Nombre AS SubNombre, gtg2.Nombre AS NombreGrupo, gti.Tarifas, pi.Descripcion AS Impuesto, pi.Porcentaje AS Valor, gti.Volumen, gti.DescuentosAdicionales";
					int limit = request.length;
					int offset = request.start;
					// With length 10 and start 20, this yields "LIMIT 10 OFFSET 20", which returns
					// rows 21 to 30.
					string limitOffset = string.Format("LIMIT {0} OFFSET {1}", limit, offset);
					RequestDT.OrderDT[] orderOptions = request.order;
					string order = "";
					if (orderOptions != null && orderOptions.Length > 0)
					{
						order = "ORDER BY";
						foreach (var option in orderOptions)
						{
							int columnIndex = option.column;
							string dir = string.Equals(option.dir, "desc", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC";
							// Sorts by position in the select list, using the zero-based column
							// index plus 1. For example, column 0 desc and then column 2 asc give
							// "ORDER BY 1 DESC, 3 ASC".
							order += string.Format("{0} {1} {2}", order == "ORDER BY" ? "" : ",", columnIndex + 1, dir);
						}
					}
										
					string itemsQry = select + " " + from + " " + where + " " + order + " " + limitOffset;
					using (MySqlCommand cmd = conexion.CreateCommand()) //variable cmd --ADO.NET
					{
						cmd.CommandText = itemsQry;
						cmd.Prepare();
						cmd.Parameters.AddWithValue("@search", "%" + search + "%");
						cmd.Parameters.AddWithValue("@empresaId", empresaId);
						using (MySqlDataReader rdr = cmd.ExecuteReader())
						{
							items = AutoMapperList<T>(rdr);
						}
					}
				}
				// RecordsTotal is the filtered count, not the page size. Result is an empty list
				// when the count is zero.
				objTrans = new Transaction
				{
					Result = items,
					RecordsTotal = count,
					State = TransactionState.Ok
				};
			}
			catch (Exception ex)
			{
				objTrans.Message = ex.Message;
			}
			finally
			{
				AccesoBaseDatos.CerrarConexion(conexion);
			}
			return objTrans;
		}
	}
}
