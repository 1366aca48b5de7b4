/*
 * Signs in to a database through the Login process class and keeps the session in static fields,
 * so one session exists per process. Login ends any open session, falls back to the current
 * Windows domain user when no username is given, gets a database signature and starts the process
 * with it, then flags the cache for third-party use. On failure it sorts the exception message and
 * elapsed time into LoginType and a user-facing ErrorMessage. Logout clears the state even when
 * closing fails. GetLoginProcess returns the current process or null.
 */
using Common.Extensions;
using Common.Shared;
using static Common.Shared.SharedEnums;
using SIMS.Entities;
using SIMS.Processes;
using System;
using System.Diagnostics;

namespace Common.Sims
{
    /// <summary>
    /// Holds one static sign-in session; a new Login call always ends the previous one first.
    /// </summary>
    public class SimsLoginHelper
    {
        private static bool _isLoggedIn;
        /// <summary>
        /// Zero means no signature is held, and Logout uses this to decide whether a session needs
        /// closing.
        /// </summary>
        private static int _dbSignature;
        private static Login _loginProcess;
        public static SimsLoginType LoginType { get; set; }
        public static string ErrorMessage { get; private set; }

        public static bool Login(string server, string database, string username, string password)
        {
            if (_isLoggedIn)
            {
                Logout();
            }
            if (string.IsNullOrEmpty(username))
            {
                // Builds the name as the domain and user name joined by a backslash.
                username = $"{Environment.UserDomainName}\\{Environment.UserName}";
            }
            var watch = new Stopwatch();
            try
            {
                // Reset first so that a failed attempt never reports an earlier attempt's Success.
                LoginType = SimsLoginType.None;
                watch.Reset();
                watch.Start();
                // A null, empty or whitespace server uses the parameterless constructor, and the
                // database argument is then not passed at all.
                _loginProcess = server.IsNullOrWhiteSpace() ? new Login() : new Login(server, database);
                _dbSignature = _loginProcess.GetDatabaseSignature(username, password, "TPA1", true);
                _loginProcess.Init(_dbSignature, username, password);
                var databaseMode = new DatabaseMode(false);
                Cache.CurrentDatabase.DatabaseMode = databaseMode;
                Cache.ThirdPartyLogin = true;
                // Reached only when every step above succeeded, so an exception at any point
                // leaves this false.
                _isLoggedIn = true;
                LoginType = SimsLoginType.Success;
            }
            catch (Exception ex)
            {
                watch.Stop();
                var time = watch.Elapsed;
                ErrorMessage = ex.Message;
                Log.All(ex.Message, ex, SharedEnums.LogLevel.Error);
                Log.Event($"Total elapsed time: {time.TotalSeconds} seconds");
                // A login failure whose elapsed time is within three seconds of the command
                // timeout is treated as a server that did not answer; e.g. with a 30 s timeout, 27
                // to 33 s gives ServerError.
                if (ex.Message.StartsWith("Login failed for user"))
                {
                    if (Cache.CommandTimeOut + 3 >= time.TotalSeconds &&
                        Cache.CommandTimeOut - 3 <= time.TotalSeconds)
                    {
                        LoginType = SimsLoginType.ServerError;
                        ErrorMessage = "Possible invalid server name. Please try again.";
                    }
                    else
                    {
                        LoginType = SimsLoginType.DatabaseOrUsernameOrPasswordError;
                        ErrorMessage = $"Login failed for user '{username}'. Please try again.";
                    }
                }
                else if (ex.Message.StartsWith("A network-related or instance-specific error occurred while establishing a connection to SQL Server"))
                {
                    LoginType = SimsLoginType.ServerError;
                    ErrorMessage = "The server was not found or was not accessible. Please try again.";
                }
                else
                {
                    LoginType = SimsLoginType.OtherErrors;
                    ErrorMessage = "Cannot connect to SIMS Database. Please try again.";
                }
            }
            // Stays false on failure; LoginType and ErrorMessage then say why.
            return _isLoggedIn;
        }

        public static void Logout()
        {
            _isLoggedIn = false;
            try
            {
                // A zero signature means no sign-in reached the signature step, so there is no
                // session to close.
                if (_dbSignature != 0)
                {
                    // If an earlier Login threw after getting its signature, _loginProcess is
                    // still set here and that session is closed too.
                    _loginProcess.Logout();
                }
            }
            catch (Exception ex)
            {
                Log.All(ex.Message, ex, SharedEnums.LogLevel.Error);
                ErrorMessage = ex.Message;
            }
            // Cleared after the try block so that even a failed close leaves no stale session for
            // the next Login.
            _dbSignature = 0;
            _loginProcess = null;
        }

        public static Login GetLoginProcess()
        {
            if (_loginProcess == null)
            {
                Log.Event("Cannot get login process information before initializing it", SharedEnums.LogLevel.Error);
                // Callers must check for null, because this is returned both before any Login and
                // after Logout.
                return null;
            }
            return _loginProcess;
        }
    }
}
