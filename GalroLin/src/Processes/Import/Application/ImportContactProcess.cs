/*
 * Writes one imported parent record into the SIMS contact model, either as a brand-new person
 * through CreateContact or onto an existing person through UpdateContact. Both paths build an
 * EditContact, bind it to a relation for the applicant, run SyncContactFields, then call Valid and
 * Save. Only after a successful save are the person id and home address id written back through
 * UpdateSimsId. SyncContactFields copies personal details only for new contacts or main-profile
 * records, but always syncs the address and the relation-level flags. Lookup misses become
 * warnings that leave the field untouched, and exceptions are caught, logged to Errors and
 * returned as Fail.
 */
using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using GalroLin.Processes.Common;
using Common.Extensions;
using Common.Helpers;
using SIMS.Entities;
using SIMS.Entities.Admissions;
using SIMS.Processes;
using System;
using System.Collections.Generic;
using System.Linq;
using UDFValue = SIMS.Entities.UDFValue;
using Address = SIMS.Entities.Address;
using static Common.Helpers.SyncFieldsHelpers;
using ContactCache = SIMS.Entities.ContactCache;
using LookupCache = SIMS.Entities.LookupCache;
using Person = SIMS.Entities.Person;
using StudentCache = SIMS.Entities.StudentCache;

namespace GalroLin.Processes.Import.Application
{
    /// <summary>
    /// Each public method returns Success or Fail and records what happened in the Info, Debugs,
    /// Warnings, Errors and Successes lists, which the caller reads afterwards.
    /// </summary>
    public class ImportContactProcess : BaseImportProcess
    {
        public ImportContactProcess(List<SyncField> syncFields) : base(false)
        {
            // Kept for SyncUdfs, which imports UDF values only when this list holds an entry with
            // Field.Udf.
            SyncFields = syncFields;
        }

        /// <summary>
        /// Creates a new SIMS person as a contact. With isApplication the relation becomes an
        /// ApplicationRelation whose ContextId is applicantPersonId, and Is_Applicant is set.
        /// Otherwise the student contact relation made by CreateNewStudentContact is kept. Passing
        /// true as isNewContact makes SyncContactFields copy every personal field whatever
        /// IsMainProfile says.
        /// </summary>
        public SyncResult CreateContact(Parent contact, int applicantPersonId, bool isApplication = false)
        {
            try
            {
                // A skipped contact still returns Success, so the caller treats it like an import
                // that worked.
                if (contact.SyncType == ContactSyncType.SkipContact)
                {
                    Info.Add($"Skip Contact '{contact.FullName}'");
                    Debugs.Add($"Skip Contact '{contact.FullName}': ({contact})");

                    return Success();
                }

                Info.Add($"Create New Contact: ({contact})");

                // Add and CreateNewStudentContact must run before any sync step, because every
                // Sync method writes into editContact.Contact and its ContactRelation.
                var editContact = new EditContact();
                editContact.Add();
                editContact.CreateNewStudentContact();

                if (isApplication)
                {
                    editContact.SetStudentContact(new ApplicationRelation { ContextId = applicantPersonId });
                    editContact.Is_Applicant = true;
                }

                SyncContactFields(contact, editContact, applicantPersonId, true);

                // If Valid() passes but Save() returns false, the failure is logged and Fail is
                // returned.
                if (editContact.Valid())
                {
                    if (editContact.Save())
                    {
                        // The id is read only after Save. Before that a new person can still carry
                        // -1 as its id, which is the case SyncEmail checks for.
                        var personId = editContact.Contact.ID;
                        // The write-backs happen only on a successful save, so a failed record
                        // never gets SIMS ids recorded against its GalroLinId.
                        UpdateSimsId(contact.GalroLinId, personId, UpdateSimsIdType.Parent);
                        UpdateContactAddressSimsId(contact, editContact);
                    }
                    else
                    {
                        // Save failed after validation passed. The summary error comes first, and
                        // AddErrorMessages then adds the EditContact's own messages beneath it.
                        Errors.Add(new Common.Error($"Create Contact: Could not save data for Contact '{contact.FullName}'",
                            AnalyticCategories.CreateContact, AnalyticTypes.SimsError));
                        AddErrorMessages(editContact);
                        return Fail();
                    }
                }
                else
                {
                    // Validation failed, so Save is never attempted and nothing is written back.
                    Errors.Add(new Common.Error($"Create Contact: Could not save data for Contact '{contact.FullName}' due to following validation:",
                        AnalyticCategories.CreateContact, AnalyticTypes.ValidationError));
                    AddErrorMessages(editContact);
                    return Fail();
                }

                Successes.Add($"Create Contact: Import data for Contact '{contact.FullName}' successfully");

                return Success();
            }
            catch (Exception ex)
            {
                // This also catches failures in UpdateSimsId after a successful save. The method
                // then returns Fail even though the person was already stored.
                Errors.Add(new Common.Error($"Create Contact: Exception occurs while creating Contact '{contact.FullName}' with error message '{ex.Message}'",
                    AnalyticCategories.CreateContact, AnalyticTypes.ProgrammingError, ex));

                return Fail();
            }
        }

