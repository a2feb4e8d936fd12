using System.Windows;
using System.Windows.Controls;

namespace Draverix.Graide.Gui
{
	/// <summary>
	/// ToolTip carrying a Header and an InputGestureText string alongside its normal content. Both
	/// are plain dependency properties that any style can bind to.
	/// </summary>
	public class HeaderedToolTip : ToolTip
	{
		/// <summary>
		/// AffectsMeasure makes a change of header re-measure the tooltip, so its size follows the
		/// new text.
		/// </summary>
		public static readonly DependencyProperty HeaderProperty =
			DependencyProperty.Register(nameof(Header), typeof(string), typeof(HeaderedToolTip), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsMeasure));
		/// <summary>
		/// Likewise re-measures when the gesture text changes; null is the default.
		/// </summary>
		public static readonly DependencyProperty InputGestureTextProperty =
			DependencyProperty.Register(nameof(InputGestureText), typeof(string), typeof(HeaderedToolTip), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsMeasure));


		public string Header
		{
			get { return (string)GetValue(HeaderProperty); }
			set { SetValue(HeaderProperty, value); }
		}

		public string InputGestureText
		{
			get { return (string)GetValue(InputGestureTextProperty); }
			set { SetValue(InputGestureTextProperty, value); }
		}
	}
}
