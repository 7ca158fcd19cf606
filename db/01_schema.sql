-- The tables and columns that the BL's SQL names (plainest form: no foreign keys).
SET NAMES utf8mb4;
CREATE TABLE gen_anticipos_formas_pagos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255)
);
CREATE TABLE gen_aprobaciones_status (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Nombre VARCHAR(255)
);
CREATE TABLE gen_categorias_actividades (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255)
);
CREATE TABLE gen_estados_anticipos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255)
);
CREATE TABLE gen_estados_civiles (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255)
);
CREATE TABLE gen_estados_legalizaciones (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255)
);
CREATE TABLE gen_estados_ordenes_trabajo (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255),
  Sigla VARCHAR(255)
);
CREATE TABLE gen_estados_presupuestos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Grupo VARCHAR(255),
  Nombre VARCHAR(255),
  Sigla VARCHAR(255)
);
CREATE TABLE gen_facturas_clientes_estados (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Nombre VARCHAR(255),
  Sigla VARCHAR(255)
);
CREATE TABLE gen_facturas_estados (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Nombre VARCHAR(255),
  Sigla VARCHAR(255)
);
CREATE TABLE gen_facturas_pagos_clientes_estados (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY
);
CREATE TABLE gen_facturas_pagos_clientes_tipos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255),
  Sigla VARCHAR(255)
);
CREATE TABLE gen_facturas_pagos_proveedores_estados (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Nombre VARCHAR(255)
);
CREATE TABLE gen_facturas_tipos_documentos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  FechaHora DATETIME,
  IpAddress VARCHAR(255),
  Nombre VARCHAR(255),
  Sigla VARCHAR(255),
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE gen_grupos_clientes (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255)
);
CREATE TABLE gen_grupos_pendientes (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255)
);
CREATE TABLE gen_impuestos_periocidad_pago (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255)
);
CREATE TABLE gen_jerarquias_aprobaciones_tipos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Nombre VARCHAR(255)
);
CREATE TABLE gen_marcas_cuentas_ahorros (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Nombre VARCHAR(255)
);
CREATE TABLE gen_modalidades_pago (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255)
);
CREATE TABLE gen_ordenes_formas_pagos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255)
);
CREATE TABLE gen_ordenes_trabajo_razones (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255),
  Tipo INT
);
CREATE TABLE gen_parentescos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  NOMBRE VARCHAR(255)
);
CREATE TABLE gen_presupuestos_clasificaciones (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255)
);
CREATE TABLE gen_presupuestos_ordenes_compra_estados (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Nombre VARCHAR(255)
);
CREATE TABLE gen_presupuestos_ordenes_produccion_estados (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Nombre VARCHAR(255)
);
CREATE TABLE gen_presupuestos_tipos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255)
);
CREATE TABLE gen_rh (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255)
);
CREATE TABLE gen_sexos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255)
);
CREATE TABLE gen_tareas_administrativas_solicitud_calificacion (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Nombre VARCHAR(255)
);
CREATE TABLE gen_tareas_administrativas_solicitudes_estados (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255)
);
CREATE TABLE gen_tareas_estados (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Nombre VARCHAR(255)
);
CREATE TABLE gen_tareas_status_clientes (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255)
);
CREATE TABLE gen_tareas_tipos_asignacion (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Nombre VARCHAR(255)
);
CREATE TABLE gen_tipos_bancos_productos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255)
);
CREATE TABLE gen_tipos_comisiones (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Nombre VARCHAR(255)
);
CREATE TABLE gen_tipos_impuestos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255),
  Sigla VARCHAR(255)
);
CREATE TABLE gen_tipos_informes_entrevista (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255)
);
CREATE TABLE gen_tipos_novedades (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255)
);
CREATE TABLE gen_tipos_regimen (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  ESTADO INT DEFAULT 1,
  NOMBRE VARCHAR(255)
);
CREATE TABLE gen_tipos_reunion_informes_entrevista (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255)
);
CREATE TABLE gen_trafico_solicitudes_pendientes_marca (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255)
);
CREATE TABLE ges_areas (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesUnidadNegocioId BIGINT,
  Nombre VARCHAR(255)
);
CREATE TABLE ges_bancos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Celular VARCHAR(255),
  Correo VARCHAR(255),
  CorreoGerente VARCHAR(255),
  Direccion VARCHAR(255),
  Estado INT DEFAULT 1,
  FechaAniversario DATETIME,
  ImagenBienvenidaId BIGINT,
  LogoId BIGINT,
  Nit VARCHAR(255),
  NombreComercial VARCHAR(255),
  ParCiudadId BIGINT,
  RazonSocial VARCHAR(255),
  Telefono VARCHAR(255)
);
CREATE TABLE ges_briefs (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesUnidadNegocioId BIGINT,
  Nombre VARCHAR(255),
  UnidadNegocioId BIGINT AS (GesUnidadNegocioId) VIRTUAL
);
CREATE TABLE ges_briefs_preguntas (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Descripcion TEXT,
  Estado INT DEFAULT 1,
  GenBriefPreguntaTipoId BIGINT,
  GesBriefId BIGINT,
  Obligatoriedad TINYINT(1) DEFAULT 0,
  Opciones VARCHAR(255),
  Pregunta VARCHAR(255)
);
CREATE TABLE ges_cargos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Descripcion TEXT,
  Estado INT DEFAULT 1,
  GesRolId BIGINT,
  Nombre VARCHAR(255)
);
CREATE TABLE ges_clientes (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  CorreoContacto VARCHAR(255),
  CorreoGerente VARCHAR(255),
  Direccion VARCHAR(255),
  Estado INT DEFAULT 1,
  FechaAniversario DATETIME,
  Nit VARCHAR(255),
  Nombre VARCHAR(255),
  NombreComercial VARCHAR(255),
  NombreLegal VARCHAR(255),
  ParCiudadId BIGINT,
  Telefonos VARCHAR(255)
);
CREATE TABLE ges_clientes_contratos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  DocumentoId BIGINT,
  Estado INT DEFAULT 1,
  FechaFin DATETIME,
  FechaFirma DATETIME,
  FechaHora DATETIME,
  FechaInicio DATETIME,
  GesClientesId BIGINT,
  GesTiposContratosId BIGINT,
  IpAddress VARCHAR(255),
  Nombre VARCHAR(255),
  NombreDocumento VARCHAR(255),
  UserAgent VARCHAR(255),
  UsuarioId BIGINT,
  Valor DECIMAL(20,4)
);
CREATE TABLE ges_clientes_doc_legales (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  FechaHora DATETIME,
  GesClienteId BIGINT,
  IpAddress VARCHAR(255),
  NombreDocumento VARCHAR(255),
  ParTipoDocLegalId BIGINT,
  UserAgent VARCHAR(255),
  UsuarioId BIGINT,
  documentoId BIGINT
);
CREATE TABLE ges_clientes_grupo_tarifario (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  FechaHora DATETIME,
  IpAddress VARCHAR(255),
  Nombre VARCHAR(255),
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE ges_clientes_productos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Fee DECIMAL(20,4),
  GesClienteId BIGINT,
  GesClienteProductoId BIGINT,
  GesProductosId BIGINT AS (GesClienteProductoId) VIRTUAL,
  Nombre VARCHAR(255)
);
CREATE TABLE ges_clientes_tarifario (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesClienteId BIGINT,
  GesClientesGruposTarifariosId BIGINT,
  Nombre VARCHAR(255),
  Tarifa DECIMAL(20,4)
);
CREATE TABLE ges_contactos_personales (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Cargo VARCHAR(255),
  Celular VARCHAR(255),
  Correo VARCHAR(255),
  Estado INT DEFAULT 1,
  FechaCumpleanos DATETIME,
  IpAddress VARCHAR(255),
  NombreCompleto VARCHAR(255),
  PrimerApellido VARCHAR(255),
  PrimerNombre VARCHAR(255),
  SegundoApellido VARCHAR(255),
  SegundoNombre VARCHAR(255),
  Telefono VARCHAR(255),
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE ges_deptos_trafico (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255)
);
CREATE TABLE ges_deptos_trafico_directores (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  GesDeptoTraficoId BIGINT,
  GesUsuarioId BIGINT
);
CREATE TABLE ges_deptos_trafico_tipos_actividades (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  FechaHora DATETIME,
  GesDeptoTraficoId BIGINT,
  IpAddress VARCHAR(255),
  ParTipoActividadId BIGINT,
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE ges_deptos_trafico_tipos_requerimientos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  FechaHora DATETIME,
  GesDeptoTraficoId BIGINT,
  IpAddress VARCHAR(255),
  Nombre VARCHAR(255),
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE ges_empleados (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  BeneficiosNoPrestacionales DECIMAL(20,4),
  BonoAlimentacion DECIMAL(20,4),
  CorreoEmpresarial VARCHAR(255),
  Estado INT DEFAULT 1,
  Extension VARCHAR(255),
  FechaIngreso DATETIME,
  FechaPeriodoPrueba DATETIME,
  FechaRetiro DATETIME,
  FechaTerminoContrato DATETIME,
  GesAreaId BIGINT,
  GesCargoId BIGINT,
  GesEmpresaId BIGINT,
  GesPersonaId BIGINT,
  GesTiposContratoId BIGINT,
  GesUnidadNegocioId BIGINT,
  MotivoRetiro TEXT,
  NivelEstudio VARCHAR(255),
  ObservacionGeneralSalario TEXT,
  Otros DECIMAL(20,4),
  ParCajaCompId BIGINT,
  ParEntidadCesantiaId BIGINT,
  ParEntidadPensionId BIGINT,
  ParEntidadSaludId BIGINT,
  ParRiesgoProfesionalId BIGINT,
  Profesion VARCHAR(255),
  SalarioBase DECIMAL(20,4),
  UsuarioId BIGINT
);
CREATE TABLE ges_empleados_contactos_personales (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Celular VARCHAR(255),
  Documento VARCHAR(255),
  Estado INT DEFAULT 1,
  GenParentescoId BIGINT,
  GenSexoId BIGINT,
  GesEmpleadoId BIGINT,
  NombreCompleto VARCHAR(255),
  ParTiposDocumentoId BIGINT,
  PrimerApellido VARCHAR(255),
  PrimerNombre VARCHAR(255),
  SegundoApellido VARCHAR(255),
  SegundoNombre VARCHAR(255),
  Telefono VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE ges_empleados_documentos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  DocumentoId BIGINT,
  Estado INT DEFAULT 1,
  GesEmpleadoId BIGINT,
  Nombre VARCHAR(255),
  ParEmpleadoDocumentoTipoId BIGINT
);
CREATE TABLE ges_empleados_hijos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Documento VARCHAR(255),
  Estado INT DEFAULT 1,
  FechaNacimiento DATETIME,
  GenSexoId BIGINT,
  GesEmpleadoId BIGINT,
  NombreCompleto VARCHAR(255),
  PrimerApellido VARCHAR(255),
  PrimerNombre VARCHAR(255),
  SegundoApellido VARCHAR(255),
  SegundoNombre VARCHAR(255),
  UsuarioId BIGINT,
  partiposdocumentoId BIGINT
);
CREATE TABLE ges_empleados_memorandos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesEmpleadoId BIGINT,
  IpAddress VARCHAR(255),
  MemorandoId BIGINT,
  Observacion TEXT,
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE ges_empleados_movimientos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Fecha DATETIME,
  GesEmpleadoId BIGINT,
  Observaciones TEXT,
  TipoMovimiento INT,
  UsuarioId BIGINT
);
CREATE TABLE ges_empleados_novedades (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  FechaAnteriorHabil DATETIME,
  FechaFinal DATE,
  FechaFinalHabil DATETIME,
  FechaInicial DATE,
  GenNovedadId BIGINT,
  GesEmpleadoId BIGINT,
  HoraFinal TIME,
  HoraInicial TIME,
  Observaciones TEXT
);
CREATE TABLE ges_empleados_pagos_salariales (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesEmpleadoId BIGINT,
  GesEmpresaId BIGINT,
  GesUnidadNegocioId BIGINT,
  PorcentajePago DECIMAL(20,4),
  UsuarioId BIGINT
);
CREATE TABLE ges_empleados_reintegros (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  FechaIngresoAnterior DATETIME,
  FechaIngresoNueva DATETIME,
  GesEmpleadoId BIGINT,
  UsuarioId BIGINT
);
CREATE TABLE ges_empresas (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Correo VARCHAR(255),
  Direccion VARCHAR(255),
  Estado INT DEFAULT 1,
  FechaAniversario DATETIME,
  Logo VARCHAR(255),
  Nit VARCHAR(255),
  NombreComercial VARCHAR(255),
  NotaLegalGeneral TEXT,
  NotaLegalOC TEXT,
  NotaLegalOP TEXT,
  ParCajaCompensacionId BIGINT,
  ParCiudadId BIGINT,
  RazonSocial VARCHAR(255),
  Telefono VARCHAR(255),
  Volumen DECIMAL(20,4)
);
CREATE TABLE ges_empresas_bancos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesBancoId BIGINT,
  GesEmpresaId BIGINT
);
CREATE TABLE ges_empresas_bancos_contactos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Area VARCHAR(255),
  Cargo VARCHAR(255),
  Celulares VARCHAR(255),
  Correo VARCHAR(255),
  FechaNacimiento DATETIME,
  GesBancoId BIGINT,
  GesEmpresaId BIGINT,
  Nombre VARCHAR(255),
  PrimerApellido VARCHAR(255),
  PrimerNombre VARCHAR(255),
  SegundoApellido VARCHAR(255),
  SegundoNombre VARCHAR(255),
  Telefonos VARCHAR(255)
);
CREATE TABLE ges_empresas_bancos_libros (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  AFavorDe VARCHAR(255),
  Estado INT DEFAULT 1,
  FechaHoraRetiro DATETIME,
  GenMarcaCuentaAhorroId BIGINT,
  GesEmpresaBancoProductoId BIGINT,
  GesUsuarioRetiroId BIGINT,
  Valor DECIMAL(20,4)
);
CREATE TABLE ges_empresas_bancos_productos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GenTipoProductoBancoId BIGINT,
  GesBancoId BIGINT,
  GesEmpresaId BIGINT,
  Nombre VARCHAR(255),
  NumeroCuenta VARCHAR(255)
);
CREATE TABLE ges_empresas_centros_costo (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesEmpresaId BIGINT,
  Nombre VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE ges_empresas_cliente_contratos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  ClienteId BIGINT,
  Fecha DATETIME,
  FechaFirma DATETIME,
  FechaTerminacion DATETIME,
  GesEmpresaId BIGINT,
  Nombre VARCHAR(255),
  TipoContratoId BIGINT,
  Valor DECIMAL(20,4),
  documentoId BIGINT
);
CREATE TABLE ges_empresas_clientes (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesClienteId BIGINT,
  GesEmpresaId BIGINT,
  identificador VARCHAR(255)
);
CREATE TABLE ges_empresas_clientes_contactos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Cargo VARCHAR(255),
  Celular VARCHAR(255),
  Correo VARCHAR(255),
  Dia INT,
  Estado INT DEFAULT 1,
  FechaHora DATETIME DEFAULT CURRENT_TIMESTAMP,
  FechaNacimiento DATETIME,
  GesCargosId BIGINT,
  GesClienteId BIGINT,
  GesEmpresaId BIGINT,
  IpAddress VARCHAR(255),
  Mes INT,
  NombreCompleto VARCHAR(255),
  PrimerApellido VARCHAR(255),
  PrimerNombre VARCHAR(255),
  SegundoApellido VARCHAR(255),
  SegundoNombre VARCHAR(255),
  Telefono VARCHAR(255),
  UserAgent VARCHAR(255),
  Usuarioid VARCHAR(255)
);
CREATE TABLE ges_empresas_clientes_negociaciones (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Autoretenedor TINYINT(1) DEFAULT 0,
  DiaCierreFacturacion INT,
  DiasPlazo INT,
  Estado INT DEFAULT 1,
  GenTipoComisionId BIGINT,
  GenTipoRegimenId BIGINT,
  GesClienteId BIGINT,
  GesEmpresaId BIGINT,
  IpAddress VARCHAR(255),
  UserAgent VARCHAR(255),
  UsuarioId BIGINT,
  ValorComision DECIMAL(20,4)
);
CREATE TABLE ges_empresas_clientes_negociaciones_impuestos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesEmpresaClienteNegociacionId BIGINT,
  ParImpuestoId BIGINT,
  UsuarioId BIGINT
);
CREATE TABLE ges_empresas_clientes_plan_negocio (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Abril DECIMAL(20,4),
  Agosto DECIMAL(20,4),
  Anio INT,
  CentroCostoId BIGINT,
  ClienteId BIGINT,
  Diciembre DECIMAL(20,4),
  EmpresaId BIGINT,
  Enero DECIMAL(20,4),
  Estado INT DEFAULT 1,
  Febrero DECIMAL(20,4),
  Julio DECIMAL(20,4),
  Junio DECIMAL(20,4),
  Marzo DECIMAL(20,4),
  Mayo DECIMAL(20,4),
  Noviembre DECIMAL(20,4),
  Octubre DECIMAL(20,4),
  Septiembre DECIMAL(20,4),
  UsuarioId BIGINT
);
CREATE TABLE ges_empresas_documentos_legales (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  DocLegalEmpresaId BIGINT,
  DocumentoId BIGINT,
  EmpresaId BIGINT,
  Estado INT DEFAULT 1,
  FechaVencimiento DATETIME,
  Nombre VARCHAR(255),
  NotificarEmail TINYINT(1) DEFAULT 0
);
CREATE TABLE ges_empresas_impuestos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  FechaVencimiento DATETIME,
  GenImpuestoPeriocidadPagoId BIGINT,
  GesEmpresaId BIGINT,
  ParImpuestoId BIGINT,
  Porcentaje DECIMAL(20,4),
  UsuarioId BIGINT,
  Valor DECIMAL(20,4) AS (Porcentaje) VIRTUAL
);
CREATE TABLE ges_empresas_plan_negocio (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Anio INT,
  Estado INT DEFAULT 1,
  GesEmpresaId BIGINT,
  GesUnidadNegocioId BIGINT,
  MetaAnual DECIMAL(20,4),
  Nombre VARCHAR(255),
  PromedioMensual DECIMAL(20,4),
  UsuarioId BIGINT
);
CREATE TABLE ges_empresas_plan_negocio_mensual (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  GesEmpresaPlanNegocioId BIGINT,
  Mes VARCHAR(20),
  MesId BIGINT,
  MetaEstimada DECIMAL(20,4),
  MetaEstimadaRecurso DECIMAL(20,4),
  MetaPromedio DECIMAL(20,4),
  MetaPromedioRecurso DECIMAL(20,4),
  Utilidad DECIMAL(20,4),
  UtilidadRecurso DECIMAL(20,4)
);
CREATE TABLE ges_empresas_plan_negocio_recursos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesEmpleadoId BIGINT,
  GesEmpresaPlanNegocioId BIGINT,
  Porcentaje DECIMAL(20,4)
);
CREATE TABLE ges_empresas_presupuestos_clasificacion (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GenPresupuestoClasificacionId BIGINT,
  GesEmpresaId BIGINT
);
CREATE TABLE ges_empresas_presupuestos_tipos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GenPresupuestoTipoId BIGINT,
  GesEmpresaId BIGINT
);
CREATE TABLE ges_empresas_proveedores (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  DiaPago INT,
  Estado INT DEFAULT 1,
  GesEmpresaId BIGINT,
  GesProveedorId BIGINT
);
CREATE TABLE ges_empresas_redes_sociales (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesEmpresaId BIGINT,
  Logo VARCHAR(255),
  Nombre VARCHAR(255),
  Url VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE ges_impuestos_empresa_email (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Email VARCHAR(255),
  Estado INT DEFAULT 1,
  GesEmpresaImpuestosId BIGINT,
  IpAddress VARCHAR(255),
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE ges_informes_entrevista_notas (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nota TEXT
);
CREATE TABLE ges_jerarquias_aprobaciones (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GenJerarquiaAprobacionTipoId BIGINT,
  GesClienteId BIGINT,
  GesEmpresaCentroCostoId BIGINT,
  GesEmpresaId BIGINT,
  IpAddress VARCHAR(255),
  Rentabilidad DECIMAL(20,4),
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE ges_jerarquias_aprobaciones_grupos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesJerarquiaAprobacionId BIGINT,
  IpAddress VARCHAR(255),
  Nombre VARCHAR(255),
  Orden INT,
  PosicionRentabilidad INT,
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE ges_jerarquias_aprobaciones_grupos_usuarios (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesJerarquiaAprobacionGrupoId BIGINT,
  GesJerarquiaAprobacionId BIGINT,
  GesUsuarioId BIGINT,
  IpAddress VARCHAR(255),
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE ges_memorandos_archivos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  IpAddress VARCHAR(255),
  Nombre VARCHAR(255),
  Path VARCHAR(255),
  Type VARCHAR(255),
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE ges_nominas (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Ano INT,
  Estado INT DEFAULT 1,
  GesEmpresaId BIGINT,
  Mes INT,
  NombreArchivo VARCHAR(255),
  RutaArchivo VARCHAR(255)
);
CREATE TABLE ges_nominas_datos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  BeneficioNoPrestacional DECIMAL(20,4),
  BonoAlimentacion DECIMAL(20,4),
  DiasVacaciones INT,
  Documento VARCHAR(255),
  GesNominaId BIGINT,
  Indemnizacion DECIMAL(20,4),
  Liquidacion DECIMAL(20,4),
  Otros DECIMAL(20,4),
  SalarioBase DECIMAL(20,4)
);
CREATE TABLE ges_permisos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesModuloId BIGINT,
  GesPermisoPadreId BIGINT,
  Nombre VARCHAR(255)
);
CREATE TABLE ges_personas (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Celulares VARCHAR(255),
  ContactoEmergencia VARCHAR(255),
  Correo VARCHAR(255),
  Direcciones VARCHAR(255),
  Documento VARCHAR(255),
  EsSuperAdmin TINYINT(1) DEFAULT 0,
  Estado INT DEFAULT 1,
  EstadoCivilId BIGINT,
  FechaNacimiento DATETIME,
  Foto VARCHAR(255),
  GenEstadoCivilId BIGINT,
  GenRhId BIGINT,
  GenSexoId BIGINT,
  GenTipoDocumentoId BIGINT,
  NombreComercial VARCHAR(255),
  NombreCompleto VARCHAR(255),
  PrimerApellido VARCHAR(255),
  PrimerNombre VARCHAR(255),
  RHId BIGINT,
  SegundoApellido VARCHAR(255),
  SegundoNombre VARCHAR(255),
  Telefonos VARCHAR(255),
  UserName VARCHAR(255)
);
CREATE TABLE ges_personas_representantes (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GenTipoRepresentanteId BIGINT,
  GesEmpresaId BIGINT,
  GesPersonaId BIGINT,
  IpAddress VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE ges_piezas_artes (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Costo DECIMAL(20,4),
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255)
);
CREATE TABLE ges_presupuestos_generales (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Anio INT,
  EmpresaId BIGINT,
  Estado INT DEFAULT 1
);
CREATE TABLE ges_presupuestos_generales_detalle (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesPresupuestoGeneralId BIGINT,
  GesPresupuestoGeneralItemId BIGINT,
  Mes INT,
  Valor DECIMAL(20,4)
);
CREATE TABLE ges_presupuestos_generales_porcentajes (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesEmpresaId BIGINT,
  GesPresupuestoGeneralId BIGINT,
  GesPresupuestoGeneralItemId BIGINT,
  GesUnidadNegocioId BIGINT,
  Porcentaje DECIMAL(20,4)
);
CREATE TABLE ges_presupuestos_generales_tarifario (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesPresupuestoGeneralGrupoId BIGINT,
  Nombre VARCHAR(255),
  Tipo VARCHAR(50)
);
CREATE TABLE ges_presupuestos_generales_tarifario_detalle (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesPresupuestoGeneralId BIGINT,
  GesPresupuestoGeneralItemId BIGINT,
  PorcentajeAcumulado DECIMAL(20,4),
  ValorMes DECIMAL(20,4)
);
CREATE TABLE ges_prospectos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesEmpresaId BIGINT,
  GesPersonaId BIGINT,
  PersonaId BIGINT AS (GesPersonaId) VIRTUAL,
  UsuarioId BIGINT
);
CREATE TABLE ges_prospectos_info_laboral (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  AportesParafiscales DECIMAL(20,4),
  Arl DECIMAL(20,4),
  AuxilioTransporte DECIMAL(20,4),
  BeneficioNoPrestacional DECIMAL(20,4),
  BonoAlimentacion DECIMAL(20,4),
  CajaCompensacion DECIMAL(20,4),
  Cesantia DECIMAL(20,4),
  GenModalidadPagoId BIGINT,
  GesAreaId BIGINT,
  GesCargoId BIGINT,
  GesProspectoId BIGINT,
  GesTiposContratoId BIGINT,
  GesUnidadNegocioId BIGINT,
  Icbf DECIMAL(20,4),
  Indemnizacion DECIMAL(20,4),
  InteresCesantia DECIMAL(20,4),
  ObservacionesSalario TEXT,
  Otros DECIMAL(20,4),
  Pension DECIMAL(20,4),
  PorcentajeArl DECIMAL(20,4),
  PorcentajeCajaCompensacion DECIMAL(20,4),
  PorcentajeCesantia DECIMAL(20,4),
  PorcentajeIcbf DECIMAL(20,4),
  PorcentajeInteresCesantia DECIMAL(20,4),
  PorcentajePension DECIMAL(20,4),
  PorcentajePrimaServicio DECIMAL(20,4),
  PorcentajeSalud DECIMAL(20,4),
  PorcentajeSeguridadSocial DECIMAL(20,4),
  PorcentajeSena DECIMAL(20,4),
  PorcentajeSubtotalPrestacionSocial DECIMAL(20,4),
  PrimaServicio DECIMAL(20,4),
  ProcentajeAportesParafiscales DECIMAL(20,4),
  ProrcentajeVacaciones DECIMAL(20,4),
  SalarioBase DECIMAL(20,4),
  Salud DECIMAL(20,4),
  SeguridadSocial DECIMAL(20,4),
  Sena DECIMAL(20,4),
  Subtotal DECIMAL(20,4),
  SubtotalPrestacionSocial DECIMAL(20,4),
  TotalCostoCompania DECIMAL(20,4),
  TotalRecibido DECIMAL(20,4),
  UsuarioId BIGINT,
  Vacaciones DECIMAL(20,4)
);
CREATE TABLE ges_prospectos_pagos_salariales (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesEmpresaId BIGINT,
  GesProspectoId BIGINT,
  GesUnidadNegocioId BIGINT,
  PorcentajePago DECIMAL(20,4),
  UsuarioId BIGINT
);
CREATE TABLE ges_proveedor_documentos_legales (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  DocumentoEspecifico VARCHAR(255),
  DocumentoId BIGINT,
  Estado INT DEFAULT 1,
  FechaHora DATETIME,
  GesEmpresaProveedorId BIGINT,
  GesProveedorId BIGINT,
  IpAddress VARCHAR(255),
  NombreDocumento VARCHAR(255),
  ParTipoDocLegalId BIGINT,
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE ges_proveedores (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Correo VARCHAR(255),
  CorreoGerente VARCHAR(255),
  Direccion VARCHAR(255),
  Estado INT DEFAULT 1,
  FechaConstitucion DATETIME,
  Nit VARCHAR(255),
  NombreComercial VARCHAR(255),
  NombreLegal VARCHAR(255),
  ParCiudadId BIGINT,
  Telefono VARCHAR(255),
  TiposProveedoresId BIGINT,
  rep_reportes VARCHAR(255)
);
CREATE TABLE ges_proveedores_contactos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Areas VARCHAR(255),
  Cargo VARCHAR(255),
  Celular VARCHAR(255),
  Correo VARCHAR(255),
  DiaNacimiento INT,
  Estado INT DEFAULT 1,
  FechaHora DATETIME,
  FechaNacimiento VARCHAR(10),
  GesEmpresaId BIGINT,
  GesEmpresaProveedorId BIGINT,
  GesProveedorId BIGINT,
  GesProveedoresId BIGINT,
  IpAddress VARCHAR(255),
  MesNacimiento INT,
  NombreCompleto VARCHAR(255),
  PrimerApellido VARCHAR(255),
  PrimerNombre VARCHAR(255),
  SegundoApellido VARCHAR(255),
  SegundoNombre VARCHAR(255),
  Telefono VARCHAR(255),
  UserAgent VARCHAR(255),
  Usuarioid VARCHAR(255)
);
CREATE TABLE ges_proveedores_grupo_tarifario (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  FechaHora DATETIME,
  IpAddress VARCHAR(255),
  Nombre VARCHAR(255),
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE ges_proveedores_item_tarifario (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  FechaHora DATETIME,
  GesProveedorGrupoTarifarioId BIGINT,
  GesProveedorId BIGINT,
  IpAddress VARCHAR(255),
  Nombre VARCHAR(255),
  ParTiposRangosCantidadesId BIGINT,
  UserAgent VARCHAR(255),
  Usuarioid VARCHAR(255),
  ValorUnitario DECIMAL(20,4)
);
CREATE TABLE ges_proveedores_servicios (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesProveedorId BIGINT,
  ParProveedorServicioId BIGINT
);
CREATE TABLE ges_roles (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  EsSuperAdmin TINYINT(1) DEFAULT 0,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE ges_roles_permisos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  FechaHora DATETIME,
  GesPermisoId BIGINT,
  GesRolID BIGINT,
  UsuarioId BIGINT
);
CREATE TABLE ges_tarifarios_grupos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesEmpresaId BIGINT,
  GesTarifarioGrupoId BIGINT,
  Nombre VARCHAR(255)
);
CREATE TABLE ges_tarifarios_impuestos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  ParImpuestoId BIGINT,
  gesTarifariosItemId BIGINT
);
CREATE TABLE ges_tarifarios_items (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  DescuentosAdicionales DECIMAL(20,4),
  Estado INT DEFAULT 1,
  GesTarifariosGruposId BIGINT,
  Nombre VARCHAR(255),
  Tarifas DECIMAL(20,4),
  Volumen DECIMAL(20,4)
);
CREATE TABLE ges_tarifarios_items_impuestos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  GesTarifaItemValorId BIGINT,
  ParImpuestoId BIGINT
);
CREATE TABLE ges_tarifarios_items_valores (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  GesClienteId BIGINT,
  GesProveedorId BIGINT,
  GesTarifarioItemId BIGINT,
  Rango VARCHAR(255),
  Tipo INT,
  Valor DECIMAL(20,4),
  Volumen DECIMAL(20,4)
);
CREATE TABLE ges_tipos_contratos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  IpAddress VARCHAR(255),
  Nombre VARCHAR(255),
  ParPaisId BIGINT,
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE ges_unidades_negocio (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesEmpresaId BIGINT,
  Nombre VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE ges_usuarios (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  CodigoRestablecerPassword VARCHAR(255),
  EsDirector TINYINT(1) DEFAULT 0,
  EsSuperAdmin TINYINT(1) DEFAULT 0,
  Estado INT DEFAULT 1,
  GesEmpresaId BIGINT,
  GesPersonaId BIGINT,
  GesRolId BIGINT,
  GesUnidadNegocioId BIGINT,
  HorasHombre DECIMAL(20,4),
  IpAddress VARCHAR(255),
  Password VARCHAR(255),
  UserAgent VARCHAR(255),
  UserName VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE ges_usuarios_asignados (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesDeptoTraficoId BIGINT,
  GesUsuarioAsignadoId BIGINT,
  GesUsuarioId BIGINT
);
CREATE TABLE ges_usuarios_clientes (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesClienteId BIGINT,
  GesClienteProductoId BIGINT,
  GesClienteSubProductoId BIGINT,
  GesUsuarioId BIGINT
);
CREATE TABLE ges_usuarios_deptos_trafico (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesDeptoTraficoId BIGINT,
  GesUsuarioId BIGINT
);
CREATE TABLE ges_usuarios_directores (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesUsuarioDirectorId BIGINT,
  GesUsuarioId BIGINT
);
CREATE TABLE ges_usuarios_empresas (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesEmpresaId BIGINT,
  GesUsuarioId BIGINT,
  PorDefecto TINYINT(1) DEFAULT 0
);
CREATE TABLE ges_usuarios_informes_entrevista (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesUnidadNegocioId BIGINT,
  GesUsuarioId BIGINT
);
CREATE TABLE ges_usuarios_permisos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesPermisoId BIGINT,
  GesUsuarioId BIGINT
);
CREATE TABLE ges_usuarios_responsables (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesDeptoTraficoId BIGINT,
  GesUsuarioId BIGINT
);
CREATE TABLE ges_usuarios_unidades_negocio (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesUnidadNegocioId BIGINT,
  GesUsuarioId BIGINT,
  PorDefecto TINYINT(1) DEFAULT 0
);
CREATE TABLE hoh_actividad (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  CostoHoras DECIMAL(20,4),
  Estado INT DEFAULT 1,
  Fecha DATETIME,
  GenCategoriaActividadId BIGINT,
  GesClienteId BIGINT,
  GesEmpresaId BIGINT,
  GesUsuarioId BIGINT,
  HoraFinal TIME,
  HoraInicial TIME,
  Hora_final TIME AS (HoraFinal) VIRTUAL,
  Hora_inicial TIME AS (HoraInicial) VIRTUAL,
  Observacion TEXT,
  ParTipoActividadId BIGINT,
  ProPresupuestoId BIGINT,
  TotalHoras DECIMAL(20,4),
  TraOtId BIGINT
);
CREATE TABLE hoh_cierre_registro_diario (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Cerrada TINYINT(1) DEFAULT 0,
  Estado INT DEFAULT 1,
  FechaCierre DATETIME,
  GesUsuarioId BIGINT,
  fecha DATETIME
);
CREATE TABLE par_cajas_compensacion (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  IpAddress VARCHAR(255),
  Nombre VARCHAR(255),
  ParPaisId BIGINT,
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE par_ciudades (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  IpAddress VARCHAR(255),
  Nombre VARCHAR(255),
  ParDeptoId BIGINT,
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE par_clientes_documentos_tipos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  IpAddress VARCHAR(255),
  Nombre VARCHAR(255),
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE par_config_software (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  DiaHabilHorasHombre DECIMAL(20,4),
  Empresas VARCHAR(255),
  Estado INT DEFAULT 1,
  IpAddress VARCHAR(255),
  UserAgent VARCHAR(255),
  UsuarioId BIGINT,
  Usuarios VARCHAR(255)
);
CREATE TABLE par_deptos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  IpAddress VARCHAR(255),
  Nombre VARCHAR(255),
  ParPaisId BIGINT,
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE par_dias_festivos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  FechaFestivo DATETIME
);
CREATE TABLE par_empleados_documentos_tipos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  IpAddress VARCHAR(255),
  Nombre VARCHAR(255),
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE par_empresas_documentos_tipos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  IpAddress VARCHAR(255),
  Nombre VARCHAR(255),
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE par_entidades_cesantias (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  IpAddress VARCHAR(255),
  Nombre VARCHAR(255),
  ParPaisId BIGINT,
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE par_entidades_pension (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  IpAddress VARCHAR(255),
  Nombre VARCHAR(255),
  ParPaisId BIGINT,
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE par_entidades_salud (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  IpAddress VARCHAR(255),
  Nombre VARCHAR(255),
  ParPaisId BIGINT,
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE par_horario_laboral (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Dias VARCHAR(255),
  Estado INT DEFAULT 1,
  HorasHombre TINYINT(1),
  IpAddress VARCHAR(255),
  TotalDiasPorSemana DECIMAL(20,4),
  TotalHorasPorDia DECIMAL(20,4),
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE par_impuestos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Descripcion VARCHAR(255) AS (Nombre) VIRTUAL,
  Estado INT DEFAULT 1,
  GenTipoImpuestoId BIGINT,
  Nombre VARCHAR(255),
  ParPaisId BIGINT,
  Porcentaje DECIMAL(20,4),
  TipoCalculo INT
);
CREATE TABLE par_monetizacion_salarial (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  FechaFinal VARCHAR(10),
  FechaInicial VARCHAR(10),
  Resolucion VARCHAR(255),
  Valor DECIMAL(20,4)
);
CREATE TABLE par_paises (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  IpAddress VARCHAR(255),
  Moneda VARCHAR(255),
  Nombre VARCHAR(255),
  SimboloMonetario VARCHAR(255),
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE par_proveedores_servicios (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  IpAddress VARCHAR(255),
  Nombre VARCHAR(255),
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE par_riesgos_profesionales (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  IpAddress VARCHAR(255),
  Nombre VARCHAR(255),
  ParPaisId BIGINT,
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE par_salario_minimo (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Ano INT,
  Estado INT DEFAULT 1,
  IpAddress VARCHAR(255),
  UserAgent VARCHAR(255),
  UsuarioId BIGINT,
  Valor DECIMAL(20,4)
);
CREATE TABLE par_salarios_integrales (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Anio INT,
  Estado INT DEFAULT 1,
  FechaCreacion DATETIME DEFAULT CURRENT_TIMESTAMP,
  Periodo VARCHAR(10),
  Valor DECIMAL(20,4)
);
CREATE TABLE par_tipos_actividades (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GenCategoriaActividadId BIGINT,
  IpAddress VARCHAR(255),
  Nombre VARCHAR(255),
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE par_tipos_anticipos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  IpAddress VARCHAR(255),
  Nombre VARCHAR(255),
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE par_tipos_credito (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  IpAddress VARCHAR(255),
  Nombre VARCHAR(255),
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE par_tipos_doc_legales (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  IpAddress VARCHAR(255),
  Nombre VARCHAR(255),
  ParPaisId BIGINT,
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE par_tipos_doc_legales_prvd (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  IpAddress VARCHAR(255),
  Nombre VARCHAR(255),
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE par_tipos_documento (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  IpAddress VARCHAR(255),
  Nombre VARCHAR(255),
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE par_tipos_nvd_empleado (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  IpAddress VARCHAR(255),
  Nombre VARCHAR(255),
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE par_tipos_pagos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  IpAddress VARCHAR(255),
  Nombre VARCHAR(255),
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE par_tipos_prd_banco (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  IpAddress VARCHAR(255),
  Nombre VARCHAR(255),
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE par_tipos_preguntas_briefs (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  IpAddress VARCHAR(255),
  Nombre VARCHAR(255),
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE par_tipos_rangos_cantidades (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  IpAddress VARCHAR(255),
  Nombre VARCHAR(255),
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE par_tipos_regimen (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  IpAddress VARCHAR(255),
  Nombre VARCHAR(255),
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE par_tipos_reserva (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  IpAddress VARCHAR(255),
  Nombre VARCHAR(255),
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE par_tipos_tareas (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  FechaHora DATETIME,
  GesDeptoTraficoId BIGINT,
  IpAddress VARCHAR(255),
  Nombre VARCHAR(255),
  UserAgent VARCHAR(255),
  UsuarioId BIGINT
);
CREATE TABLE pro_aprobaciones (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  FechaHora DATETIME DEFAULT CURRENT_TIMESTAMP,
  GenAprobacionStatusId BIGINT,
  GenJerarquiaAprobacionTipoId BIGINT,
  GesJerarquiaAprobacionId BIGINT,
  GesUsuarioId BIGINT,
  PosicionRentabilidad INT,
  ProAnticipoId BIGINT,
  ProFacturaId BIGINT,
  ProLegalizacionId BIGINT,
  ProPresupuestoId BIGINT,
  ProPresupuestoVersionId BIGINT
);
CREATE TABLE pro_aprobaciones_grupos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GenAprobacionStatusId BIGINT,
  GesJerarquiaAprobacionGrupoId BIGINT,
  Nombre VARCHAR(255),
  Orden INT,
  ProAprobacionId BIGINT
);
CREATE TABLE pro_aprobaciones_grupos_usuarios (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  FechaHoraRespuesta DATETIME,
  GenAprobacionStatusId BIGINT,
  GesUsuarioId BIGINT,
  Observacion TEXT,
  ProAprobacionGrupoId BIGINT,
  ProAprobacionId BIGINT
);
CREATE TABLE pro_aprobaciones_respuestas (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  GenAprobacionStatusId BIGINT,
  GesUsuarioId BIGINT,
  Observacion TEXT,
  ProAprobacionGrupoId BIGINT,
  ProAprobacionId BIGINT,
  ProAprobacionUsuarioId BIGINT
);
CREATE TABLE pro_facturas (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Adjunto VARCHAR(255),
  AdjuntoComprimido VARCHAR(255),
  FechaDocumento DATETIME,
  FechaHora DATETIME DEFAULT CURRENT_TIMESTAMP,
  FechaVencimientoDocumento DATETIME,
  GenFacturaEstadoId BIGINT,
  GenFacturaTipoDocumento VARCHAR(255),
  GesUsuarioId BIGINT,
  ImpuestoDocumento DECIMAL(20,4),
  NumeroDocumento VARCHAR(255),
  Observacion TEXT,
  ObservacionCancelacion TEXT,
  ProPresupuestoOrdenCompraId BIGINT,
  ValorDocumento DECIMAL(20,4),
  ValorTotalDocumento DECIMAL(20,4)
);
CREATE TABLE pro_facturas_clientes (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  FechaFactura DATETIME,
  FechaHora DATETIME DEFAULT CURRENT_TIMESTAMP,
  FechaRechazo DATETIME,
  GenFacturaClienteEstadoId BIGINT,
  GesClienteId BIGINT,
  GesClienteProductoId BIGINT,
  GesEmpresaId BIGINT,
  GesUsuarioId BIGINT,
  GesUsuarioRechazaId BIGINT,
  NumeroFactura VARCHAR(255),
  ProPresupuestoId BIGINT,
  ProPresupuestoVersionId BIGINT,
  TraOrdenTrabajoId BIGINT,
  UsuarioId BIGINT,
  ValorFacturaSinIva DECIMAL(20,4),
  ValorIvaFactura DECIMAL(20,4),
  ValorTotalFactura DECIMAL(20,4),
  ValorTotalPagoCliente DECIMAL(20,4)
);
CREATE TABLE pro_facturas_clientes_historicos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Cancelada TINYINT(1) DEFAULT 0,
  Estado INT DEFAULT 1,
  GenFacturaClienteEstadoId BIGINT,
  GesUsuarioId BIGINT,
  GesUsuarioRechazaId BIGINT,
  ProFacturaClienteId BIGINT,
  ProPresupuestoId BIGINT,
  ProPresupuestoVersionId BIGINT,
  UsuarioId BIGINT
);
CREATE TABLE pro_facturas_enviadas (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  FechaHora DATETIME DEFAULT CURRENT_TIMESTAMP,
  GesUsuarioId BIGINT,
  GesUsuarioRecibeId BIGINT,
  NumeroCorte INT,
  ProFacturaId BIGINT,
  ProPresupuestoOrdenCompraId BIGINT
);
CREATE TABLE pro_facturas_historicos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Facturada TINYINT(1) DEFAULT 0,
  FechaHora DATETIME DEFAULT CURRENT_TIMESTAMP,
  GenFacturaEstadoId BIGINT,
  GesUsuarioId BIGINT,
  Observacion TEXT,
  ObservacionCancelacion TEXT,
  ProFacturaId BIGINT,
  ProPresupuestoOrdenCompraId BIGINT,
  Registrada TINYINT(1) DEFAULT 0,
  UsuarioId BIGINT
);
CREATE TABLE pro_facturas_pagos_clientes (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  FechaPago DATETIME,
  GenFacturaPagoClienteEstadoId BIGINT,
  GenFacturaPagoClienteTipoId BIGINT,
  GesUsuarioId BIGINT,
  ProFacturaClienteId BIGINT,
  UsuarioId BIGINT,
  ValorPagado DECIMAL(20,4)
);
CREATE TABLE pro_facturas_pagos_proveedores (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Adjunto VARCHAR(255),
  AdjuntoComprimido VARCHAR(255),
  Estado INT DEFAULT 1,
  FechaCancelacion DATETIME,
  FechaPago DATETIME,
  GenFacturasPagosProveedorEstadosId BIGINT,
  GesUsuarioCancelacionId BIGINT,
  ObservacionCancelacion TEXT,
  ProFacturaProveedorId BIGINT,
  ProOrdenCompraId BIGINT,
  Registrada TINYINT(1) DEFAULT 0,
  TotalDescuentos DECIMAL(20,4),
  TotalFactura DECIMAL(20,4),
  TotalPago DECIMAL(20,4),
  UsuarioId BIGINT
);
CREATE TABLE pro_presupuestos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  AnticiposInteresesBancarios DECIMAL(20,4),
  Bloqueo TINYINT(1) DEFAULT 0,
  CentroCostoCliente VARCHAR(255),
  CostoHoras DECIMAL(20,4),
  DirigidoA VARCHAR(255),
  Estado INT DEFAULT 1,
  Factoring DECIMAL(20,4),
  FechaHora DATETIME DEFAULT CURRENT_TIMESTAMP,
  FechaHoraCreacion DATETIME DEFAULT CURRENT_TIMESTAMP,
  FechaVigenciaFinal DATETIME,
  FechaVigenciaInicial DATETIME,
  GenEstadoPresupuestoId BIGINT,
  GenPresupuestoClasificacionId BIGINT,
  GenPresupuestoTipoId BIGINT,
  GenTipoComisionId BIGINT,
  GesClienteId BIGINT,
  GesEmpresaCentroCostoId BIGINT,
  GesEmpresaClienteNegociacionId BIGINT,
  GesEmpresaId BIGINT,
  GesUsuarioId BIGINT,
  IdentificadorCliente VARCHAR(255),
  LugarEjecucion VARCHAR(255),
  NotaAdicional TEXT,
  NotaLegal TEXT,
  NumeroAprobacion VARCHAR(255),
  PendientePorFacturar DECIMAL(20,4),
  PorcentajeUtilidadComercial DECIMAL(20,4),
  ProPresupuestoVersionId BIGINT,
  Referencia VARCHAR(255),
  RentabilidadBruta DECIMAL(20,4),
  RentabilidadNeta DECIMAL(20,4),
  SubTotalAsociados DECIMAL(20,4),
  SubTotalExterno DECIMAL(20,4),
  SubTotalInterno DECIMAL(20,4),
  TotalActividad DECIMAL(20,4),
  TotalComisionPresupuesto DECIMAL(20,4),
  TotalCostoExterno DECIMAL(20,4),
  TotalCostoInterno DECIMAL(20,4),
  TotalCostoInternoConAsociado DECIMAL(20,4),
  TotalCostosEjecucion DECIMAL(20,4),
  TotalCostosFinancierosMasImpuestos DECIMAL(20,4),
  TotalExcedenteAsociados DECIMAL(20,4),
  TotalFacturado DECIMAL(20,4),
  TotalHoras DECIMAL(20,4),
  TotalImpuestos DECIMAL(20,4),
  TotalImpuestosComisionPresupuesto DECIMAL(20,4),
  TotalRentabilidadBruta DECIMAL(20,4),
  TotalRentabilidadNeta DECIMAL(20,4),
  TotalValoresComisionables DECIMAL(20,4),
  TotalValoresNoComisionables DECIMAL(20,4),
  TotalVolumen DECIMAL(20,4),
  Totalizado TINYINT(1) DEFAULT 0,
  TraOrdenTrabajoId BIGINT,
  UsuarioId BIGINT,
  UtilidadComercial DECIMAL(20,4),
  UtilidadFinal DECIMAL(20,4),
  ValorComision DECIMAL(20,4),
  Volumen DECIMAL(20,4)
);
CREATE TABLE pro_presupuestos_anticipos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Adjuntos TEXT,
  Estado INT DEFAULT 1,
  FechaCreacion DATETIME DEFAULT CURRENT_TIMESTAMP,
  FechaEsperaAnticipo DATETIME,
  FechaLegalizacion DATETIME,
  GenAnticipoEstadoId BIGINT,
  GenAnticipoFormaPagoId BIGINT,
  GesUsuarioId BIGINT,
  Observacion TEXT,
  ProPresupuestoId BIGINT,
  ProPresupuestoVersionId BIGINT,
  TipoAnticipo VARCHAR(255),
  UsuarioId BIGINT,
  ValorDesembolsado DECIMAL(20,4),
  ValorImpuestos DECIMAL(20,4),
  ValorLegalizado DECIMAL(20,4) DEFAULT 0,
  ValorTotalBruto DECIMAL(20,4),
  ValorTotalNeto DECIMAL(20,4)
);
CREATE TABLE pro_presupuestos_anticipos_desembolsos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  FechaDesembolso DATETIME,
  GenAnticipoFormaPagoId BIGINT,
  Observaciones TEXT,
  ProPresupuestoAnticipoId BIGINT,
  UsuarioId BIGINT,
  ValorDesembolsado DECIMAL(20,4)
);
CREATE TABLE pro_presupuestos_anticipos_historicos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  AcumuladoAnticipo DECIMAL(20,4),
  Estado INT DEFAULT 1,
  GenEstadoAnticipoId BIGINT,
  GesUsuarioId BIGINT,
  PresupuestoItemId BIGINT,
  ProAnticipoId BIGINT,
  TotalImpuestoAnticipo DECIMAL(20,4),
  TotalItem DECIMAL(20,4),
  UsuarioId BIGINT,
  ValorImpuestos DECIMAL(20,4),
  ValorTotalBruto DECIMAL(20,4)
);
CREATE TABLE pro_presupuestos_anticipos_items (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  ProPresupuestoAnticipoId BIGINT,
  ProPresupuestoId BIGINT,
  ProPresupuestoItemId BIGINT,
  ProPresupuestoVersionId BIGINT,
  UsuarioId BIGINT,
  ValorImpuestos DECIMAL(20,4),
  ValorTotalBruto DECIMAL(20,4),
  ValorTotalNeto DECIMAL(20,4)
);
CREATE TABLE pro_presupuestos_anticipos_items_impuestos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  ParImpuestoId BIGINT,
  Porcentaje DECIMAL(20,4),
  ProPresupuestoAnticipoItemId BIGINT,
  ProPresupuestoItemId BIGINT,
  Total DECIMAL(20,4),
  UsuarioId BIGINT
);
CREATE TABLE pro_presupuestos_anticipos_legalizaciones (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Adjunto VARCHAR(255),
  Beneficiario VARCHAR(255),
  Ciudad VARCHAR(255),
  Concepto VARCHAR(255),
  Direccion VARCHAR(255),
  Estado INT DEFAULT 1,
  FechaFactura DATETIME,
  GesUsuarioId BIGINT,
  Impuestos DECIMAL(20,4),
  Nit VARCHAR(255),
  NumeroFactura VARCHAR(255),
  ProLegalizacionId BIGINT,
  ProPresupuestoAnticipoId BIGINT,
  ProPresupuestoLegalizacionVersionId BIGINT,
  Retencion DECIMAL(20,4),
  Telefono VARCHAR(255),
  TotalLegalizacion DECIMAL(20,4),
  UsuarioId BIGINT,
  Valor DECIMAL(20,4)
);
CREATE TABLE pro_presupuestos_anticipos_legalizaciones_historicos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GenEstadoLegalizacionId BIGINT,
  GesUsuarioId BIGINT,
  ProLegalizacionId BIGINT,
  UsuarioId BIGINT
);
CREATE TABLE pro_presupuestos_anticipos_legalizaciones_items_impuestos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  ParImpuestoId BIGINT,
  Porcentaje DECIMAL(20,4),
  ProPresupuestoAnticipoLegalizacionItemId BIGINT,
  ProPresupuestoLegalizacionId BIGINT,
  Retencion DECIMAL(20,4),
  Total DECIMAL(20,4),
  UsuarioId BIGINT
);
CREATE TABLE pro_presupuestos_cabeceras_historicos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  CentroCostoCliente VARCHAR(255),
  DirigidoA VARCHAR(255),
  FechaHora DATETIME DEFAULT CURRENT_TIMESTAMP,
  FechaVigenciaFinal DATETIME,
  FechaVigenciaInicial DATETIME,
  GenPresupuestoClasificacionId BIGINT,
  GenTipoComisionId BIGINT,
  GesEmpresaClienteNegociacionId BIGINT,
  IdentificadorCliente VARCHAR(255),
  LugarEjecucion VARCHAR(255),
  NotaAdicional TEXT,
  NumeroAprobacion VARCHAR(255),
  Observaciones TEXT,
  ProPresupuestoId BIGINT,
  ProPresupuestoVersionId BIGINT,
  Referencia VARCHAR(255),
  UsuarioId BIGINT,
  ValorComision DECIMAL(20,4)
);
CREATE TABLE pro_presupuestos_impuestos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesUsuarioId BIGINT,
  Nombre VARCHAR(255),
  ParImpuestoId BIGINT,
  ProPresupuestoId BIGINT,
  ProPresupuestoVersionId BIGINT,
  TotalImpuestosExternos DECIMAL(20,4),
  Valor DECIMAL(20,4)
);
CREATE TABLE pro_presupuestos_items (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  AcumuladoAnticipo DECIMAL(20,4) DEFAULT 0,
  Cantidad DECIMAL(20,4),
  CantidadAsociados DECIMAL(20,4) DEFAULT 0,
  CantidadAsociado DECIMAL(20,4) AS (CantidadAsociados) VIRTUAL,
  Comisionable TINYINT(1) DEFAULT 0,
  CostoExterno DECIMAL(20,4),
  CostoInterno DECIMAL(20,4),
  DescripcionExterna TEXT,
  DescripcionInterna TEXT,
  Dias INT,
  Estado INT DEFAULT 1,
  FechaHora DATETIME DEFAULT CURRENT_TIMESTAMP,
  GesProveedorId BIGINT,
  GesUsuarioId BIGINT,
  Grupo VARCHAR(255),
  GrupoItem VARCHAR(255) AS (Grupo) VIRTUAL,
  Mandato TINYINT(1) DEFAULT 0,
  Nombre VARCHAR(255),
  NombreItem VARCHAR(255) AS (Nombre) VIRTUAL,
  Orden INT,
  ParImpuestoId BIGINT,
  PorcentajeAnticipo DECIMAL(20,4),
  PorcentajeRentabilidadNeta DECIMAL(20,4),
  PorcentajeRentabilidadParcial DECIMAL(20,4),
  ProPresupuestoId BIGINT,
  ProPresupuestoItemId BIGINT,
  ProPresupuestoOrdenCompraId BIGINT,
  ProPresupuestoOrdenProduccionId BIGINT,
  ProPresupuestoVersionId BIGINT,
  ProVersionPresupuestoId BIGINT AS (ProPresupuestoVersionId) VIRTUAL,
  RentabilidadNeta DECIMAL(20,4),
  RentabilidadParcial DECIMAL(20,4),
  SubTotalAsociados DECIMAL(20,4),
  SubTotalExterno DECIMAL(20,4),
  SubTotalInterno DECIMAL(20,4),
  TotalCostoAsociados DECIMAL(20,4),
  TotalImpuestoAnticipo DECIMAL(20,4) DEFAULT 0,
  TotalImpuestosExternos DECIMAL(20,4),
  TotalImpuestosInternos DECIMAL(20,4),
  TotalVolumen DECIMAL(20,4),
  UsuarioId BIGINT,
  ValorUnitarioExterno DECIMAL(20,4),
  ValorUnitarioInterno DECIMAL(20,4),
  Volumen DECIMAL(20,4)
);
CREATE TABLE pro_presupuestos_items_historico (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  AcumuladoAnticipo DECIMAL(20,4),
  Cantidad DECIMAL(20,4),
  CantidadAsociados DECIMAL(20,4),
  Comisionable TINYINT(1) DEFAULT 0,
  CostoExterno DECIMAL(20,4),
  CostoInterno DECIMAL(20,4),
  DescripcionExterna TEXT,
  DescripcionInterna TEXT,
  Dias INT,
  GesProveedorId BIGINT,
  GesUsuarioModificaId BIGINT,
  Grupo VARCHAR(255),
  Mandato TINYINT(1) DEFAULT 0,
  Nombre VARCHAR(255),
  Orden INT,
  PorcentajeAnticipo DECIMAL(20,4),
  PorcentajeRentabilidadNeta DECIMAL(20,4),
  PorcentajeRentabilidadParcial DECIMAL(20,4),
  ProPresupuestoId BIGINT,
  ProPresupuestoItemId BIGINT,
  ProPresupuestoItemInicialId BIGINT,
  ProPresupuestoOrdenCompraId BIGINT,
  ProPresupuestoOrdenProduccionId BIGINT,
  ProPresupuestoVersionId BIGINT,
  RentabilidadNeta DECIMAL(20,4),
  RentabilidadParcial DECIMAL(20,4),
  SubTotalAsociados DECIMAL(20,4),
  SubTotalExterno DECIMAL(20,4),
  SubTotalInterno DECIMAL(20,4),
  TotalCostoAsociados DECIMAL(20,4),
  TotalImpuestoAnticipo DECIMAL(20,4),
  TotalImpuestosExternos DECIMAL(20,4),
  TotalImpuestosInternos DECIMAL(20,4),
  TotalVolumen DECIMAL(20,4),
  ValorUnitarioExterno DECIMAL(20,4),
  ValorUnitarioInterno DECIMAL(20,4),
  Volumen DECIMAL(20,4)
);
CREATE TABLE pro_presupuestos_items_impuestos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesUsuarioId BIGINT,
  ParImpuestoId BIGINT,
  ProPresupuestoItemId BIGINT,
  Tipo INT,
  Total DECIMAL(20,4)
);
-- The items that advances are requested on, as PresupuestoItemAnticipoBl reads them.
CREATE VIEW pro_presupuestos_items_view AS SELECT * FROM pro_presupuestos_items;
CREATE TABLE pro_presupuestos_legalizaciones (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  FechaHora DATETIME DEFAULT CURRENT_TIMESTAMP,
  GenLegalizacionEstadoId BIGINT,
  GesUsuarioId BIGINT,
  ProPresupuestoAnticipoId BIGINT,
  ProPresupuestoLegalizacionVersionId BIGINT,
  Retencion DECIMAL(20,4),
  Total DECIMAL(20,4),
  TotalImpuestos DECIMAL(20,4),
  TotalLegalizado DECIMAL(20,4),
  TotalValor DECIMAL(20,4),
  UsuarioId BIGINT
);
CREATE TABLE pro_presupuestos_legalizaciones_versiones (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GenLegalizacionEstadoId BIGINT,
  GesUsuarioId BIGINT,
  ObservacionAprobacion TEXT,
  ProPresupuestoAnticipoId BIGINT,
  ProPresupuestoLegalizacionId BIGINT,
  Retencion DECIMAL(20,4),
  Total DECIMAL(20,4),
  TotalImpuestos DECIMAL(20,4),
  TotalValor DECIMAL(20,4),
  UsuarioId BIGINT,
  Version INT
);
CREATE TABLE pro_presupuestos_ordenes_compras (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Facturada TINYINT(1) DEFAULT 0,
  FechaEntrega DATETIME,
  FechaHoraCancelacion DATETIME,
  FechaHoraCreacion DATETIME DEFAULT CURRENT_TIMESTAMP,
  FechaRadicacion DATETIME,
  FechaVigenciaFinal DATETIME,
  FechaVigenciaInicial DATETIME,
  GenOrdenFormaPagoId BIGINT,
  GenPresupuestoOrdenCompraEstadoId BIGINT,
  GesProveedorId BIGINT,
  GesUsuarioCancelacionId BIGINT,
  GesUsuarioId BIGINT,
  Impuesto DECIMAL(20,4),
  LugarEntrega VARCHAR(255),
  NotaLegal TEXT,
  Observacion TEXT,
  ObservacionesCancelacion TEXT,
  ProPresupuestoId BIGINT,
  ProPresupuestoOrdenProduccionId BIGINT,
  ProPresupuestoVersionId BIGINT,
  Registrada TINYINT(1) DEFAULT 0,
  SubTotal DECIMAL(20,4),
  Total DECIMAL(20,4),
  TotalImpuestos DECIMAL(20,4),
  TotalVolumen DECIMAL(20,4)
);
CREATE TABLE pro_presupuestos_ordenes_compras_items (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  AcumuladoAnticipo DECIMAL(20,4),
  Cantidad DECIMAL(20,4),
  CantidadAsociados DECIMAL(20,4),
  Comisionable TINYINT(1) DEFAULT 0,
  CostoExterno DECIMAL(20,4),
  CostoInterno DECIMAL(20,4),
  DescripcionExterna TEXT,
  DescripcionInterna TEXT,
  Dias INT,
  Estado INT DEFAULT 1,
  FechaHora DATETIME,
  GesProveedorId BIGINT,
  GesUsuarioId BIGINT,
  Grupo VARCHAR(255),
  Mandato TINYINT(1) DEFAULT 0,
  Nombre VARCHAR(255),
  Orden INT,
  PorcentajeAnticipo DECIMAL(20,4),
  PorcentajeRentabilidadNeta DECIMAL(20,4),
  PorcentajeRentabilidadParcial DECIMAL(20,4),
  ProPresupuestoId BIGINT,
  ProPresupuestoItemId BIGINT,
  ProPresupuestoItemPrincipalId BIGINT,
  ProPresupuestoOrdenCompraId BIGINT,
  ProPresupuestoOrdenProduccionId BIGINT,
  ProPresupuestoVersionId BIGINT,
  RentabilidadNeta DECIMAL(20,4),
  RentabilidadParcial DECIMAL(20,4),
  SubTotalAsociados DECIMAL(20,4),
  SubTotalExterno DECIMAL(20,4),
  SubTotalInterno DECIMAL(20,4),
  TotalCostoAsociados DECIMAL(20,4),
  TotalImpuestoAnticipo DECIMAL(20,4),
  TotalImpuestosExternos DECIMAL(20,4),
  TotalImpuestosInternos DECIMAL(20,4),
  TotalVolumen DECIMAL(20,4),
  UsuarioId BIGINT,
  ValorUnitarioExterno DECIMAL(20,4),
  ValorUnitarioInterno DECIMAL(20,4),
  Volumen DECIMAL(20,4)
);
CREATE TABLE pro_presupuestos_ordenes_produccion (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  FechaEntrega DATETIME,
  FechaHoraCancelacion DATETIME,
  FechaHoraCreacion DATETIME DEFAULT CURRENT_TIMESTAMP,
  FechaRadicacion DATETIME,
  FechaVigenciaFinal DATETIME,
  FechaVigenciaInicial DATETIME,
  GenOrdenFormaPagoId BIGINT,
  GenPresupuestoOrdenProduccionEstadoId BIGINT,
  GesProveedorId BIGINT,
  GesUsuarioCancelacionId BIGINT,
  GesUsuarioId BIGINT,
  LugarEntrega VARCHAR(255),
  NotaLegal TEXT,
  Observacion TEXT,
  ObservacionesCancelacion TEXT,
  ProPresupuestoId BIGINT,
  ProPresupuestoVersionId BIGINT,
  SubTotal DECIMAL(20,4),
  Total DECIMAL(20,4),
  TotalImpuestos DECIMAL(20,4),
  TotalVolumen DECIMAL(20,4)
);
CREATE TABLE pro_presupuestos_versiones (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  AnticiposInteresesBancarios DECIMAL(20,4),
  Estado INT DEFAULT 1,
  Factoring DECIMAL(20,4),
  FechaHora DATETIME DEFAULT CURRENT_TIMESTAMP,
  FechaHoraCreacion DATETIME DEFAULT CURRENT_TIMESTAMP,
  GenEstadoPresupuestoId BIGINT,
  GesUsuarioId BIGINT,
  ObservacionAprobacion TEXT,
  PorcentajeUtilidadComercial DECIMAL(20,4),
  ProPresupuestoId BIGINT,
  RentabilidadBruta DECIMAL(20,4),
  RentabilidadNeta DECIMAL(20,4),
  SubTotalAsociados DECIMAL(20,4),
  SubTotalExterno DECIMAL(20,4),
  SubTotalInterno DECIMAL(20,4),
  TotalActividad DECIMAL(20,4),
  TotalComisionPresupuesto DECIMAL(20,4),
  TotalCostoExterno DECIMAL(20,4),
  TotalCostoInterno DECIMAL(20,4),
  TotalCostoInternoConAsociado DECIMAL(20,4),
  TotalCostosEjecucion DECIMAL(20,4),
  TotalCostosFinancierosMasImpuestos DECIMAL(20,4),
  TotalExcedenteAsociados DECIMAL(20,4),
  TotalImpuestos DECIMAL(20,4),
  TotalImpuestosComisionPresupuesto DECIMAL(20,4),
  TotalRentabilidadBruta DECIMAL(20,4),
  TotalRentabilidadNeta DECIMAL(20,4),
  TotalValoresComisionables DECIMAL(20,4),
  TotalValoresNoComisionables DECIMAL(20,4),
  TotalVolumen DECIMAL(20,4),
  UtilidadComercial DECIMAL(20,4),
  UtilidadFinal DECIMAL(20,4),
  VersionExterna INT,
  VersionInterna INT
);
CREATE TABLE rep_reportes (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Campo VARCHAR(255),
  Consulta TEXT
);
CREATE TABLE tra_brief_archivos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Nombre VARCHAR(255),
  Path VARCHAR(255),
  TraBriefId BIGINT
);
CREATE TABLE tra_briefs (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  FechaEntrega DATETIME,
  FechaHora DATETIME,
  FechaHoraCreacion DATETIME DEFAULT CURRENT_TIMESTAMP,
  GesBriefId BIGINT,
  GesUsuarioId BIGINT,
  Nombre VARCHAR(255),
  Observacion TEXT,
  TraOrdenTrabajoId BIGINT
);
CREATE TABLE tra_campanas (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Descripcion TEXT,
  Estado INT DEFAULT 1,
  GesClienteId BIGINT,
  GesEmpresaId BIGINT
);
CREATE TABLE tra_informes_entrevista (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  FechaHoraCreacion DATETIME DEFAULT CURRENT_TIMESTAMP,
  FechaReunion DATETIME,
  GenTipoInforme VARCHAR(255),
  GenTipoReunionId BIGINT,
  GesUsuarioId BIGINT,
  HoraFin TIME,
  HoraInicio TIME,
  InformacionGeneral VARCHAR(255),
  LugarReunion VARCHAR(255),
  Motivo TEXT,
  Nota TEXT,
  ParCiudadId BIGINT,
  ParDeptoId BIGINT,
  Temas VARCHAR(255),
  Titulo VARCHAR(255),
  TraOrdenTrabajoId BIGINT
);
CREATE TABLE tra_informes_entrevista_asistentes_agencia (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesUsuarioId BIGINT,
  Tipo INT,
  TraInformeEntrevistaId BIGINT
);
CREATE TABLE tra_informes_entrevista_asistentes_cliente (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Correo VARCHAR(255),
  Nombre VARCHAR(255),
  Tipo INT,
  TraInformeEntrevistaId BIGINT
);
CREATE TABLE tra_informes_entrevista_compromisos_agencia (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Compromiso VARCHAR(255),
  Fecha DATETIME,
  GesUsuarioId BIGINT,
  TraInformeEntrevistaId BIGINT
);
CREATE TABLE tra_informes_entrevista_compromisos_cliente (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Compromiso VARCHAR(255),
  Fecha DATETIME,
  Nombre VARCHAR(255),
  TraInformeEntrevistaId BIGINT
);
CREATE TABLE tra_informes_entrevista_temas (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Tema VARCHAR(255),
  TraInformeEntrevistaId BIGINT
);
CREATE TABLE tra_ordenes_trabajo (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Codigo VARCHAR(255),
  CostoHoras DECIMAL(20,4),
  Descripcion TEXT,
  Estado INT DEFAULT 1,
  FechaHora DATETIME DEFAULT CURRENT_TIMESTAMP,
  FechaHoraCreacion DATETIME DEFAULT CURRENT_TIMESTAMP,
  GenEstadoOrdenTrabajoId BIGINT,
  GesClienteId BIGINT,
  GesClienteProductoId BIGINT,
  GesEjecutivoId BIGINT AS (GesUsuarioEjecutivoId) VIRTUAL,
  GesEmpresaClienteContactoId BIGINT,
  GesEmpresaId BIGINT,
  GesSubProductoId BIGINT,
  GesUnidadNegocioId BIGINT,
  GesUsuarioDirectorId BIGINT,
  GesUsuarioEjecutivoId BIGINT,
  GesUsuarioId BIGINT,
  GesUsuarioProductorEjecutivoId BIGINT,
  Referencia VARCHAR(255),
  TotalHoras DECIMAL(20,4),
  TraCampanaId BIGINT,
  bloqueo TINYINT(1) DEFAULT 0
);
CREATE TABLE tra_ordenes_trabajo_estados_historicos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  FechaHora DATETIME,
  GenEstadoOrdenTrabajoId BIGINT,
  GenOrdenTrabajoRazonId BIGINT,
  GesUsuarioId BIGINT,
  Justificacion TEXT,
  TraOrdenTrabajoId BIGINT
);
CREATE TABLE tra_ordenes_trabajo_historicos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Descripcion TEXT,
  FechaHora DATETIME DEFAULT CURRENT_TIMESTAMP,
  GesEmpresaClienteContactoId BIGINT,
  GesUsuarioDirectorId BIGINT,
  GesUsuarioEjecutivoId BIGINT,
  GesUsuarioId BIGINT,
  GesUsuarioProductorEjecutivoId BIGINT,
  Observaciones TEXT,
  Referencia VARCHAR(255),
  TraOrdenTrabajoId BIGINT
);
CREATE TABLE tra_ordenes_trabajo_traslados (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  GesUsuarioId BIGINT,
  Observaciones TEXT,
  TraOrdenTrabajoNuevaId BIGINT,
  TraOrdenTrabajoTrasladadaId BIGINT
);
CREATE TABLE tra_respuesta_brief (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  GesBriefPreguntaId BIGINT,
  Respuesta TEXT,
  TraBriefId BIGINT
);
CREATE TABLE tra_tarea_administrativa_solicitud (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Fecha DATETIME,
  FechaCierre DATETIME,
  Fecha_Hora DATETIME DEFAULT CURRENT_TIMESTAMP,
  GenTareaAdministrativaSolicitudEstadoId BIGINT DEFAULT 1,
  GenTareaAdministrativaTipoRequerimientoId BIGINT,
  GenTraficoAdministrativoMarcaId BIGINT DEFAULT 1,
  GesDeptoId BIGINT,
  GesUsuarioCierreId BIGINT,
  GesUsuarioId BIGINT,
  Observacion TEXT,
  ObservacionCierre TEXT,
  Titulo VARCHAR(255)
);
CREATE TABLE tra_tarea_administrativa_solicitud_archivo (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Nombre VARCHAR(255),
  Path VARCHAR(255),
  traTareaAdministrativaSolicitudId BIGINT
);
CREATE TABLE tra_tarea_administrativa_solicitud_director (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  GesUsuarioId BIGINT,
  TraTareaAdministrativaId BIGINT
);
CREATE TABLE tra_tarea_administrativa_status (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  FechaHora DATETIME DEFAULT CURRENT_TIMESTAMP,
  GesUsuarioId BIGINT,
  Observacion TEXT,
  TipoStatus VARCHAR(255),
  traTareaAdministrativaSolicitudId BIGINT
);
CREATE TABLE tra_tarea_cliente_solicitud (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  FechaHora DATETIME DEFAULT CURRENT_TIMESTAMP,
  GenGruposSolicitudesClientesId BIGINT,
  GenTareaClienteSolicitudEstadoId BIGINT,
  GesDepartamentoId BIGINT,
  GesUsuarioId BIGINT,
  Titulo VARCHAR(255)
);
CREATE TABLE tra_tarea_cliente_solicitud_contacto (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Cargo VARCHAR(255),
  Celular VARCHAR(255),
  Estado INT DEFAULT 1,
  FechaHora DATETIME,
  FechaNacimiento DATETIME,
  IpAddress VARCHAR(255),
  NombreCompleto VARCHAR(255),
  PrimerApellido VARCHAR(255),
  PrimerNombre VARCHAR(255),
  SegundoApellido VARCHAR(255),
  SegundoNombre VARCHAR(255),
  Telefono VARCHAR(255),
  TraTareaClienteId BIGINT,
  UserAgent VARCHAR(255),
  Usuarioid VARCHAR(255),
  correo VARCHAR(255)
);
CREATE TABLE tra_tarea_cliente_solicitud_observacion (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  FechaHora DATETIME DEFAULT CURRENT_TIMESTAMP,
  GesUsuarioId BIGINT,
  Observacion TEXT,
  TraTareaClienteSolicitudId BIGINT
);
CREATE TABLE tra_tarea_cliente_solicitud_responsable (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesUsuarioId BIGINT,
  TraTareaClienteSolicitudId BIGINT
);
CREATE TABLE tra_tarea_cliente_solicitud_status (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  FechaHora DATETIME DEFAULT CURRENT_TIMESTAMP,
  GesUsuarioId BIGINT,
  Observacion TEXT,
  Status VARCHAR(255),
  TraTareaClienteSolicitudId BIGINT
);
CREATE TABLE tra_tarea_pendiente_solicitud (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  FechaEntrega DATETIME,
  FechaHora DATETIME DEFAULT CURRENT_TIMESTAMP,
  GenGruposSolicitudesPendientesId BIGINT,
  GenTareaPendienteSolicitudEstadoId BIGINT,
  GesDepartamentoId BIGINT,
  GesUsuarioId BIGINT,
  Titulo VARCHAR(255)
);
CREATE TABLE tra_tarea_pendiente_solicitud_contacto (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Cargo VARCHAR(255),
  Celular VARCHAR(255),
  Estado INT DEFAULT 1,
  FechaHora DATETIME,
  FechaNacimiento DATETIME,
  IpAddress VARCHAR(255),
  NombreCompleto VARCHAR(255),
  PrimerApellido VARCHAR(255),
  PrimerNombre VARCHAR(255),
  SegundoApellido VARCHAR(255),
  SegundoNombre VARCHAR(255),
  Telefono VARCHAR(255),
  TraTareaPendienteId BIGINT,
  UserAgent VARCHAR(255),
  Usuarioid VARCHAR(255),
  correo VARCHAR(255)
);
CREATE TABLE tra_tarea_pendiente_solicitud_observacion (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  FechaHora DATETIME DEFAULT CURRENT_TIMESTAMP,
  GesUsuarioId BIGINT,
  Observacion TEXT,
  TraTareaPendienteSolicitudId BIGINT
);
CREATE TABLE tra_tarea_pendiente_solicitud_responsable (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesUsuarioId BIGINT,
  TraTareaPendienteSolicitudId BIGINT
);
CREATE TABLE tra_tarea_pendiente_solicitud_status (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  FechaHora DATETIME DEFAULT CURRENT_TIMESTAMP,
  GesUsuarioId BIGINT,
  Observacion TEXT,
  Status VARCHAR(255),
  TraTareaPendienteSolicitudId BIGINT
);
CREATE TABLE tra_tareas (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Descripcion TEXT,
  Estado INT DEFAULT 1,
  FechaEntrega DATETIME,
  FechaHora DATETIME DEFAULT CURRENT_TIMESTAMP,
  FechaHoraCancelacion DATETIME,
  FechaHoraCreacion DATETIME DEFAULT CURRENT_TIMESTAMP,
  FechaHoraFinalizacion DATETIME,
  GenTareaEstadoId BIGINT,
  GesDeptoId BIGINT AS (GesDeptoTraficoId) VIRTUAL,
  GesDeptoTraficoId BIGINT,
  GesUsuarioId BIGINT,
  HoraEntrega TIME,
  Numero VARCHAR(255),
  ObservacionesCancelacion TEXT,
  ObservacionesFinalizacion TEXT,
  ParTipoTareaId BIGINT,
  ProPresupuestoId BIGINT,
  Titulo VARCHAR(255),
  TraOrdenTrabajoId BIGINT,
  TraTareaPadreId BIGINT,
  TraTareaRespuestaId BIGINT
);
CREATE TABLE tra_tareas_administrativas_contactos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Cargo VARCHAR(255),
  Celular VARCHAR(255),
  Correo VARCHAR(255),
  Direccion VARCHAR(255),
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255),
  TelefonoFijo VARCHAR(255),
  traTareaAdministrativaSolicitudId BIGINT
);
CREATE TABLE tra_tareas_archivos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255),
  Path VARCHAR(255),
  TraTareaId BIGINT
);
CREATE TABLE tra_tareas_cambios_fechas (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  FechaAntigua DATETIME,
  FechaHora DATETIME,
  FechaNueva DATETIME,
  GesUsuarioId BIGINT,
  HoraAntigua TIME,
  HoraNueva TIME,
  Observaciones TEXT,
  TraTareaId BIGINT
);
CREATE TABLE tra_tareas_piezas_arte (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Cantidad DECIMAL(20,4),
  Estado INT DEFAULT 1,
  GesPiezaArteId BIGINT,
  Total DECIMAL(20,4),
  TraTareaId BIGINT,
  UsuarioId BIGINT
);
CREATE TABLE tra_tareas_status_clientes (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  FechaEntrega DATETIME,
  FechaHora DATETIME DEFAULT CURRENT_TIMESTAMP,
  GenTareaStatusClienteId BIGINT,
  GesUsuarioId BIGINT,
  Observaciones TEXT,
  TraTareaId BIGINT
);
CREATE TABLE tra_tareas_usuarios (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  FechaHoraLectura DATETIME,
  GenTareaTipoAsignacionId BIGINT,
  GesUsuarioId BIGINT,
  Lectura TINYINT(1) DEFAULT 0,
  TraTareaId BIGINT
);

