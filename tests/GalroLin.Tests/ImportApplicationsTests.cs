using System;
using System.Collections.Generic;
using System.Linq;
using Common.Extensions;
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.Processes.Export;
using GalroLin.Processes.Import.Application;
using GalroLin.Sims;
using GalroLin.ViewModels;
using SIMS.Processes;
using Xunit;
using static Common.Helpers.SyncFieldsHelpers;

namespace GalroLin.Tests
{
    /// <summary>
    /// Importing applications into the MIS: students from the server stand-in run through
    /// ImportProcess.Run as the process page runs them, on a MIS database made from the stand-in's
    /// scripts.
    /// </summary>
    [Collection("Common")]
    public class ImportApplicationsTests : IClassFixture<ServerFixture>, IDisposable
    {
        private readonly SimsDatabase _database = new SimsDatabase();

        public ImportApplicationsTests(ServerFixture server)
        {
            WpfTypes.Install();
            // Session.Initialize also makes WPF lists, which cannot load here; the import reads these.
            Session.SchoolApiUrl = server.Url;
            Session.ResetStudents = new List<Student>();
            Assert.True(SimsLoginHelper.Login(_database.Server, SimsDatabase.Name, "jadams", "Admissions1"));
        }

        public void Dispose()
        {
            SimsLoginHelper.Logout();
            _database.Dispose();
        }

        /// <summary>
        /// The wizard's field lists with every field left ticked, as the page hands them on.
        /// </summary>
        private static List<SyncField> Fields(bool isApplication) => GetImportSyncGroups(isApplication).SelectMany(g => g.SyncFields).ToList();

        /// <summary>
        /// The student as the page has it: the list's student with the wizard's choices, refreshed
        /// from the server by the page's view model.
        /// </summary>
        private static Student FromServer(string id, Enums.ImportType importType, Action<Student> change = null)
        {
            var listed = Listed(id);
            listed.ImportType = importType;
            listed.AssignedIntakeGroup = "Year 7 Intake 2026/2027";
            listed.AssignedAdmissionGroup = "Normal Round 2026";
            listed.AssignedYearTaughtIn = "Year 7";
            var student = new StudentProcessViewModel().GetStudentDetail(listed, "101", "Import_Applications");
            Assert.Empty(student.SyncResult.Errors);
            change?.Invoke(student);
            return student;
        }

        /// <summary>
        /// One run of the process page: a new ImportProcess with the wizard's fields, Run with the
        /// matching step's SIMS applications.
        /// </summary>
        private static void Run(Student student) =>
            new ImportProcess(Fields(true), Fields(true), Fields(false)).Run(student, new SimsPersonProcess().GetAllSimsApplications());

        /// <summary>
        /// The student as the server lists it now.
        /// </summary>
        private static Student Listed(string id) => Session.SchoolApiUrl.Get<Student>("student", new { id }).GetAwaiter().GetResult().data;

        private long Count(string sql, params (string Name, object Value)[] values) => (long)_database.Run(sql, values);

        [Fact]
        public void NewApplicantIsCreatedWithContactsAndAddressAndUpdatedOnTheNextRun()
        {
            var student = FromServer("1001", Enums.ImportType.NewApplications);
            Run(student);

            Assert.True(student.SyncResult.IsSuccess, string.Join("; ", student.SyncResult.Errors.Select(e => e.Message)));
            Assert.Equal("Hart|Amelia|Millie|Year 7 Intake 2026/2027|Normal Round 2026|2021-03-14", _database.Run("SELECT legal_surname || '|' || legal_forename || '|' || preferred_forename || '|' || " +
                "intake_group_description || '|' || admission_group_description || '|' || substr(date_of_birth, 1, 10) FROM rpt_vix_adm_Application WHERE application_id = @id", ("@id", student.SimsApplicationId)));
            Assert.Equal(2L, Count("SELECT COUNT(*) FROM rpt_vix_adm_Contact WHERE application_id = @id", ("@id", student.SimsApplicationId)));
            Assert.Equal("NF1 2AB", _database.Run("SELECT postcode FROM rpt_vix_adm_ApplicationAddress WHERE application_id = @id", ("@id", student.SimsApplicationId)));

            // The server now holds the SIMS ids, so the next run finds the application and its
            // contacts and changes them rather than adding new ones.
            var again = FromServer("1001", Enums.ImportType.ExistingApplications, s => s.PreferredForename = "Amy");
            Assert.Equal(student.SimsApplicationId, again.SimsApplicationId);
            Assert.All(again.Parents, p => Assert.NotNull(p.SimsContactId));
            Run(again);

            Assert.True(again.SyncResult.IsSuccess, string.Join("; ", again.SyncResult.Errors.Select(e => e.Message)));
            Assert.Equal(2L, Count("SELECT COUNT(*) FROM rpt_vix_adm_Application"));
            Assert.Equal("Amy", _database.Run("SELECT preferred_forename FROM rpt_vix_adm_Application WHERE application_id = @id", ("@id", student.SimsApplicationId)));
            Assert.Equal(2L, Count("SELECT COUNT(*) FROM rpt_vix_adm_Contact WHERE application_id = @id", ("@id", student.SimsApplicationId)));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM rpt_vix_adm_ApplicationAddress WHERE application_id = @id", ("@id", student.SimsApplicationId)));
        }

