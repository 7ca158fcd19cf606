/*
 * Data access for tariff items in the Gestion namespace: it deactivates an item, lists active
 * items by group with an optional name filter, lists the providers that have value rows for an
 * item, and looks up a price for a provider or a client. Each method opens its own connection
 * through AccesoBaseDatos, runs parameterised MySQL commands and closes the connection in finally,
 * so no state is shared between calls. Results come back wrapped in a Transaction whose State is
 * Ok on success, while any exception is caught and only its message is kept. The two list methods
 * run a COUNT query first and only run the select when rows exist.
 */
using System;
using System.Collections.Generic;
using MySql.Data.Common;
using MySql.Data.MySqlClient;
using DAL;
using PPE.Utils;

namespace BL.Gestion
{
    public partial class TarifarioBl
    {
        /// <summary>
        /// EliminarTarifarioItem
        /// </summary>
        public Transaction EliminarTarifarioItemPorId<T>(long? id)
        {
            //Variables
            var transaccion = new Transaction();
            // Starting from an unopened connection means the finally block still has an object to
            // pass to CerrarConexion if AbrirConexion throws.
            var con = new MySqlConnection();

            //Logica
            try
            {
                con = AccesoBaseDatos.AbrirConexion();
                // Marks the row inactive instead of deleting it; the listing queries below only
                // return items with Estado = 1, so an item set to 0 drops out of them. LIMIT 1
                // caps the change at a single row.
                const string strConsultaSql = "UPDATE ges_tarifarios_items " +
                                              " SET Estado = 0" +
                                              " WHERE Id = @id" +
                                              " LIMIT 1";

                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = strConsultaSql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id", id);
                    T item;
                    using (var dr = cmd.ExecuteReader())
                    {
                        item = Utils.AutoMapper<T>(dr);
                    }

                    transaccion = new Transaction
                    {
                        Result = item,
                        State = TransactionState.Ok,
                        Message = "Transacción finalizada correctamente."
                    };
                }
            }
            catch (Exception exception)
            {
                // On failure the Transaction created at the start is returned with only Message
                // filled in, so callers must check State rather than rely on Result.
                transaccion.Message = exception.Message;
            }
            finally
            {
                // Runs on success and failure alike, releasing whatever connection the try block
                // opened.
                AccesoBaseDatos.CerrarConexion(con);
            }

            return transaccion;
        }

