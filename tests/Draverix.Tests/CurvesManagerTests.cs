/*
 * Each test gets a new CurvesManager over a new ColorCurvesEffect, because xUnit builds the class
 * once per test. The tests change curves only through the manager. They then check nodes both on
 * the GUI Curve objects and in the effect's own node list, and check history through Undo, Redo
 * and CanUndo. Red is curve 0, which starts as the diagonal with end nodes at x 0 and 1.
 */
using System.Linq;
using System.Windows;
using Draverix.Graide.ColorCurves.Gui;
using Draverix.Graide.ColorCurves.Gui.Curves;
using Draverix.Graide.Effects;
using Xunit;

namespace Draverix.Tests
{
    /// <summary>
    /// The Color Curves model as ColorCurvesGui joins it: a CurvesManager over the effect.
    /// </summary>
    public class CurvesManagerTests
    {
        readonly ColorCurvesEffect effect = new ColorCurvesEffect();
        readonly CurvesManager manager;
        readonly Curve red;

        public CurvesManagerTests()
        {
            manager = new CurvesManager(effect);
            red = manager.Curves[0];
        }

        /// <summary>
        /// Reads curve 0's X values from the effect, not from the GUI Curve, so these asserts show
        /// that manager edits reach the effect.
        /// </summary>
        float[] Xs() => effect.Nodes(0).Select(n => n.X).ToArray();

        [Fact]
        public void AddNodeUndoRedoKeepsId()
        {
            // AddNode returns the node's index in red.Nodes; on the starting diagonal, x 0.5 gives
            // the point (0.5, 0.5).
            int index = manager.AddNode(0, 0.5f);
            Node node = red.Nodes[index];
            int id = node.Id;
            Assert.Equal(new Point(0.5, 0.5), node.Position);
            Assert.True(manager.IsNodeSelected(node));

            manager.Undo();
            Assert.Equal(new[] { 0f, 1f }, Xs());
            // CanUndo turning false after one Undo shows AddNode made exactly one entry.
            Assert.False(manager.CanUndo);

            manager.Redo();
            Assert.Equal(new[] { 0f, 0.5f, 1f }, Xs());
            // Redo restores the node under its old id, at effect index 1 between the two end
            // nodes.
            Assert.Equal(1, effect.GetNodeIndex(0, id));
        }

        [Fact]
        public void DragOfSelectedNodesIsOneUndoEntry()
        {
            manager.AddNode(0, 0.25f);
            manager.AddNode(0, 0.5f);
            Node a = red.Nodes[1], b = red.Nodes[2];
            manager.SelectNodes(SelectMode.Replace, new[] { a, b });

            // Passing null starts a drag action, and passing the returned action continues it. The
            // total delta from a's start (0.25,0.25) to (0.35,0.4) is (0.1,0.15), which moves b
            // from (0.5,0.5) to (0.6,0.65).
            MoveSelectedNodesAction drag = manager.MoveSelectedNodes(a, new Point(0.3, 0.35), null);
            Assert.Same(drag, manager.MoveSelectedNodes(a, new Point(0.35, 0.4), drag));
            Assert.Equal(new Point(0.35, 0.4), a.Position, new PointComparer());
            Assert.Equal(new Point(0.6, 0.65), b.Position, new PointComparer());

            // One Undo reverts the whole two-step drag; the next two remove the two AddNode
            // entries.
            manager.Undo();
            Assert.Equal(new Point(0.25, 0.25), a.Position);
            Assert.Equal(new Point(0.5, 0.5), b.Position);
            manager.Undo();
            manager.Undo();
            Assert.False(manager.CanUndo);

            // A move that goes nowhere records nothing.
            Assert.Null(manager.MoveSelectedNodes(red.Nodes[0], red.Nodes[0].Position, null));
        }

        [Fact]
        public void DragLeavesNodesOfHiddenCurves()
        {
            // Green's node 1 is its top end at (1,1); hiding curve 1 after selecting it must keep
            // the drag from moving it.
            manager.IsOverlayCurves = true;
            Node green = manager.Curves[1].Nodes[1];
            manager.SelectNodes(SelectMode.Replace, new[] { red.Nodes[0], green });
            manager.SetCurveVisible(1, false);

            manager.MoveSelectedNodes(red.Nodes[0], new Point(0, 0.2), null);
            Assert.Equal(new Point(0, 0.2), red.Nodes[0].Position, new PointComparer());
            Assert.Equal(new Point(1, 1), green.Position);
        }

