// Stand-in for the school MIS client library (SIMS .net); see README.md, "Stand-ins".
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SIMS.Entities;
using SIMS.Processes;

namespace SIMS.Entities
{
  /// <summary>
  /// A span of dates, both ends included.
  /// </summary>
  public partial class CurrDateRange
  {
    public CurrDateRange( DateTime start, DateTime end )
    {
      Start = start;
      End = end;
    }

    public DateTime Start { get; }
    public DateTime End { get; }

    public bool Overlaps( CurrDateRange other )
    {
      return Start <= other.End && other.Start <= End;
    }
  }

  /// <summary>
  /// An academic year of the curriculum.
  /// </summary>
  public partial class CurrAcademicYear
  {
    public int EventInstanceID { get; set; }
    public string Description { get; set; }
    public DateTime Start { get; set; }
    public DateTime End { get; set; }

    /// <summary>
    /// True for the year the signed-in user works in (UserOptionsCache).
    /// </summary>
    public bool Current { get; set; }
  }

  /// <summary>
  /// A curriculum scheme: the classes of a year or block over its dates. Schemes of the same
  /// type may share a name.
  /// </summary>
  public partial class CurrSchemeSummary
  {
    public int ID { get; set; }
    public string Name { get; set; }
    public string SchemeType { get; set; }
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
  }

  /// <summary>
  /// A scheme with the groups its students are placed in, as CurrSchemeDetail loads it.
  /// </summary>
  public partial class CurrScheme : CurrSchemeSummary
  {
    public List<CurrSchemeGroup> DestinationGroups { get; } = new List<CurrSchemeGroup>();
  }

  /// <summary>
  /// A group's place in a scheme, over the scheme's dates.
  /// </summary>
  public partial class CurrSchemeGroup
  {
    public CurrSchemeGroup( CurrGroup group, CurrSchemeSummary scheme )
    {
      Group = group;
      Scheme = scheme;
      DateSet = new List<CurrDateRange> { new CurrDateRange( scheme.Start, scheme.End ) };
    }

    public CurrGroup Group { get; }
    public CurrSchemeSummary Scheme { get; }
    public List<CurrDateRange> DateSet { get; }
  }

  /// <summary>
  /// A class, band or group of the curriculum. Its name is both its short name and its
  /// description.
  /// </summary>
  public partial class CurrGroup
  {
    public int GroupID { get; set; }
    public string GroupType { get; set; }
    public string ShortName { get; set; }
    public string Description { get; set; }
    public int SubjectID { get; set; }

    /// <summary>
    /// The scheme the group is taught in, or null.
    /// </summary>
    public CurrSchemeGroup BelongsToScheme { get; set; }

    /// <summary>
    /// The year group the group is taught to, or null.
    /// </summary>
    public YearGroup YearGroup { get; set; }

    public List<CurrSupervisor> Supervisors { get; } = new List<CurrSupervisor>();
  }

  /// <summary>
  /// A member of staff who supervises a group; one is the main supervisor.
  /// </summary>
  public partial class CurrSupervisor
  {
    public bool Main { get; set; }
    public Employee Employee { get; set; }
  }

  public partial class Employee
  {
    public int PersonID { get; set; }
    public string ChosenFullName { get; set; }
  }

  /// <summary>
  /// The schemes and groups of the curriculum, as CurrCache.Populate read them.
  /// </summary>
  public partial class Curriculum
  {
    private readonly List<CurrSchemeSummary> schemes;
    private readonly List<CurrGroup> groups;

    internal Curriculum( List<CurrSchemeSummary> schemes, List<CurrGroup> groups )
    {
      this.schemes = schemes;
      this.groups = groups;
    }

    public int SchemeCount
    {
      get { return schemes.Count; }
    }

    public int GroupCount
    {
      get { return groups.Count; }
    }

    public CurrSchemeSummary Scheme( int index )
    {
      return schemes[index];
    }

    public CurrGroup Group( int index )
    {
      return groups[index];
    }
  }

