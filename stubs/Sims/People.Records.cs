// Stand-in for the school MIS client library (SIMS .net); see README.md, "Stand-ins".
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SIMS.Entities.Admissions;
using SIMS.Entities.DinnerMoney;
using SIMS.Processes;

namespace SIMS.Entities
{
  public enum StatusEnum { Current, Active, Inactive }
  public enum NationalityStatus { Current, New }
  public enum MedicalEventStatus { New, Existing, Current }
  public enum MedicalConditionStatus { Active, Inactive }
  public enum SchoolHistoryStatus { New, Saved }
  public enum enumEntityState { Unchanged, Added, Deleted }

  /// <summary>
  /// An assessment of a person's proficiency in English (the english_proficiency table).
  /// </summary>
  public partial class StudentProficiencyInEnglish
  {
    internal int ID { get; set; } = -1;
    public DateTime DateOfAssessment { get; set; }
    public EntityAttribute<EnglishProficiency> ProficiencyAttribute { get; } = new EntityAttribute<EnglishProficiency>();
  }

  /// <summary>
  /// A level of proficiency in English; Value is its code.
  /// </summary>
  public partial class EnglishProficiency : AbstractDataLookup
  {
    public string Value
    {
      get { return Code; }
    }
  }

  /// <summary>
  /// A nationality and passport of a student.
  /// </summary>
  public partial class StudentNationality
  {
    public StudentNationality( int personId )
    {
      PersonID = personId;
    }

    public int PersonID { get; }
    public int NationalityID { get; set; } = -1;
    public NationalityStatus Status { get; set; }
    public Nationality Nationality { get; set; }
    public string PassportNumber { get; set; }
    public string NameOnPassport { get; set; }
    public string VisaNumber { get; set; }
    public DateTimeAttribute IssueDateAttribute { get; } = new DateTimeAttribute { Name = "Passport Issue Date" };
    public DateTimeAttribute ExpiryDateAttribute { get; } = new DateTimeAttribute { Name = "Passport Expiry Date" };
    public DateTimeAttribute VisaExpiryDateAttribute { get; } = new DateTimeAttribute { Name = "Visa Expiry Date" };
    public DateTime IssueDate { get { return IssueDateAttribute.Value; } set { IssueDateAttribute.Value = value; } }
    public DateTime ExpiryDate { get { return ExpiryDateAttribute.Value; } set { ExpiryDateAttribute.Value = value; } }
    public DateTime VisaExpiryDate { get { return VisaExpiryDateAttribute.Value; } set { VisaExpiryDateAttribute.Value = value; } }
  }

  /// <summary>
  /// A medical event of a student.
  /// </summary>
  public partial class StudentMedicalEvent
  {
    public int PerMedicalEventId { get; set; } = -1;
    public MedicalEventStatus Status { get; set; }
    public MedicalEvent EventDescription { get; set; }
    public MedicalEventType EventTypeDescription { get; set; }
    public DateTimeAttribute EventDateAttribute { get; } = new DateTimeAttribute { Name = "Event Date" };
    public DateTimeAttribute EventFollowUpAttribute { get; } = new DateTimeAttribute { Name = "Follow Up Date" };
    public DateTime EventDate { get { return EventDateAttribute.Value; } set { EventDateAttribute.Value = value; } }
    public DateTime EventFollowUp { get { return EventFollowUpAttribute.Value; } set { EventFollowUpAttribute.Value = value; } }
  }

  /// <summary>
  /// A medical condition of a student, with its documents.
  /// </summary>
  public partial class StudentMedicalCondition : IDocumentLinkedEntity
  {
    public int PersonId { get; set; }
    public MedicalCondition ConditionDescription { get; set; }
    public MedicalConditionStatus Status { get; set; }
    public DateTimeAttribute InformationReceivedOnAttribute { get; } = new DateTimeAttribute { Name = "Information Received On" };

    public DateTime InformationReceivedOn
    {
      get { return InformationReceivedOnAttribute.Value; }
      set { InformationReceivedOnAttribute.Value = value; }
    }
    public EntityCollection<Document> Documents { get; } = new EntityCollection<Document>();

