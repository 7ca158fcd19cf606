/*
 * Reads and writes approval hierarchies, their ordered groups and the users linked to those groups
 * across ges_jerarquias_aprobaciones, ges_jerarquias_aprobaciones_grupos and
 * ges_jerarquias_aprobaciones_grupos_usuarios, all through static calls on ADB. Lookups resolve a
 * hierarchy for a company, client and cost-center scope by falling back to broader scopes, and
 * check a profitability threshold and whether active groups or members exist. Creation goes
 * hierarchy, then group, then group user, each insert needing the id returned by the one before, a
 * dynamic sesion for the audit columns and a caller-supplied transaction. Removal sets Estado to 0
 * instead of deleting, and Estado = 1 marks a row as active in every query.
 */
using DAL;
using System;

namespace BL.Gestion
{
    public partial class JerarquiaAprobacionBl
    {
        #region Consultas

        /// <summary>
        /// Tries up to six queries from the most specific scope to the broadest and returns the
        /// first non-null Id, or null when none of them match. The order is company+client+cost
        /// center, company+client, company+cost center, company alone, client alone, then cost
        /// center alone. For example, with no row for all three but an active row for company 3 and
        /// client 8 of the same type, the second query returns that row.
        /// </summary>
        public static Int64? ConsultarJerarquiaAprobacionId(Int64 empresaId, Int64 clienteId, Int64 centroCostoId, JerarquiaAprobacionTipo jerarquiaAprobacionTipo)
        {
            Int64? jerarquiaAprobacionId = null;
            try
            {
                // Each narrower query below only leaves a column out of the filter and does not
                // require it to be NULL, so a row stored with any cost center can still match the
                // company+client step.
                var consulta = "SELECT Id " +
                    "FROM   ges_jerarquias_aprobaciones " +
                    "WHERE  GesEmpresaId = @EmpresaId AND GesClienteId = @ClienteId AND GesEmpresaCentroCostoId = @CentroCostoId AND GenJerarquiaAprobacionTipoId = @JerarquiaAprobacionTipoId AND Estado = 1 ";

                // GetHashCode supplies the number compared with GenJerarquiaAprobacionTipoId; for
                // an int-based enum this is the member's numeric value.
                var resultado = new { EmpresaId = empresaId, ClienteId = clienteId, CentroCostoId = centroCostoId, JerarquiaAprobacionTipoId = jerarquiaAprobacionTipo.GetHashCode() };
                jerarquiaAprobacionId = ADB.Query<Int64?>(consulta, resultado);
                if (jerarquiaAprobacionId != null) { return jerarquiaAprobacionId; }

                consulta = "SELECT Id " +
                    "FROM   ges_jerarquias_aprobaciones " +
                    "WHERE  GesEmpresaId = @EmpresaId AND GesClienteId = @ClienteId AND GenJerarquiaAprobacionTipoId = @JerarquiaAprobacionTipoId AND Estado = 1 ";

                var resultado2 = new { EmpresaId = empresaId, ClienteId = clienteId, JerarquiaAprobacionTipoId = jerarquiaAprobacionTipo.GetHashCode() };
                jerarquiaAprobacionId = ADB.Query<Int64?>(consulta, resultado2);
                if (jerarquiaAprobacionId != null) { return jerarquiaAprobacionId; }

                consulta = "SELECT Id " +
                    "FROM   ges_jerarquias_aprobaciones " +
                    "WHERE  GesEmpresaId = @EmpresaId AND GesEmpresaCentroCostoId = @CentroCostoId AND GenJerarquiaAprobacionTipoId = @JerarquiaAprobacionTipoId AND Estado = 1 ";

                var resultado3 = new { EmpresaId = empresaId, CentroCostoId = centroCostoId, JerarquiaAprobacionTipoId = jerarquiaAprobacionTipo.GetHashCode() };
                jerarquiaAprobacionId = ADB.Query<Int64?>(consulta, resultado3);
                if (jerarquiaAprobacionId != null) { return jerarquiaAprobacionId; }

                // Company-only step: the last one in which empresaId still narrows the search, so
                // any company match is preferred over a client or cost-center match from another
                // company.
                consulta = "SELECT Id " +
                    "FROM   ges_jerarquias_aprobaciones " +
                    "WHERE  GesEmpresaId = @EmpresaId AND GenJerarquiaAprobacionTipoId = @JerarquiaAprobacionTipoId AND Estado = 1 ";

                var resultado4 = new { EmpresaId = empresaId, JerarquiaAprobacionTipoId = jerarquiaAprobacionTipo.GetHashCode() };
                jerarquiaAprobacionId = ADB.Query<Int64?>(consulta, resultado4);
                if (jerarquiaAprobacionId != null) { return jerarquiaAprobacionId; }

                // From here the company filter is dropped, so a hierarchy belonging to a different
                // company can be returned if it has the same client or cost center.
                consulta = "SELECT Id " +
                    "FROM   ges_jerarquias_aprobaciones " +
                    "WHERE  GesClienteId = @ClienteId AND GenJerarquiaAprobacionTipoId = @JerarquiaAprobacionTipoId AND Estado = 1 ";

                var resultado6 = new { ClienteId = clienteId, JerarquiaAprobacionTipoId = jerarquiaAprobacionTipo.GetHashCode() };
                jerarquiaAprobacionId = ADB.Query<Int64?>(consulta, resultado6);
                if (jerarquiaAprobacionId != null) { return jerarquiaAprobacionId; }

                consulta = "SELECT Id " +
                    "FROM   ges_jerarquias_aprobaciones " +
                    "WHERE  GesEmpresaCentroCostoId = @CentroCostoId AND GenJerarquiaAprobacionTipoId = @JerarquiaAprobacionTipoId AND Estado = 1 ";

                var resultado7 = new { CentroCostoId = centroCostoId, JerarquiaAprobacionTipoId = jerarquiaAprobacionTipo.GetHashCode() };
                // This last result is returned as is, so null here means no scope level matched.
                jerarquiaAprobacionId = ADB.Query<Int64?>(consulta, resultado7);
            }
            catch (Exception e) { throw; }

            return jerarquiaAprobacionId;
        }

