/*
 * Turns the outcome of a sync run into a JSON payload and splices it into an embedded HTML
 * template. Each constructor stores the run details and the pupil list, then calls
 * GenerateReportData at once, so the payload is fixed when the object is built. ToHtmlContent only
 * loads the template for the sync type and substitutes that payload. GenerateReportData builds one
 * row per pupil that has a result, with groups for the pupil, parents and classes and a flattened
 * filter list, plus transition rows and, on export, email conflicts. GetMessage, GetSyncResult,
 * FormatProfileUrl and GetTakenEmailSeparator supply summary text, status, links and list joiners.
 */
using Humanizer;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using Common.Extensions;
using GalroLin.Sims;
using GalroLin.Models.App;
using static GalroLin.Models.App.SyncReport;
using Log = Common.Log;
using LogLevel = Common.Shared.SharedEnums.LogLevel;
using StringExtensions = Humanizer.StringExtensions;

namespace GalroLin.Processes.Common
{
    /// <summary>
    /// Building a report changes the Student objects passed in. Empty result lists and a null
    /// ImportedEmailWarnings are replaced with new lists, and _students ends up as a sorted copy
    /// holding those same objects.
    /// </summary>
    public class ReportProcess
    {
        /// <summary>
        /// Resource names handed to Extensions.GetResourceStream in ToHtmlContent. Each one matches
        /// a single SyncType case there.
        /// </summary>
        const string IMPORT_APPLICATIONS_TEMPLATE = "templates/html/import_applications.html";
        const string EXPORT_APPLICATIONS_TEMPLATE = "templates/html/export_applications.html";
        const string IMPORT_CLASSES_TEMPLATE = "templates/html/import_classes.html";
        const string IMPORT_TRANSITION_DATA_TEMPLATE = "templates/html/import_transition_data.html";
        const string ADD_STUDENTS_TO_GROUPS_TEMPLATE = "templates/html/add_students_to_groups.html";

        /// <summary>
        /// Holds the serialized report without its outer braces. It is written once, at the end of
        /// GenerateReportData, and read by ToHtmlContent.
        /// </summary>
        string _reportData;

        /// <summary>
        /// Holds the caller's list until GenerateReportData replaces it with a copy ordered by
        /// overall result.
        /// </summary>
        List<Student> _students;
        /// <summary>
        /// Set only by the transition-data constructor. The others leave it null until
        /// GenerateReportData defaults it.
        /// </summary>
        List<TransitionDataItem> _transitionData;

        /// <summary>
        /// Read from Session.UserEmail at construction, so a later change to the session does not
        /// alter this report.
        /// </summary>
        readonly string _staffName;
        readonly string _completedTime;
        readonly string _applicationFormName;
        /// <summary>
        /// Used by FormatProfileUrl for staff and contact links. It is null when no form was given.
        /// </summary>
        readonly string _applicationFormId;
        /// <summary>
        /// Set only by the academic-year constructor, so the report's AcademicYear is null for the
        /// other two.
        /// </summary>
        readonly string _academicYear;
        readonly SyncType _syncType;

        /// <summary>
        /// All three constructors read Session values and generate the data immediately. A null
        /// form is allowed and leaves the form name and id null.
        /// </summary>
        public ReportProcess(List<Student> students, string completedTime, SyncType syncType, ApplicationForm form)
        {
            _students = students;

            _staffName = Session.UserEmail;
            _completedTime = completedTime;

            _applicationFormName = form?.Name;
            _applicationFormId = form?.GalroLinId;
            _syncType = syncType;
            GenerateReportData();
        }

        /// <summary>
        /// Same as the first constructor, but it also carries the academic year into the report
        /// header.
        /// </summary>
        public ReportProcess(List<Student> students, string completedTime, SyncType syncType, ApplicationForm form, string academicYear)
        {
            _students = students;

            _staffName = Session.UserEmail;
            _completedTime = completedTime;

            _applicationFormName = form?.Name;
            _applicationFormId = form?.GalroLinId;
            _academicYear = academicYear;
            _syncType = syncType;
            GenerateReportData();
        }

        /// <summary>
        /// Here transitionData must be a list, because it is filtered straight away. Items inactive
        /// at construction time never reach the report.
        /// </summary>
        public ReportProcess(List<Student> students, string completedTime, SyncType syncType, ApplicationForm form, List<TransitionDataItem> transitionData)
        {
            _students = students;

            _staffName = Session.UserEmail;
            _completedTime = completedTime;

            _applicationFormName = form?.Name;
            _applicationFormId = form?.GalroLinId;

            // Only active transition items are kept; inactive ones never reach the report.
            _transitionData = transitionData.Where(t => t.Active.ToBoolean()).ToList();
            _syncType = syncType;
            GenerateReportData();
        }

