using System;
using System.Windows;
using System.Windows.Controls;

namespace Draverix.Graide.ColorCurves.Gui
{
    /// <summary>
    /// A <see cref="Control"> Control</see> that is used to create a Tangent Handle for the curves.
    /// </summary>
    class TangentThumb : Control
    {
        /// <summary>
        /// Without a node, the thumb uses index -1 and stands for the left tangent.
        /// </summary>
        public TangentThumb() : this(-1, false) { }
        public TangentThumb(int nodeIndex, bool isRightTangent)
        {
            this.NodeIndex = nodeIndex;
            this.IsRightTangent = isRightTangent;
        }

        /// <summary>
        /// The node index this thumb belongs to
        /// </summary>
        public int NodeIndex { get; private set; }

        /// <summary>
        /// Gets the value of the IsActive property
        /// </summary>
        public bool IsActive
        {
            get { return (bool)GetValue(IsActiveProperty); }
            set { SetValue(IsActiveProperty, value); }
        }

        /// <summary>
        /// Gets whether this is the right tanged thumb
        /// </summary>
        public bool IsRightTangent { get; private set; }


        /// <summary>
        /// As a dependency property, IsActive can drive bindings and style triggers; it starts as
        /// false.
        /// </summary>
        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register("IsActive", typeof(Boolean), typeof(TangentThumb),
            new PropertyMetadata(false));

    }
}
