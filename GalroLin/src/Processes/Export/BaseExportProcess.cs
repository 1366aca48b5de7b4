/*
 * Converts SIMS entities and the records loaded by SIMS edit processes into the app's Person,
 * Student, Parent and agency models for export. Shared helpers for telephones, emails and
 * addresses fill Person fields. LoadParent loads a contact through EditContact and then fills its
 * email, address, telephone, photo and UDF data in that order. The protected fields must be set
 * before the parent loaders run: LoadParents reads CriteriaStudents and ExportType to reuse
 * parents already built for a matching student, LoadParent compares HomeAddressId, and
 * GetParentUdfs checks SyncFields. The agency, SEN and contact loaders each open a further edit
 * process for every record they handle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.Processes.Common;
using Common;
using Common.Shared;
using SIMS.Entities;
using SIMS.Processes;
using static Common.Shared.SharedEnums;
using Person = GalroLin.Models.App.Person;
using Student = GalroLin.Models.App.Student;
using ExportType = GalroLin.Helpers.Enums.ExportType;

namespace GalroLin.Processes.Export
{
    public class BaseExportProcess
    {
        /// <summary>
        /// Type codes matched against UDFValue.FieldTypeCode in GetUdfValue to pick which attribute
        /// cast reads the stored value.
        /// </summary>
        private const string FIELD_CODE_STRING1 = "STRING1";
        private const string FIELD_CODE_STRINGM = "STRINGM";
        private const string FIELD_CODE_INTEGER = "INTEGER";
        private const string FIELD_CODE_DOUBLE = "DOUBLE";
        private const string FIELD_CODE_DOUBLE2 = "DOUBLE2";
        private const string FIELD_CODE_BOOLEAN = "BOOLEAN";
        private const string FIELD_CODE_LOOKUP1 = "LOOKUP1";
        private const string FIELD_CODE_ASPECT = "ASPECT";
        private const string FIELD_CODE_DATE = "DATE";

        /// <summary>
        /// GetParentUdfs fills parent UDFs only when this list contains the ContactUDF field, and
        /// it must not be null when LoadParent reaches that step.
        /// </summary>
        protected List<global::Common.Helpers.SyncFieldsHelpers.SyncField> SyncFields;
        /// <summary>
        /// Students already loaded; LoadParents reuses their Parent objects instead of loading the
        /// same contacts again.
        /// </summary>
        protected List<Student> CriteriaStudents;
        protected ExportType ExportType;
        /// <summary>
        /// Home address of the student being exported; LoadParent marks a parent as SameAddress
        /// only when this is set and positive.
        /// </summary>
        protected int? HomeAddressId;

        /// <summary>
        /// Appends one SimsTelephone per entry in list order, so person.Telephones must already
        /// exist, as GetParentTelephone ensures. Main and Primary are true only for code "T", and a
        /// missing code gives false.
        /// </summary>
        protected void LoadTelephone(List<Telephone> telephones, Person person)
        {
            foreach (var simsTelephone in telephones)
            {
                var telephone = new SimsTelephone()
                {
                    Location = simsTelephone.Location?.Description,
                    Device = simsTelephone.Device?.Description,
                    Main = simsTelephone.Main?.Code == "T",
                    Primary = simsTelephone.Primary?.Code == "T",
                    Number = simsTelephone.Number,
                    Notes = simsTelephone.Notes,
                };
                person.Telephones.Add(telephone);
            }
        }

        /// <summary>
        /// Picks the first primary email, then the first main one, then the first of any kind, else
        /// an empty string; for example [main A, primary B] returns B because primary is checked
        /// first.
        /// </summary>
        protected string LoadEmail(List<EMail> emails)
        {
            var primaryEmail = emails.FirstOrDefault(x => x.Primary?.Code == "T");
            if (primaryEmail != null)
            {
                return primaryEmail.Address;
            }

            var mainEmail = emails.FirstOrDefault(x => x.Main?.Code == "T");
            if (mainEmail != null)
            {
                return mainEmail.Address;
            }

            var anyEmail = emails.FirstOrDefault();
            return anyEmail == null ? string.Empty : anyEmail.Address;
        }

        /// <summary>
        /// A null address leaves the person unchanged. House number and name are joined with a
        /// space and trimmed, so number "12" with an empty name gives "12", and both empty give an
        /// empty string.
        /// </summary>
        protected void FillAddress(IAddress address, Person person)
        {
            if (address == null) return;

            person.Postcode = address.Postcode;
            person.HouseName = $@"{address.HouseNumber} {address.HouseName}".Trim();
            person.Street = address.Street;
            person.PostTown = address.Town;
            person.District = address.District;
            person.County = address.County;
            person.Apartment = address.Apartment;
            person.SimsAddressId = address.ID;
            person.Country = address.Country?.Description;
        }

        /// <summary>
        /// Adds a medical agency to student.Agencies only if EditAgency loads a record with an ID
        /// other than -1; otherwise nothing is added. Unlike FillAddress, building number and name
        /// stay in separate fields.
        /// </summary>
        protected void LoadMedicalAgency(Student student, AgencyLinkedStudent agency)
        {
            if (agency == null) return;
            var newAgency = new SimsAgency
            {
                Name = agency.AgencySummary?.AgencyName,
                Type = "Medical",
            };

            // Loads the full agency record as of the current time, which supplies the ID,
            // telephones and address that the linked summary lacks.
            var editAgencyProcess = new EditAgency();
            editAgencyProcess.Load(agency.AgencyID, DateTime.Now);
            if (editAgencyProcess.Agency == null || editAgencyProcess.Agency?.AgencyID == -1) return;
            newAgency.SimsAgencyId = editAgencyProcess.Agency.AgencyID;
            newAgency.Telephones = new List<SimsTelephone>();
            // Telephones may be null here, so an empty list is passed to LoadAgencyTelephone instead.
            var telephones = editAgencyProcess.Agency.Telephones?.Value?.Cast<AgencyTelephone>().ToList() ?? new List<AgencyTelephone>();
            LoadAgencyTelephone(telephones, newAgency);

            if (editAgencyProcess.Agency?.AgencyAddress != null)
            {
                var address = editAgencyProcess.Agency.AgencyAddress;

                newAgency.SimsAddressId = address.ID;
                newAgency.Apartment = address.Apartment;
                newAgency.County = address.County;
                newAgency.Postcode = address.Postcode;
                newAgency.BuildingName = address.HouseName;
                newAgency.BuildingNumber = address.HouseNumber;
                newAgency.Town = address.Town;
                newAgency.Street = address.Street;
                newAgency.Country = address.Country?.Description;
                newAgency.District = address.District;
            }

            student.Agencies.Add(newAgency);
        }

        /// <summary>
        /// Unlike LoadTelephone, Main is copied as it stands and no Primary flag is set;
        /// agencyItem.Telephones must already exist.
        /// </summary>
        protected void LoadAgencyTelephone(List<AgencyTelephone> telephones, SimsAgency agencyItem)
        {
            foreach (var simsTelephone in telephones)
            {
                var telephone = new SimsTelephone()
                {
                    Location = simsTelephone.Location?.Description,
                    Device = simsTelephone.Device?.Description,
                    Main = simsTelephone.Main,
                    Number = simsTelephone.Number,
                    Notes = simsTelephone.Notes,
                };
                agencyItem.Telephones.Add(telephone);
            }
        }

        /// <summary>
        /// Name and phone come from the summary and are set even when the full load fails. Address
        /// fields are set only when the agency loads with an ID other than -1 and has an address; a
        /// null Agency also returns here because its address reads as null.
        /// </summary>
        protected void LoadAgency(Student student, AgencyLinkedStudent agency)
        {
            if (agency == null) return;
            student.AgencyName = agency.AgencySummary?.AgencyName;
            student.AgencyPhoneNumber = agency.AgencySummary?.Telephone;

            var editAgencyProcess = new EditAgency();
            editAgencyProcess.Load(agency.AgencyID, DateTime.Now);
            if (editAgencyProcess.Agency?.AgencyID == -1 || editAgencyProcess.Agency?.AgencyAddress == null) return;
            var address = editAgencyProcess.Agency.AgencyAddress;

            student.AgencyApartment = address.Apartment;
            student.AgencyCounty = address.County;
            student.AgencyPostcode = address.Postcode;
            student.AgencyHouseName = address.HouseName;
            student.AgencyTown = address.Town;
            student.AgencyStreet = address.Street;
        }

        /// <summary>
        /// Static, so it uses no instance state. A start date of DateTime.MinValue becomes null and
        /// the "&lt;Never assigned&gt;" status becomes an empty string, so a student without SEN
        /// data exports blanks. SenNeedTypes stays null when the SEN record or its current needs
        /// are missing.
        /// </summary>
        protected static void LoadSen(Student student, int personId)
        {
            var editSenStudentProcess = new EditSENStudent();
            var person = new SIMS.Entities.Person(personId);
            editSenStudentProcess.Load(person, DateTime.Now);
            var senStatus = editSenStudentProcess.Student?.SENStatus?.Description ?? string.Empty;
            var senStatusStartDate = editSenStudentProcess.Student?.SENStatusStartDate == DateTime.MinValue
                ? null
                : editSenStudentProcess.Student?.SENStatusStartDate;
            
            if (senStatus == "<Never assigned>")
            {
                senStatus = string.Empty;
            }

            student.SenStatus = senStatus;
            student.SenStatusStartDate = senStatusStartDate;
            
            student.SenNeedTypes = editSenStudentProcess.Student?.SENNeeds?.CurrentNeeds?.Select(x => x.NeedType.Description).ToList();
        }

        /// <summary>
        /// Builds one FamilyLink per sibling record in input order and replaces
        /// student.FamilyLinks. Dates equal to DateTime.MinValue become null, so an unset admission
        /// or leaving date exports as empty.
        /// </summary>
        protected void LoadFamilyLinks(Student student, List<FamilyLink> simsFamilyLinks)
        {
            var parents = new List<Student.FamilyLink>();

            foreach (var familyLink in simsFamilyLinks)
            {
                var sibling = new Student.FamilyLink
                {
                    Name = familyLink?.SiblingName,
                    Forename = familyLink?.SiblingforenameAttribute?.Value,
                    Surname = familyLink?.SiblingSurnameAttribute?.Value,
                    Birthday = familyLink?.SiblingDOB == DateTime.MinValue ? null : familyLink?.SiblingDOB,
                    YearGroup = familyLink?.SiblingYear,
                    RegistrationGroup = familyLink?.SiblingReg,
                    Gender = familyLink?.SiblingGender?.Description,
                    DateOfAdmission = familyLink?.SiblingDOA  == DateTime.MinValue ? null : familyLink?.SiblingDOA,
                    DateOfLeaving = familyLink?.SiblingDOL == DateTime.MinValue ? null : familyLink?.SiblingDOL,
                    Status = familyLink?.SiblingStatus,
                };
                parents.Add(sibling);
            }

            student.FamilyLinks = parents;
        }

        /// <summary>
        /// Contacts are ordered by ascending Priority, and within equal priority those with
        /// parental responsibility come first (true sorts before false when descending). When
        /// fetching for criteria, every contact is built fresh and CriteriaStudents is not read.
        /// </summary>
        protected void LoadParents(Student student, List<IContactRelation> parentDetails, bool isFetchingDataForCriteria = false)
        {
            var parents = new List<Parent>();
            IEnumerable<IContactRelation> sortedParents = parentDetails.OrderBy(x => x.Priority).ThenByDescending(x => x.ParentalResponsibility).ToList();
            Student sameStudent;
            
            if (isFetchingDataForCriteria)
            {
                foreach (var parentDetail in sortedParents)
                {
                    var parent = LoadParent(parentDetail);
                    parents.Add(parent);
                }
                student.Parents = parents;
                return;
            }

            // && binds tighter than ||, so the match is by SimsStudentId for student exports or by
            // SimsApplicationId for application exports.
            sameStudent = CriteriaStudents.FirstOrDefault(c => c.SimsStudentId == student.SimsStudentId && ExportType == ExportType.Student ||
                                                                       c.SimsApplicationId == student.SimsApplicationId && ExportType == ExportType.Application);
            
            foreach (var parentDetail in sortedParents)
            {
                Parent currentParent;
                if (sameStudent == null)
                {
                    var parent = LoadParent(parentDetail);
                    parents.Add(parent);
                }
                else
                {
                    // Reuses the Parent already built for the same contact ID, which avoids a
                    // second EditContact load. A relation without a ContactPerson never matches
                    // and is built fresh.
                    currentParent = sameStudent.Parents.FirstOrDefault(p => parentDetail.ContactPerson != null && p.SimsContactId == parentDetail.ContactPerson.ID);
                    if (currentParent == null)
                    {
                        var parent = LoadParent(parentDetail);
                        parents.Add(parent);
                    }
                    else
                    {
                        parents.Add(currentParent);
                    }
                }
            }
            
            student.Parents = parents;
        }

        /// <summary>
        /// Relation flags are copied first, so a relation without a ContactPerson still yields a
        /// Parent with only those values. Otherwise the contact's names are set and its full record
        /// is loaded through EditContact; if that load gives no contact, the parent is returned
        /// without the detail below.
        /// </summary>
        protected Parent LoadParent(IContactRelation parentDetail)
        {
            var parent = new Parent
            {
                Correspondence = parentDetail.Correspondence,
                PupilReport = parentDetail.PupilReport,
                LegalParentalResponsibility = parentDetail.ParentalResponsibility,
                CourtOrder = parentDetail.LegalOrder,
                Relationship = parentDetail.RelationType?.Description,
                InTouchCommunication = parentDetail.ElectronicCommunicationAttribute?.Value,
                SameAddress = false
            };

            // With HomeAddressId null or 0, SameAddress stays false even if the contact's home
            // address would match.
            if (HomeAddressId.HasValue && HomeAddressId > 0)
            {
                parent.SameAddress = parentDetail.ContactPerson?.CurrentHomeAddressId == HomeAddressId;
            }

            // A priority of zero or less leaves Parent.Priority at its default.
            if (parentDetail.Priority > 0)
            {
                parent.Priority = parentDetail.Priority;
            }

            parent.PrioritySource = parentDetail.ContactPrioritySource?.Description;
            if (parentDetail.ContactPerson == null) return parent;

            var contact = parentDetail.ContactPerson;
            parent.SimsContactId = contact.ID;
            parent.Forename = contact.Forename;
            parent.Surname = contact.Surname;
            parent.Title = contact.Title?.Description;
            parent.Gender = contact.Gender?.Description;
            parent.MiddleName = contact.MiddleName;

            var editContactProcess = new EditContact();
            editContactProcess.Populate(new SIMS.Entities.Person(contact.ID));
            if (editContactProcess.Contact == null) return parent;
            var contactData = editContactProcess.Contact;

            parent.SimsContact = contactData;
            parent.Occupation = contactData.Occupation?.Description;
            parent.JobTitle = contactData.JobTitle;
            parent.PlaceOfWork = contactData.WorkPlace;
            parent.NiNumber = contactData.NINumber;
            parent.TranslatorRequired = contactData.Translator;
            // DateTime.MinValue means no birth date is recorded, so Birthday keeps its default.
            if (contactData.DateOfBirth != DateTime.MinValue)
            {
                parent.Birthday = contactData.DateOfBirth;
            }

            parent.FirstLanguage = contactData.FirstLanguage?.Description;

            // GetParentTelephone creates the Telephones list before LoadTelephone appends to it.
            GetParentEmail(contactData, parent);
            GetParentAddress(contactData, parent);
            GetParentTelephone(contactData, parent);
            GetParentPhoto(contactData, parent);
            GetParentUdfs(contactData, parent);

            return parent;
        }

        /// <summary>
        /// Returns with Udfs unset unless ContactUDF is among the sync fields. The values are
        /// sorted by FieldID and kept only when their root entity type is the person type and their
        /// sole sub-entity type is contact.
        /// </summary>
        private void GetParentUdfs(Contact contactData, Parent parent)
        {
            if (SyncFields.All(x => x.Code != global::Common.Helpers.SyncFieldsHelpers.Field.ContactUDF)) return;

            parent.Udfs = new List<SimsUdf>();
            var sortedUdfs = contactData.UDFValues.Cast<UDFValue>().OrderBy(u => u.FieldID).ToList();
            var onlyUltimateUdfs = new List<UDFValue>();

            foreach (var value in sortedUdfs)
            {
                if (value.Field.RootEntityType.RootEntityTypeID != UdfProcess.RootPersonType.RootEntityTypeID) continue;
                var subEntityTypes = value.Field.FieldSubEntityTypes.Cast<UDFFieldSubEntityType>().ToList();
                // Fields linked to more than one sub-entity type are skipped, so only contact-only
                // fields are exported.
                if (subEntityTypes.Count != 1) continue;
                if (subEntityTypes.Any(u => u.SubEntityType.SubEntityTypeID != UdfProcess.SubContactType.SubEntityTypeID)) continue;
                onlyUltimateUdfs.Add(value);
            }

            foreach (var value in onlyUltimateUdfs)
            {
                var udf = new SimsUdf
                {
                    SimsUdfId = value.FieldID.ToString(),
                    Value = GetUdfValue(value)
                };
                parent.Udfs.Add(udf);
            }
        }

        /// <summary>
        /// A missing photo leaves Photo unset. If the cast to Bitmap fails, the error is logged and
        /// Photo stays unset instead of stopping the load.
        /// </summary>
        private void GetParentPhoto(Contact contactData, Parent parent)
        {
            if (contactData.Photo == null)
                return;
            try
            {
                parent.Photo = (Bitmap)contactData.Photo;
            }
            catch (Exception e)
            {
                Log.Debug("Cannot get contact photo", LogLevel.Error, e);
            }
        }

        private void GetParentTelephone(Contact contactData, Parent parent)
        {
            parent.Telephones = new List<SimsTelephone>();
            // Phones is read as a ListAttribute whose entries are cast to Telephone before being
            // converted.
            var telephones = ((ListAttribute) contactData.Phones).Value.Cast<Telephone>().ToList();
            LoadTelephone(telephones, parent);
        }

        /// <summary>
        /// Email holds the single address chosen by LoadEmail's preference order, while Emails
        /// keeps every address in its original order.
        /// </summary>
        private void GetParentEmail(Contact contactData, Parent parent)
        {
            var emails = ((ListAttribute) contactData.Emails).Value.Cast<EMail>().ToList();
            parent.Email = LoadEmail(emails);

            parent.Emails = new List<SimsEmail>();
            foreach (var simsEmail in emails)
            {
                var email = new SimsEmail()
                {
                    Address = simsEmail.Address,
                    Location = simsEmail.Location?.Description,
                    Main = simsEmail.Main?.Code == "T",
                    Primary = simsEmail.Primary?.Code == "T",
                    Notes = simsEmail.Notes,
                };
                parent.Emails.Add(email);
            }
        }

        private void GetParentAddress(Contact contactData, Parent parent)
        {
            // A contact with no residencies leaves the parent's address fields untouched.
            if (contactData.ContResidencys == null || contactData.ContResidencys.Count <= 0) return;

            var addresses = contactData.ContResidencys.Cast<PersonAddress>().ToList();
            LoadAddress(addresses, parent);
        }

        /// <summary>
        /// Prefers the first address of type "H" and otherwise takes the first one. An empty list
        /// gives null, so FillAddress changes nothing.
        /// </summary>
        protected void LoadAddress(List<PersonAddress> addresses, Person person)
        {
            var address = addresses.FirstOrDefault(x => x.AddressType?.Code == "H") ?? addresses.FirstOrDefault();
            FillAddress(address, person);
        }

        /// <summary>
        /// Same selection as the PersonAddress overload, applied to application residencies.
        /// </summary>
        protected void LoadAddress(List<SIMS.Entities.Admissions.ApplicationResidency> addresses, Person person)
        {
            var address = addresses.FirstOrDefault(x => x.AddressType?.Code == "H") ?? addresses.FirstOrDefault();
            FillAddress(address, person);
        }

        /// <summary>
        /// Returns the UDF value as a string, or null when the attribute is null, the type code is
        /// unknown, or reading it throws. Exceptions are logged as warnings so one bad value does
        /// not stop the export.
        /// </summary>
        protected string GetUdfValue(UDFValue udfValue)
        {
            string value;
            try
            {
                if (udfValue.TypedValueAttribute.IsNull) return null;
                switch (udfValue.FieldTypeCode)
                {
                    case FIELD_CODE_STRING1:
                    case FIELD_CODE_STRINGM:
                        value = ((StringAttribute)udfValue.TypedValueAttribute).Value;
                        break;
                    case FIELD_CODE_INTEGER:
                        value = ((IntegerAttribute)udfValue.TypedValueAttribute).Value.ToString();
                        break;
                    case FIELD_CODE_DOUBLE:
                    case FIELD_CODE_DOUBLE2:
                        // Both double codes use the attribute's own ToString instead of a cast.
                        value = udfValue.TypedValueAttribute.ToString();
                        break;
                    case FIELD_CODE_BOOLEAN:
                        // Lowercased, so booleans export as "true" or "false".
                        value = ((BoolAttribute)udfValue.TypedValueAttribute).Value.ToString().ToLower();
                        break;
                    case FIELD_CODE_LOOKUP1:
                        value = ((EntityAttribute)udfValue.TypedValueAttribute).Value.Description;
                        break;
                    case FIELD_CODE_ASPECT:
                        value = ((StringAttribute)udfValue.TypedValueAttribute).Value;
                        break;
                    case FIELD_CODE_DATE:
                        // Two-digit day and month with a four-digit year, separated by slashes.
                        value = ((DateAttribute)udfValue.TypedValueAttribute).Value.ToString("dd/MM/yyyy");
                        break;
                    default:
                        value = null;
                        break;
                }
            }
            catch (Exception e)
            {
                Log.Debug("Cannot get UDF value", e, LogLevel.Warning);
                value = null;
            }
            return value;
        }
    }
}
