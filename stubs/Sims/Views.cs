// Stand-in for the school MIS client library (SIMS .net); see README.md, "Stand-ins".
// What the app's detail dialogs and main window read of people, applications and the school.
using System;
using System.Data;
using System.Linq;
using SIMS.Entities;
using SIMS.Entities.Admissions;
using SIMS.Processes;

namespace SIMS.Entities
{
  public partial class Person
  {
    /// <summary>
    /// Whole years since the date of birth on the given day, blank without a date of birth.
    /// </summary>
    internal string AgeOn( DateTime day )
    {
      if( DateOfBirthAttribute.IsNull )
        return string.Empty;
      int years = day.Year - DateOfBirth.Year;
      if( day < DateOfBirth.AddYears( years ) )
        years--;
      return years.ToString();
    }

    public string Age
    {
      get { return AgeOn( DateTime.Today ); }
    }
  }

  public partial class Contact
  {
    public string ChosenFullName
    {
      get { return $"{ChosenName ?? Forename} {Surname}".Trim(); }
    }

    /// <summary>
    /// The contact's roles ("Student", "Applicant", "Contact", "Staff"), as sims.stvw_vix_people
    /// gives them.
    /// </summary>
    public string RoleText
    {
      get { return PeopleStore.Table( "SELECT role_text FROM sims.stvw_vix_people WHERE person_id = @id", ( "@id", ID ) ).Rows.Cast<DataRow>().Select( r => r[0] as string ).FirstOrDefault(); }
    }

    public string Honours { get; internal set; }
    public bool ParentalBallot { get; internal set; }
    public Nation Nation { get; internal set; }

    /// <summary>
    /// The students and applicants the contact is related to.
    /// </summary>
    public ListAttribute RelationshipsAttribute
    {
      get { return Relationships; }
    }
  }

  public partial class StudentRelationshipExt
  {
    public int PersonID
    {
      get { return ID; }
    }

    public int Priority { get; set; }
    public bool LegalOrder { get; set; }

    public string Gender
    {
      get { return Student?.Gender?.Description; }
    }

    public string RegGroup
    {
      get { return GroupStore.Current<RegistrationGroup>( ID )?.Description; }
    }

    public string YearGroup
    {
      get { return GroupStore.Current<YearGroup>( ID )?.Description; }
    }
  }

  /// <summary>
  /// A student's entry for exams: the numbers kept on the student row.
  /// </summary>
  public partial class ExamCandidate
  {
    public string UniqueCandidateIdentifier { get; internal set; }
    public string ExamNumber { get; internal set; }
  }

  public partial class Student
  {
    public StringAttribute FormerUPNAttribute { get; } = new StringAttribute { Name = "Former UPN", MaxLength = 13 };
    public StringAttribute LocalUPNAttribute { get; } = new StringAttribute { Name = "Local UPN", MaxLength = 13 };
    public DateTimeAttribute FSMReviewDateAttribute { get; } = new DateTimeAttribute { Name = "FSM Review Date" };
    public ExamCandidate ExamCandidate { get; } = new ExamCandidate();

    public bool MailingPoint
    {
      get { return MailingPointAttribute.Value; }
      set { MailingPointAttribute.Value = value; }
    }
  }

  public partial class ListAttribute
  {
    /// <summary>
    /// The main telephone of the list, else its first, else null.
    /// </summary>
    public Telephone GetMainPhone()
    {
      var telephones = Value?.OfType<Telephone>().ToList();
      return telephones?.FirstOrDefault( t => t.Main?.Code == "T" ) ?? telephones?.FirstOrDefault();
    }

    /// <summary>
    /// The primary e-mail of the list, else its main one, else its first, else null.
    /// </summary>
    public EMail GetPrimaryEMail()
    {
      var emails = Value?.OfType<EMail>().ToList();
      return emails?.FirstOrDefault( e => e.Primary?.Code == "T" ) ?? emails?.FirstOrDefault( e => e.Main?.Code == "T" ) ?? emails?.FirstOrDefault();
    }
  }

  public partial class School
  {
    /// <summary>
    /// The school's logo: the stand-in's database keeps no logo, so its value is null.
    /// </summary>
    public ObjectAttribute SchoolLogo { get; } = new ObjectAttribute { Name = "School Logo" };
  }

