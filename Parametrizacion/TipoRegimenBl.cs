/*
 * Reads and writes regime-type rows in par_tipos_regimen through the ADB helper, and wraps each
 * outcome in a Transaction with a result, a state and a message. Listar pages a name search and
 * Consultar loads one row by Id. Crear and Editar first call ExisteNombreTipoRegimen, so a name
 * already held by an active row is refused. Crear stamps each row with the user, IP address and
 * user agent from the session given to the constructor. Errors are caught and returned as the
 * Transaction message, except in the name check, which lets them reach its caller.
 */
using DAL;
using PPE.Utils;
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;

namespace BL.Parametrizacion {
  public class TipoRegimenBl {
    /// <summary>
    /// Supplies Id, IpAddress and UserAgent for Crear's audit columns; with a null session that
    /// member access throws, and Crear returns only the error message.
    /// </summary>
    private dynamic _sesion;

    public TipoRegimenBl(dynamic sesion = null) {
      _sesion = sesion;
    }

    /// <summary>
    /// Puts the number of matches in RecordsTotal and, if there are any, one ordered page of rows
    /// in Result; both queries share the same FROM and WHERE text, so the total matches the filter.
    /// </summary>
    public Transaction Listar<T>(RequestDT request) {
      Transaction response = new Transaction();
      try {
        string count_query = @"SELECT COUNT(*) ";
        string query_body = @" FROM par_tipos_regimen ptr ";
        string filter = @" WHERE ptr.Nombre LIKE @Search";

        string query = count_query + query_body + filter;
        int recordsTotal;
        List<T> tipoRegimen = new List<T>();

        // Wrapping the search text in % makes LIKE match it anywhere in the name.
        var parametros = new { Search = "%" + request.search.value + "%" };
        recordsTotal = ADB.Query<int>(query, parametros);

        // When nothing matches, the page query is skipped and Result is an empty list with a total
        // of zero.
        if (recordsTotal > 0)
        {
          // Estado comes back as text: 1 gives Activado, 0 gives Desactivado, and any other value
          // gives NULL.
          string select_query = @" SELECT ptr.Id, ptr.Nombre, CASE Estado WHEN 1 THEN 'Activado' WHEN 0 THEN 'Desactivado' END AS Estado ";
          string request_limit = request.SqlLimit;


          string query_order = @" ORDER BY ptr.Nombre ASC ";

          // The limit clause comes after ORDER BY, so paging applies to the sorted rows.
          string query_finish = select_query + " " + query_body + " " + filter + query_order + request_limit;

          tipoRegimen = ADB.QueryList<T>(query_finish, parametros);
        }

        response = new Transaction {
          Result = tipoRegimen,
          RecordsTotal = recordsTotal,
          State = TransactionState.Ok
        };
      }
      catch (Exception ex) {
        // On failure State is not set to Ok and Result is not set; only Message reports the error.
        response.Message = ex.Message;
      }

      return response;
    }

    public Transaction Consultar<T>(long id) {
      Transaction oT = new Transaction();

      try {
        // LIMIT 1 means at most one row is mapped to T.
        string query = @"SELECT Id, Nombre, Estado FROM par_tipos_regimen WHERE Id = @Id LIMIT 1";
        var parametros = new {
          Id = id
        };

        var TipoRegimen = ADB.Query<T>(query, parametros);

        oT = new Transaction {
          Result = TipoRegimen,
          State = TransactionState.Ok
        };
      }
      catch (Exception ex) {
        oT.Message = ex.Message;
      }

      return oT;
    }

