/*
 * Loads one hoh_actividad row by id into a caller-chosen type T and wraps it in a Transaction.
 * Consultar opens a connection, first reads the row's category id, then runs one of two queries
 * chosen by editar: raw ids and 24-hour times for an edit form, or joined names, company, budget
 * label and 12-hour times for display. On success the mapped object goes into a completed
 * Transaction. An exception leaves only its message on the transaction, and the finally block
 * closes the connection either way.
 */
using System;
using System.Data.Common;
using BL.General;
using BL.Gestion;
using DAL;
using PPE.Utils;
using MySql.Data.MySqlClient;

namespace BL.HorasHombre
{
    public partial class ActividadBl
    {
        public Transaction Consultar<T>(long id, bool editar = false)
        {
            // Created before the try so the catch has an instance to record the message on; on
            // success it is replaced by a new one.
            var transaction = new Transaction();
            // Initialised here so the finally block still has a connection to pass to
            // CerrarConexion if AbrirConexion throws.
            var conn = new MySqlConnection();
            try
            {
                conn= AccesoBaseDatos.AbrirConexion();
                var sql = "SELECT GenCategoriaActividadId AS CategoriaActividadId FROM hoh_actividad WHERE Id = @Id LIMIT 1";
                long categoriaActividadId;
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Prepare();
                    command.Parameters.AddWithValue("@Id", id);
                    using (var reader = command.ExecuteReader())
                    {
                        categoriaActividadId = Utils.AutoMapperField<long>(reader, "CategoriaActividadId");
                    }
                }

                // With editar, a start time of 14:05 comes back as 14:05, alongside ids for the
                // form. Otherwise it comes back as 02:05 PM, alongside names. The display query
                // inner-joins category, activity type and company, so a row lacking any of these
                // yields no row.
                sql = editar
                    ? "SELECT h.Id AS Id, h.GenCategoriaActividadId AS TipoRegistroId,h.ParTipoActividadId AS TipoActividadId,h.GesEmpresaId AS EmpresaId,h.GesClienteId AS ClienteId,cli.NombreComercial AS Cliente, h.TraOtId AS OtId,ot.Codigo AS Ot,h.ProPresupuestoId AS PresupuestoId,DATE_FORMAT(h.Fecha, '%d/%m/%Y') AS Fecha,DATE_FORMAT(h.HoraInicial, '%H:%i') AS HoraInicio,DATE_FORMAT(h.HoraFinal, '%H:%i') AS HoraFin,h.Observacion AS Observaciones FROM hoh_actividad h LEFT JOIN ges_clientes cli ON h.GesClienteId = cli.Id LEFT JOIN tra_ordenes_trabajo ot ON h.TraOtId = ot.id WHERE h.Id = @Id"
                    : "SELECT h.Id AS Id, gca.Nombre AS CategoriaActividad, t.Nombre AS TipoActividad,TIME_FORMAT(h.HoraFinal, '%h:%i %p') AS HoraFinal,TIME_FORMAT(h.HoraInicial, '%h:%i %p') AS HoraInicial,h.Observacion AS Observaciones,emp.NombreComercial AS Empresa,cli.NombreComercial AS Cliente,ot.Codigo AS OrdenTrabajo,DATE_FORMAT(h.Fecha, '%d/%m/%Y') AS Fecha,CONCAT(prep.Id,'-',prep.Referencia) AS Presupuesto FROM hoh_actividad h INNER JOIN gen_categorias_actividades gca ON gca.Id = h.GenCategoriaActividadId INNER JOIN par_tipos_actividades t ON h.ParTipoActividadId = t.id INNER JOIN ges_empresas emp ON h.GesEmpresaId = emp.Id LEFT JOIN ges_clientes cli ON h.GesClienteId = cli.Id LEFT JOIN tra_ordenes_trabajo ot ON h.TraOtId = ot.id LEFT JOIN pro_presupuestos prep ON h.ProPresupuestoId = prep.Id WHERE h.Id = @Id";

                T result;
                using (var commandD = conn.CreateCommand())
                {
                    commandD.CommandText = sql;
                    commandD.Prepare();
                    commandD.Parameters.AddWithValue("@Id", id);
                    using (var readerD = commandD.ExecuteReader())
                    {
                        result = Utils.AutoMapper<T>(readerD);
                    }
                }
                transaction = new Transaction
                {
                    Result = result,
                    State = TransactionState.Completed
                };
            }
            catch (Exception e)
            {
                // Only the message is recorded here; State keeps whatever value a new Transaction
                // is given.
                transaction.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conn);
            }
            return transaction;
        }
    }
}
