// Stand-in for the school MIS client library (SIMS .net); see README.md, "Stand-ins".
using System;
using System.Data;
using SIMS.Entities;
using SIMS.Entities.Admissions;

namespace SIMS.Entities
{
  /// <summary>
  /// An entity with an ID, a code and a description that can be made inactive.
  /// </summary>
  public partial interface IIDCodeDescriptionInactiveEntity : IIDCodeDescriptionEntity
  {
    bool Active { get; }
  }

  public partial class AbstractDataLookup : AbstractLookup { }

  /// <summary>
  /// A value of a lookup list that the school keeps itself.
  /// </summary>
  public partial class AbstractUserLookup : AbstractLookup { }

  public partial class ServiceChildSource : AbstractDataLookup { }
  public partial class ConcessionStatus : AbstractDataLookup { }
  public partial class Concession : AbstractLookup { }
  public partial class VisitType : AbstractDataLookup { }

  // The lists the lookups job reads that the people's lookups do not have.

  public partial class LookupCache
  {
    public static EntityCollection<MedicalCondition> MedicalConditions { get { return LookupStore.Get<MedicalCondition>(); } }
    public static EntityCollection<RelationType> RelationTypes { get { return LookupStore.Get<RelationType>(); } }
  }

  public partial class StudentCache
  {
    public static EntityCollection<ServiceChildSource> SourceofServiceChildrens { get { return LookupStore.Get<ServiceChildSource>(); } }
    public static EntityCollection<LookUpType> StudentDisaibilities { get { return GetStudentDisabilities(); } }
    public static EntityCollection<ConcessionStatus> ConcessionStatuss { get { return LookupStore.Get<ConcessionStatus>(); } }
    public static EntityCollection<Concession> Concessions { get { return LookupStore.Get<Concession>(); } }
  }

  internal static partial class LookupStore
  {
    /// <summary>
    /// The groups of type T kept in the lookup table (ethnicities, religions, languages, ...),
    /// in display order; Active is "A" for an active group and "I" for an inactive one.
    /// </summary>
    internal static EntityCollection<T> GetGroups<T>() where T : AbstractGroup, new()
    {
      return Cached( "groups/" + typeof( T ).Name, () =>
      {
        EntityCollection<T> groups = new EntityCollection<T>();
        DataTable table = Cache.CurrentDatabase.Query( "SELECT lookup_id, code, description, active FROM sims.lookup WHERE lookup_type = @type ORDER BY display_order, description", Array.Empty<IDataParameter>(), ( "@type", typeof( T ).Name ) ).Tables[0];
        foreach( DataRow row in table.Rows )
          groups.Add( new T { ID = (int)row["lookup_id"], Code = row["code"] as string, Description = row["description"] as string, Active = (bool)row["active"] ? "A" : "I" } );
        return groups;
      } );
    }

    /// <summary>
    /// The list kept under the key, read first when there is none for the current database.
    /// </summary>
    internal static EntityCollection<T> Cached<T>( string key, Func<EntityCollection<T>> read )
    {
      lock( lists )
      {
        if( loadedFrom != Cache.CurrentDatabase )
        {
          lists.Clear();
          loadedFrom = Cache.CurrentDatabase;
        }
        if( !lists.TryGetValue( key, out EntityCollection list ) )
          lists[key] = list = read();
        return (EntityCollection<T>)list;
      }
    }
  }
}

namespace SIMS.Entities.Admissions
{
  public partial class AdmissionYear : AbstractDataLookup { }

  /// <summary>
  /// A subject an applicant can choose.
  /// </summary>
  public partial class ApplicationSubject : AbstractDataLookup { }

  public partial class DetailedApplication
  {
    /// <summary>
    /// Every subject an applicant can choose (the lookup table's ApplicationSubject values).
    /// </summary>
    public EntityCollection<ApplicationSubject> AllSubjects
    {
      get { return LookupStore.Get<ApplicationSubject>(); }
    }
  }
}

namespace SIMS.Entities.InTouch
{
  public static partial class Cache
  {
    /// <summary>
    /// The stand-in has no InTouch module, so it is never licensed.
    /// </summary>
    public static bool IsLicensed
    {
      get { return false; }
    }
  }
}

namespace SIMS.Processes
{
  /// <summary>
  /// Visits to and from the school.
  /// </summary>
  public partial class InternalVisitProcess
  {
    public static InternalVisitProcess Instance { get; } = new InternalVisitProcess();

    /// <summary>
    /// The kinds of visit (the lookup table's VisitType values).
    /// </summary>
    public EntityCollection<VisitType> GetVisitTypes()
    {
      return LookupStore.Get<VisitType>();
    }
  }
}
