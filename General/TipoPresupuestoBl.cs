/*
 * Returns the active rows of gen_presupuestos_tipos as Value/Text pairs via ADB.QueryList, wrapped
 * in a Transaction that is marked Ok only on success.
 */
using System;
using System.Collections.Generic;

using MySql.Data.MySqlClient;
using PPE.Utils;
using DAL;

namespace BL.General
{
    public class TipoPresupuestoBl
    {

        public Transaction ListarOpciones<T>()
        {
            Transaction oRetorno = new Transaction();

            try
            {
                string sql = @"SELECT Id AS Value, Nombre AS Text FROM gen_presupuestos_tipos WHERE Estado = 1";

                List<T> oLista = new List<T>();

                oLista = ADB.QueryList<T>(sql, null);


                oRetorno = new Transaction { Result = oLista, State = TransactionState.Ok };
            }
            catch (Exception ex)
            {
                // Only the exception text reaches the caller, and State is left as initialised.
                oRetorno.Message = ex.Message;
            }

            return oRetorno;
        }
    }
}
