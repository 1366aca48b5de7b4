using System;
using System.Collections.Generic;
using System.Windows;
using Common.Shared;

namespace Common.Controls
{
    /// <summary>
    /// Base of the app's windows. A window joins SharedObjects.WindowLayers when it loads and
    /// leaves it when it closes, so the last layer is always the top window still open.
    /// </summary>
    public class BaseWindow : Window
    {
        public BaseWindow()
        {
            Loaded += BaseWindow_OnLoaded;
            Closed += BaseWindow_OnClosed;
        }

        /// <summary>
        /// The window's code-behind file, passed to Log calls as their source file so each line
        /// names the window, e.g. "SplashWindow -> Loading data.".
        /// </summary>
        protected string CurrentFilePath => GetType().Name + ".xaml.cs";

        private void BaseWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            var layers = SharedObjects.WindowLayers ??= new List<Window>();
            if (!layers.Contains(this))
            {
                layers.Add(this);
            }
        }

        private void BaseWindow_OnClosed(object sender, EventArgs e)
        {
            SharedObjects.WindowLayers?.Remove(this);
        }
    }
}
