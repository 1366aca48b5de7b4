// Stand-in for the school MIS client library (SIMS .net); see README.md, "Stand-ins".
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SIMS.Entities;
using SIMS.Entities.Admissions;
using SIMS.Processes;

namespace SIMS.Entities.Admissions
{
  public partial class ApplicationStatus : AbstractDataLookup { }

  /// <summary>
  /// An intake of applications (the intake_group table) and its admission groups.
  /// </summary>
  public partial class IntakeGroup : IIDEntity
  {
    public int ID { get; set; }
    public string Name { get; set; }
    public string AdmissionYear { get; set; }
    public DateTime DateOfAdmission { get; set; }
    public BoolAttribute ActiveAttribute { get; } = new BoolAttribute { Value = true };
    public EntityCollection<AdmissionGroup> AdmissionGroups { get; } = new EntityCollection<AdmissionGroup>();

    public string Description
    {
      get { return Name; }
    }

    public override string ToString()
    {
      return Name;
    }
  }

  /// <summary>
  /// An admission group of an intake (the admission_group table).
  /// </summary>
  public partial class AdmissionGroup : IIDEntity
  {
    public int ID { get; set; }
    public string Name { get; set; }
    public string AdmissionSeason { get; set; }
    public DateTime DateOfAdmission { get; set; }
    public BoolAttribute ActiveAttribute { get; } = new BoolAttribute { Value = true };
    public IntakeGroup IntakeGroup { get; set; }

    public string Description
    {
      get { return Name; }
    }

    public override string ToString()
    {
      return Name;
    }
  }

  /// <summary>
  /// An application's residence at an address.
  /// </summary>
  public partial class ApplicationResidency : PersonAddress
  {
  }

  /// <summary>
  /// The summary of an application: its ID, applicant, groups and status.
  /// </summary>
  public partial class Application : IIDEntity
  {
    public IntegerAttribute IDAttribute { get; } = new IntegerAttribute { Value = -1 };
    public EntityAttribute AppliedIntakeGroupAttribute { get; } = new EntityAttribute { Name = "Intake Group", Required = true };
    public EntityAttribute AppliedAdmissionGroupAttribute { get; } = new EntityAttribute { Name = "Admission Group", Required = true };
    public EntityAttribute StatusAttribute { get; } = new EntityAttribute { Name = "Application Status", Required = true };

    public int ID
    {
      get { return IDAttribute.Value; }
      set { IDAttribute.Value = value; }
    }

    public Person Applicant { get; set; } = new Person();

    public IntakeGroup AppliedIntakeGroup
    {
      get { return AppliedIntakeGroupAttribute.Value as IntakeGroup; }
      set { AppliedIntakeGroupAttribute.Value = value; }
    }

    public AdmissionGroup AppliedAdmissionGroup
    {
      get { return AppliedAdmissionGroupAttribute.Value as AdmissionGroup; }
      set { AppliedAdmissionGroupAttribute.Value = value; }
    }

    public ApplicationStatus Status
    {
      get { return StatusAttribute.Value as ApplicationStatus; }
      set { StatusAttribute.Value = value; }
    }

    /// <summary>
    /// The applicant's e-mails.
    /// </summary>
    public ListAttribute Emails { get; } = new ListAttribute( new EntityCollection<EMail>() );
  }

  /// <summary>
  /// The whole of an application, as MaintainApplication loads and saves it: the application row,
  /// the applicant, residences, telephones, e-mails and contacts.
  /// </summary>
  public partial class DetailedApplication : Application
  {
    public StringAttribute ApplicationReferenceNumberAttribute { get; } = new StringAttribute { Name = "Application Reference Number", MaxLength = 20 };
    public StringAttribute UniquePupilNoAttribute { get; } = new StringAttribute { Name = "UPN", MaxLength = 13 };
    public DateTimeAttribute AdmissionDateAttribute { get; } = new DateTimeAttribute { Name = "Date of Admission", Required = true };

