/*
 * Reads and writes rows of par_tipos_doc_legales_prvd through ADB: a filtered, paged listing, a
 * lookup by Id, an insert and an update. Each public operation returns a Transaction, and an
 * exception becomes that Transaction's Message, with State left as a new Transaction sets it.
 * Crear and Editar first call ExisteNombreTipoDocumentoLegalProveedor to refuse a name already
 * held by an active row. The constructor's session object supplies the user Id, IpAddress and
 * UserAgent that Crear stores with each insert.
 */
using System;
using System.Collections.Generic;
using DAL;
using PPE.Utils;

namespace BL.Parametrizacion
{
    public class TipoDocumentoLegalProveedorBl
    {
        /// <summary>
        /// Dynamic, so Id, IpAddress and UserAgent are bound only at runtime; a session lacking
        /// them makes Crear fail inside its try and return the error text.
        /// </summary>
        private dynamic _sesion;
        public TipoDocumentoLegalProveedorBl(object sesion = null)
        {
            _sesion = sesion;
        }

		public Transaction Listar<T>(RequestDT request)
		{
			var respuesta = new Transaction();

			try
			{
				var queryCount = "SELECT COUNT(*) ";
				var query = " FROM par_tipos_doc_legales_prvd ptdlp ";
				// The count query and the page query share this filter, so RecordsTotal counts the
				// filtered rows, not the whole table; a search of "abc" is sent as "%abc%".
				var filter = " WHERE ptdlp.Nombre LIKE @Search";
				var value = request.search.value;

				var counCommand = queryCount + query + filter;

				var count = ADB.Query<int>(counCommand, new { Search = "%" + value + "%" });

				var data = new List<T>();

				// With no matches the page query is skipped and Result is an empty list.
				if (count > 0)
				{
					const string selectCommand = " SELECT ptdlp.Id, ptdlp.Nombre, " +
					                             "CASE Estado WHEN 1 THEN 'Activado' WHEN 0 THEN 'Desactivado' END AS Estado ";
	
					var paginate = request.SqlLimit;

					const string sortCommand = " ORDER BY ptdlp.Nombre ASC ";

					// The page clause from request.SqlLimit is appended last, after the ORDER BY.
					var command = selectCommand + " " + query + " " + filter + sortCommand + paginate;

					data = ADB.QueryList<T>(command, new { Search = "%" + value + "%" });
				}

				respuesta = new Transaction
				{
					Result = data,
					RecordsTotal = count,
					State = TransactionState.Ok
				};
			}
			catch (Exception ex)
			{
				// Here respuesta is still the Transaction created at the top of the method.
				respuesta.Message = ex.Message;
			}
			return respuesta;
		}

		public Transaction Consultar<T>(long id)
		{
			var respuesta = new Transaction();

			try
			{
				// LIMIT 1 makes the query return at most one row.
				const string command = "SELECT Id, Nombre, Estado FROM par_tipos_doc_legales_prvd WHERE Id = @Id LIMIT 1";

				var result = ADB.Query<T>(command, new { Id = id });

				respuesta = new Transaction
				{
					Result = result,
					State = TransactionState.Ok
				};
			}
			catch (Exception ex)
			{
				respuesta.Message = ex.Message;
			}
			return respuesta;
		}