        [Fact]
        public void ImportedNationalityAndMedicalConditionAreReadBackByAFreshLoad()
        {
            var student = FromServer("1002", Enums.ImportType.NewApplications, s =>
            {
                s.Nationality = "Ireland";
                s.MedicalConditions = new List<MedicalCondition> { new MedicalCondition { Name = "Asthma" } };
            });
            Run(student);

            Assert.True(student.SyncResult.IsSuccess, string.Join("; ", student.SyncResult.Errors.Select(e => e.Message)));
            var application = new SIMS.Processes.Admissions.MaintainApplication();
            application.RetrieveApplication(student.SimsApplicationId.Value);
            Assert.Equal("Ireland", Assert.Single(application.DetailedApplication.ApplicationNationalities.Cast<SIMS.Entities.Admissions.ApplicationNationality>()).IssuingNation.NationDesc);
            Assert.Equal("Asthma", Assert.Single(application.DetailedApplication.MedicalConditions.Cast<SIMS.Entities.Admissions.ApplicationMedicalCondition>()).Condition.Description);
        }

        [Fact]
        public void AMedicalConditionThatSimsHoldsUndatedIsDatedAndKeptActive()
        {
            _database.Run("INSERT INTO medical_condition (person_id, condition, status) VALUES (101, 'Asthma', 'Active')");
            var student = FromServer("1001", Enums.ImportType.ExistingStudents, s =>
            {
                s.SimsStudentId = 101;
                s.MedicalConditions = new List<MedicalCondition> { new MedicalCondition { Name = "Asthma" } };
            });
            Run(student);

            Assert.True(student.SyncResult.IsSuccess, string.Join("; ", student.SyncResult.Errors.Select(e => e.Message)));
            Assert.Equal("Active", _database.Run("SELECT status FROM medical_condition WHERE person_id = 101"));
            Assert.NotNull(_database.Run("SELECT information_received_on FROM medical_condition WHERE person_id = 101"));
        }

        [Fact]
        public void ALookupUdfValueThatSimsDoesNotListLeavesTheStoredValue()
        {
            static List<SimsUdf> SiblingAtSchool(string value) => new List<SimsUdf> { new SimsUdf { SimsUdfId = "3", Description = "Sibling at school", Value = value } };
            var student = FromServer("1002", Enums.ImportType.NewApplications, s =>
            {
                (s.SimsStudentId, s.SimsApplicationId) = (null, null);
                s.Parents.ForEach(p => p.SimsContactId = null);
                s.Udfs = SiblingAtSchool("Yes");
            });
            Run(student);
            var stored = _database.Run("SELECT value FROM udf_value WHERE field_id = 3");
            Assert.NotNull(stored);

            Run(FromServer("1002", Enums.ImportType.ExistingApplications, s => s.Udfs = SiblingAtSchool("Maybe")));

            Assert.Equal(stored, _database.Run("SELECT value FROM udf_value WHERE field_id = 3"));
        }

