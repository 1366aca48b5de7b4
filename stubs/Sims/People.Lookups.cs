// Stand-in for the school MIS client library (SIMS .net); see README.md, "Stand-ins".
using System;
using System.Collections.Generic;
using System.Data;
using SIMS.Processes;

namespace SIMS.Entities
{
  /// <summary>
  /// An entity with an ID.
  /// </summary>
  public partial interface IIDEntity
  {
    int ID { get; }
  }

  /// <summary>
  /// An entity with an ID, a code and a description, such as a lookup value.
  /// </summary>
  public partial interface IIDCodeDescriptionEntity : IIDEntity
  {
    string Code { get; }
    string Description { get; }
  }

  /// <summary>
  /// A value of one of the MIS's lookup lists (the stand-in's lookup table, by type name),
  /// which can be made inactive.
  /// </summary>
  public partial class AbstractLookup : IIDCodeDescriptionInactiveEntity, IComparable
  {
    public IntegerAttribute IDAttribute { get; } = new IntegerAttribute();
    public StringAttribute CodeAttribute { get; } = new StringAttribute();
    public StringAttribute DescriptionAttribute { get; } = new StringAttribute();

    public int ID
    {
      get { return IDAttribute.Value; }
      set { IDAttribute.Value = value; }
    }

    public string Code
    {
      get { return CodeAttribute.Value; }
      set { CodeAttribute.Value = value; }
    }

    public string Description
    {
      get { return DescriptionAttribute.Value; }
      set { DescriptionAttribute.Value = value; }
    }

    public bool Active { get; set; } = true;

    public override string ToString()
    {
      return Description;
    }

    public override bool Equals( object obj )
    {
      return obj is AbstractLookup other && other.GetType() == GetType() && other.ID == ID;
    }

    public override int GetHashCode()
    {
      return ID;
    }

    /// <summary>
    /// Values sort by description.
    /// </summary>
    public int CompareTo( object obj )
    {
      return string.Compare( Description, ( obj as AbstractLookup )?.Description, StringComparison.OrdinalIgnoreCase );
    }
  }

  /// <summary>
  /// Reads the lookup lists from the database and keeps them until the caches are populated
  /// again.
  /// </summary>
  internal static partial class LookupStore
  {
    private static readonly Dictionary<string, EntityCollection> lists = new Dictionary<string, EntityCollection>();
    private static Database loadedFrom;

    /// <summary>
    /// The active values of lookup type T (the lookup table's rows whose type is T's name), in
    /// display order.
    /// </summary>
    internal static EntityCollection<T> Get<T>() where T : AbstractLookup, new()
    {
      return Get<T>( typeof( T ).Name );
    }

    internal static EntityCollection<T> Get<T>( string lookupType ) where T : AbstractLookup, new()
    {
      lock( lists )
      {
        if( loadedFrom != Cache.CurrentDatabase )
        {
          lists.Clear();
          loadedFrom = Cache.CurrentDatabase;
        }
        string key = lookupType + "/" + typeof( T ).Name;
        if( lists.TryGetValue( key, out EntityCollection list ) )
          return (EntityCollection<T>)list;

        EntityCollection<T> values = new EntityCollection<T>();
        DataTable table = Cache.CurrentDatabase.Query( "SELECT lookup_id, code, description, active FROM sims.lookup WHERE lookup_type = @type ORDER BY display_order, description", Array.Empty<IDataParameter>(), ( "@type", lookupType ) ).Tables[0];
        foreach( DataRow row in table.Rows )
          values.Add( new T { ID = (int)row["lookup_id"], Code = row["code"] as string, Description = row["description"] as string, Active = (bool)row["active"] } );
        lists[key] = values;
        return values;
      }
    }

    /// <summary>
    /// The value of type T with the given description, or null.
    /// </summary>
    internal static T Find<T>( string description ) where T : AbstractLookup, new()
    {
      if( description == null )
        return null;
      foreach( T value in Get<T>() )
        if( string.Equals( value.Description, description, StringComparison.OrdinalIgnoreCase ) )
          return value;
      return null;
    }

    /// <summary>
    /// Forgets the lists read, so the next use reads them again.
    /// </summary>
    internal static void Clear()
    {
      lock( lists )
        lists.Clear();
    }
  }
}
