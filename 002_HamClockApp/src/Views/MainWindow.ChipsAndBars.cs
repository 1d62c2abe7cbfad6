using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace HamClock.App.Views;

public partial class MainWindow : Window
{
    private partial class MainWindowBuilders
    {
        public static object BuildWrapPanel(IServiceProvider provider)
        {
            var panel = new WrapPanel();
            // Template priority outranks ordinary style setters, but a local value or style
            // trigger on the panel still overrides it.
            panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }

        public static object BuildChipToggle(IServiceProvider provider)
        {
            var toggle = new ToggleButton();
            toggle.Classes.Add("chip");
            toggle.Bind(TemplatedControl.ForegroundProperty, new Binding("Brush"));
            toggle.Bind(ContentControl.ContentProperty, new Binding("Name"));
            // ToggleButton.IsChecked binds two-way by default, so a click writes back to the
            // item's IsChecked.
            toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsOn"));
            return toggle;
        }

        public static object BuildStackPanel(IServiceProvider provider)
        {
            var panel = new StackPanel();
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.SetValue(StackPanel.SpacingProperty, 2d, BindingPriority.Template);
            return panel;
        }

        /// <summary>
        /// One bar of the chart: fixed 9px wide, with height, fill and tooltip taken from the bound
        /// item.
        /// </summary>
        public static object BuildTippedBorder(IServiceProvider provider)
        {
            var border = new Border();
            border.Width = 9d;
            border.Bind(Layoutable.HeightProperty, new Binding("Height"));
            // With a fixed Height, Bottom alignment makes bars in the horizontal StackPanel rise
            // from a shared baseline instead of centring.
            border.VerticalAlignment = VerticalAlignment.Bottom;
            border.CornerRadius = new CornerRadius(1.5, 1.5, 1.5, 1.5);
            border.Bind(Border.BackgroundProperty, new Binding("Brush"));
            border.Bind(ToolTip.TipProperty, new Binding("Tip"));
            return border;
        }

        public static object BuildGridLayout(IServiceProvider provider)
        {
            var grid = new Grid();
            // Sunrise takes the leftover width; the two fixed 62px columns keep the readings
            // aligned regardless of text length.
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(62d, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(62d, GridUnitType.Pixel))
            };

            var sunrise = new TextBlock();
            // Column 0 is the default, so no SetColumn call is needed.
            grid.Children.Add(sunrise);
            sunrise.Classes.Add("mono");
            sunrise.FontSize = 12d;
            sunrise.Bind(TextBlock.TextProperty, new Binding("Name"));

            var xray = new TextBlock();
            grid.Children.Add(xray);
            Grid.SetColumn(xray, 1);
            xray.FontSize = 12d;
            xray.FontWeight = FontWeight.Bold;
            xray.Bind(TextBlock.ForegroundProperty, new Binding("DayBrush"));
            xray.Bind(TextBlock.TextProperty, new Binding("Day"));

            var mufd = new TextBlock();
            grid.Children.Add(mufd);
            Grid.SetColumn(mufd, 2);
            mufd.FontSize = 12d;
            mufd.FontWeight = FontWeight.Bold;
            mufd.Bind(TextBlock.ForegroundProperty, new Binding("NightBrush"));
            mufd.Bind(TextBlock.TextProperty, new Binding("Night"));

            return grid;
        }
    }
}
