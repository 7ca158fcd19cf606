/*
 * Business logic for prospects, with two jobs. The first lists prospects for a data table: it
 * counts the matching rows, then fetches one ordered page, both built on the same joins and
 * filters. The second inserts a person record for a prospect inside a transaction supplied by the
 * caller. Both methods catch exceptions and return a Transaction that carries the error message
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using DAL;
using PPE.Utils;

namespace BL.Gestion
{
    public partial class ProspectoBl
    {
        /// <summary>
        /// Sesion global de session
        /// </summary>
        private dynamic _sesion;
        /// <summary>
        /// Constructor que inicializa la session
        /// </summary>
        /// <param name="session"></param>
        public ProspectoBl(object session = null){
            // The session is held as dynamic, so any member used on it is resolved at run time.
            _sesion = session;
        }
        
        /// <summary>
        /// Método para listar en datatable prospectos
        /// </summary>
        /// <param name="request"></param>
        /// <param name="empresaId"></param>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public Transaction Listar<T>(long empresaId, RequestDT request)
        {
            var trans = new Transaction();
            try
            {
                // Zero means "no filter". An id becomes non-zero only when the extra dictionary
                // holds a non-empty value other than "0".
                long unidadNegocioId = 0;
                long areaId = 0;
                string select = $"SELECT COUNT(*) ";
                string from = @" from ges_prospectos gpro inner join ges_prospectos_info_laboral gpi on gpro.id = gpi.GesProspectoId inner join ges_personas gp on gp.id = gpro.GesPersonaId inner join par_tipos_documento doc on doc.id = gp.GenTipoDocumentoId inner join gen_sexos gsx on gsx.id = gp.GenSexoId inner join ges_cargos gcs on gcs.id = gpi.GesCargoId inner join gen_modalidades_pago mpa on mpa.id = gpi.GenModalidadPagoId ";
                string where = " WHERE gpro.GesEmpresaId = @EmpresaId ";
                if (request.adicional.ContainsKey("filtroUnidadNegocioId") && !String.IsNullOrEmpty(request.adicional["filtroUnidadNegocioId"]) && request.adicional["filtroUnidadNegocioId"]!="0"){
                    // Non-numeric text makes Convert.ToInt64 throw, which lands in the catch
                    // below, so the caller gets only the error message.
                    unidadNegocioId = Convert.ToInt64(request.adicional["filtroUnidadNegocioId"]);
                }
                if (request.adicional.ContainsKey("filtroAreaId") && !String.IsNullOrEmpty(request.adicional["filtroAreaId"]) && request.adicional["filtroAreaId"]!="0"){
                    areaId = Convert.ToInt64(request.adicional["filtroAreaId"]);
                }
                // Clauses are added only for positive ids. The parameters are still passed with 0
                // when their clause is absent.
                if (unidadNegocioId > 0) where += " AND gpi.GesUnidadNegocioId = @UnidadNegocioId ";
                if (areaId > 0) where += " AND gpi.GesAreaId = @AreaId ";
                
                string search = request.search.value;
                // With a null search value no LIKE clause is added, and the Search parameter
                // becomes "%%". For example, "ana" becomes "%ana%" and matches the document or any
                // name part that contains it.
                if (search != null)
                {
                    where += " AND (gp.Documento LIKE @Search OR gp.PrimerNombre LIKE @Search OR gp.SegundoNombre LIKE @Search OR gp.PrimerApellido LIKE @Search OR gp.SegundoApellido LIKE @Search)";
                }

                // The same from and where text feeds both the count and the page query, so the
                // total and the listed rows use identical filters.
                string sql = @select + " " + @from + " " + @where;

                int totalRecords;
                var lista = new List<T>();
                var parametros = new {Search = "%"+search+"%", EmpresaId = empresaId, UnidadNegocioId = unidadNegocioId, AreaId = areaId};

                // Total number of matching rows across all pages, returned as RecordsTotal.
                totalRecords = ADB.Query<int>(sql, parametros);

                // When nothing matches, the page query is skipped and an empty list is returned.
                if (totalRecords > 0)
                {
                    string sqlSelect = $@" select gpro.Id, gpro.GesEmpresaId as EmpresaId, gp.NombreCompleto as Nombre, doc.Nombre as TipoDocumento, gp.Documento, gsx.Nombre as Sexo, gp.Telefonos as telefono, gp.Celulares as celular, gcs.Nombre as Cargo, mpa.Nombre as ModalidadPago, gpi.SalarioBase as Salario ";
                    string sqlLimit = request.SqlLimit; string sqlOrder = request.SqlOrder;
                    // The request's order and limit clauses go after the where clause, so sorting
                    // and paging apply only to the filtered rows.
                    string sqlLista = sqlSelect + " " + @from + " " + where + " " + sqlOrder + " " + sqlLimit;
                    lista = ADB.QueryList<T>(sqlLista, parametros);
                }
                trans = new Transaction {Result = lista, RecordsTotal = totalRecords, State = TransactionState.Ok};
            }
            catch (Exception e)
            {
                // Only the message is set here; State keeps its default value.
                trans.Message = e.Message;
            }
            return trans;
        }
        
        /// <summary>
        /// Método para crear una persona a partir de un prospecto.
        /// </summary>
        /// <param name="model">modelo de la persona a registrar, incluye los atributos de persona y empleado</param>
        /// <param name="transaccion">transaccion de datos con o sin transaccion</param>
        /// <returns>transaccion con el id de la persona creada o si el proceso no fue exitoso al menos el mensaje informando que ocurrio un error.</returns>
        public Transaction CrearPersona(dynamic model, dynamic transaccion){
            var trans = new Transaction();
            try
            {
                // MySQL's CONCAT_WS joins the name parts with spaces and skips NULL parts, so
                // ("Ana", null, "Ruiz", "Gil") gives "Ana Ruiz Gil". STR_TO_DATE reads the birth
                // date as day/month/year, so "05/03/1990" means 5 March 1990.
                string sqlCrearPersona = "INSERT INTO ges_personas (Foto, Documento, GenTipoDocumentoId, PrimerNombre, SegundoNombre, PrimerApellido, SegundoApellido, NombreCompleto, GenSexoId, Correo,  FechaNacimiento, GenRHId, GenEstadoCivilId, Direcciones, Telefonos, Celulares) VALUES (@Foto, @Documento, @TipoDocumentoId, @PrimerNombre, @SegundoNombre, @PrimerApellido, @SegundoApellido, CONCAT_WS(' ', @PrimerNombre, @SegundoNombre, @PrimerApellido, @SegundoApellido), @SexoId, @Correo, STR_TO_DATE(@FechaNacimiento, '%d/%m/%Y'), @RHId, @EstadoCivilId, @Direcciones, @Telefonos, @Celulares)";
                // Stores the photo's path, or an empty string when no photo is given.
                object foto = model.Foto != null ? model.Foto.Path : "";

                dynamic personaId = ADB.Insert(sqlCrearPersona, new {Foto = foto, Documento=model.Documento, TipoDocumentoId=model.TipoDocumentoId, PrimerNombre=model.PrimerNombre, SegundoNombre=model.SegundoNombre, PrimerApellido=model.PrimerApellido, SegundoApellido=model.SegundoApellido, SexoId=model.SexoId, Correo=model.Correo, FechaNacimiento=model.FechaNacimiento, RHId=model.RHId, EstadoCivilId=model.EstadoCivilId, Direcciones= model.Direccion, Telefonos=model.Telefono, Celulares=model.Celular},transaccion);
    
                // A non-positive id counts as failure. The caller's transaction is rolled back
                // here, which also undoes any earlier work the caller did in it.
                if (personaId <= 0)
                {
                    ADB.Rollback(transaccion);
                    trans= new Transaction{Message = "No fui posible registrar el empleado como persona en el sistema. Verifique e intente nuevamente", State = TransactionState.Error};
                }
                else { 
                    trans.State = TransactionState.Ok;
                    trans.Result = personaId;
                }                                                   
                
            }
            catch (Exception e)
            {
                // This path does not call Rollback, so handling the caller's transaction after an
                // exception is left to the caller.
                trans.Message = e.Message;
            }
            return trans;
        }
        
    }
}
