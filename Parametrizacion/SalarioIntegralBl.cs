/*
 * Keeps the par_salarios_integrales table through a searchable paged listing, a lookup by Id, an
 * insert and an update, each reporting its outcome in a Transaction's State, Message and Result.
 * Crear and Editar first call the private year check and return its Transaction unchanged when it
 * reports Error. Exceptions are caught, and their message is copied into the Transaction instead
 * of being rethrown.
 */
using PPE.Utils;
using System;
using MySql.Data.MySqlClient;
using DAL;

namespace BL.Parametrizacion
{
    public class SalarioIntegralBl
    {
        public Transaction Listar<T>(RequestDT request)
        {
            var tr = new Transaction();

            var search = request.search.value;

            // WHERE 1=1 lets the optional filter be appended with AND, and the count query and the
            // page query share this fragment, so RecordsTotal counts every filtered row, not only
            // the returned page.
            var query = $@"FROM par_salarios_integrales WHERE 1=1 ";

            if (!string.IsNullOrEmpty(search))
            {
                // The search text is bound between wildcards, so Anio matches any part of it.
                query = $"{query} {" AND  ( Anio LIKE @Search )"}";
            }

            // Estado 1 reads as 'Activo' and 0 as 'DesActivo', and any other value gives NULL.
            // SqlOrder and SqlLimit are inserted as text from the request.
            var selectQuery = $@"SELECT Id, Periodo, Anio, Valor, CASE Estado WHEN 1 THEN 'Activo' WHEN 0 THEN 'DesActivo' END AS Estado {query} {request.SqlOrder} {request.SqlLimit}";

            try
            {
                // When search is null or empty the value becomes "%%", and it goes unused because
                // the LIKE clause was never added.
                var parms = new { Search = "%" + search + "%" };

                var sqlcount = $"Select count(*)  {query}";

                var totalRow = ADB.Query<int>(sqlcount, parms);

                var data = ADB.QueryList<T>(selectQuery, parms);

                tr.State = TransactionState.Ok;
                tr.Result = data;
                tr.RecordsTotal = totalRow;
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }

            return tr;
        }

        public Transaction ConsultarSalario<T>(long id)
        {
            var tr = new Transaction();

            try
            {
                var query = @"SELECT Id, Anio, periodo, Valor, Estado FROM par_salarios_integrales WHERE Id = @Id";

                var parms = new { Id = id };

                var result = ADB.Query<T>(query, parms);

                // A null result returns without setting State to Ok and without a message.
                if (result == null)
                    return tr;

                tr.Result = result;
                tr.State = TransactionState.Ok;

            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }


            return tr;

        }


        public Transaction Crear(dynamic model)
        {
            var tr = new Transaction();



            // No id is passed, so the check counts only active rows of that year whose Periodo
            // falls before today.
            var verifyResponse = VerificarExistenciaPeriodo(model.Anio);

            if (verifyResponse.State == TransactionState.Error)
            {
                return verifyResponse;
            }


            try
            {
                var query = @"INSERT INTO par_salarios_integrales (Periodo, Anio, Valor, FechaCreacion) VALUES (@Periodo, @Anio, @Valor,  CURDATE())";

                var parms = new
                {
                    Periodo = model.Periodo,
                    Anio = model.Anio,
                    Valor = model.Valor,
                };

                ADB.Insert(query, parms);

                tr.State = TransactionState.Ok;
                tr.Message = "Registro de salario integral realizado con exito";


            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }


            return tr;
        }


        public Transaction Editar(dynamic model)
        {
            var tr = new Transaction();
            try
            {
                // Model.Estado must be a boolean and is stored as 1 or 0.
                var estado = model.Estado ? 1 :0;

                // Passing the Id makes the check skip this row, so an edit does not clash with
                // itself.
                var verifyResponse = VerificarExistenciaPeriodo(model.Anio, model.Id);

                if (verifyResponse.State == TransactionState.Error)
                {
                    return verifyResponse;
                }


                // Only Valor and Estado change, and Periodo and Anio keep their stored values even
                // though Anio drives the check above.
                var query = @"UPDATE par_salarios_integrales SET Valor = @Valor, Estado = @Estado WHERE id = @Id";

                var parms = new { Id = model.Id, Valor = model.Valor, Estado = estado };

                var result = ADB.Update(query, parms);

                // Zero reported rows ends with the failure message and no Ok state.
                if (result > 0)
                {
                    tr.Message = "Edición del salario integral del periodo " + model.Periodo + " realizado con exito";
                    tr.State = TransactionState.Ok;
                }
                else
                {
                    tr.Message = "No fue posible actualizar el salario integral para el periodo " + model.Periodo;
                }
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }

            return tr;
        }




        /// <summary>
        /// Counts active rows with the given year, and any count above zero returns Error with the
        /// duplicate message. With a nonzero id that row is excluded, and with id 0 only rows whose
        /// Periodo, parsed as day/month/year, falls before today are counted.
        /// </summary>
        private Transaction VerificarExistenciaPeriodo(string anio, long id = 0)
        {
            var tr = new Transaction();

            var query = $@"SELECT Count(*) FROM par_salarios_integrales WHERE Estado = 1 AND Anio = @Anio";

            if (id != 0)
            {
                query = $"{query} { " AND ID <> @Id" }";
            }
            else
            {
                query = $"{query} { " AND STR_TO_DATE(Periodo, '%d/%m/%Y') < CURDATE()" }";
            }

            try
            {
                // Id is bound even when it is 0, and then the query has no @Id placeholder to use
                // it.
                var parms = new { Anio = anio, Id = id };

                var result = ADB.Query<int>(query, parms);

                if (result > 0)
                {
                    tr.Message = "Ya fue registrado un salario para ese periodo de tiempo";
                    tr.State = TransactionState.Error;
                }
                else
                {
                    tr.State = TransactionState.Ok;
                }

            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }

            return tr;
        }
    }
}
