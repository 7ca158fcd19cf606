using System;
using System.Collections;
using System.Reflection;
using MySql.Data.MySqlClient;

namespace DAL
{
    /// <summary>Opens and closes connections to the database named by the setting BL_CONNECTION_STRING.</summary>
    public static class AccesoBaseDatos
    {
        /// <summary>MySql.Data 8.0.19 knows MariaDB's utf8mb3, the charset of the SHOW WARNINGS it reads after a statement that warns, only as utf8.</summary>
        static AccesoBaseDatos()
        {
            var mapa = (IDictionary)typeof(MySqlConnection).Assembly.GetType("MySql.Data.MySqlClient.CharSetMap")
                .GetField("_mapping", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            mapa["utf8mb3"] = mapa["utf8"];
        }

        public static string CadenaConexion =>
            Environment.GetEnvironmentVariable("BL_CONNECTION_STRING")
            ?? "Server=127.0.0.1;Port=3306;Database=bl;Uid=bl;Pwd=bl;SslMode=None;IgnorePrepare=true;CharSet=utf8mb4";

        public static MySqlConnection AbrirConexion()
        {
            var conn = new MySqlConnection(CadenaConexion);
            conn.Open();
            return conn;
        }

        public static void CerrarConexion(MySqlConnection conn)
        {
            conn?.Close();
        }
    }
}
