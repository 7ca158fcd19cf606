/*
 * Lists, looks up, creates and updates rows of the par_tipos_reserva table, and wraps each outcome
 * in a Transaction whose Message holds either a result text or a caught exception's message.
 * Listar pages through rows filtered by name, and Consultar reads one row by Id. Crear and Editar
 * both call ExisteNombreTipoReserva before writing, so a name already held by an active row
 * (Estado = 1) blocks the write. Crear reads the user Id, IP address and user agent from the
 * session given to the constructor, so it needs a non-null session.
 */
using DAL;
using PPE.Utils;
using System;
using System.Collections.Generic;

namespace BL.Parametrizacion
{
    public class TipoReservaBl
    {
        /// <summary>
        /// Held as dynamic, so Id, IpAddress and UserAgent are resolved only at run time, when
        /// Crear reads them.
        /// </summary>
        private dynamic _sesion;

        public TipoReservaBl(object sesion = null)
        {
            _sesion = sesion;
        }

        /// <summary>
        /// Runs a count query first and fetches the page only when that count is positive.
        /// RecordsTotal carries the filtered count, not the size of the whole table.
        /// </summary>
        public Transaction Listar<T>(RequestDT request)
        {
            var ts = new Transaction();
            try
            {
                var sql = @"SELECT COUNT(*) ";
                var sqlWhere = @" FROM par_tipos_reserva prt ";
                var wherel = " WHERE prt.Nombre LIKE @Search";
                // The search text is wrapped in % on both sides. For example, "sal" becomes
                // "%sal%", and an empty search matches every non-null Nombre.
                var search = request.search.value;

                var countTotal = sql + sqlWhere + wherel;

                // When the count is zero, Result stays this empty List<T> instead of null.
                dynamic lista = new List<T>();

                int recordCount = ADB.Query<int>(countTotal, new { Search = "%" + search + "%" });
                if (recordCount > 0)
                {
                    // The CASE maps Estado 1 and 0 to labels; any other value comes back as NULL.
                    var sqlPrinc = @" SELECT prt.Id, prt.Nombre, CASE Estado WHEN 1 THEN 'Activado' WHEN 0 THEN 'Desactivado' END AS Estado ";
                    // SqlLimit is appended verbatim after ORDER BY, so it must already be a
                    // complete clause.
                    var limits = request.SqlLimit;
                    var order = " ORDER BY prt.Nombre ASC ";
                    var foundCount = sqlPrinc + @" " + sqlWhere + " " + wherel + order + limits;

                    lista = ADB.QueryList<T>(foundCount, new { Search = "%" + search + "%" });
                }

                ts = new Transaction
                {
                    Result = lista,
                    RecordsTotal = recordCount,
                    State = TransactionState.Ok
                };
            }
            catch (Exception ex)
            {
                // On failure only Message is set; State keeps whatever default Transaction gives
                // it.
                ts.Message = ex.Message;
            }
            return ts;
        }
        public Transaction Consultar<T>(long id)
        {
            var ts = new Transaction();
            try
            {
                // LIMIT 1 guarantees at most one row for the mapping to T.
                var sql = @"SELECT Id, Nombre, Estado FROM par_tipos_reserva WHERE Id = @Id LIMIT 1";

                T model = ADB.Query<T>(sql, new { Id = id });

                ts = new Transaction
                {
                    Result = model,
                    State = TransactionState.Ok
                };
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
                // With no id, every active row is checked, so an inactive row with the same name
                // does not block creation.
                if (ExisteNombreTipoReserva(model.Nombre))
                {
                    ts.Message = "Ya existe un tipo de reserva con ese nombre. Verifique e intente nuevamente.";
                    return ts;
                }

                // Estado is not inserted, so a new row takes the table's default for it.
                var sql = @" INSERT INTO par_tipos_reserva 
                        (Nombre, UsuarioId, IpAddress, UserAgent) 
                        VALUES 
                        (@Nombre,  @Usuario, @IpAddress, @UserAgent ) ";

                var parametros = new
                {
                    Nombre = model.Nombre,
                    Usuario = _sesion.Id,
                    IpAddress = _sesion.IpAddress,
                    UserAgent = _sesion.UserAgent
                };

                var id = ADB.Insert(sql, parametros);

                // Only a negative value from ADB.Insert is treated as failure; zero passes as
                // success.
                if (id < 0)
                {
                    ts.State = TransactionState.NoRecords;
                    ts.Message = "No fue posible crear el tipo de reserva. Intente nuevamente.";
                    return ts;
                }

                ts = new Transaction
                {
                    Result = id,
                    State = TransactionState.Ok,
                    Message = "Creación tipo de reserva exitoso."
                };
            }
            catch (Exception ex)
            {
                ts.Message = ex.Message;
            }
            return ts;
        }


        /// <summary>
        /// Counts active rows (Estado = 1) with exactly this name. When id is given, that row is
        /// excluded, so an edit that keeps its own name is not a conflict. Exceptions are rethrown,
        /// and Crear and Editar turn them into Message.
        /// </summary>
        public bool ExisteNombreTipoReserva(string nombre, long? id = null)
        {

            var Existe = false;
            try
            {
                var sql = "";
                if (!id.HasValue)
                {
                    sql = @"SELECT COUNT(1) FROM par_tipos_reserva WHERE Nombre = @Nombre and Estado = 1 ";
                }
                else
                {
                    sql = @"SELECT COUNT(1) FROM par_tipos_reserva WHERE Nombre = @Nombre and Estado = 1 and Id <> @Id";
                }

                var parametros = new { Nombre = nombre, Id = id };

                var conteo = ADB.Query<int>(sql, parametros);

                Existe = conteo > 0;

            }
            catch (Exception)
            {

                throw;
            }
            return Existe;

        }

        public Transaction Editar(dynamic model)
        {
            Transaction ts = new Transaction();
            try
            {
                // model.Id is passed as the id, which excludes the row being edited from the name
                // check.
                if (ExisteNombreTipoReserva(model.Nombre, model.Id))
                {
                    ts.Message = "Ya existe un tipo de reserva con ese nombre. Verifique e intente nuevamente.";
                    return ts;
                }

                var parametros = new
                {
                    Id = model.Id,
                    Nombre = model.Nombre,
                    Estado = model.Estado
                };


                var sql = @"SELECT t.Estado FROM par_tipos_reserva t WHERE t.Id = @Id ";

                // Reads the Estado stored before the update, not the Estado in model.
                var estadoActual = ADB.Query<int>(sql, parametros);

                // For a row currently stored inactive, the name is checked again without excluding
                // any Id.
                if (estadoActual == 0)
                {
                    if (ExisteNombreTipoReserva(model.Nombre))
                    {
                        ts.Message = "Ya existe un tipo de reserva con ese nombre. Verifique e intente nuevamente.";
                        return ts;
                    }
                }


                sql = @" UPDATE par_tipos_reserva 
                          SET Nombre = @Nombre,  
                          Estado = @Estado
                          WHERE Id = @Id";

                // Nombre and Estado are overwritten together. As in Crear, only a negative result
                // is treated as failure.
                var id = ADB.Update(sql, parametros);

                if (id < 0)
                {
                    ts.State = TransactionState.NoRecords;
                    ts.Message = "No fue posible actualizar el tipo de reserva. Intente nuevamente.";
                    return ts;
                }


                ts = new Transaction
                {
                    Result = id,
                    State = TransactionState.Ok,
                    Message = "Edición tipo de reserva exitoso."
                };
            }
            catch (Exception ex)
            {
                ts.Message = ex.Message;
            }
            return ts;
        }
    }
}
