using System;
using System.Collections.Generic;
using System.Linq;
using MySql.Data.MySqlClient;
using PPE.Utils;
using BL.Gestion;
using DAL;
using BL.General;

namespace BL.Produccion
{
    public partial class PresupuestoItemBl
    {
        
        #region Consultar
        //Consulta que el proveedor Orden Compra Cero
        public Transaction ConsultarItemOrdenCompraFactura<T>(long id, long volumen, RequestDT request)
        {

            //inicializo la respuesta de la transaccion
            Transaction respuestaTransaccion;

            // Creo la conexión
            var conexion = new MySqlConnection();

            // Every query in this method shares one connection, which is opened here and closed
            // only in finally.
            try
            {
                //Abro la Conexion
                conexion = AccesoBaseDatos.AbrirConexion();

                //Query para saber los registros existentes
                var queryCantidadRegistros = "SELECT COUNT(*)";
                var queryFrom = "FROM pro_presupuestos_items ";
                var queryWhere = "WHERE Estado = 1 AND ProPresupuestoOrdenCompraId = @Id ";

                //Capturo el filto en una variable
                string dataToSearchObj = request.search.value;//Valor a buscar

                // The search clause is added only for a non-null value. An empty string still adds
                // it, and with "%%" it then matches every non-null name.
                if (dataToSearchObj != null)
                {
                    //Agrego el filtro de busqueda a la consulta
                    queryWhere+=" AND ( DescripcionInterna LIKE @search )";
                }

                // The count uses the same FROM and WHERE as the listing, so RecordsTotal matches
                // the full filtered set and not just the current page.
                var queryCountRegistros = queryCantidadRegistros + " " + queryFrom + " " + queryWhere + " ";
                long totalRegistros;

                //Lista a retornar
                List<T> listaRetornar = new List<T>();

                using (var cmd = conexion.CreateCommand())
                {
                    cmd.CommandText = queryCountRegistros;
                    cmd.Prepare();

                    //Agrego el valor del filtro
                    cmd.Parameters.AddWithValue("@search", "%" + dataToSearchObj + "%");
                    cmd.Parameters.AddWithValue("@Id", id);


                    //Almaceno el total de registros que arroja la consulta
                    totalRegistros = long.Parse(cmd.ExecuteScalar().ToString());
                }


                //Almacenro la consulta principal
                if (totalRegistros > 0)
                {
                    // Aliases such as ValorImpuestoInterno and Total must match T's property names
                    // for the mapper to fill them.
                    var queryPrincipal = "SELECT Id, DescripcionInterna, Dias, Cantidad, ValorUnitarioInterno, SubTotalInterno, TotalImpuestosInternos as ValorImpuestoInterno, CostoInterno AS Total ";



                    //Creo el limit y el offFSET
                    var length = request.length; //Tamaño de la página
                    var start = request.start; //Valor de inicio
                    // start and length come straight from the paging request. For example, start
                    // 20 and length 10 returns rows 21 to 30 in the order below.
                    var queryLimit = $"LIMIT {length} OFFSET {start}";

                    // Ordering by Id keeps pages stable between requests, so consecutive offsets
                    // neither skip nor repeat rows.
                    var queryOrderBy = "ORDER BY Id ASC";

                    //Creo la consulta general
                    var queryListado = queryPrincipal + " " + queryFrom + " " + queryWhere + " " + queryOrderBy + " " + queryLimit + " ";

                    //Inicializo el comando con la conexion
                    using (var cmd = conexion.CreateCommand())
                    {
                        //Agrego la consulta
                        cmd.CommandText = queryListado;
                        cmd.Prepare();

                        //Agrego el valor del filtro
                        cmd.Parameters.AddWithValue("@search", "%" + dataToSearchObj + "%");
                        cmd.Parameters.AddWithValue("@Id", id);

                        using (var dataReader = cmd.ExecuteReader())
                        {
                            // Rows are mapped onto T by column name, using the aliases given in
                            // the SELECT.
                            listaRetornar = Utils.AutoMapperList<T>(dataReader);


                        }//Fin of using for dataReader

                    }//Fin of using for cmd

                }

                // RecordsTotal is the full filtered count, while Result holds only one page. With
                // a count of 0 the list stays empty and State is still Ok.
                respuestaTransaccion = new Transaction {Result = listaRetornar, 
                    RecordsTotal = totalRegistros, 
                    State = TransactionState.Ok
                };


            }
            catch (Exception e)
            {
                // On any failure only Message is set. Callers should check State rather than
                // expect an empty Result.
                respuestaTransaccion = new Transaction { Message = e.Message};
            }
            finally
            {
                // This runs on success and on failure. The connection is created up front so that
                // it is never null here, even if opening it throws.
                AccesoBaseDatos.CerrarConexion(conexion);
            }

            return respuestaTransaccion;

        }
        //Consulta que el proveedor Orden Compra Cero Y Tiene Presupuesto Item
        public Transaction ConsultarAsociacionOrdenCompraFactura<T>(long id, long volumen, RequestDT request)
        {

            //inicializo la respuesta de la transaccion
            Transaction respuestaTransaccion;

            // Creo la conexión
            var conexion = new MySqlConnection();

            try
            {
                //Abro la Conexion
                conexion = AccesoBaseDatos.AbrirConexion();

                //Query para saber los registros existentes
                var queryCantidadRegistros = "SELECT COUNT(*)";
                var queryFrom = "FROM pro_presupuestos_items ";
                // Only items that point to another item through ProPresupuestoItemId are listed
                // here. Items with a null link are left out.
                var queryWhere = "WHERE Estado = 1 AND ProPresupuestoOrdenCompraId = @Id AND ProPresupuestoItemId IS NOT NULL ";

                //Capturo el filto en una variable
                string dataToSearchObj = request.search.value;//Valor a buscar

                if (dataToSearchObj != null)
                {
                    //Agrego el filtro de busqueda a la consulta
                    queryWhere += " AND ( DescripcionInterna LIKE @search )";
                }

                var queryCountRegistros = queryCantidadRegistros + " " + queryFrom + " " + queryWhere + " ";
                long totalRegistros;

                //Lista a retornar
                List<T> listaRetornar = new List<T>();

                using (var cmd = conexion.CreateCommand())
                {
                    cmd.CommandText = queryCountRegistros;
                    cmd.Prepare();

                    //Agrego el valor del filtro
                    cmd.Parameters.AddWithValue("@search", "%" + dataToSearchObj + "%");
                    cmd.Parameters.AddWithValue("@Id", id);


                    //Almaceno el total de registros que arroja la consulta
                    totalRegistros = long.Parse(cmd.ExecuteScalar().ToString());
                }


                //Almacenro la consulta principal
                if (totalRegistros > 0)
                {
                    // Column aliases differ from ConsultarItemOrdenCompraFactura, so T must use
                    // these names: Descripcion, ValorUnitario, SubTotal, ValorImpuesto.
                    var queryPrincipal = "SELECT Id, DescripcionInterna as Descripcion, Dias, Cantidad, ValorUnitarioInterno as ValorUnitario, SubTotalInterno as  SubTotal, TotalImpuestosInternos as ValorImpuesto, ";

                    //Validacion para cuando requiere volumen
                    if (volumen == 1)
                    {
                        queryPrincipal += "CostoInterno AS Total";
                    }
                    else
                    {
                        queryPrincipal += "CostoInterno AS Total";
                    }



                    //Creo el limit y el offFSET
                    var length = request.length; //Tamaño de la página
                    var start = request.start; //Valor de inicio
                    // Paging works as in the other listings: LIMIT is the page size and OFFSET is
                    // the first row skipped.
                    var queryLimit = $"LIMIT {length} OFFSET {start}";

                    var queryOrderBy = "ORDER BY Id ASC";

                    //Creo la consulta general
                    var queryListado = queryPrincipal + " " + queryFrom + " " + queryWhere + " " + queryOrderBy + " " + queryLimit + " ";

                    //Inicializo el comando con la conexion
                    using (var cmd = conexion.CreateCommand())
                    {
                        //Agrego la consulta
                        cmd.CommandText = queryListado;
                        cmd.Prepare();

                        //Agrego el valor del filtro
                        cmd.Parameters.AddWithValue("@search", "%" + dataToSearchObj + "%");
                        cmd.Parameters.AddWithValue("@Id", id);

                        using (var dataReader = cmd.ExecuteReader())
                        {
                            listaRetornar = Utils.AutoMapperList<T>(dataReader);


                        }//Fin of using for dataReader

                    }//Fin of using for cmd

                }

                // RecordsTotal is the filtered count before paging.
                respuestaTransaccion = new Transaction
                {
                    Result = listaRetornar,
                    RecordsTotal = totalRegistros,
                    State = TransactionState.Ok
                };


            }
            catch (Exception e)
            {
                // On error only the message is returned and State is not set to Ok.
                respuestaTransaccion = new Transaction { Message = e.Message };
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conexion);
            }

