/*
 * Updates an existing client and its linked companies in one MySQL transaction and returns a
 * Transaction result. Checks on commercial name, legal name and Nit run first, and a match returns
 * only a message. Otherwise the UPDATE runs, then RegistrarEmpresasCliente runs on the same
 * connection and transaction, and the work is committed only when that call does not report Error.
 * Exceptions become the returned message, and the connection is closed on every path.
 */
using MySql.Data.MySqlClient;
using System;
using DAL;
using PPE.Utils;

namespace BL.Gestion
{
    public partial class ClienteBl
    {
        public Transaction Editar(dynamic model)
        {
            // State is set to Ok only on the success path, so early returns and caught exceptions
            // return it as constructed, with just Message filled.
            var respuesta = new Transaction();
            // Created up front so the finally block has a connection to pass to CerrarConexion
            // even if AbrirConexion throws.
            MySqlConnection conn = new MySqlConnection();
            try
            {
                conn = AccesoBaseDatos.AbrirConexion();
                MySqlTransaction trans = conn.BeginTransaction();
                try
                {
                    // Each check receives model.Id along with the value, and a match returns
                    // before any UPDATE is issued.
                    if (ExisteNombreComercial(model.NombreComercial, model.Id)) return respuesta = new Transaction { Message = "Ya existe un Cliente con este Nombre Comercial." };
                
                    if (ExisteRazonSocial(model.NombreLegal, model.Id)) return respuesta = new Transaction { Message = "Ya existe un Cliente con este Nombre Legal." };
                
                    if (ExisteNit(model.Nit, model.Id)) return respuesta = new Transaction { Message = "Ya existe un Cliente con este Nit." };    
                    
                    // FechaAniversario arrives as text, and STR_TO_DATE parses it in
                    // day/month/year order, e.g. 25/12/2020.
                    string query = @"UPDATE ges_clientes set NombreLegal = @NombreLegal,Nit = @Nit,NombreComercial = @NombreComercial ,Telefonos = @Telefonos ,ParCiudadId = @CiudadId, Direccion = @Direccion, FechaAniversario = STR_TO_DATE(@FechaAniversario, '%d/%m/%Y'), CorreoContacto = @CorreoContacto, CorreoGerente = @CorreoGerente WHERE Id = @Id";

                    using (MySqlCommand cmd = conn.CreateCommand())
                    {
                        // Enlisting the command in trans lets the later Rollback undo this UPDATE.
                        cmd.Transaction = trans;
                        cmd.CommandText = query;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@Id", model.Id);
                        cmd.Parameters.AddWithValue("@NombreComercial", model.NombreComercial);
                        cmd.Parameters.AddWithValue("@NombreLegal", model.NombreLegal);
                        cmd.Parameters.AddWithValue("@Nit", model.Nit);
                        cmd.Parameters.AddWithValue("@CiudadId", model.CiudadId);
                        cmd.Parameters.AddWithValue("@Telefonos", model.Telefonos);
                        cmd.Parameters.AddWithValue("@Direccion", model.Direccion);
                        cmd.Parameters.AddWithValue("@FechaAniversario", model.FechaAniversario);
                        cmd.Parameters.AddWithValue("@CorreoContacto", model.CorreoContacto);
                        cmd.Parameters.AddWithValue("@CorreoGerente", model.CorreoGerente);
                        cmd.ExecuteNonQuery();
                    }
                    // Sharing conn and trans ties the company rows to the client update, and the
                    // Id is converted because model is dynamic.
                    var id = RegistrarEmpresasCliente(model, Convert.ToInt64(model.Id), conn, trans);

                    if (id.State == TransactionState.Error)
                    {
                        trans.Rollback();
                        respuesta.Message = id.Message;
                        return respuesta;
                    }

                    respuesta.State = TransactionState.Ok;
                    respuesta.Message = "Transacción finalizada correctamente.";

                    trans.Commit();
                }
                catch (Exception ex)
                {
                    respuesta.Message = ex.Message;
                    trans.Rollback();
                }
            }
            catch (Exception ex)
            {
                // Reached when opening the connection or starting the transaction fails, so there
                // is no transaction to roll back.
                respuesta.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return respuesta;
        }
    }
}
