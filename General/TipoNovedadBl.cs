/*
 * Loads the active rows of gen_tipos_novedades as Value/Text pairs sorted by Nombre and returns
 * them as a list of T in a Transaction. The connection is opened per call and closed in finally,
 * whether the query succeeds or throws.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using DAL;
using PPE.Utils;
using MySql.Data.MySqlClient;

namespace BL.General
{
    public class TipoNovedadBl
    {
        public Transaction ListarOpciones<T>()
        {
            var transaction = new Transaction();
            var conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                // Only rows with Estado = 1 are listed; the aliases give the reader the column
                // names Value and Text that Utils.AutoMapperList maps from.
                var query = "SELECT Id AS Value, Nombre AS Text " +
                    "FROM gen_tipos_novedades WHERE Estado = 1 ORDER BY Text";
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
