using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using DatabaseCommandCreator;
using SIMS.Entities;
using SIMS.Utilities;
using System.Reflection;

namespace SIMS.Processes
{
	public delegate void LoginConnectIniFailDelegate();

	/// <summary>
	/// Establishes a valid connection to SIMS and controls the login process.
	/// </summary>
	[SIMS.Entities.ThirdPartyPublication( Entities.ThirdPartyPublicationAttribute.enumType.SimsNet )]
	public sealed class Login : ProcessBase
	{
		/// <summary>
		/// Enumeration to define the status of a user account as reported
		/// by the login status check.
		/// </summary>
		public enum LoginStatus : int { UnknownUser, NewAccount, Valid};

		/// <summary>
		/// declare an event handler attribute called LoginConnectIniFail
		/// the contents of this attribute will be defined by the class 
		/// that uses this process.
		/// From the help file, this information can be found at:
		/// ms-help://MS.VSCC/MS.MSDNVS/csref/html/vclrfDelegate.htm
		/// </summary>
		public LoginConnectIniFailDelegate LoginConnectIniFail;

		/// <summary>
		/// defines what to do when the login process doesn't find
		/// io access to the ini files.
		/// </summary>
		private void onLoginConnectIniFail()
		{
			LoginConnectIniFail?.Invoke();
		}

    private const int SQL_ERROR_EXECUTE_PERMISSION_DENIED = 229;

		/// <summary>
		/// Reference to the Database object that the login will use
		/// </summary>
		private Database dbLogin;

    /// <summary>
    /// Boolean to control whether to overwrite the Cache.CurrentDatabase
    /// object
    /// </summary>
    private bool usingCacheCurrentDatabase = false;

    /// <summary>
    /// Flag set while a database redirect is being attempted
    /// </summary>
    private bool hasBeenRedirected = false;

    // Cache of entities set up for the connected user.
    private MaintainCache localCache;

    // The user connected through this login.
    private SystemUser connectedUser;

    /// <summary>
    /// General constructor, used when the value of server and database
    /// for the initial login needs to be read from some ini files
    /// </summary>
    public Login()
		{
      SIMS.Entities.Cache.CurrentDatabase = Database.CreateDatabase();
      dbLogin = SIMS.Entities.Cache.CurrentDatabase;
      usingCacheCurrentDatabase = true;
		}

    /// <summary>
    /// Constructor, uses the server, database to login
    /// </summary>
    /// <param name="server"></param>
    /// <param name="database"></param>
    public Login( string server, string database )
    {  
      SIMS.Entities.Cache.CurrentDatabase = Database.CreateDatabase(Database.SupportedDatabaseTypes.SimsSql, server, database);
      dbLogin = SIMS.Entities.Cache.CurrentDatabase;
      usingCacheCurrentDatabase = true;
    }
    
    public Login( Database database )
    {
      dbLogin = database;
    }

		/// <summary>
		/// Access to the cache object containing collections of Entities setup
    /// with the current runtime user access rights, scope and school and courses
    /// loaded.
		/// </summary>
		public MaintainCache LocalCache
		{
			get{ return localCache; }
		}

    /// <summary>
    /// Access to the user connected through this login.
    /// </summary>
    public SystemUser ConnectedUser
    {
      get{ return connectedUser; }
    }

    // Flag to denote if the password give is already encrypted.
    private bool passwordEncrypted = true;

    // allows the overriding of perhaps an encrypted password for one that has
    // to be encrypted (for logging onto SIMS from the NMIS logon).
    private string passwordCache = "";

    // Controls whether a database redirect is looked up on a missing database.
    private bool REDIRECT_ON = true;

    // Redirect details retrieved for the current login.
    private SIMS.Entities.RedirectInformation redirectInfo = new SIMS.Entities.RedirectInformation();

    /// <summary>
    /// Initialise the database object
    /// </summary>
    /// <param name="signature"></param>
    /// <param name="username"></param>
    /// <param name="password"></param>
    public void Init( int signature, string username, string password )
    {
      Init( signature, username, password, Entities.Cache.CurrentDatabase.ServerName, Entities.Cache.CurrentDatabase.DatabaseName, Entities.Cache.CurrentDatabase.DatabaseType());
    }

    /// <summary>
    /// Initialise the database object
    /// </summary>
    /// <param name="db"></param>
    /// <param name="signature"></param>
    /// <param name="username"></param>
    /// <param name="password"></param>
    public void Init( Database db, int signature, string username, string password )
    {
      Init( signature, username, password, db.ServerName, db.DatabaseName, db.DatabaseType() );
    }

