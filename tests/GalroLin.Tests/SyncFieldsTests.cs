using System.Linq;
using Common.Helpers;
using Xunit;
using Field = Common.Helpers.SyncFieldsHelpers.Field;

namespace GalroLin.Tests
{
    /// <summary>
    /// Export to Admissions+: the export page offers the groups of GetExportSyncGroups, and
    /// each export process copies a section only when its field code is among those chosen. The
    /// SIMS student details dialog hands the application groups to the student process.
    /// </summary>
    public class SyncFieldsTests
    {
        [Fact]
        public void ExportGroupsOfferTheCodesBothExportProcessesRead()
        {
            var applicationFields = SyncFieldsHelpers.GetExportSyncGroups(true).SelectMany(g => g.SyncFields).ToList();
            var studentCodes = SyncFieldsHelpers.GetExportSyncGroups(false).SelectMany(g => g.SyncFields).Select(f => f.Code).ToList();

            // Names the application process reads.
            Assert.All(new[] { Field.ChosenName, Field.CommonUsedName, Field.Contacts, Field.Disability, Field.DietaryNeed, Field.MedicalNote, Field.MedicalCondition, Field.ParentalConsent, Field.BoardingStatus, Field.EmailAddress, Field.MedicalAgency },
                code => Assert.Contains(applicationFields, f => f.Code == code));
            // Names the student process reads, in its own groups and in the application groups.
            Assert.All(new[] { Field.PreferredForename, Field.PreferredSurname, Field.Parent, Field.Disabilities, Field.DietaryNeeds, Field.MedicalNotes, Field.MedicalConditions, Field.ParentalConsents, Field.BoarderStatus, Field.Email },
                code => Assert.Contains(code, studentCodes.Intersect(applicationFields.Select(f => f.Code))));
            Assert.Contains(Field.YoungCarer, studentCodes);
            // The export page's contacts step and contact UDF rule look for these.
            Assert.Contains(applicationFields, f => f.Code == Field.Parents);
            Assert.Contains(applicationFields, f => f.Code == Field.ContactsAdmissionsUDFs);
            Assert.Contains(applicationFields, f => f.Code == Field.ScreenInfosAdmissionsUDFs);
            // Family links are added by the details dialogs only.
            Assert.DoesNotContain(applicationFields, f => f.Code == Field.RelativeFamily);
            Assert.All(applicationFields.Where(f => f.IsRequired), f => Assert.True(f.IsActive));
        }
    }
}
