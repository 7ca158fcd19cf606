using DAL;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Dynamic;

namespace BL.Prueba
{
    public class PruebaOrmBl
    {
        /// <summary>
        /// Metodo en donde se consulta un pais a partir de su ID mediante la utilizacion del metodo ADB.Query
        /// </summary>
        public static void Consultar<T>()
        {
            #region Query

            var query = "SELECT Id, Nombre, Moneda FROM par_paises WHERE Id = @Id";
            // Property names of the anonymous object match the @ placeholders in the query.
            var param = new { Id = 2 };

            var tabla = ADB.Query<T>(query, param);

            #endregion
        }

        public static void ConsultarLista<T>()
        {
            #region QueryList

            var query = "SELECT Id, Nombre, Moneda FROM par_paises";

            // Null is passed because the query has no parameters.
            List<T> tabla = ADB.QueryList<T>(query, null);

            #endregion
        }


        /// <summary>
        /// Metodo en donde se realiza una insercion en la base de datos seleccionada en la cadena de conexion
        /// </summary>

        public static void Insertar()
        {
            #region Insert
            var query = "INSERT INTO par_paises (Nombre, Moneda, SimboloMonetario) VALUES (@Nombre, @Moneda, @SimboloMonetario)";
            var param = new { Nombre = "PruebaORM", Moneda = "$$$", SimboloMonetario = "$$$" };

            var id = ADB.Insert(query, param);
            #endregion
        }

        /// <summary>
        /// Metodo en donde se realizan un Insert y un Update manejadas bajo una transaccion
        /// </summary>
        public static void Transaction()
        {
            #region Transaccion

            //Declaramos una transaccion
            var trx = ADB.GetTransaction();

            // The transaction is obtained before the try, so the catch block always has a
            // transaction to roll back.
            try
            {
                //Realizacion de Insert
                var query1 = "INSERT INTO par_paises (Nombre, Moneda, SimboloMonetario) VALUES (@Nombre, @Moneda, @SimboloMonetario)";
                var param1 = new { Nombre = "PruebaORM1", Moneda = "$$$", SimboloMonetario = "$$$" };

                //agregamos trx como parametro en el query
                var id = ADB.Insert(query1, param1, trx);

                //Realizacion de Update
                var query2 = "UPDATE par_paises SET Nombre = @Nombre WHERE Id = @Id";
                // The Id is the value returned by the insert above, so the update targets the row
                // created in this same transaction.
                var param2 = new { Nombre = "PruebaORM2", Id = id };

                //agregamos trx como parametro en el query
                var row_afecte = ADB.Update(query2, param2, trx);

                // Commit is reached only when both the insert and the update have completed
                // without throwing.
                ADB.Commit(trx); //FIN EXITOSO
            }
            catch (Exception)
            {
                //Si ocurre un error, deshacemos la transacción
                ADB.Rollback(trx);
                // A bare throw rethrows the original exception with its stack trace, so callers
                // still see the failure after the rollback.
                throw;
            }

            #endregion
        }
    }
}
