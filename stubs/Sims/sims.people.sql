-- Stand-in for the school MIS database (SIMS .net); see README.md, "Stand-ins".
-- People: persons, students, applications, contacts and their relations, addresses, telephones,
-- e-mails, the groups a student belongs to and the lookups they name; and the sims.* views that the
-- app reads with its own SQL. Runs after sims.sql (which has the person table).
-- Lookups, relation types, locations and countries are kept as their descriptions; gender as its code.
-- Flags are BIT; the views give them as 'T'/'F' where the MIS gives them that way.

ALTER TABLE person ADD COLUMN title VARCHAR(20);
ALTER TABLE person ADD COLUMN legal_surname VARCHAR(100);
ALTER TABLE person ADD COLUMN chosen_forename VARCHAR(100);
ALTER TABLE person ADD COLUMN middle_name VARCHAR(100);
ALTER TABLE person ADD COLUMN gender VARCHAR(1);
ALTER TABLE person ADD COLUMN dob DATETIME;
ALTER TABLE person ADD COLUMN salutation VARCHAR(100);
ALTER TABLE person ADD COLUMN addressee VARCHAR(100);
ALTER TABLE person ADD COLUMN photo BLOB;

-- Every lookup list of the MIS (LookupCache, GroupCache, StudentCache ...), by type (the entity's class name:
-- 'Gender', 'Title', 'RelationType', ...); IDs are numbered within each type.
CREATE TABLE lookup (lookup_type VARCHAR(50) NOT NULL, lookup_id INT NOT NULL, code VARCHAR(20), description VARCHAR(100), active BIT NOT NULL DEFAULT 1, display_order INT, PRIMARY KEY (lookup_type, lookup_id));
-- Groups a person belongs to over time: 'RegGroup', 'YearGroup', 'House', 'NCYear'.
CREATE TABLE base_group (base_group_id INTEGER PRIMARY KEY, group_type VARCHAR(20) NOT NULL, code VARCHAR(20), description VARCHAR(100), start_date DATETIME, end_date DATETIME, active BIT NOT NULL DEFAULT 1);
CREATE TABLE group_membership (membership_id INTEGER PRIMARY KEY, person_id INT NOT NULL REFERENCES person, base_group_id INT NOT NULL REFERENCES base_group, start_date DATETIME NOT NULL, end_date DATETIME);

CREATE TABLE student (person_id INTEGER PRIMARY KEY REFERENCES person, admission_number VARCHAR(20), upn VARCHAR(13), uln VARCHAR(10), date_of_admission DATETIME, leaving_date DATETIME, enrolment_status VARCHAR(50), nhs_number VARCHAR(20));
CREATE TABLE intake_group (intake_group_id INTEGER PRIMARY KEY, description VARCHAR(100) NOT NULL, admission_year VARCHAR(10), date_of_admission DATETIME, year_group_id INT REFERENCES base_group, nc_year_id INT REFERENCES base_group);
CREATE TABLE admission_group (admission_group_id INTEGER PRIMARY KEY, intake_group_id INT NOT NULL REFERENCES intake_group, description VARCHAR(100) NOT NULL, admission_season VARCHAR(20), date_of_admission DATETIME);
CREATE TABLE application (application_id INTEGER PRIMARY KEY, person_id INT NOT NULL REFERENCES person, reference VARCHAR(50), unique_pupil_no VARCHAR(13), status VARCHAR(50) NOT NULL DEFAULT 'Applied',
  intake_group_id INT REFERENCES intake_group, admission_group_id INT REFERENCES admission_group, year_taught_in_id INT REFERENCES base_group, year_group_id INT REFERENCES base_group,
  reg_group_id INT REFERENCES base_group, house_id INT REFERENCES base_group, date_of_admission DATETIME, application_date DATETIME);

