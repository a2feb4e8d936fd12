using System.Windows;

namespace Draverix.Graide.ColorCurves.Gui.Curves
{
    /// <summary>
    /// Sets one tangent of a node. Both old tangents are kept, because keepAligned also turns the
    /// opposite one, and undo restores both.
    /// </summary>
    internal class SetNodeTangentAction : EditAction
    {
        private NodeIdReference node;
        private int tangentIndex;
        private Vector vector;
        private bool keepAligned;
        private Vector oldLeft;
        private Vector oldRight;

        public SetNodeTangentAction(Node node, int tangentIndex, Vector vector, bool keepAligned)
        {
            this.node = new NodeIdReference(node);
            this.tangentIndex = tangentIndex;
            this.vector = vector;
            this.keepAligned = keepAligned;
            oldLeft = node.Left;
            oldRight = node.Right;
        }

        /// <summary>
        /// Starts again from the old tangents, so a drag that lets go of keepAligned leaves the
        /// opposite tangent as it was.
        /// </summary>
        public void Update(ICurvesActionHost host, Vector vector, bool keepAligned)
        {
            this.vector = vector;
            this.keepAligned = keepAligned;
            SetTangents(host, oldLeft, oldRight);
            Do(host);
        }

        public override bool Do(ICurvesActionHost host)
        {
            if (vector.Equals(tangentIndex == 0 ? oldLeft : oldRight) && !host.IsInUndoStep)
                return false;
            Node target = host.GetNode(node);
            host.Effect.SetNodeTangent(node.CurveIndex, target.Index, tangentIndex, (float)vector.X, (float)vector.Y, keepAligned);
            host.OnNodeChanged(target);
            return true;
        }

        public override void Undo(ICurvesActionHost host)
        {
            SetTangents(host, oldLeft, oldRight);
            host.OnNodeChanged(host.GetNode(node));
        }

        private void SetTangents(ICurvesActionHost host, Vector left, Vector right)
        {
            int nodeIndex = host.GetNode(node).Index;
            host.Effect.SetNodeTangent(node.CurveIndex, nodeIndex, 0, (float)left.X, (float)left.Y, false);
            host.Effect.SetNodeTangent(node.CurveIndex, nodeIndex, 1, (float)right.X, (float)right.Y, false);
        }
    }
}
