/*
 * Manages budget advances (anticipos) and how they are spread over budget items. It serves
 * data-grid lists, creates an advance, and cancels or re-activates one. The grid methods run a
 * COUNT query first and run the paged SELECT only when that count is above zero, returning rows
 * and count together in a Transaction. Crear, Cancelar and CancelarDesembolsar each take one
 * database transaction from ADB.GetTransaction and send their writes through it. Each write path
 * keeps the item columns AcumuladoAnticipo, TotalImpuestoAnticipo and PorcentajeAnticipo in step
 * with the advance rows by adding or subtracting the advance's gross and tax values and
 * recomputing the percentage over the item total. The static helpers read the single values or
 * rows those calculations need and return 0 or an empty list when their query throws.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using PPE.Utils;
using DAL;
using BL.Gestion;

namespace BL.Produccion
{
  /// <summary>
  /// Instances carry only the session; the static helpers can be called without creating one.
  /// </summary>
  public class PresupuestoItemAnticipoBl
  {

    /// <summary>
    /// Current user session, read as _sesion.Id for GesUsuarioId and UsuarioId in Crear, Cancelar
    /// and CancelarDesembolsar, so those methods need a session with an Id; the list and query
    /// methods never touch it.
    /// </summary>
    private dynamic _sesion;

    /// <summary>
    /// The session defaults to null, which is enough for the read-only methods.
    /// </summary>
    public PresupuestoItemAnticipoBl(dynamic sesion = null)
    {
      _sesion = sesion;
    }

    /// <summary>
    /// Lista los detalle de los anticipos de un items
    /// </summary>
    /// <param name="presupuestoId"> identificador del presupuesto</param>
    /// <param name="versionPresupuestoId"> identificador de la version del presupuesto</param>
    /// <param name="request">parametros del grid</param>
    /// <returns>resultado con los detalles de los anticipos del items</returns>
    public Transaction Listar<T>(long presupuestoId, long versionPresupuestoId, RequestDT request)
    {
      // tr keeps its default State unless the try block reaches its end, so an exception returns
      // only the exception message with that default state.
      var tr = new Transaction();
      try
      {
        //Se crea los sql de la condicion y filtros
        string SQLCount = @"SELECT COUNT(1) AS Total ";
        // Every join is INNER, so an advance whose payment form, state, user or person row is
        // missing is left out of both the count and the page.
        string SQLBase = @"FROM pro_presupuestos_anticipos ppa INNER JOIN gen_anticipos_formas_pagos gafp ON gafp.Id = ppa.GenAnticipoFormaPagoId INNER JOIN gen_estados_anticipos gea ON gea.Id = ppa.GenAnticipoEstadoId INNER JOIN ges_usuarios gu ON gu.Id = ppa.GesUsuarioId INNER JOIN ges_personas gpe ON gpe.Id = gu.GesPersonaId ";
        // Only active advances (Estado = 1) of the budget are listed; the condition filters by
        // budget alone, and the VersionPresupuestoId value passed below is not referenced by this
        // SQL.
        string SQLCondicion = "WHERE ppa.ProPresupuestoId = @ProPresupuestoId AND ppa.Estado = 1 ";
        // Free-text search from the grid; when it is empty the LIKE block is not added, so the
        // "%%" value sent as @Search is never used.
        string Search = request.search.value;
        //verifica si existe un filtro de busqueda
        if (!string.IsNullOrEmpty(Search))
          SQLCondicion += "AND ( ppa.Id LIKE @Search OR gpe.NombreCompleto LIKE @Search OR ppa.Observacion LIKE @Search OR gafp.Nombre LIKE @Search OR gea.Nombre LIKE @Search ) ";

        // The count uses the same FROM and WHERE as the page query, so RecordsTotal is the
        // filtered total that the grid pages over.
        var SQLCount2 = SQLCount + " " + SQLBase + " " + SQLCondicion + " ";

        //Se ejecuta la consulta del count de los datos a mostrar
        var recordsTotal = ADB.Query<int>(SQLCount2, new
        {
          ProPresupuestoId = presupuestoId,
          VersionPresupuestoId = versionPresupuestoId,
          Search = "%" + Search + "%"
        });

        List<T> listDataResult = new List<T>();
        // When nothing matches, the page query is skipped and Result stays an empty list rather
        // than null.
        if (recordsTotal > 0)
        {

          //consulta para traer los datos a mostrar en la tabla del modal
          string sql2 = "SELECT ppa.Id AS Id, gpe.NombreCompleto AS UsuarioRegistro, ppa.Observacion as RazonSolicitud, DATE_FORMAT(ppa.FechaCreacion, '%d/%m/%Y') AS FechaRegistro, DATE_FORMAT(ppa.FechaEsperaAnticipo, '%d/%m/%Y') AS FechaAnticipo, DATE_FORMAT(ppa.FechaLegalizacion, '%d/%m/%Y') AS FechaLegalizacionAnticipo, gafp.Nombre AS FormaPago, gea.Nombre AS Estado, ppa.ValorTotalNeto AS TotalAnticipo, ppa.ValorDesembolsado AS TotalDesembolsado, ppa.ValorLegalizado AS TotalLegalizado ";
          // SqlLimit and SqlOrder are SQL fragments prepared by RequestDT and appended as text,
          // after the WHERE clause.
          string sqlLimit = request.SqlLimit;
          string sqlOrder = request.SqlOrder;

          // Fragment order matters for MySQL: SELECT, FROM with joins, WHERE, ORDER BY, then
          // LIMIT.
          string sqlFinal = sql2 + " " + SQLBase + " " + SQLCondicion + " " + sqlOrder + " " + sqlLimit;
          // Dates come back as dd/mm/yyyy strings, and T needs properties named like the column
          // aliases, such as TotalAnticipo and FechaLegalizacionAnticipo.
          listDataResult = ADB.QueryList<T>(sqlFinal, new
          {
            ProPresupuestoId = presupuestoId,
            VersionPresupuestoId = versionPresupuestoId,
            Search = "%" + Search + "%"
          });

        }

        // RecordsTotal is the filtered count of all pages, not the number of rows in this page.
        tr.Result = listDataResult;
        tr.RecordsTotal = recordsTotal;
        tr.State = TransactionState.Ok;
      }
      catch (Exception e)
      {
        // On failure only the message is filled; Result and RecordsTotal stay at their defaults.
        tr.Message = e.Message;
      }
      return tr;
    }

    /// <summary>
    /// Lista todos los tipos de anticipos
    /// </summary>
    /// <returns>resultado con los tipos de anticipos</returns>
    public Transaction ListarOpcionesTipoAnticipos<T>()
    {
      Transaction tr = new Transaction();
      try
      {
        // Returns Value/Text pairs for a select list: active advance types only, sorted by name.
        var sql = @"SELECT Id AS Value, Nombre AS Text FROM par_tipos_anticipos WHERE Estado = 1 ORDER BY Nombre";
        List<T> result = new List<T>();
        result = ADB.QueryList<T>(sql);
        // A new Transaction replaces tr, so on success Message is left unset.
        tr = new Transaction { Result = result, State = TransactionState.Ok };
      }
      catch (Exception e)
      {
        // Failure leaves tr with only the exception text.
        tr.Message = e.Message;
      }
      return tr;
    }

    /// <summary>
    /// Lista todos las formas de pago de los anticipos
    /// </summary>
    /// <returns>resultado con los tipos de formas de pagos</returns>
    public Transaction ListarOpcionesFormasPago<T>()
    {
      Transaction tr = new Transaction();
      try
      {
        // Same Value/Text shape from the payment-form table that Listar joins to show FormaPago.
        var sql = @"SELECT Id AS Value, Nombre AS Text FROM gen_anticipos_formas_pagos WHERE Estado = 1 ORDER BY Nombre";
        List<T> result = new List<T>();
        result = ADB.QueryList<T>(sql);
        // Message stays unset on success, as in ListarOpcionesTipoAnticipos.
        tr = new Transaction { Result = result, State = TransactionState.Ok };
      }
      catch (Exception e)
      {
        tr.Message = e.Message;
      }
      return tr;
    }

    /// <summary>
    /// Lista los items del presupuesto con sus valores de anticipo
    /// </summary>
    /// <param name="presupuestoId">identificador del presupuesto</param>
    /// <param name="versionPresupuestoId">identificador de la version del presupuesto</param>
    /// <param name="itemId">identificador del item, 0 para todos los items</param>
    /// <param name="asociado"></param>
    /// <param name="request">parametros del grid</param>
    /// <returns>resultado con los items y sus valores de anticipo</returns>
    public Transaction ListarItemAnticipos<T>(long presupuestoId, long versionPresupuestoId, long itemId, long asociado, RequestDT request)
    {
      var tr = new Transaction();
      // The connection object exists before the try so the finally block can close it even if
      // opening fails.
      MySqlConnection _conexion = new MySqlConnection();
      try
      {
        // Opened here and closed in the finally block on both the success and the failure path.
        _conexion = AccesoBaseDatos.AbrirConexion();
        //Se crea los sql de la condicon y filtros
        string SQLCount = @"SELECT COUNT(*) ";
        // Reads the items view, which supplies the accumulated advance and tax columns used below.
        string SQLBase = "FROM pro_presupuestos_items_view ppi ";
        string SQLCondicion = "";
        // itemId 0 selects every active item of the budget version; any other value selects that
        // one item, still tied to the same budget and version, so an id from another budget counts
        // 0.
        if (itemId == 0)
        {
          SQLCondicion = "WHERE ppi.ProPresupuestoId = @ProPresupuestoId AND ppi.ProPresupuestoVersionId = @ProPresupuestoVersionId AND ppi.Estado = 1";
        }
        else
        {
          SQLCondicion = "WHERE ppi.Id = @Id AND ppi.ProPresupuestoId = @ProPresupuestoId AND ppi.ProPresupuestoVersionId = @ProPresupuestoVersionId AND ppi.Estado = 1";
        }             

        // The grid search text is not applied here; the count covers the whole condition.
        var SQLCount2 = SQLCount + " " + SQLBase + " " + SQLCondicion;

        //Se ejecuta la consulta de los datos a mostrar
        var recordsTotal = ADB.Query<int>(SQLCount2, new
        {
          ProPresupuestoId = presupuestoId,
          ProPresupuestoVersionId = versionPresupuestoId,
          Id = itemId
        });

        List<T> listDataResult = new List<T>();

        if (recordsTotal > 0)
        {

          //consulta para traer los datos a mostrar en la tabla del modal
          SQLBase = @"FROM pro_presupuestos_items_view ppi ";
          // For each item, TotalSolicitado = AcumuladoAnticipo + TotalImpuestoAnticipo and
          // Disponible = SubTotalInterno − TotalSolicitado; e.g. subtotal 1000, accumulated 300
          // and tax 57 give 357 requested and 643 available.
          string sql2 = @"SELECT ppi.Id AS Id, ppi.Orden, ppi.Grupo, ppi.Nombre, ppi.Dias, ppi.Cantidad, ppi.ValorUnitarioInterno AS ValorUnitario, ppi.SubTotalInterno AS Total, (ppi.AcumuladoAnticipo + ppi.TotalImpuestoAnticipo) AS TotalSolicitado, (ppi.SubTotalInterno - (ppi.AcumuladoAnticipo + ppi.TotalImpuestoAnticipo)) as Disponible, ppi.TotalImpuestoAnticipo ";
          string sqlOrder = request.SqlOrder;
          // sqlFinal ends at the ORDER BY fragment, so every matching item is returned in one
          // response and RecordsTotal equals the list length.
          string sqlLimit = request.SqlLimit;

          string sqlFinal = sql2 + " " + SQLBase + " " + SQLCondicion + " " + sqlOrder;
          listDataResult = ADB.QueryList<T>(sqlFinal, new
          {
            ProPresupuestoId = presupuestoId,
            ProPresupuestoVersionId = versionPresupuestoId,
            Id = itemId
          });

        }

        // Message is left unset on success.
        tr = new Transaction { Result = listDataResult, RecordsTotal = recordsTotal, State = TransactionState.Ok };
      }
      catch (Exception e)
      {
        tr.Message = e.Message;
      } finally
      {
        // Runs after the return value is set in either branch, so the connection is released on
        // success and on failure.
        AccesoBaseDatos.CerrarConexion(_conexion);
      }
      return tr;
    }

    /// <summary>
    /// Crea un anticipo nuevo y realiza
    /// la creación de los detalles del anticipo por item
    /// </summary>
    /// <returns>resultado de la creación del anticipo</returns>
    public Transaction Crear<T>(dynamic model)
    {
      // One transaction per call; every insert and update below passes trans, while the item
      // totals are read through the static helpers, which take no transaction argument.
      var trans = ADB.GetTransaction();
      Transaction tr = new Transaction();
      // Running header totals summed over the submitted items and written to the advance in one
      // update after the loop.
      decimal valorTotalBruto = 0;
      decimal valorTotalImpuestos = 0;
      decimal valorTotalNeto = 0;

      //se consulta si el presupuesto esta bloqueado
      long presupuestoBloqueado = PresupuestoBl.ConsultarBloqueoPresupuestoId(model.PresupuestoId);
      //si esta bloqueado entonces devuelve un mensaje de error
      if (presupuestoBloqueado == 1)
      {
        // A blocked budget (value 1) is rejected before any write, with state Error.
        tr.State = TransactionState.Error;
        tr.Message = "No se puede editar el presupuesto ya que esta bloqueado";
        //se retorna la respuesta sobre el bloqueo del presupuesto
        return tr;
      }

      // Any exception from here on rolls back and is rethrown, so the caller gets the exception
      // rather than tr.
      try
      {
        //se consulta el id del estado del presupuesto
        var estadoPresupuesto = PresupuestoBl.ConsultarEstadoPresupuestoId(model.PresupuestoId);

        //se valida el estado del presupuesto
        if (estadoPresupuesto == PresupuestoBl.EstadoPresupuesto.AprobadoPorCliente.GetHashCode() || estadoPresupuesto == PresupuestoBl.EstadoPresupuesto.EnOrdenacion.GetHashCode() || estadoPresupuesto == PresupuestoBl.EstadoPresupuesto.Facturado.GetHashCode() || estadoPresupuesto == PresupuestoBl.EstadoPresupuesto.ParcialmenteFacturado.GetHashCode() || estadoPresupuesto == PresupuestoBl.EstadoPresupuesto.Pagado.GetHashCode() || estadoPresupuesto == PresupuestoBl.EstadoPresupuesto.PagadoParcialmente.GetHashCode())
        {
          // Advance header; the two dates must arrive as dd/mm/yyyy strings for STR_TO_DATE, and
          // the money totals are not part of this insert.
          string sql = @"INSERT INTO pro_presupuestos_anticipos (ProPresupuestoId, ProPresupuestoVersionId, FechaEsperaAnticipo,  FechaLegalizacion, TipoAnticipo, GenAnticipoFormaPagoId, Observacion,  GesUsuarioId, Adjuntos, GenAnticipoEstadoId, UsuarioId, Estado)  VALUES (@ProPresupuestoId, @ProPresupuestoVersionId,  STR_TO_DATE(@FechaEsperaAnticipo, '%d/%m/%Y'),  STR_TO_DATE(@FechaLegalizacion, '%d/%m/%Y'), @TipoAnticipo, @FormaPago, @Observacion,  @GesUsuarioId, @Adjuntos, @GenAnticipoEstadoId, @UsuarioId, @Estado)";

          // t is the id returned for the new advance; it becomes the foreign key of the history
          // row, every item detail row and the final totals update.
          var t = ADB.Insert(sql, new
          {
            ProPresupuestoId = model.PresupuestoId,
            ProPresupuestoVersionId = model.VersionPresupuestoId,
            FechaEsperaAnticipo = model.FechaAnticipo,
            FechaLegalizacion = model.FechaLegalizacionAnticipo,
            TipoAnticipo = model.TipoAnticipoId,
            FormaPago = model.FormaPagoId,
            Observacion = model.Razones,
            GesUsuarioId = _sesion.Id,
            Adjuntos = model.AdjuntoComprimido,
            GenAnticipoEstadoId = TipoEstadoAnticipo.Registrado.GetHashCode(),
            UsuarioId = _sesion.Id,
            Estado = 1
          }, trans);

          // History row recording that the advance starts in state Registrado.
          string sql4 = @"INSERT INTO pro_presupuestos_anticipos_historicos (ProAnticipoId, GesUsuarioId, GenEstadoAnticipoId, UsuarioId, Estado)  VALUES (@ProAnticipoId, @GesUsuarioId, @GenEstadoAnticipoId, @UsuarioId, @Estado)";

          var t2 = ADB.Insert(sql4, new
          {
            ProAnticipoId = t,
            GesUsuarioId = _sesion.Id,
            GenEstadoAnticipoId = TipoEstadoAnticipo.Registrado.GetHashCode(),
            UsuarioId = _sesion.Id,
            Estado = 1,
          }, trans);

          //Se recorren el array de items que vienen desde el formulario
          foreach (var x in model.Anticipos)
          {
            //si se guardo el encabezado del anticipo
            if (t > 0)
            {
              //valores acumulados del item
              decimal acumuladoAnticipo = ConsultarAcumuladoAnticipoItem(x.Id);
              // The item's stored totals are read before this advance is added, so each item row
              // ends up with the sum of all its advances.
              decimal totalImpuestoAnticipo = ConsultarTotalImpuestoAnticipoItem(x.Id);

              decimal valorBruto;
              decimal valorImpuestos;
              decimal porcentaje;

              //se calcula los nuevos valores
              valorBruto = x.ValorAnticipo + acumuladoAnticipo;
              // Example: stored 200 gross and 38 tax plus a new 100 gross and 19 tax give
              // valorBruto 300 and valorImpuestos 57; with Total 1000 the next line gives (357 ×
              // 100) / 1000 = 35.7.
              valorImpuestos = x.Impuestos + totalImpuestoAnticipo;

              //Se calcula el valor del porcentaje
              porcentaje = ((valorBruto + valorImpuestos) * 100) / x.Total;

              //se actualiza los datos de anticipo del item
              string sql2 = @"UPDATE pro_presupuestos_items SET PorcentajeAnticipo = @PorcentajeAnticipo, AcumuladoAnticipo = @AcumuladoAnticipo, TotalImpuestoAnticipo = @TotalImpuestoAnticipo WHERE Id = @ItemPresupuestoId";

              // The item is updated by Id alone; an affected-row count of 0 means the item id was
              // not found, which leads to the rollback branch further down.
              var itemPresupuesto = ADB.Update(sql2, new
              {
                PorcentajeAnticipo = porcentaje,
                AcumuladoAnticipo = valorBruto,
                TotalImpuestoAnticipo = valorImpuestos,
                ItemPresupuestoId = x.Id,
              }, trans);

              //si se actualiza la informacion
              if (itemPresupuesto > 0)
              {
                //se inserta en el item del anticipo
                string sqlItem = @"INSERT INTO pro_presupuestos_anticipos_items (ProPresupuestoId, ProPresupuestoVersionId, ProPresupuestoAnticipoId, ProPresupuestoItemId, ValorTotalBruto, ValorImpuestos, ValorTotalNeto, Estado, UsuarioId) VALUES (@ProPresupuestoId, @ProPresupuestoVersionId, @ProPresupuestoAnticipoId, @ProPresupuestoItemId, @ValorTotalBruto, @ValorImpuestos, @ValorTotalNeto, @Estado, @UsuarioId)";

                // The detail row stores the submitted values as they came: ValorAnticipo as gross,
                // Impuestos as tax, and the submitted TotalImpuestoAnticipo as net, so the net
                // figure is not computed here.
                var anticipoItemId = ADB.Insert(sqlItem, new
                {
                  ProPresupuestoId = model.PresupuestoId,
                  ProPresupuestoVersionId = model.VersionPresupuestoId,
                  ProPresupuestoAnticipoId = t,
                  ProPresupuestoItemId = x.Id,
                  ValorTotalBruto = x.ValorAnticipo,
                  ValorImpuestos = x.Impuestos,
                  ValorTotalNeto = x.TotalImpuestoAnticipo,
                  Estado = 1,
                  UsuarioId = _sesion.Id,
                }, trans);

                //si se inserto el anticipo del items
                if (anticipoItemId > 0)
                {
                  // The tax id list is optional; when it is null the detail row is kept without
                  // tax rows.
                  if (x.IdImpuetos != null)
                  {
                    //se recorre el array de los impuestos 
                    foreach (var w in x.IdImpuetos)
                    {
                      //Se inserta los impuestos en el anticipo del item
                      string sqlImpuesto = @"INSERT INTO pro_presupuestos_anticipos_items_impuestos (ProPresupuestoItemId, ProPresupuestoAnticipoItemId, ParImpuestoId, Porcentaje, Total, Estado, UsuarioId) VALUES (@ProPresupuestoItemId, @ProPresupuestoAnticipoItemId, @ParImpuestoId, @Porcentaje, @Total, @Estado, @UsuarioId)";

                      // Each w is a tax id; its percentage is looked up for the submitting
                      // company, and the helper returns 0 if its query throws.
                      var porcentajeImpuesto = ConsultarPorcentajeImpuesto(w, model.EmpresaId);

                      // Tax is computed on the gross advance only; e.g. ValorAnticipo 100 at 19%
                      // stores 19, independent of the submitted Impuestos value.
                      decimal totalImpuesto = (x.ValorAnticipo * porcentajeImpuesto) / 100;

                      var anticipoItemImpuestoId = ADB.Insert(sqlImpuesto, new
                      {
                        ProPresupuestoItemId = x.Id,
                        ProPresupuestoAnticipoItemId = anticipoItemId,
                        ParImpuestoId = w,
                        Total = totalImpuesto,
                        Porcentaje = porcentajeImpuesto,
                        Estado = 1,
                        UsuarioId = _sesion.Id,
                      }, trans);
                    }
                  }
                }
                else
                {
                  // Reached when the detail insert returns no id; the rollback discards the
                  // header, the history row and any item updates already made.
                  tr.State = TransactionState.Error;
                  tr.Message = "ERROR AL REGISTRAR LOS DETALLES DE LOS IMPUESTOS DEL ANTICIPO";
                  ADB.Rollback(trans);
                  return tr;
                }

                //se acumulan los totales del anticipo
                valorTotalBruto = valorTotalBruto + x.ValorAnticipo;
                // Example: items with gross 100 and 50 and tax 19 and 9.5 leave the header with
                // 150 gross and 28.5 tax; net sums the submitted TotalImpuestoAnticipo values.
                valorTotalImpuestos = valorTotalImpuestos + x.Impuestos;
                valorTotalNeto = valorTotalNeto + x.TotalImpuestoAnticipo;
              }
              else
              {
                // The item update touched no row; the whole advance is rolled back.
                tr.State = TransactionState.Error;
                tr.Message = "ERROR AL ACTUALIZAR LOS VALORES TOTALES DEL ANTICIPO EN EL ITEM DEL PRESUPUESTO";
                ADB.Rollback(trans);
                return tr;
              }
            }
            else
            {
              // This header check sits inside the loop, so with an empty Anticipos list it never
              // runs and the header is saved with zero totals.
              tr.State = TransactionState.Error;
              tr.Message = "ERROR AL REGISTRAR EL ANTICIPO";
              ADB.Rollback(trans);
              return tr;
            }
          }

          // Writes the sums gathered in the loop onto the header row created at the start.
          string sql3 = @"UPDATE pro_presupuestos_anticipos SET ValorTotalBruto = @ValorTotalBruto, ValorImpuestos = @ValorImpuestos, ValorTotalNeto = @ValorTotalNeto WHERE Id = @IdAnticipo";

          var anticipo = ADB.Update(sql3, new
          {
            ValorTotalBruto = valorTotalBruto,
            ValorImpuestos = valorTotalImpuestos,
            ValorTotalNeto = valorTotalNeto,
            IdAnticipo = t,

          }, trans);
          // An error earlier in the loop has already rolled back and returned, so this last step
          // decides the response.
          if (anticipo > 0)
          {
            // Result carries the new advance id; the message ends in "# " so the caller can append
            // that id.
            tr = new Transaction { Message = "Se ha generado el anticipo # ", State = TransactionState.Ok, Result = t };

            //Se confirma la creación anticipo
            ADB.Commit(trans);
          }
          else
          {
            tr.State = TransactionState.Error;
            tr.Message = "ERROR AL ACTUALIZAR LOS VALORES TOTALES DEL ANTICIPO";
            ADB.Rollback(trans);
          }
        }
        else
        {
          // Any budget state outside the six listed above rejects the advance and rolls back
          // before the method returns.
          tr.State = TransactionState.Error;
          tr.Message = "ERROR AL REGISTRAR EL ANTICIPO, EL ESTADO DEL PRESUPUESTO NO ESTÁ EN ESTADO: APROBADO POR CLIENTE O EN ORDENACIÓN";
          ADB.Rollback(trans);
        }

      }
      catch (Exception e)
      {
        tr.Message = e.Message;
        // The rollback comes before the rethrow, so no partial advance survives an exception.
        ADB.Rollback(trans);
        throw;
      }
      // Reached on success, on the errors that are not returned early, and on a rejected budget
      // state.
      return tr;
    }

    /// <summary>
    /// Consultar los impuestos asociado a la empresa
    /// </summary>
    /// <param name="Id">identificador de la empresa</param>
    /// <param name="impuestoId">identificador del impuesto</param>
    /// <returns>resultado con el impuesto de la empresa</returns>
    public Transaction ConsultarImpuestosEmpresa<T>(long Id, long impuestoId)
    {

      var tr = new Transaction();
      try
      {
        List<T> dataImpuestos = new List<T>();
        // Returns Id and Porcentaje rows for one company and tax, active rows only.
        string sql = @"SELECT gei.ParImpuestoId as Id, gei.Porcentaje FROM ges_empresas_impuestos gei ";
        string sqlCondicion = "WHERE gei.GesEmpresaId = @Id AND gei.ParImpuestoId = @ImpuestoId AND gei.Estado = 1 ";

        // Parameters are named @Id for the company and @ImpuestoId for the tax, matching the
        // anonymous object below.
        var sqlFinal = sql + " " + sqlCondicion + " ";
        dataImpuestos = ADB.QueryList<T>(sqlFinal, new
        {
          Id = Id,
          ImpuestoId = impuestoId
        });

        // Result is a list even though a single tax is asked for, so the caller handles zero or
        // several rows.
        tr.Result = dataImpuestos;
        tr.State = TransactionState.Ok;
        tr.Message = "Transacción finalizada correctamente.";
      }
      catch (Exception e)
      {
        tr.Message = e.Message;
      }
      return tr;
    }

    /// <summary>
    /// Cuenta los anticipos registrados para el item o su item padre
    /// </summary>
    /// <param name="itemId">identificador del item</param>
    /// <param name="presupuestoId">identificador del presupuesto</param>
    /// <param name="versionPresupuestoId">identificador de la version del presupuesto</param>
    /// <returns>resultado con la cantidad de anticipos</returns>
    public Transaction ValidarAnticiposItem<T>(long itemId, long presupuestoId, long versionPresupuestoId)
    {

      var tr = new Transaction();
      // total stays 0 if a query throws, and then the catch fills only the message.
      var total = 0;
      try
      {

        var consultar = 0;
        // COUNT of a column counts only non-null values, so this gives 1 when the item exists and
        // has a parent, and 0 when it has no parent or does not exist.
        var sql = "SELECT COUNT(ProPresupuestoItemId) FROM pro_presupuestos_items WHERE ProPresupuestoId = @ProPresupuestoId AND ProPresupuestoVersionId = @ProPresupuestoVersionId AND Id = @Id";

        consultar = ADB.Query<int>(sql, new
        {
          ProPresupuestoId =  presupuestoId,
          ProPresupuestoVersionId = versionPresupuestoId,
          Id = itemId
        });

        // When the item has a parent, the advances counted are those of the parent.
        if (consultar > 0)
        {
          long Padre = 0;

          // Reads the parent id of the same row tested above.
          string sql2 = "SELECT ProPresupuestoItemId FROM pro_presupuestos_items WHERE ProPresupuestoId = @ProPresupuestoId AND ProPresupuestoVersionId = @ProPresupuestoVersionId AND Id = @Id";

          Padre = ADB.Query<long>(sql2, new
          {
            ProPresupuestoId =  presupuestoId,
            ProPresupuestoVersionId = versionPresupuestoId,
            Id = itemId
          });

          // The join also requires the detail row to share the item's budget and version.
          string sqlPadre = @"SELECT COUNT(ppai.Id) FROM pro_presupuestos_items ppi INNER JOIN pro_presupuestos_anticipos_items ppai ON ppi.Id = ppai.ProPresupuestoItemId AND ppi.ProPresupuestoId = ppai.ProPresupuestoId AND ppi.ProPresupuestoVersionId = ppai.ProPresupuestoVersionId WHERE ppi.ProPresupuestoId = @ProPresupuestoId AND ppi.ProPresupuestoVersionId = @ProPresupuestoVersionId AND ppi.Id = @Padre ";

          total = ADB.Query<int>(sqlPadre, new { ProPresupuestoId = presupuestoId, ProPresupuestoVersionId = versionPresupuestoId, Padre = Padre });
        } else
        {
          // Without a parent, the count covers detail rows of the items whose parent is itemId,
          // i.e. its children; e.g. item 10 with children 11 and 12, each in one advance, gives 2.
          string sql3 = @"SELECT COUNT(ppai.Id) FROM pro_presupuestos_items ppi INNER JOIN pro_presupuestos_anticipos_items ppai ON ppi.Id = ppai.ProPresupuestoItemId AND ppi.ProPresupuestoId = ppai.ProPresupuestoId AND ppi.ProPresupuestoVersionId = ppai.ProPresupuestoVersionId WHERE ppi.ProPresupuestoId = @ProPresupuestoId AND ppi.ProPresupuestoVersionId = @ProPresupuestoVersionId AND ppi.ProPresupuestoItemId = @Id ";

           total = ADB.Query<int>(sql3, new { ProPresupuestoId = presupuestoId, ProPresupuestoVersionId = versionPresupuestoId, Id = itemId });

        }
        // Result is the count; zero means no advances were found on the parent or on the children.
        tr.Result = total;
        tr.State = TransactionState.Ok;
        tr.Message = "Transacción finalizada correctamente.";
      }
      catch (Exception e)
      {
        tr.Message = e.Message;
      }
      return tr;
    }

    /// <summary>
    /// Consultar el detalle de un anticipo
    /// </summary>
    /// <param name="presupuestoId">identificador del presupuesto</param>
    /// <param name="versionPresupuestoId">identificador de la version del presupuesto</param>
    /// <param name="itemId">identificador del anticipo</param>
    /// <returns>resultado con el detalle del anticipo</returns>
    public Transaction ConsultarDetalleAnticipo<T>(long presupuestoId, long versionPresupuestoId, long itemId)
    {
      var tr = new Transaction();
      try
      {
        T detalleAnticipo;
        // LEFT JOINs keep the advance even when a lookup row is missing; with no disbursement,
        // FechaDesembolsoAnticipo becomes '0000-00-00' and a null attachment becomes a single
        // space.
        string sql = @"SELECT ppa.Id AS Id, gpe.NombreCompleto AS UsuarioRegistro, ppa.Observacion as RazonSolicitud, DATE_FORMAT(ppa.FechaCreacion, '%d/%m/%Y') AS FechaRegistro, DATE_FORMAT(ppa.FechaEsperaAnticipo, '%d/%m/%Y') AS FechaAnticipo, DATE_FORMAT(ppa.FechaLegalizacion, '%d/%m/%Y') AS FechaLegalizacionAnticipo, gafp.Nombre AS FormaPago, gea.Nombre AS Estado, IFNULL(DATE_FORMAT(ppad.FechaDesembolso, '%d/%m/%Y'), '0000-00-00') AS FechaDesembolsoAnticipo, ppa.ValorTotalNeto AS TotalAnticipo, ppa.ValorDesembolsado AS TotalDesembolsado, ppa.ValorLegalizado AS TotalLegalizado, IFNULL(ppa.Adjuntos, ' ') AS Adjunto FROM pro_presupuestos_anticipos ppa LEFT JOIN gen_anticipos_formas_pagos gafp ON gafp.Id = ppa.GenAnticipoFormaPagoId LEFT JOIN gen_estados_anticipos gea ON gea.Id = ppa.GenAnticipoEstadoId LEFT JOIN ges_usuarios gu ON gu.Id = ppa.GesUsuarioId LEFT JOIN pro_presupuestos_anticipos_desembolsos ppad ON ppa.Id = ppad.ProPresupuestoAnticipoId LEFT JOIN ges_personas gpe ON gpe.Id = gu.GesPersonaId ";
        // Filters by advance id and budget; the version value passed below is not referenced by
        // this SQL.
        string sqlCondicion = "WHERE ppa.Id = @Id AND ppa.ProPresupuestoId = @ProPresupuestoId AND ppa.Estado = 1 ";

        var sqlFinal = sql + " " + sqlCondicion + " ";
        // Query<T> maps one row, although the disbursements join can match several rows for one
        // advance.
        detalleAnticipo = ADB.Query<T>(sqlFinal, new
        {
          ProPresupuestoId = presupuestoId,
          ProPresupuestoVersionId = versionPresupuestoId,
          Id = itemId
        });

        // Result is a single T rather than a list.
        tr.Result = detalleAnticipo;
        tr.State = TransactionState.Ok;
        tr.Message = "Transacción finalizada correctamente.";
      }
      catch (Exception e)
      {
        tr.Message = e.Message;
      }
      return tr;
    }

    /// <summary>
    /// Lista todos los items asociado y no asociado al padre de los anticipos
    /// </summary>
    /// <param name="presupuestoId"> identificador del presupuesto</param>
    /// <param name="versionPresupuestoId"> identificador de la version del presupuesto</param>
    /// <param name="request">parametros del grid</param>
    /// <returns>resultado de la opciones para listar los items</returns>
    public Transaction ListarItemAnticiposDetalle<T>(long presupuestoId, long versionPresupuestoId, long itemPresupuesto, RequestDT request)
    {
      var tr = new Transaction();
      try
      {
        //Se crea los sql de la condicon y filtros
        string SQLCount = @"SELECT COUNT(1) AS Total ";
        // Items are joined on both id and budget, and the advance state name comes from
        // gen_estados_anticipos.
        string SQLBase = @"FROM pro_presupuestos_anticipos ppa INNER JOIN pro_presupuestos_anticipos_items ppai ON ppa.Id = ppai.ProPresupuestoAnticipoId INNER JOIN pro_presupuestos_items ppi ON (ppi.Id = ppai.ProPresupuestoItemId AND ppai.ProPresupuestoId = ppi.ProPresupuestoId) INNER JOIN gen_estados_anticipos gas ON gas.Id = ppa.GenAnticipoEstadoId";
        // itemPresupuesto is bound as @ProPresupuestoAnticipoId, so it selects the detail rows of
        // one advance.
        string SQLCondicion = "WHERE ppa.ProPresupuestoId = @ProPresupuestoId AND ppai.ProPresupuestoAnticipoId = @ProPresupuestoAnticipoId AND ppa.Estado = 1 ";
        string Search = request.search.value;
        //verifica si existe un filtro de busqueda
        if (!string.IsNullOrEmpty(Search))
          SQLCondicion += "AND ( ppa.Id LIKE @Search OR ppi.Nombre LIKE @Search OR ppa.Observacion LIKE @Search OR ppi.DescripcionInterna LIKE @Search OR gas.Nombre LIKE @Search ) ";

        var sqlLimit = request.SqlLimit;
        var sqlOrder = request.SqlOrder;

        // The same FROM and WHERE feed the count and the page, so RecordsTotal matches the
        // filtered rows.
        var SQLCount2 = SQLCount + " " + SQLBase + " " + SQLCondicion + " ";

        //Se ejecuta la consulta del count de los datos a mostrar
        var recordsTotal = ADB.Query<int>(SQLCount2, new
        {
          ProPresupuestoId = presupuestoId,
          VersionPresupuestoId = versionPresupuestoId,
          ProPresupuestoAnticipoId = itemPresupuesto,
          Search = "%" + Search + "%"
        });

        List<T> listDataResult = new List<T>();
        if (recordsTotal > 0)
        {

          //consulta para traer los datos a mostrar en la tabla del modal
          string sql2 = @"SELECT ppa.Id as Anticipo, ppai.Id as Item, ppi.Grupo, ppi.Nombre, ppi.DescripcionInterna AS Descripcion, ppi.Dias, ppi.Cantidad, ppi.ValorUnitarioInterno as ValorUnitario, ppi.SubTotalInterno as ValorItem, ppai.ValorTotalBruto as ValorAnticipo, ppai.ValorImpuestos, ppai.ValorTotalNeto as ValorTotal, gas.Nombre as Estado";

          // Unlike ListarItemAnticipos, this query appends both order and limit, so the grid is
          // paged.
          string sqlFinal = sql2 + " " + SQLBase + " " + SQLCondicion + " " + sqlOrder + " " + sqlLimit;
          listDataResult = ADB.QueryList<T>(sqlFinal, new
          {
            ProPresupuestoId = presupuestoId,
            VersionPresupuestoId = versionPresupuestoId,
            ProPresupuestoAnticipoId = itemPresupuesto,
            Search = "%" + Search + "%"
          });

        }

        // RecordsTotal is the filtered count across all pages.
        tr.Result = listDataResult;
        tr.RecordsTotal = recordsTotal;
        tr.State = TransactionState.Ok;
      }
      catch (Exception e)
      {
        tr.Message = e.Message;
      }
      return tr;
    }
    /// <summary>
    /// Metodo el cual de encarga de cancelar un anticipo en il estado del item
    /// </summary>
    /// <param name="presupuestoId">recibe el id del presupuesto</param>
    /// <param name="versionPresupuestoId">recibe la version del presupuesto</param>
    /// <param name="itemId">recibe el id del item del anticipo a cancelar</param>
    /// <param name="estado">recibe si debe cancelar o activar el anticipo</param>
    /// <returns></returns>
    public Transaction Cancelar<T>(long presupuestoId, long versionPresupuestoId, long itemId, bool estado)
    {
      // One transaction covers the item updates, the state change and the history row of this
      // call.
      var trans = ADB.GetTransaction();
      Transaction tr = new Transaction();
      // The enum's numeric values are taken through GetHashCode and compared with or stored into
      // integer columns.
      var tipoEstadoCancelado = TipoEstadoAnticipo.Cancelado.GetHashCode();
      var tipoEstadoActivo = TipoEstadoAnticipo.Registrado.GetHashCode();
      var msg = "";
      try
      {

        //se consulta si el presupuesto esta bloqueado
        var presupuestoBloqueado = PresupuestoBl.ConsultarBloqueoPresupuestoId(presupuestoId);
        //si esta bloqueado entonces devuelve un mensaje de error
        if (presupuestoBloqueado == 1)
        {
          // A blocked budget returns before any write, with only the message set.
          tr.Message = "No se puede editar el presupuesto ya que esta bloqueado";
          //se retorna la respuesta sobre el bloqueo del presupuesto
          return tr;
        }

        //se consulta el id del estado del presupuesto
        var estadoPresupuesto = PresupuestoBl.ConsultarEstadoPresupuestoId(presupuestoId);

        // Allowed budget states here are Aprobado por cliente, En ordenación and Edición total, a
        // different set from the one Crear accepts.
        if (estadoPresupuesto == PresupuestoBl.EstadoPresupuesto.AprobadoPorCliente.GetHashCode() || estadoPresupuesto == PresupuestoBl.EstadoPresupuesto.EnOrdenacion.GetHashCode() || estadoPresupuesto == PresupuestoBl.EstadoPresupuesto.EdicionTotal.GetHashCode())
        {

          // estado true re-activates the advance by adding its values back to the items; false
          // cancels it by subtracting them.
          if (estado)
          {
            var respuesta = new List<T>();
            // One row per active detail row of the advance, each joined with its item's current
            // totals.
            respuesta = ConsultarBrutoItemAnticipo<T>(presupuestoId, versionPresupuestoId, itemId);
            decimal acumuladoAnticipo;
            acumuladoAnticipo = 0;
            decimal totalImpuestoAnticipoItem;
            totalImpuestoAnticipoItem = 0;
            decimal valorTotalBruto;
            valorTotalBruto = 0;
            decimal valorImpuestos;
            valorImpuestos = 0;
            long presupuestoItemId = 000;
            decimal totalItem;
            totalItem = 0;
            decimal porcentajeAnticipo;
            porcentajeAnticipo = 0;
            
            

            foreach (var r in respuesta)
            {
              // The values are read by reflection, so T needs properties named AcumuladoAnticipo,
              // TotalImpuestoAnticipo, ValorTotalBruto, ValorImpuestos, PresupuestoItemId and
              // TotalItem; a missing one gives a null PropertyInfo and an exception that rolls
              // back.
              acumuladoAnticipo = Convert.ToDecimal(r.GetType().GetProperty("AcumuladoAnticipo").GetValue(r, null));
              totalImpuestoAnticipoItem = Convert.ToDecimal(r.GetType().GetProperty("TotalImpuestoAnticipo").GetValue(r, null));
              valorTotalBruto = Convert.ToDecimal(r.GetType().GetProperty("ValorTotalBruto").GetValue(r, null));
              valorImpuestos = Convert.ToDecimal(r.GetType().GetProperty("ValorImpuestos").GetValue(r, null));
              presupuestoItemId = Convert.ToInt64(r.GetType().GetProperty("PresupuestoItemId").GetValue(r, null));
              // Convert.ToInt64 rounds the item total to a whole number before it is used as the
              // divisor; e.g. 1000.40 becomes 1000.
              totalItem = Convert.ToInt64(r.GetType().GetProperty("TotalItem").GetValue(r, null));

              // Example: stored 200 gross and 38 tax plus this advance's 100 and 19 give 300 and
              // 57.
              acumuladoAnticipo = acumuladoAnticipo + valorTotalBruto;
              totalImpuestoAnticipoItem = totalImpuestoAnticipoItem + valorImpuestos;

              // With total 1000, (300 + 57) × 100 / 1000 = 35.7; a zero total makes this decimal
              // division throw.
              porcentajeAnticipo = ((acumuladoAnticipo + totalImpuestoAnticipoItem) * 100) / totalItem;

              // Going over 100% only records an error message; the loop does not stop and the item
              // update below still runs.
              if(porcentajeAnticipo > 100)
              {
                msg = string.Format("{0} {1}", "El valor del anticipo sobrepasa el valor disponible para el ítem: ", presupuestoItemId);
                tr = new Transaction { Message = msg, State = TransactionState.Error };
              }

              // The update matches budget, version, item id and Estado = 1, so an inactive item
              // affects no row.
              string sql = @"UPDATE pro_presupuestos_items SET AcumuladoAnticipo = @AcumuladoAnticipo, TotalImpuestoAnticipo = @TotalImpuestoAnticipo, PorcentajeAnticipo = @PorcentajeAnticipo WHERE ProPresupuestoId = @ProPresupuestoId AND ProPresupuestoVersionId = @ProPresupuestoVersionId AND Id = @ProPresupuestoItemId AND Estado = 1 ";

              int t = ADB.Update(sql, new
              {
                ProPresupuestoId = presupuestoId,
                ProPresupuestoVersionId = versionPresupuestoId,
                ProPresupuestoItemId = presupuestoItemId,
                AcumuladoAnticipo = acumuladoAnticipo,
                TotalImpuestoAnticipo = totalImpuestoAnticipoItem,
                PorcentajeAnticipo = porcentajeAnticipo
              }, trans);

              // No row affected sets an error and rolls back, but the loop moves on to the next
              // row.
              if (t <= 0)
              {
                tr = new Transaction { Message = "Ocurrió un error actualizando los datos del item del presupuesto.", State = TransactionState.Error };
                ADB.Rollback(trans);
              }
            }
           
            // Re-activation puts the advance back in state Registrado.
            string sql2 = @"UPDATE pro_presupuestos_anticipos SET GenAnticipoEstadoId = @GenAnticipoEstadoId WHERE Id = @Id";

            int cancelar = ADB.Update(sql2, new
            {
              GenAnticipoEstadoId = tipoEstadoActivo,
              Id = itemId
            }, trans);


            // A history row is written only when the state update changed a row.
            if(cancelar > 0) {
              string sql4 = @"INSERT INTO pro_presupuestos_anticipos_historicos (ProAnticipoId, GesUsuarioId, GenEstadoAnticipoId, UsuarioId, Estado)  VALUES (@ProAnticipoId, @GesUsuarioId, @GenEstadoAnticipoId, @UsuarioId, @Estado)";

              var historicoEstados = ADB.Insert(sql4, new
              {
                ProAnticipoId = itemId,
                GesUsuarioId = _sesion.Id,
                GenEstadoAnticipoId = tipoEstadoActivo,
                UsuarioId = _sesion.Id,
                Estado = 1,
              }, trans);

              if (historicoEstados <= 0)
              {
                tr = new Transaction { Message = "Ocurrió un error actualizando los datos del historico de estados del anticipo.", State = TransactionState.Error };
                ADB.Rollback(trans);
              }
            } else
            {
              tr = new Transaction { Message = "Ocurrio un error actualizando el estado en el estado del anticipo", State = TransactionState.Error };
            }

          }
          else
          {
            var respuesta = new List<T>();
            respuesta = ConsultarBrutoItemAnticipo<T>(presupuestoId, versionPresupuestoId, itemId);
            decimal acumuladoAnticipo;
            acumuladoAnticipo = 0;
            decimal totalImpuestoAnticipoItem;
            totalImpuestoAnticipoItem = 0;
            decimal valorTotalBruto;
            valorTotalBruto = 0;
            decimal valorImpuestos;
            valorImpuestos = 0;
            long presupuestoItemId = 0;
            decimal totalItem;
            totalItem = 0;
            decimal porcentajeAnticipo;
            porcentajeAnticipo = 0;

            foreach (var r in respuesta)
            {
              acumuladoAnticipo = Convert.ToDecimal(r.GetType().GetProperty("AcumuladoAnticipo").GetValue(r, null));
              totalImpuestoAnticipoItem = Convert.ToDecimal(r.GetType().GetProperty("TotalImpuestoAnticipo").GetValue(r, null));
              valorTotalBruto = Convert.ToDecimal(r.GetType().GetProperty("ValorTotalBruto").GetValue(r, null));
              valorImpuestos = Convert.ToDecimal(r.GetType().GetProperty("ValorImpuestos").GetValue(r, null));
              presupuestoItemId = Convert.ToInt64(r.GetType().GetProperty("PresupuestoItemId").GetValue(r, null));
              totalItem = Convert.ToInt64(r.GetType().GetProperty("TotalItem").GetValue(r, null));

              // Example: stored 300 gross and 57 tax minus this advance's 100 and 19 leave 200 and
              // 38, and with total 1000 the percentage becomes 23.8.
              acumuladoAnticipo = acumuladoAnticipo - valorTotalBruto;
              totalImpuestoAnticipoItem = totalImpuestoAnticipoItem - valorImpuestos;

              porcentajeAnticipo = ((acumuladoAnticipo + totalImpuestoAnticipoItem) * 100) / totalItem;

              string sql = @"UPDATE pro_presupuestos_items SET AcumuladoAnticipo = @AcumuladoAnticipo, TotalImpuestoAnticipo = @TotalImpuestoAnticipo, PorcentajeAnticipo = @PorcentajeAnticipo WHERE ProPresupuestoId = @ProPresupuestoId AND ProPresupuestoVersionId = @ProPresupuestoVersionId AND Id = @ProPresupuestoItemId AND Estado = 1 ";

              int t = ADB.Update(sql, new
              {
                ProPresupuestoId = presupuestoId,
                ProPresupuestoVersionId = versionPresupuestoId,
                ProPresupuestoItemId = presupuestoItemId,
                AcumuladoAnticipo = acumuladoAnticipo,
                TotalImpuestoAnticipo = totalImpuestoAnticipoItem,
                PorcentajeAnticipo = porcentajeAnticipo
              }, trans);

              if (t <= 0)
              {
                tr = new Transaction { Message = "Ocurrió un error actualizando los datos del item del presupuesto.", State = TransactionState.Error };
                ADB.Rollback(trans);
              }
            }

            string sql2 = @"UPDATE pro_presupuestos_anticipos SET GenAnticipoEstadoId = @GenAnticipoEstadoId WHERE Id = @Id";

            // Cancelling sets the advance to state Cancelado.
            int cancelar = ADB.Update(sql2, new
            {
              GenAnticipoEstadoId = tipoEstadoCancelado,
              Id = itemId
            }, trans);

            if (cancelar > 0)
            {

              // Records the Cancelado state in the advance history under the session user.
              string sql4 = @"INSERT INTO pro_presupuestos_anticipos_historicos (ProAnticipoId, GesUsuarioId, GenEstadoAnticipoId, UsuarioId, Estado)  VALUES (@ProAnticipoId, @GesUsuarioId, @GenEstadoAnticipoId, @UsuarioId, @Estado)";

              var historicoEstados = ADB.Insert(sql4, new
              {
                ProAnticipoId = itemId,
                GesUsuarioId = _sesion.Id,
                GenEstadoAnticipoId = tipoEstadoCancelado,
                UsuarioId = _sesion.Id,
                Estado = 1,
              }, trans);

              if(historicoEstados <= 0)
              {
                tr = new Transaction { Message = "Ocurrió un error actualizando los datos del historico de estados del anticipo.", State = TransactionState.Error };
                ADB.Rollback(trans);
              }
            } else 
            {
              tr = new Transaction { Message = "Ocurrio un error actualizando el estado en el estado del anticipo", State = TransactionState.Error };
            }
          }
        }
        else
        {
          // A budget in any other state is rolled back and returned with an error.
          tr = new Transaction { Message = "El presupuesto debe estar en estado: Aprobado por cliente o En ordenación", State = TransactionState.Error };
          ADB.Rollback(trans);
          return tr;
        }
        // Whatever happened in the branches above, this replaces tr with an Ok result and commits,
        // so the error messages of those branches never reach the caller.
        msg = string.Format("{0} {1}", "Se ha actualizado el correctamente el anticipo # ", itemId);
        // Result carries the advance id from the request.
        tr = new Transaction { Message = msg, State = TransactionState.Ok, Result = itemId };

        //Se confirma la creación del ítem
        ADB.Commit(trans);
      }
      catch (Exception e)
      {
        tr.Message = e.Message;
        // The rollback comes before the rethrow, so the caller gets the exception and none of the
        // item updates survive.
        ADB.Rollback(trans);
        throw;
      }
      return tr;
    }

    /// <summary>
    /// Consultar el total de impuestos del anticipo de un item.
    /// </summary>
    /// <param name="Id">identificador del item</param>
    /// <returns>total de impuestos del anticipo del item</returns>
    public static decimal ConsultarTotalImpuestoAnticipoItem(long Id)
    {
      decimal TotalImpuestoAnticipo;
      TotalImpuestoAnticipo = 0;
      Transaction tr = new Transaction();
      try
      {
        // Reads the stored tax total of the item by id alone, outside any transaction.
        string sql4 = @"SELECT TotalImpuestoAnticipo FROM pro_presupuestos_items WHERE Id = @Id";
        TotalImpuestoAnticipo = DAL.ADB.Query<decimal>(sql4, new { Id = Id });
      }
      catch (Exception e)
      {
        tr.Message = e.Message;
      }
      // An exception leaves the value at 0, so a failed query looks the same to the caller as an
      // item with no tax.
      return TotalImpuestoAnticipo;
    }
    /// <summary>
    /// Metodo que se encarga de consultar el acumulado del anticipo de un item del presupuesto.
    /// </summary>
    /// <param name="Id">identificador del item</param>
    /// <returns>valor acumulado del anticipo del item</returns>
    public static decimal ConsultarAcumuladoAnticipoItem(long Id)
    {
      decimal AcumuladoAnticipo;
      AcumuladoAnticipo = 0;
      Transaction tr = new Transaction();
      try
      {
        string sql4 = @"SELECT AcumuladoAnticipo FROM pro_presupuestos_items WHERE Id = @Id";
        // Reads the stored gross advance total of the item by id alone.
        AcumuladoAnticipo = DAL.ADB.Query<decimal>(sql4, new { Id = Id });
      }
      catch (Exception e)
      {
        tr.Message = e.Message;
      }
      // Returns 0 when the query throws, the same value as an item with no advances.
      return AcumuladoAnticipo;
    }
    /// <summary>
    /// Consultar el porcentaje de un impuesto de la empresa
    /// </summary>
    /// <returns>porcentaje del impuesto</returns>
    public static decimal ConsultarPorcentajeImpuesto(long Id, long EmpresId)
    {
      decimal PorcentajeImpuesto;
      PorcentajeImpuesto = 0;
      Transaction tr = new Transaction();
      try
      {
        // Unlike ConsultarImpuestosEmpresa, this query does not filter on Estado.
        string sql4 = @"SELECT Porcentaje FROM ges_empresas_impuestos WHERE GesEmpresaId = @EmpresId AND ParImpuestoId = @ParImpuestoId  ";
        PorcentajeImpuesto = DAL.ADB.Query<decimal>(sql4, new { EmpresId = EmpresId, ParImpuestoId = Id});
      }
      catch (Exception e)
      {
        tr.Message = e.Message;
      }
      // 0 on failure, which makes the tax computed in Crear zero for that tax id.
      return PorcentajeImpuesto;
    }
    /// <summary>
    /// Metodo para consultar los datos base de los items de un anticipo
    /// </summary>
    /// <param name="presupuestoId"></param>
    /// <param name="versionPresupuestoId"></param>
    /// <param name="itemAnticipoId"></param>
    /// <returns></returns>
    public static List<T> ConsultarBrutoItemAnticipo<T>(long presupuestoId, long versionPresupuestoId, long itemAnticipoId)
    {
      List<T> listDataResult = new List<T>();
      Transaction tr = new Transaction();
      try
      {
        // Each row pairs one active detail row of the advance with its item's current totals; the
        // version argument is passed below but never referenced in this SQL.
        string SQLBase = "SELECT ppai.ProPresupuestoItemId as PresupuestoItemId, ppi.SubTotalInterno as TotalItem, ppi.AcumuladoAnticipo, ppi.TotalImpuestoAnticipo, ppai.ValorTotalBruto, ppai.ValorImpuestos FROM pro_presupuestos_anticipos_items ppai INNER JOIN pro_presupuestos_items ppi ON ppi.Id = ppai.ProPresupuestoItemId WHERE ppai.ProPresupuestoId = @PresupuestoId AND ppai.ProPresupuestoAnticipoId = @ProPresupuestoAnticipoId AND ppai.Estado = 1 ";

        listDataResult = ADB.QueryList<T>(SQLBase, new
        {
          PresupuestoId = presupuestoId,
          VersionPresupuestoId = versionPresupuestoId,
          ProPresupuestoAnticipoId = itemAnticipoId
        });
      }
      catch (Exception e)
      {
        tr.Message = e.Message;
      }
      // An exception returns the empty list, so Cancelar and CancelarDesembolsar then change no
      // item totals.
      return listDataResult;
    }

    /// <summary>
    /// Cancels an advance's disbursements. The disbursements are deactivated, the disbursed value
    /// is set to 0 and the advance is marked Cancelado with a history row. The advance totals of
    /// each related item are reduced by this advance's values, and the approval is set to Rechazado.
    /// </summary>
    public Transaction CancelarDesembolsar<T>(long anticipoId)
    {
      var trans = ADB.GetTransaction();
      Transaction tr = new Transaction();
      var tipoEstadoCancelado = TipoEstadoAnticipo.Cancelado.GetHashCode();
      var msg = "";
      try
      {

        // Deactivates every disbursement row of the advance; the affected count is not used to
        // decide anything.
        string sql3 = @"UPDATE pro_presupuestos_anticipos_desembolsos SET Estado = @Estado WHERE ProPresupuestoAnticipoId = @IdAnticipo";

        int actualizarEstadoDesembolso = ADB.Update(sql3, new
        {
          Estado = 0,
          IdAnticipo = anticipoId
        }, trans);

        // The disbursed amount is reset to 0 in the same update that sets state Cancelado.
        string sql2 = @"UPDATE pro_presupuestos_anticipos SET ValorDesembolsado = @ValorDesembolsado, GenAnticipoEstadoId = @GenAnticipoEstadoId WHERE Id = @IdAnticipo";

        int cancelar = ADB.Update(sql2, new
        {
          ValorDesembolsado = 0,
          GenAnticipoEstadoId = tipoEstadoCancelado,
          IdAnticipo = anticipoId
        }, trans);

        string sql4 = @"INSERT INTO pro_presupuestos_anticipos_historicos (ProAnticipoId, GesUsuarioId, GenEstadoAnticipoId, UsuarioId, Estado)  VALUES (@ProAnticipoId, @GesUsuarioId, @GenEstadoAnticipoId, @UsuarioId, @Estado)";

        var historicoEstados = ADB.Insert(sql4, new
        {
          ProAnticipoId = anticipoId,
          GesUsuarioId = _sesion.Id,
          GenEstadoAnticipoId = tipoEstadoCancelado,
          UsuarioId = _sesion.Id,
          Estado = 1,
        }, trans);

        var listDataResult = new List<T>();

        // The budget id comes from the advance row; it is 0 if that lookup throws.
        var presupuestoId = ConsultarPresupuestoId(anticipoId);
        var versionAnticipo = PresupuestoBl.ConsultarVersionPresupuestoId(presupuestoId);
        // The value 1 sent as version does not reach the helper's query; the item update below
        // uses versionAnticipo instead.
        listDataResult = ConsultarBrutoItemAnticipo<T>(presupuestoId, 1, anticipoId);

        long presupuestoItemId = 0;

        foreach (var r in listDataResult)
        {

          presupuestoItemId = Convert.ToInt64(r.GetType().GetProperty("PresupuestoItemId").GetValue(r, null));
          // Example: stored 300 gross minus this advance's 100 leaves 200; stored 57 tax minus 19
          // leaves 38, and with total 1000 the percentage written below is 23.8.
          decimal acumuladoAnticipo = Convert.ToDecimal(r.GetType().GetProperty("AcumuladoAnticipo").GetValue(r, null)) - Convert.ToDecimal(r.GetType().GetProperty("ValorTotalBruto").GetValue(r, null));
          decimal totalImpuestoAnticipo = Convert.ToDecimal(r.GetType().GetProperty("TotalImpuestoAnticipo").GetValue(r, null)) - Convert.ToDecimal(r.GetType().GetProperty("ValorImpuestos").GetValue(r, null));

          string sql = @"UPDATE pro_presupuestos_items SET AcumuladoAnticipo = @AcumuladoAnticipo, TotalImpuestoAnticipo = @TotalImpuestoAnticipo, PorcentajeAnticipo = @PorcentajeAnticipo WHERE ProPresupuestoId = @ProPresupuestoId AND ProPresupuestoVersionId = @ProPresupuestoVersionId AND Id = @ProPresupuestoItemId AND Estado = 1 ";

          // The item totals are reduced by this advance's values, so amounts from other advances
          // on the same item stay.
          int t = ADB.Update(sql, new
          {
            ProPresupuestoId = presupuestoId,
            ProPresupuestoVersionId = versionAnticipo,
            ProPresupuestoItemId = presupuestoItemId,
            AcumuladoAnticipo = acumuladoAnticipo,
            TotalImpuestoAnticipo = totalImpuestoAnticipo,
            PorcentajeAnticipo = ((acumuladoAnticipo + totalImpuestoAnticipo) * 100) / Convert.ToInt64(r.GetType().GetProperty("TotalItem").GetValue(r, null))
          }, trans);

          // The first item that is not updated rolls everything back and returns at once.
          if (t <= 0)
          {
            tr = new Transaction { Message = "Ocurrió un error actualizando los datos del item del presupuesto.", State = TransactionState.Error };
            ADB.Rollback(trans);
            return tr;
          }
        }

        // The approval status change gets trans, so it is committed or rolled back together with
        // the writes above.
        AprobacionAnticipoBl.CambiarStatusAnticipo(anticipoId, AprobacionBl.AprobacionStatus.Rechazado.GetHashCode(), trans);
        msg = string.Format("{0} {1}", "Se ha actualizado el correctamente el anticipo # ", anticipoId);
        tr = new Transaction { Message = msg, State = TransactionState.Ok, Result = anticipoId };

        //Se confirma la creación del ítem
        ADB.Commit(trans);
      }
      catch (Exception e)
      {
        tr.Message = e.Message;
        // The rollback comes before the rethrow, so none of the writes made in this call survive
        // an exception.
        ADB.Rollback(trans);
        throw;
      }
      return tr;
    }

    /// <summary>
    /// Metodo para consultar el presupuesto id desde el anticipo
    /// </summary>
    /// <param name="anticipoId"></param>
    /// <returns></returns>
    public static long ConsultarPresupuestoId(long anticipoId)
    {
      Transaction tr = new Transaction();
      long datopadre = 0;
      try
      {
        //Se crea los sql de la condicion y filtros
        string SQLBase = "SELECT ppa.ProPresupuestoId ";
        string SQLConsulta = "FROM pro_presupuestos_anticipos ppa ";
        // Selects the budget of one advance by the advance's id.
        string SQLCondicion = "WHERE ppa.Id = @AnticipoId ";
        //Se crea el SQL
        var SQLFinalFilter = SQLBase + " " + SQLConsulta + " " + SQLCondicion + " ";

        //Se ejecuta el SQL
        datopadre = DAL.ADB.Query<long>(SQLFinalFilter, new
        {
          AnticipoId = anticipoId
        });

      }
      catch (Exception e)
      {
        tr.Message = e.Message;
      }
      // 0 when the query throws.
      return datopadre;
    }

    /// <summary>
    /// Numeric values stored in GenAnticipoEstadoId and in the history rows; this class writes only
    /// Registrado (1) and Cancelado (7).
    /// </summary>
    public enum TipoEstadoAnticipo
    {
      Registrado = 1,
      EnAprobacion = 2,
      Aprobado = 3,
      Legalizado = 4,
      Desembolsado = 5,
      Rechazado = 6,
      Cancelado = 7,
    }

  }
}
