// Stand-in for the school MIS client library (SIMS .net); see README.md, "Stand-ins".
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using DatabaseCommandCreator;
using SIMS.Processes;

namespace SIMS.Entities
{
  public abstract partial class AbstractAttribute
  {
    /// <summary>
    /// The value as a command parameter takes it: null when there is none.
    /// </summary>
    internal virtual object ParameterValue
    {
      get { return null; }
    }
  }

  public abstract partial class ValueAttribute<T>
  {
    internal override object ParameterValue
    {
      get { return IsNull ? null : (object)Value; }
    }
  }

  /// <summary>
  /// The performance categories (ids) that an aspect is reported under.
  /// </summary>
  public partial class PerformanceCategorys : Collection<int>
  {
  }

  /// <summary>
  /// An assessment aspect as lists show it.
  /// </summary>
  public partial class ASMAspectSummary : IIDEntity
  {
    /// <summary>
    /// 0 until the aspect is saved.
    /// </summary>
    public int ID { get; set; }
    public string Description { get; set; }
    public string ColumnHeader { get; set; }
    public bool Active { get; set; }
  }

  /// <summary>
  /// An assessment aspect, as MaintainAspect loads, checks and saves it.
  /// </summary>
  public partial class ASMAspect : ASMAspectSummary
  {
    public string DefaultName { get; set; }
    public string DefaultDescription { get; set; }

    /// <summary>
    /// One letter of the aspect's type: "C" Comment, "G" Grade, "I" Integer, "D" Decimal.
    /// </summary>
    public string AspectTypeCode { get; set; }

    public PerformanceCategorys AspectPerformanceCategorys { get; set; } = new PerformanceCategorys();

    /// <summary>
    /// The categories that a save links the aspect to: the aspect's own.
    /// </summary>
    public PerformanceCategorys PerformanceCategorys
    {
      get { return AspectPerformanceCategorys; }
    }

    /// <summary>
    /// The rules that MaintainAspect.Valid found broken.
    /// </summary>
    public ValidationErrors validationErrors { get; } = new ValidationErrors();

    /// <summary>
    /// Whether results have been recorded against the aspect.
    /// </summary>
    internal bool InUse { get; set; }

    /// <summary>
    /// Takes the aspect from its row, its categories from the second table and its use from the
    /// third (the tables of sims.asm_pix_MaintainAspect_Populate_v7).
    /// </summary>
    public void Populate( DataRow row, DataColumnCollection columns, DataTable categories, DataTable usage )
    {
      ID = (int)row["aspect_id"];
      DefaultName = row["name"] as string;
      Description = DefaultDescription = row["description"] as string;
      ColumnHeader = row["column_heading"] as string;
      AspectTypeCode = row["aspect_type_code"] as string;
      Active = (bool)row["active"];
      AspectPerformanceCategorys = new PerformanceCategorys();
      foreach( DataRow category in categories.Rows )
        AspectPerformanceCategorys.Add( (int)category["category_id"] );
      InUse = usage.Rows.Count > 0 && Convert.ToInt32( usage.Rows[0]["results"] ) > 0;
    }
  }

  public partial class PerformanceCache
  {
    /// <summary>
    /// The Assessment Manager module, that imported results are recorded under; read from
    /// Cache.CurrentDatabase when used.
    /// </summary>
    public static AbstractDataLookup AMModule
    {
      get
      {
        DataTable module = Cache.CurrentDatabase.Query( "SELECT module_id, code, description FROM sims.asm_module WHERE code = 'AM'", Array.Empty<IDataParameter>() ).Tables[0];
        return module.Rows.Count == 0 ? null : new AbstractDataLookup { ID = (int)module.Rows[0]["module_id"], Code = (string)module.Rows[0]["code"], Description = module.Rows[0]["description"] as string };
      }
    }
  }

  /// <summary>
  /// A change that the database refused.
  /// </summary>
  public partial class DatabaseException : System.Exception
  {
    public DatabaseException( string message ) : base( message )
    {
    }
  }

  public partial class DatabaseExceptionDuplicateAspectName : DatabaseException
  {
    public DatabaseExceptionDuplicateAspectName( string name ) : base( $"An aspect named '{name}' already exists." )
    {
    }
  }

  public partial class DatabaseExceptionDuplicateAspectHeading : DatabaseException
  {
    public DatabaseExceptionDuplicateAspectHeading( string heading ) : base( $"An aspect with the column heading '{heading}' already exists." )
    {
    }
  }

  public partial class DatabaseExceptionAspectInactiveInUse : DatabaseException
  {
    public DatabaseExceptionAspectInactiveInUse( string name ) : base( $"The aspect '{name}' has results and cannot be made inactive." )
    {
    }
  }
}

