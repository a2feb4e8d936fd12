/*
 * Draws one color curve on a canvas as a Bezier path with node thumbs, tangent handles and
 * extension lines, and turns mouse and key input into edits sent to a CurvesManager. Node
 * positions in curve parameter space are mapped to pixels by displayTransform, which is rebuilt on
 * each size change. Mouse positions are mapped back through its inverse, parameterTransform,
 * before axis locking and snapping. The manager's change events call UpdateCurve, which resizes
 * the NodeElements list to the curve's node count and refreshes each node's shapes. Drags move
 * from None to PreDragThumb on a press, to DragThumb once the mouse moves a pixel, and back to
 * None on release, undo or a curve change.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Draverix.Graide.ColorCurves.Gui.Curves;
using Draverix.Graide.Gui;

namespace Draverix.Graide.ColorCurves.Gui
{
	class CurvePath : Canvas
	{
		/// <summary>
		/// Resource keys resolved with TryFindResource in the Loaded handler. The tangent line and
		/// thumb shadow keys are also resolved when NodeElements creates those shapes.
		/// </summary>
		private static readonly string curveStyleKey         = "Curve";
		private static readonly string curveShadowStyleKey   = "CurveShadow";
		private static readonly string extendLineStyleKey    = "ExtendLine";
		private static readonly string extendLineHitZoneKey  = "ExtendLineHitZone";
		private static readonly string tangentLineStyleKey   = "TangentLine";
		private static readonly string thumbShadowStyleKey   = "ThumbShadow";
		private static readonly string highlightAreaStyleKey = "HighlightArea";
		private static readonly string highlightLineStyleKey = "HighlightLine";

		/// <summary>
		/// Reuses Control.PaddingProperty with a default of 8 pixels on every side. It feeds the
		/// pixel mapping in UpdateDisplayTransformation and the path offsets in OnPropertyChanged.
		/// </summary>
		public static readonly DependencyProperty PaddingProperty   = Control.PaddingProperty.AddOwner(typeof(CurvePath), new FrameworkPropertyMetadata(new Thickness(8), FrameworkPropertyMetadataOptions.AffectsRender));
		/// <summary>
		/// Read-only outside the class. The Curve setter replaces it with a frozen solid brush in
		/// the curve's color.
		/// </summary>
		private static readonly DependencyPropertyKey CurveBrushPropertyKey = DependencyProperty.RegisterReadOnly("CurveBrush", typeof(Brush), typeof(CurvePath), new PropertyMetadata(Brushes.White));
		public static readonly DependencyProperty CurveBrushProperty = CurveBrushPropertyKey.DependencyProperty;
		/// <summary>
		/// Shares ColorCurvesGui's property. Every change goes through OnHighlightColorChanged,
		/// which places the highlight lines and area.
		/// </summary>
		public static readonly DependencyProperty HighlightColorProperty = ColorCurvesGui.HighlightColorProperty.AddOwner(typeof(CurvePath), new PropertyMetadata(null, OnHighlightColorChanged));

		/// <summary>
		/// Distance the mouse must move from the press point before a pre-drag becomes a real drag.
		/// It is compared with &gt;=, so a move of 0.6 by 0.4 pixels stays a pre-drag, and a move
		/// of 1.0 pixel on either axis starts the drag.
		/// </summary>
		private const double dragThreshold = 1; // pixels
		/// <summary>
		/// Compared with &gt;. Until the mouse has moved more than one pixel on an axis, the lock
		/// direction is picked again on each move and not stored.
		/// </summary>
		private const double axisLockThreshold = 1; // pixels

		/// <summary>
		/// Edits happen only in DragThumb. PreDragThumb holds mouse capture and the press point but
		/// has not changed the curve yet.
		/// </summary>
		enum DragMode
		{
			None,
			PreDragThumb,
			DragThumb,
		}

		/// <summary>
		/// Horizontal pins Y to the press point, so only X changes. Vertical pins X, so only Y
		/// changes.
		/// </summary>
		enum LockedAxis
		{
			None,
			Horizontal,
			Vertical,
		}

		private Curve curve;
		/// <summary>
		/// One figure shared by curvePath and shadowPath, so updating it redraws both. Segment i is
		/// the Bezier from node i to node i+1 and is owned by nodeElements[i].segmentRight.
		/// </summary>
		private PathFigure curveFigure = new PathFigure();
		private Path curvePath = new Path();
		private Path shadowPath = new Path();
		private Line leftExtendLine = new Line();
		/// <summary>
		/// The hit zones duplicate the extension lines and serve as their click and cursor targets.
		/// </summary>
		private Line leftExtendHitZone = new Line();
		private Line rightExtendLine = new Line();
		private Line rightExtendHitZone = new Line();
		/// <summary>
		/// After UpdateCurve, entry i holds the shapes for curve.Nodes[i]. Entries are added and
		/// removed only at the end, so each one keeps its index.
		/// </summary>
		private List<NodeElements> nodeElements = new List<NodeElements>();
		private ExtendElements extendElements = new ExtendElements();

		private CurvesManager curvesManager;
		private DragMode dragMode = DragMode.None;
		/// <summary>
		/// Press point in canvas pixels. The drag threshold and axis lock both measure from it.
		/// </summary>
		private Point dragMouseOrigin;
		/// <summary>
		/// The edit action returned by the manager during a drag. It is passed back on each move so
		/// the whole drag updates one action. It is null until the first move of a drag.
		/// </summary>
		private EditAction dragAction;
		private Control draggedObject;
		/// <summary>
		/// True only while OnMouseMove adds a node. It stops the CurveChanged handler from ending
		/// the drag that is being started.
		/// </summary>
		private bool addingNode = false;
		/// <summary>
		/// Thumb position minus press point, in pixels. Adding it to later mouse positions keeps
		/// the grab offset, so the thumb does not jump onto the pointer.
		/// </summary>
		private Vector draggedObjectOffset;
		private LockedAxis lockedAxis;
		/// <summary>
		/// Scale followed by Translate, mapping curve parameters to canvas pixels.
		/// UpdateDisplayTransformation reads the children by index, so their order is fixed here.
		/// </summary>
		private TransformGroup displayTransform;
		private GeneralTransform parameterTransform;
		private Cursor addCursor, deleteCursor;
		private Line highlightLine1 = new Line();
		private Line highlightLine2 = new Line();
		private PathFigure highlightFigure = new PathFigure();
		private Path highlightPath = new Path();


		/// <summary>
		/// Children are drawn in insertion order, later ones on top: shadow, highlight area and
		/// lines, curve, extension lines, then hit zones. Node thumbs and tangents are added later
		/// by NodeElements, so they sit above all of these.
		/// </summary>
		public CurvePath()
		{
			// display transform
			displayTransform = new TransformGroup();
			displayTransform.Children.Add(new ScaleTransform());
			displayTransform.Children.Add(new TranslateTransform());

			// curve path
			curvePath.Data = new PathGeometry(new PathFigure[] { curveFigure });
			// Same curveFigure as curvePath, so the shadow follows every change to the curve
			// without extra work.
			shadowPath.Data = new PathGeometry(new PathFigure[] { curveFigure });
			highlightPath.Data = new PathGeometry(new PathFigure[] { highlightFigure });
			Children.Add(shadowPath);
			Children.Add(highlightPath);
			Children.Add(highlightLine1);
			Children.Add(highlightLine2);
			Children.Add(curvePath);
			Children.Add(leftExtendLine);
			Children.Add(rightExtendLine);
			Children.Add(leftExtendHitZone);
			Children.Add(rightExtendHitZone);

			// Styles and the keyboard hooks need the element tree and its resources, so they are
			// set up in Loaded and not in the constructor.
			Loaded += CurvePath_Loaded;
		}


		#region event handlers

		/// <summary>
		/// Reacts only to this canvas's curve. Hiding it disables the canvas, which stops mouse
		/// input, and cancels any drag in progress.
		/// </summary>
		private void CurvesManager_CurveVisibilityChanged(object sender, CurveEventArgs e)
		{
			if (object.Equals(e.Curve, curve))
			{
				IsEnabled = curve.IsVisible;
				if (!curve.IsVisible)
					StopDrag();
			}
		}

		/// <summary>
		/// During a drag, changes made by the manager end the drag. The exception is the AddNode
		/// call in OnMouseMove, whose drag must continue.
		/// </summary>
		private void CurvesManager_CurveChanged(object sender, CurveEventArgs e)
		{
			if (object.Equals(e.Curve, curve))
			{
				if (!addingNode)
					StopDrag();
				UpdateCurve();
			}
		}

		/// <summary>
		/// Redraws once per event, however many of the changed nodes belong to this curve.
		/// </summary>
		private void CurvesManager_NodeChanged(object sender, NodesEventArgs e)
		{
			foreach (Node node in e.Nodes)
				if (object.Equals(node.Curve, curve))
				{
					UpdateCurve();
					break;
				}
		}

		private void CurvesManager_SelectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Reset recomputes every thumb from the manager. Add and Remove touch only thumbs
			// whose NodeIndex matches a listed node of this curve.
			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Reset:
					for (int index = 0; index < nodeElements.Count; index += 1)
					{
						NodeElements elements = nodeElements[index];
						// The index check guards thumbs beyond the curve's current node count,
						// which are left unselected.
						elements.nodeThumb.IsSelected = index < curve.Nodes.Count && curvesManager.IsNodeSelected(curve.Nodes[index]);
					}
					break;
				case NotifyCollectionChangedAction.Add:
					foreach (Node node in e.NewItems)
					{
						if (object.Equals(node.Curve, curve))
							foreach (NodeElements elements in nodeElements)
								if (elements.nodeThumb.NodeIndex == node.Index)
								{
									elements.nodeThumb.IsSelected = true;
									break;
								}
					}
					break;
				case NotifyCollectionChangedAction.Remove:
					foreach (Node node in e.OldItems)
					{
						if (object.Equals(node.Curve, curve))
							foreach (NodeElements elements in nodeElements)
								if (elements.nodeThumb.NodeIndex == node.Index)
								{
									elements.nodeThumb.IsSelected = false;
									break;
								}
					}
					break;
			}
		}

		/// <summary>
		/// Ends any drag before an undo. This clears dragAction, so the next move cannot keep
		/// extending an action the undo has reverted.
		/// </summary>
		private void CurvesManager_Undoing(object sender, EventArgs e)
		{
			StopDrag();
		}

		/// <summary>
		/// Applies styles to the canvas's own shapes. NodeElements created before Loaded, for
		/// example by setting Curve, are restyled through UpdateStyles.
		/// </summary>
		private void CurvePath_Loaded(object sender, RoutedEventArgs e)
		{
			curvePath.Style = (Style)TryFindResource(curveStyleKey);
			shadowPath.Style = (Style)TryFindResource(curveShadowStyleKey);
			leftExtendLine.Style = (Style)TryFindResource(extendLineStyleKey);
			leftExtendHitZone.Style = (Style)TryFindResource(extendLineHitZoneKey);
			rightExtendLine.Style = (Style)TryFindResource(extendLineStyleKey);
			rightExtendHitZone.Style = (Style)TryFindResource(extendLineHitZoneKey);
			highlightPath.Style = (Style)TryFindResource(highlightAreaStyleKey);
			highlightLine1.Style = (Style)TryFindResource(highlightLineStyleKey);
			highlightLine2.Style = highlightLine1.Style;

			foreach (NodeElements element in nodeElements)
				element.UpdateStyles(this);

			addCursor = (Cursor)GraideGui.Resources["AddCursor"];
			deleteCursor = (Cursor)GraideGui.Resources["DeleteCursor"];

			ColorCurvesGui curveEditor = GraideGui.FindLogicalAncestor<ColorCurvesGui>(this);
			// Preview handlers on the ancestor editor catch modifier keys even when this canvas
			// does not have keyboard focus. Loaded comes again after each Unloaded, so the handlers
			// are taken off first and never added twice.
			Keyboard.RemovePreviewKeyDownHandler(curveEditor, ColorCurvesGui_PreviewKey);
			Keyboard.RemovePreviewKeyUpHandler(curveEditor, ColorCurvesGui_PreviewKey);
			Keyboard.AddPreviewKeyDownHandler(curveEditor, ColorCurvesGui_PreviewKey);
			Keyboard.AddPreviewKeyUpHandler(curveEditor, ColorCurvesGui_PreviewKey);
		}

		private void ColorCurvesGui_PreviewKey(object sender, KeyEventArgs e)
		{
			// Alt is reported as Key.System with the real key in SystemKey. It only changes the
			// cursor, between arrow and delete.
			if (e.Key == Key.System && (e.SystemKey == Key.LeftAlt || e.SystemKey == Key.RightAlt))
			{
				UpdateCursor(Mouse.GetPosition(this));
				return;
			}
			// Shift inverts snapping. During a drag a move is replayed so the dragged thumb snaps
			// or unsnaps at once, without waiting for the mouse to move.
			if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
			{
				UpdateCursor(Mouse.GetPosition(this));
				if (dragMode == DragMode.DragThumb)
					OnMouseMove(new MouseEventArgs(Mouse.PrimaryDevice, 0)); // re-trigger mouse move
				return;
			}
			// Ctrl inverts the axis lock. A replay is needed only when an axis has already been
			// locked, which happens only in node drags.
			if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
			{
				if (dragMode != DragMode.None && lockedAxis != LockedAxis.None)
					OnMouseMove(new MouseEventArgs(Mouse.PrimaryDevice, 0)); // re-trigger mouse move
				return;
			}
		}

		#endregion


		/// <summary>
		/// Converts a mouse position to a position in the curve's parameter space, taking the current key
		/// modifiers into account (pass a zero vector to ignore snapping).
		/// </summary>
		private Point GetDataPosition(Point mousePosition, Vector mouseOffset = default(Vector), bool allowInvertSnap = true, bool allowLockAxis = false)
		{
			// Axis locking applies only to callers that ask for it, and only during a drag. Ctrl
			// inverts the manager's IsAxisLocked setting.
			if (allowLockAxis && dragMode != DragMode.None)
			{
				bool lockKeyHeld = curvesManager.IsAxisLocked;
				if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
					lockKeyHeld = !lockKeyHeld;

				if (lockKeyHeld)
				{
					// Until an axis is chosen, the smaller movement is zeroed on each move. For
					// example, with origin (100,100) and mouse (103,101), deltaX is 3 and deltaY
					// is 1, so Y is pinned at 100. Because 3 > 1, Horizontal is locked.
					if (lockedAxis == LockedAxis.None)
					{
						double deltaX = Math.Abs(mousePosition.X - dragMouseOrigin.X);
						double deltaY = Math.Abs(mousePosition.Y - dragMouseOrigin.Y);
						if (deltaX < deltaY)
							mousePosition.X = dragMouseOrigin.X;
						else
							mousePosition.Y = dragMouseOrigin.Y;
						if (deltaX > axisLockThreshold || deltaY > axisLockThreshold)
						{
							if (deltaX < deltaY)
								lockedAxis = LockedAxis.Vertical;
							else
								lockedAxis = LockedAxis.Horizontal;
						}
					}
					else
					{
						// Once set, the lock lasts for the rest of the drag. Only StartPreDrag
						// resets it to None.
						if (lockedAxis == LockedAxis.Horizontal)
							mousePosition.Y = dragMouseOrigin.Y;
						else if (lockedAxis == LockedAxis.Vertical)
							mousePosition.X = dragMouseOrigin.X;
					}
				}
			}

			// The offset is added in pixels before the inverse transform, so the grab offset is
			// kept in screen space.
			Point newNodePosition = parameterTransform.Transform(mousePosition + mouseOffset);
			bool snappingEnabled = curvesManager.IsSnappingEnabled;
			// allowInvertSnap is false for Shift-click node insertion, where Shift is the add
			// modifier and must not also flip snapping.
			if (allowInvertSnap && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
				snappingEnabled = !snappingEnabled;
			if (snappingEnabled)
				newNodePosition = Snap(newNodePosition);
			return newNodePosition;
		}

		#region properties

		/// <summary>
		/// A null curve disables the canvas and skips the brush and shape update.
		/// </summary>
		public Curve Curve
		{
			get { return curve; }
			set
			{
				curve = value;
				IsEnabled = curve != null && curve.IsVisible;
				if (curve != null)
				{
					CurveBrush = new SolidColorBrush(curve.Color);
					CurveBrush.Freeze();
					UpdateCurve();
				}
				InvalidateVisual();
			}
		}

		public Brush CurveBrush
		{
			get { return (Brush)GetValue(CurveBrushProperty); }
			private set { SetValue(CurveBrushPropertyKey, value); }
		}

		public CurvesManager CurvesManager
		{
			get { return curvesManager; }
			set
			{
				// The old manager is passed along so its event handlers can be removed before the
				// new ones are added.
				CurvesManager oldManager = curvesManager;
				curvesManager = value;
				OnCurvesManagerChanged(oldManager, value);
			}
		}

		public MultiColor HighlightColor
		{
			get { return (MultiColor)GetValue(HighlightColorProperty); }
			set { SetValue(HighlightColorProperty, value); }
		}

		public Thickness Padding
		{
			get { return (Thickness)GetValue(PaddingProperty); }
			set { SetValue(PaddingProperty, value); }
		}

		#endregion

		/// <summary>
		/// Returns null for a null node, a node of another curve, or an index outside the current
		/// thumb list.
		/// </summary>
		public NodeThumb GetNodeThumb(Node node)
		{
			if (node == null || node.Curve.Index != curve.Index)
				return null;
			if (node.Index >= 0 && node.Index < nodeElements.Count)
				return nodeElements[node.Index].nodeThumb;
			return null;
		}

		/// <summary>
		/// Setting the same manager again removes and re-adds each handler, so it stays subscribed
		/// once.
		/// </summary>
		private void OnCurvesManagerChanged(CurvesManager oldManager, CurvesManager newManager)
		{
			if (oldManager != null)
			{
				oldManager.CurveChanged -= CurvesManager_CurveChanged;
				oldManager.NodesChanged -= CurvesManager_NodeChanged;
				oldManager.SelectionChanged -= CurvesManager_SelectionChanged;
				oldManager.Undoing -= CurvesManager_Undoing;
				oldManager.CurveVisibilityChanged -= CurvesManager_CurveVisibilityChanged;
			}
			if (newManager != null)
			{
				newManager.CurveChanged += CurvesManager_CurveChanged;
				newManager.NodesChanged += CurvesManager_NodeChanged;
				newManager.SelectionChanged += CurvesManager_SelectionChanged;
				newManager.Undoing += CurvesManager_Undoing;
				newManager.CurveVisibilityChanged += CurvesManager_CurveVisibilityChanged;
			}
		}

		/// <summary>
		/// A null color hides all highlight shapes. A single color shows one vertical line. A range
		/// shows two lines and fills the area between them under the curve.
		/// </summary>
		private static void OnHighlightColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			CurvePath curvePath = (CurvePath)d;
			Line line1 = curvePath.highlightLine1;
			Line line2 = curvePath.highlightLine2;
			Path highlightPath = curvePath.highlightPath;
			MultiColor color = (MultiColor)e.NewValue;
			if (color == null)
			{
				line1.Visibility = Visibility.Hidden;
				line2.Visibility = Visibility.Hidden;
				highlightPath.Visibility = Visibility.Hidden;
			}
			else if (!color.IsRange)
			{
				line1.Visibility = Visibility.Visible;
				line2.Visibility = Visibility.Hidden;
				highlightPath.Visibility = Visibility.Hidden;

				// Reads the color's component on the curve's input axis and draws a line from the
				// bottom padding edge up to the curve's value there.
				float colorIndex = color[curvePath.curve.InputAxis];
				Point point = new Point(colorIndex, curvePath.Curve.GetValue(colorIndex));
				point = curvePath.displayTransform.Transform(point);
				line1.X1 = point.X;
				// Bottom of the line at the lower padding edge in pixels, independent of the
				// curve's value.
				line1.Y1 = curvePath.ActualHeight - curvePath.Padding.Bottom;
				line1.X2 = line1.X1;
				line1.Y2 = point.Y;
			}
			else
			{
				line1.Visibility = Visibility.Visible;
				line2.Visibility = Visibility.Visible;
				highlightPath.Visibility = Visibility.Visible;

				// minimum
				double color1 = color.GetMinimum(curvePath.curve.InputAxis);
				double color2 = color.GetMaximum(curvePath.curve.InputAxis);
				// index1 and index2 bound the loop below, which adds one Bezier per node lying
				// between the two ends of the range.
				int index1 = curvePath.Curve.FindNodeIndex((float)color1);
				int index2 = curvePath.Curve.FindNodeIndex((float)color2);
				double value1 = curvePath.Curve.GetValue(color1);
				double value2 = curvePath.Curve.GetValue(color2);
				// slope1 is the first control offset leaving the range start, and slope2 is the
				// second control offset arriving at the range end.
				Vector slope1 = curvePath.Curve.GetTangent(color1, 1);
				Vector slope2 = curvePath.Curve.GetTangent(color2, 0);

				// draw lines
				Point point = curvePath.displayTransform.Transform(new Point(color1, value1));
				line1.X1 = point.X;
				line1.Y1 = curvePath.ActualHeight - curvePath.Padding.Bottom;
				line1.X2 = line1.X1;
				line1.Y2 = point.Y;

				point = curvePath.displayTransform.Transform(new Point(color2, value2));
				line2.X1 = point.X;
				line2.Y1 = line1.Y1;
				line2.X2 = line2.X1;
				line2.Y2 = point.Y;

				// draw highlight area
				PathFigure figure = curvePath.highlightFigure;
				// The outline runs up line1, along the curve to color2, and down line2. Each
				// segment is added with isStroked false, so only the fill shows and the two Line
				// shapes draw the edges.
				figure.StartPoint = new Point(line1.X1, line1.Y1);
				figure.Segments.Clear();
				figure.Segments.Add(new LineSegment(new Point(line1.X2, line1.Y2), false));

				double prevX = color1;
				double prevY = value1;
				double prevSlopeX = slope1.X;
				double prevSlopeY = slope1.Y;
				// Each Bezier uses the previous point's right offset as its first control and the
				// node's Left as its second. With index1 = 2 and index2 = 4, the loop adds color1
				// to node 2 and node 2 to node 3, and the final segment adds node 3 to color2.
				for (int index = index1; index < index2; index += 1)
				{
					Node node = curvePath.Curve.Nodes[index];
					Point nodePos = node.Position;
					figure.Segments.Add(new BezierSegment(curvePath.displayTransform.Transform(new Point(prevX + prevSlopeX, prevY + prevSlopeY)), curvePath.displayTransform.Transform(nodePos + node.Left), curvePath.displayTransform.Transform(nodePos), false));
					prevX = nodePos.X;
					prevY = nodePos.Y;
					prevSlopeX = node.Right.X;
					prevSlopeY = node.Right.Y;
				}
				// The end point reuses line2's top, which is already in pixels, so it is not
				// transformed again.
				figure.Segments.Add(new BezierSegment(curvePath.displayTransform.Transform(new Point(prevX + prevSlopeX, prevY + prevSlopeY)), curvePath.displayTransform.Transform(new Point(color2 + slope2.X, value2 + slope2.Y)), new Point(line2.X2, line2.Y2), false));
				figure.Segments.Add(new LineSegment(new Point(line2.X1, line2.Y1), false));
			}
		}

		/// <summary>
		/// Snaps a node position to the closest point on the snapping grid.
		/// </summary>
		private Point Snap(Point newNodePosition)
		{
			// Rounds each coordinate to the nearest multiple of 1/resolution for its axis. With a
			// resolution of 10, X = 0.437 becomes round(4.37) / 10 = 0.4.
			double resolutionX = curvesManager.GetSnapResolution(Curve.InputAxis);
			double resolutionY = curvesManager.GetSnapResolution(Curve.OutputAxis);
			return new Point(Math.Round(newNodePosition.X * resolutionX) / resolutionX, Math.Round(newNodePosition.Y * resolutionY) / resolutionY);
		}

		private void UpdateCurve()
		{
			// Grows and shrinks only at the end of the list, so the shapes for surviving nodes are
			// reused in place.
			while (nodeElements.Count < curve.Nodes.Count)
				nodeElements.Add(new NodeElements());
			while (nodeElements.Count > curve.Nodes.Count)
			{
				nodeElements[nodeElements.Count - 1].Remove(this);
				nodeElements.RemoveAt(nodeElements.Count - 1);
			}

			// Goes in ascending order so each segment is inserted into curveFigure after those of
			// earlier nodes.
			for (int index = 0; index < curve.Nodes.Count; index += 1)
				nodeElements[index].UpdateFromCurve(this, index, displayTransform);

			// Hue curves also draw the wrap-around pieces that join the last node to the first
			// across the hue range.
			if (curve.InputAxis == Axis.Hue)
				extendElements.Update(this, displayTransform);
		}

		private void UpdateDisplayTransformation()
		{
			// display transformation
			double left, right, bottom, top;
			// The curve maps the unit corners (0,0) and (1,1) to its parameter bounds, which
			// become the padded drawing area.
			curve.MapCurveParameter(new Point(0, 0), out left, out bottom);
			curve.MapCurveParameter(new Point(1, 1), out right, out top);
			ScaleTransform scale = (ScaleTransform)displayTransform.Children[0];
			// The minus 1 and the half-pixel shifts place the bounds on pixel centres. For
			// example, with a width of 216, padding 8 and bounds 0 and 1, ScaleX is 199 and X runs
			// from 8.5 to 207.5. ScaleY is negative, so higher values are drawn higher on screen.
			scale.ScaleX = (RenderSize.Width - Padding.Left - Padding.Right - 1) / (right - left);
			scale.ScaleY = -(RenderSize.Height - Padding.Bottom - Padding.Top - 1) / (top - bottom);
			TranslateTransform translate = (TranslateTransform)displayTransform.Children[1];
			translate.X = Padding.Left + 0.5 + left * scale.ScaleX;
			translate.Y = RenderSize.Height - Padding.Bottom - 0.5 - bottom * scale.ScaleY;

			// parameter transformation
			parameterTransform = displayTransform.Inverse;
		}

		/// <summary>
		/// The cursor only changes while no drag is running, and only for Alt alone or Shift alone,
		/// because the modifiers are matched exactly.
		/// </summary>
		private void UpdateCursor(Point mousePosition)
		{
			Cursor newCursor = Cursors.Arrow;
			if (dragMode == DragMode.None)
			{
				ModifierKeys keys = Keyboard.Modifiers;
				switch (keys)
				{
					case ModifierKeys.Alt:
						// The hit element may be a part inside a thumb's template, so the search
						// walks up to the NodeThumb.
						if (GraideGui.FindVisualAncestor<NodeThumb>(InputHitTest(mousePosition) as DependencyObject) != null)
							newCursor = deleteCursor;
						break;
					case ModifierKeys.Shift:
						IInputElement hitObject = InputHitTest(mousePosition);
						// Any Path child, or either extension hit zone, counts as a place where
						// Shift-click adds a node.
						if (hitObject is Path || hitObject == leftExtendHitZone || hitObject == rightExtendHitZone)
							newCursor = addCursor;
						break;
				}
			}
			// Assigns only on change, since this runs on every mouse move.
			if (Cursor != newCursor)
				Cursor = newCursor;
		}

		/// <summary>
		/// A null thumb means the press was on the curve itself. A node is created only if the drag
		/// starts, and the offset is zero. For example, a thumb at (50,80) pressed at (53,78) gives
		/// an offset of (-3,2).
		/// </summary>
		private void StartPreDrag(Control thumb, Point mousePosition)
		{
			if (thumb != null && !(thumb is NodeThumb) && !(thumb is TangentThumb))
				throw new ArgumentException("thumb");
			StopDrag();
			NodeThumb nodeThumb = thumb as NodeThumb;
			if (nodeThumb != null)
				nodeThumb.IsDragged = true;
			if (thumb != null)
			{
				Point thumbMousePosition = new Point(Canvas.GetLeft(thumb), Canvas.GetTop(thumb));
				draggedObjectOffset = thumbMousePosition - mousePosition;
			}
			else
			{
				draggedObjectOffset = new Vector();
			}
			dragMouseOrigin = mousePosition;
			draggedObject = thumb;
			dragMode = DragMode.PreDragThumb;
			lockedAxis = LockedAxis.None;
			// Capture keeps moves and the release arriving here even when the pointer leaves the
			// canvas.
			CaptureMouse();
		}

		/// <summary>
		/// Must follow StartPreDrag. Clearing dragAction makes the first move create a new action.
		/// For a newly added node, the passed thumb replaces the null draggedObject.
		/// </summary>
		private void StartDrag(Control thumb)
		{
			if (dragMode != DragMode.PreDragThumb)
				throw new InvalidOperationException();
			dragMode = DragMode.DragThumb;
			dragAction = null;
			NodeThumb nodeThumb = thumb as NodeThumb;
			if (nodeThumb != null)
			{
				nodeThumb.IsDragged = true;
				draggedObject = nodeThumb;
			}
			else
			{
				nodeThumb = draggedObject as NodeThumb;
			}
		}

		/// <summary>
		/// Does nothing when idle, so every handler can call it freely. It clears the thumb's
		/// dragged state, the action and the mouse capture.
		/// </summary>
		private void StopDrag()
		{
			if (dragMode == DragMode.None)
				return;
			NodeThumb nodeThumb = draggedObject as NodeThumb;
			if (nodeThumb != null)
				nodeThumb.IsDragged = false;
			dragMode = DragMode.None;
			draggedObject = null;
			dragAction = null;
			ReleaseMouseCapture();
		}


		/// <summary>
		/// Space on a focused node thumb toggles that node in the selection.
		/// </summary>
		protected override void OnKeyDown(KeyEventArgs e)
		{
			NodeThumb nodeThumb = e.OriginalSource as NodeThumb;
			if (nodeThumb != null)
			{
				Node node = curve.Nodes[nodeThumb.NodeIndex];
				Point nodePos = node.Position;
				switch (e.Key)
				{
					case Key.Space:
						if (curvesManager.IsNodeSelected(node))
							curvesManager.SelectNode(SelectMode.Subtract, node);
						else
							curvesManager.SelectNode(SelectMode.Add, node);
						break;
				}
			}
			base.OnKeyDown(e);
		}

		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			NodeThumb nodeThumb = e.Source as NodeThumb;
			if (nodeThumb != null)
			{
				if (e.ClickCount == 1)
				{
					if (dragMode == DragMode.None)
					{
						Node node = curve.Nodes[nodeThumb.NodeIndex];
						ModifierKeys keys = Keyboard.Modifiers;
						switch (keys)
						{
							// Alt-click deletes the node and returns before any drag starts.
							case ModifierKeys.Alt:
								curvesManager.DeleteNode(node);
								e.Handled = true;
								return;
							case ModifierKeys.Shift:
								curvesManager.SelectNode(SelectMode.Add, node);
								break;
							// Ctrl and other combinations only focus. A plain click on an already
							// selected node keeps the multi-selection so the whole group can be
							// dragged, and OnMouseLeftButtonUp narrows it if no drag happens.
							default:
								if (keys.HasFlag(ModifierKeys.Control))
									nodeThumb.Focus();
								else if (!curvesManager.IsNodeSelected(node))
									curvesManager.SelectNode(SelectMode.Replace, node);
								break;
						}
						StartPreDrag(nodeThumb, e.GetPosition(this));
						e.Handled = true;
						return;
					}
				}
				else if (e.ClickCount == 2)
				{
					// The thumb captures the mouse so the matching release reaches
					// OnMouseLeftButtonUp, which releases the capture.
					nodeThumb.CaptureMouse();
					curvesManager.ResetNode(Curve.Nodes[nodeThumb.NodeIndex]);
					e.Handled = true;
				}
			}
			else
			{
				TangentThumb tangent = e.Source as TangentThumb;
				if (tangent != null)
				{
					// Tangent thumbs carry their NodeElements as DataContext, which leads back to
					// the owning node thumb.
					NodeElements elements = tangent.DataContext as NodeElements;
					if (elements != null)
						elements.nodeThumb?.Focus();
					if (e.ClickCount == 1)
					{
						if (dragMode == DragMode.None)
						{
							Node node = elements.nodeThumb.Node;
							if (!curvesManager.IsNodeSelected(node))
								curvesManager.SelectNode(SelectMode.Replace, node);
							StartPreDrag(tangent, e.GetPosition(this));
							e.Handled = true;
							return;
						}
					}
				}
				else
				{
					if (e.Source == curvePath || e.Source == shadowPath || e.Source == leftExtendHitZone || e.Source == rightExtendHitZone) // add node or insert/remove tangent
					{
						Point mousePosition = e.GetPosition(this);
						if (e.ClickCount == 1)
						{
							// Shift-click adds a node at once from the click's X, without snap
							// inversion. A plain press starts a pre-drag with no thumb, and the
							// node is created only if the mouse then moves.
							if (Keyboard.Modifiers == ModifierKeys.Shift)
							{
								StopDrag();
								Point newNodePosition = GetDataPosition(mousePosition, allowInvertSnap: false);
								int newNode = curvesManager.AddNode(Curve.Index, (float)newNodePosition.X, true);
								nodeElements[newNode].nodeThumb.Focus();
							}
							else
							{
								StartPreDrag(null, mousePosition);
							}
							e.Handled = true;
							return;
						}
						// In a double-click, the first press starts a pre-drag that the release
						// ends. The second press adds a node with normal snapping.
						if (e.ClickCount == 2)
						{
							StopDrag();
							Point newNodePosition = GetDataPosition(mousePosition);
							int newNode = curvesManager.AddNode(Curve.Index, (float)newNodePosition.X, true);
							nodeElements[newNode].nodeThumb.Focus();
							e.Handled = true;
						}
					}
				}
			}
		}

		/// <summary>
		/// Runs before the bubbling up event. Marking it handled after a real drag keeps
		/// OnMouseLeftButtonUp from changing the selection. After a press without a drag, the
		/// bubbling handler still runs.
		/// </summary>
		protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			base.OnPreviewMouseLeftButtonUp(e);

			if (dragMode == DragMode.DragThumb)
			{
				e.Handled = true;
				StopDrag();
			}
			else if (dragMode == DragMode.PreDragThumb)
			{
				StopDrag();
			}
		}

		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			ModifierKeys modifiers = Keyboard.Modifiers;
			NodeThumb nodeThumb = e.Source as NodeThumb;
			if (nodeThumb != null)
			{
				// Ctrl alone toggles the node. No modifier on a selected node replaces the
				// selection with it, which narrows a group after a click that was not a drag.
				if (modifiers == ModifierKeys.Control)
				{
					curvesManager.ToggleNodeSelection(nodeThumb.Node);
				}
				else if (modifiers == ModifierKeys.None)
				{
					Node node = nodeThumb.Node;
					if (curvesManager.IsNodeSelected(node))
						curvesManager.SelectNode(SelectMode.Replace, node);
				}
				if (nodeThumb.IsMouseCaptured)
					nodeThumb.ReleaseMouseCapture();
				e.Handled = true;
			}
			else
			{
				if (e.Source is TangentThumb)
					e.Handled = true;
			}
		}


		protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
		{
			base.OnMouseRightButtonDown(e);

			// Right-clicking an unselected node selects only that node. Right-clicking a selected
			// node keeps the current selection.
			NodeThumb nodeThumb = e.Source as NodeThumb;
			if (nodeThumb != null)
			{
				Node node = nodeThumb.Node;
				if (!curvesManager.IsNodeSelected(node))
					curvesManager.SelectNode(SelectMode.Replace, node);
			}
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			// check if we need to start a drag
			if (dragMode == DragMode.PreDragThumb)
			{
				Point mousePosition = e.GetPosition(this);
				double deltaX = Math.Abs(mousePosition.X - dragMouseOrigin.X);
				double deltaY = Math.Abs(mousePosition.Y - dragMouseOrigin.Y);
				if (deltaX >= dragThreshold || deltaY >= dragThreshold)
				{
					// The node is placed at the press point, not the current point. BeginUndoStep
					// and EndUndoStep group the add, the selection and the first move into one
					// undo step.
					if (draggedObject == null)
					{
						// create new node
						Point newNodePosition = GetDataPosition(dragMouseOrigin);
						curvesManager.BeginUndoStep();
						addingNode = true;
						int newNodeIndex;
						try
						{
							newNodeIndex = curvesManager.AddNode(Curve.Index, (float)newNodePosition.X, false);
						}
						finally
						{
							addingNode = false;
						}
						nodeElements[newNodeIndex].nodeThumb.Focus();
						StartDrag(nodeElements[newNodeIndex].nodeThumb);
						Node newNode = Curve.Nodes[newNodeIndex];
						curvesManager.SelectNode(SelectMode.Replace, newNode);
						// The first move, to the node's own position, creates the action that
						// later moves extend.
						dragAction = curvesManager.MoveSelectedNodes(newNode, newNode.Position, null);
						curvesManager.EndUndoStep();
					}
					else
					{
						NodeThumb nodeThumb = draggedObject as NodeThumb;
						if (nodeThumb != null)
						{
							// A thumb that was only focused, for example by a Ctrl-press, becomes
							// the sole selection before it is dragged.
							if (!nodeThumb.IsSelected)
							{
								curvesManager.ClearNodeSelection();
								curvesManager.SelectNode(SelectMode.Replace, Curve.Nodes[nodeThumb.NodeIndex]);
							}
						}
						StartDrag(draggedObject);
					}
				}
			}

			// check if we need to move nodes / tangents
			if (dragMode == DragMode.DragThumb)
			{
				Point mousePosition = e.GetPosition(this);
				NodeThumb nodeThumb = draggedObject as NodeThumb;
				TangentThumb tangentThumb = draggedObject as TangentThumb;
				if (nodeThumb != null)
				{
					// Node drags use the grab offset and axis locking. Only a selected thumb moves
					// the nodes.
					Point newNodePosition = GetDataPosition(mousePosition, draggedObjectOffset, allowLockAxis: true);
					Node node = curve.Nodes[nodeThumb.NodeIndex];
					int nodeIndex = node.Index;
					if (nodeThumb.IsSelected)
					{
						dragAction = curvesManager.MoveSelectedNodes(node, newNodePosition, dragAction as MoveSelectedNodesAction);
						// Moving can reorder nodes while thumbs stay tied to list positions. For
						// example, if node 2 is dragged past node 3, node.Index becomes 3, so the
						// dragged state moves to nodeElements[3]'s thumb.
						if (node.Index != nodeIndex)
						{
							// we need to make the previous nodeThumb non-draggable and the new one draggable
							nodeThumb.IsDragged = false;
							nodeThumb = nodeElements[node.Index].nodeThumb;
							nodeThumb.IsDragged = true;
							draggedObject = nodeThumb;
						}
					}
				}
				else if (tangentThumb != null)
				{
					// The tangent is the mouse's parameter position minus the node position, with
					// no axis lock. The side argument is 1 for the right tangent and 0 for the
					// left. Holding Ctrl passes false for the last flag.
					Point newNodePosition = GetDataPosition(mousePosition, draggedObjectOffset);
					int nodeIndex = tangentThumb.NodeIndex;
					Node node = curve.Nodes[nodeIndex];
					dragAction = curvesManager.SetNodeTangent(node, tangentThumb.IsRightTangent ? 1 : 0, newNodePosition - node.Position, !Keyboard.Modifiers.HasFlag(ModifierKeys.Control), dragAction as SetNodeTangentAction);
				}
			}

			// Refreshed on every move, including the synthetic moves from
			// ColorCurvesGui_PreviewKey.
			UpdateCursor(e.GetPosition(this));
			base.OnMouseMove(e);
		}

		protected override void OnStyleChanged(Style oldStyle, Style newStyle)
		{
			base.OnStyleChanged(oldStyle, newStyle);
		}

		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
		{
			base.OnRenderSizeChanged(sizeInfo);
			// The transform is rebuilt first because UpdateCurve converts every node through it.
			UpdateDisplayTransformation();
			UpdateCurve();
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);

			if (e.Property == PaddingProperty)
			{
				// The shadow's bottom offset is one pixel less than the curve's, which shifts it
				// relative to the curve.
				Canvas.SetLeft(curvePath, Padding.Left);
				Canvas.SetBottom(curvePath, Padding.Bottom);
				Canvas.SetLeft(shadowPath, Padding.Left);
				Canvas.SetBottom(shadowPath, Padding.Bottom - 1);
			}
		}

		/// <summary>
		/// Adds nodes at the highlighted color, or at both ends of the highlighted range.
		/// </summary>
		public void InsertNodesAtHighlight()
		{
			// Does nothing without a highlight or when the curve is not enabled. A range adds two
			// nodes, at its minimum and at its maximum.
			if (HighlightColor == null || !curve.IsEnabled)
				return;
			if (!HighlightColor.IsRange)
			{
				curvesManager.AddNode(Curve.Index, HighlightColor[Curve.InputAxis], true);
				return;
			}
			curvesManager.AddNode(Curve.Index, HighlightColor.GetMinimum(Curve.InputAxis), true);
			curvesManager.AddNode(Curve.Index, HighlightColor.GetMaximum(Curve.InputAxis), true);
		}

		/// <summary>
		/// Returns the nodes whose thumb position lies within the region.
		/// </summary>
		public IEnumerable<Node> FindNodes(double x, double y, double width, double height)
		{
			// The rectangle is in canvas pixels and is tested against each thumb's Left and Top. A
			// negative width or height makes the Rect constructor throw.
			Rect boundary = new Rect(x, y, width, height);
			List<Node> selectedObjects = new List<Node>();
			for (int index = 0; index < nodeElements.Count; index += 1)
			{
				NodeThumb nodeThumb = nodeElements[index].nodeThumb;
				if (boundary.Contains(Canvas.GetLeft(nodeThumb), Canvas.GetTop(nodeThumb)))
					selectedObjects.Add(Curve.Nodes[index]);
			}
			return selectedObjects;
		}

		/// <summary>
		/// Draws the wrap-around for hue curves. The two figures are added only to curvePath's
		/// geometry, so the shadow does not show them.
		/// </summary>
		private class ExtendElements
		{
			private const double hueRange = Math.PI*2;

			private PathFigure leftExtendFigure = new PathFigure();
			private BezierSegment leftExtendSegment = new BezierSegment();
			private PathFigure rightExtendFigure = new PathFigure();
			private BezierSegment rightExtendSegment = new BezierSegment();
			
			public void Update(CurvePath curvePath, Transform displayTransform)
			{
				if (curvePath.Curve.InputAxis == Axis.Hue)
				{
					PathGeometry geometry = (PathGeometry)curvePath.curvePath.Data;
					// The figures are attached once. Later calls only move their points.
					if (geometry.Figures.Count < 2)
					{
						leftExtendFigure.Segments.Add(leftExtendSegment);
						rightExtendFigure.Segments.Add(rightExtendSegment);
						geometry.Figures.Add(leftExtendFigure);
						geometry.Figures.Add(rightExtendFigure);
					}
					Curve curve = curvePath.curve;
					// Needs at least one node. The left piece runs from the last node shifted back
					// one hue range to the first node, and the right piece from the last node to
					// the first node shifted forward. With nodes at 0.5 and 5.5, they start at
					// -0.783 and end at 6.783.
					Node firstNode = curve.Nodes[0];
					Node lastNode = curve.Nodes[curve.Nodes.Count - 1];
					Point firstPoint = firstNode.Position;
					Point lastPoint = lastNode.Position;
					Point startPoint = lastPoint - new Vector(hueRange, 0);
					Point endPoint = firstPoint + new Vector(hueRange, 0);
					leftExtendFigure.StartPoint = displayTransform.Transform(startPoint);
					leftExtendSegment.Point1 = displayTransform.Transform(startPoint + lastNode.EffectiveRight);
					leftExtendSegment.Point2 = displayTransform.Transform(firstPoint + firstNode.EffectiveLeft);
					leftExtendSegment.Point3 = displayTransform.Transform(firstPoint);
					rightExtendFigure.StartPoint = displayTransform.Transform(lastPoint);
					rightExtendSegment.Point1 = displayTransform.Transform(lastPoint + lastNode.EffectiveRight);
					rightExtendSegment.Point2 = displayTransform.Transform(endPoint + firstNode.EffectiveLeft);
					rightExtendSegment.Point3 = displayTransform.Transform(endPoint);
				}
			}
		}

		/// <summary>
		/// Holds the shapes for one node: its thumb and shadow, its optional tangent handles and
		/// the curve segment to the next node. Thumbs and lines get this object as DataContext, so
		/// bindings can follow IsTangentHighlighted through PropertyChanged.
		/// </summary>
		private class NodeElements : INotifyPropertyChanged
		{
			/// <summary>
			/// Tangent lines and thumbs exist only while the node is in Manual mode. segmentRight
			/// is null for the last node.
			/// </summary>
			public Line lineLeft;
			public TangentThumb thumbLeft;
			public Line lineRight;
			public TangentThumb thumbRight;
			public BezierSegment segmentRight;
			public NodeThumb nodeThumb;
			public NodeThumb thumbShadow;
			private bool isTangentHighlighted = false;

			public bool IsTangentHighlighted
			{
				get { return isTangentHighlighted; }
				set
				{
					if (value != isTangentHighlighted)
					{
						isTangentHighlighted = value;
						// Raised only when the value actually changes.
						PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsTangentHighlighted)));
					}
				}
			}

			public event PropertyChangedEventHandler PropertyChanged;

			private void MouseEnterLeaveHandler(object sender, MouseEventArgs e)
			{
				UpdateTangentHighlight();
			}

			private void nodeThumb_IsSelectedChanged(object sender, EventArgs e)
			{
				UpdateTangentHighlight();
			}

			/// <summary>
			/// Takes ref parameters so the caller's fields are cleared as well as removed from the
			/// canvas.
			/// </summary>
			private static void RemoveTangent(CurvePath curvePath, ref Line line, ref TangentThumb thumb)
			{
				if (line != null)
				{
					curvePath.Children.Remove(line);
					line = null;
				}
				if (thumb != null)
				{
					curvePath.Children.Remove(thumb);
					thumb = null;
				}
			}

			/// <summary>
			/// Moves endPoint toward startPoint by the given number of pixels. For example, from
			/// (0,0) to (6,8) the length is 10, and 2.475 pixels gives a factor of 0.7525 and an
			/// end of (4.515, 6.02). Lengths below pixels collapse to the start.
			/// </summary>
			private static void ShortenLine(Point startPoint, ref Point endPoint, double pixels)
			{
				double vectorX = endPoint.X - startPoint.X;
				double vectorY = endPoint.Y - startPoint.Y;
				double length = Math.Sqrt(vectorX * vectorX + vectorY * vectorY);

				if (length > 0.0)
				{
					double factor = Math.Max(0.0, (length - pixels) / length);
					endPoint = new Point(startPoint.X + vectorX * factor, startPoint.Y + vectorY * factor);
				}
				else
				{
					endPoint = startPoint;
				}
			}

			private void UpdateCurveSegment(CurvePath curvePath, Node node, Point nodePos, Node nextNode, Transform displayTransform)
			{
				// Only the first node sets the figure's start point.
				if (node.Index == 0)
					curvePath.curveFigure.StartPoint = nodePos;
				if (nextNode != null)
				{
					if (segmentRight == null)
					{
						segmentRight = new BezierSegment();
						// Inserted at the node's index because segments are kept in node order.
						// This works because UpdateCurve updates nodes in ascending order.
						curvePath.curveFigure.Segments.Insert(node.Index, segmentRight);
					}
					segmentRight.Point1 = displayTransform.Transform(node.Position + node.EffectiveRight);
					segmentRight.Point2 = displayTransform.Transform(nextNode.Position + nextNode.EffectiveLeft);
					segmentRight.Point3 = displayTransform.Transform(nextNode.Position);
				}
				else if (segmentRight != null)
				{
					curvePath.curveFigure.Segments.Remove(segmentRight);
					segmentRight = null;
				}
			}

			private void UpdateNodeThumb(CurvePath curvePath, Node node, Point nodePos)
			{
				if (nodeThumb == null)
				{
					// The thumb's NodeIndex is fixed when it is made. Because entries stay at
					// their list position, it keeps matching the node at that index.
					nodeThumb = new NodeThumb(node.Index, node.Mode);
					nodeThumb.AddHandler(MouseEnterEvent, new MouseEventHandler(MouseEnterLeaveHandler));
					nodeThumb.AddHandler(MouseLeaveEvent, new MouseEventHandler(MouseEnterLeaveHandler));
					nodeThumb.IsSelectedChanged += nodeThumb_IsSelectedChanged;
					curvePath.Children.Add(nodeThumb);
				}
				if (thumbShadow == null)
				{
					// The nodeThumb is also used as the backdrop for the outline of the selected thumb
					// We add an additional thumb for the nodes which act as a shadow below the selected node.
					// This also avoids having to use Panel.ZIndex properties for the Canvas' children.
					thumbShadow = new NodeThumb(-1, node.Mode);
					thumbShadow.Style = (Style)curvePath.TryFindResource(thumbShadowStyleKey);
					Binding binding = new Binding();
					binding.Path = new PropertyPath(Canvas.LeftProperty);
					binding.Source = nodeThumb;
					thumbShadow.SetBinding(Canvas.LeftProperty, binding);
					binding = new Binding();
					binding.Path = new PropertyPath(Canvas.TopProperty);
					binding.Source = nodeThumb;
					thumbShadow.SetBinding(Canvas.TopProperty, binding);
					binding = new Binding();
					binding.Path = new PropertyPath(NodeThumb.ModeProperty);
					binding.Source = nodeThumb;
					thumbShadow.SetBinding(NodeThumb.ModeProperty, binding);
					curvePath.Children.Add(thumbShadow);
				}
				// Left and Top hold the node's pixel position. The shadow follows through its
				// bindings.
				Canvas.SetLeft(nodeThumb, nodePos.X);
				Canvas.SetTop(nodeThumb, nodePos.Y);
				nodeThumb.Mode = node.Mode;
				nodeThumb.IsSelected = curvePath.curvesManager.IsNodeSelected(node);
				// Restores keyboard focus to the manager's focused node after a rebuild.
				if (object.Equals(node, curvePath.curvesManager.FocusedNode))
					nodeThumb.Focus();
			}

			private void UpdateTangent(CurvePath curvePath, int nodeIndex, Point nodePos, bool isRightTangent, Point tangentPos, ref Line line, ref TangentThumb thumb)
			{
				if (thumb == null)
				{
					// Created once per side and reused. The mouse enter and leave handlers keep
					// the tangent highlight current while the pointer is over a handle.
					thumb = new TangentThumb(nodeIndex, isRightTangent);
					thumb.DataContext = this;
					thumb.AddHandler(MouseEnterEvent, new MouseEventHandler(MouseEnterLeaveHandler));
					thumb.AddHandler(MouseLeaveEvent, new MouseEventHandler(MouseEnterLeaveHandler));
					curvePath.Children.Add(thumb);
				}
				if (line == null)
				{
					line = new Line();
					line.DataContext = this;
					line.Style = (Style)curvePath.TryFindResource(tangentLineStyleKey);
					curvePath.Children.Add(line);
				}
				Canvas.SetLeft(thumb, tangentPos.X);
				Canvas.SetTop(thumb, tangentPos.Y);
				// The thumb sits at the full tangent end, while the line stops 2.475 pixels short
				// of it.
				ShortenLine(nodePos, ref tangentPos, 2.475);
				line.X1 = nodePos.X;
				line.Y1 = nodePos.Y;
				line.X2 = tangentPos.X;
				line.Y2 = tangentPos.Y;
			}

			private void UpdateTangentHighlight()
			{
				bool highlightTangent = false;
				// Highlighted when the node is selected, hovered or dragged, or when either
				// tangent thumb is hovered.
				if (nodeThumb != null && (nodeThumb.IsSelected || nodeThumb.IsMouseOver || nodeThumb.IsDragged))
				{
					highlightTangent = true;
				}
				else
				{
					if (thumbLeft != null && thumbLeft.IsMouseOver)
					{
						highlightTangent = true;
					}
					else if (thumbRight != null && thumbRight.IsMouseOver)
					{
						highlightTangent = true;
					}
				}
				IsTangentHighlighted = highlightTangent;
			}

			private void UpdateTangents(CurvePath curvePath, Node node, Point nodePos, Transform displayTransform)
			{
				if (node.Mode == NodeMode.Manual)
				{
					Point tangentPos = displayTransform.Transform(node.Position + node.Left);
					UpdateTangent(curvePath, node.Index, nodePos, false, tangentPos, ref lineLeft, ref thumbLeft);
					tangentPos = displayTransform.Transform(node.Position + node.Right);
					UpdateTangent(curvePath, node.Index, nodePos, true, tangentPos, ref lineRight, ref thumbRight);
				}
				else
				{
					RemoveTangent(curvePath, ref lineLeft, ref thumbLeft);
					RemoveTangent(curvePath, ref lineRight, ref thumbRight);
				}
			}

			/// <summary>
			/// direction is a pixel-space vector. Steep directions run 10000 pixels vertically and
			/// scale X, and shallow ones run 10000 pixels horizontally, keeping the slope. For
			/// example, on the left end (-2,-1) ends 10000 left and 5000 up, and (-1,-3) ends about
			/// 3333 left and 10000 up.
			/// </summary>
			private void ExtendLine(Line line, Line hitZone, Point startPos, Vector direction, bool left)
			{
				if (left)
				{
					// A left tangent with no leftward part is drawn straight up or down.
					if (direction.X >= 0)
					{
						line.X2 = startPos.X;
						if (direction.Y < 0)
							line.Y2 = startPos.Y - 10000;
						else
							line.Y2 = startPos.Y + 10000;
					}
					else if (direction.Y < direction.X)
					{
						line.X2 = startPos.X - 10000 * direction.X / direction.Y;
						line.Y2 = startPos.Y - 10000;
					}
					else if (direction.Y > -direction.X)
					{
						line.X2 = startPos.X + 10000 * direction.X / direction.Y;
						line.Y2 = startPos.Y + 10000;
					}
					else
					{
						line.X2 = startPos.X - 10000;
						line.Y2 = startPos.Y - 10000 * direction.Y / direction.X;
					}
				}
				else
				{
					// A right tangent with no rightward part is drawn straight up or down.
					if (direction.X <= 0)
					{
						line.X2 = startPos.X;
						if (direction.Y < 0)
							line.Y2 = startPos.Y - 10000;
						else
							line.Y2 = startPos.Y + 10000;
					}
					else if (-direction.Y > direction.X)
					{
						line.X2 = startPos.X - 10000 * direction.X / direction.Y;
						line.Y2 = startPos.Y - 10000;
					}
					else if (direction.Y > direction.X)
					{
						line.X2 = startPos.X + 10000 * direction.X / direction.Y;
						line.Y2 = startPos.Y + 10000;
					}
					else
					{
						line.X2 = startPos.X + 10000;
						line.Y2 = startPos.Y + 10000 * direction.Y / direction.X;
					}
				}
				line.X1 = startPos.X;
				line.Y1 = startPos.Y;
				line.Visibility = Visibility.Visible;
				// The hit zone covers the whole extension line, so a click on it adds a node.
				hitZone.X1 = line.X1;
				hitZone.Y1 = line.Y1;
				hitZone.X2 = line.X2;
				hitZone.Y2 = line.Y2;
				hitZone.Visibility = Visibility.Visible;
			}

			/// <summary>
			/// Removes every shape and the segment this entry added. UpdateCurve drops the entry
			/// from the list right after calling this.
			/// </summary>
			public void Remove(CurvePath curvePath)
			{
				if (lineLeft != null)
				{
					curvePath.Children.Remove(lineLeft);
					lineLeft = null;
				}
				if (thumbLeft != null)
				{
					curvePath.Children.Remove(thumbLeft);
					thumbLeft = null;
				}
				if (lineRight != null)
				{
					curvePath.Children.Remove(lineRight);
					lineRight = null;
				}
				if (thumbRight != null)
				{
					curvePath.Children.Remove(thumbRight);
					thumbRight = null;
				}
				if (segmentRight != null)
				{
					curvePath.curveFigure.Segments.Remove(segmentRight);
					segmentRight = null;
				}
				if (nodeThumb != null)
					curvePath.Children.Remove(nodeThumb);
				if (thumbShadow != null)
					curvePath.Children.Remove(thumbShadow);
			}

			public void UpdateFromCurve(CurvePath curvePath, int nodeIndex, Transform displayTransform)
			{
				Node node = curvePath.curve.Nodes[nodeIndex];
				Node nextNode = null;
				if (nodeIndex + 1 < curvePath.curve.Nodes.Count)
					nextNode = curvePath.curve.Nodes[nodeIndex + 1];

				Point nodePos = displayTransform.Transform(node.Position);

				// The first node draws the left extension along its Left tangent, and the last
				// node the right one along its Right tangent, so a single-node curve gets both.
				// Hue curves hide them because ExtendElements draws the wrap-around.
				if (nodeIndex == 0)
				{
					if (curvePath.curve.InputAxis == Axis.Hue)
					{
						curvePath.leftExtendLine.Visibility = Visibility.Hidden;
						curvePath.leftExtendHitZone.Visibility = Visibility.Hidden;
					}
					else
						ExtendLine(curvePath.leftExtendLine, curvePath.leftExtendHitZone, nodePos, displayTransform.Value.Transform(node.Left), true);
				}
				if (nodeIndex == curvePath.curve.Nodes.Count - 1)
				{
					if (curvePath.curve.InputAxis == Axis.Hue)
					{
						curvePath.rightExtendLine.Visibility = Visibility.Hidden;
						curvePath.rightExtendHitZone.Visibility = Visibility.Hidden;
					}
					else
						ExtendLine(curvePath.rightExtendLine, curvePath.rightExtendHitZone, nodePos, displayTransform.Value.Transform(node.Right), false);
				}

				// The tangent highlight is updated last because it reads the thumb state set by
				// the steps before it.
				UpdateNodeThumb(curvePath, node, nodePos);
				UpdateCurveSegment(curvePath, node, nodePos, nextNode, displayTransform);
				UpdateTangents(curvePath, node, nodePos, displayTransform);
				UpdateTangentHighlight();
			}

			/// <summary>
			/// Re-resolves styles for shapes created before Loaded.
			/// </summary>
			public void UpdateStyles(CurvePath curvePath)
			{
				if (thumbShadow != null)
					thumbShadow.Style = (Style)curvePath.TryFindResource(thumbShadowStyleKey);
				if (lineLeft != null)
					lineLeft.Style = (Style)curvePath.TryFindResource(tangentLineStyleKey);
				if (lineRight != null)
					lineRight.Style = (Style)curvePath.TryFindResource(tangentLineStyleKey);
			}
		}
	}
}
