/*
 * Works out the app mode from the active school's stored credential and publishes it to
 * SharedObjects, where EmailHelpers reads it. An admin email gives Debug and a staff-only email
 * gives Testing, each only when SharedObjects.IsTestingSchool is true. Every other case gives
 * Live, and so does any exception.
 */
using Common.Extensions;
using Common.Settings;
using Common.Shared;
using System.Linq;
using static Common.Shared.SharedEnums;

namespace Common.Helpers
{
    public static class AppModeHelpers
    {
        public static AppMode AppMode { get; set; }

        /// <summary>
        /// GetAppMode reads SimsAppSettings.Instance, which loads the settings on first access.
        /// </summary>
        public static void Initialize()
        {
            AppMode = GetAppMode();
            SharedObjects.AppMode = AppMode;
        }

        private static AppMode GetAppMode()
        {
            try
            {
                var settings = SimsAppSettings.Instance;
                if (settings?.SchoolSettings == null) return AppMode.Live;
                if (settings.SchoolSettings.IsEmpty()) return AppMode.Live;
                var school = settings.SchoolSettings.FirstOrDefault(s => s.IsActive == true);
                if (school == null) return AppMode.Live;

                var email = school.GalroLinCredential?.Email;
                var testingUrl = school.Url;

                // Url is only checked for being non-blank; its value plays no further part.
                if (email.IsNullOrWhiteSpace() || testingUrl.IsNullOrWhiteSpace()) return AppMode.Live;

                // Both sides go through ToLowerTrim before the comparison.
                if (SharedObjects.PelvaniaStaffEmails.Any(e => e.ToLowerTrim() == email.ToLowerTrim()))
                {
                    if (SharedObjects.PelvaniaAdminEmails.Any(e => e.ToLowerTrim() == email.ToLowerTrim()))
                    {
                        return SharedObjects.IsTestingSchool ? AppMode.Debug : AppMode.Live;
                    }

                    return SharedObjects.IsTestingSchool ? AppMode.Testing : AppMode.Live;
                }

                if (SharedObjects.PelvaniaAdminEmails.Any(e => e.ToLowerTrim() == email.ToLowerTrim()))
                {
                    return SharedObjects.IsTestingSchool ? AppMode.Debug : AppMode.Live;
                }
            }
            catch (System.Exception ex)
            {
                Log.All(ex.Message, ex);
            }

            return AppMode.Live;
        }
    }
}
