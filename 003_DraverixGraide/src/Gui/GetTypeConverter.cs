using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace Draverix.Graide.Gui
{
	/// <summary>
	/// Converts an object to its type. Used by DataTemplates.
	/// </summary>
	class GetTypeConverter : IValueConverter
	{
		/// <summary>
		/// A null value has no type, so null is passed on.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value == null)
				return null;
			return value.GetType();
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// One-way only. Converting back always throws.
			throw new NotImplementedException();
		}
	}
}
