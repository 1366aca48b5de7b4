// Stand-in for the school MIS client library (SIMS .net); see README.md, "Stand-ins".
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SIMS.Processes;

namespace SIMS.Entities
{
  /// <summary>
  /// A group people belong to over time (the base_group table): a year group, a national
  /// curriculum year, a registration group or a house. Active is "A" or "I".
  /// </summary>
  public abstract partial class AbstractGroup : IIDCodeDescriptionEntity
  {
    public int ID { get; set; }
    public string Code { get; set; }
    public string Description { get; set; }
    public string Active { get; set; } = "A";

    public string ShortName
    {
      get { return Code; }
    }

    public override string ToString()
    {
      return Description;
    }

    public override bool Equals( object obj )
    {
      return obj is AbstractGroup other && other.GetType() == GetType() && other.ID == ID;
    }

    public override int GetHashCode()
    {
      return ID;
    }
  }

  public partial class YearGroup : SupervisedGroup { }
  public partial class NationalCurriculumYear : AbstractGroup { }
  public partial class RegistrationGroup : SupervisedGroup { }
  public partial class House : AbstractGroup { }

  public partial class RegistrationGroupCollection : EntityCollection<RegistrationGroup>
  {
  }

  /// <summary>
  /// Reads the groups of one type and a person's current memberships.
  /// </summary>
  internal static partial class GroupStore
  {
    /// <summary>
    /// The groups whose type is T's name ('YearGroup', 'NationalCurriculumYear' as 'NCYear',
    /// 'RegistrationGroup' as 'RegGroup', 'House'), ordered by code.
    /// </summary>
    internal static EntityCollection<T> Get<T>() where T : AbstractGroup, new()
    {
      EntityCollection<T> groups = new EntityCollection<T>();
      DataTable table = PeopleStore.Table( "SELECT * FROM sims.base_group WHERE group_type = @type ORDER BY code", ( "@type", TypeCode<T>() ) );
      foreach( DataRow row in table.Rows )
        groups.Add( new T { ID = (int)row["base_group_id"], Code = row["code"] as string, Description = row["description"] as string, Active = (bool)row["active"] ? "A" : "I" } );
      return groups;
    }

    internal static string TypeCode<T>()
    {
      switch( typeof( T ).Name )
      {
        case nameof( NationalCurriculumYear ): return "NCYear";
        case nameof( RegistrationGroup ): return "RegGroup";
        default: return typeof( T ).Name;
      }
    }

    /// <summary>
    /// The person's current group of type T, or null.
    /// </summary>
    internal static T Current<T>( int personId ) where T : AbstractGroup, new()
    {
      DataTable table = PeopleStore.Table( "SELECT base_group_id FROM sims.current_group WHERE person_id = @person AND group_type = @type", ( "@person", personId ), ( "@type", TypeCode<T>() ) );
      return table.Rows.Count == 0 ? null : Get<T>().ItemByID( (int)table.Rows[0][0] );
    }

    /// <summary>
    /// Makes the group the person's current group of its type from today: the current
    /// membership ends yesterday (or is removed when it began today) and a new one begins.
    /// </summary>
    internal static void SetCurrent<T>( int personId, T group ) where T : AbstractGroup, new()
    {
      T current = Current<T>( personId );
      if( group == null || current?.ID == group.ID )
        return;
      PeopleStore.Execute( "DELETE FROM sims.group_membership WHERE person_id = @person AND start_date >= date('now', 'localtime') AND base_group_id IN (SELECT base_group_id FROM sims.base_group WHERE group_type = @type)", ( "@person", personId ), ( "@type", TypeCode<T>() ) );
      PeopleStore.Execute( "UPDATE sims.group_membership SET end_date = date('now', 'localtime', '-1 day') WHERE person_id = @person AND end_date IS NULL AND base_group_id IN (SELECT base_group_id FROM sims.base_group WHERE group_type = @type)", ( "@person", personId ), ( "@type", TypeCode<T>() ) );
      PeopleStore.Execute( "INSERT INTO sims.group_membership (person_id, base_group_id, start_date) VALUES (@person, @group, date('now', 'localtime'))", ( "@person", personId ), ( "@group", group.ID ) );
    }
  }
}
