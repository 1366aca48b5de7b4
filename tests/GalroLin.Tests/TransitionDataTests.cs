/*
 * Runs a whole transition data import and checks what lands in the MIS tables asm_aspect and
 * asm_result, and what each question and pupil reports. Each test instance builds its own database
 * and server. The constructor logs in, points the static Session.SchoolApiUrl at that server and
 * adds a second MIS student. LinkPupils posts the pupil links first, then Import replays a run, so
 * the test can read the view model's results and query the database. Dispose tears both down
 * again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common.Extensions;
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.ViewModels;
using SIMS.Processes;
using Xunit;

namespace GalroLin.Tests
{
    /// <summary>
    /// Importing transition data: ImportTransactionDataProcessViewModel's steps in the
    /// order ImportTransactionDataProcessPage runs them, on a MIS stand-in database in which pupils 1001
    /// and 1002 of the server's form 101 are the students 101 and 901, and a server stand-in of the
    /// test's own (what the run posts changes it).
    /// </summary>
    [Collection("Server")]
    public class TransitionDataTests : IDisposable
    {
        /// <summary>
        /// The server form that every run loads, and the form id passed to LoadStudents, to the
        /// questions request and to SyncStudentTransitionData.
        /// </summary>
        private const string FormId = "101";

        /// <summary>
        /// xUnit makes a new instance per test, so each test starts from freshly built data and a
        /// fresh server.
        /// </summary>
        private readonly SimsDatabase _database = new SimsDatabase();
        private readonly ServerFixture _server = new ServerFixture();

        public TransitionDataTests()
        {
            var login = new Login(_database.Server, SimsDatabase.Name);
            // The signature is computed from the same user name and password that are then handed
            // to Init with it.
            login.Init(login.GetDatabaseSignature("jadams", "Admissions1", "TPA1", true), "jadams", "Admissions1");
            // Session is static, so LinkPupils, Questions and the view models' requests all reach
            // this test's server.
            Session.SchoolApiUrl = _server.Url;
            // Adds person 901 as a student so LinkPupils(101, 901) links both pupils to existing
            // MIS students; the test that links 8999 gets no such row.
            _database.Run("INSERT INTO person (person_id, surname, forename, legal_surname, gender) VALUES (901, 'Hart', 'Oscar', 'Hart', 'M');"
                          + "INSERT INTO student (person_id, admission_number, date_of_admission) VALUES (901, '002002', '2024-09-02')");
        }

        public void Dispose()
        {
            // Both per-test resources are released, in reverse of their creation order.
            _server.Dispose();
            _database.Dispose();
        }

        [Fact]
        public void TwoQuestionsAndTwoPupilsMakeTheAspectsOnceAndStoreFourResults()
        {
            LinkPupils(101, 901);

            // The first import must create the aspects and the second must find and reuse them.
            var first = Import();
            var second = Import();

            // IsNewAspect tells the runs apart: it is true on every question of the first run and
            // false on every question of the second.
            Assert.All(first.TransitionData, q => Assert.True(q.IsNewAspect && q.SyncResult.IsSuccess));
            Assert.All(second.TransitionData, q => Assert.True(!q.IsNewAspect && q.SyncResult.IsSuccess));
            // The aspect ids match pairwise and in order, so the second run made no new aspect.
            Assert.Equal(first.TransitionData.Select(q => q.AspectId), second.TransitionData.Select(q => q.AspectId));
            Assert.All(first.Students.Concat(second.Students), s => Assert.True(s.SyncResult.IsSuccess));
            // Two aspects in all, one per question, sorted by name; each expected item joins name
            // and column heading.
            Assert.Equal("pelvania.Favourite activity/Activity;pelvania.Nursery attended/Nursery",
                _database.Run("SELECT group_concat(name || '/' || column_heading, ';') FROM (SELECT * FROM asm_aspect ORDER BY name)"));
            // Four rows after two runs, two questions times two pupils, so the second run stored
            // no duplicate results.
            Assert.Equal("101 Activity Painting;101 Nursery Little Acorns;901 Activity Football;901 Nursery No",
                _database.Run("SELECT group_concat(person_id || ' ' || column_heading || ' ' || result, ';') FROM (SELECT * FROM asm_result r JOIN asm_aspect a USING (aspect_id) ORDER BY person_id, column_heading)"));
        }

        [Fact]
        public void AnswersOfAPupilNotInTheMisAreReportedAndNotStored()
        {
            // Pupil 1002 is linked to person 8999, which the constructor never inserted, so its
            // MIS lookup fails.
            LinkPupils(101, 8999);

            var run = Import();

            // Students are found by the server pupil id, not by the MIS person id.
            var missing = run.Students.Single(s => s.GalroLinId == "1002");
            Assert.False(missing.SyncResult.IsSuccess);
            Assert.Contains(missing.SyncResult.Errors, e => e.Message == "Student does not exist or has been deleted in SIMS");
            Assert.True(run.Students.Single(s => s.GalroLinId == "1001").SyncResult.IsSuccess);
            // Only pupil 1001's two answers, both under person 101, are stored.
            Assert.Equal("101,101", _database.Run("SELECT group_concat(person_id) FROM asm_result"));
        }

        [Fact]
        public void AspectsDeletedInTheMisAreReportedAndResetSoTheNextRunMakesThemAgain()
        {
            LinkPupils(101, 901);
            Import();
            // Deletes results before aspects, so the server still holds aspect ids that no longer
            // exist in the MIS.
            _database.Run("DELETE FROM asm_result; DELETE FROM asm_aspect");

            var broken = Import();

            Assert.True(broken.IsInvalidAspectData());
            Assert.All(broken.TransitionData, q => Assert.False(q.SyncResult.IsSuccess));
            // ResetSimsIds is given the broken run's process, and the following assertion checks,
            // by reading the questions back, that the server's aspect ids are cleared.
            Assert.True(new ResetSimsIdsViewModel().ResetSimsIds(broken.GetImportTransitionDataProcess()));
            Assert.All(Questions(), q => Assert.Null(q.AspectId));

            var again = Import();

            Assert.All(again.TransitionData, q => Assert.True(q.IsNewAspect && q.SyncResult.IsSuccess));
            // Four results again, showing the aspects were remade and both pupils' answers were
            // stored under them.
            Assert.Equal(4L, _database.Run("SELECT COUNT(*) FROM asm_result"));
        }

        /// <summary>
        /// Links the server's pupils 1001 and 1002 to the MIS people given, as an application import does.
        /// </summary>
        private static void LinkPupils(int first, int second)
        {
            // In each record GalroLinId is the server pupil and SimsId the MIS person, both of the
            // student type.
            var ids = new SimsIds
            {
                Records = new List<SimsIds.Record>
                {
                    new SimsIds.Record { GalroLinId = "1001", SimsId = first.ToString(), Type = Enums.UpdateSimsIdType.Student.ToString() },
                    new SimsIds.Record { GalroLinId = "1002", SimsId = second.ToString(), Type = Enums.UpdateSimsIdType.Student.ToString() }
                }
            };
            // Result blocks until the post completes, so the links exist on the server before the
            // caller imports.
            Assert.Equal("success", Session.SchoolApiUrl.Post<SimsIds.Response>("update_sims_id", ids).Result.data.Status);
        }

        /// <summary>
        /// The form's questions, as ImportTransitionDataViewModel.GetGalroLinTransitionData asks for them
        /// (it goes on to make a WPF chart).
        /// </summary>
        private static List<TransitionDataItem> Questions() =>
            Task.Run(() => ApiExtensions.Get<List<TransitionDataItem>>(Session.SchoolApiUrl, "transition_tool_questions", new { form_id = FormId })).Result.data;

        /// <summary>
        /// One run as the transition data pages make it: the aspects of the form's questions, their ids
        /// sent back, then each pupil's answers.
        /// </summary>
        private static ImportTransactionDataProcessViewModel Import()
        {
            var form = new ImportTransitionDataViewModel();
            // Loads the form's pupils, whose answers the loop below syncs one by one.
            form.LoadStudents(FormId);
            var questions = Questions();
            // Only active questions are synced, while AllTransitionData keeps every question of
            // the form.
            var viewModel = new ImportTransactionDataProcessViewModel { TransitionData = questions.Where(q => q.Active == true).ToList(), AllTransitionData = questions };
            // The MIS aspects, students and applications are loaded before any sync step runs.
            viewModel.LoadSimsAspectData();
            viewModel.LoadSimsStudentData();
            viewModel.LoadSimsApplicationData();
            // Each active question gets its aspect; SyncSimsAspectIdBackToGalroLin then posts the
            // resulting ids.
            viewModel.TransitionData.ForEach(viewModel.SyncTransitionQuestions);
            viewModel.SyncSimsAspectIdBackToGalroLin();

            // The ids are posted without waiting (the page pauses before the pupils); the pupils'
            // answers carry them once the server has them.
            var sent = viewModel.TransitionData.Select(q => q.AspectId).ToList();
            // Polls every 50 ms until the server's questions report the ids just sent, in the same
            // order, or 10 seconds pass, whichever comes first.
            for (var clock = Stopwatch.StartNew(); !Questions().Select(q => q.AspectId).SequenceEqual(sent) && clock.ElapsedMilliseconds < 10_000;)
            {
                Thread.Sleep(50);
            }

            foreach (var pupil in form.Students)
            {
                // Pupils are synced one at a time with the same form id.
                viewModel.SyncStudentTransitionData(pupil, FormId);
            }

            viewModel.SyncSimsStudentAspectIdBackToGalroLin();
            return viewModel;
        }
    }
}
