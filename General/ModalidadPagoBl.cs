/*
 * Lists the active rows of gen_modalidades_pago as unsorted Value/Text pairs in a List<T> returned
 * through a Transaction; the connection is closed in the finally block whatever happens.
 */
using System;
using System.Collections.Generic;
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;

namespace BL.General
{
    public class ModalidadPagoBl
    {
        public Transaction ListarOpciones<T>()
        {
            Transaction tr = new Transaction();
            // Created unopened so CerrarConexion receives a non-null connection if opening throws.
            MySqlConnection cn = new MySqlConnection();
            try
            {
                cn = AccesoBaseDatos.AbrirConexion();
                string sql = "SELECT Id AS Value, Nombre AS Text FROM gen_modalidades_pago WHERE Estado = 1";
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
                // Result and State Ok are set together only once the reader has been fully
                // consumed; failures leave just Message filled in.
                tr = new Transaction { State = TransactionState.Ok, Result = result };
            }
            catch (Exception e)
            {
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
