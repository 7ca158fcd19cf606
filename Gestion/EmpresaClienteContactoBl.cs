/*
 * Stores and reads contacts that belong to a client of a company in the MySQL table
 * ges_empresas_clientes_contactos, and reports every outcome as a Transaction instead of throwing.
 * Crear, Listar, Consultar and Editar each open their own connection through AccesoBaseDatos and
 * close it in a finally block. ListarOpciones and CambiarEstado hand their SQL and an anonymous
 * parameter object to ADB. Any exception is caught, and its message goes into the returned
 * Transaction. The method's State stays as the constructor left it. Crear and Editar build the
 * stored full name from the four name parts in the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DAL;
using PPE.Utils;
using MySql.Data.MySqlClient;

namespace BL.Gestion
{
    public class EmpresaClienteContactoBl
    {
        /// <summary>
        /// Inserts one contact read from a dynamic model, so a missing member there only fails at
        /// run time and ends up in the returned message.
        /// </summary>
        public Transaction Crear(dynamic model)
        {
            var transaction = new Transaction();
            // Starts as an unopened connection so the finally block has a non-null object even
            // when AbrirConexion throws.
            MySqlConnection connection = new MySqlConnection();

            try
            {
                // Joins the name parts, adding each later part with a single leading space only
                // when it is non-empty. For example, X, empty, Y and null give "X Y".
                string nombre = model.PrimerNombre;
                nombre += string.IsNullOrEmpty(model.SegundoNombre) ? "" : " " + model.SegundoNombre;
                nombre += string.IsNullOrEmpty(model.PrimerApellido) ? "" : " " + model.PrimerApellido;
                nombre += string.IsNullOrEmpty(model.SegundoApellido) ? "" : " " + model.SegundoApellido;
                connection = AccesoBaseDatos.AbrirConexion();

                string query = "INSERT INTO ges_empresas_clientes_contactos(PrimerNombre,SegundoNombre,PrimerApellido,SegundoApellido,NombreCompleto,Cargo,Correo,Telefono,Celular,Mes,GesClienteId,GesEmpresaId,Dia)VALUES (@PrimerNombre,@SegundoNombre,@PrimerApellido,@SegundoApellido,@NombreCompleto,@Cargo,@Correo,@Telefono,@Celular,@Mes,@ClienteId,@EmpresaId,@Dia)";

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    command.Prepare();
                    command.Parameters.AddWithValue("@EmpresaId", model.EmpresaId);
                    command.Parameters.AddWithValue("@ClienteId", model.ClienteId);
                    command.Parameters.AddWithValue("@PrimerNombre", model.PrimerNombre);
                    command.Parameters.AddWithValue("@SegundoNombre", model.SegundoNombre);
                    command.Parameters.AddWithValue("@PrimerApellido", model.PrimerApellido);
                    command.Parameters.AddWithValue("@SegundoApellido", model.SegundoApellido);
                    command.Parameters.AddWithValue("@NombreCompleto", nombre);
                    command.Parameters.AddWithValue("@Cargo", model.Cargo);
                    command.Parameters.AddWithValue("@Correo", model.Correo);
                    command.Parameters.AddWithValue("@Telefono", model.Telefono);
                    command.Parameters.AddWithValue("@Celular", model.Celular);
                    command.Parameters.AddWithValue("@Mes", model.Mes);
                    command.Parameters.AddWithValue("@Dia", model.Dia);

                    int rows = command.ExecuteNonQuery();

                    // State becomes Commited only when the insert reports an affected row. With
                    // zero rows the Transaction keeps its default state and no message.
                    if (rows > 0)
                    {
                        transaction.State = TransactionState.Commited;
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
                AccesoBaseDatos.CerrarConexion(connection);
            }

            return transaction;
        }

        /// <summary>
        /// Returns one page of contacts for a company together with the total count of matching
        /// rows, for a paged table request. The count query runs first, and the page query runs
        /// only when that count is above zero.
        /// </summary>
        public Transaction Listar<T>(long empresaId, RequestDT request, long? clienteId = null)
        {
            var transaction = new Transaction();
            MySqlConnection connection = new MySqlConnection();

            try
            {
                string selectCount = "SELECT COUNT(*)";
                string fromPart = "FROM ges_empresas_clientes_contactos gecc INNER JOIN ges_clientes gc ON gc.Id = gecc.GesClienteId ";
                string where = "WHERE gecc.GesEmpresaId = @EmpresaId ";

                // The search text comes from the request. When it is empty, no LIKE filter is
                // added to the SQL.
                string parameter = request.search.value;

                if (!string.IsNullOrEmpty(parameter))
                    fromPart = $"{fromPart} { " AND ( gecc.NombreCompleto LIKE @Search || gecc.Cargo LIKE @Search || gecc.Correo LIKE @Search || gecc.Telefono LIKE @Search || gecc.Celular LIKE @Search )"} ";

                // A null clienteId and a clienteId of 0 both mean "all clients of the company",
                // because GetValueOrDefault turns null into 0.
                if (clienteId.GetValueOrDefault() != 0)
                    where += " AND gecc.GesClienteId = @ClienteId ";

                var query = selectCount + " " + fromPart + " " + where;

                connection = AccesoBaseDatos.AbrirConexion();

                var results = new List<T>();
                long recordsTotal;

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    command.Prepare();

                    command.Parameters.AddWithValue("@EmpresaId", empresaId);

                    if (clienteId.GetValueOrDefault() != 0)
                        command.Parameters.AddWithValue("@ClienteId", clienteId);

                    if (parameter != null)
                        command.Parameters.AddWithValue("@search", "%" + parameter + "%");

                    // The scalar COUNT(*) is turned into text and parsed, which gives a long
                    // whatever numeric type the driver returns.
                    recordsTotal = long.Parse(command.ExecuteScalar().ToString());
                }

                // With a count of zero the page query is skipped. The method then returns an empty
                // list and RecordsTotal 0.
                if (recordsTotal > 0)
                {
                    string select = "SELECT gecc.Id,gecc.NombreCompleto,gecc.Cargo,gecc.Correo AS Correo,gecc.Telefono,gecc.Celular,gecc.Dia,gecc.Mes,gecc.Estado,gc.NombreComercial as Cliente ";

                    string limit = request.SqlLimit;
                    string orderby = request.SqlOrder;

                    // Both queries share the same FROM and WHERE text, so the count and the page
                    // always filter the same way; only the page query adds the order and the limit
                    // from the request.
                    var sql = select + " " + fromPart + " " + where + " " + orderby + " " + limit;

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = sql;
                        command.Prepare();

                        command.Parameters.AddWithValue("@EmpresaId", empresaId);

                        if (clienteId.GetValueOrDefault() != 0)
                            command.Parameters.AddWithValue("@ClienteId", clienteId);

                        if (parameter != null)
                            command.Parameters.AddWithValue("@search", "%" + parameter + "%");

                        using (var dataReader = command.ExecuteReader())
                        {
                            // Utils.AutoMapperList maps the reader's rows to T, so the aliases in
                            // the SELECT, such as Cliente for the client's trade name, set which
                            // members of T receive values.
                            results = Utils.AutoMapperList<T>(dataReader);
                        }
                    }
                }

                // Replaces the Transaction with a new one on success, so Message is not set for a
                // successful listing.
                transaction = new Transaction
                {
                    Result = results,
                    RecordsTotal = recordsTotal,
                    State = TransactionState.Commited
                };

            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(connection);
            }

            return transaction;
        }

        /// <summary>
        /// Loads a single contact by primary key and maps it to T with Utils.AutoMapper.
        /// </summary>
        public Transaction Consultar<T>(long id)
        {
            var transaction = new Transaction();
            MySqlConnection connection = new MySqlConnection();

            try
            {
                connection = AccesoBaseDatos.AbrirConexion();

                // The aliases rename the foreign-key columns to EmpresaId and ClienteId, the same
                // member names that Crear reads from its model.
                string query = "SELECT Id,GesEmpresaId AS EmpresaId,GesClienteId AS ClienteId,Mes,Dia,PrimerNombre,SegundoNombre,PrimerApellido,SegundoApellido,Correo,Cargo,Telefono,Celular FROM ges_empresas_clientes_contactos WHERE Id = @Id LIMIT 1";

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    command.Prepare();
                    command.Parameters.AddWithValue("@Id", id);

                    T model;

                    using (var dataReader = command.ExecuteReader())
                    {
                        model = Utils.AutoMapper<T>(dataReader);
                    }

                    // State is set to Commited once the reader has been mapped, and the code does
                    // not check whether a row was found.
                    transaction = new Transaction
                    {
                        Result = model,
                        State = TransactionState.Commited
                    };
                }

            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(connection);
            }

            return transaction;
        }

        /// <summary>
        /// Updates the name, position, contact and day/month fields of an existing contact by Id.
        /// Company, client and Estado are not touched here, so Estado changes only through
        /// CambiarEstado.
        /// </summary>
        public Transaction Editar(dynamic model)
        {
            var transaction = new Transaction();
            MySqlConnection connection = new MySqlConnection();

            try
            {
                connection = AccesoBaseDatos.AbrirConexion();
                // The full name is rebuilt with the same rule as Crear, so NombreCompleto stays
                // consistent with the four parts after an edit.
                string nombre = model.PrimerNombre;
                nombre += string.IsNullOrEmpty(model.SegundoNombre) ? "" : " " + model.SegundoNombre;
                nombre += string.IsNullOrEmpty(model.PrimerApellido) ? "" : " " + model.PrimerApellido;
                nombre += string.IsNullOrEmpty(model.SegundoApellido) ? "" : " " + model.SegundoApellido;
                string query = "UPDATE ges_empresas_clientes_contactos SET PrimerNombre = @PrimerNombre, SegundoNombre = @SegundoNombre, PrimerApellido = @PrimerApellido, SegundoApellido = @SegundoApellido, NombreCompleto = @NombreCompleto, Cargo = @Cargo, Correo = @Correo, Telefono = @Telefono, Celular = @Celular, Mes = @Mes, Dia = @Dia WHERE Id = @Id";

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    command.Parameters.AddWithValue("@Id", model.Id);
                    command.Parameters.AddWithValue("@PrimerNombre", model.PrimerNombre);
                    command.Parameters.AddWithValue("@SegundoNombre", model.SegundoNombre);
                    command.Parameters.AddWithValue("@PrimerApellido", model.PrimerApellido);
                    command.Parameters.AddWithValue("@SegundoApellido", model.SegundoApellido);
                    command.Parameters.AddWithValue("@NombreCompleto", nombre);
                    command.Parameters.AddWithValue("@Cargo", model.Cargo);
                    command.Parameters.AddWithValue("@Correo", model.Correo);
                    command.Parameters.AddWithValue("@Telefono", model.Telefono);
                    command.Parameters.AddWithValue("@Celular", model.Celular);
                    command.Parameters.AddWithValue("@Mes", model.Mes);
                    command.Parameters.AddWithValue("@Dia", model.Dia);

                    int rows = command.ExecuteNonQuery();

                    // As in Crear, State becomes Commited only when the update affects a row, and
                    // an Id that matches nothing leaves the default state.
                    if (rows > 0)
                    {
                        transaction.State = TransactionState.Commited;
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
                AccesoBaseDatos.CerrarConexion(connection);
            }

            return transaction;
        }

        /// <summary>
        /// Returns Value/Text pairs of contact Id and full name for one company and client, limited
        /// to rows whose Estado is 1. This makes the result suitable for a selection list.
        /// </summary>
        public Transaction ListarOpciones<T>(long empresaId, long clienteId)
        {
            var transaction = new Transaction();

            try
            {
                string sql = "SELECT Id as Value, NombreCompleto as Text ";
                string from = "FROM ges_empresas_clientes_contactos WHERE Estado = 1 AND GesEmpresaId = @EmpresaId AND GesClienteId = @ClienteId";

                string query = sql + " " + from;

                // The anonymous object's property names match the @EmpresaId and @ClienteId
                // placeholders in the query.
                var obj = new { EmpresaId = empresaId, ClienteId = clienteId };

                // ADB handles the connection here, so this method has no finally block.
                var results = ADB.QueryList<T>(query, obj);

                transaction = new Transaction
                {
                    Result = results,
                    State = TransactionState.Commited
                };


            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }

        /// <summary>
        /// Sets Estado of one contact to the value in the model, which is how a contact moves in or
        /// out of the list from ListarOpciones.
        /// </summary>
        public Transaction CambiarEstado(dynamic model)
        {
            var transaction = new Transaction();

            try
            {
                var query = "UPDATE ges_empresas_clientes_contactos SET Estado = @Estado WHERE Id = @Id";

                var obj = new
                {
                    Estado = model.Estado,
                    Id = model.Id
                };

                ADB.Update(query, obj);

                // State becomes Commited whenever ADB.Update returns without throwing, and the
                // number of affected rows is not checked.
                transaction.Message = "Transacción finalizada correctamente.";
                transaction.State = TransactionState.Commited;
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
            }

            return transaction;
        }
    }
}
