/*
 * Returns the active rows of gen_presupuestos_clasificaciones as Value/Text pairs for a selection
 * list, wrapped in a Transaction whose State is set to Ok only when the query succeeds.
 */
using System;
using System.Collections.Generic;

using MySql.Data.MySqlClient;
using DAL;
using PPE.Utils;

namespace BL.General
{
    public class ClasificacionPresupuestoBl
    {
        public Transaction ListarOpciones<T>()
        {
            Transaction oRetorno = new Transaction();

            try
            {
                string sql = @"SELECT Id AS Value, Nombre AS Text FROM gen_presupuestos_clasificaciones WHERE Estado = 1";

                List<T> oLista = new List<T>();

                oLista = ADB.QueryList<T>(sql, null);


                oRetorno = new Transaction { Result = oLista, State = TransactionState.Ok };
            }
            catch (Exception ex)
            {
                // Only the exception text is kept, and State stays whatever the new Transaction
                // started with.
                oRetorno.Message = ex.Message;
            }

            return oRetorno;
        }
    }
}
