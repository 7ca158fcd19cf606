/*
 * Creates one or more approval hierarchies from a dynamic model inside a single database
 * transaction obtained from ADB. The method checks which of the Empresas, Clientes and
 * CentrosCosto collections are non-null and walks their cross product. For each combination it
 * first calls ExisteActivo, then inserts a hierarchy, its groups and each group's users through
 * the CrearJerarquiaAprobacion helpers, all sharing tranDb and the class field _sesion. A
 * duplicate rolls back everything inserted so far and returns a message; otherwise the transaction
 * is committed and marked Ok. Exceptions are rolled back and reported through the returned
 * Transaction's Message rather than thrown.
 */
using DAL;
using MySql.Data.MySqlClient;
using PPE.Utils;
using System;


namespace BL.Gestion {
    public partial class JerarquiaAprobacionBl {
        /// <summary>
        /// Realiza la creación de una Jerarquía de Aprobación
        /// </summary>
        public Transaction Crear(dynamic model) {
            // The method returns this object on every path. Only the successful commit sets State
            // to Ok, so callers can tell success apart from the paths that only fill Message.
            Transaction transaction = new Transaction();
            try {
                // Obtained inside the outer try, so a failure while opening the transaction is
                // also turned into a Message. Every exit from the inner try either commits or
                // rolls back this tranDb.
                var tranDb = ADB.GetTransaction();
                try {
                    // Branch selection looks only at null. An empty collection counts as present,
                    // so its loops run zero times and the method still commits and reports Ok with
                    // nothing created.
                    dynamic empresas = model.Empresas;
                    dynamic clientes = model.Clientes;
                    dynamic centrosCostos = model.CentrosCosto;

                    // With no scope at all there is nothing to attach a hierarchy to. The
                    // transaction is rolled back and a generic error message is returned without
                    // setting State.
                    if (empresas == null && clientes == null && centrosCostos == null) {
                        ADB.Rollback(tranDb);
                        transaction.Message = "Ocurrio un error, por favor comuniquese con el administrador.";
                        return transaction;
                    }

                    // Branches are tested from three collections down to one, and the first whose
                    // collections are all non-null wins. For example, Empresas and Clientes set
                    // with CentrosCosto null skips this branch and takes the Empresa - Cliente
                    // one. Every branch repeats the same check-then-insert body, passing null for
                    // the missing dimensions.
                    if (empresas != null && clientes != null && centrosCostos != null) {
                        //Empresa - Cliente - CentroCostos
                        foreach (var empresa in empresas) {
                            foreach (var cliente in clientes) {
                                foreach (var centroCosto in centrosCostos) {
                                    // The check runs per combination, interleaved with the
                                    // inserts, so a match on a later combination rolls back
                                    // hierarchies already inserted for earlier ones in this call.
                                    // With 2 empresas, 3 clientes and 1 centro there are 6
                                    // combinations, and a hit on the sixth discards the first
                                    // five.
                                    if (ExisteActivo(model.JerarquiaAprobacionTipoId, empresa, cliente, centroCosto, tranDb)) {
                                        ADB.Rollback(tranDb);
                                        transaction.Message = "Ya existe una Jerarquia de Aprobacion con esta Empresa, Cliente y Centro de Costo";
                                        return transaction;
                                    }

                                    // Each combination gets its own hierarchy row carrying the
                                    // same tipo and PorcentajeRentabilidad. The returned id keys
                                    // the group and user rows created below.
                                    long? jerarquiaId = CrearJerarquiaAprobacion(model.JerarquiaAprobacionTipoId, _sesion, tranDb, empresa, cliente, centroCosto, model.PorcentajeRentabilidad);
                                    long? grupoId = 0;
                                    // Every hierarchy receives a full copy of model.Grupos, so the
                                    // example above inserts 6 hierarchies, each with all groups
                                    // and their users. An empty Grupos leaves a hierarchy with no
                                    // groups.
                                    foreach (var grupo in model.Grupos) {
                                        // Each group must be inserted before its users because
                                        // they need the id it returns. grupoId is overwritten for
                                        // every group, so each user goes to the group just
                                        // created.
                                        grupoId = CrearJerarquiaAprobacionGrupo(jerarquiaId.Value, grupo.Grupo, grupo.Orden, _sesion, tranDb, grupo.PosicionRentabilidadId);
                                        foreach (var usuario in grupo.Usuarios) {
                                            // Each user link carries both the hierarchy id and the
                                            // group id.
                                            CrearJerarquiaAprobacionGrupoUsuario(jerarquiaId.Value, grupoId.Value, usuario, _sesion, tranDb);
                                        }
                                    }
                                }
                            }
                        }
                    } else if (empresas != null && clientes != null) {
                        //Empresa - Cliente
                        foreach (var empresa in empresas) {
                            foreach (var cliente in clientes) {
                                // Same check-then-insert pattern as the three-way branch, with
                                // centroCosto passed as null to both ExisteActivo and
                                // CrearJerarquiaAprobacion.
                                if (ExisteActivo(model.JerarquiaAprobacionTipoId, empresa, cliente, null, tranDb)) {
                                    ADB.Rollback(tranDb);
                                    transaction.Message = "Ya existe una Jerarquia de Aprobacion con esta Empresa y Cliente";
                                    return transaction;
                                }
                                long? jerarquiaId = CrearJerarquiaAprobacion(model.JerarquiaAprobacionTipoId, _sesion, tranDb, empresa, cliente, null, model.PorcentajeRentabilidad);
                                long? grupoId = 0;
                                foreach (var grupo in model.Grupos) {
                                    grupoId = CrearJerarquiaAprobacionGrupo(jerarquiaId.Value, grupo.Grupo, grupo.Orden, _sesion, tranDb, grupo.PosicionRentabilidadId);
                                    foreach (var usuario in grupo.Usuarios) {
                                        CrearJerarquiaAprobacionGrupoUsuario(jerarquiaId.Value, grupoId.Value, usuario, _sesion, tranDb);
                                    }
                                }
                            }
                        }
                    } else if (empresas != null && centrosCostos != null) {
                        // Empresa - CentroCostos
                        foreach (var empresa in empresas) {
                            // Here the cliente dimension is passed as null, so 2 empresas and 2
                            // centros produce 4 hierarchies.
                            foreach (var centroCosto in centrosCostos) {
                                if (ExisteActivo(model.JerarquiaAprobacionTipoId, empresa, null, centroCosto, tranDb)) {
                                    ADB.Rollback(tranDb);
                                    transaction.Message = "Ya existe una Jerarquia de Aprobacion con esta Empresa y Centro de Costo";
                                    return transaction;
                                }
                                long? jerarquiaId = CrearJerarquiaAprobacion(model.JerarquiaAprobacionTipoId, _sesion, tranDb, empresa, null, centroCosto, model.PorcentajeRentabilidad);
                                long? grupoId = 0;
                                foreach (var grupo in model.Grupos) {
                                    grupoId = CrearJerarquiaAprobacionGrupo(jerarquiaId.Value, grupo.Grupo, grupo.Orden, _sesion, tranDb, grupo.PosicionRentabilidadId);
                                    foreach (var usuario in grupo.Usuarios) {
                                        CrearJerarquiaAprobacionGrupoUsuario(jerarquiaId.Value, grupoId.Value, usuario, _sesion, tranDb);
                                    }
                                }
                            }
                        }
                    } else if (clientes != null && centrosCostos != null) {
                        //Cliente - CentroCostos
                        foreach (var cliente in clientes) {
                            // Here the empresa dimension is passed as null to both the existence
                            // check and the insert.
                            foreach (var centroCosto in centrosCostos) {
                                if (ExisteActivo(model.JerarquiaAprobacionTipoId, null, cliente, centroCosto, tranDb)) {
                                    ADB.Rollback(tranDb);
                                    transaction.Message = "Ya existe una Jerarquia de Aprobacion con este Cliente y Centro de Costo";
                                    return transaction;
                                }
                                long? jerarquiaId = CrearJerarquiaAprobacion(model.JerarquiaAprobacionTipoId, _sesion, tranDb, null, cliente, centroCosto, model.PorcentajeRentabilidad);
                                long? grupoId = 0;
                                foreach (var grupo in model.Grupos) {
                                    grupoId = CrearJerarquiaAprobacionGrupo(jerarquiaId.Value, grupo.Grupo, grupo.Orden, _sesion, tranDb, grupo.PosicionRentabilidadId);
                                    foreach (var usuario in grupo.Usuarios) {
                                        CrearJerarquiaAprobacionGrupoUsuario(jerarquiaId.Value, grupoId.Value, usuario, _sesion, tranDb);
                                    }
                                }
                            }
                        }
                    } else if (empresas != null) {
                        //Empresa
                        foreach (var empresa in empresas) {
                            // Single-dimension branches loop once per element, so N empresas yield
                            // N hierarchies, each checked before it is inserted.
                            if (ExisteActivo(model.JerarquiaAprobacionTipoId, empresa, null, null, tranDb)) {
                                ADB.Rollback(tranDb);
                                transaction.Message = "Ya existe una Jerarquia de Aprobacion con esta Empresa";
                                return transaction;
                            }
                            long? jerarquiaId = CrearJerarquiaAprobacion(model.JerarquiaAprobacionTipoId, _sesion, tranDb, empresa, null, null, model.PorcentajeRentabilidad);
                            long? grupoId = 0;
                            foreach (var grupo in model.Grupos) {
                                grupoId = CrearJerarquiaAprobacionGrupo(jerarquiaId.Value, grupo.Grupo, grupo.Orden, _sesion, tranDb, grupo.PosicionRentabilidadId);
                                foreach (var usuario in grupo.Usuarios) {
                                    CrearJerarquiaAprobacionGrupoUsuario(jerarquiaId.Value, grupoId.Value, usuario, _sesion, tranDb);
                                }
                            }
                        }
                    } else if (clientes != null) {
                        //Cliente
                        foreach (var cliente in clientes) {
                            // Only the cliente value is passed; empresa and centro de costo are
                            // null.
                            if (ExisteActivo(model.JerarquiaAprobacionTipoId, null, cliente, null, tranDb)) {
                                ADB.Rollback(tranDb);
                                transaction.Message = "Ya existe una Jerarquia de Aprobacion con este Cliente";
                                return transaction;
                            }
                            long? jerarquiaId = CrearJerarquiaAprobacion(model.JerarquiaAprobacionTipoId, _sesion, tranDb, null, cliente, null, model.PorcentajeRentabilidad);
                            long? grupoId = 0;
                            foreach (var grupo in model.Grupos) {
                                grupoId = CrearJerarquiaAprobacionGrupo(jerarquiaId.Value, grupo.Grupo, grupo.Orden, _sesion, tranDb, grupo.PosicionRentabilidadId);
                                foreach (var usuario in grupo.Usuarios) {
                                    CrearJerarquiaAprobacionGrupoUsuario(jerarquiaId.Value, grupoId.Value, usuario, _sesion, tranDb);
                                }
                            }
                        }
                    } else if (centrosCostos != null) {
                        //CentroCostos
                        foreach (var centroCosto in centrosCostos) {
                            // Only the centro de costo value is passed; empresa and cliente are
                            // null.
                            if (ExisteActivo(model.JerarquiaAprobacionTipoId, null, null, centroCosto, tranDb)) {
                                ADB.Rollback(tranDb);
                                transaction.Message = "Ya existe una Jerarquia de Aprobacion con este Centro de Costo";
                                return transaction;
                            }
                            long? jerarquiaId = CrearJerarquiaAprobacion(model.JerarquiaAprobacionTipoId, _sesion, tranDb, null, null, centroCosto, model.PorcentajeRentabilidad);
                            long? grupoId = 0;
                            foreach (var grupo in model.Grupos) {
                                grupoId = CrearJerarquiaAprobacionGrupo(jerarquiaId.Value, grupo.Grupo, grupo.Orden, _sesion, tranDb, grupo.PosicionRentabilidadId);
                                foreach (var usuario in grupo.Usuarios) {
                                    CrearJerarquiaAprobacionGrupoUsuario(jerarquiaId.Value, grupoId.Value, usuario, _sesion, tranDb);
                                }
                            }
                        }
                    }

                    // Reached only when no duplicate was found and no insert threw. Everything
                    // created across all combinations is committed together.
                    ADB.Commit(tranDb);

                    // Ok is set only after Commit returns, so a commit that throws goes through
                    // the catch and never reports Ok.
                    transaction.State = TransactionState.Ok;
                    transaction.Message = "Transacción finalizada correctamente.";
                }
                catch (Exception) {
                    // Rolls back any inserts already made before rethrowing, so partial
                    // hierarchies are not committed and the outer catch receives the original
                    // exception.
                    ADB.Rollback(tranDb);
                    throw;
                }
            }
            catch (Exception ex) {
                // The exception text becomes the message and State is not set to Ok. The exception
                // is not rethrown, so callers must inspect the returned Transaction to detect
                // failure.
                transaction.Message = ex.Message;
            }
            return transaction;
        }

    }
}
