/*
 * Business-layer methods for a supplier's legal documents, each opening its own MySQL connection
 * through AccesoBaseDatos and always closing it in a finally block. Every method returns a
 * Transaction: errors are caught and only their message is copied into it, so callers must check
 * State rather than expect exceptions. The read methods map reader rows into the caller's type T,
 * and the paged listing also reports a total count. Creating a document marks earlier rows of the
 * same name inactive, stores the file through AccesoArchivos, then inserts the new row inside one
 * database transaction.
 */
namespace BL.Gestion
{
    #region

    using DAL;
    using MySql.Data.MySqlClient;
    using PPE.Utils;
    using System;
    using System.Collections.Generic;

    #endregion

    public class EmpresaProveedorDocumentoLegalBl
    {
        public Transaction ConsultarEmpresayProveedorDocumentoLegal<T>(long empresaProveedorId)
        {
            var transaction = new Transaction();
            // Starting with an unopened connection means the finally block still has a non-null
            // object to pass to CerrarConexion if AbrirConexion throws.
            var vCon = new MySqlConnection();
            try
            {
                vCon = AccesoBaseDatos.AbrirConexion();

                // Resolves a link row Id to its company and supplier ids; LIMIT 1 means at most
                // one row is mapped into T.
                const string vComando = "SELECT GesEmpresaId AS EmpresaId, GesProveedorId AS ProveedorId " +
                                        "FROM  ges_empresas_proveedores " +
                                        "WHERE Id = @EmpresaProveedorId LIMIT 1";

                T item;

                using (var vCmd = vCon.CreateCommand())
                {
                    vCmd.CommandText = vComando;
                    vCmd.Prepare();
                    vCmd.Parameters.AddWithValue("@EmpresaProveedorId", empresaProveedorId);
                    using (var vReader = vCmd.ExecuteReader())
                    {
                        item = vReader.AutoMapper<T>();
                    }
                }

                // This replaces the empty Transaction, so Message stays unset on success; on an
                // exception the original instance is returned with only Message filled.
                transaction = new Transaction
                {
                    Result = item,
                    State = TransactionState.Ok
                };
            }

            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(vCon);
            }

            return transaction;
        }

        /// <summary>
        /// Returns one page of legal documents plus the unpaged match count in RecordsTotal, using
        /// two queries that share the same FROM and WHERE text.
        /// </summary>
        public Transaction ConsultarEmpresaProveedorDocumentoLegal<T>(long proveedorId, long empresaId, RequestDT request)
        {
            var transaction = new Transaction();
            var vCon = new MySqlConnection();
            try
            {
                vCon = AccesoBaseDatos.AbrirConexion();

                var vCantidadRegistros = "SELECT COUNT(*)";

                var vFrom = $" FROM ges_proveedor_documentos_legales gpdl " +
                            $" INNER JOIN ges_empresas_proveedores gep ON gep.Id = gpdl.GesEmpresaProveedorId " +
                            $" INNER JOIN ges_proveedores gp ON gp.Id = gep.GesProveedorId ";

                // The @EmpresaId parameter is compared with GesEmpresaProveedorId, so the
                // empresaId argument is matched against that column.
                var where = "WHERE gpdl.GesEmpresaProveedorId = @EmpresaId AND gpdl.GesProveedorId = @ProveedorId";

                var search = request.search.value;

                // The LIKE filter is added only for a non-null search, but @search is bound in
                // both queries regardless; with a null search it would hold "%%" and simply go
                // unused.
                if (search != null)
                {
                    where += " AND ( gpdl.DocumentoEspecifico LIKE @search OR gp.NombreComercial LIKE @search ) ";
                }

                var vFullComando = vCantidadRegistros + " " + vFrom + " " + where;

                long totalRegistros;
                var listaDocumentosLegales = new List<T>();

                using (var vCmd = vCon.CreateCommand())
                {
                    vCmd.CommandText = vFullComando;
                    vCmd.Prepare();
                    vCmd.Parameters.AddWithValue("@search", "%" + search + "%");
                    vCmd.Parameters.AddWithValue("@ProveedorId", proveedorId);
                    vCmd.Parameters.AddWithValue("@EmpresaId", empresaId);
                    // The COUNT(*) result comes back through ExecuteScalar and is parsed from its
                    // string form into a long.
                    totalRegistros = long.Parse(vCmd.ExecuteScalar().ToString());
                }

                // When nothing matches, the second query is skipped and Result is the empty list
                // created above.
                if (totalRegistros > 0)
                {
                    const string vComando =
                        "SELECT gpdl.Id, gep.Id AS EmpresaProveedorId,  gp.Nit, gp.NombreComercial AS NombreProveedor, gpdl.DocumentoEspecifico AS NombreDocumentoLegal, gpdl.DocumentoId,  gep.GesEmpresaId ";

                    // request.SqlLimit is appended verbatim after the WHERE clause, so the page
                    // returned depends on it while totalRegistros counts every match.
                    var vFullComando1 = $"{vComando} {vFrom} {where} {request.SqlLimit}";

                    using (var vCmd = vCon.CreateCommand())
                    {
                        vCmd.CommandText = vFullComando1;
                        vCmd.Prepare();

                        vCmd.Parameters.AddWithValue("@search", "%" + search + "%");
                        vCmd.Parameters.AddWithValue("@ProveedorId", proveedorId);
                        vCmd.Parameters.AddWithValue("@EmpresaId", empresaId);
                        using (var vReader = vCmd.ExecuteReader())
                        {
                            listaDocumentosLegales = vReader.AutoMapperList<T>();
                        }
                    }
                }

                transaction = new Transaction
                {
                    Result = listaDocumentosLegales,
                    RecordsTotal = totalRegistros,
                    State = TransactionState.Ok
                };
            }

            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(vCon);
            }

