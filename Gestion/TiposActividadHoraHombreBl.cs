/*
 * Keeps the links between traffic departments and activity types in
 * ges_deptos_trafico_tipos_actividades, and reports results and caught database exceptions through
 * a Transaction. Listar builds one FROM/WHERE fragment that feeds both a row count and a paged,
 * ordered query. ConsultarPorId reads one row, with its columns renamed to the model's property
 * names. Crear and Editar first call ValidaExistenciaTipo, which counts active rows with the same
 * department and activity pair, and they stop with its Transaction when it reports Error. Writes
 * stamp the user id, IP address and user agent from the session given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DAL;
using PPE.Utils;

namespace BL.Gestion
{
    public class TiposActividadHoraHombreBl
    {
        /// <summary>
        /// Read dynamically for Id, IpAddress and UserAgent, so Crear and Editar need a non-null
        /// session that exposes those members.
        /// </summary>
        dynamic _sesion;
        public TiposActividadHoraHombreBl(object sesion = null)
        {
            _sesion = sesion;
        }

        public Transaction Listar<T>(RequestDT request)
        {
            var transaction = new Transaction();
            var search = request.search.value;
            var sqlOrder = "";
            // The count and the data query share this fragment, so both use the same joins and
            // filter. WHERE 1 = 1 lets optional conditions be appended with AND.
            string sqlWhere = " from ges_deptos_trafico_tipos_actividades a JOIN ges_deptos_trafico gdt ON a.GesDeptoTraficoId = gdt.Id "
                + "JOIN par_tipos_actividades pta ON a.ParTipoActividadId = pta.Id WHERE 1 = 1 ";
            if (!String.IsNullOrEmpty(search))
            {
                // @Search is bound below with % wildcards on both sides, so a search for "norte"
                // becomes "%norte%" and matches either the department name or the activity name.
                sqlWhere = $"{sqlWhere} {" AND ( gdt.Nombre LIKE @Search || pta.Nombre LIKE @Search)"}";
            }

            // Maps the grid's column names onto the joined columns, so an order clause naming
            // TipoActividad sorts by pta.Nombre.
            sqlOrder = request.SqlOrder.Replace("TipoActividad", "pta.Nombre ").Replace("DepartamentoTrafico", "gdt.Nombre");
            // Turns Estado into a label; any value other than 1 or 0 falls through the CASE to
            // NULL.
            string leeTablaSql = " SELECT a.Id, " +
                "CASE a.Estado " +
                "WHEN 1 THEN 'Activo' " +
                "WHEN 0 THEN 'DesActivo' " +
                "END AS Estado, " +
                "gdt.Nombre AS departamentoTrafico, pta.Nombre AS tipoActividad " +
                $"{sqlWhere} {sqlOrder} {request.SqlLimit}";

            try
            {
                var filtros = new
                {
                    Search = "%" + search + "%"
                };

                // The count uses no order or limit, so RecordsTotal is the number of filtered rows
                // across all pages, not the size of the current page.
                var sql = $"{"Select count(*) "}{sqlWhere}";
                int RecordsTotal = ADB.Query<int>(sql, filtros);
                List<T> lista = ADB.QueryList<T>(leeTablaSql, filtros);
                transaction.State = TransactionState.Ok;
                transaction.Result = lista;
                transaction.RecordsTotal = RecordsTotal;
            }
            catch (Exception ex)
            {
                // State is not set to Ok and Result stays empty; only the exception message
                // reaches the caller.
                transaction.Message = ex.Message;
            }
            return transaction;
        }

        public Transaction ConsultarPorId<T>(long id)
        {
            var transaction = new Transaction();
            try
            {
                // The aliases let the columns bind to properties named DepartamentoTraficoId and
                // TipoActividad on T.
                var SQL = "SELECT Id, GesDeptoTraficoId as DepartamentoTraficoId, ParTipoActividadId as TipoActividad, Estado FROM " +
                    "ges_deptos_trafico_tipos_actividades WHERE Id = @Id";
                var filtro = new { Id = id };
                var item = ADB.Query<T>(SQL, filtro);

                // When no row is found, the returned Transaction has no Result and its State is
                // not Ok.
                if (item == null)
                {
                    return transaction;
                }

                transaction.Result = item;
                transaction.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            return transaction;
        }

        public Transaction Crear(dynamic model)
        {
            var transaction = new Transaction();
            // Called without an id, so every active row that holds this pair counts as a
            // duplicate.
            var resultadoBl = ValidaExistenciaTipo(model.TipoActividad, model.DepartamentoTraficoId);

            if (resultadoBl.State == TransactionState.Error)
            {
                return resultadoBl;
            }

            try
            {
                // Estado is not inserted, so the new row takes the column default. FechaHora gets
                // only the current date from CURDATE().
                string SQL = "INSERT INTO ges_deptos_trafico_tipos_actividades (GesDeptoTraficoId, ParTipoActividadId, FechaHora, UsuarioId, " +
                    "IpAddress, UserAgent) " +
                    "VALUES (@DepartamentoTraficoId, @TipoActividad, CURDATE(), @SesionId, @IpAddress, @UserAgent)";

                var item = new
                {
                    DepartamentoTraficoId = model.DepartamentoTraficoId,
                    TipoActividad = model.TipoActividad,
                    SesionId = _sesion.Id,
                    IpAddress = _sesion.IpAddress,
                    UserAgent = _sesion.UserAgent
                };

                ADB.Insert(SQL, item);
                transaction.State = TransactionState.Ok;
                transaction.Message = "Tipo de actividad horas/hombre creada exitosamente";
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            return transaction;
        }

        public Transaction Editar(dynamic model)
        {
            var transaction = new Transaction();
            // Passing model.Id leaves the edited row out of the duplicate count, so saving it with
            // the same pair is allowed.
            var resultadoBl = ValidaExistenciaTipo(model.TipoActividad, model.DepartamentoTraficoId, model.Id);

            if (resultadoBl.State == TransactionState.Error)
            {
                return resultadoBl;
            }

            try
            {
                string SQL = "UPDATE ges_deptos_trafico_tipos_actividades " +
                    "SET GesDeptoTraficoId = @DepartamentoTraficoId, ParTipoActividadId = @TipoActividad, UsuarioId = @SesionId, IpAddress = @IpAddress, UserAgent = @UserAgent, Estado = @Estado WHERE Id = @Id";

                // The model's boolean Estado becomes 1 or 0 for the column.
                var item = new
                {
                    Id = model.Id,
                    DepartamentoTraficoId = model.DepartamentoTraficoId,
                    TipoActividad = model.TipoActividad,
                    SesionId = _sesion.Id,
                    IpAddress = _sesion.IpAddress,
                    UserAgent = _sesion.UserAgent,
                    Estado = model.Estado ? 1 : 0
                };

                int numReg = ADB.Update(SQL, item);

                // Zero affected rows is reported as a failure message, and State is not set to Ok.
                if (numReg > 0)
                {
                    transaction.Message = "Edición tipo de actividad horas/hombre exitoso";
                    transaction.State = TransactionState.Ok;
                }
                else
                {
                    transaction.Message = "No fue posible actualizar la actividad seleccionada";
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            return transaction;
        }

        public Transaction ValidaExistenciaTipo(long tipoActividad, long departamentoTrafico, long id = 0)
        {
            var transaction = new Transaction();
            // Only active rows (Estado = 1) count, so a pair whose row was deactivated can be
            // created again.
            var SQL = "SELECT COUNT(*) FROM ges_deptos_trafico_tipos_actividades WHERE GesDeptoTraficoId = @DepartamentoTraficoId AND ParTipoActividadId = @TipoActividad " +
                "And Estado = 1" ;

            if (id != 0)
            {
                // Id is always bound, but it is referenced only when it is non-zero.
                SQL = $"{SQL} {" AND ID <> @Id"}";
            }

            try
            {
                var filtros = new
                {
                    DepartamentoTraficoId = departamentoTrafico,
                    TipoActividad = tipoActividad,
                    Id = id
                };
                var cantidad = ADB.Query<int>(SQL, filtros);

                // Any count above zero sets State to Error, which is the value Crear and Editar
                // check before writing.
                if (cantidad > 0)
                {
                    transaction.Message = "Ya fue registrado un tipo de actividad con los parametros diligenciados";
                    transaction.State = TransactionState.Error;
                }
                else
                {
                    transaction.State = TransactionState.Ok;
                }
            }
            catch (Exception ex)
            {
                // Only the message is recorded here. State is not set to Error, so the callers'
                // Error check does not stop on this path.
                transaction.Message = ex.Message;
            }
            return transaction;
        }

    }
}
