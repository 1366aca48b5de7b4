// Stand-in for the school MIS client library (SIMS .net); see README.md, "Stand-ins".
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SIMS.Entities;


namespace SIMS.Entities
{
  public partial class DFESEnrolmentStatus : AbstractDataLookup { }
  public partial class AttendanceMode : AbstractDataLookup { }

  /// <summary>
  /// A line of the student browse: a student's names, admission number and current groups.
  /// </summary>
  public partial class StudentSummary : PersonSummary
  {
    public StudentSummary()
    {
    }

    public StudentSummary( PersonSummary person )
    {
      ID = person.ID;
      Forename = person.Forename;
      Surname = person.Surname;
      LegalSurname = person.LegalSurname;
      ChosenName = person.ChosenName;
      MiddleName = person.MiddleName;
      Gender = person.Gender;
      Title = person.Title;
    }

    public string AdmissionNumber { get; set; }
    public string RegGroup { get; set; }
    public string YearGroup { get; set; }
    public string YTI { get; set; }
    public string House { get; set; }
  }

  /// <summary>
  /// The student's registration details: the groups Set* change from today.
  /// </summary>
  public partial class RegistrationDetails
  {
    private readonly Student student;

    internal RegistrationDetails( Student student )
    {
      this.student = student;
    }

    public void SetYearGroup()
    {
      student.Changed.Add( typeof( YearGroup ) );
    }

    public void SetNCYearGroup()
    {
      student.Changed.Add( typeof( NationalCurriculumYear ) );
    }

    /// <summary>
    /// Records the boarder status from the start date.
    /// </summary>
    public void SetBoarderGroup( Boarder boarder, DateTimeAttribute start, DateTimeAttribute end )
    {
      student.Boarder = boarder;
    }
  }

  /// <summary>
  /// The student's telephones and e-mails.
  /// </summary>
  public partial class StudentCommunication
  {
    public ListAttribute Phones { get; } = new ListAttribute( new EntityCollection<Telephone>() );
    public ListAttribute Emails { get; } = new ListAttribute( new EntityCollection<EMail>() );
  }

  /// <summary>
  /// An enrolled student: the person, the student row, residences, telephones, e-mails, current
  /// groups and contacts.
  /// </summary>
  public partial class Student : Person
  {
    public Student()
    {
      RegDetails = new RegistrationDetails( this );
    }

    /// <summary>
    /// The groups whose Set* was called, saved as the current ones.
    /// </summary>
    internal HashSet<Type> Changed { get; } = new HashSet<Type>();

    public RegistrationDetails RegDetails { get; }
    public StudentCommunication Communication { get; } = new StudentCommunication();
    public EntityCollection<PersonAddress> StudAddresses { get; } = new EntityCollection<PersonAddress>();
    public IContactRelations Contacts { get; } = new ContactRelations();
    public StringAttribute UPNAttribute { get; } = new StringAttribute { Name = "UPN", MaxLength = 13 };
    public StringAttribute ULNAttribute { get; } = new StringAttribute { Name = "ULN", MaxLength = 10 };
    public StringAttribute AdmissionNumberAttribute { get; } = new StringAttribute { Name = "Admission Number", MaxLength = 20 };
    public StringAttribute NHSNumberAttribute { get; } = new StringAttribute { Name = "NHS Number", MaxLength = 10 };
    public DateTimeAttribute DateOfAdmissionAttribute { get; } = new DateTimeAttribute { Name = "Date of Admission" };

    public string UPN
    {
      get { return UPNAttribute.Value; }
      set { UPNAttribute.Value = value; }
    }

    public string ULN
    {
      get { return ULNAttribute.Value; }
      set { ULNAttribute.Value = value; }
    }

    public string AdmissionNumber
    {
      get { return AdmissionNumberAttribute.Value; }
      set { AdmissionNumberAttribute.Value = value; }
    }

    public string NHSNumber
    {
      get { return NHSNumberAttribute.Value; }
      set { NHSNumberAttribute.Value = value; }
    }

    public DateTime DateOfAdmission
    {
      get { return DateOfAdmissionAttribute.Value; }
      set { DateOfAdmissionAttribute.Value = value; }
    }

    public DFESEnrolmentStatus DFESEnrolmentStatus { get; set; }
    public Boarder Boarder { get; set; }
    public AttendanceMode AttendanceMode { get; set; }
    public YearGroup YearGroup { get; set; }
    public NationalCurriculumYear NationalCurriculumYear { get; set; }
    public RegistrationGroup RegGroup { get; set; }
    public House House { get; set; }

    /// <summary>
    /// Makes House the student's house from the start date.
    /// </summary>
    public void SetHouseGroup( DateTimeAttribute start, DateTimeAttribute end )
    {
      Changed.Add( typeof( House ) );
    }
  }
}