  public partial class SchoolSite
  {
    public int AddressID
    {
      get { return SiteAddress?.ID ?? 0; }
    }
  }

  /// <summary>
  /// A school's sites; the main site is the first by rank.
  /// </summary>
  public partial class SchoolSiteCollection : EntityCollection<SchoolSite>
  {
    public SchoolSite MainSite
    {
      get { return this.OrderBy( s => s.Rank ).FirstOrDefault(); }
    }
  }

  /// <summary>
  /// The sub-entity codes that user defined fields are loaded for.
  /// </summary>
  public static partial class UDFSubEntityType
  {
    public const string SCHOOL_HOME_CODE = "SCHOOL_HOME";
  }

  public partial class UserOptions
  {
    /// <summary>
    /// The stand-in's database is a local file, never over a narrowband connection.
    /// </summary>
    public bool NarrowbandConnection
    {
      get { return false; }
    }
  }

  public static partial class SystemConfigurationCache
  {
    /// <summary>
    /// The version number stored in the MIS database file.
    /// </summary>
    public static string DatabaseVersion
    {
      get { return Convert.ToString( Cache.CurrentDatabase.Query( "PRAGMA sims.user_version", Array.Empty<IDataParameter>() ).Tables[0].Rows[0][0] ); }
    }
  }
}

namespace SIMS.Entities.Admissions
{
  public partial class IntakeGroup
  {
    /// <summary>
    /// The year group the intake's applicants enter.
    /// </summary>
    public YearGroup EntryYearGroup
    {
      get
      {
        DataTable table = PeopleStore.Table( "SELECT year_group_id FROM sims.intake_group WHERE intake_group_id = @id", ( "@id", ID ) );
        return table.Rows.Count == 0 || !( table.Rows[0][0] is int id ) ? null : GroupStore.Get<YearGroup>().ItemByID( id );
      }
    }
  }

  public partial class DetailedApplication
  {
    public StringAttribute AdmissionNumberAttribute { get; } = new StringAttribute { Name = "Admission Number", MaxLength = 20 };
    public DateTime? FSMReviewDate { get; internal set; }

    public string Age
    {
      get { return Applicant.AgeOn( DateTime.Today ); }
    }

    public bool IsMailingPoint
    {
      get { return MailingPointAttribute.Value; }
      set { MailingPointAttribute.Value = value; }
    }
  }
}

namespace SIMS.Processes.Admissions
{
  public partial class MaintainApplication
  {
    /// <summary>
    /// The applicant's age in whole years on the date of admission.
    /// </summary>
    public string CalculateAgeOnEntry()
    {
      return DetailedApplication.Applicant.AgeOn( DetailedApplication.AdmissionDateAttribute.IsNull ? DateTime.Today : DetailedApplication.AdmissionDate );
    }
  }
}

namespace SIMS.Processes
{
  public partial class MaintainHomeSchool
  {
    /// <summary>
    /// Loads a school: 0 for the database's own school (the school row), otherwise the
    /// home_school row; its address is the one site.
    /// </summary>
    public void Load( int schoolId, bool loadUdfs, string subEntityCode )
    {
      HomeSchool = new HomeSchool { Name = Cache.CurrentSchool?.SchoolName };
      DataTable table = schoolId == 0 ? PeopleStore.Table( "SELECT school_name, NULL AS school_type, address_id FROM sims.school" )
        : PeopleStore.Table( "SELECT * FROM sims.home_school WHERE school_id = @id", ( "@id", schoolId ) );
      if( table.Rows.Count == 0 )
        return;
      HomeSchool.Name = table.Rows[0]["school_name"] as string;
      HomeSchool.SchoolType = table.Rows[0]["school_type"] as string;
      if( !( table.Rows[0]["address_id"] is int addressId ) )
        return;
      DataTable address = PeopleStore.Table( "SELECT * FROM sims.address WHERE address_id = @id", ( "@id", addressId ) );
      if( address.Rows.Count > 0 )
        HomeSchool.SchoolSites.Add( new SchoolSite { ID = schoolId, SiteAddress = new Address( address.Rows[0] ) } );
    }
  }
}
