using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Animation;
using System.Windows;
using System.Windows.Media;
using Common.Shared;

namespace GalroLin.Helpers
{
    /// <summary>
    /// Contain all common functions to show notification on the screen
    /// Base from this link
    /// https://docs.telerik.com/devtools/wpf/controls/radnotificationdialog/notification-center
    /// </summary>
    public static class NotificationHelpers
    {
        #region Fields

        /// <summary>
        /// Static notification object that allow using anywhere on the program
        /// </summary>
        private static RadDesktopAlertManager _notificationCenter = new RadDesktopAlertManager();

        /// <summary>
        /// Indicate that the notification system is initialized or not
        /// </summary>
        private static bool _isInitialized = false;

        #endregion


        #region Methods

        /// <summary>
        /// Start the notification system
        /// </summary>
        public static void Initialize()
        {
            // Once set up, later calls leave the alert manager and its animations in place.
            if (_isInitialized)
                return;

            // If building the manager fails, _isInitialized stays false, so every ShowNotification
            // call tries again, and the default manager made with the field is still used.
            try
            {
                // Let top right of the notification will match with top right of the main screen
                _notificationCenter = new RadDesktopAlertManager(AlertScreenPosition.TopRight, new Point(0, 64))
                {
                    ShowAnimation = new SlideAnimation(){
                        Direction = AnimationDirection.In,
                        SlideMode = SlideMode.Bottom,
                        Orientation = System.Windows.Controls.Orientation.Horizontal,
                        PixelsToAnimate = 480,
                        SpeedRatio = 0.36
                    },
                    HideAnimation = new SlideAnimation()
                    {
                        Direction = AnimationDirection.Out,
                        SlideMode = SlideMode.Bottom,
                        Orientation = System.Windows.Controls.Orientation.Horizontal,
                        PixelsToAnimate = 480,
                        SpeedRatio = 0.36
                    }
                };

                // Set only after the manager is built, so a failed attempt does not mark the
                // system as ready.
                _isInitialized = true;
            }
            catch (System.Exception e)
            {
                // This error should not stop the process
                Common.Log.Event("Cannot init Notification Helpers", e, Common.Shared.SharedEnums.LogLevel.Error);
            }
        }
        
        /// <summary>
        /// Show notification
        /// </summary>
        /// <param name="header">Header title of the notification</param>
        /// <param name="content">Detail content of the notification</param>
        /// <param name="type">Type of the notification</param>
        /// <param name="duration">Duration of the notification on screen</param>
        public static void ShowNotification(string header, string content, SharedEnums.NotificationType type = SharedEnums.NotificationType.Information, int duration = 3000)
        {
            // Lets callers show alerts without calling Initialize first.
            if (!_isInitialized)
                Initialize();

            // Failures here are logged and swallowed, so a failed alert never interrupts the
            // calling process.
            try
            {
                // The log records the content but not the header.
                Common.Log.Event(string.Format("Show notification with type: '{0}' and message: '{1}'", type, content));

                // The scale divides out both the system and app scale so the alert keeps the same
                // size on screen whatever zoom is in use. For example, a system scale of 1.5 and
                // an app scale of 1 give a factor of about 0.67.
                RadDesktopAlert alert = new RadDesktopAlert
                {
                    LayoutTransform = new ScaleTransform()
                    {
                        CenterX = 0,
                        CenterY = 0,
                        ScaleX = 1 / SharedObjects.SystemScale / SharedObjects.AppScale,
                        ScaleY = 1 / SharedObjects.SystemScale / SharedObjects.AppScale
                    },
                    Header = header,
                    Content = content,
                    CanAutoClose = true,
                    CanMove = false,
                    Icon = type,
                    ShowDuration = duration
                };

                // The alert is handed to the shared manager, which stacks it from the top right
                // with the 64 pixel offset set in Initialize.
                _notificationCenter.ShowAlert(alert, true);
            }
            catch (System.Exception e)
            {
                // Swallowed on purpose so a notification problem never stops the sync.
                Common.Log.Event("Cannot show notification", e, Common.Shared.SharedEnums.LogLevel.Error); 
            }
        }

        #endregion
    }
}
