/*
 * Reads and writes bank records in the ges_bancos MySQL table and attaches the logo and
 * welcome-image files that AccesoArchivos stores. Each public operation opens its own connection
 * through AccesoBaseDatos and closes it in a finally block. It reports back in a Transaction that
 * is marked Ok only on success and that carries the exception text in Message on failure. Create
 * and edit first run the three static Existe* duplicate checks, then save any image files to get
 * their ids, and only then issue the INSERT or UPDATE. Reads map rows into caller-chosen types T
 * through Utils and attach file models of type A by dynamic member access.
 */
using System;
using System.Collections.Generic;
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;

namespace BL.Gestion
{
    /// <summary>
    /// Bank operations for the Gestion area; holds no fields, so every call works only on its own
    /// connection and arguments.
    /// </summary>
    public class BancoBl
    {


        /// <summary>
        /// Returns active banks (Estado = 1) sorted by commercial name, with their logo files
        /// attached. T must expose a LogoId readable as long? and a settable LogoModel; otherwise
        /// the dynamic access throws and the error text ends up in Message.
        /// </summary>
        public Transaction ConsultarBancos<T, A>()
        {
            // This instance is returned only on failure, carrying just the exception Message;
            // success replaces it with a new Transaction.
            Transaction response = new Transaction();
            MySqlConnection con = new MySqlConnection();
            try
            {
                con = AccesoBaseDatos.AbrirConexion();
                // The FROM and WHERE fragments are shared by the count query and the select query
                // below, so both always see the same set of rows.
                string sqlCountComand = "SELECT Count(*)";
                string sqlQuery = "FROM ges_bancos";
                string where = "WHERE Estado = 1";
                // Example: this builds "SELECT Count(*) FROM ges_bancos WHERE Estado = 1".
                string sqlCount = sqlCountComand + " " + sqlQuery + " " + where;
                int recordsTotal;
                // Starts as an empty list so that when the count is zero the mapping loop does
                // nothing and Result is still a non-null empty list.
                var result = new List<T>();
                using (MySqlCommand sql = con.CreateCommand())
                {
                    sql.CommandText = sqlCount;
                    // The scalar count comes back as an object and is parsed through its string
                    // form; it also becomes RecordsTotal in the response.
                    recordsTotal = int.Parse(sql.ExecuteScalar().ToString());
                }
                // The select runs only when the count found rows; with zero rows the method still
                // returns Ok with RecordsTotal 0.
                if (recordsTotal > 0)
                {
                    string sqlSelectComand = "SELECT Id, NombreComercial, LogoId";
                    string orderBy = "ORDER BY NombreComercial";
                    string sqlResults = sqlSelectComand + " " + sqlQuery + " " + where + " " + orderBy;

                    using (MySqlCommand sqldb = con.CreateCommand())
                    {
                        sqldb.CommandText = sqlResults;
                        using (MySqlDataReader reader = sqldb.ExecuteReader())
                        {
                            // Only Id, NombreComercial and LogoId are selected, so other members
                            // of T stay at whatever value the mapper leaves.
                            result = Utils.AutoMapperList<T>(reader);
                        }
                    }

                }

                foreach (var t in result)
                {
                    // A bank with no logo keeps a null LogoModel and needs no file lookup.
                    long? logoId = ((dynamic)t).LogoId;
                    if (logoId != null)
                        ((dynamic)t).LogoModel =
                            AccesoArchivos.ConsultarArchivo<A>(AccesoArchivos.Carpeta.Imagenes, logoId.Value);
                }

                response = new Transaction
                {
                    Result = result,
                    RecordsTotal = recordsTotal,
                    State = TransactionState.Ok
                };

            }
            catch (Exception e)
            {
                // On failure State is not set to Ok, so callers must check State, not only
                // Message.
                response.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }
            return response;

        }

