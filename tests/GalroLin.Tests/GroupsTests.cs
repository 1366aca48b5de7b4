/*
 * Tests for putting pupils into the registration group that a server form group is matched to.
 * Each test gets its own MIS database, seeds a new student and moves an application's admission
 * date, and signs in. It loads a matched and an unmatched group into the process, then wraps the
 * process in the view model. The tests run pupils through the view model and read back the MIS
 * tables, and for the sync they poll the test server's state until it settles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.ViewModels;
using Newtonsoft.Json.Linq;
using SIMS.Processes;
using Xunit;

namespace GalroLin.Tests
{
    /// <summary>
    /// Adding students to groups: each pupil run through AddStudentsToGroupsProcessViewModel
    /// on the AddStudentsToGroupsProcess that the page's view model loads (that view model reports
    /// its progress through WPF brushes, so the test builds the process itself). The server form's
    /// group RA (151) was matched to the MIS registration group RA (13) by an earlier run. A MIS
    /// stand-in database is made for each test (signed in as jadams).
    /// </summary>
    [Collection("Server")]
    public class GroupsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh database, which
        /// Dispose releases.
        /// </summary>
        private readonly SimsDatabase _database = new SimsDatabase();
        private readonly ServerFixture _server;
        private readonly AddStudentsToGroupsProcess _process;
        private readonly AddStudentsToGroupsProcessViewModel _viewModel;

        public GroupsTests(ServerFixture server)
        {
            _server = server;
            // Session.SchoolApiUrl is static, so each test points it at the fixture's server
            // before any process is built.
            Session.SchoolApiUrl = server.Url;
            var login = new Login(_database.Server, SimsDatabase.Name);
            // The sign-in comes before the process is built, because loading the year group data
            // below reads the MIS database.
            login.Init(login.GetDatabaseSignature("jadams", "Admissions1", "TPA1", true), "jadams", "Admissions1");
            // Isla Green, admitted at the start of this academic year, and the seeded application of
            // Oliver Brown (1) for admission then.
            _database.Run("INSERT INTO person (person_id, surname, forename, legal_surname) VALUES (120, 'Green', 'Isla', 'Green');" +
                          "INSERT INTO student (person_id, admission_number, date_of_admission, leaving_date) SELECT 120, '003001', start_date, NULL FROM curr_academic_year WHERE event_instance_id = 1;" +
                          "UPDATE application SET date_of_admission = (SELECT start_date FROM curr_academic_year WHERE event_instance_id = 1) WHERE application_id = 1;");

            _process = new AddStudentsToGroupsProcess();
            // Only RA carries a MIS id (13); RB has none, so the first test expects exactly one
            // matched group, RA.
            _process.LoadGalroLinGroups(new List<GalroLinRegistrationGroup>
            {
                new GalroLinRegistrationGroup { GalroLinId = "151", Name = "RA", YearGroup = "Reception", SimsRegistrationGroupId = 13 },
                new GalroLinRegistrationGroup { GalroLinId = "152", Name = "RB", YearGroup = "Reception" }
            });
            // If the load fails, the process's ErrorMessage becomes the assertion message.
            Assert.True(_process.LoadSimsYearGroupData(_process.CurrentAcademicYear), _process.ErrorMessage);
            _viewModel = new AddStudentsToGroupsProcessViewModel(_process);
        }

        public void Dispose() => _database.Dispose();

        /// <summary>
        /// Pass a student id for an enrolled pupil or an application id for an applicant. Every
        /// pupil goes to group 151 (RA).
        /// </summary>
        private static Student Pupil(string id, int? studentId, int? applicationId) => new Student
        {
            GalroLinId = id,
            SimsStudentId = studentId,
            SimsApplicationId = applicationId,
            LegalForename = "Pupil",
            LegalSurname = id,
            RegistrationGroupId = "151",
            RegistrationGroupName = "RA"
        };

        private void AddToGroup(Student student)
        {
            _viewModel.Run(student, _process.CurrentAcademicYear);
            // The error messages are checked before IsSuccess, so a failure shows why the sync
            // failed.
            Assert.Empty(student.SyncResult.Errors.Select(e => e.Message));
            Assert.True(student.SyncResult.IsSuccess);
        }

        /// <summary>
        /// The server's state once the condition holds (the app posts without waiting).
        /// </summary>
        private JObject StateWhen(Func<JObject, bool> condition)
        {
            using var client = new HttpClient();
            // Polls every 100 ms. After about ten seconds it returns the last state even if the
            // condition never held, so the assertions that follow fail on the real server data.
            for (var waited = 0; ; waited += 100)
            {
                var state = JObject.Parse(client.GetStringAsync(_server.Url + "state").GetAwaiter().GetResult());
                if (condition(state) || waited > 10_000) return state;
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void AnEnrolledStudentAndAnApplicantArePutInTheMatchedRegistrationGroup()
        {
            Assert.Equal("RA", _process.SimsRegistrationGroups.Single(g => g.IsMatched).ShortName);

            AddToGroup(Pupil("1001", 120, null));
            AddToGroup(Pupil("1002", null, 1));
            // The group id is synced back only after both pupils have been added.
            Assert.True(_viewModel.SyncSimsGroupIdBackToGalroLin());

            // The three columns are joined with '|', so one query checks the group, the year group
            // and the NC year together.
            Assert.Equal("RA|Reception|R", _database.Run("SELECT reg_group || '|' || year_group || '|' || nc_year FROM stud_via_student_browse WHERE person_id = 120"));
            Assert.Equal("RA", _database.Run("SELECT registration_group FROM rpt_vix_adm_Application WHERE application_id = 1"));
            // Single throws unless exactly one group across all forms has the id 151.
            static JToken Group(JObject state) => state["application_forms"]!.SelectMany(f => f["sims_next_year_groups"]!).Single(g => (string)g["pelvania_id"] == "151");
            // Waits until the group has MIS id 13 and two students have a sync time.
            var synced = StateWhen(s => (int?)Group(s)["sims_id"] == 13 && s["students"]!.Count(x => (string)x["last_sims_synced_next_year_group_at"] != null) == 2);
            Assert.Equal(13, (int?)Group(synced)["sims_id"]);
            Assert.All(synced["students"]!.Where(x => (string)x["pelvania_id"] is "1001" or "1002"), x => Assert.NotNull((string)x["last_sims_synced_next_year_group_at"]));
        }

        [Fact]
        public void AStudentAlreadyInTheGroupIsNotAddedTwice()
        {
            AddToGroup(Pupil("1001", 120, null));
            AddToGroup(Pupil("1001", 120, null));

            // Person 120 has three memberships in all but only one in group 13, so the second add
            // made no duplicate.
            Assert.Equal(3L, _database.Run("SELECT COUNT(*) FROM group_membership WHERE person_id = 120"));
            Assert.Equal(1L, _database.Run("SELECT COUNT(*) FROM group_membership WHERE person_id = 120 AND base_group_id = 13"));
        }

        [Fact]
        public void ASchoolWithNoLeaversLoadsItsAcademicYears()
        {
            // Clears every leaving date, so the school has no leavers.
            _database.Run("UPDATE student SET leaving_date = NULL");

            // No groups are loaded, so this checks that building the process alone loads the
            // current academic year without error.
            var process = new AddStudentsToGroupsProcess();

            Assert.True(string.IsNullOrEmpty(process.ErrorMessage), process.ErrorMessage);
            Assert.Equal(_process.CurrentAcademicYear.SimsId, process.CurrentAcademicYear.SimsId);
        }
    }
}
