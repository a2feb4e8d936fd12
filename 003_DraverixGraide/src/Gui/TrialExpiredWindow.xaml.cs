using System;
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Navigation;

namespace Draverix.Graide.Gui
{
	/// <summary>
	/// Interaction logic for TrialExpiredWindow.xaml
	/// </summary>
	public partial class TrialExpiredWindow : Window
	{
		private string purchaseLink;

		/// <summary>
		/// Initializes a new instance of the <see cref="TrialExpiredWindow"/> class.
		/// </summary>
		public TrialExpiredWindow()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TrialExpiredWindow"/> class.
		/// </summary>
		/// <param name="registration">The registration.</param>
		/// <param name="purchaseLink">The purchase link.</param>
		public TrialExpiredWindow(IRegistration registration, string purchaseLink) : this()
		{
			Registration = registration;
			this.purchaseLink = purchaseLink;

			if (registration != null)
			{
				StringBuilder sb = new StringBuilder(256);
				registration.GetProductName(sb, sb.Capacity);
				string productName = sb.ToString();
				// Placeholders in the XAML text are filled in from the registration.
				TrialThankYouBlock.Replace("$(ProductName)", productName);
				BuyLicenseBlock.Replace("$(ProductName)", productName);
				// The logo already shows "Graide", so only the rest of the name is used. For
				// example, "Graide Color Curves" becomes "Color Curves". Any other name hides the
				// logo and is shown whole.
				if (productName.StartsWith("Graide ", StringComparison.Ordinal))
					TitleBlock.Text = productName.Substring("Graide ".Length);
				else
				{
					GraideLogo.Visibility = Visibility.Collapsed;
					TitleBlock.Text = productName;
				}
				TrialThankYouBlock.Replace("$(PurchaseLink)", purchaseLink);
				BuyLicenseBlock.Replace("$(PurchaseLink)", purchaseLink);

				registration.GetVersionString(sb, sb.Capacity);
				// The check is case-sensitive. An ended beta offers no purchase or unlock.
				if (sb.ToString().Contains("beta"))
				{
					HeadingBlock.Text = Strings.Get("BetaExpired");
					TrialThankYouBlock.Text = Strings.Get("BetaExpiredMessage");
					BuyLicenseBlock.Visibility = Visibility.Collapsed;
					UnlockButton.Visibility = Visibility.Collapsed;
				}
			}
		}

		/// <summary>
		/// Gets or sets the registration.
		/// </summary>
		/// <value>The registration.</value>
		public IRegistration Registration { get; set; }

		/// <summary>
		/// Raises the <see cref="E:System.Windows.Window.SourceInitialized"/> event.
		/// </summary>
		/// <param name="e">An <see cref="T:System.EventArgs"/> that contains the event data.</param>
		protected override void OnSourceInitialized(EventArgs e)
		{
			// This runs before base, so it takes effect before any SourceInitialized handlers.
			Win32.MakeDialog(this);

			base.OnSourceInitialized(e);
		}

		private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
			// Marking the event handled keeps the window from navigating itself after the link
			// opens externally.
			e.Handled = true;
		}

		private void OK_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void UnlockButton_Click(object sender, RoutedEventArgs e)
		{
			UnlockWindow uw = new UnlockWindow(Registration, purchaseLink);
			uw.Owner = this;
			uw.AddHandler(Draverix.Graide.Gui.UnlockWindow.UpdateRegistrationEvent, new RoutedEventHandler(UnlockWindow_UpdateRegistration));
			uw.ShowDialog();
			// A non-zero result is treated as registered, so the expired notice closes.
			if (Registration != null && Registration.GetRegisteredName(null, 0) != 0)
				Close();
		}

		void UnlockWindow_UpdateRegistration(object sender, RoutedEventArgs e)
		{
			// The unlock window is owned by this dialog. The event is passed up so this dialog's
			// owner also learns of the change.
			if (Owner != null)
				Owner.RaiseEvent(e);
		}
	}
}
