using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Sims;
using Common;
using Common.Extensions;
using Common.Models;
using Common.Settings;
using Common.Shared;
using Common.ViewModels;
using SIMS.Entities;
using static Common.Settings.SimsAppSettings;

namespace GalroLin.ViewModels
{
    /// <summary>
    /// The sign-in window's steps, in the order it runs them: the school's SIMS database, the
    /// user's SIMS permission groups, the A+ servers' reachability, the school's DfE number, the
    /// A+ sign-in with the app version check, and the A+ lookups. Each step reports a failure
    /// through its result and ErrorMessage; a successful sign-in fills the Session.
    /// </summary>
    public class SignInViewModel : BaseViewModel
    {
        #region Constants

        /// <summary>
        /// The storage server's test file, the second of the three addresses the connection test
        /// reaches.
        /// </summary>
        private const string FILES_TEST_URL = "https://files.example/uploads/global/sims_application/file/TestFile.jpg";

        #endregion

        #region Properties

        private ObservableCollection<SchoolSetting> _schoolSettings;
        public ObservableCollection<SchoolSetting> SchoolSettings
        {
            get => _schoolSettings;
            set => SetProperty(ref _schoolSettings, value);
        }

        private SchoolSetting _currentSchoolSetting;
        public SchoolSetting CurrentSchoolSetting
        {
            get => _currentSchoolSetting;
            set => SetProperty(ref _currentSchoolSetting, value);
        }

        public bool IsSimsDllLoaded { get; set; }

        public ObservableCollection<PermissionGroup> PermissionGroups { get; set; }

        /// <summary>
        /// The last connection test's result per address: the API host, the storage server and
        /// the school's A+ URL. Null until a test or a reset; a null result means not tested.
        /// </summary>
        public Dictionary<string, bool?> ConnectionStatuses { get; set; }

        /// <summary>
        /// False when A+ says that the school's DfE number is not its own; null when the check
        /// could not be made.
        /// </summary>
        public bool? IsDfeMatched { get; set; }

        public bool IsCurrentVersionDeprecated { get; set; }
        public string MinimumSupportedVersion { get; set; }
        public Version LatestVersion { get; set; }
        public string MinimumSupportedVersionDescription { get; set; }

        #endregion

        public SignInViewModel()
        {
            IsSimsDllLoaded = SimsDllHelper.IsSimsDllLoaded;
            SchoolSettings = SimsAppSettings.Instance.SchoolSettings;
            PermissionGroups = new ObservableCollection<PermissionGroup>();
        }

        #region Schools and connections

        /// <summary>
        /// The subdomain the user typed for a school URL built by ToApiUrl; empty for no URL.
        /// </summary>
        public string GetSchoolDomain(string schoolUrl)
        {
            return schoolUrl.IsNullOrWhiteSpace() ? string.Empty : schoolUrl.ToSchoolDomain();
        }

        /// <summary>
        /// Fills the school's name, numbers and local authority from the school of the SIMS
        /// database signed in to, and saves the settings when asked.
        /// </summary>
        public void UpdateSchoolSettings(SchoolSetting schoolSetting, bool isSaving)
        {
            var school = Cache.CurrentSchool;
            if (school == null)
            {
                return;
            }

            schoolSetting.Name = school.SchoolName;
            schoolSetting.LeaNumber = school.LEANumber;
            schoolSetting.EstablishmentNumber = school.SchoolNumber;
            schoolSetting.LocalAuthority = school.LEAName;

            if (isSaving)
            {
                SimsAppSettings.Instance.Save();
            }
        }

        /// <summary>
        /// Signs in to the SIMS database that the school's connection reaches and fills the
        /// school's name, numbers and local authority from its school, without saving. False, with
        /// ErrorMessage, when the database cannot be reached.
        /// </summary>
        public bool FillSchoolFromSims(SchoolSetting schoolSetting)
        {
            if (!LoginToSimsDatabase(schoolSetting))
            {
                return false;
            }

            UpdateSchoolSettings(schoolSetting, false);
            return true;
        }

        /// <summary>
        /// Marks the three addresses as not tested.
        /// </summary>
        public void InitConnectionStatus(SchoolSetting schoolSetting)
        {
            ConnectionStatuses = new Dictionary<string, bool?>
            {
                ["api".ToApiUrl()] = null,
                [FILES_TEST_URL] = null,
                [schoolSetting?.Url ?? string.Empty] = null
            };
        }