        [Fact]
        public void TangentWithKeepAlignedUndoesBothSides()
        {
            // Nodes[1] is red's end node at x 1, whose right tangent starts at (0.1,0); with
            // keepAligned, setting side 0 to (0,0.2) swings the right side opposite at length 0.1,
            // so its Y is -0.1.
            Node node = red.Nodes[1];
            SetNodeTangentAction drag = manager.SetNodeTangent(node, 0, new Vector(0, 0.2), true, null);
            Assert.Equal(-0.1, node.Right.Y, 5);

            // Letting go of keepAligned mid-drag puts the other side back.
            Assert.Same(drag, manager.SetNodeTangent(node, 0, new Vector(0, 0.3), false, drag));
            Assert.Equal(new Vector(0.1, 0), node.Right, new VectorComparer());

            manager.SetNodeTangent(node, 0, new Vector(-0.2, 0.2), true, drag);
            // The third call continues the same drag, so one Undo restores both sides to their
            // start values and empties the history.
            manager.Undo();
            Assert.Equal(new Vector(-0.1, 0), node.Left, new VectorComparer());
            Assert.Equal(new Vector(0.1, 0), node.Right, new VectorComparer());
            Assert.False(manager.CanUndo);
        }

        [Fact]
        public void DeleteSelectedKeepsMinimumAndUndoes()
        {
            manager.AddNode(0, 0.5f);
            // Every node is selected, yet the deletion removes only the middle one, leaving the
            // end nodes at x 0 and 1.
            manager.SelectAllNodes(new[] { red });
            manager.DeleteSelectedNodes(new[] { red });
            // Two nodes must stay: only the middle one goes.
            Assert.Equal(new[] { 0f, 1f }, Xs());

            manager.Undo();
            Assert.Equal(new[] { 0f, 0.5f, 1f }, Xs());
        }

        [Fact]
        public void ResetCurvesUndoes()
        {
            manager.AddNode(0, 0.5f);
            manager.MoveNode(red.Nodes[1], new Point(0.5, 0.8));
            manager.ResetCurves(new[] { red });
            Assert.Equal(new[] { 0f, 1f }, Xs());

            // Undoing the reset brings back the moved middle node at (0.5,0.8), so a reset is one
            // undoable entry.
            manager.Undo();
            Assert.Equal(new Point(0.5, 0.8), red.Nodes[1].Position, new PointComparer());
        }

        [Fact]
        public void UndoStepGroupsActions()
        {
            manager.AddNode(0, 0.2f);
            // BeginUndoStep and EndUndoStep merge the 0.4 and 0.6 adds into one entry. The first
            // Undo removes only 0.8, the second removes 0.4 and 0.6 together, and Redo brings both
            // back.
            manager.BeginUndoStep();
            manager.AddNode(0, 0.4f);
            manager.AddNode(0, 0.6f);
            manager.EndUndoStep();
            manager.AddNode(0, 0.8f);

            manager.Undo();
            Assert.Equal(new[] { 0f, 0.2f, 0.4f, 0.6f, 1f }, Xs());
            manager.Undo();
            Assert.Equal(new[] { 0f, 0.2f, 1f }, Xs());
            manager.Redo();
            Assert.Equal(new[] { 0f, 0.2f, 0.4f, 0.6f, 1f }, Xs());
        }

        /// <summary>
        /// Hue 180 degrees becomes pi radians, and percent 50 becomes 0.5. In studio RGB, 235 is
        /// the top of the range, and a relative 21.9 is 0.1 times 219 with no offset. In full
        /// range, 255 maps to 1.0.
        /// </summary>
        [Theory]
        // axis (Red 0, Hue 4, Saturation 5), percent units, studio RGB, relative, display value, curve value
        [InlineData(4, false, true, false, 180.0, System.Math.PI)]
        [InlineData(0, true, true, false, 50.0, 0.5)]
        [InlineData(5, false, false, false, 50.0, 0.5)]
        [InlineData(0, false, true, false, 235.0, 1.0)]
        [InlineData(0, false, true, true, 21.9, 0.1)]
        [InlineData(0, false, false, false, 255.0, 1.0)]
        public void UnitConversions(int axis, bool percent, bool studioRgb, bool relative, double display, double curve)
        {
            manager.CurveUnits = percent ? CurveUnits.Percent : CurveUnits.Quantized8;
            effect.SetStudioRgb(studioRgb);
            // Each row is checked in both directions, so the two conversions must round-trip to 6
            // decimals.
            Assert.Equal(curve, manager.GetCurveValue((Axis)axis, display, relative), 6);
            Assert.Equal(display, manager.GetDisplayValue((Axis)axis, curve, relative), 6);
        }

        /// <summary>
        /// Equality is a distance under 1e-5. GetHashCode returns 0 so every point hashes alike and
        /// comparison always falls through to Equals.
        /// </summary>
        class PointComparer : System.Collections.Generic.IEqualityComparer<Point>
        {
            public bool Equals(Point a, Point b) => (a - b).Length < 1e-5;
            public int GetHashCode(Point p) => 0;
        }

        class VectorComparer : System.Collections.Generic.IEqualityComparer<Vector>
        {
            public bool Equals(Vector a, Vector b) => (a - b).Length < 1e-5;
            public int GetHashCode(Vector v) => 0;
        }
    }
}