        /// <summary>
        /// Updates an existing SIMS person by contactId. Under ImportNewContact it makes that
        /// person a contact of this applicant. SkipContact returns early, and any other sync type
        /// goes on without an info line.
        /// </summary>
        public SyncResult UpdateContact(Parent contact, int applicantPersonId, int contactId, IContactRelations contactRelations, bool isApplication = false)
        {
            try
            {
                if (contact.SyncType == ContactSyncType.ImportNewContact) // "ImportNewContact" is the default value
                {
                    Info.Add($"Create New Contact from Existing SIMS Person '{contact.FullName}': ({contact})");
                }
                else if (contact.SyncType == ContactSyncType.UpdateExistingContact)
                {
                    Info.Add($"Update Existing Contact with SIMS Person '{contact.FullName}': ({contact})");
                }
                else if (contact.SyncType == ContactSyncType.SkipContact)
                {
                    Info.Add($"Skip Contact '{contact.FullName}'");
                    Debugs.Add($"Skip Contact '{contact.FullName}': ({contact})");

                    return Success();
                }

                // Is_Applicant is false here even when isApplication is true. Only CreateContact
                // marks a contact as applicant.
                var editContact = new EditContact
                {
                    Is_Applicant = false
                };

                // Loading gets its own try so that a failed retrieval is logged as a SimsError
                // naming contactId, instead of the generic ProgrammingError of the outer catch.
                try
                {
                    editContact.Add();
                    editContact.Populate(new PersonID(contactId));
                }
                catch (Exception ex)
                {
                    Errors.Add(new Common.Error($"Update Contact: Exception occurs while trying to retrieve data for Contact '{contact.FullName}' (SIMS ID '{contactId}') with error message '{ex.Message}'",
                        AnalyticCategories.UpdateContact, AnalyticTypes.SimsError, ex));
                    return Fail();
                }

                // A null Contact or an ID of -1 after Populate is taken to mean the person is
                // missing or deleted. The method stops before any field is touched.
                if (editContact.Contact == null || editContact.Contact?.ID == -1)
                {
                    Errors.Add(new Common.Error($"Update Contact: Could not retrieve data for Contact '{contact.FullName}' (SIMS ID '{contactId}'), the contact could not be found or has been deleted in SIMS",
                        AnalyticCategories.UpdateContact, AnalyticTypes.ObjectNotFoundOrDeleted));
                    return Fail();
                }

                // Takes the last relation whose contact person is contactId. For example, with two
                // relations for person 42, the later one is reused. If contactRelations is null or
                // nothing matches, one of the fallbacks below builds a fresh relation for
                // applicantPersonId.
                var currentContactRelation = contactRelations?.Value
                                                              .Cast<IContactRelation>()
                                                              .LastOrDefault(x => x.ContactPerson?.PersonID == contactId);

                if (currentContactRelation != null)
                {
                    editContact.SetStudentContact(currentContactRelation);
                }
                else if (isApplication)
                {
                    editContact.SetStudentContact(new ApplicationRelation { ContextId = applicantPersonId });
                }
                else
                {
                    editContact.SetStudentContact(new StudentContact { ContextId = applicantPersonId });
                }

                // Passing false as isNewContact means personal fields are overwritten only when
                // the record is a main profile. Address and relation fields are still synced.
                SyncContactFields(contact, editContact, applicantPersonId, false);

                if (editContact.Valid())
                {
                    if (editContact.Save())
                    {
                        var personId = editContact.Contact.ID;
                        UpdateSimsId(contact.GalroLinId, personId, UpdateSimsIdType.Parent);
                        UpdateContactAddressSimsId(contact, editContact);
                    }
                    else
                    {
                        Errors.Add(new Common.Error($"Update Contact: Could not save data for Contact '{contact.FullName}'",
                            AnalyticCategories.UpdateContact, AnalyticTypes.SimsError));
                        AddErrorMessages(editContact);
                        return Fail();
                    }
                }
                else
                {
                    Errors.Add(new Common.Error($"Update Contact: Could not save data for Contact '{contact.FullName}' due to following validation:",
                        AnalyticCategories.UpdateContact, AnalyticTypes.ValidationError));
                    AddErrorMessages(editContact);
                    return Fail();
                }

                Successes.Add($"Update Contact: Import data for Contact '{contact.FullName}' successfully");

                return Success();
            }
            catch (Exception ex)
            {
                Errors.Add(new Common.Error($"Update Contact: Exception occurs while updating data for Contact '{contact.FullName}' with error message '{ex.Message}'",
                    AnalyticCategories.UpdateContact, AnalyticTypes.ProgrammingError, ex));

                return Fail();
            }
        }

        /// <summary>
        /// Finds the relationship entry on the contact whose ID equals applicantPersonId and copies
        /// its CopyBills flag onto the current ContactRelation. If there are no relationships or
        /// none match, CopyBills is left as it is.
        /// </summary>
        private void SyncCopyBills(AbstractContactProcess editContact, int applicantPersonId)
        {
            var contact = editContact.Contact?.Relationships?.Value.Cast<StudentRelationshipExt>().FirstOrDefault(x => x.ID == applicantPersonId);
            if (contact == null)
            {
                return;
            }

            editContact.Contact.ContactRelation.CopyBills = contact.CopyBills;
        }

        /// <summary>
        /// Writes back the id of the last home ("H") address on the contact. SyncAddress marks a
        /// replaced home address ended or deleted but does not remove it, and appends the new one
        /// after it.
        /// </summary>
        private void UpdateContactAddressSimsId(Parent contact, AbstractContactProcess editContact)
        {
            // Called only after Save succeeds. If the contact has no home address, nothing is
            // written back.
            var address = editContact.Contact.ContResidencys.Cast<PersonAddress>().ToList().LastOrDefault(x => x.AddressType?.Code == "H");
            if (address != null) 
            {
                UpdateSimsId(contact.GalroLinId, address.ID, UpdateSimsIdType.ParentAddress);
            }
        }