        [Fact]
        public void AContactThatSimsDoesNotSaveIsReportedAsFailed()
        {
            // Another test may have given the server SIMS ids for this applicant; here it is new.
            var student = FromServer("1001", Enums.ImportType.NewApplications, s =>
            {
                (s.SimsStudentId, s.SimsApplicationId) = (null, null);
                s.Parents.ForEach(p => p.SimsContactId = null);
            });
            _database.Run("CREATE TRIGGER refuse_contact BEFORE INSERT ON contact BEGIN SELECT RAISE(ABORT, 'refused'); END;");
            Run(student);

            Assert.All(student.Parents, p => Assert.False(p.SyncResult.IsSuccess));
        }

        [Fact]
        public void ImportedContactNiNumberMedicalPracticeAndUdfAreReadBackByTheExport()
        {
            // Noah Evans's record names MIS ids of another school's database; here he is new.
            var student = FromServer("1003", Enums.ImportType.NewApplications, s =>
            {
                (s.SimsStudentId, s.SimsApplicationId, s.Parents[0].SimsContactId) = (null, null, null);
                s.AgencyName = "Northfield Medical Centre";
                s.Parents[0].NiNumber = "AB-12-34-56-C";
                s.Parents[0].Udfs = new List<SimsUdf> { new SimsUdf { SimsUdfId = "4", Description = "Emergency contact order", Value = "3" } };
            });
            Run(student);

            Assert.True(student.SyncResult.IsSuccess, string.Join("; ", student.SyncResult.Errors.Select(e => e.Message)));
            var simsApplication = new ExportApplicationProcess().GetSimsApplications().Single(a => a.ID == student.SimsApplicationId);
            var exportFields = GetExportSyncGroups(true).SelectMany(g => g.SyncFields).ToList();
            var exported = new ExportApplicationProcess().GenerateStudentData(new ExportableApplication(simsApplication), exportFields);

            Assert.Empty(exported.SyncResult.Errors);
            Assert.Equal("Northfield Medical Centre", exported.AgencyName);
            var parent = exported.Parents.Single();
            Assert.Equal("AB-12-34-56-C", parent.NiNumber);
            Assert.Equal(("4", "3"), (parent.Udfs.Single().SimsUdfId, parent.Udfs.Single().Value));
        }

        /// <summary>
        /// "Fix applications not found in SIMS": an application deleted in SIMS after its import
        /// fails the next run and is kept for the reset, which clears on the server the SIMS ids
        /// of the application and of its contacts.
        /// </summary>
        [Fact]
        public void ApplicationDeletedInSimsIsListedAndTheResetClearsItsIds()
        {
            Run(FromServer("1001", Enums.ImportType.NewApplications));
            var imported = FromServer("1001", Enums.ImportType.ExistingApplications);
            Assert.All(imported.Parents, p => Assert.NotNull(p.SimsContactId));
            _database.Run("DELETE FROM application WHERE application_id = @id", ("@id", imported.SimsApplicationId));
            Run(imported);

            Assert.False(imported.SyncResult.IsSuccess);
            Assert.Same(imported, Assert.Single(Session.ResetStudents));
            Assert.True(new SimsApplicationProcess().ResetSimsId(Session.ResetStudents));

            var reset = Listed("1001");
            Assert.Null(reset.SimsApplicationId);
            Assert.All(reset.Parents, p => Assert.Null(p.SimsContactId));
        }

        [Fact]
        public void AResetThatTheServerRefusesIsReportedAsFailed()
        {
            var student = Listed("1001");
            Session.SchoolApiUrl += "retired/";

            Assert.False(new SimsApplicationProcess().ResetSimsId([student]));
        }

        /// <summary>
        /// The addresses step: Amelia Hart's application is SIMS's application 1, whose applicant
        /// lives with Emma Brown, so the family at that address is offered her new address.
        /// </summary>
        [Fact]
        public void ApplicantAtASimsFamilysAddressIsOfferedThatFamily()
        {
            var student = FromServer("1001", Enums.ImportType.ExistingApplications, s => s.SimsApplicationId = 1);
            var import = new ImportApplicationsViewModel();

            import.GetMatchingAddresses([student], Fields(true), Fields(true), Fields(false));

            var family = Assert.Single(import.MatchingAddresses);
            Assert.Equal("Emma Brown", Assert.Single(family.SimsAddresses).Fullname);
            Assert.Equal("Amelia Hart", Assert.Single(family.GalroLinAddresses).Fullname);
        }
    }
}
