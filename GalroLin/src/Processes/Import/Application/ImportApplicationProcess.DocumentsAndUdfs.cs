/*
 * Copies documents and user-defined field values from an incoming student record into a SIMS
 * application, then finds newly created nationality/passport and medical event rows and sends
 * their IDs back through UpdateSimsId. Each step first checks SyncFields for its field code and
 * returns early when that code is not enabled or the student has nothing to send. Documents from
 * several sources are merged into one list and saved one at a time. UDF values are changed in
 * place on the application's existing values, and the whole MaintainApplication is then validated
 * and saved once. Problems are recorded in the Errors, Warnings and Debugs lists rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.Processes.Common;
using Common.Extensions;
using static Common.Helpers.SyncFieldsHelpers;
using SIMS.Entities;
using SIMS.Entities.Admissions;
using SIMS.Processes;
using SIMS.Processes.Admissions;
using Student = GalroLin.Models.App.Student;

namespace GalroLin.Processes.Import.Application
{
    public partial class ImportApplicationProcess : BaseImportProcess
    {
        #region Documents

        /// <summary>
        /// Sync document records
        /// </summary>
        /// <param name="student"></param>
        /// <param name="mainApplication"></param>
        private void SyncDocuments(Student student, MaintainApplication mainApplication)
        {
            // Items are added in a fixed order: student documents, parent documents, multiple
            // documents, exam documents, the reference document and the birth certificate. Each
            // source depends on its own field code and emptiness check.
            List<GalroLin.Models.App.Document> documents = new List<GalroLin.Models.App.Document>();

            // Student Documents
            if (SyncFields.Any(x => x.Code == Field.Document) && student.Documents.IsNotEmpty())
            {
                documents.AddRange(student.Documents);
            }

            // Parent Document
            if (SyncFields.Any(x => x.Code == Field.Parent) && student.Parents.IsNotEmpty())
            {
                // A parent whose Documents is null adds nothing, because the empty fallback list
                // takes its place.
                documents.AddRange(student.Parents.SelectMany(p => p.Documents ?? new List<GalroLin.Models.App.Document>()));
            }

            // Student Multiple Documents
            if (SyncFields.Any(x => x.Code == Field.Document) && student.MultipleDocuments.IsNotEmpty())
            {
                documents.AddRange(student.MultipleDocuments);
            }

            // Exam Documents
            if (SyncFields.Any(x => x.Code == Field.ExamDocument) && student.ExamDocuments.IsNotEmpty())
            {
                documents.AddRange(student.ExamDocuments);
            }

            // Student Reference Document
            if (SyncFields.Any(x => x.Code == Field.Document) && student.ReferenceDocument != null && student.ReferenceDocument.GalroLinId.IsNotNullOrWhiteSpace())
            {
                // The single-document sources are added only when they carry a non-blank
                // GalroLinId. The collection sources above are not filtered this way.
                documents.Add(student.ReferenceDocument);
            }

            // Student Birth Certificate Document
            if (SyncFields.Any(x => x.Code == Field.Document) && student.BirthCertificateDocument != null && student.BirthCertificateDocument.GalroLinId.IsNotNullOrWhiteSpace())
            {
                documents.Add(student.BirthCertificateDocument);
            }

            // Returning here means no ManageEntityDocuments is created when there is nothing to
            // sync.
            if (documents.IsEmpty())
            {
                return;
            }

            // Sync documents
            foreach (var documentItem in documents)
            {
                // A new manager is created and searched for every item, so the application's
                // document list is read again on each pass rather than once before the loop.
                ManageEntityDocuments manageDocument = new ManageEntityDocuments(mainApplication.DetailedApplication);

                manageDocument.Search();

                var existingDocuments = manageDocument.Entity.Documents.Cast<SIMS.Entities.Document>().ToList();

                // The prefix ends with "because", so the Debugs entry below and the helper methods
                // append the reason after it.
                string message = $"Document: Could not sync document Admissions+ Id '{documentItem.GalroLinId}' and Name '{documentItem.Name}' because";

                SIMS.Entities.Document document;

                // An item with a SimsDocumentId is looked up among the documents already on the
                // application. If the lookup fails, the ID is cleared so the next check treats the
                // item as new.
                if (documentItem.SimsDocumentId != null) // Case 1: existing document
                {
                    document = existingDocuments.FirstOrDefault(d => d.ID == documentItem.SimsDocumentId);

                    if (document == null)
                    {
                        Debugs.Add(
                            $"{message} could not retrieve detail of document SIMS ID '{documentItem.SimsDocumentId}', document not found or has been deleted in SIMS. System will import as a NEW record!");

                        // This changes the incoming item itself, so the new-document branch below
                        // runs for it.
                        documentItem.SimsDocumentId = null;
                    }
                }

                if (documentItem.SimsDocumentId == null) // Case 2 or 3: new or existing document missing the SimsDocumentId
                {
                    // No existing document is passed here. A null result skips the item without
                    // saving and without writing back an ID.
                    document = UpdateDocumentData(documentItem, mainApplication.DetailedApplication, message);

                    if (document == null)
                    {
                        continue;
                    }

                    // The new document is added to the entity's collection before SaveDocument
                    // runs, so the save works on the collection that now includes it.
                    manageDocument.Entity.Documents.Add(document);

                }
                else // Case 4: existing document found
                {
                    document = existingDocuments.FirstOrDefault(d => d.ID == documentItem.SimsDocumentId);

                    // On this path the lookup has already succeeded, so the existing SIMS document
                    // is handed to UpdateDocumentData to be changed. A null result skips the save.
                    document = UpdateDocumentData(documentItem, mainApplication.DetailedApplication, message, document);

                    if (document == null)
                    {
                        continue;
                    }
                }

                int docId = SaveDocument(documentItem, document, manageDocument, message);

                // Only a positive ID is sent back. The type comes from the item itself, so
                // documents from different sources can report under different types.
                if (docId > 0)
                {
                    UpdateSimsId(documentItem.GalroLinId, docId, documentItem.UpdateSimsIdType);
                }
            }
        }

        #endregion

        #region UDF

        private void SyncUdfs(Student student, MaintainApplication maintainApplication)
        {
            // UDF sync is skipped when the Udf field code is not enabled or the student has no
            // UDFs.
            if (SyncFields.All(x => x.Code != Field.Udf) || student.Udfs.IsEmpty())
            {
                return;
            }

            // Application-level and academic-person UDF values are merged into one list, so an
            // incoming UDF can match either kind. Application values come first, so they win when
            // both share a field ID.
            var existingUdfValues = new List<UDFValue>();
            var applicationUdfs = maintainApplication.DetailedApplication.UDFValues.Cast<UDFValue>().ToList();
            var personUdfs = maintainApplication.DetailedApplication.AcademicPersonUDFValues.Cast<UDFValue>().ToList();

            existingUdfValues.AddRange(applicationUdfs);
            existingUdfValues.AddRange(personUdfs);

            // UDFs with a null Value are ignored entirely: no lookup, no warning and no update.
            foreach (SimsUdf applicationUdf in student.Udfs.Where(u => u.Value != null))
            {
                // The match compares the SIMS field ID, converted to a string, with SimsUdfId, so
                // both sides must use the same textual form.
                UDFValue udfValue = existingUdfValues.FirstOrDefault(u => ((UDFSimpleField)u.Field).FieldID.ToString() == applicationUdf.SimsUdfId);

                // The warning is raised only when there is no value on the application and no UDF
                // definition in UdfProcess.SimsUdfs with that ID. A UDF that is defined but has no
                // value on this application gets neither a warning nor an update.
                if (udfValue == null && !UdfProcess.SimsUdfs.Any(u => u.Id == applicationUdf.SimsUdfId))
                {
                    Warnings.Add(new SyncMessage($"UDF: Cannot find Application UDF '{applicationUdf.SimsUdfId}' with description '{applicationUdf.Description}', the UDF could not be found or has been deleted in SIMS",
                                                 AnalyticCategories.Udfs,
                                                 AnalyticTypes.ObjectNotFoundOrDeleted));
                }

                if (udfValue != null)
                {
                    UpdateUdfValue(udfValue, applicationUdf);
                }
            }

            // Validation and save run whenever the early return was not taken, even if no UDF
            // value was changed in the loop.
            if (maintainApplication.Valid())
            {
                try
                {
                    DataTable dt;

                    // Save returns false with a DataTable of messages when it refuses the data.
                    // Those messages are added after the general error.
                    if (!maintainApplication.Save(true, out dt))
                    {
                        Errors.Add(new Error("UDF: Could not save data to the database", AnalyticCategories.Udfs, AnalyticTypes.ValidationError, null));
                        AddErrorMessages(dt);
                    }
                }
                catch (Exception e)
                {
                    // Exceptions from saving are recorded and not rethrown, so the import
                    // continues.
                    Errors.Add(new Error("UDF: Exception occurred while saving data to the database", AnalyticCategories.Udfs, AnalyticTypes.ValidationError, e));
                }
            }
            else
            {
                Errors.Add(new Error("UDF: Could not save data to the database due to following validation:", AnalyticCategories.UpdateApplication, AnalyticTypes.ValidationError, null));
                AddErrorMessages(maintainApplication);
            }
        }

        #endregion

        #region Sync Back Methods

        /// <summary>
        /// After the application is updated, get the ID of new created Nationality and Passport records and sync them back to A+
        /// </summary>
        /// <param name="student"></param>
        /// <param name="mainApplication"></param>
        /// <param name="maxId"></param>
        private void UpdateNationalityAndPassportId(Student student, MaintainApplication mainApplication, int maxId = 0)
        {
            try
            {
                // Check if we sync NationalityAndPassport
                if (SyncFields.All(x => x.Code != Field.NationalityAndPassport) || student.NationalityAndPassports == null || !student.NationalityAndPassports.Any())
                {
                    return;
                }

                // Candidate rows come from the application after it has been updated.
                var nationalityAndPassports = mainApplication.DetailedApplication.ApplicationNationalities.Cast<ApplicationNationality>().ToList();

                foreach (var item in student.NationalityAndPassports)
                {
                    // Items without an issuing nation are skipped, because the match below depends
                    // on comparing the nation description.
                    if (item.IssuingNation.IsNullOrWhiteSpace())
                    {
                        continue;
                    }

                    // Rows are tried from the highest ID down, and only IDs above maxId are
                    // eligible. The nation must match ignoring case and surrounding spaces. Each
                    // string field counts as matching when either side is null, and each date is
                    // compared only when the item has one. For example, with maxId 40 and matching
                    // rows 38, 41 and 45, row 45 is chosen and row 38 is never considered.
                    var matchedNationality = nationalityAndPassports.OrderByDescending(x => x.ID).FirstOrDefault(x =>
                        x.ID > maxId &&
                        x.IssuingNation.NationDesc.ToLowerTrim() == item.IssuingNation.ToLowerTrim() &&
                        (item.VisaNumber == null || x.VisaNumber == null || x.VisaNumber.ToLowerTrim() == item.VisaNumber.ToLowerTrim()) &&
                        (item.NameOnPassport == null || x.NameOnPassport == null || x.NameOnPassport.ToLowerTrim() == item.NameOnPassport.ToLowerTrim()) &&
                        (item.PassportNumber == null || x.PassportNumber == null || x.PassportNumber.ToLowerTrim() == item.PassportNumber.ToLowerTrim()) &&
                        (item.PassportIssueDate == null || x.PassportIssueDate.Date == item.PassportIssueDate.Value.Date) &&
                        (item.PassportExpiryDate == null || x.PassportExpiryDate.Date == item.PassportExpiryDate.Value.Date) &&
                        (item.VisaExpiryDate == null || x.VisaExpiryDate.Date == item.VisaExpiryDate.Value.Date));

                    if (matchedNationality != null)
                    {
                        // The matched row's ID is sent back as a Visa-type ID for the item's
                        // GalroLinId.
                        UpdateSimsId(item.GalroLinId, matchedNationality.ID, UpdateSimsIdType.Visa);
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure while matching is logged only to Debugs, with its message and stack
                // trace. This method never stops the import.
                Debugs.Add($"Update Nationality and Passport Id: Exception occurs while trying to sync back Nationality and Passport id to Admissions+ with message '{e.Message}' and stack trace '{e.StackTrace}'");
            }
        }

        /// <summary>
        /// After the application is updated, get the ID of new created Medical Event records and sync them back to A+
        /// </summary>
        /// <param name="student"></param>
        /// <param name="mainApplication"></param>
        /// <param name="maxMedicalEventId"></param>
        private void UpdateMedicalEventSimsId(Student student, MaintainApplication mainApplication, int maxMedicalEventId = 0)
        {
            try
            {
                // Check if we sync MedicalEvent
                if (SyncFields.All(x => x.Code != Field.MedicalEvent) || student.MedicalEvents == null || !student.MedicalEvents.Any())
                {
                    return;
                }

                var medicalEvents = mainApplication.DetailedApplication.MedicalEvents.Cast<ApplicationMedicalEvent>().ToList();

                foreach (var medicalEventInput in student.MedicalEvents)
                {
                    // Both description and type are required, because the match below compares
                    // each of them.
                    if (medicalEventInput.Description.IsNullOrWhiteSpace() || medicalEventInput.Type.IsNullOrWhiteSpace())
                    {
                        continue;
                    }

                    // Same newest-first pattern as for nationalities. The event description and
                    // event type must match ignoring case and surrounding spaces, and the start
                    // and follow-up dates are compared only when the input has them. With the
                    // default of 0, any row with a positive ID is eligible.
                    var matchedMedicalEvent = medicalEvents.OrderByDescending(x => x.ID).FirstOrDefault(x =>
                        x.ID > maxMedicalEventId &&
                        x.Event.Description.ToLowerTrim() == medicalEventInput.Description.ToLowerTrim() &&
                        x.EventTypeDescription.Description.ToLowerTrim() == medicalEventInput.Type.ToLowerTrim() &&
                        (medicalEventInput.StartDate == null || x.EventDate.Date == medicalEventInput.StartDate.Value.Date) &&
                        (medicalEventInput.FollowUpDate == null || x.FollowUpDate.Date == medicalEventInput.FollowUpDate.Value.Date));

                    if (matchedMedicalEvent != null)
                    {
                        // The matched row's ID is sent back as a MedicalEvent-type ID for the
                        // input's GalroLinId.
                        UpdateSimsId(medicalEventInput.GalroLinId, matchedMedicalEvent.ID, UpdateSimsIdType.MedicalEvent);
                    }
                }
            }
            catch (Exception e)
            {
                // As with nationalities, exceptions are logged to Debugs and swallowed.
                Debugs.Add($"Update Medical Event Id: Exception occurs while trying to sync back medical event id to Admissions+ with message '{e.Message}' and stack trace '{e.StackTrace}'");
            }
        }

        #endregion
    }
}