    // Set up the Login with the users details, will normally read in the ini files if
    // the server and dbName is empty strings
    public void Init( int signature, string username, string password, string server, string dbName, Database.SupportedDatabaseTypes type )
    {
      // Zero or a negative signature is rejected before any database work, so the connected user
      // always carries a positive signature.
      if( signature <= 0 )
        throw new Exception( "Invalid signature" );

      if( username==null || "" == username.Trim() )
        throw new Exception("Invalid user name");

      // Could be empty if it is a username without the domain which will be assumed as
      // trusted connection model.  Otherwise if it is domain\username it has to be length
      // of 3 assuming 1 character for the domain and 1 for the username at minimum.
      if( username.IndexOf("\\") > 0 || username.Trim() == "" )
      {
        // Remove possible nulls from the username.  A string may be built with a null char
        // at the end, even though the onscreen text does not show it except when hitting
        // delete on the char before the visible end of the string.
        username = username.Replace("\0", "");

        // Set SECURITY_MODE
        if( username.Equals( Environment.UserDomainName + "\\" + Environment.UserName ) )
        {
          Cache.SecurityMode = SecurityModeEnum.WINDOWS;
          password = "<no password>";	// Nothing needed, so a stand-in password is given.
        }
      }
      else
        Cache.SecurityMode = SecurityModeEnum.SIMS;

      if( Cache.SecurityMode == SecurityModeEnum.SIMS )
      {
        if( password==null || "" == password.Trim() )
          throw new Exception("Invalid password");
      }

      if( Cache.SecurityMode == SecurityModeEnum.WINDOWS || Cache.SecurityMode == SecurityModeEnum.AUTOLOGON )
      {
        if( username==null || "" == username.Trim()  )
          username = Environment.UserDomainName + "\\" + Environment.UserName;
      }

      // Setup the connectedUser
      connectedUser = new SystemUser();

      // might only use the signature and username.
      connectedUser.Signature = signature;
      connectedUser.Password = password;
      connectedUser.Login = username;

      // Only the constructors that set Cache.CurrentDatabase also publish this user to the shared
      // cache; the Database overload leaves the cache alone.
      if ( usingCacheCurrentDatabase == true )
        Cache.CurrentUser = connectedUser;

      // Intialise the database reference with the specfied database type
      dbLogin = Database.CreateDatabase( type, server, dbName, signature);

      // Stays empty outside SIMS mode, so the cache user is set without a password value.
      string workstation = "";
      
      // Log system access
      if( Cache.SecurityMode == SecurityModeEnum.SIMS )
      {
        workstation = password;
        
        // Check to see if the passwordEncrypted flag was set on the call to GetDatabaseSignature
        if( passwordEncrypted )
          workstation = Encrypt64.EncryptPassword( password );

        // Check for an overridden password
        if( passwordCache != "" )
        {
          // A value saved by GetDatabaseSignature takes priority over the password given here, and
          // is used once then cleared.
          workstation = passwordCache;
          passwordCache = "";
        }
      }
      
      // Set the database
      if ( usingCacheCurrentDatabase == true )
        Cache.CurrentDatabase = dbLogin;

      // The cache user must be set before the training, user-info and expiry checks, as those run
      // through dbLogin.
      dbLogin.SetCacheUser( username, workstation );

      // ShowMessage SIMS .net and stop processing/initialisation if training data detected in database
      if ( isTrainingData() )
        throw new System.ApplicationException( "SIMS .net Training Data\n Please note that a new version of the training dataset has been released and should be used from now on. A News item has been posted to SupportNet detailing where and how to download the new data sets." );

      // Fill the connectedUser with details from the database.
      RetrieveUserInfo( ref connectedUser ); 

      // Setup the local Cache
		  localCache = new MaintainCache( dbLogin, connectedUser );

      // check for software expiry
      this.ExpiryDatePassed();
    }
    
    /// <summary>
		///  Stored procedure calls to log the user out.
		/// </summary>
    public void Logout()
    {
      if(null != connectedUser)
      {
        // Logout does nothing when Init never completed, since connectedUser is null until then.
        DropDatabaseSignature( ConnectedUser.Signature );
      }
    }

    /// <summary>
    ///  Stored procedure calls to log the user out.
    /// </summary>
    public void Logout( Database db, SystemUser user )
    {
      if(null != user)
      {
        DropDatabaseSignature( db, user.Signature );
      }
    }
    
