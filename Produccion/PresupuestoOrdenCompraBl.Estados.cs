/*
 * Nests a five-value state enum for purchase-order budgets inside the partial business class.
 */
using MySql.Data.MySqlClient;







namespace BL.Produccion
{
    public partial class PresupuestoOrdenCompraBl
    {

        #region EnumEstadosPresupuesto
        public enum EstadoPresupuestoOrdenCompra
        {
            /// <summary>
            /// Numbering starts at 1, so the enum's default value 0 matches no named state.
            /// </summary>
            Registrada = 1,
            Cancelada = 2,
            FacturadaPendientePorAprobar= 3,
            Facturada = 4,
            Pagada = 5
        }





        #endregion
    }
}