    public Transaction Crear(dynamic model) {
      Transaction oT = new Transaction();
      try {
        // Only active rows count as duplicates, so the name of an inactive row may be reused.
        if (ExisteNombreTipoRegimen(model.Nombre)) {
          oT.Message = "Ya existe un tipo de regimen con ese nombre. Verifique e intente nuevamente.";
          return oT;
        }

        string query = @" INSERT INTO par_tipos_regimen 
                                            (Nombre, 
                                            UsuarioId, 
                                            IpAddress, 
                                            UserAgent) 
                                VALUES 
                                            (@Nombre,  
                                            @Usuario,
                                            @IpAddress,
                                            @UserAgent ) ";
        // Estado is not inserted, so new rows take the column's default.
        var parametros = new {
          Nombre = model.Nombre,
          Usuario = _sesion.Id,
          IpAddress = _sesion.IpAddress,
          UserAgent = _sesion.UserAgent
        };


        long? id = ADB.Insert(query, parametros);

        if (id < 0) {
          oT.State = TransactionState.Warning;
          oT.Message = "No fue posible crear el tipo de regimen. Intente nuevamente.";
          return oT;
        }
        oT = new Transaction {
          Result = id,
          State = TransactionState.Ok,
          Message = "Creación tipo de regimen exitoso."
        };
      }
      catch (Exception ex) {
        oT.Message = ex.Message;
      }
      return oT;
    }

    public bool ExisteNombreTipoRegimen(string nombre, long? id = null) {
      bool retorno = false;
      try {
        string query = "";
        if (id == null) {
          query = "SELECT COUNT(1) FROM par_tipos_regimen WHERE Nombre = @Nombre and Estado = 1 ";
        }
        else {
          query = "SELECT COUNT(1) FROM par_tipos_regimen WHERE Nombre = @Nombre and Estado = 1 and Id <> @Id";
        }
        var parameters = new {
          Nombre = nombre,
          Id = id
        };
        int count = ADB.Query<int>(query, parameters);

        retorno = count > 0;
      }
      catch (Exception) {
        throw;
      }
      return retorno;
    }

    public Transaction Editar(dynamic model) {
      Transaction oT = new Transaction();
      try {
        // Passing the row's own Id leaves it out of the check, so saving the same name again is
        // allowed.
        if (ExisteNombreTipoRegimen(model.Nombre, model.Id)) {
          oT.Message = "Ya existe un tipo de regimen con ese nombre. Verifique e intente nuevamente.";
          return oT;
        }

        var parametros = new {
          Id = model.Id,
          Nombre = model.Nombre,
          Estado = model.Estado
        };

        string queryestado = "SELECT t.Estado FROM par_tipos_regimen t WHERE t.Id = @Id ";
        // Reads the state stored before this update.
        int  Estado = ADB.Query<int>(queryestado, parametros);
        // When the stored row is inactive, the name is checked again against all active rows
        // without excluding this Id, before the update can change Estado.
        if (Estado == 0)
        {
          if (ExisteNombreTipoRegimen(model.Nombre))
          {
            oT.Message = "Ya existe un tipo de regimen con ese nombre. Verifique e intente nuevamente.";
            return oT;
          }
        }

        string query = @" UPDATE par_tipos_regimen 
                                SET Nombre = @Nombre,
                                  Estado = @Estado
                                WHERE Id = @Id";

        int result = ADB.Update(query, parametros);
        if (result < 0
          ) {
          oT.State = TransactionState.Warning;
          oT.Message = "No fue posible actualizar el tipo de regimen. Intente nuevamente.";
          return oT;
        }
        // On success the value returned by ADB.Update becomes Result.
        oT = new Transaction {
          Result = result,
          State = TransactionState.Ok,
          Message = "Edición tipo de regimen exitoso."
        };

      }
      catch (Exception ex) {
        oT.Message = ex.Message;
      }

      return oT;
    }

    /// <summary>
    /// Returns Value and Text pairs for the active rows of gen_tipos_regimen, with no filter or
    /// paging.
    /// </summary>
    public Transaction ListarOpciones<T>() {

      Transaction oT = new Transaction();

      string query = @"SELECT ID AS Value, NOMBRE as TEXT FROM gen_tipos_regimen WHERE ESTADO = 1";

      try {
        oT.Result = ADB.QueryList<T>(query);

        oT.State = TransactionState.Ok;

      }
      catch (Exception ex) {
        oT.Message = ex.Message;
      }
      return oT;
    }
  }
}
