/*
 * Identifies a set of nodes by position, where CurveIndices[i] is a curve and NodeIndices[i] holds
 * that curve's node indices.
 */
using System.Collections.Generic;
using System.Linq;

namespace Draverix.Graide.ColorCurves.Gui.Curves
{
    struct MultiNodeIndexReference
    {
        public MultiNodeIndexReference(Node node)
        {
            CurveIndices = new int[] { node.Curve.Index };
            NodeIndices = new int[][] { new int[] { node.Index } };
        }

        public MultiNodeIndexReference(IEnumerable<int> curveIndices, IEnumerable<IEnumerable<int>> nodeIndices)
        {
            CurveIndices = curveIndices.ToArray();
            NodeIndices = new int[CurveIndices.Length][];
            int i = 0;
            foreach (var n in nodeIndices)
            {
                NodeIndices[i] = n.ToArray();
                // Each curve's indices end up ascending whatever order the caller gave, e.g. {4,
                // 1, 3} becomes {1, 3, 4}.
                System.Array.Sort(NodeIndices[i]);
                ++i;
            }
        }

        public int[] CurveIndices { get; }
        public int[][] NodeIndices { get; }
    }
}
