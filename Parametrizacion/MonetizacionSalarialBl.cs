/*
 * Reads and writes rows of the par_monetizacion_salarial table, each holding a date period, a
 * value, a resolution and an active flag. Listar returns a filtered page plus a count, and
 * ConsultarPorId returns one row. Crear and Editar first ask ValidarPeriodoTiempo whether the
 * period overlaps an active row and stop with its message if it does; otherwise they run the
 * insert or update. Every public method returns a Transaction, and an exception is caught and its
 * text placed in Message instead of being thrown.
 */
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;
using System;
using System.Security.Cryptography;

namespace BL.Parametrizacion
{
    public class MonetizacionSalarialBl
    {


        /// <summary>
        /// Builds one WHERE clause and shares it between a count query and a data query, so
        /// RecordsTotal is the number of filtered rows, not the size of the returned page.
        /// </summary>
        public Transaction Listar<T>(RequestDT request)
        {
            var vSearch = request.search.value;
            var resultTransaction = new Transaction();
            string BaseQuery = " FROM par_monetizacion_salarial WHERE 1 = 1 ";
            if (!string.IsNullOrEmpty(vSearch))
            {
                // The search term is passed as a parameter and matched anywhere in the value.
                BaseQuery = $"{BaseQuery} {" AND ( Resolucion LIKE @Search OR Valor LIKE @Search)"}";
            }
            // The CASE turns Estado 1 into 'Activo' and 0 into 'DesActivo'; any other value comes
            // back as NULL.
            var sqlQuery = $@"SELECT Id, FechaInicial, FechaFinal, Valor, Resolucion, CASE Estado WHEN 1 THEN 'Activo' WHEN 0 THEN 'DesActivo' END AS Estado {BaseQuery} {request.SqlOrder} {request.SqlLimit}";
            try
            {
                // Search is always sent, even when no filter was added, and is wrapped in % on
                // both sides, so "abc" becomes "%abc%".
                var parametros = new { Search = "%" + vSearch + "%" };
                // The count uses BaseQuery without the ORDER and LIMIT parts so it counts every
                // matching row.
                string sqlCount = $"{"Select count(*) "} {BaseQuery}";
                int count = ADB.Query<int>(sqlCount, parametros);
                var listado = ADB.QueryList<T>(sqlQuery, parametros);
                resultTransaction.State = TransactionState.Ok;
                resultTransaction.Result = listado;
                resultTransaction.RecordsTotal = count;
            }
            catch (Exception e)
            {
                resultTransaction.Message = e.Message;
            }
            return resultTransaction;
        }

        public Transaction Crear(dynamic model)
        {
            var transaccion = new Transaction();
            // Called without an Id, so the check compares against every active row.
            var validarPeriodoTransaccion = ValidarPeriodoTiempo(model.FechaInicial, model.FechaFinal);
            if (validarPeriodoTransaccion.State == TransactionState.Error)
            {
                transaccion.Message = validarPeriodoTransaccion.Message;
                return transaccion;
            }

            var query = "INSERT INTO par_monetizacion_salarial (FechaInicial, FechaFinal, Valor, Resolucion) VALUES(@FechaInicial, @FechaFinal, @Valor, @Resolucion)";
            try
            {
                var parametros = new
                {
                    FechaInicial = model.FechaInicial,
                    FechaFinal = model.FechaFinal,
                    Valor = model.Valor,
                    Resolucion = model.Resolucion
                };
                long? result = ADB.Insert(query, parametros);
                transaccion.State = TransactionState.Ok;
                transaccion.Message = "Registro de monetización salarial registrado correctamente";
            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }
            return transaccion;
        }

        /// <summary>
        /// The result is typed by the caller through T and returned as found by ADB.Query.
        /// </summary>
        public Transaction ConsultarPorId<T>(long id)
        {
            var transaccion = new Transaction();
            var query = "SELECT Id, FechaInicial, FechaFinal, Valor, Resolucion, Estado FROM par_monetizacion_salarial WHERE ID = @Id";
            try
            {
                var parametros = new { Id = id };
                var monetizacionSalarial = ADB.Query<T>(query, parametros);
                transaccion.State = TransactionState.Ok;
                transaccion.Result = monetizacionSalarial;
            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }
            return transaccion;
        }

