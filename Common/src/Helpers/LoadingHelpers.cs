using System;
using System.Windows.Media;
using Common.Shared;
using static Common.Shared.SharedEnums;

namespace Common.Helpers
{
    /// <summary>
    /// Static front of the loading overlay for code that holds no overlay, such as processes
    /// running off the UI thread. It writes the loading state in SharedObjects, which the shown
    /// overlay reads every 100 ms; nothing here touches a control.
    /// </summary>
    public static class LoadingHelpers
    {
        /// <summary>
        /// Clears the title, message, step, percentage and estimate. The mode and the message
        /// colour stay, as the overlay sets both just before calling this.
        /// </summary>
        public static void Reset()
        {
            SharedObjects.LoadingTitle = string.Empty;
            SharedObjects.LoadingMessage = string.Empty;
            SharedObjects.LoadingStep = string.Empty;
            SharedObjects.LoadingPercentage = 0;
            SharedObjects.EstimatedTime = null;
        }

        /// <summary>
        /// Like the overlay's own SwitchMode, the loading data is reset only when the mode
        /// changes.
        /// </summary>
        public static void SwitchMode(LoadingMode loadingMode = LoadingMode.Default)
        {
            if (loadingMode != SharedObjects.LoadingMode)
            {
                Reset();
            }

            SharedObjects.LoadingMode = loadingMode;
        }

        public static void UpdateTitle(string title)
        {
            SharedObjects.LoadingTitle = title;
        }

        /// <summary>
        /// The colours follow the overlay's UpdateMessageType: Success is green, Warning the
        /// secondary colour, Error red and any other type the text colour.
        /// </summary>
        public static void UpdateMessage(string message, MessageType messageType = default)
        {
            SharedObjects.LoadingMessage = message;
            SharedObjects.LoadingMessageColor = messageType switch
            {
                MessageType.Success => SharedConstants.COLOR_GREEN,
                MessageType.Warning => SharedConstants.COLOR_SECONDARY,
                MessageType.Error => SharedConstants.COLOR_RED,
                _ => SharedConstants.COLOR_TEXT
            };
        }

        public static void UpdateStep(string step = "")
        {
            SharedObjects.LoadingStep = step;
        }

        /// <summary>
        /// A fraction from 0 to 1; a negative value shows no percentage text.
        /// </summary>
        public static void UpdatePercentage(double percentage)
        {
            SharedObjects.LoadingPercentage = percentage;
        }

        /// <summary>
        /// With a defaultLoadingTime the overlay estimates TotalItems times that time; without
        /// one it measures the time per item done so far (currentIndex + 1 items).
        /// </summary>
        public static void UpdateEstimatedTime(int currentIndex, int totalItems, TimeSpan defaultLoadingTime = default)
        {
            SharedObjects.EstimatedTime = new EstimatedTimeObject(currentIndex, totalItems, defaultLoadingTime);
        }

        /// <summary>
        /// The overlay clears the estimate text and restarts its timing when it finds no estimate.
        /// </summary>
        public static void ResetEstimatedTime()
        {
            SharedObjects.EstimatedTime = null;
        }

        /// <summary>
        /// The Detail form of the overlay's ShowLoading: switches to Detail (a change of mode
        /// clears the loading data first) and sets the message, percentage (0 to 1) and step.
        /// </summary>
        public static void ShowLoading(string message, double percentage, string step, SolidColorBrush color = null)
        {
            SwitchMode(LoadingMode.Detail);
            SharedObjects.LoadingMessageColor = color ?? SharedConstants.COLOR_TEXT;
            SharedObjects.LoadingMessage = message;
            SharedObjects.LoadingPercentage = percentage;
            SharedObjects.LoadingStep = step;
        }
    }
}
