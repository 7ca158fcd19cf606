/*
 * Reads and updates the link rows between a company and its suppliers in MySQL, and wraps each
 * outcome in a Transaction. On success the Transaction's State is Ok; when an exception is caught,
 * only Message is set, to the exception text. Each public method opens its own connection through
 * AccesoBaseDatos and maps reader rows onto caller-supplied types with Utils.AutoMapper or
 * AutoMapperList. The paged listing counts the matching suppliers first, then fetches one page,
 * then runs one further query per supplier to attach its active services.
 */
using System;
using System.Collections.Generic;
using DAL;
using PPE.Utils;
using MySql.Data.MySqlClient;

namespace BL.Gestion
{
    /// <summary>
    /// Has no fields, so calls share no state beyond the database itself.
    /// </summary>
    public class EmpresaProveedorBl
    {
        /// <summary>
        /// T is the row type for a supplier and L the row type for a service name. T is reached
        /// through dynamic, so at runtime it needs a readable ProveedorId and a settable Servicios.
        /// RecordsTotal is the filtered count of suppliers, not the page size.
        /// </summary>
        public Transaction ConsultarEmpresaProveedores<T,L>(long empresaId, RequestDT request)
        {
            Transaction transaction = new Transaction();
            // Starts as an unopened connection so the finally block still has a non-null value to
            // close if AbrirConexion throws.
            var con = new MySqlConnection();
            try
            {
                con = AccesoBaseDatos.AbrirConexion();
                var queryCount = " SELECT COUNT(DISTINCT pro.Id)";
                var queryBase = " FROM ges_proveedores pro "+
                                " INNER JOIN ges_empresas_proveedores emp ON pro.Id = emp.GesProveedorId ";
                var whereQuery = " WHERE emp.GesEmpresaId = @EmpresaId ";
                // A null search value adds no LIKE filter. A value such as "abc" becomes the
                // pattern "%abc%", which matches any NombreComercial that contains abc.
                var strSearch = request.search.value;
                if (strSearch != null)
                    whereQuery +=" AND ( pro.NombreComercial LIKE @search )";

                // The count reuses the same FROM and WHERE text as the page query, so the total
                // respects the company and search filters but ignores paging.
                var queryCountAll = queryCount + " " + queryBase + " " + whereQuery;

                int totalRecords;

                using (var cmdCountAll = con.CreateCommand())
                {
                    cmdCountAll.CommandText = queryCountAll;
                    cmdCountAll.Prepare();

                    cmdCountAll.Parameters.AddWithValue("@search", "%" + strSearch + "%");
                    cmdCountAll.Parameters.AddWithValue("@EmpresaId", empresaId);

                    totalRecords = Convert.ToInt32(cmdCountAll.ExecuteScalar());
                }

                var lst = new List<T>();

                // With a count of zero, both the page query and the service queries are skipped
                // and an empty list is returned.
                if (totalRecords > 0)
                {
                    var querySelect = "SELECT emp.Id AS Id, pro.NombreComercial AS Nombre, pro.Direccion AS Direccion, " +
                                      "pro.Telefono AS Telefono, pro.Correo AS Email, pro.Nit AS Nit, emp.Estado AS Estado, emp.GesProveedorId AS ProveedorId,emp.GesEmpresaId AS EmpresaId ";

                    // SqlOrder and SqlLimit are appended as text after the WHERE clause. They must
                    // therefore be complete ORDER BY and LIMIT clauses, or empty.
                    var orderQuery = request.SqlOrder;

                    var queryLimit = request.SqlLimit;

                    var queryMain = querySelect + " " + queryBase + " " + whereQuery + " " + orderQuery + " " + queryLimit;

                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText = queryMain;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@search", "%" + strSearch + "%");
                        cmd.Parameters.AddWithValue("@EmpresaId", empresaId);
                        using (var queryRegistros = cmd.ExecuteReader())
                        {
                            // Maps the columns by their aliases. Id is the link row's Id, and
                            // ProveedorId is the supplier's own Id.
                            lst = Utils.AutoMapperList<T>(queryRegistros);
                        }
                    }
                    //adicionar servicio a cada proveedor
                    var serviciosProveedor = new List<L>();
                    // One extra query runs per supplier on the page, so a page of 10 costs 10
                    // further round trips on the same open connection.
                    foreach (dynamic proveedor in lst)
                    {
                        // Returns only services whose link has Estado = 1, and only their names.
                        var querySelectServcicio = " SELECT par.Nombre as Nombre" +
                                                   " FROM ges_proveedores_servicios ser " +
                                                   " INNER JOIN " +
                                                   " par_proveedores_servicios par ON ser.ParProveedorServicioId = par.Id " +
                                                   "WHERE ser.GesProveedorId = @ProveedorId AND ser.Estado = 1";

                        using (var cmdServcios = con.CreateCommand())
                        {
                            cmdServcios.CommandText = querySelectServcicio;
                            cmdServcios.Prepare();
                            // Looks up services by the supplier Id (GesProveedorId), not by the
                            // link row Id held in Id.
                            cmdServcios.Parameters.AddWithValue("@ProveedorId",proveedor.ProveedorId);
                            using (var rServicios = cmdServcios.ExecuteReader())
                            {
                                serviciosProveedor = Utils.AutoMapperList<L>(rServicios);
                            }
                        }
                        // serviciosProveedor is reassigned on every pass, so each supplier
                        // receives its own list rather than a shared one.
                        proveedor.Servicios = serviciosProveedor;
                    }

                    
                }

                // The Transaction is replaced only after every query has succeeded. On an
                // exception, the initial Transaction is returned with only Message set.
                transaction = new Transaction
                {
                    Result = lst,
                    RecordsTotal = totalRecords,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con); 
            }
            return transaction;
        }

