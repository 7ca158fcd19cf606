/*
 * Stores and reads negotiations between a company and a client, each row carrying a regime, a
 * commission type and value, a billing close day, payment days and a set of taxes kept in a detail
 * table. Listar runs a count query, then a paged select, then one tax query per returned row.
 * Crear writes the header row and its tax rows inside a single database transaction, and Consultar
 * returns one row with its active tax ids. Instance methods catch errors into a Transaction's
 * Message, while the two static lookups let exceptions reach the caller.
 */
namespace BL.Gestion
{
    using System;
    using System.Collections.Generic;
    using DAL;
    using PPE.Utils;

    public class EmpresaClienteNegociacionBl
    {
        /// <summary>
        /// Only Crear reads this, taking Id, IpAddress and UserAgent from it, so it must be
        /// non-null before Crear is called.
        /// </summary>
        private dynamic _sesion;
        public EmpresaClienteNegociacionBl(dynamic sesion = null)
        {
            _sesion = sesion;
        }

        /// <summary>
        ///     Listar ges_empresas_clientes_negociaciones
        /// </summary>
        /// <param name="empresaId"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        public Transaction Listar<T>(long empresaId, RequestDT request)
        {
            var ts = new Transaction();
            try
            {
                // The count and the page select share this FROM clause so both see the same rows;
                // the inner joins drop any negotiation lacking a matching client, commission type
                // or regime row.
                var consulta = $@"FROM ges_empresas_clientes_negociaciones gn 
                                    JOIN ges_clientes gc ON gc.Id = gn.GesClienteId 
                                    JOIN gen_tipos_comisiones gtc ON gn.GenTipoComisionId = gtc.Id 
                                    JOIN gen_tipos_regimen gtr ON gtr.Id = gn.GenTipoRegimenId ";

                var filtro = "WHERE gn.GesEmpresaId = @EmpresaId ";
                // Search is always built, so empty text gives "%%", but it is only used once the
                // LIKE clause is appended; for example, "iva" becomes "%iva%".
                var modelo = new
                {
                    Search = $"%{request.search.value}%",
                    EmpresaId = empresaId
                };
                if (!string.IsNullOrEmpty(request.search.value))
                    filtro += " AND (gtr.Nombre LIKE @Search OR gc.NombreComercial LIKE @Search OR gtc.Nombre LIKE @Search)";
                // The count applies the same filter as the page query, so RecordsTotal is the
                // filtered total, not the page size.
                var sql = $@"SELECT COUNT(*) {consulta} {filtro}";
                var recordsTotal = ADB.Query<int>(sql, modelo);

                var data = new List<T>();
                // With a zero count the page query is skipped and an empty list is returned.
                if (recordsTotal > 0)
                {
                    var sqlSelect = $@"SELECT gn.Id,gc.NombreComercial AS Cliente,gtr.Nombre AS TipoRegimen,gtc.Nombre AS TipoComision,gn.Autoretenedor,gn.ValorComision,gn.DiaCierreFacturacion,gn.DiasPlazo as PlazoPago,gn.Estado AS Estado";                    
                    // Sort names TipoRegimen and TipoComision are rewritten to the joined columns
                    // gtr.Nombre and gtc.Nombre; Replace works on plain substrings, so every
                    // occurrence is rewritten and other names pass through unchanged.
                    var order = request.SqlOrder.Replace("TipoRegimen","gtr.Nombre").Replace("TipoComision","gtc.Nombre");
                    var limit = request.SqlLimit;
                    sql = $@"{sqlSelect} {consulta} {filtro} {order} {limit}";
                    data = ADB.QueryList<T>(sql,modelo);
                    if(data !=null)
                    {
                        // Each item is handled as dynamic, so T must expose Id and a settable
                        // Impuestos; this runs one tax query per row on the page.
                        foreach (dynamic item in data)
                        {
                            // Each tax comes back as "Name-Percentage", and only active taxes
                            // linked through active detail rows are listed.
                            string sqlImpuestos = "SELECT CONCAT(pi.Nombre, '-', pi.Porcentaje) AS Impuesto " +
                                            "FROM ges_empresas_clientes_negociaciones_impuestos gecni " +
                                            "INNER JOIN par_impuestos pi ON pi.Id = gecni.ParImpuestoId AND pi.Estado = 1 " +
                                            "WHERE gecni.GesEmpresaClienteNegociacionId = @NegociacionId AND gecni.Estado = 1";

                            var impuestosModelo = new
                            {
                                NegociacionId = item.Id
                            };

                            item.Impuestos = ADB.QueryList<string>(sqlImpuestos, impuestosModelo);
                        }
                    }
                }
                // State becomes Ok only when every query succeeds; on failure just Message is set.
                ts.State = TransactionState.Ok;
                ts.Result = data;
                ts.RecordsTotal = recordsTotal;
            }
            catch (Exception ex)
            {
                ts.Message = ex.Message;
            }

            return ts;
        }

