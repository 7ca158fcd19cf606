/*
 * Checks and records an individual approver's response on a pro_aprobaciones_grupos_usuarios row.
 */
using System;
using BL.Gestion;
using BL.General;
using DAL;

namespace BL.Produccion {
    public class AprobacionGrupoUsuarioBl {
        public static Boolean ValidarUsuario(long aprobacionGrupoUsuarioId, long usuarioId) {
            Boolean res = false;
            try {
                // This is true only while the row belongs to usuarioId and is still Pendiente, so
                // a user who has already responded fails the check. Estado is not tested.
                var query = "SELECT COUNT(*) FROM pro_aprobaciones_grupos_usuarios WHERE Id = @AprobacionGrupoUsuarioId AND GesUsuarioId = @UsuarioId AND GenAprobacionStatusId = @AprobacionStatusId";
                var param = new { AprobacionGrupoUsuarioId = aprobacionGrupoUsuarioId, UsuarioId = usuarioId, AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode() };
                res = ADB.Query<int>(query, param) > 0;
            } catch (Exception) {
                throw;
            }
            return res;
        }

        public static int? Responder(long aprobacionGrupoUsuarioId, long aprobacionStatusId, string Observacion, object tr) {
            int? res = null;
            try {
                // Takes the response time from the database's NOW(). It does not check that the
                // row is still pending; ValidarUsuario makes that check.
                var query = "UPDATE pro_aprobaciones_grupos_usuarios SET GenAprobacionStatusId = @AprobacionStatusId, Observacion = @Observacion,FechaHoraRespuesta = NOW() WHERE Id = @AprobacionGrupoUsuarioId";
                var param = new { AprobacionGrupoUsuarioId = aprobacionGrupoUsuarioId, AprobacionStatusId = aprobacionStatusId, Observacion = Observacion };
                // Returns whatever ADB.Update returns for this statement.
                res = ADB.Update(query, param, tr);
            } catch (Exception) {
                throw;
            }
            return res;
        }
    }
}
