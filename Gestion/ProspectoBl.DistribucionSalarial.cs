/*
 * Replaces a prospect's salary distribution. First, every existing row for the prospect in
 * ges_prospectos_pagos_salariales is set to Estado 0. Then each submitted entry is inserted as a
 * new row. Both steps run on the transaction object the caller passes in, so committing or rolling
 * back the combined work is left to the caller. Success or failure is reported through a
 * Transaction result instead of a thrown exception.
 */
using System;
using DAL;
using PPE.Utils;

namespace BL.Gestion
{
    public partial class ProspectoBl
    {
        public Transaction ActualizarDistribucionSalarial(long prospectoId, bool registroDistribucion, dynamic model, dynamic transaccion)
        {
            var result = new Transaction();

            try
            {
                //Se actualizan los datos del empleado
                var estado = registroDistribucion == true ? "1" : "0";
                // All of the prospect's existing rows get Estado 0 whatever registroDistribucion
                // is, so earlier distributions are marked inactive before the new ones are added.
                var db = @"UPDATE ges_prospectos_pagos_salariales SET Estado              =    0 WHERE GesProspectoId =    @Id";
                dynamic actualizarEstado = new { Id = prospectoId };
                var respuestaEstado = ADB.Update(db, actualizarEstado, transaccion);

                // A null or empty list skips the inserts and the method still reports Successful,
                // which leaves the prospect with only deactivated rows.
                if (model.DistribucionSalarial != null && model.DistribucionSalarial.Count > 0)
                {
                    var nuevoRegistro = CrearDistribucion(prospectoId, model.DistribucionSalarial, transaccion) as Transaction;
                    // The insert's failure message is passed up unchanged, and the Estado update
                    // already made stays on the transaction.
                    if (nuevoRegistro.State != TransactionState.Successful)
                    {
                        result.Message = nuevoRegistro.Message;
                        result.State = TransactionState.Unsuccessful;

                        return result;
                    }
                }

                result.State = TransactionState.Successful;
            }
            catch (Exception ex)
            {
                // An exception leaves State at the value a new Transaction starts with (Error)
                // rather than setting it to Unsuccessful.
                result.Message = ex.Message;
            }

            return result;
        }

        public Transaction CrearDistribucion(long prospectoId, dynamic model, dynamic transaccion)
        {

            var result = new Transaction();
            try
            {
                var dbCrearUnidadNegocio = @"INSERT INTO ges_prospectos_pagos_salariales
                        ( GesProspectoId,
                        GesEmpresaId,
                        GesUnidadNegocioId,
                        PorcentajePago,
                        UsuarioId)
                VALUES(@Prospecto,
                        @Empresa,   
                        @UnidadNegocio,   
                        @Porcentaje,
                        @Usuario)";
                // Entries are inserted in list order. Each item needs EmpresaId, UnidadNegocioId
                // and Porcentaje.
                for (var i = 0; i < model.Count; i++)
                {
                    dynamic newDistribucion = new
                    {
                        Prospecto                 = prospectoId,
                        Empresa                   = model[i].EmpresaId,
                        UnidadNegocio             = model[i].UnidadNegocioId,
                        Porcentaje                = model[i].Porcentaje,
                        Usuario                   = _sesion.Id
                    };
                    var respuesta = ADB.Insert(dbCrearUnidadNegocio, newDistribucion, transaccion);
                    // Stops at the first insert that reports zero rows. With three entries where
                    // the second fails, the first row is already inserted on the transaction and
                    // the third is never tried.
                    if (respuesta <= 0)
                    {
                        result = new Transaction()
                        {
                            Message = @"No fue posible registrar la distribución salarial",
                            State = TransactionState.Unsuccessful
                        };
                        return result;
                    }
                }
                result.State = TransactionState.Successful;
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
            }
            return result;
        }
    }
}
