/*
 * Reads and updates employee prospects, which span a ges_prospectos row, its person in
 * ges_personas and its labor data in ges_prospectos_info_laboral. Consultar and ExisteProspecto
 * open their own MySQL connection through AccesoBaseDatos and close it in a finally block, while
 * Ver, ConsultarEdicion and Editar go through ADB. Every method except ExisteProspecto wraps its
 * outcome in a Transaction carrying State, Result and Message. ConsultarEdicion returns columns
 * under the same names that Editar later reads from its model, so the two serve as a
 * load-then-save pair. Editar writes all three tables inside one ADB transaction and rolls
 * everything back at the first failed step.
 */
using System;
using System.Linq;
using PPE.Utils;
using DAL;
using MySql.Data.MySqlClient;
using System.Data.SqlClient;

namespace BL.Gestion
{
    public partial class ProspectoBl
    {

        /// <summary>
        /// Returns one active prospect with its person's names and its pay data, mapped onto T by
        /// the column aliases. Errors are caught, and their message is returned in the Transaction
        /// instead of being thrown.
        /// </summary>
        public Transaction Consultar<T>(long id)
        {
			var transaction = new Transaction();
			MySqlConnection conexion = new MySqlConnection();
			try
			{
			   
				conexion = AccesoBaseDatos.AbrirConexion();							
				// The LEFT JOIN keeps a prospect that has no labor row, with ModalidaPagoId and
				// Salario coming back null. The INNER JOIN drops prospects whose person is a super
				// admin. With LIMIT 1, at most one row reaches the mapper.
				var sql = "SELECT " +
							"gp.Id AS Id, " +
							"gps.Id AS PersonaId, " +
							"gps.PrimerNombre AS PrimerNombre, " +
							"gps.SegundoNombre AS SegundoNombre, " +
							"gps.PrimerApellido AS PrimerApellido, " +
							"gps.SegundoApellido AS SegundoApellido, " +
							"gpl.GenModalidadPagoId AS ModalidaPagoId, " +
							"gpl.SalarioBase AS Salario " +
							"FROM ges_prospectos gp " +
							"LEFT JOIN ges_prospectos_info_laboral gpl ON gpl.GesProspectoId = gp.Id " +
							"INNER JOIN ges_personas gps ON gps.Id = gp.GesPersonaId AND gps.EsSuperAdmin = 0 " +
							"WHERE gp.Id = @Id AND gp.Estado = 1 LIMIT 1";
				
				
				using (var cmd = conexion.CreateCommand())
				{
					cmd.CommandText = sql;
					cmd.Prepare();
                    cmd.Parameters.AddWithValue("@Id", id);					
                    
                    using (MySqlDataReader rdr = cmd.ExecuteReader())
                    {
                        // T's property names must match the aliases, including ModalidaPagoId as
                        // spelled here.
                        var result = Utils.AutoMapper<T>(rdr);
						
						 transaction = new Transaction
						{
							Result = result,
							State = TransactionState.Ok,
						};
                    }
				}
			}
			catch (Exception ex)
			{
				// State is not set here, so callers must not read Result after a failure.
				transaction.Message = ex.Message;
			}
			finally
			{
				// Runs on both success and error, so the connection opened above is released
				// either way.
				AccesoBaseDatos.CerrarConexion(conexion);
			}
			return transaction;
        }