        /// <summary>
        /// Inserts a new bank after checking that its commercial name, legal name and Nit are
        /// unused among active banks. Both image files are saved before the row is written, because
        /// the row stores their ids.
        /// </summary>
        public Transaction CrearBanco(dynamic model)
        {
            Transaction response = new Transaction();
            MySqlConnection con = new MySqlConnection();
            try
            {
                // The checks run in the order name, legal name, Nit, and the first match returns
                // at once with its own message. An exception inside a check, such as a failed
                // connection, is caught below and returned as Message.
                if (ExisteNombreComercial(model.NombreComercial))
                    return new Transaction() { Message = "Ya existe una banco con este Nombre Comercial." };

                if (ExisteRazonSocial(model.RazonSocial))
                    return new Transaction() { Message = "Ya existe una banco con esta Razón Social." };

                if (ExisteNit(model.Nit))
                    return new Transaction() { Message = "Ya existe una banco con este Nit." };

                // The save result is cast to long?; a null id means the file could not be stored,
                // and the insert is abandoned.
                long? logoId = (long?)AccesoArchivos.GuardarArchivo(AccesoArchivos.Carpeta.Imagenes, model.LogoModel);

                if(logoId == null)
                {
                    response.Message = "Ocurrio un error adjuntando el logo.";
                    return response;
                }

                // Both the logo and the welcome image are required on creation; either save
                // failing stops the method before any database write.
                long? imagenBienvenidaId = (long?)AccesoArchivos.GuardarArchivo(AccesoArchivos.Carpeta.Imagenes, model.ImagenModel);

                if (imagenBienvenidaId == null)
                {
                    response.Message = "Ocurrio un error adjuntando la imagen de bienvenida.";
                    return response;
                }

                // The connection is opened only after all checks and file saves, so no connection
                // is held while files are written.
                con = AccesoBaseDatos.AbrirConexion();
                string sqlQuery = "INSERT INTO ges_bancos (NombreComercial, RazonSocial, Nit, FechaAniversario, Direccion, Telefono, Celular, Correo, CorreoGerente, ParCiudadId, LogoId, ImagenBienvenidaId) VALUES (@NombreComercial, @RazonSocial, @Nit, @FechaAniversario, @Direccion, @Telefono, @Celular, @Correo, @CorreoGerente, @ParCiudadId, @LogoId, @ImagenBienvenidaId)";
                using (MySqlCommand sqldb = con.CreateCommand())
                {
                    sqldb.CommandText = sqlQuery;
                    sqldb.Prepare();
                     sqldb.Parameters.AddWithValue("@ImagenBienvenidaId", imagenBienvenidaId.Value);
                    sqldb.Parameters.AddWithValue("@Celular", model.Celular);
                    sqldb.Parameters.AddWithValue("@CorreoGerente", model.CorreoGerente);
                    // FechaAniversario is converted with Convert.ToDateTime; input that does not
                    // parse throws and is reported through Message.
                    sqldb.Parameters.AddWithValue("@FechaAniversario", Convert.ToDateTime(model.FechaAniversario));
                    sqldb.Parameters.AddWithValue("@NombreComercial", model.NombreComercial);
                    sqldb.Parameters.AddWithValue("@RazonSocial", model.RazonSocial);
                    sqldb.Parameters.AddWithValue("@Nit", model.Nit);
                    sqldb.Parameters.AddWithValue("@Direccion", model.Direccion);
                    sqldb.Parameters.AddWithValue("@Telefono", model.Telefono);
                    sqldb.Parameters.AddWithValue("@Correo", model.Correo);
                    sqldb.Parameters.AddWithValue("@ParCiudadId", model.ParCiudadId);
                    sqldb.Parameters.AddWithValue("@LogoId", logoId.Value);
                    // Success is judged by the affected-row count; with zero rows the response
                    // keeps a non-Ok State and no message.
                    if (sqldb.ExecuteNonQuery() > 0)
                    {
                        response.State = TransactionState.Ok;
                        response.Message = "Transacción finalizada correctamente.";
                    }
                }
            }
            catch (Exception e)
            {
                response.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }
            return response;

        }

