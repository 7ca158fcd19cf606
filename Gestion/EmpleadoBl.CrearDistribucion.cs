/*
 * Inserts one salary-distribution row per entry of the model for the given employee, all within
 * the caller's transaction, and reports the outcome in a Transaction. The loop stops at the first
 * insert that returns zero or less and returns a failure message. An exception is caught and its
 * message stored without setting State.
 */
using System;
using DAL;
using PPE.Utils;

namespace BL.Gestion
{
    public partial class EmpleadoBl
    {
        /// <summary>
        /// An empty model inserts nothing and still returns Succeeded.
        /// </summary>
        public Transaction CrearDistribucion(Int64 empleadoId, dynamic model, dynamic transaccion)
        {
            var result = new Transaction();
            try
            {
                var query =
@"INSERT INTO ges_empleados_pagos_salariales 
    ( GesEmpleadoId, GesEmpresaId, GesUnidadNegocioId, PorcentajePago, UsuarioId) VALUES
    (@Empleado, @Empresa, @UnidadNegocio, @Porcentaje, @Usuario)";

                var count = model.Count;
                int i = 0;

                while (i < count)
                {
                    Int64 empleado = empleadoId;
                    dynamic empresa = model[i].EmpresaId;
                    dynamic unidad = model[i].UnidadNegocioId;
                    dynamic porcentaje = model[i].Porcentaje;
                    // Every row records the current session's user, not a value from the model.
                    dynamic usuario = _sesion.Id;


                    dynamic o;
                    var parameters = new Parametros<Int64, dynamic, dynamic, dynamic, dynamic>(empleado, empresa, unidad, porcentaje, usuario);

                    // Rows inserted before a failure stay in the caller's transaction, so
                    // committing or rolling back is left to the caller.
                    o = ADB.Insert(query, parameters, transaccion);

                    if (o <= 0)
                    {
                        result = new Transaction() { Message = "No fue posible registrar la distribución salarial", State = TransactionState.Failed };
                        return result;
                    }

                    i++;
                }

                result.State = TransactionState.Succeeded;
            }
            catch (Exception exception)
            {
                result.Message = exception.Message;
            }
            return result;
        }
    }
}
