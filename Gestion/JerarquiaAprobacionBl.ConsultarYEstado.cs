/*
 * Reads one approval hierarchy, lists its active groups with their active users, and switches a
 * hierarchy's active flag. Each method wraps its result in a Transaction and sets State to Ok only
 * after its database calls succeed; any exception becomes the transaction message instead.
 * ListarGrupos runs one user query per group and attaches that list through dynamic binding.
 * CambiarEstado checks for a duplicate only when activating.
 */
using PPE.Utils;
using System;
using System.Collections.Generic;
using System.Dynamic;

namespace BL.Gestion
{
    public partial class JerarquiaAprobacionBl
    {
        public Transaction Consultar<T>(long id)
        {
            Transaction trx = new Transaction();

            try
            {
                // The LEFT JOINs keep the hierarchy row even when its company, client or cost
                // centre is missing; those names then come back null.
                string sql = "SELECT gja.Id AS Id,gja.GenJerarquiaAprobacionTipoId AS JerarquiaAprobacionTipoId,ge.NombreComercial AS Empresa,gc.NombreComercial AS Cliente,gecc.Nombre AS CentroCosto,gja.Rentabilidad AS PorcentajeRentabilidad FROM ges_jerarquias_aprobaciones gja LEFT JOIN ges_empresas ge ON ge.Id = gja.GesEmpresaId LEFT JOIN ges_clientes gc ON gc.Id = gja.GesClienteId LEFT JOIN ges_empresas_centros_costo gecc ON gecc.Id = gja.GesEmpresaCentroCostoId WHERE gja.Id = @Id";

                T dato = DAL.ADB.Query<T>(sql, new { Id = id });

                trx.State = TransactionState.Ok;
                trx.Result = dato;
            }
            catch (Exception ex)
            {
                // State is not set to Ok on this path, so callers can tell the failure apart from
                // an empty result.
                trx.Message = ex.Message;
            }

            return trx;
        }

        public Transaction ListarGrupos<T, U>(long jerarquiaAprobacionId)
        {
            Transaction trx = new Transaction();

            try
            {
                string sqlGrupos = "SELECT Id,Nombre AS Grupo,Orden,PosicionRentabilidad AS PosicionRentabilidadId FROM ges_jerarquias_aprobaciones_grupos WHERE GesJerarquiaAprobacionId = @JerarquiaAprobacionId AND Estado = 1";

                string sqlUsuarios = "SELECT gu.Id AS Id,gp.NombreCompleto AS Nombre FROM ges_jerarquias_aprobaciones_grupos_usuarios gjagu INNER JOIN ges_usuarios gu ON gu.Id = gjagu.GesUsuarioId AND gu.Estado = 1 INNER JOIN ges_personas gp ON gu.GesPersonaId = gp.Id AND gp.Estado = 1 WHERE gjagu.GesJerarquiaAprobacionGrupoId = @JerarquiaAprobacionGrupoId AND gjagu.Estado = 1";

                var parameters = new { JerarquiaAprobacionId = jerarquiaAprobacionId };

                List<T> grupos = DAL.ADB.QueryList<T>(sqlGrupos, parameters);

                // With no groups there are no user queries, and the null list is returned as the
                // result.
                if (grupos != null)
                {
                    foreach (T grupo in grupos)
                    {
                        // Dynamic binding lets Usuarios be set on any T; if T has no writable
                        // Usuarios member, the binder throws and the catch reports it.
                        dynamic item = grupo;

                        var parametrosUsuarios = new { JerarquiaAprobacionGrupoId = item.Id };

                        // This issues one query per group, so three groups mean three extra round
                        // trips.
                        item.Usuarios = DAL.ADB.QueryList<U>(sqlUsuarios, parametrosUsuarios);
                    }
                }

                trx.Result = grupos;
                trx.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                trx.Message = ex.Message;
            }

            return trx;
        }

        public Transaction CambiarEstado(dynamic model)
        {
            Transaction trx = new Transaction();

            try
            {
                // Deactivation skips the duplicate check and goes straight to the update.
                if (model.Estado)
                {
                    // Four separate lookups fetch the stored type, company, client and cost centre
                    // ids, and the hierarchy's own id is passed last.
                    if (ExisteActivo(ConsultarJerarquiaAprobacionTipoId(model.Id), ConsultarEmpresaId(model.Id), ConsultarClienteId(model.Id), ConsultarCentroCostoId(model.Id), model.Id))
                    {
                        trx.Message = "Ya existe una Jerarquia de Aprobacion con la misma (Empresa, Cliente y Centro de Costo)";
                        // Returning here leaves State unset, so the caller sees the message as a
                        // rejection.
                        return trx;
                    }
                }

                string sql = "UPDATE ges_jerarquias_aprobaciones SET Estado = @Estado WHERE Id = @Id ";

                var parametros = new { Id = model.Id, Estado = model.Estado };

                DAL.ADB.Update(sql, parametros);

                trx.State = TransactionState.Ok;
                trx.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                trx.Message = ex.Message;
            }

            return trx;
        }
    }
}
