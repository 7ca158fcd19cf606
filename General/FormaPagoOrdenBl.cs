/*
 * Builds the list of active gen_ordenes_formas_pagos rows with two queries on one connection: a
 * COUNT, then, only if that count is above zero, a Value/Text SELECT ordered by Text and mapped to
 * T. Both statements reuse the same FROM and WHERE fragments, so they apply the same filter. The
 * result, empty or not, is returned in a Transaction marked Ok, and errors leave only the message.
 */
using DAL;
using System;
using System.Collections.Generic;
using PPE.Utils;
using MySql.Data.MySqlClient;

namespace BL.General
{
    public class FormaPagoOrdenBl
    {
        /// <summary>
        /// Método que ejecuta el proceso de consulta de la lista de formas de pago de ordenes en la tabla gen_ordenes_formas_pagos
        /// </summary>
        /// <returns>Un objeto Transaction con la lista de formas de pago activas</returns>
        public Transaction ConsultarListaFormaPagoOrden<T>()
        {
            Transaction oRetorno = new Transaction();
            MySqlConnection cnn = new MySqlConnection();
            try
            {
                cnn = AccesoBaseDatos.AbrirConexion();

                string sqlCountFormaPagoOrden = "SELECT COUNT(*)";
                string sqlFromFormaPagoOrden = "FROM gen_ordenes_formas_pagos";
                string sqlWhereFormaPagoOrden = "WHERE Estado = 1";
                // The fragments are joined with single spaces, e.g. "SELECT COUNT(*) FROM
                // gen_ordenes_formas_pagos WHERE Estado = 1"; the separators are needed because no
                // fragment carries its own.
                string sqlQuerytFormFormaPagoOrden = sqlCountFormaPagoOrden + " " + sqlFromFormaPagoOrden + " " + sqlWhereFormaPagoOrden;

                List<T> oLista = new List<T>();

                long cantidadRegistros;
                using (MySqlCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sqlQuerytFormFormaPagoOrden;
                    cmd.Prepare();

                    // ExecuteScalar returns the count as an object, which is converted to long
                    // through its string form.
                    cantidadRegistros = long.Parse(cmd.ExecuteScalar().ToString());
                }

                // With 3 active rows the list query runs; with 0 it is skipped and oLista stays
                // the empty list created above, which is still returned with State Ok.
                if (cantidadRegistros > 0)
                {
                    string sqlSelectFormaPagoOrden = "SELECT Id AS Value, Nombre AS Text";
                    string sqlOrderByFormaPagoOrden = "ORDER BY Text";
                    string sqlQueryFormaPagoOrden = sqlSelectFormaPagoOrden + " " + sqlFromFormaPagoOrden + " " + sqlWhereFormaPagoOrden + " " + sqlOrderByFormaPagoOrden;

                    using (MySqlCommand cmd = cnn.CreateCommand())
                    {
                        cmd.CommandText = sqlQueryFormaPagoOrden;
                        cmd.Prepare();

                        using (MySqlDataReader dr = cmd.ExecuteReader())
                        {
                            oLista = Utils.AutoMapperList<T>(dr);
                        }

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



    }
}
