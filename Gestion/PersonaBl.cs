/*
 * Lists people for a paged, searchable grid and checks whether a document number is already in
 * use, both by querying MySQL. Listar first counts matching rows over people joined with sexes and
 * document types. Only if that count is positive does it run the same FROM and WHERE again with
 * selected columns, the request's order and limit, and map the rows to T. ExisteDocumento counts
 * rows with a given document, optionally ignoring one Id. Both skip rows flagged EsSuperAdmin and
 * close their connection in finally.
 */
#region Importaciones

using System;
using System.Collections.Generic;

using System.Data.Common;
using MySql.Data.MySqlClient;

using PPE.Utils;
using DAL;

#endregion

namespace BL.Gestion
{
    public partial class PersonaBl
    {
        object _sesion = null;
        public PersonaBl(object sesion = null)
        {
            _sesion = sesion;
        }

        /// <summary>
        /// Returns a Transaction whose RecordsTotal is the count after the search filter is
        /// applied. State is set to Ok only when both queries succeed.
        /// </summary>
        public Transaction Listar<T>(RequestDT request)
        {
            Transaction transaction = new Transaction();
            MySqlConnection conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                string sql = "SELECT COUNT(*)";
                string SqlFrom = "FROM ges_personas gp " +
                                 "INNER JOIN gen_sexos gs ON gs.Id = gp.GenSexoId " +
                                 "INNER JOIN par_tipos_documento gtd ON gtd.Id = gp.GenTipoDocumentoId ";
                string SqlWhere = "WHERE gp.EsSuperAdmin = 0 ";
                string Search = request.search.value;
                // A null search adds no filter. An empty string still adds the clause, and "%%"
                // then matches any row where at least one listed column is non-null.
                if (Search != null)
                {
                    SqlWhere += "AND ( gp.PrimerNombre LIKE @Search OR gp.SegundoNombre LIKE @Search OR gp.PrimerApellido LIKE @Search OR gp.SegundoApellido LIKE @Search OR gp.Documento LIKE @Search OR gs.Nombre LIKE @Search OR gtd.Nombre LIKE @Search )";
                }
                // The count query shares SqlFrom and SqlWhere with the page query, so the total
                // matches the rows the grid can page through.
                string query = sql + " " + SqlFrom + " " + SqlWhere;
                long iTotalResultsCount = 0;

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = query;
                    if (Search != null)
                    {
                        cmd.Prepare();
                        // Wrapping the term in % makes it a substring match, so "ana" matches
                        // "Mariana".
                        cmd.Parameters.AddWithValue("@Search", "%" + Search + "%");
                    }

                    iTotalResultsCount = long.Parse(cmd.ExecuteScalar().ToString());
                }

                List<T> oDta = new List<T>();
                // With a zero count the row query is skipped and Result stays an empty list.
                if (iTotalResultsCount > 0)
                {
                    string sqlSelect = "SELECT gp.Id AS Id, gp.PrimerNombre AS PrimerNombre, gp.SegundoNombre AS SegundoNombre, gp.PrimerApellido AS PrimerApellido, gp.SegundoApellido AS SegundoApellido, gp.Documento AS Documento, gp.Correo AS Correo, gs.Nombre AS Sexo, gtd.Nombre AS TipoDocumento, gp.Estado AS Estado ";
                    string limit = request.SqlLimit;
                    // Maps grid column names to real columns, so "ORDER BY Nombres ASC" becomes
                    // "ORDER BY PrimerNombre ASC".
                    string order = request.SqlOrder.Replace("Nombres", "PrimerNombre").Replace("Apellidos", "PrimerApellido");
                    string queryall = sqlSelect + " " + SqlFrom + " " + SqlWhere + " " + order + " " + limit;

                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = queryall;
                        if (Search != null)
                        {
                            cmd.Prepare();
                            // This is a new command with its own parameter collection, so @Search
                            // must be added again.
                            cmd.Parameters.AddWithValue("@Search", "%" + Search + "%");
                        }
                        using (MySqlDataReader rdr = cmd.ExecuteReader())
                        {
                            oDta = Utils.AutoMapperList<T>(rdr);
                        }
                    }
                }

                transaction = new Transaction
                {
                    Result = oDta,
                    RecordsTotal = iTotalResultsCount,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                // On failure only the message is set. State keeps its initial value and Result is
                // not filled.
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return transaction;
        }
        /// <summary>
        /// Has no catch block, so errors reach the caller after the connection is closed. When
        /// excluirId is given, the row with that Id is ignored, so a person is not counted as a
        /// duplicate of itself.
        /// </summary>
        public static bool ExisteDocumento(string documento, long? excluirId = null)
        {
            MySqlConnection conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                string sql = "SELECT count(*) FROM ges_personas ";
                string sqlDocumento = "WHERE Documento = @Documento AND EsSuperAdmin = 0 ";
                if (excluirId != null)
                {
                    sqlDocumento += "AND Id <> @Id";
                }
                int existe;

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql + " " + sqlDocumento;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Documento", documento);
                    if (excluirId != null) cmd.Parameters.AddWithValue("@Id", excluirId);

                    existe = Convert.ToInt32(cmd.ExecuteScalar());
                }

                // Any count above zero means the document is taken.
                return existe > 0 ? true : false;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
        }
    }
}
