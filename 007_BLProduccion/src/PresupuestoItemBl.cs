using BL.Gestion;
using Dal.Core;
using DAL;
using PPE.Utils;

namespace BL.Produccion
{
    public partial class PresupuestoItemBl
    {
        private readonly object _sesion;
        /// <summary>
        /// Session is optional; null is stored unchanged when none is given.
        /// </summary>
        public PresupuestoItemBl(object sesion = null)
        {
            _sesion = sesion;
        }
    }
}
