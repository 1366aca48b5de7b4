/*
 * Copies one student's incoming details into an admissions application held by a
 * MaintainApplication, with one method per field group. Each method returns without changes unless
 * its field code is in SyncFields. It then trims the input and matches free text against cached
 * lookup lists by comparing descriptions after trimming and ignoring case. Matches are written
 * onto DetailedApplication. An unmatched lookup adds a SyncMessage to Warnings and skips that
 * value rather than throwing; the only path that adds to Errors is a failed address search.
 */
using GalroLin.Models.App;
using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using GalroLin.Processes.Common;
using Common.Extensions;
using static Common.Helpers.SyncFieldsHelpers;
using Humanizer;
using SIMS.Entities;
using SIMS.Entities.Admissions;
using SIMS.Processes;
using SIMS.Processes.Admissions;
using System;
using System.Collections.Generic;
using System.Linq;
using Address = SIMS.Entities.Address;
using Country = SIMS.Entities.Country;
using DietaryNeed = SIMS.Entities.DietaryNeed;
using EMail = SIMS.Entities.EMail;
using Ethnicity = SIMS.Entities.Ethnicity;
using Meal = SIMS.Entities.Meal;
using ParamedicalSupport = SIMS.Entities.ParamedicalSupport;
using GroupCache = SIMS.Entities.GroupCache;
using LookupCache = SIMS.Entities.LookupCache;