		public Transaction Crear(dynamic model)
		{
			Transaction respuesta = new Transaction();

			try
			{
				if (ExisteNombreTipoDocumentoLegalProveedor(model.Nombre))
				{
					respuesta.Message = "Ya existe un tipo de documento legal del proveedor con ese nombre. Verifique e intente nuevamente.";
					return respuesta;
				}

				const string insertCommand = " INSERT INTO par_tipos_doc_legales_prvd " +
									" (Nombre, UsuarioId, IpAddress, UserAgent) " +
									" VALUES " +
								" (@Nombre,  @Usuario, @IpAddress, @UserAgent )";

				long? newId = ADB.Insert
								(insertCommand
								, new
								{
									model.Nombre,
									Usuario = _sesion.Id,
									IpAddress = _sesion.IpAddress,
									UserAgent = _sesion.UserAgent
								});

				// Only a negative id from ADB.Insert is reported as an Error.
				if (newId < 0)
				{
					respuesta.State = TransactionState.Error;
					respuesta.Message = "No fue posible crear el tipo de documento legal del proveedor. Intente nuevamente.";
					return respuesta;
				}

				respuesta = new Transaction
							{
								Result = newId,
								State = TransactionState.Ok,
								Message = "Creación tipo de documento legal del proveedor exitoso."
							};
			}
			catch (Exception ex)
			{
				respuesta.Message = ex.Message;
			}
			return respuesta;
		}

		public bool ExisteNombreTipoDocumentoLegalProveedor(string nombre, long? id = null)
		{
			bool existeNombre = false;
			try
			{
				string query = "";

				// Without an id, any active row with the name counts. With an id, that row is left
				// out, so saving a record under its own name is not a conflict.
				if (!id.HasValue)
				{
					// Only rows with Estado = 1 count, so a deactivated row's name can be used
					// again.
					query = "SELECT COUNT(1) FROM par_tipos_doc_legales_prvd WHERE Nombre = @Nombre and Estado = 1 ";
				}
				else
				{
					query = "SELECT COUNT(1) FROM par_tipos_doc_legales_prvd WHERE Nombre = @Nombre and Estado = 1 and Id <> @Id";
				}

				var cantidad = ADB.Query<int>(query, new { Nombre = nombre, Id = id });

				existeNombre = cantidad > 0;
			}
			catch (Exception)
			{
				// Rethrows so that the calling method's catch turns the error into a message.
				throw;
			}
			return existeNombre;
		}

		public Transaction Editar(dynamic model)
		{
			Transaction respuesta = new Transaction();

			try
			{
				if (ExisteNombreTipoDocumentoLegalProveedor(model.Nombre, model.Id))
				{
					respuesta.Message = "Ya existe un tipo de documento legal del proveedor con ese nombre. Verifique e intente nuevamente.";
					return respuesta;
				}

				// Reads the stored Estado so that a deactivated row can be checked again before it
				// is saved.
				const string queryEstado = "SELECT t.Estado FROM par_tipos_doc_legales_prvd t WHERE t.Id = @Id ";
				int estadoActual = ADB.Query<int>(queryEstado, new { Id = model.Id, Nombre=model.Nombre, Estado = model.Estado });

				if (estadoActual == 0)
				{
					// This check does not leave out this Id, so the name is tested against every
					// active row.
					if (ExisteNombreTipoDocumentoLegalProveedor(model.Nombre))
					{
						respuesta.Message = "Ya existe un tipo de documento legal del proveedor con ese nombre. Verifique e intente nuevamente.";
						return respuesta;
					}
				}


				const string updateCommand = " UPDATE par_tipos_doc_legales_prvd" +
											  " SET Nombre = @Nombre,   " +
											  " Estado = @Estado " +
											  "WHERE Id = @Id";

				int editado = ADB.Update
								(updateCommand,
								new
								{
									model.Id,
									model.Nombre,
									model.Estado
								});

				// A negative result from ADB.Update is an Error; otherwise Result holds the value
				// it returned.
				if (editado < 0)
				{
					respuesta.State = TransactionState.Error;
					respuesta.Message = "No fue posible actualizar el tipo de documento legal del proveedor. Intente nuevamente.";
					return respuesta;
				}

				respuesta = new Transaction
				{
					Result = editado,
					State = TransactionState.Ok,
					Message = "Edición tipo de documento legal del proveedor exitoso."
				};
			}
			catch (Exception ex)
			{
				respuesta.Message = ex.Message;
			}
			return respuesta;
		}
    }
}
