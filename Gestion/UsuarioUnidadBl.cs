/*
 * Handles the assignment of users to business units and the lookups that feed that screen: paged
 * listing, bulk creation, status and default-unit changes, and lists of a user's companies and of
 * the units still open to them. Listar, Crear, Editar and EditarPorDefecto open their own MySQL
 * connection through AccesoBaseDatos and close it in a finally block. The two private existence
 * checks open a separate connection of their own, and they run before the write they guard. The
 * two company-level lists go through DAL.ADB with an anonymous parameter object. Errors are
 * caught, and their text is returned in Transaction.Message rather than thrown.
 */
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;
using System;
using System.Collections.Generic;
using static DAL.ADB;

namespace BL.Gestion
{
    /// <summary>
    /// Clase que contiene todas las operaciones de usuario
    /// </summary>
    public class UsuarioUnidadBl
    {
        /// <summary>
        /// Método que lista las asignaciones de usuario a unidad
        /// </summary>
        /// <typeparam name="T">Tipo genérico de la lista</typeparam>
        /// <param name="request">Objeto request de la petición</param>
        /// <returns></returns>
        public Transaction Listar<T>(RequestDT request)
        {
            Transaction respuesta = new Transaction();
            // The connection starts as an unopened instance, so con is never null when the finally
            // block passes it to CerrarConexion, even if AbrirConexion throws.
            MySqlConnection con = new MySqlConnection();
            try
            {
                con = AccesoBaseDatos.AbrirConexion();
                // The FROM clause only keeps persons and users with Estado 1 who are not super
                // admins, whose unit and company are also active. The WHERE clause admits
                // assignments that are active or deactivated.
                string consulta = "SELECT COUNT(*) ", formCount = "FROM ges_usuarios_unidades_negocio guc INNER JOIN (SELECT gu.Id, gu.UserName, gp.PrimerNombre, gp.SegundoNombre, gp.PrimerApellido, gp.SegundoApellido, gp.Documento FROM ges_usuarios gu INNER JOIN ges_personas gp ON gp.Id = gu.GesPersonaId AND gp.Estado = 1 AND gu.EsSuperAdmin = 0 WHERE gu.Estado = 1) gp ON gp.Id = guc.GesUsuarioId INNER JOIN ges_unidades_negocio gc on gc.Id = guc.GesUnidadNegocioId AND gc.Estado = 1 INNER JOIN ges_empresas gcp on gcp.Id = gc.GesEmpresaId  AND gcp.Estado = 1 ", wheres = "WHERE (guc.Estado = 1 OR guc.Estado = 0) ", search = request.search.value;
                // The filter is applied only when the grid sends a search value; it matches the
                // username, the unit name, the company's commercial name, the four name parts and
                // the document.
                if (search != null)
                    wheres += " AND (gp.UserName LIKE @Search OR (gc.Nombre LIKE @Search) OR (gc.Nombre LIKE @Search) OR (gcp.NombreComercial LIKE @Search) OR (gp.PrimerNombre LIKE @Search OR gp.SegundoNombre LIKE @Search OR gp.PrimerApellido LIKE @Search OR gp.SegundoApellido LIKE @Search) OR (gp.Documento LIKE @Search)) ";
                var cadena = consulta + " " + formCount + " " + wheres;
                int countData;
                using (MySqlCommand command = con.CreateCommand())
                {
                    command.CommandText = cadena;
                    command.Prepare();
                    // @Search is bound even when the filter is absent, because the same parameter
                    // code serves both cases; a search of "ana" becomes "%ana%", a substring
                    // match.
                    command.Parameters.AddWithValue("@Search", "%" + search + "%");
                    countData = Convert.ToInt32(command.ExecuteScalar().ToString());
                }
                List<T> data = new List<T>();
                // The page query is skipped when the count is zero, so Result is an empty list and
                // RecordsTotal is 0.
                if (countData > 0)
                {
                    // PorDefecto 1 is shown as 'Si' and anything else as 'No'; Estado 1 is shown
                    // as 'Activado' and anything else as 'Desactivado'.
                    string select = "SELECT guc.Id AS Id, gc.Nombre AS Unidad, gcp.NombreComercial as Empresa, CASE guc.PorDefecto WHEN 1 THEN 'Si' ELSE 'No' END AS Defecto,"
                        + "gp.UserName AS UserName, gp.PrimerNombre AS PrimerNombre, gp.SegundoNombre AS SegundoNombre, gp.PrimerApellido AS PrimerApellido, gp.SegundoApellido AS SegundoApellido, gp.Documento AS Documento,"
                        + "CASE guc.Estado WHEN 1 THEN 'Activado' ELSE 'Desactivado' END AS Estado";
                    string limit = request.SqlLimit;
                    // Order and limit come prebuilt from the request and are concatenated, not
                    // bound. Every "Nombre" becomes "PrimerNombre", so "ORDER BY Nombre ASC" sorts
                    // by the person's first name.
                    string order = request.SqlOrder.Replace("Nombre", "PrimerNombre");
                    // The FROM and WHERE text are reused from the count so the total and the page
                    // use the same filter.
                    string joinSelect = select + " " + formCount + " " + wheres + " " + order + " " + limit;
                    using (MySqlCommand command = con.CreateCommand())
                    {
                        command.CommandText = joinSelect;
                        command.Prepare();
                        command.Parameters.AddWithValue("@Search", "%" + search + "%");
                        using (MySqlDataReader reader = command.ExecuteReader())
                        {
                            // Maps each row to T by column alias, so T's members must match the
                            // aliases in the select above.
                            data = reader.AutoMapperList<T>();
                        }
                    }
                }
                respuesta.Result = data;
                respuesta.RecordsTotal = countData;
                respuesta.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                // On failure only Message is set; State keeps whatever value a new Transaction
                // has.
                respuesta.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }
            return respuesta;
        }

