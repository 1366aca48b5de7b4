// Stand-in for the school MIS client library (SIMS .net); see README.md, "Stand-ins".
using System;
using System.Collections.ObjectModel;
using System.Data;
using SIMS.Processes;

namespace SIMS.Entities
{
  public enum SecurityModeEnum { SIMS, WINDOWS, AUTOLOGON }

  public enum ExpiryStatusIndicator { Continue, Expired, ExpiryDateWarning }

  /// <summary>
  /// What the signed-in session shares: its database, user and school.
  /// </summary>
  public static partial class Cache
  {
    public enum EnvironmentMode { NORMAL }

    public static Database CurrentDatabase { get; set; }
    public static SystemUser CurrentUser { get; set; }
    public static School CurrentSchool { get; set; }
    public static SecurityModeEnum SecurityMode { get; set; }
    public static EnvironmentMode CurrentEnvironmentMode { get; set; }
    public static string ModuleCode { get; set; }
    public static bool ThirdPartyLogin { get; set; }
    public static bool EnhancedSecurityChecking { get; set; }

    /// <summary>
    /// Seconds a command may run, as ADO.NET's default.
    /// </summary>
    public static int CommandTimeOut { get; set; } = 30;
  }

  /// <summary>
  /// The region and software expiry state of the system.
  /// </summary>
  public static partial class SystemConfigurationCache
  {
    public static string ExtendedRegionCode { get; set; }
    public static ExpiryStatusIndicator ExpiryStatus { get; set; }
    public static int ExpiryCountdownDays { get; set; }
  }

  public partial class DatabaseMode
  {
    public DatabaseMode( bool value )
    {
    }
  }

  /// <summary>
  /// The school of the database.
  /// </summary>
  public partial class School
  {
    public School( DataRow row )
    {
      SchoolId = (int)row["school_id"];
      SchoolName = row["school_name"] as string;
      LEANumber = row["lea_number"] as string;
      LEAName = row["lea_name"] as string;
      SchoolNumber = row["school_number"] as string;
    }

    public int SchoolId { get; }
    public string SchoolName { get; }
    public string LEANumber { get; }
    public string LEAName { get; }
    public string SchoolNumber { get; }
  }

  /// <summary>
  /// A user signed on to the MIS.
  /// </summary>
  public partial class SystemUser
  {
    public int Signature { get; set; }
    public string Password { get; set; }
    public string Login { get; set; }
    public int PersonID { get; set; }
    public string ExternalID { get; set; }
    public string ShortName { get; set; }

    /// <summary>
    /// Takes the person and names from the user's row.
    /// </summary>
    public void Populate( DataRowCollection rows, DataColumnCollection columns )
    {
      foreach( DataRow row in rows )
      {
        PersonID = (int)row["person_id"];
        ExternalID = row["external_id"] as string;
        ShortName = row["short_name"] as string;
      }
    }
  }

  /// <summary>
  /// One signature (session) on the database.
  /// </summary>
  public partial class Signature
  {
    public Signature( DataRow row )
    {
    }
  }

  public partial class SignatureCollection : Collection<Signature>
  {
  }

  /// <summary>
  /// Where a database was moved to.
  /// </summary>
  public partial class RedirectInformation
  {
    public RedirectInformation()
    {
    }

    public RedirectInformation( DataRow row )
    {
      Original_dbServer = row["original_dbServer"] as string;
      Original_dbName = row["original_dbName"] as string;
      New_dbServer = row["new_dbServer"] as string;
      New_dbName = row["new_dbName"] as string;
    }

    public string Original_dbServer { get; set; }
    public string Original_dbName { get; set; }
    public string New_dbServer { get; set; }
    public string New_dbName { get; set; }
  }

  /// <summary>
  /// Marks a class as published for SIMS .net, for third parties, or both.
  /// </summary>
  [AttributeUsage( AttributeTargets.Class )]
  public partial class ThirdPartyPublicationAttribute : Attribute
  {
    [Flags]
    public enum enumType { SimsNet = 1, ThirdParty = 2 }

    public ThirdPartyPublicationAttribute( enumType types )
    {
    }
  }
}
