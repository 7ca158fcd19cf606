/*
 * Updates an existing supplier row in ges_proveedores and reports the outcome through a
 * PPE.Utils.Transaction instead of throwing. EditarProveedor first checks that no other supplier
 * already uses the commercial name, legal name or Nit, and returns the first conflict's message
 * without touching the database. Only when all three checks pass does it open a connection, run
 * the UPDATE inside a database transaction and commit.
 */
using System;

using MySql.Data.MySqlClient;
using DAL;

namespace BL.Gestion
{
    public partial class ProveedorBl
    {
        /// <summary>
        /// Reads model dynamically, so its members are resolved at run time; it needs Id, the three
        /// unique fields, the contact fields, ParCiudadId and FechaConstitucion as a day/month/year
        /// string. State is set to Ok only after a commit; every other path carries just a message.
        /// </summary>
        public PPE.Utils.Transaction EditarProveedor(dynamic model)
        {
            var transaction = new PPE.Utils.Transaction();
            // Declared outside the try so the finally block can pass it to CerrarConexion,
            // including on the early returns, when it is still null.
            dynamic getConexion = null;
            try
            {
                // Passing model.Id lets the check skip the supplier being edited, so saving it
                // with its own unchanged name is not a conflict.
                if (ExisteNombreComercial(model.NombreComercial, model.Id) == true)
                {
                    var t = new PPE.Utils.Transaction
                    {
                        Message = "Ya existe un proveedor con este Nombre Comercial."
                    };
                    transaction = t;
                    return t;
                }
                if (ExisteNombreLegal(model.NombreLegal, model.Id) == true)
                {
                    var t = new PPE.Utils.Transaction
                    {
                        Message = "Ya existe un proveedor con esta Nombre Legal."
                    };
                    transaction = t;
                    return t;
                }
                if (ExisteNit(model.Nit, model.Id))
                {
                    var t = new PPE.Utils.Transaction
                    {
                        Message = "Ya existe un proveedor con este Nit."
                    };
                    transaction = t;
                    return t;
                }
                getConexion = AccesoBaseDatos.AbrirConexion();
                dynamic beginTransaction = getConexion.BeginTransaction();

                try
                {
                    // STR_TO_DATE parses FechaConstitucion as day/month/year, so "05/03/2020" is
                    // stored as 5 March 2020.
                    const string guardarConsulta = @"UPDATE ges_proveedores SET NombreComercial = @NombreComercial, NombreLegal = @NombreLegal, Nit = @Nit," +
                                             "Direccion = @Direccion, Telefono = @Telefono, Correo = @Correo, ParCiudadId = @ParCiudadId, CorreoGerente =  @CorreoGerente, FechaConstitucion = STR_TO_DATE(@FechaConstitucion, '%d/%m/%Y') WHERE Id = @Id";
                    dynamic command = getConexion.CreateCommand();
                    using (command)
                    {
                        command.Transaction = beginTransaction;
                        command.CommandText = guardarConsulta;
                        command.Prepare();                        
                        command.Parameters.AddWithValue("@NombreComercial", model.NombreComercial);
                        command.Parameters.AddWithValue("@NombreLegal", model.NombreLegal);
                        command.Parameters.AddWithValue("@Nit", model.Nit);
                        command.Parameters.AddWithValue("@Direccion", model.Direccion);
                        command.Parameters.AddWithValue("@Telefono", model.Telefono);
                        command.Parameters.AddWithValue("@Correo", model.Correo);
                        command.Parameters.AddWithValue("@ParCiudadId", model.ParCiudadId);
                        command.Parameters.AddWithValue("@CorreoGerente", model.CorreoGerente);
                        command.Parameters.AddWithValue("@FechaConstitucion", model.FechaConstitucion);
                        command.Parameters.AddWithValue("@Id", model.Id);
                        command.ExecuteNonQuery();
                    }
                    beginTransaction.Commit();
                    transaction.State = PPE.Utils.TransactionState.Ok;
                    transaction.Message = "Transacción finalizada correctamente.";
                }
                catch (Exception)
                {
                    // Undoes the update, then rethrows so the outer catch copies the error message
                    // into the result.
                    beginTransaction.Rollback();
                    throw;
                }
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(getConexion);
            }
            return transaction;
        }
    }
}