        /// <summary>
        /// Método que crea una asignación de un usuario a una unidad
        /// </summary>
        /// <param name="model">Json con los datos de la asignación</param>
        /// <returns></returns>
        public Transaction Crear(dynamic model)
        {
            Transaction respuesta = new Transaction();
            MySqlConnection con = new MySqlConnection();
            try
            {
                // The as cast yields null if Unidades is not exactly a List<long>. The foreach
                // then throws, and the outer catch turns that into the Message.
                List<long> unidades = model.Unidades as List<long>;
                foreach (long unidadId in unidades)
                {
                    // Every unit is checked before anything is written, and the first stored pair
                    // returns early, so no row is inserted. Each check uses its own connection.
                    if (ExisteUsuarioUnidad(model.UsuarioId, unidadId))
                        return new Transaction { Message = "Ya existe una asignación con el mismo usuario y unidad de negocio." };
                }

                con = AccesoBaseDatos.AbrirConexion();
                // All inserts share this transaction, so a list of three units either adds three
                // rows or none.
                MySqlTransaction myTrans = con.BeginTransaction();

                string insertRol = "INSERT INTO ges_usuarios_unidades_negocio (GesUsuarioId, GesUnidadNegocioId) "
                 + "VALUES (@GesUsuarioId, @GesUnidadNegocioId)";
                try
                {
                    // An empty list inserts nothing but still commits and reports Ok.
                    foreach (long unidadId in unidades)
                    {
                        using (MySqlCommand command = con.CreateCommand())
                        {
                            command.Transaction = myTrans;
                            command.CommandText = insertRol;
                            command.Prepare();
                            // Only the user and unit ids are supplied; Estado and PorDefecto take
                            // their column values from the database.
                            command.Parameters.AddWithValue("@GesUsuarioId", model.UsuarioId);
                            command.Parameters.AddWithValue("@GesUnidadNegocioId", unidadId);
                            command.ExecuteNonQuery();
                        }
                    }
                    myTrans.Commit();
                    respuesta.Message = "Transacción finalizada correctamente";
                    respuesta.State = TransactionState.Ok;
                }
                catch (Exception)
                {
                    // Rolls back every insert already made in this call, then rethrows so the
                    // outer catch reports the error text.
                    myTrans.Rollback();
                    throw;
                }

            }
            catch (Exception ex)
            {
                respuesta.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }
            return respuesta;
        }

        /// <summary>
        /// Método que verifica si existe la asignación
        /// </summary>
        /// <param name="usuarioId">Id del usuario</param>
        /// <param name="unidadId">Id de la unidad</param>
        /// <returns></returns>
        private static bool ExisteUsuarioUnidad(long usuarioId, long unidadId)
        {
            MySqlConnection con = new MySqlConnection();
            try
            {
                con = AccesoBaseDatos.AbrirConexion();
                // Rows are counted whatever their Estado, so a deactivated assignment still counts
                // as existing and blocks a new one for the same pair.
                string cadena = "SELECT COUNT(*) FROM ges_usuarios_unidades_negocio WHERE GesUsuarioId = @UsuarioId AND GesUnidadNegocioId = @GesUnidadNegocioId";
                using (MySqlCommand command = con.CreateCommand())
                {
                    command.CommandText = cadena;
                    command.Prepare();
                    command.Parameters.AddWithValue("@GesUnidadNegocioId", unidadId);
                    command.Parameters.AddWithValue("@UsuarioId", usuarioId);
                    // Convert.ToInt32 turns the COUNT(*) scalar into an int; any count above zero
                    // means the pair exists.
                    return Convert.ToInt32(command.ExecuteScalar()) > 0;
                }
            }
            catch (Exception)
            {
                // Rethrows to the caller, which reports the message; the finally still closes this
                // method's connection.
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }
        }


