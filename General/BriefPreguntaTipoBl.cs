/*
 * Loads the active rows of par_tipos_preguntas_briefs as Value/Text option pairs, sorted by name,
 * and returns them inside a Transaction. One connection is opened, a single query is run and read
 * into a List<T>, and the connection is closed whether or not the query succeeds.
 */
using System;
using System.Collections.Generic;
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;

namespace BL.General
{
    public class BriefPreguntaTipoBl
    {
        public Transaction ListarOpciones<T>()
        {
            Transaction tr = new Transaction();
            // Starting with an unopened connection gives the finally block an object to close even
            // if AbrirConexion throws.
            MySqlConnection cn = new MySqlConnection();
            try
            {
                cn = AccesoBaseDatos.AbrirConexion();
                string sql = "SELECT Id AS Value, Nombre AS Text FROM par_tipos_preguntas_briefs WHERE Estado = 1 ORDER BY Text";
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
                tr.Result = result;
                tr.State = TransactionState.Ok;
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
