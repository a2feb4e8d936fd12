/*
 * Keeps a panel of editable node values in step with a CurvesManager and writes the user's edits
 * back through it. Each manager event leads to UpdateProperties, which takes the selected nodes,
 * or the focused node when nothing is selected. It converts their positions and tangents to
 * display units, averages them, and raises PropertyChanged only for values that changed. Property
 * setters and ProcessKeyDown go the other way: they convert display values back to curve values
 * and call the manager. Several nodes are changed inside one BeginUndoStep/EndUndoStep pair, and
 * the panel is refreshed afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Draverix.Graide.ColorCurves.Gui.Curves;

namespace Draverix.Graide.ColorCurves.Gui
{
    /// <summary>
    /// View model for the node editor panel; it holds no node data of its own, only cached
    /// display-unit values from the last refresh.
    /// </summary>
    class NodeEditorModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Source of the selection, focus, unit conversions and every node change; it is set once
        /// in the constructor.
        /// </summary>
        private CurvesManager curvesManager;

        /// <summary>
        /// True only when the shown values came from a non-empty selection; when they come from the
        /// focused node alone, UpdateProperties stores false here.
        /// </summary>
        private bool isEditorEnabled;

        private double positionX;
        private double positionY;

        private string unitX;
        private string unitY;

        /// <summary>
        /// Tangent fields are editable only when the common node mode is Manual; UpdateProperties
        /// copies isManual into this flag and isRightEnabled.
        /// </summary>
        private bool isLeftEnabled;
        private double leftX;
        private double leftY;

        private bool isRightEnabled;
        private double rightX;
        private double rightY;

        /// <summary>
        /// At most one of these three flags is true; all are false when the nodes shown have mixed
        /// modes or nothing is shown.
        /// </summary>
        private bool isSmooth;
        private bool isLinear;
        private bool isManual;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Each of the five subscriptions leads to a full refresh through UpdateProperties, so the
        /// panel follows selection, focus, unit and node edits made elsewhere.
        /// </summary>
        public NodeEditorModel(CurvesManager curvesManager)
        {
            this.curvesManager = curvesManager;

            this.curvesManager.CurveUnitsChanged += this.CurvesManager_CurveUnitsChanged;
            this.curvesManager.FocusedNodeChanged += this.CurvesManager_FocusedNodeChanged;
            this.curvesManager.NodesChanged += this.CurvesManager_NodesChanged;
            this.curvesManager.SelectionChanged += this.CurvesManager_SelectionChanged;
            this.curvesManager.PropertyChanged += this.CurvesManager_PropertyChanged;
        }

        /// <summary>
        /// Of the manager's property changes, only IsStudioRgb causes a refresh; any other property
        /// name is ignored here.
        /// </summary>
        private void CurvesManager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CurvesManager.IsStudioRgb))
                this.UpdateProperties();
        }

        private void CurvesManager_CurveUnitsChanged(object sender, EventArgs e)
        {
            this.UpdateProperties();
        }

        private void CurvesManager_FocusedNodeChanged(object sender, EventArgs e)
        {
            this.UpdateProperties();
        }

        private void CurvesManager_NodesChanged(object sender, NodesEventArgs e)
        {
            this.UpdateProperties();
        }

        private void CurvesManager_SelectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            this.UpdateProperties();
        }

        /// <summary>
        /// The null check covers the case where nothing has subscribed to PropertyChanged yet.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Clears the panel: NaN positions and tangents, empty units, no mode and a disabled
        /// editor. NaN never compares equal, so the numeric change events fire again on every call.
        /// </summary>
        private void Disable()
        {
            this.UpdateProperties(double.NaN, double.NaN, string.Empty, string.Empty, null, double.NaN, double.NaN, double.NaN, double.NaN, false);
        }

        /// <summary>
        /// Builds the panel state from the nodes. For example, two selected nodes at display X 10
        /// and 30 give PositionX 20. Units come from the first node, and the mode is kept only if
        /// all nodes agree.
        /// </summary>
        private void UpdateProperties()
        {
            int count = 0;

            double positionX = 0;
            double positionY = 0;

            double dxLeft = 0;
            double dyLeft = 0;
            double dxRight = 0;
            double dyRight = 0;

            string unitX = null;
            string unitY = null;
            NodeMode? mode = null;

            // Selected nodes take priority; the focused node is used only when the selection is
            // empty.
            IEnumerable<Node> nodes = this.curvesManager.GetSelectedNodes();

            bool editorEnabled = false;

            // With no selection and no focused node, nodes stays empty, count stays 0, and the
            // method ends in Disable.
            if (!nodes.Any())
            {
                Node focusedNode = this.curvesManager.FocusedNode;

                if (focusedNode != null)
                {
                    nodes = new Node[] { focusedNode };

                    editorEnabled = true;
                }
            }

            // The first node sets the units, the mode and the starting sums. Each later node adds
            // to the sums, so the division below yields averages.
            foreach (Node node in nodes)
            {
                if (count == 0)
                {
                    unitX = this.curvesManager.GetDisplayUnit(node.Curve.InputAxis);
                    unitY = this.curvesManager.GetDisplayUnit(node.Curve.OutputAxis);

                    positionX = this.curvesManager.GetDisplayValue(node.Curve.InputAxis, node.Position.X, false);
                    positionY = this.curvesManager.GetDisplayValue(node.Curve.OutputAxis, node.Position.Y, false);

                    mode = node.Mode;

                    dxLeft = this.curvesManager.GetDisplayValue(node.Curve.InputAxis, node.Left.X, true);
                    dyLeft = this.curvesManager.GetDisplayValue(node.Curve.OutputAxis, node.Left.Y, true);

                    dxRight = this.curvesManager.GetDisplayValue(node.Curve.InputAxis, node.Right.X, true);
                    dyRight = this.curvesManager.GetDisplayValue(node.Curve.OutputAxis, node.Right.Y, true);
                }
                else
                {
                    // Nodes whose axes show different units cannot be averaged meaningfully, so
                    // count is reset and the panel is disabled instead of showing mixed values.
                    if (this.curvesManager.GetDisplayUnit(node.Curve.InputAxis) != unitX || this.curvesManager.GetDisplayUnit(node.Curve.OutputAxis) != unitY)
                    {
                        count = 0;
                        break;
                    }

                    // Once the modes differ, mode stays null for the rest of the loop, and no mode
                    // checkbox is shown as set.
                    if (mode != null && node.Mode != mode.Value)
                        mode = null;

                    positionX += this.curvesManager.GetDisplayValue(node.Curve.InputAxis, node.Position.X, false);
                    positionY += this.curvesManager.GetDisplayValue(node.Curve.OutputAxis, node.Position.Y, false);

                    dxLeft += this.curvesManager.GetDisplayValue(node.Curve.InputAxis, node.Left.X, true);
                    dyLeft += this.curvesManager.GetDisplayValue(node.Curve.OutputAxis, node.Left.Y, true);

                    dxRight += this.curvesManager.GetDisplayValue(node.Curve.InputAxis, node.Right.X, true);
                    dyRight += this.curvesManager.GetDisplayValue(node.Curve.OutputAxis, node.Right.Y, true);
                }

                count++;
            }

            // Position and tangent sums are divided by the number of nodes read. With one node
            // they are shown as they are.
            if (count > 0)
            {
                positionX /= count;
                positionY /= count;

                dxLeft /= count;
                dyLeft /= count;
                dxRight /= count;
                dyRight /= count;

                // The last argument becomes IsEditorEnabled: true for a selection, false when only
                // the focused node is shown.
                this.UpdateProperties(positionX, positionY, unitX, unitY, mode, dxLeft, dyLeft, dxRight, dyRight, !editorEnabled);
            }
            else
            {
                this.Disable();
            }
        }

        /// <summary>
        /// Stores each value and raises PropertyChanged only when it differs from the stored one,
        /// so bindings are not notified for unchanged fields.
        /// </summary>
        private void UpdateProperties(double positionX, double positionY, string unitX, string unitY, NodeMode? nodeMode, double dxLeft, double dyLeft, double dxRight, double dyRight, bool isEditorEnabled)
        {
            if (positionX != this.positionX)
            {
                this.positionX = positionX;

                this.OnPropertyChanged(nameof(this.PositionX));
            }

            if (positionY != this.positionY)
            {
                this.positionY = positionY;

                this.OnPropertyChanged(nameof(this.PositionY));
            }

            if (unitX != this.unitX)
            {
                this.unitX = unitX;

                this.OnPropertyChanged(nameof(this.UnitX));
            }

            if (unitY != this.unitY)
            {
                this.unitY = unitY;

                this.OnPropertyChanged(nameof(this.UnitY));
            }

            // Update node mode checkboxes...
            bool isSmooth = false;
            bool isLinear = false;
            bool isManual = false;

            // A null mode, which means mixed modes or a disabled panel, leaves all three mode
            // flags false.
            if (nodeMode != null)
            {
                isSmooth = nodeMode.Value == NodeMode.Smooth;
                isLinear = nodeMode.Value == NodeMode.Linear;
                isManual = nodeMode.Value == NodeMode.Manual;
            }

            if (isSmooth != this.isSmooth)
            {
                this.isSmooth = isSmooth;

                this.OnPropertyChanged(nameof(this.IsSmooth));
            }

            if (isLinear != this.isLinear)
            {
                this.isLinear = isLinear;

                this.OnPropertyChanged(nameof(this.IsLinear));
            }

            if (isManual != this.isManual)
            {
                this.isManual = isManual;

                this.OnPropertyChanged(nameof(this.IsManual));
            }

            if (dxLeft != this.leftX)
            {
                this.leftX = dxLeft;

                this.OnPropertyChanged(nameof(this.LeftX));
            }

            if (dyLeft != this.leftY)
            {
                this.leftY = dyLeft;

                this.OnPropertyChanged(nameof(this.LeftY));
            }

            // The left and right tangent fields are enabled exactly when the shown mode is Manual.
            if (this.isLeftEnabled != isManual)
            {
                this.isLeftEnabled = isManual;

                this.OnPropertyChanged(nameof(this.IsLeftEnabled));
            }

            if (dxRight != this.rightX)
            {
                this.rightX = dxRight;

                this.OnPropertyChanged(nameof(this.RightX));
            }

            if (dyRight != this.rightY)
            {
                this.rightY = dyRight;

                this.OnPropertyChanged(nameof(this.RightY));
            }

            if (this.isRightEnabled != isManual)
            {
                this.isRightEnabled = isManual;

                this.OnPropertyChanged(nameof(this.IsRightEnabled));
            }

            if (isEditorEnabled != this.isEditorEnabled)
            {
                this.isEditorEnabled = isEditorEnabled;

                this.OnPropertyChanged(nameof(this.IsEditorEnabled));
            }
        }

        /// <summary>
        /// Shifts a node by a delta given in display units. The position is converted to display
        /// units, the delta is added, and the sum is converted back, so the shift happens in the
        /// units the user sees.
        /// </summary>
        private void MoveNodeBy(Node node, double deltaX, double deltaY)
        {
            double x = node.Position.X;
            double y = node.Position.Y;

            // An axis with a zero delta is not converted at all, so that coordinate keeps its
            // exact curve value.
            if (deltaX != 0)
            {
                Axis axisX = node.Curve.InputAxis;

                x = this.curvesManager.GetCurveValue(axisX, this.curvesManager.GetDisplayValue(axisX, x, false) + deltaX, false);
            }

            if (deltaY != 0)
            {
                Axis axisY = node.Curve.OutputAxis;

                y = this.curvesManager.GetCurveValue(axisY, this.curvesManager.GetDisplayValue(axisY, y, false) + deltaY, false);
            }

            this.curvesManager.MoveNode(node, new Point(x, y));
        }

        /// <summary>
        /// Moves a node to an absolute display position. A NaN coordinate keeps the node's current
        /// curve value on that axis, so a caller can change X alone or Y alone.
        /// </summary>
        private void MoveNodeTo(Node node, double x, double y)
        {
            if (double.IsNaN(x))
                x = node.Position.X;
            else
                x = this.curvesManager.GetCurveValue(node.Curve.InputAxis, x, false);

            if (double.IsNaN(y))
                y = node.Position.Y;
            else
                y = this.curvesManager.GetCurveValue(node.Curve.OutputAxis, y, false);

            this.curvesManager.MoveNode(node, new Point(x, y));
        }

        /// <summary>
        /// Applies a mode to the selection, or to the focused node when nothing is selected. It
        /// then updates the three mode flags directly, without a full refresh.
        /// </summary>
        private void SetNodeMode(NodeMode mode)
        {
            Node focusedNode = this.curvesManager.FocusedNode;

            // Returns when there is no selection-backed editor and no focused node, which means
            // there is nothing to change.
            if (!this.isEditorEnabled && focusedNode == null)
                return;

            // Asking for the mode that is already shown does nothing, so the manager is not called
            // for a no-op.
            if ((mode == NodeMode.Smooth && this.isSmooth) || (mode == NodeMode.Linear && this.isLinear) || (mode == NodeMode.Manual && this.isManual))
                return;

            // The manager is called once for the whole selection, not node by node.
            if (this.curvesManager.GetSelectedNodes().Any())
                this.curvesManager.SetSelectedNodesMode(mode);

            else if (focusedNode != null)
                this.curvesManager.SetNodeMode(focusedNode, mode);

            // After the change all target nodes share one mode, so exactly one flag becomes true.
            bool isLinear = (mode == NodeMode.Linear);

            if (isLinear != this.isLinear)
            {
                this.isLinear = isLinear;

                this.OnPropertyChanged(nameof(this.IsLinear));
            }

            bool isSmooth = (mode == NodeMode.Smooth);

            if (isSmooth != this.isSmooth)
            {
                this.isSmooth = isSmooth;

                this.OnPropertyChanged(nameof(this.IsSmooth));
            }

            bool isManual = (mode == NodeMode.Manual);

            if (isManual != this.isManual)
            {
                this.isManual = isManual;

                this.OnPropertyChanged(nameof(this.IsManual));
            }
        }

        /// <summary>
        /// Sets the left tangent when tangent is 0 and the right tangent otherwise. A NaN component
        /// keeps the node's current value, and a given component is converted from display to curve
        /// units with the tangent flag set to true.
        /// </summary>
        private void SetTangent(Node node, int tangent, double x, double y)
        {
            if (double.IsNaN(x))
            {
                if (tangent == 0)
                    x = node.Left.X;
                else
                    x = node.Right.X;
            }
            else
            {
                x = this.curvesManager.GetCurveValue(node.Curve.InputAxis, x, true);
            }

            if (double.IsNaN(y))
            {
                if (tangent == 0)
                    y = node.Left.Y;
                else
                    y = node.Right.Y;
            }
            else
            {
                y = this.curvesManager.GetCurveValue(node.Curve.OutputAxis, y, true);
            }

            this.curvesManager.SetNodeTangent(node, tangent, new Vector(x, y), false, null);
        }

        /// <summary>
        /// L, M and S choose Linear, Manual and Smooth. The arrow keys nudge the position by 1
        /// display unit, or by 0.1 when Control is the only modifier held.
        /// </summary>
        public void ProcessKeyDown(KeyEventArgs e)
        {
            // Returns before handling any key when there is no selection and no focused node, so
            // the key event stays unhandled.
            if (!this.isEditorEnabled && this.curvesManager.FocusedNode == null)
                return;

            switch (e.Key)
            {
                case Key.L:
                    this.IsLinear = true;
                    e.Handled = true;
                    return;

                case Key.M:
                    this.IsManual = true;
                    e.Handled = true;
                    return;

                case Key.S:
                    this.IsSmooth = true;
                    e.Handled = true;
                    return;
            }

            // Modifiers must equal Control exactly; Control together with Shift still gives a step
            // of 1.
            double delta = 1;

            if (Keyboard.Modifiers == ModifierKeys.Control)
                delta = 0.1;

            switch (e.Key)
            {
                case Key.Right:
                    this.PositionX = this.PositionX + delta;
                    break;

                case Key.Left:
                    this.PositionX = this.PositionX - delta;
                    break;

                case Key.Up:
                    this.PositionY = this.PositionY + delta;
                    break;

                case Key.Down:
                    this.PositionY = this.PositionY - delta;
                    break;

                // Keys other than the four arrows leave e.Handled false, so other handlers can
                // still process them.
                default:
                    return;
            }

            e.Handled = true;
        }

        /// <summary>
        /// Read-only for binding; only UpdateProperties changes it.
        /// </summary>
        public bool IsEditorEnabled
        {
            get { return this.isEditorEnabled; }
        }

        /// <summary>
        /// Setting this moves the focused node, or the single selected node, to the new X. With
        /// several selected nodes, all of them shift by the same amount, and the refresh afterwards
        /// reloads the new average.
        /// </summary>
        public double PositionX
        {
            get { return this.positionX; }
            set
            {
                Node focusedNode = this.curvesManager.FocusedNode;

                // Editing still works with only a focused node, even though IsEditorEnabled is
                // then false.
                if (!this.isEditorEnabled && focusedNode == null)
                    return;

                if (value == this.positionX)
                    return;

                Node[] nodes = this.curvesManager.GetSelectedNodes().ToArray();

                if (nodes.Length == 0)
                {
                    this.MoveNodeTo(focusedNode, value, double.NaN);
                }
                else if (nodes.Length == 1)
                {
                    this.MoveNodeTo(nodes[0], value, double.NaN);
                }
                else
                {
                    // The delta is taken from the current average, which keeps the spacing between
                    // nodes. For example, nodes at 10 and 30 (average 20) set to 25 give a delta
                    // of 5, so they move to 15 and 35.
                    double delta = value - this.positionX;

                    this.curvesManager.BeginUndoStep();

                    foreach (Node node in nodes)
                        this.MoveNodeBy(node, delta, 0);

                    this.curvesManager.EndUndoStep();
                }

                // Reloads the panel from the moved nodes, so the shown value is the converted
                // result rather than the typed value.
                this.UpdateProperties();
            }
        }

        public double PositionY
        {
            get { return this.positionY; }
            set
            {
                Node focusedNode = this.curvesManager.FocusedNode;

                if (!this.isEditorEnabled && focusedNode == null)
                    return;

                if (value == this.positionY)
                    return;

                Node[] nodes = this.curvesManager.GetSelectedNodes().ToArray();

                if (nodes.Length == 0)
                {
                    this.MoveNodeTo(focusedNode, double.NaN, value);
                }
                else if (nodes.Length == 1)
                {
                    this.MoveNodeTo(nodes[0], double.NaN, value);
                }
                else
                {
                    double delta = value - this.positionY;

                    this.curvesManager.BeginUndoStep();

                    foreach (Node node in nodes)
                        this.MoveNodeBy(node, 0, delta);

                    this.curvesManager.EndUndoStep();
                }

                this.UpdateProperties();
            }
        }

        /// <summary>
        /// Read-only for binding; it follows whether the shown mode is Manual.
        /// </summary>
        public bool IsLeftEnabled
        {
            get { return this.isLeftEnabled; }
        }

        /// <summary>
        /// Sets the left tangent X of every selected node in one undo step. It does nothing while
        /// IsEditorEnabled is false, so a node that is only focused cannot have its tangents edited
        /// here.
        /// </summary>
        public double LeftX
        {
            get { return this.leftX; }
            set
            {
                // Equal values return early, so setting the shown value again opens no empty undo
                // step.
                if (!this.isEditorEnabled || value == this.leftX)
                    return;

                this.curvesManager.BeginUndoStep();

                foreach (Node node in this.curvesManager.GetSelectedNodes())
                    this.SetTangent(node, 0, value, double.NaN);

                this.curvesManager.EndUndoStep();

                // Stores the typed value directly instead of re-averaging, so with several nodes
                // the field keeps showing what the user entered.
                this.leftX = value;

                this.OnPropertyChanged(nameof(this.LeftX));
            }
        }

        public double LeftY
        {
            get { return this.leftY; }
            set
            {
                if (!this.isEditorEnabled || value == this.leftY)
                    return;

                this.curvesManager.BeginUndoStep();

                foreach (Node node in this.curvesManager.GetSelectedNodes())
                    this.SetTangent(node, 0, double.NaN, value);

                this.curvesManager.EndUndoStep();

                this.leftY = value;

                this.OnPropertyChanged(nameof(this.LeftY));
            }
        }

        public bool IsRightEnabled
        {
            get { return this.isRightEnabled; }
        }

        /// <summary>
        /// Same as LeftX, but for the right tangent (tangent index 1) of every selected node.
        /// </summary>
        public double RightX
        {
            get { return this.rightX; }
            set
            {
                if (!this.isEditorEnabled || value == this.rightX)
                    return;

                this.curvesManager.BeginUndoStep();

                foreach (Node node in this.curvesManager.GetSelectedNodes())
                    this.SetTangent(node, 1, value, double.NaN);

                this.curvesManager.EndUndoStep();

                this.rightX = value;

                this.OnPropertyChanged(nameof(this.RightX));
            }
        }

        public double RightY
        {
            get { return this.rightY; }
            set
            {
                if (!this.isEditorEnabled || value == this.rightY)
                    return;

                this.curvesManager.BeginUndoStep();

                foreach (Node node in this.curvesManager.GetSelectedNodes())
                    this.SetTangent(node, 1, double.NaN, value);

                this.curvesManager.EndUndoStep();

                this.rightY = value;

                this.OnPropertyChanged(nameof(this.RightY));
            }
        }

        public string UnitX
        {
            get { return this.unitX; }
        }

        public string UnitY
        {
            get { return this.unitY; }
        }

        /// <summary>
        /// Only true is acted on, so clearing a mode checkbox changes nothing; a mode is changed
        /// only by choosing another one.
        /// </summary>
        public bool IsSmooth
        {
            get { return this.isSmooth; }
            set { if (value) this.SetNodeMode(NodeMode.Smooth); }
        }

        public bool IsLinear
        {
            get { return this.isLinear; }
            set { if (value) this.SetNodeMode(NodeMode.Linear); }
        }

        public bool IsManual
        {
            get { return this.isManual; }
            set { if (value) this.SetNodeMode(NodeMode.Manual); }
        }
    }
}
