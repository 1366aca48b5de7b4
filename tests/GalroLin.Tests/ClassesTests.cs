using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.Processes.Import.Class;
using SIMS.Entities;
using SIMS.Processes;
using Xunit;
using Student = GalroLin.Models.App.Student;

namespace GalroLin.Tests
{
    /// <summary>
    /// Job 11, importing class options: ClassProcess places a student in the MIS classes that the
    /// student's Admissions+ class is matched to, with the students and schemes ImportClassProcess
    /// loads (ImportClassProcess and StudentProcess hold the MIS's matching people, whose model
    /// carries WPF values, so the test enters at ClassProcess). The seeded scheme "Year 7" (NC Year)
    /// has the classes 7A/Ma1 (1) and 7A/En1 (2). A MIS stand-in database is made for each test
    /// (signed in as jadams).
    /// </summary>
    [Collection("Common")]
    public class ClassesTests : IDisposable
    {
        private readonly SimsDatabase _database = new SimsDatabase();
        private readonly SortedList<int, CurrStudentSummary> _students = new SortedList<int, CurrStudentSummary>();
        private readonly SortedList<string, CurrSchemeSummary> _schemes = new SortedList<string, CurrSchemeSummary>();

        public ClassesTests()
        {
            var login = new Login(_database.Server, SimsDatabase.Name);
            login.Init(login.GetDatabaseSignature("jadams", "Admissions1", "TPA1", true), "jadams", "Admissions1");
            // A second student on roll beside the seeded Amelia Clarke (101).
            _database.Run("INSERT INTO person (person_id, surname, forename, legal_surname) VALUES (110, 'Green', 'Isla', 'Green');" +
                          "INSERT INTO student (person_id, admission_number, date_of_admission) VALUES (110, '002002', '2025-09-01');");
        }

        public void Dispose() => _database.Dispose();

        /// <summary>
        /// The students on roll and the schemes, keyed as ImportClassProcess loads them.
        /// </summary>
        private ClassProcess Process()
        {
            CurrCache.Populate();
            for (var i = 0; i < CurrCache.Curriculum.SchemeCount; i++)
                _schemes[$"{CurrCache.Curriculum.Scheme(i).SchemeType.ToUpper()}|{CurrCache.Curriculum.Scheme(i).Name}"] = CurrCache.Curriculum.Scheme(i);
            var browser = new CurrStudentBrowser();
            foreach (CurrStudentSummary student in (ArrayList)browser.Browse(null, null, browser.BrowseFilterAny, null, null, null, null, null, null, DateTime.Today, false))
                _students[student.PersonID] = student;
            return new ClassProcess(_students, _schemes);
        }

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

        private static Student Pupil(string surname) => new Student { LegalForename = "Pupil", LegalSurname = surname, Classes = new List<StudentClass> { Class501() } };

        private string ClassesOf(int personId) =>
            (string)_database.Run($"SELECT group_concat(group_id) FROM (SELECT group_id FROM curr_group_membership WHERE person_id = {personId} ORDER BY group_id)");

        [Fact]
        public void TwoStudentsArePlacedInTheMatchedClass()
        {
            var simsClasses = Matched((1, "7A/Ma1"));

            var first = Process().Import(Pupil("Clarke"), 101, Class501(), simsClasses);
            var second = Process().Import(Pupil("Green"), 110, Class501(), simsClasses);

            Assert.True(first.IsSuccess, string.Join("; ", first.Errors.Select(e => e.Message)));
            Assert.True(second.IsSuccess);
            Assert.Equal("1", ClassesOf(101));
            Assert.Equal("1", ClassesOf(110));
            Assert.Equal(2L, _database.Run("SELECT COUNT(*) FROM curr_scheme_student WHERE scheme_id = 1"));
        }

        [Fact]
        public void AClassMissingFromTheMisIsReportedAndTheOthersAreSaved()
        {
            var simsClasses = Matched((1, "7A/Ma1"), (2, "7A/En1"));
            var process = Process();
            _database.Run("DELETE FROM curr_supervisor WHERE group_id = 2; DELETE FROM curr_group WHERE group_id = 2");

            var result = process.Import(Pupil("Green"), 110, Class501(), simsClasses);

            Assert.False(result.IsSuccess);
            Assert.StartsWith("Import Class: Could not import class for student 'Pupil Green'", result.Errors.Single().Message);
            Assert.Equal("1", ClassesOf(110));
        }
    }
}
