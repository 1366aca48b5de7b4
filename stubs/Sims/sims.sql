-- Stand-in for the school MIS database (SIMS .net); see README.md, "Stand-ins".
-- Schema and seed of the SQLite file that stubs/Sims opens as <ServerName>/<DatabaseName>.db and
-- attaches as "sims". Create it with: sqlite3 <folder>/SIMS.db < stubs/Sims/sims.sql
-- Seeded MIS user: login "jadams", password "Admissions1" (stored as Encrypt64.EncryptPassword gives it).
-- Column types use SQL Server names (INT, DATETIME, BIT, ...): the stand-in returns them as those types.

CREATE TABLE school (school_id INT PRIMARY KEY, school_name VARCHAR(100) NOT NULL, lea_number VARCHAR(3) NOT NULL, lea_name VARCHAR(100), school_number VARCHAR(4) NOT NULL);
CREATE TABLE system_configuration (extended_region_code VARCHAR(10) NOT NULL, dataset_type VARCHAR(20) NOT NULL);
CREATE TABLE person (person_id INTEGER PRIMARY KEY, external_id VARCHAR(36) UNIQUE, surname VARCHAR(100), forename VARCHAR(100));
CREATE TABLE db_user (login_name VARCHAR(100) PRIMARY KEY COLLATE NOCASE, person_id INT REFERENCES person, short_name VARCHAR(50), password VARCHAR(100));
CREATE TABLE db_signature (signature INTEGER PRIMARY KEY AUTOINCREMENT, login_name VARCHAR(100) NOT NULL, module_code VARCHAR(10), workstation VARCHAR(100), mode VARCHAR(1), started DATETIME NOT NULL);
CREATE TABLE system_group (group_id INTEGER PRIMARY KEY, code VARCHAR(20) NOT NULL UNIQUE, description VARCHAR(100));
CREATE TABLE system_group_membership (person_id INT NOT NULL REFERENCES person, group_id INT NOT NULL REFERENCES system_group, start_date DATETIME NOT NULL, end_date DATETIME);

INSERT INTO school VALUES (1, 'Northfield Primary School', '999', 'Northshire', '1234');
INSERT INTO system_configuration VALUES ('ENG', 'Live');
INSERT INTO person VALUES (1, 'a2011979-710b-417c-b7f6-c0e1fc97a9dc', 'Adams', 'Jane');
INSERT INTO db_user VALUES ('jadams', 1, 'ADAMSJ', 'saBm4H1IYtVCtuh/1q/N/WEW0Uf1hVEO831AaumMkkE=');
INSERT INTO system_group VALUES (1, 'RA:Officer', 'Admission Officer'), (2, 'ClassTeach', 'Class Teacher'), (3, 'CurrMan', 'Curricular Manager'),
  (4, 'ASM:Oper', 'Assessment Operator'), (5, 'ASM:Coord', 'Assessment Co-Ordinator');
INSERT INTO system_group_membership VALUES (1, 1, '2020-09-01', NULL), (1, 2, '2020-09-01', NULL), (1, 3, '2020-09-01', NULL),
  (1, 4, '2020-09-01', NULL), (1, 5, '2020-09-01', NULL);
