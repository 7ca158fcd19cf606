using MySql.Data.MySqlClient;
using DAL;
using PPE.Utils;

namespace BL.HorasHombre
{
    public partial class EmpleadoClienteBl
    {
    }
}