        /// <summary>
        /// Builds the whole payload in one pass. It first adds one row per transition item, then
        /// sorts the pupils and adds one row per pupil with a result, gathering email conflicts on
        /// the way. Finally it serializes the report object into _reportData. Index numbering
        /// restarts for each of these lists.
        /// </summary>
        void GenerateReportData()
        {
            // At the end this list is assigned to the report, replacing whatever the initializer
            // put in TransitionSyncResults.
            var transitionSyncResults = new List<SyncReport.TransitionSyncResult>();
            var syncResults = new List<SyncReport.SyncResult>();
            // Shared across all pupils, so conflict indexes keep counting from one pupil to the
            // next rather than restarting at 1.
            var takenEmailErrors = new List<SyncReport.TakenEmailError>();

            // Counts transition rows first, then is reset to 1 before the pupil rows.
            var index = 1;
            var takenEmailIndex = 1;

            // The other constructors leave transition data null, so it is defaulted to empty
            // before the loop.
            _transitionData = _transitionData ?? new List<TransitionDataItem>();

            // BaseUrl is reused for every pupil row link. SimsVersion becomes empty when the
            // helper reports no version.
            var reportObj = new SyncReport
            {
                StaffName = _staffName,
                CompletedTime = _completedTime,
                FormName = _applicationFormName,
                AcademicYear = _academicYear,
                AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToShortForm(),
                SimsVersion = SimsDllHelper.SimsVersion?.ToString() ?? string.Empty,
                BaseUrl = Session.SchoolApiUrl + "students/",
                TransitionSyncResults = _transitionData.IsEmpty() ? null : new List<SyncReport.TransitionSyncResult>(),
                FilterResults = string.Empty
            };

            // Each active item becomes one row with exactly one "Transition data" group. Its
            // message is built from "transition data", which GetMessage reduces to "transition":
            // two errors give "Import transition data FAILED with 2 errors."
            foreach (var item in _transitionData)
            {
                // Transition rows carry an empty link.
                var transitionSyncResult = new SyncReport.TransitionSyncResult
                {
                    Index = index++,
                    Url = "",
                    Question = item.Question,
                    ColumnHeading = item.ColumnHeading,
                    AspectName = item.AspectName,
                    Message = GetMessage(item.SyncResult.Errors.Count, item.SyncResult.Warnings.Count, item.SyncResult.Successes.Count, "Transition data".ToLower()),
                    Status = item.SyncResult.IsSuccess,
                    DetailedGroups = new List<SyncReport.TransitionSyncResult.DetailedGroup>(),
                    HasWarning = item.SyncResult.Warnings.Any()
                };

                var group = new SyncReport.TransitionSyncResult.DetailedGroup
                {
                    Category = "Transition data",
                    Status = item.SyncResult.IsSuccess,
                    Message = GetMessage(item.SyncResult.Errors.Count, item.SyncResult.Warnings.Count, item.SyncResult.Successes.Count, "Transition data".ToLower()),
                    DetailedMessages = new List<SyncReport.TransitionSyncResult.DetailedGroup.DetailedMessage>(),
                };

                // Messages go into the group in a fixed order: all errors, then warnings, then
                // successes. Unlike pupil messages, these texts are copied without title
                // formatting.
                foreach (var error in item.SyncResult.Errors)
                {
                    var detailedMessage = new SyncReport.TransitionSyncResult.DetailedGroup.DetailedMessage
                    {
                        Type = SyncMessageType.Error.ToString(),
                        Message = error.Message,
                    };

                    group.DetailedMessages.Add(detailedMessage);
                }

                foreach (var warning in item.SyncResult.Warnings)
                {
                    var detailedMessage = new SyncReport.TransitionSyncResult.DetailedGroup.DetailedMessage
                    {
                        Type = SyncMessageType.Warning.ToString(),
                        Message = warning.Message,
                    };

                    group.DetailedMessages.Add(detailedMessage);
                }

                // Successes are plain strings, so the string itself is the message.
                foreach (var success in item.SyncResult.Successes)
                {
                    var detailedMessage = new SyncReport.TransitionSyncResult.DetailedGroup.DetailedMessage
                    {
                        Type = SyncMessageType.Success.ToString(),
                        Message = success,
                    };

                    group.DetailedMessages.Add(detailedMessage);
                }

                transitionSyncResult.DetailedGroups.Add(group);

                transitionSyncResults.Add(transitionSyncResult);
            }

            // Pupil rows are numbered from 1 independently of the transition rows.
            index = 1;

            // Sorting by the overall result puts failed pupils (false) before successful ones
            // (true), and the index assigned below follows this order, not the input order.
            _students = _students.OrderBy(GetSyncResult).ToList();

            // Each pupil may add email-conflict entries and at most one result row.
            foreach (var student in _students)
            {
                // Email conflicts are only collected on export; the same shared list is reassigned
                // to the report for every pupil that has any.
                if (_syncType == SyncType.ExportApplications && student.TakenEmailErrors.IsNotEmpty())
                {
                    // Each conflicting person becomes one entry, with its taken emails numbered
                    // from 1 inside it.
                    foreach (var takenEmailStudent in student.TakenEmailErrors)
                    {
                        // Entries without taken emails are skipped and do not consume an index.
                        if (takenEmailStudent.TakenEmails.IsEmpty()) continue;

                        var takenEmailSubindex = 1;
                        // The link depends on the person's type through FormatProfileUrl, which
                        // falls back to "#".
                        var takenEmailError = new SyncReport.TakenEmailError
                        {
                            Index = takenEmailIndex++,
                            Type = takenEmailStudent.Type,
                            Url = FormatProfileUrl(takenEmailStudent.Type, takenEmailStudent.GalroLinId),
                            Forename = takenEmailStudent.Forename,
                            Surname = takenEmailStudent.Surname,
                            TakenEmails = new List<SyncReport.TakenEmailError.TakenEmail>()
                        };

                        foreach (var takenEmail in takenEmailStudent.TakenEmails)
                        {
                            // Contacts get a blank form name. Every associated person gets its own
                            // profile link built the same way.
                            takenEmailError.TakenEmails.Add(new SyncReport.TakenEmailError.TakenEmail
                            {
                                Index = takenEmailSubindex++,
                                Url = FormatProfileUrl(takenEmail.Type, takenEmail.GalroLinId),
                                Email = takenEmail.Email,
                                Type = takenEmail.Type,
                                Forename = takenEmail.Forename,
                                Surname = takenEmail.Surname,
                                Postcode = takenEmail.Postcode,
                                ApplicationForm = takenEmail.Type.ToLowerTrim() == "Contact".ToLowerTrim() ? string.Empty : takenEmail.ApplicationForm,
                                Telephones = takenEmail.Telephones,
                                AssociatedPeople = takenEmail.AssociatedPeople.Select(p => new SyncReport.TakenEmailError.AssociatedPerson
                                {
                                    Url = FormatProfileUrl(p.Type, p.GalroLinId),
                                    Email = p.Email,
                                    Type = p.Type,
                                    Forename = p.Forename,
                                    Surname = p.Surname
                                }).ToList()
                            });
                        }

                        takenEmailErrors.Add(takenEmailError);
                    }

                    reportObj.TakenEmailErrors = takenEmailErrors;
                }

                // Pupils without a result add no row and do not advance the row index, but their
                // email conflicts above are still collected.
                if (student.SyncResult == null) continue;

                // These totals cover every message added to this row across the pupil, parent and
                // class groups. They can differ from a group's own message: the pupil group counts
                // skipped errors and leaves out pupil email warnings, which these totals include.
                var errors = 0;
                var warnings = 0;
                var successes = 0;

                // The filter list starts with the row number, names and status word; row 3 for a
                // failed pupil starts "3", forename, surname, "Failed". Later steps append group
                // and message text to it.
                var syncResult = new SyncReport.SyncResult
                {
                    Index = index,
                    Url = reportObj.BaseUrl + student.GalroLinId,
                    Forename = student.LegalForename,
                    Surname = student.LegalSurname,
                    Status = GetSyncResult(student),
                    DetailedGroups = new List<SyncReport.SyncResult.DetailedGroup>(),
                    FilterData = new List<string>()
                    {
                        index.ToString(),
                        student.LegalForename,
                        student.LegalSurname,
                        GetSyncResult(student) ? "Success" : "Failed"
                    }
                };

                // IsEmpty is taken to cover null too, so replacing the lists lets the counts and
                // loops below run without null checks.
                if (student.SyncResult.Errors.IsEmpty())
                {
                    student.SyncResult.Errors = new List<Error>();
                }
                if (student.SyncResult.Warnings.IsEmpty())
                {
                    student.SyncResult.Warnings = new List<SyncMessage>();
                }
                if (student.SyncResult.Successes.IsEmpty())
                {
                    student.SyncResult.Successes = new List<string>();
                }

                // The type "student" gives messages such as "Import student data SUCCESS with 2
                // successes." The count comes straight from the result lists, before any error is
                // skipped below.
                var studentGroup = new SyncReport.SyncResult.DetailedGroup
                {
                    Category = "Students",
                    Status = student.SyncResult.IsSuccess,
                    Message = GetMessage(student.SyncResult.Errors.Count, student.SyncResult.Warnings.Count, student.SyncResult.Successes.Count, "Students".ToLower().Singularize()),
                    DetailedMessages = new List<SyncReport.SyncResult.DetailedGroup.DetailedMessage>()
                };

                // Every group that is shown adds its category, status word and message to the
                // filter text, starting with the pupil group.
                syncResult.FilterData.Add(studentGroup.Category);
                syncResult.FilterData.Add(studentGroup.Status ? "Success" : "Failed");
                syncResult.FilterData.Add(studentGroup.Message);


                foreach (var error in student.SyncResult.Errors)
                {
                    // The test is reversed: the error is skipped when its message is a substring
                    // of this fixed text, so an empty message (after trimming) is also skipped,
                    // and a null message would throw here before the later null guard.
                    if ("Core applicant is invalid.".ToLowerTrim().Contains(error.Message.ToLowerTrim())) continue;

                    // Errors that pass the check are title-formatted and counted toward the row
                    // total.
                    var detailedMessage = new SyncReport.SyncResult.DetailedGroup.DetailedMessage
                    {
                        Type = SyncMessageType.Error.ToString(),
                        Message = (error.Message ?? string.Empty).ToTitleFormat()
                    };

                    syncResult.FilterData.Add(detailedMessage.Type);
                    syncResult.FilterData.Add(detailedMessage.Message);

                    studentGroup.DetailedMessages.Add(detailedMessage);
                    errors++;
                }

                // Replaced with an empty list so both the pupil pass here and the parent pass
                // later can enumerate it. This also changes the Student object.
                if (student.ImportedEmailWarnings == null)
                {
                    student.ImportedEmailWarnings = new List<Student.ImportedEmailWarning>();
                }

                foreach (var importedEmailWarning in student.ImportedEmailWarnings)
                {
                    // Only warnings about the pupil's own email go in the pupil group; all other
                    // types are shown under parents below.
                    if (importedEmailWarning.Type.ToLowerTrim() != "Student".ToLowerTrim() ||
                        importedEmailWarning.TakenEmails.IsEmpty())
                    {
                        continue;
                    }

                    // An email's type is "Primary" if flagged primary, otherwise "Main" if flagged
                    // main, otherwise empty. Empty types are later dropped from the filter text as
                    // blank.
                    var detailedMessage = new SyncReport.SyncResult.DetailedGroup.DetailedMessage
                    {
                        Type = SyncMessageType.Warning.ToString(),
                        Forename = importedEmailWarning.Forename,
                        Surname = importedEmailWarning.Surname,
                        ImportedEmailAddress = importedEmailWarning.ImportedEmail.Address,
                        ImportedEmailType = importedEmailWarning.ImportedEmail.Primary.ToBoolean()
                            ? "Primary"
                            : importedEmailWarning.ImportedEmail.Main.ToBoolean()
                                ? "Main"
                                : string.Empty,
                        TakenEmails = importedEmailWarning.TakenEmails.Select(e => new SyncReport.SyncResult.DetailedGroup.TakenEmail
                        {
                            Address = e.Address,
                            Type = e.Primary.ToBoolean()
                                ? "Primary"
                                : e.Main.ToBoolean()
                                    ? "Main"
                                    : string.Empty,
                            Separator = GetTakenEmailSeparator(e, importedEmailWarning.TakenEmails)
                        }).ToList()
                    };

                    // Tells the template whether the taken addresses form a list; the separators
                    // built above then join them.
                    detailedMessage.IsMultipleTakenEmails = detailedMessage.TakenEmails.Count > 1;

                    // Addresses and types are added so the report filter can match on them.
                    syncResult.FilterData.Add(detailedMessage.ImportedEmailAddress);
                    syncResult.FilterData.Add(detailedMessage.ImportedEmailType);

                    foreach (var takenEmail in detailedMessage.TakenEmails)
                    {
                        syncResult.FilterData.Add(takenEmail.Address);
                        syncResult.FilterData.Add(takenEmail.Type);
                    }

                    studentGroup.DetailedMessages.Add(detailedMessage);

                    warnings++;
                }

                // The result's own warnings follow the email warnings, so those appear first in
                // the pupil group.
                foreach (var warning in student.SyncResult.Warnings)
                {
                    var detailedMessage = new SyncReport.SyncResult.DetailedGroup.DetailedMessage
                    {
                        Type = SyncMessageType.Warning.ToString(),
                        Message = (warning.Message ?? string.Empty).ToTitleFormat()
                    };

                    syncResult.FilterData.Add(detailedMessage.Type);
                    syncResult.FilterData.Add(detailedMessage.Message);

                    studentGroup.DetailedMessages.Add(detailedMessage);

                    warnings++;
                }

                // Successes come last and are title-formatted like the other messages.
                foreach (var success in student.SyncResult.Successes)
                {
                    var detailedMessage = new SyncReport.SyncResult.DetailedGroup.DetailedMessage
                    {
                        Type = SyncMessageType.Success.ToString(),
                        Message = (success ?? string.Empty).ToTitleFormat()
                    };

                    syncResult.FilterData.Add(detailedMessage.Type);
                    syncResult.FilterData.Add(detailedMessage.Message);

                    studentGroup.DetailedMessages.Add(detailedMessage);

                    successes++;
                }

                // The pupil group is always added, even when it holds no messages. The parent and
                // class groups are added only when they have something to show.
                syncResult.DetailedGroups.Add(studentGroup);

                if (student.Parents.IsNotEmpty())
                {
                    // The message and status set here are kept only if the group is hidden; when
                    // it is shown, the block below replaces both.
                    var parentGroup = new SyncReport.SyncResult.DetailedGroup
                    {
                        Category = "Parents",
                        Status = student.Parents.Select(p => p.SyncResult?.IsSuccess).All(p => p.ToBoolean()),
                        Message = GetMessage(student.Parents.Sum(c => c.SyncResult?.Errors.Count ?? 0),
                            student.Parents.Sum(c => c.SyncResult?.Warnings.Count ?? 0),
                            student.Parents.Sum(c => c.SyncResult?.Successes.Count ?? 0),
                            "Parents".ToLower().Singularize()),
                        DetailedMessages = new List<SyncReport.SyncResult.DetailedGroup.DetailedMessage>()
                    };

                    // The parents are walked three times so the group lists all errors first, then
                    // email warnings, then warnings, then successes. Parents with no result are
                    // skipped in each pass.
                    foreach (var parent in student.Parents)
                    {
                        if (parent.SyncResult == null) continue;
                        foreach (var error in parent.SyncResult.Errors)
                        {
                            var detailedMessage = new SyncReport.SyncResult.DetailedGroup.DetailedMessage
                            {
                                Type = SyncMessageType.Error.ToString(),
                                Message = (error.Message ?? string.Empty).ToTitleFormat()
                            };

                            syncResult.FilterData.Add(detailedMessage.Type);
                            syncResult.FilterData.Add(detailedMessage.Message);

                            parentGroup.DetailedMessages.Add(detailedMessage);

                            errors++;
                        }
                    }
                    
                    // Non-pupil email warnings are only reported when the pupil has parents;
                    // without any they are dropped.
                    foreach (var importedEmailWarning in student.ImportedEmailWarnings)
                    {
                        if (importedEmailWarning.Type.ToLowerTrim() == "Student".ToLowerTrim() ||
                            importedEmailWarning.TakenEmails.IsEmpty())
                        {
                            continue;
                        }

                        var detailedMessage = new SyncReport.SyncResult.DetailedGroup.DetailedMessage
                        {
                            Type = SyncMessageType.Warning.ToString(),
                            Forename = importedEmailWarning.Forename,
                            Surname = importedEmailWarning.Surname,
                            ImportedEmailAddress = importedEmailWarning.ImportedEmail.Address,
                            ImportedEmailType = importedEmailWarning.ImportedEmail.Primary.ToBoolean()
                                ? "Primary"
                                : importedEmailWarning.ImportedEmail.Main.ToBoolean()
                                    ? "Main"
                                    : string.Empty,
                            TakenEmails = importedEmailWarning.TakenEmails.Select(e => new SyncReport.SyncResult.DetailedGroup.TakenEmail
                            {
                                Address = e.Address,
                                Type = e.Primary.ToBoolean()
                                    ? "Primary"
                                    : e.Main.ToBoolean()
                                        ? "Main"
                                        : string.Empty,
                                Separator = GetTakenEmailSeparator(e, importedEmailWarning.TakenEmails)
                            }).ToList()
                        };

                        detailedMessage.IsMultipleTakenEmails = detailedMessage.TakenEmails.Count > 1;

                        syncResult.FilterData.Add(detailedMessage.ImportedEmailAddress);
                        syncResult.FilterData.Add(detailedMessage.ImportedEmailType);

                        foreach (var takenEmail in detailedMessage.TakenEmails)
                        {
                            syncResult.FilterData.Add(takenEmail.Address);
                            syncResult.FilterData.Add(takenEmail.Type);
                        }

                        parentGroup.DetailedMessages.Add(detailedMessage);

                        warnings++;
                    }

                    // Second pass: each parent's own warnings, after the imported-email warnings.
                    foreach (var parent in student.Parents)
                    {
                        if (parent.SyncResult == null) continue;
                        foreach (var warning in parent.SyncResult.Warnings)
                        {
                            var detailedMessage = new SyncReport.SyncResult.DetailedGroup.DetailedMessage
                            {
                                Type = SyncMessageType.Warning.ToString(),
                                Message = (warning.Message ?? string.Empty).ToTitleFormat()
                            };

                            syncResult.FilterData.Add(detailedMessage.Type);
                            syncResult.FilterData.Add(detailedMessage.Message);

                            parentGroup.DetailedMessages.Add(detailedMessage);

                            warnings++;
                        }
                    }
                    
                    // Third pass: each parent's successes, counted toward the row total.
                    foreach (var parent in student.Parents)
                    {
                        if (parent.SyncResult == null) continue;
                        foreach (var success in parent.SyncResult.Successes)
                        {
                            var detailedMessage = new SyncReport.SyncResult.DetailedGroup.DetailedMessage
                            {
                                Type = SyncMessageType.Success.ToString(),
                                Message = (success ?? string.Empty).ToTitleFormat()
                            };

                            syncResult.FilterData.Add(detailedMessage.Type);
                            syncResult.FilterData.Add(detailedMessage.Message);

                            parentGroup.DetailedMessages.Add(detailedMessage);

                            successes++;
                        }
                    }
                    
                    {
                        var parentErrors = student.Parents.Sum(p => p.SyncResult?.Errors.Count ?? 0);
                        // Parent warnings add the imported-email warnings of type "Contact" to the
                        // parents' own warnings, so the count can differ from the one used in the
                        // initial message, which this replaces.
                        var parentWarnings = student.Parents.Sum(p => p.SyncResult?.Warnings.Count ?? 0) +
                                             student.ImportedEmailWarnings.Count(w =>
                                                 w.Type.ToLowerTrim() == "Contact".ToLowerTrim());
                        var parentSuccess = student.Parents.Sum(p => p.SyncResult?.Successes.Count ?? 0);

                        // The parent group is only shown when there is at least one error, warning
                        // or success; a parent list whose results are all null or empty adds
                        // nothing.
                        if (parentErrors > 0 || parentWarnings > 0 || parentSuccess > 0)
                        {
                            // With the type "contact", one parent error gives "Import contact data
                            // FAILED with 1 error."
                            parentGroup.Message = GetMessage(parentErrors, parentWarnings, parentSuccess, "Contact".ToLower().Singularize());
                            // Status is recomputed from errors alone, so a parent with a null
                            // result or IsSuccess false but no errors still shows as success here.
                            parentGroup.Status = parentErrors <= 0;

                            // Added only for a visible group, so a hidden parent group leaves no
                            // trace in the filter text.
                            syncResult.FilterData.Add(parentGroup.Category);
                            syncResult.FilterData.Add(parentGroup.Status ? "Success" : "Failed");
                            syncResult.FilterData.Add(parentGroup.Message);

                            syncResult.DetailedGroups.Add(parentGroup);
                        }
                    }
                }


                // The class group follows the same pattern as parents, but class status and
                // message come from the class results alone. Imported-email warnings are not
                // included here.
                if (student.Classes.IsNotEmpty())
                {
                    var classGroup = new SyncReport.SyncResult.DetailedGroup
                    {
                        Category = "Classes",
                        Status = student.Classes.Select(c => c.SyncResult?.IsSuccess).All(c => c.ToBoolean()),
                        Message = GetMessage(student.Classes.Sum(c => c.SyncResult?.Errors.Count ?? 0),
                            student.Classes.Sum(c => c.SyncResult?.Warnings.Count ?? 0),
                            student.Classes.Sum(c => c.SyncResult?.Successes.Count ?? 0),
                            "Classes".ToLower().Singularize()),
                        DetailedMessages = new List<SyncReport.SyncResult.DetailedGroup.DetailedMessage>()
                    };

                    // These three loops all walk student.Classes, whatever their variable names.
                    // They list errors, then warnings, then successes, and skip classes with no
                    // result.
                    foreach (var st in student.Classes)
                    {
                        if (st.SyncResult == null) continue;
                        foreach (var error in st.SyncResult.Errors)
                        {
                            var detailedMessage = new SyncReport.SyncResult.DetailedGroup.DetailedMessage
                            {
                                Type = SyncMessageType.Error.ToString(),
                                Message = (error.Message ?? string.Empty).ToTitleFormat()
                            };

                            syncResult.FilterData.Add(detailedMessage.Type);
                            syncResult.FilterData.Add(detailedMessage.Message);

                            classGroup.DetailedMessages.Add(detailedMessage);

                            errors++;
                        }
                    }

                    foreach (var parent in student.Classes)
                    {
                        if (parent.SyncResult == null) continue;
                        foreach (var warning in parent.SyncResult.Warnings)
                        {
                            var detailedMessage = new SyncReport.SyncResult.DetailedGroup.DetailedMessage
                            {
                                Type = SyncMessageType.Warning.ToString(),
                                Message = (warning.Message ?? string.Empty).ToTitleFormat()
                            };

                            syncResult.FilterData.Add(detailedMessage.Type);
                            syncResult.FilterData.Add(detailedMessage.Message);

                            classGroup.DetailedMessages.Add(detailedMessage);

                            warnings++;
                        }
                    }

                    foreach (var parent in student.Classes)
                    {
                        if (parent.SyncResult == null) continue;
                        foreach (var success in parent.SyncResult.Successes)
                        {
                            var detailedMessage = new SyncReport.SyncResult.DetailedGroup.DetailedMessage
                            {
                                Type = SyncMessageType.Success.ToString(),
                                Message = (success ?? string.Empty).ToTitleFormat()
                            };

                            syncResult.FilterData.Add(detailedMessage.Type);
                            syncResult.FilterData.Add(detailedMessage.Message);

                            classGroup.DetailedMessages.Add(detailedMessage);

                            successes++;
                        }
                    }

                    {
                        // These sums decide only whether the group is shown. The message and
                        // status keep their values from when the group was built.
                        var classErrors = student.Classes.Sum(p => p.SyncResult?.Errors.Count ?? 0);
                        var classWarnings = student.Classes.Sum(p => p.SyncResult?.Warnings.Count ?? 0);
                        var classSuccess = student.Classes.Sum(p => p.SyncResult?.Successes.Count ?? 0);

                        // Unlike parents, the class group keeps the status and message computed
                        // when it was built; only its visibility depends on the counts.
                        if (classErrors > 0 || classWarnings > 0 || classSuccess > 0)
                        {
                            syncResult.FilterData.Add(classGroup.Category);
                            syncResult.FilterData.Add(classGroup.Status ? "Success" : "Failed");
                            syncResult.FilterData.Add(classGroup.Message);

                            syncResult.DetailedGroups.Add(classGroup);
                        }
                    }

                }

                // The totals span the pupil, parent and class groups, so the row message covers
                // everything about this pupil.
                syncResult.HasWarning = warnings > 0;
                // One pupil error plus two class warnings gives "Import student data FAILED with 1
                // error and 2 warnings."
                syncResult.Message = GetMessage(errors, warnings, successes, "Students".ToLower().Singularize());

                syncResult.FilterData.Add(syncResult.Message);
                // Blank entries and duplicates are dropped last, so repeated messages across
                // groups appear once in the filter text; order of first appearance is kept by
                // Distinct.
                syncResult.FilterData = syncResult.FilterData.Where(f => f.IsNotNullOrWhiteSpace()).Distinct().ToList();

                // Only pupils with a result get a row, so the numbers stay consecutive.
                syncResults.Add(syncResult);
                index++;
            }

            // The report is flagged when any row counted at least one warning, from any group.
            reportObj.HasWarning = syncResults.Any(r => r.HasWarning);
            reportObj.SyncResults = syncResults;
            reportObj.TransitionSyncResults = transitionSyncResults;

            _reportData = JsonConvert.SerializeObject(reportObj, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml });
            // The serialized object's outer braces are stripped so the template can splice the
            // properties into its own object literal at the placeholder; "{"A":1}" becomes
            // "\"A\":1".
            _reportData = _reportData.Substring(1);
            // Removes the closing brace, the last character after the opening one was cut off.
            _reportData = _reportData.Remove(_reportData.Length - 1, 1);
        }

