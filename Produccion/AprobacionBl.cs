/*
 * Reads and updates approval rows in pro_aprobaciones and their approver groups through ADB, using
 * status codes from AprobacionStatus. The lookups return one nullable value by id and only see
 * rows with Estado = 1. CambiarStatus writes a status inside the caller's tr without that filter.
 * Pending groups are ranked by Orden, so the lowest pending Orden marks the group whose turn it
 * is.
 */
using System;
using BL.Gestion;
using BL.General;
using DAL;

namespace BL.Produccion {
    public class AprobacionBl
    {
        /// <summary>
        /// These codes are stored in the GenAprobacionStatusId columns. Callers pass Pendiente via
        /// GetHashCode(), which for an enum gives its underlying value, 1.
        /// </summary>
        public enum AprobacionStatus
        {
            Pendiente = 1,
            Aprobado = 2,
            Rechazado = 3
        }

        /// <summary>
        /// A derived table of each approval's group whose turn it is: among its active groups still
        /// pending (@AprobacionStatusId), the lowest Orden, then the lowest Id.
        /// </summary>
        public const string GrupoPendienteEnTurno = "(SELECT g.ProAprobacionId, g.Id FROM pro_aprobaciones_grupos g WHERE g.Id = (SELECT g2.Id FROM pro_aprobaciones_grupos g2 WHERE g2.ProAprobacionId = g.ProAprobacionId AND g2.GenAprobacionStatusId = @AprobacionStatusId AND g2.Estado = 1 ORDER BY g2.Orden, g2.Id LIMIT 1))";

        /// <summary>
        /// Finds the approval that an active group row belongs to, using the group's Id.
        /// </summary>
        public static long? ConsultarIdPorAprobacionGrupoId(long aprobacionGrupoId) {
            long? res = null;
            try {
                var query = "SELECT ProAprobacionId FROM pro_aprobaciones_grupos WHERE Id = @AprobacionGrupoId AND Estado = 1";
                var param = new { AprobacionGrupoId = aprobacionGrupoId };
                res = ADB.Query<long?>(query, param);
            } catch (Exception) {
                // Rethrows the exception unchanged, keeping its stack trace. Every method here
                // uses this pattern, so database errors reach the caller as they are.
                throw;
            }
            return res;
        }

        /// <summary>
        /// Returns the ProPresupuestoId column of an active approval row. ConsultarAnticipoId reads
        /// ProAnticipoId from the same row.
        /// </summary>
        public static long? ConsultarPresupuestoId(long aprobacionId)
        {
            long? res = null;
            try
            {
                var query = "SELECT ProPresupuestoId FROM pro_aprobaciones WHERE Id = @AprobacionId AND Estado = 1";
                var param = new { AprobacionId = aprobacionId };
                res = ADB.Query<long?>(query, param);
            }
            catch (Exception)
            {

                throw;
            }
            return res;
        }

        public static int? ConsultarOrdenAprobacionGrupo(long aprobacionId)
        {
            int? res = null;
            try
            {
                // GROUP BY on a single ProAprobacionId yields at most one row, and no row when
                // nothing is pending. Example: groups with Orden 1 approved and Orden 2 and 3
                // pending give 2.
                var query = "SELECT MIN(Orden) AS Orden FROM pro_aprobaciones_grupos WHERE ProAprobacionId = @AprobacionId AND GenAprobacionStatusId = @AprobacionStatusId AND Estado = 1 GROUP BY ProAprobacionId";
                var param = new { AprobacionId = aprobacionId, AprobacionStatusId = AprobacionBl.AprobacionStatus.Pendiente.GetHashCode() };
                res = ADB.Query<int?>(query, param);
            }
            catch (Exception)
            {

                throw;
            }
            return res;
        }

        /// <summary>
        /// Takes the status as a plain long, so callers convert an AprobacionStatus value
        /// themselves. Unlike the reads, the WHERE has no Estado filter.
        /// </summary>
        public static void CambiarStatus(long aprobacionId, long aprobacionStatusId, object tr) {
            try
            {
                var query = "UPDATE pro_aprobaciones SET GenAprobacionStatusId = @AprobacionStatusId WHERE Id = @AprobacionId";
                var param = new { AprobacionStatusId = aprobacionStatusId, AprobacionId = aprobacionId };
                ADB.Update(query, param, tr);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public static long? ConsultarAnticipoId(long aprobacionId)
        {
            long? res = null;
            try
            {
                var query = "SELECT ProAnticipoId FROM pro_aprobaciones WHERE Id = @AprobacionId AND Estado = 1";
                var param = new { AprobacionId = aprobacionId };
                res = ADB.Query<long?>(query, param);
            }
            catch (Exception)
            {
                throw;
            }
            return res;
        }
    }

}
