// Stand-in for the school MIS client library (SIMS .net); see README.md, "Stand-ins".
using System;

namespace SIMS.Entities
{
  /// <summary>
  /// The codes of the kinds of user defined field.
  /// </summary>
  public static partial class UDFFieldType
  {
    public const string STRING1_CODE = "STRING1";
    public const string STRINGM_CODE = "STRINGM";
    public const string DATE_CODE = "DATE";
    public const string INTEGER_CODE = "INTEGER";
    public const string DOUBLE_CODE = "DOUBLE";
    public const string DOUBLE2_CODE = "DOUBLE2";
    public const string BOOLEAN_CODE = "BOOLEAN";
    public const string LOOKUP1_CODE = "LOOKUP1";
    public const string ASPECT_CODE = "ASPECT";
  }

  /// <summary>
  /// The kind of entity a user defined field is held on, such as a person.
  /// </summary>
  public partial class RootEntityType : AbstractDataLookup
  {
    public int RootEntityTypeID
    {
      get { return ID; }
    }
  }

  /// <summary>
  /// The part of an entity a user defined field is for, such as a person's contact record.
  /// </summary>
  public partial class SubEntityType : AbstractDataLookup
  {
    public int SubEntityTypeID
    {
      get { return ID; }
    }
  }

  public partial class UDFFieldSubEntityType
  {
    public SubEntityType SubEntityType { get; set; } = new SubEntityType();
  }

  public partial class LookupValue : AbstractDataLookup { }

  public partial class LookupType
  {
    public EntityCollection<LookupValue> LookupValues { get; } = new EntityCollection<LookupValue>();
  }

  /// <summary>
  /// A user defined field: its entity types, kind and bounds.
  /// </summary>
  public partial class UDFSimpleField
  {
    public int FieldID { get; set; }
    public string Description { get; set; }
    public string FieldTypeCode { get; set; }
    public RootEntityType RootEntityType { get; set; } = new RootEntityType();
    public EntityCollection<UDFFieldSubEntityType> FieldSubEntityTypes { get; } = new EntityCollection<UDFFieldSubEntityType>();
    public LookupType LookupType { get; set; } = new LookupType();
    public int MinValueI { get; set; }
    public int MaxValueI { get; set; } = int.MaxValue;
    public DateTime MinValueDT { get; set; } = DateTimeAttribute.DatabaseMinimum;
    public DateTime MaxValueDT { get; set; } = DateTime.MaxValue;
    public double MinValueD { get; set; } = double.MinValue;
    public double MaxValueD { get; set; } = double.MaxValue;
  }

  /// <summary>
  /// A person's value of a user defined field; TypedValueAttribute is of the field's kind.
  /// </summary>
  public partial class UDFValue
  {
    internal UDFValue( UDFSimpleField field )
    {
      Field = field;
      switch( field.FieldTypeCode )
      {
        case UDFFieldType.DATE_CODE: TypedValueAttribute = new DateAttribute(); break;
        case UDFFieldType.INTEGER_CODE: TypedValueAttribute = new IntegerAttribute(); break;
        case UDFFieldType.DOUBLE_CODE: case UDFFieldType.DOUBLE2_CODE: TypedValueAttribute = new DoubleAttribute(); break;
        case UDFFieldType.BOOLEAN_CODE: TypedValueAttribute = new BoolAttribute(); break;
        case UDFFieldType.LOOKUP1_CODE: TypedValueAttribute = new EntityAttribute(); break;
        default: TypedValueAttribute = new StringAttribute(); break;
      }
    }

    public UDFSimpleField Field { get; }
    public AbstractAttribute TypedValueAttribute { get; }

    public int FieldID
    {
      get { return Field.FieldID; }
    }

    public string FieldTypeCode
    {
      get { return Field.FieldTypeCode; }
    }
  }
}
