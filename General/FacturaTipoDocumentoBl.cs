/*
 * Returns the active rows of gen_facturas_tipos_documentos as Value/Text pairs ordered by Nombre,
 * read through a connection opened and closed within the call, and wraps them in a Transaction
 * marked Ok; on failure only the exception message is set.
 */
using DAL;
using System;
using System.Collections.Generic;
using PPE.Utils;
using MySql.Data.MySqlClient;
 
 namespace BL.General
 {
  public class FacturaTipoDocumentoBl { 
 
 public Transaction ListarOpciones<T>()
        {
            Transaction oRetorno = new Transaction();
            MySqlConnection cnn = new MySqlConnection();
            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();


                // Estado = 1 restricts the list to active rows, and ORDER BY Nombre sorts them by
                // name.
                string sql = @"SELECT Id AS Value, Nombre AS Text FROM gen_facturas_tipos_documentos WHERE Estado = 1 ORDER BY Nombre ";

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
                // The exception is swallowed here, so callers learn of it only through Message.
                oRetorno.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }

            return oRetorno;
        }
    }
 }