        /// <summary>
        /// Two groups of steps. The personal group (name, lookups, phones, email, UDFs, photo) runs
        /// only for new contacts or when IsMainProfile is true, so a secondary record cannot
        /// overwrite another profile's details. The address and relation group runs on every call.
        /// SyncCopyBills runs first in the personal group, before any relation field is set.
        /// </summary>
        private void SyncContactFields(Parent contact, AbstractContactProcess editContact, int applicantPersonId, bool isNewContact)
        {
            if (contact.IsMainProfile.ToBoolean() || isNewContact)
            {
                SyncCopyBills(editContact, applicantPersonId);
                SyncName(contact, editContact);
                SyncGender(contact, editContact);
                SyncTitle(contact, editContact);
                SyncPhone(contact, editContact);
                SyncEmail(contact, editContact);
                SyncSalutation(contact, editContact);
                SyncAddressee(contact, editContact);
                SyncOccupation(contact, editContact);
                SyncJobTitle(contact, editContact);
                SyncPlaceOfWork(contact, editContact);
                SyncNiNumber(contact, editContact);
                SyncBirthday(contact, editContact);
                SyncFirstLanguage(contact, editContact);
                SyncPhoto(contact, editContact.Contact.PhotoAttribute);
                SyncUdfs(contact, editContact);
            }

            // SyncAddress runs before SyncRelation. Both act on the same editContact, and the
            // relation's ContextId is set in SyncRelation whatever the address outcome.
            SyncAddress(contact, editContact);
            SyncRelation(contact, editContact, applicantPersonId);
            SyncPupilReport(contact, editContact);
            SyncTranslatorRequired(contact, editContact);
            SyncPriority(contact, editContact);
            SyncLegalParentalResponsibility(contact, editContact);
            SyncCorrespondence(contact, editContact);
            SyncCourtOrder(contact, editContact);
            SyncInTouchCommunication(contact, editContact);
        }

        private void SyncUdfs(Parent contact, AbstractContactProcess editContact)
        {
            // Two gates. UDFs must be among the configured SyncFields, and the incoming contact
            // must carry at least one UDF.
            var hasUdfs = SyncFields.Any(x => x.Code == Field.Udf) && !contact.Udfs.IsEmpty();
            if (!hasUdfs)
            {
                return;
            }

            // Builds the set of UDF values that can be matched. Only fields on the person root
            // entity type whose sole sub-entity type is the contact sub-type qualify.
            var contactUdfValues = editContact.Contact.UDFValues.Cast<UDFValue>().ToList();
            var contactUdfValuesWithoutSubEntument = new List<UDFValue>();

            foreach (var udfValue in contactUdfValues)
            {
                if (udfValue.Field.RootEntityType.RootEntityTypeID == UdfProcess.RootPersonType.RootEntityTypeID)
                {
                    var subEntityTypes = udfValue.Field.FieldSubEntityTypes.Cast<UDFFieldSubEntityType>().ToList();
                    if (subEntityTypes.Count == 1)
                    {
                        // Since the list holds exactly one entry, finding no other sub-type means
                        // that entry is the contact sub-type.
                        var hasOtherSubEntument = subEntityTypes.Any(u => u.SubEntityType.SubEntityTypeID != UdfProcess.SubContactType.SubEntityTypeID);
                        if (!hasOtherSubEntument)
                        {
                            contactUdfValuesWithoutSubEntument.Add(udfValue);
                        }
                    }
                }
            }

            // UDFs with a null Value are dropped, so the import never clears an existing SIMS UDF
            // value.
            var contactUdfs = contact.Udfs.Where(u => u.Value != null).ToList();
            if (contactUdfs.IsEmpty())
            {
                return;
            }

            foreach (var contactUdf in contactUdfs)
            {
                // Matches on the SIMS field id as a string, for example FieldID 17 against
                // SimsUdfId "17".
                var udfValue = contactUdfValuesWithoutSubEntument.FirstOrDefault(u => u.Field.FieldID.ToString() == contactUdf.SimsUdfId);
                // An id that UdfProcess.SimsUdfs knows, but that is not among the contact-only
                // values above, is skipped silently. Only ids unknown to both produce a warning.
                if (udfValue == null && UdfProcess.SimsUdfs.Any(u => u.Id == contactUdf.SimsUdfId))
                {
                    continue;
                }

                if (udfValue == null)
                {
                    Warnings.Add(new SyncMessage($"Contact UDF: Cannot find Contact UDF '{contactUdf.SimsUdfId}' with description '{contactUdf.Description}', the UDF could not be found or has been deleted in SIMS",
                                AnalyticCategories.Udfs, AnalyticTypes.ObjectNotFoundOrDeleted));
                    continue;
                }

                UpdateUdfValue(udfValue, contactUdf);
            }
        }