        /// <summary>
        /// Tells whether an active bank already uses this commercial name. excluirId lets an edit
        /// ignore the bank being edited. There is no catch here, so database errors reach the
        /// caller.
        /// </summary>
        public static bool ExisteNombreComercial(string nombreComercial, long? excluirId = null)
        {
            MySqlConnection con = new MySqlConnection();
            try
            {
                con = AccesoBaseDatos.AbrirConexion();
                // Only rows with Estado = 1 count, so a name held only by an inactive bank can be
                // reused.
                string sqlQuery = "SELECT Count(*) FROM ges_bancos WHERE Estado = 1 AND NombreComercial = @NombreComercial";
                // Example: editing bank 7 with its own unchanged name adds "AND Id <> @Id" with 7.
                // Bank 7's row is skipped, the count is 0, and the result is false.
                sqlQuery = excluirId != null ? sqlQuery + " AND Id <> @Id" : sqlQuery;
                long numeroReg = 0;
                using (MySqlCommand totalAff = con.CreateCommand())
                {
                    totalAff.CommandText = sqlQuery;
                    totalAff.Prepare();
                    totalAff.Parameters.AddWithValue("@NombreComercial", nombreComercial);
                    if (excluirId != null)
                        totalAff.Parameters.AddWithValue("@Id", excluirId);
                    numeroReg = long.Parse(totalAff.ExecuteScalar().ToString());
                }
                // Any count above zero, including several matching rows, means the value is taken.
                return numeroReg > 0;
            }

            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }
        }

        /// <summary>
        /// Same pattern as ExisteNombreComercial, applied to RazonSocial among active banks, with
        /// the same optional exclusion of one Id.
        /// </summary>
        public static bool ExisteRazonSocial(string razonSocial, long? excluirId = null)
        {
            MySqlConnection con = new MySqlConnection();
            try
            {
                con = AccesoBaseDatos.AbrirConexion();
                string sqlQuery = "SELECT Count(*) FROM ges_bancos WHERE Estado = 1 AND RazonSocial = @RazonSocial";
                sqlQuery = excluirId != null ? sqlQuery + " AND Id <> @Id" : sqlQuery;
                int numeroReg;
                using (MySqlCommand totalAff = con.CreateCommand())
                {
                    totalAff.CommandText = sqlQuery;
                    totalAff.Prepare();
                    totalAff.Parameters.AddWithValue("@RazonSocial", razonSocial);
                    if (excluirId != null)
                        totalAff.Parameters.AddWithValue("@Id", excluirId);
                    numeroReg = int.Parse(totalAff.ExecuteScalar().ToString());
                }
                return numeroReg > 0;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }
        }

