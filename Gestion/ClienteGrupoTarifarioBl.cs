/*
 * Reads and writes rows of ges_clientes_grupo_tarifario through ADB. Supported operations are a
 * filtered and paged listing, a lookup by Id, insert, update, and a list of active options. Each
 * public method returns a Transaction that it marks Accepted only after its query completes;
 * caught exceptions put their message into that Transaction instead. Crear and Editar first ask
 * VerificarExistenciaAtributo whether the name is already used by an active row. Both also read
 * Id, IpAddress and UserAgent from the session passed to the constructor to fill the audit
 * columns.
 */
using System;
using DAL;
using PPE.Utils;

namespace BL.Gestion
{
    public class ClienteGrupoTarifarioBl
    {
        /// <summary>
        /// Session used only by Crear and Editar; when the constructor gets no argument it is null,
        /// and their member access throws inside the try, ending as the Transaction message.
        /// </summary>
        private dynamic _sesion;

        public ClienteGrupoTarifarioBl(dynamic sesion = null)
        {
            _sesion = sesion;
        }

        /// <summary>
        /// Builds one FROM/WHERE fragment shared by the count and the page query, so RecordsTotal
        /// counts filtered rows rather than the page or the whole table.
        /// </summary>
        public Transaction Listar<T>(RequestDT request)
        {
            Transaction trans = new Transaction();

            String search = request.search.value;

            // The constant true condition lets the optional filter be appended starting with AND.
            String sqlWhere = " FROM ges_clientes_grupo_tarifario WHERE 1 = 1 ";

            if (!string.IsNullOrEmpty(search))
            {
                sqlWhere = $"{sqlWhere} {" AND ( Nombre LIKE @Search)"} ";
            }

            var query =
                $"SELECT Id, Nombre, CASE Estado WHEN 1 THEN 'Activo' WHEN 0 THEN 'Inactivo' END AS Estado {sqlWhere} {request.SqlOrder} {request.SqlLimit}";

            try
            {
                // Wraps the term for a contains match, e.g. "norte" becomes "%norte%"; the
                // parameter is bound even when the filter was not added.
                var model = new {Search = $"%{search}%"};
                var countQuery = $"{@"Select count(*) "} {sqlWhere}";

                var numTotalRegistros = ADB.Query<int>(countQuery, model);

                var query1 = ADB.QueryList<T>(query, model);

                trans.State = TransactionState.Accepted;
                trans.Result = query1;
                trans.RecordsTotal = numTotalRegistros;
            }
            catch (Exception e)
            {
                trans.Message = e.Message;
            }

            return trans;
        }

        /// <summary>
        /// When ADB returns null the Transaction comes back neither Accepted nor carrying a
        /// message, which separates not found from a failed query.
        /// </summary>
        public Transaction ConsultarPorId<T>(long id)
        {
            Transaction trans = new Transaction();

            try
            {
                var sql = "SELECT Id, Nombre, Estado FROM ges_clientes_grupo_tarifario WHERE Id = @Id";

                var model = new {Id = id};

                var transaccion = ADB.Query<T>(sql, model);

                if (transaccion == null) return trans;

                trans.Result = transaccion;
                trans.State = TransactionState.Accepted;
            }
            catch (Exception e)
            {
                trans.Message = e.Message;
            }

            return trans;
        }

        /// <summary>
        /// The duplicate-name check runs before the try, and its failing Transaction is returned
        /// unchanged to the caller.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            Transaction trans = new Transaction();

            // Verificar existencia Nombre
            var transVerificarNombre = VerificarExistenciaAtributo("nombre", model.Nombre);

            if (transVerificarNombre.State != TransactionState.Accepted) return transVerificarNombre;

            try
            {
                // Insertar 
                var sqlCreate =
                    "INSERT INTO ges_clientes_grupo_tarifario (Nombre, FechaHora, UsuarioId, IpAddress, UserAgent) VALUES (@Nombre, CURDATE(), @SesionId, @IpAddress, @UserAgent)";

                var transCreate = new
                {
                    model.Nombre,
                    SesionId = _sesion.Id,
                    _sesion.IpAddress,
                    _sesion.UserAgent
                };

                ADB.Insert(sqlCreate, transCreate);

                trans.State = TransactionState.Accepted;
                trans.Message = "Creación tipo del grupo tarifario exitoso";
            }
            catch (Exception e)
            {
                trans.Message = e.Message;
            }

            return trans;
        }

        /// <summary>
        /// Passing model.Id to the check excludes the row being edited, so keeping its own name is
        /// allowed.
        /// </summary>
        public Transaction Editar(dynamic model)
        {
            Transaction trans = new Transaction();

            // Verificar existencia grupo tarifario
            var transGrupoTarifarioActual = VerificarExistenciaAtributo("nombre", model.Nombre, model.Id);

            if (transGrupoTarifarioActual.State != TransactionState.Accepted) return transGrupoTarifarioActual;

            try
            {
                // Editar grupo tarifario 
                var query =
                    "UPDATE ges_clientes_grupo_tarifario  SET Nombre = @Nombre, Estado = @Estado, FechaHora = CURDATE(), UsuarioId = @SesionId, IpAddress = @IpAddress, UserAgent = @UserAgent WHERE Id = @Id";

                var parametros = new
                {
                    model.Id,
                    model.Nombre,
                    Estado = model.Estado ? 1 : 0,
                    SesionId = _sesion.Id,
                    _sesion.IpAddress,
                    _sesion.UserAgent
                };

                var update = ADB.Update(query, parametros);

                // Zero affected rows means no row matched model.Id, reported as a failure.
                if (update > 0)
                {
                    trans.State = TransactionState.Accepted;
                    trans.Message = "Creación de grupos tarifarios exitoso";
                }
                else
                {
                    trans.Message = "No fue posible registrar el grupo tarifario de clientes ";
                }
            }
            catch (Exception e)
            {
                trans.Message = e.Message;
            }

            return trans;
        }

        public Transaction ListarOpciones<T>()
        {
            Transaction trans = new Transaction();

            // The Value and TEXT aliases shape the rows for mapping to T, and only active rows
            // (ESTADO = 1) are offered.
            var sql = $"SELECT ID AS Value, NOMBRE as TEXT FROM ges_clientes_grupo_tarifario WHERE ESTADO = 1";

            try
            {
                trans.Result = ADB.QueryList<T>(sql, null);
                trans.State = TransactionState.Accepted;
            }
            catch (Exception e)
            {
                trans.Message = e.Message;
            }

            return trans;
        }

        /// <summary>
        /// Only valor is bound as a parameter; atributo is placed into the SQL as a column name.
        /// With id 0 no row is excluded. Only active rows count: editing Id 5 to a name held by
        /// active Id 7 gives 1 and is rejected.
        /// </summary>
        private Transaction VerificarExistenciaAtributo(string atributo, string valor, long id = 0)
        {
            Transaction trans = new Transaction();

            try
            {
                var sql = "SELECT Count(*) FROM ges_clientes_grupo_tarifario WHERE Estado = 1 AND ( " + atributo +
                          " = @Valor)";

                if (id != 0) sql = $"{sql} AND Id <> @Id";

                var model = new {Id = id, Valor = valor, Atributo = atributo};

                var transaccion = ADB.Query<int>(sql, model);

                if (transaccion > 0)
                {
                    trans.Message = "Ya fue registrado un grupo tarifario con el mismo " + atributo;
                }
                else
                {
                    trans.State = TransactionState.Accepted;
                }
            }
            catch (Exception e)
            {
                trans.Message = e.Message;
            }

            return trans;
        }
    }
}