namespace SIMS.Processes
{
  /// <summary>
  /// What Load and Save give; Successful, SAVE_OK, Success and OK all mean success.
  /// </summary>
  public enum StudentEditResult { Successful, SAVE_OK = Successful, NotFound, Failed, Success = Successful, OK = Successful }

  /// <summary>
  /// Base of the student edit processes: the student being edited.
  /// </summary>
  public abstract partial class EditStudentBase
  {
    public Student Student { get; protected set; }

    public int PersonID
    {
      get { return Student?.PersonID ?? -1; }
    }

    /// <summary>
    /// A new meal pattern, starting today.
    /// </summary>
    public Entities.DinnerMoney.StudentMealPattern CreateNewStudentMealPattern()
    {
      return new Entities.DinnerMoney.StudentMealPattern { StartDate = DateTime.Today };
    }

    public void AddStudentMealPattern( Entities.DinnerMoney.StudentMealPattern pattern )
    {
      Student.MealPatterns.Add( pattern );
    }

    /// <summary>
    /// Loads the documents of the condition.
    /// </summary>
    public void LoadMedicalConditionDocuments( StudentMedicalCondition condition )
    {
      DocumentStore.Load( condition );
    }
  }

  /// <summary>
  /// Loads and saves an enrolled student.
  /// </summary>
  public partial class EditStudentInformation : EditStudentBase
  {
    /// <summary>
    /// Loads the student with the person's ID as at the date; NotFound when they are not a
    /// student.
    /// </summary>
    public StudentEditResult Load( Person person, DateTime effectiveDate )
    {
      DataTable table = PeopleStore.Table( "SELECT * FROM sims.student WHERE person_id = @id", ( "@id", person.ID ) );
      Student student = new Student();
      if( table.Rows.Count == 0 || !PeopleStore.LoadPerson( person.ID, student ) )
        return StudentEditResult.NotFound;
      DataRow row = table.Rows[0];
      student.AdmissionNumber = row["admission_number"] as string;
      student.UPN = row["upn"] as string;
      student.ULN = row["uln"] as string;
      student.NHSNumber = row["nhs_number"] as string;
      if( row["date_of_admission"] is DateTime admission )
        student.DateOfAdmission = admission;
      student.DFESEnrolmentStatus = LookupStore.Get<DFESEnrolmentStatus>().ItemByCode( row["enrolment_status"] as string );
      student.AttendanceMode = LookupStore.Find<AttendanceMode>( row["attendance_mode"] as string );
      student.FormerUPNAttribute.Value = row["former_upn"] as string;
      student.LocalUPNAttribute.Value = row["local_upn"] as string;
      student.ExamCandidate.UniqueCandidateIdentifier = row["unique_candidate_identifier"] as string;
      student.ExamCandidate.ExamNumber = row["exam_number"] as string;
      if( row["fsm_review_date"] is DateTime review )
        student.FSMReviewDateAttribute.Value = review;
      student.YearGroup = GroupStore.Current<YearGroup>( person.ID );
      student.NationalCurriculumYear = GroupStore.Current<NationalCurriculumYear>( person.ID );
      student.RegGroup = GroupStore.Current<RegistrationGroup>( person.ID );
      student.House = GroupStore.Current<House>( person.ID );
      foreach( PersonAddress residence in PeopleStore.LoadResidences<PersonAddress>( person.ID ) )
        student.StudAddresses.Add( residence );
      foreach( Telephone telephone in PeopleStore.LoadTelephones( person.ID ) )
        student.Communication.Phones.Value.Add( telephone );
      foreach( EMail email in PeopleStore.LoadEmails( person.ID ) )
        student.Communication.Emails.Value.Add( email );
      foreach( ContactRelation relation in ContactStore.LoadRelations( person.ID ) )
        student.Contacts.Value.Add( relation );
      foreach( StudentProficiencyInEnglish assessment in PeopleStore.LoadProficiencies( person.ID ) )
        student.CulturalDetails.ProficiencyInEnglishDetailsCollection.Add( assessment );
      foreach( FamilyLink link in PeopleStore.LoadFamilyLinks( person.ID ) )
        student.FamilyLinks.Add( link );
      PeopleStore.LoadRecords( person.ID, student );
      PeopleStore.LoadUdfValues( student.UDFValues, "PER", "STU", person.ID );
      Student = student;
      return StudentEditResult.Successful;
    }

    public void SetYearGroup()
    {
      Student.RegDetails.SetYearGroup();
    }

    public void SetNCYearGroup()
    {
      Student.RegDetails.SetNCYearGroup();
    }

    /// <summary>
    /// Makes the student's AttendanceMode the one saved.
    /// </summary>
    public void SetAttModeGroup()
    {
      Student.Changed.Add( typeof( AttendanceMode ) );
    }


