/*
 * Runs the database queries behind yearly business plans for a company: a paged grid of monthly
 * targets per assigned resource, year options per business unit, the resources of a plan, a plan
 * header looked up by id or by company, unit and year, and the monthly rows of a plan. Each method
 * builds parameterized SQL, runs it through ADB.Query or ADB.QueryList mapped onto the caller's T,
 * and wraps the outcome in a Transaction. State is set to Ok only when the query succeeds; an
 * exception only fills Message. The methods share no state, and the session given to the
 * constructor is stored in _sesion but none of these methods reads it.
 */
using DAL;
using PPE.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BL.Gestion
{
    public partial class PlanNegocioBl
    {
        dynamic _sesion;

        public PlanNegocioBl(object session = null)
        {
            _sesion = session;
        }

        /// <summary>
        /// Lista
        /// </summary>
        public Transaction Listar<T>(long empresaId, RequestDT request)
        {
            // On failure this instance is what gets returned, so State, Result and RecordsTotal
            // keep whatever defaults Transaction gives them.
            Transaction trans = new Transaction();

            try
            {
               
                // Zero means no filter. The value is still sent as a parameter, but SQL uses it
                // only when its clause is appended below.
                long filtroUnidad = 0;
                long filtroYear = 0;

                string count = "SELECT COUNT(*)";
                // Because the join goes through the plan's resources, a monthly row appears once
                // for each active resource (r.Estado = 1). Both the count and the page are
                // therefore per month and resource pair, and a plan with no active resource
                // contributes no rows.
                string queryFrom = "FROM ges_empresas_plan_negocio_mensual e " +
                                   "INNER JOIN ges_empresas_plan_negocio p ON p.Id = e.GesEmpresaPlanNegocioId " +
                                   "INNER JOIN ges_empresas_plan_negocio_recursos r ON p.Id = r.GesEmpresaPlanNegocioId " +
                                   "INNER JOIN ges_empleados ge ON ge.Id = r.GesEmpleadoId " +
                                   "INNER JOIN ges_personas gp	ON gp.Id = ge.GesPersonaId ";
                string queryWhere = "WHERE p.GesEmpresaId = @EmpresaId AND r.Estado = 1 ";

               


                // A filter applies only when its key is present, non-empty and not "0".
                // Non-numeric text makes Convert.ToInt64 throw, which lands in the catch, while a
                // negative number parses but is dropped by the > 0 checks.
                if (request.adicional.ContainsKey("filtroUnidadNegocioId")  && !string.IsNullOrEmpty(request.adicional["filtroUnidadNegocioId"]) && request.adicional["filtroUnidadNegocioId"] != "0")
                    filtroUnidad = Convert.ToInt64(request.adicional["filtroUnidadNegocioId"]);

                if (request.adicional.ContainsKey("filtroAnio")  && !string.IsNullOrEmpty(request.adicional["filtroAnio"]) && request.adicional["filtroAnio"] != "0")
                    filtroYear = Convert.ToInt64(request.adicional["filtroAnio"]);



                if (filtroUnidad > 0)
                    queryWhere += " AND p.GesUnidadNegocioId = @UnidadNegocioId ";
                if (filtroYear > 0)
                    queryWhere += " AND p.Anio = @Anio ";



                // The count reuses the same FROM and WHERE as the data query, so RecordsTotal
                // matches the full unpaged result set.
                var sql = (count + " " + queryFrom + " " + queryWhere);

                int total;
                List<T> res = new List<T>();
                var param = new
                {
                    EmpresaId = empresaId,
                    UnidadNegocioId = filtroUnidad,
                    Anio = filtroYear
                };

                total = ADB.Query<int>(sql, param);

                // When nothing matches, the page query is skipped; Result stays an empty list and
                // RecordsTotal is 0.
                if (total > 0)
                {
                    // UtilidadRecurso is the resource's percentage share of the month's estimated
                    // target; for example, Porcentaje 25 and MetaEstimada 8000 give 25 * 8000 /
                    // 100 = 2000.
                    string queryDataSelect = "SELECT e.Id, e.GesEmpresaPlanNegocioId, e.MesId, e.Mes as NombreMes, e.MetaPromedio, e.MetaPromedioRecurso, e.MetaEstimada, gp.NombreCompleto, e.MetaEstimadaRecurso, r.Porcentaje as Utilidad, (r.Porcentaje * e.MetaEstimada / 100) as UtilidadRecurso ";
                    var sqlDataLimit = request.SqlLimit;
                    var sqlDataOrder = request.SqlOrder;
                    // The ordering and the paging clause both come from the request as text and
                    // are appended after the WHERE, with the order placed before the limit as SQL
                    // requires.
                    var sqlData = queryDataSelect  + " " + queryFrom + " " + queryWhere  + " "  + sqlDataOrder + " " + sqlDataLimit;

                    res = ADB.QueryList<T>(sqlData, param);

                }




                trans = new Transaction
                {
                    Result = res,
                    RecordsTotal = total,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {

                trans.Message = ex.Message;
            }

            return trans;
        }

        /// <summary>
        /// Returns one option per year among the active plans of a company and unit. GROUP BY Anio
        /// merges several plans of the same year into one entry, and the year serves as both Text
        /// and Value.
        /// </summary>
        public Transaction ListarOpcionesAnios<T>(long empresaId, long unidadId)
        {
            Transaction trans = new Transaction();
            try
            {
                var sql = " SELECT gplan.Anio as Text,gplan.Anio as Value " +
                            "FROM ges_empresas_plan_negocio gplan " +
                            "WHERE gplan.GesEmpresaId = @EmpresaId AND gplan.GesUnidadNegocioId = @UnidadId AND gplan.Estado = 1 group by gplan.Anio";
                var param = new
                {
                    EmpresaId = empresaId,
                    UnidadId = unidadId
                };
                var res = ADB.QueryList<T>(sql, param);
                trans = new Transaction
                {
                    State = TransactionState.Ok,
                    Result = res
                };
            }
            catch (Exception e)
            {
                trans.Message = e.Message;
            }

            return trans;
        }
        /// <summary>
        /// Value is the employee id, not the resource row id. Text joins the person's document and
        /// full name with " - ", and each active resource's Porcentaje comes along for T.
        /// </summary>
        public Transaction ListarRecursos<T>(long id)
        {
            Transaction trans = new Transaction();
            try
            {
                var sql = "SELECT emp.Id as Value, CONCAT(gp.Documento, ' - ', gp.NombreCompleto) AS Text,rec.Porcentaje from ges_empresas_plan_negocio_recursos rec INNER JOIN ges_empleados emp ON emp.Id = rec.GesEmpleadoId " +
                          "INNER JOIN ges_personas gp ON gp.Id = emp.GesPersonaId WHERE rec.GesEmpresaPlanNegocioId = @Id AND rec.Estado = 1";
                var param = new
                {
                    Id = id,
                };
                var res = ADB.QueryList<T>(sql, param);
                trans = new Transaction
                {
                    State = TransactionState.Ok,
                    Result = res
                };
            }
            catch (Exception e)
            {
                trans.Message = e.Message;
            }

            return trans;
        }

        /// <summary>
        /// Loads the active plan header by id. The foreign-key columns are renamed to EmpresaId and
        /// UnidadNegocioId for mapping onto T, and the single-result ADB.Query is used instead of
        /// QueryList.
        /// </summary>
        public Transaction Consultar<T>(long id)
        {
            Transaction trans = new Transaction();
            try
            {
                var sql = " SELECT Id,GesEmpresaId as EmpresaId,GesUnidadNegocioId as UnidadNegocioId,Nombre,Anio,MetaAnual,PromedioMensual " +
                            "FROM ges_empresas_plan_negocio gplan " +
                            "WHERE gplan.Id = @Id AND gplan.Estado = 1";
                var param = new
                {
                    Id = id
                };
                var res = ADB.Query<T>(sql, param);
                trans = new Transaction
                {
                    State = TransactionState.Ok,
                    Result = res
                };
            }
            catch (Exception e)
            {
                trans.Message = e.Message;
            }

            return trans;
        }


        /// <summary>
        /// Finds the same kind of header by company, unit and year instead of by id. anio is passed
        /// as a string parameter and compared with the Anio column.
        /// </summary>
        public Transaction ConsultarDetalle<T>(long empresaId, long unidadId, string anio)
        {
            Transaction trans = new Transaction();
            try
            {
                var sql = " SELECT Id,MetaAnual,PromedioMensual " +
                            "FROM ges_empresas_plan_negocio gplan " +
                            "WHERE gplan.GesEmpresaId = @EmpresaId AND gplan.GesUnidadNegocioId = @UnidadId AND gplan.Anio = @Anio AND gplan.Estado = 1";
                var param = new
                {
                    EmpresaId = empresaId,
                    UnidadId = unidadId,
                    Anio = anio
                };
                var res = ADB.Query<T>(sql, param);
                trans = new Transaction
                {
                    State = TransactionState.Ok,
                    Result = res
                };
            }
            catch (Exception e)
            {
                trans.Message = e.Message;
            }

            return trans;
        }

        /// <summary>
        /// Reads a plan's monthly rows directly from the monthly table, including its stored
        /// Utilidad and UtilidadRecurso columns. Listar, by contrast, computes UtilidadRecurso from
        /// the resource percentage. No Estado condition is applied here.
        /// </summary>
        public Transaction ListarDetalleMensual<T>(long id)
        {
            Transaction trans = new Transaction();
            try
            {
                var sql = " SELECT Id, MesId,Mes as NombreMes,MetaPromedio,MetaPromedioRecurso,MetaEstimada,MetaEstimadaRecurso,Utilidad,UtilidadRecurso " +
                            "FROM ges_empresas_plan_negocio_mensual gplan " +
                            "WHERE gplan.GesEmpresaPlanNegocioId = @Id";
                var param = new
                {
                    Id = id,
                };
                var res = ADB.QueryList<T>(sql, param);
                trans = new Transaction
                {
                    State = TransactionState.Ok,
                    Result = res
                };
            }
            catch (Exception e)
            {
                trans.Message = e.Message;
            }

            return trans;
        }
    }
}
