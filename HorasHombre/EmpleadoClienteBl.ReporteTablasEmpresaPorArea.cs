/*
 * Builds a monthly report for one area that splits logged activity hours by company and prices
 * them. A count query first checks whether any active activity rows fall in the date's month; only
 * then are hours per company and user, and each user's hourly rate, loaded. Hours and rates are
 * joined in memory by user and summed per company. Each company then gets its share of all matched
 * hours as a percentage. The list and the row count return in a Transaction, and the connection is
 * closed after success or failure.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using PPE.Utils;
using DAL;

namespace BL.HorasHombre
{
	public partial class EmpleadoClienteBl
	{
		
		/// <summary>
		/// The generic types are read and written dynamically and by reflection. E needs UsuarioId,
		/// Empresa, EmpresaId and Horas. T needs UsuarioId and Valor. Z needs a parameterless
		/// constructor and Empresa, EmpresaId, Valor, Horas and Porcentaje. fecha must be in
		/// dd/mm/yyyy form.
		/// </summary>
		public Transaction ReporteRablasEmpresaPorArea<T,E,Z>(string fecha, long areaId, RequestDT request)
		{
			var t = new Transaction();
			MySqlConnection connection = new MySqlConnection();
			try
			{

				//Abriendo la conexion com la base de datos
				connection = AccesoBaseDatos.AbrirConexion();
				
				string sqlContarTotalRegistroTotal = "select  count( us.Id) ";
				string sqlsqlContarFrom = " FROM hoh_actividad hh  LEFT JOIN ges_empresas emp on hh.GesEmpresaId = emp.Id  INNER JOIN ges_usuarios us on hh.GesUsuarioId = us.Id  INNER JOIN ges_personas per ON us.GesPersonaId = per.Id  INNER JOIN ges_empleados empl on per.Id = empl.GesPersonaId";
				// The range runs from the given day to the last day of that month, so a mid-month
				// date covers only the rest of the month.
				string sqlContarWhere = " WHERE  hh.Estado=1 AND empl.GesAreaId = @Areas AND hh.Fecha BETWEEN STR_TO_DATE(@Fecha,'%d/%m/%Y') AND Last_Day(STR_TO_DATE(@Fecha,'%d/%m/%Y'))  ";
				var sqlContar = sqlContarTotalRegistroTotal + " " + sqlsqlContarFrom + " " + sqlContarWhere;
				
				
				int total = 0;
				List<E> result = new List<E>();

				List<T> result1 = new List<T>();

				float valorHs = 0;

				using (var cmd = connection.CreateCommand())
				{
					cmd.CommandText = sqlContar;
					cmd.Prepare();
					cmd.Parameters.AddWithValue("@Fecha", fecha);
					cmd.Parameters.AddWithValue("@Areas", areaId);

					// total counts joined activity rows, not companies, and is returned as
					// RecordsTotal.
					total = int.Parse(cmd.ExecuteScalar().ToString());

				}
	
				// With no rows, both lists stay empty and the Transaction is still Ok, with an
				// empty result.
				if ( total > 0 )
				{
					// Each row's hours are the time difference in seconds divided by 3600 and kept
					// to one decimal, so 08:00 to 09:30 gives 1.5. These are summed per company
					// and user.
					var sql = " SELECT emp.NombreComercial AS Empresa,hh.GesEmpresaId AS EmpresaId,us.Id AS UsuarioId,CAST(SUM((TIME_TO_SEC((TIMEDIFF(hh.Hora_final, hh.Hora_inicial))) / 3600)) AS DECIMAL(4, 1)) AS Horas  FROM hoh_actividad hh  LEFT JOIN ges_empresas emp ON hh.GesEmpresaId = emp.Id  INNER JOIN ges_usuarios us ON hh.GesUsuarioId = us.Id  INNER JOIN ges_personas per ON us.GesPersonaId = per.Id  INNER JOIN ges_empleados empl ON per.Id = empl.GesPersonaId  WHERE hh.Estado = 1 AND empl.GesAreaId = @Areas AND hh.Fecha BETWEEN STR_TO_DATE(@Fecha, '%d/%m/%Y') AND Last_Day(STR_TO_DATE(@Fecha, '%d/%m/%Y'))  " 
					+ " GROUP BY emp.Id, us.Id";
					using (var cmd = connection.CreateCommand())
					{
						cmd.CommandText = sql;
						cmd.Prepare();
						cmd.Parameters.AddWithValue("@Fecha", fecha);
						cmd.Parameters.AddWithValue("@Areas", areaId);

						using (var dr = cmd.ExecuteReader())
						{
							result = Utils.AutoMapperList<E>(dr);
						}
					}
					// The subquery takes the newest salary row per employee (highest Id) and
					// divides its summed components by 240 to get an hourly rate; for example a
					// total of 480000 gives 2000 per hour. Rows are grouped per user, so each
					// user's hours take that user's rate.
					sql = " SELECT ((SELECT (sal.BonoAlimentacion + sal.BeneficiosNoPrestaciones + sal.Otros + sal.SalarioBase) AS Val FROM ges_salarios sal WHERE sal.GesEmpleadoId = emp.Id ORDER BY sal.Id DESC LIMIT 1 )/240) AS Valor, us.Id AS UsuarioId  FROM ges_empleados emp  INNER JOIN ges_usuarios us ON emp.GesPersonaId = us.GesPersonaId  WHERE emp.GesAreaId = @AreaId GROUP BY us.Id ORDER BY us.Id; ";
					using (var cmd = connection.CreateCommand())
					{
						cmd.CommandText = sql;
						cmd.Prepare();
						cmd.Parameters.AddWithValue("@AreaId", areaId);

						using (var dr = cmd.ExecuteReader())
						{
							result1 = Utils.AutoMapperList<T>(dr);
						}
					}
				}
				List<Z> result3 = new List<Z>();
				foreach( dynamic em in  result)
				{

					foreach( dynamic vl in result1)
					{
						// Hours and rates are matched on UsuarioId, the user's Id in both queries.
						if(em.UsuarioId == vl.UsuarioId)
						{
							// Tracks whether this company already has a report entry, so each
							// company gets a single entry.
							bool flagReciclaje = false;

							foreach( dynamic r in result3)
							{
								// Entries are matched by company name, not by EmpresaId.
								if(em.Empresa == r.Empresa)
								{
									flagReciclaje = true;
									// valorHs sums every matched hour across all companies and is
									// the denominator for the percentages.
									valorHs += em.Horas;
									r.Valor += em.Horas * vl.Valor;
									r.Horas += em.Horas;
									break;
								}
							
								
							}

							if(!flagReciclaje)
							{
								valorHs += em.Horas;
								
								// A company's first entry starts from this user's hours and their
								// cost, hours times hourly rate.
								var p = Activator.CreateInstance<Z>();
								typeof(Z).GetProperty("Empresa").SetValue(p,em.Empresa);
								typeof(Z).GetProperty("Valor").SetValue(p,em.Horas*vl.Valor);
								typeof(Z).GetProperty("Horas").SetValue(p,em.Horas);
								typeof(Z).GetProperty("EmpresaId").SetValue(p,em.EmpresaId);
								
								result3.Add(p);
							}

						}
						
					}
					
				}

				foreach(dynamic r in result3)
				{
					// For example, a company with 30 of 120 matched hours gets 25.
					float porcentaje = (r.Horas * 100) / valorHs;
					r.Porcentaje = porcentaje;

				}

				t = new Transaction()
				{	
					
					Result = result3,
					RecordsTotal = total,
					State = TransactionState.Ok,
					
				};
			}
			catch (Exception e)
			{
				// On failure only Message is set on the Transaction created at the start; State is
				// not set to Ok.
				t.Message = e.Message;
			}
			finally
			{
				AccesoBaseDatos.CerrarConexion(connection);
			}

			return t;
		}	
	}
}
