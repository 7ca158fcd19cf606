/*
 * Lists the active rows of gen_tipos_bancos_productos as Value/Text pairs sorted by name and
 * returns them in a Transaction. It first counts the matching rows and runs the select only when
 * that count is above zero, so an empty table yields an empty List<T> with State Ok. Both queries
 * reuse the same from and where fragments on one open connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;

namespace BL.General
{
    public class TipoBancoProductoBl
    {
        public Transaction ConsultarLista<T>()
        {
            Transaction tr = new Transaction();
            MySqlConnection cn = new MySqlConnection();
            try
            {
                cn = AccesoBaseDatos.AbrirConexion();
                string count = "SELECT COUNT(*)";
                string from = "FROM gen_tipos_bancos_productos";
                string where = "WHERE Estado = 1";
                string countSql = $"{count} {from} {where}";
                List<T> result = new List<T>();

                long contador;
                using (MySqlCommand cmd = cn.CreateCommand())
                {
                    cmd.CommandText = countSql;
                    cmd.Prepare();
                    // The COUNT(*) value from ExecuteScalar is turned into text and parsed, so
                    // contador is 0 or more; for example, 3 active rows give 3 and the select
                    // below runs.
                    contador = long.Parse(cmd.ExecuteScalar().ToString());
                }

                if (contador > 0)
                {
                    string select = "SELECT Id AS Value, Nombre AS Text";
                    // MySQL accepts the Text alias from the select list in ORDER BY.
                    string orderBy = "ORDER BY Text";
                    string selectSql = $"{select} {from} {where} {orderBy}";

                    using (MySqlCommand cmd = cn.CreateCommand())
                    {
                        cmd.CommandText = selectSql;
                        cmd.Prepare();

                        using (MySqlDataReader dr = cmd.ExecuteReader())
                        {
                            result = dr.AutoMapperList<T>();
                        }
                    }
                }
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
