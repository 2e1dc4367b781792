// Stand-in for Xceed.Wpf.Toolkit.ColorPicker (xmlns http://schemas.xceed.com/wpf/xaml/toolkit): a button showing the
// selected colour that drops down a palette of standard colours and a #RRGGBB box; SelectedColor binds two-way.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]
[assembly: XmlnsPrefix("http://schemas.xceed.com/wpf/xaml/toolkit", "xctk")]

namespace Xceed.Wpf.Toolkit
{
    public class ColorPicker : ContentControl
    {
        /// <summary>
        /// Setting SelectedColor here only repaints the swatch and the hex box. Xceed's ColorPicker
        /// also raises a SelectedColorChanged routed event, which this stub does not declare, so a
        /// handler for that event cannot be attached here.
        /// </summary>
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(
            nameof(SelectedColor), typeof(Color?), typeof(ColorPicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, _) => ((ColorPicker)d).ShowSelected()));

        private static readonly Color[] Palette =
        {
            Colors.White, Colors.Black, Colors.Gray, Colors.LightGray, Colors.Red, Colors.DarkRed,
            Colors.Orange, Colors.Yellow, Colors.Green, Colors.DarkGreen, Colors.Cyan, Colors.Blue,
            Colors.Navy, Colors.Purple, Colors.Magenta, Colors.Brown,
        };

        private readonly Border _swatch = new Border { Width = 40, Height = 16, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) };
        private readonly TextBox _hex = new TextBox { Width = 80, Margin = new Thickness(4) };
        private readonly Popup _popup;

        public Color? SelectedColor
        {
            get => (Color?)GetValue(SelectedColorProperty);
            set => SetValue(SelectedColorProperty, value);
        }

        public ColorPicker()
        {
            var toggle = new ToggleButton { Content = _swatch, Padding = new Thickness(3), HorizontalAlignment = HorizontalAlignment.Left };

            var grid = new UniformGrid { Columns = 8, Margin = new Thickness(4) };
            foreach (var color in Palette)
            {
                var c = color;
                var pick = new Button { Width = 20, Height = 20, Margin = new Thickness(1), Background = new SolidColorBrush(c), ToolTip = c.ToString() };
                pick.Click += (_, __) => { SelectedColor = c; _popup!.IsOpen = false; };
                grid.Children.Add(pick);
            }
            _hex.KeyDown += (_, e) => { if (e.Key == Key.Enter) { ApplyHex(); _popup!.IsOpen = false; } };
            _hex.LostFocus += (_, __) => ApplyHex();

            var panel = new StackPanel();
            panel.Children.Add(grid);
            panel.Children.Add(_hex);
            _popup = new Popup
            {
                Child = new Border { Background = SystemColors.WindowBrush, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Child = panel },
                PlacementTarget = toggle,
                StaysOpen = false,
            };
            toggle.SetBinding(ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding(nameof(Popup.IsOpen)) { Source = _popup, Mode = System.Windows.Data.BindingMode.TwoWay });

            var root = new Grid();
            root.Children.Add(toggle);
            root.Children.Add(_popup);
            Content = root;
            ShowSelected();
        }

        private void ShowSelected()
        {
            var c = SelectedColor;
            _swatch.Background = c.HasValue ? new SolidColorBrush(c.Value) : Brushes.Transparent;
            _hex.Text = c.HasValue ? $"#{c.Value.R:X2}{c.Value.G:X2}{c.Value.B:X2}" : "";
        }

        private void ApplyHex()
        {
            var text = _hex.Text.Trim().TrimStart('#');
            if (text.Length == 6 && int.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
                SelectedColor = Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
            else
                ShowSelected();
        }
    }
}
