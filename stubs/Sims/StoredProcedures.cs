// Stand-in for the school MIS client library (SIMS .net); see README.md, "Stand-ins".
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using DatabaseCommandCreator;
using Microsoft.Data.Sqlite;

namespace SIMS.Processes
{
  /// <summary>
  /// The stored procedures that the code names, each answered from the tables of the stand-in's
  /// file (stubs/Sims/sims.sql) with the parameters the caller gave.
  /// </summary>
  internal static partial class StoredProcedures
  {
    private static readonly Dictionary<string, Func<Database, IDbCommand, DataSet>> procedures = new Dictionary<string, Func<Database, IDbCommand, DataSet>>( StringComparer.OrdinalIgnoreCase )
    {
      // Opens a signature (a session) for the signed-in login and returns its number.
      ["sims.db_pic_signature_init"] = ( db, c ) => db.Query( "INSERT INTO sims.db_signature (login_name, module_code, workstation, mode, started) VALUES (@login, @module_code, @workstation, @mode, @now); SELECT signature FROM sims.db_signature WHERE rowid = last_insert_rowid()", c.Parameters, ( "@login", db.ConnectedLogin ), ( "@now", DateTime.Now ) ),
      ["sims.db_pic_signature_drop"] = ( db, c ) => db.Query( "DELETE FROM sims.db_signature WHERE signature = @signature", c.Parameters ),
      // Everyone signed on.
      ["sims.db_pic_signature_list"] = ( db, c ) => db.Query( "SELECT signature, login_name, module_code, workstation, started FROM sims.db_signature ORDER BY signature", c.Parameters ),
      // Both drop the signatures older than @delay minutes.
      ["sims.db_pic_signature_kill"] = dropOldSignatures,
      ["sims.db_pic_signature_tidy"] = dropOldSignatures,
      ["sims.sta_pix_Logon_RetrieveUserInfo"] = ( db, c ) => db.Query( "SELECT u.person_id, p.external_id, u.short_name, u.login_name FROM sims.db_signature s JOIN sims.db_user u ON u.login_name = s.login_name LEFT JOIN sims.person p ON p.person_id = u.person_id WHERE s.signature = @Signature", c.Parameters ),
      // Students with their dates of birth, from the view of the same name.
      ["sims.att_pix_student_browse"] = ( db, c ) => db.Query( "SELECT * FROM sims.att_pix_student_browse ORDER BY person_id", c.Parameters ),
      // "Training" for a training data set.
      ["sims.db_pix_trainingdatacheck"] = ( db, c ) => db.Query( "SELECT dataset_type FROM sims.system_configuration", c.Parameters ),
      // The user's system groups whose membership overlaps the dates asked for.
      ["sims.tp_pix_person_system_group_membership"] = ( db, c ) => db.Query( "SELECT g.code, g.description, m.start_date, m.end_date FROM sims.system_group_membership m JOIN sims.system_group g ON g.group_id = m.group_id JOIN sims.person p ON p.person_id = m.person_id WHERE p.external_id = @person_external_id AND m.start_date <= @end_Date AND (m.end_date IS NULL OR m.end_date >= @start_date) ORDER BY g.code", c.Parameters ),
    };

    internal static DataSet Run( Database database, IDbCommand command )
    {
      if( !procedures.TryGetValue( command.CommandText, out Func<Database, IDbCommand, DataSet> procedure ) )
      {
        // Or a method of a partial part of this class that a [DatabaseCommand] names it for.
        MethodInfo method = typeof( StoredProcedures ).GetMethods( BindingFlags.Static | BindingFlags.NonPublic )
          .FirstOrDefault( m => string.Equals( m.GetCustomAttribute<DatabaseCommandAttribute>()?.StoredProcedureName, command.CommandText, StringComparison.OrdinalIgnoreCase ) );
        if( method == null )
          throw new SqliteException( $"The stand-in answers no procedure named '{command.CommandText}'.", 1 );
        procedure = method.CreateDelegate<Func<Database, IDbCommand, DataSet>>();
      }
      return procedure( database, command );
    }

    private static DataSet dropOldSignatures( Database database, IDbCommand command )
    {
      int delay = Convert.ToInt32( command.Parameters.Cast<IDataParameter>().First( p => p.ParameterName == "@delay" ).Value );
      return database.Query( "DELETE FROM sims.db_signature WHERE started < @cutoff", command.Parameters, ( "@cutoff", DateTime.Now.AddMinutes( -delay ) ) );
    }
  }
}
