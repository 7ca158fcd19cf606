/*
 * Manages administrative request types, each tied to a traffic department, through SQL run with
 * the ADB helper: a paged listing with search, lookup by id, creation and editing. Every public
 * method returns a Transaction, sets State to Ok on success and copies any caught exception
 * message into Message. Crear and Editar first call VerificarExistenciaAtributo and stop when it
 * reports a duplicate. They then stamp the row with the user id, IP address and user agent read
 * from the session given to the constructor.
 */
using System;
using System.Collections.Generic;
using DAL;
using PPE.Utils;

namespace BL.Gestion
{
    public class TipoSolicitudAdministratrivaBl
    {
        /// <summary>
        /// Read dynamically for Id, IpAddress and UserAgent when rows are written; Listar and
        /// ConsultarPorId do not use it.
        /// </summary>
        private dynamic _sesion;
        public TipoSolicitudAdministratrivaBl(object sesion = null)
        {
            _sesion = sesion;
        }

        public Transaction Listar<T>(RequestDT request)
        {
            Transaction oT = new Transaction();

            var vSearch = request.search.value;
            string vSqlAux = "";

            // Shared FROM/WHERE tail, so the row query and the count query filter the same way;
            // WHERE 1 = 1 lets conditions be appended with AND.
            string vSql = " from ges_deptos_trafico_tipos_requerimientos a JOIN ges_deptos_trafico gdt ON a.GesDeptoTraficoId = gdt.Id WHERE 1 = 1 ";

            if (!string.IsNullOrEmpty(vSearch))
            {
                vSql = string.Format("{0} {1}", vSql, " AND ( gdt.Nombre LIKE @Search || a.Nombre LIKE @Search)");
            }

            // Both tables have a Nombre column, so client sort names are mapped to qualified
            // columns: Nombre becomes a.Nombre and DepartamentoTrafico becomes gdt.Nombre.
            vSqlAux = request.SqlOrder.Replace("Nombre", "a.Nombre").Replace("DepartamentoTrafico", "gdt.Nombre");

            // Estado values other than 1 or 0 come out as NULL.
            var vSqlDt = " SELECT a.Id, a.Nombre, CASE a.Estado WHEN 1 THEN 'Activo' WHEN 0 THEN 'DesActivo' END AS Estado, gdt.Nombre AS departamentoTrafico" + vSql + " " + vSqlAux + " " + request.SqlLimit;

            try
            {
                // The search text is wrapped for a contains match, so 'ruta' becomes '%ruta%'. It
                // is passed even when the filter was not appended.
                var arg = new
                {
                    Search = "%" + vSearch + "%"
                };

                // Counted without ordering or limit, so RecordsTotal is the number of rows
                // matching the search, not the size of the returned page.
                var vTotalSql = string.Format("{0} {1}", "Select count(*) ", vSql);
                var recordsTotal = ADB.Query<int>(vTotalSql, arg);

                List<T> res = ADB.QueryList<T>(vSqlDt, arg);

                oT.State = TransactionState.Ok;
                oT.Result = res;
                oT.RecordsTotal = recordsTotal;

            }
            catch (Exception ex)
            {
                oT.Message = ex.Message;
            }

            return oT;
        }

        public Transaction ConsultarPorId<T>(long id)
        {
            Transaction oT = new Transaction();

            try
            {
                // Columns are aliased to match the property names expected on T.
                var sql = "SELECT Id, GesDeptoTraficoId as DepartamentoTraficoId, Nombre as Nombre, Estado FROM ges_deptos_trafico_tipos_requerimientos WHERE Id = @Id";
                var arg = new
                {
                    Id = id
                };

                T res = ADB.Query<T>(sql, arg);

                // A missing row returns with State at its initial value and no Result, so callers
                // can tell not-found apart from success.
                if (res == null)
                {
                    return oT;
                }

                oT.Result = res;
                oT.State = TransactionState.Ok;

            }
            catch (Exception ex)
            {
                oT.Message = ex.Message;
            }

            return oT;
        }