        /// <summary>
        /// Método que edita el estado de la asginación
        /// </summary>
        /// <param name="model">Json con los datos de la asignación</param>
        /// <returns></returns>
        public Transaction Editar(dynamic model)
        {
            Transaction respuesta = new Transaction();
            MySqlConnection con = new MySqlConnection();
            try
            {
                con = AccesoBaseDatos.AbrirConexion();
                // Only Estado changes; the user, unit and default flag of the assignment stay as
                // they are.
                string cadena = "UPDATE ges_usuarios_unidades_negocio SET Estado = @Estado WHERE Id = @Id";
                using (MySqlCommand command = con.CreateCommand())
                {
                    command.CommandText = cadena;
                    command.Prepare();
                    command.Parameters.AddWithValue("@Id", model.Id);
                    command.Parameters.AddWithValue("@Estado", model.Estado);
                    // State becomes Ok only when a row with that Id was updated; an unknown Id
                    // leaves State as it was on the new Transaction.
                    if (command.ExecuteNonQuery() > 0)
                    {
                        respuesta.State = TransactionState.Ok;
                        respuesta.Message = "Transacción finalizada correctamente.";
                    }
                }

            }
            catch (Exception ex)
            {
                respuesta.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }
            return respuesta;
        }

        /// <summary>
        /// Método que verifica si el usuario asigando solo tiene una unidad por defecto
        /// </summary>
        /// <param name="id">Id de la asgianción</param>
        /// <returns></returns>
        private static bool ExisteUsuarioUnidadPorDefecto(long id)
        {
            MySqlConnection con = new MySqlConnection();
            try
            {
                con = AccesoBaseDatos.AbrirConexion();
                // Counts the other default assignments of the same user. If user 7 has assignment
                // 10 marked default and assignment 11, id 11 finds 10 and returns true, while id
                // 10 excludes itself and returns false. An unknown id gives a NULL user id, which
                // matches nothing, so the result is false.
                string cadena = "SELECT COUNT(*) FROM ges_usuarios_unidades_negocio WHERE GesUsuarioId = (SELECT GesUsuarioId FROM ges_usuarios_unidades_negocio WHERE ID = @Id ) AND Id <> @Id AND PorDefecto = 1 ";
                using (MySqlCommand command = con.CreateCommand())
                {
                    command.CommandText = cadena;
                    command.Prepare();
                    command.Parameters.AddWithValue("@Id", id);
                    return Convert.ToInt32(command.ExecuteScalar()) > 0;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }
        }

        /// <summary>
        /// Método que edita la unidad por defecto
        /// </summary>
        /// <param name="model">Json con los datos</param>
        /// <returns></returns>
        public Transaction EditarPorDefecto(dynamic model)
        {
            Transaction respuesta = new Transaction();
            MySqlConnection con = new MySqlConnection();
            try
            {
                // The check runs whatever model.Defecto holds, so the request is rejected whenever
                // another assignment of the same user is already the default.
                if (ExisteUsuarioUnidadPorDefecto(model.Id))
                    return new Transaction { Message = "Ya hay una unidad de negocio por defecto asiganda a este usuario." };

                con = AccesoBaseDatos.AbrirConexion();
                // The default flag is written first; the user's own default unit is updated next,
                // on the same connection but outside any transaction.
                var cadena = "UPDATE ges_usuarios_unidades_negocio SET PorDefecto = @Defecto WHERE Id = @Id";
                using (MySqlCommand command = con.CreateCommand())
                {
                    command.CommandText = cadena;
                    command.Prepare();
                    command.Parameters.AddWithValue("@Id", model.Id);
                    command.Parameters.AddWithValue("@Defecto", model.Defecto);
                    if (command.ExecuteNonQuery() > 0)
                    {
                        respuesta.State = TransactionState.Ok;
                        respuesta.Message = "Transacción finalizada correctamente.";
                    }
                }
                // @Data receives the assignment id when Defecto is true, and null when it is
                // false.
                dynamic defaultUn = model.Id;
                if (model.Defecto == false)
                    defaultUn = null;

                // With a null @Data the inner select finds no row and yields NULL, which clears
                // the user's GesUnidadNegocioId. Otherwise the column takes the unit of assignment
                // model.Id. The outer WHERE finds the user who owns that assignment.
                cadena = "UPDATE ges_usuarios SET GesUnidadNegocioId = (SELECT guun1.GesUnidadNegocioId FROM ges_usuarios_unidades_negocio guun1 WHERE guun1.Id = @Data) "
                    + " WHERE Id = (SELECT GesUsuarioId FROM ges_usuarios_unidades_negocio WHERE Id = @Id)";
                using (MySqlCommand command = con.CreateCommand())
                {
                    command.CommandText = cadena;
                    command.Prepare();
                    command.Parameters.AddWithValue("@Id", model.Id);
                    command.Parameters.AddWithValue("@Data", defaultUn);
                    // Ok is set again here, so the result is Ok if either update touched a row.
                    if (command.ExecuteNonQuery() > 0)
                    {
                        respuesta.State = TransactionState.Ok;
                        respuesta.Message = "Transacción finalizada correctamente.";
                    }
                }
            }
            catch (Exception ex)
            {
                respuesta.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }
            return respuesta;
        }

        /// <summary>
        /// Método que lista las empresas asignadas a un usuario
        /// </summary>
        /// <typeparam name="T">Tipo genérico de lista</typeparam>
        /// <param name="id">Id del usuario </param>
        /// <param name="request">Request de la petición</param>
        /// <returns></returns>
        public Transaction ListarEmpresas<T>(long id, RequestDT request)
        {
            var respuesta = new Transaction();
            try
            {
                // Counts the user's active links to active companies. The user id is bound as
                // @UsuarioId from the anonymous object built below.
                string con = "SELECT COUNT(*) ", form = " FROM ges_usuarios_empresas gue INNER JOIN ges_empresas ge ON ge.Id = gue.GesEmpresaId AND ge.Estado = 1 ", wheres = " WHERE gue.Estado = 1 AND gue.GesUsuarioId = @UsuarioId", cadena = con + form + wheres;
                int conteo;
                var data = new List<T>();
                var parameter = new { UsuarioId = id };
                // DAL.ADB runs the query itself, so this method holds no connection of its own.
                conteo = DAL.ADB.Query<int>(cadena, parameter);
                if (conteo > 0)
                {
                    // DISTINCT removes repeated company rows; the sort is fixed to the commercial
                    // name ascending and only the page limit comes from the request.
                    string select = " select distinct ge.Id, ge.NombreComercial AS Empresa, ge.Nit ", limit = request.SqlLimit, order = " ORDER BY ge.NombreComercial ASC ", cadenaData = select + " " + form + " " + wheres + order + limit;
                    data = DAL.ADB.QueryList<T>(cadenaData, parameter);
                }
                // A new Transaction replaces respuesta on success; on failure the original
                // instance keeps only the Message.
                respuesta = new Transaction { Result = data, RecordsTotal = conteo, State = TransactionState.Ok };
            }
            catch (Exception e)
            {
                respuesta.Message = e.Message;
            }
            return respuesta;
        }

        /// <summary>
        /// Método que lista las unidades de una empresa no asignadas a un usuario
        /// </summary>
        /// <typeparam name="T">Tipo genérico de lista</typeparam>
        /// <param name="id">Id del usuario</param>
        /// <param name="id2">Id de la empresa</param>
        /// <param name="request">Request de la petición </param>
        /// <returns></returns>
        public Transaction ListarUnidadesNoAsignadas<T>(long id, long id2, RequestDT request)
        {
            var respuesta = new Transaction();
            try
            {
                // COUNT(DISTINCT) is used because joining through ges_usuarios_empresas can repeat
                // a unit once per link row of its company. Units already linked to the user are
                // excluded whatever the Estado of the link.
                string con = "SELECT COUNT(DISTINCT(gun.Id)) ", form = " FROM ges_usuarios_empresas gue INNER JOIN ges_empresas ge ON ge.Id = gue.GesEmpresaId INNER JOIN ges_unidades_negocio gun on gun.GesEmpresaId = ge.Id ", wheres = " WHERE ge.Estado = 1 AND ge.Id = @EmpresaId AND gun.Estado = 1 AND gun.ID NOT IN (SELECT GesUnidadNegocioId FROM ges_usuarios_unidades_negocio WHERE GesUsuarioId = @UsuarioId)", cadena = con + form + wheres;
                int conteo;
                var data = new List<T>();
                // id is the user and id2 the company, bound as @UsuarioId and @EmpresaId.
                var parameter = new { UsuarioId = id, EmpresaId = id2 };
                conteo = DAL.ADB.Query<int>(cadena, parameter);
                // As in ListarEmpresas, a zero count skips the page query and returns an empty
                // list.
                if (conteo > 0)
                {
                    // The page query reuses the count's FROM and WHERE, so the page and the total
                    // come from the same filter; DISTINCT collapses the repeated units.
                    string select = " select distinct gun.Id, gun.Nombre as Unidad ", limit = request.SqlLimit, order = " ORDER BY Nombre ASC ", cadenaData = select + " " + form + " " + wheres + order + limit;
                    data = DAL.ADB.QueryList<T>(cadenaData, parameter);
                }
                respuesta = new Transaction { Result = data, RecordsTotal = conteo, State = TransactionState.Ok };
            }
            catch (Exception e)
            {
                respuesta.Message = e.Message;
            }
            return respuesta;
        }
    }
}