    /// <summary>
    /// Stored procedure call to return signature
    /// </summary>
    [global::DatabaseCommandCreator.DatabaseCommand( "sims.db_pic_signature_init" )]
    public int GetDatabaseSignature( string username, string password, string module, bool encrypt )
    {
      // Set the workstation with a [ ] to indicate to the NMIS that this is SIMS.
      // Will need to know the machine on which SIMS is running for a good audit trail.
      string workstation = "[" + Environment.MachineName + "]";
      // Stays 0 when a lookup ends without a signature, for example a redirect that finds no
      // entry.
      int result = 0;

      // Could be empty if it is a username without the domain which will be assumed as
      // trusted connection model.  Otherwise if it is domain\username it has to be length
      // of 3 assuming 1 character for the domain and 1 for the username at minimum.
      if( username.IndexOf("\\") > 0 || username.Trim() == "" )
      {
        // Remove possible nulls from the username.  A string may be built with a null char
        // at the end, even though the onscreen text does not show it except when hitting
        // delete on the char before the visible end of the string.
        username = username.Replace("\0", "");

        // Unlike Init, the name is trimmed before comparing, so surrounding spaces still select
        // Windows mode here.
        if( username.Trim().Equals( Environment.UserDomainName + "\\" + Environment.UserName ) )
        {
          Cache.SecurityMode = SecurityModeEnum.WINDOWS;
          password = "<no password>";	// Nothing needed, so a stand-in password is given.
        }
      }
      else
        Cache.SecurityMode = SecurityModeEnum.SIMS;

      if( Cache.SecurityMode == SecurityModeEnum.SIMS )
      {
        if( password==null || "" == password.Trim() )
          throw new Exception("Invalid password");
      }

      if( Cache.SecurityMode == SecurityModeEnum.WINDOWS || Cache.SecurityMode == SecurityModeEnum.AUTOLOGON )
      {
        if( username==null || "" == username.Trim()  )
          username = Environment.UserDomainName + "\\" + Environment.UserName;
      }

      Cache.ModuleCode = module;

      IDbCommand comm;

      // Log system access
      string wsDescriptor = "";

      if( Cache.SecurityMode == SecurityModeEnum.SIMS )
      {
        wsDescriptor = password;
        // Any earlier cached password is cleared before a new attempt; it is set again only when
        // the signature call succeeds.
        this.passwordCache = "";
        
        // Store off the encryptPassword flag
        this.passwordEncrypted = encrypt;

        // Encrypt the password if required.
        if( this.passwordEncrypted )
          wsDescriptor = Encrypt64.EncryptPassword( password );
      }

      try
      {
        dbLogin.SetCacheUser( username, wsDescriptor );

        // In web service mode the connection details and database type are handed to the web
        // server before the signature call goes through it.
        if( dbLogin.ConnectedViaWebService() )
        {
          comm = this.createDatabaseCommandFromAttribute( dbLogin );
          WebServer.ConnectionString = comm.Connection.ConnectionString;
          WebServer.DatabaseServerVersion = dbLogin.DatabaseServerVersion();

          switch( dbLogin.DatabaseType() )
          {
            case Database.SupportedDatabaseTypes.SqlServer:   WebServer.DataBaseType = "SQL Server";
              break;
            case Database.SupportedDatabaseTypes.SimsHermes:  WebServer.DataBaseType = "SQL Server";
              break;
            case Database.SupportedDatabaseTypes.SimsOracle:  WebServer.DataBaseType = "Oracle";
              break;
            case Database.SupportedDatabaseTypes.OleDB:       WebServer.DataBaseType = "OleDB";
              break;
            default:  WebServer.DataBaseType = "SQL Server";  // Go safe and SQL Server
              break;
          }
          
          WebServer.InitiateWebServiceCommunication( dbLogin.DatabaseURL, dbLogin.DatabaseName );

          WebServer.EstablishRemoteConnection();
        }

        comm = this.createDatabaseCommandFromAttribute( dbLogin );
        comm.CommandType = CommandType.StoredProcedure;
        DatabaseCommandCreator.DatabaseCommandCreator.addCommandParameter( comm, "@module_code", module );
        DatabaseCommandCreator.DatabaseCommandCreator.addCommandParameter( comm, "@workstation", workstation );
        // Mode F is always sent from this method.
        DatabaseCommandCreator.DatabaseCommandCreator.addCommandParameter( comm, "@mode", "F" ); // F (SIMS / SIMS), W (SIMS / NMIS)

        // The procedure's scalar result is cast directly to int; a null or non-integer result
        // throws here.
        result = (int)dbLogin.RetrieveScalar(comm);

        // Store off the password cache
        passwordCache = wsDescriptor;

        return result;
      }
      catch( SqlException exception )
      {
        // Database in Maintainance mode.  Rethrow exception.
        if( exception.Number == SQL_ERROR_EXECUTE_PERMISSION_DENIED )
        {
          throw new Exception("[Login Failure]:Invalid user name/password");
        }

        // Check we are running the correct environment previous to accessing the redirect database....
        if( ( ( Cache.CurrentEnvironmentMode == Cache.EnvironmentMode.NORMAL ) || ( REDIRECT_ON ) ) )
        {
          // Check database redirect server for SIMS 2005
          if( exception.Number == 4060 && !hasBeenRedirected )
          {
            redirectInfo = RedirectToSQL2005();

            hasBeenRedirected = true;
          
            // A found redirect has already updated the server and database names, so the retry
            // connects to the new location.
            if( redirectInfo != null )
            {
              // Successfully retrieved a redirect , retry the logon with updated connection parameters.
              result = GetDatabaseSignature( username, password, module, encrypt );
            }
            // The flag is cleared before returning, so the finally block never saves a redirect
            // from this path.
            hasBeenRedirected = false;
            return result;
          }

          // Rethrow the exception if not elegantly managed anywhere
          if (exception.Number != 0 )
          {
            hasBeenRedirected = false;
            throw exception;
          }
        }
      }
      finally
      {
        // Check no redirect information has been found - redirect needed if no SIMS db and redirectInfo != null
        if (hasBeenRedirected)
        {
          // Writes the redirect to the local ini only while the flag is still set, then clears it.
          if ( redirectInfo != null )
          {
            saveDatabaseRedirect( redirectInfo );
          
            // Reset the hasBeenRedirected flag
            hasBeenRedirected = false;
          }
        }
      }

      return 0;
    }

