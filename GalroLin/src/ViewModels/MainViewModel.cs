/*
 * Builds the main screen's state at startup by fetching staff, lookup properties, notifications
 * and app version data through blocking calls to the school API. The constructor loads staff first
 * so that `LoadData` can attach each notification's creator. `LoadData` then compares the server's
 * lookup properties with the SIMS-side lookup, UDF and agency processes, and fetches, filters and
 * enriches the notifications. Results land in shared fields and properties the view binds to, such
 * as `NeedShowSimsPropertiesDialog`, `IsAppOutDated` and `LatestNotificationItems`.
 * `UpdateAppTrackingData` is separate: it posts a copy of the app tracking data and stores the
 * server time it returns.
 */
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Processes.Common;
using Common;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using HtmlAgilityPack;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace GalroLin.ViewModels
{
    public class MainViewModel : AppVersionsViewModel
    {
        private ObservableCollection<NotificationItem> _latestNotificationItems;

        public ObservableCollection<NotificationItem> LatestNotificationItems
        {
            get => _latestNotificationItems;
            set => SetProperty(ref _latestNotificationItems, value);
        }

        public ObservableCollection<NotificationItem> AllNotificationItems { get; set; }

        /// <summary>
        /// Set only by `CheckAppVersion`, which leaves it untouched when `Session.IsHosted` is
        /// true.
        /// </summary>
        public bool IsAppOutDated { get; set; }

        /// <summary>
        /// True when the SIMS properties dialog should open: the lookup has not been imported yet,
        /// or any of the three processes found changes.
        /// </summary>
        public bool NeedShowSimsPropertiesDialog { get; set; }

        public LookupProcess LookupProcess { get; set; }

        public UdfProcess UdfProcess { get; set; }

        public AgencyProcess AgencyProcess { get; set; }

        /// <summary>
        /// Cache filled by `GetPelvaniaStaffs`; it stays an empty list when the API call fails, so
        /// a later lookup will try to fetch again.
        /// </summary>
        private List<PelvaniaStaff> _pelvaniaStaffs { get; set; }

        /// <summary>
        /// Staff are fetched before `LoadData` because `GetAllNotifications` attaches a staff
        /// record to each notification.
        /// </summary>
        public MainViewModel()
        {
            GetPelvaniaStaffs();
            LoadData();
        }

        /// <summary>
        /// Runs in a fixed order: SIMS property checks, then notification fetch and filtering, then
        /// the version check; `onlyShowUnread` only affects which items reach
        /// `LatestNotificationItems`.
        /// </summary>
        public void LoadData(bool onlyShowUnread = false)
        {
            LoadingHelpers.UpdateMessage("Checking SIMS properties");
            CheckSimsProperties();

            LoadingHelpers.UpdateMessage("Fetching app notification data");
            AllNotificationItems = GetAllNotifications();
            FilterNotifications(onlyShowUnread);

            CheckAppVersion();
        }

        /// <summary>
        /// Compares the running assembly version with one entry chosen from `AppVersions`; for
        /// example, entries [3.2 major, 3.1] pick 3.2, so an assembly at 3.1 is flagged out of
        /// date, while 3.2 or 4.0 is not.
        /// </summary>
        private void CheckAppVersion()
        {
            if (Session.IsHosted) { return; }
            IsAppOutDated = false;
            Version assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
            // Picks the first entry flagged `IsMajor` that has a following entry and whose major
            // or minor number is greater than that next entry's; the last entry can never be
            // picked.
            var app = AppVersions.FirstOrDefault(av => av.IsMajor &&
                                                    AppVersions.IndexOf(av) < AppVersions.Count - 1 &&
                                                    (av.AssemblyVersion.Major > AppVersions[AppVersions.IndexOf(av) + 1].AssemblyVersion.Major
                                                    || av.AssemblyVersion.Minor > AppVersions[AppVersions.IndexOf(av) + 1].AssemblyVersion.Minor));

            // If the latest Major version is not set
            if (app == null || assemblyVersion.Major > app.AssemblyVersion.Major)
            {
                return;
            }

            // If Major version is lower, then Major is OutOfDate
            if (assemblyVersion.Major < app.AssemblyVersion.Major)
            {
                IsAppOutDated = true;
                return;
            }

            if (assemblyVersion.Minor < app.AssemblyVersion.Minor)
            {
                IsAppOutDated = true;
            }
        }

        /// <summary>
        /// Creates fresh lookup, UDF and agency processes on every call, so their earlier
        /// difference results are replaced.
        /// </summary>
        private void CheckSimsProperties()
        {
            LoadingHelpers.UpdateMessage($"Fetching Lookup data from A+ server");
            ObservableCollection<LookupProperty> appLookupProperties = GetLookupProperties();

            LoadingHelpers.UpdateMessage($"Fetching SIMS Lookup data");
            LookupProcess = new LookupProcess();

            LoadingHelpers.UpdateMessage($"Fetching SIMS UDF data");
            UdfProcess = new UdfProcess();

            LoadingHelpers.UpdateMessage($"Fetching SIMS Agency data");
            AgencyProcess = new AgencyProcess();


            // An empty server list (no properties, or a failed fetch) skips every difference check
            // and sets the UDF and agency change lists to empty instead.
            if (appLookupProperties.IsEmpty())
            {
                NeedShowSimsPropertiesDialog = false;
                UdfProcess.UdfChanges = new List<PropertyChangeGroup>();
                AgencyProcess.AgencyChanges = new List<PropertyChangeGroup>();

                return;
            }

            LookupProcess.GetDifferences(appLookupProperties);
            UdfProcess.GetDifferences();
            AgencyProcess.GetDifferences();

            // Any one condition is enough to show the dialog.
            NeedShowSimsPropertiesDialog = !Session.IsLookupImported || UdfProcess.AnyChanges() || AgencyProcess.AnyChanges() || LookupProcess.AnyChanges();
        }

        /// <summary>
        /// Reads paged results of 100 per page; failed pages are logged and skipped, and an
        /// exception keeps whatever pages were already collected.
        /// </summary>
        private ObservableCollection<LookupProperty> GetLookupProperties()
        {
            ObservableCollection<LookupProperty> allProperties = new ObservableCollection<LookupProperty>();

            try
            {
                // Starts at 1 so the first request always runs; the real page count comes from the
                // first response that parses.
                int totalPages = 1;
                for (int i = 0; i < totalPages; i++)
                {
                    var queryParams = new { perPage = 100, page = i + 1 };
                    // Reading `task.Result` blocks the calling thread until the request completes.
                    var task = Task.Run(() => Session.SchoolApiUrl.Get<LookupProperties>(endpoint: "properties", queryParams: queryParams));
                    if (task.Result.Item1 == null)
                    {
                        Log.Event("Something went wrong with the API");
                        continue;
                    }

                    if (task.Result.Item1?.Properties == null)
                    {
                        Log.Event($"Something went wrong with the API - The system can not parse the data");
                        continue;
                    }

                    allProperties = allProperties
                                       .Concat(task.Result.Item1.Properties.ToObservableCollection())
                                       .ToObservableCollection();

                    // We should not get the totalpage everytime
                    if (totalPages == 1)
                    {
                        // For example, if page 1 reports 3 total pages, the loop goes on to
                        // request pages 2 and 3. If page 1 fails, `totalPages` stays 1 and the
                        // loop ends.
                        totalPages = task.Result.Item1.TotalPages;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Event($"Cannot load Lookup Properties List from Admissions+ server", ex);
            }

            return allProperties;
        }

        /// <summary>
        /// Returns active notifications, newest first, each with its staff record and plain-text
        /// description, with excluded items and, outside testing schools, testing items removed.
        /// </summary>
        private ObservableCollection<NotificationItem> GetAllNotifications()
        {
            ObservableCollection<NotificationItem> allNotifications = new ObservableCollection<NotificationItem>();
            // Hosted sessions get no notifications at all.
            if (Session.IsHosted)
            {
                return allNotifications;
            }

            try
            {
                var queryParams = new { version = Assembly.GetExecutingAssembly().GetName().Version.ToString() };
                var task = Task.Run(() => Session.SchoolApiUrl.Get<Notifications>(endpoint: "sims_notifications", queryParams: queryParams));

                if (task.Result.Item1 == null)
                {
                    Log.Event("Something went wrong with the API");
                    return new ObservableCollection<NotificationItem>();
                }

                if (task.Result.Item1?.NotificationItems == null)
                {
                    Log.Event($"Something went wrong with the API - The system can not parse the data");
                    return new ObservableCollection<NotificationItem>();
                }

                allNotifications = task.Result.Item1.NotificationItems.ToObservableCollection();
            }
            catch (Exception ex)
            {
                Log.Event($"Cannot load Lookup Properties List from Admissions+ server", ex);
            }

            // Also runs after a caught exception, when the collection is still empty, so the
            // result is never null.
            allNotifications = allNotifications
                .Where(n => n.Active.ToBoolean())
                .OrderByDescending(n => n.CreatedAt)
                .ToObservableCollection();

            // Attaches data to each item before filtering, so items that are dropped later are
            // still processed.
            foreach (var item in allNotifications)
            {
                item.PelvaniaStaff = UpdatePelvaniaStaff(notificationItem: item);
                item.Description = UpdateNotificationDescription(notificationItem: item);
            }

            // Remove all testing notification if it's not a testing school
            if (!SharedObjects.IsTestingSchool)
            {
                allNotifications = allNotifications
                                    .Where(n => !n.IsTesting.ToBoolean())
                                    .ToObservableCollection();
            }

            allNotifications = allNotifications
                                .Where(n => !n.IsExclude)
                                .ToObservableCollection();


            return allNotifications;
        }

        /// <summary>
        /// Skips the request when staff are already cached; on any failure the cache is left as an
        /// empty list.
        /// </summary>
        private void GetPelvaniaStaffs()
        {
            if (_pelvaniaStaffs.IsNotEmpty()) { return; }

            LoadingHelpers.UpdateMessage($"Fetching A+ data");
            _pelvaniaStaffs = new List<PelvaniaStaff>();
            try
            {
                // Firstly we will check the staff on Pelvania server to define the owner of the notifications
                var task = Task.Run(() => Session.SchoolApiUrl.Get<PelvaniaStaffs>(endpoint: "all_staffs", queryParams: null));

                if (task.Result.Item1 == null)
                {
                    Log.Event("Something went wrong with the API");
                    return;
                }

                if (task.Result.Item1?.Staffs == null)
                {
                    Log.Event($"Something went wrong with the API - The system can not parse the data");
                    return;
                }

                _pelvaniaStaffs = task.Result.Item1.Staffs.ToList();
                SharedObjects.PelvaniaStaffEmails = _pelvaniaStaffs.Select(e => e.Email).ToList();
                // Narrows the shared admin email list to addresses found among the fetched staff
                // emails, comparing both sides after `ToLowerTrim`.
                SharedObjects.PelvaniaAdminEmails = SharedObjects.PelvaniaAdminEmails.Where(e => SharedObjects.PelvaniaStaffEmails.Any(se => se.ToLowerTrim() == e.ToLowerTrim())).ToList();
            }
            catch (Exception ex)
            {
                Log.Event($"Cannot load Pelvania stuffs from Admissions+ server", ex);
            }
        }

        /// <summary>
        /// Matches the notification's `Creator` to a staff email with exact, case-sensitive
        /// equality; when staff could not be loaded, it tries one more fetch.
        /// </summary>
        private PelvaniaStaff UpdatePelvaniaStaff(NotificationItem notificationItem)
        {
            if (_pelvaniaStaffs.IsEmpty())
            {
                GetPelvaniaStaffs();
            }

            var pelvaniaStaff = _pelvaniaStaffs.FirstOrDefault(s => s.Email == notificationItem.Creator);

            if (pelvaniaStaff != null)
            {
                return pelvaniaStaff;
            }

            // Fallback sender used when no staff email matches the creator.
            return new PelvaniaStaff
            {
                FullName = "Admissions+ System",
                JobTitle = string.Empty,
                Avatar = "pack://application:,,,/Assets/Images/Team/GalroLin.png",
                Email = "system@notifications.example"
            };
        }

        /// <summary>
        /// Turns the HTML message into plain text, one trimmed line per leaf node; for example,
        /// "&lt;p&gt;Hi &lt;b&gt;there&lt;/b&gt;&lt;/p&gt;" gives "Hi" and "there" on separate
        /// lines.
        /// </summary>
        private string UpdateNotificationDescription(NotificationItem notificationItem)
        {
            if (notificationItem.Message.IsNullOrWhiteSpace())
            {
                return string.Empty;
            }

            try
            {
                // Load the html text as an HTML document
                HtmlAgilityPack.HtmlDocument doc = new HtmlAgilityPack.HtmlDocument();
                doc.LoadHtml(notificationItem.Message);

                // Get all of the HTML tags within the document text
                HtmlNode documentBody = doc.DocumentNode;
                var strippedValue = new StringBuilder();

                // Loop through each of the HTML node and extract all valid text into the text builder 
                foreach (var node in documentBody.DescendantsAndSelf())
                {
                    // If the node doesn't have any HTML child content, just get the text value
                    if (!node.HasChildNodes)
                    {
                        string text = node.InnerText;
                        if (!string.IsNullOrEmpty(text))
                        {
                            strippedValue.AppendLine(text.Trim());
                        }
                    }
                }

                // Get the text value and remove all non-breaking space entities
                return strippedValue.ToString().Replace("&nbsp;", string.Empty).Trim();
            }
            catch (Exception ex)
            {
                // A parse failure yields an empty description rather than the raw HTML.
                Log.Event($"Cannot update notification description of item: {notificationItem.GalroLinId}", ex);
            }

            return string.Empty;
        }

        /// <summary>
        /// Keeps at most the first 10 items of `AllNotificationItems`, which are the newest because
        /// of the ordering in `GetAllNotifications`; setting the property notifies bound views.
        /// </summary>
        public void FilterNotifications(bool onlyShowUnread = false)
        {
            if (onlyShowUnread)
            {
                // Unread-only mode filters before taking 10, so up to 10 unread items are kept
                // even when newer read items exist.
                LatestNotificationItems = AllNotificationItems
                                            .Where(n => !n.IsRead.ToBoolean())
                                            .Take(10)
                                            .ToObservableCollection()
                                            .Clone();
                return;
            }

            LatestNotificationItems = AllNotificationItems
                                        .Take(10)
                                        .ToObservableCollection()
                                        .Clone();
        }

        /// <summary>
        /// Skipped for testing schools; a failed post is logged and does not throw.
        /// </summary>
        public void UpdateAppTrackingData()
        {
            // do not update tracking data to A+ API if it is a testing school
            if (SharedObjects.IsTestingSchool) { return; }
            try
            {
                // Sends a `Clone` of `App.AppTracking` rather than the live object.
                var bodyData = new BodyData<AppTracking>(App.AppTracking.Clone());
                var task = Task.Run(() => Session.SchoolApiUrl.Post<AppTrackingResponse>(endpoint: "sims_tracking", bodyData: bodyData));

                Task.WaitAll(task);
                if (task.Result.Item2 == SharedEnums.ApiStatus.Success)
                {
                    Log.Event("Update app tracking data to A+ successfully");
                    // Only a successful post updates `Session.ServerTime`; other statuses log the
                    // returned message in `Item3`.
                    Session.ServerTime = task.Result.Item1.Time;
                }
                else
                {
                    Log.Event($"Unexpected error occurred while updating app tracking data to A+: {task.Result.Item3}");
                }
            }
            catch (Exception ex)
            {
                Log.Event($"Cannot update app tracking data to A+", ex);
            }
        }
    }
}