    /// <summary>
    /// Saves the person, the student row, residences, telephones, e-mails and the groups and
    /// attendance mode set, in one transaction.
    /// </summary>
    public StudentEditResult Save()
    {
      Student student = Student;
      using( DatabaseTransaction transaction = new DatabaseTransaction( Cache.CurrentDatabase ) )
      {
        try
        {
          PeopleStore.SavePerson( student );
          PeopleStore.Execute( "UPDATE sims.student SET admission_number = @admission, upn = @upn, uln = @uln, nhs_number = @nhs, enrolment_status = @status WHERE person_id = @id",
            ( "@admission", student.AdmissionNumber ), ( "@upn", student.UPN ), ( "@uln", student.ULN ), ( "@nhs", student.NHSNumber ), ( "@status", student.DFESEnrolmentStatus?.Code ), ( "@id", student.ID ) );
          PeopleStore.SaveResidences( student.ID, student.StudAddresses.Cast<PersonAddress>() );
          PeopleStore.SaveTelephones( student.ID, student.Communication.Phones.Value.Cast<Telephone>() );
          PeopleStore.SaveEmails( student.ID, student.Communication.Emails.Value.Cast<EMail>() );
          PeopleStore.SaveProficiencies( student.ID, student.CulturalDetails.ProficiencyInEnglishDetailsCollection.Value.Cast<StudentProficiencyInEnglish>() );
          PeopleStore.SaveRecords( student.ID, student );
          PeopleStore.SaveUdfValues( student.UDFValues, student.ID );
          if( student.Changed.Contains( typeof( YearGroup ) ) )
            GroupStore.SetCurrent( student.ID, student.YearGroup );
          if( student.Changed.Contains( typeof( NationalCurriculumYear ) ) )
            GroupStore.SetCurrent( student.ID, student.NationalCurriculumYear );
          if( student.Changed.Contains( typeof( RegistrationGroup ) ) )
            GroupStore.SetCurrent( student.ID, student.RegGroup );
          if( student.Changed.Contains( typeof( House ) ) )
            GroupStore.SetCurrent( student.ID, student.House );
          if( student.Changed.Contains( typeof( AttendanceMode ) ) )
            PeopleStore.Execute( "UPDATE sims.student SET attendance_mode = @mode WHERE person_id = @id", ( "@mode", student.AttendanceMode?.Description ), ( "@id", student.ID ) );
          student.RegDetails.SaveDated();
          transaction.Commit();
          return StudentEditResult.SAVE_OK;
        }
        catch( Exception ex )
        {
          transaction.RollBack();
          Cache.RaiseUserMessage( UserMessageEventEnum.err, ex.Message );
          return StudentEditResult.Failed;
        }
      }
    }
  }

  /// <summary>
  /// Finds students by enrolment status, names and groups, as at a date.
  /// </summary>
  public partial class StudentBrowseProcess : IDisposable
  {
    /// <summary>
    /// Students who are "Current" (on roll at the date), "Leaver" (left before it) or "Any";
    /// names and groups are LIKE patterns ("%" for any). A list of StudentSummary.
    /// </summary>
    public ArrayList GetStudents( string status, string surname, string forename, string regGroup, string yearGroup, string house, string tier, DateTime effectiveDate, bool includeFuture = false )
    {
      string filter;
      switch( status )
      {
        case "Current": filter = "s.date_of_admission <= @date AND (s.leaving_date IS NULL OR s.leaving_date > @date)"; break;
        case "Leaver": filter = "s.leaving_date <= @date"; break;
        default: filter = "1 = 1"; break;
      }
      DataTable table = PeopleStore.Table( $"SELECT b.* FROM sims.stud_via_student_browse b JOIN sims.student s ON s.person_id = b.person_id WHERE {filter} AND coalesce(b.legal_surname, '') LIKE @surname AND coalesce(b.forename, '') LIKE @forename AND coalesce(b.reg_group, '') LIKE @reg AND coalesce(b.year_group, '') LIKE @year AND coalesce(b.house_name, '') LIKE @house ORDER BY b.legal_surname, b.forename",
        ( "@date", effectiveDate.Date ), ( "@surname", surname ?? "%" ), ( "@forename", forename ?? "%" ), ( "@reg", regGroup ?? "%" ), ( "@year", yearGroup ?? "%" ), ( "@house", house ?? "%" ) );
      ArrayList students = new ArrayList();
      foreach( DataRow row in table.Rows )
      {
        students.Add( new StudentSummary
        {
          ID = (int)row["person_id"], Forename = row["forename"] as string, Surname = row["surname"] as string, LegalSurname = row["legal_surname"] as string,
          ChosenName = row["chosen_forename"] as string, Gender = LookupStore.Get<Gender>().ItemByCode( row["gender"] as string ), AdmissionNumber = row["admission_number"] as string,
          RegGroup = row["reg_group"] as string, YearGroup = row["year_group"] as string, YTI = row["nc_year"] as string, House = row["house_name"] as string
        } );
      }
      return students;
    }

    public EntityCollection<YearGroup> YearGroups
    {
      get { return GroupStore.Get<YearGroup>(); }
    }

    public void Dispose()
    {
    }
  }
}
