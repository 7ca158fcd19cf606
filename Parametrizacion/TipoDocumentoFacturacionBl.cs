/*
 * Lists, reads, creates and edits rows of gen_facturas_tipos_documentos, and reports each outcome
 * through a Transaction whose State, Message and Result the caller inspects, because exceptions
 * are caught here. Crear and Editar first run VerificarExistenciaAtributo on Sigla and then on
 * Nombre. They stop at the first Error result, so the write runs only when neither value is
 * already held by an active row. The session given to the constructor supplies the user id, IP
 * address and user agent stamped on each insert and update. Listar builds one FROM/WHERE fragment
 * that feeds both the page query and the count query.
 */
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;
using System;

namespace BL.Parametrizacion
{
    public class TipoDocumentoFacturacionBl
    {
        /// <summary>
        /// Read only in Crear and Editar, inside their try blocks, so a missing session there ends
        /// with the exception's message in the returned transaction.
        /// </summary>
        private dynamic _sesion;
        public TipoDocumentoFacturacionBl(dynamic sesion = null)
        {
            _sesion = sesion;
        }

        public Transaction Listar<T>(RequestDT request)
        {
            var transaction = new Transaction();
            string search = request.search.value;
            // The WHERE 1 = 1 lets the optional search filter be appended with a plain AND.
            string sql = " FROM gen_facturas_tipos_documentos WHERE 1 = 1 ";

            if (!string.IsNullOrEmpty(search))
            {
                // With the search text "ab" the bound value becomes "%ab%", matching rows whose
                // Nombre or Sigla contains "ab".
                sql = $"{sql} {" AND ( Nombre LIKE @Search || Sigla LIKE @Search)"}";
            }

            // Estado is returned as a text label, not a number. The order and limit fragments from
            // the request are added only to this query, never to the count.
            string sqlConsulta = $"SELECT Id, Sigla, Nombre, CASE Estado WHEN 1 THEN 'Activo' WHEN 0 THEN 'DesActivo' END AS Estado {sql} {request.SqlOrder} {request.SqlLimit}";
            try
            {
                // Search is bound even when no filter was added; with an empty search it is just
                // "%%".
                var parameters = new { Search = "%" + search + "%" };
                // Reuses the filtered fragment without order or limit, so RecordsTotal is the
                // number of matches before paging.
                string sqlCount = $"{"Select count(*) "} {sql}";

                var recordsTotal = ADB.Query<int>(sqlCount, parameters);
                var lista = ADB.QueryList<T>(sqlConsulta, parameters);

                transaction.State = TransactionState.Ok;
                transaction.Result = lista;
                transaction.RecordsTotal = recordsTotal;
            }
            catch (Exception ex)
            {
                // Only Message is set on failure; State is never set to Ok here.
                transaction.Message = ex.Message;
            }
            return transaction;
        }

        public Transaction ConsultarPorId<T>(long id)
        {
            var transaction = new Transaction();
            try
            {
                string sql = $"SELECT Id, Nombre, Sigla, Estado FROM gen_facturas_tipos_documentos WHERE Id = @Id";
                var parameters = new { Id = id };
                var model = ADB.Query<T>(sql, parameters);
                // No matching row returns the transaction without a Result and without an Ok
                // state.
                if (model == null)
                {
                    return transaction;
                }

                transaction.Result = model;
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
            // A duplicate Sigla returns the check's own transaction and message, so Nombre is not
            // checked and nothing is inserted.
            var validarSigla = VerificarExistenciaAtributo("sigla", model.Sigla);
            if (validarSigla.State == TransactionState.Error)
            {
                return validarSigla;
            }

            var validarNombre = VerificarExistenciaAtributo("nombre", model.Nombre);
            if (validarNombre.State == TransactionState.Error)
            {
                return validarNombre;
            }

            try
            {
                string sql = "INSERT INTO gen_facturas_tipos_documentos"
                    + " (Nombre, Sigla, FechaHora, UsuarioId, IpAddress, UserAgent)"
                    + " VALUES"
                    + " (@Nombre, @Sigla, CURDATE(), @SesionId, @IpAddress, @UserAgent)";

                var parameters = new
                {
                    model.Nombre,
                    model.Sigla,
                    SesionId = _sesion.Id,
                    _sesion.IpAddress,
                    _sesion.UserAgent
                };

                ADB.Insert(sql, parameters);
                transaction.State = TransactionState.Ok;
                transaction.Message = "Creación tipo de documentos en facturación exitoso";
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
            // Passing model.Id excludes the row being edited, so keeping its current Sigla or
            // Nombre is not counted as a duplicate.
            var validarSigla = VerificarExistenciaAtributo("sigla", model.Sigla, model.Id);
            if (validarSigla.State == TransactionState.Error)
            {
                return validarSigla;
            }

            var validarNombre = VerificarExistenciaAtributo("nombre", model.Nombre, model.Id);
            if (validarNombre.State == TransactionState.Error)
            {
                return validarNombre;
            }

            try
            {
                string sql = "UPDATE gen_facturas_tipos_documentos "
                    + " SET "
                    + "Nombre = @Nombre, "
                    + "Sigla = @Sigla, "
                    + "FechaHora = CURDATE(), "
                    + "UsuarioId = @SesionId, "
                    + "IpAddress = @IpAddress, "
                    + "UserAgent = @UserAgent "
                    + "WHERE Id = @Id";

                var parameters = new
                {
                    model.Id,
                    model.Nombre,
                    model.Sigla,
                    SesionId = _sesion.Id,
                    _sesion.IpAddress,
                    _sesion.UserAgent
                };

                int affectedRows = ADB.Update(sql, parameters);
                // Zero affected rows ends with the failure message and no Ok state.
                if (affectedRows > 0)
                {
                    transaction.State = TransactionState.Ok;
                    transaction.Message = "Creación tipo de documentos en facturación exitoso";
                }
                else
                {
                    transaction.Message = $"No fue posible registrar el tipo de documento de facturación ";
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            return transaction;
        }

        /// <summary>
        /// Counts active rows (Estado = 1) whose column named by atributo equals valor. atributo is
        /// placed into the SQL text as a column name, so callers pass a column name such as "sigla"
        /// or "nombre". For example, Editar with Id 5 and Sigla "X" counts active rows with sigla
        /// "X" and an Id other than 5.
        /// </summary>
        private Transaction VerificarExistenciaAtributo(string atributo, string valor, long id = 0)
        {
            var cn = new MySqlConnection();
            var transaction = new Transaction();
            try
            {
                cn = (MySqlConnection)AccesoBaseDatos.AbrirConexion();
                string sql = $"SELECT Count(*) FROM gen_facturas_tipos_documentos WHERE Estado = 1 AND ( {atributo} = @Valor)";
                if (id != 0)
                    sql = $"{sql} AND Id <> @Id";

                using (var command = cn.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@Valor", valor);
                    // @Id is always bound, even though the SQL uses it only when id is nonzero.
                    command.Parameters.AddWithValue("@Id", id);

                    // The scalar count is converted through its string form to a long; any value
                    // above zero marks a duplicate.
                    var existe = long.Parse(command.ExecuteScalar().ToString());
                    if (existe > 0)
                    {
                        transaction.Message = $"Ya fue registrado un tipo de documento con el atributo {atributo}: {valor}";
                        transaction.State = TransactionState.Error;
                    }
                    else
                    {
                        transaction.State = TransactionState.Ok;
                    }
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                // Runs on both success and failure, so the connection opened above is always
                // passed back to be closed.
                AccesoBaseDatos.CerrarConexion(cn);
            }
            return transaction;
        }
    }
}