CREATE TABLE contact (person_id INTEGER PRIMARY KEY REFERENCES person, occupation VARCHAR(100), work_place VARCHAR(100), job_title VARCHAR(100), ni_number VARCHAR(20), first_language VARCHAR(100), translator BIT NOT NULL DEFAULT 0);
-- A contact of a student or applicant (both by their person id).
CREATE TABLE relation (relation_id INTEGER PRIMARY KEY, person_id INT NOT NULL REFERENCES person, contact_id INT NOT NULL REFERENCES person, relation_type VARCHAR(50), priority TINYINT,
  parental_responsibility BIT NOT NULL DEFAULT 0, legal_order BIT NOT NULL DEFAULT 0, correspondence BIT NOT NULL DEFAULT 0, pupil_report BIT NOT NULL DEFAULT 0, electronic_communication BIT NOT NULL DEFAULT 0);

CREATE TABLE address (address_id INTEGER PRIMARY KEY, apartment VARCHAR(50), house_name VARCHAR(50), house_number VARCHAR(20), street VARCHAR(100), district VARCHAR(100), town VARCHAR(100), post_town VARCHAR(100), county VARCHAR(100), postcode VARCHAR(10), country VARCHAR(100));
CREATE TABLE person_address (person_address_id INTEGER PRIMARY KEY, person_id INT NOT NULL REFERENCES person, address_id INT NOT NULL REFERENCES address, address_type VARCHAR(20) NOT NULL DEFAULT 'Home', start_date DATETIME NOT NULL, end_date DATETIME);
CREATE TABLE telephone (telephone_id INTEGER PRIMARY KEY, person_id INT NOT NULL REFERENCES person, location VARCHAR(50), device VARCHAR(50), number VARCHAR(50) NOT NULL, main BIT NOT NULL DEFAULT 0, is_primary BIT NOT NULL DEFAULT 0, notes VARCHAR(200));
CREATE TABLE email (email_id INTEGER PRIMARY KEY, person_id INT NOT NULL REFERENCES person, location VARCHAR(50), email_address VARCHAR(200) NOT NULL, main BIT NOT NULL DEFAULT 0, is_primary BIT NOT NULL DEFAULT 0, notes VARCHAR(200));

-- Agencies (medical practices ...), their telephones and their links to students and applicants.
CREATE TABLE agency (agency_id INTEGER PRIMARY KEY, name VARCHAR(100) NOT NULL, agency_type VARCHAR(50), job_title VARCHAR(50), status VARCHAR(20), address_id INT REFERENCES address);
CREATE TABLE agency_telephone (agency_telephone_id INTEGER PRIMARY KEY, agency_id INT NOT NULL REFERENCES agency, number VARCHAR(50) NOT NULL, location VARCHAR(50), device VARCHAR(50), main BIT NOT NULL DEFAULT 0);
CREATE TABLE agency_link (agency_link_id INTEGER PRIMARY KEY, agency_id INT NOT NULL REFERENCES agency, person_id INT NOT NULL REFERENCES person, link_type VARCHAR(50), status VARCHAR(20), sen_link BIT NOT NULL DEFAULT 0, start_date DATETIME NOT NULL);

-- Documents attached to a person, by owner ('Person', 'MedicalNotes', ...), with the file's bytes.
CREATE TABLE document (document_id INTEGER PRIMARY KEY, person_id INT NOT NULL REFERENCES person, owner VARCHAR(50) NOT NULL, document_type VARCHAR(100), document_status VARCHAR(20), summary VARCHAR(255), note VARCHAR(4000), attachment_name VARCHAR(255), content BLOB);

-- Schools pupils came from.
CREATE TABLE home_school (school_id INTEGER PRIMARY KEY, school_name VARCHAR(100) NOT NULL, lea_number VARCHAR(3), lea_name VARCHAR(100), school_number VARCHAR(4), school_type VARCHAR(20), address_id INT REFERENCES address);
-- Assessments of proficiency in English of a student or applicant.
CREATE TABLE english_proficiency (english_proficiency_id INTEGER PRIMARY KEY, person_id INT NOT NULL REFERENCES person, date_of_assessment DATETIME NOT NULL, level VARCHAR(20) NOT NULL);