    public int PersonID
    {
      get { return Applicant.ID; }
    }

    public DateTimeAttribute DateOfBirthAttribute
    {
      get { return Applicant.DateOfBirthAttribute; }
    }

    public ObjectAttribute PhotoAttribute
    {
      get { return Applicant.PhotoAttribute; }
    }

    public string ApplicationReferenceNumber
    {
      get { return ApplicationReferenceNumberAttribute.Value; }
      set { ApplicationReferenceNumberAttribute.Value = value; }
    }

    public string UniquePupilNo
    {
      get { return UniquePupilNoAttribute.Value; }
      set { UniquePupilNoAttribute.Value = value; }
    }

    public DateTime AdmissionDate
    {
      get { return AdmissionDateAttribute.Value; }
      set { AdmissionDateAttribute.Value = value; }
    }

    public string Salutation
    {
      get { return Applicant.Salutation; }
      set { Applicant.Salutation = value; }
    }

    public string Addressee
    {
      get { return Applicant.Addressee; }
      set { Applicant.Addressee = value; }
    }

    public NationalCurriculumYear YearTaughtIn { get; set; }
    public YearGroup YearGroup { get; set; }
    public RegistrationGroup RegistrationGroup { get; set; }
    public House House { get; set; }

    public EntityCollection<ApplicationResidency> AddressCollection { get; } = new EntityCollection<ApplicationResidency>();
    public ListAttribute Phones { get; } = new ListAttribute( new EntityCollection<Telephone>() );

    /// <summary>
    /// The applicant's contacts (their relations to the applicant).
    /// </summary>
    public IContactRelations Contacts { get; } = new ContactRelations();

    /// <summary>
    /// Adds the application's faults to errors: its own attributes' and the applicant's.
    /// </summary>
    public void ValidationErrors( ValidationErrors errors )
    {
      AbstractAttribute.Valid( this, errors );
      if( AppliedAdmissionGroup != null && AppliedIntakeGroup != null && AppliedAdmissionGroup.IntakeGroup != null && AppliedAdmissionGroup.IntakeGroup.ID != AppliedIntakeGroup.ID )
        errors.Add( new ValidationError( "Admission Group does not belong to the Intake Group." ) );
    }
  }
}

namespace SIMS.Processes.Admissions
{
  /// <summary>
  /// Creates, loads, validates and saves one application (DetailedApplication).
  /// </summary>
  public partial class MaintainApplication
  {
    /// <summary>
    /// An empty application (whose lookups, such as AllSubjects, the app reads) until one is created
    /// or retrieved; none after a retrieve of an application the MIS does not hold.
    /// </summary>
    public DetailedApplication DetailedApplication { get; private set; } = new DetailedApplication();

    /// <summary>
    /// Starts a new application for the person: an existing one (ID above 0) is loaded with its
    /// residences, telephones, e-mails and contacts; otherwise a new applicant.
    /// </summary>
    public void CreateApplicationFromPerson( Person person )
    {
      DetailedApplication = new DetailedApplication();
      if( person != null && person.ID > 0 )
        loadApplicant( person.ID );
      loadUdfValues();
    }

