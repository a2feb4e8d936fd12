/*
 * Hosts the settings panel for a color-match effect that arrives as a COM pointer, and keeps two
 * picture boxes, a correction-mode switch, shadows and highlights boxes and a strength knob in
 * step with that effect. Reset pulls the stored mode, values and pictures out of the effect, and
 * the event handlers push user edits back through its setters. The effect stores fractions and the
 * controls show percent, so values cross with a factor of 100. Pixels travel both ways: the effect
 * calls SetImage, which is marshalled onto the UI thread, and user-chosen images go back as Bgra32
 * buffers. A ParameterChangedReason on each change keeps edits that came from the effect from
 * being echoed back to it.
 */
using Draverix.Graide.Gui;

using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Shapes;
using System.Windows.Threading;

using Point = System.Windows.Point;

namespace Draverix.Graide.ColorMatch.Gui
{
	#region Private types

	/// <summary>
	/// Values index the effect's GetMode and SetMode; SourceRegion and ReferenceRegion equal
	/// picture slots 0 and 1, so slot numbers are passed straight in as mode keys.
	/// </summary>
	enum ModeKey {
		SourceRegion,
		ReferenceRegion,
		Correction
	}
	
	/// <summary>
	/// Stored under ModeKey.Correction; in Continuous mode the source picture is hidden and only
	/// the reference slot is loaded.
	/// </summary>
	enum CorrectionMode {
		Constant,
		Continuous
	}

	class ParameterChangedEventArgs : EventArgs
	{
		public ParameterChangedEventArgs(ParameterChangedReason reason)
		{
			this.Reason = reason;
		}

		public ParameterChangedReason Reason { get; set; }
	}
	#endregion

	#region ColorMatchGui class

	/// <summary>
	/// Interaction logic for ColorMatchGui.xaml
	/// </summary>
	public partial class ColorMatchGui : DockPanel, IColorMatchGui, IGuiVisual
	{
		#region Data

		/// <summary>
		/// Handlers check this for null because they can run before it is set, for example during
		/// InitializeComponent in the chained constructor.
		/// </summary>
		IColorMatchEffect colorMatchEffect;
		/// <summary>
		/// Static, so one help window is shared by every panel; it is cleared when the window
		/// closes.
		/// </summary>
		static ManualWindow manualWindow;
		#endregion

		#region Construction and destruction

		/// <summary>
		/// The chained constructor builds the controls first, so Reset can write to them.
		/// </summary>
		public ColorMatchGui(IntPtr parameter)
			: this()
		{
			this.colorMatchEffect	= (IColorMatchEffect)Marshal.GetObjectForIUnknown (parameter);

			Reset();
		}

		/// <summary>
		/// Reads everything from the effect; the host calls it again when the effect was reset.
		/// </summary>
		public void Reset()
		{
			// Any stored mode other than Continuous selects the Constant button.
			var modeButton	= colorMatchEffect.GetMode((int)ModeKey.Correction) == (int)CorrectionMode.Continuous ? ContinuousButton : ConstantButton;

			// Checking the mode loads the pictures; when it is checked already, they are loaded here.
			if(modeButton.IsChecked == true)
				Correction_Checked(modeButton, null);
			else
				modeButton.IsChecked	= true;

			// Fractions become percent, e.g. a shadows value of 0.25 shows as 25.
			ShadowsBox.Value	= colorMatchEffect.GetShadows() * 100.0;
			HighlightsBox.Value	= colorMatchEffect.GetHighlights() * 100.0;
			StrengthKnob.Value	= colorMatchEffect.GetStrength() * 100.0;

			UpdateTrialBlock();
		}

		public ColorMatchGui()
		{
			InitializeComponent();
		}

		private void ColorMatchGui_Loaded(object sender, RoutedEventArgs e)
		{
			// The cast yields null only for a null effect; an effect that lacks IRegistration
			// makes it throw.
			var reg	= (IRegistration)colorMatchEffect;

			if(reg != null && reg.IsExpired())
				OpenDialog(new TrialExpiredWindow(reg, Strings.Get("ColorMatchPurchaseLink")));

			this.Focus();
		}

		/// <summary>
		/// Registered in OnGuiCreated, so the effect learns the panel is gone.
		/// </summary>
		private void DestroyHandler(object sender, EventArgs e)
		{
			if(colorMatchEffect != null)
				colorMatchEffect.OnGuiClosed();
		}
		#endregion

		#region Tools