        public Transaction Crear(dynamic model)
        {
            var ts = new Transaction();
            try
            {
                // Both the header insert and the tax inserts use this transaction, so a failure in
                // either leaves neither row behind.
                var transactionDb = ADB.GetTransaction();

                try
                {
                    var sql = "INSERT INTO ges_empresas_clientes_negociaciones (GesEmpresaId,GesClienteId,GenTipoRegimenId,GenTipoComisionId, ValorComision,Autoretenedor,DiaCierreFacturacion,DiasPlazo,UsuarioId,IpAddress,UserAgent) VALUES(@EmpresaId,@ClienteId,@TipoRegimenId,@TipoComisionId,@ValorComision,@Autoretenedor,@DiaCierreFacturacion,@DiasPlazo,@SesionId,@IpAddress,@UserAgent)";
                    var parametros = new
                    {
                        EmpresaId = model.EmpresaId,
                        ClienteId = model.ClienteId,
                        TipoRegimenId = model.TipoRegimenId,
                        TipoComisionId = model.TipoComisionId,
                        ValorComision = model.ValorComision,
                        Autoretenedor = model.AutoRetenedor,
                        DiaCierreFacturacion = model.DiaCierreFacturacion,
                        DiasPlazo = model.DiasPlazo,
                        SesionId = _sesion.Id,
                        IpAddress = _sesion.IpAddress,
                        UserAgent = _sesion.UserAgent
                    };

                    // The value Insert returns is used as the negotiation id for every tax row
                    // that follows.
                    var id = ADB.Insert(sql, parametros, transactionDb);
                    // A null Impuestos inserts no tax rows; each element is taken as a tax id.
                    if ((model.Impuestos != null))
                    {
                        foreach (var impuestoId in model.Impuestos)
                        {
                            sql = "INSERT INTO ges_empresas_clientes_negociaciones_impuestos (GesEmpresaClienteNegociacionId,ParImpuestoId,UsuarioId) VALUES (@NegociacioId,@ImpuestoId,@UsuarioId)";
                            var DetalleModel = new
                            {
                                NegociacioId = id,
                                ImpuestoId = impuestoId,
                                UsuarioId = _sesion.Id
                            };

                            ADB.Insert(sql, DetalleModel, transactionDb);
                        }
                    }

                    // The commit comes only after all inserts have succeeded.
                    ADB.Commit(transactionDb);
                    ts.State = TransactionState.Ok;
                    ts.Message = "Transacción finalizada correctamente.";
                }
                catch (Exception)
                {
                    // Rolling back and then rethrowing lets the outer catch put the error text
                    // into Message.
                    ADB.Rollback(transactionDb);
                    throw;
                }
            }
            catch (Exception ex)
            {
                ts.Message = ex.Message;
            }
            return ts;
        }

        
        public Transaction Consultar<T>(long id)
        {
          
            var ts = new Transaction();
            try
            {
                var sql = "SELECT Id,GesEmpresaId AS EmpresaId,AutoRetenedor,GenTipoComisionId AS TipoComisionId, ValorComision, DiaCierreFacturacion, DiasPlazo, GenTipoRegimenId AS TipoRegimenId,GesClienteId AS ClienteId,Estado AS Estado FROM ges_empresas_clientes_negociaciones WHERE Id = @Id ";
                var modelo = new { Id = id };
                // The result is held as dynamic so Impuestos can be attached; T must allow that
                // property to be set.
                dynamic dato = ADB.Query<T>(sql, modelo);         
                
                // If Query gives null, the tax lookup is skipped and Result is null.
                if (dato != null)
                {
                    string sqlImpuestos = "SELECT ParImpuestoId AS ImpuestoId FROM ges_empresas_clientes_negociaciones_impuestos WHERE GesEmpresaClienteNegociacionId = @Id AND Estado = 1";

                    var impuestosModelo = new
                    {
                        Id = dato.Id
                    };

                    // Returns only active tax ids, in the same id form that Crear takes in
                    // model.Impuestos.
                    dato.Impuestos = ADB.QueryList<long>(sqlImpuestos, impuestosModelo);
                }

                ts.Result = dato;
                ts.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                ts.Message = ex.Message;
            }
            return ts;
        }

