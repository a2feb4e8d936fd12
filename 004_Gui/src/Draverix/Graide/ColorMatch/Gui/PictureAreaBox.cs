using Draverix.Graide.Gui;

using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

using Point = System.Windows.Point;

namespace Draverix.Graide.ColorMatch.Gui
{
	/// <summary>
	/// A picture with a four-corner area the user drags. Its buttons capture a frame, switch the
	/// area on or off, and load or save the picture as a file. Corners are kept relative to the
	/// picture, 0..1 on each axis.
	/// </summary>
	class PictureAreaBox : UserControl
	{
		#region Data

		readonly Point[] corners	= { new Point(0, 0), new Point(1, 0), new Point(1, 1), new Point(0, 1) };
		readonly Thumb[] thumbs	= new Thumb[4];
		readonly DockPanel toolBar	= new DockPanel();
		readonly Canvas canvas	= new Canvas { ClipToBounds = true, Background = Brushes.Black };
		readonly Image image	= new Image { Stretch = Stretch.Uniform };
		readonly Polygon area	= new Polygon { Stroke = Brushes.White, StrokeThickness = 1.0, Fill = new SolidColorBrush(Color.FromArgb(48, 255, 255, 255)) };
		readonly TextBlock hint	= new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.White, Margin = new Thickness(8) };
		bool hasData;

		#endregion

		#region Construction

		public PictureAreaBox()
		{
			CaptureButton	= new ToggleButton { Margin = new Thickness(0, 0, 4, 0) };
			UseAreaButton	= new ToggleButton { Margin = new Thickness(0, 0, 4, 0) };
			var loadButton	= new Button { Margin = new Thickness(0, 0, 4, 0) };
			var saveButton	= new Button();

			// Bound, so the texts follow a language change in the settings.
			CaptureButton.SetBinding(ContentProperty, new StringBinding("Capture"));
			UseAreaButton.SetBinding(ContentProperty, new StringBinding("UseArea"));
			loadButton.SetBinding(ContentProperty, new StringBinding("LoadPicture"));
			saveButton.SetBinding(ContentProperty, new StringBinding("SavePicture"));

			// Click comes from the user only, so setting IsChecked from code raises none of these.
			CaptureButton.Click	+= (s, e) => (CaptureButton.IsChecked == true ? Capture : CancelCapture)?.Invoke(this, EventArgs.Empty);
			UseAreaButton.Click	+= (s, e) => UseAreaChanged?.Invoke(this, EventArgs.Empty);
			UseAreaButton.Checked	+= (s, e) => UpdateArea();
			UseAreaButton.Unchecked	+= (s, e) => UpdateArea();
			loadButton.Click	+= (s, e) => LoadPicture();
			saveButton.Click	+= (s, e) => SavePicture();

			foreach(var button in new FrameworkElement[] { CaptureButton, UseAreaButton, loadButton, saveButton })
				toolBar.Children.Add(button);
			toolBar.Margin	= new Thickness(0, 0, 0, 4);
			DockPanel.SetDock(toolBar, Dock.Top);

			var helpText	= new Run();
			var noPicture	= new Run();
			helpText.SetBinding(Run.TextProperty, new StringBinding("PictureHelp"));
			noPicture.SetBinding(Run.TextProperty, new StringBinding("NoPicture"));
			hint.Inlines.Add(noPicture);
			hint.Inlines.Add(new Run(" "));
			hint.Inlines.Add(new Hyperlink(helpText) { NavigateUri = new Uri("PictureArea", UriKind.Relative) });

			canvas.Children.Add(image);
			canvas.Children.Add(area);
			for(var i = 0; i < 4; i++) {
				var index	= i;
				thumbs[i]	= new Thumb { Width = 9, Height = 9, Cursor = System.Windows.Input.Cursors.SizeAll };
				thumbs[i].DragDelta	+= (s, e) => MoveCorner(index, e.HorizontalChange, e.VerticalChange);
				canvas.Children.Add(thumbs[i]);
			}
			canvas.Children.Add(hint);
			canvas.SizeChanged	+= (s, e) => UpdateArea();

			var root	= new DockPanel { MinWidth = 160, MinHeight = 120 };
			root.Children.Add(toolBar);
			root.Children.Add(canvas);
			Content	= root;
			UpdateArea();
		}

		#endregion

		#region Properties and events

		public ToggleButton CaptureButton { get; private set; }

		public ToggleButton UseAreaButton { get; private set; }

		public BitmapSource ImageSource { get; private set; }

		public string Filename { get; private set; }

		/// <summary>
		/// False drops the picture and shows the hint instead.
		/// </summary>
		public bool HasData
		{
			get { return hasData; }
			set {
				hasData	= value;
				if(!value) {
					ImageSource	= null;
					Filename	= null;
					image.Source	= null;
				}
				UpdateArea();
			}
		}

		public event EventHandler Capture;
		public event EventHandler CancelCapture;
		public event EventHandler UseAreaChanged;
		public event ParameterChangedHandler ImageChanged;
		public event ParameterChangedHandler AreaChanged;

