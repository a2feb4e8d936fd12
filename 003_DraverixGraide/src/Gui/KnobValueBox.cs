using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Draverix.Graide.Gui
{
	/// <summary>
	/// Represents a Knob with a value text box.
	/// </summary>
	[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification="It's not that bad.")]
	[TemplatePart(Name="PART_ValueBox", Type=typeof(TextBox))]
	[TemplatePart(Name="PART_Knob", Type=typeof(Knob))]
	[TemplatePart(Name="PART_Unit", Type=typeof(TextBlock))]
	[TemplatePart(Name="PART_Label", Type=typeof(TextBlock))]
	public class KnobValueBox : Control
	{
		private TextBlock partLabel;
		private Knob partKnob;
		private TextBox partValueBox;
		private TextBlock partUnit;

		/// <summary>
		/// AddOwner reuses the Knob and RangeBase properties rather than registering new ones, so
		/// OnPropertyChanged can pass e.Property straight to partKnob.SetValue and reach the same
		/// property on the knob.
		/// </summary>
		public static readonly DependencyProperty IsSnapToTickEnabledProperty = Knob.IsSnapToTickEnabledProperty.AddOwner(typeof(KnobValueBox));
		/// <summary>
		/// This is TextBox's own property, which is why OnPropertyChanged can forward it to
		/// partValueBox with SetValue.
		/// </summary>
		public static readonly DependencyProperty MaxLengthProperty = TextBox.MaxLengthProperty.AddOwner(typeof(KnobValueBox));
		public static readonly DependencyProperty MaximumProperty = RangeBase.MaximumProperty.AddOwner(typeof(KnobValueBox));
		public static readonly DependencyProperty MinimumProperty = RangeBase.MinimumProperty.AddOwner(typeof(KnobValueBox));
		public static readonly DependencyProperty TextProperty = TextBlock.TextProperty.AddOwner(typeof(KnobValueBox));
		/// <summary>
		/// Defaults to the "F" numeric format, so 0.5 shows as "0.50" under en-US.
		/// </summary>
		public static readonly DependencyProperty TextFormatProperty = DependencyProperty.Register("TextFormat", typeof(string), typeof(KnobValueBox), new FrameworkPropertyMetadata("F"));
		public static readonly DependencyProperty TickFrequencyProperty = Knob.TickFrequencyProperty.AddOwner(typeof(KnobValueBox));
		/// <summary>
		/// Unit is registered here rather than shared, so OnPropertyChanged has to copy it into
		/// partUnit.Text.
		/// </summary>
		public static readonly DependencyProperty UnitProperty = DependencyProperty.Register("Unit", typeof(string), typeof(KnobValueBox));
		public static readonly DependencyProperty ValueProperty = RangeBase.ValueProperty.AddOwner(typeof(KnobValueBox));
		public static readonly RoutedEvent ValueChangedEvent = RangeBase.ValueChangedEvent.AddOwner(typeof(KnobValueBox));

		/// <summary>
		/// Event raised when the value of the control is changed.
		/// </summary>
		public event RoutedPropertyChangedEventHandler<double> ValueChanged
		{
			add { AddHandler(ValueChangedEvent, value); }
			remove { RemoveHandler(ValueChangedEvent, value); }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="KnobValueBox" /> class.
		/// </summary>
		public KnobValueBox()
		{
		}

		/// <summary>
		/// When overridden in a derived class, is invoked whenever application code or internal processes (such as a rebuilding layout pass) call ApplyTemplate. In simplest terms, this means the method is called just before a UI element displays in an application. For more information, see Remarks.
		/// </summary>
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			// Unhook event handlers
			partLabel = GetTemplateChild("PART_Label") as TextBlock;
			// OnApplyTemplate can run more than once. Handlers are detached from the old parts
			// before they are replaced, so a discarded template cannot keep driving this control.
			if (partKnob != null)
				partKnob.ValueChanged -= partKnob_ValueChanged;
			partKnob = GetTemplateChild("PART_Knob") as Knob;
			if (partKnob != null)
				partKnob.ValueChanged += partKnob_ValueChanged;
			partUnit = GetTemplateChild("PART_Unit") as TextBlock;
			if (partValueBox != null)
			{
				partValueBox.MouseWheel -= partValueBox_MouseWheel;
				partValueBox.TextChanged -= partValueBox_TextChanged;
			}
			partValueBox = GetTemplateChild("PART_ValueBox") as TextBox;
			if (partValueBox != null)
			{
				partValueBox.MouseWheel += partValueBox_MouseWheel;
				partValueBox.TextChanged += partValueBox_TextChanged;
			}

			if (partLabel != null)
				partLabel.Text = this.Text;

			// Property changes are forwarded only while a part exists, so values set before the
			// template loads are pushed in here. The range is set before Value so the knob applies
			// Value against the final range.
			if (partKnob != null)
			{
				partKnob.IsSnapToTickEnabled = this.IsSnapToTickEnabled;
				partKnob.Maximum = this.Maximum;
				partKnob.Minimum = this.Minimum;
				partKnob.TickFrequency = this.TickFrequency;
				partKnob.Value = this.Value;
			}

			if (partUnit != null)
				partUnit.Text = this.Unit;

			if (partValueBox != null)
			{
				partValueBox.MaxLength = this.MaxLength;
				// Formatted in the current culture to match the culture used by double.TryParse in
				// partValueBox_TextChanged.
				partValueBox.Text = this.Value.ToString(this.TextFormat, System.Globalization.CultureInfo.CurrentCulture);
			}
		}

		/// <summary>
		/// Scrolling over the number box turns the knob.
		/// </summary>
		private void partValueBox_MouseWheel(object sender, MouseWheelEventArgs e)
		{
			if (partKnob != null)
				partKnob.RaiseEvent(e);
		}

		private void partValueBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			double result;
			// Empty or unparseable text, such as a lone "-", leaves the knob unchanged. A parsed
			// value comes back through partKnob_ValueChanged and is reformatted. With "F" under
			// en-US, typing 1.234 becomes "1.23". That text parses to 1.23, which the knob already
			// holds, so the loop stops.
			if (partKnob != null && double.TryParse(partValueBox.Text, out result))
				partKnob.Value = result;
		}

		private void partKnob_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			SetCurrentValue(ValueProperty, e.NewValue);
			if (partValueBox != null)
				partValueBox.Text = e.NewValue.ToString(this.TextFormat, System.Globalization.CultureInfo.CurrentCulture);
		}

		/// <summary>
		/// Called when a dependency property on the Knob control changes.
		/// </summary>
		/// <param name="e">DependencyPropertyChangedEventArgs containing information about the dependency property that changed.</param>
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);

			// Forward some properties to the knob control
			if (e.Property == IsSnapToTickEnabledProperty || 
				e.Property == MaximumProperty ||
				e.Property == MinimumProperty ||
				e.Property == TickFrequencyProperty || 
				e.Property == ValueProperty)
			{
				// Before the template is applied these changes are not forwarded here.
				// OnApplyTemplate copies them later.
				if (partKnob != null)
					partKnob.SetValue(e.Property, e.NewValue);
			}
			else if (partLabel != null && (e.Property == TextProperty))
				partLabel.SetValue(e.Property, e.NewValue);
			else if (partValueBox != null && (e.Property == MaxLengthProperty))
				partValueBox.SetValue(e.Property, e.NewValue);
			else if (partUnit != null && (e.Property == UnitProperty))
				partUnit.Text = (string)e.NewValue;
		}

		/// <summary>
		/// Gets or sets the IsSnapToTickEnabled of the Knob.
		/// </summary>
		public bool IsSnapToTickEnabled
		{
			get { return (bool)this.GetValue(IsSnapToTickEnabledProperty); }
			set { this.SetValue(IsSnapToTickEnabledProperty, value); }
		}

		/// <summary>
		/// Gets or sets the MaxLength of the Knob.
		/// </summary>
		public int MaxLength
		{
			get { return (int)this.GetValue(MaxLengthProperty); }
			set { this.SetValue(MaxLengthProperty, value); }
		}

		/// <summary>
		/// Gets or sets the Maximum of the Knob.
		/// </summary>
		public double Maximum
		{
			get { return (double)this.GetValue(MaximumProperty); }
			set { this.SetValue(MaximumProperty, value); }
		}

		/// <summary>
		/// Gets or sets the Minimum of the Knob.
		/// </summary>
		public double Minimum
		{
			get { return (double)this.GetValue(MinimumProperty); }
			set { this.SetValue(MinimumProperty, value); }
		}

		/// <summary>
		/// Gets or sets the Text of the Knob.
		/// </summary>
		public string Text
		{
			get { return (string)this.GetValue(TextProperty); }
			set { this.SetValue(TextProperty, value); }
		}

		/// <summary>
		/// Gets or sets the TextFormat of the Knob.
		/// </summary>
		public string TextFormat
		{
			get { return (string)this.GetValue(TextFormatProperty); }
			set { this.SetValue(TextFormatProperty, value); }
		}

		/// <summary>
		/// Gets or sets the TickFrequency of the Knob.
		/// </summary>
		public double TickFrequency
		{
			get { return (double)this.GetValue(TickFrequencyProperty); }
			set { this.SetValue(TickFrequencyProperty, value); }
		}

		/// <summary>
		/// Gets or sets the Unit of the Knob.
		/// </summary>
		public string Unit
		{
			get { return (string)this.GetValue(UnitProperty); }
			set { this.SetValue(UnitProperty, value); }
		}

		/// <summary>
		/// Gets or sets the Value of the Knob.
		/// </summary>
		public double Value
		{
			get { return (double)this.GetValue(ValueProperty); }
			set { this.SetValue(ValueProperty, value); }
		}
	}
}
