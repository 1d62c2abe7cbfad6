/*
 * Builds one row of the cluster spot list entirely in code, with no markup, as a five-column grid.
 * Every value shown comes from a binding with no explicit source, so it resolves against whatever
 * DataContext the row inherits. A nested, clipped grid in the stretching centre column holds the
 * callsign, an optional badge, a reference and a trimmed comment. The time, frequency, mode and
 * age columns stay at their fixed or content-driven sizes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Net.Sockets;
using Avalonia.Controls.Notifications;
using Avalonia.Threading;
using HamClock.App.ViewModels;

namespace HamClock.App.Views;

public partial class MainWindow : Window
{
    private partial class MainWindowBuilders
    {
        /// <summary>
        /// Returns the grid as object, so callers see no concrete control type; the service
        /// provider parameter is not read here.
        /// </summary>
        public static object BuildClusterRow(IServiceProvider serviceProvider)
        {
            // Column widths are 38 px for time, 62 px for frequency, the remaining width for the
            // middle block, content width for mode and 44 px for age.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("38,62,*,Auto,44")
            };
            row.Bind(Panel.BackgroundProperty, new Binding("RowBackground"));
            row.Bind(ToolTip.TipProperty, new Binding("RowTooltip"));

            var time = new TextBlock
            {
                Foreground = Brush.Parse("#7D8A99"),
                VerticalAlignment = VerticalAlignment.Center
            };
            time.Classes.Add("mono");
            time.Bind(TextBlock.TextProperty, new Binding("Time"));
            row.Children.Add(time);

            // Right alignment with an 8 px right margin lines up frequencies of different lengths
            // against the middle block.
            var frequency = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            frequency.Classes.Add("mono");
            Grid.SetColumn(frequency, 1);
            frequency.Bind(TextBlock.ForegroundProperty, new Binding("BandBrush"));
            frequency.Bind(TextBlock.TextProperty, new Binding("Freq"));
            row.Children.Add(frequency);

            // ClipToBounds keeps a long callsign or badge inside the star column instead of
            // drawing over the mode and age columns.
            var middle = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*"),
                ClipToBounds = true
            };
            Grid.SetColumn(middle, 2);
            row.Children.Add(middle);

            var callsign = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            callsign.Bind(TextBlock.TextProperty, new Binding("Call"));
            middle.Children.Add(callsign);

            // The badge collapses from layout whenever HasBadge is false, so the detail and
            // comment shift left to fill its Auto column.
            var badge = new Border
            {
                Margin = new Thickness(5, 0, 0, 0)
            };
            badge.Classes.Add("badge");
            Grid.SetColumn(badge, 1);
            badge.Bind(Border.BackgroundProperty, new Binding("BadgeBackground"));
            badge.Bind(Visual.IsVisibleProperty, new Binding("HasBadge"));
            badge.Bind(ToolTip.TipProperty, new Binding("BadgeTip"));
            var badgeText = new TextBlock();
            badgeText.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
            badgeText.Bind(TextBlock.ForegroundProperty, new Binding("BadgeForeground"));
            badge.Child = badgeText;
            middle.Children.Add(badge);

            var detail = new TextBlock
            {
                FontSize = 11,
                Margin = new Thickness(5, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(detail, 2);
            detail.Bind(TextBlock.ForegroundProperty, new Binding("ProgramBrush"));
            detail.Bind(TextBlock.TextProperty, new Binding("Reference"));
            middle.Children.Add(detail);

            // Ellipsis trimming works only because column 3 of the middle grid is star-sized,
            // which caps the comment at the width left after the three Auto columns.
            var comment = new TextBlock
            {
                Margin = new Thickness(5, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            comment.Classes.Add("faint");
            Grid.SetColumn(comment, 3);
            comment.Bind(TextBlock.TextProperty, new Binding("Comment"));
            middle.Children.Add(comment);

            // This is column 3 of the outer row, not of the middle grid, so mode sits between the
            // middle block and the age.
            var mode = new TextBlock
            {
                Margin = new Thickness(4, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            mode.Classes.Add("dim");
            Grid.SetColumn(mode, 3);
            mode.Bind(TextBlock.TextProperty, new Binding("Mode"));
            row.Children.Add(mode);

            // The right-aligned age keeps its right edge fixed inside the 44 px last column.
            var age = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            age.Classes.Add("faint");
            Grid.SetColumn(age, 4);
            age.Bind(TextBlock.TextProperty, new Binding("Age"));
            row.Children.Add(age);

            return row;
        }
    }
}