		/// <summary>
		/// Slot 0 is the source picture and slot 1 the reference. An empty slot marks its picture
		/// as having no data; otherwise the effect delivers pixels by calling back into SetImage.
		/// </summary>
		void LoadImageFromEffect(int slot)
		{
			if(colorMatchEffect == null || !colorMatchEffect.HasData(slot)) {
				if(slot == 0)
					SourcePicture.HasData	= false;
				else
					ReferencePicture.HasData	= false;

				return;
			}

			colorMatchEffect.GetImage(this, slot);
			var target	= slot == 0 ? SourcePicture : ReferencePicture;
			var x	= new float[4];
			var y	= new float[4];

			colorMatchEffect.GetArea(slot, out x[0], out y[0], out x[1], out y[1], out x[2], out y[2], out x[3], out y[3]);
			// The Load reason makes Picture_AreaChanged skip these corners, so they are not
			// written back.
			target.SetCorners(new Point[] { new Point(x[0], y[0]), new Point(x[1], y[1]), new Point(x[2], y[2]), new Point(x[3], y[3]) }, ParameterChangedReason.Load);
			target.UseAreaButton.IsChecked	= colorMatchEffect.GetMode(slot == 0 ? (int)ModeKey.SourceRegion : (int)ModeKey.ReferenceRegion) != 0;

			// When the effect gave no pixels but kept a filename, the file is reloaded. Replace
			// then sends the pixels to the effect; a failed load passes a null image.
			if(target.ImageSource == null && target.Filename != null) {
				BitmapImage	img	= null;

				try {
					img = new BitmapImage(new Uri(target.Filename));
				} catch {}

				target.SetImage(img, target.Filename, ParameterChangedReason.Replace);
			}

		}

		private void Picture_Capture(object sender, EventArgs e)
		{
			if(colorMatchEffect != null)
				colorMatchEffect.CaptureImage(this, sender == SourcePicture ? 0 : 1);
		}

		private void Picture_CancelCapture(object sender, EventArgs e)
		{
			if(colorMatchEffect != null)
				colorMatchEffect.CaptureImage(null, sender == SourcePicture ? 0 : 1);
		}

		private void Picture_ImageChanged(object sender, ParameterChangedEventArgs e)
		{
			// Every image change ends both capture buttons' checked state.
			SourcePicture.CaptureButton.IsChecked		= false;
			ReferencePicture.CaptureButton.IsChecked	= false;

			// Capture and Load images came from the effect, so they are not sent back to it.
			if(colorMatchEffect == null || e.Reason == ParameterChangedReason.Capture || e.Reason == ParameterChangedReason.Load)
				return;

			var slot	= sender == SourcePicture ? 0 : 1;

			if(e.Reason == ParameterChangedReason.Save) {
				// Save sends only the filename, with no pixel buffer.
				colorMatchEffect.SetImage(slot, IntPtr.Zero, 0, 0, 0, 0.0f, ((PictureAreaBox)sender).Filename);
				return;
			}

			if(e.Reason == ParameterChangedReason.Replace) {
				var img	= ((PictureAreaBox)sender).ImageSource;

				if(img != null) {
					// Bgra32 gives 4 bytes per pixel, e.g. 1920×1080 needs 8,294,400 bytes with a
					// stride of 7680.
					if(img.Format != PixelFormats.Bgra32)
						img	= new FormatConvertedBitmap(img, PixelFormats.Bgra32, null, 0.0);

					var size	= img.PixelWidth * img.PixelHeight * 4;
					var data	= Marshal.AllocCoTaskMem(size);

					img.CopyPixels(Int32Rect.Empty, data, size, img.PixelWidth * 4);
					colorMatchEffect.SetImage(slot, data, img.PixelWidth, img.PixelHeight, img.PixelWidth * 4, 1.0f, ((PictureAreaBox)sender).Filename);
					// The buffer is freed as soon as SetImage returns.
					Marshal.FreeCoTaskMem(data);
				}

				// Ends any pending capture of this slot once a file image has replaced the picture.
				colorMatchEffect.CaptureImage(null, slot);
				return;
			}
		}

		private void Picture_AreaChanged(object sender, ParameterChangedEventArgs e)
		{
			if(colorMatchEffect == null)
				return;

			// Only Replace, a user edit, is written back; Load corners came from the effect.
			if(e.Reason != ParameterChangedReason.Replace)
				return;

			var	points	= ((PictureAreaBox) sender).GetCorners();
			var slot	= sender == SourcePicture ? 0 : 1;

			colorMatchEffect.SetArea(slot, (float)points[0].X, (float)points[0].Y, (float)points[1].X, (float)points[1].Y, (float)points[2].X, (float)points[2].Y, (float)points[3].X, (float)points[3].Y);
		}

