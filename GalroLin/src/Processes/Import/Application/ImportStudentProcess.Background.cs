/*
 * Copies single student fields from an imported Student record onto the matching entity inside
 * EditStudentBase: ethnicity, meals, languages, religion, country of birth, nationality, travel
 * mode, boarder and traveller status, route and disabilities. Each method first checks that the
 * field is listed in SyncFields and that the incoming value is present. It then finds the target
 * entity by comparing its Description with the incoming text, both passed through ToLowerTrim, and
 * takes the first match from a shared lookup cache. When nothing matches, it adds a LookupError
 * entry to the shared Warnings list and leaves that field unchanged. Dated attributes are assigned
 * first and then committed with a Set call that uses DefaultStartDate and DefaultEndDate.
 */
using System.Linq;
using Common.Extensions;
using SIMS.Entities;
using SIMS.Entities.DinnerMoney;
using SIMS.Processes;
using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using GalroLin.Processes.Common;
using Student = GalroLin.Models.App.Student;
using static Common.Helpers.SyncFieldsHelpers;
using GroupCache = SIMS.Entities.GroupCache;
using LookupCache = SIMS.Entities.LookupCache;
using StudentCache = SIMS.Entities.StudentCache;

namespace GalroLin.Processes.Import.Application
{
    public partial class ImportStudentProcess : BaseImportProcess
    {
        /// <summary>
        /// Sets ethnicity and then always sets an ethnic data source once an ethnicity has matched.
        /// The source comes from the import when it matches, otherwise from the default
        /// description, otherwise from the first cached source whose Active value is A.
        /// </summary>
        private void SyncEthnicity(Student student, EditStudentBase studentDetail)
        {
            // The field is skipped unless SyncFields has an entry with this code. With an empty
            // SyncFields, All returns true, so nothing is synced.
            if (SyncFields.All(x => x.Code != Field.Ethnicity) || student.Ethnicity.IsNullOrWhiteSpace())
            {
                return;
            }

            // FirstOrDefault takes the first cached entry whose description matches. If several
            // entries share a description, only the first one is used.
            var ethnicity = GroupCache.Ethnicities.Cast<Ethnicity>().FirstOrDefault(x =>
                x.Description.ToLowerTrim() == student.Ethnicity.ToLowerTrim());

            if (ethnicity == null)
            {
                Warnings.Add(new SyncMessage($"Student Ethnicity: '{student.Ethnicity}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania."
                    , AnalyticCategories.Ethnicity, AnalyticTypes.LookupError));
                return;
            }

            // The attribute value has to be assigned before SetEthnicity, because that call
            // applies the value over the default date range.
            studentDetail.Student.EthnicityAttribute.Value = ethnicity;
            studentDetail.Student.SetEthnicity(DefaultStartDate, DefaultEndDate);

            // This default source is fetched before the imported source is checked. It is used
            // whenever the import leaves the source blank or names one that is not in the cache.
            EthnicDataSource ethnicDataSource = GroupCache.EthnicDataSources.Cast<EthnicDataSource>().FirstOrDefault(x =>
                x.Description.ToLowerTrim() == "Provided by the child (ie:pupil)".ToLowerTrim());

            // A blank source only writes a debug line. A source that is given but not found adds a
            // warning and falls back to the default.
            if (student.EthnicitySource.IsNotNullOrWhiteSpace())
            {
                var ethnicSource = GroupCache.EthnicDataSources.Cast<EthnicDataSource>().FirstOrDefault(x =>
                    x.Description.ToLowerTrim() == student.EthnicitySource.ToLowerTrim());

                if (ethnicSource != null)
                {
                    ethnicDataSource = ethnicSource;
                }
                else
                {
                    Warnings.Add(new SyncMessage($"Student Ethnicity: Ethnicity Source '{student.EthnicitySource}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania. System will set to default value 'Provided by the child (ie:pupil)'"
                        , AnalyticCategories.Ethnicity, AnalyticTypes.LookupError));
                }
            }
            else
            {
                Debugs.Add($"Student Ethnicity: Ethnicity Source is not provided. System will set to default value 'Provided by the child (ie:pupil)'");
            }

            // This fallback is reached only when the default description itself is missing from
            // the cache. If no source has Active equal to A, ethnicDataSource stays null and null
            // is assigned below.
            if (ethnicDataSource == null)
            {
                Debugs.Add($"Student Ethnicity: Default Ethnicity Source 'Provided by the child (ie:pupil)' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania. System will set to the first Ethnicity Source found in SIMS");

                ethnicDataSource = GroupCache.EthnicDataSources.Cast<EthnicDataSource>().FirstOrDefault(eth =>
                    eth.Active.ToLowerTrim() == "A".ToLowerTrim());
            }

            // The source is committed through its own Set call, in the same way as the ethnicity
            // value.
            studentDetail.Student.EthnicDatasourceAttribute.Value = ethnicDataSource;
            studentDetail.Student.SetEthnicSource(DefaultStartDate, DefaultEndDate);
        }

