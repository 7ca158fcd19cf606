/*
 * Lists the active rows of gen_impuestos_periocidad_pago as Value/Text pairs ordered by Text,
 * using a connection opened and closed within the call, and returns them in a Transaction that is
 * marked Ok only on success.
 */
using DAL;
using System;
using System.Collections.Generic;
using PPE.Utils;
using MySql.Data.MySqlClient;
 
 namespace BL.General
 {
  public class ImpuestoPeriocidadPagoBl { 
 
 public Transaction ListarOpciones<T>()
        {
            Transaction oRetorno = new Transaction();
            MySqlConnection cnn = new MySqlConnection();
            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();


                // ORDER BY uses the Text alias, so the sort follows pi.Nombre.
                string sql = "SELECT pi.Id AS Value, pi.Nombre AS Text FROM gen_impuestos_periocidad_pago pi WHERE pi.Estado = 1 ORDER BY Text";

                List<T> oLista = new List<T>();
                using (MySqlCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();

                    using (MySqlDataReader dr = cmd.ExecuteReader())
                    {
                        oLista = Utils.AutoMapperList<T>(dr);
                    }
                }

                oRetorno = new Transaction { Result = oLista, State = TransactionState.Ok };
            }
            catch (Exception ex)
            {
                // Failures are reported only through Message; State is not set to Ok on this path.
                oRetorno.Message = ex.Message;
            }
            finally
            {
                // Closes the connection on both the success path and the error path.
                AccesoBaseDatos.CerrarConexion(cnn);
            }

            return oRetorno;
        }
    }
 }
