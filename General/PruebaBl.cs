/*
 * Saves a model to the Template folder through AccesoArchivos and reads it back by id, reporting
 * each outcome through a Transaction. Neither file method rethrows: exception text goes to
 * Message, and State is set to Ok only when the storage call gives back a usable value.
 */
using System;
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;

namespace BL.General
{
    public class PruebaBl
    {
        public PruebaBl()
        {

        }
        public Transaction CrearFile(dynamic model)
        {
            Transaction tr = new Transaction();
            try
            {
                long? insert = AccesoArchivos.GuardarArchivo(AccesoArchivos.Carpeta.Template, model);
                // A null id from GuardarArchivo counts as not saved: no exception is raised, but
                // State is not set to Ok and Message stays unset.
                if (insert.HasValue)
                {
                    tr.Message = "Archivo guardado correctamente.";
                    tr.State = TransactionState.Ok;
                }
            }
            catch (Exception e)
            {
                tr.Message = e.Message;
            }
            return tr;
        }

        public Transaction ConsultarFile<T>(long id)
        {
            Transaction tr = new Transaction();
            try
            {
                var result = AccesoArchivos.ConsultarArchivo<T>(AccesoArchivos.Carpeta.Template, id);
                // A null result leaves both Result and State untouched, so callers must check
                // State rather than expect an error message.
                if (result != null)
                {
                    tr.Result = result;
                    tr.State = TransactionState.Ok;
                }
            }
            catch (Exception e)
            {
                tr.Message = e.Message;
            }
            return tr;
        }

        public Transaction Crear(dynamic model)
        {
            Transaction tr = new Transaction();
            MySqlConnection cn = new MySqlConnection();
            try
            {
                cn = AccesoBaseDatos.AbrirConexion();
            }
            catch (Exception e)
            {
                tr.Message = e.Message;
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(cn);
            }
            return tr;
        }


    }
}