        /// <summary>
        /// Builds the joiner for a spoken list: for three emails the first gets ", ", the second "
        /// and ", the last nothing. IndexOf uses the list's equality, so a repeated email takes the
        /// separator of its first occurrence.
        /// </summary>
        string GetTakenEmailSeparator(Models.Sims.SimsEmail currentTakenEmail, List<Models.Sims.SimsEmail> takenEmails)
        {
            // With two emails the first gets " and " and the second gets nothing. A single email
            // or the last one always gets an empty joiner.
            if (takenEmails.IsEmpty() || takenEmails.Count == 1 || takenEmails.IndexOf(currentTakenEmail) == takenEmails.Count - 1)
            {
                return string.Empty;
            }

            if (takenEmails.IndexOf(currentTakenEmail) == takenEmails.Count - 2)
            {
                return " and ";
            }

            return ", ";
        }

        /// <summary>
        /// Returns "#" when no link can be built: no id, or an unknown type. Staff links go to the
        /// staff settings for the form rather than to a person.
        /// </summary>
        string FormatProfileUrl(string type, string galroLinId)
        {
            // The type must match exactly, including case; "student" in lower case falls to the
            // default and gives "#".
            switch (type)
            {
                case "Staff":
                    return _applicationFormId.IsNullOrWhiteSpace() ? "#" : Session.SchoolApiUrl + "settings/staffs?application_form_id=" + _applicationFormId;
                case "Student":
                    return galroLinId == null ? "#" : Session.SchoolApiUrl + "students/" + galroLinId;
                case "Contact":
                    return galroLinId == null ? "#" : Session.SchoolApiUrl + "parents/" + galroLinId + "?application_form_id=" + _applicationFormId;
                default:
                    return "#";
            }
        }