    /// <summary>
    /// Loads the application with the given ID; throws when there is none.
    /// </summary>
    public void RetrieveApplication( int applicationId )
    {
      DetailedApplication = null;
      DataTable table = PeopleStore.Table( "SELECT * FROM sims.application WHERE application_id = @id", ( "@id", applicationId ) );
      if( table.Rows.Count == 0 )
        throw new InvalidOperationException( $"Application {applicationId} does not exist." );
      DataRow row = table.Rows[0];
      DetailedApplication application = new DetailedApplication { ID = applicationId };
      DetailedApplication = application;
      loadApplicant( (int)row["person_id"] );
      application.ApplicationReferenceNumber = row["reference"] as string;
      application.UniquePupilNo = row["unique_pupil_no"] as string;
      application.Status = AppliactionStatuses.FirstOrDefault( s => s.Description == row["status"] as string );
      application.AppliedIntakeGroup = IntakeGroups.ItemByID( row["intake_group_id"] as int? ?? 0 );
      application.AppliedAdmissionGroup = application.AppliedIntakeGroup?.AdmissionGroups.ItemByID( row["admission_group_id"] as int? ?? 0 );
      application.YearTaughtIn = NCYears.ItemByID( row["year_taught_in_id"] as int? ?? 0 );
      application.YearGroup = YearGroups.ItemByID( row["year_group_id"] as int? ?? 0 );
      application.RegistrationGroup = RegistrationGroups.ItemByID( row["reg_group_id"] as int? ?? 0 );
      application.House = HouseGroups.ItemByID( row["house_id"] as int? ?? 0 );
      if( row["date_of_admission"] is DateTime admission )
        application.AdmissionDate = admission;
      application.AdmissionNumberAttribute.Value = row["admission_number"] as string;
      application.FSMReviewDate = row["fsm_review_date"] as DateTime?;
      loadUdfValues();
    }

    /// <summary>
    /// The values of the fields held on applications and of those held on the applicant.
    /// </summary>
    private void loadUdfValues()
    {
      PeopleStore.LoadUdfValues( DetailedApplication.UDFValues, "APP", "APL", DetailedApplication.ID );
      PeopleStore.LoadUdfValues( DetailedApplication.AcademicPersonUDFValues, "PER", "APL", DetailedApplication.Applicant.ID );
    }

    private void loadApplicant( int personId )
    {
      if( !PeopleStore.LoadPerson( personId, DetailedApplication.Applicant ) )
        throw new InvalidOperationException( $"Person {personId} does not exist." );
      foreach( ApplicationResidency residence in PeopleStore.LoadResidences<ApplicationResidency>( personId ) )
        DetailedApplication.AddressCollection.Add( residence );
      foreach( Telephone telephone in PeopleStore.LoadTelephones( personId ) )
        DetailedApplication.Phones.Value.Add( telephone );
      foreach( EMail email in PeopleStore.LoadEmails( personId ) )
        DetailedApplication.Emails.Value.Add( email );
      foreach( ContactRelation relation in ContactStore.LoadRelations( personId ) )
        DetailedApplication.Contacts.Value.Add( relation );
      foreach( StudentProficiencyInEnglish assessment in PeopleStore.LoadProficiencies( personId ) )
        DetailedApplication.ProficiencyInEnglishDetailsCollection.Add( assessment );
      foreach( FamilyLink link in PeopleStore.LoadFamilyLinks( personId ) )
        DetailedApplication.FamilyLinks.Add( link );
      PeopleStore.LoadRecords( personId, DetailedApplication );
    }

    /// <summary>
    /// Loads the documents of the condition.
    /// </summary>
    public void LoadMedicalConditionDocuments( ApplicationMedicalCondition condition )
    {
      DocumentStore.Load( condition );
    }

    /// <summary>
    /// True when the application and its applicant are valid.
    /// </summary>
    public bool Valid()
    {
      ValidationErrors errors = new ValidationErrors();
      DetailedApplication.ValidationErrors( errors );
      AbstractAttribute.Valid( DetailedApplication.Applicant, errors );
      return errors.Count == 0;
    }

