/*
 * Lists the TipoEstadoLegalizacion codes, 1 to 5, used by the partial LegalizacionBl class.
 */
using DAL;
using BL.Gestion;
using BL.General;
using BL.Produccion;

namespace BL.Produccion {
    public partial class LegalizacionBl {
        public enum TipoEstadoLegalizacion
        {
            Registrado = 1,
            EnAprobacion = 2,
            Aprobado = 3,
            Rechazado = 4,
            Cancelado = 5
        }
    }
}