        /// <summary>
        /// True only when the hierarchy is active and its stored Rentabilidad is strictly below the
        /// given value. For example, stored 10 with 12.5 gives true, while 10 with 10 gives false.
        /// A NULL Rentabilidad never satisfies the comparison, so it gives false.
        /// </summary>
        public static bool ConsultarJerarquiaAprobacionRentabilidadPosicion(Int64 jerarquiaAprobacionId, float rentabilidad)
        {
            var existe = false;
            try
            {
                var consulta = "SELECT COUNT(1) " +
                    "FROM   ges_jerarquias_aprobaciones " +
                    "WHERE  Id = @JerarquiaAprobacionId AND Rentabilidad < @Rentabilidad AND Estado = 1 ";

                var resultado = new { JerarquiaAprobacionId = jerarquiaAprobacionId, Rentabilidad = rentabilidad };
                existe = ADB.Query<Int32>(consulta, resultado) > 0;
            }
            catch (Exception e) { throw; }

            return existe;
        }

        /// <summary>
        /// True when the hierarchy has at least one active group. The count is taken first and
        /// LIMIT 1 only caps the single result row, so the test still reads as a count greater than
        /// zero.
        /// </summary>
        public static bool ExistenGruposPorJerarquiaAprobacionId(Int64 jerarquiaAprobacionId)
        {
            var existe = false;
            try
            {
                var consulta = "SELECT COUNT(*) " +
                    "FROM   ges_jerarquias_aprobaciones_grupos " +
                    "WHERE  GesJerarquiaAprobacionId = @JerarquiaAprobacionId AND Estado = 1 LIMIT 1";

                var resultado = new { JerarquiaAprobacionId = jerarquiaAprobacionId };
                existe = ADB.Query<Int32>(consulta, resultado) > 0;
            }
            catch (Exception e) { throw; }

            return existe;
        }

        /// <summary>
        /// True when the hierarchy has an active group for the profitability position.
        /// </summary>
        public static bool ExistenGruposPorPosicionRentabilidad(Int64 jerarquiaAprobacionId, bool posicionRentabilidad)
        {
            // A group with a NULL PosicionRentabilidad matches neither true nor false, because
            // equality with NULL is never true in SQL.
            var consulta = "SELECT COUNT(1) FROM ges_jerarquias_aprobaciones_grupos " +
                "WHERE GesJerarquiaAprobacionId = @JerarquiaAprobacionId AND PosicionRentabilidad = @PosicionRentabilidad AND Estado = 1";
            return ADB.Query<Int32>(consulta, new { JerarquiaAprobacionId = jerarquiaAprobacionId, PosicionRentabilidad = posicionRentabilidad }) > 0;
        }

