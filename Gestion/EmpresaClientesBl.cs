/*
 * Reads company-client data from MySQL and returns it wrapped in a Transaction with a result, a
 * record count and a state. Each method opens its own connection through AccesoBaseDatos, runs
 * parameterized queries and maps the reader rows to the caller's type T with Utils.AutoMapper or
 * Utils.AutoMapperList. The list methods first run a COUNT and only fetch rows when that count is
 * positive. Errors are caught and their message stored on the Transaction, and the connection is
 * handed to CerrarConexion in every case.
 */
using System;
using System.Collections.Generic;
using PPE.Utils;
using DAL;
using MySql.Data.MySqlClient;

namespace BL.Gestion
{
    /// <summary>
    /// Holds no fields, so each call is independent and shares no connection or state with any
    /// other call.
    /// </summary>
    public class EmpresaClientesBl
    {

        /// <summary>
        /// Pages the clients linked to one company for a grid request; RecordsTotal is the filtered
        /// count, not the page size, so the caller can compute page numbers.
        /// </summary>
        public Transaction Listar<T>(long empresaId, RequestDT request)
        {
            var transaction = new Transaction();
            // Starting with an unopened connection keeps the finally block from receiving null if
            // AbrirConexion throws.
            MySqlConnection mySqlConnection = new MySqlConnection();
            try
            {
                mySqlConnection = AccesoBaseDatos.AbrirConexion();

                var sqlCount = "SELECT COUNT(*) ";
                var sqlFrom = "FROM ges_clientes c INNER JOIN par_ciudades ci ON c.ParCiudadId = ci.Id INNER JOIN ges_empresas_clientes emp ON c.id = emp.GesClienteId ";
                var sqlWhere = " WHERE emp.GesEmpresaId = @Id ";

                var searchValue = request.search.value;
                // The search clause is added only when a value is present, so an empty filter
                // still lists every client of the company.
                if (searchValue != null) sqlWhere += " AND (c.Nit LIKE @Search OR c.NombreComercial LIKE @Search OR c.Telefonos LIKE @Search OR c.Direccion LIKE @Search OR ci.Nombre LIKE @Search)";

                // The count and the row query share sqlFrom and sqlWhere, so RecordsTotal always
                // counts the same filtered set the page is cut from.
                var countSql = sqlCount + " " + sqlFrom + " " + sqlWhere;

                int recordsTotal;

                using (var myCommand = mySqlConnection.CreateCommand())
                {
                    myCommand.CommandText = countSql;
                    myCommand.Prepare();
                    myCommand.Parameters.AddWithValue("@Id", empresaId);
                    // The value is wrapped in wildcards, so a search of "abc" becomes "%abc%" and
                    // matches it anywhere inside each of the five columns.
                    if (searchValue != null) myCommand.Parameters.AddWithValue("@Search", "%" + searchValue + "%");
                    recordsTotal = Convert.ToInt32(myCommand.ExecuteScalar().ToString());
                }

                var result = new List<T>();

                // With no matching rows the second query is skipped and Result stays an empty list
                // rather than null.
                if (recordsTotal > 0)
                {
                    var sqlSelect = "SELECT c.Id," +
                                    "c.Nit AS Nit," +
                                    "c.NombreComercial AS NombreComercial,"+
                                    "c.Telefonos AS Telefonos,"+
                                    "c.Direccion AS Direccion," +
                                    "c.Estado AS Estado," +
                                    "ci.Nombre AS Ciudad ";

                    // Ordering and limit text come ready-made from the request and are appended to
                    // the SQL as they are, after the WHERE clause.
                    var sqlOrder = request.SqlOrder;

                    var sqlLimit = request.SqlLimit;

                    var countSql2 = sqlSelect + " " + sqlFrom + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;

                    using (var myCommand = mySqlConnection.CreateCommand())
                    {
                        myCommand.CommandText = countSql2;
                        myCommand.Prepare();
                        myCommand.Parameters.AddWithValue("@Id", empresaId);
                        if (searchValue != null) myCommand.Parameters.AddWithValue("@Search", "%" + searchValue + "%");

                        using (var dr = myCommand.ExecuteReader())
                        {
                            result = Utils.AutoMapperList<T>(dr);
                        }
                    }
                }

                // The Transaction is replaced only after both queries succeed; on an exception the
                // original instance is returned carrying just the message.
                transaction = new Transaction
                {
                    Result = result,
                    RecordsTotal = recordsTotal,
                    State = TransactionState.Ok
                };
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(mySqlConnection);
            }
            return transaction;
            
        }