  /// <summary>
  /// A student who may be placed in classes.
  /// </summary>
  public partial class CurrStudentSummary
  {
    public int PersonID { get; set; }
    public string Surname { get; set; }
    public string Forename { get; set; }
  }

  /// <summary>
  /// A student of a scheme with the groups of the scheme they are in.
  /// </summary>
  public partial class CurrStudent
  {
    internal CurrStudent( int personId )
    {
      PersonID = personId;
    }

    /// <summary>
    /// A copy to change; CurrSchemeDetail.UpdateStudent puts it in the original's place.
    /// </summary>
    public CurrStudent( CurrStudent student )
    {
      PersonID = student.PersonID;
      Assignments = new List<Assignment>( student.Assignments );
    }

    public int PersonID { get; }

    internal List<Assignment> Assignments { get; } = new List<Assignment>();

    /// <summary>
    /// Places the student in the group over the dates. Nothing changes when the student is
    /// already in it then; in a strict scheme a student who is in another group then is not
    /// placed.
    /// </summary>
    public void AssignToGroup( CurrGroup group, CurrDateRange dates, bool strict )
    {
      List<Assignment> during = Assignments.Where( a => a.Dates.Overlaps( dates ) ).ToList();
      if( during.Any( a => a.Group.GroupID == group.GroupID ) || ( strict && during.Count > 0 ) )
        return;
      Assignments.Add( new Assignment( group, dates, null ) );
    }

    /// <summary>
    /// A place in a group; MembershipID is null until it is saved.
    /// </summary>
    internal sealed class Assignment
    {
      internal Assignment( CurrGroup group, CurrDateRange dates, int? membershipId )
      {
        Group = group;
        Dates = dates;
        MembershipID = membershipId;
      }

      internal CurrGroup Group { get; }
      internal CurrDateRange Dates { get; }
      internal int? MembershipID { get; }
    }
  }

  /// <summary>
  /// A subject of the school census.
  /// </summary>
  public partial class CensusLearningAimLookup
  {
    public int ID { get; set; }
    public string Code { get; set; }
    public string Description { get; set; }
  }

  /// <summary>
  /// The census lists that SIMS.Processes.CensusCache.Populate reads.
  /// </summary>
  public static partial class CensusCache
  {
    public static CensusLearningAimLookupCollection StarSubjects { get; internal set; }
  }

  public partial class CensusLearningAimLookupCollection : List<CensusLearningAimLookup>
  {
    public CensusLearningAimLookupCollection Value
    {
      get { return this; }
    }
  }
}

namespace SIMS.Processes
{
  /// <summary>
  /// Keeps the curriculum of the signed-in school.
  /// </summary>
  public static partial class CurrCache
  {
    /// <summary>
    /// Null until Populate runs.
    /// </summary>
    public static Curriculum Curriculum { get; private set; }

    /// <summary>
    /// Reads again the schemes of the user's academic year (UserOptionsCache), their groups and
    /// the groups of no scheme, and their supervisors.
    /// </summary>
    public static void Populate()
    {
      Database database = Cache.CurrentDatabase;
      Dictionary<int, CurrSchemeSummary> schemes = new Dictionary<int, CurrSchemeSummary>();
      foreach( DataRow row in database.Query( "SELECT s.scheme_id, s.name, s.scheme_type, s.start_date, s.end_date FROM sims.curr_scheme s JOIN sims.curr_academic_year y ON y.event_instance_id = @year WHERE s.start_date <= y.end_date AND s.end_date >= y.start_date ORDER BY s.scheme_id",
        Array.Empty<IDataParameter>(), ( "@year", UserOptionsCache.UserOptions.AcademicYearEventInstanceID ) ).Tables[0].Rows )
        schemes.Add( (int)row["scheme_id"], CurrSchemeDetail.Summary( row ) );

      Dictionary<int, CurrGroup> groups = new Dictionary<int, CurrGroup>();
      EntityCollection<YearGroup> yearGroups = SIMS.Entities.GroupCache.YearGroups;
      foreach( DataRow row in database.Query( "SELECT group_id, scheme_id, group_type, name, subject_id, year_group_id FROM sims.curr_group ORDER BY group_id", Array.Empty<IDataParameter>() ).Tables[0].Rows )
      {
        CurrGroup group = CurrSchemeDetail.Group( row );
        if( row["scheme_id"] is int schemeId )
        {
          if( !schemes.TryGetValue( schemeId, out CurrSchemeSummary scheme ) )
            continue;
          group.BelongsToScheme = new CurrSchemeGroup( group, scheme );
        }
        group.YearGroup = yearGroups.ItemByID( row["year_group_id"] as int? ?? 0 );
        groups.Add( group.GroupID, group );
      }

      foreach( DataRow row in database.Query( "SELECT s.group_id, s.main, p.person_id, coalesce(p.chosen_forename, p.forename) || ' ' || p.surname AS name FROM sims.curr_supervisor s JOIN sims.person p ON p.person_id = s.person_id", Array.Empty<IDataParameter>() ).Tables[0].Rows )
        if( groups.TryGetValue( (int)row["group_id"], out CurrGroup supervised ) )
          supervised.Supervisors.Add( new CurrSupervisor { Main = (bool)row["main"], Employee = new Employee { PersonID = (int)row["person_id"], ChosenFullName = row["name"] as string } } );

      Curriculum = new Curriculum( schemes.Values.ToList(), groups.Values.ToList() );
    }
  }

