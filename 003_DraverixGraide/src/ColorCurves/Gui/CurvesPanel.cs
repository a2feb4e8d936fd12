/*
 * A panel holds one CurveBox for each of twelve axis pairs that the manager has a curve for, lays
 * the visible boxes out in a grid, and handles maximize and restore commands. The boxes are
 * created once, the first time the DataContext is a CurvesManager and a ColorCurvesGui ancestor
 * exists. Maximizing saves every curve's visibility in restoreState and shows only the chosen
 * box's curves. Restoring writes the saved values back and clears restoreState, and that field
 * also decides which way ToggleMaximize goes. Measure and arrange pick the most nearly square
 * cells and fill them row by row in child order.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Draverix.Graide.ColorCurves.Gui;
using Draverix.Graide.ColorCurves.Gui.Curves;
using System.Windows.Data;
using Draverix.Graide.Gui;

namespace Draverix.Graide.ColorCurves.Gui
{
    class CurvesPanel : Panel
    {
        /// <summary>
        /// Holds each curve's visibility by curve index, as saved by MaximizeBox. A non-null value
        /// means a maximize can be undone.
        /// </summary>
        private bool[] restoreState;

        public CurvesPanel()
        {
            // The commands are routed from the boxes, so e.Source tells Maximize and Restore which
            // box issued them.
            CommandBindings.Add(new CommandBinding(Commands.Maximize, Maximize_Executed, Maximize_CanExecute));
            CommandBindings.Add(new CommandBinding(Commands.Restore, Restore_Executed, Restore_CanExecute));
            CommandBindings.Add(new CommandBinding(Commands.ToggleMaximize, ToggleMaximize_Executed, ToggleMaximized_CanExecute));
            DataContextChanged += new DependencyPropertyChangedEventHandler(CurvesPanel_DataContextChanged);
        }

        void CurvesPanel_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // This guard keeps later DataContext changes from adding a second set of boxes. If the
            // first change finds no manager or no ColorCurvesGui ancestor, a later change can
            // still build them.
            if (Children.Count == 0)
            {
                CurvesManager curvesManager = DataContext as CurvesManager;
                ColorCurvesGui colorCurvesGui = GraideGui.FindLogicalAncestor<ColorCurvesGui>(this);
                if (curvesManager != null && colorCurvesGui != null)
                {
                    // The order of these calls is the child order, which is also the order in
                    // which visible boxes fill the grid, row by row.
                    CreateCurveBox(curvesManager, colorCurvesGui, Axis.Luma);
                    CreateCurveBox(curvesManager, colorCurvesGui, Axis.Red);
                    CreateCurveBox(curvesManager, colorCurvesGui, Axis.Green);
                    CreateCurveBox(curvesManager, colorCurvesGui, Axis.Blue);
                    CreateCurveBox(curvesManager, colorCurvesGui, Axis.Luma, Axis.Hue);
                    CreateCurveBox(curvesManager, colorCurvesGui, Axis.Luma, Axis.Saturation);
                    CreateCurveBox(curvesManager, colorCurvesGui, Axis.Hue);
                    CreateCurveBox(curvesManager, colorCurvesGui, Axis.Hue, Axis.Luma);
                    CreateCurveBox(curvesManager, colorCurvesGui, Axis.Hue, Axis.Saturation);
                    CreateCurveBox(curvesManager, colorCurvesGui, Axis.Saturation);
                    CreateCurveBox(curvesManager, colorCurvesGui, Axis.Saturation, Axis.Luma);
                    CreateCurveBox(curvesManager, colorCurvesGui, Axis.Saturation, Axis.Hue);
                }
            }
        }

        private void CreateCurveBox(
            CurvesManager curvesManager,
            ColorCurvesGui colorCurvesGui,
            Axis inputAxis)
        {
            CreateCurveBox(curvesManager, colorCurvesGui, inputAxis, inputAxis);
        }

        /// <summary>
        /// Takes the first curve with these axes. If the manager has none, no box is added for that
        /// pair.
        /// </summary>
        private void CreateCurveBox(
            CurvesManager curvesManager,
            ColorCurvesGui colorCurvesGui,
            Axis inputAxis,
            Axis outputAxis)
        {
            for (int i = 0; i < curvesManager.Curves.Length; i++)
            {
                if (curvesManager.Curves[i].InputAxis == inputAxis && curvesManager.Curves[i].OutputAxis == outputAxis)
                {
                    CreateCurveBox(curvesManager, colorCurvesGui, i);
                    break;
                }
            }
        }

        private void CreateCurveBox(
            CurvesManager curvesManager,
            ColorCurvesGui colorCurvesGui,
            int curveIndex)
        {
            CurveBox box = new CurveBox
            {
                CurvesManager = curvesManager,
                Index = curveIndex
            };
            // Every box's HighlightColor follows the HighlightColor property of the
            // ColorCurvesGui.
            box.SetBinding(
                CurveBox.HighlightColorProperty,
                new Binding("HighlightColor") { Source = colorCurvesGui });
            Children.Add(box);
        }

        CurveBox GetFirstVisibleChild()
        {
            foreach (object obj in Children)
            {
                CurveBox box = obj as CurveBox;
                if (box != null && box.Visibility == Visibility.Visible)
                    return box;
            }

            return null;
        }

        /// <summary>
        /// Returns the box that contains keyboard focus, or null. ToggleMaximize and SendCommand
        /// act on this box.
        /// </summary>
        private CurveBox GetFocusedChild()
        {
            foreach (object o in Children)
            {
                CurveBox box = o as CurveBox;
                if (box != null)
                {
                    if (box.IsKeyboardFocusWithin)
                        return box;
                }
            }

            return null;
        }

        private bool CanRestoreBoxes()
        {
            return restoreState != null;
        }

        /// <summary>
        /// A box can be maximized only while some other child is visible, because with one visible
        /// box there is nothing left to hide.
        /// </summary>
        private bool CanMaximizeBox(CurveBox box)
        {
            if (box == null)
                return false;

            foreach (CurveBox b in Children)
            {
                if (b != box && b.IsVisible)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Saves visibility for all CurveCount curves, then shows only the curves whose Index
        /// appears in the box's Curves and hides the rest.
        /// </summary>
        private void MaximizeBox(CurveBox box)
        {
            CurvesManager manager = DataContext as CurvesManager;
            if (box != null && manager != null)
            {
                restoreState = new bool[CurvesManager.CurveCount];
                for (int i = 0; i < restoreState.Length; i++)
                {
                    restoreState[i] = manager.Curves[i].IsVisible;
                    manager.SetCurveVisible(i, box.Curves.Any(c => c.Index == i));
                }
            }
        }

        /// <summary>
        /// Expects restoreState to be non-null. Both command paths that call it check this first.
        /// </summary>
        private void RestoreBoxes()
        {
            CurvesManager manager = DataContext as CurvesManager;
            if (manager != null)
            {
                for (int i = 0; i < restoreState.Length; i++)
                    manager.SetCurveVisible(i, restoreState[i]);

                restoreState = null;
            }
        }

        private void Maximize_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = CanMaximizeBox(e.Source as CurveBox);
        }

        private void Maximize_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            MaximizeBox(e.Source as CurveBox);
        }

        private void Restore_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Unlike ToggleMaximize, Restore is offered only when the command comes from a
            // CurveBox.
            e.CanExecute = e.Source is CurveBox && restoreState != null;
        }

        private void Restore_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            RestoreBoxes();
            e.Handled = true;
        }

        private void ToggleMaximized_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            CurveBox focusedBox = GetFocusedChild();
            e.CanExecute = CanMaximizeBox(focusedBox) || CanRestoreBoxes();
        }

        /// <summary>
        /// While a maximize is saved, this restores. Otherwise it maximizes the focused box, which
        /// does nothing when no box has focus.
        /// </summary>
        private void ToggleMaximize_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (CanRestoreBoxes())
                RestoreBoxes();
            else
                MaximizeBox(GetFocusedChild());
        }

        /// <summary>
        /// Measures how far a cell is from square: 0 for a square, growing in both directions. For
        /// example, 300 by 100 and 100 by 300 both give 2.
        /// </summary>
        private static double GetExcentricity(double width, double height)
        {
            if (width > height)
                return width / height - 1;
            else
                return height / width - 1;
        }

        /// <summary>
        /// Counts the visible boxes and compares a single row, a single column, and, when the count
        /// divides by 3 (or else by 2), a grid with 3 (or 2) rows plus its transpose. The layout
        /// with the least eccentric cells wins, with ties going in that order. For example, 6 boxes
        /// in 600 by 400 give a row 3, a column 8, 2 columns by 3 rows 1.25, and 3 columns by 2
        /// rows 0, so the result is 3 columns by 2 rows.
        /// </summary>
        private void SelectOrientation(Size availableSize, out int columns, out int rows)
        {
            int visibleBoxCount = 0;
            foreach(object obj in Children)
            {
                CurveBox box = obj as CurveBox;
                if (box != null && box.Visibility == Visibility.Visible)
                    visibleBoxCount++;
            }

            // With no visible boxes both counts are 0, and both callers then return without
            // placing anything.
            if (visibleBoxCount == 0)
            {
                columns = 0;
                rows = 0;
                return;
            }

            double boxWidth = availableSize.Width;
            double boxHeight = availableSize.Height;

            // maximize average box size, i.e. minimize excentricity factor
            double horizontal = GetExcentricity(boxWidth / visibleBoxCount, boxHeight);
            double vertical = GetExcentricity(boxWidth, boxHeight / visibleBoxCount);
            double grid1 = double.PositiveInfinity;
            double grid2 = double.PositiveInfinity;
            int grid1col = 0;
            int grid1row = 0;
            if (visibleBoxCount % 3 == 0)
            {
                grid1col = visibleBoxCount / 3;
                grid1row = 3;
            }
            else if (visibleBoxCount % 2 == 0)
            {
                grid1col = visibleBoxCount / 2;
                grid1row = 2;
            }
            // For counts divisible by neither 3 nor 2, such as 5 or 7, grid1 and grid2 stay
            // infinite, so only a single row or column can win.
            if (grid1col > 0)
            {
                grid1 = GetExcentricity(boxWidth / grid1col, boxHeight / grid1row);
                grid2 = GetExcentricity(boxWidth / grid1row, boxHeight / grid1col);
            }

            double minExcentricity = Math.Min(Math.Min(horizontal, vertical), Math.Min(grid1, grid2));
            if (horizontal == minExcentricity)
            {
                columns = visibleBoxCount;
                rows = 1;
            }
            else if (vertical == minExcentricity)
            {
                columns = 1;
                rows = visibleBoxCount;
            }
            else if (grid1 == minExcentricity)
            {
                columns = grid1col;
                rows = grid1row;
            }
            else
            {
                columns = grid1row;
                rows = grid1col;
            }
        }

        /// <summary>
        /// Gives each visible box an equal cell in child order, filling a row before moving to the
        /// next. Hidden boxes are not arranged and take no cell.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            int columns;
            int rows;
            SelectOrientation(finalSize, out columns, out rows);
            if (columns == 0 || rows == 0)
                return finalSize;

            int col = 0;
            int row = 0;
            for (int i = 0; i < Children.Count; i++)
            {
                CurveBox box = Children[i] as CurveBox;
                if (box != null && box.Visibility == Visibility.Visible)
                {
                    box.Arrange(
                        new Rect(
                            col * finalSize.Width / columns,
                            row * finalSize.Height / rows,
                            finalSize.Width / columns,
                            finalSize.Height / rows));

                    col++;
                    if (col == columns)
                    {
                        col = 0;
                        row++;
                    }
                }
            }

            return finalSize;
        }

        /// <summary>
        /// Measures every child with the cell size, hidden ones included, but counts only the
        /// visible ones. Each desired size is capped at the cell; the width is the widest row sum
        /// and the height is the sum of each row's tallest box. For example, with 2 columns and 100
        /// by 50 cells, boxes wanting 80x40 and 120x30 give a width of 80+100=180 and a height of
        /// 40.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            int columns;
            int rows;
            SelectOrientation(availableSize, out columns, out rows);
            if (columns == 0 || rows == 0)
                return new Size();

            int col = 0;
            int row = 0;
            double width = 0;
            double firstHeight = 0;
            double measuredWidth = 0;
            double measuredHeight = 0;

            Size cellSize = new Size(availableSize.Width / columns, availableSize.Height / rows);

            for (int i = 0; i < Children.Count; i++)
            {
                Children[i].Measure(cellSize);
                CurveBox box = Children[i] as CurveBox;
                if (box != null && box.Visibility == Visibility.Visible)
                {
                    width += Math.Min(cellSize.Width, box.DesiredSize.Width);
                    measuredWidth = Math.Max(measuredWidth, width);
                    measuredHeight = Math.Max(
                        measuredHeight,
                        firstHeight + Math.Min(cellSize.Height, box.DesiredSize.Height));
                    col++;
                    if (col == columns)
                    {
                        col = 0;
                        width = 0;
                        row++;
                        // The next row's heights stack on the height of all full rows so far.
                        firstHeight = measuredHeight;
                    }
                }
            }

            return new Size(measuredWidth, measuredHeight);
        }

        /// <summary>
        /// Asks each box in turn and returns the first thumb it finds for the node, or null.
        /// </summary>
        public NodeThumb GetNodeThumb(Node node)
        {
            foreach (CurveBox box in Children)
            {
                NodeThumb thumb = box.GetNodeThumb(node);
                if (thumb != null)
                    return thumb;
            }

            return null;
        }

        /// <summary>
        /// Targets the focused box, or the first visible box if none has focus, and executes only
        /// if the command can execute there. With no such box, nothing happens.
        /// </summary>
        public void SendCommand(RoutedCommand command)
        {
            CurveBox box = GetFocusedChild() ?? GetFirstVisibleChild();

            if (box != null && command.CanExecute(null, box))
                command.Execute(null, box);
        }
    }
}
