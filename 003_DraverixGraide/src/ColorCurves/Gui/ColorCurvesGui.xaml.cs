/*
 * Hosts the color-curves editor panel for an effect handed in as a COM pointer, wiring one
 * CurvesManager (the DataContext) and a NodeEditorModel to the curve boxes, mode buttons and
 * coordinates bar. Keyboard input is routed in layers: digit keys toggle curve buttons, Escape and
 * Enter are handled here, and any other key goes to the node editor. Two mutually exclusive
 * picking modes share one ColorPicker, whose events set HighlightColor and then insert nodes on
 * all visible curves inside a single undo step. Registration state drives the status label and
 * enables or disables the editing areas, and it is refreshed whenever an opened dialog raises its
 * update event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

using Draverix.Graide.ColorCurves.Gui.Curves;
using Draverix.Graide.Gui;


namespace Draverix.Graide.ColorCurves.Gui
{
	public partial class ColorCurvesGui: ContentControl, IGuiVisual, IShortcutListener, INotifyPropertyChanged
	{
		public ColorCurvesGui(): base()
		{
			InitializeComponent();
		}


		/// <summary>
		/// The pointer is an IUnknown for the effect and is turned into the effect interface. All
		/// later calls to the effect, picker and manager go through the objects created here.
		/// </summary>
		public ColorCurvesGui(IntPtr parameter): this()
		{
			colorCurvesEffect = (IColorCurvesEffect)Marshal.GetObjectForIUnknown(parameter);
			curvesManager = new CurvesManager(colorCurvesEffect);
			DataContext = curvesManager;
			NodeEditorModel = new NodeEditorModel(curvesManager);
			CoordinatesBar.DataContext = NodeEditorModel;

			colorPicker = new ColorPicker(colorCurvesEffect);
			colorPicker.Cancel += ColorPicker_Cancel;
			colorPicker.ColorChanged += ColorPicker_ColorChanged;
			colorPicker.ColorPicked += ColorPicker_ColorPicked;

			// The cursors go into the shared GraideGui resources, so the "AddCursor" key check
			// makes later instances skip loading them again.
			if(!GraideGui.Resources.Contains("AddCursor"))
			{
				GraideGui.LoadCursor("AddCursor", new Uri("/Draverix.Graide.ColorCurves.Gui;component/Resources/Add.cur", UriKind.Relative));
				GraideGui.LoadCursor("DeleteCursor", new Uri("/Draverix.Graide.ColorCurves.Gui;component/Resources/Delete.cur", UriKind.Relative));
				GraideGui.LoadCursor("PickColor", new Uri("/Draverix.Graide.ColorCurves.Gui;component/Resources/PickColor.cur", UriKind.Relative));
			}
			colorPicker.PickCursor = GraideGui.Resources["PickColor"] as Cursor;

			if(colorCurvesEffect.GetMode() == ColorCurvesMode.Rgb)
			{
				LumaRGBButton.IsChecked = true;
			}
			else
			{
				HSLumaButton.IsChecked = true;
			}
			// This runs after the effect is available, because UpdateTrialBlock casts the same
			// effect object to IRegistration.
			UpdateTrialBlock();

			// Each of these characters is routed back through ProcessShortcut, which replays it as
			// a KeyDown on the focused element.
			GraideGui.AddGlobalShortcutHandler('0', this);
			GraideGui.AddGlobalShortcutHandler('A', this);
			GraideGui.AddGlobalShortcutHandler('B', this);
			GraideGui.AddGlobalShortcutHandler('D', this);
			GraideGui.AddGlobalShortcutHandler('E', this);
			GraideGui.AddGlobalShortcutHandler('F', this);
			GraideGui.AddGlobalShortcutHandler('M', this);
			GraideGui.AddGlobalShortcutHandler('P', this);
			GraideGui.AddGlobalShortcutHandler('Q', this);
			GraideGui.AddGlobalShortcutHandler('R', this);
			GraideGui.AddGlobalShortcutHandler('T', this);
			GraideGui.AddGlobalShortcutHandler('U', this);
			GraideGui.AddGlobalShortcutHandler('W', this);
			GraideGui.AddGlobalShortcutHandler('Y', this);
			GraideGui.AddGlobalShortcutHandler('Z', this);
		}


		/// <summary>
		/// Walks the tree under CurveButtons depth first with an explicit stack and returns the
		/// index-th visible CurveButton in layout order, or null if there are fewer. Children are
		/// pushed in reverse so the first child is popped first. A collapsed or hidden element is
		/// skipped together with its whole subtree, so hidden buttons are never counted. For
		/// example, with visible buttons A, B, C, an index of 1 decrements once at A and returns B.
		/// </summary>
		private CurveButton GetCurveButton(int index)
		{
			var stack = new List<UIElement>();
			stack.Add(CurveButtons);
			while(stack.Count > 0)
			{
				var element = stack[stack.Count - 1];
				stack.RemoveAt(stack.Count - 1);

				if(element.Visibility != Visibility.Visible)
				{
					continue;
				}

				var button = element as CurveButton;
				if(button != null)
				{
					if(index == 0)
					{
						return button;
					}
					index--;
					continue;
				}

				var panel = element as Panel;
				if(panel != null)
				{
					for(int i = panel.Children.Count - 1; i >= 0; i--)
					{
						stack.Add(panel.Children[i]);
					}
					continue;
				}

				var content = element as ContentControl;
				if(content != null)
				{
					stack.Add(content.Content as UIElement);
				}
			}

			return null;
		}


		private void HandleToggleCurveKey(Key key, bool exclusive)
		{
			// Key.D1 through Key.D9 are consecutive enum values, so D1 gives 0 and D9 gives 8.
			int index = key - Key.D1;
			GetCurveButton(index)?.Toggle(exclusive);
		}


		private void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}


		private void OpenDialog(Window window)
		{
			var helper = new WindowInteropHelper(window);
			helper.Owner = Win32.GetTopLevelParent(((HwndSource)PresentationSource.FromVisual(this)).Handle);
			window.AddHandler(UnlockWindow.UpdateRegistrationEvent, new RoutedEventHandler(UnlockWindow_UpdateRegistration));
			window.ShowDialog();
			window.RemoveHandler(UnlockWindow.UpdateRegistrationEvent, new RoutedEventHandler(UnlockWindow_UpdateRegistration));
			this.Focus();
		}


		private void UpdateTrialBlock()
		{
			// One 256-character buffer is reused for the version string and then for the
			// registered name.
			var registration = (IRegistration)colorCurvesEffect;

			var sb = new System.Text.StringBuilder(256);
			registration.GetVersionString(sb, sb.Capacity);
			// A version ending in "beta" shows "beta" whatever the registration state. Otherwise a
			// zero result from GetRegisteredName is treated as unregistered and shows "Trial".
			if(sb.ToString().EndsWith("beta", StringComparison.Ordinal))
			{
				TrialBlock.Text = "beta";
				TrialBlock.Visibility = Visibility.Visible;
			}
			else if(registration.GetRegisteredName(sb, sb.Capacity) == 0)
			{
				TrialBlock.Text = "Trial";
				TrialBlock.Visibility = Visibility.Visible;
			}
			else
			{
				TrialBlock.Visibility = Visibility.Collapsed;
			}

			// Once expired, every editing area is disabled. Only the label above and the remaining
			// controls stay usable.
			bool isEnabled = !registration.IsExpired();
			ModeBar.IsEnabled = isEnabled;
			CoordinatesBar.IsEnabled = isEnabled;
			this.CurvesPanel.IsEnabled = isEnabled;
			CurveButtons.IsEnabled = isEnabled;
			OptionButtons.IsEnabled = isEnabled;
		}


		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);

			switch(e.Key)
			{
				// Clearing both properties cancels any active pick through their setters.
				case Key.Escape:
				{
					IsPickingColor = false;
					IsPickingRange = false;
					e.Handled = true;
					break;
				}
				case Key.Enter:
				{
					StrengthKnob.Focus();
					e.Handled = true;
					break;
				}
				case Key.D1:
				case Key.D2:
				case Key.D3:
				case Key.D4:
				case Key.D5:
				case Key.D6:
				case Key.D7:
				case Key.D8:
				case Key.D9:
				{
					// Only Ctrl alone makes the toggle exclusive. A plain digit arrives through
					// OnTextInput and toggles without exclusivity.
					if(Keyboard.Modifiers == ModifierKeys.Control)
					{
						int index = e.Key - Key.D1;
						GetCurveButton(index)?.Toggle(true);
						e.Handled = true;
					}
					break;
				}
			}

			// Keys not consumed above, or by the base handler, fall through to the node editor.
			if(!e.Handled)
			{
				this.NodeEditorModel.ProcessKeyDown(e);
			}
		}


		/// <summary>
		/// This is the preview handler, so it runs before child elements see the move and the
		/// readout updates even over controls that handle the mouse. Outside the panel, or when no
		/// visible box maps the point, coordinates stays null and the grid is cleared.
		/// </summary>
		protected override void OnPreviewMouseMove(MouseEventArgs e)
		{
			CurveCoordinates coordinates = null;

			var position = e.GetPosition(this.CurvesPanel);
			var size = this.CurvesPanel.RenderSize;
			if((position.X >= 0.0) && (position.X < size.Width) && (position.Y >= 0.0) && (position.Y < size.Height))
			{
				// The first visible box that returns coordinates wins, which matters when overlaid
				// boxes share the same area.
				foreach(CurveBox child in this.CurvesPanel.Children)
				{
					if(child.IsVisible)
					{
						coordinates = child.GetCurveCoordinates(e.GetPosition(child));
						if(coordinates != null)
						{
							break;
						}
					}
				}
			}

			CoordinatesGrid.DataContext = coordinates;

			base.OnPreviewMouseMove(e);
		}


		protected override void OnTextInput(TextCompositionEventArgs e)
		{
			base.OnTextInput(e);

			if(e.Handled)
			{
				return;
			}

			// Text input carries the typed character, so '1' maps to button 0 and '9' to button 8.
			if((e.Text.Length == 1) && (e.Text[0] >= '1') && (e.Text[0] <= '9'))
			{
				int index = e.Text[0] - '1';
				GetCurveButton(index)?.Toggle(false);
				e.Handled = true;
			}
			else if(e.Text == "0")
			{
				foreach(Curve curve in curvesManager.Curves)
				{
					curvesManager.SetCurveVisible(curve.Index, true);
				}
			}
		}


		private void ColorCurvesGui_Loaded(object sender, RoutedEventArgs e)
		{
			var registration = (IRegistration)colorCurvesEffect;
			if((registration != null) && registration.IsExpired())
			{
				OpenDialog(new TrialExpiredWindow(registration, Strings.Get("ColorCurvesPurchaseLink")));
			}
			this.Focus();
		}


		/// <summary>
		/// The backing fields are cleared directly instead of through the property setters, because
		/// those setters would call CancelPicking again.
		/// </summary>
		private void ColorPicker_Cancel(object sender, EventArgs e)
		{
			HighlightColor = null;
			if(isPickingColor)
			{
				isPickingColor = false;
				OnPropertyChanged("IsPickingColor");
			}
			if(isPickingRange)
			{
				isPickingRange = false;
				OnPropertyChanged("IsPickingRange");
			}
		}


		/// <summary>
		/// Live preview while hovering: a single pick highlights the average color, and a range
		/// pick also carries the min and max values.
		/// </summary>
		private void ColorPicker_ColorChanged(object sender, ColorPickEventArgs e)
		{
			if(PickColorButton.IsChecked == true)
			{
				HighlightColor = new MultiColor(e.AverageValues);
			}
			else if(PickColorRangeButton.IsChecked == true)
			{
				HighlightColor = new MultiColor(e.AverageValues, e.MinValues, e.MaxValues);
			}
		}


		/// <summary>
		/// The highlight must be set before InsertNodesAtHighlight, which places nodes from it.
		/// Wrapping the loop in Begin/EndUndoStep makes the inserts on all visible curves undo as
		/// one step.
		/// </summary>
		private void ColorPicker_ColorPicked(object sender, ColorPickEventArgs e)
		{
			if(isPickingColor)
			{
				HighlightColor = new MultiColor(e.AverageValues);
			}
			else if(isPickingRange)
			{
				HighlightColor = new MultiColor(e.AverageValues, e.MinValues, e.MaxValues);
			}

			curvesManager.BeginUndoStep();
			foreach(CurveBox child in this.CurvesPanel.Children)
			{
				if(child.Visibility == Visibility.Visible)
				{
					child.InsertNodesAtHighlight();
				}
			}
			curvesManager.EndUndoStep();

			// After the nodes are placed, the highlight is cleared and whichever picking mode was
			// active ends.
			HighlightColor = null;

			if(isPickingColor)
			{
				isPickingColor = false;
				OnPropertyChanged("IsPickingColor");
			}
			if(isPickingRange)
			{
				isPickingRange = false;
				OnPropertyChanged("IsPickingRange");
			}
		}


		private void ContentControl_GotFocus(object sender, RoutedEventArgs e)
		{
			// Any focus change inside the control resets FocusedNode: it becomes the node of a
			// focused thumb, or null for any other element.
			curvesManager.FocusedNode = (e.OriginalSource as NodeThumb)?.Node;
			curvesManager.SaveOptions();
		}


		private void ContentControl_LostFocus(object sender, RoutedEventArgs e)
		{
			var source = e.OriginalSource as NodeThumb;
			// Only clears FocusedNode when the thumb losing focus belongs to the tracked node, so
			// a focus move to another thumb is not undone.
			if((source != null) && Object.Equals(source.Node, curvesManager.FocusedNode))
			{
				curvesManager.FocusedNode = null;
			}
		}


		private void manualWindow_Closed(object sender, EventArgs e)
		{
			manualWindow = null;
		}


		private void Mode_Checked(object sender, RoutedEventArgs e)
		{
			// Shared by both radio buttons, so the mode is read from HSLumaButton rather than from
			// the sender.
			curvesManager.Mode = (HSLumaButton.IsChecked == true) ? Curves.CurvesMode.HSLuma : Curves.CurvesMode.LumaRGB;
		}


		private void HelpButton_Click(object sender, RoutedEventArgs e)
		{
			ShowHelp(null);
		}


		private void HelpButton_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
		{
			// Deferred to Background priority so context help runs after the current mouse event
			// has finished.
			Dispatcher.BeginInvoke(new Action<Visual>(GraideGui.VegasContextHelp), DispatcherPriority.Background, this);
			e.Handled = true;
		}


		private void SettingsButton_Click(object sender, RoutedEventArgs e)
		{
			OpenDialog(new SettingsWindow((IRegistration)colorCurvesEffect, "ColorCurvesPurchaseLink"));
		}


		private void UnlockWindow_UpdateRegistration(object sender, RoutedEventArgs e)
		{
			UpdateTrialBlock();
		}


		private void CanExecuteAlways(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = true;
		}


		private void Undo_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = curvesManager.CanUndo;
		}


		private void Undo_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			curvesManager.Undo();
		}


		private void Redo_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = curvesManager.CanRedo;
		}


		private void Redo_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			curvesManager.Redo();
		}


		private void GoToEdit_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			// The first invocation moves focus into the coordinates bar. A second one, while focus
			// is already there, jumps to the thumb of the first selected node in the first curve
			// box that displays it.
			if(!CoordinatesBar.IsKeyboardFocusWithin)
			{
				CoordinatesBar.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
			}
			else
			{
				var node = curvesManager.GetSelectedNodes().FirstOrDefault();
				if(node != null)
				{
					foreach(CurveBox child in this.CurvesPanel.Children)
					{
						NodeThumb thumb = child.GetNodeThumb(node);
						if(thumb != null)
						{
							thumb.Focus();
							break;
						}
					}
				}
			}
			e.Handled = true;
		}


		private void GoToEdit_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = this.NodeEditorModel.IsEditorEnabled;
		}


		private void PickColor_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			IsPickingColor = !IsPickingColor;
		}


		private void PickColorRange_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			IsPickingRange = !IsPickingRange;
		}


		private void ShowAll_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			foreach(Curve curve in curvesManager.Curves)
			{
				curvesManager.SetCurveVisible(curve.Index, true);
			}
		}


		private void ToggleAxisLock_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			curvesManager.IsAxisLocked = !curvesManager.IsAxisLocked;
		}


		private void ToggleOverlayCurves_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			curvesManager.IsOverlayCurves = !curvesManager.IsOverlayCurves;
		}


		private void ToggleSnapping_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			curvesManager.IsSnappingEnabled = !curvesManager.IsSnappingEnabled;
		}


		private void ToggleUniformScaling_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			curvesManager.IsUniformScaling = !curvesManager.IsUniformScaling;
		}


		private void ToggleUnits_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			curvesManager.Is8BitUnits = !curvesManager.Is8BitUnits;
		}


		/// <summary>
		/// Focus is taken so that keyboard handling in OnKeyDown works as soon as the GUI is
		/// hosted.
		/// </summary>
		public void OnGuiCreated(HwndSource hwndSource)
		{
			this.Focus();
		}


		public void Reset()
		{
			curvesManager.UpdateFromEffect();
			if(colorCurvesEffect.GetMode() == ColorCurvesMode.Rgb)
			{
				LumaRGBButton.IsChecked = true;
			}
			else
			{
				HSLumaButton.IsChecked = true;
			}

			// Setting the context to null and back forces every binding to re-read the manager
			// after UpdateFromEffect reloaded it.
			this.DataContext = null;
			this.DataContext = curvesManager;
		}


		public void ShowHelp(string uid)
		{
			// The manual window is static, so instances share it. A visible window is reused and
			// scrolled to the anchor, and otherwise a new one is opened from files beside this
			// assembly.
			if((manualWindow != null) && manualWindow.IsVisible)
			{
				manualWindow.Show();
				manualWindow.Activate();
				manualWindow.ShowAnchor(uid);
			}
			else
			{
				string basePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Draverix.Graide.ColorCurves.Manual_");
				manualWindow = GraideGui.ShowManual(basePath, uid);
				if(manualWindow == null)
				{
					MessageBox.Show(Strings.Get("CannotOpenHelp"), Strings.Get("Error"), MessageBoxButton.OK, MessageBoxImage.Warning);
				}
			}
		}


		public bool ProcessShortcut(char key)
		{
			// The character is converted to a Key through KeyConverter and raised as a KeyDown on
			// the focused element. Shortcuts then go through the same OnKeyDown path as real key
			// presses.
			var keyArgs = new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(this), 0, (Key)new KeyConverter().ConvertFromInvariantString(key.ToString()));
			keyArgs.RoutedEvent = Keyboard.KeyDownEvent;
			Keyboard.FocusedElement.RaiseEvent(keyArgs);
			return true;
		}


		internal MultiColor HighlightColor
		{
			get { return (MultiColor)GetValue(HighlightColorProperty); }
			set { SetValue(HighlightColorProperty, value); }
		}


		public static readonly DependencyProperty HighlightColorProperty = DependencyProperty.Register("HighlightColor", typeof(MultiColor), typeof(ColorCurvesGui));


		internal NodeEditorModel NodeEditorModel { get; private set; }
		/// <summary>
		/// Loaded lazily once per process. Merging the shared GraideGui resources lets the curve
		/// styles resolve resources defined there.
		/// </summary>
		public static ResourceDictionary CurvesResources
		{
			get
			{
				if(resources == null)
				{
					resources = (ResourceDictionary)Application.LoadComponent(new Uri("Draverix.Graide.ColorCurves.Gui;component/Draverix/Graide/ColorCurves/Gui/Resources.xaml", UriKind.Relative));
					resources.MergedDictionaries.Add(GraideGui.Resources);
				}
				return resources;
			}
		}
		/// <summary>
		/// Color and range picking exclude each other. Switching from one to the other only flips
		/// the flags, because the picker is already running. StartPicking is called only when
		/// neither mode was active, and turning a mode off cancels the picker.
		/// </summary>
		public bool IsPickingColor
		{
			get { return isPickingColor; }
			set
			{
				if(value != isPickingColor)
				{
					if(value == true)
					{
						if(isPickingRange)
						{
							isPickingRange = false;
							OnPropertyChanged("IsPickingRange");
						}
						else
						{
							colorPicker.StartPicking(this);
						}
					}
					else
					{
						colorPicker.CancelPicking();
					}

					isPickingColor = value;
					OnPropertyChanged("IsPickingColor");
				}
			}
		}
		public bool IsPickingRange
		{
			get { return isPickingRange; }
			set
			{
				if(value != isPickingRange)
				{
					if(value == true)
					{
						if(isPickingColor)
						{
							isPickingColor = false;
							OnPropertyChanged("IsPickingColor");
						}
						else
						{
							colorPicker.StartPicking(this);
						}
					}
					else
					{
						colorPicker.CancelPicking();
					}

					isPickingRange = value;
					OnPropertyChanged("IsPickingRange");
				}
			}
		}


		public event PropertyChangedEventHandler PropertyChanged;


		private IColorCurvesEffect colorCurvesEffect;
		private CurvesManager curvesManager;
		private ColorPicker colorPicker;
		private bool isPickingColor;
		private bool isPickingRange;


		private static ResourceDictionary resources = null;


		/// <summary>
		/// Cleared by manualWindow_Closed, so a null here means ShowHelp must open a new window.
		/// </summary>
		private static ManualWindow manualWindow = null;
	}
}
