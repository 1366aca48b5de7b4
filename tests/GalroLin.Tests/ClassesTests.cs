/*
 * Runs the class import end to end against a fresh MIS database and the shared HTTP server
 * fixture. Each student goes through ImportClassProcess.Run, then UpdateCourseMemberShip commits
 * the memberships, and SyncSimsIdsBackToAdmissionPlus posts the matched class ids. The tests then
 * read the server's state endpoint to see those ids. The constructor signs in to the new database
 * before any process is built. ClassesOf reads curr_group_membership directly, and StateWhen polls
 * the server because the post is not awaited. The "Common" collection turns off parallel runs with
 * other collections.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading;
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.Processes.Common;
using GalroLin.Processes.Import.Class;
using Newtonsoft.Json.Linq;
using SIMS.Processes;
using Xunit;
using Student = GalroLin.Models.App.Student;

namespace GalroLin.Tests
{
    /// <summary>
    /// Importing class options: each student runs through ImportClassProcess.Run, then the
    /// course membership is updated and the class ids go back to the server stand-in, as the process
    /// page does. The A+ class 501 is matched to MIS classes of the seeded scheme "Year 7" (NC Year),
    /// 7A/Ma1 (1) and 7A/En1 (2). A MIS stand-in database is made for each test (signed in as jadams).
    /// </summary>
    [Collection("Common")]
    public class ClassesTests : IClassFixture<ServerFixture>, IDisposable
    {
        /// <summary>
        /// xUnit builds one instance of the class for each test, so each test gets its own
        /// database, and Dispose releases it.
        /// </summary>
        private readonly SimsDatabase _database = new SimsDatabase();
        private readonly ServerFixture _server;

        public ClassesTests(ServerFixture server)
        {
            WpfTypes.Install();
            _server = server;
            // Points the processes' server calls at the fixture's local URL.
            Session.SchoolApiUrl = server.Url;
            var login = new Login(_database.Server, SimsDatabase.Name);
            login.Init(login.GetDatabaseSignature("jadams", "Admissions1", "TPA1", true), "jadams", "Admissions1");
            // A second student on roll beside the seeded Amelia Clarke (101).
            _database.Run("INSERT INTO person (person_id, surname, forename, legal_surname) VALUES (110, 'Green', 'Isla', 'Green');" +
                          "INSERT INTO student (person_id, admission_number, date_of_admission) VALUES (110, '002002', '2025-09-01');");
        }

        public void Dispose() => _database.Dispose();

        /// <summary>
        /// A new object is built on each call, so no two students or classes share one StudentClass
        /// instance.
        /// </summary>
        private static StudentClass Class501() => new StudentClass { GalroLinId = "501", Code = "MA1", Name = "Maths 1", Course = "Maths" };

        /// <summary>
        /// The MIS classes, each matched to the Admissions+ class 501.
        /// </summary>
        private static List<SimsClass> Matched(params (int Id, string Name)[] classes) => classes.Select(c => new SimsClass
        {
            SimsClassId = c.Id,
            ClassName = c.Name,
            SchemaName = "Year 7",
            SchemaType = "NC Year",
            IsMatched = true,
            SelectedGalroLinClasses = new ObservableCollection<GalroLinClass> { Class501() }
        }).ToList();

        /// <summary>
        /// The server's student <paramref name="id"/> as the MIS student <paramref name="simsStudentId"/>.
        /// </summary>
        private static Student Pupil(string id, string surname, int simsStudentId) => new Student
            { GalroLinId = id, SimsStudentId = simsStudentId, LegalForename = "Pupil", LegalSurname = surname, Classes = new List<StudentClass> { Class501() } };

        /// <summary>
        /// The server's state once the condition holds (the class ids are posted without waiting).
        /// </summary>
        private JObject StateWhen(Func<JObject, bool> condition)
        {
            // Polls every 100 ms. Once more than 10 seconds have passed it returns the last state
            // even if the condition never held, and the caller's asserts then report the mismatch.
            // The wait counter runs 0, 100, …, 10,100, which is at most 102 requests.
            using var client = new HttpClient();
            for (var waited = 0; ; waited += 100)
            {
                var state = JObject.Parse(client.GetStringAsync(_server.Url + "state").GetAwaiter().GetResult());
                if (condition(state) || waited > 10_000) return state;
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Joins the person's group ids into one string, ordered in the subquery. A pupil in groups
        /// 1 and 2 gives "1,2", and one in no group gives null.
        /// </summary>
        private string ClassesOf(int personId) =>
            (string)_database.Run("SELECT group_concat(group_id) FROM (SELECT group_id FROM curr_group_membership WHERE person_id = @person ORDER BY group_id)", ("@person", personId));

        [Fact]
        public void TwoStudentsArePlacedInTheMatchedClassAndTheIdsGoBackToTheServer()
        {
            var simsClasses = Matched((1, "7A/Ma1"));
            var process = new ImportClassProcess();
            var students = new[] { Pupil("1001", "Clarke", 101), Pupil("1002", "Green", 110) };

            // Both students run before one UpdateCourseMemberShip call, in the same order as the
            // process page.
            foreach (var student in students) process.Run(student, simsClasses);
            process.UpdateCourseMemberShip();
            Assert.True(process.SyncSimsIdsBackToAdmissionPlus(simsClasses, new ObservableCollection<GalroLinClass> { Class501() }));

            // Joins the errors into the failure text so a failed run shows why.
            Assert.All(students, s => Assert.True(s.SyncResult.IsSuccess, string.Join("; ", s.SyncResult.Errors.Select(e => e.Message))));
            Assert.Equal("1", ClassesOf(101));
            Assert.Equal("1", ClassesOf(110));
            // One scheme row is expected for each pupil.
            Assert.Equal(2L, _database.Run("SELECT COUNT(*) FROM curr_scheme_student WHERE scheme_id = 1"));
            // A student counts as synced once the server holds a last_sims_class_synced_at for it.
            static IEnumerable<JToken> Synced(JObject state) => state["students"]!.Where(x => (string)x["last_sims_class_synced_at"] != null);
            // Waits for both the class ids and the two synced students, since the post does not
            // block.
            var state = StateWhen(s => s["classes"]!.Single(c => (string)c["pelvania_id"] == "501")["sims_class_ids"]!.Any() && Synced(s).Count() == 2);
            Assert.Equal(new[] { 1 }, state["classes"]!.Single(c => (string)c["pelvania_id"] == "501")["sims_class_ids"]!.Values<int>());
            // Pairs each server id with its MIS id and sorts them, so the order of posting does
            // not matter.
            Assert.Equal(new[] { "1001:101", "1002:110" }, Synced(state).Select(x => $"{x["pelvania_id"]}:{x["sims_student_id"]}").OrderBy(x => x));
        }

        [Fact]
        public void AClassMissingFromTheMisIsReportedAndTheOthersAreSaved()
        {
            var simsClasses = Matched((1, "7A/Ma1"), (2, "7A/En1"));
            var process = new ImportClassProcess();
            // Deletes class 2 and its supervisor rows while simsClasses still lists it as matched.
            _database.Run("DELETE FROM curr_supervisor WHERE group_id = 2; DELETE FROM curr_group WHERE group_id = 2");
            var student = Pupil("1002", "Green", 110);

            process.Run(student, simsClasses);

            Assert.False(student.SyncResult.IsSuccess);
            // The error sits on the student's single class, and it also fails the student as a
            // whole.
            Assert.StartsWith("Import Class: Could not import class for student 'Pupil Green'", student.Classes.Single().SyncResult.Errors.Single().Message);
            // Class 1 is still saved despite the failure on class 2.
            Assert.Equal("1", ClassesOf(110));
        }

        [Fact]
        public void AfterAChangeOfAcademicYearThePupilIsPlacedInThatYearsClass()
        {
            // Takes the second year that GetAcademicYears returns.
            var nextYear = new AcademicYearProcess().GetAcademicYears()[1];
            Assert.True(new AcademicYearProcess().ChangeCurrentAcademicYear(nextYear.SimsId));
            var process = new ImportClassProcess();
            // The page lists the classes of the chosen year only: next year's 7A/Ma1 (5).
            var simsClasses = process.GetClasses();
            Assert.Equal(new[] { 5 }, simsClasses.Select(c => c.SimsClassId));
            // Matches the class by hand, as the page would after listing it.
            simsClasses.Single().SelectedGalroLinClasses = new ObservableCollection<GalroLinClass> { Class501() };
            simsClasses.Single().IsMatched = true;
            var student = Pupil("1002", "Green", 110);

            process.Run(student, simsClasses);

            Assert.True(student.SyncResult.IsSuccess, string.Join("; ", student.SyncResult.Errors.Select(e => e.Message)));
            // The pupil lands in that year's class 5, not in class 1.
            Assert.Equal("5", ClassesOf(110));
        }

        [Fact]
        public void TheMisClassesCarryTheirYearGroup()
        {
            var classes = new ImportClassProcess().GetClasses();

            // Three classes are listed in this order, and the class outside any year scheme shows
            // "Unassigned".
            Assert.Equal(new[] { "7A/Ma1:Year 7", "7A/En1:Year 7", "7X:Unassigned" }, classes.Select(c => $"{c.ClassName}:{c.YearGroup}"));
        }
    }
}
