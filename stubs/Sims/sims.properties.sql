-- Stand-in for the school MIS database (SIMS .net); see README.md, "Stand-ins".
-- The school's properties that the app compares with the server's: more lookup values in
-- sims.people.sql's lookup table (IDs from 101, clear of the people's; an inactive religion among
-- them), a medical practice and a social services agency, the user defined fields, and the academic
-- year each user works in; and the school's address and the formats of the addressees the app
-- builds (ParentalAddresseeFormatType 'Default' or 'Initials', ContactAddresseeFormat
-- 'TitleInitialAndSurname' or 'TitleAndSurname'). Runs after
-- sims.people.sql, whose tables it fills.

-- A user defined field is held on a root entity type and is for sub entity types (the lookup
-- table's RootEntityType and SubEntityType); its bounds are text, read as its type takes them.
CREATE TABLE udf_field (field_id INTEGER PRIMARY KEY, description VARCHAR(100) NOT NULL, field_type VARCHAR(20) NOT NULL, root_entity_type_id INT NOT NULL,
  active BIT NOT NULL DEFAULT 1, min_value VARCHAR(20), max_value VARCHAR(20));
CREATE TABLE udf_field_sub_entity_type (field_id INT NOT NULL REFERENCES udf_field, sub_entity_type_id INT NOT NULL, PRIMARY KEY (field_id, sub_entity_type_id));
CREATE TABLE udf_lookup_value (lookup_value_id INTEGER PRIMARY KEY, field_id INT NOT NULL REFERENCES udf_field, code VARCHAR(20), description VARCHAR(100) NOT NULL, active BIT NOT NULL DEFAULT 1);
-- The academic year (curr_academic_year's event_instance_id) a user chose to work in.
CREATE TABLE user_option (person_id INTEGER PRIMARY KEY REFERENCES person, academic_year_id INT);

INSERT INTO lookup (lookup_type, lookup_id, code, description, active, display_order) VALUES
  ('Religion', 101, 'HUM', 'Humanist', 0, 3),
  ('AdmissionYear', 101, '2026/2027', '2026/2027', 1, 1),
  ('ApplicationSubject', 101, 'FR', 'French', 1, 1), ('ApplicationSubject', 102, 'MU', 'Music', 1, 2),
  ('AgencyType', 101, 'SOC', 'Social Services', 1, 2),
  ('RootEntityType', 101, 'APP', 'Application', 1, 2), ('SubEntityType', 101, 'APL', 'Applicant', 1, 3);

INSERT INTO address (address_id, house_number, street, town, post_town, county, postcode, country) VALUES
  (101, '3', 'Station Road', 'Northfield', 'Northfield', 'Northshire', 'NF3 6EF', 'United Kingdom'),
  (102, NULL, 'School Lane', 'Northfield', 'Northfield', 'Northshire', 'NF1 1AA', 'United Kingdom');
ALTER TABLE school ADD COLUMN address_id INT REFERENCES address;
UPDATE school SET address_id = 102;
ALTER TABLE system_configuration ADD COLUMN parental_addressee_format VARCHAR(20) NOT NULL DEFAULT 'Default';
ALTER TABLE system_configuration ADD COLUMN contact_addressee_format VARCHAR(30) NOT NULL DEFAULT 'TitleInitialAndSurname';
INSERT INTO agency (agency_id, name, agency_type, status, address_id) VALUES
  (101, 'Northfield Medical Centre', 'Medical', 'Current', 101), (102, 'Northshire Family Services', 'Social Services', 'Current', NULL);
INSERT INTO agency_telephone (agency_id, number, location, device, main) VALUES (101, '01632 960100', 'Work', 'Telephone', 1);

INSERT INTO udf_field VALUES (1, 'Allergy notes', 'STRINGM', 1, 1, '0', '500'), (2, 'Bus pass', 'BOOLEAN', 1, 1, NULL, NULL),
  (3, 'Sibling at school', 'LOOKUP1', 101, 1, NULL, NULL), (4, 'Emergency contact order', 'INTEGER', 1, 1, '1', '9');
INSERT INTO udf_field_sub_entity_type VALUES (1, 1), (1, 101), (2, 1), (3, 101), (4, 2);
INSERT INTO udf_lookup_value (field_id, code, description, active) VALUES (3, 'Y', 'Yes', 1), (3, 'N', 'No', 1);