-- Views (the MIS's reporting views, with the columns the app reads).
CREATE VIEW current_group AS
  SELECT m.person_id, g.group_type, g.base_group_id, g.code, g.description FROM group_membership m JOIN base_group g ON g.base_group_id = m.base_group_id
  WHERE date(m.start_date) <= date('now', 'localtime') AND (m.end_date IS NULL OR m.end_date >= date('now', 'localtime'));

CREATE VIEW stud_via_student_browse AS
  SELECT p.person_id, p.surname, p.forename, p.legal_surname, p.chosen_forename, s.admission_number, s.upn AS unique_pupil_no, p.dob, p.gender,
    (SELECT code FROM current_group c WHERE c.person_id = p.person_id AND c.group_type = 'RegGroup') AS reg_group, s.date_of_admission AS start_date,
    (SELECT code FROM current_group c WHERE c.person_id = p.person_id AND c.group_type = 'YearGroup') AS year_group,
    (SELECT code FROM current_group c WHERE c.person_id = p.person_id AND c.group_type = 'NCYear') AS nc_year,
    (SELECT description FROM current_group c WHERE c.person_id = p.person_id AND c.group_type = 'House') AS house_name
  FROM student s JOIN person p ON p.person_id = s.person_id;

-- The attendance browse of students: the date of birth (column 6) as dd/mm/yyyy text.
CREATE VIEW att_pix_student_browse AS
  SELECT p.person_id, p.surname, p.forename, p.chosen_forename, p.gender,
    (SELECT code FROM current_group c WHERE c.person_id = p.person_id AND c.group_type = 'RegGroup') AS reg_group, strftime('%d/%m/%Y', p.dob) AS dob
  FROM student s JOIN person p ON p.person_id = s.person_id;

CREATE VIEW stud_via_relations AS
  SELECT r.person_id AS student_id, r.contact_id, p.forename, p.surname, p.title, p.gender, r.priority,
    CASE WHEN r.parental_responsibility THEN 'T' ELSE 'F' END AS parental_responsibility, CASE WHEN r.legal_order THEN 'T' ELSE 'F' END AS legal_order, r.relation_type AS relation_desc
  FROM relation r JOIN student s ON s.person_id = r.person_id JOIN person p ON p.person_id = r.contact_id;

CREATE VIEW stvw_vix_people AS
  SELECT p.person_id, p.title, p.legal_surname, p.forename, p.surname, p.chosen_forename, p.dob, p.gender, CASE WHEN p.photo IS NULL THEN NULL ELSE p.person_id END AS photo_id,
    trim(CASE WHEN EXISTS (SELECT 1 FROM student s WHERE s.person_id = p.person_id) THEN 'Student ' ELSE '' END
      || CASE WHEN EXISTS (SELECT 1 FROM application a WHERE a.person_id = p.person_id) THEN 'Applicant ' ELSE '' END
      || CASE WHEN EXISTS (SELECT 1 FROM relation r WHERE r.contact_id = p.person_id) THEN 'Contact ' ELSE '' END
      || CASE WHEN EXISTS (SELECT 1 FROM db_user u WHERE u.person_id = p.person_id) THEN 'Staff' ELSE '' END) AS role_text
  FROM person p;

CREATE VIEW stvw_vix_photos AS SELECT person_id, photo FROM person WHERE photo IS NOT NULL;

CREATE VIEW rpt_vix_Person_710 AS
  SELECT p.person_id AS Person_id, s.admission_number AS pupil_reference, p.middle_name AS MiddleName, p.surname AS Surname, p.forename AS Forename, p.chosen_forename AS ChosenName,
    p.legal_surname AS LegalSurname, p.addressee, p.salutation, p.dob AS DateOfBirth, p.title AS Title, p.gender AS Gender
  FROM person p LEFT JOIN student s ON s.person_id = p.person_id;

CREATE VIEW rpt_vix_Email_710 AS
  SELECT person_id, location, email_address, CASE WHEN main THEN 'T' ELSE 'F' END AS main, CASE WHEN is_primary THEN 'T' ELSE 'F' END AS is_primary, notes FROM email;

CREATE VIEW rpt_vix_Telephone_710 AS
  SELECT person_id, location AS Location, device AS Device, number AS Number, CASE WHEN main THEN 'T' ELSE 'F' END AS Main, CASE WHEN is_primary THEN 'T' ELSE 'F' END AS is_primary, notes FROM telephone;

CREATE VIEW rpt_vix_AddressCurrent_710 AS
  SELECT pa.person_id, a.apartment, a.house_name, a.house_number, a.street AS street_description, a.district, a.town, a.county, a.postcode, a.country, pa.address_type
  FROM person_address pa JOIN address a ON a.address_id = pa.address_id
  WHERE date(pa.start_date) <= date('now', 'localtime') AND (pa.end_date IS NULL OR pa.end_date >= date('now', 'localtime'));

-- Students who share a contact with parental responsibility.
CREATE VIEW rpt_vix_StudentSibling_710 AS
  SELECT DISTINCT r1.person_id AS student_id, r2.person_id AS sibling_id,
    coalesce(p.chosen_forename, p.forename) || ' ' || p.surname || coalesce(' ' || (SELECT code FROM current_group c WHERE c.person_id = r2.person_id AND c.group_type = 'RegGroup'), '') AS sibling_name,
    p.dob AS sibling_date_of_birth, (SELECT code FROM current_group c WHERE c.person_id = r2.person_id AND c.group_type = 'RegGroup') AS sibling_reg_group
  FROM relation r1 JOIN relation r2 ON r2.contact_id = r1.contact_id AND r2.person_id <> r1.person_id AND r2.parental_responsibility AND r1.parental_responsibility
    JOIN student s1 ON s1.person_id = r1.person_id JOIN student s2 ON s2.person_id = r2.person_id JOIN person p ON p.person_id = r2.person_id;

CREATE VIEW rpt_vix_adm_Application AS
  SELECT a.application_id, a.person_id, a.reference, a.unique_pupil_no, a.status AS application_status, p.legal_surname, p.forename AS legal_forename, p.surname AS preferred_surname,
    p.chosen_forename AS preferred_forename, p.dob AS date_of_birth, p.gender, rg.code AS registration_group, yti.code AS year_taught_in, yg.code AS year_group,
    ig.description AS intake_group_description, ag.description AS admission_group_description, ag.admission_season, a.date_of_admission, ig.admission_year
  FROM application a JOIN person p ON p.person_id = a.person_id LEFT JOIN intake_group ig ON ig.intake_group_id = a.intake_group_id
    LEFT JOIN admission_group ag ON ag.admission_group_id = a.admission_group_id LEFT JOIN base_group rg ON rg.base_group_id = a.reg_group_id
    LEFT JOIN base_group yti ON yti.base_group_id = a.year_taught_in_id LEFT JOIN base_group yg ON yg.base_group_id = a.year_group_id;

CREATE VIEW rpt_vix_adm_ApplicationAddress AS
  SELECT ap.application_id, a.apartment, a.house_name, a.house_number, a.street, a.district, a.town, a.county, a.postcode, a.country, pa.address_type
  FROM application ap JOIN person_address pa ON pa.person_id = ap.person_id JOIN address a ON a.address_id = pa.address_id
  WHERE date(pa.start_date) <= date('now', 'localtime') AND (pa.end_date IS NULL OR pa.end_date >= date('now', 'localtime'));

CREATE VIEW rpt_vix_adm_Contact AS
  SELECT ap.application_id, r.contact_id AS person_id, p.forename, p.surname, p.title, p.gender, r.priority,
    CASE WHEN r.parental_responsibility THEN 'T' ELSE 'F' END AS parental_responsibility, CASE WHEN r.legal_order THEN 'T' ELSE 'F' END AS court_order, r.relation_type AS contact_type
  FROM application ap JOIN relation r ON r.person_id = ap.person_id JOIN person p ON p.person_id = r.contact_id;

CREATE VIEW rpt_vix_adm_Email AS
  SELECT ap.application_id, e.location, e.email_address, e.main, CASE WHEN e.is_primary THEN 'T' ELSE 'F' END AS is_primary, e.notes
  FROM application ap JOIN email e ON e.person_id = ap.person_id;

CREATE VIEW rpt_vix_adm_Telephone AS
  SELECT ap.application_id, t.location, t.device, t.number, t.main AS main_telephone, CASE WHEN t.is_primary THEN 'T' ELSE 'F' END AS is_primary, t.notes
  FROM application ap JOIN telephone t ON t.person_id = ap.person_id;

-- Students and applicants who share a contact with parental responsibility with an applicant.
CREATE VIEW rpt_vix_adm_Siblings AS
  SELECT DISTINCT r1.person_id AS Person_Id, r2.person_id AS sibling_id, coalesce(p.chosen_forename, p.forename) || ' ' || p.surname AS sibling_name, p.dob AS sibling_date_of_birth
  FROM application ap JOIN relation r1 ON r1.person_id = ap.person_id AND r1.parental_responsibility
    JOIN relation r2 ON r2.contact_id = r1.contact_id AND r2.person_id <> r1.person_id AND r2.parental_responsibility JOIN person p ON p.person_id = r2.person_id;

-- Seed: lookups, groups, intake; an applicant (Oliver Brown) and an enrolled student (Amelia Clarke)
-- with two contacts and an address; a leaver (Jacob Turner, left in July 2023).
INSERT INTO lookup (lookup_type, lookup_id, code, description, display_order) VALUES
  ('Gender', 1, 'M', 'Male', 1), ('Gender', 2, 'F', 'Female', 2), ('Gender', 3, 'U', 'Unknown', 3),
  ('Title', 1, 'Mr', 'Mr', 1), ('Title', 2, 'Mrs', 'Mrs', 2), ('Title', 3, 'Ms', 'Ms', 3), ('Title', 4, 'Miss', 'Miss', 4), ('Title', 5, 'Dr', 'Dr', 5),
  ('RelationType', 1, 'PAM', 'Mother', 1), ('RelationType', 2, 'PAF', 'Father', 2), ('RelationType', 3, 'CAR', 'Carer', 3), ('RelationType', 4, 'OTH', 'Other Contact', 4),
  ('TelephoneLocation', 1, 'H', 'Home', 1), ('TelephoneLocation', 2, 'W', 'Work', 2), ('TelephoneLocation', 3, 'M', 'Mobile', 3),
  ('TelephoneDevice', 1, 'T', 'Telephone', 1), ('TelephoneDevice', 2, 'F', 'Fax', 2),
  ('EMailLocation', 1, 'H', 'Home', 1), ('EMailLocation', 2, 'W', 'Work', 2), ('EMailLocation', 3, 'O', 'Other', 3),
  ('AddressType', 1, 'H', 'Home', 1), ('AddressType', 2, 'W', 'Work', 2), ('AddressType', 3, 'B', 'Billing', 3),
  ('Country', 1, 'GBR', 'United Kingdom', 1), ('Country', 2, 'IRL', 'Ireland', 2), ('Country', 3, 'FRA', 'France', 3),
  ('Nation', 1, 'GBR', 'United Kingdom', 1), ('Nation', 2, 'IRL', 'Ireland', 2), ('Nation', 3, 'FRA', 'France', 3),
  ('ApplicationStatus', 1, 'APP', 'Applied', 1), ('ApplicationStatus', 2, 'OFF', 'Offered', 2), ('ApplicationStatus', 3, 'ACC', 'Accepted', 3),
  ('ApplicationStatus', 4, 'ADM', 'Admitted', 4), ('ApplicationStatus', 5, 'WDN', 'Withdrawn', 5),
  ('DFESEnrolmentStatus', 1, 'C', 'Single Registration', 1), ('DFESEnrolmentStatus', 2, 'M', 'Main - Dual Registration', 2), ('DFESEnrolmentStatus', 3, 'S', 'Subsidiary - Dual Registration', 3),
  ('ContactPrioritySource', 1, 'P', 'Provided by the parent', 1), ('ContactPrioritySource', 2, 'S', 'Provided by the school', 2),
  ('EthnicDataSource', 1, 'C', 'Provided by the child (ie:pupil)', 1), ('EthnicDataSource', 2, 'P', 'Provided by the parent', 2),
  ('Ethnicity', 1, 'WBRI', 'White - British', 1), ('Ethnicity', 2, 'WIRI', 'White - Irish', 2),
  ('Religion', 1, 'CHR', 'Christian', 1), ('Religion', 2, 'NON', 'No religion', 2),
  ('Language', 1, 'ENG', 'English', 1), ('Language', 2, 'FRN', 'French', 2), ('LanguageSource', 1, 'C', 'Provided by the child (ie:pupil)', 1),
  ('EnglishProficiency', 1, 'A', 'A - New to English', 1), ('EnglishProficiency', 2, 'B', 'B - Early acquisition', 2), ('EnglishProficiency', 3, 'E', 'E - Fluent', 3),
  ('LeavingReason', 1, 'EPT', 'End of phase transfer - Maintained school', 1),
  ('MedicalCondition', 1, 'ASTH', 'Asthma', 1), ('MedicalEventType', 1, 'VAC', 'Vaccination', 1), ('MedicalEvent', 1, 'VAC/MMR', 'MMR', 1),
  ('DietaryNeed', 1, 'VEG', 'Vegetarian', 1), ('Meal', 1, 'SCH', 'School Meal', 1), ('StudentMealType', 1, 'SCH', 'School Meal', 1),
  ('Occupation', 1, 'TCH', 'Teacher', 1), ('ContactHomeLanguage', 1, 'ENG', 'English', 1), ('JobTitle', 1, 'DR', 'Doctor', 1),
  ('AgencyType', 1, 'MED', 'Medical', 1), ('AgencyLinkType', 1, 'MED', 'Medical Centre', 1), ('BaseGroupType', 1, 'FreeMeal', 'Free Meal Eligibility', 1),
  ('DocumentType', 1, 'GENERAL', 'General', 1), ('DocumentStatus', 1, 'PUBLIC', 'Public', 1),
  ('RootEntityType', 1, 'PER', 'Person', 1), ('SubEntityType', 1, 'STU', 'Pupil', 1), ('SubEntityType', 2, 'CON', 'Contact', 2);
INSERT INTO base_group (base_group_id, group_type, code, description, start_date) VALUES
  (1, 'YearGroup', 'Year 7', 'Year 7', '2020-09-01'), (2, 'YearGroup', 'Year 8', 'Year 8', '2020-09-01'),
  (3, 'NCYear', '7', 'Year 7', '2020-09-01'), (4, 'NCYear', '8', 'Year 8', '2020-09-01'),
  (5, 'RegGroup', '7A', '7A', '2020-09-01'), (6, 'RegGroup', '8A', '8A', '2020-09-01'),
  (7, 'House', 'RED', 'Red House', '2020-09-01'), (8, 'House', 'BLU', 'Blue House', '2020-09-01');
INSERT INTO intake_group VALUES (1, 'Year 7 Intake 2026/2027', '2026/2027', '2026-09-01', 1, 3);
INSERT INTO admission_group VALUES (1, 1, 'Normal Round 2026', 'Autumn', '2026-09-01');

INSERT INTO person (person_id, external_id, title, surname, forename, legal_surname, chosen_forename, gender, dob) VALUES
  (101, '4b0c1b52-8f0e-4d3a-9b5e-2f6b3a7c9d01', NULL, 'Clarke', 'Amelia', 'Clarke', 'Amelia', 'F', '2013-03-14'),
  (102, '4b0c1b52-8f0e-4d3a-9b5e-2f6b3a7c9d02', 'Mrs', 'Clarke', 'Sarah', 'Clarke', 'Sarah', 'F', NULL),
  (103, '4b0c1b52-8f0e-4d3a-9b5e-2f6b3a7c9d03', 'Mr', 'Clarke', 'David', 'Clarke', 'David', 'M', NULL),
  (104, '4b0c1b52-8f0e-4d3a-9b5e-2f6b3a7c9d04', NULL, 'Brown', 'Oliver', 'Brown', 'Oliver', 'M', '2015-06-02'),
  (105, '4b0c1b52-8f0e-4d3a-9b5e-2f6b3a7c9d05', 'Ms', 'Brown', 'Emma', 'Brown', 'Emma', 'F', NULL),
  (107, '4b0c1b52-8f0e-4d3a-9b5e-2f6b3a7c9d07', NULL, 'Turner', 'Jacob', 'Turner', 'Jacob', 'M', '2007-10-05');
UPDATE person SET salutation = coalesce(title || ' ', '') || surname, addressee = coalesce(title || ' ', '') || substr(forename, 1, 1) || ' ' || surname WHERE person_id > 100;
INSERT INTO student VALUES (101, '002001', 'A123456789012', NULL, '2024-09-02', NULL, 'C', NULL), (107, '001001', 'A123456789013', NULL, '2018-09-03', '2023-07-21', 'C', NULL);
INSERT INTO group_membership (person_id, base_group_id, start_date) VALUES (101, 2, '2025-09-01'), (101, 4, '2025-09-01'), (101, 6, '2025-09-01'), (101, 7, '2024-09-02');
INSERT INTO contact (person_id, occupation) VALUES (102, 'Teacher'), (103, NULL), (105, NULL);
INSERT INTO relation (person_id, contact_id, relation_type, priority, parental_responsibility, correspondence) VALUES
  (101, 102, 'Mother', 1, 1, 1), (101, 103, 'Father', 2, 1, 1), (104, 105, 'Mother', 1, 1, 1);
INSERT INTO address VALUES (1, NULL, NULL, '12', 'Elm Road', NULL, 'Northfield', 'Northfield', 'Northshire', 'NF1 2AB', 'United Kingdom'),
  (2, 'Flat 3', 'Rose Court', NULL, 'High Street', NULL, 'Northfield', 'Northfield', 'Northshire', 'NF2 4CD', 'United Kingdom');
INSERT INTO person_address (person_id, address_id, address_type, start_date) VALUES
  (101, 1, 'Home', '2024-09-02'), (102, 1, 'Home', '2024-09-02'), (103, 1, 'Home', '2024-09-02'), (104, 2, 'Home', '2025-11-01'), (105, 2, 'Home', '2025-11-01');
INSERT INTO telephone (person_id, location, device, number, main, is_primary) VALUES (102, 'Mobile', 'Telephone', '07700 900123', 1, 1), (103, 'Work', 'Telephone', '01632 960456', 1, 0),
  (105, 'Mobile', 'Telephone', '07700 900789', 1, 1);
INSERT INTO email (person_id, location, email_address, main, is_primary) VALUES (102, 'Home', 'sarah.clarke@example.org', 1, 1), (105, 'Home', 'emma.brown@example.org', 1, 1);
INSERT INTO application (application_id, person_id, reference, status, intake_group_id, admission_group_id, year_taught_in_id, year_group_id, date_of_admission, application_date) VALUES
  (1, 104, 'APP-0001', 'Applied', 1, 1, 3, 1, '2026-09-01', '2025-11-01');