        /// <summary>
        /// A pupil succeeds only if its own result succeeded and no parent, class or transition
        /// item reported failure; items with a null result are ignored.
        /// </summary>
        bool GetSyncResult(Student student)
        {
            // A pupil with no result, or whose own result failed, fails outright whatever its
            // parents or classes did.
            if (student.SyncResult == null || !student.SyncResult.IsSuccess) return false;
            
            // The null check means a parent without a result cannot fail the pupil; only an
            // explicit failure does.
            if (student.Parents.IsNotEmpty() &&
                student.Parents.Select(p => p.SyncResult?.IsSuccess).Any(p => p != null && !p.ToBoolean())) return false;

            if (student.Classes.IsNotEmpty() &&
                student.Classes.Select(c => c.SyncResult?.IsSuccess).Any(c => c != null && !c.ToBoolean())) return false;

            // This reads the pupil's own transition items, not the report-level list kept in
            // _transitionData.
            if (student.TransitionData.IsNotEmpty() &&
                student.TransitionData.Select(c => c.SyncResult?.IsSuccess).Any(c => c != null && !c.ToBoolean())) return false;


            return true;
        }

        /// <summary>
        /// Builds text such as "Import student data FAILED with 2 errors and 1 warning." with zero
        /// counts left out; a trailing " and " left when successes are zero is trimmed.
        /// </summary>
        string GetMessage(int errorCount, int warningCount, int successCount, string type)
        {
            // Strips the word "data" so that "transition data" does not become "transition data
            // data".
            if (type.EndsWith("data"))
            {
                // Replace removes every "data" in the text, not only the trailing one, before the
                // spaces are trimmed.
                type = type.Replace("data", string.Empty).Trim();
            }

            // GetType here is this class's own method returning "Import" or "Export", not
            // object.GetType.
            var message = GetType() + " " + type + " data " + GetStatus(errorCount == 0);

            // When all counts are zero, no " with " is added, so the text is just "Import student
            // data SUCCESS."
            if (errorCount > 0 || warningCount > 0 || successCount > 0)
            {
                message += " with ";
            }

            if (errorCount > 0)
            {
                // ToQuantity puts the number first and pluralizes as needed: 1 gives "1 error", 3
                // gives "3 errors".
                message += "error".ToQuantity(errorCount) + " and ";
            }

            if (warningCount > 0)
            {
                message += "warning".ToQuantity(warningCount) + " and ";
            }

            if (successCount > 0)
            {
                message += "success".ToQuantity(successCount);
            }

            // With errors and warnings but no successes the text ends in " and ". That tail is
            // removed so "2 errors and 1 warning" ends cleanly.
            if (message.EndsWith(" and "))
            {
                message = message.Substring(0, message.Length - " and ".Length);
            }

            // Adds the final full stop only when the text does not already have one.
            if (!message.EndsWith("."))
            {
                message += ".";
            }

            return message.Trim();
        }