        public Transaction Editar(dynamic model)
        {
            var transaccion = new Transaction();

            // Passing model.Id leaves the row being edited out of the overlap check, so it does
            // not clash with its own period.
            var validarPeriodoTransaccion = ValidarPeriodoTiempo(model.FechaInicial, model.FechaFinal, model.Id);
            if (validarPeriodoTransaccion.State == TransactionState.Error)
            {
                transaccion.Message = validarPeriodoTransaccion.Message;
                return transaccion;
            }

            // The flag arrives as a boolean and is stored as 1 or 0.
            var estado = model.Estado ? 1 : 0;
            var query = "UPDATE par_monetizacion_salarial SET FechaInicial = @FechaInicial, FechaFinal = @FechaFinal, Valor = @Valor, Resolucion = @Resolucion, Estado = @Estado WHERE ID = @Id";
            try
            {
                var parametros = new
                {
                    FechaInicial = model.FechaInicial,
                    FechaFinal = model.FechaFinal,
                    Valor = model.Valor,
                    Resolucion = model.Resolucion,
                    Estado = estado,
                    Id = model.Id
                };
                var result = ADB.Update(query, parametros);
                // Zero affected rows, for example an Id that matches no row, leaves the state
                // unset and returns the failure message.
                if (result > 0)
                {
                    transaccion.State = TransactionState.Ok;
                    transaccion.Message = "Registro de monetización salarial registrado correctamente";
                }
                else
                {
                    transaccion.Message = "No fue posible actualizar el registro de monetización salarial";
                }

            }
            catch (Exception ex)
            {
                transaccion.Message = ex.Message;
            }
            return transaccion;
        }

        /// <summary>
        /// Counts active rows whose period overlaps the given one; idExclusion 0 means no row is
        /// left out.
        /// </summary>
        private Transaction ValidarPeriodoTiempo(string fechaInicial, string fechaFinal, long idExclusion = 0)
        {
            MySqlConnection conn = new MySqlConnection();
            var transaction = new Transaction();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                // Dates are stored and passed as dd/mm/yyyy text and compared after STR_TO_DATE.
                // The three tests are: new start inside an existing period, new end inside it, or
                // the existing start inside the new period. The last one catches a new period that
                // fully contains an existing one. Example: existing 01/01/2023 to 31/12/2023 and
                // new 15/06/2023 to 15/07/2023 meet the first test, so the count is 1.
                string SqlQuery = "SELECT Count(*) FROM par_monetizacion_salarial WHERE Estado = 1 AND ((STR_TO_DATE(@FechaInicial, '%d/%m/%Y') between STR_TO_DATE(FechaInicial, '%d/%m/%Y') and STR_TO_DATE(FechaFinal, '%d/%m/%Y')) OR (STR_TO_DATE(@FechaFinal, '%d/%m/%Y') between STR_TO_DATE(FechaInicial, '%d/%m/%Y') and STR_TO_DATE(FechaFinal, '%d/%m/%Y')) OR (STR_TO_DATE(FechaInicial, '%d/%m/%Y') between STR_TO_DATE(@FechaInicial, '%d/%m/%Y') and STR_TO_DATE(@FechaFinal, '%d/%m/%Y'))) ";

                if (idExclusion != 0)
                {
                    SqlQuery = $"{SqlQuery} {" AND Id <> @IdExclusion"}";
                }

                using (MySqlCommand Sql = conn.CreateCommand())
                {
                    Sql.CommandText = SqlQuery;
                    Sql.Prepare();
                    Sql.Parameters.AddWithValue("@FechaInicial", fechaInicial);
                    Sql.Parameters.AddWithValue("@FechaFinal", fechaFinal);
                    // The parameter is added in both cases; it is only read when the exclusion
                    // clause was appended.
                    Sql.Parameters.AddWithValue("@IdExclusion", idExclusion);
                    // COUNT(*) returns a number, which is read back through its text form.
                    long? iExisteRegristro = Int64.Parse(Sql.ExecuteScalar().ToString());

                    if (iExisteRegristro > 0)
                    {
                        transaction.Message = "Ya fue registrado un registro de monetización para ese periodo de tiempo";
                        transaction.State = TransactionState.Error;
                    }
                    else
                    {
                        transaction.State = TransactionState.Ok;
                    }
                }
            }
            catch (Exception Ex)
            {
                transaction.Message = transaction.Message = Ex.Message;
            }
            finally
            {
                // Runs whether the query succeeded or threw, so the connection opened above is
                // handed back to CerrarConexion.
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return transaction;
        }



    }
}
