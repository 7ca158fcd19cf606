/*
 * Manages the links between banks and companies stored in ges_empresas_bancos and wraps every
 * outcome in a Transaction whose State is set to Ok only on success, with Message holding the
 * exception text on failure. The two paged listings run a COUNT over the joined link, bank and
 * company tables first and fetch the page only when that count is above zero, so the count and the
 * page come from the same FROM and WHERE text. Crear checks every requested company with
 * ExisteBancoEmpresa before inserting all links inside one database transaction. Editar only
 * toggles a link's Estado, and ListarEmpresasNoAsignadas uses the ADB helper to page the active
 * companies not yet linked to a bank.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PPE.Utils;
using DAL;
using MySql.Data.MySqlClient;

namespace BL.Gestion
{
    public class BancoEmpresasBl
    {
        /// <summary>
        /// Lists links in either state (Estado 1 or 0), but the inner joins drop any link whose
        /// bank or company is not active.
        /// </summary>
        public Transaction Listar<T>(RequestDT request, Int64 id)
        {
            Transaction transaction = new Transaction();

            var con = new MySqlConnection();
            try
            {
                con = AccesoBaseDatos.AbrirConexion();

                var count = "SELECT COUNT(*) ";
                var from = "FROM ges_empresas_bancos gep " +
                            "INNER JOIN ges_bancos gb on gb.Id = gep.GesBancoId AND gb.Estado = 1 " +
                            "INNER JOIN ges_empresas ge on ge.Id = gep.GesEmpresaId AND ge.Estado = 1 ";

                // Kept separate so the optional search filter can be appended and the same text
                // reused by both the count and the page query.
                var where = "WHERE (gep.Estado = 1 OR gep.Estado = 0) ";

                var search = request.search.value;

                // The same @Search parameter is matched against both trade names and both Nit
                // values, so "abc" becomes "%abc%" and matches any of the four columns.
                if (search != null) where += " AND (gb.NombreComercial LIKE @Search OR (ge.NombreComercial LIKE @Search) OR (ge.Nit LIKE @Search) OR (gb.Nit LIKE @Search)) ";

                var sqlCount = count + " " + from + " " + where;

                int recordsTotal;

                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = sqlCount;
                    cmd.Prepare();
                    // The parameter is added even when search is null, giving "%%"; the WHERE text
                    // then has no @Search, so the value goes unused.
                    cmd.Parameters.AddWithValue("@Search", "%" + search + "%");
                    // COUNT(*) comes back as a numeric scalar; it goes through its string form
                    // into an int for RecordsTotal.
                    recordsTotal = Convert.ToInt32(cmd.ExecuteScalar().ToString());
                }

                IEnumerable<T> data;
                data = new List<T>();
                // With no matching rows the page query is skipped and Result stays an empty list,
                // so callers never receive null.
                if (recordsTotal > 0)
                {

                    // The aliases Id, Empresa, NitEmpresa, Banco, NitBanco, BancoId, EmpresaId and
                    // Estado are the column names the mapper sees when filling T, and Estado is
                    // turned into the text Activado or Desactivado.
                    var select = "SELECT gep.Id AS Id, ge.NombreComercial AS Empresa, ge.Nit as NitEmpresa,  gb.NombreComercial AS Banco, gb.Nit as NitBanco, gb.Id as BancoId, ge.Id as EmpresaId, CASE gep.Estado WHEN 1 THEN 'Activado' ELSE 'Desactivado' END AS Estado";
                    var limit = request.SqlLimit;

                    // The caller orders by the "Banco" alias; it is rewritten to the real column
                    // gb.NombreComercial before the ORDER BY is appended.
                    var order = request.SqlOrder.Replace("Banco", "gb.NombreComercial");

                    // RecordsTotal is the full filtered count while Result holds only the rows
                    // inside request.SqlLimit, which is what the paging caller needs.
                    var sqlSelect = select + " " + from + " " + where + " " + order + " " + limit;

                   
                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText = sqlSelect;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@Search", "%" + search + "%");

                        using (var reader = cmd.ExecuteReader())
                        {
                            data = Utils.AutoMapperList<T>(reader);
                        }
                    }
                }

                transaction.Result = data;

                transaction.RecordsTotal = recordsTotal;
                transaction.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                // On failure State is left unset as Ok and only the message is returned; the
                // finally block still closes the connection.
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }

            return transaction;
        }

        /// <summary>
        /// Same flow as Listar except that only active links (Estado = 1) are counted and returned.
        /// </summary>
        public Transaction ListarEmpresa<T>(RequestDT request, Int64 id)
        {
            Transaction transaction = new Transaction();

            var con = new MySqlConnection();
            try
            {
                con = AccesoBaseDatos.AbrirConexion();

                var count = "SELECT COUNT(*) ";
                var from = "FROM ges_empresas_bancos gep " +
                            "INNER JOIN ges_bancos gb on gb.Id = gep.GesBancoId AND gb.Estado = 1 " +
                            "INNER JOIN ges_empresas ge on ge.Id = gep.GesEmpresaId AND ge.Estado = 1 ";

                var where = "WHERE (gep.Estado = 1) ";

            
                var search = request.search.value;

                if (search != null) where += " AND (gb.NombreComercial LIKE @Search OR (ge.NombreComercial LIKE @Search) OR (ge.Nit LIKE @Search) OR (gb.Nit LIKE @Search)) ";

                var sqlCount = count + " " + from + " " + where;

                int recordsTotal;

                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = sqlCount;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Search", "%" + search + "%");
                    recordsTotal = Convert.ToInt32(cmd.ExecuteScalar().ToString());
                }

                IEnumerable<T> data;
                data = new List<T>();
                if (recordsTotal > 0)
                {

                    var select = "SELECT gep.Id AS Id, ge.NombreComercial AS Empresa, ge.Nit as NitEmpresa,  gb.NombreComercial AS Banco, gb.Nit as NitBanco,  gb.Id as BancoId, ge.Id as EmpresaId,CASE gep.Estado WHEN 1 THEN 'Activado' ELSE 'Desactivado' END AS Estado";
                    var limit = request.SqlLimit;

                    var order = request.SqlOrder.Replace("Banco", "gb.NombreComercial");

                    var sqlSelect = select + " " + from + " " + where + " " + order + " " + limit;


                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText = sqlSelect;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@Search", "%" + search + "%");

                        using (var reader = cmd.ExecuteReader())
                        {
                            data = Utils.AutoMapperList<T>(reader);
                        }
                    }
                }

                transaction.Result = data;

                transaction.RecordsTotal = recordsTotal;
                transaction.State = TransactionState.Ok;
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
        /// Expects model.Empresas to be a List&lt;long&gt;; any other type makes the cast give
        /// null, the foreach throws, and the outer catch reports that exception's message.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            Transaction transaction = new Transaction();

            var con = new MySqlConnection();
            try
            {

                List<long> listaEmpresas = model.Empresas as List<long>;

                // Each ExisteBancoEmpresa call opens and closes its own connection, and all checks
                // finish before any insert is made.
                foreach (long lEmpresas in listaEmpresas)
                {
                    if (ExisteBancoEmpresa(model.BancoId, lEmpresas))
                    {
                        // The first company already linked to model.BancoId ends the call with
                        // this message and no rows inserted; the finally block still runs on the
                        // unopened connection.
                        return new Transaction {Message = "Ya existe una asignación con el mismo banco y empresa."};
                    }
                }

                

                con = AccesoBaseDatos.AbrirConexion();
                // All inserts share this transaction, so the assignment is all or nothing.
                var tr = con.BeginTransaction();

                var query =
                    "INSERT INTO ges_empresas_bancos (GesBancoId, GesEmpresaId) VALUES (@GesBancoId, @GesEmpresaId)";


                try
                {
                    // For BancoId 3 and Empresas [5, 7] this inserts the pairs (3, 5) and (3, 7);
                    // if the second insert fails the rollback also removes the first.
                    foreach (var item in listaEmpresas)
                    {
                        using (var cmd = con.CreateCommand())
                        {
                            cmd.Transaction = tr;
                            cmd.CommandText = query;

                            cmd.Prepare();

                            cmd.Parameters.AddWithValue("@GesBancoId", model.BancoId);
                            cmd.Parameters.AddWithValue("@GesEmpresaId", item);

                            cmd.ExecuteNonQuery();
                        }
                    }

                    tr.Commit();
                    transaction.Message = "Transacción finalizada correctamente";
                    transaction.State = TransactionState.Ok;
                }
                catch (Exception)
                {
                    tr.Rollback();
                    // Rethrowing hands the error to the outer catch, which puts its message into
                    // the returned Transaction.
                    throw;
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
        /// Counts existing rows for the exact bank and company pair in any Estado, so a deactivated
        /// link still blocks a new one.
        /// </summary>
        private static bool ExisteBancoEmpresa(long bancoId, long empresaId)
        {
            var con = new MySqlConnection();
            try
            {
                con = AccesoBaseDatos.AbrirConexion();
                var sqlCount =
                    "SELECT COUNT(*) FROM ges_empresas_bancos WHERE GesBancoId = @GesBancoId AND GesEmpresaId = @GesEmpresaId ";

                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = sqlCount;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@GesEmpresaId", empresaId);
                    cmd.Parameters.AddWithValue("@GesBancoId", bancoId);
                    // Returns inside the using and try; the finally block still closes the
                    // connection before the result reaches Crear.
                    return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                }
            }
            catch (Exception)
            {
                // Errors are not turned into a Transaction here; they reach Crear's outer catch.
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }
        }

        /// <summary>
        /// Changes only the Estado of the link with model.Id; bank and company stay as they are.
        /// </summary>
        public Transaction Editar(dynamic model)
        {
            Transaction transaction = new Transaction();
            var con = new MySqlConnection();

            try
            {
                con = AccesoBaseDatos.AbrirConexion();
                string query = "UPDATE ges_empresas_bancos SET Estado = @Estado WHERE Id = @Id";

                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = query;

                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id", model.Id);
                    cmd.Parameters.AddWithValue("@Estado", model.Estado);

                    // An Id that matches no row affects zero rows, so State is not set to Ok and
                    // Message stays empty.
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        transaction.State = TransactionState.Ok;
                        transaction.Message = "Transacción finalizada correctamente.";
                    }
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
        /// The id argument is the bank whose unlinked active companies are listed.
        /// </summary>
        public Transaction ListarEmpresasNoAsignadas<T>(long id, RequestDT request)
        {
            Transaction transaction = new Transaction();

            try
            {
                // DISTINCT keeps the count in line with the distinct page query below.
                var countSql = "SELECT COUNT(DISTINCT(Id)) ";

                var fromSql = " FROM ges_empresas  ";

                // The subquery covers links in any state, so a company with a deactivated link to
                // this bank is still left out.
                var whereSql = " WHERE Estado = 1 AND Id NOT IN (SELECT GesEmpresaId FROM ges_empresas_bancos WHERE GesBancoId = @BancoId)";
                var sqlCountFinal = countSql + fromSql + whereSql;

                int recordsTotal;
                IEnumerable<T> data = new List<T>();

                // The anonymous object's BancoId property feeds @BancoId in both the count and the
                // page query.
                var param = new
                {
                    BancoId = id
                };

                recordsTotal = ADB.Query<int>(sqlCountFinal, param);



                if (recordsTotal > 0)
                {

                    //Se construye la sentencia SQL para traer los registros
                    var select = " select distinct Id, NombreComercial as Empresa, Nit ";
                    var limit = request.SqlLimit;

                    // Ordering is fixed by trade name; the request's own ordering is not applied
                    // here.
                    var order = " ORDER BY NombreComercial ASC ";

                    var fullQuery = select + " " + fromSql + " " + whereSql + order + limit;

                    data = ADB.QueryList<T>(fullQuery, param);
                }

                // A new Transaction is built only after both queries succeed, so on error the
                // catch writes into the instance created at the start.
                transaction = new Transaction
                {
                    Result = data,
                    RecordsTotal = recordsTotal,
                    State = TransactionState.Ok
                };



            }
            catch (Exception ex)
            {
                // There is no connection to close here because ADB handles its own connections.
                transaction.Message = ex.Message;
            }

            return transaction;
        }
    }
}
