/*
 * Fetches the active gen_rh rows as Value/Text pairs into a List<T> and returns them, unsorted, in
 * a Transaction; the single connection is opened at the start of the try block and closed in
 * finally.
 */
using System;
using System.Collections.Generic;
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;

namespace BL.General
{
    public class RHBl
    {
        public Transaction ListarOpciones<T>()
        {
            Transaction tr = new Transaction();
            MySqlConnection cn = new MySqlConnection();
            try
            {
                cn = AccesoBaseDatos.AbrirConexion();
                string sql = "SELECT Id AS Value, Nombre AS Text FROM gen_rh WHERE Estado = 1";
                List<T> result = new List<T>();

                using (MySqlCommand cmd = cn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();

                    using (MySqlDataReader dr = cmd.ExecuteReader())
                    {
                        result = dr.AutoMapperList<T>();
                    }
                }
                tr = new Transaction { State = TransactionState.Ok, Result = result };
            }
            catch (Exception e)
            {
                // Any failure, including a failed connection open, ends here with only Message
                // set, so callers must check State before using Result.
                tr.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cn);
            }
            return tr;
        }


    }
}