            return respuestaTransaccion;

        }
        public Transaction ConsultarItemOrdenCompra<T>(long id, long versionId, RequestDT request)
        {
            //inicializo la respuesta de la transaccion
            Transaction respuestaTransaccion;

            // Creo la conexión
            var conexion = new MySqlConnection();

            try
            {
                //Abro la Conexion
                conexion = AccesoBaseDatos.AbrirConexion();

                // The budget id is looked up from the version before the queries are built. Rows
                // must match the supplier, the budget and the version at the same time.
                var presupuestoId = PresupuestoBl.ConsultarPresupuestoIdPorVersionId(versionId);

                #region Metodos de busqueda

                //Query para saber los registros existentes
                var queryCantidadRegistros = "SELECT COUNT(*)";
                var queryFrom = "FROM pro_presupuestos_items ";
                // The three ids in this WHERE must each have a matching parameter below, for the
                // count and for the listing alike.
                var queryWhere = "WHERE Estado = 1 AND GesProveedorId = @Id AND ProPresupuestoId = @ProPresupuestoId AND ProVersionPresupuestoId = @versionId ";

                //Capturo el filto en una variable
                string dataToSearchObj = request.search.value;//Valor a buscar

                if (dataToSearchObj != null)
                {
                    //Agrego el filtro de busqueda a la consulta
                    queryWhere += " AND ( NombreItem LIKE @search )";
                }

                var queryCountRegistros = queryCantidadRegistros + " " + queryFrom + " " + queryWhere + " ";
                long totalRegistros;

                //Lista a retornar
                List<T> listaRetornar = new List<T>();

                using (var cmd = conexion.CreateCommand())
                {
                    cmd.CommandText = queryCountRegistros;
                    cmd.Prepare();

                    //Agrego el valor del filtro
                    cmd.Parameters.AddWithValue("@search", "%" + dataToSearchObj + "%");
                    cmd.Parameters.AddWithValue("@Id", id);
                    cmd.Parameters.AddWithValue("@versionId", versionId);
                    cmd.Parameters.AddWithValue("@ProPresupuestoId", presupuestoId);


                    //Almaceno el total de registros que arroja la consulta
                    totalRegistros = long.Parse(cmd.ExecuteScalar().ToString());
                }


                //Almacenro la consulta principal
                if (totalRegistros > 0)
                {
                    // OrdenCompraId is null for items not yet tied to a purchase order, so T's
                    // property must accept null.
                    var queryPrincipal =
                        "SELECT Id, CantidadAsociado, GrupoItem, NombreItem, Dias, Cantidad, ValorUnitarioInterno, CostoInterno, ParImpuestoId AS ImpuestoInternoId, ProPresupuestoOrdenCompraId AS OrdenCompraId ";



                    //Creo el limit y el offFSET
                    var length = request.length; //Tamaño de la página
                    var start = request.start; //Valor de inicio
                    var queryLimit = $"LIMIT {length} OFFSET {start}";

                    var queryOrderBy = "ORDER BY Id ASC";

                    //Creo la consulta general
                    var queryListado = queryPrincipal + " " + queryFrom + " " + queryWhere + " " + queryOrderBy + " " +
                                       queryLimit + " ";

                    //Inicializo el comando con la conexion
                    using (var cmd = conexion.CreateCommand())
                    {
                        //Agrego la consulta
                        cmd.CommandText = queryListado;
                        cmd.Prepare();

                        //Agrego el valor del filtro
                        cmd.Parameters.AddWithValue("@search", "%" + dataToSearchObj + "%");
                        cmd.Parameters.AddWithValue("@Id", id);
                        cmd.Parameters.AddWithValue("@versionId", versionId);
                        cmd.Parameters.AddWithValue("@ProPresupuestoId", presupuestoId);

                        using (var dataReader = cmd.ExecuteReader())
                        {
                            listaRetornar = Utils.AutoMapperList<T>(dataReader);


                        }//Fin of using for dataReader

                    }//Fin of using for cmd

                }

                #endregion

                // One extra COUNT runs per item on the returned page, on the same open connection,
                // so a page of 10 items costs 10 more round trips. An empty page runs none.
                foreach (var item in listaRetornar)
                {
                    var listaQuery = "SELECT COUNT(*)";
                    var from = "FROM pro_presupuestos_asociados ";
                    var where =
                        "WHERE Estado = 1 AND GesProveedorId = @Id AND ProPresupuestoItemId = @ProPresupuestoItemId ";

                    //Creo la consulta
                    var queryUnitario = listaQuery + " " + from + " " + where + " ";

                    long totalRegistrosUnitarios;
                    // T must expose a public property named exactly "Id". If it does not,
                    // GetProperty returns null, the call throws, and the catch below turns that
                    // into a Transaction that carries only the message.
                    var itemId = item.GetType().GetProperty("Id").GetValue(item, null);
                    //Inicializo el comando con la conexion
                    using (var cmd = conexion.CreateCommand())
                    {
                        //Agrego la consulta
                        cmd.CommandText = queryUnitario;
                        cmd.Prepare();

                        //Agrego el valor del filtro
                        cmd.Parameters.AddWithValue("@search", "%" + dataToSearchObj + "%");
                        // Here @Id is the supplier id passed in by the caller, not the item id. It
                        // counts supplier links for this supplier only, on each item in turn.
                        cmd.Parameters.AddWithValue("@Id", id);
                        cmd.Parameters.AddWithValue("@ProPresupuestoItemId",
                            itemId);


                        //Almaceno el total de registros que arroja la consulta
                        totalRegistrosUnitarios = Convert.ToInt64(cmd.ExecuteScalar());

                    }//Fin of using for cmd

                    //Almaceno la cantidad que se ha pedido en ese presupuesto para esta orden de compra
                    item.GetType().GetProperty("CantidadAsociadoProveedor").SetValue(item, totalRegistrosUnitarios, null);

                }//Fin of foreach



                // RecordsTotal counts all matching items, while Result holds only the current page
                // with its per-item supplier counts filled in.
                respuestaTransaccion = new Transaction
                {
                    Result = listaRetornar,
                    RecordsTotal = totalRegistros,
                    State = TransactionState.Ok
                };


            }
            catch (Exception e)
            {
                respuestaTransaccion = new Transaction { Message = e.Message };
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conexion);
            }

