/*
 * Defines the approval hierarchy kinds as fixed integer codes one through seven, inside the
 * partial business class.
 */
namespace BL.Gestion
{
    using DAL;
    using System.Linq.Expressions;

    public partial class JerarquiaAprobacionBl
    {
        /// <summary>
        /// Numbering starts at 1, so a default zero value names no kind.
        /// </summary>
        public enum JerarquiaAprobacionTipo
        {
            Cotizacion = 1,
            PresupuestoInterno = 2,
            CancelacionPresupuesto = 3,
            Legalizacion = 4,
            FacturaProveedor = 5,
            CierrePresupuesto = 6,
            Anticipos = 7,
        }
    }
}
