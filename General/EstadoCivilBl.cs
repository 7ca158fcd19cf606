/*
 * Reads the active rows of gen_estados_civiles as Value/Text pairs into a List<T> and returns
 * them, unsorted, in a Transaction.
 */
using System;
using System.Collections.Generic;
using DAL;
using PPE.Utils;
using MySql.Data.MySqlClient;

namespace BL.General
{
    public class EstadoCivilBl
    {
        public Transaction ListarOpciones<T>()
        {
            Transaction tr = new Transaction();
            // An unopened connection is created first so the finally block has something to pass
            // to CerrarConexion, including when opening fails.
            MySqlConnection cn = new MySqlConnection();
            try
            {
                cn = AccesoBaseDatos.AbrirConexion();
                string sql = "SELECT Id AS Value, Nombre AS Text FROM gen_estados_civiles WHERE Estado = 1";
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
                // Errors do not propagate: the caller gets the exception text in Message and must
                // check State before trusting Result.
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
