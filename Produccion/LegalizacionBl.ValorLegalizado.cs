using System;
using DAL;

namespace BL.Produccion
{
    public partial class LegalizacionBl
    {

        #region GUARDADO

        /// <summary>
        /// Descrption. Esta funcion que se emplea para guardar una nueva version de una legalizacion a partir de su ultima version.
        /// </summary>
        /// <param name="legalizacionId"></param>
        /// <param name="sesion"></param>
        /// <param name="tr"></param>
        /// <returns></returns>
        public static Int64? CrearNuevaVersionLegalizacion(Int64 legalizacionId, object sesion, object tr)
        {
            Int64? crud = null;
            try
            {
                //Insertar en la version actual
                var query = " INSERT INTO pro_presupuestos_legalizaciones_versiones " +
                            "(ProPresupuestoLegalizacionId, " +
                            "ProPresupuestoAnticipoId, " +
                            "Version, " +
                            "GenLegalizacionEstadoId, " +
                            "TotalValor, " +
                            "TotalImpuestos, " +
                            "Total, " +
                            "GesUsuarioId, " +
                            "ObservacionAprobacion, " +
                            "Estado," +
                            "UsuarioId )" +
                                " SELECT " +
                                " version.ProPresupuestoLegalizacionId, " +
                                " version.ProPresupuestoAnticipoId, " +
                                " (version.Version + 1), " +
                                " version.GenLegalizacionEstadoId, " +
                                " version.TotalValor, " +
                                " version.TotalImpuestos, " +
                                " version.Total, " +
                                " version.GesUsuarioId, " +
                                " version.ObservacionAprobacion, " +
                                " version.Estado, " +
                                " version.UsuarioId " +
                                " FROM pro_presupuestos_legalizaciones_versiones version " +
                                " WHERE version.ProPresupuestoLegalizacionId = @ProLegalizacionId " +
                                " ORDER BY version.Version DESC LIMIT 1";
                var parametros = new { ProLegalizacionId = legalizacionId };
                //Guardar nueva version
                crud = ADB.Insert(query, parametros, tr);
            }
            catch (Exception)
            {
                // A bare throw rethrows with the original stack trace. The caller sees the
                // data-access error unchanged and can roll back its transaction.
                throw;
            }
            return crud;
        }
        /// <summary>
        /// Description. Metodo que se emplea para modificar el estado de la precedente ultima version de una legalizacion.
        /// Luego de crear una nueva versión de una legalización, y al no ser la ultima versión, es necesario cambiar el estado
        /// de la precedente ultima version a Reemplazado o Inactiva
        /// </summary>
        /// <param name="legalizacionId"></param>
        /// <param name="legalizacionEstado"></param>
        /// <param name="sesion"></param>
        /// <param name="tr"></param>
        /// <returns></returns>
        public static Int64? CambiarEstadoVersionLegalizacion(Int64 legalizacionId, TipoEstadoLegalizacion legalizacionEstado, object sesion, object tr)
        {
            Int64? crud = null;
            try
            {
                // The WHERE clause matches a version row's own Id, not the settlement id. The
                // argument must be a version id, even though it is named legalizacionId.
                var query = "UPDATE pro_presupuestos_legalizaciones_versiones SET " +
                            "GenLegalizacionEstadoId = @GenLegalizacionEstadoId " +
                            "WHERE Id = @LegalizacionId";
                // The state is stored as the enum's GetHashCode(). For an int-backed enum, this
                // equals its numeric value, so the column receives the enum's number.
                var parametros = new { GenLegalizacionEstadoId = legalizacionEstado.GetHashCode(), LegalizacionId = legalizacionId };
                crud = ADB.Update(query, parametros, tr);
            }
            catch (Exception)
            {
                throw;
            }
            return crud;
        }
        /// <summary>
        /// Description. Metodo que se emplea para cambiar la version actual y como final de una legalizacion
        /// </summary>
        /// <param name="legalizacionId"></param>
        /// <param name="legalizacionVersionId"></param>
        /// <param name="sesion"></param>
        /// <param name="tr"></param>
        /// <returns></returns>
        public static Int64? CambairVersionAntualLegalizacion(Int64 legalizacionId, Int64 legalizacionVersionId, object sesion, object tr)
        {
            Int64? crud = null;
            try
            {
                // This points the settlement's header row at the given version. Call it after that
                // version row exists, in the same transaction, so the header never refers to a
                // missing version.
                var query = "UPDATE pro_presupuestos_legalizaciones SET " +
                            "ProPresupuestoLegalizacionVersionId = @ProPresupuestoLegalizacionVersionId " +
                            "WHERE Id = @LegalizacionId";
                var parametros = new { ProPresupuestoLegalizacionVersionId = legalizacionVersionId, LegalizacionId = legalizacionId };
                crud = ADB.Update(query, parametros, tr);
            }
            catch (Exception)
            {
                throw;
            }
            return crud;
        }
        /// <summary>
        /// Description. Esta metodo que se permite ajustar el valor total de lo legalizado a un anticipo
        /// Esta suma se realiza agregando el total de la legalizacion al valor ya legalizado del anticipo
        /// </summary>
        /// <param name="anticipoId"></param>
        /// <param name="legalizacionId"></param>
        /// <param name="sesion"></param>
        /// <param name="tr"></param>
        /// <returns></returns>
        public static Int64? ActualizarValoresLegalizadoAnticipo(Int64 anticipoId, Int64 legalizacionId, object sesion, object tr)
        {
            Int64? crud = null;
            try
            {
                var query = "SELECT pp.ValorLegalizado FROM pro_presupuestos_anticipos pp WHERE pp.Id = @AnticipoId FOR UPDATE ";
                var parametros = new { AnticipoId = anticipoId };
                // The settled amount and the settlement total are read by id inside the transaction,
                // with the advance row locked. The update below writes their sum back to the advance row.
                var consulta = ADB.Query<decimal>(query, parametros, tr);

                var query2 = "SELECT pp.Total FROM pro_presupuestos_legalizaciones pp WHERE pp.Id = @LegalizacionId ";
                var parametros2 = new { LegalizacionId = legalizacionId };
                var consulta2 = ADB.Query<decimal>(query2, parametros2, tr);

                var query3 = "UPDATE pro_presupuestos_anticipos SET " +
                            "ValorLegalizado = @ValorLegalizado " +
                             "WHERE Id = @AnticipoId";
                // The new amount adds to the stored one rather than replacing it. If the advance
                // has 100 settled and the settlement total is 40, 140 is written. Each call adds
                // the total again, so call it once per settlement.
                var parametros3 = new { AnticipoId = anticipoId, ValorLegalizado = consulta + consulta2 };
                crud = ADB.Update(query3, parametros3, tr);
            }
            catch (Exception)
            {
                throw;
            }
            return crud;
        }

        #endregion GUARDADO
    }
}
