// Stand-in for the school MIS client library (SIMS .net); see README.md, "Stand-ins".
using System;
using System.Data;
using SIMS.Entities;
using SIMS.Processes;

namespace SIMS.Entities
{
  /// <summary>
  /// The options a user keeps between sessions: the academic year the user works in.
  /// </summary>
  public partial class UserOptions
  {
    public int PersonID { get; set; }
    public int AcademicYearEventInstanceID { get; set; }
  }

  /// <summary>
  /// The signed-in user's options, read from the user_option table of the current database the
  /// first time they are asked for after a sign-in. A user who saved no year works in the
  /// academic year that has today.
  /// </summary>
  public static partial class UserOptionsCache
  {
    private static UserOptions userOptions;
    private static Database readFrom;

    public static UserOptions UserOptions
    {
      get
      {
        if( userOptions == null || readFrom != Cache.CurrentDatabase || userOptions.PersonID != Cache.CurrentUser.PersonID )
        {
          object year = Cache.CurrentDatabase.Query( "SELECT coalesce((SELECT academic_year_id FROM sims.user_option WHERE person_id = @person), (SELECT event_instance_id FROM sims.curr_academic_year WHERE start_date <= @today AND end_date >= @today), 0)",
            Array.Empty<IDataParameter>(), ( "@person", Cache.CurrentUser.PersonID ), ( "@today", DateTime.Today ) ).Tables[0].Rows[0][0];
          userOptions = new UserOptions { PersonID = Cache.CurrentUser.PersonID, AcademicYearEventInstanceID = Convert.ToInt32( year ) };
          readFrom = Cache.CurrentDatabase;
        }
        return userOptions;
      }
    }
  }
}

namespace SIMS.Processes
{
  public partial class MaintainCache
  {
    private readonly SystemUser user;

    /// <summary>
    /// Keeps the cached entities of the user on the current database.
    /// </summary>
    public MaintainCache( SystemUser user )
    {
      this.user = user;
    }

    /// <summary>
    /// Saves the user's options as UserOptionsCache holds them.
    /// </summary>
    public void SaveUserOptionsCache()
    {
      Cache.CurrentDatabase.Query( "INSERT OR REPLACE INTO sims.user_option (person_id, academic_year_id) VALUES (@person, @year)", Array.Empty<IDataParameter>(),
        ( "@person", user.PersonID ), ( "@year", UserOptionsCache.UserOptions.AcademicYearEventInstanceID ) );
    }
  }
}
