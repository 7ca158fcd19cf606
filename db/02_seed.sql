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
