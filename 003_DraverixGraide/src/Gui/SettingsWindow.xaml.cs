using System;
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Navigation;
using Controls = System.Windows.Controls;


namespace Draverix.Graide.Gui {

	/// <summary>
	/// Interaction logic for SettingsWindow.xaml
	/// </summary>
	public partial class SettingsWindow : Window {

		private string originalLanguage;
		private IRegistration registration;
		private string purchaseLinkKey;


		/// <summary>
		/// The effect's registration; a null one leaves the licence lines empty, as Update then
		/// does nothing. The purchase link is read by its key when Unlock is pressed.
		/// </summary>
		public SettingsWindow(IRegistration registration, string purchaseLinkKey) {
			InitializeComponent();
			// Catches the registration-changed routed event so the licence lines can be redrawn
			// and the event passed up to the owner.
			AddHandler(UnlockWindow.UpdateRegistrationEvent, new RoutedEventHandler(UnlockWindow_UpdateRegistration));
			originalLanguage = Strings.Language;
			// Tags are compared case-insensitively. If no tag matches, no button starts checked.
			// Checking one fires LanguageButton_Checked while registration is still null, so that
			// Update returns early and the call below fills the text.
			foreach (var child in LanguagePanel.Children) {
				var button = child as Controls.RadioButton;
				if (button != null && originalLanguage.Equals((string)button.Tag, StringComparison.OrdinalIgnoreCase)) {
					button.IsChecked = true;
					break;
				}
			}
			this.registration = registration;
			this.purchaseLinkKey = purchaseLinkKey;
			Update();
		}

		protected override void OnSourceInitialized(EventArgs e) {
			Win32.MakeDialog(this);
			base.OnSourceInitialized(e);
		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
			base.OnClosing(e);
			// DialogResult stays null when the window is closed any way other than through
			// Button_Click, so only that button keeps a newly chosen language.
			if (DialogResult == null || !DialogResult.Value) {
				Strings.Language = originalLanguage;
			}
		}

		private void LanguageButton_Checked(object sender, RoutedEventArgs e) {
			Strings.Language = (string)((Controls.RadioButton)e.OriginalSource).Tag;
			Update();
		}

		private void Button_Click(object sender, RoutedEventArgs e) {
			DialogResult = true;
		}

		private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e) {
			Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
			e.Handled = true;
		}

		private void UnlockButton_Click(object sender, RoutedEventArgs e) {
			var dlg = new UnlockWindow(registration, Strings.Get(purchaseLinkKey));
			dlg.Owner = this;
			dlg.ShowDialog();
		}

		private void UnlockWindow_UpdateRegistration(object sender, RoutedEventArgs e) {
			Update();
			if (this.Owner != null) {
				this.Owner.RaiseEvent(e);
			}
		}

		private void Update() {
			if (registration == null) {
				return;
			}

			// The builder's capacity, 128, is passed as the maximum length the registration may
			// write.
			var builder = new StringBuilder(128);
			registration.GetVersionString(builder, builder.Capacity);
			VersionInfo.Text = Strings.Get("Version") + " " + builder.ToString();
			builder.EnsureCapacity(128);
			registration.GetCopyright(builder, builder.Capacity);
			Copyright.Text = builder.ToString().Replace("(c)", "\u00a9");

			var registeredName = new StringBuilder(128);
			// A positive result from GetRegisteredName is what counts as registered. Otherwise the
			// trial branch runs.
			if (registration.GetRegisteredName(registeredName, registeredName.Capacity) > 0) {
				var registeredKey = new StringBuilder(128);
				registration.GetRegisteredKey(registeredKey, registeredKey.Capacity);
				// A case-sensitive "beta" in the version line selects the beta wording and hides
				// the key.
				if (!VersionInfo.Text.Contains("beta")) {
					LicenseLine1.Text = Strings.Get("LicensedTo");
					RegisteredKey.Text = registeredKey.ToString();
					RegisteredKey.Visibility = Visibility.Visible;
				} else {
					LicenseLine1.Text = Strings.Get("BetaLicensedTo");
					RegisteredKey.Visibility = Visibility.Collapsed;
				}
				LicenseLine2.Text = registeredName.ToString();
				UnlockButton.Visibility = Visibility.Collapsed;
			} else {
				RegisteredKey.Visibility = Visibility.Collapsed;
				UnlockButton.Visibility = Visibility.Visible;
				var expirationDate = registration.GetExpirationDate();
				try {
					// The expiry is packed as year*10000 + month*100 + day. Dividing by 10000
					// gives the year, /100 % 100 the month and % 100 the day.
					var date = new DateTime((int)(expirationDate / 10000), (int)(expirationDate / 100 % 100), (int)(expirationDate % 100));
					LicenseLine2.Text = date.ToString("d", Strings.CurrentCulture);
				} catch (Exception) {
					LicenseLine2.Text = "";
				}
				var now = DateTime.Now;
				// Today is packed the same way, so the two compare as plain numbers. With a strict
				// less-than, the expiry day itself already counts as expired.
				UInt32 currentDate = (UInt32)(now.Year * 10000 + now.Month * 100 + now.Day);
				if (currentDate < expirationDate) {
					LicenseLine1.Text = Strings.Get("TrialWillExpire");
				} else if (VersionInfo.Text.Contains("beta")) {
					LicenseLine1.Text = Strings.Get("BetaHasExpired");
					UnlockButton.Visibility = Visibility.Collapsed;
				} else {
					LicenseLine1.Text = Strings.Get("TrialHasExpired");
				}
			}
		}
	}
}
