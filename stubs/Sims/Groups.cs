// Stand-in for the school MIS client library (SIMS .net); see README.md, "Stand-ins".
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SIMS.Entities;
using SIMS.Processes;

namespace SIMS.Entities
{
  public abstract partial class AbstractGroup
  {
    public int BaseGroupID
    {
      get { return ID; }
    }
  }

  /// <summary>
  /// A base group with a main supervisor: a year group or a registration group.
  /// </summary>
  public abstract partial class SupervisedGroup : AbstractGroup
  {
    public Employee MainSupervisor { get; set; }

    /// <summary>
    /// The groups of one type (sims.base_group's group_type) that are active on the date, with
    /// the supervisor, room and year group that the pastoral structure gives them.
    /// </summary>
    internal static List<T> Read<T>( DateTime date, Func<DataRow, T> make ) where T : SupervisedGroup, new()
    {
      DataTable table = PeopleStore.Table( "SELECT g.base_group_id, g.code, g.description, g.active, y.supervisor_id AS year_supervisor_id, r.supervisor_id AS reg_supervisor_id, " +
        "p.forename || ' ' || coalesce(p.legal_surname, p.surname) AS legal_full_name, coalesce(p.chosen_forename, p.forename) || ' ' || p.surname AS chosen_full_name, r.room, r.year_group_id " +
        "FROM sims.base_group g LEFT JOIN sims.pastoral_year y ON y.year_group_id = g.base_group_id LEFT JOIN sims.pastoral_reg_group r ON r.reg_group_id = g.base_group_id " +
        "LEFT JOIN sims.person p ON p.person_id = coalesce(y.supervisor_id, r.supervisor_id) " +
        "WHERE g.group_type = @type AND (g.start_date IS NULL OR g.start_date <= @date) AND (g.end_date IS NULL OR g.end_date >= @date) ORDER BY g.code",
        ( "@type", GroupStore.TypeCode<T>() ), ( "@date", date ) );
      List<T> groups = new List<T>();
      foreach( DataRow row in table.Rows )
      {
        T group = make( row );
        group.ID = (int)row["base_group_id"];
        group.Code = row["code"] as string;
        group.Description = row["description"] as string;
        group.Active = (bool)row["active"] ? "A" : "I";
        if( ( row["year_supervisor_id"] as int? ?? row["reg_supervisor_id"] as int? ) is int supervisor )
          group.MainSupervisor = new Employee { PersonID = supervisor, LegalFullName = row["legal_full_name"] as string, ChosenFullName = row["chosen_full_name"] as string };
        groups.Add( group );
      }
      return groups;
    }
  }

  /// <summary>
  /// A registration group, in a year group of the pastoral structure.
  /// </summary>
  public partial class RegistrationGroup
  {
    public Room CurrentRoom { get; set; }

    /// <summary>
    /// The year group's base group id, or 0 when the pastoral structure does not place it.
    /// </summary>
    internal int YearGroupID { get; set; }

    internal static List<RegistrationGroup> Read( DateTime date )
    {
      return SupervisedGroup.Read( date, row => new RegistrationGroup
      {
        CurrentRoom = row["room"] is string room ? new Room { Name = room } : null,
        YearGroupID = row["year_group_id"] as int? ?? 0
      } );
    }
  }

  public partial class Room
  {
    public string Name { get; set; }
  }

  public partial class Employee
  {
    public string LegalFullName { get; set; }
  }

  /// <summary>
  /// A tier of the pastoral structure (such as a key stage) and its years.
  /// </summary>
  public partial class PastoralTier
  {
    public string Description { get; set; }
    public List<PastoralYear> PastoralYears { get; } = new List<PastoralYear>();
  }

  /// <summary>
  /// A year of the pastoral structure: its year group and registration groups.
  /// </summary>
  public partial class PastoralYear
  {
    public YearGroup ActiveYearGroup { get; set; }
    public RegistrationGroupCollection RegistrationGroups { get; set; }
  }

  public partial class GroupCache
  {
    public static EntityCollection<RegistrationGroup> RegistrationGroups
    {
      get { return GroupStore.Get<RegistrationGroup>(); }
    }

    public static EntityCollection<YearGroup> YearGroups
    {
      get { return GroupStore.Get<YearGroup>(); }
    }
  }

  /// <summary>
  /// The NC year of each year group that the pastoral structure gives.
  /// </summary>
  public partial class NCYearMappings
  {
    /// <summary>
    /// The NC year's base group id, or 0 when the year group has none.
    /// </summary>
    public int GetNCYear( int yearGroupId )
    {
      return Cache.CurrentDatabase.Query( "SELECT nc_year_id FROM sims.pastoral_year WHERE year_group_id = @id", Array.Empty<IDataParameter>(), ( "@id", yearGroupId ) ).Tables[0].Rows.Cast<DataRow>()
        .Select( r => r["nc_year_id"] as int? ?? 0 ).FirstOrDefault();
    }
  }

  /// <summary>
  /// The groups set over dates (an academic year's, say), saved with the student.
  /// </summary>
  public partial class RegistrationDetails
  {
    private readonly List<Action> dated = new List<Action>();

    public void SetNCYearGroup( NationalCurriculumYear group, DateTimeAttribute start, DateTimeAttribute end )
    {
      setDuring( group, start, end );
    }

    public void SetYearGroup( YearGroup group, DateTimeAttribute start, DateTimeAttribute end )
    {
      setDuring( group, start, end );
    }