        /// <summary>
        /// Same pattern applied to Nit; as in the other checks, the comparison is done by MySQL on
        /// the stored column.
        /// </summary>
        public static bool ExisteNit(string nit, long? excluirId = null)
        {
            MySqlConnection con = new MySqlConnection();
            try
            {
                con = AccesoBaseDatos.AbrirConexion();
                string sqlQuery = "SELECT Count(*) FROM ges_bancos WHERE Estado = 1 AND Nit = @Nit";
                sqlQuery = excluirId != null ? sqlQuery + " AND Id <> @Id" : sqlQuery;
                var numeroReg = 0;
                using (MySqlCommand totalAff = con.CreateCommand())
                {
                    totalAff.CommandText = sqlQuery;
                    totalAff.Prepare();
                    totalAff.Parameters.AddWithValue("@Nit", nit);
                    if (excluirId != null)
                        totalAff.Parameters.AddWithValue("@Id", excluirId);
                    numeroReg = int.Parse(totalAff.ExecuteScalar().ToString());
                }
                return numeroReg > 0;
            }

            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }
        }

        /// <summary>
        /// Loads one bank by Id with its location, logo and welcome image. With forEditar the query
        /// returns country, department and city ids for editing; otherwise it returns their names
        /// for display.
        /// </summary>
        public Transaction ConsultarBancoPorId<T, A>(long id, bool forEditar = false)
        {
            Transaction response = new Transaction();
            MySqlConnection con = new MySqlConnection();
            try
            {
                con = AccesoBaseDatos.AbrirConexion();
                // No Estado filter is applied, so inactive banks are returned too. The LEFT JOINs
                // keep the bank row when the city chain is missing, leaving those location fields
                // null. FechaAniversario comes back as a dd/mm/yyyy string.
                string sqlQuery = forEditar ?
                    "SELECT gb.Id as Id, gb.NombreComercial AS NombreComercial, gb.RazonSocial AS RazonSocial, gb.Nit AS Nit, gb.Estado as Estado, gb.Direccion AS Direccion, gb.Telefono AS Telefono, gb.Celular AS Celular, gb.Correo AS Correo, gb.CorreoGerente AS CorreoGerente, pd.ParPaisId AS ParPaisId, pc.ParDeptoId AS ParDepartamentoId, gb.ParCiudadId AS ParCiudadId, gb.LogoId as LogoId, gb.ImagenBienvenidaId as ImagenBienvenidaId, DATE_FORMAT(gb.FechaAniversario, '%d/%m/%Y') as FechaAniversario FROM ges_bancos gb LEFT JOIN par_ciudades pc ON pc.Id = gb.ParCiudadId LEFT JOIN par_deptos pd ON pd.Id = pc.ParDeptoId LEFT JOIN par_paises pp ON pp.Id = pd.ParPaisId WHERE gb.Id = @Id LIMIT 1"
                    :
                     "SELECT gb.Id as Id, gb.NombreComercial AS NombreComercial, gb.RazonSocial AS RazonSocial, gb.Nit AS Nit, gb.Estado as Estado, gb.Direccion AS Direccion, gb.Telefono AS Telefono, gb.Celular AS Celular, gb.Correo AS Correo, gb.CorreoGerente AS CorreoGerente, pp.Nombre AS Pais, pd.Nombre AS Departamento, pc.Nombre AS Ciudad, gb.LogoId as LogoId, gb.ImagenBienvenidaId as ImagenBienvenidaId, DATE_FORMAT(gb.FechaAniversario, '%d/%m/%Y') as FechaAniversario FROM ges_bancos gb LEFT JOIN par_ciudades pc ON pc.Id = gb.ParCiudadId LEFT JOIN par_deptos pd ON pd.Id = pc.ParDeptoId LEFT JOIN par_paises pp ON pp.Id = pd.ParPaisId WHERE gb.Id = @Id LIMIT 1";

                dynamic result;
                using (MySqlCommand sqldb = con.CreateCommand())
                {
                    sqldb.CommandText = sqlQuery;
                    sqldb.Prepare();
                    sqldb.Parameters.AddWithValue("@Id", id);
                    using (MySqlDataReader reader = sqldb.ExecuteReader())
                    {
                        result = Utils.AutoMapper<T>(reader);
                    }
                }

                // Both file lookups use the ids read from the row, so the mapped type T must
                // expose LogoId, ImagenBienvenidaId and the two settable model members.
                result.LogoModel = AccesoArchivos.ConsultarArchivo<A>(AccesoArchivos.Carpeta.Imagenes, result.LogoId);
                result.ImagenBienvenidaModel = AccesoArchivos.ConsultarArchivo<A>(AccesoArchivos.Carpeta.Imagenes, result.ImagenBienvenidaId);
                response = new Transaction
                {
                    Result = result,
                    State = TransactionState.Ok
                };
            }
            catch (Exception e)
            {
                response.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }
            return response;

        }

        /// <summary>
        /// Updates an existing bank identified by model.Id. It uses the same duplicate checks as
        /// creation but excludes the bank's own row, and it replaces the images only when new ones
        /// are supplied.
        /// </summary>
        public Transaction EditarBanco(dynamic model)
        {
            Transaction response = new Transaction();
            MySqlConnection con = new MySqlConnection();
            try
            {
                // Passing model.Id as excluirId keeps a bank's own current values from counting as
                // duplicates.
                if (ExisteNombreComercial(model.NombreComercial, model.Id))
                    return new Transaction() { Message = "Ya existe un banco con este Nombre Comercial." };

                if (ExisteRazonSocial(model.RazonSocial, model.Id))
                    return new Transaction() { Message = "Ya existe un banco con esta Razón Social." };

                if (ExisteNit(model.Nit, model.Id))
                    return new Transaction() { Message = "Ya existe un banco con este Nit." };


                // A new logo is saved only when model.Logo is non-null, but the file saved is
                // model.LogoModel.
                if (model.Logo != null)
                {
                    long? logoId = (long?)AccesoArchivos.GuardarArchivo(AccesoArchivos.Carpeta.Imagenes, model.LogoModel);
                    if (logoId == null)
                    {
                        response.Message = "Ocurrio un error adjuntando el logo.";
                        return response;
                    }
                    // Overwrites the id on the model so the UPDATE below points to the newly saved
                    // file.
                    model.LogoId = logoId.Value;
                }

                // Without a new welcome image, model.ImagenBienvenidaId is written back unchanged,
                // so the caller must send the current id.
                if (model.ImagenBienvenida != null)
                {
                    long? imagenBienvenidaId = (long?)AccesoArchivos.GuardarArchivo(AccesoArchivos.Carpeta.Imagenes, model.ImagenBienvenidaModel);
                    if (imagenBienvenidaId == null)
                    {
                        response.Message = "Ocurrio un error adjuntando la imagen de bienvenida.";
                        return response;
                    }
                    model.ImagenBienvenidaId = imagenBienvenidaId.Value;
                }

                con = AccesoBaseDatos.AbrirConexion();
                // Every listed column is overwritten from the model, so fields the caller leaves
                // empty are written as sent; Estado is not changed by this statement.
                string sqlQuery = "UPDATE ges_bancos SET NombreComercial = @NombreComercial, RazonSocial = @RazonSocial, Nit = @Nit, FechaAniversario = @FechaAniversario, CorreoGerente = @CorreoGerente, Celular = @Celular, ImagenBienvenidaId = @ImagenBienvenidaId, Direccion = @Direccion, Telefono = @Telefono, Correo = @Correo, ParCiudadId = @ParCiudadId, LogoId = @LogoId WHERE Id = @Id ";

                using (MySqlCommand sqldb = con.CreateCommand())
                {
                    sqldb.CommandText = sqlQuery;
                    sqldb.Prepare();
                    sqldb.Parameters.AddWithValue("@ImagenBienvenidaId", model.ImagenBienvenidaId);
                    sqldb.Parameters.AddWithValue("@Celular", model.Celular);
                    sqldb.Parameters.AddWithValue("@CorreoGerente", model.CorreoGerente);
                    sqldb.Parameters.AddWithValue("@FechaAniversario", Convert.ToDateTime(model.FechaAniversario));
                    sqldb.Parameters.AddWithValue("@Id", model.Id);
                    sqldb.Parameters.AddWithValue("@NombreComercial", model.NombreComercial);
                    sqldb.Parameters.AddWithValue("@RazonSocial", model.RazonSocial);
                    sqldb.Parameters.AddWithValue("@Nit", model.Nit);
                    sqldb.Parameters.AddWithValue("@Direccion", model.Direccion);
                    sqldb.Parameters.AddWithValue("@Telefono", model.Telefono);
                    sqldb.Parameters.AddWithValue("@Correo", model.Correo);
                    sqldb.Parameters.AddWithValue("@ParCiudadId", model.ParCiudadId);
                    sqldb.Parameters.AddWithValue("@LogoId", model.LogoId);
                    // As in creation, only a positive affected-row count sets State to Ok.
                    if (sqldb.ExecuteNonQuery() > 0)
                    {
                        response.State = TransactionState.Ok;
                        response.Message = "Transacción finalizada correctamente.";
                    }
                }
            }
            catch (Exception e)
            {
                response.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }
            return response;

        }




        /// <summary>
        /// Returns only the logo file of an active bank. When the mapped LogoId is not positive, it
        /// returns Ok with a null Result.
        /// </summary>
        public Transaction ConsultarLogoBanco<A>(long id)
        {
            Transaction response = new Transaction();
            MySqlConnection con = new MySqlConnection();
            try
            {
                con = AccesoBaseDatos.AbrirConexion();
                // Filtering on Estado = 1 makes inactive banks behave as if they had no logo.
                string sqlQuery = "SELECT LogoId FROM ges_bancos WHERE Id = @Id AND Estado = 1";
                using (MySqlCommand sqldb = con.CreateCommand())
                {
                    sqldb.CommandText = sqlQuery;
                    sqldb.Prepare();
                    sqldb.Parameters.AddWithValue("@Id", id);
                    long logoId;
                    using (MySqlDataReader reader = sqldb.ExecuteReader())
                    {
                        // The LogoId column is mapped into a plain long, so the check below treats
                        // 0 or less as no logo.
                        logoId = Utils.AutoMapperField<long>(reader, "LogoId");
                    }

                    object result = null;

                    if (logoId > 0)
                        result = AccesoArchivos.ConsultarArchivo<A>(AccesoArchivos.Carpeta.Imagenes, logoId);
                    // Result is set on the existing response, so State is Ok even when no file was
                    // found.
                    response.Result = result;
                    response.State = TransactionState.Ok;
                }
            }
            catch (Exception e)
            {
                response.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }
            return response;

        }
    }
}
