/*
 * Builds permission trees for a module from the ges_permisos table, one level per query. Listar
 * and ListarPoRol fetch the top-level permissions (those with no parent) and fill each node's
 * children by calling ConsultaHijos or ConsultaHijosRolID, which recurse until a permission has no
 * children. Each node carries an id and a text, and the role-based children also carry a checked
 * flag. Errors from any level of the recursion reach the public method, which returns them in the
 * Transaction's Message instead of throwing.
 */
using DAL;
using PPE.Utils;
using System;
using System.Collections.Generic;

namespace BL.Parametrizacion
{
    public class PermisoBl
    {
        /// <summary>
        /// State is set to Ok only after the whole tree is built. On an exception, only Message is
        /// set.
        /// </summary>
        public Transaction Listar<T>(long moduloId)
        {
            Transaction transaction = new Transaction();

            try
            {
                string sqlCount = @"SELECT COUNT(*)
                FROM ges_permisos
                WHERE GesModuloId = @ModuloId AND GesPermisoPadreId IS NULL";

                var parametros = new { ModuloId = moduloId };

                // The count runs first. When it is zero, the select is skipped and an empty list
                // is returned with state Ok.
                var cantidadRegistros = ADB.Query<int>(sqlCount, parametros);

                List<T> lst = new List<T>();

                if (cantidadRegistros > 0)
                {
                    string sqlSelect = @"SELECT Id as id, Nombre as text
                FROM ges_permisos
                WHERE GesModuloId = @ModuloId AND GesPermisoPadreId IS NULL";

                    lst = ADB.QueryList<T>(sqlSelect, parametros);

                    // Items are bound at run time, so T must expose an id and a settable children
                    // member that accepts a List<T>. Otherwise the assignment throws, and the
                    // error lands in the catch below.
                    foreach(dynamic item in lst)
                    {
                        item.children = ConsultaHijos<T>(item.id);
                    }
                }

                transaction.Result = lst;
                transaction.State = TransactionState.Ok;

            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }

            return transaction;
        }

        /// <summary>
        /// The moduloId argument is matched against GesPermisoPadreId, so callers pass a parent
        /// permission id. Recursion stops at rows that have no children.
        /// </summary>
        public static List<T> ConsultaHijos<T>(long moduloId)
        {
            var lst = new List<T>();

            try
            {
                string sqlCount = @"SELECT COUNT(*)
                FROM ges_permisos
                WHERE GesPermisoPadreId = @ModuloId";

                var parametros = new { ModuloId = moduloId };

                var cantidadRegistros = ADB.Query<int>(sqlCount, parametros);

                if (cantidadRegistros > 0)
                {
                    string sqlSelect = @"SELECT Id as id, Nombre as text
                FROM ges_permisos
                WHERE GesPermisoPadreId = @ModuloId";

                    lst = ADB.QueryList<T>(sqlSelect, parametros);

                    foreach (dynamic item in lst)
                    {
                        item.children = ConsultaHijos<T>(item.id);
                    }
                }
            }
            catch (Exception)
            {
                // The rethrow passes the exception up through every recursive level to the public
                // caller's catch.
                throw;
            }

            return lst;
        }

        public Transaction ListarPoRol<T>(long moduloId, long rolId)
        {
            Transaction transaction = new Transaction();

            try
            {
                // Because this is a LEFT JOIN, every top-level permission of the module is kept
                // whether or not the role has it. The role filter sits in the ON clause, not the
                // WHERE clause.
                string sqlCount = @"SELECT COUNT(*)
                FROM ges_permisos t1 LEFT JOIN ges_roles_permisos t2 ON t2.GesPermisoId = t1.Id AND t2.GesRolId = @RolID
                WHERE GesModuloId = @ModuloId AND GesPermisoPadreId IS NULL";

                var parametros = new { ModuloId = moduloId, RolId = rolId };

                var cantidadRegistros = ADB.Query<int>(sqlCount, parametros);

                List<T> lst = new List<T>();

                if (cantidadRegistros > 0)
                {
                    // DISTINCT collapses repeated rows that the join could produce for the same
                    // permission.
                    string sqlSelect = @"SELECT DISTINCT t1.Id as id, t1.Nombre as text 
                FROM ges_permisos t1 LEFT JOIN ges_roles_permisos t2 ON t2.GesPermisoId = t1.Id AND t2.GesRolId = @RolID
                WHERE GesModuloId = @ModuloId AND GesPermisoPadreId IS NULL";

                    lst = ADB.QueryList<T>(sqlSelect, parametros);

                    foreach (dynamic item in lst)
                    {
                        item.children = ConsultaHijosRolID<T>(item.id, rolId);
                    }
                }

                transaction.Result = lst;
                transaction.State = TransactionState.Ok;

            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Unlike the top level, children here are limited to active permissions (Estado = 1), and
        /// only active role links count.
        /// </summary>
        public static List<T> ConsultaHijosRolID<T>(long moduloId, long rolId)
        {
            var lst = new List<T>();

            try
            {
                string sqlCount = @"SELECT COUNT(*)
                FROM ges_permisos t1 LEFT JOIN ges_roles_permisos t2 ON t2.GesPermisoId = t1.Id AND t2.GesRolId = @RolID AND t2.Estado = 1 
                WHERE t1.Estado = 1 AND t1.GesPermisoPadreId = @ModuloId ";

                var parametros = new { ModuloId = moduloId, RolId = rolId };

                var cantidadRegistros = ADB.Query<int>(sqlCount, parametros);

                if (cantidadRegistros > 0)
                {
                    // checked is 1 when an active link to the role exists. For example, a child
                    // linked to role 3 with Estado 1 yields 1, and an unlinked child yields 0.
                    string sqlSelect = @"SELECT DISTINCT t1.Id as id, t1.Nombre as text, CASE WHEN t2.Id IS NOT NULL THEN 1 ELSE 0 END as checked 
                FROM ges_permisos t1 LEFT JOIN ges_roles_permisos t2 ON t2.GesPermisoId = t1.Id AND t2.GesRolId = @RolID AND t2.Estado = 1 
                WHERE t1.Estado = 1 AND t1.GesPermisoPadreId = @ModuloId ";

                    lst = ADB.QueryList<T>(sqlSelect, parametros);

                    foreach (dynamic item in lst)
                    {
                        item.children = ConsultaHijosRolID<T>(item.id, rolId);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            return lst;
        }
    }
}
