/*
 * Loads two nested trees from MySQL and returns each one wrapped in a Transaction. ListarItems
 * reads the top-level groups that have active detail rows for one budget. For each group it reads
 * the items with their month value and accumulated percentage, and for each item it reads its
 * company and business-unit percentages. ListarEmpresas reads active companies and attaches each
 * one's active business units. Both methods run every query in turn on one connection and close it
 * in finally.
 */
using System;
using System.Collections.Generic;
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;

namespace BL.Gestion
{
    public partial class PresupuestoGeneralBL
    {
        public Transaction ListarItems<G,I,P>(long presupuestoGeneralId)
        {
            var result = new Transaction();
            // This unopened placeholder means finally always has an object to pass to
            // CerrarConexion, even when AbrirConexion throws.
            var conexion = new MySqlConnection();
            try
            {
                conexion = AccesoBaseDatos.AbrirConexion();
                // The subquery collects the distinct group ids of items that have active detail
                // rows for this budget. The outer query keeps only active rows with no parent
                // group, so a group with no active detail rows is left out.
                const string consulta =
                    "SELECT " +
                        "pgt.Id AS Id " +
                        ",pgt.Nombre AS Nombre " +
                    "FROM ges_presupuestos_generales_tarifario pgt " +
                    "INNER JOIN " +
                    "(SELECT DISTINCT(t.GesPresupuestoGeneralGrupoId) AS GrupoId " +
                    "FROM ges_presupuestos_generales_tarifario_detalle d " +
                    "INNER JOIN ges_presupuestos_generales_tarifario t ON t.Id = d.GesPresupuestoGeneralItemId " +
                    "WHERE d.GesPresupuestoGeneralId = @PresupuestoGeneralId AND d.Estado = 1 " +
                    ") pftd ON pftd.GrupoId = pgt.Id " +
                    "WHERE pgt.Estado = 1 AND pgt.GesPresupuestoGeneralGrupoId IS NULL";

                var grupos = new List<G>();
                using (var command = conexion.CreateCommand())
                {
                    command.CommandText = consulta;
                    command.Prepare();
                    command.Parameters.AddWithValue("@PresupuestoGeneralId", presupuestoGeneralId);
                    // The reader is disposed before the next command runs, because a
                    // MySqlConnection allows only one open reader at a time.
                    using (var reader = command.ExecuteReader())
                    {
                        grupos = Utils.AutoMapperList<G>(reader);
                    }
                }

                // The join is restricted to the current group, so each group receives only its own
                // items. The parameter name must match the one added below.
                const string consultaItems =
                    "SELECT " +
                        "t.Id AS Id " +
                        ",t.Nombre AS Nombre " +
                        ",d.ValorMes AS ValorMes " +
                        ",d.PorcentajeAcumulado " +
                    "FROM ges_presupuestos_generales_tarifario_detalle d " + 
                    "INNER JOIN ges_presupuestos_generales_tarifario t " + 
                    "ON t.Id = d.GesPresupuestoGeneralItemId AND t.GesPresupuestoGeneralGrupoId = @GrupolId " +
                    "WHERE d.GesPresupuestoGeneralId = @PresupuestoGeneralId AND d.Estado = 1";

                // Returns the percentage split by company and business unit for one item within
                // this budget.
                const string consultaPorcentajes =
                    "SELECT " +
                        "GesEmpresaId AS EmpresaId " +
                        ",GesUnidadNegocioId AS UnidadNegocioId " +
                        ",Porcentaje " +
                    "FROM ges_presupuestos_generales_porcentajes " +
                    "WHERE GesPresupuestoGeneralId = @PresupuestoGeneralId " +
                    "AND GesPresupuestoGeneralItemId = @ItemId " +
                    "AND Estado = 1";

                // One items query runs per group and one percentage query per item. For example, 3
                // groups of 4 items each issue 1 + 3 + 12 = 16 queries.
                foreach (dynamic grupo in grupos)
                {
                    var items = new List<I>();
                    using (var command = conexion.CreateCommand())
                    {
                        command.CommandText = consultaItems;
                        command.Prepare();
                        command.Parameters.AddWithValue("@PresupuestoGeneralId", presupuestoGeneralId);
                        command.Parameters.AddWithValue("@GrupolId", grupo.Id);
                        using (var reader = command.ExecuteReader())
                        {
                            items = Utils.AutoMapperList<I>(reader);
                        }
                    }

                    foreach (dynamic item in items)
                    {
                        var porcentajes = new List<P>();
                        using (var command = conexion.CreateCommand())
                        {
                            command.CommandText = consultaPorcentajes;
                            command.Prepare();
                            command.Parameters.AddWithValue("@PresupuestoGeneralId", presupuestoGeneralId);
                            command.Parameters.AddWithValue("@ItemId", item.Id);
                            using (var reader = command.ExecuteReader())
                            {
                                porcentajes = Utils.AutoMapperList<P>(reader);
                            }
                        }
                        // Assigned through dynamic, so I's Porcentajes must accept a List<P>.
                        item.Porcentajes = porcentajes;
                    }
                    grupo.Items = items;
                }

                // Result is set only after every nested query succeeds, so a failure midway
                // returns no partial tree.
                result.Result = grupos;
                result.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                // Only the message is kept, and State is not set to Ok. Callers must therefore
                // check State before reading Result.
                result.Message = ex.Message;
            }
            finally
            {
                // Runs on both success and failure. If opening the connection failed, the
                // placeholder connection is passed instead.
                AccesoBaseDatos.CerrarConexion(conexion);
            }
            return result;
        }

        /// <summary>
        /// Follows the same pattern as ListarItems, with two levels. E must expose a settable
        /// UnidadesNegocio property that accepts a List&lt;U&gt;.
        /// </summary>
        public Transaction ListarEmpresas<E,U>()
        {
            var result = new Transaction();
            var conexion = new MySqlConnection();
            try
            {
                conexion = AccesoBaseDatos.AbrirConexion();
                // Takes no parameters and returns every active company. NombreComercial is aliased
                // to Nombre, so E maps it through a Nombre property.
                const string consulta =
                    "SELECT " +
                        "e.Id AS Id " +
                        ",e.NombreComercial AS Nombre " +
                    "FROM ges_empresas e " + 
                    "WHERE e.Estado = 1";

                var empresas = new List<E>();
                using (var command = conexion.CreateCommand())
                {
                    command.CommandText = consulta;
                    command.Prepare();
                    using (var reader = command.ExecuteReader())
                    {
                        empresas = Utils.AutoMapperList<E>(reader);
                    }
                }

                const string consultaUnidadesNegocio =
                    "SELECT " +
                        "u.Id AS Id " +
                        ",u.Nombre AS Nombre " +
                    "FROM ges_unidades_negocio u " +
                    "WHERE u.GesEmpresaId = @EmpresaId AND u.Estado = 1";

                // One business-unit query runs per company, so 5 companies issue 1 + 5 = 6
                // queries.
                foreach (dynamic empresa in empresas)
                {
                    var unidadesNegocio = new List<U>();
                    using (var command = conexion.CreateCommand())
                    {
                        command.CommandText = consultaUnidadesNegocio;
                        command.Prepare();
                        command.Parameters.AddWithValue("@EmpresaId", empresa.Id);
                        using (var reader = command.ExecuteReader())
                        {
                            unidadesNegocio = Utils.AutoMapperList<U>(reader);
                        }
                    }
                    // A company with no active units gets the list returned by the mapper for an
                    // empty reader.
                    empresa.UnidadesNegocio = unidadesNegocio;
                }

                result.Result = empresas;
                result.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conexion);
            }
            return result;
        }
    }
}