namespace GalroLin.Processes.Import.Application
{
    public partial class ImportApplicationProcess : BaseImportProcess
    {
        /// <summary>
        /// Sync Address
        /// </summary>
        /// <param name="student"></param>
        /// <param name="mainApplication"></param>
        private void SyncAddress(Models.App.Student student, MaintainApplication mainApplication)
        {
            // The whole address sync is gated on the house-name field alone; street, postcode and
            // the other parts are imported whenever this one code is selected.
            if (SyncFields.All(x => x.Code != Field.ResidencyHouseName)) return;
            // The application's current home residency, if any, is kept so the code below can
            // either leave it in place or mark it deleted.
            var mainAddress = mainApplication.DetailedApplication
                .AddressCollection
                .Cast<ApplicationResidency>()
                .FirstOrDefault(x => x.AddressType?.Code == "H");

            var maintainAddress = new MaintainAddressInformation();
            var addressType = (AddressType)PersonCache.AddressTypes.ItemByCode("H");
            // isNewAddress stays true unless a stored address matches every compared part;
            // existingAddress is only set when it becomes false.
            var isNewAddress = true;
            Address existingAddress = null;

            // Each part is null-coalesced and trimmed so the comparisons below treat a missing
            // value and an empty one alike.
            string newPostcode = (student.Postcode ?? "").Trim();
            string newHouseName = (student.HouseName ?? "").Trim();
            string newStreetName = (student.Street ?? "").Trim();
            string newTown = (student.PostTown ?? "").Trim();
            string newDistrict = (student.District ?? "").Trim();
            string newApartment = (student.Apartment ?? "").Trim();
            string newCounty = (student.County ?? "").Trim();
            string country = (student.Country ?? "").Trim();
            // A blank country falls back to this default, which is then used both in the
            // stored-address match and in the country lookup further down.
            if (country.IsNullOrWhiteSpace())
            {
                country = "United Kingdom";
            }

            // If all the address fields are empty, then we don't need to proceed at all
            if (newPostcode.IsNullOrWhiteSpace()
                && newStreetName.IsNullOrWhiteSpace()
                && newTown.IsNullOrWhiteSpace()
                && newApartment.IsNullOrWhiteSpace()
                && newHouseName.IsNullOrWhiteSpace()) return;


            // See if we can find a matching address based on incoming params (not checking newTown/newDistrict/county, only alpha-numeric fields).
            try
            {
                // The search narrows candidates by postcode, street and town; the loop below then
                // applies the stricter comparisons, so town only ever affects this first search.
                var existingAddressesFound = maintainAddress.FindMatchingAddresses(newPostcode, "", newStreetName, newTown, null, false);

                if (existingAddressesFound.Count > 0)
                {
                    foreach (Address addressFound in existingAddressesFound)
                    {
                        // A candidate is accepted only if apartment, postcode, street, house and
                        // country all equal the input after trimming and ignoring case.
                        if ((addressFound.Apartment ?? "").ToLowerTrim() != newApartment.ToLowerTrim()) continue;
                        if ((addressFound.Postcode ?? "").ToLowerTrim() != newPostcode.ToLowerTrim()) continue;
                        if ((addressFound.Street ?? "").ToLowerTrim() != newStreetName.ToLowerTrim()) continue;
                        // The stored number and name are tried both joined directly and with a
                        // space, so HouseNumber "12" with HouseName "Rose Cottage" matches input
                        // "12Rose Cottage" or "12 rose cottage".
                        if ((addressFound.HouseNumber + addressFound.HouseName).ToLowerTrim() != newHouseName.ToLowerTrim() &&
                            (addressFound.HouseNumber + " " + addressFound.HouseName).ToLowerTrim() != newHouseName.ToLowerTrim()) continue;
                        if ((addressFound.Country?.Description ?? "").ToLowerTrim() != country.ToLowerTrim()) continue;

                        // The first fully matching candidate wins; later candidates are not
                        // examined.
                        isNewAddress = false;
                        existingAddress = addressFound;
                        break;
                    }
                }

            }
            catch (Exception ex)
            {
                // A failed search abandons the address sync entirely, so the application's
                // addresses are left unchanged.
                Errors.Add(new Error("Application Address: Exception occurs while searching for existing address", AnalyticCategories.Address, AnalyticTypes.ProgrammingError, ex));
                return;
            }

            // The country must exist in the cached lookup; the comparison is by description, not
            // code.
            var countryLookup = LookupCache.Countries.Cast<Country>().FirstOrDefault(x => x.Description.ToLowerTrim() == country.ToLowerTrim());
            if (countryLookup == null)
            {
                // An unknown country stops the sync even when a stored address was matched, so
                // nothing is attached or deleted.
                Warnings.Add(new SyncMessage($"Application Address: Country '{country}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.Address, AnalyticTypes.LookupError));
                return;
            }

            ApplicationResidency address;
            if (isNewAddress)
            {
                // Setup house number and name
                var houseName = "";
                var houseNumber = "";
                // The combined house text is split into a separate number and name for the new
                // record.
                GalroLin.Helpers.Extensions.SplitHouseNumberAndName(newHouseName, out houseNumber, out houseName);

                // newTown is written to both PostTown and Town.
                address = new ApplicationResidency()
                {
                    Country = countryLookup,
                    Postcode = newPostcode,
                    Street = newStreetName,
                    PostTown = newTown,
                    District = newDistrict,
                    County = newCounty,
                    Town = newTown,
                    Apartment = newApartment,
                    HouseName = houseName,
                    HouseNumber = houseNumber,
                    AddressState = AddressState.New
                };
            }
            else
            {
                // A matched address is copied into a fresh residency wrapper and marked with the
                // Default state rather than New, so it is reused rather than created again.
                address = new ApplicationResidency();
                address.Address.Assign(existingAddress);
                address.AddressState = AddressState.Default;
            }

            // Both paths get the home address type and a start date of the current time.
            address.AddressType = addressType;
            address.StartDate = DateTime.Now;

            // If the current home residency already equals the input under the same five
            // comparisons as the search, the method returns without adding an address or touching
            // cohabitees; otherwise the old one is marked deleted and the new one is added at the
            // end.
            if (mainAddress != null)
            {
                if ((mainAddress.Apartment ?? "").ToLowerTrim() == newApartment.ToLowerTrim())
                {
                    if ((mainAddress.Postcode ?? "").ToLowerTrim() == newPostcode.ToLowerTrim())
                    {
                        if ((mainAddress.Street ?? "").ToLowerTrim() == newStreetName.ToLowerTrim())
                        {
                            if ((mainAddress.HouseNumber + mainAddress.HouseName).ToLowerTrim() == newHouseName.ToLowerTrim() || (mainAddress.HouseNumber + " " + mainAddress.HouseName).ToLowerTrim() == newHouseName.ToLowerTrim())
                            {
                                if ((mainAddress.Country?.Description ?? "").ToLowerTrim() == country.ToLowerTrim())
                                {
                                    return;
                                }
                            }
                        }
                    }
                }
                mainAddress.SetDeleted();
            }


            #region Cohabit people

            // Cohabitants come from the session, not from the student record.
            if (Session.CohabitPeople != null && Session.CohabitPeople.Any())
            {
                List<CohabitPerson> matchedCohabitPeoples = new List<CohabitPerson>();
                foreach (var cohabitPerson in Session.CohabitPeople)
                {
                    if (cohabitPerson.Addresses != null && cohabitPerson.Addresses.Any())
                    {
                        // A person is added once for every address entry that carries this
                        // student's GalroLinId and has Match set, so one person with two such
                        // entries is added twice.
                        foreach (var cohabitAddress in cohabitPerson.Addresses.Where(x =>
                                     x.GalroLinId == student.GalroLinId && x.Match))
                        {
                            matchedCohabitPeoples.Add(cohabitPerson);
                        }
                    }
                }

                if (address.Cohabitees == null) address.Cohabitees = new Cohabitees();
                foreach (var cohabitPerson in matchedCohabitPeoples)
                {
                    // A positive AddressId means the person already has a residency record; a copy
                    // of it is added to close or keep that record.
                    if (cohabitPerson.Cohabitee.AddressId > 0) // if address already exist
                    {
                        var existingCohabitee = new Cohabitee();
                        existingCohabitee.Assign(cohabitPerson.Cohabitee);

                        // Non-applicants who started before today get an end date of yesterday and
                        // NoLongerResiding; those starting today or later, and the applicant, stay
                        // Current. For example, a start three days ago gives an end date of
                        // yesterday.
                        if (cohabitPerson.Cohabitee.RoleText != "Applicant")
                        {
                            if (cohabitPerson.Cohabitee.StartDate.Date < DateTime.Now.Date)
                            {
                                existingCohabitee.EndDate = DateTime.Now.Date.AddDays(-1);
                                existingCohabitee.Status = ResidencyStatus.NoLongerResiding;
                            }
                            else
                            {
                                existingCohabitee.Status = ResidencyStatus.Current;
                            }
                        }
                        else
                        {
                            existingCohabitee.Status = ResidencyStatus.Current;
                        }

                        address.Cohabitees.Add(existingCohabitee);
                    }

                    // Every matched person also gets a new residency row on this address, marked
                    // New, starting now with no end date.
                    var cohabitee = new Cohabitee();
                    cohabitee.Assign(cohabitPerson.Cohabitee);
                    cohabitee.Status = ResidencyStatus.New;
                    cohabitee.AddressId = address.Address.ID;
                    // Only non-applicants get a freshly allocated ResidenceId; the applicant keeps
                    // the id copied from its existing cohabitee.
                    if (cohabitee.RoleText != "Applicant")
                    {
                        cohabitee.ResidenceId = Cohabitee.GetNextID();
                    }
                    cohabitee.StartDate = DateTime.Now;
                    cohabitee.EndDateAttribute.IsNull = true;

                    address.Cohabitees.Add(cohabitee);
                }
            }

            #endregion Cohabit people

            // The new or reused residency is appended; a replaced home residency stays in the
            // collection but marked deleted.
            mainApplication.DetailedApplication.AddressCollection.Add(address);
        }

        /// <summary>
        /// Sync email
        /// </summary>
        /// <param name="student"></param>
        /// <param name="mainApplication"></param>
        private void SyncEmail(Models.App.Student student, MaintainApplication mainApplication)
        {
            // Nothing happens unless the email field is selected and an address was supplied.
            if (SyncFields.All(x => x.Code != Field.EmailAddress)) return;
            if (student.Email.IsNullOrWhiteSpace()) return;

            // DetailedApplication is cast to Application to reach its email list and, below, the
            // applicant's ID.
            var currentIdEmails = ((SIMS.Entities.Admissions.Application)mainApplication.DetailedApplication).Emails.Value.Cast<SIMS.Entities.EMail>().ToList();
            // An email already on the application, compared after trimming and ignoring case,
            // leaves everything unchanged, including which email is primary.
            if (currentIdEmails.Count(x => x.Address.ToLowerTrim() == student.Email.ToLowerTrim()) > 0) return;

            // Any current primary email is demoted before the new one is added, whether or not the
            // new one becomes primary.
            var existingPrimaryEmail = currentIdEmails.FirstOrDefault(x => x.Primary?.Code == "T");
            var hasHomePrimaryEmail = currentIdEmails.Count(x => x.Main?.Code == "T" && x.Location?.Code == "H") > 0;

            existingPrimaryEmail?.SetNonPrimary();

            // The new email is primary only when no email is both Main and Home. For example, if
            // the only main email is a work one, the new email becomes primary.
            var isPrimary = !hasHomePrimaryEmail;
            // The row is built for the applicant's ID and marked New so it is inserted as an added
            // email.
            var newPrimaryEmail = new EMail(CreateRowEmail(student.Email, ((SIMS.Entities.Admissions.Application)mainApplication.DetailedApplication).Applicant.ID, isPrimary))
            {
                State = EMailState.New
            };

            mainApplication.DetailedApplication.Emails.Value.Add(newPrimaryEmail);
        }

        /// <summary>
        /// Sync for DietaryNeed
        /// </summary>
        public void SyncDietaryNeed(Models.App.Student student, MaintainApplication mainApplication)
        {
            if (SyncFields.All(x => x.Code != Field.DietaryNeeds)) return;
            // A null list leaves the application's dietary needs as they are, while an empty list
            // clears them by assigning an empty collection.
            if (student.SpecificDietaryNeeds == null) return;
            var dietaryNeeds = new DietaryNeeds();
            if (!student.SpecificDietaryNeeds.Any())
            {
                mainApplication.DetailedApplication.DietaryNeeds = dietaryNeeds;
            }
            else
            {
                // The cleaned list is written back to the student as well as being iterated.
                student.SpecificDietaryNeeds = student.SpecificDietaryNeeds.RemoveEmptyAndDuplicateInList();
                foreach (var dietaryNeedInput in student.SpecificDietaryNeeds)
                {
                    // Blank entries are skipped here as well.
                    if (dietaryNeedInput.IsNullOrWhiteSpace()) continue;
                    var existingDietaryNeed = GroupCache.DietaryNeeds.Cast<DietaryNeed>().FirstOrDefault(x => x.Description.ToLowerTrim() == dietaryNeedInput.ToLowerTrim());
                    if (existingDietaryNeed == null)
                    {
                        // Unknown descriptions are warned about and dropped, while the matched
                        // ones are still saved.
                        Warnings.Add(new SyncMessage($"Application Dietary Need: '{dietaryNeedInput}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.DietaryNeeds, AnalyticTypes.LookupError));
                        continue;
                    }

                    dietaryNeeds.Add(existingDietaryNeed);
                }
                // The existing dietary needs are replaced outright by the matched set, which is
                // empty when nothing matched.
                mainApplication.DetailedApplication.DietaryNeeds = dietaryNeeds;
            }
        }

        /// <summary>
        /// Sync for Paramedical Support
        /// </summary>
        public void SyncParamedicalSupport(Models.App.Student student, MaintainApplication mainApplication)
        {
            if (SyncFields.All(x => x.Code != Field.ParamedicalSupport)) return;
            // This follows the same rules as dietary needs: null leaves the value unchanged, empty
            // clears it, and unmatched entries are warned about and dropped.
            if (student.ParamedicalSupports == null) return;
            var paramedicalSupports = new ParamedicalSupports();
            if (!student.ParamedicalSupports.Any())
            {
                mainApplication.DetailedApplication.ParamedicalSupports = paramedicalSupports;
            }
            else
            {
                student.ParamedicalSupports = student.ParamedicalSupports.RemoveEmptyAndDuplicateInList();
                foreach (var paramedicalSupportInput in student.ParamedicalSupports)
                {
                    if (paramedicalSupportInput.IsNullOrWhiteSpace()) continue;
                    var existingParamedicalSupport = GroupCache.ParamedicalSupports.Cast<ParamedicalSupport>()
                        .FirstOrDefault(x => x.Description.ToLowerTrim() == paramedicalSupportInput.ToLowerTrim());
                    if (existingParamedicalSupport == null)
                    {
                        Warnings.Add(new SyncMessage($"Application Paramedical Support: '{paramedicalSupportInput}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.ParamedicalSupports, AnalyticTypes.LookupError));
                        continue;
                    }

                    paramedicalSupports.Add(existingParamedicalSupport);
                }
                // The existing collection is replaced by the matched entries only.
                mainApplication.DetailedApplication.ParamedicalSupports = paramedicalSupports;
            }
        }

        /// <summary>
        /// Sync for NHS Number
        /// </summary>
        private void SyncNhsNumber(Models.App.Student student, MaintainApplication mainApplication)
        {
            if (SyncFields.All(x => x.Code != Field.NhsNumber)) return;
            if (student.NhsNumber.IsNullOrWhiteSpace()) return;

            // Length is the only check here; ten characters is accepted, and eleven or more is
            // rejected with a warning and leaves the stored number unchanged.
            if (student.NhsNumber.Length > 10)
            {
                Warnings.Add(new SyncMessage($"Application NHS Number: '{student.NhsNumber}' is more than maximum of 10 characters allowed and will not be imported into SIMS", AnalyticCategories.NhsNumber, AnalyticTypes.ValidationError));
                return;
            }


            // The supplied number overwrites the applicant's NHS number.
            mainApplication.DetailedApplication.Applicant.NHSNumber = student.NhsNumber;
        }

        /// <summary>
        /// Sync for Ethnicity
        /// </summary>
        private void SyncEthnicity(Models.App.Student student, MaintainApplication mainApplication)
        {
            if (SyncFields.All(x => x.Code != Field.Ethnicity)) return;
            if (student.Ethnicity.IsNullOrWhiteSpace()) return;

            // The lookup is by description after trimming and ignoring case; with no match,
            // neither ethnicity nor its source is changed.
            var existingEthnicity = GroupCache.Ethnicities.Cast<Ethnicity>().FirstOrDefault(x => x.Description.ToLowerTrim() == student.Ethnicity.ToLowerTrim());
            if (existingEthnicity == null)
            {
                Warnings.Add(new SyncMessage($"Application Ethnicity: '{student.Ethnicity}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.Ethnicity, AnalyticTypes.LookupError));
                return;
            }


            // Ethnicity is set before its data source is resolved, and a source is then always
            // assigned.
            mainApplication.DetailedApplication.EthnicityAttribute.Value = existingEthnicity;
            // ethnic source mandatory for sync
            var defaultEthnicityDataSource = GroupCache.EthnicDataSources.Cast<EthnicDataSource>().FirstOrDefault(x => x.Description.ToLowerTrim() == "Provided by the child (ie:pupil)".ToLowerTrim());

            // A supplied source that is found replaces the default; one that is not found only
            // adds a warning and the default is kept.
            if (student.EthnicitySource.IsNotNullOrWhiteSpace())
            {
                var existingEthnicitySource = GroupCache.EthnicDataSources.Cast<EthnicDataSource>().FirstOrDefault(x => x.Description.ToLowerTrim() == student.EthnicitySource.ToLowerTrim());
                if (existingEthnicitySource != null)
                {
                    defaultEthnicityDataSource = existingEthnicitySource;
                }
                else
                {
                    Warnings.Add(new SyncMessage($"Application Ethnicity: Ethnicity Source '{student.EthnicitySource}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania. System will set to default value 'Provided by the child (ie:pupil)'", AnalyticCategories.Ethnicity, AnalyticTypes.LookupError));
                }
            }
            else
            {
                Debugs.Add($"Application Ethnicity: Ethnicity Source is not provided. System will set to default value 'Provided by the child (ie:pupil)'");
            }

            // If the default description is absent from the cache, the first source whose Active
            // flag is "A" (ignoring case) is used; if there is none, null is assigned.
            if (defaultEthnicityDataSource == null)
            {
                Debugs.Add($"Application Ethnicity: Default Ethnicity Source 'Provided by the child (ie:pupil)' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania. System will set to the first Ethnicity Source found in SIMS");
                defaultEthnicityDataSource = GroupCache.EthnicDataSources.Cast<EthnicDataSource>().FirstOrDefault(eth => eth?.Active != null && eth.Active.ToLowerTrim() == "A".ToLowerTrim());
            }

            mainApplication.DetailedApplication.EthnicDatasourceAttribute.Value = defaultEthnicityDataSource;
        }

        /// <summary>
        /// Sync for Meals
        /// </summary>
        private void SyncMeals(Models.App.Student student, MaintainApplication mainApplication)
        {
            if (SyncFields.All(x => x.Code != Field.Meals)) return;
            // A blank input leaves the current meal unchanged.
            if (student.Meals.IsNullOrWhiteSpace()) return;

            // As with the other lookups, an unknown description only warns and the meal stays as
            // it was.
            var existingMeal = GroupCache.Meals.Cast<Meal>().FirstOrDefault(x => x.Description.ToLowerTrim() == student.Meals.ToLowerTrim());
            if (existingMeal == null)
            {
                Warnings.Add(new SyncMessage($"Application Meals: '{student.Meals}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.Meals, AnalyticTypes.LookupError));
                return;
            }

            mainApplication.DetailedApplication.Meal = existingMeal;
        }

        /// <summary>
        /// Sync for First Language
        /// </summary>
        private void SyncFirstLanguage(Models.App.Student student, MaintainApplication mainApplication)
        {
            if (SyncFields.All(x => x.Code != Field.FirstLanguage)) return;
            if (student.FirstLanguage.IsNullOrWhiteSpace()) return;

            // First language is matched against the mother-tongue lookup by description.
            var existingFirstLanguage = GroupCache.DFESMotherTongues.Cast<IIDCodeDescriptionEntity>().ToList().FirstOrDefault(x => x.Description.ToLowerTrim() == student.FirstLanguage.ToLowerTrim());
            if (existingFirstLanguage == null)
            {
                Warnings.Add(new SyncMessage($"Application First Language: '{student.FirstLanguage}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.FirstLanguage, AnalyticTypes.LookupError));
                // When the language is unknown, the source is not examined either.
                return;
            }

            // The source is optional; when it is omitted, the existing LanguageSource is left
            // unchanged.
            if (student.FirstLanguageSource.IsNotNullOrWhiteSpace())
            {
                var existingFirstLanguageSource = GroupCache.GetLanguageSources().Cast<LanguageSource>().ToList().FirstOrDefault(x => x.Description.ToLowerTrim() == student.FirstLanguageSource.ToLowerTrim());
                if (existingFirstLanguageSource != null)
                {
                    mainApplication.DetailedApplication.LanguageSource = existingFirstLanguageSource;
                }
                else
                {
                    // An unknown source only warns, and the language itself is still set below.
                    Warnings.Add(new SyncMessage($"Application First Language Source: '{student.FirstLanguageSource}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.", AnalyticCategories.FirstLanguage, AnalyticTypes.LookupError));
                }
            }

            // The matched language is written last, after any source update.
            mainApplication.DetailedApplication.DFESMotherTongueAttribute.Value = existingFirstLanguage;
        }
    }
}
