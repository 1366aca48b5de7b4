-- Stand-in for the school MIS database (SIMS .net); see README.md, "Stand-ins".
-- A person's records that the student and application edit processes save: nationalities and passports,
-- medical events and conditions, disabilities, school histories, free meals and meal patterns, periods in
-- care and as a young carer, values of user defined fields, the person's ethnicity, religion, languages,
-- boarder and traveller values, and a student's attendance mode; and what the detail dialogs show of a
-- contact (honours, parental ballot, nationality), a student (former and local UPN, exam candidate numbers,
-- free meal review date) and an application (admission number, free meal review date). Runs after
-- sims.people.sql and sims.properties.sql (udf_field).
-- Lookups are kept as their descriptions; statuses as their names.

ALTER TABLE person ADD COLUMN ethnicity VARCHAR(100);
ALTER TABLE person ADD COLUMN ethnic_source VARCHAR(100);
ALTER TABLE person ADD COLUMN religion VARCHAR(100);
ALTER TABLE person ADD COLUMN home_language VARCHAR(100);
ALTER TABLE person ADD COLUMN mother_tongue VARCHAR(100);
ALTER TABLE person ADD COLUMN boarder VARCHAR(100);
ALTER TABLE person ADD COLUMN traveller VARCHAR(100);
ALTER TABLE student ADD COLUMN attendance_mode VARCHAR(100);
INSERT INTO lookup (lookup_type, lookup_id, code, description, display_order) VALUES ('AttendanceMode', 1, 'F', 'Full-time', 1), ('AttendanceMode', 2, 'X', 'Not applicable', 2);

CREATE TABLE nationality (nationality_id INTEGER PRIMARY KEY, person_id INT NOT NULL REFERENCES person, nation VARCHAR(100), status VARCHAR(20), passport_number VARCHAR(50),
  name_on_passport VARCHAR(100), visa_number VARCHAR(50), issue_date DATETIME, expiry_date DATETIME, visa_expiry_date DATETIME);
CREATE TABLE medical_event (medical_event_id INTEGER PRIMARY KEY, person_id INT NOT NULL REFERENCES person, event VARCHAR(100), event_type VARCHAR(100), event_date DATETIME, follow_up_date DATETIME);
CREATE TABLE medical_condition (medical_condition_id INTEGER PRIMARY KEY, person_id INT NOT NULL REFERENCES person, condition VARCHAR(100), status VARCHAR(20), information_received_on DATETIME);
-- Periods of free school meal eligibility, and meal patterns (each day's meal type) of students; an applicant's
-- meal types are on the application.
CREATE TABLE free_meal (free_meal_id INTEGER PRIMARY KEY, person_id INT NOT NULL REFERENCES person, base_group_id INT, base_group_type_id INT, country VARCHAR(100), notes VARCHAR(255), start_date DATETIME NOT NULL, end_date DATETIME);
CREATE TABLE meal_pattern (meal_pattern_id INTEGER PRIMARY KEY, person_id INT NOT NULL REFERENCES person, status VARCHAR(20), monday VARCHAR(100), tuesday VARCHAR(100), wednesday VARCHAR(100), thursday VARCHAR(100), friday VARCHAR(100), start_date DATETIME NOT NULL, end_date DATETIME);
ALTER TABLE application ADD COLUMN sunday_meal VARCHAR(100);
ALTER TABLE application ADD COLUMN monday_meal VARCHAR(100);
ALTER TABLE application ADD COLUMN tuesday_meal VARCHAR(100);
ALTER TABLE application ADD COLUMN wednesday_meal VARCHAR(100);
ALTER TABLE application ADD COLUMN thursday_meal VARCHAR(100);
ALTER TABLE application ADD COLUMN friday_meal VARCHAR(100);
ALTER TABLE application ADD COLUMN saturday_meal VARCHAR(100);
CREATE TABLE disability (disability_id INTEGER PRIMARY KEY, person_id INT NOT NULL REFERENCES person, disability VARCHAR(100), status VARCHAR(20), comment VARCHAR(255));
-- Schools a student or applicant attended before (home_school rows).
CREATE TABLE school_history (school_history_id INTEGER PRIMARY KEY, person_id INT NOT NULL REFERENCES person, school_id INT REFERENCES home_school, leaving_reason VARCHAR(100), enrolment_status VARCHAR(20),
  is_current BIT NOT NULL DEFAULT 0, date_of_arrival DATETIME, date_of_leaving DATETIME);
-- Periods in the care of an authority (a student's in-care details, an applicant's care records).
CREATE TABLE care_record (care_record_id INTEGER PRIMARY KEY, person_id INT NOT NULL REFERENCES person, authority_code VARCHAR(20), authority VARCHAR(100), start_date DATETIME, end_date DATETIME);
CREATE TABLE young_carer (young_carer_id INTEGER PRIMARY KEY, person_id INT NOT NULL REFERENCES person, status VARCHAR(20), comment VARCHAR(255), start_date DATETIME, end_date DATETIME);
-- Values of user defined fields: owner_id is the person's ID for a field held on a person, the application's
-- for one held on an application. Kept as text (dates as yyyy-MM-dd, lookups as their udf_lookup_value ID).
CREATE TABLE udf_value (field_id INT NOT NULL REFERENCES udf_field, owner_id INT NOT NULL, value VARCHAR(4000) NOT NULL, PRIMARY KEY (field_id, owner_id));
-- What the detail dialogs show.
ALTER TABLE contact ADD COLUMN honours VARCHAR(20);
ALTER TABLE contact ADD COLUMN parental_ballot BIT NOT NULL DEFAULT 0;
ALTER TABLE contact ADD COLUMN nation VARCHAR(100);
ALTER TABLE student ADD COLUMN former_upn VARCHAR(13);
ALTER TABLE student ADD COLUMN local_upn VARCHAR(13);
ALTER TABLE student ADD COLUMN unique_candidate_identifier VARCHAR(13);
ALTER TABLE student ADD COLUMN exam_number VARCHAR(4);
ALTER TABLE student ADD COLUMN fsm_review_date DATETIME;
ALTER TABLE application ADD COLUMN admission_number VARCHAR(20);
ALTER TABLE application ADD COLUMN fsm_review_date DATETIME;
UPDATE contact SET honours = 'BA', parental_ballot = 1, nation = 'United Kingdom' WHERE person_id = 102;
UPDATE student SET local_upn = 'L00200100', unique_candidate_identifier = '99912340C0001', exam_number = '0001' WHERE person_id = 101;
