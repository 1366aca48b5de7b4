using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using Common.Helpers;
using Common.Shared;

namespace Common.Extensions
{
    public static class AppExtensions
    {
        private const string CultureName = "en-GB";

        /// <summary>
        /// Sets the British culture, day/month/year dates, for every thread and for the text that
        /// WPF formats in bindings.
        /// </summary>
        public static void ConfigCulture(this Application application)
        {
            var culture = CultureInfo.GetCultureInfo(CultureName);
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;

            try
            {
                FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(culture.IetfLanguageTag)));
            }
            catch (ArgumentException)
            {
                // The metadata can be overridden once per process; a second call keeps the first.
            }
        }

        /// <summary>
        /// Major.minor.build, as "2.5.1"; a version without a build number gives "2.5".
        /// </summary>
        public static string ToShortForm(this Version version) => version.ToString(version.Build < 0 ? 2 : 3);

        /// <summary>
        /// Logs an exception that nothing handled, mails it once per run to the support team, and
        /// returns what the error dialog shows: its header with the error number, the message, and
        /// the text and path of its link to the log file.
        /// </summary>
        public static (string errorNumber, string message, string log, string title) ProcessUnhandledException(this Exception exception, string appName, string appVersion, string schoolUrl, string email)
        {
            Log.All($"{appName} {appVersion} stopped on an unhandled exception", exception, SharedEnums.LogLevel.Fatal);

            string errorNumber = $"Error {exception.HResult:X8}";
            string message = $"{appName} has stopped because of an unexpected error: {exception.Message}{Environment.NewLine}{Environment.NewLine}" +
                             "Please open it again. If this keeps happening, please contact Pelvania Customer Success.";
            string logFilePath = Log.GetLatestLogFilePath();
            bool hasLog = logFilePath.IsNotNullOrWhiteSpace() && File.Exists(logFilePath);

            if (!SharedObjects.IsCrashAppEmailSent)
            {
                SharedObjects.IsCrashAppEmailSent = true;
                string body = $"App: {appName} {appVersion}{Environment.NewLine}" +
                              $"School: {schoolUrl}{Environment.NewLine}" +
                              $"User: {email}{Environment.NewLine}" +
                              $"Machine: {Environment.MachineName}{Environment.NewLine}" +
                              $"Time: {DateTime.Now:dd/MM/yyyy HH:mm:ss}{Environment.NewLine}{Environment.NewLine}" +
                              exception;
                EmailHelpers.SendEmail($"{errorNumber}: {appName} {appVersion} crashed", body, SharedObjects.PelvaniaAdminEmails);
            }

            return (errorNumber, message, hasLog ? "Open the log file" : string.Empty, hasLog ? logFilePath : string.Empty);
        }
    }
}