        /// <summary>
        /// Loads one client by id, with its city, department and country names resolved through
        /// three joins, and maps the first row to T.
        /// </summary>
        public Transaction Consultar<T>(long id)
        {
            var transaction = new Transaction();
            MySqlConnection mySqlConnection = new MySqlConnection();
            try
            {
                mySqlConnection = AccesoBaseDatos.AbrirConexion();

                // The inner joins drop a client whose city, department or country row is missing,
                // and the date is formatted as day/month/two-digit year text.
                var mySqlQuery = "SELECT "+
                    "cli.Id AS Id,"+
                    "cli.NombreComercial AS NombreComercial,"+
                    "cli.NombreLegal AS NombreLegal,"+
                    "pais.Nombre AS Pais," +
                    "ciu.Nombre AS Ciudad,"+
                    "dept.Nombre AS Departamento,"+
                    "cli.Telefonos AS Telefono,"+
                    "cli.Nit AS Nit,"+
                    "cli.Direccion AS Direccion,"+
                    "DATE_FORMAT(cli.FechaAniversario, '%d/%m/%y') AS FechaAniversario,"+
                    "cli.CorreoContacto," +
                    "cli.CorreoGerente " +
                    "FROM ges_clientes cli "+
                    "INNER JOIN par_ciudades ciu ON cli.ParCiudadId = ciu.id "+
                    "INNER JOIN par_deptos dept ON ciu.ParDeptoId = dept.Id "+
                    "INNER JOIN par_paises pais ON dept.ParPaisId = pais.Id "+
                    "WHERE cli.Id = @Id "+
                    "LIMIT 1";

                object result;
                using (var myCommand = mySqlConnection.CreateCommand())
                {
                    myCommand.CommandText = mySqlQuery;
                    myCommand.Prepare();
                    myCommand.Parameters.AddWithValue("@Id", id);

                    using (var dataReader = myCommand.ExecuteReader())
                    {
                        // AutoMapper receives the reader directly, so it reads at most the single
                        // row the LIMIT 1 allows.
                        result = Utils.AutoMapper<T>(dataReader);
                    }

                }

                transaction.Result = result;
                transaction.State = TransactionState.Ok;
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(mySqlConnection);
            }
            return transaction;
        }



