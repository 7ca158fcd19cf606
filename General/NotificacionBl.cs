/*
 * Provides two person lists, each fetched through ADB.QueryList. Each is returned in a Transaction
 * that carries State Ok and a success message, or only the exception message on failure.
 */
using System;
using PPE.Utils;
using DAL;
namespace BL.General
{
 public class NotificacionBl
 {
          /// <summary>
        /// Método que consulta los datos de los usuarios
        /// </summary>
        /// <returns>Un objeto Transaction que retorna los datos seleccionados</returns>
        public Transaction ListarPersonaEmail<T>()
        {
            Transaction oRetorno = new Transaction();
            try
            {
                // The LEFT JOIN keeps people with no active employee row, whose business email is
                // then NULL. A person is returned only if at least one email is non-null and one
                // is non-empty, so a personal '' with a business 'x' passes, while a NULL personal
                // email with no employee row is dropped.
                string sql = @"SELECT gp.NombreCompleto AS Nombre,gp.Correo AS EmailPersonal,ge.CorreoEmpresarial AS EmailEmpresarial FROM ges_personas gp LEFT JOIN ges_empleados ge ON ge.GesPersonaId = gp.Id AND ge.Estado = 1 WHERE gp.Estado = 1 AND (gp.Correo IS NOT NULL OR ge.CorreoEmpresarial IS NOT NULL) AND (gp.Correo <> '' OR ge.CorreoEmpresarial <> '')";

                oRetorno.Result = ADB.QueryList<T>(sql);
                oRetorno.State = TransactionState.Ok;
                oRetorno.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                oRetorno.Message = ex.Message;
            }

            return oRetorno;
        }
          public Transaction ListarCumpleanios<T>()
        {
            Transaction oRetorno = new Transaction();

            try
            {
                // Compares the month and day of FechaNacimiento with the database server's current
                // date and ignores the year. The inner joins drop anyone without an active
                // ges_empleados row with matching ges_empresas and ges_cargos rows.
                string sql = @"SELECT gp.NombreCompleto AS Nombre,gp.Foto AS Foto,ge1.NombreComercial AS Empresa,gc.Nombre AS Cargo FROM ges_personas gp INNER JOIN ges_empleados ge ON ge.GesPersonaId = gp.Id AND ge.Estado = 1 INNER JOIN ges_empresas ge1 ON ge.GesEmpresaId = ge1.Id INNER JOIN ges_cargos gc ON gc.Id = ge.GesCargoId WHERE MONTH(gp.FechaNacimiento) = MONTH(NOW()) AND DAY(gp.FechaNacimiento) = DAY(NOW()) AND gp.Estado = 1";

                oRetorno.Result = ADB.QueryList<T>(sql);
                oRetorno.State = TransactionState.Ok;
                oRetorno.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                oRetorno.Message = ex.Message;
            }

            return oRetorno;
        }
 }
}
