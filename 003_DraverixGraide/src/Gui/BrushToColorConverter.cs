/*
 * One-way binding converter that reduces a brush to a single Color, so brushes can feed properties
 * that need a Color.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Draverix.Graide.Gui
{
	internal class BrushToColorConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is SolidColorBrush solidColorBrush)
				return solidColorBrush.Color;
			// For a gradient, only the first stop's color is used, whatever its offset; a gradient
			// with no stops falls through to Transparent.
			if (value is LinearGradientBrush linearGradientBrush && linearGradientBrush.GradientStops.Count > 0)
				return linearGradientBrush.GradientStops[0].Color;

			// Null, other brush types and non-brush values all give Transparent rather than
			// failing.
			return Colors.Transparent;
		}

		/// <summary>
		/// Binding back from a Color to a brush is not supported.
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
	}
}