        /// <summary>
        /// Reaches the API host, the storage server and the school's A+ URL (schoolUrl, else the
        /// setting's) one after the other through the given proxy. True when all three answer.
        /// </summary>
        public async Task<bool> TestServerConnections(SchoolSetting schoolSetting, ProxySetting proxySetting, string schoolUrl)
        {
            Log.Event("Testing the A+ server connections");

            schoolUrl = schoolUrl.IsNullOrWhiteSpace() ? schoolSetting?.Url : schoolUrl;
            var proxy = new SimsAppSettings { Proxy = proxySetting }.GetProxy();

            ConnectionStatuses = new Dictionary<string, bool?>();
            foreach (var url in new[] { "api".ToApiUrl(), FILES_TEST_URL, schoolUrl ?? string.Empty })
            {
                ConnectionStatuses[url] = url.IsNotNullOrWhiteSpace() && await url.CheckResponse(proxy);
            }

            var failedUrls = ConnectionStatuses.Where(s => s.Value != true).Select(s => s.Key.IsNullOrWhiteSpace() ? "the school's A+ URL" : s.Key).ToList();
            if (failedUrls.IsEmpty())
            {
                ErrorMessage = string.Empty;
                return true;
            }

            // 407 is the proxy asking for credentials.
            ErrorMessage = SharedObjects.StatusCode == "407"
                ? "Cannot connect to A+ servers. Please check your Proxy settings"
                : $"Cannot connect to {string.Join(", ", failedUrls)}. Please verify the Proxy settings";
            Log.Event(ErrorMessage, SharedEnums.LogLevel.Warning);
            return false;
        }

        #endregion

        #region SIMS

        /// <summary>
        /// Signs in to the school's SIMS database with its stored connection; a trusted connection
        /// uses the Windows user. On success the SIMS user and school are kept in the Session.
        /// </summary>
        public bool LoginToSimsDatabase(SchoolSetting schoolSetting)
        {
            var connection = schoolSetting?.SimsConnection;
            if (connection == null)
            {
                ErrorMessage = "Please update the SIMS connection in the school settings";
                return false;
            }

            var username = connection.IsTrusted ? null : connection.Username;
            var password = connection.IsTrusted ? null : connection.Password.Decrypt();

            Log.Event($"Signing in to the SIMS database '{connection.Database}' on '{connection.Server}'");
            if (!SimsLoginHelper.Login(connection.Server, connection.Database, username, password))
            {
                ErrorMessage = SimsLoginHelper.ErrorMessage;
                return false;
            }

            Session.SimsLoginUsername = username.IsNullOrWhiteSpace() ? $@"{Environment.UserDomainName}\{Environment.UserName}" : username;
            Session.SimsShortName = Cache.CurrentUser?.ShortName;
            Session.SimsSchoolName = Cache.CurrentSchool?.SchoolName;
            return true;
        }

        public void ReloadPermissionGroups()
        {
            PermissionGroups = SimsPermissionHelper.GetRequiredPermissionGroups();
        }

        #endregion

        #region A+

        /// <summary>
        /// Asks the school's A+ (schoolUrl, else the setting's) whether the school's DfE number is
        /// its own; sets IsDfeMatched and, when not matched, ErrorMessage.
        /// </summary>
        public bool ValidateSchoolDfeNumber(SchoolSetting schoolSetting, string schoolUrl)
        {
            schoolUrl = schoolUrl.IsNullOrWhiteSpace() ? schoolSetting?.Url : schoolUrl;
            var dfeNumber = schoolSetting?.LeaNumber + schoolSetting?.EstablishmentNumber;

            var (data, _, message, exception) = Task.Run(() => schoolUrl.Get<Authentication>("check_dfe_number", new { dfe_number = dfeNumber })).GetAwaiter().GetResult();
            IsDfeMatched = data?.IsDfeMatched;

            if (IsDfeMatched == null)
            {
                Log.Event($"Cannot check the school DfE number: {message}", exception);
                ErrorMessage = "Cannot verify the school DfE number with the A+ server";
                return false;
            }

            if (IsDfeMatched == false)
            {
                ErrorMessage = $"The school DfE number {dfeNumber} does not match the school on A+";
            }

            return IsDfeMatched.Value;
        }

