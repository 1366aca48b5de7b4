using System;
using System.Linq;
using Common.Extensions;
using GalroLin.Helpers;
using GalroLin.Sims;
using GalroLin.ViewModels;
using Xunit;
using static GalroLin.Helpers.Enums;

namespace GalroLin.Tests
{
    /// <summary>
    /// Importing applications, its students matching step: the applicants chosen on the
    /// forms are looked up in SIMS (a MIS stand-in database made for each test) and sorted.
    /// </summary>
    [Collection("Server")]
    public class ImportMatchingTests : IDisposable
    {
        private readonly SimsDatabase _database = new SimsDatabase();

        public ImportMatchingTests(ServerFixture server)
        {
            WpfTypes.Install();
            Session.SchoolApiUrl = server.Url;
            Assert.True(SimsLoginHelper.Login(_database.Server, SimsDatabase.Name, "jadams", "Admissions1"));
        }

        public void Dispose()
        {
            SimsLoginHelper.Logout();
            _database.Dispose();
        }

        /// <summary>
        /// The applicants of every form, checked and looked up in SIMS.
        /// </summary>
        private static ImportApplicationsViewModel Matched()
        {
            var import = new ImportApplicationsViewModel();
            var students = import.ApplicationForms.SelectMany(form =>
            {
                import.LoadStudents(form, StudentApiCategory.ImportApplications);
                return import.Students;
            }).ToObservableCollection();

            Assert.Empty(import.CheckInvalidStudentData(students));
            Assert.True(import.StudentSearchingMatching(false, null), import.ErrorMessage);
            return import;
        }

