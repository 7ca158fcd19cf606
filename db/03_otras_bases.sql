-- Two queries name their table with another database: ReporteBl.Logo reads process_developer.ges_empresas
-- and ApiTraficoBL process.ges_presupuestos_generales. Both are views of this database's tables.
CREATE DATABASE IF NOT EXISTS process_developer;
CREATE OR REPLACE VIEW process_developer.ges_empresas AS SELECT * FROM ges_empresas;
CREATE DATABASE IF NOT EXISTS process;
CREATE OR REPLACE VIEW process.ges_presupuestos_generales AS SELECT * FROM ges_presupuestos_generales;
GRANT SELECT ON process_developer.* TO 'bl'@'localhost', 'bl'@'127.0.0.1';
GRANT SELECT ON process.* TO 'bl'@'localhost', 'bl'@'127.0.0.1';