        /// <summary>
        /// Saves an edited prospect in three ordered updates: person names, labor data, then
        /// prospect status. They share one database transaction, so a failure at any step undoes
        /// the earlier steps.
        /// </summary>
        public Transaction Editar(dynamic model)
        {
            var transaction = new Transaction();

            // This transaction is passed to each ADB.Update call and must end in exactly one
            // Commit or Rollback.
            var tran = ADB.GetTransaction();
            try
            {
                // CONCAT_WS skips null arguments, so the names "Ana", null, "Gómez", "Ruiz" give
                // NombreCompleto "Ana Gómez Ruiz" with no double space.
                var sql = " UPDATE ges_personas " +
                          "SET " +
                          "PrimerNombre = @PrimerNombre, " +
                          "SegundoNombre = @SegundoNombre, " +
                          "PrimerApellido = @PrimerApellido, " +
                          "SegundoApellido = @SegundoApellido, " +
                          "NombreCompleto = CONCAT_WS(' ', @PrimerNombre, @SegundoNombre, @PrimerApellido, @SegundoApellido) " +
                          "WHERE Id = @PersonaId";

                var id = ADB.Update(sql, new
                {
                    PersonaId = model.PersonaId,
                    PrimerNombre = model.PrimerNombre,
                    SegundoNombre = model.SegundoNombre,
                    PrimerApellido = model.PrimerApellido,
                    SegundoApellido = model.SegundoApellido
                }, tran);

                // Only a negative value from ADB.Update counts as failure, so an update that
                // matches zero rows still passes this check.
                if (id < 0)
                {
                    transaction.State = TransactionState.Error;
                    transaction.Message = "No fue posible actualizar los datos básicos. Intente nuevamente.";
                    ADB.Rollback(tran);
                    return transaction;
                }

                sql = "UPDATE ges_prospectos_info_laboral " +
                      "SET " +
                      "GenModalidadPagoId             = @Modalidad, " +
                      "SalarioBase                    = @SalarioBase, " +
                      "BeneficioNoPrestacional        = @BeneficioNoPrestacional, " +
                      "BonoAlimentacion               = @BonosAlimentacion, " +
                      "Otros                          = @Otros, " +
                      "AuxilioTransporte              = @AuxilioTransporte " +
                      "WHERE GesProspectoId = @Id ";

                // This object is reused by the status update below, which reads its Id and Estado.
                // Model property names here must match those returned by ConsultarEdicion.
                var parametros = new
                {
                    Id = model.Id,
                    Modalidad = model.ModalidadPagoId,
                    SalarioBase = model.ValorSalario,
                    BeneficioNoPrestacional = model.ValorBeneficioNoPrestacional,
                    BonosAlimentacion = model.BonosAlimentacion,
                    Otros = model.Otros,
                    AuxilioTransporte = model.AuxilioTransporte,
                    Estado = model.Estado
                };

                id = ADB.Update(sql, parametros, tran);


                if (id < 0)
                {
                    transaction.State = TransactionState.Error;
                    transaction.Message = "No fue posible actualizar la información laboral. Intente nuevamente.";
                    ADB.Rollback(tran);
                    return transaction;
                }

                sql = "UPDATE ges_prospectos " +
                      "SET " +
                      "Estado             = @Estado " +
                      "WHERE Id = @Id ";


                // Id here is the prospect id, unlike the person id used in the first update.
                id = ADB.Update(sql, parametros, tran);

                if (id < 0)
                {
                    transaction.State = TransactionState.Error;
                    transaction.Message = "No fue posible actualizar la información laboral. Intente nuevamente.";
                    ADB.Rollback(tran);
                    return transaction;
                }

                // Result holds the value returned by the last update, the status change.
                transaction = new Transaction
                {
                    Result = id,
                    State = TransactionState.Ok,
                    Message = "Edición del prospecto de empleado exitoso."
                };

                // Commit comes only after all three updates have passed their checks.
                ADB.Commit(tran);
            }
            catch (Exception ex)
            {
                transaction.Message = ex.Message;
                ADB.Rollback(tran);
                // Unlike the read methods, Editar rethrows after rolling back, so callers see the
                // exception itself.
                throw;
            }

            return transaction;
        }

		/// <summary>
		/// Reports whether the person already has an active prospect for the given position in the
		/// given company. Passing excluirId leaves that prospect out of the count. For example,
		/// when editing prospect 7, excluirId = 7 stops it from matching itself.
		/// </summary>
		public static bool ExisteProspecto(long empresaId, long personaId, long cargoId, long? excluirId = null)
		{
			MySqlConnection conexion = new MySqlConnection();
			try
			{
				conexion = AccesoBaseDatos.AbrirConexion();
				string sql = "SELECT " +
							 "Count(*) " +
							 "FROM ges_prospectos gp " +
							 "INNER JOIN ges_prospectos_info_laboral lab " +
							 " ON gp.ID = lab.GesProspectoId " +
							 "WHERE gp.Estado = 1 AND gp.GesEmpresaId = @EmpresaId AND " +
							 " gp.GesPersonaId = @PersonaId AND lab.GesCargoId = @CargoId ";
				// The @Id filter and its parameter are added together, so the SQL and its
				// parameters stay in step.
				sql = excluirId != null ? sql + " AND gp.Id <> @Id" : sql;
				using (var cmd = conexion.CreateCommand())
				{
					cmd.CommandText = sql;
					cmd.Prepare();
					cmd.Parameters.AddWithValue("@EmpresaId", empresaId);
					cmd.Parameters.AddWithValue("@PersonaId", personaId);
					cmd.Parameters.AddWithValue("@CargoId", cargoId);
					if (excluirId != null) cmd.Parameters.AddWithValue("@Id", excluirId);
			
					// Count(*) comes back as a numeric object, and it is converted so that any
					// count above zero means a duplicate exists.
					return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
				}
			}
			finally
			{
				AccesoBaseDatos.CerrarConexion(conexion);
			}


		}

