/*
 * Tracks the selected nodes as one sorted list of node ids per curve, so a selection follows a
 * node even when its index changes. Every insert keeps each list ascending, either by inserting at
 * the complement of BinarySearch or by sorting after AddRange, and all lookups rely on this.
 * Index-based calls translate through the effect's GetNodeId and GetNodeIndex, while Node objects
 * are fetched by id from the matching Curve. Bulk changes raise SelectionChanged with Reset, and
 * single or batch changes raise Add or Remove carrying the affected nodes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Specialized;

namespace Draverix.Graide.ColorCurves.Gui.Curves
{
    internal class NodeSelection : IEnumerable<Node>
    {
        private IColorCurvesEffect effect;
        private Curve[] curves;
        /// <summary>
        /// Indexed by curve index. The curves array must use the same indices, because nodes are
        /// fetched from curves[ci].
        /// </summary>
        private List<int>[] selectedNodeIds = new List<int>[CurvesManager.CurveCount];

        public NodeSelection (IColorCurvesEffect effect, Curve[] curves)
        {
            this.effect = effect;
            this.curves = curves;
            for (int ci = 0; ci < CurvesManager.CurveCount; ci++) {
                selectedNodeIds [ci] = new List<int> ();
            }
        }
        public event NotifyCollectionChangedEventHandler SelectionChanged;
        private void OnSelectionChanged (NotifyCollectionChangedEventArgs e)
        {
            if (SelectionChanged != null) {
                SelectionChanged (this, e);
            }
        }

        public void Clear ()
        {
            // Reset is raised even when nothing was selected.
            foreach (var list in selectedNodeIds) {
                list.Clear ();
            }
            OnSelectionChanged (new NotifyCollectionChangedEventArgs (NotifyCollectionChangedAction.Reset));
        }
        public int GetCount ()
        {
            // Counts stored ids on every curve, hidden ones included. IsIdSelected also requires
            // the curve to be visible, so this count can be nonzero while no node reports as
            // selected.
            return selectedNodeIds.Sum (s => s.Count);
        }
        public int GetCount (int curveIndex)
        {
            return selectedNodeIds [curveIndex].Count;
        }
        public bool IsEmpty ()
        {
            return selectedNodeIds.All (s => s.Count == 0);
        }
        public bool IsEmpty (int curveIndex)
        {
            return selectedNodeIds [curveIndex].Count == 0;
        }
        public bool IsIdSelected (int curveIndex, int nodeId)
        {
            // A node on a curve the effect reports as hidden never counts as selected, though its
            // id may still be stored.
            return effect.IsCurveVisible (curveIndex) && selectedNodeIds [curveIndex].BinarySearch (nodeId) >= 0;
        }
        public bool IsIndexSelected (int curveIndex, int nodeIndex)
        {
            return IsIdSelected (curveIndex, effect.GetNodeId (curveIndex, nodeIndex));
        }
        public bool IsSelected (Node node)
        {
            return IsIdSelected (node.Curve.Index, node.Id);
        }
        public bool IsSelected (NodeIndexReference nodeIndex)
        {
            return IsIdSelected (nodeIndex.CurveIndex, effect.GetNodeId (nodeIndex.CurveIndex, nodeIndex.NodeIndex));
        }
        /// <summary>
        /// Keeps the selection only on the lowest-index curve that has any and clears all others.
        /// Example: ids on curves 1 and 3 leave only curve 1. Reset is raised only when something
        /// was cleared.
        /// </summary>
        public void LimitSelection ()
        {
            bool changed = false;
            bool isCurveSelected = false;
            for (int ci = 0; ci < CurvesManager.CurveCount; ci++) {
                if (selectedNodeIds [ci].Count > 0) {
                    if (!isCurveSelected) {
                        isCurveSelected = true;
                    } else {
                        selectedNodeIds [ci].Clear ();
                        changed = true;
                    }
                }
            }
            if (changed) {
                OnSelectionChanged (new NotifyCollectionChangedEventArgs (NotifyCollectionChangedAction.Reset));
            }
        }
        /// <summary>
        /// Keeps only the given curve's selection, leaving its own list as it is.
        /// </summary>
        public void LimitSelection (Curve curve)
        {
            bool changed = false;
            for (int ci = 0; ci < CurvesManager.CurveCount; ci++) {
                if (ci != curve.Index && selectedNodeIds [ci].Count > 0) {
                    selectedNodeIds [ci].Clear ();
                    changed = true;
                }
            }
            if (changed) {
                OnSelectionChanged (new NotifyCollectionChangedEventArgs (NotifyCollectionChangedAction.Reset));
            }
        }
        /// <summary>
        /// Drops ids the effect no longer finds on the curve, where GetNodeIndex is below zero.
        /// Walking backwards keeps RemoveAt from skipping entries. No event is raised.
        /// </summary>
        public void PurgeCurve (int curveIndex)
        {
            var list = selectedNodeIds [curveIndex];
            for (int ni = list.Count - 1; ni >= 0; ni--) {
                if (effect.GetNodeIndex (curveIndex, list [ni]) < 0) {
                    list.RemoveAt (ni);
                }
            }
        }
        public void SelectAll (IEnumerable<Curve> curves)
        {
            // Every curve is cleared first, so curves not passed end up with nothing selected, and
            // a null argument clears everything.
            foreach (var list in selectedNodeIds) {
                list.Clear ();
            }
            if (curves != null) {
                foreach (Curve curve in curves) {
                    selectedNodeIds [curve.Index].AddRange (curve.Nodes.Select (n => n.Id));
                    // Sorted after adding because BinarySearch needs ascending lists and node ids
                    // are added in node order.
                    selectedNodeIds [curve.Index].Sort ();
                }
            }
            OnSelectionChanged (new NotifyCollectionChangedEventArgs (NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Returns whether the id was selected before the call, not whether anything changed. A
        /// missing id is inserted at the complement of BinarySearch's result; example: list {2,5,9}
        /// and id 7 give -3, ~(-3)=2, so the list becomes {2,5,7,9}. Events fire only on an actual
        /// change, and curve visibility is not checked.
        /// </summary>
        public bool SelectId (int curveIndex, int nodeId, bool select)
        {
            int i = selectedNodeIds [curveIndex].BinarySearch (nodeId);
            if (i < 0) {
                if (select) {
                    selectedNodeIds [curveIndex].Insert (~i, nodeId);
                    OnSelectionChanged (new NotifyCollectionChangedEventArgs (NotifyCollectionChangedAction.Add, curves [curveIndex].GetNodeById (nodeId)));
                }
                return false;
            } else {
                if (!select) {
                    selectedNodeIds [curveIndex].RemoveAt (i);
                    OnSelectionChanged (new NotifyCollectionChangedEventArgs (NotifyCollectionChangedAction.Remove, curves [curveIndex].GetNodeById (nodeId)));
                }
                return true;
            }
        }
        public bool SelectIndex (int curveIndex, int nodeIndex, bool select)
        {
            return SelectId (curveIndex, effect.GetNodeId (curveIndex, nodeIndex), select);
        }
        /// <summary>
        /// Raises one Add or Remove event for the whole batch, even when no node changed and its
        /// list is empty. A node listed twice is added once, because the second lookup finds it.
        /// </summary>
        public void Select (IEnumerable<Node> nodes, bool select)
        {
            List<Node> changedList = new List<Node> ();
            if (select) {
                foreach (Node node in nodes) {
                    List<int> list = selectedNodeIds [node.Curve.Index];
                    int nodeId = node.Id;
                    int i = list.BinarySearch (nodeId);
                    if (i < 0) {
                        list.Insert (~i, nodeId);
                        changedList.Add (node);
                    }
                }
                OnSelectionChanged (new NotifyCollectionChangedEventArgs (NotifyCollectionChangedAction.Add, changedList));
            } else {
                foreach (Node node in nodes) {
                    List<int> list = selectedNodeIds [node.Curve.Index];
                    int nodeId = node.Id;
                    int i = list.BinarySearch (nodeId);
                    if (i >= 0) {
                        list.RemoveAt (i);
                        changedList.Add (node);
                    }
                }
                OnSelectionChanged (new NotifyCollectionChangedEventArgs (NotifyCollectionChangedAction.Remove, changedList));
            }
        }
        public bool Select(NodeIndexReference nodeIndex, bool select) {
            return SelectId(nodeIndex.CurveIndex, effect.GetNodeId(nodeIndex.CurveIndex, nodeIndex.NodeIndex), select);
        }

        /// <summary>
        /// Flips each node, so a node listed twice ends where it began. Remove is raised before
        /// Add, each only when its list is not empty.
        /// </summary>
        public void Toggle(IEnumerable<Node> nodes) {
            List<Node> addedList = new List<Node>();
            List<Node> removedList = new List<Node>();
            foreach (Node node in nodes) {
                List<int> list = selectedNodeIds[node.Curve.Index];
                int nodeId = node.Id;
                int i = list.BinarySearch(nodeId);
                if (i < 0) {
                    list.Insert(~i, nodeId);
                    addedList.Add(node);
                } else {
                    list.RemoveAt(i);
                    removedList.Add(node);
                }
            }
            if (removedList.Count > 0) {
                OnSelectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, removedList));
            }
            if (addedList.Count > 0) {
                OnSelectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, addedList));
            }
        }
        public bool ToggleId(int curveIndex, int nodeId) {
            // IsIdSelected reports false on a hidden curve, so toggling there always requests
            // selection.
            return SelectId(curveIndex, nodeId, !IsIdSelected(curveIndex, nodeId));
        }


        /// <summary>
        /// Lazy: each node is looked up by id only as the caller enumerates, in ascending id order.
        /// </summary>
        public IEnumerable<Node> GetSelectedNodes (Curve curve)
        {
            foreach (var nodeId in selectedNodeIds[curve.Index]) {
                yield return curve.GetNodeById (nodeId);
            }
        }
        /// <summary>
        /// Ordered by curve index, then by ascending id within a curve, with hidden curves
        /// included.
        /// </summary>
        public Node[] ToNodeArray ()
        {
            Node[] nodes = new Node[selectedNodeIds.Sum (s => s.Count)];
            int ni = 0;
            for (int ci = 0; ci < selectedNodeIds.Length; ci++) {
                var list = selectedNodeIds [ci];
                for (int i = 0; i < list.Count; i++) {
                    nodes [ni++] = curves [ci].GetNodeById (list [i]);
                }
            }
            return nodes;
        }
        public NodeIdReference[] ToNodeIdArray ()
        {
            NodeIdReference[] refs = new NodeIdReference[GetCount ()];
            int ni = 0;
            for (int ci = 0; ci < selectedNodeIds.Length; ci++) {
                var list = selectedNodeIds [ci];
                for (int i = 0; i < list.Count; i++) {
                    refs [ni++] = new NodeIdReference (ci, list [i]);
                }
            }
            return refs;
        }
        /// <summary>
        /// Indices come from the effect at call time and follow id order, so they need not be
        /// ascending. An id the effect no longer finds gives a negative index, the same test
        /// PurgeCurve uses.
        /// </summary>
        public NodeIndexReference[] ToNodeIndexArray ()
        {
            var refs = new List<NodeIndexReference>();
            for (int ci = 0; ci < selectedNodeIds.Length; ci++) {
                var list = selectedNodeIds [ci];
                for (int i = 0; i < list.Count; i++) {
                    refs.Add(new NodeIndexReference (ci, effect.GetNodeIndex (ci, list [i])));
                }
            }
            return refs.ToArray ();
        }
        /// <summary>
        /// Includes only the given curves that have at least one selected node, each paired with
        /// its node indices. An unselected curve is left out rather than given an empty list.
        /// </summary>
        public MultiNodeIndexReference ToMultiNodeIndexReference (IEnumerable<Curve> curves)
        {
            var curveIndices = new List<int> ();
            var nodeIndices = new List<IEnumerable<int>> ();
            foreach (Curve curve in curves) {
                var refs = ToNodeIndexArray (curve.Index);
                if (refs.Length > 0) {
                    curveIndices.Add (curve.Index);
                    nodeIndices.Add (refs.Select (r => r.NodeIndex));
                }
            }
            return new MultiNodeIndexReference (curveIndices, nodeIndices);
        }
        /// <summary>
        /// Lazy, so each index is looked up only when enumerated and reflects the curve at that
        /// moment.
        /// </summary>
        public IEnumerable<NodeIndexReference> GetNodeIndices (int curveIndex)
        {
            foreach (int nodeId in selectedNodeIds[curveIndex]) {
                yield return new NodeIndexReference (curveIndex, effect.GetNodeIndex (curveIndex, nodeId));
            }
        }
        public NodeIndexReference[] ToNodeIndexArray (int curveIndex)
        {
            var refs = new List<NodeIndexReference>();
            var list = selectedNodeIds[curveIndex];
            for (int i = 0; i < list.Count; i++) {
                refs.Add(new NodeIndexReference (curveIndex, effect.GetNodeIndex (curveIndex, list [i])));
            }
            return refs.ToArray ();
        }

        #region IEnumerable<Node> 成员

        /// <summary>
        /// Walks every curve's list in curve order, then id order, ignoring visibility.
        /// </summary>
        public IEnumerator<Node> GetEnumerator ()
        {
            for (int ci = 0; ci < selectedNodeIds.Length; ci++) {
                var list = selectedNodeIds [ci];
                for (int i = 0; i < list.Count; i++) {
                    yield return curves [ci].GetNodeById (list [i]);
                }
            }
        }

        #endregion

        #region IEnumerable 成员

        IEnumerator IEnumerable.GetEnumerator ()
        {
            return GetEnumerator ();
        }

        #endregion

    }
}