    public Document CreateNewDocument()
    {
      return new Document { State = DocumentState.NewLow };
    }
  }

  /// <summary>
  /// A disability of a student or applicant.
  /// </summary>
  public partial class StudentDisability
  {
    public StudentDisability( int personId )
    {
      PersonID = personId;
    }

    public int PersonID { get; }
    public StatusEnum Status { get; set; }
    public EntityAttribute StudentDisabilityTypeAttribute { get; } = new EntityAttribute();
    public StringAttribute CommentAttribute { get; } = new StringAttribute { Name = "Comment" };

    public IIDCodeDescriptionEntity StudentDisabilityType
    {
      get { return StudentDisabilityTypeAttribute.Value; }
    }
  }

  /// <summary>
  /// A school an applicant attended before.
  /// </summary>
  public partial class SchoolHistory
  {
  }

  /// <summary>
  /// A school a student attended before.
  /// </summary>
  public partial class StudentSchoolHistory
  {
    public StudentSchoolHistory( int personId )
    {
      PersonID = personId;
    }

    public int PersonID { get; }
    public School School { get; set; }
    public SchoolHistoryStatus Status { get; set; }
    public EntityAttribute<LeavingReason> LeavingReasonAttribute { get; } = new EntityAttribute<LeavingReason>();
    public EntityAttribute<DFESEnrolmentStatus> RollModeAttribute { get; } = new EntityAttribute<DFESEnrolmentStatus>();
    public DateTimeAttribute DOAAttribute { get; } = new DateTimeAttribute { Name = "Date of Arrival" };
    public DateTimeAttribute DOLAttribute { get; } = new DateTimeAttribute { Name = "Date of Leaving" };
    public DateTime DOA { get { return DOAAttribute.Value; } set { DOAAttribute.Value = value; } }
    public DateTime DOL { get { return DOLAttribute.Value; } set { DOLAttribute.Value = value; } }
  }

  /// <summary>
  /// A sibling of a student or applicant: a student or applicant who shares a contact with
  /// parental responsibility.
  /// </summary>
  public partial class FamilyLink
  {
    public IntegerAttribute SiblingIdAttribute { get; } = new IntegerAttribute();

    /// <summary>
    /// "Surname, Forename".
    /// </summary>
    public string SiblingName { get; set; }
    public Gender SiblingGender { get; set; }
  }

  /// <summary>
  /// A period in care.
  /// </summary>
  public partial class InCareMembership
  {
    public int BaseGroupID { get; set; }
    public BaseGroup MemBaseGroup { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
  }

  /// <summary>
  /// A group given by its code and description, such as a care authority.
  /// </summary>
  public partial class BaseGroup
  {
    public StringAttribute GroupCodeAttribute { get; } = new StringAttribute();
    public string Description { get; set; }
  }

  /// <summary>
  /// A list of entities given in an initializer.
  /// </summary>
  public partial class AbstractCollection : EntityCollection
  {
  }

  /// <summary>
  /// A period as a young carer.
  /// </summary>
  public partial class StudentYoungCarer
  {
    public StudentYoungCarer( int personId, InformationDomainEnum domain )
    {
      PersonID = personId;
    }

    public int PersonID { get; }
    public StatusEnum Status { get; set; }
    public StringAttribute CommentAttribute { get; } = new StringAttribute { Name = "Comment" };
    public DateTimeAttribute StartDateAttribute { get; } = new DateTimeAttribute { Name = "Start Date" };
    public DateTimeAttribute EndDateAttribute { get; } = new DateTimeAttribute { Name = "End Date" };
    public DateTime StartDate { get { return StartDateAttribute.Value; } set { StartDateAttribute.Value = value; } }
    public DateTime EndDate { get { return EndDateAttribute.Value; } set { EndDateAttribute.Value = value; } }
  }

  /// <summary>
  /// A period in the care of an authority.
  /// </summary>
  public partial class CareRecord
  {
    public LEACareAuthority CareAuthority { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public enumEntityState EntityState { get; set; }
  }

  /// <summary>
  /// The dates and details shared by the free school meal records.
  /// </summary>
  public partial class StudentFreeMeal
  {
    public int PersonID
    {
      get { return Student.ID; }
    }

