/*
 * Builds Value/Text option lists for a caller-chosen type T from two tables: active document
 * types, and active work-order states with a Selected flag on the state whose Sigla matches the
 * argument. Each method opens its own connection, runs one query, maps the reader through
 * Utils.AutoMapperList and returns a Transaction. Exceptions become the Transaction's Message, and
 * the connection is closed in finally.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using DAL;
using PPE.Utils;
using MySql.Data.MySqlClient;

namespace BL.General
{
    public class TipoDocumentoBl
    {
        public Transaction ListarOpciones<T>()
        {
            var transaction = new Transaction();
            var conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                var query = "SELECT Id AS Value, Nombre AS Text " +
                    "FROM par_tipos_documento WHERE Estado = 1";
                var ocurrenciaList = new List<T>();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();
                    using (var reader = cmd.ExecuteReader())
                    {
                        ocurrenciaList = Utils.AutoMapperList<T>(reader);
                    }
                }
                // A fresh Transaction replaces the first one only on success; on failure the first
                // instance, with only Message set, is returned.
                transaction = new Transaction
                {
                    Result = ocurrenciaList,
                    State = TransactionState.Ok
                };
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

        public Transaction Estado<T>(string sigla)
        {
            var transaction = new Transaction();
            var conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                var query = "SELECT Id as Value," +
                            "Nombre AS Text," +
                            "CASE WHEN Sigla = @Sigla THEN 1 ELSE 0 END AS Selected " +
                            "FROM gen_estados_ordenes_trabajo " +
                            "WHERE Estado = 1";
                var listaOcurrencias = new List<T>();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Sigla", sigla);
                    using (var reader = cmd.ExecuteReader())
                    {
                        listaOcurrencias = Utils.AutoMapperList<T>(reader);
                    }
                }

                transaction.Result = listaOcurrencias;
                // State becomes Ok only after the query and mapping have finished; the catch
                // leaves it untouched.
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
