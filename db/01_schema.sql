-- The tables and columns that the BL's SQL names (plainest form: no foreign keys).
SET NAMES utf8mb4;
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
CREATE TABLE gen_estados_ordenes_trabajo (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255),
  Sigla VARCHAR(255)
);
CREATE TABLE gen_estados_presupuestos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255)
);
CREATE TABLE gen_facturas_clientes_estados (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Sigla VARCHAR(255)
);
CREATE TABLE gen_facturas_estados (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Sigla VARCHAR(255)
);
CREATE TABLE gen_facturas_pagos_clientes_tipos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255),
  Sigla VARCHAR(255)
);
CREATE TABLE gen_facturas_tipos_documentos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255)
);
CREATE TABLE gen_impuestos_periocidad_pago (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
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
  Nombre VARCHAR(255)
);
CREATE TABLE gen_presupuestos_clasificaciones (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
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
CREATE TABLE gen_tareas_status_clientes (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255)
);
CREATE TABLE gen_tipos_bancos_productos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255)
);
CREATE TABLE gen_tipos_impuestos (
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
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255)
);
CREATE TABLE ges_cargos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesRolId BIGINT,
  Nombre VARCHAR(255)
);
CREATE TABLE ges_empleados (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  CorreoEmpresarial VARCHAR(255),
  Estado INT DEFAULT 1,
  GesCargoId BIGINT,
  GesEmpresaId BIGINT,
  GesPersonaId BIGINT
);
CREATE TABLE ges_empresas (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  NombreComercial VARCHAR(255)
);
CREATE TABLE ges_permisos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255)
);
CREATE TABLE ges_personas (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Correo VARCHAR(255),
  Documento VARCHAR(255),
  EsSuperAdmin TINYINT(1) DEFAULT 0,
  Estado INT DEFAULT 1,
  FechaNacimiento DATETIME,
  Foto VARCHAR(255),
  NombreCompleto VARCHAR(255),
  PrimerApellido VARCHAR(255),
  PrimerNombre VARCHAR(255),
  SegundoApellido VARCHAR(255),
  SegundoNombre VARCHAR(255)
);
CREATE TABLE ges_roles (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255)
);
CREATE TABLE ges_roles_permisos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesPermisoId BIGINT,
  GesRolId BIGINT
);
CREATE TABLE ges_unidades_negocio (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255)
);
CREATE TABLE ges_usuarios (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  CodigoRestablecerPassword VARCHAR(255),
  EsSuperAdmin TINYINT(1) DEFAULT 0,
  Estado INT DEFAULT 1,
  GesEmpresaId BIGINT,
  GesPersonaId BIGINT,
  GesRolId BIGINT,
  GesUnidadNegocioId BIGINT,
  Password VARCHAR(255),
  UserName VARCHAR(255)
);
CREATE TABLE ges_usuarios_empresas (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesEmpresaId BIGINT,
  GesUsuarioId BIGINT
);
CREATE TABLE ges_usuarios_permisos (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  GesPermisoId BIGINT,
  GesUsuarioId BIGINT
);
CREATE TABLE par_paises (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Moneda VARCHAR(255),
  Nombre VARCHAR(255),
  SimboloMonetario VARCHAR(255)
);
CREATE TABLE par_tipos_documento (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255)
);
CREATE TABLE par_tipos_preguntas_briefs (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Estado INT DEFAULT 1,
  Nombre VARCHAR(255)
);
