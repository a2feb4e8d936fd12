/*
 * An undoable edit that moves nodes back to their default positions. At construction it records
 * each node's id and current position, taking either one node or the selected nodes of the given
 * curves. Do looks each node up by id, writes the default position to the effect only when it
 * differs, and notifies the host per node. Undo writes the recorded positions back the same way.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Draverix.Graide.ColorCurves.Gui.Curves
{
    class ResetNodesAction : EditAction
    {
        /// <summary>
        /// Storing the id rather than the index lets Do and Undo find each node through GetNodeById
        /// even if its index has changed.
        /// </summary>
        struct NodeData
        {
            public int nodeId;
            public Point oldPosition;

            public NodeData(Node node)
            {
                nodeId = node.Id;
                oldPosition = node.Position;
            }
        }

        MultiNodeData<NodeData> nodeData;

        public ResetNodesAction(Node node)
        {
            this.nodeData = new MultiNodeData<NodeData>(node, new NodeData(node));
        }
        
        public ResetNodesAction(IEnumerable<Curve> curves, NodeSelection nodeSelection)
        {
            this.nodeData = new MultiNodeData<NodeData>(curves, nodeSelection, (node) => CreateData(node));
        }

        NodeData CreateData(Node node)
        {
            return new NodeData(node);
        }

        /// <summary>
        /// The first node goes to (0, 0), and on non-Hue curves the last node goes to x = 1; other
        /// nodes keep their x. y is 0 on relative curves and equal to x otherwise, e.g. a middle
        /// node at x = 0.3 on an absolute curve gets (0.3, 0.3).
        /// </summary>
        static Point GetDefaultPosition(ICurvesActionHost host, Node node)
        {
            double x, y;

            if (node.Index == 0)
            {
                x = 0;
                y = 0;
            }
            else
            {
                if (node.Curve.InputAxis != Axis.Hue && node.Index == node.Curve.Nodes.Count - 1)
                    x = 1;
                else
                    x = node.Position.X;

                y = node.Curve.IsRelative ? 0 : x;
            }

            return new Point(x, y);
        }

        public override bool Do(ICurvesActionHost host)
        {
            if (nodeData.CurveIndices.Length == 0)
                return false;

            bool changed = false;
            for (int i = 0; i < nodeData.CurveIndices.Length; ++i)
            {
                Curve curve = host.Curves[nodeData.CurveIndices[i]];
                foreach (NodeData nd in nodeData.NodeData[i])
                {
                    Node node = curve.GetNodeById(nd.nodeId);
                    Point defaultPos = GetDefaultPosition(host, node);
                    // Skipping nodes already at their default lets Do return false when nothing
                    // moved.
                    if (!Equals(node.Position, defaultPos))
                    {
                        host.Effect.SetNodePosition(curve.Index, node.Index, (float)defaultPos.X, (float)defaultPos.Y);
                        host.OnNodeChanged(node);
                        changed = true;
                    }
                }
            }
            return changed;
        }

        public override void Undo(ICurvesActionHost host)
        {
            for (int i = 0; i < nodeData.CurveIndices.Length; ++i)
            {
                Curve curve = host.Curves[nodeData.CurveIndices[i]];
                foreach (NodeData nd in nodeData.NodeData[i])
                {
                    Node node = curve.GetNodeById(nd.nodeId);
                    host.Effect.SetNodePosition(curve.Index, node.Index, (float)nd.oldPosition.X, (float)nd.oldPosition.Y);
                    host.OnNodeChanged(node);
                }
            }
        }
    }
}
