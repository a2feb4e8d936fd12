/*
 * Shows the trial-expired dialog. The constructor puts the registration's product name and the
 * purchase link into the $(ProductName) and $(PurchaseLink) placeholders. For a beta version it
 * swaps in beta-expired text and hides the buy block and the unlock button. Unlocking opens
 * UnlockWindow modally and forwards its registration updates to this window's owner. The dialog
 * closes once a registered name exists.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Windows;
using Draverix.Graide.Properties;
using Draverix.Graide.GraphiteProject;

namespace Draverix.Graide.Gui
{
	/// <summary>
	/// The splash dialog shown under various conditions at draverix.graide startup.
	/// </summary>
	public partial class TrialExpiredWindow : Window
	{
		/// <summary>
		/// Kept so that UnlockWindow receives the same link.
		/// </summary>
		private string purchaseLink;

		/// <summary>
		/// Do not remove.  Needed to satisfy MS Expression.
		/// </summary>
		public TrialExpiredWindow()
		{
			InitializeComponent();
		}

		/// <summary/>
		public TrialExpiredWindow(IRegistration registration, string purchaseLink)
			: this()
		{
			Registration = registration;
			this.purchaseLink = purchaseLink;

			if (registration != null)
			{
				// One builder with capacity 256 serves both registration queries, with the
				// capacity passed as the buffer size.
				var theStringBuilder = new StringBuilder(256);
				registration.GetProductName(theStringBuilder, theStringBuilder.Capacity);
				var productName = theStringBuilder.ToString();
				TrialThankYouBlock.Replace("$(ProductName)", productName);
				BuyLicenseBlock.Replace("$(ProductName)", productName);
				// "Graide Pro" shows "Pro" beside the logo; any other name is shown whole and the
				// logo is hidden.
				if (productName.StartsWith("Graide ", StringComparison.Ordinal))
				{
					TitleBlock.Text = productName.Substring("Graide ".Length);
				}
				else
				{
					GraideLogo.Visibility = Visibility.Collapsed;
					TitleBlock.Text = productName;
				}

				TrialThankYouBlock.Replace("$(PurchaseLink)", purchaseLink);
				BuyLicenseBlock.Replace("$(PurchaseLink)", purchaseLink);

				registration.GetVersionString(theStringBuilder, theStringBuilder.Capacity);
				// The match is case-sensitive, so only a lowercase "beta" in the version string
				// selects the beta message.
				if (theStringBuilder.ToString().Contains("beta"))
				{
					HeadingBlock.Text = Strings.Get("BetaExpired");
					TrialThankYouBlock.Text = Strings.Get("BetaExpiredMessage");
					BuyLicenseBlock.Visibility = Visibility.Collapsed;
					UnlockButton.Visibility = Visibility.Collapsed;
				}
			}
		}

		/// <summary/>
		protected override void OnSourceInitialized(EventArgs e)
		{
			Win32.MakeDialog(this);
			base.OnSourceInitialized(e);
		}

		void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
		{
			Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
			// Marked handled so the hyperlink does not navigate any further after the browser
			// launch.
			e.Handled = true;
		}

		void OK_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		void UnlockButton_Click(object sender, RoutedEventArgs e)
		{
			var window = new UnlockWindow(Registration, purchaseLink);
			window.Owner = this;
			// Registration updates raised inside the unlock window reach this window's owner
			// through UnlockWindow_UpdateRegistration.
			window.AddHandler(UnlockWindow.UpdateRegistrationEvent, new RoutedEventHandler(UnlockWindow_UpdateRegistration));
			window.ShowDialog();

			// If the user has successfully registered, close the dialog
			if (Registration != null && Registration.GetRegisteredName(null, 0) != 0)
				Close();
		}

		void UnlockWindow_UpdateRegistration(object sender, RoutedEventArgs e)
		{
			// The same event arguments are raised again on the owner; without an owner the update
			// is dropped.
			if (Owner != null)
				Owner.RaiseEvent(e);
		}

		/// <summary>
		/// Gets the registration object used to verify the current registration.
		/// </summary>
		public IRegistration Registration { get; set; }
	}
}
