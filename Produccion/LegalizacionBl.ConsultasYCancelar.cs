using System;
using System.Collections.Generic;
using DAL;
using PPE.Utils;
using Transaction = PPE.Utils.Transaction;

namespace BL.Produccion
{
    public partial class LegalizacionBl
    {
        /// <summary>
        /// Metodo para consultar el correo electronico del usuario de la legalizacion
        /// </summary>
        /// <param name="anticipoId">Id del anticipo</param>
        /// <returns>Result: Correo del usuario</returns>
        public Transaction ConsultarCorreo(long anticipoId)
        {
            Transaction transaction = new Transaction();

            try
            {
                string consulta = "SELECT p.Correo AS CorreoPersonal " +
                                  "FROM ges_usuarios u " +
                                  "INNER JOIN ges_personas p ON p.Id = u.GesPersonaId " +
                                  "INNER JOIN pro_presupuestos_anticipos ppa ON ppa.GesUsuarioId = u.Id " +
                                  "WHERE ppa.Id = @Id LIMIT 1";

                var param = new { Id = anticipoId };

                string correoPersonal = ADB.Query<string>(consulta, param);

                // Validacion correo personal nulo
                if (correoPersonal == null)
                {
                    // Fallback when the first query finds no personal e-mail: the business e-mail of
                    // the advance's user. The LEFT JOIN lets a user with no employee record give a
                    // null e-mail.
                    consulta = "SELECT ge.CorreoEmpresarial " +
                                      "AS CorreoEmpresarial " +
                                      "FROM ges_usuarios u " +
                                      "INNER JOIN ges_personas p ON p.Id = u.GesPersonaId " +
                                      "LEFT JOIN ges_empleados ge ON ge.GesPersonaId = p.Id " +
                                      "WHERE u.Id = (SELECT GesUsuarioId FROM pro_presupuestos_anticipos WHERE Id = @Id) LIMIT 1";

                    correoPersonal = ADB.Query<string>(consulta, param);
                }

                // A null e-mail can still come back with State Ok, so callers must check Result
                // for null.
                transaction.Result = correoPersonal;
                transaction.State = TransactionState.Ok;
            }
            catch (Exception e)
            {
                // On error State is left at its initial value and only Message is set; this
                // applies to every query method in this class.
                transaction.Message = e.Message;
            }
            return transaction;
        }