    public int BaseGroupID { get; set; }
    public int BaseGroupTypeID { get; set; }
    public EntityAttribute<Country> CountryAttribute { get; } = new EntityAttribute<Country>();
    public StringAttribute NotesAttribute { get; } = new StringAttribute { Name = "Notes" };
    public DateTimeAttribute StartDateAttribute { get; } = new DateTimeAttribute { Name = "Start Date", Required = true };
    public DateTimeAttribute EndDateAttribute { get; } = new DateTimeAttribute { Name = "End Date" };
    public DateTime StartDate { get { return StartDateAttribute.Value; } set { StartDateAttribute.Value = value; } }
    public DateTime EndDate { get { return EndDateAttribute.Value; } set { EndDateAttribute.Value = value; } }
  }

  /// <summary>
  /// The cultural details of a student.
  /// </summary>
  public partial class StudentCulturalDetails
  {
    public Nationality CountryOfBirth { get; set; }
    public NationalIdentity NationalIdentity { get; set; }
    public SpeakWelsh SpeakWelsh { get; set; }
    public WalesHomeWelsh WalesHomeWelsh { get; set; }
    public WalesParentsWelsh WalesParentsWelsh { get; set; }
    public WalesSiblingsWelsh WalesSiblingsWelsh { get; set; }
    public WalesTaughtWelsh WalesTaughtWelsh { get; set; }
    public WalesWelshDataSource WalesWelshDataSource { get; set; }
    public ListAttribute ProficiencyInEnglishDetailsCollection { get; } = new ListAttribute( new EntityCollection<StudentProficiencyInEnglish>() );
  }

  /// <summary>
  /// A student's dietary needs and paramedical supports.
  /// </summary>
  public partial class StudentMedicalDetails
  {
    public DietaryNeeds DietaryNeeds { get; set; } = new DietaryNeeds();
    public ParamedicalSupports ParamedicalSupports { get; set; } = new ParamedicalSupports();
  }

  /// <summary>
  /// A student's further details: free meals, care, travel, disabilities and young carer periods.
  /// </summary>
  public partial class StudentAdditionalInformation
  {
    public StudentMembershipCollection FreeMealDetails { get; } = new StudentMembershipCollection();
    public EntityCollection<InCareMembership> InCareDetails { get; } = new EntityCollection<InCareMembership>();
    public EntityCollection<StudentDisability> StudentDisabilities { get; } = new EntityCollection<StudentDisability>();
    public EntityCollection<StudentYoungCarer> StudentYoungCarers { get; } = new EntityCollection<StudentYoungCarer>();
    public Travels TravelModes { get; set; } = new Travels();
    public Route Route { get; set; }
    public EntityAttribute ServiceChildrenEducationIndicatorsAttribute { get; } = new EntityAttribute();
  }

  public partial class Student : IDocumentLinkedEntity
  {
    public EntityCollection<Document> Documents { get; } = new EntityCollection<Document>();

    public Document CreateNewDocument()
    {
      return new Document { State = DocumentState.NewLow };
    }

