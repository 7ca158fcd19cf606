/*
 * Keeps an optional session object, late-bound through dynamic, for this partial class.
 */
namespace BL.Produccion
{
    public partial class PresupuestoOrdenCompraBl
    {
        private readonly dynamic _sesion;

        public PresupuestoOrdenCompraBl(object sesion = null)
        {
            _sesion = sesion;
        }
    }
}
