/*
 * Data contracts for import and group-assignment analytics, all mapped to snake_case JSON keys
 * through Newtonsoft attributes. Three AnalyticData subclasses pair a total_api_count with their
 * own message-category wrapper, and each wrapper holds AnalyticMessageType entries, which in turn
 * hold five integer error counters. AnalyticImportApplicationItem carries per-stage counts for the
 * application import, and AnalyticApplicationMessageCategory lists one category per application
 * field or operation. AnalyticResponse is a lone success flag. Properties absent from the JSON
 * stay at their defaults: null for nested objects, zero for counts, false for the flag.
 */
using Newtonsoft.Json;

namespace GalroLin.Models.App;

/// <summary>
/// Class-import analytics; its category wrapper exposes only import_class, so counts filed under
/// any other category key in the JSON are dropped under default Newtonsoft settings.
/// </summary>
public class AnalyticImportClassData : AnalyticData
{
    [JsonProperty("total_api_count")]
    public int TotalApiCount { get; set; }

    [JsonProperty("message_category")]
    public AnalyticClassMessageCategory MessageCategory { get; set; }
}

/// <summary>
/// Shaped like the class-import data, but its wrapper is keyed add_students_to_groups;
/// AddStudentsToGroupsServerFile carries it as its data.
/// </summary>
public class AnalyticAddStudentsToGroupsData : AnalyticData
{
    [JsonProperty("total_api_count")]
    public int TotalApiCount { get; set; }

    [JsonProperty("message_category")]
    public AnalyticAddStudentsToGroupsMessageCategory MessageCategory { get; set; }
}

/// <summary>
/// Transition-data import analytics with the same layout as the two classes above, its category
/// wrapper keyed import_transition_data.
/// </summary>
public class AnalyticImportTransitionData : AnalyticData
{
    [JsonProperty("total_api_count")]
    public int TotalApiCount { get; set; }

    [JsonProperty("message_category")]
    public AnalyticTransitionDataMessageCategory MessageCategory { get; set; }
}

/// <summary>
/// Counts for one stage of an application import. Each field is filled independently from the JSON,
/// so nothing here ties TotalSynced to the sum of success and fail counts; a consumer needing them
/// to agree must check it.
/// </summary>
public class AnalyticImportApplicationItem
{
    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("total_synced")]
    public int TotalSynced { get; set; }

    [JsonProperty("synced_fail_count")]
    public int SyncedFailCount { get; set; }

    [JsonProperty("synced_success_count")]
    public int SyncedSuccessCount { get; set; }

    [JsonProperty("warning_count")]
    public int WarningCount { get; set; }

    [JsonProperty("error_count")]
    public int ErrorCount { get; set; }
}

/// <summary>
/// Single-category wrappers like this one and the next two nest each import's counters under a
/// named key; a missing key leaves the property null.
/// </summary>
public class AnalyticClassMessageCategory
{
    [JsonProperty("import_class")]
    public AnalyticMessageType ImportClass { get; set; }
}

public class AnalyticTransitionDataMessageCategory
{
    [JsonProperty("import_transition_data")]
    public AnalyticMessageType ImportTransitionData { get; set; }
}

public class AnalyticAddStudentsToGroupsMessageCategory
{
    [JsonProperty("add_students_to_groups")]
    public AnalyticMessageType AddStudentsToGroups { get; set; }
}

/// <summary>
/// One AnalyticMessageType per application field or operation, each under its own snake_case key.
/// Every property is a separate reference that the JSON may omit, so code reading counts must check
/// each one for null first.
/// </summary>
public class AnalyticApplicationMessageCategory
{
    [JsonProperty("school_histories")]
    public AnalyticMessageType SchoolHistories { get; set; }

    [JsonProperty("gender")]
    public AnalyticMessageType Gender { get; set; }

    [JsonProperty("admission_group")]
    public AnalyticMessageType AdmissionGroup { get; set; }

    [JsonProperty("intake_group")]
    public AnalyticMessageType IntakeGroup { get; set; }

    [JsonProperty("unique_pupil_number")]
    public AnalyticMessageType UniquePupilNumber { get; set; }

    [JsonProperty("year_taught_in")]
    public AnalyticMessageType YearTaughtIn { get; set; }

    [JsonProperty("telephones")]
    public AnalyticMessageType Telephones { get; set; }

    [JsonProperty("address")]
    public AnalyticMessageType Address { get; set; }

    [JsonProperty("dietary_needs")]
    public AnalyticMessageType DietaryNeeds { get; set; }

    [JsonProperty("proficiency_in_english")]
    public AnalyticMessageType ProficiencyInEnglish { get; set; }

    [JsonProperty("paramedical_supports")]
    public AnalyticMessageType ParamedicalSupports { get; set; }

    [JsonProperty("nhs_number")]
    public AnalyticMessageType NhsNumber { get; set; }

    [JsonProperty("ethnicity")]
    public AnalyticMessageType Ethnicity { get; set; }

