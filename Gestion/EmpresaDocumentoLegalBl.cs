/*
 * Runs the business operations for a company's legal documents: paged listing, creation, detail
 * lookup, editing, option lists and retrieval of attached files. Listing and creation open a MySQL
 * connection through AccesoBaseDatos, while detail, edit and option queries go through ADB
 * helpers. File content is stored and read through AccesoArchivos in the SolicitudDocumento
 * folder, and the resulting file id is kept in the DocumentoId column. Each method catches
 * exceptions and returns a Transaction carrying Result, Message and State, so callers check State
 * rather than catching.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using DAL;
using PPE.Utils;
using System.Linq;

namespace BL.Gestion
{
    public class EmpresaDocumentoLegalBl
    {
        /// <summary>
        /// Builds a count query and a page query from the same FROM and WHERE text so that
        /// RecordsTotal counts the rows that match the search and the type filter, not every row of
        /// the company.
        /// </summary>
        public Transaction ConsultarEmpresaDocumentoLegal<T>(long empresaId, RequestDT request)
        {
            var tr = new Transaction();
            var cn = new MySqlConnection();
            {
                try
                {
                    cn = AccesoBaseDatos.AbrirConexion();
                    #region Consulta
                    // Estado is turned into text here: 1 becomes 'Activo', 0 becomes 'Desactivo',
                    // and any other value yields NULL; the expiry date is returned as
                    // day-month-year with dashes.
                    var sql = @"SELECT  gedl.id, 
                                        gedl.Nombre, 
                                        CASE gedl.Estado 
                                        WHEN 1 THEN 'Activo' 
                                        WHEN 0 THEN 'Desactivo' END 
                                    AS Estado , 
                                    gedl.DocumentoId, 
                                        DATE_FORMAT(gedl.FechaVencimiento, ""%d-%m-%Y"") AS FechaVencimiento, 
                                                       gedl.NotificarEmail, 
                                                       gedl.DocLegalEmpresaId, 
                                                    ptdl.Nombre AS NombreDocumento, 
                                                    gedl.EmpresaId ";
                    var count = @"SELECT COUNT(*) ";
                    var from = @"FROM ges_empresas_documentos_legales gedl
                                INNER JOIN par_empresas_documentos_tipos ptdl ON ptdl.Id = gedl.DocLegalEmpresaId ";
                    var where = @"WHERE gedl.EmpresaId = @empresaId ";
                    // The LIKE clause is added only when a search value is present, so a null
                    // search lists every document of the company.
                    var search = request.search.value;
                    if (search != null)
                    {
                        where += " AND ( gedl.Nombre LIKE @search OR ptdl.Nombre LIKE @search ) ";
                    }
                    long? filtroDoclegal = null;
                    // The type filter applies only when the "filtroDocumentoLegal" key exists and
                    // is neither empty nor "0"; for example "7" adds DocLegalEmpresaId = 7. A
                    // non-numeric value makes Convert.ToInt64 throw, which ends in the catch block
                    // with only Message set.
                    if (request.adicional.ContainsKey("filtroDocumentoLegal") && !string.IsNullOrEmpty(request.adicional["filtroDocumentoLegal"]) && request.adicional["filtroDocumentoLegal"] != "0")
                        filtroDoclegal = Convert.ToInt64(request.adicional["filtroDocumentoLegal"]);
                    where += filtroDoclegal != null ? $" AND gedl.DocLegalEmpresaId = @DocumentoLegal " : "";
                    var sqlCount = count + " " + from + " " + where;
                    long recordsTotal;
                    var lista = new List<T>();
                    using (var cmd = cn.CreateCommand())
                    {
                        cmd.CommandText = sqlCount;
                        cmd.Prepare();
                        // The search value is wrapped in wildcards, so "acta" becomes "%acta%" and
                        // matches the text anywhere in either name.
                        cmd.Parameters.AddWithValue("@search", $"%{search}%");
                        cmd.Parameters.AddWithValue("@empresaId", empresaId);
                        if (filtroDoclegal != null) cmd.Parameters.AddWithValue("@DocumentoLegal", (long)filtroDoclegal);
                        // ExecuteScalar returns the COUNT(*) result, which is converted to text
                        // and then parsed into a long.
                        recordsTotal = long.Parse(cmd.ExecuteScalar().ToString());
                    }
                 

                    // When nothing matches, the page query is skipped and the result is an empty
                    // list with a RecordsTotal of 0.
                    if (recordsTotal > 0)
                    {
                        var baseQuery = $"{sql} {from} {where}";
                        int limit = request.length;
                        int offset = request.start;
                        // The paging values are formatted straight into the SQL; for example
                        // length 10 and start 20 give "LIMIT 10 OFFSET 20", which returns rows 21
                        // to 30 of the filtered set.
                        String limitOffset = String.Format(" " + "LIMIT {0} OFFSET {1}", limit, offset);

                        var sqlFilter = baseQuery + " " + limitOffset;

                        using (var cmd = cn.CreateCommand())
                        {
                            cmd.CommandText = sqlFilter;
                            cmd.Prepare();
                            cmd.Parameters.AddWithValue("@search", $"%{search}%");
                            cmd.Parameters.AddWithValue("@empresaId", empresaId);
                            if (filtroDoclegal != null) cmd.Parameters.AddWithValue("@DocumentoLegal", (long)filtroDoclegal);
                            using (var dr = cmd.ExecuteReader())
                            {
                                // Rows are mapped onto T by column alias, so T's members must
                                // match names such as NombreDocumento and FechaVencimiento.
                                lista = dr.AutoMapperList<T>();
                            }
                        }
                    }
                    #endregion

                    tr = new Transaction
                    {
                        Result = lista,
                        RecordsTotal = recordsTotal,
                        State = TransactionState.Ok
                    };
                }
                catch (Exception ex)
                {
                    // On failure only Message is filled; State is not set to Ok and no list is
                    // returned.
                    tr.Message = ex.Message;
                }
                finally
                {
                    // The connection is closed in the finally block, so it is released both after
                    // success and after an exception.
                    AccesoBaseDatos.CerrarConexion(cn);
                }
            }
            return tr;
        }
        /// <summary>
        /// The attached file is stored first, and the id it receives becomes DocumentoId of the new
        /// row. The id parameter is not read; the company comes from model.EmpresaId.
        /// </summary>
        public Transaction CrearEmpresaDocumentoLegal(long id, dynamic model)
        {
            var tr = new Transaction();
            var cn = new MySqlConnection();
            {
                try
                {
                    cn = AccesoBaseDatos.AbrirConexion();
                    #region Guardar
                    var transaction = cn.BeginTransaction();
                    try
                    {
                        long? docId = AccesoArchivos.GuardarArchivo(AccesoArchivos.Carpeta.SolicitudDocumento, model.DocumentoModel);
                        // A null id from the file store ends the call before any INSERT is run,
                        // with State left not Ok.
                        if (docId is null)
                        {
                            tr.Message = "Ocurrio un error adjuntando el documento.";
                            return tr;
                        }
                        // FechaVencimiento must arrive as day/month/year separated by slashes;
                        // STR_TO_DATE gives NULL or an error for text in any other shape.
                        var sql = "INSERT INTO ges_empresas_documentos_legales (DocumentoId, FechaVencimiento, NotificarEmail, EmpresaId, DocLegalEmpresaId, Nombre) VALUES (@DocumentoId, STR_TO_DATE(@FechaVencimiento, '%d/%m/%Y'), @NotificarEmail, @EmpresaId, @DocLegalEmpresaId, @Nombre)";

                        using (var cmd = cn.CreateCommand())
                        {
                            cmd.CommandText = sql;
                            cmd.Prepare();
                            cmd.Parameters.AddWithValue("@DocumentoId", docId.Value);
                            cmd.Parameters.AddWithValue("@FechaVencimiento", model.FechaVencimiento);
                            cmd.Parameters.AddWithValue("@NotificarEmail", model.NotificarCorreos);
                            cmd.Parameters.AddWithValue("@EmpresaId", model.EmpresaId);
                            cmd.Parameters.AddWithValue("@DocLegalEmpresaId", model.DocLegalEmpresaId);
                            cmd.Parameters.AddWithValue("@Nombre", model.Nombre);

                            cmd.ExecuteNonQuery();
                        }
                        transaction.Commit();
                        tr.State = TransactionState.Ok;
                        tr.Message = "Transacción finalizada correctamente.";
                    }
                    catch (Exception)
                    {
                        // The inner catch rolls back the database transaction and rethrows, so the
                        // outer catch records the message and the finally block still closes the
                        // connection.
                        transaction.Rollback();
                        throw;
                    }
                    #endregion
                }
                catch (Exception ex)
                {
                    tr.Message = ex.Message;
                }
                finally
                {
                    AccesoBaseDatos.CerrarConexion(cn);
                }
            }
            return tr;
        }
        /// <summary>
        /// Reads one stored file by id; when the file store returns null, Result stays empty and
        /// State is not set to Ok.
        /// </summary>
        public Transaction ConsultarDocumento<T>(long id)
        {
            var tr = new Transaction();
            try
            {
                var obj = AccesoArchivos.ConsultarArchivo<T>(AccesoArchivos.Carpeta.SolicitudDocumento, id);
                if (obj != null)
                {
                    tr.Result = obj;
                    tr.State = TransactionState.Ok;
                }
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            return tr;
        }
        /// <summary>
        /// Returns a single row by Id, with the expiry date formatted as day-month-year with
        /// dashes; Estado is returned as its raw stored value, unlike the text returned by the
        /// listing.
        /// </summary>
        public Transaction ConsultarDetalle<T>(long id)
        {
            var tr = new Transaction();
            try
            { 
                var sql = "SELECT gedl.Nombre, gedl.Estado, gedl.DocumentoId, DATE_FORMAT(gedl.FechaVencimiento, '%d-%m-%Y') AS FechaVencimiento, gedl.NotificarEmail, gedl.DocLegalEmpresaId, gedl.EmpresaId FROM ges_empresas_documentos_legales gedl WHERE gedl.Id = @Id LIMIT 1";
                var p = new { Id = id };
                var designacion = ADB.Query<T>(sql, p);
                tr = new Transaction
                {
                    Result = designacion,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            return tr;
        }
        /// <summary>
        /// The stored file is replaced only when model.Documento is set. Otherwise the existing
        /// model.DocumentoId is written back, so an edit without an upload keeps the current
        /// attachment. The row is selected by model.Id, not by the id argument.
        /// </summary>
        public Transaction EditarEmpresaDocumentoLegal(long id, dynamic model)
        {
            var tr = new Transaction();
            var trans = ADB.GetTransaction();
            long? docId = null;
            try
            {
                if(model.Documento != null)
                {
                    // The new file is stored before the UPDATE, and its id replaces the previous
                    // DocumentoId.
                    docId = AccesoArchivos.GuardarArchivo(AccesoArchivos.Carpeta.SolicitudDocumento, model.DocumentoModel);
                    if (docId is null)
                    {
                        tr.Message = "Ocurrio un error adjuntando el documento.";
                        // The ADB transaction is rolled back here because the method returns
                        // before reaching the normal commit or the catch block.
                        ADB.Rollback(trans);
                        return tr;
                    }
                }
                else
                {
                    docId = model.DocumentoId;
                }
                #region Editar
                var sql = @"UPDATE ges_empresas_documentos_legales SET 
                            DocumentoId        = @DocumentoId,
                            FechaVencimiento       = STR_TO_DATE(@FechaVencimiento, '%d/%m/%Y'),
                            NotificarEmail         = @NotificarEmail,
                            DocLegalEmpresaId      = @DocLegalEmpresaId,
                            Nombre                 = @Nombre,
                            Estado                 = @Estado
                            WHERE Id = @Id";
                // Every SET column is overwritten, so the model must carry the complete current
                // state, including Estado, or those fields are replaced with whatever the model
                // holds.
                var p = new
                {
                    Id = model.Id,
                    DocumentoId = docId,
                    FechaVencimiento = model.FechaVencimiento,
                    NotificarEmail = model.NotificarCorreos,
                    EmpresaId = model.EmpresaId,
                    DocLegalEmpresaId = model.DocLegalEmpresaId,
                    Nombre = model.Nombre,
                    Estado = model.Estado
                };
                var countModificados = ADB.Update(sql, p, trans);
                #endregion
                ADB.Commit(trans);
                tr.State = TransactionState.Ok;
                tr.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
                // Any failure during the upload, the UPDATE or the commit rolls back the
                // transaction and returns only the message.
                ADB.Rollback(trans);
            }
            return tr;
        }
        /// <summary>
        /// Fetches the files in input order, and each lookup result is added even when it is null,
        /// so the result list has exactly one entry per id passed in. An exception on any id
        /// discards the whole list.
        /// </summary>
        public Transaction ListarArchivos<T>(List<long> documentos)
        {
            var tr = new Transaction();
            try
            {
                List<T> documentosAdjuntos = new List<T>();

                foreach (var documento in documentos)
                {
                    // Each id is cast to int before the lookup, unlike ConsultarDocumento, which
                    // passes the long directly.
                    var obj = AccesoArchivos.ConsultarArchivo<T>(AccesoArchivos.Carpeta.SolicitudDocumento, (int)documento);
                    documentosAdjuntos.Add(obj);
                }

                tr.Result = documentosAdjuntos;
                tr.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            return tr;
        }
        /// <summary>
        /// Builds choice items for one company, limited to active documents whose type is also
        /// active. VALUE is the file id, and TEXT joins the type name and the document name; for
        /// example type "Contrato" with name "Anexo" gives "Contrato, Anexo".
        /// </summary>
        public Transaction ListarOpciones<T>(long id)
        {
            var tr = new Transaction();
            try
            {
                var sql = "SELECT t.DocumentoId AS VALUE, concat(p.Nombre,', ',  t.Nombre) AS TEXT FROM ges_empresas_documentos_legales t INNER JOIN par_empresas_documentos_tipos p on t.DocLegalEmpresaId = p.id and p.Estado = 1 WHERE t.Estado = 1 and t.EmpresaId = @EmpresaId ";
                var p = new { EmpresaId = id };
                var opciones = ADB.QueryList<T>(sql, p);
                tr = new Transaction
                {
                    Result = opciones,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                // A failed query leaves Result unset and returns only the exception message.
                tr.Message = ex.Message;
            }
            return tr;
        }
    }
}