-- The activity types under the name and column that ComparativoUsuarioBl reads.
CREATE VIEW hoh_tipo_actividad AS SELECT Id, Nombre AS descripcion FROM par_tipos_actividades;
-- The client contacts that ClienteContactoBl writes and reads under both names.
CREATE VIEW ges_clientes_contactos AS SELECT * FROM ges_empresas_clientes_contactos;
-- The employees' pay, which EmpleadoBl stores on ges_empleados, as the cost reports read it.
CREATE VIEW ges_salarios AS SELECT Id, Id AS GesEmpleadoId, SalarioBase, BonoAlimentacion, BeneficiosNoPrestacionales AS BeneficiosNoPrestaciones, Otros FROM ges_empleados;
-- The associates, which PresupuestoItemAsociadoBl stores as items under their parent item.
CREATE VIEW pro_presupuestos_asociados AS SELECT Id, Estado, GesProveedorId, ProPresupuestoItemId, ProPresupuestoOrdenCompraId, Nombre AS NombreAsociado, Dias, Cantidad, ValorUnitarioInterno AS ValorUnitario FROM pro_presupuestos_items WHERE ProPresupuestoItemId IS NOT NULL;
-- The advanced items, which PresupuestoItemAnticipoBl stores per advance; an associate is reached through its item id.
CREATE VIEW pro_anticipos_items AS SELECT Id, ProPresupuestoAnticipoId, ProPresupuestoItemId, NULL AS ProPresupuestoAsociadoId FROM pro_presupuestos_anticipos_items;
