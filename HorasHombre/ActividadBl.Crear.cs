/*
 * Registers a work activity for a user. It first runs a chain of date and hour checks, and the
 * first one that fails returns a Transaction carrying only an error message. Once all checks pass,
 * it works inside one database transaction. It inserts the row, then computes that row's hours and
 * cost from the new Id and writes them back. It then adds the same amounts to the linked work
 * order and budget totals. Any failure after the transaction starts rolls back every write,
 * including the insert. The exception's message becomes the result, and the connection is closed
 * on every exit path.
 */
namespace BL.HorasHombre
{
    using PPE.Utils;
    using System;
    using DAL;
    using General;
    using MySql.Data.MySqlClient;
    using Parametrizacion;
    using BL.Gestion;

    public partial class ActividadBl
    {
        /// <summary>
        /// Método de creación.
        /// </summary>
        /// <param name="model">Modelo a crear</param>
        /// <param name="usuarioId">id de usuario en sesión</param>
        /// <returns>transacción con el resultado de la operación</returns>
        public Transaction Crear(dynamic model, long usuarioId)
        {
            // Starts as a default Transaction, so an early validation return carries only Message
            // and leaves State at its default rather than Ok.
            var resultado = new Transaction();
            // An unopened connection is created up front so the finally block always has an object
            // to close, even when validation returns early or opening the connection throws.
            var conn = new MySqlConnection();

            try
            {
                // The checks run in a fixed order: closed date, overlapping hours,
                // non-business-day rules, then future date. Only the first failing check's message
                // is reported.
                if (ValidarCierreRegistro(usuarioId, model.Fecha))
                {
                    resultado.Message = "Error, esta fecha ya se encuentra cerrada.";
                    return resultado;
                }

                if (ValidarHoraRegistrada(usuarioId, model.Fecha, model.HoraInicio, model.HoraFin))
                {
                    resultado.Message = "Error, ya tienes registros sobre este rango de horas.";
                    return resultado;
                }

                // The holiday-closing check applies only to non-business dates; a business date
                // skips this block and the next one.
                if (!ValidarFechaHabil(model.Fecha) && !ValidarCierreFestivos(model.Fecha))
                {
                    resultado.Message = "Error, esta fecha ya se encuentra cerrada.";
                    return resultado;
                }


                // A non-business date that passed the holiday check must still pass the per-user
                // novelty check before it is accepted.
                if (!ValidarFechaHabil(model.Fecha) && !ValidarFechaNovedad(usuarioId, model.Fecha))
                {
                    resultado.Message = "Error, esta fecha no es habil por novedad.";
                    return resultado;
                }

                if (ValidarFechaFutura(model.Fecha))
                {
                    resultado.Message = "Error, no puedes registrar actividades sobre fechas futuras.";
                    return resultado;
                }
                
                // The connection is opened only after every validation has passed. All later
                // commands attach to this transaction so they commit or roll back together.
                conn = (MySqlConnection)AccesoBaseDatos.AbrirConexion();
                var trans = conn.BeginTransaction();

                try
                {
                    long lastId;
                    double totalHoras;
                    double totalCostoHoras;

                    using (MySqlCommand comando = conn.CreateCommand())
                    {
                        comando.Transaction = trans;
                        // Fecha is parsed with the day/month/year pattern and the hours with a
                        // 12-hour clock plus AM/PM, for example "3:05 PM". The model values must
                        // be strings in those shapes.
                        var query = "INSERT INTO hoh_actividad " +

                            "(GenCategoriaActividadId," +
                            "ParTipoActividadId," +
                            "GesEmpresaId," +
                            "GesClienteId," +
                            "TraOtId," +
                            "ProPresupuestoId," +
                            "Fecha," +
                            "HoraInicial," +
                            "HoraFinal," +
                            "Observacion," +
                            "GesUsuarioId)" +

                            "VALUES " +
                            "(@CategoriaActividadId," +
                            "@TipoActividadId," +
                            "@EmpresaId," +
                            "@ClienteId," +
                            "@OtId," +
                            "@PresupuestoId," +
                            "STR_TO_DATE(@Fecha, '%d/%m/%Y')," +
                            "STR_TO_DATE(@HoraInicial, '%l:%i %p')," +
                            "STR_TO_DATE(@HoraFinal, '%l:%i %p')," +
                            "@Observacion," +
                            "@UsuarioId)";

                        comando.CommandText = query;
                        comando.Prepare();

                        comando.Parameters.AddWithValue("@CategoriaActividadId", model.TipoRegistroId);
                        comando.Parameters.AddWithValue("@TipoActividadId", model.TipoActividadId);
                        comando.Parameters.AddWithValue("@EmpresaId", model.EmpresaId);
                        comando.Parameters.AddWithValue("@ClienteId", model.ClienteId);
                        comando.Parameters.AddWithValue("@OtId", model.OtId);
                        comando.Parameters.AddWithValue("@PresupuestoId", model.PresupuestoId);
                        comando.Parameters.AddWithValue("@Fecha", model.Fecha);
                        comando.Parameters.AddWithValue("@HoraInicial", model.HoraInicio);
                        comando.Parameters.AddWithValue("@HoraFinal", model.HoraFin);
                        comando.Parameters.AddWithValue("@Observacion", model.Observaciones);
                        comando.Parameters.AddWithValue("@UsuarioId", usuarioId);

                        comando.ExecuteNonQuery();
                        lastId = comando.LastInsertedId;
                    }

                    // Both totals are derived from the row just inserted on this same connection,
                    // so they must run after the insert and before the UPDATE that stores them.
                    totalHoras = CalcularTotalHorasPorActividad(lastId, conn);
                    totalCostoHoras = CalcularCostoHorasPorActividad(lastId, conn);

                    using (MySqlCommand comando = conn.CreateCommand())
                    {
                        comando.Transaction = trans;
                        // Stores the computed hours and cost on the new activity row itself.
                        var query = "UPDATE hoh_actividad" +
                            " SET TotalHoras = @TotalHoras," +
                            " CostoHoras = @CostoHoras" +
                            " WHERE Id = @Id";

                        comando.CommandText = query;
                        comando.Prepare();

                        comando.Parameters.AddWithValue("@Id", lastId);
                        comando.Parameters.AddWithValue("@TotalHoras", totalHoras);
                        comando.Parameters.AddWithValue("@CostoHoras", totalCostoHoras);

                        comando.ExecuteNonQuery();
                    }

                    // Adds this activity's amounts to the work order's running totals. IFNULL
                    // treats empty totals as 0, so an order with NULL hours plus 2.5 new hours
                    // ends at 2.5.
                    if (model.OtId != null)
                    {
                        using (MySqlCommand comando = conn.CreateCommand())
                        {
                            comando.Transaction = trans;
                            var query1 = " UPDATE tra_ordenes_trabajo" +
                                " SET TotalHoras = (IFNULL(TotalHoras, 0) + @TotalHoras)," +
                                " CostoHoras = (IFNULL(CostoHoras, 0) + @CostoHoras)" +
                                " WHERE Id = @OtId";

                            comando.CommandText = query1;
                            comando.Prepare();

                            comando.Parameters.AddWithValue("@OtId", model.OtId);
                            comando.Parameters.AddWithValue("@TotalHoras", totalHoras);
                            comando.Parameters.AddWithValue("@CostoHoras", totalCostoHoras);

                            comando.ExecuteNonQuery();
                        }
                        resultado = new Transaction { State = TransactionState.Ok };
                    }

                    // Independent of the work-order branch: when both ids are set, both the order
                    // and the budget receive the same hours and cost.
                    if (model.PresupuestoId != null)
                    {
                        using (MySqlCommand comando = conn.CreateCommand())
                        {
                            comando.Transaction = trans;
                            var query1 = " UPDATE pro_presupuestos" +
                                " SET TotalHoras = (IFNULL(TotalHoras, 0) + @TotalHoras)," +
                                " CostoHoras = (IFNULL(CostoHoras, 0) + @CostoHoras)" +
                                " WHERE Id = @PresupuestoId";

                            comando.CommandText = query1;
                            comando.Prepare();

                            comando.Parameters.AddWithValue("@PresupuestoId", model.PresupuestoId);
                            comando.Parameters.AddWithValue("@TotalHoras", totalHoras);
                            comando.Parameters.AddWithValue("@CostoHoras", totalCostoHoras);

                            comando.ExecuteNonQuery();
                        }
                        resultado = new Transaction { State = TransactionState.Ok };
                    }

                    // Commits only after the insert and every dependent update have run, so either
                    // all of them persist or none do.
                    trans.Commit();
                    resultado = new Transaction { State = TransactionState.Ok, Message = "Transacción finalizada correctamente" };
                }
                catch (Exception)
                {
                    // Undoes every write made so far, then rethrows so the outer catch turns the
                    // exception into the returned message.
                    trans.Rollback();
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Also catches exceptions from the validation helpers and from opening the
                // connection. The message is returned with State left at its default.
                resultado.Message = ex.Message;
            }
            finally
            {
                // Runs on every path, including the early validation returns, in which case the
                // connection was never opened.
                AccesoBaseDatos.CerrarConexion(conn);
            }

            return resultado;
        }
    }
}