    /// <summary>
    /// Saves the applicant, the application and its residences, telephones and e-mails in one
    /// transaction. False, with the messages in errors (a "message" column), when it fails; with
    /// checkDuplicates, a second application of the applicant in the same intake group fails.
    /// </summary>
    public bool Save( bool checkDuplicates, out DataTable errors )
    {
      errors = new DataTable();
      errors.Columns.Add( "message", typeof( string ) );
      DetailedApplication application = DetailedApplication;
      if( checkDuplicates && PeopleStore.Table( "SELECT application_id FROM sims.application WHERE person_id = @person AND intake_group_id = @intake AND application_id <> @id",
        ( "@person", application.Applicant.ID ), ( "@intake", application.AppliedIntakeGroup?.ID ), ( "@id", application.ID ) ).Rows.Count > 0 )
      {
        errors.Rows.Add( $"The applicant already has an application in the intake group '{application.AppliedIntakeGroup.Name}'." );
        return false;
      }
      using( DatabaseTransaction transaction = new DatabaseTransaction( Cache.CurrentDatabase ) )
      {
        try
        {
          PeopleStore.SavePerson( application.Applicant );
          int personId = application.Applicant.ID;
          (string, object)[] values =
          {
            ( "@person", personId ), ( "@reference", application.ApplicationReferenceNumber ), ( "@upn", application.UniquePupilNo ), ( "@status", application.Status?.Description ?? "Applied" ),
            ( "@intake", application.AppliedIntakeGroup?.ID ), ( "@admission", application.AppliedAdmissionGroup?.ID ), ( "@yti", application.YearTaughtIn?.ID ),
            ( "@year", application.YearGroup?.ID ), ( "@reg", application.RegistrationGroup?.ID ), ( "@house", application.House?.ID ),
            ( "@date", application.AdmissionDateAttribute.IsNull ? null : (object)application.AdmissionDate ), ( "@id", application.ID )
          };
          if( application.ID > 0 )
            PeopleStore.Execute( "UPDATE sims.application SET person_id = @person, reference = @reference, unique_pupil_no = @upn, status = @status, intake_group_id = @intake, admission_group_id = @admission, year_taught_in_id = @yti, year_group_id = @year, reg_group_id = @reg, house_id = @house, date_of_admission = @date WHERE application_id = @id", values );
          else
            application.ID = PeopleStore.Insert( "INSERT INTO sims.application (person_id, reference, unique_pupil_no, status, intake_group_id, admission_group_id, year_taught_in_id, year_group_id, reg_group_id, house_id, date_of_admission, application_date) VALUES (@person, @reference, @upn, @status, @intake, @admission, @yti, @year, @reg, @house, @date, date('now', 'localtime'))", values );
          PeopleStore.SaveResidences( personId, application.AddressCollection );
          PeopleStore.SaveTelephones( personId, application.Phones.Value.Cast<Telephone>() );
          PeopleStore.SaveEmails( personId, application.Emails.Value.Cast<EMail>() );
          PeopleStore.SaveProficiencies( personId, application.ProficiencyInEnglishDetailsCollection.Value.Cast<StudentProficiencyInEnglish>() );
          PeopleStore.SaveRecords( personId, application );
          PeopleStore.SaveUdfValues( application.UDFValues, application.ID );
          PeopleStore.SaveUdfValues( application.AcademicPersonUDFValues, personId );
          transaction.Commit();
          return true;
        }
        catch( Exception ex )
        {
          transaction.RollBack();
          errors.Rows.Add( ex.Message );
          Cache.RaiseUserMessage( UserMessageEventEnum.err, ex.Message );
          return false;
        }
      }
    }

    public EntityCollection<IntakeGroup> IntakeGroups
    {
      get { return new ApplicationBrowser().IntakeGroups; }
    }

    public EntityCollection<AdmissionGroup> AdmissionGroups
    {
      get { return new EntityCollection<AdmissionGroup>( IntakeGroups.SelectMany( i => i.AdmissionGroups ) ); }
    }

    public EntityCollection<ApplicationStatus> AppliactionStatuses
    {
      get { return new ApplicationBrowser().ApplicationStatusCollection; }
    }

    public EntityCollection<NationalCurriculumYear> NCYears
    {
      get { return GroupStore.Get<NationalCurriculumYear>(); }
    }

    public EntityCollection<YearGroup> YearGroups
    {
      get { return GroupStore.Get<YearGroup>(); }
    }

    public EntityCollection<RegistrationGroup> RegistrationGroups
    {
      get { return GroupStore.Get<RegistrationGroup>(); }
    }

    public EntityCollection<House> HouseGroups
    {
      get { return GroupStore.Get<House>(); }
    }

