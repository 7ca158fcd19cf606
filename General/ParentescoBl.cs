/*
 * Returns the active rows of gen_parentescos as Value/Text pairs via ADB.QueryList, wrapped in a
 * Transaction marked Ok; on failure only the exception message is set.
 */
using System;
using System.Collections.Generic;

using MySql.Data.MySqlClient;
using DAL;
using PPE.Utils;

namespace BL.General
{
   public class ParentescoBl
    {

       public Transaction ListarOpciones<T>()
        {
            Transaction oRetorno = new Transaction();

            try
            {
                string sql = @"SELECT Id AS Value, Nombre AS Text FROM gen_parentescos WHERE Estado = 1";

                // No parameter object is passed because the query has no placeholders.
                List<T> oLista = ADB.QueryList<T>(sql);


                oRetorno = new Transaction { Result = oLista, State = TransactionState.Ok };
            }
            catch (Exception ex)
            {
                oRetorno.Message = ex.Message;
            }

            return oRetorno;
        }
    }
}
