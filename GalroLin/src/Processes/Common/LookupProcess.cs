/*
 * Reads a fixed series of lookup lists from SIMS caches and processes, turning them into one CSV
 * text and, through AddPropertyLookup, into lookup properties held in a static list shared across
 * instances. The constructor performs this read once, so GetContent and Upload use the CSV
 * captured at that moment. GetDifferences compares those properties with a caller-supplied
 * collection of the service's lookups. It fills two parallel sets of change groups whose options
 * are linked by PropertyChanged handlers, so an Active toggle in one set reaches its partner in
 * the other. GetDifferences must run before AnyChanges, UpdateGalroLinLookups or a non-forced
 * Upload.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using GalroLin.Helpers;
using GalroLin.Models.App;
using Common;
using Common.Extensions;
using Common.Models;
using Common.Shared;
using Newtonsoft.Json;
using SIMS.Entities;
using SIMS.Entities.Admissions;
using SIMS.Entities.DinnerMoney;
using SIMS.Processes;
using SIMS.Processes.Admissions;
using ContactCache = SIMS.Entities.ContactCache;
using DocManagementCache = SIMS.Entities.DocManagementCache;
using GroupCache = SIMS.Entities.GroupCache;
using LookupCache = SIMS.Entities.LookupCache;
using SENCache = SIMS.Entities.SENCache;
using StudentCache = SIMS.Entities.StudentCache;

namespace GalroLin.Processes.Common
{
    /// <summary>
    /// Holds the SIMS lookup snapshot and the service snapshot in static fields, so the latest
    /// instance's data is shared across instances.
    /// </summary>
    public class LookupProcess : LookupBaseProcess, IUploadFile
    {
        /// <summary>
        /// Static, and assigned by every GetDifferences call before its emptiness check. It
        /// therefore holds the collection passed to the latest call on any instance, even when that
        /// collection was empty.
        /// </summary>
        public static ObservableCollection<LookupProperty> GalroLinLookups;

        /// <summary>
        /// Set once, by the constructor, from Generate. It is an empty string when Generate fails
        /// before writing the header, for example if PopulateCaches throws, and Upload then sends
        /// nothing.
        /// </summary>
        private readonly string _csv;

        /// <summary>
        /// Wraps the inherited static LookupProperties, so reading or assigning it through any
        /// instance or through the type touches the one list GetDifferences compares against.
        /// Constructing a second LookupProcess therefore replaces the list the first instance would
        /// compare.
        /// </summary>
        public static List<LookupProperty> SimsLookups { get => LookupProperties; set => LookupProperties = value; }
        /// <summary>
        /// Null until GetDifferences gets past its emptiness check. After that it keeps only
        /// non-empty groups, in the order Added, Activated, Deleted from SIMS, Deactivated, and
        /// UpdateGalroLinLookups builds its payload from it.
        /// </summary>
        public List<LookupChangeGroup> AllLookupChangeGroups { get; set; }
        /// <summary>
        /// Replaced at the start of every GetDifferences call, so after an early return it is an
        /// empty list rather than the previous result. Upload checks it to decide whether a
        /// non-forced upload is needed.
        /// </summary>
        public List<LookupChangeGroup> RecentlyLookupChangeGroups { get; set; }

        /// <summary>
        /// Generation runs in the constructor, so creating this object reads all SIMS caches, and
        /// the CSV is fixed for the object's lifetime.
        /// </summary>
        public LookupProcess()
        {
            // Logged before Generate runs, so the event is recorded even when the scan later fails
            // and logs only its own error.
            Log.Event("Generate Lookup properties");
            // Generate also replaces the static SimsLookups list as a side effect, so this string
            // and that list come from the same scan.
            _csv = Generate();
        }

        /// <summary>
        /// Returns the stored string rather than reading SIMS again, so a fresh snapshot needs a
        /// new instance.
        /// </summary>
        public string GetContent()
        {
            return _csv;
        }

        /// <summary>
        /// Reflects the last GetDifferences call, and empty groups have already been removed by
        /// then.
        /// </summary>
        public bool AnyChanges()
        {
            // True when at least one of the four groups kept an entry after filtering, for example
            // a single newly added option in one lookup.
            return RecentlyLookupChangeGroups.Any();
        }

        /// <summary>
        /// Reads every supported lookup from the SIMS caches. For each one, it records the lookup
        /// through AddPropertyLookup into LookupProperties, which GetDifferences later compares,
        /// and appends CSV rows in the column order given by the header. Any exception stops the
        /// scan but still returns the rows built so far, so the CSV and SimsLookups can be partial.
        /// Lookups with no values are left out entirely.
        /// </summary>
        private string Generate()
        {
            // Reset first, so each run replaces the static list rather than adding to the previous
            // run's entries.
            SimsLookups = new List<LookupProperty>();

            // Rows are written with AppendLine, so each row ends with Environment.NewLine,
            // including the last one.
            var lookups = new StringBuilder();
            // One try covers the whole scan, so a failure in one lookup also stops every later
            // one. For example, an exception from the countries cache read leaves country and
            // every lookup after it out of both the CSV and LookupProperties.
            try
            {
                // The caches must be filled before any of the cache reads below.
                SimsHelpers.PopulateCaches();

                // Created once, before the header, and reused for subject_choices and the
                // admission, intake, registration, year, status and house lookups. If its
                // constructor throws, the result is an empty string because no header has been
                // written yet.
                var admissionsProcess = new MaintainApplication();

                // Column order must match ConvertCsvString's output and the two hand-written
                // boolean lookups.
                lookups.AppendLine("User Description,MIS Description,MIS Code,Property,Active,Reference");

                // emergency_consent
                lookups.AppendLine("Yes,Yes,True,emergency_consent,True,True");
                // The hand-written rows follow the header's six columns: two description columns,
                // the code, the property name, an Active of True, and a Reference equal to the
                // code.
                lookups.AppendLine("No,No,False,emergency_consent,True,False");
                // The name-only overload is used where no cache list backs the rows, and here it
                // runs after both rows are written.
                AddPropertyLookup("emergency_consent");

                // reason_for_leaving
                var reasonsForLeaving = LookupCache.GetLeavingReasons().Cast<AbstractDataLookup>().ToList();
                // ToList on the previous line has already applied the cast to every element. An
                // element that is not an AbstractDataLookup throws there and ends the scan before
                // this check runs.
                if (reasonsForLeaving.Count > 0)
                {
                    // The property is recorded before its rows. If ConvertCsvString threw partway
                    // through the loop, LookupProperties would hold the full list while the CSV
                    // held only the rows written so far.
                    AddPropertyLookup("reason_for_leaving", reasonsForLeaving);
                    foreach (var reasonForLeaving in reasonsForLeaving)
                    {
                        // Arguments are description, code, property name and active flag, the
                        // order every ConvertCsvString call in this method uses.
                        lookups.AppendLine(ConvertCsvString(reasonForLeaving.Description, reasonForLeaving.Code, "reason_for_leaving", reasonForLeaving.Active));
                    }
                }

                // document_status
                var documentStatuses = DocManagementCache.DocumentStatuss.Cast<AbstractDataLookup>().ToList();
                // Document statuses come from a cache property rather than a getter method, but
                // the read, check, record and write steps match reason_for_leaving.
                if (documentStatuses.Count > 0)
                {
                    AddPropertyLookup("document_status", documentStatuses);
                    foreach (var documentStatus in documentStatuses)
                    {
                        lookups.AppendLine(ConvertCsvString(documentStatus.Description, documentStatus.Code, "document_status", documentStatus.Active));
                    }
                }

                // proficiency_in_english has no label comment but follows the same read, check,
                // record and write pattern as the blocks around it.
                var proficiencyInEnglish = StudentCache.ProficiencyEnglishCollection.Cast<AbstractDataLookup>().ToList();
                if (proficiencyInEnglish.Count > 0)
                {
                    AddPropertyLookup("proficiency_in_english", proficiencyInEnglish);
                    foreach (var proficiencyInEnglishItem in proficiencyInEnglish)
                    {
                        lookups.AppendLine(ConvertCsvString(proficiencyInEnglishItem.Description, proficiencyInEnglishItem.Code, "proficiency_in_english", proficiencyInEnglishItem.Active));
                    }
                }

                // meal_patterns
                var mealPatterns = SIMS.Entities.DinnerMoney.Cache.GetStudentMealTypes().Cast<AbstractUserLookup>().ToList();
                // Meal patterns are cast to AbstractUserLookup rather than AbstractDataLookup, yet
                // the same Description, Code and Active members are read, so the row shape matches
                // the other lookups.
                if (mealPatterns.Count > 0)
                {
                    AddPropertyLookup("meal_patterns", mealPatterns);
                    foreach (var mealPattern in mealPatterns)
                    {
                        lookups.AppendLine(ConvertCsvString(mealPattern.Description, mealPattern.Code, "meal_patterns", mealPattern.Active));
                    }
                }

                // service_child
                var serviceChildren = StudentCache.GetServiceChildrenEducationIndicators().Cast<AbstractDataLookup>().ToList();
                // service_child and service_child_source are separate properties built from two
                // different cache lists, and each is checked for emptiness on its own.
                if (serviceChildren.Count > 0)
                {
                    AddPropertyLookup("service_child", serviceChildren);
                    foreach (var serviceChild in serviceChildren)
                    {
                        lookups.AppendLine(ConvertCsvString(serviceChild.Description, serviceChild.Code, "service_child", serviceChild.Active));
                    }
                }

                // service_child_source
                var serviceChildSource = StudentCache.SourceofServiceChildrens.Cast<AbstractDataLookup>().ToList();
                if (serviceChildSource.Count > 0)
                {
                    AddPropertyLookup("service_child_source", serviceChildSource);
                    foreach (var serviceChild in serviceChildSource)
                    {
                        lookups.AppendLine(ConvertCsvString(serviceChild.Description, serviceChild.Code, "service_child_source", serviceChild.Active));
                    }
                }

                // traveller_gypsy
                var travellerGypsies = StudentCache.TravellerTypes.Cast<AbstractDataLookup>().ToList();
                if (travellerGypsies.Count > 0)
                {
                    AddPropertyLookup("traveller_gypsy", travellerGypsies);
                    foreach (var type in travellerGypsies)
                    {
                        lookups.AppendLine(ConvertCsvString(type.Description, type.Code, "traveller_gypsy", type.Active));
                    }
                }

                // traveller_gypsy_source
                var travellerGypsySources = StudentCache.TravellerDataSources.Cast<AbstractDataLookup>().ToList();
                if (travellerGypsySources.Count > 0)
                {
                    AddPropertyLookup("traveller_gypsy_source", travellerGypsySources);
                    foreach (var source in travellerGypsySources)
                    {
                        lookups.AppendLine(ConvertCsvString(source.Description, source.Code, "traveller_gypsy_source", source.Active));
                    }
                }

                // first_language_source
                var firstLanguageSources = GroupCache.GetLanguageSources().Cast<AbstractGroup>().ToList();
                if (firstLanguageSources.Count > 0)
                {
                    AddPropertyLookup("first_language_source", firstLanguageSources);
                    foreach (var languageSources in firstLanguageSources)
                    {
                        // Group-type lookups store Active as a string, and only "A" counts as
                        // active.
                        var isActive = languageSources.Active == "A";
                        // String == is an ordinal, case-sensitive comparison, so an Active of "a",
                        // or any value other than exactly "A", is written as False.
                        lookups.AppendLine(ConvertCsvString(languageSources.Description, languageSources.Code, "first_language_source", isActive));
                    }
                }

                // english_additional_language
                var englishAdditionalLanguages = GroupCache.GetDFESEals().Cast<AbstractGroup>().ToList();
                if (englishAdditionalLanguages.Count > 0)
                {
                    AddPropertyLookup("english_additional_language", englishAdditionalLanguages);
                    foreach (var eal in englishAdditionalLanguages)
                    {
                        var isActive = eal.Active == "A";
                        lookups.AppendLine(ConvertCsvString(eal.Description, eal.Code, "english_additional_language", isActive));
                    }
                }

                // national_identity
                var nationalIdentities = StudentCache.GetNationalIdentitys().Cast<AbstractDataLookup>().ToList();
                if (nationalIdentities.Count > 0)
                {
                    AddPropertyLookup("national_identity", nationalIdentities);
                    foreach (var nationalIdentity in nationalIdentities)
                    {
                        lookups.AppendLine(ConvertCsvString(nationalIdentity.Description, nationalIdentity.Code, "national_identity", nationalIdentity.Active));
                    }
                }

                // speak_welsh_at_home
                var speakingWelshAtHome = StudentCache.WalesHomeWelshs.Cast<AbstractDataLookup>().ToList();
                if (speakingWelshAtHome.Count > 0)
                {
                    AddPropertyLookup("speak_welsh_at_home", speakingWelshAtHome);
                    foreach (var speakingWelsh in speakingWelshAtHome)
                    {
                        lookups.AppendLine(ConvertCsvString(speakingWelsh.Description, speakingWelsh.Code, "speak_welsh_at_home", speakingWelsh.Active));
                    }
                }

                // speak_welsh_with_parents
                var speakingWelshWithParents = StudentCache.WalesParentsWelshs.Cast<AbstractDataLookup>().ToList();
                if (speakingWelshWithParents.Count > 0)
                {
                    AddPropertyLookup("speak_welsh_with_parents", speakingWelshWithParents);
                    foreach (var speakingWelshWithParent in speakingWelshWithParents)
                    {
                        lookups.AppendLine(ConvertCsvString(speakingWelshWithParent.Description, speakingWelshWithParent.Code, "speak_welsh_with_parents", speakingWelshWithParent.Active));
                    }
                }

                // speak_welsh_with_siblings
                var speakingWelshWithSiblings = StudentCache.WalesSiblingsWelshs.Cast<AbstractDataLookup>().ToList();
                if (speakingWelshWithSiblings.Count > 0)
                {
                    AddPropertyLookup("speak_welsh_with_siblings", speakingWelshWithSiblings);
                    foreach (var speakingWelshWithSibling in speakingWelshWithSiblings)
                    {
                        lookups.AppendLine(ConvertCsvString(speakingWelshWithSibling.Description, speakingWelshWithSibling.Code, "speak_welsh_with_siblings", speakingWelshWithSibling.Active));
                    }
                }

                // taught_welsh_at_school
                var taughtWelshAtSchool = StudentCache.WalesTaughtWelshs.Cast<AbstractDataLookup>().ToList();
                if (taughtWelshAtSchool.Count > 0)
                {
                    AddPropertyLookup("taught_welsh_at_school", taughtWelshAtSchool);
                    foreach (var taughtWelsh in taughtWelshAtSchool)
                    {
                        lookups.AppendLine(ConvertCsvString(taughtWelsh.Description, taughtWelsh.Code, "taught_welsh_at_school", taughtWelsh.Active));
                    }
                }

                // welsh_data_source
                var welshDataSource = StudentCache.WalesWelshDataSources.Cast<AbstractDataLookup>().ToList();
                if (welshDataSource.Count > 0)
                {
                    AddPropertyLookup("welsh_data_source", welshDataSource);
                    foreach (var source in welshDataSource)
                    {
                        lookups.AppendLine(ConvertCsvString(source.Description, source.Code, "welsh_data_source", source.Active));
                    }
                }

                // speak_welsh
                var speendWelsh = StudentCache.SpeakWelshs.Cast<AbstractDataLookup>().ToList();
                if (speendWelsh.Count > 0)
                {
                    AddPropertyLookup("speak_welsh", speendWelsh);
                    foreach (var speak in speendWelsh)
                    {
                        lookups.AppendLine(ConvertCsvString(speak.Description, speak.Code, "speak_welsh", speak.Active));
                    }
                }

                // country
                var countries = LookupCache.Countries.Cast<AbstractDataLookup>().ToList();
                // country reads the full country list, while country_uk further down reads its own
                // list and is recorded under a separate property name.
                if (countries.Count > 0)
                {
                    AddPropertyLookup("country", countries);
                    foreach (var country in countries)
                    {
                        lookups.AppendLine(ConvertCsvString(country.Description, country.Code, "country", country.Active));
                    }
                }

                // default_country
                var defaultCountry = StudentCache.GetDefaultCountry();
                // Always written as active, as a single row. This assumes GetDefaultCountry
                // returns a value, otherwise the exception ends the scan here.
                lookups.AppendLine(ConvertCsvString(defaultCountry.Description, defaultCountry.Code, "default_country", true));
                // Here the property is recorded after its row, the reverse of the list-backed
                // blocks. A failure in the row line leaves default_country out of LookupProperties
                // as well as the CSV.
                AddPropertyLookup("default_country");

                // country_uk
                var ukCountries = StudentCache.GetCountryUks().Cast<AbstractDataLookup>().ToList();
                // This list is read independently of the country list above, so its emptiness
                // check does not depend on that one.
                if (ukCountries.Count > 0)
                {
                    AddPropertyLookup("country_uk", ukCountries);
                    foreach (var country in ukCountries)
                    {
                        lookups.AppendLine(ConvertCsvString(country.Description, country.Code, "country_uk", country.Active));
                    }
                }

                // first_language
                var firstLanguages = GroupCache.DFESMotherTongues.Cast<AbstractGroup>().ToList();
                if (firstLanguages.Count > 0)
                {
                    AddPropertyLookup("first_language", firstLanguages);
                    foreach (var firstLanguage in firstLanguages)
                    {
                        var isActive = firstLanguage.Active == "A";
                        lookups.AppendLine(ConvertCsvString(firstLanguage.Description, firstLanguage.Code, "first_language", isActive));
                    }
                }

                // contact_first_language
                var contactFirstLanguage = ContactCache.ContactHomeLanguages.Cast<AbstractDataLookup>().ToList();
                if (contactFirstLanguage.Count > 0)
                {
                    AddPropertyLookup("contact_first_language", contactFirstLanguage);
                    foreach (var firstLanguage in contactFirstLanguage)
                    {
                        lookups.AppendLine(ConvertCsvString(firstLanguage.Description, firstLanguage.Code, "contact_first_language", firstLanguage.Active));
                    }
                }

                // priority_source
                var prioritySources = LookupCache.GetContactPrioritySources().Cast<AbstractDataLookup>().ToList();
                if (prioritySources.Count > 0)
                {
                    AddPropertyLookup("priority_source", prioritySources);
                    foreach (var prioritySource in prioritySources)
                    {
                        lookups.AppendLine(ConvertCsvString(prioritySource.Description, prioritySource.Code, "priority_source", prioritySource.Active));
                    }
                }

                // home_language
                var homeLanguages = GroupCache.Languages.Cast<AbstractGroup>().ToList();
                if (homeLanguages.Count > 0)
                {
                    AddPropertyLookup("home_language", homeLanguages);
                    foreach (var homeLanguage in homeLanguages)
                    {
                        var isActive = homeLanguage.Active == "A";
                        lookups.AppendLine(ConvertCsvString(homeLanguage.Description, homeLanguage.Code, "home_language", isActive));
                    }
                }

                // disability
                var disabilities = StudentCache.StudentDisaibilities.Cast<AbstractDataLookup>().ToList();
                if (disabilities.Count > 0)
                {
                    AddPropertyLookup("disability", disabilities);
                    foreach (var source in disabilities)
                    {
                        lookups.AppendLine(ConvertCsvString(source.Description, source.Code, "disability", source.Active));
                    }
                }

                // have_sen
                var senStatuses = GroupCache.SENStatuses.Cast<AbstractGroup>().ToList();
                if (senStatuses.Count > 0)
                {
                    AddPropertyLookup("have_sen", senStatuses);
                    foreach (var hasSen in senStatuses)
                    {
                        var isActive = hasSen.Active == "A";
                        lookups.AppendLine(ConvertCsvString(hasSen.Description, hasSen.Code, "have_sen", isActive));
                    }
                }

                // type_of_sen
                var senNeedTypes = SENCache.SENNeedTypes.Cast<AbstractDataLookup>().ToList();
                if (senNeedTypes.Count > 0)
                {
                    AddPropertyLookup("type_of_sen", senNeedTypes);
                    foreach (var senType in senNeedTypes)
                    {
                        lookups.AppendLine(ConvertCsvString(senType.Description, senType.Code, "type_of_sen", senType.Active));
                    }
                }

                // medical_condition
                var medicalConditions = LookupCache.MedicalConditions.Cast<AbstractDataLookup>().ToList();
                if (medicalConditions.Count > 0)
                {
                    AddPropertyLookup("medical_condition", medicalConditions);
                    foreach (var condition in medicalConditions)
                    {
                        lookups.AppendLine(ConvertCsvString(condition.Description, condition.Code, "medical_condition", condition.Active));
                    }
                }

                // occupation
                var occupations = ContactCache.Occupations.Cast<AbstractDataLookup>().ToList();
                if (occupations.Count > 0)
                {
                    AddPropertyLookup("occupation", occupations);
                    foreach (var occupation in occupations)
                    {
                        lookups.AppendLine(ConvertCsvString(occupation.Description, occupation.Code, "occupation", occupation.Active));
                    }
                }

                // initial
                var titles = LookupCache.Titles.Cast<AbstractDataLookup>().ToList();
                if (titles.Count > 0)
                {
                    AddPropertyLookup("initial", titles);
                    foreach (var title in titles)
                    {
                        lookups.AppendLine(ConvertCsvString(title.Description, title.Code, "initial", title.Active));
                    }
                }

                // relationship
                var relationships = LookupCache.RelationTypes.Cast<AbstractDataLookup>().ToList();
                if (relationships.Count > 0)
                {
                    AddPropertyLookup("relationship", relationships);
                    foreach (var relationship in relationships)
                    {
                        lookups.AppendLine(ConvertCsvString(relationship.Description, relationship.Code, "relationship", relationship.Active));
                    }
                }

                // nationality, country_of_birth
                var nations = LookupCache.Nations.Cast<AbstractDataLookup>().ToList();
                // One nations list backs two properties, so an empty nations list removes both
                // nationality and country_of_birth.
                if (nations.Count > 0)
                {
                    AddPropertyLookup("nationality", nations);
                    foreach (var nationality in nations)
                    {
                        lookups.AppendLine(ConvertCsvString(nationality.Description, nationality.Code, "nationality", nationality.Active));
                    }

                    // Each nation yields two CSV rows, one for each property. For example, 200
                    // nations give 400 rows across these two loops.
                    AddPropertyLookup("country_of_birth", nations);
                    foreach (var nationality in nations)
                    {
                        lookups.AppendLine(ConvertCsvString(nationality.Description, nationality.Code, "country_of_birth", nationality.Active));
                    }
                }

                // gender
                var gender = LookupCache.Genders.Cast<AbstractLookup>().ToList();
                // Genders are cast to AbstractLookup, a different base type from the data lookups
                // above, but the row is built from the same three members.
                if (gender.Count > 0)
                {
                    AddPropertyLookup("gender", gender);
                    foreach (var genderItem in gender)
                    {
                        lookups.AppendLine(ConvertCsvString(genderItem.Description, genderItem.Code, "gender", genderItem.Active));
                    }
                }

                // mode_of_travel
                var travelModes = GroupCache.Travels.Cast<AbstractGroup>().ToList();
                if (travelModes.Count > 0)
                {
                    AddPropertyLookup("mode_of_travel", travelModes);
                    foreach (var travelMode in travelModes)
                    {
                        var isActive = travelMode.Active == "A";
                        lookups.AppendLine(ConvertCsvString(travelMode.Description, travelMode.Code, "mode_of_travel", isActive));
                    }
                }

                // giving_consent
                var givingConsent = LookupCache.ParentalConsents.Cast<AbstractDataLookup>().ToList();
                if (givingConsent.Count > 0)
                {
                    AddPropertyLookup("giving_consent", givingConsent);
                    foreach (var condition in givingConsent)
                    {
                        lookups.AppendLine(ConvertCsvString(condition.Description, condition.Code, "giving_consent", condition.Active));
                    }
                }

                // ethnicity
                var ethnicities = GroupCache.Ethnicities.Cast<AbstractGroup>().ToList();
                if (ethnicities.Count > 0)
                {
                    AddPropertyLookup("ethnicity", ethnicities);
                    foreach (var ethnicity in ethnicities)
                    {
                        var isActive = ethnicity.Active == "A";
                        lookups.AppendLine(ConvertCsvString(ethnicity.Description, ethnicity.Code, "ethnicity", isActive));
                    }
                }

                // ethnicity_source
                var ethnicitySources = GroupCache.EthnicDataSources.Cast<AbstractGroup>().ToList();
                if (ethnicitySources.Count > 0)
                {
                    AddPropertyLookup("ethnicity_source", ethnicitySources);
                    foreach (var ethnicitySource in ethnicitySources)
                    {
                        var isActive = ethnicitySource.Active == "A";
                        lookups.AppendLine(ConvertCsvString(ethnicitySource.Description, ethnicitySource.Code, "ethnicity_source", isActive));
                    }
                }

                // subject_choices
                var subjectChoices = admissionsProcess.DetailedApplication.AllSubjects.ToList();
                // Subjects come straight from the admissions process without a Cast. Their
                // Description, Code and Active are read from the element type that AllSubjects
                // already has.
                if (subjectChoices.Count > 0)
                {
                    AddPropertyLookup("subject_choices", subjectChoices);
                    foreach (var subjectChoice in subjectChoices)
                    {
                        lookups.AppendLine(ConvertCsvString(subjectChoice.Description, subjectChoice.Code, "subject_choices", subjectChoice.Active));
                    }
                }

                // look_after_by_local_authority
                var aimsBodies = new BrowseLEA().GetNIHealthCareTrusts("%", "%", "%").Cast<IIDCodeDescriptionEntity>().ToList();
                // Health care trust entries carry no active flag, so every row is written as
                // active.
                if (aimsBodies.Count > 0)
                {
                    // The results were cast to IIDCodeDescriptionEntity, and only Description and
                    // Code are read from each one. A new BrowseLEA is created just for this one
                    // call.
                    AddPropertyLookup("look_after_by_local_authority", aimsBodies);
                    foreach (var aimsBody in aimsBodies)
                    {
                        lookups.AppendLine(ConvertCsvString(aimsBody.Description, aimsBody.Code, "look_after_by_local_authority", true));
                    }
                }

                // religion
                var religions = GroupCache.Religions.Cast<AbstractGroup>().ToList();
                if (religions.Count > 0)
                {
                    AddPropertyLookup("religion", religions);
                    foreach (var religion in religions)
                    {
                        var isActive = religion.Active == "A";
                        lookups.AppendLine(ConvertCsvString(religion.Description, religion.Code, "religion", isActive));
                    }
                }

                // boarder_status
                var boardingOptions = GroupCache.Boarders.Cast<AbstractGroup>().ToList();
                if (boardingOptions.Count > 0)
                {
                    AddPropertyLookup("boarder_status", boardingOptions);
                    foreach (var boarder in boardingOptions)
                    {
                        var isActive = boarder.Active == "A";
                        lookups.AppendLine(ConvertCsvString(boarder.Description, boarder.Code, "boarder_status", isActive));
                    }
                }

                // specific_dietary_needs
                var dietaryNeeds = GroupCache.DietaryNeeds.Cast<AbstractGroup>().ToList();
                if (dietaryNeeds.Count > 0)
                {
                    AddPropertyLookup("specific_dietary_needs", dietaryNeeds);
                    foreach (var dietaryNeed in dietaryNeeds)
                    {
                        var isActive = dietaryNeed.Active == "A";
                        lookups.AppendLine(ConvertCsvString(dietaryNeed.Description, dietaryNeed.Code, "specific_dietary_needs", isActive));
                    }
                }

                // meals
                var meals = GroupCache.Meals.Cast<AbstractGroup>().ToList();
                if (meals.Count > 0)
                {
                    AddPropertyLookup("meals", meals);
                    foreach (var meal in meals)
                    {
                        var isActive = meal.Active == "A";
                        lookups.AppendLine(ConvertCsvString(meal.Description, meal.Code, "meals", isActive));
                    }
                }

                // admission_group
                if (admissionsProcess.AdmissionGroups.Count > 0)
                {
                    // The collection is passed to AddPropertyLookup as it is, without Cast or
                    // ToList. The foreach below declares AdmissionGroup as its variable type,
                    // which makes C# cast each element, so an element of another type throws and
                    // ends the scan.
                    AddPropertyLookup("admission_group", admissionsProcess.AdmissionGroups);
                    foreach (AdmissionGroup admissionGroup in admissionsProcess.AdmissionGroups)
                    {
                        // Admission and intake groups have no separate code, so Name fills both
                        // the description and code columns. Active comes from
                        // ActiveAttribute.Value.
                        lookups.AppendLine(ConvertCsvString(admissionGroup.Name, admissionGroup.Name, "admission_group", admissionGroup.ActiveAttribute.Value));
                    }
                }

                // intake_group
                if (admissionsProcess.IntakeGroups.Count > 0)
                {
                    AddPropertyLookup("intake_group", admissionsProcess.IntakeGroups);
                    foreach (IntakeGroup intakeGroup in admissionsProcess.IntakeGroups)
                    {
                        // Name fills both description and code here too, so two intake groups with
                        // the same name produce rows with identical description and code.
                        lookups.AppendLine(ConvertCsvString(intakeGroup.Name, intakeGroup.Name, "intake_group", intakeGroup.ActiveAttribute.Value));
                    }
                }

                // registration_group
                if (admissionsProcess.RegistrationGroups.Count > 0)
                {
                    AddPropertyLookup("registration_group", admissionsProcess.RegistrationGroups);
                    foreach (RegistrationGroup registrationGroup in admissionsProcess.RegistrationGroups)
                    {
                        // Registration groups, houses, curriculum years and year groups use the
                        // "A" string test, while admission years and application statuses pass
                        // Active directly.
                        var isActive = registrationGroup.Active == "A";
                        lookups.AppendLine(ConvertCsvString(registrationGroup.Description, registrationGroup.Code, "registration_group", isActive));
                    }
                }

                // admission_year
                if (admissionsProcess.AdmissionYears.Count > 0)
                {
                    AddPropertyLookup("admission_year", admissionsProcess.AdmissionYears);
                    foreach (AdmissionYear admissionYear in admissionsProcess.AdmissionYears)
                    {
                        lookups.AppendLine(ConvertCsvString(admissionYear.Description, admissionYear.Code, "admission_year", admissionYear.Active));
                    }
                }

                // application_status
                if (admissionsProcess.AppliactionStatuses.Count > 0)
                {
                    AddPropertyLookup("application_status", admissionsProcess.AppliactionStatuses);
                    foreach (ApplicationStatus leavingReason in admissionsProcess.AppliactionStatuses)
                    {
                        lookups.AppendLine(ConvertCsvString(leavingReason.Description, leavingReason.Code, "application_status", leavingReason.Active));
                    }
                }

                // house_group
                if (admissionsProcess.HouseGroups.Count > 0)
                {
                    AddPropertyLookup("house_group", admissionsProcess.HouseGroups);
                    foreach (House house in admissionsProcess.HouseGroups)
                    {
                        var isActive = house.Active == "A";
                        lookups.AppendLine(ConvertCsvString(house.Description, house.Code, "house_group", isActive));
                    }
                }

                // year_taught_in
                if (admissionsProcess.NCYears.Count > 0)
                {
                    // year_taught_in is built from the national curriculum years of the admissions
                    // process, which is a separate list from the year groups used for year_group
                    // below.
                    AddPropertyLookup("year_taught_in", admissionsProcess.NCYears);
                    foreach (NationalCurriculumYear nationalCurriculumYear in admissionsProcess.NCYears)
                    {
                        var isActive = nationalCurriculumYear.Active == "A";
                        lookups.AppendLine(ConvertCsvString(nationalCurriculumYear.Description, nationalCurriculumYear.Code, "year_taught_in", isActive));
                    }
                }


                // year_group
                if (admissionsProcess.YearGroups.Count > 0)
                {
                    AddPropertyLookup("year_group", admissionsProcess.YearGroups);
                    foreach (YearGroup yearGroup in admissionsProcess.YearGroups)
                    {
                        var isActive = yearGroup.Active == "A";
                        lookups.AppendLine(ConvertCsvString(yearGroup.Description, yearGroup.Code, "year_group", isActive));
                    }
                }

                // enrollment_status
                var enrollmentStatuses = LookupCache.DFESEnrolmentStatuses.Cast<AbstractDataLookup>().ToList();
                if (enrollmentStatuses.Count > 0)
                {
                    AddPropertyLookup("enrollment_status", enrollmentStatuses);
                    foreach (var enrollmentStatus in enrollmentStatuses)
                    {
                        lookups.AppendLine(ConvertCsvString(enrollmentStatus.Description, enrollmentStatus.Code, "enrollment_status", enrollmentStatus.Active));
                    }
                }

                // medical_event
                var medicalEvents = LookupCache.MedicalEvents.Cast<AbstractDataLookup>().ToList();
                if (medicalEvents.Count > 0)
                {
                    AddPropertyLookup("medical_event", medicalEvents);
                    foreach (var type in medicalEvents)
                    {
                        lookups.AppendLine(ConvertCsvString(type.Description, type.Code, "medical_event", type.Active));
                    }
                }

                // medical_event_type
                var medicalEventTypes = LookupCache.MedicalEventTypes.Cast<AbstractDataLookup>().ToList();
                if (medicalEventTypes.Count > 0)
                {
                    AddPropertyLookup("medical_event_type", medicalEventTypes);
                    foreach (var type in medicalEventTypes)
                    {
                        lookups.AppendLine(ConvertCsvString(type.Description, type.Code, "medical_event_type", type.Active));
                    }
                }

                // paramedical_supports
                var paramedicalSupports = GroupCache.ParamedicalSupports.Cast<AbstractGroup>().ToList();
                if (paramedicalSupports.Count > 0)
                {
                    AddPropertyLookup("paramedical_supports", paramedicalSupports);
                    foreach (var support in paramedicalSupports)
                    {
                        var isActive = support.Active == "A";
                        lookups.AppendLine(ConvertCsvString(support.Description, support.Code, "paramedical_supports", isActive));
                    }
                }

                // route
                var routes = GroupCache.Routes.Cast<AbstractGroup>().ToList();
                if (routes.Count > 0)
                {
                    AddPropertyLookup("route", routes);
                    foreach (var route in routes)
                    {
                        var isActive = route.Active == "A";
                        lookups.AppendLine(ConvertCsvString(route.Description, route.Code, "route", isActive));
                    }
                }

                // visit_type
                var visitTypes = InternalVisitProcess.Instance.GetVisitTypes().Cast<AbstractDataLookup>().ToList();
                // Visit types come from the shared Instance of InternalVisitProcess rather than a
                // cache class. A failure there ends the scan like any cache read.
                if (visitTypes.Count > 0)
                {
                    AddPropertyLookup("visit_type", visitTypes);
                    foreach (var visitType in visitTypes)
                    {
                        lookups.AppendLine(ConvertCsvString(visitType.Description, visitType.Code, "visit_type", visitType.Active));
                    }
                }

                // document_type
                var documentTypes = DocManagementCache.DocumentTypes.Cast<AbstractDataLookup>().ToList();
                if (documentTypes.Count > 0)
                {
                    AddPropertyLookup("document_type", documentTypes);
                    foreach (var documentType in documentTypes)
                    {
                        lookups.AppendLine(ConvertCsvString(documentType.Description, documentType.Code, "document_type", documentType.Active));
                    }
                }

                // concession_status
                var concessionStatuses = StudentCache.ConcessionStatuss.Cast<AbstractDataLookup>().ToList();
                if (concessionStatuses.Count > 0)
                {
                    AddPropertyLookup("concession_status", concessionStatuses);
                    foreach (var concessionStatus in concessionStatuses)
                    {
                        lookups.AppendLine(ConvertCsvString(concessionStatus.Description, concessionStatus.Code, "concession_status", concessionStatus.Active));
                    }
                }

                // concession
                var concessions = StudentCache.Concessions.Cast<IIDCodeDescriptionInactiveEntity>().ToList();
                if (concessions.Count > 0)
                {
                    // Concessions are cast to IIDCodeDescriptionInactiveEntity, an interface type,
                    // but Active is still read from it and passed as the row's flag.
                    AddPropertyLookup("concession", concessions);
                    foreach (var concession in concessions)
                    {
                        lookups.AppendLine(ConvertCsvString(concession.Description, concession.Code, "concession", concession.Active));
                    }
                }

                // telephone_locations
                var telephoneLocations = PersonCache.TelephoneLocations.Cast<AbstractDataLookup>().ToList();
                // PersonCache has no alias at the top, so C# resolves it through the imported
                // namespaces.
                if (telephoneLocations.Count > 0)
                {
                    AddPropertyLookup("telephone_locations", telephoneLocations);
                    foreach (var telephoneLocation in telephoneLocations)
                    {
                        lookups.AppendLine(ConvertCsvString(telephoneLocation.Description, telephoneLocation.Code, "telephone_locations", telephoneLocation.Active));
                    }
                }

                // telephone_devices
                var telephoneDevices = PersonCache.TelephoneDevices.Cast<AbstractDataLookup>().ToList();
                if (telephoneDevices.Count > 0)
                {
                    AddPropertyLookup("telephone_devices", telephoneDevices);
                    foreach (var telephoneDevice in telephoneDevices)
                    {
                        lookups.AppendLine(ConvertCsvString(telephoneDevice.Description, telephoneDevice.Code, "telephone_devices", telephoneDevice.Active));
                    }
                }


                // This yes/no lookup is only added when that module is licensed, so on unlicensed
                // systems the service may see it as deleted.
                if (SIMS.Entities.InTouch.Cache.IsLicensed)
                {
                    // in_touch_communication
                    lookups.AppendLine("Yes,Yes,True,in_touch_communication,True,True");
                    // Same two-row shape as emergency_consent: Yes with code True and No with code
                    // False, both active.
                    lookups.AppendLine("No,No,False,in_touch_communication,True,False");
                    // As with emergency_consent, the property is recorded only after both rows are
                    // written.
                    AddPropertyLookup("in_touch_communication");
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so the constructor completes. The
                // caller can tell a partial CSV from a full one only through the log.
                Log.Debug("Exception occurs while generating lookup csv from SIMS", ex, SharedEnums.LogLevel.Error);
            }

            // Returns whatever was appended, which can be anything from an empty string to the
            // full set of rows.
            return lookups.ToString();
        }

        /// <summary>
        /// Compares the lookups just read from SIMS with those the online service already holds and
        /// sorts the differences into four groups: added, activated, deleted and deactivated. It
        /// builds two parallel sets. RecentlyLookupChangeGroups holds only transitions that the
        /// service has not yet seen as SIMS state. AllLookupChangeGroups also includes options
        /// whose SIMS and service Active flags differ for any reason. Lookups are matched by Name
        /// and options by Value, and both matches are exact.
        /// </summary>
        public void GetDifferences(ObservableCollection<LookupProperty> galroLinLookups)
        {
            // Reset before anything else, so every exit path, including the early return below,
            // leaves a non-null list.
            RecentlyLookupChangeGroups = new List<LookupChangeGroup>();

            // Stored before the emptiness check, so the static field is updated even when nothing
            // is compared.
            GalroLinLookups = galroLinLookups;

            // If either side is empty there is nothing to compare, and AnyChanges then reports
            // false. AllLookupChangeGroups is not reset on this path.
            if (galroLinLookups.IsEmpty() || LookupProperties.IsEmpty())
            {
                // An empty service collection also exits here, so in that case no SIMS lookup is
                // reported as added.
                return;
            }

            // The Status strings here are also the keys the PropertyChanged handlers use to find
            // the partner option, and the "Deleted from SIMS" and "Deactivated" statuses are the
            // ones a silent upload skips. Keep them consistent with those uses.
            RecentlyLookupChangeGroups = new List<LookupChangeGroup>
            {
                new LookupChangeGroup {Title = "Newly Add in SIMS",Status = "Added",Lookups = new List<LookupProperty>()},
                new LookupChangeGroup {Title = "Recently Activated in SIMS", Status = "Activated", Lookups = new List<LookupProperty>()},
                new LookupChangeGroup {Title = "Recently Deleted from SIMS - these will automatically deactivated in A+", Status = "Deleted from SIMS", Lookups = new List<LookupProperty>()},
                new LookupChangeGroup {Title = "Recently Deactivated from SIMS - these will automatically deactivated in A+", Status = "Deactivated", Lookups = new List<LookupProperty>()}
            };

            // Groups are located by exact Title text, so editing a title above without editing it
            // here makes First throw.
            var newlyAddInSims = RecentlyLookupChangeGroups.First(l => l.Title == "Newly Add in SIMS");
            var recentlyActivated = RecentlyLookupChangeGroups.First(l => l.Title == "Recently Activated in SIMS");
            var deletedLookupOptionsInSims = RecentlyLookupChangeGroups.First(l => l.Title == "Recently Deleted from SIMS - these will automatically deactivated in A+");
            var recentlyInActivated = RecentlyLookupChangeGroups.First(l => l.Title == "Recently Deactivated from SIMS - these will automatically deactivated in A+");

            // The full set starts as a clone of the four empty groups, so both sets begin with the
            // same titles and statuses but are filled separately below.
            AllLookupChangeGroups = RecentlyLookupChangeGroups.Clone();
            // The four _All locals are found by the same title strings. Those strings must match
            // the titles in the initializer, just as the four lookups above do.
            var newlyAddInSims_All = AllLookupChangeGroups.First(l => l.Title == "Newly Add in SIMS");
            var recentlyActivated_All = AllLookupChangeGroups.First(l => l.Title == "Recently Activated in SIMS");
            var deletedLookupOptionsInSims_All = AllLookupChangeGroups.First(l => l.Title == "Recently Deleted from SIMS - these will automatically deactivated in A+");
            var recentlyInActivated_All = AllLookupChangeGroups.First(l => l.Title == "Recently Deactivated from SIMS - these will automatically deactivated in A+");

            // Walks only lookups that Generate recorded. A lookup the service holds but SIMS
            // produced no entry for, such as one whose cache came back empty, is not visited, so
            // none of its options are reported as deleted.
            foreach (var simsLookup in LookupProperties)
            {
                // A lookup the service has never seen goes into both sets, with every option
                // marked Added. Its options are built twice so the two sets do not share option
                // objects, and each copy gets its own handler later.
                if (galroLinLookups.All(l => l.Name != simsLookup.Name))
                {
                    // For a whole new lookup, Title falls back to the SIMS Name when the SIMS
                    // Title is null. LastActive and SimsActive start equal to the SIMS Active
                    // value.
                    newlyAddInSims.Lookups.Add(new LookupProperty
                    {
                        Name = simsLookup.Name,
                        Title = simsLookup.Title ?? simsLookup.Name,
                        Options = simsLookup.Options
                            .Select(o => new LookupOption
                            {
                                Active = o.Active.ToBoolean(),
                                Value = o.Value,
                                Status = "Added",
                                LookupName = simsLookup.Name,
                                LastActive = o.Active.ToBoolean(),
                                SimsActive = o.Active.ToBoolean(),
                                IsSimsDeleted = false
                            })
                            .ToList()
                    });

                    // A second, separate set of option objects for the full list. This block and
                    // the one above must stay identical field for field, so the handlers can pair
                    // them by Status, LookupName and Value.
                    newlyAddInSims_All.Lookups.Add(new LookupProperty
                    {
                        Name = simsLookup.Name,
                        Title = simsLookup.Title ?? simsLookup.Name,
                        Options = simsLookup.Options
                            .Select(o => new LookupOption
                            {
                                Active = o.Active.ToBoolean(),
                                Value = o.Value,
                                Status = "Added",
                                LookupName = simsLookup.Name,
                                LastActive = o.Active.ToBoolean(),
                                SimsActive = o.Active.ToBoolean(),
                                IsSimsDeleted = false
                            })
                            .ToList()
                    });
                    // Skips both the per-option comparison and the deletion scan, since the
                    // service has no options for this lookup to compare with.
                    continue;
                }
                // First cannot fail here, because the All check above found at least one match. If
                // the service held two lookups with the same Name, the first one is used.
                var admissionPlusLookup = galroLinLookups.First(l => l.Name == simsLookup.Name);
                // Each SIMS option is either counted as new, or its Active flag is compared with
                // the service's matching option.
                foreach (var simsLookupOption in simsLookup.Options)
                {
                    // An option value unknown to the service is a new SIMS option. The same data
                    // object is added to both sets, unlike the whole-lookup case above.
                    if (admissionPlusLookup.Options.All(o => o.Value != simsLookupOption.Value))
                    {
                        // Because this one object sits in both sets, both handlers are later
                        // attached to it. Each handler then finds the same object as its partner,
                        // sees equal Active values and returns at once.
                        var data = new LookupOption
                        {
                            Active = simsLookupOption.Active.ToBoolean(),
                            Value = simsLookupOption.Value,
                            Status = "Added",
                            LookupName = simsLookup.Name,
                            LastActive = simsLookupOption.Active.ToBoolean(),
                            SimsActive = simsLookupOption.Active.ToBoolean(),
                            IsSimsDeleted = false
                        };

                        // The first new option in a lookup creates that lookup's entry in the
                        // group, and later ones are appended to it, so a lookup appears at most
                        // once per group.
                        var newlyAddedItem = newlyAddInSims.Lookups.FirstOrDefault(l => l.Name == simsLookup.Name);
                        if (newlyAddedItem == null)
                        {
                            // Here Title prefers the service's title and falls back to the SIMS
                            // name, unlike the whole-lookup case, which prefers the SIMS title.
                            newlyAddedItem = new LookupProperty
                            {
                                Name = simsLookup.Name,
                                Title = admissionPlusLookup.Title ?? simsLookup.Name,
                                Options = new List<LookupOption> { data }
                            };
                            newlyAddInSims.Lookups.Add(newlyAddedItem);
                        }
                        else
                        {
                            newlyAddedItem.Options.Add(data);
                        }

                        // Same find-or-create step against the full set, adding the same data
                        // object rather than a new one.
                        var newlyAddedItemInAll = newlyAddInSims_All.Lookups.FirstOrDefault(l => l.Name == simsLookup.Name);
                        if (newlyAddedItemInAll == null)
                        {
                            newlyAddedItemInAll = new LookupProperty
                            {
                                Name = simsLookup.Name,
                                Title = admissionPlusLookup.Title ?? simsLookup.Name,
                                Options = new List<LookupOption> { data }
                            };
                            newlyAddInSims_All.Lookups.Add(newlyAddedItemInAll);
                        }
                        else
                        {
                            newlyAddedItemInAll.Options.Add(data);
                        }
                        // Skips the activation checks, which need an existing service option to
                        // compare with.
                        continue;
                    }

                    // From here the option exists on both sides. The service's SimsActive is the
                    // SIMS state it last recorded, while its Active may also reflect a choice made
                    // on the service side.
                    var apkOption = admissionPlusLookup.Options.First(o => o.Value == simsLookupOption.Value);
                    // Options whose Active flags agree are not reported even when SimsActive
                    // differs. For example, SIMS true, service Active true and SimsActive false
                    // give no entry. When the flags differ, only the pair below that matches the
                    // SIMS state can apply.
                    if (simsLookupOption.Active.ToBoolean() != apkOption.Active.ToBoolean())
                    {
                        // Only for the recent list: SIMS is now active, and the service had
                        // recorded it as inactive in SIMS and inactive itself. This is a genuine
                        // SIMS reactivation. An option that SIMS had active but the service user
                        // switched off does not appear here.
                        if (simsLookupOption.Active.ToBoolean() && !apkOption.SimsActive.ToBoolean() && !apkOption.Active.ToBoolean())
                        {
                            // LastActive is false because the service side had the option inactive
                            // before this reactivation.
                            var data = new LookupOption
                            {
                                Active = simsLookupOption.Active.ToBoolean(),
                                Value = simsLookupOption.Value,
                                Status = "Activated",
                                LookupName = simsLookup.Name,
                                LastActive = false,
                                SimsActive = simsLookupOption.Active.ToBoolean(),
                                IsSimsDeleted = false
                            };

                            // Find-or-create for the recent Activated group, keyed by lookup Name.
                            var item = recentlyActivated.Lookups.FirstOrDefault(l => l.Name == simsLookup.Name);
                            if (item == null)
                            {
                                item = new LookupProperty
                                {
                                    Name = simsLookup.Name,
                                    Title = admissionPlusLookup.Title ?? simsLookup.Name,
                                    Options = new List<LookupOption> { data }
                                };
                                recentlyActivated.Lookups.Add(item);
                            }
                            else
                            {
                                item.Options.Add(data);
                            }
                        }

                        // For the full list, any option active in SIMS but inactive on the service
                        // is offered. Active is preset to true only when the service had not
                        // recorded it as SIMS-active. For example, SimsActive=false gives
                        // Active=true, while SimsActive=true with Active=false stays false, which
                        // keeps the service-side switch-off.
                        if (simsLookupOption.Active.ToBoolean() && !apkOption.Active.ToBoolean())
                        {
                            // Inside this branch the service's Active is false, so the expression
                            // reduces to the negation of SimsActive. Whenever the recent condition
                            // above held, SimsActive was false, so the full-set partner of a
                            // recent Activated option also starts with Active true.
                            var data = new LookupOption
                            {
                                Active = !apkOption.SimsActive.ToBoolean() || apkOption.Active.ToBoolean(),
                                Value = simsLookupOption.Value,
                                Status = "Activated",
                                LookupName = simsLookup.Name,
                                LastActive = false,
                                SimsActive = simsLookupOption.Active.ToBoolean(),
                                IsSimsDeleted = false
                            };

                            // Find-or-create for the full Activated group. This option is a
                            // separate object from the recent one and is linked to it only through
                            // the handlers.
                            var item = recentlyActivated_All.Lookups.FirstOrDefault(l => l.Name == simsLookup.Name);
                            if (item == null)
                            {
                                item = new LookupProperty
                                {
                                    Name = simsLookup.Name,
                                    Title = admissionPlusLookup.Title ?? simsLookup.Name,
                                    Options = new List<LookupOption> { data }
                                };
                                recentlyActivated_All.Lookups.Add(item);
                            }
                            else
                            {
                                item.Options.Add(data);
                            }
                        }

                        // Only for the recent list: SIMS now inactive, while the service had it
                        // both SIMS-active and active. This means it was just deactivated in SIMS.
                        if (!simsLookupOption.Active.ToBoolean() && apkOption.SimsActive.ToBoolean() && apkOption.Active.ToBoolean())
                        {
                            // Active and SimsActive are false here. LastActive is true because the
                            // service had the option active before SIMS switched it off.
                            var data = new LookupOption
                            {
                                Active = simsLookupOption.Active.ToBoolean(),
                                Value = simsLookupOption.Value,
                                Status = "Deactivated",
                                LookupName = simsLookup.Name,
                                LastActive = true,
                                SimsActive = simsLookupOption.Active.ToBoolean(),
                                IsSimsDeleted = false
                            };

                            // Find-or-create for the recent Deactivated group, keyed by lookup
                            // Name.
                            var item = recentlyInActivated.Lookups.FirstOrDefault(l => l.Name == simsLookup.Name);
                            if (item == null)
                            {
                                item = new LookupProperty
                                {
                                    Name = simsLookup.Name,
                                    Title = admissionPlusLookup.Title ?? simsLookup.Name,
                                    Options = new List<LookupOption> { data }
                                };
                                recentlyInActivated.Lookups.Add(item);
                            }
                            else
                            {
                                item.Options.Add(data);
                            }
                        }

                        // For the full list, any option inactive in SIMS but active on the
                        // service. Active stays true only when the service never recorded it as
                        // SIMS-active, for example an option activated on the service side alone.
                        if (!simsLookupOption.Active.ToBoolean() && apkOption.Active.ToBoolean())
                        {
                            // Inside this branch the service's Active is true, so the expression
                            // reduces to the negation of SimsActive. For a recent Deactivated
                            // option SimsActive was true, so its full-set partner also starts
                            // false and the two copies agree.
                            var data = new LookupOption
                            {
                                Active = !apkOption.SimsActive.ToBoolean() && apkOption.Active.ToBoolean(),
                                Value = simsLookupOption.Value,
                                Status = "Deactivated",
                                LookupName = simsLookup.Name,
                                LastActive = true,
                                SimsActive = simsLookupOption.Active.ToBoolean(),
                                IsSimsDeleted = false
                            };

                            // Find-or-create for the full Deactivated group. Its object differs
                            // from the recent one, so the handlers keep the two in step.
                            var item = recentlyInActivated_All.Lookups.FirstOrDefault(l => l.Name == simsLookup.Name);
                            if (item == null)
                            {
                                item = new LookupProperty
                                {
                                    Name = simsLookup.Name,
                                    Title = admissionPlusLookup.Title ?? simsLookup.Name,
                                    Options = new List<LookupOption> { data }
                                };
                                recentlyInActivated_All.Lookups.Add(item);
                            }
                            else
                            {
                                item.Options.Add(data);
                            }
                        }
                    }
                }

                // Options the service holds but SIMS no longer returns are treated as deleted from
                // SIMS. Those already flagged IsSimsDeleted are skipped so they are reported only
                // once.
                foreach (var admissionPlusLookupOption in admissionPlusLookup.Options)
                {
                    // Matching is by Value only, so a value present in SIMS in any Active state is
                    // not treated as deleted. For example, a value that is inactive in SIMS is
                    // handled by the deactivation branches instead.
                    if (simsLookup.Options.All(o => o.Value != admissionPlusLookupOption.Value))
                    {
                        // An option the service already marks as deleted in SIMS, from an earlier
                        // run, is left out of both sets.
                        var isSimsDeleted = admissionPlusLookupOption.IsSimsDeleted.ToBoolean();
                        if (!isSimsDeleted)
                        {
                            // This branch runs only when isSimsDeleted is false, so Active is
                            // false. SimsActive is forced to false, and LastActive keeps the
                            // service's stored value.
                            var data = new LookupOption
                            {
                                Active = isSimsDeleted,
                                IsSimsDeleted = true,
                                LastActive = admissionPlusLookupOption.LastActive.ToBoolean(),
                                SimsActive = false,
                                Value = admissionPlusLookupOption.Value,
                                Status = "Deleted from SIMS",
                                LookupName = simsLookup.Name
                            };

                            // Find-or-create for the recent Deleted group. The same data object is
                            // then added to the full set below, as in the per-option Added case.
                            var item = deletedLookupOptionsInSims.Lookups.FirstOrDefault(l => l.Name == simsLookup.Name);
                            if (item == null)
                            {
                                item = new LookupProperty
                                {
                                    Name = simsLookup.Name,
                                    Title = admissionPlusLookup.Title ?? simsLookup.Name,
                                    Options = new List<LookupOption> { data }
                                };
                                deletedLookupOptionsInSims.Lookups.Add(item);
                            }
                            else
                            {
                                item.Options.Add(data);
                            }

                            // The full Deleted group receives the very same option object, so both
                            // handlers will later be attached to it.
                            var itemInAll = deletedLookupOptionsInSims_All.Lookups.FirstOrDefault(l => l.Name == simsLookup.Name);
                            if (itemInAll == null)
                            {
                                itemInAll = new LookupProperty
                                {
                                    Name = simsLookup.Name,
                                    Title = admissionPlusLookup.Title ?? simsLookup.Name,
                                    Options = new List<LookupOption> { data }
                                };
                                deletedLookupOptionsInSims_All.Lookups.Add(itemInAll);
                            }
                            else
                            {
                                itemInAll.Options.Add(data);
                            }
                        }
                    }
                }
            }

            // Empty groups are dropped so the view and AnyChanges only see real changes. This also
            // guarantees that Last() below has an element, because every lookup added above
            // carries at least one option.
            RecentlyLookupChangeGroups = RecentlyLookupChangeGroups.Where(g => g.Lookups.Any()).ToList();
            AllLookupChangeGroups = AllLookupChangeGroups.Where(g => g.Lookups.Any()).ToList();

            // Handlers are attached only to options created in this call. Options from an earlier
            // call keep the handlers they were given then.
            foreach (var recentlyLookupChangeGroup in RecentlyLookupChangeGroups)
            {
                // IsLastItem marks the final lookup and option in each group.
                recentlyLookupChangeGroup.Lookups.Last().IsLastItem = true;

                foreach (var recentlyLookup in recentlyLookupChangeGroup.Lookups)
                {
                    recentlyLookup.Options.Last().IsLastItem = true;

                    foreach (var recentlyLookupOption in recentlyLookup.Options)
                    {
                        // Options in the recent set get the handler that copies into the full set.
                        // An object present in both sets, such as a per-option Added entry or a
                        // Deleted entry, receives both handlers.
                        recentlyLookupOption.PropertyChanged += RecentlyLookupOptionOnPropertyChanged;
                    }
                }
            }

            foreach (var allLookupChangeGroup in AllLookupChangeGroups)
            {
                allLookupChangeGroup.Lookups.Last().IsLastItem = true;

                foreach (var lookup in allLookupChangeGroup.Lookups)
                {
                    lookup.Options.Last().IsLastItem = true;

                    foreach (var recentlyLookupOption in lookup.Options)
                    {
                        // Options in the full set get the handler that copies back into the recent
                        // set.
                        recentlyLookupOption.PropertyChanged += LookupOptionOnPropertyChanged;
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the two change lists in step: when the user toggles an option in the
        /// recent-changes view, the matching option in the full list (same Status, LookupName and
        /// Value) gets the same Active value. The equality check before assigning stops the two
        /// handlers from firing each other in an endless loop.
        /// </summary>
        private void RecentlyLookupOptionOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Senders that are not a LookupOption are ignored.
            if (!(sender is LookupOption recentlyLookupOption)) return;

            // e.PropertyName is not checked, so a change to any property of the option runs this
            // search. The equality test below makes it a no-op unless Active differs.
            var allGroups = AllLookupChangeGroups.FirstOrDefault(g => g.Status == recentlyLookupOption.Status);

            // Null-conditional access turns a missing group or lookup into a null result rather
            // than an exception.
            var allLookups = allGroups?.Lookups.FirstOrDefault(l => l.Name == recentlyLookupOption.LookupName);

            var allLookupOption = allLookups?.Options.FirstOrDefault(o => o.Value == recentlyLookupOption.Value);

            // A recent option with no counterpart in the full set has nothing to copy into.
            if (allLookupOption == null) return;

            if (allLookupOption.Active == recentlyLookupOption.Active) return;

            // Assigning here raises the other handler, which finds this recent option, sees equal
            // values and stops. For example, ticking a recent Deactivated option sets its full-set
            // partner to true, and the bounce ends one step later.
            allLookupOption.Active = recentlyLookupOption.Active;
        }

        /// <summary>
        /// Mirror of the handler above, copying Active from the full list back into the
        /// recent-changes list. The same Status, LookupName and Value key is used, so those three
        /// must stay identical between the two copies that GetDifferences builds.
        /// </summary>
        private void LookupOptionOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!(sender is LookupOption lookupOption)) return;

            // Finds the recent group by Status, the same key the other handler uses in the
            // opposite direction.
            var recentlyGroups = RecentlyLookupChangeGroups.FirstOrDefault(g => g.Status == lookupOption.Status);

            var recentlyLookups = recentlyGroups?.Lookups.FirstOrDefault(l => l.Name == lookupOption.LookupName);

            var recentlyLookupOption = recentlyLookups?.Options.FirstOrDefault(o => o.Value == lookupOption.Value);

            // Full-set options without a recent counterpart return here. One example is an option
            // active in SIMS that the service had recorded as SIMS-active but switched off, which
            // appears in the full Activated group only.
            if (recentlyLookupOption == null) return;

            // Without this early return, setting Active would raise PropertyChanged again and
            // bounce back to the other handler indefinitely.
            if (recentlyLookupOption.Active == lookupOption.Active) return;

            // This assignment raises the recent option's handler, which copies back only when the
            // values differ, and they no longer do.
            recentlyLookupOption.Active = lookupOption.Active;
        }

        /// <summary>
        /// Sends the full change set to the service's update_lookups endpoint. It returns true when
        /// there is nothing to send or the post succeeds, and false on an API failure or exception.
        /// A silent upload sends only additions and activations, leaving deletions and
        /// deactivations for the user to confirm.
        /// </summary>
        public bool UpdateGalroLinLookups(bool isSilentUpload)
        {
            try
            {
                // The payload is built from lookups merged by Name across the groups that pass the
                // silent filter.
                var data = new List<LookupProperty>();

                // Checked before the loop, so a call with nothing to send makes no network
                // request.
                if (AllLookupChangeGroups.IsEmpty()) return true;

                foreach (var groups in AllLookupChangeGroups)
                {
                    // A silent upload skips whole groups by Status. A lookup with both added and
                    // deactivated options therefore sends only its added ones.
                    if (isSilentUpload && (groups.Status == "Deleted from SIMS" || groups.Status == "Deactivated")) continue;

                    foreach (var lookup in groups.Lookups)
                    {
                        // The same lookup Name can appear in several groups. The first
                        // occurrence's object is reused as the payload entry, and later groups'
                        // options are appended to it. This means the first group's LookupProperty
                        // is mutated.
                        var dataLookup = data.FirstOrDefault(l => l.Name == lookup.Name);
                        // Example: a lookup with one option in Added and two in Deactivated gives,
                        // on a non-silent upload, one payload entry with three options. The Added
                        // group's lookup object shown to the user then lists all three as well.
                        var isNew = dataLookup == null;
                        dataLookup = dataLookup ?? lookup;

                        foreach (var option in lookup.Options)
                        {
                            if (!isNew)
                            {
                                // Only later occurrences are appended, because the options of the
                                // first occurrence are already in the reused object's list.
                                dataLookup.Options.Add(option);
                            }

                            // LastActive is set to the value being sent, on every option including
                            // those from the first occurrence, so the service stores the state the
                            // user accepted.
                            option.LastActive = option.Active;
                        }

                        if (isNew)
                        {
                            // Added once per Name, on its first occurrence.
                            data.Add(dataLookup);
                        }
                    }
                }

                // Lookups left with no options are removed, and an empty payload counts as success
                // without calling the API.
                data = data.Where(l => l.Options.Any()).ToList();

                // The payload can be empty here, for example on a silent upload when only
                // deletions and deactivations were found. That case reports success without
                // posting.
                if (!data.Any()) return true;

                var bodyData = new LookupPropertiesRequest
                {
                    Properties = data,
                };

                // The asynchronous post is run on the thread pool and waited on synchronously,
                // which keeps it from resuming on the calling UI context.
                var postResult = Task.Run(() => ApiExtensions.Post<object>(GalroLin.Helpers.Session.SchoolApiUrl, $"update_lookups", bodyData)).GetAwaiter().GetResult();

                // Item2 carries the status. On failure, Item3 and Item4 are passed to the error
                // log.
                if (postResult.Item2 == SharedEnums.ApiStatus.Success)
                {
                    // The payload is serialized with Newtonsoft.Json and logged only after a
                    // successful post.
                    Log.Debug("Uploading Lookups: " + JsonConvert.SerializeObject(data));
                    Log.Event("Update all lookups from SIMS to Admissions+ successfully");
                    // Set only on a successful post.
                    GalroLin.Helpers.Session.IsLookupImported = true;
                    return true;
                }

                Log.All("Update all lookups from SIMS to Admissions+ failed: " + postResult.Item3, postResult.Item4, SharedEnums.LogLevel.Error);
                // A failed post leaves Session.IsLookupImported unchanged.
                return false;
            }
            catch (Exception ex)
            {
                // Exceptions are caught here and reported as false, including those thrown by the
                // waited post.
                Log.All("Unexpected error occurred while uploading lookups data from SIMS to Admissions+", ex, SharedEnums.LogLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Uploads the generated CSV as a log file. Nothing is sent when the CSV is blank. Without
        /// isForceUpload, it is also skipped when GetDifferences found no recent changes, so
        /// GetDifferences must run first in that case. Failures are logged, not thrown.
        /// </summary>
        public void Upload(bool isForceUpload = false)
        {
            try
            {
                // A blank CSV sends nothing, even on a forced upload. One example is the empty
                // result of a scan that failed before writing its header.
                if (_csv.IsNullOrWhiteSpace()) return;

                // A forced upload ignores the change state, so it can run without GetDifferences
                // having been called.
                if (!isForceUpload && RecentlyLookupChangeGroups.IsEmpty()) return;

                // id is the number of whole seconds since the Unix epoch in UTC. The int cast
                // drops the fraction, so 1.9 seconds becomes 1.
                var bodyData = new
                {
                    type = "Lookup",
                    email = GalroLin.Helpers.Session.UserEmail,
                    id = ((int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds)
                };

                // The file name uses local time and second precision, for example
                // 2024_03_05_14_07_09_Lookup.csv. Two uploads within the same second therefore get
                // the same name.
                var dateFormat = DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss");
                // The CSV is sent under the form key "file", as UTF-8 bytes held in a
                // MemoryStream.
                var postFile = new PostFile
                {
                    Key = "file",
                    Name = $"{dateFormat}_Lookup.csv",
                    Stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(_csv))
                };
                // Uses the same wait pattern as the lookup post, sent to the upload_sims_log
                // endpoint with the body fields above.
                var result = Task.Run(() => ApiExtensions.PostFile<object>(GalroLin.Helpers.Session.SchoolApiUrl, postFile, "upload_sims_log", bodyData)).GetAwaiter().GetResult();

                if (result.Item2 == SharedEnums.ApiStatus.Success)
                {
                    Log.All("Upload Lookup CSV file from SIMS to Admissions+ successfully");
                }
                else
                {
                    // A failure is only logged, and the method returns nothing the caller could
                    // react to.
                    Log.All("Upload Lookup CSV file from SIMS to Admissions+ failed: " + result.Item3, result.Item4, SharedEnums.LogLevel.Error);
                }
            }
            catch (Exception ex)
            {
                Log.All("Unexpected error occurred while uploading Lookup file from SIMS to Admissions+", ex, SharedEnums.LogLevel.Error);
            }
        }
    }
}
