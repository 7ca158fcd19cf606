/*
 * Serves gen_facturas_pagos_clientes_tipos in two ways: ListarOpciones returns every active row as
 * Value/Text pairs sorted by Nombre inside a Transaction, and ConsultarSigla returns the Sigla of
 * one row by Id. Each method opens and closes its own connection, so they can be called in any
 * order. ListarOpciones reports failure through the Transaction message, while ConsultarSigla lets
 * the exception reach the caller.
 */
using DAL;
using System;
using System.Collections.Generic;
using PPE.Utils;
using MySql.Data.MySqlClient;
 
 namespace BL.General
 {
  public class FacturaPagoClienteTipoBl { 
 
 public Transaction ListarOpciones<T>()
        {
            Transaction oRetorno = new Transaction();
            MySqlConnection cnn = new MySqlConnection();
            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();


                // Sorted by Nombre so that the options arrive in name order.
                string sql = @"SELECT Id AS Value, Nombre AS Text FROM gen_facturas_pagos_clientes_tipos WHERE Estado = 1 ORDER BY Nombre ";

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
                oRetorno.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }

            return oRetorno;
        }
   public static string ConsultarSigla(long facturaPagoClienteTipoId)
        {
            MySqlConnection cnn = new  MySqlConnection();
            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();

                string Sigla;

                string sql = "SELECT Sigla FROM gen_facturas_pagos_clientes_tipos WHERE Id = @FacturaClienteId ";

                using (MySqlCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@FacturaClienteId", facturaPagoClienteTipoId);
                    using (MySqlDataReader dr = cmd.ExecuteReader())
                    {
                       Sigla = Utils.AutoMapperField<string>(dr, "Sigla");
                    }
                }
                return Sigla;
            }
            catch (Exception)
            {
                // Rethrown so that callers see lookup errors; the finally block still closes the
                // connection.
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cnn);
            }
        }

    }
 }
