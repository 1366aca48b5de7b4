// Stand-in for the school MIS client library (SIMS .net); see README.md, "Stand-ins".
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SIMS.Entities
{
  public enum InformationDomainEnum { StudentYoungCarer, RETRIEVAL_RESPONSE }

  /// <summary>
  /// One value of an entity, which can be null; a required one that is null is a validation error.
  /// </summary>
  public abstract partial class AbstractAttribute
  {
    protected AbstractAttribute()
    {
    }

    protected AbstractAttribute( InformationDomainEnum domain )
    {
    }

    /// <summary>
    /// True when the attribute has no value; setting it true clears the value.
    /// </summary>
    public abstract bool IsNull { get; set; }

    /// <summary>
    /// A required attribute is reported when it is null.
    /// </summary>
    public bool Required { get; set; }

    /// <summary>
    /// The name that validation messages give.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// The message of this attribute's fault, or null when it is valid.
    /// </summary>
    public virtual string Validate()
    {
      return Required && IsNull ? $"{Name} is required." : null;
    }

    /// <summary>
    /// Adds to errors one error for each invalid attribute of the entity (its public
    /// XxxAttribute properties).
    /// </summary>
    public static bool Valid( object entity, ValidationErrors errors )
    {
      int before = errors.Count;
      if( entity == null )
        return true;
      foreach( PropertyInfo property in entity.GetType().GetProperties( BindingFlags.Public | BindingFlags.Instance ) )
      {
        if( !typeof( AbstractAttribute ).IsAssignableFrom( property.PropertyType ) || property.GetIndexParameters().Length > 0 )
          continue;
        AbstractAttribute attribute = (AbstractAttribute)property.GetValue( entity );
        string message = attribute?.Validate();
        if( message != null )
          errors.Add( new ValidationError( message ) );
      }
      return errors.Count == before;
    }
  }

  /// <summary>
  /// An attribute holding a value of type T.
  /// </summary>
  public abstract partial class ValueAttribute<T> : AbstractAttribute
  {
    private T value;
    private bool isNull = true;

    protected ValueAttribute()
    {
    }

    protected ValueAttribute( InformationDomainEnum domain ) : base( domain )
    {
    }

    public T Value
    {
      get { return value; }
      set
      {
        this.value = value;
        isNull = value == null;
      }
    }

    public override bool IsNull
    {
      get { return isNull; }
      set
      {
        isNull = value;
        if( value )
          this.value = default( T );
      }
    }

    public override string ToString()
    {
      return isNull ? string.Empty : Convert.ToString( value );
    }
  }

  public partial class StringAttribute : ValueAttribute<string>
  {
    /// <summary>
    /// The longest value allowed; 0 for no limit.
    /// </summary>
    public int MaxLength { get; set; }

    public override string Validate()
    {
      if( MaxLength > 0 && Value != null && Value.Length > MaxLength )
        return $"{Name} must be at most {MaxLength} character(s) long.";
      return Required && string.IsNullOrWhiteSpace( Value ) ? $"{Name} is required." : null;
    }
  }

  public partial class IntegerAttribute : ValueAttribute<int>
  {
  }

  public partial class DoubleAttribute : ValueAttribute<double>
  {
    internal DoubleAttribute()
    {
    }
  }

  public partial class BoolAttribute : ValueAttribute<bool>
  {
  }

  /// <summary>
  /// A date and time; values outside the database's range (1/1/1753 to 31/12/9999, or the
  /// bounds given) are invalid.
  /// </summary>
  public partial class DateTimeAttribute : ValueAttribute<DateTime>
  {
    public static readonly DateTime DatabaseMinimum = new DateTime( 1753, 1, 1 );

    public DateTimeAttribute()
    {
    }

    public DateTimeAttribute( InformationDomainEnum domain ) : base( domain )
    {
    }

    public DateTime Minimum { get; set; } = DatabaseMinimum;
    public DateTime Maximum { get; set; } = DateTime.MaxValue;

    public override string Validate()
    {
      if( !IsNull && ( Value < Minimum || Value > Maximum ) )
        return $"{Name} '{Value:d}' must be between {Minimum:d} and {Maximum:d}.";
      return base.Validate();
    }
  }

  public partial class DateAttribute : DateTimeAttribute
  {
    internal DateAttribute()
    {
    }

    public DateAttribute( InformationDomainEnum domain ) : base( domain )
    {
    }
  }

  /// <summary>
  /// Any object, such as a photo's bytes.
  /// </summary>
  public partial class ObjectAttribute : ValueAttribute<object>
  {
  }

  /// <summary>
  /// A reference to another entity, such as a lookup value; its members (Description, ...) are
  /// read as those of the entity it holds.
  /// </summary>
  public partial class EntityAttribute : ValueAttribute<dynamic>
  {
  }

  /// <summary>
  /// A reference to an entity of type T.
  /// </summary>
  public partial class EntityAttribute<T> : EntityAttribute where T : class
  {
    public new T Value
    {
      get { return base.Value as T; }
      set { base.Value = value; }
    }
  }

  /// <summary>
  /// An attribute holding a collection of entities.
  /// </summary>
  public partial class ListAttribute : ValueAttribute<EntityCollection>, IEnumerable
  {
    public ListAttribute( EntityCollection collection )
    {
      Value = collection;
    }

    /// <summary>
    /// Adds to the collection.
    /// </summary>
    public void Add( object item )
    {
      Value.Add( item );
    }

    public void Remove( object item )
    {
      Value.Remove( item );
    }

    /// <summary>
    /// The faults of the entities in the collection.
    /// </summary>
    public ValidationErrors Validate()
    {
      ValidationErrors errors = Value.ValidationErrors;
      foreach( SchoolHistory history in Value.OfType<SchoolHistory>() )
        foreach( ValidationError error in history.Faults() )
          errors.Add( error );
      return errors;
    }

    public ValidationErrors ValidationErrors
    {
      get { return Validate(); }
    }

    public bool Valid()
    {
      return Validate().Count == 0;
    }

    public IEnumerator GetEnumerator()
    {
      return ( Value ?? new EntityCollection() ).GetEnumerator();
    }
  }

  /// <summary>
  /// One validation fault.
  /// </summary>
  public partial class ValidationError
  {
    public ValidationError( string message )
    {
      Message = message;
    }

    public string Message { get; }

    public override string ToString()
    {
      return Message;
    }
  }

  public partial class ValidationErrors : EntityCollection<ValidationError>
  {
  }

  /// <summary>
  /// A list of entities. Value is the collection itself, as the MIS's collection attributes give.
  /// </summary>
  public partial class EntityCollection : IList
  {
    protected readonly List<object> items = new List<object>();

    public int Count
    {
      get { return items.Count; }
    }

    public EntityCollection Value
    {
      get { return this; }
    }

    public void Add( object item )
    {
      items.Add( item );
    }

    public void Remove( object item )
    {
      items.Remove( item );
    }

    public void Clear()
    {
      items.Clear();
    }

    public bool Contains( object item )
    {
      return items.Contains( item );
    }

    /// <summary>
    /// The entity with the given ID, or null.
    /// </summary>
    public object ItemByID( int id )
    {
      return items.OfType<IIDEntity>().FirstOrDefault( i => i.ID == id );
    }

    /// <summary>
    /// The entity with the given code, or null.
    /// </summary>
    public object ItemByCode( string code )
    {
      return items.OfType<IIDCodeDescriptionEntity>().FirstOrDefault( i => string.Equals( i.Code, code, StringComparison.OrdinalIgnoreCase ) );
    }

    /// <summary>
    /// The faults of the entities in the collection.
    /// </summary>
    public ValidationErrors ValidationErrors
    {
      get
      {
        ValidationErrors errors = new ValidationErrors();
        foreach( object item in items )
          AbstractAttribute.Valid( item, errors );
        return errors;
      }
    }

    public IEnumerator GetEnumerator()
    {
      return items.GetEnumerator();
    }

    int IList.Add( object value )
    {
      Add( value );
      return items.Count - 1;
    }

    object IList.this[ int index ]
    {
      get { return items[index]; }
      set { items[index] = value; }
    }

    int IList.IndexOf( object value ) => items.IndexOf( value );
    void IList.Insert( int index, object value ) => items.Insert( index, value );
    void IList.RemoveAt( int index ) => items.RemoveAt( index );
    bool IList.IsFixedSize => false;
    bool IList.IsReadOnly => false;
    void ICollection.CopyTo( Array array, int index ) => ( (ICollection)items ).CopyTo( array, index );
    bool ICollection.IsSynchronized => false;
    object ICollection.SyncRoot => items;
  }

  /// <summary>
  /// A list of entities of type T.
  /// </summary>
  public partial class EntityCollection<T> : EntityCollection, IEnumerable<T>
  {
    public EntityCollection()
    {
    }

    public EntityCollection( IEnumerable<T> items )
    {
      foreach( T item in items )
        Add( item );
    }

    public new T ItemByID( int id )
    {
      return (T)base.ItemByID( id );
    }

    public new T ItemByCode( string code )
    {
      return (T)base.ItemByCode( code );
    }

    /// <summary>
    /// The entity with the given code, or null.
    /// </summary>
    public T Item( string code )
    {
      return ItemByCode( code );
    }

    public new IEnumerator<T> GetEnumerator()
    {
      return items.Cast<T>().GetEnumerator();
    }
  }
}
