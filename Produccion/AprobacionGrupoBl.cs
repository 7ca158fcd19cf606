/*
 * Navigates and updates approver groups: it maps a group-user row to its group, finds the next
 * pending group of the same approval, and writes a group's status. The next-group lookup ranks
 * siblings by Orden and then Id within one ProAprobacionId, the same ordering
 * GrupoPendienteEnTurno uses.
 */
using System;
using BL.Gestion;
using BL.General;
using DAL;

namespace BL.Produccion
{
    public class AprobacionGrupoBl {
        /// <summary>
        /// Returns the group of an active group-user row.
        /// </summary>
        public static long? ConsultarIdPorAprobacionGrupoUsuarioId(long aprobacionGrupoUsuarioId) {
            long? res = null;
            try {
                var query = "SELECT ProAprobacionGrupoId FROM pro_aprobaciones_grupos_usuarios WHERE Id = @AprobacionGrupoUsuarioId AND Estado = 1";
                var param = new { AprobacionGrupoUsuarioId = aprobacionGrupoUsuarioId };
                res = ADB.Query<long?>(query, param);
            } catch (Exception) {
                throw;
            }
            return res;
        }

        public static long? ConsultarAprobacionGrupoIdSiguientePendienteAprobacion(long aprobacionGrupoId)
        {
            long? res = null;
            try
            {
                // The pending group ahead with the lowest Orden (then Id) is the next in turn.
                // Null when no later group is pending.
                var query = "SELECT pag.Id FROM pro_aprobaciones_grupos pag INNER JOIN pro_aprobaciones_grupos pag2 ON pag2.Id = @AprobacionGrupoId AND pag.ProAprobacionId = pag2.ProAprobacionId AND pag.Orden > pag2.Orden WHERE pag.GenAprobacionStatusId = @AprobacionStatusId AND pag.Estado = 1 ORDER BY pag.Orden, pag.Id LIMIT 1";
                var param = new { AprobacionGrupoId = aprobacionGrupoId, AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode() };
                res = ADB.Query<long?>(query, param);
            }
            catch (Exception)
            {
                throw;
            }
            return res;
        }

        public static void CambiarStatus(long aprobacionGrupoId, long aprobacionStatusId, object tr)
        {
            try
            {
                // Like AprobacionBl.CambiarStatus, this update has no Estado filter.
                var query = "UPDATE pro_aprobaciones_grupos SET GenAprobacionStatusId = @AprobacionStatusId WHERE Id = @AprobacionGrupoId";
                var param = new { AprobacionGrupoId = aprobacionGrupoId, AprobacionStatusId = aprobacionStatusId };
                ADB.Update(query, param, tr);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
