/*
 * Manages which budget types are linked to a company, using a link table joined to the type
 * catalog. Listar counts the active links, then fetches one page of them. Crear inserts a link
 * only if ExisteTipoPorEmpresa finds no active one, and Eliminar soft-deletes a link by setting
 * Estado to 0. ListarOpcionesPorEmpresa reads value and text pairs over a connection it opens and
 * closes itself. Every read filters on Estado = 1, so deactivated links drop out and may be
 * re-added.
 */
using System;
using System.Collections.Generic;
using PPE.Utils;
using MySql.Data.MySqlClient;
using DAL;


namespace BL.Gestion
{
    public class EmpresaPresupuestoTipoBl
    {
        /// <summary>
        /// Failures never throw out of here: the exception text goes to Message and State is not
        /// set to Ok.
        /// </summary>
        public Transaction Listar<T>(long empresaId, RequestDT request)
        {
            var response = new Transaction();
            try
            {
                var cmdCount = @"SELECT COUNT(*)";
                // The count and the page query reuse this FROM and WHERE, so the total and the
                // page agree on which rows match; inactive catalog types are excluded by the join.
                var cmdTable = @"FROM ges_empresas_presupuestos_tipos gept INNER JOIN gen_presupuestos_tipos gpt ON gept.GenPresupuestoTipoId = gpt.Id AND gpt.Estado = 1 ";
                var cmdWhere = @"WHERE gept.GesEmpresaId = @EmpresaId AND gept.Estado = 1 ";
                var cmdFilter = cmdCount + " " + cmdTable + " " + cmdWhere;

                var cmdFields = @"SELECT gept.Id AS Id, gpt.Nombre AS Tipo ";
                var cmdOrder = request.SqlOrder;
                var cmdLimit = request.SqlLimit;
                
                // The page query is assembled before the count runs but is only executed when the
                // count is above zero. SqlOrder and SqlLimit are appended as they come.
                var cmd = cmdFields + " " + cmdTable + " " + cmdWhere + " " + cmdOrder + " " + cmdLimit;

                var filtros = new { EmpresaId = empresaId };
                                                             
                // This total ignores the order and limit fragments, so it reports every active
                // link of the company, for example 25, even when the page holds fewer rows.
                var recordsTotal = ADB.Query<int>(cmdFilter, filtros);
                var list = new List<T>();

                if (recordsTotal > 0)
                    list = ADB.QueryList<T>(cmd, filtros);


                response.RecordsTotal = recordsTotal;
                response.Result = list;
                response.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                response.Message = ex.Message;
            }

            return response;
        }

        /// <summary>
        /// EmpresaId and PresupuestoTipoId are read from a dynamic model at run time; if either is
        /// missing or can't bind to long, the exception is caught and its text returned in Message.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            var response = new Transaction();
            try
            {
                // Only active links count as duplicates; on a match the method returns early with
                // State not Ok and inserts nothing.
                if (ExisteTipoPorEmpresa(model.EmpresaId, model.PresupuestoTipoId))
                {
                    response.Message = "Ya existe este tipo asociado a la empresa";
                    return response;
                }

                var cmd = @"INSERT INTO ges_empresas_presupuestos_tipos (GesEmpresaId,GenPresupuestoTipoId) VAlUES (@EmpresaId,@PresupuestoTipoId)";
                var parametros = new { EmpresaId = model.EmpresaId, PresupuestoTipoId = model.PresupuestoTipoId };

                ADB.Insert(cmd, parametros);
                response.Message = "Transacción finalizada correctamente";
                response.State = TransactionState.Ok;
            }
            catch (System.Exception ex)
            {
                response.Message = ex.Message;
            }
            return response;
        }
        public Transaction Eliminar(long id)
        {
            var response = new Transaction();
            try
            {
                // The row is kept and marked inactive; an id that matches no row still ends with
                // State Ok, since the update result is ignored.
                var cmd = @"UPDATE ges_empresas_presupuestos_tipos SET Estado = 0 WHERE Id = @Id";
                var parametros = new { Id = id };

                ADB.Update(cmd, parametros);
                response.Message = "Transacción finalizada correctamente";
                response.State = TransactionState.Ok;
            }
            catch (System.Exception ex)
            {
                response.Message = ex.Message;
            }

            return response;
        }


        /// <summary>
        /// id is nullable and is passed straight to AddWithValue as the company filter.
        /// </summary>
        public Transaction ListarOpcionesPorEmpresa<T>(long? id)
        {
            var response = new Transaction();
            // Assigned before the try so CerrarConexion in finally always receives a connection
            // object, even when opening fails.
            MySqlConnection dbConection = new MySqlConnection();
            try
            {
                dbConection = AccesoBaseDatos.AbrirConexion();

                // Value and Text are the names AutoMapperList uses to fill each T. Rows are sorted
                // by type name, and the catalog's own Estado is not checked here.
                var sqlFunc = @"SELECT gpt.Id AS Value, gpt.Nombre AS Text FROM ges_empresas_presupuestos_tipos gept INNER JOIN gen_presupuestos_tipos gpt ON gpt.Id = gept.GenPresupuestoTipoId WHERE gept.Estado = 1 AND gept.GesEmpresaId = @EmpresaId ORDER BY gpt.Nombre";

                List<T> data = new List<T>();
                using (MySqlCommand cmd = dbConection.CreateCommand())
                {
                    cmd.CommandText = sqlFunc;
                    cmd.Parameters.AddWithValue("@EmpresaId", id);
                    using (MySqlDataReader dr = cmd.ExecuteReader())
                    {
                        data = dr.AutoMapperList<T>();
                    }
                }
                // The success path builds a new Transaction, so Message is left unset; the error
                // path keeps the first one and only sets Message.
                response = new Transaction()
                {
                    Result = data,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                response.Message = ex.Message;
            }
            finally
            {
                DAL.AccesoBaseDatos.CerrarConexion(dbConection);
            }

            return response;
        }



        /// <summary>
        /// Comprueba si un tipo ya esta asociado a una empresa
        /// </summary>
        /// <param name="empresaId">Identificador unido de la empresa</param>
        /// <param name="presupuestoTipoId">Identificador unido del tipo de presupuesto</param>
        /// <returns></returns>
        public static bool ExisteTipoPorEmpresa(long empresaId, long presupuestoTipoId)
        {
            var respose = false;
            try
            {
                var query = @"SELECT COUNT(*) FROM ges_empresas_presupuestos_tipos WHERE GesEmpresaId = @EmpresaId AND GenPresupuestoTipoId = @PresupuestoTipoId AND Estado = 1";
                var filtros = new { EmpresaId = empresaId, PresupuestoTipoId = presupuestoTipoId };
                respose = ADB.Query<int>(query, filtros) > 0;
            }
            catch (Exception)
            {
                // The exception is rethrown unchanged; Crear catches it and returns its message in
                // the response.
                throw;
            }

            return respose;
        }
    }
}
