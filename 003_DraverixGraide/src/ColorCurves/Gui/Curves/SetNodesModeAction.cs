/*
 * An undoable edit that sets the mode of one node or of the selected nodes on given curves. The
 * constructor records each node's index and old mode. Do sends the new mode to the effect only for
 * nodes whose mode differs, then reports them to the host in a single OnNodesChanged call. Undo
 * writes the recorded modes back for those same nodes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Draverix.Graide.ColorCurves.Gui.Curves
{
    class SetNodesModeAction : EditAction
    {
        struct NodeData
        {
            /// <summary>
            /// Nodes are identified by index, so Do and Undo rely on node order on each curve being
            /// unchanged since construction.
            /// </summary>
            public int nodeIndex;
            public NodeMode oldMode;

            public NodeData(Node node)
            {
                nodeIndex = node.Index;
                oldMode = node.Mode;
            }
        }

        NodeMode newMode;
        MultiNodeData<NodeData> nodeData;

        public SetNodesModeAction(NodeMode mode, IEnumerable<Curve> curves, NodeSelection nodeSelection)
        {
            newMode = mode;
            this.nodeData = new MultiNodeData<NodeData>(curves, nodeSelection, (node) => CreateData(node));
        }

        public SetNodesModeAction(NodeMode mode, Node node)
        {
            newMode = mode;
            this.nodeData = new MultiNodeData<NodeData>(node, new NodeData(node));
        }

        NodeData CreateData(Node node)
        {
            return new NodeData(node);
        }
        
        public override bool Do(ICurvesActionHost host)
        {
            if (nodeData.IsEmpty)
                return false;

            List<Node> modified = new List<Node>();

            for (int i = 0; i < nodeData.CurveIndices.Length; ++i)
            {
                Curve curve = host.Curves[nodeData.CurveIndices[i]];
                foreach (NodeData nd in nodeData.NodeData[i])
                {
                    if (nd.oldMode != newMode)
                    {
                        host.Effect.SetNodeMode(curve.Index, nd.nodeIndex, (int)newMode);
                        modified.Add(curve.Nodes[nd.nodeIndex]);
                    }
                }
            }

            // False when every recorded node already had the new mode, so the host is not
            // notified.
            if (modified.Count == 0)
                return false;

            host.OnNodesChanged(modified);
            return true;
        }

        public override void Undo(ICurvesActionHost host)
        {
            List<Node> modified = new List<Node>();

            foreach (var item in nodeData.GetCurveItems(host.Curves))
            {
                // Uses the same old-versus-new test as Do, so only the nodes Do changed are
                // restored.
                if (item.Item2.oldMode != newMode)
                {
                    host.Effect.SetNodeMode(item.Item1.Index, item.Item2.nodeIndex, (int)item.Item2.oldMode);
                    modified.Add(item.Item1.Nodes[item.Item2.nodeIndex]);
                }
            }

            host.OnNodesChanged(modified);
        }
    }
}
