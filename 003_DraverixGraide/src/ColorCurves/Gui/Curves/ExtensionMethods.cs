/*
 * Converts between Node objects and the two reference kinds that identify nodes, looking nodes up
 * in a Curve array by curve index.
 */
using System.Collections.Generic;
using System.Linq;

namespace Draverix.Graide.ColorCurves.Gui.Curves
{
    static class ExtensionMethods
    {
        public static NodeIndexReference[] ToNodeIndexArray(this IEnumerable<Node> nodes)
        {
            List<NodeIndexReference> indexList = new List<NodeIndexReference>();
            foreach (Node node in nodes)
                indexList.Add(new NodeIndexReference(node));
            return indexList.ToArray();
        }

        public static Node[] ToNodeArray(this NodeIdReference[] ids, Curve[] curves)
        {
            Node[] c = new Node[ids.Length];
            for (int i = 0; i < ids.Length; ++i)
                c[i] = curves[ids[i].CurveIndex].GetNodeById(ids[i].NodeId);
            return c;
        }

        public static List<Node> ToNodeList(this IEnumerable<NodeIndexReference> indices, Curve[] curves)
        {
            List<Node> l = new List<Node>();
            foreach (var item in indices)
                l.Add(curves[item.CurveIndex].Nodes[item.NodeIndex]);
            return l;
        }
    }
}