    public StudentCulturalDetails CulturalDetails { get; } = new StudentCulturalDetails();
    public StudentMedicalDetails MedicalDetails { get; } = new StudentMedicalDetails();
    public StudentAdditionalInformation AdditionalInformation { get; } = new StudentAdditionalInformation();
    public ListAttribute StudentNationalitys { get; } = new ListAttribute( new EntityCollection<StudentNationality>() );
    public ListAttribute MedicalEvents { get; } = new ListAttribute( new EntityCollection<StudentMedicalEvent>() );
    public ListAttribute MedicalConditions { get; } = new ListAttribute( new EntityCollection<StudentMedicalCondition>() );
    public ListAttribute MealPatterns { get; } = new ListAttribute( new EntityCollection<StudentMealPattern>() );
    public ListAttribute SchoolHistories { get; } = new ListAttribute( new EntityCollection<StudentSchoolHistory>() );
    public ListAttribute MedicalPractises { get; } = new ListAttribute( new EntityCollection<AgencyLinkedStudent>() );
    public ListAttribute FamilyLinks { get; } = new ListAttribute( new EntityCollection<FamilyLink>() );
    public EntityCollection<UDFValue> UDFValues { get; } = new EntityCollection<UDFValue>();
    public ParentalConsents ParentalConsents { get; set; } = new ParentalConsents();
    public BoolAttribute EmergencyConsentAttribute { get; } = new BoolAttribute();
    public BoolAttribute MailingPointAttribute { get; } = new BoolAttribute();
    public EntityAttribute EthnicityAttribute { get; } = new EntityAttribute();
    public EntityAttribute EthnicDatasourceAttribute { get; } = new EntityAttribute();
    public EntityAttribute ReligionAttribute { get; } = new EntityAttribute();
    public EntityAttribute HomeLanguageAttribute { get; } = new EntityAttribute();
    public EntityAttribute DFESMotherTongueAttribute { get; } = new EntityAttribute();
    public EntityAttribute LanguageSourceAttribute { get; } = new EntityAttribute();
    public EntityAttribute DFESEalAttribute { get; } = new EntityAttribute();
    public EntityAttribute<AbstractCollection> MealsAttribute { get; } = new EntityAttribute<AbstractCollection>();
    public EntityAttribute TravellerStatusAttribute { get; } = new EntityAttribute();
    public EntityAttribute TravellerStatusSourceAttribute { get; } = new EntityAttribute();

    private DocumentFolder medicalNotes;

    public DocumentFolder MedicalNotes
    {
      get { return medicalNotes ??= new DocumentFolder( "MedicalNotes", () => ID ); }
    }

    // Each Set* records, from the start date, the value its attribute holds.
    public void SetEthnicity( DateTimeAttribute start, DateTimeAttribute end ) { }
    public void SetEthnicSource( DateTimeAttribute start, DateTimeAttribute end ) { }
    public void SetReligion( DateTimeAttribute start, DateTimeAttribute end ) { }
    public void SetLanguage( DateTimeAttribute start, DateTimeAttribute end ) { }
    public void SetMotherTongue( DateTimeAttribute start, DateTimeAttribute end ) { }
    public void SetLanguageSource( DateTimeAttribute start, DateTimeAttribute end ) { }
    public void SetEngAsAditionalLanguage( DateTimeAttribute start, DateTimeAttribute end ) { }
  }

  public partial class Person
  {
    public StringAttribute NHSNumberAttribute { get; } = new StringAttribute { Name = "NHS Number", MaxLength = 10 };

    public string NHSNumber
    {
      get { return NHSNumberAttribute.Value; }
      set { NHSNumberAttribute.Value = value; }
    }
  }
}

namespace SIMS.Entities.DinnerMoney
{
  /// <summary>
  /// A student's meal types, day by day, for a period.
  /// </summary>
  public partial class StudentMealPattern
  {
    public int DateRangeID { get; set; } = -1;
    public StatusEnum Status { get; set; }
    public StudentMealType MondayMealType { get; set; }
    public StudentMealType TuesdayMealType { get; set; }
    public StudentMealType WednesdayMealType { get; set; }
    public StudentMealType ThursdayMealType { get; set; }
    public StudentMealType FridayMealType { get; set; }
    public DateTimeAttribute StartDateAttribute { get; } = new DateTimeAttribute { Name = "Start Date", Required = true };
    public DateTimeAttribute EndDateAttribute { get; } = new DateTimeAttribute { Name = "End Date" };
    public DateTime StartDate { get { return StartDateAttribute.Value; } set { StartDateAttribute.Value = value; } }
    public DateTime EndDate { get { return EndDateAttribute.Value; } set { EndDateAttribute.Value = value; } }
  }
}

namespace SIMS.Entities.Admissions
{
  /// <summary>
  /// A nationality and passport of an applicant.
  /// </summary>
  public partial class ApplicationNationality
  {
    public int ID { get; set; } = -1;
    public Nationality IssuingNation { get; set; }
    public string PassportNumber { get; set; }
    public string NameOnPassport { get; set; }
    public string VisaNumber { get; set; }
    public DateTimeAttribute PassportIssueDateAttribute { get; } = new DateTimeAttribute { Name = "Passport Issue Date" };
    public DateTimeAttribute PassportExpiryDateAttribute { get; } = new DateTimeAttribute { Name = "Passport Expiry Date" };
    public DateTimeAttribute VisaExpiryDateAttribute { get; } = new DateTimeAttribute { Name = "Visa Expiry Date" };
    public DateTime PassportIssueDate { get { return PassportIssueDateAttribute.Value; } set { PassportIssueDateAttribute.Value = value; } }
    public DateTime PassportExpiryDate { get { return PassportExpiryDateAttribute.Value; } set { PassportExpiryDateAttribute.Value = value; } }
    public DateTime VisaExpiryDate { get { return VisaExpiryDateAttribute.Value; } set { VisaExpiryDateAttribute.Value = value; } }
  }

