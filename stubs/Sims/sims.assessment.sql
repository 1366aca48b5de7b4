-- Stand-in for the school MIS database (SIMS .net); see README.md, "Stand-ins".
-- Assessment: aspects (MaintainAspect), their performance categories, results (OfficeMLResultImport)
-- and the Assessment Manager module (PerformanceCache.AMModule); and the sims.* view of aspects that
-- the app reads with its own SQL. Runs after sims.sql (which has the person table).

CREATE TABLE asm_aspect_type (code VARCHAR(1) PRIMARY KEY, description VARCHAR(50) NOT NULL);
CREATE TABLE asm_aspect (aspect_id INTEGER PRIMARY KEY, name VARCHAR(100) NOT NULL, description VARCHAR(255), column_heading VARCHAR(30) NOT NULL,
  aspect_type_code VARCHAR(1) NOT NULL REFERENCES asm_aspect_type, active BIT NOT NULL DEFAULT 1);
CREATE TABLE asm_aspect_category (aspect_id INT NOT NULL REFERENCES asm_aspect, category_id INT NOT NULL, PRIMARY KEY (aspect_id, category_id));
CREATE TABLE asm_module (module_id INTEGER PRIMARY KEY, code VARCHAR(10) NOT NULL UNIQUE, description VARCHAR(100));
-- One result of a person for an aspect in a result set; a later import replaces it.
CREATE TABLE asm_result (result_id INTEGER PRIMARY KEY, aspect_id INT NOT NULL REFERENCES asm_aspect, person_id INT NOT NULL REFERENCES person, result_set_id INT NOT NULL,
  template_id INT, result_date DATETIME, result VARCHAR(4000), entry_date DATETIME, operator_id INT, module_id INT REFERENCES asm_module, school_id INT REFERENCES school,
  UNIQUE (aspect_id, person_id, result_set_id));

CREATE VIEW rpt_vix_asm_Aspect_710 AS
  SELECT a.aspect_id, a.name AS aspect_name, a.column_heading, a.description AS aspect_description, t.description AS aspect_type, CASE WHEN a.active THEN 'T' ELSE 'F' END AS active
  FROM asm_aspect a JOIN asm_aspect_type t ON t.code = a.aspect_type_code;

INSERT INTO asm_aspect_type VALUES ('C', 'Comment'), ('G', 'Grade'), ('I', 'Integer'), ('D', 'Decimal');
INSERT INTO asm_module VALUES (1, 'AM', 'Assessment Manager');
