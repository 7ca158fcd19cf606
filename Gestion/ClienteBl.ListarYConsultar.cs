/*
 * Reads client records from ges_clientes joined to their city, department and country tables.
 * Listar runs a searchable listing: one shared FROM/WHERE clause feeds both a count query and a
 * data query. Consultar fetches a single client by id in one of two column shapes, depending on
 * whether the row is for editing. Both methods return a Transaction. On an exception, only Message
 * is filled in and State is not set to Ok.
 */
using PPE.Utils;
using System;
using System.Collections.Generic;
using DAL;

namespace BL.Gestion
{
    public partial class ClienteBl
    {
        public Transaction Listar<T>(RequestDT request)
        {
            Transaction tr = new Transaction();
            var data = request.search.value;
            string sqlRequest = "";
 
            // The WHERE 1 = 1 lets the optional search condition always be appended with a leading
            // AND, without checking whether a condition already exists.
            var sqlFrom = "FROM ges_clientes c INNER JOIN par_ciudades ci ON c.ParCiudadId = ci.id INNER JOIN par_deptos dep ON dep.id = ci.ParDeptoId INNER JOIN par_paises pais ON pais.id = dep.ParPaisId  WHERE 1 = 1 ";
            if (!string.IsNullOrEmpty(data))
            {
                sqlFrom += " AND (c.NombreComercial LIKE @Search OR c.Nit LIKE @Search  OR c.NombreLegal LIKE @Search  OR dep.Nombre LIKE @Search  OR pais.Nombre LIKE @Search  OR ci.Nombre LIKE @Search)";
            }
           
            var Sql = "SELECT c.Id, c.Nit AS Nit, c.NombreComercial AS NombreComercial,c.Telefonos AS Telefonos,c.Direccion AS Direccion,c.CorreoContacto AS CorreoContacto,dep.Nombre AS Departamento,ci.Nombre AS Ciudad,pais.Nombre AS Pais,c.Estado AS Estado,ci.Nombre AS Ciudad ";
            Sql += sqlFrom + $" {sqlRequest} {request.SqlLimit}";

            try
            {
                // The search text is wrapped in wildcards, so "ana" becomes "%ana%" and matches it
                // anywhere in any of the six columns. When the text is empty, the query has no
                // @Search, so this value goes unused.
                var param = new { Search = "%" + data + "%" };
                // The count is built from sqlFrom without SqlLimit, so RecordsTotal is the full
                // filtered total rather than the size of the current page.
                var SqlCount = string.Format("{0} {1}", "Select count(*) ", sqlFrom);

                int valueTotal = ADB.Query<int>(SqlCount, param);
                List<T> result = ADB.QueryList<T>(Sql, param);
                tr.State = TransactionState.Ok;
                tr.Result = result;
                tr.RecordsTotal = valueTotal;
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }

            return tr;
        }

        public Transaction Consultar<T>(long id, bool forEditar = false)
        {
            Transaction tr = new Transaction();
            MySql.Data.MySqlClient.MySqlConnection con = new MySql.Data.MySqlClient.MySqlConnection();

            try
            {
                con = AccesoBaseDatos.AbrirConexion();
                // The edit shape returns the city, department and country ids, while the other
                // shape returns their names. Both shapes format FechaAniversario as a dd/mm/yyyy
                // string.
                var Sql = forEditar ? "SELECT cli.Id AS Id, cli.NombreComercial AS NombreComercial,cli.NombreLegal AS NombreLegal, cli.Nit AS Nit,cli.Telefonos AS Telefonos,cli.Direccion AS Direccion,cli.ParCiudadId AS CiudadId,dept.Id AS DepartamentoId,pais.Id AS PaisId, DATE_FORMAT(cli.FechaAniversario, \"%d/%m/%Y\") AS FechaAniversario, cli.CorreoGerente as CorreoGerente, cli.CorreoContacto as CorreoContacto FROM ges_clientes cli INNER JOIN par_ciudades ciu ON cli.ParCiudadId = ciu.Id INNER JOIN par_deptos dept ON ciu.ParDeptoId = dept.Id INNER JOIN par_paises pais ON dept.ParPaisId = pais.Id WHERE cli.Id = @Id LIMIT 1" : "SELECT cli.Id AS Id, cli.NombreComercial AS NombreComercial,cli.NombreLegal AS NombreLegal,cli.Nit AS Nit,pais.Nombre AS Pais,dept.Nombre AS Departamento,ciu.Nombre AS Ciudad,cli.Telefonos AS Telefonos,cli.Direccion AS Direccion, DATE_FORMAT(cli.FechaAniversario, \"%d/%m/%Y\") AS FechaAniversario, cli.CorreoGerente as CorreoGerente, cli.CorreoContacto as CorreoContacto FROM ges_clientes cli INNER JOIN par_ciudades ciu ON cli.ParCiudadId = ciu.id INNER JOIN par_deptos dept ON ciu.ParDeptoId = dept.Id INNER JOIN par_paises pais ON dept.ParPaisId = pais.Id WHERE cli.Id = @Id LIMIT 1";
                object auxiliar;
                using (var Comando = con.CreateCommand())
                {

                    Comando.CommandText = Sql;
                    Comando.Prepare();
                    Comando.Parameters.AddWithValue("@Id", id);

                    using (var reader = Comando.ExecuteReader())
                    {
                        auxiliar = Utils.AutoMapper<T>(reader);
                    }
                }
                // tr is replaced with a new Transaction rather than updated, so the result and the
                // Ok state are set together.
                tr = new Transaction { Result = auxiliar, State = TransactionState.Ok };
            }
            catch (Exception ex)
            {
                tr.Message = ex.Message;
            }
            finally
            {
                // Runs on success and on failure alike, so the connection opened above is always
                // passed to CerrarConexion.
                AccesoBaseDatos.CerrarConexion(con);
            }

            return tr;
        }
    }
}