        /// <summary>
        /// Replaces the student's meals with a single matched meal. There is no Set call here; the
        /// value is assigned directly.
        /// </summary>
        private void SyncMeals(Student student, EditStudentBase studentDetail)
        {
            if (SyncFields.All(x => x.Code != Field.Meal) || student.Meals.IsNullOrWhiteSpace())
            {
                return;
            }

            var meal = GroupCache.Meals.Cast<Meal>().FirstOrDefault(x =>
                x.Description.ToLowerTrim() == student.Meals.ToLowerTrim());

            if (meal == null)
            {
                Warnings.Add(new SyncMessage($"Student Meals: '{student.Meals}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania."
                    , AnalyticCategories.Meals, AnalyticTypes.LookupError));
                return;
            }

            // A new one-item collection replaces the whole MealsAttribute value. Any meals already
            // held by the student are dropped rather than added to.
            var collection = new AbstractCollection
            {
                meal
            };

            studentDetail.Student.MealsAttribute.Value = collection;
        }

        /// <summary>
        /// Syncs first language, and optionally its source. The source is only processed after the
        /// language itself has matched.
        /// </summary>
        private void SyncFirstLanguage(Student student, EditStudentBase studentDetail)
        {
            if (SyncFields.All(x => x.Code != Field.FirstLanguage) || student.FirstLanguage.IsNullOrWhiteSpace())
            {
                return;
            }

            // ToList materialises the whole cache before the search. The result is the same as
            // searching the sequence directly.
            var language = GroupCache.DFESMotherTongues.Cast<IIDCodeDescriptionEntity>().ToList()
                    .FirstOrDefault(x => x.Description.ToLowerTrim() ==
                        student.FirstLanguage.ToLowerTrim());

            if (language == null)
            {
                Warnings.Add(new SyncMessage($"Student First Language: '{student.FirstLanguage}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania."
                    , AnalyticCategories.FirstLanguage, AnalyticTypes.LookupError));

                return;
            }

            // A blank source leaves any existing language source as it is. An unmatched source
            // adds a warning but does not stop the language from being set below.
            if (student.FirstLanguageSource.IsNotNullOrWhiteSpace())
            {
                var languageSource = GroupCache.GetLanguageSources().Cast<LanguageSource>().ToList().FirstOrDefault(x =>
                    x.Description.ToLowerTrim() ==
                    student.FirstLanguageSource.ToLowerTrim());

                if (languageSource != null)
                {
                    // The source is committed before the mother tongue. Both use the same default
                    // date range.
                    studentDetail.Student.LanguageSourceAttribute.Value = languageSource;
                    studentDetail.Student.SetLanguageSource(DefaultStartDate, DefaultEndDate);
                }
                else
                {
                    Warnings.Add(new SyncMessage($"Student First Language Source: '{student.FirstLanguageSource}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania."
                        , AnalyticCategories.FirstLanguage, AnalyticTypes.LookupError));
                }
            }

            // This runs whether the source matched, was missing, or was blank.
            studentDetail.Student.DFESMotherTongueAttribute.Value = language;
            studentDetail.Student.SetMotherTongue(DefaultStartDate, DefaultEndDate);
        }

