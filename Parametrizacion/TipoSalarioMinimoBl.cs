/*
 * Stores and maintains yearly minimum-wage records in par_salario_minimo: a searchable, paged
 * list, lookup by id, creation and editing, all through the ADB helpers. Each public operation
 * returns a Transaction whose State is Ok only on success; caught exceptions and validation
 * failures leave State unset and put the reason in Message. Crear and Editar first ask
 * ExisteNombreTipoSalarioMinimo whether another active record holds the year, and Crear also
 * stamps the row with the user id, IP address and user agent read from the session object.
 */
namespace BL.Parametrizacion
{
    using DAL;
    using PPE.Utils;
    using System;
    using System.Collections.Generic;
    public class TipoSalarioMinimoBl
    {
        /// <summary>
        /// Read dynamically by Crear for Id, IpAddress and UserAgent; with the default null those
        /// reads throw, and Crear returns the exception message instead of inserting.
        /// </summary>
        private dynamic _sesion;

        public TipoSalarioMinimoBl(object sesion = null)
        {
            _sesion = sesion;
        }

        public Transaction Listar<T>(RequestDT request)
        {
            Transaction Respuesta = new Transaction();
            try
            {
                // The count and page queries share sqlFrom and sqlWhere, so RecordsTotal matches
                // the filter applied to the page.
                var sqlCount = "SELECT COUNT(1) ";
                var sqlFrom = "FROM par_salario_minimo prt ";
                var sqlWhere = "WHERE 1 = 1 ";

                var Search = request.search.value;
                // The search matches any part of the year as text, e.g. "20" wrapped as "%20%"
                // matches 2020 and 2021; the Search parameter is always sent, even when the clause
                // is absent.
                if (!string.IsNullOrEmpty(Search))
                    sqlWhere += "AND prt.Ano LIKE @Search ";

                var sql = sqlCount + " " + sqlFrom + " " + sqlWhere;

                var cSql = new { Search = "%" + Search + "%" };
                var Count = ADB.Query<int>(sql, cSql);
                List<T> ListParametrizacion = new List<T>();

                // The row query is skipped when nothing matches, leaving an empty list with
                // RecordsTotal 0.
                if (Count > 0)
                {
                    // Estado is returned as a label; values other than 1 or 0 come back as NULL.
                    var sqlSelect = @" SELECT prt.Id, prt.Ano AS Ano, prt.Valor, CASE Estado WHEN 1 THEN 'Activado' WHEN 0 THEN 'Desactivado' END AS Estado ";
                    // The paging clause is supplied by the request and appended after ORDER BY, so
                    // the page boundaries follow ascending year order.
                    var sqlLimit = request.SqlLimit;

                    var sqlOrder = " ORDER BY prt.Ano ASC ";


                    sql = sqlSelect + " " + sqlFrom + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;
                    ListParametrizacion = ADB.QueryList<T>(sql, cSql);


                }

                // On an exception this object is never built, so RecordsTotal and Result keep
                // their defaults.
                Respuesta = new Transaction()
                {
                    Result = ListParametrizacion,
                    RecordsTotal = Count,
                    State = TransactionState.Ok // Estado de la transacción (exitosa o no)
                };
            }
            catch (Exception e)
            {
                Respuesta.Message = e.Message;
            }
            return Respuesta;
        }