        /// <summary>
        /// id is the Id of the company–supplier link row, not the supplier Id. true is stored as 1
        /// and false as 0.
        /// </summary>
        public Transaction CambiarEstadoEmpresaProveedorPorId(long id, bool estado)
        {
            Transaction transaction = new Transaction();
            var con = new MySqlConnection();
            try
            {
                con = AccesoBaseDatos.AbrirConexion();

                var query = "UPDATE ges_empresas_proveedores SET Estado = @Estado WHERE Id = @Id";

                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id", id);
                    cmd.Parameters.AddWithValue("@Estado", estado ? 1 : 0);
                    // An Id that matches no row raises no error, so the Ok result below is still
                    // returned.
                    cmd.ExecuteReader();

                    transaction = new Transaction
                    {
                        State = TransactionState.Ok,
                        Message = "Transacción finalizada correctamente."
                    };
                }
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con); 
            }
            return transaction;
        }

        /// <summary>
        /// id filters the link row (gep.Id) and proveedorId filters the supplier (gp.Id), so both
        /// must belong to the same pairing or no row is mapped. With forEditar, the query returns
        /// the country, department, city and supplier-type Ids plus the payment day. Otherwise it
        /// returns the country, department and city names plus the payment day and company Id.
        /// </summary>
        public Transaction ConsultarEmpresaProveedorPorId<T>(long id,long proveedorId, bool forEditar = false)
        {
            Transaction transaction = new Transaction();
            try
            {
                var con = AccesoBaseDatos.AbrirConexion();
                // The LEFT JOINs keep a supplier that has no city, leaving the location columns
                // null. LIMIT 1 guarantees at most one row.
                var query = forEditar ? "SELECT gp.Id as Id, gp.NombreComercial AS NombreComercial, gp.NombreLegal AS NombreLegal, " +
                                        "gp.Nit AS Nit, gp.Direccion AS Direccion, gp.Telefono AS Telefono, gp.Correo AS Correo, " +
                                        "pd.ParPaisId AS ParPaisId, pc.ParDeptoId AS ParDepartamentoId, gp.ParCiudadId AS ParCiudadId, " +
                                        "gp.TiposProveedoresId, gep.DiaPago FROM ges_proveedores gp " +
                                        "INNER JOIN ges_empresas_proveedores gep ON gep.GesProveedorId = gp.Id " +
                                        "LEFT JOIN par_ciudades pc ON pc.Id = gp.ParCiudadId " +
                                        "LEFT JOIN par_deptos pd ON pd.Id = pc.ParDeptoId " +
                                        "LEFT JOIN par_paises pp ON pp.Id = pd.ParPaisId " +
                                        "WHERE gp.Id = @Id AND gep.Id = @EmpresaProveedorId " +
                                        "LIMIT 1" : "SELECT gp.Id as Id, gp.NombreComercial AS NombreComercial, gp.NombreLegal AS NombreLegal, " +
                                        "gp.Nit AS Nit, gp.Direccion AS Direccion, gp.Telefono AS Telefono, gp.Correo AS Correo, " +
                                        "pp.Nombre AS Pais, pd.Nombre AS Departamento, pc.Nombre AS Ciudad,gep.DiaPago, gep.GesEmpresaId " +
                                        "FROM ges_proveedores gp " +
                                        "INNER JOIN ges_empresas_proveedores gep ON gep.GesProveedorId = gp.Id " +
                                        "LEFT JOIN par_ciudades pc ON pc.Id = gp.ParCiudadId " +
                                        "LEFT JOIN par_deptos pd ON pd.Id = pc.ParDeptoId " +
                                        "LEFT JOIN par_paises pp ON pp.Id = pd.ParPaisId " +
                                        "WHERE gp.Id = @Id AND gep.Id = @EmpresaProveedorId " +
                                        "LIMIT 1";

                object result;

                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id", proveedorId);
                    cmd.Parameters.AddWithValue("@EmpresaProveedorId", id);
                    using (var dr = cmd.ExecuteReader())
                    {
                        // Maps a single object of type T from the reader rather than a list.
                        result = Utils.AutoMapper<T>(dr);
                    }
                }

                transaction = new Transaction
                {
                    Result = result,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            return transaction;
        }

        /// <summary>
        /// Lists only the active links (Estado = 1) of one company, as Value/Text pairs. Value is
        /// the supplier Id and Text is its commercial name.
        /// </summary>
        public Transaction ListarOpciones<T>(long empresaId)
        {
            Transaction transaction = new Transaction();
            var con = new MySqlConnection();
            try
            {
                con = AccesoBaseDatos.AbrirConexion();
                // Counts link rows rather than distinct suppliers, so RecordsTotal equals the
                // number of returned rows.
                var queryCount = "SELECT Count(*)";
                var queryBase = "FROM ges_empresas_proveedores gep INNER JOIN ges_proveedores gp ON gp.Id = gep.GesProveedorId ";
                var queryWhere = "WHERE gep.GesEmpresaId = @empresaId AND gep.Estado = 1";

                var queryCountAll = queryCount + " " + queryBase + " " + queryWhere;

                int totalRecords;

                var lst = new List<T>();

                using (var cmdCountAll = con.CreateCommand())
                {
                    cmdCountAll.CommandText = queryCountAll;
                    cmdCountAll.Parameters.AddWithValue("@empresaId", empresaId);

                    // The scalar is converted through its string form into an int.
                    totalRecords = int.Parse(cmdCountAll.ExecuteScalar().ToString());
                }

                // When nothing matches, the select query is skipped and an empty list is returned
                // with RecordsTotal 0.
                if (totalRecords > 0)
                {
                    var queryCategorias = "SELECT gp.Id AS Value, gp.NombreComercial AS Text";

                    // NombreComercial is unambiguous here because only ges_proveedores has that
                    // column in this join, so the ordering is alphabetical by supplier name.
                    var queryOrder = "ORDER BY NombreComercial";

                    var queryMain = queryCategorias + " " + queryBase + " " + queryWhere + " " + queryOrder;

                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText = queryMain;
                        cmd.Parameters.AddWithValue("@empresaId", empresaId);
                        using (var queryTemas = cmd.ExecuteReader())
                        {
                            lst = Utils.AutoMapperList<T>(queryTemas);
                        }
                    }
                }

                // As in the paged listing, success replaces the Transaction only after both
                // queries have completed.
                transaction = new Transaction
                {
                    Result = lst,
                    RecordsTotal = totalRecords,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con); 
            }
            return transaction;
        }
    }
}
