/*
 * A templated numeric entry control that shows a label, an editable number and a unit from three
 * named template parts. Value, Minimum, Maximum and the change steps reuse RangeBase properties.
 * Text and MaxLength reuse the TextBlock and TextBox properties, so OnPropertyChanged can forward
 * them to the parts with SetValue. Text edits that parse set Value. Each Value change rewrites the
 * text with TextFormat unless the box has keyboard focus, then raises ValueChanged. The part
 * fields are filled in OnApplyTemplate, and the focus handlers work on the text box part.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Globalization;

namespace Draverix.Graide.Gui
{
    [TemplatePart(Name = "PART_ValueBox", Type = typeof(TextBox))]
    [TemplatePart(Name = "PART_Unit", Type = typeof(TextBlock))]
    [TemplatePart(Name = "PART_Label", Type = typeof(TextBlock))]
    public class ValueBox : Control
    {
        public static readonly DependencyProperty LargeChangeProperty = RangeBase.LargeChangeProperty.AddOwner(typeof(ValueBox));
        public static readonly DependencyProperty MaxLengthProperty = TextBox.MaxLengthProperty.AddOwner(typeof(ValueBox));
        public static readonly DependencyProperty MaximumProperty = RangeBase.MaximumProperty.AddOwner(typeof(ValueBox));
        public static readonly DependencyProperty MinimumProperty = RangeBase.MinimumProperty.AddOwner(typeof(ValueBox));
        public static readonly DependencyProperty SmallChangeProperty = RangeBase.SmallChangeProperty.AddOwner(typeof(ValueBox));
        public static readonly DependencyProperty TextProperty = TextBlock.TextProperty.AddOwner(typeof(ValueBox));
        /// <summary>
        /// The default "F" is fixed-point with the culture's usual decimal digits, so 3 shows as
        /// "3.00" under a culture that uses two.
        /// </summary>
        public static readonly DependencyProperty TextFormatProperty = DependencyProperty.Register("TextFormat", typeof(string), typeof(ValueBox), new FrameworkPropertyMetadata("F"));
        public static readonly DependencyProperty UnitProperty = DependencyProperty.Register("Unit", typeof(string), typeof(ValueBox));
        public static readonly DependencyProperty ValueProperty = RangeBase.ValueProperty.AddOwner(typeof(ValueBox));
        public static readonly RoutedEvent ValueChangedEvent = RangeBase.ValueChangedEvent.AddOwner(typeof(ValueBox));
        /// <summary>
        /// Template parts, null until OnApplyTemplate runs or when the template does not supply
        /// them.
        /// </summary>
        TextBlock partLabel;
        TextBox partValueBox;
        TextBlock partUnit;
        /// <summary>
        /// Reuses RangeBase's bubbling ValueChanged event, so handlers receive old and new values
        /// as doubles.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<double> ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }
        public ValueBox()
        {
            // The control itself never takes focus. Focus events raised by the inner text box
            // still reach it through AddHandler and drive the select-all and reformat behaviour.
            Focusable = false;
            AddHandler(UIElement.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnGotKeyboardFocus));
            AddHandler(UIElement.LostFocusEvent, new RoutedEventHandler(OnLostFocus));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            this.partLabel = this.GetTemplateChild("PART_Label") as TextBlock;
            this.partUnit = this.GetTemplateChild("PART_Unit") as TextBlock;
            // Unhooks handlers from a previous text box so a reapplied template does not leave the
            // old part wired.
            if (null != this.partValueBox)
            {
                this.partValueBox.MouseDoubleClick -= this.partValueBox_MouseDoubleClick;
                this.partValueBox.MouseWheel -= this.partValueBox_MouseWheel;
                this.partValueBox.TextChanged -= this.partValueBox_TextChanged;
            }
            this.partValueBox = this.GetTemplateChild("PART_ValueBox") as TextBox;
            if (null != this.partValueBox)
            {
                this.partValueBox.MouseDoubleClick += this.partValueBox_MouseDoubleClick;
                this.partValueBox.MouseWheel += this.partValueBox_MouseWheel;
                this.partValueBox.TextChanged += this.partValueBox_TextChanged;
            }
            // Property changes made before the template was applied were not forwarded, so the
            // parts are synced once here.
            if (null != this.partLabel)
            {
                this.partLabel.Text = this.Text;
            }
            if (null != this.partUnit)
            {
                this.partUnit.Text = this.Unit;
            }
            if (null != this.partValueBox)
            {
                this.partValueBox.MaxLength = this.MaxLength;
                this.partValueBox.Text = this.Value.ToString(this.TextFormat, CultureInfo.CurrentCulture);
            }
        }
        private void partValueBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A left double-click selects the whole number, and marking the event handled stops
            // the text box's default word selection.
            if (e.ChangedButton == MouseButton.Left)
            {
                this.partValueBox.SelectAll();
                e.Handled = true;
            }
        }
        private void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Keyboard focus, as from Tab, selects all text so typing replaces it, while a mouse
            // click keeps the caret where the user clicked.
            if (Mouse.LeftButton != MouseButtonState.Pressed)
            {
                this.partValueBox.SelectAll();
            }
        }
        private void OnLostFocus(object sender, RoutedEventArgs e)
        {
            // Leaving the box drops any selection and replaces whatever was typed, including text
            // that never parsed, with the formatted Value.
            this.partValueBox.Select(0, 0);
            this.partValueBox.Text = this.Value.ToString(this.TextFormat, CultureInfo.CurrentCulture);
        }
        private void partValueBox_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Delta is 120 per wheel notch. With SmallChange 0.5, one notch up adds 0.5 and two
            // notches down (delta -240) subtract 1.0.
            Value += e.Delta * SmallChange / 120;
        }
        private void partValueBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            double value;
            // Parses with the current culture, and text that does not parse leaves Value as it
            // was.
            if (Double.TryParse(this.partValueBox.Text, out value))
            {
                Value = value;
            }
        }
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Text and MaxLength share their dependency property with the part, so the new value
            // is copied straight across. Unit is its own property and is set through the part's
            // Text.
            if (null != this.partLabel && e.Property == TextProperty)
            {
                this.partLabel.SetValue(e.Property, e.NewValue);
            }
            else if (null != this.partValueBox && e.Property == MaxLengthProperty)
            {
                this.partValueBox.SetValue(e.Property, e.NewValue);
            }
            else if (null != this.partUnit && e.Property == UnitProperty)
            {
                this.partUnit.Text = (string)e.NewValue;
            }
            if (e.Property == ValueProperty)
            {
                // While the box has keyboard focus the text is left alone. Typing "2.5" sets Value
                // to 2 at the "2" step without the text jumping to "2.00".
                if (null != this.partValueBox && !this.partValueBox.IsKeyboardFocused)
                {
                    this.partValueBox.Text = this.Value.ToString(this.TextFormat, CultureInfo.CurrentCulture);
                }
                // Raised on every Value change, whether from typing, the wheel or code, and also
                // before any template is applied.
                this.RaiseEvent(new RoutedPropertyChangedEventArgs<double>((double)e.OldValue, (double)e.NewValue, ValueChangedEvent));
            }
        }
        public double LargeChange
        {
            get { return (double)GetValue(LargeChangeProperty); }
            set { SetValue(LargeChangeProperty, value); }
        }
        public int MaxLength
        {
            get { return (int)GetValue(MaxLengthProperty); }
            set { SetValue(MaxLengthProperty, value); }
        }
        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }
        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }
        public double SmallChange
        {
            get { return (double)GetValue(SmallChangeProperty); }
            set { SetValue(SmallChangeProperty, value); }
        }
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }
        public string TextFormat
        {
            get { return (string)GetValue(TextFormatProperty); }
            set { SetValue(TextFormatProperty, value); }
        }
        public string Unit
        {
            get { return (string)GetValue(UnitProperty); }
            set { SetValue(UnitProperty, value); }
        }
        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }
    }
}
