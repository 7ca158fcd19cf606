/*
 * Reads, inserts and updates contact rows in ges_empresas_bancos_contactos, each tied to a company
 * id and a bank id. Every method opens its own MySQL connection through AccesoBaseDatos, runs
 * parameterized commands, and closes the connection in a finally block, so the class holds no
 * state between calls. Results and errors come back wrapped in a Transaction: State is set to Ok
 * only on the success path, and an exception's message is copied into Message instead of being
 * rethrown. The paged query runs a count first and fetches rows only when that count is above
 * zero.
 */
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;
using System;
using System.Collections.Generic;

namespace BL.Gestion
{
    public class EmpresaBancoContactoBl
    {
        /// <summary>
        /// Returns one page of contacts for a company and bank pair. RecordsTotal holds the count
        /// of all rows matching the filter, not the size of the page. Utils.AutoMapperList fills T
        /// from the columns in the select list below.
        /// </summary>
        public Transaction ConsultarContactos<T>(long empresaId, long bancoId, RequestDT request)
        {
            var transaction = new Transaction();
            // If AbrirConexion throws, this placeholder is still what the finally block hands to
            // CerrarConexion, so that call never receives null.
            var conexion = new MySqlConnection();
            try
            {
                long RecordsTotal;
                var sqlCount = "SELECT COUNT(*)";
                var sqlFrom = "FROM ges_empresas_bancos_contactos";
                // WHERE 1 = 1 lets every later condition start with AND. Both ids are always
                // required, so a listing never mixes companies or banks.
                var sqlWhere = "WHERE 1 = 1 AND GesBancoId = @BancoId AND GesEmpresaId = @EmpresaId";
                // The search group is added only when a value is present. An empty string is not
                // null, so it still adds the group, and the pattern becomes '%%', which matches
                // any non-null column.
                if (request.search.value != null)
                    sqlWhere += " AND ( PrimerNombre LIKE @Search OR SegundoNombre LIKE @Search OR PrimerApellido LIKE @Search OR SegundoApellido LIKE @Search " +
                        "OR Area LIKE @Search OR Cargo LIKE @Search OR Correo LIKE @Search OR Telefonos LIKE @Search OR Celulares LIKE @Search OR FechaNacimiento LIKE @Search ) ";
                // The count reuses sqlFrom and sqlWhere from the page query, so RecordsTotal and
                // the rows returned always follow the same filter.
                var sqlTotalDatos = sqlCount + " " + sqlFrom + " " + sqlWhere;
                conexion = AccesoBaseDatos.AbrirConexion();
                var lstResult = new List<T>();
                using (var command = conexion.CreateCommand())
                {
                    command.CommandText = sqlTotalDatos;
                    command.Prepare();
                    command.Parameters.AddWithValue("@BancoId", bancoId);
                    command.Parameters.AddWithValue("@EmpresaId", empresaId);
                    // Wrapping the value in % makes a contains match; for example, 'ana' becomes
                    // '%ana%'.
                    command.Parameters.AddWithValue("@Search", "%" + request.search.value + "%");
                    // COUNT(*) arrives as a numeric object, and its string form is parsed to long.
                    RecordsTotal = long.Parse(command.ExecuteScalar().ToString());
                }
                // With zero matches the row query is skipped and Result stays an empty list.
                if (RecordsTotal > 0)
                {
                    // FechaNacimiento is formatted in SQL as day/month/year text, so 1990-03-07
                    // arrives as 07/03/1990. T therefore receives a string here, while
                    // ConsultarContactoPorId selects the raw column.
                    var sqlSelect = "SELECT Id, PrimerNombre, SegundoNombre, PrimerApellido, SegundoApellido, Area, Cargo, Correo, Telefonos, Celulares, DATE_FORMAT(FechaNacimiento, '%d/%m/%Y') as FechaNacimiento ";
                    var sqlLimit = request.SqlLimit;
                    var sqlOrder = request.SqlOrder;
                    // Every occurrence of Nombre in the request's order clause is renamed. For
                    // example, 'ORDER BY Nombre asc' becomes 'ORDER BY PrimerNombre asc'.
                    sqlOrder = sqlOrder.Replace("Nombre", "PrimerNombre");
                    var sql = sqlSelect + " " + sqlFrom + " " + sqlWhere + " " + sqlOrder + " " + sqlLimit;
                    using (var command = conexion.CreateCommand())
                    {
                        command.CommandText = sql;
                        command.Prepare();
                        command.Parameters.AddWithValue("@BancoId", bancoId);
                        command.Parameters.AddWithValue("@EmpresaId", empresaId);
                        command.Parameters.AddWithValue("@Search", "%" + request.search.value + "%");
                        using (MySqlDataReader dr = command.ExecuteReader())
                        {
                            // Mapping happens inside the reader's using block because the rows can
                            // only be read while the reader is open.
                            lstResult = Utils.AutoMapperList<T>(dr);
                        }
                    }
                }
                // The initial Transaction is replaced only after both queries and the mapping
                // succeed.
                transaction = new Transaction
                {
                    Result = lstResult,
                    RecordsTotal = RecordsTotal,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                // On failure the caller gets the initial Transaction carrying only the exception
                // text, with State left at its default.
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conexion);
            }
            return transaction;
        }

