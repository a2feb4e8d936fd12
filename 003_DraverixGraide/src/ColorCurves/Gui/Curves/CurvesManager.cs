/*
 * Drives the editing of the effect's twelve color curves. Each edit is wrapped in an EditAction
 * and run through Do against a private Host, then recorded in a bounded, doubly linked UndoStack.
 * Calls made between BeginUndoStep and EndUndoStep are chained so that Undo and Redo treat them as
 * one step. Node selection lives in a shared NodeSelection object and stays on a single curve
 * unless overlay mode is on. The class also converts curve values to and from displayed units,
 * copies and pastes nodes through the clipboard as a binary blob, stores user options under the
 * current user's registry key, and raises events and PropertyChanged so bound views can refresh.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

#endregion

namespace Draverix.Graide.ColorCurves.Gui.Curves
{
    /// <summary>
    /// Implements INotifyPropertyChanged so option properties such as IsAxisLocked and
    /// EffectStrength can be data-bound; raising the other events is left to the caller-facing
    /// methods and the Host callbacks.
    /// </summary>
    internal class CurvesManager : INotifyPropertyChanged
    {
        #region Constructors

        /// <summary>
        /// The order matters: Curves must be filled before NodeSelection receives the array, and
        /// nodeSelection must exist before LoadOptions, because the IsOverlayCurves setter that
        /// LoadOptions triggers may call nodeSelection.LimitSelection.
        /// </summary>
        public CurvesManager(IColorCurvesEffect effect)
        {
            ColorCurvesEffect = effect;

            // Initialize Curves
            for (int curveIndex = 0; curveIndex < Curves.Length; curveIndex++)
            {
                // Each curve is built with its own index, 0 to 11, which is later used to key
                // selection, focus and notifications.
                Curves[curveIndex] = new Curve(effect, curveIndex);
            }

            // Initialize the NodeSelcestion object
            nodeSelection = new NodeSelection(effect, Curves);

            // Initialize host data
            host = new Host(this);

            // Load user options
            LoadOptions();
        }

        #endregion

        #region Public Constants

        /// <summary>
        /// Sizes the Curves array and bounds the per-curve event loops in UpdateFromEffect and the
        /// Mode setter.
        /// </summary>
        public const int CurveCount = 12;

        #endregion

        #region Public Functions

        /// <summary>
        /// The node is added through Do, so the addition can be undone; the new node's index is
        /// taken from the action after it has run, and that node then becomes selected.
        /// </summary>
        public int AddNode(int curveIndex, float x, bool adjustNeighbors = true)
        {
            AddNodeAction action = new AddNodeAction(curveIndex, x, adjustNeighbors);
            Do(action);

            // Select the added node (ignoring the curve's IsVisible state)
            nodeSelection.Select(new NodeIndexReference(curveIndex, action.NodeIndex), true);

            return action.NodeIndex;
        }

        /// <summary>
        /// After this call every successful Do except the first gets IsPartOfUndoStep set, so Undo
        /// keeps walking back until it reaches that first action; pair with EndUndoStep (Undo also
        /// clears both flags).
        /// </summary>
        public void BeginUndoStep()
        {
            inUndoStep = true;
            isFirstActionInStep = true;
        }

        public void ClearNodeSelection()
        {
            nodeSelection.Clear();
        }

        /// <summary>
        /// Copies only the selected nodes of the first curve in enumeration order that has a
        /// selection. The clipboard blob is an Int32 count followed by one NodeBackup record per
        /// node, stored under the full name of the Node type; PasteNodes and CanPaste use that same
        /// format key.
        /// </summary>
        public void CopySelectedNodes(IEnumerable<Curve> curves)
        {
            Curve curveWithSelection = curves.FirstOrDefault(c => nodeSelection.GetCount(c.Index) > 0);

            if (curveWithSelection == null)
            {
                return; // No nodes are selected
            }

            Node[] selectedNodes = nodeSelection.GetSelectedNodes(curveWithSelection).ToArray();

            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);

            writer.Write(selectedNodes.Length);

            foreach (Node node in selectedNodes)
            {
                NodeBackup backup = new NodeBackup(node);
                backup.Write(writer);
            }

            Clipboard.SetData(typeof(Node).FullName, stream.ToArray());
            writer.Dispose();
        }

        /// <summary>
        /// Reads the format that CopySelectedNodes writes. It gives up without doing anything when
        /// the clipboard entry is not a byte array, when the count is zero or negative, or when any
        /// record fails to read, so a paste is either complete or not attempted.
        /// </summary>
        public void PasteNodes(IEnumerable<Curve> curves)
        {
            // The as-cast yields null when the entry is missing or is not a byte array; both cases
            // take the early return.
            byte[] dataBytes = Clipboard.GetData(typeof(Node).FullName) as byte[];

            if (dataBytes == null)
            {
                return; // Invalid data found in the clipboard
            }

            BinaryReader reader = new BinaryReader(new MemoryStream(dataBytes));

            int nodeCount = reader.ReadInt32();

            if (nodeCount <= 0)
            {
                return; // Invalid data found in the clipboard
            }

            // All records are decoded into this array before any action runs, so a bad record
            // found partway through leaves the curves untouched.
            NodeBackup[] nodes = new NodeBackup[nodeCount];

            for (int i = 0; i < nodeCount; i++)
            {
                nodes[i] = NodeBackup.Read(reader);

                if (nodes[i] == null)
                {
                    return; // Invalid data found in the clipboard
                }
            }

            reader.Dispose();

            // PasteNodesAction receives the selection so it can work with it; like every other
            // action, it is recorded only if it succeeds.
            Do(new PasteNodesAction(curves, nodes, nodeSelection));
        }

        /// <summary>
        /// Deletes one given node; DeleteSelectedNodes below builds the same action type from the
        /// current selection within the given curves.
        /// </summary>
        public void DeleteNode(Node node)
        {
            Do(new DeleteNodeAction(node));
        }

        public void DeleteSelectedNodes(IEnumerable<Curve> curves)
        {
            Do(new DeleteNodeAction(curves, nodeSelection));
        }

        /// <summary>
        /// Closes the grouping started by BeginUndoStep; later actions are recorded as separate
        /// undo entries again.
        /// </summary>
        public void EndUndoStep()
        {
            inUndoStep = false;
            isFirstActionInStep = false;
        }

        /// <summary>
        /// Converts a displayed value into the internal curve value, checking the cases in order.
        /// Hue is in degrees (90 becomes π/2, about 1.5708). Saturation, and every axis in Percent
        /// units, divides by 100 (50 becomes 0.5). Studio RGB maps 16 to 235 onto 0 to 1 (235
        /// becomes (235 − 16) / 219 = 1.0), and a relative value skips the offset so a delta of 219
        /// becomes 1.0. Anything else is 8-bit, where 255 becomes 1.0.
        /// </summary>
        public double GetCurveValue(Axis axis, double displayValue, bool relative)
        {
            if (axis == Axis.Hue)
            {
                return (displayValue * Math.PI) / 180.0;
            }

            if (CurveUnits == CurveUnits.Percent || axis == Axis.Saturation)
            {
                return displayValue / 100.0;
            }

            if (IsStudioRgb)
            {
                return (displayValue - (relative ? 0.0 : 16.0)) / 219.0;
            }

            return displayValue / 255.0;
        }

        /// <summary>
        /// Gives the suffix that matches GetDisplayValue: degrees for hue, percent for saturation
        /// or Percent units, and nothing for the 8-bit and studio scales.
        /// </summary>
        public string GetDisplayUnit(Axis axis)
        {
            if (axis == Axis.Hue)
            {
                return "°";
            }

            if (CurveUnits == CurveUnits.Percent || axis == Axis.Saturation)
            {
                return "%";
            }

            return string.Empty;
        }

        /// <summary>
        /// Exact inverse of GetCurveValue; for example, in studio RGB an absolute 0.0 shows as 16
        /// and 1.0 as 235, while relative values get no offset.
        /// </summary>
        public double GetDisplayValue(Axis axis, double curveValue, bool relative)
        {
            if (axis == Axis.Hue)
            {
                return (curveValue * 180.0) / Math.PI;
            }

            if (CurveUnits == CurveUnits.Percent || axis == Axis.Saturation)
            {
                return curveValue * 100.0;
            }

            if (IsStudioRgb)
            {
                return (curveValue * 219.0) + (relative ? 0.0 : 16.0);
            }

            return curveValue * 255.0;
        }

        /// <summary>
        /// Returns the same factor GetDisplayValue multiplies by, without the studio offset: about
        /// 57.3 for hue, 100 for percent, and 219 or 255 for the RGB scales.
        /// </summary>
        public double GetSnapResolution(Axis axis)
        {
            if (axis == Axis.Hue)
            {
                return 180.0 / Math.PI;
            }

            if (CurveUnits == CurveUnits.Percent || axis == Axis.Saturation)
            {
                return 100.0;
            }

            if (IsStudioRgb)
            {
                return 219.0;
            }

            return 255.0;
        }

        /// <summary>
        /// Returns the selection object itself rather than a snapshot, so enumerating it later
        /// shows the selection as it is at that moment.
        /// </summary>
        public IEnumerable<Node> GetSelectedNodes()
        {
            return nodeSelection;
        }

        // Returns true if all selected nodes (on the specified curves only) have the same mode, or false if more than one mode is used.
        // On return, the NodeMode value specified to the "mode" parameter is the mode used by all nodes if the function returns true, and undefined otherwise.
        public bool GetSelectedNodesMode(IEnumerable<Curve> curves, out NodeMode mode)
        {
            bool first = true;
            // Linear is only a starting value; the out parameter is always assigned before
            // returning, and it is Linear whenever the result is false.
            NodeMode commonMode = Draverix.Graide.ColorCurves.Gui.Curves.NodeMode.Linear;

            foreach (Curve curve in curves)
            {
                foreach (Node node in nodeSelection.GetSelectedNodes(curve))
                {
                    if (first)
                    {
                        first = false;
                        commonMode = node.Mode;
                    }
                    else if (node.Mode != commonMode)
                    {
                        mode = Draverix.Graide.ColorCurves.Gui.Curves.NodeMode.Linear;
                        return false;
                    }
                }
            }

            // first is still true only when no curve in the list had any selected node.
            if (first)
            {
                // No node is selected
                mode = Draverix.Graide.ColorCurves.Gui.Curves.NodeMode.Linear;
                return false;
            }

            mode = commonMode;
            return true;
        }

        /// <summary>
        /// A curve counts as having a selection when NodeSelection reports a non-zero count for its
        /// index.
        /// </summary>
        public bool IsAnyNodeSelected(IEnumerable<Curve> curves)
        {
            return curves.Any(c => IsAnyNodeSelected(c));
        }

        public bool IsAnyNodeSelected(Curve curve)
        {
            return nodeSelection.GetCount(curve.Index) > 0;
        }

        /// <summary>
        /// Selection is tracked by curve index and node id, not by node index.
        /// </summary>
        public bool IsNodeSelected(Node node)
        {
            return nodeSelection.IsIdSelected(node.Curve.Index, node.Id);
        }

        /// <summary>
        /// Each option falls back to its current value when the key or value is absent or
        /// unreadable. inLoad stays set for the whole load so the setters' SaveOptions calls do
        /// nothing. Any exception is swallowed, and the finally block always closes the key and
        /// clears inLoad.
        /// </summary>
        public void LoadOptions()
        {
            RegistryKey key = null;
            inLoad = true;

            try
            {
                key = Registry.CurrentUser.OpenSubKey(registryKeyPath);

                if (key != null)
                {
                    IsOverlayCurves = LoadBool(key, overlayCurvesValueName, IsOverlayCurves);

                    uint unitsValue = LoadUint(key, curveUnitsValueName, (uint)CurveUnits);

                    // Only stored values 0 and 1 are applied; any other number leaves CurveUnits
                    // unchanged.
                    if (unitsValue >= 0 && unitsValue <= 1)
                    {
                        CurveUnits = (CurveUnits)unitsValue;
                    }

                    IsAxisLocked = LoadBool(key, axisLockedValueName, IsAxisLocked);
                    IsSnappingEnabled = LoadBool(key, snappingEnabledValueName, IsSnappingEnabled);
                    IsUniformScaling = LoadBool(key, uniformScalingValueName, IsUniformScaling);
                }
            }
            catch
            { }
            finally
            {
                if (key != null)
                {
                    key.Close();
                }

                inLoad = false;
            }
        }

        /// <summary>
        /// A null list is ignored; otherwise the change goes through Do and can be undone.
        /// </summary>
        public void EnableCurves(IEnumerable<Curve> curves, bool enabled)
        {
            if (curves == null)
            {
                return;
            }

            Do(new EnableCurvesAction(curves, enabled));
        }

        // Return false if the operation failed
        public bool SetCurveVisible(int curveIndex, bool visibility)
        {
            Curve curve = Curves[curveIndex];

            if (visibility == curve.IsVisible)
            {
                return true; // Nothing to do
            }

            host.Effect.SetCurveVisible(curveIndex, visibility);

            if (visibility != curve.IsVisible)
            {
                return false; // Operation canceled by the user
            }

            if (CurveVisibilityChanged != null)
            {
                CurveVisibilityChanged(this, new CurveEventArgs(curve));
            }

            return true;
        }

        public void MoveNode(Node node, Point newPosition)
        {
            Do(new MoveNodeAction(node, newPosition));
        }

        // If there was a MoveSelectedNodes action as the latest modifying action, and the preceding
        // call to this method returned the same action, then the state of that action will be
        // updated, instead of an additional action added. If actions are performed in the mean time,
        // then they would be set to execute after the MoveSelectedNodes action, partly overwritting
        // the effect of the following undo or redo operations. There isn't any alternative way of
        // implementing this. If actions were to be blocked in the mean time, we would at least need to make
        // sure to finish the user operation by merging the newer actions to it, prior to executing them.
        // So the net result would be the same. The advantage of doing it this way, is only that the
        // possibility of overwriting the undo or redo operations is delayed until the actual performing of
        // the subsequent (partially overwriting) action, instead of blocking them esentially indefinitely.
        // The major downside is that the effects can be quite unexpected and hard to understand if it does happen in practice.
        public MoveSelectedNodesAction MoveSelectedNodes(Node referenceNode, Point newPosition, MoveSelectedNodesAction action)
        {
            // A drag calls this repeatedly and passes back the action it got last time. While that
            // action is still the undo stack's current entry, it is updated in place so the whole
            // drag stays one undo entry. Otherwise a new action is run, and null is returned if it
            // fails.
            if (action != null && action == undoStack.CurrentAction)
            {
                action.Update(host, newPosition);
            }
            else
            {
                action = new MoveSelectedNodesAction(referenceNode, newPosition, nodeSelection);

                if (!Do(action))
                {
                    return null;
                }
            }

            return action;
        }

        /// <summary>
        /// Redoes the next entry, then keeps redoing while the following entry is flagged
        /// IsPartOfUndoStep, so a grouped step comes back whole; a step's first action is unflagged
        /// and the later ones are flagged.
        /// </summary>
        public void Redo()
        {
            if (!undoStack.MoveNext())
            {
                return;
            }

            undoStack.CurrentAction.Do(host);

            while (undoStack.NextActionIsPartOfUndoStep)
            {
                undoStack.MoveNext();
                undoStack.CurrentAction.Do(host);
            }
        }

        /// <summary>
        /// Resetting curves, a single node or the selected nodes all go through Do, so each reset
        /// can be undone as one action.
        /// </summary>
        public void ResetCurves(IEnumerable<Curve> curves)
        {
            Do(new ResetCurvesAction(curves));
        }

        public void ResetNode(Node node)
        {
            Do(new ResetNodesAction(node));
        }

        public void ResetSelectedNodes(IEnumerable<Curve> curves)
        {
            Do(new ResetNodesAction(curves, nodeSelection));
        }

        /// <summary>
        /// Every option setter calls this, so each change is written straight away. Writes are
        /// skipped while LoadOptions is running, all six values are stored as DWORDs (booleans as 0
        /// or 1), and errors are swallowed.
        /// </summary>
        public void SaveOptions()
        {
            if (inLoad)
            {
                return;
            }

            RegistryKey key = null;

            try
            {
                key = Registry.CurrentUser.CreateSubKey(registryKeyPath);

                if (key != null)
                {
                    key.SetValue(overlayCurvesValueName, isOverlayCurves ? 1 : 0, RegistryValueKind.DWord);
                    key.SetValue(curveUnitsValueName, (uint)curveUnits, RegistryValueKind.DWord);
                    key.SetValue(axisLockedValueName, isAxisLocked ? 1 : 0, RegistryValueKind.DWord);
                    key.SetValue(snappingEnabledValueName, isSnappingEnabled ? 1 : 0, RegistryValueKind.DWord);
                    key.SetValue(uniformScalingValueName, isUniformScaling ? 1 : 0, RegistryValueKind.DWord);
                    key.SetValue(studioRgbValueName, IsStudioRgb ? 1 : 0, RegistryValueKind.DWord);
                }
            }
            catch
            { }
            finally
            {
                if (key != null)
                {
                    key.Close();
                }
            }
        }

        /// <summary>
        /// A null list clears the selection. Only visible curves are considered. Without overlay,
        /// only the last visible curve in the list is used, and the selection is cleared if none is
        /// visible.
        /// </summary>
        public void SelectAllNodes(IEnumerable<Curve> curves)
        {
            if (curves == null)
            {
                nodeSelection.Clear();
                return;
            }

            // Where is deferred, so visibility is checked when LastOrDefault or SelectAll
            // enumerates the sequence.
            curves = curves.Where(c => c.IsVisible);

            if (!IsOverlayCurves)
            {
                Curve singleCurve = curves.LastOrDefault();

                if (singleCurve == null)
                {
                    nodeSelection.Clear();
                    return;
                }

                curves = new[] { singleCurve };
            }

            nodeSelection.SelectAll(curves);
        }

        /// <summary>
        /// Selects one node without checking curve visibility. Replace clears first. Add and Toggle
        /// call LimitSelection with the node's curve when overlay is off, before changing the
        /// selection. Subtract only removes, so it makes no such call.
        /// </summary>
        public void SelectNode(SelectMode mode, Node node)
        {
            switch (mode)
            {
                case SelectMode.Replace:
                    if (!nodeSelection.IsEmpty())
                    {
                        nodeSelection.Clear();
                    }

                    nodeSelection.SelectId(node.Curve.Index, node.Id, true);

                    break;

                case SelectMode.Add:
                    if (!IsOverlayCurves)
                    {
                        nodeSelection.LimitSelection(node.Curve);
                    }

                    nodeSelection.SelectId(node.Curve.Index, node.Id, true);

                    break;

                case SelectMode.Subtract:
                    nodeSelection.SelectId(node.Curve.Index, node.Id, false);
                    break;

                case SelectMode.Toggle:
                    if (!IsOverlayCurves)
                    {
                        nodeSelection.LimitSelection(node.Curve);
                    }

                    nodeSelection.ToggleId(node.Curve.Index, node.Id);
                    break;
            }
        }

        /// <summary>
        /// Nodes on hidden curves are dropped. Without overlay, only nodes on the curve of the last
        /// remaining node are kept; for example, nodes on curves 1, 1 and 2 leave just those on
        /// curve 2. A null input clears the selection for Replace and does nothing for the other
        /// modes.
        /// </summary>
        public void SelectNodes(SelectMode mode, IEnumerable<Node> nodes)
        {
            nodes = nodes?.Where(n => n.Curve.IsVisible);
            Curve singleCurve = null;

            if (!IsOverlayCurves)
            {
                // LastOrDefault enumerates the filtered sequence once here, and the Where below
                // runs it again later. If nothing is left, singleCurve is null, so no node passes
                // the filter and LimitSelection is skipped.
                singleCurve = nodes?.LastOrDefault()?.Curve;
                nodes = nodes?.Where(n => n.Curve.Equals(singleCurve));
            }

            if (nodes == null)
            {
                if (mode == SelectMode.Replace)
                {
                    nodeSelection.Clear();
                }

                return;
            }

            switch (mode)
            {
                case SelectMode.Replace:
                    nodeSelection.Clear();
                    nodeSelection.Select(nodes, true);
                    break;

                case SelectMode.Add:
                    if (singleCurve != null)
                    {
                        nodeSelection.LimitSelection(singleCurve);
                    }

                    nodeSelection.Select(nodes, true);

                    break;

                case SelectMode.Subtract:
                    nodeSelection.Select(nodes, false);
                    break;

                case SelectMode.Toggle:
                    if (singleCurve != null)
                    {
                        nodeSelection.LimitSelection(singleCurve);
                    }

                    nodeSelection.Toggle(nodes);
                    break;
            }
        }

        public void SetNodeMode(Node node, NodeMode mode)
        {
            Do(new SetNodesModeAction(mode, node));
        }

        // See the MoveSelectedNodes function for comments about the action update mechanism.
        public SetNodeTangentAction SetNodeTangent(Node node, int tangentIndex, Vector vector, bool keepAligned, SetNodeTangentAction action)
        {
            if (action != null && action == undoStack.CurrentAction)
            {
                action.Update(host, vector, keepAligned);
            }
            else
            {
                action = new SetNodeTangentAction(node, tangentIndex, vector, keepAligned);

                if (!Do(action))
                {
                    return null;
                }
            }

            return action;
        }

        /// <summary>
        /// Passes the full Curves array, so the action covers every selected node on every curve.
        /// </summary>
        public void SetSelectedNodesMode(NodeMode mode)
        {
            Do(new SetNodesModeAction(mode, Curves, nodeSelection));
        }

        /// <summary>
        /// Selects or deselects a node, depending on whether the node
        /// is currently selected or not.
        /// </summary>
        /// <param name="node">The node to select or deselect.</param>
        public void ToggleNodeSelection(Node node)
        {
            // Uses Add or Subtract rather than SelectMode.Toggle, so selecting a node here still
            // applies the single-curve limit of Add when overlay is off.
            SelectMode mode = IsNodeSelected(node) ? SelectMode.Subtract : SelectMode.Add;
            SelectNode(mode, node);
        }

        /// <summary>
        /// Resynchronizes the UI after the effect's state has been replaced. Selection and undo
        /// history are cleared so no entry from before the reload survives. ModeChanged fires, then
        /// visibility, changed and enabled events fire for every curve, with one event-args object
        /// shared per curve. Finally WPF is asked to re-query commands such as Undo and Redo.
        /// </summary>
        public void UpdateFromEffect()
        {
            nodeSelection.Clear();
            undoStack.Clear();

            if (ModeChanged != null)
            {
                ModeChanged(this, EventArgs.Empty);
            }

            if (CurveVisibilityChanged != null || CurveIsEnabledChanged != null || CurveChanged != null)
            {
                for (int curve = 0; curve < CurveCount; curve++)
                {
                    CurveEventArgs e = null;

                    if (CurveVisibilityChanged != null)
                    {
                        e = new CurveEventArgs(Curves[curve]);
                        CurveVisibilityChanged(this, e);
                    }

                    if (CurveChanged != null)
                    {
                        if (e == null)
                        {
                            e = new CurveEventArgs(Curves[curve]);
                        }

                        CurveChanged(this, e);
                    }

                    if (CurveIsEnabledChanged != null)
                    {
                        if (e == null)
                        {
                            e = new CurveEventArgs(Curves[curve]);
                        }

                        CurveIsEnabledChanged(this, e);
                    }
                }
            }

            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Ends any open undo step and raises Undoing before anything changes. It then steps back
        /// one entry and undoes it, repeating while the undone entry was flagged. For example, a
        /// step recorded as A (unflagged), B and C (flagged) is undone as C, B, then A, and the
        /// loop stops after A. At the stack's start CurrentAction is null, which also ends the
        /// loop.
        /// </summary>
        public void Undo()
        {
            if (!undoStack.CanUndo)
            {
                return;
            }

            inUndoStep = false;
            isFirstActionInStep = false;
            OnUndoing();
            EditAction action = undoStack.CurrentAction;

            while (action != null)
            {
                undoStack.MovePrevious();
                action.Undo(host);

                if (!action.IsPartOfUndoStep)
                {
                    break;
                }

                action = undoStack.CurrentAction;
            }
        }

        #endregion

        #region Public Events

        public event EventHandler ModeChanged;
        public event EventHandler CurveUnitsChanged;
        public event EventHandler IsOverlayCurvesChanged;
        public event EventHandler<CurveEventArgs> CurveChanged;
        public event EventHandler<CurveEventArgs> CurveIsEnabledChanged;
        public event EventHandler<CurveEventArgs> CurveVisibilityChanged;
        public event EventHandler FocusedNodeChanged;
        public event EventHandler<NodesEventArgs> NodesChanged;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Handlers are attached directly to the NodeSelection instance, so they receive its
        /// collection-change notifications as they happen.
        /// </summary>
        public event NotifyCollectionChangedEventHandler SelectionChanged
        {
            add
            {
                nodeSelection.SelectionChanged += value;
            }

            remove
            {
                nodeSelection.SelectionChanged -= value;
            }
        }
        public event EventHandler Undoing;

        #endregion

        #region Public Properties

        /// <summary>
        /// A fixed array of CurveCount entries, created by the property initializer before the
        /// constructor body fills it.
        /// </summary>
        public Curve[] Curves
        {
            get;
        } = new Curve[CurveCount];

        /// <summary>
        /// The result depends on Mode at the time it is enumerated. LumaRGB yields curves 0 to 3,
        /// four curves. Every other mode yields curves 3 to 11, nine curves. Curve 3 appears in
        /// both sets.
        /// </summary>
        public IEnumerable<Curve> ActiveCurves
        {
            get
            {
                switch (Mode)
                {
                    case CurvesMode.LumaRGB:
                        for (int curveIndex = 0; curveIndex <= 3; curveIndex++)
                        {
                            yield return Curves[curveIndex];
                        }
                        yield break;

                    default:
                        for (int curveIndex = 3; curveIndex < CurveCount; curveIndex++)
                        {
                            yield return Curves[curveIndex];
                        }
                        yield break;
                }
            }
        }

        /// <summary>
        /// The effect stores strength as a fraction and the property shows it as a percentage, so
        /// setting 75 stores 0.75. PropertyChanged is raised even when the value is the same.
        /// </summary>
        public float EffectStrength
        {
            get
            {
                return ColorCurvesEffect.GetStrength() * 100.0f;
            }

            set
            {
                ColorCurvesEffect.SetStrength(value / 100.0f);
                OnPropertyChanged("EffectStrength");
            }
        }
        public bool CanRedo
        {
            get
            {
                return undoStack.CanRedo;
            }
        }
        public bool CanUndo
        {
            get
            {
                return undoStack.CanUndo;
            }
        }

        public IColorCurvesEffect ColorCurvesEffect
        {
            get;
            private set;
        }

        /// <summary>
        /// Changing units raises CurveUnitsChanged and a PropertyChanged for Is8BitUnits, the bound
        /// view of this value, and then saves the options.
        /// </summary>
        public CurveUnits CurveUnits
        {
            get
            {
                return curveUnits;
            }

            set
            {
                if (value != curveUnits)
                {
                    curveUnits = value;

                    if (CurveUnitsChanged != null)
                    {
                        CurveUnitsChanged(this, EventArgs.Empty);
                    }

                    OnPropertyChanged("Is8BitUnits");
                    SaveOptions();
                }
            }
        }

        /// <summary>
        /// The focus is held as a curve index and node id rather than as a node reference. The
        /// getter looks up the id again on every read and returns null once the reference is
        /// invalid. The setter raises FocusedNodeChanged only when the curve or id actually
        /// changes.
        /// </summary>
        public Node FocusedNode
        {
            get
            {
                if (!focusedNode.IsValid)
                {
                    return null;
                }

                return Curves[focusedNode.CurveIndex].GetNodeById(focusedNode.NodeId);
            }

            set
            {
                if (value == null)
                {
                    if (focusedNode.IsValid)
                    {
                        focusedNode = NodeIdReference.Invalid;
                        FocusedNodeChanged?.Invoke(this, EventArgs.Empty);
                    }
                }
                else if (value.Curve.Index != focusedNode.CurveIndex || value.Id != focusedNode.NodeId)
                {
                    focusedNode = new NodeIdReference(value);
                    FocusedNodeChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// The mode is stored in the effect as an int and changing it is not undoable. After a
        /// change, ModeChanged fires, then visibility and enabled events fire for every curve.
        /// </summary>
        public CurvesMode Mode
        {
            get
            {
                return (CurvesMode)ColorCurvesEffect.GetMode();
            }

            set
            {
                if (value != Mode)
                {
                    ColorCurvesEffect.SetMode((int)value);

                    if (ModeChanged != null)
                    {
                        ModeChanged(this, EventArgs.Empty);
                    }

                    if (CurveVisibilityChanged != null || CurveIsEnabledChanged != null)
                    {
                        for (int curve = 0; curve < CurveCount; curve++)
                        {
                            CurveEventArgs e = null;

                            if (CurveVisibilityChanged != null)
                            {
                                e = new CurveEventArgs(Curves[curve]);
                                CurveVisibilityChanged(this, e);
                            }

                            if (CurveIsEnabledChanged != null)
                            {
                                if (e == null)
                                {
                                    e = new CurveEventArgs(Curves[curve]);
                                }

                                CurveIsEnabledChanged(this, e);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A false value maps to Percent, so only two of the units can be chosen through this
        /// property.
        /// </summary>
        public bool Is8BitUnits
        {
            get
            {
                return CurveUnits == Draverix.Graide.ColorCurves.Gui.Curves.CurveUnits.Quantized8;
            }

            set
            {
                if (value != Is8BitUnits)
                {
                    CurveUnits = value ? Draverix.Graide.ColorCurves.Gui.Curves.CurveUnits.Quantized8 : Draverix.Graide.ColorCurves.Gui.Curves.CurveUnits.Percent;
                }
            }
        }

        public bool IsAxisLocked
        {
            get
            {
                return isAxisLocked;
            }

            set
            {
                if (value != isAxisLocked)
                {
                    isAxisLocked = value;
                    OnPropertyChanged("IsAxisLocked");
                    SaveOptions();
                }
            }
        }

        /// <summary>
        /// Turning overlay off calls LimitSelection with no argument before the change is
        /// announced; the new value is then saved.
        /// </summary>
        public bool IsOverlayCurves
        {
            get
            {
                return isOverlayCurves;
            }

            set
            {
                if (value != isOverlayCurves)
                {
                    isOverlayCurves = value;

                    if (!value)
                    {
                        nodeSelection.LimitSelection();
                    }

                    if (IsOverlayCurvesChanged != null)
                    {
                        IsOverlayCurvesChanged(this, EventArgs.Empty);
                    }

                    OnPropertyChanged("IsOverlayCurves");
                    SaveOptions();
                }
            }
        }

        /// <summary>
        /// The value lives in the effect rather than in a field, but SaveOptions still writes it
        /// alongside the other options.
        /// </summary>
        public bool IsStudioRgb
        {
            get
            {
                return ColorCurvesEffect.IsStudioRgb();
            }

            set
            {
                if (value != IsStudioRgb)
                {
                    ColorCurvesEffect.SetStudioRgb(value);
                    OnPropertyChanged("IsStudioRgb");
                    SaveOptions();
                }
            }
        }

        public bool IsSnappingEnabled
        {
            get
            {
                return isSnappingEnabled;
            }

            set
            {
                if (value != isSnappingEnabled)
                {
                    isSnappingEnabled = value;
                    OnPropertyChanged("IsSnappingEnabled");
                    SaveOptions();
                }
            }
        }

        public bool IsUniformScaling
        {
            get
            {
                return isUniformScaling;
            }

            set
            {
                if (value != isUniformScaling)
                {
                    isUniformScaling = value;
                    OnPropertyChanged("IsUniformScaling");
                    SaveOptions();
                }
            }
        }

        /// <summary>
        /// A deferred query, so visibility is read each time it is enumerated.
        /// </summary>
        public IEnumerable<Curve> VisibleCurves
        {
            get
            {
                return Curves.Where(c => c.IsVisible);
            }
        }

        /// <summary>
        /// Checks only that the clipboard holds this format; PasteNodes still validates the
        /// contents.
        /// </summary>
        public bool CanPaste
        {
            get
            {
                return Clipboard.ContainsData(typeof(Node).FullName);
            }
        }

        #endregion

        #region Private Classes

        /// <summary>
        /// The adapter that every EditAction receives. It forwards change notifications to the
        /// manager's private On* methods and exposes the curves, the effect and whether an undo
        /// step is open.
        /// </summary>
        private class Host : ICurvesActionHost
        {
            public Host(CurvesManager manager)
            {
                this.manager = manager;
            }

            #region ICurvesActionHost Members

            public void OnNodeChanged(Node node)
            {
                manager.OnNodeChanged(node);
            }

            public void OnNodesChanged(IEnumerable<NodeIndexReference> nodes)
            {
                manager.OnNodesChanged(nodes);
            }

            public void OnNodesChanged(IEnumerable<Node> nodes)
            {
                manager.OnNodesChanged(nodes);
            }

            public Node GetNode(NodeIndexReference nodeIndexReference)
            {
                // Looks a node up by its position in the curve's Nodes list; the overloads below
                // look up by node id instead.
                return manager.Curves[nodeIndexReference.CurveIndex].Nodes[nodeIndexReference.NodeIndex];
            }

            public Node GetNode(NodeIdReference nodeIdReference)
            {
                return manager.Curves[nodeIdReference.CurveIndex].GetNodeById(nodeIdReference.NodeId);
            }

            public Node GetNodeById(int curveIndex, int nodeId)
            {
                return manager.Curves[curveIndex].GetNodeById(nodeId);
            }

            public void OnCurveChanged(int curveIndex)
            {
                manager.OnCurveChanged(curveIndex);
            }

            public void OnCurveIsEnabledChanged(int curveIndex)
            {
                manager.OnCurveIsEnabledChanged(curveIndex);
            }

            public IColorCurvesEffect Effect
            {
                get
                {
                    return manager.ColorCurvesEffect;
                }
            }

            public Curve[] Curves
            {
                get
                {
                    return manager.Curves;
                }
            }

            public IEnumerable<Curve> VisibleCurves
            {
                get
                {
                    return manager.VisibleCurves;
                }
            }

            /// <summary>
            /// Gives actions read access to whether BeginUndoStep is currently in effect.
            /// </summary>
            public bool IsInUndoStep
            {
                get
                {
                    return manager.inUndoStep;
                }
            }

            #endregion

            #region Fields

            private CurvesManager manager;

            #endregion
        }

        /// <summary>
        /// A doubly linked list headed by a sentinel node whose action is null. currentNode is the
        /// last action done; any nodes after it are redo entries. Count counts actions from the
        /// sentinel up to currentNode, so redo entries are not included.
        /// </summary>
        private class UndoStack
        {
            #region Constructors

            public UndoStack()
            {
                currentNode = startNode;
            }

            #endregion

            #region Public Constants

            /// <summary>
            /// The most undoable actions kept; AddAction trims from the oldest end when Count goes
            /// above this.
            /// </summary>
            public const int maxSize = 256;

            #endregion

            #region Private Functions

            /// <summary>
            /// Removes actions from the oldest end, carrying on past flagged actions and stopping
            /// after the first removed action that is not flagged. If the next node to remove is
            /// currentNode, the whole history is cleared instead.
            /// </summary>
            private void DiscardNodes()
            {
                while (startNode.nextNode != null)
                {
                    // Reaching currentNode means trimming would remove the action that is current,
                    // so the list is emptied.
                    if (startNode.nextNode == currentNode)
                    {
                        Clear();
                        return;
                    }

                    EditAction action = startNode.nextNode.action;
                    startNode.nextNode.Remove();
                    Count--;

                    if (!action.IsPartOfUndoStep)
                    {
                        break;
                    }
                }
            }

            #endregion

            #region Methods

            /// <summary>
            /// Linking the new node after currentNode replaces that node's nextNode, which drops
            /// any redo entries beyond it. The loop then trims until Count is at most maxSize.
            /// </summary>
            public void AddAction(EditAction action)
            {
                currentNode = new Node(action, currentNode);
                Count++;

                while (Count > maxSize)
                {
                    DiscardNodes();
                }
            }

            /// <summary>
            /// Unlinking everything after the sentinel drops both undo and redo entries.
            /// </summary>
            public void Clear()
            {
                startNode.nextNode = null;
                currentNode = startNode;
                Count = 0;
            }

            // Return false if no action was left.
            public bool MovePrevious()
            {
                if (currentNode == startNode)
                {
                    return false;
                }

                currentNode = currentNode.previousNode;
                Count--;
                return true;
            }

            // Return false if no action was left.
            public bool MoveNext()
            {
                // Count goes up as the cursor moves forward, since the action moved onto becomes
                // undoable again.
                if (currentNode.nextNode == null)
                {
                    return false;
                }

                currentNode = currentNode.nextNode;
                Count++;
                return true;
            }

            #endregion

            #region Properties

            public bool CanUndo
            {
                get
                {
                    return currentNode != startNode;
                }
            }

            public bool CanRedo
            {
                get
                {
                    return currentNode.nextNode != null;
                }
            }

            public int Count
            {
                get;
                private set;
            }

            /// <summary>
            /// Returns null at the sentinel, which is what ends Undo's loop.
            /// </summary>
            public EditAction CurrentAction
            {
                get
                {
                    return currentNode.action;
                }
            }

            public bool NextActionIsPartOfUndoStep
            {
                get
                {
                    // Null-safe, and false at the end of the list.
                    return currentNode.nextNode?.action?.IsPartOfUndoStep ?? false;
                }
            }

            #endregion

            #region Private Classes

            private class Node
            {
                /// <summary>
                /// Linking into previousNode overwrites its existing nextNode; AddAction relies on
                /// this to drop redo entries.
                /// </summary>
                public Node(EditAction action, Node previousNode)
                {
                    this.action = action;
                    this.previousNode = previousNode;

                    if (previousNode != null)
                    {
                        previousNode.nextNode = this;
                    }
                }

                /// <summary>
                /// Splices the node out and clears its fields so it no longer holds the action or
                /// its neighbours.
                /// </summary>
                public void Remove()
                {
                    if (previousNode != null)
                    {
                        previousNode.nextNode = nextNode;
                    }

                    if (nextNode != null)
                    {
                        nextNode.previousNode = previousNode;
                    }

                    action = null;
                    previousNode = null;
                    nextNode = null;
                }

                #region Fields

                public EditAction action;
                public Node previousNode;
                public Node nextNode;

                #endregion
            }

            #endregion

            #region Fields

            private Node currentNode;
            /// <summary>
            /// Sentinel with no action; currentNode points here whenever nothing can be undone.
            /// </summary>
            private readonly Node startNode = new Node(null, null);

            #endregion
        }

        #endregion

        #region Private Functions

        private void OnCurveChanged(int curveIndex)
        {
            // Selection entries for the curve are purged first, so CurveChanged handlers see the
            // purged selection.
            nodeSelection.PurgeCurve(curveIndex);

            if (CurveChanged != null)
            {
                CurveChanged(this, new CurveEventArgs(Curves[curveIndex]));
            }
        }

        private void OnCurveIsEnabledChanged(int curveIndex)
        {
            if (CurveIsEnabledChanged != null)
            {
                CurveIsEnabledChanged(this, new CurveEventArgs(Curves[curveIndex]));
            }
        }

        private void OnNodeChanged(Node node)
        {
            if (NodesChanged != null)
            {
                NodesChanged(this, new NodesEventArgs(node));
            }
        }

        private void OnNodesChanged(IEnumerable<Node> nodes)
        {
            if (NodesChanged != null)
            {
                NodesChanged(this, new NodesEventArgs(nodes.ToArray()));
            }
        }

        private void OnNodesChanged(IEnumerable<NodeIndexReference> nodes)
        {
            if (NodesChanged != null)
            {
                // Index references are turned into nodes when the notification fires, using the
                // curves' current node lists.
                Node[] nodesArray = nodes.Select(r => Curves[r.CurveIndex].Nodes[r.NodeIndex]).ToArray();
                NodesChanged(this, new NodesEventArgs(nodesArray));
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void OnUndoing()
        {
            if (Undoing != null)
            {
                Undoing(this, EventArgs.Empty);
            }
        }

        // Return false if the action failed to execute.
        private bool Do(EditAction action)
        {
            if (action.Do(host))
            {
                if (inUndoStep)
                {
                    if (isFirstActionInStep)
                    {
                        isFirstActionInStep = false;
                    }
                    else
                    {
                        action.IsPartOfUndoStep = true;
                    }
                }

                undoStack.AddAction(action);
                return true;
            }

            return false;
        }

        private static bool LoadBool(RegistryKey key, string valueName, bool defaultValue)
        {
            // Any non-zero stored number reads as true; the default is passed on as 1 or 0.
            return LoadUint(key, valueName, (uint)(defaultValue ? 1 : 0)) != 0;
        }

        /// <summary>
        /// Any exception while reading or converting the value returns defaultValue.
        /// </summary>
        private static uint LoadUint(RegistryKey key, string valueName, uint defaultValue)
        {
            try
            {
                return Convert.ToUInt32(key.GetValue(valueName));
            }
            catch
            {
                return defaultValue;
            }
        }

        #endregion

        #region Fields

        private NodeSelection nodeSelection;
        private Host host;

        /// <summary>
        /// Read by SaveOptions and set by LoadOptions for the whole duration of a load.
        /// </summary>
        private bool inLoad; // True if options are currently being loaded (or initialized to default values). Can be used to avoid saving settings back unnecessarily.
        /// <summary>
        /// inUndoStep is set between BeginUndoStep and EndUndoStep (or Undo); isFirstActionInStep
        /// stays true until the step's first action is recorded.
        /// </summary>
        private bool inUndoStep;
        private bool isFirstActionInStep;

        private bool isOverlayCurves;
        private CurveUnits curveUnits;
        private bool isAxisLocked;
        private bool isSnappingEnabled;
        private bool isUniformScaling;

        /// <summary>
        /// Starts invalid, so FocusedNode returns null until a node is focused.
        /// </summary>
        private NodeIdReference focusedNode = NodeIdReference.Invalid;
        private UndoStack undoStack = new UndoStack();

        /// <summary>
        /// Path under HKEY_CURRENT_USER used both to load and to save the option values named
        /// below.
        /// </summary>
        private const string registryKeyPath = @"SOFTWARE\DraveRix\Graide Color Curves";
        private const string overlayCurvesValueName = "OverlayCurves";
        private const string curveUnitsValueName = "CurveUnits";
        private const string axisLockedValueName = "AxisLocked";
        private const string snappingEnabledValueName = "SnappingEnabled";
        private const string uniformScalingValueName = "UniformScaling";
        private const string studioRgbValueName = "StudioRGB";

        #endregion
    }
}