        public Transaction CambiarEstado(long id, bool estado)
        {
            var ts = new Transaction();
            try
            {
                var sql = $"UPDATE ges_empresas_clientes_negociaciones SET Estado = @Estado WHERE Id = @id ";
                // The bool is stored as 1 or 0, matching the Estado = 1 filters used elsewhere for
                // active rows.
                var modelo = new {id, Estado = estado ? 1:0 };                
                // The Update result is not checked, so the call reports Ok even when no row has
                // this id.
                ADB.Update(sql, modelo);
                ts.State = TransactionState.Ok;
                ts.Message = "Transacción finalizada correctamente.";
            }
            catch (Exception ex)
            {
                ts.Message = ex.Message;
            }
            return ts;
        }

        public Transaction ListarOpcionesTipoComisionPorClienteYEmpresa<T>(long clienteId,long empresaId)
        {
            var ts = new Transaction();
            try
            {
                // The text reads as type name, commission value with a percent sign, then payment
                // days; only active negotiations for this client and company are returned, ordered
                // by that text.
                var sql = "SELECT grcn.Id AS Value,CONCAT(gtc.Nombre, ' - ', grcn.ValorComision, '% - ', grcn.DiasPlazo, ' días') AS Text FROM ges_empresas_clientes_negociaciones grcn INNER JOIN gen_tipos_comisiones gtc ON gtc.Id = grcn.GenTipoComisionId WHERE grcn.GesClienteId = @ClienteId AND grcn.GesEmpresaId = @EmpresaId AND grcn.Estado = 1 ORDER BY Text ASC";
                var parametros = new { EmpresaId = empresaId,ClienteId = clienteId };
                var datos = ADB.QueryList<T>(sql, parametros);
                ts.Result = datos;
                ts.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                ts.Message = ex.Message;
            }

            return ts;
        }

        /// <summary>
        /// This call is static and needs no session; unlike the instance methods it returns a bare
        /// value, and any exception from the query reaches the caller.
        /// </summary>
        public static float ConsultarValorComision(long id)
        {
            float valorComision = 0;
            try
            {
                var sql = "SELECT ValorComision FROM ges_empresas_clientes_negociaciones WHERE Id = @Id";
                var modelo = new { Id = id };
                valorComision = ADB.Query<float>(sql, modelo);

            }
            catch (Exception)
            {
                throw;
            }
            
            return valorComision;
        }

        /// <summary>
        /// This follows the same pattern as ConsultarValorComision but reads the commission type id
        /// of the negotiation.
        /// </summary>
        public static long ConsultarTipoComision(long id)
        {
            long tipoComisionId = 0;
            try
            {
                var sql = "SELECT GenTipoComisionId FROM ges_empresas_clientes_negociaciones WHERE Id = @Id";
                var modelo = new { Id = id };
                tipoComisionId = ADB.Query<long>(sql, modelo);

            }
            catch (Exception)
            {
                throw;
            }

            return tipoComisionId;
        }
    }
}
