/*
 * Returns the active rows of gen_sexos as Value/Text option pairs in a List<T> inside a
 * Transaction, in database order; opening, querying and reading share one connection that the
 * finally block closes.
 */
using System;
using System.Collections.Generic;
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;

namespace BL.General
{
    public class SexoBl
    {
        public Transaction ListarOpciones<T>()
        {
            Transaction tr = new Transaction();
            // Initialised unopened so the finally block has a connection to close even when
            // AbrirConexion fails.
            MySqlConnection cn = new MySqlConnection();
            try
            {
                cn = AccesoBaseDatos.AbrirConexion();
                string sql = "SELECT Id AS Value, Nombre AS Text FROM gen_sexos WHERE Estado = 1";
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
                // Exceptions are swallowed here; their text reaches the caller only through
                // Message.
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
