/*
 * Drives the export processes against a fresh MIS database. ExportApplicationProcess and
 * ExportStudentProcess build the Student records the export page would post, and the tests check
 * the fields, contacts, e-mails and errors read into them. One test also posts the applicant to
 * the server fixture's import_students endpoint, then reloads the view model to see the
 * application marked as exported. The constructor signs in and Dispose signs out before releasing
 * the database. Records that cannot be read carry their errors in SyncResult and into the report
 * HTML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Helpers;
using Common.Extensions;
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Processes.Common;
using GalroLin.Processes.Export;
using GalroLin.Sims;
using GalroLin.ViewModels;
using SIMS.Processes;
using Xunit;
using static GalroLin.Helpers.Enums;

namespace GalroLin.Tests
{
    /// <summary>
    /// Export of applications and enrolled students to Admissions+: the record that
    /// ExportApplicationsProcessPage posts for each one chosen, as the export processes read it from
    /// the MIS stand-in (the seeded applicant Oliver Brown and student Amelia Clarke), and what the
    /// server stand-in then gives back.
    /// </summary>
    [Collection("Server")]
    public class ExportTests : IDisposable
    {
        /// <summary>
        /// A new database is made for each test instance, so each test starts from the seeded rows.
        /// </summary>
        private readonly SimsDatabase _database = new SimsDatabase();

        public ExportTests(ServerFixture server)
        {
            Session.SchoolApiUrl = server.Url;
            // The sign-in must succeed before any process reads the MIS, and Assert stops the test
            // at once if it fails.
            Assert.True(SimsLoginHelper.Login(_database.Server, SimsDatabase.Name, "jadams", "Admissions1"));
        }

        public void Dispose()
        {
            // Signs out while the database still exists, before it is released.
            SimsLoginHelper.Logout();
            _database.Dispose();
        }

        /// <summary>
        /// The fields the export page starts with: the active ones of its groups.
        /// </summary>
        private static List<SyncFieldsHelpers.SyncField> Fields(bool isApplication) =>
            SyncFieldsHelpers.GetExportSyncGroups(isApplication).SelectMany(g => g.SyncFields).Where(f => f.IsActive).ToList();

        /// <summary>
        /// Single throws unless the MIS lists exactly one application, so the seed must hold just
        /// one.
        /// </summary>
        private static ExportableApplication Application() => new ExportableApplication(new ExportApplicationProcess().GetSimsApplications().Single());

        /// <summary>
        /// Also throws unless there is exactly one current student.
        /// </summary>
        private static ExportableStudent EnrolledStudent() =>
            new SimsStudentProcess().GetSimsCurrentStudents().Select(s => new ExportableStudent(s)).Single();

        [Fact]
        public void ApplicationAndStudentAreExportedWithTheirContactsAsTheContactStepsChose()
        {
            // The view model loads its forms, applications and students from the MIS and the
            // server when it is built.
            var viewModel = new ExportApplicationsViewModel();
            var form = viewModel.ApplicationForms.First();
            var application = viewModel.ExportableApplications.Single();
            // The contacts steps: the criteria pass read Emma, the applicant's only contact then,
            // and the e-mail and login steps let her receive parental e-mails and log in.
            var criteria = new ExportApplicationProcess().GenerateStudentData(application, Fields(true));
            criteria.Parents.Single().ReceiveParentalCommunication = true;
            criteria.Parents.Single().LoginEnabled = true;
            // Since then the applicant's father, at another address and with no e-mail, was added.
            _database.Run(@"INSERT INTO person (person_id, title, surname, forename, legal_surname, gender) VALUES (106, 'Mr', 'Brown', 'James', 'Brown', 'M');
                INSERT INTO contact (person_id) VALUES (106);
                INSERT INTO relation (person_id, contact_id, relation_type, priority, parental_responsibility) VALUES (104, 106, 'Father', 2, 1);
                INSERT INTO person_address (person_id, address_id, address_type, start_date) VALUES (106, 1, 'Home', '2024-09-02');");

            // A second pass, given the first pass's record. The asserts show that contact 105
            // keeps both flags, while the added contact 106, absent from that record, gets a null
            // LoginEnabled.
            var applicant = new ExportApplicationProcess().GenerateStudentData(application, Fields(true), new List<Student> { criteria });

            Assert.Empty(applicant.SyncResult.Errors);
            Assert.Equal(("application", 1, 104), (applicant.ExportType, applicant.SimsApplicationId, applicant.SimsStudentId));
            Assert.Equal(("Oliver", "Brown", "APP-0001", "NF2 4CD"), (applicant.LegalForename, applicant.LegalSurname, applicant.ApplicationReferenceNumber, applicant.Postcode));
            Assert.Equal(new[] { "Emma", "James" }, applicant.Parents.Select(p => p.Forename));
            var emma = applicant.Parents[0];
            // Contact 105 shares the applicant's address, so SameAddress is true.
            Assert.Equal((105, "emma.brown@example.org", "07700 900789", true), (emma.SimsContactId, emma.Email, emma.Telephones.Single().Number, emma.SameAddress));
            Assert.Equal((true, true), (emma.ReceiveParentalCommunication, emma.LoginEnabled));
            var james = applicant.Parents[1];
            // A contact with no e-mail gets "", not null. A different address gives false and that
            // contact's own postcode.
            Assert.Equal((106, "Father", "", false, "NF1 2AB"), (james.SimsContactId, james.Relationship, james.Email, james.SameAddress, james.Postcode));
            Assert.Null(james.LoginEnabled);

            // The applications passed here include admitted ones. The enrolled student still ends
            // with a null SimsApplicationId.
            var student = new ExportStudentProcess().GenerateStudentData(viewModel.ExportableStudents.Single(), Fields(false), new ExportApplicationProcess().GetSimsApplications(ApplicationBrowserMode.AnyIncludeAdmitted));

            Assert.Empty(student.SyncResult.Errors);
            Assert.Equal(("student", 101, null), (student.ExportType, student.SimsStudentId, student.SimsApplicationId));
            Assert.Equal(("Amelia", "Clarke", "002001", "NF1 2AB"), (student.LegalForename, student.LegalSurname, student.SimsAdmissionNumber, student.Postcode));
            // The contacts come in priority order 1 then 2. GetValueOrDefault would turn a null
            // priority into 0.
            Assert.Equal(new[] { ("Sarah", 1, "sarah.clarke@example.org"), ("David", 2, "") }, student.Parents.Select(p => (p.Forename, p.Priority.GetValueOrDefault(), p.Email)));
            Assert.All(student.Parents, p => Assert.True(p.SameAddress));

            // Posted as the process page posts it, the application shows as exported on the page.
            var reply = Session.SchoolApiUrl.Post<ExportStudentResponse>("import_students", new { data = new List<Student> { applicant } }, new { Application_Form_ID = form.GalroLinId }).Result;
            // The server replies with the posted application's id 1.
            Assert.Equal(1, reply.data.Data.Single().SimsApplicationId);
            // Reloading and then calling UpdateApplicantStatus marks only the posted application
            // as exported, not the student.
            viewModel.LoadStudents(form, StudentApiCategory.ExportApplications);
            viewModel.UpdateApplicantStatus();
            Assert.True(viewModel.ExportableApplications.Single().IsExported);
            Assert.False(viewModel.ExportableStudents.Single().IsExported);
        }

        [Fact]
        public void TheContactsPrimaryEmailIsExportedBeforeTheirMainOne()
        {
            // Contact 103 gets a main work e-mail and a separate primary home e-mail.
            _database.Run(@"INSERT INTO email (person_id, location, email_address, main, is_primary) VALUES (103, 'Work', 'd.clarke@work.example', 1, 0), (103, 'Home', 'david.clarke@example.org', 0, 1);");

            var student = new ExportStudentProcess().GenerateStudentData(EnrolledStudent(), Fields(false), new ExportApplicationProcess().GetSimsApplications());

            var david = student.Parents.Single(p => p.Forename == "David");
            // The primary address wins over the main one for Email, and both stay in Emails.
            Assert.Equal("david.clarke@example.org", david.Email);
            Assert.Equal(2, david.Emails.Count);
        }

        [Fact]
        public void AContactsEmailWithNoLocationIsExported()
        {
            // An e-mail row whose location is NULL.
            _database.Run("INSERT INTO email (person_id, location, email_address, main, is_primary) VALUES (103, NULL, 'd.clarke@work.example', 0, 0);");

            var student = new ExportStudentProcess().GenerateStudentData(EnrolledStudent(), Fields(false), new ExportApplicationProcess().GetSimsApplications());

            Assert.Empty(student.SyncResult.Errors.Select(e => e.Message));
            // The row is read without error, and its Location stays null.
            Assert.Null(Assert.Single(student.Parents.Single(p => p.Forename == "David").Emails).Location);
        }

        [Fact]
        public void ARecordThatCannotBeReadIsReportedAndNotPosted()
        {
            var application = Application();
            var enrolled = EnrolledStudent();
            // Both left the MIS after the page listed them.
            _database.Run("DELETE FROM application WHERE application_id = 1; DELETE FROM student WHERE person_id = 101;");

            // Both records are read only after their rows were deleted.
            var applicationProcess = new ExportApplicationProcess();
            var applicant = applicationProcess.GenerateStudentData(application, Fields(true));
            var student = new ExportStudentProcess().GenerateStudentData(enrolled, Fields(false), new ExportApplicationProcess().GetSimsApplications());

            // The SIMS details dialog shows its error panel when no application was loaded.
            Assert.Null(applicationProcess.GetMaintainApplication().DetailedApplication);
            // The page posts a record only when it has no errors or has succeeded.
            Assert.All(new[] { applicant, student }, s => Assert.False(s.SyncResult.IsSuccess));
            // Each failure becomes a single error message naming the missing id.
            Assert.Equal("Export Application: Application id '1' not found, this application does not exist or has been deleted in SIMS", applicant.SyncResult.Errors.Single().Message);
            Assert.Equal("Export Student: Cannot get Student detail '101' from SIMS", student.SyncResult.Errors.Single().Message);
            var html = new ReportProcess(new List<Student> { applicant, student }, "13/12/2026 10:00", SyncType.ExportApplications, new ApplicationForm { Name = "Sixth Form 2027" }).ToHtmlContent();
            Assert.Contains(@"Application id \u00271\u0027 not found", html);
            Assert.Contains(@"Cannot get Student detail \u0027101\u0027", html);
        }
    }
}