  /// <summary>
  /// A medical event of an applicant.
  /// </summary>
  public partial class ApplicationMedicalEvent
  {
    public ApplicationMedicalEvent( int applicationId )
    {
      ApplicationID = applicationId;
    }

    public int ApplicationID { get; }
    public int ID { get; set; } = -1;
    public MedicalEvent Event { get; set; }
    public MedicalEventType EventTypeDescription { get; set; }
    public DateTimeAttribute EventDateAttribute { get; } = new DateTimeAttribute { Name = "Event Date" };
    public DateTimeAttribute FollowUpDateAttribute { get; } = new DateTimeAttribute { Name = "Follow Up Date" };
    public DateTime EventDate { get { return EventDateAttribute.Value; } set { EventDateAttribute.Value = value; } }
    public DateTime FollowUpDate { get { return FollowUpDateAttribute.Value; } set { FollowUpDateAttribute.Value = value; } }
  }

  /// <summary>
  /// A medical condition of an applicant, with its documents.
  /// </summary>
  public partial class ApplicationMedicalCondition : IDocumentLinkedEntity
  {
    public ApplicationMedicalCondition( int applicationId )
    {
      ApplicationID = applicationId;
    }

    public int ApplicationID { get; }

    public MedicalCondition Condition { get; set; }
    public DateTime InformationReceivedOn { get; set; }
    public EntityCollection<Document> Documents { get; } = new EntityCollection<Document>();

    public Document CreateNewDocument()
    {
      return new Document { State = DocumentState.NewLow };
    }
  }

  /// <summary>
  /// A period of free school meal eligibility of an applicant.
  /// </summary>
  public partial class ApplicationFreeSchoolMeal
  {
    public int BaseGroupID { get; set; }
    public int BaseGroupTypeID { get; set; }
    public enumEntityState State { get; set; } = enumEntityState.Added;
    public EntityAttribute<Country> CountryAttribute { get; } = new EntityAttribute<Country>();
    public StringAttribute NotesAttribute { get; } = new StringAttribute { Name = "Notes" };
    public DateTimeAttribute StartDateAttribute { get; } = new DateTimeAttribute { Name = "Start Date", Required = true };
    public DateTimeAttribute EndDateAttribute { get; } = new DateTimeAttribute { Name = "End Date" };
    public DateTime StartDate { get { return StartDateAttribute.Value; } set { StartDateAttribute.Value = value; } }
    public DateTime EndDate { get { return EndDateAttribute.Value; } set { EndDateAttribute.Value = value; } }
  }

  public partial class Application
  {
    public string WithdrawalReason { get; set; }
    public string DestinationSchool { get; set; }
    public StudentMealType SundayMealType { get; set; }
    public StudentMealType MondayMealType { get; set; }
    public StudentMealType TuesdayMealType { get; set; }
    public StudentMealType WednesdayMealType { get; set; }
    public StudentMealType ThursdayMealType { get; set; }
    public StudentMealType FridayMealType { get; set; }
    public StudentMealType SaturdayMealType { get; set; }
    public bool IsTier4 { get; set; }
  }

  public partial class DetailedApplication : IDocumentLinkedEntity
  {
    public StringAttribute ULNAttribute { get; } = new StringAttribute { Name = "ULN", MaxLength = 10 };

    public string ULN
    {
      get { return ULNAttribute.Value; }
      set { ULNAttribute.Value = value; }
    }