            return transaction;
        }

        /// <summary>
        /// Reads a stored file from the OtrosDocumentos folder by id; if nothing comes back, the
        /// Transaction is returned without a Result and without setting State to Ok.
        /// </summary>
        public Transaction ConsultarDocumento<T>(long id)
        {
            var transaction = new Transaction();
            try
            {
                var item = AccesoArchivos.ConsultarArchivo<T>(AccesoArchivos.Carpeta.OtrosDocumentos, id);

                if (item != null)
                {
                    transaction.Result = item;
                    transaction.State = TransactionState.Ok;
                }
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }

            return transaction;
        }

        /// <summary>
        /// model is dynamic, so EmpresaId, NombreDocumentoLegal and DocumentoModel are resolved at
        /// runtime; a missing member throws inside the inner try and triggers the rollback.
        /// </summary>
        public Transaction CrearEmpresaProveedorDocumentoLegal(long id, dynamic model)
        {
            var transaction = new Transaction();

            var vCon = new MySqlConnection();

            try
            {
                vCon = AccesoBaseDatos.AbrirConexion();

                // The UPDATE and the INSERT both run under this transaction, so they are committed
                // together or undone together.
                var vTransaction = vCon.BeginTransaction();
                try
                {
                    // Actualiza los estados  a 0 de la entidad documentos legales referete al proveedor y la empresa
                    using (var vCmd = vCon.CreateCommand())
                    {
                        const string vComando = "UPDATE ges_proveedor_documentos_legales SET Estado = 0 WHERE GesEmpresaProveedorId = @EmpresaProveedorId AND DocumentoEspecifico = @NombreDocumentoLegal";

                        vCmd.CommandText = vComando;
                        vCmd.Prepare();
                        vCmd.Transaction = vTransaction;
                        vCmd.Parameters.AddWithValue("@EmpresaProveedorId", model.EmpresaId);
                        vCmd.Parameters.AddWithValue("@NombreDocumentoLegal", model.NombreDocumentoLegal);
                        vCmd.ExecuteNonQuery();
                    }

                    long? idArchivo = AccesoArchivos.GuardarArchivo(AccesoArchivos.Carpeta.OtrosDocumentos, model.DocumentoModel);

                    // This path returns before Commit, with only the error message set; the outer
                    // finally still closes the connection.
                    if (idArchivo == null)
                    {
                        transaction.Message = "Ocurrio un error adjuntando el documento.";
                        return transaction;
                    }

                    // Estado is not set here, so the new row takes the column's default while the
                    // older rows were just set to 0.
                    const string vComando1 = "INSERT INTO ges_proveedor_documentos_legales (DocumentoId, DocumentoEspecifico, GesProveedorId,GesEmpresaProveedorId) VALUES (@DocumentoId, @NombreDocumentoLegal, @ProveedorId,@EmpresaId)";

                    using (var vCmd = vCon.CreateCommand())
                    {
                        vCmd.CommandText = vComando1;
                        vCmd.Prepare();
                        vCmd.Transaction = vTransaction;
                        vCmd.Parameters.AddWithValue("@DocumentoId", idArchivo.Value);
                        vCmd.Parameters.AddWithValue("@NombreDocumentoLegal", model.NombreDocumentoLegal);
                        vCmd.Parameters.AddWithValue("@ProveedorId", id);
                        vCmd.Parameters.AddWithValue("@EmpresaId", model.EmpresaId);
                        vCmd.ExecuteNonQuery();
                    }

                    vTransaction.Commit();

                    transaction.State = TransactionState.Ok;
                    transaction.Message = "Transacción finalizada correctamente.";
                }
                catch (Exception)
                {
                    // Rolling back before rethrowing undoes the UPDATE; the outer catch then
                    // copies the exception message into the result.
                    vTransaction.Rollback();
                    throw;
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(vCon);
            }

            return transaction;
        }
    }
}
