/*
 * Base window for the extension dialogs. It takes the shared resources and its style from Module,
 * fixes its size, hides from the taskbar and makes the host's main window its owner. Once the
 * handle exists, Win32.MakeDialog turns it into a dialog, and on the first size change it centers
 * itself over the host window unless CenterOwner is false.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using Win32 = Draverix.Graide.Gui.Win32;

namespace Draverix.Extensions
{
    class ExtensionDialog : Window
    {
        /// <summary>
        /// Set on the first size change so later resizes keep the position placed then.
        /// </summary>
        bool wasPlaced = false;

        public ExtensionDialog()
        {
            Resources = Module.Resources;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Style = TryFindResource(typeof(ExtensionDialog)) as Style;

            // set non-WPF properties
            CenterOwner = true;
            // The owner is set by native handle because the host's main window is not a WPF
            // window.
            SetVegasOwner();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            Win32.MakeDialog(this);
            base.OnSourceInitialized(e);
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            if (wasPlaced || !CenterOwner)
                return;
            wasPlaced = true;
            Win32.RECT rect;
            SafeNativeMethods.GetWindowRect(Module.Vegas.MainWindow.Handle, out rect);
            // Centering uses the host window rectangle: a host from 100 to 1100 with a 400-wide
            // dialog gives Left = 100 + (1000 - 400) * 0.5 = 400.
            Left = rect.Left + (rect.Right - rect.Left - sizeInfo.NewSize.Width) * 0.5;
            Top = rect.Top + (rect.Bottom - rect.Top - sizeInfo.NewSize.Height) * 0.5;
        }

        public void SetVegasOwner()
        {
            WindowInteropHelper helper = new WindowInteropHelper(this);
            helper.Owner = Module.Vegas.MainWindow.Handle;
        }

        public bool CenterOwner
        {
            get;
            set;
        }
    }
}
