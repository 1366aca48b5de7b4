/*
 * Checks two import rules by updating the seeded application 1 of person 104 through
 * ImportApplicationProcess.Update and then reading the stored rows back with SQL. Each test gets a
 * new database from the SimsDatabase field. The constructor clears Session.ResetStudents and signs
 * in before the test runs, and Dispose signs out before the database folder is deleted. Update is
 * given only the sync fields it may apply, and both tests call UnSubscribeEvent on the process
 * once Update returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Processes.Import.Application;
using GalroLin.Sims;
using Xunit;
using static Common.Helpers.SyncFieldsHelpers;

namespace GalroLin.Tests
{
    /// <summary>
    /// The rules the import rests on, on the seeded application of Oliver Brown (application 1,
    /// person 104) updated as an existing application.
    /// </summary>
    [Collection("Common")]
    public class ImportRulesTests : IDisposable
    {
        private readonly SimsDatabase _database = new SimsDatabase();

        public ImportRulesTests()
        {
            // Session is static and shared by the tests in the collection, so the list is replaced
            // with an empty one before each test.
            Session.ResetStudents = new List<Student>();
            Assert.True(SimsLoginHelper.Login(_database.Server, SimsDatabase.Name, "jadams", "Admissions1"));
        }

        public void Dispose()
        {
            // Signs out first because the sign-in was made against the folder that the next line
            // deletes.
            SimsLoginHelper.Logout();
            _database.Dispose();
        }

        /// <summary>
        /// The incoming record's legal surname and preferred forename differ from what is stored,
        /// so the tests can see which fields Update wrote.
        /// </summary>
        private static Student Oliver() => new Student
        {
            GalroLinId = "9001", SimsStudentId = 104, SimsApplicationId = 1, ImportType = Enums.ImportType.ExistingApplications,
            LegalForename = "Oliver", LegalSurname = "Browne", PreferredForename = "Ollie", Gender = "Male", Birthday = new DateTime(2015, 6, 2)
        };

        /// <summary>
        /// Marks each given code as an active sync field; Update applies only these fields.
        /// </summary>
        private static List<SyncField> Fields(params string[] codes) => codes.Select(code => new SyncField { Code = code, IsActive = true }).ToList();

        [Fact]
        public void FieldMissingFromTheSyncListIsLeftUntouched()
        {
            var process = new ImportApplicationProcess();
            // PreferredForename is left out of the list, so its value must not be written; the
            // query expects the new surname beside the unchanged stored preferred forename.
            var result = process.Update(Oliver(), Fields(Field.LegalForename, Field.LegalSurname, Field.Gender), 1);
            process.UnSubscribeEvent();

            Assert.True(result.IsSuccess, string.Join("; ", result.Errors.Select(e => e.Message)));
            Assert.Equal("Browne|Oliver", _database.Run("SELECT legal_surname || '|' || preferred_forename FROM rpt_vix_adm_Application WHERE application_id = 1"));
        }

        [Fact]
        public void AssessmentDatedInTheFutureIsReportedAsAWarningAndNotSaved()
        {
            var student = Oliver();
            // One assessment is dated ten days ahead and one in the past. Only the past one, level
            // E, may reach english_proficiency, and the result must still succeed, carrying a
            // warning.
            student.ProficiencyInEnglish = new List<ProficiencyInEnglish>
            {
                new ProficiencyInEnglish { Date = DateTime.Today.AddDays(10), Level = "A" },
                new ProficiencyInEnglish { Date = new DateTime(2024, 1, 10), Level = "E" }
            };

            var process = new ImportApplicationProcess();
            var result = process.Update(student, Fields(Field.LegalSurname, Field.ProficiencyInEnglish), 1);
            process.UnSubscribeEvent();

            Assert.True(result.IsSuccess, string.Join("; ", result.Errors.Select(e => e.Message)));
            Assert.Contains(result.Warnings, w => w.Message.Contains("must be on or before"));
            Assert.Equal("2024-01-10|E", _database.Run("SELECT group_concat(substr(date_of_assessment, 1, 10) || '|' || level) FROM english_proficiency WHERE person_id = 104"));
        }
    }
}
