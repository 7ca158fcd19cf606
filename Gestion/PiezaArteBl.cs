#region

using System;
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;

#endregion

namespace BL.Gestion
{
    /// <summary>
    ///     Implementa la lógica del negocio de las piezas de arte
    /// </summary>
    public class PiezaArteBl
    {
        /// <summary>
        ///     Lista opciones
        /// </summary>
        /// <typeparam name="T">Entidad</typeparam>
        /// <returns>Transacción</returns>
        public Transaction ListarOpciones<T>()
        {
            var resultado = new Transaction();
            try
            {
                // T must have settable Value and Text members, because the query aliases Id and
                // Nombre to those names. Only active pieces (Estado = 1) are listed, sorted by
                // name.
                const string cadenaSql = "SELECT Id AS Value, Nombre AS Text " +
                                         "FROM ges_piezas_artes " +
                                         "WHERE Estado = 1 " +
                                         "ORDER BY ges_piezas_artes.Nombre ASC";
                var lista = ADB.QueryList<T>(cadenaSql, null);
                resultado.Result = lista;
                resultado.State = TransactionState.Ok;
            }
            catch (Exception ex)
            {
                // On failure the message is kept and State is never set to Ok, so callers must
                // check State before reading Result.
                resultado.Message = ex.Message;
            }
            return resultado;
        }

        /// <summary>
        ///     Consulta el costo de una pieza de arte
        /// </summary>
        /// <param name="id">Identificador de la pieza</param>
        /// <returns>El costo de la pieza</returns>
        public static decimal ConsultarCosto(long id)
        {
            var valor = default(decimal);
            try
            {
                // Only an active piece has its cost returned; the Id is passed as a parameter, not
                // concatenated.
                const string cadenaSql = "SELECT Costo FROM ges_piezas_artes WHERE Estado = 1 AND Id = @Id";
                var parametros = new {Id = id};
                valor = ADB.Query<decimal>(cadenaSql, parametros);
            }
            catch (Exception)
            {
                // Errors are rethrown unchanged, so callers see the original exception and stack
                // trace.
                throw;
            }
            return valor;
        }
    }
}
