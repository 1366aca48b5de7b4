// Stand-in for the school MIS client library (SIMS .net); see README.md, "Stand-ins".
using System;
using System.Data;

namespace DatabaseCommandCreator
{
  /// <summary>
  /// Names the stored procedure a method runs; AbstractProcess.createDatabaseCommandFromAttribute
  /// reads it from the calling method.
  /// </summary>
  [AttributeUsage( AttributeTargets.Method )]
  public partial class DatabaseCommandAttribute : Attribute
  {
    public DatabaseCommandAttribute( string storedProcedureName )
    {
      StoredProcedureName = storedProcedureName;
    }

    public string StoredProcedureName { get; }

    /// <summary>
    /// The system the procedure belongs to, such as "SIMS".
    /// </summary>
    public string ID { get; set; }
  }

  /// <summary>
  /// Helpers for building commands.
  /// </summary>
  public partial class DatabaseCommandCreator
  {
    /// <summary>
    /// Adds a named input parameter; a null value is sent as DBNull.
    /// </summary>
    public static void addCommandParameter( IDbCommand command, string name, object value )
    {
      IDbDataParameter parameter = command.CreateParameter();
      parameter.ParameterName = name;
      parameter.Value = value ?? DBNull.Value;
      command.Parameters.Add( parameter );
    }
  }
}