    /// <summary>
    /// The admission years (the lookup table's AdmissionYear values).
    /// </summary>
    public EntityCollection<AdmissionYear> AdmissionYears
    {
      get { return LookupStore.Get<AdmissionYear>(); }
    }
  }

  /// <summary>
  /// The lists the application browser offers: intakes (with their admission groups) and
  /// statuses.
  /// </summary>
  public partial class ApplicationBrowser
  {
    /// <summary>
    /// The applications found by the last Search.
    /// </summary>
    public List<Application> Applications { get; } = new List<Application>();

    /// <summary>
    /// Finds the applications whose applicant has the forename and surname (LIKE patterns, empty for
    /// any); the intake and admission group filters are IDs, -1 for any. The status filter is a
    /// status ID, or -1 for any status, -2 for current applications (neither admitted nor
    /// withdrawn) and -3 for any but admitted.
    /// </summary>
    public void Search( string forename, string surname, int intakeGroupId, int admissionGroupId, int statusId )
    {
      Applications.Clear();
      EntityCollection<ApplicationStatus> statuses = ApplicationStatusCollection;
      foreach( DataRow row in PeopleStore.Table( "SELECT a.application_id, a.person_id, a.status FROM sims.application a JOIN sims.person p ON p.person_id = a.person_id WHERE coalesce(p.forename, '') LIKE @forename AND coalesce(p.surname, '') LIKE @surname AND (@intake < 0 OR a.intake_group_id = @intake) AND (@admission < 0 OR a.admission_group_id = @admission) " +
        "AND CASE @status WHEN -1 THEN 1 WHEN -2 THEN a.status NOT IN ('Admitted', 'Withdrawn') WHEN -3 THEN a.status <> 'Admitted' ELSE a.status = (SELECT description FROM sims.lookup WHERE lookup_type = 'ApplicationStatus' AND lookup_id = @status) END ORDER BY a.application_id",
        ( "@forename", string.IsNullOrEmpty( forename ) ? "%" : forename ), ( "@surname", string.IsNullOrEmpty( surname ) ? "%" : surname ), ( "@intake", intakeGroupId ), ( "@admission", admissionGroupId ), ( "@status", statusId ) ).Rows )
      {
        Application application = new Application { ID = (int)row["application_id"], Status = statuses.FirstOrDefault( s => s.Description == row["status"] as string ) };
        PeopleStore.LoadPerson( (int)row["person_id"], application.Applicant );
        Applications.Add( application );
      }
    }

    public EntityCollection<IntakeGroup> IntakeGroups
    {
      get
      {
        EntityCollection<IntakeGroup> intakes = new EntityCollection<IntakeGroup>();
        foreach( DataRow row in PeopleStore.Table( "SELECT * FROM sims.intake_group ORDER BY intake_group_id" ).Rows )
        {
          IntakeGroup intake = new IntakeGroup { ID = (int)row["intake_group_id"], Name = row["description"] as string, AdmissionYear = row["admission_year"] as string };
          if( row["date_of_admission"] is DateTime date )
            intake.DateOfAdmission = date;
          foreach( DataRow group in PeopleStore.Table( "SELECT * FROM sims.admission_group WHERE intake_group_id = @id ORDER BY admission_group_id", ( "@id", intake.ID ) ).Rows )
          {
            AdmissionGroup admission = new AdmissionGroup { ID = (int)group["admission_group_id"], Name = group["description"] as string, AdmissionSeason = group["admission_season"] as string, IntakeGroup = intake };
            if( group["date_of_admission"] is DateTime admissionDate )
              admission.DateOfAdmission = admissionDate;
            intake.AdmissionGroups.Add( admission );
          }
          intakes.Add( intake );
        }
        return intakes;
      }
    }

    public EntityCollection<ApplicationStatus> ApplicationStatusCollection
    {
      get { return LookupStore.Get<ApplicationStatus>(); }
    }
  }
}
