/*
 * Saves how a general budget item's percentage is split among companies and business units, all
 * inside one MySQL transaction. Each entry first deactivates the matching active percentage row
 * (Estado 1 set to 0) and then inserts the new percentage, so earlier rows stay as inactive
 * history. After each company entry, the item's tariff detail rows get a new accumulated
 * percentage. Any failure rolls back every statement, and the caller gets the error message in the
 * returned Transaction rather than an exception.
 */
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;
using System;

namespace BL.Gestion
{
  public partial class PresupuestoGeneralBL
  {
    /// <summary>
    /// Reads PresupuestoGeneralId, Empresas and UnidadesNegocio from the dynamic model. Each entry
    /// must expose Id, ItemId and Porcentaje. State is set to Ok only after the commit succeeds.
    /// </summary>
    public Transaction Parametrizar(dynamic model)
    {
      Transaction transaction = new Transaction();

      // Created up front so the finally block has a connection object to close even if opening the
      // real one throws.
      MySqlConnection link = new MySqlConnection();

      try
      {
        link = AccesoBaseDatos.AbrirConexion();

        var transUpdate = link.BeginTransaction();

        try
        {
          // A null group is skipped, and an empty group runs no statements.
          if (model.Empresas != null)
          {
            // Deactivating before inserting leaves the new row as the active one for this budget,
            // company and item.
            var query = "UPDATE ges_presupuestos_generales_porcentajes SET Estado = 0 WHERE GesPresupuestoGeneralId = @PresupuestoGeneralId AND GesEmpresaId = @EmpresaId AND GesPresupuestoGeneralItemId = @ItemId AND Estado = 1 ";

            var queryInsert = "INSERT INTO ges_presupuestos_generales_porcentajes (GesPresupuestoGeneralId, GesEmpresaId, GesPresupuestoGeneralItemId, Porcentaje) VALUES (@PresupuestoGeneralId, @EmpresaId, @ItemId, @Porcentaje)";

            foreach (var empresa in model.Empresas)
            {
              using (var cmd = link.CreateCommand())
              {
                cmd.Transaction = transUpdate;
                cmd.CommandText = query;
                cmd.Prepare();

                cmd.Parameters.AddWithValue("@PresupuestoGeneralId", model.PresupuestoGeneralId);
                cmd.Parameters.AddWithValue("@EmpresaId", empresa.Id);
                cmd.Parameters.AddWithValue("@ItemId", empresa.ItemId);

                cmd.ExecuteNonQuery();
              }
              using (var cmd2 = link.CreateCommand())
              {
                cmd2.Transaction = transUpdate;
                cmd2.CommandText = queryInsert;
                cmd2.Prepare();

                cmd2.Parameters.AddWithValue("@PresupuestoGeneralId", model.PresupuestoGeneralId);
                cmd2.Parameters.AddWithValue("@EmpresaId", empresa.Id);
                cmd2.Parameters.AddWithValue("@ItemId", empresa.ItemId);
                cmd2.Parameters.AddWithValue("@Porcentaje", empresa.Porcentaje);

                cmd2.ExecuteNonQuery();
              }
              // Runs after the insert in the same transaction, so the new percentage is part of
              // the sum. For example, active company rows of 30 and 20 for the item set
              // PorcentajeAcumulado to 50 on every active detail row of that budget and item.
              var querySPortenjes = "UPDATE ges_presupuestos_generales_tarifario_detalle SET PorcentajeAcumulado = (SELECT SUM(Porcentaje) FROM ges_presupuestos_generales_porcentajes WHERE GesPresupuestoGeneralId = @PresupuestoGeneralId AND GesPresupuestoGeneralItemId = @ItemId AND GesUnidadNegocioId IS NULL AND Estado = 1) WHERE GesPresupuestoGeneralId = @PresupuestoGeneralId AND GesPresupuestoGeneralItemId = @ItemId AND Estado = 1";
              using (var cmd3 = link.CreateCommand())
              {
                cmd3.Transaction = transUpdate;
                cmd3.CommandText = querySPortenjes;
                cmd3.Prepare();

                cmd3.Parameters.AddWithValue("@PresupuestoGeneralId", model.PresupuestoGeneralId);
                cmd3.Parameters.AddWithValue("@ItemId", empresa.ItemId);

                cmd3.ExecuteNonQuery();
              }
            }
          }



          // These rows set GesUnidadNegocioId, so the IS NULL filter in the sum above leaves them
          // out.
          if (model.UnidadesNegocio != null)
          {
            var query = "UPDATE ges_presupuestos_generales_porcentajes SET Estado = 0 WHERE GesPresupuestoGeneralId = @PresupuestoGeneralId AND GesUnidadNegocioId = @UnidadNegocioId AND GesPresupuestoGeneralItemId = @ItemId AND Estado = 1 ";
            var queryInsert = "INSERT INTO ges_presupuestos_generales_porcentajes (GesPresupuestoGeneralId, GesUnidadNegocioId, GesPresupuestoGeneralItemId, Porcentaje) VALUES (@PresupuestoGeneralId, @UnidadNegocioId, @ItemId, @Porcentaje)";

            foreach (var unidadN in model.UnidadesNegocio)
            {
              using (var cmd = link.CreateCommand())
              {
                cmd.Transaction = transUpdate;
                cmd.CommandText = query;
                cmd.Prepare();

                cmd.Parameters.AddWithValue("@PresupuestoGeneralId", model.PresupuestoGeneralId);
                cmd.Parameters.AddWithValue("@UnidadNegocioId", unidadN.Id);
                cmd.Parameters.AddWithValue("@ItemId", unidadN.ItemId);

                cmd.ExecuteNonQuery();
              }
              using (var cmd2 = link.CreateCommand())
              {
                cmd2.Transaction = transUpdate;
                cmd2.CommandText = queryInsert;
                cmd2.Prepare();

                cmd2.Parameters.AddWithValue("@PresupuestoGeneralId", model.PresupuestoGeneralId);               
                cmd2.Parameters.AddWithValue("@UnidadNegocioId", unidadN.Id);
                cmd2.Parameters.AddWithValue("@ItemId", unidadN.ItemId);
                cmd2.Parameters.AddWithValue("@Porcentaje", unidadN.Porcentaje);

                cmd2.ExecuteNonQuery();
              }

            }
          }          

          // Reached only when every statement in both groups has succeeded.
          transUpdate.Commit();
          transaction.Message = "Transacción finalizada correctamente.";
          transaction.State = TransactionState.Ok;

        }
        catch (Exception)
        {
          // Undoes every deactivation and insert made so far, then rethrows so the outer handler
          // records the message.
          transUpdate.Rollback();

          throw;
        }
      }
      catch (Exception e)
      {
        // The exception stops here, so callers must check State and Message instead of catching.
        transaction.Message = e.Message;
      }
      finally
      {
        // Runs on success and on failure, so the connection is closed on every path.
        AccesoBaseDatos.CerrarConexion(link);
      }

      return transaction;
    }
  }
}
