/*
 * Looks up one row of ges_tarifarios_grupos by its id, requiring matching rows in the parent group
 * (joined on GesTarifarioGrupoId) and in ges_empresas, then maps the reader into T and wraps it in
 * a Transaction. Errors never escape: only their message is kept on the returned Transaction, and
 * the connection is closed on every path.
 */
using System;
using PPE.Utils;
using MySql.Data.MySqlClient;
using System.Data.Common;

namespace BL.Gestion
{
    public partial class TarifarioBl
    {
        /// <summary>
        /// Consultar Tarifario SubGrupo Por ID
        /// </summary>
        public Transaction ConsultarTarifarioSubGrupoPorId<T>(long id)
        {
            var trans = new Transaction();
            // The finally block needs a connection object to close even if opening the real
            // connection throws.
            MySqlConnection cnx = new MySqlConnection();
            try
            {
                cnx = DAL.AccesoBaseDatos.AbrirConexion();

                // Both joins are inner, so a subgroup whose parent group or company row is missing
                // returns no row. NombreGrupo carries the parent group's id, not a name.
                var stm = @"SELECT " +
                        " gtg.Id, " +
                        "" +
                        " gtg.GesTarifarioGrupoId AS NombreGrupo, " +
                        "" +
                        " gtg.Nombre AS SubNombre, " +
                        "" +
                        " gtg.GesEmpresaId AS EmpresaId " +
                        "" +
                        " FROM " +
                        "" +
                        " ges_tarifarios_grupos gtg " +
                        "" +
                        " INNER JOIN ges_tarifarios_grupos gtg2 ON gtg2.Id = gtg.GesTarifarioGrupoId" +
                        "" +
                        " INNER JOIN ges_empresas ge ON ge.Id = gtg.GesEmpresaId " +
                        "" +
                        " WHERE gtg.Id = @Id LIMIT 1";

                using (var command = cnx.CreateCommand())
                {
                    command.CommandText = stm;
                    command.Prepare();
                    // The id is bound as a parameter rather than concatenated into the SQL text.
                    command.Parameters.AddWithValue("@Id", id);

                    T result;
                    using (var reader = command.ExecuteReader())
                        result = Utils.AutoMapper<T>(reader);

                    // The Ok state is set only after mapping has finished without an exception.
                    trans = new Transaction { Result = result, State = TransactionState.Ok };
                }
            }
            catch (Exception ex)
            {
                // The Transaction keeps its initial state here, and only Message is filled in.
                trans.Message = ex.Message;
            }
            finally
            {
                DAL.AccesoBaseDatos.CerrarConexion(cnx);
            }
            return trans;
        }
    }
}
