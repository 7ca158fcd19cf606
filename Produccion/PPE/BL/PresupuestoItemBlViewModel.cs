using PPE.Utils;

namespace PPE.BL
{
    /// <summary>
    /// Objeto BLViewModel para la clase PresupuestoItemBl
    /// </summary>    
    public class PresupuestoItemBlViewModel
    {
    
        // propiedades y métodos de la clase
        #region Propiedades
        
        public long Id { get; set; }
        /// <summary>
        /// Nothing here checks values; zero or negative quantities and days are stored as given.
        /// </summary>
        public int Cantidad { get; set; }
        public int Dias { get; set; }
        public decimal ValorUnitarioInterno { get; set; }
        /// <summary>
        /// Volumen is a float, unlike the decimal prices, so its values are binary approximations
        /// and may show rounding error.
        /// </summary>
        public float Volumen { get; set; }
        public decimal ValorUnitarioExterno { get; set; }
        public PresupuestoItemBlViewModel() 
        { 
        }
        
        #endregion
    }
}
