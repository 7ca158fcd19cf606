/*
 * Returns one page of active savings-account book entries for a bank and a bank product type, with
 * optional free-text search, in the shape a paged table request expects. The same FROM and WHERE
 * text feeds a count query and then, only when the count is positive, a select that adds ordering
 * and paging from the request. Rows and total go back in a Transaction, and an exception leaves
 * only its message there.
 */
using DAL;
using PPE.Utils;
using System;
using System.Collections.Generic;

namespace BL.Gestion
{
    public class EmpresaBancoLibroBl
    {
        /// <summary>
        /// Id is bound as GenTipoProductoBancoId, not as a row id, and BancoId as GesBancoId.
        /// </summary>
        public Transaction ListarCuentasAhorros<T>(long? Id, long? BancoId, RequestDT request)
        {
            Transaction transaction = new Transaction();
            try
            {
                string countSql = "SELECT COUNT(1) AS Total ";
                string sql = "FROM ges_empresas_bancos_libros gebl " +
                             "INNER JOIN gen_marcas_cuentas_ahorros gmca " +
                             "ON gmca.Id = gebl.GenMarcaCuentaAhorroId " +
                             "INNER JOIN ges_empresas_bancos_productos gebp " +
                             "ON gebp.Id = gebl.GesEmpresaBancoProductoId " +
                             "LEFT JOIN ges_usuarios gu ON gu.Id = gebl.GesUsuarioRetiroId " +
                             "LEFT JOIN ges_personas gpe ON gpe.Id = gu.GesPersonaId ";
                string where = "WHERE gebl.Estado = 1 AND gebp.GesBancoId = @GesBancoId AND gebp.GenTipoProductoBancoId = @GenTipoProductoBancoId ";
                string search = request.search.value;

                // user search
                if (!string.IsNullOrEmpty(search))
                    where += "AND ( gebl.Id LIKE @Search OR gebl.AFavorDe LIKE @Search OR gmca.Nombre LIKE @Search OR gpe.NombreCompleto LIKE @Search ) ";

                string limit = request.SqlLimit;
                string order = request.SqlOrder;
                // The count omits order and limit so RecordsTotal reflects every filtered row, not
                // just one page.
                string finalCountQuery = $"{countSql} {sql} {where}";
                // Search is always sent, wrapped as %value%, even when the WHERE clause has no
                // @Search placeholder.
                int count = ADB.Query<int>(finalCountQuery, new { Search = $"%{search}%", GesBancoId = BancoId, GenTipoProductoBancoId = Id });
                List<T> listResult = new List<T>();
                if (count > 0)
                {
                    string selectSql = "SELECT gebl.Id, gebl.AFavorDe, gebl.Valor, gmca.Nombre AS Tipo, gpe.NombreCompleto AS RetiradoPor, gebl.FechaHoraRetiro AS FechaRetiro, gmca.Id as TipoId ";
                    // Order and limit come ready-made from the request and are appended after the
                    // shared filter.
                    string finalQuery = $"{selectSql} {sql} {where} {order} {limit}";
                    listResult = ADB.QueryList<T>(finalQuery, new { Search = $"%{search}%", GesBancoId = BancoId, GenTipoProductoBancoId = Id });
                }
                transaction.Result = listResult;
                transaction.RecordsTotal = count;
                // State becomes Ok only after both queries finish without throwing.
                transaction.State = TransactionState.Ok;
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            return transaction;
        }
    }
}
