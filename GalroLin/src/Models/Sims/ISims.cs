/*
 * Declares the data shapes exchanged with a SIMS-side service and used in the app: agencies with
 * flat address fields and telephones, people, contacts, related people, addresses, emails, meal
 * patterns, NC years and birthdays. Classes whose properties carry JsonProperty attributes are
 * read and written through Newtonsoft.Json under snake_case keys, while classes without them take
 * their keys from the C# names or the serializer settings. SimsPerson is the shared record:
 * SimsPeopleRequest sends a list of it, SimsPeopleResponse reads one back under "results", and
 * LinkedStudent extends it with linked students. SimsAgency, SimsMealPattern and SimsPerson derive
 * from BaseModelWithId, and the rest, apart from LinkedStudent, from BaseModel.
 */
using Common.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace GalroLin.Models.Sims
{
    /// <summary>
    /// Both ids are nullable, so a null or missing key in the JSON leaves them null rather than 0;
    /// the address is held as separate flat fields, not as a SimsAddress.
    /// </summary>
    public class SimsAgency : BaseModelWithId
    {
        [JsonProperty("sims_agency_id")]
        public int? SimsAgencyId { get; set; }

        [JsonProperty("sims_address_id")]
        public int? SimsAddressId { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("apartment")]
        public string Apartment { get; set; }

        [JsonProperty("building_name")]
        public string BuildingName { get; set; }

        [JsonProperty("building_number")]
        public string BuildingNumber { get; set; }

        [JsonProperty("street")]
        public string Street { get; set; }

        [JsonProperty("district")]
        public string District { get; set; }

        [JsonProperty("town")]
        public string Town { get; set; }

        [JsonProperty("county")]
        public string County { get; set; }

        [JsonProperty("postcode")]
        public string Postcode { get; set; }

        [JsonProperty("country")]
        public string Country { get; set; }

        /// <summary>
        /// Has no initializer here, so when the key is absent the list stays null and must be
        /// checked before enumerating.
        /// </summary>
        [JsonProperty("telephones")]
        public List<SimsTelephone> Telephones { get; set; }
    }

    /// <summary>
    /// No JsonProperty attributes, so any JSON mapping depends on default naming or serializer
    /// settings; CourtOrder is a string here, whereas SimsRelatedPerson holds it as a bool.
    /// </summary>
    public class SimsAssociatedPerson : BaseModel
    {
        public int PersonId { get; set; }
        public int Priority { get; set; }
        public string Relationship { get; set; }
        public string Forename { get; set; }
        public string Surname { get; set; }
        public string Gender { get; set; }
        public string RegistrationGroup { get; set; }
        public string YearGroup { get; set; }
        public string CourtOrder { get; set; }
    }

    /// <summary>
    /// Holds several name forms side by side; nothing in the class derives one from another, so
    /// each must be filled separately.
    /// </summary>
    public class SimsPeople : BaseModel
    {
        public int PersonId { get; set; }
        public string PupilReference { get; set; }
        public string MiddleName { get; set; }
        public string Surname { get; set; }
        public string Forename { get; set; }
        public string ChosenName { get; set; }
        public string LegalSurname { get; set; }
        public string Addressee { get; set; }
        public string Salutation { get; set; }
        public DateTime? DateOfBirth { get; set; }
        public string Title { get; set; }
        public string TitleCode { get; set; }
        public string GenderCode { get; set; }
        public string Gender { get; set; }
        public string PayerName { get; set; }
    }

    /// <summary>
    /// The SIMS id is read from the key "sims_id", not from a key matching the property name; only
    /// Monday to Friday have meal type fields.
    /// </summary>
    public class SimsMealPattern : BaseModelWithId
    {
        [JsonProperty("sims_id")]
        public int? SimsMealPatternId { get; set; }

        /// <summary>
        /// Both dates are nullable, so a null in the JSON is accepted and kept as null.
        /// </summary>
        [JsonProperty("start_date")]
        public DateTime? StartDate { get; set; }

        [JsonProperty("end_date")]
        public DateTime? EndDate { get; set; }

        [JsonProperty("monday_meal_type")]
        public string MondayMealType { get; set; }

        [JsonProperty("tuesday_meal_type")]
        public string TuesdayMealType { get; set; }

        [JsonProperty("wednesday_meal_type")]
        public string WednesdayMealType { get; set; }

        [JsonProperty("thursday_meal_type")]
        public string ThursdayMealType { get; set; }

        [JsonProperty("friday_meal_type")]
        public string FridayMealType { get; set; }
    }

    /// <summary>
    /// Tied to a person and an application through two non-nullable ints, which are 0 when not set;
    /// Type is free text.
    /// </summary>
    public class SimsAddress : BaseModel
    {
        public int PersonId { get; set; }
        public int ApplicationId { get; set; }
        public string Apartment { get; set; }
        public string HouseName { get; set; }
        public string HouseNumber { get; set; }
        public string Street { get; set; }
        public string District { get; set; }
        public string Town { get; set; }
        public string County { get; set; }
        public string Postcode { get; set; }
        public string Country { get; set; }
        public string Type { get; set; }
    }

    /// <summary>
    /// SimsId and DisplayOrder are non-nullable ints, so with Newtonsoft's default handling a JSON
    /// null for them fails deserialization instead of giving null.
    /// </summary>
    public class SimsNcYear : BaseModel
    {
        [JsonProperty("sims_id")]
        public int SimsId { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("short_name")]
        public string ShortName { get; set; }

        [JsonProperty("display_order")]
        public int DisplayOrder { get; set; }

        [JsonProperty("main_supervisor")]
        public string MainSupervisor { get; set; }
    }

    public class SimsRelatedPerson : BaseModel
    {
        public string UniqueId { get; set; }
        public int PersonId { get; set; }
        public int AssociatedPersonId { get; set; }
        public int ApplicationId { get; set; }
        public string AssociatedPersonForename { get; set; }
        public string AssociatedPersonSurname { get; set; }
        public string Forename { get; set; }
        public string Surname { get; set; }
        public string Title { get; set; }
        public string Gender { get; set; }
        /// <summary>
        /// Nullable, unlike Priority in SimsAssociatedPerson, so an unknown priority can stay null.
        /// </summary>
        public int? Priority { get; set; }
        public bool ParentalResponsibility { get; set; }
        public bool CourtOrder { get; set; }
        public DateTime? DateOfBirth { get; set; }
        public string Address { get; set; }
        public bool IsInternalStudent { get; set; }
        public bool IsContact { get; set; }
        public string Relationship { get; set; }
        public string Year { get; set; }
        public string RegistrationGroup { get; set; }

        /// <summary>
        /// Joins Forename and Surname with a space and trims: a null forename with "Smith" gives "
        /// Smith" before Trim and "Smith" after; both null give an empty string, never null.
        /// </summary>
        public string FullName
        {
            get { return (Forename + " " + Surname).Trim(); }
        }

        /// <summary>
        /// Same joining and trimming as FullName, applied to the associated person's name fields.
        /// </summary>
        public string AssociatedPersonFullName
        {
            get { return (AssociatedPersonForename + " " + AssociatedPersonSurname).Trim(); }
        }
    }

    public class SimsPerson : BaseModelWithId
    {
        [JsonProperty("app_unique_id")]
        public string UniqueId { get; set; }

        /// <summary>
        /// Property names and JSON keys differ here: SimsPersonId is read from "sims_student_id"
        /// and UniqueId from "app_unique_id", so searches by key must use the JSON names.
        /// </summary>
        [JsonProperty("sims_application_id")]
        public int? SimsApplicationId { get; set; }

        [JsonProperty("sims_student_id")]
        public int? SimsPersonId { get; set; }

        [JsonProperty("application_reference_number")]
        public string ApplicationReferenceNumber { get; set; }

        [JsonProperty("unique_pupil_number")]
        public string UniquePupilNumber { get; set; }

        [JsonProperty("sims_admission_number")]
        public string SimsAdmissionNumber { get; set; }

        /// <summary>
        /// Non-nullable, so an absent key leaves false.
        /// </summary>
        [JsonProperty("is_sims_application")]
        public bool IsSimsApplication { get; set; }
    }

    public class SimsPeopleRequest : BaseModel
    {
        /// <summary>
        /// Serializes whole SimsPerson objects under the key "sims_ids", each with all its mapped
        /// fields, not only the ids.
        /// </summary>
        [JsonProperty("sims_ids")]
        public List<SimsPerson> SimsPeople { get; set; }
    }

    public class SimsPeopleResponse : BaseModel
    {
        [JsonProperty("results")]
        public List<SimsPerson> SimsPeople { get; set; }
    }

    public class LinkedStudentResponse : BaseModel
    {
        [JsonProperty("results")]
        public List<LinkedStudent> Results { get; set; }
    }

    /// <summary>
    /// Inherits every SimsPerson key, so each item in LinkedStudentResponse.Results carries the
    /// person's SIMS ids plus its "linked_students" list.
    /// </summary>
    public class LinkedStudent : SimsPerson
    {
        [JsonProperty("linked_students")]
        public List<App.Student> LinkedStudents { get; set; }
    }

    public class SimsContact : BaseModel
    {
        public string Forename { get; set; }
        public string Surname { get; set; }
        public string Title { get; set; }
        public DateTime? DateOfBirth { get; set; }
        public string MainAddress { get; set; }
        public int PersonId { get; set; }
        /// <summary>
        /// Holds a System.Drawing Bitmap, whereas SimsPersonPhoto uses a WPF BitmapImage; no
        /// conversion between the two is done here.
        /// </summary>
        public System.Drawing.Bitmap Photo { get; set; }
    }

    public class SimsEmail : BaseModel
    {
        /// <summary>
        /// PersonId and ApplicationId are JsonIgnore, so they are neither written nor read as JSON
        /// and must be set in code after deserialization.
        /// </summary>
        [JsonIgnore]
        public int PersonId { get; set; }

        [JsonIgnore]
        public int ApplicationId { get; set; }

        [JsonProperty("address")]
        public string Address { get; set; }

        [JsonProperty("location")]
        public string Location { get; set; }

        /// <summary>
        /// Main and Primary are nullable, so null stays distinct from false.
        /// </summary>
        [JsonProperty("main")]
        public bool? Main { get; set; }

        [JsonProperty("primary")]
        public bool? Primary { get; set; }

        [JsonProperty("notes")]
        public string Notes { get; set; }
    }

    public class SimsStudentBirthday : BaseModel
    {
        public int PersonId { get; set; }
        /// <summary>
        /// Non-nullable: an unset value is DateTime.MinValue, not null.
        /// </summary>
        public DateTime DateOfBirth { get; set; }
    }
}