    public void SetRegGroup( RegistrationGroup group, DateTimeAttribute start, DateTimeAttribute end )
    {
      setDuring( group, start, end );
    }

    /// <summary>
    /// A null group sets nothing; a null start is today and a null end open.
    /// </summary>
    private void setDuring<T>( T group, DateTimeAttribute start, DateTimeAttribute end ) where T : AbstractGroup, new()
    {
      if( group != null )
        dated.Add( () => GroupStore.SetDuring( student.ID, group, start.IsNull ? DateTime.Today : start.Value, end.IsNull ? (DateTime?)null : end.Value ) );
    }

    /// <summary>
    /// Saves the groups set over dates; EditStudentInformation.Save calls it in its transaction.
    /// </summary>
    internal void SaveDated()
    {
      foreach( Action save in dated )
        save();
      dated.Clear();
    }
  }

  public partial class Student
  {
    /// <summary>
    /// The registration details are made with the student, so there is nothing to initialise.
    /// </summary>
    public void initialiseRegistrationDetails()
    {
    }
  }

  internal static partial class GroupStore
  {
    /// <summary>
    /// Puts the person in the group over the dates (an open end when none). Nothing changes when
    /// they are in it then already; their other groups of its type then end the day before, or
    /// are removed when they begin within the dates.
    /// </summary>
    internal static void SetDuring<T>( int personId, T group, DateTime start, DateTime? end ) where T : AbstractGroup, new()
    {
      (string, object)[] values = { ( "@person", personId ), ( "@group", group.ID ), ( "@type", TypeCode<T>() ), ( "@start", start.Date ), ( "@end", end?.Date ) };
      const string during = "person_id = @person AND base_group_id IN (SELECT base_group_id FROM sims.base_group WHERE group_type = @type) AND (@end IS NULL OR start_date <= date(@end)) AND (end_date IS NULL OR end_date >= date(@start))";
      if( PeopleStore.Table( $"SELECT 1 FROM sims.group_membership WHERE {during} AND base_group_id = @group", values ).Rows.Count > 0 )
        return;
      PeopleStore.Execute( $"DELETE FROM sims.group_membership WHERE {during} AND start_date >= date(@start)", values );
      PeopleStore.Execute( $"UPDATE sims.group_membership SET end_date = date(@start, '-1 day') WHERE {during}", values );
      PeopleStore.Execute( "INSERT INTO sims.group_membership (person_id, base_group_id, start_date, end_date) VALUES (@person, @group, date(@start), date(@end))", values );
    }
  }

  public partial class StudentCache
  {
    public static NCYearMappings GetNCYearMappings
    {
      get { return new NCYearMappings(); }
    }
  }
}

namespace SIMS.Processes
{
  /// <summary>
  /// A process holds nothing to release.
  /// </summary>
  public abstract partial class ProcessBase : IDisposable
  {
    public void Dispose()
    {
    }
  }
}

namespace SIMS.Processes.Pastoral
{
  /// <summary>
  /// The pastoral structure as at a date: tiers, their year groups and each year group's
  /// registration groups, the groups active then.
  /// </summary>
  public partial class YearGroupsSetup : IDisposable
  {
    public List<PastoralTier> Tiers { get; } = new List<PastoralTier>();

    /// <summary>
    /// The academic year that has the date, or the date itself when no year does.
    /// </summary>
    public string Description { get; private set; }

    public void Load( DateTime date )
    {
      Database database = Cache.CurrentDatabase;
      Description = database.Query( "SELECT description FROM sims.curr_academic_year WHERE start_date <= @date AND end_date >= @date", Array.Empty<IDataParameter>(), ( "@date", date ) ).Tables[0].Rows.Cast<DataRow>()
        .Select( r => r["description"] as string ).FirstOrDefault() ?? date.ToString( "d" );

      Dictionary<int, PastoralTier> tiers = new Dictionary<int, PastoralTier>();
      foreach( DataRow row in database.Query( "SELECT tier_id, description FROM sims.pastoral_tier ORDER BY tier_id", Array.Empty<IDataParameter>() ).Tables[0].Rows )
        tiers.Add( (int)row["tier_id"], new PastoralTier { Description = row["description"] as string } );
      Dictionary<int, int> tierOfYear = database.Query( "SELECT year_group_id, tier_id FROM sims.pastoral_year", Array.Empty<IDataParameter>() ).Tables[0].Rows.Cast<DataRow>()
        .ToDictionary( r => (int)r["year_group_id"], r => (int)r["tier_id"] );

      List<RegistrationGroup> registrationGroups = RegistrationGroup.Read( date );
      foreach( YearGroup yearGroup in SupervisedGroup.Read( date, row => new YearGroup() ) )
        if( tierOfYear.TryGetValue( yearGroup.ID, out int tier ) )
        {
          RegistrationGroupCollection groups = new RegistrationGroupCollection();
          foreach( RegistrationGroup group in registrationGroups.Where( g => g.YearGroupID == yearGroup.ID ) )
            groups.Add( group );
          tiers[tier].PastoralYears.Add( new PastoralYear { ActiveYearGroup = yearGroup, RegistrationGroups = groups } );
        }

      Tiers.Clear();
      Tiers.AddRange( tiers.Values.Where( t => t.PastoralYears.Count > 0 ) );
    }

    public void Dispose()
    {
    }
  }
}
