/*
 * Manages task types, which are rows of par_tipos_tareas, each tied to a traffic department in
 * ges_deptos_trafico. It offers a paged and searchable listing, lookup by id, creation, editing,
 * and a list of active options for one department. Each method wraps its ADB calls in a
 * Transaction, sets State to Ok only on success, and copies any exception message into Message.
 * Crear and Editar first call VerificarExistenciaAtributo and return its Transaction unchanged
 * when it reports Error. The session given to the constructor supplies the Id, IpAddress and
 * UserAgent audit values for inserts and updates.
 */
namespace BL.Gestion
{
    using System;
    using System.Linq;
    using PPE.Utils;
    using DAL;

    public class TipoTareaTraficoBl
    {
        /// <summary>
        /// Read late-bound in Crear and Editar. With the default null session, reading its members
        /// throws inside their try blocks, so the failure comes back as the Transaction message.
        /// </summary>
        dynamic _sesion;

        public TipoTareaTraficoBl(dynamic sesion = null) =>  _sesion = sesion;

        public Transaction Listar<T>(RequestDT request)
        {
            var result = new Transaction();
            var searchValue = request.search.value;
            var sqlFrom = "";
            // The count query and the page query share this FROM/WHERE text, so the total reflects
            // the search filter. The "WHERE 1 = 1" lets each condition be appended with AND.
            var sqlFiltros = " from par_tipos_tareas a JOIN ges_deptos_trafico gdt ON a.GesDeptoTraficoId = gdt.Id WHERE 1 = 1 ";

            if (!string.IsNullOrEmpty(searchValue))
            {
                // One @Search parameter is matched against both the department name and the task
                // type name.
                sqlFiltros = string.Format("{0} {1}", sqlFiltros, " AND ( gdt.Nombre LIKE @Search || a.Nombre LIKE @Search)");
            }

            // Maps the grid's column names in the order clause to table aliases. For example,
            // "ORDER BY DepartamentoTrafico DESC" becomes "ORDER BY gdt.Nombre DESC", and "Nombre"
            // becomes "a.Nombre". Without this mapping, the bare Nombre would be ambiguous across
            // the join.
            sqlFrom = request.SqlOrder.Replace("Nombre", "a.Nombre").Replace("DepartamentoTrafico", "gdt.Nombre");

            // Estado 1/0 is turned into a text label, and SqlLimit comes last so paging applies
            // after ordering.
            var sql = " SELECT a.Id, a.Nombre, CASE a.Estado WHEN 1 THEN 'Activo' WHEN 0 THEN 'DesActivo' END AS Estado, gdt.Nombre AS departamentoTrafico" + sqlFiltros + " " + sqlFrom + " " + request.SqlLimit;

            try
            {
                // The % wrapping makes a substring match. A search for "car" becomes "%car%".
                var parameters = new
                {
                    Search = "%" + searchValue + "%"
                };

                // Built without order or limit, so it counts every filtered row, not just the
                // current page.
                var sqlCount = string.Format("{0} {1}", "Select count(*) ", sqlFiltros);
                var recordsTotal = ADB.Query<int>(sqlCount, parameters);

                var list = ADB.QueryList<T>(sql, parameters);

                result.State = TransactionState.Ok;
                result.Result = list;
                result.RecordsTotal = recordsTotal;
            }
            catch (Exception e)
            {
                result.Message = e.Message;
            }

            return result;
        }

        public Transaction ConsultarPorId<T>(long id)
        {

            var result = new Transaction();


            try
            {
                // Aliases the stored column to DepartamentoTraficoId so it binds to the model
                // property that Crear and Editar read.
                string sql = "SELECT Id, GesDeptoTraficoId as DepartamentoTraficoId, Nombre as Nombre, Estado FROM par_tipos_tareas WHERE Id = @Id";

                var parameters = new { Id = id };

                var dato = ADB.Query<T>(sql, parameters);

                // When no row is found, the result keeps its non-Ok state and has no message.
                if (dato == null)
                {
                    return result;
                }

                result.Result = dato;
                result.State = TransactionState.Ok;

            }
            catch (Exception e)
            {
                result.Message = e.Message;
            }

            return result;
        }

