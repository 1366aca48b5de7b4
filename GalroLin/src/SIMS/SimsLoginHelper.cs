/*
 * Holds one process-wide login session to the SIMS database and classifies login failures for the
 * caller. Login closes any current session, opens a new one and records the outcome in LoginType
 * and ErrorMessage. Logout ends the session and clears the stored login process and signature.
 * Other code reaches the session through GetLoginProcess, which returns null when none has been
 * created or after Logout.
 */
using System;
using System.Diagnostics;

using Common;
using Common.Extensions;
using static Common.Shared.SharedEnums;
using SIMSP = SIMS.Processes;
using SIMSE = SIMS.Entities;

namespace GalroLin.Sims
{
    public class SimsLoginHelper
    {
        #region 1. Properties
        public static SimsLoginType LoginType { get; set; }
        public static string ErrorMessage { get; private set; }
        #endregion

        #region 2. Variables
        private static bool _isLoggedIn;
        private static int _dbSignature;
        private static SIMSP.Login _loginProcess;
        #endregion

        #region 3. Public methods
        public static bool Login(string server, string database, string username, string password)
        {
            if (_isLoggedIn)
            {
                Logout();
            }
            if (string.IsNullOrEmpty(username))
            {
                username = $@"{Environment.UserDomainName}\{Environment.UserName}";
            }
            var sw = new Stopwatch();
            try
            {
                LoginType = SimsLoginType.Unknown;
                sw.Reset();
                sw.Start();
                _loginProcess = !server.IsNullOrWhiteSpace() ? new SIMSP.Login(server, database) : new SIMSP.Login();
                // The signature is kept so Logout knows whether a session exists; zero means none.
                _dbSignature = _loginProcess.GetDatabaseSignature(username, password, "TPA1", true);
                _loginProcess.Init(_dbSignature, username, password);
                var dbMode = new SIMSE.DatabaseMode(false);
                SIMSE.Cache.CurrentDatabase.DatabaseMode = dbMode;
                SIMSE.Cache.ThirdPartyLogin = true;
                _isLoggedIn = true;
                LoginType = SimsLoginType.Success;
            }
            catch (Exception ex)
            {
                sw.Stop();
                var time = sw.Elapsed;
                ErrorMessage = ex.Message;
                Log.All(ex.Message, ex);
                Log.Event($"Total elapsed time: {time.TotalSeconds} seconds");
                if (ex.Message.StartsWith("Login failed for user"))
                {
                    // Login Failed
                    if ((SIMSE.Cache.CommandTimeOut + 3) >= time.TotalSeconds && (SIMSE.Cache.CommandTimeOut - 3) <= time.TotalSeconds)
                    {
                        LoginType = SimsLoginType.InvalidServerName;
                        ErrorMessage = "Possible invalid server name. Please try again.";
                    }
                    else
                    {
                        LoginType = SimsLoginType.InvalidLogin;
                        ErrorMessage = $"Login failed for user '{username}'. Please try again.";
                    }
                }
                else if (ex.Message.StartsWith("A network-related or instance-specific error occurred while establishing a connection to SQL Server"))
                {
                    LoginType = SimsLoginType.InvalidServerName;
                    ErrorMessage = "The server was not found or was not accessible. Please try again.";
                }
                else
                {
                    LoginType = SimsLoginType.Error;
                    ErrorMessage = "Cannot connect to SIMS Database. Please try again.";
                }
                Log.All(ErrorMessage);
            }
            return _isLoggedIn;
        }

        /// <summary>
        /// Clears the logged-in flag first, so even a failing remote logout leaves this class
        /// logged out. The error is logged and kept in ErrorMessage.
        /// </summary>
        public static void Logout()
        {
            _isLoggedIn = false;
            try
            {
                // Skipped when no signature was obtained, such as after a Login that failed before
                // GetDatabaseSignature returned.
                if (_dbSignature != 0)
                {
                    _loginProcess.Logout();
                }
            }
            catch (Exception ex)
            {
                Log.All(ex.Message, ex);
                ErrorMessage = ex.Message;
            }
            _dbSignature = 0;
            _loginProcess = null;
        }
        #endregion

        #region 4. Other methods
        public static SIMSP.Login GetLoginProcess()
        {
            if (_loginProcess is null)
            {
                Log.Event("Cannot get login process information before initializing it", LogLevel.Error);
                return null;
            }
            return _loginProcess;
        }
        #endregion
    }
}
