/*
 * Runs the configuration window, where the user turns extensions on or off, picks the extension
 * language and picks the host's language. The constructor remembers the current extension language
 * and then fills the extension list and both language menus. Picking an extension language
 * switches Strings.Language at once and rebuilds the list, while host-language picks only move the
 * check mark and the shield hint. OK applies extension changes through Module, runs an elevated
 * helper when the host language differs from the registry value, and offers a restart. Cancel
 * restores the remembered language, and one manual window is shared through a static field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Microsoft.Win32;
using Draverix.Graide.Gui;

namespace Draverix.Extensions
{
    /// <summary>
    /// Interaction logic for ConfigurationDialog.xaml
    /// </summary>
    partial class ConfigurationDialog : ExtensionDialog
    {
        /// <summary>
        /// Win32 call that reports each language under which one resource exists, calling the
        /// callback per language; it returns nonzero on success.
        /// </summary>
        [DllImport("Kernel32.dll",CharSet = CharSet.Unicode,EntryPoint = "EnumResourceLanguages")]
        private static extern int EnumResourceLanguages(IntPtr hModule,IntPtr lpType,IntPtr lpName,EnumResLangProcDelegate lpEnumFunc,IntPtr lParam);

        private delegate int EnumResLangProcDelegate(IntPtr hModule,IntPtr lpszType,IntPtr lpszName,short wIDLanguage,IntPtr lParam);
        /// <summary>
        /// Resource type 6, passed as an integer identifier rather than a string pointer.
        /// </summary>
        private readonly IntPtr RT_STRING = new IntPtr(6);

        /// <summary>
        /// Static, so every dialog instance reuses the same manual window; it is reset to null when
        /// the window closes or fails to open.
        /// </summary>
        private static ManualWindow manualWindow = null;

        /// <summary>
        /// Captured before anything can change Strings.Language, so Cancel can restore it and OK
        /// can tell whether it changed.
        /// </summary>
        private string originalLanguage;
        /// <summary>
        /// Filled by EnumResLangProc during InitLanguages, one entry per language found.
        /// </summary>
        private List<int> vegasLanguageIds;

        public ConfigurationDialog()
        {
            originalLanguage = Strings.Language;

            InitializeComponent();

            // The custom icon is optional; if it is missing or cannot be loaded, the window keeps
            // its default icon.
            try
            {
                Icon = new BitmapImage(new Uri(Module.GetIconFilename("Configuration")));
            }
            catch (System.InvalidOperationException)
            {
            }
            catch (System.IO.FileNotFoundException)
            {
            }

            InitLanguages();
            InitExtensions();
            // The system shield icon; MenuItem_Click shows it when applying the chosen host
            // language will need elevation.
            ShieldImage.Source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(System.Drawing.SystemIcons.Shield.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            ExtensionsBox.Focus();
        }

        /// <summary>
        /// Each row is a panel whose Tag holds the extension type, with the check box as child 0,
        /// which OkButton_Click reads back. An unavailable extension is greyed and disabled but
        /// still listed, so OK still compares its check box.
        /// </summary>
        private void AddExtension(Type type)
        {
            StackPanel panel = new StackPanel();
            panel.Tag = type;
            CheckBox checkBox = new CheckBox();
            checkBox.IsChecked = Module.IsExtensionEnabled(type);
            TextBlock textBlock = new TextBlock(new Run(Graide.Gui.Strings.Get(type.Name + "Name")));
            panel.Children.Add(checkBox);
            panel.Children.Add(textBlock);

            if (!Module.IsExtensionAvailable(type))
            {
                textBlock.Foreground = new SolidColorBrush(Color.FromArgb(255, 0x66, 0x66, 0x66));
                panel.IsEnabled = false;
            }

            ExtensionsBox.Items.Add(panel);
        }

        /// <summary>
        /// The Tag holds the integer LCID, which MenuItem_Click uses to tell these entries from the
        /// string-tagged extension-language entries. The header walks up the culture's parents to
        /// the neutral culture just below the invariant one, so 1031 (de-DE) is shown as the native
        /// name of "de".
        /// </summary>
        private void AddLanguage(int lcid, int currentLcid)
        {
            MenuItem item = new MenuItem();
            item.Tag = lcid;

            CultureInfo culture = new CultureInfo(lcid);
            item.IsChecked = (lcid == currentLcid);
            while (culture.Parent != CultureInfo.InvariantCulture)
                culture = culture.Parent;
            item.Header = culture.NativeName;

            VegasLanguageItem.Items.Add(item);
        }

        /// <summary>
        /// Reads ULangID under the host's version key in HKLM. The result is 0 when there is no
        /// version string, when the value is missing, or when reading or casting it throws.
        /// </summary>
        private int GetCurrentLcid()
        {
            string vegasVersion = Module.GetVegasVersionString();
            if (vegasVersion == null)
                return 0;
            try
            {
                return (int)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Sony Creative Software\\Vegas Pro\\" + vegasVersion + "\\Lang", "ULangID", 0);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// F1 opens the manual with no anchor, the same as the Help menu item.
        /// </summary>
        protected override void OnKeyUp(KeyEventArgs e)
        {
            if (e.Key == Key.F1)
            {
                HelpItem_Click(null, null);
                e.Handled = true;
            }

            base.OnKeyUp(e);
        }

        private void InitExtensions()
        {
            // Cleared first because the list is rebuilt after every extension-language switch.
            ExtensionsBox.Items.Clear();

            foreach (Type type in Module.ExtensionTypes)
                AddExtension(type);

            // Selecting the first row raises SelectionChanged, which fills the description pane.
            ExtensionsBox.SelectedIndex = 0;
        }

        #region Language initialization

        private int EnumResLangProc(IntPtr hModule, IntPtr lpstType, IntPtr lpszName, short wIDLanguage, IntPtr lParam)
        {
            vegasLanguageIds.Add(wIDLanguage);
            // Returning 1 tells the enumeration to go on to the next language.
            return 1;
        }

        /// <summary>
        /// Probes string-table blocks from 2 upward in the process's own executable, since a null
        /// module handle means that module. It stops at the first block whose enumeration succeeds,
        /// so the host languages are those that block exists in.
        /// </summary>
        private void InitLanguages()
        {
            int currentLcid = GetCurrentLcid();

            vegasLanguageIds = new List<int>();
            for (int resourceID = 2; resourceID < 10000; resourceID++)
            {
                if (EnumResourceLanguages(IntPtr.Zero, RT_STRING, new IntPtr(resourceID), EnumResLangProc, IntPtr.Zero) != 0)
                    break;
            }

            foreach (int id in vegasLanguageIds)
                AddLanguage(id, currentLcid);
            bool found = false;
            foreach (MenuItem item in VegasLanguageItem.Items)
                if (item.IsChecked)
                {
                    found = true;
                    break;
                }
            // If the stored language isn't offered, the first entry is checked so OK always finds
            // a checked item. With none stored (0), nothing is checked and OK leaves it alone.
            if (!found && currentLcid != 0)
                ((MenuItem)VegasLanguageItem.Items[0]).IsChecked = true;

            // The extension-language entries carry string tags; they are matched
            // case-insensitively, and the first entry is checked when none match.
            found = false;
            foreach (MenuItem item in DraverixLanguageItem.Items)
                if (Strings.Language.Equals((string)item.Tag, System.StringComparison.OrdinalIgnoreCase))
                {
                    item.IsChecked = true;
                    found = true;
                    break;
                }
            if (!found)
                ((MenuItem)DraverixLanguageItem.Items[0]).IsChecked = true;
        }

        #endregion

        private void ExtensionsBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ExtensionsBox.SelectedItem != null)
            {
                Type type = (Type)((StackPanel)ExtensionsBox.SelectedItem).Tag;
                // The description block takes the current extension language before its localized
                // "<Type>Description" inline is loaded.
                DescriptionBlock.Language = XmlLanguage.GetLanguage(Strings.Language);
                DescriptionBlock.Content = (Inline)Graide.Gui.Strings.GetObject(type.Name + "Description");
            }
            else
                DescriptionBlock.Content = null;
        }

        /// <summary>
        /// Unlike the host language, the extension language takes effect at once: the check mark
        /// moves, Strings.Language changes, and the list is rebuilt in the new language.
        /// </summary>
        private void LanguageItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem item = (MenuItem)e.Source;

            foreach (MenuItem cur in DraverixLanguageItem.Items)
                cur.IsChecked = (cur == item);
            Strings.Language = (string)item.Tag;

            // Refill extensions with new language
            int selectedIndex = ExtensionsBox.SelectedIndex;
            InitExtensions();
            ExtensionsBox.SelectedIndex = selectedIndex;
        }

        #region OK, Cancel

        /// <summary>
        /// Order matters: extension changes are applied first, then the chosen host language is
        /// read, and only then is a restart offered.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            bool restart = false;
            foreach (StackPanel panel in ExtensionsBox.Items)
            {
                Type type = (Type)panel.Tag;
                bool newState = ((CheckBox)panel.Children[0]).IsChecked == true;
                if (newState != Module.IsExtensionActive(type))
                {
                    // A false result means the change cannot take effect in the running host, so a
                    // restart is offered.
                    if (!Module.ActivateExtension(type, newState))
                        restart = true;
                }
            }

            // Stays 0 when no host-language entry is checked, which equals GetCurrentLcid's result
            // when nothing is stored.
            int lcid = 0;
            foreach (MenuItem item in VegasLanguageItem.Items)
                if (item.IsChecked)
                {
                    lcid = (int)item.Tag;
                    break;
                }

            if (Strings.Language != originalLanguage)
                restart = true;

            // For example, a stored 1033 with 1031 checked runs the helper with the quoted version
            // string and 1031.
            if (lcid != GetCurrentLcid())
            {
                // Starts at 1 so a missing version string or a start that throws, such as a
                // declined elevation prompt, counts as failure.
                int exitCode = 1;
                string vegasVersion = Module.GetVegasVersionString();
                if (vegasVersion != null)
                {
                    try
                    {
                        string exe = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "SetVegasLanguage.exe");
                        // The "runas" verb asks for elevation, since the helper changes a
                        // machine-wide setting; a verb needs UseShellExecute.
                        Process process = Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            UseShellExecute = true,
                            FileName = exe,
                            Arguments = "\"" + vegasVersion + "\" " + lcid.ToString(),
                            Verb = "runas"
                        });
                        // Blocks the dialog until the helper exits so its exit code can be
                        // checked.
                        process.WaitForExit();
                        exitCode = process.ExitCode;
                        process.Close();
                    }
                    catch
                    {
                    }
                }
                if (exitCode == 0)
                    restart = true;
                else
                {
                    MessageBox.Show(Strings.Get("SwitchLanguageError"), Strings.Get("SwitchLanguageCaption"), MessageBoxButton.OK, MessageBoxImage.Error);
                    // Returning leaves the dialog open; extension changes made above stay applied.
                    return;
                }
            }

            // The question defaults to No, so a restart happens only on an explicit Yes.
            if (restart && MessageBox.Show(this, Strings.Get("RestartQuestion"), Strings.Get("SwitchLanguageCaption"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                Module.RestartVegas();

            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // The extension language switches at once when chosen, so Cancel switches it back.
            Strings.Language = originalLanguage;
            Close();
        }

        #endregion

        /// <summary>
        /// Integer tags mark host-language entries: the chosen one is checked alone, and the shield
        /// shows when it differs from the stored value and the user is not an administrator. String
        /// tags mark extension-language entries, where only the check marks move.
        /// </summary>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem item = (MenuItem)e.Source;
            if (item.Tag is int)
            {
                foreach (MenuItem cur in VegasLanguageItem.Items)
                    if (cur == item)
                    {
                        cur.IsChecked = true;
                        // Check if we do not have sufficient rights to change the language entry
                        WindowsPrincipal wp = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                        if ((int)item.Tag == GetCurrentLcid() || wp.IsInRole(WindowsBuiltInRole.Administrator))
                            ShieldImage.Visibility = Visibility.Collapsed;
                        else
                            ShieldImage.Visibility = Visibility.Visible;
                    }
                    else
                        cur.IsChecked = false;
            }
            else if (item.Tag is string)
            {
                foreach (MenuItem cur in DraverixLanguageItem.Items)
                    cur.IsChecked = (cur == item);
            }
        }

        private void AboutItem_Click(object sender, RoutedEventArgs e)
        {
            // Owned by this dialog, so it stays above it while shown modally.
            ExtensionDialog dlg = new AboutDialog();
            dlg.Owner = this;
            dlg.ShowDialog();
        }

        /// <summary>
        /// Opens the manual for the current extension language, falling back to the default
        /// language and skipping that second try when the two are the same. The uid is passed to
        /// ShowAnchor: null from F1 and the Help item, the selected extension's type name from the
        /// More link.
        /// </summary>
        private void ShowHelp(string uid)
        {
            if (manualWindow == null)
            {
                manualWindow = new ManualWindow(Module.Resources);
                manualWindow.Closed += new EventHandler(manualWindow_Closed);
                string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (!manualWindow.OpenDocument(Path.Combine(directory, "Draverix.Extensions.Manual_" + Strings.Language + ".dll"))
                    && (Strings.Language == Strings.DefaultLanguage
                    || !manualWindow.OpenDocument(Path.Combine(directory, "Draverix.Extensions.Manual_" + Strings.DefaultLanguage + ".dll"))))
                {
                    MessageBox.Show(Strings.Get("CannotOpenHelp"), Strings.Get("Error"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    // The window was never shown, so the next request builds a fresh one.
                    manualWindow = null;
                    return;
                }
            }
            // A window reused from earlier is shown and brought to the front each time.
            manualWindow.Show();
            manualWindow.Activate();
            manualWindow.ShowAnchor(uid);
        }

        private void HelpItem_Click(object sender, RoutedEventArgs e)
        {
            ShowHelp(null);
        }

        private void MoreLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Uses the currently selected row, whose Tag holds the extension type.
            Type type = (Type)((StackPanel)ExtensionsBox.SelectedItem).Tag;
            ShowHelp(type.Name);
        }

        void manualWindow_Closed(object sender, EventArgs e)
        {
            // Cleared so the next help request builds and loads a new window.
            manualWindow = null;
        }
    }
}