        /// <summary>
        /// Every sync type other than export reads as "Import", including unknown ones.
        /// </summary>
        string GetType()
        {
            // Only the export sync type reads as "Export".
            switch (_syncType)
            {
                case SyncType.ImportApplications:
                case SyncType.ImportClasses:
                case SyncType.ImportTransitionData:
                case SyncType.AddStudentsToGroups:
                    return "Import";
                case SyncType.ExportApplications:
                    return "Export";
                default:
                    return "Import";
            }
        }

        /// <summary>
        /// Maps true to "SUCCESS" and false to "FAILED" for the message text.
        /// </summary>
        static string GetStatus(bool value)
        {
            return !value ? "Failed".ToUpper() : "Success".ToUpper();
        }

        /// <summary>
        /// Picks the embedded template for the sync type; an unknown type or missing resource gives
        /// an empty string, as does any read failure, which is logged.
        /// </summary>
        public string ToHtmlContent()
        {
            try
            {
                // Stays null for a sync type with no case below, and the method then returns an
                // empty string.
                System.IO.UnmanagedMemoryStream stream = null;
                switch (_syncType)
                {
                    case SyncType.ImportApplications:
                        stream = Extensions.GetResourceStream(IMPORT_APPLICATIONS_TEMPLATE);
                        break;
                    case SyncType.ExportApplications:
                        stream = Extensions.GetResourceStream(EXPORT_APPLICATIONS_TEMPLATE);
                        break;
                    case SyncType.ImportClasses:
                        stream = Extensions.GetResourceStream(IMPORT_CLASSES_TEMPLATE);
                        break;
                    case SyncType.ImportTransitionData:
                        stream = Extensions.GetResourceStream(IMPORT_TRANSITION_DATA_TEMPLATE);
                        break;
                    case SyncType.AddStudentsToGroups:
                        stream = Extensions.GetResourceStream(ADD_STUDENTS_TO_GROUPS_TEMPLATE);
                        break;
                }
                
                if (stream == null) return string.Empty;

                string body;

                // Disposing the reader also closes the resource stream, so nothing stays open
                // after the template is read.
                using (var reader = new System.IO.StreamReader(stream))
                {
                    body = reader.ReadToEnd();
                }

                // Every "$$$data$$$" placeholder receives the JSON properties built in
                // GenerateReportData.
                body = body.Replace("$$$data$$$", _reportData);

                // The result is the template text with the payload in place; the caller decides
                // where to show or save it.
                return body;
            }
            catch (Exception ex)
            {
                // The error is logged and an empty string is returned, the same result as a
                // missing template, so callers cannot tell the two apart from the return value.
                Log.All("Cannot read template and parse it to HTML content", ex, LogLevel.Error);
                return string.Empty;
            }
        }
    }
}