		private void Picture_RequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			ShowHelp (e.Uri.ToString());
		}

		private void Picture_UseAreaChanged(object sender, EventArgs e)
		{
			if(colorMatchEffect == null)
				return;

			int	slot	= sender == SourcePicture ? 0 : 1;

			// The slot doubles as the region mode key.
			colorMatchEffect.SetMode(slot, ((PictureAreaBox)sender).UseAreaButton.IsChecked == true ? 1 : 0);
		}

		#endregion

		#region UI event handlers
		private void OpenDialog(Window window)
		{
			var helper	= new WindowInteropHelper(window);
			// The host's top-level window becomes the owner, so the modal dialog stays above it.
			helper.Owner	= Win32.GetTopLevelParent(((HwndSource)PresentationSource.FromVisual(this)).Handle);

			// While the dialog is open, registration changes refresh the trial banner; removal
			// works with a new delegate because delegates compare by target and method.
			window.AddHandler(UnlockWindow.UpdateRegistrationEvent, new RoutedEventHandler(UnlockWindow_UpdateRegistration));
			window.ShowDialog();
			window.RemoveHandler(UnlockWindow.UpdateRegistrationEvent, new RoutedEventHandler(UnlockWindow_UpdateRegistration));
			this.Focus();
		}

		private void SettingsButton_Click(object sender, RoutedEventArgs e)
		{
			// The effect must also implement IRegistration, or this cast throws.
			var preferences = new SettingsWindow((IRegistration)colorMatchEffect, "ColorMatchPurchaseLink");

			OpenDialog(preferences);

		}

		/// <summary>
		/// Called when help is left-clicked.
		/// </summary>
		private void HelpButton_Click(object sender, RoutedEventArgs e)
		{
			ShowHelp(null);
		}

		/// <summary>
		/// Called when help is right-clicked, we pop up the Vegas Help menu.
		/// </summary>
		private void HelpButton_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
		{
			// Background priority delays the help menu until the right-click has been handled.
			Dispatcher.BeginInvoke (new Action<Visual> (GraideGui.VegasContextHelp), DispatcherPriority.Background, this);
			e.Handled = true;
		}
		
		/// <summary>
		/// A version string ending in "beta" shows "beta"; otherwise an empty registered name
		/// (return 0) shows "Trial". An expired registration disables the mode bar and both
		/// pictures.
		/// </summary>
		void UpdateTrialBlock()
		{
			var reg		= (IRegistration)colorMatchEffect;
			var sb		= new StringBuilder(256);

			reg.GetVersionString(sb, sb.Capacity);

			if(sb.ToString().EndsWith("beta", StringComparison.Ordinal)) {
				TrialBlock.Text			= "beta";
				TrialBlock.Visibility	= Visibility.Visible;
			} else if(reg.GetRegisteredName(sb, sb.Capacity) == 0) {
				TrialBlock.Text			= "Trial";
				TrialBlock.Visibility	= Visibility.Visible;
			} else {
				TrialBlock.Visibility	= Visibility.Collapsed;
			}

			var isLicensed	= !reg.IsExpired();
	
			ModeBar.IsEnabled			= isLicensed;
			SourcePicture.IsEnabled		= isLicensed;
			ReferencePicture.IsEnabled	= isLicensed;
		}

		void UnlockWindow_UpdateRegistration(object sender, RoutedEventArgs e)
		{
			UpdateTrialBlock();
		}

		/// <summary>
		/// Reset also calls this directly, with a null event argument.
		/// </summary>
		private void Correction_Checked(object sender, RoutedEventArgs e)
		{
			if(colorMatchEffect != null) {
				if(sender == ContinuousButton) {
					colorMatchEffect.SetMode((int)ModeKey.Correction, (int)CorrectionMode.Continuous);
					SourcePicture.Visibility	= Visibility.Collapsed;

					LoadImageFromEffect(1);
				} else {
					colorMatchEffect.SetMode((int)ModeKey.Correction, (int)CorrectionMode.Constant);
					SourcePicture.Visibility	= Visibility.Visible;

					LoadImageFromEffect(0);
					LoadImageFromEffect(1);
				}
			}
		}

		delegate void SetImageSourceDelegate(int slot, IntPtr data, int width, int height, int stride, float pixelAspect, int field, string filename);

