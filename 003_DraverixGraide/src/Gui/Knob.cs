/*
 * A dial-style value control built on RangeBase. Dragging with the left button changes Value by
 * cursor movement, the arrow keys and the wheel step by TickFrequency, and a double-click resets
 * to Default. Every change goes through SnapValue, which rounds to the tick grid when snapping is
 * on. During a drag the cursor is hidden and moved back to a fixed origin after each move, so each
 * move is read as an offset from one point. While ShowLabel is true, the template's PART_Label
 * text is refreshed when the template is applied, when ShowLabel turns true and when Value
 * changes.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Draverix.Graide.Gui
{
	[TemplatePart(Name = "PART_Label", Type = typeof(TextBlock))]
	public class Knob : RangeBase
	{
		/// <summary>
		/// Value restored by a left double-click.
		/// </summary>
		public static readonly DependencyProperty DefaultProperty = DependencyProperty.Register(
			"Default", typeof(double), typeof(Knob), new FrameworkPropertyMetadata(0.0)
		);

		public static readonly DependencyProperty IsSnapToTickEnabledProperty = DependencyProperty.Register(
			"IsSnapToTickEnabled", typeof(bool), typeof(Knob), new FrameworkPropertyMetadata(false)
		);

		public static readonly DependencyProperty LabelUnitProperty = DependencyProperty.Register(
			"LabelUnit", typeof(string), typeof(Knob)
		);

		public static readonly DependencyProperty ShowLabelProperty = DependencyProperty.Register(
			"ShowLabel", typeof(bool), typeof(Knob), new FrameworkPropertyMetadata(false)
		);

		public static readonly DependencyProperty TextFormatProperty = DependencyProperty.Register(
			"TextFormat", typeof(string), typeof(Knob), new FrameworkPropertyMetadata("F")
		);

		/// <summary>
		/// Step used by the arrow keys and the wheel, and the grid spacing for snapping.
		/// </summary>
		public static readonly DependencyProperty TickFrequencyProperty = DependencyProperty.Register(
			"TickFrequency", typeof(double), typeof(Knob), new FrameworkPropertyMetadata(1.0)
		);

		public double Default { get { return (double)GetValue(DefaultProperty); } set { SetValue(DefaultProperty, value); } }
		public bool IsSnapToTickEnabled { get { return (bool)GetValue(IsSnapToTickEnabledProperty); } set { SetValue(IsSnapToTickEnabledProperty, value); } }
		public string LabelUnit { get { return (string)GetValue(LabelUnitProperty); } set { SetValue(LabelUnitProperty, value); } }
		public bool ShowLabel { get { return (bool)GetValue(ShowLabelProperty); } set { SetValue(ShowLabelProperty, value); } }
		public string TextFormat { get { return (string)GetValue(TextFormatProperty); } set { SetValue(TextFormatProperty, value); } }
		public double TickFrequency { get { return (double)GetValue(TickFrequencyProperty); } set { SetValue(TickFrequencyProperty, value); } }

		/// <summary>
		/// Point the cursor is moved back to after every drag move.
		/// </summary>
		Point dragOrigin;
		/// <summary>
		/// Unsnapped running value of the drag, so small moves add up even when each one alone
		/// would round back to the same tick.
		/// </summary>
		double dragValue;
		bool dragging;
		TextBlock partLabel;

		private void SnapValue(double value)
		{
			// The grid is anchored at Minimum, not zero: with Minimum 1, TickFrequency 2 and value
			// 4, (4-1)/2 = 1.5 rounds away from zero to 2, giving 1+2*2 = 5; RangeBase still keeps
			// Value within Minimum and Maximum.
			if (IsSnapToTickEnabled)
				Value = (Minimum + Math.Round((value - Minimum) / TickFrequency, MidpointRounding.AwayFromZero) * TickFrequency);
			else Value = value;
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			// Stays null if the template has no such part, and all later label updates are then
			// skipped.
			partLabel = (TextBlock)GetTemplateChild("PART_Label");
			if (partLabel != null && ShowLabel)
				partLabel.Text = Value.ToString(TextFormat, CultureInfo.CurrentCulture) + LabelUnit;
		}

		protected override void OnLostMouseCapture(MouseEventArgs e)
		{
			base.OnLostMouseCapture(e);
			// If capture is taken away mid-drag, the drag restarts from the current cursor point
			// and Value, and capture is taken back.
			if (dragging)
			{
				dragOrigin = Win32.GetCursorPos();
				dragValue = Value;
				CaptureMouse();
			}
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (e.Key == Key.Right)
			{
				SnapValue(Value + TickFrequency);
				e.Handled = true;
			}
			else if (e.Key == Key.Left)
			{
				SnapValue(Value - TickFrequency);
				e.Handled = true;
			}
			// Other keys are left to the base handling.
			base.OnKeyDown(e);
		}

		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonDown(e);
			Cursor = System.Windows.Input.Cursors.None;
			dragOrigin = Win32.GetCursorPos();
			dragValue = Value;
			// Set before CaptureMouse so a capture loss from here on is treated as part of the
			// drag.
			dragging = true;
			CaptureMouse();
		}

		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonUp(e);
			Cursor = null;
			// Cleared before ReleaseMouseCapture, because releasing raises OnLostMouseCapture,
			// which would otherwise capture the mouse again.
			dragging = false;
			ReleaseMouseCapture();
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			if (IsMouseCaptured)
			{
				var currentPoint = Win32.GetCursorPos();
				// Right and up both increase: a move of 3 right and 2 up gives +3 - (-2) = +5 in
				// value, one value unit per cursor unit whatever the range.
				dragValue += (currentPoint.X - dragOrigin.X) - (currentPoint.Y - dragOrigin.Y);
				// Clamping the running value means overshoot past an end does not have to be
				// undone by moving back.
				dragValue = Math.Min(Math.Max(Minimum, dragValue), Maximum);
				SnapValue(dragValue);
				Win32.SetCursorPos(dragOrigin.X, dragOrigin.Y);
			}
		}

		protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
		{
			base.OnMouseDoubleClick(e);
			if (e == null)
				return;
			if (e.ChangedButton == MouseButton.Left)
				SnapValue(Default);
		}

		protected override void OnMouseWheel(MouseWheelEventArgs e)
		{
			base.OnMouseWheel(e);
			if (e == null)
				return;
			// One tick per wheel event whatever the size of Delta; a zero or negative Delta steps
			// down.
			if (e.Delta > 0)
				SnapValue(Value + TickFrequency);
			else SnapValue(Value - TickFrequency);
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// Fills in the label when it is switched on, since value changes made while it was off
			// did not update it.
			if (e.Property == ShowLabelProperty && true.Equals(e.NewValue) && partLabel != null)
				partLabel.Text = Value.ToString(TextFormat, CultureInfo.CurrentCulture) + LabelUnit;
		}

		protected override void OnValueChanged(double oldValue, double newValue)
		{
			base.OnValueChanged(oldValue, newValue);
			// With TextFormat "F", LabelUnit "dB" and a value of 2.5, this gives "2.50dB" in a
			// culture that uses two decimals and a dot.
			if (partLabel != null && ShowLabel)
				partLabel.Text = newValue.ToString(TextFormat, CultureInfo.CurrentCulture) + LabelUnit;
		}
	}
}
