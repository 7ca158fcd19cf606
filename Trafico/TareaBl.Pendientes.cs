/*
 * Reads task data from the SQL database through ADB with named parameters and wraps each outcome
 * in a Transaction. ConsutarDatos loads one task with the names of its work order, company,
 * client, product and sender, mapped onto the caller's type T. ListarPendientes builds a paged,
 * searchable list of the session user's unanswered tasks. It counts the matches first, then runs
 * the page query with the same FROM and WHERE parts and the same parameters, then loads recipients
 * and an attachment count for each row. Both methods catch any exception and return its message
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using PPE.Utils;
using DAL;
using BL.General;


namespace BL.Trafico
{
    public partial class TareaBl
    {




        #region Metodos Públicos


        /// <summary>
        /// Returns the single task row as T in Result, or nothing if no task has that Id. Every
        /// join is INNER, so a task missing its order, company, client, product, user or person row
        /// is not returned.
        /// </summary>
        public Transaction ConsutarDatos<T>(Int64 tareaId)
        {
            Transaction ts = new Transaction();
            try
            {
                const string sql = "SELECT " +
                                        "tot.Codigo AS OrdenTrabajoCodigo," +
                                        "tt.Numero AS Numero," +
                                        "tt.Titulo AS Titulo," +
                                        "tt.Descripcion AS Descripcion," +
                                        "tt.FechaEntrega AS FechaEntrega," +
                                        "TIME_FORMAT(tt.HoraEntrega, '%H:%i:%s') AS HoraEntrega," +
                                        "ge.NombreComercial AS Empresa," +
                                        "gc.NombreComercial AS Cliente," +
                                        "gcp.Nombre AS Producto," +
                                        "gp.NombreCompleto AS EnviadoPor," +
                                        "tt.FechaHora AS FechaHora " +
                                    "FROM " +
                                      "tra_tareas tt " +
                                        "INNER JOIN tra_ordenes_trabajo tot ON tot.Id = tt.TraOrdenTrabajoId " +
                                        "INNER JOIN ges_empresas ge ON ge.Id = tot.GesEmpresaId " +
                                        "INNER JOIN ges_clientes gc ON gc.Id = tot.GesClienteId " +
                                        "INNER JOIN ges_clientes_productos gcp ON gcp.Id = tot.GesClienteProductoId " +
                                        "INNER JOIN ges_usuarios gu ON gu.Id = tt.GesUsuarioId " +
                                        "INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId " +
                                    "WHERE " +
                                      "tt.Id = @TareaId " +
                                    "LIMIT 1";
                // The anonymous object's property name must match @TareaId in the SQL.
                var parametros = new { TareaId = tareaId};
                var resultado = ADB.Query <T>(sql, parametros);
                ts.Result = resultado;
                ts.State = TransactionState.Ok;
                
            }
            catch (Exception ex)
            {
                // On failure only Message is filled, so State is not set to Ok and callers must
                // check it.
                ts.Message = ex.Message;
            }
            return ts;
        }



        /// <summary>
        /// T is the row type for the list and U is the recipient type. tipoAsignacionId narrows the
        /// list to one assignment type when given.
        /// </summary>
        public Transaction ListarPendientes<T, U>(RequestDT request, long? tipoAsignacionId = null)
        {
            Transaction ts = new Transaction();

       
            try
            {
                // The count uses DISTINCT on the task Id, so a task is counted once even if the
                // joins give it several rows. The same rule is applied by DISTINCT in the page
                // query.
                string sql = "SELECT COUNT(DISTINCT(tt.Id)) ";
                string tablas = "FROM " +
                                  "tra_tareas tt " +
                                    "INNER JOIN ges_deptos_trafico gdt ON gdt.Id = tt.GesDeptoTraficoId " +
                                    "INNER JOIN par_tipos_tareas ptt ON tt.ParTipoTareaId = ptt.Id " +
                                    "INNER JOIN gen_tareas_estados gte ON tt.GenTareaEstadoId = gte.Id " +
                                    "INNER JOIN tra_ordenes_trabajo tot ON tt.TraOrdenTrabajoId = tot.Id " +
                                    "INNER JOIN tra_tareas_usuarios ttu ON tt.Id = ttu.TraTareaId " +
                                    "INNER JOIN ges_usuarios gu ON tt.GesUsuarioId = gu.Id " +
                                    "INNER JOIN ges_personas gp ON gu.GesPersonaId = gp.Id ";
                // Only tasks assigned to the session user through tra_tareas_usuarios are listed,
                // and only in the state given by @EstadoTareaId.
                string criterios = "WHERE " +
                                   "ttu.GesUsuarioId = @UsuarioId " +
                                   "AND GenTareaEstadoId = @EstadoTareaId ";

                // The filter is added only when an assignment type is passed. The parameter is
                // sent anyway and is ignored by the SQL otherwise.
                if (tipoAsignacionId != null)
                    criterios += " AND ttu.GenTareaTipoAsignacionId = @TipoAsignacionId ";

                string search = request.search.value;
                if (search != null)
                {
                    // The search matches dates through the same text formats the page shows. For
                    // example, typing "05/03" can match an FechaEntrega shown as "05/03/2024".
                    criterios += " AND (" +
                                        "tot.Codigo LIKE @Search OR " +
                                        "tt.Numero LIKE @Search OR " +
                                        "gdt.Nombre LIKE @Search OR " +
                                        "ptt.Nombre LIKE @Search OR " +
                                        "DATE_FORMAT(tt.FechaHoraCreacion, '%d/%m/%Y %h:%i %p') LIKE @Search OR " +
                                        "tt.Descripcion LIKE @Search OR " +
                                        "tt.Titulo LIKE @Search OR " +
                                        "DATE_FORMAT(tt.FechaEntrega, '%d/%m/%Y') LIKE @Search OR " +
                                        "gp.NombreCompleto LIKE @Search OR " +
                                        "tot.Referencia LIKE @Search" +
                                        ") ";
                }

                string scriptTotal = sql + " " + tablas + " " + criterios;
                // The search text is wrapped in % signs for a substring match, so "12" matches a
                // code like "OT-0123". The state is sent as the number given by GetHashCode on
                // TareaEstado.SinResponder.
                var parametrosTotal = new
                {
                    UsuarioId = _sesion.Id,
                    Search = "%" + search + "%",
                    TipoAsignacionId = tipoAsignacionId,
                    EstadoTareaId = TareaEstado.SinResponder.GetHashCode()
                };
                // This total becomes RecordsTotal, the count of all matches before paging.
                var total = ADB.Query<int>(scriptTotal, parametrosTotal);

                var resultado = new List<T>();
                // With no matches the page and detail queries are skipped, and Result is an empty
                // list.
                if (total > 0)
                {
                    //Consulta
                    string top = "SELECT DISTINCT(tt.Id) AS Id,tt.Numero AS Numero,tot.Codigo AS OrdenTrabajo,tot.Referencia AS Referencia,tt.Titulo AS Titulo,tt.Descripcion AS Descripcion,gdt.Nombre AS DepartamentoTrafico,ptt.Nombre AS Tipo,DATE_FORMAT(tt.FechaEntrega, '%d/%m/%Y') AS FechaEntrega,TIME_FORMAT(tt.HoraEntrega, '%h:%i %p') AS HoraEntrega,gp.NombreCompleto AS EnviadaPor,DATE_FORMAT(tt.FechaHoraCreacion, '%d/%m/%Y %h:%i %p') AS FechaHoraCreacion,gte.Nombre AS Estado ";
                    // The order and limit text from the request is appended as is after the
                    // criteria, so it must form an ORDER BY clause followed by a LIMIT clause.
                    string limitador = request.SqlLimit;
                    string orden = request.SqlOrder;
                    string script = top + " " + tablas + " " + criterios + " " + orden + " " + limitador;
                    //Ejecutando
                    resultado = ADB.QueryList<T>(script, parametrosTotal);

                    //Recuperando informacion de destinatarios y archivos
                    string scriptUsuarios = "SELECT ttu.GesUsuarioId AS UsuarioId,gp.NombreCompleto AS Nombre,gtta.Id AS TipoAsignacionId,gtta.Nombre AS TipoAsignacion,ttu.Lectura AS Lectura,DATE_FORMAT(ttu.FechaHoraLectura, '%d/%m/%Y %h:%i %p') AS FechaHoraLectura FROM tra_tareas_usuarios ttu INNER JOIN ges_usuarios gu ON ttu.GesUsuarioId = gu.Id INNER JOIN ges_personas gp ON gu.GesPersonaId = gp.Id INNER JOIN gen_tareas_tipos_asignacion gtta ON ttu.GenTareaTipoAsignacionId = gtta.Id WHERE ttu.TraTareaId = @TareaId AND  ttu.Estado = 1";
                    string scriptArchivos = "SELECT COUNT(*) AS Total FROM tra_tareas_archivos WHERE TraTareaId = @TareaId AND Estado = 1";
                    // Each row costs two more queries, so a page of 10 tasks runs 20 extra
                    // queries.
                    foreach (var tarea in resultado)
                    {
                        // T is only known at run time, so dynamic is used. T must expose Id and
                        // settable Usuarios and TotalArchivos, or the runtime binder throws and
                        // the catch turns that into Message.
                        dynamic tareaUs = tarea;
                        var parUs = new { TareaId = tareaUs.Id };
                        tareaUs.Usuarios = ADB.QueryList<U>(scriptUsuarios, parUs);
                        // Only attachment rows with Estado = 1 are counted, the same filter the
                        // recipient query applies.
                        tareaUs.TotalArchivos = ADB.Query<int>(scriptArchivos, parUs);
                    }
                }

                ts.Result = resultado;
                ts.RecordsTotal = total;
                ts.State = TransactionState.Ok;

            }
            catch (Exception ex)
            {
                // Any failure, including one in the per-row detail loop, discards the partial list
                // and returns only the message.
                ts.Message = ex.Message;
            }
            return ts;
        }






        #endregion
    }
}