        /// <summary>
        /// Same pattern as the first language, but it searches the Languages cache and has no
        /// source field.
        /// </summary>
        private void SyncHomeLanguage(Student student, EditStudentBase studentDetail)
        {
            if (SyncFields.All(x => x.Code != Field.HomeLanguage) || student.HomeLanguage.IsNullOrWhiteSpace())
            {
                return;
            }
            var language = GroupCache.Languages.Cast<IIDCodeDescriptionEntity>().ToList()
                    .FirstOrDefault(x => x.Description.ToLowerTrim() ==
                        student.HomeLanguage.ToLowerTrim());

            if (language == null)
            {
                Warnings.Add(new SyncMessage($"Student Home Language: '{student.HomeLanguage}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania."
                    , AnalyticCategories.HomeLanguage, AnalyticTypes.LookupError));

                return;
            }

            studentDetail.Student.HomeLanguageAttribute.Value = language;
            studentDetail.Student.SetLanguage(DefaultStartDate, DefaultEndDate);
        }

        /// <summary>
        /// Same lookup pattern, using the Religions cache. A match is committed with SetReligion.
        /// </summary>
        private void SyncReligion(Student student, EditStudentBase studentDetail)
        {
            if (SyncFields.All(x => x.Code != Field.Religion) || student.Religion.IsNullOrWhiteSpace())
            {
                return;
            }
            var religion = GroupCache.Religions.Cast<IIDCodeDescriptionEntity>().ToList()
                .FirstOrDefault(x => x.Description.ToLowerTrim() ==
                                     student.Religion.ToLowerTrim());

            if (religion == null)
            {
                Warnings.Add(new SyncMessage($"Student Religion: '{student.Religion}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania."
                    , AnalyticCategories.Religion, AnalyticTypes.LookupError));

                return;
            }

            studentDetail.Student.ReligionAttribute.Value = religion;
            studentDetail.Student.SetReligion(DefaultStartDate, DefaultEndDate);
        }

        /// <summary>
        /// Country of birth is matched against LookupCache.Nations, not GroupCache.
        /// </summary>
        private void SyncCountryOfBirth(Student student, EditStudentBase studentDetail)
        {
            if (SyncFields.All(x => x.Code != Field.CountryOfBirth) || student.CountryOfBirth.IsNullOrWhiteSpace())
            {
                return;
            }

            var nation = LookupCache.Nations.Cast<Nation>().ToList().FirstOrDefault(x =>
                x.Description.ToLowerTrim() == student.CountryOfBirth.ToLowerTrim());

            if (nation == null)
            {
                Warnings.Add(new SyncMessage($"Student Country Of Birth: '{student.CountryOfBirth}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania."
                    , AnalyticCategories.CountryOfBirth, AnalyticTypes.LookupError));

                return;
            }

            // A new Nationality carrying only the code and ID replaces CountryOfBirth outright.
            // NationDesc is not filled in here, unlike in SyncNationality.
            var countryOfBirth = new Nationality
            {
                NationCode = nation.Code,
                NationID = nation.ID
            };
            studentDetail.Student.CulturalDetails.CountryOfBirth = countryOfBirth;
        }

        /// <summary>
        /// Adds a current nationality, unless the student already has a current one with the same
        /// description. Existing nationalities are never removed or changed.
        /// </summary>
        private void SyncNationality(Student student, EditStudentBase studentDetail)
        {
            if (SyncFields.All(x => x.Code != Field.Nationality) || student.Nationality.IsNullOrWhiteSpace())
            {
                return;
            }

            // Only entries whose Status is Current count. For example, an entry with the same
            // description but a different status does not block a new current entry from being
            // added.
            var existingNationality = studentDetail.Student.StudentNationalitys.Value
                    .Cast<StudentNationality>().ToList().Any(n => n.Nationality.NationDesc.ToLowerTrim() ==
                                                                 student.Nationality.ToLowerTrim() && n.Status == NationalityStatus.Current);

            if (existingNationality)
            {
                return;
            }

            // The new record is tied to the student through PersonID. It is only added to the
            // student if the nation lookup below succeeds.
            var stuNation = new StudentNationality(studentDetail.PersonID);
            var nation = LookupCache.Nations.Cast<Nation>().FirstOrDefault(x => x.Description.ToLowerTrim() ==
                                                                                student.Nationality.ToLowerTrim());

            if (nation == null)
            {
                Warnings.Add(new SyncMessage($"Student Nationality: Nation '{student.Nationality}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania."
                    , AnalyticCategories.Nationality, AnalyticTypes.LookupError));

                return;
            }

            // The description is stored as well, because the duplicate check above compares
            // NationDesc.
            var nationality = new Nationality { 
                                NationID = nation.ID,
                                NationCode = nation.Code,
                                NationDesc = nation.Description
                            };
            stuNation.Nationality = nationality;
            stuNation.Status = NationalityStatus.Current;

            // This appends to StudentNationalitys. A student who already has a different current
            // nationality ends up with two current entries.
            studentDetail.Student.StudentNationalitys.Add(stuNation);
        }

