using System;
using System.Globalization;
using System.Windows.Data;

namespace Draverix.Graide.Gui
{
	/// <summary>
	/// Maps Value between Minimum and Maximum onto a 300° sweep from -150° to +150°.
	/// </summary>
	public class MinMaxValueToAngleConverter : IMultiValueConverter
	{
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			// Fewer than three inputs, or one not yet resolved (UnsetValue), give 0°, the centre of
			// the sweep.
			if (values == null || values.Length < 3 || !(values[0] is double) || !(values[1] is double) || !(values[2] is double))
				return 0.0d;
			var currentValue = (double)values[0];
			var minimum = (double)values[1];
			var maximum = (double)values[2];
			var ratio = (currentValue - minimum) / (maximum - minimum); // value between 0 and 1
			// For example, min 0, max 10, value 5 give ratio 0.5, so 0°.
			return -150.0d + 300.0 * ratio;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