  /// <summary>
  /// Fills SIMS.Entities.CensusCache.
  /// </summary>
  public static partial class CensusCache
  {
    public static void Populate()
    {
      CensusLearningAimLookupCollection subjects = new CensusLearningAimLookupCollection();
      foreach( DataRow row in Cache.CurrentDatabase.Query( "SELECT subject_id, code, description FROM sims.census_star_subject ORDER BY description", Array.Empty<IDataParameter>() ).Tables[0].Rows )
        subjects.Add( new CensusLearningAimLookup { ID = (int)row["subject_id"], Code = row["code"] as string, Description = row["description"] as string } );
      SIMS.Entities.CensusCache.StarSubjects = subjects;
    }
  }

  /// <summary>
  /// The academic years of the curriculum.
  /// </summary>
  public partial class SelectCurrAcademicYear : IDisposable
  {
    public SelectCurrAcademicYear()
    {
      foreach( DataRow row in Cache.CurrentDatabase.Query( "SELECT event_instance_id, description, start_date, end_date FROM sims.curr_academic_year ORDER BY start_date", Array.Empty<IDataParameter>() ).Tables[0].Rows )
      {
        CurrAcademicYear year = new CurrAcademicYear { EventInstanceID = (int)row["event_instance_id"], Description = row["description"] as string, Start = (DateTime)row["start_date"], End = (DateTime)row["end_date"] };
        year.Current = year.EventInstanceID == UserOptionsCache.UserOptions.AcademicYearEventInstanceID;
        AcademicYears.Add( year );
      }
    }

    public ArrayList AcademicYears { get; } = new ArrayList();

    public void Dispose()
    {
    }
  }

  /// <summary>
  /// Finds the students who can be placed in classes.
  /// </summary>
  public partial class CurrStudentBrowser
  {
    /// <summary>
    /// The filter for students on roll, whatever their groups.
    /// </summary>
    public string BrowseFilterAny
    {
      get { return "Any"; }
    }

    /// <summary>
    /// The students on roll on the date (leavers too when asked), in name order, as
    /// CurrStudentSummary. A null surname or forename matches any; the stand-in browses by no
    /// other criterion, so those must be null.
    /// </summary>
    public object Browse( string surname, string forename, string filter, string yearGroup, string registrationGroup, string house, string tier, string schemeType, string scheme, DateTime date, bool includeLeavers )
    {
      if( filter != BrowseFilterAny )
        throw new NotSupportedException( $"The stand-in browses with the filter '{BrowseFilterAny}' only." );
      if( new[] { yearGroup, registrationGroup, house, tier, schemeType, scheme }.Any( c => c != null ) )
        throw new NotSupportedException( "The stand-in browses by surname and forename only." );