        private void SyncFirstLanguage(Parent contact, AbstractContactProcess editContact)
        {
            if (contact.FirstLanguage.IsNullOrWhiteSpace())
            {
                return;
            }

            // The description match is done through ToLowerTrim on both sides, and entries with a
            // null description are ignored. A miss leaves FirstLanguage unchanged.
            var contactHomeLanguages = SIMS.Entities.ContactCache.ContactHomeLanguages.Cast<ContactHomeLanguage>().ToList();
            var language = contactHomeLanguages.FirstOrDefault(x => x?.Description != null &&
                                                                    x.Description.ToLowerTrim() == contact.FirstLanguage.ToLowerTrim());
            if (language == null)
            {
                Warnings.Add(new SyncMessage($"Contact First Language: '{contact.FirstLanguage}' not found in SIMS. " +
                    $"This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.",
                    AnalyticCategories.FirstLanguage, AnalyticTypes.LookupError));
                return;
            }

            editContact.Contact.FirstLanguage = language;
        }

        protected void SyncBirthday(Parent contact, AbstractContactProcess editContact)
        {
            // A null date and DateTime.MinValue both mean no birthday was supplied, so the
            // existing DateOfBirth is kept.
            if (contact.Birthday == null || contact.Birthday == DateTime.MinValue)
            {
                return;
            }

            editContact.Contact.DateOfBirth = contact.Birthday.Value;
        }

        private void SyncNiNumber(Parent contact, AbstractContactProcess editContact)
        {
            if (contact.NiNumber.IsNullOrWhiteSpace())
            {
                return;
            }

            // A badly formed number is reported and not applied at all.
            if (!contact.NiNumber.IsValidNiNumber())
            {
                Warnings.Add(new SyncMessage($"Contact National Insurance Number: '{contact.NiNumber}' is not valid", 
                            AnalyticCategories.NiNumber, AnalyticTypes.ValidationError));
                return;
            }

            // The new number is set on the contact before validateContact runs, so the check sees
            // it. If the check fails, the previous value is put back. For example, an existing
            // "AB123456C" survives an incoming number already held by someone else.
            var currentNiNumber = editContact.Contact.NINumber;
            editContact.Contact.NINumber = contact.NiNumber;
            if (!editContact.validateContact())
            {
                Warnings.Add(new SyncMessage($"Contact National Insurance Number: NI Number '{contact.NiNumber}' of contact '{contact.Forename} {contact.Surname}' already exist for another person and will not be imported", 
                            AnalyticCategories.NiNumber, AnalyticTypes.ValidationError));
                editContact.Contact.NINumber = currentNiNumber;
                return;
            }
        }

        private void SyncPlaceOfWork(Parent contact, AbstractContactProcess editContact)
        {
            if (contact.PlaceOfWork.IsNullOrWhiteSpace())
            {
                return;
            }

            var placeOfWork = contact.PlaceOfWork;
            // Cut to 60 characters. A 75-character value keeps only its first 60.
            if (contact.PlaceOfWork.Length > 60)
            {
                placeOfWork = contact.PlaceOfWork.Substring(startIndex: 0, length: 60);
            }
            editContact.Contact.WorkPlace = placeOfWork;
        }

        private void SyncJobTitle(Parent contact, AbstractContactProcess editContact)
        {
            if (contact.JobTitle.IsNullOrWhiteSpace())
            {
                return;
            }

            var jobTitle = contact.JobTitle;
            // Cut to 30 characters, the same way as the place of work above.
            if (contact.JobTitle.Length > 30)
            {
                jobTitle = contact.JobTitle.Substring(startIndex: 0, length: 30);
            }
            editContact.Contact.JobTitle = jobTitle;
        }

        private void SyncOccupation(Parent contact, AbstractContactProcess editContact)
        {
            if (contact.Occupation.IsNullOrWhiteSpace())
            {
                return;
            }

            var occupations = ContactCache.Occupations.Cast<Occupation>().ToList();
            // Compared through ToLowerTrim, skipping entries without a description. An unknown
            // occupation leaves the current one in place.
            var occupation = occupations.FirstOrDefault(x => x?.Description != null &&
                                                             x.Description.ToLowerTrim() == contact.Occupation.ToLowerTrim());
            if (occupation == null)
            {
                Warnings.Add(new SyncMessage($"Contact Occupation: '{contact.Occupation}' not found in SIMS. " + 
                    $"This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.",
                    AnalyticCategories.Occupation, AnalyticTypes.LookupError));
                return;
            }

            editContact.Contact.Occupation = occupation;
        }

        /// <summary>
        /// Needs both Title and Surname. Otherwise Addressee is left unchanged. Uses the raw
        /// incoming strings, not the looked-up SIMS Title.
        /// </summary>
        private void SyncAddressee(Parent contact, AbstractContactProcess editContact)
        {
            var title = contact.Title ?? string.Empty;
            var surname = contact.Surname ?? string.Empty;
            var forename = contact.Forename ?? string.Empty;
            var addressee = string.Empty;

            // Any addressee format other than TitleAndSurname adds the forename initial.
            var forenameInitial = StudentCache.ContactAddresseeFormat != ContactAddresseeFormat.TitleAndSurname;
            if (title != string.Empty && surname != string.Empty)
            {
                var forenameFinal = string.Empty;

                if (forename.Trim() != string.Empty && forenameInitial)
                {
                    forenameFinal = forename[0].ToString() + " ";
                }

                // Example: Title "Mrs", Forename "Anne", Surname "Smith" gives "Mrs A Smith".
                // Under TitleAndSurname, or with a blank forename, it gives "Mrs Smith".
                addressee = title + " " + forenameFinal + surname;
            }

            if (addressee != string.Empty)
            {
                editContact.Contact.Addressee = addressee;
            }
        }

