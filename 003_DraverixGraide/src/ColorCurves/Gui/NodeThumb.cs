using System;
using System.Windows;
using System.Windows.Controls;
using Draverix.Graide.ColorCurves.Gui.Curves;

namespace Draverix.Graide.ColorCurves.Gui
{
    /// <summary>
    /// A <see cref="Control"> Control</see> that is the handle of one node of a curve. Its
    /// look comes from the NodeThumb style, which can follow Mode, IsSelected and IsDragged.
    /// </summary>
    class NodeThumb : Control
    {
        /// <summary>
        /// A node index of -1 makes the thumb a shadow that belongs to no node.
        /// </summary>
        public NodeThumb(int nodeIndex, NodeMode mode)
        {
            this.NodeIndex = nodeIndex;
            this.Mode = mode;
            this.Focusable = nodeIndex >= 0;
        }

        /// <summary>
        /// The node index this thumb belongs to
        /// </summary>
        public int NodeIndex { get; private set; }

        /// <summary>
        /// The node at NodeIndex on the curve of the CurvePath that holds this thumb.
        /// </summary>
        public Node Node
        {
            get
            {
                CurvePath curvePath = this.Parent as CurvePath;
                if (curvePath == null || curvePath.Curve == null || this.NodeIndex < 0 || this.NodeIndex >= curvePath.Curve.Nodes.Count)
                    return null;
                return curvePath.Curve.Nodes[this.NodeIndex];
            }
        }

        public NodeMode Mode
        {
            get { return (NodeMode)GetValue(ModeProperty); }
            set { SetValue(ModeProperty, value); }
        }

        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        public bool IsDragged
        {
            get { return (bool)GetValue(IsDraggedProperty); }
            set { SetValue(IsDraggedProperty, value); }
        }

        public event EventHandler IsSelectedChanged;

        public static readonly DependencyProperty ModeProperty = DependencyProperty.Register("Mode", typeof(NodeMode), typeof(NodeThumb),
            new PropertyMetadata(NodeMode.Linear));

        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register("IsSelected", typeof(bool), typeof(NodeThumb),
            new PropertyMetadata(false, (d, e) => ((NodeThumb)d).IsSelectedChanged?.Invoke(d, EventArgs.Empty)));

        public static readonly DependencyProperty IsDraggedProperty = DependencyProperty.Register("IsDragged", typeof(bool), typeof(NodeThumb),
            new PropertyMetadata(false));
    }
}