    /// <summary>
    ///  Stored procedure calls to log the user out.
    /// </summary>
    [global::DatabaseCommandCreator.DatabaseCommand( "sims.db_pic_signature_drop" )]
    public void DropDatabaseSignature(int signature)
    {
      // Uses this login's own database, so the signature is dropped on the session it belongs to.
      Database db = dbLogin;
      using( DatabaseTransaction trans = new DatabaseTransaction(db) )
      { 
        // This calls createDatabaseCommandFromAttribute to easily create the IDbCommand object
        IDbCommand command = this.createDatabaseCommandFromAttribute( db );
      
        // Set the command to stored procedure and add parameters
        command.CommandType = CommandType.StoredProcedure;
        DatabaseCommandCreator.DatabaseCommandCreator.addCommandParameter( command, "@signature", signature );
      
        // This will call ExecuteNonQuery
        db.ExecuteNoResult( command );

        trans.Commit();
      }

      // Clear down the Database login if on SQL Server database (both redirect cases)
      if( db.GetType().ToString().Equals("SIMS.Processes.SIMSSqlDatabase") )
        db.ClearDataFlag();
    }
    
    /// <summary>
    ///  Stored procedure calls to log the user out.
    /// </summary>
    [global::DatabaseCommandCreator.DatabaseCommand( "sims.db_pic_signature_drop")]
    public void DropDatabaseSignature( Database db, int signature )
    {
      // Builds a separate Database from the given one's type, server and name, so the caller's
      // object is not used for the drop.
      Database d = Database.CreateDatabase( db.DatabaseType(), db.ServerName, db.DatabaseName );

      using( DatabaseTransaction trans = new DatabaseTransaction(d) )
      {
        // This calls createDatabaseCommandFromAttribute to easily create the IDbCommand object
        IDbCommand command = this.createDatabaseCommandFromAttribute( d );
      
        // Set the command to stored procedure and add parameters
        command.CommandType = CommandType.StoredProcedure;
        DatabaseCommandCreator.DatabaseCommandCreator.addCommandParameter( command, "@signature", signature );
      
        // This will call ExecuteNonQuery
        d.ExecuteNoResult(command);

        trans.Commit();
      }

      // Clear down the Database login if on SQL Server database (both redirect cases)
      if( d.GetType().ToString().Equals("SIMS.Processes.SIMSSqlDatabase") )
        d.ClearDataFlag();
    }

