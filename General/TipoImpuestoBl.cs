/*
 * Returns the active rows of gen_tipos_impuestos as Value/Text pairs ordered by name, mapped into
 * a list of T inside a Transaction. A query or mapping failure is caught, its text goes to Message
 * and State is not set to Ok, so State, not Result, distinguishes success from failure.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using DAL;
using PPE.Utils;
using MySql.Data.MySqlClient;

namespace BL.General
{
    public class TipoImpuestoBl
    {
        public Transaction ListarOpciones<T>()
        {
            var transaction = new Transaction();
            var conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                // ORDER BY uses the Text alias, so the sort is on Nombre.
                var query = "SELECT Id AS Value, Nombre AS Text " +
                    "FROM gen_tipos_impuestos WHERE Estado = 1 ORDER BY Text";
                var usuarioList = new List<T>();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();
                    using (var reader = cmd.ExecuteReader())
                    {
                        usuarioList = Utils.AutoMapperList<T>(reader);
                    }
                }
                transaction.Result = usuarioList;
                transaction.State = TransactionState.Ok;
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }

            return transaction;
        }
    }
}
