/*
 * Builds a fresh station-list row each time it is called, with nothing shared between calls. The
 * row is a six-column grid whose children take their text, flag code and colour from bindings to
 * the item the row displays: Flag, Call, ReferenceName, BandBrush, Freq, Mode, Time and Age.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using HamClock.App.Controls;

namespace HamClock.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds one row of the station list: flag, callsign and location, frequency, mode, time and age.
    /// </summary>
    internal static Grid BuildSpotRow()
    {
        // The first column is Auto, so it is as wide as the flag (18 plus a 5 margin, 23 in all).
        // The last four columns are fixed at 52, 46, 60 and 48. The star column therefore takes
        // all remaining width, and only the names column grows or shrinks with the window.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,52,46,60,48")
        };

        // Grid.SetColumn is not called here, so the flag sits in column 0 by default.
        var flag = new FlagView
        {
            Width = 18,
            Height = 12,
            Margin = new Thickness(0, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        flag.Bind(FlagView.CodeProperty, new Binding("Flag"));
        row.Children.Add(flag);

        var names = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            // A long park name is cut at the frequency column instead of running under it.
            ClipToBounds = true
        };
        Grid.SetColumn(names, 1);

        var callsign = new TextBlock { FontWeight = FontWeight.Bold };
        callsign.Bind(TextBlock.TextProperty, new Binding("Call"));
        names.Children.Add(callsign);

        var location = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        location.Classes.Add("faint");
        location.Bind(TextBlock.TextProperty, new Binding("ReferenceName"));
        names.Children.Add(location);

        row.Children.Add(names);

        var frequency = new TextBlock();
        Grid.SetColumn(frequency, 2);
        frequency.Classes.Add("mono");
        // The colour comes from the bound item's BandBrush, so each spot's frequency can be
        // coloured separately.
        frequency.Bind(TextBlock.ForegroundProperty, new Binding("BandBrush"));
        frequency.Bind(TextBlock.TextProperty, new Binding("Freq"));
        row.Children.Add(frequency);

        var mode = new TextBlock();
        Grid.SetColumn(mode, 3);
        mode.Classes.Add("dim");
        mode.Bind(TextBlock.TextProperty, new Binding("Mode"));
        row.Children.Add(mode);

        // Time and age are right-aligned in fixed columns, so their values line up along the right
        // edge from row to row.
        var time = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(time, 4);
        time.Classes.Add("mono");
        time.Bind(TextBlock.TextProperty, new Binding("Time"));
        row.Children.Add(time);

        var age = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(age, 5);
        age.Classes.Add("faint");
        age.Bind(TextBlock.TextProperty, new Binding("Age"));
        row.Children.Add(age);

        return row;
    }
}
