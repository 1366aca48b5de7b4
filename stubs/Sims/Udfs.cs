// Stand-in for the school MIS client library (SIMS .net); see README.md, "Stand-ins".
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using SIMS.Entities;

namespace SIMS.Entities
{
  public partial class UDFSimpleField
  {
    public bool Active { get; set; } = true;
  }

  public partial class UDFCache
  {
    /// <summary>
    /// Every user defined field (the udf_field table) with the entity types it is held on, its
    /// bounds (kept as text and read as its type takes them) and its lookup values; read when
    /// first used after Populate.
    /// </summary>
    public static EntityCollection<UDFSimpleField> UDFFields
    {
      get { return LookupStore.Cached( "udf/UDFSimpleField", readFields ); }
    }

    private static EntityCollection<UDFSimpleField> readFields()
    {
      EntityCollection<UDFSimpleField> fields = new EntityCollection<UDFSimpleField>();
      foreach( DataRow row in table( "SELECT field_id, description, field_type, root_entity_type_id, active, min_value, max_value FROM sims.udf_field ORDER BY field_id" ) )
      {
        UDFSimpleField field = new UDFSimpleField
        {
          FieldID = (int)row["field_id"],
          Description = row["description"] as string,
          FieldTypeCode = row["field_type"] as string,
          Active = (bool)row["active"],
          RootEntityType = GetRootEntityTypes().ItemByID( (int)row["root_entity_type_id"] )
        };
        if( row["min_value"] is string min && row["max_value"] is string max )
        {
          switch( field.FieldTypeCode )
          {
            case UDFFieldType.DATE_CODE:
              field.MinValueDT = DateTime.Parse( min, CultureInfo.InvariantCulture );
              field.MaxValueDT = DateTime.Parse( max, CultureInfo.InvariantCulture );
              break;
            case UDFFieldType.DOUBLE_CODE: case UDFFieldType.DOUBLE2_CODE:
              field.MinValueD = double.Parse( min, CultureInfo.InvariantCulture );
              field.MaxValueD = double.Parse( max, CultureInfo.InvariantCulture );
              break;
            default:
              field.MinValueI = int.Parse( min, CultureInfo.InvariantCulture );
              field.MaxValueI = int.Parse( max, CultureInfo.InvariantCulture );
              break;
          }
        }
        foreach( DataRow sub in table( "SELECT sub_entity_type_id FROM sims.udf_field_sub_entity_type WHERE field_id = @id", field.FieldID ) )
          field.FieldSubEntityTypes.Add( new UDFFieldSubEntityType { SubEntityType = GetSubEntityTypes().ItemByID( (int)sub["sub_entity_type_id"] ) } );
        foreach( DataRow value in table( "SELECT lookup_value_id, code, description, active FROM sims.udf_lookup_value WHERE field_id = @id ORDER BY lookup_value_id", field.FieldID ) )
          field.LookupType.LookupValues.Add( new LookupValue { ID = (int)value["lookup_value_id"], Code = value["code"] as string, Description = value["description"] as string, Active = (bool)value["active"] } );
        fields.Add( field );
      }
      return fields;
    }

    private static DataRowCollection table( string sql, int id = 0 )
    {
      return Cache.CurrentDatabase.Query( sql, Array.Empty<IDataParameter>(), ( "@id", id ) ).Tables[0].Rows;
    }
  }
}

namespace SIMS.Processes
{
  internal static partial class PeopleStore
  {
    /// <summary>
    /// Fills values with one value of each active user defined field that is held on the root
    /// entity type and is for the sub entity type (their codes: "PER"/"APP", "STU"/"CON"/"APL"),
    /// with what the owner (the person or application) has stored; the others stay null.
    /// </summary>
    internal static void LoadUdfValues( EntityCollection<UDFValue> values, string rootCode, string subCode, int ownerId )
    {
      DataTable stored = Table( "SELECT field_id, value FROM sims.udf_value WHERE owner_id = @owner", ( "@owner", ownerId ) );
      foreach( UDFSimpleField field in UDFCache.UDFFields.Where( f => f.Active && f.RootEntityType?.Code == rootCode && f.FieldSubEntityTypes.Any( s => s.SubEntityType?.Code == subCode ) ) )
      {
        UDFValue value = new UDFValue( field );
        string text = stored.Rows.Cast<DataRow>().Where( r => Convert.ToInt32( r["field_id"] ) == field.FieldID ).Select( r => r["value"] as string ).FirstOrDefault();
        if( text != null )
        {
          switch( value.TypedValueAttribute )
          {
            case DateTimeAttribute date: date.Value = DateTime.Parse( text, CultureInfo.InvariantCulture ); break;
            case IntegerAttribute integer: integer.Value = int.Parse( text, CultureInfo.InvariantCulture ); break;
            case DoubleAttribute number: number.Value = double.Parse( text, CultureInfo.InvariantCulture ); break;
            case BoolAttribute flag: flag.Value = bool.Parse( text ); break;
            case EntityAttribute lookup: lookup.Value = field.LookupType.LookupValues.ItemByID( int.Parse( text, CultureInfo.InvariantCulture ) ); break;
            case StringAttribute s: s.Value = text; break;
          }
        }
        values.Add( value );
      }
    }

    /// <summary>
    /// Writes the owner's values: a null one is removed, the others kept as text.
    /// </summary>
    internal static void SaveUdfValues( IEnumerable<UDFValue> values, int ownerId )
    {
      foreach( UDFValue value in values )
      {
        AbstractAttribute attribute = value.TypedValueAttribute;
        string text = attribute.IsNull ? null : attribute switch
        {
          DateTimeAttribute date => date.Value.ToString( "yyyy-MM-dd", CultureInfo.InvariantCulture ),
          EntityAttribute lookup => Convert.ToString( ( (LookupValue)lookup.Value ).ID, CultureInfo.InvariantCulture ),
          DoubleAttribute number => number.Value.ToString( "R", CultureInfo.InvariantCulture ),
          IntegerAttribute integer => integer.Value.ToString( CultureInfo.InvariantCulture ),
          BoolAttribute flag => flag.Value.ToString(),
          _ => ( (StringAttribute)attribute ).Value
        };
        if( text == null )
          Execute( "DELETE FROM sims.udf_value WHERE field_id = @field AND owner_id = @owner", ( "@field", value.FieldID ), ( "@owner", ownerId ) );
        else
          Execute( "INSERT INTO sims.udf_value (field_id, owner_id, value) VALUES (@field, @owner, @value) ON CONFLICT (field_id, owner_id) DO UPDATE SET value = @value", ( "@field", value.FieldID ), ( "@owner", ownerId ), ( "@value", text ) );
      }
    }
  }
}
