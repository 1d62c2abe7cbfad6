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
            public static object Build_8(IServiceProvider serviceProvider)
            {
                var root = new Grid();
                var columns = new ColumnDefinitions();
                columns.Capacity = 6;
                // Only column 3 stretches, so it absorbs all width changes. For example, an 800 px
                // window with a 120 px status message gives the server area 800-38-66-23-120-46 =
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
                var versionText = new TextBlock();
                root.Children.Add(versionText);
                versionText.Classes.Add("mono");
                // The resource observable re-applies the brush whenever the resource changes, not
                // just once at build time.
                versionText.Bind(TextBlock.ForegroundProperty, versionText.GetResourceObservable("DimBrush"));
                versionText.VerticalAlignment = VerticalAlignment.Center;
                versionText.Bind(TextBlock.TextProperty, new Binding("Time"));

                var helpText = new TextBlock();
                root.Children.Add(helpText);
                Grid.SetColumn(helpText, 1);
                helpText.Classes.Add("mono");
                helpText.HorizontalAlignment = HorizontalAlignment.Right;
                // The 8 px right margin separates the right-aligned hint from the flag.
                helpText.Margin = new Thickness(0, 0, 8, 0);
                helpText.VerticalAlignment = VerticalAlignment.Center;
                helpText.Bind(TextBlock.ForegroundProperty, new Binding("MessageBrush"));
                helpText.Bind(TextBlock.TextProperty, new Binding("Snr"));

                var flag = new FlagView();
                root.Children.Add(flag);
                Grid.SetColumn(flag, 2);
                flag.Bind(FlagView.CodeProperty, new Binding("Flag"));
                flag.Width = 18;
                flag.Height = 12;
                // The flag's Auto column measures 18 + 5 = 23 px.
                flag.Margin = new Thickness(0, 0, 5, 0);
                flag.VerticalAlignment = VerticalAlignment.Center;

                var serverGrid = new Grid();
                root.Children.Add(serverGrid);
                Grid.SetColumn(serverGrid, 3);
                var serverColumns = new ColumnDefinitions();
                serverColumns.Capacity = 3;
                serverColumns.Add(new ColumnDefinition(new GridLength(0, GridUnitType.Auto)));
                serverColumns.Add(new ColumnDefinition(new GridLength(0, GridUnitType.Auto)));
                serverColumns.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
                serverGrid.ColumnDefinitions = serverColumns;
                // Clipping keeps long server text from spilling into the status column when the
                // star column is narrower than its content.
                serverGrid.ClipToBounds = true;

                var serverVersion = new TextBlock();
                serverGrid.Children.Add(serverVersion);
                serverVersion.FontWeight = FontWeight.Bold;
                serverVersion.VerticalAlignment = VerticalAlignment.Center;
                serverVersion.Bind(TextBlock.TextProperty, new Binding("Message"));

                var badge = new Border();
                serverGrid.Children.Add(badge);
                Grid.SetColumn(badge, 1);
                badge.Classes.Add("badge");
                badge.Margin = new Thickness(5, 0, 0, 0);
                badge.Bind(Border.BackgroundProperty, new Binding("BadgeBackground"));
                // A hidden badge takes no layout space, so its Auto column collapses and the build
                // info moves up beside the version.
                badge.Bind(Visual.IsVisibleProperty, new Binding("HasBadge"));
                badge.Bind(ToolTip.TipProperty, new Binding("BadgeTip"));

                var badgeLabel = new TextBlock();
                badge.Child = badgeLabel;
                badgeLabel.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
                badgeLabel.Bind(TextBlock.ForegroundProperty, new Binding("BadgeForeground"));

                var buildInfo = new TextBlock();
                serverGrid.Children.Add(buildInfo);
                Grid.SetColumn(buildInfo, 2);
                buildInfo.Classes.Add("faint");
                buildInfo.Margin = new Thickness(5, 0, 0, 0);
                buildInfo.VerticalAlignment = VerticalAlignment.Center;
                // Build info sits in the only star column of this inner grid, so it is trimmed
                // first and the version and badge keep their full width.
                buildInfo.TextTrimming = TextTrimming.CharacterEllipsis;
                buildInfo.Bind(TextBlock.TextProperty, new Binding("Country"));

                var statusMessage = new TextBlock();
                root.Children.Add(statusMessage);
                Grid.SetColumn(statusMessage, 4);
                statusMessage.Classes.Add("dim");
                statusMessage.Margin = new Thickness(4, 0, 4, 0);
                statusMessage.VerticalAlignment = VerticalAlignment.Center;
                statusMessage.Bind(TextBlock.TextProperty, new Binding("Distance"));

                var clockStatus = new TextBlock();
                root.Children.Add(clockStatus);
                Grid.SetColumn(clockStatus, 5);
                clockStatus.Classes.Add("faint");
                clockStatus.HorizontalAlignment = HorizontalAlignment.Right;
                clockStatus.VerticalAlignment = VerticalAlignment.Center;
                clockStatus.Bind(TextBlock.TextProperty, new Binding("Df"));

                return root;
            }
        }
    }
}
