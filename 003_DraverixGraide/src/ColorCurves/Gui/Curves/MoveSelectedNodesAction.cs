using System.Linq;
using System.Windows;

namespace Draverix.Graide.ColorCurves.Gui.Curves
{
    /// <summary>
    /// Moves every selected node by the distance the reference node moves. Nodes are held by id,
    /// so they are found again after the move reorders them. Update moves them again from their
    /// original places, which keeps a whole drag as one undo entry.
    /// </summary>
    internal class MoveSelectedNodesAction : EditAction
    {
        private NodeIdReference[] nodes;
        private Point[] oldPositions;
        private Point referenceOldPosition;
        private Point newPosition;

        public MoveSelectedNodesAction(Node referenceNode, Point newPosition, NodeSelection nodeSelection)
        {
            // Nodes of hidden curves stay where they are, as they do not count as selected.
            Node[] selected = nodeSelection.ToNodeArray().Where(n => n.Curve.IsVisible).ToArray();
            nodes = NodeIdReference.FromNodes(selected);
            oldPositions = selected.Select(n => n.Position).ToArray();
            referenceOldPosition = referenceNode.Position;
            this.newPosition = newPosition;
        }

        public void Update(ICurvesActionHost host, Point newPosition)
        {
            this.newPosition = newPosition;
            Move(host, newPosition - referenceOldPosition);
        }

        public override bool Do(ICurvesActionHost host)
        {
            // As with MoveNodeAction, a move to the same place counts only inside an undo step.
            if (nodes.Length == 0 || (newPosition.Equals(referenceOldPosition) && !host.IsInUndoStep))
                return false;
            Move(host, newPosition - referenceOldPosition);
            return true;
        }

        public override void Undo(ICurvesActionHost host)
        {
            Move(host, new Vector());
        }

        private void Move(ICurvesActionHost host, Vector delta)
        {
            Node[] moved = new Node[nodes.Length];
            for (int i = 0; i < nodes.Length; i++)
            {
                Node node = host.GetNode(nodes[i]);
                Point position = oldPositions[i] + delta;
                host.Effect.SetNodePosition(nodes[i].CurveIndex, node.Index, (float)position.X, (float)position.Y);
                moved[i] = node;
            }
            host.OnNodesChanged(moved);
        }
    }
}
