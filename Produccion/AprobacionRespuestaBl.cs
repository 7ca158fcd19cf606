/*
 * Inserts one approval response row into pro_aprobaciones_respuestas, linking an approval, group,
 * group user and status to the current session user with an observation, and returns whatever
 * DAL.ADB.Insert yields.
 */
using PPE.Utils;
using System;
using System.Linq.Expressions;

namespace BL.Produccion
{
    public class AprobacionRespuestaBl
    {
        /// <summary>
        /// The tr argument is passed unchanged to DAL.ADB.Insert.
        /// </summary>
        public static long? Crear(long aprobacionId, long aprobacionGrupoId, long aprobacionGrupoUsuarioId, long aprobacionStatusId, String observacion, dynamic _sesion, object tr)
        {
            long? res = null;
            try
            {
                var sql = "INSERT INTO pro_aprobaciones_respuestas (ProAprobacionId,ProAprobacionGrupoId,ProAprobacionUsuarioId,GenAprobacionStatusId,GesUsuarioId,Observacion) VALUES (@AprobacionId,@AprobacionGrupoId,@AprobacionUsuarioId,@AprobacionStatusId,@UsuarioId,@Observacion) ";
                // The responding user comes from the dynamic session's Id, resolved at runtime, so
                // a session object without Id throws here.
                var data = new { AprobacionId = aprobacionId, AprobacionGrupoId = aprobacionGrupoId, AprobacionUsuarioId = aprobacionGrupoUsuarioId, AprobacionStatusId = aprobacionStatusId, UsuarioId = _sesion.Id, Observacion = observacion };
                res = DAL.ADB.Insert(sql, data, tr);
            }
            catch (Exception)
            {
                // Rethrows with the original stack trace, so callers never receive a null result
                // for a failed insert.
                throw;
            }
            return res;
        }
    }
}