namespace DatabaseCommandCreator
{
  public partial class DatabaseCommandCreator
  {
    /// <summary>
    /// Adds a named input parameter of an attribute's value; a null one is sent as DBNull.
    /// </summary>
    public static void addCommandParameter( IDbCommand command, string name, SIMS.Entities.AbstractAttribute value )
    {
      addCommandParameter( command, name, value.ParameterValue );
    }
  }
}

namespace SIMS.Processes
{
  using SIMS.Entities;

  public abstract partial class AbstractProcess : DatabaseCommandCreator.DatabaseCommandCreator
  {
    /// <summary>
    /// The command named by the nearest calling method that has a [DatabaseCommand], on
    /// Cache.CurrentDatabase; the type is the process the command belongs to.
    /// </summary>
    protected IDbCommand createDatabaseCommandFromAttribute( Type process )
    {
      return createDatabaseCommandFromAttribute( Cache.CurrentDatabase );
    }
  }

  public sealed partial class DatabaseTransaction
  {
    /// <summary>
    /// A transaction on Cache.CurrentDatabase.
    /// </summary>
    public DatabaseTransaction() : this( Cache.CurrentDatabase )
    {
    }
  }

  /// <summary>
  /// Checks and saves an assessment aspect (sims.asm_aspect) on Cache.CurrentDatabase.
  /// </summary>
  public partial class MaintainAspect : ProcessBase
  {
    public ASMAspect AspectEntity { get; set; }

    /// <summary>
    /// Lists the broken rules in AspectEntity.validationErrors; true when there are none.
    /// </summary>
    public bool Valid()
    {
      ValidationErrors errors = AspectEntity.validationErrors;
      errors.Clear();
      if( string.IsNullOrWhiteSpace( AspectEntity.DefaultName ) )
        errors.Add( new ValidationError( "Name must be entered." ) );
      else if( AspectEntity.DefaultName.Length > 100 )
        errors.Add( new ValidationError( "Name must not be longer than 100 characters." ) );
      if( string.IsNullOrWhiteSpace( AspectEntity.ColumnHeader ) )
        errors.Add( new ValidationError( "Column Heading must be entered." ) );
      else if( AspectEntity.ColumnHeader.Length > 30 )
        errors.Add( new ValidationError( "Column Heading must not be longer than 30 characters." ) );
      if( ( AspectEntity.Description ?? "" ).Length > 255 )
        errors.Add( new ValidationError( "Description must not be longer than 255 characters." ) );
      if( !( AspectEntity.AspectTypeCode is "C" or "G" or "I" or "D" ) )
        errors.Add( new ValidationError( "Type must be chosen." ) );
      return errors.Count == 0;
    }

    /// <summary>
    /// Adds the aspect (its ID is then set) or updates it, and links it to the given categories.
    /// Another aspect of the same name or column heading, or making an aspect that has results
    /// inactive, is refused with a DatabaseException.
    /// </summary>
    public bool Save( PerformanceCategorys categories )
    {
      Database database = Cache.CurrentDatabase;
      ASMAspect aspect = AspectEntity;
      using( DatabaseTransaction transaction = new DatabaseTransaction( database ) )
      {
        (string, object)[] values = { ( "@id", aspect.ID ), ( "@name", aspect.DefaultName ), ( "@description", aspect.Description ), ( "@heading", aspect.ColumnHeader ), ( "@type", aspect.AspectTypeCode ), ( "@active", aspect.Active ) };
        DataTable clash = database.Query( "SELECT (SELECT COUNT(*) FROM sims.asm_aspect WHERE name = @name COLLATE NOCASE AND aspect_id <> @id) AS names, (SELECT COUNT(*) FROM sims.asm_aspect WHERE column_heading = @heading COLLATE NOCASE AND aspect_id <> @id) AS headings", Array.Empty<IDataParameter>(), values ).Tables[0];
        if( Convert.ToInt32( clash.Rows[0]["names"] ) > 0 )
          throw new DatabaseExceptionDuplicateAspectName( aspect.DefaultName );
        if( Convert.ToInt32( clash.Rows[0]["headings"] ) > 0 )
          throw new DatabaseExceptionDuplicateAspectHeading( aspect.ColumnHeader );
        if( !aspect.Active && aspect.InUse )
          throw new DatabaseExceptionAspectInactiveInUse( aspect.DefaultName );

        string save = aspect.ID == 0
          ? "INSERT INTO sims.asm_aspect (name, description, column_heading, aspect_type_code, active) VALUES (@name, @description, @heading, @type, @active); SELECT last_insert_rowid() AS aspect_id"
          : "UPDATE sims.asm_aspect SET name = @name, description = @description, column_heading = @heading, aspect_type_code = @type, active = @active WHERE aspect_id = @id; SELECT @id AS aspect_id";
        int id = Convert.ToInt32( database.Query( save, Array.Empty<IDataParameter>(), values ).Tables[0].Rows[0]["aspect_id"] );
        database.Query( "DELETE FROM sims.asm_aspect_category WHERE aspect_id = @id", Array.Empty<IDataParameter>(), ( "@id", id ) );
        foreach( int category in categories ?? new PerformanceCategorys() )
          database.Query( "INSERT INTO sims.asm_aspect_category (aspect_id, category_id) VALUES (@id, @category)", Array.Empty<IDataParameter>(), ( "@id", id ), ( "@category", category ) );
        transaction.Commit();
        aspect.ID = id;
      }
      return true;
    }
  }

