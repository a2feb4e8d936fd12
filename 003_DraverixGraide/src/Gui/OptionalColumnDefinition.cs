/*
 * A grid column that can be hidden: while Visibility is Collapsed, its Width is coerced to 0, and
 * on any other value the Width set last applies again. Hidden does not shrink it. The default
 * Width is one star.
 */
using System.Windows;
using System.Windows.Controls;

namespace Draverix.Graide.Gui
{
	public class OptionalColumnDefinition : ColumnDefinition
	{
		public static readonly DependencyProperty VisibilityProperty =
			DependencyProperty.Register(
				"Visibility", typeof(Visibility), typeof(OptionalColumnDefinition),
				new PropertyMetadata(Visibility.Visible, new PropertyChangedCallback(Visibility_Changed))
			);

		static OptionalColumnDefinition()
		{
			// Adds CoerceWidth for this type only and keeps one star as the default.
			WidthProperty.OverrideMetadata(
				typeof(OptionalColumnDefinition),
				new FrameworkPropertyMetadata(new GridLength(1, GridUnitType.Star), null,
					new CoerceValueCallback(CoerceWidth)));
		}

		private static object CoerceWidth(DependencyObject d, object baseValue)
		{
			if (((OptionalColumnDefinition)d).Visibility == Visibility.Collapsed)
				return new GridLength(0);
			return baseValue;
		}

		static void Visibility_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			// Width itself did not change, so coercion must be run again by hand; WPF keeps the
			// uncoerced value, which comes back once the column is no longer Collapsed.
			d.CoerceValue(WidthProperty);
		}

		public Visibility Visibility
		{
			get { return (Visibility)GetValue(VisibilityProperty); }
			set { SetValue(VisibilityProperty, value); }
		}
	}
}
