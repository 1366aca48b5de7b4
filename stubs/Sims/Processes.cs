// Stand-in for the school MIS client library (SIMS .net); see README.md, "Stand-ins".
using System;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using DatabaseCommandCreator;
using SIMS.Entities;

namespace SIMS.Processes
{
  /// <summary>
  /// Base of the processes: builds the command that a method's [DatabaseCommand] names.
  /// </summary>
  public abstract partial class AbstractProcess
  {
    /// <summary>
    /// The command named by the nearest calling method that has a [DatabaseCommand], on
    /// Cache.CurrentDatabase.
    /// </summary>
    protected IDbCommand createDatabaseCommandFromAttribute()
    {
      return createDatabaseCommandFromAttribute( Cache.CurrentDatabase );
    }

    /// <summary>
    /// The command named by the nearest calling method that has a [DatabaseCommand], on the
    /// given database.
    /// </summary>
    protected IDbCommand createDatabaseCommandFromAttribute( Database database )
    {
      foreach( StackFrame frame in new StackTrace().GetFrames() )
      {
        DatabaseCommandAttribute attribute = frame.GetMethod()?.GetCustomAttribute<DatabaseCommandAttribute>();
        if( attribute != null )
          return database.CreateCommand( attribute.StoredProcedureName );
      }
      throw new InvalidOperationException( "No calling method has a DatabaseCommand attribute." );
    }
  }

  /// <summary>
  /// Base of the processes that third parties derive from.
  /// </summary>
  public abstract partial class ProcessBase : AbstractProcess
  {
  }

  /// <summary>
  /// Loads the cached entities of a signed-in user: the school and the system configuration
  /// (region and addressee formats).
  /// </summary>
  public partial class MaintainCache
  {
    public MaintainCache( Database database, SystemUser user )
    {
      DataTable school = database.RetrieveDataTable( database.CreateCommand( "SELECT school_id, school_name, lea_number, lea_name, school_number FROM sims.school" ) );
      Cache.CurrentSchool = new School( school.Rows[0] );
      SystemConfigurationCache.ExtendedRegionCode = (string)database.RetrieveScalar( database.CreateCommand( "SELECT extended_region_code FROM sims.system_configuration" ) );
      StudentCache.ParentalAddresseeFormat = Enum.Parse<ParentalAddresseeFormatType>( (string)database.RetrieveScalar( database.CreateCommand( "SELECT parental_addressee_format FROM sims.system_configuration" ) ) );
      StudentCache.ContactAddresseeFormat = Enum.Parse<ContactAddresseeFormat>( (string)database.RetrieveScalar( database.CreateCommand( "SELECT contact_addressee_format FROM sims.system_configuration" ) ) );
    }
  }

  /// <summary>
  /// Communication through a web service, which the stand-in does not have: its databases are
  /// never connected that way (Database.ConnectedViaWebService is false).
  /// </summary>
  public static partial class WebServer
  {
    public static string ConnectionString;
    public static string DatabaseServerVersion;
    public static string DataBaseType;

    public static void InitiateWebServiceCommunication( string url, string database )
    {
      throw new NotSupportedException( "The stand-in has no web service." );
    }

    public static void EstablishRemoteConnection()
    {
      throw new NotSupportedException( "The stand-in has no web service." );
    }
  }
}
