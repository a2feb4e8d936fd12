/*
 * Defines the editor's WPF routed commands as shared static instances so that bindings and key
 * handling can refer to the same command objects. A static constructor creates all eighteen
 * commands, with `Commands` as their owner type, and then attaches a Ctrl-plus-key gesture to
 * twelve of them. The other six (ResetCurve, ResetNode, ShowAll, Maximize, Restore and
 * SetNodeMode) have no keyboard shortcut and can only be invoked from elements that bind them.
 * Because the setters are private, the instances never change once they are created.
 */
using System.Windows.Input;

namespace Draverix.Graide.ColorCurves.Gui
{
	static class Commands
	{
		static Commands()
		{
			// The runtime runs this constructor before the first access to any of these
			// properties, so a binding that reads a command always gets a fully initialised
			// instance, gestures included. The string passed first is the command's name, and the
			// second argument is its owner type.
			GoToEdit = new RoutedCommand("GoToEdit", typeof(Commands));
			ResetCurve = new RoutedCommand("ResetCurve", typeof(Commands));
			ResetNode = new RoutedCommand("ResetNode", typeof(Commands));
			ResetView = new RoutedCommand("ResetView", typeof(Commands));
			ShowAll = new RoutedCommand("ShowAll", typeof(Commands));
			Maximize = new RoutedCommand("Maximize", typeof(Commands));
			Restore = new RoutedCommand("Restore", typeof(Commands));
			Hide = new RoutedCommand("Hide", typeof(Commands));
			PickColor = new RoutedCommand("PickColor", typeof(Commands));
			PickColorRange = new RoutedCommand("PickColorRange", typeof(Commands));
			SetNodeMode = new RoutedCommand("SetNodeMode", typeof(Commands));
			ToggleAxisLock = new RoutedCommand("ToggleAxisLock", typeof(Commands));
			ToggleBypass = new RoutedCommand("ToggleBypass", typeof(Commands));
			ToggleMaximize = new RoutedCommand("ToggleMaximize", typeof(Commands));
			ToggleOverlayCurves = new RoutedCommand("ToggleOverlayCurves", typeof(Commands));
			ToggleSnapping = new RoutedCommand("ToggleSnapping", typeof(Commands));
			ToggleUniformScaling = new RoutedCommand("ToggleUniformScaling", typeof(Commands));
			ToggleUnits = new RoutedCommand("ToggleUnits", typeof(Commands));
			// Each gesture is added once to the command's collection. Two commands sharing one key
			// combination would make the shortcut ambiguous, so a new gesture should use a letter
			// that is not already taken.
			Hide.InputGestures.Add(new KeyGesture(Key.W, ModifierKeys.Control));
			GoToEdit.InputGestures.Add(new KeyGesture(Key.E, ModifierKeys.Control));
			PickColor.InputGestures.Add(new KeyGesture(Key.P, ModifierKeys.Control));
			PickColorRange.InputGestures.Add(new KeyGesture(Key.R, ModifierKeys.Control));
			// Key.D0 is the 0 key on the main keyboard row, so this shortcut is Ctrl+0. The 0 key
			// on the numeric keypad is a different key and does not trigger it.
			ResetView.InputGestures.Add(new KeyGesture(Key.D0, ModifierKeys.Control));
			ToggleAxisLock.InputGestures.Add(new KeyGesture(Key.F, ModifierKeys.Control));
			ToggleBypass.InputGestures.Add(new KeyGesture(Key.B, ModifierKeys.Control));
			ToggleMaximize.InputGestures.Add(new KeyGesture(Key.M, ModifierKeys.Control));
			ToggleOverlayCurves.InputGestures.Add(new KeyGesture(Key.T, ModifierKeys.Control));
			ToggleSnapping.InputGestures.Add(new KeyGesture(Key.Q, ModifierKeys.Control));
			ToggleUniformScaling.InputGestures.Add(new KeyGesture(Key.D, ModifierKeys.Control));
			ToggleUnits.InputGestures.Add(new KeyGesture(Key.U, ModifierKeys.Control));
		}

		public static RoutedCommand GoToEdit { get; private set; }

		public static RoutedCommand ResetCurve { get; private set; }

		public static RoutedCommand ResetNode { get; private set; }

		public static RoutedCommand ResetView { get; private set; }

		public static RoutedCommand ShowAll { get; private set; }

		public static RoutedCommand Maximize { get; private set; }

		public static RoutedCommand Restore { get; private set; }

		public static RoutedCommand Hide { get; private set; }

		public static RoutedCommand PickColor { get; private set; }

		public static RoutedCommand PickColorRange { get; private set; }

		public static RoutedCommand SetNodeMode { get; private set; }

		public static RoutedCommand ToggleAxisLock { get; private set; }

		public static RoutedCommand ToggleBypass { get; private set; }

		public static RoutedCommand ToggleMaximize { get; private set; }

		public static RoutedCommand ToggleOverlayCurves { get; private set; }

		public static RoutedCommand ToggleSnapping { get; private set; }

		public static RoutedCommand ToggleUniformScaling { get; private set; }

		public static RoutedCommand ToggleUnits { get; private set; }
	}
}
