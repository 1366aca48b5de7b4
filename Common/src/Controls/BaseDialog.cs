using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Common.Shared;

namespace Common.Controls
{
    /// <summary>
    /// Base of the app's dialogs, each shown with ControlExtensions.ShowModal. A dialog is owned
    /// by the top window layer of the moment it is built, dims that window while it is open, and
    /// gives the layer beneath it full opacity again when it closes.
    /// </summary>
    public class BaseDialog : BaseWindow
    {
        /// <summary>
        /// The opacity the views use for content that is set back.
        /// </summary>
        private const double DimmedOpacity = 0.64;

        private bool _isDisableCloseButton;

        public BaseDialog()
        {
            // Only a window that has been shown can own another.
            if (SharedObjects.WindowLayers?.LastOrDefault() is { IsLoaded: true } owner)
            {
                Owner = owner;
            }

            Loaded += BaseDialog_OnLoaded;
            Closed += BaseDialog_OnClosed;
        }

        /// <summary>
        /// Greys out the close button of the title bar (and with it Alt+F4), so the dialog can
        /// only be closed by its own buttons.
        /// </summary>
        public bool IsDisableCloseButton
        {
            get => _isDisableCloseButton;
            set
            {
                _isDisableCloseButton = value;
                UpdateCloseButton();
            }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            UpdateCloseButton();
        }

        private void UpdateCloseButton()
        {
            var handle = new WindowInteropHelper(this).Handle;
            if (handle == IntPtr.Zero)
            {
                // Applied in OnSourceInitialized, once the window has a handle.
                return;
            }

            EnableMenuItem(GetSystemMenu(handle, false), ScClose, _isDisableCloseButton ? MfGrayed : MfEnabled);
        }

        private void BaseDialog_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (Owner != null)
            {
                Owner.Opacity = DimmedOpacity;
            }
        }

        private void BaseDialog_OnClosed(object sender, EventArgs e)
        {
            // BaseWindow has already taken this dialog out of the layers.
            if (SharedObjects.WindowLayers?.LastOrDefault() is { } layerBeneath)
            {
                layerBeneath.Opacity = 1;
            }
        }

        #region Native

        private const uint ScClose = 0xF060;
        private const uint MfEnabled = 0x0000;
        private const uint MfGrayed = 0x0001;

        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll")]
        private static extern int EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

        #endregion
    }
}