        public Transaction Crear(dynamic model)
        {
            var result = new Transaction();

            var respuesta = VerificarExistenciaAtributo(model.DepartamentoTraficoId, model.Nombre, model.Id);

            if (respuesta.State == TransactionState.Error)
            {
                return respuesta;
            }

            try
            {
                // FechaHora gets the current date, and the audit columns come from the session.
                var sql = "INSERT INTO par_tipos_tareas (GesDeptoTraficoId, Nombre, FechaHora, UsuarioId, IpAddress, UserAgent) VALUES (@DepartamentoTraficoId, @Nombre, CURDATE(), @SesionId, @IpAddress, @UserAgent)";

                var parameters = new
                {
                    model.DepartamentoTraficoId,
                    model.Nombre,
                    SesionId = _sesion.Id,
                    _sesion.IpAddress,
                    _sesion.UserAgent
                };

                ADB.Insert(sql, parameters);

                result.State = TransactionState.Ok;
                result.Message = "Creación tipo de solicitud administrativa exitoso";

            }
            catch (Exception e)
            {
                result.Message = e.Message;
            }

            return result;
        }

        public Transaction Editar(dynamic model)
        {
            var result = new Transaction();

            var respuesta = VerificarExistenciaAtributo(model.DepartamentoTraficoId, model.Nombre, model.Id);

            if (respuesta.State == TransactionState.Error)
            {
                return respuesta;
            }

            try
            {
                var sql = "UPDATE par_tipos_tareas SET GesDeptoTraficoId = @DepartamentoTraficoId, Nombre = @Nombre, UsuarioId = @SesionId, IpAddress = @IpAddress, UserAgent = @UserAgent, Estado = @Estado WHERE Id = @Id";

                // Estado is sent as 1 or 0, the same values that Listar labels as Activo or
                // DesActivo.
                var parameters = new
                {
                    model.Id,
                    model.DepartamentoTraficoId,
                    model.Nombre,
                    SesionId = _sesion.Id,
                    _sesion.IpAddress,
                    _sesion.UserAgent,
                    Estado = model.Estado ? 1 : 0
                };

                var actualizado = ADB.Update(sql, parameters);
                // Zero affected rows, for example an unknown Id, leaves State not Ok and sets only
                // a message.
                if (actualizado > 0)
                {
                    result.Message = "Edición tipo de solicitud administrativa exitoso";
                    result.State = TransactionState.Ok;
                }
                else
                {
                    result.Message = "No fue posible actualizar la solicitud administrativa exitoso";
                }

            }
            catch (Exception e)
            {
                result.Message = e.Message;
            }

            return result;
        }

        public Transaction VerificarExistenciaAtributo(long departamentoId, string nombre, long id = 0)
        {

            var result = new Transaction();

            try
            {
                // Only active rows count as duplicates, so a name can be reused in a department
                // whose existing entry is inactive.
                string sql = "SELECT Count(*) FROM par_tipos_tareas WHERE Estado = 1 AND ( GesDeptoTraficoId  = @DepartamentoId && Nombre = @Nombre) ";

                // An id of 0 means a new record. A non-zero id excludes that row, so editing
                // record 7 without changing its name does not clash with itself.
                if (id != 0)
                    sql = string.Format("{0} AND Id <> @Id", sql);

                var parameters = new
                {
                    DepartamentoId = departamentoId,
                    Nombre = nombre,
                    Id = id
                };

                var dato = ADB.Query<int>(sql, parameters);

                if (dato > 0)
                {
                    result.Message = "Ya fue registrado un tipo de solicitud administrativa con el valores diligenciados";
                    result.State = TransactionState.Error;
                }
                else
                {
                    result.State = TransactionState.Ok;
                }

            }
            catch (Exception e)
            {
                result.Message = e.Message;
            }

            return result;
        }

        public Transaction ListarOpcionesPorDepartamentoTrafico<T>(long departamentoTraficoId)
        {
            var result = new Transaction();


            try
            {
                // Value/Text aliases give option pairs, holding only active types, sorted by name.
                var sql = " SELECT Id AS Value, Nombre AS Text FROM par_tipos_tareas WHERE GesDeptoTraficoId = @DepartamentoTraficoId AND Estado = 1 ORDER BY Nombre ASC";

                var parameters = new
                {
                    DepartamentoTraficoId = departamentoTraficoId
                };

                var lista = ADB.QueryList<T>(sql, parameters);

                result.Result = lista;
                result.State = TransactionState.Ok;

            }
            catch (Exception e)
            {
                result.Message = e.Message;
            }

            return result;
        }



    }
}