        public Transaction Consultar<T>(long id)
        {
            Transaction Respuesta = new Transaction();
            try
            {
                // Id is the key, so LIMIT 1 only caps the result at a single row.
                var sql = "SELECT Id, Ano, Valor, Estado FROM par_salario_minimo WHERE Id = @Id LIMIT 1";
                var dSql = new { Id = id };
                var result = ADB.Query<T>(sql, dSql);



                Respuesta = new Transaction()
                {
                    Result = result,
                    State = TransactionState.Ok
                };
            }
            catch (Exception e)
            {
                Respuesta.Message = e.Message;
            }
            return Respuesta;
        }
        public Transaction Crear(dynamic model)
        {
            Transaction Respuesta = new Transaction();
            try
            {

                // Validar que no exista un salario mínimo activo para el año
                if (ExisteNombreTipoSalarioMinimo(model.Ano))
                {
                    Respuesta.Message = "Ya existe un salario mínimo para ese año.";
                    return Respuesta;
                }


                var sql = @" INSERT INTO par_salario_minimo " +
                            " (Ano, Valor, UsuarioId, IpAddress, UserAgent) " +
                            " VALUES " +
                            " (@Ano,  @Valor, @Usuario, @IpAddress, @UserAgent )";
                var dSql = new { Ano = model.Ano, Valor = model.Valor, Usuario = _sesion.Id, IpAddress = _sesion.IpAddress, UserAgent = _sesion.UserAgent };
                // A negative id from the insert is treated as failure; any other value is returned
                // as Result.
                long? result = ADB.Insert(sql, dSql);

                if (result < 0)
                {
                    Respuesta.Message = "No fue posible crear el salario mínimo. Intente nuevamente.";
                    return Respuesta;
                }

                Respuesta = new Transaction
                {
                    Result = result,
                    State = TransactionState.Ok, // Estado de la transacción (exitosa o no)
                    Message = "Creación de salario mínimo exitoso."
                };
            }
            catch (Exception e)
            {
                Respuesta.Message = e.Message;
            }
            return Respuesta;
        }
        /// <summary>
        /// Counts only active rows (Estado = 1) for the year, so inactive records never block a
        /// year; when id is given that row is excluded, letting a record keep its own year on edit.
        /// </summary>
        public bool ExisteNombreTipoSalarioMinimo(int ano, long? id = null)
        {
            bool tipoSalarioMinimo = false;
            try
            {
                var sql = id != null ? "SELECT COUNT(1) FROM par_salario_minimo WHERE Ano = @Ano AND Estado = 1 AND Id <> @Id" :
                "SELECT COUNT(1) FROM par_salario_minimo WHERE Ano = @Ano AND Estado = 1 ";
                var dSql = new { Ano = ano, Id = id };
                tipoSalarioMinimo = ADB.Query<int>(sql, dSql) > 0;
            }
            catch (Exception)
            {
                // The error is rethrown, so the caller's catch turns it into the Transaction
                // message.
                throw;
            }
            return tipoSalarioMinimo;
        }

        public Transaction Editar(dynamic model)
        {
            Transaction Respuesta = new Transaction();
            try
            {
                // Values stay dynamic, so type mismatches, such as a non-integer Ano, surface at
                // run time and are caught below.
                var Id = model.Id;
                var Ano = model.Ano;
                var Valor = model.Valor;
                var Estado = model.Estado;

                // Validar que no exista otro salario mínimo activo para el año
                if (ExisteNombreTipoSalarioMinimo(Ano, Id))
                {
                    Respuesta.Message = "Ya existe un salario mínimo para ese año.";
                    return Respuesta;
                }




                var sql = @" UPDATE par_salario_minimo SET Ano = @Ano,Valor = @Valor, " +
                            " Estado = @Estado " +
                            " WHERE Id = @Id";
                // Property names must match the @ placeholders in the UPDATE statement.
                var cSql = new { Id, Ano, Valor, Estado };
                var result = ADB.Update(sql, cSql);

                // A negative count from Update is treated as failure; zero rows updated still
                // reports success.
                if (result < 0)
                {
                    Respuesta.Message = "No fue posible actualizar el salario mínimo. Intente nuevamente.";
                    return Respuesta;
                }

                Respuesta = new Transaction()
                {
                    Result = result,
                    State = TransactionState.Ok,
                    Message = "Transacción finalizada correctamente."
                };
            }
            catch (Exception e)
            {
                Respuesta.Message = e.Message;
            }
            return Respuesta;
        }
    }
}
