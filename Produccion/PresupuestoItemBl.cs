/*
 * Stores an optional session object as dynamic, so member calls on it bind at runtime.
 */
using BL.Gestion;
using DAL;
using PPE.Utils;

namespace BL.Produccion
{
    public partial class PresupuestoItemBl
    {
        private readonly dynamic _sesion;
        public PresupuestoItemBl(object sesion = null)
        {
            // Omitting the argument leaves the field null.
            _sesion = sesion;
        }
    }
}
