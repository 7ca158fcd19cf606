/*
 * Provides list, lookup, create, edit and dropdown-option operations for provider tariff groups
 * stored in the ges_proveedores_grupo_tarifario table. Each method builds parameterized SQL, runs
 * it through ADB and reports the outcome in a Transaction, setting State to Ok only on success and
 * putting any exception message in Message. Crear and Editar first call
 * VerificarExistenciaAtributo to reject a name already used by an active group, and they stamp the
 * row with the user id, IP address and user agent held in the session given to the constructor.
 */
using System;
using System.Collections.Generic;
using BD = DAL;
using MySql.Data.MySqlClient;
using DAL;
using PPE.Utils;

namespace BL.Gestion
{
    public class ProveedorGrupoTarifarioBl
    {
        /// <summary>
        /// Must expose Id, IpAddress and UserAgent for Crear and Editar. If it is null, reading
        /// those members throws inside the try block and only the exception message is returned.
        /// </summary>
        dynamic _sesion;

        public ProveedorGrupoTarifarioBl(dynamic sesion = null)
        {
            _sesion = sesion;
        }


        /// <summary>
        /// Serves a paged, searchable grid: T is the row type, and RecordsTotal is the filtered row
        /// count before ordering and limiting.
        /// </summary>
        public Transaction Listar<T>(RequestDT request)
        {
            Transaction transaction = new Transaction();
            string search = request.search.value;
            string sqlFrom = $" FROM ges_proveedores_grupo_tarifario WHERE 1 = 1 ";
            // The LIKE filter is added only for a non-empty search. For example, "ab" becomes
            // "%ab%" and matches any name containing "ab".
            if (!string.IsNullOrEmpty(search))
            {
                sqlFrom = $"{sqlFrom} { " AND ( Nombre LIKE @Search)"}";
            }       
            string sql = $"SELECT Id, Nombre, CASE Estado WHEN 1 THEN 'Activo' WHEN 0 THEN 'Inactivo' END AS Estado {sqlFrom} {request.SqlOrder} {request.SqlLimit}";
            try
            {
                var model = new { Search = $"%{search}%"};
                // Reuses the same FROM and WHERE text and parameters without order or limit, so
                // the count covers all matching rows and not just the current page.
                string sqlCount = $"{"Select count(*) "} {sqlFrom}";
                int totalRecords = ADB.Query<int>(sqlCount, model);

                List<T> tipo = ADB.QueryList<T>(sql, model);

                transaction.State = TransactionState.Ok;
                transaction.Result = tipo;
                transaction.RecordsTotal = totalRecords;
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            return transaction;
        }
        
        public Transaction ConsultarPorId<T>(long id)
        {
            Transaction transaction = new Transaction();
            try
            {
                string sql = "SELECT Id, Nombre, Estado FROM ges_proveedores_grupo_tarifario WHERE Id = @Id";
                var model = new { Id = id };
                T result = ADB.Query<T>(sql, model);
                // When no row has this id, State stays unset and Result is empty, so callers can
                // tell "not found" from a successful lookup.
                if (result == null)
                {
                    return transaction;
                }
                transaction.Result = result;
                transaction.State = TransactionState.Ok;

            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }

            return transaction;
        }

        public Transaction Crear(dynamic model)
        {
            Transaction transaction = new Transaction();

            // Rejects the insert when an active group already has this name and returns the
            // check's own Transaction with its message.
            dynamic nombre = VerificarExistenciaAtributo("nombre", model.Nombre);
            if (nombre.State == TransactionState.Error)
            {
                return nombre;
            }

            try
            {
                // FechaHora gets CURDATE(), which is the date only. Estado is not set here and is
                // left to the table default.
                string sql = "INSERT INTO ges_proveedores_grupo_tarifario (Nombre, FechaHora, UsuarioId, IpAddress, UserAgent) VALUES (@Nombre, CURDATE(), @SesionId, @IpAddress, @UserAgent)";
                var gesProveedorTipo = new { Nombre = model.Nombre, SesionId = _sesion.Id, IpAddress = _sesion.IpAddress, UserAgent = _sesion.UserAgent };
                ADB.Insert(sql, gesProveedorTipo);
                transaction.State = TransactionState.Ok;
                transaction.Message = "Creación tipo del grupo tarifario exitoso";
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            return transaction;
        }

        public Transaction Editar(dynamic model)
        {
            Transaction transaction = new Transaction();

            // Passes the edited row's id so that the row does not count as a duplicate of itself.
            dynamic nombre = VerificarExistenciaAtributo("nombre", model.Nombre, model.Id);
            if (nombre.State == TransactionState.Error)
            {
                return nombre;
            }

            try
            {
                string sql = "UPDATE ges_proveedores_grupo_tarifario  SET Nombre = @Nombre, Estado = @Estado, FechaHora = CURDATE(), UsuarioId = @SesionId, IpAddress = @IpAddress, UserAgent = @UserAgent WHERE Id = @Id";
                // The boolean Estado is stored as 1 or 0, which matches the Activo/Inactivo
                // mapping in Listar.
                var gesProveedorTipo = new { id = model.Id, Nombre = model.Nombre, Estado = model.Estado ? 1 : 0, SesionId = _sesion.Id, IpAddress = _sesion.IpAddress, UserAgent = _sesion.UserAgent };
                int count = ADB.Update(sql, gesProveedorTipo);
                // Zero affected rows, for example when the id does not exist, leaves State unset.
                if (count > 0)
                {
                    transaction.State = TransactionState.Ok;
                    transaction.Message = "Creación de grupos tarifarios exitoso";
                }
                else
                {
                    transaction.Message = "No fue posible registrar el grupo tarifario de proveedores ";
                }
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }

            return transaction;
        }

        /// <summary>
        /// atributo is placed into the SQL text as a column name, so callers pass a literal column
        /// name. Only value and id are bound as parameters.
        /// </summary>
        private Transaction VerificarExistenciaAtributo(string atributo, string valor, long id = 0)
        {
            Transaction transaction = new Transaction();
            try
            {
                // Only active rows (Estado = 1) are counted, so an inactive group with the same
                // name does not block a create or edit.
                string sql = $"SELECT Count(*) FROM ges_proveedores_grupo_tarifario WHERE Estado = 1 AND ( {atributo} = @Valor)";

                // An id of 0 means creation and excludes no row.
                if (id != 0) sql = $"{sql} AND Id <> @Id";

                var model = new { Id = id, Valor = valor, Atributo = atributo };

                int result = ADB.Query<int>(sql, model);

                if (result > 0)
                {
                    transaction.Message = $"Ya fue registrado un grupo tarifario con el mismo {atributo}";
                }
                else
                {
                    transaction.State = TransactionState.Ok;
                }
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Returns only active groups as Value/Text pairs sorted by name, suitable for dropdowns.
        /// </summary>
        public Transaction ListarOpciones<T>()
        {
            Transaction transaction = new Transaction();
            try
            {
                string sql = $" SELECT Id AS Value, Nombre AS Text FROM ges_proveedores_grupo_tarifario WHERE Estado = 1 ORDER BY Nombre ASC";
                List<T> result = ADB.QueryList<T>(sql, null);
                transaction.Result = result;
                transaction.State = TransactionState.Ok;
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            return transaction;
        }


    }
}
