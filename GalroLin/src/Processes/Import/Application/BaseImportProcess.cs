/*
 * Copies applicant, parent, medical-agency, document, photo and user-defined field data from the
 * application models in Models.App into SIMS entities during an import. Most sync methods first
 * check that their field code is in SyncFields. They then match incoming text against SIMS lookup
 * caches by description after ToLowerTrim on both sides, and set values on the entity passed in.
 * Problems are not thrown. They go into the Warnings, Errors and Debugs collections, so one bad
 * value leaves the rest of the import running. Files are first downloaded into roaming AppData by
 * DownloadFileToLocal and then attached as documents or photo bytes. Agencies, schools and SEN
 * records are built as unsaved objects with placeholder IDs and are then persisted through their
 * SIMS process classes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.Sims;
using GalroLin.Processes.Common;
using Common.Extensions;
using Common.Helpers;
using Common.Settings;
using SIMS.Entities;
using SIMS.Entities.Admissions;
using SIMS.Processes;
using SIMS.Processes.Admissions;
using DocManagementCache = SIMS.Entities.DocManagementCache;
using GroupCache = SIMS.Entities.GroupCache;
using LookupCache = SIMS.Entities.LookupCache;
using StudentCache = SIMS.Entities.StudentCache;
// ReSharper disable All

namespace GalroLin.Processes.Import.Application
{
    /// <summary>
    /// Base for the import processes. The Errors, Warnings, Debugs, SimsIds and Session members
    /// used throughout are not declared in this class. Every method writes its results into those
    /// shared collections, so a caller reads the outcome of a whole import from them rather than
    /// from return values.
    /// </summary>
    public class BaseImportProcess : BaseProcess
    {
        /// <summary>
        /// Field codes the user chose to sync. The gated methods call SyncFields.All(...) before
        /// doing anything else, so this list must be assigned before any of them runs. A null list
        /// makes the first such call throw. An empty list disables every gated field.
        /// </summary>
        protected List<SyncFieldsHelpers.SyncField> SyncFields;
        /// <summary>
        /// Read once in the constructor. It is used only to supply the proxy for downloads in
        /// DownloadFileToLocal.
        /// </summary>
        private readonly SimsAppSettings _appSettings;
        /// <summary>
        /// The default start date is fixed to the date the instance is created, not the date it is
        /// used.
        /// </summary>
        protected DateTimeAttribute DefaultStartDate = new DateTimeAttribute(default(InformationDomainEnum)) { Value = DateTime.Today };
        /// <summary>
        /// Unlike DefaultStartDate, no Value is assigned here, so it keeps whatever value the
        /// attribute starts with.
        /// </summary>
        protected DateTimeAttribute DefaultEndDate = new DateTimeAttribute(default(InformationDomainEnum));

        /// <summary>
        /// The flag is passed straight to the base constructor. The settings singleton is captured
        /// here so that every later download in this instance uses the same proxy configuration.
        /// </summary>
        public BaseImportProcess(bool needListenSimsValidation) : base(needListenSimsValidation)
        {
            _appSettings = SimsAppSettings.Instance;
        }

        /// <summary>
        /// Appends a mapping between an application record and the SIMS ID it produced. The integer
        /// is stored as text and the type as its enum name, for example UpdateSimsIdType values are
        /// written with ToString(). Nothing checks for an existing entry, so calling this twice for
        /// the same record adds two entries.
        /// </summary>
        public void UpdateSimsId(string galroLinId, int simsId, UpdateSimsIdType type)
        {
            SimsIds.Add(new Models.Sims.SimsIds.Record
            {
                SimsId = simsId.ToString(),
                GalroLinId = galroLinId,
                Type = type.ToString()
            });
        }

        #region #Error messages

        /// <summary>
        /// Duplicate validation messages are reported once.
        /// </summary>
        protected void AddErrorMessages(ValidationErrors validationErrors)
        {
            // Grouping is by exact message text, so the comparison is case-sensitive. Each group
            // holds at least one error, so the first item always exists. Example: messages "A",
            // "A", "B" give two errors, "A" and "B".
            var errors = validationErrors.Cast<ValidationError>().GroupBy(x => x.Message)
                .Select(x => new Error(x.FirstOrDefault()?.Message)).ToList();
            // Keeps Errors untouched when the validation collection was empty.
            if (errors.Any())
            {
                Errors.AddRange(errors);
            }
        }

        /// <summary>
        /// Runs two separate validation passes, one on the detailed application and one on the
        /// applicant attribute. Each pass gets a fresh ValidationErrors, so de-duplication happens
        /// within a pass only. A message raised by both passes is reported twice.
        /// </summary>
        protected void AddErrorMessages(MaintainApplication mainApplication)
        {
            // A new collection is needed so the second pass below does not re-report the first
            // pass's messages.
            var validationErrors = new ValidationErrors();
            mainApplication.DetailedApplication.ValidationErrors(validationErrors);
            AddErrorMessages(validationErrors);

            validationErrors = new ValidationErrors();
            // The applicant is checked through the static AbstractAttribute.Valid, separately from
            // the application-level rules above.
            AbstractAttribute.Valid(mainApplication.DetailedApplication.Applicant, validationErrors);
            AddErrorMessages(validationErrors);
        }

        /// <summary>
        /// Uses the errors already gathered on the contact, so no new validation is run here. The
        /// contact's own validation must have happened before this call for anything to be
        /// reported.
        /// </summary>
        protected void AddErrorMessages(EditContact editContact)
        {
            var validationErrors = editContact.Contact.Errors;
            AddErrorMessages(validationErrors);
        }

        /// <summary>
        /// Reads messages from a result table. Only the column named exactly "message" is read,
        /// because the != comparison is case-sensitive. Each row adds one error. Unlike the other
        /// overloads, duplicate messages are not merged.
        /// </summary>
        protected void AddErrorMessages(DataTable messagesTable)
        {
            if (messagesTable == null)
            {
                return;
            }

            // A table without a "message" column adds nothing. A DBNull cell formats as an empty
            // string, so it yields an error whose text is just the trailing space.
            foreach (DataRow messageRow in messagesTable.Rows)
            {
                foreach (DataColumn messageColumn in messagesTable.Columns)
                {
                    // Defensive skip. Columns taken from a DataColumnCollection are not expected
                    // to be null.
                    if (messageColumn == null)
                    {
                        continue;
                    }

                    if (messageColumn.ColumnName != "message")
                    {
                        continue;
                    }

                    // A trailing space is added to every message taken from the table.
                    Errors.Add(new Error($"{messageRow[messageColumn]} "));
                }
            }
        }

        #endregion

        #region #Person

        /// <summary>
        /// Writes the legal surname only when the field is enabled and the incoming value has text.
        /// A blank incoming value never clears the surname already stored on the person.
        /// </summary>
        protected void SyncLegalSurname(Models.App.Student student, PersonSummary person)
        {
            if (SyncFields.All(x => x.Code != SyncFieldsHelpers.Field.LegalSurname))
            {
                return;
            }

            if (student.LegalSurname.IsNullOrWhiteSpace())
            {
                return;
            }

            person.LegalSurname = student.LegalSurname;
        }

        /// <summary>
        /// The incoming legal forename goes to the person's Forename property. The same gating
        /// rules as the surname apply.
        /// </summary>
        protected void SyncLegalForename(Models.App.Student student, PersonSummary person)
        {
            if (SyncFields.All(x => x.Code != SyncFieldsHelpers.Field.LegalForename))
            {
                return;
            }

            if (student.LegalForename.IsNullOrWhiteSpace())
            {
                return;
            }

            person.Forename = student.LegalForename;
        }

        /// <summary>
        /// The incoming preferred surname is written to the person's Surname property, while the
        /// legal one goes to LegalSurname.
        /// </summary>
        protected void SyncPreferredSurname(Models.App.Student student, PersonSummary person)
        {
            if (SyncFields.All(x => x.Code != SyncFieldsHelpers.Field.PreferredSurname))
            {
                return;
            }

            if (student.PreferredSurname.IsNullOrWhiteSpace())
            {
                return;
            }

            person.Surname = student.PreferredSurname;
        }

        /// <summary>
        /// The incoming preferred forename maps to ChosenName. When it is blank, SyncPersonInfo has
        /// already replaced it with the legal forename.
        /// </summary>
        protected void SyncPreferredForename(Models.App.Student student, PersonSummary person)
        {
            if (SyncFields.All(x => x.Code != SyncFieldsHelpers.Field.PreferredForename))
            {
                return;
            }

            if (student.PreferredForename.IsNullOrWhiteSpace())
            {
                return;
            }

            person.ChosenName = student.PreferredForename;
        }

        /// <summary>
        /// A blank middle name leaves any stored middle name in place, so a middle name cannot be
        /// removed through this sync.
        /// </summary>
        protected void SyncMiddleName(Models.App.Student student, PersonSummary person)
        {
            if (SyncFields.All(x => x.Code != SyncFieldsHelpers.Field.MiddleName))
            {
                return;
            }

            if (student.MiddleName.IsNullOrWhiteSpace())
            {
                return;
            }

            person.MiddleName = student.MiddleName;
        }

        /// <summary>
        /// Gender is matched by description rather than code, so the incoming text must read the
        /// same as a SIMS gender description, ignoring case and surrounding spaces.
        /// </summary>
        protected void SyncGender(Models.App.Student student, PersonSummary person)
        {
            if (SyncFields.All(x => x.Code != SyncFieldsHelpers.Field.Gender))
            {
                return;
            }

            if (student.Gender.IsNullOrWhiteSpace())
            {
                return;
            }

            // The first cached gender whose normalised description equals the normalised input
            // wins. For example, " Female " and "female" both match a "Female" entry.
            var gender = LookupCache.Genders
                .Cast<Gender>().FirstOrDefault(x => x.Description.ToLowerTrim() == student.Gender.ToLowerTrim());

            // With no match, the person's current gender is kept and only a lookup warning is
            // recorded.
            if (gender == null)
            {
                Warnings.Add(new SyncMessage(
                    $"Student Gender: Gender '{student.Gender}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.",
                    AnalyticCategories.Gender, AnalyticTypes.LookupError));
                return;
            }

            person.Gender = gender;
        }

        /// <summary>
        /// Null and DateTime.MinValue both mean "no birthday" and leave the stored date unchanged.
        /// </summary>
        protected void SyncDateOfBirth(Models.App.Student student, Person person)
        {
            // Both conditions end the method early. A disabled field or a missing birthday leaves
            // DateOfBirth unchanged.
            if (SyncFields.All(x => x.Code != SyncFieldsHelpers.Field.DateOfBirth) ||
                !student.Birthday.HasValue)
            {
                return;
            }

            if (student.Birthday == DateTime.MinValue)
            {
                return;
            }


            // A non-null, non-MinValue birthday is written as is, including its time part if it
            // has one.
            person.DateOfBirth = student.Birthday.Value;
        }

        /// <summary>
        /// Empty preferred names fall back to the legal names before syncing. This changes the
        /// student model itself, so later code sees the filled-in values.
        /// </summary>
        protected void SyncPersonInfo(Models.App.Student student, Person person)
        {
            // Runs before the individual sync calls so the preferred-name syncs see the filled-in
            // value. Example: legal surname "Jones" with a blank preferred surname makes
            // person.Surname "Jones", as long as PreferredSurname is enabled.
            if (student.PreferredSurname.IsNullOrWhiteSpace())
            {
                student.PreferredSurname = student.LegalSurname;
            }

            if (student.PreferredForename.IsNullOrWhiteSpace())
            {
                student.PreferredForename = student.LegalForename;
            }

            // Each call writes a different person property and checks its own field code. The
            // order of these calls therefore does not change the result; only the fallback above
            // has to come first.
            SyncLegalForename(student, person);
            SyncLegalSurname(student, person);
            SyncPreferredForename(student, person);
            SyncPreferredSurname(student, person);
            SyncMiddleName(student, person);
            SyncGender(student, person);
            SyncDateOfBirth(student, person);
        }

        #endregion

        #region #SEN Need

        /// <summary>
        /// Loads the student's SEN record, applies status and need types, and saves only if the
        /// record validates. Failures become warnings, and exceptions become errors rather than
        /// stopping the import.
        /// </summary>
        protected void SyncSenNeed(Models.App.Student student, int personId)
        {
            // The SenStatus code gates need types as well as status. With it disabled, incoming
            // need types are ignored too.
            if (SyncFields.All(x => x.Code != SyncFieldsHelpers.Field.SenStatus))
            {
                return;
            }

            try
            {
                // A fresh edit process is loaded for each call, so changes from an earlier student
                // never carry over.
                var editProcess = new EditSENStudent();
                IIDEntity updateEntity = new Person(personId);
                // Load uses the current date and time, while the save below uses today's date.
                editProcess.Load(updateEntity, DateTime.Now);
                // Status is applied before need types, and validation runs only after both. Either
                // change can therefore cause the whole SEN record to be rejected.
                SyncSenStatus(student, editProcess);
                SyncSenNeedType(student, editProcess);

                // Nothing is saved unless the student's SEN record validates. On failure the
                // validation messages are joined into one warning.
                if (editProcess.Student.Valid())
                {
                    // A false return from Save is reported as a warning, not an error, and the
                    // import goes on.
                    if (!editProcess.Save(DateTime.Today))
                    {
                        Warnings.Add(new SyncMessage(
                            $"SEN Need: Could not save SEN data to the database for student '{student.FullName}', please check above error messages for detailed information",
                            AnalyticCategories.SENNeed, AnalyticTypes.ProgrammingError));
                    }
                }
                else
                {
                    // Collects every validation message, without de-duplication, for the single
                    // warning below.
                    var errors = editProcess.Student.ValidationErrors.Cast<ValidationError>()
                        .Select(er => er.Message);
                    Warnings.Add(new SyncMessage(
                        $"SEN Need: Could not import SEN data for student '{student.FullName}' with validation messages: '{string.Join(", ", errors)}'",
                        AnalyticCategories.SENNeed,
                        AnalyticTypes.ValidationError));
                }
            }
            catch (Exception ex)
            {
                // Any exception, whether thrown by Load, the lookups or Save, is caught here. It
                // is recorded with the exception attached, so the rest of the student's import
                // still runs.
                Errors.Add(new Error(
                    $"SEN Need: Exception occurs while saving SEN data for student '{student.FullName}' with error message '{ex.Message}'",
                    AnalyticCategories.SENNeed,
                    AnalyticTypes.ProgrammingError,
                    ex));
            }
        }

        /// <summary>
        /// Sets a new SEN status on the loaded record only when the incoming status is known to
        /// SIMS and not already in the student's status history.
        /// </summary>
        private void SyncSenStatus(Models.App.Student student, EditSENStudent editProcess)
        {
            // The literal "<Never assigned>" is treated as no status.
            if (student.SenStatus.IsNullOrWhiteSpace() ||
                student.SenStatus.ToLowerTrim() == "<Never assigned>".ToLowerTrim())
            {
                return;
            }

            // The status lookup list comes from GroupCache. The match is on description, so the
            // incoming text must equal a SIMS status description after normalisation.
            var senStatusLookUps = GroupCache.SENStatuses.Cast<SENStatus>().ToList();
            var senStatus = senStatusLookUps.FirstOrDefault(x => x.Description.ToLowerTrim() == student.SenStatus.ToLowerTrim());
            // An unknown status stops only the status part. SyncSenNeedType still runs afterwards.
            if (senStatus == null)
            {
                Warnings.Add(new SyncMessage(
                          $"SEN Need: SEN status '{student.SenStatus}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.",
                          AnalyticCategories.SENNeed, AnalyticTypes.LookupError));
                return;
            }

            // If the status already appears anywhere in the history, nothing changes, even when it
            // is not the current status. A missing or MinValue start date defaults to today.
            var isSenStatusNotExist = editProcess.Student.SENStatusHistorys.Value.Cast<SENStatusHistory>().ToList()
                .Any(x => x.SENStatus?.Description.ToLowerTrim() == student.SenStatus.ToLowerTrim());
            if (isSenStatusNotExist)
            {
                return;
            }

            // Status and start date are both assigned before SENStatusChanged is called.
            editProcess.Student.SENStatus = senStatus;
            // Example: an incoming start date of 1 September is used as given, while null or
            // DateTime.MinValue gives today's date.
            editProcess.Student.SENStatusStartDate = student.SenStatusStartDate != null &&
                                                     student.SenStatusStartDate != DateTime.MinValue
                ? student.SenStatusStartDate.Value
                : DateTime.Today;
            editProcess.Student.SENStatusChanged();
        }

        /// <summary>
        /// Adds each listed need type that SIMS knows and that is not already a current need. A
        /// null or empty list does nothing.
        /// </summary>
        private void SyncSenNeedType(Models.App.Student student, EditSENStudent editProcess)
        {
            if (student.SenNeedTypes == null || !student.SenNeedTypes.Any())
            {
                return;
            }

            // The need-type lookup comes from SENCache, unlike the status lookup above.
            var needTypeLookups = SIMS.Entities.SENCache.SENNeedTypes.Cast<SIMS.Entities.SENNeedType>().ToList();
            // Taken once, before the loop, so needs added during this loop are not in it. An
            // incoming list such as "Dyslexia" and "dyslexia" therefore adds two needs of the same
            // type.
            var existedSenNeeds = editProcess.Student.SENNeeds.CurrentNeeds.ToList();
            foreach (var senNeedItem in student.SenNeedTypes)
            {
                // Blank entries in the list are skipped silently, with no warning.
                if (senNeedItem.IsNullOrWhiteSpace())
                {
                    continue;
                }

                var senNeedType = needTypeLookups.FirstOrDefault(x => x.Description.ToLowerTrim() == senNeedItem.ToLowerTrim());

                // An unknown need type produces a warning but does not stop the remaining entries.
                if (senNeedType == null)
                {
                    Warnings.Add(new SyncMessage(
                              $"SEN Need: SEN Need Type '{senNeedItem}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.",
                              AnalyticCategories.SENNeed, AnalyticTypes.LookupError));
                }
                else
                {
                    // Despite its name, the flag is true when the need type already exists; only
                    // types not already current are added, so repeated imports do not duplicate
                    // needs.
                    var isSenNeedNotExist = existedSenNeeds.Any(x => x.NeedType?.Description.ToLowerTrim() == senNeedItem.ToLowerTrim());
                    if (!isSenNeedNotExist)
                    {
                        // The new need starts today with Current status and a fixed description.
                        // It is only added to the in-memory record here; SyncSenNeed decides later
                        // whether it is saved.
                        var newNeed = editProcess.GetNewNeed();
                        newNeed.NeedType = senNeedType;
                        newNeed.NeedStartDate = DateTime.Today;
                        newNeed.Description = "Imported from Admissions+";
                        newNeed.Status = SENNeedStatus.Current;
                        editProcess.Student.SENNeeds.Add(newNeed);
                    }
                }
            }
        }
        #endregion

        #region #Contact

        /// <summary>
        /// Reuses contact IDs already synced in this session, so a parent shared by siblings is
        /// updated instead of created twice.
        /// </summary>
        protected void SyncContact(Models.App.Student student, int applicantPersonId, IContactRelations contactRelations, bool isApplication = false)
        {
            // Updates or creates a SIMS contact for each parent of the student, and stores each
            // outcome on the parent's SyncResult. The isApplication flag is passed through
            // unchanged to the contact process.
            if (SyncFields.All(x => x.Code != SyncFieldsHelpers.Field.Parents))
            {
                return;
            }

            // A null or empty parent list is treated the same way, and nothing happens.
            if (student.Parents == null || !student.Parents.Any())
            {
                return;
            }

            foreach (var parent in student.Parents)
            {
                // An ID found in the session overrides any SimsContactId the parent already
                // carried. Example: siblings sharing a parent both end up updating the contact
                // created for the first sibling. This method itself never writes to
                // Session.SyncedContactIds.
                if (Session.SyncedContactIds.TryGetValue(parent.GalroLinId, out var simsId))
                {
                    parent.SimsContactId = simsId;
                }
                // A new contact process is built for each parent, and each one shares this
                // instance's SyncFields.
                var contactProcess = new ImportContactProcess(SyncFields);
                // Parents with a SIMS contact ID, either from the session or from the incoming
                // model, are updated. Without one, a new contact is created.
                if (parent.SimsContactId.HasValue)
                {
                    parent.SyncResult = contactProcess.UpdateContact(parent, applicantPersonId, parent.SimsContactId.Value, contactRelations, isApplication);
                }
                else
                {
                    parent.SyncResult = contactProcess.CreateContact(parent, applicantPersonId, isApplication);
                }
            }
        }
        #endregion

        #region #Photo
        /// <summary>
        /// Gated by the ApplicationStudentPhoto field. A blank URL or a failed download leaves the
        /// photo attribute unchanged.
        /// </summary>
        protected void SyncPhoto(Models.App.Student student, ObjectAttribute photoAttribute)
        {
            if (SyncFields.All(x => x.Code != SyncFieldsHelpers.Field.ApplicationStudentPhoto))
            {
                return;
            }

            if (student.ImageUrl.IsNullOrWhiteSpace())
            {
                return;
            }

            // The using declaration disposes the bitmap at the end of the method, which releases
            // the lock on the downloaded file.
            using var photo = GetPhoto(student.GalroLinId, student.ImageUrl);
            if (photo == null)
            {
                return;
            }

            // The photo is re-encoded as PNG after its orientation has been normalised.
            using (var ms = new MemoryStream())
            {
                photo.Save(ms, ImageFormat.Png);
                // The attribute receives the encoded PNG bytes, not the downloaded file's original
                // bytes.
                photoAttribute.Value = ms.ToArray();
            }
        }

        /// <summary>
        /// Unlike the student overload, this one has no SyncFields check. Any parent with an image
        /// URL gets its photo written.
        /// </summary>
        protected void SyncPhoto(Models.App.Parent contact, ObjectAttribute photoAttribute)
        {
            if (contact.ImageUrl.IsNullOrWhiteSpace())
            {
                return;
            }

            using var contactPhoto = GetPhoto(contact.GalroLinId, contact.ImageUrl);
            if (contactPhoto == null)
            {
                return;
            }

            using (var ms = new MemoryStream())
            {
                contactPhoto.Save(ms, ImageFormat.Png);
                photoAttribute.Value = ms.ToArray();
            }
        }

        /// <summary>
        /// The first parameter is used for both students and parents. Whatever GalroLinId is passed
        /// names the download folder and the file.
        /// </summary>
        private Bitmap GetPhoto(string studentId, string uri)
        {
            // The photo is always saved as "<id>.png", whatever format the URL serves;
            // Image.FromFile reads the real format from the file content.
            var fileName = Path.GetFileName($"{studentId}.png");
            // The "Photos" folder name also makes DownloadFileToLocal file any problem under the
            // Photo category.
            var localFilePath = DownloadFileToLocal(studentId, uri, "Photos", fileName);
            // A failed download has already been reported by DownloadFileToLocal, so this method
            // just returns null.
            if (localFilePath.IsNullOrWhiteSpace())
            {
                return null;
            }

            try
            {
                // Image.FromFile keeps the file locked while the image is alive. Any load failure
                // is reported as no photo.
                var img = Image.FromFile(localFilePath);
                img.NormalizeOrientation();

                // The loaded image is returned as a Bitmap. Disposing it is the caller's job,
                // which both SyncPhoto overloads do with using.
                return (Bitmap)img;
            }
            catch (Exception)
            {
                return null;
            }
        }

        #endregion

        #region #Documents
        /// <summary>
        /// Builds or updates a document from an application attachment. Returns null, logging a
        /// debug entry or a warning, when the URL, type, summary, name or download is missing. A
        /// new document is created before these checks, so it can be left behind on the linked
        /// entity when one of them fails.
        /// </summary>
        protected Document UpdateDocumentData(Models.App.Document documentItem, IDocumentLinkedEntity linkedEntity, string prefix, Document document = null)
        {
            // A document passed in is updated. Otherwise a new one is created on the linked
            // entity, and the flag records which case applies for the state and status choices
            // below.
            var isNewDocument = false;
            if (document == null)
            {
                document = linkedEntity.CreateNewDocument();
                isNewDocument = true;
            }

            // A missing URL is only a debug entry, while the other failed checks below are
            // warnings.
            if (documentItem.Url.IsNullOrWhiteSpace())
            {
                Debugs.Add(prefix + " URL is empty");
                return null;
            }

            // The incoming type must equal a document type description after normalisation.
            // Entries with a null description are skipped.
            var matchingDocumentType = DocManagementCache.DocumentTypes
                .Cast<DocumentType>()
                .ToList()
                .FirstOrDefault(d => d?.Description != null
                                     && d.Description.ToLowerTrim() ==
                                     documentItem.Type.ToLowerTrim());

            if (matchingDocumentType == null)
            {
                Warnings.Add(new SyncMessage(
                    $"{prefix} Document Type '{documentItem.Type}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.",
                    AnalyticCategories.Documents,
                    AnalyticTypes.LookupError));
                return null;
            }

            if (documentItem.Summary.IsNullOrWhiteSpace())
            {
                Warnings.Add(new SyncMessage($"{prefix} Document Summary is empty",
                    AnalyticCategories.Documents,
                    AnalyticTypes.ValidationError));
                return null;
            }

            // The name is required because it becomes both the downloaded file name and part of
            // the attachment name.
            if (documentItem.Name.IsNullOrWhiteSpace())
            {
                Warnings.Add(new SyncMessage($"{prefix} Document Name is empty",
                    AnalyticCategories.Documents,
                    AnalyticTypes.ValidationError));
                return null;
            }

            // The check uses > 0, so a bad character in position 0 passes here;
            // DownloadFileToLocal repeats the check with >= 0.
            if (documentItem.Name.IndexOfAny(Path.GetInvalidFileNameChars()) > 0)
            {
                Warnings.Add(new SyncMessage($"{prefix} Document Name '{documentItem.Name}' got invalid File Name Characters",
                    AnalyticCategories.Documents,
                    AnalyticTypes.ValidationError));
                return null;
            }

            // The file is stored under a folder named after the attachment's GalroLinId, using the
            // attachment's own name. Two attachments with the same id and name therefore share one
            // local path.
            var localFilePath = DownloadFileToLocal(documentItem.GalroLinId, documentItem.Url, "Documents",
                documentItem.Name);
            if (localFilePath.IsNullOrWhiteSpace())
            {
                Warnings.Add(new SyncMessage($"{prefix} Could not download '{documentItem.Url}' to local machine",
                    AnalyticCategories.Documents,
                    AnalyticTypes.ProgrammingError));
                return null;
            }


            if (isNewDocument)
            {
                // Only new documents receive the PUBLIC status. An update leaves the status
                // already stored unchanged.
                var matchingDocumentStatus = DocManagementCache.DocumentStatuss
                    .Cast<DocumentStatus>()
                    .ToList()
                    .FirstOrDefault(d => d?.Code != null
                                         && d.Code.ToLowerTrim() == "PUBLIC".ToLowerTrim());

                if (matchingDocumentStatus != null)
                {
                    document.DocumentStatus = matchingDocumentStatus;
                }

                // New documents are marked NewLow and existing ones Edited. SaveDocument then
                // persists them through ManageEntityDocuments.
                document.State = DocumentState.NewLow;
            }
            else
            {
                document.State = DocumentState.Edited;
            }

            // Points the document at the downloaded local copy, which is the file that gets
            // uploaded on save.
            document.LocalFilename = localFilePath;
            document.DocumentType = matchingDocumentType;
            // The GUID prefix makes the attachment name unique, which SaveDocument relies on to
            // find the saved record again.
            document.AttachmentNameAttribute.Value = $"{Guid.NewGuid()}_{documentItem.Name?.Trim()}";
            // The summary is trimmed but not shortened here, unlike AttachDocument.
            document.SummaryAttribute.Value = documentItem.Summary?.Trim();
            return document;
        }
        /// <summary>
        /// Returns the saved document's ID, or -1 when the document server does not respond, the
        /// save throws, or no matching record is found afterwards.
        /// </summary>
        protected int SaveDocument(Models.App.Document documentItem, Document document, ManageEntityDocuments manageEntityDocuments, string prefix)
        {
            // Checked before saving, so nothing is written while the document server is down.
            if (!new DocumentServers().Ping())
            {
                Warnings.Add(new SyncMessage($"{prefix} The document server is not running. Please ask your IT Manager to start the SIMS document server and try again",
                    AnalyticCategories.Documents, AnalyticTypes.None));
                return -1;
            }

            try
            {
                // Reload runs after Save so that Entity.Documents holds the stored records with
                // their real IDs.
                manageEntityDocuments.Save();
                manageEntityDocuments.Reload();
                // The newest ID is checked first, and the match is made on the GUID-prefixed
                // attachment name set in UpdateDocumentData.
                var documents = manageEntityDocuments.Entity.Documents.Cast<Document>().OrderByDescending(x => x.ID)
                    .ToList();
                // The comparison ignores case and surrounding spaces, and only documents with an
                // attachment name are considered.
                var createdDocument = documents.FirstOrDefault(x =>
                    x.AttachmentName != null && x.AttachmentName.ToLowerTrim() ==
                    document.AttachmentName.ToLowerTrim());
                if (createdDocument != null)
                {
                    return createdDocument.ID;
                }

                // Reached when Save did not throw but no stored document carries the expected
                // attachment name.
                Warnings.Add(new SyncMessage(
                    $"{prefix} There is no saved document matching with Document Name '{documentItem.Name}' in SIMS, document could not be created/updated",
                    AnalyticCategories.Documents, AnalyticTypes.ProgrammingError));
            }
            catch (Exception ex)
            {
                Errors.Add(new Error(
                    $"{prefix} There is an exception occurs with error message: '{ex.Message}'",
                    AnalyticCategories.Documents,
                    AnalyticTypes.ProgrammingError,
                    ex));
            }

            // Both the no-match path and the exception path end here with -1.
            return -1;
        }

        #endregion

        /// <summary>
        /// Downloads into a per-id folder under roaming AppData and returns the local path, or null
        /// after recording a warning or error. An existing file with the same name is overwritten.
        /// </summary>
        public string DownloadFileToLocal(string id, string uri, string folderName, string fileName)
        {
            // Documents is the default category. Only the exact folder name "Photos" switches
            // warnings and errors to the Photo category.
            var category = AnalyticCategories.Documents;
            if (folderName == "Photos")
            {
                category = AnalyticCategories.Photo;
            }

            try
            {
                // The path is built from "Data", the folder name and the id, so each record gets
                // its own subfolder.
                var localFolderPath = WindowHelpers.GetAppDataRoamingPath("Data", folderName, id);
                // The file name is checked here with >= 0, so a bad character at any position is
                // rejected. A null file name throws and is reported through the catch below.
                if (fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    Warnings.Add(new SyncMessage($"Download file to local: File name '{fileName}' has invalid characters!", category,
                        AnalyticTypes.ValidationError));
                    return null;
                }

                // The file name has no path characters at this point, so Path.Combine keeps the
                // file inside localFolderPath.
                var localFilePath = Path.Combine(localFolderPath, fileName);

                // Forces TLS 1.2 for the process before the download. ServicePointManager is
                // process-wide, so this also affects every later request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // The proxy comes from the settings captured in the constructor, and GetProxy is
                // called with false.
                var client = new WebClient { Proxy = _appSettings.GetProxy(false) };
                // A malformed URI makes new Uri throw, and network or HTTP failures make
                // DownloadFile throw. Both end in the catch below as an error.
                client.DownloadFile(new Uri(uri), localFilePath);
                // Returns the path only once the file is really on disk.
                if (File.Exists(localFilePath))
                {
                    return localFilePath;
                }

                Warnings.Add(new SyncMessage(
                    $"Download file to local: Could not save file '{fileName}' to directory '{localFilePath}'", category,
                    AnalyticTypes.ProgrammingError));
                return null;
            }
            catch (Exception ex)
            {
                // The exception is attached to the error but its message is not in the text, so
                // the details are in the exception only.
                Errors.Add(new Error(
                    "Download file to local: Exception occurs while trying to download file to local",
                    category,
                    AnalyticTypes.ProgrammingError,
                    ex));
                return null;
            }
        }

        /// <summary>
        /// Builds a row of a one-off table shaped like an email record. "T" and "F" are the flag
        /// values, location is 1, and the address is always marked primary.
        /// </summary>
        protected static DataRow CreateRowEmail(string email, int studentId, bool main = true)
        {
            // A new table is built on every call just to give the row its schema. NewRow does not
            // add the row to table.Rows, so it is returned detached and the caller has to add or
            // import it.
            var table = new DataTable
            {
                Columns =
                {
                    {"email_id", typeof(string)},
                    {"person_id", typeof(string)},
                    {"location", typeof(int)},
                    {"main", typeof(string)},
                    {"primary", typeof(string)},
                    {"email_address", typeof(string)},
                    {"notes", typeof(string)},
                    {"use_for_fees_documents", typeof(bool)}
                }
            };

            var row = table.NewRow();
            // Each row gets a new ID from IDFactory.
            row["email_id"] = IDFactory.GetID();
            // The integer ID is stored in a string column, so it is converted to text. For
            // example, 42 becomes "42".
            row["person_id"] = studentId;
            row["location"] = 1;
            // Only this flag depends on the main argument. With the default true, the row is both
            // main and primary.
            row["main"] = main ? "T" : "F";
            row["primary"] = "T";
            row["email_address"] = email;
            row["notes"] = string.Empty;
            row["use_for_fees_documents"] = false;
            return row;
        }

        /// <summary>
        /// Builds an unsaved document whose summary and note come from the same text.
        /// </summary>
        protected Document AttachDocument(IDocumentLinkedEntity entity, string inputText)
        {
            var document = entity.CreateNewDocument();
            // GENERAL is used only when the new document has no type yet, so a type set by
            // CreateNewDocument is kept.
            document.DocumentType ??= DocManagementCache.DocumentTypes.ItemByCode("GENERAL") as DocumentType;

            // Example: a 300-character input gives a 255-character summary and the full
            // 300-character note. A null input leaves both null without throwing, because of the
            // ?. checks.
            var summaryText = inputText;
            var noteText = inputText;
            // Summary is limited to 255 characters and note to 4000; longer input is cut without a
            // warning.
            if (inputText?.Length > 255)
            {
                summaryText = inputText.Substring(0, 255);
            }

            if (inputText?.Length > 4000)
            {
                noteText = inputText.Substring(0, 4000);
            }

            document.SummaryAttribute.Value = summaryText;
            document.NoteAttribute.Value = noteText;
            // The document is returned in NewLow state and still has to be saved through the
            // entity's document process.
            document.State = DocumentState.NewLow;
            // Unlike UpdateDocumentData, every new document here gets the PUBLIC status when it
            // exists, and the lookup matches on code, not description.
            var matchingDocumentStatus = DocManagementCache.DocumentStatuss
                .Cast<DocumentStatus>()
                .ToList()
                .FirstOrDefault(d => d.Code.ToLowerTrim() == "PUBLIC".ToLowerTrim());

            if (matchingDocumentStatus != null)
            {
                document.DocumentStatus = matchingDocumentStatus;
            }

            return document;
        }

        #region #E-Med
        /// <summary>
        /// Links an existing agency only when its type is Medical and it is not already linked.
        /// Returns null otherwise, which tells the caller to skip saving.
        /// </summary>
        protected EditAgency LinkMedicalAgency(EditAgency editAgency, SimsAgency agency, int agencyId,
            AgencyLinkType relationType, AgentStudentSummary studentSummary, List<AgencyLinkedStudent> agencies)
        {
            // A missing agency type gives null. Null never equals "medical", so an untyped agency
            // takes the warning path.
            var agencyType = editAgency.Agency.AgencyType?.Description?.ToLowerTrim();
            if (agencyType != "Medical".ToLowerTrim())
            {
                Warnings.Add(new SyncMessage(
                    $"Medical Agency: The allowed Agency Type is '{"Medical"}' but Agency with name '{agency.Name}' and SIMS ID '{agencyId}' got Agency Type '{editAgency.Agency.AgencyType?.Description}', system will skip syncing agency data",
                    AnalyticCategories.MedicalAgency, AnalyticTypes.ValidationError));
                return null;
            }

            // Linking is skipped when any existing link already uses this agency ID, so repeated
            // imports do not add a second link.
            var isNotExistingAgencyLink = agencies.All(x => x.AgencyID != agencyId);
            if (!isNotExistingAgencyLink)
            {
                Debugs.Add(
                    $"Medical Agency: Agency with name '{agency.Name}' and SIMS ID '{agencyId}' already assigned to this application, system will skip syncing agency data");
                return null;
            }

            // The link starts at the current date and time and is not tied to SEN.
            editAgency.Agency.LinkedStudents.Add(
                new AgencyLinkedStudent
                {
                    SenLink = false,
                    StartDate = DateTime.Now,
                    RelationType = relationType,
                    Status = AgencyStatus.Current,
                    StudentSummary = studentSummary,
                    AgencyID = agencyId
                });

            // Only the agency's status changes to Pending. The new link itself stays Current.
            editAgency.Agency.Status = AgencyStatus.Pending;
            return editAgency;
        }

        /// <summary>
        /// The agency is built unsaved with placeholder IDs: AgencyID 0 and address and link IDs of
        /// -1. The first job title in the cache is used as a default.
        /// </summary>
        protected EditAgency CreateMedicalAgency(SimsAgency agency, AgencyLinkType relationType,
            AgentStudentSummary studentSummary)
        {
            // This lookup compares descriptions exactly, including case. LinkMedicalAgency
            // normalises with ToLowerTrim instead. If no type is found, the agency type attribute
            // is set to null.
            var agencyType = AgencyCache.GetAgencyTypes()
                .Cast<AgencyType>().FirstOrDefault(x => x.Description == "Medical");
            // The first cached job title is used, or null if the cache is empty.
            var jobTitle = LookupCache.GetJobTitles().Cast<JobTitle>().FirstOrDefault();
            var editAgency = new EditAgency();
            // createNew must run before any field is set, because it sets up the Agency object
            // that the following lines write to.
            editAgency.createNew();
            editAgency.Agency.AgencyID = 0;
            editAgency.Agency.AddressIDAttribute.Value = -1;
            editAgency.Agency.AgencyNameAttribute.Value = agency.Name;
            editAgency.Agency.JobTitleAttribute.Value = jobTitle;
            editAgency.Agency.AgencyTypeAttribute.Value = agencyType;
            editAgency.Agency.Status = AgencyStatus.Current;


            // Address and phone syncing can each stop early with a warning. The agency is still
            // built and returned without that part.
            SyncAddressAgency(agency, editAgency);
            SyncPhoneAgency(agency, editAgency);


            editAgency.Agency.LinkedStudents.Add(
                new AgencyLinkedStudent
                {
                    SenLink = false,
                    StartDate = DateTime.Now,
                    RelationType = relationType,
                    Status = AgencyStatus.Current,
                    StudentSummary = studentSummary,
                    AgencyID = -1
                });

            // Nothing is saved here. The caller decides whether to pass the result to SaveAgency.
            return editAgency;
        }

        /// <summary>
        /// Adds each valid incoming phone to the new agency, after duplicates are merged. A phone
        /// with a blank number, an unknown device or an unknown location is skipped with its own
        /// warning, and the rest are still added.
        /// </summary>
        private void SyncPhoneAgency(SimsAgency agency, EditAgency editAgency)
        {
            if (agency.Telephones == null || !agency.Telephones.Any())
            {
                return;
            }

            // The merged list replaces agency.Telephones on the incoming model, so the caller's
            // object changes too.
            agency.Telephones = RemoveDuplicatePhones(agency.Telephones);
            foreach (var phone in agency.Telephones)
            {
                if (phone.Number.IsNullOrWhiteSpace())
                {
                    Warnings.Add(new SyncMessage($"Medical Agency Telephones: Cannot sync empty telephone number",
                        AnalyticCategories.Telephones,
                        AnalyticTypes.ValidationError));
                    continue;
                }

                var phoneDevice = PersonCache.TelephoneDevices.Cast<TelephoneDevice>()
                    .FirstOrDefault(x => x.Description.ToLowerTrim() == phone.Device.ToLowerTrim());
                if (phoneDevice == null)
                {
                    Warnings.Add(new SyncMessage(
                        $"Medical Agency Telephones: Telephone device '{phone.Device}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.",
                        AnalyticCategories.Telephones,
                        AnalyticTypes.LookupError));
                    continue;
                }

                var phoneLocation = PersonCache.TelephoneLocations.Cast<TelephoneLocation>()
                    .FirstOrDefault(x => x.Description.ToLowerTrim() == phone.Location.ToLowerTrim());
                if (phoneLocation == null)
                {
                    Warnings.Add(new SyncMessage(
                        $"Medical Agency Telephones: Telephone location '{phone.Location}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.",
                        AnalyticCategories.Telephones,
                        AnalyticTypes.LookupError));
                    continue;
                }

                // -1 marks an agency that is not yet saved.
                var newPhoneAgency = CreateNewPhoneAgency(phone, phoneDevice, phoneLocation, -1);
                editAgency.Agency.Telephones.Value.Add(newPhoneAgency);
            }
        }

        /// <summary>
        /// Writes the incoming agency address onto the agency. Missing fields become empty strings
        /// and every field is trimmed before use.
        /// </summary>
        protected void SyncAddressAgency(SimsAgency agency, EditAgency editAgency)
        {
            var agencyPostcode = (agency.Postcode ?? "").Trim();
            var agencyBuildingName = (agency.BuildingName ?? "").Trim();
            var agencyBuildingNumber = (agency.BuildingNumber ?? "").Trim();
            var agencyStreet = (agency.Street ?? "").Trim();
            var agencyTown = (agency.Town ?? "").Trim();
            var agencyDistrict = (agency.District ?? "").Trim();
            var agencyApartment = (agency.Apartment ?? "").Trim();
            var agencyCounty = (agency.County ?? "").Trim();
            var agencyCountry = (agency.Country ?? "").Trim();

            // A blank country defaults to United Kingdom before the lookup.
            if (agencyCountry.IsNullOrWhiteSpace())
            {
                agencyCountry = "United Kingdom";
            }
            var country = LookupCache.Countries.Cast<Country>()
                                      .FirstOrDefault(x => x.Description.ToLowerTrim() == agencyCountry.ToLowerTrim());
            // An unknown country stops the address sync entirely, so none of the other address
            // fields are written.
            if (country == null)
            {
                Warnings.Add(new SyncMessage(
                    $"Application Medical Agency Address: Country '{agencyCountry}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.",
                    AnalyticCategories.Address, AnalyticTypes.LookupError));
                return;
            }
            // An address with nothing but county or district is not written, and the agency keeps
            // its default address.
            if (agencyPostcode.IsNullOrWhiteSpace() && agencyStreet.IsNullOrWhiteSpace() &&
                agencyTown.IsNullOrWhiteSpace() && agencyApartment.IsNullOrWhiteSpace() &&
                agencyBuildingName.IsNullOrWhiteSpace() && agencyBuildingNumber.IsNullOrWhiteSpace())
            {
                return;
            }

            // -1 marks the address as new, to be given a real ID when the agency is saved.
            editAgency.Agency.AgencyAddress.IDAttribute.Value = -1;

            editAgency.Agency.AgencyAddress.Postcode = agencyPostcode;
            editAgency.Agency.AgencyAddress.HouseName = agencyBuildingName;
            editAgency.Agency.AgencyAddress.HouseNumber = agencyBuildingNumber;
            editAgency.Agency.AgencyAddress.Street = agencyStreet;
            editAgency.Agency.AgencyAddress.Town = agencyTown;
            // The same town value goes into both Town and PostTown.
            editAgency.Agency.AgencyAddress.PostTown = agencyTown;
            editAgency.Agency.AgencyAddress.County = agencyCounty;
            editAgency.Agency.AgencyAddress.District = agencyDistrict;
            editAgency.Agency.AgencyAddress.Apartment = agencyApartment;

            editAgency.Agency.AgencyAddress.Country = country;
            // The address is marked Edited, whether or not the agency already had an address.
            editAgency.Agency.AgencyAddress.State = AddressState.Edited;
        }

        /// <summary>
        /// An AddressID of 0 means the agency has no address yet, so a placeholder -1 record is
        /// created.
        /// </summary>
        protected void UpdateAgency(Models.App.Student student, EditAgency editAgency)
        {
            if (editAgency.Agency.AddressID == 0)
            {
                editAgency.Agency.AgencyAddress = new Address();
                editAgency.Agency.AddressIDAttribute.Value = -1;
                editAgency.Agency.AgencyAddress.IDAttribute.Value = -1;
                editAgency.Agency.AgencyAddress.State = AddressState.Edited;
            }
            else
            {
                editAgency.Agency.AgencyAddress.State = AddressState.NewLow;
            }

            // Values are copied as they are. Unlike SyncAddressAgency they are not trimmed, and
            // null values are written as null.
            editAgency.Agency.AgencyAddress.Postcode = student.AgencyPostcode;
            editAgency.Agency.AgencyAddress.PostTown = student.AgencyTown;
            editAgency.Agency.AgencyAddress.Town = student.AgencyTown;
            editAgency.Agency.AgencyAddress.Street = student.AgencyStreet;
            editAgency.Agency.AgencyAddress.County = student.AgencyCounty;
            editAgency.Agency.AgencyAddress.Apartment = student.AgencyApartment;
            editAgency.Agency.AgencyAddress.HouseName = student.AgencyHouseName;
            // The country is always United Kingdom here. If that lookup fails, the address keeps
            // its current country.
            const string agencyCountry = "United Kingdom";

            var country = LookupCache.Countries.Cast<Country>()
                .FirstOrDefault(x => x.Description.ToLowerTrim() == agencyCountry.ToLowerTrim());

            if (country != null)
            {
                editAgency.Agency.AgencyAddress.Country = country;
            }

            if (student.AgencyPhoneNumber.IsNotNullOrWhiteSpace())
            {
                // An existing number is never duplicated. A different number replaces only a phone
                // at the "Work" location; if there is none, the new number is dropped silently.
                if (editAgency.Agency.Telephones.Value.Count > 0)
                {
                    // A number over 20 characters is only warned about on this path. The address
                    // changes are still saved below.
                    if (student.AgencyPhoneNumber.Length > 20)
                    {
                        Warnings.Add(new SyncMessage(
                            $"Medical Practice Telephones: Telephone number '{student.AgencyPhoneNumber}' must be at most 20 character(s) long.",
                            AnalyticCategories.Telephones, AnalyticTypes.ValidationError));
                    }
                    else
                    {
                        var agencyTelephones = editAgency.Agency.Telephones.Value.Cast<AgencyTelephone>().ToList();
                        if (agencyTelephones.FirstOrDefault(x => x.Number != null &&
                                                                 x.Number.ToLowerTrim() ==
                                                                 student.AgencyPhoneNumber.ToLowerTrim()) == null)
                        {
                            var telephone = agencyTelephones.FirstOrDefault(x => x.Location?.Description == "Work");
                            if (telephone != null)
                            {
                                telephone.NumberAttribute.Value = student.AgencyPhoneNumber;
                            }
                        }
                    }
                }
                else
                {
                    // With no existing phones, the number goes through CreateAgencyPhone, which
                    // repeats the length check and adds a Work phone.
                    CreateAgencyPhone(student.AgencyPhoneNumber, editAgency);
                }
            }

            // The agency is marked Pending before saving. The result of SaveAgency is not used
            // here; failures appear only as warnings.
            editAgency.Agency.Status = AgencyStatus.Pending;
            SaveAgency(editAgency);
        }

        /// <summary>
        /// After a successful save the agency upload runs, which needs the positive ID returned by
        /// SaveAgency.
        /// </summary>
        protected void CreateAgency(Models.App.Student student, string agencyName, AgencyLinkType type,
            AgentStudentSummary studentSummary)
        {
            var editAgency = new EditAgency();
            editAgency.createNew();

            // The type is matched exactly on "Medical". If it is missing, the agency is saved with
            // no type and may fail validation.
            var agencyType = AgencyCache.GetAgencyTypes().Cast<AgencyType>().FirstOrDefault(x => x.Description == "Medical");
            var jobTitle = LookupCache.GetJobTitles().Cast<JobTitle>().FirstOrDefault();

            editAgency.Agency.AgencyID = 0;
            editAgency.Agency.AddressIDAttribute.Value = -1;
            editAgency.Agency.AgencyNameAttribute.Value = agencyName;
            editAgency.Agency.JobTitleAttribute.Value = jobTitle;
            editAgency.Agency.AgencyTypeAttribute.Value = agencyType;
            editAgency.Agency.Status = AgencyStatus.Current;
            // The new address gets the placeholder ID -1, matching AddressIDAttribute above.
            editAgency.Agency.AgencyAddress.IDAttribute.Value = -1;
            editAgency.Agency.AgencyAddress.Postcode = student.AgencyPostcode;
            editAgency.Agency.AgencyAddress.PostTown = student.AgencyTown;
            editAgency.Agency.AgencyAddress.Town = student.AgencyTown;
            editAgency.Agency.AgencyAddress.Street = student.AgencyStreet;
            editAgency.Agency.AgencyAddress.County = student.AgencyCounty;
            editAgency.Agency.AgencyAddress.Apartment = student.AgencyApartment;
            editAgency.Agency.AgencyAddress.HouseName = student.AgencyHouseName;
            editAgency.Agency.AgencyAddress.State = AddressState.Edited;

            var country = LookupCache.Countries.Cast<Country>().FirstOrDefault(x => x.Description.ToLowerTrim() == "United Kingdom".ToLowerTrim());
            if (country != null)
            {
                editAgency.Agency.AgencyAddress.Country = country;
            }

            // A blank phone number means no phone is added at all.
            if (student.AgencyPhoneNumber.IsNotNullOrWhiteSpace())
            {
                CreateAgencyPhone(student.AgencyPhoneNumber, editAgency);
            }

            editAgency.Agency.LinkedStudents.Add(
                new AgencyLinkedStudent
                {
                    SenLink = false,
                    StartDate = DateTime.Now,
                    RelationType = type,
                    Status = AgencyStatus.Current,
                    StudentSummary = studentSummary,
                    AgencyID = -1
                });

            var result = SaveAgency(editAgency);
            // A failed save has already produced a warning in SaveAgency. The upload is skipped,
            // because it needs the positive ID.
            if (result <= 0)
            {
                return;
            }

            var agencyProcess = new AgencyProcess();
            // The upload runs only after a successful save, and true is passed to it.
            agencyProcess.Upload(true);
        }

        /// <summary>
        /// Returns the new agency ID, or -1 after recording a warning. The details come from the
        /// validation messages if there are any; otherwise a generic message is used.
        /// </summary>
        protected int SaveAgency(EditAgency editAgency)
        {
            // Save is attempted only when validation passes, because && stops at the first false.
            if (editAgency.Agency.Valid() && editAgency.Save(DateTime.Now))
            {
                // Read after Save, so a newly created agency's placeholder 0 has been replaced by
                // its stored ID.
                return editAgency.Agency.AgencyID;
            }

            // When validation passed but Save returned false, this list is usually empty, and the
            // generic message below is used.
            var messages = editAgency.Agency.ValidationErrors.Cast<ValidationError>().Select(x => x.Message).ToList();
            if (messages.Any())
            {
                Warnings.Add(new SyncMessage(
                        $"Medical Practice: Could not import medical practice with invalid data: '{string.Join(", ", messages)}'",
                        AnalyticCategories.MedicalPractice, AnalyticTypes.ValidationError));
                return -1;
            }

            Warnings.Add(new SyncMessage("Medical Practice: Could not import the data",
                    AnalyticCategories.MedicalPractice, AnalyticTypes.ProgrammingError));
            return -1;
        }

        /// <summary>
        /// Creates a non-main phone at device "Telephone" and location "Work" and adds it to the
        /// agency. Each of the three checks that can fail stops with its own warning, and then no
        /// phone is added.
        /// </summary>
        private void CreateAgencyPhone(string agencyPhoneNumber, EditAgency editAgency)
        {
            var agencyPhone = new SimsTelephone
            {
                Number = agencyPhoneNumber,
                Main = false
            };
            // 20 characters is the limit repeated in the warning text.
            if (agencyPhoneNumber.Length > 20)
            {
                Warnings.Add(new SyncMessage(
                    $"Medical Practice Telephones: Telephone number '{agencyPhoneNumber}' must be at most 20 character(s) long.",
                    AnalyticCategories.Telephones, AnalyticTypes.ValidationError));
                return;
            }

            var phoneDevice = PersonCache.TelephoneDevices.Cast<TelephoneDevice>()
                .FirstOrDefault(x => x.Description.ToLowerTrim() == "Telephone".ToLowerTrim());
            if (phoneDevice == null)
            {
                Warnings.Add(new SyncMessage(
                    "Medical Practice Telephones: Telephone device 'Telephone' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.",
                    AnalyticCategories.Telephones, AnalyticTypes.LookupError));
                return;
            }

            var phoneLocation = PersonCache.TelephoneLocations.Cast<TelephoneLocation>()
                .FirstOrDefault(x => x.Description.ToLowerTrim() == "Work".ToLowerTrim());
            if (phoneLocation == null)
            {
                Warnings.Add(new SyncMessage(
                    $"Medical Practice Telephones: Telephone location 'Work' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.",
                    AnalyticCategories.Telephones, AnalyticTypes.LookupError));
                return;
            }

            // -1 is stored as person ID 0 on the new phone row.
            var newPhoneAgency = CreateNewPhoneAgency(agencyPhone, phoneDevice, phoneLocation, -1);
            editAgency.Agency.Telephones.Value.Add(newPhoneAgency);
        }
        #endregion

        #region #UDF
        /// <summary>
        /// Checks the incoming text against the UDF's field type and limits before assigning. Any
        /// mismatch leaves the existing value unchanged and raises a warning. Unknown field types
        /// are ignored.
        /// </summary>
        protected void UpdateUdfValue(UDFValue matchingUDF, SimsUdf udf)
        {
            if (matchingUDF.FieldTypeCode == UDFFieldType.STRING1_CODE ||
                matchingUDF.FieldTypeCode == UDFFieldType.STRINGM_CODE)
            {
                // Text values are used exactly as received, without trimming, so spaces count
                // towards the length. Example: with limits 0 and 10, "hello" has length 5 and is
                // stored. The branch assumes udf.Value is not null, since Length is read directly.
                var udfValue = udf.Value;
                // For text UDFs, MinValueI and MaxValueI bound the length, not the value.
                if (udfValue.Length < ((UDFSimpleField)matchingUDF.Field).MinValueI ||
                    udfValue.Length > ((UDFSimpleField)matchingUDF.Field).MaxValueI)
                {
                    Warnings.Add(new SyncMessage(
                        $"UDF: Cannot sync UDF(Text) '{udf.SimsUdfId}' with Description '{udf.Description}' because its length is not between " +
                        $"'{((UDFSimpleField)matchingUDF.Field).MinValueI}' and '{((UDFSimpleField)matchingUDF.Field).MaxValueI}'", AnalyticCategories.Udfs, AnalyticTypes.ValidationError));
                    return;
                }

                ((StringAttribute)matchingUDF.TypedValueAttribute).Value = udfValue;
                return;
            }

            if (matchingUDF.FieldTypeCode == UDFFieldType.DATE_CODE)
            {
                // DateTime.TryParse follows the current culture, so "03/04/2024" is read as day
                // first on a UK machine.
                if (!DateTime.TryParse(udf.Value, out var udfDateTimeValue))
                {
                    Warnings.Add(new SyncMessage(
                        $"UDF: Cannot sync UDF(Date) '{udf.SimsUdfId}' with Description '{udf.Description}' because we cannot convert its value '{udf.Value}' to Date format", AnalyticCategories.Udfs, AnalyticTypes.ValidationError));
                    return;
                }

                // Example: with limits 2000-01-01 and 2030-12-31, a parsed date of 1999-12-31 is
                // rejected and the stored date stays as it was.
                if (udfDateTimeValue < ((UDFSimpleField)matchingUDF.Field).MinValueDT ||
                    udfDateTimeValue > ((UDFSimpleField)matchingUDF.Field).MaxValueDT)
                {
                    Warnings.Add(new SyncMessage(
                        $"UDF: Cannot sync UDF(Date) '{udf.SimsUdfId}' with Description '{udf.Description}' because its value '{udf.Value}' is not between " +
                        $"'{((UDFSimpleField)matchingUDF.Field).MinValueDT:yyyy-MM-dd}' and '{((UDFSimpleField)matchingUDF.Field).MaxValueDT:yyyy-MM-dd}'", AnalyticCategories.Udfs, AnalyticTypes.ValidationError));
                    return;
                }

                ((DateAttribute)matchingUDF.TypedValueAttribute).Value = udfDateTimeValue;
                return;
            }

            if (matchingUDF.FieldTypeCode == UDFFieldType.INTEGER_CODE)
            {
                var udfIntValueString = udf.Value;
                // Decimals are cut toward zero before parsing: "12.9" becomes 12 and "-3.5"
                // becomes -3. The range check then applies to the cut value.
                if (udfIntValueString.Contains("."))
                {
                    var index = udfIntValueString.IndexOf(".", StringComparison.Ordinal);
                    if (index >= 0)
                    {
                        // Only the part before the first dot is kept. For example "12.9" becomes
                        // "12", while "1e3" is unchanged and then fails to parse.
                        udfIntValueString = udfIntValueString.Substring(0, index);
                    }
                }

                // int.TryParse uses the default integer style, which allows a leading sign and
                // surrounding spaces but not thousands separators. For example "007" gives 7,
                // while "1,000" fails.
                if (!int.TryParse(udfIntValueString, out var udfIntValue))
                {
                    Warnings.Add(new SyncMessage(
                        $"UDF: Cannot sync UDF(Integer) '{udf.SimsUdfId}' with Description '{udf.Description}' because we cannot convert its value '{udf.Value}' to Integer format", AnalyticCategories.Udfs, AnalyticTypes.ValidationError));
                    return;
                }

                // For integer UDFs, the same MinValueI and MaxValueI fields bound the value, not
                // the length as in the text branch.
                if (udfIntValue < ((UDFSimpleField)matchingUDF.Field).MinValueI ||
                    udfIntValue > ((UDFSimpleField)matchingUDF.Field).MaxValueI)
                {
                    Warnings.Add(new SyncMessage(
                        $"UDF: Cannot sync UDF(Integer) '{udf.SimsUdfId}' with Description '{udf.Description}' because its value '{udf.Value}' is not between " +
                        $"'{((UDFSimpleField)matchingUDF.Field).MinValueI}' and '{((UDFSimpleField)matchingUDF.Field).MaxValueI}'", AnalyticCategories.Udfs, AnalyticTypes.ValidationError));
                    return;
                }

                ((IntegerAttribute)matchingUDF.TypedValueAttribute).Value = udfIntValue;
                return;
            }

            if (matchingUDF.FieldTypeCode == UDFFieldType.DOUBLE_CODE ||
                matchingUDF.FieldTypeCode == UDFFieldType.DOUBLE2_CODE)
            {
                // double.TryParse uses the current culture, so the decimal separator must match
                // the machine's settings.
                if (!double.TryParse(udf.Value, out var udfDoubleValue))
                {
                    Warnings.Add(new SyncMessage(
                        $"UDF: Cannot sync UDF(Double) '{udf.SimsUdfId}' with Description '{udf.Description}' because we cannot convert its value '{udf.Value}' to Double format", AnalyticCategories.Udfs, AnalyticTypes.ValidationError));
                    return;
                }

                // Example: with limits 0 and 100, "100" passes because both bounds are inclusive,
                // and "100.5" is rejected.
                if (udfDoubleValue < ((UDFSimpleField)matchingUDF.Field).MinValueD ||
                    udfDoubleValue > ((UDFSimpleField)matchingUDF.Field).MaxValueD)
                {
                    Warnings.Add(new SyncMessage(
                        $"UDF: Cannot sync UDF(Double) '{udf.SimsUdfId}' with Description '{udf.Description}' because its value '{udf.Value}' is not between " +
                        $"'{((UDFSimpleField)matchingUDF.Field).MinValueD}' and '{((UDFSimpleField)matchingUDF.Field).MaxValueD}'", AnalyticCategories.Udfs, AnalyticTypes.ValidationError));
                    return;
                }

                ((DoubleAttribute)matchingUDF.TypedValueAttribute).Value = udfDoubleValue;
                return;
            }

            if (matchingUDF.FieldTypeCode == UDFFieldType.BOOLEAN_CODE)
            {
                // bool.TryParse accepts only "true" or "false" in any case; "1" or "yes" fail.
                if (!bool.TryParse(udf.Value, out var udfBoolValue))
                {
                    Warnings.Add(new SyncMessage(
                        $"UDF: Cannot sync UDF(Boolean) '{udf.SimsUdfId}' with Description '{udf.Description}' because we cannot convert its value '{udf.Value}' to Boolean format", AnalyticCategories.Udfs, AnalyticTypes.ValidationError));
                    return;
                }

                ((BoolAttribute)matchingUDF.TypedValueAttribute).Value = udfBoolValue;
                return;
            }

            if (matchingUDF.FieldTypeCode == UDFFieldType.LOOKUP1_CODE)
            {
                // The incoming text must equal a lookup value's description after normalisation.
                // Matching is never done on the lookup code.
                var lookupValue =
                    ((UDFSimpleField)matchingUDF.Field).LookupType.LookupValues.Cast<LookupValue>().FirstOrDefault(l =>
                           l.Description.ToLowerTrim() == udf.Value.ToLowerTrim());
                // As in the other branches, an unknown lookup value leaves the stored value as it is.
                if (lookupValue == null)
                {
                    Warnings.Add(new SyncMessage(
                        $"UDF: Cannot sync UDF(Lookup) '{udf.SimsUdfId}' with Description '{udf.Description}' because its value does not exist", AnalyticCategories.Udfs, AnalyticTypes.ValidationError));
                    return;
                }

                ((EntityAttribute)matchingUDF.TypedValueAttribute).Value = lookupValue;
                return;
            }

            // Aspect values follow the same length rule as text UDFs and are stored in a string
            // attribute.
            if (matchingUDF.FieldTypeCode == UDFFieldType.ASPECT_CODE)
            {
                var udfValue = udf.Value;
                if (udfValue.Length < ((UDFSimpleField)matchingUDF.Field).MinValueI ||
                    udfValue.Length > ((UDFSimpleField)matchingUDF.Field).MaxValueI)
                {
                    Warnings.Add(new SyncMessage(
                        $"UDF: Cannot sync UDF(AspectCode) '{udf.SimsUdfId}' with Description '{udf.Description}' because its length is not between " +
                        $"{((UDFSimpleField)matchingUDF.Field).MinValueI} and {((UDFSimpleField)matchingUDF.Field).MaxValueI}", AnalyticCategories.Udfs, AnalyticTypes.ValidationError));
                    return;
                }

                ((StringAttribute)matchingUDF.TypedValueAttribute).Value = udfValue;
            }
        }
        #endregion

        /// <summary>
        /// Picks up to two contacts at the student's home address who are not Inactive and hold
        /// parental responsibility. A null home address matches against address ID 0.
        /// </summary>
        protected void GetParentalContacts(out IContactRelation firstParent, out IContactRelation secondParent,
            IPersonAddress homeAddress, IList contacts)
        {
            // The contact-selection result flows straight into GetSalutation and GetAddressee,
            // which treat a null slot as a missing parent.
            var studentHomeAddressId = homeAddress?.ID ?? 0;
            // Northern Ireland records use the generic "PAR" relation and tell the parents apart
            // by gender code. Other locales use the relation codes themselves.
            var isNI = SystemConfigurationCache.LocaleCode == "NI";

            var parentFemaleCount = 0;
            var parentMaleCount = 0;

            firstParent = null;
            secondParent = null;

            var otherParents = new List<IContactRelation>();
            // Only contacts at the student's home address, not Inactive, and holding parental
            // responsibility are considered at all. Everything that passes goes into otherParents,
            // whatever its relation code.
            foreach (IContactRelation r in contacts)
            {
                if (r.ContactPerson.CurrentAddressMatches(studentHomeAddressId) &&
                    r.Status != StudentContactStatus.Inactive && r.ParentalResponsibility)
                {
                    otherParents.Add(r);

                    if (isNI)
                    {
                        // In NI, a PAR contact whose gender code is neither F nor M is kept as a
                        // candidate but fills no slot.
                        if (r.RelationType.CodeAttribute.Value == "PAR")
                        {
                            if (r.ContactPerson.GenderAttribute.Value.Code == "F")
                            {
                                secondParent = r;
                                parentFemaleCount++;
                            }
                            else if (r.ContactPerson.GenderAttribute.Value.Code == "M")
                            {
                                firstParent = r;
                                parentMaleCount++;
                            }
                        }
                    }
                    else
                    {
                        // Relation codes other than the three below fill no slot and are only used
                        // by the sorted fallback.
                        switch (r.RelationType.CodeAttribute.Value)
                        {
                            case "PAM":
                                secondParent = r;
                                parentFemaleCount++;
                                break;
                            case "STM":
                                secondParent = r;
                                parentFemaleCount++;
                                break;
                            case "PAF":
                                firstParent = r;
                                parentMaleCount++;
                                break;
                        }
                    }
                }
            }

            // Exactly one of each means the relation codes settled both slots. With two of one
            // kind the later contact overwrites the earlier, so the sorted fallback below runs
            // instead.
            if (parentMaleCount == 1 && parentFemaleCount == 1)
            {
                return;
            }

            // No qualifying contacts at all leaves both slots null.
            if (otherParents.Count <= 0)
            {
                return;
            }

            // Fallback when the strict pass did not yield exactly one male and one female parent:
            // candidates sort by Gender descending, then Priority with 0 treated as 10 so unranked
            // contacts follow ranked ones (priority 1..9), then surname and forename.
            var parents = otherParents.Where(a =>
                a.ContactPerson.CurrentAddressMatches(studentHomeAddressId) && a.ParentalResponsibility)
                .OrderByDescending(a => a.ContactPerson.Gender)
                .ThenBy(a => a.Priority == 0 ? 10 : a.Priority)
                .ThenBy(a => a.ContactPerson.Surname)
                .ThenBy(a => a.ContactPerson.Forename)
                .ToList();

            // A parent already picked by relation code is kept; only empty slots are filled from
            // the sorted list, so firstParent and secondParent can end up as the same contact.
            if (parents.Count >= 2)
            {
                if (firstParent == null)
                {
                    firstParent = new StudentContact();
                    firstParent = parents[0];
                }

                if (secondParent != null)
                {
                    return;
                }

                secondParent = new StudentContact();
                secondParent = parents[1];
            }
            else if (parents.Count == 1)
            {
                // With one candidate the second slot is cleared even if the strict pass set it, so
                // a lone female parent picked there is dropped while firstParent may come from the
                // sorted list.
                if (firstParent == null)
                {
                    firstParent = new StudentContact();
                    firstParent = parents[0];
                }

                secondParent = null;
            }
            else
            {
                firstParent = null;
                secondParent = null;
            }
        }

        /// <summary>
        /// Builds the letter greeting. With a shared surname, for example, it gives "Mr and Mrs
        /// Smith"; otherwise each contact's own salutation is joined with " and ". With one parent
        /// only that parent's salutation is used, and with none the result is an empty string.
        /// </summary>
        protected string GetSalutation(IContactRelation firstParent, IContactRelation secondParent)
        {
            // Both parents have to be present for a joint greeting.
            var text = new System.Text.StringBuilder();
            // Build Salutation
            if ((firstParent != null) && (secondParent != null))
            {
                // The third argument true makes the comparison ignore case, so "SMITH" and "Smith"
                // count as the same surname.
                if (string.Compare(firstParent.ContactPerson.Surname, secondParent.ContactPerson.Surname, true) == 0)
                {
                    text.Append(firstParent.ContactPerson.Title);
                    text.Append(" and ");
                    text.Append(secondParent.ContactPerson.Title);
                    text.Append(" ");
                    text.Append(firstParent.ContactPerson.Surname);
                }
                else
                {
                    text.Append(firstParent.ContactPerson.Salutation());
                    text.Append(" and ");
                    text.Append(secondParent.ContactPerson.Salutation());
                }
            }
            else
            {
                // With one parent, either slot can supply it. firstParent is checked first.
                ContactSummary contact = null;
                if (firstParent != null)
                    contact = firstParent.ContactPerson;
                else if (secondParent != null)
                    contact = secondParent.ContactPerson;

                if (contact != null)
                    text.Append(contact.Salutation());
            }

            return text.ToString();
        }

        /// <summary>
        /// Builds the addressee line from the chosen parents. Each parent's own ParentalAddressee
        /// text is used when surnames differ or only one parent exists.
        /// </summary>
        protected string GetAddressee(IContactRelation firstParent, IContactRelation secondParent)
        {
            // Any format other than Default puts initials after the first parent's title and the
            // second parent's initials before the shared surname. Default puts only the first
            // parent's initials there.
            var buildForenames = ((ParentalAddresseeFormatType)StudentCache.ParentalAddresseeFormat) !=
                                 ParentalAddresseeFormatType.Default;
            var text = new System.Text.StringBuilder();
            // Build Addressee
            if ((firstParent != null) && (secondParent != null))
            {
                // The surname comparison ignores case; a shared surname is written once at the
                // end, for example "Mr J and Mrs K Smith".
                if (string.Compare(firstParent.ContactPerson.Surname, secondParent.ContactPerson.Surname, true) == 0)
                {
                    text.Append(firstParent.ContactPerson.Title);
                    // Forename[0] and MiddleName[0] take initials. Only non-empty strings are
                    // guarded, so these lines assume both names are never null.
                    if (buildForenames && (firstParent.ContactPerson.Forename != string.Empty))
                    {
                        text.Append(" ");
                        text.Append(firstParent.ContactPerson.Forename[0]);
                        if (firstParent.ContactPerson.MiddleName != string.Empty)
                        {
                            text.Append(" ");
                            text.Append(firstParent.ContactPerson.MiddleName[0]);
                        }
                    }

                    text.Append(" and ");
                    text.Append(secondParent.ContactPerson.Title);
                    text.Append(" ");
                    // In Default format the first parent's initials go before the surname.
                    // Example: Mr John Smith and Mrs Kate Smith give "Mr and Mrs J Smith", or "Mr
                    // and Mrs J A Smith" when the first parent's middle name starts with A.
                    if (!buildForenames)
                    {
                        if (firstParent.ContactPerson.Forename != string.Empty)
                        {
                            text.Append(firstParent.ContactPerson.Forename[0]);
                            text.Append(" ");
                            if (firstParent.ContactPerson.MiddleName != string.Empty)
                            {
                                text.Append(firstParent.ContactPerson.MiddleName[0]);
                                text.Append(" ");
                            }
                        }
                    }
                    else
                    {
                        if (secondParent.ContactPerson.Forename != string.Empty)
                        {
                            text.Append(secondParent.ContactPerson.Forename[0]);
                            text.Append(" ");
                            if (secondParent.ContactPerson.MiddleName != string.Empty)
                            {
                                text.Append(secondParent.ContactPerson.MiddleName[0]);
                                text.Append(" ");
                            }
                        }
                    }

                    // The shared surname is written once, taken from the first parent.
                    text.Append(firstParent.ContactPerson.Surname);
                }
                else
                {
                    text.Append(firstParent.ContactPerson.ParentalAddressee());
                    text.Append(" and ");
                    text.Append(secondParent.ContactPerson.ParentalAddressee());
                }
            }
            else
            {
                // With a single parent, no initials are built here. That contact's
                // ParentalAddressee is used as it is.
                ContactSummary contact = null;
                if (firstParent != null)
                    contact = firstParent.ContactPerson;
                else if (secondParent != null)
                    contact = secondParent.ContactPerson;

                if (contact != null)
                    text.Append(contact.ParentalAddressee());
            }

            return text.ToString();
        }

        #region #Telephones
        /// <summary>
        /// Only one phone may be primary and only one main: a new primary or main phone demotes
        /// every existing phone. Call this before the new phone is added, or the new phone would be
        /// demoted as well.
        /// </summary>
        protected void ResetMainAndPrimary(SimsTelephone phone, List<Telephone> existingPhones)
        {
            // The two flags are handled separately. Example: a new phone with Primary true and
            // Main false makes every existing phone non-primary but leaves their main flags alone.
            if (phone.Primary != null && phone.Primary.Value)
            {
                foreach (var existingPhone in existingPhones)
                {
                    existingPhone.SetNonPrimary();
                }
            }

            if (phone.Main != null && phone.Main.Value)
            {
                foreach (var existingPhone in existingPhones)
                {
                    existingPhone.SetSecondary();
                }
            }
        }

        /// <summary>
        /// -1 means "not yet saved", and it is stored as 0 on the telephone row.
        /// </summary>
        protected AgencyTelephone CreateNewPhoneAgency(SimsTelephone phone, TelephoneDevice phoneDevice,
                                                       TelephoneLocation phoneLocation, int personId)
        {
            // Only Main is carried over from the incoming phone. Primary is not set on agency
            // telephones.
            var newPhone = new AgencyTelephone
            {
                NumberAttribute = { Value = phone.Number },
                PersonIDAttribute = { Value = personId == -1 ? 0 : personId },
                DeviceAttribute = { Value = phoneDevice },
                LocationAttribute = { Value = phoneLocation }
            };

            // A null Main counts as false, so the phone is stored as not main.
            if (phone.Main == null || !phone.Main.Value)
            {
                newPhone.Main = false;
            }
            else
            {
                newPhone.Main = true;
            }
            return newPhone;
        }

        /// <summary>
        /// Main and primary flags are set through SetMain or SetSecondary and SetPrimary or
        /// SetNonPrimary. A null flag counts as false.
        /// </summary>
        protected Telephone CreateNewPhone(SimsTelephone phone, TelephoneDevice phoneDevice,
            TelephoneLocation phoneLocation, int personId)
        {
            // New phones start in NewLow state. -1 for the person ID is stored as 0, as in
            // CreateNewPhoneAgency.
            var newPhone = new Telephone
            {
                Number = phone.Number,
                State = TelephoneState.NewLow,
                DeviceAttribute = { Value = phoneDevice },
                LocationAttribute = { Value = phoneLocation },
                PersonID = personId == -1 ? 0 : personId
            };
            if (phone.Main == null || !phone.Main.Value)
            {
                newPhone.SetSecondary();
            }
            else
            {
                newPhone.SetMain();
            }

            if (phone.Primary == null || !phone.Primary.Value)
            {
                newPhone.SetNonPrimary();
            }
            else
            {
                newPhone.SetPrimary();
            }

            return newPhone;
        }

        /// <summary>
        /// Updates the flags, location and device of a phone already stored in SIMS. The number
        /// itself is not changed.
        /// </summary>
        protected void UpdateExistingPhone(SimsTelephone phone, Telephone existedPhone,
            TelephoneLocation phoneLocation, TelephoneDevice phoneDevice)
        {
            // Both flags are always reset from the incoming phone. A null Main, for example, turns
            // a previously main phone into a secondary one.
            if (phone.Main == null || !phone.Main.Value)
            {
                existedPhone.SetSecondary();
            }
            else
            {
                existedPhone.SetMain();
            }

            if (phone.Primary == null || !phone.Primary.Value)
            {
                existedPhone.SetNonPrimary();
            }
            else
            {
                existedPhone.SetPrimary();
            }

            existedPhone.LocationAttribute.Value = phoneLocation;
            existedPhone.DeviceAttribute.Value = phoneDevice;
        }
        #endregion
        /// <summary>
        /// Creates an "other" home school by name. An existing address with the same postcode and
        /// otherwise blank fields is reused, so repeated schools share one address. Returns false
        /// on a validation failure or an exception.
        /// </summary>
        protected bool CreateNewSchool(SimsSchoolHistory schoolHistory, string type = "Application")
        {
            // The debug entry is added before any work, so it appears even when creation then
            // fails.
            Debugs.Add($"{type} School Histories: School with name '{schoolHistory.Name}' not found in SIMS. System will try to create a new school with name '{schoolHistory.Name}'");
            try
            {
                // If United Kingdom is not in the cache, country is null. New sites then get an
                // address with no country.
                var country = LookupCache.Countries
                    .Cast<Country>()
                    .FirstOrDefault(x =>
                        x.Description.ToLowerTrim() == "United Kingdom".ToLowerTrim());

                var createNewAddress = true;
                Address existingAddress = null;
                var newHomeSchool = new MaintainHomeSchool();
                // The type code string is passed unchanged to CreateNew before any field is set on
                // HomeSchool.
                newHomeSchool.CreateNew("SCH:OTHR");

                newHomeSchool.HomeSchool.Name = schoolHistory.Name;

                // A school without a postcode gets no site or address at all. Only the name is
                // saved.
                if (schoolHistory.Postcode.IsNotNullOrWhiteSpace())
                {
                    // Only the postcode is used for the search. Building number, name and street
                    // are passed as empty, and the exact field checks happen in the loop below.
                    var addresses = new MaintainAddressInformation().FindMatchingAddresses
                    (
                        schoolHistory.Postcode,
                        "" /*buildingNumber*/ ,
                        "" /*buildingName*/ ,
                        "" /*street*/ ,
                        null /*countyCountry*/,
                        false
                    );
                    if (addresses.Count > 0)
                    {
                        foreach (Address address in addresses)
                        {
                            // An address is reused only when it has the same postcode, every other
                            // listed field is blank, and its country matches United Kingdom. The
                            // first such address found wins.
                            if ((address.Apartment ?? "").ToLowerTrim() == string.Empty &&
                                (address.Postcode ?? "").ToLowerTrim() == schoolHistory.Postcode.ToLowerTrim() &&
                                (address.Street ?? "").ToLowerTrim() == string.Empty &&
                                (address.HouseNumber ?? "").ToLowerTrim() == string.Empty &&
                                (address.HouseName ?? "").ToLowerTrim() == string.Empty &&
                                (address.Town ?? "").ToLowerTrim() == string.Empty &&
                                (address.PostTown ?? "").ToLowerTrim() == string.Empty &&
                                (address.Country?.Description ?? "").ToLowerTrim() == country?.Description.ToLowerTrim())
                            {
                                createNewAddress = false;
                                existingAddress = address;
                                break;
                            }
                        }
                    }

                    // -1 marks the site as new, and Rank 1 makes it the only ranked site of the
                    // new school.
                    var siteSchool = new SchoolSite
                    {
                        State = SchoolSiteState.New,
                        ID = -1,
                        Rank = 1,
                        SiteName = schoolHistory.Name,
                    };

                    if (createNewAddress)
                    {
                        siteSchool.SiteAddress = new Address
                        {
                            Postcode = schoolHistory.Postcode,
                            Country = country
                        };
                    }
                    else
                    {
                        siteSchool.SiteAddress = existingAddress;
                    }

                    newHomeSchool.HomeSchool.SchoolSites.Add(siteSchool);
                }

                // Validate runs before Save, so an invalid school is never written. Its messages
                // are joined into one warning.
                var validationErrors = newHomeSchool.Validate();
                if (validationErrors.Count > 0)
                {
                    var messages = validationErrors.Cast<ValidationError>().Select(x => x.Message);
                    Warnings.Add(
                        new SyncMessage(
                            $"{type} School Histories: Cannot create a new school with validation messages: '{string.Join(", ", messages)}'",
                            AnalyticCategories.SchoolHistories, AnalyticTypes.ValidationError));
                    return false;
                }

                // The return value of Save is not checked. Success is reported unless Save throws.
                newHomeSchool.Save();
                Debugs.Add($"{type} School Histories: School with name '{schoolHistory.Name}' created successfully");
            }
            catch (Exception ex)
            {
                Errors.Add(new Error(
                    $"{type} School Histories: Exception occurs while trying to create a new school with name '{schoolHistory.Name}'",
                    AnalyticCategories.SchoolHistories, AnalyticTypes.ProgrammingError, ex));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Merges telephones whose numbers match after lower-casing and trimming spaces. The sort
        /// puts primary numbers first, then main ones, so the first copy kept is the most
        /// significant one. Null entries are dropped.
        /// </summary>
        public List<SimsTelephone> RemoveDuplicatePhones(List<SimsTelephone> telephones)
        {
            var resultTelephones = new List<SimsTelephone>();
            // Null entries are dropped first. OrderByDescending is stable, so phones with equal
            // flags keep their input order.
            telephones = telephones.Where(x => x != null)
                .OrderByDescending(x => x.Primary.ToBoolean()).ThenByDescending(x => x.Main.ToBoolean()).ToList();
            foreach (var telephone in telephones)
            {
                // Example: "01234 567890" and "01234567890" count as the same number, and only the
                // first one after sorting is kept.
                var existingTelephone =
                    resultTelephones.FirstOrDefault(t => t.Number.ToLowerTrimSpaces() == telephone.Number.ToLowerTrimSpaces());
                if (existingTelephone != null)
                {
                    // When copies of the same number disagree on Main, the kept copy becomes main.
                    // Because of the sort it can only have been false if every later copy was also
                    // non-primary.
                    if (existingTelephone.Main.ToBoolean() != telephone.Main.ToBoolean())
                    {
                        // This changes the caller's phone object, because the kept copies are the
                        // same instances as the input ones.
                        existingTelephone.Main = true;
                    }
                }
                else
                {
                    resultTelephones.Add(telephone);
                }
            }

            // The Primary flag is never merged. A kept copy keeps whatever Primary value it had.
            return resultTelephones;
        }
    }
}
