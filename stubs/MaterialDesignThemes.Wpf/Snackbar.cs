// Stand-in for MaterialDesignThemes.Wpf (not served by the package registry here): the snackbar,
// its message queue and the {materialDesign:MessageQueue} markup extension.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// A message bar fed by a <see cref="SnackbarMessageQueue"/>. The stand-in is a plain
    /// ContentControl that holds its queue and active state.
    /// </summary>
    public class Snackbar : ContentControl
    {
        public static readonly DependencyProperty MessageQueueProperty =
            DependencyProperty.Register(nameof(MessageQueue), typeof(SnackbarMessageQueue), typeof(Snackbar), new PropertyMetadata(null));

        public static readonly DependencyProperty IsActiveProperty =
            DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(Snackbar), new PropertyMetadata(false, OnIsActiveChanged));

        public static readonly DependencyProperty DeactivateStoryboardDurationProperty =
            DependencyProperty.Register(nameof(DeactivateStoryboardDuration), typeof(TimeSpan), typeof(Snackbar), new PropertyMetadata(TimeSpan.FromMilliseconds(300)));

        public SnackbarMessageQueue MessageQueue
        {
            get => (SnackbarMessageQueue)GetValue(MessageQueueProperty);
            set => SetValue(MessageQueueProperty, value);
        }

        public bool IsActive
        {
            get => (bool)GetValue(IsActiveProperty);
            set => SetValue(IsActiveProperty, value);
        }

        /// <summary>Raised when IsActive changes.</summary>
        public event RoutedPropertyChangedEventHandler<bool> IsActiveChanged;

        /// <summary>How long the bar takes to close.</summary>
        public TimeSpan DeactivateStoryboardDuration
        {
            get => (TimeSpan)GetValue(DeactivateStoryboardDurationProperty);
            set => SetValue(DeactivateStoryboardDurationProperty, value);
        }

        private static void OnIsActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var snackbar = (Snackbar)d;
            snackbar.IsActiveChanged?.Invoke(snackbar, new RoutedPropertyChangedEventArgs<bool>((bool)e.OldValue, (bool)e.NewValue));
        }
    }

    /// <summary>
    /// Messages waiting to be shown, the newest first.
    /// </summary>
    public class SnackbarMessageQueue
    {
        private readonly Queue<SnackbarMessage> _messages = new Queue<SnackbarMessage>();

        /// <summary>
        /// Adds a message with an optional action button at the front. The only caller promotes
        /// every message and never treats one as a duplicate, so the stand-in does just that.
        /// </summary>
        public void Enqueue(object content, object actionContent, Action<object> actionHandler, object actionArgument, bool promote, bool neverConsiderToBeDuplicate, TimeSpan? durationOverride = null)
        {
            if (content == null) throw new ArgumentNullException(nameof(content));

            var message = new SnackbarMessage(content, actionContent, actionHandler, actionArgument, durationOverride);
            var waiting = _messages.ToArray();
            _messages.Clear();
            _messages.Enqueue(message);
            foreach (var item in waiting) _messages.Enqueue(item);
        }

        /// <summary>Drops every waiting message.</summary>
        public void Clear()
        {
            _messages.Clear();
        }

        private sealed record SnackbarMessage(object Content, object ActionContent, Action<object> ActionHandler, object ActionArgument, TimeSpan? Duration);
    }

    /// <summary>
    /// {materialDesign:MessageQueue}: a new message queue for the property it sets.
    /// </summary>
    [MarkupExtensionReturnType(typeof(SnackbarMessageQueue))]
    public class MessageQueueExtension : MarkupExtension
    {
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return new SnackbarMessageQueue();
        }
    }
}