    public ListAttribute ProficiencyInEnglishDetailsCollection { get; } = new ListAttribute( new EntityCollection<StudentProficiencyInEnglish>() );
    public ListAttribute ApplicationNationalities { get; } = new ListAttribute( new EntityCollection<ApplicationNationality>() );
    public ListAttribute MedicalEvents { get; } = new ListAttribute( new EntityCollection<ApplicationMedicalEvent>() );
    public ListAttribute MedicalConditions { get; } = new ListAttribute( new EntityCollection<ApplicationMedicalCondition>() );
    public ListAttribute ApplicantDisabilities { get; } = new ListAttribute( new EntityCollection<StudentDisability>() );
    public ListAttribute SchoolHistory { get; } = new ListAttribute( new EntityCollection<SchoolHistory>() );
    public ListAttribute MedicalPractices { get; } = new ListAttribute( new EntityCollection<AgencyLinkedStudent>() );
    public ListAttribute FamilyLinks { get; } = new ListAttribute( new EntityCollection<FamilyLink>() );
    public EntityCollection<CareRecord> CareRecords { get; } = new EntityCollection<CareRecord>();
    public ApplicationFreeSchoolMeals ApplicantFreeSchoolMeals { get; } = new ApplicationFreeSchoolMeals();
    public EntityCollection<UDFValue> UDFValues { get; } = new EntityCollection<UDFValue>();
    public EntityCollection<UDFValue> AcademicPersonUDFValues { get; } = new EntityCollection<UDFValue>();
    public EntityCollection<Document> Documents { get; } = new EntityCollection<Document>();
    public DietaryNeeds DietaryNeeds { get; set; } = new DietaryNeeds();
    public ParamedicalSupports ParamedicalSupports { get; set; } = new ParamedicalSupports();
    public ParentalConsents ParentalConsents { get; set; } = new ParentalConsents();
    public BoolAttribute EmergencyConsentAttribute { get; } = new BoolAttribute();
    public BoolAttribute MailingPointAttribute { get; } = new BoolAttribute();
    public EntityAttribute EthnicityAttribute { get; } = new EntityAttribute();
    public EntityAttribute EthnicDatasourceAttribute { get; } = new EntityAttribute();
    public EntityAttribute ReligionAttribute { get; } = new EntityAttribute();
    public EntityAttribute HomeLanguageAttribute { get; } = new EntityAttribute();
    public EntityAttribute DFESMotherTongueAttribute { get; } = new EntityAttribute();
    public EntityAttribute ServiceChildrenEducationIndicatorAttribute { get; } = new EntityAttribute();
    public StringAttribute CountryOfBirthNameAttribute { get; } = new StringAttribute();
    public EntityAttribute TravellerStatusAttribute { get; } = new EntityAttribute();
    public EntityAttribute TravellerStatusSourceAttribute { get; } = new EntityAttribute();
    public Nationality CountryOfBirth { get; set; }
    public Boarder BoarderStatus { get; set; }
    public DFESEal EnglishAdditionalLanguage { get; set; }
    public DFESEnrolmentStatus EnrollmentMode { get; set; }
    public LanguageSource LanguageSource { get; set; }
    public Meal Meal { get; set; }
    public Travel ModeOfTravel { get; set; }
    public Route Route { get; set; }
    public NationalIdentity NationalIdentity { get; set; }
    public SpeakWelsh SpeakWelsh { get; set; }
    public WalesHomeWelsh SpeakWelshHome { get; set; }
    public WalesParentsWelsh SpeakWelshParents { get; set; }
    public WalesSiblingsWelsh SpeakWelshSiblings { get; set; }
    public WalesTaughtWelsh TaughtWelshSchool { get; set; }
    public WalesWelshDataSource WelshDataSource { get; set; }

    private DocumentFolder medicalNotes;

    public DocumentFolder MedicalNotes
    {
      get { return medicalNotes ??= new DocumentFolder( "MedicalNotes", () => PersonID ); }
    }

    public Document CreateNewDocument()
    {
      return new Document { State = DocumentState.NewLow };
    }
  }
}
