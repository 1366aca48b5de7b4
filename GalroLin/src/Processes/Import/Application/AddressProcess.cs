/*
 * Builds, once at construction, the list of people whom the system records as living at the same
 * home address as each imported student, application or contact, so their recorded addresses can
 * be compared with the imported ones. For each imported record, the selected sync fields decide
 * whether the system's student, application or contact records are loaded; the home address (type
 * code "H") of each is read, and every cohabitee listed there becomes a CohabitPerson or is merged
 * into an existing one. A new CohabitPerson gets its recorded address, linked people and leaver
 * status; each differing imported address is then appended, and the imported person who supplied
 * it is recorded. After each record the list is filtered by excluded PersonIDs and address count,
 * and at the end it is ordered by Batch and handed out by GetCohabitPeople.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Humanizer;
using Common.Extensions;
using GalroLin.Helpers;
using Telerik.Windows.Data;
using Common.Helpers;
using SIMS.Entities;
using SIMS.Entities.Admissions;
using SIMS.Processes;
using SIMS.Processes.Admissions;
using GalroLin.Models.App;
using GalroLin.Processes.Import;

namespace GalroLin.Processes.Import.Application
{
    public class AddressProcess
    {
        #region Properties

        /// <summary>
        /// Imported records to process; each record's ImportType picks which of the three sync
        /// field lists below applies to it.
        /// </summary>
        private readonly List<GalroLin.Models.App.Student> _syncStudents;
        /// <summary>
        /// Selected fields for NewApplications imports; only the ApplicantParentAddress code is
        /// checked against them.
        /// </summary>
        private readonly List<SyncFieldsHelpers.SyncField> _selectedNewApplicationSyncFields;
        /// <summary>
        /// Selected fields for every ImportType other than ExistingStudents and NewApplications;
        /// the ApplicantAddress and ApplicantParentAddress codes are checked.
        /// </summary>
        private readonly List<SyncFieldsHelpers.SyncField> _selectedExistingApplicationSyncFields;
        /// <summary>
        /// Selected fields for ExistingStudents imports; the same two codes decide whether the
        /// student's own home address, each contact's home address, or both are searched.
        /// </summary>
        private readonly List<SyncFieldsHelpers.SyncField> _selectedExistingStudentSyncFields;
        /// <summary>
        /// Result list with one entry per cohabitee PersonID; not readonly because
        /// SortPeopleSameAddress replaces it with a sorted copy.
        /// </summary>
        private List<GalroLin.Models.App.CohabitPerson> _cohabitPeople;
        /// <summary>
        /// PersonIDs of the students, applicants and contacts whose records were loaded, so they
        /// are not listed as cohabitees of themselves or of each other; ExcludePerson keeps it free
        /// of duplicates.
        /// </summary>
        private readonly List<int> _excludePersonIds;

        #endregion

        #region Constructors

        /// <summary>
        /// All work runs here, so GetCohabitPeople only returns the finished list; new input needs
        /// a new instance.
        /// </summary>
        public AddressProcess(List<GalroLin.Models.App.Student> syncStudents, List<SyncFieldsHelpers.SyncField> selectedNewApplicationSyncFields, List<SyncFieldsHelpers.SyncField> selectedExistingApplicationSyncFields, List<SyncFieldsHelpers.SyncField> selectedExistingStudentSyncFields)
        {
            _syncStudents = syncStudents;
            _selectedNewApplicationSyncFields = selectedNewApplicationSyncFields;
            _selectedExistingApplicationSyncFields = selectedExistingApplicationSyncFields;
            _selectedExistingStudentSyncFields = selectedExistingStudentSyncFields;
            _cohabitPeople = new List<CohabitPerson>();
            _excludePersonIds = new List<int>(); 

            // With no imported records the result stays an empty list and no progress is shown.
            if (_syncStudents.IsEmpty()) return;

            FindPeopleSameAddress();

            // Sorting must follow the search, since FindPeopleSameAddress appends to and filters
            // the list in place.
            SortPeopleSameAddress();
        }

        #endregion

        #region Private Methods

        private void SortPeopleSameAddress()
        {
            // OrderBy is a stable sort, so cohabitees sharing a Batch (the system address ID they
            // were found at) end up next to each other and keep the order in which they were
            // found.
            _cohabitPeople = _cohabitPeople.OrderBy(x => x.Batch).ToList();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns the list itself, not a copy, so changes a caller makes are seen by this
        /// instance.
        /// </summary>
        public List<CohabitPerson> GetCohabitPeople()
        {
            return _cohabitPeople;
        }

        private void FindPeopleSameAddress()
        {
            // One-based number of the record being processed, used for the progress text such as
            // "3/10" and the fraction 0.3.
            var row = 1;
            // Seeds the time estimate before any record is done, passing an 800 ms span; the
            // per-record call below passes only counts.
            LoadingHelpers.UpdateEstimatedTime(row, _syncStudents.Count, TimeSpan.FromMilliseconds(800));
            foreach (var student in _syncStudents)
            {
                var studentName = student.ImportType == Enums.ImportType.ExistingStudents ? "student" : "application";
                // row - 1 is the number of records already finished.
                LoadingHelpers.UpdateEstimatedTime(row - 1, _syncStudents.Count);
                LoadingHelpers.ShowLoading(
                    $"Loading address data of {studentName}: {student.FullName}",
                    (row * 1.0) / _syncStudents.Count,
                    $"{row}/{_syncStudents.Count}");
                // Each record gets its own try, so a failure on one is logged and the loop moves
                // on; the finally advances row even when a continue leaves the try early.
                try
                {
                    // Existing students read the student's home address and contacts, new
                    // applications read only contacts, and every other type reads the
                    // application's home address and contacts.
                    if (student.ImportType == Enums.ImportType.ExistingStudents)
                    {
#region Existing Import Students | Get cohabits from students
                        if (_selectedExistingStudentSyncFields.Any())
                        {
                            if (_selectedExistingStudentSyncFields.Any(x => x.Code == SyncFieldsHelpers.Field.ApplicantAddress))
                            {
                                var alpProcess = new ImportStudentProcess();
                                // The student is looked up by SIMS student ID and admission
                                // number; if none is found, the whole record is skipped, including
                                // its contact search and the filter below.
                                var editStudent = alpProcess.SearchStudent(student.SimsStudentId, student.SimsAdmissionNumber);
                                if (editStudent == null) continue;
                                // The student is excluded because they appear among the cohabitees
                                // of their own home address.
                                ExcludePerson(editStudent.Student.PersonID);
                                var existingAddresses = editStudent.Student.StudAddresses.Cast<IPersonAddress>().ToList();
                                FindCohabitByStudent(existingAddresses, student);
                            }
                        }
#endregion

#region Existing Import Students | Get cohabits from contacts
                        if (_selectedExistingStudentSyncFields.Any())
                        {
                            // Contacts are searched only when the imported student has parents;
                            // FindCohabitByContact still skips those without a SimsContactId.
                            if (_selectedExistingStudentSyncFields.Any(x => x.Code == SyncFieldsHelpers.Field.ApplicantParentAddress)
                                && student.Parents.Any())
                            {
                                FindCohabitByContact(student);
                            }
                        }
#endregion
                    }
                    else if (student.ImportType == Enums.ImportType.NewApplications)
                    {
#region Applicant Treated New | Get cohabits from contacts
                        // For new applications only the contacts' home addresses are searched.
                        if (_selectedNewApplicationSyncFields.Any())
                        {
                            if (_selectedNewApplicationSyncFields.Any(x => x.Code == SyncFieldsHelpers.Field.ApplicantParentAddress)
                                && student.Parents.Any())
                            {
                                FindCohabitByContact(student);
                            }
                        }
#endregion
                    }
                    else
                    {
#region Applicant Treated Existing | Get cohabits from students
                        if (_selectedExistingApplicationSyncFields.Any())
                        {
                            if (_selectedExistingApplicationSyncFields.Any(x => x.Code == SyncFieldsHelpers.Field.ApplicantAddress))
                            {
                                // Records without a SimsApplicationId skip the applicant address
                                // but can still be searched by contact below.
                                if (student.SimsApplicationId.HasValue)
                                {
                                    var maintainApplication = new MaintainApplication();
                                    try
                                    {
                                        // If the application cannot be retrieved, the record is
                                        // skipped, including its contact search and the filter
                                        // below.
                                        maintainApplication.RetrieveApplication(student.SimsApplicationId.Value);
                                    }
                                    catch (Exception)
                                    {
                                        continue;
                                    }

                                    ExcludePerson(maintainApplication.DetailedApplication.PersonID);
                                    // AddressCollection is cast to IPersonAddress so
                                    // FindCohabitByStudent treats application and student
                                    // addresses alike.
                                    var existingAddresses = maintainApplication.DetailedApplication.AddressCollection.Cast<IPersonAddress>().ToList();
                                    FindCohabitByStudent(existingAddresses, student);
                                }
                            }
                        }
#endregion

#region Applicant Treated Existing | Get cohabits from contacts
                        if (_selectedExistingApplicationSyncFields.Any())
                        {
                            if (_selectedExistingApplicationSyncFields.Any(x => x.Code == SyncFieldsHelpers.Field.ApplicantParentAddress)
                                && student.Parents.Any())
                            {
                                FindCohabitByContact(student);
                            }
                        }
#endregion
                    }

#region exclude applicant's & alpId from cohabits
                    if (_cohabitPeople.Count > 0 && _excludePersonIds.Count > 0)
                    {
                        // Runs over the whole list after every record, not only the current one's
                        // additions: it drops anyone whose PersonID was loaded as a student,
                        // applicant or contact, and any cohabitee holding fewer than two
                        // addresses, meaning no imported address differing from the recorded one.
                        // It runs only once at least one PersonID has been excluded, and a person
                        // dropped here can be added again by a later record.
                        _cohabitPeople.RemoveAll(x => _excludePersonIds.Contains(x.Cohabitee.PersonID) || x.Addresses.Count < 2);
                    }
                    #endregion
                }
                catch (Exception exception)
                {
                    // Errors are logged at debug level and swallowed; cohabitees found before the
                    // failure stay in the list.
                    Log.Debug("Exception occurs while trying to find people with same address", exception);
                }
                finally
                {
                    row = row + 1;
                }
            }
        }

        private void FindCohabitByStudent(List<IPersonAddress> existingAddresses, GalroLin.Models.App.Student student)
        {
            // Only the first address with type code "H" is used, and its cohabitees come from the
            // system record, not from the import.
            var homeAddress = existingAddresses.FirstOrDefault(x => x.AddressType?.Code == "H");
            if (homeAddress != null)
            {
                foreach (Cohabitee cohabit in homeAddress.Cohabitees)
                {
                    // Cohabitees are matched by PersonID, so a person reached through several
                    // students or contacts shares one CohabitPerson.
                    var cohabitPerson = _cohabitPeople.FirstOrDefault(x => x.Cohabitee.PersonID == cohabit.PersonID);
                    if (cohabitPerson != null)
                    {
#region Person is already in list, don't need to add person into cohabit list again
                        // For a person already listed, only the imported address and its source
                        // are added; linked people, status and Batch keep their first values.
                        AssignCohabitAddress(cohabitPerson, student);
                        AssignCohabitGeneratedFromPeople(cohabitPerson, student);
#endregion
                    }
                    else
                    {
#region Person is not in list, add person into cohabit list
                        var newCohabitPerson = new CohabitPerson
                        {
                            Cohabitee = cohabit,
                            Addresses = new List<CohabitAddress>()
                        };
                        // Linked people and leaver status are looked up only when a person is
                        // first added, since each call does further system lookups.
                        AssignCohabitLinkedPerson(newCohabitPerson, cohabit);
                        AssignCohabitRollMode(newCohabitPerson, cohabit);

                        // The cohabitee's own address is found among the student's addresses by
                        // AddressId; if it is absent, the person has no recorded address, keeps
                        // the default Batch and CurrentSimsAddress, and gets no
                        // GeneratedFromPeople entries.
                        var cohabitAddress = existingAddresses.FirstOrDefault(x => x.ID == cohabit.AddressId);
                        if (cohabitAddress != null)
                        {
                            var address = AddCohabitAddress(cohabitAddress);
                            // Added first, so it sits ahead of any imported address and is the
                            // only entry carrying a SimsAddressId.
                            newCohabitPerson.Addresses.Add(address);
                            newCohabitPerson.Batch = cohabit.AddressId;
                            newCohabitPerson.CurrentSimsAddress = cohabitAddress.SingleLineAddress;
                        }

                        // The student's imported address is appended only if it differs from the
                        // entries already present.
                        AssignCohabitAddress(newCohabitPerson, student);
                        AssignCohabitGeneratedFromPeople(newCohabitPerson, student);

                        _cohabitPeople.Add(newCohabitPerson);
#endregion
                    }
                }
            }
        }

        /// <summary>
        /// Records which imported person (a contact, or else the student) led to this cohabitee.
        /// The pair is recorded only if that person's address differs from the recorded one, and
        /// each GalroLinId is recorded at most once.
        /// </summary>
        private void AssignCohabitGeneratedFromPeople(CohabitPerson cohabitPerson, GalroLin.Models.App.Student student, Parent contact = null)
        {
            try
            {
                #region Check cohabit's generated from people's address (add it if it is the first one or if the address doesn't exist)
                // New CohabitPerson objects are built without this list, so it is created on first
                // use.
                if (cohabitPerson.GeneratedFromPeople == null)
                {
                    cohabitPerson.GeneratedFromPeople = new List<GeneratedFromPerson>();
                }

                // The contact's address is used when a contact is given, otherwise the student's
                // own imported address.
                var contactPerson = contact == null ? (GalroLin.Models.App.Person)student : contact;
                var addressEmpty = contactPerson.Postcode.IsNullOrWhiteSpace() &&
                                   contactPerson.Street.IsNullOrWhiteSpace() &&
                                   contactPerson.PostTown.IsNullOrWhiteSpace() &&
                                   contactPerson.Apartment.IsNullOrWhiteSpace() &&
                                   contactPerson.HouseName.IsNullOrWhiteSpace();
                // An imported person with no postcode, street, post town, apartment or house name
                // gives nothing to compare, so nothing is recorded; country alone does not count.
                if (addressEmpty)
                {
                    return;
                }

                // Only the address loaded from the system carries SimsAddressId; imported
                // addresses carry GalroLinId instead. Without a recorded address there is
                // nothing to compare against, so no source is recorded.
                var equalAddress = cohabitPerson.Addresses.FirstOrDefault(x => x.SimsAddressId != null);
                if (equalAddress == null)
                {
                    return;
                }

                // Same match rule as AssignCohabitAddress: if the imported address equals the
                // recorded one, this person supplied no differing address and nothing is recorded.
                // Example: recorded HouseNumber "12" and HouseName "Mill House" match an imported
                // HouseName of "12 Mill House" through the spaced form.
                if ((equalAddress.Apartment ?? "").ToLowerTrim() == (contactPerson.Apartment ?? "").ToLowerTrim() &&
                    (equalAddress.Postcode ?? "").ToLowerTrim() == (contactPerson.Postcode ?? "").ToLowerTrim() &&
                    (equalAddress.Street ?? "").ToLowerTrim() == (contactPerson.Street ?? "").ToLowerTrim() &&
                    ((equalAddress.HouseNumber + equalAddress.HouseName).ToLowerTrim() == (contactPerson.HouseName ?? "").ToLowerTrim() ||
                    (equalAddress.HouseNumber + " " + equalAddress.HouseName).ToLowerTrim() == (contactPerson.HouseName ?? "").ToLowerTrim()) &&
                    (equalAddress.Country.IsNullOrWhiteSpace() ? "United Kingdom" : equalAddress.Country).ToLowerTrim() == (contactPerson.Country.IsNullOrWhiteSpace() ? "United Kingdom" : contactPerson.Country).ToLowerTrim())
                {
                    return;
                }
                #endregion

                if (contact != null)
                {
                    // Duplicates are checked by GalroLinId alone, so a contact reached through two
                    // students is recorded once, against the first student.
                    var alreadyAdded = cohabitPerson.GeneratedFromPeople.FirstOrDefault(x => x.GalroLinId == contact.GalroLinId) != null;
                    if (alreadyAdded)
                    {
                        return;
                    }

                    var generatedFromPerson = new GeneratedFromPerson
                    {
                        GalroLinId = contact.GalroLinId,
                        SimsId = contact.SimsContactId,
                        Forename = contact.Forename,
                        Surname = contact.Surname,
                        Gender = contact.Gender,
                        Role = "Contact",
                        Address = contact.SingleLineAddress(),
                        Student = student,
                    };

                    cohabitPerson.GeneratedFromPeople.Add(generatedFromPerson);
                }
                else
                {
                    // Unlike the contact entry, the student entry leaves the Student property
                    // unset.
                    var alreadyAdded = cohabitPerson.GeneratedFromPeople.FirstOrDefault(x => x.GalroLinId == student.GalroLinId) != null;
                    if (alreadyAdded)
                    {
                        return;
                    }

                    var generatedFromPerson = new GeneratedFromPerson
                    {
                        GalroLinId = student.GalroLinId,
                        SimsId = student.SimsStudentId,
                        Forename = student.LegalForename,
                        Surname = student.LegalSurname,
                        Gender = student.Gender,
                        Role = "Student",
                        Address = student.SingleLineAddress()
                    };

                    cohabitPerson.GeneratedFromPeople.Add(generatedFromPerson);
                }
            }
            catch (Exception exception)
            {
                Log.Debug("Assign Cohabit GeneratedFromPeople: Exception occurs while trying to assign cohabit GeneratedFromPeople in Address Process", exception);
            }
        }

        private void AssignCohabitRollMode(CohabitPerson cohabitPerson, Cohabitee cohabit)
        {
            try
            {
                // With blank role text nothing is set and EnrolmentStatus keeps its value.
                if (cohabit == null || cohabit.RoleText.IsNullOrWhiteSpace()) return;
                // Reset to empty so that only a confirmed match below gives "Leaver".
                cohabitPerson.EnrolmentStatus = string.Empty;
                if (cohabit.RoleText.ToLowerTrim().Contains("Student".ToLowerTrim()))
                {
                    // Searches with "Leaver" as first argument, the cohabitee's surname and
                    // forename, "%" for the other four text filters and today's date; a name
                    // search can return other people, so results are then checked by PersonID.
                    var students = new StudentBrowseProcess().GetStudents("Leaver", cohabit.Surname, cohabit.Forename,
                        "%", "%", "%", "%", DateTime.Today).Cast<StudentSummary>().ToList().ToObservableCollection();
                    bool alreadyExists = false;
                    // The loop does not stop on a match; it only records whether any summary has
                    // the cohabitee's PersonID.
                    foreach (var student in students)
                    {
                        if (student.PersonID == cohabit.PersonID)
                        {
                            alreadyExists = true;
                        }
                    }

                    if (alreadyExists)
                    {
                        cohabitPerson.EnrolmentStatus = "Leaver";
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Debug("Assign Cohabit EnrolmentStatus: Exception occurs while trying to assign cohabit EnrolmentStatus in Address Process", exception);
            }
        }

        private void AssignCohabitLinkedPerson(CohabitPerson cohabitPerson, Cohabitee cohabit)
        {
            try
            {
                // With blank role text LinkedPeople is never assigned, so it stays null on a new
                // CohabitPerson.
                if (cohabit == null || cohabit.RoleText.IsNullOrWhiteSpace()) return;

                // The list is set before the role checks, so a lookup that fails below leaves an
                // empty list rather than null.
                cohabitPerson.LinkedPeople= new List<LinkedPerson>();
                // Role checks run in the order contact, applicant, student; a role text containing
                // more than one keyword takes the first branch that matches.
                if (cohabit.RoleText
                    .ToLowerTrim()
                    .Contains("Contact".ToLowerTrim()))
                {
                    // A PersonID of zero or less skips the lookup and leaves the list empty.
                    if (cohabit.PersonID <= 0) return;
                    var contactId = cohabit.PersonID;
                    var editContactProcess = new EditContact();
                    try
                    {
                        // Add is called before Populate, the same order FindCohabitByContact uses
                        // on EditContact.
                        editContactProcess.Add();
                        editContactProcess.Populate(new PersonID(contactId));
                    }
                    catch (Exception)
                    {
                        Log.Debug($"Assign Cohabit LinkedPerson: Could not retrieve contact id '{contactId}', the contact could not be found or has been deleted in SIMS");
                        return;
                    }

                    // A contact with ID -1 is treated the same as no contact.
                    if ((editContactProcess.Contact == null || editContactProcess.Contact?.ID == -1))
                    {
                        Log.Debug($"Assign Cohabit LinkedPerson: Contact with ID '{contactId}' does not exist, the contact could not be found or has been deleted in SIMS");
                        return;
                    }

                    if (editContactProcess.Contact.Relationships?.Value == null)
                    {
                        return;
                    }

                    // Each relationship of the contact becomes a linked person, taking the
                    // relationship text from RelationType and the gender from the related student.
                    foreach (StudentRelationshipExt existingRelationship in editContactProcess.Contact.Relationships
                        .Value
                        .Cast<StudentRelationshipExt>()
                        .ToList())
                    {
                        var linkedPerson = new LinkedPerson()
                        {
                            PersonId = existingRelationship.ID,
                            Forename = existingRelationship.Forename,
                            Surname = existingRelationship.Surname,
                            Relationship = existingRelationship.RelationType?.Description,
                            Gender = existingRelationship?.Student?.Gender?.Description
                        };

                        cohabitPerson.LinkedPeople.Add(linkedPerson);
                    }
                }
                else if (cohabit.RoleText
                    .ToLowerTrim()
                    .Contains("Applicant".ToLowerTrim()))
                {
                    var applicationBrowser = new ApplicationBrowser();
                    bool applicationFound = false;
                    // Applications are searched by name with -1 for the three remaining criteria,
                    // then narrowed to those whose Applicant.ID equals the cohabitee's PersonID.
                    applicationBrowser.Search(cohabit.Forename, cohabit.Surname, -1, -1, -1);
                    var maintainApplication = new MaintainApplication();
                    if (applicationBrowser.Applications.Count > 0)
                    {
                        // The loop does not stop at the first match; RetrieveApplication is called
                        // for every matching application on the same MaintainApplication.
                        foreach (SIMS.Entities.Admissions.Application application in applicationBrowser.Applications)
                        {
                            if (application.Applicant.ID == cohabit.PersonID)
                            {
                                applicationFound = true;
                                try
                                {
                                    maintainApplication.RetrieveApplication(application.ID);
                                }
                                catch (Exception)
                                {
                                    Log.Debug($"Assign Cohabit LinkedPerson: Could not retrieve application id '{application.ID}', the application could not be found or has been deleted in SIMS");
                                    return;
                                }
                            }
                        }
                    }

                    // Without a match no application was retrieved, so DetailedApplication is not
                    // read.
                    if (!applicationFound) return;

                    if (maintainApplication.DetailedApplication.FamilyLinks != null)
                    {
                        foreach (FamilyLink existingFamilyLink in maintainApplication.DetailedApplication.FamilyLinks
                            .Value
                            .Cast<FamilyLink>()
                            .ToList())
                        {
                            // SiblingName is split on ", " as surname then forename: "Brown, Sam"
                            // gives Surname "Brown" and Forename "Sam". A name without that
                            // separator yields one part and is skipped, and parts after the second
                            // are ignored.
                            var nameSplit = existingFamilyLink.SiblingName.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
                            if (nameSplit.Length >= 2)
                            {
                                var linkedPerson = new LinkedPerson
                                {
                                    PersonId = existingFamilyLink.SiblingIdAttribute.Value,
                                    Forename = nameSplit[1],
                                    Surname = nameSplit[0],
                                    Relationship = "Sibling",
                                    Gender = existingFamilyLink.SiblingGender?.Description
                                };
                                cohabitPerson.LinkedPeople.Add(linkedPerson);
                            }
                        }
                    }

                    // Only contacts with a ContactPerson are linked, each with the relationship
                    // text "Contact".
                    if (maintainApplication.DetailedApplication.Contacts != null)
                    {
                        foreach (IContactRelation contact in maintainApplication.DetailedApplication.Contacts
                            .Value
                            .Cast<IContactRelation>()
                            .ToList())
                        {
                            if (contact.ContactPerson != null)
                            {
                                var linkedPerson = new LinkedPerson()
                                {
                                    PersonId = contact.ContactPerson.PersonID,
                                    Forename = contact.ContactPerson.Forename,
                                    Surname = contact.ContactPerson.Surname,
                                    Relationship = "Contact",
                                    Gender = contact.ContactPerson.Gender?.Description
                                };
                                cohabitPerson.LinkedPeople.Add(linkedPerson);
                            }

                        }
                    }
                }
                else if (cohabit.RoleText
                    .ToLowerTrim()
                    .Contains("Student".ToLowerTrim()))
                {
                    var editStudentInformationProcess = new EditStudentInformation();
                    // Student details are loaded as at the current time; any result other than
                    // Success stops the lookup and leaves the list empty.
                    var loadResult = editStudentInformationProcess.Load(new SIMS.Entities.Person(cohabit.PersonID), DateTime.Now);
                    if (loadResult != StudentEditResult.Success)
                    {
                        Log.Debug($"Assign Cohabit LinkedPerson: Could not retrieve student with person id '{cohabit.PersonID}', the application could not be found or has been deleted in SIMS");
                        return;
                    }

                    // Siblings use the same name split as the applicant branch and are followed by
                    // contacts; an exception in either loop goes to the outer catch, keeping
                    // entries already added.
                    foreach (FamilyLink existingFamilyLink in editStudentInformationProcess.Student.FamilyLinks
                        .Value
                        .Cast<FamilyLink>()
                        .ToList())
                    {
                        var nameSplit = existingFamilyLink.SiblingName.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
                        if (nameSplit.Length >= 2)
                        {
                            var linkedPerson = new LinkedPerson
                            {
                                PersonId = existingFamilyLink.SiblingIdAttribute.Value,
                                Forename = nameSplit[1],
                                Surname = nameSplit[0],
                                Relationship = "Sibling",
                                Gender = existingFamilyLink.SiblingGender?.Description
                            };
                            cohabitPerson.LinkedPeople.Add(linkedPerson);
                        }
                    }

                    foreach (IContactRelation contact in editStudentInformationProcess.Student.Contacts
                        .Value
                        .Cast<IContactRelation>()
                        .ToList())
                    {
                        if (contact.ContactPerson != null)
                        {
                            var linkedPerson = new LinkedPerson()
                            {
                                PersonId = contact.ContactPerson.PersonID,
                                Forename = contact.ContactPerson.Forename,
                                Surname = contact.ContactPerson.Surname,
                                Relationship = "Contact",
                                Gender = contact.ContactPerson.Gender?.Description
                            };
                            cohabitPerson.LinkedPeople.Add(linkedPerson);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Debug("Assign Cohabit LinkedPerson: Exception occurs while trying to assign cohabit LinkedPerson in Address Process", exception);
            }
        }

        private void FindCohabitByContact(GalroLin.Models.App.Student student)
        {
            // Each contact is looked up by SimsContactId; contacts without one, contacts that fail
            // to load and contacts that come back with ID -1 are skipped.
            foreach (var contact in student.Parents)
            {
                if (contact.SimsContactId == null) continue;
                // Is_Applicant is set before Add and Populate, unlike the contact lookup in
                // AssignCohabitLinkedPerson.
                var editContactProcess = new EditContact() { Is_Applicant = true };
                try
                {
                    editContactProcess.Add();
                    editContactProcess.Populate(new PersonID(contact.SimsContactId.Value));
                }
                catch (Exception)
                {
                    continue;
                }

                if (editContactProcess.Contact == null || editContactProcess.Contact?.ID == -1) continue;
                // The contact is excluded so they are not reported as a cohabitee at their own
                // address.
                ExcludePerson(editContactProcess.Contact.PersonID);
                // Only the contact's first residency with type code "H" is searched for
                // cohabitees.
                var existingAddress = editContactProcess.Contact.ContResidencys
                    .Cast<PersonAddress>().
                    FirstOrDefault(x => x.AddressType?.Code == "H");

                if (existingAddress == null)
                {
                    continue;
                }

                foreach (Cohabitee cohabit in existingAddress.Cohabitees)
                {
                    // Same merge as FindCohabitByStudent, except that the contact's imported
                    // address is compared and the contact is recorded as the source.
                    var cohabitPerson = _cohabitPeople.FirstOrDefault(x => x.Cohabitee.PersonID == cohabit.PersonID);
                    if (cohabitPerson != null)
                    {
#region Person is already in list, don't need to add person into cohabit list again
                        AssignCohabitAddress(cohabitPerson, contact);
                        AssignCohabitGeneratedFromPeople(cohabitPerson, student, contact);
#endregion
                    }
                    else
                    {
#region Person is not in list, add person into cohabit list
                        var newCohabitPerson = new CohabitPerson
                        {
                            Cohabitee = cohabit,
                            Addresses = new List<CohabitAddress>(),
                        };
                        AssignCohabitLinkedPerson(newCohabitPerson, cohabit);
                        AssignCohabitRollMode(newCohabitPerson, cohabit);


                        // The cohabitee's recorded address is found among the contact's
                        // residencies by AddressId, and that AddressId becomes the Batch that
                        // groups people at one address.
                        var cohabitAddress = editContactProcess.Contact.ContResidencys.Cast<PersonAddress>().FirstOrDefault(x => x.ID == cohabit.AddressId);
                        if (cohabitAddress != null)
                        {
                            var address = AddCohabitAddress(cohabitAddress);
                            newCohabitPerson.Addresses.Add(address);
                            newCohabitPerson.Batch = cohabit.AddressId;
                            newCohabitPerson.CurrentSimsAddress = cohabitAddress.SingleLineAddress;
                        }

                        // The contact's imported address, not the student's, is compared against
                        // the cohabitee's addresses.
                        AssignCohabitAddress(newCohabitPerson, contact);
                        AssignCohabitGeneratedFromPeople(newCohabitPerson, student, contact);

                        _cohabitPeople.Add(newCohabitPerson);
#endregion
                    }
                }
            }
        }

        /// <summary>
        /// Adds a PersonID at most once; called each time a student, application or contact record
        /// is loaded.
        /// </summary>
        private void ExcludePerson(int applicantId)
        {
            if (!_excludePersonIds.Contains(applicantId))
            {
               _excludePersonIds.Add(applicantId); 
            }
        }

        /// <summary>
        /// Appends the person's imported address to the cohabitee unless an equal one is already
        /// listed; fields are trimmed, and a blank country counts as "United Kingdom" on both
        /// sides.
        /// </summary>
        private static void AssignCohabitAddress(CohabitPerson cohabit, GalroLin.Models.App.Person person)
        {
            var postcode = (person.Postcode ?? "").Trim();
            var houseName = (person.HouseName ?? "").Trim();
            var street = (person.Street ?? "").Trim();
            var posttown = (person.PostTown ?? "").Trim();
            var apartment = (person.Apartment ?? "").Trim();
            var country = (person.Country ?? "").Trim();

            if (country.IsNullOrWhiteSpace()) country = "United Kingdom";

            // Country is left out of this test because by now it always has a value.
            if (postcode.IsNullOrWhiteSpace() &&
                street.IsNullOrWhiteSpace() &&
                posttown.IsNullOrWhiteSpace() &&
                apartment.IsNullOrWhiteSpace() &&
                houseName.IsNullOrWhiteSpace())
            {
                return;
            }

            bool newAddressFound = false;
            foreach (var address in cohabit.Addresses)
            {
                // Apartment, postcode, street and country must match after ToLowerTrim, and the
                // imported house name must equal HouseNumber and HouseName joined either directly
                // or with a space. Example: HouseNumber "4" with an empty HouseName gives "4",
                // which matches an imported house name of "4" but not "Flat 4".
                if ((address.Apartment ?? "").ToLowerTrim() == apartment.ToLowerTrim() &&
                    (address.Postcode ?? "").ToLowerTrim() == postcode.ToLowerTrim() &&
                    (address.Street ?? "").ToLowerTrim() == street.ToLowerTrim() &&
                    ((address.HouseNumber + address.HouseName).ToLowerTrim() == houseName.ToLowerTrim() ||
                    (address.HouseNumber + " " + address.HouseName).ToLowerTrim() == houseName.ToLowerTrim()) &&
                    (address.Country.IsNullOrWhiteSpace() ? "United Kingdom" : address.Country).ToLowerTrim() == country.ToLowerTrim())
                {
                    newAddressFound = true;
                    break;
                }
            }

            // Only an address matching none of the entries is added, so repeated calls with the
            // same address leave the list unchanged.
            if (!newAddressFound)
            {
                var cohabitAddress = AddCohabitAddress(person);
                cohabit.Addresses.Add(cohabitAddress);
            }
        }

        /// <summary>
        /// Copies a system address: Country keeps only its description, and ID becomes
        /// SimsAddressId, which AssignCohabitGeneratedFromPeople uses to find the recorded address.
        /// Match starts false.
        /// </summary>
        private static CohabitAddress AddCohabitAddress(IPersonAddress address)
        {
            var cohabitAddress = new CohabitAddress
            {
                Apartment = address.Apartment,
                Country = address.Country?.Description,
                County = address.County,
                District = address.District,
                HouseName = address.HouseName,
                HouseNumber = address.HouseNumber,
                Match = false,
                PostTown = address.PostTown,
                Postcode = address.Postcode,
                SimsAddressId = address.ID,
                Street = address.Street,
            };

            return cohabitAddress;
        }

        /// <summary>
        /// Copies an imported address. HouseNumber is left unset and GalroLinId is stored
        /// instead of a system address ID.
        /// </summary>
        private static CohabitAddress AddCohabitAddress(GalroLin.Models.App.Person address)
        {
            var cohabitAddress = new CohabitAddress
            {
                Apartment = address.Apartment,
                Country = address.Country,
                County = address.County,
                District = address.District,
                HouseName = address.HouseName,
                Match = false,
                PostTown = address.PostTown,
                Postcode = address.Postcode,
                GalroLinId = address.GalroLinId,
                Street = address.Street,
            };

            return cohabitAddress;
        }
        #endregion
    }
}
