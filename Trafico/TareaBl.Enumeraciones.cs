/*
 * Numeric codes for task states, assignment roles and creation origin, each enum starting at one.
 */
using PPE.Utils;
using DAL;
using MySql.Data.MySqlClient;

namespace BL.Trafico
{
    public partial class TareaBl
    {
        #region Procedimientos

        public enum TareaEstado
        {
            /// <summary>
            /// Later members count on from one: Contestada is 2, Finalizada 3, Cancelada 4.
            /// </summary>
            SinResponder = 1,
            Contestada,
            Finalizada,
            Cancelada
        }
        public enum TareaTipoAsignacion
        {
            Responsable = 1,
            Asignado
        }
        public enum TareaTipoCreacion
        {
            PorMi = 1,
            PorOtros
        }
        #endregion
    }
}
