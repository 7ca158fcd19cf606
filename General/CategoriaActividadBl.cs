/*
 * Returns the active rows of gen_categorias_actividades as a List<T> of Value/Text pairs wrapped
 * in a Transaction, in whatever order the database yields, since no ORDER BY is given.
 */
using System;
using System.Collections.Generic;
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;

namespace BL.General
{
    public class CategoriaActividadBl
    {
        public Transaction ListarOpciones<T>()
        {
            Transaction tr = new Transaction();
            MySqlConnection cn = new MySqlConnection();
            try
            {
                cn = AccesoBaseDatos.AbrirConexion();
                string sql = "SELECT Id AS Value, Nombre AS Text FROM gen_categorias_actividades WHERE Estado = 1";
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
                // A fresh Transaction replaces tr only after the read succeeds; on an exception
                // the catch writes only Message, and State is never set to Ok.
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