        /// <summary>
        /// Inserts one contact built from a dynamic model. The model must expose all twelve
        /// properties read below; a missing one fails at run time, and the binder's message ends up
        /// in Message.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            var transaction = new Transaction();
            var conexion = new MySqlConnection();
            try
            {
                conexion = AccesoBaseDatos.AbrirConexion();
                var sql = "INSERT INTO ges_empresas_bancos_contactos (GesEmpresaId, GesBancoId, PrimerNombre, SegundoNombre, PrimerApellido, SegundoApellido, Area, Cargo, Correo, Telefonos, Celulares, FechaNacimiento) " +
                    "VALUES (@EmpresaId, @BancoId, @PrimerNombre, @SegundoNombre, @PrimerApellido, @SegundoApellido, @Area, @Cargo, @Correo, @Telefonos, @Celulares, @FechaNacimiento)";
                using (var command = conexion.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@EmpresaId", model.EmpresaId);
                    command.Parameters.AddWithValue("@BancoId", model.BancoId);
                    command.Parameters.AddWithValue("@PrimerNombre", model.PrimerNombre);
                    command.Parameters.AddWithValue("@SegundoNombre", model.SegundoNombre);
                    command.Parameters.AddWithValue("@PrimerApellido", model.PrimerApellido);
                    command.Parameters.AddWithValue("@SegundoApellido", model.SegundoApellido);
                    command.Parameters.AddWithValue("@Area", model.Area);
                    command.Parameters.AddWithValue("@Cargo", model.Cargo);
                    command.Parameters.AddWithValue("@Correo", model.Correo);
                    command.Parameters.AddWithValue("@Telefonos", model.Telefonos);
                    command.Parameters.AddWithValue("@Celulares", model.Celulares);
                    command.Parameters.AddWithValue("@FechaNacimiento", model.FechaNacimiento);
                    // Ok and the success message are set only when the insert reports at least one
                    // affected row; otherwise both stay at their initial values.
                    if (command.ExecuteNonQuery() > 0)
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
                AccesoBaseDatos.CerrarConexion(conexion);
            }
            return transaction;
        }

        /// <summary>
        /// Loads one contact by primary key. The foreign keys are aliased to BancoId and EmpresaId
        /// so the mapped T uses the same names that Crear reads from its model. LIMIT 1 keeps the
        /// reader to at most one row for Utils.AutoMapper.
        /// </summary>
        public Transaction ConsultarContactoPorId<T>(long id)
        {
            var transaction = new Transaction();
            var conexion = new MySqlConnection();
            try
            {
                conexion = AccesoBaseDatos.AbrirConexion();
                var sql = "SELECT Id, PrimerNombre, SegundoNombre, PrimerApellido, SegundoApellido, Area, Cargo, Correo, Telefonos, Celulares," +
                    " FechaNacimiento, GesBancoId AS BancoId, GesEmpresaId AS EmpresaId FROM ges_empresas_bancos_contactos WHERE Id = @Id LIMIT 1";
                T result;
                using (var command = conexion.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@Id", id);
                    using (MySqlDataReader dr = command.ExecuteReader())
                    {
                        result = Utils.AutoMapper<T>(dr);
                    }
                }
                // Result is whatever AutoMapper built from the reader, and State is Ok even though
                // no row check is made here.
                transaction = new Transaction
                {
                    Result = result,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conexion);
            }
            return transaction;
        }

        /// <summary>
        /// Updates the editable fields of the row whose Id is model.Id. The company and bank ids
        /// are not in the SET list, so this method cannot move a contact to another pair.
        /// </summary>
        public Transaction EditarContacto(dynamic model)
        {
            var transaction = new Transaction();
            var conexion = new MySqlConnection();
            try
            {
                conexion = AccesoBaseDatos.AbrirConexion();
                var sql = "UPDATE ges_empresas_bancos_contactos SET PrimerNombre = @PrimerNombre, SegundoNombre = @SegundoNombre, PrimerApellido = @PrimerApellido, SegundoApellido = @SegundoApellido, " +
                    "Area = @Area, Cargo = @Cargo, Correo = @Correo, Telefonos = @Telefonos, Celulares = @Celulares, FechaNacimiento = @FechaNacimiento WHERE Id = @Id";
                using (var command = conexion.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Parameters.AddWithValue("@Id", model.Id);
                    command.Parameters.AddWithValue("@PrimerNombre", model.PrimerNombre);
                    command.Parameters.AddWithValue("@SegundoNombre", model.SegundoNombre);
                    command.Parameters.AddWithValue("@PrimerApellido", model.PrimerApellido);
                    command.Parameters.AddWithValue("@SegundoApellido", model.SegundoApellido);
                    command.Parameters.AddWithValue("@Area", model.Area);
                    command.Parameters.AddWithValue("@Cargo", model.Cargo);
                    command.Parameters.AddWithValue("@Correo", model.Correo);
                    command.Parameters.AddWithValue("@Telefonos", model.Telefonos);
                    command.Parameters.AddWithValue("@Celulares", model.Celulares);
                    command.Parameters.AddWithValue("@FechaNacimiento", model.FechaNacimiento);
                    // When no row has the given Id, the update affects zero rows, so State and
                    // Message keep their initial values and no exception is raised.
                    if (command.ExecuteNonQuery() > 0)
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
                // The connection is closed whether the update succeeded, matched nothing or threw.
                AccesoBaseDatos.CerrarConexion(conexion);
            }
            return transaction;
        }
    }
}