    /// <summary>
    /// Updates the login database object server details from the initial
    /// values read from login.ini.
    /// </summary>
    /// <param name="newServer"></param>
    /// <param name="newDb"></param>
    public void UpdateServer( string newServer, string newDb )
    {
      // Both the shared cache and this login's database are updated, keeping later commands on
      // either path on the same server.
      Entities.Cache.CurrentDatabase.ServerName = newServer;
      Entities.Cache.CurrentDatabase.DatabaseName = newDb;

      dbLogin.ServerName = newServer;
      dbLogin.DatabaseName = newDb;
    }

    /// <summary>
    /// Stored procedure calls to update the users password.
    /// </summary>
    public void UpdatePassword( int signature, string login, string oldPassword, string newPassword, bool encrypted )
    {
      // Only do this if SIMS maintains the security
      if( Cache.SecurityMode == SecurityModeEnum.SIMS )
      {
        IDbCommand command;
        
        // The encrypted flag selects the change procedure and the old-password parameter name;
        // only the update procedure also takes the login name.
        if( encrypted )
          command = passwordChangeCommand();
        else
          command = passwordUpdateCommand();
        
        command.CommandType = CommandType.StoredProcedure;
        DatabaseCommandCreator.DatabaseCommandCreator.addCommandParameter( command, "@signature", signature );

        if( !encrypted)
          DatabaseCommandCreator.DatabaseCommandCreator.addCommandParameter( command, "@login_name", login );

        DatabaseCommandCreator.DatabaseCommandCreator.addCommandParameter( command, ( encrypted ? "@old_password_encrypted" : "@old_password_generated" ), Encrypt64.EncryptPassword(oldPassword) );
        DatabaseCommandCreator.DatabaseCommandCreator.addCommandParameter( command, "@new_password_encrypted", Encrypt64.EncryptPassword(newPassword) );

        dbLogin.ExecuteNoResult(command);
        
        // Reinit the command as a text command
        command.Parameters.Clear();
        command.CommandType = CommandType.Text;
        // After the SIMS record changes, the server login password is changed too with the same
        // encrypted values.
        command.CommandText = "exec sp_password @old_password, @new_password";
        DatabaseCommandCreator.DatabaseCommandCreator.addCommandParameter( command, "@old_password", Encrypt64.EncryptPassword(oldPassword) );
        DatabaseCommandCreator.DatabaseCommandCreator.addCommandParameter( command, "@new_password", Encrypt64.EncryptPassword(newPassword) );

        // Deactivate the application role and get the database to execute it
        dbLogin.DeActivateAppRole();
        try
        {
          dbLogin.ExecuteNoResult( command );
        }
        finally
        {
          dbLogin.ActivateAppRole();
        }

        // The connection credentials switch to the new password so later connections use it.
        dbLogin.SetCacheUser( login, Encrypt64.EncryptPassword( newPassword ) );

        // Unset the passwordCache variable so that login works ok.
        passwordCache = "";
      }
    }

		/// <summary>
		/// Knows how to create the PasswordChange command for DatasetManager
		/// </summary>
		/// <returns></returns>
    [global::DatabaseCommandCreator.DatabaseCommand( "sims.db_pic_user_password_change" )]
    private IDbCommand passwordChangeCommand()
    {	
      return this.createDatabaseCommandFromAttribute(dbLogin);
    }
		
		/// <summary>
		/// Knows how to create the PasswordUpdate command for DatasetManager
		/// </summary>
		/// <returns></returns>
    [global::DatabaseCommandCreator.DatabaseCommand( "sims.db_pic_user_password_update" )]
    private IDbCommand passwordUpdateCommand()
    {	
      return this.createDatabaseCommandFromAttribute(dbLogin);
    }
	
