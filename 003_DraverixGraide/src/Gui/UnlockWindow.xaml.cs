/*
 * Runs the unlock dialog. The user enters a name and key, and the OK click starts a button
 * animation and an asynchronous registration attempt. When that animation finishes in its holding
 * state, a 0.1-second timer polls the registration for its outcome. Success plays the success
 * animation and raises UpdateRegistrationEvent on the owner window. Failure plays the failure
 * animation, whose completion handler removes the button animation and plays the revert-text
 * animation. An OK click while the success text is visible closes the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace Draverix.Graide.Gui
{
    /// <summary>
    /// Interaction logic for UnlockWindow.xaml
    /// </summary>
    public partial class UnlockWindow : Window
    {
        private Storyboard buttonStoryboard;
        private Storyboard successStoryboard;
        private Storyboard failureStoryboard;
        private Storyboard revertTextStoryboard;

        /// <summary>
        /// Polls registration progress; it is started only from ButtonStoryboard_Completed and
        /// stopped once an outcome is known.
        /// </summary>
        DispatcherTimer timer = new DispatcherTimer();

        public UnlockWindow()
        {
            InitializeComponent();
            this.timer.Interval = TimeSpan.FromSeconds(0.1);
            this.timer.Tick += this.timer_Tick;

            
            this.buttonStoryboard = (Storyboard)this.FindResource("ButtonStoryboard");
            this.successStoryboard = (Storyboard)this.FindResource("SuccessStoryboard");
            this.failureStoryboard = (Storyboard)this.FindResource("FailureStoryboard");
            this.revertTextStoryboard = (Storyboard)this.FindResource("RevertTextStoryboard");
        }

        /// <summary>
        /// Keeps polling while progress is neither Failure nor Success. With no registration object
        /// the attempt counts as failed, and the revert animation is removed before the failure
        /// animation begins.
        /// </summary>
        void timer_Tick(object sender, EventArgs e)
        {
            if (this.Registration == null)
            {
                this.timer.Stop();
                this.revertTextStoryboard.Remove(this);
                this.failureStoryboard.Begin(this);
                return;
            }

            switch (this.Registration.GetRegistrationProgress())
            {
                case RegistrationProgress.Failure:
                    this.timer.Stop();
                    this.failureStoryboard.Begin(this);
                    break;
                case RegistrationProgress.Success:
                    this.timer.Stop();
                    this.successStoryboard.Begin(this);
                    // Raised on the owner rather than on this window so handlers on the owner
                    // receive it; skipped when the dialog has no owner.
                    if (this.Owner != null) this.Owner.RaiseEvent(new RoutedEventArgs(UpdateRegistrationEvent, this));
                    break;
            }
        }

        /// <summary>
        /// Fills the product-name and purchase-link placeholders from the registration. For the
        /// title, a name such as "Graide Pro" shows as "Pro" beside the logo, while any other name
        /// shows in full and the logo is collapsed. With a null registration the placeholders stay
        /// as they are.
        /// </summary>
        public UnlockWindow(IRegistration registration, string purchaseLink) : this()
        {
            this.Registration = registration;

            if (registration != null)
            {
                StringBuilder productName = new StringBuilder(256);
                registration.GetProductName(productName, productName.Capacity);
                string product = productName.ToString();
                this.EnterNameAndKeyBlock.Replace("$(ProductName)", product);
                this.UnlockSuccessBlock.Replace("$(ProductName)", product);
                this.GetKeyBlock.Replace("$(PurchaseLink)", purchaseLink);

                if (product.StartsWith("Graide ", StringComparison.Ordinal))
                {
                    this.TitleBlock.Text = product.Substring("Graide ".Length);
                }
                else
                {
                    this.GraideLogo.Visibility = Visibility.Collapsed;
                    this.TitleBlock.Text = product;
                }
            }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Called here rather than in the constructor because the native window handle exists
            // only from this point.
            Win32.MakeDialog(this);
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // An opacity above zero is taken to mean the success animation has run.
            if (this.SuccessText.Opacity > 0)
            {
                // Success: close the dialog.
                this.Close();
                return;
            }

            // Begun as controllable so FailureStoryboard_Completed can later Remove it.
            this.buttonStoryboard.Begin(this, true);

            if (this.Registration != null)
            {
                // Trims the name and collapses each run of whitespace to one space; the key keeps
                // only uppercased letters and digits.
                string name = System.Text.RegularExpressions.Regex.Replace(this.NameBox.Text.Trim(), @"\s+", " ");
                string key = System.Text.RegularExpressions.Regex.Replace(this.KeyBox.Text.ToUpper(System.Globalization.CultureInfo.InvariantCulture), @"[^A-Z0-9]", "");

                // Insert hyphens.
                for (int i = 1; i < 8; ++i)
                {
                    // j = 5i - 1 is counted in the key as it grows, so hyphens land at 4, 9, 14
                    // and so on, and "ABCD1234EFGH" becomes "ABCD-1234-EFGH". No trailing hyphen
                    // is added, and at most seven are inserted, so characters past the 32nd stay
                    // in the last group.
                    int j = i - 1 + i * 4;
                    if (j < key.Length) key = key.Insert(j, "-");
                }

                // With no registration, only the button animation runs, and the timer tick then
                // reports failure.
                this.Registration.BeginRegister(name, key);
            }
        }

        public IRegistration Registration
        {
            get;
            set;
        }

        private void ButtonStoryboard_Completed(object sender, EventArgs e)
        {
            // Polling starts only when the animation ended and is holding its final value, not
            // when it was stopped.
            if (((Clock)sender).CurrentState == ClockState.Filling)
            {
                this.timer.Start();
            }
        }

        private void FailureStoryboard_Completed(object sender, EventArgs e)
        {
            // The button animation can be removed here because it was begun as controllable.
            this.buttonStoryboard.Remove(this);
            this.revertTextStoryboard.Begin(this);
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the link with the shell's default handler and marks the navigation handled so
            // the hyperlink itself does not navigate.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.NameBox.Focus();
        }

        /// <summary>
        /// Tunnelling event with this window as source, raised on the owner when registration
        /// succeeds.
        /// </summary>
        public static readonly RoutedEvent UpdateRegistrationEvent = EventManager.RegisterRoutedEvent("UpdateRegistration", RoutingStrategy.Tunnel, typeof(RoutedEventHandler), typeof(UnlockWindow));
    }
}