        /// <summary>
        /// Builds the salutation as title plus surname, for example "Mr" and "Jones" give "Mr
        /// Jones". It is set only when both are present, so a partial name never blanks the
        /// existing salutation.
        /// </summary>
        private void SyncSalutation(Parent contact, AbstractContactProcess editContact)
        {
            var title = contact.Title ?? string.Empty;
            var surname = contact.Surname ?? string.Empty;
            var salutation = string.Empty;
            if (title != string.Empty && surname != string.Empty)
            {
                salutation = title + " " + surname;
            }

            if (salutation != string.Empty)
            {
                editContact.Contact.Salutation = salutation;
            }
        }

        private void SyncInTouchCommunication(Parent contact, AbstractContactProcess editContact)
        {
            // A null flag means not supplied, and the existing relation value is kept.
            if (!contact.InTouchCommunication.HasValue)
            {
                return;
            }

            editContact.Contact.ContactRelation.ElectronicCommunicationAttribute.Value = contact.InTouchCommunication.Value;
        }

        /// <summary>
        /// Each name part is copied only when non-blank, so the import can fill or replace a name
        /// but never clear one.
        /// </summary>
        private void SyncName(Parent contact, AbstractContactProcess editContact)
        {
            if (contact.Forename.IsNotNullOrWhiteSpace())
            {
                editContact.Contact.Forename = contact.Forename;
            }

            if (contact.Surname.IsNotNullOrWhiteSpace())
            {
                editContact.Contact.Surname = contact.Surname;
            }

            if (contact.MiddleName.IsNotNullOrWhiteSpace())
            {
                editContact.Contact.MiddleName = contact.MiddleName;
            }
        }

        private void SyncGender(Parent contact, AbstractContactProcess editContact)
        {
            if (contact.Gender.IsNullOrWhiteSpace())
            {
                return;
            }

            var genders = LookupCache.Genders.Cast<Gender>().ToList();
            // Matched by description through ToLowerTrim on both sides. An unknown gender is
            // warned about and leaves Gender untouched.
            var gender = genders.FirstOrDefault(x => x.Description.ToLowerTrim() == contact.Gender.ToLowerTrim());
            if (gender == null)
            {
                Warnings.Add(new SyncMessage($"Contact Gender: Gender '{contact.Gender}' not found in SIMS. " +
                    $"This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.",
                    AnalyticCategories.Gender, AnalyticTypes.LookupError));
                return;
            }

            editContact.Contact.Gender = gender;
        }

        private void SyncTitle(Parent contact, AbstractContactProcess editContact)
        {
            if (contact.Title.IsNullOrWhiteSpace())
            {
                return;
            }

            var titles = LookupCache.Titles.Cast<Title>().ToList();
            // Looks up the SIMS Title entity. This is separate from the raw title string used to
            // build Salutation and Addressee.
            var title = titles.FirstOrDefault(x => x.Description.ToLowerTrim() == contact.Title.ToLowerTrim());
            if (title == null)
            {
                Warnings.Add(new SyncMessage($"Contact Title: Title '{contact.Title}' not found in SIMS. " +
                    $"This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.",
                    AnalyticCategories.Title, AnalyticTypes.LookupError));
                return;
            }

            editContact.Contact.Title = title;
        }

        private void SyncRelation(Parent contact, AbstractContactProcess editContact, int applicantPersonId)
        {
            // The relation type is matched on description through ToLowerTrim against
            // contact.Relationship.
            var relationTypes = LookupCache.GetRelationTypes().Cast<RelationType>().ToList();
            var relation = relationTypes.FirstOrDefault(x => x.Description.ToLowerTrim() == contact.Relationship.ToLowerTrim());

            // Assign ContextId for new added column CONTEXT_ID
            editContact.Contact.ContactRelation.ContextIdAttribute.Value = applicantPersonId;
            if (relation == null)
            {
                Warnings.Add(new SyncMessage($"Contact Relation: " +
                        $"Relation type '{contact.Relationship}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. " +
                        $"Please confirm with your Data Manager before contacting Pelvania. System will set to 'Other Contact' value", 
                        AnalyticCategories.Relationship, AnalyticTypes.LookupError));
                // Falls back to the exact description "Other Contact". If no entry has that
                // description, FirstOrDefault yields null and RelationType is set to null.
                relation = relationTypes.FirstOrDefault(x => x.Description == "Other Contact");
                editContact.Contact.ContactRelation.RelationType = relation;
                return;
            }

            editContact.Contact.ContactRelation.RelationType = relation;
        }

        private void SyncPupilReport(Parent contact, AbstractContactProcess editContact)
        {
            if (!contact.PupilReport.HasValue)
            {
                return;
            }

            editContact.Contact.ContactRelation.PupilReport = contact.PupilReport.Value;
        }

        private void SyncTranslatorRequired(Parent contact, AbstractContactProcess editContact)
        {
            if (!contact.TranslatorRequired.HasValue)
            {
                return;
            }

            editContact.Contact.Translator = contact.TranslatorRequired.Value;
        }

