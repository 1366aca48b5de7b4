/*
 * Holds a full list of notifications, a filtered view of it and the one being shown.
 * FilterNotifications rebuilds NotificationItems from AllNotificationItems.
 * UpdateCurrentNotificationItem shows an item and, when it is unread, tells the server it was read
 * and marks it read locally.
 */
using GalroLin.Helpers;
using GalroLin.Models.App;
using Common;
using Common.Extensions;
using Common.Shared;
using Common.ViewModels;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime;
using System.Windows.Controls;

namespace GalroLin.ViewModels
{
    public class NotificationCenterViewModel : BaseViewModel
    {
        private ObservableCollection<NotificationItem> _notificationItems;
        private NotificationItem _currentNotificationItem;

        public ObservableCollection<NotificationItem> AllNotificationItems { get; set; }

        public ObservableCollection<NotificationItem> NotificationItems
        {
            get => _notificationItems;
            set => SetProperty(ref _notificationItems, value);
        }

        public NotificationItem CurrentNotificationItem
        {
            get => _currentNotificationItem;
            set => SetProperty(ref _currentNotificationItem, value);
        }

        /// <summary>
        /// The full list must be set before FilterNotifications runs, since filtering reads it; a
        /// null selection is replaced by an empty placeholder so bindings have text to show.
        /// </summary>
        public NotificationCenterViewModel(
            ObservableCollection<NotificationItem> notificationItems, 
            NotificationItem selectedNotification,
            bool onlyShowUnread)
        {
            AllNotificationItems = notificationItems;

            FilterNotifications(onlyShowUnread);

            if (selectedNotification == null)
            {
                CurrentNotificationItem = new NotificationItem()
                {
                    Subject = string.Empty,
                    Message = string.Empty,
                    Important = false
                };
            }
            else
            {
                CurrentNotificationItem = selectedNotification;
            }
        }

        public void UpdateCurrentNotificationItem(NotificationItem notificationItem)
        {
            CurrentNotificationItem = notificationItem;

            // Nothing more is done for a null or already-read item; only an unread item that is
            // also present in the filtered list goes on to the server call.
            if (CurrentNotificationItem == null || CurrentNotificationItem.IsRead.ToBoolean())
            {
                return;
            }

            var selectedNotification = NotificationItems.FirstOrDefault(n => n.GalroLinId == notificationItem.GalroLinId);

            if (selectedNotification == null || selectedNotification.IsRead.ToBoolean())
            {
                return;
            }

            try
            {
                // Blocks on the POST; Result wraps any fault in an AggregateException, which the
                // catch logs.
                var responses = System.Threading.Tasks.Task.Run(() => ApiExtensions.Post<object>(Session.SchoolApiUrl, "staff_read_notification", null, new
                {
                    admissions_aspect_id = notificationItem.GalroLinId
                })).Result;

                if (responses.data == null)
                {
                    Log.Event("Something went wrong with the API");
                }

                // Marks the flag on the current item, its match in the filtered list and its match
                // in the full list; this runs even when the response has no data.
                CurrentNotificationItem.IsRead = true;
                selectedNotification.IsRead = true;

                // First throws if the full list has no matching id; the catch below logs it, and
                // the two flags set above stay set.
                var notification = AllNotificationItems.First(n => n.GalroLinId == selectedNotification.GalroLinId);
                notification.IsRead = true;
            }
            catch (Exception e)
            {
                Log.Event($"Cannot load update is_read status of notification {selectedNotification.GalroLinId} Admissions+ server", e);
            }
        }

        public void FilterNotifications(bool onlyShowUnread = false)
        {
            // Keeps items whose IsRead does not convert to true; with three items of which one is
            // read, two are shown.
            if (onlyShowUnread)
            {
                NotificationItems = AllNotificationItems
                    .Where(n => !n.IsRead.ToBoolean())
                    .ToObservableCollection()
                    .Clone();

                return;
            }

            NotificationItems = AllNotificationItems.Clone();
        }
    }
}
