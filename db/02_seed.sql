-- Seed rows: the first company, business unit, role, person and user (user name admin, password admin,
-- stored as PPE.Security.Cryptography.Encrypt("admin")).
INSERT INTO ges_empresas (Id, NombreComercial) VALUES (1, 'Agencia');
INSERT INTO ges_unidades_negocio (Id, Nombre) VALUES (1, 'General');
INSERT INTO ges_roles (Id, Nombre) VALUES (1, 'Administrador');
INSERT INTO ges_personas (Id, Documento, PrimerNombre, PrimerApellido, NombreCompleto, Correo, EsSuperAdmin)
VALUES (1, '1', 'Administrador', 'General', 'Administrador General', 'admin@localhost', 1);
INSERT INTO ges_usuarios (Id, UserName, Password, GesPersonaId, GesRolId, GesEmpresaId, GesUnidadNegocioId, EsSuperAdmin)
VALUES (1, 'admin', '8c6976e5b5410415bde908bd4dee15dfb167a9c873fc4bb8a81f6f2ab448a918', 1, 1, 1, 1, 1);
INSERT INTO ges_usuarios_empresas (GesUsuarioId, GesEmpresaId) VALUES (1, 1);

-- Catalogue rows whose ids the code's enums name (the enum in brackets) and whose codes its SQL names.
INSERT INTO gen_estados_presupuestos (Id, Nombre, Sigla) VALUES -- [PresupuestoBl.EstadoPresupuesto]
(1, 'Inicial sin aprobar', NULL), (2, 'Pendiente de aprobación', NULL), (3, 'Pendiente de aprobación cliente', NULL),
(4, 'Rechazado', NULL), (5, 'Aprobado por cliente', NULL), (6, 'Rechazado por cliente', NULL), (7, 'En ordenación', NULL),
(8, 'Facturado', 'FAC'), (9, 'Pagado', NULL), (10, 'Pagado parcialmente', NULL), (11, 'Pendiente de cierre', NULL),
(12, 'Cerrado', NULL), (13, 'Cierre rechazado', NULL), (14, 'Pendiente de cancelación', NULL), (15, 'Cancelado', NULL),
(16, 'Cancelación rechazada', NULL), (17, 'Cotización sin aprobar', NULL), (18, 'Cotización pendiente por aprobar', NULL),
(19, 'Cotización aprobada', NULL), (20, 'Cotización rechazada', NULL), (21, 'Parcialmente facturado', 'PAR'),
(22, 'Edición total', NULL);
INSERT INTO gen_presupuestos_tipos (Id, Nombre) VALUES (1, 'Cotización'), (2, 'Presupuesto'), (3, 'Cargo agencia'); -- [PresupuestoBl.TipoPresupuesto]
INSERT INTO gen_tipos_comisiones (Id, Nombre) VALUES (1, 'Dividida'), (2, 'Multiplicada'), (3, 'Cero'); -- [PresupuestoBl.TipoComision]
INSERT INTO gen_jerarquias_aprobaciones_tipos (Id, Nombre) VALUES -- [JerarquiaAprobacionBl.JerarquiaAprobacionTipo]
(1, 'Cotización'), (2, 'Presupuesto interno'), (3, 'Cancelación de presupuesto'), (4, 'Legalización'),
(5, 'Factura de proveedor'), (6, 'Cierre de presupuesto'), (7, 'Anticipos');
INSERT INTO gen_aprobaciones_status (Id, Nombre) VALUES (1, 'Pendiente'), (2, 'Aprobado'), (3, 'Rechazado'); -- [AprobacionBl.AprobacionStatus]
INSERT INTO gen_tareas_estados (Id, Nombre) VALUES (1, 'Sin responder'), (2, 'Contestada'), (3, 'Finalizada'), (4, 'Cancelada'); -- [TareaBl.TareaEstado]
INSERT INTO gen_tareas_tipos_asignacion (Id, Nombre) VALUES (1, 'Responsable'), (2, 'Asignado'); -- [TareaBl.TareaTipoAsignacion]
INSERT INTO gen_estados_ordenes_trabajo (Id, Nombre) VALUES (1, 'Abierta'), (2, 'Cerrada'), (3, 'Trasladada'); -- [OrdenTrabajoBl.OrdenTrabajoEstado]
INSERT INTO gen_estados_anticipos (Id, Nombre) VALUES -- [TipoEstadoAnticipo]
(1, 'Registrado'), (2, 'En aprobación'), (3, 'Aprobado'), (4, 'Legalizado'), (5, 'Desembolsado'), (6, 'Rechazado'), (7, 'Cancelado');
INSERT INTO gen_estados_legalizaciones (Id, Nombre) VALUES -- [LegalizacionBl.TipoEstadoLegalizacion]
(1, 'Registrado'), (2, 'En aprobación'), (3, 'Aprobado'), (4, 'Rechazado'), (5, 'Cancelado');
INSERT INTO gen_facturas_pagos_clientes_estados (Id) VALUES (1), (2); -- [FacturaPagoClienteBl.EstadoPagosClientes] Registrado, Cancelado
INSERT INTO gen_facturas_pagos_clientes_tipos (Id, Nombre) VALUES (1, 'Parcial'), (2, 'Total'); -- [FacturaPagoClienteBl.TipoPagoFacturasClientes]
INSERT INTO gen_facturas_clientes_estados (Id, Nombre, Sigla) VALUES -- [FacturaClienteBl.EstadoFacturaCliente]
(1, 'Registrada', 'REG'), (2, 'Cancelada', 'REC'), (3, 'Pagada parcial', 'PGP'), (4, 'Pagada total', 'PGT');
INSERT INTO gen_presupuestos_ordenes_produccion_estados (Id, Nombre) VALUES (1, 'Registrada'), (2, 'Cancelada'), (3, 'Trasladada'); -- [PresupuestoOrdenProduccionBl.EstadoPresupuestoOrdenProduccion]
INSERT INTO gen_facturas_pagos_proveedores_estados (Id, Nombre) VALUES (1, 'Registrado'), (2, 'Cancelado'); -- [FacturaPagoProveedorBl.EstadoPagosProveedores], read back by name
INSERT INTO gen_presupuestos_ordenes_compra_estados (Id, Nombre) VALUES -- [PresupuestoOrdenCompraBl.EstadoPresupuestoOrdenCompra]
(1, 'Registrada'), (2, 'Cancelada'), (3, 'Facturada pendiente por aprobar'), (4, 'Facturada'), (5, 'Pagada');
INSERT INTO gen_facturas_estados (Id, Nombre, Sigla) VALUES -- [FacturaProveedorBl.EstadoFactura]
(1, 'Registrada', 'REG'), (2, 'Cancelada', 'CAN'), (3, 'En revisión', 'ENR'), (4, 'Rechazada', 'REC'), (5, 'Aprobada', 'APR'), (6, 'Pagada', 'PAG');
INSERT INTO gen_facturas_tipos_documentos (Id, Nombre, Sigla) VALUES -- [TipoDocumentoFactura]
(1, 'Factura', 'FAC'), (2, 'Cuenta de cobro', 'CBR'), (3, 'Póliza de cumplimiento', 'POL'), (4, 'Obligaciones legales', 'LEG'),
(5, 'Relación bancaria', 'RBL'), (6, 'Anticipo', 'ANT');
INSERT INTO gen_tipos_impuestos (Id, Nombre, Sigla) VALUES (1, 'Rentable', 'REN'), (2, 'Ordenable', 'ORD'), (3, 'Retencion', NULL);
INSERT INTO par_paises (Id, Nombre, Moneda, SimboloMonetario) VALUES (1, 'Colombia', 'Peso', '$'); -- ParPaisId = 1 in ImpuestoBl and LegalizacionBl
INSERT INTO gen_tareas_administrativas_solicitudes_estados (Id, Nombre) VALUES (1, 'Abierta'), (2, 'Cerrada'), (3, 'En espera'); -- the states the traffic requests' lists filter by; 2 is what CierreSolicitud sets, the names are a guess
INSERT INTO gen_trafico_solicitudes_pendientes_marca (Id, Nombre) VALUES (1, 'Sin marca'); -- a new request's mark, left out of SolicitudPendienteBl.ConsultarMarcas
-- The budget-state groups that ApiTraficoBL's billing reports add up (the grouping is our reading of the state names).
UPDATE gen_estados_presupuestos SET Grupo = 'Presupuesto_Propuesta' WHERE Id IN (1, 17, 22);
UPDATE gen_estados_presupuestos SET Grupo = 'Presupuesto_Pendiente_Aprobar' WHERE Id IN (2, 3, 11, 14, 18);
UPDATE gen_estados_presupuestos SET Grupo = 'Presupuesto_Aprobado' WHERE Id IN (5, 7, 19);
UPDATE gen_estados_presupuestos SET Grupo = 'Presupuesto_Facturado' WHERE Id IN (8, 9, 10, 12, 21);
UPDATE gen_estados_presupuestos SET Grupo = 'Presupuesto_Cancelado' WHERE Id IN (4, 6, 13, 15, 16, 20);
INSERT INTO gen_parentescos (Id, Nombre) VALUES (7, 'Conyugue'); -- EmpleadoBl.CrearConyugue writes parentesco 7 and ConsultarDatosConyugue finds it by this name
