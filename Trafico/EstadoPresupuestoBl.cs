/*
 * Builds per-company reports from MySQL for a date range and a chosen set of company ids, mapping
 * each result row onto a caller-chosen type T and returning it inside a Transaction. Both methods
 * open a connection through AccesoBaseDatos and bind the same three parameters: two dd/mm/yyyy
 * date strings and a comma-joined id list. The connection is closed in finally whether or not the
 * query fails. State is set to Ok only after every query succeeds; on an exception, the caller
 * gets the initial Transaction with just the exception message. ReporteEmpresasTablas runs a count
 * query first and runs the paged detail query only when that count is above zero.
 */
using MySql.Data.MySqlClient;
using PPE.Utils;
using System;
using System.Collections.Generic;
using DAL;

namespace BL.Trafico
{
    public class EstadoPresupuestoBl
    {
        /// <summary>
        /// Counts work orders per company created between the two dates, and T must match the
        /// column aliases Id, indexLabel and y. Both dates must be dd/mm/yyyy strings, because
        /// STR_TO_DATE parses them with '%d/%m/%Y'.
        /// </summary>
        public Transaction ReporteEmpresas<T>(string fechaInicial, string fechaFinal, List<long> empresasId)
        {
            var transaction = new Transaction();
            var connection = new MySqlConnection();
            try
            {
                connection = AccesoBaseDatos.AbrirConexion();
                var dataSource = new List<T>(); ;
                // Turns a list such as [3, 7] into "3,7" for FIND_IN_SET, so an empty list becomes
                // "" and matches no company.
                var empresasIds = String.Join(",", empresasId);
                var sql = " SELECT em.Id  as Id, em.NombreComercial AS indexLabel,count(*) AS y " +
                          " FROM tra_ordenes_trabajo ot " +
                          " INNER JOIN ges_empresas em ON ot.GesEmpresaId = em.Id " +
                          " WHERE ot.FechaHoraCreacion BETWEEN STR_TO_DATE(@FechaInicio, '%d/%m/%Y') AND(STR_TO_DATE(@FechaFin, '%d/%m/%Y')) AND FIND_IN_SET(em.Id, @EmpresasId) " +
                          " GROUP BY em.Id ";
                using (var commando = connection.CreateCommand())
                {
                    commando.CommandText = sql;
                    commando.Prepare();
                    commando.Parameters.AddWithValue("@FechaInicio", fechaInicial);
                    commando.Parameters.AddWithValue("@FechaFin", fechaFinal);
                    commando.Parameters.AddWithValue("@EmpresasId", empresasIds);

                    using (var reader = commando.ExecuteReader())
                        dataSource = Utils.AutoMapperList<T>(reader);
                }

                // This replaces the earlier instance, so if anything above throws, the caller
                // receives that earlier instance instead.
                transaction = new Transaction
                {
                    Result = dataSource,
                    State = TransactionState.Ok,
                };
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            finally
            {
                // If AbrirConexion throws, the assignment never happens, and this call receives
                // the unopened MySqlConnection created at the start.
                AccesoBaseDatos.CerrarConexion(connection);
            }
            return transaction;
        }

        /// <summary>
        /// Per company, reports the number of distinct budgets, the commercial name and the sum of
        /// TotalCostoExterno over budget versions. RecordsTotal is the number of distinct matching
        /// companies, which is the row count before paging.
        /// </summary>
        public Transaction ReporteEmpresasTablas<T>(string fechaInicial, string fechaFinal, List<long> empresasId, RequestDT request)
        {
            var transaction = new Transaction();
            var connection = new MySqlConnection();
            try
            {
                connection = AccesoBaseDatos.AbrirConexion();
                var empresasIds = string.Join(",", empresasId);
                var sqlTotal = "SELECT COUNT(DISTINCT emp.Id) as total ";
                var sqlCommon = " FROM ges_empresas emp " +
                          " INNER JOIN pro_presupuestos per ON emp.Id = per.GesEmpresaId" +
                          " INNER JOIN pro_presupuestos_versiones ver ON per.Id = ver.ProPresupuestoId";

                var sqlWhere = " WHERE per.FechaHoraCreacion BETWEEN STR_TO_DATE(@FechaInicio, '%d/%m/%Y') " +
                               "AND(STR_TO_DATE(@FechaFin, '%d/%m/%Y')) AND FIND_IN_SET(emp.Id, @EmpresasId) ";



                var condicion = request.search.value;

                var y = sqlTotal + " " + sqlCommon + " " + sqlWhere;
                var recordsTotal = 0;
                using (var commando = connection.CreateCommand())
                {
                    commando.CommandText = y;
                    commando.Prepare();
                    commando.Parameters.AddWithValue("@FechaInicio", fechaInicial);
                    commando.Parameters.AddWithValue("@FechaFin", fechaFinal);
                    commando.Parameters.AddWithValue("@EmpresasId", empresasIds);
                    // The count is taken over the same joins and filter as the detail query, so it
                    // equals the number of groups that query can return.
                    recordsTotal = Convert.ToInt32(commando.ExecuteScalar());
                }

                var dataSource = new List<T>();
                // When no company matches, the detail query is skipped, and Result is an empty
                // list with RecordsTotal 0.
                if (recordsTotal > 0)
                {
                    // Because versions are joined, every version of a budget adds to Total, while
                    // DISTINCT makes Cantidad count each budget once. For example, one budget with
                    // versions costing 100 and 50 gives Cantidad 1 and Total 150.
                    var query = "SELECT COUNT(DISTINCT per.Id) AS Cantidad, emp.NombreComercial AS Empresa, SUM(ver.TotalCostoExterno) AS Total  ";
                    var sqlLimit = request.SqlLimit;
                    var sqlOrder = request.SqlOrder;
                    var sqlGroup = " GROUP BY  emp.Id ";
                    // SqlOrder and SqlLimit are appended after GROUP BY, so ordering and the page
                    // window apply to company rows.
                    var sql = query + " " + sqlCommon + " " + sqlWhere + sqlGroup + " " + sqlOrder + " " + sqlLimit;

                    using (var commando = connection.CreateCommand())
                    {
                        commando.CommandText = sql;
                        commando.Prepare();
                        commando.Parameters.AddWithValue("@FechaInicio", fechaInicial);
                        commando.Parameters.AddWithValue("@FechaFin", fechaFinal);
                        commando.Parameters.AddWithValue("@EmpresasId", empresasIds);

                        using (var reader = commando.ExecuteReader())
                            dataSource = Utils.AutoMapperList<T>(reader);
                    }
                }


                transaction = new Transaction
                {
                    Result = dataSource,
                    RecordsTotal = recordsTotal,
                    State = TransactionState.Ok,
                };
            }
            catch (Exception e)
            {
                // RecordsTotal and State keep whatever values the Transaction held before the
                // failure.
                transaction.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(connection);
            }
            return transaction;
        }
    }
}
