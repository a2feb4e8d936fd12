/*
 * Collects a user name and product key, normalizes both and passes them to
 * IRegistration.BeginRegister, then shows the outcome through storyboards. Pressing OK plays the
 * button storyboard. ButtonStoryboard_Completed starts a 0.1 second timer once that clock is
 * Filling. Each tick reads GetRegistrationProgress until it returns 1 (success, owner notified
 * through UpdateRegistrationEvent) or 2 (failure). FailureStoryboard_Completed removes the button
 * animation and plays the revert storyboard so the user can retry. Once success text is visible,
 * OK closes the window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Diagnostics;
namespace Draverix.Graide.Gui
{
    public partial class UnlockWindow : Window
    {
        #region Private Fields

        /// <summary>
        /// The four storyboards are looked up by key in the parameterless constructor, and
        /// FindResource throws if a key is missing.
        /// </summary>
        private Storyboard buttonStoryboard;
        private Storyboard successStoryboard;
        private Storyboard failureStoryboard;
        private Storyboard revertTextStoryboard;

        /// <summary>
        /// Polls registration progress, running only from the end of the button animation until a
        /// final progress value arrives.
        /// </summary>
        private DispatcherTimer timer = new DispatcherTimer();

        /// <summary>
        /// Tunneling routed event, raised on the owner window rather than on this one after a
        /// successful registration.
        /// </summary>
        public static readonly RoutedEvent UpdateRegistrationEvent = EventManager.RegisterRoutedEvent(
            "UpdateRegistration",
            RoutingStrategy.Tunnel,
            typeof(RoutedEventHandler),
            typeof(UnlockWindow));

        #endregion Private Fields

        #region Public Constructors

        public UnlockWindow()
        {
            InitializeComponent();
            this.timer.Interval = TimeSpan.FromSeconds(0.1);
            this.timer.Tick += timer_Tick;

            this.buttonStoryboard = (Storyboard)this.FindResource("ButtonStoryboard");
            this.successStoryboard = (Storyboard)this.FindResource("SuccessStoryboard");
            this.failureStoryboard = (Storyboard)this.FindResource("FailureStoryboard");
            this.revertTextStoryboard = (Storyboard)this.FindResource("RevertTextStoryboard");
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            // With no registration object there is nothing to poll, so the failure path runs at
            // once.
            if (Registration == null)
            {
                timer.Stop();
                revertTextStoryboard.Remove(this);
                failureStoryboard.Begin();
                return;
            }// if

            // Progress values other than 1 and 2 leave the timer running, so the next tick asks
            // again.
            switch (Registration.GetRegistrationProgress())
            {
                case 1:
                    timer.Stop();
                    successStoryboard.Begin();
                    if (Owner != null)
                        Owner.RaiseEvent(new RoutedEventArgs(UpdateRegistrationEvent, this));
                    break;
                case 2:
                    timer.Stop();
                    failureStoryboard.Begin();
                    break;
            }// switch
        }

        /// <summary>
        /// The ctor
        /// </summary>
        public UnlockWindow(IRegistration registration, string purchaseLink)
            : this()
        {
            this.Registration = registration;
            if (registration != null)
            {
                // GetProductName is given the builder and its capacity of 256 characters.
                var name = new StringBuilder(256);
                registration.GetProductName(name, name.Capacity);

                var productName = name.ToString();
                // Each text block receives the $(ProductName) token and the product name, and the
                // key block receives the $(PurchaseLink) token and the link.
                EnterNameAndKeyBlock.Replace("$(ProductName)", productName);
                UnlockSuccessBlock.Replace("$(ProductName)", productName);

                GetKeyBlock.Replace("$(PurchaseLink)", purchaseLink);

                // A name such as "Graide Pro" shows as "Pro" beside the logo; any other name is
                // shown whole and the logo is hidden.
                if (productName.StartsWith("Graide ", StringComparison.Ordinal))
                {
                    TitleBlock.Text = productName.Substring("Graide ".Length);
                }
                else
                {
                    GraideLogo.Visibility = Visibility.Collapsed;
                    TitleBlock.Text = productName;
                }
            }
        }

        #endregion Public Constructors

        #region Protected Methods

        protected override void OnSourceInitialized(EventArgs e)
        {
            // MakeDialog runs after the base call because the native window handle exists only
            // once the source is initialized.
            base.OnSourceInitialized(e);

            Win32.MakeDialog(this);
        }

        #endregion Protected Methods

        #region Public Properties

        public IRegistration Registration { get; set; }

        #endregion Public Properties

        #region Private Methods

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Visible success text means registration already succeeded, so OK acts as a close
            // button.
            if (SuccessText.Opacity > 0.0)
            {
                Close();
                return;
            }

            // Begun as controllable so FailureStoryboard_Completed can later remove it with
            // Remove(this).
            buttonStoryboard.Begin(this, true);
            if (Registration != null)
            {
                // Trims the name and collapses each whitespace run to a single space.
                string name = Regex.Replace(NameBox.Text.Trim(), @"\s+", " ");
                // The key is uppercased and stripped to letters and digits, then a dash goes
                // before every fifth character.
                string key = Regex.Replace(KeyBox.Text.ToUpper(CultureInfo.InvariantCulture), @"[^A-Z0-9]", "");
                for (int i = 1; i < 6; i++)
                {
                    // Positions 4, 9, 14, 19 and 24 count the dashes already inserted. For
                    // example, "abcd efgh-ijkl" becomes "ABCDEFGHIJKL" and gets dashes at 4 and 9
                    // to read "ABCD-EFGH-IJKL". It then stops, because 14 is not below the length
                    // of 14.
                    int index = i - 1 + (i * 4);
                    if (index < key.Length)
                        key = key.Insert(index, "-");
                }
                Registration.BeginRegister(name, key);
            }// if
        }

        private void ButtonStoryboard_Completed(object sender, EventArgs e)
        {
            // Filling means the animation reached its end and is holding, which is when polling
            // starts.
            if (((Clock)sender).CurrentState == ClockState.Filling)
            {
                timer.Start();
            }
        }

        private void FailureStoryboard_Completed(object sender, EventArgs e)
        {
            // Removing the held button animation and reverting the text return the window to its
            // input state for another try.
            buttonStoryboard.Remove(this);
            this.revertTextStoryboard.Begin(this);
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the link through the shell, and marking the event handled stops the
            // hyperlink's own navigation.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            NameBox.Focus();
        }

        #endregion Private Methods
    }
}