    /// <summary>
    /// Retrieve information about this users status
    /// </summary>
    /// <param name="module"></param>
    /// <param name="login"></param>
    /// <returns>0 = UnknownUser, 1 = NewAccount, 2 = Valid</returns>
    [global::DatabaseCommandCreator.DatabaseCommand( "sims.db_pic_login_user_status" )]
    public LoginStatus GetLoginStatus( string module, string login )
    {
      // Deal with data processing log ons
      if( module.ToUpper().StartsWith("TPA") )
        return LoginStatus.Valid;

      using( DatabaseTransaction trans = new DatabaseTransaction(dbLogin) )
      {
        // This calls createDatabaseCommandFromAttribute to easily create the IDbCommand object
        IDbCommand command = this.createDatabaseCommandFromAttribute( dbLogin );
        command.CommandType = CommandType.StoredProcedure;
        DatabaseCommandCreator.DatabaseCommandCreator.addCommandParameter( command, "@module_code", module );

        DataTable table = dbLogin.RetrieveDataTable(command);
        trans.Commit();
        
        // Anything but exactly one row and one column is reported as the database being
        // unavailable.
        if( 1 != table.Rows.Count || 1 != table.Columns.Count )
          throw new Exception("SIMS Database Unavailable");

        int result;
        try
        {
          result = int.Parse( table.Rows[0][0].ToString() );
        }
        catch( FormatException ) { throw new Exception("SIMS Database Unavailable"); }
        catch( OverflowException ) { throw new Exception("SIMS Database Unavailable"); }
        catch( ArgumentException ) { throw new Exception("SIMS Database Unavailable"); }
        catch( IndexOutOfRangeException ) { throw new Exception("SIMS Database Unavailable"); }

        // Database codes are one higher than the enum values: 1 maps to UnknownUser (0), 2 to
        // NewAccount, 3 to Valid; other codes are an error.
        switch( result )
        {
          case 1: return LoginStatus.UnknownUser;
          case 2: return LoginStatus.NewAccount;
          case 3: return LoginStatus.Valid;
          default: throw new Exception("SIMS Database Unavailable");
        }
      }
    }

    /// <summary>
    /// Method used to retrieve the current user info.  If used in the
    /// context of the logon process, the CurrentUser object has to be
    /// set first.
    /// </summary>
    [global::DatabaseCommandCreator.DatabaseCommand( "sims.sta_pix_Logon_RetrieveUserInfo" )]
    private void RetrieveUserInfo( ref SystemUser currentUser )
    {
      IDbCommand comm = this.createDatabaseCommandFromAttribute( dbLogin );
      comm.CommandType = CommandType.StoredProcedure;
      DatabaseCommandCreator.DatabaseCommandCreator.addCommandParameter( comm, "@Signature", currentUser.Signature );

      DataTable table = dbLogin.RetrieveDataTable(comm);

      // The user's signature must already be set, as it is the only lookup key.
      currentUser.Populate( table.Rows, table.Columns );
    }

    /// <summary>
    /// Checks if the database being used is a training database
    /// </summary>
    [global::DatabaseCommandCreator.DatabaseCommand( "sims.db_pix_trainingdatacheck" )]
    private bool isTrainingData()
    {
      bool rv = false;

      // Before this fixed date no check is made and training data is never reported.
      if ( System.DateTime.Now >= new System.DateTime( 2011, 8, 6 ) )
      {

        try
        {
          IDbCommand comm = this.createDatabaseCommandFromAttribute( dbLogin );
          comm.CommandType = CommandType.StoredProcedure;

          rv = string.Equals( dbLogin.RetrieveScalar( comm ).ToString(), "Training", System.StringComparison.InvariantCultureIgnoreCase );
        }
        catch ( System.Data.SqlClient.SqlException )
        {
          // A missing procedure or other SQL error is treated as live data.
          rv = false;
        }
      }

      return rv;
    }

    [global::DatabaseCommandCreator.DatabaseCommand( "sims.db_pix_check_app_compatibility" )]
    public bool AppCompatibleWithDatabase( string appName, string versionNumber )
    {
      bool blRV = false;
      IDbCommand cmd = this.createDatabaseCommandFromAttribute( dbLogin );
      cmd.CommandType = CommandType.StoredProcedure;
      DatabaseCommandCreator.DatabaseCommandCreator.addCommandParameter( cmd, "@appName", appName );
      DatabaseCommandCreator.DatabaseCommandCreator.addCommandParameter( cmd, "@versionNumber", versionNumber );
      // Added as an input value of 1; the answer is read from the scalar result, not this
      // parameter.
      DatabaseCommandCreator.DatabaseCommandCreator.addCommandParameter( cmd, "@AppDBCompatible", 1 );
      try
      {
        // if returns 1 then compatible, 0 not compatible.
        blRV = (int)dbLogin.RetrieveScalar( cmd ) == 1;
      }
      catch ( System.Data.SqlClient.SqlException )
      {
        // Any failure of the check, including a missing procedure, counts as compatible.
        blRV = true;
      }
      catch ( System.Exception )
      {
        blRV = true;
      }
      return blRV;
    }

