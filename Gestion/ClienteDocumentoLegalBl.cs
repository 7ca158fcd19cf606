/*
 * Manages legal documents attached to clients: it lists a client's active document records with
 * search, paging and a total count, returns a stored file, saves an uploaded file and records it,
 * and hides a record by marking it removed. Every method catches its own exceptions, copies the
 * message into the returned Transaction and does not rethrow. Crear reads the user id, IP address
 * and user agent from the session given to the constructor; the other methods don't use it.
 * RemoverRegistro sets Estado to 0, and the listing only returns rows with Estado = 1.
 */
using System;
using System.Collections.Generic;
using PPE.Utils;
using MySql.Data.MySqlClient;
using DAL;

namespace BL.Gestion
{
    public class ClienteDocumentoLegalBl
    {
        /// <summary>
        /// Being dynamic, its Id, IpAddress and UserAgent members are resolved at run time, so a
        /// session without them, or a null one, fails inside Crear's catch.
        /// </summary>
        private dynamic _sesion;

        public ClienteDocumentoLegalBl(object sesion = null)
        {
            _sesion = sesion;
        }



        /// <summary>
        /// One shared FROM/WHERE clause serves both the count query and the page query, so the
        /// total and the rows always use the same filter; T must map the selected columns.
        /// </summary>
        public Transaction ListarPorCliente<T>(long id, RequestDT request)
        {
            var transaction = new Transaction();
            try
            {
                var sql = @"FROM ges_clientes_doc_legales gcdl 
                            INNER JOIN ges_clientes gc ON gcdl.GesClienteId = gc.Id 
                            INNER JOIN par_clientes_documentos_tipos ptdl ON gcdl.ParTipoDocLegalId = ptdl.Id
                            WHERE gcdl.GesClienteId = @ClienteId AND gcdl.Estado = 1";
                var search = request.search.value;
                // For example, "acme" becomes the parameter "%acme%", matching any trade name,
                // document type name or NIT that contains it; an empty search skips this clause.
                if (!string.IsNullOrEmpty(search))
                    sql += " AND (gc.NombreComercial LIKE @Search || ptdl.Nombre LIKE @Search || gc.Nit LIKE @Search)";

                var order = request.SqlOrder;
                // Turns the grid's column names into table-qualified columns, so the ORDER BY
                // refers to the same columns as the SELECT list.
                order = order.Replace("Cliente", "gc.NombreComercial");
                order = order.Replace("TipoDocumento", "ptdl.Nombre");
                var limit = request.SqlLimit;
                var param = new { Search = "%" + search + "%", ClienteId = id};
                string sqlCount = "SELECT COUNT(*) " + sql;
                int recordsTotal = ADB.Query<int>(sqlCount, param);
                List<T> result = new List<T>();
                // With no matching rows, no page query runs and Result is an empty list.
                if (recordsTotal > 0)
                {
                    var sqlLista = "SELECT gcdl.id, gcdl.NombreDocumento, gcdl.documentoId, gc.Nit, gc.NombreComercial AS Cliente, ptdl.Nombre as TipoDocumento";
                    sqlLista += " " + sql + " " + order + " " + limit;
                    result = ADB.QueryList<T>(sqlLista, param);
                }
                transaction.State = TransactionState.Ok;
                transaction.Result = result;
                transaction.RecordsTotal = recordsTotal;
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        /// <summary>
        /// State becomes Ok only when a non-null file comes back; otherwise State and Message keep
        /// the values of the new Transaction.
        /// </summary>
        public Transaction ConsultarDocumento<T>(long id)
        {
            var result = new Transaction();
            try
            {
                var rta = AccesoArchivos.ConsultarArchivo<T>(AccesoArchivos.Carpeta.gesDocumentos, id);
                if (rta != null)
                {
                    result.Result = rta;
                    result.State = TransactionState.Ok;
                }
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
            }

            return result;
        }


        public Transaction Crear(dynamic model)
        {
            var result = new Transaction();
            try
            {
                // The file is stored before the row is written, so when no id comes back the
                // method returns before any insert.
                long? documentoId = AccesoArchivos.GuardarArchivo(AccesoArchivos.Carpeta.gesDocumentos, model.DocumentoModel);
                if (!documentoId.HasValue)
                {
                    result.Message = "Ocurrio un error adjuntando el documento.";
                    return result;
                }

                // CURDATE() stores the date only, without a time of day.
                var sql = @"INSERT INTO ges_clientes_doc_legales (NombreDocumento, DocumentoId, GesClienteId, ParTipoDocLegalId, FechaHora, UsuarioId, IpAddress, UserAgent) VALUES (@NombreDocumento, @DocumentoId, @GesClienteId, @ParTipoDocLegalId, CURDATE(), @SesionId, @IpAddress, @UserAgent)";
                var param = new {
                                 NombreDocumento = model.DocumentoModel.FileName, 
                                 DocumentoId = documentoId, 
                                 GesClienteId = model.ClienteId, 
                                 ParTipoDocLegalId = model.TipoDocumentoId,
                                 SesionId = _sesion.Id,
                                 IpAddress = _sesion.IpAddress,
                                 UserAgent = _sesion.UserAgent
                                };


                // If this insert throws, the file stored above is not removed here.
                ADB.Insert(sql, param);

                result.State = TransactionState.Ok;
                result.Message = "Documento agregado correctamente";
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Soft delete: the row stays in the table. Zero affected rows, as with an unknown id,
        /// returns the failure message.
        /// </summary>
        public Transaction RemoverRegistro(long id)
        {
            var result = new Transaction();
            try
            {
                var sql = @"UPDATE ges_clientes_doc_legales SET Estado = 0 WHERE id = @Id";
                var param = new { Id = id };

                var rated = ADB.Update(sql, param);

                if (rated > 0)
                {
                    result.Message = "Eliminación de documento realizado con éxito";
                    result.State = TransactionState.Ok;
                }
                else
                {
                    result.Message = "No fue posible remover el documento seleccionado";
                }
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
            }

            return result;
        }
    }
}
