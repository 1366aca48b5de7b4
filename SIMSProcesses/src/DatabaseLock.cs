using System;
using System.Data;
using DatabaseCommandCreator;
using SIMS.Entities;

namespace SIMS.Processes
{
  [ThirdPartyPublication( ThirdPartyPublicationAttribute.enumType.ThirdParty )]
  public class DatabaseLock : AbstractProcess
  {
    /// <summary>
    /// Constructor.
    /// </summary>
    public DatabaseLock()
    {
    }

    /// <summary>
    /// Members take implicit values in order: Locked 0, Request 1, Failed 2, Unlocked 3, so
    /// reordering changes any stored or compared integer.
    /// </summary>
    public enum LockStatus : int
    {
      Locked,
      Request,
      Failed,
      Unlocked
    }

    /// <summary>
    /// Returns a list of those users signed onto the system.
    /// </summary>
    [global::DatabaseCommandCreator.DatabaseCommand( "sims.db_pic_signature_list", ID="SIMS" )]
    public void GetConnectedUsers( int signature, SignatureCollection signaturesList )
    {
      // Clear down the collection to make sure it is empty
      signaturesList.Clear();

      // The stored procedure runs inside a transaction on the cached current database, so a
      // failure rolls back before the exception is passed up.
      Database db = Cache.CurrentDatabase;
      using( DatabaseTransaction trans = new DatabaseTransaction(db) )
      {
        try
        {
          // Create the command and set it as a stored procedure
          IDbCommand comm = this.createDatabaseCommandFromAttribute();
          comm.CommandType = CommandType.StoredProcedure;
          DatabaseCommandCreator.DatabaseCommandCreator.addCommandParameter( comm, "@signature", signature );

          // Load the dataset for return after parsing into the collection
          DataSet dataSet = db.RetrieveDataSet( comm );

          // Use the new Signature object to validate the return result set
          foreach (DataRow row in dataSet.Tables[0].Rows)
          {
            // Each returned row becomes one Signature; an empty result set leaves the collection
            // empty because it was cleared first.
            signaturesList.Add( new Signature(row) );
          }

          // Commit all data retrieved.
          trans.Commit();
        }
        catch( Exception E )
        {
          trans.RollBack();
          // Rethrowing this way resets the stack trace to this line.
          throw E;
        }
      }
    }

    /// <summary>
    /// Stored Procudure call to kill outdated signatures (in case logout not called and session still
    /// still left on server.
    /// </summary>
    [global::DatabaseCommandCreator.DatabaseCommand( "sims.db_pic_signature_kill" )]
    public void KillSignatures(int delay)
    {
      Database db = Cache.CurrentDatabase;
      using( DatabaseTransaction trans = new DatabaseTransaction(db) )
      {
        try
        {
          // Create the command and set it as a stored procedure
          IDbCommand comm = this.createDatabaseCommandFromAttribute();
          comm.CommandType = CommandType.StoredProcedure;
          // The delay value is passed straight to the stored procedure with no range check here.
          DatabaseCommandCreator.DatabaseCommandCreator.addCommandParameter( comm, "@delay", delay );
          
          //Let the commit rip!!
          db.ExecuteNoResult(comm);
          
          // Commit any transactions.
          trans.Commit();
        }
        catch( Exception E )
        {
          trans.RollBack();
          throw E;
        }
      }
    }

    /// <summary>
    /// Stored Procudure call to kill outdated signatures (in case logout not called and session still
    /// still left on server.
    /// </summary>
    [global::DatabaseCommandCreator.DatabaseCommand( "sims.db_pic_signature_tidy" )]
    public void TidySignatures(int delay)
    {
      Database db = Cache.CurrentDatabase;
      using( DatabaseTransaction trans = new DatabaseTransaction(db) )
      {
        try
        {
          // Create the command and set it as a stored procedure
          IDbCommand comm = this.createDatabaseCommandFromAttribute();
          comm.CommandType = CommandType.StoredProcedure;
          // Same shape as KillSignatures but calls the tidy procedure; both commit only after the
          // procedure returns without error.
          DatabaseCommandCreator.DatabaseCommandCreator.addCommandParameter( comm, "@delay", delay );
          
          //Let the commit rip!!
          db.ExecuteNoResult(comm);
          
          // Commit any transactions.
          trans.Commit();
        }
        catch( Exception E )
        {
          trans.RollBack();
          throw E;
        }
      }
    }      
  }
}
