/*
 * Links a client to a company in ges_empresas_clientes and offers lookups around that link: a
 * check for an existing client–company pair, a company's clients as text/value options, and the
 * country reached through a client's city. AsociarClienteEmpresa opens one connection and runs
 * both duplicate checks on it before inserting. The checks take that connection as a parameter
 * instead of opening their own. The instance methods report through a Transaction: State is set to
 * Commited only on success, and any exception message goes into Message.
 */
using DAL;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using PPE.Utils;

namespace BL.Gestion
{
    public partial class ClienteBl
    {
        /// <summary>
        /// Asocia una Empresa con un Cliente
        /// </summary>
        /// <param name="model">Modelo enviado desde la capa cliente</param>
        /// <returns>Tipo transacción que permite saber que paso</returns>
        public Transaction AsociarClienteEmpresa(dynamic model)
        {
            Transaction ts = new Transaction();
            //Abriendo conexion con la base de datos
            MySqlConnection db = new MySqlConnection();
            
            try
            {
                // The connection is assigned here so the finally block closes it on every exit,
                // including the two early returns below.
                db = AccesoBaseDatos.AbrirConexion();
                // An already linked pair stops the insert, and the method returns with only
                // Message set and State left untouched.
                if (ExisteAsociacionClienteEmpresa(model.ClienteId, model.EmpresaId, db))
                {
                    ts.Message = "Ya existe la asociación con esta Empresa y Cliente.";
                    return ts;
                }
                // The check gets only the identifier, with no client or company id, so a match on
                // the identifier alone blocks the insert.
                if (ExisteIdentificadorClienteEmpresa(model.Identificador, db))
                {
                    ts.Message = string.Format("Ya existe un registro con el Identificador {0}.", model.Identificador);
                    return ts;
                }
                string sqlstr =
@"
INSERT INTO ges_empresas_clientes (GesClienteId, GesEmpresaId, Identificador)
VALUES (@ClienteId, @EmpresaId, @Identificador)
";                      
            using (MySqlCommand cmd = db.CreateCommand())
            {
                cmd.CommandText = sqlstr;
                cmd.Prepare();                
                
                cmd.Parameters.AddWithValue("@ClienteId", model.ClienteId);
                cmd.Parameters.AddWithValue("@EmpresaId", model.EmpresaId);
                cmd.Parameters.AddWithValue("@Identificador", model.Identificador);
                // Any database error raised here goes to the catch and becomes the returned
                // Message.
                cmd.ExecuteNonQuery();
            }
            ts.State = TransactionState.Commited;
            ts.Message = "";
            } catch (Exception ex)
            {
                ts.Message = ex.Message;
            }
            finally
            {
                // Runs after every path, including early returns and caught exceptions, so the
                // connection opened above is always handed back.
                AccesoBaseDatos.CerrarConexion(db);
            }
            return ts;
        }

        /// <summary>
        /// Verifica si existe la relacion
        /// </summary>
        /// <param name="clienteId">ID del Cliente</param>
        /// <param name="empresaId">ID de la Empresa</param>
        /// <param name="db">Conexión con la base de datos</param>
        /// <returns>True si existe la asociación de lo contrario False</returns>
        public static bool ExisteAsociacionClienteEmpresa(long clienteId, long empresaId, MySqlConnection db = null)
        {
            try
            {
                // Runs on the connection passed by the caller, which must already be open; this
                // method neither opens nor closes it.
                string sqlstr = "SELECT COUNT(*) FROM ges_empresas_clientes WHERE GesClienteId = @ClienteId AND GesEmpresaId = @EmpresaId ";
                int result;
                //Crear comando
                using (MySqlCommand cmd = db.CreateCommand())
                {
                    cmd.CommandText = sqlstr;
                    cmd.Prepare();
                    //Añadir los parámetros                
                    cmd.Parameters.AddWithValue("@ClienteId", clienteId);
                    cmd.Parameters.AddWithValue("@EmpresaId", empresaId);
                    //Ejecutar la consulta
                    result = Convert.ToInt32(cmd.ExecuteScalar());
                }
                // COUNT(*) of matching rows: 0 gives false, and 1 or more gives true.
                return (result > 0);
            }
            catch
            {
                // Errors are rethrown, so a caller such as AsociarClienteEmpresa catches them and
                // turns them into a Transaction message.
                throw;
            }
        }
        
        /// <summary>
        /// Listado de opciones
        /// </summary>
        public Transaction ListarOpcionesClientesPorEmpresa<T>(long idEmpresa)
        {
            Transaction ta = new Transaction();
            // Columns are aliased TEXT and VALUE, so each row pairs a client's legal name with its
            // id as one option.
            string sqlstr = " select gc.NombreLegal as TEXT, gc.id AS VALUE " +
                            "    from ges_empresas_clientes ge " +
                            " JOIN ges_clientes gc ON ge.GesClienteId = gc.Id " +
                            " WHERE GE.GesEmpresaId = @Id";
            try
            {
                var p = new { Id = idEmpresa };
                // Unlike the association methods, this query goes through ADB with an anonymous
                // object whose Id property supplies @Id, and no connection is handled here.
                List<T> res = ADB.QueryList<T>(sqlstr, p);
                ta.State = TransactionState.Commited;
                ta.Result = res;
            }
            catch (Exception ex)
            {
                ta.Message = ex.Message;
            }
            return ta;
        }
        
        /// <summary>
        /// busca la información del pais asociado a un cliente
        /// </summary>
        /// <typeparam name="T">Tipo root seleccionado</typeparam>
        /// <param name="id">id del cliente seleccionado</param>
        /// <returns>Información del pais</returns>
        public Transaction ConsultarPais<T>(long id)
        {
            Transaction ta = new Transaction();

            try
            {
                // Follows client to city, city to department and department to country, and
                // selects only the country Id.
                string sqlstr = "SELECT PP.Id FROM par_ciudades pc "+
                                "JOIN par_deptos pd ON pc.ParDeptoId = pd.Id "+
                                "JOIN par_paises pp ON pd.ParPaisId = pp.Id "+
                                "JOIN ges_clientes gc ON pc.Id = gc.ParCiudadId " +
                                "WHERE gc.Id = @Id";
                var p = new { Id = id };
                T result = ADB.Query<T>(sqlstr, p);

                // When no client matches, the Transaction is returned with neither Result nor
                // State set and no Message.
                if (result == null)
                {
                    return ta;
                }

                ta.Result = result;
                ta.State = TransactionState.Commited;
            }
            catch (Exception ex)
            {
                ta.Message = ex.Message;
            }

            return ta;
        }
          
    }
}
