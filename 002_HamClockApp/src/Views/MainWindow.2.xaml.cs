/*
 * Builds the visual template for one spot row in code rather than markup. A six-column grid places
 * a flag, a callsign-and-country panel, then frequency, mode, time and age cells. Every cell takes
 * its content from bindings to the row's DataContext, so the same control tree shows whichever
 * spot item it is given.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using HamClock.HamClock_Core.Providers;
using CommunityToolkit.Mvvm.Input;
using HamClock.Core.Models;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using HamClock.App.Controls;

namespace HamClock.App.Views;

public partial class MainWindow : Window
{
    private static Control BuildSpotRow()
    {
        // Auto fits the flag, the star column takes whatever width is left, and the four fixed
        // pixel columns (52 + 46 + 60 + 48 = 206 px) stay the same width in every row so the
        // values line up.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(52, GridUnitType.Pixel),
                new ColumnDefinition(46, GridUnitType.Pixel),
                new ColumnDefinition(60, GridUnitType.Pixel),
                new ColumnDefinition(48, GridUnitType.Pixel)
            }
        };

        // No Grid.SetColumn call is made here, so the flag stays in column 0.
        var flag = new FlagView
        {
            Width = 18,
            Height = 12,
            Margin = new Thickness(0, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Binding paths are plain strings resolved at runtime, so renaming a property on the item
        // type is not caught when compiling.
        flag.Bind(FlagView.CodeProperty, new Binding("CountryCode"));
        grid.Children.Add(flag);

        var namePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        // A long callsign and country share only the star column's leftover width.
        Grid.SetColumn(namePanel, 1);

        var callText = new TextBlock { FontWeight = FontWeight.Bold };
        callText.Bind(TextBlock.TextProperty, new Binding("Callsign"));
        namePanel.Children.Add(callText);

        var detailText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        detailText.Classes.Add("faint");
        detailText.Bind(TextBlock.TextProperty, new Binding("Country"));
        namePanel.Children.Add(detailText);

        grid.Children.Add(namePanel);

        var frequencyText = new TextBlock();
        Grid.SetColumn(frequencyText, 2);
        frequencyText.Classes.Add("mono");
        // Both the colour and the text of the frequency come from the item.
        frequencyText.Bind(TextBlock.ForegroundProperty, new Binding("FrequencyBrush"));
        frequencyText.Bind(TextBlock.TextProperty, new Binding("FrequencyText"));
        grid.Children.Add(frequencyText);

        var modeText = new TextBlock();
        Grid.SetColumn(modeText, 3);
        modeText.Classes.Add("dim");
        modeText.Bind(TextBlock.TextProperty, new Binding("Mode"));
        grid.Children.Add(modeText);

        // The time and age cells are right-aligned so their right edges line up across rows.
        var timeText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(timeText, 4);
        timeText.Classes.Add("mono");
        timeText.Bind(TextBlock.TextProperty, new Binding("TimeText"));
        grid.Children.Add(timeText);

        var ageText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(ageText, 5);
        ageText.Classes.Add("faint");
        ageText.Bind(TextBlock.TextProperty, new Binding("AgeText"));
        grid.Children.Add(ageText);

        return grid;
    }
}
