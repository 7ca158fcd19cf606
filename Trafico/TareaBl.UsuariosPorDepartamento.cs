/*
 * Lists users tied to a traffic department or to a task and wraps each result in a Transaction,
 * setting State to Ok on success and copying only the exception message on failure. The two
 * department methods share one pattern: FROM and WHERE fragments are built once and reused, first
 * for a COUNT query and then, only when that count is positive, for a DISTINCT select with the
 * request's order and limit appended. RecordsTotal carries the count. The task method runs a
 * single select with no count or paging, and the assigned-users method also reads the current
 * user's Id from _sesion.
 */
using System;
using System.Collections.Generic;
using Utils = PPE.Utils;
using PPE.Utils;
using DAL;
using MySql.Data.MySqlClient;
using BL.Gestion;

namespace BL.Trafico
{
    public partial class TareaBl
    {
        /// <summary>
        /// Lists responsible users of a department, keeping only rows whose link, user and person
        /// all have Estado 1 and whose user and person are not super admins.
        /// </summary>
        public Transaction ListarDirectoresPorDepartamentoTrafico<T>(long departamentoTraficoId, RequestDT request)
        {
            var ts = new Transaction();

            try
            {
                string str;
                string from; // Tablas a usar
                string where; // Variables y enlaces de tablas
                string str_count; // SQL para contar
                string str_select; // SQL para seleccionar datos

                dynamic conditions;

                str = "SELECT COUNT(*) ";
                from = "FROM ges_usuarios_responsables gudt " +
                        "INNER JOIN ges_usuarios gu " +
                        "ON gudt.GesUsuarioId = gu.Id " +
                        "AND gu.Estado = 1 " +
                        "AND gu.EsSuperAdmin = 0 " +
                        "INNER JOIN ges_personas gp " +
                        "ON gu.GesPersonaId = gp.Id " +
                        "AND gp.Estado = 1 " +
                        "AND gp.EsSuperAdmin = 0 ";
                where = "WHERE gudt.GesDeptoTraficoId = @DepartamentoTraficoId " +
                        "AND gudt.Estado = 1 " ;
                // The count reuses the same FROM and WHERE text as the later select, so both
                // queries filter the same joined rows.
                str_count = str + " " + from + " " + where;

                conditions = new
                {
                    DepartamentoTraficoId = departamentoTraficoId,
                };

                // The anonymous object's property names must match the @ placeholders in the SQL
                // for the parameters to bind.
                int count = ADB.Query<int>(str_count, conditions);

                // Buscar datos
                List<T> data = new List<T>();

                // When the count is zero the select is skipped, so Result is an empty list rather
                // than null.
                if (count > 0)
                {
                    str = "SELECT DISTINCT gu.Id AS UsuarioId,gp.NombreCompleto AS Nombre ";
                    
                    // SqlOrder and SqlLimit are appended as raw SQL text, with order placed before
                    // limit as SQL requires.
                    string str_limit = request.SqlLimit;
                    string str_order = request.SqlOrder;

                    // SQL para seleccionar datos
                    str_select = str + " " + from + " " + where + " " + str_order + " " + str_limit;

                    data = ADB.QueryList<T>(str_select, conditions);
                }

                ts.Result = data;
                // RecordsTotal is the unpaged count, so a count of 42 with a limit of 10 returns
                // 10 rows and RecordsTotal 42.
                ts.RecordsTotal = count;

                ts.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                // Only Message is set here, so State stays unchanged and callers must check State
                // to detect the failure.
                ts.Message = ex.Message;
            }

            return ts;
        }

        /// <summary>
        /// Listar los numeros de usuario enlazados a la tarea
        /// </summary>
        /// <param name="id">Id de la tarea</param>
        public Transaction ListarUsuariosAsignadosTarea<T>(long id, RequestDT request)
        {
            var ts = new Transaction();

            try
            {
                // The inner joins to persons and assignment types add no selected columns, but
                // they drop any link whose user, person or assignment type row is absent. Only
                // ttu.Estado is filtered.
                string str = "SELECT ttu.GesUsuarioId AS UsuarioId " +
                            "FROM tra_tareas_usuarios ttu " +
                            "INNER JOIN ges_usuarios gu " +
                            "ON ttu.GesUsuarioId = gu.Id " +
                            "INNER JOIN ges_personas gp " +
                            "ON gu.GesPersonaId = gp.Id " +
                            "INNER JOIN gen_tareas_tipos_asignacion gtta " +
                            "ON ttu.GenTareaTipoAsignacionId = gtta.Id " +
                            "WHERE ttu.TraTareaId = @tareaId " +
                            " AND  ttu.Estado = 1";

                dynamic condition = new
                {
                    tareaId = id
                };

                List<T> data = new List<T>();

                // The query result replaces the empty list created above. That list would only
                // matter if the assignment were removed.
                data = ADB.QueryList<T>(str, condition);

                ts.Result = data;
                ts.State = TransactionState.Ok;
            }
            catch(Exception ex)
            {
                ts.Message = ex.Message;
            }

            return ts;
        }

        /// <summary>
        /// Listar usuarios asignados de departamento de trafico
        /// </summary>
        public Transaction ListarAsignadosPorDepartamentoTrafico<T>(long departamentoTraficoId, RequestDT request)
        {
            var ts = new Transaction();

            try
            {
                string str;
                string from; // Tablas a usar
                string where; // Variables y enlaces de tablas
                string str_count; // SQL para contar
                string str_select; // SQL para seleccionar datos

                dynamic conditions;

                str = "SELECT COUNT(*) AS Total ";
                from = "FROM ges_usuarios_asignados gua " +
                        "INNER JOIN ges_usuarios gu " +
                        "ON gua.GesUsuarioAsignadoId = gu.Id " +
                        "AND gu.Estado = 1 " +
                        "AND gu.EsSuperAdmin = 0 " +
                        "INNER JOIN ges_personas gp " +
                        "ON gu.GesPersonaId = gp.Id " +
                        "AND gp.Estado = 1 " +
                        "AND gp.EsSuperAdmin = 0 ";
                where = "WHERE gua.GesDeptoTraficoId = @DepartamentoTraficoId " +
                        "AND gua.GesUsuarioId = @UsuarioId " +
                        "AND gua.Estado = 1 ";
                str_count = str + " " + from + " " + where;

                // The session Id is read through dynamic, so a session without Id fails at run
                // time, and that error ends up in ts.Message.
                conditions = new
                {
                    DepartamentoTraficoId = departamentoTraficoId,
                    UsuarioId = ((dynamic)_sesion).Id
            };

                int count = ADB.Query<int>(str_count, conditions);

                // Buscar datos
                List<T> data = new List<T>();

                if (count > 0)
                {
                    // In SQL, DISTINCT applies to the whole selected row. The parentheses around
                    // gu.Id do not restrict it to that column.
                    str = "SELECT DISTINCT(gu.Id) AS UsuarioId,gp.NombreCompleto AS Nombre ";

                    string str_limit = request.SqlLimit;
                    string str_order = request.SqlOrder;

                    // SQL para seleccionar datos
                    str_select = str + " " + from + " " + where + " " + str_order + " " + str_limit;

                    data = ADB.QueryList<T>(str_select, conditions);
                }

                // As in the first method, Result is an empty list when no rows were counted.
                ts.Result = data;
                ts.RecordsTotal = count;

                ts.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                ts.Message = ex.Message;
            }

            return ts;
        }

    }
}
