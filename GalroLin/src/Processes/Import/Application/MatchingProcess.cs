/*
 * Sorts imported students and their parent contacts against person records loaded from SIMS. Each
 * student ends up updating an existing application, updating an existing student, becoming a new
 * application, or being offered as a manual or automatic name match. The constructor loads all
 * SIMS applications and students once. CategorizeData files students by key identifiers, and
 * CheckStudentMatching scores the rest by birthday, gender and name comparisons. Contacts are
 * split by SimsContactId: CategorizeContacts checks the linked ones and FindMatchingContacts sends
 * the rest to a contact matcher. All results sit in collections on one instance, which the getters
 * read.
 */
using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using Common;
using Common.Extensions;
using Common.Helpers;
using SIMS.Processes;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace GalroLin.Processes.Import.Application
{
    /// <summary>
    /// One instance holds the whole state of an import run, so the order of calls matters.
    /// CategorizeData must run before CheckStudentMatching, because it fills the not-matched list
    /// that CheckStudentMatching reads. It must also run before CategorizeContacts, which walks the
    /// existing contacts it records. CategorizeContacts must run before FindMatchingContacts, which
    /// reads the student list that CategorizeContacts stores. The Update methods then revise these
    /// collections after the user unlinks or rejects matches.
    /// </summary>
    public class MatchingProcess
    {
        /// <summary>
        /// Source of all SIMS data, including the people list that CategorizeContacts and
        /// FindMatchingContacts read. Its HasErrors flag stops CategorizeData before anything is
        /// filed.
        /// </summary>
        private readonly SimsPersonProcess _simsPersonProcess;

        /// <summary>
        /// The imported students chosen for import. CategorizeData and UpdateUnlinkedStudentData
        /// change these objects in place, and the order of their GalroLinIds fixes the row order of
        /// the matching getters.
        /// </summary>
        private readonly ObservableCollection<Student> _selectedStudents;

        /// <summary>
        /// Applications whose status, after ToLowerTrim, is not "admitted". Key matches against
        /// applications in CategorizeData use this list, except the SimsApplicationId lookup, which
        /// searches all applications.
        /// </summary>
        private readonly List<SimsMatchingPerson> _simsLiveApplications;

        /// <summary>
        /// SIMS students whose status is "leaver". A key or name match to one of these makes the
        /// import a new application carrying the leaver's person id, rather than an update.
        /// </summary>
        private readonly List<SimsMatchingPerson> _simsLeaverStudents;

        /// <summary>
        /// All SIMS applications, admitted ones included.
        /// </summary>
        private readonly List<SimsMatchingPerson> _simsApplications;

        /// <summary>
        /// All SIMS students, leavers included. Used both for key matching and as name-matching
        /// candidates.
        /// </summary>
        private readonly List<SimsMatchingPerson> _simsStudents;

        /// <summary>
        /// Scratch list for one student at a time in FindMatchingStudents. Every name filter that
        /// hits non-leavers appends them here, so one SIMS person can appear many times, and the
        /// number of copies becomes its matching score.
        /// </summary>
        private List<SimsMatchingPerson> _potentialMatchApplicants;
        
        /// <summary>
        /// Scratch list paired with the one above. When a name filter hits leavers, a clone of the
        /// imported student per leaver lands here, and FindMatchingStudents scores these by
        /// repeated UniqueId in the same way.
        /// </summary>
        private List<Student> _newApplicationsFromLeavers;

        /// <summary>
        /// Clones of students that no key identifier placed in CategorizeData. CheckStudentMatching
        /// passes them to name matching.
        /// </summary>
        private readonly List<Student> _notMatchedStudents;

        /// <summary>
        /// Rows for filed applications or students whose gender, birthday or name disagrees with
        /// their SIMS record. Each row is a SIMS person clone carrying mismatch flags and a link to
        /// the imported student.
        /// </summary>
        private readonly ObservableCollection<SimsMatchingPerson> _mismatchingStudents;
        
        /// <summary>
        /// Rows the user must confirm: name matching found candidates, but the single-candidate and
        /// postcode test for auto matching failed.
        /// </summary>
        private readonly ObservableCollection<SimsMatchingPerson> _manualMatchingStudents;

        /// <summary>
        /// Rows matched by name with exactly one distinct candidate and an equal postcode; these
        /// are marked as best matches.
        /// </summary>
        private readonly ObservableCollection<SimsMatchingPerson> _autoMatchingStudents;

        /// <summary>
        /// Students to be created as new applications. They come from leaver matches, name matching
        /// without a usable candidate, and rejected or unlinked matches.
        /// </summary>
        private readonly ObservableCollection<Student> _newApplications;

        /// <summary>
        /// Students whose application reference, pupil number or SIMS application id found a
        /// non-admitted SIMS application.
        /// </summary>
        private readonly ObservableCollection<Student> _existingApplications;

        /// <summary>
        /// Students whose pupil number, SIMS student id or admission number found a current,
        /// non-leaver SIMS student.
        /// </summary>
        private readonly ObservableCollection<Student> _existingStudents;

        /// <summary>
        /// Set by CategorizeContacts from its argument, keeping only non-null students with a
        /// GalroLinId. FindMatchingContacts walks their parents.
        /// </summary>
        private List<Student> _selectedStudentsWithContactData;

        /// <summary>
        /// Result of the last FindMatchingContacts call, replaced as a whole each time.
        /// </summary>
        private ObservableCollection<SimsMatchingPerson> _matchingContacts;

        /// <summary>
        /// Name-mismatch rows for linked contacts, rebuilt on each CategorizeContacts call.
        /// </summary>
        private ObservableCollection<SimsMatchingPerson> _mismatchingContacts;

        /// <summary>
        /// Parents with no SimsContactId, sorted by forename then surname at the end of
        /// CategorizeData. UpdateNotMatchedContacts narrows this list after the user chooses
        /// options.
        /// </summary>
        private List<Parent> _notMatchedContacts;

        /// <summary>
        /// Linked contacts whose SimsContactId no longer finds a SIMS person. CategorizeContacts
        /// rebuilds this list, and FindMatchingContacts sends these contacts to matching again.
        /// </summary>
        private List<Parent> _notFoundContacts;

        /// <summary>
        /// Parents that already carry a SimsContactId. CategorizeData fills this list and
        /// CategorizeContacts reads it.
        /// </summary>
        private readonly List<Parent> _existingContacts;

        /// <summary>
        /// Next Index given to a name-matching row. It starts at 1 and rises by one per row across
        /// every FindMatchingStudents run, including re-runs after unlinking.
        /// </summary>
        private int _studentsMatchingIndex;

        /// <summary>
        /// Loads SIMS data while the loading message is shown, so building the object waits for
        /// these SIMS calls to return. The live and leaver lists are derived once here and never
        /// refreshed; every later match reads these snapshots.
        /// </summary>
        public MatchingProcess(ObservableCollection<Student> selectedStudents)
        {
            // Shared data
            this._selectedStudents = selectedStudents;

            // Data for Student page
            this._manualMatchingStudents = new ObservableCollection<SimsMatchingPerson>();
            this._autoMatchingStudents = new ObservableCollection<SimsMatchingPerson>();
            this._mismatchingStudents = new ObservableCollection<SimsMatchingPerson>();
            this._newApplications = new ObservableCollection<Student>();
            this._existingApplications = new ObservableCollection<Student>();
            this._existingStudents = new ObservableCollection<Student>();

            // Data for Contact page
            this._matchingContacts = new ObservableCollection<SimsMatchingPerson>();

            this._mismatchingContacts = new ObservableCollection<SimsMatchingPerson>();
            this._notMatchedContacts = new List<Parent>();
            this._notFoundContacts = new List<Parent>();

            // Data from Sims
            this._simsApplications = new List<SimsMatchingPerson>();
            this._simsLiveApplications = new List<SimsMatchingPerson>();
            this._simsStudents = new List<SimsMatchingPerson>();
            this._simsLeaverStudents = new List<SimsMatchingPerson>();

            // Available data in this app
            this._existingContacts = new List<Parent>();
            this._selectedStudentsWithContactData = new List<Student>();
            this._potentialMatchApplicants = new List<SimsMatchingPerson>();
            this._newApplicationsFromLeavers = new List<Student>();
            this._notMatchedStudents = new List<Student>();

            // Data loading progress
            this._studentsMatchingIndex = 1;
            
            // Process
            this._simsPersonProcess = new SimsPersonProcess();
            this._notMatchedStudents = new List<Student>();

            LoadingHelpers.UpdateMessage("Loading application data from SIMS database", global::Common.Shared.SharedEnums.MessageType.ConnectingToSims);
            this._simsApplications = this._simsPersonProcess.GetAllSimsApplications();
            Log.Event($"Total SIMS Applications: {this._simsApplications.Count}");
            // The status is compared after ToLowerTrim, so differently cased or padded forms of
            // "admitted" also keep an application out of the live list.
            this._simsLiveApplications = this._simsApplications.Where(s => s.ApplicationStatus.ToLowerTrim() != "admitted").ToList();
            Log.Event($"Total SIMS live Applications: {this._simsLiveApplications.Count}");

            LoadingHelpers.UpdateMessage("Loading student data from SIMS database", global::Common.Shared.SharedEnums.MessageType.ConnectingToSims);
            this._simsStudents = this._simsPersonProcess.GetAllSimsStudents();
            Log.Event($"Total SIMS Students: {this._simsStudents.Count}");
            // A student whose status is null or any value other than "leaver" after ToLowerTrim
            // counts as current.
            this._simsLeaverStudents = this._simsStudents.Where(s => s.StudentStatus.ToLowerTrim() == "leaver").ToList();
            Log.Event($"Total SIMS leaver Students: {this._simsLeaverStudents.Count}");

            // Load additional SIMS data
            this._simsPersonProcess.GetSimsDetailedData();
        }

        #region "Data retrieving"

        /// <summary>
        /// Rows follow the order of the selected students. IndexOf gives each row the position of
        /// its student's GalroLinId. Example: selected ids [A, B, C] and manual rows for C then A
        /// sort as A (0), C (2). A row whose id is absent from the list gets -1 and sorts first.
        /// </summary>
        public ObservableCollection<SimsMatchingPerson> GetManualMatchingStudents()
        {
            var galroLinIds = this._selectedStudents.Select(s => s.GalroLinId).Where(id => id.IsNotNullOrWhiteSpace()).ToList();
            return this._manualMatchingStudents.IsEmpty()
                ? new ObservableCollection<SimsMatchingPerson>()
                : this._manualMatchingStudents.Where(s => s.IsManualMatch).OrderBy(s => galroLinIds.IndexOf(s.GalroLinStudent.GalroLinId))
                    .ToObservableCollection();
        }

        /// <summary>
        /// Same ordering as above, for rows flagged as auto matches (IsManualMatch false).
        /// </summary>
        public ObservableCollection<SimsMatchingPerson> GetAutoMatchingStudents()
        {
            var galroLinIds = this._selectedStudents.Select(s => s.GalroLinId).Where(id => id.IsNotNullOrWhiteSpace()).ToList();
            return this._autoMatchingStudents.IsEmpty()
                ? new ObservableCollection<SimsMatchingPerson>()
                : this._autoMatchingStudents.Where(s => !s.IsManualMatch).OrderBy(s => galroLinIds.IndexOf(s.GalroLinStudent.GalroLinId))
                    .ToObservableCollection();
        }

        /// <summary>
        /// When the field has rows, it is returned itself, so callers that edit the result change
        /// this instance's state. Only an empty collection is swapped for a fresh one. The same
        /// holds for the two list getters below and the contact getters.
        /// </summary>
        public ObservableCollection<SimsMatchingPerson> GetMismatchingStudents() => this._mismatchingStudents.IsEmpty() ? new ObservableCollection<SimsMatchingPerson>() : this._mismatchingStudents;

        public List<SimsMatchingPerson> GetAllSimsApplications() => this._simsApplications.IsEmpty() ? new List<SimsMatchingPerson>() : this._simsApplications;

        public List<SimsMatchingPerson> GetAllSimsStudents() => this._simsStudents.IsEmpty() ? new List<SimsMatchingPerson>() : this._simsStudents;

        /// <summary>
        /// Unlike the getters above, these three return Clone() of the list. Their empty test is on
        /// the selected students rather than on the list they return.
        /// </summary>
        public ObservableCollection<Student> GetNewApplications() => this._selectedStudents.IsEmpty() ? new ObservableCollection<Student>() : this._newApplications.Clone();

        public ObservableCollection<Student> GetExistingApplications() => this._selectedStudents.IsEmpty() ? new ObservableCollection<Student>() : this._existingApplications.Clone();

        public ObservableCollection<Student> GetExistingStudents() => this._selectedStudents.IsEmpty() ? new ObservableCollection<Student>() : this._existingStudents.Clone();

        /// <summary>
        /// No empty check here: the stored list is returned directly.
        /// </summary>
        public List<SimsMatchingPerson> GetSimsLiveApplications() => this._simsLiveApplications;

        public List<SimsMatchingPerson> GetSimsStudents() => this._simsStudents;

        #endregion

        #region "Contact data"

        public ObservableCollection<SimsMatchingPerson> GetMatchingContacts() => this._matchingContacts.IsEmpty() ? new ObservableCollection<SimsMatchingPerson>() : this._matchingContacts;

        public ObservableCollection<SimsMatchingPerson> GetMismatchingContacts() => this._mismatchingContacts.IsEmpty() ? new ObservableCollection<SimsMatchingPerson>() : this._mismatchingContacts;

        #endregion

        /// <summary>
        /// Files each selected student by key identifiers, in fixed precedence. First the
        /// application reference number against live applications, then the pupil number against
        /// students and then live applications, then SimsStudentId or admission number against
        /// students, and last SimsApplicationId against all applications. The first hit wins, and
        /// continue skips the rest. The selected student is updated before a clone is stored, so
        /// the page lists and the selection agree. Returns false if SIMS loading reported errors,
        /// or after logging an exception; in the latter case anything filed before the throw stays
        /// filed.
        /// </summary>
        public bool CategorizeData()
        {
            // Check for errors
            if (this._simsPersonProcess.HasErrors)
            {
                return false;
            }
            try
            {
                // Every path through this body ends with the student cloned into exactly one of
                // four lists: existing applications, existing students, new applications or
                // not-matched students. Parents are sorted first, before any continue, so they are
                // handled for every student.
                foreach (var student in this._selectedStudents)
                {
                    // Prepare contact data
                    if (student.Parents is not null)
                    {
                        foreach (var contact in student.Parents)
                        {
                            // Contacts are split by SimsContactId alone. No id means a new contact
                            // awaiting matching; an id means an update whose SIMS record
                            // CategorizeContacts checks later.
                            if (!contact.SimsContactId.HasValue)
                            {
                                // New contacts
                                contact.SyncType = ContactSyncType.ImportNewContact;
                                this._notMatchedContacts.Add(contact);
                            }
                            else
                            {
                                // Existing contacts
                                contact.SyncType = ContactSyncType.UpdateExistingContact;
                                this._existingContacts.Add(contact);
                            }
                        }
                    }

                    // Find and populate SIMS Application Id if possible
                    if(student.ApplicationReferenceNumber.IsNotNullOrWhiteSpace())
                    {
                        // Both sides are compared after ToLowerTrim, so "AB12 " on the import
                        // matches "ab12" in SIMS. Only live applications count, so a reference on
                        // an admitted application falls through to the checks below.
                        var matchingSimsApplicationById = this._simsLiveApplications.FirstOrDefault(x =>
                            x.ApplicationReferenceNumber != null &&
                            x.ApplicationReferenceNumber.ToLowerTrim() == student.ApplicationReferenceNumber.ToLowerTrim());
                        if (matchingSimsApplicationById is not null)
                        {
                            // Existing applications
                            student.ImportType = ImportType.ExistingApplications;
                            student.SimsApplicationId = matchingSimsApplicationById.SimsApplicationId;
                            student.MatchedToSimsBy = "application_reference_number";
                            this._existingApplications.Add(student.Clone());
                            continue;
                        }
                    }
                    // Find and populate SIMS Person Id if possible
                    if (student.UniquePupilNumber.IsNotNullOrWhiteSpace())
                    {
                        // Searches all SIMS students, leavers included. A leaver hit is checked
                        // first: the import becomes a new application linked to the old person id,
                        // with no MatchedToSimsBy set.
                        var matchingStudentWithUniquePupilNumber = this._simsStudents.FirstOrDefault(s =>
                            s.UniquePupilNumber != null &&
                            s.UniquePupilNumber.ToLowerTrim() == student.UniquePupilNumber.ToLowerTrim());
                        if (matchingStudentWithUniquePupilNumber is not null)
                        {
                            if (this._simsLeaverStudents.Contains(matchingStudentWithUniquePupilNumber))
                            {
                                student.SimsStudentId = matchingStudentWithUniquePupilNumber.SimsPersonId;
                                student.ImportType = ImportType.NewApplications;
                                this._newApplications.Add(student.Clone());
                                continue;
                            }

                            // Existing students
                            student.ImportType = ImportType.ExistingStudents;
                            student.SimsStudentId = matchingStudentWithUniquePupilNumber.SimsPersonId;
                            student.MatchedToSimsBy = "unique_pupil_number";
                            this._existingStudents.Add(student.Clone());
                            continue;
                        }
                        
                        // Reached only when no SIMS student has this pupil number.
                        var matchingApplicationWithUniquePupilNumber = this._simsLiveApplications.FirstOrDefault(a =>
                            a.UniquePupilNumber != null &&
                            a.UniquePupilNumber.ToLowerTrim() == student.UniquePupilNumber.ToLowerTrim());
                        if (matchingApplicationWithUniquePupilNumber is not null)
                        {
                            // Existing applications
                            student.ImportType = ImportType.ExistingApplications;
                            student.SimsApplicationId = matchingApplicationWithUniquePupilNumber.SimsApplicationId;
                            student.MatchedToSimsBy = "unique_pupil_number";
                            this._existingApplications.Add(student.Clone());
                            continue;
                        }
                    }

                    // Set when the student carries a SIMS student id or admission number that
                    // finds no SIMS student, so the application lookup below still runs.
                    var needFindAlternativeForUnlinkedApplication = false;
                    if (student.SimsStudentId is not null || student.SimsAdmissionNumber.IsNotNullOrWhiteSpace())
                    {
                        // One pass tests both keys. The first SIMS student in list order that
                        // matches either the stored person id or the admission number wins. A
                        // blank admission number never matches.
                        var matchingStudentUsingSimsAdmissionNumber = this._simsStudents.FirstOrDefault(s => s.SimsPersonId == student.SimsStudentId|| (student.SimsAdmissionNumber.IsNotNullOrWhiteSpace() && s.SimsAdmissionNumber == student.SimsAdmissionNumber));
                        if (matchingStudentUsingSimsAdmissionNumber is not null)
                        {
                            if (this._simsLeaverStudents.Contains(matchingStudentUsingSimsAdmissionNumber))
                            {
                                student.SimsStudentId = matchingStudentUsingSimsAdmissionNumber.SimsPersonId;
                                student.ImportType = ImportType.NewApplications;
                                this._newApplications.Add(student.Clone());
                                continue;
                            }

                            // Existing students
                            student.ImportType = ImportType.ExistingStudents;
                            // The label is worked out before the next line overwrites
                            // SimsStudentId; swapping the two lines would always report
                            // sims_student_id. Example: stored id 5 and an admission number hit on
                            // person 9 give sims_admission_number, then SimsStudentId becomes 9.
                            student.MatchedToSimsBy = matchingStudentUsingSimsAdmissionNumber.SimsPersonId == student.SimsStudentId ? "sims_student_id" : "sims_admission_number";
                            student.SimsStudentId = matchingStudentUsingSimsAdmissionNumber.SimsPersonId;
                            this._existingStudents.Add(student.Clone());
                            continue;
                        }

                        // Try to find as applications
                        needFindAlternativeForUnlinkedApplication = true;
                    }

                    // && binds tighter than ||, so this reads (no student id and no admission
                    // number) or the flag above. Given the checks above, every student still
                    // unfiled reaches this block.
                    if (student.SimsStudentId is null && student.SimsAdmissionNumber.IsNullOrWhiteSpace() || needFindAlternativeForUnlinkedApplication)
                    {
                        // Still try to find a match in applications
                        if (student.SimsApplicationId is null)
                        {
                            // New applications
                            student.ImportType = ImportType.NewApplications;
                            this._notMatchedStudents.Add(student.Clone());
                            continue;
                        }

                        // Searches all applications, admitted ones included, since an admitted
                        // application leads to the SIMS student lookup below.
                        var existingApplication = this._simsApplications.FirstOrDefault(a => a.SimsApplicationId == student.SimsApplicationId);
                        if (existingApplication is null)
                        {
                            student.ImportType = ImportType.NewApplications;
                            this._notMatchedStudents.Add(student.Clone());
                            continue;
                        }

                        // Only add matching for live applications      
                        if (existingApplication.ApplicationStatus.ToLowerTrim() != "admitted")
                        {
                            student.ImportType = ImportType.ExistingApplications;
                            student.MatchedToSimsBy = "sims_application_id";
                            this._existingApplications.Add(student.Clone());
                            continue;
                        }

                        // If the application is deleted and created to a Student already, we will create this application as a student
                        var existingSimsStudent = this._simsStudents.FirstOrDefault(s => s.SimsPersonId == existingApplication.SimsPersonId);
                        if (existingSimsStudent is not null)
                        {
                            if (this._simsLeaverStudents.Contains(existingSimsStudent))
                            {
                                student.SimsStudentId = existingSimsStudent.SimsPersonId;
                                student.ImportType = ImportType.NewApplications;
                                this._newApplications.Add(student.Clone());
                                continue;
                            }

                            // Existing students
                            student.ImportType = ImportType.ExistingStudents;
                            student.SimsStudentId = existingSimsStudent.SimsPersonId;
                            student.MatchedToSimsBy = "sims_student_id";
                            this._existingStudents.Add(student.Clone());
                        }
                        else
                        {
                            student.ImportType = ImportType.NewApplications;
                            this._notMatchedStudents.Add(student.Clone());
                        }
                    }
                }

                if (this._notMatchedContacts.Any())
                {
                    // Sorting replaces the list with a new one. The contact objects stay the same
                    // ones held in the students' Parents.
                    this._notMatchedContacts = this._notMatchedContacts.OrderBy(x => x.Forename).ThenBy(x => x.Surname).ToList();
                }
            }
            catch (Exception ex)
            {
                Log.All("Exception occurs while trying to categorize applications and students", ex, global::Common.Shared.SharedEnums.LogLevel.Severe);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs name matching for students CategorizeData could not file. UpdateMatchingData then
        /// links SIMS records to the filed students, and CheckMismatchingStudents flags
        /// disagreements among them.
        /// </summary>
        public void CheckStudentMatching()
        {
            FindMatchingStudents(this._notMatchedStudents);
            this.UpdateMatchingData();
            this.CheckMismatchingStudents();
        }

        /// <summary>
        /// Runs sixteen filters over the candidate pool: exact names, word containment either way,
        /// equality with a nickname, and nickname containment. Each kind covers the four
        /// legal/preferred pairings of the SIMS person's names. Every filter's hits go to
        /// UpdatePotentialMatchApplicants, so a person passing several filters is recorded several
        /// times. FindMatchingStudents calls this four times per student, giving up to 64 entries
        /// for one person; that count becomes its score.
        /// </summary>
        private void CheckMatchingStudent(Student notMatchedStudent, string forename, string surname, List<SimsMatchingPerson> simsPotentialApplicants)
        {
            // Match upper case
            var potentialApplicants = simsPotentialApplicants.Where(s => s.LegalForename.ToLowerTrim() == forename.ToLowerTrim()
                                                                         && s.LegalSurname.ToLowerTrim() == surname.ToLowerTrim()).ToList();
            this.UpdatePotentialMatchApplicants(potentialApplicants, notMatchedStudent);

            potentialApplicants = simsPotentialApplicants.Where(s => s.LegalForename.ToLowerTrim() == forename.ToLowerTrim() && s.PreferredSurname.ToLowerTrim() == surname.ToLowerTrim()).ToList();
            this.UpdatePotentialMatchApplicants(potentialApplicants, notMatchedStudent);

            potentialApplicants = simsPotentialApplicants.Where(s => s.PreferredForename.ToLowerTrim() == forename.ToLowerTrim() && s.LegalSurname.ToLowerTrim() == surname.ToLowerTrim()).ToList();
            this.UpdatePotentialMatchApplicants(potentialApplicants, notMatchedStudent);

            potentialApplicants = simsPotentialApplicants.Where(s => s.PreferredForename.ToLowerTrim() == forename.ToLowerTrim() && s.PreferredSurname.ToLowerTrim() == surname.ToLowerTrim()).ToList();
            this.UpdatePotentialMatchApplicants(potentialApplicants, notMatchedStudent);

            // Match by contain words
            potentialApplicants = simsPotentialApplicants.Where(s => s.LegalForename.ContainWords(forename) && s.LegalSurname.ContainWords(surname)
                                                                     || (s.LegalForename.ContainWords(forename) && surname.ContainWords(s.LegalSurname))
                                                                     || (forename.ContainWords(s.LegalForename) && s.LegalSurname.ContainWords(surname))
                                                                     || forename.ContainWords(s.LegalForename) && surname.ContainWords(s.LegalSurname)).ToList();
            this.UpdatePotentialMatchApplicants(potentialApplicants, notMatchedStudent);

            potentialApplicants = simsPotentialApplicants.Where(s => s.LegalForename.ContainWords(forename) && s.PreferredSurname.ContainWords(surname)
                                                                     || (s.LegalForename.ContainWords(forename) && surname.ContainWords(s.PreferredSurname))
                                                                     || (forename.ContainWords(s.LegalForename) && s.PreferredSurname.ContainWords(surname))
                                                                     || forename.ContainWords(s.LegalForename) && surname.ContainWords(s.PreferredSurname)).ToList();
            this.UpdatePotentialMatchApplicants(potentialApplicants, notMatchedStudent);

            potentialApplicants = simsPotentialApplicants.Where(s => s.PreferredForename.ContainWords(forename) && s.LegalSurname.ContainWords(surname)
                                                                     || (s.PreferredForename.ContainWords(forename) && surname.ContainWords(s.LegalSurname))
                                                                     || (forename.ContainWords(s.PreferredForename) && s.LegalSurname.ContainWords(surname))
                                                                     || forename.ContainWords(s.PreferredForename) && surname.ContainWords(s.LegalSurname)).ToList();
            this.UpdatePotentialMatchApplicants(potentialApplicants, notMatchedStudent);

            potentialApplicants = simsPotentialApplicants.Where(s => s.PreferredForename.ContainWords(forename) && s.PreferredSurname.ContainWords(surname)
                                                                     || (s.PreferredForename.ContainWords(forename) && surname.ContainWords(s.PreferredSurname))
                                                                     || (forename.ContainWords(s.PreferredForename) && s.PreferredSurname.ContainWords(surname))
                                                                     || forename.ContainWords(s.PreferredForename) && surname.ContainWords(s.PreferredSurname)).ToList();
            this.UpdatePotentialMatchApplicants(potentialApplicants, notMatchedStudent);

            // Match by nick names
            var similarForenames = HistoricDocument.FindPossibleNicknames(forename);
            var similarSurnames = HistoricDocument.FindPossibleNicknames(surname);

            // A SIMS person passes when some nickname of the forename and some nickname of the
            // surname equal its names after ToLowerTrim.
            potentialApplicants = simsPotentialApplicants.Where(s => similarForenames.Any(n => n.ToLowerTrim() == s.LegalForename.ToLowerTrim())
                                                                     && similarSurnames.Any(n => n.ToLowerTrim() == s.LegalSurname.ToLowerTrim())).ToList();
            this.UpdatePotentialMatchApplicants(potentialApplicants, notMatchedStudent);

            potentialApplicants = simsPotentialApplicants.Where(s => similarForenames.Any(n => n.ToLowerTrim() == s.LegalForename.ToLowerTrim())
                                                                     && similarSurnames.Any(n => n.ToLowerTrim() == s.PreferredSurname.ToLowerTrim())).ToList();
           this.UpdatePotentialMatchApplicants(potentialApplicants, notMatchedStudent);
            
            potentialApplicants = simsPotentialApplicants.Where(s => similarForenames.Any(n => n.ToLowerTrim() == s.PreferredForename.ToLowerTrim())
                                                                     && similarSurnames.Any(n => n.ToLowerTrim() == s.LegalSurname.ToLowerTrim())).ToList();
            this.UpdatePotentialMatchApplicants(potentialApplicants, notMatchedStudent);
            
            potentialApplicants = simsPotentialApplicants.Where(s => similarForenames.Any(n => n.ToLowerTrim() == s.PreferredForename.ToLowerTrim())
                                                                     && similarSurnames.Any(n => n.ToLowerTrim() == s.PreferredSurname.ToLowerTrim())).ToList();
            this.UpdatePotentialMatchApplicants(potentialApplicants, notMatchedStudent);

            // Match contain nick names
            potentialApplicants = simsPotentialApplicants.Where(s => similarForenames.Any(n => n.ContainWords(s.LegalForename))
                                                                     && similarSurnames.Any(n => n.ContainWords(s.LegalSurname))
                                                                     || similarForenames.Any(n => n.ContainWords(s.LegalForename))
                                                                     && similarSurnames.Any(n => s.LegalSurname.ContainWords(n))
                                                                     || similarForenames.Any(n => s.LegalForename.ContainWords(n))
                                                                     && similarSurnames.Any(n => n.ContainWords(s.LegalSurname))
                                                                     || similarForenames.Any(n => s.LegalForename.ContainWords(n))
                                                                     && similarSurnames.Any(n => s.LegalSurname.ContainWords(n))).ToList();
            this.UpdatePotentialMatchApplicants(potentialApplicants, notMatchedStudent);

            potentialApplicants = simsPotentialApplicants.Where(s => similarForenames.Any(n => n.ContainWords(s.LegalForename))
                                                                     && similarSurnames.Any(n => n.ContainWords(s.PreferredSurname))
                                                                     || similarForenames.Any(n => n.ContainWords(s.LegalForename))
                                                                     && similarSurnames.Any(n => s.PreferredSurname.ContainWords(n))
                                                                     || similarForenames.Any(n => s.LegalForename.ContainWords(n))
                                                                     && similarSurnames.Any(n => n.ContainWords(s.PreferredSurname))
                                                                     || similarForenames.Any(n => s.LegalForename.ContainWords(n))
                                                                     && similarSurnames.Any(n => s.PreferredSurname.ContainWords(n))).ToList();
            this.UpdatePotentialMatchApplicants(potentialApplicants, notMatchedStudent);
            
            potentialApplicants = simsPotentialApplicants.Where(s => similarForenames.Any(n => n.ContainWords(s.PreferredForename))
                                                                     && similarSurnames.Any(n => n.ContainWords(s.LegalSurname))
                                                                     || similarForenames.Any(n => n.ContainWords(s.PreferredForename))
                                                                     && similarSurnames.Any(n => s.LegalSurname.ContainWords(n))
                                                                     || similarForenames.Any(n => s.PreferredForename.ContainWords(n))
                                                                     && similarSurnames.Any(n => n.ContainWords(s.LegalSurname))
                                                                     || similarForenames.Any(n => s.PreferredForename.ContainWords(n))
                                                                     && similarSurnames.Any(n => s.LegalSurname.ContainWords(n))).ToList();
            this.UpdatePotentialMatchApplicants(potentialApplicants, notMatchedStudent);
            
            potentialApplicants = simsPotentialApplicants.Where(s => similarForenames.Any(n => n.ContainWords(s.PreferredForename))
                                                                     && similarSurnames.Any(n => n.ContainWords(s.PreferredSurname))
                                                                     || similarForenames.Any(n => n.ContainWords(s.PreferredForename))
                                                                     && similarSurnames.Any(n => s.PreferredSurname.ContainWords(n))
                                                                     || similarForenames.Any(n => s.PreferredForename.ContainWords(n))
                                                                     && similarSurnames.Any(n => n.ContainWords(s.PreferredSurname))
                                                                     || similarForenames.Any(n => s.PreferredForename.ContainWords(n))
                                                                     && similarSurnames.Any(n => s.PreferredSurname.ContainWords(n))).ToList();
            this.UpdatePotentialMatchApplicants(potentialApplicants, notMatchedStudent);
        }

        /// <summary>
        /// Records one filter's hits. If any hit is a leaver, only the leavers are recorded, each
        /// as a clone of the imported student carrying that leaver's person id, and non-leaver hits
        /// from the same filter are dropped. Otherwise all hits join the potential applicants.
        /// Example: hits [live application X, leaver Y] add one clone for Y and nothing for X.
        /// </summary>
        private void UpdatePotentialMatchApplicants(List<SimsMatchingPerson> matchingStudents, Student notMatchedStudent)
        {
            // An empty batch adds nothing, so filters that find no one leave the score counts
            // unchanged.
            if (matchingStudents.IsEmpty())
            {
                return;
            }

            var matchingLeaverStudents = matchingStudents.Where(s => s.StudentStatus.ToLowerTrim() == "leaver").ToList();
            if (matchingLeaverStudents.Any())
            {
                foreach (var matchingStudent in matchingLeaverStudents)
                {
                    var newApplicationFromLeaver = notMatchedStudent.Clone();
                    newApplicationFromLeaver.SimsStudentId = matchingStudent.SimsPersonId;
                    newApplicationFromLeaver.ImportType = ImportType.NewApplications;
                    this._newApplicationsFromLeavers.Add(newApplicationFromLeaver);
                }
            }
            else
            {
                this._potentialMatchApplicants.AddRange(matchingStudents);
            }
        }

        /// <summary>
        /// Reverts students the user unlinked from their SIMS match and runs name matching again
        /// for them. Each one leaves the existing-application and existing-student lists, has its
        /// SIMS keys, import type and sync fields cleared, and loses its mismatch row.
        /// FindMatchingStudents then receives these same objects, so any new row links to them.
        /// CheckMismatchingStudents is not run again.
        /// </summary>
        public void UpdateUnlinkedStudentData(List<Student> unlinkedSimsStudents)
        {
            // Members are taken from the selected students by GalroLinId, not from the argument;
            // the argument only says which ids to revert.
            var unlinkedApplications = this._selectedStudents.Where(s => unlinkedSimsStudents.Any(a => a.GalroLinId == s.GalroLinId)).ToObservableCollection();
            foreach (var unlinkedStudent in unlinkedApplications)
            {
                // Revert changes in New Application page
                var existingApplication = this._existingApplications.FirstOrDefault(a => a.GalroLinId == unlinkedStudent.GalroLinId);
                if (existingApplication is not null)
                {
                    this._existingApplications.Remove(existingApplication);
                }
                
                // Revert changes in New Student page
                var existingStudent = this._existingStudents.FirstOrDefault(s => s.GalroLinId == unlinkedStudent.GalroLinId);
                if (existingStudent is not null)
                {
                    this._existingStudents.Remove(existingStudent);
                }
                
                // Looked up again by GalroLinId. With unique ids this is the same object as
                // unlinkedStudent, so both blocks set the same fields on one object.
                var matchedFilteredApplication = this._selectedStudents.FirstOrDefault(s => s.GalroLinId == unlinkedStudent.GalroLinId);
                if (matchedFilteredApplication is not null)
                {
                    // Clearing every key leaves FindMatchingStudents only name, birthday and
                    // gender to go on.
                    matchedFilteredApplication.SimsApplicationId = null;
                    matchedFilteredApplication.SimsStudentId = null;
                    matchedFilteredApplication.ApplicationReferenceNumber = null;
                    matchedFilteredApplication.UniquePupilNumber = null;
                    matchedFilteredApplication.SimsAdmissionNumber = null;
                    matchedFilteredApplication.ImportType = ImportType.NewApplications;
                    matchedFilteredApplication.MatchedToSimsBy = string.Empty;
                    matchedFilteredApplication.LastSimsSyncedAt = null;
                    matchedFilteredApplication.ImportedOn = DateTime.MinValue;
                }
    
                unlinkedStudent.SimsApplicationId = null;
                unlinkedStudent.SimsStudentId = null;
                unlinkedStudent.ApplicationReferenceNumber = null;
                unlinkedStudent.UniquePupilNumber = null;
                unlinkedStudent.SimsAdmissionNumber = null;
                unlinkedStudent.ImportType = ImportType.NewApplications;
                unlinkedStudent.MatchedToSimsBy = string.Empty;
                unlinkedStudent.LastSimsSyncedAt = null;
                unlinkedStudent.ImportedOn = DateTime.MinValue;
                
                // Remove from Mismatching data
                var mismatchingStudent = this._mismatchingStudents.FirstOrDefault(s => s.GalroLinStudent.GalroLinId == unlinkedStudent.GalroLinId);
                this._mismatchingStudents.Remove(mismatchingStudent);
            }

            // Name matching runs over only the reverted students. Rows it creates get Index values
            // continuing from the last run.
            this.FindMatchingStudents(unlinkedApplications.ToList());
            this.UpdateMatchingData();
        }

        /// <summary>
        /// Unlinks parents by clearing GalroLinId and SimsAddressId on any selected student's
        /// parent whose GalroLinId equals one in the argument. Argument entries with a null
        /// GalroLinId never match, and students whose Parents IsEmpty are skipped.
        /// </summary>
        public void UpdateUnlinkedContactData(List<Parent> unlinkedContacts)
        {
            foreach (var student in this._selectedStudents)
            {
                if (student.Parents.IsEmpty())
                {
                    continue;
                }
                
                foreach (var parent in student.Parents)
                {
                    if (unlinkedContacts.FirstOrDefault(c => c?.GalroLinId != null && c.GalroLinId == parent.GalroLinId) is not null)
                    {
                        parent.GalroLinId = null;
                        parent.SimsAddressId = null;
                    }                    
                }
            }
        }

        /// <summary>
        /// Compares each filed application with its live SIMS application, and each filed student
        /// with its SIMS student, using the ids CategorizeData stored. Filed records whose SIMS
        /// record is not found are passed over.
        /// </summary>
        private void CheckMismatchingStudents()
        {
            foreach (var existingApplication in this._existingApplications)
            {
                var mSimsApplication = this._simsLiveApplications.FirstOrDefault(a => a.SimsApplicationId == existingApplication.SimsApplicationId).Clone();
                if (mSimsApplication is not null)
                {
                    this.CheckMismatchingStudent(existingApplication, mSimsApplication);
                }
            }

            foreach (var existingStudent in this._existingStudents)
            {
                var mSimsStudent = this._simsStudents.FirstOrDefault(s => s.SimsPersonId == existingStudent.SimsStudentId).Clone();
                if (mSimsStudent is not null)
                {
                    this.CheckMismatchingStudent(existingStudent, mSimsStudent);
                }
            }
        }

        /// <summary>
        /// Builds at most one row per record. Gender and birthday differences set flags on a clone.
        /// The name is then tried eight ways: four direct pairings of legal and preferred names,
        /// and the same four through nickname lists. If any passes, the row is kept only when a
        /// flag was set. If none passes, a name-mismatch row is always added, carrying any flags
        /// already set.
        /// </summary>
        private void CheckMismatchingStudent(Student existingStudent, SimsMatchingPerson matchingSimsPerson)
        {
            var mSimsStudent = matchingSimsPerson.Clone();
            // Gender does not match
            if (existingStudent.Gender.ToLowerTrim() != matchingSimsPerson.Gender.ToLowerTrim())
            {
                mSimsStudent.GalroLinStudent = existingStudent;
                mSimsStudent.IsGenderMismatched = true;
            }

            // Birthday does not match
            if (existingStudent.Birthday.GetDay() != matchingSimsPerson.Birthday.GetDay())
            {
                mSimsStudent.GalroLinStudent = existingStudent;
                mSimsStudent.IsBirthdayMismatched = true;
            }

            // Check name matching
            // 1. Forename vs Forename
            if (Extensions.HasNameMatching(matchingSimsPerson, existingStudent.LegalForename, existingStudent.LegalSurname))
            {
                this.CheckMismatchingStudent(mSimsStudent);
                return;
            }

            if (Extensions.HasNameMatching(matchingSimsPerson, existingStudent.LegalForename, existingStudent.PreferredSurname))
            {
                this.CheckMismatchingStudent(mSimsStudent);
                return;
            }

            if (Extensions.HasNameMatching(matchingSimsPerson, existingStudent.PreferredForename, existingStudent.LegalSurname))
            {
                this.CheckMismatchingStudent(mSimsStudent);
                return;
            }

            if (Extensions.HasNameMatching(matchingSimsPerson, existingStudent.PreferredForename, existingStudent.PreferredSurname))
            {
                this.CheckMismatchingStudent(mSimsStudent);
                return;
            }

            // 2. Similar nickname
            var similarForenames = HistoricDocument.FindPossibleNicknames(existingStudent.LegalForename);
            var similarSurnames = HistoricDocument.FindPossibleNicknames(existingStudent.LegalSurname);
            if (Extensions.HasNameMatching(matchingSimsPerson, similarForenames, similarSurnames))
            {
                this.CheckMismatchingStudent(mSimsStudent);
                return;
            }

            similarForenames = HistoricDocument.FindPossibleNicknames(existingStudent.LegalForename);
            similarSurnames = HistoricDocument.FindPossibleNicknames(existingStudent.PreferredSurname);
            if (Extensions.HasNameMatching(matchingSimsPerson, similarForenames, similarSurnames))
            {
                this.CheckMismatchingStudent(mSimsStudent);
                return;
            }

            similarForenames = HistoricDocument.FindPossibleNicknames(existingStudent.PreferredForename);
            similarSurnames = HistoricDocument.FindPossibleNicknames(existingStudent.LegalSurname);
            if (Extensions.HasNameMatching(matchingSimsPerson, similarForenames, similarSurnames))
            {
                this.CheckMismatchingStudent(mSimsStudent);
                return;
            }

            similarForenames = HistoricDocument.FindPossibleNicknames(existingStudent.PreferredForename);
            similarSurnames = HistoricDocument.FindPossibleNicknames(existingStudent.PreferredSurname);
            if (Extensions.HasNameMatching(matchingSimsPerson, similarForenames, similarSurnames))
            {
                this.CheckMismatchingStudent(mSimsStudent);
                return;
            }

            // Set Flag for data rows
            mSimsStudent.IsAlternativeRow = this._mismatchingStudents.Count % 2 == 1;
            mSimsStudent.IsNameMismatched = true;
            mSimsStudent.GalroLinStudent = existingStudent;
            // The linked student is the object from the existing lists, so filling Telephone and
            // Address here changes that record too.
            mSimsStudent.GalroLinStudent.Telephone = mSimsStudent.GalroLinStudent.Telephones.ToTelephone();
            mSimsStudent.GalroLinStudent.Address = mSimsStudent.GalroLinStudent.SingleLineAddress();
            this._mismatchingStudents.Add(mSimsStudent);
        }

        /// <summary>
        /// Keeps a name-matched record only when gender or birthday disagreed. In the caller, those
        /// flags are raised together with GalroLinStudent, whose Telephone and Address are filled
        /// here.
        /// </summary>
        private void CheckMismatchingStudent(SimsMatchingPerson mismatchStudent)
        {
            if (mismatchStudent.IsGenderMismatched || mismatchStudent.IsBirthdayMismatched)
            {
                // Set Flag for data rows
                mismatchStudent.IsAlternativeRow = this._mismatchingStudents.Count % 2 == 1;
                mismatchStudent.GalroLinStudent.Telephone = mismatchStudent.GalroLinStudent.Telephones.ToTelephone();
                mismatchStudent.GalroLinStudent.Address = mismatchStudent.GalroLinStudent.SingleLineAddress();
                this._mismatchingStudents.Add(mismatchStudent);
            }
        }

        /// <summary>
        /// Contact version of the student check; only the name is compared, first directly and then
        /// through nickname lists. A name mismatch always adds a row linked to the imported parent.
        /// A name match adds a row only through the overload below, which reads the flags on the
        /// clone of the SIMS record. A null parent or SIMS person adds nothing.
        /// </summary>
        private void CheckMismatchingContact(Parent existingParent, SimsMatchingPerson matchingSimsPerson)
        {
            if(existingParent is null || matchingSimsPerson is null)
            {
                return;
            }
            var mSimsContact = matchingSimsPerson.Clone();

            // Check name matching
            // 1. Forename vs Forename
            if (Extensions.HasNameMatching(matchingSimsPerson, existingParent.Forename, existingParent.Surname))
            {
                this.CheckMismatchingContact(mSimsContact);
                return;
            }

            // 2. Similar nickname
            var similarForenames = HistoricDocument.FindPossibleNicknames(existingParent.Forename);
            var similarSurnames = HistoricDocument.FindPossibleNicknames(existingParent.Surname);
            if (Extensions.HasNameMatching(matchingSimsPerson, similarForenames, similarSurnames))
            {
                this.CheckMismatchingContact(mSimsContact);
                return;
            }

            // Set Flag for data rows
            mSimsContact.IsAlternativeRow = this._mismatchingContacts.Count % 2 == 1;
            mSimsContact.IsNameMismatched = true;
            mSimsContact.GalroLinParent = existingParent;
            mSimsContact.GalroLinParent.Telephone = mSimsContact.GalroLinParent.Telephones.ToTelephone();
            this._mismatchingContacts.Add(mSimsContact);
        }

        private void CheckMismatchingContact(SimsMatchingPerson mismatchContact)
        {
            if (mismatchContact.IsGenderMismatched || mismatchContact.IsBirthdayMismatched)
            {
                // Set Flag for data rows
                mismatchContact.IsAlternativeRow = this._mismatchingContacts.Count % 2 == 1;
                mismatchContact.GalroLinParent.Telephone = mismatchContact.GalroLinParent.Telephones.ToTelephone();
                this._mismatchingContacts.Add(mismatchContact);
            }
        }

        /// <summary>
        /// For each student, builds a candidate pool of SIMS students and live applications sharing
        /// its birthday day and gender. It runs CheckMatchingStudent for the four name pairings and
        /// scores each candidate by how often it was recorded. Non-leaver candidates lead to a
        /// manual or auto row through UpdateMatchingStudents. Leaver-only results or an empty pool
        /// add the student to new applications.
        /// </summary>
        private void FindMatchingStudents(List<Student> notMatchedStudents)
        {
            if (notMatchedStudents.IsEmpty())
            {
                return;
            }

            // Prepare for checking matching process
            this._potentialMatchApplicants = new List<SimsMatchingPerson>();
            this._newApplicationsFromLeavers = new List<Student>();
            foreach (var notMatchedStudent in notMatchedStudents)
            {
                // The scratch lists are reset per student, so scores never mix between students.
                this._potentialMatchApplicants = new List<SimsMatchingPerson>();
                this._newApplicationsFromLeavers = new List<Student>();

                // If forename and surname are empty => all SIMS applications are not matched with this import data => Add this application to New Application List
                if (notMatchedStudent.LegalForename.IsNullOrWhiteSpace() || notMatchedStudent.LegalSurname.IsNullOrWhiteSpace())
                {
                    this._newApplications.Add(notMatchedStudent);
                    continue;
                }

                // If we have DOB and Gender matching in this application, we need to find possible matching application
                // Find with the matching term
                var potentialMatchStudents = this._simsStudents.Where(s => s.Birthday.HasValue && s.Birthday.GetDay() == notMatchedStudent.Birthday.GetDay() && s.Gender.ToLowerTrim() == notMatchedStudent.Gender.ToLowerTrim()).ToList();
                potentialMatchStudents.AddRange(this._simsLiveApplications.Where(a => a.Birthday.HasValue && a.Birthday.GetDay() == notMatchedStudent.Birthday.GetDay() && a.Gender.ToLowerTrim() == notMatchedStudent.Gender.ToLowerTrim()));

                // Otherwise, let find with other approach
                if (potentialMatchStudents.IsEmpty())
                {
                    this._newApplications.Add(notMatchedStudent);
                    continue;
                }

                this.CheckMatchingStudent(notMatchedStudent, notMatchedStudent.LegalForename, notMatchedStudent.LegalSurname, potentialMatchStudents);
                this.CheckMatchingStudent(notMatchedStudent, notMatchedStudent.LegalForename, notMatchedStudent.PreferredSurname, potentialMatchStudents);
                this.CheckMatchingStudent(notMatchedStudent, notMatchedStudent.PreferredForename, notMatchedStudent.LegalSurname, potentialMatchStudents);
                this.CheckMatchingStudent(notMatchedStudent, notMatchedStudent.PreferredForename, notMatchedStudent.PreferredSurname, potentialMatchStudents);

                var uniqueApplicants = new List<SimsMatchingPerson>();
                var uniqueNewApplications = new List<Student>();
                // Mark/indicate Pupils/Applicants that match the imported record third
                foreach (var potentialMatchApplicant in this._potentialMatchApplicants)
                {
                    // The score is the number of times this person's UniqueId was recorded; the
                    // first copy keeps the score and later copies are skipped. Example: P recorded
                    // 5 times and Q twice gives [P:5, Q:2]. The score is written on the shared
                    // SIMS object itself, so a later student's run can overwrite it.
                    var matchingScore = this._potentialMatchApplicants.Count(a => a.UniqueId == potentialMatchApplicant.UniqueId);
                    if (uniqueApplicants.All(a => a.UniqueId != potentialMatchApplicant.UniqueId))
                    {
                        potentialMatchApplicant.MatchingScore = matchingScore;
                        uniqueApplicants.Add(potentialMatchApplicant);
                    }
                }

                foreach (var newApplication in this._newApplicationsFromLeavers)
                {
                    var matchingScore = this._newApplicationsFromLeavers.Count(a => a.UniqueId == newApplication.UniqueId);
                    if (uniqueNewApplications.All(a => a.UniqueId != newApplication.UniqueId))
                    {
                        newApplication.MatchingScore = matchingScore;
                        uniqueNewApplications.Add(newApplication);
                    }
                }

                // Order by Matching Score descending
                uniqueApplicants = uniqueApplicants.OrderByDescending(a => a.MatchingScore).ToList();
                uniqueNewApplications = uniqueNewApplications.OrderByDescending(a => a.MatchingScore).ToList();

                if (uniqueApplicants.IsEmpty()) 
                {
                    // If all Pupils/Applicants are left students, create this application as New Application
                    if(uniqueNewApplications.IsEmpty())
                    {
                        this._newApplications.Add(notMatchedStudent);
                    } 
                    else
                    {
                        // Prefers the leaver clone whose admission, pupil, application reference
                        // or learner number equals the import's; a null key never counts.
                        // Otherwise the clone with the highest score is used. Keys are compared
                        // exactly, without trimming or case folding.
                        var newApplication = uniqueNewApplications.FirstOrDefault(a =>
                            a.SimsAdmissionNumber is not null && a.SimsAdmissionNumber == notMatchedStudent.SimsAdmissionNumber ||
                            a.UniquePupilNumber is not null && a.UniquePupilNumber == notMatchedStudent.UniquePupilNumber ||
                            a.ApplicationReferenceNumber is not null && a.ApplicationReferenceNumber == notMatchedStudent.ApplicationReferenceNumber ||
                            a.UniqueLearnerNumber is not null && a.UniqueLearnerNumber == notMatchedStudent.UniqueLearnerNumber) ?? uniqueNewApplications.FirstOrDefault();
                        this._newApplications.Add(newApplication);
                    }
                }
                else 
                {
                    // If the unique mark is matching with the important key or the count of the potential applications equals to 1, we auto match this
                    // Otherwise, we need to manual matching
                    var potentialMatchingApplication = uniqueApplicants.FirstOrDefault(a =>
                        a.SimsAdmissionNumber is not null && a.SimsAdmissionNumber == notMatchedStudent.SimsAdmissionNumber ||
                        a.UniquePupilNumber is not null && a.UniquePupilNumber == notMatchedStudent.UniquePupilNumber ||
                        a.ApplicationReferenceNumber is not null && a.ApplicationReferenceNumber == notMatchedStudent.ApplicationReferenceNumber) ?? this._potentialMatchApplicants.FirstOrDefault();
                    this.UpdateMatchingStudents(potentialMatchingApplication, notMatchedStudent, uniqueApplicants.Count == 1);
                }
            }
        }

        /// <summary>
        /// Makes a display row from a clone of the SIMS person, with a fresh GUID UniqueId and the
        /// next Index, so two imports matched to the same person get separate rows. The row becomes
        /// an auto match only when canAutoMatch holds and the SIMS postcode is non-blank and equal
        /// by ==. Example: a single candidate with postcodes "X1 1XX" and "x1 1xx" still goes to
        /// manual matching.
        /// </summary>
        private void UpdateMatchingStudents(SimsMatchingPerson simsPerson, Student student, bool canAutoMatch)
        {
            var mSimsPerson = simsPerson.Clone();
            mSimsPerson.UniqueId = Guid.NewGuid().ToString();
            mSimsPerson.Index = this._studentsMatchingIndex++;
            mSimsPerson.StudentsMatchingOption = StudentsMatchingOptions.None;
            mSimsPerson.GalroLinStudent = student;
            // Telephone and Address are filled on the imported student object itself, as for
            // mismatch rows.
            mSimsPerson.GalroLinStudent.Telephone = student.Telephones.ToTelephone();
            mSimsPerson.GalroLinStudent.Address = student.SingleLineAddress();
            if (simsPerson.Postcode.IsNotNullOrWhiteSpace() && simsPerson.Postcode == student.Postcode && canAutoMatch)
            {
                mSimsPerson.IsManualMatch = false;
                mSimsPerson.StudentsMatchingOption = StudentsMatchingOptions.BestMatch;
                this._autoMatchingStudents.Add(mSimsPerson);
            }
            else
            {
                // Manual Matching Application has sims data matched with gender and birth day
                mSimsPerson.IsManualMatch = true;
                mSimsPerson.StudentsMatchingOption = StudentsMatchingOptions.None;
                this._manualMatchingStudents.Add(mSimsPerson);
            }
        }

        /// <summary>
        /// Sets GalroLinStudent for each filed record on the SIMS objects in the live-application
        /// and student lists, not on clones, so those shared lists carry the link. A SIMS object
        /// matched by several filed records keeps the last one.
        /// </summary>
        private void UpdateMatchingData()
        {
            foreach (var existingApplication in this._existingApplications)
            {
                var mSimsApplication = this._simsLiveApplications.FirstOrDefault(p => p.SimsApplicationId == existingApplication.SimsApplicationId);
                if (mSimsApplication is not null)
                {
                    mSimsApplication.GalroLinStudent = existingApplication;
                }
            }

            foreach (var existingStudent in this._existingStudents)
            {
                var simsStudent = this._simsStudents.FirstOrDefault(p => p.SimsPersonId == existingStudent.SimsStudentId);
                if (simsStudent is not null)
                {
                    simsStudent.GalroLinStudent = existingStudent;
                }
            }
        }

        /// <summary>
        /// Turns rejected matches back into new applications. Each row is found by UniqueId, first
        /// among manual rows and then among auto rows. It is removed, and its imported student is
        /// cloned with SimsStudentId cleared. Ids found in neither list are ignored.
        /// </summary>
        public void UpdateInvalidManualMatchingStudents(List<SimsMatchingPerson> invalidMatchingStudents)
        {
            foreach (var invalidMatchingStudent in invalidMatchingStudents)
            {
                var matchingStudent = this._manualMatchingStudents.FirstOrDefault(s => s.UniqueId == invalidMatchingStudent.UniqueId);
                if (matchingStudent is null)
                {
                    matchingStudent = this._autoMatchingStudents.FirstOrDefault(s => s.UniqueId == invalidMatchingStudent.UniqueId);
                    if (matchingStudent is not null)
                    {
                        this._autoMatchingStudents.Remove(matchingStudent);
                        var newStudent = matchingStudent.GalroLinStudent.Clone();
                        newStudent.SimsStudentId = null;
                        newStudent.ImportType = ImportType.NewApplications;
                        this._newApplications.Add(newStudent);
                    }
                }
                else
                {
                    this._manualMatchingStudents.Remove(matchingStudent);
                    var newStudent = matchingStudent.GalroLinStudent.Clone();
                    newStudent.SimsStudentId = null;
                    newStudent.ImportType = ImportType.NewApplications;
                    this._newApplications.Add(newStudent);
                }
            }
        }

        /// <summary>
        /// Checks every contact that already had a SimsContactId. The given student list replaces
        /// the stored one, minus null entries and students without a GalroLinId, and the contact is
        /// looked up again among its student's parents. An id that finds no SIMS person marks both
        /// copies as not found and as new contacts to import, and logs it. A found person goes to
        /// the name check. Contacts whose student is absent are left as they are.
        /// </summary>
        public void CategorizeContacts(List<Student> selectedStudentsWithContactData)
        {
            this._mismatchingContacts = new ObservableCollection<SimsMatchingPerson>();
            this._notFoundContacts = new List<Parent>();
            this._selectedStudentsWithContactData = selectedStudentsWithContactData.Where(s => s is not null && s.GalroLinId.IsNotNullOrWhiteSpace()).ToList();
            foreach (var existingContact in this._existingContacts)
            {
                // Get AP Student and AP Contact
                var mStudent = this._selectedStudentsWithContactData.FirstOrDefault(s => s.GalroLinId == existingContact.GalroLinStudentId);
                var mContact = mStudent?.Parents.FirstOrDefault(p => p.GalroLinId == existingContact.GalroLinId);
                // Get matching SIMS contact
                var mSimsContact = this._simsPersonProcess.AllSimsPeople.FirstOrDefault(p => existingContact.SimsContactId is not null && p.SimsPersonId == existingContact.SimsContactId);

                // If mStudent is null, this contact is actually no additional contact (just on contact success)
                if (mStudent is not null)
                {
                    if (mSimsContact is null)
                    {
                        // Could not find the contact on SIMS by Sims Contact Id
                        existingContact.SimsContactId = null;
                        existingContact.IsNotFound = true;
                        existingContact.IsMainProfile = null;
                        existingContact.SyncType = ContactSyncType.ImportNewContact;
                        this._notFoundContacts.Add(existingContact);
                        // existingContact comes from CategorizeData and mContact from the student
                        // list passed in; both are updated because they may be separate objects.
                        if (mContact is not null)
                        {
                            mContact.SimsContactId = null;
                            mContact.IsNotFound = true;
                            mContact.IsMainProfile = null;
                            mContact.SyncType = ContactSyncType.ImportNewContact;
                        }
                        Log.Event($"Contact {existingContact.FullNameWithTitle} with A+ ID: {existingContact.GalroLinId} has been deleted");
                    }
                    else
                    {
                        // mContact may be null here, in which case CheckMismatchingContact adds
                        // nothing.
                        this.CheckMismatchingContact(mContact, mSimsContact);
                    }
                }
            }
        }

        /// <summary>
        /// Keeps only the not-matched contacts whose matching row the user set to SkipContact,
        /// Unlink or None. Contacts with another option, or with no row at all, are dropped. When
        /// either list is empty the method returns and the list stays as it was.
        /// </summary>
        public void UpdateNotMatchedContacts(ObservableCollection<SimsMatchingPerson> matchingContacts)
        {
            if (matchingContacts.IsEmpty() || this._notMatchedContacts.IsEmpty())
            {
                return;
            }

            var newContacts = new List<Parent>();
            foreach (var notMatchedContact in this._notMatchedContacts)
            {
                var selectedContact = matchingContacts.FirstOrDefault(c => c.GalroLinParent.GalroLinId == notMatchedContact.GalroLinId);
                if (selectedContact is not null)
                {
                    // Remove from not matched contacts
                    if (selectedContact.ContactsMatchingOption == ContactsMatchingOptions.SkipContact || selectedContact.ContactsMatchingOption == ContactsMatchingOptions.Unlink ||
                        selectedContact.ContactsMatchingOption == ContactsMatchingOptions.None)
                    {
                        newContacts.Add(notMatchedContact);
                    }
                }
            }

            this._notMatchedContacts = newContacts;
        }

        /// <summary>
        /// Find matching contacts
        /// </summary>
        /// <param name="unlinkedParents">For Re-link contact</param>
        public void FindMatchingContacts(List<Parent> unlinkedParents = null)
        {
            var matchingForContactMatching = new List<Parent>();
            var simsContactProcess = new SimsContactProcess();

            // Not-matched contacts
            foreach (var selectedStudentWithContactData in this._selectedStudentsWithContactData)
            {
                foreach (var parent in selectedStudentWithContactData.Parents)
                {
                    // If the NewContact is from not-matched contact list, add GalroLinStudentId to this contact
                    // Because this contact is additional contact from initial one, it can contain empty GalroLinStudentId 
                    var newContact = this._notMatchedContacts.FirstOrDefault(c => c.GalroLinId == parent.GalroLinId);
                    if (newContact is not null && matchingForContactMatching.All(c => c.GalroLinId != newContact.GalroLinId))
                    {
                        newContact.GalroLinStudentId = selectedStudentWithContactData.GalroLinId;
                        newContact.Telephone = newContact.Telephones.ToTelephone();
                        matchingForContactMatching.Add(newContact);
                    }
                }
            }

            // Not-found contacts
            matchingForContactMatching.AddRange(this._notFoundContacts);

            // Unlinked contacts
            matchingForContactMatching.AddRange(unlinkedParents ?? new List<Parent>());
            // DistinctBy keeps the first occurrence, so for a duplicate id the not-matched entry
            // wins over a not-found or unlinked copy.
            matchingForContactMatching = matchingForContactMatching.Where(p => p?.GalroLinId is not null).DistinctBy(p => p?.GalroLinId).ToList();
            
            // Candidates are every SIMS person flagged IsContact, not only those linked to the
            // selected students.
            var simsContacts = this._simsPersonProcess.AllSimsPeople.Where(p => p.IsContact).ToList();
            this._matchingContacts = simsContactProcess.FindMatchingContacts(matchingForContactMatching, this._selectedStudentsWithContactData, simsContacts);
        }

        public List<SimsMatchingPerson> GetAllSimsPeople()
        {
            // Asks the process for all SIMS people, passing the leaver list, and logs the size of
            // the list returned. It then hands back the process's AllSimsPeople property, which
            // CategorizeContacts and FindMatchingContacts also read.
            var simsPeople = this._simsPersonProcess.GetAllSimsPeople(this._simsLeaverStudents);
            Log.Event($"Total SIMS people: {simsPeople.Count}");
            Log.Event($"Total leaver students: {this._simsLeaverStudents.Count}");
            return this._simsPersonProcess.AllSimsPeople;
        }

        /// <summary>
        /// Passes straight through to the SIMS process; nothing here stores the result.
        /// </summary>
        public ObservableCollection<SimsMatchingPerson> LoadPastoralData(DateTime effectiveDate, int baseGroupId) => this._simsPersonProcess.LoadPastoralData(effectiveDate, baseGroupId);
    }
}
