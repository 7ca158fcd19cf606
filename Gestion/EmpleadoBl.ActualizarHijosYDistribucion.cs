/*
 * Replaces an employee's child records and salary distribution rows, and sets the employee's
 * active flag. Each replace method first sets Estado to 0 on every existing row for the employee,
 * then sends the submitted list to a create method. A null or empty list therefore leaves the
 * employee with no rows at Estado 1. Results come back as a Transaction whose Message carries
 * either the create error or the exception text.
 */
using System;
using DAL;
using PPE.Utils;
using MySql.Data.MySqlClient;
using System.Data.Common;

namespace BL.Gestion
{
    public partial class EmpleadoBl
    {

        #region "Relaciones Crear/Actualizar"

        public Transaction ActualizarHijos(long empleadoId, bool registroHijos, dynamic model, dynamic transaccion)
        {
            Transaction tr = new Transaction();

            try
            {
                string r = (registroHijos ? "1" : "0");
                // Eliminar Hijos
                string sql = "UPDATE ges_empleados_hijos SET Estado              =    0 WHERE GesEmpleadoId =    @Id";
                // Runs before the create step so the rows inserted next are not also switched to
                // Estado 0.
                ADB.Update(sql, new { Id = empleadoId }, transaccion);
                // Verificar si ingreso valores desde la vista
                if (model.ListadoHijos != null && model.ListadoHijos.Count > 0)
                {
                    // The whole model goes to CrearHijos, not only ListadoHijos. An Error result
                    // ends the method here, and its message is passed up unchanged.
                    var resp = CrearHijos(empleadoId, model, transaccion) as Transaction;
                    if (resp.State == TransactionState.Error)
                    {
                        tr.Message = resp.Message;
                        tr.State = TransactionState.Error;
                        return tr;
                    }
                }

                tr.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                // Only Message is set here, so State keeps whatever value the new Transaction
                // started with rather than becoming Ok.
                tr.Message = ex.Message;
            }

            return tr;
        }

        public Transaction ActualizarDistribucionSalarial(long empleadoId, bool registroDistribucion, dynamic model, dynamic transaccion)
        {
            Transaction tr = new Transaction();

            try
            {
                string r = (registroDistribucion ? "1" : "0");
                // Eliminar Distribucion
                string sql = "UPDATE ges_empleados_pagos_salariales SET Estado              =    0 WHERE GesEmpleadoId =    @Id";
                ADB.Update(sql, new { Id = empleadoId }, transaccion);
                // Verificar si ingreso valores desde la vista
                if (model.DistribucionSalarial != null && model.DistribucionSalarial.Count > 0)
                {
                    // Unlike the children path, only the DistribucionSalarial list is passed, not
                    // the whole model.
                    var resp = CrearDistribucion(empleadoId, model.DistribucionSalarial, transaccion) as Transaction;
                    if (resp.State == TransactionState.Error)
                    {
                        tr.Message = resp.Message;
                        tr.State = TransactionState.Error;
                        return tr;
                    }
                }

                tr.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }

            return tr;
        }

        #endregion

        #region Cambiar Estado

        public static bool CambiarEstado(long empleadoId, bool estado, MySqlConnection db, MySqlTransaction tr)
        {
            string sql = "UPDATE ges_empleados SET Estado = @Estado " +
                            "WHERE Id = @EmpleadoId";

            using (MySqlCommand cmd = db.CreateCommand())
            {
                // When tr is null, the update runs on the connection alone, outside any
                // transaction.
                if (tr != null) cmd.Transaction = tr;
                cmd.CommandText = sql;
                cmd.Prepare();

                cmd.Parameters.AddWithValue("@EmpleadoId", empleadoId);
                cmd.Parameters.AddWithValue("@Estado", estado);

                // Returns true only when a row matched the Id. An unknown employee yields false,
                // not an exception.
                return cmd.ExecuteNonQuery() > 0;
            }
        }
        #endregion
    }
}
