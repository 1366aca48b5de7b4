/*
 * Keeps application-wide settings, session values and loading-window state in static properties
 * that any code can read or replace. Initialize resets the loading mode, both email lists, the
 * loading percentage, the app mode and the API path on every call. The two scale factors are set
 * to 1 only while they are still zero. Properties that Initialize does not touch keep whatever
 * value was last assigned, or their type's default.
 */
using static Common.Shared.SharedEnums;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Common.Shared
{
    /// <summary>
    /// Application-wide state shared by all windows; Initialize must run before the email lists are
    /// used.
    /// </summary>
    public static class SharedObjects
    {
        public static void Initialize(LoadingMode loadingMode = LoadingMode.Default)
        {
            LoadingMode = loadingMode;
            // A new empty list replaces any earlier staff list object, so references held from
            // before this call no longer see later changes.
            PelvaniaStaffEmails = new List<string>();
            // The admin list is rebuilt from these fixed entries on every call, so entries added
            // at run time are lost when Initialize runs again.
            PelvaniaAdminEmails = new List<string> { "support.one@company.example", "support.two@company.example", "system@company.example", "admin@company.example" };
            LoadingPercentage = 0;
            // Any app mode set before this call is overwritten with Live.
            AppMode = AppMode.Live;
            ApiUrlPath = "api/sims_apis_v2";
            // A zero scale means never set; set values survive a later Initialize call.
            if (SystemScale == 0)
            {
                SystemScale = 1;
            }
            if (AppScale == 0)
            {
                AppScale = 1;
            }
        }

        public static AppMode AppMode { get; set; }
        public static string AppDataFolder { get; set; }
        public static string AppName { get; set; }
        public static string AppVersion { get; set; }
        public static bool IsSimsApp { get; set; }
        public static string ApiUrlPath { get; set; }
        public static string ActiveEmail { get; set; }
        public static string ActiveSchoolUrl { get; set; }
        public static bool IsTestingSchool { get; set; }
        public static bool IsCrashAppEmailSent { get; set; }

        public static List<string> PelvaniaStaffEmails { get; set; }
        public static List<string> PelvaniaAdminEmails { get; set; }

        /// <summary>
        /// Not set by Initialize, so it stays null until assigned elsewhere.
        /// </summary>
        public static List<Window> WindowLayers { get; set; }

        public static string StatusCode { get; set; }

        public static double SystemScale { get; set; }
        public static double AppScale { get; set; }

        //Loading window
        public static LoadingMode LoadingMode { get; set; }
        public static string LoadingTitle { get; set; }
        public static string LoadingMessage { get; set; }
        public static string LoadingStep { get; set; }
        /// <summary>
        /// Only Initialize resets this to 0; the other loading-window fields keep their last values
        /// between uses.
        /// </summary>
        public static double LoadingPercentage { get; set; }
        public static EstimatedTimeObject EstimatedTime { get; set; }
        public static SolidColorBrush LoadingMessageColor { get; set; }
    }
}
