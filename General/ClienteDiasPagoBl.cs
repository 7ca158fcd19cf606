/*
 * Reads the active rows of gen_tipos_regimen as Value/Text pairs sorted by name, maps them into a
 * list of T and wraps that list in a Transaction. The connection is opened and closed inside the
 * one call, and failures are reported through the Transaction's Message instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using DAL;
using PPE.Utils;
using MySql.Data.MySqlClient;

namespace BL.General
{
    public class ClienteDiasPagoBl
    {
        public Transaction ListarOpciones<T>()
        {
            var transaction = new Transaction();
            // Starts as an unopened instance so that, if AbrirConexion throws, the finally block
            // passes this instance to CerrarConexion rather than null.
            var conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                var query = "SELECT Id AS Value, Nombre AS Text " +
                    "FROM gen_tipos_regimen WHERE Estado = 1 ORDER BY Text";
                var lista = new List<T>();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();
                    using (var reader = cmd.ExecuteReader())
                    {
                        lista = Utils.AutoMapperList<T>(reader);
                    }
                }
                transaction.Result = lista;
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