  /// <summary>
  /// The import of results from an OfficeML (XML) sheet; sims.asm_pix_OfficeMLResultImport_Save
  /// saves them.
  /// </summary>
  public partial class OfficeMLResultImport : ProcessBase
  {
  }

  internal static partial class StoredProcedures
  {
    /// <summary>
    /// An aspect (@aspect_id) in three tables: its row, its performance categories and how many
    /// results it has.
    /// </summary>
    [DatabaseCommand( "sims.asm_pix_MaintainAspect_Populate_v7" )]
    private static DataSet maintainAspectPopulate( Database database, IDbCommand command )
    {
      return database.Query( "SELECT aspect_id, name, description, column_heading, aspect_type_code, active FROM sims.asm_aspect WHERE aspect_id = @aspect_id;"
        + " SELECT category_id FROM sims.asm_aspect_category WHERE aspect_id = @aspect_id;"
        + " SELECT COUNT(*) AS results FROM sims.asm_result WHERE aspect_id = @aspect_id", command.Parameters );
    }

    /// <summary>
    /// Saves the results of @ResultsXML (&lt;data&gt;&lt;row tid aid rsid rdate result sid adno/&gt;...),
    /// each replacing the person's earlier result for that aspect and result set, and returns how
    /// many were saved. An aspect or person that is not in the database is refused with a
    /// DatabaseException.
    /// </summary>
    [DatabaseCommand( "sims.asm_pix_OfficeMLResultImport_Save" )]
    private static DataSet officeMLResultImportSave( Database database, IDbCommand command )
    {
      Dictionary<string, object> parameters = command.Parameters.Cast<IDataParameter>().ToDictionary( p => p.ParameterName, p => p.Value );
      int saved = 0;
      foreach( XElement row in XDocument.Parse( (string)parameters["@ResultsXML"] ).Root.Elements( "row" ) )
      {
        (string, object)[] values =
        {
          ( "@aspect_id", int.Parse( (string)row.Attribute( "aid" ), CultureInfo.InvariantCulture ) ), ( "@person_id", int.Parse( (string)row.Attribute( "sid" ), CultureInfo.InvariantCulture ) ),
          ( "@result_set_id", int.Parse( (string)row.Attribute( "rsid" ), CultureInfo.InvariantCulture ) ), ( "@template_id", int.Parse( (string)row.Attribute( "tid" ), CultureInfo.InvariantCulture ) ),
          ( "@result_date", DateTime.ParseExact( (string)row.Attribute( "rdate" ), "MM/dd/yyyy", CultureInfo.InvariantCulture ) ), ( "@result", (string)row.Attribute( "result" ) ),
          ( "@entry_date", parameters["@ResultEntryDate"] ), ( "@operator_id", parameters["@Operator_id"] ), ( "@module_id", parameters["@module_id"] ), ( "@school_id", parameters["@school_id"] )
        };
        DataRow found = database.Query( "SELECT (SELECT COUNT(*) FROM sims.asm_aspect WHERE aspect_id = @aspect_id) AS aspects, (SELECT COUNT(*) FROM sims.person WHERE person_id = @person_id) AS persons", Array.Empty<IDataParameter>(), values ).Tables[0].Rows[0];
        if( Convert.ToInt32( found["aspects"] ) == 0 )
          throw new DatabaseException( $"Aspect {row.Attribute( "aid" )?.Value} does not exist." );
        if( Convert.ToInt32( found["persons"] ) == 0 )
          throw new DatabaseException( $"Person {row.Attribute( "sid" )?.Value} does not exist." );
        database.Query( "INSERT INTO sims.asm_result (aspect_id, person_id, result_set_id, template_id, result_date, result, entry_date, operator_id, module_id, school_id)"
          + " VALUES (@aspect_id, @person_id, @result_set_id, @template_id, @result_date, @result, @entry_date, @operator_id, @module_id, @school_id)"
          + " ON CONFLICT (aspect_id, person_id, result_set_id) DO UPDATE SET template_id = excluded.template_id, result_date = excluded.result_date, result = excluded.result,"
          + " entry_date = excluded.entry_date, operator_id = excluded.operator_id, module_id = excluded.module_id, school_id = excluded.school_id", Array.Empty<IDataParameter>(), values );
        saved++;
      }
      return database.Query( "SELECT @saved AS results_saved", Array.Empty<IDataParameter>(), ( "@saved", saved ) );
    }
  }
}
