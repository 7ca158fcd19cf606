/*
 * Runs MySQL queries against the ges_ user tables to check logins, load a user's profile,
 * permissions and companies, and carry out a password reset. Each public instance method opens its
 * own connection through AccesoBaseDatos and runs parameterized commands. It closes the connection
 * in a finally block and returns a Transaction whose State, Message and Result report the outcome,
 * with caught exceptions copied into Message. The reset flow runs through the
 * CodigoRestablecerPassword column: RestablecerPassword writes a random code there,
 * ValidarCodigoRestablecerPassword checks that some active user still holds it, and
 * EstablecerNuevaPassword stores the encrypted password and sets the column back to NULL. The two
 * static lookups return a nullable id and let exceptions reach their caller.
 */
using System;
using PPE.Utils;

using MySql.Data.MySqlClient;
using MySqlHelper = MySql.Data.MySqlClient.MySqlHelper;
using PPE.Security;
using System.ComponentModel.DataAnnotations;
using DAL;

namespace BL.General
{
    public class ControlAccesoBl
    {
        /// <summary>
        /// Counts active users (Estado=1) whose UserName and Password columns equal the two
        /// arguments as passed. A count above zero becomes the Result with State Ok, so one
        /// matching row gives Result 1. When nothing matches, State stays as constructed and only
        /// the mismatch message is set, so callers must test State rather than Message or Result.
        /// </summary>
        public Transaction ValidarUsuarioPassword( string userName, string password)
        {
            Transaction ts = new Transaction();
            // Created up front so that CerrarConexion in finally receives a non-null object even
            // when AbrirConexion throws and the assignment below never runs.
            MySqlConnection conn = new MySqlConnection();

            try
            {
                conn = AccesoBaseDatos.AbrirConexion();

                string cmdText =
                    @"SELECT Count(*) FROM ges_usuarios 
                    WHERE UserName=@UserName AND Password=@Password AND Estado=1"
                    ;

                int count;
                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = cmdText;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@UserName", userName);
                    cmd.Parameters.AddWithValue("@Password", password);

                    // COUNT(*) always yields exactly one row, so ExecuteScalar has a value to
                    // return here, and Convert.ToInt32 turns the provider's numeric count into an
                    // int.
                    count = Convert.ToInt32(cmd.ExecuteScalar());
                }

                if (count > 0)
                {
                    ts.Result = count;
                    ts.State = TransactionState.Ok;
                    ts.Message = "Usuario logueado correctamente.";
                }
                else
                {
                    ts.Message = "El usuario y la contraseña que ingresaste no coinciden. Por favor, revisa e inténtalo de nuevo.";
                }

            }
            catch (Exception ex)
            {
                // Connection or query failures end up only as text in Message, and State is not
                // set to Ok, so to the caller they look like a failed login.
                ts.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }

            return ts;
        }