        private void SyncPriority(Parent contact, AbstractContactProcess editContact)
        {
            // The priority source is cleared first. A missing or out-of-range priority therefore
            // leaves the source empty while Priority keeps its previous value.
            editContact.Contact.ContactRelation.ContactPrioritySourceAttribute.Value = (SIMS.Entities.IIDCodeDescriptionEntity)null;
            if (!contact.Priority.HasValue)
            {
                return;
            }

            // The range 1 to 10 is inclusive. For example, 0 or 11 is warned about and not
            // applied.
            if (contact.Priority.Value < 1 || contact.Priority.Value > 10)
            {
                Warnings.Add(new SyncMessage($"Contact Priority: Value must be between 1 and 10, the provided value is '{contact.Priority}'", 
                    AnalyticCategories.Priority, AnalyticTypes.ValidationError));
                return;
            }

            var contactPrioritySources = LookupCache.GetContactPrioritySources().Cast<ContactPrioritySource>().ToList();
            ContactPrioritySource contactPrioritySource = null;
            if (contact.PrioritySource.IsNotNullOrWhiteSpace())
            {
                contactPrioritySource = contactPrioritySources.FirstOrDefault(x => x?.Description != null &&
                                                                                   x.Description.ToLowerTrim() == contact.PrioritySource.ToLowerTrim());
            }

            // An unknown or blank source goes only to Debugs, not Warnings. The default "Provided
            // by the parent" is used instead, and if that description is absent too, the source
            // stays null.
            if (contactPrioritySource == null)
            {
                Debugs.Add($"Contact Priority Source: '{contact.PrioritySource}' not found in SIMS. " +
                    $"This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania. " +
                    $"System will set default priority source as 'Provided by the parent'");
                contactPrioritySource = contactPrioritySources.FirstOrDefault(x => x.Description == "Provided by the parent");
            }

            editContact.Contact.ContactRelation.ContactPrioritySourceAttribute.Value = contactPrioritySource;
            editContact.Contact.ContactRelation.Priority = contact.Priority.Value;
        }

        private void SyncLegalParentalResponsibility(Parent contact, AbstractContactProcess editContact)
        {
            if (!contact.LegalParentalResponsibility.HasValue)
            {
                return;
            }

            editContact.Contact.ContactRelation.ParentalResponsibility = contact.LegalParentalResponsibility.Value;
        }

        private void SyncCorrespondence(Parent contact, AbstractContactProcess editContact)
        {
            if (!contact.Correspondence.HasValue)
            {
                return;
            }

            editContact.Contact.ContactRelation.Correspondence = contact.Correspondence.Value;
        }

        private void SyncCourtOrder(Parent contact, AbstractContactProcess editContact)
        {
            if (!contact.CourtOrder.HasValue)
            {
                return;
            }

            editContact.Contact.ContactRelation.LegalOrder = contact.CourtOrder.Value;
        }

