/*
 * A toggle button stands for one curve of a CurvesManager, picked by its Input and Output axes,
 * and shows and changes that curve's visibility. When the DataContext becomes a CurvesManager, the
 * button moves its CurveVisibilityChanged subscription from the old manager to the new one and
 * looks up the matching curve. Changing either axis rebuilds the label and tooltip and repeats
 * that lookup. A click asks the manager to change visibility, and IsChecked is set only from the
 * manager's state. Ctrl or Shift while clicking, or the context menu's second item, shows this
 * curve and hides all others.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using Draverix.Graide.ColorCurves.Gui.Curves;
using System.Windows.Controls.Primitives;
using System.Windows;
using System.Windows.Media;
using Draverix.Graide.Gui;
using System.Windows.Input;

namespace Draverix.Graide.ColorCurves.Gui
{
    class CurveButton : ToggleButton
    {
        /// <summary>
        /// Input and Output both default to Luma, so a new button matches the Luma-to-Luma curve. A
        /// change to either one reruns UpdateContent and UpdateCurve through OnAxisChanged.
        /// </summary>
        public static readonly DependencyProperty InputProperty =
            DependencyProperty.Register(
                "Input",
                typeof(Axis),
                typeof(CurveButton),
                new PropertyMetadata(Axis.Luma, OnAxisChanged));

        public static readonly DependencyProperty OutputProperty =
            DependencyProperty.Register(
                "Output",
                typeof(Axis),
                typeof(CurveButton),
                new PropertyMetadata(Axis.Luma, OnAxisChanged));

        /// <summary>
        /// This text is shown in the tooltip. The show-only menu item gets a StringBinding built
        /// from "Ctrl" followed by this text.
        /// </summary>
        public static readonly DependencyProperty InputGestureTextProperty =
            DependencyProperty.Register(
                "InputGestureText",
                typeof(string),
                typeof(CurveButton),
                new PropertyMetadata(null, OnInputGestureTextChanged));

        /// <summary>
        /// This is the manager curve whose axes match Input and Output. It stays null until a
        /// CurvesManager DataContext supplies a match, and while it is null, clicks and visibility
        /// events do nothing.
        /// </summary>
        private Curve curve;

        public CurveButton()
        {
            DataContextChanged += new DependencyPropertyChangedEventHandler(OnDataContextChanged);
            // Dependency property callbacks run only when a value changes from its default, so the
            // label and tooltip for the default Luma axes must be built here.
            UpdateContent();

            // Item order matters, because OnInputGestureTextChanged reaches the show-only item by
            // index 1.
            ContextMenu contextMenu = new ContextMenu();

            MenuItem showAll = new MenuItem()
            {
                Command = Commands.ShowAll,
                InputGestureText = "0"
            };
            showAll.SetBinding(MenuItem.HeaderProperty, new StringBinding("ShowAllCurves"));
            contextMenu.Items.Add(showAll);

            MenuItem showOne = new MenuItem();
            showOne.SetBinding(MenuItem.HeaderProperty, new StringBinding("ShowOnlyThisCurve"));
            showOne.Click += new RoutedEventHandler(ShowOnlyThisCurve_Click);
            contextMenu.Items.Add(showOne);

            ContextMenu = contextMenu;
        }

        /// <summary>
        /// Makes this curve visible first, then hides every other curve in the manager, comparing
        /// by Index. Toggle(true) also calls this with null arguments, which are not used.
        /// </summary>
        void ShowOnlyThisCurve_Click(object sender, RoutedEventArgs e)
        {
            CurvesManager manager = DataContext as CurvesManager;
            if (manager != null && curve != null)
            {
                manager.SetCurveVisible(curve.Index, true);
                foreach (Curve c in manager.Curves)
                {
                    if (c.Index != curve.Index)
                        manager.SetCurveVisible(c.Index, false);
                }
            }
        }

        private void CurvesManager_CurveVisibilityChanged(object sender, CurveEventArgs e)
        {
            // Only changes to this button's own curve update its checked state; a button whose
            // axes match no curve has none.
            if (curve != null && e.Curve.Index == curve.Index)
                UpdateIsChecked();
        }

        private static void OnAxisChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CurveButton button = (CurveButton)d;
            button.UpdateContent();
            button.UpdateCurve();
        }

        private static void OnInputGestureTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CurveButton button = (CurveButton)d;
            button.UpdateToolTip();
            // Relies on the constructor's menu still being in place, with the show-only item
            // second.
            MenuItem showOneCurveOnly = (MenuItem)button.ContextMenu.Items[1];
            showOneCurveOnly.SetBinding(MenuItem.InputGestureTextProperty, new StringBinding("Ctrl" + (e.NewValue as string)));
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribing from the old manager keeps a rebound button from reacting to events of
            // a manager it no longer shows.
            CurvesManager oldValue = e.OldValue as CurvesManager;
            if (oldValue != null)
                oldValue.CurveVisibilityChanged -= CurvesManager_CurveVisibilityChanged;

            CurvesManager newValue = e.NewValue as CurvesManager;
            if (newValue != null)
                newValue.CurveVisibilityChanged += CurvesManager_CurveVisibilityChanged;

            UpdateCurve();
        }

        /// <summary>
        /// Reuses and clears the existing StackPanel, so repeated axis changes replace the label
        /// instead of adding to it. When the axes differ, it shows input text, an arrow and output
        /// text. For example, Hue to Saturation uses the keys "AxisShortHue" and
        /// "AxisShortSaturation", taken from the enum names.
        /// </summary>
        private void UpdateContent()
        {
            StackPanel panel = Content as StackPanel;
            if (panel == null)
            {
                panel = new StackPanel();
                panel.Orientation = Orientation.Horizontal;
                panel.Margin = new Thickness(2, 0, 2, 0);
                Content = panel;
            }
            else
                panel.Children.Clear();

            TextBlock text = new TextBlock();
            text.SetBinding(TextBlock.TextProperty, new StringBinding("AxisShort" + Input));

            panel.Children.Add(text);

            if (Output != Input)
            {
                Image arrow = new Image();
                // The arrow takes the same 2-unit side margins as the panel.
                arrow.Margin = panel.Margin;
                arrow.Width = 6;
                arrow.Height = arrow.Width;
                arrow.Stretch = Stretch.Uniform;
                arrow.VerticalAlignment = VerticalAlignment.Center;
                arrow.SetResourceReference(Image.SourceProperty, "ArrowRight");
                panel.Children.Add(arrow);

                text = new TextBlock();
                text.SetBinding(TextBlock.TextProperty, new StringBinding("AxisShort" + Output));
                panel.Children.Add(text);
            }

            UpdateToolTip();
        }

        /// <summary>
        /// The header key is "Curve" plus one axis name, or plus both names when they differ, e.g.
        /// "CurveLuma" or "CurveLumaHue". A new tooltip is created each time, carrying the current
        /// InputGestureText.
        /// </summary>
        private void UpdateToolTip()
        {
            string header;
            if (Input == Output)
                header = "Curve" + Input;
            else
                header = "Curve" + Input + Output;
            HeaderedToolTip tooltip = new HeaderedToolTip() { InputGestureText = InputGestureText };
            tooltip.SetBinding(HeaderedToolTip.HeaderProperty, new StringBinding(header));
            ToolTip = tooltip;
        }

        private void UpdateCurve()
        {
            CurvesManager manager = DataContext as CurvesManager;
            if (manager == null)
                return;

            // If no curve has both axes, curve becomes null and IsChecked keeps its last value.
            curve = manager.Curves.FirstOrDefault(c => c.InputAxis == Input && c.OutputAxis == Output);
            UpdateIsChecked();
        }

        private void UpdateIsChecked()
        {
            if (curve != null)
                IsChecked = curve.IsVisible;
        }

        /// <summary>
        /// Base OnToggle is not called, so a click never flips IsChecked by itself. Ctrl or Shift
        /// makes the click exclusive.
        /// </summary>
        protected override void OnToggle()
        {
            Toggle((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0);
        }

        public void Toggle(bool exclusive)
        {
            if (exclusive)
            {
                ShowOnlyThisCurve_Click(null, null);
                return;
            }

            CurvesManager manager = DataContext as CurvesManager;
            if (manager != null && curve != null)
            {
                // IsChecked still holds the state from before the click. An unchecked button asks
                // for its curve to be shown, while a checked or indeterminate one asks for it to
                // be hidden. IsChecked then changes only when CurveVisibilityChanged reports this
                // curve.
                manager.SetCurveVisible(curve.Index, object.Equals(IsChecked, false));
            }
        }

        public Curve Curve { get { return curve; } }

        public Axis Input
        {
            get { return (Axis)GetValue(InputProperty); }
            set { SetValue(InputProperty, value); }
        }

        public Axis Output
        {
            get { return (Axis)GetValue(OutputProperty); }
            set { SetValue(OutputProperty, value); }
        }

        public string InputGestureText
        {
            get { return (string)GetValue(InputGestureTextProperty); }
            set { SetValue(InputGestureTextProperty, value); }
        }
    }
}
