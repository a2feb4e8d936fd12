using System.Linq;

namespace Draverix.Graide.ColorCurves.Gui.Curves
{
    /// <summary>
    /// Inserts a node on the curve at x, at the curve's current value there. The id of the first
    /// insert is kept, so a redo brings back the same node and references to it still resolve.
    /// </summary>
    internal class AddNodeAction : EditAction
    {
        private int curveIndex;
        private float x;
        private bool adjustNeighbors;
        private int nodeId = -1;
        /// <summary>
        /// The curve's nodes before the insert, kept only when adjusting the neighbours changes
        /// their tangents, which undo puts back.
        /// </summary>
        private NodeBackup[] oldNodes;

        public AddNodeAction(int curveIndex, float x, bool adjustNeighbors)
        {
            this.curveIndex = curveIndex;
            this.x = x;
            this.adjustNeighbors = adjustNeighbors;
        }

        public override bool Do(ICurvesActionHost host)
        {
            var effect = host.Effect;
            if (adjustNeighbors)
                oldNodes = host.Curves[curveIndex].Nodes.Select(n => new NodeBackup(n)).ToArray();
            int nodeIndex;
            nodeId = effect.InsertNode(curveIndex, x, effect.GetCurveValue(curveIndex, x), out nodeIndex, nodeId, adjustNeighbors);
            if (nodeId < 0)
                return false;
            NodeIndex = nodeIndex;
            host.OnCurveChanged(curveIndex);
            return true;
        }

        public override void Undo(ICurvesActionHost host)
        {
            var effect = host.Effect;
            effect.DeleteNode(curveIndex, effect.GetNodeIndex(curveIndex, nodeId));
            if (adjustNeighbors)
            {
                foreach (NodeBackup backup in oldNodes)
                {
                    int index = effect.GetNodeIndex(curveIndex, backup.NodeId);
                    effect.SetNodeTangent(curveIndex, index, 0, (float)backup.LeftTangent.X, (float)backup.LeftTangent.Y, false);
                    effect.SetNodeTangent(curveIndex, index, 1, (float)backup.RightTangent.X, (float)backup.RightTangent.Y, false);
                }
            }
            host.OnCurveChanged(curveIndex);
        }

        /// <summary>
        /// Index of the inserted node right after Do.
        /// </summary>
        public int NodeIndex { get; private set; }
    }
}