      ArrayList students = new ArrayList();
      DataTable table = Cache.CurrentDatabase.Query( "SELECT p.person_id, p.surname, p.forename FROM sims.student s JOIN sims.person p ON p.person_id = s.person_id WHERE s.date_of_admission <= @date AND (@leavers OR s.leaving_date IS NULL OR s.leaving_date >= @date) AND p.surname LIKE coalesce(@surname, '%') AND p.forename LIKE coalesce(@forename, '%') ORDER BY p.surname, p.forename", Array.Empty<IDataParameter>(), ( "@date", date ), ( "@leavers", includeLeavers ), ( "@surname", surname ), ( "@forename", forename ) ).Tables[0];
      foreach( DataRow row in table.Rows )
        students.Add( new CurrStudentSummary { PersonID = (int)row["person_id"], Surname = row["surname"] as string, Forename = row["forename"] as string } );
      return students;
    }
  }

  /// <summary>
  /// Places the students of one scheme in its groups: Load, change the students, Valid, Save.
  /// </summary>
  public partial class CurrSchemeDetail
  {
    private readonly List<CurrStudent> added = new List<CurrStudent>();

    public CurrScheme Scheme { get; private set; }

    /// <summary>
    /// The students of the scheme, with the groups of the scheme they are in.
    /// </summary>
    public List<CurrStudent> Students { get; } = new List<CurrStudent>();

    /// <summary>
    /// In a strict scheme a student is in one group at a time.
    /// </summary>
    public bool Strict { get; set; } = true;

    /// <summary>
    /// The dates a change takes effect over: from today (or the scheme's start, if later) to the
    /// scheme's end.
    /// </summary>
    public CurrDateRange EDR { get; private set; }

    public void Load( CurrSchemeSummary summary )
    {
      Database database = Cache.CurrentDatabase;
      DataTable schemeRow = database.Query( "SELECT scheme_id, name, scheme_type, start_date, end_date FROM sims.curr_scheme WHERE scheme_id = @id", Array.Empty<IDataParameter>(), ( "@id", summary.ID ) ).Tables[0];
      if( schemeRow.Rows.Count == 0 )
        throw new InvalidOperationException( $"The scheme '{summary.Name}' is no longer in the database." );
      CurrSchemeSummary read = Summary( schemeRow.Rows[0] );
      Scheme = new CurrScheme { ID = read.ID, Name = read.Name, SchemeType = read.SchemeType, Start = read.Start, End = read.End };
      EDR = new CurrDateRange( DateTime.Today > Scheme.Start ? DateTime.Today : Scheme.Start, Scheme.End );

      Dictionary<int, CurrGroup> groups = new Dictionary<int, CurrGroup>();
      foreach( DataRow row in database.Query( "SELECT group_id, scheme_id, group_type, name, subject_id FROM sims.curr_group WHERE scheme_id = @id ORDER BY group_id", Array.Empty<IDataParameter>(), ( "@id", Scheme.ID ) ).Tables[0].Rows )
      {
        CurrGroup group = Group( row );
        group.BelongsToScheme = new CurrSchemeGroup( group, Scheme );
        Scheme.DestinationGroups.Add( group.BelongsToScheme );
        groups.Add( group.GroupID, group );
      }

      Students.Clear();
      added.Clear();
      Dictionary<int, CurrStudent> students = new Dictionary<int, CurrStudent>();
      foreach( DataRow row in database.Query( "SELECT person_id FROM sims.curr_scheme_student WHERE scheme_id = @id ORDER BY person_id", Array.Empty<IDataParameter>(), ( "@id", Scheme.ID ) ).Tables[0].Rows )
      {
        CurrStudent student = new CurrStudent( (int)row["person_id"] );
        students.Add( student.PersonID, student );
        Students.Add( student );
      }
      foreach( DataRow row in database.Query( "SELECT m.membership_id, m.group_id, m.person_id, m.start_date, m.end_date FROM sims.curr_group_membership m JOIN sims.curr_group g ON g.group_id = m.group_id WHERE g.scheme_id = @id", Array.Empty<IDataParameter>(), ( "@id", Scheme.ID ) ).Tables[0].Rows )
        if( students.TryGetValue( (int)row["person_id"], out CurrStudent student ) )
          student.Assignments.Add( new CurrStudent.Assignment( groups[(int)row["group_id"]], new CurrDateRange( (DateTime)row["start_date"], (DateTime)row["end_date"] ), (int)row["membership_id"] ) );
    }