        /// <summary>
        /// Builds Value/Text option pairs of the clients linked to a company, sorted by commercial
        /// name, for selection lists.
        /// </summary>
        public Transaction ListarOpcionesPorEmpresa<T>(long id) 
        {

            var transaction = new Transaction();
            MySqlConnection mySqlConnection = new MySqlConnection();
            try
            {
                mySqlConnection = AccesoBaseDatos.AbrirConexion();

                var sqlSelect = "SELECT Count(*)";
                var sqlFrom = "FROM ges_empresas_clientes gemc INNER JOIN ges_clientes gc ON gc.Id = gemc.GesClienteId";
                // Only links whose Estado is 1 are counted and listed, so inactive links never
                // appear as options.
                var sqlWhere =  "WHERE gemc.Estado = 1 AND gemc.GesEmpresaId = @EmpresaId";

                // The fragments carry no trailing spaces, which is why they are joined with
                // explicit separators.
                var mySqlCount = sqlSelect + " " + sqlFrom+ " " + sqlWhere;

                int recordsTotal;
                var result = new List<T>();
                using (var myCommand = mySqlConnection.CreateCommand())
                {
                    myCommand.CommandText = mySqlCount;
                    myCommand.Parameters.AddWithValue("@EmpresaId", id);
                    recordsTotal = int.Parse(myCommand.ExecuteScalar().ToString());
                }

                
                // When the company has no active clients, the list query is not run and an empty
                // list is returned with RecordsTotal 0.
                if (recordsTotal > 0)
                {
                    var selectInfo = "SELECT gc.Id AS Value, gc.NombreComercial AS Text";
                    var orderInfo = "ORDER BY NombreComercial";

                    var mySqlQuery = selectInfo + " " + sqlFrom + " " + sqlWhere + " " + orderInfo;

                    using (var myCommand = mySqlConnection.CreateCommand())
                    {
                        myCommand.CommandText = mySqlQuery;
                        myCommand.Parameters.AddWithValue("@EmpresaId", id);

                        using (var dataReader = myCommand.ExecuteReader())
                        {
                            result = Utils.AutoMapperList<T>(dataReader);
                        }
                    }
                }

                transaction = new Transaction
                {
                    Result = result,
                    RecordsTotal = recordsTotal,
                    State = TransactionState.Ok
                };
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(mySqlConnection);
            }
            return transaction;
        }


        /// <summary>
        /// Mirrors the company version from the other side, listing as Value/Text pairs the
        /// companies linked to one client.
        /// </summary>
        public Transaction ListarOpcionesPorCliente<T>(long id)
        {

            var transaction = new Transaction();
            MySqlConnection mySqlConnection = new MySqlConnection();
            try
            {
                mySqlConnection = AccesoBaseDatos.AbrirConexion();

                var sqlSelect = "SELECT Count(*)";
                // Here the alias gc names ges_empresas rather than ges_clientes, so Value and Text
                // hold company ids and names.
                var sqlFrom = "FROM ges_empresas_clientes gemc INNER JOIN ges_empresas gc ON gc.Id = gemc.GesEmpresaId";
                var sqlWhere = "WHERE gemc.Estado = 1 AND gemc.GesClienteId = @GesClienteId";

                var mySqlCount = sqlSelect + " " + sqlFrom + " " + sqlWhere;

                int recordsTotal;
                var result = new List<T>();
                using (var myCommand = mySqlConnection.CreateCommand())
                {
                    myCommand.CommandText = mySqlCount;
                    myCommand.Parameters.AddWithValue("@GesClienteId", id);
                    // The count is read through the scalar's string form, so a zero count gives 0
                    // and the list query is skipped.
                    recordsTotal = int.Parse(myCommand.ExecuteScalar().ToString());
                }


                if (recordsTotal > 0)
                {
                    var selectInfo = "SELECT gc.Id AS Value, gc.NombreComercial AS Text";
                    var orderInfo = "ORDER BY NombreComercial";

                    var mySqlQuery = selectInfo + " " + sqlFrom + " " + sqlWhere + " " + orderInfo;

                    using (var myCommand = mySqlConnection.CreateCommand())
                    {
                        myCommand.CommandText = mySqlQuery;
                        myCommand.Parameters.AddWithValue("@GesClienteId", id);

                        using (var dataReader = myCommand.ExecuteReader())
                        {
                            result = Utils.AutoMapperList<T>(dataReader);
                        }
                    }
                }

                // Success builds a fresh Transaction, while a failure keeps the first one and only
                // sets Message.
                transaction = new Transaction
                {
                    Result = result,
                    RecordsTotal = recordsTotal,
                    State = TransactionState.Ok
                };
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            finally
            {
                // Runs after success or failure alike, so the connection from this call is passed
                // to CerrarConexion on both paths.
                AccesoBaseDatos.CerrarConexion(mySqlConnection);
            }
            return transaction;

        }

    }

}