		/// <summary>
		/// Database Redirect password
		/// </summary>
    private static byte[] redirectPasswordBytes = Encoding.ASCII.GetBytes( "REDIRECT_PASSWORD_PLACEHOLDER" );

		/// <summary>
		/// Redirects databases to an SQL2005 database server
		/// </summary>
		public SIMS.Entities.RedirectInformation RedirectToSQL2005()
		{
      string redirectPassword = new ASCIIEncoding().GetString(redirectPasswordBytes);

			// Connect
			SqlConnection con = new SqlConnection("Data Source=" + dbLogin.ServerName + ";Initial Catalog=SIMSRedirect;User Id=SIMSRedirectService;Password=" + redirectPassword + ";" );

			// Setup command
			SqlCommand comm = new SqlCommand("dbo.get_redirect", con);

      // Force the Server name to host name for brigadoon 
      if(dbLogin.ServerName.Equals("(local)"))
        DatabaseCommandCreator.DatabaseCommandCreator.addCommandParameter(comm, "@original_dbServer", Environment.MachineName.ToString());
      else
        DatabaseCommandCreator.DatabaseCommandCreator.addCommandParameter(comm, "@original_dbServer", dbLogin.ServerName);

      DatabaseCommandCreator.DatabaseCommandCreator.addCommandParameter(comm, "@original_dbName", dbLogin.DatabaseName);
			comm.CommandType = CommandType.StoredProcedure;

			// Setup data adapter and table
			SqlDataAdapter sda = new SqlDataAdapter();
			sda.SelectCommand = comm;
			DataTable dt = new DataTable("redirect");

			// perform fill with given parameters
			sda.Fill(dt);

			// Close connection
			con.Close();

			// Setup return
			SIMS.Entities.RedirectInformation result = null;

			// Check redirect retrieved from database
			if (dt.Rows.Count > 0)
			{
				// Convert dataRow into information
				result = new SIMS.Entities.RedirectInformation(dt.Rows[0]);

				// Update the current connection server and database
				UpdateServer(result.New_dbServer, result.New_dbName);
			}

			// Return result
			return result;
		}

		/// <summary>
		/// Persists a redirect into the login.ini file
		/// </summary>
		/// <param name="redirectInfo"></param>
		private void saveDatabaseRedirect( SIMS.Entities.RedirectInformation redirectInfo )
		{
			String newServer = redirectInfo.New_dbServer;
			String newDatabaseName = redirectInfo.New_dbName;

			String current_section = "SIMSConnection";
			String offline_section = "SIMSOffline";
			String databases_section = "SIMSDatabases";

      SIMS.Utilities.INIFile ini = new INIFile( INIFile.ResolveCorrectLocalINIFile("") );
      
      // A test case to catch an agressive virus that locked the Centre.ini, Login.ini etc...
      // leaving a ini of 0 Kb in length.  This prevents login as it could not edit the file
      // and save the changes.
      try
      { 
        // Opening for read-write first checks the file is writable; a failure raises the ini-fail
        // event and nothing is saved.
        new FileStream( ini.path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite ).Close();
      }
      catch( SystemException )
      {
        // Login.ini not accessible for some reason.
        onLoginConnectIniFail();
        return;
      }

			// Save new server details to login.ini
			ini.Write(current_section,"ServerName", newServer );
			ini.Write(current_section,"DatabaseName", newDatabaseName );

      // Save new server details to login.ini if server and db = offline settings.
      String server = ini.Read(offline_section,"PreviousServerName").ToUpper();
      String database = ini.Read(offline_section,"PreviousDatabaseName").ToUpper();

      // This is here to prevent overwriting the values in the login.ini with the
      // centre's SIMS server details (these details are saved subsequently after
      // logon).
      if( server.Equals( redirectInfo.Original_dbServer.ToUpper() ) && database.Equals( redirectInfo.Original_dbName.ToUpper() ) )
      {
        ini.Write(offline_section,"PreviousServerName", newServer );
        ini.Write(offline_section,"PreviousDatabaseName", newDatabaseName );
      }

			ConnectINIDatabases systems = new ConnectINIDatabases();

			int count = 0;
			// Non-empty seeds start the loop; it stops at the first index where either Server or
			// DatabaseName reads empty.
			server = " ";
			database = " ";
			
      // Save new details to login.ini
      while (server != "" && database != "")
      {
        server = ini.Read(databases_section,"Server"+count.ToString()).ToUpper();
        database = ini.Read(databases_section,"DatabaseName"+count.ToString()).ToUpper();

        // This is here to prevent overwriting the values in the login.ini with the
        // centre's SIMS server details (these details are saved subsequently after
        // logon).
        if( server.Equals( redirectInfo.Original_dbServer.ToUpper() ) && database.Equals( redirectInfo.Original_dbName.ToUpper() ) )
        {
          ini.Write(databases_section,"Server"+count.ToString(), newServer );
          ini.Write(databases_section,"DatabaseName"+count.ToString(), newDatabaseName );
        }

			  count ++;
      }
		}