        /// <summary>
        /// Signs in to the school's A+. It fails when A+ refuses the user or the DfE number, and
        /// when this version of the app is older than the oldest one A+ supports; on success the
        /// user's token, details and survey state are kept in the Session.
        /// </summary>
        public async Task<bool> SignIn(string schoolUrl, string email, string password, string dfeNumber)
        {
            Log.Event($"Signing in to A+ as '{email}'");

            var bodyData = new { email, password, dfe_number = dfeNumber };
            var (authentication, _, message, exception) = await schoolUrl.Post<Authentication>("sign_in", bodyData);

            // Only a reply that says so counts as a DfE mismatch; other failures are the user's
            // or the connection's.
            IsDfeMatched = authentication?.IsDfeMatched ?? true;
            IsCurrentVersionDeprecated = false;

            if (authentication == null || authentication.UserToken.IsNullOrWhiteSpace())
            {
                ErrorMessage = authentication?.Message ?? $"Cannot sign in to Admissions+: {message}";
                Log.Event($"Cannot sign in to A+: {ErrorMessage}", exception, SharedEnums.LogLevel.Warning);
                return false;
            }

            MinimumSupportedVersion = authentication.MinimumSupportedVersion;
            MinimumSupportedVersionDescription = authentication.MinimumSupportedVersionDescription;
            LatestVersion = Version.TryParse(authentication.LatestVersion, out var latestVersion) ? latestVersion : null;
            IsCurrentVersionDeprecated = Version.TryParse(MinimumSupportedVersion, out var minimumVersion) &&
                                         Assembly.GetExecutingAssembly().GetName().Version < minimumVersion;

            if (IsCurrentVersionDeprecated)
            {
                ErrorMessage = $"This version of the app is no longer supported. Please update to version {MinimumSupportedVersion} or later";
                Log.Event(ErrorMessage, SharedEnums.LogLevel.Warning);
                return false;
            }

            Session.SchoolApiUrl = schoolUrl;
            Session.UserToken = authentication.UserToken;
            Session.UserEmail = authentication.UserEmail ?? email;
            Session.UserName = $"{authentication.FirstName} {authentication.LastName}".Trim();
            Session.DefaultApplicationFormId = authentication.DefaultApplicationFormId;
            Session.ServerTime = authentication.ServerTime;
            Session.IsLookupImported = authentication.IsLookupImported.ToBoolean();
            Session.IsExportSurveySubmitted = authentication.IsExportSurveySubmitted.ToBoolean();
            Session.IsStudentsMatchingSurveySubmitted = authentication.IsStudentsMatchingSurveySubmitted.ToBoolean();
            Session.IsContactsMatchingSurveySubmitted = authentication.IsContactsMatchingSurveySubmitted.ToBoolean();
            Session.NewVersionMessage = authentication.NewVersionMessage;
            Session.PaginationSize = authentication.PaginationSize ?? Session.PaginationSize;
            Session.AppTimeOut = authentication.Timeout ?? Session.AppTimeOut;

            SharedObjects.IsTestingSchool = authentication.IsTestingSchool.ToBoolean();
            SharedObjects.ActiveEmail = Session.UserEmail;
            SharedObjects.ActiveSchoolUrl = schoolUrl;

            ErrorMessage = string.Empty;
            Log.Event("Signed in to A+");
            return true;
        }

        /// <summary>
        /// Fetches every page of the A+ lookup properties; a failed page is logged and skipped.
        /// </summary>
        public ObservableCollection<LookupProperty> GetLookupProperties()
        {
            var properties = new ObservableCollection<LookupProperty>();
            var totalPages = 1;

            for (var page = 1; page <= totalPages; page++)
            {
                var queryParams = new { perPage = 100, page };
                var (data, _, message, exception) = Task.Run(() => Session.SchoolApiUrl.Get<LookupProperties>("properties", queryParams)).GetAwaiter().GetResult();

                if (data?.Properties == null)
                {
                    Log.Event($"Cannot load the lookup properties from A+ server: {message}", exception);
                    continue;
                }

                properties = properties.Concat(data.Properties).ToObservableCollection();

                if (totalPages == 1)
                {
                    totalPages = data.TotalPages;
                }
            }

            return properties;
        }

        #endregion
    }
}
