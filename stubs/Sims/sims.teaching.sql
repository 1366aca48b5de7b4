-- Stand-in for the school MIS database (SIMS .net); see README.md, "Stand-ins".
-- Curriculum, pastoral structure and academic years: the schemes (a year's classes over a date
-- range), the classes, bands and groups taught in them, who is in a scheme and in which class, the
-- course (subject) memberships that come from the classes; the tiers of the pastoral structure, the
-- year group of each registration group and the NC year of each year group (the groups themselves
-- are sims.people.sql's base groups); and the academic years. Runs after sims.people.sql.
-- Seed dates follow the academic year of today (1 September to 31 August).

CREATE TABLE curr_academic_year (event_instance_id INTEGER PRIMARY KEY, description VARCHAR(20) NOT NULL, start_date DATETIME NOT NULL, end_date DATETIME NOT NULL);
CREATE TABLE census_star_subject (subject_id INTEGER PRIMARY KEY, code VARCHAR(10) NOT NULL, description VARCHAR(100) NOT NULL);
CREATE TABLE curr_scheme (scheme_id INTEGER PRIMARY KEY, name VARCHAR(100) NOT NULL, scheme_type VARCHAR(50) NOT NULL, start_date DATETIME NOT NULL, end_date DATETIME NOT NULL);
-- group_type is 'Class', 'Group' or 'Band'; a group that belongs to no scheme has no scheme_id. Its name is both its short name and its description.
-- year_group_id is the year group the group is taught to, if any.
CREATE TABLE curr_group (group_id INTEGER PRIMARY KEY, scheme_id INT REFERENCES curr_scheme, group_type VARCHAR(10) NOT NULL, name VARCHAR(50) NOT NULL, subject_id INT REFERENCES census_star_subject, year_group_id INT REFERENCES base_group);
CREATE TABLE curr_supervisor (group_id INT NOT NULL REFERENCES curr_group, person_id INT NOT NULL REFERENCES person, main BIT NOT NULL DEFAULT 0);
CREATE TABLE curr_scheme_student (scheme_id INT NOT NULL REFERENCES curr_scheme, person_id INT NOT NULL REFERENCES person, PRIMARY KEY (scheme_id, person_id));
CREATE TABLE curr_group_membership (membership_id INTEGER PRIMARY KEY, group_id INT NOT NULL REFERENCES curr_group, person_id INT NOT NULL REFERENCES person, start_date DATETIME NOT NULL, end_date DATETIME NOT NULL);
CREATE TABLE curr_course_membership (person_id INT NOT NULL REFERENCES person, subject_id INT NOT NULL REFERENCES census_star_subject, start_date DATETIME NOT NULL, end_date DATETIME NOT NULL);
CREATE TABLE pastoral_tier (tier_id INTEGER PRIMARY KEY, description VARCHAR(50) NOT NULL);
CREATE TABLE pastoral_year (year_group_id INTEGER PRIMARY KEY REFERENCES base_group, tier_id INT NOT NULL REFERENCES pastoral_tier, nc_year_id INT REFERENCES base_group, supervisor_id INT REFERENCES person);
CREATE TABLE pastoral_reg_group (reg_group_id INTEGER PRIMARY KEY REFERENCES base_group, year_group_id INT NOT NULL REFERENCES pastoral_year, room VARCHAR(20), supervisor_id INT REFERENCES person);

-- The academic year that has today, and the next one.
INSERT INTO curr_academic_year (event_instance_id, description, start_date, end_date)
  WITH y(first) AS (SELECT CAST(strftime('%Y', 'now', 'localtime', '-8 months') AS INT))
  SELECT 1, first || '/' || (first + 1), first || '-09-01', (first + 1) || '-08-31' FROM y
  UNION ALL SELECT 2, (first + 1) || '/' || (first + 2), (first + 1) || '-09-01', (first + 2) || '-08-31' FROM y;
INSERT INTO census_star_subject VALUES (1, 'MA', 'Mathematics'), (2, 'EN', 'English'), (3, 'SC', 'Science');
INSERT INTO curr_scheme SELECT 1, 'Year 7', 'NC Year', start_date, end_date FROM curr_academic_year WHERE event_instance_id = 1;
INSERT INTO curr_group VALUES (1, 1, 'Class', '7A/Ma1', 1, 1), (2, 1, 'Class', '7A/En1', 2, 1), (3, 1, 'Band', '7X', NULL, NULL), (4, NULL, 'Class', 'Old/Ma', 1, NULL);
INSERT INTO curr_supervisor VALUES (1, 1, 1), (2, 1, 1);
-- Next year's scheme of the same name, with its own 7A/Ma1.
INSERT INTO curr_scheme SELECT 2, 'Year 7', 'NC Year', start_date, end_date FROM curr_academic_year WHERE event_instance_id = 2;
INSERT INTO curr_group VALUES (5, 2, 'Class', '7A/Ma1', 1, 1);
INSERT INTO curr_supervisor VALUES (5, 1, 1);
-- Reception with its registration groups RA and RB (the server's next-year groups); years 7 and 8
-- with 7A and 8A (sims.people.sql's base groups 1-6).
INSERT INTO base_group (base_group_id, group_type, code, description, start_date) VALUES
  (11, 'YearGroup', 'Reception', 'Reception', '2020-09-01'), (12, 'NCYear', 'R', 'Reception', '2020-09-01'),
  (13, 'RegGroup', 'RA', 'RA', '2020-09-01'), (14, 'RegGroup', 'RB', 'RB', '2020-09-01');
INSERT INTO pastoral_tier VALUES (1, 'Foundation Stage'), (2, 'Key Stage 3');
INSERT INTO pastoral_year VALUES (11, 1, 12, 1), (1, 2, 3, 1), (2, 2, 4, 1);
INSERT INTO pastoral_reg_group VALUES (13, 11, 'Room 1', 1), (14, 11, 'Room 2', 1), (5, 1, 'R7A', 1), (6, 2, 'R8A', 1);
