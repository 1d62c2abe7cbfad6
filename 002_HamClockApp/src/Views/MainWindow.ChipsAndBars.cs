/*
 * Builds, in code, the chip toggles, Kp bars, band-condition rows and the horizontal panels that
 * hold them. Each static factory ignores its provider argument, creates a new control on every
 * call and returns it as object. The bindings name no source, so they resolve against the
 * control's DataContext, and the bound property names are what each data item must supply.
 */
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
            // Template priority ranks below a local value, so a value set directly on this panel
            // would replace horizontal orientation.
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
            // item's IsOn.
            toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsOn"));
            return toggle;
        }

        public static object BuildStackPanel(IServiceProvider provider)
        {
            var panel = new StackPanel();
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            // Two pixels between children, so neighbouring items sit almost flush.
            panel.SetValue(StackPanel.SpacingProperty, 2d, BindingPriority.Template);
            return panel;
        }

        public static object BuildKpBar(IServiceProvider provider)
        {
            var border = new Border();
            // Width is fixed at 9 and only the height follows the item, so a larger Height draws a
            // taller bar.
            border.Width = 9d;
            border.Bind(Layoutable.HeightProperty, new Binding("Height"));
            // Bottom alignment makes every bar in a row rise from the same baseline, whatever its
            // height.
            border.VerticalAlignment = VerticalAlignment.Bottom;
            border.CornerRadius = new CornerRadius(1.5, 1.5, 1.5, 1.5);
            border.Bind(Border.BackgroundProperty, new Binding("Brush"));
            border.Bind(ToolTip.TipProperty, new Binding("Tip"));
            return border;
        }

        public static object BuildBandConditionRow(IServiceProvider provider)
        {
            var grid = new Grid();
            // The band name takes the leftover width; the two fixed 62px columns keep the readings
            // aligned regardless of text length.
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(62d, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(62d, GridUnitType.Pixel))
            };

            var band = new TextBlock();
            // The band name has no Grid.SetColumn call and so stays in column 0, the star-sized
            // column.
            grid.Children.Add(band);
            band.Classes.Add("mono");
            band.FontSize = 12d;
            band.Bind(TextBlock.TextProperty, new Binding("Name"));

            var day = new TextBlock();
            grid.Children.Add(day);
            Grid.SetColumn(day, 1);
            day.FontSize = 12d;
            day.FontWeight = FontWeight.Bold;
            // Each reading binds its own brush, so the day and night cells can show different
            // colours.
            day.Bind(TextBlock.ForegroundProperty, new Binding("DayBrush"));
            day.Bind(TextBlock.TextProperty, new Binding("Day"));

            var night = new TextBlock();
            grid.Children.Add(night);
            Grid.SetColumn(night, 2);
            night.FontSize = 12d;
            night.FontWeight = FontWeight.Bold;
            night.Bind(TextBlock.ForegroundProperty, new Binding("NightBrush"));
            night.Bind(TextBlock.TextProperty, new Binding("Night"));

            return grid;
        }
    }
}
