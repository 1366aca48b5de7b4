/*
 * Copies a student's background details (home language, religion, country of birth, nationality,
 * travel, route, disabilities, medical conditions and parental consents) onto an admissions
 * application. Each step runs only when its field code is in SyncFields and the student value is
 * present. It then matches the text against a cached lookup list by trimmed, case-insensitive
 * description, and the first match wins. An unmatched value adds a lookup-error entry to Warnings
 * and leaves that part of the application unchanged. Every step except the medical-condition one
 * writes only to the passed-in MaintainApplication; that step reloads the application by ID and
 * saves it itself.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Common.Extensions;
using Common.Helpers;
using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using GalroLin.Processes.Common;
using SIMS.Entities;
using SIMS.Entities.Admissions;
using SIMS.Entities.DinnerMoney;
using SIMS.Processes.Admissions;
using Field = Common.Helpers.SyncFieldsHelpers.Field;
using Student = GalroLin.Models.App.Student;
using MedicalCondition = SIMS.Entities.MedicalCondition;
using Nation = SIMS.Entities.Nation;
using Document = SIMS.Entities.Document;

namespace GalroLin.Processes.Import.Application
{
    public partial class ImportApplicationProcess : BaseImportProcess
    {
        private void SyncHomeLanguage(Student student, MaintainApplication mainApplication)
        {
            // Returns when the field is not selected for sync or the language is blank, so a blank
            // import value never clears what the application already holds.
            if (SyncFields.All(x => x.Code != Field.AD1_MAIN_H_LANG_LEVEL) || student.HomeLanguage.IsNullOrWhiteSpace()) return;

            // Both sides go through ToLowerTrim, so " Welsh " matches "welsh"; when two entries
            // share a description, the first in cache order is used.
            IIDCodeDescriptionEntity matchedHomeLanguage = GroupCache.Languages.Cast<IIDCodeDescriptionEntity>().ToList().FirstOrDefault(x => x.Description.ToLowerTrim() == student.HomeLanguage.ToLowerTrim());
            if (matchedHomeLanguage == null)
            {
                Warnings.Add(new SyncMessage($"Application Home Language: '{student.HomeLanguage}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.HomeLanguage, AnalyticTypes.LookupError));
                return;
            }

            mainApplication.DetailedApplication.HomeLanguageAttribute.Value = matchedHomeLanguage;
        }

        private void SyncReligion(Student student, MaintainApplication mainApplication)
        {
            if (SyncFields.All(x => x.Code != Field.AD1_MAIN_RELIGION) || student.Religion.IsNullOrWhiteSpace()) return;

            // Same matching rule as home language, over the religion list in GroupCache.
            IIDCodeDescriptionEntity matchedReligion = GroupCache.Religions.Cast<IIDCodeDescriptionEntity>().ToList().FirstOrDefault(x => x.Description.ToLowerTrim() == student.Religion.ToLowerTrim());
            if (matchedReligion == null)
            {
                Warnings.Add(new SyncMessage($"Application Religion: '{student.Religion}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.Religion, AnalyticTypes.LookupError));
                return;
            }

            mainApplication.DetailedApplication.ReligionAttribute.Value = matchedReligion;
        }

        private void SyncCountryOfBirth(Student student, MaintainApplication mainApplication)
        {
            if (SyncFields.All(x => x.Code != Field.AD1_MAIN_COUNTRY_OF_BIRTH) || student.CountryOfBirth.IsNullOrWhiteSpace()) return;

            // Country of birth is looked up in LookupCache.Nations, the same list nationality
            // uses, not in a GroupCache list.
            Nation matchedCountryOfBirth = LookupCache.Nations.Cast<Nation>().ToList().FirstOrDefault(x => x.Description.ToLowerTrim() == student.CountryOfBirth.ToLowerTrim());
            if (matchedCountryOfBirth == null)
            {
                Warnings.Add(new SyncMessage($"Application Country Of Birth: '{student.CountryOfBirth}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.CountryOfBirth, AnalyticTypes.LookupError));
                return;
            }

            // The Nationality object and the separate name attribute are both set from the one
            // matched nation, so they stay consistent.
            Nationality nationality = new Nationality() { NationCode = matchedCountryOfBirth.Code, NationID = matchedCountryOfBirth.ID, NationDesc = matchedCountryOfBirth.Description};
            mainApplication.DetailedApplication.CountryOfBirth = nationality;
            mainApplication.DetailedApplication.CountryOfBirthNameAttribute.Value = matchedCountryOfBirth.Description;
        }

        private void SyncNationality(Student student, MaintainApplication mainApplication)
        {
            if (SyncFields.All(x => x.Code != Field.AD1_MAIN_H_NATIONALITY) || student.Nationality.IsNullOrWhiteSpace()) return;
            // Returns early when a nationality with the same issuing-nation description is already
            // listed, so repeated imports add no duplicate. A new one is appended alongside any
            // existing nationalities rather than replacing them.
            if (mainApplication.DetailedApplication.ApplicationNationalities.Cast<ApplicationNationality>().ToList().Any(x => x.IssuingNation.NationDesc.ToLowerTrim() == student.Nationality.ToLowerTrim())) return;

            ApplicationNationality applicationNationality = new ApplicationNationality();
            Nation matchedNation = LookupCache.Nations.Cast<Nation>().FirstOrDefault(x => x.Description.ToLowerTrim() == student.Nationality.ToLowerTrim());
            if (matchedNation == null)
            {
                Warnings.Add(new SyncMessage($"Application Nationality: Nation '{student.Nationality}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.Nationality, AnalyticTypes.LookupError));
                return;
            }

            // Code, ID and description are copied from the matched nation into a new Nationality
            // value that becomes the issuing nation.
            Nationality nationality = new Nationality() {NationID = matchedNation.ID, NationCode = matchedNation.Code, NationDesc = matchedNation.Description};
            applicationNationality.IssuingNation = nationality;
            mainApplication.DetailedApplication.ApplicationNationalities.Add(applicationNationality);
        }

        private void SyncModeOfTravel(Student student, MaintainApplication mainApplication)
        {
            if (SyncFields.All(x => x.Code != Field.AD1_MAIN_MODE_OF_TRAVEL) || student.ModeOfTravel.IsNullOrWhiteSpace()) return;

            // The matched travel entity itself is assigned, not a copy of its fields.
            Travel matchedModeOfTravel = GroupCache.Travels.Cast<Travel>().FirstOrDefault(x => x.Description.ToLowerTrim() == student.ModeOfTravel.ToLowerTrim());
            if (matchedModeOfTravel == null)
            {
                Warnings.Add(new SyncMessage($"Application Mode Of Travel: '{student.ModeOfTravel}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.ModeOfTravel, AnalyticTypes.LookupError));
                return;
            }

            mainApplication.DetailedApplication.ModeOfTravel = matchedModeOfTravel;
        }

        private void SyncRoute(Student student, MaintainApplication mainApplication)
        {
            if (SyncFields.All(x => x.Code != Field.AD1_MAIN_ROUTE) || student.Route.IsNullOrWhiteSpace()) return;

            // The first cached route whose trimmed, lower-cased description matches is used.
            Route matchedRoute = GroupCache.Routes.Cast<Route>().FirstOrDefault(x => x.Description.ToLowerTrim() == student.Route.ToLowerTrim());
            if (matchedRoute == null)
            {
                Warnings.Add(new SyncMessage($"Application Route: '{student.Route}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.Route, AnalyticTypes.LookupError));
                return;
            }

            mainApplication.DetailedApplication.Route = matchedRoute;
        }

        private void SyncDisability(Student student, MaintainApplication mainApplication)
        {
            // A null or empty disability list means nothing to do; this step never removes
            // disabilities already on the application.
            if (SyncFields.All(x => x.Code != Field.AD1_MAIN_DISABILITY) || student.Disabilities == null || !student.Disabilities.Any()) return;
            
            // The lookup list and the current disabilities are read once per call, before the
            // loop.
            List<LookUpType> disabilities = StudentCache.GetStudentDisabilities().Cast<LookUpType>().ToList();
            List<StudentDisability> currentDisabilities = mainApplication.DetailedApplication.ApplicantDisabilities.Cast<StudentDisability>().ToList();
            
            // The result of RemoveEmptyAndDuplicateInList replaces student.Disabilities itself, so
            // the student object is changed too. Blank names are still skipped inside the loop.
            student.Disabilities = student.Disabilities.RemoveEmptyAndDuplicateInList();
            foreach(Disability disability in student.Disabilities)
            {
                if(disability.Name.IsNullOrWhiteSpace()) continue;
                string note = disability.Note;
                IIDCodeDescriptionEntity disabilityEntity = disabilities.FirstOrDefault(x => x.Description.ToLowerTrim() == disability.Name.ToLowerTrim());
                if (disabilityEntity == null)
                {
                    Warnings.Add(new SyncMessage($"Application Disabilities: '{disability.Name}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.Disabilities, AnalyticTypes.LookupError));
                    continue;
                }
                StudentDisability existingDisability = currentDisabilities.FirstOrDefault(x => (object)x.StudentDisabilityType == (object)disabilityEntity);
                if (existingDisability != null)
                {
                    // An existing disability is changed only when a note is supplied: it is marked
                    // Active and its comment is overwritten. Without a note it is left as it was.
                    if (disability.Note.IsNotNullOrWhiteSpace())
                    {
                        existingDisability.Status = StatusEnum.Active;
                        // Comments are capped at 1024 characters, so a 1500-character note keeps
                        // its first 1024.
                        if (disability.Note.Length > 1024)
                        {
                            note = disability.Note.Substring(0, 1024);
                        }
                        existingDisability.CommentAttribute.Value = note;
                    }
                }
                else
                {
                    // New entries are created against the applicant's ID with status Current,
                    // unlike the Active set on existing ones.
                    StudentDisability newDisability = new StudentDisability(mainApplication.DetailedApplication.Applicant.ID) { Status = StatusEnum.Current };
                    if (disability.Note.IsNotNullOrWhiteSpace())
                    {
                        if (disability.Note.Length > 1024)
                        {
                            note = disability.Note.Substring(0, 1024);
                        }
                        newDisability.CommentAttribute.Value = note;
                    }
                    newDisability.StudentDisabilityTypeAttribute.Value = disabilityEntity;
                    mainApplication.DetailedApplication.ApplicantDisabilities.Add(newDisability);
                }
            }
        }

        public void SyncMedicalCondition(Student student, MaintainApplication mainApplication)
        {
            // Any exception in this step is caught and recorded in Debugs, not Warnings, so it
            // does not reach the caller.
            try
            {
                if (SyncFields.All(x => x.Code != Field.AD1_MAIN_MEDICAL_CONDITIONS) || student.MedicalConditions == null || !student.MedicalConditions.Any()) return;

                // This step works on a freshly retrieved application loaded by ID rather than on
                // mainApplication, and it saves that copy itself at the end. Changes made here go
                // to the copy.
                MaintainApplication newMainApplication = new MaintainApplication();
                newMainApplication.RetrieveApplication(mainApplication.DetailedApplication.ID);
                List<SIMS.Entities.Admissions.ApplicationMedicalCondition> currentMedicalConditions =
                    newMainApplication.DetailedApplication.MedicalConditions.Cast<SIMS.Entities.Admissions.ApplicationMedicalCondition>().ToList();
                List<MedicalCondition> medicalConditions = LookupCache.GetMedicalConditions().Cast<MedicalCondition>().ToList();
                student.MedicalConditions = student.MedicalConditions.RemoveEmptyAndDuplicateInList();
                foreach(GalroLin.Models.App.MedicalCondition medicalCondition in student.MedicalConditions)
                {
                    if(medicalCondition.Name.IsNullOrWhiteSpace()) continue;
                    // Null lookup entries and null descriptions are skipped before comparing.
                    MedicalCondition medicalConditionType = medicalConditions.FirstOrDefault(x => x?.Description != null && x.Description.ToLowerTrim() == medicalCondition.Name.ToLowerTrim());
                    if (medicalConditionType == null)
                    {
                        Warnings.Add(new SyncMessage($"Application Medical Condition: Type '{medicalCondition.Name}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.MedicalConditions, AnalyticTypes.LookupError));
                        continue;
                    }
                    // Existing conditions are matched by the lookup type's Code, not by its
                    // description.
                    var existingMedicalCondition = currentMedicalConditions.FirstOrDefault(x => x.Condition.Code == medicalConditionType.Code);
                    if (existingMedicalCondition != null)
                    {
                        if (medicalCondition.Note.IsNotNullOrWhiteSpace())
                        {
                            // Documents are loaded only when there is a note to check against
                            // them.
                            newMainApplication.LoadMedicalConditionDocuments(existingMedicalCondition);
                            List<Document> documents = existingMedicalCondition.Documents.Cast<Document>().ToList();
                            string summaryText = medicalCondition.Note;
                            // Document summaries are compared with the first 255 characters of the
                            // note, so a 300-character note is checked by its first 255, trimmed
                            // and case-insensitive. An existing document with that summary
                            // prevents a second attachment, while AttachDocument still receives
                            // the full note.
                            if (medicalCondition.Note != null && medicalCondition.Note.Length > 255)
                            {
                                summaryText = medicalCondition.Note.Substring(0, 255);
                            }
                            if (!documents.Any(d => d?.Summary != null && d.Summary.ToLowerTrim() == summaryText.ToLowerTrim()))
                            {
                                Document newdocument = AttachDocument(existingMedicalCondition, medicalCondition.Note);
                                existingMedicalCondition.Documents.Add(newdocument);
                            }
                        }
                        // DateTime.MinValue counts as no received date; today is filled in only
                        // then, so an existing date is kept.
                        if (existingMedicalCondition.InformationReceivedOn == DateTime.MinValue)
                        {
                            existingMedicalCondition.InformationReceivedOn = DateTime.Today;
                        }
                    }
                    else
                    {
                        // A new condition is tied to the reloaded application's ID and gets
                        // today's date as its received-on value.
                        var newMedicalCondition = new SIMS.Entities.Admissions.ApplicationMedicalCondition(
                            newMainApplication.DetailedApplication.ID)
                        {
                            Condition = medicalConditionType
                        };
                        if (medicalCondition.Note.IsNotNullOrWhiteSpace())
                        {
                            Document newdocument = AttachDocument(newMedicalCondition, medicalCondition.Note);
                            newMedicalCondition.Documents.Add(newdocument);
                        }
                        newMedicalCondition.InformationReceivedOn = DateTime.Today;
                        newMainApplication.DetailedApplication.MedicalConditions.Add(newMedicalCondition);
                    }
                }
                // The save happens only when Valid() passes; otherwise the changes are dropped
                // with no warning, and the DataTable output is discarded.
                if (newMainApplication.Valid())
                {
                    newMainApplication.Save(true, out DataTable _);
                }
            }
            catch (Exception ex)
            {
                Debugs.Add($"Application Medical Condition: Exception occurs while trying to save data for Application with message '{ex.Message}' and stack trace '{ex.StackTrace}'");
            }
        }

        private void SyncParentalConsent(Student student, MaintainApplication mainApplication)
        {
            // A null consent list means skip, while an empty list clears all consents by assigning
            // an empty ParentalConsents set.
            if (SyncFields.All(x => x.Code != Field.AD1_MAIN_PARENTAL_CONSENTS) || student.ParentalConsents == null) return;
            var newConsents = new ParentalConsents();
            if (!student.ParentalConsents.Any())
            {
                mainApplication.DetailedApplication.ParentalConsents = newConsents;
                return;
            }
            List<ParentalConsent> consentsList = LookupCache.ParentalConsents.Cast<ParentalConsent>().ToList();
            student.ParentalConsents = student.ParentalConsents.RemoveEmptyAndDuplicateInList();
            foreach (var consentTypeItem in student.ParentalConsents)
            {
                // The cleaned list from RemoveEmptyAndDuplicateInList replaces
                // student.ParentalConsents, and blank names are still skipped here.
                if (consentTypeItem.IsNullOrWhiteSpace()) continue;
                ParentalConsent newConsentType = consentsList.FirstOrDefault(x => x.Description.ToLowerTrim() == consentTypeItem.ToLowerTrim());
                if (newConsentType == null)
                {
                    Warnings.Add(new SyncMessage($"Application Parental Consent: Consent type with name '{consentTypeItem}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.ParentalConsent, AnalyticTypes.LookupError));
                    continue;
                }
                // Only matched consents are collected, and the whole set replaces the
                // application's consents at the end. Consents missing from the student's list, and
                // unmatched names, are therefore removed, and if none match the result is an empty
                // set.
                newConsents.Add(newConsentType);
            }
            mainApplication.DetailedApplication.ParentalConsents = newConsents;
        }
    }
}