        /// <summary>
        /// Both the group and its user link must be active. A hierarchy whose active groups have
        /// only inactive members returns false, as does one whose only members sit in inactive
        /// groups.
        /// </summary>
        public static bool ExistenGruposUsuariosPorJerarquiaAprobacionId(Int64 jerarquiaAprobacionId)
        {
            var existe = false;
            try
            {
                var consulta = "SELECT COUNT(1) " +
                    "FROM   ges_jerarquias_aprobaciones_grupos gjag " +
                    "INNER JOIN ges_jerarquias_aprobaciones_grupos_usuarios gjagu ON gjagu.GesJerarquiaAprobacionGrupoId = gjag.Id AND gjagu.Estado = 1 " +
                    "WHERE  gjag.GesJerarquiaAprobacionId = @JerarquiaAprobacionId AND gjag.Estado = 1 LIMIT 1";

                var resultado = new { JerarquiaAprobacionId = jerarquiaAprobacionId };
                existe = ADB.Query<Int32>(consulta, resultado) > 0;
            }
            catch (Exception e) { throw; }

            return existe;
        }

        #endregion

        #region inserts

        /// <summary>
        /// Inserts a hierarchy row inside the caller's transaction tr and returns the id that
        /// ADB.Insert yields for it, which the group and group-user inserts then take. Scope
        /// arguments left null are sent as null parameters. This method does not check for an
        /// active hierarchy with the same type and scope; the ExisteActivo overload that takes tr
        /// does.
        /// </summary>
        public static Int64? CrearJerarquiaAprobacion(Int64 jerarquiaAprobacionTipoId, dynamic sesion, object tr, Int64? empresaId = null, Int64? clienteId = null, Int64? centroCostoId = null, float? rentabilidad = null)
        {
            Int64? jerarquiaAprobacionId = null;
            try
            {
                var insercion = "INSERT INTO ges_jerarquias_aprobaciones (GenJerarquiaAprobacionTipoId,GesEmpresaId,GesClienteId,GesEmpresaCentroCostoId,Rentabilidad,UsuarioId,IpAddress,UserAgent) " +
                    " VALUES(@JerarquiaAprobacionTipoId,@EmpresaId,@ClienteId,@EmpresaCentroCostoId,@Rentabilidad,@SesionId,@IpAddress,@UserAgent) ";

                // sesion is dynamic, so Id, IpAddress and UserAgent are resolved only at run time,
                // and an object lacking one of them throws here rather than failing to compile.
                // sesion.Id fills the UsuarioId audit column.
                var resultado = new { JerarquiaAprobacionTipoId = jerarquiaAprobacionTipoId, EmpresaId = empresaId, ClienteId = clienteId, EmpresaCentroCostoId = centroCostoId, Rentabilidad = rentabilidad, SesionId = sesion.Id, IpAddress = sesion.IpAddress, UserAgent = sesion.UserAgent };

                jerarquiaAprobacionId = ADB.Insert(insercion, resultado, tr);
            }
            catch (Exception e) { throw; }

            return jerarquiaAprobacionId;
        }

        /// <summary>
        /// Adds a group to an existing hierarchy within tr. Orden is stored exactly as given, with
        /// no check for duplicates or gaps among sibling groups. posicionRentabilidadId stays NULL
        /// when the group is not tied to a profitability position.
        /// </summary>
        public static Int64? CrearJerarquiaAprobacionGrupo(Int64 jerarquiaAprobacionId, string nombre, int orden, dynamic sesion, object tr, int? posicionRentabilidadId = null)
        {
            Int64? jerarquiaGrupoId = null;
            try
            {
                var insercion = "INSERT INTO ges_jerarquias_aprobaciones_grupos (GesJerarquiaAprobacionId,Nombre,Orden,PosicionRentabilidad,UsuarioId,IpAddress,UserAgent)" +
                    "VALUES (@JerarquiaAprobacionId,@Grupo,@Orden,@PosicionRentabilidad,@SesionId,@IpAddress,@UserAgent)";

                var resultado = new { JerarquiaAprobacionId = jerarquiaAprobacionId, Grupo = nombre, Orden = orden, PosicionRentabilidad = posicionRentabilidadId, SesionId = sesion.Id, IpAddress = sesion.IpAddress, UserAgent = sesion.UserAgent };

                jerarquiaGrupoId = ADB.Insert(insercion, resultado, tr);
            }
            catch (Exception e) { throw; }

            return jerarquiaGrupoId;
        }

