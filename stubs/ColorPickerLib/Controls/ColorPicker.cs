// Stand-in for ColorPickerLib's ColorPicker: a swatch with a hex text box (#AARRGGBB or a colour
// name) and red/green/blue sliders, all editing SelectedColor.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ColorPickerLib.Controls
{
    public class ColorPicker : UserControl
    {
        public static readonly DependencyProperty SelectedColorProperty =
            DependencyProperty.Register(nameof(SelectedColor), typeof(Color), typeof(ColorPicker),
                new FrameworkPropertyMetadata(Colors.Black, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    (d, e) => ((ColorPicker)d).UpdateParts()));

        private readonly Border _swatch = new Border { Width = 24, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 5, 0) };
        private readonly TextBox _hex = new TextBox();
        private readonly Slider _red = NewSlider();
        private readonly Slider _green = NewSlider();
        private readonly Slider _blue = NewSlider();
        private bool _updating;

        public ColorPicker()
        {
            var hexRow = new DockPanel();
            DockPanel.SetDock(_swatch, Dock.Left);
            hexRow.Children.Add(_swatch);
            hexRow.Children.Add(_hex);
            Content = new StackPanel { Children = { hexRow, Row("R", _red), Row("G", _green), Row("B", _blue) } };

            _hex.LostFocus += (s, e) => CommitHex();
            _hex.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    CommitHex();
                }
            };
            foreach (var slider in new[] { _red, _green, _blue })
            {
                slider.ValueChanged += (s, e) =>
                {
                    if (!_updating)
                    {
                        SelectedColor = Color.FromArgb(SelectedColor.A, (byte)_red.Value, (byte)_green.Value, (byte)_blue.Value);
                    }
                };
            }
            UpdateParts();
        }

        public Color SelectedColor
        {
            get => (Color)GetValue(SelectedColorProperty);
            set => SetValue(SelectedColorProperty, value);
        }

        private static Slider NewSlider()
        {
            return new Slider { Minimum = 0, Maximum = 255, TickFrequency = 1, IsSnapToTickEnabled = true };
        }

        private static DockPanel Row(string label, Slider slider)
        {
            var text = new TextBlock { Text = label, Width = 16, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(text, Dock.Left);
            return new DockPanel { Children = { text, slider } };
        }

        /// <summary>
        /// Takes the typed colour; text that names no colour is replaced by the current one.
        /// </summary>
        private void CommitHex()
        {
            try
            {
                SelectedColor = (Color)ColorConverter.ConvertFromString(_hex.Text);
            }
            catch (FormatException)
            {
            }
            UpdateParts();
        }

        private void UpdateParts()
        {
            var color = SelectedColor;
            _updating = true;
            _swatch.Background = new SolidColorBrush(color);
            _hex.Text = color.ToString();
            _red.Value = color.R;
            _green.Value = color.G;
            _blue.Value = color.B;
            _updating = false;
        }
    }
}