        /// <summary>
        /// Replaces the travel modes with a collection that holds only the matched mode.
        /// </summary>
        private void SyncModeOfTravel(Student student, EditStudentBase studentDetail)
        {
            if (SyncFields.All(x => x.Code != Field.ModeOfTravel) || student.ModeOfTravel.IsNullOrWhiteSpace())
            {
                return;
            }

            // The empty collection is built before the lookup. It is only assigned once a mode has
            // been found.
            var collection = new Travels();
            var mode = GroupCache.Travels.Cast<Travel>().FirstOrDefault(x => x.Description.ToLowerTrim()
                == student.ModeOfTravel.ToLowerTrim());

            if (mode == null)
            {
                Warnings.Add(new SyncMessage($"Student Mode Of Travel: '{student.ModeOfTravel}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania."
                    , AnalyticCategories.ModeOfTravel, AnalyticTypes.LookupError));

                return;
            }
            collection.Add(mode);

            // Assigning the new collection drops any modes that were set before.
            studentDetail.Student.AdditionalInformation.TravelModes = collection;
        }

        /// <summary>
        /// A matched boarder group is passed to SetBoarderGroup together with the default date
        /// range. An unmatched value only adds a warning.
        /// </summary>
        private void SyncBoarderStatus(Student student, EditStudentBase studentDetail)
        {
            if (SyncFields.All(x => x.Code != Field.BoarderStatus) || student.BoarderStatus.IsNullOrWhiteSpace())
            {
                return;
            }
            var boarderStatus = GroupCache.Boarders.Cast<Boarder>().FirstOrDefault(x => x.Description.ToLowerTrim() == student.BoarderStatus.ToLowerTrim());

            if (boarderStatus == null)
            {
                Warnings.Add(new SyncMessage($"Student Boarder Status: '{student.BoarderStatus}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania."
                    , AnalyticCategories.BoarderStatus, AnalyticTypes.LookupError));

                return;
            }

            studentDetail.Student.RegDetails.SetBoarderGroup(boarderStatus, DefaultStartDate, DefaultEndDate);
        }

        /// <summary>
        /// Sets traveller status, and optionally its source, from StudentCache rather than
        /// GroupCache. Neither value goes through a Set call.
        /// </summary>
        private void SyncTravellerStatus(Student student, EditStudentBase studentDetail)
        {
            if (SyncFields.All(x => x.Code != Field.TravellerStatus) || student.TravellerStatus.IsNullOrWhiteSpace())
            {
                return;
            }

            // The source is optional; an unmatched source only warns and the status is still set.
            var travellerStatus = StudentCache.TravellerTypes.Cast<AbstractDataLookup>().FirstOrDefault(x => x.Description.ToLowerTrim() == student.TravellerStatus.ToLowerTrim());

            if (travellerStatus == null)
            {
                Warnings.Add(new SyncMessage($"Student Traveller Status: '{student.TravellerStatus}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania."
                    , AnalyticCategories.TravellerStatus, AnalyticTypes.LookupError));

                return;
            }

            // The status is stored before the source is checked, so returning early below still
            // keeps the status.
            studentDetail.Student.TravellerStatusAttribute.Value = travellerStatus;

            if (student.TravellerStatusSource.IsNullOrWhiteSpace())
            {
                return;
            }

            // The source list is searched only when a source text was provided.
            var travellerSource = StudentCache.TravellerDataSources.Cast<AbstractDataLookup>().FirstOrDefault(x => x.Description.ToLowerTrim() == student.TravellerStatusSource.ToLowerTrim());
            if (travellerSource == null)
            {
                Warnings.Add(new SyncMessage($"Student Traveller Status Source: '{student.TravellerStatusSource}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania."
                    , AnalyticCategories.TravellerStatus, AnalyticTypes.LookupError));

                return;
            }

            studentDetail.Student.TravellerStatusSourceAttribute.Value = travellerSource;
        }