        /// <summary>
        /// Loads one active user's profile by user name and maps the row into a T through
        /// Utils.AutoMapper. The column aliases are the names under which the reader exposes each
        /// value to the mapper, so renaming an alias changes what the mapper receives.
        /// </summary>
        public Transaction ConsultarDatosUsuario<T>(string userName)
        {
            Transaction ts = new Transaction();
            MySqlConnection conn = new MySqlConnection();

            try
            {
                conn = AccesoBaseDatos.AbrirConexion();

                // The inner joins drop the user entirely when the person or role row is missing or
                // inactive. The left joins leave the business unit and company names null when
                // those rows are missing or inactive. Both Cargo and Rol come from the role name
                // gr.Nombre. LIMIT 1 keeps a single row even if the left joins to ges_cargos or
                // ges_empleados produce several matches.
                string cmdText =
                    @"SELECT gu.Id AS Id, 
                    gu.UserName AS UserName, 
                    gr.Nombre AS Cargo, 
                    gp.Correo AS Correo, 
                    gp.PrimerNombre AS PrimerNombre, 
                    gp.SegundoNombre AS SegundoNombre, 
                    gp.PrimerApellido AS PrimerApellido, 
                    gp.SegundoApellido AS SegundoApellido, 
                    gp.NombreCompleto AS NombreCompleto, 
                    gr.Id AS RolId, 
                    gr.Nombre AS Rol, 
                    gu.GesUnidadNegocioId AS UnidadNegocioId, 
                    gun.Nombre AS UnidadNegocio, 
                    gu.GesEmpresaId AS EmpresaId, 
                    gep.NombreComercial AS Empresa,
                    gp.Foto AS Foto
                    FROM ges_usuarios gu
                    INNER JOIN ges_personas gp ON gp.Id=gu.GesPersonaId AND gp.Estado=1
                    INNER JOIN ges_roles gr ON gr.Id=gu.GesRolId AND gr.Estado=1 
                    LEFT JOIN ges_unidades_negocio gun ON gun.Id=gu.GesUnidadNegocioId AND gun.Estado=1
                    LEFT JOIN ges_empresas gep ON gep.Id=gu.GesEmpresaId AND gep.Estado=1
                    LEFT JOIN ges_cargos gc ON gc.GesRolId=gr.Id AND gc.Estado=1
                    LEFT JOIN ges_empleados ge ON ge.GesPersonaId=gp.Id AND ge.Estado=1

                    WHERE gu.Estado=1
                    AND gu.UserName=@UserName LIMIT 1"
                    ;

                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = cmdText;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@UserName", userName);

                    using (MySqlDataReader dataReader = cmd.ExecuteReader())
                    {
                        // The Transaction is replaced as a whole, so State is Ok whenever the
                        // reader and mapper return without throwing, whatever the mapper built for
                        // an empty result.
                        ts = new Transaction
                        {
                            Result = Utils.AutoMapper<T>(dataReader),
                            State = TransactionState.Ok,
                        };
                    }

                    if (ts.State == TransactionState.Ko)
                        ts.Message = "Ocurrio un error al intentar consultar los datos.";
                }
            }
            catch (Exception ex)
            {
                ts.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }

