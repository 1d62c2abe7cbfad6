using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using HamClock.App.Controls;

namespace HamClock.App.Views
{
    public partial class MainWindow : Window
    {
        private partial class MainWindowBuilders
        {
            /// <summary>
            /// Builds one row of the WSJT-X decode list. Every binding resolves against the row's
            /// DecodeRow data context.
            /// </summary>
            public static object BuildDecodeRow(IServiceProvider serviceProvider)
            {
                var root = new Grid();
                var columns = new ColumnDefinitions();
                columns.Capacity = 6;
                // Only column 3 stretches, so it absorbs all width changes. For example, an 800 px
                // window with a 120 px distance gives the message area 800-38-66-23-120-46 =
                // 507 px, where 23 is the flag plus its margin.
                columns.Add(new ColumnDefinition(new GridLength(38, GridUnitType.Pixel)));
                columns.Add(new ColumnDefinition(new GridLength(66, GridUnitType.Pixel)));
                columns.Add(new ColumnDefinition(new GridLength(0, GridUnitType.Auto)));
                columns.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
                columns.Add(new ColumnDefinition(new GridLength(0, GridUnitType.Auto)));
                columns.Add(new ColumnDefinition(new GridLength(46, GridUnitType.Pixel)));
                root.ColumnDefinitions = columns;
                root.Bind(Panel.BackgroundProperty, new Binding("RowBrush"));
                root.Bind(ToolTip.TipProperty, new Binding("Country"));

                // With no column set, this goes into column 0.
                var timeText = new TextBlock();
                root.Children.Add(timeText);
                timeText.Classes.Add("mono");
                // The resource observable re-applies the brush whenever the resource changes, not
                // just once at build time.
                timeText.Bind(TextBlock.ForegroundProperty, timeText.GetResourceObservable("DimBrush"));
                timeText.VerticalAlignment = VerticalAlignment.Center;
                timeText.Bind(TextBlock.TextProperty, new Binding("Time"));

                var snrText = new TextBlock();
                root.Children.Add(snrText);
                Grid.SetColumn(snrText, 1);
                snrText.Classes.Add("mono");
                snrText.HorizontalAlignment = HorizontalAlignment.Right;
                // The 8 px right margin separates the right-aligned SNR from the flag.
                snrText.Margin = new Thickness(0, 0, 8, 0);
                snrText.VerticalAlignment = VerticalAlignment.Center;
                snrText.Bind(TextBlock.ForegroundProperty, new Binding("MessageBrush"));
                snrText.Bind(TextBlock.TextProperty, new Binding("Snr"));

                var flag = new FlagView();
                root.Children.Add(flag);
                Grid.SetColumn(flag, 2);
                flag.Bind(FlagView.CodeProperty, new Binding("Flag"));
                flag.Width = 18;
                flag.Height = 12;
                // The flag's Auto column measures 18 + 5 = 23 px.
                flag.Margin = new Thickness(0, 0, 5, 0);
                flag.VerticalAlignment = VerticalAlignment.Center;

                var messageGrid = new Grid();
                root.Children.Add(messageGrid);
                Grid.SetColumn(messageGrid, 3);
                var messageColumns = new ColumnDefinitions();
                messageColumns.Capacity = 3;
                messageColumns.Add(new ColumnDefinition(new GridLength(0, GridUnitType.Auto)));
                messageColumns.Add(new ColumnDefinition(new GridLength(0, GridUnitType.Auto)));
                messageColumns.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
                messageGrid.ColumnDefinitions = messageColumns;
                // Clipping keeps a long message from spilling into the distance column when the
                // star column is narrower than its content.
                messageGrid.ClipToBounds = true;

                var messageText = new TextBlock();
                messageGrid.Children.Add(messageText);
                messageText.FontWeight = FontWeight.Bold;
                messageText.VerticalAlignment = VerticalAlignment.Center;
                messageText.Bind(TextBlock.TextProperty, new Binding("Message"));

                var badge = new Border();
                messageGrid.Children.Add(badge);
                Grid.SetColumn(badge, 1);
                badge.Classes.Add("badge");
                badge.Margin = new Thickness(5, 0, 0, 0);
                badge.Bind(Border.BackgroundProperty, new Binding("BadgeBackground"));
                // A hidden badge takes no layout space, so its Auto column collapses and the
                // country moves up beside the message.
                badge.Bind(Visual.IsVisibleProperty, new Binding("HasBadge"));
                badge.Bind(ToolTip.TipProperty, new Binding("BadgeTip"));

                var badgeLabel = new TextBlock();
                badge.Child = badgeLabel;
                badgeLabel.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
                badgeLabel.Bind(TextBlock.ForegroundProperty, new Binding("BadgeForeground"));

                var countryText = new TextBlock();
                messageGrid.Children.Add(countryText);
                Grid.SetColumn(countryText, 2);
                countryText.Classes.Add("faint");
                countryText.Margin = new Thickness(5, 0, 0, 0);
                countryText.VerticalAlignment = VerticalAlignment.Center;
                // The country sits in the only star column of this inner grid, so it is trimmed
                // first and the message and badge keep their full width.
                countryText.TextTrimming = TextTrimming.CharacterEllipsis;
                countryText.Bind(TextBlock.TextProperty, new Binding("Country"));

                var distanceText = new TextBlock();
                root.Children.Add(distanceText);
                Grid.SetColumn(distanceText, 4);
                distanceText.Classes.Add("dim");
                distanceText.Margin = new Thickness(4, 0, 4, 0);
                distanceText.VerticalAlignment = VerticalAlignment.Center;
                distanceText.Bind(TextBlock.TextProperty, new Binding("Distance"));

                var dfText = new TextBlock();
                root.Children.Add(dfText);
                Grid.SetColumn(dfText, 5);
                dfText.Classes.Add("faint");
                dfText.HorizontalAlignment = HorizontalAlignment.Right;
                dfText.VerticalAlignment = VerticalAlignment.Center;
                dfText.Bind(TextBlock.TextProperty, new Binding("Df"));

                return root;
            }
        }
    }
}
