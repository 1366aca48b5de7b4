namespace SIMS.Processes;

using GalroLin.Helpers;
using GalroLin.Models.App;
using Common;
using Common.Extensions;
using Common.Shared;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Helpers = GalroLin.Helpers;

public sealed class SimsApplicationProcess : ProcessBase
{
    #region Private Members

    /// <summary>
    /// Records queued for the current ResetSimsId call; the list is cleared at the start of each call.
    /// </summary>
    private readonly List<GalroLin.Models.Sims.SimsIds.Record> _simsIds = new();

    #endregion Private Members

    #region SIMS Public Methods

    public bool ResetSimsId(List<Student> students)
    {
        try
        {
            _simsIds.Clear();

            foreach (var student in students)
            {
                if (student.GalroLinId != null)
                {
                    // Application
                    ResetSimsIdRecord(student.GalroLinId, Helpers.Enums.UpdateSimsIdType.Application);
                    ResetSimsIdRecord(student.GalroLinId, Helpers.Enums.UpdateSimsIdType.ApplicationAddress);

                    // Student
                    ResetSimsIdRecord(student.GalroLinId, Helpers.Enums.UpdateSimsIdType.Student);
                }

                // Parents and the other collections are read without a null check, so a null
                // collection throws and the whole call returns false.
                if (student.Parents.Count > 0)
                {
                    foreach (var parent in student.Parents)
                    {
                        if (parent.GalroLinId != null)
                        {
                            ResetSimsIdRecord(parent.GalroLinId, Helpers.Enums.UpdateSimsIdType.Parent);
                            ResetSimsIdRecord(parent.GalroLinId, Helpers.Enums.UpdateSimsIdType.ParentAddress);
                        }
                    }
                }

                // Application Documents
                if (student.Documents.Count > 0)
                {
                    foreach (var document in student.Documents)
                    {
                        // Unlike the application, parent and single-document cases, ids in these
                        // collections are not null-checked, so a record with a null
                        // GalroLinId is queued as is.
                        ResetSimsIdRecord(document.GalroLinId, Helpers.Enums.UpdateSimsIdType.Document);
                    }
                }

                // Application MultipleDocuments
                if (student.MultipleDocuments.Count > 0)
                {
                    foreach (var document in student.MultipleDocuments)
                    {
                        ResetSimsIdRecord(document.GalroLinId, Helpers.Enums.UpdateSimsIdType.MultipleDocument);
                    }
                }

                // Application ReferenceDocument
                if (student.ReferenceDocument?.GalroLinId != null)
                {
                    ResetSimsIdRecord(student.ReferenceDocument.GalroLinId, Helpers.Enums.UpdateSimsIdType.ReferenceDocument);
                }

                // Application BirthCertificate
                if (student.BirthCertificateDocument?.GalroLinId != null)
                {
                    ResetSimsIdRecord(student.BirthCertificateDocument.GalroLinId, Helpers.Enums.UpdateSimsIdType.BirthCertificateDocument);
                }

                // Application ExamDocuments
                if (student.ExamDocuments.Count > 0)
                {
                    foreach (var examDocument in student.ExamDocuments)
                    {
                        ResetSimsIdRecord(examDocument.GalroLinId, Helpers.Enums.UpdateSimsIdType.ExamDocument);
                    }
                }

                // Application MedicalEvents
                if (student.MedicalEvents.Count > 0)
                {
                    foreach (var medicalEvent in student.MedicalEvents)
                    {
                        ResetSimsIdRecord(medicalEvent.GalroLinId, Helpers.Enums.UpdateSimsIdType.MedicalEvent);
                    }
                }

                // Application MealPatterns
                if (student.MealPatterns.Count > 0)
                {
                    foreach (var mealPattern in student.MealPatterns)
                    {
                        ResetSimsIdRecord(mealPattern.GalroLinId, Helpers.Enums.UpdateSimsIdType.MealPattern);
                    }
                }

                // Application NationalityAndPassports
                if (student.NationalityAndPassports.Count > 0)
                {
                    foreach (var nationalityAndPassport in student.NationalityAndPassports)
                    {
                        // Nationality and passport entries are sent under the Visa type.
                        ResetSimsIdRecord(nationalityAndPassport.GalroLinId, Helpers.Enums.UpdateSimsIdType.Visa);
                    }
                }
            }

            SyncSimsIdsBackToAdmissionPlus();
        }
        catch (Exception ex)
        {
            Log.Debug("Could not reset SIMS ID for application/student", ex);
            // Records queued before the failure stay in _simsIds until the next call clears them.
            return false;
        }

        return true;
    }

    #endregion SIMS Public Methods

    #region SIMS Private Methods

    private void ResetSimsIdRecord(string galroLinId, Helpers.Enums.UpdateSimsIdType type)
    {
        // A null SimsId is what marks the record as reset; Type carries the enum member name as
        // text, so renaming a member changes what the service receives.
        _simsIds.Add(new GalroLin.Models.Sims.SimsIds.Record()
        {
            SimsId = null,
            GalroLinId = galroLinId,
            Type = type.ToString()
        });
    }

    private void SyncSimsIdsBackToAdmissionPlus()
    {
        // With no students, or none carrying any id, nothing is posted and ResetSimsId still
        // returns true.
        if (_simsIds.Count <= 0) return;

        // A copy of the list is handed over, so later changes to _simsIds do not change what the
        // post sends.
        var bodyData = new GalroLin.Models.Sims.SimsIds()
        {
            Records = new List<GalroLin.Models.Sims.SimsIds.Record>(_simsIds)
        };

        Log.Debug("Sync SimsIds back to Admissions+: " + Newtonsoft.Json.JsonConvert.SerializeObject(bodyData));
        // The post is waited for, and a failure is thrown to the catch in ResetSimsId, so a true
        // result means that the service accepted the records.
        var (_, status, message, exception) = Task.Run(() => ApiExtensions.Post<GalroLin.Models.Sims.SimsIds.Response>(Session.SchoolApiUrl, "update_sims_id", bodyData)).GetAwaiter().GetResult();
        if (status != SharedEnums.ApiStatus.Success)
        {
            throw new Exception($"Cannot sync SimsIds back to Admissions+: {message}", exception);
        }

        #endregion SIMS Private Methods
    }
}
