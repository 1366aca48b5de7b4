/*
 * On construction, compares the running assembly's version with the highest version in the
 * inherited AppVersions list and exposes both in short form along with IsUpToDate. When that list
 * is empty, it sets ErrorMessage instead and leaves the version properties unset. A status code of
 * 407 gets a message pointing at proxy settings.
 */
using System.Linq;
using System.Reflection;
using GalroLin.Helpers;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using MessageType = Common.Shared.SharedEnums.MessageType;

namespace GalroLin.ViewModels
{
    public class UpdaterViewModel : AppVersionsViewModel
    {
        public string CurrentVersion { get; set; }
        public string NewVersion { get; set; }
        public bool IsUpToDate { get; set; }

        public UpdaterViewModel()
        {
            LoadingHelpers.UpdateMessage("Fetching application versions from A+",MessageType.Help); 
            ErrorMessage = string.Empty;

            var isFetchingDataSuccess = AppVersions.IsNotEmpty();
            if (!isFetchingDataSuccess)
            {
                ErrorMessage = SharedObjects.StatusCode == "407"
                    ? "We're sorry. Unexpected error occurred! Please check your Proxy settings."
                    : "We're sorry. Unexpected error occurred!";
                return;
            }

            var currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
            var newVersion = AppVersions.Max(v => v.AssemblyVersion);
            // An equal version counts as up to date; for example, current 2.1 against newest 2.1
            // gives true.
            IsUpToDate = newVersion <= currentVersion;

            CurrentVersion = currentVersion.ToShortForm();
            NewVersion = newVersion.ToShortForm();
        }
    }
}
