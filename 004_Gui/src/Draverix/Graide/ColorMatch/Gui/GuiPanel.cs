/*
 * Lays out exactly three children: a header across the top, then two picture boxes either side by
 * side or stacked. Both measure and arrange call SelectOrientation, which compares how large a
 * 16:9 image would be in each layout. When the second child is hidden, the third takes all the
 * space below the header. The gaps are dependency properties that trigger a new arrange.
 */
using System;
using System.Linq;

using System.Windows;

namespace Draverix.Graide.ColorMatch.Gui
{
	class GuiPanel : System.Windows.Controls.Panel
	{
		public static DependencyProperty HorizontalGapProperty	= DependencyProperty.Register("HorizontalGap", typeof(double), typeof(GuiPanel),
			new FrameworkPropertyMetadata(8.0, FrameworkPropertyMetadataOptions.AffectsArrange));
		public static DependencyProperty VerticalGapProperty	= DependencyProperty.Register("VerticalGap" , typeof(double), typeof(GuiPanel),
			new FrameworkPropertyMetadata(4.0, FrameworkPropertyMetadataOptions.AffectsArrange));

		public GuiPanel()
		{
		}

		public double HorizontalGap
		{
			get { return (double)GetValue(HorizontalGapProperty); }
			set { SetValue(HorizontalGapProperty, value); }
		}

		public double VerticalGap
		{
			get { return (double)GetValue(VerticalGapProperty); }
			set { SetValue(VerticalGapProperty, value); }
		}

		/// <summary>
		/// Area of the largest 16:9 rectangle that fits: 400×300 gives 400×225 = 90,000; 400×200
		/// shrinks to 355.6×200, about 71,111.
		/// </summary>
		static double GetEffectiveImageArea(Size size)
		{
			var width	= size.Width;
			var height	= width * (9.0 / 16.0);

			if(height > size.Height) {
				width	= width * (size.Height / height);
				height	= size.Height;
			}

			return width * height;
		}

		/// <summary>
		/// When only one layout fits, that layout wins; when neither fits, the narrower dimension
		/// picks a column. When both fit, the layout with the larger 16:9 image area wins, and ties
		/// go horizontal.
		/// </summary>
		System.Windows.Controls.Orientation SelectOrientation(Size availableSize)
		{
			var p1	= Children[1] as PictureAreaBox;
			var p2	= Children[2] as PictureAreaBox;

			// Children 1 and 2 must be PictureAreaBox, or horizontal is used.
			if(p1 == null || p2 == null)
				return System.Windows.Controls.Orientation.Horizontal;

			var horizontalWidth	= Math.Max(p1.DesiredSize.Width, p2.DesiredSize.Width) * 2 + HorizontalGap;
			var verticalHeight	= Math.Max(p1.DesiredSize.Height, p2.DesiredSize.Height) * 2 + VerticalGap;

			if(availableSize.Width < horizontalWidth) {
				if(availableSize.Height >= verticalHeight)
					return System.Windows.Controls.Orientation.Vertical;

				if(availableSize.Width < availableSize.Height) {
					// The available space is so cramped in both ways that we might just as well
					// go for a column as it looks better.
					return System.Windows.Controls.Orientation.Vertical;
				} else {
					return System.Windows.Controls.Orientation.Horizontal;
				}
			}
			
			if(availableSize.Height < verticalHeight)
				return System.Windows.Controls.Orientation.Horizontal;

			// Side by side, each picture gets half the width minus the gap and the full height
			// below the header; stacked, each gets the full width and half the remaining height.
			var availableWidth	= (availableSize.Width - HorizontalGap) / 2.0;
			var availableHeight	= availableSize.Height - Children[0].DesiredSize.Height - VerticalGap;
			var sizeWidth		= availableSize.Width;
			var sizeHeight		= (availableSize.Height - Children[0].DesiredSize.Height - VerticalGap * 2.0) / 2.0;
			var horizontalSize	= p1.GetCanvasSize(new Size(availableWidth, availableHeight));
			var verticalSize	= p1.GetCanvasSize(new Size(sizeWidth, sizeHeight));
			var area1			= GetEffectiveImageArea(horizontalSize);
			var area2			= GetEffectiveImageArea(verticalSize);

			if(area2 > area1)
				return System.Windows.Controls.Orientation.Vertical;

			return System.Windows.Controls.Orientation.Horizontal;
			
		}

		protected override Size ArrangeOverride(Size finalSize)
		{
			// With any other child count, nothing is arranged.
			if(Children.Count != 3)
				return finalSize;

			var header	= Children[0].DesiredSize.Height;

			Children[0].Arrange(new Rect(0.0, 0.0, finalSize.Width, header));

			var top	= header + VerticalGap;

			if(Children[1].Visibility != Visibility.Visible) {
				// An empty Rect gives the hidden picture no space.
				Children[1].Arrange(new Rect());
				Children[2].Arrange(new Rect(0.0, top, finalSize.Width, finalSize.Height - top));
				return finalSize;
			}

			var orientation	= SelectOrientation(finalSize);

			if(orientation == System.Windows.Controls.Orientation.Horizontal) {
				var width	= (finalSize.Width - HorizontalGap) / 2.0;
				var height	= finalSize.Height - top;

				Children[1].Arrange(new Rect(0.0, top, width, height));
				Children[2].Arrange(new Rect(finalSize.Width - width, top, width, height));
			} else {
				var height	= (finalSize.Height - top - VerticalGap) / 2.0;

				Children[1].Arrange(new Rect(0.0, top, finalSize.Width, height));
				// The second picture is placed flush with the bottom edge.
				Children[2].Arrange(new Rect(0.0, finalSize.Height - height, finalSize.Width, height));
			}

			return finalSize;
		}

		protected override Size MeasureOverride(Size availableSize)
		{
			// Children are not measured when there are not exactly three.
			if(Children.Count != 3)
				return Size.Empty;

			// Infinite space lets DesiredSize report each child's natural size, which
			// SelectOrientation compares.
			var size	= new Size(Double.PositiveInfinity, Double.PositiveInfinity);

			for(var i = 0; i < 3; i++)
				Children[i].Measure(size);

			if(Children[1].Visibility != Visibility.Visible) {
				return new Size(
					Math.Max(Children[0].DesiredSize.Width, Children[2].DesiredSize.Width),
					Children[0].DesiredSize.Height + VerticalGap + Children[2].DesiredSize.Height
				);
			}

			var orientation	= SelectOrientation(availableSize);

			if(orientation == System.Windows.Controls.Orientation.Horizontal) {
				return new Size(
					Math.Max(Children[0].DesiredSize.Width, 2.0 * Math.Max(Children[1].DesiredSize.Width, Children[2].DesiredSize.Width) + HorizontalGap),
					Children[0].DesiredSize.Height + VerticalGap + Math.Max(Children[1].DesiredSize.Height, Children[2].DesiredSize.Height)
				);
			} else {
				return new Size(
					Math.Max(Children[0].DesiredSize.Width, Math.Max(Children[1].DesiredSize.Width, Children[2].DesiredSize.Width)),
					Children[0].DesiredSize.Height + Children[1].DesiredSize.Height + Children[2].DesiredSize.Height + VerticalGap * 2.0
				);
			}
		}
	}
}