        /// <summary>
        /// Builds a new home address for the contact, or reuses a matching existing SIMS address.
        /// It closes or deletes the current home address and attaches cohabitees, then appends the
        /// result to ContResidencys. Any early return leaves the contact's addresses exactly as
        /// they were.
        /// </summary>
        private void SyncAddress(Parent contact, AbstractContactProcess editContact)
        {
            var addresses = editContact.Contact.ContResidencys.Cast<PersonAddress>().ToList();

            // Only the first home ("H") address is compared and later closed. Any other home
            // entries are left alone.
            var currentAddress = addresses.FirstOrDefault(x => x.AddressType?.Code == "H");

            var maintainAddress = new MaintainAddressInformation();

            var addressType = (AddressType)PersonCache.AddressTypes.ItemByCode("H");

            PersonAddress address;
            Address matchedAddress = null;
            // Stays true when no existing SIMS address matches. In that case a new address is
            // created. When it is false, the matched address is reused.
            var sendLetterHome = true;

            var postCode = contact.Postcode?.Trim() ?? "";
            var houseName = contact.HouseName?.Trim() ?? "";
            var street = contact.Street?.Trim() ?? "";
            var postTown = contact.PostTown?.Trim() ?? "";
            var district = contact.District?.Trim() ?? "";
            var apartment = contact.Apartment?.Trim() ?? "";
            var county = contact.County?.Trim() ?? "";
            var country = contact.Country?.Trim() ?? "";
            // A blank country defaults to "United Kingdom" before both the address match and the
            // country lookup.
            if (country.IsNullOrWhiteSpace())
            {
                country = "United Kingdom";
            }

            // District, county and country alone are not enough. At least one of postcode, street,
            // post town, apartment or house name must be present.
            if (postCode.IsNullOrWhiteSpace() && street.IsNullOrWhiteSpace() && 
                postTown.IsNullOrWhiteSpace() && apartment.IsNullOrWhiteSpace() && houseName.IsNullOrWhiteSpace())
            {
                return;
            }

            try
            {
                // The search uses postcode, street and post town. The loop below then checks
                // apartment, postcode, street, house and country; post town is not part of that
                // final check.
                var foundAddresses = maintainAddress.FindMatchingAddresses(postCode, string.Empty, street, postTown, null, false);
                if (foundAddresses.Count > 0)
                {
                    foreach (Address add in foundAddresses)
                    {
                        // The house part matches with or without a space. For example, HouseNumber
                        // "12" and HouseName "Rose Cottage" match the input "12 Rose Cottage" or
                        // "12Rose Cottage".
                        if ((add.Apartment ?? "").ToLowerTrim() == apartment.ToLowerTrim() &&
                            (add.Postcode ?? "").ToLowerTrim() == postCode.ToLowerTrim() &&
                            (add.Street ?? "").ToLowerTrim() == street.ToLowerTrim() &&
                            ((add.HouseNumber + add.HouseName).ToLowerTrim() == houseName.ToLowerTrim() ||
                             (add.HouseNumber + " " + add.HouseName).ToLowerTrim() == houseName.ToLowerTrim()) &&
                            (add.Country?.Description ?? "").ToLowerTrim() == country.ToLowerTrim())
                        {
                            sendLetterHome = false;
                            matchedAddress = add;

                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed search aborts the whole address sync, and the current home address is
                // left open.
                Errors.Add(new Common.Error($"Contact Address: Exception occurs while searching for existing address", 
                    AnalyticCategories.Address, AnalyticTypes.ProgrammingError, ex));
                return;
            }

            var countries = LookupCache.Countries.Cast<Country>().ToList();
            var selectedCountry = countries.FirstOrDefault(x => x.Description.ToLowerTrim() == country.ToLowerTrim());
            // This check comes before the current address is ended, so an unknown country keeps
            // the old address unchanged.
            if (selectedCountry == null)
            {
                Warnings.Add(new SyncMessage($"Contact Address: Country '{country}' not found in SIMS. " +
                    $"This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.",
                    AnalyticCategories.Address, AnalyticTypes.LookupError));
                return;
            }

            if (sendLetterHome)
            {
                // The combined house string is split back into number and name for the new record.
                Extensions.SplitHouseNumberAndName(houseName, out var houseNumber, out var houseNameOnly);

                address = new PersonAddress
                {
                    Country = selectedCountry,
                    Postcode = postCode,
                    Street = street,
                    PostTown = postTown,
                    District = district,
                    County = county,
                    Town = postTown,
                    Apartment = apartment,
                    HouseName = houseNameOnly,
                    HouseNumber = houseNumber,
                    AddressState = AddressState.Created,
                    Person = new Person(editContact.Contact.ID)
                };
            }
            else
            {
                address = new PersonAddress();
                // The matched address is copied into a new PersonAddress and marked Matched, tying
                // this person to the existing address.
                address.Assign(matchedAddress);
                address.AddressState = AddressState.Matched;
                address.Person = new Person(editContact.Contact.ID);
            }

            address.AddressType = addressType;
            address.StartDate = DateTime.Now;

            // The unchanged check below returns before the current address is altered. The address
            // built above is then simply discarded.
            if (currentAddress != null)
            {
                // Address is unchanged skip
                if ((currentAddress.Apartment ?? "").ToLowerTrim() == apartment.ToLowerTrim() &&
                    (currentAddress.Postcode ?? "").ToLowerTrim() == postCode.ToLowerTrim() &&
                    (currentAddress.Street ?? "").ToLowerTrim() == street.ToLowerTrim() &&
                    ((currentAddress.HouseNumber + currentAddress.HouseName).ToLowerTrim() == houseName.ToLowerTrim() ||
                     (currentAddress.HouseNumber + " " + currentAddress.HouseName).ToLowerTrim() == houseName.ToLowerTrim()) &&
                    (currentAddress.Country?.Description ?? "").ToLowerTrim() == country.ToLowerTrim())
                {
                    return;
                }

                // An address that started before today gets yesterday as its end date. One that
                // started today cannot end yesterday, so it is marked Deleted instead.
                if (currentAddress.StartDate.Date < DateTime.Now.Date)
                {
                    currentAddress.EndDate = DateTime.Now.Date.AddDays(-1);
                }
                else
                {
                    currentAddress.State = AddressState.Deleted;
                }
            }

            // Add cohabitees
            if (Session.CohabitPeople != null && Session.CohabitPeople.Any())
            {
                var currentCohabitants = new List<CohabitPerson>();

                foreach (var person in Session.CohabitPeople)
                {
                    if (person.Addresses != null && person.Addresses.Any())
                    {
                        foreach (var ctAddress in person.Addresses.Where(x => x.GalroLinId == contact.GalroLinId && x.Match))
                        {
                            currentCohabitants.Add(person);
                        }
                    }
                }

                if (address.Cohabitees == null)
                {
                    address.Cohabitees = new Cohabitees();
                }

                foreach (var person in currentCohabitants)
                {
                    // A person who already has an address gets a copy of that residency. It is
                    // closed as WentTo ending yesterday, or kept as HomeResidency if it started
                    // today or the person's role is "Applicant".
                    if (person.Cohabitee.AddressId > 0)
                    {
                        var currentCohabitee = new Cohabitee();
                        currentCohabitee.Assign(person.Cohabitee);
                        if (person.Cohabitee.RoleText != "Applicant")
                        {
                            if (person.Cohabitee.StartDate.Date < DateTime.Now.Date)
                            {
                                currentCohabitee.EndDate = DateTime.Now.Date.AddDays(-1);
                                currentCohabitee.Status = ResidencyStatus.WentTo;
                            }
                            else
                            {
                                currentCohabitee.Status = ResidencyStatus.HomeResidency;
                            }
                        }
                        else
                        {
                            currentCohabitee.Status = ResidencyStatus.HomeResidency;
                        }
                        address.Cohabitees.Add(currentCohabitee);
                    }

                    // Every taken person then gets a LivesAtHome entry on the new address,
                    // starting now with no end date. Only non-applicants get a fresh ResidenceId
                    // from Cohabitee.GetNextID.
                    var cohabitee = new Cohabitee();
                    cohabitee.Assign(person.Cohabitee);
                    cohabitee.Status = ResidencyStatus.LivesAtHome;
                    cohabitee.AddressId = address.ID;
                    if (cohabitee.RoleText != "Applicant")
                    {
                        cohabitee.ResidenceId = Cohabitee.GetNextID();
                    }
                    cohabitee.StartDate = DateTime.Now;
                    cohabitee.EndDateAttribute.IsNull = true;
                    address.Cohabitees.Add(cohabitee);
                }
            }

            // Appended at the end, which is why UpdateContactAddressSimsId picks the last home
            // address after saving.
            editContact.Contact.ContResidencys.Add(address);
        }

        private void SyncPhone(Parent contact, AbstractContactProcess editContact)
        {
            // A null or empty phone list leaves the contact's existing phones untouched.
            if (contact.Telephones == null || contact.Telephones.IsEmpty())
            {
                return;
            }

            // Snapshot of the phones already on the contact. New phones are added to the live
            // collection, not to this list, so a later incoming number cannot match one added in
            // this same call.
            var phones = editContact.Contact.Phones.Value.Cast<SIMS.Entities.Telephone>().ToList();
            var personId = editContact.Contact.ID;

            // Remove duplicated phones and handle only final correct phones
            contact.Telephones = RemoveDuplicatePhones(contact.Telephones);

            foreach (var phone in contact.Telephones)
            {
                if (phone.Number.IsNullOrWhiteSpace())
                {
                    Warnings.Add(new SyncMessage($"Contact Telephones: " +
                        $"Cannot sync empty telephone number",
                        AnalyticCategories.Telephones, AnalyticTypes.ValidationError));
                    continue;
                }

                // Each phone needs a non-blank number plus a device and a location found by
                // description. Any miss skips only that phone with a warning.
                var telephoneDevices = PersonCache.TelephoneDevices.Cast<SIMS.Entities.TelephoneDevice>().ToList();
                var telephoneLocations = PersonCache.TelephoneLocations.Cast<SIMS.Entities.TelephoneLocation>().ToList();

                var telephoneDevice = telephoneDevices.FirstOrDefault(x => x.Description.ToLowerTrim() == phone.Device.ToLowerTrim());
                if (telephoneDevice == null)
                {
                    Warnings.Add(new SyncMessage($"Contact Telephones: " +
                        $"Telephone device '{phone.Device}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. " +
                        $"Please confirm with your Data Manager before contacting Pelvania.",
                        AnalyticCategories.Telephones, AnalyticTypes.LookupError));
                    continue;
                }

                var telephoneLocation = telephoneLocations.FirstOrDefault(x => x.Description.ToLowerTrim() == phone.Location.ToLowerTrim());
                if (telephoneLocation == null)
                {
                    Warnings.Add(new SyncMessage($"Contact Telephones: " +
                        $"Telephone location '{phone.Location}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. " +
                        $"Please confirm with your Data Manager before contacting Pelvania.",
                        AnalyticCategories.Telephones, AnalyticTypes.LookupError));
                    continue;
                }

                // Called for each phone that passed the lookups, before it is matched against the
                // existing SIMS phones.
                ResetMainAndPrimary(phone, phones);
                // Matched by number through ToLowerTrimSpaces on both sides. A match updates that
                // phone in place; otherwise a new phone is added for personId.
                var matchedSimsPhone = phones.FirstOrDefault(x => x.Number.ToLowerTrimSpaces() == phone.Number.ToLowerTrimSpaces());
                if (matchedSimsPhone != null)
                {
                    UpdateExistingPhone(phone, matchedSimsPhone, telephoneLocation, telephoneDevice);
                }
                else
                {
                    // personId was read before saving, so for a new contact it is whatever id the
                    // unsaved person carries.
                    var newPhone = CreateNewPhone(phone, telephoneDevice, telephoneLocation, personId);
                    editContact.Contact.Phones.Value.Add(newPhone);
                }
            }
        }

        private void SyncEmail(Parent contact, AbstractContactProcess editContact)
        {
            if (contact.Email.IsNullOrWhiteSpace())
            {
                return;
            }

            var emails = editContact.Contact.Emails.Value.Cast<EMail>().ToList();
            // If the address already exists, compared through ToLowerTrim, nothing changes. The
            // existing email keeps its primary and main flags.
            var phoneCount = emails.Count(x => x.Address.ToLowerTrim() == contact.Email.ToLowerTrim());
            if (phoneCount > 0)
            {
                return;
            }

            // Any current primary email is demoted, so the new email can take that role.
            var primaryEmail = emails.FirstOrDefault(x => x.Primary?.Code == "T");
            var mainHome = emails.Count(x => x.Main?.Code == "T" && x.Location?.Code == "H");
            if (primaryEmail != null)
            {
                primaryEmail.SetNonPrimary();
            }

            // The new email becomes main only when no main home email exists. For example, one
            // existing email with Main "T" and Location "H" gives mainHome 1, so the new one is
            // not main.
            var emailMain = mainHome <= 0;
            var simsEmail = new EMail(BaseImportProcess.CreateRowEmail(contact.Email, editContact.Contact.ID, emailMain))
            {
                State = EMailState.Created
            };
            // A person not yet saved still has the id -1, so the email's PersonID is set to 0
            // instead of -1.
            if (editContact.Contact.ID == -1)
            {
                simsEmail.PersonID = 0;
            }

            editContact.Contact.Emails.Value.Add(simsEmail);
        }
    }
}