		/// <summary>
		/// Returns the full cost breakdown stored for one prospect, covering salary, social
		/// benefits, social security, parafiscal contributions and totals, with the aliases renamed
		/// to T's property names.
		/// </summary>
		public Transaction Ver<T>(long id)
		{
			var transaction = new Transaction();

			try
			{
				// The filter is on GesProspectoId, so id is the prospect id, not the labor row id,
				// and Prospect status is not checked.
				var sql = "  SELECT " +
						  "Id, " +
						  "SalarioBase                            AS ValorSalario, " +
						  "BeneficioNoPrestacional                AS ValorBeneficioNoPrestacional, " +
						  "BonoAlimentacion                       AS BonosAlimentacion, " +
						  "Otros, " +
						  "AuxilioTransporte                      AS AuxilioTransporte, " +
						  "Cesantia                               AS ValorCesantia, " +
						  "PorcentajeCesantia                     AS PorcentajeCesantia, " +
						  "InteresCesantia                        AS ValorInteresCesantia, " +
						  "PorcentajeInteresCesantia              AS PorcentajeInteresCesantia, " +
						  "PrimaServicio                          AS ValorPrimaServicios, " +
						  "PorcentajePrimaServicio                AS PorcentajePrimaServicios, " +
						  "Vacaciones                             AS ValorVacaciones, " +
						  "ProrcentajeVacaciones                  AS PorcentajeVacacion, " +
						  "SubtotalPrestacionSocial               AS ValorPrestacionServicios, " +
						  "PorcentajeSubtotalPrestacionSocial     AS PorcentajePrestacionServicios, " +
						  "Pension                                AS ValorPension, " +
						  "PorcentajePension                      AS PorcentajePension, " +
						  "Salud                                  AS ValorSalud, " +
						  "PorcentajeSalud                        AS PorcentajeSalud, " +
						  "Arl                                    AS ValorArl, " +
						  "PorcentajeArl                          AS PorcentajeArl, " +
						  "SeguridadSocial                        AS ValorSeguridadSocial, " +
						  "PorcentajeSeguridadSocial              AS PorcentajeSeguridadSocial, " +
						  "CajaCompensacion                       AS ValorCajaCompensacion, " +
						  "PorcentajeCajaCompensacion             AS PorcentajeCajaCompensacion, " +
						  "Icbf                                   AS ValorIcbf, " +
						  "PorcentajeIcbf                         AS PorcentajeIcbf, " +
						  "Sena                                   AS ValorSena, " +
						  "PorcentajeSena                         AS PorcentajeSena, " +
						  "AportesParafiscales                    AS ValorAporteParafiscal, " +
						  "ProcentajeAportesParafiscales          AS PorcentajeAporteParafiscal, " +
						  "Indemnizacion                          AS ValorIndemnizacion, " +
						  "Subtotal                               AS ValorSubtotal, " +
						  "TotalRecibido                          AS ValorTotalRecibido, " +
						  "TotalCostoCompania                     AS ValorTotalCosto " +
						  "FROM ges_prospectos_info_laboral " +
						  "WHERE GesProspectoId = @Id";

				// Whatever ADB.Query<T> returns is passed through as Result without further
				// checks.
				var result = ADB.Query<T>(sql, new
				{
					Id = id
				});

				transaction.State = TransactionState.Ok;
				transaction.Result = result;
			}
			catch (Exception ex)
			{
				transaction.Message = ex.Message;
			}

			return transaction;
		}

		 /// <summary>
		 /// Loads the values needed to fill the edit form for one prospect. It returns the columns
		 /// under the names Editar reads, including PersonaId, Estado and ModalidadPagoId.
		 /// </summary>
		 public Transaction ConsultarEdicion<T>(long id)
		{
			var transaction = new Transaction();

			try
			{
				// All joins are inner joins, so no row comes back if the labor data, the person or
				// the payment modality is missing. There is no Estado filter, so inactive
				// prospects can be loaded and edited.
				var sql = "  SELECT " +
						  "gpro.Id, " +
						  "gp.Id                                      AS PersonaId, " +
						  "gp.PrimerNombre, " +
						  "gp.SegundoNombre, " +
						  "gp.PrimerApellido, " +
						  "gp.SegundoApellido, " +
						  "gpi.SalarioBase                            AS ValorSalario, " +
						  "gpi.BeneficioNoPrestacional                AS ValorBeneficioNoPrestacional, " +
						  "gpi.BonoAlimentacion                       AS BonosAlimentacion, " +
						  "gpi.Otros, " +
						  "gpi.AuxilioTransporte                      AS AuxilioTransporte, " +
						  "gpro.Estado, " +
						  "mpa.Id                                     AS ModalidadPagoId " +
						  "from ges_prospectos gpro " +
						  "inner join ges_prospectos_info_laboral gpi on gpro.id = gpi.GesProspectoId " +
						  "inner join ges_personas gp on gp.id = gpro.GesPersonaId " +
						  "inner join gen_modalidades_pago mpa on mpa.id = gpi.GenModalidadPagoId " +
				          "WHERE gpro.id = @Id";

				var result = ADB.Query<T>(sql, new
				{
					Id = id
				});

				transaction.State = TransactionState.Ok;
				transaction.Result = result;
			}
			catch (Exception ex)
			{
				// As in Ver, a failure is reported only through Message, and State is left as it
				// was when the Transaction was created.
				transaction.Message = ex.Message;
			}

			return transaction;
		}
    }

}