        /// <summary>
        /// Metodo para consultar los impuestos asochados a la legalizacion 
        /// </summary>
        /// <param name="anticipoId">Id del anticipo</param>
        /// <param name="impuestoId">Id del impuesto</param>
        /// <returns>Result: Objeto de tipo Impuesto</returns>
        public Transaction ConsultarImpuestosEmpresa<T>(long anticipoId, long impuestoId)
        {
            Transaction transaction = new Transaction();
            try
            {
                //Creaccion de un objeto de tipo lista para almacenar el resultado de la query
                List<T> impuestoTipo = new List<T>();

                //Consulta a la base de datos
                string sql = "SELECT gei.ParImpuestoId as Id, gei.Porcentaje " +
                               "FROM ges_empresas_impuestos gei " +
                               "INNER JOIN pro_presupuestos pp " +
                               "ON pp.GesEmpresaId = gei.GesEmpresaId " +
                               "INNER JOIN pro_presupuestos_anticipos ppa " +
                               "ON ppa.ProPresupuestoId = pp.Id ";

                string where = "WHERE ppa.Id = @AnticipoId " +
                               "AND gei.ParImpuestoId = @ImpuestoId " +
                               "AND gei.Estado = 1 ";


                string complete = sql + " " + where + " ";

                var param = new { AnticipoId = anticipoId, ImpuestoId = impuestoId };

                // An empty list is returned when the advance or the tax has no active row, with
                // State Ok.
                impuestoTipo = ADB.QueryList<T>(complete, param);

                transaction.Result = impuestoTipo;
                transaction.State = TransactionState.Ok;
                transaction.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            return transaction;
        }

        /// <summary>
        /// Metodo que permite consultar el detalle de la legalizacion
        /// </summary>
        /// <param name="legalizacionId">Id de la legalizacion</param>
        /// <returns>Result: detalle de la legalizacion</returns>
        public Transaction ConsultarDetalle<T>(long legalizacionId)
        {
            Transaction transaction = new Transaction();
            try
            {
                string sql = "SELECT ppl.Id AS LegalizacionId, pplv.Version AS Version, " +
                             "ppl.ProPresupuestoAnticipoId as AnticipoId, ppl.TotalValor as Valor, ppl.TotalImpuestos  as Impuestos, " +
                             "ppl.Total, gel.Nombre as Estado, " +
                             "gpe.NombreCompleto AS UsuarioRegistro, " +
                             "DATE_FORMAT(ppl.FechaHora, '%d/%m/%Y') AS FechaRegistro " +
                             "FROM pro_presupuestos_legalizaciones ppl " +
                             "INNER JOIN pro_presupuestos_legalizaciones_versiones pplv " +
                             "ON ppl.Id = pplv.ProPresupuestoLegalizacionId AND ppl.ProPresupuestoLegalizacionVersionId = pplv.Id " +
                             "INNER JOIN pro_presupuestos_anticipos ppa ON ppa.Id = ppl.ProPresupuestoAnticipoId " +
                             "INNER JOIN pro_presupuestos pp ON pp.Id = ppa.ProPresupuestoId " +
                             "INNER JOIN gen_estados_legalizaciones gel ON gel.Id = ppl.GenLegalizacionEstadoId " +
                             "INNER JOIN ges_usuarios gu ON gu.Id = ppl.GesUsuarioId " +
                             "INNER JOIN ges_personas gpe ON gpe.Id = gu.GesPersonaId " +
                             "INNER JOIN ges_usuarios_empresas gue ON gue.GesUsuarioId = gu.Id AND gue.GesEmpresaId = pp.GesEmpresaId " +
                             "INNER JOIN ges_usuarios_clientes guc ON guc.GesUsuarioId = gu.Id AND guc.GesClienteId = pp.GesClienteId ";

                // Only legalizations whose advance is active are found; otherwise Result holds
                // whatever ADB.Query returns for no row, and State is still Ok.
                string where = "WHERE ppl.Id = @Id " + "AND ppa.Estado = 1 ";

                string complete = sql + " " + where + " ";

                var param = new { Id = legalizacionId };

                var result = ADB.Query<T>(complete, param);

                transaction.Result = result;
                transaction.State = TransactionState.Ok;
                transaction.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            return transaction;
        }

        /// <summary>
        /// Metodo que permite listar el detalle de la legalizacion
        /// </summary>
        /// <param name="legalizacionId">Id de la legalizacion</param>
        /// <param name="request">Opciones de consulta</param>
        /// <returns>Result: Numero de paginas, RecordsTotal: total de elementos</returns>
        public Transaction ListarItemDetalle<T>(long legalizacionId, RequestDT request)
        {
            Transaction transaction = new Transaction();
            try
            {
                // Consulta base
                string count = "SELECT COUNT(1) AS Total ";

                string from = "FROM pro_presupuestos_legalizaciones ppl " +
                               "INNER JOIN pro_presupuestos_anticipos_legalizaciones ppal ON ppl.Id = ppal.ProLegalizacionId ";

                // El where de la consulta
                string where = "WHERE ppl.Id = @LegalizacionId AND ppl.Estado = 1 AND ppal.Estado = 1 ";

                // Filtro para la conuslta
                string search = request.search.value;
                // The search filter looks in the legalization's items.
                if (!string.IsNullOrEmpty(search))
                    where += "AND ( ppal.Id LIKE @Search OR ppal.Beneficiario LIKE @Search " +
                        "OR ppal.Concepto LIKE @Search OR ppal.NumeroFactura LIKE @Search OR ppal.Nit LIKE @Search ) ";

                // Consulta completa para la paginación
                string countComplete = count + " " + from + " " + where;

                List<T> listItemDetalle = new List<T>();

                // Par de búsqueda
                var param = new { LegalizacionId = legalizacionId, Search = "%" + search + "%" };

                // Ejecución
                long totalRecords = ADB.Query<int>(countComplete, param);
                // The page query runs only when the count is above zero; otherwise Result is an
                // empty list and RecordsTotal is 0.
                if (totalRecords > 0)
                {
                    // Variable consulta
                    string sql = "SELECT ppl.Id as LegalizacionId, ppal.Id, ppal.NumeroFactura, ppal.Concepto, " +
                                 "ROUND(ppal.Valor) as Valor, ROUND(ppal.Impuestos) as Impuestos, ROUND(ppal.TotalLegalizacion) as Total, ppal.FechaFactura, ppal.Nit, " +
                                 "ppal.Beneficiario, ppal.Direccion, ppal.Telefono, ppal.Ciudad, ppal.Adjunto, ppal.Estado ";

                    // Consulta sql completa
                    string limit = request.SqlLimit;
                    string order = request.SqlOrder;
                    // The count and the page query share the same FROM and WHERE, so RecordsTotal
                    // matches the rows being paged. The ordering and paging text comes from the
                    // request as SQL and is added without parameters.
                    string complete = sql + " " + from + " " + where + " " + order + " " + limit;

                    listItemDetalle = ADB.QueryList<T>(complete, param);
                }

                transaction.Result = listItemDetalle;
                transaction.RecordsTotal = totalRecords;
                transaction.State = TransactionState.Ok;
            }
            catch (Exception e)
            {
                transaction.Message = e.Message;
            }
            return transaction;
        }

        /// <summary>
        /// Funcion que permite cancelar o activar un item de detalle de anticipo
        /// </summary>
        /// <param name="legalizacionId">Id de la legalizacion</param>
        /// <param name="estado">Estado del item</param>
        /// <returns>Result: resultado de la transacción</returns>
        public Transaction Cancelar(long legalizacionId, bool estado)
        {
            // One database transaction covers the whole method, and every branch ends it: commit
            // when the state changes, rollback when a rule refuses the change or an exception
            // occurs.
            var transactionBd = ADB.GetTransaction();
            Transaction transactionResult = new Transaction();
            string mensaje = "";

            try
            {
                //Devolver el id del estado de la legalizacion la legalizacion
                var estadoLegalizacion = ConsultarEstadoLegalizacion(legalizacionId);

                //Se activa o cambia a un estado anterior nuevamente
                if (estado == true)
                {
                    //Validar si el estado es cancelado
                    if (estadoLegalizacion == TipoEstadoLegalizacion.Cancelado.GetHashCode())
                    {
                        // Consultar si la legalizacion existe la lista activa
                        var anticipoId = ConsultarAnticipoId(legalizacionId);

                        //Devolver el total de legalizaciones de activas
                        decimal legalizacionTotal = ConsultarTotalLegalizacionActivas((long)anticipoId);

                        //Devolver el valor de la novedad a activar
                        decimal legalizacionValorActivar = ConsultarValorActivar(legalizacionId);

                        //Devolver el valor del anticipo
                        decimal valorAnticipo = AnticipoBl.ConsultarValorAnticipo((long)anticipoId);

                        //Si las novedades activadas sobrepasan el total del anticipo no se podra activar la novedad
                        if (legalizacionTotal + legalizacionValorActivar > valorAnticipo + 100)
                        {
                            // The limit check allows 100 over the advance value: with legalization
                            // total 900, value to activate 150 and advance 950, 1050 is not above
                            // 1050 so activation proceeds; at 151 it is refused.
                            transactionResult = new Transaction
                            {
                                Message = "No se puede activar este item porque sobrepasa el valor total del anticipo",
                                State = TransactionState.Information
                            };

                            //rollback  para cancelar la transaccion
                            ADB.Rollback(transactionBd);
                        }
                        else
                        {
                            // Activation and cancellation run the same four steps in the same
                            // order: set the legalization state, create a new version, give that
                            // version the same state, then point the legalization at it as its
                            // current version. All four use transactionBd, so the commit below
                            // keeps them together and the rollback in the catch drops them
                            // together.
                            dynamic legalizacion = CambiarEstadoLegalizacion(legalizacionId, TipoEstadoLegalizacion.Registrado, _sesion, transactionBd);

                            // The value returned here is passed to the next two calls to identify
                            // the new version, so this call must come before them.
                            dynamic legalizacionNew = CrearNuevaVersionLegalizacion(legalizacionId, _sesion, transactionBd);

                            dynamic legalizacionVersion = CambiarEstadoVersionLegalizacion(legalizacionNew, TipoEstadoLegalizacion.Registrado, _sesion, transactionBd);

                            // Until this update runs, the legalization still points at the
                            // previous version, and ConsultarDetalle, which joins on that current
                            // version id, keeps showing the old version number.
                            dynamic update = CambairVersionAntualLegalizacion(legalizacionId, legalizacionNew, _sesion, transactionBd);

                            mensaje = $"{"Se ha actualizado el correctamente la legalización # "} {legalizacionId}";

                            transactionResult = new Transaction { Message = mensaje, State = TransactionState.Ok, Result = 1 };

                            //commit de la transaccion
                            ADB.Commit(transactionBd);
                        }

                    }
                    else
                    {
                        // Asking to activate a legalization that is not cancelled changes nothing
                        // and returns Information, not an error.
                        transactionResult = new Transaction
                        {
                            Message = "Para poder activar la legalización debe estar en estado cancelado.",
                            State = TransactionState.Information
                        };

                        //rollback  para cancelar la transaccion
                        ADB.Rollback(transactionBd);
                    }

                }
                // Se cancelar
                else
                {
                    // Cancellation is only allowed from the Registrado state; any other state,
                    // including one already cancelled, returns Information and rolls back.
                    if (estadoLegalizacion == TipoEstadoLegalizacion.Registrado.GetHashCode())
                    {
                        dynamic legalizacion = CambiarEstadoLegalizacion(legalizacionId, TipoEstadoLegalizacion.Cancelado, _sesion, transactionBd);

                        dynamic legalizacionNew = CrearNuevaVersionLegalizacion(legalizacionId, _sesion, transactionBd);

                        dynamic legalizacionVersion = CambiarEstadoVersionLegalizacion(legalizacionNew, TipoEstadoLegalizacion.Cancelado, _sesion, transactionBd);

                        dynamic update = CambairVersionAntualLegalizacion(legalizacionId, legalizacionNew, _sesion, transactionBd);

                        mensaje = $"{"Se ha actualizado el correctamente la legalización # "} {legalizacionId}";

                        transactionResult = new Transaction { Message = mensaje, State = TransactionState.Ok, Result = 1 };

                        //commit de la transaccion
                        ADB.Commit(transactionBd);
                    }
                    else
                    {
                        transactionResult = new Transaction
                        {
                            Message = "Para poder cancelar la legalizacion debe estar en estado Registrado.",
                            State = TransactionState.Information
                        };

                        //rollback  para cancelar la transaccion
                        ADB.Rollback(transactionBd);
                    }
                }
            }
            catch (Exception e)
            {
                // The message set here never reaches the caller, because the exception is
                // rethrown; callers of Cancelar must handle the exception themselves.
                transactionResult.Message = e.Message;
                //rollback  para cancelar la transaccion
                ADB.Rollback(transactionBd);
                throw;
            }
            return transactionResult;
        }

    }
}
