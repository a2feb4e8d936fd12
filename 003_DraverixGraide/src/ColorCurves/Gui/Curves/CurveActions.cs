/*
 * Implements undoable curve edits as EditAction subclasses. In each one, Do applies a change
 * through host.Effect and reports whether anything happened, and Undo reverses it. NodeBackup
 * snapshots a node's curve index, id, index, position, tangents and mode, so removed or
 * overwritten nodes can be reinserted later; it can also be written to and read back from a binary
 * stream. Paste, reset and move actions capture their data in the constructor, while delete and
 * enable actions fill their undo data during Do, so Undo assumes Do ran first. After each change
 * the host is told which curve or node changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;

namespace Draverix.Graide.ColorCurves.Gui.Curves
{
    /// <summary>
    /// Snapshot of one node. CompareTo orders backups by curve index, then node index;
    /// PasteNodesAction sorts on this so it can delete from the end of the list.
    /// </summary>
    internal class NodeBackup : IComparable<NodeBackup>
    {
        /// <summary>
        /// Used only by Read. The stream carries no curve, id or index, so all three start at -1.
        /// </summary>
        private NodeBackup ()
        {
            CurveIndex = -1;
            NodeIndex = -1;
            NodeId = -1;
        }
        public NodeBackup (Node node)
        {
            CurveIndex = node.Curve.Index;
            NodeId = node.Id;
            NodeIndex = node.Index;
            Position = node.Position;
            LeftTangent = node.Left;
            RightTangent = node.Right;
            Mode = node.Mode;
        }
        public NodeBackup (Node node, NodeSelection selection)
            : this (node)
        {
            // Taken before any change, so a later Restore with a selection can put the node back
            // in its old selection state.
            WasSelected = selection.IsSelected (IndexReference);
        }
        
        /// <summary>
        /// Passes -1 as the id to InsertNode and overwrites NodeId and NodeIndex with what the
        /// effect returns. Pasting the same backup into several curves therefore leaves only the
        /// last curve's id here, so callers must copy it out after each call.
        /// </summary>
        public void Paste(IColorCurvesEffect effect, int curveIndex) {
            int newNodeIndex;
            NodeId = effect.InsertNode(curveIndex, (float)Position.X, (float)Position.Y, out newNodeIndex, -1, false);
            NodeIndex = newNodeIndex;
            // Mode and tangents address the node by the index InsertNode just reported. Tangent
            // slot 0 is the left tangent and slot 1 the right.
            effect.SetNodeMode(curveIndex, newNodeIndex, (int)Mode);
            effect.SetNodeTangent(curveIndex, newNodeIndex, 0, (float)LeftTangent.X, (float)LeftTangent.Y, false);
            effect.SetNodeTangent(curveIndex, newNodeIndex, 1, (float)RightTangent.X, (float)RightTangent.Y, false);
        }
        public void Restore(IColorCurvesEffect effect) {
            // A backup taken from a live node passes its old id back to InsertNode, so id-based
            // references such as newIds still match. Only a negative id causes NodeId and
            // NodeIndex to be replaced by what InsertNode returns; otherwise NodeIndex keeps its
            // stored value even if the node lands elsewhere.
            bool wasDeleted = NodeId < 0;
            int newNodeIndex;
            int newId = effect.InsertNode(CurveIndex, (float)Position.X, (float)Position.Y, out newNodeIndex, NodeId, false);
            if (wasDeleted) {
                NodeIndex = newNodeIndex;
                NodeId = newId;
            }
            effect.SetNodeMode(CurveIndex, newNodeIndex, (int)Mode);
            effect.SetNodeTangent(CurveIndex, newNodeIndex, 0, (float)LeftTangent.X, (float)LeftTangent.Y, false);
            effect.SetNodeTangent(CurveIndex, newNodeIndex, 1, (float)RightTangent.X, (float)RightTangent.Y, false);
        }
        public void Restore(IColorCurvesEffect effect, NodeSelection selection) {
            Restore(effect);
            // A backup built without a selection has WasSelected false, so this call deselects the
            // node.
            selection.SelectId(CurveIndex, NodeId, WasSelected);
        }

        /// <summary>
        /// Reads the record Write produces: six floats (position, then left and right tangent) and
        /// an int mode. Returns null on a null reader, an undefined mode value, or any read error
        /// such as a stream that ends early.
        /// </summary>
        public static NodeBackup Read (BinaryReader reader)
        {
            if (reader == null)
                return null;
            var backup = new NodeBackup ();
            try {
                backup.Position = new Point (reader.ReadSingle (), reader.ReadSingle ());
                backup.LeftTangent = new Vector (reader.ReadSingle (), reader.ReadSingle ());
                backup.RightTangent = new Vector (reader.ReadSingle (), reader.ReadSingle ());
                int modeInt = reader.ReadInt32 ();
                if (!Enum.IsDefined (typeof (NodeMode), modeInt)) {
                    return null;
                }
                backup.Mode = (NodeMode)modeInt;
                return backup;
            } catch {
                return null;
            }
        }
        public void Write (BinaryWriter writer)
        {
            // Point and Vector hold doubles, so narrowing to float here can lose precision on a
            // round trip.
            writer.Write ((float)Position.X);
            writer.Write ((float)Position.Y);
            writer.Write ((float)LeftTangent.X);
            writer.Write ((float)LeftTangent.Y);
            writer.Write ((float)RightTangent.X);
            writer.Write ((float)RightTangent.Y);
            writer.Write ((int)Mode);
        }
        #region IComparable<NodeBackup> 成员

        public int CompareTo (NodeBackup other)
        {
            // Example: (curve 1, node 4) sorts after (curve 0, node 9) because 1 - 0 = 1 decides
            // before the node indices are compared.
            int r = this.CurveIndex - other.CurveIndex;
            if (r != 0)
                return r;
            return this.NodeIndex - other.NodeIndex;
        }

        #endregion
        public int CurveIndex { get; set; }
        public int NodeId { get; set; }
        public int NodeIndex { get; set; }
        public Point Position { get; private set; }
        public Vector LeftTangent { get; private set; }
        public Vector RightTangent { get; private set; }
        public NodeMode Mode { get; private set; }
        public NodeIndexReference IndexReference {
            get { return new NodeIndexReference (CurveIndex, NodeIndex); }
        }
        public bool WasSelected { get; private set; }
    }
    /// <summary>
    /// Removes clashing nodes from each target curve, then inserts a copy of every pasted backup
    /// into every target curve.
    /// </summary>
    internal class PasteNodesAction : EditAction
    {
        private int[] targetCurves;
        private NodeBackup[] nodes;
        /// <summary>
        /// One row per target curve and one column per pasted node. It holds the id each copy
        /// received in Do, so Undo can find the copies after indices shift.
        /// </summary>
        private int[,] newIds;

        /// <summary>
        /// Nodes removed before pasting, taken from the live curves at construction.
        /// </summary>
        private NodeBackup[] deletedNodes;
        public PasteNodesAction(IEnumerable<Curve> curves, IEnumerable<NodeBackup> nodes, NodeSelection nodeSelection)
        {
            var curveArray = curves.ToArray();
            targetCurves = curveArray.Select(c => c.Index).ToArray();
            this.nodes = nodes.ToArray();

            List<NodeBackup> backups = new List<NodeBackup>();
            foreach (Curve curve in curveArray)
            {
                foreach (Node node in curve.Nodes)
                {
                    // A target node is removed if it is selected or shares its exact X with any
                    // pasted node. Example: pasting a node at X 0.5 removes an unselected existing
                    // node at X 0.5 on each target curve.
                    if (nodeSelection.IsSelected(node))
                    {
                        backups.Add(new NodeBackup(node));
                    }
                    else if (this.nodes.Any(n => n.Position.X == node.Position.X))
                    {
                        backups.Add(new NodeBackup(node));
                    }
                }
            }
            deletedNodes = backups.ToArray();
            // Sorting lets Do delete from the last entry backwards. Within a curve the higher
            // indices go first, so the lower indices stored for later entries stay valid.
            Array.Sort(deletedNodes);
            newIds = new int[targetCurves.Length, this.nodes.Length];
        }
        public override bool Do(ICurvesActionHost host)
        {
            // With nothing to paste the action reports no change, and no nodes are removed either.
            if (nodes.Length == 0)
                return false;
            var effect = host.Effect;
            for (int i = deletedNodes.Length - 1; i >= 0; i--)
            {
                effect.DeleteNode(deletedNodes[i].CurveIndex, deletedNodes[i].NodeIndex);
            }

            for (int ti = 0; ti < targetCurves.Length; ti++)
            {
                int curveIndex = targetCurves[ti];
                for (int i = 0; i < nodes.Length; i++)
                {
                    nodes[i].Paste(effect, curveIndex);
                    // Paste overwrites NodeId on the shared backup, so this curve's id is copied
                    // out immediately.
                    newIds[ti, i] = nodes[i].NodeId;
                }
                host.OnCurveChanged(curveIndex);
            }
            return true;
        }
        public override void Undo(ICurvesActionHost host)
        {
            var effect = host.Effect;
            for (int ti = 0; ti < targetCurves.Length; ti++)
            {
                int curveIndex = targetCurves[ti];
                for (int i = 0; i < nodes.Length; i++)
                {
                    // Ids are mapped back to current indices because the inserts may have moved
                    // nodes. The copies are removed before the originals are restored.
                    effect.DeleteNode(curveIndex, effect.GetNodeIndex(curveIndex, newIds[ti, i]));
                }
            }
            foreach (var backup in deletedNodes)
            {
                // These backups came from live nodes, so each is reinserted under its original id,
                // in ascending curve and index order.
                backup.Restore(effect);
            }
            foreach (int curveIndex in targetCurves)
            {
                host.OnCurveChanged(curveIndex);
            }
        }
    }
    /// <summary>
    /// Deletes nodes per curve, backing them up during Do so that Undo can reinsert them.
    /// </summary>
    internal class DeleteNodeAction : EditAction
    {
        private List<NodeBackup> nodeBackups;
        private MultiNodeIndexReference nodes;

        public DeleteNodeAction(Node node)
        {
            nodes = new MultiNodeIndexReference(node);

        }
        public DeleteNodeAction(IEnumerable<Curve> curves, NodeSelection nodeSelection)
        {
            // Node indices are captured here, and Do uses them as they were at construction.
            nodes = nodeSelection.ToMultiNodeIndexReference(curves);
        }

        public override bool Do(ICurvesActionHost host)
        {
            // Rebuilt on every Do, so a redo replaces the previous run's backups.
            nodeBackups = new List<NodeBackup>();
            for (int c = 0; c < nodes.CurveIndices.Length; c++)
            {
                int curveIndex = nodes.CurveIndices[c];
                int[] nodeIndices = nodes.NodeIndices[c];
                var curve = host.Curves[curveIndex];
                int nodesLeft = curve.Nodes.Count;
                // ri0 to ri1 is the half-open range of nodeIndices that will actually be deleted.
                int ri0 = 0;
                int ri1 = nodeIndices.Length;

                // Example: 3 nodes, MinNodeCount 2, selected indices {0,2}. Then 3-2=1<2 gives
                // ri0=1, and 3-2+1=2 is not below 2, so only index 2 is deleted. With MinNodeCount
                // 3, ri1 also drops to 1 and nothing is deleted.
                if (nodesLeft - nodeIndices.Length < curve.MinNodeCount) { // not enough nodes, keep the first selected one
                    ri0++;
                    if (nodesLeft - nodeIndices.Length + 1 < curve.MinNodeCount) {
                        ri1--;  // still not enough, keep the last selected one too
                    }
                }
                if (ri0 < ri1) {
                    for (int i = ri0; i < ri1; i++) {
                        // Backups are taken before any deletion, so every stored index refers to
                        // the curve as it was.
                        nodeBackups.Add(new NodeBackup(curve.Nodes[nodeIndices[i]]));
                    }
                    // Deleting from the end of the range backwards keeps the earlier indices
                    // valid, provided nodeIndices is ascending.
                    for (int i = ri1 - 1; i >= ri0; i--) {
                        host.Effect.DeleteNode(curveIndex, nodeIndices[i]);
                    }
                    host.OnCurveChanged(curveIndex);
                }
            }
            return nodeBackups.Count > 0;
        }
        public override void Undo(ICurvesActionHost host)
        {
            var effect = host.Effect;
            // One flag per curve, so each changed curve is notified once however many nodes were
            // restored on it.
            bool[] changed = new bool[CurvesManager.CurveCount];
            foreach (NodeBackup backup in nodeBackups) {
                backup.Restore(effect);
                changed[backup.CurveIndex] = true;
            }
            for (int i = 0; i < changed.Length; i++) {
                if (changed[i]) {
                    host.OnCurveChanged(i);
                }
            }
        }
    }
    internal class EnableCurvesAction : EditAction
    {
        /// <summary>
        /// Marks the curves this action touches. IsEnabled holds each one's target state, and both
        /// are indexed by curve index.
        /// </summary>
        public bool[] IsCurveAffected { get; } = new bool[CurvesManager.CurveCount];
        /// <summary>
        /// Filled by Do with each affected curve's state at that moment, so Undo returns to the
        /// state before the latest Do.
        /// </summary>
        public bool[] WasEnabled { get; } = new bool[CurvesManager.CurveCount];
        public bool[] IsEnabled { get; private set; } = new bool[CurvesManager.CurveCount];
        public EnableCurvesAction(Curve curve, bool enable) {
            this.IsCurveAffected[curve.Index] = true;
            IsEnabled[curve.Index] = enable;
        }
        public EnableCurvesAction(IEnumerable<Curve> curves, bool enable) {
            foreach (var curve in curves) {
                this.IsCurveAffected[curve.Index] = true;
                IsEnabled[curve.Index] = enable;
            }
        }
        public override bool Do(ICurvesActionHost host)
        {
            bool isActionRecorded = false;
            for (int i = 0; i < CurvesManager.CurveCount; i++) {
                if (IsCurveAffected[i]) {
                    WasEnabled[i] = host.Curves[i].IsEnabled;
                    // Curves already in the target state are left alone. The action counts as
                    // recorded only if at least one curve changed.
                    if (WasEnabled[i] != IsEnabled[i]) {
                        host.Effect.EnableCurve(i, IsEnabled[i]);
                        host.OnCurveIsEnabledChanged(i);
                        isActionRecorded = true;
                    }
                }
            }
            return isActionRecorded;
        }
        public override void Undo(ICurvesActionHost host)
        {
            // Every affected curve is set and notified, including ones Do left unchanged, which
            // only reapplies their current state.
            for (int i = 0; i < this.IsCurveAffected.Length; i++) {
                if (IsCurveAffected[i]) {
                    host.Effect.EnableCurve(i, WasEnabled[i]);
                    host.OnCurveIsEnabledChanged(i);
                }
            }
        }
    }
    internal class MoveNodeAction : EditAction
    {
        private int curveIndex;
        private int oldNodeIndex;
        private int newNodeIndex;
        private Point oldPosition;
        private Point newPosition;

        public MoveNodeAction(Node node, Point newPosition) {
            this.curveIndex = node.Curve.Index;
            this.oldNodeIndex = node.Index;
            // Unknown until Do, because SetNodePosition returns the index the node ends up at;
            // Undo depends on it.
            this.newNodeIndex = -1;
            this.oldPosition = node.Position;
            this.newPosition = newPosition;
        }
        public override bool Do(ICurvesActionHost host) {
            // A zero-distance move is refused as a new action. It is still applied, and returns
            // true, when the host reports IsInUndoStep.
            if (oldPosition.Equals(newPosition) && !host.IsInUndoStep) {
                return false;
            }
            newNodeIndex = host.Effect.SetNodePosition(curveIndex, oldNodeIndex, (float)newPosition.X, (float)newPosition.Y);
            // The node may have passed a neighbour, so it is notified at its new index.
            host.OnNodeChanged(host.Curves[curveIndex].Nodes[newNodeIndex]);
            return true;
        }
        public override void Undo(ICurvesActionHost host)
        {
            // Moves the node from its index after Do back to the old position, then notifies the
            // node at oldNodeIndex, its index before the move.
            host.Effect.SetNodePosition(curveIndex, newNodeIndex, (float)oldPosition.X, (float)oldPosition.Y);
            host.OnNodeChanged(host.Curves[curveIndex].Nodes[oldNodeIndex]);
        }
    }
    internal class ResetCurvesAction : EditAction
    {
        private int[] curveIndices;
        /// <summary>
        /// nodeBackups[i] holds every node of curveIndices[i] as it was at construction, in index
        /// order.
        /// </summary>
        private NodeBackup[][] nodeBackups;
        public ResetCurvesAction(IEnumerable<Curve> curves){
            // A null argument leaves both arrays null, which Do treats as nothing to do.
            if (curves != null) {
                Curve[] curveArray = curves.ToArray();
                curveIndices = new int[curveArray.Length];
                nodeBackups = new NodeBackup[curveArray.Length][];
                for (int i = 0; i < curveIndices.Length; i++) {
                    Curve curve = curveArray[i];
                    curveIndices[i] = curve.Index;
                    nodeBackups[i] = new NodeBackup[curve.Nodes.Count];
                    for (int ni = 0; ni < nodeBackups[i].Length; ni++) {
                        nodeBackups[i][ni] = new NodeBackup(curve.Nodes[ni]);
                    }
                }
            }
        }
        public override bool Do(ICurvesActionHost host)
        {
            if (curveIndices == null || curveIndices.Length == 0)
                return false;
            for (int i = 0; i < curveIndices.Length; i++) {
                host.Effect.ResetCurve(curveIndices[i]);
                host.OnCurveChanged(curveIndices[i]);
            }
            return true;
        }
        public override void Undo(ICurvesActionHost host)
        {
            for (int i = 0; i < curveIndices.Length; i++) {
                int curveIndex = curveIndices[i];
                var backups = nodeBackups[i];
                // Empties the curve by deleting index 0 until the effect reports no nodes, then
                // reinserts the snapshot in its old order with the old ids.
                while (host.Effect.GetNodeCount(curveIndex) > 0) {
                    host.Effect.DeleteNode(curveIndex, 0);
                }
                foreach (var backup in backups) {
                    backup.Restore(host.Effect);
                }
                host.OnCurveChanged(curveIndex);
            }
        }
    }}