		#endregion

		#region Methods

		public void SetImage(BitmapSource image, string filename, ParameterChangedReason reason)
		{
			ImageSource	= image;
			Filename	= filename;
			this.image.Source	= image;
			hasData	= image != null;
			UpdateArea();
			ImageChanged?.Invoke(this, new ParameterChangedEventArgs(reason));
		}

		public void SetCorners(Point[] corners, ParameterChangedReason reason)
		{
			Array.Copy(corners, this.corners, 4);
			UpdateArea();
			AreaChanged?.Invoke(this, new ParameterChangedEventArgs(reason));
		}

		public Point[] GetCorners()
		{
			return (Point[])corners.Clone();
		}

		/// <summary>
		/// The room the picture gets when the box is given this size: all of it below the buttons.
		/// </summary>
		public Size GetCanvasSize(Size size)
		{
			toolBar.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
			// DesiredSize holds the toolbar's margin.
			return new Size(size.Width, Math.Max(0.0, size.Height - toolBar.DesiredSize.Height));
		}

		/// <summary>
		/// Where the picture is drawn in the canvas, uniformly scaled and centred.
		/// </summary>
		Rect GetPictureRect()
		{
			if(ImageSource == null || canvas.ActualWidth <= 0 || canvas.ActualHeight <= 0)
				return new Rect(0, 0, canvas.ActualWidth, canvas.ActualHeight);

			var scale	= Math.Min(canvas.ActualWidth / ImageSource.Width, canvas.ActualHeight / ImageSource.Height);
			var width	= ImageSource.Width * scale;
			var height	= ImageSource.Height * scale;

			return new Rect((canvas.ActualWidth - width) / 2.0, (canvas.ActualHeight - height) / 2.0, width, height);
		}

		void UpdateArea()
		{
			var rect	= GetPictureRect();

			Canvas.SetLeft(image, rect.X);
			Canvas.SetTop(image, rect.Y);
			image.Width	= rect.Width;
			image.Height	= rect.Height;
			hint.Visibility	= hasData ? Visibility.Collapsed : Visibility.Visible;
			// A canvas gives its children unlimited width, so the hint wraps only at a width of its own.
			hint.Width	= Math.Max(0.0, canvas.ActualWidth - hint.Margin.Left - hint.Margin.Right);

			var visibility	= hasData && UseAreaButton.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
			var points	= corners.Select(c => new Point(rect.X + c.X * rect.Width, rect.Y + c.Y * rect.Height)).ToArray();

			area.Points	= new PointCollection(points);
			area.Visibility	= visibility;
			for(var i = 0; i < 4; i++) {
				Canvas.SetLeft(thumbs[i], points[i].X - thumbs[i].Width / 2.0);
				Canvas.SetTop(thumbs[i], points[i].Y - thumbs[i].Height / 2.0);
				thumbs[i].Visibility	= visibility;
			}
		}

		void MoveCorner(int index, double dx, double dy)
		{
			var rect	= GetPictureRect();

			if(rect.Width <= 0 || rect.Height <= 0)
				return;

			var x	= Math.Min(1.0, Math.Max(0.0, corners[index].X + dx / rect.Width));
			var y	= Math.Min(1.0, Math.Max(0.0, corners[index].Y + dy / rect.Height));

			corners[index]	= new Point(x, y);
			UpdateArea();
			AreaChanged?.Invoke(this, new ParameterChangedEventArgs(ParameterChangedReason.Replace));
		}

		void LoadPicture()
		{
			var dialog	= new Microsoft.Win32.OpenFileDialog { Filter = Strings.Get("PictureFilter") };

			if(dialog.ShowDialog(Window.GetWindow(this)) != true)
				return;

			var img	= new BitmapImage();

			try {
				// Read whole, so the file is not kept open and can be saved over.
				img.BeginInit();
				img.CacheOption	= BitmapCacheOption.OnLoad;
				img.UriSource	= new Uri(dialog.FileName);
				img.EndInit();
			} catch(Exception e) {
				MessageBox.Show(e.Message, Strings.Get("Error"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return;
			}

			SetImage(img, dialog.FileName, ParameterChangedReason.Replace);
		}

		void SavePicture()
		{
			if(ImageSource == null)
				return;

			// Written as PNG only, so the file name tells the effect what it holds.
			var dialog	= new Microsoft.Win32.SaveFileDialog { Filter = Strings.Get("PngFilter"), DefaultExt = ".png" };

			if(dialog.ShowDialog(Window.GetWindow(this)) != true)
				return;

			var encoder	= new PngBitmapEncoder();

			encoder.Frames.Add(BitmapFrame.Create(ImageSource));
			try {
				using(var stream = File.Create(dialog.FileName))
					encoder.Save(stream);
			} catch(Exception e) {
				MessageBox.Show(e.Message, Strings.Get("Error"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return;
			}

			Filename	= dialog.FileName;
			ImageChanged?.Invoke(this, new ParameterChangedEventArgs(ParameterChangedReason.Save));
		}

		#endregion
	}
}