        /// <summary>
        /// ConsultarListaItemsTarifarioPorGrupo
        /// </summary>
        public Transaction ConsultarListaItemsTarifarioPorGrupo<T>(long? grupoId, string term, long? clienteId)
        {
            //Variables
            var transaccion = new Transaction();
            var con = new MySqlConnection();
            // Declared as object so it can hold either the mapped list or the empty List<T> built
            // when the count is zero.
            object listaItems;
            long totalRecords = 0;

            //Logica
            try
            {
                //Buscando
                const string strTotalRegistros = "SELECT COUNT(*)";
                // Shared by the count and the select so both see the same rows. The second join
                // climbs from the item's group to its parent group, and the WHERE below requires
                // all three rows to be active.
                const string strConsultaSqlFrom = "FROM ges_tarifarios_items gti " +
                                                  "INNER JOIN ges_tarifarios_grupos gtg ON gtg.Id = gti.GesTarifariosGruposId " +
                                                  "INNER JOIN ges_tarifarios_grupos gtg2 ON gtg2.Id = gtg.GesTarifarioGrupoId ";
                string strConsultaSqlWhere = "WHERE  gti.Estado = 1 " +
                                             "AND gtg.Estado = 1 " +
                                             "AND gtg2.Estado = 1";
                // grupoId is a nullable long, so a null value also compares unequal to 0 and adds
                // this filter; only an explicit 0 lists every group. The parameter is bound under
                // the same test below, keeping text and parameters in step.
                if (grupoId != 0)
                {
                    strConsultaSqlWhere += " AND ( gtg2.Id = @GrupoId )";
                }
                // A null term skips the name filter; the @term parameter is still bound below, but
                // the query text never refers to it.
                if (term != null)
                {
                    strConsultaSqlWhere += " AND ( gti.Nombre LIKE @term )";
                }

                // Example: grupoId 5 and term "agua" give SELECT COUNT(*) FROM ... WHERE
                // gti.Estado = 1 AND gtg.Estado = 1 AND gtg2.Estado = 1 AND ( gtg2.Id = @GrupoId )
                // AND ( gti.Nombre LIKE @term ).
                var strConsultaSql = strTotalRegistros + " " + strConsultaSqlFrom + " " + strConsultaSqlWhere;
                con = AccesoBaseDatos.AbrirConexion();
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = strConsultaSql;
                    cmd.Prepare();

                    if (grupoId != 0)
                        cmd.Parameters.AddWithValue("@GrupoId", grupoId);

                    // Wrapping the term in % makes LIKE match it anywhere in the name, so "agua"
                    // becomes %agua%; a null term concatenates to "%%".
                    cmd.Parameters.AddWithValue("@term", "%" + term + "%");
                    // COUNT(*) comes back boxed; going through its string turns it into the long
                    // reported as RecordsTotal.
                    totalRecords = long.Parse(cmd.ExecuteScalar().ToString());
                }

                // With a count of zero the select is skipped and an empty List<T> is returned, so
                // Result is not null on a successful call.
                if (totalRecords > 0)
                {
                    // The aliases id, label and value are the column names the reader hands to
                    // AutoMapperList; label and value both carry the item name, and tipo is the
                    // constant 1 on every row.
                    const string strConsultaSqlSelect = "SELECT gti.Id AS id,  gti.Nombre AS label, gti.Nombre AS value, 1 AS tipo ";
                    const string strConsultaSqlOrderBy = "ORDER BY label";
                    strConsultaSql = strConsultaSqlSelect + " " + strConsultaSqlFrom + " " + strConsultaSqlWhere + " " + strConsultaSqlOrderBy;

                    // A fresh command needs the same parameters bound again, because the WHERE
                    // text from the count is reused unchanged.
                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText = strConsultaSql;
                        cmd.Prepare();

                        if (grupoId != 0)
                            cmd.Parameters.AddWithValue("@GrupoId", grupoId);

                        cmd.Parameters.AddWithValue("@term", "%" + term + "%");
                        using (var dr = cmd.ExecuteReader())
                        {
                            listaItems = Utils.AutoMapperList<T>(dr);
                        }
                    }
                }
                else
                {
                    listaItems = new List<T>();
                }

