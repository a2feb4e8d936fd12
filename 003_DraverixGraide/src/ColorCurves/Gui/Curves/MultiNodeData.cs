/*
 * Stores per-node data of type T grouped by curve, where CurveIndices[i] names the curve whose
 * entries are in NodeData[i], so the two arrays must stay parallel. Edit actions build it from one
 * node, from explicit node groups, or from a selection. They then walk it by curve, or as flat
 * pairs of curve and item, to apply or undo their change.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Draverix.Graide.ColorCurves.Gui.Curves
{
    class MultiNodeData<T>
    {
        public int[] CurveIndices { get; protected set; }
        public T[][] NodeData { get; private set; }

        public MultiNodeData(Node node, T data)
        {
            CurveIndices = new int[] { node.Curve.Index };
            NodeData = new T[1][];
            NodeData[0] = new T[] { data };
        }

        public MultiNodeData(IEnumerable<Curve> curves, IEnumerable<IEnumerable<Node>> nodes, System.Func<Node, T> createData)
        {
            Init(curves, nodes, createData);
        }

        /// <summary>
        /// Curves with no selected nodes are dropped, so every kept curve has a non-empty group; i
        /// is stepped back after RemoveAt because the next curve slides into slot i and would
        /// otherwise be skipped.
        /// </summary>
        public MultiNodeData(IEnumerable<Curve> curves, NodeSelection nodeSelection, System.Func<Node, T> createData)
        {
            List<Curve> cs = curves.ToList();
            List<IEnumerable<Node>> nodes = new List<IEnumerable<Node>>();
            for (int i = 0; i < cs.Count; ++i)
            {
                var selected = nodeSelection.GetSelectedNodes(cs[i]).ToList();
                if (selected.Count > 0)
                {
                    nodes.Add(selected);
                }
                else
                {
                    cs.RemoveAt(i);
                    --i;
                }
            }
            Init(cs, nodes, createData);
        }

        /// <summary>
        /// Assumes nodes yields one group per curve in the same order as curves; createData runs
        /// once for each node.
        /// </summary>
        void Init(IEnumerable<Curve> curves, IEnumerable<IEnumerable<Node>> nodes, System.Func<Node, T> createData)
        {
            var cs = curves.ToArray();
            CurveIndices = curves.Select((curve) => curve.Index).ToArray();
            NodeData = new T[CurveIndices.Length][];
            int i = 0;
            foreach (var ns in nodes)
            {
                Node[] cns = ns.ToArray();
                NodeData[i] = new T[cns.Length];
                for (int j = 0; j < cns.Length; ++j)
                    NodeData[i][j] = createData(cns[j]);
                ++i;
            }
        }


        public IEnumerable<System.Tuple<Curve, T>> GetCurveItems(IList<Curve> curves)
        {
            for (int i = 0; i < CurveIndices.Length; ++i)
            {
                Curve curve = curves[CurveIndices[i]];
                for (int j = 0; j < NodeData[i].Length; ++j)
                    yield return new System.Tuple<Curve, T>(curve, NodeData[i][j]);
            }
        }

        public IEnumerable<System.Tuple<int, T>> Items
        {
            get
            {
                for (int i = 0; i < CurveIndices.Length; ++i)
                {
                    int index = CurveIndices[i];
                    for (int j = 0; j < NodeData[i].Length; ++j)
                        yield return new System.Tuple<int, T>(index, NodeData[i][j]);
                }
            }
        }

        /// <summary>
        /// True when no curve has entries; with the selection constructor this means nothing was
        /// selected.
        /// </summary>
        public bool IsEmpty { get { return CurveIndices.Length == 0; } }
    }
}