    /// <summary>
    /// Adds a student to the scheme, in no group yet.
    /// </summary>
    public CurrStudent AddStudent( CurrStudentSummary summary )
    {
      CurrStudent student = new CurrStudent( summary.PersonID );
      Students.Add( student );
      added.Add( student );
      return student;
    }

    /// <summary>
    /// Puts the changed copy of a student in the original's place.
    /// </summary>
    public void UpdateStudent( CurrStudent original, CurrStudent changed )
    {
      Students[Students.IndexOf( original )] = changed;
      if( added.Remove( original ) )
        added.Add( changed );
    }

    /// <summary>
    /// True when every student's groups are groups of the scheme, over dates within the scheme's.
    /// </summary>
    public bool Valid()
    {
      return Students.SelectMany( s => s.Assignments ).All( a =>
        Scheme.DestinationGroups.Any( g => g.Group.GroupID == a.Group.GroupID ) && a.Dates.Start <= a.Dates.End && a.Dates.Start >= Scheme.Start && a.Dates.End <= Scheme.End );
    }

    /// <summary>
    /// Saves the students added to the scheme and the places not saved yet, in one transaction.
    /// </summary>
    public bool Save()
    {
      Database database = Cache.CurrentDatabase;
      using( DatabaseTransaction transaction = new DatabaseTransaction( database ) )
      {
        foreach( CurrStudent student in added )
          database.Query( "INSERT OR IGNORE INTO sims.curr_scheme_student (scheme_id, person_id) VALUES (@scheme, @person)", Array.Empty<IDataParameter>(), ( "@scheme", Scheme.ID ), ( "@person", student.PersonID ) );
        foreach( CurrStudent student in Students )
          foreach( CurrStudent.Assignment assignment in student.Assignments.Where( a => a.MembershipID == null ) )
            database.Query( "INSERT INTO sims.curr_group_membership (group_id, person_id, start_date, end_date) VALUES (@group, @person, @start, @end)", Array.Empty<IDataParameter>(),
              ( "@group", assignment.Group.GroupID ), ( "@person", student.PersonID ), ( "@start", assignment.Dates.Start ), ( "@end", assignment.Dates.End ) );
        transaction.Commit();
      }
      Load( Scheme );
      return true;
    }

    internal static CurrSchemeSummary Summary( DataRow row )
    {
      return new CurrSchemeSummary { ID = (int)row["scheme_id"], Name = row["name"] as string, SchemeType = row["scheme_type"] as string, Start = (DateTime)row["start_date"], End = (DateTime)row["end_date"] };
    }

    internal static CurrGroup Group( DataRow row )
    {
      string name = row["name"] as string;
      return new CurrGroup { GroupID = (int)row["group_id"], GroupType = row["group_type"] as string, ShortName = name, Description = name, SubjectID = row["subject_id"] as int? ?? 0 };
    }
  }

  /// <summary>
  /// Brings the course (subject) memberships in line with the class memberships: a student in a
  /// class of a subject is on that subject's course over the class's dates.
  /// </summary>
  public partial class CurrUpdateCourseMembership
  {
    /// <summary>
    /// Adds the course memberships that are missing; true when done.
    /// </summary>
    public bool Execute()
    {
      Cache.CurrentDatabase.Query( "INSERT INTO sims.curr_course_membership (person_id, subject_id, start_date, end_date) SELECT DISTINCT m.person_id, g.subject_id, m.start_date, m.end_date FROM sims.curr_group_membership m JOIN sims.curr_group g ON g.group_id = m.group_id WHERE g.subject_id IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sims.curr_course_membership c WHERE c.person_id = m.person_id AND c.subject_id = g.subject_id AND c.start_date <= m.end_date AND m.start_date <= c.end_date)", Array.Empty<IDataParameter>() );
      return true;
    }
  }
}