        /// <summary>
        /// Links a user to a group, storing both the hierarchy id and the group id. Nothing here
        /// checks that the group belongs to that hierarchy, so callers must pass a matching pair.
        /// </summary>
        public static Int64? CrearJerarquiaAprobacionGrupoUsuario(Int64 jerarquiaAprobacionId, Int64 jerarquiaAprobacionGrupoId, Int64 usuarioId, dynamic sesion, object tr)
        {
            Int64? jerarquiaGrupoUsuarioId = null;
            try
            {
                var insercion = "INSERT INTO ges_jerarquias_aprobaciones_grupos_usuarios (GesJerarquiaAprobacionId,GesJerarquiaAprobacionGrupoId,GesUsuarioId,IpAddress,UsuarioId,UserAgent) " +
                    "VALUES(@JerarquiaAprobacionId,@JerarquiaAprobacionGrupoId,@UsuarioId,@IpAddress,@SesionId,@UserAgent)";

                // usuarioId is the member and goes to GesUsuarioId, while sesion.Id goes to the
                // UsuarioId audit column.
                var resultado = new { JerarquiaAprobacionId = jerarquiaAprobacionId, JerarquiaAprobacionGrupoId = jerarquiaAprobacionGrupoId, UsuarioId = usuarioId, SesionId = sesion.Id, IpAddress = sesion.IpAddress, UserAgent = sesion.UserAgent };

                jerarquiaGrupoUsuarioId = ADB.Insert(insercion, resultado, tr);
            }
            catch (Exception e) { throw; }

            return jerarquiaGrupoUsuarioId;
        }

        #endregion

        #region Update

        public static bool ExisteActivo(Int64 jerarquiaAprobacionTipoId, Int64? empresaId, Int64? clienteId, Int64? centroCostoId, Int64? excluirId = null)
        {
            var existe = false;
            try
            {
                var consulta = "SELECT COUNT(*) " +
                    "FROM   ges_jerarquias_aprobaciones " +
                    "WHERE  GenJerarquiaAprobacionTipoId = @JerarquiaAprobacionTipoId AND Estado = 1 ";

                consulta += !empresaId.HasValue ? "AND GesEmpresaId IS NULL " : "AND GesEmpresaId = @EmpresaId ";
                consulta += !clienteId.HasValue ? "AND GesClienteId IS NULL " : "AND GesClienteId = @ClienteId ";
                consulta += !centroCostoId.HasValue ? "AND GesEmpresaCentroCostoId IS NULL " : "AND GesEmpresaCentroCostoId = @CentroCostoId ";

                // excluirId leaves one row out of the count, so a hierarchy compared against its
                // own scope is not counted as a duplicate of itself.
                consulta = (excluirId.HasValue) ? consulta + " AND Id <> @Id" : consulta;

                var resultado = new { JerarquiaAprobacionTipoId = jerarquiaAprobacionTipoId, EmpresaId = empresaId, ClienteId = clienteId, CentroCostoId = centroCostoId, Id = excluirId };

                existe = ADB.Query<Int32>(consulta, resultado) > 0;
            }
            catch (Exception e) { throw; }

            return existe;
        }

        /// <summary>
        /// Runs the check on the caller's transaction, so rows inserted earlier in the same
        /// transaction are seen. Unlike the overload above, it compares all three scope columns
        /// with the null-safe "<=>", so a scope left empty matches an empty one.
        /// </summary>
        public static bool ExisteActivo(Int64 jerarquiaAprobacionTipoId, Int64? empresaId, Int64? clienteId, Int64? centroCostoId, object tr, Int64? excluirId = null)
        {
            var existe = false;
            try
            {
                var consulta = "SELECT COUNT(*) " +
                    "FROM   ges_jerarquias_aprobaciones " +
                    "WHERE  GenJerarquiaAprobacionTipoId = @JerarquiaAprobacionTipoId AND Estado = 1 AND GesEmpresaId <=> @EmpresaId AND GesClienteId <=> @ClienteId AND GesEmpresaCentroCostoId <=> @CentroCostoId ";

                // As in the overload above, excluirId keeps a given row from counting against
                // itself.
                consulta = (excluirId.HasValue) ? consulta + " AND Id <> @Id" : consulta;

                var resultado = new { JerarquiaAprobacionTipoId = jerarquiaAprobacionTipoId, EmpresaId = empresaId, ClienteId = clienteId, CentroCostoId = centroCostoId, Id = excluirId };

                existe = ADB.Query<Int32>(consulta, resultado, tr) > 0;
            }
            catch (Exception e) { throw; }

            return existe;
        }

        #endregion

        #region Consultar

