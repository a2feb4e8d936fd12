/*
 * Runs a WPF window for one render that shows percent, frames, timecode, output size, data rate,
 * speed and remaining times, and offers pause, cancel, process priority and auto-close controls.
 * The extension calls Start once, Progress for each progress event and Finish at the end. Progress
 * passes the percent to RenderData and queues Update on the dispatcher at most every 0.1 s. When a
 * pause has been requested, Progress instead runs a message loop inside the progress callback
 * until the user continues. Cancelling can ask about deleting the output file, and answering No
 * sets the file to read-only until Finish restores its attributes. Closing the window restores the
 * process priority it had when the window was created.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Security.Permissions;
using Draverix.Graide.Gui;
using ScriptPortal.Vegas;

namespace Draverix.Extensions.RenderProgress
{
	[PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
	partial class RenderProgressWindow : ExtensionDialog
	{
		/// <summary>
		/// Registry value name for the auto-close checkbox, read and written through the
		/// extension's registry helpers.
		/// </summary>
		private const string autoCloseValueName = "AutoClose";

		/// <summary>
		/// The user's click moves Running to Pausing; the next Progress call enters Pause, which
		/// sets Paused and loops until a click or a cancel sets Running again.
		/// </summary>
		enum PauseStatus
		{
			Running,
			Pausing,
			Paused
		}

		/// <summary>
		/// Minimum time between throttled Update calls from Progress.
		/// </summary>
		readonly TimeSpan updateInterval = TimeSpan.FromSeconds(0.1);

		/// <summary>
		/// Stays null while the output length is unknown, and then the progress grid is hidden.
		/// </summary>
		string outputLengthString;
		PauseStatus pauseStatus;
		bool isFinished;
		/// <summary>
		/// MinValue makes the first Progress call always queue an Update.
		/// </summary>
		DateTime lastUpdateTime = DateTime.MinValue;
		FileProtection fileProtection;

		/// <summary>
		/// Priority when the window was created; Window_Closed puts it back after the user may have
		/// changed it.
		/// </summary>
		ProcessPriorityClass originalPriority;
		RenderData renderData;

		/// <summary>
		/// When true, closing the window before the render ends goes through CancelRender; the
		/// extension sets it to false before it closes a window itself.
		/// </summary>
		public bool CancelOnClose { get; set; } = true;

		public bool IsFinished => isFinished;

		/// <summary>
		/// Adds ReadOnly to a file's attributes and keeps the earlier attributes so End can restore
		/// them exactly.
		/// </summary>
		class FileProtection
		{
			private FileAttributes originalAttributes;

			public string Filename { get; private set; }

			public FileProtection(string filename, Guid rendererId)
			{
				Filename = filename;
				originalAttributes = File.GetAttributes(filename);
				File.SetAttributes(filename, originalAttributes | FileAttributes.ReadOnly);
			}

			public void End()
			{
				File.SetAttributes(Filename, originalAttributes);
			}
		}

		public RenderProgressWindow(RenderData renderData)
		{
			InitializeComponent();

			// The stored value may be missing or of another type; only a bool changes the
			// checkbox.
			object autoClose = RenderProgressExtension.GetRegistryValue(autoCloseValueName, false);
			if (autoClose is bool)
			{
				AutoCloseBox.IsChecked = (bool)autoClose;
			}

			originalPriority = Process.GetCurrentProcess().PriorityClass;

			SetRenderData(renderData);
		}

		public void SetRenderData(RenderData renderData)
		{
			this.renderData = renderData;
			if (renderData.OutputLength != null && renderData.OutputLength.Nanos > 0)
			{
				outputLengthString = renderData.OutputLength.ToString(Module.Vegas.Project.Ruler.Format);
			}
			if (outputLengthString == null)
			{
				ProgressGrid.Visibility = Visibility.Hidden;
			}
			else
			{
				ProgressGrid.Visibility = Visibility.Visible;
			}

			Visibility visibility = System.Windows.Visibility.Visible;
			if (renderData.Mode != RenderData.ProgressMode.Frames)
			{
				// real-time and on-the-fly rendering may drop some frames -> hide frame progress
				visibility = System.Windows.Visibility.Collapsed;
			}
			// Row 1 of PerformanceGrid holds the frame-based entries, which are collapsed in other
			// modes.
			foreach (UIElement item in PerformanceGrid.Children)
			{
				if (Grid.GetRow(item) == 1)
				{
					item.Visibility = visibility;
				}
			}

			if (renderData.OutputFilename == null)
			{
				OutputBox.Visibility = Visibility.Hidden;
			}
			else
			{
				OutputBox.Visibility = Visibility.Visible;
			}
		}

		void UpdatePriority()
		{
			// While the drop-down is open, the user's pending choice is not overwritten.
			if (PriorityBox.IsDropDownOpen)
			{
				return;
			}

			// Indices must match PriorityBox_SelectionChanged; RealTime shows as the High entry,
			// so selecting it again sets High.
			switch (Process.GetCurrentProcess().PriorityClass)
			{
				case ProcessPriorityClass.High:
				case ProcessPriorityClass.RealTime:
					PriorityBox.SelectedIndex = 0;
					break;
				case ProcessPriorityClass.AboveNormal:
					PriorityBox.SelectedIndex = 1;
					break;
				case ProcessPriorityClass.Normal:
					PriorityBox.SelectedIndex = 2;
					break;
				case ProcessPriorityClass.BelowNormal:
					PriorityBox.SelectedIndex = 3;
					break;
				case ProcessPriorityClass.Idle:
					PriorityBox.SelectedIndex = 4;
					break;
			}
		}

		string FormatFileSize(long size)
		{
			// Binary units; anything below 1 GiB is shown in MiB, so 524,288 bytes gives "0.50
			// MiB".
			if (size >= 1024L * 1024 * 1024 * 1024)
			{
				double result = (double)size / (1024L * 1024 * 1024 * 1024);
				return result.ToString("F2") + " TiB";
			}
			if (size >= 1024L * 1024 * 1024)
			{
				double result = (double)size / (1024L * 1024 * 1024);
				return result.ToString("F2") + " GiB";
			}
			else
			{
				double result = (double)size / (1024L * 1024);
				return result.ToString("F2") + " MiB";
			}
		}

		string FormatDataRate(long size, double duration)
		{
			if (duration <= 0)
			{
				return "";
			}
			// size is in bytes and duration in seconds; for example, 10,000,000 bytes over 20 s is
			// 80,000,000 bits / 20 / 1000 = 4,000 kbit/s.
			int rate = (int)((size * 8.0) / duration / 1000 + 0.5);
			return rate.ToString("N0") + " kbit/s";
		}

		string FormatDuration(TimeSpan duration)
		{
			// Over 30 days shows an infinity sign; under one hour gives mm:ss; otherwise total
			// hours lead, so 1 day 2 h 3 min 4 s gives "26:03:04".
			if (duration.TotalDays > 30)
			{
				return "∞";
			}
			if (duration.TotalHours < 1)
			{
				return duration.Minutes.ToString("D2") + ":" + duration.Seconds.ToString("D2");
			}
			return (int)duration.TotalHours + ":" + duration.Minutes.ToString("D2") + ":" + duration.Seconds.ToString("D2");
		}

		void Update()
		{
			lastUpdateTime = DateTime.Now;
			double fraction = renderData.Progress;
			ProgressBar.Value = fraction;
			PercentBlock.Text = (fraction * 100).ToString("F1") + " %";
			long frames = renderData.Value;
			// In two-pass mode Value runs through both passes, so Maximum is subtracted to show
			// the frame within the second pass: Maximum 1000 and Value 1250 show 250.
			if (renderData.TwoPass && frames >= renderData.Maximum)
			{
				frames = frames - renderData.Maximum;
			}
			if (renderData.Mode == RenderData.ProgressMode.Frames)
			{
				FrameProgressBlock.Text = frames + "/" + renderData.Maximum;
			}
			if (outputLengthString != null)
			{
				// While a frame-based render runs, the timecode comes from the frame count; after
				// Finish or in other modes it is fraction times output length.
				if (renderData.Mode == RenderData.ProgressMode.Frames && !isFinished)
				{
					TimeProgressBlock.Text = Timecode.FromFrames(frames).ToString(Module.Vegas.Project.Ruler.Format) + "/" + outputLengthString;
				}
				else
				{
					TimeProgressBlock.Text = Timecode.FromMilliseconds(fraction * renderData.OutputLength.ToMilliseconds()).ToString(Module.Vegas.Project.Ruler.Format) + "/" + outputLengthString;
				}
			}

			if (renderData.HaveOutputFile)
			{
				OutputFileSizeBlock.Text = FormatFileSize(renderData.CurrentOutputSize);
				if (outputLengthString != null)
				{
					double currentOutputDuration;
					if (!renderData.TwoPass)
					{
						currentOutputDuration = fraction * renderData.OutputLength.ToMilliseconds() / 1000;
					}
					else
					{
						// The first half of the progress counts as the first pass and adds no
						// output duration: fraction 0.75 of a 60 s output gives 0.25 × 2 × 60 = 30
						// s.
						currentOutputDuration = Math.Max(0, fraction - 0.5) * 2 * renderData.OutputLength.ToMilliseconds() / 1000;
					}
					OutputDataRateBlock.Text = FormatDataRate(renderData.CurrentOutputSize, currentOutputDuration);
				}
			}

			if (renderData.ProjectedOutputSize > 0)
			{
				EstimatedSizeBlock.Text = FormatFileSize(renderData.ProjectedOutputSize);
			}
			string fps = Strings.Get("Fps");
			if (renderData.Mode == RenderData.ProgressMode.Frames)
			{
				CurrentSpeedBlock.Text = renderData.CurrentRenderSpeed.ToString("F2") + " " + fps;
				AverageSpeedBlock.Text = renderData.AverageRenderSpeed.ToString("F2") + " " + fps;
			}
			CurrentRemainingBlock.Text = FormatDuration(renderData.CurrentRemainingTime);
			AverageRemainingBlock.Text = FormatDuration(renderData.AverageRemainingTime);
			UpdatePriority();
		}

		private void PauseButton_Click(object sender, RoutedEventArgs e)
		{
			if (isFinished)
			{
				return;
			}

			if (pauseStatus == PauseStatus.Running)
			{
				// The render keeps going until the next Progress call notices the Pausing state.
				pauseStatus = PauseStatus.Pausing;
				PauseButton.Content = Strings.Get("_Continue");
			}
			else
			{
				pauseStatus = PauseStatus.Running;
				PauseButton.Content = Strings.Get("_Pause");

				// Refreshes the status text so it no longer shows pausing or paused.
				UpdateStatusText(RenderStatus.Rendering);
			}
		}

		private void AutoCloseBox_Checked(object sender, RoutedEventArgs e)
		{
			RenderProgressExtension.SetRegistryValue(autoCloseValueName, AutoCloseBox.IsChecked);
		}

		private void PriorityBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			switch (PriorityBox.SelectedIndex)
			{
				case 0:
					Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.High;
					break;
				case 1:
					Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.AboveNormal;
					break;
				case 2:
					Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.Normal;
					break;
				case 3:
					Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal;
					break;
				case 4:
					Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.Idle;
					break;
			}
		}

		/// <summary>
		/// Returns false only when the user dismisses the delete question; otherwise marks the
		/// window finished, cancels Vegas's asynchronous tasks and closes the window.
		/// </summary>
		private bool CancelRender()
		{
			if (renderData.ActualFilename != null && File.Exists(renderData.ActualFilename))
			{
				var result = MessageBox.Show(Strings.Get("DeleteOutputFile"), Strings.Get("CancelRender"), MessageBoxButton.YesNoCancel);
				if (result == MessageBoxResult.Cancel || result == MessageBoxResult.None)
				{
					return false;
				}
				if (result == MessageBoxResult.No)
				{
					fileProtection = new FileProtection(renderData.ActualFilename, renderData.RendererId);
				}
			}
			// Being set before Close, isFinished makes Window_Closing return early instead of
			// calling CancelRender again.
			isFinished = true;
			// Setting Running ends a Pause loop that may be waiting, so the cancelled render can
			// unwind.
			pauseStatus = PauseStatus.Running;
			Module.Vegas.CancelAsynchronousTasks();
			try
			{
				Close();
			}
			catch (InvalidOperationException)
			{
				// ignore, when Cancel-Protection shows Dialog
			}
			return true;
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			if (isFinished)
			{
				Close();
			}
			else
			{
				CancelRender();
			}
		}

		void Pause()
		{
			pauseStatus = PauseStatus.Paused;
			// Pause is invoked from Progress and holds up the render callback, so this loop pumps
			// messages with WaitMessage and DoEvents to keep the buttons working; a click changes
			// pauseStatus and ends the loop.
			System.Windows.Forms.Application.DoEvents();
			UpdateStatusText(RenderStatus.Rendering);

			while (pauseStatus == PauseStatus.Paused)
			{
				SafeNativeMethods.WaitMessage();
				System.Windows.Forms.Application.DoEvents();
			}
			UpdateStatusText(RenderStatus.Rendering);
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (isFinished)
			{
				return;
			}
			if (CancelOnClose)
			{
				if (!CancelRender())
				{
					// cancelling was aborted -> keep window open
					e.Cancel = true;
				}
			}
		}

		private void Window_Closed(object sender, EventArgs e)
		{
			// Restores the priority saved in the constructor, whatever the user chose in the
			// drop-down.
			Process.GetCurrentProcess().PriorityClass = originalPriority;
		}

		void UpdateStatusText(RenderStatus status)
		{
			string statusText = "";
			Color color = Colors.LightGray;
			if (status == RenderStatus.Rendering)
			{
				switch (pauseStatus)
				{
					case PauseStatus.Pausing:
						statusText = Strings.Get("ProjectIsPausing");
						break;
					case PauseStatus.Paused:
						statusText = Strings.Get("ProjectIsPaused");
						color = Color.FromArgb(255, 220, 192, 0);
						break;
					default:
						statusText = Strings.Get("ProjectIsRendering");
						break;
				}
			}
			else if (status == RenderStatus.Complete)
			{
				statusText = Strings.Get("ProjectIsComplete");
				color = Color.FromArgb(255, 0, 140, 0);
			}
			else if (status == RenderStatus.Canceled)
			{
				statusText = Strings.Get("ProjectIsCanceled");
				color = Color.FromArgb(255, 220, 96, 0);
			}
			else
			{
				statusText = Strings.Get("ProjectIsFailed");
				color = Color.FromArgb(255, 220, 0, 0);
			}

			// Status strings contain a $(ProjectName) placeholder, which is filled with the
			// project name or the localized "Unnamed".
			if (renderData.ProjectName == null)
			{
				statusText = statusText.Replace("$(ProjectName)", Strings.Get("Unnamed"));
			}
			else
			{
				statusText = statusText.Replace("$(ProjectName)", renderData.ProjectName);
			}
			StatusBlock.Text = statusText;

			// Color.Multiply scales alpha too, so alpha is set back to 255 to keep the darker
			// background opaque.
			Color c2 = Color.Multiply(color, 0.5f);
			c2.A = 255;
			ProgressBar.Foreground = new SolidColorBrush(color);
			ProgressBar.Background = new SolidColorBrush(c2);
		}

		public void Finish(RenderStatus status)
		{
			isFinished = true;
			PauseButton.IsEnabled = false;
			renderData.Finish(status);
			UpdateStatusText(status);
			Update();
			CancelButton.Content = Strings.Get("_Close");

			if (fileProtection != null)
			{
				fileProtection.End();
				fileProtection = null;
			}

			// A cancelled render always closes the window, whether or not auto-close is checked.
			if (AutoCloseBox.IsChecked == true || status == RenderStatus.Canceled)
			{
				Close();
			}
		}

		public void Start()
		{
			UpdateStatusText(RenderStatus.Rendering);
			Update();
		}

		public void Progress(int percent)
		{
			renderData.RenderProgress(percent);
			// On a pause request, Update runs synchronously so the screen is current, and the
			// paused time is bracketed in renderData by PauseStart and PauseEnd.
			if (pauseStatus != PauseStatus.Running)
			{
				// update screen before pause
				Dispatcher.Invoke(new Action(Update));

				renderData.PauseStart();
				Dispatcher.Invoke(new Action(Pause));
				renderData.PauseEnd();
			}
			else if (DateTime.Now - lastUpdateTime >= updateInterval)
			{
				Dispatcher.BeginInvoke(new Action(Update));
			}
		}
	}
}
