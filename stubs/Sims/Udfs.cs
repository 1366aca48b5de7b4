// Stand-in for the school MIS client library (SIMS .net); see README.md, "Stand-ins".
using System;
using System.Data;
using System.Globalization;
using System.Linq;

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
