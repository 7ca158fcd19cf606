/*
 * Registers a supplier and links it to companies. It first rejects the request if the commercial
 * name, legal name or Nit already exists. Otherwise it opens a connection and a database
 * transaction, inserts the supplier row, and inserts one link row per company using the new
 * supplier id. It commits only when the last link insert reports affected rows. Any exception ends
 * as the returned Transaction's message.
 */
using System;
using DAL;

using PPE.Utils;

namespace BL.Gestion
{
    public partial class ProveedorBl
    {
        /// <summary>
        /// Crea el proveedor
        /// </summary>
        /// <param name="model">Modelo</param>
        /// <returns>Objeto transacción</returns>
        public Transaction CrearProveedor(dynamic model)
        {
            var transaction = new Transaction();
            // Declared as dynamic null outside the try so the finally block can pass it to
            // CerrarConexion even when a duplicate check returns before a connection is opened.
            dynamic conexion = null;

            try
            {
                // The three duplicate checks run in order and stop at the first match. The
                // returned object carries only the matching message.
                if (ExisteNombreComercial(model.NombreComercial))
                {
                    var transactionError = new Transaction
                    {
                        Message = "Ya existe un proveedor con este Nombre Comercial."
                    };

                    transaction = transactionError;

                    return transactionError;
                }

                if (ExisteNombreLegal(model.NombreLegal))
                {
                    var transactionError = new Transaction
                    {
                        Message = "Ya existe un proveedor con esta Nombre Legal."
                    };

                    transaction = transactionError;

                    return transactionError;
                }

                if (ExisteNit(model.Nit))
                {
                    var transactionError = new Transaction
                    {
                        Message = "Ya existe un proveedor con este Nit."
                    };

                    transaction = transactionError;

                    return transactionError;
                }

                conexion = AccesoBaseDatos.AbrirConexion();

                // The supplier insert and every company link insert share this transaction, so
                // either the whole registration is kept or none of it is.
                dynamic myTrans = conexion.BeginTransaction();

                try
                {
                    long lastInsertedId;

                    using (dynamic command = conexion.CreateCommand())
                    {
                        // FechaConstitucion must be text in day/month/four-digit-year order,
                        // because STR_TO_DATE parses it with that pattern.
                        command.CommandText = $@"INSERT INTO ges_proveedores (NombreComercial, NombreLegal, Nit, Direccion, Telefono, Correo, ParCiudadId, CorreoGerente, FechaConstitucion) VALUES (@NombreComercial, @NombreLegal, @Nit, @Direccion, @Telefono, @Correo, @ParCiudadId, @CorreoGerente, STR_TO_DATE(@FechaConstitucion, '%d/%m/%Y'))";
                        command.Prepare();
                        command.Transaction = myTrans;

                        command.Parameters.AddWithValue("@NombreComercial", model.NombreComercial);
                        command.Parameters.AddWithValue("@NombreLegal", model.NombreLegal);
                        command.Parameters.AddWithValue("@Nit", model.Nit);
                        command.Parameters.AddWithValue("@Direccion", model.Direccion);
                        command.Parameters.AddWithValue("@Telefono", model.Telefono);
                        command.Parameters.AddWithValue("@Correo", model.Correo);
                        command.Parameters.AddWithValue("@ParCiudadId", model.ParCiudadId);
                        command.Parameters.AddWithValue("@CorreoGerente", model.CorreoGerente);
                        command.Parameters.AddWithValue("@FechaConstitucion", model.FechaConstitucion);

                        command.ExecuteNonQuery();

                        // The generated key of the supplier row just inserted becomes
                        // GesProveedorId in every link row below.
                        lastInsertedId = command.LastInsertedId;
                    }

                    // Each loop pass overwrites this value, so after the loop it holds only the
                    // affected-row count of the last link insert. If Empresas is empty, it stays
                    // 0.
                    var inserted = 0;

                    // Empresas
                    foreach (var empresa in model.Empresas)
                    {
                        using (dynamic command1 = conexion.CreateCommand())
                        {
                            // Assigning to typed locals converts the dynamic members up front. A
                            // missing or non-convertible value throws here, which rolls back the
                            // transaction.
                            long empresaId = empresa.EmpresaId;
                            int diaPago = empresa.DiaPago;

                            command1.Transaction = myTrans;
                            command1.CommandText = $@"INSERT INTO ges_empresas_proveedores (DiaPago, GesProveedorId, GesEmpresaId) VALUES (@DiaPago, @ProveedorId, @EmpresaId)";
                            command1.Prepare();

                            command1.Parameters.AddWithValue("@DiaPago", diaPago);
                            command1.Parameters.AddWithValue("@ProveedorId", lastInsertedId);
                            command1.Parameters.AddWithValue("@EmpresaId", empresaId);

                            inserted = command1.ExecuteNonQuery();
                        }
                    }

                    // An empty Empresas list leaves inserted at 0. That rolls back the supplier
                    // insert as well, and State and Message stay as they were created.
                    if (inserted > 0)
                    {
                        myTrans.Commit();

                        transaction.State = TransactionState.Ok;
                        transaction.Message = "Transacción finalizada correctamente.";
                    }
                    else
                    {
                        myTrans.Rollback();
                    }
                }
                catch (Exception)
                {
                    // Undoes both the supplier row and any link rows, then rethrows so the outer
                    // handler can record the message.
                    myTrans.Rollback();
                    throw;
                }
            }
            catch (Exception exception)
            {
                // Failures are reported through the returned object instead of propagating. This
                // also covers runtime binding errors from a model lacking an expected member.
                transaction.Message = exception.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conexion);
            }

            return transaction;
        }
    }
}
