/*
 * Keeps Session.ActiveSnackbars in step with which snackbars are on screen. There are two ways to
 * subscribe to a snackbar's IsActiveChanged event: call Track, or set the IsTracking attached
 * property, whose callback wraps the snackbar in a new instance and attaches its handler. Each
 * handler adds the snackbar to the shared list when it opens, unless it is already there, and
 * removes it when it closes. Untrack removes a snackbar from the list but leaves its handlers in
 * place, so the snackbar is added again the next time it opens.
 */
using Common;

using System;
using System.Windows;

using MaterialDesignThemes.Wpf;
using Common.Extensions;

namespace GalroLin.Helpers
{
    public class SnackbarHelpers
    {
        #region Readonly variables
        /// <summary>
        /// The handler delegate stored in the snackbar's IsActiveChanged event is the only
        /// reference to each instance, so the instance lives as long as the snackbar does.
        /// </summary>
        private readonly Snackbar _snackbar;
        #endregion

        #region Attached dependencies
        /// <summary>
        /// Defaults to false. The callback runs on every change of the value, whatever the new
        /// value is, and each run subscribes one more handler.
        /// </summary>
        public static readonly DependencyProperty IsTrackingProperty = DependencyProperty.RegisterAttached("IsTracking", typeof(bool), typeof(SnackbarHelpers), new PropertyMetadata(false, OnIsTrackingChanged));
        #endregion

        #region Getters & Setters
        public static bool GetIsTracking(Snackbar snackbar)
        {
            return (bool)snackbar.GetValue(IsTrackingProperty);
        }

        public static void SetIsTracking(Snackbar snackbar, bool value)
        {
            snackbar.SetValue(IsTrackingProperty, value);
        }
        #endregion

        #region Public functions
        public static void Track(Snackbar snackbar)
        {
            try
            {
                if (snackbar is null) return;

                Session.ActiveSnackbars = Session.ActiveSnackbars.Initialize();

                // The handler is anonymous, so it can't be unsubscribed later. Passing a snackbar
                // to Track twice gives it two handlers, but the Contains checks keep it listed
                // only once.
                snackbar.IsActiveChanged += delegate (object sender, RoutedPropertyChangedEventArgs<bool> args)
                {
                    if (sender is not Snackbar snackbarSet) return;

                    if (args.NewValue)
                    {
                        if (!Session.ActiveSnackbars.Contains(snackbarSet)) Session.ActiveSnackbars.Add(snackbarSet);
                    }
                    else if (Session.ActiveSnackbars.Contains(snackbarSet))
                    {
                        Session.ActiveSnackbars.Remove(snackbarSet);
                    }
                };
            }
            catch (Exception ex)
            {
                Log.Event("Cannot track snackbar", ex);
            }
        }

        public static void Untrack(Snackbar snackbar)
        {
            try
            {
                if (snackbar is null) return;
                // If ActiveSnackbars is still null, Contains throws and the catch logs the error
                // instead of passing it on.
                if (Session.ActiveSnackbars.Contains(snackbar)) Session.ActiveSnackbars.Remove(snackbar);
            }
            catch (Exception ex)
            {
                Log.Event("Cannot untrack snackbar", ex);
            }
        }
        #endregion

        #region Private functions

        private static void OnIsTrackingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var betterButton = new SnackbarHelpers(d as Snackbar);
            betterButton.Attach();
        }

        public SnackbarHelpers(Snackbar snackbar)
        {
            _snackbar = snackbar;
        }

        private void Attach()
        {
            _snackbar.IsActiveChanged += Snackbar_OnIsActiveChanged; 
        }

        /// <summary>
        /// Unlike Track, this handler doesn't create the list first, so it relies on
        /// Session.Initialize having run. If the list is null, the exception ends in the catch
        /// below.
        /// </summary>
        private void Snackbar_OnIsActiveChanged(object sender, RoutedPropertyChangedEventArgs<bool> e)
        {
            try
            {
                if (sender is not Snackbar snackbarSet) return;

                if (e.NewValue)
                {
                    if (!Session.ActiveSnackbars.Contains(snackbarSet)) Session.ActiveSnackbars.Add(snackbarSet);
                }
                else if (Session.ActiveSnackbars.Contains(snackbarSet))
                {
                    Session.ActiveSnackbars.Remove(snackbarSet);
                }
            }
            catch (Exception ex)
            {
                Log.Event("Cannot track snackbar", ex);
            }
        }
        #endregion
    }
}
