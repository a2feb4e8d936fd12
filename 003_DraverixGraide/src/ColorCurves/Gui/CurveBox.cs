/*
 * Draws one curve of a CurvesManager in a Grid of three layers and turns mouse and command input
 * into manager calls on that curve alone. The CurvesManager and Index setters both call
 * UpdateCurve, which has effect only once both are set, so the two may be set in either order. A
 * left press on the empty plot captures the mouse, OnMouseMove draws the dashed rectangle, and the
 * release passes the nodes inside it to SelectNodes. GetCurveCoordinates maps a point to 0..1
 * curve space and returns null outside the padded plot.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Draverix.Graide.ColorCurves.Gui.Curves;
using Draverix.Graide.Gui;

namespace Draverix.Graide.ColorCurves.Gui
{
    /// <summary>
    /// One cell of the CurvesPanel: the background and the editable path of one curve. It is
    /// shown while its curve is visible, dimmed while it is bypassed, is the source of the Maximize
    /// and Restore commands, and carries out the node and curve commands on its own curves. A drag
    /// from an empty spot of the plot selects the nodes in its rectangle.
    /// </summary>
    class CurveBox : UserControl
    {
        /// <summary>
        /// AddOwner reuses ColorCurvesGui's property rather than registering a new one, and the
        /// constructor binds curvePath to it.
        /// </summary>
        public static readonly DependencyProperty HighlightColorProperty = ColorCurvesGui.HighlightColorProperty.AddOwner(typeof(CurveBox));

        private CurveBackground background = new CurveBackground();
        private CurvePath curvePath = new CurvePath();
        private CurvesManager curvesManager;
        /// <summary>
        /// -1 means no curve yet; UpdateCurve does nothing, Curves is empty and GetCurveCoordinates
        /// returns null until both this and the manager are set.
        /// </summary>
        private int index = -1;
        /// <summary>
        /// Not hit-testable, so the rectangle drawn over the plot takes no mouse input. Its
        /// left/top alignment lets Margin act as its position.
        /// </summary>
        private Rectangle selectionRectangle = new Rectangle { Stroke = Brushes.White, StrokeDashArray = new DoubleCollection { 2, 2 }, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        /// <summary>
        /// Set, in curvePath coordinates, only while a rectangle selection is in progress;
        /// OnLostMouseCapture clears it.
        /// </summary>
        private Point? selectionStart;

        public CurveBox()
        {
            Focusable = true;
            // The extension lines are long rays; nothing of the box reaches into its neighbours.
            ClipToBounds = true;
            // Forwards this box's HighlightColor to curvePath.
            curvePath.SetBinding(CurvePath.HighlightColorProperty, new Binding("HighlightColor") { Source = this });
            // The order of the children sets the z-order: background at the bottom, then the
            // curve, then the selection rectangle on top.
            Grid grid = new Grid();
            grid.Children.Add(background);
            grid.Children.Add(curvePath);
            grid.Children.Add(selectionRectangle);
            Content = grid;

            // Each handler passes Curves, which yields at most this box's one curve, so a command
            // never touches another box's curve.
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy, (s, e) => curvesManager.CopySelectedNodes(Curves), CanExecuteOnSelection));
            // Paste depends only on the manager's CanPaste, not on any selection.
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste, (s, e) => curvesManager.PasteNodes(Curves), (s, e) => e.CanExecute = curvesManager.CanPaste));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Delete, (s, e) => curvesManager.DeleteSelectedNodes(Curves), CanExecuteOnSelection));
            // SelectAll has no CanExecute handler, so the binding reports it as always executable.
            CommandBindings.Add(new CommandBinding(ApplicationCommands.SelectAll, (s, e) => curvesManager.SelectAllNodes(Curves)));
            CommandBindings.Add(new CommandBinding(Commands.ResetCurve, (s, e) => curvesManager.ResetCurves(Curves)));
            CommandBindings.Add(new CommandBinding(Commands.ResetNode, (s, e) => curvesManager.ResetSelectedNodes(Curves), CanExecuteOnSelection));
            // Passes false when every curve is enabled and true otherwise; e.g. an enabled curve
            // gets bypassed, and a bypassed one gets enabled again.
            CommandBindings.Add(new CommandBinding(Commands.ToggleBypass, (s, e) => curvesManager.EnableCurves(Curves, !Curves.All(c => c.IsEnabled))));
            CommandBindings.Add(new CommandBinding(Commands.Hide, Hide_Executed));

            ContextMenu = new ContextMenu();
            // The menu shows its items in the order they are added here.
            AddMenuItem(Commands.Maximize, "MaximizeCurve");
            AddMenuItem(Commands.Restore, "RestoreCurves");
            AddMenuItem(Commands.Hide, "HideCurve");
            AddMenuItem(Commands.ToggleBypass, "BypassCurve");
            AddMenuItem(Commands.ResetCurve, "ResetCurve");
            AddMenuItem(Commands.ResetNode, "ResetNodes");
        }

        private void AddMenuItem(RoutedCommand command, string headerKey)
        {
            // The box is the target, so CurvesPanel sees it as the source of Maximize and Restore.
            MenuItem item = new MenuItem { Command = command, CommandTarget = this };
            // The header is bound by key, not set as text.
            item.SetBinding(MenuItem.HeaderProperty, new StringBinding(headerKey));
            ContextMenu.Items.Add(item);
        }

        private void CanExecuteOnSelection(object sender, CanExecuteRoutedEventArgs e)
        {
            // Shared CanExecute handler of Copy, Delete and ResetNode.
            e.CanExecute = curvesManager.IsAnyNodeSelected(Curves);
        }

        private void Hide_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Only changes the visible state in the manager; when the manager raises
            // CurveVisibilityChanged for this index, UpdateCurve collapses the box.
            foreach (Curve curve in Curves)
                curvesManager.SetCurveVisible(curve.Index, false);
        }

        private void CurvesManager_CurveStateChanged(object sender, CurveEventArgs e)
        {
            // The manager's events are shared by every box, so each box reacts only to its own
            // index.
            if (e.Curve.Index == index)
                UpdateCurve();
        }

        private void UpdateCurve()
        {
            // Lets either setter run first without failing.
            if (curvesManager == null || index < 0)
                return;
            Curve curve = curvesManager.Curves[index];
            background.Curve = curve;
            curvePath.Curve = curve;
            // Collapsed rather than Hidden, so a hidden curve's box takes no space in the layout.
            Visibility = curve.IsVisible ? Visibility.Visible : Visibility.Collapsed;
            // Only the path dims; the background stays fully opaque.
            curvePath.Opacity = curve.IsEnabled ? 1.0 : 0.4;
        }

        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            // Focus inside the box makes it the one that keyboard commands act on.
            if (!IsKeyboardFocusWithin)
                Focus();
            // Focus is taken before the base call, so the press is handled with the box already
            // focused.
            base.OnPreviewMouseDown(e);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // The press reaches this box after curvePath, so e.Handled already shows whether
            // curvePath took it.
            base.OnMouseLeftButtonDown(e);
            // CurvePath handles presses on its nodes, tangents and curve; one on an empty spot of
            // the plot starts a rectangle selection.
            if (e.Handled || e.ClickCount != 1 || GetCurveCoordinates(e.GetPosition(this)) == null || !CaptureMouse())
                return;
            // Stored in curvePath coordinates, the space FindNodes searches on release.
            selectionStart = e.GetPosition(curvePath);
            // Marks the press as used, so parent elements do not act on it too.
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Mouse moves without a selection drag in progress are ignored.
            if (selectionStart == null)
                return;
            // Rect orders its two corners, so a drag up and to the left still has a positive size;
            // e.g. a start of (50, 40) and a current point of (20, 10) give X 20, Y 10 and a size
            // of 30 by 30.
            Rect rect = new Rect(selectionStart.Value, e.GetPosition(curvePath));
            selectionRectangle.Margin = new Thickness(rect.X, rect.Y, 0, 0);
            selectionRectangle.Width = rect.Width;
            selectionRectangle.Height = rect.Height;
            // The rectangle appears only after the first move, so a plain click never shows it.
            selectionRectangle.Visibility = Visibility.Visible;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (selectionStart == null)
                return;
            // The modifiers as CurvePath maps them for a click; a click without a drag selects
            // nothing, so with no modifier it clears the selection.
            Rect rect = new Rect(selectionStart.Value, e.GetPosition(curvePath));
            // Only Shift alone adds; any mix that holds Control toggles, e.g. Ctrl+Shift; anything
            // else, including Alt, replaces.
            ModifierKeys keys = Keyboard.Modifiers;
            SelectMode mode = keys == ModifierKeys.Shift ? SelectMode.Add : keys.HasFlag(ModifierKeys.Control) ? SelectMode.Toggle : SelectMode.Replace;
            // Releasing capture runs OnLostMouseCapture, which sets selectionStart to null, so
            // rect and mode must be computed before this line.
            ReleaseMouseCapture();
            // FindNodes gets the normalised rectangle from above.
            curvesManager.SelectNodes(mode, curvePath.FindNodes(rect.X, rect.Y, rect.Width, rect.Height));
            e.Handled = true;
        }

        /// <summary>
        /// Every loss of capture, including one this box did not ask for, ends the drag without
        /// selecting anything.
        /// </summary>
        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            selectionStart = null;
            selectionRectangle.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The curvePath gets the same manager, so the two layers always act on one manager.
        /// </summary>
        public CurvesManager CurvesManager
        {
            get { return curvesManager; }
            set
            {
                // Unsubscribes from the old manager first, so it no longer calls into this box.
                if (curvesManager != null)
                {
                    curvesManager.CurveVisibilityChanged -= CurvesManager_CurveStateChanged;
                    curvesManager.CurveIsEnabledChanged -= CurvesManager_CurveStateChanged;
                }
                curvesManager = value;
                curvePath.CurvesManager = value;
                if (curvesManager != null)
                {
                    curvesManager.CurveVisibilityChanged += CurvesManager_CurveStateChanged;
                    curvesManager.CurveIsEnabledChanged += CurvesManager_CurveStateChanged;
                }
                // Shows the new manager's curve at once, or does nothing while the index is still
                // -1.
                UpdateCurve();
            }
        }

        public int Index
        {
            get { return index; }
            set
            {
                // Must be -1 or a valid index into the manager's Curves; UpdateCurve indexes it
                // directly.
                index = value;
                UpdateCurve();
            }
        }

        internal MultiColor HighlightColor
        {
            get { return (MultiColor)GetValue(HighlightColorProperty); }
            set { SetValue(HighlightColorProperty, value); }
        }

        /// <summary>
        /// The iterator runs again on each enumeration, so it follows the current manager and
        /// index; it yields no curve or one.
        /// </summary>
        public IEnumerable<Curve> Curves
        {
            get
            {
                if (curvesManager != null && index >= 0)
                    yield return curvesManager.Curves[index];
            }
        }

        public NodeThumb GetNodeThumb(Node node)
        {
            return curvePath.GetNodeThumb(node);
        }

        /// <summary>
        /// The position as coordinates of the curve, or null outside the curve's plot area.
        /// </summary>
        public CurveCoordinates GetCurveCoordinates(Point position)
        {
            if (curvesManager == null || index < 0)
                return null;
            // From here on the position is in curvePath coordinates, to match its Padding and
            // ActualWidth/ActualHeight.
            position = TranslatePoint(position, curvePath);
            Thickness padding = curvePath.Padding;
            double width = curvePath.ActualWidth - padding.Left - padding.Right;
            double height = curvePath.ActualHeight - padding.Top - padding.Bottom;
            // X runs left to right and Y is flipped so that 0 is the bottom. E.g. with ActualWidth
            // 210, ActualHeight 110 and padding 5 on all sides, the plot is 200 by 100, and the
            // point (105, 55) maps to (0.5, 0.5).
            Point relative = new Point((position.X - padding.Left) / width, (curvePath.ActualHeight - padding.Bottom - position.Y) / height);
            // Dividing a double by zero does not throw, so the size is checked after the division;
            // a width or height of zero or less returns null before any NaN could pass.
            if (width <= 0 || height <= 0 || relative.X < 0 || relative.X > 1 || relative.Y < 0 || relative.Y > 1)
                return null;
            return new CurveCoordinates(curvesManager, curvesManager.Curves[index], relative);
        }

        public void InsertNodesAtHighlight()
        {
            curvePath.InsertNodesAtHighlight();
        }
    }
}
