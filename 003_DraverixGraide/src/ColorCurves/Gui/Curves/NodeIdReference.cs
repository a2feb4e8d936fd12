using System;
using System.Collections.Generic;
using System.Linq;

namespace Draverix.Graide.ColorCurves.Gui.Curves
{
    /// <summary>
    /// Represents a reference to a node. The reference can point to valid or invalid data.
    /// </summary>
    struct NodeIdReference : IEquatable<NodeIdReference>
    {
        public NodeIdReference(int curveIndex, int nodeId)
            : this()
        {
            this.CurveIndex = curveIndex;
            this.NodeId = nodeId;
        }
        public NodeIdReference(Node node)
            : this()
        {
            // A null node gives the same -1/-1 reference as Invalid instead of throwing.
            if (node == null)
            {
                this.CurveIndex = -1;
                this.NodeId = -1;
                return;
            }

            this.CurveIndex = node.Curve.Index;
            this.NodeId = node.Id;
        }
        public static NodeIdReference[] FromNodes(IEnumerable<Node> nodes)
        {
            // Count() walks the sequence once before the loop walks it again; a null element
            // throws here, unlike the single-node constructor.
            var ret = new NodeIdReference[nodes.Count()];
            int i = 0;
            foreach (var node in nodes)
            {
                ret[i++] = new NodeIdReference(node.Curve.Index, node.Id);
            }

            return ret;
        }

        public Node ToNode(System.Collections.Generic.IList<Curve> curves)
        {
            // An out-of-range curve index returns null rather than throwing.
            if (this.CurveIndex < 0 || this.CurveIndex >= curves.Count)
                return null;

            return curves[this.CurveIndex].GetNodeById(this.NodeId);
        }

        public override bool Equals(object obj)
        {
            return obj is NodeIdReference && Equals((NodeIdReference)obj);
        }
        public override int GetHashCode()
        {
            // Equal references always hash alike; e.g. curve 2, node 5 gives 14 + 15 = 29.
            return (this.CurveIndex * 7) + (this.NodeId * 3);
        }

        #region IEquatable<NodeIdReference> Members

        public bool Equals(NodeIdReference other)
        {
            return other.CurveIndex == this.CurveIndex && other.NodeId == this.NodeId;
        }

        #endregion

        /// <summary>
        /// The curve index this reference points to.
        /// </summary>
        public int CurveIndex { get; set; }
        
        /// <summary>
        /// The node id this reference points to.
        /// </summary>
        public int NodeId { get; set; }

        /// <summary>
        /// Gets whether this reference contains valid data or not.
        /// </summary>
        public bool IsValid
        {
            // Checks only the signs; whether the curve or node actually exists is settled only by
            // ToNode.
            get { return this.CurveIndex >= 0 && this.NodeId >= 0; }
        }

        /// <summary>
        /// Returns a NodeIdReference that represents an invalid reference.
        /// </summary>
        public static NodeIdReference Invalid
        {
            get { return new NodeIdReference(-1, -1); }
        }
    }
}