            return respuestaTransaccion;

        }

        public Transaction ConsultarItemOrdenProduccion<T>(long id, long versionId, RequestDT request)
        {

            //inicializo la respuesta de la transaccion
            Transaction respuestaTransaccion;

            // Creo la conexión
            var conexion = new MySqlConnection();

            try
            {
                //Abro la Conexion
                conexion = AccesoBaseDatos.AbrirConexion();

                // The budget id comes from the version id, and all three filters must hold
                // together for a row to count.
                var presupuestoId = PresupuestoBl.ConsultarPresupuestoIdPorVersionId(versionId);

                //Query para saber los registros existentes
                var queryCantidadRegistros = "SELECT COUNT(*)";
                var queryFrom = "FROM pro_presupuestos_items ";
                var queryWhere = "WHERE Estado = 1 AND GesProveedorId = @Id AND ProPresupuestoId = @ProPresupuestoId AND ProVersionPresupuestoId = @versionId ";

                //Capturo el filto en una variable
                string dataToSearchObj = request.search.value;//Valor a buscar

                if (dataToSearchObj != null)
                {
                    //Agrego el filtro de busqueda a la consulta
                    queryWhere += " AND ( NombreItem LIKE @search )";
                }

                var queryCountRegistros = queryCantidadRegistros + " " + queryFrom + " " + queryWhere + " ";
                long totalRegistros;

                //Lista a retornar
                List<T> listaRetornar = new List<T>();

                using (var cmd = conexion.CreateCommand())
                {
                    cmd.CommandText = queryCountRegistros;
                    cmd.Prepare();

                    //Agrego el valor del filtro
                    cmd.Parameters.AddWithValue("@search", "%" + dataToSearchObj + "%");
                    cmd.Parameters.AddWithValue("@Id", id);
                    cmd.Parameters.AddWithValue("@versionId", versionId);
                    cmd.Parameters.AddWithValue("@ProPresupuestoId", presupuestoId);


                    //Almaceno el total de registros que arroja la consulta
                    totalRegistros = long.Parse(cmd.ExecuteScalar().ToString());
                }


                //Almacenro la consulta principal
                if (totalRegistros > 0)
                {
                    // OrdenCompraId and OrdenProduccionId can each be null, so the matching
                    // properties on T must be nullable.
                    var queryPrincipal = "SELECT Id, CantidadAsociado, GrupoItem, NombreItem, Dias, Cantidad, ValorUnitarioInterno, CostoInterno, ParImpuestoId AS ImpuestoInternoId, ProPresupuestoOrdenCompraId AS OrdenCompraId, ProPresupuestoOrdenProduccionId AS OrdenProduccionId ";

                    

                    //Creo el limit y el offFSET
                    var length = request.length; //Tamaño de la página
                    var start = request.start; //Valor de inicio
                    var queryLimit = $"LIMIT {length} OFFSET {start}";

                    var queryOrderBy = "ORDER BY Id ASC";

                    //Creo la consulta general
                    var queryListado = queryPrincipal + " " + queryFrom + " " + queryWhere + " " + queryOrderBy + " " + queryLimit + " ";

                    //Inicializo el comando con la conexion
                    using (var cmd = conexion.CreateCommand())
                    {
                        //Agrego la consulta
                        cmd.CommandText = queryListado;
                        cmd.Prepare();

                        //Agrego el valor del filtro
                        cmd.Parameters.AddWithValue("@search", "%" + dataToSearchObj + "%");
                        cmd.Parameters.AddWithValue("@Id", id);
                        cmd.Parameters.AddWithValue("@versionId", versionId);
                        cmd.Parameters.AddWithValue("@ProPresupuestoId", presupuestoId);

                        using (var dataReader = cmd.ExecuteReader())
                        {
                            listaRetornar = Utils.AutoMapperList<T>(dataReader);


                        }//Fin of using for dataReader

                    }//Fin of using for cmd

                    // Unlike ConsultarItemOrdenCompra, this per-item count sits inside the
                    // totalRegistros > 0 branch. When there are no rows it is skipped along with
                    // the listing.
                    foreach (var item in listaRetornar)
                    {
                        var listaQuery = "SELECT COUNT(*)";
                        var from = "FROM pro_presupuestos_asociados ";
                        var where = "WHERE Estado = 1 AND GesProveedorId = @Id AND ProPresupuestoItemId = @ProPresupuestoItemId ";

                        //Creo la consulta
                        var queryUnitario = listaQuery + " " + from + " " + where + " ";

                        long totalRegistrosUnitarios;

                        //Inicializo el comando con la conexion
                        using (var cmd = conexion.CreateCommand())
                        {
                            //Agrego la consulta
                            cmd.CommandText = queryUnitario;
                            cmd.Prepare();

                            //Agrego el valor del filtro
                            cmd.Parameters.AddWithValue("@search", "%" + dataToSearchObj + "%");
                            cmd.Parameters.AddWithValue("@Id", id);
                            // Same rule as above: T needs a public "Id" property, and
                            // CantidadAsociadoProveedor must be a long, or the whole call ends in
                            // the catch.
                            cmd.Parameters.AddWithValue("@ProPresupuestoItemId", item.GetType().GetProperty("Id").GetValue(item, null));


                            //Almaceno el total de registros que arroja la consulta
                            totalRegistrosUnitarios = long.Parse(cmd.ExecuteScalar().ToString());

                        }//Fin of using for cmd

                        //Almaceno la cantidad que se ha pedido en ese presupuesto para esta orden de compra
                        item.GetType().GetProperty("CantidadAsociadoProveedor").SetValue(item, totalRegistrosUnitarios, null);

                    }//Fin of foreach     

                }

                respuestaTransaccion = new Transaction
                {
                    Result = listaRetornar,
                    RecordsTotal = totalRegistros,
                    State = TransactionState.Ok
                };


            }
            catch (Exception e)
            {
                respuestaTransaccion = new Transaction { Message = e.Message };
            }
            finally
            {
                AccesoBaseDatos.CerrarConexion(conexion);
            }

            return respuestaTransaccion;

        }
     
        /// <summary>
        /// Consultar el mayor numero de orden de un item de un presupuesto
        /// </summary>
        /// <param name="presupuestoId"></param>
        /// <param name="presupuestoVersionId"></param>
        /// <returns></returns>
        public static int ConsultarMaximoOrdenDeItemPorPresupuesto(long presupuestoId, long presupuestoVersionId)
        {
            int orden;

            try
            {
                // Only active items (Estado = 1) take part, so removed items do not raise the
                // maximum.
                var query = "SELECT MAX(Orden) FROM pro_presupuestos_items WHERE ProPresupuestoId = @PresupuestoId AND ProPresupuestoVersionId = @PresupuestoVersionId AND Estado = 1 LIMIT 1";
                var parametros = new
                {
                    PresupuestoId = presupuestoId,
                    PresupuestoVersionId = presupuestoVersionId
                };

                // MAX over no matching rows returns NULL, which becomes 0 here. An empty budget
                // version therefore reports 0 as its highest order.
                orden = ADB.Query<int?>(query, parametros) ?? 0;

            }
            catch (Exception)
            {
                // Errors are rethrown unchanged to the caller. These static helpers do not wrap
                // them in a Transaction the way the listing methods do.
                throw;
            }


            return orden;
        }
        /// <summary>
        /// Consulta el estado de un item de un presupuesto
        /// </summary>
        /// <param name="itemId"></param>
        /// <returns></returns>
        public static bool ConsultarEstadoItem(long itemId)
        {
            bool estado;

            try
            {
                // Estado is not filtered here, so inactive items are found as well. Their Estado
                // maps to false.
                var query = "SELECT Estado FROM pro_presupuestos_items WHERE Id = @ItemId LIMIT 1";
                var parametros = new
                {
                    ItemId = itemId
                };

                // The Estado column is read as a bool, so any nonzero value means active.
                estado = ADB.Query<bool>(query, parametros);


            }
            catch (Exception)
            {
                throw;
            }


            return estado;
        }
        /// <summary>
        /// COnsulta si un item de presupuesto existe dentro de un presupuesto y version del mismo
        /// </summary>
        /// <param name="itemId"></param>
        /// <param name="presupuestoId"></param>
        /// <param name="presupuestoVersionId"></param>
        /// <returns></returns>
        public static bool ValidarItemPerteneceAPresupuesto(long itemId, long presupuestoId, long presupuestoVersionId)
        {
            bool existe;

            try
            {
                // COUNT always returns one row, so existe is false, not an error, when the item is
                // missing, inactive, or belongs to another budget or version.
                var query = "SELECT COUNT(*) AS Total FROM pro_presupuestos_items WHERE Id = @ItemId AND ProPresupuestoId = @PresupuestoId AND ProPresupuestoVersionId = @PresupuestoVersionId AND Estado = 1 LIMIT 1";
                var parametros = new
                {
                    ItemId = itemId,
                    PresupuestoId = presupuestoId,
                    PresupuestoVersionId = presupuestoVersionId
                };

                existe = ADB.Query<int>(query, parametros) > 0;

            }
            catch (Exception)
            {
                throw;
            }


            return existe;
        }
        /// <summary>
        /// Valida si el item de un presupuesto se encuentra asociado a una orden de compra
        /// </summary>
        /// <param name="itemId"></param>
        /// <returns></returns>
        public static bool ValidarItemTieneAsociadaOrdenCompra(long itemId)
        {
            bool existe;

            try
            {
                var query = "SELECT ProPresupuestoOrdenCompraId AS OrdenCompraId FROM pro_presupuestos_items WHERE Id = @ItemId LIMIT 1";
                var parametros = new
                {
                    ItemId = itemId
                };

                //La validación de campo se hace en base a si un campo es nullabe
                existe = ADB.Query<long?>(query, parametros) != null;


            }
            catch (Exception)
            {
                throw;
            }


            return existe;
        }
        /// <summary>
        /// Valida si el item de un presupuesto se encuentra asociado a una orden de produccion
        /// </summary>
        /// <param name="itemId"></param>
        /// <returns></returns>
        public static bool ValidarItemTieneAsociadaOrdenProduccion(long itemId)
        {
            bool existe;

            try
            {
                var query = "SELECT ProPresupuestoOrdenProduccionId AS ordenProduccionId FROM pro_presupuestos_items WHERE Id = @ItemId LIMIT 1";
                var parametros = new
                {
                    ItemId = itemId
                };

                //La validación de campo se hace en base a si un campo es nullabe
                existe = ADB.Query<long?>(query, parametros) != null;


            }
            catch (Exception)
            {
                throw;
            }


            return existe;
        }
        /// <summary>
        /// Recupera el numero de orden de un item dentro de un presupuesto
        /// </summary>
        /// <param name="itemId"></param>
        /// <returns></returns>
        public static int ConsultarOrden(long itemId)
        {
            int orden;

            try
            {
                // Estado is not filtered, so this returns the order of inactive items too.
                var query = "SELECT Orden FROM pro_presupuestos_items WHERE Id = @Id LIMIT 1";
                var parametros = new
                {
                    Id = itemId
                };

                orden = ADB.Query<int>(query, parametros);


            }
            catch (Exception)
            {
                throw;
            }


            return orden;
        }
        /// <summary>
        /// Retorna el valor mas alto de orden de un grupo
        /// </summary>
        /// <param name="grupo"></param>
        /// <param name="presupuestoId"></param>
        /// <param name="presupuestoVersionId"></param>
        /// <returns></returns>
        public static int ConsultarMayorOrdenPorGrupo(string grupo, long presupuestoId, long presupuestoVersionId)
        {
            int orden;

            try
            {
                // Unlike ConsultarMaximoOrdenDeItemPorPresupuesto, this reads into a non-nullable
                // int with no ?? fallback. A group with no active items yields a NULL MAX.
                var query = "SELECT MAX(Orden) AS Orden FROM pro_presupuestos_items WHERE ProPresupuestoId = @PresupuestoId AND ProPresupuestoVersionId = @PresupuestoVersionId AND Grupo = @Grupo AND Estado = 1 LIMIT 1";
                var parametros = new
                {
                    Grupo = grupo,
                    PresupuestoId = presupuestoId,
                    PresupuestoVersionId = presupuestoVersionId
                };

                // The result is read as a plain int.
                orden = ADB.Query<int>(query, parametros);


            }
            catch (Exception)
            {
                throw;
            }


            return orden;
        }
        /// <summary>
        /// Consulta la cantidad de items de un presupuesto por un grupo
        /// </summary>
        /// <param name="presupuestoId"></param>
        /// <param name="presupuestoVersionId"></param>
        /// <param name="grupo"></param>
        /// <returns></returns>
        public static int ConsultarCantidadItemPorGrupo(long presupuestoId, long presupuestoVersionId, string grupo)
        {
            int cantidad;

            try
            {
                // Only active items of this exact group, budget and version are counted. A group
                // that does not exist gives 0.
                var query = "SELECT COUNT(*) FROM pro_presupuestos_items WHERE ProPresupuestoId = @PresupuestoId AND ProPresupuestoVersionId = @PresupuestoVersionId AND Grupo = @Grupo AND Estado = 1";
                var parametros = new
                {
                    PresupuestoId = presupuestoId,
                    PresupuestoVersionId = presupuestoVersionId,
                    Grupo = grupo
                };

                cantidad = ADB.Query<int>(query, parametros);


            }
            catch (Exception)
            {
                throw;
            }


            return cantidad;
        }
        /// <summary>
        /// Consulta el grupo de un item de presupesto
        /// </summary>
        /// <param name="itemId"></param>
        /// <returns></returns>
        public static string ConsultarGrupo(long itemId)
        {
            string grupo;

            try
            {
                // Only active items are matched, so an inactive or missing item finds no row.
                var query = "SELECT Grupo FROM pro_presupuestos_items WHERE Id = @Id AND Estado = 1";
                var parametros = new
                {
                    Id = itemId
                };

                grupo = ADB.Query<string>(query, parametros);


            }
            catch (Exception)
            {
                throw;
            }


            return grupo;
        }
        #endregion

        

    }
}
