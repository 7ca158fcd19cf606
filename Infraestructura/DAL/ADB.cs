using System.Collections.Generic;
using Dapper;
using MySql.Data.MySqlClient;
using Utils = PPE.Utils.Utils;

namespace DAL
{
    /// <summary>
    /// Runs SQL whose parameters are an anonymous object's properties. Without a transaction each
    /// call opens its own connection; with one (from GetTransaction) it runs on that transaction's.
    /// </summary>
    public static class ADB
    {
        static T Run<T>(object trx, System.Func<MySqlConnection, MySqlTransaction, T> action)
        {
            if (trx is MySqlTransaction tx)
                return action(tx.Connection, tx);
            using (var conn = AccesoBaseDatos.AbrirConexion())
                return action(conn, null);
        }

        public static T Query<T>(string sql, object param = null, object trx = null) =>
            Run(trx, (conn, tx) => { using (var reader = conn.ExecuteReader(sql, param, tx)) return Utils.AutoMapper<T>(reader); });

        public static List<T> QueryList<T>(string sql, object param = null, object trx = null) =>
            Run(trx, (conn, tx) => { using (var reader = conn.ExecuteReader(sql, param, tx)) return Utils.AutoMapperList<T>(reader); });

        /// <summary>Runs an INSERT and returns the id it generated.</summary>
        public static long? Insert(string sql, object param = null, object trx = null) =>
            Run(trx, (conn, tx) =>
            {
                conn.Execute(sql, param, tx);
                return (long?)conn.ExecuteScalar<long>("SELECT LAST_INSERT_ID()", null, tx);
            });

        /// <summary>Runs an UPDATE (or DELETE) and returns the rows it matched.</summary>
        public static int Update(string sql, object param = null, object trx = null) =>
            Run(trx, (conn, tx) => conn.Execute(sql, param, tx));

        /// <summary>A transaction on a new open connection, handed back as object to the other calls.</summary>
        public static object GetTransaction() => AccesoBaseDatos.AbrirConexion().BeginTransaction();

        public static void Commit(object trx) => End(trx, true);

        public static void Rollback(object trx) => End(trx, false);

        static void End(object trx, bool commit)
        {
            var tx = (MySqlTransaction)trx;
            var conn = tx.Connection;
            // A transaction that a called operation already ended (its connection closed) is left as it is.
            if (conn == null || conn.State != System.Data.ConnectionState.Open)
                return;
            if (commit) tx.Commit(); else tx.Rollback();
            conn.Close();
        }
    }
}
