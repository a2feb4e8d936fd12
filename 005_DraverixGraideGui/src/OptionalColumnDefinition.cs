using System.Windows;
using System.Windows.Controls;

namespace Draverix.Graide.Gui
{
	/// <summary>
	/// A column definition that can be visible or collapsed.
	/// </summary>
	public class OptionalColumnDefinition : ColumnDefinition
	{
		/// <summary>
		/// Identifies the Visibility dependency property.
		/// </summary>
		public static readonly DependencyProperty VisibilityProperty = DependencyProperty.Register("Visibility",
			typeof(Visibility), typeof(OptionalColumnDefinition),
			new PropertyMetadata(Visibility.Visible, Visibility_Changed));

		static OptionalColumnDefinition()
		{
			// Width keeps its set value as the base value and is coerced instead of overwritten,
			// so a column gets back its original width (such as 200) when shown again. The default
			// width becomes 1*.
			WidthProperty.OverrideMetadata(typeof(OptionalColumnDefinition), new FrameworkPropertyMetadata(
				new GridLength(1, GridUnitType.Star), null, CoerceWidth));
		}

		private static object CoerceWidth(DependencyObject d, object baseValue)
		{
			var column = (OptionalColumnDefinition)d;

			if (column.Visibility == Visibility.Collapsed)
				return new GridLength(0);
			else
				return baseValue;
		}

		private static void Visibility_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var column = (OptionalColumnDefinition)d;
			// Width itself hasn't changed, so coercion must be re-run explicitly for the new
			// visibility to take effect.
			column.CoerceValue(WidthProperty);
		}

		/// <summary>
		/// Gets or sets the visibility of the column and its contents.
		/// </summary>
		public Visibility Visibility
		{
			get => (Visibility)GetValue(VisibilityProperty);
			set => SetValue(VisibilityProperty, value);
		}
	}
}