        /// <summary>
        /// Reads the company scope of a hierarchy by Id. No Estado filter is applied, so inactive
        /// hierarchies are read as well. A null result can mean either no row with that Id or a
        /// hierarchy without a company scope.
        /// </summary>
        public static Int64? ConsultarEmpresaId(Int64 id)
        {
            Int64? empresaId = null;
            try
            {
                var consulta = "SELECT GesEmpresaId AS EmpresaId " +
                    "FROM   ges_jerarquias_aprobaciones " +
                    "WHERE  Id = @Id LIMIT 1";

                var resultado = new { Id = id };

                empresaId = ADB.Query<Int64?>(consulta, resultado);
            }
            catch (Exception e) { throw; }

            return empresaId;
        }

        /// <summary>
        /// Same pattern as ConsultarEmpresaId, here for the client column, also without an Estado
        /// filter.
        /// </summary>
        public static Int64? ConsultarClienteId(Int64 id)
        {
            Int64? clienteId = null;
            try
            {
                var consulta = "SELECT GesClienteId AS ClienteId " +
                    "FROM   ges_jerarquias_aprobaciones " +
                    "WHERE  Id = @Id LIMIT 1";

                var resultado = new { Id = id };

                clienteId = ADB.Query<Int64?>(consulta, resultado);
            }
            catch (Exception e) { throw; }

            return clienteId;
        }

        /// <summary>
        /// Same pattern for the cost-center column; a null result is ambiguous in the same way.
        /// </summary>
        public static Int64? ConsultarCentroCostoId(Int64 id)
        {
            Int64? centroCostoId = null;
            try
            {
                var consulta = "SELECT GesEmpresaCentroCostoId AS CentroCostoId " +
                    "FROM   ges_jerarquias_aprobaciones " +
                    "WHERE  Id = @Id LIMIT 1";

                var resultado = new { Id = id };

                centroCostoId = ADB.Query<Int64?>(consulta, resultado);
            }
            catch (Exception e) { throw; }

            return centroCostoId;
        }

        /// <summary>
        /// Returns the type id stored on the hierarchy, also reading inactive rows.
        /// </summary>
        public static Int64? ConsultarJerarquiaAprobacionTipoId(Int64 id)
        {
            Int64? jerarquiaAprobacionTipoId = null;
            try
            {
                var consulta = "SELECT GenJerarquiaAprobacionTipoId AS JerarquiaAprobacionTipoId " +
                    "FROM   ges_jerarquias_aprobaciones " +
                    "WHERE  Id = @Id LIMIT 1";

                var resultado = new { Id = id };

                jerarquiaAprobacionTipoId = ADB.Query<Int64?>(consulta, resultado);
            }
            catch (Exception e) { throw; }

            return jerarquiaAprobacionTipoId;
        }

        #endregion

        #region delete

        /// <summary>
        /// Deactivates the member links of the hierarchy's groups inside tr and returns what
        /// ADB.Update reports. The subquery only selects groups that are still active, so this must
        /// run before DesactivarGrupos; in the other order it finds no groups and the member rows
        /// stay active.
        /// </summary>
        public static int? DesactivarGruposUsuarios(Int64 jerarquiaAprobacionId, object tr)
        {
            int? filasDesactivadas = null;
            try
            {
                // Rows are matched through their group id, not through the
                // GesJerarquiaAprobacionId column that grupos_usuarios also stores.
                var consulta = "UPDATE ges_jerarquias_aprobaciones_grupos_usuarios " +
                    "SET    Estado = 0 " +
                    "WHERE  GesJerarquiaAprobacionGrupoId IN (SELECT Id FROM ges_jerarquias_aprobaciones_grupos WHERE GesJerarquiaAprobacionId = @JerarquiaAprobacionId AND Estado = 1)";

                var resultado = new { JerarquiaAprobacionId = jerarquiaAprobacionId };

                filasDesactivadas = ADB.Update(consulta, resultado, tr);
            }
            catch (Exception e) { throw; }

            return filasDesactivadas;
        }

        /// <summary>
        /// Sets Estado = 0 on every group of the hierarchy with no Estado filter, so groups that
        /// are already inactive are written again. The hierarchy row itself is not changed here.
        /// </summary>
        public static int? DesactivarGrupos(Int64 jerarquiaAprobacionId, object tr)
        {
            int? filasDesactivadas = null;
            try
            {
                var consulta = "UPDATE ges_jerarquias_aprobaciones_grupos SET Estado = 0 WHERE GesJerarquiaAprobacionId = @JerarquiaAprobacionId";

                var resultado = new { JerarquiaAprobacionId = jerarquiaAprobacionId };

                filasDesactivadas = ADB.Update(consulta, resultado, tr);
            }
            catch (Exception e) { throw; }

            return filasDesactivadas;
        }

        #endregion
    }
}
