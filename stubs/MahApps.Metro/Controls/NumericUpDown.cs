// Stand-in for MahApps.Metro's NumericUpDown: a text box with up/down buttons (and the arrow keys)
// that steps Value by Interval and keeps it between Minimum and Maximum.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// Unlike MahApps, whose NumericUpDown also steps on the mouse wheel and raises a ValueChanged
    /// event, this stub reacts only to its two buttons, Up, Down and Enter in the text box, and the
    /// text box losing focus.
    /// </summary>
    public class NumericUpDown : Control
    {
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(double?), typeof(NumericUpDown),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    (d, e) => ((NumericUpDown)d).UpdateText(), CoerceValue));

        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(NumericUpDown),
                new PropertyMetadata(double.MinValue, (d, e) => d.CoerceValue(ValueProperty)));

        /// <summary>
        /// MahApps coerces Maximum up to Minimum, but this stub does not. With Minimum 10 and
        /// Maximum 5, the Math.Min in CoerceValue runs last and turns every non-null value into 5.
        /// </summary>
        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(NumericUpDown),
                new PropertyMetadata(double.MaxValue, (d, e) => d.CoerceValue(ValueProperty)));

        public static readonly DependencyProperty IntervalProperty =
            DependencyProperty.Register(nameof(Interval), typeof(double), typeof(NumericUpDown), new PropertyMetadata(1d));

        public static readonly DependencyProperty StringFormatProperty =
            DependencyProperty.Register(nameof(StringFormat), typeof(string), typeof(NumericUpDown),
                new PropertyMetadata("", (d, e) => ((NumericUpDown)d).UpdateText()));

        private TextBox _textBox;

        static NumericUpDown()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NumericUpDown), new FrameworkPropertyMetadata(typeof(NumericUpDown)));
        }

        public double? Value
        {
            get => (double?)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public double Minimum
        {
            get => (double)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public double Maximum
        {
            get => (double)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public double Interval
        {
            get => (double)GetValue(IntervalProperty);
            set => SetValue(IntervalProperty, value);
        }

        public string StringFormat
        {
            get => (string)GetValue(StringFormatProperty);
            set => SetValue(StringFormatProperty, value);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _textBox = (TextBox)GetTemplateChild("PART_TextBox");
            _textBox.LostFocus += (s, e) => Commit();
            _textBox.PreviewKeyDown += OnTextBoxKeyDown;
            ((ButtonBase)GetTemplateChild("PART_Up")).Click += (s, e) => Step(Interval);
            ((ButtonBase)GetTemplateChild("PART_Down")).Click += (s, e) => Step(-Interval);
            UpdateText();
        }

        private static object CoerceValue(DependencyObject d, object value)
        {
            var control = (NumericUpDown)d;
            return value == null ? null : Math.Min(Math.Max((double)value, control.Minimum), control.Maximum);
        }

        private void OnTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Enter:
                    Commit();
                    break;
                case Key.Up:
                    Step(Interval);
                    break;
                case Key.Down:
                    Step(-Interval);
                    break;
                default:
                    return;
            }
            e.Handled = true;
        }

        private void Step(double delta)
        {
            Commit();
            // Rounding keeps steps such as 0.1 + 0.2 from showing binary noise.
            Value = Math.Round((Value ?? 0) + delta, 10);
        }

        /// <summary>
        /// Takes the typed text as the value; text that is not a number is replaced by the current value.
        /// </summary>
        private void Commit()
        {
            if (_textBox.Text == (Value?.ToString(StringFormat) ?? ""))
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(_textBox.Text))
            {
                Value = null;
            }
            else if (double.TryParse(_textBox.Text, out double value))
            {
                Value = value;
            }
            UpdateText();
        }

        private void UpdateText()
        {
            if (_textBox != null)
            {
                _textBox.Text = Value?.ToString(StringFormat) ?? "";
            }
        }
    }
}