    [JsonProperty("meals")]
    public AnalyticMessageType Meals { get; set; }

    [JsonProperty("first_language")]
    public AnalyticMessageType FirstLanguage { get; set; }

    [JsonProperty("home_language")]
    public AnalyticMessageType HomeLanguage { get; set; }

    [JsonProperty("english_additional_language")]
    public AnalyticMessageType EnglishAdditionalLanguage { get; set; }

    [JsonProperty("traveller_status")]
    public AnalyticMessageType TravellerStatus { get; set; }

    [JsonProperty("emergency_consent")]
    public AnalyticMessageType EmergencyConsent { get; set; }

    [JsonProperty("mailing_point")]
    public AnalyticMessageType MailingPoint { get; set; }

    [JsonProperty("religion")]
    public AnalyticMessageType Religion { get; set; }

    [JsonProperty("country_of_birth")]
    public AnalyticMessageType CountryOfBirth { get; set; }

    [JsonProperty("nationality")]
    public AnalyticMessageType Nationality { get; set; }

    [JsonProperty("national_identity")]
    public AnalyticMessageType NationalIdentity { get; set; }

    [JsonProperty("welsh_fields")]
    public AnalyticMessageType WelshFields { get; set; }

    [JsonProperty("application_reference_number")]
    public AnalyticMessageType ApplicationReferenceNumber { get; set; }

    [JsonProperty("mode_of_travel")]
    public AnalyticMessageType ModeOfTravel { get; set; }

    [JsonProperty("disabilities")]
    public AnalyticMessageType Disabilities { get; set; }

    [JsonProperty("medical_events")]
    public AnalyticMessageType MedicalEvents { get; set; }

    [JsonProperty("route")]
    public AnalyticMessageType Route { get; set; }

    [JsonProperty("boarder_status")]
    public AnalyticMessageType BoarderStatus { get; set; }

    [JsonProperty("house_group")]
    public AnalyticMessageType HouseGroup { get; set; }

    [JsonProperty("medical_conditions")]
    public AnalyticMessageType MedicalConditions { get; set; }

    [JsonProperty("parental_consent")]
    public AnalyticMessageType ParentalConsent { get; set; }

    [JsonProperty("free_meals")]
    public AnalyticMessageType FreeMeals { get; set; }

    [JsonProperty("meal_patterns")]
    public AnalyticMessageType MealPatterns { get; set; }

    [JsonProperty("in_care")]
    public AnalyticMessageType InCare { get; set; }

    [JsonProperty("service_children_education")]
    public AnalyticMessageType ServiceChildrenEducation { get; set; }

    [JsonProperty("documents")]
    public AnalyticMessageType Documents { get; set; }

    [JsonProperty("udfs")]
    public AnalyticMessageType Udfs { get; set; }

    [JsonProperty("create_application")]
    public AnalyticMessageType CreateApplication { get; set; }

    [JsonProperty("update_application")]
    public AnalyticMessageType UpdateApplication { get; set; }

    [JsonProperty("update_student")]
    public AnalyticMessageType UpdateStudent { get; set; }

    [JsonProperty("sen_need")]
    public AnalyticMessageType SENNeed { get; set; }

    [JsonProperty("photo")]
    public AnalyticMessageType Photo { get; set; }

    [JsonProperty("medical_practice")]
    public AnalyticMessageType MedicalPractice { get; set; }

    [JsonProperty("medical_agency")]
    public AnalyticMessageType MedicalAgency { get; set; }

    [JsonProperty("title")]
    public AnalyticMessageType Title { get; set; }

    [JsonProperty("relationship")]
    public AnalyticMessageType Relationship { get; set; }

    [JsonProperty("occupation")]
    public AnalyticMessageType Occupation { get; set; }

    [JsonProperty("ni_number")]
    public AnalyticMessageType NiNumber { get; set; }

    [JsonProperty("priority")]
    public AnalyticMessageType Priority { get; set; }

    [JsonProperty("create_contact")]
    public AnalyticMessageType CreateContact { get; set; }

    [JsonProperty("update_contact")]
    public AnalyticMessageType UpdateContact { get; set; }
}

/// <summary>
/// Five error counters for one category, one per failure kind. They are value-type ints, so a kind
/// absent from the JSON reads as zero rather than null; no property holds a total, so the caller
/// must sum them.
/// </summary>
public class AnalyticMessageType
{
    [JsonProperty("validation_error")]
    public int ValidationError { get; set; }

    [JsonProperty("lookup_error")]
    public int LookupError { get; set; }

    [JsonProperty("object_not_found_or_deleted")]
    public int ObjectNotFoundOrDeleted { get; set; }

    [JsonProperty("programming_error")]
    public int ProgrammingError { get; set; }

    [JsonProperty("server_error")]
    public int ServerError { get; set; }
}

/// <summary>
/// Minimal reply holding only a success flag; a body without the success key deserializes as false.
/// </summary>
public class AnalyticResponse
{
    [JsonProperty("success")]
    public bool Success { get; set; }
}