        /// <summary>
        /// SIMS holds an applicant like Amelia Hart (same birthday, gender and postcode, no
        /// reference) and Noah Evans under the id his A+ record carries, born nine days apart.
        /// </summary>
        [Fact]
        public void SeededApplicantsAreSortedIntoMatchedNewAndPotentialMismatch()
        {
            _database.Run(@"INSERT INTO person (person_id, external_id, surname, forename, legal_surname, chosen_forename, gender, dob) VALUES
                (201, 'a-201', 'Hart', 'Amelia', 'Hart', 'Millie', 'F', '2021-03-14'), (8820, 'a-8820', 'Evans', 'Noah', 'Evans', 'Noah', 'M', '2016-06-12');
              INSERT INTO application (application_id, person_id, status, intake_group_id, admission_group_id) VALUES (2, 201, 'Applied', 1, 1);
              INSERT INTO person_address (person_id, address_id, address_type, start_date) VALUES (201, 1, 'Home', '2025-01-01');
              INSERT INTO student (person_id, admission_number, date_of_admission, enrolment_status) VALUES (8820, '002002', '2022-09-01', 'C');");
            var import = Matched();

            var matched = Assert.Single(import.AutoMatchingStudents);
            Assert.Equal(("Amelia", 201), (matched.GalroLinStudent.LegalForename, matched.SimsPersonId));
            Assert.Empty(import.ManualMatchingStudents);
            Assert.Equal("Oliver", Assert.Single(import.NewApplications).LegalForename);
            Assert.Empty(import.ExistingApplications);
            Assert.Equal(8820, Assert.Single(import.ExistingStudents).SimsStudentId);
            var mismatch = Assert.Single(import.MismatchingStudents);
            Assert.True(mismatch.IsBirthdayMismatched);
            Assert.False(mismatch.IsNameMismatched);
            Assert.Empty(import.InvalidLinkedStudents);
        }

        /// <summary>
        /// Two SIMS applicants have Amelia Hart's name, birthday and gender, the first also her
        /// postcode: they are two candidates, so she is left to be matched by hand.
        /// </summary>
        [Fact]
        public void TwoSimsApplicantsLikeTheStudentLeaveHerToManualMatching()
        {
            _database.Run(@"INSERT INTO person (person_id, external_id, surname, forename, legal_surname, chosen_forename, gender, dob) VALUES
                (201, 'a-201', 'Hart', 'Amelia', 'Hart', 'Millie', 'F', '2021-03-14'), (202, 'a-202', 'Hart', 'Amelia', 'Hart', 'Amelia', 'F', '2021-03-14');
              INSERT INTO application (application_id, person_id, status, intake_group_id, admission_group_id) VALUES (2, 201, 'Applied', 1, 1), (3, 202, 'Applied', 1, 1);
              INSERT INTO person_address (person_id, address_id, address_type, start_date) VALUES (201, 1, 'Home', '2025-01-01');");

            var import = Matched();

            Assert.Empty(import.AutoMatchingStudents);
            Assert.Equal("Amelia", Assert.Single(import.ManualMatchingStudents).GalroLinStudent.LegalForename);
        }

        /// <summary>
        /// Before the import, existing records take the groups SIMS holds (its views give codes,
        /// the import finds descriptions); one whose admission group SIMS lacks is listed.
        /// </summary>
        [Fact]
        public void ExistingRecordsTakeTheirSimsGroupsAndOneWithoutAnAdmissionGroupIsListed()
        {
            _database.Run("UPDATE application SET admission_group_id = NULL WHERE application_id = 1");
            var import = new ImportApplicationsViewModel();
            Assert.True(import.GetRegistrationDetails());
            Assert.True(import.StudentSearchingMatching(false, null));
            var student = new Models.App.Student { GalroLinId = "s", SimsStudentId = 101, ImportType = ImportType.ExistingStudents };
            var application = new Models.App.Student { GalroLinId = "a", SimsApplicationId = 1, ImportType = ImportType.ExistingApplications };

            import.CheckSimsInvalidData([student], [application]);

            Assert.Equal(("Year 8", "Year 8"), (student.AssignedYearGroup, student.AssignedYearTaughtIn));
            Assert.Equal(("Year 7 Intake 2026/2027", "Year 7"), (application.AssignedIntakeGroup, application.AssignedYearTaughtIn));
            Assert.Same(application, Assert.Single(import.InvalidSimsApplicants));
            Assert.True(application.IsInvalidAdmissionGroup);
        }

        /// <summary>
        /// The contacts step: SIMS holds a contact (of its student) with Laura Hart's name and
        /// telephone, who is offered as the best match, scored in full, for her A+ record.
        /// </summary>
        [Fact]
        public void ContactWithTheNameAndTelephoneOfAServerContactIsItsBestMatch()
        {
            _database.Run(@"INSERT INTO person (person_id, external_id, title, surname, forename, legal_surname, gender) VALUES (301, 'c-301', 'Mrs', 'Hart', 'Laura', 'Hart', 'F');
              INSERT INTO contact (person_id) VALUES (301);
              INSERT INTO relation (person_id, contact_id, relation_type, priority) VALUES (101, 301, 'Aunt', 3);
              INSERT INTO telephone (person_id, location, device, number, main, is_primary) VALUES (301, 'Home', 'Telephone', '01234 567890', 1, 1);");
            var import = Matched();

            import.GetAllSimsPersonData();
            import.CategorizeContacts(import.NewApplications.ToList());

            var laura = Assert.Single(import.MatchingContacts, c => c.GalroLinParent.GalroLinId == "2001");
            var best = laura.MatchingContacts.First();
            Assert.Equal((301, ContactsMatchingOptions.BestMatch, 1d), (best.SimsPersonId, best.ContactsMatchingOption, best.MatchingPercentage));
        }

        /// <summary>
        /// Noah Evans's A+ record carries a SIMS student id that SIMS does not hold and no admission
        /// number: a SIMS pupil who has no admission number either is not taken for him.
        /// </summary>
        [Fact]
        public void AStudentWithoutAnAdmissionNumberIsNotLinkedToAPupilWithoutOne()
        {
            _database.Run("UPDATE student SET admission_number = NULL WHERE person_id = 101");

            var import = Matched();

            Assert.DoesNotContain(import.ExistingStudents.Concat(import.NewApplications), s => s.SimsStudentId == 101);
        }
    }
}
