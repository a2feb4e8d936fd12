/*
 * Edits a single double as text. The control template supplies a label, a unit and a text box, and
 * the text box's text is bound two-way to Value through a converter that formats with TextFormat
 * and shows NaN as NaNText. Text that fails to parse becomes NaN rather than being rejected. The
 * mouse wheel steps Value by LargeChange, or by SmallChange with Ctrl held, and each change of
 * Value is raised as the range-style ValueChanged routed event. Tabbing in selects the whole value
 * while a mouse click does not, and leaving the box reformats the text from Value.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace Draverix.Graide.Gui
{
    /// <summary>
    /// Interaction logic for ValueBox.xaml
    /// </summary>
    [TemplatePart(Name = "PART_Unit", Type = typeof(TextBlock))]
    [TemplatePart(Name = "PART_ValueBox", Type = typeof(TextBox))]
    [TemplatePart(Name = "PART_Label", Type = typeof(TextBlock))]
    public class ValueBox : Control
    {
        #region Routed events

        /// <summary>
        /// Backed by RangeBase's ValueChanged event, which OnPropertyChanged raises whenever Value
        /// changes.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<double> ValueChanged
        {
            add { this.AddHandler(ValueChangedEvent, value); }
            remove { this.RemoveHandler(ValueChangedEvent, value); }
        }

        #endregion

        #region Dependency properties

        /// <summary>
        /// LargeChange, MaxLength, Maximum, Minimum, SmallChange and Text reuse the RangeBase,
        /// TextBox and TextBlock properties through AddOwner instead of registering new ones.
        /// </summary>
        public static readonly DependencyProperty LargeChangeProperty = RangeBase.LargeChangeProperty.AddOwner(typeof(ValueBox));
        public static readonly DependencyProperty MaxLengthProperty = TextBox.MaxLengthProperty.AddOwner(typeof(ValueBox));
        public static readonly DependencyProperty MaximumProperty = RangeBase.MaximumProperty.AddOwner(typeof(ValueBox));
        public static readonly DependencyProperty MinimumProperty = RangeBase.MinimumProperty.AddOwner(typeof(ValueBox));
        /// <summary>
        /// Defaults to "NaN"; changing it refreshes the text box so a NaN value shows the new text
        /// at once.
        /// </summary>
        public static readonly DependencyProperty NaNTextProperty = DependencyProperty.Register("NaNText", typeof(string), typeof(ValueBox), new PropertyMetadata("NaN", OnNaNTextChanged));
        public static readonly DependencyProperty SmallChangeProperty = RangeBase.SmallChangeProperty.AddOwner(typeof(ValueBox));
        public static readonly DependencyProperty TextProperty = TextBlock.TextProperty.AddOwner(typeof(ValueBox));
        /// <summary>
        /// Standard numeric format string for display: "F" is fixed-point with the culture's
        /// default decimal count, so 2.5 shows as "2.50" when that count is two.
        /// </summary>
        public static readonly DependencyProperty TextFormatProperty = DependencyProperty.Register("TextFormat", typeof(string), typeof(ValueBox), new FrameworkPropertyMetadata("F"));
        public static readonly DependencyProperty UnitProperty = DependencyProperty.Register("Unit", typeof(string), typeof(ValueBox));
        /// <summary>
        /// Plain double defaulting to 0; NaN is allowed and stands for text that could not be
        /// parsed.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double), typeof(ValueBox));

        private static void OnNaNTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ValueBox valueBox = (ValueBox)d;
            // Before the template is applied there is no text box or binding to refresh.
            if (valueBox.partValueBox != null) valueBox.partValueBox.GetBindingExpression(TextBox.TextProperty).UpdateTarget();
        }

        public double LargeChange
        {
            get { return (double)this.GetValue(LargeChangeProperty); }
            set { this.SetValue(LargeChangeProperty, value); }
        }

        public int MaxLength
        {
            get { return (int)this.GetValue(MaxLengthProperty); }
            set { this.SetValue(MaxLengthProperty, value); }
        }

        public double Maximum
        {
            get { return (double)this.GetValue(MaximumProperty); }
            set { this.SetValue(MaximumProperty, value); }
        }

        public double Minimum
        {
            get { return (double)this.GetValue(MinimumProperty); }
            set { this.SetValue(MinimumProperty, value); }
        }
        
        public string NaNText
        {
            get { return (string)this.GetValue(NaNTextProperty); }
            set { this.SetValue(NaNTextProperty, value); }
        }

        public double SmallChange
        {
            get { return (double)this.GetValue(SmallChangeProperty); }
            set { this.SetValue(SmallChangeProperty, value); }
        }

        public string Text
        {
            get { return (string)this.GetValue(TextProperty); }
            set { this.SetValue(TextProperty, value); }
        }

        public string TextFormat
        {
            get { return (string)this.GetValue(TextFormatProperty); }
            set { this.SetValue(TextFormatProperty, value); }
        }

        public string Unit
        {
            get { return (string)this.GetValue(UnitProperty); }
            set { this.SetValue(UnitProperty, value); }
        }

        public double Value
        {
            get { return (double)this.GetValue(ValueProperty); }
            set { this.SetValue(ValueProperty, value); }
        }

        public static readonly RoutedEvent ValueChangedEvent = RangeBase.ValueChangedEvent.AddOwner(typeof(ValueBox));

        #endregion

        static ValueBox()
        {
            // Focusable defaults to true for the type, but each instance sets it false locally in
            // the constructor, so the outer control does not take focus itself and focus goes to
            // the inner text box.
            UIElement.FocusableProperty.OverrideMetadata(typeof(ValueBox), new FrameworkPropertyMetadata(true));
        }

        public ValueBox()
        {
            this.Focusable = false;

            // This ensures that tabbing to any child of ValueBox selects the entire value.
            this.AddHandler(UIElement.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(this.OnGotKeyboardFocus));
            // LostFocus bubbles up from the text box, so leaving it reformats the shown value.
            this.AddHandler(UIElement.LostFocusEvent, new RoutedEventHandler(this.OnLostFocus));
        }

        protected override void OnGotFocus(RoutedEventArgs e)
        {
            // Passes focus on to the text box, if the template supplied one.
            if (this.partValueBox != null) this.partValueBox.Focus();
        }

        #region Control template

        private TextBlock partLabel;
        private TextBox partValueBox;
        private TextBlock partUnit;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            this.partLabel = this.GetTemplateChild("PART_Label") as TextBlock;
            if (this.partLabel != null) this.partLabel.SetBinding(TextBlock.TextProperty, new Binding("Text") { Source = this });
            this.partUnit = this.GetTemplateChild("PART_Unit") as TextBlock;
            if (this.partUnit != null) this.partUnit.SetBinding(TextBlock.TextProperty, new Binding("Unit") { Source = this });

            // Unhooks the text box from a previous template so a replaced part no longer drives
            // this control.
            if (this.partValueBox != null)
            {
                this.partValueBox.MouseDoubleClick -= this.partValueBox_MouseDoubleClick;
                this.partValueBox.MouseWheel -= this.partValueBox_MouseWheel;
            }
            this.partValueBox = this.GetTemplateChild("PART_ValueBox") as TextBox;
            if (this.partValueBox != null)
            {
                this.partValueBox.MouseDoubleClick += this.partValueBox_MouseDoubleClick;
                this.partValueBox.MouseWheel += this.partValueBox_MouseWheel;
                this.partValueBox.SetBinding(TextBox.MaxLengthProperty, new Binding("MaxLength") { Source = this });
                // Passing the control as ConverterParameter lets the converter read NaNText and
                // TextFormat at conversion time. A TextBox text binding writes back to Value when
                // the box loses focus by default.
                this.partValueBox.SetBinding(TextBox.TextProperty, new Binding("Value") { Source = this, Converter = new ValueToStringConverter(), ConverterParameter = this, Mode = BindingMode.TwoWay });
            }
        }

        /// <summary>
        /// Converts between Value and the text box text, using the culture the binding supplies.
        /// </summary>
        private class ValueToStringConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                ValueBox owner = (ValueBox)parameter;
                if (double.IsNaN((double)value)) return owner.NaNText;
                return ((double)value).ToString(owner.TextFormat, culture);
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                ValueBox owner = (ValueBox)parameter;
                // Text equal to NaNText round-trips to NaN. NumberStyles.Number allows signs, a
                // decimal point and group separators but no exponent, so "1,234.5" parses to
                // 1234.5 in en-US, while "1e3" or "abc" gives NaN.
                if (object.Equals(value, owner.NaNText)) return double.NaN;
                double result;
                if (double.TryParse((string)value, NumberStyles.Number, culture, out result)) return result;
                return double.NaN;
            }
        }

        private void partValueBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The first press on an unfocused box only focuses it and is marked handled, so the
            // text box never receives that press.
            if (!this.partValueBox.IsKeyboardFocusWithin)
            {
                this.partValueBox.Focus();
                e.Handled = true;
            }
        }

        private void partValueBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A left double-click selects the whole value rather than one word.
            if (e.ChangedButton == MouseButton.Left)
            {
                this.partValueBox.SelectAll();
                e.Handled = true;
            }
        }

        private void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Tabbing in selects everything; when focus arrives through a left click, the click
            // places the caret instead.
            if (Mouse.LeftButton != MouseButtonState.Pressed) this.partValueBox.SelectAll();
        }

        private void OnLostFocus(object sender, RoutedEventArgs e)
        {
            // Clear the selection.
            this.partValueBox.Select(0, 0);
            // Re-reads Value so the text shows it in TextFormat. For example, typed "3.14159"
            // displays as "3.14" with "F" and two default digits, and unparsable text shows as
            // NaNText.
            this.partValueBox.GetBindingExpression(TextBox.TextProperty).UpdateTarget();
        }

        private void partValueBox_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // A NaN value is left alone, since adding a step to it would still give NaN.
            if (!double.IsNaN(this.Value))
            {
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                {
                    // Delta is 120 per wheel notch, so one notch moves Value by one step. With
                    // LargeChange 5, a notch down (Delta -120) lowers it by 5, and holding Ctrl
                    // uses SmallChange instead. Finer wheels step by fractions.
                    this.Value += e.Delta * this.SmallChange / 120;
                }
                else
                {
                    this.Value += e.Delta * this.LargeChange / 120;
                }
            }
        }

        #endregion

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Each Value change, whether from the binding, the wheel or code, is raised as
            // ValueChanged carrying the old and new values.
            if (e.Property == ValueProperty) this.RaiseEvent(new RoutedPropertyChangedEventArgs<double>((double)e.OldValue, (double)e.NewValue, ValueChangedEvent));
        }
    }
}
