using MySql.Data.MySqlClient;
using DAL;
using MIDANIX.Utils;

namespace BL.HorasHombre
{
    public partial class EmpleadoClienteBl
    {
    }
}
