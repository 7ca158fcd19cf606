/*
 * Provides data access for supplier contacts in ges_proveedores_contactos by running parameterized
 * SQL through ADB and wrapping each outcome in a Transaction. The listing serves paged, searchable
 * requests. Crear and Editar build the full name from its parts and stamp it with the session
 * user. ConsultarPorId loads one row, and VerificarExistenciaValor checks a column value for
 * duplicates. Every method catches exceptions and returns their message instead of throwing, and
 * sets State to Ok only on success.
 */
using DAL;
using PPE.Utils;
using System;
using System.Text.RegularExpressions;

namespace BL.Gestion
{
    public class ProveedorContactoBl
    {
        /// <summary>
        /// Dynamic session object: Crear reads its Id, IpAddress and UserAgent, and Editar reads
        /// its Id. It stays null when the constructor gets no argument, so those reads throw inside
        /// their try blocks and come back as a failed Transaction.
        /// </summary>
        private dynamic _sesion;

        public ProveedorContactoBl(dynamic sesion = null)
        {
            _sesion = sesion;
        }

        /// <summary>
        /// Returns one page of active contacts for supplier id as T rows, with RecordsTotal set to
        /// the row count under the same filter. The shared where text is used twice, once after
        /// SELECT count(*) and once after the column list plus request.SqlLimit, so the count
        /// ignores paging but honours the search.
        /// </summary>
        public Transaction ListarPorProveedor<T>(long id, RequestDT request)
        {
            Transaction transaction = new Transaction();

            // A non-empty search value adds an OR match over five columns; an empty or null one
            // leaves only the status and supplier filter.
            string valor = request.search.value;
            string where = "FROM ges_proveedores_contactos gcc where gcc.Estado = 1 AND gcc.GesProveedoresId = @Id ";
            if (!string.IsNullOrEmpty(valor))
            {
                where = string.Format("{0} {1} ", where,
                    " AND ( gcc.NombreCompleto LIKE @Search || gcc.Cargo LIKE @Search || gcc.correo LIKE @Search || gcc.Telefono LIKE @Search || gcc.Celular LIKE @Search)");
            }

            // FechaNacimiento is parsed from day/month/year text into a date, and Estado 1 or 0 is
            // shown as Activo or Inactivo.
            string consulta = " SELECT gcc.id, gcc.NombreCompleto, gcc.Cargo, gcc.correo, gcc.Telefono, " +
                              " gcc.Celular, STR_TO_DATE(gcc.FechaNacimiento, '%d/%m/%Y') AS FechaNacimiento,  " +
                              " CASE gcc.Estado" +
                              " WHEN 1 THEN 'Activo'" +
                              " WHEN 0 THEN 'Inactivo'" +
                              " END AS Estado " +
                              where + " " +
                              request.SqlLimit;

            try
            {
                // The value is wrapped in % wildcards for LIKE, so 'ana' becomes '%ana%'; when no
                // search clause was added, Search is passed but not referenced.
                var parametros = new { Search = "%" + valor + "%", id = id };

                // Total filtrado
                string count = string.Format("{0} {1}", "Select count(*) ", @where);
                int recordsTotal = ADB.Query<int>(count, parametros);

                var transactionResult = ADB.QueryList<T>(consulta, parametros);
                transaction.State = TransactionState.Ok;
                transaction.Result = transactionResult;
                transaction.RecordsTotal = recordsTotal;
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        public Transaction Crear(dynamic model)
        {
            Transaction transaction = new Transaction();

            // FechaHora comes from the database clock via NOW(), not from a passed value.
            string sqlQuery = "  INSERT INTO ges_proveedores_contactos (NombreCompleto, GesProveedoresId, Cargo, PrimerNombre, " +
                              " SegundoNombre, PrimerApellido, SegundoApellido, correo, Telefono, Celular, FechaNacimiento, Usuarioid, " +
                              " FechaHora, IpAddress, UserAgent) " +
                              " VALUES(@NombreCompleto, @GesProveedoresId, @Cargo, @PrimerNombre, @SegundoNombre, @PrimerApellido, " +
                              " @SegundoApellido, @Correo, @Telefono, @Celular, @FechaNacimiento, @UsuarioId, NOW(), @IpAddress, @UserAgent)";

            try
            {
                // The full name is PrimerNombre followed by each non-empty later part, separated
                // by single spaces; for example Ana, empty, Ruiz, null gives 'Ana Ruiz'. Editar
                // repeats this rule, so the two copies must change together.
                string nombreCompleto = model.PrimerNombre;
                if (!string.IsNullOrEmpty(model.SegundoNombre))
                {
                    nombreCompleto += " " + model.SegundoNombre;
                }
                if (!string.IsNullOrEmpty(model.PrimerApellido))
                {
                    nombreCompleto += " " + model.PrimerApellido;
                }
                if (!string.IsNullOrEmpty(model.SegundoApellido))
                {
                    nombreCompleto += " " + model.SegundoApellido;
                }

                // The model's ProveedoresId is passed under the name GesProveedoresId to match the
                // query parameter.
                var create = new
                {
                    NombreCompleto = nombreCompleto, GesProveedoresId = model.ProveedoresId, model.Cargo, model.PrimerNombre, model.SegundoNombre,
                    model.PrimerApellido, model.SegundoApellido, model.Correo, model.Telefono, model.Celular,
                    model.FechaNacimiento, UsuarioId = _sesion.Id, _sesion.IpAddress, _sesion.UserAgent
                };

                ADB.Insert(sqlQuery, create);
                transaction.State = TransactionState.Ok;
                transaction.Message = "Contacto agregado correctamente";
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Loads one contact by primary key whatever its Estado, and places ADB.Query's mapping to
        /// T in Result.
        /// </summary>
        public Transaction ConsultarPorId<T>(long id)
        {
            Transaction transaction = new Transaction();

            string sqlQuery = " SELECT id, primerNombre, segundoNombre, primerApellido, SegundoApellido, " +
                              " correo, telefono, celular, FechaNacimiento, Cargo, Estado " +
                              " FROM ges_proveedores_contactos WHERE ID = @Id";
            try
            {
                var parameters = new {Id = id};
                transaction.Result = ADB.Query<T>(sqlQuery, parameters);
                transaction.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        public Transaction Editar(dynamic model)
        {
            Transaction transaction = new Transaction();

            // Unlike Crear, the update leaves GesProveedoresId, IpAddress and UserAgent unchanged,
            // and it writes Estado.
            string sqlQuery = "  UPDATE ges_proveedores_contactos SET NombreCompleto = @NombreCompleto, Cargo = @Cargo, " +
                              " PrimerNombre = @PrimerNombre, SegundoNombre = @SegundoNombre, " +
                              " PrimerApellido = @PrimerApellido, SegundoApellido = @SegundoApellido, correo = @Correo, " +
                              " Telefono = @Telefono, Celular = @Celular, FechaNacimiento = @FechaNacimiento, " +
                              " Usuarioid = @UsuarioId, FechaHora = NOW(), Estado = @Estado WHERE Id = @Id";

            try
            {
                string nombreCompleto = model.PrimerNombre;
                if (!string.IsNullOrEmpty(model.SegundoNombre))
                {
                    nombreCompleto += " " + model.SegundoNombre;
                }
                if (!string.IsNullOrEmpty(model.PrimerApellido))
                {
                    nombreCompleto += " " + model.PrimerApellido;
                }
                if (!string.IsNullOrEmpty(model.SegundoApellido))
                {
                    nombreCompleto += " " + model.SegundoApellido;
                }

                // The boolean model.Estado is stored as 1 or 0, the same codes the listing shows
                // as Activo and Inactivo.
                var update = new
                {
                    NombreCompleto = nombreCompleto, model.Cargo, model.PrimerNombre, model.SegundoNombre,
                    model.PrimerApellido, model.SegundoApellido, model.Correo, model.Telefono, model.Celular,
                    model.FechaNacimiento, UsuarioId = _sesion.Id, Estado = model.Estado ? 1 : 0, model.Id
                };

                int registros = ADB.Update(sqlQuery, update);
                // Zero affected rows, such as for an Id with no row, returns a failure message
                // without setting State to Ok.
                if (registros == 0)
                {
                    transaction.Message = "No fue posible actualizar el contacto seleccionado";
                }
                else
                {
                    transaction.State = TransactionState.Ok;
                    transaction.Message = "Contacto modificado correctamente";
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Reports a duplicate when a contact other than id already holds valor in column atributo.
        /// An id of 0 skips the exclusion, so every row is checked. State Ok means the value is
        /// free.
        /// </summary>
        public Transaction VerificarExistenciaValor(string atributo, string valor, long id = 0)
        {
            Transaction transaction = new Transaction();

            // The column name is concatenated into the SQL, so it must be a plain identifier: a
            // letter or underscore followed by letters, digits or underscores. For example
            // 'correo' passes and 'correo = 1 OR 1' fails.
            if (string.IsNullOrEmpty(atributo) || !Regex.IsMatch(atributo, "^[A-Za-z_][A-Za-z0-9_]*$"))
            {
                transaction.Message = "Atributo no válido";
                return transaction;
            }

            string sqlQuery = "SELECT COUNT(*) FROM ges_proveedores_contactos WHERE " + atributo + " = @Valor ";

            // Excluding the contact's own row lets an edit keep its current value without counting
            // as a duplicate.
            if (id != 0) sqlQuery = sqlQuery + " AND ID <> @Id";

            try
            {
                var parametros = new { id, valor };
                int resultado = ADB.Query<int>(sqlQuery, parametros);
                if (resultado > 0)
                {
                    // The message embeds the column name as given, so atributo 'correo' yields 'Ya
                    // fue registrado un contacto con el correo'.
                    transaction.Message = "Ya fue registrado un contacto con el " + atributo;
                }
                else
                {
                    transaction.State = TransactionState.Ok;
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }
    }
}
