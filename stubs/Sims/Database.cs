// Stand-in for the school MIS client library (SIMS .net); see README.md, "Stand-ins".
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using SIMS.Entities;
using SIMS.Utilities;

namespace SIMS.Processes
{
  /// <summary>
  /// A school database. The stand-in keeps each one in a SQLite file named
  /// <c>&lt;DatabaseName&gt;.db</c> in the folder that the server name gives, and attaches it as
  /// <c>sims</c>, so SQL written for the MIS (<c>sims.table</c>) runs unchanged. Commands are
  /// SqlCommands that only hold text, type and parameters: text runs on SQLite, and a stored
  /// procedure is answered by StoredProcedures. Every connection signs in with the user that
  /// SetCacheUser gave, against the users of the file.
  /// </summary>
  public abstract partial class Database
  {
    public enum SupportedDatabaseTypes { SimsSql, SqlServer, SimsHermes, SimsOracle, OleDB }

    private string serverName;
    private string databaseName;
    private string login;
    private string password;
    private SqliteConnection connection;
    private SqliteTransaction transaction;

    protected Database( string server, string database )
    {
      serverName = server;
      databaseName = database;
    }

    /// <summary>
    /// The server and database named by [SIMSConnection] in the local connection ini file.
    /// </summary>
    public static Database CreateDatabase()
    {
      INIFile ini = new INIFile( INIFile.ResolveCorrectLocalINIFile( "" ) );
      return CreateDatabase( SupportedDatabaseTypes.SimsSql, ini.Read( "SIMSConnection", "ServerName" ), ini.Read( "SIMSConnection", "DatabaseName" ) );
    }

    public static Database CreateDatabase( SupportedDatabaseTypes type, string server, string database )
    {
      if( type != SupportedDatabaseTypes.SimsSql )
        throw new NotSupportedException( "The stand-in serves SimsSql databases only." );
      return new SIMSSqlDatabase( server, database );
    }

    /// <summary>
    /// The signature stays with the caller; the database is the same as without it.
    /// </summary>
    public static Database CreateDatabase( SupportedDatabaseTypes type, string server, string database, int signature )
    {
      return CreateDatabase( type, server, database );
    }

    public string ServerName
    {
      get { return serverName; }
      set { serverName = value; close(); }
    }

    public string DatabaseName
    {
      get { return databaseName; }
      set { databaseName = value; close(); }
    }

    public DatabaseMode DatabaseMode { get; set; }

    public string ConnectionString
    {
      get { return new SqliteConnectionStringBuilder { DataSource = filePath }.ToString(); }
    }

    /// <summary>
    /// No web service stands between the stand-in and its file.
    /// </summary>
    public string DatabaseURL
    {
      get { return null; }
    }

    /// <summary>
    /// The login that the connection signs in with.
    /// </summary>
    internal string ConnectedLogin
    {
      get { return login; }
    }

    private string filePath
    {
      get { return Path.Combine( serverName ?? "", databaseName + ".db" ); }
    }

    public abstract SupportedDatabaseTypes DatabaseType();

    public bool ConnectedViaWebService()
    {
      return false;
    }

    public string DatabaseServerVersion()
    {
      return open().ServerVersion;
    }

    /// <summary>
    /// Sets the login and password (as sent, encrypted or not) for the next connection.
    /// </summary>
    public void SetCacheUser( string login, string password )
    {
      close();
      this.login = login;
      this.password = password;
    }

    /// <summary>
    /// Signs the connection out.
    /// </summary>
    public void ClearDataFlag()
    {
      SetCacheUser( null, null );
    }

    /// <summary>
    /// The stand-in has no application roles: every signed-in user may run every command.
    /// </summary>
    public void ActivateAppRole()
    {
    }

    public void DeActivateAppRole()
    {
    }

    public IDbCommand CreateCommand( string commandText )
    {
      return new SqlCommand( commandText ) { CommandTimeout = Cache.CommandTimeOut };
    }

    public object RetrieveScalar( IDbCommand command )
    {
      DataTable table = RetrieveDataTable( command );
      return table.Rows.Count > 0 && table.Columns.Count > 0 ? table.Rows[0][0] : null;
    }

    public DataTable RetrieveDataTable( IDbCommand command )
    {
      DataSet dataSet = RetrieveDataSet( command );
      return dataSet.Tables.Count > 0 ? dataSet.Tables[0] : new DataTable();
    }

    /// <summary>
    /// The stand-in has no security checks per command, so the flag changes nothing.
    /// </summary>
    public DataTable RetrieveDataTable( IDbCommand command, bool checkSecurity )
    {
      return RetrieveDataTable( command );
    }

    public DataSet RetrieveDataSet( IDbCommand command )
    {
      if( command.CommandType == CommandType.StoredProcedure )
        return StoredProcedures.Run( this, command );
      return Query( command.CommandText, command.Parameters );
    }

    public void ExecuteNoResult( IDbCommand command )
    {
      RetrieveDataSet( command );
    }

