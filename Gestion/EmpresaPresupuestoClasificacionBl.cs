/*
 * Manages which budget classifications are linked to a company, using a link table joined to the
 * classification catalog. Listar returns a page for a grid, and counts the matching rows before it
 * fetches the page. Crear inserts a link once ExisteClasificacionPorEmpresa has found no active
 * duplicate, and Eliminar deactivates a link. ListarOpcionesPorEmpresa returns value and text
 * pairs over its own connection. Links are soft-deleted through Estado, and every read here keeps
 * only rows with Estado = 1, so a deactivated link is hidden and can be created again.
 */
using System;
using System.Collections.Generic;
using PPE.Utils;
using MySql.Data.MySqlClient;
using DAL;


namespace BL.Gestion
{
    public class EmpresaPresupuestoClasificacionBl
    {
        /// <summary>
        /// Results and errors come back inside the Transaction instead of as exceptions: on any
        /// failure State is not set to Ok and Message holds the exception text.
        /// </summary>
        public Transaction Listar<T>(long empresaId, RequestDT request)
        {
            var response = new Transaction();
            try
            {
                var cmdCount = @"SELECT COUNT(*)";
                // The count and the page query share these FROM and WHERE pieces, so both see the
                // same rows; the join also drops links whose catalog classification is inactive.
                var cmdTable = @"FROM ges_empresas_presupuestos_clasificacion gept INNER JOIN gen_presupuestos_clasificaciones gpt ON gept.GenPresupuestoClasificacionId = gpt.Id AND gpt.Estado = 1 ";
                var cmdWhere = @"WHERE gept.GesEmpresaId = @EmpresaId AND gept.Estado = 1 ";
                var cmdFilter = cmdCount + " " + cmdTable + " " + cmdWhere;

                var filtros = new { EmpresaId = empresaId };
                // RecordsTotal comes from this count and not from the page, so it covers every
                // matching link while Result holds only the rows picked by the appended order and
                // limit clauses.
                var recordsTotal = ADB.Query<int>(cmdFilter, filtros);
                var list = new List<T>();
                // When the count is zero the page query never runs, and the response carries an
                // empty list with RecordsTotal 0.
                if (recordsTotal > 0)
                { 
                    var cmdFields = @"SELECT gept.Id AS Id, gpt.Nombre AS Clasificacion ";
                    // SqlOrder and SqlLimit are appended verbatim after the WHERE clause, so each
                    // must already be a complete SQL fragment or empty.
                    var cmdOrder = request.SqlOrder;
                    var cmdLimit = request.SqlLimit;

                    var cmd = cmdFields + " " + cmdTable + " " + cmdWhere + " " + cmdOrder + " " + cmdLimit;

                    list = ADB.QueryList<T>(cmd, filtros);
                }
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
        /// model is dynamic, so EmpresaId and PresupuestoClasificacionId are bound at run time; a
        /// missing property or one that can't convert to long throws, and the catch puts that error
        /// in Message.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            var response = new Transaction();
            try
            {
                // A duplicate returns early with nothing inserted and State not Ok; only active
                // links count, so a deleted link doesn't block adding the same classification
                // again.
                if (ExisteClasificacionPorEmpresa(model.EmpresaId, model.PresupuestoClasificacionId))
                {
                    response.Message = "Ya existe este tipo asociado a la empresa";
                    return response;
                }
                // Estado is not set here, so whether the new link counts as active depends on the
                // value the database gives that column.
                var cmd = @"INSERT INTO ges_empresas_presupuestos_clasificacion (GesEmpresaId,GenPresupuestoClasificacionId) VAlUES (@EmpresaId,@PresupuestoClasificacionId)";
                var parametros = new { EmpresaId = model.EmpresaId, PresupuestoClasificacionId = model.PresupuestoClasificacionId };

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
                // Deletion is logical: the row stays and its Estado becomes 0. The number of
                // affected rows isn't checked, so an unknown id still reports success.
                var cmd = @"UPDATE ges_empresas_presupuestos_clasificacion SET Estado = 0 WHERE Id = @Id";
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

        public Transaction ListarOpcionesPorEmpresa<T>(long id)
        {
            var response = new Transaction();
            // Created up front so the finally block always has a connection object to pass to
            // CerrarConexion, even if AbrirConexion throws.
            MySqlConnection dbConection = new MySqlConnection();
            try
            {
                dbConection = AccesoBaseDatos.AbrirConexion();

                // The Value and Text aliases name the columns AutoMapperList maps into T. Unlike
                // Listar, this join doesn't filter on the catalog's Estado; rows come sorted by
                // name.
                var sqlFunc = @"SELECT gpc.Id AS Value, gpc.Nombre AS Text FROM ges_empresas_presupuestos_clasificacion gepc INNER JOIN gen_presupuestos_clasificaciones gpc ON gpc.Id = gepc.GenPresupuestoClasificacionId WHERE gepc.Estado = 1 AND gepc.GesEmpresaId = @EmpresaId ORDER BY gpc.Nombre";

                List<T> data = new List<T>();
                using (MySqlCommand cmd = dbConection.CreateCommand())
                {
                    cmd.CommandText = sqlFunc;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@EmpresaId", id);
                    using (MySqlDataReader dr = cmd.ExecuteReader())
                    {
                        data = dr.AutoMapperList<T>();
                    }
                }
                // On success a new Transaction replaces response, so Message is not set in that
                // case.
                response = new Transaction()
                {
                    Result = data,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                // On failure response is still the object made at the start, so State isn't Ok and
                // Result is not set.
                response.Message = ex.Message;
            }
            finally
            {
                DAL.AccesoBaseDatos.CerrarConexion(dbConection);
            }

            return response;
        }

        /// <summary>
        /// Comprueba si una clasificación ya esta asociada a una empresa
        /// </summary>
        /// <param name="empresaId">Identificador unido de la empresa</param>
        /// <param name="presupuestoClasificacionId">Identificador unido de la clasificación de presupuesto</param>
        /// <returns></returns>
        public static bool ExisteClasificacionPorEmpresa(long empresaId, long presupuestoClasificacionId)
        {
            var respose = false;
            try
            {
                var query = @"SELECT COUNT(*) FROM ges_empresas_presupuestos_clasificacion WHERE GesEmpresaId = @EmpresaId AND GenPresupuestoClasificacionId = @PresupuestoClasificacionId AND Estado = 1";
                var filtros = new { EmpresaId = empresaId, PresupuestoClasificacionId = presupuestoClasificacionId};
                respose = ADB.Query<int>(query, filtros) > 0;
            }
            catch (Exception)
            {
                // The exception is rethrown unchanged; in Crear it is caught and its text becomes
                // response.Message.
                throw;
            }

            return respose;
        }
    }
}
