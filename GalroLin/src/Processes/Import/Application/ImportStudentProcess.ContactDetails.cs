/*
 * Copies a student's contact and medical details from an incoming application record onto the SIMS
 * edit model held in studentDetail. Each Sync method first checks whether its field code is
 * present in SyncFields, and leaves the model unchanged when it is not. Incoming text is resolved
 * against SIMS lookup caches by comparing descriptions after ToLowerTrim on both sides. Values
 * that are blank, too long or not found in a lookup are skipped and reported through Warnings,
 * while an exception during the address search is reported through Errors. The methods only add to
 * or modify the in-memory edit model; none of them saves it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using Common.Extensions;
using static Common.Helpers.SyncFieldsHelpers;
using SIMS.Entities;
using SIMS.Processes;
using Address = SIMS.Entities.Address;
using LookupCache = SIMS.Entities.LookupCache;
using StringExtensions = Common.Extensions.StringExtensions;
using ValidationError = SIMS.Entities.ValidationError;
using GalroLin.Processes.Common;
using Error = GalroLin.Processes.Common.Error;
using Person = SIMS.Entities.Person;
using LocalAuthority = SIMS.Entities.LocalAuthority;
using Student = GalroLin.Models.App.Student;
using GroupCache = SIMS.Entities.GroupCache;

namespace GalroLin.Processes.Import.Application
{
    public partial class ImportStudentProcess : BaseImportProcess
    {
        /// <summary>
        /// Runs only when Phone is among SyncFields and the incoming student has at least one
        /// telephone. Each incoming number is either merged into a SIMS phone with the same number
        /// or appended as a new phone. A number that is blank, or whose device or location cannot
        /// be resolved, is skipped with a warning, so one bad entry does not stop the others.
        /// </summary>
        private void SyncPhone(Student student, EditStudentBase studentDetail)
        {
            // if SyncField indicates skip Phone, return
            if (!SyncFields.All(x => x.Code != Field.Phone) && student.Telephones != null && student.Telephones.Any())
            {
                // Snapshot of the phones already on the SIMS record, taken before the loop. New
                // phones go into the underlying collection but not into this list, so later
                // incoming numbers are only compared with phones that existed before the sync.
                var editStudentPhones = studentDetail.Student.Communication.Phones.Value.Cast<Telephone>().ToList();
                var studentId = studentDetail.Student.ID;
                student.Telephones = RemoveDuplicatePhones(student.Telephones);
                foreach (var phone in student.Telephones)
                {
                    if (phone.Number.IsNullOrWhiteSpace())
                    {
                        // An empty telephone number cannot be saved, so report it to the user instead
                        Warnings.Add(new SyncMessage("Student Telephones: Cannot sync empty telephone number",
                            AnalyticCategories.Telephones, AnalyticTypes.ValidationError));
                        continue;
                    }

                    // Device and location are looked up in PersonCache by description, with
                    // ToLowerTrim applied to both the cache entry and the incoming text.
                    var phoneDevice = PersonCache.TelephoneDevices.Cast<TelephoneDevice>()
                        .FirstOrDefault(x => x.Description.ToLowerTrim() == phone.Device.ToLowerTrim());
                    if (phoneDevice == null)
                    {
                        Warnings.Add(new SyncMessage(
                            $"Student Telephones: Telephone device '{phone.Device}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.",
                            AnalyticCategories.Telephones, AnalyticTypes.LookupError));
                        continue;
                    }

                    var phoneLocation = PersonCache.TelephoneLocations.Cast<TelephoneLocation>()
                        .FirstOrDefault(x => x.Description.ToLowerTrim() == phone.Location.ToLowerTrim());
                    if (phoneLocation == null)
                    {
                        Warnings.Add(new SyncMessage(
                            $"Student Telephones: Telephone location '{phone.Location}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.",
                            AnalyticCategories.Telephones, AnalyticTypes.LookupError));
                        continue;
                    }

                    // Runs against the pre-sync phone list for every incoming phone that passed
                    // validation, before the match lookup and whether the phone ends up being
                    // updated or added.
                    ResetMainAndPrimary(phone, editStudentPhones);
                    // Matching uses the number alone, after ToLowerTrimSpaces on both sides, so a
                    // different device or location does not create a second phone; the resolved
                    // device and location are passed to UpdateExistingPhone instead.
                    var existingSimsPhone = editStudentPhones.FirstOrDefault(x =>
                        x.Number.ToLowerTrimSpaces() == phone.Number.ToLowerTrimSpaces());
                    if (existingSimsPhone != null)
                    {
                        UpdateExistingPhone(phone, existingSimsPhone, phoneLocation, phoneDevice);
                    }
                    else
                    {
                        var newSimsPhone =
                            CreateNewPhone(phone, phoneDevice, phoneLocation, studentId);
                        // The new phone goes into the live SIMS collection, not into
                        // editStudentPhones.
                        studentDetail.Student.Communication.Phones.Value.Add(newSimsPhone);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one home address for the student. It reuses an address SIMS already holds when
        /// every compared part matches, ends or removes the current home address when it differs,
        /// attaches cohabitees from the session, and appends the result to StudAddresses.
        /// </summary>
        private void SyncAddress(Student student, EditStudentBase studentDetail)
        {
            // if SyncField indicates skip Address, return
            if (SyncFields.All(x => x.Code != Field.Address))
            {
                return;
            }

            // The current SIMS home address is captured before anything changes so it can be
            // compared with the incoming one later.
            var simsHomeAddress = studentDetail.Student.StudAddresses.Cast<PersonAddress>()
                .FirstOrDefault(x => x.AddressType?.Code == "H");
            var maintainAddressCheck = new MaintainAddressInformation();
            // Uses the same code "H" that was used to find the current home address.
            var addressType = (AddressType)PersonCache.AddressTypes.ItemByCode("H");
            var addAddress = true;
            Address existingAddress = null;
            // Null incoming parts become empty strings so the comparisons below never see null.
            var postcode = (student.Postcode ?? "").Trim();
            var houseName = (student.HouseName ?? "").Trim();
            var street = (student.Street ?? "").Trim();
            var postTown = (student.PostTown ?? "").Trim();
            var district = (student.District ?? "").Trim();
            var apartment = (student.Apartment ?? "").Trim();
            var county = (student.County ?? "").Trim();
            var country = (student.Country ?? "").Trim();
            // A blank country defaults to United Kingdom, which must then exist in
            // LookupCache.Countries or the address is dropped with a warning.
            if (country.IsNullOrWhiteSpace())
            {
                country = "United Kingdom";
            }

            // There is nothing to process here
            if (postcode.IsNullOrWhiteSpace() && street.IsNullOrWhiteSpace() &&
                postTown.IsNullOrWhiteSpace() && apartment.IsNullOrWhiteSpace() && houseName.IsNullOrWhiteSpace())
            {
                return;
            }

            try
            {
                // Candidates come from FindMatchingAddresses using postcode, street and town. A
                // candidate is reused only if its apartment, postcode, street, house and country
                // all match after ToLowerTrim, and the first such candidate wins; district, county
                // and town are not compared here.
                var addresses = maintainAddressCheck.FindMatchingAddresses(postcode, "", street, postTown);
                if (addresses.Count > 0)
                {
                    foreach (Address matchingAddress in addresses)
                    {
                        if ((matchingAddress.Apartment ?? "").ToLowerTrim() == apartment.ToLowerTrim()
                            && (matchingAddress.Postcode ?? "").ToLowerTrim() == postcode.ToLowerTrim()
                            && (matchingAddress.Street ?? "").ToLowerTrim() == street.ToLowerTrim()
                            && ((matchingAddress.HouseNumber + matchingAddress.HouseName).ToLowerTrim() ==
                                houseName.ToLowerTrim()
                                || (matchingAddress.HouseNumber + " " + matchingAddress.HouseName).ToLowerTrim() ==
                                houseName.ToLowerTrim())
                            && ((matchingAddress.Country?.Description ?? "").ToLowerTrim() == country.ToLowerTrim())
                           )
                        {
                            addAddress = false;
                            existingAddress = matchingAddress;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed search is logged as a programming error and the sync stops before the
                // current home address is touched.
                Errors.Add(new Error("Student Address: Exception occurs while searching for existing address",
                    AnalyticCategories.Address, AnalyticTypes.ProgrammingError, ex));
                return;
            }

            // The country lookup runs for both new and reused addresses. When it fails nothing has
            // been changed yet, so the warning leaves the record as it was.
            var simsCountry = LookupCache.Countries.Cast<Country>()
                .FirstOrDefault(x => x.Description.ToLowerTrim() == country.ToLowerTrim());
            if (simsCountry == null)
            {
                Warnings.Add(new SyncMessage(
                    $"Student Address: Country '{country}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.",
                    AnalyticCategories.Address, AnalyticTypes.LookupError));
                return;
            }

            PersonAddress addressToSave;
            if (addAddress)
            {
                // A new address splits the combined house text into separate number and name
                // fields through SplitHouseNumberAndName. The post town is written into both
                // PostTown and Town.
                GalroLin.Helpers.Extensions.SplitHouseNumberAndName(houseName, out var houseNumber,
                    out var splitHouseName);
                addressToSave = new PersonAddress
                {
                    Country = simsCountry,
                    Postcode = postcode,
                    Street = street,
                    PostTown = postTown,
                    District = district,
                    County = county,
                    Town = postTown,
                    Apartment = apartment,
                    HouseName = splitHouseName,
                    HouseNumber = houseNumber,
                    AddressState = AddressState.Confirmed,
                    Person = new Person(studentDetail.Student.ID)
                };
            }
            else
            {
                // A reused address is copied into a fresh PersonAddress with Assign and linked to
                // this student. It is marked New, whereas a freshly built address is Confirmed.
                addressToSave = new PersonAddress();
                addressToSave.Assign(existingAddress);
                addressToSave.AddressState = AddressState.New;
                addressToSave.Person = new Person(studentDetail.Student.ID);
            }

            // Both branches get the home address type and a start time of now.
            addressToSave.AddressType = addressType;
            addressToSave.StartDate = DateTime.Now;

            // An unchanged home address is left as it is; otherwise the current one is ended, or removed if it started today or later.
            if (simsHomeAddress != null)
            {
                if ((simsHomeAddress.Apartment ?? "").ToLowerTrim() == apartment.ToLowerTrim()
                    && (simsHomeAddress.Postcode ?? "").ToLowerTrim() == postcode.ToLowerTrim()
                    && (simsHomeAddress.Street ?? "").ToLowerTrim() == street.ToLowerTrim()
                    && ((simsHomeAddress.HouseNumber + simsHomeAddress.HouseName).ToLowerTrim() ==
                        houseName.ToLowerTrim()
                        || (simsHomeAddress.HouseNumber + " " + simsHomeAddress.HouseName).ToLowerTrim() ==
                        houseName.ToLowerTrim())
                    && ((simsHomeAddress.Country?.Description ?? "").ToLowerTrim() == country.ToLowerTrim())
                   )
                {
                    // An unchanged home address returns here, before any cohabitee handling and
                    // without adding addressToSave.
                    return;
                }
                else if (simsHomeAddress.StartDate.Date < DateTime.Now.Date)
                {
                    simsHomeAddress.EndDate = DateTime.Now.Date.AddDays(-1);
                }
                else
                {
                    simsHomeAddress.State = AddressState.Removed;
                }
            }

            //Handle Cohabitees
            if (Session.CohabitPeople != null && Session.CohabitPeople.Any())
            {
                // Collects the session's cohabit people who have an address entry with this
                // student's id flagged as a match.
                var sharedWithStudentCohabitPeople = new List<CohabitPerson>();
                foreach (var cp in Session.CohabitPeople)
                {
                    if (cp.Addresses != null && cp.Addresses.Any())
                    {
                        foreach (var ca in cp.Addresses.Where(x =>
                                     x.GalroLinId == student.GalroLinId && x.Match == true))
                        {
                            sharedWithStudentCohabitPeople.Add(cp);
                        }
                    }
                }

                if (addressToSave.Cohabitees == null)
                {
                    addressToSave.Cohabitees = new Cohabitees();
                }

                foreach (var cp in sharedWithStudentCohabitPeople)
                {
                    // Only cohabitees already linked to an address (AddressId above zero) get a
                    // closing record for that residence, copied with Assign. Those with zero or
                    // less get only the new record below.
                    if (cp.Cohabitee.AddressId > 0)
                    {
                        var cohab = new Cohabitee();
                        cohab.Assign(cp.Cohabitee);

                        // Existing residents who are not applicants and started before today are ended; others are removed.
                        if (cp.Cohabitee.RoleText != "Applicant" &&
                            cp.Cohabitee.StartDate.Date < DateTime.Now.Date)
                        {
                            cohab.EndDate = DateTime.Now.Date.AddDays(-1);
                            cohab.Status = ResidencyStatus.Left;
                        }
                        else
                        {
                            cohab.Status = ResidencyStatus.Removed;
                        }

                        addressToSave.Cohabitees.Add(cohab);
                    }

                    // Every shared cohabitee gets a second copy, confirmed at the new address,
                    // starting now, with its end date set to null. Non-applicants receive a fresh
                    // ResidenceId from Cohabitee.GetNextID, while an Applicant keeps the one
                    // copied from the source.
                    var newCohab = new Cohabitee();
                    newCohab.Assign(cp.Cohabitee);
                    newCohab.Status = ResidencyStatus.Confirmed;
                    // Takes addressToSave.ID as it stands at this point, whether the address was
                    // copied from an existing one or newly built.
                    newCohab.AddressId = addressToSave.ID;
                    if (newCohab.RoleText != "Applicant")
                    {
                        newCohab.ResidenceId = Cohabitee.GetNextID();
                    }

                    newCohab.StartDate = DateTime.Now;
                    newCohab.EndDateAttribute.IsNull = true;
                    addressToSave.Cohabitees.Add(newCohab);
                }
            }

            // The address is appended only here, so every earlier return leaves StudAddresses
            // without a new row.
            studentDetail.Student.StudAddresses.Add(addressToSave);
        }

        /// <summary>
        /// Adds the incoming email as a new SIMS email unless an email with the same address is
        /// already on the record. A blank incoming email, or Email missing from SyncFields, leaves
        /// the emails unchanged.
        /// </summary>
        private void SyncEmail(Student student, EditStudentBase studentDetail)
        {
            // if SyncField indicates skip Email, return
            if (SyncFields.All(x => x.Code != Field.Email) || student.Email.IsNullOrWhiteSpace())
            {
                return;
            }

            var editStudentEmails = studentDetail.Student.Communication.Emails.Value.Cast<EMail>().ToList();
            if (editStudentEmails.Count(x => x.Address.ToLowerTrim() == student.Email.ToLowerTrim()) > 0)
            {
                return;
            }

            // The current primary email is found before the new row exists, and SetNonPrimary is
            // called on it. When no email is primary, this call is skipped through the
            // null-conditional.
            var primaryEmail = editStudentEmails.FirstOrDefault(x => x.Primary?.Code == "T");
            var mainHomeEmailExists =
                editStudentEmails.Count(x => x.Main?.Code == "T" && x.Location?.Code == "H") > 0;
            primaryEmail?.SetNonPrimary();

            //By default, the synced email is the main email unless a main home email already exists in SIMS
            var setMain = !mainHomeEmailExists;
            // If SIMS already holds a main email whose location code is "H", setMain is false when
            // passed to CreateRowEmail. If the only main email is at any other location, setMain
            // is true.
            var newEmailRow = CreateRowEmail(student.Email, studentDetail.Student.ID , setMain);
            var simsEmail = new EMail(newEmailRow) { State = EMailState.New };
            studentDetail.Student.Communication.Emails.Value.Add(simsEmail);
        }

        /// <summary>
        /// A null support list leaves SIMS unchanged, while an empty list replaces SIMS's
        /// paramedical supports with an empty collection. Otherwise the SIMS list is replaced by
        /// only those inputs found in GroupCache, so earlier SIMS entries are not kept and
        /// unmatched inputs are dropped with a warning.
        /// </summary>
        public void SyncParamedicalSupport(Student student, EditStudentBase studentDetail)
        {
            // if SyncField indicates skip Paramedical Support, return
            if (SyncFields.All(x => x.Code != Field.ParamedicalSupport) || student.ParamedicalSupports == null)
            {
                return;
            }

            var paramedicalSupports = new ParamedicalSupports();
            if (!student.ParamedicalSupports.Any())
            {
                studentDetail.Student.MedicalDetails.ParamedicalSupports = paramedicalSupports;
                return;
            }

            // The cleaned list is written back onto the incoming student before iterating; blank
            // entries are still skipped inside the loop.
            student.ParamedicalSupports = student.ParamedicalSupports.RemoveEmptyAndDuplicateInList();
            foreach (var paramedicalSupportInput in student.ParamedicalSupports)
            {
                if (paramedicalSupportInput.IsNullOrWhiteSpace())
                {
                    continue;
                }

                var paramedicalSupport = GroupCache.ParamedicalSupports.Cast<ParamedicalSupport>()
                    .FirstOrDefault(x =>
                        x.Description.ToLowerTrim() == paramedicalSupportInput.ToLowerTrim());
                if (paramedicalSupport == null)
                {
                    Warnings.Add(new SyncMessage(
                        $"Student Paramedical Support: '{paramedicalSupportInput}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.",
                        AnalyticCategories.ParamedicalSupports, AnalyticTypes.LookupError));
                    continue;
                }

                paramedicalSupports.Add(paramedicalSupport);
            }

            studentDetail.Student.MedicalDetails.ParamedicalSupports = paramedicalSupports;
        }

        /// <summary>
        /// Follows the same rules as SyncParamedicalSupport for DietaryNeeds. A null list skips the
        /// sync, an empty list clears the needs, and otherwise the SIMS needs are replaced by the
        /// matched GroupCache entries.
        /// </summary>
        private void SyncDietaryNeed(Student student, EditStudentBase studentDetail)
        {
            // if SyncField indicates skip Dietary Need, return
            if (SyncFields.All(x => x.Code != Field.DietaryNeed) || student.SpecificDietaryNeeds == null)
            {
                return;
            }

            var simsDietaryNeeds = new DietaryNeeds();
            if (!student.SpecificDietaryNeeds.Any())
            {
                studentDetail.Student.MedicalDetails.DietaryNeeds = simsDietaryNeeds;
                return;
            }

            student.SpecificDietaryNeeds = student.SpecificDietaryNeeds.RemoveEmptyAndDuplicateInList();
            foreach (var dietaryNeedInput in student.SpecificDietaryNeeds)
            {
                if (dietaryNeedInput.IsNullOrWhiteSpace())
                {
                    continue;
                }

                var groupDietaryNeed = GroupCache.DietaryNeeds.Cast<DietaryNeed>()
                    .FirstOrDefault(x => x.Description.ToLowerTrim() == dietaryNeedInput.ToLowerTrim());
                if (groupDietaryNeed == null)
                {
                    Warnings.Add(new SyncMessage(
                        $"Student Dietary Need: '{dietaryNeedInput}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.",
                        AnalyticCategories.DietaryNeeds, AnalyticTypes.LookupError));
                    continue;
                }

                simsDietaryNeeds.Add(groupDietaryNeed);
            }

            studentDetail.Student.MedicalDetails.DietaryNeeds = simsDietaryNeeds;
        }

        /// <summary>
        /// Sets the NHS number only when NHS is among SyncFields, the value is not blank and it is
        /// at most 10 characters. A blank value never clears an existing SIMS number.
        /// </summary>
        private void SyncNhsNumber(Student student, EditStudentBase studentDetail)
        {
            // if SyncField indicates skip Nhs, return
            if (SyncFields.All(x => x.Code != Field.NHS) || student.NhsNumber.IsNullOrWhiteSpace())
            {
                return;
            }

            // The limit counts every character including spaces, so "123 456 7890" (12 characters)
            // is rejected with a warning while "1234567890" is accepted. No format or check-digit
            // validation happens here.
            if (student.NhsNumber.Length > 10)
            {
                Warnings.Add(new SyncMessage(
                    $"Student NHS Number: '{student.NhsNumber}' is more than maximum of 10 characters allowed and will not be imported into SIMS",
                    AnalyticCategories.NhsNumber, AnalyticTypes.ValidationError));
                return;
            }

            studentDetail.Student.NHSNumber = student.NhsNumber;
        }
    }
}