            return ts;
        }

        /// <summary>
        /// Returns, as a list of T built by Utils.AutoMapperList, the names of active permissions
        /// granted directly to the user through active ges_usuarios_permisos rows. DISTINCT
        /// collapses a permission linked more than once, so two active links to the same permission
        /// yield one Nombre, and ORDER BY sorts the names.
        /// </summary>
        public Transaction ConsultarPermisosPorUsuario<T>( long usuarioId)
        {
            Transaction ts = new Transaction();
            MySqlConnection conn = new MySqlConnection();

            try
            {
                conn = AccesoBaseDatos.AbrirConexion();

                string cmdText =
                    @"SELECT DISTINCT( gp.Nombre ) AS Nombre
                    FROM ges_usuarios_permisos gup
                    INNER JOIN ges_permisos gp ON gp.Id=gup.GesPermisoId AND gp.Estado=1
                    WHERE gup.Estado=1 
                    AND gup.GesUsuarioId=@UsuarioId
                    ORDER BY gp.Nombre"
                    ;

                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = cmdText;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@UsuarioId", usuarioId);

                    using (MySqlDataReader dataReader = cmd.ExecuteReader())
                    {
                        ts = new Transaction
                        {
                            Result = Utils.AutoMapperList<T>(dataReader),
                            State = TransactionState.Ok,
                        };
                    }

                    if (ts.State == TransactionState.Ko)
                        ts.Message = "Ocurrio un error al intentar consultar los datos.";
                }
            }
            catch (Exception ex)
            {
                ts.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }

            return ts;
        }

        /// <summary>
        /// Same shape as ConsultarPermisosPorUsuario, but it reads grants from ges_roles_permisos
        /// for a role id. Merging role and direct permissions into one set is left to the caller.
        /// </summary>
        public Transaction ConsultarPermisosPorRol<T>( long rolId)
        {
            Transaction ts = new Transaction();
            MySqlConnection conn = new MySqlConnection();

            try
            {
                conn = AccesoBaseDatos.AbrirConexion();

                string cmdText =
                    @"SELECT DISTINCT( gp.Nombre ) AS Nombre
                    FROM ges_roles_permisos grp
                    INNER JOIN ges_permisos gp ON gp.Id=grp.GesPermisoId AND gp.Estado=1
                    WHERE grp.Estado=1 
                    AND grp.GesRolId=@RolId
                    ORDER BY gp.Nombre"
                    ;

                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = cmdText;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@RolId", rolId);

                    using (MySqlDataReader dataReader = cmd.ExecuteReader())
                    {
                        ts = new Transaction
                        {
                            Result = Utils.AutoMapperList<T>(dataReader),
                            State = TransactionState.Ok,
                        };
                    }

                    if (ts.State == TransactionState.Ko)
                        ts.Message = "Ocurrio un error al intentar consultar los datos.";
                }
            }
            catch (Exception ex)
            {
                ts.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }

            return ts;
        }

        /// <summary>
        /// Lists the distinct company ids linked to the user through active ges_usuarios_empresas
        /// rows, sorted ascending. A user with no links still gets State Ok, with whatever
        /// AutoMapperList builds from an empty reader.
        /// </summary>
        public Transaction ConsultarEmpresasPorUsuario<T>( long usuarioId)
        {
            Transaction ts = new Transaction();
            MySqlConnection conn = new MySqlConnection();

            try
            {
                conn = AccesoBaseDatos.AbrirConexion();

                string cmdText =
@"SELECT DISTINCT( GesEmpresaId ) AS EmpresaId 
FROM ges_usuarios_empresas 
WHERE Estado=1 AND GesUsuarioId=@UsuarioId
ORDER BY GesEmpresaId"
                    ;

                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = cmdText;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@UsuarioId", usuarioId);

                    using (MySqlDataReader dataReader = cmd.ExecuteReader())
                    {
                        ts = new Transaction
                        {
                            Result = Utils.AutoMapperList<T>(dataReader),
                            State = TransactionState.Ok,
                        };
                    }

                    if (ts.State == TransactionState.Ko)
                        ts.Message = "Ocurrio un error al intentar consultar los datos.";
                }
            }
            catch (Exception ex)
            {
                ts.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }

            return ts;
        }

        /// <summary>
        /// Starts a password reset for the active, non-super-admin user who owns the given
        /// document. It first resolves the user id, then loads contact data into a dynamic T and
        /// refuses users with neither Correo nor CorreoEmpresarial. Finally it stores a fresh
        /// random code in CodigoRestablecerPassword and returns the user data with that code added
        /// as Codigo. T must expose Correo, CorreoEmpresarial and a writable Codigo, because
        /// dataUsuario is accessed dynamically and a missing member throws at run time into the
        /// catch below.
        /// </summary>
        public Transaction RestablecerPassword<T>(string documento)
        {
            Transaction ts = new Transaction();
            MySqlConnection conn = new MySqlConnection();

            try
            {
                // Runs before this method opens its own connection, so the lookup opens and closes
                // a separate connection. Any exception it throws becomes Message through this
                // method's catch.
                var usuarioId = ConsultarUsuarioIdPorDocumento(documento);

                if (!usuarioId.HasValue)
                {
                    ts.Message = "El Documento ingresado no se encuentra asociado a ningún Usuario Activo.";
                    // Returning inside try still runs finally, which closes the placeholder
                    // connection that was never opened.
                    return ts;
                }

                conn = AccesoBaseDatos.AbrirConexion();

                // Repeats the active and EsSuperAdmin=0 filters already applied in the id lookup.
                // The left join to ges_empleados supplies CorreoEmpresarial, which is null for a
                // person with no active employee row.
                string cmdText =
@"SELECT gu.Id AS UsuarioId, 
gp.Correo AS Correo,
ge.CorreoEmpresarial AS CorreoEmpresarial,
gp.NombreCompleto AS NombreCompleto, 
gu.UserName AS UserName
FROM ges_usuarios gu 
INNER JOIN ges_personas gp ON gu.GesPersonaId=gp.Id AND gp.Estado=1 AND gp.EsSuperAdmin=0
LEFT JOIN ges_empleados ge ON ge.GesPersonaId=gp.Id AND ge.Estado=1
WHERE gu.Estado=1 AND gu.EsSuperAdmin=0 AND gu.Id=@UsuarioId LIMIT 1"
                    ;

                dynamic dataUsuario;
                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = cmdText;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@UsuarioId", usuarioId.Value);

                    using (MySqlDataReader dataReader = cmd.ExecuteReader())
                    {
                        dataUsuario = Utils.AutoMapper<T>(dataReader);
                    }
                }

                // Either address is enough to continue, so an empty Correo with a filled
                // CorreoEmpresarial passes this check.
                if (String.IsNullOrEmpty(dataUsuario.Correo) && (String.IsNullOrEmpty(dataUsuario.CorreoEmpresarial)))
                {
                    ts.Message = "Este usuario no tiene una cuenta de Correo Electrónico asociado, por favor Comuniquese con el administrador.";
                    return ts;
                }

                // A new code overwrites any earlier one for this user in the single column, so
                // only the most recent reset request still validates.
                var codigo = Cryptography.GenerateRandomCode(20, 50);

                string cmd2Text =
@"UPDATE ges_usuarios SET CodigoRestablecerPassword=@CodigoRestablecerPassword 
WHERE Id=@UsuarioId"
                    ;

                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = cmd2Text;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@UsuarioId", usuarioId.Value);
                    cmd.Parameters.AddWithValue("@CodigoRestablecerPassword", codigo);

                    // Result and State Ok are set only when the UPDATE touched a row. If it
                    // affects none, the method returns with State unchanged and no Message set by
                    // this method.
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        dataUsuario.Codigo = codigo;
                        ts.State = TransactionState.Ok;
                        ts.Result = dataUsuario;
                    }
                }
            }
            catch (Exception ex)
            {
                ts.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }

            return ts;
        }

        /// <summary>
        /// Resolves a document to the id of an active, non-super-admin user whose person row is
        /// also active. The query has no LIMIT, so when several users share the document, which row
        /// is used depends on Utils.AutoMapperField. An id of 0 from the mapper is treated as no
        /// match and returned as null. There is no catch, so errors propagate after finally closes
        /// the connection.
        /// </summary>
        public static long? ConsultarUsuarioIdPorDocumento(string documento)
        {
            MySqlConnection conn = new MySqlConnection();

            try
            {
                conn = AccesoBaseDatos.AbrirConexion();

                string cmdText =
@"SELECT gu.Id AS Id 
FROM ges_personas gp 
INNER JOIN ges_usuarios gu ON gu.GesPersonaId=gp.Id AND gu.Estado=1 AND gu.EsSuperAdmin=0 
WHERE gp.Documento=@Documento AND gp.Estado=1 AND gp.EsSuperAdmin=0 "
                    ;

                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = cmdText;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@Documento", documento);

                    long id;
                    using (MySqlDataReader dataReader = cmd.ExecuteReader())
                    {
                        id = Utils.AutoMapperField<long>(dataReader, "Id");
                    }

                    if (id == 0)
                        return null;

                    return id;
                }
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
        }

        /// <summary>
        /// Reports State Ok when at least one active, non-super-admin user currently holds the
        /// code, without saying which user. EstablecerNuevaPassword sets the column to NULL, so a
        /// code that has already been used gives count 0 and the expiry message.
        /// </summary>
        public Transaction ValidarCodigoRestablecerPassword(string codigo)
        {
            Transaction ts = new Transaction();
            MySqlConnection conn = new MySqlConnection();

            try
            {
                conn = AccesoBaseDatos.AbrirConexion();

                string cmdText =
                    @"SELECT COUNT(*) FROM ges_usuarios 
WHERE CodigoRestablecerPassword=@Codigo AND Estado=1 AND EsSuperAdmin=0"
                    ;

                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = cmdText;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@Codigo", codigo);

                    int count = Convert.ToInt32(cmd.ExecuteScalar());

                    if (count > 0)
                    {
                        ts.State = TransactionState.Ok;
                    }
                    else
                    {
                        ts.Message = "El Código que ingreso ya caduco vuelva a Restablecer la Contraseña.";
                    }
                }

            }
            catch (Exception ex)
            {
                ts.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }

            return ts;
        }

        /// <summary>
        /// Completes a reset from a model that must expose Codigo and Password, read dynamically.
        /// The code is resolved to a user id and the password is encrypted with
        /// PPE.Security.Cryptography.Encrypt. A single UPDATE then stores the password and sets
        /// CodigoRestablecerPassword to NULL, so the same code no longer matches any user.
        /// </summary>
        public Transaction EstablecerNuevaPassword(dynamic model)
        {
            Transaction ts = new Transaction();
            MySqlConnection conn = new MySqlConnection();

            try
            {
                // The code is looked up again here, separately from any earlier
                // ValidarCodigoRestablecerPassword call, so a code used in between is still
                // rejected and the method returns early with the expiry message.
                long? usuarioId = ConsultarUsuarioIdPorCodigoRestablecerPassword(model.Codigo);
                if (!usuarioId.HasValue)
                {
                    ts.Message = "El Código que ingreso ya caduco vuelva a Restablecer la Contraseña.";
                    return ts;
                }

                // Encryption runs before the connection is opened, so a failure here skips the
                // database entirely and lands in the catch.
                var passwordEncrypt = PPE.Security.Cryptography.Encrypt(model.Password);

                conn = AccesoBaseDatos.AbrirConexion();

                string cmdText =
                    @"UPDATE ges_usuarios SET Password=@Password, CodigoRestablecerPassword=NULL WHERE Id=@UsuarioId"
                    ;

                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = cmdText;
                    cmd.Prepare();

                    // usuarioId is a long? that is known to hold a value at this point, because
                    // the early return above handles the null case.
                    cmd.Parameters.AddWithValue("@UsuarioId", usuarioId );
                    cmd.Parameters.AddWithValue("@Password", passwordEncrypt);

                    cmd.ExecuteNonQuery();
                }

                ts.Message = "Transacción finalizada correctamente.";
                ts.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                ts.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }

            return ts;
        }

        /// <summary>
        /// Maps a reset code to the id of one active, non-super-admin user holding it, limited to a
        /// single row, and a 0 from the mapper becomes null. Like ConsultarUsuarioIdPorDocumento it
        /// has no catch, so callers such as EstablecerNuevaPassword receive its exceptions.
        /// </summary>
        public static long? ConsultarUsuarioIdPorCodigoRestablecerPassword(string codigo)
        {
            MySqlConnection conn = new MySqlConnection();

            try
            {
                conn = AccesoBaseDatos.AbrirConexion();

                string cmdText =
@"SELECT Id FROM ges_usuarios WHERE CodigoRestablecerPassword=@Codigo AND Estado=1 AND EsSuperAdmin=0 LIMIT 1"
                    ;

                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = cmdText;
                    cmd.Prepare();

                    cmd.Parameters.AddWithValue("@Codigo", codigo);

                    long id;
                    using (MySqlDataReader dataReader = cmd.ExecuteReader())
                    {
                        id = Utils.AutoMapperField<long>(dataReader, "Id");
                    }

                    if (id == 0)
                        return null;

                    return id;
                }
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
        }


    }
}