    /// <summary>
    /// Runs SQL with the given IDataParameters and more named values; one table per result set.
    /// Columns declared with a SQL Server type name come back as that type (INT as int,
    /// DATETIME as DateTime, ...).
    /// </summary>
    internal DataSet Query( string sql, IEnumerable parameters, params (string Name, object Value)[] more )
    {
      using( SqliteCommand command = new SqliteCommand( sql, open(), transaction ) )
      {
        foreach( IDataParameter parameter in parameters )
          command.Parameters.AddWithValue( parameter.ParameterName, parameter.Value ?? DBNull.Value );
        foreach( (string name, object value) in more )
          command.Parameters.AddWithValue( name, value ?? DBNull.Value );

        DataSet result = new DataSet();
        using( SqliteDataReader reader = command.ExecuteReader() )
        {
          do
          {
            if( reader.FieldCount == 0 )
              continue;
            DataTable table = result.Tables.Add();
            for( int i = 0; i < reader.FieldCount; i++ )
              table.Columns.Add( reader.GetName( i ), columnType( reader.GetDataTypeName( i ) ) );
            while( reader.Read() )
            {
              DataRow row = table.NewRow();
              for( int i = 0; i < reader.FieldCount; i++ )
                row[i] = reader.IsDBNull( i ) ? DBNull.Value : Convert.ChangeType( reader.GetValue( i ), table.Columns[i].DataType, CultureInfo.InvariantCulture );
              table.Rows.Add( row );
            }
          } while( reader.NextResult() );
        }
        return result;
      }
    }

    private static Type columnType( string declared )
    {
      switch( declared?.ToUpperInvariant() )
      {
        case "INT": case "INTEGER": case "SMALLINT": return typeof( int );
        case "TINYINT": return typeof( byte );
        case "BIGINT": return typeof( long );
        case "BIT": return typeof( bool );
        case "DATE": case "DATETIME": return typeof( DateTime );
        case "DECIMAL": case "NUMERIC": case "MONEY": return typeof( decimal );
        case "REAL": case "FLOAT": return typeof( double );
        case "TEXT": case "CHAR": case "VARCHAR": case "NCHAR": case "NVARCHAR": return typeof( string );
        default: return typeof( object );
      }
    }

    /// <summary>
    /// Begins a transaction unless one is open; false when it joins the open one.
    /// </summary>
    internal bool BeginTransaction()
    {
      if( transaction != null )
        return false;
      transaction = open().BeginTransaction();
      return true;
    }

    internal void EndTransaction( bool commit )
    {
      if( transaction == null )
        return;
      if( commit )
        transaction.Commit();
      else
        transaction.Rollback();
      transaction.Dispose();
      transaction = null;
    }

    /// <summary>
    /// Opens the file and signs in: the login needs its password, or none when it is this
    /// machine's Windows user (a trusted connection).
    /// </summary>
    private SqliteConnection open()
    {
      if( connection != null )
        return connection;
      if( !File.Exists( filePath ) )
        throw new SqliteException( $"The MIS database file of \"{databaseName}\" is missing from its folder.", 14 );

      SqliteConnection opened = new SqliteConnection( "Data Source=:memory:;Pooling=False" );
      opened.Open();
      using( SqliteCommand command = opened.CreateCommand() )
      {
        command.CommandText = "ATTACH DATABASE @file AS sims; SELECT password FROM sims.db_user WHERE login_name = @login";
        command.Parameters.AddWithValue( "@file", filePath );
        command.Parameters.AddWithValue( "@login", (object)login ?? DBNull.Value );
        bool trusted = password == "" && login == Environment.UserDomainName + "\\" + Environment.UserName;
        if( !( command.ExecuteScalar() is string stored ) || !( trusted || stored == password ) )
        {
          opened.Dispose();
          throw new SqliteException( $"Login failed for user '{login}'.", 23 );
        }
      }
      return connection = opened;
    }

    private void close()
    {
      EndTransaction( false );
      connection?.Dispose();
      connection = null;
    }
  }

  /// <summary>
  /// The SimsSql database, the only kind the stand-in serves.
  /// </summary>
  public sealed partial class SIMSSqlDatabase : Database
  {
    internal SIMSSqlDatabase( string server, string database ) : base( server, database )
    {
    }

    public override SupportedDatabaseTypes DatabaseType()
    {
      return SupportedDatabaseTypes.SimsSql;
    }
  }

  /// <summary>
  /// A transaction on a database's connection. One begun while another is open joins it, and
  /// the outer one commits or rolls back.
  /// </summary>
  public sealed partial class DatabaseTransaction : IDisposable
  {
    private readonly Database database;
    private readonly bool owner;

    public DatabaseTransaction( Database database )
    {
      this.database = database;
      owner = database.BeginTransaction();
    }

    public void Commit()
    {
      if( owner )
        database.EndTransaction( true );
    }

    public void RollBack()
    {
      if( owner )
        database.EndTransaction( false );
    }

    /// <summary>
    /// Rolls back what was not committed.
    /// </summary>
    public void Dispose()
    {
      RollBack();
    }
  }
}
