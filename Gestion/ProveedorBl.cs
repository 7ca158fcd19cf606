/*
 * Reads suppliers and supplier service types from MySQL and wraps each result in a Transaction
 * carrying the rows, a record count and a state. The supplier query runs through ADB with a count
 * query and a page query that share one FROM/WHERE clause and one parameter object. The
 * service-type list opens its own connection, counts active rows first, and reads them only when
 * that count is positive. Errors are caught and their message put in the Transaction instead of
 * being thrown.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using PPE.Utils;
using DAL;

namespace BL.Gestion
{
    public partial class ProveedorBl
    {
        #region gestion proveedores
        public Transaction ConsultarProveedores<T>(RequestDT request)
        {
            Transaction response = new Transaction();
            String buscar = request.search.value;

            // WHERE 1 = 1 lets the optional search clause start with AND whether or not it is
            // added.
            string sqlselect = " FROM ges_proveedores gp INNER JOIN par_ciudades ci ON gp.ParCiudadId = ci.id " +
                " INNER JOIN par_deptos dep ON dep.id = ci.ParDeptoId " +
                " INNER JOIN par_paises pais ON pais.id = dep.ParPaisId " +
                "WHERE 1 = 1 ";

            string sqlcomplesql = "";

            if (!String.IsNullOrEmpty(buscar))
            {
                // The single @Search parameter is reused across every column, so one text box
                // filters on name, tax id, address, phone, email or any of the three place names.
                sqlselect += " " +
                    "AND (gp.NombreComercial LIKE @Search OR gp.Nit LIKE @Search " +
                    " OR gp.NombreLegal LIKE @Search " +
                    " OR gp.NombreComercial LIKE @Search " +
                    " OR gp.direccion LIKE @Search " +
                    " OR gp.telefono LIKE @Search " +
                    " OR gp.correo LIKE @Search " +
                    " OR dep.Nombre LIKE @Search " +
                    " OR pais.Nombre LIKE @Search " +
                    " OR ci.Nombre LIKE @Search)";
            }

            // TipoProveedor takes the service linked with the highest ges_proveedores_servicios
            // Id, and is NULL when the supplier has none. SqlLimit is appended only here, so
            // paging never reaches the count query.
            string sqlselectsimple = "SELECT DISTINCT gp.Id, gp.Nit, gp.NombreComercial, gp.direccion, gp.telefono, " +
                                     "gp.correo, gp.Estado,  " +
                                     "(SELECT par.Nombre FROM par_proveedores_servicios par " +
                                     " INNER JOIN ges_proveedores_servicios ser ON par.Id = ser.ParProveedorServicioId " +
                                     " WHERE GesProveedorId = gp.Id ORDER BY ser.Id desc Limit 1 " +
                                     " ) AS TipoProveedor " +
                                     sqlselect + " " + sqlcomplesql + " " + request.SqlLimit;


            try
            {
                // For a search of "abc" the value becomes "%abc%", a contains-match; without a
                // search the value is still built but the SQL never references it.
                var param = new { Search = "%" + buscar + "%" };
                String sqlCount = string.Format("{0} {1}", "Select count(*) ", sqlselect);
                // The count uses the filtered clause without the page limit, so RecordsTotal is
                // the number of all matches, not the rows returned.
                int totalRecords = ADB.Query<int>(sqlCount, param);
                List<T> list = ADB.QueryList<T>(sqlselectsimple, param);

                response.State = TransactionState.Ok;
                response.Result = list;
                response.RecordsTotal = totalRecords;
            }
            catch (Exception ex)
            {
                // State is not set to Ok here, so callers can tell a failure apart from an empty
                // result.
                response.Message = ex.Message;
            }

            return response;
        }

        public Transaction ConsultarListaTiposProveedores<T>()
        {
            Transaction response = new Transaction();
            MySqlConnection connection = new MySqlConnection();
            try
            {
                connection = AccesoBaseDatos.AbrirConexion();

                string txtselect = "SELECT Count(*)";
                string txtfrom = "FROM par_proveedores_servicios";
                string txtwhere = "WHERE Estado = 1";

                string sqlcount = txtselect + " " + txtfrom + " " + txtwhere;
                int total;
                List<T> list = new List<T>();

                using (MySqlCommand command = connection.CreateCommand())
                {
                    command.CommandText = sqlcount;
                    total = int.Parse(command.ExecuteScalar().ToString());
                }

                // With no active rows the list query is skipped and an empty list is returned with
                // RecordsTotal 0.
                if (total > 0)
                {
                    // Aliasing Id and Nombre to Value and Text lets AutoMapperList fill a
                    // value/text pair type.
                    txtselect = "SELECT Id AS Value, Nombre AS Text";
                    string txtOrder = "ORDER BY Nombre";
                    string sql = txtselect + " " + txtfrom + " " + txtwhere + " " + txtOrder;

                    using (MySqlCommand command = connection.CreateCommand())
                    {
                        command.CommandText = sql;

                        using (MySqlDataReader dr = command.ExecuteReader())
                        {
                            list = PPE.Utils.Utils.AutoMapperList<T>(dr);
                        }
                    }
                }

                // The response is only replaced on success; on failure the earlier instance keeps
                // just the error message.
                response = new Transaction()
                {
                    Result = list,
                    RecordsTotal = total,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                response.Message = ex.Message;
            }
            finally
            {
                // Runs on success and failure alike, so the connection opened above is always
                // handed back to be closed.
                AccesoBaseDatos.CerrarConexion(connection);
            }
            return response;
        }


        #endregion
    }

}