		/// <summary>
		/// The slot argument may carry a capture flag in bit value 2, which is stripped before the
		/// slot is chosen.
		/// </summary>
		void SetImageSource(int slot, IntPtr data, int width, int height, int stride, float pixelAspect, int field, string filename)
		{
			BitmapSource	img	= null;

			if(data != IntPtr.Zero && width > 0 && height > 0) {
				double	xScale	= 1.0;
				double	yScale	= 1.0;
				int		size;

				// Corrects pixel aspect: width 720 with aspect 0.9 gives 648 ≠ 720, so xScale is
				// 0.9; an aspect that rounds back to the width is ignored.
				if((int)((float)(width * pixelAspect) + 0.5f) != width)
					xScale	= pixelAspect;

				// A field value above 1 doubles the vertical scale.
				if(field > 1)
					yScale	= 2.0;

				// Covers the last row only up to its pixels: height 3, stride 16 and width 3 give
				// 2·16+12 = 44 bytes.
				size	= (height - 1) * Math.Abs(stride) + width * 4;

				// A negative stride means bottom-up rows. The pointer moves to the last row, which
				// is read with a positive stride and flipped back by the negative Y scale.
				if(stride < 0) {
					img	= new TransformedBitmap(
						BitmapSource.Create(width, height, 96.0, 96.0, PixelFormats.Bgr32, null, data + (height - 1) * stride, size, -stride),
						new ScaleTransform(xScale, -yScale)
					);
				} else if(xScale != 1.0 || yScale != 1.0) {
					img	= new TransformedBitmap(
						BitmapSource.Create(width, height, 96.0, 96.0, PixelFormats.Bgr32, null, data, size, stride),
						new ScaleTransform(xScale, yScale)
					);
				} else {
					img	= BitmapSource.Create(width, height, 96.0, 96.0, PixelFormats.Bgr32, null, data, size, stride);
				}
			}

			var reason	= ParameterChangedReason.Load;

			// Slot 2 is a source capture and slot 3 a reference capture.
			if((slot & 2) == 2) {
				reason	= ParameterChangedReason.Capture;
				slot	&= 1;
			}

			if(slot == 0) {
				SourcePicture.SetImage(img, filename, reason);

			} else {
				ReferencePicture.SetImage(img, filename, reason);
			}
		}

		private void EditOutputBox_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			if(colorMatchEffect == null)
				return;

			// Any sender other than ShadowsBox is treated as the highlights box; percent goes back
			// to a fraction, e.g. 25 becomes 0.25.
			if(sender == ShadowsBox)
				colorMatchEffect.SetShadows((float)(e.NewValue / 100.0));
			else
				colorMatchEffect.SetHighlights((float)(e.NewValue / 100.0));
		}

		private void StrengthKnob_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			if(colorMatchEffect != null)
				colorMatchEffect.SetStrength((float)(e.NewValue / 100.0));
		}


		#endregion

		#region IColorMatchGui

		public void SetImage(int slot, IntPtr data, int width, int height, int stride, float pixelAspect, int field, string filename)
		{
			// Invoke waits for the UI thread, so the caller's data pointer only has to stay valid
			// for the duration of this call.
			Dispatcher.Invoke(new SetImageSourceDelegate(SetImageSource), slot, data, width, height, stride, pixelAspect, field, filename);
		}
		#endregion

		public void OnGuiCreated(HwndSource hwndSource)
		{
			Draverix.Graide.Gui.GraideGui.AddDestroyHandler(this, new EventHandler(DestroyHandler));
		}

		/// <summary>
		/// Show the correct help page for the specified help UID.
		/// </summary>
		/// <param name="uid">The UID of the item for which to display help</param>
		public void ShowHelp (string uid)
		{
			// The window is built once and then reused until it is closed.
			if (manualWindow == null) {
				string path	= System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

				manualWindow = new ManualWindow(GraideGui.Resources);
				manualWindow.Closed += new EventHandler(manualWindow_Closed);

				// Falls back to the default-language manual. When neither opens, the unshown window
				// is dropped so the next request builds a fresh one.
				if(!manualWindow.OpenDocument(path, "Draverix.Graide.ColorMatch.Manual_" + Strings.Language)) {
					if(Strings.Language == Strings.DefaultLanguage || !manualWindow.OpenDocument(path, "Draverix.Graide.ColorMatch.Manual_" + Strings.DefaultLanguage)) {
						MessageBox.Show(Strings.Get("CannotOpenHelp"), Strings.Get("Error"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
						manualWindow = null;
						return;
					}
				}
			}
			
			manualWindow.Show();
			manualWindow.Activate();

			// A null uid from the Help button still shows the window.
			manualWindow.ShowAnchor(uid);
		}

		private void manualWindow_Closed(object sender, EventArgs e)
		{
			manualWindow = null;
		}
	}

	#endregion
}
