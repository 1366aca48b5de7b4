/*
 * Copies four parts of an admissions record from the source student model into a SIMS application:
 * school history, medical agencies, the medical practice, and the service children education
 * indicator. Each method first returns early unless its field code is in SyncFields and the source
 * has data for it. Lookup values are matched by comparing descriptions after ToLowerTrim. Problems
 * go into the shared Debugs, Warnings and Errors collections instead of being thrown. The agency
 * and practice methods split the work by name: the agency sync drops the agency named in
 * AgencyName when the practice field is also synced, leaving that one to SyncMedicalPractice.
 */
using System;
using System.Linq;
using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.Sims;
using GalroLin.Processes.Common;
using Common.Extensions;
using static Common.Helpers.SyncFieldsHelpers;
using SIMS.Entities;
using SIMS.Entities.Admissions;
using SIMS.Processes;
using SIMS.Processes.Admissions;
using LookupCache = SIMS.Entities.LookupCache;
using StudentCache = SIMS.Entities.StudentCache;

namespace GalroLin.Processes.Import.Application
{
    public partial class ImportApplicationProcess : BaseImportProcess
    {
        #region Private methods

        /// <summary>
        /// Resolves each source school history to a SIMS School, first by LA code and establishment
        /// number, then by exact name, and creating the school if needed. It then updates the
        /// application's entry for that school or adds a new one, applies leaving reason, current
        /// flag and dates, and validates. If any rule is broken, the change is reverted.
        /// </summary>
        private void SyncSchoolHistory(Models.App.Student student, MaintainApplication mainApplication)
        {
            // Returns when the SchoolHistoryS1 code is not selected for sync, or when there are no
            // source histories to apply.
            if (SyncFields.All(x => x.Code != Field.SchoolHistoryS1) ||
                student.SchoolHistories == null ||
                !student.SchoolHistories.Any())
            {
                return;
            }

            var applicationSchoolHistories = mainApplication.DetailedApplication.SchoolHistory.Cast<SchoolHistory>().ToList();
            if (student.SchoolHistories.Count(x => x.Current) > 0 && applicationSchoolHistories.Count > 0)
            {
                foreach (var schoolHistory in applicationSchoolHistories)
                {
                    schoolHistory.IsCurrentSchool = false;
                }
            }

            var enrolmentStatuses = LookupCache.GetCurrentEnrolmentStatuses().Cast<DFESEnrolmentStatus>().ToList();
            // Default enrolment mode for new entries, chosen by description; used only when a new
            // SchoolHistory is built.
            var defaultEnrollmentMode = enrolmentStatuses.FirstOrDefault(x => x.Description.ToLowerTrim() == "Single Registration".ToLowerTrim());

            if (defaultEnrollmentMode == null)
            {
                Debugs.Add("Application School Histories: Default enrollment mode 'Single Registration' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania. System will set to first value in enrollment mode list");
                // Falls back to the first status in the list; this is null when the list is empty.
                defaultEnrollmentMode = enrolmentStatuses.FirstOrDefault();
            }

            var leavingReasons = LookupCache.GetLeavingReasons().Cast<LeavingReason>().ToList();
            // Default leaving reason for new entries; unlike the enrolment mode it has no
            // fallback, so it may stay null.
            var defaultLeavingReason = leavingReasons.FirstOrDefault(x => x?.Description != null && x.Description.ToLowerTrim() == "End of phase transfer - Maintained school".ToLowerTrim());

            // Sync School History
            try
            {
                foreach (var sh in student.SchoolHistories)
                {
                    // An entry without a name is skipped even if it has an LA code and
                    // establishment number.
                    if (sh.Name.IsNullOrWhiteSpace()) continue;

                    var sb = new SchoolsBrowse();
                    School selectedSchool = null;
                    var isSchoolExisting = false;

                    // Match by LA code and establishment number only when both are present;
                    // GetSchools with an empty string loads the list that is searched.
                    if (sh.LaCode.IsNotNullOrWhiteSpace() && sh.EstablishmentNumber.IsNotNullOrWhiteSpace())
                    {
                        sb.GetSchools(string.Empty);
                        selectedSchool = sb.Schools.Cast<School>().FirstOrDefault(x => x.LEANumber == sh.LaCode && x.SchoolNumber == sh.EstablishmentNumber);
                        if (selectedSchool != null)
                        {
                            Debugs.Add($"Application School Histories: System found 1 school matching with school LA '{sh.LaCode}' and Establishment Number '{sh.EstablishmentNumber}' in SIMS. System will use this school for syncing school history.");
                        }
                    }

                    // Name fallback: runs when there were no codes or the code pair matched
                    // nothing, and keeps only schools whose normalised name equals the source
                    // name.
                    if (selectedSchool == null)
                    {
                        sb.GetSchools(sh.Name);
                        var schools = sb.Schools.Cast<School>().Where(schoolBrowserItem => schoolBrowserItem.Name.IsNotNullOrWhiteSpace() && schoolBrowserItem.Name.ToLowerTrim() == sh.Name.ToLowerTrim()).ToList();
                        // When no school has that name, CreateNewSchool is tried; if it returns
                        // false the entry is skipped.
                        if (schools.Count == 0 && !CreateNewSchool(sh, "Application")) continue;

                        // Refetch schools
                        sb.GetSchools(sh.Name);
                        schools = sb.Schools.Cast<School>().Where(schoolBrowserItem => schoolBrowserItem.Name.IsNotNullOrWhiteSpace() && schoolBrowserItem.Name.ToLowerTrim() == sh.Name.ToLowerTrim()).ToList();
                        // The list is browsed again so a school just created can be picked up; if
                        // it still is not found, the entry is skipped.
                        if (schools.Count == 0) continue;
                        // With several schools of the same name, the first one returned by the
                        // browse is used.
                        selectedSchool = schools.FirstOrDefault();
                    }

                    // An existing application entry is matched by School ID; the null-conditional
                    // covers entries with no school.
                    var schoolHistory = applicationSchoolHistories.FirstOrDefault(s => s.School?.ID == selectedSchool.ID);

                    if (schoolHistory == null)
                    {
                        isSchoolExisting = true;
                        schoolHistory = new SchoolHistory();

                        schoolHistory.SetNew();
                        schoolHistory.School = selectedSchool;
                        schoolHistory.ReasonForLeaving = defaultLeavingReason;
                        schoolHistory.EnrollmentMode = defaultEnrollmentMode;
                    }

                    // A source reason replaces the default or the existing value only when it
                    // matches a lookup; otherwise the previous value stays and a warning is
                    // logged.
                    if (sh.ReasonForLeaving.IsNotNullOrWhiteSpace())
                    {
                        var reasonForLeaving = leavingReasons.FirstOrDefault(x => x?.Description != null && x.Description.ToLowerTrim() == sh.ReasonForLeaving.ToLowerTrim());
                        if (reasonForLeaving != null)
                        {
                            schoolHistory.ReasonForLeaving = reasonForLeaving;
                        }
                        else
                        {
                            Warnings.Add(new SyncMessage($"Application School Histories: Reason for leaving '{sh.ReasonForLeaving}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.SchoolHistories, AnalyticTypes.LookupError));
                        }
                    }

                    schoolHistory.IsCurrentSchool = sh.Current;

                    if (sh.StartDate != null)
                    {
                        // A date on or before Constants.SMALL_DATETIME_MIN_DATE is not applied and
                        // a warning is logged; a null date leaves the stored date unchanged.
                        if (sh.StartDate <= Constants.SMALL_DATETIME_MIN_DATE)
                        {
                            Warnings.Add(new SyncMessage("Application School Histories: 'Date of Arrival' must be after 1/1/1900", AnalyticCategories.SchoolHistories, AnalyticTypes.ValidationError));
                        }
                        else
                        {
                            schoolHistory.DateOfArrival = sh.StartDate.Value;
                        }
                    }

                    if (sh.EndDate != null)
                    {
                        if (sh.EndDate <= Constants.SMALL_DATETIME_MIN_DATE)
                        {
                            Warnings.Add(new SyncMessage("Application School Histories: 'Date of Leave' must be after 1/1/1900", AnalyticCategories.SchoolHistories, AnalyticTypes.ValidationError));
                        }
                        else
                        {
                            schoolHistory.DateOfLeaving = sh.EndDate.Value;
                        }
                    }

                    // Only newly built entries are added; existing ones were changed in place.
                    if (isSchoolExisting) mainApplication.DetailedApplication.SchoolHistory.Add(schoolHistory);

                    // Validate runs on the whole collection, so a broken rule on any entry reverts
                    // the entry being processed in this pass.
                    var brokenRules = mainApplication.DetailedApplication.SchoolHistory.Validate();
                    if (brokenRules.Count > 0)
                    {
                        var brokenRulemessages = brokenRules.Cast<SIMS.Entities.ValidationError>().Select(x => x.Message);
                        Warnings.Add(new SyncMessage($"Application School Histories: Cannot import with invalid data: '{string.Join(", ", brokenRulemessages)}'", AnalyticCategories.SchoolHistories, AnalyticTypes.ValidationError));

                        // Rollback: a new entry is removed from the collection, and an existing
                        // one is restored with UndoChanges.
                        if (isSchoolExisting)
                        {
                            mainApplication.DetailedApplication.SchoolHistory.Remove(schoolHistory);
                        }
                        else
                        {
                            schoolHistory.UndoChanges();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop; entries already applied in earlier passes stay on
                // the application.
                Errors.Add(new Error("Application School Histories: Exception occurs while importing school histories data", AnalyticCategories.SchoolHistories, AnalyticTypes.ProgrammingError, ex));
            }
        }

        /// <summary>
        /// For each source agency it resolves a SIMS agency in three ways: by stored SIMS id, then
        /// by a name browse, then by creating a new one. Each found agency is linked to the
        /// applicant and saved, and any new SIMS id is written back to the source record. The
        /// agency cache is refreshed once at the end when an agency was created and saved.
        /// </summary>
        private void SyncMedicalAgency(Models.App.Student student, MaintainApplication mainApplication)
        {
            if (SyncFields.All(x => x.Code != Field.MedicalAgency) ||
                student.Agencies == null ||
                !student.Agencies.Any())
            {
                return;
            }

            // Removes the agency whose name equals the practice name, since SyncMedicalPractice
            // handles it. This filter also drops agencies with a null Name.
            if (SyncFields.Any(x => x.Code == Field.MedicalPractice) && student.AgencyName.IsNotNullOrWhiteSpace())
            {
                student.Agencies = student.Agencies.Where(x => x.Name != null && x.Name.ToLowerTrim() != student.AgencyName.ToLowerTrim()).ToList();
            }

            // Sync Medical Agency
            try
            {
                // Null when no link type has the exact description "Medical Centre"; the value is
                // passed on unchanged.
                var medicalCentreLinkType = AgencyCache.GetAgencyLinkTypes().Cast<AgencyLinkType>().FirstOrDefault(x => x.Description == "Medical Centre");

                // The summary carries only the applicant's ID and is shared by every link made in
                // this call.
                var applicationAgentSummary = new AgentStudentSummary(
                        new PersonSummary()
                        {
                            ID = mainApplication.DetailedApplication.Applicant.ID
                        });

                // The application's current practice links, passed to LinkMedicalAgency with each
                // agency.
                var assignedAgencies = mainApplication.DetailedApplication.MedicalPractices.Value.Cast<AgencyLinkedStudent>().ToList();

                var isMedicalAgentCreatedOrAssigned = false;

                foreach (var studentAgent in student.Agencies)
                {
                    if (studentAgent.Name.IsNullOrWhiteSpace())
                    {
                        // An agency without a name cannot be matched or created, so it is skipped
                        // with a warning that gives its source id.
                        Warnings.Add(new SyncMessage($"Application Medical Agency: Agency Name is required for Admissions+ Agency Id '{studentAgent.GalroLinId}'", AnalyticCategories.MedicalAgency, AnalyticTypes.ValidationError));
                        continue;
                    }

                    // The trimmed name is written back to the source object, so the browse,
                    // creation and later messages all use it.
                    studentAgent.Name = studentAgent.Name.Trim();

                    EditAgency agency = null;
                    // Case 1: Has SIMS ID
                    if (studentAgent.SimsAgencyId != null && studentAgent.SimsAgencyId > 0)
                    {
                        agency = new EditAgency();
                        
                        try
                        {
                            // A load failure logs an error and skips this agency only, not the
                            // rest of the loop.
                            agency.Load(studentAgent.SimsAgencyId.Value, DateTime.Now);
                        }
                        catch (Exception ex)
                        {
                            Errors.Add(new Error($"Application Medical Agency: Exception occurs while trying to load Agency Id '{studentAgent.SimsAgencyId.Value}' with name '{studentAgent.Name}' with exception message '{ex.Message}'", AnalyticCategories.MedicalAgency, AnalyticTypes.SimsError, ex));
                            continue;
                        }

                        // An AgencyID of -1 after Load means no agency was found. Clearing the id
                        // sends this agency to the name search below in the same pass.
                        if (agency.Agency.AgencyID == -1)
                        {
                            Debugs.Add($"Application Medical Agency: Could not load Agency Id '{studentAgent.SimsAgencyId.Value}' with name '{studentAgent.Name}', the agency could not be found or has been deleted in SIMS. System will import as a NEW record!");
                            studentAgent.SimsAgencyId = null;
                        }
                    }

                    if (studentAgent.SimsAgencyId != null)
                    {
                        var studentAgentId = studentAgent.SimsAgencyId.Value;

                        // A null result means nothing is saved for this agency.
                        var assignedAgency = LinkMedicalAgency(agency, studentAgent, studentAgentId, medicalCentreLinkType, applicationAgentSummary, assignedAgencies);
                        if(assignedAgency != null)
                        {
                            Debugs.Add($"Application Medical Agency: System tries to assign existing agency for application by Agency SIMS Id '{studentAgentId}'");
                            // The SaveAgency result is not used here because the source already
                            // holds the SIMS id.
                            SaveAgency(assignedAgency);
                        }
                    }
                    else
                    {
                        // Case 2: Match with name
                        var browser = new BrowseAgency();
                        // Only the name is given to Browse; the other criteria are empty or null.
                        browser.Browse(studentAgent.Name, string.Empty, string.Empty, null, DateTime.Now, string.Empty);
                        if (browser.Agencies.Count > 0)
                        {
                            // The first browse result is used without comparing its name to the
                            // source name.
                            var browserId = browser.Agencies[0].AgencyID;
                            agency = new EditAgency();
                            try
                            {
                                agency.Load(browserId , DateTime.Now);
                            }
                            catch (Exception ex)
                            {
                                Errors.Add(new Error($"Application Medical Agency: Exception occurs while trying to load Agency Id '{browserId}' with name '{studentAgent.Name}' with exception message '{ex.Message}'", AnalyticCategories.MedicalAgency, AnalyticTypes.SimsError, ex));
                                continue;
                            }
                            var assignedAgency = LinkMedicalAgency(agency, studentAgent, browserId, medicalCentreLinkType, applicationAgentSummary, assignedAgencies);
                            if(assignedAgency != null)
                            {
                                Debugs.Add($"Application Medical Agency: System tries to assign existing agency for application by browser search with name '{studentAgent.Name}'");
                                // A positive id returned by SaveAgency is stored back on the
                                // source agency through UpdateSimsId, so the next run can take the
                                // id path.
                                var newSimsId = SaveAgency(assignedAgency);
                                if (newSimsId > 0)
                                {
                                    UpdateSimsId(studentAgent.GalroLinId, newSimsId, UpdateSimsIdType.Agency);
                                }
                            }
                        }
                        // Case 3: Create new agency
                        else
                        {
                            // Reached only when the browse found nothing; CreateMedicalAgency may
                            // return null, and then nothing is saved.
                            var newMedicalAgency = CreateMedicalAgency(studentAgent, medicalCentreLinkType, applicationAgentSummary);
                            if (newMedicalAgency != null)
                            {
                                Debugs.Add($"Application Medical Agency: System tries to create new agency with name '{studentAgent.Name}' and assign that agency to application");
                                var newSimsId = SaveAgency(newMedicalAgency);
                                if (newSimsId > 0)
                                {
                                    UpdateSimsId(studentAgent.GalroLinId, newSimsId, UpdateSimsIdType.Agency);
                                    // The flag is set only here, so only a newly created and saved
                                    // agency triggers the cache refresh.
                                    isMedicalAgentCreatedOrAssigned = true;
                                }
                            }
                        }
                    }
                }

                if(isMedicalAgentCreatedOrAssigned)
                {
                    // Refresh Agencies Cache
                    var agencyProcess = new AgencyProcess();
                    // Upload(true) runs once after the loop, not once per agency.
                    agencyProcess.Upload(true);
                }
            }
            catch (Exception ex)
            {
                // Agencies saved before the exception stay saved; later ones in the list are not
                // processed.
                Errors.Add(new Error("Application Medical Agency: Exception occurs while trying to import Medical Agency data", AnalyticCategories.MedicalAgency, AnalyticTypes.ProgrammingError, ex));
            }
        }

        /// <summary>
        /// Links the single practice named in AgencyName. It browses by name, loads the first
        /// result, requires the agency type "Medical", adds a link if the application does not
        /// already have one, and saves through UpdateAgency. When the browse finds nothing, it
        /// creates the agency through CreateAgency.
        /// </summary>
        private void SyncMedicalPractice(Models.App.Student student, MaintainApplication mainApplication)
        {
            if (SyncFields.All(x => x.Code != Field.MedicalPractice) ||
                student.AgencyName.IsNullOrWhiteSpace())
            {
                return;
            }

            // Sync Medical Practice
            try
            {
                var agencyBrowser = new BrowseAgency();
                var agencyName = student.AgencyName.Trim();

                var medicalCentreLinkType = AgencyCache.GetAgencyLinkTypes().Cast<AgencyLinkType>().FirstOrDefault(x => x.Description == "Medical Centre");

                var applicationAgentSummary = new AgentStudentSummary(
                       new PersonSummary()
                       {
                           ID = mainApplication.DetailedApplication.Applicant.ID
                       });

                // Same browse call as the agency sync; only the name is given.
                agencyBrowser.Browse(agencyName, string.Empty, string.Empty, null, DateTime.Now, string.Empty);
                if (agencyBrowser.Agencies.Count > 0)
                {
                    // The first result is taken without checking its name.
                    var agencyId = agencyBrowser.Agencies[0].AgencyID;

                    var agency = new EditAgency();
                    try
                    {
                        agency.Load(agencyId, DateTime.Now);
                    }
                    catch (Exception ex)
                    {
                        // A load exception ends the whole method, because there is only one
                        // practice to apply.
                        Errors.Add(new Error($"Application Medical Practice: Could not load Agency Id '{agencyId}', the agency could not be found or has been deleted in SIMS", AnalyticCategories.MedicalPractice, AnalyticTypes.ObjectNotFoundOrDeleted, ex));
                        return;
                    }

                    // An AgencyID of -1 means the agency was not found; it is reported as a
                    // warning, not an error.
                    if (agency.Agency.AgencyID == -1)
                    {
                        Warnings.Add(new SyncMessage($"Application Medical Practice: Could not load Agency Id '{agencyId}' with name '{agencyName}', the agency could not be found or has been deleted in SIMS", AnalyticCategories.MedicalPractice, AnalyticTypes.ObjectNotFoundOrDeleted));
                        return;
                    }

                    // The null-conditionals make an agency with no type fail the check and log a
                    // warning, instead of throwing.
                    if (agency.Agency.AgencyType?.Description?.ToLowerTrim() != "Medical".ToLowerTrim())
                    {
                        Warnings.Add(new SyncMessage($"Application Medical Practice: The allowed Agency Type is '{"Medical"}' but Agency with name '{agencyName}' and SIMS ID '{agencyId}' got Agency Type '{agency.Agency.AgencyType?.Description}', system will skip syncing agency data", AnalyticCategories.MedicalPractice, AnalyticTypes.ValidationError));
                        return;
                    }

                    // A link is added only when no practice on the application has this AgencyID,
                    // so running again does not create a duplicate link.
                    if (!mainApplication.DetailedApplication.MedicalPractices.Value.Cast<AgencyLinkedStudent>().Any(x => x.AgencyID == agencyId))
                    {
                        agency.Agency.LinkedStudents.Add(new AgencyLinkedStudent()
                        {
                            SenLink = false,
                            StartDate = DateTime.Now,
                            RelationType = medicalCentreLinkType,
                            Status = AgencyStatus.Active,
                            StudentSummary = applicationAgentSummary,
                            AgencyID = agencyId
                        });
                    }

                    // UpdateAgency is called whether or not a link was just added.
                    UpdateAgency(student, agency);
                }
                else
                {
                    // When the browse finds no match, the trimmed name, link type and applicant
                    // summary go to CreateAgency.
                    CreateAgency(student, agencyName, medicalCentreLinkType, applicationAgentSummary);
                }
            }
            catch (Exception ex)
            {
                Errors.Add(new Error("Application Medical Practice: Exception occurs while trying to import Medical Practice data", AnalyticCategories.MedicalPractice, AnalyticTypes.ProgrammingError, ex));
            }
        }

        /// <summary>
        /// Sets the application's service children education indicator by matching the source text
        /// to a lookup description. There is no try/catch here, unlike the other three methods.
        /// </summary>
        private void SyncServiceChildrenEducation(Models.App.Student student, MaintainApplication mainApplication)
        {
            if (SyncFields.All(x => x.Code != Field.ServiceChildrenEducation) ||
                student.ServiceChildrenEducation.IsNullOrWhiteSpace())
            {
                return;
            }

            var lookupData = StudentCache.GetServiceChildrenEducationIndicators().Cast<IIDCodeDescriptionEntity>().ToList();
            var lookup = lookupData.FirstOrDefault(x => x.Description.ToLowerTrim() == student.ServiceChildrenEducation.ToLowerTrim());

            if (lookup == null)
            {
                // When nothing matches, a warning is logged and the current value on the
                // application is left unchanged.
                Warnings.Add(new SyncMessage($"Application Service Children Education: '{student.ServiceChildrenEducation}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.ServiceChildrenEducation, AnalyticTypes.LookupError));
                return;
            }

            mainApplication.DetailedApplication.ServiceChildrenEducationIndicatorAttribute.Value = lookup;
        }

        #endregion Private methods
    }
}
