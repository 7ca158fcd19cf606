using System;
using MySql.Data.MySqlClient;

namespace DAL
{
    /// <summary>Opens and closes connections to the database named by the setting BL_CONNECTION_STRING.</summary>
    public static class AccesoBaseDatos
    {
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
