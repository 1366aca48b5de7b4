/*
 * Holds process-wide state as static properties: the signed-in user's details, the parts of API
 * addresses, import and survey flags, pagination choices and live UI objects such as open
 * snackbars and the current WebView2 control. Initialize sets the starting values from the
 * executable's folder and the configured school settings. Properties it doesn't assign, such as
 * SyncedContactIds, CohabitPeople and ResetStudents, stay null until other code sets them. Since
 * every member is static, any assignment is seen by the whole application at once.
 */
using Common;
using Common.Extensions;

using MaterialDesignThemes.Wpf;

using Microsoft.Web.WebView2.Wpf;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using GalroLin.Models.App;
using Common.Settings;



namespace GalroLin.Helpers
{
    public static class Session
    {
        public static bool IsHosted { get; set; }
        public static bool IsRefreshing { get; set; }
        public static string ExecutingLocation { get; set; }
        public static string SchoolApiUrl { get; set; }
        public static string UserToken { get; set; }
        public static string UserEmail { get; set; }
        public static string UserName { get; set; }
        public static string ApiUrlPrefix { get; set; }
        public static string ApiUrlSuffix { get; set; }
        public static string DefaultApplicationFormId { get; set; }
        public static DateTime? ServerTime { get; set; }
        public static bool IsLookupImported { get; set; }
        public static bool IsExportSurveySubmitted { get; set; }
        public static bool IsStudentsMatchingSurveySubmitted { get; set; }
        public static bool IsContactsMatchingSurveySubmitted { get; set; }
        public static Dictionary<string, int> SyncedContactIds { get; set; }
        public static List<CohabitPerson> CohabitPeople { get; set; }

        #region SIMS School Info

        public static string SimsShortName { get; set; }
        public static string SimsLoginUsername { get; set; }
        public static string SimsSchoolName { get; set; }

        #endregion

        #region SIMS FMI Updater
        public static int TotalApiCount { get; set; }
        public static int TotalSimsCount { get; set; }
        public static bool UseLatestVersion { get; set; }
        #endregion

        #region Dialog
        /// <summary>
        /// SnackbarHelpers adds snackbars here as they open and removes them as they close; the
        /// list is null until Initialize or another assignment creates it.
        /// </summary>
        public static List<Snackbar> ActiveSnackbars { get; set; }
        #endregion

        #region WebView2
        public static WebView2 ActiveWebViewControl { get; set; }
        #endregion

        #region Student pagination
        public static List<Student> ResetStudents { get; set; }
        public static List<string> SelectedStudentIds { get; set; }
        public static string SelectedApplicationFormId { get; set; }
        public static int PaginationSize { get; set; }
        #endregion

        #region New Version
        public static string NewVersionMessage { get; set; }

        #endregion
        public static int AppTimeOut { get; set; }

        #region Functions

        public static void Initialize()
        {
            try
            {
                // Set to empty first so that, if reading the assembly path throws, the property
                // still holds a string rather than null.
                ExecutingLocation = string.Empty;

                // FileInfo throws on an empty path, which Assembly.Location can return; the catch
                // below logs it and the empty value stays.
                var fileInfo = new System.IO.FileInfo(Assembly.GetExecutingAssembly().Location);
                if (fileInfo.Directory != null) ExecutingLocation = fileInfo.Directory.FullName;
            }
            catch (Exception ex)
            {
                Log.Event("Cannot get ExecutingLocation", ex);
            }

            UserToken = string.Empty;
            UserEmail = string.Empty;
            UserName = string.Empty;
            ActiveSnackbars = [];
            SelectedStudentIds = [];
            // Both defaults are set on every call to Initialize, so calling it again also resets
            // any values changed since.
            PaginationSize = 500;
            AppTimeOut = 30;
            SelectedApplicationFormId = string.Empty;
            ApiUrlPrefix = "https://";

            // Takes the Url of the first active school, then falls back to the first school's Url,
            // then to empty. With schools A (inactive) and B (active) it is B's Url; with both
            // inactive it is A's. An active school whose Url is null also falls back to A's.
            SchoolApiUrl = SimsAppSettings.Instance.SchoolSettings?.FirstOrDefault(s => s.IsActive)?.Url ?? SimsAppSettings.Instance.SchoolSettings?.FirstOrDefault()?.Url ?? string.Empty;
            // The null-conditional gives a nullable bool, which ToBoolean converts before the
            // staging flag picks the suffix.
            ApiUrlSuffix = (SimsAppSettings.Instance?.IsStaging).ToBoolean() ? ".stagingapi.example/" : ".api.example/";
        }
        #endregion
    }
}
