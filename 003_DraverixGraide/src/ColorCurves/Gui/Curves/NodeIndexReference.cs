namespace Draverix.Graide.ColorCurves.Gui.Curves
{
    /// <summary>
    /// Represents a reference to a node by its position in the curve. Unlike NodeIdReference it
    /// goes stale once nodes before it are inserted or deleted.
    /// </summary>
    struct NodeIndexReference
    {
        public NodeIndexReference(int curveIndex, int nodeIndex)
            : this()
        {
            this.CurveIndex = curveIndex;
            this.NodeIndex = nodeIndex;
        }

        public NodeIndexReference(Node node)
            : this(node.Curve.Index, node.Index)
        {
        }

        /// <summary>
        /// The curve index this reference points to.
        /// </summary>
        public int CurveIndex { get; set; }

        /// <summary>
        /// The node index this reference points to.
        /// </summary>
        public int NodeIndex { get; set; }
    }
}