                //Resultado
                transaccion = new Transaction
                {
                    Result = listaItems,
                    RecordsTotal = totalRecords,
                    State = TransactionState.Ok
                };
            }
            catch (Exception exception)
            {
                // Same failure path as above: only the message is kept and no list or count is
                // returned.
                transaccion.Message = exception.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }

            return transaccion;
        }

        /// <summary>
        /// ConsultarListaProveedoresPorTarifario
        /// </summary>
        public Transaction ConsultarListaProveedoresPorTarifario<T>(long? id)
        {
            //Variables
            var transaccion = new Transaction();
            var con = new MySqlConnection();
            object listaItems;
            int totalRecords;

            //Logica
            try
            {
                con = AccesoBaseDatos.AbrirConexion();
                //Consultando
                const string totalRegisros = "SELECT Count(*)";
                // Joins the item to its value rows and each value row to its provider, so a
                // provider appears once for every value row it has for this item.
                const string consultaSqlFrom = "FROM ges_tarifarios_items gti " +
                                               "INNER JOIN ges_tarifarios_items_valores gtiv ON gtiv.GesTarifarioItemId = gti.Id " +
                                               "INNER JOIN ges_proveedores gp ON gp.Id = gtiv.GesProveedorId ";
                // Only the item's Estado is tested; value rows and providers are not filtered by
                // state.
                const string consultaSqlWhere = "WHERE gti.Id = @TarifarioId  AND gti.Estado = 1";
                var consultaSql = totalRegisros + " " + consultaSqlFrom + " " + consultaSqlWhere;

                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = consultaSql;
                    cmd.Parameters.AddWithValue("@TarifarioId", id);
                    // The count sets RecordsTotal and decides whether the select below runs at
                    // all.
                    totalRecords = int.Parse(cmd.ExecuteScalar().ToString());
                }

                if (totalRecords > 0)
                {
                    // Value and Text aliases give each row the provider Id and trade name, and the
                    // rows are ordered by that name.
                    const string consultaSqlSelect = "SELECT gp.Id AS Value, gp.NombreComercial AS Text";
                    const string consultaSqlOrderBy = "ORDER BY NombreComercial";
                    consultaSql = consultaSqlSelect + " " + consultaSqlFrom + " " + consultaSqlWhere + " " + consultaSqlOrderBy;
                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText = consultaSql;
                        cmd.Parameters.AddWithValue("@TarifarioId", id);
                        using (var dr = cmd.ExecuteReader())
                        {
                            listaItems = Utils.AutoMapperList<T>(dr);
                        }
                    }
                }
                else
                {
                    // No matching rows gives an empty List<T> with RecordsTotal 0 instead of a
                    // null Result.
                    listaItems = new List<T>();
                }

                //Resultado
                transaccion = new Transaction
                {
                    Result = listaItems,
                    RecordsTotal = totalRecords,
                    State = TransactionState.Ok
                };
            }
            catch (Exception exception)
            {
                transaccion.Message = exception.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }

            return transaccion;
        }

        /// <summary>
        /// CargarTarifaPorId
        /// </summary>
        public Transaction CargarTarifaPorId<T>(long proveedorId, long tarifarioId, long cantidad)
        {
            //Variables
            var transaccion = new Transaction();
            var con = new MySqlConnection();

            //Logica
            try
            {
                con = AccesoBaseDatos.AbrirConexion();
                //Definicion de variables
                long tipo = 0;
                double valor = 0;
                float volumen = 0;
                long impuesto = 0;
                string rango = "";
                List<T> rangos = new List<T>();
                // The tuple order is valor, volumen, impuesto; the default (0, 0, 0) is what
                // callers get when no range below covers the requested quantity.
                Tuple<double, float, long> precio = new Tuple<double, float, long>(0,0,0);

                // The Tipo of the value row for this item and provider decides how the price is
                // stored: 1 means fixed Valor and Volumen columns, any other value means a JSON
                // list of ranges in Rango.
                const string consultaSql = "SELECT Tipo FROM ges_tarifarios_items_valores WHERE GesTarifarioItemId = @GesTarifarioItemId AND GesProveedorId = @GesProveedorId LIMIT 1";
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = consultaSql;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@GesTarifarioItemId", tarifarioId);
                    cmd.Parameters.AddWithValue("@GesProveedorId", proveedorId);
                    using (var dr = cmd.ExecuteReader())
                    {
                        tipo = Utils.AutoMapperField<long>(dr, "Tipo");
                    }
                }

                // Every Tipo other than 1, including 0, takes the range branch.
                if (tipo == 1)
                {
                    // The LEFT JOIN keeps the value row even when it has no tax link, in which
                    // case Impuesto comes back as NULL.
                    const string consultaSql2 = "SELECT gtiv.Valor AS Valor, gtiv.Volumen AS Volumen, gtii.ParImpuestoId AS Impuesto FROM ges_tarifarios_items_valores gtiv LEFT JOIN ges_tarifarios_items_impuestos gtii ON gtii.GesTarifaItemValorId = gtiv.Id WHERE gtiv.GesTarifarioItemId = @GesTarifarioItemId AND gtiv.GesProveedorId = @GesProveedorId AND gtiv.Tipo = @Tipo LIMIT 1";
                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText = consultaSql2;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@GesTarifarioItemId", tarifarioId);
                        cmd.Parameters.AddWithValue("@GesProveedorId", proveedorId);
                        cmd.Parameters.AddWithValue("@Tipo", tipo);
                        // Each field is read from a separate execution of the same command, so
                        // this query runs three times against the database.
                        using (var dr = cmd.ExecuteReader())
                        {
                            valor = Utils.AutoMapperField<double>(dr, "Valor");
                        }

                        using (var dr = cmd.ExecuteReader())
                        {
                            volumen = Utils.AutoMapperField<float>(dr, "Volumen");
                        }

                        using (var dr = cmd.ExecuteReader())
                        {
                            impuesto = Utils.AutoMapperField<long>(dr, "Impuesto");
                        }
                    }

                    // For a fixed price the quantity plays no part: the stored Valor and Volumen
                    // are returned as they are, together with the tax id.
                    precio = new Tuple<double, float, long>(valor, volumen, impuesto);
                }
                else
                {
                    // Same lookup as the fixed branch, but it fetches the Rango JSON instead of
                    // fixed columns, again with an optional tax link.
                    const string consultaSql2 = "SELECT gtiv.Rango AS Rango, gtii.ParImpuestoId AS Impuesto FROM ges_tarifarios_items_valores gtiv LEFT JOIN ges_tarifarios_items_impuestos gtii ON gtii.GesTarifaItemValorId = gtiv.Id WHERE gtiv.GesTarifarioItemId = @GesTarifarioItemId AND gtiv.GesProveedorId = @GesProveedorId AND gtiv.Tipo = @Tipo LIMIT 1";
                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText = consultaSql2;
                        cmd.Prepare();
                        cmd.Parameters.AddWithValue("@GesTarifarioItemId", tarifarioId);
                        cmd.Parameters.AddWithValue("@GesProveedorId", proveedorId);
                        cmd.Parameters.AddWithValue("@Tipo", tipo);
                        using (var dr = cmd.ExecuteReader())
                        {
                            rango = Utils.AutoMapperField<string>(dr, "Rango");
                        }

                        using (var dr = cmd.ExecuteReader())
                        {
                            impuesto = Utils.AutoMapperField<long>(dr, "Impuesto");
                        }
                    }

                    // The Rango text is deserialised into a list of T; each entry is read below
                    // through Minimo, Maximo, Valor and Volumen.
                    rangos = Utils.DeserializeJsonToList<T>(rango);

                    // dynamic defers member lookup to run time, so if T lacks one of those members
                    // the binder exception is caught below and only its message is returned.
                    foreach (dynamic r in rangos)
                    {
                        // Both bounds are inclusive and the first matching range wins: with ranges
                        // 1–10 and 10–50, a cantidad of 10 picks the first. The tax id comes from
                        // the value row, not from the range.
                        if (r.Minimo <= cantidad && r.Maximo >= cantidad)
                        {
                            precio = new Tuple<double, float, long>(r.Valor, r.Volumen, impuesto);
                            break;
                        }
                    }
                }

                //Resultado
                transaccion = new Transaction
                {
                    Result = precio,
                    State = TransactionState.Ok
                };
            }
            catch (Exception exception)
            {
                // On failure no price tuple is returned, only the exception message.
                transaccion.Message = exception.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(con);
            }

            return transaccion;
        }

        /// <summary>
        /// CargarTarifaExternaPorId
        /// </summary>
        public Transaction CargarTarifaExternaPorId<T>(long proveedorId, long tarifarioId, long cantidad, long clienteId)
        {
            //Variables
            var transaccion = new Transaction();
            var con = new MySqlConnection();

            //Logica
            try
            {
                con = AccesoBaseDatos.AbrirConexion();
                //Definicion de variables
                double valor = 0;

                // Looks the value up by client instead of provider and takes the first row for the
                // item and client; no Tipo or ranges are considered, so Result is the bare Valor
                // as a double.
                const string consultaSql2 = "SELECT Valor FROM ges_tarifarios_items_valores WHERE GesTarifarioItemId = @GesTarifarioItemId AND GesClienteId = @GesClienteId  LIMIT 1";
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = consultaSql2;
                    cmd.Prepare();
                    cmd.Parameters.AddWithValue("@GesTarifarioItemId", tarifarioId);
                    cmd.Parameters.AddWithValue("@GesClienteId", clienteId);
                    using (var dr = cmd.ExecuteReader())
                    {
                        valor = Utils.AutoMapperField<double>(dr, "Valor");
                    }
                }

                //Resultado
                transaccion = new Transaction
                {
                    Result = valor,
                    State = TransactionState.Ok
                };
            }
            catch (Exception exception)
            {
                // As in the other methods, an exception leaves only its message and no value.
                transaccion.Message = exception.Message;
            }
            finally
            {
                // The connection is closed here whether or not the lookup succeeded.
                AccesoBaseDatos.CerrarConexion(con);
            }

            return transaccion;
        }
    }
}
