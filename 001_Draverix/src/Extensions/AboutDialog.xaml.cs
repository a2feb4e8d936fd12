using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Draverix.Extensions
{
    /// <summary>
    /// Interaction logic for AboutDialog.xaml
    /// </summary>
    partial class AboutDialog : ExtensionDialog
    {
        public AboutDialog()
        {
            InitializeComponent();
            VersionInfo.Text = Graide.Gui.Strings.Get("Version") + " " + Version.String;
            Copyright.Text = Version.Copyright.Replace("(c)", "©");
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
            // Marking the event handled stops it from bubbling on to other navigation handlers up
            // the tree.
            e.Handled = true;
        }
    }
}
