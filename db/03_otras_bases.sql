-- Three queries name their table with another database: ReporteBl.Logo reads process_developer.ges_empresas,
-- ApiTraficoBL process.ges_presupuestos_generales and pro.rep_reportes. Each is a view of this database's table.
CREATE DATABASE IF NOT EXISTS process_developer;
CREATE OR REPLACE VIEW process_developer.ges_empresas AS SELECT * FROM ges_empresas;
CREATE DATABASE IF NOT EXISTS process;
CREATE OR REPLACE VIEW process.ges_presupuestos_generales AS SELECT * FROM ges_presupuestos_generales;
CREATE DATABASE IF NOT EXISTS pro;
CREATE OR REPLACE VIEW pro.rep_reportes AS SELECT * FROM rep_reportes;
GRANT SELECT ON pro.* TO 'bl'@'localhost', 'bl'@'127.0.0.1';
GRANT SELECT ON process_developer.* TO 'bl'@'localhost', 'bl'@'127.0.0.1';
GRANT SELECT ON process.* TO 'bl'@'localhost', 'bl'@'127.0.0.1';