        /// <summary>
        /// Same lookup pattern, using the Routes cache. A match is assigned directly to
        /// AdditionalInformation.Route.
        /// </summary>
        private void SyncRoute(Student student, EditStudentBase studentDetail)
        {
            if (SyncFields.All(x => x.Code != Field.Route) || student.Route.IsNullOrWhiteSpace())
            {
                return;
            }
            var route = GroupCache.Routes.Cast<Route>().FirstOrDefault(x => x.Description.ToLowerTrim()
                    == student.Route.ToLowerTrim());


            if (route == null)
            {
                Warnings.Add(new SyncMessage($"Student Route: '{student.Route}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania."
                    , AnalyticCategories.Route, AnalyticTypes.LookupError));

                return;
            }

            studentDetail.Student.AdditionalInformation.Route = route;
        }

        /// <summary>
        /// Merges the incoming disabilities into the student's disability records. Existing records
        /// have their comment updated, and new types get a new Current record.
        /// </summary>
        private void SyncDisability(Student student, EditStudentBase studentDetail)
        {
            // A null list and an empty list are both treated as having nothing to sync.
            if (SyncFields.All(x => x.Code != Field.SENDisability) || student.Disabilities == null ||
                                        student.Disabilities.Any() == false)
            {
                return;
            }

            // Both lists are read once, before the loop. The student's list is a snapshot, so
            // records added inside the loop are not part of it.
            var simsDisabilities = StudentCache.GetStudentDisabilities().Cast<LookUpType>().ToList();
            var studentDisabilities = studentDetail.Student.AdditionalInformation.StudentDisabilities.Cast<StudentDisability>().ToList();
            // The cleaned list is written back onto the incoming Student, so the caller's object
            // is changed too. Because duplicates are removed here, the snapshot is enough to avoid
            // adding the same type twice.
            student.Disabilities = student.Disabilities.RemoveEmptyAndDuplicateInList();

            foreach (var disability in student.Disabilities)
            {
                // Entries with a blank name are skipped without a warning.
                if (disability.Name.IsNullOrWhiteSpace())
                {
                    continue;
                }

                // The note starts as the full text and is replaced only when it needs to be
                // truncated.
                var note = disability.Note;
                var disabilityEntity = simsDisabilities.FirstOrDefault(x =>
                    x.Description.ToLowerTrim() == disability.Name.ToLowerTrim());

                if (disabilityEntity == null)
                {
                    Warnings.Add(new SyncMessage($"Student Disabilities: '{disability.Name}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania."
                        , AnalyticCategories.Disabilities, AnalyticTypes.LookupError));

                    continue;
                }

                // An existing record is found by comparing its type with == against the cached
                // entity.
                var isCurrentRecord = studentDisabilities.FirstOrDefault(x =>
                        x.StudentDisabilityType == disabilityEntity);

                if (isCurrentRecord != null)
                {
                    // An existing record is touched only when the incoming note is non-blank. A
                    // blank note leaves both its status and its comment as they were.
                    if (disability.Note.IsNotNullOrWhiteSpace())
                    {
                        isCurrentRecord.Status = default(StatusEnum);

                        // Comments are capped at 1024 characters. For example, a 1500-character
                        // note keeps its first 1024 characters.
                        if (disability.Note.Length > 1024)
                        {
                            note = disability.Note.Substring(0, 1024);
                        }

                        isCurrentRecord.CommentAttribute.Value = note;
                    }

                    continue;
                }

                // New records start as Current and are linked to the student through PersonID.
                var studentDisability = new StudentDisability(studentDetail.PersonID)
                {
                    Status = StatusEnum.Current
                };

                // The same 1024-character cap applies. A blank note leaves the comment unset.
                if (disability.Note.IsNotNullOrWhiteSpace())
                {
                    if (disability.Note.Length > 1024)
                    {
                        note = disability.Note.Substring(0, 1024);
                    }

                    studentDisability.CommentAttribute.Value = note;
                }

                // The type is assigned last, and the record is then appended to the student's live
                // disability collection.
                studentDisability.StudentDisabilityTypeAttribute.Value = disabilityEntity;
                studentDetail.Student.AdditionalInformation.StudentDisabilities.Add(studentDisability);
            }
        }
    }
}