    /// <summary>
    /// Static, so an expiry date read once applies to every later Login in the process.
    /// </summary>
    private static DateTime expiryDate = DateTime.MaxValue;

    /// <summary>
    /// This method checks for an Expiry Date on the software running
    /// </summary>
    /// <note>
    /// It will determine whether the expiry date has passed on the software and will set
    /// the ExpiryStatus value which is used by login.
    /// </note>
    private void ExpiryDatePassed()
    {
      // Because binary licensing for Schools Demo Centres is done in the 
      // reverse we die if the region is anything but IND or this specific DEMO centre
      bool blIsSchoolsDemoCentre = false;
      // Substring(0, 2) throws if the school number is shorter than two characters.
      if ( ( Cache.CurrentSchool.SchoolNumber.Substring( 0, 2 ) == "93" ) && ( Cache.CurrentSchool.LEANumber == "703" ) )
      {
        blIsSchoolsDemoCentre = true;
      }
      // Outside region IND and the matching demo centre, status is always Continue and no date is
      // checked.
      if ( SystemConfigurationCache.ExtendedRegionCode.ToUpper() != "IND" && blIsSchoolsDemoCentre != true)
      {
        SystemConfigurationCache.ExpiryStatus = ExpiryStatusIndicator.Continue;
        return;  // If not India then we're all good anyway so no expiry date setting is required.
      }
      DateTime dbDate = DateTime.MinValue;
      DateTime expireDate;

      // Get expiry date
      try
      {
        DateTime expDate;
        // The date comes from an embedded resource of the calling assembly; if it is missing or
        // unparsable the earlier value, MaxValue by default, stays.
        if ( DateTime.TryParse( new StreamReader( Assembly.GetCallingAssembly().GetManifestResourceStream( "SIMS.Processes.ExpiryDate.txt" ) ).ReadToEnd(), out expDate ) )
        {
          expiryDate = expDate;
        }
      }
      catch ( Exception ) { /* Ignore exceptions here as all that will go wrong is the expiry date won't be updated here */ }

      if ( DateTime.Now > expiryDate )
      {
        // Machine date is after expiry date.. bye bye
        SystemConfigurationCache.ExpiryStatus = ExpiryStatusIndicator.Expired;
        return;
      }

      // Get server date
      try
      {
        using ( SqlConnection con = new SqlConnection( Cache.CurrentDatabase.ConnectionString ) )
        {
          SqlCommand command = con.CreateCommand();
          command.CommandText = "SELECT GETDATE()";
          con.Open();
          // If the server date cannot be read, dbDate stays MinValue and only the local clock
          // decides.
          dbDate = (DateTime)command.ExecuteScalar();
          con.Close();
        }
      }
      catch ( Exception ) { /* We're not too concerned it the date can't be found for some reason */ }

      // Check if server date doesn't otherwise exceed the expiry limit
      if ( dbDate > expiryDate )
      {
        // Host date is after expiry date.. bye bye
        SystemConfigurationCache.ExpiryStatus = ExpiryStatusIndicator.Expired;
        return;
      }

      // Work out if we are into final countdown (30 days to go)
      expireDate = expiryDate.Subtract( new TimeSpan( 30, 0, 0, 0 ) );
      if ( DateTime.Now > expireDate || dbDate > expireDate )
      {
        // We are getting to the end of this expiry
        SystemConfigurationCache.ExpiryStatus = ExpiryStatusIndicator.ExpiryDateWarning;
        // The day count is whole days left plus one, e.g. 10 days 5 hours remaining gives 11.
        SystemConfigurationCache.ExpiryCountdownDays = expiryDate.Subtract( DateTime.Now ).Days + 1;
      }
      else
      {
        // We're good to go
        SystemConfigurationCache.ExpiryStatus = ExpiryStatusIndicator.Continue;
      }
    }
	}
}
