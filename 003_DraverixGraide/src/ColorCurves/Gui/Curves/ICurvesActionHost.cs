/*
 * Defines what an edit action needs from its host: the effect and curves, node lookup by index or
 * id references, change notifications to raise after editing the effect, and whether an undo step
 * is running.
 */
using System.Collections.Generic;

namespace Draverix.Graide.ColorCurves.Gui.Curves
{
    interface ICurvesActionHost
    {
        void OnCurveChanged(int curveIndex);
        void OnCurveIsEnabledChanged(int curveIndex);
        void OnNodeChanged(Node node);
        void OnNodesChanged(IEnumerable<NodeIndexReference> nodes);
        void OnNodesChanged(IEnumerable<Node> nodes);
        Node GetNode(NodeIndexReference nodeIndexReference);
        Node GetNode(NodeIdReference nodeIdReference);
        Node GetNodeById(int curveIndex, int nodeId);
        IColorCurvesEffect Effect { get; }
        Curve[] Curves { get; }
        IEnumerable<Curve> VisibleCurves { get; }
        bool IsInUndoStep { get; }
    }
}