        public Transaction Crear(dynamic model)
        {
            var oT = new Transaction();

            // Only a NotFound result, which here means a duplicate, stops the insert. model.Id is
            // read as well, so the model must expose an Id member.
            var vTransactionState = VerificarExistenciaAtributo(model.DepartamentoTraficoId, model.Nombre, model.Id);

            if (vTransactionState.State == TransactionState.NotFound)
            {
                return vTransactionState;
            }

            try
            {
                // FechaHora is set with CURDATE(), a date without time; Estado is not supplied.
                var vSql = "INSERT INTO ges_deptos_trafico_tipos_requerimientos (GesDeptoTraficoId, Nombre, FechaHora, UsuarioId, IpAddress, UserAgent) VALUES (@DepartamentoTraficoId, @Nombre, CURDATE(), @SesionId, @IpAddress, @UserAgent)";

                var arg = new
                {
                    model.DepartamentoTraficoId,
                    model.Nombre,
                    SesionId = _sesion.Id,
                    IpAddress = _sesion.IpAddress,
                    UserAgent = _sesion.UserAgent
                };

                ADB.Insert(vSql, arg);

                oT.State = TransactionState.Ok;
                oT.Message = "Creación tipo de solicitud administrativa exitoso";

            }
            catch (Exception ex)
            {
                oT.Message = ex.Message;
            }

            return oT;
        }

        public Transaction Editar(dynamic model)
        {
            var oT = new Transaction();

            var vTransactionState = VerificarExistenciaAtributo(model.DepartamentoTraficoId, model.Nombre, model.Id);

            if (vTransactionState.State == TransactionState.NotFound)
            {
                return vTransactionState;
            }

            try
            {

                var vSql = "UPDATE ges_deptos_trafico_tipos_requerimientos SET GesDeptoTraficoId = @DepartamentoTraficoId, Nombre = @Nombre, UsuarioId = @SesionId, IpAddress = @IpAddress, UserAgent = @UserAgent, Estado = @Estado WHERE Id = @Id";

                // Estado arrives as a boolean and is stored as 1 or 0.
                var arg = new
                {
                    model.Id,
                    model.DepartamentoTraficoId,
                    model.Nombre,
                    SesionId = _sesion.Id,
                    IpAddress = _sesion.IpAddress,
                    UserAgent = _sesion.UserAgent,
                    Estado = (model.Estado) ? 1 : 0
                };

                var res = ADB.Update(vSql, arg);

                // Zero affected rows is reported as a failure, with State left unset.
                if (res > 0)
                {
                    oT.Message = "Edición tipo de solicitud administrativa exitoso";
                    oT.State = TransactionState.Ok;
                }
                else
                {
                    oT.Message = "No fue posible actualizar la solicitud administrativa exitoso";
                }
            }
            catch (Exception ex)
            {
                oT.Message = ex.Message;
            }

            return oT;
        }

        /// <summary>
        /// Counts rows with the same department and name. A count above zero is reported with State
        /// NotFound, which callers treat as a duplicate.
        /// </summary>
        private Transaction VerificarExistenciaAtributo(long departamentoId, string nombre, long id = 0)
        {
            Transaction oT = new Transaction();

            try
            {
                // Only Estado = 1 rows are counted, so an inactive row does not block reuse of its
                // name.
                string vSql = "SELECT Count(*) FROM ges_deptos_trafico_tipos_requerimientos WHERE Estado = 1 AND ( GesDeptoTraficoId  = @DepartamentoId && Nombre = @Nombre) ";

                // When editing, the row itself is excluded. Updating Id 7 without changing its
                // name counts 0 matches instead of 1.
                if (id != 0)
                    vSql = string.Format("{0} AND Id <> @Id", vSql);

                var arg = new
                {
                    DepartamentoId = departamentoId,
                    Nombre = nombre,
                    Id = id
                };
                var res = ADB.Query<int>(vSql, arg);

                if (res > 0)
                {
                    oT.Message = "Ya fue registrado un tipo de solicitud administrativa con el valores diligenciados";
                    oT.State = TransactionState.NotFound;
                }
                else
                {
                    oT.State = TransactionState.Ok;
                }
            }
            catch (Exception ex)
            {
                // On error State stays at its initial value rather than NotFound, so Crear and
                // Editar go on with the write.
                oT.Message = ex.Message;
            }

            return oT;
        }
    }
}
